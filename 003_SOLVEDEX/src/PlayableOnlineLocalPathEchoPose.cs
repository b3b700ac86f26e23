using UnityEngine;

/// <summary>
/// The pose the local path echo presents for the local player: position, rotation and velocity.
/// </summary>
public struct PlayableOnlineLocalPathEchoPose
{
    public Vector2 position;
    public Quaternion rotation;
    public Vector2 velocity;
}
