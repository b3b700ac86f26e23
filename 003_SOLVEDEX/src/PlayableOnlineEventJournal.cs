using System;

/// <summary>
/// The server's event journal: it numbers the events it accepts, one id after another, and keeps
/// the most recent ones for the snapshot event window. An event outside the protocol contract is
/// refused and takes no id.
/// </summary>
public sealed class PlayableOnlineEventJournal
{
    private readonly PlayableOnlineEventFrame[] ring;
    private int count;

    public PlayableOnlineEventJournal(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        ring = new PlayableOnlineEventFrame[capacity];
    }

    public uint LatestEventId { get; private set; }
    public int Count => count;
    public int Capacity => ring.Length;

    /// <summary>
    /// Appends an event with the scores and penalties of every actor (copied, so the caller's
    /// scratch can be reused). False, with e left default, when the event breaks the contract.
    /// </summary>
    public bool TryAppendScores(PlayableOnlineEventType type, uint serverTick, uint causalInputTick,
        int subjectSlot, int otherSlot, uint entityId, int[] scores, int roundNumber,
        out PlayableOnlineEventFrame e,
        byte stateCode, float stateX, float stateY, float stateValue,
        float statePositionX, float statePositionY,
        float stateVector0X, float stateVector0Y, float stateVector1X, float stateVector1Y,
        int stateData, byte[] suicides, byte[] teamKills)
    {
        e = default(PlayableOnlineEventFrame);
        if (scores == null || suicides == null || teamKills == null) return false;
        var candidate = new PlayableOnlineEventFrame
        {
            EventId = LatestEventId + 1u,
            Type = type,
            ServerTick = serverTick,
            CausalInputTick = causalInputTick,
            SubjectSlot = subjectSlot,
            OtherSlot = otherSlot,
            EntityId = entityId,
            Scores = (int[])scores.Clone(),
            Suicides = (byte[])suicides.Clone(),
            TeamKills = (byte[])teamKills.Clone(),
            RoundNumber = roundNumber,
            StateCode = stateCode,
            StateX = stateX,
            StateY = stateY,
            StateValue = stateValue,
            StatePositionX = statePositionX,
            StatePositionY = statePositionY,
            StateVector0X = stateVector0X,
            StateVector0Y = stateVector0Y,
            StateVector1X = stateVector1X,
            StateVector1Y = stateVector1Y,
            StateData = stateData
        };
        if (!PlayableOnlineEventProtocolV11.IsValidCriticalEvent(ref candidate, scores.Length)) return false;
        LatestEventId = candidate.EventId;
        ring[(int)((LatestEventId - 1u) % (uint)ring.Length)] = candidate;
        if (count < ring.Length) count++;
        e = candidate;
        return true;
    }

    /// <summary>The kept events, oldest first, into destination; returns how many.</summary>
    public int CopyRecent(PlayableOnlineEventFrame[] destination)
    {
        int copied = Math.Min(count, destination.Length);
        for (int i = 0; i < copied; i++)
        {
            uint id = LatestEventId - (uint)(copied - 1 - i);
            destination[i] = ring[(int)((id - 1u) % (uint)ring.Length)];
        }
        return copied;
    }
}
