using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2
{
    // The backend is a listener on 127.0.0.1, set through the game's own SOLVEDEX_ONLINE_URL.
    [Collection("Environment")]
    public sealed class UI2BackendLocalTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-envoi-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
        private readonly string donneesAvant = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
        private readonly HttpListener ecoute = new HttpListener();
        private readonly List<string> lots = new List<string>();
        private readonly List<string> jetons = new List<string>();
        private readonly List<string> suppressions = new List<string>();
        private long statutDeSuppression;
        private string corpsDeSuppression;
        private GameObject hote;

        public UI2BackendLocalTests()
        {
            var sonde = new TcpListener(IPAddress.Loopback, 0);
            sonde.Start();
            int port = ((IPEndPoint)sonde.LocalEndpoint).Port;
            sonde.Stop();
            ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/");
            ecoute.Start();
            new Thread(Servir) { IsBackground = true }.Start();
            Directory.CreateDirectory(dossier);
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", dossier);
            UI2Capabilities.ResetForTests();
            UI2Telemetrie.ResetForTests();
            UI2TelemetrieConsentement.PoserForTests(true);
        }

        public void Dispose()
        {
            if (hote != null) UnityEngine.Object.DestroyImmediate(hote);
            ecoute.Close();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", adresseAvant);
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", donneesAvant);
            UI2TelemetrieCollecteur.ResetForTests();
            UI2TelemetrieConsentement.ResetForTests();
            UI2Telemetrie.ResetForTests();
            UI2Capabilities.ResetForTests();
            UI2Stubs.ResetForTests();
            Directory.Delete(dossier, true);
        }

        private void Servir()
        {
            while (ecoute.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = ecoute.GetContext(); }
                catch (Exception) { return; }
                string corps = new StreamReader(contexte.Request.InputStream).ReadToEnd();
                string route = contexte.Request.HttpMethod + " " + contexte.Request.Url.AbsolutePath;
                string reponse = "{\"detail\":{\"reason_code\":\"not_found\"}}";
                contexte.Response.StatusCode = 404;
                if (route == "POST /auth/login")
                {
                    contexte.Response.StatusCode = 200;
                    reponse = "{\"access_token\":\"acces-1\",\"refresh_token\":\"rafraichi-1\"}";
                }
                else if (route == "POST /me/deletion")
                {
                    lock (lots) suppressions.Add(contexte.Request.Headers["Idempotency-Key"] + " " + corps);
                    contexte.Response.StatusCode = (int)statutDeSuppression;
                    reponse = corpsDeSuppression;
                }
                else if (route == "POST /me/telemetry/events")
                {
                    lock (lots)
                    {
                        lots.Add(corps);
                        jetons.Add(contexte.Request.Headers["Authorization"]);
                    }
                    contexte.Response.StatusCode = 200;
                    reponse = "{\"accepted\":1,\"rejected\":[]}";
                }
                byte[] octets = Encoding.UTF8.GetBytes(reponse);
                contexte.Response.ContentType = "application/json";
                contexte.Response.OutputStream.Write(octets, 0, octets.Length);
                contexte.Response.Close();
            }
        }

        private UI2BackendClient SeConnecter()
        {
            hote = new GameObject("UI2Backend");
            UI2BackendClient client = UI2BackendClient.Attach(hote);
            UI2Auth.Resultat? issue = null;
            client.Connexion("joueur@exemple.invalid", "mot-de-passe", r => issue = r);
            Pomper(() => issue != null);
            Assert.True(issue.HasValue && issue.Value.Reussi);
            Assert.True(client.ASessionJoueur);
            return client;
        }

        private static void Pomper(Func<bool> fini)
        {
            var montre = Stopwatch.StartNew();
            while (!fini() && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                Thread.Sleep(5);
            }
        }

        // The deletion request goes to POST /me/deletion with the password proof and its idempotency
        // key; the named refusal code, not the bare status, decides the outcome.
        [Theory]
        [InlineData(202L, "{\"request_id\":\"adr_0123456789abcdef0123456789abcdef\",\"state\":\"pending\",\"due_at\":\"2026-04-01T10:00:00Z\",\"days_remaining\":30}", UI2SuppressionDeCompte.Issue.Programmee)]
        [InlineData(200L, "{\"request_id\":\"adr_0123456789abcdef0123456789abcdef\",\"state\":\"cancelled\",\"due_at\":\"2026-04-01T10:00:00Z\"}", UI2SuppressionDeCompte.Issue.ReponseInvalide)]
        [InlineData(401L, "{\"detail\":{\"reason_code\":\"reauthentication_required\"}}", UI2SuppressionDeCompte.Issue.MotDePasseRefuse)]
        [InlineData(409L, "{\"detail\":{\"reason_code\":\"deletion_already_pending\"}}", UI2SuppressionDeCompte.Issue.DejaProgrammee)]
        [InlineData(503L, "{}", UI2SuppressionDeCompte.Issue.ServeurIndisponible)]
        public void LaDemandeDeSuppressionPartAvecSaPreuveEtSaClef(long statut, string corps, UI2SuppressionDeCompte.Issue attendue)
        {
            statutDeSuppression = statut;
            corpsDeSuppression = corps;
            UI2BackendClient client = SeConnecter();
            string clef = UI2SuppressionDeCompte.NouvelleClef();
            UI2SuppressionDeCompte.Resultat resultat = null;
            client.DemanderLaSuppression("Joueur", "mot-de-passe", clef, r => resultat = r);
            Pomper(() => resultat != null);

            Assert.NotNull(resultat);
            Assert.Equal(attendue, resultat.issue);
            lock (lots)
            {
                Assert.Single(suppressions);
                Assert.StartsWith(clef + " {", suppressions[0]);
                Assert.Contains("\"confirm\":\"Joueur\"", suppressions[0]);
                Assert.Contains("\"password\":\"mot-de-passe\"", suppressions[0]);
            }
            if (attendue == UI2SuppressionDeCompte.Issue.Programmee)
            {
                Assert.Equal(30, resultat.joursRestants);
                Assert.Equal(new DateTime(2026, 4, 1, 10, 0, 0, DateTimeKind.Utc), resultat.echeanceUtc);
            }
        }

        // At exit the collector sends one batch, under the player's session, to POST /me/telemetry/events;
        // the accepted batch leaves the queue file.
        [Fact]
        public void ALaSortieLeLotPartSousLaSessionDuJoueurEtQuitteLaFile()
        {
            UI2BackendClient client = SeConnecter();

            UI2Capabilities.SetSource(new Dictionary<string, bool> { { "telemetry", true } });
            UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
            string chemin = Path.Combine(dossier, "file", UI2TelemetrieFile.NomDuFichier);
            collecteur.Preparer(new UI2TelemetrieFile(chemin));
            collecteur.OuvrirLaSession(null);
            UI2TelemetrieCollecteur.Enregistrer(UI2Telemetrie.HubEntered());

            Assert.True(UI2TelemetrieCollecteur.FermerPourLaSortie());
            lock (lots)
            {
                Assert.Single(lots);
                Assert.Equal("Bearer acces-1", jetons[0]);
                Assert.Contains("\"session_id\":\"" + UI2Telemetrie.SessionId + "\"", lots[0]);
            }
            Assert.Equal(0, collecteur.File.Compte);
            var relue = new UI2TelemetrieFile(chemin);
            Assert.Equal(0, relue.Charger());
            Assert.Equal(0, relue.Compte);
        }
    }
}
