using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using SOLVEDEX.UI2;
using UnityEngine;

namespace Solvedex.Tests.Backend
{
    /// <summary>The game's UI2 backend client, as the boot attaches it, against the backend stand-in started on a free loopback port.</summary>
    public abstract class BancDuStandIn : Solvedex.Tests.UI2Demarrage.BancDuBackend
    {
        private readonly HttpClient http = new HttpClient();
        protected SolvedexBackend.Backend backend;

        public override void Dispose()
        {
            Arreter();
            UI2Stubs.ResetForTests();
            UI2EtatsDeDomaine.ResetForTests();
            UI2Capabilities.ResetForTests();
            UI2Presence.ResetForTests();
            UI2CompteAppareil.DeclareBackendSession(null, false, null);
            backend?.Dispose();
            http.Dispose();
            base.Dispose();
        }

        protected void Lancer(params (string, string)[] options)
        {
            var lues = new Dictionary<string, string>();
            foreach ((string nom, string valeur) in options) lues[nom] = valeur;
            backend = new SolvedexBackend.Backend(0, lues);
            backend.Start();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", backend.Address);
        }

        /// <summary>The stand-in selling one article, a 300-soft hat that a new account's wallet cannot pay unless a starting balance is given.</summary>
        protected void LancerAvecUnChapeau(params (string, string)[] options)
        {
            string boutique = System.IO.Path.Combine(dossier, "shop.json");
            System.IO.File.WriteAllText(boutique, "[{\"id\":\"Wizard\",\"price\":300,\"currency\":\"soft\",\"kind\":\"cosmetic\",\"title\":\"Wizard hat\"}]");
            Lancer(options.Append(("shop", boutique)).ToArray());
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
            if (!client.SessionVivante) UI2Auth.Invite(_ => { });
            TournerJusqua(() => client.SessionVivante && UI2Stubs.BackendSnapshot != null && UI2Stubs.BackendSnapshot.AccountLoaded && !client.OperationEnCours);
            return client;
        }

        protected void Arreter()
        {
            if (hote != null) UnityEngine.Object.DestroyImmediate(hote);
            hote = null;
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
