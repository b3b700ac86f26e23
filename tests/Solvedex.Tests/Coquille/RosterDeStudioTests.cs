using SOLVEDEX;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    public sealed class RosterDeStudioTests
    {
        private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        private static string Capacites(string url, string sha, string octets) =>
            "{\"version\":3,\"studio_roster\":{\"manifest_url\":\"" + url + "\",\"manifest_sha256\":\"" + sha
            + "\",\"manifest_bytes\":" + octets + ",\"revision\":\"r-12\"}}";

        [Theory]
        [InlineData("{\"version\":3}", false, false, null)]
        [InlineData("{\"studio_roster\":null}", false, false, null)]
        [InlineData("{\"studio_roster\":[]}", false, true, "studio_roster")]
        [InlineData("https://cdn.example/roster.json|UPPER|2048", false, true, null)]
        [InlineData("http://127.0.0.1:9000/roster.json||2048", false, true, "manifest_url")]
        [InlineData("http://127.0.0.1:9000/roster.json||2048", true, true, null)]
        [InlineData("http://cdn.example/roster.json||2048", true, true, "manifest_url")]
        [InlineData("https://cdn.example/roster.json#x||2048", false, true, "manifest_url")]
        [InlineData("https://cdn.example/roster.json|court|2048", false, true, "manifest_sha256")]
        [InlineData("https://cdn.example/roster.json||0", false, true, "manifest_bytes")]
        [InlineData("https://cdn.example/roster.json||4194305", false, true, "manifest_bytes")]
        [InlineData("https://cdn.example/roster.json||20.5", false, true, "manifest_bytes")]
        public void LEnveloppeDuRosterNEstExploitableQueBienFormee(string cas, bool boucleLocale, bool servie, string refus)
        {
            string corps = cas;
            if (cas.Contains("|"))
            {
                string[] p = cas.Split('|');
                corps = Capacites(p[0], p[1] == "UPPER" ? Sha.ToUpperInvariant() : p[1] == "court" ? "abc" : Sha, p[2]);
            }

            SolvedexRosterDeStudio.Enveloppe enveloppe = SolvedexRosterDeStudio.LireLEnveloppe(corps, boucleLocale);

            Assert.Equal((servie, refus), (enveloppe.Servie, enveloppe.Refus));
            Assert.Equal(servie && refus == null, enveloppe.Exploitable);
            if (enveloppe.Exploitable)
                Assert.Equal((Sha, "r-12"), (enveloppe.EmpreinteDuManifeste, enveloppe.Revision));
        }

        private static string Creature(string id, string sha, int format, string url) =>
            "{\"id\":\"" + id + "\",\"slug\":\" loutre \",\"package_sha256\":\"" + sha + "\",\"format\":" + format
            + ",\"names\":{\"fr\":\"Loutre\"},\"file\":{\"path\":\"paquets/loutre.bin\",\"url\":\"" + url
            + "\",\"sha256\":\"" + Sha + "\",\"bytes\":1200}}";

        private static string Id(char c) => "chr_" + new string(c, 12) + "5" + new string(c, 3) + "8" + new string(c, 15);

        [Fact]
        public void LeManifesteDuRosterGardeLesCreaturesConformesEtCompteLesAutres()
        {
            string id = Id('0');
            const string url = "https://cdn.example/studio/paquets/loutre.bin";
            string json = "{\"schema\":\"solvedex.studio-roster/1\",\"revision\":\"r-12\",\"creatures\":["
                + Creature(id, Sha, 2, url) + ","
                + Creature(id, Sha, 2, url) + ","
                + Creature(Id('f'), Sha.ToUpperInvariant(), 2, url) + ","
                + Creature(Id('a'), Sha, 2, "https://cdn.example/studio/autre.bin") + ","
                + Creature(Id('b'), Sha, 3, url) + ","
                + Creature("chr_06efeaad4f935c0382e719f0771e0875", Sha, 2, url) + ",7]}";

            Assert.True(SolvedexRosterDeStudio.TryLireLeManifeste(json, Sha, false, out var manifeste, out string raison));

            Assert.Null(raison);
            var seule = Assert.Single(manifeste.Creatures);
            Assert.Equal((id, "loutre", "https://cdn.example/studio/"), (seule.Id, seule.Slug, seule.Racine));
            Assert.Equal((4, 1), (manifeste.Ecartees, manifeste.FormatsNonLus));
            Assert.False(SolvedexRosterDeStudio.TryLireLeManifeste(json.Replace("roster/1", "roster/2"), Sha, false, out _, out raison));
            Assert.Equal("schema", raison);
        }
    }
}
