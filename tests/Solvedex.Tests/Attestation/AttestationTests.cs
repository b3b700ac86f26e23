using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLVEDEX.Net.Attestation;
using Xunit;

namespace Solvedex.Tests.Attestation
{
    public class AttestationTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        const string AccountId = "solvedex_fedcba9876543210fedcba9876543210";
        const string Secret = "a-test-secret-of-at-least-thirty-two-chars";
        static readonly long Now = 1_900_000_000;

        static Dictionary<string, string> FullEnvironment(RSA issuer)
        {
            return new Dictionary<string, string>
            {
                [HostedAttestationEnvironment.HostedMatchIdName] = MatchId,
                [HostedAttestationEnvironment.OnlineUrlName] = "http://127.0.0.1:8080",
                [HostedAttestationEnvironment.AttestationSecretName] = Secret,
                [HostedAttestationEnvironment.JoinPublicKeysName] =
                    "k1:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()),
            };
        }

        static HostedAttestationEnvironment Load(Dictionary<string, string> values)
        {
            return HostedAttestationEnvironment.Load(name => values.TryGetValue(name, out var v) ? v : null);
        }

        static string Ticket(RSA signer, byte[] clientSpki, long exp, string audience = "solvedex-game-join",
            string jti = "AAAAAAAAAAAAAAAAAAAAAA", string nameClaim = null)
        {
            string jkt = JoinTicketValidator.EncodeBase64Url(SHA256.HashData(clientSpki));
            string header = "{\"alg\":\"RS256\",\"kid\":\"k1\",\"typ\":\"SOLVEDEX-JOIN\"}";
            string payload = "{\"v\":1,\"aud\":\"" + audience + "\",\"mid\":\"" + MatchId + "\",\"sub\":\"" +
                AccountId + "\",\"exp\":" + exp + ",\"jti\":\"" + jti + "\",\"cnf\":{\"jkt\":\"" + jkt + "\"}" +
                (nameClaim == null ? "" : ",\"name\":\"" + nameClaim + "\"") + "}";
            string signingInput = JoinTicketValidator.EncodeBase64Url(Encoding.UTF8.GetBytes(header)) + "." +
                JoinTicketValidator.EncodeBase64Url(Encoding.UTF8.GetBytes(payload));
            byte[] signature = signer.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            return signingInput + "." + JoinTicketValidator.EncodeBase64Url(signature);
        }

        [Fact]
        public void SignedTicketAndChallengeProofAdmitOnceThenReplayIsRefused()
        {
            using RSA issuer = RSA.Create(2048);
            HostedAttestationEnvironment environment = Load(FullEnvironment(issuer));
            Assert.True(environment.IsArmed, environment.FailureReason);
            var registry = new JoinAdmissionRegistry(environment);
            using JoinEphemeralKey key = JoinEphemeralKey.Create();
            string ticket = Ticket(issuer, key.ExportPublicKeySpki(), Now + 60, nameClaim: "  Mirlo\\u00e9 ");

            Assert.True(registry.TryBegin(ticket, key.ExportPublicKeySpki(), Now, out var attempt, out var reason));
            Assert.Equal(JoinAdmissionReason.None, reason);
            Assert.Equal("Mirlo\u00e9", attempt.DisplayName);
            Assert.Equal("normalized", attempt.DisplayNameDisposition);

            byte[] proof = key.SignChallenge(MatchId, AccountId, attempt.CopyNonce());
            Assert.True(registry.TryComplete(attempt, proof, out reason), JoinAdmissionReasonCode.Describe(reason));

            Assert.False(registry.TryBegin(ticket, key.ExportPublicKeySpki(), Now, out _, out reason));
            Assert.Equal("ticket-replay", JoinAdmissionReasonCode.Describe(reason));
        }

        [Fact]
        public void ProofSignedOverAnotherNonceFailsAndFreesTheTicket()
        {
            using RSA issuer = RSA.Create(2048);
            var registry = new JoinAdmissionRegistry(Load(FullEnvironment(issuer)));
            using JoinEphemeralKey key = JoinEphemeralKey.Create();
            string ticket = Ticket(issuer, key.ExportPublicKeySpki(), Now + 60);

            Assert.True(registry.TryBegin(ticket, key.ExportPublicKeySpki(), Now, out var attempt, out _));
            byte[] proof = key.SignChallenge(MatchId, AccountId, new byte[32]);
            Assert.False(registry.TryComplete(attempt, proof, out var reason));
            Assert.Equal(JoinAdmissionReason.ProofInvalid, reason);
            // A failed proof releases the reservation, so the same ticket may begin again.
            Assert.True(registry.TryBegin(ticket, key.ExportPublicKeySpki(), Now, out _, out _));
        }

