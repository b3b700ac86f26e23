using System;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The snapshot rate the server commands for one peer, from that peer's quality feedback, its
/// send backpressure and its round trips. It starts at its ceiling (the match rate, cut to the
/// session capacity) and steps down the 60/40/30/20 ladder on backpressure, loss (3 % and more)
/// or queuing; after a loss step it checks whether the loss fell with the rate, and if not takes
/// that loss as the radio floor of the link and stops descending for it. With probing on, a clean
/// link below its ceiling is probed one step up between rounds, at most every 10 seconds; the
/// probe is kept after 5 clean seconds and reverted at the first loss.
/// </summary>
public sealed class PlayableOnlinePeerRateController
{
    public const int LossBasisPoints = 300;
    public const int CleanLossBasisPoints = 100;
    public const double DownCooldownSeconds = 1d;
    public const double UpProbeIntervalSeconds = 10d;
    public const double ProbeKeepSeconds = 5d;
    /// <summary>How much lower the loss must be after a step down to count as fixed by it.</summary>
    private const double LossImprovementFraction = 0.8;

    private readonly bool probing;
    private long lastBackpressureDrops;
    private double lastChangeSeconds;
    private double probeStartedSeconds;
    private int rateBeforeProbe;
    private double lossBeforeDescent;
    private bool roundActive;

    public PlayableOnlinePeerRateController(int snapshotRateHz, int players, double nowSeconds, bool probing)
    {
        this.probing = probing;
        int matchRate = PlayableOnlinePeerRatePolicy.FloorRate(snapshotRateHz);
        int capacity = PlayableOnlinePeerRatePolicy.CapacityRateHz(players);
        CeilingRateHz = Math.Min(matchRate, capacity);
        CurrentRateHz = CeilingRateHz;
        Reason = capacity < matchRate ? PlayableOnlinePeerRateReason.Capacity : PlayableOnlinePeerRateReason.Initial;
        Probe = PlayableOnlinePeerRateProbe.None;
        RadioFloorBasisPoints = -1d;
        QueueDelay = new PlayableOnlinePeerQueueDelay();
        lastChangeSeconds = nowSeconds;
    }

    public int CurrentRateHz { get; private set; }
    public int CeilingRateHz { get; private set; }
    public PlayableOnlinePeerRateReason Reason { get; private set; }
    public PlayableOnlinePeerRateProbe Probe { get; private set; }
    public int ProbesKept { get; private set; }
    public int ProbesReverted { get; private set; }
    /// <summary>The loss the link keeps whatever the rate, in basis points; -1 while unknown.</summary>
    public double RadioFloorBasisPoints { get; private set; }
    /// <summary>A loss step was taken and its effect is still awaited.</summary>
    public bool DescentContinues { get; private set; }
    /// <summary>A down step is being checked against the loss it was meant to cure.</summary>
    public bool LossProbing { get { return Probe == PlayableOnlinePeerRateProbe.Down; } }
    public PlayableOnlinePeerQueueDelay QueueDelay { get; private set; }

    public void ObserveRoundStarted(double nowSeconds)
    {
        roundActive = true;
    }

    public void ObserveRoundEnded(double nowSeconds)
    {
        roundActive = false;
    }

    /// <summary>True when the rate, or the fate of a probe, changed.</summary>
    public bool Observe(PlayableOnlineQualityFeedbackV15 feedback, long snapshotBackpressureDrops,
        double nowSeconds, double rttMilliseconds)
    {
        QueueDelay.Observe(rttMilliseconds / 1000d, nowSeconds);
        bool backpressure = snapshotBackpressureDrops > lastBackpressureDrops;
        lastBackpressureDrops = Math.Max(lastBackpressureDrops, snapshotBackpressureDrops);
        double loss = feedback.SnapshotLossBasisPoints;
        bool downAllowed = nowSeconds - lastChangeSeconds >= DownCooldownSeconds;

        if (Probe == PlayableOnlinePeerRateProbe.Up && (backpressure || loss >= LossBasisPoints || QueueDelay.Queued))
        {
            CurrentRateHz = rateBeforeProbe;
            Probe = PlayableOnlinePeerRateProbe.None;
            ProbesReverted++;
            Reason = PlayableOnlinePeerRateReason.ProbeRevert;
            lastChangeSeconds = nowSeconds;
            return true;
        }
        if (Probe == PlayableOnlinePeerRateProbe.Down && downAllowed)
        {
            // The step down is judged once the cooldown has let feedback at the new rate arrive.
            Probe = PlayableOnlinePeerRateProbe.None;
            DescentContinues = false;
            if (loss >= LossBasisPoints && loss > lossBeforeDescent * LossImprovementFraction)
                RadioFloorBasisPoints = loss;
        }
        if (backpressure)
            return StepDown(PlayableOnlinePeerRateReason.Backpressure, nowSeconds, downAllowed);
        if (loss >= LossBasisPoints && !AtRadioFloor(loss))
        {
            if (!downAllowed || CurrentRateHz <= PlayableOnlinePeerRatePolicy.MinimumRateHz)
            {
                if (CurrentRateHz <= PlayableOnlinePeerRatePolicy.MinimumRateHz) RadioFloorBasisPoints = loss;
                return false;
            }
            lossBeforeDescent = loss;
            Probe = PlayableOnlinePeerRateProbe.Down;
            DescentContinues = true;
            return StepDown(PlayableOnlinePeerRateReason.Loss, nowSeconds, true);
        }
        if (QueueDelay.Queued)
            return StepDown(PlayableOnlinePeerRateReason.Queue, nowSeconds, downAllowed);
        if (loss >= CleanLossBasisPoints && !AtRadioFloor(loss)) return false;
        if (Probe == PlayableOnlinePeerRateProbe.Up)
        {
            if (nowSeconds - probeStartedSeconds < ProbeKeepSeconds) return false;
            Probe = PlayableOnlinePeerRateProbe.None;
            ProbesKept++;
            Reason = PlayableOnlinePeerRateReason.Stable;
            lastChangeSeconds = nowSeconds;
            return true;
        }
        if (probing && !roundActive && Probe == PlayableOnlinePeerRateProbe.None
            && CurrentRateHz < CeilingRateHz && nowSeconds - lastChangeSeconds >= UpProbeIntervalSeconds)
        {
            int next = PlayableOnlinePeerRatePolicy.StepUp(CurrentRateHz, CeilingRateHz);
            if (next == CurrentRateHz) return false;
            rateBeforeProbe = CurrentRateHz;
            CurrentRateHz = next;
            Probe = PlayableOnlinePeerRateProbe.Up;
            probeStartedSeconds = nowSeconds;
            Reason = PlayableOnlinePeerRateReason.UpProbe;
            lastChangeSeconds = nowSeconds;
            return true;
        }
        return false;
    }

    private bool AtRadioFloor(double loss)
    {
        return RadioFloorBasisPoints >= 0d && loss <= RadioFloorBasisPoints + CleanLossBasisPoints;
    }

    private bool StepDown(PlayableOnlinePeerRateReason reason, double nowSeconds, bool allowed)
    {
        if (!allowed) return false;
        int next = PlayableOnlinePeerRatePolicy.StepDown(CurrentRateHz);
        if (next >= CurrentRateHz) return false;
        CurrentRateHz = next;
        Reason = reason;
        lastChangeSeconds = nowSeconds;
        return true;
    }
}
