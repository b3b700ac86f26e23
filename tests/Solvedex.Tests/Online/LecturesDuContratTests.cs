using SOLVEDEX;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class LecturesDuContratTests
    {
        [Theory]
        [InlineData("{\"a\":1,\"b\":{\"a\":2}}", "a", "1")]
        [InlineData("{\"b\":{\"a\":2}}", "a", null)]
        [InlineData("{\"a\":\"x\\\"y\"}", "a", "\"x\\\"y\"")]
        [InlineData("[1]", "a", null)]
        public void LaValeurDuPremierNiveauResteBrute(string json, string cle, string attendue)
        {
            Assert.Equal(attendue, UI2Loadout.ValeurAuPremierNiveau(json, cle));
        }

        [Theory]
        [InlineData("/content/characters/chr_1/package", true)]
        [InlineData("//hote/x", false)]
        [InlineData("/content/../secret", false)]
        [InlineData("/content/x?token=1", false)]
        [InlineData("content/x", false)]
        public void LaRouteRelativeSuitSaGrammaire(string route, bool conforme)
        {
            Assert.Equal(conforme, UI2Loadout.GrammaireDeRouteRelativeConforme(route));
        }

        [Theory]
        [InlineData("{\"a\":1,\"a\":2}", false)]
        [InlineData("{\"a\":1.5}", false)]
        [InlineData("{\"a\":1} x", false)]
        [InlineData("{\"a\":[true,null,\"t\"]}", true)]
        public void LeLecteurStrictRefuseCeQuiSortDuContrat(string json, bool lu)
        {
            Assert.Equal(lu, SolvedexJsonStrict.TryLire(json, out SolvedexValeurJson valeur, out _));
            if (lu) Assert.Equal(SolvedexGenreJson.Objet, valeur.Genre);
        }

        [Fact]
        public void LeRosterNoteLApparenceDeChaqueMembre()
        {
            UI2LoadoutsDAutrui.OublierLeCompte();
            string corps = "{\"members\":[{\"solvedex_id\":\"acc_1\",\"display_name\":\"Lea\",\"is_me\":false,"
                + "\"loadout\":{\"creature\":\"cast_fizz\",\"hats\":\"\",\"glasses\":\"\",\"shoes\":\"\",\"boomerangs\":\"\"}}]}";
            Assert.True(UI2BackendContractParser.ParseRosterDeContexte(corps, out var membres, out _));
            Assert.Single(membres);
            Assert.Equal("cast_fizz", UI2LoadoutsDAutrui.CreatureDuSiege("acc_1", "repli"));
            Assert.Equal("repli", UI2LoadoutsDAutrui.CreatureDuSiege("acc_2", "repli"));
            Assert.Equal(1, UI2LoadoutsDAutrui.Comptees);
        }
    }
}
