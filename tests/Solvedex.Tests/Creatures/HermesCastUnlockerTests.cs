using System.Collections.Generic;
using Refonte.Hermes;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    /// <summary>Runs engine frames, which drive every live behaviour: kept apart from the parallel tests.</summary>
    [Collection("Environment")]
    public class HermesCastUnlockerTests
    {
        [Fact]
        public void EveryFrameTheCastTypesAreUnlockedInMemoryOnceEach()
        {
            var reglages = new GameObject("SettingsManager").AddComponent<SettingsManager>();
            var deverrouilleur = new GameObject("HermesCastUnlocker").AddComponent<HermesCastUnlocker>();
            try
            {
                Assert.Same(reglages, Singleton<SettingsManager>.Instance);
                var debloques = reglages.UnlockedItems.unlockedCharacters;
                debloques.Remove(CharacterType.Noyo);
                int avant = debloques.Count;
                deverrouilleur.pendingTypes = new List<CharacterType> { CharacterType.Noyo, CharacterType.Noyo };

                PlayerLoopDriver.RunFrame();
                Assert.Equal(avant + 1, debloques.Count);
                debloques.Remove(CharacterType.Noyo);
                PlayerLoopDriver.RunFrame();
                PlayerLoopDriver.RunFrame();
                Assert.Equal(avant + 1, debloques.Count);
                Assert.Contains(CharacterType.Noyo, debloques);
            }
            finally
            {
                Object.DestroyImmediate(deverrouilleur.gameObject);
                Object.DestroyImmediate(reglages.gameObject);
            }
        }
    }
}
