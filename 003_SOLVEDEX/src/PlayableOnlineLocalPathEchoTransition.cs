/// <summary>
/// What one call into the local path echo changed: the phase before and after, the cause of an
/// exit, and, when a snapshot acknowledged a tick the echo had presented, how far the echo was
/// from the authoritative state there.
/// </summary>
public struct PlayableOnlineLocalPathEchoTransition
{
    public PlayableOnlineLocalPathEchoPhase previousPhase;
    public PlayableOnlineLocalPathEchoPhase phase;
    public bool enteredEcho;
    public bool exitedEcho;
    public PlayableOnlineLocalPathEchoExitCause exitCause;
    public bool hasAckComparison;
    public float ackPositionError;
    public float ackRotationErrorDegrees;
    public float ackVelocityError;
}
