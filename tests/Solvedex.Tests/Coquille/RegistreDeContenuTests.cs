using System;
using System.IO;
using SOLVEDEX;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    [Collection("Environment")]
    public sealed class RegistreDeContenuTests
    {
        [Fact]
        public void SansContenuMonteLaCoquilleServeSesSonsMaisJamaisUneFamilleQuiLAQuittee()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "solvedex-registre-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dossier, "RegistreDeTest"));
            File.WriteAllText(Path.Combine(dossier, "RegistreDeTest", "amorce.txt"), "son-d-amorce");
            File.WriteAllText(Path.Combine(dossier, "RegistreDeTest", "Loutre_Cast.txt"), "coquille");
            string avant = Environment.GetEnvironmentVariable("SOLVEDEX_RESOURCES");
            Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", dossier);
            ContentUpdateFlag.ForceForTests(false);
            try
            {
                TextAsset son = SolvedexRegistreDeContenu.Resoudre<TextAsset>(
                    SolvedexRegistreDeContenu.AdresseDeSon(" Amorce "), "RegistreDeTest/amorce");
                string adresse = SolvedexRegistreDeContenu.AdresseDeCoquilleDepuisLeChemin("RegistreDeTest/Loutre_Cast");

                Assert.Equal("son-d-amorce", son.text);
                Assert.Equal("cast/loutre/prefab", adresse);
                Assert.Null(SolvedexRegistreDeContenu.Resoudre<TextAsset>(adresse, "RegistreDeTest/Loutre_Cast"));
                UnityEngine.Object.DestroyImmediate(son);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", avant);
                ContentUpdateFlag.ResetForTests();
                Directory.Delete(dossier, true);
            }
        }

        [Theory]
        [InlineData("cast/loutre/prefab", true, "creature", "loutre")]
        [InlineData("cast//prefab", false, "", "")]
        [InlineData("cast/loutre/mesh", false, "", "")]
        [InlineData("portrait/loutre/lobby-idle", true, "creature", "loutre")]
        [InlineData("perchoir/loutre", true, "creature", "loutre")]
        [InlineData("cosmetique/piece_hat_bootl", true, "cosmetic", "hat")]
        [InlineData("cosmetique/piece_", true, "cosmetic", "piece_")]
        [InlineData("cosmetique/chapeau", true, "cosmetic", "chapeau")]
        [InlineData("catalogue/cast", false, "", "")]
        [InlineData("son/loutre", false, "", "")]
        public void UneAdresseNommeSonArticleSeulementDansSesFormesExactes(string adresse, bool article, string genre, string cle)
        {
            Assert.Equal(article, SolvedexRegistreDeContenu.ArticleDeLAdresse(adresse, out string g, out string c));
            Assert.Equal((genre, cle), (g, c));
        }

        [Theory]
        [InlineData("son/x", true, false)]
        [InlineData("sonic/x", false, false)]
        [InlineData("carte/plage nord/scene", false, true)]
        [InlineData("cartes/x", false, false)]
        [InlineData("catalogue/gardes-du-bord", false, true)]
        [InlineData("recompense/aura/braise", false, false)]
        [InlineData("cosmetique/chapeau", false, true)]
        public void LesFamillesSeDistinguentAuSegmentEntier(string adresse, bool dAmorce, bool horsCoquille)
        {
            Assert.Equal((dAmorce, horsCoquille), (SolvedexRegistreDeContenu.DAmorce(adresse), SolvedexRegistreDeContenu.HorsCoquille(adresse)));
        }
    }
}
