namespace SOLVEDEX.UI2
{
    /// <summary>Phase d'un moment de récompense, dans l'ordre de sa chronologie.</summary>
    public enum UI2PhaseDuMoment
    {
        Anticipation,
        Revelation,
        Tenue,
        Reaction,
        Terminant,
        Fini,
    }
}
