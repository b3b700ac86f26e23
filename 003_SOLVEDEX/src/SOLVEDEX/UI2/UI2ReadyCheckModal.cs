using System;
using System.Globalization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ecran de confirmation du match trouve (phase READY_CHECK). Le joueur
    /// accepte ou refuse : la reponse part au serveur via UI2Matchmaking et
    /// est tracee "UI2_READY_CHECK decision=...". Pendant l'attente, six
    /// pastilles signalent les acceptations recues, un arc et un compte
    /// donnent le temps restant, avec un battement et un son a chacune des
    /// 3 dernieres secondes. Raccourcis clavier/manette actifs seulement au
    /// sommet de la pile.
    /// </summary>
    public sealed class UI2ReadyCheckModal : UI2MenuBase
    {
        public const string CatalogName = "UI2ReadyCheckModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ReadyCheckModal";
        public const string DecisionTag = "UI2_READY_CHECK";

        public TMPro.TextMeshProUGUI titre;
        public TMPro.TextMeshProUGUI decompte;
        /// <summary>
        /// Arc de decompte par-dessus l'anneau : plein au debut, il raccourcit
        /// avec les secondes restantes.
        /// </summary>
        public Image arcDecompte;
        public TMPro.TextMeshProUGUI regle;

        public UI2ButtonStyle boutonAccepter;
        public UI2ButtonStyle boutonRefuser;
        public UI2ButtonStyle promptAccepter;
        public UI2ButtonStyle promptRefuser;

        public TMPro.TextMeshProUGUI attente;
        public TMPro.TextMeshProUGUI compte;
        public RectTransform reboursBattant;

        public const float OuvertureArcDegres = 360f;
        public const float FractionArcPleine = 1f;
        public const float RotationArcDegres = 0f;

        private DG.Tweening.Sequence battement;
        private bool cable;

        /// <summary>
        /// Init resets the fold state and the scale so a reopened modal shows Accepter at full size
        /// even if a fold was cut short. The flash and the find sound run only in play mode.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Init and OnSetup both wire the buttons. The cable flag keeps the listeners from
            // being added twice.
            CablerUneFois();
            accepterReplie = false;
            if (boutonAccepter != null) boutonAccepter.transform.localScale = Vector3.one;
            Appliquer();
            if (Application.isPlaying)
            {
                UI2Rarete.Voile(transform as RectTransform, Color.white, 0.35f, 0.12f);
                JouerUnSon(SonDeTrouvaille);
            }
        }

        private static void JouerUnSon(string son)
        {
            if (Application.isPlaying && Singleton<AudioManager>.InstanceExists)
                UI2Sons.Jouer(son);
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        private void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            Cabler(boutonAccepter, Accepter);
            Cabler(boutonRefuser, Refuser);
            Cabler(promptAccepter, Accepter);
            Cabler(promptRefuser, Refuser);
        }

        private void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        private void Update()
        {
            // The countdown, the shortcuts and the refresh all stop while another menu sits above
            // this one, so the timer only advances while the modal is on top.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            // Le compte doit tourner pendant que la modale est ouverte au
            // sommet, pas seulement a son ouverture.
            UI2Matchmaking.Tick(Time.unscaledDeltaTime);
            // Cancel is checked before Submit, so pressing both in one frame takes the refuse
            // path. When refusing is not allowed, Refuser only refreshes the view.
            if (ReadCancelDown())
            {
                Refuser();
                // Accepter and Refuser already call Appliquer, so returning here avoids a second
                // pass this frame.
                return;
            }
            // Submit accepts only before the player has accepted, and only when no usable control
            // inside the modal has focus. A focused button handles Enter itself, so the decision
            // does not fire twice.
            if (ReadSubmitDown() && RaccourciAccepterArme(UI2Matchmaking.JAiAccepte) && !UneEntreeUtilisableALeFocus())
            {
                Accepter();
                return;
            }
            Appliquer();
        }

        /// <summary>True quand le focus est deja pose sur une entree utilisable de
        /// cette decision : la navigation manette garde alors la main.</summary>
        private bool UneEntreeUtilisableALeFocus()
        {
            // Any exception while reading the focus counts as "no focus", which leaves the Submit
            // shortcut live.
            try
            {
                EventSystem es = EventSystem.current;
                GameObject current = es != null ? es.currentSelectedGameObject : null;
                if (current == null || !current.transform.IsChildOf(transform)) return false;
                Selectable selectable = current.GetComponent<Selectable>();
                return selectable != null && selectable.IsInteractable();
            }
            catch (Exception) { return false; }
        }

        /// <summary>Trace puis transmet l'acceptation ; le son d'acceptation ne joue qu'au premier accord.</summary>
        public void Accepter()
        {
            Debug.Log("[BBBUI2] UI2_READY_CHECK decision=acceptee");
            // The state is read before the call so the sound plays only on the change from not
            // accepted to accepted. A repeat, or an accept that does not register, stays silent.
            bool pasEncoreAccepte = !UI2Matchmaking.JAiAccepte;
            UI2Matchmaking.Accepter();
            if (pasEncoreAccepte && UI2Matchmaking.JAiAccepte)
                JouerUnSon(SonDAcceptation);
            Appliquer();
        }

        public void Refuser()
        {
            // When cancelling is not allowed, nothing is logged or sent; only the view is
            // refreshed.
            if (!UI2Matchmaking.PeutAnnuler)
            {
                Appliquer();
                return;
            }
            Debug.Log("[BBBUI2] UI2_READY_CHECK decision=refusee");
            UI2Matchmaking.Refuser();
            Appliquer();
        }

        public void Appliquer()
        {
            EcrireLesLibelles();
            // Outside MatchTrouve nothing below applies. The modal only closes the top menu if it
            // is open.
            if (UI2Matchmaking.Courant != UI2Matchmaking.Etat.MatchTrouve)
            {
                if (DoitSeFermer(IsOpen, UI2Matchmaking.Courant)) UI2Menus.CloseTop();
                return;
            }
            int acceptations = UI2Matchmaking.Acceptations;
            for (int i = 0; i < pastilles.Length; i++)
            {
                // Pastille i counts as accepted when i < acceptations. For example, 2 acceptations
                // light pastilles 0 and 1 and leave the rest waiting. Counts above the array
                // length light every pastille.
                bool accepte = i < acceptations;
                Basculer(pastilles[i].anneauAccepte, accepte);
                Basculer(pastilles[i].anneauAttente, !accepte);
                Basculer(pastilles[i].coche, accepte);
                // acceptationsMontrees starts at -1, so the first pass pops nothing. After that,
                // only indices past the previous count pop. A falling count pops nothing.
                if (accepte && i >= acceptationsMontrees && acceptationsMontrees >= 0 && pastilles[i].anneauAccepte != null)
                {
                    // Une pastille qui vient d'accepter joue son Pop. Les
                    // pastilles deja posees au premier Appliquer ne popent pas.
                    UI2Motion.Popper(pastilles[i].anneauAccepte.rectTransform, gameObject);
                }
            }
            // This records the count shown so that the next pass pops only new acceptations.
            acceptationsMontrees = acceptations;
            // secondeMontree starts at -1, so the first pass always writes the number. Later
            // passes write only when the displayed second changes.
            if (decompte != null && secondeMontree != UI2Matchmaking.DecompteAffiche)
            {
                bool premierAffichage = secondeMontree < 0;
                secondeMontree = UI2Matchmaking.DecompteAffiche;
                string nouveauDecompte = secondeMontree.ToString(CultureInfo.InvariantCulture);
                if (decompte.text != nouveauDecompte) decompte.text = nouveauDecompte;
                // Battement et son a chacune des 3 dernieres secondes. La
                // premiere presentation ne sonne pas.
                if (!premierAffichage && secondeMontree > 0 && secondeMontree <= 3)
                {
                    Battre();
                    if (Application.isPlaying && Singleton<AudioManager>.InstanceExists)
                        UI2Sons.Jouer(SonDuRebours);
                }
            }
            if (arcDecompte != null)
                arcDecompte.fillAmount = FractionArcPleine * Mathf.Clamp01(UI2Matchmaking.SecondesRestantes / 12f);
            bool accepterArme = RaccourciAccepterArme(UI2Matchmaking.JAiAccepte);
            if (boutonAccepter != null)
            {
                boutonAccepter.SetUsable(accepterArme);
                // If Accepter becomes available again, any running fold is killed and the button
                // is restored, so the fold cannot disable it later.
                if (accepterArme)
                {
                    // Accepter reste disponible : un repli en cours est annule.
                    accepterReplie = false;
                    repliDAccepter = UI2Motion.Tuer(repliDAccepter as Sequence);
                    boutonAccepter.transform.localScale = Vector3.one;
                    boutonAccepter.gameObject.SetActive(true);
                }
                else if (boutonAccepter.gameObject.activeSelf && !accepterReplie)
                {
                    // Une fois accepte, le bouton se replie une seule fois.
                    accepterReplie = true;
                    ReplierAccepter();
                }
            }
            if (promptAccepter != null) promptAccepter.gameObject.SetActive(accepterArme);
            // Le prompt ECHAP (refuser) disparait quand le refus n'est plus possible.
            bool refusArme = UI2Matchmaking.PeutAnnuler;
            if (boutonRefuser != null)
            {
                boutonRefuser.SetUsable(refusArme);
                boutonRefuser.gameObject.SetActive(refusArme);
            }
            if (promptRefuser != null) promptRefuser.gameObject.SetActive(refusArme);
            // L'invite du raccourci dans le bouton disparait avec sa porte, et
            // la ligne « Attente des autres joueurs » prend la place du prompt absent.
            if (inviteAccepterClaire == null)
                inviteAccepterClaire = transform.Find("Wrapper/Invite/InviteAccepter");
            if (inviteRefuserClaire == null)
                inviteRefuserClaire = transform.Find("Wrapper/Invite/InviteRefuser");
            if (inviteAccepterClaire != null)
                inviteAccepterClaire.gameObject.SetActive(accepterArme);
            if (inviteRefuserClaire != null)
                inviteRefuserClaire.gameObject.SetActive(refusArme);
            if (attente != null)
            {
                attente.gameObject.SetActive(!accepterArme);
                // The font size only grows up to 18 and never shrinks a larger size.
                attente.fontSize = Mathf.Max(attente.fontSize, 18f);
            }
            TenirLeFocusDeLaDecision(accepterArme, refusArme);
        }

        private Selectable lectureAttente;

        /// <summary>
        /// Garde le focus de la navigation dans la modale : si rien d'utilisable
        /// n'y est selectionne, le focus est pose sur la decision. Le joueur
        /// qui navigue ailleurs garde la main.
        /// </summary>
        private void TenirLeFocusDeLaDecision(bool accepter, bool refuser)
        {
            // La ligne "Attente des autres joueurs" devient la cible naturelle
            // de Entree quand Accepter se replie — elle est rendue disponible a
            // la navigation (rien n'y repond).
            if (lectureAttente == null && attente != null)
            {
                // The waiting line gets a Selectable with no transition so navigation can land on
                // it without visual change.
                lectureAttente = attente.GetComponent<Selectable>();
                if (lectureAttente == null) lectureAttente = attente.gameObject.AddComponent<Selectable>();
                lectureAttente.transition = Selectable.Transition.None;
            }
            EventSystem es = EventSystem.current;
            GameObject current = es != null ? es.currentSelectedGameObject : null;
            // If focus is on something outside the modal, it is left alone.
            if (es == null || !(current == null || current.transform.IsChildOf(transform))) return;
            // With nothing selected, focus is taken only while the modal is open and on top.
            if (current == null && !(IsOpen && EstAuSommetDeLaPile)) return;
            Selectable courant = current != null ? current.GetComponent<Selectable>() : null;
            // A usable, active control inside the modal keeps its focus.
            if (courant != null && courant.gameObject.activeInHierarchy && courant.IsInteractable()) return;
            // Priorite a l'engagement : la seule entree qui a encore un sens
            // quand le match est trouve.
            Selectable cible = accepter && boutonAccepter != null ? boutonAccepter.GetComponent<Selectable>()
                : refuser && boutonRefuser != null ? boutonRefuser.GetComponent<Selectable>()
                : lectureAttente;
            if (cible != null) es.SetSelectedGameObject(cible.gameObject);
        }

        // Dernier etat ecrit dans les libelles.
        private string langueLibelles;
        private string fileLibelles;
        private bool refusLibelles;
        private bool accepteLibelles;
        private int acceptationsLibelles = -1;
        private int siegesLibelles = -1;

        // Repli du bouton Accepter une fois l'acceptation envoyee.
        private bool accepterReplie;
        private DG.Tweening.Tween repliDAccepter;

        /// <summary>
        /// Recompose les libelles quand la langue ou l'etat de la decision change.
        /// </summary>
        private void EcrireLesLibelles()
        {
            string code = UI2Strings.CurrentLanguageCode();
            string nomDeFile = UI2Matchmaking.ModeActif;
            int acc = UI2Matchmaking.Acceptations;
            // The seat count is fixed at 6 and appears in both the count line and the waiting
            // line.
            int sieges = 6;
            // Labels are rewritten only when the language, mode, count, seats, refuse right or
            // accept state changes. Anything outside this key does not trigger a rewrite.
            if (code == langueLibelles && nomDeFile == fileLibelles && acc == acceptationsLibelles
                && sieges == siegesLibelles
                && refusLibelles == UI2Matchmaking.PeutAnnuler
                && accepteLibelles == UI2Matchmaking.JAiAccepte) return;
            langueLibelles = code;
            fileLibelles = nomDeFile;
            refusLibelles = UI2Matchmaking.PeutAnnuler;
            accepteLibelles = UI2Matchmaking.JAiAccepte;
            acceptationsLibelles = acc;
            siegesLibelles = sieges;
            Poser(compte, UI2Strings.Format(
                "ui2_ready_compte",
                code,
                compte != null ? compte.text : null,
                acc.ToString(CultureInfo.InvariantCulture),
                sieges.ToString(CultureInfo.InvariantCulture))
                + (UI2PresentationRecherche.MembreDeLaRecherche
                    ? " · " + UI2PresentationRecherche.Traduire("ui2_ready_chef_annulation")
                    : string.Empty));
            Poser(regle, UI2Strings.Format("ui2_ready_regle", UI2Strings.CurrentLanguageCode(), regle != null ? regle.text : null, LibelleDeLaFile()));
            Poser(attente, UI2Strings.Format(
                "ui2_ready_attente",
                UI2Strings.CurrentLanguageCode(),
                attente != null ? attente.text : null,
                UI2Matchmaking.Acceptations.ToString(CultureInfo.InvariantCulture),
                6.ToString(CultureInfo.InvariantCulture)));
            // Quand le refus n'est plus possible, la ligne d'attente dit pourquoi.
            if (!refusLibelles)
                Poser(attente, UI2PresentationRecherche.Traduire(
                    UI2PresentationRecherche.MembreDeLaRecherche
                        ? (accepteLibelles ? "ui2_ready_membre_accepte" : "ui2_mm_chef")
                        : "ui2_mm_resolution_attente"));
        }

        private static void Poser(TMPro.TextMeshProUGUI cible, string valeur)
        {
            // Assigning only on a real change avoids a TextMesh Pro rebuild every frame.
            if (cible != null && cible.text != valeur) cible.text = valeur;
        }

        private static string LibelleDeLaFile()
        {
            return UI2Matchmaking.LibelleDeLaFileCourante("FREE FOR ALL");
        }

        private static void Basculer(Component cible, bool visible)
        {
            if (cible != null && cible.gameObject.activeSelf != visible)
                cible.gameObject.SetActive(visible);
        }

        public static bool DoitSeFermer(bool ouverte, UI2Matchmaking.Etat etat)
        {
            // This is true only for an open modal whose state has left MatchTrouve.
            return ouverte && etat != UI2Matchmaking.Etat.MatchTrouve;
        }

        [Serializable]
        public struct Pastille
        {
            public Image anneauAccepte;
            public Image anneauAttente;
            public Image coche;
        }

        public Pastille[] pastilles = new Pastille[0];

        /// <summary>
        /// L'Accepter cede sa place : replie verticalement puis desactive, la
        /// ligne « Attente des autres joueurs » prenant sa place. Sans animation,
        /// il est desactive tout de suite.
        /// </summary>
        private void ReplierAccepter()
        {
            // With a zero duration, in edit mode, or in any motion regime other than Entier, the
            // button is disabled at once without a tween.
            float duree = UI2Motion.DureeClaire(0.13f);
            Transform puce = boutonAccepter.transform;
            if (!Application.isPlaying || duree <= 0f || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                boutonAccepter.gameObject.SetActive(false);
                return;
            }
            Sequence seq = UI2Motion.Sequence(gameObject);
            seq.Append(puce.DOScaleY(0f, duree).SetEase(Ease.InQuad));
            // The completion restores the scale so the next activation starts at full height.
            seq.OnComplete(() =>
            {
                if (boutonAccepter != null)
                {
                    boutonAccepter.gameObject.SetActive(false);
                    boutonAccepter.transform.localScale = Vector3.one;
                }
            });
            // The sequence is kept so Appliquer can kill it if Accepter becomes available again.
            repliDAccepter = seq;
        }

        private int acceptationsMontrees = -1;

        /// <summary>
        /// Le raccourci du geste cle (Entree / A sud) n'est arme que si le
        /// geste est encore celui qui mene au match. Faux seulement quand le
        /// joueur a deja accepte.
        /// </summary>
        public static bool RaccourciAccepterArme(bool jAiAccepte)
        {
            return !jAiAccepte;
        }

        private Transform inviteAccepterClaire;
        private Transform inviteRefuserClaire;

        private int secondeMontree = -1;

        // Sons de la decision : apparition, rebours, acceptation.
        public const string SonDeTrouvaille = "event:/ui/show_seeker";
        public const string SonDuRebours = "event:/ui/timer";
        public const string SonDAcceptation = "event:/ui/ready";

        private void Battre()
        {
            if (reboursBattant == null) return;
            // The previous beat is killed and the scale reset so beats never stack or drift from
            // 1.
            battement = UI2Motion.Tuer(battement);
            reboursBattant.localScale = Vector3.one;
            // In reduced motion the scale stays at 1 with no tween.
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet || UI2Motion.PoserSansAnimer(0.18f)) return;
            // Un THUMP d'accent court (180 ms, 1.00 -> 1.08 -> 1.00).
            reboursBattant.localScale = Vector3.one * 1.08f;
            battement = UI2Motion.Sequence(gameObject);
            battement.Append(reboursBattant.DOScale(1f, 0.18f)
                .SetEase(Ease.OutBack));
        }
    }
}
