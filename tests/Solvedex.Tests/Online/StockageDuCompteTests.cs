using System;
using System.IO;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class StockageDuCompteTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "p006-stockage-" + Guid.NewGuid().ToString("N"));

        public StockageDuCompteTests()
        {
            Directory.CreateDirectory(dossier);
        }

        public void Dispose() => Directory.Delete(dossier, true);

        [Fact]
        public void AFileWrittenWithoutDpapiIsSetAsideOnceDpapiWorks()
        {
            string compte = Path.Combine(dossier, "online-account.json");
            SolvedexStockageDuCompte.PrendreLeCompteDesReplis();

            Assert.True(SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(compte, false, out _));
            File.WriteAllText(compte, "scelle-en-repli");
            SolvedexStockageDuCompte.NoterLEcriture(compte, "online-account.json", "scelle-en-repli");
            Assert.True(SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(compte, false, out _));
            Assert.True(File.Exists(compte));

            Assert.True(SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(compte, true, out string echec));
            Assert.Equal(string.Empty, echec);
            Assert.False(File.Exists(compte));
            Assert.Equal("scelle-en-repli", File.ReadAllText(compte + ".repli-ecarte"));
            Assert.Equal("identite", SolvedexStockageDuCompte.AnnonceDuRepliEnAttente());
            Assert.Equal(1, SolvedexStockageDuCompte.PrendreLeCompteDesReplis());
            Assert.Equal(0, SolvedexStockageDuCompte.PrendreLeCompteDesReplis());

            File.WriteAllText(compte, "scelle-dpapi");
            SolvedexStockageDuCompte.NoterLEcriture(compte, "online-account.json", "scelle-dpapi");
            Assert.True(SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(compte, true, out _));
            Assert.True(File.Exists(compte));
            SolvedexStockageDuCompte.OublierLAnnonceDuRepli();
        }
    }
}
