using System;

/// <summary>
/// What a client keeps between snapshot pages (protocol 28): the last match block it accepted
/// (round, winner, packed scores), which later pages without a block reuse; the pages dropped
/// while it still waits for a first block or for exact self state (more than the limit fails the
/// match); and the streak of refused pages, persistent from RejectLimit in a row.
/// </summary>
public sealed class PlayableOnlineSnapshotReceptionV28
{
    public const int AwaitingLimit = 600;
    public const int RejectLimit = 30;

    public struct MatchBlock
    {
        public int RoundNumber;
        public int WinnerSlot;
    }

    private readonly int[] retainedPackedScores = new int[PlayableOnlineSnapshotWireV28.MaximumActors];
    private bool hasMatchBlock;

    public int RetainedRoundNumber { get; private set; }
    public int RetainedWinnerSlot { get; private set; } = -1;
    public long DiscardedAwaitingMatchBlock { get; private set; }
    public long DiscardedAwaitingExactSelf { get; private set; }
    public int ConsecutiveRejects { get; private set; }
    public long RejectedTotal { get; private set; }

    public PlayableOnlineSnapshotReceptionVerdictV28 Classify(bool hasMatchBlockInPage, bool selfExact,
        bool exactSelfRequired)
    {
        if (!hasMatchBlock && !hasMatchBlockInPage)
        {
            DiscardedAwaitingMatchBlock++;
            return DiscardedAwaitingMatchBlock >= AwaitingLimit
                ? PlayableOnlineSnapshotReceptionVerdictV28.FailAwaitingMatchBlock
                : PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingMatchBlock;
        }
        if (exactSelfRequired && !selfExact)
        {
            DiscardedAwaitingExactSelf++;
            return DiscardedAwaitingExactSelf >= AwaitingLimit
                ? PlayableOnlineSnapshotReceptionVerdictV28.FailAwaitingExactSelf
                : PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingExactSelf;
        }
        return PlayableOnlineSnapshotReceptionVerdictV28.Accept;
    }

    /// <summary>The page's own block when it carries one, else the retained round and winner.</summary>
    public static MatchBlock ResolvePublishedMatchBlock(ref PlayableOnlineSnapshotWireFrameV28 envelope,
        int retainedRoundNumber, int retainedWinnerSlot)
    {
        return envelope.HasMatchBlock
            ? new MatchBlock { RoundNumber = envelope.RoundNumber, WinnerSlot = envelope.WinnerSlot }
            : new MatchBlock { RoundNumber = retainedRoundNumber, WinnerSlot = retainedWinnerSlot };
    }

    public void CommitAccepted(in PlayableOnlineSnapshotWireFrameV28 envelope)
    {
        ConsecutiveRejects = 0;
        if (!envelope.HasMatchBlock) return;
        hasMatchBlock = true;
        RetainedRoundNumber = envelope.RoundNumber;
        RetainedWinnerSlot = envelope.WinnerSlot;
        int count = Math.Min(retainedPackedScores.Length, envelope.PackedScores.Length);
        Array.Copy(envelope.PackedScores, retainedPackedScores, count);
    }

    public int RetainedPackedScore(int slot)
    {
        return slot >= 0 && slot < retainedPackedScores.Length ? retainedPackedScores[slot] : 0;
    }

    /// <summary>True for the first refusal of a streak (to log it); persistent from RejectLimit in a row.</summary>
    public bool RegisterReject(PlayableOnlineSnapshotRejectV28 cause, out bool persistent)
    {
        ConsecutiveRejects++;
        RejectedTotal++;
        persistent = ConsecutiveRejects >= RejectLimit;
        return ConsecutiveRejects == 1;
    }
}
