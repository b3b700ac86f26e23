using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// How a client presents an obstacle (or reactive floor) that moves between waypoints on the
    /// server: the course a toggle starts (pause, then a move of known duration, in server ticks),
    /// and the state the presented frames show. States are the obstacles' MovementState values:
    /// 0 Static, 1 Moving, 2 PreMoving, 3 SpringPausing.
    /// </summary>
    public static class OnlineMovingObstaclePresentationPolicy
    {
        public const int Static = 0;
        public const int Moving = 1;
        public const int PreMoving = 2;
        public const int SpringPausing = 3;

        public const float TicksPerSecond = 60f;

        /// <summary>A presented pose this close to a waypoint has reached it.</summary>
        public const float ArrivalTolerance = 0.05f;

        /// <summary>The server's course after a toggle; default (not Known) when there is none.</summary>
        public struct CourseTimeline
        {
            public bool Known;
            /// <summary>Server freezes may stretch the course; its ticks are then only a bound.</summary>
            public bool FreezeMayStretch;
            public uint StartTick;
            public uint MoveStartTick;
            public uint ArrivalTick;
            public float StartPercent;
            public float MoveTicks;
        }

        public struct PresentedMotionStep
        {
            public bool PreMovePending;
            public bool SpringPausePending;
            public int State;
            public bool EstimateMovePercent;
            public bool Arrived;
            public bool ExtinguishCells;
        }

        /// <summary>
        /// From the toggle tick: the pre-move (or spring) pause, then the rest of the move at the
        /// move (or spring wind-back) speed.
        /// </summary>
        public static CourseTimeline CourseAfterToggle(uint startTick, bool serverFreezeAvailable, int movementState, float movePercent,
            bool isSpringingBack, float preMoveDur, float springPauseDur, float moveDur, float springWindBackDur)
        {
            float duration = isSpringingBack ? springWindBackDur : moveDur;
            if (movementState == Static || !(duration > 0f))
            {
                return default(CourseTimeline);
            }
            float pause = movementState == PreMoving ? preMoveDur : movementState == SpringPausing ? springPauseDur : 0f;
            float startPercent = Mathf.Clamp01(movePercent);
            float moveTicks = duration * TicksPerSecond;
            uint moveStart = startTick + (uint)Mathf.RoundToInt(Mathf.Max(0f, pause) * TicksPerSecond);
            return new CourseTimeline
            {
                Known = true,
                FreezeMayStretch = serverFreezeAvailable,
                StartTick = startTick,
                MoveStartTick = moveStart,
                ArrivalTick = moveStart + (uint)Mathf.CeilToInt((1f - startPercent) * moveTicks),
                StartPercent = startPercent,
                MoveTicks = moveTicks
            };
        }

        /// <summary>The server's progress on the course at that tick.</summary>
        public static float PercentAt(CourseTimeline course, uint serverTick)
        {
            if (!course.Known || serverTick <= course.MoveStartTick || !(course.MoveTicks > 0f))
            {
                return course.StartPercent;
            }
            return Mathf.Clamp01(course.StartPercent + (serverTick - course.MoveStartTick) / course.MoveTicks);
        }

        /// <summary>A toggle at or after the course's arrival finds the obstacle arrived first.</summary>
        public static bool ShouldSynthesizeArrivalBeforeToggle(CourseTimeline course, int movementState, uint serverTick)
        {
            return course.Known && movementState != Static && serverTick >= course.ArrivalTick;
        }

        /// <summary>A toggle after the spring pause's end finds the obstacle moving back.</summary>
        public static bool IsSpringPauseOverAtToggle(CourseTimeline course, int movementState, uint serverTick)
        {
            return course.Known && movementState == SpringPausing && serverTick >= course.MoveStartTick;
        }

        /// <summary>
        /// The course's arrival tick when its ticks hold; with server freezes, or no course, the
        /// tick the arrival is seen at.
        /// </summary>
        public static uint ResolveArrivalTick(CourseTimeline course, double renderServerTick)
        {
            uint seen = renderServerTick <= 0d ? 0u : (uint)System.Math.Floor(renderServerTick);
            if (!course.Known || course.FreezeMayStretch)
            {
                return seen;
            }
            return course.ArrivalTick;
        }

        /// <summary>The waypoint the stopped obstacle sits on, other than the one it left; -1 for none.</summary>
        public static int FindArrivalWaypoint(Vector2[] positions, Vector2 startPosition, Vector2 currentPosition)
        {
            if (positions == null || (currentPosition - startPosition).sqrMagnitude <= ArrivalTolerance * ArrivalTolerance)
            {
                return -1;
            }
            for (int i = 0; i < positions.Length; i++)
            {
                if ((positions[i] - currentPosition).sqrMagnitude <= ArrivalTolerance * ArrivalTolerance)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The same for waypoints carrying their angle in z: with rotations, the angle must match
        /// too, and a turn alone away from the start counts.
        /// </summary>
        public static int FindArrivalWaypoint(Vector3[] positions, bool useRotations, Vector2 startPosition, float startRotation,
            Vector2 currentPosition, float currentAngle)
        {
            if (positions == null)
            {
                return -1;
            }
            bool leftStart = (currentPosition - startPosition).sqrMagnitude > ArrivalTolerance * ArrivalTolerance
                || (useRotations && Mathf.Abs(Mathf.DeltaAngle(startRotation, currentAngle)) > 1f);
            if (!leftStart)
            {
                return -1;
            }
            for (int i = 0; i < positions.Length; i++)
            {
                bool there = ((Vector2)positions[i] - currentPosition).sqrMagnitude <= ArrivalTolerance * ArrivalTolerance;
                if (there && (!useRotations || Mathf.Abs(Mathf.DeltaAngle(positions[i].z, currentAngle)) <= 1f))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// One presented frame. Moving frames end any pending pause and show the move; a stop right
        /// after moving on a waypoint is the arrival. While a pause is pending and the frames stay
        /// still, the pause is shown until its duration has passed since the toggle.
        /// </summary>
        public static PresentedMotionStep StepPresentedMotion(bool rotating, bool extinguishesCells, bool transition, bool frameMoving,
            bool preMovePending, bool springPausePending, int arrivedAt, float elapsedSinceToggle, float preMoveDur, float springPauseDur)
        {
            PresentedMotionStep step = new PresentedMotionStep();
            if (rotating)
            {
                step.State = frameMoving ? Moving : Static;
                return step;
            }
            if (frameMoving)
            {
                step.State = Moving;
                step.EstimateMovePercent = true;
                step.ExtinguishCells = extinguishesCells;
                return step;
            }
            if (transition && arrivedAt >= 0)
            {
                step.State = Static;
                step.Arrived = true;
                step.ExtinguishCells = extinguishesCells;
                return step;
            }
            if (preMovePending && (float.IsNaN(elapsedSinceToggle) || elapsedSinceToggle < preMoveDur))
            {
                step.State = PreMoving;
                step.PreMovePending = true;
                return step;
            }
            if (springPausePending && (float.IsNaN(elapsedSinceToggle) || elapsedSinceToggle < springPauseDur))
            {
                step.State = SpringPausing;
                step.SpringPausePending = true;
                return step;
            }
            step.State = Static;
            return step;
        }

        /// <summary>
        /// The progress that puts the obstacle where it is seen: the position's share of the way,
        /// through the inverse of the easing (ease-in when reversing, ease-out otherwise).
        /// </summary>
        public static bool TryEstimateTranslationMovePercent(Vector2 start, Vector2 target, Vector2 current, bool reverse, out float percent)
        {
            percent = 0f;
            Vector2 way = target - start;
            float length = way.sqrMagnitude;
            if (length <= ArrivalTolerance * ArrivalTolerance)
            {
                return false;
            }
            float eased = Mathf.Clamp01(Vector2.Dot(current - start, way) / length);
            percent = reverse
                ? Mathf.Acos(1f - eased) / (Mathf.PI / 2f)
                : Mathf.Asin(eased) / (Mathf.PI / 2f);
            return true;
        }

        /// <summary>The same for a turn, through the inverse of the ease-in-out.</summary>
        public static bool TryEstimateRotationMovePercent(float startAngle, float targetAngle, float currentAngle, out float percent)
        {
            percent = 0f;
            float way = Mathf.DeltaAngle(startAngle, targetAngle);
            if (Mathf.Abs(way) <= 1f)
            {
                return false;
            }
            float eased = Mathf.Clamp01(Mathf.DeltaAngle(startAngle, currentAngle) / way);
            percent = Mathf.Acos(1f - 2f * eased) / Mathf.PI;
            return true;
        }
    }
}
