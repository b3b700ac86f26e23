using SOLVEDEX.Simulation.Motor;

/// <summary>
/// What the server records of one seat during a match for its network summary: the motor input
/// queue (deepest queue, starvations, inputs dropped by the drain), the peak of the critical
/// outbox, the worst reported snapshot loss, the rates commanded, and the seat's losses, returns
/// and bot takeovers. It observes only while its match recording runs.
/// </summary>
public sealed class PlayableOnlineServerPeerNetworkRecorder : IPlayerMotorInputQueueObserver
{
    public PlayableOnlineServerPeerNetworkRecorder(int seat, bool heldAtBegin, int rateHzAtBegin)
    {
        Seat = seat;
        HeldAtBegin = heldAtBegin;
        CurrentRateHz = rateHzAtBegin;
        MinimumRateHz = rateHzAtBegin;
    }

    public int Seat { get; private set; }
    /// <summary>The seat was awaiting its player's return when the match began.</summary>
    public bool HeldAtBegin { get; private set; }
    internal bool Active { get; set; }

    public long InputsConsumed { get; private set; }
    public int InputQueuePeak { get; private set; }
    public long Starvations { get; private set; }
    /// <summary>Inputs the drain dropped from this seat's queue.</summary>
    public long RepetitionDrops { get; private set; }
    public int CriticalOutboxPeak { get; private set; }
    public int LossBasisPointsPeak { get; private set; }
    public int CurrentRateHz { get; private set; }
    public int MinimumRateHz { get; private set; }
    public int RateChanges { get; private set; }
    public int SeatLosses { get; private set; }
    public int SelfDepartures { get; private set; }
    public string LastLossReason { get; private set; }
    public double LastLossAtSeconds { get; private set; }
    public int Returns { get; private set; }
    public int BotTakeovers { get; private set; }

    public void ObserveMotorInputConsumed(uint tick, int queuedAfter)
    {
        if (!Active) return;
        InputsConsumed++;
        if (queuedAfter > InputQueuePeak) InputQueuePeak = queuedAfter;
    }

    public void ObserveMotorInputStarved(uint lastConsumedTick, long starvationCount)
    {
        if (Active) Starvations++;
    }

    public void ObserveMotorInputDropped(uint tick, long droppedCount)
    {
        if (Active) RepetitionDrops++;
    }

    public void ObserveCriticalOutbox(int count)
    {
        if (Active && count > CriticalOutboxPeak) CriticalOutboxPeak = count;
    }

    public void ObserveQualityFeedback(ushort snapshotLossBasisPoints)
    {
        if (Active && snapshotLossBasisPoints > LossBasisPointsPeak) LossBasisPointsPeak = snapshotLossBasisPoints;
    }

    public void ObserveRate(int rateHz)
    {
        if (!Active || rateHz == CurrentRateHz) return;
        CurrentRateHz = rateHz;
        RateChanges++;
        if (MinimumRateHz == 0 || rateHz < MinimumRateHz) MinimumRateHz = rateHz;
    }

    public void ObserveSeatLoss(string reason, double nowSeconds, bool departureRequested)
    {
        if (!Active) return;
        SeatLosses++;
        if (departureRequested) SelfDepartures++;
        LastLossReason = reason;
        LastLossAtSeconds = nowSeconds;
    }

    public void ObserveReturn(double nowSeconds)
    {
        if (Active) Returns++;
    }

    public void ObserveBotTakeover()
    {
        if (Active) BotTakeovers++;
    }
}
