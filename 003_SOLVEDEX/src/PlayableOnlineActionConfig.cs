/// <summary>
/// The action rules the client simulation predicts with, at Actor's and Player's values: the
/// attack cooldown, the discs a player can hold, the disc return charge and how long a predicted
/// attack waits for the server's confirmation.
/// </summary>
public struct PlayableOnlineActionConfig
{
    public float attackCooldownDuration;
    public int maxHeldDiscCount;
    public float retrieveChargeDuration;
    public float retrieveChargeMaximum;
    public uint predictedAttackConfirmationTicks;

    public static PlayableOnlineActionConfig CreateLegacyDefaults()
    {
        return new PlayableOnlineActionConfig
        {
            attackCooldownDuration = 0.66f,
            maxHeldDiscCount = 2,
            retrieveChargeDuration = 4f,
            retrieveChargeMaximum = 1.4f,
            // Two seconds at 60 Hz.
            predictedAttackConfirmationTicks = 120U
        };
    }
}
