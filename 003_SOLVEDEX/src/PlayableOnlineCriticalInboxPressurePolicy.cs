/// <summary>
/// The client's valve on its critical inbox: a warning once it is half full, and from three
/// quarters on it is drained back down to half. Under that pressure the events whose loss is only
/// cosmetic are dropped; every other one is applied at once.
/// </summary>
public static class PlayableOnlineCriticalInboxPressurePolicy
{
    /// <summary>Three quarters of the capacity, at least one.</summary>
    public static int ArmThreshold(int capacity)
    {
        return capacity <= 0 ? 1 : System.Math.Max(1, capacity * 3 / 4);
    }

    /// <summary>Half the capacity; below it the warnings re-arm.</summary>
    public static int ReleaseTarget(int capacity)
    {
        return capacity <= 0 ? 0 : capacity / 2;
    }

    /// <summary>Events whose loss only costs a cue: a ricochet, a swing, a clash, a dash.</summary>
    public static bool IsLossFree(PlayableOnlineEventType type)
    {
        switch (type)
        {
            case PlayableOnlineEventType.DiscRicochet:
            case PlayableOnlineEventType.PlayerAttacked:
            case PlayableOnlineEventType.MeleeClash:
            case PlayableOnlineEventType.DashStarted:
                return true;
            default:
                return false;
        }
    }
}
