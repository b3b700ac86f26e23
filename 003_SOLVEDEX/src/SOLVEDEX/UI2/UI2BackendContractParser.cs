/*
 * Declares the capabilities catalogue the backend serves, with nested shapes for queue modes and
 * game modes, all read with Unity's JsonUtility. JsonUtility leaves absent fields at their
 * defaults, so a missing flag cannot be told apart from false. To cover this, DepuisLeCorps
 * deserializes the body, then sets four [NonSerialized] companion flags from what
 * UI2BackendContractParser.PorteSesClefs reports for the gallery, gallery_publish,
 * casual_queue_modes and ranked_queue_modes keys.
 */
using System;
using SOLVEDEX.Replays;
using static SOLVEDEX.UI2.UI2Paiement;
using static SOLVEDEX.UI2.UI2ParcoursDePaiement;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [Serializable]
    public sealed class UI2BackendCapabilities
    {
        public bool auth;
        public bool inventory;
        public bool character_generation;
        public bool matchmaking_ranked;
        public bool matchmaking_custom;
        public bool casual_queue;
        public bool party_queue;
        public UI2BackendCasualQueueModes casual_queue_modes;
        /// <summary>
        /// [NonSerialized] stops JsonUtility from filling this from the body. In the shown code,
        /// only DepuisLeCorps writes it, and the same holds for the other three companion flags.
        /// </summary>
        [NonSerialized]
        public bool casual_queue_modes_servis;
        public UI2BackendCasualQueueModes ranked_queue_modes;
        [NonSerialized]
        public bool ranked_queue_modes_servis;
        public bool ranked_party_queue;
        public bool economy;
        public bool season;
        public bool shop_gifting;
        public bool session_directory;
        public bool leaderboard;
        public bool leaderboard_per_mode;
        public bool profile_stats;
        public bool match_history;
        public bool display_name_change;
        public bool cosmetics_catalog_complete;
        public bool feedback_submit;
        public bool social_mailbox;
        public bool realtime;
        public bool telemetry;
        public bool real_money;
        public bool email_service;
        public bool social_login;
        public string[] social_providers;
        public bool email_login_code;
        public bool email_account_link;
        public GenerationTierNames generation_tier_names;
        public bool match_receipts;
        public bool player_blocks;
        public bool chat_lobby;
        public bool chat;
        public bool party;
        public bool social_friends;
        public bool presence;
        public bool social_invitations;
        public bool dm;
        public bool loadout_sharing;
        public bool cross_account_character_packages;
        public bool cross_account_cosmetic_packages;
        public bool gallery;
        [NonSerialized]
        public bool gallery_servie;
        public bool gallery_publish;
        [NonSerialized]
        public bool gallery_publish_servie;
        public UI2BackendGameModes game_modes;

        /// Désérialise le catalogue et marque les clefs effectivement servies.
        /// Null sur corps vide ou JSON invalide, jamais d'exception remontée.
        public static UI2BackendCapabilities DepuisLeCorps(string corps)
        {
            // A null or empty body gives null without calling JsonUtility.
            if (string.IsNullOrEmpty(corps)) return null;
            UI2BackendCapabilities capacites;
            try
            {
                // JsonUtility raises ArgumentException on malformed JSON. That exception is turned
                // into a null return below.
                capacites = JsonUtility.FromJson<UI2BackendCapabilities>(corps);
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (capacites == null) return null;
            // Each key is checked against the raw body on its own. These flags are set after
            // deserialization and do not change the deserialized values.
            capacites.gallery_servie = UI2BackendContractParser.PorteSesClefs(corps, new string[] { "gallery" });
            capacites.casual_queue_modes_servis = UI2BackendContractParser.PorteSesClefs(corps, new string[] { "casual_queue_modes" });
            capacites.ranked_queue_modes_servis = UI2BackendContractParser.PorteSesClefs(corps, new string[] { "ranked_queue_modes" });
            capacites.gallery_publish_servie = UI2BackendContractParser.PorteSesClefs(corps, new string[] { "gallery_publish" });
            return capacites;
        }
    }
    [Serializable]
    public sealed class UI2BackendCasualQueueModes
    {
        public UI2BackendCasualQueueMode ffa;
        public UI2BackendCasualQueueMode duos;
        public UI2BackendCasualQueueMode trios;
    }
    [Serializable]
    public sealed class UI2BackendCasualQueueMode
    {
        public bool enabled;
        public int players;
        public int team_count;
        public int team_size;
    }

    [Serializable]
    public sealed class UI2BackendGameModes
    {
        public long revision;
        public UI2BackendGameMode casual;
        public UI2BackendGameMode ranked;
        public UI2BackendGameMode custom;
    }

    [Serializable]
    public sealed class UI2BackendGameMode
    {
        public bool closed;
        public string reason_code;
        public string message;
    }
}
