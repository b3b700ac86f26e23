using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Distances for the local throw cue, the predicted disc drawn before the server's disc
    /// arrives. How far the cue may lead the authoritative disc, and how close a returning disc
    /// must be to its owner to show the return offset, both grow with the time the client waits
    /// (confirmation budget, presentation delay) at a nominal disc speed, and never exceed the
    /// corridor used when the cue is off.
    /// </summary>
    public static class PlayableOnlineDiscCuePolicy
    {
        /// <summary>World units per second a thrown disc covers, for sizing only.</summary>
        public const float NominalDiscSpeed = 50f;

        /// <summary>The return corridor radius without the throw cue.</summary>
        public const float MaximumCorridorRadius = 18f;

        /// <summary>A cue hands over once the authoritative disc has left its first sample by this much.</summary>
        public const float HandoffDistance = 0.05f;

        public static float CalculateMaximumLaunchOffsetDistance(
            float confirmationBudgetSeconds, float presentationDelaySeconds)
        {
            float seconds = Mathf.Max(0f, confirmationBudgetSeconds) + Mathf.Max(0f, presentationDelaySeconds);
            return Mathf.Min(MaximumCorridorRadius, NominalDiscSpeed * seconds);
        }

        public static float CalculateReturnCorridorRadius(float presentationDelaySeconds)
        {
            return Mathf.Min(MaximumCorridorRadius,
                1f + NominalDiscSpeed * Mathf.Max(0f, presentationDelaySeconds));
        }

        public static bool ShouldBeginDeferredCueHandoff(Vector2 presentedPosition, Vector2 initialSample)
        {
            return (presentedPosition - initialSample).sqrMagnitude >= HandoffDistance * HandoffDistance;
        }
    }
}
