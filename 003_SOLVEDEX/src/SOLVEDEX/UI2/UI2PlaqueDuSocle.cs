/*
 * Fits a TextMeshPro name into a plate laid out by a HorizontalLayoutGroup with a maximum width.
 * The first time, Ajuster snapshots the label's original font settings into a caller-held Etat. It
 * measures the text at full size and, if it does not fit beside the other children, shrinks it and
 * truncates it with an ellipsis; in compact mode it may also hide the sibling children. Rendre
 * restores the snapshot and those siblings. The same Etat must be passed on every call for one
 * label, since it holds both the snapshot and the hidden siblings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2PlaqueDuSocle
    {
        /// <summary>
        /// lu marks that the snapshot was taken; cedees lists the siblings hidden by Ajuster and is
        /// null when none are hidden.
        /// </summary>
        public struct Etat
        {
            public bool lu;
            public float corps;
            public bool auto;
            public float corpsMin;
            public float corpsMax;
            public TextOverflowModes debord;
            public GameObject[] cedees;
        }

        public const float CorpsMinPc = 18.0f;
        public const float PasDuCorps = 0.25f;

        /// <summary>
        /// Scales the size in proportion to the space, rounds it down to 0.25 steps and keeps it
        /// between min(corpsMin, original) and the original. Example: 24 at width 300 in 250 gives
        /// 20, in 260 gives 20.8 floored to 20.75, and in 150 gives 12, raised to 18. A
        /// non-positive size or already-fitting text returns the original, and no space returns the
        /// floor.
        /// </summary>
        public static float CorpsPour(float corpsDOrigine, float largeurNaturelle,
                                      float largeurDisponible, float corpsMin)
        {
            if (corpsDOrigine <= 0f || largeurNaturelle <= largeurDisponible || largeurNaturelle <= 0f)
                return corpsDOrigine;
            float plancher = Mathf.Min(corpsMin, corpsDOrigine);
            if (largeurDisponible <= 0f) return plancher;
            float corps = corpsDOrigine * largeurDisponible / largeurNaturelle;
            corps = Mathf.Floor(corps / PasDuCorps) * PasDuCorps;
            return Mathf.Clamp(corps, plancher, corpsDOrigine);
        }

        /// <summary>
        /// In compact mode the minimum is 17 divided by the visual scale, e.g. 20 at scale 0.85;
        /// otherwise, or for a near-zero scale, it is 18.
        /// </summary>
        public static float CorpsMinPour(Component nom, bool compact)
        {
            if (!compact || nom == null) return CorpsMinPc;
            float echelle = UI2VarianteCompacte.EchelleVisuelle(nom.transform);
            return echelle > 0.0001f ? 17f / echelle : CorpsMinPc;
        }

        public static void Ajuster(ref Etat etat, TextMeshProUGUI nom,
                                   float largeurMaxDeLaPlaque, bool compact)
        {
            if (nom == null) return;
            var plaque = nom.rectTransform.parent as RectTransform;
            var ligne = plaque != null ? plaque.GetComponent<HorizontalLayoutGroup>() : null;
            // Without a layout group parent or a positive width there is nothing to fit against.
            if (ligne == null || largeurMaxDeLaPlaque <= 0f) return;

            Lire(ref etat, nom);
            // Restoring hidden siblings before measuring makes each call start from the full
            // plate.
            RappelerLaCouronne(ref etat);
            // Auto-sized labels are measured at their maximum size, and autosizing is turned off
            // so the size set below is kept.
            float corps = etat.auto ? etat.corpsMax : etat.corps;
            nom.enableAutoSizing = false;
            nom.fontSize = corps;
            float largeur = nom.GetPreferredValues(nom.text, float.PositiveInfinity, float.PositiveInfinity).x;
            // The space left for the name is the plate maximum minus the padding, the other
            // visible children and the spacing.
            float dispo = largeurMaxDeLaPlaque - ligne.padding.horizontal
                          - LeReste(plaque, nom.rectTransform, ligne.spacing);
            if (largeur <= dispo)
            {
                Rendre(ref etat, nom);
                return;
            }

            float corpsMin = CorpsMinPour(nom, compact);
            // The width at the minimum size is estimated by proportion. If even that overflows,
            // the siblings are hidden and the space is recomputed with only the name and no
            // spacing.
            if (compact && corps > 0f && largeur * Mathf.Min(corpsMin, corps) / corps > dispo)
            {
                CederLaCouronne(ref etat, plaque, nom.rectTransform);
                dispo = largeurMaxDeLaPlaque - ligne.padding.horizontal
                        - LeReste(plaque, nom.rectTransform, ligne.spacing);
            }
            nom.fontSize = CorpsPour(corps, largeur, dispo, corpsMin);
            nom.overflowMode = TextOverflowModes.Ellipsis;

            var element = nom.GetComponent<LayoutElement>();
            if (element == null)
                element = nom.gameObject.AddComponent<LayoutElement>();
            // The layout width is the measured width at the new size, rounded up but never more
            // than the space.
            element.preferredWidth = Mathf.Min(dispo, Mathf.Ceil(
                nom.GetPreferredValues(nom.text, float.PositiveInfinity, float.PositiveInfinity).x));
            LayoutRebuilder.MarkLayoutForRebuild(plaque);
        }

        public static void Rendre(ref Etat etat, TextMeshProUGUI nom)
        {
            // There is nothing to restore until Ajuster has taken a snapshot; lu stays true
            // afterwards, so the same snapshot is reused.
            if (nom == null || !etat.lu) return;
            RappelerLaCouronne(ref etat);
            nom.fontSizeMin = etat.corpsMin;
            nom.fontSizeMax = etat.corpsMax;
            nom.fontSize = etat.corps;
            nom.enableAutoSizing = etat.auto;
            nom.overflowMode = etat.debord;
            var element = nom.GetComponent<LayoutElement>();
            // Setting -1 returns the preferred width to unset; the plate is only rebuilt when a
            // width had been set.
            if (element != null && element.preferredWidth >= 0f)
            {
                element.preferredWidth = -1f;
                var plaque = nom.rectTransform.parent as RectTransform;
                if (plaque != null) LayoutRebuilder.MarkLayoutForRebuild(plaque);
            }
        }

        private static void Lire(ref Etat etat, TextMeshProUGUI nom)
        {
            // The snapshot is taken only once, since later calls would otherwise record the size
            // Ajuster had shrunk.
            if (etat.lu) return;
            etat.lu = true;
            etat.corps = nom.fontSize;
            etat.auto = nom.enableAutoSizing;
            etat.corpsMin = nom.fontSizeMin;
            etat.corpsMax = nom.fontSizeMax;
            etat.debord = nom.overflowMode;
        }

        /// <summary>
        /// Hides every active layout child except the name and records them, so RappelerLaCouronne
        /// can reactivate exactly those.
        /// </summary>
        private static void CederLaCouronne(ref Etat etat,
                                            RectTransform plaque, RectTransform nom)
        {
            var cedees = new System.Collections.Generic.List<GameObject>(1);
            for (int i = 0; i < plaque.childCount; i++)
            {
                var enfant = plaque.GetChild(i);
                if (enfant == nom || !enfant.gameObject.activeSelf) continue;
                var element = enfant.GetComponent<LayoutElement>();
                if ((element != null && element.ignoreLayout)) continue;
                enfant.gameObject.SetActive(false);
                cedees.Add(enfant.gameObject);
            }
            etat.cedees = cedees.Count > 0 ? cedees.ToArray() : null;
        }

        private static void RappelerLaCouronne(ref Etat etat)
        {
            if (etat.cedees == null) return;
            for (int i = 0; i < etat.cedees.Length; i++)
                if (etat.cedees[i] != null) etat.cedees[i].SetActive(true);
            etat.cedees = null;
        }

        /// <summary>
        /// Sums the preferred widths of the active layout children other than the name, plus
        /// spacing between all visible ones, the name included. Example: a name plus icons of 30
        /// and 40 with spacing 6 gives 70 + 12 = 82.
        /// </summary>
        private static float LeReste(RectTransform plaque, RectTransform nom, float espacement)
        {
            float somme = 0f;
            int visibles = 0;
            for (int i = 0; i < plaque.childCount; i++)
            {
                var enfant = plaque.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                var element = enfant.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                visibles++;
                if (enfant != nom) somme += LayoutUtility.GetPreferredWidth(enfant);
            }
            return somme + espacement * Mathf.Max(0, visibles - 1);
        }
    }
}
