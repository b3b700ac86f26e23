using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La société du joueur pour le champ social : la liste des amis, les
    /// demandes entrantes et sortantes, le droit d'agir, les routes du
    /// serveur et les clefs d'idempotence des gestes.
    /// </summary>
    public static class UI2Amis
    {
        public const string Tag = "UI2_AMIS";
        public const string ServeurTag = "UI2_AMIS_SERVEUR";

        /// <summary>
        /// La capacité du champ social qui ouvre les amitiés.
        /// </summary>
        public const string Capabilite = "social_friends";

        public const string RouteListe = "/me/friends";
        public const string RouteEntrantes = "/me/friends/requests/incoming";
        public const string RouteSortantes = "/me/friends/requests/outgoing";

        /// <summary>
        /// La route des capacités du compte, lue pour savoir si les
        /// gestes d'amitié sont ouverts au compte.
        /// </summary>
        public const string RouteDesCapacitesDeCompte = "/me/capabilities";

        // Les constantes portent le CODE brut servi.
        public const string RaisonCompteIntrouvable = "account_not_found";
        public const string RaisonHandleIntrouvable = "friend_handle_not_found";
        public const string RaisonSoiMeme = "friend_request_self";
        public const string RaisonListePleine = "friend_list_full";
        public const string RaisonListePleineCible = "friend_list_full_target";
        public const string RaisonCibleInvitee = "friend_target_guest";
        public const string RaisonTropDeDemandes = "friend_requests_full";
        public const string RaisonQuotaAtteint = "friend_request_rate_limited";
        public const string RaisonDemandeIntrouvable = "friend_request_not_found";
        public const string RaisonClefInvalide = "invalid_idempotency_key";
        public const string RaisonConflitDeClef = "idempotency_conflict";

        /// <summary>
        /// Les refus du champ social et du compte, tenus dans
        /// <see cref="RefusConnus"/> comme les autres.
        /// </summary>
        public const string RaisonAmisFermes = "social_friends_disabled";
        public const string RaisonCompteRequis = "account_required";
        public const string RaisonCompteBanni = "account_banned";
        public const string RaisonCompteSuspendu = "account_suspended";

        /// <summary>
        /// Le serveur n'est pas joignable pour un geste : le site le dit,
        /// sans deviner la raison.
        /// </summary>
        public const string RaisonTransport = "backend_unreachable";

        /// <summary>Un code servi qui n'est pas dans les refus connus.</summary>
        public const string RaisonRefusInconnu = "capability_unknown";

        public const string TermeDuCompte = "ui2_social_compte";
        public const string TermeAjouterParPseudo = "ui2_social_ajouter_par_pseudo";
        public const string TermeSaisieDuHandle = "ui2_social_saisie_pseudo";
        public const string TermeFormeDuHandle = "ui2_social_pseudo_forme";
        public const string TermeDemandeEnvoyee = "ui2_social_demande_envoyee";
        public const string TermeDejaAmis = "ui2_social_deja_amis";
        public const string TermeRetirer = "ui2_social_retirer";
        public const string TermeRetirerConfirmation = "ui2_social_retirer_confirmation";
        public const string TermeAnnuler = "ui2_social_annuler";
        public const string TermeDemandesEnvoyees = "ui2_social_demandes_envoyees";
        public const string TermeAjouterEnAmi = "ui2_social_ajouter_en_ami";

        /// <summary>
        /// The known refusal codes. RaisonDuRefus passes a served code through only if it matches
        /// one of these exactly (ordinal, after trimming), and turns any other code into
        /// RaisonRefusInconnu. The order of the entries does not matter.
        /// </summary>
        private static readonly string[] refusConnus =
        {
            RaisonCompteIntrouvable, RaisonSoiMeme, RaisonListePleine, RaisonListePleineCible,
            RaisonCibleInvitee, RaisonTropDeDemandes, RaisonQuotaAtteint, RaisonDemandeIntrouvable,
            RaisonClefInvalide, RaisonConflitDeClef, RaisonAmisFermes, RaisonCompteRequis,
            RaisonCompteBanni, RaisonCompteSuspendu
        };

        /// <summary>
        /// Une amitié nommée (GET /me/friends).
        /// </summary>
        public struct Ami
        {
            public string solvedexId;
            public string displayName;
            public string handle;
            public string since;
            public string dmRoom;

            /// <summary>La présence de l'ami, ou inconnue.</summary>
            public UI2Presence.PresenceDAmi presence;
            public bool anonymise;

            /// <summary>Le nom et le pseudo sur une ligne, encre douce pour
            /// le pseudo ; un anonymisé est rendu comme tel.</summary>
            public string TexteRiche()
            {
                return UI2Handle.Riche(handle, displayName, UI2Clair.EncreDouce, anonymise);
            }
        }

        /// <summary>
        /// Une demande de société : entrante (GET .../incoming) ou
        /// sortante (GET .../outgoing), avec le solvedexId de l'autre partie.
        /// </summary>
        public struct Demande
        {
            public string requestId;
            public string solvedexId;
            public string displayName;
            public string handle;
            public string createdAt;
            public string expiresAt;
            public bool sortante;
            public bool anonymise;
        }

        /// <summary>
        /// Le droit du compte d'agir sur la société, tel que servi ; la
        /// raison vient du serveur, jamais devinée ici.
        /// </summary>
        public struct DroitDAgir
        {
            public bool servi;
            public bool autorise;
            public string raison;
            public string jusquA;
        }

        private static readonly List<Ami> liste = new List<Ami>();
        private static readonly List<Demande> entrantes = new List<Demande>();
        private static readonly List<Demande> sortantes = new List<Demande>();
        /// <summary>
        /// Holds the requestIds of answers awaiting a verdict, compared ordinally. A null requestId
        /// is stored as "".
        /// </summary>
        private static readonly HashSet<string> reponsesEnVol = new HashSet<string>(StringComparer.Ordinal);
        private static bool listeChargee;
        private static int total;
        private static int plafond;
        private static float cadenceDeRafraichissement;
        private static DroitDAgir droit;
        private static bool entrantesChargees;

        // Les clefs d'idempotence : la clef tient l'INSTANCE du geste et
        // reste la même tant que la tentative n'est pas close ; à sa
        // clôture, l'instance du geste avance. Au plus
        // ClefsEnVolMaximum clefs sont retenues.
        private static string editionDesGestes = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Counts the closed attempts for each gesture identity (the gesture plus a hash of the
        /// account and the target). A missing entry reads as instance 0.
        /// </summary>
        private static readonly Dictionary<string, int> instancesDeGeste =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each issued key back to its identity, so CloreLaClef can advance the right counter.
        /// </summary>
        private static readonly Dictionary<string, string> identiteParClef =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Issued keys in order, oldest first, so eviction drops the oldest.
        /// </summary>
        private static readonly List<string> clefsEmises = new List<string>();
        public const int ClefsEnVolMaximum = 256;

        /// <summary>
        /// La route de retrait d'un ami, l'id encodé.
        /// </summary>
        public static string RouteDeRetrait(string solvedexId)
        {
            // Escaping keeps an id containing '/', '?' or '#' inside a single path segment. A null
            // id gives the bare "/me/friends/".
            return "/me/friends/" + Uri.EscapeDataString(solvedexId ?? string.Empty);
        }

        /// <summary>La demande ciblée, par le compte ou par le
        /// handle (.../by-handle/{handle}).</summary>
        public static string RouteDeDemandeParId(string solvedexId)
        {
            // Escaped the same way as the other routes. This and RouteDAnnulation build the same
            // path and differ only by the id they are given.
            return "/me/friends/requests/" + Uri.EscapeDataString(solvedexId ?? string.Empty);
        }

        public static string RouteDeDemandeParHandle(string handle)
        {
            return "/me/friends/requests/by-handle/" + Uri.EscapeDataString(handle ?? string.Empty);
        }

        public static string RouteDAcceptation(string requestId)
        {
            // The id is escaped before "/accept" is appended, so the suffix stays its own segment.
            return "/me/friends/requests/" + Uri.EscapeDataString(requestId ?? string.Empty) + "/accept";
        }

        public static string RouteDeRefus(string requestId)
        {
            return "/me/friends/requests/" + Uri.EscapeDataString(requestId ?? string.Empty) + "/decline";
        }

        /// <summary>Annuler une demande sortante.</summary>
        public static string RouteDAnnulation(string requestId)
        {
            return "/me/friends/requests/" + Uri.EscapeDataString(requestId ?? string.Empty);
        }

        /// <summary>
        /// Les codes CONNUS du site pour un refus.
        /// </summary>
        public static IEnumerable<string> RefusConnus => refusConnus;

        /// <summary>
        /// Le code servi s'il est connu ; sinon
        /// <see cref="RaisonRefusInconnu"/> — jamais de code inventé.
        /// </summary>
        public static string RaisonDuRefus(string codeServi)
        {
            // A null code becomes "" and the code is trimmed. Matching is exact and
            // case-sensitive.
            string code = (codeServi ?? string.Empty).Trim();
            for (int i = 0; i < refusConnus.Length; i++)
            {
                if (string.Equals(refusConnus[i], code, StringComparison.Ordinal)) return code;
            }

            return RaisonRefusInconnu;
        }

        /// <summary>
        /// Le code d'une erreur sur la saisie d'un handle : un compte
        /// introuvable y devient un handle introuvable.
        /// </summary>
        public static string RaisonDuRefusParHandle(string codeServi)
        {
            string code = RaisonDuRefus(codeServi);
            // A missing account only makes sense as an unknown handle when the user typed one.
            // Every other code passes through unchanged.
            return code == RaisonCompteIntrouvable ? RaisonHandleIntrouvable : code;
        }

        /// <summary>
        /// Le handle saisi est PRÊT À PARTIR ? Un handle bien formé pour
        /// le serveur : la même grammaire des deux côtés.
        /// </summary>
        public static bool SaisieValide(string saisie, out string handle, out string raison)
        {
            handle = string.Empty;
            raison = string.Empty;
            // Normalisation runs first, so input that is only spaces or control characters counts
            // as empty rather than malformed.
            string candidat = NormaliserLaSaisieDAmi(saisie);
            if (candidat.Length == 0)
            {
                raison = "handle-vide";
                return false;
            }

            if (!UI2Handle.FormeValide(candidat))
            {
                raison = "handle-mal-forme";
                return false;
            }

            handle = candidat;
            return true;
        }

        /// <summary>
        /// Ce que la saisie de l'ajout désigne : un HANDLE, ou un id de
        /// compte complet. Le reste est refusé AVANT l'envoi.
        /// </summary>
        public static bool LireLaSaisieDAmi(
            string saisie, out string handle, out string solvedexId, out string raison)
        {
            handle = string.Empty;
            solvedexId = string.Empty;
            raison = string.Empty;
            string candidat = NormaliserLaSaisieDAmi(saisie);
            if (candidat.Length == 0)
            {
                raison = "handle-vide";
                return false;
            }

            // The account-id form is tested before the handle form. A string valid under both
            // grammars is therefore sent as an account id.
            if (UI2Blocage.FormeValide(candidat))
            {
                solvedexId = candidat;
                return true;
            }

            if (!UI2Handle.FormeValide(candidat))
            {
                raison = "handle-mal-forme";
                return false;
            }

            handle = candidat;
            return true;
        }

        /// <summary>
        /// La saisie de l'ajout avant la grammaire : sans caractères de
        /// contrôle, sans espaces de tête et de queue, et sans les espaces
        /// autour du dernier dièse (« Nom # 0042 » donne « Nom#0042 »)
        /// quand une tête non vide le précède. La grammaire reste la seule
        /// porte d'envoi.
        /// </summary>
        public static string NormaliserLaSaisieDAmi(string saisie)
        {
            if (string.IsNullOrEmpty(saisie)) return string.Empty;
            StringBuilder sainAuCaractere = new StringBuilder(saisie.Length);
            for (int i = 0; i < saisie.Length; i++)
            {
                char caractere = saisie[i];
                // Le dièse pleine chasse (U+FF03) vaut le dièse ASCII.
                if (caractere == '\uFF03') caractere = '#';
                if (char.IsControl(caractere)) continue;
                sainAuCaractere.Append(caractere);
            }

            // Trimming after the filter also removes spaces that control characters had hidden at
            // the ends.
            string candidat = sainAuCaractere.ToString().Trim();
            int dernierDiese = candidat.LastIndexOf('#');
            // Only a '#' after position 0 is tightened. A leading '#' and the text after it are
            // left as typed.
            if (dernierDiese > 0)
            {
                string tete = candidat.Substring(0, dernierDiese).TrimEnd();
                string miseEnPlace = candidat.Substring(dernierDiese + 1).TrimStart();
                // If only spaces precede the '#', the head is empty after TrimEnd and the
                // candidate stays untouched. Example: "Nom # 0042" becomes "Nom#0042".
                if (tete.Length > 0) candidat = tete + "#" + miseEnPlace;
            }

            return candidat;
        }

        /// <summary>
        /// Ce geste est-il DÉJÀ en vol (deux clics avant le verdict) ?
        /// Le second clic ne part pas.
        /// </summary>
        public static bool ReponseEnVol(string requestId)
        {
            return reponsesEnVol.Contains(requestId ?? string.Empty);
        }

        /// <summary>
        /// Accepter ou refuser une demande reçue, ou annuler une
        /// sortante. Le rappel reçoit le refus servi — la raison du
        /// serveur, jamais celle du site — ou "" quand le geste a passé.
        /// </summary>
        public static void RepondreALaDemande(Demande demande, bool accepter, Action<string> fini)
        {
            // Permission is checked before the backend, so a closed gesture reports its reason
            // even when no backend exists.
            if (!PeutAgir)
            {
                Repondre(fini, RaisonDuGeste);
                return;
            }

            UI2BackendClient backend = UI2BackendClient.Courant;
            if (backend == null)
            {
                Repondre(fini, RaisonTransport);
                return;
            }

            string clef = demande.requestId ?? string.Empty;
            // Add fails if this requestId is already in flight. The second click then returns
            // without calling fini, and only the first attempt's callback fires.
            if (!reponsesEnVol.Add(clef))
            {
                Debug.Log("[BBBUI2] " + ServeurTag + " geste=reponse accepter=" + (accepter ? 1 : 0)
                    + " consequence=deja-en-vol (le geste en cours rendra son verdict)");
                return;
            }

            // The struct is copied once here, and that copy is what the verdict callback uses.
            Demande capturee = demande;
            Action<UI2VerdictSocial> rendu = verdict =>
                TerminerLaReponse(capturee, accepter, verdict, fini);
            // An outgoing request is always cancelled, whatever accepter says.
            if (demande.sortante)
            {
                backend.AnnulerUneDemandeDAmitie(demande.requestId, rendu);
            }
            else if (accepter)
            {
                backend.AccepterUneDemandeDAmitie(demande.requestId, rendu);
            }
            else
            {
                backend.RefuserUneDemandeDAmitie(demande.requestId, rendu);
            }
        }

        /// <summary>
        /// Le verdict de la réponse (testable sans pont).
        /// </summary>
        public static void TerminerLaReponse(
            Demande demande, bool accepter, UI2VerdictSocial verdict, Action<string> fini)
        {
            // Cleared before the verdict is read, so a failed answer can be retried at once.
            reponsesEnVol.Remove(demande.requestId ?? string.Empty);
            if (!verdict.Reussi)
            {
                Repondre(fini, RaisonDuRefus(verdict.Raison));
                return;
            }

            UI2BackendClient backend = UI2BackendClient.Courant;
            // Only accepting an incoming request adds a friend. Declining and cancelling do not
            // reload the list.
            if (accepter && !demande.sortante && backend != null)
            {
                // La société change : le site relit la liste pour nommer
                // le nouvel ami sans un rechargement.
                backend.LireLesAmis(null);
            }

            Repondre(fini, string.Empty);
        }

        private static void Repondre(Action<string> fini, string refus)
        {
            // A null refusal reaches the callback as "", which means success.
            if (fini != null) fini(refus ?? string.Empty);
        }

        /// <summary>
        /// La clef d'idempotence d'un geste, l'INSTANCE courante comprise :
        /// la même clef vaut pour toute relance d'un geste encore en vol,
        /// et la tentative suivante, après <see cref="CloreLaClef"/>,
        /// repart sur une clef neuve. Rendu faux (geste ou cible vide,
        /// clef hors [8, 128]), le site n'envoie pas.
        /// </summary>
        public static bool TryClefDIdempotence(
            string geste, string cible, out string clef, out string raison)
        {
            clef = string.Empty;
            raison = string.Empty;
            if (string.IsNullOrWhiteSpace(geste))
            {
                raison = "geste-sans-identite";
            }
            else if (string.IsNullOrWhiteSpace(cible))
            {
                raison = "cible-sans-identite";
            }

            if (!string.IsNullOrEmpty(raison))
            {
                Debug.LogWarning("[BBBUI2] " + ServeurTag + " geste=" + (string.IsNullOrEmpty(geste) ? "(vide)" : geste)
                    + " raison=" + raison + " consequence=aucun-envoi");
                return false;
            }

            // The identity leaves out editionDesGestes, so the instance count stays per gesture,
            // account and target. The account and target are hashed, so their raw values never
            // appear in the key.
            string limiteDeComposition = geste.Trim() + "\u001F" + Empreinte(UI2Social.CompteDuJoueur + "\u001F" + cible);
            int instance = InstanceDuGeste(limiteDeComposition);
            // Example: gesture "accept" gives 17 + 6 + 1 + 32 + 1 + 1 = 58 characters at instance
            // 0. A gesture longer than about 76 characters pushes the key past 128.
            clef = "solvedex-ui2-ami-" + geste.Trim() + "-"
                + Empreinte(editionDesGestes + "\u001F" + UI2Social.CompteDuJoueur + "\u001F" + cible)
                + "-" + instance.ToString(CultureInfo.InvariantCulture);
            // A key outside [8, 128] is never retained, so no identity is recorded for it.
            if (clef.Length < 8 || clef.Length > 128)
            {
                Debug.LogWarning("[BBBUI2] " + ServeurTag + " geste=" + geste
                    + " raison=clef-hors-bornes longueur=" + clef.Length + " consequence=aucun-envoi");
                clef = string.Empty;
                raison = "clef-hors-bornes";
                return false;
            }

            // Retaining the key again during a retry of the same attempt is a no-op, so the key
            // stays stable.
            RetenirLaClef(clef, limiteDeComposition);
            return true;
        }

        public static int InstanceDuGeste(string identite)
        {
            return instancesDeGeste.TryGetValue(identite ?? string.Empty, out int instance) ? instance : 0;
        }

        /// <summary>
        /// Any 4xx except 408 counts as final. 408, 5xx and all non-4xx statuses are not treated as
        /// final here.
        /// </summary>
        public static bool RefusHttpDefinitif(long statut)
        {
            return statut >= 400 && statut < 500 && statut != 408;
        }

        /// <summary>
        /// Clôt la clef : la prochaine tentative du même geste aura une
        /// nouvelle instance. Chaque verdict n'efface que sa propre clef.
        /// </summary>
        public static void CloreLaClef(string clef)
        {
            // A key that was never retained, was already closed, or was evicted does nothing, so
            // the instance advances only once per key.
            if (string.IsNullOrEmpty(clef) || !identiteParClef.TryGetValue(clef, out string identite)) return;
            identiteParClef.Remove(clef);
            clefsEmises.Remove(clef);
            instancesDeGeste[identite] = InstanceDuGeste(identite) + 1;
        }

        private static void RetenirLaClef(string clef, string identite)
        {
            if (identiteParClef.ContainsKey(clef)) return;
            identiteParClef[clef] = identite;
            clefsEmises.Add(clef);
            // Keeps the list and map within ClefsEnVolMaximum. Closing an evicted key has no
            // effect, and its gesture keeps the same instance.
            while (clefsEmises.Count > ClefsEnVolMaximum)
            {
                string ancien = clefsEmises[0];
                clefsEmises.RemoveAt(0);
                identiteParClef.Remove(ancien);
            }
        }

        public static void ResetLesGestesForTests()
        {
            // A new edition changes every later key, even for an identity already at instance 0.
            editionDesGestes = Guid.NewGuid().ToString("N");
            instancesDeGeste.Clear();
            identiteParClef.Clear();
            clefsEmises.Clear();
        }

        /// <summary>
        /// L'empreinte déterministe d'une valeur : 32 hex minuscules
        /// (les 16 premiers octets du SHA-256).
        /// </summary>
        public static string Empreinte(string valeur)
        {
            // A null value is hashed as the empty string.
            byte[] octets = Encoding.UTF8.GetBytes(valeur ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] empreinte = sha.ComputeHash(octets);
                StringBuilder hex = new StringBuilder(32);
                // Only the first 16 of the 32 digest bytes are used, as two lowercase hex digits
                // each, giving 32 characters.
                for (int i = 0; i < 16; i++) hex.Append(empreinte[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>Signalé à chaque changement de la société.</summary>
        public static event Action Change;

        private static readonly Queue<Ami> amitiesAcceptees = new Queue<Ami>();
        private static readonly HashSet<string> demandesAConfirmer = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Une nouvelle amitié attend d'être célébrée.</summary>
        public static bool AUneAmitieAcceptee => amitiesAcceptees.Count > 0;

        /// <summary>
        /// Peek throws when the queue is empty, so check AUneAmitieAcceptee first.
        /// </summary>
        public static Ami ProchaineAmitieAcceptee => amitiesAcceptees.Peek();

        /// <summary>L'amitié a été célébrée : elle quitte la file.</summary>
        public static void AcquitterLAmitieAcceptee()
        {
            if (amitiesAcceptees.Count > 0) amitiesAcceptees.Dequeue();
        }

        private static void Notifier()
        {
            // Runs on the caller's thread. Every subscriber is called synchronously from inside
            // the write.
            if (Change != null) Change();
        }

        /// <summary>
        /// These expose the live lists, not copies, so callers see later writes.
        /// </summary>
        public static IList<Ami> Liste => liste;
        public static IList<Demande> Entrantes => entrantes;
        public static IList<Demande> Sortantes => sortantes;
        public static bool ListeChargee => listeChargee;
        public static bool EntrantesChargees => entrantesChargees;
        public static int Total => total;
        public static int Plafond => plafond;
        public static float CadenceDeRafraichissement => cadenceDeRafraichissement;
        public static DroitDAgir Droit => droit;

        /// <summary>
        /// Le site ose-t-il proposer un GESTE (envoyer, accepter,
        /// refuser, annuler, ajouter par pseudo) ? Il faut la capacité
        /// du champ social ET le droit servi et accordé au compte.
        /// </summary>
        public static bool PeutAgir =>
            UI2Capabilities.IsAvailable(Capabilite) && droit.servi && droit.autorise;

        /// <summary>
        /// Pourquoi les gestes sont fermés : la raison de la capacité,
        /// sinon celle du droit servi, sinon un refus inconnu, ou le
        /// transport quand le droit n'a pas été servi.
        /// </summary>
        public static string RaisonDuGeste
        {
            get
            {
                // A closed capability takes precedence over whatever the served right says.
                if (!UI2Capabilities.IsAvailable(Capabilite)) return UI2Capabilities.ResolveReasonCode(Capabilite);
                // A right that was served and refused but carries no reason reports
                // capability_unknown. A right never served reports backend_unreachable.
                return droit.servi && !droit.autorise && !string.IsNullOrEmpty(droit.raison)
                    ? droit.raison
                    : (droit.servi ? RaisonRefusInconnu : RaisonTransport);
            }
        }

        /// <summary>
        /// La société en phrase : « total/plafond » tels que servis. Vide
        /// tant que le plafond n'a pas été servi.
        /// </summary>
        public static string PhraseDuCompte(string langue)
        {
            // Both conditions are needed: a list with a served ceiling of 0 still produces no
            // phrase.
            return listeChargee && plafond > 0
                ? UI2Strings.Format(
                    TermeDuCompte, langue,
                    "{0}/{1}",
                    total.ToString(CultureInfo.InvariantCulture),
                    plafond.ToString(CultureInfo.InvariantCulture))
                : string.Empty;
        }

        public static void PoserLaListe(
            IEnumerable<Ami> servie, int totalServi, int plafondServi, float refreshAfterSeconds)
        {
            // Stale writes are dropped before any state changes, including the acceptance queue.
            if (UI2Stubs.EcritureSocialeObsolete(Tag)) return;
            List<Ami> arrivee = servie != null ? new List<Ami>(servie) : new List<Ami>();
            // Only after a first load. The initial list enqueues nothing, so existing friends are
            // not celebrated.
            if (listeChargee)
            {
                foreach (Ami ami in arrivee)
                {
                    if (liste.Exists(a => a.solvedexId == ami.solvedexId)) continue;
                    // A new friend counts as an accepted request if it is still in the outgoing
                    // list or vanished from it earlier (demandesAConfirmer).
                    if (sortantes.Exists(d => d.solvedexId == ami.solvedexId) || demandesAConfirmer.Contains(ami.solvedexId))
                        amitiesAcceptees.Enqueue(ami);
                }
            }
            // Pending confirmations last for one list only, whether or not they matched.
            demandesAConfirmer.Clear();
            liste.Clear();
            liste.AddRange(arrivee);
            listeChargee = true;
            // Negative served counts are clamped to 0, so PhraseDuCompte never shows a negative
            // ceiling.
            total = Mathf.Max(0, totalServi);
            plafond = Mathf.Max(0, plafondServi);
            // A non-positive delay keeps the previous cadence, which starts at 0.
            if (refreshAfterSeconds > 0f) cadenceDeRafraichissement = refreshAfterSeconds;
            Notifier();
        }

        public static void PoserLesDemandes(IEnumerable<Demande> servies, bool sortante)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag)) return;
            List<Demande> destination = sortante ? sortantes : entrantes;
            List<Demande> arrivee = servies != null ? new List<Demande>(servies) : new List<Demande>();
            if (sortante)
            {
                // Outgoing requests missing from the new page are remembered by account, so the
                // next list can show they became friendships.
                foreach (Demande ancienne in sortantes)
                    if (!arrivee.Exists(d => d.requestId == ancienne.requestId))
                        demandesAConfirmer.Add(ancienne.solvedexId);
                // Presence is requested whenever pending confirmations exist, including ones left
                // over from an earlier call.
                if (demandesAConfirmer.Count > 0) UI2SocialEnDirect.Demander("amis-presence");
            }
            destination.Clear();
            destination.AddRange(arrivee);
            // Only the incoming side tracks whether it has loaded. No such flag exists for
            // outgoing.
            if (!sortante) entrantesChargees = true;
            Notifier();
        }

        public static void PoserLeDroit(DroitDAgir servi)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag)) return;
            droit = servi;
            Notifier();
        }

        /// <summary>
        /// Ce compte est-il dans la liste des amis ? Un solvedexId vide ne
        /// compare rien.
        /// </summary>
        public static bool EstDansLaListe(string solvedexId)
        {
            if (string.IsNullOrEmpty(solvedexId)) return false;
            for (int i = 0; i < liste.Count; i++)
            {
                if (string.Equals(liste[i].solvedexId, solvedexId, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// La ligne retirée, tout de suite — la liste servie la redira au
        /// prochain tour.
        /// </summary>
        public static void NoterLeRetrait(string solvedexId)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag)) return;
            // Walking backwards removes every duplicate row safely. total drops by one per removed
            // row and never below 0.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                if (string.Equals(liste[i].solvedexId, solvedexId, StringComparison.Ordinal))
                {
                    liste.RemoveAt(i);
                    // A right never served is left at default, which gives PeutAgir false.
                    total = Mathf.Max(0, total - 1);
                }
            }

            Notifier();
        }

        /// <summary>
        /// La demande traitée, tout de suite (acceptée, refusée,
        /// annulée) — la liste servie la redira au tour suivant.
        /// </summary>
        public static void NoterLaDemandeTraitee(string requestId, bool sortante)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag)) return;
            // Removing by requestId alone, from the side given by the caller.
            List<Demande> ouI = sortante ? sortantes : entrantes;
            for (int i = ouI.Count - 1; i >= 0; i--)
            {
                if (string.Equals(ouI[i].requestId, requestId, StringComparison.Ordinal))
                {
                    ouI.RemoveAt(i);
                }
            }

            Notifier();
        }

        /// <summary>
        /// Oublie tout ce qui tenait au compte précédent.
        /// </summary>
        public static void OublierLeCompte()
        {
            // The cadence, the in-flight answers and the idempotency keys survive a change of
            // account.
            amitiesAcceptees.Clear();
            demandesAConfirmer.Clear();
            liste.Clear();
            entrantes.Clear();
            sortantes.Clear();
            listeChargee = false;
            entrantesChargees = false;
            total = 0;
            plafond = 0;
            droit = default(DroitDAgir);
            Notifier();
        }

        public static void ResetForTests()
        {
            amitiesAcceptees.Clear();
            demandesAConfirmer.Clear();
            // Unlike OublierLeCompte, this also detaches subscribers and clears the in-flight
            // answers. It does not raise Change.
            Change = null;
            reponsesEnVol.Clear();
            liste.Clear();
            entrantes.Clear();
            sortantes.Clear();
            listeChargee = false;
            entrantesChargees = false;
            total = 0;
            plafond = 0;
            cadenceDeRafraichissement = 0f;
            droit = default(DroitDAgir);
        }
    }
}
