/*
 * Displays one character cell of a code entry: Poser sets its letter and turns the active outline,
 * glow and flash on or off, and asks for a blinking caret only when the cell is active and empty.
 * The blink phase restarts when the caret is first requested, and Update toggles the caret every
 * frame.
 */
#nullable disable
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    public sealed class UI2CodeCase : MonoBehaviour
    {
        public Image cadre;
        public Image contourActif;
        public Image lueur;
        public Image eclat;
        public TextMeshProUGUI lettre;
        public Image curseur;
        public const float PeriodeDeClignotement = 0.85f;
        bool curseurDemande;
        float debutClignotement;

        public static bool CurseurVisible(float temps, float periode)
        {
            if (periode <= 0f) return true;
            // With a period of 0.85, the caret shows for the first 0.425 s of each cycle: at 0.9 s
            // the phase is 0.05, so it is visible. A period of zero or less keeps it always on.
            return Mathf.Repeat(temps, periode) < periode * 0.5f;
        }

        public float PhaseDeClignotement(float maintenant)
        {
            return Mathf.Max(0f, maintenant - debutClignotement);
        }

        public void Poser(string caractere, bool active)
        {
            if (lettre != null) lettre.text = caractere ?? string.Empty;
            if (contourActif != null) contourActif.enabled = active;
            if (lueur != null) lueur.enabled = active;
            if (eclat != null) eclat.enabled = active;
            bool precedent = curseurDemande;
            curseurDemande = active && string.IsNullOrEmpty(caractere);
            // The phase restarts only on the change from not requested to requested, so calling
            // Poser again on the same empty active cell does not reset the blink.
            if (curseurDemande && !precedent) debutClignotement = Time.unscaledTime;
            if (curseur != null)
                curseur.enabled = curseurDemande;
        }

        void Update()
        {
            if (curseur == null || !curseurDemande) return;
            // When the motion regime is disabled, the caret stays steadily visible.
            bool visible = UI2Motion.RegimeClair == UI2Motion.Regime.Desactive
                || CurseurVisible(PhaseDeClignotement(Time.unscaledTime), PeriodeDeClignotement);
            if (curseur.enabled != visible) curseur.enabled = visible;
        }
    }
}
