/*
 * Defines the telemetry contract: the batch and property size budgets, the error rate limits, the
 * event type names and the closed value sets. It also holds a registry, built once at type load,
 * that maps each type name to its required properties and the closed set each constrained property
 * must come from. The event factories and the serializer in the other partial parts of
 * UI2Telemetrie read that registry through TypeDe and the constants. Before a value is stored,
 * they clean it with NormaliserEnum, SansCheminDeProfil and Borner. Lookups in the registry and in
 * the closed sets are ordinal, so they are case-sensitive.
 */
namespace SOLVEDEX.UI2
{
    using System.Collections.Generic;

    // Le contrat du pipeline de télémétrie : les noms d'événements, leurs propriétés
    // obligatoires, leurs énumérations et les budgets d'envoi. Ce fichier ne touche ni
    // au réseau ni à Unity : il décide de ce qu'un client a le droit d'émettre, pour
    // que poser une mesure coûte gratuitement à chaque écran qui en a besoin.
    public static partial class UI2Telemetrie
    {
        public const string Tag = "UI2_TELEMETRIE";
        /// <summary>
        /// SerialiserLeLot writes this number as schema_version at the head of every batch, not on
        /// each event.
        /// </summary>
        public const int VersionDeSchema = 1;
        public const string Route = "/me/telemetry/events";
        public const string Capacite = "telemetry";

        /// <summary>
        /// This is the default cut used by Borner, Texte and TexteObligatoire. It counts UTF-16
        /// characters after trimming, not bytes, so 130 characters become the first 128.
        /// </summary>
        public const int LongueurMaximaleDeChaine = 128;
        /// <summary>
        /// Only Erreur uses this wider cap, for the message property, after profile paths have been
        /// masked.
        /// </summary>
        public const int LongueurMaximaleDeMessage = 200;
        /// <summary>
        /// This is the budget in UTF-8 bytes for one event's serialized properties object, braces
        /// included. SerialiserLesProprietes enforces it by dropping or halving properties until
        /// the object fits.
        /// </summary>
        public const int OctetsMaximumDeProprietes = 2048;
        public const int EvenementsMaximumParLot = 50;
        /// <summary>
        /// Erreur compares with a strict less-than. A repeat of the same code and context exactly
        /// 60 s later is emitted, while one at 59.9 s is only counted.
        /// </summary>
        public const int SecondesEntreDeuxErreurs = 60;
        /// <summary>
        /// Only emitted errors count toward this cap. Once 20 have been emitted, Erreur returns
        /// null until NouvelleSession or ResetForTests sets the counter back to zero.
        /// </summary>
        public const int ErreursMaximumParSession = 20;

        /// <summary>
        /// These are ceilings used by MatchNetwork: 60000 ms for latency and frame measures, and
        /// one day in seconds for durations. The one-day ceiling is multiplied by 1000 for
        /// underrun_ms.
        /// </summary>
        private const double BorneMs = 60000d;
        private const double JourS = 86400d;
        /// <summary>
        /// Counters from the network summary are clamped to one billion by Compte.
        /// </summary>
        private const long BorneCompte = 1000000000L;

