/*
 * Holds a resting background tint and a hover or press tint, both white by default, as data; the
 * component applies nothing itself.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2TeinteDeFond : MonoBehaviour
    {
        [Tooltip("La teinte du fond au repos.")]
        public Color repos = Color.white;

        [Tooltip("La teinte du fond au survol et à la pression.")]
        public Color survol = Color.white;
    }
}
