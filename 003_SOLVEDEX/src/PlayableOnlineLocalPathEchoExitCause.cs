/// <summary>
/// Why the local path echo left (or could not take) its own path. Values 1 to 21 are counted by
/// the runtime's metric line; a new cause goes at the end and the runtime's loop bound with it.
/// </summary>
public enum PlayableOnlineLocalPathEchoExitCause : byte
{
    None,
    Reset,
    InputGap,
    AuthoritativeEvent,
    GameOverRestart,
    ActorNotAlive,
    CharacterHidden,
    StatusActive,
    PowerupActive,
    MovingSupport,
    Teleported,
    LocalAction,
    AuthoritativeAction,
    RemoteStatus,
    SharedObstacle,
    NonBlockingContact,
    SharedOccupancy,
    UnsafeSurface,
    OutOfBounds,
    DynamicObstacle,
    UnsupportedDynamicAuthority,
    AckDivergence
}