        // ----- Les événements version 1 -----
        public const string Autre = "other";
        public const string TypeAppOpen = "app_open";
        public const string TypeSessionStart = "session_start";
        public const string TypeHeartbeat = "heartbeat";
        public const string TypeSessionEnd = "session_end";
        public const string TypeLoginSucceeded = "login_succeeded";
        public const string TypeLoginFailed = "login_failed";
        public const string TypeHubEntered = "hub_entered";
        public const string TypeScreenViewed = "screen_viewed";
        public const string TypeTutorialStarted = "tutorial_started";
        public const string TypeTutorialCompleted = "tutorial_completed";
        public const string TypeTutorialSkipped = "tutorial_skipped";
        public const string TypeQueueJoined = "queue_joined";
        public const string TypeQueueLeft = "queue_left";
        public const string TypeMatchStarted = "match_started";
        public const string TypeMatchEnded = "match_ended";
        public const string TypeDisconnect = "disconnect";
        public const string TypeShopViewed = "shop_viewed";
        public const string TypeOfferViewed = "offer_viewed";
        public const string TypePurchaseStarted = "purchase_started";
        public const string TypePurchaseCompleted = "purchase_completed";
        public const string TypePurchaseFailed = "purchase_failed";
        public const string TypeCreatureSelected = "creature_selected";
        public const string TypeCosmeticEquipped = "cosmetic_equipped";
        public const string TypeSettingsChanged = "settings_changed";
        public const string TypeFeedbackSubmitted = "feedback_submitted";
        public const string TypeError = "error";
        public const string TypePerfSample = "perf_sample";
        public const string TypeSocialAction = "social_action";
        // Résumé réseau d'un match en ligne.
        public const string TypeMatchNetwork = "match_network";
        public const string TypeWarmupOffered = "warmup_offered";
        public const string TypeWarmupStarted = "warmup_started";
        public const string TypeWarmupStep = "warmup_step";
        public const string TypeWarmupCompleted = "warmup_completed";
        public const string TypeWarmupSkipped = "warmup_skipped";
        public const string TypeWarmupAbandoned = "warmup_abandoned";

        // ----- Les ensembles fermés -----
        public static readonly string[] EtatsDeBattement = { "menu", "lobby", "queue", "match", "tutorial", "other" };
        public static readonly string[] RaisonsDeFin = { "quit", "pause", "timeout", "crash_recovered" };
        public static readonly string[] MethodesDeConnexion = { "guest", "password", "email_code", "google", "facebook", "refresh" };
        public static readonly string[] Modes = { "casual", "ranked", "custom", "party" };
        public static readonly string[] RaisonsDeSortieDeFile = { "matched", "cancel", "timeout", "error" };
        public static readonly string[] ResultatsDeMatch = { "win", "loss", "draw", "abandon", "disconnect" };
        public static readonly string[] PhasesDeDeconnexion = { "lobby", "queue", "match", "hub" };
        public static readonly string[] Devises = { "eur", "premium", "soft", "token" };
        public static readonly string[] ContextesDeCreature = { "hub", "lobby", "other" };
        public static readonly string[] CategoriesDeFeedback = { "bug", "suggestion", "other" };
        public static readonly string[] ContextesDePerf = { "match", "menu" };
        public static readonly string[] ActionsSociales = { "friend_invite_sent", "friend_accepted", "party_created", "party_joined", "dm_sent", "chat_sent" };
        public static readonly string[] OriginesDEchauffement = { "first_open", "how_to_play", "match_menu" };
        public static readonly string[] EtapesDEchauffement = { "move", "throw", "catch", "dash", "melee", "power", "round" };
        public static readonly string[] PlateformesReseau = { "windows", "macos", "linux", "android", "ios", "webgl", "console", "other" };
        public static readonly string[] TypesDeReseau = { "wifi_or_wired", "mobile_data", "offline", "other" };
        public static readonly string[] FinsDeMatchReseau = { "completed", "left", "disconnected", "quit", "error", "other" };

        /// <summary>
        /// Construire reads the static arrays above. Within this file, static initializers run in
        /// textual order, so this field must stay below those arrays or Enums would capture null
        /// references.
        /// </summary>
        private static readonly Dictionary<string, UI2TypeDeTelemetrie> registre = Construire();

        /// <summary>
        /// Returns the registry's own key collection, so every registered type name is included and
        /// nothing else.
        /// </summary>
        public static IEnumerable<string> TypesConnus { get { return registre.Keys; } }

