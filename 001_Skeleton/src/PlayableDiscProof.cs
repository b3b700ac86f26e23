/// <summary>
/// Declares three aim modes and one input sample per cycle: two movement axes, dash, attack and
/// throw button states, and the chosen aim mode.
/// </summary>
public enum PlayableDiscProofAimMode : byte
{
    Spacing = 0,
    Target = 1,
    Wall = 2,
}

public struct PlayableDiscProofInputSample
{
    public float MoveX;
    public float MoveY;
    public bool DashPressed;
    public bool AttackPressed;
    public bool ThrowHeld;
    public bool ThrowReleased;
    public PlayableDiscProofAimMode AimMode;
    public uint Cycle;
}
