using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Throw aim of a persona bot: where to throw so the disc meets a moving target, and how far
    /// off the bot's level lets it be. The disc flies at its speed limit (45 units a second, up
    /// to half again at full charge) for its throw time (0.45 s, 0.15 s less at full charge)
    /// before it turns back.
    /// </summary>
    public static class BotThrowAim
    {
        public const float DiscSpeed = 45f;
        public const float ThrowSeconds = 0.45f;

        public static float SpeedFor(float charge)
        {
            return DiscSpeed * (1f + 0.5f * Mathf.Clamp01(charge));
        }

        public static float ReachSecondsFor(float charge)
        {
            return ThrowSeconds - 0.15f * Mathf.Clamp01(charge);
        }

        /// <summary>
        /// The direction that meets the target if it keeps its velocity; straight at it when no
        /// meeting exists.
        /// </summary>
        public static Vector2 LeadDirection(ref BotThrowAimQuery query)
        {
            float seconds;
            return Intercept(ref query, out seconds);
        }

        /// <summary>
        /// The lead direction, the meeting time (on whole steps when a step is given), how far the
        /// disc passes from the target then, and whether it gets there within its throw.
        /// </summary>
        public static BotThrowAimSolution Solve(ref BotThrowAimQuery query)
        {
            float seconds;
            Vector2 direction = Intercept(ref query, out seconds);
            BotThrowAimSolution solution = new BotThrowAimSolution { Direction = direction };
            if (float.IsInfinity(seconds))
            {
                solution.MissDistance = (query.TargetPosition - query.ShooterPosition).magnitude;
                solution.InterceptSeconds = float.PositiveInfinity;
                solution.Reachable = false;
                return solution;
            }
            if (query.StepSeconds > 0f)
            {
                seconds = Mathf.Ceil(seconds / query.StepSeconds - 1e-4f) * query.StepSeconds;
            }
            Vector2 disc = query.ShooterPosition + direction * SpeedFor(query.AimPower) * seconds;
            Vector2 target = query.TargetPosition + query.TargetVelocity * seconds;
            solution.InterceptSeconds = seconds;
            solution.MissDistance = (target - disc).magnitude;
            solution.Reachable = seconds <= ReachSecondsFor(query.AimPower)
                && solution.MissDistance <= Mathf.Max(query.HitRadius, SpeedFor(query.AimPower) * Mathf.Max(query.StepSeconds, 0f));
            return solution;
        }

        private static Vector2 Intercept(ref BotThrowAimQuery query, out float seconds)
        {
            Vector2 offset = query.TargetPosition - query.ShooterPosition;
            Vector2 straight = offset.sqrMagnitude > 1e-8f ? offset.normalized
                : (query.SpinReference.sqrMagnitude > 1e-8f ? query.SpinReference.normalized : Vector2.up);
            float speed = SpeedFor(query.AimPower);
            Vector2 v = query.TargetVelocity;
            // |offset + v t| = speed t
            float a = Vector2.Dot(v, v) - speed * speed;
            float b = 2f * Vector2.Dot(offset, v);
            float c = Vector2.Dot(offset, offset);
            float t;
            if (Mathf.Abs(a) < 1e-6f)
            {
                t = Mathf.Abs(b) > 1e-6f ? -c / b : -1f;
            }
            else
            {
                float discriminant = b * b - 4f * a * c;
                if (discriminant < 0f)
                {
                    seconds = float.PositiveInfinity;
                    return straight;
                }
                float root = Mathf.Sqrt(discriminant);
                float t1 = (-b - root) / (2f * a);
                float t2 = (-b + root) / (2f * a);
                t = Mathf.Min(t1, t2);
                if (t < 0f)
                {
                    t = Mathf.Max(t1, t2);
                }
            }
            if (!(t >= 0f))
            {
                seconds = float.PositiveInfinity;
                return straight;
            }
            seconds = t;
            Vector2 meet = offset + v * t;
            return meet.sqrMagnitude > 1e-8f ? meet.normalized : straight;
        }

        public static Vector2 Rotate(Vector2 direction, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            return new Vector2(direction.x * cos - direction.y * sin, direction.x * sin + direction.y * cos);
        }

        /// <summary>A standard normal draw (Box-Muller), two draws of the bot's own stream.</summary>
        public static double StandardNormal(BotPrivateRandom random)
        {
            double u1 = Math.Max(random.Value(), 1e-7);
            double u2 = random.Value();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }

        /// <summary>
        /// The aim error of a level, in degrees, for one normal draw: wider for weaker levels and
        /// for fuller charges.
        /// </summary>
        public static float AngularErrorDegrees(BotSeatLevel level, float charge, double normal)
        {
            float spread;
            switch (level)
            {
                case BotSeatLevel.Easy: spread = 12f; break;
                case BotSeatLevel.Medium: spread = 7f; break;
                case BotSeatLevel.Hard: spread = 4f; break;
                default: spread = 1.5f; break;
            }
            return (float)(spread * (1f + 0.5f * Mathf.Clamp01(charge)) * normal);
        }
    }
}
