using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2BackendCapabilityTranslatorTests
    {
        private const string Duos = "\"duos\":{\"enabled\":true,\"players\":6,\"team_size\":2,\"team_count\":3}";

        // A casual queue mode opens only in the exact served shape (6 players, the mode's team
        // size and count); without a served scope only FFA opens; a closed surface says why.
        [Theory]
        [InlineData("{\"casual_queue\":true}", true, false, "queue_mode_unavailable")]
        [InlineData("{\"casual_queue\":true,\"casual_queue_modes\":{" + Duos + "}}", false, true, null)]
        [InlineData("{\"casual_queue\":true,\"casual_queue_modes\":{\"duos\":{\"enabled\":true,\"players\":6,\"team_size\":2,\"team_count\":2}}}", false, false, "queue_mode_unavailable")]
        [InlineData("{\"casual_queue\":false,\"casual_queue_modes\":{" + Duos + "}}", false, false, "queue_mode_unavailable")]
        [InlineData("{\"casual_queue\":true,\"casual_queue_modes\":{" + Duos + "},\"game_modes\":{\"casual\":{\"closed\":true}}}", false, false, "mode_closed")]
        public void LesFilesCasualSuiventLePerimetreServi(string corps, bool ffa, bool duos, string raisonDuos)
        {
            var carte = UI2BackendCapabilityTranslator.Translate(UI2BackendCapabilities.DepuisLeCorps(corps));
            Assert.Equal(ffa, carte.IsOpen("casual_queue"));
            Assert.Equal(duos, carte.IsOpen("casual_queue_duos"));
            Assert.Equal(raisonDuos, carte.RaisonServie("casual_queue_duos"));
        }
    }
}
