/*
 * Turns the served mailbox and the friend and capability state into what the social panels show
 * and allow. Deliveries and notices are rebuilt from UI2Stubs.CourrierServi on every read, and
 * titles and bodies are resolved in the current language. Each Juger method returns a reason code,
 * and an empty string means the action may go ahead. A claim is judged first. It is then granted
 * locally and recorded in the in-memory livrees set, or it is handed to the backend client when
 * the server account is authoritative. The livrees set, the one-shot forcage flag and the forced
 * tabs are shared static state, and ResetForTests clears them together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le social du joueur : amis, actualite, livraisons et chat.
    /// </summary>
    public static class UI2Social
    {
        // ----- Capacites produit ---------------------------------------------

        public const string CapabiliteAmis = "social_friends";
        /// <summary>
        /// Capability names passed to VerdictDeCapacite; the friends one also feeds
        /// SignatureDesDemandes.
        /// </summary>
        public const string CapabiliteChat = "social_chat";
        public const string CapabiliteCourrier = "social_mailbox";

        /// <summary>Le social est ferme.</summary>
        public const string RaisonSocialFerme = "social_disabled";

        /// <summary>Le code saisi ne designe aucun joueur.</summary>
        public const string RaisonCodeInconnu = "friend_code_unknown";

        /// <summary>Le texte est vide ou trop long.</summary>
        public const string RaisonMessageTropLong = "message_too_long";

        /// <summary>Le serveur refuse un envoi trop rapproche.</summary>
        public const string RaisonTropVite = "rate_limited";

        /// <summary>Le destinataire ne peut pas etre joint.</summary>
        public const string RaisonDestinataireIndisponible = "recipient_unavailable";

        /// <summary>Longueur maxi d'un message.</summary>
        public const int LongueurMaxiDUnMessage = 280;

        /// <summary>Longueur du code d'ami affiche.</summary>
        public const int LongueurDuCode = 6;

        /// <summary>Le compte de demonstration.</summary>
        public const string CompteDeDemonstration = "solvedex_00000000000000000000000000000001";

        /// <summary>
        /// Same tag as the log line written after a successful local grant in ReclamerLaLivraison.
        /// </summary>
        public const string LivraisonTag = "UI2_COURRIER_LIVRE";

        /// <summary>
        /// Same tag as the warning logged when a local grant fails in ReclamerLaLivraison.
        /// </summary>
        public const string LivraisonRefuseeTag = "UI2_COURRIER_LIVRAISON_REFUSEE";

        /// <summary>Un octroi local refuse parce que le compte serveur fait foi.</summary>
        public const string RaisonOctroiLocalSurCompteServeur = "mailbox_claim_server_only";

        /// <summary>
        /// Same tag as the warnings logged for a server claim refusal or a claim with no backend
        /// client.
        /// </summary>
        public const string ReclamationServeurTag = "UI2_COURRIER_RECLAMATION";

        public const string SuiteServeurTag = "UI2_COURRIER_PAGE_SUIVANTE";

        // ----- Livraisons de courrier ----------------------------------------

        /// <summary>Aucun client de courrier disponible pour la reclamation.</summary>
        public const string RaisonCourrierHorsLigne = "mailbox_claim_offline";

        /// <summary>Le serveur ne connait plus cette lettre (HTTP 404).</summary>
        public const string RaisonCourrierIntrouvable = "mailbox_item_not_found";

        /// <summary>Le serveur connait la lettre mais ne sert pas de recompense a en tirer.</summary>
        public const string RaisonCourrierNonReclamable = "mailbox_item_not_claimable";

        /// <summary>Session expiree ou absente cote client.</summary>
        public const string RaisonCourrierSession = "mailbox_claim_session";

        /// <summary>Reponse du serveur que ce client ne sait pas rendre.</summary>
        public const string RaisonRefusCourrierInconnu = "mailbox_claim_refus_inconnu";

        /// <summary>Deux reclamations de la meme lettre se courent.</summary>
        public const string RaisonCourrierEnCours = "mailbox_claim_en_cours";

        /// <summary>
        /// Returned when the row cannot render the result, and for value kinds the local grant does
        /// not handle.
        /// </summary>
        public const string RaisonNatureNonServie = "reward_kind_unsupported";

        /// <summary>Variable d'environnement qui force l'onglet du social a l'ouverture du salon.</summary>
        public const string EnvironmentVariable = "SOLVEDEX_UI2_SOCIAL";

        /// <summary>
        /// Same tag that ArmerLeForcage writes in its log lines.
        /// </summary>
        public const string ForceTag = "UI2_SOCIAL_FORCAGE";

        /// <summary>
        /// Set on the first call to ArmerLeForcage so the environment is read only once;
        /// ResetForTests clears it.
        /// </summary>
        private static bool forcageArme;

        /// <summary>Compte du joueur : le vrai identifiant de session quand il est connecte,
        /// le compte de demonstration hors session.</summary>
        public static string CompteDuJoueur
        {
            get
            {
                // With no snapshot or an empty account id, the demonstration account is used, so
                // callers always get a non-empty id.
                var snapshot = UI2Stubs.BackendSnapshot;
                string compte = snapshot != null ? snapshot.AccountId : null;
                return string.IsNullOrEmpty(compte) ? CompteDeDemonstration : compte;
            }
        }

        // ----- Amis -----------------------------------------------------------

        /// <summary>Les amis du joueur. Vide.</summary>
        public static IList<Ami> Amis
        {
            // Each read returns a new empty list, so changes a caller makes to it are not kept.
            get { return new List<Ami>(); }
        }

        /// <summary>L'ami avec qui la discussion est ouverte : le premier de la liste, sinon aucun.</summary>
        public static Ami? Interlocuteur
        {
            get
            {
                // Amis is read once so the count check and the index use the same list.
                IList<Ami> amis = Amis;
                if (amis.Count <= 0)
                {
                    // With no friends this returns null instead of throwing on index 0.
                    return null;
                }
                return amis[0];
            }
        }

        // ----- Chat -----------------------------------------------------------

        /// <summary>Le fil d'une discussion, chronologique. Vide.</summary>
        public static IList<Message> Conversation
        {
            // A new empty list on each read; nothing added by a caller persists.
            get { return new List<Message>(); }
        }

        // ----- Courrier -------------------------------------------------------

        /// <summary>Les livraisons non reclamees du courrier servi.</summary>
        public static IList<Livraison> Livraisons
        {
            // Not cached: each read rebuilds the list from the served mailbox in the current
            // language.
            get { return LivraisonsServies(); }
        }

        /// <summary>Le titre d'une lettre : le texte servi dans la langue quand il existe,
        /// sinon la cle du titre et son repli.</summary>
        public static void TitreDuCourrier(UI2BackendMailboxItem item, string langue, out string terme, out string repli)
        {
            // The title comes back null when no served text fits the language, and only then are
            // the key and its fallback used.
            string servi = UI2TextesServis.Resoudre(item.Titles, null, null, langue);
            if (servi != null)
            {
                // When served text exists, the key is left empty and the served text goes into the
                // fallback slot.
                terme = string.Empty;
                repli = servi;
                return;
            }
            terme = item.TitleKey;
            repli = item.TitleFallback;
        }

        /// <summary>
        /// Served titles win; otherwise the title key is resolved in the language, with the stored
        /// fallback.
        /// </summary>
        public static string TitreAffiche(Actualite actualite, string langue)
        {
            return UI2TextesServis.Resoudre(actualite.titresServis, null, null, langue)
                ?? UI2Strings.Resolve(actualite.termeTitre, langue, actualite.repliTitre);
        }

        public static bool CorpsATerme(string cle)
        {
            // A body key is localized only if it is non-empty, does not end in "_note" (ordinal),
            // and appears in CorpsDeSystemeTraduits.
            return !string.IsNullOrEmpty(cle)
                && !cle.EndsWith("_note", StringComparison.Ordinal)
                && System.Array.IndexOf(CorpsDeSystemeTraduits, cle) >= 0;
        }

        public static string CorpsAffiche(Actualite actualite, string langue)
        {
            // The served body is resolved first, with the body fallback passed in place of null,
            // so serveur carries the best server-side text.
            string serveur = UI2TextesServis.Resoudre(actualite.corpsServis, null,
                actualite.repliCorps ?? string.Empty, langue);
            // For a translated system key the local translation wins, and the served text becomes
            // its fallback; any other key shows the served text directly.
            return CorpsATerme(actualite.termeCorps)
                ? UI2Strings.Resolve(actualite.termeCorps, langue, serveur)
                : serveur;
        }

        private static IList<Livraison> LivraisonsServies()
        {
            List<Livraison> livraisons = new List<Livraison>();
            string langue = UI2Strings.CurrentLanguageCode();
            // Reads the same served list as ActualitesServies and AvisNonLusServis, each filtering
            // on Kind.
            IList<UI2BackendMailboxItem> courrier = UI2Stubs.CourrierServi;
            for (int i = 0; i < courrier.Count; i++)
            {
                var item = courrier[i];
                // Skips null entries, anything whose Kind is not exactly "delivery"
                // (case-sensitive), and items the server already marks Claimed.
                if (item == null || !string.Equals(item.Kind, "delivery", StringComparison.Ordinal) || item.Claimed)
                {
                    continue;
                }

                string terme, repli;
                // Fills terme and repli following the rule in TitreDuCourrier.
                TitreDuCourrier(item, langue, out terme, out repli);
                livraisons.Add(new Livraison
                {
                    itemId = item.Id,
                    termeTitre = terme,
                    repliTitre = repli,
                    expediteur = string.Empty,
                    nature = NatureDeLaRecompense(item),
                    quantite = item.RewardAmount,
                    reference = item.RewardReference ?? string.Empty,
                    support = NatureDeLaRecompense(item) == UI2Progression.NatureDeValeur.Cosmetique
                        ? UI2Progression.Support.Cosmetique3D
                        : UI2Progression.Support.Ornement,
                });
            }
            return livraisons;
        }

        private static UI2Progression.NatureDeValeur NatureDeLaRecompense(UI2BackendMailboxItem item)
        {
            // Checked before the kind, so a zero or negative amount yields Aucune without a
            // warning, whatever the kind string.
            if (item.RewardAmount <= 0)
            {
                return UI2Progression.NatureDeValeur.Aucune;
            }
            // Kinds compare case-insensitively: "Premium" maps to violet crystals and "SOFT" to
            // gold.
            if (string.Equals(item.RewardKind, "premium", StringComparison.OrdinalIgnoreCase))
            {
                return UI2Progression.NatureDeValeur.CristalViolet;
            }
            if (string.Equals(item.RewardKind, "soft", StringComparison.OrdinalIgnoreCase))
            {
                return UI2Progression.NatureDeValeur.Or;
            }
            // Any other kind, including empty, is logged and the delivery is still listed, with no
            // value kind.
            Debug.LogWarning("[BBBUI2] UI2_COURRIER_DEVISE_INCONNUE item=" + item.Id +
                " devise=" + (string.IsNullOrEmpty(item.RewardKind) ? "(vide)" : item.RewardKind) +
                " consequence=affiche-sans-nature");
            return UI2Progression.NatureDeValeur.Aucune;
        }

        /// <summary>Les notices du courrier servi.</summary>
        public static IList<Actualite> Actualites
        {
            // Rebuilt from the served mailbox on each read, like Livraisons.
            get { return ActualitesServies(); }
        }

        private static IList<Actualite> ActualitesServies()
        {
            List<Actualite> actualites = new List<Actualite>();
            string langue = UI2Strings.CurrentLanguageCode();
            IList<UI2BackendMailboxItem> courrier = UI2Stubs.CourrierServi;
            for (int i = 0; i < courrier.Count; i++)
            {
                var item = courrier[i];
                // Notices are not filtered on Claimed, unlike deliveries; only null entries and
                // kinds other than "notice" are skipped.
                if (item == null || !string.Equals(item.Kind, "notice", StringComparison.Ordinal))
                {
                    continue;
                }

                string terme, repli;
                TitreDuCourrier(item, langue, out terme, out repli);
                actualites.Add(new Actualite
                {
                    itemId = item.Id,
                    termeTitre = terme,
                    repliTitre = repli,
                    termeCorps = item.BodyKey,
                    repliCorps = item.BodyFallback,
                    titresServis = item.Titles,
                    corpsServis = item.Bodies,
                    illustration = string.Empty,
                    creationId = CreationDeLaNotice(item),
                });
            }
            return actualites;
        }

        /// <summary>L'identifiant de creation d'une notice de creation ou de retrait de contenu,
        /// vide si la notice n'en porte pas de valide.</summary>
        public static string CreationDeLaNotice(UI2BackendMailboxItem item)
        {
            // A null item or a missing title key gives an empty id rather than an exception.
            if (item == null || string.IsNullOrEmpty(item.TitleKey))
            {
                return string.Empty;
            }
            // The "contenu_retire" prefix also matches longer keys such as the token-returned
            // variant. Example: "ui2_courrier_titre_compensation" fails both prefixes and returns
            // empty.
            bool titreDeCreation = item.TitleKey.StartsWith("ui2_courrier_titre_creation_", StringComparison.Ordinal)
                || item.TitleKey.StartsWith("ui2_courrier_titre_contenu_retire", StringComparison.Ordinal);
            // Even with a matching title, the Reference must pass UI2CreationContrat's check, or
            // the result is empty.
            if (!titreDeCreation || !UI2CreationContrat.IdentifiantDeCreationValide(item.Reference))
            {
                return string.Empty;
            }
            return item.Reference;
        }

        // ----- Jugements ------------------------------------------------------

        /// <summary>Pourquoi un ami ne peut pas etre invite - vide s'il le peut.</summary>
        public static string JugerLInvitation(Ami ami)
        {
            // The checks run in order and the first failure wins: a missing account id, then
            // unknown or offline presence, then having no lobby, then the capability.
            if (string.IsNullOrEmpty(ami.accountId))
            {
                return RaisonDestinataireIndisponible;
            }
            if (!ami.presenceConnue || !ami.enLigne)
            {
                return RaisonDestinataireIndisponible;
            }
            // Inviting needs a lobby code of our own; JugerLaJonction requires the opposite.
            if (string.IsNullOrEmpty(UI2Stubs.CodeDeLobbyRuntime))
            {
                return "invitation_no_lobby";
            }
            // The invitation capability is named inline here, not through one of the constants
            // above.
            return VerdictDeCapacite("social_invitations");
        }

        /// <summary>Vrai quand un ecran de salon est ouvert.</summary>
        public static bool EstDansUnSalon
        {
            get
            {
                // Walks the open screens by rank from 0 and stops at the first lobby screen.
                for (int i = 0; i < UI2Menus.OpenCount; i++)
                {
                    if (UI2Menus.EcranOuvertAuRang(i) is UI2LobbyScreen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Pourquoi la partie d'un ami ne peut pas etre rejointe - vide si elle le peut.</summary>
        public static string JugerLaJonction(Ami ami)
        {
            // The presence must have been served and must be joinable according to UI2Presence;
            // otherwise the friend counts as unreachable.
            if (!ami.presenceServie || !UI2Presence.Rejoignable(ami.presence))
            {
                return RaisonDestinataireIndisponible;
            }
            // Joining is refused while this client already holds a lobby code.
            if (!string.IsNullOrEmpty(UI2Stubs.CodeDeLobbyRuntime))
            {
                return "already_in_lobby";
            }
            return VerdictDeCapacite(CapabiliteAmis);
        }

        /// <summary>Pourquoi un message ne peut pas etre envoye - vide s'il le peut.</summary>
        public static string JugerLEnvoi(string corps)
        {
            // The text is trimmed before measuring, so whitespace-only input counts as empty.
            string texte = (corps ?? string.Empty).Trim();
            if (texte.Length == 0)
            {
                // Empty text shares the too-long reason; both cases mean the text cannot be sent.
                return RaisonMessageTropLong;
            }
            // The limit is 280 characters after trimming. Example: "  hi  " trims to 2 characters
            // and passes; a 281-character text is refused.
            if (texte.Length > LongueurMaxiDUnMessage)
            {
                return RaisonMessageTropLong;
            }
            // Direct messages check the "dm" capability, not CapabiliteChat.
            return VerdictDeCapacite("dm");
        }

        public static string JugerLesAmis()
        {
            // Empty when the friends capability is available; otherwise the reason code from
            // UI2Capabilities.
            return VerdictDeCapacite(CapabiliteAmis);
        }

        /// <summary>Pourquoi un ajout par pseudo est refuse d'avance - vide s'il peut etre tente.</summary>
        public static string JugerLAjoutParPseudo(string handle)
        {
            // The handle is trimmed, with null treated as empty, before its form is checked, so
            // nothing malformed reaches the server.
            if (!UI2Handle.FormeValide((handle ?? string.Empty).Trim()))
            {
                return "handle_invalide";
            }
            return VerdictDeCapacite(CapabiliteAmis);
        }

        /// <summary>La raison d'un ajout par pseudo refuse par le serveur.</summary>
        public static string RaisonDuRefusDAjoutParPseudo(long statut, string reasonCode, string detail)
        {
            // The server's reason code wins when present; the HTTP status is consulted only when
            // the code is blank.
            string code = (reasonCode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                // A 503 returns its own code directly and skips the UI2Amis mapping.
                if (statut == 503L)
                {
                    return "social_friends_disabled";
                }
                if (statut == 404L)
                {
                    // 404 and 429 become codes that UI2Amis maps. Example: a blank code with
                    // status 429 becomes "friend_request_rate_limited" and is then mapped.
                    code = "account_not_found";
                }
                else if (statut == 429L)
                {
                    code = "friend_request_rate_limited";
                }
                else
                {
                    // Any other blank-code status, such as 500, returns the generic unknown reason
                    // without mapping.
                    return "capability_unknown";
                }
            }
            return UI2Amis.RaisonDuRefusParHandle(code);
        }

        private static string VerdictDeCapacite(string capacite)
        {
            // An empty result means available; every Juger method relies on this convention.
            if (!UI2Capabilities.IsAvailable(capacite))
            {
                return UI2Capabilities.ResolveReasonCode(capacite);
            }
            return string.Empty;
        }

        // ----- Reclamation ----------------------------------------------------

        /// <summary>Le vrai code d'un refus du backend.</summary>
        /// <remarks>
        /// Seuls le code <see cref="RaisonCourrierIntrouvable"/>, le code
        /// <see cref="RaisonCourrierNonReclamable"/> et un HTTP 404 sont reconnus.
        /// Tout le reste est inconnu et journalise.
        /// </remarks>
        public static string RaisonDuRefusDeReclamation(long statut, string reasonCode, string detail)
        {
            // Trimmed and lowercased before matching, so " Mailbox_Item_Not_Found " is recognized;
            // the returned value is always the constant, never the raw text.
            string code = (reasonCode ?? string.Empty).Trim();
            switch (code.ToLowerInvariant())
            {
                case RaisonCourrierIntrouvable:
                    return RaisonCourrierIntrouvable;
                case RaisonCourrierNonReclamable:
                    return RaisonCourrierNonReclamable;
            }

            // An unrecognized code with status 404 is still read as not found.
            if (statut == 404L)
            {
                return RaisonCourrierIntrouvable;
            }
            // The logged code is trimmed but keeps its original case, so it matches what the
            // server sent.
            Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION statut=" + statut +
                " reason_code=" + (code.Length > 0 ? code : "(aucun)") +
                " detail=" + (string.IsNullOrEmpty(detail) ? "(aucun)" : detail.Trim()) +
                " consequence=refus-non-compris");
            return RaisonRefusCourrierInconnu;
        }

        /// <summary>Demande la reclamation d'une livraison.</summary>
        /// <param name="livraison">La livraison du panneau.</param>
        /// <param name="laLigneSaitRendre">Vrai quand la ligne sait rendre le resultat.</param>
        /// <param name="fini">Recoit le verdict.</param>
        /// <remarks>
        /// Hors compte serveur, la livraison est octroyee localement et le verdict rendu
        /// de suite. Sous un compte serveur, la reclamation passe par le client backend.
        /// </remarks>
        public static void DemanderLaReclamation(Livraison livraison, bool laLigneSaitRendre, Action<VerdictDeReclamation> fini)
        {
            // The same pre-checks run on both paths, so an unrenderable or already-delivered item
            // never reaches the server.
            string raison = JugerLaLivraison(livraison, laLigneSaitRendre);
            if (!string.IsNullOrEmpty(raison))
            {
                // Local refusals are marked non-retryable.
                Rendre(fini, VerdictDeReclamation.Refus(raison, false));
                return;
            }

            // When the account is not authoritative, the claim is granted on this side and fini
            // runs before this method returns.
            if (!UI2Stubs.LeCompteFaitFoi)
            {
                bool octroye = ReclamerLaLivraison(livraison, out string raison2);
                Rendre(fini, octroye
                    ? VerdictDeReclamation.Succes(credite: true, rejoue: false)
                    : VerdictDeReclamation.Refus(string.IsNullOrEmpty(raison2)
                        ? "capability_unknown" : raison2, false));
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                // With no current backend client, nothing is sent, and the refusal is marked
                // retryable so the row can offer another try.
                Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + livraison.itemId +
                    " raison=aucun-client consequence=aucune-reclamation");
                Rendre(fini, VerdictDeReclamation.Refus(RaisonCourrierHorsLigne, retentable: true));
                return;
            }

            // The callback goes to the client unchanged, so when and how it is called is up to the
            // client; this method returns at once.
            client.ReclamerUnCourrier(livraison.itemId, fini);
        }

        private static void Rendre(Action<VerdictDeReclamation> fini, VerdictDeReclamation verdict)
        {
            // A null callback is allowed, and the verdict is simply dropped.
            if (fini != null)
            {
                fini(verdict);
            }
        }

        /// <summary>Vrai quand ce PC a deja reclame cette livraison.</summary>
        public static bool EstLivree(Livraison livraison)
        {
            // Only the in-memory set of items claimed in this process is consulted; the server's
            // Claimed flag is handled earlier, in LivraisonsServies.
            return !string.IsNullOrEmpty(livraison.itemId) && livrees.Contains(livraison.itemId);
        }

        /// <summary>Pourquoi une livraison n'est pas reclamable ici - vide si elle l'est.</summary>
        public static string JugerLaLivraison(Livraison livraison)
        {
            // Assumes the row can render, so only the id and already-delivered checks apply.
            return JugerLaLivraison(livraison, true);
        }

        public static string JugerLaLivraison(Livraison livraison, bool laLigneSaitRendre)
        {
            // Checks run in order: missing id, then already delivered here, then a row unable to
            // render the result.
            if (string.IsNullOrEmpty(livraison.itemId))
            {
                return "capability_unknown";
            }
            if (EstLivree(livraison))
            {
                return "already_claimed";
            }
            if (!laLigneSaitRendre)
            {
                return RaisonNatureNonServie;
            }
            return string.Empty;
        }

        /// <summary>Reclame la livraison et la marque livree. Rend vrai quand elle a ete octroyee.</summary>
        public static bool ReclamerLaLivraison(Livraison livraison)
        {
            // Discards the reason, for callers that need only the outcome.
            return ReclamerLaLivraison(livraison, out _);
        }

        public static bool ReclamerLaLivraison(Livraison livraison, out string raison)
        {
            // Uses the overload that assumes rendering is possible; the row check belongs to
            // DemanderLaReclamation.
            raison = JugerLaLivraison(livraison);
            if (!string.IsNullOrEmpty(raison))
            {
                return false;
            }

            // Juger, puis octroyer, puis marquer : une livraison jamais octroyee
            // n'est pas marquee livree.
            raison = Octroyer(livraison);
            if (!string.IsNullOrEmpty(raison))
            {
                // An empty reference is logged as "(vide)" so the log line keeps its shape.
                Debug.LogWarning("[BBBUI2] UI2_COURRIER_LIVRAISON_REFUSEE item=" + livraison.itemId +
                    " nature=" + livraison.nature +
                    " raison=" + raison +
                    " reference=" + (string.IsNullOrEmpty(livraison.reference)
                        ? "(vide)" : livraison.reference) +
                    " consequence=rien-de-livre");
                return false;
            }

            // A later call on the same id now stops at "already_claimed", while a failed grant
            // above leaves the id free to be tried again.
            livrees.Add(livraison.itemId);
            Debug.Log("[BBBUI2] UI2_COURRIER_LIVRE item=" + livraison.itemId +
                " nature=" + livraison.nature + " quantite=" + livraison.quantite);
            return true;
        }

        private static string Octroyer(Livraison livraison)
        {
            // Success returns an empty reason; on failure the cause is worked out afterwards from
            // the current state.
            if (AppelerLOctroi(livraison))
            {
                return string.Empty;
            }

            return RaisonDuRefusDOctroi(livraison);
        }

        /// <summary>Le code d'un octroi refuse, choisi selon ce qui manque.</summary>
        private static string RaisonDuRefusDOctroi(Livraison livraison)
        {
            // Under an authoritative server account, any local grant failure is reported as
            // server-only, whatever the nature.
            if (UI2Stubs.LeCompteFaitFoi)
            {
                return RaisonOctroiLocalSurCompteServeur;
            }

            switch (livraison.nature)
            {
                case UI2Progression.NatureDeValeur.Or:
                case UI2Progression.NatureDeValeur.JetonDeCreation:
                case UI2Progression.NatureDeValeur.CristalViolet:
                    // For currencies, a positive amount that still failed gives the generic
                    // reason. A zero amount means there was nothing to grant, so the nature counts
                    // as unsupported.
                    return livraison.quantite > 0 ? "capability_unknown" : RaisonNatureNonServie;

                case UI2Progression.NatureDeValeur.XpDeSaison:
                    // Season XP first checks whether the data are populated and reports an unwired
                    // write if not.
                    if (!UI2Stubs.DonneesPeuplees)
                    {
                        return "backend_write_not_wired";
                    }
                    return livraison.quantite > 0 ? "capability_unknown" : RaisonNatureNonServie;

                case UI2Progression.NatureDeValeur.Cosmetique:
                    UI2Stubs.Cosmetique cosmetique;
                    // An unknown cosmetic reference gives "content_missing"; a known one gives
                    // "already_owned" if possessed, otherwise the generic reason.
                    if (!UI2Stubs.TryGetCosmetique(livraison.reference, out cosmetique))
                    {
                        return "content_missing";
                    }
                    return cosmetique.possede ? "already_owned" : "capability_unknown";

                case UI2Progression.NatureDeValeur.Creature:
                    // When the roster check rejects the reference, the content is treated as
                    // missing; otherwise the failure is read as already owned.
                    if (!UI2Stubs.RosterPossede(livraison.reference))
                    {
                        return "content_missing";
                    }
                    return "already_owned";

                default:
                    // Aucune and any other nature fall here, the same default that makes
                    // AppelerLOctroi return false.
                    return RaisonNatureNonServie;
            }
        }

        private static bool AppelerLOctroi(Livraison livraison)
        {
            // Each nature maps to exactly one crediting call, passing the quantity for amounts and
            // the reference for items.
            switch (livraison.nature)
            {
                case UI2Progression.NatureDeValeur.Or:
                    return UI2Stubs.CrediterDeLOr(livraison.quantite);
                case UI2Progression.NatureDeValeur.JetonDeCreation:
                    // The first argument is passed as 0, and only the second carries the delivery
                    // quantity.
                    return UI2Stubs.CrediterDesJetonsDeCreation(0, livraison.quantite);
                case UI2Progression.NatureDeValeur.XpDeSaison:
                    return UI2Progression.CrediterDeLXpDeSaison(livraison.quantite);
                case UI2Progression.NatureDeValeur.Cosmetique:
                    return UI2Stubs.AcquerirLeCosmetique(livraison.reference);
                case UI2Progression.NatureDeValeur.Creature:
                    return UI2Stubs.OctroyerLaCreature(livraison.reference);
                case UI2Progression.NatureDeValeur.CristalViolet:
                    return UI2Stubs.CrediterDesCristauxViolets(livraison.quantite);
                default:
                    // Aucune, the result for unknown or zero rewards, is never granted.
                    return false;
            }
        }

        // ----- Compteurs ------------------------------------------------------

        /// <summary>Le nombre de demandes d'ami encore en attente.</summary>
        public static int DemandesEnAttente
        {
            // Counts the incoming list held by UI2Amis at the moment of reading.
            get { return UI2Amis.Entrantes.Count; }
        }

        /// <summary>Le nombre de recompenses de courrier encore a prendre.</summary>
        /// <remarks>
        /// Le compte servi par le serveur d'abord, le comptage local en repli.
        /// </remarks>
        public static int LivraisonsEnAttente
        {
            get
            {
                // A served count of 0 or more is trusted as it stands; a negative value means none
                // was served.
                int servi = UI2Stubs.CourrierNonReclameServi;
                if (servi >= 0)
                {
                    return servi;
                }

                // In the local fallback, Livraisons has already dropped server-claimed items, and
                // this loop also drops those claimed in this process.
                IList<Livraison> livraisons = Livraisons;
                int compte = 0;
                for (int i = 0; i < livraisons.Count; i++)
                {
                    if (!EstLivree(livraisons[i]))
                    {
                        compte++;
                    }
                }
                return compte;
            }
        }

        /// <summary>Le nombre de lettres a consulter : le plus grand des non lus et des non reclames.</summary>
        public static int CourrierAConsulter
        {
            get
            {
                int nonLus = UI2Stubs.CourrierNonLuServi;
                int nonReclames = UI2Stubs.CourrierNonReclameServi;
                // Both counts must be served to use them. Example: 3 unread and 5 unclaimed gives
                // 5.
                if (nonLus >= 0 && nonReclames >= 0)
                {
                    return Math.Max(nonLus, nonReclames);
                }
                // If only the unclaimed count is served, LivraisonsEnAttente still returns it, so
                // the fallback mixes a local unread count with a served unclaimed one.
                return Math.Max(AvisNonLusServis().Count, LivraisonsEnAttente);
            }
        }

        /// <summary>Les identifiants des notices du courrier dont la lecture est connue et qui ne sont pas lues.</summary>
        public static List<string> AvisNonLusServis()
        {
            List<string> ids = new List<string>();
            IList<UI2BackendMailboxItem> courrier = UI2Stubs.CourrierServi;
            for (int i = 0; i < courrier.Count; i++)
            {
                var item = courrier[i];
                if (item == null || !string.Equals(item.Kind, "notice", StringComparison.Ordinal))
                {
                    continue;
                }

                // A notice counts only if its read state is known, it is unread, and it has an id;
                // an unknown read state is never counted as unread.
                if (item.LectureConnue && !item.Lu && !string.IsNullOrEmpty(item.Id))
                {
                    ids.Add(item.Id);
                }
            }

            return ids;
        }

        /// <summary>Une signature de l'etat du courrier servi.</summary>
        public static string SignatureDuCourrier()
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null)
            {
                // With no snapshot, a fixed marker is returned, so an absent snapshot can be told
                // apart from any loaded state.
                return "(aucun)";
            }

            var sb = new System.Text.StringBuilder(64);
            // The flags are upper case when true. Example: loaded, summary loaded, no next page,
            // page 2, 10 total, 3 unread, 1 unclaimed gives "LSn2|10/3/1".
            sb.Append(snapshot.MailboxLoaded ? 'L' : 'l')
                .Append(snapshot.MailboxSummaryLoaded ? 'S' : 's')
                .Append(snapshot.MailboxHasNext ? 'N' : 'n')
                .Append(snapshot.MailboxPage).Append('|')
                .Append(snapshot.MailboxTotal).Append('/')
                .Append(snapshot.MailboxUnread).Append('/')
                .Append(snapshot.MailboxUnclaimed);
            // Unlike the served lists, this walks snapshot.Mailbox directly and includes every
            // kind of item.
            for (int i = 0; i < snapshot.Mailbox.Count; i++)
            {
                var item = snapshot.Mailbox[i];
                if (item == null)
                {
                    continue;
                }
                // Each item appends its id, C or c for claimed, and R, r or ? for read, unread or
                // unknown. Example: a claimed, known-unread item "a" adds "|aCr".
                sb.Append('|').Append(item.Id)
                    .Append(item.Claimed ? 'C' : 'c')
                    .Append(item.LectureConnue ? (item.Lu ? 'R' : 'r') : '?');
            }
            return sb.ToString();
        }

        /// <summary>Les demandes que le panneau montre, et l'etat qui le decide.</summary>
        public static string SignatureDesDemandes()
        {
            IList<UI2Amis.Demande> entrantes = UI2Amis.Entrantes;
            var sb = new System.Text.StringBuilder(48);
            // Capability and guest status are encoded first, so the string changes when they flip
            // even if the requests stay the same. Example: "Ci1|7:h:n" for one request.
            sb.Append(UI2Capabilities.IsAvailable(CapabiliteAmis) ? 'C' : 'c')
                .Append(UI2Auth.EstInvite ? 'I' : 'i')
                .Append(entrantes.Count);
            for (int i = 0; i < entrantes.Count; i++)
            {
                var d = entrantes[i];
                sb.Append('|').Append(d.requestId).Append(':').Append(d.handle).Append(':').Append(d.displayName);
            }
            return sb.ToString();
        }

        // ----- Forcages de test -----------------------------------------------

        /// <summary>L'onglet du social que le test force. Vide : aucun forcage.</summary>
        public static string OngletSocialForce { get; private set; }

        /// <summary>L'onglet du courrier que le test force.</summary>
        public static string OngletCourrierForce { get; private set; }

        /// <summary>Le geste "Refuser" force par le test.</summary>
        public static bool GesteDeRefusForce { get; private set; }

        /// <summary>
        /// Lit la variable d'environnement de forcage, une seule fois.
        /// </summary>
        /// <returns>Vrai quand un forcage a ete pose.</returns>
        public static bool ArmerLeForcage()
        {
            // Later calls return false at once, even if the first call found nothing to force.
            if (forcageArme)
            {
                return false;
            }
            // The flag and the cleared tabs are set before the variable is read, so an empty or
            // unknown value still uses up the single read.
            forcageArme = true;
            OngletSocialForce = string.Empty;
            OngletCourrierForce = string.Empty;

            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(valeur))
            {
                return false;
            }

            // Trimmed and lowercased first, so " Chat " selects the chat tab.
            switch (valeur.Trim().ToLowerInvariant())
            {
                case "chat":
                    OngletSocialForce = "chat";
                    Debug.Log("[BBBUI2] UI2_SOCIAL_FORCAGE etat=chat");
                    return true;
                case "livraisons":
                    // Forced courier tab names are in English ("deliveries", "news"), unlike the
                    // French values accepted from the variable.
                    OngletCourrierForce = "deliveries";
                    Debug.Log("[BBBUI2] UI2_SOCIAL_FORCAGE etat=livraisons");
                    return true;
                case "actualites":
                    OngletCourrierForce = "news";
                    Debug.Log("[BBBUI2] UI2_SOCIAL_FORCAGE etat=actualites");
                    return true;
                case "livre":
                    OngletCourrierForce = "deliveries";
                    IList<Livraison> livraisons = Livraisons;
                    for (int i = 0; i < livraisons.Count; i++)
                    {
                        // Only the first delivery that passes JugerLaLivraison is claimed, and the
                        // method returns after requesting it.
                        if (string.IsNullOrEmpty(JugerLaLivraison(livraisons[i])))
                        {
                            // Gold is read before the claim so the log can show both balances; on
                            // the local path the callback runs before DemanderLaReclamation
                            // returns.
                            int avant = UI2Stubs.Or;
                            // The delivery is copied into a local so the callback logs the item
                            // that was claimed.
                            Livraison sujet = livraisons[i];
                            DemanderLaReclamation(sujet, true, verdict => Debug.Log(
                                "[BBBUI2] UI2_SOCIAL_FORCAGE etat=livre item=" + sujet.itemId +
                                " resultat=" + verdict.reussi +
                                " credite=" + (verdict.credite ? 1 : 0) +
                                " rejoue=" + (verdict.rejoue ? 1 : 0) +
                                " raison=" + (string.IsNullOrEmpty(verdict.raison) ? "(aucune)" : verdict.raison) +
                                " orAvant=" + avant +
                                " orApres=" + UI2Stubs.Or +
                                " enAttente=" + LivraisonsEnAttente));
                            // Returns true once the claim is requested, whatever the verdict.
                            return true;
                        }
                    }
                    Debug.LogWarning("[BBBUI2] UI2_SOCIAL_FORCAGE etat=livre consequence=aucune-livraison-reclamable");
                    return false;
                case "refus":
                    // This gesture flag is cleared only by ResetForTests, not when the forcing is
                    // armed again.
                    GesteDeRefusForce = true;
                    Debug.Log("[BBBUI2] UI2_SOCIAL_FORCAGE etat=refus consequence=geste-arme");
                    return true;
                default:
                    // The raw value, before trimming, is logged along with the accepted choices.
                    Debug.LogWarning("[BBBUI2] UI2_SOCIAL_FORCAGE valeur=" + valeur +
                        " consequence=ignoree (attendu : chat | livraisons | actualites | livre | refus)");
                    return false;
            }
        }

        public static void ResetForTests()
        {
            // Clears the claimed ids and the one-shot flag, so deliveries can be claimed again and
            // the next ArmerLeForcage reads the environment afresh.
            livrees.Clear();
            forcageArme = false;
            OngletSocialForce = string.Empty;
            OngletCourrierForce = string.Empty;
            GesteDeRefusForce = false;
        }

        /// <summary>
        /// Mailbox title keys; the creation and content-removal entries carry the prefixes that
        /// CreationDeLaNotice accepts.
        /// </summary>
        public static readonly string[] TitresDuServeur =
        {
            "ui2_courrier_titre_compensation",
            "ui2_courrier_titre_reponse_feedback",
            "ui2_courrier_titre_sanction",
            "ui2_courrier_titre_sanction_levee",
            "ui2_courrier_titre_creation_avis_requis",
            "ui2_courrier_titre_creation_avis_bientot_expire",
            "ui2_courrier_titre_creation_avis_expire",
            "ui2_courrier_titre_creation_planches_pretes",
            "ui2_courrier_titre_creation_livree",
            "ui2_courrier_titre_creation_echouee",
            "ui2_courrier_titre_creation_choix_bientot_expire",
            "ui2_courrier_titre_creation_choix_expire",
            "ui2_courrier_titre_contenu_retire",
            "ui2_courrier_titre_creation_planches_bloquees",
            "ui2_courrier_titre_contenu_retire_jeton_rendu",
            "ui2_courrier_titre_creation_revue_approuvee",
            "ui2_courrier_titre_adresse_retiree",
            "ui2_courrier_titre_retrait_creature",
            "ui2_courrier_titre_retrait_accessoire",
            "ui2_courrier_titre_retrait_recompense",
        };

        /// <summary>Les cles de corps de systeme deja traduites dans les langues du menu.</summary>
        public static readonly string[] CorpsDeSystemeTraduits =
        {
            "ui2_courrier_corps_creation_avis_requis",
            "ui2_courrier_corps_creation_avis_bientot_expire",
            "ui2_courrier_corps_creation_avis_expire",
            "ui2_courrier_corps_creation_planches_pretes",
            "ui2_courrier_corps_creation_livree",
            "ui2_courrier_corps_creation_echouee",
            "ui2_courrier_corps_creation_choix_bientot_expire",
            "ui2_courrier_corps_creation_choix_expire",
            "ui2_courrier_corps_contenu_retire",
            "ui2_courrier_corps_creation_planches_bloquees",
            "ui2_courrier_corps_contenu_retire_jeton_rendu",
            "ui2_courrier_corps_creation_revue_approuvee",
            "ui2_courrier_corps_adresse_cedee",
            "ui2_courrier_corps_adresse_retiree_admin",
            "ui2_courrier_corps_sanction_levee",
        };

        /// <summary>
        /// Ordinal ids of deliveries granted in this process; it is filled only after a successful
        /// grant and emptied by ResetForTests.
        /// </summary>
        private static readonly HashSet<string> livrees = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Un message de la discussion.
        /// </summary>
        public struct Message
        {
            public string messageId;
            public string conversationId;
            public string fromAccountId;
            public string body;
            public DateTime sentAt;

            /// <summary>Vrai quand le message vient du joueur.</summary>
            public bool DeMoi
            {
                // Compared with CompteDuJoueur, so with no session, messages from the
                // demonstration account count as the player's own.
                get { return string.Equals(fromAccountId, CompteDuJoueur, StringComparison.Ordinal); }
            }
        }

        /// <summary>Le verdict d'une reclamation de livraison.</summary>
        public struct VerdictDeReclamation
        {
            /// <summary>Vrai quand la reclamation a reussi.</summary>
            public bool reussi;

            /// <summary>La raison du refus. Vide si <see cref="reussi"/>.</summary>
            public string raison;

            /// <summary>Vrai quand la recompense a ete creditee.</summary>
            public bool credite;

            /// <summary>Vrai quand la reclamation etait deja enregistree.</summary>
            public bool rejoue;

            /// <summary>
            /// Leaves retentable false, since a success needs no retry.
            /// </summary>
            public static VerdictDeReclamation Succes(bool credite, bool rejoue)
            {
                return new VerdictDeReclamation { reussi = true, raison = string.Empty, credite = credite, rejoue = rejoue };
            }

            /// <summary>
            /// Leaves credite and rejoue false, and turns a null reason into an empty string.
            /// </summary>
            public static VerdictDeReclamation Refus(string raison, bool retentable)
            {
                return new VerdictDeReclamation { reussi = false, raison = raison ?? string.Empty, retentable = retentable };
            }

            /// <summary>Vrai quand la demande peut etre relancee telle quelle.</summary>
            public bool retentable;
        }

        public struct Activite
        {
            public GenreDActivite genre;
            public string mapName;
        }

        /// <summary>Une notice du courrier.</summary>
        public struct Actualite
        {
            public string itemId;
            public string termeTitre;
            public string repliTitre;
            public string termeCorps;
            public string repliCorps;
            public UI2TexteServi titresServis;
            public UI2TexteServi corpsServis;
            public string illustration;
            public string creationId;
        }

        /// <summary>
        /// A friend entry: enLigne and presenceConnue drive invitations, while presenceServie and
        /// presence drive joining.
        /// </summary>
        public struct Ami
        {
            public string accountId;
            public string displayName;
            public string characterId;
            public bool enLigne;
            public bool presenceConnue;
            public Activite activite;
            public string handle;
            public bool presenceServie;
            public string dmRoom;
            public UI2Presence.PresenceDAmi presence;
            public bool anonymise;
        }

        /// <summary>Ce que fait un ami en ce moment.</summary>
        public enum GenreDActivite
        {
            Aucune,
            DansLesMenus,
            EnPartie,
        }

        public enum GenreDeCourrier
        {
            DemandeDAmi,
            Livraison,
            Actualite,
        }

        /// <summary>Une livraison du courrier.</summary>
        public struct Livraison
        {
            public string itemId;
            public string termeTitre;
            public string repliTitre;
            public string expediteur;
            public UI2Progression.NatureDeValeur nature;
            public int quantite;
            public string reference;
            public UI2Progression.Support support;
        }
    }
}
