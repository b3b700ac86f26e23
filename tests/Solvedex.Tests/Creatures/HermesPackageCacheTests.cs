using System;
using System.IO;
using System.Threading.Tasks;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    public class HermesPackageCacheTests : IDisposable
    {
        readonly string racine = Path.Combine(Path.GetTempPath(), "t5-cache-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(racine)) Directory.Delete(racine, true); }

        [Fact]
        public void AnInstalledPackageResolvesUntilOneOfItsFilesChangesThenItIsEvicted()
        {
            var source = PaquetDePersonnage.Ecrire(Path.Combine(racine, "source"));
            var hash = HermesRuntimeCompilerCore.ValidatePackage(source).packageHash;
            var cache = Path.Combine(racine, "cache");

            var installe = HermesPackageCache.Install(cache, source, hash.ToUpperInvariant());
            Assert.Equal(HermesPackageCache.PathFor(cache, hash), installe);
            Assert.Equal(new[] { installe }, Directory.GetDirectories(cache)); // no partial folder left
            Assert.Equal(installe, HermesPackageCache.Resolve(cache, hash));

            File.AppendAllText(Path.Combine(installe, "creature.glb"), "!");
            Assert.Null(HermesPackageCache.Resolve(cache, hash));
            Assert.False(Directory.Exists(installe));
        }

        [Fact]
        public async Task AMissIsFetchedIntoStagingAndAFetchOfAnotherPackageIsRefusedWithoutTrace()
        {
            var cache = Path.Combine(racine, "cache");
            var attendu = HermesRuntimeCompilerCore.ValidatePackage(PaquetDePersonnage.Ecrire(Path.Combine(racine, "ref"))).packageHash;

            var chemin = await HermesPackageCache.GetOrFetchAsync(cache, attendu, (h, d) => { PaquetDePersonnage.Ecrire(d); return Task.CompletedTask; });
            Assert.Equal(attendu, HermesRuntimeCompilerCore.ValidatePackage(chemin).packageHash);

            var autre = new string('a', 64);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                HermesPackageCache.GetOrFetchAsync(cache, autre, (h, d) => { PaquetDePersonnage.Ecrire(d, slug: "autre"); return Task.CompletedTask; }));
            Assert.Equal(new[] { chemin }, Directory.GetDirectories(cache));
        }

        [Theory]
        [InlineData("band", "FaceAnchor : cible incohérente")]
        [InlineData("contract", "diverge de la référence du manifest")]
        [InlineData("slug", "manifest.slug absent")]
        public void AContractOrManifestThatDoesNotHoldTogetherRefusesThePackage(string defaut, string motif)
        {
            var dossier = Path.Combine(racine, "p");
            if (defaut == "band") PaquetDePersonnage.Ecrire(dossier, bande: "\"y_center\": 0.4, \"y_lo\": 0.4, \"y_hi\": 0.6, \"confidence\": 0.9");
            if (defaut == "contract") PaquetDePersonnage.Ecrire(dossier, shaDuContrat: new string('0', 64));
            if (defaut == "slug") PaquetDePersonnage.Ecrire(dossier, slug: "");
            var erreur = Assert.Throws<InvalidOperationException>(() => HermesRuntimeCompilerCore.ValidatePackage(dossier));
            Assert.Contains(motif, erreur.Message);
        }
    }
}
