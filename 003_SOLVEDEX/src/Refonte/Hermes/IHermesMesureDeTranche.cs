namespace Refonte.Hermes
{
    /// <summary>Un agent qui mesure ses tranches d'image : l'attente hors image ne compte pas.</summary>
    public interface IHermesMesureDeTranche
    {
        void Suspendre();
        void Reprendre();
    }
}
