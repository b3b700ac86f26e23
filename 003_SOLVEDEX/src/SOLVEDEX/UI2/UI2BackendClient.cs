using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Client backend de l'interface 2.
    ///
    /// Il regroupe l'accès HTTP vers le backend : la file des requêtes, la file du
    /// matchmaking casual, l'atelier des créations, le calendrier du retour, le classement,
    /// la carrière et la session persistante. Les faits serveur sont déposés dans
    /// <see cref="UI2Stubs"/>.<see cref="UI2Stubs.BackendSnapshot"/>. Les logs gardent leurs
    /// marqueurs <c>UI2_BACKEND_BOOT</c> / <c>UI2_BACKEND_AUTH</c> / <c>UI2_BACKEND_DOMAIN</c> /
    /// <c>UI2_COMPTE_APPAREIL</c> / <c>UI2_GALERIE_HTTP</c>.
    /// </summary>
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Marqueur des appels de l'atelier des créations.
        /// </summary>
        public const string AtelierTag = "UI2_ATELIER_TRANSPORT";

        /// <summary>
        /// Le retour de tous les jours : ce qui est dû aujourd'hui et ce qui a déjà été
        /// réclamé.
        /// </summary>
        private const string RouteDuRetour = "/me/return-calendar";

        /// <summary>
        /// Marqueur des appels du « compte appareil » (le fichier bundle du backend).
        /// </summary>
        public const string CompteAppareilTag = "UI2_COMPTE_APPAREIL";

        private string motDePasseEnDoute;

        private string compteDuDoute;

        public const string CodeAucunDoute = "no-doubt";

        /// <summary>
        /// Garde de la déconnexion : le fichier du compte courant déclare qu'il DOIT
        /// être supprimé mais la suppression n'est avérée nulle part dans cette
        /// installation. Aucun appel ; la suppression reste en attente.
        /// </summary>
        public const string CodeDeconnexionFichierSeul = "device-file-only";

        /// <summary>
        /// Déconnexion refusée sans appeler le serveur : il ne reste aucun moyen connu
        /// de revenir sur le compte.
        /// </summary>
        public const string CodeDeconnexionSansMoyenConnu = "no-known-way-back";

        /// <summary>
        /// Déconnexion refusée sans appeler le serveur : un changement de mot de passe
        /// tapé sur l'appareil reste en doute.
        /// </summary>
        public const string CodeDeconnexionEnDoute = "password-change-in-doubt";

        /// <summary>
        /// Garde de la déconnexion : la confirmation du mot de passe du fichier n'a pas
        /// encore été entendue du serveur. Aucun appel.
        /// </summary>
        public const string CodeDeconnexionAConfirmer = "password-unconfirmed";

        public const string CreationsTag = "UI2_CREATIONS";

        private bool lectureDesCreaturesDeStudioEnVol;

        private bool relectureDesCreaturesDeStudioNotee;

        private const float BorneDuCoffreSecondes = 10f;

        /// <summary>
        /// Le transport du banc — le MÊME port que l'atelier (SendForm sans X-Idempotency-Key).
        /// </summary>
        public Func<string, string, string, string, ReponseEscouade> TransportEscouadePourBanc;

        /// <summary>
        /// Marqueur des appels de la galerie.
        /// </summary>
        public const string GalerieTag = "UI2_GALERIE_HTTP";

        /// <summary>
        /// Les récompenses d'un compte — relevé dans
        /// <c>UI2MultiplayerCooperativeMain.RewardsUrl</c>.
        /// </summary>
        public const string RouteDesRecompenses = "/me/rewards";

        /// <summary>La vitrine, relevée dans <c>UI2MultiplayerCooperativeMain.RewardsCardUrl</c>.</summary>
        public const string RouteDeLaCarte = "/me/rewards/card";

        /// <summary>L'événement particulier, relevé dans UI2MultiplayerCooperativeMain.RewardsEffectsUrl.</summary>
        public const string RouteDesEffets = "/me/rewards/effects";

        public const string RouteDuCatalogueDesRecompenses = "/rewards/catalog";

        public const string RouteDuVisage = "/me/rewards/creature";

        public const string RouteDuFrisbee = "/me/rewards/boomerang";

        public const string RouteDeLaRoue = "/me/rewards/emote-wheel";

        public const string RouteDuSkinDeDisque = "/me/rewards/disc-skin";

        public const string RouteDeLaTraineeDeDisque = "/me/rewards/disc-trail";


        public const string RoutePrestige = "/me/pass/prestige/";

        private const int ClefsDeSuppressionEnDouteMaximum = 16;

        public const string BootTag = "UI2_BACKEND_BOOT";
        public const string AuthTag = "UI2_BACKEND_AUTH";
        /// <summary>
        /// Marqueur des appels de bord du profil joueur.
        /// </summary>
        public const string DomainTag = "UI2_BACKEND_DOMAIN";
        private const int TimeoutSeconds = 5;

        private string baseUrl;
        private string deviceId;
        private string accessToken;
        private string refreshToken;

        private static UI2BackendClient courant;
        private bool sessionPersistante;
        private bool operationEnCours;

        public static Func<string, string, string, string, string, string[]> ReseauDeBanc;

        /// <summary>
        /// Délai laissé, en secondes, aux appels d'affichage pour passer devant la sonde
        /// de démarrage courante. Au bout du délai, la sonde reprend.
        /// </summary>
        private const double BorneDAttentePrioritaire = 0.5;

        private OrigineDeSession origineDeLaSession;

        private IDisposable reservationDuCache;

        /// <summary>
        /// Raison lue là où il n'y a PAS d'instantané du serveur à consulter — aucune session
        /// ouverte.
        /// </summary>
        public const string SansSessionRaison = "aucune-session";

        /// <summary>
        /// Lecture des annonces — hors session, comme la carte.
        /// </summary>
        public const string RouteAnnonces = "/announcements";

        public const string RouteRecus = "/me/match-receipts";

        public const int RecusParPage = 6;

        private Coroutine fileCasualEnCours;
        private JoinEphemeralKey fileCasualClef;
        private string fileCasualTicket;
        private UI2Matchmaking.TypeDeFile fileCasualType;
        private UI2Matchmaking.TypeDeFile fileCasualTypeSurvivant;
        private JoinEphemeralKey fileCasualClefSurvivante;
        private string fileCasualCandidat;
        private int fileCasualDernierSeq;
        private bool fileCasualMatchServi;
        private bool fileCasualDepartEnVol;
        private float fileCasualDepartDepuis;
        private const float DepartEnVolMaxSecondes = 30f;
        private int fileCasualEchecsIllisibles;
        private EntreeEnFile fileCasualEntreeDemandee;
        private EntreeEnFile fileCasualEntree;
        private bool fileCasualSondeEnVol;
        private int fileCasualGeneration;
        private bool relectureDeRetraitEnCours;

        /// <summary>Horodatage (temps réel) de la dernière demande de relecture, pour le filet de rattrapage.</summary>
        private float relectureDeRetraitDepuis;

        /// <summary>Le filet se limite aux files d'attente : au-delà, une relecture oubliée n'a plus de raison d'être vive.</summary>
        private const float RelectureDeRetraitPerimeeSecondes = 60f;

        // Lots dont la lecture complète est EN VOL.
        private bool volAvecLeCompte;
        private bool volAvecLesCapacites;
        private bool compteDemandeDansLeVol;
        private bool capacitesDemandeesDansLeVol;

        private bool compteARelire;
        private bool compteARelireAvecCapacites;
        private bool capacitesARelire;

        private const string ChampDesModes = "game_modes";

        /// <summary>
        /// Le courrier du compte — relevé dans <c>UI2MultiplayerCooperativeMain.MailboxUrl</c>.
        /// </summary>
        public const string RouteCourrier = "/me/mailbox";
        public const string RouteResumeCourrier = "/me/mailbox/summary";
        public const string SuffixeReclamationCourrier = "/claim";
        public const int PageDeCourrierParDefaut = 20;
        public const string SuffixeLectureCourrier = "/read";

        /// <summary>
        /// Le parcours actif de la carrière — relevé dans
        /// <c>UI2MultiplayerCooperativeMain.PassUrl</c>. Le palier atteint se RÉCLAME par la
        /// route suffixée du niveau.
        /// </summary>
        public const string RoutePasse = "/me/pass";

        public const string RouteClaimDePalier = "/me/pass/claim/";

        /// <summary>
        /// L'achat du passe de saison (<c>UI2MultiplayerCooperativeMain.SeasonPurchaseUrl</c>).
        /// </summary>
        public const string RouteAchatDuPasse = "/season/pass/purchase";

        public const string RouteQuetes = "/me/quests";

        public const string RouteCosmetiques = "/me/cosmetics";

        public const string RouteDuPseudo = "/me/display_name";

        public const string RouteAcquittementOnboarding = "/me/onboarding/character-creation/acknowledge";

        private bool paquetEnCours;

        private VolDuRafraichissement volDuRafraichissement;

        private LectureEnVol sondeDuPremierUsage;

        private bool sondeSuivanteDemandee;

        public const string RouteDeLaSonde = "/me";

        public void LireLaSyntheseDeLAtelier(Action<ReponseDAtelier> fini)
        {
            StartCoroutine(EnFile(AtelierRoutine("synthese", UnityWebRequest.kHttpVerbGET,
                    "/creations/v1/me/atelier", null, null, fini)));
        }

        public void LireUneRubriqueDeLAtelier(UI2CreationContrat.Rubrique rubrique, string curseur, Action<ReponseDAtelier> fini)
        {
            StartCoroutine(EnFile(AtelierRoutine("rubrique", UnityWebRequest.kHttpVerbGET,
                    UI2CreationContrat.RouteDeLaRubrique(rubrique, curseur), null, null, fini)));
        }

        public void ListerLesBrouillons(Action<ReponseDAtelier> fini)
        {
            StartCoroutine(EnFile(AtelierRoutine("brouillons", UnityWebRequest.kHttpVerbGET,
                    "/creations/v1/me/drafts", null, null, fini)));
        }

        public void LireUnBrouillon(string brouillonId, Action<ReponseDAtelier> fini)
        {
            // A malformed draft id is refused synchronously, without a session check and without a
            // request.
            if (!UI2CreationContrat.IdentifiantDeBrouillonValide(brouillonId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("brouillon", UnityWebRequest.kHttpVerbGET,
                    UI2CreationContrat.RouteDuBrouillon(brouillonId), null, null, fini)));
        }

        /// <summary>
        /// Sauvegarde d'un brouillon sous la révision attendue.
        /// </summary>
        public void SauverUnBrouillon(string brouillonId, UI2CreationContrat.ContenuDeBrouillon contenu,
            int revisionAttendue, Action<ReponseDAtelier> fini)
        {
            if (!UI2CreationContrat.IdentifiantDeBrouillonValide(brouillonId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("sauvegarde", UnityWebRequest.kHttpVerbPUT,
                    UI2CreationContrat.RouteDuBrouillon(brouillonId),
                    UI2CreationContrat.CorpsDeBrouillon(contenu, revisionAttendue), null, fini)));
        }

        public void ResoudreUnBrouillon(string brouillonId, int revisionAttendue, int revisionDeBrancheAttendue,
            bool garderLaBranche, Action<ReponseDAtelier> fini)
        {
            if (!UI2CreationContrat.IdentifiantDeBrouillonValide(brouillonId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("resolution", "POST",
                    UI2CreationContrat.RouteDeResolutionDuBrouillon(brouillonId),
                    UI2CreationContrat.CorpsDeResolution(revisionAttendue, revisionDeBrancheAttendue,
                        garderLaBranche), null, fini)));
        }

        public void SupprimerUnBrouillon(string brouillonId, int revisionAttendue, Action<ReponseDAtelier> fini)
        {
            if (!UI2CreationContrat.IdentifiantDeBrouillonValide(brouillonId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("suppression", "POST",
                    UI2CreationContrat.RouteDeSuppressionDuBrouillon(brouillonId),
                    UI2CreationContrat.CorpsDeRevisionSeule(revisionAttendue), null, fini)));
        }

        /// <summary>
        /// Envoi du brouillon — un POST d'action sous la clef d'idempotence donnée. Le verdict
        /// part vers <paramref name="fini"/> ; le corps brut part en jumeau vers
        /// <paramref name="brut"/>.
        /// </summary>
        public void EnvoyerUnBrouillon(string clef, string brouillonId, int revisionAttendue,
            Action<UI2Creation.Reponse> fini, Action<ReponseDAtelier> brut)
        {
            // The draft id is checked before anything is queued. A malformed id never reaches the
            // network and is reported as not retryable.
            if (!UI2CreationContrat.IdentifiantDeBrouillonValide(brouillonId))
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("identifiant-hors-forme", false));
                return;
            }
            StartCoroutine(EnFile(EnvoiDeBrouillonRoutine(clef, brouillonId, revisionAttendue, fini, brut)));
        }

        private IEnumerator EnvoiDeBrouillonRoutine(string clef, string brouillonId, int revisionAttendue,
            Action<UI2Creation.Reponse> fini, Action<ReponseDAtelier> brut)
        {
            if (!SessionVivante)
            {
                // A missing session is reported as retryable, unlike a malformed draft id, which
                // is final.
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation(UnityWebRequest.kHttpVerbPOST,
                    UI2CreationContrat.RouteDEnvoiDuBrouillon(brouillonId),
                    UI2CreationContrat.CorpsDeRevisionSeule(revisionAttendue), clef,
                returned => { reponse = returned; });
            // The raw reply goes to brut before the verdict goes to fini, so a listener on both
            // sees the body first.
            if (brut != null)
            {
                brut(Traduire(reponse, "envoi"));
            }
            Rendre(fini, VerdictDe(reponse, "envoi-du-brouillon"));
        }

        /// <summary>
        /// L'idée admise d'une création.
        /// </summary>
        public void LireLIdeeAdmise(string creationId, Action<ReponseDAtelier> fini)
        {
            if (!UI2CreationContrat.IdentifiantDeCreationValide(creationId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("idee", UnityWebRequest.kHttpVerbGET,
                    UI2CreationContrat.RouteDeLIdee(creationId), null, null, fini)));
        }

        /// <summary>
        /// L'histoire d'une création, page par page à partir du curseur.
        /// </summary>
        public void LireLHistoireDUneCreation(string creationId, string curseur, Action<ReponseDAtelier> fini)
        {
            if (!UI2CreationContrat.IdentifiantDeCreationValide(creationId))
            {
                RendreAtelier(fini, Refus("identifiant-hors-forme"));
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("histoire", UnityWebRequest.kHttpVerbGET,
                    UI2CreationContrat.RouteDeLHistoire(creationId, curseur), null, null, fini)));
        }

        public void PoserDesMarquesDeLAtelier(IList<UI2CreationContrat.Marque> marques, Action<ReponseDAtelier> fini)
        {
            // An empty or null list answers success at once, with no session check and no request.
            if (marques == null || marques.Count == 0)
            {
                // Rien à dire — SANS pré-condition de session.
                RendreAtelier(fini, new ReponseDAtelier { succes = true, corps = string.Empty });
                return;
            }
            StartCoroutine(EnFile(AtelierRoutine("marques", UnityWebRequest.kHttpVerbPOST,
                    "/creations/v1/me/atelier/marks", UI2CreationContrat.CorpsDeMarques(marques), null, fini)));
        }

        private IEnumerator AtelierRoutine(string quoi, string methode, string route, string corps, string clef, Action<ReponseDAtelier> fini)
        {
            // Without a live session, the answer is flagged as a transport failure with reason
            // "session-absente" and no request is sent.
            if (!SessionVivante)
            {
                RendreAtelier(fini, new ReponseDAtelier { transport = true, refus = "session-absente" });
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation(methode, route, corps, clef, returned => { reponse = returned; });
            RendreAtelier(fini, Traduire(reponse, quoi));
        }

        private static ReponseDAtelier Traduire(HttpResult reponse, string quoi)
        {
            // A missing reply is reported like a transport error, with the reason "network-error".
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] " + AtelierTag + " " + quoi + " status=transport");
                return new ReponseDAtelier { transport = true, refus = reponse != null ? reponse.Failure : "network-error" };
            }
            if (reponse.Success)
            {
                return new ReponseDAtelier { succes = true, statut = reponse.Status, corps = reponse.Body ?? string.Empty };
            }

            // A refusal keeps its status, body and Retry-After, so callers can wait before sending
            // again.
            string raison = reponse.Failure ?? string.Empty;
            Debug.LogWarning("[BBBUI2] " + AtelierTag + " " + quoi + " status=" + reponse.Status
                    + " raison=" + (raison.Length > 0 ? raison : "(sans code)"));
            return new ReponseDAtelier
            {
                succes = false,
                statut = reponse.Status,
                refus = raison,
                corps = reponse.Body ?? string.Empty,
                attenteSecondes = reponse.RetryAfter,
            };
        }

        private static ReponseDAtelier Refus(string raison)
        {
            return new ReponseDAtelier { succes = false, refus = raison };
        }

        private static void RendreAtelier(Action<ReponseDAtelier> fini, ReponseDAtelier reponse)
        {
            if (fini != null)
            {
                fini(reponse);
            }
        }

        /// <summary>
        /// La lecture du retour de tous les jours : le calendrier du compte et ce qui a déjà
        /// été réclamé. Une lecture déjà en vol n'en lance pas une seconde.
        /// </summary>
        internal bool DemanderLectureDuRetour()
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            // The request is refused, and false returned, when the component is inactive, there is
            // no session, or the snapshot account is not a valid server id.
            if (!isActiveAndEnabled || !SessionVivante || instantane == null
                || !IdentifiantServeurValide(instantane.AccountId))
            {
                return false;
            }
            int ticket;
            // When Commencer declines, a read is already under way. The caller still gets true
            // because the read it asked for is happening.
            if (!UI2CalendrierRetour.Commencer(instantane.AccountId, ecriture: false, out ticket))
            {
                return true;
            }
            StartCoroutine(EnFile(LectureDuRetourRoutine(instantane.AccountId, ticket,
                SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Generation)));
            return true;
        }

        private IEnumerator LireCalendrierRetour(UI2BackendSnapshot snapshot)
        {
            // The calendar is declared unavailable with the reason "sans-session" before any
            // ticket is taken, so nothing is left in flight.
            if (snapshot == null || !snapshot.AccountLoaded || !SessionVivante
                || !IdentifiantServeurValide(snapshot.AccountId))
            {
                DeclarerLeCalendrierRetour(false, "sans-session");
                yield break;
            }
            int ticket;
            if (!UI2CalendrierRetour.Commencer(snapshot.AccountId, ecriture: false, out ticket))
            {
                yield break;
            }
            yield return LectureDuRetourDansInstantane(snapshot, ticket,
                SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Generation);
        }

        /// <summary>
        /// Le calendrier est à LA SESSION qui l'a demandé. La session valide ne suffit pas :
        /// un A.B.A rapide garde le même jeton et la même génération, mais le ticket
        /// appartenait au premier compte.
        /// </summary>
        private bool RetourToujoursDuCompte(UI2BackendSnapshot snapshot, int ticket, int generation)
        {
            // A live session alone is not enough. The generation, the ticket and the in-memory
            // session account must all still match the snapshot's account. This keeps a reply that
            // arrives after a switch from being written into another account's calendar.
            return SessionVivante
                && generation == SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Generation
                && UI2CalendrierRetour.TicketCourant(ticket)
                && snapshot != null
                && string.Equals(compteDeLaSessionEnMemoire, snapshot.AccountId, StringComparison.Ordinal);
        }

        private IEnumerator LectureDuRetourRoutine(string compte, int ticket, int generation)
        {
            yield return LectureDuRetourDansInstantane(InstantaneRetourCourant(compte), ticket, generation);
        }

        private static UI2BackendSnapshot InstantaneRetourCourant(string compte)
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            // A snapshot that now belongs to another account yields null, which the ownership
            // check then rejects.
            return instantane != null && string.Equals(instantane.AccountId, compte, StringComparison.Ordinal)
                ? instantane : null;
        }

        private IEnumerator LectureDuRetourDansInstantane(UI2BackendSnapshot snapshot, int ticket, int generation)
        {
            try
            {
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                // L'étampe « en chargement » est posée après le ticket, donc la session
                // absente ne laisse aucun « en vol » fantôme.
                UI2EtatsDeDomaine.Declarer("return-calendar",
                    UI2EtatsDeDomaine.Etat.EnChargement, string.Empty);
                UI2EtatsDeDomaine.SignalerUnChangement();
                yield return RelireLeRetour(snapshot, ticket, generation);
            }
            finally
            {
                // Ending the ticket in the finally block releases it even when the routine exits
                // early or is stopped.
                UI2CalendrierRetour.Terminer(ticket, ecriture: false);
            }
        }

        private IEnumerator RelireLeRetour(UI2BackendSnapshot snapshot, int ticket, int generation)
        {
            HttpResult reponse = null;
            yield return Get(RouteDuRetour, returned => { reponse = returned; });
            // The session is checked again after the await, because the account may have changed
            // while the request was in flight.
            if (!RetourToujoursDuCompte(snapshot, ticket, generation))
            {
                yield break;
            }
            UI2CalendrierRetour.Donnees donnees;
            if (ResultatValide(reponse)
                && UI2CalendrierRetour.EssayerLire(reponse.Body, out donnees))
            {
                snapshot.CalendrierRetour = donnees;
                UI2CalendrierRetour.Publier(donnees);
                DeclarerLeCalendrierRetour(true, "calendrier-servi");
            }
            else
            {
                // Un échec de relecture retire le calendrier de l'instantané et le déclare
                // invalide avec la raison lue.
                snapshot.CalendrierRetour = null;
                string raison = RaisonDuRetour(reponse);
                UI2CalendrierRetour.Invalider(raison);
                DeclarerLeCalendrierRetour(false, raison);
            }
        }

        /// <summary>
        /// La réclamation de LA journée regardée — le POST du calendrier. Une deuxième
        /// demande pendant une réclamation en vol est refusée (<c>false</c>). Au retour, le
        /// calendrier, le portefeuille et les cosmétiques sont relus avant le verdict.
        /// </summary>
        internal bool DemanderRecompenseDuRetour(int index, Action<UI2CalendrierRetour.Verdict> fini)
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            if (!isActiveAndEnabled || !SessionVivante || instantane == null
                || !IdentifiantServeurValide(instantane.AccountId))
            {
                return false;
            }
            // The program is captured at tap time, so the routine can later detect that the
            // calendar moved on to another program.
            string programme = UI2CalendrierRetour.Courant.programmeId;
            int ticket;
            // This uses ecriture: true, a separate slot from the plain calendar read. Unlike
            // the read request, a claim already in flight is refused and false is returned.
            if (!UI2CalendrierRetour.Commencer(instantane.AccountId, ecriture: true, out ticket))
            {
                return false;
            }
            StartCoroutine(EnFile(RecompenseDuRetourRoutine(
                instantane.AccountId, programme, index, ticket,
                SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Generation, fini)));
            return true;
        }

        private IEnumerator RecompenseDuRetourRoutine(string compte, string programme, int index, int ticket,
            int generation, Action<UI2CalendrierRetour.Verdict> fini)
        {
            try
            {
                // The snapshot is looked up again by account when the coroutine runs, because the
                // request may have waited in the queue while the shared snapshot changed.
                UI2BackendSnapshot snapshot = InstantaneRetourCourant(compte);
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                // The calendar is re-read before claiming so the check below uses server data, not
                // the state from when the player tapped.
                yield return RelireLeRetour(snapshot, ticket, generation);
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                UI2CalendrierRetour.Donnees donnees = snapshot.CalendrierRetour;
                var verdict = new UI2CalendrierRetour.Verdict();
                // A missing calendar after the re-read means the read itself failed. The reason of
                // that read is reused, and a retry is allowed.
                if (donnees == null)
                {
                    verdict.raison = UI2CalendrierRetour.DerniereRaison;
                    verdict.retentable = true;
                }
                else if (!string.Equals(donnees.programmeId, programme, StringComparison.Ordinal)
                         || !UI2CalendrierRetour.EstReclamable(donnees, index))
                {
                    // Quelque chose a bougé entre le tap et le verbe : rien n'est parti.
                    verdict.raison = "return_calendar_not_claimable";
                }
                else
                {
                    // La clef d'idempotence : compte, programme et journée.
                    string clef = "return:" + snapshot.AccountId + ":" + programme + ":"
                        + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    HttpResult reponse = null;
                    // The claim body is an empty JSON object; the day being claimed is carried
                    // only by the idempotency key.
                    yield return SendAvecRotation(
                        "POST",
                        "/me/return-calendar/claim",
                        "{}",
                        clef,
                        returned => { reponse = returned; });
                    if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                    {
                        yield break;
                    }
                    UI2CalendrierRetour.Recu recu;
                    if (ResultatValide(reponse)
                        && UI2CalendrierRetour.LireRecu(reponse.Body, programme, index, out recu))
                    {
                        verdict.reussi = true;
                        verdict.raison = string.Empty;
                        verdict.recu = recu;
                    }
                    else
                    {
                        // A retry is offered only where sending again could change the outcome: no
                        // reply, a transport error, a 2xx whose receipt did not parse, 429, or any
                        // 5xx. Any other status, such as 400 or 409, is final.
                        verdict.raison = RaisonDuRetour(reponse);
                        // Un ressaisissement n'est offert que là où un renvoi change
                        // quelque chose — un 4xx répété donnerait la même réponse.
                        verdict.retentable = reponse == null || reponse.ErreurDeTransport
                            || reponse.Success || reponse.Status == 429 || reponse.Status >= 500;
                    }
                    // La situation a ÉTÉ relue, réussite comme échec : le calendrier montre
                    // ce que le serveur en sait.
                    yield return RelireLeRetour(snapshot, ticket, generation);
                }
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                yield return LireWallet(snapshot);
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                yield return LireCosmetiquesEtInventaire(snapshot);
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                // La donnée FRAÎCHE avant son verdict.
                if (ReferenceEquals(UI2Stubs.BackendSnapshot, snapshot))
                {
                    UI2Stubs.AppliquerInstantaneBackend(snapshot);
                }
                if (!RetourToujoursDuCompte(snapshot, ticket, generation))
                {
                    yield break;
                }
                // The verdict is posted and the reception ended before the callback runs, so the
                // callback already sees the claim as finished.
                UI2CalendrierRetour.PoserVerdict(ticket, verdict);
                UI2CalendrierRetour.Terminer(ticket, ecriture: true);
                UI2EtatsDeDomaine.SignalerUnChangement();
                if (fini != null)
                {
                    fini(verdict);
                }
            }
            finally
            {
                UI2CalendrierRetour.Terminer(ticket, ecriture: true);
            }
        }

        /// <summary>
        /// Le code que le serveur a dit ; à défaut, la raison de transport.
        /// </summary>
        private static string RaisonDuRetour(HttpResult reponse)
        {
            // The checks run in order: no reply or a transport error, then 404, then a 2xx whose
            // body did not parse, then the server's error envelope, then the generic failure.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                return "backend_unreachable";
            }
            if (reponse.Status == 404)
            {
                return "return_calendar_unavailable";
            }
            // Reaching this point with Success means the body failed to parse, not that the
            // request was refused.
            if (reponse.Success)
            {
                return "invalid-payload";
            }
            string enveloppe = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (!string.IsNullOrEmpty(enveloppe))
            {
                return enveloppe;
            }
            return FailureOf(reponse, "backend_unreachable");
        }

        /// <summary>
        /// Relit le tableau d'un mode classé, avec sa saison, s'il n'est plus frais.
        /// </summary>
        public void RelireLeClassement(string mode)
        {
            // Unknown modes and boards that are still fresh cause no request at all.
            if (!SessionVivante || !ModeClasseConnu(mode) || UI2ClassementParMode.Frais(mode))
            {
                return;
            }
            StartCoroutine(EnFile(LireLaPageDuMode(mode)));
        }

        /// <summary>
        /// Relit les quêtes du compte.
        /// </summary>
        public void RelireLesDefis()
        {
            if (!SessionVivante)
            {
                return;
            }
            StartCoroutine(EnFile(RelireLesQuetes()));
        }

        public void RelireLaCarriere()
        {
            if (!SessionVivante)
            {
                return;
            }
            StartCoroutine(EnFile(LireLaCarriere()));
        }

        private IEnumerator LireLaCarriere()
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // With no snapshot there is nothing to fill, and nothing is requested.
            if (snapshot == null)
            {
                yield break;
            }
            // Le profil d'abord, puis les succès.
            yield return LireProfil(snapshot);
            yield return RelireLesSucces();
        }

        private IEnumerator LireLaPageDuMode(string mode)
        {
            HttpResult tableau = null;
            yield return Get(
                "/leaderboard?mode="
                + UnityWebRequest.EscapeURL(mode)
                + "&page=1&page_size=100",
                returned => { tableau = returned; });
            UI2ClassementParMode.Page page;
            // A failure here publishes a failure for this mode only. The season is not fetched
            // when the board itself failed.
            if (!ResultatValide(tableau) || !LireLaPageDeClassement(tableau.Body, mode, out page))
            {
                // CE mode est en panne — les lignes des autres modes demeurent intactes.
                Domaine("classement-du-mode", false, mode + " " + FailureOf(tableau, "invalid-payload"));
                UI2ClassementParMode.PublierLEchec(mode);
                yield break;
            }
            // La saison du mode, relue après son tableau.
            UI2BackendClient.HttpResult saison = null;
            yield return Get(
                "/ranked/season?mode=" + UnityWebRequest.EscapeURL(mode),
                returned => { saison = returned; });
            UI2SaisonClassee.Donnees donnees;
            // The season must be for the same mode that was asked for. A season served for another
            // mode is treated as a failure.
            if (ResultatValide(saison) && LireLaSaisonDuMode(saison.Body, mode, out donnees))
            {
                page.saisonServie = true;
                page.saison = donnees;
            }
            else
            {
                // La saison est complémentaire : son échec ne mutile pas le tableau.
                Domaine("saison-du-mode", false, mode + " " + FailureOf(saison, "invalid-payload"));
            }
            UI2ClassementParMode.Publier(page);
        }

        private static bool ModeClasseConnu(string mode)
        {
            // Only these three modes are accepted, compared case-sensitively.
            return mode == "ffa"
                || mode == "duos"
                || mode == "trios";
        }

        /// <summary>
        /// Lit le tableau d'UN mode tel qu'il vient du backend. Le joueur courant est
        /// obligatoire ; les lignes illisibles sont ignorées.
        /// </summary>
        public static bool LireLaPageDeClassement(string json, string mode, out UI2ClassementParMode.Page page)
        {
            page = null;
            if (!ModeClasseConnu(mode))
            {
                return false;
            }
            LeaderboardResponse reponse;
            if (!TryParseCorps(json, out reponse) || reponse.items == null)
            {
                return false;
            }
            UI2BackendLeaderboardEntry moi = EntreeDeClassement(reponse.current_player);
            // A page without a readable current-player row is rejected as a whole. Unreadable rows
            // in the list are merely skipped.
            if (moi == null)
            {
                return false;
            }
            page = new UI2ClassementParMode.Page { mode = mode, moi = moi };
            for (int i = 0; i < reponse.items.Length; i++)
            {
                UI2BackendLeaderboardEntry entree = EntreeDeClassement(reponse.items[i]);
                if (entree != null)
                {
                    page.lignes.Add(entree);
                }
            }
            LeaderboardItem pulse = reponse.current_player;
            // Negative counts from the server are clamped to zero. For example, -2 remaining
            // placement matches becomes 0.
            page.placementRestant = Mathf.Max(0, pulse.placement_matches_remaining);
            page.placementRequis = Mathf.Max(0, reponse.placement_matches_required);
            page.total = Mathf.Max(0, reponse.total);
            page.aUneSuite = reponse.has_next;
            if (pulse.tier != null && !string.IsNullOrEmpty(pulse.tier.key))
            {
                // A negative minimum rating is stored as -1, meaning no threshold was served.
                // Otherwise the rating is rounded, so 1499.6 becomes 1500.
                page.seuilDuPalierServi = pulse.tier.min_rating >= 0f
                    ? Mathf.RoundToInt(pulse.tier.min_rating) : -1;
                // The next tier is read only when the current tier has a key. Its threshold is
                // clamped to zero or more.
                if (!string.IsNullOrWhiteSpace(pulse.tier.next_key))
                {
                    page.palierSuivant = pulse.tier.next_key.Trim();
                    page.seuilDuPalierSuivantServi = Mathf.Max(0,
                        Mathf.RoundToInt(pulse.tier.next_min_rating));
                }
            }
            return true;
        }

        /// <summary>
        /// Lit la saison d'UN mode (<c>/ranked/season</c>) par le parseur de contrat
        /// (<c>UI2BackendContractParser</c>) sur un instantané de travail.
        /// </summary>
        public static bool LireLaSaisonDuMode(string json, string mode, out UI2SaisonClassee.Donnees donnees)
        {
            donnees = default(UI2SaisonClassee.Donnees);
            var analyse = new UI2BackendSnapshot();
            // The contract parser fills a throwaway snapshot, so a failed or mismatched parse
            // never touches the shared one.
            if (!UI2BackendContractParser.ParseRankedSeason(json, analyse)
                || !string.Equals(analyse.RankedSeason.mode, mode, StringComparison.Ordinal))
            {
                return false;
            }
            donnees = analyse.RankedSeason;
            return true;
        }

        /// <summary>
        /// Le compte dont l'instantané décrit l'image ; à défaut, le compte prouvé par la
        /// session.
        /// </summary>
        private string CompteCourant()
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            // The loaded snapshot is preferred. The account proved by the session is only a
            // fallback, and the result is empty when neither is valid.
            if (instantane != null && instantane.AccountLoaded && IdentifiantServeurValide(instantane.AccountId))
            {
                return instantane.AccountId;
            }
            // L'instantané n'est pas encore là : le compte prouvé par la session tient lieu.
            if (IdentifiantServeurValide(sessionAccountId))
            {
                return sessionAccountId;
            }
            return string.Empty;
        }

        /// <summary>
        /// La session tenue est-elle celle du compte enregistré dans le fichier de l'appareil.
        /// </summary>
        private bool SessionDuCompteDAppareil(UI2CompteAppareil.EtatDuFichierDAppareil fichier)
        {
            if (!fichier.Enregistre)
            {
                return false;
            }
            // A session opened from the device file belongs to that file without any identifier
            // comparison.
            if (origineDeLaSession == OrigineDeSession.FichierDAppareil)
            {
                return true;
            }
            string compte = CompteCourant();
            // Both identifiers must be non-empty. Two empty strings would compare equal and
            // wrongly tie the session to the file.
            return compte.Length > 0 && fichier.CompteServeur.Length > 0
                   && string.Equals(compte, fichier.CompteServeur, StringComparison.Ordinal);
        }

        /// <summary>
        /// La fonction pure du calcul des moyens de revenir — aucun accès au miroir.
        /// </summary>
        public static MoyensDeRevenir CalculerLesMoyens(
            UI2BackendSnapshot instantane,
            UI2CompteAppareil.EtatDuFichierDAppareil fichier,
            bool compteDuFichier,
            bool motDePasseTape)
        {
            var moyens = new MoyensDeRevenir();

            bool facts = instantane != null && instantane.CredentialsLues;
            // For the device-file account, a replaced password counts only if freshly read
            // credentials do not deny a password. When credentials have not been read, the file
            // alone decides.
            if (compteDuFichier)
            {
                // Un remplacement prouve ne reste pas prouve si les credentials lues
                // disent le compte sans mot de passe.
                moyens.MotDePasseConnu = fichier.MotDePasse == UI2CompteAppareil.MotDePasseDuFichier.Remplace
                                         && (!facts || instantane.AUnMotDePasse);

                moyens.AppareilActif = fichier.ConnexionAutomatique;
            }
            // Without credentials read from the server, only the file-based facts are returned,
            // and Lus stays false.
            if (!facts)
            {
                return moyens;
            }

            moyens.Lus = true;
            moyens.Fournisseurs = instantane.LiaisonsSociales.Length;
            moyens.AdresseVerifiee = instantane.AdresseVerifiee;
            if (compteDuFichier)
            {
                // For the file's account, the password fact set from the file is kept. The server
                // flag does not override it here.
                return moyens;
            }
            // When the login handle is the username, a server-side password counts as a way back
            // only if it was typed in this session. With an email handle, the server flag alone is
            // enough.
            bool poigneeParPseudo = instantane.PoigneeDeConnexionLue
                                    && string.Equals(instantane.PoigneeDeConnexion, "username", StringComparison.Ordinal);
            moyens.MotDePasseConnu = instantane.AUnMotDePasse && (!poigneeParPseudo || motDePasseTape);
            return moyens;
        }

        /// <summary>
        /// Les moyens du compte vu a l'ecran : l'instantane et le fichier de l'appareil.
        /// </summary>
        private MoyensDeRevenir LireLesMoyens(
            UI2CompteAppareil.EtatDuFichierDAppareil fichier)
        {
            return CalculerLesMoyens(
                UI2Stubs.BackendSnapshot,
                fichier,
                SessionDuCompteDAppareil(fichier),
                origineDeLaSession == OrigineDeSession.MotDePasseTape);
        }

        /// <summary>Les moyens du compte vu a l'ecran, sans consulter le serveur.</summary>
        public MoyensDeRevenir MoyensDuCompteAffiche
        {
            // Each read of this property reads the device file again and consults no server.
            get { return LireLesMoyens(UI2CompteAppareil.LireLEtatDuFichierDAppareil()); }
        }

        /// <summary>
        /// Les moyens d'un compte sans client, depuis l'instantané et le fichier de
        /// l'appareil ; un mot de passe tapé reste propre au client.
        /// </summary>
        public static MoyensDeRevenir MoyensSansClient()
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            UI2CompteAppareil.EtatDuFichierDAppareil fichier =
                UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // Without a client, the session's origin is unknown, so the file is tied to the
            // account only by a matching non-empty server id. A typed password is never assumed.
            bool compteDuFichier = instantane != null && instantane.AccountLoaded
                                   && fichier.Enregistre && fichier.CompteServeur.Length > 0
                                   && string.Equals(fichier.CompteServeur, instantane.AccountId,
                                       StringComparison.Ordinal);
            return CalculerLesMoyens(instantane, fichier, compteDuFichier, motDePasseTape: false);
        }

        /// <summary>
        /// Dit si le compte garde un moyen connu de revenir une fois le fournisseur délié.
        /// </summary>
        public bool DeliaisonLaisseUnMoyenConnu(string fournisseur)
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            // If the provider is not linked, unlinking removes nothing, and the current means are
            // judged as they stand.
            bool liaisonRetiree = instantane != null && UI2LiaisonsSociales.EstLie(instantane.LiaisonsSociales, fournisseur);
            return MoyensDuCompteAffiche.ConnuApresLaDeliaison(liaisonRetiree);
        }

        public bool PreuveDeLAppareilDisponible
        {
            get
            {
                // No device proof is offered while a typed password change is still in doubt for
                // this account.
                if (!SessionVivante || ChangementDeMotDePasseEnDoute)
                {
                    return false;
                }
                return UI2CompteAppareil.PreuveDuFichierDisponible(CompteCourant());
            }
        }

        /// <summary>
        /// Un mot de passe tapé pour changer reste en doute pour le compte courant.
        /// </summary>
        public bool ChangementDeMotDePasseEnDoute
        {
            get
            {
                // Le doute ne vaut que pour le compte sur lequel il a été posé.
                return !string.IsNullOrEmpty(motDePasseEnDoute) && !string.IsNullOrEmpty(compteDuDoute)
                       && string.Equals(compteDuDoute, CompteCourant(), StringComparison.Ordinal);
            }
        }

        private void OublierLeMotDePasseEnDoute()
        {
            // The password and its account are cleared together, so a doubt never survives without
            // the account it belongs to.
            motDePasseEnDoute = null;
            compteDuDoute = null;
        }

        // L'écran ne le montre que quand la session tenue est celle de l'appareil.
        public bool MotDePasseAConfirmer
        {
            get
            {
                if (!SessionVivante)
                {
                    return false;
                }
                UI2CompteAppareil.EtatDuFichierDAppareil fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
                // This holds only when the file reports a password already changed, the session
                // belongs to the file's account, and the file's identifier still opens the
                // account.
                return fichier.MotDePasse == UI2CompteAppareil.MotDePasseDuFichier.DejaChange
                       && SessionDuCompteDAppareil(fichier) && IdentifiantDuFichierOuvreEncore(UI2Stubs.BackendSnapshot);
            }
        }

        /// <summary>
        /// <see cref="MotDePasseAConfirmer"/> sans client : la preuve est lue dans le fichier
        /// de l'appareil et rapprochée du compte de l'instantané.
        /// </summary>
        public static bool MotDePasseAConfirmerSansClient()
        {
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            UI2CompteAppareil.EtatDuFichierDAppareil fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // The instantaneous snapshot must be loaded. Without it, there is no account to match
            // the file against, and the result is false.
            return instantane != null && instantane.AccountLoaded
                   && fichier.MotDePasse == UI2CompteAppareil.MotDePasseDuFichier.DejaChange
                   && fichier.CompteServeur.Length > 0
                   && string.Equals(fichier.CompteServeur, instantane.AccountId, StringComparison.Ordinal)
                   && IdentifiantDuFichierOuvreEncore(instantane);
        }
    }
}
