using System;
using System.Diagnostics;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2SectionsAuxEpaulesTests : IDisposable
    {
        private readonly SceneDesVues scene = new SceneDesVues();
        private Gamepad manette;

        public void Dispose()
        {
            if (manette != null) InputSystem.RemoveDevice(manette);
            scene.Dispose();
        }

        // On the home, a pad's RB opens the first section of the arc (the creatures) and, from there, LB
        // goes back to the home: the shoulders step through the sections.
        [Fact]
        public void LesEpaulesDeLaManetteVontDeSectionEnSection()
        {
            Assert.True(UI2Bootstrap.Install(scene.Manager));
            Assert.True(UI2Menus.Open("UI2EcrinScreen"));
            Assert.True(BancDesVues.TournerEnTempsReel(() => UI2Menus.SommetOuvert() is UI2EcrinScreen ecrin && ecrin.IsTopMenu()));
            manette = InputSystem.AddDevice<Gamepad>("Manette");

            Appuyer(GamepadButton.RightShoulder);
            Assert.True(BancDesVues.TournerEnTempsReel(() => UI2Menus.SommetOuvert() is UI2PageDesCreatures page && page.IsTopMenu()));
            // The page's back path waits for its opening to end, as a person's next press does.
            var ouverte = Stopwatch.StartNew();
            BancDesVues.TournerEnTempsReel(() => ouverte.Elapsed > TimeSpan.FromSeconds(0.5));

            Appuyer(GamepadButton.LeftShoulder);
            Assert.True(BancDesVues.TournerEnTempsReel(() => UI2Menus.SommetOuvert() is UI2EcrinScreen));
        }

        private void Appuyer(GamepadButton bouton)
        {
            InputSystem.QueueStateEvent(manette, new GamepadState(bouton));
            PlayerLoopDriver.RunFrame();
            InputSystem.QueueStateEvent(manette, new GamepadState());
        }
    }
}
