/*
 * Paints one challenge row from a UI2Progression.Defi: the ring fill, the glyph, the completion
 * check, the title, the counter, the gauge, the reward lines and the status texts. Peindre builds
 * a signature string from every input it displays and returns early when nothing changed; Oublier
 * clears the signature to force the next repaint. The Couleur and Montrer helpers only write when
 * the value differs, and CentrerLaRecompense rearranges the XP and coin lines depending on which
 * rewards exist.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    public sealed class UI2RangeeDeDefi : MonoBehaviour {
        public Image fond;
        [HeaderAttribute("L'anneau")] public Image piste;
        [HeaderAttribute("L'anneau")] public Image plein;
        [HeaderAttribute("L'anneau")] public Image coeur;
        [HeaderAttribute("L'anneau")] public Image glyphe;
        public Image coche;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI titre;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI compte;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI xp;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI pieces;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI enCours;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI termine;
        [HeaderAttribute("Les textes")] public TextMeshProUGUI verse;
        public RectTransform remplissage;
        public Image remplissageImage;
        public Image piece;
        public Graphic zoneDeLaRecompense;
        public Sprite[] glyphes = new Sprite[0];
        /// <summary>
        /// Holds the concatenated inputs of the last paint, so Peindre can return early on
        /// identical data.
        /// </summary>
        [NonSerialized] private string signature;
        /// <summary>
        /// Set on the first CentrerLaRecompense call, after which xpY and piecesY keep the designed
        /// positions so repeated centring never drifts.
        /// </summary>
        [NonSerialized] private bool posesLues;
        [NonSerialized] private float xpY;
        [NonSerialized] private float piecesY;
        public static readonly string[] GlyphesDesMetriques = {"Target", "Play", "Clock", "Medal", "Trophy", "CalendarBlank", "MapPin", "Star"};
        public bool Creme { get; private set; }
        public bool Terminee { get; private set; }
        public void Peindre(UI2Progression.Defi d, bool nonVu, string langue) {
            bool acheve = UI2DefisVus.Termine(d);
            int cible = UI2TextesDesDefis.EnUniteDeConsigne(d.metrique, d.cible, true);
            // Target and current are converted to display units and the current is capped at the
            // target. Example, duration: a target of 600 s gives 10 and a current of 125 s gives
            // 2.
            int courant = Mathf.Min(UI2TextesDesDefis.EnUniteDeConsigne(d.metrique, d.courant, false), cible);
            // A completed challenge always shows a full fill; a zero target shows empty. The
            // fraction uses raw values, so 125/600 gives about 0.21 even though the counter reads
            // in minutes.
            float part = acheve ? 1f : d.cible > 0 ? Mathf.Clamp01(d.courant / (float)d.cible) : 0f;
            // The language is part of the signature, so switching language repaints even when the
            // data is unchanged.
            string copie = d.clef + "|" + d.periode + "|" + d.courant + "|" + d.cible + "|" + acheve + "|" + nonVu + "|" + d.xp + "|" + d.baps + "|" + langue;
            if (copie == signature) return;
            signature = copie;
            Terminee = acheve;
            // The cream style applies only to challenges that are completed and not yet seen.
            Creme = acheve && nonVu;
            Couleur(fond,  Creme ? UI2Clair.Defis9.RangeeNonVue : UI2Clair.Defis9.RangeeVue);
            Couleur(coeur, Creme ? UI2Clair.Defis9.RangeeNonVue : UI2Clair.Defis9.RangeeVue);
            Couleur(plein, acheve ? UI2Clair.Defis9.RemplissageDuTermine : UI2Clair.Defis9.PleinDeLAnneau);
            int indice = IndiceDuGlyphe(d.metrique, d.clef);
            // The sprite is swapped only when the index is inside the glyphes array, that slot is
            // non-null, and it differs from the current sprite.
            if (glyphe != null && indice < glyphes.Length && glyphes[indice] != null && glyphe.sprite != glyphes[indice]) glyphe.sprite = glyphes[indice];
            Couleur(glyphe, acheve ? UI2Clair.Defis9.VertDuTermine : UI2Clair.Defis9.PleinDeLAnneau);
            if (plein != null) plein.fillAmount = part;
            Montrer(coche, acheve);
            UI2PageDesDefis.Ecrire(titre, UI2CasseDePhrase.EnPhrase(UI2TextesDesDefis.TitreDuDefi(d, langue) ?? string.Empty));
            UI2PageDesDefis.Ecrire(compte, UI2TextesDesDefis.TexteDuCompteur(d.metrique, courant, cible));
            UI2PageDesDefis.PoserLaJauge(remplissage, part);
            Couleur(remplissageImage, acheve ? UI2Clair.Defis9.RemplissageDuTermine : UI2Clair.Defis9.PleinDeLAnneau);
            UI2PageDesDefis.Ecrire(xp, d.xp > 0 ? UI2Strings.Format("ui2_resultats_xp", langue, "+{0} XP", UI2HubScreen.Nombre(d.xp)) : string.Empty);
            UI2PageDesDefis.Ecrire(pieces, d.baps > 0 ? "+" + UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins", UI2HubScreen.Nombre(d.baps)) : string.Empty);
            Montrer(piece, d.baps > 0);
            // Reward repositioning needs both text objects, because it moves both of their parent
            // rows.
            if (xp != null && pieces != null) {
                bool deux = d.xp > 0 && d.baps > 0;
                CentrerLaRecompense(deux, d.xp > 0);
            }
            UI2PageDesDefis.Ecrire(enCours, acheve ? string.Empty : UI2Strings.Resolve("ui2_v9_en_cours", langue, "IN PROGRESS"));
            UI2PageDesDefis.Ecrire(termine, acheve ? UI2Strings.Resolve("ui2_v9_termine", langue, "Completed") : string.Empty);
            UI2PageDesDefis.Ecrire(verse, acheve ? UI2Strings.Resolve("ui2_v9_verse", langue, "granted") : string.Empty);
        }
        private void CentrerLaRecompense(bool deux, bool avecXp) {
            RectTransform rangeXp = xp.rectTransform.parent as RectTransform;
            RectTransform rangePieces = pieces.rectTransform.parent as RectTransform;
            if (rangeXp == null || rangePieces == null) return;
            if (!posesLues) { posesLues = true; xpY = rangeXp.anchoredPosition.y; piecesY = rangePieces.anchoredPosition.y; }
            // Example: xpY 10 and piecesY -10 give a midpoint of 0. With both rewards, the rows
            // stay at 10 and -10. With XP only, XP moves to 0 and the empty coin row stays at -10.
            // With coins only or none, both rows move to 0.
            float milieu = (xpY + piecesY) * 0.5f;
            rangeXp.anchoredPosition    = new Vector2(rangeXp.anchoredPosition.x,    deux ? xpY    : milieu);
            rangePieces.anchoredPosition = new Vector2(rangePieces.anchoredPosition.x, deux || !avecXp ? (deux ? piecesY : milieu) : piecesY);
        }
        /// <summary>
        /// The first matching rule wins, so a "wins" metric gets 4 even if the key contains "_top".
        /// Results range from 0 to 7, matching positions in GlyphesDesMetriques; null inputs are
        /// treated as empty.
        /// </summary>
        public static int IndiceDuGlyphe(string metrique, string clef) {
            string m = metrique ?? string.Empty;
            string c = clef ?? string.Empty;
            if (m == "duration_seconds") return 2;
            if (m == "wins" || m == "ranked_wins" || m == "win_streak") return 4;
            if (m == "ranked_peak" || m.StartsWith("top", StringComparison.Ordinal) || c.Contains("_top") || c.Contains("podium")) return 3;
            if (m == "days_played") return 5;
            if (m == "maps_explored") return 6;
            if (m == "account_level") return 7;
            if (m == "matches_played" || m == "ranked_matches_played" || m == "creatures_played" || m == "friend_matches") return 1;
            return 0;
        }
        /// <summary>
        /// Clearing the signature makes the next Peindre repaint even with identical data.
        /// </summary>
        public void Oublier() { signature = null; }
        /// <summary>
        /// Colours are written only on change, so unchanged rows do not dirty their graphics.
        /// </summary>
        private static void Couleur(Graphic g, Color c) { if (g != null && g.color != c) g.color = c; }
        private static void Montrer(Behaviour b, bool visible) { if (b != null && b.enabled != visible) b.enabled = visible; }
    }
}
