using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class GameManagerTests
    {
        [Theory]
        [InlineData(DownloadableContentID.None, false, true)]
        [InlineData(DownloadableContentID.FreshFlavorsPack, false, false)]
        [InlineData(DownloadableContentID.None, true, true)]
        [InlineData(DownloadableContentID.FreshFlavorsPack, true, false)]
        [InlineData(DownloadableContentID.JustDessertsPack, true, false)]
        public void DownloadableContentIsOwnedOnlyThroughThePlatform(DownloadableContentID dlc, bool platformPresent, bool unlocked)
        {
            GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();
            GameObject platform = platformPresent ? new GameObject("DlcPlatformManager") : null;
            try
            {
                if (platformPresent)
                {
                    // The platform's controller answers; no store client is present, so nothing is owned.
                    Assert.Same(platform.AddComponent<BelveNix.DlcPlatformManager>(), BelveNix.DlcPlatformManager.Instance);
                }

                Assert.Equal(unlocked, gameManager.IsDLCUnlocked(dlc, false));
            }
            finally
            {
                Object.DestroyImmediate(gameManager.gameObject);
                if (platform != null)
                {
                    Object.DestroyImmediate(platform);
                }
            }
        }
    }
}
