using UnityEngine;

/// <summary>
/// The start of a disc's flight as Disc.StartThrow computes it, for the client's predicted throw
/// cue: throw strength from the throw speed and aim power, turned into a launch velocity over one
/// physics step of the disc's mass, scaled by 9 and the thrower's time scale; the owner's
/// velocity is added only when the throw inherits it. The throw lasts 0.45 s, 0.15 s less at full
/// aim power, and spins for twice that.
/// </summary>
public struct PlayableOnlineDiscFlightModel
{
    public const float ThrowSpeed = 190f;
    public const float DiscMass = 0.6f;

    public Vector2 velocity;
    public float throwDuration;
    public float spinDuration;
    public float spinFactor;

    public static PlayableOnlineDiscFlightModel Begin(
        Vector2 aim,
        float aimPower,
        Vector2 throwerVelocity,
        float timeScaler,
        float spinAngle,
        bool inheritOwnerVelocity,
        float fixedDeltaTime)
    {
        Vector2 direction = aim.sqrMagnitude > 0f ? aim.normalized : Vector2.zero;
        float throwStrength = ThrowSpeed * (1f + aimPower);
        var model = new PlayableOnlineDiscFlightModel
        {
            velocity = direction * throwStrength * (1f / DiscMass) * fixedDeltaTime * 9f * timeScaler,
            throwDuration = 0.45f - aimPower * 0.15f
        };
        model.spinDuration = model.throwDuration * 2f;
        model.spinFactor = Easing.EaseIn(Mathf.Abs(spinAngle) / 90f);
        if (inheritOwnerVelocity)
        {
            model.velocity += throwerVelocity;
        }
        return model;
    }
}
