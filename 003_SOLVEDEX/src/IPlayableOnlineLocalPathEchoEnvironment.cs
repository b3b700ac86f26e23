using UnityEngine;
using SOLVEDEX.Simulation.Motor;

/// <summary>Sonde du chemin que l'écho local s'apprête à présenter.</summary>
public interface IPlayableOnlineLocalPathEchoEnvironment
{
    PlayableOnlineLocalPathEchoClearance ProbeLocalPath(in PlayerMotorState state, Vector2 intendedMove, uint estimatedServerTick, uint remoteSampleServerTick, Vector2 remotePosition, Vector2 remoteVelocity, bool remoteCollidable);
}
