using System;
using System.Linq;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>Play: capabilities and the casual queue.</summary>
    [Collection("Environment")]
    public sealed class UI2BackendFileTests : BancDuBackend
    {
        // Served capabilities open Play's casual queue; Play posts the join with the client's key,
        // and the server's refusal ends the search with its own reason.
        [Fact]
        public void JouerEntreEnFileSelonLesCapacitesServiesEtRendLeRefusDuServeur()
        {
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true,\"casual_queue\":true,\"economy\":false}", r =>
                r.Route == "/queue/casual" ? (409, "{\"detail\":{\"reason_code\":\"queue_abandon_cooldown\"}}") : (404, null)));
            Assert.True(UI2Capabilities.IsAvailable("casual_queue"));
            Assert.False(UI2Capabilities.IsAvailable("shop"));

            Assert.True(UI2Matchmaking.Lancer());
            TournerJusqua(() => Recu("/queue/casual") && UI2Matchmaking.Courant == UI2Matchmaking.Etat.Inactif);

            var jointure = serveur.Recues.Single(r => r.Route == "/queue/casual");
            Assert.Contains("\"join_pubkey\"", jointure.Corps);
            Assert.Equal("Bearer acces-1", jointure.Autorisation);
            Assert.Equal("queue_abandon_cooldown", UI2Matchmaking.DerniereRaison);
        }
    }
}
