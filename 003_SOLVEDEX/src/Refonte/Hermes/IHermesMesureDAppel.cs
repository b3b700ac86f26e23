namespace Refonte.Hermes
{
    /// <summary>Un agent qui reçoit la durée de chaque appel Unity chronométré.</summary>
    public interface IHermesMesureDAppel
    {
        void AppelTermine(string nom, double ms);
    }
}
