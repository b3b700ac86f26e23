/// <summary>
/// The scripted combat input of the synthetic-combat client: a cycle of 120 ticks (2 s) with one
/// attack press at tick 20, the throw held from tick 60 to 89 and released at tick 90. Slot 1 and
/// above run half a cycle later, so two synthetic clients never attack on the same tick.
/// </summary>
public static class PlayableSyntheticCombatInputPattern
{
    public const uint CycleTicks = 120u;
    public const uint AttackTick = 20u;
    public const uint ThrowHoldStartTick = 60u;
    public const uint ThrowReleaseTick = 90u;

    public static PlayableSyntheticCombatInputSample Sample(uint tick, int slot)
    {
        uint shifted = tick + (slot == 0 ? 0u : CycleTicks / 2u);
        uint phase = shifted % CycleTicks;
        return new PlayableSyntheticCombatInputSample
        {
            AttackPressed = phase == AttackTick,
            ThrowHeld = phase >= ThrowHoldStartTick && phase < ThrowReleaseTick,
            ThrowReleased = phase == ThrowReleaseTick,
            Cycle = shifted / CycleTicks
        };
    }
}
