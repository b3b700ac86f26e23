/*
 * Drives a progress gauge. A negative fraction shows a shuttle sliding to and fro across the rail.
 * Any other fraction shows the fill with a comet at its tip, and Eteindre hides every part. On a
 * determinate bar, PoserLActivite can add an ambient effect while the work has no measure: either
 * a breathing fade of the fill or a highlight sweeping along the filled part. The shuttle and the
 * ambient effect each keep one tween handle, and every restart kills the old one first.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2JaugeIndeterminee : MonoBehaviour
    {
        public enum Activite
        {
            Aucune,
            Respiration,
            Reflet
        }

        public RectTransform rail;
        public Image piste;
        public Image remplissage;
        public RectTransform navette;
        public RectTransform comete;
        public RectTransform reflet;
        private Tweener vaEtVient;
        private Sequence activite;
        private CanvasGroup groupeDuRemplissage;
        private CanvasGroup groupeDuReflet;
        /// <summary>
        /// Remembers whether ambient activity was last requested on a visible determinate fill;
        /// OnEnable uses it to resume.
        /// </summary>
        private bool travailSansMesure;
        /// <summary>
        /// The fill amount the running activity was built for. A value of -1 means none, so the
        /// next PoserLActivite rebuilds.
        /// </summary>
        private float boutDeLActivite = -1f;
        public bool Indeterminee { get; private set; }

        public Activite ActivitePosee { get; private set; }

        /// <summary>
        /// There is no activity unless the work is unmeasured, motion is possible and the regime is
        /// not Desactive. After that, the enum's zero regime picks Reflet and any other value picks
        /// Respiration.
        /// </summary>
        public static Activite ActiviteVoulue(bool travailSansMesure, UI2Motion.Regime regime, bool mouvementPossible)
        {
            if (!travailSansMesure || !mouvementPossible || regime == UI2Motion.Regime.Desactive)
            {
                return Activite.Aucune;
            }
            return regime != default(UI2Motion.Regime) ? Activite.Respiration : Activite.Reflet;
        }

        public void PoserLActivite(bool travailSansMesureCourant)
        {
            travailSansMesure = travailSansMesureCourant && !Indeterminee && remplissage != null && remplissage.gameObject.activeSelf;
            Activite voulue = ActiviteVoulue(travailSansMesure, UI2Motion.RegimeClair, Application.isPlaying && !UI2Creation.HorlogeGelee);
            float boutCourant = remplissage != null ? remplissage.fillAmount : 0f;
            // Keeps the running activity when the wanted kind is already posed, or when Reflet is
            // wanted but Respiration stands in because the sweep has no room. This needs a live
            // sequence (unless the wanted kind is Aucune) and an unchanged fill end. Any fill
            // change rebuilds, because the sweep end depends on it.
            if ((voulue == ActivitePosee || (voulue == Activite.Reflet && ActivitePosee == Activite.Respiration && !CourseDuReflet(out _, out _))) && (voulue == Activite.Aucune || activite != null) && Mathf.Approximately(boutCourant, boutDeLActivite))
            {
                return;
            }
            ArreterLActivite();
            boutDeLActivite = boutCourant;
            ActivitePosee = voulue;
            if (voulue == Activite.Reflet)
            {
                LancerLeReflet();
            }
            else if (voulue == Activite.Respiration)
            {
                LancerLaRespiration();
            }
        }

        /// <summary>
        /// Shows one frozen instant of an activity. It kills the running sequence first and leaves
        /// boutDeLActivite at -1, so a later PoserLActivite rebuilds. It returns false when a
        /// needed part or the sweep room is missing.
        /// </summary>
        public bool PoserLaPhase(Activite forme, float phase)
        {
            ArreterLActivite();
            ActivitePosee = forme;
            float position = Mathf.Clamp01(phase);
            if (forme == Activite.Reflet)
            {
                if (!CourseDuReflet(out float depart, out float arrivee))
                {
                    return false;
                }
                reflet.gameObject.SetActive(true);
                reflet.anchoredPosition = new Vector2(Mathf.Lerp(depart, arrivee, Mathf.SmoothStep(0f, 1f, position)), 0f);
                GroupeDuReflet().alpha = OpaciteDuReflet(position);
                return true;
            }
            if (forme == Activite.Respiration)
            {
                CanvasGroup groupeDuRemplissage = GroupeDuRemplissage();
                if (groupeDuRemplissage == null)
                {
                    return false;
                }
                // Alpha eases along a half cosine from 1 at phase 0 to 0.55 at phase 1; phase 0.5
                // gives 0.775.
                groupeDuRemplissage.alpha = Mathf.Lerp(1f, 0.55f, 0.5f - 0.5f * Mathf.Cos(position * Mathf.PI));
                return true;
            }
            return true;
        }

        /// <summary>
        /// Trapezoid opacity: it rises to 0.6 over the first 30% of t, holds, then falls over the
        /// last 30%. For example, t = 0.15 gives 0.6 × 0.5 = 0.3.
        /// </summary>
        public static float OpaciteDuReflet(float t)
        {
            const float frange = 0.3f;
            float entrant = Mathf.Clamp01(t / frange);
            float sortant = Mathf.Clamp01((1f - t) / frange);
            return 0.6f * Mathf.Min(entrant, sortant);
        }

        /// <summary>
        /// The sweep runs from half the rail height to the fill tip minus half a visible comet
        /// minus the highlight width. It is usable only when the span is at least half the
        /// highlight width. Example: rail 400×16, fill 0.5, comet 20 and highlight 40 give 8 to
        /// 150, which is usable; fill 0.1 gives 8 to -10, which is not. The method also anchors the
        /// highlight at its left-middle point.
        /// </summary>
        private bool CourseDuReflet(out float depart, out float arrivee)
        {
            depart = arrivee = 0f;
            RectTransform rail = this.rail != null ? this.rail : transform as RectTransform;
            if (reflet == null || remplissage == null || rail == null)
            {
                return false;
            }
            float largeurDuRail = rail.rect.width;
            float hauteurDuRail = rail.rect.height;
            float largeurDuReflet = reflet.rect.width;
            float bouteDeBarre = largeurDuRail * Mathf.Clamp01(remplissage.fillAmount);
            float demiComete = comete != null && comete.gameObject.activeSelf ? comete.rect.width * 0.5f : 0f;
            reflet.anchorMin = reflet.anchorMax = new Vector2(0f, 0.5f);
            reflet.pivot = new Vector2(0f, 0.5f);
            depart = hauteurDuRail * 0.5f;
            arrivee = bouteDeBarre - demiComete - largeurDuReflet;
            return arrivee - depart >= largeurDuReflet * 0.5f;
        }

        /// <summary>
        /// Gets or adds the highlight's CanvasGroup once, with raycasts and interactivity off so
        /// the fade layer takes no pointer input.
        /// </summary>
        private CanvasGroup GroupeDuReflet()
        {
            if (groupeDuReflet == null && reflet != null)
            {
                groupeDuReflet = reflet.GetComponent<CanvasGroup>();
                if (groupeDuReflet == null)
                {
                    groupeDuReflet = reflet.gameObject.AddComponent<CanvasGroup>();
                }
                groupeDuReflet.blocksRaycasts = false;
                groupeDuReflet.interactable = false;
            }
            return groupeDuReflet;
        }

        private CanvasGroup GroupeDuRemplissage()
        {
            if (groupeDuRemplissage == null && remplissage != null)
            {
                groupeDuRemplissage = remplissage.GetComponent<CanvasGroup>();
                if (groupeDuRemplissage == null)
                {
                    groupeDuRemplissage = remplissage.gameObject.AddComponent<CanvasGroup>();
                }
                groupeDuRemplissage.blocksRaycasts = false;
                groupeDuRemplissage.interactable = false;
            }
            return groupeDuRemplissage;
        }

        private void LancerLeReflet()
        {
            // With no room for the sweep, breathing stands in, and the skip test in PoserLActivite
            // accepts that while Reflet is still wanted.
            if (!CourseDuReflet(out float depart, out float arrivee))
            {
                ActivitePosee = Activite.Respiration;
                LancerLaRespiration();
                return;
            }
            CanvasGroup velours = GroupeDuReflet();
            reflet.gameObject.SetActive(true);
            reflet.anchoredPosition = new Vector2(depart, 0f);
            velours.alpha = 0f;
            float duree = UI2Motion.DureeClaire(1.1f);
            float demiFrange = duree * 0.3f;
            // The fade in covers the first 30% of the move and the fade out the last 30%, matching
            // OpaciteDuReflet. A 1.3 s pause follows, and the sequence restarts forever on
            // unscaled time.
            activite = DOTween.Sequence()
                .Append(reflet.DOAnchorPosX(arrivee, duree).SetEase(Ease.InOutSine))
                .Insert(0f, velours.DOFade(0.6f, demiFrange).SetEase(Ease.OutSine))
                .Insert(duree - demiFrange, velours.DOFade(0f, demiFrange).SetEase(Ease.InSine))
                .AppendInterval(1.3f)
                .SetLoops(-1, LoopType.Restart)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
        }

        private void LancerLaRespiration()
        {
            CanvasGroup velours = GroupeDuRemplissage();
            if (velours == null)
            {
                return;
            }
            velours.alpha = 1f;
            // The Yoyo loop swings the fill alpha between 1 and 0.55 forever.
            activite = DOTween.Sequence()
                .Append(velours.DOFade(0.55f, UI2Motion.DureeClaire(1.6f)).SetEase(Ease.InOutSine))
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
        }

        /// <summary>
        /// Restores full fill alpha, hides the highlight and clears boutDeLActivite, so no
        /// half-faded frame stays on screen and the next request rebuilds.
        /// </summary>
        private void ArreterLActivite()
        {
            if (activite != null)
            {
                activite.Kill();
                activite = null;
            }
            ActivitePosee = Activite.Aucune;
            boutDeLActivite = -1f;
            if (groupeDuRemplissage != null)
            {
                groupeDuRemplissage.alpha = 1f;
            }
            if (reflet != null && reflet.gameObject.activeSelf)
            {
                reflet.gameObject.SetActive(false);
            }
        }

        public void Poser(float fraction)
        {
            // Any negative fraction means indeterminate, which also drops the ambient activity.
            Indeterminee = fraction < 0f;
            if (Indeterminee)
            {
                travailSansMesure = false;
                ArreterLActivite();
            }
            if (piste != null)
            {
                piste.enabled = true;
            }
            if (remplissage != null)
            {
                remplissage.gameObject.SetActive(!Indeterminee);
                if (!Indeterminee)
                {
                    UI2BarreLueur.PoserSur(remplissage, fraction);
                }
            }
            if (comete != null)
            {
                // The comet shows only strictly between 1% and 99.5%, so it disappears on an empty
                // or nearly full bar.
                bool cometeVisible = !Indeterminee && fraction > 0.01f && fraction < 0.995f;
                comete.gameObject.SetActive(cometeVisible);
                if (cometeVisible)
                {
                    PoserLaComete(fraction);
                }
            }
            if (navette == null)
            {
                return;
            }
            navette.gameObject.SetActive(Indeterminee);
            if (!Indeterminee)
            {
                Arreter();
                return;
            }
            Lancer();
        }

        private void PoserLaComete(float fraction)
        {
            RectTransform rail = this.rail != null ? this.rail : comete.parent as RectTransform;
            if (rail == null)
            {
                return;
            }
            comete.anchorMin = comete.anchorMax = new Vector2(0f, 0.5f);
            comete.pivot = new Vector2(0.5f, 0.5f);
            // The comet is centred on the fill tip; for example, 400 × 0.25 places it 100 from the
            // left.
            comete.anchoredPosition = new Vector2(rail.rect.width * Mathf.Clamp01(fraction), comete.anchoredPosition.y);
        }

        public void Eteindre()
        {
            Indeterminee = false;
            Arreter();
            travailSansMesure = false;
            ArreterLActivite();
            if (piste != null)
            {
                piste.enabled = false;
            }
            if (remplissage != null)
            {
                remplissage.gameObject.SetActive(false);
            }
            if (navette != null)
            {
                navette.gameObject.SetActive(false);
            }
            if (comete != null)
            {
                comete.gameObject.SetActive(false);
            }
        }

        private void Lancer()
        {
            Arreter();
            float largeurDuRail = rail != null && navette != null ? rail.rect.width : 0f;
            if (largeurDuRail <= 0f)
            {
                return;
            }
            // The shuttle is 34% of the rail wide but at least 32, and it travels the rest. A 300
            // rail gives width 102 and travel 198; a 60 rail gives 32 and 28.
            float largeurDeLaNavette = Mathf.Max(32f, largeurDuRail * 0.34f);
            navette.sizeDelta = new Vector2(largeurDeLaNavette, navette.sizeDelta.y);
            navette.anchorMin = navette.anchorMax = new Vector2(0f, 0.5f);
            navette.pivot = new Vector2(0f, 0.5f);
            float arriveeDroite = Mathf.Max(0f, largeurDuRail - largeurDeLaNavette);
            // This static pose, a third of the way along, stays when not playing, the clock is
            // frozen, movement is disallowed or there is no travel.
            navette.anchoredPosition = new Vector2(arriveeDroite * 0.33f, 0f);
            if (!Application.isPlaying || UI2Creation.HorlogeGelee || !UI2Motion.DeplacementAutorise || arriveeDroite <= 0f)
            {
                return;
            }
            navette.anchoredPosition = new Vector2(0f, 0f);
            // When animated, the shuttle starts at the left edge and takes 1.4 s for each leg, on
            // unscaled time.
            vaEtVient = navette.DOAnchorPosX(arriveeDroite, 1.4f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }

        private void Arreter()
        {
            if (vaEtVient != null)
            {
                vaEtVient.Kill();
                vaEtVient = null;
            }
        }

        private void OnEnable()
        {
            if (Indeterminee)
            {
                Lancer();
            }
            else if (travailSansMesure)
            {
                PoserLActivite(true);
            }
        }

        private void OnDisable()
        {
            Arreter();
            if (activite != null)
            {
                activite.Kill();
                activite = null;
            }
            ActivitePosee = Activite.Aucune;
            boutDeLActivite = -1f;
            if (groupeDuRemplissage != null)
            {
                groupeDuRemplissage.alpha = 1f;
            }
            if (groupeDuReflet != null)
            {
                // The highlight is made transparent rather than hidden. If the gauge resumes,
                // PoserLActivite rebuilds it.
                groupeDuReflet.alpha = 0f;
            }
        }

        private void OnDestroy()
        {
            Arreter();
            if (activite != null)
            {
                activite.Kill();
                activite = null;
            }
        }
    }
}
