namespace SOLVEDEX.UI2
{
    /// <summary>Cadrage d'un portrait rendu : carré (le buste) ou en pied. Les valeurs 0 et 1 sont parcourues par UI2PortraitsRendus.</summary>
    public enum VueDePortrait
    {
        Carre,
        EnPied,
    }
}
