namespace SOLVEDEX.UI2
{
    /// <summary>Un écran qui dit lui-même son état hors ligne : le bandeau hors ligne ne se pose pas sur lui.</summary>
    public interface IUI2PoseSonEtatHorsLigne
    {
    }
}
