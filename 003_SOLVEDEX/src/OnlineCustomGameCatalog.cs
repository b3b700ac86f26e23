/*
 * Holds a fixed allowlist of four custom-game maps, each with a byte ID equal to its array index,
 * and resolves an ID to the single matching LevelAsset held by a LevelManager. The static
 * constructor checks that index/ID rule and rejects tutorial entries before any member can be
 * used. Resolution goes from TryGetEntry to a build-inclusion check, then to an exact ordinal path
 * search that fails on duplicates, and finally to ValidateAsset against the entry's player,
 * complexity, DLC and deathmatch requirements. Each failure returns a short reason code, which the
 * OrThrow variant turns into an exception. A separate method resolves the tutorial-scene proof
 * level with looser player checks.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// One closed custom-game map authority shared by the online OpenRoom descriptor and exact
/// live host confirmation. Tutorial/final/DLC scenes are intentionally absent. The
/// B6 SwitchDoor proof is resolved separately and only when its scene is in the build.
/// </summary>
public static class OnlineCustomGameCatalog
{
    public const byte EnclosedId = 0;
    public const byte BambooGroveId = 1;
    public const byte ForestId = 2;
    public const byte HengeId = 3;
    public const string B6SwitchDoorProofScenePath = "Assets/Scenes/LevelTutorial.unity";

    /// <summary>
    /// Array position must equal Id because TryGetEntry indexes by ID directly; a fifth map would
    /// have to be appended with ID 4.
    /// </summary>
    private static readonly Entry[] entries = new Entry[]
    {
        new Entry(EnclosedId, "Enclosed", "Enclosed", "Assets/Scenes/LevelEnclosed.unity", 4, LevelAsset.Complexity.Simple),
        new Entry(BambooGroveId, "BambooGrove", "Bamboo Grove", "Assets/Scenes/LevelBambooGrove.unity", 6, LevelAsset.Complexity.Simple),
        new Entry(ForestId, "Forest", "Forest", "Assets/Scenes/LevelForest.unity", 6, LevelAsset.Complexity.Simple),
        new Entry(HengeId, "Henge", "Henge", "Assets/Scenes/LevelHenge.unity", 6, LevelAsset.Complexity.Simple)
    };

    /// <summary>
    /// Runs once before first use; if it throws, every later access to the class fails with a
    /// TypeInitializationException.
    /// </summary>
    static OnlineCustomGameCatalog()
    {
        for (int i = 0; i < entries.Length; i++)
        {
            Entry candidate = entries[i];
            // IsTutorial is constant false on Entry, so the complexity comparison is the check
            // that can catch a tutorial entry.
            if (candidate == null ||
                candidate.Id != i ||
                string.IsNullOrWhiteSpace(candidate.Key) ||
                string.IsNullOrWhiteSpace(candidate.Label) ||
                string.IsNullOrWhiteSpace(candidate.Path) ||
                candidate.IsTutorial ||
                candidate.Complexity == LevelAsset.Complexity.Tutorial)
            {
                throw new InvalidOperationException("The online custom game map catalog is invalid at index " + i + ".");
            }
        }
    }

    public static int Count { get { return entries.Length; } }

    public static Entry GetEntry(int index)
    {
        // Unlike TryGetEntry, an out-of-range index throws instead of returning false.
        if (index < 0 || index >= entries.Length) throw new ArgumentOutOfRangeException("index");
        return entries[index];
    }

    public static bool TryGetEntry(byte id, out Entry entry)
    {
        // A byte cannot be negative, so only the upper bound matters; ID 4 or 255 yields false
        // with a null entry.
        if (id >= entries.Length)
        {
            entry = null;
            return false;
        }
        entry = entries[id];
        // True for every in-range ID while the constructor's index/ID rule holds.
        return entry.Id == id;
    }

    public static bool TryGetIdForPath(string path, out byte id)
    {
        if (!string.IsNullOrEmpty(path))
        {
            for (int i = 0; i < entries.Length; i++)
            {
                // Ordinal comparison is case-sensitive, so "assets/scenes/LevelForest.unity" does
                // not match the Forest entry.
                if (string.Equals(entries[i].Path, path, StringComparison.Ordinal))
                {
                    id = entries[i].Id;
                    return true;
                }
            }
        }
        // byte.MaxValue lies outside the catalog, so a caller that ignores the false return cannot
        // land on a real map.
        id = byte.MaxValue;
        return false;
    }

    /// <summary>
    /// Resolves the B6 SwitchDoor proof level by its exact scene path. The scene must be in the
    /// build, present once in the LevelManager catalog and able to host two players.
    /// </summary>
    public static bool TryResolveB6SwitchDoorProofLevel(
        LevelManager levelManager,
        out Entry proofEntry,
        out LevelAsset levelAsset,
        out string failureReason)
    {
        proofEntry = null;
        levelAsset = null;
        failureReason = null;
        if (levelManager == null || levelManager.levelAssets == null)
        {
            failureReason = "level-manager-catalog-missing";
            return false;
        }
        // The build check runs before the catalog search, so a scene missing from the build
        // reports that reason even if an asset lists its path.
        if (!SOLVEDEX.SolvedexChargeurDeCartes.Chargeable(B6SwitchDoorProofScenePath))
        {
            failureReason = "switch-door-proof-scene-not-in-build";
            return false;
        }
        bool duplicate;
        levelAsset = FindByExactPath(levelManager.levelAssets, B6SwitchDoorProofScenePath, out duplicate);
        if (duplicate || levelAsset == null)
        {
            failureReason = duplicate ? "switch-door-proof-level-duplicate" : "switch-door-proof-level-missing";
            levelAsset = null;
            return false;
        }
        // Any asset whose range includes two players passes: min 0 and max 4 is accepted, while
        // max 1 or min 3 is rejected.
        if (levelAsset.maxPlayers < 2 || levelAsset.minPlayers > 2)
        {
            failureReason = "switch-door-proof-player-contract";
            levelAsset = null;
            return false;
        }
        // Built fresh on each call and never stored in entries, so TryGetEntry and TryGetIdForPath
        // never return it; it reuses the Henge ID and copies player count and complexity from the
        // asset.
        proofEntry = new Entry(HengeId, "B6SwitchDoorProof", "Tutorial B6 SwitchDoor", B6SwitchDoorProofScenePath, levelAsset.maxPlayers, levelAsset.complexity);
        return true;
    }

    /// <summary>
    /// In an installed product, asset lookup is exact and does NOT fall back to another
    /// asset or a path with the same level name.
    /// </summary>
    public static bool TryResolveAndInstallLevelAsset(
        LevelManager levelManager,
        byte id,
        out LevelAsset levelAsset,
        out string failureReason)
    {
        levelAsset = null;
        failureReason = null;
        Entry entry;
        // The ID is checked first, so an unlisted ID reports map-id-not-allowlisted even when
        // levelManager is null.
        if (!TryGetEntry(id, out entry))
        {
            failureReason = "map-id-not-allowlisted";
            return false;
        }
        if (levelManager == null || levelManager.levelAssets == null)
        {
            failureReason = "level-manager-catalog-missing";
            return false;
        }
        if (!SOLVEDEX.SolvedexChargeurDeCartes.Chargeable(entry.Path))
        {
            failureReason = "carte-absente-de-la-release";
            return false;
        }
        bool duplicate;
        LevelAsset classicCandidate = FindByExactPath(levelManager.levelAssets, entry.Path, out duplicate);
        // Two assets on the same path fail outright rather than one being picked.
        if (duplicate)
        {
            failureReason = "level-manager-path-duplicate";
            return false;
        }
        if (classicCandidate != null)
        {
            if (!ValidateAsset(classicCandidate, entry, out failureReason)) return false;
            levelAsset = classicCandidate;
            return true;
        }
        failureReason = "classic-level-asset-missing";
        return false;
    }

    /// <summary>Resolve the unique current/local asset for its exact confirmed ID. Any absence or ambiguity fails before the server can accept that map.</summary>
    public static LevelAsset ResolveAndInstallLevelAssetOrThrow(LevelManager levelManager, byte id)
    {
        LevelAsset result;
        string failureReason;
        if (!TryResolveAndInstallLevelAsset(levelManager, id, out result, out failureReason))
        {
            // Example message: "Online custom game level rejected: map-id-not-allowlisted."
            throw new InvalidOperationException("Online custom game level rejected: " + failureReason + ".");
        }
        return result;
    }

    /// <summary>
    /// Returns null with duplicate false when nothing matches, and stops at the second match with
    /// duplicate true; null items are skipped, while callers must pass a non-null list.
    /// </summary>
    private static LevelAsset FindByExactPath(IList<LevelAsset> candidates, string path, out bool duplicate)
    {
        duplicate = false;
        LevelAsset result = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            LevelAsset candidate = candidates[i];
            if (candidate == null || !string.Equals(candidate.path, path, StringComparison.Ordinal)) continue;
            if (result != null)
            {
                duplicate = true;
                return null;
            }
            result = candidate;
        }
        return result;
    }

    private static bool ValidateAsset(LevelAsset asset, Entry entry, out string failureReason)
    {
        failureReason = null;
        if (asset == null || !string.Equals(asset.path, entry.Path, StringComparison.Ordinal))
        {
            failureReason = "level-asset-path-mismatch";
            return false;
        }
        // Every catalog entry is Simple, so an asset of any other complexity fails here.
        if (entry.IsTutorial || asset.complexity == LevelAsset.Complexity.Tutorial || asset.complexity != entry.Complexity)
        {
            failureReason = "tutorial-or-complexity-rejected";
            return false;
        }
        // minPlayers must be exactly 0 and maxPlayers must equal the catalog value, so an Enclosed
        // asset with maxPlayers 6 fails because the catalog expects 4.
        if (asset.minPlayers != 0 || asset.maxPlayers != entry.MaximumPlayers || asset.isTrickyToNavigate || asset.forceFirstInPlaylist || asset.soloInPlaylist)
        {
            failureReason = "level-asset-player-or-navigation-contract-mismatch";
            return false;
        }
        // The asset must require no DLC and list DeathMatch among its match types; a null list
        // fails as well.
        if (asset.requiredDLC != DownloadableContentID.None ||
            asset.supportedMatchTypes == null ||
            !asset.supportedMatchTypes.Contains(SettingsManager.MatchType.DeathMatch))
        {
            failureReason = "level-asset-deathmatch-contract-mismatch";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Immutable after construction, and the internal constructor limits creation to this assembly.
    /// </summary>
    public sealed class Entry
    {
        internal Entry(byte id, string key, string label, string path, int maximumPlayers, LevelAsset.Complexity complexity)
        {
            Id = id;
            Key = key;
            Label = label;
            Path = path;
            MaximumPlayers = maximumPlayers;
            Complexity = complexity;
        }

        public byte Id { get; private set; }
        public string Key { get; private set; }
        public string Label { get; private set; }
        public string Path { get; private set; }
        public int MaximumPlayers { get; private set; }
        public LevelAsset.Complexity Complexity { get; private set; }
        public bool IsTutorial { get { return false; } }
    }
}
