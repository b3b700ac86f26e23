using System;
using System.IO;
using SOLVEDEX;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    /// <summary>The content store shipped beside the tests, mounted with a data folder of its own; disposing puts the environment back.</summary>
    internal sealed class ShippedContentStore : IDisposable
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "solvedex-store-" + Guid.NewGuid().ToString("N"));
        private readonly string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
        private readonly string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");

        internal ShippedContentStore()
        {
            Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"));
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", data);
            HostServerTests.ResetContent(true);
            UI2CreatureCatalog.ResetForTests();
            Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
            HostServerTests.ResetContent(false);
            UI2CreatureCatalog.ResetForTests();
            UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }
}
