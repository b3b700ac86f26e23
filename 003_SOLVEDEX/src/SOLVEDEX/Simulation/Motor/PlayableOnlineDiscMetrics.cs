using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>Mesures des journaux de disque : écarts de vitesse et de position, durées.</summary>
    public static class PlayableOnlineDiscMetrics
    {
        /// <summary>La norme de l'écart; l'infini si une valeur n'est pas finie.</summary>
        public static float VectorDelta(Vector2 expected, Vector2 actual)
        {
            Vector2 delta = expected - actual;
            float magnitude = delta.magnitude;
            return float.IsNaN(magnitude) ? float.PositiveInfinity : magnitude;
        }

        public static float PositionError(Vector2 expected, Vector2 actual)
        {
            return VectorDelta(expected, actual);
        }

        public static float ElapsedMilliseconds(float startedAt, float now)
        {
            return Mathf.Max(0f, now - startedAt) * 1000f;
        }
    }
}
