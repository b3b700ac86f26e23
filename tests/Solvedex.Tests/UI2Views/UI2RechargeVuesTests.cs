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

        // The credits "+" brick grafts beside a hub's credits balance once, and stays hidden and
        // unusable while payments offer no top-up.
        [Fact]
        public void LePlusDesCreditsSeGreffeEtResteCacheSansRecharge()
        {
            var hub = banc.Installer<UI2CollectionScreen>(UI2CollectionScreen.CatalogName);

            UI2ButtonStyle plus = UI2RechargeBalance.Greffer(hub);

            Assert.NotNull(plus);
            Assert.Same(hub.bandeauCristalViolet.transform.parent, plus.transform.parent);
            Assert.Equal("ObtenirCredits", plus.name);
            Assert.Same(plus, UI2RechargeBalance.Greffer(hub));
            Assert.Equal(0f, plus.GetComponent<UnityEngine.CanvasGroup>().alpha);
            Assert.False(plus.GetComponent<Button>().enabled);
        }
    }
}
