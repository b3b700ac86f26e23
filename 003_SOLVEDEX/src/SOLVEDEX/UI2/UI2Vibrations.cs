using SOLVEDEX.Recompenses;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les retours de vibration sur la manette du joueur : un cran de l'interface la fait vibrer
    /// le temps que les sons prévoient, puis elle est relâchée à l'échéance.
    /// </summary>
    public static class UI2Vibrations
    {
        /// <summary>La force des deux moteurs pendant une impulsion.</summary>
        public const float IntensiteManette = 0.5f;

        /// <summary>Le relâchement ne traverse pas : coupé d'office à l'échéance.</summary>
        private static Tween arret;

        /// <summary>
        /// La manette qui a reçu — relâchée, elle, sur la SIENNE. Une manette posée en cours
        /// d'impulsion garderait sinon son moteur allumé.
        /// </summary>
        private static Gamepad manetteQuiVibre;

        /// <summary>
        /// Combien de commandes ont effectivement commandé, cette session.
        /// </summary>
        public static int Demandees { get; private set; }

        /// <summary>
        /// Le sens d'un cran, sur la manette. Un cran sans durée ne vibre pas.
        /// </summary>
        public static void Cran(UI2Sons.Cran cran)
        {
            // A cue whose sound plan gives no positive duration leaves the gamepad still.
            float duree = UI2Sons.VibrationManette(cran);
            if (duree > 0f)
            {
                Manette(IntensiteManette, duree);
            }
        }

        /// <summary>Pousse <paramref name="intensite"/> (0..1) pendant <paramref name="duree"/> secondes.</summary>
        public static void Manette(float intensite, float duree)
        {
            // Hors de la lecture, sur mobile, sans durée ou sans manette branchée, il n'y a rien à pousser.
            if (!Application.isPlaying || Application.isMobilePlatform || duree <= 0f)
            {
                return;
            }
            Gamepad manette = Gamepad.current;
            if (manette == null)
            {
                return;
            }

            // Un clic qui suit le précédent reprend le compte au lieu d'allumer un deuxième moteur.
            Arreter();
            // Clamped so an intensity outside 0..1 still drives both motors within range.
            float puissance = Mathf.Clamp01(intensite);
            manette.SetMotorSpeeds(puissance, puissance);
            // Remembered so the stop reaches this gamepad even if another becomes current before
            // the deadline.
            manetteQuiVibre = manette;
            Demandees++;
            // The timer calls Arreter, which clears this tween itself; a later pulse kills it
            // first so only one deadline is ever pending.
            arret = UI2Mouvement.Minuterie(duree, Arreter);
        }

        /// <summary>Éteint tout — à l'échéance ou sur demande.</summary>
        public static void Arreter()
        {
            if (arret != null && arret.IsActive())
            {
                // Killed without completing, so the old timer never calls Arreter a second time on
                // a newer pulse.
                arret.Kill(false);
            }
            arret = null;
            if (manetteQuiVibre != null)
            {
                // Motors are zeroed on the gamepad that received the pulse, not on the current
                // one.
                manetteQuiVibre.SetMotorSpeeds(0f, 0f);
                manetteQuiVibre = null;
            }
        }
    }
}
