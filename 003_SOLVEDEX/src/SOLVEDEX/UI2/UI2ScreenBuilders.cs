/*
 * A name-keyed registry of delegates that each build a screen component under a given root. Every
 * lookup through TryGet or Count first installs the smoke screen under its catalog name, once.
 * Register replaces any existing entry and ignores an empty name or a null builder. ClearForTests
 * empties the table and resets the flag, so the next lookup installs the smoke entry again.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Local builders keyed by one catalog name.</summary>
    public static class UI2ScreenBuilders
    {
        public delegate Component Builder(RectTransform root);
        /// <summary>
        /// Ordinal comparison: names must match exactly, case included.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Builder> builders =
            new System.Collections.Generic.Dictionary<string, Builder>(System.StringComparer.Ordinal);
        private static bool builtinsInstalled;

        public static void Register(string name, Builder builder)
        {
            if (string.IsNullOrEmpty(name) || builder == null)
                return;
            builders[name] = builder;
        }

        public static bool TryGet(string name, out Builder builder)
        {
            EnsureBuiltins();
            builder = null;
            return !string.IsNullOrEmpty(name) && builders.TryGetValue(name, out builder);
        }

        public static int Count
        {
            get
            {
                EnsureBuiltins();
                return builders.Count;
            }
        }

        public static void EnsureBuiltins()
        {
            if (builtinsInstalled)
                return;
            builtinsInstalled = true;
            // Register overwrites, so a builder registered as "UI2ScreenSmoke" before the first
            // lookup is replaced here.
            Register(UI2ScreenSmoke.CatalogName, UI2ScreenSmoke.Build);
        }

        public static void ClearForTests()
        {
            builders.Clear();
            builtinsInstalled = false;
        }
    }
}
