// Stand-in for Rewired's component controls: the base of its on-screen controls (none are placed here).
namespace Rewired.ComponentControls
{
    public abstract class ComponentControl : UnityEngine.MonoBehaviour
    {
    }
}
