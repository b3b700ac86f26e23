using UnityEngine;

/// <summary>What one predicted tick started: a dash and its direction, an attack and its causal tick, direction and variant.</summary>
public struct PlayableOnlineSimTickResult
{
    public bool dashAccepted;
    public Vector2 dashDirection;
    public bool attackAccepted;
    public uint attackCausalTick;
    public Vector2 attackDirection;
    public int attackVariant;
}
