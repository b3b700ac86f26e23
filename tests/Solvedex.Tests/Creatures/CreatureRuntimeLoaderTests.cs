using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    public class CreatureRuntimeLoaderTests : IDisposable
    {
        readonly string racine = Path.Combine(Path.GetTempPath(), "t5-loader-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(racine)) Directory.Delete(racine, true); }

        [Theory]
        [InlineData("{\"status\":\"rejected\"}", "manifest.status='rejected'")]
        [InlineData(null, "manifest.status='(manifeste absent)'")]
        [InlineData("{\"status\":\"ok-baked-face\"}", "glTFast LoadFile a échoué")]
        public async Task OnlyAPipelineResultMarkedOkReachesTheImport(string manifeste, string erreur)
        {
            var dossier = Path.Combine(racine, "poissonglobe");
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "creature.glb"), "pas un glb " + manifeste);
            if (manifeste != null) File.WriteAllText(Path.Combine(dossier, "manifest.json"), manifeste);

            var resultat = await CreatureRuntimeLoader.LoadAsync(dossier, 5f);
            Assert.True(resultat.failed);
            Assert.Equal("poissonglobe", resultat.slug);
            Assert.True(resultat.error.Contains(erreur), resultat.error);
            Assert.Null(resultat.creatureGo);
        }
    }
}
