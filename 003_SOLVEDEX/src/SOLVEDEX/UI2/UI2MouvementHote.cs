using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Hôte qui tient l'horloge du mouvement UI2 tournant hors du banc, et qui
    /// suspend ses effets exclusifs quand l'application est dehors.
    ///
    /// Le banc de dev branche UI2Mouvement sur son avance ; sans lui, c'est cet
    /// hôte qui fait avancer les reflets à chaque image.
    ///
    /// On retient la plateforme mobile pour la perte de focus, où l'application
    /// vit en plein écran. Sur desktop, la perte de focus est un évènement banal
    /// (un tooltip, une fenêtre) et le mouvement s'y joue à l'écran : on n'ajoute rien.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2MouvementHote : MonoBehaviour
    {
        /// <summary>
        /// -1 means no resume is pending; otherwise it holds the frame on which the app came back,
        /// and the resume waits until a later frame.
        /// </summary>
        int imageDuRetour = -1;

        void OnApplicationPause(bool enPause)
        {
            Basculer(enPause);
        }

        void OnApplicationFocus(bool focus)
        {
            // On desktop, focus loss is ignored, so only a pause or mobile focus loss suspends
            // motion.
            if (!Application.isMobilePlatform) return;
            Basculer(!focus);
        }

        /// Sur mobile : quitter l'application, c'est mettre le mouvement en pause.
        private void Basculer(bool dehors)
        {
            if (dehors)
            {
                imageDuRetour = -1;
                UI2Mouvement.Suspendre();
                return;
            }
            // A return only arms the deferred resume if motion is actually suspended, so a return
            // without a prior leave does nothing.
            if (UI2Mouvement.Suspendue) imageDuRetour = Time.frameCount;
        }

        /// <summary>
        /// Reprise reportée d'une image après le retour. L'image du retour est
        /// remplacée ou effacée à chaque bascule : deux retours en rafale
        /// n'ouvrent pas deux attentes.
        /// </summary>
        void Update()
        {
            if (imageDuRetour >= 0 && Time.frameCount > imageDuRetour)
            {
                imageDuRetour = -1;
                UI2Mouvement.Reprendre();
            }
            // When the dev bench drives the clock, this host does not advance the reflections, so
            // they never advance twice per frame.
            if (!UI2Mouvement.PiloteParLeBanc && !UI2Mouvement.Suspendue)
                UI2Mouvement.Reflets.Avancer(UI2Mouvement.PasDeTemps);
        }
    }
}
