/*
 * Loads one screen catalogue asset from Resources on first access and caches it statically. If the
 * load throws or returns null, it logs a single error and caches an empty in-memory catalogue
 * instead. OverrideCurrent replaces the cache, and ValidEntries filters out entries without a
 * name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [CreateAssetMenu(fileName = "UI2Catalog", menuName = "SOLVEDEX/UI2/Catalogue d'ecrans", order = 1)]
    public sealed class UI2Catalog : ScriptableObject
    {
        public const string ResourcePath = "UI2/UI2Catalog";
        public const string MissingAssetTag = "UI2_CATALOG_ASSET_MISSING";

        [System.Serializable]
        public struct Entry
        {
            public string name;           // Nom de l’écran
            public string prefabResourcePath; // Vide pour les écrans bâtis par code
            /// <summary>
            /// True for a null path as well as an empty one.
            /// </summary>
            public bool IsCodeBuilt => string.IsNullOrEmpty(prefabResourcePath);
        }

        /// <summary>
        /// It can still be null after deserialisation, which ValidEntries handles.
        /// </summary>
        public Entry[] screens = new Entry[0];

        private static UI2Catalog cached;
        /// <summary>
        /// Once set, no further missing-asset message is logged until ResetReportingForTests clears
        /// it.
        /// </summary>
        private static bool missingAssetReported;

        public static UI2Catalog Current
        {
            get
            {
                // Unity's null check treats a destroyed cached asset as null, which triggers a
                // reload.
                if (cached != null) return cached;

                UI2Catalog loaded = null;
                try
                {
                    loaded = Resources.Load<UI2Catalog>(ResourcePath);
                }
                catch (System.Exception exception)
                {
                    // After an exception, loaded stays null and the branch below calls
                    // ReportMissing again, but the flag keeps it to one message.
                    ReportMissing(exception.GetType().Name + " " + exception.Message);
                }

                if (loaded == null)
                {
                    ReportMissing("Resources.Load a rendu null");
                    // Catalogue de repli vide, jamais sauvegardé ; il est mis en
                    // cache pour que l’absence ne soit pas recherchée à nouveau.
                    loaded = ScriptableObject.CreateInstance<UI2Catalog>();
                    loaded.name = "UI2Catalog (vide)";
                    // HideAndDontSave keeps the fallback out of the hierarchy and out of saved
                    // data.
                    loaded.hideFlags = HideFlags.HideAndDontSave;
                }

                cached = loaded;
                return cached;
            }
        }

        public static void OverrideCurrent(UI2Catalog catalog)
        {
            // Passing null makes the next Current access load from Resources again.
            cached = catalog;
        }

        public static void ResetReportingForTests()
        {
            missingAssetReported = false;
        }

        private static void ReportMissing(string detail)
        {
            if (missingAssetReported) return;
            missingAssetReported = true; // un seul signal, pas une erreur par écran
            Debug.LogError("[BBBUI2] " + MissingAssetTag + " path=" + ResourcePath
                + " detail=" + detail + " consequence=aucun-ecran-ui2-installe");
        }

        // Entrées exploitables : un nom vide n’existe pas comme écran.
        public IEnumerable<Entry> ValidEntries()
        {
            // The iterator is lazy, so screens is read only when enumeration runs.
            if (screens == null) yield break;
            for (int i = 0; i < screens.Length; i++)
                if (!string.IsNullOrEmpty(screens[i].name)) yield return screens[i];
        }
    }
}
