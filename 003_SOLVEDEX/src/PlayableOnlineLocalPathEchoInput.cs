using UnityEngine;

/// <summary>One local command as the path echo records it: its tick, movement and actions.</summary>
public struct PlayableOnlineLocalPathEchoInput
{
    public uint tick;
    public Vector2 move;
    public PlayableOnlineLocalPathEchoActionFlags actions;
}
