// Stand-in for the game's backend: the scope it serves (GET /capabilities), what is off there, and the realtime topics that scope opens.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        /// <summary>The flags served by /capabilities. Each file switches on what it serves in its [Routes] method; the rest stays off.</summary>
        public readonly JObject CapabilityFlags = new JObject
        {
            // Needs an outside sign-in provider, a mail service, the creation generation service or real payments: never served here.
            ["social_login"] = false, ["social_providers"] = new JArray(), ["email_service"] = false, ["email_login_code"] = false,
            ["email_account_link"] = false, ["character_generation"] = false, ["player_creation_v1"] = false, ["real_money"] = false,
            ["gallery"] = false, ["gallery_publish"] = false, ["shop_gifting"] = false,
            ["cross_account_character_packages"] = false, ["cross_account_cosmetic_packages"] = false,
        };

        /// <summary>Realtime topics and the capability each needs (the client counts a topic only when both agree).</summary>
        private static readonly (string Topic, string Capability)[] TopicCapabilities =
        {
            ("mailbox", "social_mailbox"), ("chat", "dm"), ("friends", "social_friends"), ("party", "party"),
            ("invitations", "social_invitations"), ("creations", "player_creation_v1"), ("appearance", null), ("capabilities", null),
        };

        private bool Flag(string name) => CapabilityFlags[name] != null && CapabilityFlags[name].Type == JTokenType.Boolean && (bool)CapabilityFlags[name];

        public string[] RealtimeTopics()
        {
            var topics = new List<string>();
            foreach ((string topic, string capability) in TopicCapabilities)
                if (capability == null || Flag(capability)) topics.Add(topic);
            return topics.ToArray();
        }

        [Routes]
        private void CapabilityRoutes()
        {
            // Custom matches are hosted and joined by code through /matches/create and /sessions/resolve (Matches.cs).
            CapabilityFlags["matchmaking_custom"] = true;
            CapabilityFlags["session_directory"] = true;
            On("GET", "/capabilities", Access.Public, call => Reply.Ok(CapabilityFlags));
            On("GET", "/health", Access.Public, call => Reply.Ok(new { status = "ok" }));
        }
    }
}