        /// <summary>
        /// A null name is mapped to the empty string because Dictionary throws on a null key. An
        /// unknown name yields null rather than an exception.
        /// </summary>
        public static UI2TypeDeTelemetrie TypeDe(string nom)
        {
            UI2TypeDeTelemetrie type;
            return registre.TryGetValue(nom ?? string.Empty, out type) ? type : null;
        }

        public static bool TypeConnu(string nom)
        {
            return TypeDe(nom) != null;
        }

        /// <summary>
        /// A null list of required properties or a null enum map means the type has none. The
        /// comparer is ordinal, so "App_Open" is not a known type.
        /// </summary>
        private static Dictionary<string, UI2TypeDeTelemetrie> Construire()
        {
            var table = new Dictionary<string, UI2TypeDeTelemetrie>(System.StringComparer.Ordinal);

            Ajouter(table, TypeAppOpen, new[] { "is_first_launch" }, null);
            Ajouter(table, TypeSessionStart, new[] { "platform", "client_version" }, null);
            Ajouter(table, TypeHeartbeat, new[] { "state", "interval_seconds" }, Enums("state", EtatsDeBattement));
            Ajouter(table, TypeSessionEnd, new[] { "reason" }, Enums("reason", RaisonsDeFin));
            Ajouter(table, TypeLoginSucceeded, new[] { "method" }, Enums("method", MethodesDeConnexion));
            Ajouter(table, TypeLoginFailed, new[] { "reason" }, null);
            // The hub and tutorial types are registered with nothing required, because their
            // factories add at most an optional step.
            Ajouter(table, TypeHubEntered, null, null);
            Ajouter(table, TypeScreenViewed, new[] { "screen" }, null);
            Ajouter(table, TypeTutorialStarted, null, null);
            Ajouter(table, TypeTutorialCompleted, null, null);
            Ajouter(table, TypeTutorialSkipped, null, null);
            Ajouter(table, TypeQueueJoined, new[] { "mode" }, Enums("mode", Modes));
            Ajouter(table, TypeQueueLeft, new[] { "mode", "reason", "wait_seconds" }, Enums("mode", Modes, "reason", RaisonsDeSortieDeFile));
            Ajouter(table, TypeMatchStarted, new[] { "match_id", "mode", "creature" }, Enums("mode", Modes));
            Ajouter(table, TypeMatchEnded, new[] { "match_id", "mode", "creature", "result", "duration_seconds" }, Enums("mode", Modes, "result", ResultatsDeMatch));
            Ajouter(table, TypeDisconnect, new[] { "phase", "reason" }, Enums("phase", PhasesDeDeconnexion));
            Ajouter(table, TypeShopViewed, new[] { "section" }, null);
            Ajouter(table, TypeOfferViewed, new[] { "product_id" }, null);
            Ajouter(table, TypePurchaseStarted, new[] { "product_id", "currency", "price" }, Enums("currency", Devises));
            Ajouter(table, TypePurchaseCompleted, new[] { "product_id", "currency", "price" }, Enums("currency", Devises));
            Ajouter(table, TypePurchaseFailed, new[] { "product_id", "currency", "reason" }, Enums("currency", Devises));
            // Here the constrained property, context, is not in the required list, so the closed
            // set applies to an optional property.
            Ajouter(table, TypeCreatureSelected, new[] { "creature" }, Enums("context", ContextesDeCreature));
            Ajouter(table, TypeCosmeticEquipped, new[] { "item_id" }, null);
            Ajouter(table, TypeSettingsChanged, new[] { "key" }, null);
            Ajouter(table, TypeFeedbackSubmitted, new[] { "category" }, Enums("category", CategoriesDeFeedback));
            Ajouter(table, TypeError, new[] { "code" }, null);
            Ajouter(table, TypePerfSample, new[] { "fps_avg", "context" }, Enums("context", ContextesDePerf));
            Ajouter(table, TypeSocialAction, new[] { "action" }, Enums("action", ActionsSociales));
            // match_network has six required properties, three of them from closed sets. The many
            // measures its factory adds are all optional, so they are the first to go when
            // trimming.
            Ajouter(table, TypeMatchNetwork, new[] { "hosted_match_id", "seat", "platform", "network_type", "end_reason", "duration_s" }, Enums("platform", PlateformesReseau, "network_type", TypesDeReseau, "end_reason", FinsDeMatchReseau));
            Ajouter(table, TypeWarmupOffered, new[] { "origin" }, Enums("origin", OriginesDEchauffement));
            Ajouter(table, TypeWarmupStarted, new[] { "origin", "replay" }, Enums("origin", OriginesDEchauffement));
            Ajouter(table, TypeWarmupStep, new[] { "step_id", "step", "elapsed_seconds" }, Enums("step_id", EtapesDEchauffement));
            Ajouter(table, TypeWarmupCompleted, new[] { "duration_seconds", "won", "steps_reached" }, null);
            Ajouter(table, TypeWarmupSkipped, new[] { "origin" }, Enums("origin", OriginesDEchauffement));
            Ajouter(table, TypeWarmupAbandoned, new[] { "step_id", "step", "duration_seconds" }, Enums("step_id", EtapesDEchauffement));
            return table;
        }

