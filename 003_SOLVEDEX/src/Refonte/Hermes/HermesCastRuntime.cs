/*
 * On each GameScene load, resolves the cast catalog through the content registry, creates one
 * inactive HermesCastStub per entry under a disabled root in that scene, and replaces
 * GameManager.characters with them. If fewer than three stubs exist, B prefabs from the
 * comparative catalog are appended as bot companions. The array is then published to
 * HermesCastShells, the lobby grid is grown or shrunk to match, a persistent HermesCastUnlocker
 * receives the distinct character types, and with -solvedex-cast-eager all shells are resolved in
 * one pass; each stage is timed and logged. installedSceneHandle is shared with
 * ReinstallerApresMontage and makes a second install on the same scene a no-op, while
 * -solvedex-legacy leaves the historical roster untouched.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.SceneManagement;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Refonte.Hermes
{
    /// <summary>
    /// Catalogue du cast : pour chaque créature, l'adresse de son prefab, son type de personnage,
    /// ses sprites de lobby et de scores et ses couleurs d'équipe.
    /// </summary>
    [CreateAssetMenu(fileName = "HermesCastCatalog", menuName = "Refonte/Hermes Cast Catalog")]
    public sealed class HermesCastCatalog : ScriptableObject
    {
        /// <summary>
        /// One entry per cast creature; its list position becomes the stub's catalogIndex and its
        /// slot in the character grid.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            public string slug;
            public string displayName;

            /// <summary>
            /// Adresse du prefab principal du personnage :
            /// Refonte/HermesCastRoster/HermesCast_XXXX.
            /// </summary>
            public string rosterPrefabResourcePath;

            /// <summary>
            /// Copied onto the stub; the default enum value is left out of the types given to the
            /// unlocker.
            /// </summary>
            public CharacterType characterType;
            public Sprite lobbySpriteIdle;
            public Sprite lobbySpriteHappy;
            public Sprite scoresSpriteIdle;

            /// <summary>
            /// Chemin asset du prefab, dérivé de <see cref="rosterPrefabResourcePath"/>
            /// (Assets/SolvedexContenu/Refonte/HermesCastRoster/HermesCast_XXXX.prefab).
            /// </summary>
            public string RosterAssetPath
            {
                get
                {
                    // Example: "Refonte/HermesCastRoster/HermesCast_0001" maps to
                    // "Assets/SolvedexContenu/Refonte/HermesCastRoster/HermesCast_0001.prefab"; an
                    // empty path gives an empty string.
                    if (!string.IsNullOrEmpty(rosterPrefabResourcePath))
                        return "Assets/SolvedexContenu/" + rosterPrefabResourcePath + ".prefab";
                    return string.Empty;
                }
            }

            /// <summary>
            /// Team colours default to white when the asset does not set them.
            /// </summary>
            public Color colorDefault = Color.white;
            public Color colorTeamOne = Color.white;
            public Color colorTeamTwo = Color.white;
        }

        /// <summary>
        /// ResourcePathForShell joins this folder and an asset name with a slash; the asset folder
        /// is the same path under Assets/SolvedexContenu.
        /// </summary>
        public const string RosterResourceFolder = "Refonte/HermesCastRoster";
        public const string RosterAssetFolder = "Assets/SolvedexContenu/Refonte/HermesCastRoster";
        public const string CatalogResourcePath = "Refonte/HermesCastCatalog";
        public const string CatalogAssetPath = "Assets/SolvedexContenu/Refonte/HermesCastCatalog.asset";

        /// <summary>
        /// Chemin Resources (sans extension) d'une coquille du cast à partir de son nom d'asset.
        /// </summary>
        public static string ResourcePathForShell(string shellAssetName)
            => RosterResourceFolder + "/" + shellAssetName;
        public List<Entry> entries = new List<Entry>();
    }

    /// <summary>
    /// Montage du cast dans la scène de jeu : remplace entièrement la grille des personnages
    /// du GameManager par les coquilles du catalogue.
    /// </summary>
    public static class HermesCastRuntime
    {
        /// <summary>
        /// Same value as HermesCastCatalog.CatalogResourcePath; passed to the registry as the
        /// Resources path next to the catalog address.
        /// </summary>
        private const string CatalogResourcePath = "Refonte/HermesCastCatalog";

        // Charge toutes les coquilles d'un bloc (levier de mesure).
        public const string EagerArgument = "-solvedex-cast-eager";

        // Argument historique : conserve le roster d'origine.
        public const string LegacyArgument = "-solvedex-legacy";

        /// <summary>
        /// -1 means no scene handled; it holds the handle of the scene last installed or
        /// deliberately skipped under the legacy argument.
        /// </summary>
        private static int installedSceneHandle = -1;

        /// <summary>
        /// Also clears HermesCastShells, so state published for an earlier scene is dropped at
        /// startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            installedSceneHandle = -1;
            HermesCastShells.Reset();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "GameScene")
                Install(scene);
        }

        /// <summary>
        /// Relance l'installation du cast sur une scène de jeu déjà chargée.
        /// Idempotent : si la scène est déjà montée, aucun effet.
        /// </summary>
        public static string ReinstallerApresMontage(Scene scene)
        {
            // Returns a status string: pas-de-gamescene, deja-installe, installe- followed by the
            // published count, or non-installe when Install returned early without recording the
            // scene.
            if (!scene.IsValid() || !scene.isLoaded || scene.name != "GameScene")
                return "pas-de-gamescene";
            if (installedSceneHandle == (int)scene.handle)
                return "deja-installe";
            Install(scene);
            return installedSceneHandle == (int)scene.handle
                ? "installe-" + HermesCastShells.PublishedCount
                : "non-installe";
        }

        private static void Install(Scene scene)
        {
            if (installedSceneHandle == (int)scene.handle)
                return;

            // overall times the whole install; stage is restarted before each step so each figure
            // covers one step only.
            var overall = Stopwatch.StartNew();
            var stage = Stopwatch.StartNew();

            HermesCastCatalog catalog = SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast,
                CatalogResourcePath);
            double catalogueMs = stage.Elapsed.TotalMilliseconds;
            // An empty or missing catalog returns without recording the scene, so each later call
            // tries again.
            if (catalog == null || catalog.entries == null || catalog.entries.Count == 0)
                return;

            if (LegacyRequested())
            {
                // Legacy explicitement demandé : on marque la scène traitée (pas de re-tentative
                // à chaque chargement) et le roster historique reste intact.
                installedSceneHandle = (int)scene.handle;
                Debug.Log("[HermesCast] " + LegacyArgument
                    + " actif : roster historique conservé, cast non installé.");
                return;
            }

            // Both objects are looked up in the loaded scene only, not among assets.
            GameManager gameManager = FindSceneObject<GameManager>(scene);
            UIMenuLobby lobby = FindSceneObject<UIMenuLobby>(scene);
            if (gameManager == null || lobby == null
                || gameManager.characters == null || lobby.characterGridCells == null
                || lobby.characterGridCells.Length == 0)
            {
                Debug.LogError("[HermesCast] GameManager/lobby introuvable ou incomplet : cast non installé.");
                return;
            }

            // Conteneur de coquilles racine de scène, désactivé (jamais visible/actif) et
            // détruit avec la scène.
            stage.Restart();
            var stubRoot = new GameObject("HermesCastStubs");
            stubRoot.SetActive(false);
            // A new GameObject is created in the active scene, so it is moved explicitly into the
            // scene being installed.
            SceneManager.MoveGameObjectToScene(stubRoot, scene);

            // Les coquilles sont créées d'abord ; une entrée sans adresse annule tout le montage
            // avant que la grille ne soit touchée.
            var stubs = new List<Character>(catalog.entries.Count);
            for (int i = 0; i < catalog.entries.Count; i++)
            {
                HermesCastCatalog.Entry entry = catalog.entries[i];
                if (entry == null || string.IsNullOrEmpty(entry.rosterPrefabResourcePath))
                {
                    // Stubs created so far are children of stubRoot, so destroying it removes them
                    // too.
                    UnityEngine.Object.Destroy(stubRoot);
                    Debug.LogError("[HermesCast] Entrée catalogue cast sans adresse à l'index " + i
                        + " : installation annulée (aucun changement appliqué).");
                    return;
                }
                stubs.Add(CreateStub(stubRoot, entry, i));
            }
            double stubsMs = stage.Elapsed.TotalMilliseconds;

            // Moins de 3 coquilles : complète avec des compagnons B du roster comparatif pour
            // que les bots aient un personnage.
            if (stubs.Count > 0 && stubs.Count < 3)
            {
                // Example: one stub and companion entries [b1, null, b2, b3] give b1 and b2, then
                // the loop stops at three; a prefab already in the list is skipped.
                HermesBRosterCatalog companions = Resources.Load<HermesBRosterCatalog>("Refonte/HermesBRosterCatalog");
                if (companions != null && companions.entries != null)
                {
                    for (int i = 0; i < companions.entries.Count && stubs.Count < 3; i++)
                    {
                        HermesBRosterCatalog.Entry companion = companions.entries[i];
                        if (companion != null && companion.bRosterPrefab != null
                            && !stubs.Contains(companion.bRosterPrefab))
                        {
                            stubs.Add(companion.bRosterPrefab);
                            Debug.Log("[HermesCast] Compagnon de test (bots) ajouté : " + companion.slug);
                        }
                    }
                }
                // Reached when the comparative catalog is missing or holds too few valid B
                // prefabs.
                if (stubs.Count < 3)
                {
                    Debug.LogWarning("[HermesCast] Moins de 3 cellules disponibles (" + stubs.Count
                        + ") — les bots risquent de rester sans personnage.");
                }
            }

            stage.Restart();
            // The whole array is replaced; none of the historical entries survive.
            gameManager.characters = stubs.ToArray();
            // Publish receives the array instance now held by GameManager rather than the stubs
            // list.
            HermesCastShells.Publish(catalog, gameManager.characters);
            double publicationMs = stage.Elapsed.TotalMilliseconds;
            stage.Restart();
            // The grid then matches stubs.Count exactly, which may remove cells.
            EnsureGridCells(lobby, stubs.Count);
            double gridMs = stage.Elapsed.TotalMilliseconds;

            stage.Restart();
            // Example: types [X, X, default, Y] give [X, Y]; order of first appearance is kept.
            var typesDistincts = new List<CharacterType>(stubs.Count);
            for (int i = 0; i < stubs.Count; i++)
            {
                CharacterType type = stubs[i].characterType;
                if (type != default(CharacterType) && !typesDistincts.Contains(type))
                    typesDistincts.Add(type);
            }

            // DontDestroyOnLoad keeps this object alive after GameScene unloads, unlike the stub
            // root.
            var unlocker = new GameObject("HermesCastUnlocker");
            UnityEngine.Object.DontDestroyOnLoad(unlocker);
            unlocker.AddComponent<HermesCastUnlocker>().pendingTypes = typesDistincts;
            double unlockerMs = stage.Elapsed.TotalMilliseconds;

            double eagerMs = 0d;
            // Off by default; stubs otherwise stay as created until HermesCastShells resolves
            // them.
            if (EagerRequested())
            {
                stage.Restart();
                int charges = HermesCastShells.ResolveAll();
                eagerMs = stage.Elapsed.TotalMilliseconds;
                Debug.LogWarning("[HermesCast] " + EagerArgument + " actif : " + charges
                    + " coquilles chargées d'un bloc (levier de MESURE, pas un mode de jeu).");
            }
            // Recorded only after every step succeeded, so an exception in EnsureGridCells leaves
            // the scene unrecorded.
            installedSceneHandle = (int)scene.handle;
            Debug.Log("[HermesCast] Cast installé : " + stubs.Count
                + " personnages (legacy via " + LegacyArgument + ").");
            Debug.Log(HermesCastShells.StateLine("install-total", overall.Elapsed.TotalMilliseconds)
                + " catalogueMs=" + Fmt(catalogueMs) + " stubsMs=" + Fmt(stubsMs)
                + " publicationMs=" + Fmt(publicationMs) + " grilleMs=" + Fmt(gridMs)
                + " deverrouillageMs=" + Fmt(unlockerMs) + " eagerMs=" + Fmt(eagerMs));
        }

        /// <summary>
        /// Invariant culture and one decimal, so 12.345 is written as 12.3 regardless of system
        /// locale.
        /// </summary>
        private static string Fmt(double milliseconds)
        {
            return milliseconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each stub is an inactive GameObject under stubRoot, named slug_CastStub or CastStub when
        /// the slug is empty, carrying the entry's metadata and sprites.
        /// </summary>
        private static Character CreateStub(GameObject stubRoot, HermesCastCatalog.Entry entry, int index)
        {
            var go = new GameObject(string.IsNullOrEmpty(entry.slug) ? "CastStub" : entry.slug + "_CastStub");
            go.SetActive(false);
            go.transform.SetParent(stubRoot.transform, false);
            var stub = go.AddComponent<HermesCastStub>();
            stub.slug = entry.slug;
            stub.catalogIndex = index;
            // Métadonnées propres à la créature (protocole legacy B) + sprites portés par
            // l'entrée.
            stub.characterType = entry.characterType;
            stub.colorDefault = entry.colorDefault;
            stub.colorTeamOne = entry.colorTeamOne;
            stub.colorTeamTwo = entry.colorTeamTwo;
            stub.lobbySpriteIdle = entry.lobbySpriteIdle;
            stub.lobbySpriteHappy = entry.lobbySpriteHappy;
            stub.scoresSpriteIdle = entry.scoresSpriteIdle;
            return stub;
        }

        private static bool LegacyRequested()
        {
            return HasArgument(LegacyArgument, "DevHooks.SOLVEDEX_LEGACY");
        }

        private static bool EagerRequested()
        {
            return HasArgument(EagerArgument, "DevHooks.SOLVEDEX_CAST_EAGER");
        }

        /// <summary>
        /// Exact, case-sensitive comparison against each process argument.
        /// </summary>
        private static bool HasArgument(string argument, string editorPrefKey)
        {
            foreach (string candidate in SolvedexArgumentsDuProcessus.Lire())
                if (candidate == argument)
                    return true;
            return false;
        }

        /// <summary>
        /// Resizes both ways. Example: with 8 cells, 10 wanted adds clones named Character Grid
        /// Cell 9 and 10; 5 wanted deactivates cells 5 to 7 and drops them from the array.
        /// </summary>
        private static void EnsureGridCells(UIMenuLobby lobby, int desiredCount)
        {
            var cells = new List<UICharacterGridCell>(lobby.characterGridCells);
            if (cells.Count < desiredCount)
            {
                // Install rejects an empty grid, so a last cell is present here; a null one aborts
                // with an exception.
                var template = cells[cells.Count - 1];
                if (template == null)
                    throw new InvalidOperationException("La dernière cellule de grille ne peut pas servir de modèle cast.");

                while (cells.Count < desiredCount)
                {
                    var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
                    clone.name = "Character Grid Cell " + (cells.Count + 1);
                    clone.SetActive(true);
                    var cell = clone.GetComponent<UICharacterGridCell>();
                    // Instantiate copies the template's state, so selection and player icon data
                    // are reset for the clone to start empty.
                    cell.altCharacter = null;
                    cell.selectionState = UICharacterGridCell.SelectionState.Deselected;
                    cell.lobbyPlayersCurrentlySelecting.Clear();
                    cell.activePlayerIcons.Clear();
                    cell.playerIconPool.Clear();
                    cells.Add(cell);
                }
            }
            else if (cells.Count > desiredCount)
            {
                for (int i = desiredCount; i < cells.Count; i++)
                {
                    // Surplus cells are hidden and dropped from the array but not destroyed.
                    if (cells[i] != null)
                        cells[i].gameObject.SetActive(false);
                }
                cells.RemoveRange(desiredCount, cells.Count - desiredCount);
            }
            lobby.characterGridCells = cells.ToArray();
        }

        /// <summary>
        /// Returns the first object of type T found in the given scene, including inactive ones, or
        /// null.
        /// </summary>
        private static T FindSceneObject<T>(Scene scene) where T : Component
        {
            foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate != null && candidate.gameObject.scene == scene)
                    return candidate;
            }
            return null;
        }
    }
}