        [Theory]
        [InlineData("expired", JoinAdmissionReason.TicketExpired)]
        [InlineData("audience", JoinAdmissionReason.TicketPayloadInvalid)]
        [InlineData("key", JoinAdmissionReason.TicketSignatureInvalid)]
        [InlineData("confirmation", JoinAdmissionReason.ConfirmationMismatch)]
        public void BadTicketsFailWithTheirReason(string fault, JoinAdmissionReason expected)
        {
            using RSA issuer = RSA.Create(2048);
            using RSA stranger = RSA.Create(2048);
            var registry = new JoinAdmissionRegistry(Load(FullEnvironment(issuer)));
            using JoinEphemeralKey key = JoinEphemeralKey.Create();
            using JoinEphemeralKey otherKey = JoinEphemeralKey.Create();
            byte[] spki = key.ExportPublicKeySpki();
            string ticket = fault switch
            {
                "expired" => Ticket(issuer, spki, Now - 31),
                "audience" => Ticket(issuer, spki, Now + 60, audience: "solvedex-other"),
                "key" => Ticket(stranger, spki, Now + 60),
                _ => Ticket(issuer, otherKey.ExportPublicKeySpki(), Now + 60),
            };

            Assert.False(registry.TryBegin(ticket, spki, Now, out var attempt, out var reason));
            Assert.Null(attempt);
            Assert.Equal(expected, reason);
        }

        [Theory]
        [InlineData(new[] { "id" }, "hosted-environment-partial")]
        [InlineData(new[] { "id", "url", "secret", "keys", "cert" }, "transport-identity-partial")]
        [InlineData(new[] { "id", "url=http://example.invalid", "secret", "keys" }, "online-url-invalid")]
        [InlineData(new[] { "id", "url", "secret=short", "keys" }, "attestation-secret-invalid")]
        [InlineData(new[] { "id", "url", "secret", "keys=k1:AAAA" }, "join-public-keys-invalid")]
        public void IncompleteOrBadEnvironmentIsInvalidWithItsReason(string[] present, string expected)
        {
            using RSA issuer = RSA.Create(2048);
            Dictionary<string, string> full = FullEnvironment(issuer);
            full[HostedAttestationEnvironment.TlsCertificateName] = "MAAA";
            var names = new Dictionary<string, string>
            {
                ["id"] = HostedAttestationEnvironment.HostedMatchIdName,
                ["url"] = HostedAttestationEnvironment.OnlineUrlName,
                ["secret"] = HostedAttestationEnvironment.AttestationSecretName,
                ["keys"] = HostedAttestationEnvironment.JoinPublicKeysName,
                ["cert"] = HostedAttestationEnvironment.TlsCertificateName,
            };
            var values = new Dictionary<string, string>();
            foreach (string entry in present)
            {
                string[] parts = entry.Split('=', 2);
                string name = names[parts[0]];
                values[name] = parts.Length == 2 ? parts[1] : full[name];
            }

            HostedAttestationEnvironment environment = Load(values);
            Assert.Equal(HostedAttestationArmamentState.Invalid, environment.State);
            Assert.Equal(expected, environment.FailureReason);
            Assert.False(environment.IsArmed);
        }

