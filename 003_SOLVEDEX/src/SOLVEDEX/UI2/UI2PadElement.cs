namespace SOLVEDEX.UI2
{
    /// <summary>Un élément de la manette, pour choisir son glyphe : faces, gâchettes, sticks, croix et boutons du centre.</summary>
    public enum UI2PadElement
    {
        Aucun,
        A,
        B,
        X,
        Y,
        LB,
        RB,
        LT,
        RT,
        StickGauche,
        StickDroit,
        Croix,
        Vue,
        Menu,
    }
}
