using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2LibellesTests
    {
        // A rarity chip resolves its computed term with no text of its own: the shipped table
        // names every rank, clamped as the shop clamps it, and French falls back to English.
        [Fact]
        public void LaRareteCalculeeSeLitDansLaTableEmbarquee()
        {
            for (int rang = 1; rang <= UI2Boutique.RareteMaximale; rang++)
            {
                Assert.NotEqual(string.Empty, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), "en", string.Empty));
            }
            Assert.Equal("Legendary", UI2Strings.Resolve(UI2Boutique.TermeDeRarete(9), "en", string.Empty));
            Assert.Equal("Common", UI2Strings.Resolve(UI2Boutique.TermeDeRarete(0), "fr", string.Empty));
        }
    }
}
