using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLVEDEX;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    public sealed class TelechargementBorneTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "solvedex-borne-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener serveur = new HttpListener();
        private readonly string baseUrl;

        public TelechargementBorneTests()
        {
            Directory.CreateDirectory(dossier);
            var sonde = new TcpListener(IPAddress.Loopback, 0);
            sonde.Start();
            int port = ((IPEndPoint)sonde.LocalEndpoint).Port;
            sonde.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            serveur.Prefixes.Add(baseUrl);
            serveur.Start();
            new Thread(Servir) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            serveur.Close();
            Directory.Delete(dossier, true);
        }

        private void Servir()
        {
            while (serveur.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = serveur.GetContext(); } catch (Exception) { return; }
                string chemin = contexte.Request.Url.AbsolutePath.Trim('/');
                if (chemin == "ailleurs") { contexte.Response.StatusCode = 302; contexte.Response.RedirectLocation = baseUrl + "fichier"; }
                else if (chemin.StartsWith("code-")) contexte.Response.StatusCode = int.Parse(chemin.Substring(5));
                byte[] corps = Encoding.ASCII.GetBytes(chemin == "fichier" ? "0123456789" : "");
                contexte.Response.ContentLength64 = corps.Length;
                contexte.Response.OutputStream.Write(corps, 0, corps.Length);
                contexte.Response.Close();
            }
        }

        // Rien de partiel ne reste sur le disque après un échec ; seules les pannes passagères se reprennent.
        [Theory]
        [InlineData("fichier", 100, 10, "", null, false)]
        [InlineData("fichier", 5, -1, "", "taille-au-dessus-du-manifeste", false)]
        [InlineData("fichier", 100, 12, "", "longueur-differente-du-manifeste", true)]
        [InlineData("code-503", 100, -1, "", "http-503", true)]
        [InlineData("code-404", 100, -1, "", "http-404", false)]
        [InlineData("ailleurs", 100, -1, "", "redirection-refusee", false)]
        [InlineData("fichier", 100, -1, "jeton", "origine-non-https", false)]
        [InlineData("fichier", 100, -1, "https-seul", "origine-non-https", false)]
        public void UneReceptionBorneeNeLaisseQueCeQuiEstConforme(string chemin, long plafond, long longueur, string variante, string echec, bool retentable)
        {
            string destination = Path.Combine(dossier, "recu", "objet.bin");
            var demande = new SolvedexTelechargementBorne.Demande
            {
                UrlAbsolue = baseUrl + chemin,
                Destination = destination,
                PlafondOctets = plafond,
                LongueurAttendue = longueur,
                Bearer = variante == "jeton" ? "secret" : null,
                Schema = variante == "https-seul" ? SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul
                    : SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsOuBoucleLocale,
            };
            SolvedexTelechargementBorne.Resultat resultat = null;

            var pas = SolvedexTelechargementBorne.Recevoir(demande, null, null, r => resultat = r);
            DateTime limite = DateTime.UtcNow.AddSeconds(20);
            while (pas.MoveNext() && DateTime.UtcNow < limite) Thread.Sleep(2);

            Assert.Equal((echec == null, echec, retentable), (resultat.Reussi, resultat.Echec, resultat.Retentable));
            Assert.Equal(echec == null, File.Exists(destination));
            if (echec == null) Assert.Equal("0123456789", File.ReadAllText(destination));
        }
    }
}
