using System.Reflection;
using CaldeVik.Common.PlatformTools;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Tactile
{
    public sealed class MasqueParPlateformeTests
    {
        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        [InlineData(false, false, true)]
        public void LObjetNeResteActifQueSurLesPlateformesVoulues(bool seulementSurLaListe, bool plateformeCouranteListee, bool actif)
        {
            var objet = new GameObject("masque-par-plateforme");
            objet.SetActive(false);
            PlatformObjectHider masque = objet.AddComponent<PlatformObjectHider>();
            RuntimePlatform listee = plateformeCouranteListee ? Application.platform : RuntimePlatform.Switch;
            typeof(PlatformObjectHider).GetField("showOnlyOnPlatforms", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(masque, seulementSurLaListe);
            typeof(PlatformObjectHider).GetField("platforms", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(masque, new[] { RuntimePlatform.Android, listee });

            objet.SetActive(true);

            Assert.Equal(actif, objet.activeSelf);
            Object.DestroyImmediate(objet);
        }
    }
}
