using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SolvedexBackend;
using Xunit;

namespace Solvedex.Tests.Backend
{
    public class JoinTicketTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        const string Subject = "solvedex_fedcba9876543210fedcba9876543210";

        /// <summary>The hosted environment the stand-in hands to the server it starts for MatchId.</summary>
        static HostedAttestationEnvironment ServerEnvironment(SolvedexBackend.Backend backend)
        {
            var values = new Dictionary<string, string>
            {
                [HostedAttestationEnvironment.HostedMatchIdName] = MatchId,
                [HostedAttestationEnvironment.OnlineUrlName] = backend.Address,
                [HostedAttestationEnvironment.AttestationSecretName] = backend.AttestationSecret,
                [HostedAttestationEnvironment.JoinPublicKeysName] = backend.JoinPublicKeys,
            };
            return HostedAttestationEnvironment.Load(name => values.TryGetValue(name, out var v) ? v : null);
        }

        [Fact]
        public void TicketOfTheStandInIsAdmittedAndOneOfAnotherKeyOrMatchIsRefused()
        {
            using var backend = new SolvedexBackend.Backend(0);
            using var stranger = new SolvedexBackend.Backend(0);
            HostedAttestationEnvironment environment = ServerEnvironment(backend);
            Assert.True(environment.IsArmed, environment.FailureReason);
            var registry = new JoinAdmissionRegistry(environment);
            using JoinEphemeralKey key = JoinEphemeralKey.Create();
            byte[] spki = key.ExportPublicKeySpki();
            Assert.NotNull(SolvedexBackend.Backend.ReadJoinPubkey(Convert.ToBase64String(spki)));
            DateTime now = DateTime.UtcNow;
            long unixNow = new DateTimeOffset(now).ToUnixTimeSeconds();

            string ticket = backend.MintJoinTicket(MatchId, Subject, spki, "Ana", now);
            Assert.True(registry.TryBegin(ticket, spki, unixNow, out var attempt, out var reason), JoinAdmissionReasonCode.Describe(reason));
            Assert.Equal("Ana", attempt.DisplayName);
            Assert.True(registry.TryComplete(attempt, key.SignChallenge(MatchId, Subject, attempt.CopyNonce()), out reason),
                JoinAdmissionReasonCode.Describe(reason));

            Assert.False(registry.TryBegin(stranger.MintJoinTicket(MatchId, Subject, spki, "Ana", now), spki, unixNow, out _, out reason));
            Assert.Equal(JoinAdmissionReason.TicketSignatureInvalid, reason);
            string otherMatch = "mth_" + new string('a', 32);
            Assert.False(registry.TryBegin(backend.MintJoinTicket(otherMatch, Subject, spki, "Ana", now), spki, unixNow, out _, out reason));
            Assert.Equal(JoinAdmissionReason.TicketMatchMismatch, reason);
        }
    }
}
