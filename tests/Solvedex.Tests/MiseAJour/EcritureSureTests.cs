using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    public sealed class EcritureSureTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "solvedex-ecriture-" + Guid.NewGuid().ToString("N"));
        private readonly string cible;

        public EcritureSureTests()
        {
            Directory.CreateDirectory(dossier);
            cible = Path.Combine(dossier, "validation.txt");
        }

        public void Dispose() { Directory.Delete(dossier, true); }

        [Fact]
        public void LaCibleEstRemplaceeEntiereParUnTemporaireRenomme()
        {
            File.WriteAllText(cible, "ancien");
            var gestes = new List<string>();

            string refus = SolvedexEcritureSure.Ecrire(cible, Encoding.UTF8.GetBytes("nouveau contenu"), gestes.Add);

            Assert.Null(refus);
            Assert.Equal("nouveau contenu", File.ReadAllText(cible));
            Assert.Equal(new[] { SolvedexEcritureSure.GesteTemporaireEcrit, SolvedexEcritureSure.GestePose }, gestes);
            Assert.Equal(new[] { cible }, Directory.GetFileSystemEntries(dossier));
        }

        [Fact]
        public void UnContenuRefuseLaisseLAncienneCibleEtAucunTemporaire()
        {
            File.WriteAllText(cible, "ancien");

            string refus = SolvedexEcritureSure.Ecrire(cible, flux =>
            {
                flux.Write(new byte[] { 1, 2, 3 }, 0, 3);
                throw new SolvedexContenuRefuseException("fichier-manquant");
            }, null);

            Assert.Equal(SolvedexEcritureSure.RefusContenu, refus);
            Assert.Equal("ancien", File.ReadAllText(cible));
            Assert.Equal(new[] { cible }, Directory.GetFileSystemEntries(dossier));
        }

        [Theory]
        [InlineData("lien")]
        [InlineData("dossier")]
        public void UnLienOuUnDossierALaPlaceDeLaCibleEstRefuseSansRienToucher(string occupant)
        {
            string autre = Path.Combine(dossier, "ailleurs.txt");
            File.WriteAllText(autre, "intact");
            if (occupant == "lien") File.CreateSymbolicLink(cible, autre);
            else Directory.CreateDirectory(cible);

            string refus = SolvedexEcritureSure.Ecrire(cible, Encoding.UTF8.GetBytes("x"), null);

            Assert.Equal(SolvedexEcritureSure.RefusCible, refus);
            Assert.Equal("intact", File.ReadAllText(autre));
            Assert.Equal(2, Directory.GetFileSystemEntries(dossier).Length);
        }

        [Fact]
        public void LeMenageNeRetireQueLesTemporairesDeLaFormeAssezVieux()
        {
            string vieux = SolvedexEcritureSure.NomDeTemporaire(cible);
            string jeune = SolvedexEcritureSure.NomDeTemporaire(cible);
            string autre = Path.Combine(dossier, "notes.tmp");
            foreach (string f in new[] { vieux, jeune, autre }) File.WriteAllText(f, "");
            File.SetLastWriteTimeUtc(vieux, DateTime.UtcNow.AddHours(-1));
            File.SetLastWriteTimeUtc(autre, DateTime.UtcNow.AddHours(-1));

            int retires = SolvedexEcritureSure.RetirerLesTemporairesOrphelins(dossier, TimeSpan.FromMinutes(10), DateTime.UtcNow);

            Assert.Equal(1, retires);
            Assert.False(File.Exists(vieux));
            Assert.True(File.Exists(jeune) && File.Exists(autre));
        }
    }
}
