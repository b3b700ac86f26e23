// Stand-in for the game's backend: what the dedicated servers post back (results, logs, seat events, network summary, closing, trace, replay), each checked with the attestation secret and kept; results go to the players' history.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        /// <summary>After its closing report a server has this long to post the rest, then it is ended.</summary>
        private int ClosingGraceSeconds => IntOption("closing-grace-seconds", 30, min: 0);

        /// <summary>
        /// A signed body {fields...,"attestation":{"version","signature"}} is checked against the HMAC of its canonical
        /// form {"domain":D,fields...}. The match it names must be one of this stand-in's.
        /// </summary>
        private HostedMatch SignedReport(Call call, string domain, out Reply refused)
        {
            refused = null;
            string raw = call.RawBody;
            int cut = raw.LastIndexOf(",\"attestation\":{", StringComparison.Ordinal);
            HostedMatch match = MatchById(call.Str("match_id"));
            string signature = (string)call.Body["attestation"]?["signature"];
            if (cut < 1 || !raw.StartsWith("{", StringComparison.Ordinal) || match == null
                || !AttestationMatches(Encoding.UTF8.GetBytes("{\"domain\":\"" + domain + "\"," + raw.Substring(1, cut - 1) + "}"), signature))
            {
                Console.WriteLine("SOLVEDEX_BACKEND refused " + call.Path + ": attestation does not match");
                refused = Reply.Error(401, "attestation_invalid");
                return null;
            }
            call.Body.Remove("attestation");
            match.Reports.Add((call.Path, call.Body));
            Console.WriteLine("SOLVEDEX_BACKEND kept " + call.Path + " match=" + match.Id + " " + call.Body.ToString(Newtonsoft.Json.Formatting.None));
            return match;
        }

        private Reply Keep(Call call, string domain)
        {
            SignedReport(call, domain, out Reply refused);
            return refused ?? Reply.Ok(new { accepted = true });
        }

        [Routes]
        private void ServerReportRoutes()
        {
            On("POST", "/server/match-logs", Access.Public, call => Keep(call, "solvedex.match-log.v1"));
            On("POST", "/server/match-seat-events", Access.Public, call => Keep(call, "solvedex.match-seat-event.v1"));
            On("POST", "/server/match-network", Access.Public, call => Keep(call, "solvedex.match-network.v1"));
            On("POST", "/server/match-transport", Access.Public, call => Keep(call, "solvedex.server-match-transport.v1"));
            On("POST", "/server/match-closing", Access.Public, call =>
            {
                HostedMatch match = SignedReport(call, "solvedex.server-match-closing.v1", out Reply refused);
                if (match == null) return refused;
                match.CloseReason = call.Str("reason") ?? "";
                if (match.Live) match.Status = "closing";
                // The server is ended if it is still there once the grace has passed.
                DedicatedServer server = match.Server;
                new Timer(_ => StopServer(server), null, ClosingGraceSeconds * 1000, Timeout.Infinite);
                return Reply.Ok(new { accepted = true });
            });
            On("POST", "/server/match-results", Access.Public, call =>
            {
                HostedMatch match = SignedReport(call, "solvedex.match-result.v1", out Reply refused);
                if (match == null) return refused;
                bool teams = match.Mode == "duos" || match.Mode == "trios";
                DateTime occurred = DateTime.TryParse(call.Str("finished_at"), out DateTime at) ? at.ToUniversalTime() : DateTime.UtcNow;
                foreach (JToken p in call.Body["participants"] ?? new JArray())
                {
                    if ((string)p["participant_type"] != "human") continue;
                    string id = (string)p["participant_id"];
                    Account account = Accounts.Values.FirstOrDefault(a => a.TicketSubject == id || a.Id == id);
                    if (account == null || account.History.Any(h => h.MatchId == match.Id)) continue;
                    int placement = (int?)p["placement"] ?? 0;
                    account.History.Add(new HistoryEntry
                    {
                        HistoryId = "hst_" + Hex(24), MatchId = match.Id, Mode = teams ? "squads" : "free_for_all", Placement = placement,
                        Result = teams ? (placement == 1 ? "squad_win" : "squad_loss") : "placement",
                        OccurredAt = occurred,
                    });
                }
                return Reply.Ok(new { accepted = true, match_id = match.Id });
            });
            On("POST", "/server/match-traces", Access.Public, call =>
            {
                // The trace is binary: its headers carry the match, the trace id, the digest and the signature.
                byte[] body = call.RawBytes;
                HostedMatch match = MatchById(call.Header("X-SOLVEDEX-Match-Id"));
                string traceId = call.Header("X-SOLVEDEX-Trace-Id") ?? "", sha = call.Header("X-SOLVEDEX-Trace-Sha256") ?? "";
                string attestation = call.Header("X-SOLVEDEX-Trace-Attestation") ?? "";
                string canonical = "solvedex-match-trace-v1\n" + match?.Id + "\n" + traceId + "\n" + sha + "\n" + body.Length + "\n";
                if (match == null || !attestation.StartsWith("hmac-sha256-trace-v1:", StringComparison.Ordinal)
                    || Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant() != sha
                    || !AttestationMatches(Encoding.ASCII.GetBytes(canonical), attestation.Substring("hmac-sha256-trace-v1:".Length)))
                    return Reply.Error(401, "attestation_invalid");
                string file = Path.Combine(ServerLogRoot, match.Id + "." + Path.GetFileName(traceId) + ".trace");
                File.WriteAllBytes(file, body);
                match.Reports.Add((call.Path, new JObject { ["trace_id"] = traceId, ["bytes"] = body.Length, ["file"] = file }));
                Console.WriteLine("SOLVEDEX_BACKEND kept trace match=" + match.Id + " trace=" + traceId + " bytes=" + body.Length + " file=" + file);
                return Reply.Ok(new { stored = true });
            });
            On("POST", "/server/replays/begin", Access.Public, call =>
            {
                HostedMatch match = MatchById(call.Str("match_id"));
                long seconds = (long?)call.Body["seconds"] ?? 0;
                if (match == null || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300
                    || !AttestationMatches(Encoding.UTF8.GetBytes("SOLVEDEX-REPLAY-BEGIN-1\n" + match.Id + "\n" + seconds), call.Str("signature")))
                    return Reply.Error(401, "attestation_invalid");
                string id = "rpl_" + Hex(32), grant = Hex(64);
                DateTime recorded = DateTime.UtcNow;
                match.Reports.Add((call.Path, new JObject { ["replay_id"] = id, ["grant"] = grant, ["bytes"] = call.Body["bytes"] }));
                return Reply.Ok(new
                {
                    record = true, format = "REPLAY-1.1", protocol = call.Body["protocol"], content_release = call.Body["content_release"],
                    seat_count = call.Body["seat_count"], replay_id = id, grant, recorded_at = Iso(recorded), expires_at = Iso(recorded.AddDays(7)),
                });
            });
            On("PUT", "/server/replays/{id}", Access.Public, call =>
            {
                HostedMatch match = MatchById(call.Header("X-SOLVEDEX-Match-Id"));
                string id = call.P("id");
                bool granted = match != null && match.Reports.Any(r => r.Route == "/server/replays/begin"
                    && (string)r.Body["replay_id"] == id && (string)r.Body["grant"] == call.Header("X-SOLVEDEX-Replay-Grant"));
                if (!granted) return Reply.Error(403, "replay_grant_invalid");
                string file = Path.Combine(ServerLogRoot, Path.GetFileName(id) + ".replay");
                File.WriteAllBytes(file, call.RawBytes);
                match.Reports.Add((call.Path, new JObject { ["replay_id"] = id, ["bytes"] = call.RawBytes.Length, ["file"] = file }));
                Console.WriteLine("SOLVEDEX_BACKEND kept replay match=" + match.Id + " id=" + id + " bytes=" + call.RawBytes.Length);
                return Reply.Ok(new { stored = true });
            });
        }
    }
}
