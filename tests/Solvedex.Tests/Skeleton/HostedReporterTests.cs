using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    [Collection("Environment")]
    public class HostedReporterTests
    {
        internal const string MatchId = "mth_0123456789abcdef0123456789abcdef";

        sealed class RecordingTransport : ISeatAppearanceTransportV27
        {
            public readonly List<Uri> Targets = new List<Uri>();
            public readonly List<string> Bodies = new List<string>();
            public int Status = 201;

            public Task<SeatAppearanceHttpReponseV27> PosterAsync(Uri cible, byte[] corps, TimeSpan delai, int plafondOctets)
            {
                lock (Targets)
                {
                    Targets.Add(cible);
                    Bodies.Add(Encoding.UTF8.GetString(corps));
                }
                return Task.FromResult(new SeatAppearanceHttpReponseV27 { Statut = Status });
            }
        }

        /// <summary>An armed hosted environment on 127.0.0.1, with the match's TLS identity when asked.</summary>
        internal static HostedAttestationEnvironment Armed(bool withTransportIdentity = false)
        {
            using RSA issuer = RSA.Create(2048);
            var values = new Dictionary<string, string>
            {
                [HostedAttestationEnvironment.HostedMatchIdName] = MatchId,
                [HostedAttestationEnvironment.OnlineUrlName] = "http://127.0.0.1:8080/",
                [HostedAttestationEnvironment.AttestationSecretName] = "a-test-secret-of-at-least-thirty-two-chars",
                [HostedAttestationEnvironment.JoinPublicKeysName] = "k1:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()),
            };
            if (withTransportIdentity)
            {
                string name = IdentiteDuServeurDePartie.NomPourLaPartie(MatchId);
                using RSA rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName(name);
                request.CertificateExtensions.Add(san.Build());
                using X509Certificate2 certificate = request.CreateSelfSigned(
                    new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero),
                    new DateTimeOffset(2099, 12, 31, 23, 59, 59, TimeSpan.Zero));
                values[HostedAttestationEnvironment.TlsCertificateName] = Convert.ToBase64String(certificate.RawData);
                values[HostedAttestationEnvironment.TlsKeyName] = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
            }
            return HostedAttestationEnvironment.Load(name => values.TryGetValue(name, out var v) ? v : null);
        }

        /// <summary>The process's closing is decided once; each test starts from a process that has not closed.</summary>
        static void ForgetTheClosing()
        {
            typeof(ServerCloseReasonReporter).GetField("reported", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(PlayableOnlineDedicatedServerExit).GetField("quitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        // A server that quits with no named reason (a match failing at its start) still reports its
        // closing, as an error.
        [Fact]
        public void AServerExitWithNoNamedReasonReportsItsClosingAsAServerError()
        {
            var transport = new RecordingTransport();
            HostedAttestationEnvironment environment = Armed();
            Func<bool> stay = () => false;
            ServerCloseReasonReporter.transportForTests = transport;
            ServerCloseReasonReporter.environmentForTests = () => environment;
            UnityEngine.Application.wantsToQuit += stay;
            ForgetTheClosing();
            try
            {
                PlayableOnlineDedicatedServerExit.Quit(70, "match-startup-playing-timeout");
                Assert.Contains("\"reason\":\"server-error\"", Assert.Single(transport.Bodies));
            }
            finally
            {
                UnityEngine.Application.wantsToQuit -= stay;
                ServerCloseReasonReporter.transportForTests = null;
                ServerCloseReasonReporter.environmentForTests = null;
                ForgetTheClosing();
            }
        }

        [Fact]
        public void TheFirstCloseReasonIsPostedOnceAndLaterOnesOnlyLogged()
        {
            var transport = new RecordingTransport();
            HostedAttestationEnvironment environment = Armed();
            ServerCloseReasonReporter.transportForTests = transport;
            ServerCloseReasonReporter.environmentForTests = () => environment;
            ForgetTheClosing();
            try
            {
                // A reason without a code is never posted and does not use up the report.
                Assert.False(ServerCloseReasonReporter.ReportOnce(ServerCloseReason.Unspecified));
                Assert.True(ServerCloseReasonReporter.ReportOnce(ServerCloseReason.LobbyNeverJoined));
                Assert.False(ServerCloseReasonReporter.ReportOnce(ServerCloseReason.MatchFinished));
                Assert.Equal(ServerCloseReason.LobbyNeverJoined, ServerCloseReasonReporter.ReportedReason);
                Assert.Single(transport.Targets);
                Assert.Equal("http://127.0.0.1:8080/server/match-closing", transport.Targets[0].AbsoluteUri);
                Assert.Contains("\"reason\":\"lobby-never-joined\"", transport.Bodies[0]);
            }
            finally
            {
                ServerCloseReasonReporter.transportForTests = null;
                ServerCloseReasonReporter.environmentForTests = null;
            }
        }

        [Fact]
        public void TheTransportProofPostsTheServedFingerprintAndStopsOnADefiniteRefusal()
        {
            var transport = new RecordingTransport { Status = 409 };
            HostedAttestationEnvironment environment = Armed(withTransportIdentity: true);
            Assert.True(environment.HasServerTransportIdentity);
            var done = new TaskCompletionSource<bool>();
            ServerTransportProofReporter.transportForTests = transport;
            ServerTransportProofReporter.environmentForTests = () => environment;
            ServerTransportProofReporter.completedForTests = accepted => done.TrySetResult(accepted);
            try
            {
                Assert.True(ServerTransportProofReporter.EmettreSiArme());
                Assert.False(ServerTransportProofReporter.EmettreSiArme());
                Assert.True(done.Task.Wait(10000));
                Assert.False(done.Task.Result);
                // A real 4xx answer is final: one post, no retry.
                Assert.Single(transport.Targets);
                Assert.Equal("/server/match-transport", transport.Targets[0].AbsolutePath);
                Assert.Contains("\"transport_sha256\":\"" + environment.ServerIdentity.EmpreinteSha256 + "\"", transport.Bodies[0]);
            }
            finally
            {
                ServerTransportProofReporter.transportForTests = null;
                ServerTransportProofReporter.environmentForTests = null;
                ServerTransportProofReporter.completedForTests = null;
            }
        }
    }
}
