namespace SOLVEDEX.UI2
{
    /// <summary>Ce que le verre floute : la composition des couches précédentes, ou le monde seul (masque plein).</summary>
    public enum UI2SourceVerre
    {
        CompositionPrecedente,
        Monde,
    }
}
