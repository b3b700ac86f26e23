/// <summary>
/// The presentation's view of the local attack sequence when the runtime has no predicted attack
/// count: a throw has a budget while the presented hand holds a disc. It keeps nothing between
/// ticks, so a reset has nothing to clear.
/// </summary>
public sealed class PlayableOnlinePredictedAttackSequence
{
    public bool HasThrowBudget(uint inputTick, int heldDiscCount)
    {
        return heldDiscCount > 0;
    }

    public void Reset()
    {
    }
}
