// Stand-in for the game's backend: the casual and ranked queues: tickets, the pairing of searchers of one mode (bots fill a mode's seats after a wait), the ready check, cancel and decline, then the match and each player's join ticket.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed class QueueTicket
    {
        public string Id, Kind, Mode, AccountId, CohortId;
        public byte[] JoinPubkey;
        /// <summary>searching, ready_check, starting, matched, cancelled, declined, ready_check_expired, evicted, completed.</summary>
        public string Status = "searching";
        public DateTime EnqueuedAt = DateTime.UtcNow, SearchStartedAt = DateTime.UtcNow;
        public readonly List<(int Seq, string Kind, DateTime At)> Events = new List<(int, string, DateTime)>();
        public ReadyCheck Check;
        public string Response;
        public HostedMatch Match;
        public JObject Session;

        public void Note(string kind) => Events.Add((Events.Count + 1, kind, DateTime.UtcNow));
        public bool Active => Status == "searching" || Status == "ready_check" || Status == "starting" || Status == "matched";
    }

    public sealed class ReadyCheck
    {
        public string Id;
        public DateTime Deadline;
        public readonly List<QueueTicket> Tickets = new List<QueueTicket>();
        /// <summary>Seats the humans leave free, played by persona bots.</summary>
        public int Personas;
    }

    public sealed partial class Backend
    {
        private readonly Dictionary<string, QueueTicket> tickets = new Dictionary<string, QueueTicket>(StringComparer.Ordinal);
        private static readonly string[] QueueKinds = { "casual", "ranked" };

        private int ReadyCheckSeconds => IntOption("ready-check-seconds", 20);
        /// <summary>After this wait the oldest searcher's group is completed with persona bots (--bot-fill-seconds).</summary>
        private int BotFillSeconds => IntOption("bot-fill-seconds", 15, min: 0);
        private int PresentationSeconds => IntOption("presentation-seconds", 10);

        /// <summary>The mode's seats and teams as /capabilities serves them.</summary>
        private bool TryModeGeometry(string mode, out int players, out int teamCount)
        {
            players = teamCount = 0;
            if (!(CapabilityFlags["casual_queue_modes"]?[mode] is JObject entry) || !(bool)(entry["enabled"] ?? false)) return false;
            players = (int)entry["players"];
            teamCount = (int)entry["team_count"];
            return true;
        }

        [Routes]
        private void QueueRoutes()
        {
            CapabilityFlags["casual_queue"] = true;
            CapabilityFlags["casual_queue_modes"] = new JObject
            {
                ["ffa"] = new JObject { ["enabled"] = true, ["players"] = 6, ["team_count"] = 0, ["team_size"] = 1 },
                ["duos"] = new JObject { ["enabled"] = true, ["players"] = 6, ["team_count"] = 3, ["team_size"] = 2 },
                ["trios"] = new JObject { ["enabled"] = true, ["players"] = 6, ["team_count"] = 2, ["team_size"] = 3 },
            };

            On("POST", "/queue/{kind}", Access.Account, call => JoinQueue(call, call.P("kind")));
            On("GET", "/queue/{kind}/{ticket}", Access.Account, call =>
            {
                QueueTicket ticket = OwnTicket(call);
                if (ticket == null) return Reply.Error(404, "queue_ticket_not_found");
                Matchmake(ticket.Kind, ticket.Mode);
                return Reply.Ok(TicketBody(ticket));
            });
            On("DELETE", "/queue/{kind}/{ticket}", Access.Account, call =>
            {
                QueueTicket ticket = OwnTicket(call);
                if (ticket == null) return Reply.Error(404, "queue_ticket_not_found");
                if (ticket.Status == "searching" || ticket.Status == "ready_check") Withdraw(ticket, "cancelled");
                else if (ticket.Status != "cancelled") return Reply.Error(409, "queue_ticket_not_cancellable");
                return Reply.Ok(TicketBody(ticket));
            });
            On("POST", "/queue/{kind}/{ticket}/ready", Access.Account, call =>
            {
                QueueTicket ticket = OwnTicket(call);
                if (ticket == null) return Reply.Error(404, "queue_ticket_not_found");
                Matchmake(ticket.Kind, ticket.Mode);
                string response = call.Str("response");
                if (ticket.Status != "ready_check" || ticket.Check == null || ticket.Check.Id != call.Str("candidate_id"))
                    return Reply.Error(409, "ready_check_not_open");
                if (response == "accept")
                {
                    ticket.Response = "accept";
                    ticket.Note("ready_accepted");
                }
                else if (response == "decline")
                {
                    ticket.Response = "decline";
                    Withdraw(ticket, "declined");
                }
                else return Reply.Error(422, "ready_response_invalid");
                Matchmake(ticket.Kind, ticket.Mode);
                return Reply.Ok(TicketBody(ticket));
            });
        }

        /// <summary>A new ticket (alone, or following its party's cohort when the body names one).</summary>
        private Reply JoinQueue(Call call, string kind)
        {
            if (!QueueKinds.Contains(kind)) return Reply.Error(404, "queue_not_found");
            byte[] spki = ReadJoinPubkey(call.Str("join_pubkey"));
            if (spki == null) return Reply.Error(422, "join_pubkey_invalid");
            if (call.Int("protocol_version") != ProtocolVersion) return Reply.Error(409, "protocol_version_unsupported");
            string mode = call.Str("mode") ?? "ffa";
            Cohort cohort = CohortById(call.Str("cohort_id"));
            if (call.Str("cohort_id") != null)
            {
                if (cohort == null || cohort.Kind != kind || !cohort.Members.Contains(call.Account.Id) || DateTime.UtcNow > cohort.ExpiresAt)
                    return Reply.Error(404, "party_queue_cohort_not_found");
                mode = cohort.Mode;
            }
            if (!TryModeGeometry(mode, out _, out _)) return Reply.Error(409, "mm_queue_mode_unavailable");
            if (tickets.Values.Any(t => t.AccountId == call.Account.Id && t.Active && t.Status != "matched"))
                return Reply.Error(409, "queue_already_joined");
            var ticket = new QueueTicket { Id = "tkt_" + Hex(24), Kind = kind, Mode = mode, AccountId = call.Account.Id, JoinPubkey = spki, CohortId = cohort?.Id };
            ticket.Note("queued");
            tickets[ticket.Id] = ticket;
            Matchmake(kind, mode);
            return Reply.Ok(TicketBody(ticket));
        }

        private QueueTicket OwnTicket(Call call) =>
            tickets.TryGetValue(call.P("ticket") ?? "", out QueueTicket t) && t.AccountId == call.Account.Id && t.Kind == call.P("kind") ? t : null;

        /// <summary>The player leaves the queue (cancelled or declined): its ready check and its party's cohort go on without it.</summary>
        private void Withdraw(QueueTicket ticket, string status)
        {
            LeaveCheck(ticket);
            ticket.Status = status;
            ticket.Note(status);
            LeaveCohort(ticket, "mm_party_cancelled");
        }

        /// <summary>A ticket leaves its ready check: the others of the check go back to searching, told a peer declined.</summary>
        private static void LeaveCheck(QueueTicket ticket)
        {
            ReadyCheck check = ticket.Check;
            if (check == null) return;
            foreach (QueueTicket other in check.Tickets.Where(o => o != ticket && o.Status == "ready_check"))
            {
                other.Status = "searching";
                other.Check = null;
                other.Response = null;
                other.Note("mm_peer_declined");
            }
            check.Tickets.Clear();
            ticket.Check = null;
        }

        /// <summary>A party member's ticket left: the cohort's other tickets still waiting leave with it, told why.</summary>
        private void LeaveCohort(QueueTicket ticket, string reason)
        {
            Cohort cohort = CohortById(ticket.CohortId);
            if (cohort == null) return;
            cohort.ExpiresAt = DateTime.UtcNow;
            foreach (QueueTicket other in tickets.Values.Where(o => o != ticket && o.CohortId == cohort.Id && (o.Status == "searching" || o.Status == "ready_check")).ToList())
            {
                LeaveCheck(other);
                other.Status = "cancelled";
                other.Note(reason);
            }
        }

        /// <summary>
        /// Moves the tickets of one queue and mode on: expired or complete ready checks, servers that came up or failed,
        /// then a new ready check when the mode's seats are searching (or the oldest searcher waited past the bot fill).
        /// </summary>
        private void Matchmake(string kind, string mode)
        {
            DateTime now = DateTime.UtcNow;
            List<QueueTicket> queue = tickets.Values.Where(t => t.Kind == kind && t.Mode == mode).ToList();
            foreach (ReadyCheck check in queue.Where(t => t.Status == "ready_check" && t.Check != null).Select(t => t.Check).Distinct().ToList())
            {
                if (check.Tickets.All(t => t.Response == "accept")) StartQueuedMatch(check, kind, mode);
                else if (now > check.Deadline)
                {
                    foreach (QueueTicket t in check.Tickets.ToList())
                    {
                        t.Check = null;
                        if (t.Response == "accept") { t.Status = "searching"; t.Response = null; t.Note("mm_peer_timeout"); }
                        else { t.Status = "ready_check_expired"; t.Note("ready_check_expired"); }
                    }
                    foreach (QueueTicket t in check.Tickets.Where(t => t.Status == "ready_check_expired").ToList()) LeaveCohort(t, "mm_party_incomplete");
                    check.Tickets.Clear();
                }
            }
            foreach (QueueTicket t in queue.Where(t => t.Status == "starting"))
            {
                if (t.Match.Status == "starting" && t.Match.Server.Listening) t.Match.Status = "open";
                if (t.Match.Status == "open")
                {
                    Account account = AccountById(t.AccountId);
                    t.Session = SessionFor(t.Match, account, t.JoinPubkey);
                    t.Status = "matched";
                    t.Note("matched");
                }
                else if (!t.Match.Live)
                {
                    t.Status = "searching";
                    t.Match = null;
                    t.Note("mm_start_failed");
                }
            }
            foreach (QueueTicket t in queue.Where(t => t.Status == "matched" && t.Match != null && !t.Match.Live))
            {
                t.Status = "completed";
                t.Note("completed");
            }
            if (!TryModeGeometry(mode, out int seats, out int teamCount)) return;
            // A party's cohort searches as one unit, once every member follows it.
            List<List<QueueTicket>> units = queue.Where(t => t.Status == "searching").GroupBy(t => t.CohortId ?? t.Id)
                .Select(g => g.ToList()).Where(u => u[0].CohortId == null || u.Count == CohortById(u[0].CohortId).Members.Count)
                .OrderBy(u => u.Min(t => t.SearchStartedAt)).ToList();
            if (units.Count == 0) return;
            var chosen = new List<List<QueueTicket>>();
            foreach (List<QueueTicket> unit in units)
                if (PlaceTeams(chosen.Append(unit).ToList(), seats, teamCount) != null) chosen.Add(unit);
            bool full = chosen.Sum(u => u.Count) == seats;
            if (!full && (now - units[0].Min(t => t.SearchStartedAt)).TotalSeconds < BotFillSeconds) return;
            var ready = new ReadyCheck { Id = "cand_" + Hex(16), Deadline = now.AddSeconds(ReadyCheckSeconds) };
            foreach (List<QueueTicket> unit in chosen) ready.Tickets.AddRange(unit);
            foreach (QueueTicket t in ready.Tickets)
            {
                t.Status = "ready_check";
                t.Check = ready;
                t.Response = null;
                t.Note("ready_check");
            }
        }

        /// <summary>
        /// The team of each ticket (in order) when the units fit the mode: a unit keeps to one team, the fullest team
        /// with room first; null when they do not fit. Deathmatch seats are on team 0.
        /// </summary>
        private static List<int> PlaceTeams(List<List<QueueTicket>> units, int seats, int teamCount)
        {
            if (units.Sum(u => u.Count) > seats) return null;
            if (teamCount == 0) return units.SelectMany(u => u).Select(_ => 0).ToList();
            int[] room = Enumerable.Repeat(seats / teamCount, teamCount).ToArray();
            var teams = new List<int>();
            foreach (List<QueueTicket> unit in units.OrderByDescending(u => u.Count))
            {
                int team = Enumerable.Range(0, teamCount).Where(k => room[k] >= unit.Count).OrderBy(k => room[k]).DefaultIfEmpty(-1).First();
                if (team < 0) return null;
                room[team] -= unit.Count;
                foreach (QueueTicket t in unit) teams.Add(team + 1);
            }
            // In the order of the tickets, as the units were given.
            List<QueueTicket> placed = units.OrderByDescending(u => u.Count).SelectMany(u => u).ToList();
            return units.SelectMany(u => u).Select(t => teams[placed.IndexOf(t)]).ToList();
        }

        /// <summary>Every human accepted: the match starts, its server with the matchmade roster.</summary>
        private void StartQueuedMatch(ReadyCheck check, string kind, string mode)
        {
            TryModeGeometry(mode, out int seats, out int teamCount);
            List<List<QueueTicket>> units = check.Tickets.GroupBy(t => t.CohortId ?? t.Id).Select(g => g.ToList()).ToList();
            List<int> humanTeams = PlaceTeams(units, seats, teamCount);
            List<QueueTicket> humans = units.SelectMany(u => u).ToList();
            // Persona bots take the seats left, team by team.
            var teamsLeft = new List<int>();
            for (int team = 1; team <= teamCount; team++)
                for (int free = seats / teamCount - humanTeams.Count(h => h == team); free > 0; free--) teamsLeft.Add(team);
            // Every seat plays its own creature (the launch needs distinct casts): the player's chosen one while free,
            // else the next free one of the cast catalogue.
            var freeCast = new List<string>(CastSlugs());
            var creatures = new string[seats];
            for (int seat = 0; seat < humans.Count; seat++)
            {
                string chosen = AccountById(humans[seat].AccountId).SelectedCreature;
                if (freeCast.Remove(chosen)) creatures[seat] = chosen;
            }
            for (int seat = 0; seat < seats; seat++)
                if (creatures[seat] == null && freeCast.Count > 0) { creatures[seat] = freeCast[0]; freeCast.RemoveAt(0); }
            var roster = new JArray();
            for (int seat = 0; seat < seats; seat++)
            {
                int team = teamCount == 0 ? 0 : seat < humans.Count ? humanTeams[seat] : teamsLeft[seat - humans.Count];
                if (seat < humans.Count)
                {
                    Account account = AccountById(humans[seat].AccountId);
                    roster.Add(new JObject
                    {
                        ["account_id"] = TicketSubject(account), ["display_name"] = account.DisplayName, ["team"] = team, ["creature"] = creatures[seat],
                        ["loadout"] = new JObject
                        {
                            ["creature"] = creatures[seat],
                            ["hats"] = Slot(account, creatures[seat], "hats"), ["glasses"] = Slot(account, creatures[seat], "glasses"),
                            ["shoes"] = Slot(account, creatures[seat], "shoes"), ["boomerangs"] = Slot(account, creatures[seat], "boomerangs"),
                        },
                    });
                }
                else
                {
                    roster.Add(new JObject
                    {
                        ["display_name"] = "Rival" + System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000), ["team"] = team,
                        ["creature"] = creatures[seat],
                        ["persona"] = new JObject
                        {
                            ["id"] = "prs_" + Hex(16), ["brain"] = "scripted", ["level"] = "medium", ["style"] = "balanced",
                            ["react"] = 1000, ["aim"] = 1000, ["err"] = 1000, ["emote"] = 1000,
                            ["seed"] = System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue),
                        },
                    });
                }
            }
            string rosterJson = new JObject { ["team_count"] = teamCount, ["seats"] = roster }.ToString(Formatting.None);
            // With --match-trace (or SOLVEDEX_MATCH_TRACE set for the stand-in) the server records the humans' trace and posts it back.
            string trace = Option("match-trace") != null || Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_TRACE") != null
                ? new JObject
                {
                    ["v"] = 1, ["trace_id"] = "trc_" + Hex(32), ["nature"] = kind, ["scope"] = "players",
                    ["demo_mask"] = (1 << check.Tickets.Count) - 1,
                }.ToString(Formatting.None)
                : null;
            HostedMatch match = NewMatch(AccountById(check.Tickets[0].AccountId), kind, mode, rosterJson, PresentationSeconds, trace);
            foreach (QueueTicket t in check.Tickets)
            {
                match.Players.Add(t.AccountId);
                t.Match = match;
                t.Check = null;
                t.Status = "starting";
                t.Note("starting");
            }
            check.Tickets.Clear();
        }

        /// <summary>The creatures of the cast catalogue in the content store's active release (the one the servers mount).</summary>
        private IEnumerable<string> CastSlugs()
        {
            try
            {
                string store = ContentStorePath;
                string release = System.IO.Path.Combine(store, "releases", System.IO.File.ReadAllText(System.IO.Path.Combine(store, "active")).Trim());
                foreach (string file in System.IO.Directory.GetFiles(release, "HermesCastCatalog.asset.json", System.IO.SearchOption.AllDirectories))
                    return JObject.Parse(System.IO.File.ReadAllText(file))["entries"].Select(e => (string)e["slug"]).ToList();
            }
            catch (Exception) { }
            return new string[0];
        }

        /// <summary>What the player wears in this slot on this creature ("" when nothing).</summary>
        private static string Slot(Account account, string creature, string slot) =>
            account.Equipped.TryGetValue(creature + "/" + slot, out string id) ? id : "";

        private JObject TicketBody(QueueTicket t)
        {
            DateTime now = DateTime.UtcNow;
            ReadyCheck check = t.Status == "ready_check" ? t.Check : null;
            Cohort cohort = CohortById(t.CohortId);
            return JObject.FromObject(new
            {
                ticket_id = t.Id, status = t.Status, queue = t.Kind, mode = t.Mode, server_now = Iso(now),
                enqueued_at = Iso(t.EnqueuedAt), search_started_at = Iso(t.SearchStartedAt),
                waited_seconds = (int)(now - t.SearchStartedAt).TotalSeconds, poll_after_seconds = 1,
                searchers_count = tickets.Values.Count(o => o.Kind == t.Kind && o.Mode == t.Mode && o.Status == "searching"),
                can_cancel = t.Status == "searching" || t.Status == "ready_check",
                events = t.Events.Select(e => new { seq = e.Seq, kind = e.Kind, at = Iso(e.At) }),
                ready_check = check == null ? null : new
                {
                    candidate_id = check.Id, deadline = Iso(check.Deadline), accepted = check.Tickets.Count(o => o.Response == "accept"),
                    total = check.Tickets.Count, my_response = t.Response,
                },
                match = t.Status == "matched" ? t.Session : null,
                cohort_id = cohort?.Id, party_id = cohort?.PartyId, leader = cohort?.Leader,
                party_members = cohort?.Members.Select(m => new { solvedex_id = m, status = SeatStatus(cohort, m) }),
            });
        }
    }
}
