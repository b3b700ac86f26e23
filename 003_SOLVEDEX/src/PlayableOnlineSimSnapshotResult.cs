using UnityEngine;

/// <summary>
/// The outcome of reconciling the client simulation with an authoritative state: whether it was
/// accepted, the correction band, the position and rotation errors, the move of the presented
/// pose, the ticks replayed, and a dash the replay started.
/// </summary>
public struct PlayableOnlineSimSnapshotResult
{
    public bool accepted;
    public PlayableOnlineSimCorrectionBand band;
    public float positionError;
    public float rotationErrorDegrees;
    public Vector2 renderedPositionDelta;
    public float renderedRotationDelta;
    public int replayedTicks;
    public bool dashStartedDuringReplay;
    public uint replayDashCausalTick;
    public Vector2 replayDashDirection;
}
