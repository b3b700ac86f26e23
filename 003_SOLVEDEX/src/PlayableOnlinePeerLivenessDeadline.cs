/// <summary>
/// The instant after which a peer that has sent nothing counts as silent: its last activity plus
/// the timeout in force, re-armed each time it is checked.
/// </summary>
public struct PlayableOnlinePeerLivenessDeadline
{
    public bool IsArmed { get; private set; }
    public double DeadlineSeconds { get; private set; }

    /// <summary>Re-arms from the given activity and returns the deadline.</summary>
    public double Arm(double lastActivitySeconds, double timeoutSeconds)
    {
        IsArmed = true;
        DeadlineSeconds = lastActivitySeconds + timeoutSeconds;
        return DeadlineSeconds;
    }
}
