using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2FileDeJeuTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-mode-" + Guid.NewGuid().ToString("N"));

        public UI2FileDeJeuTests()
        {
            UI2Stubs.ResetForTests();
            UI2Capabilities.ResetForTests();
            UI2Matchmaking.ResetForTests();
            UI2Session.ResetForTests();
            UI2MiseAJour.Oublier();
            UI2Session.RacinePourLesBancs = dossier;
        }

        public void Dispose()
        {
            UI2Session.RacinePourLesBancs = null;
            UI2MiseAJour.Oublier();
            UI2Session.ResetForTests();
            UI2Matchmaking.ResetForTests();
            UI2Capabilities.ResetForTests();
            UI2Stubs.ResetForTests();
            if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        }

        private static void Capacites(bool ouvertes)
        {
            UI2Capabilities.SetSource(new Dictionary<string, bool>
            {
                { "casual_queue", ouvertes }, { "casual_queue_duos", ouvertes }, { "casual_queue_trios", ouvertes },
            });
        }

        // mode-de-jeu.json keeps one mode per account; signing in again restores it, unless its queue closed.
        [Fact]
        public void LeModeChoisiSuitSonCompteDUneSessionALAutre()
        {
            Capacites(true);
            UI2Session.ReprendreLeModeDuCompte("alice");
            Assert.True(UI2Session.ChoisirMode("duos"));
            UI2Session.ReprendreLeModeDuCompte("bob");
            Assert.Equal(string.Empty, UI2Session.ModeSelectionne);
            Assert.True(UI2Session.ChoisirMode("trios"));
            Assert.True(File.Exists(Path.Combine(dossier, UI2Session.NomDuFichierDuMode)));

            UI2Session.ResetForTests();
            UI2Session.ReprendreLeModeDuCompte("alice");
            Assert.Equal("duos", UI2Session.ModeSelectionne);
            Assert.Equal("trios", UI2Session.ModeMemorisePour("bob"));

            UI2Session.ResetForTests();
            Capacites(false);
            UI2Session.ReprendreLeModeDuCompte("alice");
            Assert.Equal(string.Empty, UI2Session.ModeSelectionne);
            Assert.Equal("duos", UI2Session.ModeMemorisePour("alice"));
        }

        // A search owns the queue: the game's hooks open and leave it, and the player's clicks cannot
        // change the mode meanwhile.
        [Fact]
        public void UneRechercheOuvreLaFileRefuseUnAutreModeEtLaQuitteALAnnulation()
        {
            int ouvertures = 0, nettoyages = 0;
            UI2Matchmaking.OuvertureDeLaFile = () => ouvertures++;
            UI2Matchmaking.NettoyageDeLaFile = () => nettoyages++;
            UI2Session.ChoisirMode("duos");

            Capacites(false);
            Assert.False(UI2Matchmaking.Lancer());
            Assert.Equal(UI2Matchmaking.Etat.Inactif, UI2Matchmaking.Courant);
            Assert.Equal("queue_mode_unavailable", UI2Matchmaking.DerniereRaison);

            Capacites(true);
            Assert.True(UI2Matchmaking.Lancer());
            Assert.Equal(UI2Matchmaking.Etat.Recherche, UI2Matchmaking.Courant);
            Assert.Equal("duos", UI2Matchmaking.ModeActif);
            Assert.False(UI2Session.ChoisirMode("ffa"));
            Assert.False(UI2Matchmaking.Lancer());

            Assert.True(UI2Matchmaking.PoserLeReadyCheckServeur(2, false, UI2Matchmaking.SecondesDuReadyCheck));
            Assert.Equal(UI2Matchmaking.Etat.MatchTrouve, UI2Matchmaking.Courant);
            UI2Matchmaking.Annuler(UI2Matchmaking.RaisonRefusJoueur);
            Assert.Equal(UI2Matchmaking.Etat.Inactif, UI2Matchmaking.Courant);
            Assert.Equal(1, ouvertures);
            Assert.Equal(1, nettoyages);
            Assert.Equal("duos", UI2Session.ModeSelectionne);
        }

        // A served shell policy that needs a newer protocol closes the queue; a failed read keeps the
        // block, and an up-to-date policy lifts it.
        [Fact]
        public void UnePolitiqueQuiExigeUneMiseAJourFermeLaFileJusquALaSuivante()
        {
            Capacites(true);
            Assert.True(UI2MiseAJour.PoserLaPolitique("{\"active_protocol_version\":36,\"download_url\":\"https://exemple.invalid/t\"}").Bloque);
            Assert.False(UI2Matchmaking.Lancer());
            Assert.Equal(UI2Matchmaking.Etat.Inactif, UI2Matchmaking.Courant);

            UI2MiseAJour.PoserLaPolitique("{\"active_protocol_version\":");
            Assert.True(UI2MiseAJour.BlocageEnCours);

            Assert.False(UI2MiseAJour.PoserLaPolitique("{\"active_protocol_version\":35}").Bloque);
            Assert.False(UI2MiseAJour.BlocageEnCours);
            Assert.True(UI2Matchmaking.Lancer());
        }
    }
}
