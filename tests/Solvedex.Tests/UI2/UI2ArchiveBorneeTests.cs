using System;
using System.IO;
using System.IO.Compression;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    public sealed class UI2ArchiveBorneeTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "a8-archive-" + Guid.NewGuid().ToString("N"));

        public UI2ArchiveBorneeTests() => Directory.CreateDirectory(dossier);

        public void Dispose() => Directory.Delete(dossier, true);

        private string Archive(params string[] noms)
        {
            string chemin = Path.Combine(dossier, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive zip = ZipFile.Open(chemin, ZipArchiveMode.Create))
                foreach (string nom in noms)
                    using (var ecrit = new StreamWriter(zip.CreateEntry(nom).Open())) ecrit.Write("contenu");
            return chemin;
        }

        [Fact]
        public void UnPaquetSainSeDeplieEtUnCheminQuiSortEstRefuseAvantLExtraction()
        {
            string sain = Archive("manifest.json", "meshes/corps.bin");
            string sha = UI2ArchiveBornee.HacherEtValiderLArchive(sain, UI2ArchiveBornee.Bornes.Paquet, out int entrees, out long octets);
            Assert.Equal(64, sha.Length);
            Assert.Equal(2, entrees);
            Assert.Equal(14, octets);
            string destination = Path.Combine(dossier, "sortie");
            UI2ArchiveBornee.ExtraireLArchiveValidee(sain, destination, UI2ArchiveBornee.Bornes.Paquet);
            Assert.True(File.Exists(Path.Combine(destination, "meshes", "corps.bin")));

            string evasion = Archive("manifest.json", "../hors.bin");
            Assert.Throws<InvalidDataException>(() =>
                UI2ArchiveBornee.HacherEtValiderLArchive(evasion, UI2ArchiveBornee.Bornes.Paquet, out _, out _));
            Assert.Throws<InvalidDataException>(() =>
                UI2ArchiveBornee.ExtraireLArchiveValidee(evasion, Path.Combine(dossier, "autre"), UI2ArchiveBornee.Bornes.Paquet));
            Assert.False(File.Exists(Path.Combine(dossier, "hors.bin")));
        }

        [Theory]
        [InlineData(true, 0L, true)]
        [InlineData(false, 503L, true)]
        [InlineData(false, 429L, true)]
        [InlineData(false, 404L, false)]
        [InlineData(false, 400L, false)]
        public void UnRefusDeTransportOuDeServeurEstPassager(bool transport, long statut, bool temporaire)
        {
            Assert.Equal(temporaire, UI2ArchiveBornee.RefusTemporaire(transport, statut));
        }
    }
}
