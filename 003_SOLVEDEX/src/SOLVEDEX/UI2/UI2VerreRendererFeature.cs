namespace SOLVEDEX.UI2
{
    public class UI2VerreRendererFeature : UnityEngine.MonoBehaviour
    {
    }
}
