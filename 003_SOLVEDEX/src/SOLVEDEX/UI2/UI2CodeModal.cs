using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La saisie du code — UN écran pour les parcours qui en ont un : attester
    /// une adresse déclarée, réinitialiser un mot de passe, se connecter sans mot
    /// de passe, lier une adresse à un compte.
    ///
    /// Le code entre par un <see cref="UI2CodeEntry"/> ; le pavé numérique
    /// (<see cref="UI2PaveNumerique"/>) suit la manette. L'écran câble lui-même sa
    /// validation, son lien de renvoi, son lien « autres méthodes » et, en liaison,
    /// les actions d'issue (se connecter à ce compte / céder l'adresse).
    /// </summary>
    public sealed class UI2CodeModal : UI2MenuBase
    {
        // ------------------------------------------------------- constantes neutres

        public const string CatalogName = "UI2CodeModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2CodeModal";

        /// <summary>Étiquettes de journal : écran absent du catalogue / gestes de l'écran.</summary>
        public const string MissingTag = "UI2_MODALE_CODE_ABSENTE", GesteTag = "UI2_MODALE_CODE";

        const string Prefixe = "[BBBUI2] ";

        public const int SeuilDeMiseEnEvidence = 2;

        /// <summary>Délai minimal entre deux envois de code, en secondes.</summary>
        public const float DelaiDeRenvoi = 60f;

        // ----------------------------------------------------------------- câblage

        [Tooltip("Titre — le verbe d'action, pas de l'aide (socle I.3).")]
        public TextMeshProUGUI titre;
        [Tooltip("Le « entre ce code » de P4 — DIT quoi saisir, ne redit pas le bouton.")]
        public TextMeshProUGUI annonce;
        [Tooltip("L'adresse attestée — rappel de CONTEXTE, non éditable ici.")]
        public TextMeshProUGUI adresse;

        [Tooltip("Le code. UN seul champ, Fields = longueur du parcours (P1).")]
        public UI2CodeEntry saisie;

        [Tooltip("La validation — plein pied, le vert du CTA (socle R2, I.5).")]
        public UI2ButtonStyle boutonValider;
        public TextMeshProUGUI libelleValider;

        [Tooltip("Renvoyer le code (linked label, P3). Grisé tant que le délai n'est pas écoulé.")]
        public UI2ButtonStyle lienRenvoyer;
        public TextMeshProUGUI libelleRenvoyer;
        [Tooltip("La marge — UNE image discrète derrière le libellé, paire de l'encrage (P2). Absente = rien.")]
        public Image lueurRenvoi;

        [Tooltip("« Vous avez un mot de passe ? Connectez-vous… » — le repli de P6.")]
        public UI2ButtonStyle lienAutresMethodes;
        [Tooltip("En-tête + bouton de repli. Les laisser seuls ou cacher le BLOC EN ENTIER : cacher le seul lien dédouble le libellé sur la ligne dense. Absent = le seul bouton.")]
        public GameObject blocAutresMethodes;

        [Tooltip("Délégations PROMPT, réutilisées pour ne pas créer un doublon du focus.")]
        public UI2ButtonStyle promptRetour;
        public UI2ButtonStyle promptValider;

        [Tooltip("Le clavier numérique du socle 08, résolu par Init ; absent = saisie tapée.")]
        public UI2PaveNumerique pave;
        [Tooltip("Le refus / pont (3 portes), sous le code. SON PROPRE GRAPHE de segments.")]
        public TextMeshProUGUI message;
        [Tooltip("La boîte ÉMUE du refus — perçoit le mouvement, fond + cadre (droite socle 08). Garde au message son champ de secours.")]
        public RectTransform boiteMessage;
        [Tooltip("La boîte VERTE de l'arrivée du code. Même graphe que cartoucheSecouee, palette distincte.")]
        public RectTransform boiteArrivee;
        [Tooltip("Le texte porté par boiteArrivee. Absent = repli sur <c>message</c>.")]
        public TextMeshProUGUI messageArrivee;
        [Tooltip("Le même graphe vertical que la boîte refus autour de message / code. O.4 borne le secouement à cette boîte, pas au formulaire.")]
        public RectTransform cartoucheSecouee;
        [Tooltip("Le formulaire bloqué pendant le geste.")]
        public CanvasGroup groupeFormulaire;

        /// <summary>Le « ne communique jamais ce code » de P4 — juste sous le pavé, porté par son état.</summary>
        public TextMeshProUGUI mention;
        /// <summary>Le « Vous n'avez pas donné… » de P6 — au PIED, paire de l'encrage de confiance.</summary>
        public TextMeshProUGUI legendeDePied;

        [Tooltip("LA LIGNE DES ACTIONS D'ISSUE de la liaison, visible hors de l'état de saisie.")]
        public RectTransform rangeeDeuxActions;
        [Tooltip("« ME CONNECTER À CE COMPTE », secondaire.")]
        public UI2ButtonStyle boutonMeConnecter;
        [Tooltip("« RETIRER ET LIER ICI » / « CONFIRMER… », style destructif.")]
        public UI2ButtonStyle lienCeder;
        [Tooltip("Le rappel immédiat avant la cession ; le transfert reste à l'instant demandé.")]
        public TextMeshProUGUI avertissementCession;

        // ------------------------------------------------------------- état d'écran

        UI2Auth.Parcours parcours;
        string adresseInitiale = string.Empty;
        Action surReussite;
        bool cable;
        bool gesteEnCours;
        int echecs;
        float renvoiDisponibleA;
        float renvoiBloqueJusqua;
        bool codeMort, sessionExpiree;
        /// <summary>
        /// Bumped by every Preparer, Fermer on a public flow, Cleanup and OnDestroy. Callbacks
        /// capture it and drop their result if it has moved, so a late answer never touches an
        /// opening it does not belong to.
        /// </summary>
        int generation;      // incrémenté à chaque Preparer — une réponse périmée ne touche rien

        /// <summary>
        /// Génération des DEMANDES de code d'un parcours public : seule la réponse
        /// à la dernière demande de l'ouverture courante est prise en compte.
        /// </summary>
        int generationDeDemande;
        UI2Auth.DefiDeCodePublic defiPublic;
        int secondeRenvoiMontree = -1;
        string langueRenvoiMontree;
        bool gesteRenvoiMontre;
        bool evidenceRenvoiMontree;

        /// <summary>
        /// La plus longue saisie que l'un des parcours attend — le pavé est
        /// posé UNE fois, d'où le maximum.
        /// </summary>
        public static int LongueurMaximale
        {
            get
            {
                int max = 0;
                // The keypad is laid out once for every flow, so this takes the largest length
                // over every declared flow, not the current one.
                foreach (UI2Auth.Parcours p in (UI2Auth.Parcours[])Enum.GetValues(typeof(UI2Auth.Parcours)))
                    max = Mathf.Max(max, UI2Auth.LongueurDuParcours(p));
                return max;
            }
        }

        /// <summary>Le parcours tel que l'harnais le relit.</summary>
        public UI2Auth.Parcours ParcoursCourant => parcours;
        public UI2CodeModal.EtatDeLiaison EtatDeLiaisonCourant => etatDeLiaison;
        public UI2PorteurDeLiaison PorteurCourant => porteur;
        public bool ConfirmationEnVol => confirmationEnVol;
        public bool GesteEnCours => gesteEnCours;
        public int Echecs => echecs;
        public bool SessionExpiree => sessionExpiree;

        /// <summary>Le renvoi est mis en évidence après assez d'échecs.</summary>
        public bool RenvoiMisEnEvidence => echecs >= SeuilDeMiseEnEvidence;

        /// <summary>
        /// Les états de la rangée des actions d'issue de la liaison : saisie
        /// normale, adresse tenue par un autre compte, cession armée, adresse prise.
        /// </summary>
        public enum EtatDeLiaison { Saisie, AdresseTenue, CessionArmee, AdressePrise }

        UI2CodeModal.EtatDeLiaison etatDeLiaison;

        /// <summary>Le porteur de liaison vivant — null hors parcours de liaison.</summary>
        UI2PorteurDeLiaison porteur;

        /// <summary>Une confirmation de liaison est en vol — l'échappement la RETIENT.</summary>
        bool confirmationEnVol;

        /// <summary>L'annonce est issue de l'arrivée d'un code, pas d'un refus.</summary>
        bool arriveeEnCours;

        /// <summary>Secondes restantes avant qu'un renvoi soit permis. Un blocage
        /// imposé par le serveur prime ; la mise en évidence lève le délai local.</summary>
        public float SecondesAvantRenvoi(float maintenant)
        {
            // A server-imposed block always wins, even over the highlight. For example, blocked
            // until 100 s at 70 s gives 30 s even after many failures.
            float bloque = Mathf.Max(0f, renvoiBloqueJusqua - maintenant);
            if (bloque > 0f) return bloque;
            // Once enough codes have been refused, the local 60 s delay no longer applies and the
            // resend is offered at once.
            if (RenvoiMisEnEvidence) return 0f;
            // Clamped at zero so that a past availability time reads as "available", not as a
            // negative count.
            return Mathf.Max(0f, renvoiDisponibleA - maintenant);
        }

        public bool RenvoiDisponible(float maintenant)
        {
            return SecondesAvantRenvoi(maintenant) <= 0f;
        }

        public static bool ParcoursOuvert(UI2Auth.Parcours parcours)
        {
            return UI2Capabilities.IsAvailable(UI2Auth.CapaciteDuParcours(parcours));
        }

        // ----------------------------------------------------------------- ouverture

        /// <summary>Ouvre l'écran pour un parcours sans porteur. La liaison passe par
        /// <see cref="OuvrirLaLiaison"/>.</summary>
        public static bool Ouvrir(UI2Auth.Parcours parcours, string adresse, Action surReussite, bool demanderLeCode = true)
        {
            if (UI2Auth.ParcoursExigeUnPorteur(parcours))
            {
                Debug.LogWarning(Prefixe + GesteTag + " ouverture=refusee parcours=" + parcours
                                 + " cause=porteur-exige consequence=passer-par-OuvrirLaLiaison");
                return false;
            }
            if (!ParcoursOuvert(parcours))
            {
                Debug.Log(Prefixe + GesteTag + " ouverture=refusee parcours=" + parcours
                          + " cause=capacite-fermee consequence=aucun-ecran-de-code");
                return false;
            }
            UI2CodeModal modal = UI2Menus.Get(CatalogName) as UI2CodeModal;
            if (modal == null)
            {
                Debug.LogWarning(Prefixe + MissingTag + " parcours=" + parcours + " connus=" + UI2Menus.Count
                                 + " consequence=aucun-ecran-donc-le-code-est-intapable");
                return false;
            }
            modal.Preparer(parcours, adresse, surReussite);
            if (UI2Menus.OpenModal(CatalogName))
            {
                modal.DemanderLeCodeALOuverture(demanderLeCode);
                return true;
            }
            // The modal is already open, so OpenModal refused. The content is re-laid for the new
            // preparation instead of stacking a second screen.
            if (modal.IsOpen)
            {
                modal.Poser();
                modal.DemanderLeCodeALOuverture(demanderLeCode);
                return true;
            }
            // Opening failed and the screen is not open. It is prepared again without a callback,
            // which also bumps the generation and frees any challenge, so nothing runs later for
            // this failed opening.
            modal.Preparer(parcours, adresse, null);
            return false;
        }

        /// <summary>Ouvre l'écran pour la liaison d'une adresse, avec son porteur.</summary>
        public static bool OuvrirLaLiaison(UI2PorteurDeLiaison porteurCede, Action surReussite)
        {
            if (porteurCede == null || !porteurCede.Vivant)
            {
                Debug.LogWarning(Prefixe + GesteTag + " ouverture=refusee parcours=" + UI2Auth.Parcours.LiaisonAdresse
                                 + " cause=porteur-vide consequence=aucun-ecran-de-code");
                return false;
            }
            if (!ParcoursOuvert(UI2Auth.Parcours.LiaisonAdresse))
            {
                Debug.Log(Prefixe + GesteTag + " ouverture=refusee parcours=" + UI2Auth.Parcours.LiaisonAdresse
                          + " cause=capacite-fermee consequence=aucun-ecran-de-code");
                return false;
            }
            UI2CodeModal modal = UI2Menus.Get(CatalogName) as UI2CodeModal;
            if (modal == null)
            {
                Debug.LogWarning(Prefixe + MissingTag + " parcours=" + UI2Auth.Parcours.LiaisonAdresse
                                 + " connus=" + UI2Menus.Count
                                 + " consequence=aucun-ecran-donc-le-code-est-intapable");
                return false;
            }
            modal.PreparerLaLiaison(porteurCede, surReussite);
            if (UI2Menus.OpenModal(CatalogName)) return true;
            if (modal.IsOpen)
            {
                modal.Poser();
                return true;
            }
            // Same rollback as in Ouvrir. Preparer also frees the carrier just set, so a refused
            // opening does not keep the carrier alive.
            modal.Preparer(UI2Auth.Parcours.LiaisonAdresse, porteurCede.Adresse, null);
            return false;
        }

        public void PreparerLaLiaison(UI2PorteurDeLiaison porteurCede, Action surReussite)
        {
            Preparer(UI2Auth.Parcours.LiaisonAdresse,
                     porteurCede != null ? porteurCede.Adresse : string.Empty, surReussite);
            // Assigned after Preparer, because Preparer frees any previous carrier through
            // LibererLePorteur.
            porteur = porteurCede;
        }

        /// <summary>
        /// Rouvre l'écran sans redemander de code et reprend les échecs et le
        /// motif précédents.
        /// </summary>
        public static bool Rouvrir(
            UI2Auth.Parcours parcours, string adresse, System.Action surReussite,
            int echecsRepris, UI2Auth.Motif motifRepris) {
            if (!Ouvrir(parcours, adresse, surReussite, false)) return false;
            UI2CodeModal modal = UI2Menus.Get(CatalogName) as UI2CodeModal;
            if (modal != null)
                modal.ReprendreLHistorique(echecsRepris, motifRepris);
            return true;
        }
        /// <summary>Ouvre un parcours public avec son défi local. Un défi
        /// appartenant à un autre parcours ou à une autre adresse est refusé.</summary>
        public static bool OuvrirAvecDefi(
            UI2Auth.Parcours parcours,
            string adresse,
            Action surReussite,
            UI2Auth.DefiDeCodePublic defi) {
            // Checked before opening, so a mismatched challenge opens no screen at all.
            if (defi != null && !defi.EstPour(parcours, adresse)) return false;
            if (!Ouvrir(parcours, adresse, surReussite, false))
                return false;
            // Ouvrir has just succeeded, so the catalog entry is known to be this modal.
            UI2CodeModal modal = (UI2CodeModal)UI2Menus.Get(CatalogName);
            return modal.ReprendreLeDefi(defi);
        }

        /// <summary>Reprise complète : le même défi, les mêmes tentatives et le
        /// même motif affiché.</summary>
        public static bool RouvrirAvecDefi(
            UI2Auth.Parcours parcours,
            string adresse,
            Action surReussite,
            int echecsRepris,
            UI2Auth.Motif motifRepris,
            UI2Auth.DefiDeCodePublic defi) {
            if (!OuvrirAvecDefi(parcours, adresse, surReussite, defi))
                return false;
            UI2CodeModal modal =
                (UI2CodeModal)UI2Menus.Get(CatalogName);
            modal.ReprendreLHistorique(echecsRepris, motifRepris);
            return true;
        }
        public bool ReprendreLeDefi(UI2Auth.DefiDeCodePublic defi) {
            if (defi != null && !defi.EstPour(parcours, adresseInitiale))
                return false;
            // The same instance is kept as is. Going through LibererLeDefi here would empty the
            // challenge that is being resumed.
            if (ReferenceEquals(defiPublic, defi)) return true;
            // A different challenge replaces the held one, and the held one is emptied first. The
            // modal owns at most one challenge at a time.
            LibererLeDefi();
            defiPublic = defi;
            return true;
        }
        /// <summary>
        /// Hands ownership over without emptying it. The caller must either give it back, pass it
        /// on or empty it.
        /// </summary>
        UI2Auth.DefiDeCodePublic DetacherLeDefi() {
            UI2Auth.DefiDeCodePublic defi = defiPublic;
            defiPublic = null;
            return defi;
        }
        void LibererLeDefi() {
            if (defiPublic != null) defiPublic.Vider();
            defiPublic = null;
        }

        /// <summary>
        /// Wraps a public-flow request callback. It captures both the opening generation and a
        /// fresh request number, so only the answer to the latest request of the current opening is
        /// delivered.
        /// </summary>
        Action<UI2Auth.Resultat> ReceptionDeDemande(Action<UI2Auth.Resultat> fini) {
            int ouverture = generation;
            int demande = ++generationDeDemande;
            return resultat => {
                // The answer is stale, from an older opening or an older request. Its challenge is
                // emptied here, because nobody else will ever take ownership of it.
                if (ouverture != generation || demande != generationDeDemande) {
                    if (resultat.DefiDuDemandeur != null)
                        resultat.DefiDuDemandeur.Vider();
                    return;
                }
                // A success that carries a challenge for another flow or address is not accepted.
                // The challenge is emptied and the success becomes an Inattendu refusal, so the
                // screen never confirms against the wrong challenge.
                if (resultat.Reussi
                    && !ReprendreLeDefi(resultat.DefiDuDemandeur)) {
                    if (resultat.DefiDuDemandeur != null)
                        resultat.DefiDuDemandeur.Vider();
                    resultat = UI2Auth.Resultat.Refus(
                        UI2Auth.Motif.Inattendu, 0, "defi-de-code-hors-parcours");
                }
                if (fini != null) fini(resultat);
            };
        }

        public void ReprendreLHistorique(int echecsRepris, UI2Auth.Motif motifRepris) {
            // Resuming never lowers the count. The larger of the current and resumed values is
            // kept, and negative input counts as 0.
            echecs = Mathf.Max(echecs, Mathf.Max(0, echecsRepris));
            // Ok means there is no reason to show, so the message area is left as it is.
            if (motifRepris != UI2Auth.Motif.Ok) Dire(UI2Auth.Phrase(
                motifRepris, 0, UI2Strings.CurrentLanguageCode()));
            PoserLeRenvoi();
            RafraichirLeBouton();
            Debug.Log(Prefixe + GesteTag + " historique=repris echecs=" + echecs
                      + " motif=" + motifRepris
                      + " renvoi=" + (RenvoiMisEnEvidence ? "en-evidence" : "normal"));
        }

        /// <summary>Envoi du code à l'ouverture — jamais pour une reprise.</summary>
        public void DemanderLeCodeALOuverture(bool demander) {
            // Nothing is sent for a resume, during another request, or when the capability is
            // closed.
            if (!demander || gesteEnCours || !ParcoursOuvert(parcours)) return;
            int mien = generation;
            // The local resend delay starts when the request is made, not when its answer arrives.
            renvoiDisponibleA = Time.unscaledTime + DelaiDeRenvoi;
            bool publicEnAttente = UI2Auth.ParcoursPublic(parcours);
            // Only public flows lock the form while the first code is requested.
            if (publicEnAttente) ArmerLAttente(true);
            DemanderLeCode(resultat => {
                // The screen was re-prepared or closed meanwhile, so the answer is ignored.
                if (mien != generation) return;
                if (publicEnAttente) ArmerLAttente(false);
                // A successful first send shows nothing. Only a refusal is reported.
                if (!resultat.Reussi) RenvoiRefuse(resultat);
            });
        }

        /// <summary>Bifurque l'ENVOI selon le parcours : la liaison passe par son
        /// porteur, les autres parcours par l'adresse.</summary>
        void DemanderLeCode(Action<UI2Auth.Resultat> fini) {
            // Linking sends through the carrier and never uses the address field.
            if (UI2Auth.ParcoursExigeUnPorteur(parcours))
                UI2Auth.DemanderLeCodeDeLiaison(porteur, fini);
            else UI2Auth.DemanderUnCode(parcours, adresseInitiale,
                UI2Auth.ParcoursPublic(parcours)
                    ? ReceptionDeDemande(fini)
                    : fini);
        }

        /// <summary>Bifurque la CONFIRMATION selon le parcours.</summary>
        void ConfirmerLeCode(string code, Action<UI2Auth.Resultat> fini) {
            if (UI2Auth.ParcoursExigeUnPorteur(parcours)) {
                UI2Auth.ConfirmerLaLiaison(porteur, code, fini);
                return;
            }
            // A public flow confirms against the challenge held from its last request. That
            // challenge can be null if none was taken.
            if (UI2Auth.ParcoursPublic(parcours))
                UI2Auth.ConfirmerUnCodeAvecDefi(
                    parcours, adresseInitiale, code, null, defiPublic, fini);
            else UI2Auth.ConfirmerUnCode(parcours, adresseInitiale, code, null, fini);
        }

        // ---------------------------------------------------------------- réglage

        /// <summary>Préciser UNE fois ce que cet ÉCRAN sait de lui-même. Le libellé du
        /// bouton se choisit à l'affichage — la langue peut changer, pas le parcours.</summary>
        public void Preparer(UI2Auth.Parcours parcours, string adresse, Action surReussite)
        {
            this.parcours = parcours;
            this.surReussite = surReussite;
            // A blank or null address is stored as empty. Anything else is trimmed, so every later
            // request uses the same form.
            adresseInitiale = string.IsNullOrWhiteSpace(adresse) ? string.Empty : adresse.Trim();
            // Invalidates every callback still pending from a previous opening.
            generation++;
            LibererLeDefi();
            LibererLePorteur();
            etatDeLiaison = EtatDeLiaison.Saisie;
        }

        /// <summary>Libère le porteur — la promesse de cession périme avec
        /// l'écran qui la bornait.</summary>
        void LibererLePorteur()
        {
            // The carrier is emptied and dropped, which also ends any transfer promise it held.
            if (porteur != null) { porteur.Vider(); porteur = null; }
            // Cleared with the carrier, so Escape is never held back by a confirmation that no
            // longer exists.
            confirmationEnVol = false;
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Vider();
            Poser();
        }

        void CablerUneFois()
        {
            // Called from both OnSetup and Init. The unsubscribe-then-subscribe in
            // AbonnerALaBascule keeps a single handler, and it runs before the early return so the
            // subscription comes back after Cleanup removed it.
            AbonnerALaBascule();
            // Button listeners are added only once. Without this flag, each extra Init would add a
            // duplicate listener and a click would validate several times.
            if (cable) return;
            cable = true;
            Cabler(boutonValider, Valider);
            Cabler(lienRenvoyer, Renvoyer);
            Cabler(lienAutresMethodes, AutresMethodes);
            Cabler(promptRetour, FermerParLeJoueur);
            Cabler(promptValider, Valider);
            Lier(boutonMeConnecter != null ? boutonMeConnecter.GetComponent<Button>() : null,
                 MeConnecterACeCompte);
            Lier(lienCeder != null ? lienCeder.GetComponent<Button>() : null,
                 CederLAdresse);
            if (saisie != null)
            {
                saisie.Change = RafraichirLeBouton;
                saisie.Valide = Valider;
            }
            if (pave != null) pave.Cabler(this);
        }

        static void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Button b = style != null ? style.GetComponent<Button>() : null;
            if (b != null) b.onClick.AddListener(action);
        }

        void AbonnerALaBascule()
        {
            // Removing first makes a repeated subscription harmless.
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Peripherique.Change += QuandLePeripheriqueChange;
        }

        void DesabonnerDeLaBascule()
        {
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
        }

        /// <summary>
        /// La source du pavé change EN COURS d'étape : le pavé est reposé et, si
        /// l'objet focalisé a disparu avec lui, le focus revient au champ du code.
        /// N'agit que si l'ÉCRAN vit.
        /// </summary>
        void QuandLePeripheriqueChange()
        {
            // The event is static, so it can fire after this object has been destroyed. Unity's
            // overloaded comparison makes this == null true in that case.
            if (this == null || pave == null) return;
            if (!isActiveAndEnabled) return;
            // Captured before the keypad is shown or hidden, because the selected object may
            // vanish along with it.
            GameObject focalise = SelectionCourante();
            PoserLePave();
            GameObject secours = FocusDeSecours(focalise);
            if (secours != null) {
                EventSystem es = EventSystem.current;
                if (es != null) es.SetSelectedGameObject(secours);
            }
            Debug.Log(Prefixe + GesteTag + " bascule=a-chaud manette="
                      + (UI2Peripherique.ManetteActive ? 1 : 0)
                      + " pave=" + (pave.EstVisible ? "pose" : "retire")
                      + " saisie=" + (saisie != null ? saisie.Code.Length : 0)
                      + "-chiffres focus="
                      + (secours != null ? "rattrape" : "intact"));
        }

        /// <summary>L'objet focalisé courant.</summary>
        static GameObject SelectionCourante() {
            EventSystem es = EventSystem.current;
            return es != null ? es.currentSelectedGameObject : null;
        }

        /// <summary>Le focus à RESTITUER quand la source du pavé a changé sous lui.
        ///
        /// <c>null</c> = rien à corriger : le focus n'existait pas, ou il
        /// pointe encore un objet actif. <c>focalise</c> est le pointeur
        /// capturé AVANT la bascule.</summary>
        public GameObject FocusDeSecours(GameObject focalise) {
            // Nothing to restore if nothing was focused or the focused object is still active.
            if (focalise == null || focalise.activeInHierarchy) return null;
            if (saisie == null || saisie.champ == null) return null;
            return saisie.champ.gameObject;
        }

        public void Vider()
        {
            if (saisie != null) saisie.Effacer();
            echecs = 0;
            // Clearing the screen also restarts the local resend delay, counted from now.
            renvoiDisponibleA = Time.unscaledTime + DelaiDeRenvoi;
            renvoiBloqueJusqua = 0f;
            codeMort = false;
            sessionExpiree = false;
            etatDeLiaison = EtatDeLiaison.Saisie;
            // Only the transfer request is withdrawn. The carrier itself stays alive.
            if (porteur != null) porteur.RenoncerALaCession();
            Dire(string.Empty);
            PoserLesDeuxActions();
        }

        // ------------------------------------------------------------------- affichage

        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            int longueur = UI2Auth.LongueurDuParcours(parcours);
            SetTexte(titre, TermeDuTitre(parcours), langue);
            // The format receives the flow's code length, for example 6 gives "We sent a 6-digit
            // code to".
            if (annonce != null) annonce.text = string.Format(
                UI2Strings.Resolve(TermeDeLAnnonce(parcours), langue,
                    "We sent a {0}-digit code to"),
                longueur.ToString());
            if (adresse != null) adresse.text = string.IsNullOrEmpty(adresseInitiale) ? "—" : adresseInitiale;
            if (saisie != null) { saisie.Cabler(); saisie.Configurer(longueur, true); }
            // Done before laying out the footer, so the message boxes are already out of the
            // footer row when it is arranged.
            SortirLaBandeDeRefusDeLaRangeeDuPied();
            PoserLaMention(langue);
            PoserLePied(langue);
            PoserLesDeuxActions();
            PoserLePave();
            // Opening always starts from a free form, even if a previous state was left busy.
            ArmerLAttente(false);
            PoserLeRenvoi();
            RafraichirLeBouton();
            PoserLeFocusInitial();
            Debug.Log(Prefixe + GesteTag + " ouverte parcours=" + parcours + " longueur=" + longueur
                      + " capacite=" + UI2Capabilities.GetState(UI2Auth.CapaciteDuParcours(parcours))
                      + " manette=" + (UI2Peripherique.ManetteActive ? 1 : 0));
        }

        /// <summary>Le pavé se montre quand la manette est la source active.</summary>
        public void PoserLePave()
        {
            if (pave == null) return;
            pave.Montrer(UI2Peripherique.ManetteActive);
            RecoudreLaNavigation();
        }

        // ------------------------------------------------ focus initial = la 1re case

        /// <summary>Le focus initial de l'écran est le champ du code.</summary>
        public void PoserLeFocusInitial()
        {
            GameObject premiereCase = saisie != null && saisie.champ != null ? saisie.champ.gameObject : null;
            if (premiereCase == null) return;
            // Only records the initial selection. The base class applies it.
            initialSelection = premiereCase;
            Debug.Log(Prefixe + GesteTag + " focus=case-vide index=" + IndexFocalise
                      + " regime=" + (UI2Peripherique.ManetteActive ? "manette" : "clavier-souris"));
        }

        /// <summary>L'index de la case active du code, -1 sans saisie.</summary>
        public int IndexFocalise => saisie != null ? saisie.IndexDeLaCaseActive : -1;

        // ------------------------------------------------ les termes par parcours

        public static string TermeDuTitre(UI2Auth.Parcours parcours)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return "ui2_code_titre_verification";
                case UI2Auth.Parcours.MotDePasseOublie: return "ui2_code_titre_mot_de_passe";
                case UI2Auth.Parcours.ConnexionParCode: return "ui2_code_titre_connexion";
                case UI2Auth.Parcours.LiaisonAdresse: return "ui2_code_titre_verification";
            }
            return UI2Auth.NonDeclare(
                "TermeDuTitre", parcours, "ui2_code_titre_verification");
        }

        public static string TermeDuCta(UI2Auth.Parcours parcours, bool inscription)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return "ui2_code_cta";
                case UI2Auth.Parcours.MotDePasseOublie: return "ui2_code_cta";
                case UI2Auth.Parcours.ConnexionParCode: return "ui2_code_cta";
                // En inscription, le verbe annonce la création du compte.
                case UI2Auth.Parcours.LiaisonAdresse:
                    return inscription ? "ui2_code_cta_inscription"
                                       : "ui2_code_cta_liaison";
            }
            return UI2Auth.NonDeclare(
                "TermeDuCta", parcours, "ui2_code_cta");
        }
        public static string TermeDuLienDePied(UI2Auth.Parcours parcours)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return "ui2_login_retour";
                case UI2Auth.Parcours.MotDePasseOublie: return "ui2_login_retour";
                case UI2Auth.Parcours.ConnexionParCode: return "ui2_login_retour";
                // La liaison ramène à la saisie de l'adresse.
                case UI2Auth.Parcours.LiaisonAdresse:
                    return "ui2_code_changer_d_adresse";
            }
            return UI2Auth.NonDeclare(
                "TermeDuLienDePied", parcours, "ui2_login_retour");
        }

        /// <summary>Une liaison réussie attend que la pile des écrans se pose
        /// avant d'afficher son annonce ; les autres parcours l'affichent tout de suite.</summary>
        public static bool AnnonceAttendLaPile(UI2Auth.Parcours parcours)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return false;
                case UI2Auth.Parcours.MotDePasseOublie: return false;
                case UI2Auth.Parcours.ConnexionParCode: return false;
                case UI2Auth.Parcours.LiaisonAdresse: return true;
            }
            return UI2Auth.NonDeclare(
                "AnnonceAttendLaPile", parcours, true);
        }
        /// <summary>La légende du pied. En liaison : VIDE — la légende se tait et
        /// le pied ne porte plus que son lien de sortie.</summary>
        public static string TermeDeLaLegendeDePied(UI2Auth.Parcours parcours)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return "ui2_code_autres_methodes";
                case UI2Auth.Parcours.MotDePasseOublie: return "ui2_code_autres_methodes";
                case UI2Auth.Parcours.ConnexionParCode: return "ui2_code_autres_methodes";
                case UI2Auth.Parcours.LiaisonAdresse: return string.Empty;
            }
            return UI2Auth.NonDeclare(
                "TermeDeLaLegendeDePied", parcours, "ui2_code_autres_methodes");
        }

        /// <summary>La MENTION sous le pavé. Vide = mention cachée.</summary>
        public static string TermeDeLaMention(UI2Auth.Parcours parcours)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse: return string.Empty;
                case UI2Auth.Parcours.MotDePasseOublie: return string.Empty;
                case UI2Auth.Parcours.ConnexionParCode: return string.Empty;
                case UI2Auth.Parcours.LiaisonAdresse: return "ui2_code_mention_ne_donne_pas";
            }
            return UI2Auth.NonDeclare(
                "TermeDeLaMention", parcours, string.Empty);
        }

        /// <summary>L'annonce d'envoi ; un parcours public ne confirme pas
        /// l'existence d'un compte.</summary>
        public static string TermeDeLAnnonce(UI2Auth.Parcours parcours)
        {
            return UI2Auth.ParcoursPublic(parcours)
                ? "ui2_code_annonce_si_compte"
                : "ui2_code_annonce";
        }

        /// <summary>L'annonce de renvoi ; même neutralité pour un parcours public.</summary>
        public static string TermeDuRenvoi(UI2Auth.Parcours parcours)
        {
            return UI2Auth.ParcoursPublic(parcours)
                ? "ui2_code_renvoye_si_compte"
                : "ui2_code_renvoye";
        }

        /// <summary>Le CTA est utilisable hors geste, quand le code est complet ou
        /// que la session a expiré.</summary>
        public void RafraichirLeBouton()
        {
            if (boutonValider == null) return;
            // La re-connexion d'une session morte ne dépend pas du contenu de la case.
            bool pret = !gesteEnCours && (sessionExpiree
                || (saisie != null && saisie.EstComplet));
            boutonValider.SetUsable(pret);
            if (promptValider != null) promptValider.SetUsable(pret);
        }

        string LibelleDuBouton(string langue)
        {
            if (gesteEnCours)
                return UI2Strings.Resolve("ui2_login_en_cours", langue, "Connecting…");
            if (sessionExpiree)
                return UI2Strings.Resolve("ui2_code_se_reconnecter", langue, "SIGN IN AGAIN");
            return UI2Strings.Resolve(TermeDuCta(parcours,
                porteur != null && porteur.Inscription),
                langue, "CONFIRM");
        }

        void CollerAuClavierSansFocus()
        {
            // The shortcut only applies when neither the code field nor another text input has
            // focus. Otherwise that input handles the paste itself.
            if (saisie == null || saisie.ALeFocus || UI2MenuBase.UneSaisieDeTexteALaMain())
                return;
            Keyboard k = Keyboard.current;
            if (k == null || !k.vKey.wasPressedThisFrame) return;
            // Either Ctrl or Command together with V triggers it.
            if (!(k.ctrlKey.isPressed || k.leftMetaKey.isPressed || k.rightMetaKey.isPressed)) return;
            // A clipboard without a usable code shows a message. The entry is left as it was and
            // no attempt is counted.
            if (!saisie.Coller()) RefuserLeCollage();
        }

        /// <summary>Presse-papiers refusé — la saisie reste intacte, aucun essai n'est compté.</summary>
        public void RefuserLeCollage()
        {
            int longueur = UI2Auth.LongueurDuParcours(parcours);
            Dire(string.Format(UI2Strings.Resolve("ui2_code_collage_refuse",
                                UI2Strings.CurrentLanguageCode(),
                                "Your clipboard has no {0}-digit code."),
                                longueur.ToString()));
            Debug.Log(Prefixe + GesteTag + " collage=refuse longueur-attendue=" + longueur
                      + " echecs=" + echecs + " consequence=saisie-intacte-aucun-essai");
        }

        public void Valider()
        {
            if (gesteEnCours) return;
            // A closed capability marks the button as refused and shows the reason. No request is
            // made.
            if (!ParcoursOuvert(parcours)) { Refuser(boutonValider); return; }
            if (sessionExpiree)
            {
                Debug.Log(Prefixe + GesteTag + " geste=re-connexion cause=session-expiree echecs=" + echecs);
                // With an expired session the button leads to the sign-in screen instead of
                // confirming.
                AutresMethodes();
                return;
            }
            string code;
            if (!UI2Auth.NormaliserLeCode(saisie != null ? saisie.Code : string.Empty,
                                          UI2Auth.LongueurDuParcours(parcours), out code))
            { if (boutonValider != null) boutonValider.Refuse(); Dire(UI2Auth.Phrase(UI2Auth.Motif.CodeRefuse, 0, UI2Strings.CurrentLanguageCode())); return; }

            // A flow that needs a new password hands the code over. No request is made here.
            if (UI2Auth.ConfirmationExigeUnMotDePasse(parcours)) { PasserLaMain(code); return; }

            // A confirmation always starts from the entry state, which hides the exit actions.
            EntrerDansLEtat(EtatDeLiaison.Saisie);
            ArmerLAttente(true);
            Dire(string.Empty);
            int mien = generation;
            // Only the linking flow marks a confirmation as in flight. Escape is held back while
            // it is set.
            confirmationEnVol = UI2Auth.ParcoursExigeUnPorteur(parcours);
            ConfirmerLeCode(code, resultat => {
                // The modal was closed or re-prepared meanwhile, so the answer must not close or
                // open any screen.
                if (mien != generation) { Debug.Log(Prefixe + GesteTag + " resultat=abandonne parcours=" + parcours + " cause=modale-refermee consequence=aucun-ecran-depile"); return; }
                confirmationEnVol = false;
                ArmerLAttente(false);
                if (!resultat.Reussi) EchouerLaSaisie(resultat);
                else Reussir();
            });
        }

        // ------------------------------------------------------------ deux gestes distincts

        /// <summary>Le parcours exige un nouveau mot de passe : le code passe à
        /// l'écran de réinitialisation, sans requête ni essai ici.</summary>
        void PasserLaMain(string code)
        {
            // Les tentatives de l'étape sont transmises, pas remises à zéro.
            string adresse = adresseInitiale;
            // Taken before Fermer, because Cleanup resets the fields of this modal.
            int echecsSoFar = echecs;
            Action apres = surReussite;
            // Taken out of the modal so that closing does not empty it. From here on, this method
            // is responsible for it.
            UI2Auth.DefiDeCodePublic defi = DetacherLeDefi();
            Debug.Log(Prefixe + GesteTag + " geste=passe-la-main parcours=" + parcours + " chiffres=" + code.Length
                      + " echecs=" + echecsSoFar + " consequence=aucune-requete-aucun-essai");
            // On quitte l'étape pour ne laisser aucune sous-couche masquée.
            surReussite = null;
            if (!Fermer()) {
                // Cette modale n'est pas au sommet : on restaure l'état.
                Debug.LogWarning(Prefixe + GesteTag + " passe-la-main=differee cause=modale-non-sommet");
                // Closing was refused, so the callback and the challenge are put back exactly as
                // they were.
                surReussite = apres;
                defiPublic = defi;
                return;
            }
            if (UI2ResetModal.OuvrirLeNouveauMotDePasseAvecDefi(
                    adresse, code, echecsSoFar, apres, defi))
                return;
            // The reset screen did not take the challenge, so it is emptied here. No other owner
            // is left.
            if (defi != null) defi.Vider();
            // Repli : une modale de connexion avec l'adresse reprise.
            Debug.LogWarning(Prefixe + GesteTag + " passe-la-main=refusee parcours=" + parcours
                             + " consequence=retour-connexion");
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion,
                apres, adresse);
        }

        void EchouerLaSaisie(UI2Auth.Resultat resultat)
        {
            // Runs before any branch, so an expired code or an expired session is recorded even
            // for refusals handled by the linking path.
            NoterLeMotif(resultat);
            // Les refus propres à la liaison ont leur propre traitement.
            if (UI2Auth.ParcoursExigeUnPorteur(parcours)
                && TraiterUnRefusDeLiaison(resultat)) return;
            // Only a refused code counts as a failure. An expired code instead makes a resend
            // available at once, by setting the local availability to time zero.
            if (resultat.motif == UI2Auth.Motif.CodeRefuse) echecs++;
            else if (resultat.motif == UI2Auth.Motif.CodeExpire) renvoiDisponibleA = 0f;
            Dire(UI2Auth.Phrase(resultat.motif, resultat.Secondes, UI2Strings.CurrentLanguageCode()));
            // A wrong code is cleared for retyping. Other refusals leave the entry as it is.
            if (resultat.motif == UI2Auth.Motif.CodeRefuse && saisie != null) saisie.Effacer();
            PoserLeRenvoi();
            RafraichirLeBouton();
            Debug.Log(Prefixe + GesteTag + " refus=" + resultat.motif + " echecs=" + echecs
                      + " renvoi=" + (RenvoiMisEnEvidence ? "en-evidence" : "normal"));
        }

        /// <summary>Route les motifs que seul le parcours de liaison rend
        /// pertinents. Retourne false pour les refus partagés.</summary>
        bool TraiterUnRefusDeLiaison(UI2Auth.Resultat resultat)
        {
            // Une cession demandée ne survit pas à un refus.
            if (porteur != null) porteur.RenoncerALaCession();
            string phrase = UI2Auth.Phrase(
                resultat.motif, resultat.Secondes,
                UI2Strings.CurrentLanguageCode());
            switch (resultat.motif)
            {
                // L'adresse est reprise sur l'écran de saisie.
                case UI2Auth.Motif.MotDePasseTropFaible:
                case UI2Auth.Motif.DemandeRemplacee:
                    Debug.Log(Prefixe + GesteTag + " refus=" + resultat.motif
                              + " consequence=retour-a-la-saisie adresse=reprise"
                              + " mot-de-passe=vide");
                    RevenirALaSaisie(phrase);
                    return true;
                case UI2Auth.Motif.DejaLie:
                    ConclureUnCompteDejaLie(phrase);
                    return true;
                case UI2Auth.Motif.AdresseTenueSansVerification:
                    Dire(phrase);
                    // The code is not consumed. The entry stays intact for the second attempt
                    // after a transfer.
                    EntrerDansLEtat(EtatDeLiaison.AdresseTenue);
                    PoserLeRenvoi();
                    RafraichirLeBouton();
                    Debug.Log(Prefixe + GesteTag + " refus=adresse-tenue gestes=se-connecter|ceder"
                              + " code=non-consomme saisie=intacte");
                    return true;
                case UI2Auth.Motif.EmailDejaPris:
                    Dire(phrase);
                    EntrerDansLEtat(EtatDeLiaison.AdressePrise);
                    PoserLeRenvoi();
                    RafraichirLeBouton();
                    Debug.Log(Prefixe + GesteTag + " refus=adresse-prise geste=se-connecter");
                    return true;
            }
            // Refusals shared with the other flows go on to the common handling in
            // EchouerLaSaisie.
            return false;
        }

        public void EntrerDansLEtat(UI2CodeModal.EtatDeLiaison etat)
        {
            etatDeLiaison = etat;
            PoserLesDeuxActions();
            // Les états d'un refus portent le focus sur l'action attendue.
            if (etat == EtatDeLiaison.AdresseTenue || etat == EtatDeLiaison.AdressePrise)
                Selectionner(boutonMeConnecter);
            else if (etat == EtatDeLiaison.CessionArmee)
                Selectionner(lienCeder);
        }

        /// <summary>Recompose la mention et les actions d'issue selon l'état : en
        /// saisie, le lien de renvoi ; sinon la rangée « se connecter » / « céder ».</summary>
        public void PoserLesDeuxActions()
        {
            // Any state other than entry replaces the resend link with the row of exit actions.
            bool attention = etatDeLiaison != EtatDeLiaison.Saisie;
            PoserLaMention(UI2Strings.CurrentLanguageCode());
            // SAISIE — le lien de renvoi sous le bouton.
            if (lienRenvoyer != null && lienRenvoyer.gameObject.activeSelf == attention)
                lienRenvoyer.gameObject.SetActive(!attention);

            // ÉTATS d'IDENTITÉ BLOQUÉE — rangée de deux.
            bool cession = etatDeLiaison == EtatDeLiaison.AdresseTenue
                        || etatDeLiaison == EtatDeLiaison.CessionArmee;
            string langue = UI2Strings.CurrentLanguageCode();
            if (rangeeDeuxActions != null && rangeeDeuxActions.gameObject.activeSelf != attention)
                rangeeDeuxActions.gameObject.SetActive(attention);
            if (boutonMeConnecter != null && boutonMeConnecter.label != null && attention) {
                boutonMeConnecter.label.text = UI2Strings.Resolve(
                    etatDeLiaison == EtatDeLiaison.AdressePrise
                        ? "ui2_code_me_connecter"
                        : "ui2_code_me_connecter_a_ce_compte",
                    langue, "SIGN IN");
            }
            if (lienCeder != null)
            {
                // CÉDER retire l'adresse de l'autre compte — le style destructif.
                lienCeder.gameObject.SetActive(cession);
                if (lienCeder.label != null && cession)
                    lienCeder.label.text = UI2Strings.Resolve(
                        etatDeLiaison == EtatDeLiaison.CessionArmee
                            ? "ui2_code_retirer_et_lier_confirmer" : "ui2_code_retirer_et_lier",
                        langue, "REMOVE IT AND LINK IT HERE");
            }
            if (avertissementCession != null)
            {
                bool armee = etatDeLiaison == EtatDeLiaison.CessionArmee;
                avertissementCession.gameObject.SetActive(armee);
                if (armee) avertissementCession.text = UI2Strings.Resolve(
                    "ui2_liaison_cession_avertissement", langue,
                    "The other account will no longer be able to sign in with this address.");
            }
            // Runs after the children have been toggled, because the height is summed from the
            // active buttons.
            TenirLaHauteurDeLaRangee();
            // Buttons have just appeared or disappeared, so the navigation chain is rebuilt.
            RecoudreLaNavigation();
        }

        /// <summary>La hauteur de la RANGÉE suit ses enfants actifs, marges et
        /// espacement compris.</summary>
        void TenirLaHauteurDeLaRangee()
        {
            if (rangeeDeuxActions == null) return;
            rangeeDeuxActions.TryGetComponent<VerticalLayoutGroup>(out VerticalLayoutGroup group);
            float hauteurDemandee = 0f;
            int actives = 0;
            for (int i = 0; i < rangeeDeuxActions.childCount; i++) {
                RectTransform bouton = rangeeDeuxActions.GetChild(i) as RectTransform;
                if (bouton == null || !bouton.gameObject.activeSelf) continue;
                // Uses each child's sizeDelta.y, so it is accurate only while the children use
                // fixed heights.
                hauteurDemandee += bouton.sizeDelta.y;
                actives++;
            }
            // The group's padding and gaps are added. For example, two active buttons of 60,
            // padding 10 + 10 and spacing 8 give 60 + 60 + 20 + 8 = 148. With no active child the
            // height is just the padding.
            if (group != null)
                hauteurDemandee += group.padding.top + group.padding.bottom
                                   + Mathf.Max(0, actives - 1) * group.spacing;
            // Written only on a real change, so a layout rebuild is not requested every time the
            // row is laid out.
            if (!Mathf.Approximately(rangeeDeuxActions.sizeDelta.y, hauteurDemandee)) {
                rangeeDeuxActions.sizeDelta = new Vector2(
                    rangeeDeuxActions.sizeDelta.x, hauteurDemandee);
                LayoutRebuilder.MarkLayoutForRebuild(rangeeDeuxActions);
            }
        }

        /// <summary>Ferme l'écran et ouvre la connexion avec l'adresse reprise.</summary>
        public void MeConnecterACeCompte()
        {
            if (gesteEnCours) return;
            string adresse = adresseInitiale;
            Action apres = surReussite;
            // Cleared before closing, because Cleanup would otherwise drop it. It is restored if
            // closing fails.
            surReussite = null;
            if (!Fermer()) { surReussite = apres; return; }
            Debug.Log(Prefixe + GesteTag + " geste=se-connecter-a-ce-compte adresse=reprise");
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, apres, adresse);
        }

        /// <summary>
        /// Transfert de l'adresse : 1ᵉʳ geste = avertissement ARMÉ (aucune requête) ;
        /// 2ᵉ geste = la cession est demandée au porteur et le code est revalidé.
        /// </summary>
        public void CederLAdresse()
        {
            // The transfer exists only in the linking flow with a live carrier.
            if (gesteEnCours || porteur == null) return;
            if (etatDeLiaison == EtatDeLiaison.AdresseTenue)
            { EntrerDansLEtat(EtatDeLiaison.CessionArmee);
              Debug.Log(Prefixe + GesteTag + " cession=armee consequence=avertissement-dit"); return; }
            // From any state other than "held" or "armed", the press does nothing.
            if (etatDeLiaison != EtatDeLiaison.CessionArmee) return;
            // The request is recorded on the carrier, and Valider then sends the same code that
            // was already typed.
            porteur.DemanderLaCession();
            Debug.Log(Prefixe + GesteTag + " cession=confirmee consequence=meme-code-clef-neuve");
            // Le code déjà saisi est renvoyé avec la cession.
            Valider();
        }

        /// <summary>Retour à la SAISIE de l'adresse sur l'écran de connexion,
        /// adresse reprise. Si ce retour est impossible, la raison de
        /// l'indisponibilité est annoncée quand elle est connue.</summary>
        public void RevenirALaSaisie(string refus)
        {
            if (gesteEnCours) return;
            // Read before closing, because Cleanup frees the carrier.
            bool fraiche = porteur != null && porteur.Inscription;
            string adresse = porteur != null ? porteur.Adresse : adresseInitiale;
            Action apres = surReussite;
            surReussite = null;
            if (!Fermer()) { surReussite = apres; Debug.LogWarning(Prefixe + GesteTag + " retour-a-la-saisie=differe cause=modale-non-sommet"); return; }
            if (!UI2LoginModal.RevenirALaSaisie(fraiche, apres, adresse, refus))
            {
                // These capability names follow the rule above: registration for a new account,
                // linking otherwise.
                string capaciteHote = fraiche ? "account_register" : "account_link";
                bool raisonEnonce = false;
                if (!UI2Capabilities.IsAvailable(capaciteHote))
                    raisonEnonce = UI2Bandeau.AnnoncerLaRaison(
                        UI2Capabilities.ResolveReasonCode(capaciteHote), null);
                Debug.LogWarning(Prefixe + GesteTag + " retour-a-la-saisie=refuse cause=etape-1-indisponible"
                               + " consequence=ecran-d-appel raison-dite=" + (raisonEnonce ? 1 : 0));
            }
        }

        /// <summary>Le compte est déjà lié : annonce informative et fermeture ;
        /// la suite n'est appelée que hors inscription.</summary>
        void ConclureUnCompteDejaLie(string phrase)
        {
            bool fraiche = porteur != null && porteur.Inscription;
            Action apres = surReussite;
            surReussite = null;
            // The modal is not on top, so the reason is shown in place and the callback is kept.
            if (!Fermer()) { surReussite = apres; Dire(phrase); return; }
            Annoncer(UI2Toast.Type.Info, phrase,
                "ui2_auth_echec_deja_lie", "This account is already linked.");
            // The follow-up runs only when this is not a registration.
            if (apres != null && !fraiche) apres();
        }

        /// <summary>L'annonce par toast — repli sur le bandeau si le toast n'a pu
        /// s'afficher. <paramref name="quandLaPileSePose"/> diffère l'annonce
        /// jusqu'à ce que la pile des écrans se pose.</summary>
        static void Annoncer(UI2Toast.Type type, string texte,
                             string termeDeRepli, string repli,
                             bool quandLaPileSePose = false)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string titre = type == UI2Toast.Type.Succes
                ? UI2Strings.Resolve("ui2_toast_succes", langue, "Success!")
                : UI2Strings.Resolve("ui2_toast_info", langue, "Info");
            // The delayed variant waits for the screen stack to settle before showing the toast.
            bool affiche = quandLaPileSePose
                ? UI2Toasts.MontrerQuandLaPileSePose(type, titre, texte)
                : UI2Toasts.Montrer(type, titre, texte, null);
            // If no toast could be shown, the same message goes to the banner.
            if (!affiche)
                UI2Bandeau.Annoncer(termeDeRepli, repli, false);
        }

        void Selectionner(UI2ButtonStyle entree)
        {
            // Focus is moved only while playing, on an active target, and when this modal is the
            // top open menu, so it is never taken from another screen.
            if (!Application.isPlaying || entree == null
                || !entree.gameObject.activeInHierarchy || !IsOpen || !IsTopMenu()) return;
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(entree.gameObject);
        }

        /// <summary>Mention du pavé : affichée seulement si le parcours en a une et
        /// que l'écran est en état de saisie.</summary>
        void PoserLaMention(string langue)
        {
            if (mention == null) return;
            string terme = TermeDeLaMention(parcours);
            // The mention shows only in the entry state and only for a flow that defines a term.
            bool affiche = !string.IsNullOrEmpty(terme)
                && etatDeLiaison == EtatDeLiaison.Saisie;
            if (affiche)
            mention.text = UI2Strings.Resolve(terme, langue,
                "Never share this code with anyone.");
            // SetActive is called only on a real change.
            if (mention.gameObject.activeSelf != affiche)
                mention.gameObject.SetActive(affiche);
        }

        /// <summary>Le pied : la légende se pose seulement si son terme est non
        /// vide ; le lien de sortie prend le terme du parcours.</summary>
        void PoserLePied(string langue)
        {
            if (legendeDePied != null) {
                string termeDePied = TermeDeLaLegendeDePied(parcours);
                bool legende = !string.IsNullOrEmpty(termeDePied);
                if (legende)
                    legendeDePied.text = UI2Strings.Resolve(termeDePied, langue,
                        "OTHER SIGN-IN METHODS");
                if (legendeDePied.gameObject.activeSelf != legende)
                    legendeDePied.gameObject.SetActive(legende);
            }
            if (lienAutresMethodes != null && lienAutresMethodes.label != null)
                lienAutresMethodes.label.text = UI2Strings.Resolve(
                    TermeDuLienDePied(parcours), langue, "BACK");
        }

        void NoterLeMotif(UI2Auth.Resultat resultat)
        {
            if (resultat.motif == UI2Auth.Motif.CodeExpire) codeMort = true;
            if (resultat.motif == UI2Auth.Motif.SessionExpiree)
            {
                sessionExpiree = true;
                ArmerLAttente(false);
                Debug.Log(Prefixe + GesteTag + " session=expiree parcours=" + parcours + " echecs=" + echecs
                          + " saisie=" + (saisie != null ? saisie.Code.Length : 0)
                          + "-chiffres consequence=cta-devient-re-connexion");
            }
        }

        void ArmerLeDelaiImpose(UI2Auth.Resultat resultat)
        {
            if (resultat.motif != UI2Auth.Motif.TropDeDemandesDeCode) return;
            // A refusal without a retry delay falls back to the local 60 s.
            float secondes = resultat.Secondes > 0 ? resultat.Secondes : DelaiDeRenvoi;
            renvoiBloqueJusqua = Time.unscaledTime + secondes;
            Debug.Log(Prefixe + GesteTag + " renvoi=bloque secondes=" + secondes
                      + " source=" + (resultat.Secondes > 0 ? "retry-after" : "plancher-local"));
        }

        /// <summary>Renvoyer le CODE, jamais recommencer l'adresse. En liaison le
        /// renvoi passe par le porteur.</summary>
        public void Renvoyer()
        {
            if (gesteEnCours) return;
            // A closed capability refuses the resend and shows its reason.
            if (!ParcoursOuvert(parcours)) { Refuser(lienRenvoyer); return; }
            // The delay has not run out, so the link only signals the refusal. No message is shown
            // and no request is made.
            if (!RenvoiDisponible(Time.unscaledTime)) { if (lienRenvoyer != null) lienRenvoyer.Refuse(); return; }
            ArmerLAttente(true);
            Dire(string.Empty);
            int mien = generation;
            DemanderLeCode(resultat => {
                if (mien != generation) return;
                ArmerLAttente(false);
                if (!resultat.Reussi) RenvoiRefuse(resultat); else RenvoiReussi();
            });
        }

        void RenvoiReussi()
        {
            // A fresh code after an expired one restarts the failure count. After a plain resend
            // the count is kept.
            if (codeMort) { echecs = 0; codeMort = false; }
            renvoiDisponibleA = Time.unscaledTime + DelaiDeRenvoi;
            // A successful send lifts any block imposed by the server.
            renvoiBloqueJusqua = 0f;
            // Le code déjà entré est périmé.
            if (saisie != null) saisie.Effacer();
            DireUneArrivee(UI2Strings.Resolve(TermeDuRenvoi(parcours),
                UI2Strings.CurrentLanguageCode(), "A code is on its way."));
            PoserLeRenvoi();
            RafraichirLeBouton();
            Debug.Log(Prefixe + GesteTag + " renvoi=accepte echecs=" + echecs
                      + " renvoi-en-evidence=" + (RenvoiMisEnEvidence ? 1 : 0));
        }

        void RenvoiRefuse(UI2Auth.Resultat resultat)
        {
            NoterLeMotif(resultat);
            // Un compte déjà lié se conclut comme à la confirmation.
            if (UI2Auth.ParcoursExigeUnPorteur(parcours)
                && resultat.motif == UI2Auth.Motif.DejaLie)
            { ConclureUnCompteDejaLie(UI2Auth.Phrase(resultat.motif,
                  resultat.Secondes, UI2Strings.CurrentLanguageCode())); return; }
            // Only a too-many-requests refusal starts a server-imposed block.
            ArmerLeDelaiImpose(resultat);
            Dire(UI2Auth.Phrase(resultat.motif, resultat.Secondes, UI2Strings.CurrentLanguageCode()));
            PoserLeRenvoi();
            RafraichirLeBouton();
        }

        /// <summary>Revenir à la connexion par mot de passe ; en liaison, retour à la saisie.</summary>
        public void AutresMethodes()
        {
            if (gesteEnCours) return;
            if (UI2Auth.ParcoursExigeUnPorteur(parcours))
            {
                RevenirALaSaisie(null);
                return;
            }
            string adresse = adresseInitiale;
            // Closing failed, so no sign-in screen is opened on top of this one.
            if (!Fermer()) return;
            // No callback is passed, so the caller's follow-up is dropped on this path.
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, null, adresse);
        }

        // Un geste refusé signale le bouton et dit la raison de la capacité fermée.
        void Refuser(UI2ButtonStyle style)
        {
            if (style != null) style.Refuse();
            Dire(UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(
                UI2Auth.CapaciteDuParcours(parcours))));
        }

        void Reussir()
        {
            // The failure count and expiry mark are reset before closing.
            echecs = 0;
            codeMort = false;
            Action apres = surReussite;
            surReussite = null;
            // Read before LibererLePorteur and Fermer, because both change the state these values
            // come from.
            bool liste = UI2Auth.ParcoursExigeUnPorteur(parcours);
            bool enAttente = AnnonceAttendLaPile(parcours);
            Debug.Log(Prefixe + GesteTag + " resultat=ok parcours=" + parcours + " suite=" + (apres != null ? "armee" : "aucune"));
            // La fermeture d'abord évite de superposer deux écrans.
            if (!Fermer()) { surReussite = apres; Debug.LogWarning(Prefixe + GesteTag + " suite=differee cause=modale-non-sommet"); return; }
            LibererLePorteur();
            // The caller's follow-up runs before the success toast is queued.
            if (apres != null) apres();
            if (liste) Annoncer(UI2Toast.Type.Succes, UI2Strings.Resolve("ui2_liaison_reussie",
                UI2Strings.CurrentLanguageCode(), "Account linked! Your address is verified."),
                "ui2_liaison_reussie", "Account linked! Your address is verified.",
                enAttente);
        }

        // --------------------------------------------------------------- l'état d'écran

        void ArmerLAttente(bool actif)
        {
            gesteEnCours = actif;
            // Locks the whole form while a request is in flight.
            if (groupeFormulaire != null) groupeFormulaire.interactable = !actif;
            // The label is refreshed here because its wording depends on the busy and expired
            // states.
            if (libelleValider != null) libelleValider.text = LibelleDuBouton(UI2Strings.CurrentLanguageCode());
            RafraichirLeBouton();
        }

        /// <summary>Recompose le libellé et la mise en évidence du renvoi — appelé aussi
        /// à chaque image, pour que le compte à rebours défile sans se figer.</summary>
        public void PoserLeRenvoi()
        {
            float secondes = SecondesAvantRenvoi(Time.unscaledTime);
            bool dispo = secondes <= 0f;
            string langue = UI2Strings.CurrentLanguageCode();
            // Rounded up like Horloge, so the cached second matches the one shown. 59.2 s is
            // cached as 60.
            int seconde = Mathf.CeilToInt(secondes);
            // Le texte n'est reformaté qu'à la seconde visible, à la langue ou à
            // l'état réellement changés.
            if (seconde == secondeRenvoiMontree && langue == langueRenvoiMontree
                && gesteEnCours == gesteRenvoiMontre
                && RenvoiMisEnEvidence == evidenceRenvoiMontree)
                return;
            // These fields are refreshed only after the early return, so they always describe what
            // is currently on screen.
            secondeRenvoiMontree = seconde;
            langueRenvoiMontree = langue;
            gesteRenvoiMontre = gesteEnCours;
            evidenceRenvoiMontree = RenvoiMisEnEvidence;
            if (libelleRenvoyer != null) libelleRenvoyer.text = dispo
                ? UI2Strings.Resolve("ui2_code_renvoyer", langue, "RESEND CODE")
                : string.Format(UI2Strings.Resolve("ui2_code_renvoyer_dans", langue, "RESEND CODE — {0}"), Horloge(secondes));
            // The link stays unusable while a request is in flight, even when the delay has run
            // out.
            if (lienRenvoyer != null) lienRenvoyer.SetUsable(dispo && !gesteEnCours);
            PoserLaMiseEnEvidence();
        }

        /// <summary>Encre pleine + lueur quand le renvoi est mis en évidence,
        /// encre assourdie sinon.</summary>
        void PoserLaMiseEnEvidence()
        {
            bool enEvidence = RenvoiMisEnEvidence;
            if (libelleRenvoyer != null)
                libelleRenvoyer.color = enEvidence ? UI2Clair.Encre : UI2Clair.EncreDouce;
            // Sans image assignée, seule l'encre porte la mise en évidence.
            if (lueurRenvoi == null) return;
            // The glow image carries only the highlight. It is never used for the countdown.
            lueurRenvoi.enabled = enEvidence;
        }
        /// <summary>
        /// Rounds up, so a fraction still shows a full second. For example, 75.2 s gives 76 s,
        /// which shows "1:16". 0.4 s gives "0:01". Zero or a negative value gives "0:00".
        /// </summary>
        public static string Horloge(float secondes)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(secondes));
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        public void DireUneArrivee(string texte)
        {
            // The flag stops Dire from shaking the form, since an arrival is not a refusal.
            arriveeEnCours = true;
            Dire(texte);
            arriveeEnCours = false;

            bool montree = !string.IsNullOrEmpty(texte);
            if (boiteArrivee != null && messageArrivee != null)
            {
                messageArrivee.text = texte ?? string.Empty;
                // Dire has just hidden the arrival box. It is shown again here with its own text.
                boiteArrivee.gameObject.SetActive(montree);
                // L'arrivée a sa propre boîte : la boîte du refus se cache.
                if (boiteMessage != null) boiteMessage.gameObject.SetActive(false);
                else if (message != null) message.gameObject.SetActive(false);
            }
            else if (message != null)
            {
                // Without an arrival box the shared message field is used, and its colour is
                // switched from the danger colour Dire just set to the normal ink.
                message.color = UI2Clair.Encre;
            }
        }

        public void Dire(string texte)
        {
            if (message == null) return;
            // Every message starts in the danger colour. DireUneArrivee changes it back
            // afterwards.
            message.color = UI2Clair.DangerTexte;
            bool montre = !string.IsNullOrEmpty(texte);
            message.text = texte ?? string.Empty;
            (boiteMessage != null ? boiteMessage.gameObject : message.gameObject).SetActive(montre);
            // A refusal or an empty message always hides the arrival box.
            if (boiteArrivee != null) boiteArrivee.gameObject.SetActive(false);
            if (montre && !arriveeEnCours)
            {
                Tween secousse = UI2Motion.Secouer(cartoucheSecouee, gameObject);
                UI2ModaleHauteurVivante hauteurVivante = cartoucheSecouee != null
                    ? cartoucheSecouee.GetComponent<UI2ModaleHauteurVivante>() : null;
                // When the shake ends the live height is reset. The check inside the callback
                // covers a component destroyed while the shake was running.
                if (secousse != null && hauteurVivante != null)
                    secousse.OnComplete(() => { if (hauteurVivante != null) hauteurVivante.Reposer(); });
            }
            RecoudreLaNavigation();
        }

        /// <summary>Sort une boîte de message de la rangée du pied quand elle
        /// partage le parent du bloc « autres méthodes » : elle prend la place de
        /// ce conteneur dans le volume qui l'englobe.</summary>
        void DeplacerHorsDeLaRangeeDuPied(RectTransform boite)
        {
            if (boite == null) return;
            GameObject legende = blocAutresMethodes != null ? blocAutresMethodes
                               : lienAutresMethodes != null ? lienAutresMethodes.gameObject : null;
            // Acts only when the box shares its parent with the footer block. Otherwise the box is
            // left where it is.
            if (legende == null || boite.transform.parent == null || legende.transform.parent != boite.transform.parent)
                return;
            RectTransform conteneur = (RectTransform)boite.transform.parent;
            RectTransform volume = conteneur.parent as RectTransform;
            if (volume == null) return;
            // The box takes the container's position among its new siblings. For example, if the
            // container is child 3 of the volume, the box becomes child 3 and the container moves
            // to 4.
            int rang = conteneur.GetSiblingIndex();
            boite.SetParent(volume, false);
            boite.SetSiblingIndex(rang);
            // Re-centred because the anchors set for the footer row no longer apply in the new
            // parent.
            boite.anchorMin = new Vector2(0.5f, 0.5f);
            boite.anchorMax = new Vector2(0.5f, 0.5f);
            boite.anchoredPosition = Vector2.zero;
            Debug.Log(Prefixe + GesteTag + " bande=" + boite.name
                      + " sortie=rangee-du-pied rang=" + rang
                      + " consequence=le-pied-reste-entier-sous-un-refus");
        }

        /// <summary>Sort les boîtes de refus et d'arrivée de la rangée du pied.</summary>
        public void SortirLaBandeDeRefusDeLaRangeeDuPied()
        {
            DeplacerHorsDeLaRangeeDuPied(boiteMessage);
            DeplacerHorsDeLaRangeeDuPied(boiteArrivee);
        }

        // ---------------------------------------------------------- navigation clavier

        /// <summary>
        /// Chaîne fermée pour le clavier/manette : case du code → pavé → validation
        /// → renvoi → actions d'issue → « autres méthodes » → prompts. Appelée à chaque
        /// affichage : les liens peuvent naître ou disparaître.
        /// </summary>
        public void RecoudreLaNavigation()
        {
            List<Selectable> chaine = new List<Selectable>();
            Ajouter(chaine, saisie != null ? saisie.champ : null);
            // The keypad joins the chain only when it is shown and its entry is active.
            bool paveDansLaChaine = pave != null && pave.EstVisible && pave.Entree != null && pave.Entree.gameObject.activeInHierarchy;
            int indexPave = -1;
            // The keypad's position is recorded before it is added, so its neighbours can be found
            // later.
            if (paveDansLaChaine) { indexPave = chaine.Count; Ajouter(chaine, pave.Entree); }
            Ajouter(chaine, Sel(boutonValider));
            Ajouter(chaine, Sel(lienRenvoyer));
            Ajouter(chaine, Sel(boutonMeConnecter));
            Ajouter(chaine, Sel(lienCeder));
            Ajouter(chaine, Sel(lienAutresMethodes));
            Ajouter(chaine, Sel(promptRetour));
            Ajouter(chaine, Sel(promptValider));

            for (int i = 0; i < chaine.Count; i++)
            {
                Navigation n = chaine[i].navigation;
                n.mode = Navigation.Mode.Explicit;
                // The ends wrap around: up from the first item goes to the last, and down from the
                // last goes to the first. With a single item, both point to itself.
                n.selectOnUp = i > 0 ? chaine[i - 1] : chaine[chaine.Count - 1];
                n.selectOnDown = i < chaine.Count - 1 ? chaine[i + 1] : chaine[0];
                chaine[i].navigation = n;
            }
            // Les deux actions d'issue sont reliées horizontalement.
            Selectable moi = Sel(boutonMeConnecter), ceder = Sel(lienCeder);
            // The sideways link is set only when both exit actions are in the chain.
            if (moi != null && ceder != null && chaine.Contains(moi) && chaine.Contains(ceder))
            {
                Navigation n = moi.navigation; n.selectOnRight = ceder; moi.navigation = n;
                Navigation m = ceder.navigation; m.selectOnLeft = moi; ceder.navigation = m;
            }

            if (indexPave < 0 || chaine.Count == 0) return;
            // The neighbours wrap too. For example, with the keypad at index 1 of 5, the previous
            // item is 0 and the next is 2. With the keypad alone, both are the keypad.
            Selectable prec = chaine[(indexPave + chaine.Count - 1) % chaine.Count];
            Selectable suiv = chaine[(indexPave + 1) % chaine.Count];
            pave.CoudreLaGrille();
            pave.CoudreDansLaChaine(prec, suiv);
        }

        static Selectable Sel(Component c)
        {
            return c != null ? c.GetComponent<Selectable>() : null;
        }

        static void Ajouter(List<Selectable> liste, Selectable entree)
        {
            // Inactive entries and duplicates are skipped, so the chain has no dead stops and no
            // repeated item.
            if (entree != null && entree.gameObject.activeInHierarchy && !liste.Contains(entree))
                liste.Add(entree);
        }

        // ------------------------------------------------------------- fermeture

        public bool Fermer()
        {
            if (Application.isPlaying)
            {
                // While playing, only the top open menu can close. A false result lets callers
                // restore what they took before closing.
                if (!IsOpen || !IsTopMenu()) return false;
            }
            // Un parcours public périme ses demandes en vol et libère son défi.
            if (UI2Auth.ParcoursPublic(parcours)) { generation++; LibererLeDefi(); }
            UI2Menus.CloseTop();
            return true;
        }

        // ---------------------------------------------------- cycle de vie ouvert

        void Update()
        {
            // Only the top open menu polls the countdown, the paste shortcut and cancel.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            PoserLeRenvoi();
            CollerAuClavierSansFocus();
            if (!ReadCancelDown()) return;
            // The entry can consume the cancel press itself, and then the screen stays open.
            if (saisie != null && saisie.AbsorbeLAnnulation()) return;
            FermerParLeJoueur();
        }

        public void FermerParLeJoueur()
        {
            // Leaving a linking flow has its own steps, described on QuitterLaLiaisonParLeJoueur.
            if (UI2Auth.ParcoursExigeUnPorteur(parcours))
            { QuitterLaLiaisonParLeJoueur(); return; }
            // Closing during a request is allowed. The generation change makes the answer be
            // ignored.
            if (gesteEnCours) Debug.Log(Prefixe + GesteTag + " fermeture=pendant-un-geste parcours=" + parcours + " consequence=rappel-desarme");
            Fermer();
        }

        /// <summary>
        /// Quitter la liaison : retenu tant qu'une confirmation est en vol ; une
        /// cession armée se désarme d'abord ; sinon retour à la saisie.
        /// </summary>
        void QuitterLaLiaisonParLeJoueur()
        {
            // Escape is held back while the linking confirmation awaits its answer. The player is
            // told the answer is on its way.
            if (confirmationEnVol)
            {
                if (promptRetour != null) promptRetour.Refuse();
                DireUneArrivee(UI2Strings.Resolve("ui2_reset_attendre_la_reponse",
                    UI2Strings.CurrentLanguageCode(), "Hold on — the answer is on its way."));
                Debug.Log(Prefixe + GesteTag + " fermeture=retenue cause=confirmation-de-liaison-en-vol");
                return;
            }
            // Escape first disarms an armed transfer and goes back to the "held" state. The modal
            // stays open.
            if (etatDeLiaison == EtatDeLiaison.CessionArmee)
            {
                EntrerDansLEtat(EtatDeLiaison.AdresseTenue);
                Debug.Log(Prefixe + GesteTag + " cession=desarmee cause=echap");
                return;
            }
            // The busy state is released first, because RevenirALaSaisie does nothing while a
            // request is marked in flight.
            if (gesteEnCours) ArmerLAttente(false);
            RevenirALaSaisie(null);
        }

        public override void Cleanup()
        {
            // Pending callbacks are invalidated before anything else is reset.
            generation++;
            LibererLeDefi();
            surReussite = null;
            adresseInitiale = string.Empty;
            LibererLePorteur();
            DesabonnerDeLaBascule();
            ArmerLAttente(false);
            // Vider runs after LibererLePorteur, so it finds no carrier to touch.
            Vider();
            base.Cleanup();
        }

        protected override void OnDestroy()
        {
            // Pending callbacks are invalidated so they never reach a destroyed object. The static
            // event is left as well.
            generation++;
            LibererLeDefi();
            DesabonnerDeLaBascule();
            base.OnDestroy();
        }

        static void SetTexte(TextMeshProUGUI cible, string terme, string langue)
        {
            // An empty term leaves the text as it is, and a missing translation keeps the current
            // text.
            if (cible != null && !string.IsNullOrEmpty(terme))
                cible.text = UI2Strings.Resolve(terme, langue, cible.text);
        }
    }
}
