using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Signature dʼentrée des écrans de Menu2 : glissement vertical doux de 12 px
    /// couplé à une montée d'échelle depuis 0,98, en un seul mouvement.
    ///
    /// On glisse le contenu (UI2MenuBase.Wrapper) et non le mur.
    ///
    /// Le glissement démarre en différé d'une image : la position nominale
    /// est capturée une fois la mise en place de l'écran terminée.
    ///
    /// Il joue à chaque OnEnable. En sortie, c'est le composant de l'écran
    /// sortant qui joue le mouvement inverse ; OnDisable tue le glissement en
    /// cours et pose l'état final.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2TransitionDEcran : MonoBehaviour
    {
        public const string Tag = "UI2_TRANSITION_ECRAN";
        public int EntreesJouees { get; private set; }
        public bool EnVol { get { return sequence != null && sequence.IsActive() && sequence.IsPlaying(); } }

        public static UI2TransitionDEcran Poser(UI2MenuBase ecran)
        {
            if (ecran == null) return null;
            var signature = ecran.GetComponent<UI2TransitionDEcran>();
            // Reuses the existing component; the attribute forbids a second one.
            if (signature == null) signature = ecran.gameObject.AddComponent<UI2TransitionDEcran>();
            signature.ecran = ecran;
            // La cascade et le groupe d'entrée de l'écran sont posés dans le même geste.
            UI2Cascade.PoserSur(ecran);
            UI2Transitions.PoserLeGroupeDEntree(ecran);
            return signature;
        }
        public bool SAbstient
        {
            get
            {
                if (ecran == null) return true;
                if (ecran.EstUnOverlayDeJeu || UI2Transitions.EstUneModale(ecran)) return true;
                // Un écran qui porte un voile modal, même inactif, a sa propre transition.
                return GetComponentInChildren<UI2VoileModal>(true) != null;
            }
        }
        private UI2MenuBase ecran;
        private RectTransform contenu;
        private Sequence sequence;
        private Coroutine demarrage;
        private bool enSortie;
        private float yNominal;
        private bool yCapture;
        private bool echelleJouee;

        public string DecrireEtat()
        {
            var c = contenu != null ? contenu : (ecran != null ? ecran.Wrapper : null);
            return "transitionEcran=" + (ecran != null ? ecran.ScreenName : "-")
                + " decalageY=" + (c != null && yCapture ? (c.anchoredPosition.y - yNominal).ToString("F1") : "-")
                + " echelle=" + (c != null ? c.localScale.x.ToString("F4") : "-")
                + " enVol=" + (EnVol ? 1 : 0)
                + " sortie=" + (enSortie ? 1 : 0)
                + " abstient=" + (SAbstient ? 1 : 0)
                + " regimeClair=" + UI2Motion.RegimeClair
                + " entrees=" + EntreesJouees;
        }

        private void OnEnable()
        {
            // A component added by the editor rather than Poser finds its screen here.
            if (ecran == null) ecran = GetComponent<UI2MenuBase>();
            enSortie = false;
            // The scale flag is reset because a new entry decides afresh whether it scales.
            echelleJouee = false;

            if (!UI2Mouvement.Anime) return;
            float duree = UI2Motion.DureeClaire(0.22f);
            // No tween is built when the motion settings ask for an instant result.
            if (UI2Motion.PoserSansAnimer(duree)) return;
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return;
            demarrage = UI2Mouvement.Lancer(this, DemarrerALaFrameSuivante(duree));
        }

        private System.Collections.IEnumerator DemarrerALaFrameSuivante(float duree)
        {
            yield return null;
            // Cleared first so OnDisable and JouerLaSortie do not stop a coroutine that has
            // already finished.
            demarrage = null;

            // The screen may have started leaving during the frame waited for.
            if (enSortie || SAbstient) yield break;
            contenu = ecran.Wrapper;
            if (contenu == null) yield break;

            yNominal = contenu.anchoredPosition.y;
            yCapture = true;
            sequence = UI2Motion.Tuer(sequence);
            var s = UI2Motion.Sequence(gameObject);

            float dy = UI2Motion.DeplacementClair(12f);
            if (dy != 0f)
            {
                // With yNominal = 0 and dy = 12, the content starts at y = -12 and rises to 0.
                contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x, yNominal - dy);
                s.Insert(0f, contenu.DOAnchorPosY(yNominal, duree).SetEase(Ease.OutQuart));
            }

            // On ne joue l'échelle que depuis une échelle neutre,
            // jamais en écrasant une échelle déjà différente de 1.
            float echelleDepart = UI2Motion.EchelleClaire(0.98f);
            if (echelleDepart != 1f && Mathf.Abs(contenu.localScale.x - 1f) < 0.0001f)
            {
                contenu.localScale = new Vector3(echelleDepart, echelleDepart, 1f);
                s.Insert(0f, contenu.DOScale(1f, duree).SetEase(Ease.OutQuart));
                echelleJouee = true;
            }

            // L'entrée attend le retard d'entrée en cours avant de démarrer.
            float retard = UI2Transitions.RetardDEntreeEnCours();
            if (retard > 0f) s.PrependInterval(retard);
            // On completion the exact targets are set, removing any float drift from the tween.
            s.OnComplete(PoserLEtatFinal);
            sequence = s;
            EntreesJouees++;
        }

        private void Update()
        {
            if (enSortie || ecran == null || !UI2Mouvement.Anime) return;
            // Exit is detected by polling each frame; once enSortie is set, it is not played
            // twice.
            if (!UI2Transitions.EstEnSortie(ecran)) return;
            JouerLaSortie();
        }

        private void JouerLaSortie()
        {
            enSortie = true;
            // A pending entry is cancelled so it cannot restart the slide after the exit begins.
            if (demarrage != null) { StopCoroutine(demarrage); demarrage = null; }
            sequence = UI2Motion.Tuer(sequence);

            float duree = UI2Motion.DureeClaire(0.13f);
            if (UI2Motion.PoserSansAnimer(duree)) return;
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet || SAbstient) return;
            if (contenu == null) contenu = ecran.Wrapper;
            if (contenu == null) return;
            // Sortie avant tout passage par l'entrée : la valeur nominale
            // serait alors encore absente. On la prend maintenant.
            if (!yCapture) { yNominal = contenu.anchoredPosition.y; yCapture = true; }

            var s = UI2Motion.Sequence(gameObject);
            float dy = UI2Motion.DeplacementClair(12f);
            if (dy != 0f)
            {
                // Même distance que l'entrée, mais ici c'est le composant de
                // l'écran qui sort qui conduit : il n'attend pas l'activation
                // de l'écran entrant pour démarrer son mouvement.
                s.Insert(0f, contenu.DOAnchorPosY(yNominal - dy, duree).SetEase(Ease.InQuad));
            }

            float echelleCible = UI2Motion.EchelleClaire(0.98f);
            if (echelleCible != 1f)
            {
                s.Insert(0f, contenu.DOScale(echelleCible, duree).SetEase(Ease.InQuad));
                // Set so that OnDisable restores scale 1 after the exit shrank the content.
                echelleJouee = true;
            }
            sequence = s;
        }

        private void OnDisable()
        {
            if (demarrage != null) { StopCoroutine(demarrage); demarrage = null; }
            // The tween is killed before the final state is set, so it cannot overwrite that state
            // afterwards.
            sequence = UI2Motion.Tuer(sequence);
            PoserLEtatFinal();
            // Cleared last so the next OnEnable can play an entry again.
            enSortie = false;
        }

        /// <summary>
        /// Pose la valeur cible exacte : sans cela un arrêt au milieu
        /// de l'animation laisserait le contenu glissé de façon permanente.
        /// </summary>
        private void PoserLEtatFinal()
        {
            if (contenu == null) return;
            // Only a captured nominal is restored; otherwise the position was never moved by this
            // component.
            if (yCapture)
                contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x, yNominal);
            if (echelleJouee)
            {
                contenu.localScale = Vector3.one;
                echelleJouee = false;
            }
        }
    }
}
