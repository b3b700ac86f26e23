using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class LecteursDeReponsesTests
    {
        [Fact]
        public void AWellFormedShellPolicyIsServed()
        {
            var politique = SolvedexLecteurDePolitiqueDeCoquille.Lire(
                "{\"active_protocol_version\":35,\"download_url\":\"https://dl.test/x\",\"latest_shell_id\":\"1.4.0\","
                + "\"minimum_shell_id\":\"1.2.0\",\"privacy_url\":\"https://p.test\",\"extra\":{\"a\":[1,2]}}");

            Assert.True(politique.Recue);
            Assert.Equal(35, politique.ProtocoleActif);
            Assert.Equal("https://dl.test/x", politique.LienDeTelechargement);
            Assert.Equal("1.4.0", politique.CoquilleLaPlusRecente);
            Assert.Equal("1.2.0", politique.CoquilleMinimale);
            Assert.Equal("https://p.test", politique.LienDeConfidentialite);
        }

        [Theory]
        [InlineData("{\"active_protocol_version\":35")]
        [InlineData("{\"active_protocol_version\":35}x")]
        [InlineData("[35]")]
        [InlineData("")]
        public void AMalformedShellPolicyIsNotReceived(string corps)
        {
            var politique = SolvedexLecteurDePolitiqueDeCoquille.Lire(corps);

            Assert.False(politique.Recue);
            Assert.Equal(-1, politique.ProtocoleActif);
        }

        [Theory]
        [InlineData("{\"expected_protocol_version\":36}", 36)]
        [InlineData("{\"detail\":{\"reason_code\":\"protocol_mismatch\",\"expected_protocol_version\":\"37\"}}", 37)]
        [InlineData("{\"expected_protocol_version\":-1}", -1)]
        [InlineData("{\"detail\":{\"expected_protocol_version\":37}", -1)]
        [InlineData("not json", -1)]
        public void TheExpectedProtocolIsReadAtTopLevelOrInDetail(string corps, int attendu)
        {
            Assert.Equal(attendu, SolvedexLecteurDeProtocoleAttendu.Lire(corps));
        }

        [Theory]
        [InlineData("{\"detail\":{\"reason_code\":\"match_start_failed\",\"message\":\"x\"}}", "match_start_failed")]
        [InlineData("{\"detail\":\"Quest already claimed\"}", null)]
        [InlineData("{\"detail\":[{\"loc\":[\"body\"],\"msg\":\"x\"}]}", null)]
        [InlineData("{\"detail\":{\"reason_code\":\"mode_closed\"}", null)]
        public void TheServiceErrorIsTheMachineCodeOnly(string corps, string attendu)
        {
            Assert.Equal(attendu, SolvedexOnlineServicePrimitives.ReadServiceError(corps));
        }
    }
}
