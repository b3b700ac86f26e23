using System;
using System.IO;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    [Collection("Environment")]
    public sealed class UI2CachePaquetsBorneTests : IDisposable
    {
        private readonly string racine = Path.Combine(Path.GetTempPath(), "t7-paquets-" + Guid.NewGuid().ToString("N"));

        public UI2CachePaquetsBorneTests() => Directory.CreateDirectory(racine);

        public void Dispose()
        {
            UI2PaquetsDePersonnage.ForcerLesPlafondsPourLesBancs(0, 0);
            Directory.Delete(racine, true);
        }

        private string Paquet(char c, int heures)
        {
            string dossier = Path.Combine(racine, new string(c, 64));
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "manifest.json"), "{}");
            Directory.SetLastWriteTimeUtc(dossier, DateTime.UtcNow.AddHours(-heures));
            return dossier;
        }

        // Over its ceiling the cache evicts the oldest packages first, never one a reader holds,
        // and clears stale download residue and pointers to nothing.
        [Fact]
        public void LeRangementEvinceLesPlusAnciensSaufCeuxQuOnLit()
        {
            UI2PaquetsDePersonnage.ForcerLesPlafondsPourLesBancs(1L << 30, 2);
            string lu = Paquet('a', 40), vieux = Paquet('b', 30), moyen = Paquet('c', 20), recent = Paquet('d', 10);
            string residu = Path.Combine(racine, "x.fetch-1");
            File.WriteAllText(residu, "morceau");
            File.SetLastWriteTimeUtc(residu, DateTime.UtcNow.AddHours(-2));
            string lienMort = Path.Combine(racine, "cast_fizz.lien");
            File.WriteAllText(lienMort, new string('e', 64));

            using (UI2CachePaquetsBorne.RetenirLecture(lu))
                UI2CachePaquetsBorne.Ranger(racine);

            Assert.True(Directory.Exists(lu));
            Assert.False(Directory.Exists(vieux));
            Assert.False(Directory.Exists(moyen));
            Assert.True(Directory.Exists(recent));
            Assert.False(File.Exists(residu));
            Assert.False(File.Exists(lienMort));
        }
    }
}
