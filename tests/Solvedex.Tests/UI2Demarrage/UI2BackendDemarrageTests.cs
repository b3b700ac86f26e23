using System;
using System.IO;
using System.Linq;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>The backend client's boot: which stored session it resumes, and how.</summary>
    [Collection("Environment")]
    public sealed class UI2BackendDemarrageTests : BancDuBackend
    {
        // Boot with a stored account session: the client renews it at /auth/refresh and keeps the
        // rotated token on disk; a definitive refusal forgets the session, a server fault keeps it.
        [Theory]
        [InlineData(200, "{\"access_token\":\"acces-2\",\"refresh_token\":\"renouv-2\"}", "renouv-2")]
        [InlineData(401, "{\"detail\":{\"reason_code\":\"auth_session_invalid\"}}", null)]
        [InlineData(503, "{\"detail\":\"down\"}", "renouv-1")]
        public void LeDemarrageReprendLaSessionEnregistreeParSonRefresh(int statut, string corps, string refreshApres)
        {
            Assert.True(UI2CompteAppareil.TryEnregistrerLaSession(Compte, "full", "renouv-1", out _));
            UI2BackendClient client = Demarrer(r => r.Route == "/auth/refresh" ? (statut, corps) : (404, null));

            var refresh = serveur.Recues.Single(r => r.Route == "/auth/refresh");
            Assert.Equal("POST", refresh.Methode);
            Assert.Contains("\"renouv-1\"", refresh.Corps);
            Assert.StartsWith("solvedex_", refresh.Appareil);
            Assert.Equal(statut == 200, client.SessionVivante);

            var etat = UI2CompteAppareil.LireLaSession(out string compte, out _, out string jeton, out _);
            if (refreshApres == null)
            {
                Assert.Equal(UI2CompteAppareil.EtatDeSession.Absente, etat);
                return;
            }
            Assert.Equal(UI2CompteAppareil.EtatDeSession.Lue, etat);
            Assert.Equal(Compte, compte);
            Assert.Equal(refreshApres, jeton);
        }

        // A device that kept a guest companion reopens its guest session at /auth/guest.
        [Fact]
        public void LeDemarrageRouvreLaSessionInviteeDeLAppareil()
        {
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.Contains(JetonInvite, serveur.Recues.Single(r => r.Route == "/auth/guest").Corps);
            Assert.True(client.SessionVivante);
            Assert.Equal("guest", client.TypeDeCompte);
            Assert.Equal("Bearer acces-1", serveur.Recues.First(r => r.Route == "/capabilities").Autorisation);
        }

        // An unreadable session file is no sign-out: it goes to a sealed quarantine and the
        // device is not reopened as a guest behind the account's back.
        [Fact]
        public void UneSessionIllisibleAuDemarragePartEnQuarantaineSansRepliInvite()
        {
            Assert.True(UI2CompteAppareil.TryEnregistrerLaSession(Compte, "full", "renouv-1", out _));
            string scellee = File.ReadAllText(UI2CompteAppareil.CheminSession);
            File.WriteAllText(UI2CompteAppareil.CheminSession, scellee.Substring(0, scellee.Length / 2));
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.DoesNotContain(serveur.Recues, r => r.Route.StartsWith("/auth/"));
            Assert.False(client.SessionVivante);
            Assert.False(File.Exists(UI2CompteAppareil.CheminSession));
            Assert.True(SolvedexCoffreLocal.EstUneEnveloppe(File.ReadAllText(UI2CompteAppareil.CheminSessionEnQuarantaine)));
        }

        // A deletion the player asked for (mark confirmed, not yet due) keeps the device from
        // reopening its guest session at boot; once due, the mark is purged and nothing is resumed.
        [Theory]
        [InlineData(7)]
        [InlineData(-1)]
        public void UneMarqueDeSuppressionEmpecheLaRepriseInvitee(int joursAvantEcheance)
        {
            GarderLaSessionInvitee();
            Assert.True(UI2CompteAppareil.TryPoserLaMarqueDeSuppressionEnDoute(Compte, out _));
            Assert.True(UI2CompteAppareil.TryConfirmerLaMarqueDeSuppression(Compte, DateTime.UtcNow.AddDays(joursAvantEcheance), out _));
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.DoesNotContain(serveur.Recues, r => r.Route == "/auth/guest");
            Assert.False(client.SessionVivante);
            Assert.Equal(joursAvantEcheance > 0, UI2CompteAppareil.LireLaMarqueDeSuppression().Existe);
        }

        // A portrait reply from before a session change is dropped without taking the waiters of
        // the same character's request made in the new session: that request is still answered.
        [Fact]
        public void UnPortraitDeLAncienneSessionLaisseLaNouvelleDemandeEtreServie()
        {
            string id = "chr_t7portrait" + Guid.NewGuid().ToString("N");
            int servis = 0;
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true}", r =>
            {
                if (r.Route != "/content/characters/" + id + "/portrait") return (404, null);
                // The new session's reply leaves well after the old one's.
                if (servis++ > 0) System.Threading.Thread.Sleep(300);
                return (200, "portrait");
            }));

            Assert.True(UI2PortraitsDIcones.Charger(id, _ => { }));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => servis == 1, TimeSpan.FromSeconds(20)));
            UI2Stubs.PurgerLeSocialSiLIdentiteChange("solvedex_000000000000000000000000002");
            bool servie = false;
            Assert.True(UI2PortraitsDIcones.Charger(id, _ => servie = true));
            TournerJusqua(() => servie);

            Assert.True(servie);
        }
    }
}
