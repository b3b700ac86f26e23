using CaldeVik.TouchControls;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Tactile
{
    public sealed class ReglagesTactilesTests
    {
        [Fact]
        public void LesReglagesDeLaDispositionPassentParLesOptionsBornesEtArrondis()
        {
            var options = new GameOptions();
            var choisis = new ReglagesTactiles
            {
                Taille = 2f, Opacite = 0.1f, Gaucher = true,
                DecalagesMm = new[] { new Vector2(12.34f, -3f), Vector2.zero },
            };

            ReglagesTactilesDuJeu.VersLesOptions(choisis, options);
            ReglagesTactiles relus = ReglagesTactilesDuJeu.DepuisLesOptions(options);

            Assert.Equal(("12.3;-3|0;0", 2), (options.touchControlsOffsets, options.touchControlsLayoutVersion));
            Assert.Equal((1.3f, 0.2f, true), (relus.Taille, relus.Opacite, relus.Gaucher));
            Assert.Equal(MiseEnPageTactile.Tous().Length, relus.DecalagesMm.Length);
            Assert.Equal(new Vector2(12.3f, -3f), relus.DecalagesMm[0]);
            Assert.Equal(Vector2.zero, relus.DecalagesMm[1]);
        }

        [Theory]
        [InlineData("", -1, 0f, 0f)]
        [InlineData("1000;0|2;-2", 0, 0f, 0f)]
        [InlineData("1000;0|2;-2", 1, 2f, -2f)]
        [InlineData("NaN;1|3;4;5", 0, 0f, 0f)]
        [InlineData("NaN;1|3;4;5", 1, 0f, 0f)]
        [InlineData("a;b|-999.5;7", 1, -999.5f, 7f)]
        public void UnDecalageAbimeResteAZeroSansToucherLesAutres(string texte, int place, float x, float y)
        {
            Vector2[] lus = DispositionTactile.LireLesDecalages(texte);

            if (place < 0) Assert.Null(lus);
            else Assert.Equal(new Vector2(x, y), lus[place]);
        }
    }
}
