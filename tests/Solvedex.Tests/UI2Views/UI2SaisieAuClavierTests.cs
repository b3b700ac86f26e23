using System.Collections.Generic;
using Rewired;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    // The person's keyboard (the keyboard lines of SOLVEDEX_PLAYER_INPUT) on a shipped screen.
    [Collection("Environment")]
    public sealed class UI2SaisieAuClavierTests
    {
        // The rename screen's field, selected, takes the typed name in place of the old one (its
        // counter follows each change), and Enter in it submits to the screen's own confirm.
        [Fact]
        public void TheSelectedFieldTakesTheTypedTextAndEnterSubmitsIt()
        {
            UI2Menus.Clear();
            UI2Stubs.ResetForTests();
            var journal = new List<string>();
            Application.LogCallback noter = (texte, pile, genre) => journal.Add(texte);
            using (var banc = new BancDesVues())
            {
                var ecran = banc.Installer<UI2RenameScreen>(UI2RenameScreen.CatalogName);
                Assert.True(UI2Menus.OpenModal(UI2RenameScreen.CatalogName));
                banc.Tourner(() => ecran.IsOpen);
                ecran.champ.text = "Ancien";
                var systeme = new GameObject("EventSystem").AddComponent<EventSystem>();
                PlayerKeyboard clavier = null;
                Application.logMessageReceived += noter;
                try
                {
                    systeme.SetSelectedGameObject(ecran.champ.gameObject);
                    int image = Time.frameCount;
                    clavier = PlayerKeyboard.Connect(PlayerInputFile.Parse(
                        (image + 2) + "f type \"Lea Neuve\"\n" + (image + 30) + "f key Enter\n").Keystrokes, "test");
                    banc.Tourner(() => journal.Exists(l => l.Contains(UI2RenameScreen.GesteTag)));

                    Assert.Equal("Lea Neuve", ecran.champ.text);
                    Assert.Equal("9 / 64", ecran.compteur.text);
                    Assert.False(ecran.champ.isFocused);
                    Assert.Contains(journal, l => l.Contains(UI2RenameScreen.GesteTag));
                }
                finally
                {
                    Application.logMessageReceived -= noter;
                    clavier?.Disconnect();
                    Object.DestroyImmediate(systeme.gameObject);
                }
            }
            UI2Menus.Clear();
            UI2Stubs.ResetForTests();
        }
    }
}
