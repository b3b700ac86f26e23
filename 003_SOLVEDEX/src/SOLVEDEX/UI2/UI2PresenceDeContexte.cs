using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le roster social du salon : tant qu'on est dans une room, on déclare sa
    /// présence sur le contexte pour que pastilles et actions sociales ne tournent
    /// pas sur du vide.
    ///
    /// L'API a un TTL par membre ; l'app le renouvelle à mi-hauteur. La sortie est
    /// explicite au backend (POST /contexts/presence/leave) : le retour au menu ne
    /// dépend plus de l'expiration silencieuse.
    ///
    /// Ce fichier ne déclare JAMAIS l'état du perso sur /me/presence (c'est la
    /// présence générale).
    /// </summary>
    public static class UI2PresenceDeContexte
    {
        public const string Tag = "UI2_PRESENCE_CONTEXTE";
        public const string Route = "/contexts/presence";
        public const string RouteDeSortie = "/contexts/presence/leave";

        /// <summary>TTL de repli tant que le backend n'a pas parlé.</summary>
        public const float TtlDeRepli = 60f;

        /// <summary>
        /// Renouvellement à mi-hauteur du TTL serveur : l'app tient le roster sans
        /// jamais le laisser expirer entre deux battements.
        /// </summary>
        public const float FractionDeRenouvellement = 0.5f;

        public const float RenouvellementMini = 5f;

        static bool vivante;
        static double dernierBattement;

        /// <summary>La raison d'un backend injoignable.</summary>
        public const string RaisonTransport = "backend_unreachable";

        static bool refusDefinitif;
        static double prochaineTentative;

        static string derniereTentative = string.Empty;
        static int generationTentative = -1;

        static int echecsConsecutifs;
        static string raisonDuDernierEchec = string.Empty;
        static bool personnageRefuse;
        static double retryAfterJusqua;

        static string code = string.Empty;
        static string personnage = string.Empty;

        public const float RepliMaxi = 20f;

        /// <summary>
        /// L'attente avant de retenter, par nombre d'échecs CONSÉCUTIFS : 5, 10, 20 s
        /// puis cappé à RepliMaxi. Le retry_after du serveur relève le plancher, il ne
        /// le remplace pas.
        /// </summary>
        public static double RepliApres(int echecs)
        {
            if (echecs <= 0)
            {
                return RenouvellementMini;
            }
            // 1, 2, 3 failures give 5, 10, 20 s; the exponent is capped at 8 so Pow stays small,
            // and every result is then clamped to 20 s.
            double attente = RenouvellementMini * System.Math.Pow(2d, System.Math.Min(echecs - 1, 8));
            return System.Math.Min(RepliMaxi, attente);
        }

        /// <summary>
        /// Ces refus ne changeront pas sans une mise à jour de l'app : on arrête et on
        /// le dit, au lieu d'appeler le serveur toutes les cinq secondes.
        /// </summary>
        public static bool RefusDefinitif(string raison)
        {
            return string.Equals(raison, "protocol_version_incompatible", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raison, "context_roster_disabled", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Le serveur ne sait pas corréler ce personnage : le premier essai suivant
        /// part après un court délai, puis le recul habituel reprend.
        /// </summary>
        public static bool RefusDuPersonnage(string raison)
        {
            return string.Equals(raison, "character_not_found", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raison, "character_not_presentable", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool PeutPoser(string codeDuSalon, double maintenant)
        {
            // A new session or another lobby code wipes every failure marker, including a final
            // refusal, so a stop never carries over to a new room.
            if (generationTentative != UI2Stubs.GenerationDeSession
                || !string.Equals(derniereTentative, codeDuSalon, System.StringComparison.OrdinalIgnoreCase))
            {
                generationTentative = UI2Stubs.GenerationDeSession;
                derniereTentative = codeDuSalon;
                refusDefinitif = false;
                prochaineTentative = 0d;
                echecsConsecutifs = 0;
                raisonDuDernierEchec = string.Empty;
                personnageRefuse = false;
                retryAfterJusqua = 0d;
            }
            // An empty code returns false only after the reset above, so it still clears the
            // previous lobby's state.
            return !string.IsNullOrEmpty(codeDuSalon) && !refusDefinitif && maintenant >= prochaineTentative;
        }

        /// <summary>
        /// Verdict HTTP post-await : seul le vol encore possedé touche l'état partagé.
        /// </summary>
        public static void NoterLeVerdict(string codeDuSalon, UI2VerdictSocial verdict, double maintenant)
        {
            // A verdict for a lobby that is no longer the latest attempt is dropped so it cannot
            // overwrite the current one.
            if (!string.Equals(derniereTentative, codeDuSalon, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            retryAfterJusqua = verdict.RetryAfter > 0d ? maintenant + verdict.RetryAfter : 0d;
            if (verdict.Reussi)
            {
                echecsConsecutifs = 0;
                raisonDuDernierEchec = string.Empty;
                refusDefinitif = false;
                // After success the next attempt waits at least 5 s, or longer if the server sent
                // Retry-After.
                prochaineTentative = maintenant + System.Math.Max(RenouvellementMini, (float)verdict.RetryAfter);
                return;
            }

            echecsConsecutifs++;
            raisonDuDernierEchec = verdict.Raison ?? string.Empty;
            bool perso = RefusDuPersonnage(raisonDuDernierEchec);
            if (perso)
            {
                personnageRefuse = true;
            }
            // A final refusal also ends the declared presence at once and clears the chat room
            // through NoterLaSortie.
            refusDefinitif = !verdict.Retentable;
            if (refusDefinitif)
            {
                NoterLaSortie();
            }
            double recul = RepliApres(echecsConsecutifs);
            // Première erreur perso : souvent transitoire. Court retry (5 s) sur
            // CETTE classe seulement, puis backoff exponentiel classique.
            double attente = perso && echecsConsecutifs == 1 ? 5d : System.Math.Max((double)verdict.RetryAfter, recul);
            prochaineTentative = maintenant + attente;

            Debug.LogWarning("[BBBUI2] UI2_PRESENCE_CONTEXTE resultat=REFUS raison=" + verdict.Raison +
                             " retentable=" + verdict.Retentable +
                             " echecs=" + echecsConsecutifs +
                             " prochain_essai=" + (refusDefinitif ? "aucun" : attente.ToString("0.#") + "s"));
        }

        /// <summary>Vrai dès le premier refus serveur : l'histoire visible le signale.</summary>
        public static bool EnEchec { get { return echecsConsecutifs > 0; } }
        public static bool Arrete { get { return refusDefinitif; } }
        public static string RaisonDuDernierEchec { get { return raisonDuDernierEchec; } }

        /// <summary>
        /// Le serveur a refusé le personnage pour ce salon. Reste vrai jusqu'au
        /// prochain changement de salon ou de session.
        /// </summary>
        public static bool PersonnageRefuse { get { return personnageRefuse; } }

        /// <summary>
        /// Un essai frais demandé par l'utilisateur, au rythme serveur uniquement
        /// (retry-after, jamais le plancher RenouvellementMini). Le refus personnage
        /// reste visible : le succès seul ne le lève pas ici.
        /// </summary>
        public static void ForcerUnEssai()
        {
            refusDefinitif = false;
            // Reopens exactly when the server allows: 0 if it gave no Retry-After, so the attempt
            // can go out right away.
            prochaineTentative = retryAfterJusqua;
            dernierBattement = double.NegativeInfinity;
        }

        public static string CodeDuSalon { get { return code; } }
        public static string Personnage { get { return personnage; } }

        static float ttl = TtlDeRepli;

        public static bool Vivante { get { return vivante; } }
        public static float Ttl { get { return ttl; } }

        public static float PeriodeDeRenouvellement
        {
            // With the 60 s fallback TTL renewal happens every 30 s; a TTL of 6 s would give 3 s,
            // raised to 5 s.
            get { return Mathf.Max(RenouvellementMini, ttl * FractionDeRenouvellement); }
        }

        public static bool DoitRenouveler(double maintenant)
        {
            return vivante && maintenant - dernierBattement >= PeriodeDeRenouvellement;
        }

        public static void NoterLEntree(string codeDuSalon, string characterId, float ttlServi, double maintenant)
        {
            code = (codeDuSalon ?? string.Empty).Trim();
            personnage = (characterId ?? string.Empty).Trim();
            if (ttlServi > 0f)
            {
                ttl = ttlServi;
            }
            // A blank code leaves the presence not alive, so DoitRenouveler stays false and no
            // renewal goes out.
            vivante = code.Length > 0;
            dernierBattement = maintenant;
            Debug.Log("[BBBUI2] UI2_PRESENCE_CONTEXTE etat=" + (vivante ? "posee" : "refusee") +
                      " ttl=" + ttl.ToString("0.#") + "s renouvellement=" + PeriodeDeRenouvellement.ToString("0.#") + "s");
        }

        /// <summary>
        /// Un renouvellement qui sert le roster principal POSE aussi l'identité de
        /// battement quand le personnage est fourni.
        /// </summary>
        public static void NoterLeRenouvellement(float ttlServi, double maintenant, string characterId = null)
        {
            if (ttlServi > 0f)
            {
                ttl = ttlServi;
            }
            // Null keeps the current character; an empty string clears it.
            if (characterId != null)
            {
                personnage = characterId.Trim();
            }
            dernierBattement = maintenant;
        }

        public static void NoterLaSortie()
        {
            if (vivante)
            {
                Debug.Log("[BBBUI2] UI2_PRESENCE_CONTEXTE etat=quittee code=" + (code.Length == 0 ? "(aucun)" : code));
            }
            code = string.Empty;
            personnage = string.Empty;
            vivante = false;
            dernierBattement = 0d;
            ttl = TtlDeRepli;
            // Le salon central purgé ici : une room inconnue après ce battement.
            UI2ChatSalon.OublierLaRoom();
        }

        public static void ResetForTests()
        {
            derniereTentative = string.Empty;
            refusDefinitif = false;
            prochaineTentative = 0d;
            generationTentative = -1;
            echecsConsecutifs = 0;
            raisonDuDernierEchec = string.Empty;
            personnageRefuse = false;
            retryAfterJusqua = 0d;
            code = string.Empty;
            personnage = string.Empty;
            vivante = false;
            dernierBattement = 0d;
            ttl = TtlDeRepli;
        }
    }
}
