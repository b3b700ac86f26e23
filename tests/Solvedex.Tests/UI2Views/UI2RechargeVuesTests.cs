using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2RechargeVuesTests : System.IDisposable
    {
        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose() => banc.Dispose();

        // With real-money payments closed, the top-up opens with its packs dimmed (nothing can be
        // bought), and its Close button closes it.
        [Fact]
        public void LaRechargeResteFermeeAuxPaiementsEtSeFerme()
        {
            var ecran = banc.Installer<UI2Recharge>(UI2Recharge.CatalogName);

            Assert.True(UI2Recharge.Ouvrir());
            banc.Tourner();

            Assert.True(ecran.IsOpen);
            Assert.True(ecran.contenu.AchatsEstompes);
            Assert.Empty(banc.Erreurs);

            ecran.boutonFermer.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => !ecran.IsOpen);
            Assert.False(ecran.IsOpen);
        }
    }
}
