/// <summary>
/// Filigrane des fronts causaux admis pour un siège : un front n'est admis qu'une fois, et jamais
/// avant le dernier admis.
/// </summary>
public sealed class PlayableOnlineCausalEdgeAdmission
{
    private uint lastAcceptedTick;

    public uint LastAcceptedTick => lastAcceptedTick;

    public bool IsDuplicateOrOlder(uint tick)
    {
        return !PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(tick, lastAcceptedTick);
    }

    public bool TryAccept(uint tick)
    {
        if (IsDuplicateOrOlder(tick))
            return false;
        lastAcceptedTick = tick;
        return true;
    }

    /// <summary>Reprise : ackTick compte comme déjà admis.</summary>
    public void Seed(uint ackTick)
    {
        lastAcceptedTick = ackTick;
    }
}
