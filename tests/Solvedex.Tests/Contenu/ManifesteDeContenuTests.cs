using System.IO;
using SOLVEDEX;
using Xunit;

namespace Solvedex.Tests.Contenu
{
    public sealed class ManifesteDeContenuTests
    {
        private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        private static string Manifeste(string chemin, string catalogue)
        {
            return "{\"release\":\"r-2026.1\",\"platform\":\"StandaloneWindows64\"," +
                   "\"files\":[{\"path\":\"" + chemin + "\",\"length\":12,\"sha256\":\"" + Sha + "\"}]," +
                   "\"catalogs\":{\"StandaloneWindows64\":\"" + catalogue + "\"}," +
                   "\"retired\":{\"creatures\":[\"abeille\"]}," +
                   "\"shell\":{\"protocol_version\":35,\"compatible_shell_min\":\"1.2.0\"}}";
        }

        [Fact]
        public void UnManifesteSeRelitDeSaFormeCanonique()
        {
            var lu = ContentReleaseManifest.Parse(Manifeste("StandaloneWindows64/catalog.json", "StandaloneWindows64/catalog.json"));
            var relu = ContentReleaseManifest.Parse(lu.ToJson());

            Assert.Equal(lu.ToJson(), relu.ToJson());
            Assert.Equal(12L, relu.TotalLength);
            Assert.Equal("StandaloneWindows64/catalog.json", relu.CatalogFor("StandaloneWindows64"));
            Assert.Equal(new[] { "abeille" }, relu.retired.creatures);
            Assert.Equal(35, relu.coquille.protocolVersion);
        }

        [Fact]
        public void UnCatalogueQuiNEstPasUnFichierDeclareEstRefuse()
        {
            var lu = ContentReleaseManifest.Parse(Manifeste("StandaloneWindows64/a.bundle", "StandaloneWindows64/catalog.json"));

            Assert.Throws<InvalidDataException>(() => lu.CatalogFor("StandaloneWindows64"));
            Assert.Throws<InvalidDataException>(() => lu.CatalogFor("Android"));
        }

        [Theory]
        [InlineData("../dehors.bin")]
        [InlineData("a//b.bin")]
        [InlineData("a\\\\b.bin")]
        [InlineData("C:/b.bin")]
        [InlineData("./b.bin")]
        public void UnCheminQuiSortDeLaReleaseEstRefuse(string chemin)
        {
            Assert.Throws<InvalidDataException>(() => ContentReleaseManifest.Parse(Manifeste(chemin, chemin)));
        }

        [Theory]
        [InlineData("r-2026.1", true)]
        [InlineData(".staging-1", false)]
        [InlineData("a/b", false)]
        [InlineData("..", false)]
        [InlineData("", false)]
        public void SeulUnIdentifiantSurNommeUneRelease(string id, bool sur)
        {
            Assert.Equal(sur, ContentStore.IsSafeReleaseId(id));
        }
    }
}
