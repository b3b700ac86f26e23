using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Le pont visuel d'un lancer prédit : le disque part de la main du lanceur, puis l'écart avec
    /// le disque autoritaire se résorbe sur la durée du pont. Un écart de départ au-delà de la
    /// distance permise n'est pas ponté.
    /// </summary>
    public sealed class PlayableOnlineDiscLaunchOffsetModel
    {
        public const float BridgeSeconds = 0.12f;

        private Vector2 origin;
        private bool originLocked;
        private bool started;
        private float elapsed;
        private float maximumDistance;

        public bool Active { get; private set; }

        public bool TryBegin(Vector3 visualOrigin, float bridgeElapsedSeconds, bool lockOrigin, float maximumLaunchOffsetDistance)
        {
            if (maximumLaunchOffsetDistance <= 0f || float.IsNaN(visualOrigin.x) || float.IsNaN(visualOrigin.y)
                || bridgeElapsedSeconds >= BridgeSeconds)
                return false;
            origin = visualOrigin;
            originLocked = lockOrigin;
            elapsed = Mathf.Max(0f, bridgeElapsedSeconds);
            maximumDistance = maximumLaunchOffsetDistance;
            started = false;
            Active = true;
            return true;
        }

        /// <summary>Tant que le pont n'a pas commencé, une origine non verrouillée suit la main.</summary>
        public bool TryUpdatePendingOrigin(Vector2 currentOrigin)
        {
            if (!Active || originLocked || started)
                return false;
            origin = currentOrigin;
            return true;
        }

        public Vector2 Step(Vector3 renderPosition, float elapsedSeconds)
        {
            if (!Active)
                return Vector2.zero;
            started = true;
            elapsed += Mathf.Max(0f, elapsedSeconds);
            Vector2 gap = origin - (Vector2)renderPosition;
            if (gap.magnitude > maximumDistance || elapsed >= BridgeSeconds)
            {
                Active = false;
                return Vector2.zero;
            }
            return gap * (1f - elapsed / BridgeSeconds);
        }

        public void Reset()
        {
            Active = false;
            started = false;
            originLocked = false;
            elapsed = 0f;
        }
    }
}
