/*
 * Drives the social screen. A four-entry rail switches between a friends list, a private-message
 * view (either a conversation list or one open thread), a requests-and-invitations view, and an
 * add-a-friend view. Init consumes the static routing that callers set, paints, requests data from
 * the backend client and subscribes to model events. Those events and most gestures end in Poser,
 * which repaints the current tab in one pass; during play a repaint can instead be deferred to
 * Update through peintureDemandee. Every button hookup is kept in per-object link registries so it
 * can be unhooked and rehooked, while Requests rows come from pools and are presented a few per
 * frame, guarded by a fingerprint.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SOLVEDEX.UI2.UI2EscouadeActions;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran social : la liste d'amis, les conversations privées, les demandes et invitations,
    /// et l'ajout d'un ami. Un rail de quatre pieds choisit la vue.
    /// </summary>
    public sealed class UI2SocialScreen : UI2MenuBase, UI2IGlissementPropre
    {
        /// <summary>
        /// Fingerprint of the Requests tab as last built. ViderLesLignes sets it back to null,
        /// which forces the next PoserLesDemandesSelonLaCadence to rebuild every row. It is stored
        /// only when the row brick loaded, so a failed load is retried on the next pass.
        /// </summary>
        private string empreinteDemandesPeintes;
        /// <summary>
        /// How many queued Requests rows AvancerLaPresentationDesDemandes presents per frame. The
        /// navigation row counts as one of them. With 7 rows pending, presentation takes four
        /// frames: 2, 2, 2, then 1.
        /// </summary>
        private const int LignesDeDemandesParImage = 2;
        /// <summary>
        /// Pending presenter for the page-navigation row. It is kept apart from the queue so that
        /// it runs before any queued request row, and a later one replaces an earlier one.
        /// </summary>
        private System.Action presentationDeLaNavigation;
        /// <summary>
        /// True only inside the try block of PoserLesDemandesSelonLaCadence when building
        /// progressively. While it is set, PlanifierUneLigneDeDemandes queues presenters instead of
        /// running them at once.
        /// </summary>
        private bool planifierLesDemandes;
        /// <summary>
        /// Session generation captured when the Requests rows were planned. If it differs when a
        /// row is about to be presented, the pending rows are dropped and a full repaint is
        /// requested.
        /// </summary>
        private int generationDesDemandes;
        /// <summary>
        /// Player account captured with the planned Requests rows and compared ordinally with
        /// UI2Social.CompteDuJoueur before each presentation; it is reset to null whenever
        /// presentation is cancelled.
        /// </summary>
        private string compteDesDemandes;
        /// <summary>
        /// Incremented by every AnnulerLaPresentationDesDemandes. Request-button handlers compare
        /// the value they captured at wiring time with this one, so a click made after the rows
        /// were cleared does nothing.
        /// </summary>
        private int versionDesDemandes;
        /// <summary>
        /// A focus wish for a Requests row that has not been presented yet, parked while the
        /// selection waits on ancreDuFocusDemandesEnAttente. ReprendreLeFocusDesDemandesPreparees
        /// honours it only if the selection is still on that anchor.
        /// </summary>
        private FocusDesDemandes focusDemandesEnAttente;
        private GameObject ancreDuFocusDemandesEnAttente;

        public const string CatalogName = "UI2SocialScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2SocialScreen";

        /// <summary>
        /// Keys of the four rail destinations. DestinationsDuRail fixes their order, and that order
        /// also indexes TermesDesTitres, ReplisDesTitres and every array of rail buttons built in
        /// this class.
        /// </summary>
        public const string OngletAmis = "friends";
        public const string OngletChat = "chat";
        public const string OngletDemandes = "requests";
        public const string OngletAjouter = "add";
        /// <summary>
        /// These match the prefixes that this class writes inline in its Debug.Log lines, for
        /// example UI2_SOCIAL_ONGLET in ChoisirLOnglet and UI2_SOCIAL_REFUS in MontrerLaRaison.
        /// </summary>
        public const string OngletTag = "UI2_SOCIAL_ONGLET";
        public const string RefusTag = "UI2_SOCIAL_REFUS";
        public const string RepeintureTag = "UI2_SOCIAL_REPEINTURE";
        public const string GrapheTag = "UI2_SOCIAL_GRAPHE";
        /// <summary>
        /// Localization term that Poser announces when a displayed thread disappears; the English
        /// fallback is passed at the call site.
        /// </summary>
        public const string TermeFilIndisponible = "ui2_dm_fil_indisponible";
        public const string TermeInvitationDEscouadeEnvoyee = "ui2_party_invitation_envoyee";

        /// <summary>Les quatre pieds du rail.</summary>
        public static readonly string[] DestinationsDuRail =
        {
            OngletAmis, OngletChat, OngletDemandes, OngletAjouter,
        };

        /// <summary>Le seul enregistrement qui lie l'ordre du rail aux termes d'affichage.</summary>
        private static readonly string[] TermesDesTitres =
        {
            "ui2_social_onglet_amis", "ui2_social_rail_chat", "ui2_social_rail_demandes", "ui2_social_ajout_titre",
        };

        /// <summary>
        /// English fallbacks used when a title term does not resolve. This array must keep the same
        /// length and order as TermesDesTitres, since both are indexed by the rail rank.
        /// </summary>
        private static readonly string[] ReplisDesTitres =
        {
            "FRIENDS", "CHAT", "REQUESTS", "ADD A FRIEND",
        };

        /// <summary>
        /// Rail buttons. Every array built from them uses rail order (friends, chat, requests,
        /// add), which differs from the order of these fields.
        /// </summary>
        public UI2ButtonStyle ongletAmis;
        public UI2ButtonStyle ongletDemandes;
        public UI2ButtonStyle ongletAjouter;
        public UI2ButtonStyle ongletChat;
        public RectTransform railSocial;
        public RectTransform contenuSocial;
        public TextMeshProUGUI titreDeVue;
        public GameObject pastilleDemandes;
        public TextMeshProUGUI compteurDemandes;
        public GameObject pointChat;
        public TMP_InputField rechercheAmis;
        public GameObject zoneAjoutAmi;
        public UI2ButtonStyle basculeAjoutAmi;
        public UI2ZoneChatLobby chatEscouade;
        /// <summary>
        /// Set by Init and Aller before they trigger a repaint. PoserLesAmis passes it to the
        /// virtual list as both cascade flags, and Poser skips UI2Cascade.AccepterDans while it is
        /// set. Poser then clears it, so only the first repaint after a gesture carries it.
        /// </summary>
        private bool cascadeDemandee;
        public GameObject vueAmis;
        /// <summary>
        /// Unity's FormerlySerializedAs lets scene data saved under the name boutonAjouterParCode
        /// load into this field.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("boutonAjouterParCode")]
        public UI2ButtonStyle boutonAjouterParPseudo;
        public TMP_InputField champHandle;
        public RectTransform enteteEnLigne;
        public RectTransform enteteHorsLigne;
        public RectTransform listeAmis;
        public TextMeshProUGUI etatVideAmis;
        public RectTransform enteteDemandesRecues;
        public RectTransform enteteDemandesEnvoyees;
        public GameObject vueDemandes;
        public RectTransform listeDemandes;
        public TextMeshProUGUI etatVideDemandes;
        public RectTransform enteteInvitations;
        public GameObject carteDeCode;
        public TextMeshProUGUI codeDuSalon;
        public UI2ButtonStyle boutonRejoindreParCode;
        public GameObject vueAjout;
        public GameObject carteMonId;
        public TextMeshProUGUI monId;
        public UI2ButtonStyle boutonCopierMonId;
        public TextMeshProUGUI aideMonId;
        public TextMeshProUGUI compteAmis;
        public UI2ListeVirtuelle listeVirtuelle;
        public UI2MenuDeLigne menuDeLigne;
        public GameObject vueChat;
        public Image interlocuteurAvatar;
        public Image interlocuteurCamee;
        public Image interlocuteurPastille;
        public TextMeshProUGUI interlocuteurNom;
        public TextMeshProUGUI interlocuteurStatut;
        public RectTransform filDeConversation;
        public TextMeshProUGUI etatVideChat;
        public TMP_InputField champDeSaisie;
        public UI2ButtonStyle boutonEnvoyer;
        public UI2ButtonStyle boutonRapide;
        public UI2MenuRapide menuRapide;
        public UI2SeparateurDeFil gabaritSeparateur;
        /// <summary>
        /// Set by Poser when the Chat tab still shows a room but UI2MessagesPrives has none open
        /// any more. Poser clears it at the end of the same pass after announcing
        /// TermeFilIndisponible, and Cleanup also resets it.
        /// </summary>
        [NonSerialized] private bool filParti;
        public RectTransform colonneConversations;
        public RectTransform zoneDuFil;
        public UI2ButtonStyle boutonRetour;
        public RectTransform listeConversations;
        public TextMeshProUGUI etatVideConversations;
        public TextMeshProUGUI raison;
        public UI2ButtonStyle promptFermer;
        /// <summary>
        /// Guards CablerUneFois, which both OnSetup and Init call, so the wiring happens only once
        /// per instance.
        /// </summary>
        private bool cable;
        /// <summary>
        /// The friend shown in the thread header. When it is null, CorrespondantDuFil falls back to
        /// the conversation list or to UI2Social.Interlocuteur.
        /// </summary>
        private UI2Social.Ami? correspondant;

        /// <summary>Le panneau qui glisse à l'entrée : le cartouche du voile modal.</summary>
        private RectTransform panneauQuiGlisse;
        public override bool SeFermeAuClicHorsDuPanneau => true;

        // UI2IGlissementPropre : le panneau central glisse à l'entrée.
        public float AmplitudeDeGlissementPropre => 72f;
        public RectTransform PieceQuiGlisse => PanneauQuiGlisse();
        public float DureeDEntreePropre => 0.22f;

        /// <summary>
        /// Caches the cartouche of the first UI2VoileModal found among the children, inactive ones
        /// included. Only a non-null result is kept, so when no veil is found the method returns
        /// null and searches again on the next call.
        /// </summary>
        private RectTransform PanneauQuiGlisse()
        {
            if (panneauQuiGlisse == null)
            {
                UI2VoileModal voile = GetComponentInChildren<UI2VoileModal>(true);
                panneauQuiGlisse = voile != null ? voile.cartouche : null;
            }
            return panneauQuiGlisse;
        }

        /// <summary>Le rang d'une destination sur le rail. Une clé inconnue tombe sur Amis : on
        /// n'ouvre jamais une vue sur du vide.</summary>
        public static int RangDeLaDestination(string cle)
        {
            // The comparison is string.Equals, which is ordinal and case-sensitive. "requests"
            // returns 2, while "Requests" or null returns 0.
            for (int i = 0; i < DestinationsDuRail.Length; i++)
            {
                if (string.Equals(DestinationsDuRail[i], cle)) return i;
            }
            return 0;
        }

        /// <summary>Le pied de rail demandé par le reste du jeu pour la prochaine ouverture ;
        /// l'écran le consomme une fois.</summary>
        public static string ProchainOnglet { get; set; }

        /// <summary>La route d'une ouverture pas encore reçue : l'appelant pose la route avant
        /// d'ouvrir, l'écran la consomme une fois à l'ouverture.</summary>
        public static bool ProchaineInvitationDEscouade { get; set; }

        /// <summary>Vrai quand les actions deviennent « Inviter dans l'escouade ».</summary>
        public bool InvitationDEscouade { get; private set; }

        /// <summary>
        /// Vrai quand l'écran a été ouvert par un siège libre de l'escouade. Posé à l'ouverture.
        /// </summary>
        public bool OuvertParUnSiegeLibre { get; private set; }

        /// <summary>
        /// L'écran sert l'escouade quand un siège libre l'a ouvert, ou quand le joueur n'est
        /// pas dans un salon.
        /// </summary>
        public static bool InviterVersLEscouade(bool ouvertParUnSiegeLibre) =>
            ouvertParUnSiegeLibre || !UI2Social.EstDansUnSalon;

        /// <summary>
        /// Called at the start of Init, before base.Init. Clearing the static makes the route apply
        /// to this opening only; a later opening without the route is a plain one.
        /// </summary>
        private void ConsommerLaRouteDOuverture()
        {
            OuvertParUnSiegeLibre = ProchaineInvitationDEscouade;
            ProchaineInvitationDEscouade = false;
            InvitationDEscouade = InviterVersLEscouade(OuvertParUnSiegeLibre);
        }

        /// <summary>
        /// Relit la route : l'escouade peut naître ou se fermer pendant que l'onglet est ouvert.
        /// Vrai quand la route a changé et que le peintre doit reprendre.
        /// </summary>
        private bool RelireLaRoute()
        {
            // Only the lobby half of the rule can change after opening, because
            // OuvertParUnSiegeLibre stays fixed until the next Init.
            bool maintenant = InviterVersLEscouade(OuvertParUnSiegeLibre);
            if (maintenant == InvitationDEscouade) return false;
            InvitationDEscouade = maintenant;
            return true;
        }

        /// <summary>
        /// Le geste d'un pied du rail : change d'onglet, puis pose le focus dans le contenu.
        /// </summary>
        public void Aller(string destination)
        {
            // The flag is set first so that the repaint ChoisirLOnglet triggers carries it. If the
            // key is already the current tab, ChoisirLOnglet returns without repainting, but focus
            // still moves to the first content entry.
            cascadeDemandee = true;
            ChoisirLOnglet(destination);
            PoserLeFocusDansLeContenu();
        }

        /// <summary>
        /// These expose the live lists built by the last paint, as IList references to the same
        /// objects rather than copies.
        /// </summary>
        public IList<UI2FileDesDemandes.Entree> FileDesDemandes => fileDesDemandes;

        /// <summary>
        /// Written by PoserLesPastillesDuRail from UI2FileDesDemandes.NonVuesCourantes.
        /// </summary>
        public int DemandesNonVues { get; private set; }

        /// <summary>
        /// Real time since startup, which Time.timeScale does not affect. It is the clock passed
        /// when composing the request queue and when counting unseen entries.
        /// </summary>
        private static double HorlogeDesInvitations => Time.realtimeSinceStartupAsDouble;

        public IList<UI2AmisSections.Entree> EntreesAmis => entreesAmis;

        /// <summary>
        /// Counters reset at each PoserLeChat and increased in ReconcilierLeFil: one counts rows
        /// instantiated, the other rows reused by key.
        /// </summary>
        public int RangeesDuFilNees { get; private set; }

        public int RangeesDuFilReemployees { get; private set; }

        /// <summary>
        /// NaN until the thread has been stuck to the bottom once; ViderLesBulles and a successful
        /// send set it back to NaN.
        /// </summary>
        public float PoseDuFil => poseDuFil;

        public string OngletCourant => onglet;

        public int LignesAffichees => lignes.Count;

        public int ConversationsAffichees => conversations.Count;

        public int BullesAffichees => bulles.Count;

        protected override void OnSetup()
        {
            // Wires the controls as soon as setup runs; the guard in CablerUneFois turns the
            // second call from Init into a no-op.
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // The order matters. The route is consumed before base.Init, ProchainOnglet is cleared
            // even when it is empty, and the forced tab overrides it. Then Poser paints, a forced
            // refusal gesture runs, and focus is placed. Only after that are data requests sent
            // and model events subscribed.
            cascadeDemandee = true;
            ConsommerLaRouteDOuverture();
            base.Init();
            CablerUneFois();
            // Un pied choisi ailleurs n'est pas un geste de cet écran.
            string porte = ProchainOnglet;
            ProchainOnglet = null;
            // onglet is assigned directly rather than through ChoisirLOnglet, so no tab log line
            // is written and the Chat-tab reset is not applied. Poser later turns an unknown key
            // into OngletAmis.
            if (!string.IsNullOrEmpty(porte)) onglet = porte;
            string force = UI2Social.OngletSocialForce;
            if (!string.IsNullOrEmpty(force)) onglet = force;
            Poser();
            // When UI2Social.GesteDeRefusForce is set, the add-by-handle gesture runs once right
            // after the first paint, using whatever champHandle holds.
            if (UI2Social.GesteDeRefusForce) AjouterParPseudo();
            // Sans un geste du joueur, l'ouverture resterait sans sélection.
            PoserLeFocusDansLeContenu();
            // Data requests go out after the first paint. The screen first shows the lists already
            // held by the model, and the callbacks then repaint through SurChangementDuModele.
            DemanderLesDonneesSociales();
            SAbonnerAuModele();
        }

        /// <summary>
        /// Les repeints demandés par le modèle depuis que l'écran existe.
        /// </summary>
        public int RepeinturesDuModele { get; private set; }

        /// <summary>
        /// L'écran est-il à l'écran sur un onglet donné ? Le sommet de la pile de menus fait foi.
        /// </summary>
        public static bool VueEstMontree(string destination)
        {
            // All of these must hold: the top open menu is a UI2SocialScreen, it is open, active
            // and enabled, and its current tab equals the key exactly. A screen that is closed but
            // still cached returns false.
            UI2SocialScreen ecran = UI2Menus.SommetOuvert() as UI2SocialScreen;
            return ecran != null && ecran.IsOpen && ecran.isActiveAndEnabled
                && string.Equals(ecran.OngletCourant, destination);
        }

        /// <summary>
        /// Abonné au modèle une fois, pour rebâtir la vue sur chaque changement observable.
        /// </summary>
        private bool abonneAuModele;
        /// <summary>
        /// Deferred-repaint flag, set whenever a repaint cannot or should not run now. Update calls
        /// Poser while the flag is set and the screen is open and on top, and Poser clears it
        /// before painting.
        /// </summary>
        private bool peintureDemandee;

        /// <summary>La liaison telle que la dernière pose des amis l'a peinte.</summary>
        [NonSerialized] private bool liaisonPeinte;
        /// <summary>
        /// Name of the input action that Update reads to open a row's context menu, or to close one
        /// that is already open.
        /// </summary>
        public const string MenuContextuelAction = "UIRestore";

        protected override void OnEnable()
        {
            base.OnEnable();
            // Re-enabling only flags a repaint. Painting waits for Update, so it happens once the
            // screen is also open and on top.
            peintureDemandee = true;
        }

        protected override void OnDisable()
        {
            // Returns the Requests rows to their pools and cancels pending presentation before
            // disabling, so no queued presenter runs against an inactive screen.
            ViderLesLignes();
            base.OnDisable();
        }

        /// <summary>
        /// Réapparition de l'écran : la pose reprend à la prochaine image.
        /// </summary>
        public override void Resume()
        {
            base.Resume();
            // Same deferral as OnEnable: Update repaints once the screen is on top again.
            peintureDemandee = true;
        }

        private void SAbonnerAuModele()
        {
            if (abonneAuModele) return;
            abonneAuModele = true;
            // Each LierEvenement pairs a subscribe with an unsubscribe under one key. Every model
            // source except the domain-state one feeds SurChangementDuModele, so any of these
            // changes repaints the whole current tab.
            LierEvenement("social.messages", () => UI2MessagesPrives.Change += SurChangementDuModele,
                          () => UI2MessagesPrives.Change -= SurChangementDuModele);
            LierEvenement("social.amis", () => UI2Amis.Change += SurChangementDuModele,
                          () => UI2Amis.Change -= SurChangementDuModele);
            LierEvenement("social.escouade", () => UI2Escouade.Change += SurChangementDuModele,
                          () => UI2Escouade.Change -= SurChangementDuModele);
            // L'onglet Demandes se repeint quand la liste d'invitations arrive ou se retire.
            LierEvenement("social.invitations", () => UI2Invitations.Change += SurChangementDuModele,
                          () => UI2Invitations.Change -= SurChangementDuModele);
            // Le compte peut n'arriver qu'après l'ouverture.
            LierEvenement("social.compte", () => UI2Auth.EtatChange += SurChangementDuModele,
                          () => UI2Auth.EtatChange -= SurChangementDuModele);
            // Domain-state changes go through a filter rather than straight to a repaint.
            LierEvenement("social.liaison", () => UI2EtatsDeDomaine.Change += SurLEtatDeLaLiaison,
                          () => UI2EtatsDeDomaine.Change -= SurLEtatDeLaLiaison);
        }

        private void SurLEtatDeLaLiaison()
        {
            // Repaints only for a guest, and only when the link's open state differs from the
            // state PoserLesAmis last painted; other domain changes are ignored.
            if (UI2Auth.EstInvite && liaisonPeinte != UI2ParcoursLiaison.LiaisonOuverte)
                SurChangementDuModele();
        }

        private void SurChangementDuModele()
        {
            // The this == null test catches a destroyed Unity object still referenced by a static
            // event. Changes that arrive while the screen is closed, hidden or under another menu
            // are dropped here; OnEnable and Resume request a repaint on return instead.
            if (this == null || !IsOpen || !isActiveAndEnabled || !IsTopMenu()) return;
            RepeinturesDuModele++;
            // In play the repaint is batched until the next Update, so several events in one frame
            // cost a single Poser.
            if (UnityEngine.Application.isPlaying) { peintureDemandee = true; return; }
            // En édition la pose reste immédiate.
            Poser();
        }

        protected override void OnDestroy()
        {
            // Cancels pending presentation before the base teardown, then empties every link
            // registry so that no button or event keeps a delegate into this destroyed screen.
            AnnulerLaPresentationDesDemandes();
            base.OnDestroy();
            foreach (UI2RegistreDeLiens liens in liensDesBriques.Values) liens.Vider();
            liensDesBriques.Clear();
        }

        /// <summary>
        /// Demande les listes dont l'écran vit. Appelée à l'ouverture.
        /// </summary>
        private void DemanderLesDonneesSociales()
        {
            // The session generation is captured once, and each callback compares it so replies
            // from an older session are ignored. Conversation and friend failures are stored as
            // reason codes (empty on success) for the empty-state text.
            int generation = UI2Stubs.GenerationDeSession;
            var client = UI2BackendClient.Courant;
            if (client != null && UI2Invitations.Ouvertes) client.LireLesInvitations(null);
            // Asks the live social feed for squad invitations whether or not a client exists.
            UI2SocialEnDirect.Demander("escouade-invitations");
            if (client != null && UI2MessagesPrives.DoitLireLaListe)
            {
                // The rights callback ignores its argument and only asks for a repaint;
                // SurChangementDuModele performs its own this == null check.
                client.LireLeDroitDeMessagerie(_ =>
                {
                    if (generation == UI2Stubs.GenerationDeSession) SurChangementDuModele();
                });
                client.LireLesConversations(verdict =>
                {
                    if (this == null || generation != UI2Stubs.GenerationDeSession) return;
                    echecDesConversations = verdict.Reussi ? string.Empty : verdict.Raison;
                    SurChangementDuModele();
                });
            }
            // Without the social_friends capability or a client, the friend reads below are
            // skipped, but the invitation and message reads above have already been sent.
            if (!UI2Capabilities.IsAvailable("social_friends")) return;
            if (client == null) return;
            client.LireLeDroitDAmitie(_ =>
            {
                if (generation == UI2Stubs.GenerationDeSession) SurChangementDuModele();
            });
            client.LireLesAmis(verdict =>
            {
                if (this == null || generation != UI2Stubs.GenerationDeSession) return;
                echecDesAmis = verdict.Reussi ? string.Empty : verdict.Raison;
                SurChangementDuModele();
            });
            // Both request directions are read, false then true, with no callback, so this screen
            // is not told directly when the result arrives.
            client.LireLesDemandesDAmitie(false, null);
            client.LireLesDemandesDAmitie(true, null);
        }

        public override void Cleanup()
        {
            // Drops the shown correspondent and room, closes the open private conversation, closes
            // both pop-up menus with Fermer(false), and destroys or pools every row before the
            // base cleanup.
            correspondant = null;
            roomAffichee = string.Empty;
            filParti = false;
            UI2MessagesPrives.Fermer();
            // Le menu d'une ligne et les messages rapides se ferment avec le panneau.
            if (menuDeLigne != null) menuDeLigne.Fermer(false);
            if (menuRapide != null) menuRapide.Fermer(false);
            Vider();
            base.Cleanup();
        }

        private void CablerUneFois()
        {
            // Every hookup below goes through Brancher, LierRefus or Lier, so it is recorded and
            // can be undone. Closures capture per-iteration copies (destination, rang), so each
            // button keeps its own value instead of the loop's final one.
            if (cable) return;
            cable = true;
            // Les liens d'action des briques se recâblent au relancement du catalogue.
            LierEvenement("social.briques", RelierLesBriques, DelierLesBriques);
            if (rechercheAmis != null)
                this.Lier<string>("rechercheAmis", rechercheAmis.onValueChanged, (string _) => Poser());

            // A non-guest goes straight to the Add tab. A guest gets the link flow from
            // UI2ParcoursLiaison, whose callback re-checks this and the hierarchy because it may
            // fire after the screen is gone. A phrase comes back only when the flow did not open,
            // and it is then shown as an info toast.
            Brancher(basculeAjoutAmi, () =>
            {
                if (!UI2Auth.EstInvite) { Aller(OngletAjouter); return; }
                string phrase;
                if (!UI2ParcoursLiaison.OuvrirPourUnInvite(basculeAjoutAmi,
                        () => { if (this != null && gameObject.activeInHierarchy) Aller(OngletAjouter); },
                        out phrase) && !string.IsNullOrEmpty(phrase))
                    UI2Toasts.Montrer(UI2Toast.Type.Info, phrase);
            });

            // The rail array is in destination order; the loop stops at the shorter of the two
            // lengths.
            UI2ButtonStyle[] rail = { ongletAmis, ongletChat, ongletDemandes, ongletAjouter };
            for (int i = 0; i < rail.Length && i < DestinationsDuRail.Length; i++)
            {
                string destination = DestinationsDuRail[i];
                Brancher(rail[i], () => Aller(destination));
            }
            Brancher(boutonRetour, RevenirALaListe);
            Brancher(promptFermer, Fermer);
            Brancher(boutonAjouterParPseudo, AjouterParPseudo);
            Brancher(boutonCopierMonId, CopierMonId);
            UI2MenuBase.SaisieAuGesteSeulement(rechercheAmis);
            UI2MenuBase.SaisieDesLOuverture(champHandle);
            UI2MenuBase.SaisieDesLOuverture(champDeSaisie);
            if (champHandle != null)
                this.Lier<string>("champHandle.onSubmit", champHandle.onSubmit,
                    UI2MenuBase.EnSaisieSeulement(champHandle, AjouterParPseudo, false));
            Brancher(boutonEnvoyer, Envoyer);
            if (champDeSaisie != null)
                this.Lier<string>("champDeSaisie", champDeSaisie.onSubmit,
                    UI2MenuBase.EnSaisieSeulement(champDeSaisie, Envoyer, true));
            Brancher(boutonRapide, OuvrirLesMessagesRapides);
            Brancher(boutonRejoindreParCode, RejoindreParCode);
            if (menuRapide != null && menuRapide.items != null)
                for (int i = 0; i < menuRapide.items.Length; i++)
                {
                    // rang is a copy of i, so each quick-message item sends its own index.
                    int rang = i;
                    Brancher(menuRapide.items[i], () => EnvoyerUnMessageRapide(rang));
                }
            if (menuDeLigne != null)
            {
                // The row menu's buttons act on the friend that the menu's row retains. Message
                // and Profile close it with Fermer(false), Block and Remove with Fermer(true), and
                // then the action runs. Nothing happens if the row no longer holds a friend.
                Brancher(menuDeLigne.boutonMessage, () =>
                {
                    UI2Social.Ami? cible = AmiDuMenu();
                    if (!cible.HasValue) return;
                    menuDeLigne.Fermer(false);
                    Messager(cible.Value);
                });
                Brancher(menuDeLigne.boutonProfil, () =>
                {
                    UI2Social.Ami? cible = AmiDuMenu();
                    if (!cible.HasValue) return;
                    menuDeLigne.Fermer(false);
                    Inspecter(cible.Value);
                });
                Brancher(menuDeLigne.boutonBloquer, () =>
                {
                    UI2Social.Ami? cible = AmiDuMenu();
                    if (!cible.HasValue) return;
                    menuDeLigne.Fermer(true);
                    Bloquer(cible.Value);
                });
                Brancher(menuDeLigne.boutonRetirer, () =>
                {
                    UI2Social.Ami? cible = AmiDuMenu();
                    if (!cible.HasValue) return;
                    menuDeLigne.Fermer(true);
                    Retirer(cible.Value);
                });
            }
            // La liste virtuelle signale quand sa fenêtre change : la navigation se recoud alors.
            if (listeVirtuelle != null)
            {
                UI2ListeVirtuelle liste = listeVirtuelle;
                LierEvenement("listeAmis.fenetre",
                    () => { liste.FenetreChangee -= SurFenetreDeListeChangee; liste.FenetreChangee += SurFenetreDeListeChangee; },
                    () => liste.FenetreChangee -= SurFenetreDeListeChangee);
            }
            // The onRefuse events of these two buttons run the same actions as their clicks.
            if (boutonAjouterParPseudo != null) LierRefus(boutonAjouterParPseudo, AjouterParPseudo);
            if (boutonEnvoyer != null) LierRefus(boutonEnvoyer, Envoyer);
        }

        private void Brancher(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            // Does nothing when the style or its Button is missing. The add and remove lambdas are
            // stored under the key "clic" in the object's registry; the remove lambda re-checks
            // the button, which may already be destroyed when it runs.
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null) LiensDe(style.gameObject).Ajouter("clic", () => bouton.onClick.AddListener(action), () =>
            {
                if (bouton != null) bouton.onClick.RemoveListener(action);
            });
        }

        /// <summary>Le registre de liens d'une brique, créé à la première demande.</summary>
        private UI2RegistreDeLiens LiensDe(GameObject objet)
        {
            UI2RegistreDeLiens liens;
            // Keyed by GameObject. The Proprietaire label is "Social/" plus the object's name, for
            // example "Social/OptionsAmi".
            if (!liensDesBriques.TryGetValue(objet, out liens))
                liensDesBriques[objet] = liens = new UI2RegistreDeLiens
                {
                    Proprietaire = "Social/" + objet.name,
                };
            return liens;
        }

        /// <summary>Recâble les liens des briques après un rechargement du catalogue.</summary>
        private void RelierLesBriques()
        {
            // Skips registries whose GameObject has been destroyed (Unity null) instead of
            // rehooking them.
            foreach (KeyValuePair<GameObject, UI2RegistreDeLiens> paire in liensDesBriques)
                if (paire.Key != null) paire.Value.Relier();
        }

        /// <summary>Débranche les actions avant le rechargement, sinon les gestes doubleraient.</summary>
        private void DelierLesBriques()
        {
            foreach (UI2RegistreDeLiens liens in liensDesBriques.Values) liens.Delier();
        }

        private void LierRefus(UI2ButtonStyle style, System.Action action)
        {
            // geste wraps the parameterless action so that the same delegate instance is used for
            // both += and -=. It is stored under "refus", next to "clic" on the same object.
            System.Action<UI2ButtonStyle> geste = _ => action();
            LiensDe(style.gameObject).Ajouter("refus", () => style.onRefuse += geste, () =>
            {
                if (style != null) style.onRefuse -= geste;
            });
        }

        public void Fermer()
        {
            // Closes whatever menu is on top through UI2Menus.CloseTop, not this screen by
            // reference.
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            // Per-frame order: any pending repaint, then up to two Requests rows, then the
            // seen-marking pass, then input handling.
            if (!UnityEngine.Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            if (peintureDemandee) Poser();
            AvancerLaPresentationDesDemandes(Time.frameCount, true);
            MarquerLesDemandesVisibles();
            // An open row menu or quick menu gets the first claim on cancel: it closes and the
            // frame ends, so the same press does not also close the screen. A tab press closes
            // these menus without consuming the press, so the rail still cycles.
            if (menuDeLigne != null && menuDeLigne.EstOuvert)
            {
                // Ouvert, le menu d'une ligne consomme l'annulation et le geste du menu.
                if (UI2MenuBase.ReadCancelDown() || UI2MenuBase.ReadActionDown(MenuContextuelAction))
                {
                    menuDeLigne.Fermer(true);
                    return;
                }
                else if (UI2MenuBase.ReadActionDown(TabLeftAction) || UI2MenuBase.ReadActionDown(TabRightAction))
                    menuDeLigne.Fermer(false);
            }
            if (menuRapide != null && menuRapide.EstOuvert)
            {
                if (UI2MenuBase.ReadCancelDown())
                {
                    menuRapide.Fermer(true);
                    return;
                }
                else if (UI2MenuBase.ReadActionDown(TabLeftAction) || UI2MenuBase.ReadActionDown(TabRightAction))
                    menuRapide.Fermer(false);
            }
            if (UI2MenuBase.ReadCancelDown())
            {
                // Dans un fil privé, le retour à la liste consomme le geste.
                if (LeRetourConsommeLAnnulation) { RevenirALaListe(); return; }
                Fermer();
            }
            else if (UI2MenuBase.ReadActionDown(TabLeftAction)) Cycler(-1);
            else if (UI2MenuBase.ReadActionDown(TabRightAction)) Cycler(1);
            else if (UI2MenuBase.ReadActionDown(MenuContextuelAction))
                OuvrirLeMenuDeLaLigneFocalisee();
        }

        /// <summary>
        /// Le menu d'action de la ligne focalisée, si sa ligne porte un menu.
        /// </summary>
        /// <returns>Vrai quand un menu d'action a été ouvert.</returns>
        public bool OuvrirLeMenuDeLaLigneFocalisee()
        {
            // Walks up from the EventSystem selection to the nearest UI2AmiLigne, so focus on any
            // button inside a row counts as that row. Returns false when there is no EventSystem,
            // no selection or no row.
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            GameObject gi = es != null ? es.currentSelectedGameObject : null;
            UI2AmiLigne lien = gi != null ? gi.GetComponentInParent<UI2AmiLigne>() : null;
            return lien != null && lien.OuvrirLeMenu();
        }

        public void Cycler(int pas)
        {
            int n = DestinationsDuRail.Length;
            // The double modulo keeps the index non-negative. From rank 0 with pas -1, (0-1)%4 is
            // -1; adding 4 gives 3, and 3%4 is 3, which selects OngletAjouter.
            int i = ((RangDeLaDestination(onglet) + pas) % n + n) % n;
            Aller(DestinationsDuRail[i]);
        }

        /// <summary>
        /// Unlike ChoisirLOnglet, this repaints even when the tab does not change. For Chat it
        /// keeps the open conversation and looks up its peer among the served friends to use as
        /// correspondent.
        /// </summary>
        public void AllerA(string cle)
        {
            onglet = DestinationsDuRail[RangDeLaDestination(cle)];
            if (string.Equals(onglet, OngletChat))
                correspondant = AmiConnu(UI2MessagesPrives.PairOuvert);
            UnityEngine.Debug.Log(
                "[BBBUI2] UI2_SOCIAL_ONGLET onglet=" + onglet + " geste=annonce");
            Poser();
        }

        /// <summary>Le geste d'un pied du rail : l'onglet qui change, puis son repaint.</summary>
        public void ChoisirLOnglet(string cle)
        {
            // The key is normalised first, so an unknown key selects Amis. Selecting the current
            // tab again does nothing, not even a repaint.
            cle = DestinationsDuRail[RangDeLaDestination(cle)];
            if (string.Equals(onglet, cle)) return;
            onglet = cle;
            // Entrer dans l'onglet Chat par le rail montre la liste, jamais la vieille conversation.
            if (string.Equals(cle, OngletChat))
            {
                correspondant = null;
                // roomAffichee is cleared as well, so that Poser does not read this closure as a
                // thread that disappeared and announce it.
                roomAffichee = string.Empty;
                UI2MessagesPrives.Fermer();
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_ONGLET onglet=" + onglet);
            Poser();
        }

        /// <summary>
        /// One repaint pass for the whole screen. It re-reads the route, captures the menu target
        /// and the focus, toggles the views for the current rank, and paints only that tab. It then
        /// refreshes the rail badges, applies capabilities, re-stitches navigation and restores
        /// focus. Steps that need the finished layout come last.
        /// </summary>
        public void Poser()
        {
            // Au repos, le repaint attend : il est repris dès que l'écran est de nouveau au sommet.
            if (UnityEngine.Application.isPlaying
                && (!isActiveAndEnabled || !IsOpen || !IsTopMenu()))
            {
                peintureDemandee = true;
                return;
            }
            // The flag is cleared before painting, so a model event raised during this pass
            // schedules one more pass instead of being lost.
            peintureDemandee = false;
            // The return value is ignored here; the code below reads InvitationDEscouade directly.
            RelireLaRoute();
            // L'ami du menu d'une ligne est noté avant la pose, pour que le menu suive sa ligne.
            string cibleDuMenu = menuDeLigne != null && menuDeLigne.EstOuvert
                && menuDeLigne.Ligne != null && menuDeLigne.Ligne.ARetenuSonAmi
                    ? menuDeLigne.Ligne.AmiAffiche.accountId : null;
            // Le focus est capturé avant que la liste se reconstruise.
            int focusAvant = RangDuFocusAvantRepeinture();
            FocusDesDemandes focusDesDemandes = FocusDesDemandesAvantRepeinture();
            string langue = UI2Strings.CurrentLanguageCode();
            int rang = RangDeLaDestination(onglet);
            // From here on, onglet always holds one of the four keys.
            onglet = DestinationsDuRail[rang];
            bool amis = rang == 0;
            bool chat = rang == 1;
            bool demandes = rang == 2;
            bool ajout = rang == 3;
            // Leaving the Requests tab returns its pooled rows and cancels queued presenters, so
            // none of them runs on a hidden tab. The test is skipped quickly when nothing was
            // built: no fingerprint and nothing pending.
            if (!demandes && (empreinteDemandesPeintes != null || LignesDeDemandesEnAttente > 0))
                ViderLesLignes();
            // The squad lobby chat is shown only on the Friends tab.
            if (chatEscouade != null) chatEscouade.gameObject.SetActive(amis);
            MontrerOuCacher(vueAmis, amis);
            MontrerOuCacher(vueChat, chat);
            MontrerOuCacher(vueDemandes, demandes);
            MontrerOuCacher(vueAjout, ajout);
            PoserLeTitreDeLaVue(rang, langue);
            PoserLeCompteDesAmis(amis, langue);
            // L'onglet Chat peint sa liste, et ouvrir une conversation bascule la vue dans le fil.
            string ouvert = UI2MessagesPrives.ConversationOuverte;
            // A room was on display in the Chat tab but none is open now. The thread is treated as
            // gone, the correspondent is dropped, and the notice waits for the end of this pass.
            if (chat && !string.IsNullOrEmpty(roomAffichee) && string.IsNullOrEmpty(ouvert))
            {
                correspondant = null;
                filParti = true;
                // Le départ d'un fil efface aussi ses actions annexes.
                if (menuRapide != null) menuRapide.Fermer(false);
            }
            bool fil = chat && !string.IsNullOrEmpty(ouvert);
            // Records the room painted in this pass; the test above compares against it on the
            // next pass.
            roomAffichee = fil ? ouvert : string.Empty;
            // La liste des conversations et le fil occupent le même gabarit, un à la fois.
            if (colonneConversations != null) colonneConversations.gameObject.SetActive(chat && !fil);
            if (zoneDuFil != null) zoneDuFil.gameObject.SetActive(fil);
            if (boutonRetour != null) boutonRetour.gameObject.SetActive(fil);
            PoserLeRail(rang);
            EffacerLaRaison();
            // Only the visible tab is painted; the other views are only hidden.
            if (amis) PoserLesAmis(langue);
            if (demandes) PoserLesDemandes(langue);
            if (ajout) PoserMonId();
            if (chat)
            {
                if (!fil) PoserLesConversations(langue);
                else PoserLeChat(langue);
            }
            // The badges are refreshed on every pass, whatever the tab, since they live on the
            // rail.
            PoserLesPastillesDuRail();
            // Un menu d'une ligne ne survit pas à son onglet ; sinon il suit l'ami auquel il est attaché.
            if (menuDeLigne != null && menuDeLigne.EstOuvert
                && (!amis || cibleDuMenu == null)) menuDeLigne.Fermer(false);
            else if (menuDeLigne != null && cibleDuMenu != null)
                menuDeLigne.SuivreLaRepeinture(cibleDuMenu);
            // Ouvrir une conversation la marque lue.
            if (fil && !string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte))
                UI2BattementSocial.DemanderUnAcquittementPrive();
            if (!cascadeDemandee) UI2Cascade.AccepterDans(this);
            cascadeDemandee = false;
            // Capabilities run before the navigation stitch because they show and hide the
            // controls that the graph links. Requests focus is tried first; the generic restore by
            // rank runs only when that did not handle focus.
            AppliquerLesCapacites();
            RecablerLaNavigation();
            if (!RetablirLeFocusDesDemandes(focusDesDemandes, false)) RetablirLeFocusApresRepeinture(focusAvant);
            // Le retrait de la conversation est signalé après que la vue s'est repeinte.
            if (filParti)
            {
                filParti = false;
                AnnoncerLaPhrase(UI2Strings.Resolve(TermeFilIndisponible, langue,
                    "This conversation is no longer available."), "fil-parti");
            }
        }

        /// <summary>Dans un fil privé, le geste « retour » revient à la liste des conversations
        /// et consomme le geste ; ailleurs, il ne consomme rien.
        /// </summary>
        public bool LeRetourConsommeLAnnulation =>
            RangDeLaDestination(onglet) == 1 && !string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte);

        /// <summary>La phrase courte dans le bloc de raison, dans un bandeau, et au journal.</summary>
        private void AnnoncerLaPhrase(string phrase, string evenement)
        {
            MontrerLaPhrase(phrase, UI2BlocDeRefus.Ton.Information);
            // The banner is created on the Wrapper host; if creation returns null, only the block
            // and the log show the phrase.
            var banderole = UI2Bandeau.Instancier(Wrapper);
            if (banderole != null)
                banderole.PoserLeTexte(phrase, false);
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_REFUS evenement=" + evenement
                                  + " texte=" + phrase, this);
        }

        private void PoserLeTitreDeLaVue(int rang, string langue)
        {
            // The Localize component is retargeted only when its term differs. The text is then
            // also written directly, resolved with its English fallback.
            if (titreDeVue == null || rang < 0 || rang >= TermesDesTitres.Length) return;
            var loc = titreDeVue.GetComponent<Localize>();
            if (loc != null && loc.Term != TermesDesTitres[rang])
                loc.SetTerm(TermesDesTitres[rang]);
            titreDeVue.text = UI2Strings.Resolve(TermesDesTitres[rang], langue,
                ReplisDesTitres[rang]);
        }

        /// <summary>Le pied courant du rail se montre actif, les autres non.</summary>
        private void PoserLeRail(int rang)
        {
            // Null buttons are skipped. actifPermanent is set to true only for the current rank
            // before the button is restyled.
            UI2ButtonStyle[] rail = { ongletAmis, ongletChat, ongletDemandes, ongletAjouter };
            for (int i = 0; i < rail.Length; i++)
            {
                if (rail[i] == null) continue;
                rail[i].actifPermanent = i == rang;
                SetOngletActif(rail[i], i == rang);
            }
        }

        /// <summary>La pose du chiffre des demandes et du point de la conversation.</summary>
        private void PoserLesPastillesDuRail()
        {
            // The badge shows the count capped at PlafondDePastille: 7 shows "7", 150 shows "99+".
            // The number is written only while the badge is visible, and SetActive is called only
            // when the state changes. The chat dot needs both a loaded list and at least one
            // unread thread.
            int demandes = UI2FileDesDemandes.NonVuesCourantes(HorlogeDesInvitations);
            DemandesNonVues = demandes;
            bool pastille = demandes > 0;
            if (pastilleDemandes != null && pastilleDemandes.activeSelf != pastille)
                pastilleDemandes.SetActive(pastille);
            if (compteurDemandes != null && pastille)
                compteurDemandes.text = demandes > PlafondDePastille ? PlafondDePastille + "+" : demandes.ToString();
            bool pointDeChat = UI2MessagesPrives.ListeChargee && UI2MessagesPrives.FilsNonLus > 0;
            if (pointChat != null && pointDeChat != pointChat.activeSelf)
                pointChat.SetActive(pointDeChat);
        }

        /// <summary>
        /// Le rang du focus avant la pose, parmi les entrées actives de l'écran ; -1 quand le
        /// focus n'a pas à être reposé.
        /// </summary>
        private int RangDuFocusAvantRepeinture()
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            // Returns the index of the selection among the active selectables. After the rebuild,
            // RetablirLeFocusApresRepeinture selects the same index clamped to the new count;
            // index 9 with only 6 entries left selects index 5.
            if (!UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus || !EstAuSommetDeLaPile || es == null) return -1;
            UnityEngine.UI.Selectable[] entrees = GetComponentsInChildren<UnityEngine.UI.Selectable>(false);
            for (int i = 0; i < entrees.Length; i++)
                if (entrees[i].gameObject == es.currentSelectedGameObject) return i;
            return -1;
        }

        /// <summary>Le focus de l'onglet Demandes avant la pose : un geste de navigation ou la
        /// rangée et la colonne d'une réponse.</summary>
        private FocusDesDemandes FocusDesDemandesAvantRepeinture()
        {
            // Nothing to keep gives retenu false and rangee -1. A parked wish whose anchor is
            // still selected is returned unchanged, so the wait survives repaints. Otherwise a
            // selection on the navigation row is recorded as a direction, and a selection on a
            // request row's action as its row and column among the active rows.
            FocusDesDemandes focus = new FocusDesDemandes { rangee = -1 };
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (!string.Equals(onglet, OngletDemandes) || !UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus
                || !EstAuSommetDeLaPile || es == null || es.currentSelectedGameObject == null)
                return focus;
            if (focusDemandesEnAttente.retenu && es.currentSelectedGameObject == ancreDuFocusDemandesEnAttente)
                return focusDemandesEnAttente;
            GameObject selection = es.currentSelectedGameObject;
            UI2AmiLigne navigation = LigneDeNavigationDesDemandes();
            if (navigation != null)
            {
                // On the navigation row, Accept is wired to the previous page and Refuse to the
                // next one, hence -1 and 1.
                if (navigation.boutonAccepter != null && selection == navigation.boutonAccepter.gameObject)
                    focus.navigation = -1;
                else if (navigation.boutonRefuser != null && selection == navigation.boutonRefuser.gameObject)
                    focus.navigation = 1;
                if (focus.navigation != 0)
                {
                    focus.retenu = true;
                    return focus;
                }
            }
            List<List<Selectable>> rangees = RangeesDesReponsesDeDemandes();
            for (int i = 0; i < rangees.Count; i++)
            {
                for (int j = 0; j < rangees[i].Count; j++)
                {
                    if (rangees[i][j] != null && rangees[i][j].gameObject == selection)
                    {
                        focus.retenu = true;
                        focus.rangee = i;
                        focus.colonne = j;
                        return focus;
                    }
                }
            }
            return focus;
        }

        /// <summary>Repose le focus retenu dans l'onglet Demandes. Vrai quand le focus des
        /// demandes a été traité (posé, ou mis en attente de la présentation).</summary>
        private bool RetablirLeFocusDesDemandes(FocusDesDemandes focus, bool depuisLaPreparation = false)
        {
            // Returns true as soon as a focus was retained, even when it does nothing, so Poser
            // skips the generic restore.
            if (!focus.retenu) return false;
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (!EstAuSommetDeLaPile || es == null) return true;
            if (AttendreLeFocusDesDemandes(focus)) return true;
            GameObject courant = es.currentSelectedGameObject;
            // Outside the presentation pass, a selection that is still alive is left as it is.
            if (!depuisLaPreparation && courant != null && courant.activeInHierarchy) return true;
            Selectable cible = null;
            if (focus.navigation != 0)
            {
                cible = GesteDeNavigationDesDemandes(focus.navigation);
            }
            else
            {
                List<List<Selectable>> rangees = RangeesDesReponsesDeDemandes();
                if (rangees.Count > 0)
                {
                    // The saved position is clamped to what exists: row 4 with only 2 rows gives
                    // the last row, and the column is clamped to that row's width.
                    List<Selectable> rangee = rangees[Mathf.Min(focus.rangee, rangees.Count - 1)];
                    cible = rangee[Mathf.Clamp(focus.colonne, 0, rangee.Count - 1)];
                }
            }
            // If the target is missing or inactive, the fallback is the rail's Requests button,
            // then the close prompt.
            if (cible == null || !cible.gameObject.activeInHierarchy) cible = AncreDesDemandes();
            if (cible != null && cible.gameObject.activeInHierarchy) es.SetSelectedGameObject(cible.gameObject);
            return true;
        }

        private List<List<Selectable>> RangeesDesReponsesDeDemandes()
        {
            var rangees = new List<List<Selectable>>();
            // One entry per active request row that holds a UI2AmiLigne and at least one action,
            // navigation excluded. Indexes shift when rows are skipped, so saved positions refer
            // to this list, not to lignes.
            for (int i = 0; i < lignes.Count; i++)
            {
                GameObject ligne = lignes[i];
                if (ligne == null || !ligne.activeInHierarchy || ligne.name == "NavigationDesDemandes"
                    || ligne.GetComponent<UI2AmiLigne>() == null) continue;
                List<Selectable> actions = UI2GrapheDeListe.ActionsDe(ligne.transform);
                if (actions.Count > 0) rangees.Add(actions);
            }
            return rangees;
        }

        private Selectable GesteDeNavigationDesDemandes(int pas)
        {
            // Prefers the button in the requested direction and falls back to the other one. If
            // the next button is inactive, pas 1 lands on the previous button; null is returned
            // when neither is active.
            UI2AmiLigne navigation = LigneDeNavigationDesDemandes();
            if (navigation == null) return null;
            Selectable voulu = UI2GrapheDeListe.EntreeDe(pas < 0 ? navigation.boutonAccepter : navigation.boutonRefuser);
            if (voulu != null && voulu.gameObject.activeInHierarchy) return voulu;
            Selectable autre = UI2GrapheDeListe.EntreeDe(pas < 0 ? navigation.boutonRefuser : navigation.boutonAccepter);
            if (autre == null || !autre.gameObject.activeInHierarchy) return null;
            return autre;
        }

        private Selectable AncreDesDemandes()
        {
            // The close prompt's entry is returned without checking whether it is active.
            Selectable pied = UI2GrapheDeListe.EntreeDe(ongletDemandes);
            if (pied != null && pied.gameObject.activeInHierarchy) return pied;
            return UI2GrapheDeListe.EntreeDe(promptFermer);
        }

        /// <summary>Fin du repaint : si le focus a disparu, reposer l'entrée du rang retenu.</summary>
        private void RetablirLeFocusApresRepeinture(int rang)
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            // Does nothing when no index was captured or when the selection survived the rebuild.
            if (rang < 0 || !EstAuSommetDeLaPile || es == null) return;
            GameObject focus = es.currentSelectedGameObject;
            if (focus != null && focus.activeInHierarchy) return;
            UnityEngine.UI.Selectable[] entrees = GetComponentsInChildren<UnityEngine.UI.Selectable>(false);
            if (entrees.Length > 0) es.SetSelectedGameObject(entrees[Mathf.Min(rang, entrees.Length - 1)].gameObject);
        }

        /// <summary>Le pied du rail courant prend la teinte active et son soulignement ; un pied
        /// non interactif garde sa teinte.</summary>
        private static void SetOngletActif(UI2ButtonStyle style, bool actif)
        {
            // A button without a Selectable counts as interactive.
            if (style == null) return;
            style.ApplyVisualState();
            Selectable selectableVisee = style.GetComponent<Selectable>();
            bool actifVisee = selectableVisee == null || selectableVisee.interactable;
            if (actifVisee && style.label != null)
                style.label.color = style.CouleurDuLibelle(actif, true);
            style.AllumerLeSoulignement(actif && actifVisee);
        }

        private void PoserLesAmis(string langue)
        {
            // Clears the Requests rows first. The entries are then composed from the served
            // friends once UI2Amis has loaded (UI2Social.Amis otherwise), the blocked players when
            // their list is loaded, the trimmed search text, and the fold table plis. The rows
            // themselves are produced later by the virtual list through the callbacks below.
            ViderLesLignes();
            langueDeLaListe = langue;
            IList<UI2Social.Ami> amis = UI2Amis.ListeChargee ? AmisServis() : UI2Social.Amis;
            IList<UI2Blocage.Bloque> bloques = UI2Blocage.ListeChargee ? UI2Blocage.Liste : null;
            string recherche = rechercheAmis != null ? rechercheAmis.text.Trim() : string.Empty;
            entreesAmis = UI2AmisSections.Composer(amis, bloques, recherche, plis);
            if (listeVirtuelle != null)
            {
                // The three callbacks are installed only once, while the factory is still unset.
                if (listeVirtuelle.fabriqueDeLigne == null)
                {
                    listeVirtuelle.fabriqueDeLigne = NaitreUneLigneDuPool;
                    listeVirtuelle.lierLaLigne = LierUneLigneDuPool;
                    listeVirtuelle.lierLEntete = LierUnEnteteDuPool;
                }
                // Each entry is described to the virtual list only by its key and by whether it is
                // a header.
                var classees = new System.Collections.Generic.List<UI2ListeVirtuelle.Entree>(entreesAmis.Count);
                for (int i = 0; i < entreesAmis.Count; i++)
                    classees.Add(new UI2ListeVirtuelle.Entree
                    {
                        clef = ClefDe(entreesAmis[i]),
                        entete = entreesAmis[i].genre == UI2AmisSections.Genre.EnTete,
                    });
                listeVirtuelle.Poser(classees, cascadeDemandee, cascadeDemandee);
            }
            else UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_BLOQUES_LISTE_ABSENTE"
                + " consequence=aucune-ligne (prefab sans UI2ListeVirtuelle)", this);
            if (etatVideAmis != null)
            {
                bool rien = UI2AmisSections.Lignes(entreesAmis) == 0;
                // A guest always sees the empty-state block, even when friends are listed.
                etatVideAmis.gameObject.SetActive(UI2Auth.EstInvite || rien);
                string phraseDuVide = UI2Strings.Resolve(
                    recherche.Length > 0 ? "ui2_social_aucun_resultat" : "ui2_social_vide", langue,
                    string.Empty);
                string etat = UI2Auth.EstInvite
                    ? UI2Strings.Resolve("ui2_reason_account_required", langue,
                        "Create an account to add friends: you keep all your progress.")
                    : PhraseDeListeVide(echecDesAmis, "social_friends", phraseDuVide);
                // Un invité voit aussi pourquoi la liaison est fermée.
                string raisonDuGeste = UI2Auth.EstInvite
                    ? UI2ParcoursLiaison.RaisonDeLaLiaisonFermee() : string.Empty;
                if (!string.IsNullOrEmpty(raisonDuGeste)) etat = etat + "\n" + raisonDuGeste;
                // The own-ID suffix is added only when the text is exactly the plain empty phrase,
                // so failures, capability messages and empty search results do not get it.
                if (!UI2Auth.EstInvite && recherche.Length == 0
                    && string.Equals(etat, phraseDuVide, StringComparison.Ordinal)
                    && UI2MonIdentifiant.Connu)
                {
                    // La liste vide invite à partager son propre ID.
                    etatVideAmis.richText = true;
                    etat = etat + "\n" + UI2Strings.Format("ui2_social_vide_ton_id", langue,
                        "Your ID: {0} — share it with your friends.", UI2MonIdentifiant.Riche(UI2Clair.EncreDouce));
                }
                etatVideAmis.text = etat;
            }
            if (basculeAjoutAmi != null && basculeAjoutAmi.label != null)
                basculeAjoutAmi.label.text = UI2Auth.EstInvite
                    ? UI2Strings.Resolve("ui2_invite_creer_compte_court", langue, "CREATE MY ACCOUNT")
                    : UI2Strings.Resolve("ui2_social_ajout_titre", langue, "ADD A FRIEND");
            // Recorded for SurLEtatDeLaLiaison. A guest's add toggle is usable only while the link
            // is open.
            liaisonPeinte = UI2ParcoursLiaison.LiaisonOuverte;
            if (basculeAjoutAmi != null && UI2Auth.EstInvite) basculeAjoutAmi.SetUsable(liaisonPeinte);
            RealignerLesEnfantsNes();
        }

        /// <summary>La ligne claire : le fond de l'activité suit la présence de l'ami.</summary>
        private void PolirLigneAmiClaire(UI2AmiLigne vue, UI2Social.Ami ami)
        {
            if (vue.activite == null) return;
            Transform fondDeLActivite = vue.activite.transform.parent;
            Image fond = fondDeLActivite != null ? fondDeLActivite.GetComponent<Image>() : null;
            if (fond == null) return;
            // Offline gives white, a served presence state of "in_match" gives the pale primary,
            // and any other online state the pale success colour. The background's active state is
            // then copied from the activity text.
            bool enPartie = ami.enLigne && ami.presenceServie && ami.presence.state == "in_match";
            fond.color = !ami.enLigne ? Color.white : enPartie ? UI2Clair.PrimairePale : UI2Clair.SuccesPale;
            if (InvitationDEscouade)
                vue.PeindreLeStatutDInvitation(UI2Escouade.EtatInvitationPour(ami.accountId));
            if (fondDeLActivite.gameObject.activeSelf != vue.activite.gameObject.activeSelf)
                fondDeLActivite.gameObject.SetActive(vue.activite.gameObject.activeSelf);
        }

        private void PolirLigneAmi(UI2AmiLigne vue, UI2Social.Ami ami)
        {
            // Light rows only get the background treatment. Other rows are resized to 88 units
            // with a scaled avatar and fixed text frames each time they are bound.
            if (vue.clair)
            {
                PolirLigneAmiClaire(vue, ami);
                return;
            }
            RectTransform rect = (RectTransform)vue.transform;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 88f);
            LayoutElement boite = vue.GetComponent<LayoutElement>();
            if (boite != null)
            {
                boite.preferredHeight = 88f;
                boite.minHeight = 88f;
            }
            RectTransform avatar = vue.transform.Find("Avatar") as RectTransform;
            if (avatar != null)
            {
                avatar.localScale = Vector3.one * 0.6f;
                avatar.anchoredPosition = new Vector2(36f, 0f);
            }
            if (vue.pseudo != null)
            {
                RectTransform cadre = (RectTransform)vue.pseudo.transform.parent;
                cadre.anchoredPosition = new Vector2(94f, 15f);
                cadre.sizeDelta = new Vector2(290f, 36f);
                vue.pseudo.fontSize = 24f;
                vue.pseudo.enableAutoSizing = false;
                vue.pseudo.overflowMode = TextOverflowModes.Ellipsis;
                vue.pseudo.enableWordWrapping = false;
            }
            if (vue.activite != null)
            {
                RectTransform cadre = vue.activite.rectTransform;
                cadre.anchoredPosition = new Vector2(94f, -18f);
                cadre.sizeDelta = new Vector2(290f, 30f);
                vue.activite.fontSize = 22f;
            }
            // Offline rows get the dimmed ivory, rows in a match the bright gold, and other online
            // rows the online status colour. The activity text and the dot share the same tint.
            Color teinte = !ami.enLigne
                ? UI2ButtonStyle.IvoireAttenue(UI2Palette.Current)
                : ami.presenceServie && ami.presence.state == "in_match"
                    ? UI2Palette.Current.goldBright
                    : UI2Palette.Current.statusOnline;
            if (vue.activite != null) vue.activite.color = teinte;
            if (vue.pastille != null)
            {
                vue.pastille.gameObject.SetActive(ami.presenceConnue);
                vue.pastille.color = teinte;
            }
            // When the avatar image is missing or disabled, the cameo is shown in the parchment
            // colour instead.
            if (vue.camee != null && (vue.avatar == null || !vue.avatar.enabled))
            {
                vue.camee.enabled = true;
                vue.camee.color = UI2Palette.Current.parchmentHi;
            }
            if (vue.boutonRetirer != null)
            {
                UI2ButtonStyle retirer = vue.boutonRetirer;
                // The first pose of a non-light row clones the remove button into a "···" options
                // button and hides the original; later poses reuse that clone. The clone's listeners are removed and any links
                // for that object are emptied before rewiring.
                Transform existant = retirer.transform.parent.Find("OptionsAmi");
                UI2ButtonStyle options = existant != null ? existant.GetComponent<UI2ButtonStyle>() : null;
                if (options == null) options = Instantiate(retirer, retirer.transform.parent);
                options.name = "OptionsAmi";
                if (options.label == null) options.label = LibelleActionAmi(options, vue.pseudo);
                if (options.pictogramme != null) options.pictogramme.gameObject.SetActive(false);
                options.label.gameObject.SetActive(true);
                options.label.text = "···";
                options.label.color = UI2Palette.Current.parchmentHi;
                options.GetComponent<Button>().onClick.RemoveAllListeners();
                retirer.gameObject.SetActive(false);
                UI2RegistreDeLiens anciens;
                if (liensDesBriques.TryGetValue(options.gameObject, out anciens)) anciens.Vider();
                // The options button toggles the hidden remove button. The row grows to 140 units
                // while it shows and returns to 88 when hidden, and navigation is re-stitched so
                // the remove button becomes reachable. Opening also moves focus onto it.
                Brancher(options, () =>
                {
                    // The remove button was hidden above, so the first press opens it.
                    bool ouvert = !retirer.gameObject.activeSelf;
                    retirer.gameObject.SetActive(ouvert);
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ouvert ? 140f : 88f);
                    if (boite != null) boite.preferredHeight = boite.minHeight = ouvert ? 140f : 88f;
                    RectTransform cadre = (RectTransform)retirer.transform;
                    cadre.anchorMax = cadre.anchorMin = new Vector2(1f, 0f);
                    cadre.pivot = new Vector2(1f, 0f);
                    cadre.anchoredPosition = new Vector2(-12f, 8f);
                    cadre.sizeDelta = new Vector2(250f, 44f);
                    if (retirer.pictogramme != null) retirer.pictogramme.gameObject.SetActive(false);
                    if (retirer.label == null) retirer.label = LibelleActionAmi(retirer, vue.pseudo);
                    retirer.label.gameObject.SetActive(true);
                    retirer.label.text = UI2Strings.Resolve("ui2_social_retirer", UI2Strings.CurrentLanguageCode(), "Remove friend");
                    RecablerLaNavigation();
                    if (ouvert)
                        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(retirer.gameObject);
                });
            }
        }

        private static TextMeshProUGUI LibelleActionAmi(UI2ButtonStyle action, TextMeshProUGUI modele)
        {
            // Clones the pseudo text as a label stretched over the whole button; raycastTarget is
            // off so clicks reach the button.
            TextMeshProUGUI libelle = Instantiate(modele, action.transform, false);
            libelle.name = "LibelleAction";
            libelle.fontSize = 22f;
            libelle.enableAutoSizing = false;
            libelle.alignment = TextAlignmentOptions.Center;
            libelle.raycastTarget = false;
            RectTransform cadre = libelle.rectTransform;
            cadre.anchorMin = Vector2.zero;
            cadre.anchorMax = Vector2.one;
            cadre.offsetMin = cadre.offsetMax = Vector2.zero;
            return libelle;
        }

        private static string ClefDe(UI2AmisSections.Entree entree)
        {
            // Keys carry a prefix per kind so ids of different kinds cannot collide. A header
            // becomes "e:" plus its section number, a blocked player "b:" plus its id, and a
            // friend "a:" plus its account id; a null id leaves just the prefix.
            switch (entree.genre)
            {
                case UI2AmisSections.Genre.EnTete:
                    return "e:" + ((int)entree.section).ToString();
                case UI2AmisSections.Genre.Bloque:
                    return "b:" + (entree.bloque.solvedexId ?? string.Empty);
                default:
                    return "a:" + (entree.ami.accountId ?? string.Empty);
            }
        }

        private GameObject NaitreUneLigneDuPool()
        {
            // Pool factory for the virtual list; returns null when the brick or the list parent is
            // missing. The row is wired once here, and its gestures read the row's retained friend
            // at click time.
            GameObject brique = UI2Bricks.Load("LigneAmi");
            if (brique == null || listeAmis == null) return null;
            GameObject ligne = Instantiate(brique, listeAmis, false);
            ligne.name = brique.name;
            PreparerBriqueNee(ligne);
            UI2AmiLigne vue = ligne.GetComponent<UI2AmiLigne>();
            if (vue != null) CablerUneFoisLaLigne(vue);
            return ligne;
        }

        private void LierUneLigneDuPool(int index, GameObject objet)
        {
            UI2AmiLigne vue = objet != null ? objet.GetComponent<UI2AmiLigne>() : null;
            // Binds a pooled row to the entry at index. A friend entry is shown, retained and
            // styled. Any other kind is drawn as a blocked-player request row whose refuse button
            // is relabelled UNBLOCK and unblocks cibleDuGeste, but only on a row that retains no
            // friend.
            if (vue == null || index < 0 || index >= entreesAmis.Count) return;
            UI2AmisSections.Entree entree = entreesAmis[index];
            if (entree.genre == UI2AmisSections.Genre.Ami)
            {
                vue.Montrer(entree.ami, langueDeLaListe);
                CablerLaLigne(vue, entree.ami);
                PolirLigneAmi(vue, entree.ami);
                return;
            }
            vue.OublierLAmi();
            vue.cibleDuGeste = entree.bloque.solvedexId;
            vue.MontrerUneDemande(string.Empty, UI2Blocage.NomAffichable(entree.bloque), true,
                DateDuBlocage(entree.bloque), entree.bloque.anonymise);
            if (vue.boutonRefuser != null && vue.boutonRefuser.label != null)
                vue.boutonRefuser.label.text = UI2Strings.Resolve("ui2_inspect_debloquer", langueDeLaListe, "UNBLOCK");
            CablerUneFoisLaLigne(vue);
        }

        private void LierUnEnteteDuPool(int index, GameObject objet)
        {
            UI2EnteteDeSection entete = objet != null ? objet.GetComponent<UI2EnteteDeSection>() : null;
            if (entete == null || index < 0 || index >= entreesAmis.Count) return;
            UI2AmisSections.Entree entree = entreesAmis[index];
            entete.Montrer(entree.section, entree.compte, entree.depliee, langueDeLaListe);
            // The header's button is wired once per header object. It reads capture.Section at
            // click time, so a recycled header toggles the section it currently shows.
            if (!entete.cablee)
            {
                entete.cablee = true;
                UI2EnteteDeSection capture = entete;
                Brancher(entete.bouton, () => BasculerLaSection(capture.Section));
            }
        }

        public bool SectionDepliee(UI2AmisSections.Section section)
        {
            // Reads the state from the last composed entries; a section with no header among them
            // reports folded.
            for (int i = 0; i < entreesAmis.Count; i++)
            {
                if (entreesAmis[i].genre == UI2AmisSections.Genre.EnTete && entreesAmis[i].section == section)
                    return entreesAmis[i].depliee;
            }
            return false;
        }

        public void BasculerLaSection(UI2AmisSections.Section section)
        {
            // The current state goes to UI2AmisSections.Basculer together with the fold table; the
            // log records the new state as its negation, then the screen repaints.
            bool depliee = SectionDepliee(section);
            UI2AmisSections.Basculer(section, plis, depliee);
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_BLOQUES_PLI section=" + section + " depliee=" + (!depliee));
            Poser();
        }

        public void BasculerLesBloques()
        {
            BasculerLaSection(UI2AmisSections.Section.Bloques);
        }

        private List<UI2AmiLigne> LignesJugeables()
        {
            // These are the rows whose invite button AppliquerLesCapacites judges again: the
            // Requests rows, then the virtual list's bound objects in order.
            var jugeables = new List<UI2AmiLigne>();
            for (int i = 0; i < lignes.Count; i++)
            {
                UI2AmiLigne vue = lignes[i] != null ? lignes[i].GetComponent<UI2AmiLigne>() : null;
                if (vue != null) jugeables.Add(vue);
            }
            if (listeVirtuelle != null)
            {
                List<GameObject> liees = listeVirtuelle.ObjetsLiesDansLOrdre();
                for (int i = 0; i < liees.Count; i++)
                {
                    UI2AmiLigne vue = liees[i].GetComponent<UI2AmiLigne>();
                    if (vue != null) jugeables.Add(vue);
                }
            }
            return jugeables;
        }

        private void SurFenetreDeListeChangee()
        {
            // Only the Friends tab re-stitches on a window change, and it does so without the log
            // line.
            if (this == null || !IsOpen || RangDeLaDestination(onglet) != 0) return;
            RecablerLaNavigation(false);
        }

        private UI2Social.Ami? AmiDuMenu()
        {
            UI2AmiLigne ligne = menuDeLigne != null ? menuDeLigne.Ligne : null;
            // Null when the menu has no row or its row retains no friend; the row menu's buttons
            // then do nothing.
            if (ligne == null || !ligne.ARetenuSonAmi) return null;
            return ligne.AmiAffiche;
        }

        public bool OuvrirLeMenuDeLigne(UI2AmiLigne vue)
        {
            // The message entry is offered only when private messages are open and the friend has
            // a room, and blocking only with the player_blocks capability. Returns whether the
            // menu actually opened.
            if (menuDeLigne == null || vue == null || !vue.ARetenuSonAmi) return false;
            UI2Social.Ami ami = vue.AmiAffiche;
            bool message = UI2MessagesPrives.Ouvert && !string.IsNullOrEmpty(ami.dmRoom);
            bool blocage = UI2Capabilities.IsAvailable("player_blocks");
            menuDeLigne.Ouvrir(vue, message, blocage);
            return menuDeLigne.EstOuvert;
        }

        /// <summary>
        /// Largest count written in full on the requests badge; above it the badge reads this
        /// number followed by "+".
        /// </summary>
        public const int PlafondDePastille = 99;
        public const string TermeVideTonId = "ui2_social_vide_ton_id";

        public const string BloquesTag = "UI2_SOCIAL_BLOQUES";
        public const string TermeBloquerTitre = "ui2_social_bloquer_titre";
        public const string TermeBloquerConfirmation = "ui2_social_bloquer_confirmation";

        public void Bloquer(UI2Social.Ami ami)
        {
            // The capability is checked first, then UI2Blocage's own verdict, and only then is
            // confirmation asked. The friend is copied so the confirm callback blocks the one
            // shown. If the modal cannot be shown, nothing is blocked and a warning is logged.
            if (!UI2Capabilities.IsAvailable("player_blocks"))
            {
                MontrerLaRaison(UI2Capabilities.ResolveReasonCode("player_blocks"), "bloquer");
                return;
            }
            string refus = UI2Blocage.JugerLeBlocage(ami.accountId);
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, "bloquer");
                return;
            }
            UI2Social.Ami capture = ami;
            string nom = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            string texte = UI2Strings.Format(TermeBloquerConfirmation, UI2Strings.CurrentLanguageCode(),
                "Blocking {0} removes them from your friends (and you from theirs) and cancels friend requests and invitations between you. You won't be matched together anymore: if you share a squad, it stays, but can't search for a match. Your conversation is hidden, not deleted: it may come back if you unblock them and become friends again. Unblocking won't restore the friendship.",
                nom);
            if (!UI2ConfirmModal.DemanderAvecTexte(TermeBloquerTitre, texte, "ui2_inspect_bloquer", "ui2_social_annuler",
                    () => BloquerVraiment(capture)))
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_REFUS geste=bloquer raison=modale-absente consequence=aucun-blocage", this);
        }

        private void BloquerVraiment(UI2Social.Ami ami)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                MontrerLaRaison("backend_unreachable", "bloquer");
                return;
            }
            string cible = ami.accountId;
            string fil = ami.dmRoom;
            client.BloquerLeJoueur(cible, ami.displayName, verdict =>
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_BLOQUES_BLOCAGE cible=" + cible
                                      + " reussi=" + verdict.reussi + " raison=" + verdict.raison);
                if (!verdict.reussi)
                {
                    MontrerLaRaison(verdict.raison, "bloquer");
                    return;
                }
                // && binds tighter than ||, so either test is enough: the open room is the blocked
                // friend's room, or the current correspondent is the blocked account. Either one
                // closes the private conversation.
                if (!string.IsNullOrEmpty(fil) && string.Equals(UI2MessagesPrives.ConversationOuverte, fil, StringComparison.Ordinal)
                    || correspondant.HasValue && string.Equals(correspondant.Value.accountId, cible, StringComparison.Ordinal))
                {
                    correspondant = null;
                    UI2MessagesPrives.Fermer();
                }
                // The removal is recorded locally; the screen repaints at once and again after the
                // blocked list has been re-read.
                UI2Amis.NoterLeRetrait(cible);
                client.LireLesBloques(_ =>
                {
                    if (this != null && IsOpen) Poser();
                });
                if (IsOpen) Poser();
            });
        }

        private static string DateDuBlocage(UI2Blocage.Bloque relation)
        {
            // An unset DateTime (the default value) shows no date.
            return relation.bloqueLe != default(DateTime) ? UI2Dates.Jour(relation.bloqueLe) : string.Empty;
        }

        public void Debloquer(string solvedexId)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // Silent when there is no client or no id; on success it repaints only if the screen
            // is still open.
            if (client == null || string.IsNullOrEmpty(solvedexId)) return;
            client.DebloquerLeJoueur(solvedexId, verdict =>
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_BLOQUES_DEBLOCAGE cible=" + solvedexId
                                      + " reussi=" + verdict.reussi + " raison=" + verdict.raison);
                if (!verdict.reussi)
                {
                    MontrerLaRaison(verdict.raison, "debloquer");
                    return;
                }
                if (this != null && IsOpen) Poser();
            });
        }

        private void PoserLeCompteDesAmis(bool amis, string langue)
        {
            if (compteAmis == null) return;
            // The count phrase shows only on the Friends tab, and the text is hidden whenever the
            // phrase is empty.
            string phrase = amis ? UI2Amis.PhraseDuCompte(langue) : string.Empty;
            bool visible = !string.IsNullOrEmpty(phrase);
            if (compteAmis.gameObject.activeSelf != visible) compteAmis.gameObject.SetActive(visible);
            compteAmis.text = phrase;
        }

        /// <summary>
        /// Next real time at which MarquerLesDemandesVisibles may run; it advances in steps of 0.25
        /// seconds.
        /// </summary>
        private double prochaineLectureDemandes;
        /// <summary>
        /// Zero-based page of received requests, clamped through UI2PagesDeDemandes whenever the
        /// count may have changed.
        /// </summary>
        private int pageDesDemandesRecues;
        /// <summary>
        /// Cached by RacineDeLAvatar after the first successful lookup.
        /// </summary>
        private GameObject racineDeLAvatar;

        /// <summary>
        /// Les lignes de l'onglet Demandes encore à présenter, navigation comprise.
        /// </summary>
        public int LignesDeDemandesEnAttente =>
            presentationDesDemandes.Count + (presentationDeLaNavigation == null ? 0 : 1);

        /// <summary>
        /// Counts the objects the two pools have instantiated, not the rows currently shown.
        /// </summary>
        public int LignesDeDemandesNees =>
            reserveDemandes.NombreDeNaissances + reserveNavigationDemandes.NombreDeNaissances;

        /// <summary>Présente la ligne tout de suite, ou la met en file quand la présentation
        /// est progressive.</summary>
        private void PlanifierUneLigneDeDemandes(System.Action presenter, bool navigation = false)
        {
            if (!planifierLesDemandes)
            {
                presenter();
                return;
            }
            // A later navigation presenter replaces an earlier pending one instead of queuing, so
            // at most one navigation row waits.
            if (navigation)
            {
                presentationDeLaNavigation = presenter;
                return;
            }
            presentationDesDemandes.Enqueue(presenter);
        }

        private void AnnulerLaPresentationDesDemandes()
        {
            presentationDesDemandes.Clear();
            presentationDeLaNavigation = null;
            planifierLesDemandes = false;
            compteDesDemandes = null;
            // Bumping the version disarms every request handler wired before this call; the parked
            // focus and the collected cascades are forgotten too.
            versionDesDemandes++;
            focusDemandesEnAttente = default(FocusDesDemandes);
            ancreDuFocusDemandesEnAttente = null;
            cascadesDesDemandes.Clear();
        }

        /// <summary>Présente quelques lignes de demandes par image ; la navigation passe en premier.
        /// Rend le nombre de lignes présentées.</summary>
        private int AvancerLaPresentationDesDemandes(int image, bool recoudre)
        {
            if (LignesDeDemandesEnAttente == 0) return 0;
            // If the tab, the session or the account changed since planning, the pending rows are
            // dropped and a full repaint is requested.
            if (!isActiveAndEnabled || onglet != OngletDemandes
                || generationDesDemandes != UI2Stubs.GenerationDeSession
                || !string.Equals(compteDesDemandes, UI2Social.CompteDuJoueur, StringComparison.Ordinal))
            {
                ViderLesLignes();
                peintureDemandee = true;
                return 0;
            }
            if (UnityEngine.Application.isPlaying && (!IsOpen || !IsTopMenu())) return 0;
            // At most one batch per frame number, so the direct call from
            // PoserLesDemandesSelonLaCadence and the Update call in the same frame do not double
            // the rate. With 5 rows pending including navigation: frame 1 presents navigation and
            // one request, frame 2 two more, frame 3 the last.
            if (derniereImageDeDemandes == image) return 0;
            derniereImageDeDemandes = image;
            int presentees = 0;
            for (; presentees < LignesDeDemandesParImage && LignesDeDemandesEnAttente > 0; presentees++)
            {
                System.Action presenter = presentationDeLaNavigation;
                if (presenter != null) presentationDeLaNavigation = null;
                else presenter = presentationDesDemandes.Dequeue();
                presenter();
            }
            foreach (UI2Cascade cascade in cascadesDesDemandes)
                if (cascade != null) cascade.AdopterSansRejouer();
            // The Update call re-stitches navigation without logging so that new rows are
            // reachable; the call made while painting skips it because Poser stitches afterwards.
            if (recoudre) RecablerLaNavigation(false);
            ReprendreLeFocusDesDemandesPreparees();
            return presentees;
        }

        /// <summary>Quand la cible du focus n'est pas encore présentée, le focus attend sur
        /// l'ancre des demandes. Vrai quand le focus attend.</summary>
        private bool AttendreLeFocusDesDemandes(FocusDesDemandes focus)
        {
            if (LignesDeDemandesEnAttente == 0 || !focus.retenu) return false;
            // The target is still to come when it is the navigation row and that presenter is
            // pending, or when it is a row index not yet among the active rows, such as row 3
            // while only rows 0 to 2 exist. Focus then waits on the anchor; true is returned even
            // when no anchor could be selected.
            bool cibleAVenir = focus.navigation != 0
                ? presentationDeLaNavigation != null
                : RangeesDesReponsesDeDemandes().Count <= focus.rangee;
            if (!cibleAVenir) return false;
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            Selectable ancre = AncreDesDemandes();
            if (es != null && ancre != null && ancre.gameObject.activeInHierarchy)
            {
                focusDemandesEnAttente = focus;
                ancreDuFocusDemandesEnAttente = ancre.gameObject;
                es.SetSelectedGameObject(ancre.gameObject);
            }
            return true;
        }

        private void ReprendreLeFocusDesDemandesPreparees()
        {
            // The wish is cleared first. It is honoured only if nothing moved the selection off
            // the anchor in the meantime, and it is then restored with depuisLaPreparation true so
            // the anchor selection is not kept as a live focus.
            if (!focusDemandesEnAttente.retenu) return;
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            FocusDesDemandes focus = focusDemandesEnAttente;
            focusDemandesEnAttente = default(FocusDesDemandes);
            if (es == null || es.currentSelectedGameObject != ancreDuFocusDemandesEnAttente) return;
            RetablirLeFocusDesDemandes(focus, true);
        }

        /// <summary>Un geste de demande n'agit que dans la pose, la session et le compte qui l'ont câblé.</summary>
        private void BrancherLeGesteDeDemande(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            // Version, session and account are captured at wiring time and all three are compared
            // at click time.
            int generation = UI2Stubs.GenerationDeSession;
            int version = versionDesDemandes;
            string compte = UI2Social.CompteDuJoueur;
            Brancher(style, () =>
            {
                if (version != versionDesDemandes || generation != UI2Stubs.GenerationDeSession
                    || !string.Equals(compte, UI2Social.CompteDuJoueur, StringComparison.Ordinal)) return;
                action();
            });
        }

        /// <summary>Prépare d'avance les lignes de l'onglet Demandes, tant que l'écran n'est pas
        /// ouvert. Rend le nombre de lignes qui restent à préparer.</summary>
        public int PrechaufferLesDemandes(int lot)
        {
            // Aims for one navigation row and 50 request rows, counting rows already in lignes
            // plus free pooled ones. At most lot objects are made per call, navigation first, and
            // the return is what remains. With nothing existing and lot 10, if the pools make what
            // is asked, the call makes 1 plus 9 and returns 41. Nothing happens while the screen
            // is open.
            if (listeDemandes == null || UI2Menus.IsScreenOpen(this)) return 0;
            int navigations = 0;
            int ordinaires = 0;
            foreach (GameObject ligne in lignes)
            {
                if (ligne == null) continue;
                if (ligne.name == "NavigationDesDemandes") navigations++;
                else ordinaires++;
            }
            int manquantesNavigation = Mathf.Max(0, 1 - navigations - reserveNavigationDemandes.NombreLibres);
            int manquantes = Mathf.Max(0, 50 - ordinaires - reserveDemandes.NombreLibres);
            if (manquantes + manquantesNavigation == 0 || lot <= 0) return manquantes + manquantesNavigation;
            GameObject brique = UI2Bricks.Load("LigneAmi");
            if (brique == null) return 0;
            int chaudesNavigation = reserveNavigationDemandes.Prechauffer(brique, listeDemandes,
                Mathf.Min(lot, manquantesNavigation), null);
            int chaudes = reserveDemandes.Prechauffer(brique, listeDemandes,
                Mathf.Min(lot - chaudesNavigation, manquantes), null);
            return manquantes + manquantesNavigation - chaudesNavigation - chaudes;
        }

        private UI2AmiLigne PrendreUneLigneDeDemandes(GameObject brique, Transform parent, bool navigation)
        {
            bool neuve;
            // Takes an object from the matching pool and moves it to the parent's layer when
            // needed. The navigation name set here is what the rest of the class tests to tell
            // that row apart.
            GameObject objet = (navigation ? reserveNavigationDemandes : reserveDemandes).Prendre(brique, parent, out neuve);
            if (objet.layer != parent.gameObject.layer)
                UI2Build.SetLayerRecursively(objet, parent.gameObject.layer);
            objet.name = navigation ? "NavigationDesDemandes" : brique.name;
            lignes.Add(objet);
            PreparerBriqueNee(objet);
            UI2AmiLigne vue = objet.GetComponent<UI2AmiLigne>();
            if (vue != null)
            {
                // Pooled rows get both actions made usable again. Request rows get their activity
                // background reset to the brick's colour.
                if (vue.boutonAccepter != null) vue.boutonAccepter.SetUsable(true);
                if (vue.boutonRefuser != null) vue.boutonRefuser.SetUsable(true);
                UI2AmiLigne modele = brique.GetComponent<UI2AmiLigne>();
                if (!navigation && vue.activite != null && modele != null && modele.activite != null)
                {
                    Image fond = vue.activite.transform.parent.GetComponent<Image>();
                    Image fondDuModele = modele.activite.transform.parent.GetComponent<Image>();
                    if (fond != null && fondDuModele != null) fond.color = fondDuModele.color;
                }
            }
            return vue;
        }

        private void RendreUneLigneDeDemandes(GameObject cellule)
        {
            // The accept and refuse links are dropped before pooling, so a reused row carries only
            // its new handlers. The pool is chosen by the object's name.
            if (cellule == null) return;
            UI2AmiLigne vue = cellule.GetComponent<UI2AmiLigne>();
            if (vue != null)
            {
                OublierLeGesteDeDemande(vue.boutonAccepter);
                OublierLeGesteDeDemande(vue.boutonRefuser);
            }
            (cellule.name == "NavigationDesDemandes" ? reserveNavigationDemandes : reserveDemandes).Rendre(cellule);
        }

        private void OublierLeGesteDeDemande(UI2ButtonStyle geste)
        {
            UI2RegistreDeLiens liens;
            if (geste == null || !liensDesBriques.TryGetValue(geste.gameObject, out liens)) return;
            liens.Vider();
            liensDesBriques.Remove(geste.gameObject);
        }

        /// <summary>L'empreinte de tout ce que l'onglet Demandes montre : une même empreinte ne
        /// repeint pas les lignes.</summary>
        private string EmpreinteDesDemandes(string langue)
        {
            // Covers the session, page, account, language and guest state, three capabilities with
            // their reasons, the friend rights, each queue entry with whether a squad reply is in
            // flight, and the timestamps of both request lists.
            var texte = new System.Text.StringBuilder();
            texte.Append(UI2Stubs.GenerationDeSession).Append(';').Append(pageDesDemandesRecues).Append(';');
            ChampDeDemande(texte, UI2Social.CompteDuJoueur);
            ChampDeDemande(texte, langue);
            texte.Append(UI2Auth.EstInvite ? '1' : '0');
            foreach (string capacite in new string[] { "social_friends", "social_invitations", "party" })
            {
                texte.Append(UI2Capabilities.IsAvailable(capacite) ? '1' : '0');
                ChampDeDemande(texte, UI2Capabilities.ResolveReasonCode(capacite));
            }
            UI2Amis.DroitDAgir droit = UI2Amis.Droit;
            texte.Append(droit.servi ? '1' : '0').Append(droit.autorise ? '1' : '0');
            ChampDeDemande(texte, droit.raison);
            ChampDeDemande(texte, droit.jusquA);
            texte.Append(fileDesDemandes.Count).Append(';');
            foreach (UI2FileDesDemandes.Entree entree in fileDesDemandes)
            {
                texte.Append((int)entree.genre).Append(';').Append(entree.taille).Append(';');
                ChampDeDemande(texte, entree.id);
                ChampDeDemande(texte, entree.solvedexId);
                ChampDeDemande(texte, entree.handle);
                ChampDeDemande(texte, entree.displayName);
                ChampDeDemande(texte, entree.code);
                ChampDeDemande(texte, entree.statut);
                texte.Append(entree.anonymise ? '1' : '0');
                texte.Append(entree.genre == UI2FileDesDemandes.Genre.InvitationEscouade
                             && UI2Escouade.ReponseEnVol(entree.id) ? '1' : '0');
            }
            foreach (IList<UI2Amis.Demande> liste in new IList<UI2Amis.Demande>[] { UI2Amis.Entrantes, UI2Amis.Sortantes })
            {
                texte.Append(liste.Count).Append(';');
                foreach (UI2Amis.Demande demande in liste)
                {
                    ChampDeDemande(texte, demande.createdAt);
                    ChampDeDemande(texte, demande.expiresAt);
                    texte.Append(demande.sortante ? '1' : '0');
                }
            }
            return texte.ToString();
        }

        private static void ChampDeDemande(System.Text.StringBuilder texte, string valeur)
        {
            // Writes the length, a colon, then the value, so field boundaries cannot be confused.
            // "ab" gives "2:ab", empty gives "0:", null gives "-1:", so null and empty differ, and
            // "a" followed by "bc" cannot equal "ab" followed by "c".
            texte.Append(valeur == null ? -1 : valeur.Length).Append(':').Append(valeur);
        }

        private void PoserLesDemandes(string langue)
        {
            // Progressive only in play; in the editor all rows are built at once.
            PoserLesDemandesSelonLaCadence(langue, UnityEngine.Application.isPlaying);
        }

        private void PoserLesDemandesSelonLaCadence(string langue, bool progressive)
        {
            // The queue is recomposed and the page clamped on every call; the rows are rebuilt
            // only when the fingerprint differs.
            fileDesDemandes = UI2FileDesDemandes.ComposerCourante(HorlogeDesInvitations);
            pageDesDemandesRecues = UI2PagesDeDemandes.Borner(pageDesDemandesRecues, UI2Amis.Entrantes.Count);
            string empreinte = EmpreinteDesDemandes(langue);
            bool change = !string.Equals(empreinteDemandesPeintes, empreinte, StringComparison.Ordinal);
            if (change)
            {
                ViderLesLignes();
                GameObject brique = UI2Bricks.Load("LigneAmi");
                generationDesDemandes = UI2Stubs.GenerationDeSession;
                compteDesDemandes = UI2Social.CompteDuJoueur;
                planifierLesDemandes = progressive;
                // The finally block resets planifierLesDemandes even if a block throws, so later
                // rows are not queued by mistake.
                try
                {
                    PoserLeBlocDesInvitations(brique, langue);
                    PoserUnBlocDeDemandes(enteteDemandesRecues, UI2Amis.Entrantes, false, brique, langue);
                    PoserUnBlocDeDemandes(enteteDemandesEnvoyees, UI2Amis.Sortantes, true, brique, langue);
                    PoserLesInvitationsEnvoyees(brique, langue);
                }
                finally
                {
                    planifierLesDemandes = false;
                }
                if (vueDemandes != null) vueDemandes.GetComponentsInChildren<UI2Cascade>(true, cascadesDesDemandes);
                // A missing brick leaves the fingerprint unset, so the next pass tries again. The
                // empty-state text and the code card below are refreshed on every pass.
                if (brique != null) empreinteDemandesPeintes = empreinte;
                if (progressive) AvancerLaPresentationDesDemandes(Time.frameCount, false);
            }
            if (etatVideDemandes != null)
            {
                bool rien = fileDesDemandes.Count == 0;
                etatVideDemandes.gameObject.SetActive(UI2Auth.EstInvite || rien);
                etatVideDemandes.text = UI2Auth.EstInvite
                    ? UI2Strings.Resolve("ui2_social_demandes_compte_requis", langue,
                        "Create an account to receive requests and invitations.")
                    : PhraseDeListeVide(echecDesAmis, "social_friends",
                        UI2Strings.Resolve("ui2_social_aucune_demande", langue, "No pending requests."));
            }
            PoserLaCarteDeCode(langue);
            if (change) RealignerLesEnfantsNes();
        }

        /// <summary>Marque vues les demandes visibles à l'écran, au plus quatre fois par seconde.</summary>
        private void MarquerLesDemandesVisibles()
        {
            // A painted row counts as seen when it is active, its pseudo's effective alpha is at
            // least 0.05, and its centre lies inside the scroll viewport, or inside the view when
            // there is no ScrollRect. The badges are repainted when MarquerVues reports a positive
            // count.
            if (onglet != OngletDemandes || vueDemandes == null || !vueDemandes.activeInHierarchy
                || !IsTopMenu() || !isActiveAndEnabled) return;
            double maintenant = Time.realtimeSinceStartupAsDouble;
            if (maintenant < prochaineLectureDemandes) return;
            prochaineLectureDemandes = maintenant + 0.25;
            demandesVisibles.Clear();
            ScrollRect defilement = listeDemandes != null ? listeDemandes.GetComponentInParent<ScrollRect>() : null;
            RectTransform fenetre = defilement != null ? defilement.viewport : vueDemandes.transform as RectTransform;
            foreach (KeyValuePair<RectTransform, UI2FileDesDemandes.Entree> peinte in demandesPeintes)
            {
                RectTransform ligne = peinte.Key;
                if (ligne == null || !ligne.gameObject.activeInHierarchy || fenetre == null) continue;
                if (UI2Menus.AlphaEfficace(ligne.GetComponent<UI2AmiLigne>()?.pseudo, this) < 0.05f) continue;
                Vector2 centre = fenetre.InverseTransformPoint(ligne.TransformPoint(ligne.rect.center));
                if (fenetre.rect.Contains(centre)) demandesVisibles.Add(peinte.Value);
            }
            if (UI2FileDesDemandes.MarquerVues(demandesVisibles, UI2Social.CompteDuJoueur) > 0)
                PoserLesPastillesDuRail();
        }

        private void PoserLesInvitationsEnvoyees(GameObject brique, string langue)
        {
            // Sent invitations go under the sent-requests header, showing their status and no
            // action buttons; the first such entry turns the header on.
            if (enteteDemandesEnvoyees == null || brique == null) return;
            foreach (UI2FileDesDemandes.Entree courante in fileDesDemandes)
            {
                // entree is a per-iteration copy captured by the presenter, which may run several
                // frames later.
                UI2FileDesDemandes.Entree entree = courante;
                if (entree.genre != UI2FileDesDemandes.Genre.InvitationEnvoyee) continue;
                enteteDemandesEnvoyees.gameObject.SetActive(true);
                PlanifierUneLigneDeDemandes(() =>
                {
                    UI2AmiLigne vue = NaitreUneLigne(brique, SousListe(enteteDemandesEnvoyees) ?? enteteDemandesEnvoyees, false);
                    if (vue == null) return;
                    vue.MontrerUneDemande(entree.handle, entree.displayName, true,
                        UI2FileDesDemandes.Phrase(entree, langue), entree.anonymise);
                    vue.PeindreLeStatutDInvitation(entree.statut);
                    if (vue.boutonRefuser != null) vue.boutonRefuser.gameObject.SetActive(false);
                    if (vue.boutonAccepter != null) vue.boutonAccepter.gameObject.SetActive(false);
                    vue.RangerLesActions();
                }, false);
            }
        }

        private void PoserLeBlocDesInvitations(GameObject brique, string langue)
        {
            if (enteteInvitations == null) return;
            // The header shows when the queue holds any squad or lobby invitation. Squad rows
            // accept with ACCEPT and lobby rows with JOIN; both decline with DECLINE.
            bool visible = UI2FileDesDemandes.Compter(fileDesDemandes, UI2FileDesDemandes.Genre.InvitationEscouade)
                + UI2FileDesDemandes.Compter(fileDesDemandes, UI2FileDesDemandes.Genre.InvitationSalon) > 0;
            enteteInvitations.gameObject.SetActive(visible);
            if (!visible || brique == null) return;
            RectTransform parent = SousListe(enteteInvitations) ?? enteteInvitations;
            string ignorer = UI2Strings.Resolve("ui2_social_refuser", langue, "DECLINE");
            string accepter = UI2Strings.Resolve("ui2_party_accepter", langue, "ACCEPT");
            string rejoindre = UI2Strings.Resolve("ui2_social_invitation_rejoindre", langue, "JOIN");
            for (int i = 0; i < fileDesDemandes.Count; i++)
            {
                UI2FileDesDemandes.Entree entree = fileDesDemandes[i];
                bool escouade = entree.genre == UI2FileDesDemandes.Genre.InvitationEscouade;
                if (!escouade && entree.genre != UI2FileDesDemandes.Genre.InvitationSalon) continue;
                PlanifierUneLigneDeDemandes(() =>
                {
                    UI2AmiLigne vue = NaitreUneLigne(brique, parent, false);
                    if (vue == null) return;
                    vue.MontrerUneDemande(entree.handle, entree.displayName, false,
                        UI2FileDesDemandes.Phrase(entree, langue), entree.anonymise);
                    if (vue.boutonAccepter != null && vue.boutonAccepter.label != null)
                        vue.boutonAccepter.label.text = escouade ? accepter : rejoindre;
                    if (vue.boutonRefuser != null && vue.boutonRefuser.label != null)
                        vue.boutonRefuser.label.text = ignorer;
                    // Recorded so that MarquerLesDemandesVisibles can mark this entry seen.
                    demandesPeintes.Add(new KeyValuePair<RectTransform, UI2FileDesDemandes.Entree>(
                        (RectTransform)vue.transform, entree));
                    // Squad rows whose reply is in flight get unusable buttons. That state is part
                    // of the fingerprint, so a change in it rebuilds the rows.
                    bool utilisable = !escouade || !UI2Escouade.ReponseEnVol(entree.id);
                    if (vue.boutonAccepter != null) vue.boutonAccepter.SetUsable(utilisable);
                    if (vue.boutonRefuser != null) vue.boutonRefuser.SetUsable(utilisable);
                    if (vue.boutonAccepter != null)
                        BrancherLeGesteDeDemande(vue.boutonAccepter, () => RepondreALInvitation(entree, true));
                    if (vue.boutonRefuser != null)
                        BrancherLeGesteDeDemande(vue.boutonRefuser, () => RepondreALInvitation(entree, false));
                }, false);
            }
        }

        public void RepondreALInvitation(UI2FileDesDemandes.Entree entree, bool accepter)
        {
            // Dispatches on the entry's kind; kinds other than squad and lobby invitations are
            // ignored.
            if (entree.genre == UI2FileDesDemandes.Genre.InvitationEscouade)
            {
                RepondreALInvitationDEscouade(entree.id, accepter);
                return;
            }
            if (entree.genre == UI2FileDesDemandes.Genre.InvitationSalon)
            {
                if (accepter)
                {
                    RejoindreLeSalonInvite(entree);
                    return;
                }
                IgnorerLInvitationDeSalon(entree.id);
            }
        }

        private void RepondreALInvitationDEscouade(string id, bool accepter)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                AnnoncerLeRefus("backend_unreachable", "invitation-escouade");
                return;
            }
            string identifiant = id;
            System.Action<UI2VerdictSocial> reponse = verdict =>
            {
                // An expired or missing invitation is cleaned up like a success: the invitation
                // and its toast are removed, while the refusal reason is still announced.
                bool close = verdict.Reussi || verdict.Raison == "party_invitation_expired"
                             || verdict.Raison == "party_invitation_not_found";
                if (!verdict.Reussi)
                    AnnoncerLeRefus(UI2Escouade.RaisonDuRefus(verdict.Raison), "invitation-escouade");
                if (close)
                {
                    UI2Escouade.RetirerInvitation(identifiant);
                    RetirerLeToastDe(identifiant);
                }
                if (this != null && IsOpen) Poser();
            };
            UnityEngine.Debug.Log("[BBBUI2] UI2_ESCOUADE_GESTE geste=" + (accepter ? "accepter" : "ignorer")
                                  + " invitation=" + identifiant + " depuis=demandes");
            if (accepter)
            {
                client.AccepterInvitationEscouade(identifiant, reponse);
                return;
            }
            client.IgnorerInvitationEscouade(identifiant, reponse);
        }

        private static void RetirerLeToastDe(string invitationId)
        {
            // The invitation toast is removed only when it is showing this same invitation id.
            UI2ToastInvitation toast = UI2ToastInvitation.Courant;
            if (toast != null && string.Equals(toast.InvitationMontree, invitationId, StringComparison.Ordinal))
                UI2ToastInvitation.Retirer();
        }

        private void RejoindreLeSalonInvite(UI2FileDesDemandes.Entree entree)
        {
            string refus;
            // The removal and the closing happen only after the game accepts the join request; on
            // refusal the invitation stays listed.
            if (!UI2GameBridge.DemanderARejoindreParCode(entree.code, out refus))
            {
                AnnoncerLeRefus(refus, "invitation-salon");
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client != null) client.RetirerUneInvitation(entree.id, null);
            UI2Invitations.NoterLeRetrait(entree.id);
            RetirerLeToastDe(entree.id);
            Fermer();
        }

        private void IgnorerLInvitationDeSalon(string id)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // Removed both locally and on the backend, without waiting for the backend's reply,
            // then the screen repaints.
            if (client != null) client.RetirerUneInvitation(id, null);
            UI2Invitations.NoterLeRetrait(id);
            RetirerLeToastDe(id);
            Poser();
        }

        private void PoserLaCarteDeCode(string langue)
        {
            if (carteDeCode == null) return;
            // The code line shows only when the runtime lobby code is known; the join-by-code
            // button is usable either way.
            string code = UI2Stubs.CodeDeLobbyRuntime;
            bool connu = !string.IsNullOrEmpty(code);
            if (codeDuSalon != null)
            {
                codeDuSalon.gameObject.SetActive(connu);
                if (connu) codeDuSalon.text = UI2Strings.Format("ui2_social_code_du_salon", langue, "Your code: {0}", code);
            }
            if (boutonRejoindreParCode != null) boutonRejoindreParCode.SetUsable(true);
        }

        public void RejoindreParCode()
        {
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_ONGLET geste=rejoindre-par-code");
            // Closes the top menu first, then asks for the join screen; a missing screen is only
            // logged.
            Fermer();
            if (!UI2Menus.Open("UI2JoinScreen"))
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_REFUS geste=rejoindre-par-code raison=ecran-absent ecran=UI2JoinScreen");
        }

        private void PoserUnBlocDeDemandes(RectTransform section, IList<UI2Amis.Demande> demandes, bool sortantes,
            GameObject brique, string langue)
        {
            // Received requests are paged: only indexes from Debut up to Fin of the current page
            // are planned, after the navigation row when there are several pages. Sent requests
            // are all listed, with CANCEL instead of DECLINE and no accept wiring.
            if (section == null) return;
            bool visible = demandes != null && demandes.Count > 0;
            section.gameObject.SetActive(visible);
            if (!visible || brique == null) return;
            RectTransform parent = SousListe(section) ?? section;
            string phrase = UI2Strings.Resolve(sortantes ? "ui2_social_demande_envoyee_ligne" : "ui2_social_demande_recue_ligne",
                langue, sortantes ? "Request sent" : "Wants to be your friend");
            string libelleDuSecond = UI2Strings.Resolve(sortantes ? "ui2_social_annuler" : "ui2_social_refuser",
                langue, sortantes ? "CANCEL" : "DECLINE");
            int debut = 0;
            int fin = demandes.Count;
            if (!sortantes)
            {
                pageDesDemandesRecues = UI2PagesDeDemandes.Borner(pageDesDemandesRecues, demandes.Count);
                debut = UI2PagesDeDemandes.Debut(pageDesDemandesRecues, demandes.Count);
                fin = UI2PagesDeDemandes.Fin(pageDesDemandesRecues, demandes.Count);
                PoserLaNavigationDesDemandes(parent, brique, demandes.Count, langue);
            }
            for (int i = debut; i < fin; i++)
            {
                // demande is copied per iteration so the deferred presenter keeps its own request.
                UI2Amis.Demande demande = demandes[i];
                PlanifierUneLigneDeDemandes(() =>
                {
                    UI2AmiLigne vue = NaitreUneLigne(brique, parent, false);
                    if (vue == null) return;
                    // Only received rows are recorded for seen-marking, under a DemandeRecue entry
                    // that carries the request id.
                    if (!sortantes)
                        demandesPeintes.Add(new KeyValuePair<RectTransform, UI2FileDesDemandes.Entree>(
                            (RectTransform)vue.transform,
                            new UI2FileDesDemandes.Entree { genre = UI2FileDesDemandes.Genre.DemandeRecue, id = demande.requestId }));
                    vue.MontrerUneDemande(demande.handle, demande.displayName, sortantes, phrase, demande.anonymise);
                    if (vue.boutonRefuser != null && vue.boutonRefuser.label != null)
                        vue.boutonRefuser.label.text = libelleDuSecond;
                    CablerUneDemande(vue, demande, sortantes);
                }, false);
            }
        }

        public int PageDesDemandesRecues => pageDesDemandesRecues;

        // Les briques de l'onglet Demandes sont gardées en réserve et réemployées d'une pose à l'autre.
        private readonly UI2ReserveBriques reserveDemandes = new UI2ReserveBriques();
        private readonly UI2ReserveBriques reserveNavigationDemandes = new UI2ReserveBriques(1);
        private readonly Queue<System.Action> presentationDesDemandes = new Queue<System.Action>();
        private int derniereImageDeDemandes = -1;
        private readonly List<UI2Cascade> cascadesDesDemandes = new List<UI2Cascade>();

        /// <summary>
        /// Rebuilt by PoserLesDemandesSelonLaCadence on each Requests paint.
        /// </summary>
        [NonSerialized] private List<UI2FileDesDemandes.Entree> fileDesDemandes = new List<UI2FileDesDemandes.Entree>();

        // Le repos des sections repliables ; le domaine consulte la table à chaque composition.
        [NonSerialized] private readonly bool?[] plis = UI2AmisSections.PlisNeufs();

        /// <summary>Les entrées composées de la liste d'amis, dans l'ordre de la liste virtuelle.</summary>
        [NonSerialized] private List<UI2AmisSections.Entree> entreesAmis = new List<UI2AmisSections.Entree>();
        /// <summary>
        /// Language of the last friends composition; rows bound later by the virtual list use it.
        /// </summary>
        [NonSerialized] private string langueDeLaListe = string.Empty;

        /// <summary>Les clefs des rangées peintes du fil, dans l'ordre d'affichage.</summary>
        private readonly List<string> clefsDuFil = new List<string>();

        /// <summary>Les rangées du fil nées à la dernière pose.</summary>
        private readonly List<GameObject> rangeesNees = new List<GameObject>();
        /// <summary>La conversation dont les bulles sont peintes.</summary>
        [NonSerialized] private string roomDesBulles = string.Empty;
        [NonSerialized] private float poseDuFil = float.NaN;
        [NonSerialized] private string roomAffichee = string.Empty;
        /// <summary>
        /// Current tab key. It starts on Friends and may briefly hold any string until Poser
        /// normalises it.
        /// </summary>
        private string onglet = OngletAmis;
        /// <summary>
        /// Requests rows currently taken from the pools, in creation order.
        /// </summary>
        private readonly List<GameObject> lignes = new List<GameObject>();
        /// <summary>
        /// Thread rows in display order, aligned by index with clefsDuFil.
        /// </summary>
        private readonly List<GameObject> bulles = new List<GameObject>();
        private readonly List<GameObject> conversations = new List<GameObject>();
        /// <summary>
        /// One link registry per wired GameObject. An entry is emptied and removed when its object
        /// is destroyed or returned to a pool.
        /// </summary>
        private readonly Dictionary<GameObject, UI2RegistreDeLiens> liensDesBriques = new Dictionary<GameObject, UI2RegistreDeLiens>();
        private readonly List<KeyValuePair<RectTransform, UI2FileDesDemandes.Entree>> demandesPeintes =
            new List<KeyValuePair<RectTransform, UI2FileDesDemandes.Entree>>();
        private readonly List<UI2FileDesDemandes.Entree> demandesVisibles = new List<UI2FileDesDemandes.Entree>();
        private string echecDesAmis = string.Empty;
        private string echecDesConversations = string.Empty;
        /// <summary>
        /// Fixed controls and scrollbars; row stitching skips them so they are not treated as row
        /// actions.
        /// </summary>
        private readonly HashSet<Selectable> ancresDuGraphe = new HashSet<Selectable>();
        [NonSerialized] private readonly List<Selectable> railVivant = new List<Selectable>(4);

        private void PoserLaNavigationDesDemandes(RectTransform parent, GameObject brique, int total, string langue)
        {
            // Added only when the received requests span several pages. The page is captured at
            // planning time, so the row shows the page it was planned for; Accept moves back and
            // Refuse moves forward through guarded handlers.
            if (!UI2PagesDeDemandes.APlusieursPages(total)) return;
            int page = pageDesDemandesRecues;
            PlanifierUneLigneDeDemandes(() =>
            {
                UI2AmiLigne navigation = NaitreUneLigne(brique, parent, true);
                if (navigation == null) return;
                navigation.MontrerUneDemande(string.Empty, string.Empty, false, string.Empty, false);
                UI2PagesDeDemandes.Habiller(navigation.transform, navigation.pseudo,
                    navigation.boutonAccepter, navigation.boutonRefuser, page, total, langue);
                BrancherLeGesteDeDemande(navigation.boutonAccepter, () => ChangerDePageDeDemandes(-1));
                BrancherLeGesteDeDemande(navigation.boutonRefuser, () => ChangerDePageDeDemandes(1));
                navigation.RangerLesActions();
            }, true);
        }

        /// <summary>Le geste avant/arrière entre les pages de l'onglet Demandes. Repeint la même
        /// vue à la page bornée ; un geste hors borne est ignoré.</summary>
        public void ChangerDePageDeDemandes(int pas)
        {
            int total = UI2Amis.Entrantes.Count;
            // From page 0, pas -1 clamps back to 0 and returns with nothing done. From page 0 with
            // pas 1 and several pages, the page becomes 1 and is logged as "2/N".
            int page = UI2PagesDeDemandes.Borner(pageDesDemandesRecues + pas, total);
            if (page == pageDesDemandesRecues) return;
            pageDesDemandesRecues = page;
            UnityEngine.Debug.Log("[BBBUI2] UI2_DEMANDES_PAGE ecran=social page="
                                  + (page + 1) + "/" + UI2PagesDeDemandes.NombreDePages(total)
                                  + " demandes=" + total, this);
            Poser();
            // Le repaint détruit la navigation qui a porté le geste : poser le focus sur le
            // bouton équivalent de la nouvelle page.
            var poignee = GesteDeNavigationDesDemandes(pas);
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (poignee != null && es != null) es.SetSelectedGameObject(poignee.gameObject);
        }

        private UI2AmiLigne LigneDeNavigationDesDemandes()
        {
            // Found by its fixed object name among the active rows.
            for (int i = 0; i < lignes.Count; i++)
                if (lignes[i] != null && lignes[i].activeInHierarchy && lignes[i].name == "NavigationDesDemandes")
                    return lignes[i].GetComponent<UI2AmiLigne>();
            return null;
        }

        private UI2AmiLigne NaitreUneLigne(GameObject brique, Transform parent, bool navigation = false)
        {
            if (brique == null || parent == null) return null;
            return PrendreUneLigneDeDemandes(brique, parent, navigation);
        }

        private static IList<UI2Social.Ami> AmisServis()
        {
            // Converts the served list to UI2Social.Ami. Presence is marked both known and served,
            // and characterId is left empty.
            IList<UI2Amis.Ami> servis = UI2Amis.Liste;
            var amis = new List<UI2Social.Ami>(servis.Count);
            for (int i = 0; i < servis.Count; i++)
            {
                UI2Amis.Ami servi = servis[i];
                amis.Add(new UI2Social.Ami
                {
                    accountId = servi.solvedexId,
                    displayName = servi.displayName,
                    handle = servi.handle,
                    characterId = string.Empty,
                    enLigne = servi.presence.online,
                    presenceConnue = true,
                    presenceServie = true,
                    dmRoom = servi.dmRoom,
                    presence = servi.presence,
                    anonymise = servi.anonymise,
                });
            }
            return amis;
        }

        private static RectTransform SousListe(RectTransform entete)
        {
            if (entete == null) return null;
            // When a header has a child named "Liste", rows go there; callers fall back to the
            // header itself.
            Transform liste = entete.Find("Liste");
            if (liste == null) return null;
            return liste as RectTransform;
        }

        private void PoserLesGestesDInvitation(UI2AmiLigne vue, UI2Social.Ami ami)
        {
            if (vue == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            // The INVITE label is set on every call; the steps after it apply only in squad mode.
            if (vue.boutonInviter != null && vue.boutonInviter.label != null)
                vue.boutonInviter.label.text = UI2Strings.Resolve("ui2_social_inviter", langue, "INVITE");
            if (!InvitationDEscouade) return;
            // A screen opened from a free seat hides the join button. The invite button shows only
            // when join is not visible.
            if (OuvertParUnSiegeLibre && vue.boutonRejoindre != null)
                vue.boutonRejoindre.gameObject.SetActive(false);
            bool rejoindreVisible = vue.boutonRejoindre != null && vue.boutonRejoindre.gameObject.activeSelf;
            if (vue.boutonInviter != null)
            {
                vue.boutonInviter.gameObject.SetActive(!rejoindreVisible);
                // A squad status is tracked on the row; for sending, pending, sent or retry it
                // also replaces the INVITE label.
                string etat = UI2Escouade.EtatInvitationPour(ami.accountId);
                if (!string.IsNullOrEmpty(etat))
                {
                    string libelle = UI2Escouade.LibelleDuStatut(etat, langue);
                    vue.PoserLeSuiviDInvitation(libelle);
                    if (vue.boutonInviter.label != null
                        && (etat == "sending" || etat == "pending" || etat == "sent" || etat == "retry"))
                        vue.boutonInviter.label.text = libelle;
                }
            }
            if (vue.clair) vue.RangerLesActions();
        }

        private void CablerLaLigne(UI2AmiLigne vue, UI2Social.Ami ami)
        {
            if (vue == null) return;
            // The friend is retained before the invitation gestures are painted, since those
            // gestures read it.
            vue.RetenirLAmi(ami);
            PoserLesGestesDInvitation(vue, ami);
            CablerUneFoisLaLigne(vue);
        }

        /// <summary>Les gestes d'une ligne lisent l'ami qu'elle retient au moment du clic :
        /// une ligne recyclée ne se recâble pas.</summary>
        private void CablerUneFoisLaLigne(UI2AmiLigne vue)
        {
            if (vue == null || vue.cablee) return;
            vue.cablee = true;
            if (vue.boutonRejoindre != null)
            {
                Brancher(vue.boutonRejoindre, () => { if (vue.ARetenuSonAmi) RejoindreLeSalonDe(vue.AmiAffiche); });
                LierRefus(vue.boutonRejoindre, () => { if (vue.ARetenuSonAmi) RejoindreLeSalonDe(vue.AmiAffiche); });
            }
            if (vue.boutonInviter != null)
            {
                Brancher(vue.boutonInviter, () => { if (vue.ARetenuSonAmi) Inviter(vue.AmiAffiche); });
                LierRefus(vue.boutonInviter, () => { if (vue.ARetenuSonAmi) Inviter(vue.AmiAffiche); });
            }
            if (vue.boutonMessage != null)
                Brancher(vue.boutonMessage, () => { if (vue.ARetenuSonAmi) Messager(vue.AmiAffiche); });
            if (vue.boutonRetirer != null)
                Brancher(vue.boutonRetirer, () => { if (vue.ARetenuSonAmi) Retirer(vue.AmiAffiche); });
            if (vue.boutonMenu != null)
                Brancher(vue.boutonMenu, () => OuvrirLeMenuDeLigne(vue));
            // This handler acts only on rows that retain no friend, which is what
            // LierUneLigneDuPool binds for blocked players.
            if (vue.boutonRefuser != null)
                Brancher(vue.boutonRefuser, () =>
                {
                    if (!vue.ARetenuSonAmi && !string.IsNullOrEmpty(vue.cibleDuGeste)) Debloquer(vue.cibleDuGeste);
                });
            if (vue.appuiLong != null)
            {
                System.Action action = () => OuvrirLeMenuDeLigne(vue);
                LiensDe(vue.gameObject).Ajouter("appui", () => vue.appuiLong.SurAppuiLong += action, () =>
                {
                    if (vue != null) vue.appuiLong.SurAppuiLong -= action;
                });
            }
            if (vue.boutonLigne != null)
                Brancher(vue.boutonLigne, () =>
                {
                    // A long press can consume the click, so a long press that opened the menu
                    // does not also open the profile.
                    if (vue.appuiLong != null && vue.appuiLong.ConsommerLeClic()) return;
                    if (vue.ARetenuSonAmi) Inspecter(vue.AmiAffiche);
                });
        }

        public string EchecDesAmis => echecDesAmis;

        public string EchecDesConversations => echecDesConversations;

        private static string PhraseDeListeVide(string echec, string capacite, string etatProduit)
        {
            // Priority: a capability-specific phrase first, then the failure reason's text, then
            // the supplied empty phrase.
            string parCapacite = UI2EtatVisible.PhraseDeListeVideParCapacite(capacite);
            if (!string.IsNullOrEmpty(parCapacite)) return parCapacite;
            if (!string.IsNullOrEmpty(echec)) return UI2Capabilities.ReasonText(echec);
            return etatProduit;
        }

        private void CablerUneDemande(UI2AmiLigne vue, UI2Amis.Demande demande, bool sortante)
        {
            if (vue == null) return;
            UI2Amis.Demande capture = demande;
            // Incoming requests wire accept and refuse; outgoing ones wire only the second button,
            // which answers false.
            if (!sortante && vue.boutonAccepter != null)
                BrancherLeGesteDeDemande(vue.boutonAccepter, () => RepondreALaDemande(capture, true));
            if (vue.boutonRefuser != null)
                BrancherLeGesteDeDemande(vue.boutonRefuser, () => RepondreALaDemande(capture, false));
        }

        private void PoserLesConversations(string langue)
        {
            // Rebuilt from scratch each time: rows are destroyed and instantiated again, and each
            // one opens its room with the peer's id.
            ViderLesConversations();
            IList<UI2MessagesPrives.Conversation> liste = UI2MessagesPrives.Liste;
            bool vide = liste.Count == 0;
            if (etatVideConversations != null)
            {
                etatVideConversations.gameObject.SetActive(vide);
                etatVideConversations.text = PhraseDeListeVide(echecDesConversations, "dm",
                    UI2Strings.Resolve("ui2_social_conversations_vide", langue, "No conversation. Pick a friend to write to."));
            }
            if (vide || listeConversations == null) return;
            GameObject brique = UI2Bricks.Load("LigneAmi");
            if (brique == null) return;
            for (int i = 0; i < liste.Count; i++)
            {
                GameObject objet = Instantiate(brique, listeConversations, false);
                objet.name = brique.name;
                conversations.Add(objet);
                PreparerBriqueNee(objet);
                UI2AmiLigne vue = objet.GetComponent<UI2AmiLigne>();
                if (vue == null) continue;
                UI2MessagesPrives.Conversation conversation = liste[i];
                vue.MontrerUneConversation(conversation.handle, conversation.displayName, conversation.apercu,
                    conversation.nonLu, conversation.dernierMessage, conversation.anonymise);
                if (vue.boutonLigne != null)
                {
                    string cible = conversation.room;
                    string pair = conversation.solvedexId;
                    Brancher(vue.boutonLigne, () => OuvrirLaConversation(cible, pair));
                }
            }
            RealignerLesEnfantsNes();
        }

        private void PoserLeChat(string langue)
        {
            // With salon false, the header shows the peer from CorrespondantDuFil and its
            // presence, or "Offline" when it has no served presence and is not online.
            bool salon = false;
            UI2Social.Ami? interlocuteur = !salon ? CorrespondantDuFil() : null;
            if (interlocuteurNom != null)
                interlocuteurNom.text = salon
                    ? UI2Strings.Resolve("ui2_chat_salon_ouvrir", langue, "LOBBY")
                    : interlocuteur.HasValue
                        ? UI2Handle.Riche(interlocuteur.Value.handle, interlocuteur.Value.displayName,
                            UI2Clair.EncreDouce, interlocuteur.Value.anonymise)
                        : string.Empty;
            if (interlocuteurStatut != null)
            {
                interlocuteurStatut.text = salon || !interlocuteur.HasValue
                    ? string.Empty
                    : interlocuteur.Value.presenceServie
                        ? UI2Presence.PhraseDeLaPresence(interlocuteur.Value.presence, langue)
                        : interlocuteur.Value.enLigne
                            ? UI2Strings.Resolve("ui2_social_en_ligne", langue, "ONLINE")
                            : UI2Strings.Resolve("ui2_social_statut_hors_ligne", langue, "Offline");
                interlocuteurStatut.color = UI2Clair.EncreDouce;
            }
            if (interlocuteurPastille != null)
                interlocuteurPastille.gameObject.SetActive(!salon && interlocuteur.HasValue && interlocuteur.Value.enLigne);
            GameObject racine = RacineDeLAvatar();
            if (racine != null && racine.activeSelf == salon) racine.SetActive(!salon);
            if (!salon)
                UI2AmiLigne.PoserLAvatar(interlocuteurAvatar, interlocuteurCamee,
                    interlocuteur.HasValue ? interlocuteur.Value.characterId : string.Empty);
            IList<UI2Social.Message> source = SourceDuFil(salon);
            bool vide = source.Count == 0;
            // While an open room has not answered yet, the empty text stays hidden, so a thread
            // still loading does not read as empty.
            bool enAttente = !salon && !string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte)
                             && !UI2MessagesPrives.FilARepondu;
            if (etatVideChat != null)
            {
                etatVideChat.gameObject.SetActive(vide && !enAttente);
                etatVideChat.text = salon
                    ? UI2Strings.Resolve("ui2_chat_salon_vide", langue, "No messages in this lobby yet.")
                    : string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte)
                        ? UI2Strings.Resolve("ui2_social_chat_vide", langue, "No conversation.")
                        : UI2Strings.Resolve("ui2_dm_fil_vide", langue, "No message yet — say hello.");
            }
            if (filDeConversation == null) return;
            string room = UI2MessagesPrives.ConversationOuverte;
            ScrollRect defilement = filDeConversation.GetComponentInParent<ScrollRect>(true);
            // A different room, or no painted rows, counts as a new thread; its old rows are
            // cleared before reconciling.
            bool nouveauFil = !string.Equals(roomDesBulles, room, StringComparison.Ordinal) || clefsDuFil.Count == 0;
            // The view follows the bottom for a new thread, or when UI2FilColle reports that it
            // should, given the last stuck position.
            bool suivre = nouveauFil || UI2FilColle.DoitSuivre(defilement, poseDuFil, UI2Metrics.Current.chatLobbySeuilBas);
            RangeesDuFilNees = 0;
            RangeesDuFilReemployees = 0;
            rangeesNees.Clear();
            if (vide)
            {
                ViderLesBulles();
                roomDesBulles = room;
                return;
            }
            if (nouveauFil) ViderLesBulles();
            bool signalable = !salon && !string.IsNullOrEmpty(room);
            List<UI2FilDeChat.Rangee> rangees = UI2FilDeChat.Composer(source,
                UI2MessagesPrives.HistoriqueBorne && !string.IsNullOrEmpty(room));
            ReconcilierLeFil(rangees, source, langue, signalable);
            roomDesBulles = room;
            if (rangeesNees.Count > 0) RealignerLesEnfantsNes();
            UI2Layout.Rebatir(filDeConversation);
            if (defilement != null && suivre) poseDuFil = UI2FilColle.CollerAuBas(defilement);
            if (rangeesNees.Count > 0) JouerLEntreeDesRangeesNees(nouveauFil);
        }

        /// <summary>Réconcilie les rangées du fil avec celles déjà peintes : une rangée connue
        /// par sa clef est réemployée, les autres naissent, les restantes sont détruites.</summary>
        private void ReconcilierLeFil(List<UI2FilDeChat.Rangee> rangees, IList<UI2Social.Message> fil,
            string langue, bool signalable)
        {
            // When old rows share a key, the first one is kept.
            var existantes = new Dictionary<string, GameObject>(clefsDuFil.Count, StringComparer.Ordinal);
            for (int i = 0; i < clefsDuFil.Count && i < bulles.Count; i++)
            {
                if (bulles[i] != null && !existantes.ContainsKey(clefsDuFil[i]))
                    existantes[clefsDuFil[i]] = bulles[i];
            }
            GameObject briqueBulle = null;
            var ordre = new List<GameObject>(rangees.Count);
            var clefs = new List<string>(rangees.Count);
            // Day labels are computed against the local clock.
            DateTime maintenant = DateTime.Now;
            for (int i = 0; i < rangees.Count; i++)
            {
                UI2FilDeChat.Rangee rangee = rangees[i];
                GameObject objet;
                if (existantes.TryGetValue(rangee.clef, out objet) && objet != null)
                {
                    existantes.Remove(rangee.clef);
                    RangeesDuFilReemployees++;
                }
                else if (rangee.genre == UI2FilDeChat.Genre.Message)
                {
                    if (briqueBulle == null) briqueBulle = UI2Bricks.Load("BulleChat");
                    if (briqueBulle == null) continue;
                    objet = Instantiate(briqueBulle, filDeConversation, false);
                    objet.name = briqueBulle.name;
                    PreparerBriqueNee(objet);
                    UI2BulleChat bulle = objet.GetComponent<UI2BulleChat>();
                    if (bulle != null && rangee.index >= 0 && rangee.index < fil.Count)
                        bulle.Montrer(fil[rangee.index], signalable, Signaler, langue);
                    rangeesNees.Add(objet);
                    RangeesDuFilNees++;
                }
                else
                {
                    if (gabaritSeparateur == null) continue;
                    objet = Instantiate(gabaritSeparateur.gameObject, filDeConversation, false);
                    objet.name = rangee.genre == UI2FilDeChat.Genre.Marque ? "MarqueDHistorique" : "SeparateurDeJour";
                    PreparerBriqueNee(objet);
                    objet.SetActive(true);
                    rangeesNees.Add(objet);
                    RangeesDuFilNees++;
                }
                if (rangee.genre != UI2FilDeChat.Genre.Message)
                {
                    UI2SeparateurDeFil separateur = objet.GetComponent<UI2SeparateurDeFil>();
                    if (separateur != null)
                        separateur.Montrer(rangee.genre == UI2FilDeChat.Genre.Marque
                            ? UI2Strings.Resolve("ui2_dm_historique_borne", langue, "Older messages aren't available.")
                            : UI2FilDeChat.LibelleDuJour(rangee.jour, maintenant, langue));
                }
                // Each placed row is moved to the sibling index equal to its place in the order.
                // Rows whose brick or template is missing are skipped and take no place.
                objet.transform.SetSiblingIndex(ordre.Count);
                ordre.Add(objet);
                clefs.Add(rangee.clef);
            }
            foreach (KeyValuePair<string, GameObject> restante in existantes) DetruireBrique(restante.Value);
            bulles.Clear();
            bulles.AddRange(ordre);
            clefsDuFil.Clear();
            clefsDuFil.AddRange(clefs);
            // The separator template is moved back to the end after the rows.
            if (gabaritSeparateur != null) gabaritSeparateur.transform.SetAsLastSibling();
        }

        /// <summary>Les rangées nées entrent en fondu et en montée ; depuis le bas, seules les
        /// huit dernières jouent, en cascade.</summary>
        private void JouerLEntreeDesRangeesNees(bool depuisLeBas = false)
        {
            float duree = UI2Motion.DureeClaire(depuisLeBas ? 0.22f : 0.16f);
            if (UI2Motion.PoserSansAnimer(duree)) return;
            float deplacement = UI2Motion.DeplacementClair(12f);
            int total = rangeesNees.Count;
            // For a new thread of 20 rows, indexes 19 down to 12 animate, delayed in cascade by i,
            // so the newest row starts first and the 12 older ones are left as placed. Otherwise
            // every new row animates with no delay.
            int jouees = depuisLeBas ? Mathf.Min(total, 8) : total;
            for (int i = 0; i < jouees; i++)
            {
                int index = depuisLeBas ? total - 1 - i : i;
                GameObject objet = rangeesNees[index];
                RectTransform cadre = objet != null ? objet.transform as RectTransform : null;
                if (cadre == null) continue;
                CanvasGroup groupe = objet.GetComponent<CanvasGroup>();
                // A CanvasGroup is added when missing so that the fade has an alpha to drive.
                if (groupe == null) groupe = objet.AddComponent<CanvasGroup>();
                Vector2 position = cadre.anchoredPosition;
                float retard = depuisLeBas ? UI2Motion.RetardDeCascade(i) : 0f;
                groupe.alpha = 0f;
                Sequence sequence = UI2Motion.Sequence(objet);
                sequence.Insert(retard, groupe.DOFade(1f, duree).SetEase(Ease.OutQuart));
                if (deplacement != 0f)
                {
                    cadre.anchoredPosition = position + new Vector2(0f, -deplacement);
                    sequence.Insert(retard, cadre.DOAnchorPos(position, duree, false).SetEase(Ease.OutQuart));
                }
            }
        }

        public void OuvrirLesMessagesRapides()
        {
            if (menuRapide == null || boutonRapide == null) return;
            // Refuses with the reason when writing is not allowed; otherwise the menu opens
            // anchored on the quick button.
            if (!UI2MessagesPrives.PeutEcrire)
            {
                MontrerLaRaison(UI2MessagesPrives.RaisonDuGeste, "messages-rapides");
                return;
            }
            menuRapide.Ouvrir((RectTransform)boutonRapide.transform);
        }

        public void EnvoyerUnMessageRapide(int rang)
        {
            // The menu closes first. The phrase for the index in the current language then goes
            // through the same send check as typed text.
            if (menuRapide != null) menuRapide.Fermer(true);
            string phrase = UI2MessagesRapides.Phrase(rang, UI2Strings.CurrentLanguageCode());
            string refus = UI2Social.JugerLEnvoi(phrase);
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, "message-rapide");
                return;
            }
            EnvoyerEnPrive(phrase);
        }

        private GameObject RacineDeLAvatar()
        {
            // Walks up from the avatar image, or the cameo, to the first ancestor named "Avatar",
            // self included, and caches it. When none is found it returns null and searches again
            // next time.
            if (racineDeLAvatar != null) return racineDeLAvatar;
            Transform courant = interlocuteurAvatar != null ? interlocuteurAvatar.transform
                : interlocuteurCamee != null ? interlocuteurCamee.transform : null;
            for (; courant != null; courant = courant.parent)
            {
                if (string.Equals(courant.name, "Avatar", StringComparison.Ordinal))
                {
                    racineDeLAvatar = courant.gameObject;
                    return racineDeLAvatar;
                }
            }
            return null;
        }

        private static IList<UI2Social.Message> SourceDuFil(bool salon)
        {
            // With a room open, the served thread is used even when it is empty. With no room, the
            // served thread is used if it has messages, otherwise UI2Social.Conversation.
            if (!salon)
            {
                IList<UI2ChatSalon.Message> fil = UI2MessagesPrives.Fil;
                if (!string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte)) return Traduire(fil);
                if (fil.Count <= 0) return UI2Social.Conversation;
                return Traduire(fil);
            }
            return Traduire(UI2ChatSalon.Messages);
        }

        private static IList<UI2Social.Message> Traduire(IList<UI2ChatSalon.Message> servis)
        {
            // authorId maps to fromAccountId; the other fields are copied by name.
            var messages = new List<UI2Social.Message>(servis.Count);
            for (int i = 0; i < servis.Count; i++)
                messages.Add(new UI2Social.Message
                {
                    messageId = servis[i].messageId,
                    fromAccountId = servis[i].authorId,
                    body = servis[i].body,
                    sentAt = servis[i].sentAt,
                });
            return messages;
        }

        private void AppliquerLesCapacites()
        {
            // The add button shows with the social_friends capability and is usable when
            // UI2Social.JugerLesAmis gives no refusal. The send, quick and input controls show
            // only with an open thread and are usable only when writing is allowed.
            bool amisDisponibles = UI2Capabilities.IsAvailable("social_friends");
            bool amisPermis = string.IsNullOrEmpty(UI2Social.JugerLesAmis());
            if (boutonAjouterParPseudo != null)
            {
                MontrerOuCacher(boutonAjouterParPseudo.gameObject, amisDisponibles);
                boutonAjouterParPseudo.SetUsable(amisPermis);
            }
            if (champHandle != null) champHandle.interactable = amisDisponibles && amisPermis;
            if (champHandle != null)
            {
                UI2ChampTexte.Poser(champHandle, "ui2_clavier_titre_ami", "ADD A FRIEND", "ui2_social_saisie_pseudo", 69,
                    UI2ClavierManette.JugerUnHandle);
                champHandle.interactable = true;
            }
            bool filOuvert = UI2MessagesPrives.Ouvert && !string.IsNullOrEmpty(UI2MessagesPrives.ConversationOuverte);
            bool peutEcrire = UI2MessagesPrives.PeutEcrire;
            if (boutonEnvoyer != null)
            {
                MontrerOuCacher(boutonEnvoyer.gameObject, filOuvert);
                boutonEnvoyer.SetUsable(filOuvert && peutEcrire);
            }
            if (boutonRapide != null)
            {
                MontrerOuCacher(boutonRapide.gameObject, filOuvert);
                boutonRapide.SetUsable(filOuvert && peutEcrire);
            }
            // The quick menu closes when the thread has closed or writing has become forbidden.
            if (menuRapide != null && menuRapide.EstOuvert && !(filOuvert && peutEcrire)) menuRapide.Fermer(false);
            if (champDeSaisie != null)
            {
                UI2ChampTexte.Poser(champDeSaisie, "ui2_clavier_titre_message", "WRITE A MESSAGE", "ui2_social_saisie", 280, null);
                MontrerOuCacher(champDeSaisie.gameObject, filOuvert);
                champDeSaisie.interactable = filOuvert && peutEcrire;
            }
            // A thread that is open but not writable shows its reason in the block.
            if (filOuvert && !peutEcrire) MontrerLaRaison(UI2MessagesPrives.RaisonDuGeste, "composer-prive");
            List<UI2AmiLigne> jugeables = LignesJugeables();
            for (int i = 0; i < jugeables.Count; i++)
            {
                UI2AmiLigne vue = jugeables[i];
                if (vue == null || vue.boutonInviter == null || !vue.ARetenuSonAmi) continue;
                // Each row's invite button is judged by the squad rules or by the lobby rules,
                // depending on InvitationDEscouade.
                vue.boutonInviter.SetUsable(string.IsNullOrEmpty(InvitationDEscouade
                    ? UI2EscouadeActions.RefusAffiche(vue.AmiAffiche)
                    : UI2Social.JugerLInvitation(vue.AmiAffiche)));
            }
        }

        public int RangeesCousues { get; private set; }

        private void RecablerLaNavigation()
        {
            // Default overload; it logs the number of stitched rows.
            RecablerLaNavigation(true);
        }

        /// <summary>Recoud le graphe de navigation de la vue courante et du rail.</summary>
        private void RecablerLaNavigation(bool journaliser)
        {
            // Fixed controls and scrollbars are registered as anchors first, so row stitching
            // ignores them. Every view's left edge then leads to the current rail button, and the
            // rail itself is stitched last.
            ancresDuGraphe.Clear();
            Selectable ajouter = UI2GrapheDeListe.EntreeDe(boutonAjouterParPseudo);
            Selectable envoyer = UI2GrapheDeListe.EntreeDe(boutonEnvoyer);
            Selectable rapide = UI2GrapheDeListe.EntreeDe(boutonRapide);
            Selectable retour = UI2GrapheDeListe.EntreeDe(boutonRetour);
            Selectable fermer = UI2GrapheDeListe.EntreeDe(promptFermer);
            Selectable bascule = UI2GrapheDeListe.EntreeDe(basculeAjoutAmi);
            Ancre(ajouter);
            Ancre(envoyer);
            Ancre(rapide);
            Ancre(retour);
            Ancre(fermer);
            Ancre(bascule);
            Ancre(UI2GrapheDeListe.EntreeDe(boutonCopierMonId));
            Ancre(champHandle);
            Ancre(champDeSaisie);
            Ancre(rechercheAmis);
            Ancre(UI2GrapheDeListe.EntreeDe(ongletAmis));
            Ancre(UI2GrapheDeListe.EntreeDe(ongletChat));
            Ancre(UI2GrapheDeListe.EntreeDe(ongletDemandes));
            Ancre(UI2GrapheDeListe.EntreeDe(ongletAjouter));
            if (contenuSocial != null)
            {
                Scrollbar[] barres = contenuSocial.GetComponentsInChildren<Scrollbar>(true);
                for (int i = 0; i < barres.Length; i++) Ancre(barres[i]);
            }
            int rang = RangDeLaDestination(onglet);
            RangeesCousues = 0;
            Selectable rail = EntreeDuRail(rang);
            if (rang == 0 && vueAmis != null && vueAmis.activeInHierarchy)
            {
                // Each ?? picks the first present control: without a search field the toggle sits
                // above the list, and without both, the close prompt does.
                Selectable amont = rechercheAmis ?? bascule ?? fermer;
                Selectable aval = bascule ?? fermer;
                RangeesCousues = CoudreLaListeVirtuelle(amont, aval, rail);
                UI2GrapheDeListe.RelierVersLeBas(aval, fermer);
                UI2GrapheDeListe.RelierVersLaGauche(rechercheAmis, rail);
                UI2GrapheDeListe.RelierVersLaGauche(bascule, rail);
            }
            if (rang == 2 && vueDemandes != null && vueDemandes.activeInHierarchy)
            {
                // Requests rows, like conversation rows below, are stitched with the close prompt
                // both above and below them.
                List<List<Selectable>> rangees = UI2GrapheDeListe.RangeesParBrique<UI2AmiLigne>(vueDemandes.transform, ancresDuGraphe);
                RangeesCousues = UI2GrapheDeListe.CoudreLesLignes(rangees, fermer, fermer, rail);
            }
            if (rang == 3 && vueAjout != null && vueAjout.activeInHierarchy)
            {
                // On the Add tab the input and the add button point at each other. Below both is
                // the copy button when its card is shown, otherwise the close prompt.
                UI2GrapheDeListe.RelierVersLaDroite(champHandle, ajouter);
                UI2GrapheDeListe.RelierVersLaGauche(ajouter, champHandle);
                UI2GrapheDeListe.RelierVersLaGauche(champHandle, rail);
                Selectable copier = carteMonId != null && carteMonId.activeInHierarchy
                    ? UI2GrapheDeListe.EntreeDe(boutonCopierMonId) : null;
                Selectable dessous = copier ?? fermer;
                UI2GrapheDeListe.RelierVersLeBas(champHandle, dessous);
                UI2GrapheDeListe.RelierVersLeBas(ajouter, dessous);
                if (copier != null)
                {
                    UI2GrapheDeListe.RelierVersLeHaut(copier, champHandle);
                    UI2GrapheDeListe.RelierVersLeBas(copier, fermer);
                    UI2GrapheDeListe.RelierVersLaGauche(copier, rail);
                }
            }
            if (colonneConversations != null && colonneConversations.gameObject.activeInHierarchy)
            {
                List<List<Selectable>> rangees = UI2GrapheDeListe.RangeesParBrique<UI2AmiLigne>(colonneConversations, ancresDuGraphe);
                RangeesCousues = UI2GrapheDeListe.CoudreLesLignes(rangees, fermer, fermer, rail);
            }
            if (zoneDuFil != null && zoneDuFil.gameObject.activeInHierarchy)
            {
                // Controls that are not placed on screen are replaced by null, so links skip them.
                Selectable retourPlace = UI2GrapheDeListe.APlaceALEcran(retour) ? retour : null;
                Selectable haut = retourPlace ?? fermer;
                Selectable rapidePlace = UI2GrapheDeListe.APlaceALEcran(rapide) ? rapide : null;
                Selectable saisie = champDeSaisie != null && champDeSaisie.gameObject.activeInHierarchy ? champDeSaisie : null;
                Selectable envoyerPlace = UI2GrapheDeListe.APlaceALEcran(envoyer) ? envoyer : null;
                Selectable bas = saisie ?? rapidePlace ?? envoyerPlace ?? fermer;
                List<List<Selectable>> rangees = UI2GrapheDeListe.RangeesParBrique<UI2BulleChat>(zoneDuFil, ancresDuGraphe);
                int cousues = UI2GrapheDeListe.CoudreLesLignes(rangees, haut, bas, rail);
                RangeesCousues += cousues;
                // The first action of the last row, or haut when no row was stitched; the controls
                // in the input row point up to it.
                Selectable derniere = cousues > 0 ? rangees[rangees.Count - 1][0] : haut;
                UI2GrapheDeListe.Ecrire(rapidePlace, rail, saisie ?? envoyerPlace, derniere, fermer);
                UI2GrapheDeListe.Ecrire(saisie, rapidePlace ?? rail, envoyerPlace, derniere, fermer);
                UI2GrapheDeListe.Ecrire(envoyerPlace, saisie ?? rapidePlace ?? rail, null, derniere, fermer);
                UI2GrapheDeListe.RelierVersLeBas(haut, cousues > 0 ? rangees[0][0] : bas);
                UI2GrapheDeListe.RelierVersLaGauche(retourPlace, rail);
            }
            CoudreLeRail(rang, !journaliser);
            if (journaliser)
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_GRAPHE onglet=" + onglet + " rangees=" + RangeesCousues);
        }

        private Selectable EntreeDuRail(int rang)
        {
            UI2ButtonStyle pied;
            switch (rang)
            {
                case 0: pied = ongletAmis; break;
                case 1: pied = ongletChat; break;
                case 2: pied = ongletDemandes; break;
                case 3: pied = ongletAjouter; break;
                default: pied = null; break;
            }
            // Null for a rank outside 0 to 3, or for a rail button that is not placed on screen.
            Selectable entree = UI2GrapheDeListe.EntreeDe(pied);
            if (!UI2GrapheDeListe.APlaceALEcran(entree)) return null;
            return entree;
        }

        private void CoudreLeRail(int rang, bool reprendreLaCible)
        {
            // Placed rail buttons are linked into a vertical loop: with all four present, up from
            // Friends goes to Add and down from Add goes to Friends. Right from any of them goes
            // to one content entry.
            railVivant.Clear();
            for (int i = 0; i < DestinationsDuRail.Length; i++)
            {
                Selectable entree = EntreeDuRail(i);
                if (entree != null) railVivant.Add(entree);
            }
            if (railVivant.Count == 0) return;
            Selectable contenu = EntreeDuContenuPourLeRail(rang, reprendreLaCible);
            for (int i = 0; i < railVivant.Count; i++)
            {
                Selectable dessus = railVivant[(i - 1 + railVivant.Count) % railVivant.Count];
                Selectable dessous = railVivant[(i + 1) % railVivant.Count];
                UI2GrapheDeListe.Ecrire(railVivant[i], null, contenu, dessus, dessous);
            }
            UI2RegionDeFocus region = railSocial != null ? railSocial.GetComponent<UI2RegionDeFocus>() : null;
            Selectable courant = EntreeDuRail(rang);
            // The focus region's first selection becomes the current tab's button.
            if (region != null && courant != null) region.premiereSelection = courant;
        }

        private GameObject VueDuRang(int rang)
        {
            switch (rang)
            {
                case 0: return vueAmis;
                case 1: return vueChat;
                case 2: return vueDemandes;
                default: return vueAjout;
            }
        }

        private Selectable EntreeDuContenuPourLeRail(int rang, bool reprendre)
        {
            // With reprendre set, which is the case for the non-logging calls, the right-hand
            // target already on the first rail button is kept if it is still interactable, placed
            // on screen and inside the current view.
            if (reprendre)
            {
                Selectable ancienne = railVivant.Count > 0 ? railVivant[0].navigation.selectOnRight : null;
                GameObject vue = VueDuRang(rang);
                if (ancienne != null && vue != null && ancienne.IsInteractable()
                    && UI2GrapheDeListe.APlaceALEcran(ancienne) && ancienne.transform.IsChildOf(vue.transform))
                    return ancienne;
            }
            return PremiereEntreeDuContenu();
        }

        public void PoserLeFocusDansLeContenu()
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            // Does nothing when another menu is above this screen.
            if (es == null || !EstAuSommetDeLaPile) return;
            Selectable entree = PremiereEntreeDuContenu();
            if (entree != null) es.SetSelectedGameObject(entree.gameObject);
        }

        private Selectable PremiereEntreeDuContenu()
        {
            // First tries the first interactable selectable of any active row in the current view.
            // Otherwise a list per tab is used; for Chat, the input comes first when
            // UI2Peripherique.ManetteActive is false and the quick button first when it is true.
            int rang = RangDeLaDestination(onglet);
            GameObject vue = VueDuRang(rang);
            if (vue != null && vue.activeInHierarchy)
            {
                foreach (UI2AmiLigne ligne in vue.GetComponentsInChildren<UI2AmiLigne>(false))
                {
                    Selectable entree = PremiereEntreeVivante(ligne.GetComponentsInChildren<Selectable>(false));
                    if (entree != null) return entree;
                }
            }
            Selectable[] candidates;
            switch (rang)
            {
                case 0:
                    candidates = new Selectable[] { rechercheAmis, UI2GrapheDeListe.EntreeDe(basculeAjoutAmi) };
                    break;
                case 1:
                    candidates = !UI2Peripherique.ManetteActive
                        ? new Selectable[] { champDeSaisie, UI2GrapheDeListe.EntreeDe(boutonRapide), UI2GrapheDeListe.EntreeDe(boutonRetour) }
                        : new Selectable[] { UI2GrapheDeListe.EntreeDe(boutonRapide), champDeSaisie, UI2GrapheDeListe.EntreeDe(boutonRetour) };
                    break;
                case 2:
                    candidates = new Selectable[] { UI2GrapheDeListe.EntreeDe(boutonRejoindreParCode) };
                    break;
                case 3:
                    candidates = new Selectable[] { champHandle, UI2GrapheDeListe.EntreeDe(boutonAjouterParPseudo) };
                    break;
                default:
                    candidates = new Selectable[0];
                    break;
            }
            // The close prompt is the last resort and is returned without checks.
            return PremiereEntreeVivante(candidates) ?? UI2GrapheDeListe.EntreeDe(promptFermer);
        }

        /// <summary>Coud les lignes liées de la liste virtuelle entre l'amont et l'aval ; rend le
        /// nombre de rangées cousues.</summary>
        private int CoudreLaListeVirtuelle(Selectable amont, Selectable aval, Selectable bordGauche)
        {
            // Within a row, left goes to the previous action (or to the rail at the first column)
            // and right to the next one. Up and down go to the same column of the neighbouring
            // row, clamped to its width, so column 2 into a row of two actions lands on column 1.
            var rangees = new List<List<Selectable>>();
            bool premiereLiee = true;
            bool derniereLiee = true;
            if (listeVirtuelle != null)
            {
                List<GameObject> liees = listeVirtuelle.ObjetsLiesDansLOrdre();
                for (int i = 0; i < liees.Count; i++)
                {
                    List<Selectable> actions = UI2GrapheDeListe.ActionsDe(liees[i].transform);
                    for (int j = actions.Count - 1; j >= 0; j--)
                        if (ancresDuGraphe.Contains(actions[j])) actions.RemoveAt(j);
                    if (actions.Count > 0) rangees.Add(actions);
                }
                // At the edge of the bound window, up and down leave to amont or aval only when
                // the window reaches the list's first or last item; otherwise they point at the
                // control itself.
                premiereLiee = listeVirtuelle.PremierLie <= 0;
                derniereLiee = listeVirtuelle.DernierLie >= listeVirtuelle.Nombre - 1;
            }
            // With no rows, amont and aval are linked to each other.
            if (rangees.Count == 0)
            {
                UI2GrapheDeListe.RelierVersLeBas(amont, aval);
                UI2GrapheDeListe.RelierVersLeHaut(aval, amont);
                return 0;
            }
            for (int i = 0; i < rangees.Count; i++)
            {
                List<Selectable> rangee = rangees[i];
                List<Selectable> precedente = i > 0 ? rangees[i - 1] : null;
                List<Selectable> suivante = i + 1 < rangees.Count ? rangees[i + 1] : null;
                for (int j = 0; j < rangee.Count; j++)
                {
                    Selectable gauche = j > 0 ? rangee[j - 1] : bordGauche;
                    Selectable droite = j + 1 < rangee.Count ? rangee[j + 1] : null;
                    Selectable haut = precedente != null ? ColonneDe(precedente, j) : premiereLiee ? amont : rangee[j];
                    Selectable bas = suivante != null ? ColonneDe(suivante, j) : derniereLiee ? aval : rangee[j];
                    UI2GrapheDeListe.Ecrire(rangee[j], gauche, droite, haut, bas);
                }
            }
            UI2GrapheDeListe.RelierVersLeBas(amont, rangees[0][0]);
            UI2GrapheDeListe.RelierVersLeHaut(aval, rangees[rangees.Count - 1][0]);
            return rangees.Count;
        }

        private static Selectable ColonneDe(List<Selectable> ligne, int j)
        {
            return ligne[Mathf.Clamp(j, 0, ligne.Count - 1)];
        }

        private static Selectable DerniereRangeeDeLigne(List<List<Selectable>> rangees)
        {
            for (int i = rangees.Count - 1; i >= 0; i--)
            {
                if (rangees[i].Count != 0 && rangees[i][0] != null
                    && rangees[i][0].GetComponentInParent<UI2AmiLigne>() != null)
                    return rangees[i][0];
            }
            return null;
        }

        private static Selectable PremiereEntreeVivante(Selectable[] entrees)
        {
            // First entry that is non-null, active in the hierarchy and interactable; null when
            // there is none.
            if (entrees == null) return null;
            for (int i = 0; i < entrees.Length; i++)
            {
                Selectable entree = entrees[i];
                if (entree != null && entree.gameObject.activeInHierarchy && entree.IsInteractable()) return entree;
            }
            return null;
        }

        private void Ancre(Selectable entree)
        {
            if (entree != null) ancresDuGraphe.Add(entree);
        }

        private static void MontrerOuCacher(GameObject entree, bool visible)
        {
            if (entree != null && entree.activeSelf != visible) entree.SetActive(visible);
        }

        public void RejoindreLeSalonDe(UI2Social.Ami ami)
        {
            // Two refusals are possible: the social rule on the friend, then the game's answer on
            // the friend's lobby code. The screen closes only when both pass.
            string refus = UI2Social.JugerLaJonction(ami);
            if (!string.IsNullOrEmpty(refus))
            {
                AnnoncerLeRefus(refus, "rejoindre-ami");
                return;
            }
            string refusDuJeu;
            if (!UI2GameBridge.DemanderARejoindreParCode(ami.presence.lobbyCode, out refusDuJeu))
            {
                AnnoncerLeRefus(refusDuJeu, "rejoindre-ami");
                return;
            }
            Fermer();
        }

        private void AnnoncerLeRefus(string code, string geste)
        {
            // The reason shows in the block and as a banner on the screen's wrapper.
            MontrerLaRaison(code, geste);
            UI2Bandeau.AnnoncerLaRaison(code, Wrapper);
        }

        public void Inviter(UI2Social.Ami ami)
        {
            // The route is re-read first, so a press right after a squad or lobby change uses the
            // new mode, with a repaint when the mode changed.
            if (RelireLaRoute() && IsOpen) Poser();
            if (InvitationDEscouade)
            {
                InviterDansLEscouade(ami);
                return;
            }
            string refus = UI2Social.JugerLInvitation(ami);
            if (!string.IsNullOrEmpty(refus))
            {
                AnnoncerLeRefus(refus, "inviter:" + ami.displayName);
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                AnnoncerLeRefus("backend_unreachable", "inviter");
                return;
            }
            string nom = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            RectTransform hote = Wrapper;
            // Lobby invites send the current runtime lobby code; the success banner uses the name
            // captured before the call.
            client.InviterUnAmi(ami.accountId, UI2Stubs.CodeDeLobbyRuntime, verdict =>
            {
                if (!verdict.Reussi)
                {
                    MontrerLaRaison(verdict.Raison, "inviter");
                    UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                    return;
                }
                UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                if (bandeau != null)
                    bandeau.PoserLeTexte(UI2Strings.Format("ui2_social_invitation_envoyee", UI2Strings.CurrentLanguageCode(),
                        "Invitation sent to {0}", nom), false);
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_REFUS geste=inviter statut=envoyee cible=" + ami.accountId);
            });
        }

        private void InviterDansLEscouade(UI2Social.Ami ami)
        {
            string refus = UI2EscouadeActions.JugerLInvitation(ami);
            // When ProposerLeMode takes over the refusal, it may call back into this method later.
            if (UI2EscouadeActions.ProposerLeMode(ami, refus, Wrapper, () => InviterDansLEscouade(ami))) return;
            if (!string.IsNullOrEmpty(refus))
            {
                AnnoncerLeRefus(refus, "inviter-escouade:" + ami.displayName);
                return;
            }
            string nom = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            RectTransform hote = Wrapper;
            UI2EscouadeActions.Executer(client =>
            {
                client.InviterDansEscouade(ami.accountId, verdict =>
                {
                    // The banner host comes from UI2ToastInvitation.HoteAutorise; when it is null
                    // nothing is shown. The reason block is touched only while this screen is
                    // still open and on top.
                    hote = UI2ToastInvitation.HoteAutorise();
                    if (hote == null) return;
                    if (!verdict.Reussi)
                    {
                        if (this != null && IsOpen && isActiveAndEnabled && IsTopMenu())
                            MontrerLaRaison(verdict.Raison, "inviter-escouade");
                        UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                        return;
                    }
                    UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                    if (bandeau != null)
                    {
                        string langue = UI2Strings.CurrentLanguageCode();
                        // A status other than empty or "pending" is reported as a result instead
                        // of as "sent".
                        bool resultat = !string.IsNullOrEmpty(verdict.Statut) && verdict.Statut != "pending";
                        bandeau.PoserLeTexte(resultat
                            ? UI2Strings.Format("ui2_party_resultat", langue, "Invitation to {0}: {1}", nom,
                                UI2Escouade.LibelleDuStatut(verdict.Statut, langue))
                            : UI2Strings.Format(TermeInvitationDEscouadeEnvoyee, langue, "Squad invitation sent to {0}", nom), false);
                    }
                    UnityEngine.Debug.Log("[BBBUI2] UI2_ESCOUADE_GESTE geste=inviter statut=envoyee cible=" + ami.accountId);
                });
            }, hote);
        }

        public void Envoyer()
        {
            // The input's text is sent once UI2Social.JugerLEnvoi accepts it.
            string texte = champDeSaisie != null ? champDeSaisie.text : string.Empty;
            string refus = UI2Social.JugerLEnvoi(texte);
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, "envoyer");
                return;
            }
            EnvoyerEnPrive(texte);
        }

        private void EnvoyerEnPrive(string texte)
        {
            // Checks, in order: non-empty text, writing allowed, a valid open room, a client, and
            // an idempotency key built from "dm" and room plus "|" plus text.
            if (string.IsNullOrEmpty(texte)) return;
            if (!UI2MessagesPrives.PeutEcrire)
            {
                AnnoncerLeRefus(UI2MessagesPrives.RaisonDuGeste, "envoyer-prive");
                return;
            }
            string room = UI2MessagesPrives.ConversationOuverte;
            if (!UI2MessagesPrives.RoomValide(room))
            {
                MontrerLaRaison("chat_room_not_found", "envoyer-prive");
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                MontrerLaRaison("backend_unreachable", "envoyer-prive");
                return;
            }
            string clef, raisonDeLaClef;
            if (!UI2Amis.TryClefDIdempotence("dm", room + "|" + texte, out clef, out raisonDeLaClef))
            {
                MontrerLaRaison("invalid_idempotency_key", "envoyer-prive");
                return;
            }
            client.EnvoyerAuFilPrive(texte, clef, verdict =>
            {
                if (!verdict.Reussi)
                {
                    AnnoncerLeRefus(verdict.Raison, "envoyer-prive");
                    Poser();
                    return;
                }
                // On success the input is cleared, the heartbeat's wait is shortened, and
                // poseDuFil is reset before the repaint.
                if (champDeSaisie != null) champDeSaisie.text = string.Empty;
                UI2BattementSocial.RaccourcirLAttenteDuFilPrive();
                poseDuFil = float.NaN;
                Poser();
            });
        }

        public void Messager(UI2Social.Ami ami)
        {
            if (!UI2MessagesPrives.Ouvert)
            {
                AnnoncerLeRefus(UI2Capabilities.ResolveReasonCode("dm"), "message");
                return;
            }
            if (string.IsNullOrEmpty(ami.dmRoom))
            {
                AnnoncerLeRefus("chat_room_not_found", "message");
                return;
            }
            if (!UI2MessagesPrives.Ouvrir(ami.dmRoom, ami.accountId))
            {
                AnnoncerLeRefus("chat_room_not_found", "message");
                return;
            }
            // The Chat tab is forced by assignment, which bypasses the reset-to-list path in
            // ChoisirLOnglet, so Poser shows the thread.
            correspondant = ami;
            onglet = OngletChat;
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_ONGLET onglet=" + onglet + " geste=message room=" + ami.dmRoom);
            Poser();
        }

        private void OuvrirLaConversation(string room, string solvedexIdDuPair)
        {
            if (!UI2MessagesPrives.Ouvrir(room, solvedexIdDuPair))
            {
                AnnoncerLeRefus("chat_room_not_found", "ouvrir-fil");
                Poser();
                return;
            }
            // The correspondent is looked up among the served friends. For a non-friend it stays
            // null, and CorrespondantDuFil fills the header from the conversation list.
            correspondant = AmiConnu(solvedexIdDuPair);
            Poser();
        }

        private static UI2Social.Ami? AmiConnu(string solvedexId)
        {
            // A linear ordinal search over a freshly built served list; null for an empty id or no
            // match.
            if (string.IsNullOrEmpty(solvedexId)) return null;
            IList<UI2Social.Ami> amis = AmisServis();
            for (int i = 0; i < amis.Count; i++)
                if (string.Equals(amis[i].accountId, solvedexId, StringComparison.Ordinal)) return amis[i];
            return null;
        }

        private UI2Social.Ami? CorrespondantDuFil()
        {
            if (correspondant.HasValue) return correspondant;
            string room = UI2MessagesPrives.ConversationOuverte;
            if (string.IsNullOrEmpty(room)) return UI2Social.Interlocuteur;
            IList<UI2MessagesPrives.Conversation> liste = UI2MessagesPrives.Liste;
            for (int i = 0; i < liste.Count; i++)
            {
                // Builds a minimal Ami from the matching conversation, without presence, so the
                // header reads "Offline" for a non-friend.
                if (string.Equals(liste[i].room, room, StringComparison.Ordinal))
                    return new UI2Social.Ami
                    {
                        accountId = liste[i].solvedexId,
                        displayName = liste[i].displayName,
                        handle = liste[i].handle,
                        characterId = string.Empty,
                        dmRoom = liste[i].room,
                        anonymise = liste[i].anonymise,
                    };
            }
            return null;
        }

        public void RevenirALaListe()
        {
            correspondant = null;
            // roomAffichee is cleared as well, so Poser does not announce the thread as gone.
            roomAffichee = string.Empty;
            if (menuRapide != null) menuRapide.Fermer(false);
            UI2MessagesPrives.Fermer();
            Poser();
            PoserLeFocusDansLeContenu();
        }

        public void Retirer(UI2Social.Ami ami)
        {
            // UI2Amis.PeutAgir is checked before confirmation, and the confirm callback acts on a
            // copy of the friend.
            if (!UI2Amis.PeutAgir)
            {
                MontrerLaRaison(UI2Amis.RaisonDuGeste, "retirer");
                return;
            }
            UI2Social.Ami capture = ami;
            string nom = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            string texte = UI2Strings.Format("ui2_social_retirer_confirmation", UI2Strings.CurrentLanguageCode(),
                "Remove {0} from your friends? Your conversation will leave your messages.", nom);
            if (!UI2ConfirmModal.DemanderAvecTexte("ui2_social_retirer_titre", texte, "ui2_social_retirer", "ui2_social_annuler",
                    () => RetirerVraiment(capture)))
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_REFUS geste=retirer raison=modale-absente consequence=aucun-retrait", this);
        }

        private void RetirerVraiment(UI2Social.Ami ami)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                MontrerLaRaison("backend_unreachable", "retirer");
                return;
            }
            // Failures are mapped through UI2Amis.RaisonDuRefus; on success Poser runs, and it
            // defers by itself when the screen is not open.
            client.RetirerUnAmi(ami.accountId, verdict =>
            {
                if (!verdict.Reussi)
                {
                    MontrerLaRaison(UI2Amis.RaisonDuRefus(verdict.Raison), "retirer");
                    return;
                }
                Poser();
            });
        }

        public void RepondreALaDemande(UI2Amis.Demande demande, bool accepter)
        {
            // UI2Amis does the work; the callback repaints on success, or shows the refusal, as
            // long as the screen still exists.
            UI2Amis.RepondreALaDemande(demande, accepter, refus =>
            {
                if (this == null) return;
                if (!string.IsNullOrEmpty(refus))
                {
                    MontrerLaRaison(refus, "demande");
                    return;
                }
                Poser();
            });
        }

        public void AjouterParCode()
        {
            // Same action as AjouterParPseudo.
            AjouterParPseudo();
        }

        public void AjouterParPseudo()
        {
            string handle, idDeCompte, raisonDeForme;
            // Parses the field into either a handle or an account id. A bad format shows the
            // Name#1234 hint in the danger tone and sends nothing.
            if (!UI2Amis.LireLaSaisieDAmi(champHandle != null ? champHandle.text : string.Empty,
                    out handle, out idDeCompte, out raisonDeForme))
            {
                MontrerLaPhrase(UI2Strings.Resolve("ui2_social_pseudo_forme", UI2Strings.CurrentLanguageCode(),
                    "Type a name as Name#1234 — the four digits are part of it."), UI2BlocDeRefus.Ton.Danger);
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_REFUS geste=ajouter-par-pseudo raison=" + raisonDeForme
                                      + " consequence=aucun-envoi", this);
                return;
            }
            // An id goes through the general friends check and a handle through the handle check;
            // the friend-action right and the client are checked after that.
            string refus = idDeCompte.Length > 0 ? UI2Social.JugerLesAmis() : UI2Social.JugerLAjoutParPseudo(handle);
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, "ajouter-par-pseudo");
                return;
            }
            if (!UI2Amis.PeutAgir)
            {
                MontrerLaRaison(UI2Amis.RaisonDuGeste, "ajouter-par-pseudo");
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                MontrerLaRaison("backend_unreachable", "ajouter-par-pseudo");
                return;
            }
            System.Action<UI2VerdictSocial> reponse = verdict =>
            {
                if (!verdict.Reussi)
                {
                    MontrerLaRaison(idDeCompte.Length > 0
                        ? UI2Amis.RaisonDuRefus(verdict.Raison)
                        : UI2Amis.RaisonDuRefusParHandle(verdict.Raison), "ajouter-par-pseudo");
                    return;
                }
                // A status of "accepted" means the request became a friendship; any other success
                // means it was sent. Either way the field is cleared.
                bool dejaAmis = string.Equals(verdict.Statut, "accepted", StringComparison.Ordinal);
                MontrerLaPhrase(UI2Strings.Resolve(dejaAmis ? "ui2_social_deja_amis" : "ui2_social_demande_envoyee",
                    UI2Strings.CurrentLanguageCode(), dejaAmis ? "You're friends now." : "Request sent."), UI2BlocDeRefus.Ton.Succes);
                if (champHandle != null) champHandle.text = string.Empty;
            };
            if (idDeCompte.Length > 0)
            {
                client.DemanderUnAmiParId(idDeCompte, reponse);
                return;
            }
            client.DemanderUnAmiParHandle(handle, reponse);
        }

        private void PoserMonId()
        {
            if (carteMonId == null) return;
            bool connu = UI2MonIdentifiant.Connu;
            if (carteMonId.activeSelf != connu) carteMonId.SetActive(connu);
            if (connu && monId != null)
            {
                monId.richText = true;
                // The ID is fitted to the width its card leaves it.
                monId.text = UI2MonIdentifiant.Tenir(monId, "{0}", LargeurDeLIdDeLaCarte(), UI2Clair.EncreDouce, true);
            }
        }

        /// <summary>La largeur laissée à l'ID dans sa carte, marges et bouton de copie déduits.</summary>
        private float LargeurDeLIdDeLaCarte()
        {
            RectTransform carte = carteMonId != null ? carteMonId.transform as RectTransform : null;
            if (carte == null) return 0f;
            // Uses sizeDelta.x while layout has not given a width yet. For example, a 600-wide
            // card with 40 of horizontal padding and a 120-wide copy button spaced 16 leaves 424.
            // The result is never negative.
            float largeur = carte.rect.width > 0f ? carte.rect.width : carte.sizeDelta.x;
            VerticalLayoutGroup colonne = carte.GetComponent<VerticalLayoutGroup>();
            if (colonne != null) largeur -= colonne.padding.horizontal;
            if (boutonCopierMonId != null)
            {
                RectTransform rangee = boutonCopierMonId.transform.parent as RectTransform;
                HorizontalLayoutGroup ligne = rangee != null ? rangee.GetComponent<HorizontalLayoutGroup>() : null;
                largeur -= LayoutUtility.GetPreferredWidth((RectTransform)boutonCopierMonId.transform)
                           + (ligne != null ? ligne.spacing : 0f);
            }
            return Mathf.Max(0f, largeur);
        }

        public void CopierMonId()
        {
            UI2MonIdentifiant.Copie copie = UI2MonIdentifiant.Copier();
            // When nothing was copied, the button's Refuse is called; otherwise the kind of copy
            // is acknowledged.
            if (copie == UI2MonIdentifiant.Copie.Rien)
            {
                if (boutonCopierMonId != null) boutonCopierMonId.Refuse();
                return;
            }
            UI2MonIdentifiant.AccuserLaCopie(copie);
        }

        private void MontrerLaPhrase(string phrase, UI2BlocDeRefus.Ton ton = UI2BlocDeRefus.Ton.Danger)
        {
            // Shows literal text, unlike MontrerLaRaison, which turns a reason code into text and
            // shakes the block.
            if (raison == null) return;
            PoserLeTonDeLaRaison(ton);
            raison.gameObject.SetActive(true);
            raison.text = phrase;
        }

        private void PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton ton)
        {
            UI2BlocDeRefus bloc = raison != null && raison.transform.parent != null
                ? raison.transform.parent.GetComponent<UI2BlocDeRefus>() : null;
            if (bloc != null) bloc.PoserLeTon(ton);
        }

        public UI2BlocDeRefus.Ton TonDeLaRaison
        {
            get
            {
                UI2BlocDeRefus bloc = raison != null && raison.transform.parent != null
                    ? raison.transform.parent.GetComponent<UI2BlocDeRefus>() : null;
                // Danger when there is no refusal block.
                if (bloc == null) return UI2BlocDeRefus.Ton.Danger;
                return bloc.ton;
            }
        }

        public void Signaler(string messageId)
        {
            if (string.IsNullOrEmpty(messageId)) return;
            // Passed to each chat bubble. The confirm callback reports using the wrapper captured
            // at the moment of asking.
            string cible = messageId;
            RectTransform hote = Wrapper;
            if (!UI2ConfirmModal.DemanderAvecLibelles("ui2_dm_signaler_titre", "ui2_dm_signaler_confirmation",
                    "ui2_dm_signaler", "ui2_social_annuler", () => SignalerVraiment(cible, hote)))
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_REFUS geste=signaler raison=modale-absente consequence=aucun-envoi", this);
        }

        private void SignalerVraiment(string messageId, RectTransform hote)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                AnnoncerLeRefus("backend_unreachable", "signaler");
                return;
            }
            string clef, raisonDeLaClef;
            // Reports with the reason "other" and a key built from "dm-report" and id plus
            // "|other". Success shows "Reported." both as a banner and in the reason block.
            if (!UI2Amis.TryClefDIdempotence("dm-report", messageId + "|other", out clef, out raisonDeLaClef))
            {
                MontrerLaRaison("invalid_idempotency_key", "signaler");
                return;
            }
            client.SignalerUnMessage(messageId, "other", clef, verdict =>
            {
                if (!verdict.Reussi)
                {
                    MontrerLaRaison(verdict.Raison, "signaler");
                    UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                    return;
                }
                UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                if (bandeau != null)
                    bandeau.PoserLeTexte(UI2Strings.Resolve("ui2_dm_signale", UI2Strings.CurrentLanguageCode(), "Reported."), false);
                MontrerLaPhrase(UI2Strings.Resolve("ui2_dm_signale", UI2Strings.CurrentLanguageCode(), "Reported."),
                    UI2BlocDeRefus.Ton.Succes);
                UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_REFUS geste=signaler statut=envoye message=" + messageId);
            });
        }

        public void Inspecter(UI2Social.Ami ami)
        {
            // Sets the inspected friend, then opens the inspect screen only if the menu system has
            // it.
            UI2Inspect.Regarder(ami);
            if (UI2Menus.Has("UI2InspectScreen")) UI2Menus.Open("UI2InspectScreen");
        }

        private void MontrerLaRaison(string code, string geste)
        {
            if (raison != null)
            {
                PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton.Danger);
                raison.gameObject.SetActive(true);
                raison.text = UI2Capabilities.ReasonText(code);
                UI2Motion.Secouer(raison.transform.parent as RectTransform, gameObject);
            }
            // Logs on every call, even when there is no reason block.
            UnityEngine.Debug.Log("[BBBUI2] UI2_SOCIAL_REFUS geste=" + geste + " raison=" + code
                                  + " texte=" + UI2Capabilities.ReasonText(code), this);
        }

        private void EffacerLaRaison()
        {
            if (raison != null)
            {
                raison.text = string.Empty;
                raison.gameObject.SetActive(false);
            }
        }

        private void Vider()
        {
            // Called from Cleanup to drop every kind of row.
            ViderLesLignes();
            ViderLesBulles();
            ViderLesConversations();
        }

        private void ViderLesLignes()
        {
            // Cancels presentation and forgets the fingerprint, so the next Requests paint
            // rebuilds, then returns every row to its pool.
            AnnulerLaPresentationDesDemandes();
            empreinteDemandesPeintes = null;
            demandesPeintes.Clear();
            for (int i = 0; i < lignes.Count; i++) RendreUneLigneDeDemandes(lignes[i]);
            lignes.Clear();
        }

        private void ViderLesBulles()
        {
            for (int i = 0; i < bulles.Count; i++) DetruireBrique(bulles[i]);
            bulles.Clear();
            clefsDuFil.Clear();
            roomDesBulles = string.Empty;
            poseDuFil = float.NaN;
        }

        private void ViderLesConversations()
        {
            for (int i = 0; i < conversations.Count; i++) DetruireBrique(conversations[i]);
            conversations.Clear();
        }

        /// <summary>Détruit une brique après avoir vidé les liens de tout ce qu'elle contient.</summary>
        private void DetruireBrique(GameObject brique)
        {
            if (brique == null) return;
            var oublies = new List<GameObject>();
            // Registries are matched by hierarchy, so links on buttons inside the brick go too;
            // entries whose object is already destroyed are removed in the same sweep.
            foreach (KeyValuePair<GameObject, UI2RegistreDeLiens> paire in liensDesBriques)
            {
                if (paire.Key == null || paire.Key.transform.IsChildOf(brique.transform))
                {
                    paire.Value.Vider();
                    oublies.Add(paire.Key);
                }
            }
            foreach (GameObject oublie in oublies) liensDesBriques.Remove(oublie);
            // In play the object is deactivated before Destroy, which Unity applies only at the
            // end of the frame; in the editor it is destroyed at once.
            if (UnityEngine.Application.isPlaying)
            {
                brique.SetActive(false);
                Destroy(brique);
                return;
            }
            DestroyImmediate(brique);
        }

        private void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null) return;
            try
            {
                // Applies localization to a new brick. An exception is logged by its type name and
                // swallowed, so one bad label does not stop the paint.
                UI2Strings.Apply(brique);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_LIBELLES " + e.GetType().Name, this);
            }
        }

        private void RealignerLesEnfantsNes()
        {
            try
            {
                // Realigns the layers of newly added children through UI2Bootstrap; failures are
                // logged and swallowed.
                UI2Bootstrap.AlignScreenLayerAtOpen(this);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_LAYER " + e.GetType().Name, this);
            }
        }

        /// <summary>Le focus retenu dans l'onglet Demandes : un geste de navigation (-1 ou 1),
        /// ou la rangée et la colonne d'une réponse.</summary>
        private struct FocusDesDemandes
        {
            public bool retenu;
            /// <summary>
            /// -1 or 1 for the navigation row, 0 when the focus is on a request row's action.
            /// </summary>
            public int navigation;
            /// <summary>
            /// Row index among RangeesDesReponsesDeDemandes; FocusDesDemandesAvantRepeinture sets
            /// it to -1 when nothing is retained.
            /// </summary>
            public int rangee;
            public int colonne;
        }
    }
}
