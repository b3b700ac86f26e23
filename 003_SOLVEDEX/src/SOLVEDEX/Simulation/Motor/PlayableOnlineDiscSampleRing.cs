using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// The recent path of one disc, as samples ordered by server tick: positions and velocities
    /// from snapshots, and exact samples from reliable events. A transition restarts the path at
    /// its tick with a new velocity (a throw, a drop, a pickup); a discontinuity is a jump, where
    /// the disc arrives at one point and leaves from another. Between two samples the disc follows
    /// a cubic Hermite curve through both velocities (60 ticks per second); across a transition,
    /// or when a velocity is unusable, a straight line. The oldest sample is dropped when the ring
    /// is full.
    /// </summary>
    public sealed class PlayableOnlineDiscSampleRing
    {
        public const int DefaultCapacity = 16;
        private const float TicksPerSecond = 60f;

        /// <summary>Segments longer than this are not trusted to a curve.</summary>
        private const uint MaximumHermiteSpanTicks = 30u;

        private enum SampleRole : byte
        {
            Snapshot = 0,
            Transition = 1,
            Discontinuity = 2,
        }

        private struct Sample
        {
            public uint Tick;
            public uint EventId;
            public SampleRole Role;
            public PlayableOnlineDiscSampleKind Kind;
            public Vector2 Position;
            public Vector2 Velocity;
            public Vector2 AngularMotion;
            public Vector2 LeavingPosition;
            public Vector2 LeavingVelocity;
        }

        private readonly Sample[] samples;
        private int count;
        private bool fallbackObserved;

        public PlayableOnlineDiscSampleRing(int capacity)
        {
            if (capacity < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            samples = new Sample[capacity];
        }

        public int Count => count;

        public void Clear()
        {
            Array.Clear(samples, 0, samples.Length);
            count = 0;
            fallbackObserved = false;
        }

        /// <summary>A snapshot never replaces an event sample of the same tick.</summary>
        public void InsertSnapshot(uint tick, Vector2 position, Vector2 velocity)
        {
            int index = IndexOfTick(tick);
            if (index >= 0)
            {
                if (samples[index].Role == SampleRole.Snapshot)
                {
                    samples[index].Position = position;
                    samples[index].Velocity = velocity;
                    samples[index].LeavingPosition = position;
                    samples[index].LeavingVelocity = velocity;
                }
                return;
            }
            Insert(new Sample
            {
                Tick = tick,
                Role = SampleRole.Snapshot,
                Kind = PlayableOnlineDiscSampleKind.Snapshot,
                Position = position,
                Velocity = velocity,
                LeavingPosition = position,
                LeavingVelocity = velocity
            });
        }

        public void InsertTransition(uint tick, uint eventId, PlayableOnlineDiscSampleKind kind,
            Vector2 position, Vector2 velocity, Vector2 angularMotion)
        {
            Place(new Sample
            {
                Tick = tick,
                EventId = eventId,
                Role = SampleRole.Transition,
                Kind = kind,
                Position = position,
                Velocity = velocity,
                AngularMotion = angularMotion,
                LeavingPosition = position,
                LeavingVelocity = velocity
            });
        }

        /// <summary>
        /// The disc reaches arrival moving at arrivalVelocity, then leaves from departure moving at
        /// departureVelocity, at the same tick.
        /// </summary>
        public void InsertDiscontinuity(uint tick, uint eventId, PlayableOnlineDiscSampleKind kind,
            Vector2 arrival, Vector2 departure, Vector2 arrivalVelocity, Vector2 departureVelocity)
        {
            Place(new Sample
            {
                Tick = tick,
                EventId = eventId,
                Role = SampleRole.Discontinuity,
                Kind = kind,
                Position = arrival,
                Velocity = arrivalVelocity,
                LeavingPosition = departure,
                LeavingVelocity = departureVelocity
            });
        }

        /// <summary>
        /// False when the ring is empty or the tick lies before its first sample. Past the last
        /// sample the disc holds there.
        /// </summary>
        public bool TryEvaluate(double renderTick, out PlayableOnlineDiscSampledPose pose)
        {
            pose = default(PlayableOnlineDiscSampledPose);
            if (count == 0 || double.IsNaN(renderTick) || renderTick < samples[0].Tick)
            {
                return false;
            }
            // The last event at or before the tick ends the path there when it is terminal; a
            // later throw of the same disc starts a new path.
            int lastEvent = -1;
            for (int index = 0; index < count && samples[index].Tick <= renderTick; index++)
            {
                if (samples[index].Role != SampleRole.Snapshot)
                {
                    lastEvent = index;
                }
            }
            if (lastEvent >= 0 && IsTerminal(samples[lastEvent].Kind))
            {
                Sample end = samples[lastEvent];
                pose.Position = end.Position;
                pose.Velocity = Vector2.zero;
                pose.LeftTick = end.Tick;
                pose.RightTick = end.Tick;
                pose.Terminal = true;
                pose.ExactBoundary = true;
                pose.BoundaryKind = BoundaryKindOf(end.Kind);
                return true;
            }
            int left = 0;
            while (left + 1 < count && samples[left + 1].Tick <= renderTick)
            {
                left++;
            }
            Sample from = samples[left];
            if (from.Role != SampleRole.Snapshot && renderTick == from.Tick)
            {
                pose.ExactBoundary = true;
                pose.BoundaryKind = BoundaryKindOf(from.Kind);
            }
            if (left + 1 >= count)
            {
                pose.Position = from.LeavingPosition;
                pose.Velocity = from.LeavingVelocity;
                pose.LeftTick = from.Tick;
                pose.RightTick = from.Tick;
                return true;
            }
            Sample to = samples[left + 1];
            pose.LeftTick = from.Tick;
            pose.RightTick = to.Tick;
            float spanTicks = to.Tick - from.Tick;
            float t = Mathf.Clamp01((float)((renderTick - from.Tick) / spanTicks));
            Vector2 p0 = from.LeavingPosition;
            Vector2 p1 = to.Position;
            bool curve = to.Role != SampleRole.Transition;
            if (curve && (to.Tick - from.Tick > MaximumHermiteSpanTicks
                || !IsFinite(from.LeavingVelocity) || !IsFinite(to.Velocity)))
            {
                curve = false;
                pose.HermiteFallback = true;
                if (!fallbackObserved)
                {
                    fallbackObserved = true;
                    pose.HermiteFallbackFirstObservation = true;
                }
            }
            if (curve)
            {
                float spanSeconds = spanTicks / TicksPerSecond;
                Vector2 m0 = from.LeavingVelocity * spanSeconds;
                Vector2 m1 = to.Velocity * spanSeconds;
                float t2 = t * t;
                float t3 = t2 * t;
                pose.Position = (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0
                    + (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
                // The derivative over the span, back in units per second.
                Vector2 derivative = (6f * t2 - 6f * t) * p0 + (3f * t2 - 4f * t + 1f) * m0
                    + (-6f * t2 + 6f * t) * p1 + (3f * t2 - 2f * t) * m1;
                pose.Velocity = derivative / spanSeconds;
                pose.UsedHermite = true;
            }
            else
            {
                pose.Position = Vector2.Lerp(p0, p1, t);
                pose.Velocity = Vector2.Lerp(from.LeavingVelocity,
                    to.Role == SampleRole.Transition ? from.LeavingVelocity : to.Velocity, t);
            }
            return true;
        }

        /// <summary>
        /// The first event sample after the tick that moves the disc out of its flight: a jump, a
        /// pickup or a terminal boundary.
        /// </summary>
        public bool TryGetNextDiscontinuity(double renderTick, ref double discontinuityTick,
            ref uint discontinuityEventId)
        {
            for (int index = 0; index < count; index++)
            {
                Sample sample = samples[index];
                if (sample.Tick <= renderTick || sample.Role == SampleRole.Snapshot)
                {
                    continue;
                }
                if (sample.Role == SampleRole.Discontinuity
                    || sample.Kind == PlayableOnlineDiscSampleKind.Pickup
                    || IsTerminal(sample.Kind))
                {
                    discontinuityTick = sample.Tick;
                    discontinuityEventId = sample.EventId;
                    return true;
                }
            }
            return false;
        }

        private static bool IsTerminal(PlayableOnlineDiscSampleKind kind)
        {
            return kind == PlayableOnlineDiscSampleKind.Pickup
                || kind == PlayableOnlineDiscSampleKind.CatchBoundary
                || kind == PlayableOnlineDiscSampleKind.ProjectileDeath;
        }

        /// <summary>A pickup ends the path as a catch does.</summary>
        private static PlayableOnlineDiscSampleKind BoundaryKindOf(PlayableOnlineDiscSampleKind kind)
        {
            return kind == PlayableOnlineDiscSampleKind.Pickup
                ? PlayableOnlineDiscSampleKind.CatchBoundary
                : kind;
        }

        private static bool IsFinite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y)
                && !float.IsInfinity(value.x) && !float.IsInfinity(value.y);
        }

        private int IndexOfTick(uint tick)
        {
            for (int index = 0; index < count; index++)
            {
                if (samples[index].Tick == tick)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>An event sample replaces whatever sat on its tick, unless it is an older event.</summary>
        private void Place(Sample sample)
        {
            int index = IndexOfTick(sample.Tick);
            if (index >= 0)
            {
                if (samples[index].Role == SampleRole.Snapshot || samples[index].EventId <= sample.EventId)
                {
                    samples[index] = sample;
                }
                return;
            }
            Insert(sample);
        }

        private void Insert(Sample sample)
        {
            if (count == samples.Length)
            {
                // A sample older than everything kept is not worth the oldest slot.
                if (sample.Tick < samples[0].Tick)
                {
                    return;
                }
                Array.Copy(samples, 1, samples, 0, count - 1);
                count--;
            }
            int position = count;
            while (position > 0 && samples[position - 1].Tick > sample.Tick)
            {
                samples[position] = samples[position - 1];
                position--;
            }
            samples[position] = sample;
            count++;
        }
    }
}
