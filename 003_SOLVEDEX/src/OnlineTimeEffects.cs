/// <summary>
/// Effets de temps d'une partie en ligne côté présentation : le choix local, et ce que le client
/// rejoue (gels d'image, ralentis) quand la partie les a demandés.
/// </summary>
public static class OnlineTimeEffects
{
    /// <summary>
    /// The local player's option, offered to the lobby as this seat's wish.
    /// </summary>
    public static bool LocalOptionEnabled
    {
        get
        {
            return Singleton<SettingsManager>.InstanceExists
                && Singleton<SettingsManager>.Instance.GameOptions != null
                && Singleton<SettingsManager>.Instance.GameOptions.onlineTimeEffects;
        }
    }

    /// <summary>
    /// True when the match asked for time effects, so the server freezes its own clock.
    /// </summary>
    public static bool ServerSourcedFreezeAvailable
    {
        get { return OnlineServerTimeEffects.TimeEffectsRequested; }
    }

    /// <summary>
    /// A client replays the time effect of a server event only when the match asked for time
    /// effects; the server applies its own.
    /// </summary>
    public static bool ShouldMirrorEventTimeEffect
    {
        get { return !NetMode.IsServer && OnlineServerTimeEffects.TimeEffectsRequested; }
    }

    /// <summary>
    /// A death's slow motion is replayed as an event effect while someone is still standing.
    /// </summary>
    public static bool ShouldMirrorDeathTimeEffect(int standingAfterDeath)
    {
        return ShouldMirrorEventTimeEffect && standingAfterDeath > 0;
    }
}
