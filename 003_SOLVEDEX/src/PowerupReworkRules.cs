/*
 * Holds side-effect-free rules for the reworked powerups: melee scale from WideSlash, which powers
 * are consumable or count as upgrade pickups, overdrive shot charge and speed, and which flags a
 * dropped disc keeps. It also picks steering directions and ranks teleport candidates, using a
 * fixed 0.0001 tolerance in both.
 */
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>Pure rules for the reworked pickups and their two disc modifiers.</summary>
public static class PowerupReworkRules
{
    public const float OverdriveSpeedMultiplier = 1.25f;
    /// <summary>
    /// Flag union of the two disc modifiers.
    /// </summary>
    public const PowerupType OneShotPowers = PowerupType.OverdriveDisc | PowerupType.PhaseDisc;
    public const float RecallWalkFraction = .5f;
    public const float RescueMultiplier = 1.5f;
    public const float DecoyRouteDistance = 8f;
    public const float DecoyRouteSeconds = 1.5f;
    public const float WideSlashScale = 1.5f;
    public const float WideSlashForwardOffset = .35f;

    public static float MeleeScale(PowerupType powers)
    {
        return powers.HasPowerup(PowerupType.WideSlash) ? WideSlashScale : 1f;
    }

    public static bool IsConsumable(PowerupType power)
    {
        return power == PowerupType.Shield || power == PowerupType.PhaseDisc ||
            power == PowerupType.OverdriveDisc || power == PowerupType.Decoy ||
            power == PowerupType.RescueSpecialist;
    }

    /// <summary>
    /// True only for one known flag: raw &amp; (raw - 1) is zero only for powers of two (8 &amp; 7
    /// is 0, but 12 &amp; 11 is 8), and the bit must lie within every powerup plus None.
    /// </summary>
    public static bool IsSinglePower(PowerupType power)
    {
        int raw = (int)power;
        return raw > 0 && (raw & (raw - 1)) == 0 &&
            (((int)Powerup.AllPowerups() | (int)PowerupType.None) & raw) == raw;
    }

    /// <summary>
    /// A pickup is an upgrade when it is a single, non-consumable power whose bit is in the online
    /// drop mask.
    /// </summary>
    public static bool IsUpgradePickup(PowerupType power)
    {
        return IsSinglePower(power) && !IsConsumable(power) &&
            (((int)power) & OnlinePowerupReplicationPolicy.ResolveOnlineDropMask(true, true)) != 0;
    }

    public static bool ShowReadiness(bool localOwner, bool hidden, bool disguised, bool alive, bool characterVisible)
    {
        return localOwner && alive && characterVisible && !hidden && !disguised;
    }

    /// <summary>
    /// Overdrive forces a full charge of 1; otherwise the normal charge is clamped to 0..1.
    /// </summary>
    public static float ShotCharge(PowerupType powers, float normalCharge)
    {
        return powers.HasPowerup(PowerupType.OverdriveDisc) ? 1f : Mathf.Clamp01(normalCharge);
    }

    /// <summary>
    /// Scales a valid positive limit by 1.25 up to a cap of 192, so 100 gives 125 and 160 gives
    /// 192; NaN, infinite or non-positive limits give 0.
    /// </summary>
    public static float OverdriveSpeed(float fullyChargedLimit)
    {
        return !float.IsNaN(fullyChargedLimit) && !float.IsInfinity(fullyChargedLimit) &&
            fullyChargedLimit > 0f ? Mathf.Min(fullyChargedLimit * OverdriveSpeedMultiplier, 192f) : 0f;
    }

    /// <summary>
    /// Clears bits 17 and 20 and keeps every other flag, so bits 3 and 17 together become just bit
    /// 3.
    /// </summary>
    public static PowerupType DroppedDiscPowers(PowerupType powers)
    {
        return powers & ~((PowerupType)((1 << 17) | (1 << 20)));
    }

    /// <summary>
    /// Falls back in order: explicit aim, then the previous heading, then the launch direction,
    /// then straight up; a vector counts only when its length is above 0.01.
    /// </summary>
    public static Vector2 Steering(bool explicitAim, Vector2 aim, Vector2 previous, Vector2 launch)
    {
        if (explicitAim && aim.sqrMagnitude > .0001f) return aim.normalized;
        if (previous.sqrMagnitude > .0001f) return previous.normalized;
        return launch.sqrMagnitude > .0001f ? launch.normalized : Vector2.up;
    }

    /// <summary>
    /// Higher alignment wins; within 0.0001 of a tie the nearer candidate wins; on a tie in both
    /// the lower id wins, so the pick does not depend on search order. For example, alignments .9
    /// and .9 with distances 3 and 5 prefer the first.
    /// </summary>
    public static bool PreferTeleport(float alignment, float distance, uint id,
        float bestAlignment, float bestDistance, uint bestId)
    {
        const float Epsilon = .0001f;
        if (alignment > bestAlignment + Epsilon) return true;
        if (Mathf.Abs(alignment - bestAlignment) > Epsilon) return false;
        if (distance < bestDistance - Epsilon) return true;
        return Mathf.Abs(distance - bestDistance) <= Epsilon && id < bestId;
    }
}