        /// <summary>
        /// The indexer assignment means that registering a name twice replaces the earlier entry
        /// instead of throwing.
        /// </summary>
        private static void Ajouter(
            Dictionary<string, UI2TypeDeTelemetrie> table,
            string nom,
            string[] obligatoires,
            Dictionary<string, string[]> enumerations)
        {
            table[nom] = new UI2TypeDeTelemetrie(nom, obligatoires, enumerations);
        }

        /// <summary>
        /// The arguments alternate between a property name and its allowed array. The i + 1 &lt;
        /// Length test drops a trailing unpaired item, and a wrong type at either position throws
        /// InvalidCastException. For example, Enums("mode", Modes, "reason", RaisonsDeSortieDeFile)
        /// yields two entries, and a repeated key keeps the last array.
        /// </summary>
        private static Dictionary<string, string[]> Enums(params object[] paires)
        {
            var table = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
            for (int i = 0; i + 1 < paires.Length; i += 2)
            {
                table[(string)paires[i]] = (string[])paires[i + 1];
            }

            return table;
        }

        // Une chaîne d'un ensemble fermé hors borne se remplace par `other` plutôt
        // que d'exploser l'union côté collecteur.
        public static string NormaliserEnum(string valeur, string[] fermee)
        {
            string v = (valeur ?? string.Empty).Trim();
            if (fermee == null || fermee.Length == 0)
            {
                return v;
            }

            for (int i = 0; i < fermee.Length; i++)
            {
                if (string.Equals(fermee[i], v, System.StringComparison.Ordinal))
                {
                    return v;
                }
            }

            return Autre;
        }

        // Ne laisse pas un nom d'utilisateur voyager dans un chemin de profil.
        public static string SansCheminDeProfil(string valeur)
        {
            string v = valeur ?? string.Empty;
            if (v.Length == 0)
            {
                return v;
            }

            v = System.Text.RegularExpressions.Regex.Replace(
                v,
                @"([A-Za-z]:)?[\\/](Users|home|Utilisateurs)[\\/][^\\/\r\n""']+",
                "<profil>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return v;
        }

        /// <summary>
        /// The value is trimmed first, so surrounding spaces never use up the budget. Null comes
        /// back as the empty string, which lets Texte decide to omit the property.
        /// </summary>
        public static string Borner(string valeur, int maximum = LongueurMaximaleDeChaine)
        {
            string v = (valeur ?? string.Empty).Trim();
            return v.Length > maximum ? v.Substring(0, maximum) : v;
        }

        private static string NouvelIdentifiant()
        {
            // The "D" format gives 36 characters, namely 32 hex digits and 4 hyphens, well under
            // the 128-character string cap.
            return System.Guid.NewGuid().ToString("D");
        }
    }
}
