namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Type des marqueurs que UI2TraceBoucle insère dans la PlayerLoop : il les reconnaît à ce type
    /// pour les retirer.
    /// </summary>
    public struct UI2TraceBoucleMarque
    {
    }
}
