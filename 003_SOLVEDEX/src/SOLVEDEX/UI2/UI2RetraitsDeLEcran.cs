/*
 * An empty marker component, limited by DisallowMultipleComponent to one per GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2RetraitsDeLEcran : MonoBehaviour { }
}
