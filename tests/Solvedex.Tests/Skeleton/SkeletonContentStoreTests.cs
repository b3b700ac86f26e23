using System;
using System.IO;
using System.Reflection;
using Refonte.Hermes;
using SOLVEDEX;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    [Collection("Environment")]
    public class SkeletonContentStoreTests
    {
        /// <summary>
        /// The skeleton listener's start: the shipped store, mounted before the transport, lets the
        /// cast catalogue resolve; a tampered file closes the transport with the code's reason.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheShippedStoreMountedBeforeTheTransportGivesTheCastCatalogue(bool tampered)
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-store-" + Guid.NewGuid().ToString("N"));
            string store = Path.Combine(temp, "store");
            CopyTree(Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"), store);
            if (tampered)
            {
                File.AppendAllText(Path.Combine(store, "releases", "local-match-1", "StandaloneLinux64", "HermesCastCatalog.asset.json"), " ");
            }
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            try
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, store);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", Path.Combine(temp, "data"));
                ResetStoreBase();
                ContentUpdateFlag.ForceForTests(true);
                ContentUpdateServeur.ResetForTests();
                ContentUpdateService.ReinitialiserLEtat();
                SolvedexRegistreDeContenu.ResetForTests();

                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
                string raison;
                bool autorise = ContentUpdateBarriere.AutoriseLeTransport(out raison);
                if (tampered)
                {
                    Assert.False(autorise);
                    Assert.Equal("Echec:" + AddressablesContentGate.EchecVerification, raison);
                }
                else
                {
                    Assert.True(autorise, raison);
                    HermesCastCatalog catalog;
                    int maximumCastIndex;
                    byte[] fingerprint;
                    Assert.True(HermesCastOnlineContract.TryLoad(out catalog, out maximumCastIndex, out fingerprint));
                    Assert.Equal(catalog.entries.Count - 1, maximumCastIndex);
                    Assert.NotNull(fingerprint);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                ContentUpdateFlag.ResetForTests();
                ContentUpdateServeur.ResetForTests();
                ContentUpdateService.ReinitialiserLEtat();
                SolvedexRegistreDeContenu.ResetForTests();
                ResetStoreBase();
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                Directory.Delete(temp, true);
            }
        }

        /// <summary>The store's base is resolved once per process: the test resolves it again.</summary>
        private static void ResetStoreBase()
        {
            foreach (string name in new[] { "s_base", "s_root", "s_rootRelease" })
            {
                typeof(ContentStore).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            typeof(ContentStore).GetField("s_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        private static void CopyTree(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
