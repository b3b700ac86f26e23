using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Signs a match log checkpoint with HMAC-SHA256 over a canonical JSON form and builds the
    /// body posted to /server/match-logs. It is the only builder of AttestedMatchLogEnvelope.
    /// </summary>
    public static class MatchLogCanonicalizer
    {
        public const string Domain = "solvedex.match-log.v1";
        public const string AttestationVersion = "hmac-sha256-v2";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static string CheckpointName(MatchLogCheckpointKind checkpoint)
        {
            switch (checkpoint)
            {
                case MatchLogCheckpointKind.Heartbeat: return "heartbeat";
                case MatchLogCheckpointKind.Periodic: return "periodic";
                case MatchLogCheckpointKind.Result: return "result";
                case MatchLogCheckpointKind.Fatal: return "fatal";
                default: throw new ArgumentOutOfRangeException("checkpoint");
            }
        }

        /// <summary>
        /// The canonical form is what gets signed: domain first, then the fields in a fixed order,
        /// no spaces. The body carries the same fields without the domain, plus the signature.
        /// </summary>
        private static byte[] SerializeCanonical(AttestedMatchLogData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            StringBuilder json = new StringBuilder(data.Logs.Length + 256);
            json.Append("{\"domain\":\"").Append(Domain).Append("\",");
            AppendFields(json, data);
            json.Append('}');
            return StrictUtf8.GetBytes(json.ToString());
        }

        public static AttestedMatchLogEnvelope CreateEnvelope(AttestedMatchLogData data, byte[] secretUtf8)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            }

            byte[] canonical = SerializeCanonical(data);
            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                mac = hmac.ComputeHash(canonical);
            }
            string signature = LowercaseHex(mac);
            Array.Clear(mac, 0, mac.Length);

            StringBuilder json = new StringBuilder(data.Logs.Length + 384);
            json.Append('{');
            AppendFields(json, data);
            json.Append(",\"attestation\":{\"version\":\"").Append(AttestationVersion)
                .Append("\",\"signature\":\"").Append(signature).Append("\"}}");
            return new AttestedMatchLogEnvelope(data.MatchId, data.Checkpoint, data.Sequence, signature,
                StrictUtf8.GetBytes(json.ToString()));
        }

        private static void AppendFields(StringBuilder json, AttestedMatchLogData data)
        {
            // The match id pattern admits no character that needs escaping.
            json.Append("\"match_id\":\"").Append(data.MatchId);
            json.Append("\",\"checkpoint\":\"").Append(CheckpointName(data.Checkpoint));
            json.Append("\",\"sequence\":").Append(data.Sequence.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"captured_at\":\"").Append(MatchResultCanonicalizer.FormatOccurredAt(data.CapturedAt));
            json.Append("\",\"dropped_lines\":").Append(data.DroppedLines.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"logs\":\"");
            AppendEscaped(json, data.Logs);
            json.Append('"');
        }

        /// <summary>
        /// Quote, backslash, control characters and unpaired surrogates are written as escapes, so
        /// any captured log line encodes to valid UTF-8.
        /// </summary>
        private static void AppendEscaped(StringBuilder json, string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                if (c == '"' || c == '\\')
                {
                    json.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    json.Append("\\n");
                }
                else if (c < ' ' ||
                    (char.IsSurrogate(c) && !char.IsSurrogatePair(value, index) &&
                        !(index > 0 && char.IsLowSurrogate(c) && char.IsHighSurrogate(value[index - 1]))))
                {
                    json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    json.Append(c);
                }
            }
        }

        private static string LowercaseHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            for (int index = 0; index < bytes.Length; index++)
            {
                hex.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
            }
            return hex.ToString();
        }
    }
}
