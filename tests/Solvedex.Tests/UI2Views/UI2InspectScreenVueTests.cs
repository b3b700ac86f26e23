using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2InspectScreenVueTests
    {
        // The inspected account's name goes on the card, with the gestures offered on it; the hub's
        // header band formats its rank from the view's template.
        [Fact]
        public void LaCarteMontreLeCompteRegarde()
        {
            using (var vue = new VueDUnEcran<UI2InspectScreen>(UI2InspectScreen.CatalogName,
                () => UI2Inspect.Regarder(new UI2Social.Ami { accountId = "solvedex_0123456789abcdef0123456789a", displayName = "Zed" })))
            {
                Assert.Equal("Zed", vue.Ecran.cartePseudo.text);
                Assert.Equal("BLOCK", vue.Ecran.boutonBloquer.label.text);
                Assert.Equal("Rank —", vue.Ecran.bandeauRang.text);
            }
        }
    }
}
