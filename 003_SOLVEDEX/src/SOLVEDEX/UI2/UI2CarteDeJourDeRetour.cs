/*
 * Paints one day cell of the return streak from a day number, a coin gain, an optional item and a
 * three-way state. A signature of every input, language included, skips repeat paints, and Oublier
 * clears it to force the next one. The state picks the background colour and decides which of the
 * claimed mark, countdown, reason and claim group appear, clearing the others.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une case de la série de retour : le jour, le gain, l'objet éventuel et son état
    /// (à venir, dû ou réclamé).
    /// </summary>
    public sealed class UI2CarteDeJourDeRetour : MonoBehaviour
    {
        public enum Etat
        {
            AVenir = 0,
            Du = 1,
            Reclame = 2,
        }

        public Image fond;
        public Image piece;
        public Image coche;
        public TextMeshProUGUI jour;
        public TextMeshProUGUI gain;
        public TextMeshProUGUI unite;
        public TextMeshProUGUI objet;
        public TextMeshProUGUI reclame;
        public TextMeshProUGUI dans;
        public TextMeshProUGUI raison;
        public UI2ButtonStyle reclamer;
        public CanvasGroup groupeDuReclamer;
        [System.NonSerialized] private string signature;

        /// <summary>
        /// Set only when a paint really happens, so it is the state last applied to the cell.
        /// </summary>
        public Etat EtatPeint { get; private set; }

        public void Peindre(int numero, int baps, bool avecObjet, Etat etat,
            string texteDans, string texteRaison, string langue)
        {
            string cle = numero.ToString() + "|" + baps.ToString() + "|" + avecObjet.ToString()
                + "|" + etat.ToString() + "|" + texteDans + "|" + texteRaison + "|" + langue;
            if (cle == signature)
            {
                return;
            }
            signature = cle;
            EtatPeint = etat;

            Color cible;
            // Any value other than Du or Reclame, including an undefined cast, gets the upcoming
            // colour.
            switch (etat)
            {
                case Etat.Du:
                    cible = UI2Clair.Defis9.JourDu;
                    break;
                case Etat.Reclame:
                    cible = UI2Clair.Defis9.JourReclame;
                    break;
                default:
                    cible = UI2Clair.Defis9.JourAVenir;
                    break;
            }
            if (fond != null && fond.color != cible)
            {
                fond.color = cible;
            }

            UI2PageDesDefis.Ecrire(jour, UI2Strings.Format("ui2_v9_jour", langue, "Day {0}",
                UI2HubScreen.Nombre(numero)));
            UI2PageDesDefis.Ecrire(gain, "+" + UI2HubScreen.Nombre(baps));
            // The number slot is filled with an empty string and the result trimmed, so only the
            // unit words remain: "{0} Coins" becomes "Coins".
            UI2PageDesDefis.Ecrire(unite, UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins", string.Empty).Trim());
            UI2PageDesDefis.Ecrire(objet, avecObjet
                ? UI2Strings.Resolve("ui2_v9_plus_objet", langue, "+ an item") : string.Empty);
            // Compared first so the checkmark's enabled flag is written only when it changes.
            if (coche != null && coche.enabled != (etat == Etat.Reclame))
            {
                coche.enabled = etat == Etat.Reclame;
            }
            UI2PageDesDefis.Ecrire(reclame, etat == Etat.Reclame
                ? UI2Strings.Resolve("ui2_v9_reclame", langue, "Claimed") : string.Empty);
            // The countdown shows only for upcoming days and the reason only for due ones; other
            // states write an empty string, clearing earlier text.
            UI2PageDesDefis.Ecrire(dans, etat == Etat.AVenir ? texteDans : string.Empty);
            UI2PageDesDefis.Ecrire(raison, etat == Etat.Du ? texteRaison : string.Empty);
            // The claim group is shown only while the day is due.
            UI2PageDuProfil.Montrer(groupeDuReclamer, etat == Etat.Du);
        }

        /// <summary>Vide la signature : la prochaine peinture repose tout, étiquette comprise.</summary>
        public void Oublier()
        {
            signature = null;
        }
    }
}
