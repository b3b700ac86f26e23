using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using SOLVEDEX.UI2;
using UnityEngine;

namespace Solvedex.Tests.Backend
{
    /// <summary>The game's UI2 backend client, as the boot attaches it, against the backend stand-in started on a free loopback port.</summary>
    public abstract class BancDuStandIn : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t14-backend-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
        private readonly HttpClient http = new HttpClient();
        protected SolvedexBackend.Backend backend;
        protected GameObject hote;

        protected BancDuStandIn()
        {
            Directory.CreateDirectory(dossier);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(dossier);
        }

        public void Dispose()
        {
            Arreter();
            backend?.Dispose();
            http.Dispose();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", adresseAvant);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(null);
            Directory.Delete(dossier, true);
        }

        protected void Lancer(params (string, string)[] options)
        {
            var lues = new Dictionary<string, string>();
            foreach ((string nom, string valeur) in options) lues[nom] = valeur;
            backend = new SolvedexBackend.Backend(0, lues);
            backend.Start();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", backend.Address);
        }

        /// <summary>Starts the client (a game start on the data folder) and runs frames until its boot has read the capabilities.</summary>
        protected UI2BackendClient Demarrer()
        {
            int avant = backend.Served.Count(r => r.StartsWith("GET /capabilities ", StringComparison.Ordinal));
            hote = new GameObject("UI2BackendClientTest");
            UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
            TournerJusqua(() => backend.Served.Count(r => r.StartsWith("GET /capabilities ", StringComparison.Ordinal)) > avant && !client.OperationEnCours);
            return client;
        }

        /// <summary>The title's "play as guest": a guest session, then the account's snapshot.</summary>
        protected UI2BackendClient DemarrerEnInvite()
        {
            UI2BackendClient client = Demarrer();
            UI2Auth.Resultat? resultat = null;
            if (!client.SessionVivante) UI2Auth.Invite(r => resultat = r);
            TournerJusqua(() => client.SessionVivante && UI2Stubs.BackendSnapshot != null && UI2Stubs.BackendSnapshot.AccountLoaded && !client.OperationEnCours);
            return client;
        }

        protected void Arreter()
        {
            if (hote != null) UnityEngine.Object.DestroyImmediate(hote);
            hote = null;
        }

        protected static void TournerJusqua(Func<bool> fini)
        {
            var montre = Stopwatch.StartNew();
            while (!fini() && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Another player, straight over HTTP: its answer as (status, body).</summary>
        protected (int, JObject) Appeler(string methode, string route, string jeton, object corps = null)
        {
            var requete = new HttpRequestMessage(new HttpMethod(methode), backend.Address + route);
            if (jeton != null) requete.Headers.Add("Authorization", "Bearer " + jeton);
            if (corps != null) requete.Content = new StringContent(JObject.FromObject(corps).ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage reponse = http.Send(requete);
            string texte = reponse.Content.ReadAsStringAsync().Result;
            return ((int)reponse.StatusCode, texte.StartsWith("{") ? JObject.Parse(texte) : new JObject());
        }
    }
}
