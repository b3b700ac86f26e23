// Stand-in for Rewired: the hardware family of a gamepad layout, as the game's patched Rewired names it.
namespace Rewired
{
    public enum FamilleDeManette
    {
        Xbox,
        PlayStation,
    }
}
