using System;
using System.Text;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    public sealed class ResultatEtVersionTests
    {
        [Fact]
        public void LeResultatSeRelitTelQuIlAEteEcrit()
        {
            var ecrit = new SolvedexResultatDEchange("non-installee", "1.5.0", "1.4.0", "autre-volume",
                                                     new DateTime(2026, 10, 27, 9, 30, 5, DateTimeKind.Utc));

            Assert.True(SolvedexResultatDEchange.TryLire(ecrit.EnOctets(), out SolvedexResultatDEchange lu));

            Assert.Equal(("non-installee", "1.5.0", "1.4.0", "autre-volume"), (lu.Issue, lu.ShellId, lu.AncienShellId, lu.MotifDeLIssue));
            Assert.Equal(ecrit.Instant, lu.Instant);
        }

        [Theory]
        [InlineData("tronque")]
        [InlineData("{\"format\":\"autre-v1\",\"issue\":\"installee\",\"shell_id\":\"1.5.0\",\"ancien_shell_id\":\"1.4.0\",\"motif\":\"\",\"instant\":\"2026-10-27T09:30:05Z\"}")]
        [InlineData("{\"format\":\"solvedex-resultat-d-echange-v1\",\"issue\":\"installee\",\"shell_id\":\"1.5\",\"ancien_shell_id\":\"1.4.0\",\"motif\":\"\",\"instant\":\"2026-10-27T09:30:05Z\"}")]
        [InlineData("{\"format\":\"solvedex-resultat-d-echange-v1\",\"issue\":\"peut-etre\",\"shell_id\":\"1.5.0\",\"ancien_shell_id\":\"1.4.0\",\"motif\":\"\",\"instant\":\"2026-10-27T09:30:05Z\"}")]
        [InlineData("{\"format\":\"solvedex-resultat-d-echange-v1\",\"issue\":\"installee\",\"shell_id\":\"1.5.0\",\"ancien_shell_id\":\"1.4.0\",\"motif\":\"Motif Libre\",\"instant\":\"2026-10-27T09:30:05Z\"}")]
        [InlineData("{\"format\":\"solvedex-resultat-d-echange-v1\",\"issue\":\"installee\",\"shell_id\":\"1.5.0\",\"ancien_shell_id\":\"1.4.0\",\"instant\":\"2026-10-27T09:30:05Z\"}")]
        [InlineData("{\"format\":\"solvedex-resultat-d-echange-v1\",\"issue\":\"installee\",\"shell_id\":\"1.5.0\",\"ancien_shell_id\":\"1.4.0\",\"motif\":\"\",\"instant\":\"2026-10-27T09:30:05Z\"}{}")]
        public void UnResultatAbimeEstRefuse(string texte)
        {
            byte[] octets = texte == "tronque"
                ? new SolvedexResultatDEchange("installee", "1.5.0", "1.4.0", "", DateTime.UtcNow).EnOctets()[..40]
                : Encoding.UTF8.GetBytes(texte);

            Assert.False(SolvedexResultatDEchange.TryLire(octets, out SolvedexResultatDEchange lu));
            Assert.Null(lu);
        }

        [Fact]
        public void UnResultatNonCanoniqueNEstPasEcrit()
        {
            Assert.Throws<InvalidOperationException>(() =>
                new SolvedexResultatDEchange("installee", "1.5.0-beta", "1.4.0", "", DateTime.UtcNow).EnOctets());
        }

        [Theory]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("2.0.0", "1.99.99", 1)]
        [InlineData("1.4.0", "1.4.1", -1)]
        [InlineData("0.0.0", "0.0.0", 0)]
        public void LesVersionsCanoniquesSOrdonnentNombreParNombre(string a, string b, int signe)
        {
            Assert.Equal(signe, Math.Sign(SolvedexVersionDeCoquille.Comparer(a, b)));
            Assert.Equal(signe > 0, SolvedexVersionDeCoquille.EstStrictementPlusRecente(a, b));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("1.4")]
        [InlineData("1.4.0.1")]
        [InlineData("01.4.0")]
        [InlineData("1.4.x")]
        [InlineData(" 1.4.0")]
        [InlineData("1.-4.0")]
        [InlineData("1..0")]
        [InlineData("1234567890.0.0")]
        public void UneVersionNonCanoniqueNEstJamaisPlusRecenteNiComparee(string version)
        {
            Assert.False(SolvedexVersionDeCoquille.EstCanonique(version));
            Assert.False(SolvedexVersionDeCoquille.EstStrictementPlusRecente(version, "0.0.0"));
            Assert.False(SolvedexVersionDeCoquille.EstStrictementPlusRecente("9.9.9", version));
            Assert.Throws<ArgumentException>(() => SolvedexVersionDeCoquille.Comparer(version, "1.4.0"));
        }
    }
}
