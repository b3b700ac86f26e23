/*
 * Data shapes for dynamic level objects. They cover two collider kinds, a penetration result
 * giving a correction, a normal and a contact midpoint, registry slots pairing an object kind with
 * a source index, and one wire state record per object.
 */
using UnityEngine;

public enum PlayableOnlineDynamicColliderKindV14 : byte
{
    Polygon = 1,
    Circle = 2,
}

public struct PlayableOnlineDynamicPenetrationV14
{
    public Vector2 Correction;
    public Vector2 Normal;
    public Vector2 ContactMidpoint;
}

public enum PlayableOnlineDynamicRegistryKindV14 : byte
{
    MovingObstacle = 1,
    MovingFloor = 2,
    MovingDoor = 3,
}

public struct PlayableOnlineDynamicRegistrySlotV14
{
    public PlayableOnlineDynamicRegistryKindV14 Kind;
    public int SourceIndex;
}

public struct PlayableOnlineDynamicStateWireV14
{
    public byte Index;
    public byte Flags;
    public Vector3 Position;
    public float RotationDegrees;
    public Vector2 LinearVelocity;
    public float AngularVelocityDegrees;
}
