namespace SOLVEDEX.UI2
{
    /// <summary>Gabarit d'une créature posée dans une vitrine (UI2CreatureStage) : vignette, carte ou vedette.</summary>
    public enum UI2TailleCreature
    {
        Vignette,
        Carte,
        Vedette,
    }
}
