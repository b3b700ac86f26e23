namespace SOLVEDEX.UI2
{
    /// <summary>Nature de la valeur d'une propriété de télémétrie.</summary>
    public enum UI2NatureDeValeur
    {
        Chaine,
        Nombre,
        Booleen,
    }
}
