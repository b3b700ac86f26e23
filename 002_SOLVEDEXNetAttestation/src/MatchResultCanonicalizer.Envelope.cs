using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Signs a hosted match result with HMAC-SHA256 over a canonical JSON form and builds the body
    /// posted to /server/match-results, in the same shape as the match log checkpoints.
    /// </summary>
    public static partial class MatchResultCanonicalizer
    {
        public const string Domain = "solvedex.match-result.v1";
        public const string AttestationVersion = "hmac-sha256-v2";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static string ModeName(AttestedMatchMode mode)
        {
            switch (mode)
            {
                case AttestedMatchMode.Completed: return "completed";
                case AttestedMatchMode.PartyNoHuman: return "party_no_human";
                default: throw new ArgumentOutOfRangeException("mode");
            }
        }

        public static AttestedMatchEnvelope CreateEnvelope(AttestedMatchResultData data, byte[] secretUtf8)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            }

            // The canonical form is what gets signed: domain first, then the fields in a fixed
            // order, no spaces. The body carries the same fields without the domain, plus the
            // signature.
            StringBuilder canonical = new StringBuilder(512);
            canonical.Append("{\"domain\":\"").Append(Domain).Append("\",");
            AppendFields(canonical, data);
            canonical.Append('}');
            byte[] canonicalUtf8 = StrictUtf8.GetBytes(canonical.ToString());
            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                mac = hmac.ComputeHash(canonicalUtf8);
            }
            StringBuilder signature = new StringBuilder(mac.Length * 2);
            for (int index = 0; index < mac.Length; index++)
            {
                signature.Append(mac[index].ToString("x2", CultureInfo.InvariantCulture));
            }
            Array.Clear(mac, 0, mac.Length);

            StringBuilder json = new StringBuilder(640);
            json.Append('{');
            AppendFields(json, data);
            json.Append(",\"attestation\":{\"version\":\"").Append(AttestationVersion)
                .Append("\",\"signature\":\"").Append(signature).Append("\"}}");
            return new AttestedMatchEnvelope(data.MatchId, signature.ToString(),
                StrictUtf8.GetBytes(json.ToString()));
        }

        private static void AppendFields(StringBuilder json, AttestedMatchResultData data)
        {
            // The match id pattern and the participant ids admit no character that needs
            // escaping beyond quote and backslash.
            json.Append("\"match_id\":\"").Append(data.MatchId);
            json.Append("\",\"mode\":\"").Append(ModeName(data.Mode));
            json.Append("\",\"finished_at\":\"").Append(FormatOccurredAt(data.FinishedAt));
            json.Append("\",\"duration_seconds\":")
                .Append(data.DurationSeconds.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"map_ids\":[");
            for (int index = 0; index < data.MapIds.Length; index++)
            {
                if (index > 0) json.Append(',');
                json.Append(data.MapIds[index].ToString(CultureInfo.InvariantCulture));
            }
            json.Append("],\"participants\":[");
            for (int index = 0; index < data.Participants.Length; index++)
            {
                AttestedMatchParticipant participant = data.Participants[index];
                if (index > 0) json.Append(',');
                json.Append("{\"participant_id\":\"")
                    .Append(participant.ParticipantId.Replace("\\", "\\\\").Replace("\"", "\\\""));
                json.Append("\",\"participant_type\":\"")
                    .Append(participant.ParticipantType == AttestedParticipantType.Human ? "human" : "robot");
                json.Append("\",\"placement\":")
                    .Append(participant.Placement.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"team_id\":").Append(participant.TeamId.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"abandoned\":").Append(participant.Abandoned ? "true" : "false");
                json.Append('}');
            }
            json.Append(']');
        }
    }
}
