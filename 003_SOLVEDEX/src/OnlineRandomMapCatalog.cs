/*
 * Resolves the host's map catalogue from SolvedexRegistreDeContenu, joins each map with the
 * LevelManager's LevelAsset list, and picks or resolves the map for an online round. TryLoadCartes
 * caches the catalogue and its source in static fields, and every lookup, preparation and
 * selection method starts by calling it. TryPrepare validates scene availability and the
 * one-to-one path join. TryBuildEligible then filters the rotation by player count, DLC, solo
 * flag, DeathMatch support and disabled paths. TryChooseEligible draws from that filtered list
 * while avoiding the previous map, unless a forced level read once from the environment matches a
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SOLVEDEX;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Port d'hôte : source de vérité = SolvedexCatalogueDesCartes (via SOLVEDEX.SolvedexRegistreDeContenu).
/// </summary>
public static class OnlineRandomMapCatalog
{
    /// <summary>
    /// Sentinel for "no previous map" passed to TryChooseEligible; it only avoids repeats if no
    /// candidate Id equals 255.
    /// </summary>
    public const byte NoPreviousMapId = byte.MaxValue;

    /// <summary>
    /// Cache shared by every public method; sourceChargee keeps the catalogue object itself because
    /// TryLoadNiveaux reads its raw entrees rather than the projected cartes.
    /// </summary>
    private static IReadOnlyList<CarteDuCatalogue> cartesChargees;
    private static bool cartesChargeesParLeContenu;
    private static SolvedexCatalogueDesCartes sourceChargee;
    /// <summary>
    /// Settings object consulted by IsDisabledByAuthoritativeSettings for the DeathMatch
    /// disabled-path list; it is created once here and read-only in this class.
    /// </summary>
    private static readonly MatchSettings AuthoritativeCatalogSettings = new MatchSettings();

    public static bool TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out string failureReason)
    {
        failureReason = null;
        bool parLeContenu = SolvedexRegistreDeContenu.ParLeContenu;
        // The cache is reused only while the content mode matches the one it was loaded under;
        // switching SolvedexRegistreDeContenu.ParLeContenu forces a reload from the registry.
        if (cartesChargees != null && cartesChargeesParLeContenu == parLeContenu)
        {
            cartes = cartesChargees;
            return true;
        }

        // The second argument is passed as null; a null result fails the load with a reason and
        // leaves the previous cache fields untouched.
        SolvedexCatalogueDesCartes source = SolvedexRegistreDeContenu.Resoudre<SolvedexCatalogueDesCartes>(SolvedexRegistreDeContenu.AdresseDuCatalogueDesCartes, null);
        if (source == null)
        {
            cartes = null;
            failureReason = "catalogue-des-cartes-absent";
            return false;
        }

        cartes = source.Cartes();
        // All three cache fields are written together so a later call, or TryLoadNiveaux, sees the
        // catalogue, its mode and its source as one consistent set.
        cartesChargees = cartes;
        cartesChargeesParLeContenu = parLeContenu;
        sourceChargee = source;
        Debug.Log("[SOLVEDEXNet] ONLINE_MAP_CATALOGUE_LOADED cartes=" + cartes.Count
            + " rotation=" + OnlineRandomMapPolicy.CountRotation(cartes)
            + " voie=" + (parLeContenu ? "release" : "hors-release"));
        return true;
    }

    public static bool TryLoadNiveaux(out List<LevelAsset> niveaux, out string failureReason)
    {
        niveaux = null;
        // Loading through TryLoadCartes first guarantees sourceChargee was set in the same content
        // mode as the cached cartes.
        if (!TryLoadCartes(out _, out failureReason))
            return false;

        SolvedexCatalogueDesCartes source = sourceChargee;
        if (source == null || source.entrees == null)
        {
            failureReason = "catalogue-des-cartes-absent";
            return false;
        }

        // All-or-nothing: a single missing or non-LevelAsset entry discards the partial list and
        // returns null with a reason naming the entry key, or its index when the entry itself is
        // null.
        niveaux = new List<LevelAsset>(source.entrees.Count);
        for (int i = 0; i < source.entrees.Count; i++)
        {
            SolvedexCatalogueDesCartes.Entree entree = source.entrees[i];
            LevelAsset niveau = entree?.niveau as LevelAsset;
            if (niveau == null)
            {
                failureReason = "niveau-absent-du-catalogue-" + (entree == null ? "rang-" + i : entree.cle);
                niveaux = null;
                return false;
            }

            niveaux.Add(niveau);
        }

        return true;
    }

    /// <summary>
    /// The Find helpers hide load failures and return null both when the catalogue cannot load and
    /// when nothing matches.
    /// </summary>
    public static CarteDuCatalogue FindCarteByKey(string cle)
    {
        return TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out _)
            ? OnlineRandomMapPolicy.FindByKey(cartes, cle)
            : null;
    }

    public static CarteDuCatalogue FindCarteById(int id)
    {
        return TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out _)
            ? OnlineRandomMapPolicy.FindById(cartes, id)
            : null;
    }

    public static CarteDuCatalogue FindCarteByScenePath(string scenePath)
    {
        return TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out _)
            ? OnlineRandomMapPolicy.FindByScenePath(cartes, scenePath)
            : null;
    }

    public static int RotationCount
    {
        // Zero when the catalogue cannot be loaded, so callers cannot tell an empty rotation from
        // a load failure.
        get { return TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out _) ? OnlineRandomMapPolicy.CountRotation(cartes) : 0; }
    }

    const string ForcedLevelEnvironment = "SOLVEDEX_NET_FORCE_LEVEL";
    static bool forcedLevelResolved;
    static string forcedLevelRequest;
    /// <summary>
    /// Resolved once per process: the first read fixes the value, including null, so later changes
    /// to the environment variable, server role or deployment config have no effect.
    /// </summary>
    static string ForcedLevelRequest
    {
        get
        {
            if (forcedLevelResolved)
                return forcedLevelRequest;
            forcedLevelResolved = true;
            forcedLevelRequest = ResolveForcedLevelRequest();
            return forcedLevelRequest;
        }
    }

    static string ResolveForcedLevelRequest()
    {
        string raw;
        try { raw = Environment.GetEnvironmentVariable(ForcedLevelEnvironment); }
        catch (Exception ex)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_IGNORED reason=environment-unreadable type=" + ex.GetType().Name);
            return null;
        }

        // A null from NormalizeRequest means no usable value; a warning is logged only when
        // something was actually set, so an absent variable stays silent.
        string request = OnlineForcedLevelPolicy.NormalizeRequest(raw);
        if (request == null)
        {
            if (!string.IsNullOrEmpty(raw))
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_IGNORED reason=value-unusable received=[" + raw
                    + "] expected=label-or-scene-path example=LevelBigRaft|Assets/Scenes/LevelBigRaft.unity");
            }
            return null;
        }

        // Only the authoritative server honours a forced level.
        if (!NetMode.IsServer)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_IGNORED reason=not-authoritative-server received=" + request);
            return null;
        }

        ProcessBootstrapDecision decision = NetBootstrap.Decision;
        // With no bootstrap decision or config the environment defaults to Official, which keeps
        // the forced level disarmed.
        DeploymentEnvironment environment = decision == null || decision.Config == null
            ? DeploymentEnvironment.Official
            : decision.Config.Environment;
        if (environment != DeploymentEnvironment.Development)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_IGNORED reason=environment-not-development environment="
                + environment + " received=" + request);
            return null;
        }

        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_ARMED request=" + request
            + " environment=" + environment + " scope=every-round-including-rematch source=" + ForcedLevelEnvironment);
        return request;
    }

    public sealed class Entry
    {
        /// <summary>
        /// The catalogue Id is narrowed to a byte so it fits the Entry Id used for map
        /// identification.
        /// </summary>
        internal Entry(CarteDuCatalogue carte, LevelAsset levelAsset) : this((byte)carte.Id, levelAsset) { Carte = carte; }

        internal Entry(byte id, LevelAsset levelAsset)
        {
            Id = id;
            LevelAsset = levelAsset;
            Path = levelAsset.path;
            // Label is the file name without directory or ".unity": for
            // "Assets/Scenes/LevelBigRaft.unity", start is 13 and end is 26, so Substring(14, 12)
            // gives "LevelBigRaft". A path with no '/' gives start -1 and the label starts at
            // index 0.
            int start = Path.LastIndexOf('/');
            int end = Path.EndsWith(".unity", StringComparison.Ordinal) ? Path.Length - ".unity".Length : Path.Length;
            Label = Path.Substring(start + 1, end - start - 1);
        }

        public byte Id { get; }
        public string Label { get; }
        public string Path { get; }
        public LevelAsset LevelAsset { get; }
        public CarteDuCatalogue Carte { get; }
    }

    /// <summary>
    /// Size of the eligible list from the latest TryBuildEligible; it is reset to 0 whenever a
    /// build or catalogue load fails.
    /// </summary>
    public static int LastEligibleCount { get; private set; }

    public static bool TryPrepare(LevelManager levelManager, out int catalogCount, out string failureReason)
    {
        catalogCount = 0;
        return TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out failureReason)
               && TryPrepare(levelManager, cartes, out catalogCount, out failureReason);
    }

    /// <summary>Valide le catalogue, la disponibilité des scènes et la jonction avec les LevelAsset.</summary>
    public static bool TryPrepare(LevelManager levelManager, IReadOnlyList<CarteDuCatalogue> cartes, out int catalogCount, out string failureReason)
    {
        catalogCount = 0;
        failureReason = null;
        // Checks run in order: the level manager, then catalogue validation with scene
        // availability, then the LevelAsset join; the first failure sets failureReason and stops.
        if (levelManager == null || levelManager.levelAssets == null) { failureReason = "level-manager-catalog-missing"; return false; }

        if (!OnlineRandomMapPolicy.TryValidateCatalogue(cartes, SceneDisponible, ref failureReason))
            return false;

        if (!TryJoinLevelAssets(cartes, levelManager.levelAssets, out failureReason))
            return false;

        catalogCount = cartes.Count;
        return true;
    }

    public static bool TryJoinLevelAssets(
        IReadOnlyList<CarteDuCatalogue> cartes,
        IList<LevelAsset> levelAssets,
        out string failureReason)
    {
        failureReason = null;
        if (cartes == null || levelAssets == null) { failureReason = "level-manager-catalog-missing"; return false; }
        // Each catalogue map must match exactly one LevelAsset by ordinal path, and that asset
        // must not be a tutorial; one failure rejects the whole catalogue and names the offending
        // key.
        for (int i = 0; i < cartes.Count; i++)
        {
            CarteDuCatalogue carte = cartes[i];
            bool duplicate;
            LevelAsset asset = FindByExactPath(levelAssets, carte.CheminDeScene, out duplicate);
            if (duplicate || asset == null)
            {
                failureReason = (duplicate ? "level-asset-path-duplicate-" : "level-asset-path-missing-") + carte.Cle;
                return false;
            }
            if (asset.complexity == LevelAsset.Complexity.Tutorial)
            {
                failureReason = "non-tutorial-path-has-tutorial-complexity-" + carte.Cle;
                return false;
            }
        }
        return true;
    }

    static bool SceneDisponible(CarteDuCatalogue carte)
    {
        // Availability is checked through the content registry by the map's key-derived address,
        // not by the scene path.
        return carte != null && SolvedexRegistreDeContenu.SceneDeCarteDisponible(SolvedexRegistreDeContenu.AdresseDeSceneDeCarte(carte.Cle));
    }

    static bool IsSceneInBuild(string scenePath)
    {
        // Unity returns -1 for a path that is not in the build settings, so any index of 0 or more
        // counts as present.
        return SceneUtility.GetBuildIndexByScenePath(scenePath) >= 0;
    }

    public static bool TryChooseEligible(
        LevelManager levelManager,
        GameManager gameManager,
        int playerCount,
        byte previousMapId,
        out Entry selected,
        out string failureReason)
    {
        selected = null;
        if (!TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out failureReason))
        {
            LastEligibleCount = 0;
            return false;
        }

        return TryChooseEligible(levelManager, gameManager, cartes, playerCount, previousMapId, out selected, out failureReason);
    }

    public static bool TryChooseEligible(
        LevelManager levelManager,
        GameManager gameManager,
        IReadOnlyList<CarteDuCatalogue> cartes,
        int playerCount,
        byte previousMapId,
        out Entry selected,
        out string failureReason)
    {
        selected = null;
        // The list is pre-sized to the catalogue count, since at most every catalogue map can be
        // eligible.
        List<Entry> candidates = new(cartes?.Count ?? 0);
        if (!TryBuildEligible(levelManager, gameManager, cartes, playerCount, candidates, out failureReason))
            return false;

        // A forced map label is honoured only when an eligible catalogue entry
        // matches it. Otherwise one refusal is logged and the normal random
        // draw below runs.
        string forcedRequest = ForcedLevelRequest;
        if (forcedRequest != null)
        {
            for (int f = 0; f < candidates.Count; f++)
            {
                if (OnlineForcedLevelPolicy.Matches(forcedRequest, candidates[f].Label, candidates[f].Path))
                {
                    selected = candidates[f];
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_SELECTED mapId=" + selected.Id
                        + " label=" + selected.Label + " path=" + selected.Path
                        + " request=" + forcedRequest
                        + " playerCount=" + playerCount + " eligibleCount=" + candidates.Count);
                    return true;
                }
            }

            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FORCED_LEVEL_REFUSED request=" + forcedRequest
                + " reason=no-eligible-catalog-entry-matches playerCount=" + playerCount
                + " eligibleCount=" + candidates.Count
                + " expectedOneOf=" + DescribeEligibleLabels(candidates)
                + " fallback=normal-random-draw");
        }

        // Locate the previous map among the candidates so the draw can skip it.
        int previousIndex = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].Id == previousMapId) { previousIndex = i; break; }
        }

        // With 4 candidates and the previous map at index 1, effectiveCount is 3 and Range(0, 3)
        // yields 0 to 2. A draw of 1 or 2 is shifted to 2 or 3, so index 1 is never chosen. With
        // one candidate nothing is excluded and the same map may repeat.
        int effectiveCount = candidates.Count - (previousIndex >= 0 && candidates.Count > 1 ? 1 : 0);
        int draw = UnityEngine.Random.Range(0, effectiveCount);
        if (previousIndex >= 0 && candidates.Count > 1 && draw >= previousIndex) draw++;
        selected = candidates[draw];
        return true;
    }

    public static bool TryResolveEligible(LevelManager levelManager, GameManager gameManager, int playerCount,
        byte id, out Entry entry, out string failureReason)
    {
        entry = null;
        if (!TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out failureReason))
        {
            LastEligibleCount = 0;
            return false;
        }

        return TryResolveEligible(levelManager, gameManager, cartes, playerCount, id, out entry, out failureReason);
    }

    public static bool TryResolveEligible(LevelManager levelManager, GameManager gameManager, IReadOnlyList<CarteDuCatalogue> cartes, int playerCount,
        byte id, out Entry entry, out string failureReason)
    {
        entry = null;
        List<Entry> candidates = new(cartes?.Count ?? 0);
        if (!TryBuildEligible(levelManager, gameManager, cartes, playerCount, candidates, out failureReason)) return false;
        // Validates a map id received for a round against the current eligible set, so an id that
        // was eligible earlier fails with map-id-not-eligible once player count or settings
        // exclude it.
        for (int i = 0; i < candidates.Count; i++) if (candidates[i].Id == id) { entry = candidates[i]; return true; }
        failureReason = "map-id-not-eligible";
        return false;
    }

    public static bool TryCreateSwitchDoorProofEntry(LevelAsset levelAsset, out Entry entry, out string failureReason)
    {
        entry = null;
        failureReason = null;
        if (levelAsset == null || string.IsNullOrEmpty(levelAsset.path))
        {
            failureReason = "level-asset-path-missing";
            return false;
        }

        // Only this exact tutorial scene path, compared ordinally, is accepted; it must also be in
        // the build, and it then gets fixed Id 28 without a catalogue carte, so Carte stays null.
        if (!string.Equals(levelAsset.path, "Assets/Scenes/LevelTutorial.unity", StringComparison.Ordinal))
        {
            failureReason = "switch-door-proof-path-mismatch";
            return false;
        }

        if (!IsSceneInBuild(levelAsset.path))
        {
            failureReason = "switch-door-proof-scene-not-in-build";
            return false;
        }

        entry = new Entry(28, levelAsset);
        return true;
    }

    static string DescribeEligibleLabels(List<Entry> candidates)
    {
        // Produces the comma-joined candidate labels for the refusal log, or "none" when the list
        // is empty.
        if (candidates == null || candidates.Count == 0) return "none";
        StringBuilder labels = new StringBuilder();
        for (int i = 0; i < candidates.Count; i++)
        {
            if (labels.Length > 0) labels.Append(',');
            labels.Append(candidates[i].Label);
        }
        return labels.ToString();
    }

    static bool TryBuildEligible(LevelManager levelManager, GameManager gameManager, IReadOnlyList<CarteDuCatalogue> cartes, int playerCount,
        List<Entry> destination, out string failureReason)
    {
        failureReason = null;
        LastEligibleCount = 0;
        // TryPrepare runs on every build, so each selection revalidates the full catalogue; when
        // it succeeds but gameManager or destination is null, the generic reason is used instead.
        if (gameManager == null || destination == null || !TryPrepare(levelManager, cartes, out _, out failureReason))
        {
            if (failureReason == null) failureReason = "game-manager-or-destination-missing";
            return false;
        }

        // Cleared only after validation succeeds, so a failed call leaves the caller's list
        // untouched.
        destination.Clear();
        List<CarteDuCatalogue> rotation = OnlineRandomMapPolicy.RotationSortedById(cartes);
        // First pass: if any rotation map's asset is flagged soloInPlaylist, only such flagged
        // maps stay eligible in the second pass.
        bool soloAbsolu = false;
        foreach (CarteDuCatalogue carte in rotation)
        {
            bool d; LevelAsset a = FindByExactPath(levelManager.levelAssets, carte.CheminDeScene, out d);
            if (a != null && a.soloInPlaylist) { soloAbsolu = true; break; }
        }

        foreach (CarteDuCatalogue carte in rotation)
        {
            bool duplicate;
            // The earlier join guarantees one asset per catalogue path, so asset is not expected
            // to be null here.
            LevelAsset asset = FindByExactPath(levelManager.levelAssets, carte.CheminDeScene, out duplicate);
            bool supportsDeathMatch = asset.supportedMatchTypes != null
                && asset.supportedMatchTypes.Contains(SettingsManager.MatchType.DeathMatch);
            // A map is kept only when it has no unreplicated moving elements, passes the solo
            // restriction, and IsEligible accepts its player range, DeathMatch support, DLC unlock
            // and disabled state for this playerCount. Kept maps follow the Id order from
            // RotationSortedById.
            if (!OnlineRandomMapPolicy.HasUnreplicatedMovingElements(carte.CheminDeScene)
                && (!soloAbsolu || asset.soloInPlaylist)
                && OnlineRandomMapPolicy.IsEligible(asset.minPlayers, asset.maxPlayers, supportsDeathMatch,
                    gameManager.IsDLCUnlocked(asset.requiredDLC, false), IsDisabledByAuthoritativeSettings(levelManager, asset), playerCount))
                destination.Add(new Entry(carte, asset));
        }

        LastEligibleCount = destination.Count;
        // An empty result is a failure whose reason carries the player count, for example
        // no-map-eligible-for-player-count-3.
        if (destination.Count == 0) { failureReason = "no-map-eligible-for-player-count-" + playerCount; return false; }
        return true;
    }

    static bool IsDisabledByAuthoritativeSettings(LevelManager levelManager, LevelAsset asset)
    {
        // Tutorials are never disabled by the DM custom-map selection.
        if (asset == null || asset.complexity == LevelAsset.Complexity.Tutorial)
            return false;

        MatchSettings settings = AuthoritativeCatalogSettings;
        List<string> disabled = settings == null ? null : settings.GetDisabledLevelPaths(SettingsManager.MatchType.DeathMatch);
        // A path counts as disabled only when custom DeathMatch maps are enabled and the disabled
        // list is non-empty and contains the asset's exact path.
        if (settings == null || !settings.useCustomMapsForDeathmatch || disabled == null || disabled.Count == 0) return false;
        return disabled.Contains(asset.path);
    }

    static LevelAsset FindByExactPath(IList<LevelAsset> candidates, string path, out bool duplicate)
    {
        duplicate = false; LevelAsset found = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            LevelAsset asset = candidates[i];
            if (asset == null || !string.Equals(asset.path, path, StringComparison.Ordinal)) continue;
            // A second match stops the scan and returns null with duplicate set, so callers can
            // tell an ambiguous path from a missing one; null assets in the list are skipped.
            if (found != null) { duplicate = true; return null; }
            found = asset;
        }
        return found;
    }
}
