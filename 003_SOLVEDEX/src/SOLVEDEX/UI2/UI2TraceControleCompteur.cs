namespace SOLVEDEX.UI2
{
    public class UI2TraceControleCompteur : UnityEngine.MonoBehaviour
    {
    }
}
