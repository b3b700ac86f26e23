/// <summary>
/// Which event types travel on the reliable critical channel. Anything that changes the match,
/// a seat, a disc's owner or the world is critical; pure feedback (ricochets, melee feedback,
/// multi-burst flashes) is best-effort and rides the snapshots only.
/// </summary>
public static class PlayableOnlineEventDelivery
{
    public static bool IsCritical(PlayableOnlineEventType type)
    {
        switch (type)
        {
            case PlayableOnlineEventType.DiscRicochet:
            case PlayableOnlineEventType.MeleeClash:
            case PlayableOnlineEventType.DiscMultiBurst:
                return false;
            default:
                return true;
        }
    }
}
