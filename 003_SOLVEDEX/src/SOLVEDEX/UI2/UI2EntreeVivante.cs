/*
 * Animates one button's hover and focus lift from a single progress value between 0 and 1. That
 * value sets the lift scale and the pill's fade, cross-fades the glass and filled bubbles, and
 * drives the surface state. Designer tweens toward a new state with DOTween, Echantillonner poses
 * the value reached at a given moment without a tween, and RemettreAuRepos snaps back to rest. On
 * enable the component registers with a cache host; it returns to rest when disabled or suspended.
 */
using System;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Mouvement d'entrée des touches : le levier grandit au survol et au
    /// focus, la pilule et les bulles se croisent en fondu.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2EntreeVivante : MonoBehaviour, IUI2SuspenduParLaCache
    {
        public enum Etat { Repos, Survol, Focus }

        public UI2ButtonStyle bouton;
        public RectTransform levee;
        public CanvasGroup pilule;
        public CanvasGroup bulleDeVerre;
        public CanvasGroup bullePleine;
        public UI2Surface surfaceDEtat;
        [NonSerialized]
        private Etat etat;
        [NonSerialized]
        private float progression;
        [NonSerialized]
        private Tween transition;
        [NonSerialized]
        private UI2MenuBase hoteDeCache;
        /// <summary>
        /// A return to rest leaves this unchanged, so the shrink starts from the last hover or
        /// focus scale.
        /// </summary>
        [NonSerialized]
        private float echelleVisee = 1f;

        /// <summary>État actuel, principalement pour les tests déterministes.</summary>
        public Etat EtatCourant
        {
            get { return etat; }
        }

        public float Progression
        {
            get { return progression; }
        }

        /// <summary>
        /// Anime seulement les changements d'etat.
        /// </summary>
        public void Designer(Etat voulu)
        {
            // Asking for the current state does nothing, and any running tween continues.
            if (voulu == etat)
            {
                return;
            }
            Etat depuis = etat;
            etat = voulu;
            if (voulu != Etat.Repos)
            {
                // Focus lifts to 1.04, hover to 1.03.
                echelleVisee = voulu == Etat.Focus ? 1.04f : 1.03f;
            }
            float cible = voulu == Etat.Repos ? 0f : 1f;

            float duree = UI2Motion.DureeClaire(DureeDe(depuis, voulu));
            // The previous tween is killed first, so two tweens never drive the progress at once.
            transition = UI2Motion.TuerLeTween(transition);
            Ease courbe = CourbeDe(voulu);
            // Snaps when animation is off or the target is already reached.
            if (UI2Motion.PoserSansAnimer(duree) || Mathf.Approximately(progression, cible))
            {
                Poser(cible);
                return;
            }
            // The tween starts from the current progress, so a reversal partway through continues
            // smoothly.
            transition = UI2Mouvement.Preparer(
                DOTween.To(() => progression, Poser, cible, duree).SetEase(courbe), this.gameObject);
        }

        public void RemettreAuRepos()
        {
            transition = UI2Motion.TuerLeTween(transition);
            etat = Etat.Repos;
            Poser(0f);
        }

        /// <summary>
        /// Rest to focus 0.16 s, rest to hover 0.10 s, focus to rest 0.10 s, hover to rest 0.08 s,
        /// and 0.10 s between hover and focus.
        /// </summary>
        public static float DureeDe(Etat depuis, Etat vers)
            => vers == Etat.Repos ? (depuis == Etat.Focus ? 0.10f : 0.08f)
                : depuis == Etat.Repos ? (vers == Etat.Focus ? 0.16f : 0.10f) : 0.10f;

        public static Ease CourbeDe(Etat vers)
        {
            return vers != Etat.Repos ? Ease.OutQuart : Ease.InQuad;
        }

        /// <summary>
        /// Pose l'état atteint après <paramref name="temps"/> secondes d'une
        /// transition, sans tween, et rend la progression obtenue.
        /// </summary>
        public float Echantillonner(Etat depuis, Etat vers, float temps)
        {
            transition = UI2Motion.TuerLeTween(transition);
            // Going to rest takes the scale from the state being left.
            if (vers != Etat.Repos)
            {
                echelleVisee = vers == Etat.Focus ? 1.04f : 1.03f;
            }
            else if (depuis != Etat.Repos)
            {
                echelleVisee = depuis == Etat.Focus ? 1.04f : 1.03f;
            }
            float origine = depuis == Etat.Repos ? 0f : 1f;
            float cible = vers == Etat.Repos ? 0f : 1f;
            float duree = UI2Motion.DureeClaire(DureeDe(depuis, vers));
            // A zero or negative duration jumps straight to the end.
            float t = duree <= 0f ? 1f : Mathf.Clamp01(temps / duree);
            float ecoule = duree <= 0f
                ? 1f
                : EaseManager.Evaluate(CourbeDe(vers), null, t * duree, duree,
                    DOTween.defaultEaseOvershootOrAmplitude, DOTween.defaultEasePeriod);
            etat = vers;
            Poser(Mathf.LerpUnclamped(origine, cible, ecoule));
            return progression;
        }

        /// <summary>
        /// Progress is clamped first. At 0.5 with a 1.04 target the lift is 1.02, and the glass
        /// bubble fades as the filled one appears. Any progress above 0 marks the surface as
        /// hovered.
        /// </summary>
        public void Poser(float p)
        {
            progression = Mathf.Clamp01(p);
            if (levee != null)
            {
                float echelle = Mathf.Lerp(1f, UI2Motion.EchelleClaire(echelleVisee), progression);
                levee.localScale = new Vector3(echelle, echelle, 1f);
            }
            if (pilule != null)
            {
                pilule.alpha = progression;
            }
            if (bulleDeVerre != null)
            {
                bulleDeVerre.alpha = 1f - progression;
            }
            if (bullePleine != null)
            {
                bullePleine.alpha = progression;
            }
            if (surfaceDEtat != null)
            {
                surfaceDEtat.PoserLEtat(progression > 0f ? UI2Relief.Etat.Survol : UI2Relief.Etat.Normal);
                surfaceDEtat.PoserLaForceDeLEtat(progression);
            }
        }

        private void OnEnable()
        {
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        /// <summary>
        /// The host registration is dropped before the reset, so a later enable registers again
        /// cleanly.
        /// </summary>
        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }
            RemettreAuRepos();
        }

        public void SuspendreSousLaCache()
        {
            RemettreAuRepos();
        }

        /// <summary>
        /// Nothing is restored; the element stays at rest until the next Designer call.
        /// </summary>
        public void ReprendreApresLaCache()
        {
        }
    }
}
