namespace SOLVEDEX.UI2
{
    /// <summary>Disposition des boutons d'une manette, pour ses glyphes : Xbox par défaut, PlayStation sinon.</summary>
    public enum UI2PadDisposition
    {
        Xbox,
        PlayStation,
    }
}
