namespace SOLVEDEX.UI2
{
    /// <summary>La taille d'une aide de touche.</summary>
    public enum UI2TailleDAide
    {
        Normale,
        Grande,
    }
}
