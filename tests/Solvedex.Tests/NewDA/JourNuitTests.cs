using SOLVEDEX.NewDA;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.NewDA
{
    [Collection("Environment")]
    public sealed class JourNuitTests
    {
        private static GameObject Enfant(GameObject parent, string nom, bool actif = true)
        {
            var enfant = new GameObject(nom);
            enfant.transform.SetParent(parent.transform);
            enfant.SetActive(actif);
            return enfant;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LaNuitBasculeRigsLampesEtAmbiancePuisRendCeQuElleAPris(bool rigDeJourAllume)
        {
            bool brumeAvant = RenderSettings.fog;
            Color ambianceAvant = RenderSettings.ambientLight;
            var carte = new GameObject("carte-jour-nuit");
            carte.SetActive(false);
            var humeur = carte.AddComponent<SOLVEDEXDayNightMode>();
            humeur.dayRig = Enfant(carte, "Day", rigDeJourAllume);
            humeur.nightRig = Enfant(carte, "Night", false);
            humeur.luminaireRoot = Enfant(carte, "lights");
            var lampe = Enfant(humeur.luminaireRoot, "lampe").AddComponent<SOLVEDEXLuminaire>();
            Light ampoule = Enfant(lampe.gameObject, "ampoule").AddComponent<Light>();
            Light nue = Enfant(humeur.luminaireRoot, "nue").AddComponent<Light>();
            ampoule.enabled = nue.enabled = false;
            humeur.dayOnlyProps = new[] { Enfant(carte, "parasol") };
            humeur.night.fog = !brumeAvant;
            try
            {
                carte.SetActive(true);
                humeur.SetNight();

                Assert.Equal((false, true), (humeur.dayRig.activeSelf, humeur.nightRig.activeSelf));
                Assert.True(lampe.illuminated && ampoule.enabled && nue.enabled);
                Assert.False(humeur.dayOnlyProps[0].activeSelf);
                Assert.Equal((!brumeAvant, humeur.night.ambientColor), (RenderSettings.fog, RenderSettings.ambientLight));

                humeur.SetDay();
                Assert.Equal((rigDeJourAllume, false), (humeur.dayRig.activeSelf, humeur.nightRig.activeSelf));
                Assert.False(lampe.illuminated || ampoule.enabled || nue.enabled);
                humeur.SetNight();
                carte.SetActive(false);

                Assert.Equal((brumeAvant, ambianceAvant), (RenderSettings.fog, RenderSettings.ambientLight));
            }
            finally
            {
                Object.DestroyImmediate(carte);
            }
        }
    }
}
