using System;
using System.Linq;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>Friends and the realtime channel.</summary>
    [Collection("Environment")]
    public sealed class UI2BackendSocialTests : BancDuBackend
    {
        // Adding a friend by handle needs the social capability and the right served at
        // /me/capabilities; a refused right is said with its reason before anything is sent.
        [Theory]
        [InlineData("{\"social_friends\":{\"allowed\":true}}", true, "")]
        [InlineData("{\"social_friends\":{\"allowed\":false,\"reason\":\"account_restricted\"}}", false, "account_restricted")]
        public void UneDemandeDAmitieParHandleSuitLeDroitServi(string droit, bool envoyee, string raison)
        {
            UI2Amis.ResetLesGestesForTests();
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true,\"social_friends\":true}", r =>
                r.Route == "/me/capabilities" ? (200, droit)
                : r.Route.StartsWith("/me/friends/requests/by-handle/") ? (200, "{\"request_id\":\"rq_1\",\"status\":\"pending\"}")
                : (404, null)));

            UI2VerdictSocial? lu = null, verdict = null;
            client.LireLeDroitDAmitie(v => lu = v);
            TournerJusqua(() => lu.HasValue);
            client.DemanderUnAmiParHandle(" Lea#0042 ", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.Equal(envoyee, verdict.Value.Reussi);
            Assert.Equal(raison, verdict.Value.Raison);
            var demande = serveur.Recues.SingleOrDefault(r => r.Route.StartsWith("/me/friends/requests/"));
            Assert.Equal(envoyee, demande != null);
            if (envoyee)
            {
                Assert.Equal(("PUT", "/me/friends/requests/by-handle/Lea#0042"), (demande.Methode, Uri.UnescapeDataString(demande.Route)));
                Assert.Equal("pending", verdict.Value.Statut);
            }
        }

        // With the realtime capability the channel opens the event stream with the session's
        // bearer; a topic is covered once the hello serves it and its own capability is open.
        [Fact]
        public void LeCanalTempsReelSOuvreEtCouvreLesSujetsDuHello()
        {
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true,\"realtime\":true,\"social_mailbox\":true}", r =>
                r.Route == "/realtime/events" ? (200, "event: hello\ndata: {\"topics\":[\"mailbox\",\"friends\"]}\n\n")
                : (404, null)));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("mailbox"));
            UI2CanalTempsReel.Attach(hote);
            TournerJusqua(() => UI2CanalTempsReel.CouvreLeSujet("mailbox"));

            Assert.Equal("Bearer acces-1", serveur.Recues.Single(r => r.Route == "/realtime/events").Autorisation);
            Assert.True(UI2CanalTempsReel.CouvreLeSujet("mailbox"));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("friends"));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("chat"));
        }
    }
}
