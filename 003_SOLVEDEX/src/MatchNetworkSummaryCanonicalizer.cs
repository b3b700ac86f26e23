using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;

/// <summary>
/// Signe le résumé réseau d'une partie (HMAC-SHA256 sur une forme JSON canonique) pour
/// /server/match-network, dans la forme des résultats de partie.
/// </summary>
public static class MatchNetworkSummaryCanonicalizer
{
    public const string Domain = "solvedex.match-network.v1";
    public const string AttestationVersion = "hmac-sha256-v2";

    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>L'étiquette de journal d'une partie, jamais son id en clair.</summary>
    public static string MatchIdTag(string matchId)
    {
        return AttestedMatchEnvelope.HashMatchId(matchId);
    }

    public static AttestedMatchEnvelope CreateEnvelope(MatchNetworkSummaryData summary, byte[] secretUtf8)
    {
        if (summary == null)
            throw new ArgumentNullException("summary");
        if (string.IsNullOrEmpty(summary.MatchId))
            throw new ArgumentException("match-id-missing", "summary");
        if (secretUtf8 == null || secretUtf8.Length == 0)
            throw new ArgumentException("attestation-secret-empty", "secretUtf8");
        StringBuilder canonical = new StringBuilder(1024);
        canonical.Append("{\"domain\":\"").Append(Domain).Append("\",");
        AppendFields(canonical, summary);
        canonical.Append('}');
        byte[] mac;
        using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
        {
            mac = hmac.ComputeHash(StrictUtf8.GetBytes(canonical.ToString()));
        }
        StringBuilder signature = new StringBuilder(mac.Length * 2);
        for (int i = 0; i < mac.Length; i++)
            signature.Append(mac[i].ToString("x2", CultureInfo.InvariantCulture));
        Array.Clear(mac, 0, mac.Length);
        StringBuilder json = new StringBuilder(1152);
        json.Append('{');
        AppendFields(json, summary);
        json.Append(",\"attestation\":{\"version\":\"").Append(AttestationVersion)
            .Append("\",\"signature\":\"").Append(signature).Append("\"}}");
        return new AttestedMatchEnvelope(summary.MatchId, signature.ToString(), StrictUtf8.GetBytes(json.ToString()));
    }

    private static void AppendFields(StringBuilder json, MatchNetworkSummaryData s)
    {
        AppendString(json, "match_id", s.MatchId); json.Append(',');
        AppendString(json, "end_reason", s.EndReason); json.Append(',');
        AppendNumber(json, "duration_seconds", s.DurationSeconds); json.Append(',');
        AppendInteger(json, "humans", s.Humans); json.Append(',');
        AppendInteger(json, "bots", s.Bots); json.Append(',');
        AppendInteger(json, "frames", s.Frames); json.Append(',');
        AppendInteger(json, "frame_us_p95", s.FrameUsP95); json.Append(',');
        AppendInteger(json, "frame_us_max", s.FrameUsMax); json.Append(',');
        AppendInteger(json, "stalls", s.Stalls); json.Append(',');
        AppendInteger(json, "snapshot_samples_dropped", s.SnapshotSamplesDropped); json.Append(',');
        AppendInteger(json, "reliable_transition_send_deferrals", s.ReliableTransitionSendDeferrals); json.Append(',');
        AppendString(json, "server_version", s.ServerVersion); json.Append(',');
        AppendInteger(json, "protocol_version", s.ProtocolVersion); json.Append(',');
        AppendString(json, "content_release", s.ContentRelease); json.Append(',');
        AppendInteger(json, "variant_id", s.VariantId); json.Append(',');
        AppendInteger(json, "snapshot_rate_hz", s.SnapshotRateHz); json.Append(',');
        AppendString(json, "server_continent", s.ServerContinent); json.Append(',');
        AppendString(json, "server_country", s.ServerCountry); json.Append(',');
        AppendString(json, "server_city", s.ServerCity); json.Append(',');
        json.Append("\"peers\":[");
        for (int i = 0; s.Peers != null && i < s.Peers.Count; i++)
        {
            MatchNetworkSummaryData.PeerSummary p = s.Peers[i];
            if (p == null) continue;
            if (json[json.Length - 1] != '[') json.Append(',');
            json.Append('{');
            AppendInteger(json, "seat", p.Seat); json.Append(',');
            AppendNumber(json, "duration_seconds", p.DurationSeconds); json.Append(',');
            AppendInteger(json, "rtt_samples", p.RttSamples); json.Append(',');
            AppendNumber(json, "srtt_ms", p.SmoothedRttMilliseconds); json.Append(',');
            AppendNumber(json, "rttvar_ms", p.RttVariationMilliseconds); json.Append(',');
            AppendNumber(json, "rtt_ms_p95", p.RttMsP95); json.Append(',');
            AppendNumber(json, "jitter_ms", p.ArrivalJitterMilliseconds); json.Append(',');
            AppendInteger(json, "snapshots_observed", p.SnapshotsObserved); json.Append(',');
            AppendInteger(json, "snapshots_lost", p.SnapshotsLost); json.Append(',');
            AppendInteger(json, "snapshots_reordered", p.SnapshotsReordered); json.Append(',');
            AppendInteger(json, "command_backpressure_drops", p.CommandBackpressureDrops); json.Append(',');
            AppendInteger(json, "snapshot_backpressure_drops", p.SnapshotBackpressureDrops); json.Append(',');
            AppendInteger(json, "underrun_episodes", p.UnderrunEpisodes);
            json.Append('}');
        }
        json.Append(']');
    }

    private static void AppendString(StringBuilder json, string name, string value)
    {
        json.Append('"').Append(name).Append("\":");
        if (value == null)
        {
            json.Append("null");
            return;
        }
        json.Append('"');
        foreach (char c in value)
        {
            if (c == '"' || c == '\\') json.Append('\\').Append(c);
            else if (c < 0x20) json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else json.Append(c);
        }
        json.Append('"');
    }

    private static void AppendInteger(StringBuilder json, string name, long value)
    {
        json.Append('"').Append(name).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Un nombre non fini s'écrit null : le JSON n'en a pas.</summary>
    private static void AppendNumber(StringBuilder json, string name, double value)
    {
        json.Append('"').Append(name).Append("\":");
        if (double.IsNaN(value) || double.IsInfinity(value)) json.Append("null");
        else json.Append(Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture));
    }
}
