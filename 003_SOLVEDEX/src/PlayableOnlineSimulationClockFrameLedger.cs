/// <summary>
/// One rendered frame of the server's fixed-step timeline: the steps the unscaled time asked for,
/// those the engine could run after its maximum frame delta, the steps actually run, the steps the
/// clamp cut, the snapshot samples dropped, and the signed drift in ticks after the frame.
/// </summary>
public struct PlayableOnlineSimulationClockFrameLedger
{
    public long Sequence;
    public int ExpectedUnscaledSteps;
    public int ExpectedExecutableSteps;
    public int FixedSteps;
    public int ClampedSteps;
    public int SnapshotSamplesDropped;
    public long DriftTicks;
    public long ResidualExecutionDriftTicks;
    public long MaximumAbsoluteDriftTicks;

    /// <summary>A clamp, a dropped sample, or steps run that differ from the executable timeline by more than one tick.</summary>
    public bool HasDiscontinuity =>
        ClampedSteps > 0 || SnapshotSamplesDropped > 0 ||
        ResidualExecutionDriftTicks > 1 || ResidualExecutionDriftTicks < -1;
}
