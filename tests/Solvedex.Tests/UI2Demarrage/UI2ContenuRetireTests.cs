using System.Collections.Generic;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    [Collection("Environment")]
    public sealed class UI2ContenuRetireTests
    {
        private static string Corps(long revision, string creatures, string cosmetiques) =>
            "{\"auth\":true,\"retired_content\":{\"revision\":" + revision + ",\"creatures\":[" + creatures
            + "],\"cosmetics\":[" + cosmetiques + "]}}";

        // The served withdrawal list hides creatures and cosmetics at once; an older revision that
        // arrives late cannot bring them back; a newer list lifts them; a migration hides nothing.
        [Fact]
        public void LaListeServieMasqueEtLeveLesRetraitsSelonSaRevision()
        {
            UI2ContenuRetire.ResetForTests();
            const long revision = 1_000_000;
            UI2ContenuRetire.Recevoir(Corps(revision,
                "{\"key\":\"T7Brumelin\"},{\"key\":\"t7migrant\",\"replacement\":\"T7MIGRANT\"}",
                "{\"key\":\"t7_chapeau_lune\"}"), "test", avecAvis: false);

            Assert.True(UI2ContenuRetire.CreatureMasquee("t7brumelin"));
            Assert.False(UI2ContenuRetire.CreatureMasquee("t7migrant"));
            Assert.True(UI2ContenuRetire.CosmetiqueMasque("T7_CHAPEAU_LUNE"));
            Assert.Equal(new[] { "t7autre" }, UI2ContenuRetire.SansLesCreaturesRetirees(new List<string> { "T7Brumelin", "t7autre" }));

            UI2ContenuRetire.Recevoir(Corps(revision - 1, "", ""), "test", avecAvis: false);
            Assert.True(UI2ContenuRetire.CreatureMasquee("t7brumelin"));

            UI2ContenuRetire.Recevoir(Corps(revision + 1, "", ""), "test", avecAvis: false);
            Assert.False(UI2ContenuRetire.CreatureMasquee("t7brumelin"));
            Assert.False(UI2ContenuRetire.CosmetiqueMasque("t7_chapeau_lune"));
        }
    }
}
