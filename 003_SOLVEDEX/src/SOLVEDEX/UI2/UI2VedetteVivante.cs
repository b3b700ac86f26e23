using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Au repos, le bouton vedette respire (échelle jusqu'à 1,02, cycle 2,4 s) et un
    // reflet passe de temps en temps. Tout cède au survol, à la sélection, à
    // l'enfoncement, à un bouton inactif et à la cache.
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2VedetteVivante : MonoBehaviour, UI2Mouvement.ISource, IUI2SuspenduParLaCache
    {
        public int Reflets { get; private set; }

        public RectTransform souffle;
        public UI2Surface brillance;
        public UI2ButtonStyle bouton;
        // La graine fixe la période et la phase du reflet.
        public string graine = "ecrin.jouer";

        public string Nom => "VedetteDeLEcrin";
        public UI2Mouvement.Famille Famille => UI2Mouvement.Famille.Repos;

        [NonSerialized] public bool autorisee;
        [NonSerialized] private float temps;
        [NonSerialized] private float amplitude;
        // Phase du reflet en cours, -1 quand aucun reflet ne court.
        [NonSerialized] private float phaseDuReflet = -1f;
        [NonSerialized] private bool suspendue;
        [NonSerialized] private bool vivante;
        [NonSerialized] private Button selectable;
        // Couverte par la cache, la vedette se tait et sort de la pile.
        [NonSerialized] private UI2MenuBase hoteDeCache;
        [NonSerialized] private bool sousLaCache;

        public bool Vivante => vivante;

        public bool SousLaCache => sousLaCache;

        public void SuspendreSousLaCache()
        {
            if (sousLaCache) return;
            sousLaCache = true;
            // Turning off resets the scale to 1 and withdraws from both schedules, so nothing
            // stays half-breathing under the cover.
            Eteindre();
        }

        public void ReprendreApresLaCache()
        {
            if (!sousLaCache) return;
            sousLaCache = false;
            // Only a component that is active again restarts; a disabled one waits for OnEnable.
            if (isActiveAndEnabled) Allumer();
        }

        // L'échelle courante du souffle, 1 sans souffle.
        public float EchelleCourante =>
            souffle != null ? souffle.localScale.x : 1f;

        private void OnEnable()
        {
            Allumer();
            // Turning on comes before registering with the cover, so a host that suspends at once
            // finds it running.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }
            // Clears the cover flag so a later OnEnable is not blocked by a stale state.
            sousLaCache = false;
            Eteindre();
        }

        private void Allumer()
        {
            temps = 0f;
            amplitude = 0f;
            phaseDuReflet = -1f;
            selectable = bouton != null ? bouton.GetComponent<Button>() : null;
            UI2Mouvement.Inscrire(this);
            // La période et la phase du reflet dépendent de la graine.
            UI2Mouvement.Reflets.Inscrire(this, PeriodeDuReflet, PhaseDuReflet, LancerLeReflet);
            TenirLaBrillanceEteinte();
        }

        private void Eteindre()
        {
            UI2Mouvement.Retirer(this);
            UI2Mouvement.Reflets.Retirer(this);
            amplitude = 0f;
            phaseDuReflet = -1f;
            vivante = false;
            PoserLEchelle(1f);
        }

        private void Update()
        {
            // Quand le banc pilote, il appelle Avancer lui-même, jamais ici.
            if (!Application.isPlaying || UI2Mouvement.PiloteParLeBanc || sousLaCache) return;
            Avancer(UI2Mouvement.PasDeTemps);
        }

        public void Suspendre(bool suspendre) => suspendue = suspendre;

        public void Avancer(float pas)
        {
            // A paused source keeps its scale and shine frozen exactly where they were.
            if (suspendue || pas <= 0f) return;

            bool peutVivre = PeutVivre();

            // L'amplitude monte ou retombe en 0,1 s.
            float pasSouffle = pas / 0.1f;
            // Moves by pas/0.1 per step, so one full rise or fall from 0 to 1 takes 0.1 s of
            // accumulated steps.
            amplitude = Mathf.MoveTowards(amplitude, peutVivre ? 1f : 0f, pasSouffle);
            // Counts as alive while the breath is fading out or a shine is still running.
            vivante = amplitude > 0f || phaseDuReflet >= 0f;

            if (amplitude > 0f)
            {
                temps += pas;
                float periode = Mathf.Max(2.4f, 0.01f);
                // Cosine ramp from 0 to 1 and back each period; with full amplitude the scale
                // peaks at 1.02 halfway through, at 1.2 s.
                float rampe = 0.5f - 0.5f * Mathf.Cos(temps * 2f * Mathf.PI / periode);
                PoserLEchelle(1f + (1.02f - 1f) * amplitude * rampe);
            }
            else
            {
                // Resetting time makes the next breath start from scale 1 instead of mid-cycle.
                temps = 0f;
                PoserLEchelle(1f);
            }

            // Le reflet court sa propre phase 0..1 puis s'éteint.
            if (phaseDuReflet >= 0f)
            {
                float dureeReflet = Mathf.Max(0.6f, 0.01f);
                // With a 0.6 s duration, a 60 fps step adds about 0.028, so a shine lasts about 36
                // frames.
                phaseDuReflet += pas / dureeReflet;
                // Losing rest cuts a running shine at once instead of letting it finish.
                if (phaseDuReflet >= 1f || !peutVivre)
                {
                    phaseDuReflet = -1f;
                    TenirLaBrillanceEteinte();
                }
                else if (brillance != null)
                {
                    // Une phase strictement positive.
                    brillance.PoserLaBrillance(Mathf.Max(0.0001f, phaseDuReflet));
                }
            }
            else
            {
                TenirLaBrillanceEteinte();
            }
        }

        // Le reflet démarre quand la fiche l'appelle ; un reflet en cours n'est pas coupé.
        private void LancerLeReflet()
        {
            // Runs no new shine while the button is not at rest or one is already running.
            if (!PeutVivre() || phaseDuReflet >= 0f) return;
            phaseDuReflet = 0f;
            Reflets++;
        }

        // Au repos complet seulement.
        private bool PeutVivre()
        {
            if (!autorisee || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return false;
            if (selectable != null &&
                (!selectable.interactable || !selectable.isActiveAndEnabled)) return false;
            // Ni survolé, ni sélectionné, ni enfoncé.
            return bouton == null || (!bouton.IsHovered && !bouton.IsSelected && !bouton.EstEnfonce);
        }

        // Hors reflet, la brillance reste posée à 1.
        private void TenirLaBrillanceEteinte()
        {
            if (brillance != null) brillance.PoserLaBrillance(1f);
        }

        private void PoserLEchelle(float e)
        {
            if (souffle == null) return;
            // Skips writes within 1e-5 so an idle button doesn't dirty the layout every frame.
            if (Mathf.Abs(souffle.localScale.x - e) <= 1e-5f) return;
            souffle.localScale = new Vector3(e, e, 1f);
        }

        // FNV-1a : période et phase sont tirées de la graine.
        public static float Tirage(string cle, int sel)
        {
            unchecked
            {
                uint h = 2166136261;
                // The salt separates the draws, so period and phase from one seed are independent.
                string donnee = (cle ?? string.Empty) + "#" + sel;
                for (int i = 0; i < donnee.Length; i++)
                {
                    h ^= donnee[i];
                    h *= 16777619;
                }
                // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
                return (h & 0xFFFFFFu) / (float)0x1000000u;
            }
        }

        public float PeriodeDuReflet
        {
            get
            {
                float tirage = Tirage(graine, 0);
                float dispersion = 0.15f;
                // A 6 s base spread by ±15%, so the period falls between 5.1 s and 6.9 s.
                return 6f * (1f + dispersion * (2f * tirage - 1f));
            }
        }

        public float PhaseDuReflet
        {
            get
            {
                // Le premier passage tombe entre 1,5 s et la période.
                return Mathf.Lerp(1.5f, PeriodeDuReflet, Tirage(graine, 1));
            }
        }
    }
}
