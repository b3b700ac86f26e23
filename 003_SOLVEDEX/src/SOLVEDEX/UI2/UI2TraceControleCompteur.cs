namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Opération sur un compteur de trace : les gestes de son enregistreur (Reset, Start, Stop,
    /// Dispose), et les étapes où un compteur peut être neutralisé (Description, Lecture).
    /// </summary>
    public enum UI2TraceControleCompteur
    {
        Description,
        Reset,
        Start,
        Lecture,
        Stop,
        Dispose,
    }
}
