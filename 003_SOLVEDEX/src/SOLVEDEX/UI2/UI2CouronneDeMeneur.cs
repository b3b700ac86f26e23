using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La couronne du meneur : une icône montrée ou cachée par son hôte, qui
    /// apparaît par un pop court (échelle 0 → 1,15 → 1) en régime complet, ou
    /// par un fondu de l'alpha en régime réduit. Source de
    /// <see cref="UI2Mouvement"/>, elle se suspend sous la cache de son hôte
    /// (<see cref="IUI2SuspenduParLaCache"/>).
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2CouronneDeMeneur : MonoBehaviour, UI2Mouvement.ISource, IUI2SuspenduParLaCache
    {
        /// <summary>L'image de la couronne, dont l'alpha suit le pop.</summary>
        public Graphic icone;

        [System.NonSerialized] private bool visible;
        [System.NonSerialized] private float debut = float.NaN;
        /// <summary>L'hôte auprès duquel la couronne est inscrite sous la
        /// cache ; nul entre deux inscriptions.</summary>
        [System.NonSerialized] private UI2MenuBase hoteDeCache;
        /// <summary>Vrai tant que l'hôte tient la couronne sous la cache.</summary>
        [System.NonSerialized] private bool sousLaCache;

        public bool Visible => visible;

        /// <summary>Montre ou cache la couronne. <paramref name="pop"/> : à
        /// l'apparition, elle joue son pop ; sans lui, un pop en cours est
        /// posé à son terme.</summary>
        public void Poser(bool voulue, bool pop)
        {
            // Same state: the only thing left to do is to finish a running pop when no pop was
            // asked for.
            if (voulue == visible
                && gameObject.activeSelf == voulue)
            {
                if (!pop && PopEnCours)
                {
                    debut = float.NaN;
                    PoserA(float.MaxValue, UI2Motion.RegimeClair);
                }
                return;
            }
            visible = voulue;
            if (gameObject.activeSelf != voulue) gameObject.SetActive(voulue);
            var regime = UI2Motion.RegimeClair;
            // A regime with zero duration shows the crown straight away at full size.
            if (voulue && pop && DureeDuPop(regime) > 0f)
            {
                debut = Horloge;
                PoserA(0f, regime);
            }
            else
            {
                debut = float.NaN;
                PoserA(float.MaxValue, regime);
            }
        }

        /// <summary>La durée du pop du régime : 0,22 s en complet, 0,12 s en
        /// réduit, nulle sinon.</summary>
        public static float DureeDuPop(UI2Motion.Regime regime)
        {
            switch (regime)
            {
                case UI2Motion.Regime.Complet: return 0.22f;
                case UI2Motion.Regime.Reduit: return 0.12f;
                default: return 0f;
            }
        }

        /// <summary>L'échelle du pop au temps t : en complet 0 → 1,15 par le
        /// rebond de <see cref="UI2SiegeDEscouade.OutBack"/>, puis un retour
        /// adouci par un cosinus jusqu'à 1 ; hors du régime complet, 1.</summary>
        public static float EchelleA(float t, UI2Motion.Regime regime)
        {
            const float d = 0.22f;
            if (regime != UI2Motion.Regime.Complet || t >= d) return 1f;
            if (t <= 0f) return 0f;
            // The rise takes 60 % of 0.22 s, which is 0.132 s. The remaining 0.088 s eases from
            // 1.15 down to 1.
            float moitie = d * 0.6f;
            if (t < moitie)
                return 1.15f * UI2SiegeDEscouade.OutBack(t / moitie, 1.15f);
            float p = (t - moitie) / (d - moitie);          // 0..1 sur la fin
            return Mathf.Lerp(1.15f, 1f, 0.5f - 0.5f * Mathf.Cos(Mathf.PI * p));
        }

        /// <summary>L'alpha du pop au temps t : en réduit un fondu linéaire
        /// de 0 à 1 sur sa durée ; sinon 1.</summary>
        public static float OpaciteA(float t, UI2Motion.Regime regime)
        {
            if (regime == UI2Motion.Regime.Reduit)
                return Mathf.Clamp01(t / 0.12f);
            return 1f;
        }

        /// <summary>L'horloge du pop : le temps du banc quand il pilote,
        /// l'horloge sans échelle sinon.</summary>
        private static float Horloge
            => UI2Mouvement.PiloteParLeBanc
                ? UI2Mouvement.TempsDuBanc : Time.unscaledTime;

        /// <summary>Pose l'échelle et l'alpha du pop au temps t ; le pop
        /// révolu est posé à son terme et oublié.</summary>
        private void PoserA(float t, UI2Motion.Regime regime)
        {
            // Past the duration, t is pinned to MaxValue so that EchelleA and OpaciteA return
            // their final values, and the pop is forgotten.
            if (t >= DureeDuPop(regime))
            {
                debut = float.NaN;
                t = float.MaxValue;
            }
            float s = EchelleA(t, regime);
            var taille = new Vector3(s, s, 1f);
            if ((transform.localScale - taille).sqrMagnitude > 1e-8f)
                transform.localScale = taille;
            if (icone != null)
            {
                var c = icone.color;
                float a = OpaciteA(t, regime);
                if (!Mathf.Approximately(c.a, a)) { c.a = a; icone.color = c; }
            }
        }

        public string Nom => "CouronneDeMeneur";
        public UI2Mouvement.Famille Famille => UI2Mouvement.Famille.Moment;
        public bool Vivante => isActiveAndEnabled && PopEnCours;
        public void Avancer(float pas)
        {
            // The bench clock is used here, the same one that set debut when the bench was
            // driving.
            if (PopEnCours) PoserA(UI2Mouvement.TempsDuBanc - debut,
                                   UI2Motion.RegimeClair);
        }
        public void Suspendre(bool suspendue)
        {
            // Suspension cuts the pop to its end rather than freezing it partway through.
            if (suspendue && PopEnCours)
            {
                debut = float.NaN;
                PoserA(float.MaxValue, UI2Motion.RegimeClair);
            }
        }

        private void OnEnable()
        {
            Allumer();
            // The host that registered the crown is kept so that OnDisable can unregister from
            // that same host.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }
            // The hidden state is cleared on disable, so a later enable starts with the crown
            // registered again.
            sousLaCache = false;
            Eteindre();
        }

        /// <summary>S'inscrit comme source de <see cref="UI2Mouvement"/>.</summary>
        private void Allumer()
        {
            UI2Mouvement.Inscrire(this);
        }

        private void Eteindre()
        {
            UI2Mouvement.Retirer(this);
            // Leaving mid-pop sets the final scale and alpha so the crown is never left half
            // scaled.
            if (PopEnCours)
            {
                debut = float.NaN;
                PoserA(float.MaxValue, UI2Motion.RegimeClair);
            }
        }

        /// <summary>Le pop en cours : son instant de départ est connu, NaN au
        /// repos.</summary>
        public bool PopEnCours => !float.IsNaN(debut);

        public bool SousLaCache => sousLaCache;

        /// <summary>Se retire de <see cref="UI2Mouvement"/> et pose le pop à son
        /// terme. Idempotent ; inverse : <see cref="ReprendreApresLaCache"/>.</summary>
        public void SuspendreSousLaCache()
        {
            if (sousLaCache) return;
            sousLaCache = true;
            Eteindre();
        }

        /// <summary>Sortie de la cache : se réinscrit si le composant est
        /// actif.</summary>
        public void ReprendreApresLaCache()
        {
            if (!sousLaCache) return;
            sousLaCache = false;
            // An inactive crown stays unregistered, and its OnEnable will register it later.
            if (isActiveAndEnabled) Allumer();
        }

        private void Update()
        {
            // Hors banc, le pop avance sur l'horloge sans échelle.
            if (!Application.isPlaying || UI2Mouvement.PiloteParLeBanc
                || !PopEnCours || sousLaCache) return;
            PoserA(Time.unscaledTime - debut, UI2Motion.RegimeClair);
        }
    }
}
