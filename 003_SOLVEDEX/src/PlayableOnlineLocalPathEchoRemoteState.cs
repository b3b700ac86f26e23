using UnityEngine;

/// <summary>
/// The other actor as the local path echo sees it in an authoritative snapshot: where it is, how
/// it moves, whether it can be collided with (alive and shown), and whether a status or a power
/// is active on it.
/// </summary>
public struct PlayableOnlineLocalPathEchoRemoteState
{
    public Vector2 position;
    public Vector2 velocity;
    public bool collidable;
    public bool statusActive;
    public bool powerupActive;

    public static PlayableOnlineLocalPathEchoRemoteState FromAuthoritativeSnapshot(bool alive,
        bool characterVisible, bool statusActive, bool powerupActive, Vector2 position, Vector2 velocity)
    {
        return new PlayableOnlineLocalPathEchoRemoteState
        {
            position = position,
            velocity = velocity,
            collidable = alive && characterVisible,
            statusActive = statusActive,
            powerupActive = powerupActive
        };
    }
}
