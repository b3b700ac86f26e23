using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    [Collection("Environment")]
    public sealed class UI2BackendClientTests : IDisposable
    {
        private const string Compte = "solvedex_000000000000000000000000001";
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t7-backend-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");

        public UI2BackendClientTests()
        {
            Directory.CreateDirectory(dossier);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(dossier);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", adresseAvant);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(null);
            Directory.Delete(dossier, true);
        }

        private static void TournerJusqua(Func<bool> fini)
        {
            var montre = Stopwatch.StartNew();
            while (!fini() && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        // Boot with a stored account session: the client renews it at /auth/refresh and keeps the
        // rotated token on disk; a definitive refusal forgets the session, a server fault keeps it.
        [Theory]
        [InlineData(200, "{\"access_token\":\"acces-2\",\"refresh_token\":\"renouv-2\"}", "renouv-2")]
        [InlineData(401, "{\"detail\":{\"reason_code\":\"auth_session_invalid\"}}", null)]
        [InlineData(503, "{\"detail\":\"down\"}", "renouv-1")]
        public void LeDemarrageReprendLaSessionEnregistreeParSonRefresh(int statut, string corps, string refreshApres)
        {
            Assert.True(UI2CompteAppareil.TryEnregistrerLaSession(Compte, "full", "renouv-1", out _));
            using var serveur = new ServeurDeBouclage(r =>
                r.Route == "/auth/refresh" ? (statut, corps) : (404, null));
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", serveur.Adresse);

            var hote = new GameObject("UI2BackendClientTest");
            try
            {
                UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
                TournerJusqua(() => serveur.Recues.Any(r => r.Route == "/auth/refresh") && !client.OperationEnCours);

                var refresh = serveur.Recues.Single(r => r.Route == "/auth/refresh");
                Assert.Equal("POST", refresh.Methode);
                Assert.Contains("\"renouv-1\"", refresh.Corps);
                Assert.StartsWith("solvedex_", refresh.Appareil);
                Assert.Equal(statut == 200, client.SessionVivante);

                var etat = UI2CompteAppareil.LireLaSession(out string compte, out _, out string jeton, out _);
                if (refreshApres == null)
                {
                    Assert.Equal(UI2CompteAppareil.EtatDeSession.Absente, etat);
                }
                else
                {
                    Assert.Equal(UI2CompteAppareil.EtatDeSession.Lue, etat);
                    Assert.Equal(Compte, compte);
                    Assert.Equal(refreshApres, jeton);
                }
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(hote);
            }
        }

        // A device that kept a guest companion reopens its guest session at /auth/guest.
        [Fact]
        public void LeDemarrageRouvreLaSessionInviteeDeLAppareil()
        {
            File.WriteAllText(UI2CompteAppareil.CheminSessionInvitee,
                "{\"account_id\":\"" + Compte + "\",\"device_token\":\"" + JetonInvite + "\"}");
            using var serveur = new ServeurDeBouclage(r => r.Route == "/auth/guest" ? SessionInvitee(r) : (404, null));
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", serveur.Adresse);

            var hote = new GameObject("UI2BackendClientTest");
            try
            {
                UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
                TournerJusqua(() => serveur.Recues.Any(r => r.Route == "/auth/guest") && !client.OperationEnCours);

                Assert.Contains(JetonInvite, serveur.Recues.Single(r => r.Route == "/auth/guest").Corps);
                Assert.True(client.SessionVivante);
                Assert.Equal("guest", client.TypeDeCompte);
                Assert.Contains(serveur.Recues, r => r.Autorisation == "Bearer acces-1");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(hote);
            }
        }

        private const string JetonInvite = "jeton-invite-0123456789abcdefghijkl";

        private static (int, string) SessionInvitee(ServeurDeBouclage.Requete r) =>
            (200, "{\"access_token\":\"acces-1\",\"refresh_token\":\"renouv-1\",\"account_id\":\"" + Compte
                  + "\",\"account_type\":\"guest\",\"device_token\":\"" + JetonInvite + "\"}");

        // Served capabilities open Play's casual queue; Play posts the join with the client's key,
        // and the server's refusal ends the search with its own reason.
        [Fact]
        public void JouerEntreEnFileSelonLesCapacitesServiesEtRendLeRefusDuServeur()
        {
            File.WriteAllText(UI2CompteAppareil.CheminSessionInvitee,
                "{\"account_id\":\"" + Compte + "\",\"device_token\":\"" + JetonInvite + "\"}");
            using var serveur = new ServeurDeBouclage(r =>
                r.Route == "/auth/guest" ? SessionInvitee(r)
                : r.Route == "/capabilities" ? (200, "{\"auth\":true,\"casual_queue\":true,\"economy\":false}")
                : r.Route == "/queue/casual" ? (409, "{\"detail\":{\"reason_code\":\"queue_abandon_cooldown\"}}")
                : (404, null));
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", serveur.Adresse);

            var hote = new GameObject("UI2BackendClientTest");
            try
            {
                UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
                TournerJusqua(() => serveur.Recues.Any(r => r.Route == "/capabilities") && !client.OperationEnCours);
                Assert.True(UI2Capabilities.IsAvailable("casual_queue"));
                Assert.False(UI2Capabilities.IsAvailable("shop"));

                Assert.True(UI2Matchmaking.Lancer());
                TournerJusqua(() => serveur.Recues.Any(r => r.Route == "/queue/casual") && UI2Matchmaking.Courant == UI2Matchmaking.Etat.Inactif);

                var jointure = serveur.Recues.Single(r => r.Route == "/queue/casual");
                Assert.Contains("\"join_pubkey\"", jointure.Corps);
                Assert.Equal("Bearer acces-1", jointure.Autorisation);
                Assert.Equal("queue_abandon_cooldown", UI2Matchmaking.DerniereRaison);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(hote);
            }
        }
    }
}
