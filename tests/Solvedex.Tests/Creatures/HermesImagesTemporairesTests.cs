using System;
using System.IO;
using System.Threading.Tasks;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    public class HermesImagesTemporairesTests : IDisposable
    {
        readonly string racine = Path.Combine(Path.GetTempPath(), "t5-images-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(racine)) Directory.Delete(racine, true); }

        static string Dossier(string racine, string nom)
        {
            var dossier = Path.Combine(racine, nom);
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "a.image"), "x");
            File.WriteAllText(dossier + ".proprietaire", "");
            return dossier;
        }

        [Fact]
        public async Task ASessionCollectsOrphansKeepsLiveSessionsAndReturnsItsFiles()
        {
            var orphelin = Dossier(racine, "session-orphelin");
            var vivant = Dossier(racine, "session-vivant");
            File.WriteAllText(Path.Combine(racine, "image-ancien.image"), "x");
            File.WriteAllText(Path.Combine(racine, "rejeu-ancien.png"), "x");
            using (new FileStream(vivant + ".proprietaire", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var session = new HermesImagesTemporaires.Session(racine))
            {
                await session.Prete;
                Assert.False(Directory.Exists(orphelin));
                Assert.False(File.Exists(orphelin + ".proprietaire"));
                Assert.True(File.Exists(Path.Combine(vivant, "a.image")));
                Assert.Empty(Directory.GetFiles(racine, "image-*"));
                Assert.Empty(Directory.GetFiles(racine, "rejeu-*"));

                var fichier = await session.Creer(new byte[] { 1, 2, 3 });
                Assert.Equal(session.Dossier, Path.GetDirectoryName(fichier.Chemin));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(fichier.Chemin));
                await fichier.Effacer();
                Assert.False(File.Exists(fichier.Chemin));
            }
        }

        [Fact]
        public async Task AClosedSessionRefusesNewFilesAndIsCollectedByTheNext()
        {
            var premiere = new HermesImagesTemporaires.Session(racine);
            await premiere.Prete;
            premiere.Dispose();
            await premiere.Fin;
            await Assert.ThrowsAsync<ObjectDisposedException>(() => premiere.Creer(new byte[1]));

            using var seconde = new HermesImagesTemporaires.Session(racine);
            await seconde.Prete;
            Assert.False(Directory.Exists(premiere.Dossier));
            Assert.True(Directory.Exists(seconde.Dossier));
        }
    }
}
