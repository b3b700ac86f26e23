// Stand-in for the game's backend: the account's own reads (/me/wallet, progression, stats, history, rewards, cosmetics, pass, quests, mailbox, ...) computed from what it holds, and the claims of them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed class HistoryEntry
    {
        public string HistoryId, MatchId, Mode = "free_for_all", MapName = "", Result = "placement";
        public int Placement;
        public DateTime OccurredAt = DateTime.UtcNow;
    }

    public sealed class MailItem
    {
        public string Id, Kind = "message", Category = "system", Title = "", Body = "", RewardKind, RewardReference;
        public int RewardAmount;
        public bool Read, Claimed;
        public DateTime SentAt = DateTime.UtcNow;
    }

    public sealed partial class Account
    {
        public int Soft, Premium, GenerationTokens, Xp;
        /// <summary>Items held (cosmetics and rewards), by id, with when they came.</summary>
        public readonly Dictionary<string, DateTime> Owned = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>Equipped item per "creature/slot" (hats, glasses, shoes, boomerangs), with its placement values and each creature's face settings.</summary>
        public readonly Dictionary<string, string> Equipped = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, JToken> Placements = new Dictionary<string, JToken>(StringComparer.Ordinal);
        public readonly Dictionary<string, JToken> FaceSettings = new Dictionary<string, JToken>(StringComparer.Ordinal);
        /// <summary>Equipped reward per group (card, effects, creature, boomerang, emote-wheel, disc-skin, disc-trail) as the client wrote it.</summary>
        public readonly Dictionary<string, JObject> EquippedRewards = new Dictionary<string, JObject>(StringComparer.Ordinal);
        /// <summary>Finished matches (newest last): the play routes add them; stats are computed from them.</summary>
        public readonly List<HistoryEntry> History = new List<HistoryEntry>();
        public readonly List<MailItem> Mailbox = new List<MailItem>();
        public string FirstStepsStatus = "not_started";
        public int FirstStepsStep = 1;
        public bool CombatGuideEnabled = true;
        public int CombatGuideObserved, CombatGuideDismissed;
        public bool? BotTrainingAllowed;
        public string BotTrainingBasis;
        public int BotTrainingTextVersion;
    }

    public sealed partial class Backend
    {
        private const int XpPerLevel = 1000;
        private const int CombatGuideMatchLimit = 3;
        private static readonly string[] CosmeticSlots = { "hats", "glasses", "shoes", "boomerangs" };
        private static readonly Dictionary<string, int> CombatSkills = new Dictionary<string, int> { ["throw"] = 1, ["recall"] = 2, ["dash"] = 4, ["melee"] = 8 };

        [Routes]
        private void ProfileRoutes()
        {
            foreach (string flag in new[] { "inventory", "economy", "season", "profile_stats", "match_history", "social_mailbox" })
                CapabilityFlags[flag] = true;

            On("GET", "/me/wallet", Access.Account, call => Reply.Ok(Wallet(call.Account)));
            On("GET", "/me/progression", Access.Account, call =>
            {
                int xp = call.Account.Xp, level = 1 + xp / XpPerLevel;
                return Reply.Ok(new { xp, level, next_level_xp = level * XpPerLevel });
            });
            On("GET", "/me/stats", Access.Account, call => Reply.Ok(Stats(call.Account)));
            On("GET", "/me/match-history", Access.Account, call =>
            {
                int page = Math.Max(1, call.QInt("page", 1)), size = Math.Clamp(call.QInt("page_size", 20), 1, 100);
                List<HistoryEntry> all = Enumerable.Reverse(call.Account.History).ToList();
                var items = all.Skip((page - 1) * size).Take(size).Select(h => new
                {
                    history_id = h.HistoryId, match_id = h.MatchId, mode = h.Mode, map_name = h.MapName, placement = h.Placement,
                    result = h.Result, occurred_at = Iso(h.OccurredAt),
                });
                return Reply.Ok(new { items, page, page_size = size, total = all.Count });
            });

            On("GET", "/me/inventory", Access.Account, call =>
                Reply.Ok(new JArray(call.Account.Owned.Select(o => new JObject { ["item_id"] = o.Key, ["title"] = o.Key, ["acquired_at"] = Iso(o.Value) }))));
            On("GET", "/me/cosmetics", Access.Account, call =>
            {
                Account a = call.Account;
                string creature = call.Q("creature_id") ?? "";
                var placements = new JObject();
                foreach (string slot in CosmeticSlots)
                    if (a.Placements.TryGetValue(creature + "/" + slot, out JToken v)) placements[slot] = v.DeepClone();
                return Reply.Ok(new
                {
                    items = a.Owned.Keys.Select(id => new { id, owned = true, equipped = CosmeticSlots.Any(s => a.Equipped.TryGetValue(creature + "/" + s, out string e) && e == id), retired = false }),
                    placements,
                    face_settings = a.FaceSettings.TryGetValue(creature, out JToken face) ? face.DeepClone() : null,
                });
            });
            On("POST", "/me/cosmetics/{item}/equip", Access.Account, call =>
            {
                string item = call.P("item"), slot = call.Str("slot"), creature = call.Str("creature_id") ?? "";
                if (!call.Account.Owned.ContainsKey(item)) return Reply.Error(403, "cosmetic_not_owned");
                if (string.IsNullOrEmpty(slot) || !CosmeticSlots.Contains(slot)) return Reply.Error(422, "cosmetic_slot_unknown");
                call.Account.Equipped[creature + "/" + slot] = item;
                call.Account.Placements.Remove(creature + "/" + slot);
                return Reply.Ok(new { equip_id = "eqp_" + Hex(32), creature_id = creature, slot, cosmetic_id = item, equipped_at = Iso(DateTime.UtcNow), idempotent_replay = false });
            });
            On("POST", "/me/cosmetics/slots/{slot}/unequip", Access.Account, call =>
            {
                string slot = call.P("slot"), creature = call.Str("creature_id") ?? "";
                if (!call.Account.Equipped.Remove(creature + "/" + slot)) return Reply.Error(409, "cosmetic_not_equipped");
                call.Account.Placements.Remove(creature + "/" + slot);
                return Reply.Ok(new { equip_id = "eqp_" + Hex(32), creature_id = creature, slot, unequipped_at = Iso(DateTime.UtcNow), idempotent_replay = false });
            });
            On("PUT", "/me/creatures/{creature}/cosmetic-placements", Access.Account, call =>
            {
                string creature = call.P("creature");
                if (!(call.Body["placements"] is JObject asked)) return Reply.Error(422, "invalid_placement");
                foreach (JProperty p in asked.Properties())
                {
                    if (!CosmeticSlots.Contains(p.Name) || !(p.Value["values"] is JArray)) return Reply.Error(422, "invalid_placement");
                    if (!call.Account.Equipped.TryGetValue(creature + "/" + p.Name, out string on) || on != (string)p.Value["cosmetic_id"])
                        return Reply.Error(409, "cosmetic_not_equipped");
                }
                foreach (JProperty p in asked.Properties()) call.Account.Placements[creature + "/" + p.Name] = p.Value["values"].DeepClone();
                return Reply.Ok(new { creature_id = creature, placements = asked });
            });
            On("PUT", "/me/creatures/{creature}/face-settings", Access.Account, call =>
            {
                if (!(call.Body["face"] is JObject face) || face.Properties().Count() != 3 || face.Properties().Any(p => !(p.Value is JArray v) || v.Count != 5))
                    return Reply.Error(422, "invalid_face_settings");
                call.Account.FaceSettings[call.P("creature")] = face.DeepClone();
                return Reply.Ok(new { creature_id = call.P("creature"), face_settings = face });
            });

            On("GET", "/me/rewards", Access.Account, call => Reply.Ok(Rewards(call.Account)));
            foreach (string group in new[] { "card", "effects", "creature", "boomerang", "emote-wheel", "disc-skin", "disc-trail" })
            {
                string g = group;
                On("PUT", "/me/rewards/" + g, Access.Account, call =>
                {
                    // Every item named in the body must be held.
                    foreach (JToken v in call.Body.Descendants().Where(t => t.Type == JTokenType.String))
                        if (((string)v).Length > 0 && !call.Account.Owned.ContainsKey((string)v)) return Reply.Error(403, "reward_not_owned");
                    call.Account.EquippedRewards[g] = call.Body;
                    return Reply.Ok(new { equipped = Equipped(call.Account) });
                });
            }
            On("GET", "/rewards/catalog", Access.Account, call => Reply.Ok(new { items = new object[0], studio_cosmetics = new object[0] }));
            On("GET", "/profiles/{id}/card", Access.Account, call =>
            {
                Account other = AccountById(call.P("id"));
                if (other == null) return Reply.Error(404, "profile_not_found");
                return Reply.Ok(new { account_id = other.Id, card = Equipped(other)["card"] });
            });

            // No season is running and no quest, achievement or return calendar is set up: each reads as served and empty.
            On("GET", "/me/pass", Access.Account, call => Reply.Ok(new { season = (object)null, active = false }));
            On("POST", "/me/pass/claim/{tier}", Access.Account, call => Reply.Error(409, "season_not_active"));
            On("POST", "/me/pass/prestige/{level}/claim", Access.Account, call => Reply.Error(409, "season_not_active"));
            On("POST", "/season/pass/purchase", Access.Account, call => Reply.Error(409, "season_not_active"));
            On("GET", "/me/quests", Access.Account, call => Reply.Ok(new { items = new object[0] }));
            On("POST", "/me/quests/{key}/claim", Access.Account, call => Reply.Error(404, "quest_not_found"));
            On("GET", "/me/achievements", Access.Account, call => Reply.Ok(new { families = new object[0] }));
            On("POST", "/me/achievements/{id}/tiers/{tier}/claim", Access.Account, call => Reply.Error(404, "achievement_not_found"));
            On("GET", "/me/return-calendar", Access.Account, call => Reply.Ok(new
            {
                active = false, status = "inactive", program_id = (string)null, server_time = Iso(DateTime.UtcNow), triggered_at = (string)null,
                expires_at = (string)null, next_claim_at = (string)null, claimed_rewards = 0, next_reward_index = (int?)null, rewards = new object[0],
            }));
            On("POST", "/me/return-calendar/claim", Access.Account, call => Reply.Error(409, "return_calendar_inactive"));
            On("GET", "/announcements", Access.Public, call => Reply.Ok(new { active = false, message = "", severity = "info", expires_at = (string)null }));

            On("GET", "/me/mailbox", Access.Account, call =>
            {
                int page = Math.Max(1, call.QInt("page", 1));
                const int size = 20;
                List<MailItem> all = Enumerable.Reverse(call.Account.Mailbox).ToList();
                var items = all.Skip((page - 1) * size).Take(size).Select(m => new
                {
                    id = m.Id, kind = m.Kind, category = m.Category, title = m.Title, body = m.Body, read = m.Read, claimed = m.Claimed,
                    reward = m.RewardKind == null ? null : new { kind = m.RewardKind, reference = m.RewardReference, amount = m.RewardAmount },
                    sent_at = Iso(m.SentAt),
                });
                return Reply.Ok(new { items, page, has_next = all.Count > page * size });
            });
            On("GET", "/me/mailbox/summary", Access.Account, call => Reply.Ok(new
            {
                total = call.Account.Mailbox.Count, unread = call.Account.Mailbox.Count(m => !m.Read),
                unclaimed = call.Account.Mailbox.Count(m => m.RewardKind != null && !m.Claimed),
            }));
            On("POST", "/me/mailbox/{id}/read", Access.Account, call =>
            {
                MailItem m = call.Account.Mailbox.FirstOrDefault(x => x.Id == call.P("id"));
                if (m == null) return Reply.Error(404, "mail_not_found");
                m.Read = true;
                return Reply.Ok(new { id = m.Id, read = true });
            });
            On("POST", "/me/mailbox/{id}/claim", Access.Account, call =>
            {
                Account a = call.Account;
                MailItem m = a.Mailbox.FirstOrDefault(x => x.Id == call.P("id"));
                if (m == null) return Reply.Error(404, "mail_not_found");
                if (m.RewardKind == null) return Reply.Error(409, "mail_has_no_reward");
                if (m.Claimed) return Reply.Error(409, "already_claimed");
                m.Claimed = m.Read = true;
                if (m.RewardKind == "soft") a.Soft += m.RewardAmount;
                else if (m.RewardKind == "premium") a.Premium += m.RewardAmount;
                else if (m.RewardReference != null) a.Owned[m.RewardReference] = DateTime.UtcNow;
                return Reply.Ok(new { id = m.Id, claimed = true, reward = new { kind = m.RewardKind, reference = m.RewardReference, amount = m.RewardAmount }, balances = Wallet(a)["balances"] });
            });

            On("GET", "/me/first-steps", Access.Account, call => Reply.Ok(FirstSteps(call.Account)));
            On("POST", "/me/first-steps", Access.Account, call =>
            {
                Account a = call.Account;
                int step = call.Int("step") ?? 0;
                if (step < 1) return Reply.Error(422, "step_invalid");
                switch (call.Str("action"))
                {
                    case "start": case "progress": if (a.FirstStepsStatus != "completed") a.FirstStepsStatus = "in_progress"; break;
                    case "complete": a.FirstStepsStatus = "completed"; break;
                    case "skip": if (a.FirstStepsStatus != "completed") a.FirstStepsStatus = "skipped"; break;
                    default: return Reply.Error(422, "action_invalid");
                }
                a.FirstStepsStep = step;
                return Reply.Ok(FirstSteps(a));
            });

            On("GET", "/me/combat-guide", Access.Account, call => Reply.Ok(CombatGuide(call.Account)));
            On("POST", "/me/combat-guide", Access.Account, call =>
            {
                Account a = call.Account;
                string action = call.Str("action");
                if (action == "enable")
                {
                    bool? enabled = call.Bool("enabled");
                    if (enabled == null) return Reply.Error(422, "enabled_required");
                    a.CombatGuideEnabled = enabled.Value;
                }
                else if ((action == "observe" || action == "dismiss") && CombatSkills.TryGetValue(call.Str("skill") ?? "", out int bit))
                {
                    if (action == "observe") a.CombatGuideObserved |= bit; else a.CombatGuideDismissed |= bit;
                }
                else return Reply.Error(422, "action_invalid");
                return Reply.Ok(CombatGuide(a));
            });

            On("GET", "/me/bot-training", Access.Account, call => Reply.Ok(BotTraining(call.Account)));
            On("PUT", "/me/bot-training", Access.Account, call =>
            {
                bool? allowed = call.Bool("allowed");
                int version = call.Int("text_version") ?? 0;
                if (allowed == null || version < 1) return Reply.Error(422, "bot_training_invalid");
                call.Account.BotTrainingAllowed = allowed;
                call.Account.BotTrainingTextVersion = version;
                call.Account.BotTrainingBasis = string.IsNullOrEmpty(call.Str("source")) ? "player_choice" : call.Str("source");
                return Reply.Ok(BotTraining(call.Account));
            });
        }

        public static JObject Wallet(Account a) =>
            JObject.FromObject(new { balances = new { soft = a.Soft, premium = a.Premium, generation_token = a.GenerationTokens } });

        private static object Stats(Account a)
        {
            List<HistoryEntry> ffa = a.History.Where(h => h.Mode == "free_for_all").ToList(), squads = a.History.Where(h => h.Mode == "squads").ToList();
            int top1 = ffa.Count(h => h.Placement == 1), wins = squads.Count(h => h.Result == "squad_win");
            return new
            {
                free_for_all = new { matches = ffa.Count, top_1 = top1, podiums = ffa.Count(h => h.Placement >= 1 && h.Placement <= 3), win_rate = ffa.Count == 0 ? 0f : (float)top1 / ffa.Count },
                squads = new { matches = squads.Count, team_wins = wins, win_rate = squads.Count == 0 ? 0f : (float)wins / squads.Count },
            };
        }

        /// <summary>What the account wears, from the bodies it last wrote per group (PUT /me/rewards/{group}).</summary>
        private static JObject Equipped(Account a)
        {
            JToken Written(string group, string field) => a.EquippedRewards.TryGetValue(group, out JObject body) ? body[field]?.DeepClone() : null;
            JObject Group(string group, params string[] fields)
            {
                var o = new JObject();
                foreach (string f in fields) o[f] = Written(group, f) ?? "";
                return o;
            }
            return new JObject
            {
                ["card"] = Group("card", "icon", "frame", "banner", "title", "medal", "palette"),
                ["effects"] = Group("effects", "aura", "dash_trail", "spawn_effect", "victory_effect", "palette"),
                ["creature"] = Group("creature", "faceplate"),
                ["boomerang"] = Written("boomerang", "boomerang"),
                ["emote_wheel"] = Written("emote-wheel", "slots") ?? new JArray(),
                ["disc_skin"] = Written("disc-skin", "disc_skin"),
                ["disc_trail"] = Written("disc-trail", "disc_trail"),
            };
        }

        private static object Rewards(Account a) => new
        {
            owned = a.Owned.Select(o => new { id = o.Key, kind = "cosmetic", source = "shop", retired = false, animated = false, acquired_at = Iso(o.Value) }),
            equipped = Equipped(a),
            portrait_icons = new string[0],
        };

        private static object FirstSteps(Account a) => new { version = 1, status = a.FirstStepsStatus, step = a.FirstStepsStep };

        private static object CombatGuide(Account a)
        {
            int played = a.History.Count;
            return new
            {
                version = 1, enabled = a.CombatGuideEnabled, eligible = played < CombatGuideMatchLimit, observed_mask = a.CombatGuideObserved,
                dismissed_mask = a.CombatGuideDismissed, matches_played = played, match_limit = CombatGuideMatchLimit,
            };
        }

        private static object BotTraining(Account a) => new
        {
            allowed = a.BotTrainingAllowed, basis = a.BotTrainingAllowed == null ? null : a.BotTrainingBasis,
            text_version = a.BotTrainingAllowed == null ? (int?)null : a.BotTrainingTextVersion, current_text_version = 1,
        };
    }
}
