/*
 * Plays the intro on a set of UI elements. Jouer reads the motion regime and resets the clock, and
 * Update advances it by unscaled frame time through Avancer. Each step samples UI2IntroDoubleTake
 * at the elapsed time and writes the resulting Pose through Appliquer. When the elapsed time
 * reaches DureeJusquAuRepos, playback stops on PoseFinale and a summary is logged. Appliquer
 * caches the words' rest positions and the CanvasRenderers on its first call, so the rig must be
 * in its rest layout then; Cabler clears that cache for a new set of elements.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public sealed class UI2IntroDoubleTakeVue : MonoBehaviour
    {
        [SerializeField] private RectTransform paupiereHaute;

        [SerializeField] private RectTransform paupiereBasse;

        [SerializeField] private RectTransform pupille;

        [SerializeField] private TMP_Text motDouble;

        [SerializeField] private TMP_Text motTake;

        [SerializeField] private TMP_Text studio;

        /// <summary>
        /// Rest positions read by LireLesRepos. The rise offsets are added to them, so they are the
        /// baseline that every frame returns to.
        /// </summary>
        private Vector2 reposDouble;
        private Vector2 reposTake;
        private bool reposLus;
        private CanvasRenderer renduHaute;
        private CanvasRenderer renduBasse;
        private CanvasRenderer renduPupille;
        private CanvasRenderer renduDouble;
        private CanvasRenderer renduTake;
        private CanvasRenderer renduStudio;
        /// <summary>
        /// Starts as NaN so the first Appliquer always writes the spacing: the distance to NaN is
        /// never below the threshold.
        /// </summary>
        private float interlettrageEcrit = float.NaN;
        private float ecoule;
        private bool enLecture;
        /// <summary>
        /// Set only by Jouer. Together with enLecture it tells a finished play apart from the
        /// untouched initial state.
        /// </summary>
        private bool joue;
        private UI2Motion.Regime regime;

        /// <summary>
        /// Frame count of the current play, reported in the rest log alongside the worst step;
        /// Jouer resets both.
        /// </summary>
        private int images;

        /// <summary>
        /// Upper bound on one step, 0.05 s. A 0.3 s hitch advances the animation by only 0.05 s, so
        /// the animation slows rather than skipping part of the choreography.
        /// </summary>
        public const float PasMaximal = 1f / 20f;
        private float pireImage;

        public float Ecoule
        {
            get { return ecoule; }
        }

        public bool EnLecture
        {
            get { return enLecture; }
        }

        /// <summary>
        /// True only after Jouer, once playback has ended; with the Desactive regime that is at
        /// once.
        /// </summary>
        public bool AuRepos
        {
            get { return joue && !enLecture; }
        }

        public UI2Motion.Regime Regime
        {
            get { return regime; }
        }

        public int Images
        {
            get { return images; }
        }

        public float PireImage
        {
            get { return pireImage; }
        }

        public RectTransform PaupiereHaute
        {
            get { return paupiereHaute; }
        }

        public RectTransform PaupiereBasse
        {
            get { return paupiereBasse; }
        }

        public RectTransform Pupille
        {
            get { return pupille; }
        }

        public TMP_Text MotDouble
        {
            get { return motDouble; }
        }

        public TMP_Text MotTake
        {
            get { return motTake; }
        }

        public TMP_Text Studio
        {
            get { return studio; }
        }

        public void Cabler(RectTransform haute, RectTransform basse, RectTransform laPupille,
            TMP_Text leDouble, TMP_Text leTake, TMP_Text leStudio)
        {
            paupiereHaute = haute;
            paupiereBasse = basse;
            pupille = laPupille;
            motDouble = leDouble;
            motTake = leTake;
            studio = leStudio;
            reposLus = false;
        }

        /// <summary>
        /// Shows the t = 0 pose without starting playback. AuRepos stays false until Jouer.
        /// </summary>
        public void PoserLEtatInitial()
        {
            regime = LireLeRegime();
            ecoule = 0f;
            enLecture = false;
            joue = false;
            Appliquer(UI2IntroDoubleTake.Echantillonner(0f, regime));
        }

        public void Jouer()
        {
            regime = LireLeRegime();
            ecoule = 0f;
            images = 0;
            pireImage = 0f;
            joue = true;
            // Desactive skips playback entirely and lands on the final pose at once.
            enLecture = regime != UI2Motion.Regime.Desactive;
            Appliquer(enLecture ? UI2IntroDoubleTake.Echantillonner(0f, regime) : UI2IntroDoubleTake.PoseFinale());
            Debug.Log("[BBBUI2] " + UI2IntroDoubleTake.Tag + " etat=depart regime=" + regime
                + " repos=" + UI2IntroDoubleTake.DureeJusquAuRepos.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Applies the pose for any time and regime without touching the playback state.
        /// </summary>
        public void AppliquerA(float t, UI2Motion.Regime leRegime)
        {
            Appliquer(UI2IntroDoubleTake.Echantillonner(t, leRegime));
        }

        private void Update()
        {
            Avancer(Time.unscaledDeltaTime);
        }

        public void Avancer(float pas)
        {
            if (!enLecture)
            {
                return;
            }

            // A NaN or negative step still counts as a frame but moves nothing.
            if (float.IsNaN(pas) || pas < 0f)
            {
                pas = 0f;
            }

            images++;
            // The first step after Jouer is left out of the worst-frame figure.
            if (images > 1)
            {
                pireImage = Mathf.Max(pireImage, pas);
            }

            ecoule += Mathf.Min(pas, PasMaximal);

            // Clamped so Ecoule reports exactly the rest time, and the final pose is written
            // instead of one last sample.
            if (ecoule >= UI2IntroDoubleTake.DureeJusquAuRepos)
            {
                ecoule = UI2IntroDoubleTake.DureeJusquAuRepos;
                enLecture = false;
                Appliquer(UI2IntroDoubleTake.PoseFinale());
                Debug.Log("[BBBUI2] " + UI2IntroDoubleTake.Tag + " etat=repos images=" + images
                    + " pireImageMs=" + (pireImage * 1000f).ToString("F1", CultureInfo.InvariantCulture)
                    + " regime=" + regime);
                return;
            }

            Appliquer(UI2IntroDoubleTake.Echantillonner(ecoule, regime));
        }

        public void Appliquer(UI2IntroDoubleTake.Pose p)
        {
            LireLesRepos();

            // The lower eyelid gets the opposite offset, so the two slide in mirror image as Prise
            // goes to 1.
            float translation = UI2IntroDoubleTake.TranslationDeLaPaupiereHaute(p.Prise);
            PoserLaPaupiere(paupiereHaute, renduHaute, translation, p.PaupieresLargeur, p.PaupiereHauteOuverture, p.PaupieresAlpha);
            PoserLaPaupiere(paupiereBasse, renduBasse, -translation, p.PaupieresLargeur, p.PaupiereBasseOuverture, p.PaupieresAlpha);

            if (pupille != null)
            {
                pupille.localScale = new Vector3(p.PupilleEchelle, p.PupilleEchelle, 1f);
                Alpha(renduPupille, p.PupilleAlpha);
            }

            if (motDouble != null)
            {
                // Montee is scaled by the name's cap height, so −0.4 starts the word 24.48 px
                // below its rest position.
                motDouble.rectTransform.anchoredPosition = reposDouble
                    + new Vector2(0f, p.DoubleMontee * UI2IntroDoubleTake.CapitaleDuNom);
                Alpha(renduDouble, p.DoubleAlpha);
            }

            if (motTake != null)
            {
                motTake.rectTransform.anchoredPosition = reposTake
                    + new Vector2(0f, p.TakeMontee * UI2IntroDoubleTake.CapitaleDuNom);
                Alpha(renduTake, p.TakeAlpha);
            }

            if (studio != null)
            {
                // The spacing is written only when it differs from the last written value by
                // 0.0001 or more.
                if (!(Mathf.Abs(p.StudioInterlettrage - interlettrageEcrit) < 0.0001f))
                {
                    studio.characterSpacing = p.StudioInterlettrage;
                    interlettrageEcrit = p.StudioInterlettrage;
                }
                Alpha(renduStudio, p.StudioAlpha);
            }
        }

        private static void PoserLaPaupiere(RectTransform paupiere, CanvasRenderer rendu,
            float translation, float largeur, float ouverture, float alpha)
        {
            if (paupiere == null)
            {
                return;
            }
            paupiere.anchoredPosition = new Vector2(translation, 0f);
            paupiere.localScale = new Vector3(largeur, ouverture, 1f);
            Alpha(rendu, alpha);
        }

        private static void Alpha(CanvasRenderer rendu, float alpha)
        {
            if (rendu != null)
            {
                rendu.SetAlpha(Mathf.Clamp01(alpha));
            }
        }

        private static CanvasRenderer RenduDe(Component porteur)
        {
            return porteur != null ? porteur.GetComponent<CanvasRenderer>() : null;
        }

        private void LireLesRepos()
        {
            if (reposLus)
            {
                return;
            }
            reposLus = true;
            reposDouble = motDouble != null ? motDouble.rectTransform.anchoredPosition : Vector2.zero;
            reposTake = motTake != null ? motTake.rectTransform.anchoredPosition : Vector2.zero;
            renduHaute = RenduDe(paupiereHaute);
            renduBasse = RenduDe(paupiereBasse);
            renduPupille = RenduDe(pupille);
            renduDouble = RenduDe(motDouble);
            renduTake = RenduDe(motTake);
            renduStudio = RenduDe(studio);
        }

        /// <summary>
        /// If reading UI2Motion.RegimeClair throws, this falls back to the full regime and logs the
        /// exception type.
        /// </summary>
        private static UI2Motion.Regime LireLeRegime()
        {
            try
            {
                return UI2Motion.RegimeClair;
            }
            catch (Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] " + UI2IntroDoubleTake.Tag + " regime=illisible repli=Complet cause=" + erreur.GetType().Name);
                return UI2Motion.Regime.Complet;
            }
        }
    }
}
