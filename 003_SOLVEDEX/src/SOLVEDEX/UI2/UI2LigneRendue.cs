using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Aides de rendu : faire tenir les textes TMP dans leurs boîtes, et rendre les boîtes
    /// assez grandes pour leurs textes.
    /// </summary>
    public static class UI2LigneRendue
    {
        /// <summary>
        /// Plus longue amorce de <paramref name="texte"/> qui tient dans <paramref name="boite"/>,
        /// sans jamais couper en plein mot, et suivie de « … ».
        /// Le texte inchangé s'il tient déjà en entier, ou si aucune amorce ne tient.
        /// </summary>
        public static string CouperAuMot(TMP_Text boite, string texte)
        {
            // Null box or empty text comes back unchanged, with null turned into an empty string
            // so callers never receive null.
            if (boite == null || string.IsNullOrEmpty(texte)) return texte ?? string.Empty;
            Rect largeur = boite.rectTransform.rect;
            // A rect of one pixel or less has not been laid out yet, so any measure would be
            // meaningless; the text is returned uncut.
            if (largeur.width <= 1f || largeur.height <= 1f) return texte;
            // Measuring goes through the box itself, so its current text is kept here and put back
            // in the finally block.
            string initial = boite.text;
            try
            {
                // Elle tient → elle passe telle quelle.
                if (Tient(boite, texte, largeur)) return texte;
                // Bissection sur les coupes possibles entre deux mots.
                var coupes = new List<int>();
                // A cut sits on the first whitespace after a non-space, so runs of spaces give a
                // single cut and a leading space never gives one.
                for (int i = 1; i < texte.Length; i++)
                    if (char.IsWhiteSpace(texte[i]) && !char.IsWhiteSpace(texte[i - 1]))
                        coupes.Add(i);
                string plusLongue = null;
                // Binary search assumes a longer prefix never fits where a shorter one fails; the
                // last fitting index moves bas upward.
                int bas = 0, haut = coupes.Count - 1;
                while (bas <= haut)
                {
                    // Example: five cuts give bas 0, haut 4, so the first trial is cut 2.
                    int moitié = (bas + haut) / 2;
                    string essai = PrefixeAuMot(texte, coupes[moitié]);
                    // A prefix of one character or less is only the ellipsis, so it is treated as
                    // not fitting.
                    if (essai.Length > 1 && Tient(boite, essai, largeur))
                    {
                        plusLongue = essai;
                        bas = moitié + 1;
                    }
                    else haut = moitié - 1;
                }
                // Aucune amorce ne tient : on rend le texte tel quel plutôt qu'une ellipse seule.
                return plusLongue ?? texte;
            }
            finally
            {
                // La boîte retrouve son texte d'origine.
                boite.text = string.Empty;
                // Clearing first makes the reassignment a real change even when the text is
                // identical, so the component rebuilds its geometry after the measures.
                boite.text = initial;
            }
        }

        /// <summary>Les <paramref name="fin"/> premiers caractères, sans queue de ponctuation ni espace, suivis de « … ».</summary>
        private static string PrefixeAuMot(string texte, int fin)
        {
            // Trailing spaces, then dangling punctuation, then the spaces that punctuation exposed
            // are stripped, so "Jeu, " gives "Jeu…".
            return texte.Substring(0, fin).TrimEnd()
                .TrimEnd(',', ';', ':', '—', '–', '-', '(').TrimEnd() + "…";
        }

        /// <summary>
        /// Vrai si <paramref name="texte"/> tient dans <paramref name="cadre"/>.
        /// Avec l'auto-taille, la mesure se fait à la taille minimale de la police.
        /// </summary>
        private static bool Tient(TMP_Text boite, string texte, Rect cadre)
        {
            // Half a pixel of slack absorbs rounding in the preferred height.
            if (!boite.enableAutoSizing) return boite.GetPreferredValues(texte, cadre.width, 0f).y <= cadre.height + 0.5f;
            float taille = boite.fontSize;
            // Auto-sizing is switched off during the measure so the text is measured at the
            // minimum size, the smallest the box can render it.
            boite.enableAutoSizing = false;
            boite.fontSize = boite.fontSizeMin;
            try { return boite.GetPreferredValues(texte, cadre.width, 0f).y <= cadre.height + 0.5f; }
            finally
            {
                // Size is restored before auto-sizing is turned back on, so the box leaves in the
                // state it entered.
                boite.fontSize = taille;
                boite.enableAutoSizing = true;
            }
        }

        /// <summary>
        /// Hauteur d'une ligne du texte, arrondie au pixel supérieur.
        /// À défaut de mesure, elle est déduite des métriques de la police.
        /// </summary>
        public static float Hauteur(TMP_Text texte)
        {
            if (texte == null) return 0f;
            // Aller-retour du texte : le changement de propriété invalide la géométrie du composant.
            string contenu = texte.text;
            // "Ag" measures one line with both ascender and descender, whatever the current text
            // is.
            float y = texte.GetPreferredValues("Ag", 0f, 0f).y;
            // Clearing first makes the reassignment a real change, so the component invalidates
            // its geometry.
            if (!string.IsNullOrEmpty(contenu)) texte.text = string.Empty;
            texte.text = contenu;
            // Measure of zero or less, typically when nothing is laid out yet, falls back to font
            // metrics; a zero point size is skipped to avoid dividing by it.
            if (y <= 0f && texte.font != null && texte.font.faceInfo.pointSize > 0f)
            {
                // Hauteur de ligne de la police rapportée à la taille rendue.
                y = (texte.font.faceInfo.lineHeight / texte.font.faceInfo.pointSize) * texte.fontSize;
            }
            // Example: 37.2 becomes 38, so one line never gets clipped by a fraction of a pixel.
            return Mathf.Ceil(y);
        }

        /// <summary>
        /// Resserre l'espacement, puis baisse la police point par point, jusqu'à ce que le mot
        /// le plus large tienne dans <paramref name="largeur"/>, sans descendre sous
        /// <paramref name="plancher"/>. Faux si les mots ne tiennent pas.
        /// </summary>
        public static bool TenirLesMots(TMP_Text texte, float largeur, float plancher)
        {
            // Nothing to measure counts as fitting.
            if (texte == null || largeur <= 0f || string.IsNullOrEmpty(texte.text)) return true;
            // Largeur du plus gros MOT, pas de la plus longue ligne.
            string[] mots = texte.text.Split(new[] { ' ', '\n', '\t', '\u00A0' },
                System.StringSplitOptions.RemoveEmptyEntries);
            // Bounded at 64 rounds: one to clear spacing, the rest one point each.
            for (int essai = 0; essai < 64; essai++)
            {
                float plusLargeResultat = 0f;
                for (int m = 0; m < mots.Length; m++)
                    plusLargeResultat = Mathf.Max(plusLargeResultat, texte.GetPreferredValues(mots[m]).x);
                // Every word is measured again each round because spacing or size changed.
                if (plusLargeResultat <= largeur) return true;
                // L'espacement d'abord, la police ensuite.
                if (texte.characterSpacing > 0f)
                {
                    texte.characterSpacing = 0f;
                    // Spacing is cleared alone first; the font shrinks only if the words still do
                    // not fit.
                    continue;
                }
                // Stops before going under the floor, leaving the size at the last step above it.
                if (texte.fontSize - 1f < plancher) return false;
                texte.fontSize -= 1f;
            }
            return false;
        }

        /// <summary>
        /// Relève à la hauteur d'une ligne du texte les hauteurs minimale et préférée de son
        /// <see cref="LayoutElement"/> et, hors layout parent et hors ancrage étiré, son rect.
        /// Vrai si quelque chose a été relevé.
        /// </summary>
        public static bool Tenir(TMP_Text texte)
        {
            // Only single-line text is handled, since Hauteur gives the height of one line.
            if (texte == null || texte.enableWordWrapping) return false;
            float h = Hauteur(texte);
            if (h <= 0f) return false;
            bool releve = false;
            if (texte.TryGetComponent(out LayoutElement le) && !le.ignoreLayout)
            {
                // A negative value means the field is unset in the LayoutElement and is left that
                // way; only set values below one line are raised.
                if (le.minHeight >= 0f && le.minHeight < h) { le.minHeight = h; releve = true; }
                if (le.preferredHeight >= 0f && le.preferredHeight < h) { le.preferredHeight = h; releve = true; }
            }

            // preferredHeight ne contraint la boîte que si un LayoutGroup parent pilote sa
            // hauteur : sinon on relève aussi le rect.
            RectTransform tr = texte.rectTransform;
            // Differing vertical anchors mean stretched anchors: the height comes from the parent,
            // not sizeDelta.
            bool ancrageFixe = !Mathf.Approximately(tr.anchorMin.y, tr.anchorMax.y);
            bool sousLayoutGroup = tr.parent != null
                && tr.parent.GetComponent<LayoutGroup>() != null
                && (!texte.TryGetComponent(out LayoutElement leSelf) || !leSelf.ignoreLayout);
            // sizeDelta.y is the height only when the vertical anchors coincide, which the test
            // above guarantees.
            if (!ancrageFixe && !sousLayoutGroup && tr.sizeDelta.y < h)
            {
                tr.sizeDelta = new Vector2(tr.sizeDelta.x, h);
                releve = true;
            }

            if (releve)
            {
                RectTransform parent = tr.parent as RectTransform;
                // The parent is marked so its layout picks up the new size.
                if (parent != null) LayoutRebuilder.MarkLayoutForRebuild(parent);
            }
            return releve;
        }

        /// <summary>Compteur incrémenté à chaque <see cref="Invalider"/>.</summary>
        public static int Generation { get; private set; }

        /// <summary>Signale que le relevé précédent ne vaut plus.</summary>
        public static void Invalider() => Generation++;

        /// <summary>Ce qu'il reste à dimensionner, et l'indice où reprendre.</summary>
        public sealed class TranchesDesBoites
        {
            internal TMP_Text[] textes;
            internal HorizontalOrVerticalLayoutGroup[] groupes;
            internal int indice;
            /// <summary>
            /// Text elements take indices 0 to textes.Length-1, groups follow.
            /// </summary>
            public int Total => textes.Length + groupes.Length;
        }

        /// <summary>
        /// Relève en une passe les textes et les groupes sous <paramref name="racine"/>.
        /// Rend le nombre de boîtes relevées.
        /// </summary>
        public static int TenirLesBoites(Transform racine)
        {
            if (racine == null) return 0;
            return TenirLesBoitesDe(
                racine.GetComponentsInChildren<TMP_Text>(true),
                racine.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>(true));
        }

        /// <summary>
        /// Comme <see cref="TenirLesBoites(Transform)"/>, sans les composants placés sous
        /// <paramref name="exclus"/>.
        /// </summary>
        public static int TenirLesBoites(Transform racine, IList<Transform> exclus)
        {
            if (racine == null) return 0;
            if (exclus == null || exclus.Count == 0) return TenirLesBoites(racine);
            var textes = new List<TMP_Text>();
            var groupes = new List<HorizontalOrVerticalLayoutGroup>();
            // Both lists are filled with the components under racine that are not under any
            // excluded transform.
            UI2ContratsDOuverture.Relever(racine, exclus, textes);
            UI2ContratsDOuverture.Relever(racine, exclus, groupes);
            return TenirLesBoitesDe(textes.ToArray(), groupes.ToArray());
        }

        /// <summary>
        /// S'apprête à relever les boîtes de <paramref name="racine"/>, par tranches.
        /// </summary>
        public static TranchesDesBoites PreparerLesTranches(Transform racine)
        {
            return Ordonner(
                racine != null ? racine.GetComponentsInChildren<TMP_Text>(true) : new TMP_Text[0],
                racine != null ? racine.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>(true)
                               : new HorizontalOrVerticalLayoutGroup[0]);
        }

        /// <summary>
        /// Relève la suite d'une passe dans le budget donné.
        /// Vrai une fois tout relevé.
        /// </summary>
        public static bool TenirUneTranche(TranchesDesBoites tranches, double budgetMs)
        {
            if (tranches == null) return true;
            var pas = new UI2Tranche.Pas(budgetMs);
            // Always handles at least as many elements as the budget allows, then resumes from
            // indice on the next call.
            while (tranches.indice < tranches.Total && pas.Encore())
            {
                TenirLElement(tranches, tranches.indice);
                tranches.indice++;
            }
            // An empty pass is done at once.
            return tranches.indice >= tranches.Total;
        }

        /// <summary>
        /// Les textes d'abord, puis les groupes, les plus profonds en premier.
        /// </summary>
        static TranchesDesBoites Ordonner(TMP_Text[] textes, HorizontalOrVerticalLayoutGroup[] groupes)
        {
            int[] clefs = new int[groupes.Length];
            for (int i = 0; i < groupes.Length; i++)
                clefs[i] = -Profondeur(groupes[i].transform);
            // Sorting is done in place on the array from GetComponentsInChildren.
            System.Array.Sort(clefs, groupes);
            return new TranchesDesBoites { textes = textes, groupes = groupes };
        }

        /// <returns>Le nombre de boîtes que cet élément a relevées.</returns>
        static int TenirLElement(TranchesDesBoites tranches, int i)
        {
            if (i < tranches.textes.Length)
            {
                if (!Tenir(tranches.textes[i])) return 0;
                return 1;
            }
            HorizontalOrVerticalLayoutGroup g = tranches.groupes[i - tranches.textes.Length];
            // Height first; then the width, which counts as a second raised box.
            int n = TenirLaPile(g) ? 1 : 0;
            // Et sa largeur, ensuite.
            if (TenirLaChasseDUnChip(g)) n++;
            return n;
        }

        /// <summary>
        /// Relève les boîtes en une passe immédiate.
        /// </summary>
        static int TenirLesBoitesDe(TMP_Text[] textes, HorizontalOrVerticalLayoutGroup[] groupes)
        {
            TranchesDesBoites tranches = Ordonner(textes, groupes);
            int n = 0;
            for (int i = 0; i < tranches.Total; i++) n += TenirLElement(tranches, i);
            return n;
        }

        /// <summary>
        /// Élargit un groupe horizontal portant une <see cref="UI2Surface"/> jusqu'à la largeur
        /// préférée de ses enfants, sans dépasser son parent.
        /// </summary>
        /// <remarks>
        /// Sans effet si le groupe a un <see cref="ContentSizeFitter"/>, une largeur propre par
        /// <see cref="LayoutElement"/>, un LayoutGroup parent ou des ancres étirées en largeur.
        /// </remarks>
        static bool TenirLaChasseDUnChip(HorizontalOrVerticalLayoutGroup groupe)
        {
            if (groupe == null || !(groupe is HorizontalLayoutGroup)
                || groupe.GetComponent<UI2Surface>() == null
                || groupe.GetComponent<ContentSizeFitter>() != null) return false;
            var rt = (RectTransform)groupe.transform;
            // Une largeur propre déclarée garde la main.
            var propre = groupe.GetComponent<LayoutElement>();
            if (propre != null && !propre.ignoreLayout
                && (propre.preferredWidth >= 0f || propre.minWidth >= 0f)) return false;
            // Un ancêtre LayoutGroup possède la largeur du chip.
            if (rt.parent != null && rt.parent.GetComponent<LayoutGroup>() != null) return false;
            // Ancres étirées : la largeur ne se pose pas ici.
            if (!Mathf.Approximately(rt.anchorMin.x, rt.anchorMax.x)) return false;
            float utile;
            {
                // rx accumulates horizontal padding, active child widths, then spacing.
                float rx = groupe.padding.left + groupe.padding.right;
                int actifs = 0;
                for (int i = 0; i < rt.childCount; i++)
                {
                    var enfant = rt.GetChild(i) as RectTransform;
                    if (enfant == null || !enfant.gameObject.activeSelf) continue;
                    var le = enfant.GetComponent<LayoutElement>();
                    if (le != null && le.ignoreLayout) continue;
                    float w = groupe.childControlWidth
                        ? LayoutUtility.GetPreferredWidth(enfant)
                        : enfant.rect.width;
                    // Children without width are not counted, so they add no spacing either.
                    if (w <= 0f) continue;
                    actifs++;
                    rx += w;
                }
                if (actifs == 0) return false;
                // Example: widths 80 and 120, padding 10+10, spacing 8 give 228.
                rx += groupe.spacing * (actifs - 1);
                // Half a pixel of slack avoids growing over rounding.
                if (rx <= rt.rect.width + 0.5f) return false;
                // On ne dépasse pas le conteneur.
                var parent0 = rt.parent as RectTransform;
                if (parent0 != null && parent0.rect.width > 0f)
                    rx = Mathf.Min(rx, parent0.rect.width);
                utile = rx;
            }
            // Clamped to the parent, the target may fall back under the current width.
            if (utile <= rt.rect.width + 0.5f) return false;
            // Anchors coincide here, so adding the difference to sizeDelta.x grows the rect by
            // exactly that much.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x + (utile - rt.rect.width), rt.sizeDelta.y);
            return true;
        }

        static int Profondeur(Transform tr)
        {
            int n = 0;
            while (tr.parent != null) { n++; tr = tr.parent; }
            return n;
        }

        /// <summary>
        /// Relève les hauteurs minimale et préférée du <see cref="LayoutElement"/> d'un groupe à
        /// ce que demandent ses enfants : leur somme pour une pile verticale, la plus grande pour
        /// un groupe horizontal, plus les marges et l'espacement.
        /// </summary>
        static bool TenirLaPile(HorizontalOrVerticalLayoutGroup groupe)
        {
            if (groupe == null) return false;
            var logé = groupe.GetComponent<LayoutElement>();
            // With both heights unset there is nothing to raise.
            if (logé == null || logé.ignoreLayout || logé.preferredHeight < 0f && logé.minHeight < 0f)
                return false;
            var pile = (RectTransform)groupe.transform;
            bool vertical = groupe is VerticalLayoutGroup;
            float total = 0f;
            int actifs = 0;
            for (int i = 0; i < pile.childCount; i++)
            {
                var enfant = pile.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                var le = enfant.GetComponent<LayoutElement>();
                if (le != null && le.ignoreLayout) continue;
                float h = groupe.childControlHeight
                    ? LayoutUtility.GetPreferredHeight(enfant)
                    : enfant.rect.height;
                if (h <= 0f) continue;
                actifs++;
                // A vertical stack adds the heights; a horizontal row keeps the tallest.
                total = vertical ? total + h : Mathf.Max(total, h);
            }
            if (actifs == 0) return false;
            float t = total
                + groupe.padding.top + groupe.padding.bottom
                + (vertical ? groupe.spacing * (actifs - 1) : 0f);
            bool releve = false;
            // Half a pixel of slack prevents rebuilding over rounding.
            if (logé.preferredHeight >= 0f && logé.preferredHeight < t - 0.5f)
            { logé.preferredHeight = t; releve = true; }
            if (logé.minHeight >= 0f && logé.minHeight < t - 0.5f)
            { logé.minHeight = t; releve = true; }
            if (releve && pile.parent is RectTransform serveur)
                LayoutRebuilder.MarkLayoutForRebuild(serveur);
            return releve;
        }
    }
}
