using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// How a client presents the world the server runs: the same splashes, sparks and slime the
    /// local game shows, decided from what the snapshots say, on whole server ticks (60 a second).
    /// </summary>
    public static class OnlineWorldPresentationPolicy
    {
        public const float TicksPerSecond = 60f;

        /// <summary>The local slime countdown: half a second of ice contact.</summary>
        public const double SlimeWindowTicks = 0.5 * TicksPerSecond;

        /// <summary>Farther than this in one tick is a jump (teleport, respawn), not a sweep.</summary>
        public const float MaximumSweepPerTick = 1.5f;

        /// <summary>The depth a sinking tile crosses when it meets the water, as in the local game.</summary>
        public const float TileSplashDepth = 1f;

        /// <summary>
        /// True when a circle of that centre and radius touches the convex polygon of the first
        /// pointCount points.
        /// </summary>
        public static bool CircleOverlapsConvexPolygon(Vector2 center, float radius, Vector2[] polygon, int pointCount)
        {
            if (polygon == null || pointCount <= 0)
            {
                return false;
            }
            pointCount = Mathf.Min(pointCount, polygon.Length);
            if (pointCount == 1)
            {
                return (polygon[0] - center).sqrMagnitude <= radius * radius;
            }
            bool inside = true;
            float sign = 0f;
            for (int i = 0; i < pointCount; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % pointCount];
                Vector2 edge = b - a;
                float cross = edge.x * (center.y - a.y) - edge.y * (center.x - a.x);
                if (cross != 0f)
                {
                    if (sign == 0f)
                    {
                        sign = Mathf.Sign(cross);
                    }
                    else if (Mathf.Sign(cross) != sign)
                    {
                        inside = false;
                    }
                }
                float length = edge.sqrMagnitude;
                float t = length > 0f ? Mathf.Clamp01(Vector2.Dot(center - a, edge) / length) : 0f;
                if ((a + edge * t - center).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }
            return inside;
        }

        /// <summary>
        /// Advances the cursor by the whole ticks rendered since it, and returns them. An unset
        /// cursor, or a render tick behind it, restarts the cursor there (cursorReset) with none.
        /// </summary>
        public static int ConsumeWholeTicks(ref double cursor, double renderServerTick, out bool cursorReset)
        {
            if (cursor <= 0d || renderServerTick < cursor)
            {
                cursor = renderServerTick;
                cursorReset = true;
                return 0;
            }
            cursorReset = false;
            int ticks = (int)System.Math.Floor(renderServerTick - cursor);
            cursor += ticks;
            return ticks;
        }

        public static bool IsSweepableDisplacement(Vector2 displacement, int ticks)
        {
            return ticks > 0 && displacement.sqrMagnitude > 1e-8f
                && displacement.magnitude <= MaximumSweepPerTick * ticks;
        }

        /// <summary>
        /// Records the tick of the last ice contact (the interpolated render tick) and tells
        /// whether the actor is still within the slime window of it.
        /// </summary>
        public static bool ObserveSlimeWindow(ref double lastIceContactServerTick, bool onIce, uint fromServerTick, uint frameTicks, float interpolation)
        {
            double renderTick = fromServerTick + (double)frameTicks * Mathf.Clamp01(interpolation);
            if (onIce)
            {
                lastIceContactServerTick = renderTick;
                return true;
            }
            return lastIceContactServerTick > 0d && renderTick - lastIceContactServerTick < SlimeWindowTicks;
        }

        /// <summary>
        /// The spark of a switch flies towards its activator; with the activator on the switch
        /// itself, along the switch.
        /// </summary>
        public static Vector2 ResolveSwitchSparkDirection(Vector2 switchPosition, Vector2 switchUp, Vector2 activatorPosition,
            out bool distinctActivatorPresent)
        {
            Vector2 toActivator = activatorPosition - switchPosition;
            distinctActivatorPresent = toActivator.sqrMagnitude > 1e-4f;
            if (distinctActivatorPresent)
            {
                return toActivator.normalized;
            }
            return switchUp.sqrMagnitude > 0f ? switchUp.normalized : Vector2.up;
        }

        /// <summary>A pick-up lost in a hazard falls in the water, with a splash.</summary>
        public static bool ShouldPlayPowerupHazardSplash(PlayableOnlinePowerupDestroyReason reason)
        {
            return reason == PlayableOnlinePowerupDestroyReason.Hazard;
        }

        /// <summary>Once, on the frame the sinking tile crosses the water depth.</summary>
        public static bool ShouldPlayTileSplash(float previousZ, float currentZ)
        {
            return previousZ < TileSplashDepth && currentZ > TileSplashDepth;
        }
    }
}
