using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Refonte.Hermes;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Hermes
{
    [Collection("Environment")]
    public class RuntimeCharacterFactoryTests
    {
        /// <summary>
        /// As the runtime character spike joins it with no argument: the default package shipped in
        /// StreamingAssets is validated, then the factory builds a poseable character from the
        /// donor template shipped in Resources, keeping the level-A import.
        /// </summary>
        [Fact]
        public void TheFactoryBuildsTheDefaultPackageOnTheShippedDonor()
        {
            HermesRuntimeCharacterFactory.OublierLeDonneurResidentPourLesBancs();
            var porteur = new GameObject("~HermesRuntimeCharacterSpike");
            HermesRuntimeCharacterFactory.Gabarit gabarit = null;
            try
            {
                var package = HermesRuntimeCompilerCore.ValidatePackage(
                    Path.Combine(Application.streamingAssetsPath, "HermesRuntimeCharacterSpike", "cast_fizz_poissonglobe"), null);
                Task<HermesRuntimeCharacterFactory.Gabarit> fabrication = HermesRuntimeCharacterFactory.CreerAsync(
                    package.directory, package.packageHash, porteur.transform, null, true, null);
                var montre = Stopwatch.StartNew();
                while (!fabrication.IsCompleted && montre.Elapsed < TimeSpan.FromSeconds(60))
                {
                    PlayerLoopDriver.RunFrame();
                    System.Threading.Thread.Sleep(2);
                }

                Assert.True(fabrication.IsCompleted);
                gabarit = fabrication.Result;
                Assert.True(gabarit.Ok, gabarit.Raison);
                Assert.NotNull(gabarit.Character);
                Assert.NotNull(gabarit.RacineBrute);
                Assert.Equal(porteur.transform, gabarit.Racine.transform.parent);
            }
            finally
            {
                gabarit?.Dispose();
                UnityEngine.Object.DestroyImmediate(porteur);
                HermesRuntimeCharacterFactory.OublierLeDonneurResidentPourLesBancs();
            }
        }

        /// <summary>
        /// An albedo with no coloured pixel (here grey: the blank readback of the engine's blit)
        /// leaves the dominant hue empty, and the identity tint falls back to white.
        /// </summary>
        [Fact]
        public void AnAlbedoWithNoColouredPixelGivesAWhiteIdentity()
        {
            var albedo = new Texture2D(8, 8);
            Assert.Equal(new Color(0.95f, 0.95f, 0.95f, 1f), HermesExtremityTint.ComputeIdentityColor(albedo));
        }
    }
}
