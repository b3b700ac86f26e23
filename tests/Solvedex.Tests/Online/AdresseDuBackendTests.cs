using System;
using System.IO;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class AdresseDuBackendTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "p006-adresse-" + Guid.NewGuid().ToString("N"));
        private readonly string fichierDeLaRacine;
        private readonly string fichierEmbarque;

        public AdresseDuBackendTests()
        {
            Directory.CreateDirectory(Path.Combine(dossier, "racine"));
            Directory.CreateDirectory(Path.Combine(dossier, "StreamingAssets"));
            fichierDeLaRacine = Path.Combine(dossier, "racine", "online-config.json");
            fichierEmbarque = Path.Combine(dossier, "StreamingAssets", "online-config.json");
        }

        public void Dispose() => Directory.Delete(dossier, true);

        private bool Resoudre(string environnement, out string adresse, out string source, out string echec)
        {
            return SolvedexOnlineServicePrimitives.TryResolveBaseUrlFromConfigFiles(
                environnement, fichierDeLaRacine, fichierEmbarque, SolvedexOnlineConfigFileReader.Read,
                out adresse, out source, out echec);
        }

        [Fact]
        public void TheVariableWinsThenTheShippedFileThenNothing()
        {
            File.WriteAllText(fichierDeLaRacine, "{\"base_url\":\"http://127.0.0.1:9001\"}");
            File.WriteAllText(fichierEmbarque, "{\"base_url\":\"http://127.0.0.1:9002/\"}");

            Assert.True(Resoudre("http://127.0.0.1:9000/", out string adresse, out _, out _));
            Assert.Equal("http://127.0.0.1:9000", adresse);

            // The compiled profile (ClientDeLivraison) never reads the data root's file.
            Assert.True(Resoudre(null, out adresse, out _, out _));
            Assert.Equal("http://127.0.0.1:9002", adresse);

            File.Delete(fichierEmbarque);
            Assert.False(Resoudre(null, out adresse, out string source, out string echec));
            Assert.Null(adresse);
            Assert.Null(source);
            Assert.Null(echec);
        }

        [Theory]
        [InlineData("http://backend.example.com", null, "transport", "https-exige")]
        [InlineData(null, "{\"base_url\":\"http://10.1.2.3\"}", "transport", "https-exige")]
        [InlineData(null, "{\"autre\":1}", "streaming-assets", "base-url-absente")]
        [InlineData(null, "{\"base_url\":\"https://a.test\"", "streaming-assets", "base-url-absente")]
        public void ARefusedSourceIsNamed(string environnement, string fiche, string sourceAttendue, string echecAttendu)
        {
            if (fiche != null)
            {
                File.WriteAllText(fichierEmbarque, fiche);
            }

            Assert.False(Resoudre(environnement, out string adresse, out string source, out string echec));
            Assert.Null(adresse);
            Assert.Equal(sourceAttendue, source);
            Assert.Equal(echecAttendu, echec);
        }

        [Fact]
        public void AnUnreadableShippedFileIsAFailureNotAnAbsence()
        {
            Directory.CreateDirectory(fichierEmbarque);

            Assert.False(Resoudre(null, out _, out string source, out string echec));
            Assert.Equal("streaming-assets", source);
            Assert.Equal("UnauthorizedAccessException", echec);
        }
    }
}
