using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// What a client measures of its reception between two heartbeat answers, captured into the
/// quality feedback it sends: snapshot loss in basis points and the 95th percentile of its loss
/// bursts from the snapshot sequence, the presentation's jitter and underrun frames, and whether
/// the cushion sits at its floor. Each capture starts a new window.
/// </summary>
public sealed class PlayableOnlineClientQualityWindow
{
    private bool hasSequence;
    private uint highestSequence;
    private long received;
    private long lost;
    private readonly List<int> bursts = new List<int>();
    private long underrunFrames;
    private bool cushionAtFloor;
    private double jitterP95Milliseconds;

    public void ObserveSnapshotSequence(uint sequence, double receivedAtSeconds)
    {
        received++;
        if (!hasSequence)
        {
            hasSequence = true;
            highestSequence = sequence;
            return;
        }
        if (sequence <= highestSequence) return;
        uint gap = sequence - highestSequence - 1u;
        if (gap > 0u)
        {
            lost += gap;
            bursts.Add((int)Math.Min(gap, int.MaxValue));
        }
        highestSequence = sequence;
    }

    public void ObservePresentationState(bool holdingAtRightEdge, double nowSeconds,
        bool presentationCushionAtFloor, double presentationJitterP95Milliseconds)
    {
        if (holdingAtRightEdge) underrunFrames++;
        cushionAtFloor = presentationCushionAtFloor;
        if (presentationJitterP95Milliseconds > 0d) jitterP95Milliseconds = presentationJitterP95Milliseconds;
    }

    public PlayableOnlineQualityFeedbackV15 Capture(double nowSeconds)
    {
        long expected = received + lost;
        var feedback = new PlayableOnlineQualityFeedbackV15
        {
            SnapshotLossBasisPoints = (ushort)(expected > 0 ? Math.Min(10000L, lost * 10000L / expected) : 0L),
            ArrivalJitterP95Milliseconds = (ushort)Math.Min(ushort.MaxValue, Math.Max(0d, Math.Round(jitterP95Milliseconds))),
            UnderrunFrames = (ushort)Math.Min(ushort.MaxValue, underrunFrames),
            BurstLossP95 = (byte)Math.Min(byte.MaxValue, BurstP95()),
            Flags = cushionAtFloor ? PlayableOnlineQualityFeedbackWireV15.CushionAtFloorFlag : (byte)0
        };
        received = 0;
        lost = 0;
        bursts.Clear();
        underrunFrames = 0;
        return feedback;
    }

    private int BurstP95()
    {
        if (bursts.Count == 0) return 0;
        int[] sorted = bursts.ToArray();
        Array.Sort(sorted);
        int index = (int)Math.Ceiling(0.95 * sorted.Length) - 1;
        return sorted[Math.Min(Math.Max(index, 0), sorted.Length - 1)];
    }
}
