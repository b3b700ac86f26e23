// Stand-in for the game's backend: hosted matches (custom ones made by /matches/create and joined by code, queued ones made by the matchmaker), their join and rejoin tickets, end, abandon and closure.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed class HostedMatch
    {
        public string Id, Code, SessionId, Mode = "custom", Queue, OwnerId, IdempotencyKey;
        /// <summary>starting (server not listening yet), open, closing (the server reported its close), closed, failed.</summary>
        public string Status = "starting";
        public string CloseReason = "";
        /// <summary>Accounts that hold a seat (by 36-char id).</summary>
        public readonly List<string> Players = new List<string>();
        public DateTime CreatedAt = DateTime.UtcNow, ExpiresAt;
        public DedicatedServer Server;
        /// <summary>What the server posted back (route and body), checked with the attestation secret.</summary>
        public readonly List<(string Route, JToken Body)> Reports = new List<(string, JToken)>();
        public bool Live => Status == "starting" || Status == "open";
    }

    public sealed partial class Backend
    {
        private readonly Dictionary<string, HostedMatch> matches = new Dictionary<string, HostedMatch>(StringComparer.Ordinal);
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public HostedMatch MatchById(string id) => id != null && matches.TryGetValue(id, out HostedMatch m) ? m : null;

        /// <summary>The match the route names, when the caller holds a seat in it.</summary>
        private HostedMatch SeatedMatch(Call call) => MatchById(call.P("id")) is HostedMatch m && m.Players.Contains(call.Account.Id) ? m : null;

        /// <summary>A new match and its server (roster null: a custom lobby).</summary>
        public HostedMatch NewMatch(Account owner, string queue, string mode, string rosterJson, int presentationSeconds, string traceMarker = null)
        {
            var match = new HostedMatch
            {
                Id = "mth_" + Hex(32), SessionId = "ses_" + Hex(24), Queue = queue, Mode = mode ?? "custom", OwnerId = owner?.Id,
                ExpiresAt = DateTime.UtcNow.AddHours(1),
            };
            do match.Code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
            while (matches.Values.Any(m => m.Live && m.Code == match.Code));
            matches[match.Id] = match;
            match.Server = StartServer(match, rosterJson, presentationSeconds, traceMarker);
            if (match.Server == null) match.Status = "failed";
            return match;
        }

        /// <summary>Called under Gate when a server process ends: its match is over.</summary>
        private void ServerExited(HostedMatch match)
        {
            if (match.Status == "starting") match.Status = "failed";
            else if (match.Live || match.Status == "closing") match.Status = "closed";
            if (match.CloseReason.Length == 0) match.CloseReason = "server-exited";
            Monitor.PulseAll(Gate);
        }

        /// <summary>Ends a match: its server process is stopped.</summary>
        public void CloseMatch(HostedMatch match, string reason)
        {
            if (match.Status != "failed") match.Status = "closed";
            if (match.CloseReason.Length == 0) match.CloseReason = reason;
            StopServer(match.Server);
        }

        /// <summary>Waits (Gate released meanwhile) until the match's server listens or fails, for at most the given time.</summary>
        private bool AwaitServer(HostedMatch match, TimeSpan limit)
        {
            DateTime until = DateTime.UtcNow + limit;
            while (match.Status == "starting" && !(match.Server?.Listening ?? false) && DateTime.UtcNow < until)
                Monitor.Wait(Gate, TimeSpan.FromMilliseconds(200));
            if (match.Status == "starting" && match.Server != null && match.Server.Listening) match.Status = "open";
            return match.Status == "open";
        }

        private static object Endpoint(HostedMatch match) => new { host = "127.0.0.1", port = match.Server.Port };
        private static object Identity(HostedMatch match) => new { certificate = match.Server.Certificate, name = match.Server.Name };

        public string TicketFor(HostedMatch match, Account account, byte[] spki) =>
            MintJoinTicket(match.Id, TicketSubject(account), spki, account.DisplayName, DateTime.UtcNow);

        /// <summary>The session a client joins: code, endpoint and its own join ticket.</summary>
        public JObject SessionFor(HostedMatch match, Account account, byte[] spki) => JObject.FromObject(new
        {
            code = match.Code, match_id = match.Id, endpoint = Endpoint(match), protocol_version = ProtocolVersion.ToString(),
            expires_at = Iso(DateTime.UtcNow.AddSeconds(JoinTicketSeconds)), join_ticket = TicketFor(match, account, spki),
            server_identity = Identity(match),
        });

        [Routes]
        private void MatchRoutes()
        {
            CapabilityFlags["features"] = new JObject { ["online_matches"] = true };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => StopAllServers();

            On("POST", "/matches/create", Access.Account, call =>
            {
                byte[] spki = ReadJoinPubkey(call.Str("join_pubkey"));
                if (spki == null) return Reply.Error(422, "join_pubkey_invalid");
                if (call.Int("protocol_version") != ProtocolVersion) return Reply.Error(409, "protocol_version_unsupported");
                HostedMatch match = NewMatch(call.Account, null, "custom", null, 0);
                match.IdempotencyKey = call.IdempotencyKey;
                match.Players.Add(call.Account.Id);
                if (!AwaitServer(match, TimeSpan.FromSeconds(20)))
                {
                    CloseMatch(match, "server-start-failed");
                    return Reply.Error(503, "match_server_unavailable");
                }
                return Reply.Ok(new
                {
                    match_id = match.Id, code = match.Code, endpoint = Endpoint(match), session_id = match.SessionId,
                    expires_at = Iso(match.ExpiresAt), ttl_seconds = (int)(match.ExpiresAt - DateTime.UtcNow).TotalSeconds,
                    join_ticket = TicketFor(match, call.Account, spki), server_identity = Identity(match),
                });
            });
            On("POST", "/matches/create/abandon", Access.Account, call =>
            {
                HostedMatch match = matches.Values.FirstOrDefault(m => m.OwnerId == call.Account.Id && m.Queue == null
                    && m.IdempotencyKey != null && m.IdempotencyKey == call.IdempotencyKey);
                if (match == null) return Reply.Ok(new { state = "pending" });
                if (!match.Live) return Reply.Ok(new { state = "ended" });
                CloseMatch(match, "abandoned");
                return Reply.Ok(new { state = "abandoned" });
            });
            On("POST", "/sessions/resolve/{code}", Access.Account, call =>
            {
                byte[] spki = ReadJoinPubkey(call.Str("join_pubkey"));
                if (spki == null) return Reply.Error(422, "join_pubkey_invalid");
                string code = (call.P("code") ?? "").Trim().ToUpperInvariant();
                HostedMatch match = matches.Values.FirstOrDefault(m => m.Live && m.Queue == null && m.Code == code);
                if (match == null) return Reply.Error(404, "session_not_found");
                if (!AwaitServer(match, TimeSpan.FromSeconds(20))) return Reply.Error(503, "match_server_unavailable");
                if (!match.Players.Contains(call.Account.Id)) match.Players.Add(call.Account.Id);
                return Reply.Ok(SessionFor(match, call.Account, spki));
            });
            On("GET", "/matches/active", Access.Account, call =>
            {
                HostedMatch match = matches.Values.Where(m => m.Status == "open" && m.Players.Contains(call.Account.Id))
                    .OrderByDescending(m => m.CreatedAt).FirstOrDefault();
                if (match == null) return Reply.NoContent();
                return Reply.Ok(new { match_id = match.Id, endpoint = Endpoint(match), protocol_version = ProtocolVersion, mode = match.Mode });
            });
            On("POST", "/matches/{id}/rejoin-ticket", Access.Account, call =>
            {
                HostedMatch match = SeatedMatch(call);
                if (match == null) return Reply.Error(404, "match_not_found");
                if (match.Status != "open") return Reply.Error(409, "match_not_active");
                byte[] spki = ReadJoinPubkey(call.Str("join_pubkey"));
                if (spki == null) return Reply.Error(422, "join_pubkey_invalid");
                return Reply.Ok(new
                {
                    match_id = match.Id, endpoint = Endpoint(match), protocol_version = ProtocolVersion, mode = match.Mode,
                    join_ticket = TicketFor(match, call.Account, spki), ticket_ttl_seconds = JoinTicketSeconds, server_identity = Identity(match),
                });
            });
            On("POST", "/matches/{id}/end", Access.Account, call =>
            {
                HostedMatch match = SeatedMatch(call);
                if (match == null) return Reply.Error(404, "match_not_found");
                if (match.OwnerId != call.Account.Id) return Reply.Error(403, "match_not_owner");
                if (match.Live) CloseMatch(match, "ended");
                return Reply.Ok(new { match_id = match.Id, state = "ended" });
            });
            On("GET", "/matches/{id}/closure", Access.Account, call =>
            {
                HostedMatch match = SeatedMatch(call);
                if (match == null) return Reply.Error(404, "match_not_found");
                return Reply.Ok(new { match_id = match.Id, status = match.Live ? "open" : "closed", reason = match.Live ? "" : match.CloseReason });
            });
        }
    }
}
