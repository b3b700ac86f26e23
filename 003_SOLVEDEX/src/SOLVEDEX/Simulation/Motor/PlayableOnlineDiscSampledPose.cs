using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// A disc's pose at a render tick, read from its sample ring: where it is, how fast it moves,
    /// the segment it was read from and how (Hermite or straight line), and whether the render
    /// tick sits exactly on a boundary of the path or past its end.
    /// </summary>
    public struct PlayableOnlineDiscSampledPose
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public uint LeftTick;
        public uint RightTick;
        public bool UsedHermite;
        public bool HermiteFallback;
        /// <summary>The first straight-line fallback of this ring since it was cleared.</summary>
        public bool HermiteFallbackFirstObservation;
        /// <summary>The path ended (the disc was picked up, caught or destroyed) at or before the tick.</summary>
        public bool Terminal;
        public bool ExactBoundary;
        public PlayableOnlineDiscSampleKind BoundaryKind;
    }
}
