using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The match's time-effects choice, frozen from the custom game the lobby handed over (wire value
/// 1 asks for time effects) for as long as the runtime lives.
/// </summary>
public static class OnlineFrozenTimeEffects
{
    public static bool Requested { get; private set; }

    public static void Publish(PlayableOnlineCustomGameSnapshot customGame)
    {
        Requested = customGame != null && customGame.TimeEffectsWireValue == 1;
    }

    public static void Clear()
    {
        Requested = false;
    }
}
