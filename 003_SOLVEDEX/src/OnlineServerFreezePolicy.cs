/// <summary>
/// Who freezes the frame: the server only when it sources the freezes, any other process when
/// its player's option allows it.
/// </summary>
public static class OnlineServerFreezePolicy
{
    public static bool ShouldApplyFreeze(bool server, bool serverFreeze, bool clientFreeze)
    {
        return server ? serverFreeze : clientFreeze;
    }
}
