using DG.Tweening;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Fait respirer un libelle qui attend la reponse du serveur : sa phrase d'attente « … ».
    /// Tweener UNIQUE depose sur le texte lui-meme (un seul alpha s'y lit a la fois) ; il apparait et
    /// disparait avec lui, et ne respire pas quand le regime d'animation (UI2Motion) est desactive.
    /// Battement de 1,6 s entre 55 % et 100 % d'alpha.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PulsationDAttente : MonoBehaviour, IUI2SuspenduParLaCache
    {
        /// <summary>Alpha bas du battement, en fraction.</summary>
        public const float AlphaBas = 0.55f;

        /// <summary>Alpha haut du battement, en fraction.</summary>
        public const float AlphaHaut = 1f;

        /// <summary>Duree en secondes d'une demi-courbe.</summary>
        public const float Duree = 1.6f;

        private Tweener battement;
        private TMP_Text cible;
        private UI2MenuBase hoteDeCache;
        private bool suspendue;

        /// <summary>Applique le battement si le libelle montre la phrase d'attente, sinon le coupe.</summary>
        public static void Appliquer(TMP_Text texte)
        {
            Appliquer(texte, texte != null && EstUneAttente(texte.text));
        }

        /// <summary>Applique ou coupe le battement sur ce libelle.</summary>
        public static void Appliquer(TMP_Text texte, bool attente)
        {
            if (texte == null)
            {
                return;
            }
            UI2PulsationDAttente existant = texte.GetComponent<UI2PulsationDAttente>();
            if (!attente)
            {
                // Stopping keeps the component on the label so a later wait reuses it.
                if (existant != null)
                {
                    existant.Arreter();
                }
                return;
            }
            if (existant == null)
            {
                existant = texte.gameObject.AddComponent<UI2PulsationDAttente>();
            }
            existant.Demarrer(texte);
        }

        /// <summary>Vrai si la phrase est celle d'une valeur en cours d'interrogation (« … »).</summary>
        public static bool EstUneAttente(string valeur)
        {
            return string.Equals(valeur, "…", System.StringComparison.Ordinal);
        }

        private void Demarrer(TMP_Text texte)
        {
            // Restarting on the same text would reset the phase, so an already running pulse is
            // kept.
            if (battement != null && cible == texte)
            {
                return;
            }
            Arreter();
            cible = texte;
            // Pose d'abord la pleine valeur : c'est l'etat visible quand rien ne respire.
            cible.alpha = 1f;
            if (!Application.isPlaying || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                return;
            }
            // Tweens from the current alpha to 0.55 over 1.6 s then yoyos back forever, a full
            // cycle of 3.2 s between 55 % and 100 %.
            battement = DOTween.To(
                    () => cible != null ? cible.alpha : 1f,
                    (float valeur) =>
                    {
                        if (cible != null)
                        {
                            cible.alpha = valeur;
                        }
                    },
                    AlphaBas,
                    Duree)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
            // A pulse started while hidden by the cache starts paused and resumes in
            // ReprendreApresLaCache.
            if (suspendue)
            {
                battement.Pause();
            }
        }

        /// <summary>Coupe le battement et rend la pleine valeur.</summary>
        public void Arreter()
        {
            if (battement != null)
            {
                // Killed without completing so alpha is not snapped to the low end; it is then
                // reset to full below.
                battement.Kill(false);
                battement = null;
            }
            if (cible != null)
            {
                cible.alpha = 1f;
            }
            cible = null;
        }

        private void OnEnable()
        {
            // Registers with the hosting menu so the menu's cache can pause and resume this pulse.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }
            // Resets the suspended flag so a re-enabled label is not left paused by a cache it has
            // left.
            suspendue = false;
            Arreter();
        }

        public bool Respire
        {
            get { return battement != null && battement.IsActive() && battement.IsPlaying(); }
        }

        public void SuspendreSousLaCache()
        {
            if (suspendue)
            {
                return;
            }
            suspendue = true;
            if (battement != null)
            {
                battement.Pause();
            }
        }

        public void ReprendreApresLaCache()
        {
            if (!suspendue)
            {
                return;
            }
            suspendue = false;
            // Does not resume on a disabled object; the tween is killed on disable anyway.
            if (battement != null && isActiveAndEnabled)
            {
                battement.Play();
            }
        }

        private void OnDestroy()
        {
            Arreter();
        }
    }
}
