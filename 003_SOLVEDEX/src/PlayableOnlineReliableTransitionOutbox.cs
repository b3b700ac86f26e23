using SOLVEDEX.Net.Skeleton;

/// <summary>
/// One reliable transition (level load, round start, rematch state, ...) still owed to a set of
/// pairs, one bit per pair slot. A pair stays pending until its end-send is accepted or it is
/// removed, so a send refused for backpressure is retried later.
/// </summary>
public sealed class PlayableOnlineReliableTransitionOutbox
{
    private uint pendingPairMask;

    public uint PendingPairMask => pendingPairMask;
    public bool HasPending => pendingPairMask != 0u;

    public void Arm(uint pairMask)
    {
        pendingPairMask |= pairMask;
    }

    public bool IsPending(int pairIndex)
    {
        return pairIndex >= 0 && pairIndex < 32 && (pendingPairMask & (1u << pairIndex)) != 0u;
    }

    public void RemovePair(int pairIndex)
    {
        if (pairIndex < 0 || pairIndex >= 32) return;
        pendingPairMask &= ~(1u << pairIndex);
    }

    /// <summary>The begin-send status only tells what to do; the pair stays pending.</summary>
    public PlayableOnlineSendDisposition ObserveBegin(int pairIndex, int status)
    {
        return PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.ReliableTransition, status);
    }

    /// <summary>An accepted end-send completes the pair.</summary>
    public PlayableOnlineSendDisposition ObserveEnd(int pairIndex, int status)
    {
        PlayableOnlineSendDisposition disposition = PlayableOnlineBackpressurePolicy.ResolveEnd(
            PlayableOnlineSendLane.ReliableTransition, status);
        if (disposition == PlayableOnlineSendDisposition.Accepted)
        {
            RemovePair(pairIndex);
        }
        return disposition;
    }
}
