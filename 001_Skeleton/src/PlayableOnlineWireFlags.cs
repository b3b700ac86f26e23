/// <summary>
/// Bit layouts for the V28 actor, disc and decoy wire bytes, the V14 decoy and dynamic object
/// states and the V15 liveness heartbeat, plus limits for a disc sample ring pool. The actor, disc
/// and V14 decoy KnownMask values are the OR of their named bits. For actors this is
/// 1+2+4+8+16+32+64 = 127, so bit 128 lies outside every named flag.
/// </summary>
public static class PlayableOnlineActorWireFlagsV28
{
    public const byte Dashing = 1;
    public const byte Stunned = 2;
    public const byte Aiming = 4;
    public const byte CharacterVisible = 8;
    public const byte HasPowerup = 16;
    public const byte Invulnerable = 32;
    public const byte SlimeTiming = 64;
    public const byte KnownMask = 127;
    /// <summary>
    /// Actor state uses bits 0 to 2 and the held disc count bits 3 and 4, which together make
    /// StateKnownMask 31. For a byte of 26: 26 &amp; 7 = 2 for the state, and (26 &gt;&gt; 3) &amp;
    /// 3 = 3 held discs.
    /// </summary>
    public const byte ActorStateMask = 7;
    public const int HeldDiscShift = 3;
    public const byte HeldDiscMask = 3;
    public const byte StateKnownMask = 31;
}

public static class PlayableOnlineDecoyStateFlagsV14
{
    public const byte Dashing = 1;
    public const byte Stunned = 2;
    public const byte CharacterVisible = 4;
    public const byte Shielded = 8;
    public const byte Hidden = 16;
    public const byte KnownMask = 31;
}

public static class PlayableOnlineDecoyStateFlagsV28
{
    /// <summary>
    /// The V28 decoy KnownMask of 127 equals the V14 mask of 31 plus these two bits, 32 and 64.
    /// </summary>
    public const byte Frozen = 32;
    public const byte SlimeTiming = 64;
    public const byte KnownMask = 127;
}

public static class PlayableOnlineDiscSampleRingPoolPolicy
{
    public const int RetentionHeadroom = 16;
    public const int MaximumCount = 81;
    public const int PrewarmCount = 24;
}

public static class PlayableOnlineDiscWireFlagsV28
{
    /// <summary>
    /// Movement takes the low three bits, so the values 6 and 7 fit the mask but exceed
    /// MaximumMovement.
    /// </summary>
    public const byte MovementMask = 7;
    public const byte CanBePickedUp = 8;
    public const byte Golden = 16;
    public const byte Mini = 32;
    public const byte HasPowerup = 64;
    public const byte KnownMask = 127;
    public const byte MaximumMovement = 5;
}

public static class PlayableOnlineDynamicStateFlagsV14
{
    public const byte Active = 1;
    public const byte ColliderEnabled = 2;
    public const byte Moving = 4;
    public const byte MovingObstacle = 8;
    public const byte MovingFloor = 16;
    public const byte MovingFloorReactive = 32;
    public const byte MovingDoor = 64;
    public const byte Rotating = 128;
    /// <summary>
    /// DoorClosed and Rotating share bit 128, so the bit alone cannot tell them apart. KindMask is
    /// 8+16+32+64, the four kind bits.
    /// </summary>
    public const byte DoorClosed = 128;
    public const byte KindMask = 120;
}

public static class PlayableOnlineLivenessWireV15
{
    public const byte ServerHeartbeatMessage = 92;
    public const byte ServerHeartbeatAcknowledgedMessage = 93;
    public const int NonceBytes = 4;
    /// <summary>
    /// A packet is one byte longer than the nonce.
    /// </summary>
    public const int PacketBytes = 5;
}
