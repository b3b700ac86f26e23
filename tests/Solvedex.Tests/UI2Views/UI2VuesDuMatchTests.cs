using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    // The match path's views, installed from the shipped catalogue under a UIManager as the boot does.
    [Collection("Environment")]
    public sealed class UI2VuesDuMatchTests : IDisposable
    {
        private readonly List<GameObject> racines = new List<GameObject>();

        public UI2VuesDuMatchTests()
        {
            UI2Menus.Clear();
            UI2Bootstrap.ResetForTests();
            UI2Stubs.ResetForTests();
            UI2LobbySession.ResetForTests();
            var canevas = new GameObject("Canvas", typeof(RectTransform));
            canevas.AddComponent<Canvas>();
            canevas.AddComponent<CanvasScaler>();
            var secousse = new GameObject("ShakeRoot", typeof(RectTransform));
            secousse.transform.SetParent(canevas.transform, false);
            var gestionnaire = new GameObject("UIManager").AddComponent<UIManager>();
            gestionnaire.shakeRoot = (RectTransform)secousse.transform;
            racines.Add(canevas);
            racines.Add(gestionnaire.gameObject);
            Assert.Same(gestionnaire, Singleton<UIManager>.Instance);
            Assert.True(UI2Bootstrap.Install(gestionnaire));
        }

        public void Dispose()
        {
            foreach (GameObject racine in racines) UnityEngine.Object.DestroyImmediate(racine);
            UI2Menus.Clear();
            UI2Bootstrap.ResetForTests();
            UI2Stubs.ResetForTests();
            UI2LobbySession.ResetForTests();
        }

        private static T Ouvrir<T>(string nom) where T : UI2MenuBase
        {
            Assert.True(UI2Menus.Open(nom));
            for (int i = 0; i < 10; i++) PlayerLoopDriver.RunFrame();
            var ecran = UI2Menus.Get(nom) as T;
            Assert.NotNull(ecran);
            Assert.True(UI2Menus.IsScreenOpen(ecran));
            return ecran;
        }

        // Each lobby view lays out its own disposition: the session takes it, the six seats and the
        // team buttons are there, the title and code are written, and an empty seat's add-bot button
        // seats a bot.
        [Theory]
        [InlineData("ffa")]
        [InlineData("duos")]
        [InlineData("trios")]
        public void LeSalonSePoseDansSaDisposition(string disposition)
        {
            UI2LobbySession.HebergerUnLobby();
            var salon = Ouvrir<UI2LobbyScreen>(UI2LobbyScreen.NomDEcran(disposition));

            Assert.Equal(disposition, salon.disposition);
            Assert.Equal(disposition, UI2LobbySession.Disposition);
            Assert.Equal(UI2LobbySession.NombreDeSieges, salon.Cartes.Count);
            Assert.Equal(UI2LobbySession.EnEquipes ? UI2LobbySession.Equipes : 0, salon.boutonsJoin.Length);
            Assert.DoesNotContain("{0}", salon.titre.text);
            Assert.Contains(UI2LobbySession.Code, salon.codeValeur.text);

            UI2SeatCard libre = null;
            foreach (UI2SeatCard carte in salon.Cartes) if (libre == null && carte.EstVide) libre = carte;
            Assert.NotNull(libre);
            libre.boutonAjouterBot.GetComponent<Button>().onClick.Invoke();
            Assert.True(UI2LobbySession.SiegeAt(libre.slot).bot);
        }

        // Each lobby view's chat icon opens its chat zone on the lobby's room without an exception: the zone shows
        // its field, and the icon leads up to it.
        [Theory]
        [InlineData("ffa")]
        [InlineData("duos")]
        [InlineData("trios")]
        public void LeChatDuSalonSOuvre(string disposition)
        {
            UI2Capabilities.SetSource(new Dictionary<string, bool> { { UI2ChatSalon.CapabiliteDeLaRoom, true } });
            UI2ChatSalon.PoserLaRoom("lobby_ABC123");
            var exceptions = new List<string>();
            Application.LogCallback noter = (texte, pile, genre) => { if (genre == LogType.Exception) exceptions.Add(texte); };
            Application.logMessageReceived += noter;
            try
            {
                UI2LobbySession.HebergerUnLobby();
                var salon = Ouvrir<UI2LobbyScreen>(UI2LobbyScreen.NomDEcran(disposition));
                salon.chatIcone.bouton.GetComponent<Button>().onClick.Invoke();
                for (int i = 0; i < 10; i++) PlayerLoopDriver.RunFrame();

                Assert.Empty(exceptions);
                UI2ZoneChatLobby zone = salon.chatIcone.zone;
                Assert.True(zone.Ouverte);
                Assert.True(zone.champ.gameObject.activeInHierarchy);
                Assert.Same(zone.champ, zone.icone.FindSelectableOnUp());
            }
            finally
            {
                Application.logMessageReceived -= noter;
                UI2ChatSalon.OublierLaRoom();
                UI2ChatSalon.OublierLeMatchDuSalon();
                UI2Capabilities.ResetForTests();
            }
        }

        // A published free-for-all result of six players fills the six places of the results
        // screen, each plate with its player's name.
        [Fact]
        public void LesResultatsRemplissentLeursSixPlaces()
        {
            var scores = new List<UI2Stubs.LigneDeMatch>();
            var sieges = new List<UI2Stubs.SiegeDuJeu>();
            for (int i = 0; i < 6; i++)
            {
                scores.Add(new UI2Stubs.LigneDeMatch { rowID = i, points = 10 - i, total = 10 - i });
                sieges.Add(new UI2Stubs.SiegeDuJeu { siege = i, pseudo = "Joueur" + i, creature = string.Empty, bot = i > 0 });
            }
            Assert.True(UI2Stubs.PublierResultatDeMatch(scores, sieges, 0, 5, 0, 4));

            var resultats = Ouvrir<UI2ResultatsScreen>(UI2ResultatsScreen.CatalogName);

            Assert.Equal(6, resultats.places.Length);
            for (int i = 0; i < 6; i++)
            {
                UI2ResultatsScreen.Place place = resultats.places[i];
                Assert.True(place.scene.gameObject.activeSelf);
                Assert.True(place.plaque.gameObject.activeSelf);
                Assert.Equal((i + 1).ToString(), place.plaque.rang.text);
            }
            Assert.Contains("Joueur1", resultats.places[1].plaque.pseudo.text);
        }

        // A victory effect system whose force over lifetime is on in world space can't take its
        // gravity as a local force, so presenting it as in a match keeps its gravity modifier.
        [Fact]
        public void UnEffetDeVictoireDontLaForceEstEnMondeGardeSaGravite()
        {
            var effet = new GameObject("EffetDeVictoire");
            racines.Add(effet);
            var systeme = effet.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule principal = systeme.main;
            principal.gravityModifier = 1f;
            ParticleSystem.ForceOverLifetimeModule force = systeme.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;

            UI2EffetDeVictoireEnVitrine.PresenterCommeEnPartie(effet, null);

            Assert.Equal(1f, systeme.main.gravityModifier.constant);
        }
    }
}
