using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2GalerieContratTests
    {
        // A gallery page is read whole or refused with its reason, never taken for an empty
        // gallery; the page count rounds up from total and page size.
        [Theory]
        [InlineData("{\"items\":[],\"page\":2,\"page_size\":20,\"total\":45,\"has_next\":true}", "", 1, 3)]
        [InlineData("{\"items\":[],\"page\":1,\"page_size\":20,\"total\":0,\"has_next\":false}", "", 0, 1)]
        [InlineData("{\"items\":[],\"page\":1,\"page\":2,\"page_size\":20,\"total\":0,\"has_next\":false}", "clef-double:page", 0, 1)]
        [InlineData("{\"items\":[],\"page\":1,\"page_size\":20,\"total\":0}", "clef-absente:has_next", 0, 1)]
        [InlineData("{\"items\":[],\"page\":0,\"page_size\":20,\"total\":0,\"has_next\":false}", "borne:page", 0, 1)]
        [InlineData("{\"items\":[{\"id\":\"x\"}],\"page\":1,\"page_size\":20,\"total\":1,\"has_next\":false}", "fiches-toutes-illisibles", 0, 1)]
        public void UnePageDeGalerieSuitSonContrat(string corps, string raison, int page, int pages)
        {
            bool lue = UI2GalerieContrat.LirePage(corps, out var resultat, out string refus);
            Assert.Equal(raison.Length == 0, lue);
            Assert.Equal(raison, refus);
            Assert.Equal((page, pages), (resultat.page, resultat.pages));
        }
    }
}
