using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// The evidence an authoritative snapshot gives the local path echo: the local actor's exact
/// motor state at its acknowledged input, what it is doing, and the other actor's state.
/// </summary>
public struct PlayableOnlineLocalPathEchoSnapshot
{
    public uint snapshotSequence;
    public uint serverTick;
    public uint ackedInputTick;
    public PlayerMotorState motor;
    public bool actorAlive;
    public bool characterVisible;
    public bool statusActive;
    public bool powerupActive;
    public bool movingSupportActive;
    public bool authoritativeEvent;
    public bool teleported;
    public PlayableOnlineLocalPathEchoActionFlags actions;
    public Vector2 remotePosition;
    public Vector2 remoteVelocity;
    public bool remoteCollidable;
    public bool remoteStatusActive;
    public bool remotePowerupActive;
}
