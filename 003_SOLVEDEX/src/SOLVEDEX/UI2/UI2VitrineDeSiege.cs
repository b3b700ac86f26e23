using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Greffe une copie de l'ancre 3D du podium (brique CartePodium) dans une vignette, cadrée dans une boîte.
    /// Sans gabarit valide, la vignette reste sans créature 3D et l'absence est signalée une seule fois.
    /// </summary>
    public static class UI2VitrineDeSiege
    {
        public const string Tag = "UI2_VITRINE_SIEGE";
        public const string GabaritAbsentTag = "UI2_VITRINE_GABARIT_ABSENT";

        public const string NomDuGabarit = "CreatureAnchor3D";
        public const string NomDeLaGreffe = "VitrineDeSiege3D";

        /// <summary>
        /// Vrai une fois l'absence du gabarit signalée.
        /// </summary>
        private static bool gabaritSignale;

        /// <summary>
        /// L'ancre du podium dans la brique, portant un UI2CreatureStage ; null sinon.
        /// </summary>
        public static RectTransform Gabarit()
        {
            UnityEngine.GameObject brique = UI2Bricks.Load("CartePodium");
            if (brique == null)
            {
                return null;
            }
            Transform enfant = brique.transform.Find(NomDuGabarit);
            RectTransform gabarit = enfant as RectTransform;
            if (gabarit == null || gabarit.GetComponent<UI2CreatureStage>() == null)
            {
                Signaler("gabarit=" + NomDuGabarit + " brique=CartePodium detail="
                    + (enfant == null ? "enfant-absent" : (gabarit == null ? "pas-un-RectTransform" : "sans-UI2CreatureStage")));
                return null;
            }
            return gabarit;
        }

        /// <summary>
        /// Hauteur utilisable entre `bas` et `haut` compte tenu de la fraction basse de l'estrade du gabarit.
        /// Sans gabarit, toute la hauteur disponible est rendue.
        /// </summary>
        public static float HauteurQuiTientAuDessusDe(UI2TailleCreature taille, float haut, float bas)
        {
            float hauteurDisponible = haut - bas;
            if (hauteurDisponible <= 0.0001f)
            {
                return 0f;
            }
            float fractionBasse;
            if (!TryFractionBasse(taille, out fractionBasse))
            {
                return hauteurDisponible;
            }
            float marge = 0.5f - fractionBasse;
            // A podium bottom at or above the anchor top gives no usable ratio, so the full height
            // is kept.
            if (marge <= 0.0001f)
            {
                return hauteurDisponible;
            }
            // The unit anchor spans -0.5..0.5, so the margin is the anchor-top-to-podium-bottom
            // distance in anchor heights. For example, 100 available with a podium bottom at -0.7
            // gives a margin of 1.2 and a height of 83.3. A margin under 1 is capped at the
            // available 100.
            return Mathf.Min(hauteurDisponible, hauteurDisponible / marge);
        }

        /// <summary> Fraction de la hauteur d'ancre où se trouve le bas de l'estrade, gabarit et taille connus. </summary>
        private static bool TryFractionBasse(UI2TailleCreature taille, out float fraction)
        {
            fraction = 0f;
            RectTransform gabarit = Gabarit();
            UI2CreatureStage stage = gabarit != null ? gabarit.GetComponent<UI2CreatureStage>() : null;
            if (stage == null)
            {
                return false;
            }
            // A unit rect centred on the origin makes yMin a fraction of the anchor height, with
            // -0.5 being the anchor bottom.
            Rect emprise = UI2CreatureStage.EmpriseDeLEstrade(
                new Rect(-0.5f, -0.5f, 1f, 1f),
                stage.socleMesh,
                UI2CreatureStage.EchelleRelative(taille),
                stage.decalageVertical,
                stage.socleRayonRelatif,
                stage.inclinaisonDegres);
            fraction = emprise.yMin;
            return true;
        }

        /// <summary>
        /// Copie l'ancre sous `parent`, cadrée dans `boite` avec `taille`. La silhouette et le contre-jour
        /// de la copie sont retrouvés par leur chemin relatif dans le gabarit. `null` si le gabarit ou la
        /// copie n'ont pas de stage.
        /// </summary>
        public static UI2CreatureStage Greffer(RectTransform parent, UI2TailleCreature taille, Rect boite, bool plafonnerLeSommet)
        {
            RectTransform gabarit = Gabarit();
            if (parent == null || gabarit == null)
            {
                return null;
            }
            UI2CreatureStage stageSource = gabarit.GetComponent<UI2CreatureStage>();
            if (stageSource == null)
            {
                return null;
            }
            // Paths are taken from the template and resolved on the copy. A target outside the
            // template gives a null path and a null reference on the copy.
            string emplacementDuSilhouette = CheminRelatif(gabarit, stageSource.silhouette != null ? stageSource.silhouette.transform : null);
            string emplacementDuContreJour = CheminRelatif(gabarit, stageSource.contreJour != null ? stageSource.contreJour.transform : null);
            // Read before copying, this height is the reference for the silhouette scale below.
            float hauteurDuGabarit = gabarit.rect.height;

            // false keeps the template's local layout values under the new parent.
            GameObject copie = Object.Instantiate(gabarit.gameObject, parent, false);
            copie.name = NomDeLaGreffe;
            RectTransform ancrage = copie.transform as RectTransform;
            UI2CreatureStage stage = copie.GetComponent<UI2CreatureStage>();
            if (ancrage == null || stage == null)
            {
                Detruire(copie);
                Signaler("gabarit=" + NomDuGabarit + " detail=copie-sans-stage-ou-sans-rect");
                return null;
            }

            stage.ancrage = ancrage;
            Transform silhouette = Resoudre(ancrage, emplacementDuSilhouette);
            stage.silhouette = silhouette != null ? silhouette.gameObject : null;
            Transform contreJour = Resoudre(ancrage, emplacementDuContreJour);
            stage.contreJour = contreJour != null
                ? contreJour.GetComponent<Image>()
                : null;
            stage.taille = taille;
            stage.plafonnerLeSommet = plafonnerLeSommet;

            // The box is in parent rect coordinates. For a parent rect centred at (0,0), a box
            // centred at (20,10) gets anchoredPosition (20,10).
            UI2Build.SetAnchoredBox(
                ancrage,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                boite.center - parent.rect.center,
                boite.size);
            // La silhouette suit le rapport entre la hauteur de la boîte et celle du gabarit.
            if (silhouette != null && hauteurDuGabarit > 0.0001f)
            {
                RectTransform element = silhouette as RectTransform;
                if (element != null)
                {
                    // A 150-high box with a 300-high template gives a factor of 0.5, which halves
                    // both size and offset.
                    float facteur = boite.height / hauteurDuGabarit;
                    element.sizeDelta = element.sizeDelta * facteur;
                    element.anchoredPosition = element.anchoredPosition * facteur;
                    RemonterDansLaBoite(element, ancrage);
                }
            }
            UI2CreatureStage.ForcerToutLeSousArbreEnUI(ancrage);
            stage.Vider();
            Debug.Log("[BBBUI2] UI2_VITRINE_SIEGE parent=" + parent.name
                + " boite=" + boite.width.ToString("F0") + "x" + boite.height.ToString("F0")
                + " y=" + boite.center.y.ToString("F0")
                + " gabarit=" + taille
                + " plafond=" + (plafonnerLeSommet ? 1 : 0));
            return stage;
        }

        /// <summary>
        /// Remonte un enfant à ancre ponctuelle pour que son bas ne descende pas sous le bas de la boîte.
        /// </summary>
        private static void RemonterDansLaBoite(RectTransform enfant, RectTransform boite)
        {
            // Only point-anchored children qualify, because for them sizeDelta is the full size.
            if (enfant == null || boite == null || enfant.anchorMin != enfant.anchorMax)
            {
                return;
            }
            Rect cadre = boite.rect;
            // With a box yMin of -75, anchor y 0, offset -10, pivot 0.5 and height 40, the bottom
            // is at -105, so the child is raised by 30.
            float basDeLEnfant = cadre.yMin + enfant.anchorMin.y * cadre.height + enfant.anchoredPosition.y
                - enfant.pivot.y * enfant.sizeDelta.y;
            if (basDeLEnfant >= cadre.yMin)
            {
                return;
            }
            enfant.anchoredPosition = new Vector2(enfant.anchoredPosition.x, enfant.anchoredPosition.y + (cadre.yMin - basDeLEnfant));
        }

        /// <summary>
        /// Chemin de `cible` relatif à `racine` ("" pour la racine, null si hors de la racine).
        /// </summary>
        private static string CheminRelatif(Transform racine, Transform cible)
        {
            if (racine == null || cible == null)
            {
                return null;
            }
            if (cible == racine)
            {
                return string.Empty;
            }
            string chemin = cible.name;
            Transform origine = cible.parent;
            while (origine != null && origine != racine)
            {
                chemin = origine.name + "/" + chemin;
                origine = origine.parent;
            }
            // null when the target is not under the root.
            return origine == racine ? chemin : null;
        }

        private static Transform Resoudre(Transform racine, string chemin)
        {
            if (racine == null || chemin == null)
            {
                return null;
            }
            return chemin.Length == 0 ? racine : racine.Find(chemin);
        }

        private static void Detruire(GameObject cible)
        {
            if (cible == null)
            {
                return;
            }
            // Destroy is used in play mode, DestroyImmediate in edit mode.
            if (Application.isPlaying)
            {
                Object.Destroy(cible);
            }
            else
            {
                Object.DestroyImmediate(cible);
            }
        }

        private static void Signaler(string detail)
        {
            // Only the first missing-template or failed-copy warning is logged until
            // ResetForTests.
            if (gabaritSignale)
            {
                return;
            }
            gabaritSignale = true;
            Debug.LogWarning("[BBBUI2] UI2_VITRINE_GABARIT_ABSENT " + detail
                + " consequence=vignette-sans-creature-3D (anneau et libelle conserves)");
        }

        /// <summary>Tests: réarmer le signalement d'absence du gabarit.</summary>
        public static void ResetForTests()
        {
            gabaritSignale = false;
        }
    }
}
