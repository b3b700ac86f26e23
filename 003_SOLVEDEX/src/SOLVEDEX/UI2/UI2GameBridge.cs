/*
 * Connects the UI2 screens to the network menu and the online runtime. Start polls for up to ten
 * seconds for the UIManager and its network menu. It then rewires the join, lobby, settings and
 * results buttons to handlers that drive the lobby client or press the network menu's own buttons
 * by name, and only after that lets Update run. Each frame, Update reads the session phase, queue
 * state, rejoin coordinator and runtime, and pushes them into tab arming, match publication, lobby
 * cards, rematch, the matchmade presentation and the rejoin modal. Presenter callbacks either show
 * alerts or, during a seat wait, raise flags that the AttendreLeSiege loop consumes on its next
 * pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using SOLVEDEX.Echauffement;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// Seule couture entre la nouvelle interface et le jeu : les routes passent par l'existant,
    /// et tout manque se voit dans les traces au lieu d'un repli silencieux.
    [DefaultExecutionOrder(300)]
    [DisallowMultipleComponent]
    public sealed class UI2GameBridge : MonoBehaviour, IOnlineSeatNamePresenter, IOnlineSessionPresenter
        , IOnlineSeatNoticePresenter, IOnlineCreateFailurePresenter
    {
        public const string RetourTag = "UI2_RETOUR_EN_PARTIE";
        /// <summary>
        /// Seconds of unscaled time between two active-match reads in DemanderLaPartieEnCours. A
        /// request inside that window is dropped and returns false.
        /// </summary>
        public const float IntervalleMinimalDeLecture = 2f;
        public const string ReadyTag = "UI2_GAME_BRIDGE_READY";
        public const string RouteTag = "UI2_GAME_ROUTE";
        public const string FailureTag = "UI2_GAME_ROUTE_FAILED";
        public const string ReplinAttenduTag = "UI2_GAME_ROUTE_REPLI_ATTENDU";
        public const string QuarantineTag = "UI2_INPUT_QUARANTINE";
        /// <summary>
        /// Read in Start through UI2Dev.ReadGuardedEnvironmentVariable. A non-empty value is taken
        /// as a session code that RejoindreEtSeDeclarerPretPourHarnais joins and then marks ready.
        /// </summary>
        public const string DevJoinReadyEnvironmentVariable = "SOLVEDEX_UI2_GAME_JOIN_READY";
        /// <summary>
        /// Read in Start. Only a value that parses as an integer above zero arms automatic
        /// rematches, and it sets how many ArmerLaRevanchePourLeHarnais may still send.
        /// </summary>
        public const string DevRematchEnvironmentVariable = "SOLVEDEX_UI2_GAME_REMATCH";
        /// <summary>
        /// Read in Start. Any non-empty value arms one simulated exit from the results screen,
        /// performed in ArmerLaSortieEchapPourLeHarnais.
        /// </summary>
        public const string DevEscapeAtEndEnvironmentVariable = "SOLVEDEX_UI2_GAME_ESCAPE_AT_END";
        public const string DevAutomationTag = "UI2_GAME_AUTOMATION";
        /// <summary>
        /// ObserverLeTabDePreuve looks for this file in the parent folder of Application.dataPath
        /// during play. The file is deleted as soon as it is found, so each file forces the tab
        /// press once.
        /// </summary>
        public const string DevForceTabFileName = "ui2-force-tab.once";
        public const string ModeCustom = "custom";
        /// <summary>
        /// Seconds the queue may sit in MatchPret with no conversation, no matchmade route and no
        /// session before SurveillerLeMatchPretSansSuite leaves that state.
        /// </summary>
        public const float DelaiDuMatchPretSansSuite = 2f;
        /// <summary>
        /// Realtime bound for each polling wait: in Start for the network menu, and in the join
        /// harness for the service, a unique selection and the ready flag.
        /// </summary>
        private const float NetworkMenuWaitSeconds = 10f;
        /// <summary>
        /// Base bound of the seat wait in AttendreLeSiege. A create retry moves the deadline to at
        /// least the retry time plus this value, through EcheanceApresRelance.
        /// </summary>
        private const float LobbyWaitSeconds = 120f;
        /// <summary>
        /// Once this much time has passed, PhraseDAttenteDuSalon replaces the message of a
        /// connection or host-creation wait with the long-wait text.
        /// </summary>
        private const float LobbyWaitLongueSeconds = 12f;
        /// <summary>
        /// Percentage placed in the rich-text size tag that shrinks the message line under the wait
        /// title.
        /// </summary>
        private const int AttenteMessageTaille = 68;
        /// <summary>
        /// Once this much time has passed, both wait phrasings switch the message to the
        /// stop-is-near text. It is lower than LobbyWaitSeconds, so the text appears before a
        /// timeout.
        /// </summary>
        internal const float LobbyWaitArretAnnonceSeconds = 90f;
        /// <summary>
        /// How long the cancellation verdict stays on the join screen before
        /// RafraichirLAccueilEtLEntree hides it.
        /// </summary>
        private const float AnnulationAfficheeSeconds = 4f;
        /// <summary>
        /// Upper bound on how long RelancerLaFile waits for OccupePourLaFile to turn false before
        /// it gives up on the replay.
        /// </summary>
        private const float RelanceAttenteMaxSecondes = 5f;
        /// <summary>
        /// Delay before the second try of LireLaRaisonDeFermeture.
        /// </summary>
        internal const float RelectureDeLaFermetureSecondes = 2f;
        internal const string TermeAnnulerLAttente = "ui2_attente_annuler";
        /// <summary>
        /// Longest time AttendreLeSiege waits after a user cancel for the host-create abandon to
        /// leave its running state.
        /// </summary>
        internal const float AbandonAttenduSecondes = 16f;

        /// <summary>
        /// When false, PileDejaRameneeALAccueil returns false, so RetournerALAccueil rebuilds the
        /// stack even right after a return home in the same frame.
        /// </summary>
        public static bool RetourUniqueDuBilan = true;

        /// <summary>
        /// Raised by AnnulerLAttenteDuSalon or by leaving the wait screen. The AttendreLeSiege loop
        /// checks it first on each pass and clears it.
        /// </summary>
        private bool annulationDeLAttenteDemandee;
        /// <summary>
        /// Set only when AttendreLeSiege ends because a seat and a custom game appeared. Heberger
        /// and Rejoindre read it to decide whether to open the lobby.
        /// </summary>
        private bool siegeObtenu;
        private UIManager manager;
        private UIMenuNetwork networkMenu;
        /// <summary>
        /// Re-read from the manager's GameObject in Update and during the seat wait, so a replaced
        /// component is picked up.
        /// </summary>
        private InteractiveLobbyClient lobbyClient;
        private UI2EcrinScreen ecrin;
        private UI2JoinScreen join;
        private UI2AccountScreen account;
        private UI2SocialScreen social;
        private UI2LobbySettingsScreen lobbySettings;
        /// <summary>
        /// The base, duos and trios lobby screens, looked up in CablageDesEcrans. Any entry may be
        /// null, and every loop over them checks for it.
        /// </summary>
        private UI2LobbyScreen[] lobbies;
        /// <summary>
        /// Creature names indexed by cast index. Filled lazily from UI2CreatureCatalog.NomsConnus
        /// before the first lookup.
        /// </summary>
        private IList<string> creaturesLobby;
        private bool initialized;
        /// <summary>
        /// Guards host and join. DemarrerOperation starts nothing while it is set; it also makes
        /// OccupePourLaFile report busy and blocks key preparation.
        /// </summary>
        private bool operationEnCours;
        /// <summary>
        /// tabArme and emotesArmees hold the last values pushed, so UI2TabMaintenu.Armer and
        /// UI2CoucheDesEmotes.Armer are called only on change.
        /// </summary>
        private bool tabArme;
        /// <summary>
        /// Queue state seen last frame. Update compares it with the current state to detect a queue
        /// exit without a match.
        /// </summary>
        private UI2Matchmaking.Etat etatDeLaFileVu;
        /// <summary>
        /// Set when PreparerLaClefAuRepos was refused. Update retries the preparation each frame
        /// until the conditions allow it.
        /// </summary>
        private bool preparationDeClefDifferee;
        private bool emotesArmees;
        private bool matchPublie;
        /// <summary>
        /// Whether a UI2 lobby was open last frame. A true-to-false edge while the session is still
        /// in Lobby makes SurveillerLaSortieDuLobby cancel the session.
        /// </summary>
        private bool lobbyUiEtaitOuvert;
        /// <summary>
        /// etatBackendConnu starts false, so RafraichirLesEcransApresChangementDeSource refreshes
        /// the hubs on the first frame and then on each online/offline change.
        /// </summary>
        private bool etatBackendConnu;
        private bool backendEtaitEnLigne;
        /// <summary>
        /// Set while the join harness runs. It keeps SurveillerLaSortieDuLobby from cancelling the
        /// lobby the harness is entering.
        /// </summary>
        private bool devAutomationEnCours;
        private bool devTabDemandee;
        private bool devTabOuvertureJournalisee;
        /// <summary>
        /// True during the AttendreLeSiege loop. Presenter callbacks turn refusals into the flags
        /// below only while it is set, and RafraichirLAccueilEtLEntree then leaves the buttons to
        /// the wait display.
        /// </summary>
        private bool attenteDuSiege;
        private bool attenteAffichee;
        /// <summary>
        /// Refusal and failure flags raised by presenter callbacks and consumed by the
        /// AttendreLeSiege loop. Each one is reset when a wait starts.
        /// </summary>
        private bool refusDeModeFerme;
        private bool refusDePlateforme;
        private bool refusDeCompte;
        private bool echecDOperation;
        private bool echecDOperationCreation;
        private long echecDOperationStatut;
        private string echecDOperationCode = string.Empty;
        /// <summary>
        /// relanceDeCreationDemandee is raised by PresentCreateRetry and consumed by the loop. The
        /// loop then sets relanceDeCreationEnCours for the rest of the wait, which switches the
        /// phrasing and extends the deadline.
        /// </summary>
        private bool relanceDeCreationDemandee;
        private bool relanceDeCreationEnCours;
        /// <summary>
        /// Whether the rematch lobby was seen last frame. Its true-to-false edge is how a rematch
        /// start or a collapse of the rematch lobby is detected.
        /// </summary>
        private bool salonDeRevancheVuALaFrameDavant;
        /// <summary>
        /// Set once no player holds UISubmit inside the rematch lobby. A button press for the
        /// rematch is ignored until then.
        /// </summary>
        private bool revancheEntreeArmee;
        private bool salonDeRevancheJournalise;
        private int revanchesAutomatiquesRestantes;
        private bool revancheAutomatiqueEnvoyee;
        private bool sortieEchapPourHarnais;
        private bool sortieEchapEnvoyee;
        /// <summary>
        /// Unscaled time of the next match-state publication. It is reset to zero when publication
        /// starts, so the first publish happens at once.
        /// </summary>
        private float prochainePublicationDEtat;
        /// <summary>
        /// Running one-frame input quarantine, kept so that a second call can stop it before
        /// starting another.
        /// </summary>
        private Coroutine quarantine;
        /// <summary>
        /// Running end-of-match coroutine. Update starts one only while this is null, and the
        /// coroutine clears it when it finishes.
        /// </summary>
        private Coroutine finDePartie;
        /// <summary>
        /// The EventSystem and its enabled and navigation flags, captured before the quarantine and
        /// restored afterwards. quarantaineEtatCapture keeps the capture to once until the restore.
        /// </summary>
        private EventSystem eventSystemDeLaQuarantaine;
        private bool quarantaineEtatCapture;
        private bool eventSystemEtaitActif;
        private bool eventSystemEnvoyaitNavigation;
        /// <summary>
        /// Cached delegate, so every lobby screen receives the same SituationDuDepartEnLigne
        /// instance.
        /// </summary>
        private Func<UI2LobbyScreen.Depart> situationDuDepartEnLigne;
        /// <summary>
        /// Memoized network-menu controller, revalidated against the manager's GameObject by
        /// ControleurResolu.
        /// </summary>
        private NetworkMenuRuntimeController controleurMemo;
        /// <summary>
        /// Set after the missing-controller warning, so that warning is logged once.
        /// </summary>
        private bool attenteMatchmadeDite;
        /// <summary>
        /// True from a successful BeginMatchmadeSession until the controller reports match start,
        /// failure or idle, or until the queue asks for an abandon.
        /// </summary>
        private bool priseMatchmadeEnVol;
        /// <summary>
        /// Ensures the Engaged phase is announced to the handoff once per flight.
        /// </summary>
        private bool connexionEngageeAnnoncee;
        /// <summary>
        /// Set when an abandon found the presentation screen covered.
        /// FermerLaPresentationQuandDecouverte closes it once it is back on top.
        /// </summary>
        private bool presentationAFermerQuandDecouverte;
        /// <summary>
        /// Code of the last matchmade payload taken, used in the handoff marks and in logs.
        /// </summary>
        private string derniereChargeMatchmade = string.Empty;
        /// <summary>
        /// Reusable per-frame lists for the presentation. TamponDePresentation clears and refills
        /// them, so no list is allocated after the first frame.
        /// </summary>
        private List<string> pseudosDeLaPresentation;
        private List<string> creaturesDeLaPresentation;
        private List<string> aPoserDeLaPresentation;
        private List<string> replisDeLaPresentation;
        /// <summary>
        /// Copy of what was last sent to the presentation screen. PresentationDejaPosee compares
        /// against it to skip identical Preparer calls.
        /// </summary>
        private bool presentationPosee;
        private int siegeLocalPose;
        private int siegesPoses;
        private readonly List<string> pseudosPoses = new List<string>(6);
        private readonly List<string> creaturesPosees = new List<string>(6);
        private readonly List<string> aPoserPoses = new List<string>(6);
        private readonly List<UI2Tenue> tenuesPosees = new List<UI2Tenue>(6);
        /// <summary>
        /// Cached outfits per seat, plus the inputs they were built from. TenuesDesSieges rebuilds
        /// only when the published mask, the local seat, the local fallback or any per-seat input
        /// changed.
        /// </summary>
        private readonly List<UI2Tenue> tenuesDesSieges = new List<UI2Tenue>();
        private readonly MatchmadeSeatLoadoutV26[] sourcesDesTenues = new MatchmadeSeatLoadoutV26[6];
        private readonly string[] replisDesTenues = new string[6];
        private readonly SeatAppearanceV27[] apparencesDesTenues = new SeatAppearanceV27[6];
        private byte masqueDesTenues;
        /// <summary>
        /// -2 never equals a valid seat or the -1 of an unknown seat, so the first comparison
        /// misses for any seat value of -1 or above.
        /// </summary>
        private int siegeLocalDesTenues = -2;
        private string repliLocalDesTenues = string.Empty;
        /// <summary>
        /// Published seat mask at the last character-package request. Together with
        /// paquetsDemandesUneFois it limits requests to one per mask change.
        /// </summary>
        private byte masqueDesPaquetsDemandes;
        private bool paquetsDemandesUneFois;
        /// <summary>
        /// Whether a match was seen in progress last frame. SurveillerLeDebutDeLaPartie acts only
        /// on its edges.
        /// </summary>
        private bool partieEnCours;
        /// <summary>
        /// Whether this match has already been reported to the queue at attestation. Reset on
        /// return to the menu.
        /// </summary>
        private bool fileDeLaPartieNotee;
        /// <summary>
        /// Last inputs of the account status display. RafraichirLeStatutDuCompte calls Poser only
        /// when one of them changed.
        /// </summary>
        private string statutCompteMemo;
        private string langueCompteMemo;
        private UI2AccountScreen.EtatDuCompte etatCompteMemo;
        private UI2Capabilities.State liaisonCompteMemo;
        private UI2Capabilities.State verificationCompteMemo;
        private UI2AccountScreen compteMemo;
        /// <summary>
        /// Pending replay coroutine. Rejouer stops it before starting a new one.
        /// </summary>
        private Coroutine relanceDeLaFile;
        /// <summary>
        /// Pending closure-reason read. A new request stops the previous one.
        /// </summary>
        private Coroutine lectureDeLaFermeture;
        /// <summary>
        /// Realtime until which the cancellation text stays shown; -1 means there is nothing to
        /// expire.
        /// </summary>
        private float annulationAfficheeJusqua = -1f;
        /// <summary>
        /// Route name of the current seat wait, used in phrasing, in logs and as the origin of the
        /// account offer.
        /// </summary>
        private string routeDeLAttente = string.Empty;
        /// <summary>
        /// Activation counter seen for each screen when it was last rewired. DoitRecabler compares
        /// it with the screen's own counter.
        /// </summary>
        private readonly Dictionary<UI2MenuBase, int> activationsRecablees = new Dictionary<UI2MenuBase, int>();
        /// <summary>
        /// Realtime at which the MatchPret-without-follow-up condition began; NaN means the
        /// condition does not hold.
        /// </summary>
        private float matchPretSansSuiteDepuis = float.NaN;
        /// <summary>
        /// Frame of the last return home during a match. RetournerALAccueil in that same frame may
        /// skip its own stack rebuild; -1 matches no frame.
        /// </summary>
        private int imageDeLaRepriseALAccueil = -1;
        /// <summary>
        /// Durations in milliseconds of the last return home, logged by JournaliserLeRetourDuBilan.
        /// </summary>
        private double msReprise;
        private double msRepriseTitre;
        private double msRepriseAccueil;

        /// <summary>
        /// Result of SuiteDeLEcranDAttente for one pass of the seat wait: nothing to do, screen
        /// seen open, open it now, or screen left, which AttendreLeSiege turns into a cancel.
        /// </summary>
        internal enum EcranDAttente
        {
            Rien = 0,
            Vu = 1,
            AOuvrir = 2,
            Quitte = 3,
        }

        // -------- Le retour en partie --------
        //
        // Deux présentations d'une même source de vérité. La campagne est un état ; les
        // issues de la tentative sont autant de messages que l'interface délivre.

        private OnlineRejoinStage retourStageVu = OnlineRejoinStage.Idle;
        /// <summary>
        /// Last rejoin outcome handled. A different LastOutcome on the coordinator triggers
        /// AppliquerLaSuite once for it.
        /// </summary>
        private OnlineRejoinOutcome retourIssueVue = OnlineRejoinOutcome.None;

        /// Vrai quand la campagne a commencé depuis l'accueil.
        private bool retourDepuisLAccueil;

        /// <summary>
        /// Runs last in Update. From one coordinator read it refreshes the campaign modal, the home
        /// match state, the victory offer and the bot-plays-for-you notice. It then closes every
        /// match notice when the phase no longer allows them.
        /// </summary>
        private void RafraichirLeRetourEnPartie(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            var coordinateur = OnlineRejoinCoordinator.Instance;
            RafraichirLaCampagne(coordinateur);
            RafraichirLaPartieEnCoursALAccueil(coordinateur);
            ObserverLOffreDeVictoire(phase);
            ObserverLeBotPourMoi(phase, coordinateur);

            // Hors session on promettrait une reprise qui n'existe plus.
            if (!UI2RetourEnPartie.AvisDePartieVivants(phase))
            {
                UI2AnnoncesDePartie.ToutFermer();
            }
        }

        /// <summary>
        /// Copies the coordinator fields into one value, so the decision helpers work on a single
        /// consistent reading. RafraichirLaCampagne calls it only after its null check.
        /// </summary>
        internal static UI2RetourEnPartie.Instantane Photographier(
            OnlineRejoinCoordinator coordinateur, bool depuisLAccueil)
        {
            return new UI2RetourEnPartie.Instantane
            {
                Reconnecting = coordinateur.Reconnecting,
                Stage = coordinateur.Stage,
                Phase = coordinateur.RuntimePhase,
                AttemptsStarted = coordinateur.AttemptsStarted,
                SecondsUntilNextAttempt = coordinateur.SecondsUntilNextAttempt,
                DepuisLAccueil = depuisLAccueil,
                LastOutcome = coordinateur.LastOutcome,
            };
        }

        /// <summary>
        /// Tracks the campaign stage and delivers each new outcome once. It then shows or closes
        /// the rejoin modal according to the state derived from the snapshot.
        /// </summary>
        private void RafraichirLaCampagne(
            OnlineRejoinCoordinator coordinateur)
        {
            // Without a coordinator the modal is closed and the seen stage is reset, so the next
            // non-idle stage is logged as a new campaign.
            if (coordinateur == null)
            {
                FermerLaModaleDuRetour("coordinateur-absent");
                retourStageVu = OnlineRejoinStage.Idle;
                return;
            }

            var stage = coordinateur.Stage;
            // A step from Idle to non-Idle is the campaign start. The origin is home only when
            // Cause equals "accueil" exactly; otherwise it is logged as a loss.
            if (retourStageVu == OnlineRejoinStage.Idle &&
                stage != OnlineRejoinStage.Idle)
            {
                retourDepuisLAccueil = string.Equals(
                    coordinateur.Cause, "accueil", StringComparison.Ordinal);
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE campagne=ouverte origine=" +
                    (retourDepuisLAccueil ? "accueil" : "perte") +
                    " match=" + (coordinateur.MatchId ?? "inerte"));
            }
            retourStageVu = stage;

            var instantane = Photographier(coordinateur, retourDepuisLAccueil);
            // Each outcome is compared with the last one handled, so an outcome that stays set is
            // applied once rather than every frame.
            if (instantane.LastOutcome != retourIssueVue)
            {
                retourIssueVue = instantane.LastOutcome;
                AppliquerLaSuite(instantane.LastOutcome);
            }

            var etat = UI2RetourEnPartie.EtatDe(instantane);
            var modale = UI2Menus.Get("UI2RetourEnPartieModal")
                as UI2RetourEnPartieModal;
            if (modale == null) return;

            // When the state is not meant to be shown, the modal is closed with the outcome label
            // as the logged reason. The close may be deferred if another screen is on top.
            if (!UI2RetourEnPartie.Montre(etat))
            {
                FermerLaModaleDuRetour("campagne-" +
                    OnlineRejoinSession.Label(instantane.LastOutcome));
                return;
            }
            // The content is refreshed on every pass, whether the modal is already open or about
            // to open.
            modale.Poser(instantane);

            // Elle ne surgit pas par-dessus une décision : quelqu'un l'attend déjà.
            if (!modale.IsOpen && PeutPoserLaModaleDuRetour())
            {
                // The open result and the current top screen are logged, so a refused opening
                // shows up in traces.
                bool ouvert = UI2Menus.OpenModal("UI2RetourEnPartieModal");
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE modale=" +
                    (ouvert ? "ouverte" : "REFUSEE") + " etat=" + etat +
                    " sommet=" + (UI2Menus.SommetOuvert() != null
                        ? UI2Menus.SommetOuvert().ScreenName : "aucun"));
            }
        }

        /// <summary>
        /// Requires a UI2 screen on top of the stack, and either no GameManager or one in Menu
        /// state. The modal therefore does not open while a GameManager is outside its Menu state.
        /// </summary>
        private static bool PeutPoserLaModaleDuRetour()
        {
            if (UI2Menus.SommetOuvert() == null) return false;
            return !Singleton<GameManager>.InstanceExists ||
                   Singleton<GameManager>.Instance.gameState == GameManager.GameState.Menu;
        }

        /// <summary>
        /// Closes the rejoin modal only when it is open and on top. When another screen covers it,
        /// only a warning is logged; since the callers run each frame, the close is tried again on
        /// later frames.
        /// </summary>
        private static void FermerLaModaleDuRetour(string motif)
        {
            var modale = UI2Menus.Get("UI2RetourEnPartieModal")
                as UI2RetourEnPartieModal;
            if (modale == null || !modale.IsOpen) return;

            // Jamais par-dessus une décision : on n'enlève un écran que s'il est au sommet de la pile.
            if (UI2Menus.SommetOuvert() != modale)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_RETOUR_EN_PARTIE fermeture=differee" +
                    " cause=sommet-autre motif=" + motif);
                return;
            }
            UI2Menus.CloseTop();
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE modale=fermee motif=" + motif);
        }

        private void AppliquerLaSuite(OnlineRejoinOutcome issue)
        {
            // Maps an outcome to its follow-up. Regained control shows a match notice; abandon and
            // departure queue a system toast that appears when the stack settles. Regained control
            // and departure also mark the active-match read as stale, so home stops offering the
            // old match for up to DelaiDeLecturePerimee. Other follow-ups are only logged.
            string langue = UI2Strings.CurrentLanguageCode();
            switch (UI2RetourEnPartie.SuiteDe(issue))
            {
                case UI2RetourEnPartie.Suite.AvisDeMainReprise:
                {
                    var avis = UI2RetourEnPartie.Avis.MainReprise;
                    UI2AnnoncesDePartie.Montrer(avis,
                        UI2RetourEnPartie.TitreDeLAvis(avis, null, -1, langue),
                        UI2Strings.Resolve("ui2_annonce_main_texte", langue, string.Empty));
                    MarquerLaLecturePerimee();
                    break;
                }
                case UI2RetourEnPartie.Suite.ToastAbandon:
                    UI2Toasts.MontrerQuandLaPileSePose(
                        UI2CategorieDeToast.Systeme,
                        UI2Toast.Type.Info,
                        UI2Strings.Resolve("ui2_retour_abandon_titre", langue, "RECONNECTION STOPPED"),
                        UI2Strings.Resolve("ui2_retour_abandon_texte", langue, string.Empty));
                    break;
                case UI2RetourEnPartie.Suite.ToastDepart:
                    UI2Toasts.MontrerQuandLaPileSePose(
                        UI2CategorieDeToast.Systeme,
                        UI2Toast.Type.Info,
                        UI2Strings.Resolve("ui2_retour_depart_titre", langue, "YOU LEFT THE MATCH"),
                        UI2Strings.Resolve("ui2_retour_depart_texte", langue, string.Empty));
                    MarquerLaLecturePerimee();
                    break;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE issue=" +
                OnlineRejoinSession.Label(issue) + " suite=" + UI2RetourEnPartie.SuiteDe(issue));
        }

        /// <summary>
        /// Realtime of the last read sent. Negative infinity lets the first request through.
        /// </summary>
        private float derniereLectureDemandee = float.NegativeInfinity;

        /// Demande au backend la partie en cours, au plus une fois par intervalle minimal.
        /// Retourne false quand la demande n'a pas pu partir.
        public static bool DemanderLaPartieEnCours(string motif)
        {
            // Static entry point. The throttle lives on the bridge found by LePont, so nothing is
            // sent without a bridge or a coordinator.
            var coordinateur = OnlineRejoinCoordinator.Instance;
            var pont = LePont();
            if (coordinateur == null || pont == null) return false;

            // Un alt-tab, une fenêtre et la campagne elle-même redemandent aussitôt.
            // Une seule interrogation réseau par tranche.
            float maintenant = UnityEngine.Time.unscaledTime;
            // Example: a read at 10.0 s stores 10.0. A request at 11.5 s returns false without
            // reaching the coordinator, and one at 12.0 s passes and stores 12.0. The stamp is
            // taken before RefreshActiveMatch, so a refused refresh still uses up the window.
            if (maintenant - pont.derniereLectureDemandee < IntervalleMinimalDeLecture) return false;
            pont.derniereLectureDemandee = maintenant;

            // The return value is RefreshActiveMatch's own answer.
            bool partie = coordinateur.RefreshActiveMatch();
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE lecture=" +
                (partie ? "demandee" : "refusee") + " motif=" + motif);
            return partie;
        }

        /// Reprend la partie détectée. Refusé tant que l'Échauffement occupe le poste ; un
        /// refus redemande la lecture de la partie en cours.
        public static bool ReprendreLaPartieEnCours(string source)
        {
            // While EchauffementLocal.OccupeLePoste holds, nothing is asked of the coordinator and
            // no read is requested.
            if (EchauffementLocal.OccupeLePoste)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE reprendre=REFUSE source=" +
                    source + " cause=echauffement");
                return false;
            }

            var coordinateur = OnlineRejoinCoordinator.Instance;
            bool parti = coordinateur != null && coordinateur.JoinActiveMatch();
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE reprendre=" +
                (parti ? "parti" : "REFUSE") + " source=" + source + " match=" +
                (coordinateur != null && coordinateur.ActiveMatch != null
                    ? coordinateur.ActiveMatch.MatchId : "aucun"));

            // After a refused join, the active match is read again so home reflects the backend.
            // That read may itself be dropped by the throttle.
            if (!parti) DemanderLaPartieEnCours("reprendre-refuse");
            return parti;
        }

        // -------- Le contexte de l'accueil --------------------------------------------

        private bool sessionEtaitActive;

        /// Vrai le temps d'ignorer une lecture périmée.
        private bool lecturePerimee;
        /// <summary>
        /// Realtime at which the stale mark was set, compared with DelaiDeLecturePerimee.
        /// </summary>
        private float lecturePerimeeDepuis;

        /// Retombe quand une nouvelle lecture arrive ou que ce délai est écoulé.
        public const float DelaiDeLecturePerimee = 3f;

        private void MarquerLaLecturePerimee()
        {
            lecturePerimee = true;
            lecturePerimeeDepuis = UnityEngine.Time.unscaledTime;
        }

        /// <summary>
        /// The ActiveMatch object seen last. Only a different reference counts as a new read and
        /// clears the stale mark.
        /// </summary>
        private object derniereLectureVue;

        /// <summary>
        /// Prefers the bridge registered as session presenter and falls back to a scene search.
        /// Returns null when neither exists.
        /// </summary>
        internal static UI2GameBridge LePont()
        {
            var presentation = OnlineSessionPresentation.Presenter as UI2GameBridge;
            return presentation != null ? presentation : FindFirstObjectByType<UI2GameBridge>();
        }

        private void RafraichirLaPartieEnCoursALAccueil(
            OnlineRejoinCoordinator coordinateur)
        {
            // Keeps the home queue state in line with the detected match. Only Inactif is turned
            // into a match in progress, and only Reconnexion is withdrawn; other queue states are
            // left alone.
            bool session = NetworkMenuSessionRuntime.ClientActive;

            // La première frame où la session a disparu : la lecture connue ne vaut plus.
            if (sessionEtaitActive && !session)
            {
                MarquerLaLecturePerimee();
                DemanderLaPartieEnCours("fin-de-session");
            }
            sessionEtaitActive = session;

            var detectee = coordinateur != null ? coordinateur.ActiveMatch : null;
            // A new ActiveMatch object clears the stale mark at once; otherwise the mark drops
            // three seconds after it was set.
            if (!ReferenceEquals(detectee, derniereLectureVue))
            {
                derniereLectureVue = detectee;
                lecturePerimee = false;
            }
            // Example: the mark is set at 20.0 s while the ActiveMatch object stays the same. At
            // 22.9 s the match is still hidden from home; at 23.0 s the mark drops.
            if (lecturePerimee &&
                UnityEngine.Time.unscaledTime - lecturePerimeeDepuis >= DelaiDeLecturePerimee)
            {
                lecturePerimee = false;
            }

            // Nothing is held at home while a client session is active.
            bool doitTenir = coordinateur != null && !session &&
                UI2RetourEnPartie.AccueilProposeLaPartie(
                    detectee != null && !lecturePerimee, coordinateur.Active);

            var etat = UI2Matchmaking.Courant;
            if (doitTenir && etat == UI2Matchmaking.Etat.Inactif)
            {
                UI2Matchmaking.DeclarerPartieEnCours();
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE accueil=partie-en-cours match=" +
                    coordinateur.ActiveMatch.MatchId + " mode=" + coordinateur.ActiveMatch.Mode);
            }
            else if (!doitTenir && etat == UI2Matchmaking.Etat.Reconnexion)
            {
                UI2Matchmaking.RetirerLaPartieEnCours();
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE accueil=partie-retiree");
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            // Unity calls this on focus changes. A read is requested only when focus is gained
            // after initialization with the home screen open, and it still goes through the
            // throttle.
            var accueil = UI2Menus.Get("UI2EcrinScreen");
            if (!LeFocusRelitLaPartie(focus, initialized, accueil != null && accueil.IsOpen)) return;

            // Le backend fait foi.
            DemanderLaPartieEnCours("focus");
        }

        /// Faux hors de l'accueil.
        public static bool LeFocusRelitLaPartie(bool focus, bool initialise, bool accueilOuvert)
        {
            return focus && initialise && accueilOuvert;
        }

        private bool DemanderLeDepartVolontaire()
        {
            // Une deuxième demande n'envoie rien, mais la fermeture des écrans reste locale et immédiate.
            var coordinateur = OnlineRejoinCoordinator.Instance;
            // Returns true when a departure is already under way or was accepted. It returns false
            // when there is no coordinator or the request was refused, which lets
            // DemanderLeDepartDuMatch fall back to the cancel button.
            if (coordinateur != null && coordinateur.DepartureInProgress)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=quitter-match voie=depart-deja-en-cours");
                DismissMatchOverlays("depart-deja-en-cours");
                return true;
            }
            if (coordinateur == null || !coordinateur.RequestVoluntaryDeparture())
            {
                return false;
            }
            // On acceptance, the victory offer, match notices and match overlays are cleared at
            // once, before the backend acknowledges.
            PoserLOffre(false);
            UI2AnnoncesDePartie.ToutFermer();
            DismissMatchOverlays("depart-volontaire");
            UnityEngine.Debug.Log(
                "[BBBUI2] UI2_GAME_ROUTE action=quitter-match voie=depart-volontaire-97-3" +
                " finDuMatchHeberge=aucune retour=accueil-a-l-accuse");
            return true;
        }

        // -------- L'offre de victoire --------

        public static bool OffreDeVictoireCourante => offreDeVictoire;
        /// <summary>
        /// Static so that RevendiquerLaVictoire and OffreDeVictoireCourante work without an
        /// instance. It is set and cleared through PoserLOffre, except after a claim sent with no
        /// bridge.
        /// </summary>
        private static bool offreDeVictoire;

        /// Un nouveau runtime est une session neuve : l'offre de l'ancienne est oubliée.
        private PlayableOnlineRuntime runtimeDeLOffre;
        /// <summary>
        /// Device the offer was last painted for. A change triggers a repaint with the matching
        /// gesture.
        /// </summary>
        private UI2Peripherique.Genre peripheriqueDeLOffre;

        private void ObserverLOffreDeVictoire(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // Reads the offer from server notices. A new runtime instance drops any existing
            // offer. The offer is also cleared outside the Playing phase.
            var runtime = PlayableOnlineRuntime.Instance;
            if (!ReferenceEquals(runtime, runtimeDeLOffre))
            {
                runtimeDeLOffre = runtime;
                if (offreDeVictoire) PoserLOffre(false);
            }

            // `while` et non `if` : plusieurs avis peuvent arriver en un lot.
            if (runtime != null)
            {
                const int AvisMaximumParPasse = 16;
                ServerNoticeCode avis;
                int ecoutes = 0;
                // The counter is checked before TryConsumeServerNotice, so at most sixteen notices
                // are consumed per call, in arrival order. The last one wins: Offered followed by
                // Withdrawn in one batch leaves no offer.
                while (ecoutes++ < AvisMaximumParPasse && runtime.TryConsumeServerNotice(out avis))
                {
                    if (avis == ServerNoticeCode.VictoryOffered) PoserLOffre(true);
                    else if (avis == ServerNoticeCode.VictoryOfferWithdrawn) PoserLOffre(false);
                }
            }
            // L'offre s'éteint aussi hors de la partie.
            if (offreDeVictoire &&
                (runtime == null || phase != NetworkMenuSessionRuntime.SessionPhase.Playing))
            {
                PoserLOffre(false);
            }

            // Le geste affiché suit le périphérique courant.
            if (offreDeVictoire && UI2Peripherique.Courant != peripheriqueDeLOffre) PeindreLOffre();
        }

        private void PoserLOffre(bool active)
        {
            // Always repaints and forwards the flag to the match menu when it is open. The log is
            // written only on an actual change.
            bool aChange = offreDeVictoire != active;
            offreDeVictoire = active;
            PeindreLOffre();
            var menu = UI2Menus.Get("UI2MatchMenuScreen") as UI2MatchMenuScreen;
            if (menu != null && menu.IsOpen) menu.PoserLOffreDeVictoire(active);
            if (aChange)
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE offre-de-victoire=" +
                    (active ? "posee" : "retiree"));
        }

        private void PeindreLOffre()
        {
            // The device is recorded before painting. A controller shows the START prompt, touch
            // shows no key, and any other device shows ESC. Without an offer, the notice is
            // cleared.
            peripheriqueDeLOffre = UI2Peripherique.Courant;
            if (!offreDeVictoire)
            {
                UI2AnnoncesDePartie.PoserLOffre(false, null, null, null, null);
                return;
            }

            string langue = UI2Strings.CurrentLanguageCode();
            string verbe;
            switch (peripheriqueDeLOffre)
            {
                case UI2Peripherique.Genre.Manette:
                    verbe = UI2Strings.Resolve("ui2_prompt_start", langue, "START");
                    break;
                case UI2Peripherique.Genre.Tactile:
                    verbe = null;
                    break;
                default:
                    verbe = UI2Strings.Resolve("ui2_prompt_esc", langue, "ESC");
                    break;
            }

            UI2AnnoncesDePartie.PoserLOffre(
                true,
                UI2RetourEnPartie.TitreDeLAvis(UI2RetourEnPartie.Avis.OffreDeVictoire, null, -1, langue),
                UI2Strings.Resolve("ui2_annonce_victoire_texte", langue, string.Empty),
                verbe,
                UI2Strings.Resolve("ui2_annonce_victoire_geste", langue, "End match"));
        }

        /// Revendique la victoire sur l'offre ouverte. Seul le service crée l'offre.
        public static bool RevendiquerLaVictoire()
        {
            var pont = LePont();
            var runtime = PlayableOnlineRuntime.Instance;
            // Refused when no offer is open or no runtime exists, and the refusal is logged with
            // both flags.
            if (!offreDeVictoire || runtime == null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_RETOUR_EN_PARTIE victoire=REFUSEE offre=" +
                    (offreDeVictoire ? 1 : 0) + " runtime=" + (runtime != null ? 1 : 0));
                return false;
            }

            // Only a sent intent clears the offer. It goes through the bridge when one exists, so
            // the notice repaints; otherwise only the static flag changes. A failed send keeps the
            // offer.
            bool envoyee = runtime.ClientSendIntentNow(ClientIntentCode.ClaimVictory);
            if (envoyee && pont != null) pont.PoserLOffre(false);
            else if (envoyee) offreDeVictoire = false;

            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE victoire=" +
                (envoyee ? "revendiquee-97-4" : "ENVOI-REFUSE"));
            return envoyee;
        }

        // -------- "Un bot joue pour toi" --------

        private double botPourMoiDepuis = -1d;

        private void ObserverLeBotPourMoi(
            NetworkMenuSessionRuntime.SessionPhase phase, OnlineRejoinCoordinator coordinateur)
        {
            var runtime = PlayableOnlineRuntime.Instance;
            // Computes the raw condition and times how long it has held.
            // AvisDuBotPourToiAffichable then decides whether the notice shows.
            bool siegeBrut = runtime != null && UI2RetourEnPartie.BotJouePourMoi(
                phase, runtime.LocalSlot, runtime.BotControlledMask,
                coordinateur != null ? coordinateur.Stage : OnlineRejoinStage.Idle,
                coordinateur != null && coordinateur.Reconnecting);

            double maintenant = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // Any frame where the condition is false resets the start time, so the delay starts
            // again from zero next time.
            if (!siegeBrut) botPourMoiDepuis = -1d;
            else if (botPourMoiDepuis < 0) botPourMoiDepuis = maintenant;

            if (!UI2RetourEnPartie.AvisDuBotPourToiAffichable(siegeBrut, botPourMoiDepuis, maintenant))
            {
                if (botPourToiPeint)
                {
                    botPourToiPeint = false;
                    UI2AnnoncesDePartie.PoserLeBotPourToi(false, null, null);
                    UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE bot-pour-toi=retire siege=" +
                        (runtime != null ? runtime.LocalSlot : -1));
                }
                return;
            }

            // Le geste de reprise suit l'appareil et la langue.
            string langue = UI2Strings.CurrentLanguageCode();
            // Repainting is skipped while the notice is already up for the same device and the
            // same language.
            if (botPourToiPeint && UI2AnnoncesDePartie.BotPourToiAffiche &&
                peripheriqueDuBotPourToi == UI2Peripherique.Courant &&
                string.Equals(langueDuBotPourToi, langue, StringComparison.Ordinal)) return;

            peripheriqueDuBotPourToi = UI2Peripherique.Courant;
            langueDuBotPourToi = langue;
            bool pose = UI2AnnoncesDePartie.PoserLeBotPourToi(
                true,
                UI2Strings.Resolve(UI2RetourEnPartie.TermeDuTitreDeLAvis(
                    UI2RetourEnPartie.Avis.BotJouePourToi), langue, string.Empty),
                UI2Strings.Resolve(UI2RetourEnPartie.TermeDeLaReprise(peripheriqueDuBotPourToi),
                    langue, string.Empty));
            if (!botPourToiPeint)
                UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE bot-pour-toi=pose siege=" +
                    runtime.LocalSlot + " peripherique=" + peripheriqueDuBotPourToi + " pose=" + (pose ? 1 : 0));
            // The pose result is stored, so a notice that could not be placed is tried again next
            // frame.
            botPourToiPeint = pose;
        }
        /// <summary>
        /// State of the painted notice, compared each frame to avoid repainting.
        /// </summary>
        private bool botPourToiPeint;
        private UI2Peripherique.Genre peripheriqueDuBotPourToi;
        private string langueDuBotPourToi;

        // -------- Les avis de siège --------

        public bool PresentSeatNotice(
            OnlineSeatNoticeKind kind, int slot)
        {
            // SeatRestored becomes the player-back notice; every other kind is shown as a bot
            // replacement. The title uses the remembered seat name, or none when the seat only has
            // a generic label.
            var avis = kind == OnlineSeatNoticeKind.SeatRestored
                ? UI2RetourEnPartie.Avis.JoueurDeRetour
                : UI2RetourEnPartie.Avis.BotRemplace;
            string langue = UI2Strings.CurrentLanguageCode();
            bool montre = UI2AnnoncesDePartie.Montrer(avis,
                UI2RetourEnPartie.TitreDeLAvis(avis, NomDuSiege(slot, langue), slot, langue),
                UI2Strings.Resolve(UI2RetourEnPartie.TermeDuTexteDeLAvis(avis), langue,
                    string.Empty));
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_EN_PARTIE avis-de-siege=" + kind +
                " siege=" + slot + " pose=" + (montre ? 1 : 0));
            return montre;
        }

        /// <summary>
        /// Normalized display names per seat, and the raw strings they came from; six entries, one
        /// per seat.
        /// </summary>
        private readonly string[] nomsDesSieges = new string[6];
        private readonly string[] brutsDesSieges = new string[6];

        private string RetenirLeNomDuSiege(int slot, string nom)
        {
            // Slots outside 0 to 5 return null and store nothing. Normalization runs only when the
            // raw name differs from the stored one, so repeated calls with the same name cost one
            // comparison.
            if (slot < 0 || slot >= nomsDesSieges.Length) return null;
            if (!string.Equals(brutsDesSieges[slot], nom, StringComparison.Ordinal))
            {
                brutsDesSieges[slot] = nom;
                nomsDesSieges[slot] = SeatDisplayName.Normaliser(nom);
            }
            return nomsDesSieges[slot];
        }

        /// Par siège : le nom signé d'abord, sinon le pseudo du roster s'il est signable.
        internal void RetenirLesPseudosDeLaPresentation(
            MatchmadePresentationV25 presentation, InteractiveLobbyClient client,
            List<string> pseudos)
        {
            // Adds one entry per presentation seat, which may be null. The signed name from the
            // lobby client wins over the roster name.
            for (int i = 0; i < presentation.Seats.Length; i++)
            {
                string signe = NomSigneDuSiegeMatchmade(client, i);
                if (string.IsNullOrEmpty(signe))
                {
                    signe = UI2GameBridge.PseudoDuRosterSignable(presentation.Seats[i].DisplayName);
                }
                pseudos.Add(RetenirLeNomDuSiege(i, signe));
            }
        }

        /// <summary>
        /// LongueurMaximaleD71 caps both the character count in PseudoDuRosterSignableSansMemo and
        /// the escaped byte count in ClaimDuNomCommeLeBillet. CaracteresEnPlusD71 lists the only
        /// non-alphanumeric characters accepted.
        /// </summary>
        public const int LongueurMaximaleD71 = 64;
        public const string CaracteresEnPlusD71 = " _-.'";

        /// <summary>
        /// Six-entry cache, filled round-robin by PseudoDuRosterSignable.
        /// </summary>
        private static readonly MemoDuRoster[] memoDuRoster = new MemoDuRoster[6];
        private static int prochainMemoDuRoster;

        // -------- Le nom signable, mémorisé sur six entrées --------
        private struct MemoDuRoster
        {
            public string brut;
            public string signable;
        }

        internal static string PseudoDuRosterSignable(string pseudo)
        {
            // An empty input yields null without touching the cache.
            if (string.IsNullOrEmpty(pseudo)) return null;
            // Lookup is by reference: an equal string held in another instance misses and is
            // recomputed. Null results are cached as well.
            for (int i = 0; i < memoDuRoster.Length; i++)
                if (ReferenceEquals(memoDuRoster[i].brut, pseudo)) return memoDuRoster[i].signable;

            string resultat = PseudoDuRosterSignableSansMemo(pseudo);
            memoDuRoster[prochainMemoDuRoster] = new MemoDuRoster
            {
                brut = pseudo, signable = resultat
            };
            // Example: after six misses the index wraps to 0, so the seventh new name overwrites
            // the first entry.
            prochainMemoDuRoster = (prochainMemoDuRoster + 1) % memoDuRoster.Length;
            return resultat;
        }

        /// Le calcul sans mémorisation : lettres, chiffres et quelques signes seulement,
        /// longueur bornée, pas de blanc aux extrémités, nom déjà normalisé.
        private static string PseudoDuRosterSignableSansMemo(string pseudo)
        {
            // Example: "Ana-B" passes the character check and "Ana!" returns null. " Ana" passes
            // the character check but is refused by the leading-space test below.
            for (int i = 0; i < pseudo.Length; i++)
            {
                char caractere = pseudo[i];
                if (!char.IsLetterOrDigit(caractere) &&
                    CaracteresEnPlusD71.IndexOf(caractere) < 0) return null;
            }
            if (pseudo.Length > LongueurMaximaleD71 || pseudo[0] == ' ' ||
                pseudo[pseudo.Length - 1] == ' ') return null;
            if (!SeatDisplayName.EstNormalise(pseudo)) return null;
            // The final trim and cut also apply to accepted names, so the result can be shorter
            // than the input.
            return ClaimDuNomCommeLeBillet(pseudo);
        }

        /// Borne le nom comme le fait le billet : blancs retirés des deux côtés, au plus
        /// vingt-quatre caractères (une paire surrogate compte pour un), substitut isolé
        /// refusé, puis troncature jusqu'à tenir dans la longueur maximale en octets.
        internal static string ClaimDuNomCommeLeBillet(string nom)
        {
            // Trims whitespace on both ends and keeps at most 24 code points, rejecting a lone
            // surrogate among them. It then drops characters from the end until the JSON-escaped
            // UTF-8 length fits LongueurMaximaleD71, and trims again. Returns the same instance
            // when nothing was cut, and null when nothing is left. Example: "  Zoé  " keeps
            // indices 2 to 5, three code points with an escaped length of 4, giving "Zoé".
            if (nom == null) return null;
            int debut = 0;
            int fin = nom.Length;
            while (debut < fin && EstUnBlancDePython(nom[debut])) debut++;
            while (fin > debut && EstUnBlancDePython(nom[fin - 1])) fin--;
            int palier = debut;
            // palier walks over at most 24 code points, and a surrogate pair advances it by two
            // chars. Example: a 30-letter ASCII name keeps its first 24 letters.
            for (int essai = 0; palier < fin && essai < 24; essai++)
                palier += EstUnePaire(nom, palier, fin) ? 2 : 1;
            fin = palier;
            for (int i = debut; i < fin; i++)
            {
                if (EstUnePaire(nom, i, fin)) i++;
                else if (char.IsSurrogate(nom[i])) return null;
            }
            // A pair at the end is removed whole, so the cut never splits it.
            while (fin > debut && OctetsDuLitteral(nom, debut, fin) > LongueurMaximaleD71)
                fin -= fin - debut >= 2 && EstUnePaire(nom, fin - 2, fin) ? 2 : 1;
            while (debut < fin && EstUnBlancDePython(nom[debut])) debut++;
            while (fin > debut && EstUnBlancDePython(nom[fin - 1])) fin--;
            // The byte cut can expose trailing whitespace, which is why the second trim runs; an
            // all-blank result gives null.
            if (fin <= debut) return null;
            return debut == 0 && fin == nom.Length ? nom : nom.Substring(debut, fin - debut);
        }

        private static bool EstUnBlancDePython(char caractere)
        {
            // Adds the separators U+001C to U+001F to .NET whitespace.
            return char.IsWhiteSpace(caractere) ||
                   (caractere >= '\u001c' && caractere <= '\u001f');
        }

        private static bool EstUnePaire(string texte, int index, int fin)
        {
            // Both halves must lie before fin, so a high surrogate at the last kept position does
            // not count as a pair.
            return index + 1 < fin &&
                   char.IsHighSurrogate(texte[index]) && char.IsLowSurrogate(texte[index + 1]);
        }

        private static int OctetsDuLitteral(string texte, int debut, int fin)
        {
            // Counts the bytes of the text as a JSON string literal. Quote and backslash count 2,
            // short control escapes 2, other controls 6. The rest takes UTF-8 sizes: 1, 2, 4 for a
            // pair, and 3 otherwise, including a lone surrogate.
            int total = 0;
            for (int i = debut; i < fin; i++)
            {
                char caractere = texte[i];
                if (caractere == '"' || caractere == '\\') total += 2;
                else if (caractere < ' ')
                    total += caractere == '\b' || caractere == '\f' || caractere == '\n' ||
                             caractere == '\r' || caractere == '\t' ? 2 : 6;
                else if (caractere < 0x80) total += 1;
                else if (caractere < 0x800) total += 2;
                else if (EstUnePaire(texte, i, fin)) { total += 4; i++; }
                else total += 3;
            }
            return total;
        }

        /// Le nom signé d'un siège en partie matchmade, sans repli.
        internal static string NomSigneDuSiegeMatchmade(
            InteractiveLobbyClient client, int siege)
        {
            // Null unless the client has a custom game marked as matchmade.
            if (client == null || client.CustomGame == null || !client.CustomGame.Matchmade) return null;
            return client.NomDuSiege(siege);
        }

        internal void OublierLesNomsDesSieges(string motif)
        {
            // Clears both names and raw strings, so every later RetenirLeNomDuSiege call
            // recomputes. Called before a hosted, joined or matchmade game.
            Array.Clear(nomsDesSieges, 0, nomsDesSieges.Length);
            Array.Clear(brutsDesSieges, 0, brutsDesSieges.Length);
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=noms-des-sieges-oublies motif=" + motif);
        }

        public void RetainSignedSeatName(int slot, string signedName)
        {
            // Blank names are ignored, so a blank value never erases a kept name.
            if (string.IsNullOrWhiteSpace(signedName)) return;
            RetenirLeNomDuSiege(slot, signedName);
        }

        internal string NomDuSiege(int slot, string langue)
        {
            // Returns null for out-of-range slots, empty names, and the localized host and guest
            // labels (compared ignoring case), so notices show only real names.
            if (slot < 0 || slot >= nomsDesSieges.Length) return null;
            string nom = nomsDesSieges[slot];
            if (string.IsNullOrEmpty(nom)) return null;

            // Les libellés génériques d'hôte et d'invité ne sont pas des noms.
            string hote = UI2Strings.Resolve("ui2_lobby_siege_hote", langue, "HÔTE");
            string invite = UI2Strings.Resolve("ui2_lobby_siege_invite", langue, "INVITÉ");
            return string.Equals(nom, hote, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(nom, invite, StringComparison.OrdinalIgnoreCase) ? null : nom;
        }

        public static string NomServiEnPartie(int siege)
        {
            // Takes the local slot and the language from the runtime; returns null without a
            // runtime.
            var runtime = PlayableOnlineRuntime.Instance;
            return runtime != null
                ? NomServiEnPartie(OnlineSessionPresentation.Presenter as UI2GameBridge, siege,
                    runtime.LocalSlot, UI2Strings.CurrentLanguageCode())
                : null;
        }

        public static string NomServiEnPartie(
            UI2GameBridge pont, int siege, int siegeLocal, string langue)
        {
            // The local seat never gets a name, and no seat gets one without a bridge.
            return pont == null || siege == siegeLocal ? null : pont.NomDuSiege(siege, langue);
        }

        private void NoterLesSiegesDuFil(
            PlayableOnlineCustomGameSnapshot snapshot, byte masqueDesBots)
        {
            // For each of the six slots, records the account of other human players and the lobby
            // creature of the cast. Bots and the local seat get no account, and unoccupied slots
            // get an empty creature. The caller sets creaturesLobby before this runs.
            if (lobbyClient == null || snapshot == null) return;
            for (int slot = 0; slot < 6; slot++)
            {
                bool occupe = snapshot.IsOccupied(slot);
                bool bot = occupe && (masqueDesBots & (1 << slot)) != 0;
                bool moi = occupe && slot == lobbyClient.LocalSlot;

                // Le compte n'est lu que pour un autre joueur humain.
                int castDuFil = occupe ? snapshot.GetCastIndex(slot) : -1;
                string compteDuSiege = occupe && !bot && !moi ? lobbyClient.CompteDuSiege(slot) : null;
                UI2SiegesDuSalon.Noter(slot, compteDuSiege,
                    castDuFil >= 0 && castDuFil < creaturesLobby.Count ? creaturesLobby[castDuFil] : string.Empty, moi);
            }
        }

        /// L'ajout de bot n'existe pas en ligne : le bouton est caché sur chaque carte.
        private static void CacherLAjoutDeBot(UI2LobbyScreen screen)
        {
            // The button is made unusable and, when still active, hidden. This runs on each wiring
            // and after each snapshot, so recreated cards lose the button as well.
            if (screen == null) return;
            var cartes = screen.Cartes;
            if (cartes == null) return;
            for (int i = 0; i < cartes.Count; i++)
            {
                var carte = cartes[i];
                if (carte == null || carte.boutonAjouterBot == null) continue;
                carte.boutonAjouterBot.SetUsable(false);
                if (carte.boutonAjouterBot.gameObject.activeSelf) carte.boutonAjouterBot.gameObject.SetActive(false);
            }
        }

        private void CablageDeLaFinDeMatch()
        {
            // Wires the replay and rematch buttons of the results screen. Skipped when the screen
            // does not exist yet; RebrancherLesEcransActifs redoes it on each activation.
            var ecran = UI2Menus.Get("UI2ResultatsScreen") as UI2ResultatsScreen;
            if (ecran == null) return;
            Rebrancher(ecran.boutonRejouer, Rejouer);
            Rebrancher(ecran.boutonRevanche, DemanderLaRevanche);
        }

        /// Débranche puis rebranche un bouton précis, pour qu'un écran recréé garde son action.
        private static void Rebrancher(UI2ButtonStyle style, UnityAction action)
        {
            // RemoveAllListeners drops only listeners added from code. Listeners set in the
            // inspector stay and run alongside the new action.
            var bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton == null) return;
            bouton.onClick.RemoveAllListeners();
            bouton.onClick.AddListener(action);
        }

        private void RafraichirLeLobbyAutoritaire()
        {
            // Runs each frame once the client holds a seat in a custom game. It declares the host
            // code unless that code is the dash placeholder. Then, for each active lobby screen,
            // it applies the snapshot, enables Start only for the launch authority, shows the
            // reason text to others, and labels the ready prompt from the local ready flag.
            if (lobbyClient == null || lobbyClient.CustomGame == null || lobbyClient.LocalSlot < 0) return;
            if (!string.IsNullOrEmpty(networkMenu.OnlineHostCode) && networkMenu.OnlineHostCode != "—")
                UI2Stubs.DeclarerCodeDeLobbyRuntime(networkMenu.OnlineHostCode);
            var snapshot = lobbyClient.CustomGame;
            bool autorite = OnlineLobbyLaunchPolicy.CanOrderLaunch(lobbyClient.LocalSlot, snapshot);
            bool pret = snapshot.IsReady(lobbyClient.LocalSlot);
            string langue = UI2Strings.CurrentLanguageCode();

            for (int i = 0; i < lobbies.Length; i++)
            {
                var screen = lobbies[i];
                if (screen == null || !screen.gameObject.activeInHierarchy) continue;
                AppliquerLeSnapshotAuLobby(screen, snapshot);
                if (screen.boutonStart != null) screen.boutonStart.SetUsable(autorite);
                if (screen.startRaison != null)
                {
                    screen.startRaison.gameObject.SetActive(!autorite);
                    if (!autorite)
                        screen.startRaison.text = PhraseDAttenteDuLobby(lobbyClient.State,
                            snapshot.HasSelection(lobbyClient.LocalSlot),
                            OnlineLobbyLaunchPolicy.IsLaunchable(snapshot),
                            OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(lobbyClient.LocalSlot),
                            lobbyClient.Status, langue);
                }
                if (screen.promptPret != null)
                {
                    screen.promptPret.SetUsable(true);
                    if (screen.promptPret.label != null)
                        screen.promptPret.label.text = pret
                            ? UI2Strings.Resolve("ui2_lobby_annuler_pret", langue, "ANNULER PRÊT")
                            : UI2Strings.Resolve("ui2_lobby_pret", langue, "PRÊT");
                }
            }
        }

        // -------- Cycle de vie --------

        public static UI2GameBridge Attach(GameObject host)
        {
            // Returns the existing component when there is one, so a second call never adds a
            // duplicate.
            if (host == null) return null;
            var pont = host.GetComponent<UI2GameBridge>();
            return pont != null ? pont : host.AddComponent<UI2GameBridge>();
        }

        private void OnEnable()
        {
            // Installs this instance's busy check and resume handler in UI2Matchmaking and
            // registers as session presenter. The cosmetics handler is removed before it is added,
            // so re-enabling does not subscribe it twice.
            UI2Matchmaking.EngagementDeJeuEnCours = OccupePourLaFile;
            OnlineSessionPresentation.Register(this);
            UI2Cosmetiques.Change -= InvaliderLesTenuesMemorisees;
            UI2Cosmetiques.Change += InvaliderLesTenuesMemorisees;
            UI2Matchmaking.RepriseDeLaPartie = ReprendreLaPartieEnCours;
        }

        private void OnDisable()
        {
            // Statics are cleared only while they still point to this instance's method. Delegate
            // equality compares target and method, so a handler installed by another bridge
            // survives.
            if (UI2Matchmaking.EngagementDeJeuEnCours == new Func<bool>(OccupePourLaFile))
                UI2Matchmaking.EngagementDeJeuEnCours = null;
            OnlineSessionPresentation.Unregister(this);
            UI2Cosmetiques.Change -= InvaliderLesTenuesMemorisees;
            if (UI2Matchmaking.RepriseDeLaPartie == new Func<string, bool>(ReprendreLaPartieEnCours))
                UI2Matchmaking.RepriseDeLaPartie = null;
        }

        private IEnumerator Start()
        {
            // With the network menu disabled by NetMode, the bridge never initializes, and Update
            // does nothing.
            if (!NetMode.NetworkMenuEnabled)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE_REPLI_ATTENDU route=initialisation" +
                    " cause=menu-reseau-ferme-par-configuration fallback=ui2-demo detail=NetMode.NetworkMenuEnabled=false");
                yield break;
            }

            // Polls each frame in realtime, up to NetworkMenuWaitSeconds, until both the UIManager
            // and its network menu exist.
            float echeance = UnityEngine.Time.realtimeSinceStartup + NetworkMenuWaitSeconds;
            while (UnityEngine.Time.realtimeSinceStartup < echeance)
            {
                manager = Singleton<UIManager>.Instance;
                networkMenu = manager != null && manager.HasMenu(UIMenuBase.MenuType.Network)
                    ? manager.GetMenu(UIMenuBase.MenuType.Network) as UIMenuNetwork
                    : null;
                if (manager != null && networkMenu != null) break;
                yield return null;
            }
            if (manager == null || networkMenu == null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=initialisation cause=menu-reseau-absent fallback=ui2-demo");
                yield break;
            }

            // Wiring happens before initialized is set, so Update never runs against unwired
            // screens.
            CablageDesEcrans();
            AmorcerLaCapaciteEnLigneSansAfficherLeLegacy();
            initialized = true;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_BRIDGE_READY jouer=custom-lobby host=legacy-online join=legacy-online tab=playing-only");

            // Harness variables are read only after initialization. The join harness runs as its
            // own coroutine.
            string codeDeHarnais = UI2Dev.ReadGuardedEnvironmentVariable(DevJoinReadyEnvironmentVariable);
            if (!string.IsNullOrEmpty(codeDeHarnais))
                StartCoroutine(RejoindreEtSeDeclarerPretPourHarnais(codeDeHarnais));

            string revanches = UI2Dev.ReadGuardedEnvironmentVariable(DevRematchEnvironmentVariable);
            int total;
            // "0", negative values and non-numbers leave automatic rematches off.
            if (!string.IsNullOrEmpty(revanches) && int.TryParse(revanches, out total) && total > 0)
            {
                revanchesAutomatiquesRestantes = total;
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=revanches-armees total=" + total);
            }

            sortieEchapPourHarnais = !string.IsNullOrEmpty(
                UI2Dev.ReadGuardedEnvironmentVariable(DevEscapeAtEndEnvironmentVariable));
            if (sortieEchapPourHarnais)
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=sortie-echap-armee");
        }

        private IEnumerator RejoindreEtSeDeclarerPretPourHarnais(string codeBrut)
        {
            // Harness path. It normalizes the code, waits for the service, types the code into the
            // join field and runs Rejoindre. It then waits for a unique cast selection, sets
            // ready, and waits for the ready flag. Each wait is bounded by NetworkMenuWaitSeconds,
            // and each refusal logs an error and clears devAutomationEnCours.
            devAutomationEnCours = true;
            string code;
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(codeBrut, out code))
            {
                devAutomationEnCours = false;
                UnityEngine.Debug.LogError("[BBBUI2] UI2_GAME_AUTOMATION status=refuse cause=code-invalide");
                yield break;
            }

            float echeance = UnityEngine.Time.realtimeSinceStartup + NetworkMenuWaitSeconds;
            while (UnityEngine.Time.realtimeSinceStartup < echeance &&
                   (networkMenu == null || !networkMenu.OnlineMatchesAvailable))
                yield return null;

            if (networkMenu == null || !networkMenu.OnlineMatchesAvailable || join == null ||
                join.saisie == null || join.saisie.champ == null)
            {
                devAutomationEnCours = false;
                UnityEngine.Debug.LogError("[BBBUI2] UI2_GAME_AUTOMATION status=refuse cause=service-ou-saisie-indisponible");
                yield break;
            }

            join.saisie.champ.text = code;
            join.saisie.Rafraichir();
            // Yielding the enumerator resumes this coroutine only after Rejoindre has finished its
            // seat wait.
            yield return Rejoindre();

            echeance = UnityEngine.Time.realtimeSinceStartup + NetworkMenuWaitSeconds;
            while (UnityEngine.Time.realtimeSinceStartup < echeance && lobbyClient != null &&
                   lobbyClient.CustomGame != null &&
                   !SelectionLocaleUnique(lobbyClient.CustomGame, lobbyClient.LocalSlot))
                yield return null;

            // Because of short-circuit evaluation, SetReady is sent only when a seat, a game and a
            // unique selection all exist.
            if (lobbyClient == null || lobbyClient.LocalSlot < 0 || lobbyClient.CustomGame == null ||
                !SelectionLocaleUnique(lobbyClient.CustomGame, lobbyClient.LocalSlot) ||
                !lobbyClient.SetReady(true))
            {
                devAutomationEnCours = false;
                UnityEngine.Debug.LogError("[BBBUI2] UI2_GAME_AUTOMATION status=refuse cause=pret-impossible");
                yield break;
            }

            echeance = UnityEngine.Time.realtimeSinceStartup + NetworkMenuWaitSeconds;
            while (UnityEngine.Time.realtimeSinceStartup < echeance && lobbyClient.CustomGame != null &&
                   !lobbyClient.CustomGame.IsReady(lobbyClient.LocalSlot))
                yield return null;

            // Logs ready or expired depending on the last snapshot's ready flag for the local
            // slot.
            bool pret = lobbyClient.CustomGame != null && lobbyClient.CustomGame.IsReady(lobbyClient.LocalSlot);
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=" + (pret ? "pret" : "expire") +
                " action=rejoindre code=" + code + " slot=" + lobbyClient.LocalSlot);
        }

        private void CablageDesEcrans()
        {
            // Screens are looked up once here; RebrancherLesEcransActifs rewires them again on
            // each activation.
            ecrin = UI2Menus.Get("UI2EcrinScreen") as UI2EcrinScreen;
            join = UI2Menus.Get("UI2JoinScreen") as UI2JoinScreen;
            account = UI2Menus.Get("UI2AccountScreen") as UI2AccountScreen;
            social = UI2Menus.Get("UI2SocialScreen") as UI2SocialScreen;
            lobbySettings = UI2Menus.Get("UI2LobbySettingsScreen") as UI2LobbySettingsScreen;
            lobbies = new[]
            {
                UI2Menus.Get("UI2LobbyScreen") as UI2LobbyScreen,
                UI2Menus.Get("UI2LobbyDuosScreen") as UI2LobbyScreen,
                UI2Menus.Get("UI2LobbyTriosScreen") as UI2LobbyScreen,
            };

            // Host and join go through DemarrerOperation, so a click during an operation or while
            // EchauffementLocal holds the station does nothing.
            if (join != null)
                RebrancherLEcranRejoindre(join,
                    () => DemarrerOperation(Heberger()),
                    () => DemarrerOperation(Rejoindre()));

            for (int i = 0; i < lobbies.Length; i++) CablageDuLobby(lobbies[i]);

            if (lobbySettings != null)
                Rebrancher(lobbySettings.boutonConfirmer, ConfirmerLesReglagesDuLobby);

            CablageDeLaFinDeMatch();
            InstallerLaFermetureHorsModale();

            var titre = UI2Menus.Get("UI2TitleScreen") as UI2TitleScreen;
            // The title exit quarantine component is added only when the title screen does not
            // already have one.
            if (titre != null && titre.GetComponent<UI2TitleExitQuarantine>() == null)
                titre.gameObject.AddComponent<UI2TitleExitQuarantine>();
        }

        private void CablageDuLobby(UI2LobbyScreen screen)
        {
            if (screen == null) return;
            // The delegate is created once and reused for every lobby screen.
            if (situationDuDepartEnLigne == null) situationDuDepartEnLigne = SituationDuDepartEnLigne;
            screen.situationEnLigne = situationDuDepartEnLigne;
            Rebrancher(screen.boutonCopier, CopierLeCodeAutoritaire);
            Rebrancher(screen.boutonReglages, OuvrirLesReglagesDuLobbyEnLigne);
            Rebrancher(screen.boutonStart, LancerLaPartie);
            Rebrancher(screen.promptPret, BasculerPret);
            CacherLAjoutDeBot(screen);
            if (screen.boutonsJoin == null) return;
            for (int i = 0; i < screen.boutonsJoin.Length; i++)
            {
                // equipe is copied on each iteration, so each closure keeps its own team: button 0
                // joins team 1 and button 2 joins team 3.
                int equipe = i + 1;
                Rebrancher(screen.boutonsJoin[i], () => RejoindreLEquipe(equipe));
            }
        }

        private UI2LobbyScreen.Depart SituationDuDepartEnLigne()
        {
            var client = lobbyClient;
            // Without a seat in a custom game, the screen's session-based answer is used.
            // Otherwise the answer depends on whether the local slot has launch authority, whether
            // another seat is occupied, and whether the lobby survives the host leaving.
            if (client == null || client.CustomGame == null || client.LocalSlot < 0)
                return UI2LobbyScreen.SituationDeLaSession();
            int slot = client.LocalSlot;
            byte occupes = client.CustomGame.OccupiedMask;
            return UI2LobbyScreen.DepartDe(
                OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(slot),
                NetworkMenuRuntimeController.AutresSiegesOccupes(slot, occupes) > 0,
                NetworkMenuRuntimeController.LeSalonSurvitAuDepartDeLHote(slot, occupes));
        }

        internal static string LibelleDuSiege(bool occupe, bool bot, int slot, int monSiege, string monPseudo, string langue)
        {
            // Vacant and bot seats get an empty label, the local seat gets its own pseudo, slot 0
            // gets the host label, and any other slot gets the guest label. Example: slot 3, human
            // and not local, gives the guest label.
            if (!occupe || bot) return string.Empty;
            if (slot == monSiege) return monPseudo;
            return slot != 0
                ? UI2Strings.Resolve("ui2_lobby_siege_invite", langue, "INVITÉ")
                : UI2Strings.Resolve("ui2_lobby_siege_hote", langue, "HÔTE");
        }

        /// <summary>
        /// Compared by exact ordinal equality with the client's status to detect a cancelled
        /// launch.
        /// </summary>
        private const string StatutLancementAnnule =
            "Lancement annulé : la composition du lobby a changé. Relancez la partie.";

        internal static string PhraseDAttenteDuLobby(InteractiveLobbyClientState etat, bool selectionRecue,
            bool lancable, bool autorite, string statutDuClient, string langue)
        {
            // Order matters. While joining, the text depends only on whether the selection
            // arrived. A cancelled launch always shows the cancel text. While joined, a roster
            // that cannot launch shows the waiting text, and a launchable one shows the
            // host-launches text to non-authorities. Otherwise the raw status is returned, and it
            // also serves as the fallback for every lookup.
            if (etat == InteractiveLobbyClientState.Joining)
            {
                return selectionRecue
                    ? UI2Strings.Resolve("ui2_lobby_statut_confirmer", langue, statutDuClient)
                    : UI2Strings.Resolve("ui2_lobby_statut_envoi", langue, statutDuClient);
            }
            bool annule = string.Equals(statutDuClient, StatutLancementAnnule, StringComparison.Ordinal);
            if (etat == InteractiveLobbyClientState.Joined && !annule)
            {
                if (!lancable) return UI2Strings.Resolve("ui2_lobby_statut_attente", langue, statutDuClient);
                if (!autorite) return UI2Strings.Resolve("ui2_lobby_statut_hote_lance", langue, statutDuClient);
            }
            if (annule) return UI2Strings.Resolve("ui2_lobby_statut_lancement_annule", langue, statutDuClient);
            return statutDuClient;
        }

        /// Initialise le menu réseau existant sans lui voler la sélection.
        private void AmorcerLaCapaciteEnLigneSansAfficherLeLegacy()
        {
            // Init may move the selection, so the selected object is saved and put back. Nothing
            // is restored when there is no EventSystem.
            var selection = manager.eventSystem != null ? manager.eventSystem.currentSelectedGameObject : null;
            networkMenu.Init();
            if (manager.eventSystem != null) manager.SetSelectedGameObject(selection);
        }

        private NetworkMenuRuntimeController ControleurResolu()
        {
            // The memo is refreshed when it is missing or sits on another GameObject;
            // TryGetComponent sets it to null when the component is absent.
            if (manager == null) return null;
            if (controleurMemo == null || controleurMemo.gameObject != manager.gameObject)
                manager.TryGetComponent<NetworkMenuRuntimeController>(out controleurMemo);
            return controleurMemo;
        }

        private void Update()
        {
            // Order within each frame: refresh the client and the screen wiring, queue
            // transitions, tab and emote arming, then the per-topic refreshes, with the rejoin
            // refresh last. The end-of-match coroutine is started after all of them.
            if (!initialized) return;

            // lobbyClient follows the manager's GameObject, and is dropped when the manager is
            // gone.
            if (manager == null) lobbyClient = null;
            else if (lobbyClient == null || lobbyClient.gameObject != manager.gameObject)
                manager.TryGetComponent<InteractiveLobbyClient>(out lobbyClient);

            RebrancherLesEcransActifs();

            var file = UI2Matchmaking.Courant;
            if (file != etatDeLaFileVu)
            {
                // A queue exit without a match makes key preparation possible again, so it is
                // tried.
                if (SortieDeFileSansPartie(etatDeLaFileVu, file)) PreparerLaClefAuRepos("sortie-de-file");
                etatDeLaFileVu = file;
            }
            // A deferred preparation is retried each frame until PreparationDeClefPermise allows
            // it.
            if (preparationDeClefDifferee) PreparerLaClefAuRepos("differee");

            var phase = NetworkMenuSessionRuntime.Phase;
            bool armer = DoitArmerLeTab(phase);
            if (armer != tabArme)
            {
                tabArme = armer;
                UI2TabMaintenu.Armer(tabArme);
            }
            if (armer != emotesArmees)
            {
                emotesArmees = armer;
                UI2CoucheDesEmotes.Armer(emotesArmees);
            }

            // A network-signalled end stops state publication in RafraichirLEtatDeMatch and starts
            // FinirLaPartie at the end of this Update.
            bool finSignalee = phase == NetworkMenuSessionRuntime.SessionPhase.Playing &&
                               PlayableOnlineMatchBootstrap.OnlineMatchEndAwaitsPresentation;
            SurveillerLeDebutDeLaPartie(phase);
            RafraichirLEtatDeMatch(phase, finSignalee);
            ObserverLeTabDePreuve(phase);
            RafraichirLeLobbyAutoritaire();
            SurveillerLaSortieDuLobby(phase);
            RafraichirLeSalonDeRevanche(phase);
            RafraichirLesEcransApresChangementDeSource();
            RafraichirLeStatutDuCompte();
            RafraichirLAccueilEtLEntree();
            SurveillerLaRouteMatchmade();
            FermerLaPresentationQuandDecouverte();
            RafraichirLaPresentation();
            SurveillerLeMatchPretSansSuite();
            RafraichirLeRetourEnPartie(phase);

            // finDePartie stays set until the coroutine ends, so one end signal starts it only
            // once.
            if (finSignalee && finDePartie == null) finDePartie = StartCoroutine(FinirLaPartie());
        }

        public static bool DoitArmerLeTab(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // Tab and emotes are armed together, and only during Playing.
            return phase == NetworkMenuSessionRuntime.SessionPhase.Playing;
        }

        // -------- La route matchmade --------

        private void LireLeVerdictDeLaRouteMatchmade()
        {
            // There is nothing to read unless a matchmade take is in flight. A vanished controller
            // ends the flight as a named failure. Engaged is announced once. Match start, failure
            // and idle each end the flight, and only failure names an error. Any other phase keeps
            // waiting.
            if (!priseMatchmadeEnVol) return;
            var controleur = manager == null ? null : ControleurResolu();
            if (controleur == null)
            {
                priseMatchmadeEnVol = false;
                NommerLEchecMatchmade("controleur-reseau-disparu");
                return;
            }

            var etape = controleur.MatchmadeJoin;
            if (etape == NetworkMenuRuntimeController.MatchmadeJoinPhase.Engaged)
            {
                if (!connexionEngageeAnnoncee)
                {
                    connexionEngageeAnnoncee = true;
                    UI2MatchmadeHandoff.MarquerConnexionEngagee(derniereChargeMatchmade);
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade-engagee code=" +
                        derniereChargeMatchmade + " consequence=la-file-polle-jusqu-au-match-start");
                }
            }
            else if (etape == NetworkMenuRuntimeController.MatchmadeJoinPhase.MatchStartRecu)
            {
                priseMatchmadeEnVol = false;
                connexionEngageeAnnoncee = false;
                UI2MatchmadeHandoff.MarquerMatchStartRecu(derniereChargeMatchmade);
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade-match-start code=" +
                    derniereChargeMatchmade + " consequence=la-file-peut-fermer-sa-conversation");
            }
            else if (etape == NetworkMenuRuntimeController.MatchmadeJoinPhase.Failed)
            {
                priseMatchmadeEnVol = false;
                connexionEngageeAnnoncee = false;
                NommerLEchecMatchmade(controleur.MatchmadeJoinFailure);
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=matchmade cause=" +
                    controleur.MatchmadeJoinFailure + " consequence=la-file-continue-a-poller");
            }
            else if (etape == NetworkMenuRuntimeController.MatchmadeJoinPhase.Idle)
            {
                priseMatchmadeEnVol = false;
                connexionEngageeAnnoncee = false;
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade-annulee code=" +
                    derniereChargeMatchmade + " consequence=aucun-echec-nomme");
            }
        }

        private void SurveillerLaRouteMatchmade()
        {
            // The abandon request is handled first, then the verdict of the current flight, and
            // only then is a new payload taken.
            ExecuterLAbandonDemandeParLaFile();
            LireLeVerdictDeLaRouteMatchmade();
            if (!UI2MatchmadeHandoff.EnAttente) return;

            var controleur = manager == null ? null : ControleurResolu();
            if (manager == null || controleur == null)
            {
                // Without a manager or controller the payload stays queued, and the warning is
                // logged once.
                if (!attenteMatchmadeDite)
                {
                    attenteMatchmadeDite = true;
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=matchmade cause=" +
                        (manager == null ? "pont-non-lie" : "controleur-reseau-absent") +
                        " consequence=charge-en-attente-personne-ne-la-consomme");
                }
                return;
            }

            UI2MatchmadeHandoff.Charge charge;
            if (!UI2MatchmadeHandoff.TryPrendre(out charge)) return;

            // A new matchmade game starts with fresh seat names.
            OublierLesNomsDesSieges("partie-matchmade-neuve");
            derniereChargeMatchmade = charge.Code;
            // A refused start names the failure from the controller, or connexion-refusee when it
            // gave none, and also opens the network alert.
            if (!controleur.BeginMatchmadeSession(charge.Hote, charge.Port, charge.Billet, charge.Clef, charge.IdentiteDuServeur))
            {
                priseMatchmadeEnVol = false;
                NommerLEchecMatchmade(string.IsNullOrEmpty(controleur.MatchmadeJoinFailure)
                    ? "connexion-refusee" : controleur.MatchmadeJoinFailure);
                EchecReseau("matchmade", "attente-siege-epuisee");
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=matchmade cause=connexion-refusee code=" + charge.Code);
                return;
            }

            // Success marks the flight and opens the presentation screen; any deferred close of
            // that screen is dropped.
            priseMatchmadeEnVol = true;
            presentationAFermerQuandDecouverte = false;
            UI2Menus.Open("UI2PresentationScreen");
            // Only the ticket's length is logged, not its content.
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade code=" + charge.Code +
                " hote=" + charge.Hote + ":" + charge.Port + " billet=" + charge.Billet.Length +
                "car source=file-casual");
        }

        private void ExecuterLAbandonDemandeParLaFile()
        {
            string cause;
            // Runs only when the queue left an abandon request, and the request is ignored once
            // match start has been received.
            if (!UI2MatchmadeHandoff.TryPrendreLAbandon(out cause)) return;

            var controleur = ControleurResolu();
            if (controleur != null &&
                controleur.MatchmadeJoin == NetworkMenuRuntimeController.MatchmadeJoinPhase.MatchStartRecu)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE action=matchmade-abandon-ignore cause=" +
                    cause + " raison=match-start-deja-recu");
                return;
            }

            // The flight ends locally whether or not the controller had a route to cut. The
            // presentation closes only when it is on top; when it is covered, the close waits for
            // FermerLaPresentationQuandDecouverte.
            bool coupee = controleur != null && controleur.AbandonnerLaRouteMatchmade(cause);
            priseMatchmadeEnVol = false;
            connexionEngageeAnnoncee = false;

            string presentation = "absente";
            var ecran = UI2Menus.Get("UI2PresentationScreen") as UI2PresentationScreen;
            if (ecran != null && UI2Menus.IsScreenOpen(ecran))
            {
                if (ReferenceEquals(UI2Menus.SommetOuvert(), ecran))
                {
                    UI2Menus.CloseTop();
                    presentation = "fermee";
                }
                else
                {
                    presentationAFermerQuandDecouverte = true;
                    presentation = "recouverte-fermeture-differee";
                }
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade-abandon cause=" + cause +
                " route=" + (coupee ? "coupee" : "deja-close") + " presentation=" + presentation);
        }

        private void FermerLaPresentationQuandDecouverte()
        {
            // Closes the presentation that an abandon left covered, once it is on top and not
            // already leaving. If the screen was closed some other way, the request is dropped.
            if (!presentationAFermerQuandDecouverte) return;
            var ecran = UI2Menus.Get("UI2PresentationScreen") as UI2PresentationScreen;
            if (ecran == null || !UI2Menus.IsScreenOpen(ecran))
            {
                presentationAFermerQuandDecouverte = false;
                return;
            }
            if (!ReferenceEquals(UI2Menus.SommetOuvert(), ecran) || UI2Transitions.EstEnSortie(ecran)) return;

            presentationAFermerQuandDecouverte = false;
            UI2Menus.CloseTop();
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=matchmade-abandon presentation=fermee-apres-recouvrement");
        }

        private static void NommerLEchecMatchmade(string cause)
        {
            // Marks the handoff failure, then tells matchmaking that the connection failed.
            UI2MatchmadeHandoff.MarquerEchecNomme(cause);
            UI2Matchmaking.PoserLEchecDeLaConnexion();
        }

        // -------- L'écran de présentation --------

        private void RafraichirLaPresentation()
        {
            // Runs each frame. When the screen is closed, the outfit cache and the posed snapshot
            // are forgotten. Otherwise it builds pseudos, fallback creatures from cast indices,
            // creatures to place from published loadouts, and display names, then calls Preparer
            // only when something changed.
            var ecran = UI2Menus.Get("UI2PresentationScreen") as UI2PresentationScreen;
            if (ecran == null || !UI2Menus.IsScreenOpen(ecran) || manager == null)
            {
                OublierLesTenuesDeLaPresentation();
                presentationPosee = false;
                return;
            }

            var controleur = ControleurResolu();
            if (controleur == null) return;

            var presentation = controleur.MatchmadePresentation;
            if (presentation == null || presentation.Seats == null)
            {
                // No presentation yet: sends a placeholder with six seats, no remaining time and
                // no data.
                ecran.Preparer(null, null, controleur.MatchmadeLocalSlot, 6, 0d, false, null, null, null);
                return;
            }

            if (creaturesLobby == null) creaturesLobby = UI2CreatureCatalog.NomsConnus();

            var pseudos = TamponDePresentation(ref pseudosDeLaPresentation);
            var creatures = TamponDePresentation(ref creaturesDeLaPresentation);
            var aPoser = TamponDePresentation(ref aPoserDeLaPresentation);
            var replis = TamponDePresentation(ref replisDeLaPresentation);
            int siegeLocal = controleur.MatchmadeLocalSlot;

            RetenirLesPseudosDeLaPresentation(presentation, lobbyClient, pseudos);

            for (int i = 0; i < presentation.Seats.Length; i++)
            {
                int cast = presentation.Seats[i].CastIndex;
                replis.Add(cast >= 0 && cast < creaturesLobby.Count ? creaturesLobby[cast] : string.Empty);
            }

            var tenues = TenuesDesSieges(replis, siegeLocal);
            for (int i = 0; i < replis.Count; i++)
            {
                string repli = replis[i];
                // The creature comes from the seat's published appearance, with the cast creature
                // as fallback. The display name falls back from the catalog to the studio name,
                // then to the cast creature.
                string creature = UI2LoadoutsDAutrui.CreatureDe(
                    OnlineSeatTenue.ApparenceDe(OnlineMatchmadeLoadouts.Get(i)), repli);
                aPoser.Add(creature);
                string affichable = UI2CreatureCatalog.NomAffichable(creature);
                if (string.IsNullOrEmpty(affichable)) affichable = UI2CreaturesDeStudio.NomServi(creature);
                creatures.Add(string.IsNullOrEmpty(affichable) ? repli : affichable);
            }

            // Requests character packages for the other seats and preloads seat pieces before the
            // screen is prepared.
            DemanderLesPersonnagesDeLaPresentation(replis.Count, siegeLocal);
            OnlineSeatPieces.PrechargerPendantLaPresentation(siegeLocal, OnlineSeatCorps.CapaciteCroiseeDesPiecesDuMatch);

            // The served remaining time is corrected by the realtime elapsed since the
            // presentation arrived. Example: 8000 ms served and received 1.5 s ago leaves 6.5 s; a
            // negative result is sent as 0.
            double restantServi = presentation.RemainingMilliseconds / 1000d;
            double ecoule = UnityEngine.Time.realtimeSinceStartupAsDouble - controleur.MatchmadePresentationReceivedAtRealtime;
            double restant = restantServi - ecoule;

            // The remaining time is not part of the comparison, so it is sent only when other
            // content changes.
            if (PresentationDejaPosee(pseudos, creatures, aPoser, tenues, siegeLocal, presentation.Seats.Length)) return;
            RetenirLaPresentationPosee(pseudos, creatures, aPoser, tenues, siegeLocal, presentation.Seats.Length);
            ecran.Preparer(pseudos, creatures, siegeLocal, presentation.Seats.Length,
                restant > 0d ? restant : 0d, true, aPoser, tenues, replis);
        }

        private static List<string> TamponDePresentation(ref List<string> tampon)
        {
            // The list is created once with room for six, then cleared on every later call.
            if (tampon == null) tampon = new List<string>(6);
            else tampon.Clear();
            return tampon;
        }

        private bool PresentationDejaPosee(List<string> pseudos, List<string> creatures, List<string> aPoser,
            IList<UI2Tenue> tenues, int siegeLocal, int sieges)
        {
            // The seat count, the local seat, the three string lists and each outfit (by Equals)
            // must all match the last posed values.
            if (!presentationPosee || siegeLocal != siegeLocalPose || sieges != siegesPoses ||
                !MemesChaines(pseudos, pseudosPoses) || !MemesChaines(creatures, creaturesPosees) ||
                !MemesChaines(aPoser, aPoserPoses))
                return false;

            int nombre = tenues != null ? tenues.Count : 0;
            if (nombre != tenuesPosees.Count) return false;
            for (int i = 0; i < nombre; i++)
                if (!tenues[i].Equals(tenuesPosees[i])) return false;
            return true;
        }

        private void RetenirLaPresentationPosee(List<string> pseudos, List<string> creatures, List<string> aPoser,
            IList<UI2Tenue> tenues, int siegeLocal, int sieges)
        {
            // Copies the values rather than keeping the lists, because those lists are cleared and
            // refilled every frame.
            Copier(pseudos, pseudosPoses);
            Copier(creatures, creaturesPosees);
            Copier(aPoser, aPoserPoses);
            tenuesPosees.Clear();
            for (int i = 0; tenues != null && i < tenues.Count; i++) tenuesPosees.Add(tenues[i]);
            siegeLocalPose = siegeLocal;
            siegesPoses = sieges;
            presentationPosee = true;
        }

        private static bool MemesChaines(List<string> valeurs, List<string> posees)
        {
            // A null list counts as empty and null entries as empty strings, matching how Copier
            // stores them.
            int nombre = valeurs != null ? valeurs.Count : 0;
            if (nombre != posees.Count) return false;
            for (int i = 0; i < nombre; i++)
                if (!string.Equals(valeurs[i] ?? string.Empty, posees[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private static void Copier(List<string> valeurs, List<string> posees)
        {
            posees.Clear();
            for (int i = 0; valeurs != null && i < valeurs.Count; i++) posees.Add(valeurs[i] ?? string.Empty);
        }

        private IList<UI2Tenue> TenuesDesSieges(IList<string> replis, int siegeLocal)
        {
            // Returns the cached list when the published mask, the local seat, the local fallback
            // and every per-seat source, fallback and appearance are unchanged. Otherwise a seat
            // with a served loadout gets its outfit with seat placements, the local seat without
            // one gets its fallback outfit, and other seats get the bare outfit.
            byte masque = OnlineMatchmadeLoadouts.PublishedSeatMask;
            string repliLocal = siegeLocal >= 0 && siegeLocal < replis.Count ? replis[siegeLocal] : string.Empty;
            if (tenuesDesSieges.Count == replis.Count && masque == masqueDesTenues &&
                siegeLocal == siegeLocalDesTenues &&
                string.Equals(repliLocal, repliLocalDesTenues, StringComparison.Ordinal) &&
                ContenuDesTenuesIdentique(replis))
                return tenuesDesSieges;

            masqueDesTenues = masque;
            siegeLocalDesTenues = siegeLocal;
            repliLocalDesTenues = repliLocal;
            tenuesDesSieges.Clear();
            for (int i = 0; i < replis.Count; i++)
            {
                var source = OnlineMatchmadeLoadouts.Get(i);
                sourcesDesTenues[i] = source;
                replisDesTenues[i] = replis[i];
                apparencesDesTenues[i] = OnlineSeatApparences.Get(i);
                if (source.Servi)
                    tenuesDesSieges.Add(OnlineSeatTenue.AvecLesPlacementsDuSiege(OnlineSeatTenue.TenueDe(source), i));
                else
                    tenuesDesSieges.Add(i == siegeLocal ? UI2Tenue.De(replis[i]) : UI2Tenue.Nue);
            }
            return tenuesDesSieges;
        }

        private void InvaliderLesTenuesMemorisees()
        {
            // Emptying the list makes its count differ from the seat count, so the next
            // TenuesDesSieges call rebuilds.
            tenuesDesSieges.Clear();
        }

        private bool ContenuDesTenuesIdentique(IList<string> replis)
        {
            for (int i = 0; i < replis.Count; i++)
            {
                // Loadouts are compared by Equals, fallbacks by ordinal text, and appearances by
                // reference.
                if (!OnlineMatchmadeLoadouts.Get(i).Equals(sourcesDesTenues[i]) ||
                    !string.Equals(replis[i], replisDesTenues[i], StringComparison.Ordinal) ||
                    !ReferenceEquals(OnlineSeatApparences.Get(i), apparencesDesTenues[i]))
                    return false;
            }
            return true;
        }

        private void OublierLesTenuesDeLaPresentation()
        {
            // Skips the reset when nothing is cached and no package request is recorded.
            if (tenuesDesSieges.Count == 0 && !paquetsDemandesUneFois) return;
            tenuesDesSieges.Clear();
            masqueDesTenues = 0;
            siegeLocalDesTenues = -2;
            repliLocalDesTenues = string.Empty;
            masqueDesPaquetsDemandes = 0;
            paquetsDemandesUneFois = false;
        }

        private void DemanderLesPersonnagesDeLaPresentation(int sieges, int siegeLocal)
        {
            // Requests are made once per published seat mask, and the local seat is skipped. The
            // mask is recorded before the package and backend checks, so when either is missing
            // nothing is retried until the mask changes.
            byte masque = OnlineMatchmadeLoadouts.PublishedSeatMask;
            if (paquetsDemandesUneFois && masque == masqueDesPaquetsDemandes) return;
            masqueDesPaquetsDemandes = masque;
            paquetsDemandesUneFois = true;
            if (!UI2PaquetsDePersonnage.Ouvert) return;
            if (UI2BackendClient.Courant == null) return;
            for (int i = 0; i < sieges; i++)
            {
                if (i == siegeLocal) continue;
                UI2PaquetsDePersonnage.Acquerir(
                    OnlineSeatTenue.ApparenceDe(OnlineMatchmadeLoadouts.Get(i)).personnage);
            }
        }

        // -------- La partie en cours --------

        public static bool NoterLaFileALAttestation(ref bool dejaNotee)
        {
            // Returns true on the first call after the flag was cleared and false afterwards.
            // SurveillerLeDebutDeLaPartie clears the flag on return to the menu.
            if (dejaNotee) return false;
            dejaNotee = true;
            return true;
        }

        private void SurveillerLeDebutDeLaPartie(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // A held rejoin counts as in progress, so a reconnection does not look like a return
            // to the menu. Only edges act: entering signals content and telemetry and drops the
            // last result; leaving signals the menu and allows the next attestation.
            bool enCours = phase == NetworkMenuSessionRuntime.SessionPhase.Playing ||
                           NetworkMenuSessionRuntime.RejoinHoldsMatch;
            if (enCours == partieEnCours) return;
            partieEnCours = enCours;
            if (enCours)
            {
                ContentUpdateSession.SignalerEntreeEnPartie();
                UI2Stubs.OublierLeResultatDeMatch("nouvelle-partie");
                UI2GabaritsDeCreations.LibererPourLeMatch();
                UI2TelemetrieAccroches.MatchCommence(UI2Matchmaking.ModeCourantPourTelemetrie(),
                    SceneManager.GetActiveScene().name, UI2Cosmetiques.CreatureDuJoueur, 0, 0,
                    UI2Matchmaking.ModeClassePourTelemetrie(), UI2Matchmaking.ModePersonnalisePourTelemetrie(), 0);
                return;
            }
            ContentUpdateSession.SignalerRetourAuMenu();
            fileDeLaPartieNotee = false;
        }

        public static bool DoitPublierLEtatDeMatch(NetworkMenuSessionRuntime.SessionPhase phase, bool finSignaleeParLeReseau)
        {
            // Publish only while Playing and before the network signals the end.
            return phase == NetworkMenuSessionRuntime.SessionPhase.Playing && !finSignaleeParLeReseau;
        }

        private void RafraichirLEtatDeMatch(NetworkMenuSessionRuntime.SessionPhase phase, bool finSignaleeParLeReseau)
        {
            // The first publishing frame attests the match. After that, the game result is
            // published every quarter second of unscaled time.
            if (!DoitPublierLEtatDeMatch(phase, finSignaleeParLeReseau))
            {
                ArreterLaPublicationDEtat();
                return;
            }
            if (!matchPublie)
            {
                matchPublie = true;
                prochainePublicationDEtat = 0f;
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=etat-match etat=publie source=jeu-reel");
                AttesterLaPartie();
            }
            if (UnityEngine.Time.unscaledTime < prochainePublicationDEtat) return;
            prochainePublicationDEtat = UnityEngine.Time.unscaledTime + 0.25f;
            var runtime = PlayableOnlineRuntime.Instance;
            UI2Stubs.PublierResultatDuJeu(Singleton<GameManager>.Instance, runtime != null ? runtime.LocalSlot : 0);
        }

        private void AttesterLaPartie()
        {
            // Reads the matchmade verdict first, so the handoff issue reflects a received match
            // start. The queue hears about the match once, and MatchPret is left when the issue is
            // match start received.
            var backend = UI2BackendClient.Courant;
            if (backend != null) backend.LibererLeBilletSurvivantApresAttestation();
            LireLeVerdictDeLaRouteMatchmade();
            if (NoterLaFileALAttestation(ref fileDeLaPartieNotee))
                UI2Matchmaking.NoterLaPartieAttestee(
                    LAttestationQuitteLeMatchPret(UI2MatchmadeHandoff.Issue) &&
                    UI2Matchmaking.Courant == UI2Matchmaking.Etat.MatchPret,
                    UI2Matchmaking.ModeActif);
            if (LAttestationQuitteLeMatchPret(UI2MatchmadeHandoff.Issue))
                UI2Matchmaking.QuitterLeMatchPret("partie-attestee");
        }

        public static bool LAttestationQuitteLeMatchPret(UI2MatchmadeHandoff.IssueDeLaCharge issue)
        {
            // Only a received match start lets attestation leave MatchPret.
            return issue == UI2MatchmadeHandoff.IssueDeLaCharge.MatchStartRecu;
        }

        private void ArreterLaPublicationDEtat()
        {
            // Logs only on the first stop after a start.
            if (!matchPublie) return;
            matchPublie = false;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=etat-match etat=arrete");
        }

        private void SurveillerLaSortieDuLobby(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // When a UI2 lobby closes while the session is still in Lobby and no operation or
            // harness is running, the network menu's lobby cancel is pressed to end the session. A
            // finished lobby is then forgotten.
            bool ouvert = UnLobbyUI2EstOuvert();
            if (lobbyUiEtaitOuvert && !ouvert && phase == NetworkMenuSessionRuntime.SessionPhase.Lobby &&
                !operationEnCours && !devAutomationEnCours)
            {
                if (InvoquerBoutonLegacy("Lobby", "BTN_Cancel"))
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=quitter-lobby source=menu-reseau session=nettoyee");
                else
                    Echec("quitter-lobby", "bouton-legacy-absent");
            }
            lobbyUiEtaitOuvert = ouvert;
            OublierLeSalonFini(phase, operationEnCours);
        }

        internal static bool OublierLeSalonFini(NetworkMenuSessionRuntime.SessionPhase phase, bool operationEnCours)
        {
            // Acts only when the phase is Inactive and no operation runs. It forgets the runtime
            // lobby code and the lobby's last match, and returns true when either one was present.
            if (phase != NetworkMenuSessionRuntime.SessionPhase.Inactive || operationEnCours) return false;
            bool code = UI2Stubs.OublierLeCodeDeLobbyRuntime();
            bool match = !string.IsNullOrEmpty(UI2ChatSalon.DernierMatchDuSalon);
            if (match) UI2ChatSalon.OublierLeMatchDuSalon();
            if (code || match)
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=salon-fini-oublie code=" + (code ? 1 : 0) +
                    " match=" + (match ? 1 : 0));
            return code || match;
        }

        // -------- La revanche --------

        private void RafraichirLeSalonDeRevanche(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // Three cases. Inside the rematch lobby, the screen and the harness are fed each
            // frame. On the frame the lobby is left, a still-running match means the rematch
            // started and the menus are popped; otherwise only a log is written. Outside play, the
            // flags are reset.
            var runtime = PlayableOnlineRuntime.Instance;
            bool enJeu = phase == NetworkMenuSessionRuntime.SessionPhase.Playing;
            bool runtimePresent = runtime != null;
            bool salon = enJeu && runtimePresent && runtime.InRematchLobby;
            if (salon)
            {
                if (!salonDeRevancheJournalise)
                {
                    salonDeRevancheJournalise = true;
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-salon-lu slot=" + runtime.LocalSlot +
                        " prets=" + runtime.RematchReadyMask + " bots=" + runtime.BotControlledMask);
                }
                ObserverLeRelachementAvantLaRevanche();
                PoserLeSalonSurLEcranDeFin(runtime);
                ArmerLaRevanchePourLeHarnais(runtime);
                ArmerLaSortieEchapPourLeHarnais();
            }
            else if (salonDeRevancheVuALaFrameDavant)
            {
                salonDeRevancheJournalise = false;
                revancheEntreeArmee = false;
                revancheAutomatiqueEnvoyee = false;
                if (enJeu && runtimePresent)
                {
                    if (manager != null) manager.PopAllMenus();
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-partie ecrans=fermes suite=chargement-autoritaire");
                }
                else
                {
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-repliee cause=" +
                        (enJeu ? "runtime-disparu" : "session-terminee") + " proprietaire=annonce-ou-PresentMainMenu");
                }
            }
            else if (!enJeu)
            {
                salonDeRevancheJournalise = false;
                revancheEntreeArmee = false;
            }
            salonDeRevancheVuALaFrameDavant = salon;
        }

        /// La revanche ne s'arme qu'une fois la validation relâchée.
        private void ObserverLeRelachementAvantLaRevanche()
        {
            // Arms on the first frame where no one holds UISubmit, so the press that reached the
            // results screen cannot also tick the rematch.
            if (revancheEntreeArmee || UnUISubmitEstTenu()) return;
            revancheEntreeArmee = true;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-entree-armee");
        }

        private static bool UnUISubmitEstTenu()
        {
            // Any playing Rewired player counts. Before Rewired is ready, nothing is considered
            // held.
            if (!Rewired.ReInput.isReady) return false;
            IList<Rewired.Player> joueurs = Rewired.ReInput.players.AllPlayers;
            for (int i = 0; i < joueurs.Count; i++)
            {
                var joueur = joueurs[i];
                if (joueur != null && joueur.isPlaying && joueur.GetButton("UISubmit")) return true;
            }
            return false;
        }

        private void PoserLeSalonSurLEcranDeFin(PlayableOnlineRuntime runtime)
        {
            // Shown only while the results screen is active. The local ready bit is read from the
            // mask for slots 0 to 5.
            var ecran = UI2Menus.Get("UI2ResultatsScreen") as UI2ResultatsScreen;
            if (ecran == null || !ecran.gameObject.activeInHierarchy) return;
            int slot = runtime.LocalSlot;
            bool pret = slot >= 0 && slot < 6 && (runtime.RematchReadyMask & (1 << slot)) != 0;
            ecran.PoserLeSalonDeRevanche(runtime.RematchReadyMask, runtime.BotControlledMask, pret, revancheEntreeArmee);
        }

        private void DemanderLaRevanche()
        {
            // Button path, which requires the entry to be armed.
            CocherLaRevanche(false);
        }

        private void CocherLaRevanche(bool parLeHarnais)
        {
            // Toggles the local rematch bit. Example: with mask 0b000101 and slot 2, pret is true
            // and false is sent. The harness skips the armed-entry check, and a runtime refusal is
            // only logged.
            var runtime = PlayableOnlineRuntime.Instance;
            if (runtime == null || !runtime.InRematchLobby)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-ignoree cause=salon-absent");
                return;
            }
            if (!parLeHarnais && !revancheEntreeArmee)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-ignoree cause=sas-d-entree-non-arme");
                return;
            }
            int slot = runtime.LocalSlot;
            if (slot < 0 || slot >= 6)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-ignoree cause=siege-hors-bornes slot=" + slot);
                return;
            }
            bool pret = (runtime.RematchReadyMask & (1 << slot)) != 0;
            if (!runtime.ClientSetRematchReady(!pret))
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-refusee-par-le-runtime slot=" + slot +
                    " voulu=" + (pret ? 0 : 1) + " cause=depart-deja-arme-ou-hors-salon");
                return;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-pret slot=" + slot +
                " valeur=" + (pret ? 0 : 1) + " source=" + (parLeHarnais ? "harnais" : "bouton") +
                " masqueAvant=" + runtime.RematchReadyMask);
        }

        private void ArmerLaRevanchePourLeHarnais(PlayableOnlineRuntime runtime)
        {
            // Sends at most one automatic rematch per rematch lobby, because the sent flag is
            // reset when the lobby is left. It sends only while the local seat is not ready yet.
            if (revanchesAutomatiquesRestantes <= 0 || revancheAutomatiqueEnvoyee) return;
            int slot = runtime.LocalSlot;
            if (slot < 0 || (runtime.RematchReadyMask & (1 << slot)) != 0) return;
            revancheAutomatiqueEnvoyee = true;
            revanchesAutomatiquesRestantes--;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=revanche-demandee restant=" + revanchesAutomatiquesRestantes);
            CocherLaRevanche(true);
        }

        private void ArmerLaSortieEchapPourLeHarnais()
        {
            // Fires once for the whole run, since sortieEchapEnvoyee is never reset.
            if (!sortieEchapPourHarnais || sortieEchapEnvoyee) return;
            var ecran = UI2Menus.Get("UI2ResultatsScreen") as UI2ResultatsScreen;
            if (ecran == null || !ecran.gameObject.activeInHierarchy) return;
            sortieEchapEnvoyee = true;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=sortie-echap-simulee ecran=UI2ResultatsScreen");
            ecran.Sortir();
        }

        private bool UnLobbyUI2EstOuvert()
        {
            return UnLobbyEstDansLaPile(lobbies);
        }

        internal static bool UnLobbyEstDansLaPile(UI2LobbyScreen[] ecrans)
        {
            // True when any non-null screen in the array is open.
            if (ecrans == null) return false;
            for (int i = 0; i < ecrans.Length; i++)
            {
                var ecran = ecrans[i];
                if (ecran != null && ecran.IsOpen) return true;
            }
            return false;
        }

        // -------- Les écrans d'accueil --------

        private void RafraichirLeStatutDuCompte()
        {
            // Runs only while the account screen is active. Poser runs when the screen instance,
            // the language, the session status, the account state or either capability has
            // changed.
            if (account == null || account.message == null || !account.gameObject.activeInHierarchy) return;
            string langue = UI2Strings.CurrentLanguageCode();
            string statut = UI2CompteAppareil.StatutSessionAffiche;
            var etat = UI2AccountScreen.EtatDeCompte();
            var liaison = UI2Capabilities.GetState("account_link");
            var verification = UI2Capabilities.GetState("email_verification");
            if (compteMemo == account && langueCompteMemo == langue && statutCompteMemo == statut &&
                etatCompteMemo == etat && liaisonCompteMemo == liaison && verificationCompteMemo == verification)
                return;
            compteMemo = account;
            langueCompteMemo = langue;
            statutCompteMemo = statut;
            etatCompteMemo = etat;
            liaisonCompteMemo = liaison;
            verificationCompteMemo = verification;
            account.Poser();
        }

        private void RafraichirLesEcransApresChangementDeSource()
        {
            // Runs on the first frame and on each change of backend online state, resuming every
            // active hub screen so it re-reads its source. The new state is recorded even when the
            // manager is missing.
            bool enLigne = UI2Stubs.BackendEnLigne;
            if (etatBackendConnu && backendEtaitEnLigne == enLigne) return;
            etatBackendConnu = true;
            backendEtaitEnLigne = enLigne;
            if (manager == null || manager.shakeRoot == null) return;

            var hubs = manager.shakeRoot.GetComponentsInChildren<UI2HubScreen>(true);
            int rafraichis = 0;
            for (int i = 0; i < hubs.Length; i++)
            {
                var hub = hubs[i];
                if (hub == null || !hub.isActiveAndEnabled) continue;
                hub.OnScreenResumed();
                rafraichis++;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rafraichir-source source=" +
                (enLigne ? "backend" : "demo") + " ecrans=" + rafraichis);
        }

        private void RafraichirLAccueilEtLEntree()
        {
            // Runs only while the join screen is active. The host legend is refreshed, but during
            // a seat wait the buttons stay as the wait set them. Both actions need the service, no
            // operation, an open custom mode and an inactive session; joining also needs a
            // complete code.
            bool service = networkMenu != null && networkMenu.OnlineMatchesAvailable;
            if (join == null || !join.gameObject.activeInHierarchy) return;
            join.PoserLaLegendeDHeberger();
            if (attenteDuSiege) return;

            bool possible = service && !operationEnCours && !UI2ModesDeJeu.EstFerme(ModeCustom) &&
                            NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Inactive;
            if (join.boutonHeberger != null) join.boutonHeberger.SetUsable(possible);
            if (join.boutonRejoindre != null)
                join.boutonRejoindre.SetUsable(possible && join.saisie != null && join.saisie.EstComplet);

            // With the service down, the reason shows a fixed danger text and processing stops
            // here. Otherwise a cancellation notice is hidden once its display time has passed.
            if (join.rejoindreRaison != null && !service)
            {
                join.rejoindreRaison.gameObject.SetActive(true);
                join.rejoindreRaison.text = "SERVICE DE LOBBY HORS LIGNE";
                join.PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton.Danger);
                return;
            }
            if (join.rejoindreRaison != null && attenteAffichee &&
                UnityEngine.Time.realtimeSinceStartup >= annulationAfficheeJusqua)
            {
                attenteAffichee = false;
                join.rejoindreRaison.gameObject.SetActive(false);
                join.PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton.Danger);
            }
        }

        private void OuvrirLeLobbyCustom(string ecran)
        {
            // Logged only when the screen actually opened.
            if (UI2Menus.Open(ecran))
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE de=accueil vers=" + ecran + " mode=" + UI2Session.ModeSelectionne);
        }

        private void RebrancherLesEcransActifs()
        {
            // Each screen is rewired once per activation. The home and join screens also try to
            // prepare the connection key.
            if (DoitRecabler(ecrin)) PreparerLaClefAuRepos("accueil");
            if (DoitRecabler(join))
            {
                RebrancherLEcranRejoindre(join,
                    () => DemarrerOperation(Heberger()),
                    () => DemarrerOperation(Rejoindre()));
                PreparerLaClefAuRepos("rejoindre");
            }
            if (lobbies != null)
            {
                for (int i = 0; i < lobbies.Length; i++)
                    if (DoitRecabler(lobbies[i])) CablageDuLobby(lobbies[i]);
            }
            if (DoitRecabler(lobbySettings))
            {
                Rebrancher(lobbySettings.boutonConfirmer, ConfirmerLesReglagesDuLobby);
                AppliquerRestrictionsDesReglagesEnLigne();
            }
            var resultats = UI2Menus.Get("UI2ResultatsScreen") as UI2ResultatsScreen;
            if (DoitRecabler(resultats))
            {
                Rebrancher(resultats.boutonRejouer, Rejouer);
                Rebrancher(resultats.boutonRevanche, DemanderLaRevanche);
            }
        }

        private static void RebrancherLEcranRejoindre(UI2JoinScreen join, UnityAction heberger, UnityAction rejoindre)
        {
            // Submitting the code field runs the same action as the join button.
            Rebrancher(join.boutonHeberger, heberger);
            Rebrancher(join.boutonRejoindre, rejoindre);
            if (join.saisie != null) join.saisie.Valide = () => rejoindre.Invoke();
        }

        /// Prépare la clef de connexion seulement quand rien d'autre n'est en vol.
        private void PreparerLaClefAuRepos(string pourquoi)
        {
            // Key preparation waits while a queue conversation, a matchmade route, a client
            // session or an operation exists, or while the queue is outside Inactif and MatchPret.
            // The deferral is logged once, and Update retries it.
            var backend = UI2BackendClient.Courant;
            bool conversation = backend != null && backend.ConversationDeFileEnCours;
            bool matchmade = UI2MatchmadeHandoff.EnAttente || priseMatchmadeEnVol;
            bool session = NetworkMenuSessionRuntime.ClientActive;
            var file = UI2Matchmaking.Courant;
            if (!PreparationDeClefPermise(file, conversation, matchmade, session, operationEnCours))
            {
                if (preparationDeClefDifferee) return;
                preparationDeClefDifferee = true;
                UnityEngine.Debug.Log("[BBBUI2] JOIN_KEY_RESERVE preparation=differee site=" + pourquoi +
                    " file=" + file + " conversation=" + (conversation ? 1 : 0) +
                    " matchmade=" + (matchmade ? 1 : 0) + " session=" + (session ? 1 : 0) +
                    " operation=" + (operationEnCours ? 1 : 0));
                return;
            }
            preparationDeClefDifferee = false;
            JoinEphemeralKeyReserve.Preparer();
        }

        public static bool PreparationDeClefPermise(UI2Matchmaking.Etat file, bool conversationDeFileEnCours,
            bool partieMatchmadeEnVol, bool sessionReseauActive, bool operationEnCours)
        {
            // Example: an Inactif queue with nothing in flight allows preparation; a MatchPret
            // queue with an active session does not.
            if (conversationDeFileEnCours || partieMatchmadeEnVol || sessionReseauActive || operationEnCours) return false;
            return file == UI2Matchmaking.Etat.Inactif || file == UI2Matchmaking.Etat.MatchPret;
        }

        private void SurveillerLeMatchPretSansSuite()
        {
            // The first qualifying frame records the time, and after DelaiDuMatchPretSansSuite of
            // continuous qualification MatchPret is left. Any frame that does not qualify resets
            // the timer. Example: qualifying from 5.0 s, the state is left on the first frame at
            // or after 7.0 s.
            var backend = UI2BackendClient.Courant;
            if (!MatchPretSansSuite(UI2Matchmaking.Courant, backend != null && backend.ConversationDeFileEnCours,
                    UI2MatchmadeHandoff.EnAttente || priseMatchmadeEnVol, NetworkMenuSessionRuntime.ClientActive,
                    UI2Matchmaking.HorlogeGelee))
            {
                matchPretSansSuiteDepuis = float.NaN;
                return;
            }
            float maintenant = UnityEngine.Time.realtimeSinceStartup;
            if (float.IsNaN(matchPretSansSuiteDepuis))
            {
                matchPretSansSuiteDepuis = maintenant;
                return;
            }
            if (maintenant - matchPretSansSuiteDepuis < DelaiDuMatchPretSansSuite) return;
            matchPretSansSuiteDepuis = float.NaN;
            UI2Matchmaking.QuitterLeMatchPret("sans-suite");
        }

        public static bool MatchPretSansSuite(UI2Matchmaking.Etat file, bool conversationDeFileEnCours,
            bool partieMatchmadeEnVol, bool sessionReseauActive, bool etatForce)
        {
            // The forced flag, fed from HorlogeGelee, also keeps MatchPret in place.
            return file == UI2Matchmaking.Etat.MatchPret && !conversationDeFileEnCours &&
                   !partieMatchmadeEnVol && !sessionReseauActive && !etatForce;
        }

        public static bool SortieDeFileSansPartie(UI2Matchmaking.Etat depuis, UI2Matchmaking.Etat vers)
        {
            // Example: MatchPret to Inactif is true, Reconnexion to Inactif is false, and Inactif
            // to Inactif is false.
            return vers == UI2Matchmaking.Etat.Inactif && depuis != UI2Matchmaking.Etat.Inactif &&
                   depuis != UI2Matchmaking.Etat.Reconnexion;
        }

        /// Vrai une fois par activation d'un écran.
        private bool DoitRecabler(UI2MenuBase screen)
        {
            // An inactive screen loses its entry. An active screen is rewired when its activation
            // counter differs from the stored one.
            if (screen == null) return false;
            if (!screen.isActiveAndEnabled)
            {
                activationsRecablees.Remove(screen);
                return false;
            }
            int activations;
            if (activationsRecablees.TryGetValue(screen, out activations) && activations == screen.Activations) return false;
            activationsRecablees[screen] = screen.Activations;
            return true;
        }

        private void AppliquerRestrictionsDesReglagesEnLigne()
        {
            // Only logs the read-only state of the settings screen.
            if (lobbySettings == null) return;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE salon=en-ligne gardes=table raison=reglage_non_transporte lectureSeule=" +
                (lobbySettings.LectureSeule ? 1 : 0));
        }

        private void OuvrirLesReglagesDuLobbyEnLigne()
        {
            // The settings reference is read again after opening, then the restrictions are
            // logged.
            if (!UI2Menus.OpenModal("UI2LobbySettingsScreen")) return;
            lobbySettings = UI2Menus.Get("UI2LobbySettingsScreen") as UI2LobbySettingsScreen;
            AppliquerRestrictionsDesReglagesEnLigne();
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=ouvrir-reglages-lobby restrictions=non-transportes-grises");
        }

        private void InstallerLaFermetureHorsModale()
        {
            // Adds a backdrop-dismiss component to the backdrop of every modal-type screen under
            // the shake root, including inactive ones, and points it at its screen. An existing
            // component is reused.
            if (manager == null || manager.shakeRoot == null) return;
            foreach (var ecran in manager.shakeRoot.GetComponentsInChildren<UI2MenuBase>(true))
            {
                if (!EstUneModale(ecran) || ecran.fond == null) continue;
                var fermeture = ecran.fond.GetComponent<UI2ModalBackdropDismiss>();
                if (fermeture == null) fermeture = ecran.fond.gameObject.AddComponent<UI2ModalBackdropDismiss>();
                fermeture.Ecran = ecran;
            }
        }

        private static bool EstUneModale(UI2MenuBase ecran)
        {
            // The modal-type screens whose backdrop closes them.
            return ecran is UI2ConfirmModal || ecran is UI2ReadyCheckModal || ecran is UI2RejoinModal ||
                   ecran is UI2SocialScreen || ecran is UI2MailboxScreen || ecran is UI2RenameScreen ||
                   ecran is UI2LobbySettingsScreen || ecran is UI2TokenInfoModal || ecran is UI2GalleryViewModal ||
                   ecran is UI2MatchMenuScreen || ecran is UI2LeaveMatchModal || ecran is UI2AlertModal;
        }

        private bool OccupePourLaFile()
        {
            // Installed as UI2Matchmaking.EngagementDeJeuEnCours. Reports busy during an
            // operation, in the Lobby, MatchStarting, Playing or Reconnecting phases, or while the
            // lobby client is in any state other than Idle, Failed or Cancelled.
            var phase = NetworkMenuSessionRuntime.Phase;
            return operationEnCours ||
                   phase == NetworkMenuSessionRuntime.SessionPhase.Lobby ||
                   phase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting ||
                   phase == NetworkMenuSessionRuntime.SessionPhase.Playing ||
                   phase == NetworkMenuSessionRuntime.SessionPhase.Reconnecting ||
                   (lobbyClient != null &&
                    lobbyClient.State != InteractiveLobbyClientState.Idle &&
                    lobbyClient.State != InteractiveLobbyClientState.Failed &&
                    lobbyClient.State != InteractiveLobbyClientState.Cancelled);
        }

        // -------- Jouer, héberger, rejoindre --------

        private void Jouer()
        {
            // A match in progress on the home plate is resumed. A mode with its own screen opens
            // that lobby. Otherwise a local reason refuses without leaving, and only when there is
            // none is the queue launched.
            if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.Reconnexion)
            {
                ReprendreLaPartieEnCours("accueil-plaque");
                return;
            }
            string ecran = UI2ModesScreen.EcranDeLaFile(UI2Session.ModeSelectionne);
            if (!string.IsNullOrEmpty(ecran))
            {
                OuvrirLeLobbyCustom(ecran);
                return;
            }
            string raison = UI2Matchmaking.RaisonLocaleDeLancement();
            if (raison.Length > 0)
            {
                UI2Matchmaking.SignalerUnRefusSansQuitter(raison);
                return;
            }
            if (!UI2Matchmaking.Lancer()) return;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=jouer mode=" + UI2Matchmaking.ModeActif + " source=file-casual");
        }

        private void Rejouer()
        {
            // The last queue and the replay flag are read before RetournerALAccueil runs. A
            // pending replay is stopped and replaced.
            string file = UI2Matchmaking.DerniereFileJouee;
            bool relance = UI2Matchmaking.PeutRejouer;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rejouer file=" +
                (file.Length == 0 ? "(aucune)" : file) + " relance=" + (relance ? 1 : 0));
            RetournerALAccueil();
            if (!relance) return;
            if (relanceDeLaFile != null) StopCoroutine(relanceDeLaFile);
            relanceDeLaFile = StartCoroutine(RelancerLaFile(file, UI2Matchmaking.DerniereFileJoueeClassee));
        }

        private IEnumerator RelancerLaFile(string file, bool classee)
        {
            // Waits one frame after the return home, then until the session is no longer busy or
            // five seconds pass. If it is still busy or an intent is active, the replay is
            // abandoned. Ranked queues launch directly; others go through mode selection and
            // Jouer.
            float limite = UnityEngine.Time.unscaledTime + RelanceAttenteMaxSecondes;
            yield return null;
            while (OccupePourLaFile() && UnityEngine.Time.unscaledTime < limite) yield return null;
            relanceDeLaFile = null;

            if (OccupePourLaFile() || UI2Matchmaking.IntentionActive)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rejouer relance=abandonnee raison=session-encore-occupee");
                yield break;
            }
            if (classee)
            {
                bool lancee = UI2Matchmaking.LancerLeClasse(file);
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rejouer file=classee mode=" + file +
                    " lancee=" + (lancee ? 1 : 0));
                yield break;
            }
            UI2Session.ChoisirMode(file);
            Jouer();
        }

        private void DemarrerOperation(IEnumerator operation)
        {
            // Silently ignored while an operation runs, for a null operation, or while
            // EchauffementLocal holds the station.
            if (!operationEnCours && operation != null && !EchauffementLocal.OccupeLePoste)
                StartCoroutine(operation);
        }

        private IEnumerator Heberger()
        {
            // operationEnCours is set first and cleared on every exit path. When hosting is
            // reserved, the account flow is offered instead.
            operationEnCours = true;
            if (UI2CompteRequisEnLigne.HebergementReserve)
            {
                UI2CompteRequisEnLigne.Proposer("heberger", true);
                operationEnCours = false;
                yield break;
            }
            if (!VerifierLeService("heberger"))
            {
                operationEnCours = false;
                yield break;
            }

            // Seat names and the lobby's last match are forgotten before the lobby is created.
            OublierLesNomsDesSieges("salon-heberge");
            UI2ChatSalon.OublierLeMatchDuSalon();
            if (!InvoquerBoutonLegacy("OnlineRoot", "BTN_OnlineHost"))
            {
                EchecReseau("heberger", "bouton-legacy-absent");
                operationEnCours = false;
                yield break;
            }

            yield return AttendreLeSiege("heberger");
            // Seated means the wait ended with a seat and the client still has a slot and a game.
            // Only then is the code declared, a selection ensured, host settings sent and the
            // lobby screen opened.
            bool assis = siegeObtenu && lobbyClient != null && lobbyClient.LocalSlot >= 0 && lobbyClient.CustomGame != null;
            if (assis)
            {
                string code = networkMenu.OnlineHostCode;
                UI2Stubs.DeclarerCodeDeLobbyRuntime(code);
                UI2LobbySession.HebergerUnLobby();
                AssurerUneSelection(lobbyClient);
                EnvoyerLesReglagesAutoritaires("creation-lobby");
                UI2Menus.Open(UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition));
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=heberger code=" + code +
                    " slot=" + lobbyClient.LocalSlot + " source=menu-reseau");
            }
            // The flag is cleared before key preparation, because preparation refuses while an
            // operation runs.
            operationEnCours = false;
            if (!assis) PreparerLaClefAuRepos("heberger-sans-siege");
        }

        internal static bool DemanderARejoindreParCode(string codeBrut, out string refus)
        {
            // Refusal codes: lobby_gone for an invalid or incomplete code; backend_unreachable for
            // a missing bridge or join field, a running operation, or an unavailable service. On
            // acceptance, the join field is filled and Rejoindre is handed to DemarrerOperation.
            refus = string.Empty;
            string code;
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(codeBrut, out code))
            {
                refus = "lobby_gone";
                return false;
            }
            var pont = LePont();
            if (pont == null || pont.join == null || pont.join.saisie == null || pont.join.saisie.champ == null)
            {
                refus = "backend_unreachable";
                return false;
            }
            if (pont.operationEnCours)
            {
                refus = "backend_unreachable";
                return false;
            }
            if (!pont.VerifierLeService("rejoindre-ami"))
            {
                refus = "backend_unreachable";
                return false;
            }
            pont.join.saisie.champ.text = code;
            pont.join.saisie.Rafraichir();
            if (!pont.join.saisie.EstComplet)
            {
                refus = "lobby_gone";
                return false;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rejoindre-ami code=" + code + " source=social");
            pont.DemarrerOperation(pont.Rejoindre());
            return true;
        }

        private IEnumerator Rejoindre()
        {
            // Same shape as Heberger: the join field must hold a complete code and the service
            // must be available.
            operationEnCours = true;
            if (join == null || join.saisie == null || !join.saisie.EstComplet || !VerifierLeService("rejoindre"))
            {
                operationEnCours = false;
                yield break;
            }

            string code = join.saisie.Code;
            OublierLesNomsDesSieges("salon-rejoint");
            UI2ChatSalon.OublierLeMatchDuSalon();
            networkMenu.SetDefaultJoinCode(code);
            // The online root join button is pressed, then the join-code start button; the second
            // is not pressed if the first is missing.
            if (!InvoquerBoutonLegacy("OnlineRoot", "BTN_OnlineJoin") || !InvoquerBoutonLegacy("JoinCode", "BTN_JoinCodeStart"))
            {
                EchecReseau("rejoindre", "bouton-legacy-absent");
                operationEnCours = false;
                yield break;
            }

            yield return AttendreLeSiege("rejoindre");
            bool assis = siegeObtenu && lobbyClient != null && lobbyClient.LocalSlot >= 0 && lobbyClient.CustomGame != null;
            if (assis)
            {
                UI2Stubs.DeclarerCodeDeLobbyRuntime(code);
                UI2LobbySession.EntrerCommeInvite(code);
                AssurerUneSelection(lobbyClient);
                UI2Menus.Open(UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition));
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=rejoindre code=" + code +
                    " slot=" + lobbyClient.LocalSlot + " source=menu-reseau");
            }
            operationEnCours = false;
            if (!assis) PreparerLaClefAuRepos("rejoindre-sans-siege");
        }

        private IEnumerator AttendreLeSiege(string route)
        {
            // Waits each frame, up to LobbyWaitSeconds, for a seat. Each pass handles, in order: a
            // cancel, the platform, account and closed-mode refusals, an operation failure, a
            // create retry, a seat, a session failure, the wait-screen state, and the display.
            // Every exit clears attenteDuSiege and restores the join screen's back label. A
            // timeout cancels the session and raises a network alert.
            float debut = UnityEngine.Time.realtimeSinceStartup;
            float echeance = debut + LobbyWaitSeconds;
            int imageDeDepart = UnityEngine.Time.frameCount;
            bool ecranDAttenteVu = false;
            bool ecranDAttenteDemande = false;
            attenteDuSiege = true;
            siegeObtenu = false;
            // Flags raised before this wait are cleared here, so only refusals raised during this
            // wait end it.
            annulationDeLAttenteDemandee = false;
            annulationAfficheeJusqua = -1f;
            routeDeLAttente = route ?? string.Empty;
            refusDeModeFerme = false;
            refusDePlateforme = false;
            refusDeCompte = false;
            echecDOperation = false;
            relanceDeCreationDemandee = false;
            relanceDeCreationEnCours = false;
            float debutDeLEssai = debut;

            while (UnityEngine.Time.realtimeSinceStartup < echeance)
            {
                if (annulationDeLAttenteDemandee)
                {
                    annulationDeLAttenteDemandee = false;
                    attenteDuSiege = false;
                    var controleur = ControleurResolu();
                    // The cancel counter is read before cancel is pressed, so EtatDeMonAnnulation
                    // reports only an abandon caused by this cancel.
                    int annulationsAvant = controleur != null ? controleur.CreateAbandonCancellations : 0;
                    bool annulee = InvoquerBoutonLegacy("Lobby", "BTN_Cancel") || InvoquerBoutonLegacy("OnlineHost", "BTN_Cancel");
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=attente-annulee route=" + route +
                        " apres=" + Mathf.FloorToInt(UnityEngine.Time.realtimeSinceStartup - debut) + "s session=" +
                        (annulee ? "annulee" : "ANNULATION-IMPOSSIBLE"));
                    RendreLeRetourDeLEcranRejoindre();

                    // The cancellation text stays until the abandon deadline plus
                    // AnnulationAfficheeSeconds. Once the verdict is known, it is shortened to
                    // that many seconds after the verdict.
                    float finDeLAbandon = UnityEngine.Time.realtimeSinceStartup + AbandonAttenduSecondes;
                    annulationAfficheeJusqua = finDeLAbandon + AnnulationAfficheeSeconds;
                    while (EtatDeMonAnnulation(annulationsAvant, controleur) == OnlineHostCreateAbandon.Etat.EnCours &&
                           UnityEngine.Time.realtimeSinceStartup < finDeLAbandon)
                    {
                        AfficherLAnnulationDeLAttente(OnlineHostCreateAbandon.Etat.EnCours);
                        yield return null;
                    }
                    var verdict = EtatDeMonAnnulation(annulationsAvant, controleur);
                    // An abandon still running at the deadline is reported as not confirmed.
                    if (verdict == OnlineHostCreateAbandon.Etat.EnCours) verdict = OnlineHostCreateAbandon.Etat.NonConfirmee;
                    annulationAfficheeJusqua = UnityEngine.Time.realtimeSinceStartup + AnnulationAfficheeSeconds;
                    AfficherLAnnulationDeLAttente(verdict);
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=attente-annulee-verdict route=" + route +
                        " abandon=" + verdict);
                    yield break;
                }

                if (refusDePlateforme)
                {
                    refusDePlateforme = false;
                    attenteDuSiege = false;
                    attenteAffichee = false;
                    RendreLeRetourDeLEcranRejoindre();
                    if (join != null) join.RafraichirLeBouton();
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route +
                        " cause=content_platform_unavailable consequence=alerte-ouverte");
                    yield break;
                }

                if (refusDeCompte)
                {
                    refusDeCompte = false;
                    attenteDuSiege = false;
                    attenteAffichee = false;
                    RendreLeRetourDeLEcranRejoindre();
                    if (join != null) join.RafraichirLeBouton();
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route +
                        " cause=account_required consequence=offre-de-compte");
                    yield break;
                }

                if (refusDeModeFerme)
                {
                    refusDeModeFerme = false;
                    attenteDuSiege = false;
                    attenteAffichee = false;
                    RendreLeRetourDeLEcranRejoindre();
                    if (join != null) join.RafraichirLeBouton();
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route +
                        " cause=mode_closed consequence=raison-dans-la-carte");
                    yield break;
                }

                if (echecDOperation)
                {
                    echecDOperation = false;
                    attenteDuSiege = false;
                    RendreLeRetourDeLEcranRejoindre();
                    EchecDOperation(route, echecDOperationCreation, echecDOperationStatut, echecDOperationCode,
                        UnityEngine.Time.realtimeSinceStartup - debut);
                    yield break;
                }

                if (relanceDeCreationDemandee)
                {
                    relanceDeCreationDemandee = false;
                    relanceDeCreationEnCours = true;
                    debutDeLEssai = UnityEngine.Time.realtimeSinceStartup;
                    // Example: a wait that began at 0 s has a deadline of 120 s. A retry at 100 s
                    // moves it to 220 s, while a retry at 10 s keeps 120 s.
                    echeance = EcheanceApresRelance(echeance, debutDeLEssai);
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=relance-de-creation route=" + route +
                        " apres=" + Mathf.FloorToInt(debutDeLEssai - debut) + "s borne=" +
                        Mathf.RoundToInt(echeance - debutDeLEssai) + "s");
                }

                if (manager == null) lobbyClient = null;
                else if (lobbyClient == null || lobbyClient.gameObject != manager.gameObject)
                    manager.TryGetComponent<InteractiveLobbyClient>(out lobbyClient);

                // A seat and a custom game end the wait with success.
                if (lobbyClient != null && lobbyClient.LocalSlot >= 0 && lobbyClient.CustomGame != null)
                {
                    attenteDuSiege = false;
                    siegeObtenu = true;
                    RendreLeRetourDeLEcranRejoindre();
                    yield break;
                }

                if (NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Failed ||
                    (lobbyClient != null && lobbyClient.State == InteractiveLobbyClientState.Failed))
                {
                    attenteDuSiege = false;
                    RendreLeRetourDeLEcranRejoindre();
                    EchecReseau(route, lobbyClient != null ? lobbyClient.FailureReason : "session-failed");
                    yield break;
                }

                // Wait-screen step: note the screen as open, open it one frame after the start, or
                // treat leaving it as a cancel.
                switch (SuiteDeLEcranDAttente(join != null, join != null && join.IsOpen, ecranDAttenteVu,
                            ecranDAttenteDemande, UnityEngine.Time.frameCount > imageDeDepart))
                {
                    case EcranDAttente.Vu:
                        ecranDAttenteVu = true;
                        break;
                    case EcranDAttente.AOuvrir:
                        ecranDAttenteDemande = true;
                        ecranDAttenteVu = UI2Menus.Open("UI2JoinScreen");
                        UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=attente-montree ecran=UI2JoinScreen route=" +
                            route + " ouvert=" + (ecranDAttenteVu ? 1 : 0));
                        break;
                    case EcranDAttente.Quitte:
                        UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=attente-ecran-quitte route=" + route +
                            " consequence=annulation");
                        annulationDeLAttenteDemandee = true;
                        // continue skips the frame yield, so the cancel branch runs in the same
                        // frame.
                        continue;
                }

                // Elapsed time counts from the last retry, so a retry restarts the displayed
                // seconds.
                AfficherLAttenteDuSiege(UnityEngine.Time.realtimeSinceStartup - debutDeLEssai);
                yield return null;
            }

            attenteDuSiege = false;
            RendreLeRetourDeLEcranRejoindre();
            bool sessionAnnulee = InvoquerBoutonLegacy("Lobby", "BTN_Cancel") || InvoquerBoutonLegacy("OnlineHost", "BTN_Cancel");
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route +
                " cause=attente-siege-epuisee attente=" + Mathf.RoundToInt(UnityEngine.Time.realtimeSinceStartup - debut) +
                "s relance=" + (relanceDeCreationEnCours ? 1 : 0) + " session=" +
                (sessionAnnulee ? "annulee" : "ANNULATION-IMPOSSIBLE"));
            EchecReseau(route, "attente-siege-epuisee");
        }

        private void AfficherLAttenteDuSiege(float ecoule)
        {
            // Disables both buttons and writes the title with whole seconds, followed by a smaller
            // message line. Example: 13.7 s gives the title followed by "(13 s)". The text is
            // reassigned only when it changed.
            if (join == null || !join.gameObject.activeInHierarchy || join.rejoindreRaison == null) return;
            if (join.boutonHeberger != null) join.boutonHeberger.SetUsable(false);
            if (join.boutonRejoindre != null) join.boutonRejoindre.SetUsable(false);

            string langue = UI2Strings.CurrentLanguageCode();
            string titre, message;
            var etat = lobbyClient != null ? lobbyClient.State : InteractiveLobbyClientState.Idle;
            PhraseDAttenteDuSalon(routeDeLAttente, etat, ecoule, langue, out titre, out message);
            if (relanceDeCreationEnCours) PhraseDAttenteDeLaRelance(etat, ecoule, langue, ref titre, ref message);

            string texte = titre + "  (" + Mathf.FloorToInt(ecoule) + " s)";
            if (!string.IsNullOrEmpty(message))
                texte = texte + "\n<size=" + AttenteMessageTaille + "%>" + message + "</size>";

            join.rejoindreRaison.gameObject.SetActive(true);
            if (!string.Equals(join.rejoindreRaison.text, texte, StringComparison.Ordinal))
                join.rejoindreRaison.text = texte;
            join.PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton.Information);
            join.PoserLeLibelleDuRetour(UI2Strings.Resolve(TermeAnnulerLAttente, langue, "ANNULER"));
            attenteAffichee = true;
        }

        internal static EcranDAttente SuiteDeLEcranDAttente(bool ecranBranche, bool ouvert, bool dejaVu,
            bool dejaDemande, bool imageSuivante)
        {
            // Examples: no join screen gives Rien; an open screen gives Vu; a closed screen that
            // was seen before gives Quitte. A screen never seen or requested, past the first
            // frame, gives AOuvrir; anything else gives Rien.
            if (!ecranBranche) return EcranDAttente.Rien;
            if (ouvert) return EcranDAttente.Vu;
            if (dejaVu) return EcranDAttente.Quitte;
            return !dejaDemande && imageSuivante ? EcranDAttente.AOuvrir : EcranDAttente.Rien;
        }

        internal static bool DoitLireLaRaisonDeFermeture(bool pendantUnSalon, bool montree, bool miseAJour,
            bool contenu, OnlineSessionAnnouncementKind kind, string code)
        {
            // True only for a shown alert during a lobby, when it is not an update, content or
            // join refusal and its code is not a rejoin code.
            return pendantUnSalon && montree && !miseAJour && !contenu &&
                   kind != OnlineSessionAnnouncementKind.JoinRefused &&
                   !UI2ReseauRaisons.EstUnRetourEnPartie(code);
        }

        private void DemanderLaRaisonDeFermeture(string matchId, string codeAffiche)
        {
            // Needs a match id and a backend. A running read is stopped first, so only one read
            // runs at a time.
            if (string.IsNullOrEmpty(matchId) || UI2BackendClient.Courant == null) return;
            if (lectureDeLaFermeture != null) StopCoroutine(lectureDeLaFermeture);
            lectureDeLaFermeture = StartCoroutine(LireLaRaisonDeFermeture(matchId, codeAffiche));
        }

        private IEnumerator LireLaRaisonDeFermeture(string matchId, string codeAffiche)
        {
            // Makes up to two tries, the second after RelectureDeLaFermetureSecondes, each waiting
            // up to six seconds for the callback. A served code refines the alert and stops. A
            // timeout, no answer or an unmapped reason stops with the generic phrase. Only an
            // answer with an empty reason leads to another try.
            int essai = 1;
            while (essai <= 2)
            {
                if (essai > 1) yield return new WaitForSecondsRealtime(RelectureDeLaFermetureSecondes);

                var backend = UI2BackendClient.Courant;
                if (backend == null) break;

                bool fini = false;
                bool repondu = false;
                string raison = string.Empty;
                // A callback arriving after the six-second limit only writes the locals of a try
                // that has already finished.
                backend.LireLaFermetureDuMatch(matchId, (r, servie) =>
                {
                    fini = true;
                    repondu = r;
                    raison = servie;
                });

                float limite = UnityEngine.Time.realtimeSinceStartup + 6f;
                while (!fini && UnityEngine.Time.realtimeSinceStartup < limite) yield return null;

                string code = UI2ReseauRaisons.CodeDeFermetureServie(raison);
                if (code.Length > 0)
                {
                    bool precisee = UI2AlertModal.PreciserLAnnonce(codeAffiche,
                        UI2ReseauRaisons.TermeDeTitreDeFermetureServie(raison), UI2Capabilities.ReasonText(code), code);
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=fermeture-expliquee match=" + matchId +
                        " raison=" + raison + " essai=" + essai + " annonce=" + (precisee ? "precisee" : "deja-refermee"));
                    break;
                }
                if (!fini || !repondu || !string.IsNullOrEmpty(raison))
                {
                    UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=fermeture-sans-raison match=" + matchId +
                        " repondu=" + (repondu ? 1 : 0) + " raison=" + (string.IsNullOrEmpty(raison) ? "-" : raison) +
                        " consequence=phrase-generique");
                    break;
                }
                essai++;
            }
            lectureDeLaFermeture = null;
        }

        internal static void PhraseDAttenteDuSalon(string route, InteractiveLobbyClientState etat, float ecoule,
            string langue, out string titre, out string message)
        {
            // Connecting or resolving gives the connection title, a join route gives the search
            // title, and anything else gives the creation title.
            bool connexion = etat == InteractiveLobbyClientState.Resolving || etat == InteractiveLobbyClientState.Connecting;
            bool rejoindre = string.Equals(route, "rejoindre", StringComparison.Ordinal);
            if (connexion)
            {
                titre = UI2Strings.Resolve("ui2_attente_salon_connexion", langue, "CONNEXION AU SALON");
                message = UI2Strings.Resolve("ui2_attente_salon_connexion_message", langue, string.Empty);
            }
            else if (rejoindre)
            {
                titre = UI2Strings.Resolve("ui2_attente_salon_recherche", langue, "RECHERCHE DU SALON");
                message = UI2Strings.Resolve("ui2_attente_salon_recherche_message", langue, string.Empty);
            }
            else
            {
                titre = UI2Strings.Resolve("ui2_attente_salon_creation", langue, "CRÉATION DU SALON");
                message = UI2Strings.Resolve("ui2_attente_salon_creation_message", langue, string.Empty);
            }

            // Example: at 95 s, every route gets the stop-is-near message. At 20 s, a host wait or
            // a connection gets the long-wait message, while a join still searching keeps its own.
            // Each lookup falls back to the previous message.
            if (ecoule >= LobbyWaitArretAnnonceSeconds)
            {
                message = UI2Strings.Resolve("ui2_attente_salon_arret_proche", langue, message);
                return;
            }
            if (ecoule >= LobbyWaitLongueSeconds && (connexion || !rejoindre))
                message = UI2Strings.Resolve("ui2_attente_lobby_message", langue, message);
        }

        internal static void PhraseDAttenteDeLaRelance(InteractiveLobbyClientState etat, float ecoule, string langue,
            ref string titre, ref string message)
        {
            // During a connection the retry phrasing is not used; otherwise the server-start title
            // replaces the title.
            if (etat == InteractiveLobbyClientState.Resolving || etat == InteractiveLobbyClientState.Connecting) return;
            titre = UI2Strings.Resolve("ui2_attente_salon_relance", langue, "DÉMARRAGE DU SERVEUR");
            message = ecoule >= LobbyWaitArretAnnonceSeconds
                ? UI2Strings.Resolve("ui2_attente_salon_arret_proche", langue, string.Empty)
                : UI2Strings.Resolve("ui2_attente_salon_relance_message", langue, string.Empty);
        }

        internal static float EcheanceApresRelance(float echeance, float maintenant)
        {
            // Never shortens the deadline: returns the later of the old deadline and now plus
            // LobbyWaitSeconds.
            return Mathf.Max(echeance, maintenant + LobbyWaitSeconds);
        }

        private void AfficherLAnnulationDeLAttente(OnlineHostCreateAbandon.Etat abandon)
        {
            // Shows the cancellation verdict in the reason slot with the information tone. The
            // text is reassigned only when it changed.
            if (join == null || join.rejoindreRaison == null) return;
            join.rejoindreRaison.gameObject.SetActive(true);
            string texte = PhraseDeLAnnulation(abandon, UI2Strings.CurrentLanguageCode());
            if (!string.Equals(join.rejoindreRaison.text, texte, StringComparison.Ordinal))
                join.rejoindreRaison.text = texte;
            join.PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton.Information);
            attenteAffichee = true;
        }

        internal static OnlineHostCreateAbandon.Etat EtatDeMonAnnulation(int annulationsAvant, NetworkMenuRuntimeController controleur)
        {
            // An unchanged counter means this cancel started no abandon, which is reported as
            // nothing in flight.
            if (controleur == null || controleur.CreateAbandonCancellations == annulationsAvant)
                return OnlineHostCreateAbandon.Etat.RienEnVol;
            return controleur.CreateAbandonState;
        }

        internal static string PhraseDeLAnnulation(OnlineHostCreateAbandon.Etat abandon, string langue)
        {
            // Running shows the in-progress text, not confirmed says the prepared server will stop
            // by itself, and every other state shows the plain cancelled text.
            switch (abandon)
            {
                case OnlineHostCreateAbandon.Etat.EnCours:
                    return UI2Strings.Resolve("ui2_attente_salon_annulation_en_cours", langue, "Annulation…");
                case OnlineHostCreateAbandon.Etat.NonConfirmee:
                    return UI2Strings.Resolve("ui2_attente_salon_annulee_serveur", langue,
                        "Annulé — le serveur préparé s'éteindra de lui-même.");
                default:
                    return UI2Strings.Resolve("ui2_attente_salon_annulee", langue, "Annulé — tu peux réessayer.");
            }
        }

        private void RendreLeRetourDeLEcranRejoindre()
        {
            if (join == null) return;
            join.RendreLeLibelleDuRetour();
        }

        internal static bool AnnulerLAttenteDuSalon()
        {
            // Returns false outside a seat wait; otherwise it raises the flag that the wait loop
            // acts on at its next pass.
            var pont = LePont();
            if (pont == null || !pont.attenteDuSiege) return false;
            pont.annulationDeLAttenteDemandee = true;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=attente-annulation-demandee route=" + pont.routeDeLAttente);
            return true;
        }

        internal static bool UneAttenteDeSalonCourt
        {
            // True while a seat wait runs on the bridge found by LePont.
            get
            {
                var pont = LePont();
                return pont != null && pont.attenteDuSiege;
            }
        }

        private bool VerifierLeService(string route)
        {
            // Needs available online matches and an inactive session phase; otherwise it raises
            // the network alert for this route.
            if (networkMenu != null && networkMenu.OnlineMatchesAvailable &&
                NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Inactive)
                return true;
            EchecReseau(route, "service-lobby-indisponible");
            return false;
        }

        private void Echec(string route, string cause)
        {
            // Only logs; the current screen stays as it is.
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route + " cause=" +
                (string.IsNullOrEmpty(cause) ? "inconnue" : cause) + " consequence=ecran-courant-conserve");
        }

        private void EchecReseau(string route, string cause)
        {
            // An empty cause becomes inconnue. The reason is normalized before the title and text
            // are chosen, and the log records whether an alert opened.
            string motif = string.IsNullOrEmpty(cause) ? "inconnue" : cause;
            string raison = UI2ReseauRaisons.Normaliser(motif);
            bool alerte = UI2AlertModal.AnnoncerTexte(
                UI2ReseauRaisons.TermeDeTitre(OnlineSessionAnnouncementKind.Failure, raison),
                UI2Capabilities.ReasonText(raison), raison);
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route + " cause=" + motif +
                " raison=" + raison + " consequence=" + (alerte ? "alerte-ui2" : "aucune-surface-ui2"));
        }

        // -------- Présentation de la session --------

        public bool PresentSessionAnnouncement(OnlineSessionAnnouncementKind kind, string reason, string message)
        {
            // Classifies the announcement. It belongs to a match when state is being published, or
            // the reason is a rejoin issue or a seen match end. Otherwise it belongs to a lobby
            // when a UI2 lobby was or is open. The lobby's match id is read before the screens are
            // reset to the return surface.
            bool pendantUnMatch = matchPublie || UI2ReseauRaisons.EstUneIssueDeRetour(reason) ||
                                  UI2ReseauRaisons.EstUneFinDePartieVue(reason);
            bool pendantUnSalon = !pendantUnMatch && (lobbyUiEtaitOuvert || UnLobbyUI2EstOuvert());
            string matchDuSalon = pendantUnSalon ? UI2ChatSalon.DernierMatchDuSalon : string.Empty;
            RamenerAUneSurfaceDeReprise(pendantUnMatch);

            // Update refusals take priority over content refusals, and either one is its own
            // surface. Otherwise the code comes from the kind and the reason, refined by the lobby
            // context except for join refusals.
            bool miseAJour = UI2MiseAJour.SignalerUnRefus(reason);
            bool contenu = !miseAJour && UI2PreparationDuContenu.SignalerUnRefusDeContenu(reason, null);
            string code = miseAJour
                ? UI2MiseAJour.CodeDeRaison(SolvedexMotifsDeCoquillePerimee.Classer(reason))
                : UI2ReseauRaisons.CodeDeRaison(kind, reason);
            if (pendantUnSalon && !miseAJour && !contenu && kind != OnlineSessionAnnouncementKind.JoinRefused)
                code = UI2ReseauRaisons.CodeDuSalon(reason, code);
            // Rejoin codes replace the given message with their own text.
            if (UI2ReseauRaisons.EstUnRetourEnPartie(code)) message = UI2Capabilities.ReasonText(code);

            // Admission refusals get an alert with the raw reason as diagnostic.
            bool alerte = miseAJour || contenu ||
                (UI2ReseauRaisons.EstRefusAdmission(reason)
                    ? UI2AlertModal.AnnoncerTexteAvecDiagnostic(UI2ReseauRaisons.TermeDeTitre(kind, code), message, code, reason)
                    : UI2AlertModal.AnnoncerTexte(UI2ReseauRaisons.TermeDeTitre(kind, code), message, code));

            if (DoitLireLaRaisonDeFermeture(pendantUnSalon, alerte, miseAJour, contenu, kind, code))
                DemanderLaRaisonDeFermeture(matchDuSalon, code);

            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=annonce-session nature=" + kind + " motif=" + reason +
                " raison=" + code + " salon=" + (pendantUnSalon ? 1 : 0) + " retour=" +
                (pendantUnMatch ? "accueil" : "rejoindre") + " alerte=" + (alerte ? "ouverte" : "absente"));

            // After a failure, the backend may resume the queue.
            if (kind == OnlineSessionAnnouncementKind.Failure)
            {
                var backend = UI2BackendClient.Courant;
                if (backend != null) backend.ReprendreLaFileApresPanneDeMatch(reason);
            }
            return alerte;
        }

        public bool PresentStaleShell(string reasonCode, int expectedProtocolVersion)
        {
            // Checked in order: a closed mode, platform unavailable, account required, then update
            // and content refusals. The refusal flags take the value of attenteDuSiege, so they
            // stop a seat wait only when one runs. Returns whether some surface handled the
            // refusal.
            if (UI2ModesDeJeu.NoterLeRefus(reasonCode, null, ModeCustom, "salon"))
            {
                refusDeModeFerme = attenteDuSiege;
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE action=mode-ferme code=" + reasonCode +
                    " surface=porte-du-salon");
                return true;
            }
            if (string.Equals(reasonCode, "content_platform_unavailable", StringComparison.Ordinal))
            {
                refusDePlateforme = attenteDuSiege;
                bool alerte = UI2AlertModal.AnnoncerTexte("ui2_alerte_titre_refus",
                    UI2Capabilities.ReasonText(reasonCode), reasonCode);
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE action=plateforme-indisponible code=" + reasonCode +
                    " plateforme=" + SolvedexCibleDuClient.Plateforme + " canal=" + SolvedexCibleDuClient.Canal +
                    " alerte=" + (alerte ? "ouverte" : "absente"));
                return true;
            }
            if (UI2ReseauRaisons.EstLeRefusDeCompte(reasonCode))
            {
                refusDeCompte = attenteDuSiege;
                // The account offer's origin is the waiting route, or entree-en-ligne outside a
                // wait; only hosting passes true.
                string origine = attenteDuSiege && !string.IsNullOrEmpty(routeDeLAttente) ? routeDeLAttente : "entree-en-ligne";
                bool surface = UI2CompteRequisEnLigne.Proposer(origine,
                    string.Equals(origine, "heberger", StringComparison.Ordinal));
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE action=compte-requis code=" + reasonCode +
                    " attente=" + (attenteDuSiege ? 1 : 0) + " surface=" + (surface ? "ouverte" : "absente"));
                return true;
            }

            bool signale = UI2MiseAJour.SignalerUnRefus(reasonCode, expectedProtocolVersion);
            if (!signale) signale = UI2PreparationDuContenu.SignalerUnRefusDeContenu(reasonCode, null);
            if (signale)
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE action=coquille-perimee code=" +
                    (string.IsNullOrEmpty(reasonCode) ? "-" : reasonCode) + " attendu=" +
                    (expectedProtocolVersion == -1 ? "(absent)" : expectedProtocolVersion.ToString()) + " surface=ouverte");
            return signale;
        }

        public bool PresentOnlineOperationFailure(bool create, long statusCode, string serviceError)
        {
            // Outside a seat wait, false is returned and logged as leaving the network menu's
            // phrase. Inside a wait, the failure is stored for the loop.
            if (!attenteDuSiege)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=echec-d-operation-hors-attente creation=" +
                    (create ? 1 : 0) + " statut=" + statusCode + " code=" +
                    (string.IsNullOrEmpty(serviceError) ? "-" : serviceError) + " consequence=phrase-du-menu-reseau");
                return false;
            }
            echecDOperation = true;
            echecDOperationCreation = create;
            echecDOperationStatut = statusCode;
            echecDOperationCode = serviceError ?? string.Empty;
            return true;
        }

        public void PresentCreateRetry(int attempt, long statusCode, string serviceError)
        {
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=relance-annoncee essai=" + attempt + " statut=" +
                statusCode + " code=" + (string.IsNullOrEmpty(serviceError) ? "-" : serviceError) +
                " attente=" + (attenteDuSiege ? 1 : 0));
            // A retry during a wait asks the loop to extend its deadline and switch its phrasing.
            if (attenteDuSiege) relanceDeCreationDemandee = true;
        }

        private void EchecDOperation(string route, bool creation, long statut, string codeServi, float apres)
        {
            // Opens an alert whose reason code is built from the create flag, the status and the
            // served code, with the status and code as diagnostic.
            string raison = UI2ReseauRaisons.CodeDEchecDOperation(creation, statut, codeServi);
            string code = string.IsNullOrEmpty(codeServi) ? "-" : codeServi;
            bool alerte = UI2AlertModal.AnnoncerTexteAvecDiagnostic(
                UI2ReseauRaisons.TermeDeTitreDEchecDOperation(creation), UI2Capabilities.ReasonText(raison), raison,
                statut + " " + code);
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=" + route + " cause=" +
                (creation ? "creation-refusee" : "resolution-refusee") + " statut=" + statut + " code=" + code +
                " raison=" + raison + " apres=" + Mathf.FloorToInt(apres) + "s relance=" +
                (relanceDeCreationEnCours ? 1 : 0) + " consequence=" + (alerte ? "alerte-ui2" : "aucune-surface-ui2"));
        }

        public bool PresentMatchMenu()
        {
            // Outside playable online, only EchauffementLocal can show a match menu. Online, an
            // already open menu counts as shown. A failed open returns false, logged as falling
            // back to the game's pause menu. After opening, time is unpaused so the match clock
            // keeps running under the menu.
            if (!NetMode.PlayableOnline)
                return EchauffementLocal.EnCours && EchauffementLocal.PresenterLeMenuDePartie();

            var menu = UI2Menus.Get("UI2MatchMenuScreen") as UI2MatchMenuScreen;
            if (menu != null && menu.IsOpen) return true;
            if (!UI2Menus.OpenModal("UI2MatchMenuScreen"))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=menu-de-partie cause=modale-absente" +
                    " consequence=repli-sur-le-menu-de-pause-du-jeu");
                return false;
            }
            RendreLeTempsAuServeur();
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=menu-de-partie forme=modale pause=aucune monde=autoritaire");
            return true;
        }

        public bool DismissMatchOverlays(string reason)
        {
            // Closes the match menu up to four times, with a second CloseTop when a leave
            // transition is still in progress. Stops without closing when the top is not a UI2
            // screen. Returns whether anything was closed.
            string motif = string.IsNullOrEmpty(reason) ? "inconnu" : reason;
            int fermes = 0;
            for (int i = 0; i < 4; i++)
            {
                var menu = UI2Menus.Get("UI2MatchMenuScreen") as UI2MatchMenuScreen;
                if (menu == null || !menu.IsOpen) break;
                if (UI2Menus.SommetOuvert() == null)
                {
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=fermeture-modale-de-partie" +
                        " cause=sommet-non-ui2 consequence=pile-conservee motif=" + motif);
                    break;
                }
                UI2Menus.CloseTop();
                if (UI2Transitions.SortieEnCours != null) UI2Menus.CloseTop();
                fermes++;
            }
            if (fermes == 0) return false;
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=fermeture-modale-de-partie ecrans=" + fermes +
                " motif=" + motif + " raison=le-verre-de-la-modale-recouvre-les-titres-de-manche");
            return true;
        }

        private static void RendreLeTempsAuServeur()
        {
            // Unpauses only when a TimeKeeper exists.
            if (Singleton<TimeKeeper>.InstanceExists) Singleton<TimeKeeper>.Instance.UnPauseTime();
        }

        public bool PresentMainMenu(string reason)
        {
            // Returns home as after a match and reports the call as handled.
            RamenerAUneSurfaceDeReprise(true);
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=reprise-apres-demontage motif=" +
                (string.IsNullOrEmpty(reason) ? "inconnu" : reason) + " vers=accueil");
            return true;
        }

        internal static bool RouteReelleInstallee
        {
            // True once Start has finished wiring on the bridge found by LePont.
            get
            {
                var pont = LePont();
                return pont != null && pont.initialized;
            }
        }

        internal static bool PrendreLeGesteHeberger()
        {
            // Entry point for other UI2 code. Returns false before initialization; otherwise the
            // operation is handed to DemarrerOperation, which may still ignore it.
            var pont = LePont();
            if (pont == null || !pont.initialized) return false;
            pont.DemarrerOperation(pont.Heberger());
            return true;
        }

        internal static bool PrendreLeGesteRejoindre()
        {
            var pont = LePont();
            if (pont == null || !pont.initialized) return false;
            pont.DemarrerOperation(pont.Rejoindre());
            return true;
        }

        public static bool QuitterLeMatchEnCours()
        {
            // Without a bridge, no departure is attempted.
            var pont = LePont();
            if (pont == null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_ROUTE_FAILED route=quitter-match cause=pont-absent consequence=aucun-depart");
                return false;
            }
            return pont.DemanderLeDepartDuMatch();
        }

        private bool DemanderLeDepartDuMatch()
        {
            // Publication, tab and emotes are stopped first. A voluntary departure is then tried.
            // If it is refused, the lobby or host cancel button is pressed, and if neither exists
            // the screens are brought home directly.
            ArreterLaPublicationDEtat();
            UI2TabMaintenu.Armer(false);
            tabArme = false;
            UI2CoucheDesEmotes.Armer(false);
            emotesArmees = false;
            if (DemanderLeDepartVolontaire()) return true;

            bool annulee = InvoquerBoutonLegacy("Lobby", "BTN_Cancel") || InvoquerBoutonLegacy("OnlineHost", "BTN_Cancel");
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=quitter-match session=" +
                (annulee ? "annulee" : "ANNULATION-IMPOSSIBLE") + " retour=accueil-par-PresentMainMenu");
            if (!annulee) RamenerAUneSurfaceDeReprise(true);
            return annulee;
        }

        public bool PresentRematchLobby(int localSlot, string sessionCode)
        {
            // Only logs and accepts; the results screen shows the rematch lobby through
            // RafraichirLeSalonDeRevanche.
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=revanche-salon-ouvert slot=" + localSlot +
                " surface=ecran-de-fin session=conservee");
            return true;
        }

        private void SignalerLaFinAuxMetriques()
        {
            // Without a match summary, the result is reported as abandon with zero values; the
            // player count is passed as read in both cases.
            int rang, points, eliminations, duree, joueurs, equipes, participants;
            string carte;
            bool resume = UI2Stubs.ResumeDeMatchPourTelemetrie(out rang, out points, out eliminations, out duree,
                out carte, out joueurs, out equipes, out participants);
            UI2TelemetrieAccroches.MatchTermine(
                resume ? UI2TelemetrieAccroches.ResultatDeMatch(rang, participants) : "abandon",
                resume ? rang : 0,
                resume ? duree : 0d,
                resume ? points : 0,
                resume ? eliminations : 0,
                joueurs);
        }

        private void RamenerAUneSurfaceDeReprise(bool pendantUnMatch)
        {
            // Leaves the match, stops publication and the tab, ends any seat wait, then resets the
            // stack to title and home, plus the join screen outside a match. Inside a match the
            // frame is recorded, so RetournerALAccueil in the same frame can keep this stack. Step
            // timings are stored for the return log.
            PostTraitementDeMatch.SortirDuMatch();
            ArreterLaPublicationDEtat();
            UI2TabMaintenu.Armer(false);
            tabArme = false;
            attenteDuSiege = false;
            if (manager == null) return;

            long debut = Stopwatch.GetTimestamp();
            manager.PopAllMenus();
            UI2Menus.Open("UI2TitleScreen");
            long apresTitre = Stopwatch.GetTimestamp();
            UI2Menus.Open("UI2EcrinScreen");
            long apresAccueil = Stopwatch.GetTimestamp();
            if (!pendantUnMatch) UI2Menus.Open("UI2JoinScreen");
            else imageDeLaRepriseALAccueil = UnityEngine.Time.frameCount;
            RebrancherLesEcransActifs();

            msRepriseTitre = MsDepuis(debut, apresTitre);
            msRepriseAccueil = MsDepuis(apresTitre, apresAccueil);
            msReprise = MsDepuis(debut, Stopwatch.GetTimestamp());
        }

        private static double MsDepuis(long debut, long fin)
        {
            // Example: with a frequency of 10,000,000 ticks per second, 25,000 ticks give 2.5 ms.
            return (fin - debut) * 1000d / Stopwatch.Frequency;
        }

        private static string Ms(double ms)
        {
            // One decimal in the invariant culture, so logs always use a dot.
            return ms.ToString("F1", CultureInfo.InvariantCulture);
        }

        private void JournaliserLeRetourDuBilan(double msClic, bool repriseDansLeClic)
        {
            // Quit-match timings are logged only when UIManager recorded them this frame, and
            // return timings only when the return ran in the same frame. The session figure
            // subtracts both from the click time, floored at zero.
            bool quitteCetteImage = UIManager.DernierQuitMatchImage == UnityEngine.Time.frameCount;
            UnityEngine.Debug.Log("[BBBUI2] UI2_RETOUR_BILAN ms_clic=" + Ms(msClic) +
                " ms_quitmatch=" + (quitteCetteImage ? Ms(UIManager.DernierQuitMatchMs) : "-") +
                " ms_exitmatch=" + (quitteCetteImage ? Ms(UIManager.DernierExitMatchMs) : "-") +
                " ms_joueurs=" + (quitteCetteImage ? Ms(UIManager.DernierCleanUpPlayersMs) : "-") +
                " ms_pile_de_fin=" + (quitteCetteImage ? Ms(UIManager.DernierPopAllMenusMs) : "-") +
                " ms_reprise=" + (repriseDansLeClic ? Ms(msReprise) : "-") +
                " ms_titre=" + (repriseDansLeClic ? Ms(msRepriseTitre) : "-") +
                " ms_accueil=" + (repriseDansLeClic ? Ms(msRepriseAccueil) : "-") +
                " ms_session=" + (quitteCetteImage && repriseDansLeClic
                    ? Ms(Math.Max(0d, msClic - UIManager.DernierQuitMatchMs - msReprise)) : "-"));
        }

        private bool PileDejaRameneeALAccueil()
        {
            // True only in the frame of a match return, with exactly title then home open, and
            // home as the manager's current menu.
            if (!RetourUniqueDuBilan || imageDeLaRepriseALAccueil != UnityEngine.Time.frameCount) return false;
            var titre = UI2Menus.Get("UI2TitleScreen");
            var accueil = UI2Menus.Get("UI2EcrinScreen");
            return titre != null && accueil != null &&
                   UI2Menus.EcranOuvertAuRang(0) == titre &&
                   UI2Menus.EcranOuvertAuRang(1) == accueil &&
                   UI2Menus.EcranOuvertAuRang(2) == null &&
                   manager.GetCurrentMenu() == accueil;
        }

        private bool InvoquerBoutonLegacy(string ancestor, string name)
        {
            // Searches the network menu, including inactive children, for the first button with
            // that name under an ancestor with that name. It invokes onClick directly, which does
            // not check whether the button is interactable or active.
            if (networkMenu == null) return false;
            foreach (var bouton in networkMenu.GetComponentsInChildren<Button>(true))
            {
                if (bouton != null && bouton.name == name && AUnParent(bouton.transform, ancestor))
                {
                    bouton.onClick.Invoke();
                    return true;
                }
            }
            return false;
        }

        private static bool AUnParent(Transform child, string name)
        {
            // The child itself counts as its own ancestor.
            for (var courant = child; courant != null; courant = courant.parent)
                if (courant.name == name) return true;
            return false;
        }

        // -------- Le salon autoritaire --------

        private static void AssurerUneSelection(InteractiveLobbyClient client)
        {
            // Keeps an existing selection. Otherwise it picks the player's creature when that cast
            // is free, else the first free cast, and sends it with 0 as the second argument.
            if (client == null || client.CustomGame == null || client.LocalSlot < 0) return;
            if (client.CustomGame.HasSelection(client.LocalSlot)) return;
            int castDuJoueur = CastDeLaCreatureDuJoueur(client.CustomGame, client.LocalSlot);
            int cast = castDuJoueur >= 0 ? castDuJoueur : PremierCastLibre(client.CustomGame, client.LocalSlot);
            if (cast < 0) return;
            client.UpdateSelection(cast, 0);
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=selection-de-cast index=" + cast + " source=" +
                (castDuJoueur == cast ? "creature-du-joueur" : "repli-defaut-ou-premier-libre") +
                " creature=" + UI2Cosmetiques.CreatureDuJoueur);
        }

        public static int CastDeLaCreatureDuJoueur(PlayableOnlineCustomGameSnapshot snapshot, int localSlot)
        {
            // Cast of the player's cosmetic creature, or -1 when the creature is unknown or its
            // cast is taken by another seat.
            if (snapshot == null) return -1;
            return CastLibreDe(snapshot, localSlot, UI2Cosmetiques.CreatureDuJoueur);
        }

        /// La créature par défaut si elle est libre, sinon le premier cast libre non masqué,
        /// sinon le premier cast libre masqué.
        public static int PremierCastLibre(PlayableOnlineCustomGameSnapshot snapshot, int localSlot)
        {
            // Example: the default creature is taken, casts 0 and 1 are taken, cast 2 is hidden
            // and cast 3 is free and visible: returns 3. If no visible free cast existed, it would
            // return 2. Casts beyond the name list count as not hidden.
            if (snapshot == null) return -1;
            int parDefaut = CastLibreDe(snapshot, localSlot, UI2Stubs.CreatureParDefaut);
            if (parDefaut >= 0) return parDefaut;

            var noms = UI2CreatureCatalog.NomsConnus();
            int premierMasque = -1;
            for (int cast = 0; cast <= snapshot.MaximumCastIndex; cast++)
            {
                if (CastOccupe(snapshot, localSlot, cast)) continue;
                if (cast < noms.Count && UI2ContenuRetire.CreatureMasquee(noms[cast]))
                {
                    if (premierMasque < 0) premierMasque = cast;
                }
                else
                {
                    return cast;
                }
            }
            return premierMasque;
        }

        private static int CastLibreDe(PlayableOnlineCustomGameSnapshot snapshot, int localSlot, string creature)
        {
            // Finds the first catalog name equal to the creature, ignoring case. Returns -1 when
            // it is not found, lies beyond MaximumCastIndex, or is held by another occupied seat.
            if (string.IsNullOrEmpty(creature)) return -1;
            var noms = UI2CreatureCatalog.NomsConnus();
            int cast = -1;
            for (int i = 0; i < noms.Count; i++)
            {
                if (string.Equals(noms[i], creature, StringComparison.OrdinalIgnoreCase))
                {
                    cast = i;
                    break;
                }
            }
            if (cast < 0 || cast > snapshot.MaximumCastIndex) return -1;
            return CastOccupe(snapshot, localSlot, cast) ? -1 : cast;
        }

        private static bool CastOccupe(PlayableOnlineCustomGameSnapshot snapshot, int localSlot, int candidat)
        {
            // The local seat is excluded, so keeping one's own cast is not a conflict.
            for (int slot = 0; slot < 6; slot++)
                if (slot != localSlot && snapshot.IsOccupied(slot) && snapshot.GetCastIndex(slot) == candidat) return true;
            return false;
        }

        private static bool SelectionLocaleUnique(PlayableOnlineCustomGameSnapshot snapshot, int localSlot)
        {
            // True when the local seat has a selection that no other occupied seat shares.
            if (snapshot == null || localSlot < 0 || !snapshot.HasSelection(localSlot)) return false;
            int cast = snapshot.GetCastIndex(localSlot);
            for (int slot = 0; slot < 6; slot++)
                if (slot != localSlot && snapshot.IsOccupied(slot) && snapshot.GetCastIndex(slot) == cast) return false;
            return true;
        }

        private void BasculerPret()
        {
            // A selection is ensured, when one can be found, before the ready flag is flipped.
            if (lobbyClient == null || lobbyClient.CustomGame == null || lobbyClient.LocalSlot < 0) return;
            AssurerUneSelection(lobbyClient);
            bool pret = lobbyClient.CustomGame.IsReady(lobbyClient.LocalSlot);
            lobbyClient.SetReady(!pret);
        }

        private void RejoindreLEquipe(int equipe)
        {
            // Team numbers start at 1, from the button index plus one.
            if (lobbyClient != null) lobbyClient.UpdateTeamAssignment(equipe);
        }

        private static void CopierLeCodeAutoritaire()
        {
            // Nothing is copied when there is no lobby code.
            string code = UI2Stubs.CodeDeLobby;
            if (!string.IsNullOrEmpty(code)) GUIUtility.systemCopyBuffer = code;
        }

        private void LancerLaPartie()
        {
            // A missing client or a refused launch is only logged.
            if (lobbyClient == null || !lobbyClient.RequestMatchLaunch())
                Echec("lancer", "roster-autoritaire-non-lancable");
        }

        private void ConfirmerLesReglagesDuLobby()
        {
            // LectureSeule is read before confirming. The screen confirms its own state, and
            // settings are sent only when it was editable.
            if (lobbySettings == null) return;
            bool lectureSeule = lobbySettings.LectureSeule;
            lobbySettings.Confirmer();
            if (lectureSeule) return;
            EnvoyerLesReglagesAutoritaires("confirmation-ui2");
        }

        private void EnvoyerLesReglagesAutoritaires(string source)
        {
            // Only slot 0 sends host settings. The team count is 0 outside team play, and with two
            // or more teams the host also moves itself to team 1. The result of each call is
            // logged.
            if (lobbyClient == null || lobbyClient.CustomGame == null || lobbyClient.LocalSlot != 0)
            {
                Echec("reglages-lobby", "hote-autoritaire-absent");
                return;
            }
            int equipes = UI2LobbySession.EnEquipes ? UI2LobbySession.NombreDEquipes(UI2LobbySession.Disposition) : 0;
            bool objectif = lobbyClient.UpdateHostSettings(0, UI2LobbySession.Objectif);
            bool temps = lobbyClient.UpdateHostTimeEffects(UI2LobbySession.EffetsDeTemps);
            bool equipesPosees = lobbyClient.UpdateHostTeamCount(equipes);
            if (equipes >= 2) lobbyClient.UpdateTeamAssignment(1);
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=reglages-lobby source=jeu-reseau origine=" + source +
                " objectif=" + (objectif ? 1 : 0) + " temps=" + (temps ? 1 : 0) +
                " equipes=" + (equipesPosees ? equipes : -1) +
                " limites=pouvoirs-bots-modificateurs-non-exposes-par-le-netcode");
        }

        public static string PseudoDeSiegeDuSalon(bool occupe, bool bot, int slot, int siegeLocal,
            string pseudoLocal, string nomServi, string langue)
        {
            // Vacant and bot seats show nothing. The local seat prefers its own pseudo, then the
            // served name. Other seats prefer the served name, then the host or guest label.
            // Example: slot 0, not local, no served name, gives the host label.
            if (!occupe || bot) return string.Empty;
            if (slot == siegeLocal)
                return !string.IsNullOrEmpty(pseudoLocal) ? pseudoLocal : nomServi ?? string.Empty;
            if (!string.IsNullOrEmpty(nomServi)) return nomServi;
            return LibelleDuSiege(occupe, bot, slot, siegeLocal, pseudoLocal, langue);
        }

        public static UI2LobbySession.Siege SiegeDuSalon(bool occupe, bool bot, int slot, int siegeLocal,
            string pseudoLocal, string nomServi, string langue)
        {
            // hote means occupied slot 0, and moi means the occupied local slot.
            return new UI2LobbySession.Siege
            {
                occupe = occupe,
                pseudo = PseudoDeSiegeDuSalon(occupe, bot, slot, siegeLocal, pseudoLocal, nomServi, langue),
                nomServi = true,
                hote = occupe && slot == 0,
                bot = bot,
                moi = occupe && slot == siegeLocal,
            };
        }

        public static string CreatureMontreeAuSiege(bool moi, string castDuSalon, string compte = null)
        {
            // Other seats use the account-based creature, with the lobby cast as fallback.
            // Locally, a served studio creature is shown. A creature that is not generated, or
            // that has the studio form, falls back to the lobby cast; any other generated creature
            // is shown as is.
            if (!moi) return UI2SiegesDuSalon.CreatureDAutrui(compte, castDuSalon);
            string creature = UI2Cosmetiques.CreatureDuJoueur;
            if (UI2CreaturesDeStudio.EstServie(creature)) return creature;
            if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(creature) || UI2CreaturesDeStudio.EstDeLaFormeStudio(creature))
                return castDuSalon;
            return creature;
        }

        private void AppliquerLeSnapshotAuLobby(UI2LobbyScreen screen, PlayableOnlineCustomGameSnapshot snapshot)
        {
            // Follows the crown and the role when seated and records the wire seats. It then fills
            // each card for slots 0 to 5 with occupancy, ready flag, 0-based team, served name,
            // account, creatures and hat. The color is the player color outside teams, or the team
            // token color, with white when the token is missing.
            screen.AfficherLeCode(UI2Stubs.CodeDeLobby, UI2Strings.CurrentLanguageCode());
            if (lobbyClient != null && snapshot != null && lobbyClient.LocalSlot >= 0)
            {
                UI2LobbySession.SuivreLaCouronne(
                    OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(lobbyClient.LocalSlot), NetworkMenuSessionRuntime.IsHost);
                screen.SuivreLeRole();
            }
            if (creaturesLobby == null) creaturesLobby = UI2CreatureCatalog.NomsConnus();

            string langue = UI2Strings.CurrentLanguageCode();
            var palette = UI2Palette.Current;
            byte masqueDesBots = PlayableOnlineMatchBootstrap.AuthoritativeBotControlledMask;
            NoterLesSiegesDuFil(snapshot, masqueDesBots);

            var cartes = screen.Cartes;
            for (int i = 0; i < cartes.Count; i++)
            {
                var carte = cartes[i];
                if (carte == null || carte.slot < 0 || carte.slot >= 6) continue;

                int slot = carte.slot;
                bool occupe = snapshot.IsOccupied(slot);
                int cast = occupe ? snapshot.GetCastIndex(slot) : -1;
                // Assignments are 1-based, and with no teams every seat is team 0. Example:
                // TeamCount 2 with assignment 2 gives 1; assignment 0 gives 0 after clamping.
                int equipe = snapshot.TeamCount == 0 ? 0 : Mathf.Max(0, snapshot.GetTeamAssignment(slot) - 1);
                bool bot = occupe && (masqueDesBots & (1 << slot)) != 0;

                // Names are remembered only for occupied human seats; other seats store a null raw
                // name.
                RetenirLeNomDuSiege(slot, occupe && !bot ? lobbyClient.NomDuSiege(slot) : null);
                var siege = SiegeDuSalon(occupe, bot, slot, lobbyClient.LocalSlot, UI2Stubs.Pseudo,
                    occupe && !bot ? lobbyClient.NomDuSiege(slot) : null, langue);
                siege.pret = occupe && snapshot.IsReady(slot);
                siege.equipe = equipe;
                string castDuSalon = cast >= 0 && cast < creaturesLobby.Count ? creaturesLobby[cast] : string.Empty;
                siege.compte = UI2SiegesDuSalon.CompteDuSiege(slot);
                siege.creatureDeBase = castDuSalon;
                siege.creature = CreatureMontreeAuSiege(siege.moi, castDuSalon, siege.compte);
                siege.chapeau = occupe ? snapshot.GetHatIndex(slot) : 0;

                Color couleur;
                if (snapshot.TeamCount == 0)
                    couleur = UI2LobbyScreen.CouleurDeJoueur(slot, palette);
                else if (!palette.TryGetToken(UI2LobbySession.TokenDEquipe(equipe, true), out couleur))
                    couleur = Color.white;

                carte.Appliquer(siege, couleur, lobbyClient.LocalSlot == 0, langue);
            }
            // The add-bot button is hidden again after every application.
            CacherLAjoutDeBot(screen);
        }

        // -------- Outils de développement --------

        private void ObserverLeTabDePreuve(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // Runs only with UI2Dev enabled. Outside play, a forced press is released and both
            // flags are reset. During play, the trigger file next to the data folder forces one
            // press and is deleted; an IO failure logs only the exception type. The tab opening is
            // logged once.
            if (!UI2Dev.IsEnabled) return;
            if (phase != NetworkMenuSessionRuntime.SessionPhase.Playing)
            {
                if (devTabDemandee) UI2TabMaintenu.LibererLaPression();
                devTabDemandee = false;
                devTabOuvertureJournalisee = false;
                return;
            }

            if (!devTabDemandee)
            {
                try
                {
                    var donnees = new DirectoryInfo(Application.dataPath);
                    string chemin = donnees.Parent == null
                        ? string.Empty
                        : Path.Combine(donnees.Parent.FullName, DevForceTabFileName);
                    if (!string.IsNullOrEmpty(chemin) && File.Exists(chemin))
                    {
                        File.Delete(chemin);
                        UI2TabMaintenu.ForcerLaPression(true);
                        devTabDemandee = true;
                        UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=tab-demande");
                    }
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GAME_AUTOMATION status=tab-refuse cause=" + exception.GetType().Name);
                }
            }

            if (devTabDemandee && !devTabOuvertureJournalisee && UI2TabMaintenu.EstOuvert)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_AUTOMATION status=tab-ouvert screen=" + UI2TabMaintenu.EcranOuvert);
                devTabOuvertureJournalisee = true;
            }
        }

        // -------- La fin de match --------

        private IEnumerator FinirLaPartie()
        {
            // Stops publication and the tab, publishes the final result or declares it
            // unavailable, reports telemetry, releases the end screen and frees unused shells. It
            // then waits one frame before popping the menus and opening results.
            ArreterLaPublicationDEtat();
            UI2TabMaintenu.Armer(false);
            tabArme = false;
            var runtime = PlayableOnlineRuntime.Instance;
            if (!UI2Stubs.PublierResultatDuJeu(Singleton<GameManager>.Instance, runtime != null ? runtime.LocalSlot : 0))
                UI2Stubs.DeclarerLeResultatIndisponible("score-jeu-absent");
            SignalerLaFinAuxMetriques();
            PlayableOnlineMatchBootstrap.ReleaseOnlineMatchEndScreen("ui2-victory");
            HermesCastShells.LibererLesCoquillesInutiles("entree-resultats");
            revancheEntreeArmee = false;
            salonDeRevancheJournalise = false;
            // The yield leaves one frame between releasing the end screen and rebuilding the
            // stack.
            yield return null;

            if (manager != null) manager.PopAllMenus();
            UI2Menus.Open("UI2ResultatsScreen");
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE de=match vers=UI2ResultatsScreen scores=jeu-reel session=conservee-pour-la-revanche");
            finDePartie = null;
        }

        public static bool QuitterUnEcranDeFinDeMatch()
        {
            // Without a bridge, the caller keeps its own exit path.
            var pont = LePont();
            if (pont == null)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=sortie-de-fin-de-match refus=pont-absent regime=legacy-ou-demo");
                return false;
            }
            return pont.TerminerLaChaineDeFinDeMatch();
        }

        private bool TerminerLaChaineDeFinDeMatch()
        {
            // Refused without a session; otherwise the session is closed on the way home.
            var phase = NetworkMenuSessionRuntime.Phase;
            if (phase == NetworkMenuSessionRuntime.SessionPhase.Inactive)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=sortie-de-fin-de-match refus=aucune-session phase=" + phase);
                return false;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=sortie-de-fin-de-match geste=ecran consequence=fermeture-de-session");
            RetournerALAccueil();
            return true;
        }

        private void RetournerALAccueil()
        {
            // Times the lobby cancel click and returns early without a manager. It logs the
            // timings, and skips the rebuild when a match return in this frame already left title
            // and home on the stack.
            long debut = Stopwatch.GetTimestamp();
            bool fermee = InvoquerBoutonLegacy("Lobby", "BTN_Cancel");
            double msClic = MsDepuis(debut, Stopwatch.GetTimestamp());
            if (manager == null) return;

            JournaliserLeRetourDuBilan(msClic, imageDeLaRepriseALAccueil == UnityEngine.Time.frameCount);
            if (PileDejaRameneeALAccueil())
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE de=bilan vers=accueil pile=reinitialisee-par-la-reprise session=" +
                    (fermee ? "fermee" : "deja-close"));
                return;
            }
            manager.PopAllMenus();
            UI2Menus.Open("UI2TitleScreen");
            UI2Menus.Open("UI2EcrinScreen");
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE de=bilan vers=accueil pile=reinitialisee session=" +
                (fermee ? "fermee" : "deja-close"));
        }

        // -------- Quarantaine d'entrée à la sortie du titre --------

        internal void QuarantinerLaSortieDuTitre()
        {
            // Disables the EventSystem for one frame when the title is left. State is captured
            // only when none is held, so overlapping calls restore the first values. A running
            // quarantine is stopped and replaced, and nothing happens without an EventSystem.
            CapturerEtatInitialDeLaQuarantaine();
            if (!quarantaineEtatCapture) return;
            if (quarantine != null) StopCoroutine(quarantine);
            quarantine = StartCoroutine(QuarantaineDUnFrame());
        }

        private void CapturerEtatInitialDeLaQuarantaine()
        {
            // Records the enabled and navigation flags once, until they are restored.
            if (quarantaineEtatCapture) return;
            eventSystemDeLaQuarantaine = manager != null ? manager.eventSystem : null;
            if (eventSystemDeLaQuarantaine == null) return;
            eventSystemEtaitActif = eventSystemDeLaQuarantaine.enabled;
            eventSystemEnvoyaitNavigation = eventSystemDeLaQuarantaine.sendNavigationEvents;
            quarantaineEtatCapture = true;
        }

        private IEnumerator QuarantaineDUnFrame()
        {
            // Restoration uses the captured values, whatever the EventSystem was set to in
            // between.
            var eventSystem = eventSystemDeLaQuarantaine;
            if (eventSystem == null) yield break;
            eventSystem.enabled = false;
            UnityEngine.Debug.Log("[BBBUI2] UI2_INPUT_QUARANTINE source=titre duree=1-frame");
            yield return null;
            RestaurerEtatInitialDeLaQuarantaine();
            quarantine = null;
        }

        private void RestaurerEtatInitialDeLaQuarantaine()
        {
            // Clears the capture, so the next quarantine records fresh values.
            if (!quarantaineEtatCapture) return;
            if (eventSystemDeLaQuarantaine != null)
            {
                eventSystemDeLaQuarantaine.enabled = eventSystemEtaitActif;
                eventSystemDeLaQuarantaine.sendNavigationEvents = eventSystemEnvoyaitNavigation;
            }
            eventSystemDeLaQuarantaine = null;
            quarantaineEtatCapture = false;
        }

        private void OnDestroy()
        {
            // Unregisters, restores input, stops publication, releases a forced tab press and
            // disarms the tab.
            OnlineSessionPresentation.Unregister(this);
            RestaurerEtatInitialDeLaQuarantaine();
            ArreterLaPublicationDEtat();
            if (devTabDemandee) UI2TabMaintenu.LibererLaPression();
            UI2TabMaintenu.Armer(false);
        }

        /// <summary>
        /// Setup lives in OnEnable and Start; Unity creates the component through AddComponent.
        /// </summary>
        public UI2GameBridge() { }
    }
}
