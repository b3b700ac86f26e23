using System;

/// <summary>
/// The actions the local path echo looks at: those the local input asks for (dash, attack,
/// throw, aim, wave) and those the authoritative snapshot shows the local actor in (dash attack,
/// melee, disc aim, disc return). Any of them keeps the echo from presenting its own path.
/// </summary>
[Flags]
public enum PlayableOnlineLocalPathEchoActionFlags : ushort
{
    None = 0,
    Dash = 1 << 0,
    Attack = 1 << 1,
    ThrowRelease = 1 << 2,
    ThrowHeld = 1 << 3,
    LocalDenial = 1 << 4,
    Wave = 1 << 5,
    DashAttack = 1 << 6,
    Melee = 1 << 7,
    DiscAim = 1 << 8,
    DiscReturn = 1 << 9
}
