using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>A backend on 127.0.0.1 that answers the routes a test gives and 404 for the rest.</summary>
    public sealed class ServeurDeBouclage : IDisposable
    {
        public sealed class Requete
        {
            public string Methode, Route, Corps, Appareil, Autorisation, Idempotence;
        }

        private readonly HttpListener ecoute = new HttpListener();
        private readonly ConcurrentQueue<HttpListenerResponse> flux = new ConcurrentQueue<HttpListenerResponse>();
        private readonly Func<Requete, (int Statut, string Corps)> reponse;
        public readonly ConcurrentQueue<Requete> Recues = new ConcurrentQueue<Requete>();
        public readonly string Adresse;

        public ServeurDeBouclage(Func<Requete, (int, string)> reponse)
        {
            this.reponse = reponse;
            var sonde = new TcpListener(IPAddress.Loopback, 0);
            sonde.Start();
            int port = ((IPEndPoint)sonde.LocalEndpoint).Port;
            sonde.Stop();
            Adresse = "http://127.0.0.1:" + port;
            ecoute.Prefixes.Add(Adresse + "/");
            ecoute.Start();
            Task.Run(Servir);
        }

        private async Task Servir()
        {
            while (ecoute.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = await ecoute.GetContextAsync(); }
                catch (Exception) { return; }
                var requete = new Requete
                {
                    Methode = contexte.Request.HttpMethod,
                    Route = contexte.Request.Url.AbsolutePath,
                    Corps = new StreamReader(contexte.Request.InputStream).ReadToEnd(),
                    Appareil = contexte.Request.Headers["X-SOLVEDEX-Device-ID"],
                    Autorisation = contexte.Request.Headers["Authorization"],
                    Idempotence = contexte.Request.Headers["Idempotency-Key"],
                };
                Recues.Enqueue(requete);
                (int statut, string corps) = reponse(requete);
                byte[] octets = Encoding.UTF8.GetBytes(corps ?? "{\"detail\":\"not found\"}");
                contexte.Response.StatusCode = statut;
                // An event stream (a body starting with "event:") stays open until the server is disposed.
                bool evenements = corps != null && corps.StartsWith("event:", StringComparison.Ordinal);
                contexte.Response.ContentType = evenements ? "text/event-stream" : "application/json";
                if (evenements) contexte.Response.SendChunked = true;
                contexte.Response.OutputStream.Write(octets, 0, octets.Length);
                contexte.Response.OutputStream.Flush();
                if (evenements) flux.Enqueue(contexte.Response);
                else contexte.Response.Close();
            }
        }

        public void Dispose()
        {
            while (flux.TryDequeue(out HttpListenerResponse ouverte))
            {
                try { ouverte.Abort(); } catch (Exception) { }
            }
            ecoute.Close();
        }
    }
}
