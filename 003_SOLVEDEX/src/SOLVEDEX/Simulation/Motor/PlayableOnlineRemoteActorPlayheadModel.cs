using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// A remote player drawn ahead of the interpolated playhead: from the newest snapshot it goes
    /// on along that snapshot's velocity for the real time since the snapshot arrived, at 60 ticks
    /// per second, but never more than SafetyDepthTicks past it; there it holds until the next
    /// snapshot. A new snapshot further than SnapDistance from the drawn position snaps it there.
    /// </summary>
    public sealed class PlayableOnlineRemoteActorPlayheadModel
    {
        public const float TicksPerSecond = 60f;
        public const float MarginFloorTicks = 0.25f;
        public const float SafetyDepthTicks = 3f;
        public const float SnapDistance = 2f;

        private bool hasSample;
        private uint sampleServerTick;
        private Vector2 samplePosition;
        private Vector2 sampleVelocity;
        private float sampleReceivedAt;
        private bool hasPosition;
        private Vector2 position;

        public float FacingDegrees { get; private set; }

        /// <summary>Ticks of extrapolation left before the playhead holds, never below the floor.</summary>
        public float MarginTicks { get; private set; }

        public void Reset()
        {
            hasSample = false;
            hasPosition = false;
            sampleServerTick = 0u;
            MarginTicks = 0f;
        }

        /// <summary>An older or repeated snapshot changes nothing.</summary>
        public void Observe(uint serverTick, Vector2 newestPosition, Vector2 newestVelocity,
            float rotationDegrees, float receivedAt, ref bool capped)
        {
            if (hasSample && serverTick <= sampleServerTick)
            {
                return;
            }
            hasSample = true;
            sampleServerTick = serverTick;
            samplePosition = newestPosition;
            sampleVelocity = newestVelocity;
            sampleReceivedAt = receivedAt;
            FacingDegrees = rotationDegrees;
            if (hasPosition && (position - newestPosition).sqrMagnitude > SnapDistance * SnapDistance)
            {
                position = newestPosition;
                capped = true;
            }
        }

        public Vector2 Step(float now, float deltaTime, ref bool held)
        {
            if (!hasSample)
            {
                return position;
            }
            float aheadTicks = Mathf.Max(0f, (now - sampleReceivedAt) * TicksPerSecond);
            if (aheadTicks >= SafetyDepthTicks)
            {
                aheadTicks = SafetyDepthTicks;
                held = true;
            }
            MarginTicks = Mathf.Max(MarginFloorTicks, SafetyDepthTicks - aheadTicks);
            position = samplePosition + sampleVelocity * (aheadTicks / TicksPerSecond);
            hasPosition = true;
            return position;
        }
    }
}
