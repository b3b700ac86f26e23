using System;
using System.Collections.Generic;
using System.Reflection;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>A screen of the catalogue installed from its shipped view under a UIManager, as the UI2 boot installs it, then opened by name.</summary>
    internal sealed class BancDesVues : IDisposable
    {
        private readonly GameObject canvas;
        private readonly UIManager manager;
        private readonly List<string> installes = new List<string>();
        public readonly List<string> Erreurs = new List<string>();

        public BancDesVues()
        {
            Application.logMessageReceived += Noter;
            canvas = new GameObject("UI", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            var shake = new GameObject("ShakeRoot", typeof(RectTransform));
            shake.transform.SetParent(canvas.transform, false);
            manager = new GameObject("UIManager").AddComponent<UIManager>();
            manager.shakeRoot = (RectTransform)shake.transform;
            Assert.Same(manager, Singleton<UIManager>.Instance);
        }

        private void Noter(string texte, string pile, LogType genre)
        {
            // The UI2 assets that are not views (palette, metrics, pad glyphs) report their absence once.
            if ((genre == LogType.Error || genre == LogType.Exception || genre == LogType.Assert) && !texte.Contains("_ASSET_MISSING")) Erreurs.Add(texte);
        }

        /// <summary>Installs the screen from UI2/Prefabs/&lt;name&gt; through the boot's own installer.</summary>
        public T Installer<T>(string nom) where T : UI2MenuBase
        {
            typeof(UI2Bootstrap).GetMethod("InstallOneScreen", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { manager, new UI2Catalog.Entry { name = nom, prefabResourcePath = "UI2/Prefabs/" + nom }, canvas.GetComponent<Canvas>() });
            installes.Add(nom);
            var ecran = UI2Menus.Get(nom) as T;
            Assert.NotNull(ecran);
            return ecran;
        }

        /// <summary>Runs frames in real time (openings and closings play their transitions) until done, for 5 s at most.</summary>
        public void Tourner(Func<bool> fini = null) => TournerEnTempsReel(fini);

        /// <summary>Runs frames in real time until done (20 frames without a test), for 5 s at most; tells whether it is done.</summary>
        public static bool TournerEnTempsReel(Func<bool> fini)
        {
            var montre = System.Diagnostics.Stopwatch.StartNew();
            int images = 0;
            while ((fini != null ? !fini() : images < 20) && montre.Elapsed < TimeSpan.FromSeconds(5))
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(10);
                images++;
            }
            return fini == null || fini();
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Noter;
            foreach (string nom in installes)
            {
                UI2MenuBase ecran = UI2Menus.Get(nom);
                UI2Menus.Unregister(nom);
                if (ecran != null) UnityEngine.Object.DestroyImmediate(ecran.gameObject);
            }
            UnityEngine.Object.DestroyImmediate(manager.gameObject);
            UnityEngine.Object.DestroyImmediate(canvas);
        }
    }
}
