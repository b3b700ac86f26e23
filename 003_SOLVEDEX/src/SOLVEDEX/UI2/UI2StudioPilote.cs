using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Fait naître le rendu de miniature quand — et seulement quand — il y a du travail.
    ///
    /// Un objet unique, persistant entre les scènes, sert en <c>LateUpdate</c> la file des miniatures
    /// et celle des portraits, puis se désactive dès que les deux files sont vides. La demande suivante
    /// le réactive. Il n'écrit aucun état de jeu.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2StudioPilote : MonoBehaviour
    {
        private static UI2StudioPilote instance;

        /// <summary>
        /// Appelée à chaque demande de rendu de miniature. L'instance est unique et persiste entre les
        /// scènes : après sa première apparition il n'y a plus qu'à la réactiver.
        /// </summary>
        public static void Assurer()
        {
            // Outside play mode nothing is created, so calls from edit-time code leave no hidden
            // host object in the scene.
            if (!Application.isPlaying)
            {
                return;
            }
            if (instance == null)
            {
                var hote = new GameObject("UI2StudioPilote");
                // The host survives scene loads, so there is only ever one instance and later
                // calls just re-enable it.
                DontDestroyOnLoad(hote);
                instance = hote.AddComponent<UI2StudioPilote>();
            }
            instance.enabled = true;
        }

        private void LateUpdate()
        {
            UI2StudioDeMiniatures.ServirLaFile();
            if (UI2PiecesDeStudio.PortraitsEnFile > 0)
            {
                UI2PiecesDeStudio.ServirLesPortraits();
            }
            // Both queues must be empty before disabling; a single pending portrait keeps
            // LateUpdate running another frame.
            if (UI2StudioDeMiniatures.FileVide && UI2PiecesDeStudio.PortraitsEnFile == 0)
            {
                // Plus rien en file : la prochaine demande le réactive.
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so the next Assurer call builds a
            // fresh host instead of enabling a destroyed one.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
