using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class HostedReportBodyTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        static readonly byte[] Secret = Encoding.UTF8.GetBytes("a-test-secret-of-at-least-thirty-two-chars");
        static readonly DateTimeOffset At = new DateTimeOffset(2026, 12, 13, 10, 0, 0, 250, TimeSpan.Zero);

        static string Hmac(string canonical)
        {
            using (var hmac = new HMACSHA256(Secret))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
            }
        }

        static JObject Parse(byte[] body)
        {
            return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(body),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void ClosingBodyCarriesTheSignatureOfItsCanonicalForm()
        {
            Assert.True(ServerMatchClosingCanonicalizer.TryCreateBody(
                Secret, MatchId, "lobby-never-joined", At, out byte[] body, out string refusal));
            Assert.Null(refusal);
            JObject json = Parse(body);
            Assert.Equal("lobby-never-joined", (string)json["reason"]);
            Assert.Equal("2026-12-13T10:00:00.250Z", (string)json["occurred_at"]);
            Assert.Equal("hmac-sha256-v2", (string)json["attestation"]["version"]);
            Assert.Equal(Hmac("{\"domain\":\"solvedex.server-match-closing.v1\",\"match_id\":\"" + MatchId
                    + "\",\"reason\":\"lobby-never-joined\",\"occurred_at\":\"2026-12-13T10:00:00.250Z\"}"),
                (string)json["attestation"]["signature"]);
        }

        [Fact]
        public void TransportBodyCarriesTheSignatureOfItsCanonicalForm()
        {
            string fingerprint = new string('a', 64);
            Assert.True(ServerMatchTransportCanonicalizer.TryCreateBody(
                Secret, MatchId, fingerprint, At, out byte[] body, out string refusal));
            JObject json = Parse(body);
            Assert.Equal(fingerprint, (string)json["transport_sha256"]);
            Assert.Equal(Hmac("{\"domain\":\"solvedex.server-match-transport.v1\",\"match_id\":\"" + MatchId
                    + "\",\"transport_sha256\":\"" + fingerprint + "\",\"occurred_at\":\"2026-12-13T10:00:00.250Z\"}"),
                (string)json["attestation"]["signature"]);
        }

        [Theory]
        [InlineData("mth_0123", "lobby-empty", "server-match-closing-match-id-invalid")]
        [InlineData(MatchId, "Lobby Empty", "server-match-closing-reason-invalid")]
        [InlineData(MatchId, null, "server-match-closing-reason-invalid")]
        public void ClosingBodyRefusesMalformedFields(string matchId, string reason, string expected)
        {
            Assert.False(ServerMatchClosingCanonicalizer.TryCreateBody(
                Secret, matchId, reason, At, out byte[] body, out string refusal));
            Assert.Null(body);
            Assert.Equal(expected, refusal);
        }

        [Theory]
        [InlineData("ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789", "server-match-transport-fingerprint-invalid")]
        [InlineData("abc", "server-match-transport-fingerprint-invalid")]
        public void TransportBodyRefusesAFingerprintThatIsNotLowercaseSha256(string fingerprint, string expected)
        {
            Assert.False(ServerMatchTransportCanonicalizer.TryCreateBody(
                Secret, MatchId, fingerprint, At, out _, out string refusal));
            Assert.Equal(expected, refusal);
        }

        [Fact]
        public void AnEmptySecretIsARefusalNotAnException()
        {
            Assert.False(ServerMatchClosingCanonicalizer.TryCreateBody(
                new byte[0], MatchId, "lobby-empty", At, out byte[] body, out string refusal));
            Assert.Null(body);
            Assert.Equal("server-match-closing-request-invalid:ArgumentException", refusal);
        }
    }
}
