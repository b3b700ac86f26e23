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

namespace Solvedex.Tests.UI2Area8
{
    // The backend is a listener on 127.0.0.1, set through the game's own SOLVEDEX_ONLINE_URL.
    [Collection("Environment")]
    public sealed class UI2TelemetrieEnvoiTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-envoi-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
        private readonly string donneesAvant = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
        private readonly HttpListener ecoute = new HttpListener();
        private readonly List<string> lots = new List<string>();
        private readonly List<string> jetons = new List<string>();
        private GameObject hote;

        public UI2TelemetrieEnvoiTests()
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

        // At exit the collector sends one batch, under the player's session, to POST /me/telemetry/events;
        // the accepted batch leaves the queue file.
        [Fact]
        public void ALaSortieLeLotPartSousLaSessionDuJoueurEtQuitteLaFile()
        {
            hote = new GameObject("UI2Backend");
            UI2BackendClient client = UI2BackendClient.Attach(hote);
            UI2Auth.Resultat? issue = null;
            client.Connexion("joueur@exemple.invalid", "mot-de-passe", r => issue = r);
            var montre = Stopwatch.StartNew();
            while (issue == null && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                Thread.Sleep(5);
            }
            Assert.True(issue.HasValue && issue.Value.Reussi);
            Assert.True(client.ASessionJoueur);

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
