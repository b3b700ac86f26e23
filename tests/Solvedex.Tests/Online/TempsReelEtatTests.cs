using System;
using System.Collections.Generic;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class TempsReelEtatTests
    {
        private sealed class FauxTransport : ISolvedexTempsReelTransport
        {
            public readonly Queue<string> Lignes = new Queue<string>();
            public int Ouvertures;
            public string Url;
            public bool Termine { get; set; }
            public long Statut { get; set; }
            public string Erreur => string.Empty;
            public void Ouvrir(string url, string bearer, string appareil) { Ouvertures++; Url = url; Termine = false; Statut = 0; }
            public bool TryLireUneLigne(out string ligne) { ligne = Lignes.Count > 0 ? Lignes.Dequeue() : null; return ligne != null; }
            public void Fermer() { Termine = true; }
        }

        private double maintenant = 100d;
        private readonly FauxTransport transport = new FauxTransport();
        private readonly List<string> routes = new List<string>();
        private int pertes;
        private int rotations;

        private SolvedexTempsReelEtat Coeur()
        {
            return new SolvedexTempsReelEtat(new SolvedexTempsReelDependances
            {
                Horloge = () => maintenant,
                Hasard = () => 0d,
                Transport = transport,
                Bearer = () => "jeton",
                Rotation = fini => { rotations++; fini(true); },
                CapaciteOuverte = () => true,
                SessionVivante = () => true,
                GenerationDeSession = () => 1,
                BaseUrl = () => "http://127.0.0.1:9/",
                DeviceId = () => "appareil",
                Hello = (sujets, instant) => routes.Add("hello:" + string.Join(",", sujets)),
                Evenement = (sujet, raison, salon) => routes.Add(sujet + ":" + raison + ":" + salon),
                Perte = instant => pertes++,
            });
        }

        [Fact]
        public void LeFluxRouteLeHelloEtLesEvenementsPuisSeRouvreApresUnRecul()
        {
            SolvedexTempsReelEtat coeur = Coeur();
            coeur.Pomper();
            Assert.Equal(1, transport.Ouvertures);
            Assert.Equal("http://127.0.0.1:9/realtime/events", transport.Url);

            foreach (string l in new[] { "event: hello", "data: {\"topics\":[\"mailbox\",\"chat\"]}", "",
                                         "event: message", "data: {\"topic\":\"chat\",\"reason\":\"new\",\"room\":\"r1\"}", "" })
                transport.Lignes.Enqueue(l);
            coeur.Pomper();
            Assert.Equal(new[] { "hello:mailbox,chat", "chat:new:r1" }, routes);
            Assert.True(coeur.CouvreLeSujet("chat"));
            Assert.False(coeur.CouvreLeSujet("friends"));

            transport.Termine = true;
            coeur.Pomper();
            Assert.Equal(1, pertes);
            Assert.False(coeur.CouvreLeSujet("chat"));
            coeur.Pomper();
            Assert.Equal(1, transport.Ouvertures);
            maintenant += SolvedexTempsReelEtat.ReculInitialSecondes;
            coeur.Pomper();
            Assert.Equal(2, transport.Ouvertures);
        }

        [Fact]
        public void UnRefusDAccesPasseParUneRotationEtSeRouvreAussitot()
        {
            SolvedexTempsReelEtat coeur = Coeur();
            coeur.Pomper();
            transport.Statut = 401;
            transport.Termine = true;
            coeur.Pomper();
            Assert.Equal(1, rotations);
            Assert.Equal(0, pertes);
            coeur.Pomper();
            Assert.Equal(2, transport.Ouvertures);
        }
    }
}
