using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class GameManagerTests
    {
        [Theory]
        [InlineData(DownloadableContentID.None, true)]
        [InlineData(DownloadableContentID.FreshFlavorsPack, false)]
        [InlineData(DownloadableContentID.JustDessertsPack, false)]
        public void DownloadableContentIsOwnedOnlyThroughThePlatform(DownloadableContentID dlc, bool unlocked)
        {
            GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();
            try
            {
                Assert.Equal(unlocked, gameManager.IsDLCUnlocked(dlc, false));
            }
            finally
            {
                Object.DestroyImmediate(gameManager.gameObject);
            }
        }
    }
}
