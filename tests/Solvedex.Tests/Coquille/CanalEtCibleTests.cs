using System;
using System.IO;
using SOLVEDEX;
using SOLVEDEX.MiseAJour;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    [Collection("Environment")]
    public sealed class CanalEtCibleTests
    {
        [Fact]
        public void LeCanalEmbarqueDonneLesEnTetesDeLaRequete()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "solvedex-canal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "distribution-channel.json"), "{\"channel\":\"steam\"}");
            string avant = Environment.GetEnvironmentVariable("SOLVEDEX_RESOURCES");
            Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", dossier);
            try
            {
                SolvedexCanalDeDistribution.ResetForTests();
                SolvedexCibleDuClient.ResoudreCommeUnPlayerPourLesTests(RuntimePlatform.WindowsPlayer, () => SolvedexCanalDeDistribution.Canal);
                var requete = new UnityWebRequest("http://127.0.0.1/capabilities");

                SolvedexCibleDuClient.Poser(requete);

                Assert.Equal("windows", requete.GetRequestHeader(SolvedexCibleDuClient.EnTeteDePlateforme));
                Assert.Equal("steam", requete.GetRequestHeader(SolvedexCibleDuClient.EnTeteDeCanal));
                Assert.False(SolvedexCanalDeDistribution.MiseAJourDuCodeActive);
                UnityEngine.Object.DestroyImmediate(Resources.Load<TextAsset>(SolvedexCanalDeDistribution.CheminDeLaRessource));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", avant);
                SolvedexCanalDeDistribution.ResetForTests();
                SolvedexCibleDuClient.ResetForTests();
                Directory.Delete(dossier, true);
            }
        }

        [Theory]
        [InlineData(null, false, SolvedexCanal.Inconnu, "absent")]
        [InlineData("{\"channel\":\"site\"}", true, SolvedexCanal.Inconnu, "ignore-editeur")]
        [InlineData("{\"channel\":\"site\"}", false, SolvedexCanal.Site, "lu")]
        [InlineData(" {\"channel\" : \"googleplay\"} ", false, SolvedexCanal.GooglePlay, "lu")]
        [InlineData("{\"channel\":\"Steam\"}", false, SolvedexCanal.Inconnu, "canal-inconnu")]
        [InlineData("{\"channel\":\"site\",\"autre\":1}", false, SolvedexCanal.Inconnu, "illisible")]
        [InlineData("{\"channel\":\"site\",\"channel\":\"steam\"}", false, SolvedexCanal.Inconnu, "illisible")]
        [InlineData("{\"channel\":null}", false, SolvedexCanal.Inconnu, "illisible")]
        [InlineData("{\"channel\":\"site\"", false, SolvedexCanal.Inconnu, "illisible")]
        [InlineData("[\"site\"]", false, SolvedexCanal.Inconnu, "illisible")]
        public void SeulUnDocumentExactNommeUnCanal(string json, bool editeur, SolvedexCanal canal, string etat)
        {
            Assert.Equal(canal, SolvedexCanalDeDistribution.Lire(json, editeur, out string lu));
            Assert.Equal(etat, lu);
        }

        [Theory]
        [InlineData(SolvedexCanal.Site, RuntimePlatform.WindowsPlayer, false, false, true)]
        [InlineData(SolvedexCanal.Site, RuntimePlatform.OSXPlayer, false, false, true)]
        [InlineData(SolvedexCanal.Steam, RuntimePlatform.WindowsPlayer, false, false, false)]
        [InlineData(SolvedexCanal.Site, RuntimePlatform.LinuxPlayer, false, false, false)]
        [InlineData(SolvedexCanal.Site, RuntimePlatform.WindowsPlayer, true, false, false)]
        [InlineData(SolvedexCanal.Site, RuntimePlatform.WindowsPlayer, false, true, false)]
        public void SeulLeSiteSurUnPlayerDeBureauMetLeCodeAJour(SolvedexCanal canal, RuntimePlatform plateforme, bool editeur, bool batch, bool active)
        {
            Assert.Equal(active, SolvedexCanalDeDistribution.EstActive(canal, plateforme, editeur, batch));
        }

        // Le canal annoncé se déduit de la plateforme finale ; une valeur forcée mal formée est ignorée et nommée.
        [Theory]
        [InlineData(RuntimePlatform.Android, SolvedexCanal.Site, null, null, "android", "site", null)]
        [InlineData(RuntimePlatform.IPhonePlayer, SolvedexCanal.Site, null, null, "ios", "appstore", null)]
        [InlineData(RuntimePlatform.Android, SolvedexCanal.GooglePlay, null, null, "android", "googleplay", null)]
        [InlineData(RuntimePlatform.LinuxPlayer, SolvedexCanal.GooglePlay, null, null, "windows", "site", null)]
        [InlineData(RuntimePlatform.OSXPlayer, SolvedexCanal.Steam, null, null, "macos", "steam", null)]
        [InlineData(RuntimePlatform.WindowsPlayer, SolvedexCanal.Steam, "android", null, "android", "googleplay", null)]
        [InlineData(RuntimePlatform.WindowsPlayer, SolvedexCanal.Steam, "console", null, "console", "site", null)]
        [InlineData(RuntimePlatform.WindowsPlayer, SolvedexCanal.Site, "win dows", "steam!", "windows", "site", "SOLVEDEX_CLIENT_PLATFORM,SOLVEDEX_CLIENT_CHANNEL")]
        [InlineData(RuntimePlatform.WindowsPlayer, SolvedexCanal.Site, null, "canal-de-test_1.0", "windows", "canal-de-test_1.0", null)]
        [InlineData(RuntimePlatform.WindowsPlayer, SolvedexCanal.Site, null, "abcdefghijklmnopqrstuvwxyz0123456", "windows", "site", "SOLVEDEX_CLIENT_CHANNEL")]
        public void LaCibleAnnonceeSuitLaPlateformeEtLesValeursForcees(RuntimePlatform reelle, SolvedexCanal duBuild,
            string plateformeForcee, string canalForce, string plateforme, string canal, string ignorees)
        {
            SolvedexCibleDuClient.Resoudre(reelle, () => duBuild, plateformeForcee, canalForce,
                out string p, out string c, out string i);

            Assert.Equal((plateforme, canal, ignorees), (p, c, i));
        }
    }
}
