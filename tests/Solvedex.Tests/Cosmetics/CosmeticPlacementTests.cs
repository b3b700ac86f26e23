using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticPlacementTests
    {
        [Fact]
        public void ServedValuesRoundTripToTheWrittenBody()
        {
            int[] servies = { 10, -20, 30, 0, 100, -100, 5 };
            Assert.True(CosmeticPlacement.TryCreate(servies, out var placement, out var refus));
            Assert.Null(refus);
            Assert.Equal("[10,-20,30,0,100,-100,5]", placement.ToString());
            Assert.Equal(100, placement.Lacet);
            Assert.Equal(-1f, placement.Normalise(5));
            Assert.False(placement.EstDefaut);
        }

        [Theory]
        [InlineData(new[] { 0, 0, 0, 0, 0, 0 })]
        [InlineData(new[] { 0, 0, 0, 0, 0, 0, 101 })]
        [InlineData(new[] { -101, 0, 0, 0, 0, 0, 0 })]
        public void MalformedValuesAreRefusedAndLeaveTheDefault(int[] valeurs)
        {
            Assert.False(CosmeticPlacement.TryCreate(valeurs, out var placement, out var refus));
            Assert.NotNull(refus);
            Assert.True(placement.EstDefaut);
        }

        [Fact]
        public void ARefusedAxisChangeKeepsTheDraft()
        {
            var courant = CosmeticPlacement.Defaut;
            var forme = CosmeticPlacement.Defaut;
            string raison = null;
            Assert.True(courant.TryAvec(6, 40, ref forme, ref raison));
            Assert.Equal(40, forme.Taille);
            var avant = forme;
            Assert.False(forme.TryAvec(6, 140, ref forme, ref raison));
            Assert.Equal(avant, forme);
            Assert.NotNull(raison);
        }
    }
}
