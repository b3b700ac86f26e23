using UnityEngine;

/// <summary>
/// The local player's pose at the end of a predicted simulation tick.
/// </summary>
public struct PlayableOnlinePredictedPose
{
    public Vector2 position;
    public Quaternion rotation;
    public Vector2 velocity;
    public bool isDashing;
}
