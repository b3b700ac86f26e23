using System;
using System.IO;
using System.IO.Compression;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    public sealed class UI2PaquetsDePersonnageTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-paquets-" + Guid.NewGuid().ToString("N"));

        public UI2PaquetsDePersonnageTests() => Directory.CreateDirectory(dossier);

        public void Dispose() => Directory.Delete(dossier, true);

        private string Archive(string nom, string corps)
        {
            string chemin = Path.Combine(dossier, nom + ".zip");
            using (ZipArchive zip = ZipFile.Open(chemin, ZipArchiveMode.Create))
            {
                using (var ecrit = new StreamWriter(zip.CreateEntry("manifest.json").Open())) ecrit.Write("{\"id\":\"" + nom + "\"}");
                using (var ecrit = new StreamWriter(zip.CreateEntry("meshes/corps.bin").Open())) ecrit.Write(corps);
            }
            return chemin;
        }

        // A received character package is admitted only under the distribution hash announced for it,
        // before anything is extracted, and only as a whole character package: neither refusal leaves
        // a link in characters-cache.
        [Fact]
        public void UnPaquetRecuNEntreAuCacheQueSousSonHashEtEntier()
        {
            string racine = Path.Combine(dossier, UI2PaquetsDePersonnage.DossierDeCache);
            string archive = Archive("perso-1", "sommets");
            string sha = UI2PaquetsDePersonnage.HacherEtValiderLArchive(archive, out _, out _);

            string autre = Archive("perso-2", "autres-sommets");
            Assert.Throws<InvalidOperationException>(() =>
                UI2PaquetsDePersonnage.InstallerLArchiveRecue(racine, autre, Path.Combine(dossier, "reception-2"), sha, "perso-2"));
            Assert.True(File.Exists(autre));
            Assert.False(Directory.Exists(Path.Combine(dossier, "reception-2")));

            var refus = Assert.Throws<InvalidOperationException>(() =>
                UI2PaquetsDePersonnage.InstallerLArchiveRecue(racine, archive, Path.Combine(dossier, "reception-1"), sha, "perso-1"));
            Assert.Contains("creature.glb", refus.Message);
            Assert.Equal(string.Empty, UI2PaquetsDePersonnage.ResoudreLeCacheSurLaRacine(racine, sha));
        }
    }
}
