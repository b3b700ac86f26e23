/*
 * Keeps one shared, static record of which named capabilities the server has declared open or
 * closed, with optional reason codes, and turns that record into UI state and refusal text.
 * SetSource replaces the whole record and marks the server as answered, MettreAJour merges partial
 * updates into it, and MarkSourceUnavailable wipes it. GetState and IsAvailable combine the record
 * with UI2EtatDuReseau.HorsLigne, so an open capability reads as unavailable while offline. The
 * ApplyTo overloads set a button or Selectable from that state and return a reason code.
 * ReasonTerm maps a reason code to a localization term, and ReasonText turns the code into text
 * through translation, label and built-in French fallbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Capacités annoncées par le serveur : ce qui est ouvert, ce qui est fermé, et
    /// pourquoi. Une entrée fermée est grisée et explique son refus en quelques mots.
    /// </summary>
    public static class UI2Capabilities
    {
        /// <summary>
        /// ReasonTerm prepends this to every reason code to build the localization term, so
        /// "maintenance" becomes "ui2_reason_maintenance". The same prefixed term is used for both
        /// the I2 translation lookup and the UI2Strings label lookup.
        /// </summary>
        public const string ReasonTermPrefix = "ui2_reason_";
        /// <summary>
        /// ResolveReasonCode returns this when the server has answered but neither the capability
        /// nor its parent carries a reason. ReasonTerm also uses it in place of a null or empty
        /// code, and ReasonText falls back to its label and then its French text as the last
        /// resort.
        /// </summary>
        public const string DefaultReasonCode = "capability_unknown";
        /// <summary>
        /// Every named reason constant from here to LastCredentialReason is also a key of the
        /// French fallback table, so ReasonText can show text for it even when no translation or
        /// label exists.
        /// </summary>
        public const string ScreenNotBuiltReason = "screen_not_built";
        public const string NoCreatureReason = "no_creature";
        public const string NoRewardReason = "no_reward";
        public const string PasDIdentifiantReason = "account_copy_id";
        public const string NotLoggedInReason = "not_logged_in";
        public const string AccountDeletionPendingReason = "account_deletion_pending";
        public const string LastCredentialReason = "last_credential";
        /// <summary>
        /// Holds the same text as the tag in ReportMissingTarget's warning, but the warning spells
        /// it out literally rather than building it from this constant, so changing one does not
        /// change the other.
        /// </summary>
        public const string MissingTargetTag = "UI2_CAPABILITY_TARGET_NULL";

        /// <summary>
        /// État d'une capacité.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// The capability is announced open and UI2EtatDuReseau.HorsLigne is false at the
            /// moment of the query.
            /// </summary>
            Available,
            /// <summary>
            /// The capability is announced closed, or announced open while HorsLigne is true;
            /// IsAvailable treats this the same as Unknown.
            /// </summary>
            Unavailable,
            /// <summary>
            /// The name is null, empty or absent from the record, which is the case for every name
            /// before the first SetSource and after MarkSourceUnavailable.
            /// </summary>
            Unknown,
        }

        /// <summary>
        /// Maps a capability name to its open flag, as last written by SetSource or MettreAJour.
        /// Keys are compared ordinally, so "Shop" and "shop" are separate capabilities, and null or
        /// empty names are never stored.
        /// </summary>
        private static readonly Dictionary<string, bool> announced =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a name to a reason code. It can hold reasons for names absent from announced, and
        /// ResolveReasonCode uses a parent name such as "shop" to explain "shop.buy".
        /// </summary>
        private static readonly Dictionary<string, string> reasonByCapability =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Becomes true once SetSource runs, even with null input. Only MarkSourceUnavailable and
        /// ResetForTests set it back to false, and MettreAJour leaves it untouched.
        /// </summary>
        private static bool sourceAnswered;
        /// <summary>
        /// Counts every null target passed to either ApplyTo since the last ResetForTests, while
        /// only the first one logs. For example, three null calls leave a count of 3 and a single
        /// warning.
        /// </summary>
        private static int missingTargetReports;

        /// <summary>
        /// Textes de secours, quand aucune traduction ne porte le terme.
        /// </summary>
        private static readonly Dictionary<string, string> reasonFallbacks =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { DefaultReasonCode, "Indisponible pour le moment." },
                { "controles_ailleurs", "Pas d'accès aux commandes depuis ce menu." },
                { ScreenNotBuiltReason, "Bientôt disponible." },
                { "no_browser", "Impossible d'ouvrir un navigateur sur cet appareil." },
                { LastCredentialReason, "Pose un mot de passe." },
                { "backend_unreachable", "Connexion perdue. On réessaie…" },
                { NotLoggedInReason, "Connexion requise." },
                { "feature_disabled", "Désactivé sur cette version." },
                { "region_locked", "Indisponible dans cette région." },
                { "maintenance", "Maintenance en cours." },
                { "version_outdated", "Mise à jour requise." },
                { "insufficient_funds", "Solde insuffisant." },
                { "article_sans_source", "Fiche d'article indisponible." },
                { "handle_invalide", "Écris ton ami sous la forme Pseudo#1234." },
                { "boutique_article_expire", "Cet article vient de quitter la vitrine — reviens à la prochaine rotation." },
                { "boutique_non_vendable", "Cet article n'est pas en vente." },
                { "boutique_conflit_de_geste", "Cet achat n'a pas pu être identifié — ferme et rouvre la boutique." },
                { "boutique_refus_inconnu", "Achat refusé par le serveur." },
                { "boutique_hors_ligne", "Achat impossible pour l'instant — réessaye, tu ne seras pas débité deux fois." },
                { "boutique_dette_de_reprise", "Tes gains de créateur sont en cours de régularisation — les dépenses en Pièces rouvriront ensuite." },
                { "boutique_session_expiree", "Ta session a expiré — reconnecte-toi, ton achat n'a pas été débité." },
                { "boutique_achat_en_cours", "Achat en cours — patiente un instant." },
                { "boutique_paiement_non_branche", "Le paiement n'est pas encore disponible dans cette version." },
                { "not_enough_players", "Pas assez de joueurs." },
                { "already_owned", "Déjà possédé." },
                { "item_retired", "Cet article a été retiré du jeu." },
                { "quota_reached", "Limite atteinte." },
                { "social_chat", "Les conversations sont indisponibles pour le moment." },
                { "settings_write", "Les réglages appartiennent encore au menu du jeu." },
                { "settings_hardware", "Ces valeurs viennent du matériel — règle-les dans les options du jeu." },
                { "settings_no_game", "Impossible d'enregistrer les réglages pour l'instant." },
                { "settings_replays", "L'enregistrement de replays a été retiré du jeu." },
                { "settings_aim", "La visée souris n'est pas encore ouverte." },
                { "lobby_bot", "Les bots ne sont pas encore transportés en ligne." },
                { "reglage_non_transporte", "Ce réglage ne voyage pas encore en ligne — la partie utilise sa valeur par défaut." },
                { "replay_playback", "Ouvre le GIF depuis tes Documents : le jeu n'a pas de lecteur." },
                { "match_replay_playback", "La lecture de cette partie n'est pas disponible." },
                { "replay_favourite", "Rien n'enregistre encore un favori." },
                { "account_link", "bientôt — vérification par e-mail en préparation" },
                { "account_register", "bientôt — vérification par e-mail en préparation" },
                { "password_reset", "La récupération de mot de passe est indisponible pour le moment." },
                { "social_login", "bientôt — configuration en cours" },
                { PasDIdentifiantReason, "Aucun identifiant d'appareil pour l'instant." },
                { "not_host", "Seul l'hôte peut changer ça." },
                { "not_creator", "Seul le créateur du salon peut changer les réglages." },
                { "team_empty", "Chaque équipe doit avoir au moins un joueur." },
                { "no_map_selected", "Choisis au moins une arène." },
                { "code_incomplet", "Entre les six caractères du code." },
                { NoRewardReason, "Aucune récompense à équiper." },
                { "nom_vide", "Donne un nom à ta créature." },
                { "nom_trop_long", "Ce nom est trop long (18 lettres maximum)." },
                { "nom_sans_creature", "Cette créature n'est pas dans ta collection." },
                { "not_all_ready", "Tout le monde doit être prêt." },
                { "code_introuvable", "Aucune partie ne porte ce code." },
                { "partie_terminee", "Cette partie n'existe plus." },
                { "partie_pleine", "Cette partie est pleine." },
                { "mm_cancelled", "Recherche annulée." },
                { "mm_declined", "Tu as refusé la partie." },
                { "mm_ready_check_expired", "Tu n'as pas répondu à temps." },
                { "mm_peer_timeout", "Un joueur n'a pas répondu — retour dans la file." },
                { "match_in_progress", "Rejoins d'abord ta partie." },
                { "queue_ticket_not_found", "Ta place dans la file a expiré." },
                { "queue_poll_too_fast", "Trop rapide — réessaie dans un instant." },
                { "queue_candidate_stale", "La partie a changé — retour dans la file." },
                { "queue_invalid_request", "La file a refusé cette demande." },
                { "queue_start_in_progress", "La partie démarre — trop tard pour annuler." },
                { "queue_protocol_unsupported", "Mise à jour requise pour jouer en ligne." },
                { "shell_update_required", "Cette version du jeu n'est plus acceptée en ligne. Installe la dernière pour continuer." },
                { "queue_quota_exceeded", "Trop d'essais — réessaie plus tard." },
                { "casual_queue_unavailable", "La recherche de partie est indisponible pour le moment." },
                { "queue_abandon_cooldown", "Trop de parties abandonnées — réessaie plus tard." },
                { "mode_closed", "Ce mode est fermé pour le moment." },
                { "queue_refus_inconnu", "La file a refusé — réessaie." },
                { "client_connexion_instable", "Connexion instable — réessaie." },
                { "client_contenu_perime", "Nouveau contenu disponible — prépare-le avant de jouer." },
                { "content_release_mismatch", "Ta version du contenu n'est plus la bonne — relance le jeu." },
                { "session_content_release_outdated", "Ce lobby est en retard sur le contenu." },
                { "match_release_unavailable", "Les serveurs se mettent à jour — réessaie dans un instant." },
                { "content_platform_unavailable", "Les parties ne sont pas encore ouvertes sur ta plateforme." },
                { "queue_connexion_v36", "Partie trouvée — connexion à venir." },
                { "queue_connexion_echouee", "Connexion à la partie impossible — elle se joue sans toi. Relance à sa fin." },
                { "queue_partie_terminee_sans_toi", "La partie s'est terminée sans toi." },
                { "mm_requeued_absent", "Connexion à la partie impossible — tu es de retour dans la file." },
                { "mm_cancelled_absent_repeated", "Connexion impossible à plusieurs parties d'affilée — recherche arrêtée. Vérifie ta connexion puis relance." },
                { "mm_start_failed", "La partie n'a pas pu démarrer — retour dans la file." },
                { "casual_queue", "Recherche indisponible." },
                { "account_not_found", "Ce joueur n'est pas joignable." },
                { "cannot_block_self", "Tu ne peux pas te bloquer toi-même." },
                { "block_list_full", "Ta liste de blocages est pleine — retires-en un d'abord." },
                { "block_rate_limited", "Trop de blocages aujourd'hui — réessaie demain." },
                { "block_refus_inconnu", "Le blocage a été refusé — réessaie." },
                { "player_blocks", "Blocage indisponible." },
                { "loadout_sharing", "Les apparences des autres joueurs sont indisponibles pour le moment." },
                { "cross_account_character_packages", "Les personnages des autres joueurs sont indisponibles pour le moment." },
                { "cross_account_cosmetic_packages", "Les accessoires des autres joueurs sont indisponibles pour le moment." },
                { "cosmetic_locked", "Débloque-le d'abord dans le passe ou la boutique." },
                { "feedback_submit", "Le signalement est indisponible pour le moment." },
                { "feedback_disabled", "Le canal de signalement est fermé pour le moment." },
                { "feedback_rate_limited", "Tu as atteint la limite du jour — réessaie demain." },
                { "feedback_category_invalid", "Choisis d'abord une catégorie." },
                { "feedback_message_empty", "Écris ton message avant de l'envoyer." },
                { "feedback_message_too_long", "Ton message est trop long — raccourcis-le." },
                { "feedback_message_invalid_characters", "Ton message contient un caractère qu'on ne sait pas enregistrer — retire-le." },
                { "feedback_context_invalid", "Le diagnostic joint est invalide — réessaie." },
                { "feedback_injoignable", "Service injoignable — réessaie." },
                { "feedback_en_cours", "Ton message part déjà — patiente un instant." },
                { "cosmetique_hors_ligne", "Serveur injoignable — réessaie, rien n'a été changé." },
                { "cosmetique_session_expiree", "Reconnecte-toi et réessaie." },
                { "cosmetique_refus_inconnu", "Le serveur a refusé ce changement." },
                { "cosmetique_creature_invalide", "Le nom de cette créature n'est pas encore accepté par le service." },
                { "cosmetique_coordonnees", "Rouvre la collection et réessaie." },
                { "cosmetique_conflit_de_geste", "Ce geste n'a pas pu être identifié — ferme et rouvre la collection." },
                { "cosmetique_emplacement_inconnu", "Cet emplacement n'existe pas." },
                { "cosmetique_introuvable", "Cet objet n'existe pas sur ton compte." },
                { "cosmetique_mauvais_emplacement", "Cet objet ne va pas dans cet emplacement." },
                { "cosmetique_non_possede", "Tu ne possèdes pas encore cet objet — passe ou boutique." },
                { "cosmetique_expire", "Ton droit sur cet objet a expiré." },
                { "cosmetique_trop_de_gestes", "Trop de changements d'un coup — patiente un peu." },
                { "placement_invalide", "Ce réglage n'est pas accepté — réinitialise et réessaie." },
                { "visage_invalide", "Ces réglages du visage ne sont pas acceptés — réinitialise et réessaie." },
                { "placement_non_reglable", "Cet emplacement ne se règle pas." },
                { "placement_piece_non_equipee", "Cet accessoire n'est plus équipé : rien n'a été enregistré." },
                { "placement_aucune_piece", "Aucun objet équipé à cet emplacement." },
                { "creation_non_dessinee_dans_les_menus", "Tes créations ne s'ajustent pas encore ici — bientôt." },
                { "placement_piece_inconnue", "Cet objet ne s'ajuste pas dans cette version du jeu." },
                { "creation_retiree", "Cette création a été retirée." },
                { "creation_introuvable", "Cette création est introuvable." },
                { "creation_illisible", "Cette création ne peut pas s'afficher." },
                { "creation_en_chargement", "Ta création se charge…" },
                { "creation_indisponible", "Ta création n'a pas pu se charger — rouvre l'écran pour réessayer." },
                { "piece_indisponible", "Cette pièce n'a pas pu se charger — rouvre l'écran pour réessayer." },
                { "piece_affichage_en_pause", "Tu as vu beaucoup de pièces d'un coup — elles reviendront un peu plus tard." },
                { "pseudo_geste_en_cours", "Changement en cours…" },
                { "pseudo_hors_ligne", "Serveur injoignable — réessaie, ton pseudo n'a pas changé." },
                { "pseudo_session_expiree", "Reconnecte-toi et réessaie." },
                { "pseudo_refus_inconnu", "Le serveur a refusé ce pseudo." },
                { "pseudo_conflit_de_geste", "Ce geste n'a pas pu être identifié — ferme et rouvre la fenêtre." },
                { NoCreatureReason, "Crée ta première créature pour la voir ici." },
                { "forge_unavailable", "La forge ne prend pas de commande pour l'instant." },
                { "wish_rejected", "Décris une créature de rêve — les personnes réelles, les marques et les choses méchantes sont hors de portée de la forge." },
                { "premium_required", "Débloque le passe premium pour recevoir cette récompense." },
                { "tier_locked", "Monte au palier suivant de la saison pour l'ouvrir." },
                { "already_claimed", "Récompense déjà récupérée." },
                { "challenge_incomplete", "Termine le défi d'abord." },
                { "backend_write_not_wired", "Pas encore disponible." },
                { "recu_non_credite_abandon", "Partie abandonnée — aucun gain crédité." },
                { "recu_non_credite_custom", "Partie personnalisée — sans gain." },
                { "recu_non_credite_inconnu", "Aucun gain crédité pour cette partie." },
                { "recu_octrois_inconnus", "Détail des gains indisponible pour cette partie." },
                { "mailbox_claim_offline", "Impossible de joindre le serveur — ta récompense t'attend, réessaie." },
                { "mailbox_claim_session", "Ta session a expiré — reconnecte-toi, ta récompense t'attend." },
                { "mailbox_item_not_found", "Ce courrier n'est plus dans ta boîte." },
                { "mailbox_item_not_claimable", "Ce message n'a rien à récupérer." },
                { "mailbox_claim_refus_inconnu", "Le serveur a refusé la récupération." },
                { "mailbox_claim_en_cours", "Récupération en cours…" },
                { "mailbox_claim_server_only", "Cette récompense se récupère auprès du serveur." },
                { "pass_claim_en_cours", "Récupération en cours…" },
                { "pass_hors_ligne", "Impossible de joindre le serveur — ton palier t'attend, réessaie." },
                { "pass_session_expiree", "Ta session a expiré — reconnecte-toi, ton palier t'attend." },
                { "pass_refus_inconnu", "Le serveur a refusé la récupération." },
                { "pass_achat_en_cours", "Achat en cours…" },
                { "season_over", "Cette saison est terminée." },
                { "quete_claim_en_cours", "Récupération en cours…" },
                { "quete_hors_ligne", "Serveur injoignable — réessaie." },
                { "quete_session_expiree", "Reconnecte-toi et réessaie." },
                { "quete_refus_inconnu", "Le serveur a refusé." },
                { "quete_non_reclamable", "Ce défi n'est plus réclamable." },
                { "reward_kind_unsupported", "Cette récompense n'est pas encore affichable dans le jeu." },
                { "content_missing", "Cet objet n'existe pas encore dans le jeu." },
                { "gallery", "La galerie n'est pas encore ouverte — les créations des joueurs arrivent." },
                { "gallery_publish", "La publication en galerie est fermée pour l'instant." },
                { "gallery_publish_account_banned", "Ton compte ne peut plus publier en galerie." },
                { "gallery_publish_account_suspended", "Ton compte est suspendu : la publication est fermée pour l'instant." },
                { "gallery_publish_account_deletion_pending", "La suppression de ton compte est en cours : la publication est fermée." },
                { "gallery_publish_account_required", "Crée un compte pour publier en galerie." },
                { "gallery_publish_verified_account_required", "Vérifie ton compte pour publier en galerie." },
                { "gallery_publish_account", "La publication est fermée pour ce compte pour l'instant." },
                { "boutique_geste_sans_identite", "Cet achat n'a pas pu être identifié — réessaie." },
                { "payment_unavailable", "Aucun paiement en argent réel sur cette version — les cristaux se gagnent en jouant." },
                { "social_disabled", "Les amis sont indisponibles pour le moment." },
                { "profile_other_player", "Les statistiques d'un autre joueur ne sont pas partagées." },
                { "friend_code_unknown", "Aucun joueur ne porte ce code." },
                { "message_too_long", "Message trop long (280 caractères maximum)." },
                { "rate_limited", "Doucement — réessaie dans un instant." },
                { "recipient_unavailable", "Ce joueur n'est pas joignable pour l'instant." },
                { "friend_handle_not_found", "Aucun joueur ne porte ce pseudo — vérifie le Pseudo#1234." },
                { "friend_request_self", "C'est toi." },
                { "friend_list_full", "Ta liste d'amis est pleine — retire quelqu'un d'abord." },
                { "friend_list_full_target", "La liste d'amis de ce joueur est pleine." },
                { "friend_target_guest", "Ce joueur joue en invité : il doit d'abord créer son compte." },
                { "friend_requests_full", "Tu as trop de demandes en attente — annule-en une." },
                { "friend_request_rate_limited", "Trop de demandes aujourd'hui — réessaie plus tard." },
                { "friend_request_not_found", "Cette demande n'existe plus." },
                { "idempotency_conflict", "Geste déjà envoyé sous une autre forme — recommence." },
                { "social_friends_disabled", "Les amis sont momentanément indisponibles." },
                { "presence_disabled", "La présence en ligne est indisponible pour le moment." },
                { "presence_state_invalid", "État de présence refusé par le serveur." },
                { "presence_too_fast", "Présence envoyée trop souvent." },
                { "account_required", "Crée un compte pour ajouter des amis." },
                { "account_banned", "Ton compte ne peut plus envoyer de demandes." },
                { "account_suspended", "Ton compte est suspendu — les demandes sont fermées." },
                { "social_invitations_disabled", "Les invitations sont indisponibles pour le moment." },
                { "invitation_lobby_invalid", "Ce salon n'accepte pas d'invitation." },
                { "invitation_lobby_full", "Ce salon est complet." },
                { "invitation_rate_limited", "Trop d'invitations envoyées — réessaie dans un moment." },
                { "invitation_no_lobby", "Crée ou rejoins un salon avant d'inviter." },
                { "lobby_gone", "Ce salon vient de se terminer." },
                { "already_in_lobby", "Tu es déjà dans un salon — quitte-le d'abord." },
                { "chat_lobby_disabled", "Le chat de salon est indisponible pour le moment." },
                { "chat_room_not_found", "Aucun chat pour ce salon." },
                { "chat_room_ended", "Ce salon est terminé — tu peux encore lire." },
                { "chat_cursor_invalid", "Fil de discussion à recharger — rouvre le chat." },
                { "chat_poll_too_fast", "Chat interrogé trop vite — un instant." },
                { "dm_disabled", "Les messages privés sont indisponibles pour le moment." },
                { "dm_open_rate_limited", "Trop de conversations ouvertes aujourd'hui — réessaie plus tard." },
                { "chat_message_rate_limited", "Tu écris trop vite — un instant." },
                { "chat_room_rate_limited", "Cette conversation est trop chargée — un instant." },
                { "chat_room_invalid", "Cette conversation ne peut pas s'ouvrir." },
                { "chat_muted", "Tu ne peux pas écrire pour le moment." },
                { "chat_room_closed", "Cette conversation est fermée." },
                { "account_sanctioned", "Ton compte ne peut plus écrire." },
                { "party_disabled", "Les escouades sont indisponibles pour le moment." },
                { "party_not_found", "Cette escouade n'existe plus." },
                { "party_full", "Cette escouade est complète." },
                { "party_not_leader", "Seul le meneur de l'escouade peut faire ça." },
                { "party_member_not_found", "Ce joueur n'est plus dans l'escouade." },
                { "party_invitation_not_found", "Cette invitation d'escouade n'existe plus." },
                { "party_invitation_expired", "Cette invitation d'escouade a expiré." },
                { "party_invite_not_friend", "Ajoute ce joueur en ami avant de l'inviter." },
                { "party_invite_self", "Tu es déjà dans ton escouade." },
                { "party_invite_pending", "Ce joueur a déjà ton invitation." },
                { "party_invite_sending", "Envoi de l'invitation…" },
                { "party_rate_limited", "Trop d'invitations envoyées — réessaie dans un moment." },
                { "account_blocked", "Un blocage empêche cette action." },
                { AccountDeletionPendingReason, "La suppression de ton compte est en cours. Reconnecte-toi pour l'annuler." },
                { "party_mode_solo", "Choisis un mode en équipe pour inviter dans ton escouade." },
                { "party_mode_full", "Ton escouade est complète pour ce mode." },
                { "party_queue_disabled", "Recherche en escouade indisponible — cherche seul." },
                { "party_too_large_for_mode", "Ton escouade est trop grande pour ce mode." },
                { "party_queue_required", "Le chef doit lancer la recherche de l'escouade." },
                { "queue_mode_conflict", "Une recherche dans un autre mode est déjà en cours." },
                { "queue_kind_conflict", "Une autre recherche est déjà en cours (occasionnelle ou classée) : quitte-la d'abord." },
                { "queue_mode_unavailable", "Cette file est momentanément indisponible." },
                { "mm_queue_mode_unavailable", "Cette file a fermé. Choisis un autre mode." },
                { "party_member_offline", "Un membre de ton escouade n'est pas en ligne." },
                { "party_member_busy", "Un membre de ton escouade est déjà en file." },
                { "party_queue_cohort_not_found", "La recherche de ton escouade n'est plus là." },
                { "mm_party_cancelled", "Ton escouade est sortie de la file." },
                { "mm_party_incomplete", "Tout le monde n'est pas entré à temps — relance." },
                { "client_escouade_identite_absente", "Reconnexion en cours — la recherche de ton escouade reprendra." },
                { "client_escouade_autre_file", "Choisis la file par défaut pour suivre ton escouade." },
                { "client_escouade_maj_requise", "Mets le jeu à jour pour suivre ton escouade en file." },
                { "display_name_too_short", "Ton pseudo doit faire au moins 3 caractères." },
                { "display_name_too_long", "Ce pseudo est trop long (64 caractères maximum)." },
                { "display_name_invalid_characters", "Lettres, chiffres, espace et « _ - . ' » seulement." },
                { "display_name_taken", "Ce pseudo est déjà pris." },
                { "invalid_idempotency_key", "Geste non identifié — recommence." },
                { "leaderboard_per_mode", "Un seul classement pour tous les modes sur cette version." },
                { "online_timeout", "Le service n'a pas répondu à temps — réessaie dans un instant." },
                { "online_disconnected", "La connexion avec la partie a été perdue." },
                { "online_peer_left", "Un joueur a quitté : la partie s'est refermée proprement." },
                { "online_join_refused", "Cette partie ne t'a pas admis — elle est pleine ou déjà lancée." },
                { "online_account_duplicate", "Ce compte est déjà dans la partie. Une seule connexion par compte à la fois." },
                { "online_service_unavailable", "Le service de parties en ligne est injoignable." },
                { "online_host_stopped", "Le serveur de la partie s'est arrêté." },
                { "online_deploiement_lent", "La partie a mis trop de temps à démarrer — relance, ce sera plus rapide." },
                { "online_serveur_injoignable", "Impossible de joindre le serveur de la partie — vérifie ta connexion, puis réessaie." },
                { "online_compte_requis", "Crée un compte (gratuit) pour jouer en ligne : ta progression est gardée." },
                { "online_creation_serveur_lent", "Le serveur de partie n'a pas démarré à temps (souvent un démarrage à froid). Réessaie." },
                { "online_creation_serveurs_occupes", "Un serveur de partie est déjà occupé. Réessaie dans quelques instants." },
                { "online_creation_deja_en_cours", "Une création de salon est déjà en cours. Patiente quelques secondes, puis réessaie." },
                { "online_creation_impossible", "Le salon n'a pas pu être créé. Réessaie dans un instant." },
                { "online_compte_refuse", "Ton compte ne peut pas jouer en ligne pour le moment." },
                { "online_trop_de_tentatives", "Trop de tentatives d'affilée : attends un instant avant de réessayer." },
                { "online_code_inconnu", "Ce code ne mène à aucun salon ouvert : vérifie-le, le salon est peut-être fermé." },
                { "online_rejoindre_impossible", "Impossible de rejoindre ce salon pour le moment. Réessaie dans un instant." },
                { "online_salon_inactif", "Le salon s'est fermé : aucune partie lancée depuis trop longtemps. Crée-en un nouveau pour jouer." },
                { "online_salon_vide", "Les autres joueurs sont partis : le salon est fermé." },
                { "online_salon_serveur_indisponible", "Le serveur du salon est indisponible. Réessaie dans un instant." },
                { "online_salon_ferme", "Le salon a été fermé par son serveur. Crée ou rejoins-en un autre." },
                { "online_salon_perdu", "Connexion au salon perdue : son serveur ne répond plus. Crée ou rejoins-en un autre." },
                { "fermeture_lobby_inactive", "Personne n'a rien fait pendant 15 minutes." },
                { "fermeture_lobby_empty", "Tout le monde est parti." },
                { "fermeture_lobby_never_joined", "Personne ne l'a rejoint à temps. Crée-en un nouveau." },
                { "fermeture_post_match_idle", "Pas de revanche cette fois." },
                { "fermeture_post_match_empty", "Tout le monde est parti." },
                { "fermeture_match_all_left", "Partie arrêtée : tout le monde est parti." },
                { "fermeture_match_finished", "La partie est terminée." },
                { "fermeture_server_error", "Le serveur a rencontré une erreur." },
                { "fermeture_server_lost", "Le serveur s'est arrêté." },
                { "fermeture_creator_cancelled", "Le créateur a annulé le salon." },
                { "fermeture_host_ended", "L'hôte a fermé le salon." },
                { "fermeture_host_sanctioned", "Fermé par la modération." },
                { "fermeture_time_limit", "Durée maximale atteinte (3 heures)." },
                { "fermeture_start_failed", "Le serveur n'a pas pu démarrer. Réessaie." },
                { "online_mise_a_jour_requise", "Mise à jour requise pour jouer en ligne." },
                { "online_pont_casse", "La partie en ligne n'a pas pu démarrer — relance le jeu." },
                { "online_retour_termine", "La partie s'est terminée pendant ton absence." },
                { "online_fin_de_partie_vue", "Pas de revanche cette fois." },
                { "online_retour_quitte", "Tu as quitté cette partie définitivement." },
                { "online_retour_pas_participant", "Tu ne fais plus partie de cette partie." },
                { "online_retour_non_supporte", "Cette partie ne permet pas de revenir en cours de jeu." },
                { "online_retour_session_expiree", "Ta session a expiré : reconnecte-toi pour rejouer." },
                { "online_retour_compte", "Ton compte ne peut pas rejoindre cette partie pour le moment." },
                { "online_retour_impossible", "La connexion à la partie n'a pas pu être rétablie." },
                { "maj_protocole", "Cette version ne peut plus jouer en ligne. Installe la dernière pour continuer." },
                { "maj_contenu", "Les personnages installés ne sont pas ceux du serveur. Mets le jeu à jour pour rejouer." },
                { "maj_coquille", "Cette version du jeu n'est plus acceptée en ligne. Installe la dernière pour continuer." },
                { "maj_disponible", "Une nouvelle version du jeu est disponible. Tu peux continuer à jouer sans elle." },
                { "maj_partie_injouable", "Cette partie tourne sur une version plus ancienne et ne peut plus être rejointe." },
            };

        /// <summary>
        /// Codes de refus renvoyés par le service, sans texte de secours propre.
        /// </summary>
        public static readonly string[] CodesDeRefusServis = new string[]
        {
            "content_not_found",
            "package_download_quota_reached",
            "character_not_found",
            "quest_already_claimed",
            "quest_not_claimable",
            "insufficient_balance",
            "item_not_in_shop",
            "cosmetic_not_purchasable",
            "item_not_yet_available",
            "inventory_item_not_found",
            "inventory_item_not_consumable",
            "token_product_unknown",
            "payment_currency_unknown",
            "token_product_not_buyable_with_soft",
            "shop_purchase_not_found",
            "already_refunded",
            "refund_window_expired",
            "refund_not_allowed_creator_purchase",
            "purchase_not_in_inventory",
            "item_already_consumed",
            "piece_counted_by_set",
            "prompt_empty",
            "generation_active_job_quota_reached",
            "generation_job_not_found",
            "public_profile_not_found",
            "gallery_not_found",
            "page_size_invalid",
            "gallery_entry_not_found",
            "roster_not_found",
            "roster_invalid",
            "match_id_conflict",
            "match_id_empty",
            "participant_empty",
            "participants_duplicated",
            "participant_count_invalid",
            "match_mode_unknown",
            "match_duration_invalid",
            "placement_invalid",
        };

        /// <summary>
        /// Vrai quand le serveur a répondu au moins une fois.
        /// </summary>
        public static bool SourceAnswered
        {
            // Lets callers tell "the server said nothing about this capability" apart from "the
            // server has not answered"; ResolveReasonCode uses the same flag to choose between
            // capability_unknown and backend_unreachable.
            get { return sourceAnswered; }
        }

        /// <summary>
        /// Nombre de capacités annoncées.
        /// </summary>
        public static int KnownCount
        {
            // Counts distinct announced names, open and closed alike. It drops to zero after
            // MarkSourceUnavailable, and also after SetSource with null or empty input.
            get { return announced.Count; }
        }

        /// <summary>
        /// Nombre de fois qu'une règle a été appliquée sans cible.
        /// </summary>
        public static int MissingTargetReports
        {
            // The counter keeps rising after the first warning, so it shows how many guards
            // applied nothing even though the log holds only one line.
            get { return missingTargetReports; }
        }

        /// <summary>
        /// Remplace toutes les capacités par la réponse du serveur.
        /// </summary>
        /// <param name="capabilities">Capacités annoncées.</param>
        /// <param name="reasons">Raisons des refus, par capacité.</param>
        public static void SetSource(IDictionary<string, bool> capabilities, IDictionary<string, string> reasons = null)
        {
            // Both maps are cleared first, so any capability or reason missing from the new answer
            // is forgotten rather than carried over from an earlier call.
            announced.Clear();
            reasonByCapability.Clear();
            // A null map leaves every capability Unknown, but the source still counts as answered
            // below. Unexplained refusals then resolve to capability_unknown rather than
            // backend_unreachable.
            if (capabilities != null)
            {
                foreach (KeyValuePair<string, bool> capacite in capabilities)
                {
                    // Null or empty names are skipped; GetState reports such names as Unknown
                    // without looking them up, so storing them would have no effect.
                    if (!string.IsNullOrEmpty(capacite.Key))
                    {
                        // The flag is stored as given through the indexer: true for open, false
                        // for closed.
                        announced[capacite.Key] = capacite.Value;
                    }
                }
            }
            // Unlike MettreAJour, this keeps every reason with a non-empty name and code, whatever
            // the state of its capability, including reasons for open capabilities and for names
            // absent from capabilities.
            if (reasons != null)
            {
                foreach (KeyValuePair<string, string> raison in reasons)
                {
                    if (!string.IsNullOrEmpty(raison.Key) && !string.IsNullOrEmpty(raison.Value))
                    {
                        // Empty codes are skipped, so a blank reason never masks a parent's reason
                        // or the default in ResolveReasonCode.
                        reasonByCapability[raison.Key] = raison.Value;
                    }
                }
            }
            // Set after both maps are filled and whatever the input, so a call with two null maps
            // still marks the server as answered with nothing open.
            sourceAnswered = true;
        }

        /// <summary>
        /// Complète les capacités connues ; une capacité rouverte perd sa raison, et
        /// une raison n'est gardée que pour une capacité fermée.
        /// </summary>
        /// <param name="capabilities">Capacités mises à jour.</param>
        /// <param name="reasons">Raisons des refus, par capacité.</param>
        public static void MettreAJour(IDictionary<string, bool> capabilities, IDictionary<string, string> reasons = null)
        {
            // A null capability map changes nothing at all; its reasons are then ignored too, even
            // when that map is not null.
            if (capabilities == null)
            {
                return;
            }
            // Unknown names are added and known ones overwritten. Names absent from the update
            // keep their previous state and reason.
            foreach (KeyValuePair<string, bool> capacite in capabilities)
            {
                if (!string.IsNullOrEmpty(capacite.Key))
                {
                    announced[capacite.Key] = capacite.Value;
                    // Reopening a capability drops its stored reason, so a stale refusal cannot
                    // come back. Closing keeps any older reason until a new one arrives below. For
                    // example, "shop" stored closed with "maintenance", then updated with {"shop":
                    // false} and no reasons, keeps "maintenance".
                    if (capacite.Value)
                    {
                        reasonByCapability.Remove(capacite.Key);
                    }
                }
            }
            // Capabilities are applied before reasons, so the open test below sees the states set
            // by this same call.
            if (reasons == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> raison in reasons)
            {
                // A reason is stored unless its capability is currently announced open;
                // unannounced names pass the test. For example, {"shop": true} with reason
                // {"shop": "maintenance"} drops the reason, while {"shop": false} with the same
                // reason stores it. A reason for an unannounced "forge" is stored as well.
                if (!string.IsNullOrEmpty(raison.Key) && !string.IsNullOrEmpty(raison.Value)
                    && !(announced.TryGetValue(raison.Key, out bool ouverte) && ouverte))
                {
                    // Replaces any older reason for the same name.
                    reasonByCapability[raison.Key] = raison.Value;
                }
            }
        }

        /// <summary>
        /// Oublie tout : le serveur n'a pas répondu.
        /// </summary>
        public static void MarkSourceUnavailable()
        {
            // Unlike SetSource with empty input, this leaves sourceAnswered false, so
            // ResolveReasonCode reports backend_unreachable for any capability without a reason.
            // It leaves missingTargetReports and the network state unchanged.
            announced.Clear();
            reasonByCapability.Clear();
            sourceAnswered = false;
        }

        /// <summary>
        /// État d'une capacité ; hors ligne, une capacité ouverte est indisponible.
        /// </summary>
        /// <param name="capability">Capacité interrogée.</param>
        /// <returns>État.</returns>
        public static State GetState(string capability)
        {
            // The empty check must come first, because Dictionary.TryGetValue throws on a null
            // key. An absent name yields Unknown rather than Unavailable.
            if (string.IsNullOrEmpty(capability) || !announced.TryGetValue(capability, out bool ouverte))
            {
                return State.Unknown;
            }
            // The offline rule touches only open capabilities; a closed one is Unavailable either
            // way. For example, announced {"shop": true} gives Available online and Unavailable
            // when HorsLigne is true, while {"shop": false} gives Unavailable in both cases.
            if (ouverte && UI2EtatDuReseau.HorsLigne)
            {
                return State.Unavailable;
            }
            if (!ouverte)
            {
                return State.Unavailable;
            }
            return State.Available;
        }

        /// <returns>Vrai si la capacité est utilisable maintenant.</returns>
        /// <param name="capability">Capacité interrogée.</param>
        public static bool IsAvailable(string capability)
        {
            // Unknown also yields false here, so both ApplyTo overloads treat an unannounced
            // capability as closed.
            return GetState(capability) == State.Available;
        }

        /// <returns>Vrai si la capacité est annoncée ouverte, même hors ligne.</returns>
        /// <param name="capability">Capacité interrogée.</param>
        public static bool IsAvailableForConsultation(string capability)
        {
            // Reads the announced flag directly and skips the network check, so an open capability
            // stays true while offline. Null, empty or unknown names give false.
            bool ouverte = false;
            return !string.IsNullOrEmpty(capability) && announced.TryGetValue(capability, out ouverte) && ouverte;
        }

        /// <summary>
        /// Code de la raison d'un refus : hors ligne d'abord, puis la raison de la
        /// capacité, puis celle de son parent (avant le dernier point).
        /// </summary>
        /// <param name="capability">Capacité refusée.</param>
        /// <returns>Code de raison.</returns>
        public static string ResolveReasonCode(string capability)
        {
            // As in GetState, the offline branch applies only to a capability announced open. A
            // closed capability keeps its own reason even while offline.
            bool ouverte = false;
            if (UI2EtatDuReseau.HorsLigne && !string.IsNullOrEmpty(capability)
                && announced.TryGetValue(capability, out ouverte) && ouverte)
            {
                // Returned even when a reason is stored for the capability, since that stored
                // reason belongs to a capability the server called open.
                return "backend_unreachable";
            }
            string raison;
            // The capability's own reason takes precedence over its parent's.
            if (!string.IsNullOrEmpty(capability) && reasonByCapability.TryGetValue(capability, out raison))
            {
                return raison;
            }
            if (!string.IsNullOrEmpty(capability))
            {
                // Only one level is stripped: for "a.b.c" the lookup tries "a.b" and never "a". A
                // name with no dot gives -1, and point > 0 also skips a name whose only dot is its
                // first character, such as ".x". For example, with reasons {"shop":
                // "maintenance"}, "shop.buy" without a reason of its own returns "maintenance".
                int point = capability.LastIndexOf('.');
                if (point > 0 && reasonByCapability.TryGetValue(capability.Substring(0, point), out raison))
                {
                    return raison;
                }
            }
            // With no reason found, the result depends on whether the server has answered since
            // the last clear: backend_unreachable before SetSource, capability_unknown after it.
            if (!sourceAnswered)
            {
                // backend_unreachable is a key of the French fallback table, so ReasonText always
                // has text for it.
                return "backend_unreachable";
            }
            return DefaultReasonCode;
        }

        /// <summary>
        /// Terme de traduction d'un code de raison ; certains codes du service
        /// partagent le terme d'un autre.
        /// </summary>
        /// <param name="reasonCode">Code de raison.</param>
        /// <returns>Terme.</returns>
        public static string ReasonTerm(string reasonCode)
        {
            // Several service codes are mapped onto an existing client code so that one
            // translation serves them all; the replacement only affects the term built here. A
            // null code matches no case and reaches the default below.
            switch (reasonCode)
            {
                case "creature_not_owned":
                    reasonCode = "nom_sans_creature";
                    break;
                case "no-session":
                case "auth_session_invalid":
                    // For example, "no-session" and "auth_session_invalid" both become
                    // "ui2_reason_cosmetique_session_expiree".
                    reasonCode = "cosmetique_session_expiree";
                    break;
                case "cosmetic_write_rate_limit":
                    reasonCode = "cosmetique_trop_de_gestes";
                    break;
                case "selected_creature_empty":
                case "selected_creature_too_long":
                case "selected_creature_invalid_characters":
                case "selected-creature-invalid":
                    // Four service spellings of a bad creature name, one of them hyphenated, share
                    // a single term.
                    reasonCode = "cosmetique_creature_invalide";
                    break;
            }
            // A null or empty code becomes "ui2_reason_capability_unknown". Any other code is
            // prefixed unchanged, whether or not a translation exists for it.
            return ReasonTermPrefix + (string.IsNullOrEmpty(reasonCode) ? DefaultReasonCode : reasonCode);
        }

        /// <summary>
        /// Texte d'un refus : la traduction, puis le libellé de la langue courante,
        /// puis le texte de secours, puis celui de la raison par défaut.
        /// </summary>
        /// <param name="reasonCode">Code de raison.</param>
        /// <returns>Texte affiché.</returns>
        public static string ReasonText(string reasonCode)
        {
            // The term is built once, with any alias applied, and reused for both the translation
            // lookup and the label lookup.
            string terme = ReasonTerm(reasonCode);
            try
            {
                // Any exception from the localization call is swallowed, so the text falls through
                // to the next source instead of failing. An empty result, or one equal to the term
                // itself, also counts as no translation.
                string traduction = I2.Loc.LocalizationManager.GetTranslation(terme, true, 0, true, false, null, null, true);
                if (!string.IsNullOrEmpty(traduction) && traduction != terme)
                {
                    return traduction;
                }
            }
            catch (Exception)
            {
            }
            // The next source is the UI2Strings label for the current language, found under the
            // same prefixed term.
            if (UI2Strings.TryGetLabel(terme, UI2Strings.CurrentLanguageCode(), out string libelle) && !string.IsNullOrEmpty(libelle))
            {
                return libelle;
            }
            string secours;
            // The French table is keyed by unprefixed reason codes, and this lookup uses the code
            // as passed in, before ReasonTerm's alias mapping. The table is built with a
            // collection initializer, so a repeated key there throws when the class is first
            // initialized.
            if (!string.IsNullOrEmpty(reasonCode) && reasonFallbacks.TryGetValue(reasonCode, out secours))
            {
                return secours;
            }
            // The last resort is the default reason: first its label in the current language, then
            // its French fallback text.
            if (UI2Strings.TryGetLabel(ReasonTerm(DefaultReasonCode), UI2Strings.CurrentLanguageCode(), out string libelleParDefaut)
                && !string.IsNullOrEmpty(libelleParDefaut))
            {
                return libelleParDefaut;
            }
            if (!reasonFallbacks.TryGetValue(DefaultReasonCode, out secours))
            {
                return "Indisponible.";
            }
            return secours;
        }

        /// <summary>
        /// Tous les codes de raison connus.
        /// </summary>
        public static IEnumerable<string> KnownReasonCodes
        {
            get
            {
                // Enumerates lazily, yielding the fallback table's keys first and then the service
                // codes, and re-reads both sources on each enumeration. A code present in both,
                // such as "placement_invalid", is yielded twice, so a caller that needs a set must
                // remove duplicates.
                foreach (string code in reasonFallbacks.Keys)
                {
                    yield return code;
                }
                foreach (string code in CodesDeRefusServis)
                {
                    yield return code;
                }
            }
        }

        /// <summary>
        /// Grise le bouton si la capacité est fermée.
        /// </summary>
        /// <param name="button">Bouton gardé.</param>
        /// <param name="capability">Capacité requise.</param>
        /// <returns>Code de raison, ou vide si la capacité est ouverte.</returns>
        public static string ApplyTo(UI2ButtonStyle button, string capability)
        {
            // Availability comes from GetState, so a capability that is unknown or blocked by the
            // offline state is greyed just like a closed one.
            bool ouverte = IsAvailable(capability);
            if (button != null)
            {
                // The flag is passed straight to SetUsable, so an open capability also re-enables
                // a button greyed by an earlier call.
                button.SetUsable(ouverte);
            }
            else
            {
                // A null button is counted and reported, but a reason code is still returned
                // below, so the caller may show a refusal while nothing is greyed.
                ReportMissingTarget(capability);
            }
            if (!ouverte)
            {
                // The reason is resolved only for a refusal. For a capability never announced,
                // this gives capability_unknown after SetSource and backend_unreachable before it.
                return ResolveReasonCode(capability);
            }
            // An empty string, not null, marks an open capability. ReasonText on it would produce
            // the default refusal text, so callers should test for empty before showing anything.
            return string.Empty;
        }

        /// <summary>
        /// Rend l'élément non interactif si la capacité est fermée.
        /// </summary>
        /// <param name="selectable">Élément gardé.</param>
        /// <param name="capability">Capacité requise.</param>
        /// <returns>Code de raison, ou vide si la capacité est ouverte.</returns>
        public static string ApplyTo(Selectable selectable, string capability)
        {
            // Applies the same rules as the button overload to a Unity Selectable, through its
            // interactable property.
            bool ouverte = IsAvailable(capability);
            if (selectable != null)
            {
                // Setting interactable to true also restores a control that was disabled earlier,
                // whether by this method or by other code.
                selectable.interactable = ouverte;
            }
            else
            {
                // Counted and reported as in the button overload, and the reason code is still
                // returned.
                ReportMissingTarget(capability);
            }
            if (!ouverte)
            {
                return ResolveReasonCode(capability);
            }
            return string.Empty;
        }

        private static void ReportMissingTarget(string capability)
        {
            // The counter is raised before the test so that it stays exact. The test then lets
            // only the first report since the last reset reach the log.
            missingTargetReports++;
            if (missingTargetReports > 1)
            {
                return;
            }
            // The warning names only the first capability reported without a target; later null
            // targets, even for other capabilities, stay silent.
            Debug.LogWarning("[BBBUI2] UI2_CAPABILITY_TARGET_NULL capability=" + capability
                + " consequence=aucune-entree-grisee (l'appelant croit avoir applique la regle 7)");
        }

        /// <summary>
        /// Remet tout à zéro entre deux tests.
        /// </summary>
        public static void ResetForTests()
        {
            // Clears the same state as MarkSourceUnavailable. It also zeroes missingTargetReports,
            // so the next null target logs again, and resets UI2EtatDuReseau, so GetState starts
            // from that class's reset values.
            announced.Clear();
            reasonByCapability.Clear();
            sourceAnswered = false;
            missingTargetReports = 0;
            UI2EtatDuReseau.ReinitialiserPourTests();
        }
    }
}
