using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2TelemetrieTests : IDisposable
    {
        private readonly string chemin = Path.Combine(Path.GetTempPath(), "t8-telemetrie-" + Guid.NewGuid().ToString("N"), UI2TelemetrieFile.NomDuFichier);
        private readonly GameObject hote = new GameObject("UI2Telemetrie");
        private readonly UI2TelemetrieCollecteur collecteur;

        public UI2TelemetrieTests()
        {
            UI2Capabilities.ResetForTests();
            UI2Telemetrie.ResetForTests();
            UI2TelemetrieConsentement.PoserForTests(true);
            UI2Capabilities.SetSource(new Dictionary<string, bool> { { "telemetry", true } });
            collecteur = UI2TelemetrieCollecteur.Attach(hote);
            collecteur.Preparer(new UI2TelemetrieFile(chemin));
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(hote);
            UI2TelemetrieCollecteur.ResetForTests();
            UI2TelemetrieConsentement.ResetForTests();
            UI2Telemetrie.ResetForTests();
            UI2Capabilities.ResetForTests();
            Directory.Delete(Path.GetDirectoryName(chemin), true);
        }

        // Events wait in telemetry-queue.json: a failed batch stays with a growing back-off, an accepted
        // one leaves; a run that died with its session open gets a crash_recovered end on the next load.
        [Fact]
        public void LesEvenementsAttendentDansLaFileJusquAUnLotAccepte()
        {
            collecteur.OuvrirLaSession(null);
            for (int i = 0; i < 60; i++)
                UI2TelemetrieCollecteur.Enregistrer(UI2Telemetrie.ScreenViewed("ecran" + i, "titre"));
            int enFile = collecteur.File.Compte;
            Assert.Equal(61, enFile);
            Assert.True(collecteur.File.Sauver());

            var relue = new UI2TelemetrieFile(chemin);
            Assert.Equal(1, relue.Charger());
            Assert.Equal(enFile + 1, relue.Compte);
            Assert.Contains("crash_recovered", UI2Telemetrie.SerialiserLesProprietes(relue.Evenements[enFile]));

            List<UI2EvenementTelemetrie> lot = collecteur.File.LotSuivant(out string session);
            Assert.Equal(50, lot.Count);
            Assert.Equal(UI2Telemetrie.SessionId, session);

            collecteur.EncaisserForTests(new UI2VerdictDeLotTelemetrie { statut = 503 }, lot);
            collecteur.EncaisserForTests(new UI2VerdictDeLotTelemetrie { statut = 0, erreurDeTransport = true }, lot);
            Assert.Equal(enFile, collecteur.File.Compte);
            Assert.Equal(2, collecteur.EchecsConsecutifs);
            Assert.InRange((collecteur.ProchainEssai - DateTime.UtcNow).TotalSeconds, 55, 61);

            collecteur.EncaisserForTests(new UI2VerdictDeLotTelemetrie { statut = 200, corps = "{}" }, lot);
            Assert.Equal(enFile - 50, collecteur.File.Compte);
            Assert.Equal(0, collecteur.EchecsConsecutifs);
        }

        // A pause and resume before the game asks for a session opens none; the game's own start then
        // opens it and records its session_start.
        [Fact]
        public void UnePauseAvantLaSessionNOuvreRienEtLeDepartEstEnregistre()
        {
            hote.SendMessage("OnApplicationPause", true);
            hote.SendMessage("OnApplicationPause", false);
            Assert.False(collecteur.SessionOuverte);

            collecteur.OuvrirLaSession(null);

            Assert.True(collecteur.SessionOuverte);
            Assert.Contains(collecteur.File.Evenements, e => e.type == UI2Telemetrie.TypeSessionStart);
            Assert.True(collecteur.File.Sauver());
        }

        // Withdrawing consent, or the server closing the capability, erases what waits and records nothing more.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void SansConsentementNiCapaciteRienNeResteNiNEntre(bool consentement, bool capacite)
        {
            collecteur.OuvrirLaSession(null);
            UI2TelemetrieCollecteur.Enregistrer(UI2Telemetrie.HubEntered());
            Assert.True(collecteur.File.Sauver());

            UI2TelemetrieConsentement.PoserForTests(consentement);
            UI2Capabilities.SetSource(new Dictionary<string, bool> { { "telemetry", capacite } });
            collecteur.PomperLaBoucleForTests();
            UI2TelemetrieCollecteur.Enregistrer(UI2Telemetrie.HubEntered());

            Assert.Equal(0, collecteur.File.Compte);
            Assert.False(collecteur.SessionOuverte);
            Assert.False(File.Exists(chemin));
        }
    }
}
