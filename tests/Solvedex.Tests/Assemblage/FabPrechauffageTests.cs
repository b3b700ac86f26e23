using System.Reflection;
using SOLVEDEX.Assemblage.Fab2;
using Xunit;

namespace Solvedex.Tests.Assemblage
{
    public class FabPrechauffageTests
    {
        [Fact]
        public void TheWarmUpRunsTheChainAndFindsTheFaceAndGuardedMembersItNamesByReflection()
        {
            FabPrechauffage.InitialiserLesClasses();
            FabPrechauffage.Prechauffer();
            Assert.True(FabPrechauffage.Methodes > 50, FabPrechauffage.Methodes.ToString());

            // The warm-up looks these up by name and silently counts a missing one as zero.
            const BindingFlags statiques = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Assert.NotNull(typeof(CreatureFaceController).GetProperty("CellST", statiques)?.GetGetMethod(true));
            Assert.NotNull(typeof(CreatureFaceController).GetMethod("BuildFallbackGrid", statiques));
            Assert.NotNull(typeof(Refonte.Hermes.HermesFabricationGardee).GetMethod("Chemin", statiques));
        }
    }
}
