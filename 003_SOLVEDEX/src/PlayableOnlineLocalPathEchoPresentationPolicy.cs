/// <summary>
/// The local path echo is drawn only when the runtime runs it for this match; the presentation
/// never turns it on by itself.
/// </summary>
public static class PlayableOnlineLocalPathEchoPresentationPolicy
{
    public static bool AllowsEchoPresentation(bool localPathEchoEnabled)
    {
        return localPathEchoEnabled;
    }
}
