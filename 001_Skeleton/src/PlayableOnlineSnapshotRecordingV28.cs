using System;
using System.IO;

/// <summary>
/// Binary recording of the captured snapshots (SOLVEDEX_NET_SNAPSHOT_RECORD, editor and debug
/// builds). Header: "SDXSNAP" and version 28 (1), actor count (4). Each capture: server tick (4),
/// game state (1), per actor position, velocity, rotation (20), state (1) and flags (1: dash 1,
/// stun 2, aim 4); disc count (2), per disc id (4), owner (4), position, velocity, rotation (20);
/// dynamic count (2), per state index and flags (1 each), position (12), rotation (4), linear
/// velocity (8), angular velocity (4). Little endian, floats as IEEE bits.
/// </summary>
public static class PlayableOnlineSnapshotRecordingV28
{
    public const byte Version = 28;
    private static readonly byte[] Magic = { (byte)'S', (byte)'D', (byte)'X', (byte)'S', (byte)'N', (byte)'A', (byte)'P' };

    public static void WriteHeader(BinaryWriter writer, int actorCount)
    {
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write(actorCount);
    }

    public static void WriteCapture(BinaryWriter writer, uint serverTick, byte gameState,
        PlayableOnlineSnapshotActorWireV28[] actors, int actorCount,
        PlayableOnlineSnapshotDiscWireV14[] discs, int discCount,
        PlayableOnlineDynamicStateWireV14[] dynamicStates, int dynamicCount)
    {
        writer.Write(serverTick);
        writer.Write(gameState);
        for (int i = 0; i < actorCount; i++)
        {
            writer.Write(actors[i].Position.x);
            writer.Write(actors[i].Position.y);
            writer.Write(actors[i].Velocity.x);
            writer.Write(actors[i].Velocity.y);
            writer.Write(actors[i].RotationDegrees);
            writer.Write(actors[i].ActorState);
            writer.Write((byte)((actors[i].IsDashing ? 1 : 0) | (actors[i].IsStunned ? 2 : 0) | (actors[i].IsAiming ? 4 : 0)));
        }
        writer.Write((ushort)discCount);
        for (int i = 0; i < discCount; i++)
        {
            writer.Write(discs[i].EntityId);
            writer.Write(discs[i].OwnerSlot);
            writer.Write(discs[i].Position.x);
            writer.Write(discs[i].Position.y);
            writer.Write(discs[i].Velocity.x);
            writer.Write(discs[i].Velocity.y);
            writer.Write(discs[i].RotationDegrees);
        }
        int stateCount = dynamicStates == null ? 0 : Math.Min(dynamicCount, dynamicStates.Length);
        writer.Write((ushort)stateCount);
        for (int i = 0; i < stateCount; i++)
        {
            writer.Write(dynamicStates[i].Index);
            writer.Write(dynamicStates[i].Flags);
            writer.Write(dynamicStates[i].Position.x);
            writer.Write(dynamicStates[i].Position.y);
            writer.Write(dynamicStates[i].Position.z);
            writer.Write(dynamicStates[i].RotationDegrees);
            writer.Write(dynamicStates[i].LinearVelocity.x);
            writer.Write(dynamicStates[i].LinearVelocity.y);
            writer.Write(dynamicStates[i].AngularVelocityDegrees);
        }
    }
}
