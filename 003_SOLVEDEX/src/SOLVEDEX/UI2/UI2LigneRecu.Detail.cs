/*
 * Fills one row of the end-of-match feed in one of three ways: a receipt through Montrer (which
 * hands off to MontrerClair when clair is set), a grant through MontrerOctroi, or a detail line
 * through MontrerDetail. The serialized children are shared by all three, and each method switches
 * them on or off and sets their text. MontrerDetail and MontrerOctroi also move, resize or
 * re-anchor some children. The static helpers turn receipt and grant fields into localized strings
 * through UI2Strings, with English fallbacks. Every display method ends by enabling the background
 * only on odd indices, which stripes the list.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // La mise en page de la ligne du fil de fin de match : les reçus et les octrois.
    public sealed class UI2LigneRecu : MonoBehaviour
    {
        public Image fond;
        public Image pastilleMode;
        public Image emblemeMode;
        public TextMeshProUGUI libelleMode;
        public TextMeshProUGUI place;
        /// <summary>
        /// Chips, each holding a piece image and a montant text; receipts fill them through
        /// UI2Recus.PoserLesPastilles, while grants and detail lines use only the first one.
        /// </summary>
        public UI2Recus.Pastille[] pastilles;
        public TextMeshProUGUI mention;
        public TextMeshProUGUI date;
        /// <summary>
        /// Sprites that UI2Recus looks up by reward nature, both for receipt chips and, through
        /// PieceDe, for the grant emblem.
        /// </summary>
        public Sprite[] iconesDeNature;
        /// <summary>
        /// When set, Montrer delegates entirely to MontrerClair and skips the palette-based
        /// styling.
        /// </summary>
        public bool clair;
        /// <summary>
        /// Generic glyph that stands in for the first chip's emblem when a grant's nature has no
        /// sprite.
        /// </summary>
        public Image glypheOctroi;

        // Le détail d'une ligne : l'origine des gains à gauche, leurs montants à droite.
        public void MontrerDetail(UI2Recus.LigneDetail ligne, int index, string langue)
        {
            // On masque d'abord ce que le détail ne montre pas.
            if (pastilleMode != null) pastilleMode.gameObject.SetActive(false);
            if (emblemeMode != null) emblemeMode.gameObject.SetActive(false);
            if (place != null) place.gameObject.SetActive(false);
            if (date != null) date.gameObject.SetActive(false);
            if (mention != null) mention.gameObject.SetActive(false);
            if (glypheOctroi != null) glypheOctroi.gameObject.SetActive(false);

            // L'origine à gauche, sur plusieurs lignes au besoin.
            if (libelleMode != null)
            {
                // The origin label is pinned to the left middle, 16 px in, 448 px wide, with
                // wrapping on so long origins grow downward; its starting height is the light-row
                // height from UI2Clair.
                libelleMode.text = UI2GainsPresentation.Origine(ligne, langue);
                libelleMode.enableWordWrapping = true;
                libelleMode.rectTransform.anchorMin = libelleMode.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                libelleMode.rectTransform.pivot = new Vector2(0f, 0.5f);
                libelleMode.rectTransform.anchoredPosition = new Vector2(16f, 0f);
                libelleMode.rectTransform.sizeDelta = new Vector2(448f, UI2Clair.LigneRecuClaire.y);
            }
            if (pastilles != null)
            {
                // Only the first chip's montant becomes the amounts column; every piece image and
                // every other montant text is hidden, so a chip from an earlier receipt cannot
                // leak into the detail.
                for (int i = 0; i < pastilles.Length; i++)
                {
                    if (pastilles[i].piece != null) pastilles[i].piece.gameObject.SetActive(false);
                    TextMeshProUGUI texte = pastilles[i].montant;
                    if (texte == null) continue;
                    bool first = i == 0;
                    texte.gameObject.SetActive(first);
                    if (!first) continue;
                    texte.text = UI2GainsPresentation.Montants(ligne, langue);
                    texte.enableWordWrapping = true;
                    // Les montants, ancrés à droite.
                    texte.rectTransform.anchorMin = texte.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                    texte.rectTransform.pivot = new Vector2(1f, 0.5f);
                    texte.rectTransform.anchoredPosition = new Vector2(-16f, 0f);
                    texte.rectTransform.sizeDelta = new Vector2(448f, UI2Clair.LigneRecuClaire.y);
                    texte.alignment = TextAlignmentOptions.Right;
                }
            }
            // Les deux côtés prennent la même hauteur : celle du plus haut.
            float targetWidth = 448f;
            float targetHeight = UI2Clair.LigneRecuClaire.y;
            if (libelleMode != null)
                targetHeight = Mathf.Max(targetHeight,
                    libelleMode.GetPreferredValues(libelleMode.text, targetWidth, float.PositiveInfinity).y + 8f);
            if (pastilles != null && pastilles.Length > 0 && pastilles[0].montant != null)
            {
                TextMeshProUGUI total = pastilles[0].montant;
                targetHeight = Mathf.Max(targetHeight,
                    total.GetPreferredValues(total.text, targetWidth, float.PositiveInfinity).y + 8f);
                // The amounts are resized only after both measurements. The label is resized below
                // after that, so both sides end at the same final height; resizing the label
                // earlier would miss a taller amounts column.
                total.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
            }
            if (libelleMode != null)
                libelleMode.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);

            // La ligne adopte cette hauteur dans la mise en page.
            LayoutElement lay = GetComponent<LayoutElement>();
            // Setting both min and preferred height makes a parent layout group give the row
            // exactly the measured height; without a LayoutElement the row keeps its current size.
            if (lay != null) lay.minHeight = lay.preferredHeight = targetHeight;
            // Les surfaces sans preset reçoivent la pilule.
            foreach (UI2Surface surface in GetComponentsInChildren<UI2Surface>())
                if (surface.preset == UI2Surface.Preset.Carte)
                    surface.PoserLePreset(UI2Surface.Preset.Pilule, enPilule: true);

            // Odd indices get the background: rows 1, 3, 5 are shaded, rows 0, 2, 4 are not.
            if (fond != null) fond.enabled = (index % 2) == 1;
        }

        public void Montrer(UI2Recus.Recu recu, int index, string langue, Sprite emblemeFfa, Sprite emblemeSquads)
        {
            // La lecture Police 2.0 a son propre habillage.
            if (clair) { MontrerClair(recu, index, langue, emblemeFfa, emblemeSquads); return; }
            UI2Palette palette = UI2Palette.Current;
            // Exact ordinal comparison, so "Squads", null or any other mode takes the free-for-all
            // tint and emblem.
            bool squads = string.Equals(recu.mode, "squads", System.StringComparison.Ordinal);

            if (libelleMode != null)
                libelleMode.text = TexteDeMode(recu.mode, langue);

            // Detail rows hide the chip, the emblem and the date; a reused row shows them again.
            if (pastilleMode != null)
            {
                pastilleMode.gameObject.SetActive(true);
                // A detail line deactivates this chip, so it is reactivated here as well as
                // recoloured.
                pastilleMode.color = squads ? palette.teamFernVif : palette.teamCoralVif;
            }

            // L'emblème du mode accompagne la pastille.
            if (emblemeMode != null)
            {
                emblemeMode.gameObject.SetActive(true);
                emblemeMode.sprite = squads ? emblemeSquads : emblemeFfa;
                emblemeMode.color = squads ? palette.teamFernVif : Color.white;
            }

            // A placement of zero or less means no rank, and the place text is hidden and cleared.
            bool aUnePlace = recu.placement > 0;
            if (place != null)
            {
                place.gameObject.SetActive(aUnePlace);
                place.text = aUnePlace ? TexteDePlace(recu, langue, place) : string.Empty;
            }

            // The number of chips actually shown is passed to MentionDe, which stays silent when
            // at least one chip carries a gain.
            int pastillesMontrees = UI2Recus.PoserLesPastilles(pastilles, iconesDeNature, recu, UI2Recus.NaturesDeButin, langue);

            if (mention != null)
            {
                string lue = MentionDe(recu, pastillesMontrees, langue);
                // An empty mention hides its object instead of leaving a blank box.
                mention.gameObject.SetActive(!string.IsNullOrEmpty(lue));
                mention.text = lue;
            }

            if (date != null)
            {
                date.gameObject.SetActive(true);
                // The standard feed uses the Jour format; the light version uses JourCourt.
                date.text = UI2Dates.Jour(recu.survenuLe, langue);
            }

            if (fond != null) fond.enabled = (index % 2) == 1;
        }

        // La version Police 2.0 de la ligne du fil : mêmes reçus, autre habillage.
        private void MontrerClair(UI2Recus.Recu recu, int index, string langue, Sprite emblemeFfa, Sprite emblemeSquads)
        {
            bool squads = string.Equals(recu.mode, "squads", System.StringComparison.Ordinal);

            if (libelleMode != null)
                libelleMode.text = TexteDeMode(recu.mode, langue);

            if (pastilleMode != null)
            {
                pastilleMode.gameObject.SetActive(true);
                // Tints come from the serialized teinteMelee and teinteEscouades fields, not from
                // UI2Palette. Both default to white.
                pastilleMode.color = squads ? teinteEscouades : teinteMelee;
            }

            if (emblemeMode != null)
            {
                emblemeMode.gameObject.SetActive(true);
                emblemeMode.sprite = squads ? emblemeSquads : emblemeFfa;
                // In the light version the emblem is always ink-coloured, whatever the mode.
                emblemeMode.color = UI2Clair.Encre;
            }

            // MontrerOctroi may have switched the grant glyph on, so the light receipt hides it
            // explicitly.
            if (glypheOctroi != null) glypheOctroi.gameObject.SetActive(false);

            bool aUnePlace = recu.placement > 0;
            if (place != null)
            {
                place.gameObject.SetActive(aUnePlace);
                place.text = aUnePlace ? TexteDePlace(recu, langue, place) : string.Empty;
            }

            int pastillesMontrees = UI2Recus.PoserLesPastilles(pastilles, iconesDeNature, recu, UI2Recus.NaturesDeButin, langue);

            if (mention != null)
            {
                string lue = MentionDe(recu, pastillesMontrees, langue);
                mention.gameObject.SetActive(!string.IsNullOrEmpty(lue));
                mention.text = lue;
            }

            if (date != null)
            {
                date.gameObject.SetActive(true);
                // Short day format for the light version.
                date.text = UI2Dates.JourCourt(recu.survenuLe, langue);
            }

            if (fond != null) fond.enabled = (index % 2) == 1;
        }

        // Le gain d'un octroi sur le fil de fin de match : sans place ni pastille de mode,
        // la première pastille porte le gain et son emblème.
        public void MontrerOctroi(UI2Recus.Octroi octroi, int index, string langue, System.DateTime survenuLe = default)
        {
            if (libelleMode != null)
                libelleMode.text = LibelleDOctroi(octroi, langue);

            if (pastilleMode != null)
                pastilleMode.gameObject.SetActive(false);

            if (place != null)
                place.gameObject.SetActive(false);

            // Quantité nulle : la ligne dit "NO REWARD", jamais une pastille vide.
            Sprite emblemo = UI2Recus.PieceDe(iconesDeNature, octroi.nature);
            // A quantity of zero or less counts as no gain: no chip, no glyph, and a NO REWARD
            // mention instead.
            bool unGain = octroi.quantite > 0;

            // Sans emblème pour la nature, le glyphe générique porte le gain.
            if (glypheOctroi != null)
                glypheOctroi.gameObject.SetActive(emblemo == null && unGain);
            if (pastilles != null)
            {
                for (int i = 0; i < pastilles.Length; i++)
                {
                    bool first = i == 0;
                    if (pastilles[i].piece != null)
                    {
                        // Only the first chip shows an emblem, and only with a sprite and a gain.
                        // The sprites of the others are cleared and their colour reset to white.
                        pastilles[i].piece.gameObject.SetActive(first && emblemo != null && unGain);
                        pastilles[i].piece.sprite = first ? emblemo : null;
                        pastilles[i].piece.color = Color.white;
                    }
                    if (pastilles[i].montant != null)
                    {
                        pastilles[i].montant.gameObject.SetActive(first && unGain);
                        // For example, a quantite of 250 gives "+250" with the fallback format;
                        // the number is written with the invariant culture.
                        pastilles[i].montant.text = first && unGain
                            ? UI2Strings.Format("ui2_fin_fil_gain", langue, "+{0}",
                                octroi.quantite.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            : string.Empty;
                    }
                }
            }

            if (mention != null)
            {
                // The mention is the exact opposite of the amount: visible only when there is no
                // gain.
                mention.gameObject.SetActive(!unGain);
                mention.text = unGain ? string.Empty
                    : UI2Strings.Resolve("ui2_fin_fil_sans_gain", langue, "NO REWARD");
            }

            if (date != null)
            {
                // L'heure de l'octroi ; un octroi sans estampille ne montre rien.
                date.gameObject.SetActive(survenuLe != default);
                // A default DateTime means no timestamp and hides the date. Otherwise the time is
                // converted to local time and shown as 24-hour HH:mm, for example 14:05.
                date.text = survenuLe == default ? string.Empty : survenuLe.ToLocalTime().ToString("HH:mm");
            }

            foreach (UI2Surface surface in GetComponentsInChildren<UI2Surface>())
                if (surface.preset == UI2Surface.Preset.Carte)
                    surface.PoserLePreset(UI2Surface.Preset.Pilule, enPilule: true);

            // Le montant se cale à droite, l'emblème et le glyphe à gauche.
            if (pastilles != null && pastilles.Length > 0)
            {
                TextMeshProUGUI total = pastilles[0].montant;
                if (total != null)
                {
                    // These positions are relative to the children's current anchors: the amount
                    // sits in a 152 px box at x 732, right-aligned, while the emblem and glyph
                    // share x 28 so exactly one of them appears in that spot.
                    total.rectTransform.anchoredPosition = new Vector2(732f, 0f);
                    total.rectTransform.sizeDelta = new Vector2(152f, UI2Clair.LigneRecuClaire.y);
                    total.alignment = TextAlignmentOptions.Right;
                }
                if (pastilles[0].piece != null)
                    pastilles[0].piece.rectTransform.anchoredPosition = new Vector2(28f, 0f);
                if (glypheOctroi != null)
                    glypheOctroi.rectTransform.anchoredPosition = new Vector2(28f, 0f);
            }

            if (fond != null) fond.enabled = (index % 2) == 1;
        }

        // Le libellé d'un octroi selon son genre.
        public static string LibelleDOctroi(UI2Recus.Octroi octroi, string langue)
        {
            // A null genre is treated as empty. An unknown genre is shown upper-cased as is, so
            // "bonus" becomes "BONUS" and a null genre gives an empty label.
            switch (octroi.genre ?? string.Empty)
            {
                case "soft": return UI2Strings.Resolve("ui2_octroi_soft", langue, "Match reward");
                case "premium": return UI2Strings.Resolve("ui2_octroi_premium", langue, "Crystals found");
                case "generation_token": return UI2Strings.Resolve("ui2_octroi_generation_token", langue, "Creation token");
                case "account_xp": return UI2Strings.Resolve("ui2_octroi_account_xp", langue, "Account XP");
                case "season_xp": return UI2Strings.Resolve("ui2_octroi_season_xp", langue, "Season XP");
                case "quest_progress": return UI2Strings.Resolve("ui2_octroi_quest_progress", langue, "Challenge progress");
                default: return (octroi.genre ?? string.Empty).ToUpperInvariant();
            }
        }

        // La place telle qu'on la lit : le rang, suivi du nombre de participants s'il est connu.
        public static string TexteDePlace(UI2Recus.Recu recu, string langue) => TexteDePlace(recu, langue, null);

        /// <summary>
        /// Cible is forwarded to UI2LigneHistorique.Ordinal, and the overload above passes null.
        /// With 0 or fewer participants only the ordinal is returned; otherwise, with a placement
        /// of 3 and 20 participants, the ordinal for 3 and "20" fill the "{0} OF {1}" format.
        /// </summary>
        public static string TexteDePlace(UI2Recus.Recu recu, string langue, TMPro.TMP_Text cible)
        {
            string ordinal = UI2LigneHistorique.Ordinal(recu.placement, langue, cible);
            if (recu.participants <= 0) return ordinal;
            return UI2Strings.Format("ui2_fin_place_sur", langue, "{0} OF {1}", ordinal,
                recu.participants.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // La mention éventuelle d'un reçu : ce qui l'explique, sinon "REWARDS UNKNOWN" ou
        // "NO REWARD".
        public static string MentionDe(UI2Recus.Recu recu, int pastillesMontrees, string langue)
        {
            // Checks run in order of precedence: an unserved receipt says nothing, then a
            // non-credit reason wins, then unknown grants, then whether any chip is showing.
            if (!recu.servi) return string.Empty;

            string raison = UI2Recus.RaisonDuNonCredit(recu);
            if (!string.IsNullOrEmpty(raison)) return UI2Capabilities.ReasonText(raison);

            // Grants are unknown, so the absence of chips cannot be read as no reward.
            if (!recu.octroisConnus) return UI2Strings.Resolve("ui2_fin_fil_octrois_inconnus", langue, "REWARDS UNKNOWN");

            // Un gain connu a déjà sa pastille : aucun mot ne se superpose à la pastille.
            if (pastillesMontrees > 0) return string.Empty;
            // Example: a served receipt with no reason, known grants and 0 chips shown gets NO
            // REWARD.
            return UI2Strings.Resolve("ui2_fin_fil_sans_gain", langue, "NO REWARD");
        }

        // Le mode tel qu'il s'affiche ; "party" se lit comme "FREE-FOR-ALL", un mode
        // inconnu en capitales, un mode absent comme "FREE-FOR-ALL".
        public static string TexteDeMode(string mode, string langue)
        {
            // A null mode matches no case and falls through to the empty check below, which reads
            // it as free-for-all; "party" shares the free-for-all key.
            switch (mode)
            {
                case "squads": return UI2Strings.Resolve("ui2_profil_squads", langue, "SQUADS");
                case "free_for_all": return UI2Strings.Resolve("ui2_profil_ffa", langue, "FREE-FOR-ALL");
                case "party": return UI2Strings.Resolve("ui2_profil_ffa", langue, "FREE-FOR-ALL");
            }
            return string.IsNullOrEmpty(mode) ? UI2Strings.Resolve("ui2_profil_ffa", langue, "FREE-FOR-ALL") : mode.ToUpperInvariant();
        }

        // Les teintes des deux modes en lecture Police 2.0.
        public Color teinteMelee = Color.white;
        /// <summary>
        /// Read only by MontrerClair; Montrer takes its mode colours from UI2Palette.Current
        /// instead.
        /// </summary>
        public Color teinteEscouades = Color.white;
    }
}
