using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    public sealed class ManifesteDeCoquilleSigneTests
    {
        private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        private static readonly byte[] Octets = Encoding.UTF8.GetBytes(
            "{\"shell_id\":\"1.5.0\",\"files\":[{\"path\":\"SOLVEDEX.exe\",\"size\":3,\"sha256\":\"" + Sha + "\"}]}");

        private static SolvedexAttentesDuManifeste Attentes(string locale) => new SolvedexAttentesDuManifeste
        {
            CoquilleAttendue = "1.5.0", CoquilleLocale = locale, ExecutableAttendu = "SOLVEDEX.exe",
        };

        [Fact]
        public void SeulUnManifesteSigneParLaCleEstLu()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var cle = new SolvedexClePubliqueDeCoquille(rsa.ExportSubjectPublicKeyInfo());
                byte[] signature = rsa.SignData(Octets, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                var lu = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(Octets, signature, cle, Attentes("1.4.0"));
                Assert.True(lu.Reussie);
                Assert.Equal(3L, lu.Manifeste.Trouver("SOLVEDEX.exe").Taille);

                byte[] altere = (byte[])Octets.Clone();
                altere[14] = (byte)'6';
                Assert.Equal("signature-invalide",
                    SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(altere, signature, cle, Attentes("1.4.0")).Motif);
                Assert.Equal("pas-plus-recente",
                    SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(Octets, signature, cle, Attentes("1.6.0")).Motif);
            }
        }

        [Fact]
        public void LaCleDeProductionAbsenteNeValideRien()
        {
            Assert.False(SolvedexCleDeCoquille.Production.EstUtilisable);
            Assert.Equal("cle-inutilisable", SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                Octets, new byte[] { 1 }, SolvedexCleDeCoquille.Production, Attentes(null)).Motif);
        }
    }
}
