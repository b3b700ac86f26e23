// Stand-in for the game's backend: the party's queue: the leader opens a cohort for the party, each member follows it with its own ticket, and the cohort is matched as one group on one team.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed class Cohort
    {
        public string Id, PartyId, Leader, Kind, Mode;
        public readonly List<string> Members = new List<string>();
        public DateTime CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(2);
    }

    public sealed partial class Backend
    {
        private readonly Dictionary<string, Cohort> cohorts = new Dictionary<string, Cohort>(StringComparer.Ordinal);

        public Cohort CohortById(string id) => id != null && cohorts.TryGetValue(id, out Cohort c) ? c : null;

        /// <summary>The member's seat in the cohort: its ticket's status, or pending while it has not followed.</summary>
        private string SeatStatus(Cohort cohort, string member) =>
            tickets.Values.Where(t => t.CohortId == cohort.Id && t.AccountId == member).OrderByDescending(t => t.EnqueuedAt)
                .Select(t => t.Status).FirstOrDefault() ?? "pending";

        /// <summary>A cohort still gathering or searching (none of its tickets has left).</summary>
        private Cohort OpenCohort(Party party, string kind) =>
            cohorts.Values.FirstOrDefault(c => c.PartyId == party.Id && c.Kind == kind && DateTime.UtcNow < c.ExpiresAt
                && c.Members.All(m => SeatStatus(c, m) == "pending" || tickets.Values.Any(t => t.CohortId == c.Id && t.AccountId == m && t.Active)));

        private object CohortBody(Cohort c)
        {
            QueueTicket lead = tickets.Values.FirstOrDefault(t => t.CohortId == c.Id && t.AccountId == c.Leader);
            DateTime now = DateTime.UtcNow;
            return new
            {
                cohort_id = c.Id, party_id = c.PartyId, leader = c.Leader, queue = c.Kind, mode = c.Mode, protocol_version = ProtocolVersion,
                state = c.Members.All(m => SeatStatus(c, m) != "pending") ? "queued" : "assembling",
                status = lead?.Status ?? "searching", can_cancel = c.Leader != null, server_now = Iso(now), expires_at = Iso(c.ExpiresAt),
                search_started_at = Iso(c.CreatedAt), waited_seconds = (int)(now - c.CreatedAt).TotalSeconds, expected_size = c.Members.Count,
                members = c.Members.Select(m => new { solvedex_id = m, status = SeatStatus(c, m) }),
            };
        }

        [Routes]
        private void PartyQueueRoutes()
        {
            On("GET", "/queue/{kind}/party", Access.Account, call =>
            {
                Party party = PartyOf(call.Account.Id);
                Cohort cohort = party == null ? null : OpenCohort(party, call.P("kind"));
                return cohort == null ? Reply.Error(404, "party_queue_cohort_not_found") : Reply.Ok(CohortBody(cohort));
            });
            On("POST", "/queue/{kind}/party", Access.Full, call =>
            {
                string kind = call.P("kind");
                Party party = PartyOf(call.Account.Id);
                if (party == null) return Reply.Error(409, "party_not_found");
                if (party.Leader != call.Account.Id) return Reply.Error(403, "party_leader_required");
                string mode = call.Str("mode") ?? "ffa";
                if (!TryModeGeometry(mode, out int seats, out int teamCount)) return Reply.Error(409, "mm_queue_mode_unavailable");
                if (party.Members.Count > (teamCount == 0 ? seats : seats / teamCount)) return Reply.Error(409, "party_too_large_for_mode");
                if (OpenCohort(party, kind) != null) return Reply.Error(409, "queue_already_joined");
                var cohort = new Cohort { Id = "coh_" + Hex(24), PartyId = party.Id, Leader = party.Leader, Kind = kind, Mode = mode };
                cohort.Members.AddRange(party.Members);
                cohorts[cohort.Id] = cohort;
                call.Body["cohort_id"] = cohort.Id;
                Reply reply = JoinQueue(call, kind);
                if (reply.Status == 200)
                    foreach (string m in party.Members.Where(m => m != party.Leader)) Nudge(m, "party", "queue_opened", cohort.Id);
                return reply;
            });
        }
    }
}
