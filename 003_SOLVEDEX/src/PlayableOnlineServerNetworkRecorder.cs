using System;
using System.Collections.Generic;

/// <summary>
/// Records one hosted match on the server for its network summary: from the match start, the
/// frames (count, p95 and maximum in microseconds, timed on its own clock), the gameplay stalls,
/// and one seat recorder per live or held human seat. The capture gives the match's summary with
/// one line per recorded seat, from that seat's telemetry; the sample drops and reliable
/// deferrals are those of this match alone.
/// </summary>
public sealed class PlayableOnlineServerNetworkRecorder
{
    private const int FrameSampleCapacity = 65536;

    private readonly Func<double> clock;
    private readonly PlayableOnlineServerPeerNetworkRecorder[] peers;
    private readonly List<long> frameMicroseconds = new List<long>();
    private long[] frameSortScratch = new long[0];
    private int frameNext;
    private double beganAtSeconds;
    private double lastFrameClockSeconds;
    private long frames;
    private long frameMicrosecondsMaximum;
    private long stalls;
    private long fixedStepFrames;
    private long snapshotSamplesDroppedAtBegin;
    private long reliableTransitionSendDeferralsAtBegin;
    private int liveMask;
    private int heldMask;

    public PlayableOnlineServerNetworkRecorder(int seatCount, Func<double> clock)
    {
        if (seatCount < 0) throw new ArgumentOutOfRangeException("seatCount");
        this.clock = clock ?? throw new ArgumentNullException("clock");
        peers = new PlayableOnlineServerPeerNetworkRecorder[seatCount];
    }

    public bool Active { get; private set; }
    public int SeatCount { get { return peers.Length; } }

    /// <summary>
    /// Starts a match: seats in liveMask get a recorder (those in heldMask await their player's
    /// return), starting at the given rates.
    /// </summary>
    public void Begin(double nowSeconds, int liveMask, int[] rateHz, long snapshotSamplesDropped,
        long reliableTransitionSendDeferrals, int heldMask)
    {
        this.liveMask = liveMask;
        this.heldMask = heldMask & liveMask;
        for (int seat = 0; seat < peers.Length; seat++)
        {
            if ((liveMask & (1 << seat)) == 0)
            {
                peers[seat] = null;
                continue;
            }
            int rate = rateHz != null && seat < rateHz.Length ? rateHz[seat] : 0;
            peers[seat] = new PlayableOnlineServerPeerNetworkRecorder(seat, (heldMask & (1 << seat)) != 0, rate)
            {
                Active = true
            };
        }
        frameMicroseconds.Clear();
        frameNext = 0;
        frames = 0;
        frameMicrosecondsMaximum = 0;
        stalls = 0;
        fixedStepFrames = 0;
        beganAtSeconds = nowSeconds;
        lastFrameClockSeconds = clock();
        snapshotSamplesDroppedAtBegin = snapshotSamplesDropped;
        reliableTransitionSendDeferralsAtBegin = reliableTransitionSendDeferrals;
        Active = true;
    }

    /// <summary>The seat's recorder while a match is recorded; null otherwise.</summary>
    public PlayableOnlineServerPeerNetworkRecorder Peer(int seat)
    {
        if (!Active || seat < 0 || seat >= peers.Length) return null;
        return peers[seat];
    }

    /// <summary>
    /// One server frame: its length is taken on the recorder's clock since the previous frame, or
    /// from the engine's delta when the clock does not move.
    /// </summary>
    public void ObserveFrame(float deltaSeconds, double fixedSeconds, bool fixedStepDriven)
    {
        if (!Active) return;
        double nowClock = clock();
        double elapsed = nowClock - lastFrameClockSeconds;
        lastFrameClockSeconds = nowClock;
        if (!(elapsed > 0d)) elapsed = Math.Max(0d, deltaSeconds);
        long microseconds = (long)Math.Round(elapsed * 1000000d);
        if (frameMicroseconds.Count < FrameSampleCapacity) frameMicroseconds.Add(microseconds);
        else
        {
            frameMicroseconds[frameNext] = microseconds;
            frameNext = (frameNext + 1) % FrameSampleCapacity;
        }
        if (microseconds > frameMicrosecondsMaximum) frameMicrosecondsMaximum = microseconds;
        frames++;
        if (fixedStepDriven) fixedStepFrames++;
    }

    public void ObserveStall()
    {
        if (Active) stalls++;
    }

    public MatchNetworkSummaryData Capture(double nowSeconds, DateTimeOffset finishedAt, string endReason,
        long snapshotSamplesDropped, long reliableTransitionSendDeferrals,
        PlayableOnlinePeerTelemetrySnapshot[] seats)
    {
        int humans = 0;
        for (int seat = 0; seat < peers.Length; seat++)
            if ((liveMask & (1 << seat)) != 0) humans++;
        var data = new MatchNetworkSummaryData
        {
            EndReason = endReason,
            FinishedAt = finishedAt,
            DurationSeconds = Math.Max(0d, nowSeconds - beganAtSeconds),
            Humans = humans,
            Bots = peers.Length - humans,
            Frames = frames,
            FrameUsP95 = FrameMicrosecondsP95(),
            FrameUsMax = frameMicrosecondsMaximum,
            Stalls = stalls,
            SnapshotSamplesDropped = Math.Max(0L, snapshotSamplesDropped - snapshotSamplesDroppedAtBegin),
            ReliableTransitionSendDeferrals =
                Math.Max(0L, reliableTransitionSendDeferrals - reliableTransitionSendDeferralsAtBegin)
        };
        for (int seat = 0; seat < peers.Length; seat++)
        {
            if (peers[seat] == null) continue;
            PlayableOnlinePeerTelemetrySnapshot telemetry = seats != null && seat < seats.Length
                ? seats[seat]
                : default(PlayableOnlinePeerTelemetrySnapshot);
            data.Peers.Add(MatchNetworkSummaryData.FromTelemetry(seat, in telemetry));
        }
        return data;
    }

    public void End()
    {
        Active = false;
        for (int seat = 0; seat < peers.Length; seat++)
            if (peers[seat] != null) peers[seat].Active = false;
    }

    private long FrameMicrosecondsP95()
    {
        int n = frameMicroseconds.Count;
        if (n == 0) return 0;
        if (frameSortScratch.Length < n) frameSortScratch = new long[n];
        frameMicroseconds.CopyTo(frameSortScratch);
        Array.Sort(frameSortScratch, 0, n);
        int rank = (int)Math.Ceiling(0.95 * n) - 1;
        return frameSortScratch[Math.Max(0, Math.Min(n - 1, rank))];
    }
}
