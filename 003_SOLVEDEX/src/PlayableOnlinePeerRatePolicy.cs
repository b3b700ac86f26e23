using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The snapshot rates the server may send a peer, 60, 40, 30 and 20 Hz, and the ceiling the
/// session size allows each peer: 60 Hz up to 2 players, 40 up to 4, 30 up to 6, 20 beyond. Also
/// the session's worst-case snapshot throughput, reported at start.
/// </summary>
public static class PlayableOnlinePeerRatePolicy
{
    public static readonly int[] Rates = { 20, 30, 40, 60 };
    public const int MinimumRateHz = 20;
    public const int MaximumRateHz = 60;
    /// <summary>The most discs a client assembles from the pages of one snapshot.</summary>
    public const int MaximumDiscCount = 65;

    public static int CapacityRateHz(int players)
    {
        if (players <= 2) return 60;
        if (players <= 4) return 40;
        if (players <= 6) return 30;
        return 20;
    }

    /// <summary>The highest rate of the ladder at or below the given one; 20 at least.</summary>
    public static int FloorRate(int rateHz)
    {
        int result = MinimumRateHz;
        for (int i = 0; i < Rates.Length; i++)
            if (Rates[i] <= rateHz) result = Rates[i];
        return result;
    }

    public static int StepDown(int rateHz)
    {
        for (int i = Rates.Length - 1; i >= 0; i--)
            if (Rates[i] < rateHz) return Rates[i];
        return MinimumRateHz;
    }

    public static int StepUp(int rateHz, int ceilingHz)
    {
        for (int i = 0; i < Rates.Length; i++)
            if (Rates[i] > rateHz) return Rates[i] > ceilingHz ? rateHz : Rates[i];
        return rateHz;
    }

    public static string ReasonToken(PlayableOnlinePeerRateReason reason)
    {
        switch (reason)
        {
            case PlayableOnlinePeerRateReason.Initial: return "initial";
            case PlayableOnlinePeerRateReason.Capacity: return "capacity";
            case PlayableOnlinePeerRateReason.Loss: return "loss";
            case PlayableOnlinePeerRateReason.Backpressure: return "backpressure";
            case PlayableOnlinePeerRateReason.Stable: return "stable";
            case PlayableOnlinePeerRateReason.ProbeRevert: return "probe-revert";
            case PlayableOnlinePeerRateReason.UpProbe: return "up-probe";
            case PlayableOnlinePeerRateReason.Queue: return "queue";
            default: return "unknown";
        }
    }

    /// <summary>
    /// Every player's peer at its capacity ceiling, with the most discs split into pages that
    /// share a packet with all the actors and one event; each packet at the snapshot payload cap.
    /// </summary>
    public static PlayableOnlineSessionThroughputCeiling SessionThroughputCeiling(int snapshotRateHz, int players)
    {
        int rateHz = System.Math.Min(FloorRate(snapshotRateHz), CapacityRateHz(players));
        int pageCapacity = OnlineDiscPaginationPolicy.PageCapacityForSnapshot(players, 0, 0, 0, 1);
        int pageCount = OnlineDiscPaginationPolicy.PageCount(MaximumDiscCount, pageCapacity);
        int pairs = System.Math.Max(0, players);
        int packetsPerSecond = pageCount * pairs * rateHz;
        return new PlayableOnlineSessionThroughputCeiling
        {
            PlayerCount = players,
            MaximumDiscCount = MaximumDiscCount,
            PageCapacity = pageCapacity,
            PageCount = pageCount,
            PairCount = pairs,
            RateHz = rateHz,
            PacketBytes = NetProtocol.MaxSnapshotPayload,
            PacketsPerSecond = packetsPerSecond,
            PayloadBitsPerSecond = (long)NetProtocol.MaxSnapshotPayload * 8L * packetsPerSecond
        };
    }
}
