/*
 * When disabled during play, asks the game bridge, if one exists, to quarantine the title exit;
 * edit-mode disables do nothing.
 */
namespace SOLVEDEX.UI2
{
    public sealed class UI2TitleExitQuarantine : UnityEngine.MonoBehaviour
    {
        private void OnDisable()
        {
            if (!UnityEngine.Application.isPlaying)
            {
                return;
            }

            var bridge = UI2GameBridge.LePont();
            if (bridge != null)
            {
                bridge.QuarantinerLaSortieDuTitre();
            }
        }
    }
}
