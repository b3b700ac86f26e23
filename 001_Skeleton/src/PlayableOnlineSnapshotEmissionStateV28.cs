using System;

/// <summary>
/// Per-peer snapshot emission state (protocol 28). Each event rides the first snapshot that sees
/// it and the next EventWindow ones. The match block goes out on the first snapshot, whenever the
/// round, the winner or a packed score changes (and EventWindow times again after that), and at
/// least every MatchBlockPeriod snapshots. Wire refusals on consecutive samples form a streak that
/// escalates from PersistentRefusalStreak on: the seat alone for a seat-scoped cause, else the match.
/// </summary>
public sealed class PlayableOnlineSnapshotEmissionStateV28
{
    public const int MatchBlockPeriod = 30;
    public const int PersistentRefusalStreak = 30;
    private const int MaximumEventWindow = 3;

    private readonly uint[] emittedWatermarks = new uint[MaximumEventWindow + 1];
    private readonly int[] lastPackedScores = new int[PlayableOnlineSnapshotWireV28.MaximumActors];
    private int eventWindow;
    private long emittedCount;
    private bool matchBlockSent;
    private int lastRoundNumber;
    private int lastWinnerSlot;
    private int matchBlockRepeats;
    private int sinceMatchBlock;
    private bool refusedSinceAdvance;

    public int WireRefusalStreak { get; private set; }
    public PlayableOnlineSnapshotRejectV28 WireRefusalEscalationCause { get; private set; }

    public void Reset(int window)
    {
        eventWindow = Math.Max(0, Math.Min(MaximumEventWindow, window));
        Array.Clear(emittedWatermarks, 0, emittedWatermarks.Length);
        Array.Clear(lastPackedScores, 0, lastPackedScores.Length);
        emittedCount = 0;
        matchBlockSent = false;
        lastRoundNumber = 0;
        lastWinnerSlot = -1;
        matchBlockRepeats = 0;
        sinceMatchBlock = 0;
        refusedSinceAdvance = false;
        WireRefusalStreak = 0;
        WireRefusalEscalationCause = PlayableOnlineSnapshotRejectV28.None;
    }

    /// <summary>Plans the next snapshot of this peer over the sample's retained events (ascending ids).</summary>
    public PlayableOnlineSnapshotEmissionPlanV28 Advance(uint latestCriticalEventId,
        PlayableOnlineEventFrame[] events, int eventCount, int roundNumber, int winnerSlot,
        int[] packedScores, int actorCount)
    {
        if (!refusedSinceAdvance) WireRefusalStreak = 0;
        refusedSinceAdvance = false;

        uint floor = emittedCount > eventWindow
            ? emittedWatermarks[(int)((emittedCount - (eventWindow + 1)) % emittedWatermarks.Length)]
            : 0u;
        int start = 0;
        while (start < eventCount && events[start].EventId <= floor) start++;
        emittedWatermarks[(int)(emittedCount % emittedWatermarks.Length)] = latestCriticalEventId;
        emittedCount++;

        int slots = Math.Min(actorCount, lastPackedScores.Length);
        bool changed = !matchBlockSent || roundNumber != lastRoundNumber || winnerSlot != lastWinnerSlot;
        for (int slot = 0; slot < slots && !changed; slot++)
            changed = packedScores[slot] != lastPackedScores[slot];
        if (changed)
        {
            matchBlockRepeats = eventWindow;
            lastRoundNumber = roundNumber;
            lastWinnerSlot = winnerSlot;
            Array.Copy(packedScores, lastPackedScores, slots);
        }
        bool includeMatchBlock = changed || matchBlockRepeats > 0 || sinceMatchBlock + 1 >= MatchBlockPeriod;
        if (!changed && matchBlockRepeats > 0) matchBlockRepeats--;
        if (includeMatchBlock)
        {
            matchBlockSent = true;
            sinceMatchBlock = 0;
        }
        else
        {
            sinceMatchBlock++;
        }

        return new PlayableOnlineSnapshotEmissionPlanV28
        {
            EventStart = start,
            EventCount = eventCount - start,
            IncludeMatchBlock = includeMatchBlock
        };
    }

    public PlayableOnlineSnapshotWireEscalationV28 RegisterWireRefusal(PlayableOnlineSnapshotRejectV28 refusal)
    {
        if (!refusedSinceAdvance)
        {
            refusedSinceAdvance = true;
            WireRefusalStreak++;
        }
        if (WireRefusalStreak < PersistentRefusalStreak)
            return PlayableOnlineSnapshotWireEscalationV28.None;
        WireRefusalEscalationCause = refusal;
        return PlayableOnlineSnapshotWireV28.IsSeatScopedWireRefusal(refusal)
            ? PlayableOnlineSnapshotWireEscalationV28.SeatFailClose
            : PlayableOnlineSnapshotWireEscalationV28.MatchFailure;
    }
}
