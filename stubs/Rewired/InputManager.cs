// Stand-in for Rewired: the InputManager component of a scene; the stand-in's input manager is ready without it, so it holds nothing.
using UnityEngine;

namespace Rewired
{
    public class InputManager : MonoBehaviour
    {
        public bool dontDestroyOnLoad = true;
    }
}
