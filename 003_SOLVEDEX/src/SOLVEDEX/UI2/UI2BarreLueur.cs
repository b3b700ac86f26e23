using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Barre de progression avec lueur mobile : le remplissage va de palier en palier, et la
    /// lueur suit l'extrémité du remplissage.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BarreLueur : MonoBehaviour
    {
        public Image remplissage;
        public Image lueur;

        /// <summary>
        /// Repère du rail. Laissé vide, le rectangle de la barre fait office de rail.
        /// </summary>
        public RectTransform rail;

        /// <summary>Vitesse de remplissage, en paliers par seconde.</summary>
        public const float VitesseDeRemplissage = 0.8f;

        /// <summary>Cadence de référence, en images par seconde.</summary>
        public const float CadenceNominale = 60f;

        /// <summary>Avance d'une image à la cadence de référence, en paliers : en deçà, le
        /// balayage est posé sans animation.</summary>
        public const float TrajetDUneFrame = VitesseDeRemplissage / CadenceNominale;

        /// <summary>Pause avant que la barre ne parte.</summary>
        public const float AnticipationSecondes = 0.5f;

        /// <summary>Plafond de paliers parcourus en un balayage. Au-delà, le remplissage est posé
        /// directement sur la valeur finale.</summary>
        public const int PaliersMaxParParcours = 4;

        public const string ParcoursHorsBorneTag = "UI2_BARRE_PARCOURS_HORS_BORNE";

        private float tauxAffiche;
        private const float FonduCreux = 0.15f;
        public float alphaMini = 0.10f;
        public float alphaMaxi = 0.95f;

        /// <summary>Taille du halo, relative à la hauteur du rail.</summary>
        public float largeurRelative = 4.5f;

        /// <summary>
        /// Opacité du halo en fonction du taux : d'autant plus forte que le remplissage
        /// est avancé.
        /// </summary>
        public static float AlphaDeLaLueur(float taux, float mini, float maxi)
        {
            // The opacity follows the square of the rate, so the glow stays faint early and
            // brightens late. With 0.10 and 0.95, a rate of 0.5 gives 0.10 + 0.85 × 0.25 = 0.3125.
            float t = Mathf.Clamp01(taux);
            return Mathf.Lerp(mini, maxi, t * t);
        }

        /// <summary>
        /// Pose le remplissage à une fraction du rail et place le halo à son extrémité.
        /// </summary>
        public void Poser(float taux)
        {
            float t = Mathf.Clamp01(taux);
            if (remplissage != null) remplissage.fillAmount = t;
            if (lueur == null) return;

            // Without an explicit rail, the bar's own rectangle is the reference. If neither is a
            // RectTransform, only the fill is set.
            RectTransform rail = this.rail != null ? this.rail : transform as RectTransform;
            if (rail == null) return;
            float largeur = rail.rect.width;
            float hauteur = rail.rect.height;

            RectTransform rt = ((Graphic)lueur).rectTransform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The halo is square, scales with the rail height and is never under 6 units. A
            // 10-unit rail gives 10 × 4.5 = 45.
            float d = Mathf.Max(6f, hauteur * largeurRelative);
            rt.sizeDelta = new Vector2(d, d);
            // With the anchor on the left edge and a centred pivot, x = width × rate puts the
            // halo's centre on the fill edge.
            rt.anchoredPosition = new Vector2(largeur * t, 0f);
            Color c = ((Graphic)lueur).color;
            ((Graphic)lueur).color = new Color(c.r, c.g, c.b, AlphaDeLaLueur(t, alphaMini, alphaMaxi));
            // Un halo posé à zéro se dessinerait au bord gauche : on le masque tant que le
            // remplissage est nul.
            bool visible = t > 0.001f;
            // SetActive is only called when the visibility actually changes.
            if (((Component)lueur).gameObject.activeSelf != visible) ((Component)lueur).gameObject.SetActive(visible);
        }

        /// <summary>
        /// Pose la valeur d'une image de remplissage, par la barre qui la possède le cas échéant,
        /// pour que la lueur suive.
        /// <para>
        /// Renvoie vrai quand la barre a été utilisée.
        /// </para>
        /// </summary>
        public static bool PoserSur(Image image, float taux)
        {
            if (image == null) return false;
            UI2BarreLueur barre = image.GetComponentInParent<UI2BarreLueur>();
            // The bar is used only when this exact image is its fill. Another image under the same
            // bar just gets a clamped fillAmount.
            if (barre != null && barre.remplissage == image)
            {
                barre.Poser(taux);
                return true;
            }
            image.fillAmount = Mathf.Clamp01(taux);
            return false;
        }

        /// <summary>La barre qui possède ce remplissage, ou <c>null</c>.</summary>
        public static UI2BarreLueur BriqueDe(Image image)
        {
            if (image == null) return null;
            UI2BarreLueur barre = image.GetComponentInParent<UI2BarreLueur>();
            return barre != null && barre.remplissage == image ? barre : null;
        }

        /// <summary>
        /// Balaie le remplissage et la lueur d'un niveau à l'autre.
        /// <para>
        /// Un saut de plusieurs paliers parcourt chacun d'eux ; le remplissage revient à zéro à
        /// chaque palier. <paramref name="auPassageDePalier"/> est appelé à chaque franchissement.
        /// </para>
        /// <para>
        /// Au-delà de <see cref="PaliersMaxParParcours"/>, un avertissement est journalisé et la
        /// valeur finale est posée directement.
        /// </para>
        /// </summary>
        public DG.Tweening.Sequence Parcourir(float de, float vers, GameObject proprietaire, System.Action auPassageDePalier)
        {
            // A negative start counts as 0, and the target is never below the start, so the level
            // count is never negative. For example, 1.3 to 3.6 gives 2.3 levels.
            float depart = Mathf.Max(0f, de);
            float cible = Mathf.Max(depart, vers);
            float paliers = cible - depart;

            // Animation à éviter ou balayage trop court : on pose le taux final sans parcours.
            if (UI2Motion.PoserSansAnimer(DureeDeParcours(depart, cible)) || paliers <= TrajetDUneFrame)
            {
                PoserLaProgression(cible);
                return null;
            }
            // More than 4 levels is logged with its values and jumps straight to the final
            // fraction. No callback is fired for the skipped levels.
            if (paliers > PaliersMaxParParcours)
            {
                Debug.LogWarning("[BBBUI2] " + ParcoursHorsBorneTag
                    + " de=" + depart + " vers=" + cible + " paliers=" + paliers
                    + " max=" + PaliersMaxParParcours + " consequence=pose-directe");
                PoserLaProgression(cible);
                return null;
            }
            // Any regime other than Normal replaces the sweep with a group fade, and no level
            // callback is invoked there.
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                // Hors régime normal : le balayage est remplacé par un fondu du groupe.
                return FondreVers(depart, cible, proprietaire);
            }

            // The starting fraction is shown before the pause, so the bar does not stay on an
            // older value while waiting.
            PoserLaProgression(depart);
            Sequence sequence = UI2Motion.Sequence(proprietaire);
            // Pause d'anticipation avant le balayage.
            sequence.AppendInterval(AnticipationSecondes);

            float courant = depart;
            int franchis = 0;
            // Each pass crosses one whole level. The counter bounds the number of passes,
            // independently of the level check above.
            while (Mathf.Floor(courant) < Mathf.Floor(cible) && franchis++ <= PaliersMaxParParcours)
            {
                // From 1.3 the boundary is 2, a 0.7 segment lasting 0.7 / 0.8 = 0.875 s up to a
                // full rail.
                float frontiere = Mathf.Floor(courant) + 1f;
                sequence.Append(SegmentVers(1f, (frontiere - courant) / VitesseDeRemplissage));

                // The callback is copied into a local before capture. A null callback is
                // tolerated.
                System.Action passage = auPassageDePalier;
                sequence.AppendCallback(() =>
                {
                    if (passage != null) passage();
                    // The tween getter reads tauxAffiche, so resetting it to 0 makes the next
                    // segment start from an empty rail instead of from 1.
                    tauxAffiche = 0f;
                    Poser(0f);
                });
                courant = frontiere;
            }

            float reste = cible - courant;
            // The last partial level fills up to the target's fraction. For 3.6 after reaching 3,
            // 0.6 / 0.8 = 0.75 s up to 0.6. A whole-number target adds no segment and ends empty.
            if (reste > 0f) sequence.Append(SegmentVers(Fraction(cible), reste / VitesseDeRemplissage));
            return sequence;
        }

        /// <summary>
        /// Remplace le balayage par un fondu du groupe : le nouveau contenu est posé au point bas
        /// du fondu.
        /// </summary>
        private DG.Tweening.Sequence FondreVers(float depart, float arrivee, GameObject proprietaire)
        {
            CanvasGroup groupe = GroupeDeFondu();
            if (groupe == null)
            {
                // Sans groupe, la valeur finale est posée directement.
                PoserLaProgression(arrivee);
                return null;
            }
            PoserLaProgression(depart);
            // Each half of the fade lasts half the screen-entry duration, never less than 0.01 s.
            float demi = Mathf.Max(0.01f, UI2Motion.Duree(UI2Metrics.Current.ecranEntreeDuree) * 0.5f);
            Sequence sequence = UI2Motion.Sequence(proprietaire);
            sequence.Append(groupe.DOFade(FonduCreux, demi).SetEase(Ease.OutSine));
            // The new value is set at the low point of the fade, while the group is at 0.15
            // opacity.
            sequence.AppendCallback(() => PoserLaProgression(arrivee));
            sequence.Append(groupe.DOFade(1f, demi).SetEase(Ease.OutSine));
            // Un arrêt en cours de fondu ne doit pas laisser le groupe à l'opacité creuse.
            sequence.OnKill(() => { if (groupe != null) groupe.alpha = 1f; PoserLaProgression(arrivee); });
            return sequence;
        }

        private CanvasGroup GroupeDeFondu()
        {
            CanvasGroup g = GetComponent<CanvasGroup>();
            // A missing CanvasGroup is added to this object, so later fades reuse it.
            if (g == null) g = gameObject.AddComponent<CanvasGroup>();
            return g;
        }

        public void PoserLaProgression(float progressionAbsolue)
        {
            tauxAffiche = Fraction(progressionAbsolue);
            Poser(tauxAffiche);
        }

        public static float Fraction(float progressionAbsolue)
        {
            // Only the fractional part is displayed, and 2.75 shows 0.75. Whole numbers, zero and
            // negatives all show an empty rail.
            if (progressionAbsolue <= 0f) return 0f;
            return progressionAbsolue - Mathf.Floor(progressionAbsolue);
        }

        /// <summary>
        /// Durée du balayage d'<paramref name="de"/> à <paramref name="vers"/>, proportionnelle au
        /// nombre de paliers parcourus.
        /// </summary>
        public static float DureeDeParcours(float de, float vers)
        {
            // The duration is proportional to the level count, with the same clamping as
            // Parcourir. For 2.3 levels, 2.3 / 0.8 = 2.875 s before UI2Motion.Duree.
            return UI2Motion.Duree(Mathf.Max(0f, Mathf.Max(de, vers) - Mathf.Max(0f, de)) / VitesseDeRemplissage);
        }

        /// <summary>Le tween de la barre elle-même, en fraction de rail.</summary>
        private Tweener SegmentVers(float cible, float secondes)
        {
            // The getter reads the displayed rate, so each segment starts from wherever the bar
            // currently is, linearly.
            Tweener segment = DOTween.To(
                () => tauxAffiche,
                (float t) => { tauxAffiche = t; Poser(t); },
                cible,
                secondes).SetEase(Ease.Linear);
            return segment;
        }
    }
}
