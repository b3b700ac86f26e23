/*
 * Keeps a timestamped marker file on disk while the app is paused on mobile, so that the next
 * launch can tell a process killed in the background from a cold start. It also turns raw online
 * failure reasons into the reason codes and title terms used by the UI. The MonoBehaviour is
 * created once through EnsureInstance, and its Awake reads and deletes the marker. It writes the
 * marker on pause and deletes it on resume or quit, and ConsommerLEntreeDirecte later reports, at
 * most once, whether a fresh marker armed a direct entry. All marker state is static and shared by
 * every caller. UI2ReseauRaisons is stateless: Normaliser, CodeDeRaison and CodeDEchecDOperation
 * each pick one code, and the TermeDeTitre overloads pick a title term from that code.
 */
using System;
using System.Globalization;
using System.IO;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Sur mobile, le système peut tuer l'application en arrière-plan. À la mise
    /// en pause on écrit une marque horodatée ; au lancement suivant on la lit puis
    /// on l'efface. Une marque fraîche arme une entrée directe sur l'ACCUEIL, et le
    /// journal distingue une mort en arrière-plan d'un démarrage à froid.
    [DisallowMultipleComponent]
    public sealed class UI2RepriseMobile : MonoBehaviour
    {
        public const string Tag = "UI2_REPRISE_MOBILE";
        public const string ObjectName = "UI2RepriseMobile";
        public const string NomDuFichier = "ui2-reprise-mobile.txt";
        /// <summary>
        /// A marker counts as fresh when its age is between 0 and 12 hours inclusive: written at
        /// 10:00 UTC and read at 21:59 UTC gives about 11.98 h and arms the direct entry, while a
        /// read at 22:01 gives 12.02 h and does not.
        /// </summary>
        public const double FenetreDeRepriseHeures = 12.0;
        /// <summary>
        /// Measured in real-time seconds from the moment the marker was read, not from process
        /// start.
        /// </summary>
        public const float DelaiDeConsommationSecondes = 180f;

        /// <summary>
        /// Real time of the last pause, or -1 when no pause is pending; it is only used to log how
        /// long the app was away.
        /// </summary>
        static float pauseDepuis = -1f;

        static UI2RepriseMobile instance;
        /// <summary>
        /// Set before the read so the file is read at most once per process, even if the read
        /// fails.
        /// </summary>
        static bool marqueLue;
        static bool entreeDirecteArmee;
        /// <summary>
        /// Once true, ConsommerLEntreeDirecte never returns true again in this process.
        /// </summary>
        static bool entreeDirecteConsommee;
        /// <summary>
        /// Real time of the marker read, the starting point of the consumption delay.
        /// </summary>
        static float lueA;
        /// <summary>
        /// Changed only through SimulerPourBanc, which ignores every call unless UI2Dev.IsEnabled.
        /// </summary>
        public static bool ForcePourBanc { get; private set; }
        /// <summary>
        /// Gates every marker operation: when false, pause and quit leave the file alone and the
        /// launch read is postponed, because LireLaMarqueUneFois returns without setting marqueLue
        /// and retries on a later call.
        /// </summary>
        public static bool Servi =>
            UI2PointerDriver.ToucherServi || (ForcePourBanc && UI2Dev.IsEnabled);
        public static bool EntreeDirecteArmee => entreeDirecteArmee;

        /// <summary>
        /// Recomputed on each access from the data root and the fixed file name.
        /// </summary>
        public static string CheminCourant =>
            Path.Combine(SolvedexRacineDeDonnees.Racine, NomDuFichier);

        public static UI2RepriseMobile? EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }
            // Outside play mode nothing is created and callers get null.
            if (!Application.isPlaying)
            {
                return null;
            }
            // DontSave keeps the helper object out of saved scenes.
            GameObject veilleur = new GameObject(ObjectName)
            {
                hideFlags = HideFlags.DontSave,
            };
            // Survives scene loads, so pause and quit callbacks keep arriving for the whole
            // session.
            UnityEngine.Object.DontDestroyOnLoad(veilleur);
            // AddComponent runs Awake right away on this active object, so the launch read happens
            // inside this call.
            instance = veilleur.AddComponent<UI2RepriseMobile>();
            return instance;
        }

        /// <summary>
        /// Turning the flag on also ensures the instance exists, so pause callbacks start being
        /// handled; turning it off leaves the instance in place.
        /// </summary>
        public static void SimulerPourBanc(bool actif)
        {
            if (!UI2Dev.IsEnabled)
            {
                return;
            }
            ForcePourBanc = actif;
            if (actif)
            {
                EnsureInstance();
            }
        }

        /// Écrit la marque. Faux sur toute erreur d'E/S : on laisse alors le jeu
        /// tourner sans reprise.
        public static bool EcrireLaMarque(string chemin, DateTime instantUtc)
        {
            // An empty path fails silently, without logging.
            if (string.IsNullOrEmpty(chemin))
            {
                return false;
            }
            try
            {
                // GetDirectoryName gives null or empty for a bare file name, and in that case no
                // directory is created.
                string? dossier = Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                // The marker holds only the UTC tick count in invariant decimal text;
                // ToUniversalTime treats a Local or Unspecified value as local time and converts
                // it.
                File.WriteAllText(chemin,
                    instantUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, not the message or the path.
                Debug.Log($"[BBBUI2] {Tag} geste=ecriture"
                    + $" cause={e.GetType().Name} consequence=une-relance-montrera-le-titre");
                return false;
            }
        }

        /// Efface la marque ; silencieux si elle n'existe pas (cas courant).
        public static void EffacerLaMarque(string chemin)
        {
            if (string.IsNullOrEmpty(chemin))
            {
                return;
            }
            try
            {
                if (File.Exists(chemin))
                {
                    File.Delete(chemin);
                }
            }
            catch (Exception e)
            {
                Debug.Log($"[BBBUI2] {Tag} geste=effacement cause={e.GetType().Name}");
            }
        }

        /// Lit puis EFFACE la marque. La marque ne sert qu'UNE fois : la suivante
        /// repart sur le titre.
        ///
        /// Vrai seulement si la marque existe, est lisible et fraîche. Une
        /// marque de plus de douze heures ne reprend rien.
        public static bool LireEtEffacerLaMarque(string chemin, DateTime maintenantUtc,
            out double ageHeures)
        {
            // -1 means that no valid timestamp was read; LireLaMarqueUneFois logs a missing marker
            // on that value.
            ageHeures = -1.0;
            if (string.IsNullOrEmpty(chemin))
            {
                return false;
            }
            string brut;
            try
            {
                // A missing file is the normal cold-start case: there is nothing to delete, so the
                // method returns at once.
                if (!File.Exists(chemin))
                {
                    return false;
                }
                brut = File.ReadAllText(chemin);
            }
            catch (Exception e)
            {
                Debug.Log($"[BBBUI2] {Tag} geste=lecture"
                    + $" cause={e.GetType().Name} consequence=titre-comme-d-habitude");
                // A file that could not be read is still deleted, so the same failure does not
                // repeat at the next launch.
                EffacerLaMarque(chemin);
                return false;
            }
            // Deleted before parsing, so a stale or unreadable marker is also used up.
            EffacerLaMarque(chemin);

            // Null is guarded and whitespace trimmed. Zero, negative or out-of-range tick counts
            // are rejected before the DateTime constructor, which would throw on ticks beyond
            // MaxValue, and ageHeures stays at -1.
            if (!long.TryParse((brut ?? string.Empty).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long ticks)
                || ticks <= 0
                || ticks > DateTime.MaxValue.Ticks)
            {
                return false;
            }
            // Example: a marker written at 02:00 UTC and read at 05:30 UTC gives 3.5 hours.
            ageHeures = (maintenantUtc.ToUniversalTime() - new DateTime(ticks, DateTimeKind.Utc))
                .TotalHours;
            // A negative age, where the marker is later than now, is rejected as well as one older
            // than the window.
            return ageHeures >= 0.0 && ageHeures <= FenetreDeRepriseHeures;
        }

        /// <summary>
        /// Runs the launch read first if it has not happened yet, then returns true only once, and
        /// only while the armed entry is within the consumption delay.
        /// </summary>
        public static bool ConsommerLEntreeDirecte()
        {
            LireLaMarqueUneFois();
            if (!entreeDirecteArmee || entreeDirecteConsommee)
            {
                return false;
            }
            // Example: read at 4 s and called at 200 s gives 196 s, which exceeds 180, so the
            // entry is disarmed and later calls return false without logging again.
            float attente = Time.realtimeSinceStartup - lueA;
            if (attente > DelaiDeConsommationSecondes)
            {
                entreeDirecteArmee = false;
                Debug.Log($"[BBBUI2] {Tag} entree-directe=expiree"
                    + $" apres={attente.ToString("F0", CultureInfo.InvariantCulture)}s");
                return false;
            }
            // Marked consumed before returning, so a second caller in the same process gets false.
            entreeDirecteConsommee = true;
            Debug.Log($"[BBBUI2] {Tag} entree-directe=jouee"
                + " consequence=accueil-sans-toucher-l-ecran");
            return true;
        }

        static void LireLaMarqueUneFois()
        {
            if (marqueLue || !Servi)
            {
                return;
            }
            // Set before the file access, so an exception-free but failed read still counts as
            // done.
            marqueLue = true;
            lueA = Time.realtimeSinceStartup;
            entreeDirecteArmee = LireEtEffacerLaMarque(CheminCourant, DateTime.UtcNow,
                out double ageHeures);
            // The age is logged in minutes: 0.75 h prints as 45.0min.
            Debug.Log($"[BBBUI2] {Tag} lancement"
                + $" marque={(ageHeures < 0.0 ? "absente" : "trouvee")}"
                + (ageHeures < 0.0 ? string.Empty
                    : " age=" + (ageHeures * 60.0).ToString("F1", CultureInfo.InvariantCulture) + "min")
                + " consequence=" + (entreeDirecteArmee
                    ? "reprise-apres-mort-en-arriere-plan-entree-directe"
                    : "titre-comme-d-habitude"));
        }

        void Awake()
        {
            // A second component destroys its whole GameObject, so the first registered component
            // stays the only live one.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            // Au LANCEMENT : c'est la seule lecture qui garde un sens. Au retour de pause elle
            // regarderait la marque que la pause vient d'écrire et rouvrirait sur
            // soi-même.
            LireLaMarqueUneFois();
        }

        void OnApplicationPause(bool pause)
        {
            // When Servi is false, the marker file is neither written nor deleted.
            if (!Servi)
            {
                return;
            }
            if (pause)
            {
                // Recorded so the resume log can report how long the process was away.
                pauseDepuis = Time.realtimeSinceStartup;
                // UTC, pas l'heure locale : une marque écrite en heure locale vieillirait
                // de la valeur du fuseau.
                bool ecrite = EcrireLaMarque(CheminCourant, DateTime.UtcNow);
                Debug.Log($"[BBBUI2] {Tag} pause=1"
                    + $" marque={(ecrite ? "ecrite" : "echec")}");
            }
            else
            {
                // La reprise du PROCESSUS vivant, pas un démarrage à froid : la
                // marque ne servira jamais, on l'efface.
                EffacerLaMarque(CheminCourant);
                // Prints "?" when no pause time was recorded, otherwise the whole seconds of
                // absence; the session flag is logged as 1 or 0.
                Debug.Log($"[BBBUI2] {Tag} pause=0 processus=survivant"
                    + " absence=" + (pauseDepuis < 0f ? "?"
                        : (Time.realtimeSinceStartup - pauseDepuis).ToString("F0", CultureInfo.InvariantCulture) + "s")
                    + " session=" + (UI2Auth.SessionVivante ? 1 : 0));
                // Reset so a later resume without a recorded pause reports "?" rather than an old
                // duration.
                pauseDepuis = -1f;
            }
        }

        void OnApplicationQuit()
        {
            // Sortie propre : pas de reprise à la prochaine ouverture.
            if (Servi)
            {
                // Like the pause handler, this deletes only when Servi is true.
                EffacerLaMarque(CheminCourant);
            }
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                // Clearing the static field lets EnsureInstance build a new helper after this one
                // is gone.
                instance = null;
            }
        }
    }

    /// <summary>
    /// The online_* constants are the codes this class returns. The Motif* and Prefixe* values are
    /// raw reasons or prefixes that are compared against or prepended, and the Terme* values are
    /// title terms.
    /// </summary>
    public static class UI2ReseauRaisons
    {
        public const string PairParti = "online_peer_left";
        public const string DelaiDepasse = "online_timeout";
        public const string ConnexionPerdue = "online_disconnected";
        public const string ServeurArrete = "online_host_stopped";
        public const string ServiceIndisponible = "online_service_unavailable";
        public const string AdmissionRefusee = "online_join_refused";
        public const string CompteDejaDansLaPartie = "online_account_duplicate";
        /// <summary>
        /// Prefix tested by EstRefusAdmission, ignoring case.
        /// </summary>
        public const string MotifAdmissionRefusee = "admission-rejected-";
        /// <summary>
        /// Checked as an exact value in Normaliser before the generic prefix test, so a duplicate
        /// account gets its own code and not the general refusal.
        /// </summary>
        public const string MotifCompteDejaDansLaPartie = "admission-rejected-account-duplicate";
        public const string DeploiementLent = "online_deploiement_lent";
        public const string ServeurInjoignable = "online_serveur_injoignable";
        public const string MiseAJourRequise = "online_mise_a_jour_requise";
        public const string MotifVersionRefusee = "version-rejected";
        public const string MotifEmpreinteRefusee = "catalog-fingerprint-mismatch";
        public const string ContenuRefuse = "maj_contenu";
        public const string PontCasse = "online_pont_casse";
        public const string MotifBoutonLegacyAbsent = "bouton-legacy-absent";
        public const string CompteRequis = "online_compte_requis";
        public const string MotifCompteRequis = "account_required";

        public const string CreationServeurLent = "online_creation_serveur_lent";
        public const string CreationServeursOccupes = "online_creation_serveurs_occupes";
        public const string CreationDejaEnCours = "online_creation_deja_en_cours";
        public const string CreationImpossible = "online_creation_impossible";
        public const string CompteRefuseEnLigne = "online_compte_refuse";
        public const string TropDeTentatives = "online_trop_de_tentatives";
        public const string CodeInconnu = "online_code_inconnu";
        public const string RejoindreImpossible = "online_rejoindre_impossible";
        public const string MotifDemarrageEchoue = "match_start_failed";
        public const string TermeTitreCreationImpossible = "ui2_alerte_titre_creation";
        public const string TermeTitreRejoindreImpossible = "ui2_alerte_titre_refus";
        public const string MotifAttenteSiege = "attente-siege-epuisee";
        public const string SalonInactif = "online_salon_inactif";
        public const string SalonVide = "online_salon_vide";
        public const string SalonServeurIndisponible = "online_salon_serveur_indisponible";
        public const string SalonFerme = "online_salon_ferme";
        public const string SalonPerdu = "online_salon_perdu";
        /// <summary>
        /// Prepended by CodeDeFermetureServie to a known closure reason.
        /// </summary>
        public const string PrefixeFermetureServie = "fermeture_";
        /// <summary>
        /// Prefix tested in CodeDuSalon when the closure type is not recognised.
        /// </summary>
        public const string MotifSalonQuitteParLesAutres = "lobby-left-alone-";
        public const string MotifFenetreDeConnexionEpuisee = "connect-timeout";
        public const string MotifServiceIndisponible = "service-lobby-indisponible";
        /// <summary>
        /// Stripped by CodeDIssueDeRetour before the remaining text is classified.
        /// </summary>
        public const string MotifIssueDeRetour = "rejoin-terminale-";
        public const string RetourTermine = "online_retour_termine";
        public const string RetourQuitte = "online_retour_quitte";
        public const string RetourPasParticipant = "online_retour_pas_participant";
        public const string RetourNonSupporte = "online_retour_non_supporte";
        public const string RetourSessionExpiree = "online_retour_session_expiree";
        public const string RetourCompte = "online_retour_compte";
        public const string RetourImpossible = "online_retour_impossible";
        public const string FinDePartieVue = "online_fin_de_partie_vue";
        /// <summary>
        /// Matched ignoring case in CodeDEchecDOperation; any match yields CompteRefuseEnLigne
        /// whatever the status.
        /// </summary>
        static readonly string[] RefusDeCompteDefinitifs =
        {
            "account_banned",
            "account_suspended",
            "account_sanctioned",
            "account_blocked",
            "account_deletion_pending",
        };
        /// <summary>
        /// Matched in CodeDeFermetureServie case-sensitively, after trimming the input.
        /// </summary>
        public static readonly string[] RaisonsDeFermetureConnues =
        {
            "lobby_inactive",
            "lobby_empty",
            "lobby_never_joined",
            "post_match_idle",
            "post_match_empty",
            "match_all_left",
            "match_finished",
            "server_error",
            "server_lost",
            "creator_cancelled",
            "host_ended",
            "host_sanctioned",
            "time_limit",
            "start_failed",
        };
        /// <summary>
        /// Account codes are checked before the status, then status 0, 429 and 503, then the create
        /// or join branch. Example: a create request with 502 and "match_start_failed" gives
        /// CreationServeurLent, while the same code with 500 gives CreationImpossible.
        /// </summary>
        public static string CodeDEchecDOperation(
            bool creation,
            long statut,
            string? codeServi)
        {
            // Null becomes empty and whitespace is trimmed, so " account_required " still matches.
            string code = (codeServi ?? string.Empty).Trim();
            if (Egal(code, MotifCompteRequis))
            {
                return CompteRequis;
            }
            for (int i = 0; i < RefusDeCompteDefinitifs.Length; i++)
            {
                if (Egal(code, RefusDeCompteDefinitifs[i]))
                {
                    return CompteRefuseEnLigne;
                }
            }
            // A status of 0 maps to the timeout code, whether the request was a create or a join.
            if (statut == 0L)
            {
                return DelaiDepasse;
            }
            if (statut == 429L)
            {
                return TropDeTentatives;
            }
            if (statut == 503L)
            {
                return ServiceIndisponible;
            }
            // The create-only codes are considered only when creation is true; a join request with
            // "match_capacity" ends at CodeInconnu for 404 or 410, otherwise at
            // RejoindreImpossible.
            if (creation)
            {
                if (statut == 502L && Egal(code, MotifDemarrageEchoue))
                {
                    return CreationServeurLent;
                }
                if (Egal(code, "match_capacity"))
                {
                    return CreationServeursOccupes;
                }
                if (Egal(code, "idempotency_conflict"))
                {
                    return CreationDejaEnCours;
                }
                return CreationImpossible;
            }
            // Both 404 and 410 give the unknown-code result for a join.
            if (statut == 404L || statut == 410L)
            {
                return CodeInconnu;
            }
            return RejoindreImpossible;
        }

        public static string TermeDeTitreDEchecDOperation(bool creation)
        {
            return creation ? TermeTitreCreationImpossible : TermeTitreRejoindreImpossible;
        }

        /// <summary>
        /// Unlike Egal, this comparison is case-sensitive and does not trim the input.
        /// </summary>
        public static bool EstLeRefusDeCompte(string? codeServi)
        {
            return string.Equals(codeServi, MotifCompteRequis, StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: " match_finished " gives "fermeture_match_finished". A null, blank or unknown
        /// reason gives the empty string.
        /// </summary>
        public static string CodeDeFermetureServie(string? raisonServie)
        {
            string raison = (raisonServie ?? string.Empty).Trim();
            for (int i = 0; i < RaisonsDeFermetureConnues.Length; i++)
            {
                if (string.Equals(RaisonsDeFermetureConnues[i], raison, StringComparison.Ordinal))
                {
                    return PrefixeFermetureServie + raison;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Only match_all_left and match_finished get the end-of-match title; every other value,
        /// unknown ones included, gets the closed-lobby title.
        /// </summary>
        public static string TermeDeTitreDeFermetureServie(string? raisonServie)
        {
            string raison = (raisonServie ?? string.Empty).Trim();
            return string.Equals(raison, "match_all_left", StringComparison.Ordinal)
                   || string.Equals(raison, "match_finished", StringComparison.Ordinal)
                ? "ui2_alerte_titre_fin"
                : "ui2_alerte_titre_salon_ferme";
        }

        /// <summary>
        /// True for exactly the five lobby codes that CodeDuSalon can return, ignoring case.
        /// </summary>
        public static bool EstUnSalonFerme(string? codeRaison)
        {
            return Egal(codeRaison, SalonInactif)
                   || Egal(codeRaison, SalonVide)
                   || Egal(codeRaison, SalonServeurIndisponible)
                   || Egal(codeRaison, SalonFerme)
                   || Egal(codeRaison, SalonPerdu);
        }

        /// Sépare la fermeture du salon des autres formes de perte.
        public static string CodeDuSalon(string? motifBrut, string? codeGeneral)
        {
            // OnlineLobbyClosure.FaitDe classifies the raw reason; any value it does not map to
            // one of the four handled cases falls to the default branch.
            switch (OnlineLobbyClosure.FaitDe(motifBrut))
            {
                case OnlineLobbyClosure.Fait.Inactif:
                    return SalonInactif;
                case OnlineLobbyClosure.Fait.Vidé:
                    return SalonVide;
                case OnlineLobbyClosure.Fait.ServeurIndisponible:
                    return SalonServeurIndisponible;
                case OnlineLobbyClosure.Fait.Fermé:
                    return SalonFerme;
                default:
                    // Le salon est parti parce que TOUS les autres sièges l'ont
                    // quitté : pour celui qui reste, c'est une perte définitive.
                    if (!string.IsNullOrEmpty(motifBrut)
                        && motifBrut.StartsWith(
                            MotifSalonQuitteParLesAutres, StringComparison.OrdinalIgnoreCase))
                    {
                        return SalonVide;
                    }
                    // A generic connection loss or timeout during a lobby becomes SalonPerdu; any
                    // other codeGeneral is returned unchanged.
                    if (Egal(codeGeneral, ConnexionPerdue)
                        || Egal(codeGeneral, DelaiDepasse))
                    {
                        return SalonPerdu;
                    }
                    return codeGeneral;
            }
        }

        /// <summary>
        /// True for the seven codes that CodeDIssueDeRetour can return.
        /// </summary>
        public static bool EstUnRetourEnPartie(string? codeRaison)
        {
            return Egal(codeRaison, RetourTermine)
                   || Egal(codeRaison, RetourQuitte)
                   || Egal(codeRaison, RetourPasParticipant)
                   || Egal(codeRaison, RetourNonSupporte)
                   || Egal(codeRaison, RetourSessionExpiree)
                   || Egal(codeRaison, RetourCompte)
                   || Egal(codeRaison, RetourImpossible);
        }

        /// Le match s'est fini tout seul pendant la perte de connexion.
        public static bool EstUneFinDePartieVue(string? motifBrut)
        {
            // Exact, case-sensitive comparison of the token extracted by ExtractLossToken.
            return string.Equals(
                OnlineRejoinClientPolicy.ExtractLossToken(motifBrut),
                "match-end-seen",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-sensitive prefix test; null or empty gives false.
        /// </summary>
        public static bool EstUneIssueDeRetour(string? motifBrut)
        {
            return !string.IsNullOrEmpty(motifBrut)
                   && motifBrut.StartsWith(MotifIssueDeRetour, StringComparison.Ordinal);
        }

        public static string CodeDIssueDeRetour(string? motifBrut)
        {
            // Without the prefix, the raw text itself is classified, and null becomes empty.
            string resultat = EstUneIssueDeRetour(motifBrut)
                ? motifBrut!.Substring(MotifIssueDeRetour.Length)
                : motifBrut ?? string.Empty;
            if (resultat.StartsWith("match-termine", StringComparison.Ordinal)
                || resultat.StartsWith("rejoin-waiting-closed", StringComparison.Ordinal)
                || resultat.StartsWith("session-terminale", StringComparison.Ordinal))
            {
                return RetourTermine;
            }
            if (resultat.StartsWith("siege-quitte", StringComparison.Ordinal)
                || resultat.StartsWith("voluntary-departure", StringComparison.Ordinal))
            {
                return RetourQuitte;
            }
            if (resultat.StartsWith("pas-participant", StringComparison.Ordinal))
            {
                return RetourPasParticipant;
            }
            if (resultat.StartsWith("retour-non-supporte", StringComparison.Ordinal))
            {
                return RetourNonSupporte;
            }
            // Tested before the broader "compte-" prefix, so "compte-deconnecte" gives
            // RetourSessionExpiree rather than RetourCompte.
            if (resultat.StartsWith("compte-deconnecte", StringComparison.Ordinal))
            {
                return RetourSessionExpiree;
            }
            if (resultat.StartsWith("compte-", StringComparison.Ordinal))
            {
                return RetourCompte;
            }
            // Example: "rejoin-terminale-xyz" strips to "xyz", matches no prefix and gives
            // RetourImpossible.
            return RetourImpossible;
        }

        /// <summary>
        /// The first matching test wins, so exact values come before broad substring tests. For
        /// example "connect-timeout" gives ServeurInjoignable before the "timeout" test is reached,
        /// and "peer-left-slot-2" gives PairParti before the "peer" substring test.
        /// </summary>
        public static string Normaliser(string? motifBrut)
        {
            if (string.IsNullOrEmpty(motifBrut))
            {
                return ConnexionPerdue;
            }
            if (EstUneIssueDeRetour(motifBrut))
            {
                return CodeDIssueDeRetour(motifBrut);
            }
            if (EstUneFinDePartieVue(motifBrut))
            {
                return FinDePartieVue;
            }
            if (Egal(motifBrut, MotifVersionRefusee))
            {
                return MiseAJourRequise;
            }
            if (Egal(motifBrut, MotifEmpreinteRefusee))
            {
                return ContenuRefuse;
            }
            if (Egal(motifBrut, MotifCompteRequis))
            {
                return CompteRequis;
            }
            if (Egal(motifBrut, MotifAttenteSiege))
            {
                return DeploiementLent;
            }
            // CodeDuSalon receives SalonFerme as its fallback, so a closure that none of its tests
            // recognise still gives SalonFerme.
            if (OnlineLobbyClosure.EstUneFermetureDuSalon(motifBrut))
            {
                return CodeDuSalon(motifBrut, SalonFerme);
            }
            if (Egal(motifBrut, MotifBoutonLegacyAbsent))
            {
                return PontCasse;
            }
            if (Egal(motifBrut, MotifServiceIndisponible))
            {
                return ServiceIndisponible;
            }
            if (Egal(motifBrut, MotifCompteDejaDansLaPartie))
            {
                return CompteDejaDansLaPartie;
            }
            if (EstRefusAdmission(motifBrut))
            {
                return AdmissionRefusee;
            }
            // Not null here, because null and empty returned at the top of the method.
            if (motifBrut!.StartsWith("peer-left-slot-", StringComparison.OrdinalIgnoreCase))
            {
                return PairParti;
            }
            if (Egal(motifBrut, MotifFenetreDeConnexionEpuisee))
            {
                return ServeurInjoignable;
            }
            if (motifBrut.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return DelaiDepasse;
            }
            if (motifBrut.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
                || motifBrut.IndexOf("peer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ConnexionPerdue;
            }
            // Reached only if no earlier substring matched: "host-server-timeout" gives
            // DelaiDepasse, not ServeurArrete.
            if (motifBrut.StartsWith("host-server-", StringComparison.OrdinalIgnoreCase))
            {
                return ServeurArrete;
            }
            return ConnexionPerdue;
        }

        /// <summary>
        /// Only the unreachable-server title depends on the nature. RetourTermine and RetourQuitte
        /// are checked before the general return test so they keep their own titles; anything
        /// unmatched falls back to the nature-only overload.
        /// </summary>
        public static string TermeDeTitre(OnlineSessionAnnouncementKind nature, string? codeRaison)
        {
            // Titre précis seulement pour l'injoignabilité lors d'une perte.
            if (nature == OnlineSessionAnnouncementKind.Loss
                && Egal(codeRaison, ServeurInjoignable))
            {
                return "ui2_alerte_titre_injoignable";
            }
            if (Egal(codeRaison, CompteRequis))
            {
                return "ui2_compte_requis_titre";
            }
            if (Egal(codeRaison, RetourTermine))
            {
                return "ui2_alerte_titre_retour_termine";
            }
            if (Egal(codeRaison, RetourQuitte))
            {
                return "ui2_alerte_titre_retour_quitte";
            }
            if (EstUnSalonFerme(codeRaison))
            {
                return "ui2_alerte_titre_salon_ferme";
            }
            if (EstUnRetourEnPartie(codeRaison))
            {
                return "ui2_alerte_titre_retour_impossible";
            }
            return TermeDeTitre(nature);
        }

        /// <summary>
        /// Notice gives the end title, JoinRefused the refusal title, and every other nature the
        /// generic title.
        /// </summary>
        public static string TermeDeTitre(OnlineSessionAnnouncementKind nature)
        {
            switch (nature)
            {
                case OnlineSessionAnnouncementKind.Notice:
                    return "ui2_alerte_titre_fin";
                case OnlineSessionAnnouncementKind.JoinRefused:
                    // Le titre d'un refus, pas celui d'une perte.
                    return TermeTitreRejoindreImpossible;
                default:
                    return "ui2_alerte_titre";
            }
        }

        /// Le code de raison de l'écran de sortie.
        /// Un refus est un fait qu'il faut voir, pas une perte de plus.
        public static string CodeDeRaison(
            OnlineSessionAnnouncementKind nature,
            string? motifBrut)
        {
            // For JoinRefused, a reason without the admission prefix, null included, becomes
            // AdmissionRefusee rather than Normaliser's default ConnexionPerdue. A prefixed reason
            // goes through Normaliser, so the exact duplicate-account value gives
            // CompteDejaDansLaPartie.
            if (nature != OnlineSessionAnnouncementKind.JoinRefused)
            {
                return Normaliser(motifBrut);
            }
            if (!EstRefusAdmission(motifBrut))
            {
                return AdmissionRefusee;
            }
            return Normaliser(motifBrut);
        }

        /// <summary>
        /// Prefix test that ignores case; null or empty gives false.
        /// </summary>
        public static bool EstRefusAdmission(string? motifBrut)
        {
            return !string.IsNullOrEmpty(motifBrut)
                   && motifBrut!.StartsWith(MotifAdmissionRefusee, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal comparison that ignores case; a null value never equals the non-null constants
        /// passed here.
        /// </summary>
        static bool Egal(string? valeur, string attendu)
        {
            return string.Equals(valeur, attendu, StringComparison.OrdinalIgnoreCase);
        }
    }
}
