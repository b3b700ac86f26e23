using System;

/// <summary>
/// How many input frames each client command carries (the current one plus up to two earlier
/// ones). Two by default, so one lost command is covered by the next; three for 10 seconds after
/// an input ack comes back more than 100 ms later than the fastest ack seen, the sign that a
/// command was lost and only recovered late. Never more frames than ticks sent.
/// </summary>
public sealed class PlayableOnlineInputRedundancyController
{
    public const int MinimumRedundancy = 2;
    public const int MaximumRedundancy = 3;
    public const double LateAckMarginSeconds = 0.1;
    public const double RaisedHoldSeconds = 10d;
    private const int SendHistory = 128;

    private readonly double[] sentAtSeconds = new double[SendHistory];
    private readonly uint[] sentTicks = new uint[SendHistory];
    private uint lastAckedTick;
    private double fastestAckSeconds = double.NaN;
    private double raisedUntilSeconds = double.NegativeInfinity;

    public long RaiseCount { get; private set; }

    public int CurrentRedundancy(double nowSeconds)
    {
        return nowSeconds < raisedUntilSeconds ? MaximumRedundancy : MinimumRedundancy;
    }

    /// <summary>The frame count of the command for this tick; its send time is kept for the ack.</summary>
    public byte ResolveInputCount(uint clientTick, double nowSeconds)
    {
        int slot = (int)(clientTick % SendHistory);
        sentTicks[slot] = clientTick;
        sentAtSeconds[slot] = nowSeconds;
        int count = CurrentRedundancy(nowSeconds);
        if (clientTick < (uint)count) count = (int)clientTick;
        return (byte)Math.Max(1, count);
    }

    /// <summary>
    /// Takes the input tick the server acknowledges in a snapshot. An ack beyond the last tick sent
    /// is refused (false); an older ack than one already seen, from a reordered snapshot, is
    /// ignored.
    /// </summary>
    public bool Observe(uint clientTick, uint ackedInputTick, double nowSeconds)
    {
        if (ackedInputTick > clientTick) return false;
        if (ackedInputTick == 0 || ackedInputTick <= lastAckedTick) return true;
        lastAckedTick = ackedInputTick;
        int slot = (int)(ackedInputTick % SendHistory);
        if (sentTicks[slot] != ackedInputTick) return true;
        double ackSeconds = nowSeconds - sentAtSeconds[slot];
        if (ackSeconds < 0d) return true;
        if (double.IsNaN(fastestAckSeconds) || ackSeconds < fastestAckSeconds)
            fastestAckSeconds = ackSeconds;
        else if (ackSeconds > fastestAckSeconds + LateAckMarginSeconds)
        {
            if (nowSeconds >= raisedUntilSeconds) RaiseCount++;
            raisedUntilSeconds = nowSeconds + RaisedHoldSeconds;
        }
        return true;
    }
}
