using Xunit;

namespace Solvedex.Tests.Creatures
{
    public class CreatureGenomeTests
    {
        [Fact]
        public void ASeedRollsTheSameGenomeWhosePackedSixteenBytesReadBack()
        {
            var genome = CreatureGenome.Roll(0x0102030405060708UL, 3, 5);
            Assert.Equal(genome, CreatureGenome.Roll(0x0102030405060708UL, 3, 5));
            Assert.NotEqual(genome, CreatureGenome.Roll(0x0102030405060709UL, 3, 5));
            Assert.InRange(genome.chassisId, 0, 2);
            Assert.InRange(genome.archetypeId, 0, 4);
            Assert.InRange(genome.bulk, 64, 191);

            var octets = new byte[20];
            genome.WriteTo(octets, 4);
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1, genome.chassisId }, octets[4..13]);
            Assert.Equal(genome, CreatureGenome.ReadFrom(octets, 4));
            Assert.Throws<System.ArgumentException>(() => CreatureGenome.ReadFrom(octets, 5));
        }
    }
}