        static (string certificate, string key) TlsIdentityFor(string name)
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
            using X509Certificate2 certificate = request.CreateSelfSigned(
                new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2099, 12, 31, 23, 59, 59, TimeSpan.Zero));
            return (Convert.ToBase64String(certificate.RawData), Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
        }

        [Fact]
        public void FullEnvironmentWithTheMatchCertificateIsArmedAndAnotherMatchCertificateIsRefused()
        {
            using RSA issuer = RSA.Create(2048);
            string name = IdentiteDuServeurDePartie.NomPourLaPartie(MatchId);
            Assert.Equal("mth-0123456789abcdef0123456789abcdef.parties.solvedex.invalid", name);
            var (certificate, key) = TlsIdentityFor(name);
            Dictionary<string, string> values = FullEnvironment(issuer);
            values[HostedAttestationEnvironment.TlsCertificateName] = certificate;
            values[HostedAttestationEnvironment.TlsKeyName] = key;

            HostedAttestationEnvironment environment = Load(values);
            Assert.Equal(HostedAttestationArmamentState.Armed, environment.State);
            Assert.True(environment.HasServerTransportIdentity);
            Assert.Equal(name, environment.ServerIdentity.Nom);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----\n", environment.ServerKeyPemForDriverOnly());
            Assert.True(environment.TryGetJoinKey("k1", out _));

            var (otherCertificate, _) = TlsIdentityFor(
                IdentiteDuServeurDePartie.NomPourLaPartie("mth_ffffffffffffffffffffffffffffffff"));
            Assert.False(IdentiteDuServeurDePartie.TryLire(otherCertificate, name, out var identity, out var reason));
            Assert.Null(identity);
            Assert.Equal("server-identity-name-mismatch", reason);
        }

        [Fact]
        public void AppearanceRequestCarriesTheHmacOfItsCanonicalBody()
        {
            byte[] secret = Encoding.UTF8.GetBytes(Secret);
            var seats = new[]
            {
                new CustomSeatAppearanceSeat(0, AccountId, "mirlo"),
                new CustomSeatAppearanceSeat(2, "solvedex_00000000000000000000000000000002", "say \"hi\""),
            };
            var requestedAt = new DateTimeOffset(2026, 12, 13, 15, 4, 5, 678, TimeSpan.FromHours(2));

            Assert.True(CustomSeatAppearanceRequestCanonicalizer.TryCreateBody(
                secret, MatchId, 3, seats, requestedAt, out byte[] body, out string refusal), refusal);

            string canonical = "{\"domain\":\"solvedex.custom-seat-appearance.v1\",\"match_id\":\"" + MatchId +
                "\",\"launch\":3,\"seats\":[{\"seat\":0,\"account_id\":\"" + AccountId +
                "\",\"creature_id\":\"mirlo\"},{\"seat\":2,\"account_id\":\"solvedex_00000000000000000000000000000002\"," +
                "\"creature_id\":\"say \\\"hi\\\"\"}],\"requested_at\":\"2026-12-13T13:04:05.678Z\"}";
            string expected = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
            JObject sent = JObject.Parse(Encoding.UTF8.GetString(body));
            Assert.Equal("hmac-sha256-v2", (string)sent["attestation"]["version"]);
            Assert.Equal(expected, (string)sent["attestation"]["signature"]);
            Assert.Contains("\"requested_at\":\"2026-12-13T13:04:05.678Z\"", Encoding.UTF8.GetString(body));
            Assert.Equal("say \"hi\"", (string)sent["seats"][1]["creature_id"]);
        }

        [Theory]
        [InlineData(2, 2, "mirlo", "custom-seat-appearance-seats-order-invalid")]
        [InlineData(0, 1, "chr_mirlo", "custom-seat-appearance-creature-invalid")]
        public void AppearanceRequestRefusesBadSeats(int firstSeat, int secondSeat, string creature, string expected)
        {
            var seats = new[]
            {
                new CustomSeatAppearanceSeat(firstSeat, AccountId, "mirlo"),
                new CustomSeatAppearanceSeat(secondSeat, "solvedex_00000000000000000000000000000002", creature),
            };
            Assert.False(CustomSeatAppearanceRequestCanonicalizer.TryCreateBody(
                Encoding.UTF8.GetBytes(Secret), MatchId, 1, seats, DateTimeOffset.UtcNow, out byte[] body, out string refusal));
            Assert.Null(body);
            Assert.Equal(expected, refusal);
        }

        [Fact]
        public void CanonicalSpkiIsTheStandardDerAndOtherKeySizesAreRefused()
        {
            using RSA rsa = RSA.Create(2048);
            byte[] spki = RsaSubjectPublicKeyInfo.Encode(rsa.ExportParameters(false));
            Assert.Equal(rsa.ExportSubjectPublicKeyInfo(), spki);
            Assert.True(RsaSubjectPublicKeyInfo.TryDecodeCanonical(spki, out RSAParameters decoded));
            Assert.Equal(rsa.ExportParameters(false).Modulus, decoded.Modulus);

            using RSA larger = RSA.Create(3072);
            Assert.False(RsaSubjectPublicKeyInfo.TryDecodeCanonical(larger.ExportSubjectPublicKeyInfo(), out _));
        }

        [Fact]
        public void PeriodicCheckpointIsSignedIntoAMatchLogEnvelope()
        {
            var data = new AttestedMatchLogData(MatchId + "#2", MatchLogCheckpointKind.Periodic, 4,
                DateTimeOffset.UtcNow, 0, "[SOLVEDEXNet] line \"one\"\n");
            AttestedMatchLogEnvelope envelope = MatchLogCanonicalizer.CreateEnvelope(data, Encoding.UTF8.GetBytes(Secret));

            JObject sent = JObject.Parse(Encoding.UTF8.GetString(envelope.CopyBodyUtf8()));
            Assert.Equal("periodic", (string)sent["checkpoint"]);
            Assert.Equal(data.Logs, (string)sent["logs"]);
            Assert.Equal(envelope.Signature, (string)sent["attestation"]["signature"]);
        }

        [Fact]
        public void KeyReservePreparesAKeyOffThreadAndHandsItOverOnce()
        {
            JoinEphemeralKeyReserve.Preparer();
            for (int waited = 0; JoinEphemeralKeyReserve.EnPreparation && waited < 300; waited++)
                Thread.Sleep(100);
            Assert.True(JoinEphemeralKeyReserve.Prete);
            using JoinEphemeralKey key = JoinEphemeralKeyReserve.Prendre();
            Assert.False(JoinEphemeralKeyReserve.Prete);
            Assert.True(RsaSubjectPublicKeyInfo.TryDecodeCanonical(key.ExportPublicKeySpki(), out _));
        }

        [Theory]
        [InlineData("Mirlo", "Mirlo", "accepted")]
        [InlineData("  Zoe\\u0301 ", "Zo\u00e9", "normalized")]
        [InlineData("a\\nb", null, "refused")]
        [InlineData("\\ud800", null, "refused")]
        [InlineData("   ", null, "refused")]
        public void NameClaimIsNormalisedOrRefused(string claim, string expectedName, string expectedDisposition)
        {
            Assert.Equal(expectedName, SeatDisplayName.DepuisLeClaim(claim, out string disposition));
            Assert.Equal(expectedDisposition, disposition);
            if (expectedName != null) Assert.True(SeatDisplayName.EstNormalise(expectedName));
        }
    }
}
