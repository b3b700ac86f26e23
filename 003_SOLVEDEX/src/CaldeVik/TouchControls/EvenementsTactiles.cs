using System;

namespace CaldeVik.TouchControls
{
    /// <summary>Les événements d'une frame de la surface tactile, cumulés en drapeaux.</summary>
    [Flags]
    public enum EvenementsTactiles
    {
        Aucun = 0,
        ChargePleine = 1,
        AppuiLancer = 2,
        AppuiDash = 4,
        AppuiMelee = 8,
    }
}
