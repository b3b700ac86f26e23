/*
 * Runs one shared realtime channel core for the UI and turns what it receives into targeted
 * refresh requests. Awake builds the core from a platform transport (none on WebGL), the realtime
 * clock, a seeded random source, backend-client lookups and three routing callbacks:
 * RouterLeHello, RouterLEvenement and RouterLaPerte. Update pumps the core every frame, and the
 * pause, disable, quit and destroy handlers notify or stop it. The core, the current instance and
 * the draw source are static, so the last component to run Awake owns them, and the lifecycle
 * handlers act only while their instance is still current. The EcheanceDeRepli helpers compute
 * jittered fallback deadlines of 1 to 20 seconds, doubled per failure and capped.
 */
using System;
using System.Globalization;
using SOLVEDEX.Online;
using UnityEngine;
using Random = System.Random;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2 reçoit ses besoins en direct par le moment du hello et le canal d'événements, avec une repêche douce quand le canal ne parle pas.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CanalTempsReel : MonoBehaviour
    {
        public const string Tag = "UI2_CANAL_TEMPS_REEL";
        /// <summary>
        /// Capability name that the core's CapaciteOuverte check reads on every call, so the
        /// channel follows capability changes at runtime.
        /// </summary>
        public const string Capabilite = "realtime";
        /// <summary>
        /// Prefix of the timing lines that Mesurer writes, kept separate from Tag so these lines
        /// can be filtered apart.
        /// </summary>
        public const string MesureTag = "SOLVEDEX_TEMPS_REEL_MESURE";

        /// <summary>
        /// Set by each Awake and cleared only by that same instance's OnDestroy; every lifecycle
        /// handler compares against it so a second component elsewhere cannot stop or pump the
        /// shared core.
        /// </summary>
        private static UI2CanalTempsReel courant;
        private static SolvedexTempsReelEtat coeur;
        /// <summary>
        /// Per-instance generator behind TirerUnHasard; it is null until Awake runs, and
        /// TirerUnHasard then returns 0.5.
        /// </summary>
        private Random hasard;

        /// <summary>
        /// Default draw source for the three-argument EcheanceDeRepli overload; when it is null
        /// after OnDestroy or ResetForTests, draws fall back to 0.5.
        /// </summary>
        private static Func<double> tirageCourant;
        /// <summary>
        /// Source du hasard utilisée par les échéances de repli ; remplaçable par les tests.
        /// </summary>
        public static Func<double> Tirage
        {
            get { return tirageCourant; }
            set { tirageCourant = value; }
        }

        #region scene
        /// <summary>
        /// Ajoute le composant à l'hôte s'il n'y est pas déjà.
        /// </summary>
        public static UI2CanalTempsReel Attach(GameObject hote)
        {
            if (hote == null) return null;
            UI2CanalTempsReel deja = hote.GetComponent<UI2CanalTempsReel>();
            // Reuses an existing component so that a repeated Attach never tries to add a second
            // one, which DisallowMultipleComponent would reject.
            return deja != null ? deja : hote.AddComponent<UI2CanalTempsReel>();
        }

        /// <summary>
        /// L'instance active, ou null.
        /// </summary>
        public static UI2CanalTempsReel Courant { get { return courant; } }

        /// <summary>
        /// Le coeur du canal ; les bancs peuvent en installer un autre.
        /// </summary>
        public static SolvedexTempsReelEtat Coeur { get { return coeur; } }

        /// <summary>
        /// Un sujet est couvert seulement si sa capacité est offerte ET connue du canal.
        /// </summary>
        public static bool CouvreLeSujet(string sujet)
        {
            // Reads the static once, so the null check and the call use the same machine even if
            // the benches install another one.
            SolvedexTempsReelEtat machine = coeur;
            if (machine == null || !machine.CouvreLeSujet(sujet)) return false;
            string capacite = CapaciteDuSujet(sujet);
            // Example: "chat" maps to "dm" and is covered only when the core covers it and "dm" is
            // available; "appearance" maps to an empty string and is never covered, whatever the
            // core says.
            return capacite.Length > 0 && UI2Capabilities.IsAvailable(capacite);
        }

        /// <summary>
        /// Quelle capacité annoncée ouvre un sujet domaine. Autres sujets : vide, leur présence n'ouvre rien.
        /// </summary>
        public static string CapaciteDuSujet(string sujet)
        {
            // A null topic is treated as empty and falls to the default case.
            switch (sujet ?? string.Empty)
            {
                case "mailbox": return "social_mailbox";
                case "chat": return "dm";
                case "friends": return "social_friends";
                case "party": return "party";
                case "invitations": return "social_invitations";
                case "creations": return "player_creation_v1";
                default: return string.Empty;
            }
        }

        private void Awake()
        {
            courant = this;
            // Multiplication binds tighter than XOR, so the seed is (TickCount*397) ^ instance ID;
            // two components created in the same tick still get different seeds.
            hasard = new Random(Environment.TickCount * 397 ^ GetInstanceID());
            // Points the static draw source at this instance's generator, which replaces whatever
            // an earlier instance had installed.
            tirageCourant = TirerUnHasard;
            ISolvedexTempsReelTransport transport = FabriquerLeTransport();
            // With no transport the core is left null, so Update and the stop handlers do nothing
            // and CouvreLeSujet returns false for every topic.
            if (transport == null)
            {
                Debug.Log("[BBBUI2] " + Tag + " transport=indisponible plateforme=" + Application.platform + " consequence=filet-seul");
                coeur = null;
                return;
            }
            // The bearer token is read through a lambda each time the core asks for it, so a token
            // renewed by rotation is picked up without rebuilding the core.
            coeur = FabriquerLeCoeur(transport,
                HorlogeReelle,
                TirerUnHasard,
                SessionReelle,
                () => SolvedexOnlineSessionAuthority.AccessToken,
                LancerLaRotation,
                BaseUrlReelle,
                AppareilReel);
        }

        private void Update()
        {
            // Pumping stops outside play mode, without a core, or once another instance has become
            // current.
            if (!Application.isPlaying || coeur == null || courant != this) return;
            coeur.Pomper();
        }

        private void OnApplicationPause(bool pause)
        {
            // Au retour au premier plan, les créations demandent un rafraîchissement.
            if (coeur != null && courant == this) coeur.NoterLaPause(pause);
            // The refresh is requested even when no core exists, because the pause event does not
            // depend on the channel.
            if (!pause && courant == this) UI2CreationEnDirect.DemanderUnRafraichissement("premier-plan");
        }

        private void OnApplicationFocus(bool focus)
        {
            // Coming back to the foreground can raise both the pause handler and this focus
            // handler, and each one requests the refresh.
            if (focus && courant == this) UI2CreationEnDirect.DemanderUnRafraichissement("premier-plan");
        }

        private void OnDisable()
        {
            // Stops the core with the reason "desactive" but keeps it and the current instance,
            // unlike OnDestroy.
            if (coeur != null && courant == this) coeur.Arreter("desactive");
        }

        private void OnApplicationQuit()
        {
            if (coeur != null && courant == this) coeur.Arreter("quitte");
        }

        /// <summary>
        /// Sortie du client : ferme le canal sans attendre Destroy.
        /// </summary>
        public static bool ArreterPourLaSortie()
        {
            // Returns false when there is no core or no current instance; otherwise it stops the
            // core but leaves the statics set.
            if (coeur == null || courant == null) return false;
            coeur.Arreter("quitte");
            return true;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the shared statics, so destroying a stale instance
            // leaves the live channel alone.
            if (courant != this) return;
            if (coeur != null) coeur.Arreter("detruit");
            coeur = null;
            courant = null;
            tirageCourant = null;
        }
        #endregion

        #region composition
        /// <summary>
        /// Pas de transport direct sous WebGL : seul le filet de repli y sert.
        /// </summary>
        private static ISolvedexTempsReelTransport FabriquerLeTransport()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer) return null;
            // Every other platform gets a new UnityWebRequest-based transport.
            return new SolvedexTempsReelTransportUwr();
        }

        /// <summary>
        /// Câble le coeur du canal avec ses dépendances et le routage des événements.
        /// </summary>
        public static SolvedexTempsReelEtat FabriquerLeCoeur(ISolvedexTempsReelTransport transport,
            Func<double> horloge, Func<double> tirage, Func<bool> sessionVivante,
            Func<string> bearer, Action<Action<bool>> rotation,
            Func<string> baseUrl, Func<string> appareil)
        {
            // The Hello and Perte callbacks capture the same draw function as the core, so channel
            // jitter and fallback jitter come from one source; capability, session generation and
            // log level are read again on each call, not fixed at build time.
            return new SolvedexTempsReelEtat(new SolvedexTempsReelDependances
            {
                Horloge = horloge,
                Hasard = tirage,
                Transport = transport,
                Bearer = bearer,
                Rotation = rotation,
                CapaciteOuverte = () => UI2Capabilities.IsAvailable(Capabilite),
                SessionVivante = sessionVivante,
                GenerationDeSession = () => UI2Stubs.GenerationDeSession,
                BaseUrl = baseUrl,
                DeviceId = appareil,
                Hello = (sujets, instant) => RouterLeHello(sujets, instant, tirage),
                Evenement = RouterLEvenement,
                Perte = (instant) => RouterLaPerte(instant, tirage),
                Journal = (ligne) => Debug.Log("[BBBUI2] " + ligne),
                JournalDeDetail = (ligne) => { if (UI2Dev.IsEnabled) Debug.Log("[BBBUI2] " + ligne); },
            });
        }

        /// <summary>
        /// Bancs d'essai : une machine déjà faite remplace la câblée.
        /// </summary>
        public static void InstallerPourLesBancs(SolvedexTempsReelEtat machine)
        {
            // Replaces only the core; Update still pumps it only while a current instance exists.
            coeur = machine;
        }

        public static void ResetForTests()
        {
            // The current instance is not cleared here, only the core and the draw source.
            coeur = null;
            tirageCourant = null;
        }
        #endregion

        #region routage
        /// <summary>
        /// Une seule fois par connexion : courrier, messages privés, créations et social se relisent alors.
        /// </summary>
        public static void RouterLeHello(string[] sujets, double maintenant, Func<double> tirage)
        {
            // Topics are joined with commas and passed through Propre before logging; "-" is
            // logged when the list is null or empty.
            Mesurer("hello sujets=" + (sujets != null && sujets.Length > 0 ? SolvedexTempsReelEtat.Propre(string.Join(",", sujets)) : "-"));
            // Each reread is gated on the same capability names that CapaciteDuSujet maps to, so a
            // feature that is not offered is never polled.
            if (UI2Capabilities.IsAvailable("social_mailbox")) UI2CourrierEnDirect.DemanderUnResume();
            if (UI2Capabilities.IsAvailable("dm"))
            {
                UI2MessagesPrives.DemanderUneRelectureDeLaListe();
                UI2MessagesPrives.DemanderUnPollDuFilPrive();
            }
            if (UI2Capabilities.IsAvailable("player_creation_v1")) UI2CreationEnDirect.DemanderUneReprise("hello");
            // Toutes les familles sociales offertes se relisent, sauf les demandes d'amis reçues.
            for (int k = 0; k < UI2SocialEnDirect.Familles.Length; k++)
            {
                string f = UI2SocialEnDirect.Familles[k];
                // Ordinal comparison; the received friend requests family is skipped here and is
                // reread only by a "friends" event with the reason "request_received".
                if (!string.Equals(f, "amis-demandes-recues", StringComparison.Ordinal)
                    && UI2Capabilities.IsAvailable(UI2SocialEnDirect.CapaciteDe(f)))
                {
                    UI2SocialEnDirect.Demander(f);
                }
            }
            // The squad reread and the game-mode reread run unconditionally, with no capability
            // check.
            UI2BattementSocial.RelireLEscouadeMaintenant();
            UI2ModesDeJeu.DemanderUneRelecture("hello", false);
        }

        /// <summary>
        /// Un événement, un geste ciblé : on n'entretient pas ce qui n'a pas bougé.
        /// </summary>
        public static void RouterLEvenement(string sujet, string raison, string salon)
        {
            // Unknown topics, and null, match no case and are dropped without a measurement.
            switch (sujet ?? string.Empty)
            {
                case "mailbox":
                    Mesurer("recu sujet=mailbox raison=" + SolvedexTempsReelEtat.Propre(raison));
                    UI2CourrierEnDirect.DemanderUnResume();
                    break;
                case "creations":
                    Mesurer("recu sujet=creations raison=" + SolvedexTempsReelEtat.Propre(raison));
                    UI2CreationEnDirect.DemanderUneReprise("evenement:" + SolvedexTempsReelEtat.Propre(raison));
                    break;
                case "chat":
                    string ouvert = UI2MessagesPrives.ConversationOuverte;
                    // Example: with conversation "c1" open, room "" or "c1" gives fil=true and the
                    // thread is polled; room "c2", or no open conversation, gives false and only
                    // the list is reread.
                    bool fil = !string.IsNullOrEmpty(ouvert)
                        && (string.IsNullOrEmpty(salon) || string.Equals(salon, ouvert, StringComparison.Ordinal));
                    Mesurer("recu sujet=chat raison=" + SolvedexTempsReelEtat.Propre(raison) + " fil_ouvert=" + (fil ? 1 : 0));
                    UI2MessagesPrives.DemanderUneRelectureDeLaListe();
                    if (fil) UI2MessagesPrives.DemanderUnPollDuFilPrive();
                    break;
                case "friends":
                    Mesurer("recu sujet=friends raison=" + SolvedexTempsReelEtat.Propre(raison));
                    // Only the exact reason "request_received" targets the received requests
                    // family; every other reason rereads "amis".
                    UI2SocialEnDirect.Demander(string.Equals(raison, "request_received", StringComparison.Ordinal)
                        ? "amis-demandes-recues" : "amis");
                    break;
                case "party":
                    Mesurer("recu sujet=party raison=" + SolvedexTempsReelEtat.Propre(raison));
                    // The event's room is passed as the announced queue to follow.
                    if (string.Equals(raison, "queue_opened", StringComparison.Ordinal)) SuivreLEscouadeEnFile(salon);
                    else if (string.Equals(raison, "queue_closed", StringComparison.Ordinal))
                    {
                        // On queue close the followed queue is forgotten and an empty follow
                        // refusal is recorded, in that order.
                        UI2FileEscouade.Oublier();
                        UI2FileEscouade.NoterLeRefusDeSuivi(string.Empty);
                    }
                    else if (string.Equals(raison, "changed", StringComparison.Ordinal))
                    {
                        // L'escouade a changé : on la relit, ainsi que ses invitations.
                        UI2BattementSocial.RelireLEscouadeMaintenant();
                        UI2SocialEnDirect.Demander("escouade-invitations");
                    }
                    else
                    {
                        // Any other party reason rereads squad invitations, and also the squad
                        // unless the reason concerns only an invitation.
                        UI2SocialEnDirect.Demander("escouade-invitations");
                        if (!string.Equals(raison, "invitation_updated", StringComparison.Ordinal)
                            && !string.Equals(raison, "invitation_received", StringComparison.Ordinal))
                        {
                            UI2BattementSocial.RelireLEscouadeMaintenant();
                        }
                    }
                    break;
                case "invitations":
                    Mesurer("recu sujet=invitations raison=" + SolvedexTempsReelEtat.Propre(raison));
                    UI2SocialEnDirect.Demander("invitations");
                    break;
                case "appearance":
                    Mesurer("recu sujet=appearance raison=" + SolvedexTempsReelEtat.Propre(raison));
                    UI2ContenuRetire.DemanderUneRelecture("evenement:appearance");
                    break;
                case "capabilities":
                    Mesurer("recu sujet=capabilities raison=" + SolvedexTempsReelEtat.Propre(raison) + " salon=" + SolvedexTempsReelEtat.Propre(salon));
                    UI2ModesDeJeu.DemanderUneRelecture("evenement:capabilities", false);
                    break;
            }
        }

        /// <summary>
        /// Demande au client backend de suivre l'escouade dans sa file.
        /// </summary>
        public static void SuivreLEscouadeEnFile()
        {
            // The overload without a parameter announces no particular queue.
            SuivreLEscouadeEnFile(string.Empty);
        }

        public static void SuivreLEscouadeEnFile(string fileAnnoncee)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // Without a backend client the request is dropped.
            if (client != null) client.SuivreLEscouadeEnFileAnnoncee(fileAnnoncee);
        }

        /// <summary>
        /// Canal perdu : chaque module reçoit une échéance de repli rapprochée, tirée séparément.
        /// </summary>
        public static void RouterLaPerte(double maintenant, Func<double> tirage)
        {
            Mesurer("perte");
            // Every call draws again, so the five deadlines (direct messages take two) are spread
            // apart; with a null draw function all of them equal maintenant + 10.5.
            UI2SocialEnDirect.RapprocherLesEcheances(EcheanceDeRepli(maintenant, tirage));
            UI2CourrierEnDirect.RapprocherLEcheance(EcheanceDeRepli(maintenant, tirage));
            UI2MessagesPrivesEnDirect.RapprocherLesEcheances(EcheanceDeRepli(maintenant, tirage), EcheanceDeRepli(maintenant, tirage));
            UI2CreationEnDirect.RapprocherLEcheance(EcheanceDeRepli(maintenant, tirage));
        }
        #endregion

        #region repli
        /// <summary>
        /// Montée exponentielle capée à partir d'une attente tirée au hasard : le serveur ne reçoit jamais de gabarit.
        /// </summary>
        public static double EcheanceDeRepli(double maintenant, int echecsConsecutifs, double plafondSecondes)
        {
            return EcheanceDeRepli(maintenant, echecsConsecutifs, plafondSecondes, tirageCourant);
        }

        public static double EcheanceDeRepli(double maintenant, int echecsConsecutifs, double plafondSecondes, Func<double> tirage)
        {
            // n is failures minus one, clamped to 0..30, so 0 or 1 failure gives no doubling and
            // the exponent never exceeds 2^30.
            int n = Math.Max(0, Math.Min(echecsConsecutifs - 1, 30));
            // The base wait is 1 to 20 seconds; example: a draw of 0.5 gives 10.5, and with 4
            // failures (n=3) that becomes 84 seconds.
            double attente = EcheanceDeRepli(0.0, tirage) * Math.Pow(2.0, n);
            // A cap that is zero, negative, infinite or NaN is ignored; with a 60-second cap the
            // 84 above becomes 60.
            if (plafondSecondes > 0.0 && !double.IsInfinity(plafondSecondes)) attente = Math.Min(attente, plafondSecondes);
            return maintenant + attente;
        }

        public static double EcheanceDeRepli(double maintenant, Func<double> tirage)
        {
            // A null, throwing or NaN draw counts as 0.5, the midpoint of the range.
            double tire = 0.5;
            if (tirage != null)
            {
                try { tire = tirage(); }
                catch (Exception) { tire = 0.5; }
            }
            if (double.IsNaN(tire)) tire = 0.5;
            // Out-of-range draws are clamped to [0,1], so the result always lies between
            // maintenant + 1 and maintenant + 20.
            tire = Math.Max(0.0, Math.Min(1.0, tire));
            return maintenant + 1.0 + tire * 19.0;
        }
        #endregion

        #region mesure
        /// <summary>
        /// Marqueur horodaté en millisecondes unix, journalisé seulement en mode dev.
        /// </summary>
        public static void Mesurer(string evenement)
        {
            if (!UI2Dev.IsEnabled) return;
            // Milliseconds since the Unix epoch in UTC, formatted with the invariant culture so
            // the logs read the same under any locale.
            long utc = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            Debug.Log("[BBBUI2] " + MesureTag + " " + evenement + " utc=" + utc.ToString(CultureInfo.InvariantCulture));
        }
        #endregion

        #region sources
        private static double HorlogeReelle()
        {
            // Unscaled seconds since startup, so a changed time scale does not slow down or speed
            // up deadlines.
            return Time.realtimeSinceStartupAsDouble;
        }

        private double TirerUnHasard()
        {
            if (hasard == null) return 0.5;
            return hasard.NextDouble();
        }

        private static bool SessionReelle()
        {
            // No backend client counts as no live session; the base URL and device ID below become
            // empty strings in that case.
            UI2BackendClient client = UI2BackendClient.Courant;
            return client != null && client.SessionVivante;
        }

        private static string BaseUrlReelle()
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            return client != null ? client.BaseUrl : string.Empty;
        }

        private static string AppareilReel()
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            return client != null ? client.DeviceId : string.Empty;
        }

        private void LancerLaRotation(Action<bool> fini)
        {
            // The rotation runs as a coroutine on this component, so it is tied to the component's
            // lifetime, and fini receives the rotation's result.
            StartCoroutine(SolvedexOnlineSessionAuthority.Rotate(fini));
        }
        #endregion

        public static string Etat()
        {
            SolvedexTempsReelEtat machine = coeur;
            // Reports "coeur=absent" when there is no core, for example on WebGL or after
            // OnDestroy.
            return "[BBBUI2] " + Tag + " " + (machine != null ? machine.Etat() : "coeur=absent");
        }
    }
}
