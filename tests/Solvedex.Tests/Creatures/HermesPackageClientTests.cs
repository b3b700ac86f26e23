using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    /// <summary>The dev backend of the spike, on 127.0.0.1: dev-login, inventory, package files.</summary>
    public class HermesPackageClientTests : IDisposable
    {
        readonly string racine = Path.Combine(Path.GetTempPath(), "t5-client-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener serveur = new HttpListener();
        readonly string url;
        string servi, hashAnnonce;
        int telechargements;

        public HermesPackageClientTests()
        {
            var sonde = new TcpListener(IPAddress.Loopback, 0); sonde.Start();
            int port = ((IPEndPoint)sonde.LocalEndpoint).Port; sonde.Stop();
            url = "http://127.0.0.1:" + port + "/";
            serveur.Prefixes.Add(url);
            serveur.Start();
            _ = Task.Run(Servir);
            servi = PaquetDePersonnage.Ecrire(Path.Combine(racine, "servi"), autres: ", \"artifacts\": {\"portrait.png\": {}}");
            File.WriteAllText(Path.Combine(servi, "generation-entitlements.json"), "{}");
            File.WriteAllBytes(Path.Combine(servi, "portrait.png"), new byte[] { 0x89, 0x50 });
            hashAnnonce = HermesRuntimeCompilerCore.ComputeDistributionHash(servi);
        }

        public void Dispose() { serveur.Close(); if (Directory.Exists(racine)) Directory.Delete(racine, true); }

        async Task Servir()
        {
            while (serveur.IsListening)
            {
                HttpListenerContext c;
                try { c = await serveur.GetContextAsync(); } catch { return; }
                string chemin = c.Request.Url.AbsolutePath, corps = null; byte[] octets = null;
                bool porteur = c.Request.Headers["Authorization"] == "Bearer jeton";
                if (chemin == "/auth/dev-login" && c.Request.HttpMethod == "POST") corps = "{\"token\":\"jeton\"}";
                else if (chemin == "/me/characters" && porteur)
                    corps = "[{\"id\":\"c0\",\"slug\":\"brouillon\",\"status\":\"generating\",\"package_hash\":\"" + new string('b', 64) + "\"},"
                          + "{\"id\":\"c1\",\"slug\":\"fizz\",\"status\":\"ready\",\"package_hash\":\"" + hashAnnonce.ToUpperInvariant() + "\"}]";
                else if (chemin.StartsWith("/content/characters/c1/") && porteur && File.Exists(Path.Combine(servi, chemin.Substring(23))))
                { octets = File.ReadAllBytes(Path.Combine(servi, chemin.Substring(23))); telechargements++; }
                if (corps != null) octets = Encoding.UTF8.GetBytes(corps);
                c.Response.StatusCode = octets == null ? 404 : 200;
                if (octets != null) await c.Response.OutputStream.WriteAsync(octets);
                c.Response.Close();
            }
        }

        [Fact]
        public async Task TheReadyCharacterIsDownloadedWithItsDeclaredArtifactsThenServedFromTheCache()
        {
            var client = new HermesPackageClient(url, Path.Combine(racine, "cache"));
            var premier = await client.FetchAsync("dev");
            Assert.Equal(("c1", "fizz", false, 5), (premier.characterId, premier.package.slug, premier.cacheHit, premier.downloadCount));
            Assert.Equal(Path.Combine(racine, "cache", hashAnnonce), premier.cacheDirectory);
            Assert.Equal(premier.cacheDirectory, premier.package.directory);

            var second = await client.FetchAsync("dev", "c1");
            Assert.Equal((true, 0, 5), (second.cacheHit, second.downloadCount, telechargements));
        }

        [Fact]
        public async Task BytesThatDoNotMatchTheAnnouncedHashLeaveNothingInTheCache()
        {
            File.AppendAllText(Path.Combine(servi, "generation-entitlements.json"), " ");
            var cache = Path.Combine(racine, "cache");
            await Assert.ThrowsAsync<InvalidOperationException>(() => new HermesPackageClient(url, cache).FetchAsync("dev"));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new HermesPackageClient(url, cache).FetchAsync("dev", "c0"));
        }

        [Theory]
        [InlineData("http://example.com:8080")]
        [InlineData("https://127.0.0.1:8443")]
        [InlineData("http://127.0.0.1:8080/?x=1")]
        public void OnlyAPlainLoopbackUrlIsAccepted(string adresse)
        {
            Assert.Throws<ArgumentException>(() => new HermesPackageClient(adresse, racine));
        }
    }
}
