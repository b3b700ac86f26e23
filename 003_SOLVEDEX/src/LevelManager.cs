/*
 * Runs the level side of a match as a scene-wide singleton: it merges the level catalogue, builds
 * the ordered match playlist, loads and unloads each round's map, and then prepares that map for
 * play. LoadNewLevel picks the entry at matchIndex and loads it through the map loader, and
 * InitNewLevel then resets the boundary, the pathfinding graph and the powerup timing from the
 * loaded Level. During play, Update replans AI paths after graph changes, fires timed powerup
 * spawn attempts and animates the shrinking boundary. Powerup choice is shared state:
 * possiblePowerups, removedPowerups and powerupsCollectedSoFar are rebuilt by
 * BuildPossiblePowerups and then drained and recycled as pickups are collected. Online play goes
 * through an authority policy, so only the authority spawns powerups and starts boundary shrinks,
 * while clients replay them through the ApplyOnline methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.SceneManagement;
using SOLVEDEX.Online;

public class LevelManager : Singleton<LevelManager>
{
	[Header("Scene loading")]
	public string currentScene = string.Empty;

	public Level level;

	/// <summary>
	/// Cleared at the start of LoadNewLevel and set again only after a Level component has been
	/// found, so it stays false after any early exit from a failed or aborted load.
	/// </summary>
	public bool nextLevelLoaded = true;

	public List<LevelAsset> levelAssets;

	public List<LevelAsset> switchIncompatibleLevels;

	/// <summary>
	/// Ordered rounds for the current match. LoadNewLevel reads it modulo its length, so the
	/// playlist wraps around once matchIndex passes its end.
	/// </summary>
	[SerializeField] private List<LevelAsset> matchPlaylist = new List<LevelAsset>();

	/// <summary>
	/// Paths already warned about as unloadable. HashSet.Add returns false on a repeat, so each bad
	/// path is logged once per session rather than on every playlist rebuild.
	/// </summary>
	private readonly HashSet<string> unloadableLevelPathsReported = new HashSet<string>();

	/// <summary>
	/// Handle of the loaded map, kept only when the load reported no failure. It is handed back to
	/// the loader on unload.
	/// </summary>
	private SOLVEDEX.SolvedexChargeurDeCartes.CarteChargee carteChargee;

	/// <summary>
	/// Count of non-tutorial rounds started in this match. It is advanced before each load, so
	/// InitNewLevel sees the index of the round that follows the one being set up.
	/// </summary>
	public int matchIndex;

	/// <summary>
	/// Failure reason from the last load attempt, or null while a load is in flight. It is set to
	/// "chargeur-muet" when the loader never reported a result.
	/// </summary>
	public string DernierEchecDeChargement { get; private set; }

	[Header("Pathfinding")]
	public AstarPath pathfinder;

	/// <summary>
	/// Set by the graph rescan methods. Update consumes it only once no graph update is still
	/// queued, so AIs replan against the finished graph.
	/// </summary>
	private bool recreatePathsNextOpportunity;

	/// <summary>
	/// Entrance nodes that received custom teleportal connections. They are cleared before each
	/// relink so that stale links from an earlier scan do not pile up.
	/// </summary>
	private List<GridNode> teleportalNodeLinks;

	[Header("Hazards")]
	public LayerMask floorLayers;

	public LayerMask extinguishingLayers;

	/// <summary>
	/// Reusable buffer holding the nine probe points of the hazard tests. Both HazardContactPoints
	/// and IsPointOnSolidGround overwrite it, so its contents only mean something during one call.
	/// </summary>
	private Vector2[] hazardCollisionPoints = new Vector2[9];

	[Header("Powerups")]
	public List<PowerupType> possiblePowerups;

	public List<PowerupType> usefulPowerups;

	/// <summary>
	/// Recently collected powers held out of the draw. CyclePossiblePowerups returns the oldest one
	/// to the pool once more than four are waiting.
	/// </summary>
	private Queue<PowerupType> removedPowerups;

	public GameObject powerupPrefab;

	public LayerMask powerupSpawnAvoidLayersClose;

	public LayerMask powerupSpawnAvoidLayersFar;

	/// <summary>
	/// Every power the spawner may ever offer. BuildPossiblePowerups and SelectRandomPower filter
	/// this list through IsPowerEligibleNow; each entry appears once, so the draw among eligible
	/// powers is uniform.
	/// </summary>
	private List<PowerupType> powerupProbabilities = new List<PowerupType>
	{
		PowerupType.ExplosiveDisc,
		PowerupType.MultiDisc,
		PowerupType.TeleportDisc,
		PowerupType.FireDisc,
		PowerupType.SlimeDisc,
		PowerupType.MoveFaster,
		PowerupType.DashThroughWalls,
		PowerupType.Disguise,
		PowerupType.ExtraDisc,
		PowerupType.Shield,
		PowerupType.ControlledDisc,
		PowerupType.ShrinkingBounds,
		PowerupType.Decoy,
		PowerupType.PhaseDisc,
		PowerupType.OverdriveDisc,
		PowerupType.MobileRecall,
		PowerupType.RescueSpecialist,
		PowerupType.WideSlash
	};

	/// <summary>
	/// AttemptToSpawnPowerup does nothing while GameManager already tracks this many spawned
	/// powerups, so at most one stands on the map at a time.
	/// </summary>
	private int maxSpawnedPowerups = 1;

	/// <summary>
	/// Rounds whose matchIndex is at or below this value get a zero or negative collection
	/// threshold, which blocks powerups. BuildMatchPlaylist sets it to 4, or to 1 on a rematch, and
	/// Fast frequency drops it to 1.
	/// </summary>
	private int lastMatchIndexBeforePowerupsSpawn = 3;

	private int powerupsCollectedSoFar;

	private int powerupsSpawnedThisRound;

	/// <summary>
	/// Timestamp from which the spawn delay is measured. float.MaxValue keeps Update from ever
	/// attempting a spawn until StartSpawningPowerups sets a real time.
	/// </summary>
	private float timeOfLastPowerupSpawnAttempt;

	private int powerupSpawnAttemptsThisRound;

	[SerializeField]
	private float powerupSpawnDelay;

	[SerializeField]
	private float powerupsCollectedThreshold;

	public List<Transform> powerupSpawnPoints = new List<Transform>();

	private Vector2 powerupSpawnPoint;

	private IEnumerator powerupSpawner;

	public BoxCollider2D levelBoundary;

	public LevelBoundaryLine levelBoundaryLine;

	public ParticleSystem shrinkingBoundsMarker;

	public bool isLevelBoundaryShrinking;

	public Player levelBoundaryOwner;

	public AnimationCurve shrinkCurve;

	private Vector2 levelBoundaryStartSize;

	private Vector2 levelBoundaryShrunkSize;

	/// <summary>
	/// Four corners in GetBoxCorners order. Index 0 and index 2 are diagonal opposites, so their
	/// midpoint gives the box centre while it shrinks.
	/// </summary>
	private Vector2[] levelBoundaryStartCorners = new Vector2[4];

	private Vector2[] levelBoundaryShrunkCorners = new Vector2[4];

	private float levelBoundaryShrinkTimer;

	/// <summary>
	/// Shrink rate in boundary width per second. StartShrinkingLevelBoundary divides the current
	/// width by it to get the duration, so a 70-wide boundary shrinks over 10 seconds.
	/// </summary>
	private const float levelBoundaryShrinkSpeed = 7f;

	private float levelBoundaryShrinkDuration = 6f;

	/// <summary>
	/// Side of the square the boundary shrinks to. FindRandomPlayerRespawnPoint also uses it as the
	/// exclusion radius around the golden disc.
	/// </summary>
	private const float levelBoundaryShrunkWidth = 10f;

	[Header("Deprecated stuff")]
	public GameObject[] levelChunks;

	public int numEnemies;

	private void Awake()
	{
		// The catalogue is merged here in Awake, so levelAssets already holds the released maps
		// before any other object calls Start and builds a playlist from it.
		InstallerLesCartesDuCatalogue();
	}

	/// <summary>
	/// Loads the online map catalogue and appends its maps to levelAssets. It returns how many were
	/// new. When the catalogue fails to load it returns 0 and leaves levelAssets as it was,
	/// creating an empty list if none existed.
	/// </summary>
	public int InstallerLesCartesDuCatalogue()
	{
		if (levelAssets == null)
		{
			levelAssets = new List<LevelAsset>();
		}
		List<LevelAsset> niveaux;
		string raison;
		if (!OnlineRandomMapCatalog.TryLoadNiveaux(out niveaux, out raison))
		{
			Debug.LogWarning("[SOLVEDEXNet] LEVEL_CATALOGUE_NOT_INSTALLED reason=" + raison +
			                 " levelAssets=" + levelAssets.Count +
			                 " consequence=aucune-carte-de-la-release");
			return 0;
		}
		// Merging by path makes a repeated install harmless: the second call adds 0 maps.
		int ajoutees = FusionnerLesNiveaux(levelAssets, niveaux);
		Debug.Log("[SOLVEDEXNet] LEVEL_CATALOGUE_INSTALLED cartes=" + ajoutees +
		          " levelAssets=" + levelAssets.Count +
		          " voie=" + (SOLVEDEX.SolvedexRegistreDeContenu.ParLeContenu ? "release" : "hors-release"));
		return ajoutees;
	}

	/// <summary>
	/// Ajoute `niveaux` a `levelAssets` en evitant les doublons, et renvoie le nombre ajoute.
	/// </summary>
	public static int FusionnerLesNiveaux(List<LevelAsset> levelAssets, IList<LevelAsset> niveaux)
	{
		int ajoutees = 0;
		for (int i = 0; i < niveaux.Count; i++)
		{
			LevelAsset niveau = niveaux[i];
			if (niveau == null)
			{
				continue;
			}
			bool dejaConnu = false;
			for (int j = 0; j < levelAssets.Count; j++)
			{
				if (levelAssets[j] != null && string.Equals(levelAssets[j].path, niveau.path, StringComparison.Ordinal))
				{
					dejaConnu = true;
					break;
				}
			}
			if (dejaConnu)
			{
				continue;
			}
			levelAssets.Add(niveau);
			ajoutees++;
		}
		return ajoutees;
	}

	private void Start()
	{
		// Starts with no scene, so the first LoadNewLevel skips the unload step.
		currentScene = string.Empty;
		Shader.EnableKeyword("GLOBAL_TINT_ON");
		Shader.SetGlobalColor("_GlobalTint", Color.white);
	}

	private void Update()
	{
		// Replanning waits for IsAnyGraphUpdateQueued to turn false, because AIs replanning
		// earlier would read the graph before the rescan that set the flag has been applied.
		if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && recreatePathsNextOpportunity && !pathfinder.IsAnyGraphUpdateQueued)
		{
			RecreatePaths();
			recreatePathsNextOpportunity = false;
		}
		// The spawner runs only where the authority policy allows it, only during play, only when
		// some powerups are enabled, and only once powerupSpawnDelay has passed since the stored
		// stamp.
		if (SOLVEDEX.Net.Skeleton.OnlinePowerupAuthorityPolicy.ShouldRunSpawner(
			NetMode.PlayableOnline, NetMode.IsServer) &&
			Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing &&
			Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups != PowerupType.None && Singleton<TimeKeeper>.Instance.TimeSince(timeOfLastPowerupSpawnAttempt) > powerupSpawnDelay)
		{
			AttemptToSpawnPowerup();
			// The stamp is replaced by a randomised one after every attempt, whether or not
			// anything spawned, so attempts keep a steady but jittered cadence.
			timeOfLastPowerupSpawnAttempt = GetRandomisedTimeOfLastPowerupSpawnAttempt();
		}
		if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && isLevelBoundaryShrinking)
		{
			// While the timer is below the duration, the eased fraction from shrinkCurve moves the
			// size and the centre together. The centre is the midpoint of the lerped min and max
			// corners, so the box slides toward the target while it narrows.
			if (levelBoundaryShrinkTimer < levelBoundaryShrinkDuration)
			{
				levelBoundaryShrinkTimer += Time.deltaTime;
				float num = shrinkCurve.Evaluate(levelBoundaryShrinkTimer / levelBoundaryShrinkDuration);
				levelBoundary.size = Vector2.Lerp(levelBoundaryStartSize, levelBoundaryShrunkSize, num);
				levelBoundary.transform.position = GetBoxCenterFromCorners(
					Vector2.Lerp(levelBoundaryStartCorners[0], levelBoundaryShrunkCorners[0], num),
					Vector2.Lerp(levelBoundaryStartCorners[2], levelBoundaryShrunkCorners[2], num));
				Debug.DrawLine(levelBoundaryShrunkCorners[0], levelBoundaryShrunkCorners[1], Color.red);
				Debug.DrawLine(levelBoundaryShrunkCorners[1], levelBoundaryShrunkCorners[2], Color.red);
				Debug.DrawLine(levelBoundaryShrunkCorners[2], levelBoundaryShrunkCorners[3], Color.red);
				Debug.DrawLine(levelBoundaryShrunkCorners[3], levelBoundaryShrunkCorners[0], Color.red);
			}
			else
			{
				// Once the duration is reached, the final shrunk size is set and shrinking stops,
				// so this branch runs only once.
				levelBoundary.size = levelBoundaryShrunkSize;
				StopShrinkingLevelBoundary();
			}
			if (levelBoundaryLine != null)
			{
				levelBoundaryLine.SetLineCorners(GetBoxCorners(levelBoundary.transform.position, levelBoundary.transform.eulerAngles, levelBoundary.size));
				levelBoundaryLine.SetGlowSize(levelBoundary.transform.position, levelBoundary.size);
			}
		}
	}

	/// <summary>
	/// Puts the stamp up to half a delay past the current time. Because Update waits a full
	/// powerupSpawnDelay from this stamp, successive attempts are spread further apart than the
	/// bare delay.
	/// </summary>
	private float GetRandomisedTimeOfLastPowerupSpawnAttempt()
	{
		return Singleton<TimeKeeper>.Instance.CurrentTime + powerupSpawnDelay * UnityEngine.Random.Range(0f, 0.5f);
	}

	/// <summary>
	/// Returns null for any index outside levelAssets instead of throwing.
	/// </summary>
	public LevelAsset GetLevelAssetByIndex(int index)
	{
		if (index >= 0 && index < levelAssets.Count)
		{
			return levelAssets[index];
		}
		return null;
	}

	/// <summary>
	/// Finds the entry whose path equals currentScene and returns its index. It returns -1 when no
	/// map is loaded or the loaded path is not in the catalogue.
	/// </summary>
	public int GetCurrentLevelIndex()
	{
		for (int i = 0; i < levelAssets.Count; i++)
		{
			if (currentScene == levelAssets[i].path)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Builds the match's round order from one of three sources, tried in this order: a level
	/// forced by the online roster, every non-tutorial level in debug mode, or the shuffled and
	/// filtered eligible list. Each source also resets matchIndex, the collection count and the
	/// first-powerup round, and then rebuilds the powerup pool.
	/// </summary>
	public void BuildMatchPlaylist(bool rematch = false)
	{
		matchPlaylist.Clear();
		// The forced path is cleared after use, so only the build that finds it plays that map. If
		// the path is not in the catalogue, the method returns with an empty playlist, and
		// LoadNewLevel then quits the match.
		if (NetMode.PlayableOnline && !string.IsNullOrEmpty(NetRoster.ForcedLevelPath)) {
			LevelAsset forcee = null;
			for (int i = 0; i < levelAssets.Count; i++) {
				if (levelAssets[i] != null && levelAssets[i].path == NetRoster.ForcedLevelPath) { forcee = levelAssets[i]; break; }
			}
			if (forcee == null) {
				Debug.LogError("[SOLVEDEXNet] PLAYABLE_LEVEL_REJECTED path=" + NetRoster.ForcedLevelPath);
				return;
			}
			matchPlaylist.Add(forcee);
			matchIndex = 0;
			powerupsCollectedSoFar = 0;
			lastMatchIndexBeforePowerupsSpawn = rematch ? 1 : 4;
			BuildPossiblePowerups();
			Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_FORCED path=" + forcee.path);
			NetRoster.ForcedLevelPath = null;
			return;
		}
		if (Singleton<SettingsManager>.Instance.debugMode)
		{
			// Debug mode plays the catalogue in its stored order without shuffling, with tutorials
			// removed.
			matchPlaylist = new List<LevelAsset>(levelAssets);
			matchPlaylist.RemoveAll((LevelAsset x) => x.complexity == LevelAsset.Complexity.Tutorial);
			matchIndex = 0;
			powerupsCollectedSoFar = 0;
			if (rematch)
			{
				lastMatchIndexBeforePowerupsSpawn = 1;
			}
			else
			{
				lastMatchIndexBeforePowerupsSpawn = 4;
			}
			BuildPossiblePowerups();
		}
		else
		{
			// Repairing the saved custom selection first means that stale or unplayable entries do
			// not empty the eligible list.
			ValidateCustomMapSelection();
			// UseCustomMaps is read before AssembleMatchPlaylist runs, so the fallback policy sees
			// the setting that the first build used.
			bool flag = Singleton<SettingsManager>.Instance.UseCustomMaps;
			AssembleMatchPlaylist(BuildEligibleLevelList(ignoreCustomMapSelection: false), rematch);
			if (SOLVEDEX.Net.Skeleton.CustomMapSelectionPolicy.ShouldRebuildIgnoringCustomSelection(
				matchPlaylist.Count, flag))
			{
				// Sans cela, une selection asymetrique vide la playlist et fait disparaitre tous
				// les powerups du match sans rien expliquer au joueur.
				Debug.LogWarning("BuildMatchPlaylist: la selection de cartes personnalisee ne laisse AUCUNE carte jouable pour " + Singleton<SettingsManager>.Instance.matchType + " — repli sur toutes les cartes eligibles.");
				AssembleMatchPlaylist(BuildEligibleLevelList(ignoreCustomMapSelection: true), rematch);
			}
			matchIndex = 0;
			powerupsCollectedSoFar = 0;
			if (rematch)
			{
				lastMatchIndexBeforePowerupsSpawn = 1;
			}
			else
			{
				lastMatchIndexBeforePowerupsSpawn = 4;
			}
			BuildPossiblePowerups();
			Debug.Log(string.Format("BuildMatchPlaylist for {0} mode: {1} levels", Singleton<SettingsManager>.Instance.matchType, matchPlaylist.Count));
		}
	}

	/// <summary>
	/// Used between online rounds. It replaces the playlist with the single forced level but keeps
	/// matchIndex and the powerup counters. Because LoadNewLevel reads matchIndex modulo a playlist
	/// of length 1, the forced level is the one that loads. It returns false and leaves the
	/// playlist untouched when there is no forced path or the path is unknown.
	/// </summary>
	public bool InstallAuthoritativeLevelForNextRound()
	{
		if (!NetMode.PlayableOnline || string.IsNullOrEmpty(NetRoster.ForcedLevelPath))
		{
			Debug.LogError("[SOLVEDEXNet] PLAYABLE_LEVEL_INSTALL_REJECTED reason=no-forced-path");
			return false;
		}
		LevelAsset forced = null;
		for (int i = 0; i < levelAssets.Count; i++)
		{
			if (levelAssets[i] != null && levelAssets[i].path == NetRoster.ForcedLevelPath)
			{
				forced = levelAssets[i];
				break;
			}
		}
		if (forced == null)
		{
			Debug.LogError("[SOLVEDEXNet] PLAYABLE_LEVEL_REJECTED path=" + NetRoster.ForcedLevelPath);
			return false;
		}
		matchPlaylist.Clear();
		matchPlaylist.Add(forced);
		NetRoster.ForcedLevelPath = null;
		Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_INSTALLED path=" + forced.path +
		          " matchIndex=" + matchIndex + " powerupsCollectedSoFar=" + powerupsCollectedSoFar +
		          " firstPowerupMatchIndex=" + (lastMatchIndexBeforePowerupsSpawn + 1) +
		          " possiblePowerups=" + (possiblePowerups == null ? -1 : possiblePowerups.Count));
		return true;
	}

	/// <summary>
	/// Collects the levels that can be played with the current settings. When custom maps are in
	/// use, the Switch bot filter and the player-count limits are skipped, while loadability, match
	/// type and DLC are always required. If any catalogue entry is marked soloInPlaylist, only
	/// marked entries can pass.
	/// </summary>
	private List<LevelAsset> BuildEligibleLevelList(bool ignoreCustomMapSelection)
	{
		List<LevelAsset> list = new List<LevelAsset>();
		bool flag = !ignoreCustomMapSelection && Singleton<SettingsManager>.Instance.UseCustomMaps;
		bool flag2 = false;
		for (int i = 0; i < levelAssets.Count; i++)
		{
			if (levelAssets[i].soloInPlaylist)
			{
				flag2 = true;
				break;
			}
		}
		for (int j = 0; j < levelAssets.Count; j++)
		{
			LevelAsset levelAsset = levelAssets[j];
			// A level is dropped if it cannot be loaded, is excluded on Switch with bots, is not
			// marked solo when some other entry is, lies outside its player range, does not
			// support the match type, or needs locked DLC. For example, with 3 players a level
			// with minPlayers 4 is dropped unless custom maps are on.
			if (!IsLevelSceneLoadable(levelAsset) || (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch && !flag && switchIncompatibleLevels.Contains(levelAsset) && Singleton<SettingsManager>.Instance.numBots > 0) || (flag2 && !levelAsset.soloInPlaylist) || (!flag && (levelAsset.minPlayers > Singleton<GameManager>.Instance.players.Count || levelAsset.maxPlayers < Singleton<GameManager>.Instance.players.Count)) || !levelAsset.supportedMatchTypes.Contains(Singleton<SettingsManager>.Instance.matchType) || !Singleton<GameManager>.Instance.IsDLCUnlocked(levelAsset.requiredDLC, false))
			{
				continue;
			}
			// Turning ignoreCustomMapSelection on lets the fallback build ignore the user's
			// disabled list, which is the only extra filter this step adds.
			if (!ignoreCustomMapSelection && IsLevelDisabledInMatchSettings(levelAsset))
			{
				continue;
			}
			list.Add(levelAsset);
		}
		return list;
	}

	/// <summary>
	/// Shuffles the eligible list and then consumes it to build the playlist. The list passed in is
	/// emptied as a result.
	/// </summary>
	private void AssembleMatchPlaylist(List<LevelAsset> list, bool rematch)
	{
		matchPlaylist.Clear();
		Chance.Shuffle(list);
		int baseInARow = 0;
		int dlcInARow = 0;
		// num caps how many base or DLC levels are picked in a row, and num2 is how many of the
		// opening picks are taken from Simple levels. That is 3 for a normal start and 0 for a
		// rematch, trailer mode or debug mode.
		int num = 2;
		int num2 = ((!rematch && !Singleton<SettingsManager>.Instance.trailerMode && !Singleton<SettingsManager>.Instance.debugMode) ? 3 : 0);
		int num3 = 0;
		// Walking backwards makes RemoveAt safe. Every tutorial is removed from the list, but at
		// most one is added, and only at the front of a fresh match when includeTutorial is on and
		// the mode is not HideAndSeek. An added tutorial counts as a base level.
		for (int num4 = list.Count - 1; num4 >= 0; num4--)
		{
			LevelAsset levelAsset = list[num4];
			if (levelAsset.complexity == LevelAsset.Complexity.Tutorial)
			{
				if (!rematch && num3 == 0 && Singleton<SettingsManager>.Instance.MatchSettings.includeTutorial && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.HideAndSeek)
				{
					matchPlaylist.Add(levelAsset);
					baseInARow++;
					num3++;
				}
				list.RemoveAt(num4);
			}
		}
		// Each pass moves one level from list to the playlist, so the loop ends once all levels
		// are placed. While num2 is positive and Simple levels remain, the pick is limited to
		// them.
		while (list.Count > 0)
		{
			List<LevelAsset> list2 = list.Where((LevelAsset level) => level.complexity == LevelAsset.Complexity.Simple).ToList();
			if (num2 > 0 && list2.Count > 0)
			{
				FilterLevelsAndAddLevelToPlaylist(list, list2, ref baseInARow, ref dlcInARow, num);
				num2--;
			}
			else
			{
				FilterLevelsAndAddLevelToPlaylist(list, list, ref baseInARow, ref dlcInARow, num);
			}
		}
		// A level marked forceFirstInPlaylist is moved to index 0. When only one level is marked,
		// it plays first.
		for (int num5 = matchPlaylist.Count - 1; num5 >= 0; num5--)
		{
			if (matchPlaylist[num5].forceFirstInPlaylist)
			{
				MoveItemInPlaylist(ref matchPlaylist, num5, 0);
			}
		}
	}

	/// <summary>
	/// Picks the next level while capping streaks. After maximumLevelsInARow base picks it prefers
	/// a DLC level, and after that many DLC picks it prefers a base level, with the counters reset
	/// when such a switch happens. With the cap of 2, the sequence base, base produces a DLC pick
	/// next if candidates contain one.
	/// </summary>
	private void FilterLevelsAndAddLevelToPlaylist(List<LevelAsset> masterListOfLevels, List<LevelAsset> candidateLevels, ref int baseInARow, ref int dlcInARow, int maximumLevelsInARow)
	{
		if (baseInARow >= maximumLevelsInARow)
		{
			List<LevelAsset> list = candidateLevels.Where((LevelAsset level) => level.requiredDLC != DownloadableContentID.None).ToList();
			if (list.Count > 0)
			{
				AddLevelToPlaylist(masterListOfLevels, list);
				baseInARow = 0;
				dlcInARow = 1;
			}
			else
			{
				// With no DLC candidate left, the first candidate is taken and the counters stay
				// unchanged, so the next pick looks for DLC again.
				AddLevelToPlaylist(masterListOfLevels, candidateLevels);
			}
		}
		else if (dlcInARow >= maximumLevelsInARow)
		{
			List<LevelAsset> list2 = candidateLevels.Where((LevelAsset level) => level.requiredDLC == DownloadableContentID.None).ToList();
			if (list2.Count > 0)
			{
				AddLevelToPlaylist(masterListOfLevels, list2);
				baseInARow = 1;
				dlcInARow = 0;
			}
			else
			{
				AddLevelToPlaylist(masterListOfLevels, candidateLevels);
			}
		}
		else
		{
			// In the normal case only the counter matching the picked level's type goes up. The
			// other counter is not reset here.
			if (candidateLevels[0].requiredDLC == DownloadableContentID.None)
			{
				baseInARow++;
			}
			else
			{
				dlcInARow++;
			}
			AddLevelToPlaylist(masterListOfLevels, candidateLevels);
		}
	}

	/// <summary>
	/// Always takes candidateLevels[0]. Because the list was shuffled, this is a random pick.
	/// Removing the level from the master list ensures that no level is placed twice and that the
	/// assembly loop can end.
	/// </summary>
	private void AddLevelToPlaylist(List<LevelAsset> masterListOfLevels, List<LevelAsset> candidateLevels)
	{
		LevelAsset levelAsset = candidateLevels[0];
		matchPlaylist.Add(levelAsset);
		masterListOfLevels.Remove(levelAsset);
	}

	/// <summary>
	/// Tutorials are never reported as disabled, so a custom selection cannot hide them.
	/// </summary>
	public bool IsLevelDisabledInMatchSettings(LevelAsset levelAsset)
	{
		if (levelAsset == null || levelAsset.complexity == LevelAsset.Complexity.Tutorial)
		{
			return false;
		}
		return IsLevelPathDisabledInMatchSettings(levelAsset.path);
	}

	/// <summary>
	/// Reports a path as disabled only while custom maps are on for the current match type and that
	/// type's disabled list holds the exact path.
	/// </summary>
	private bool IsLevelPathDisabledInMatchSettings(string levelPath)
	{
		if (string.IsNullOrEmpty(levelPath) || !Singleton<SettingsManager>.Instance.UseCustomMaps)
		{
			return false;
		}
		List<string> disabledLevelPaths = Singleton<SettingsManager>.Instance.MatchSettings.GetDisabledLevelPaths(Singleton<SettingsManager>.Instance.matchType);
		return disabledLevelPaths != null && disabledLevelPaths.Contains(levelPath);
	}

	/// <summary>
	/// Repairs the selections for both DeathMatch and GoldenDisc. The second mode is checked in its
	/// own if, so it is validated even when the first one already changed. The repair is always
	/// kept in memory, but it is written to disk only when the policy allows saving the active
	/// settings.
	/// </summary>
	public void ValidateCustomMapSelection()
	{
		bool dataChanged = ValidateCustomMapSelectionForMode(SettingsManager.MatchType.DeathMatch);
		if (ValidateCustomMapSelectionForMode(SettingsManager.MatchType.GoldenDisc)) {
			dataChanged = true;
		}
		MatchSettings settings = Singleton<SettingsManager>.Instance.MatchSettings;
		bool inLockRange = Singleton<SettingsManager>.Instance.IsLocallySaveableMatchSettings(settings);
		if (!SOLVEDEX.Net.Skeleton.CustomMapSelectionPolicy.ShouldPersistValidatedSelection(dataChanged, inLockRange)) {
			if (dataChanged && !inLockRange) {
				// Signale : la reparation a bien eu lieu, mais l'instance memoire qui est en jeu
				// n'a pas le droit de l'ecrire.
				Debug.LogWarning("ValidateCustomMapSelection: selection reparee EN MEMOIRE seulement — l'instance active n'est pas celle qui part sur le disque (partie en ligne).");
			}
			return;
		}
		Singleton<SettingsManager>.Instance.PersistValidatedMatchSettings();
	}

	/// <summary>Repare une selection de mode. Retourne true si selection ou indices ont ete modifies.</summary>
	private bool ValidateCustomMapSelectionForMode(SettingsManager.MatchType matchType)
	{
		MatchSettings settings = Singleton<SettingsManager>.Instance.MatchSettings;
		if (settings == null || levelAssets == null)
		{
			return false;
		}
		List<string> selection = settings.GetDisabledLevelPaths(matchType);
		List<int> legacySelection = settings.GetLegacyDisabledLevelIndices(matchType);
		if (selection == null || legacySelection == null)
		{
			return false;
		}
		List<string> catalogue = new List<string>(levelAssets.Count);
		List<string> jouables = new List<string>(levelAssets.Count);
		for (int i = 0; i < levelAssets.Count; i++)
		{
			LevelAsset asset = levelAssets[i];
			// Keeping a placeholder for null entries means that legacy index i still points to
			// levelAssets[i].
			catalogue.Add(asset == null ? string.Empty : asset.path);
			if (asset != null && asset.complexity != LevelAsset.Complexity.Tutorial
				&& asset.supportedMatchTypes != null && asset.supportedMatchTypes.Contains(matchType)
				&& IsLevelSceneLoadable(asset) && IsLevelDlcUnlocked(asset))
			{
				jouables.Add(asset.path);
			}
		}
		bool modified = false;
		if (SOLVEDEX.Net.Skeleton.CustomMapSelectionPolicy.MigrateLegacyIndexSelection(
				legacySelection, catalogue, selection,
				out int converties, out int perdues)) {
			modified = true;
			Debug.LogWarning("ValidateCustomMapSelection: selection " + matchType
				+ " convertie du format par indice vers le format par chemin ("
				+ converties + " cartes converties, " + perdues
				+ " indices hors catalogue abandonnes). Un indice ayant GLISSE reste"
				+ " indetectable : il designe desormais une autre carte.");
		}
		int retirees;
		bool toutesRetirees;
		if (!SOLVEDEX.Net.Skeleton.CustomMapSelectionPolicy.RepairSelection(
				selection, catalogue, jouables, out retirees, out toutesRetirees))
		{
			// When the repair changed nothing, the result reflects only whether the legacy
			// migration ran.
			return modified;
		}
		if (toutesRetirees)
		{
			settings.SetUseCustomMaps(matchType, false);
			Debug.LogWarning("ValidateCustomMapSelection: la selection " + matchType
				+ " ne laissait AUCUNE carte jouable (" + jouables.Count
				+ " cartes possibles) — selection REINITIALISEE.");
			return true;
		}
		Debug.LogWarning("ValidateCustomMapSelection: " + retirees + " carte(s) de la selection " + matchType
			+ " ne sont plus dans le catalogue — entrees retirees.");
		return true;
	}

	/// <summary>
	/// A level counts as loadable when it has a path that the map loader accepts. The first time a
	/// path is rejected, a warning is logged.
	/// </summary>
	private bool IsLevelSceneLoadable(LevelAsset levelAsset) {
		if (levelAsset == null || string.IsNullOrEmpty(levelAsset.path)) {
			return false;
		}
		if (SOLVEDEX.SolvedexChargeurDeCartes.Chargeable(levelAsset.path)) {
			return true;
		}
		if (unloadableLevelPathsReported.Add(levelAsset.path)) {
			Debug.LogWarning("Catalogue de niveaux: la carte '" + levelAsset.name + "' (" + levelAsset.path +
				") n'est ni une scene du build ni une carte de la release montee — exclue du tirage.");
		}
		return false;
	}

	/// <summary>
	/// When no GameManager exists yet, every level is treated as unlocked, so validation can run
	/// before the game manager is up.
	/// </summary>
	private bool IsLevelDlcUnlocked(LevelAsset levelAsset)
	{
		if (!Singleton<GameManager>.InstanceExists)
		{
			return true;
		}
		return Singleton<GameManager>.Instance.IsDLCUnlocked(levelAsset.requiredDLC, false);
	}

	/// <summary>
	/// Drops the failed level from the playlist and uses up one attempt. It returns true only while
	/// levels and attempts remain; otherwise it quits the match. For example, a 3-level playlist
	/// with all levels broken quits after the third failure.
	/// </summary>
	private bool TryDropLevelAndContinue(LevelAsset failedLevel, ref int remainingLoadAttempts)
	{
		matchPlaylist.Remove(failedLevel);
		remainingLoadAttempts--;
		if (matchPlaylist.Count > 0 && remainingLoadAttempts > 0)
		{
			return true;
		}
		Debug.LogWarning("LoadNewLevel: aucune carte chargeable dans la playlist de match — retour au menu.");
		Singleton<UIManager>.Instance.QuitMatch();
		return false;
	}

	/// <summary>
	/// Fisher–Yates shuffle: each position i swaps with a random index from i to the end, because
	/// the integer Random.Range excludes its upper bound.
	/// </summary>
	private void ShufflePlaylist(ref List<LevelAsset> playlist)
	{
		for (int i = 0; i < playlist.Count; i++)
		{
			LevelAsset value = playlist[i];
			int index = UnityEngine.Random.Range(i, playlist.Count);
			playlist[i] = playlist[index];
			playlist[index] = value;
		}
	}

	/// <summary>
	/// Adjusts the target index when moving an item forward, since removing it first shifts the
	/// later entries down by one.
	/// </summary>
	private void MoveItemInPlaylist(ref List<LevelAsset> list, int oldIndex, int newIndex)
	{
		LevelAsset item = list[oldIndex];
		list.RemoveAt(oldIndex);
		if (newIndex > oldIndex)
		{
			newIndex--;
		}
		list.Insert(newIndex, item);
	}

	/// <summary>
	/// Inserting at matchIndex makes the item the next round loaded, since LoadNewLevel reads that
	/// slot. List.Insert requires matchIndex to be no greater than the playlist length.
	/// </summary>
	public void InsertLevelNextInPlaylist(LevelAsset item)
	{
		matchPlaylist.Insert(matchIndex, item);
	}

	public void UnloadCurrentLevel()
	{
		StartCoroutine(UnloadCurrentLevelAsync());
	}

	/// <summary>
	/// Stops the powerup coroutine and cancels pending loads before unloading. The handle is copied
	/// and the field cleared before the first yield, so an unload that overlaps this one finds
	/// nothing left to release.
	/// </summary>
	private IEnumerator UnloadCurrentLevelAsync()
	{
		if (powerupSpawner != null)
		{
			StopCoroutine(powerupSpawner);
		}
		// Un round abandonné en cours de chargement: on ne pose rien à retardement sur une
		// scène que personne ne viendra plus déclarer.
		SOLVEDEX.SolvedexChargeurDeCartes.AbandonnerLesChargementsEnVol();
		if (!string.IsNullOrEmpty(currentScene))
		{
			SOLVEDEX.SolvedexChargeurDeCartes.CarteChargee routCourante = carteChargee;
			carteChargee = null;
			if (routCourante != null)
			{
				yield return StartCoroutine(SOLVEDEX.SolvedexChargeurDeCartes.Decharger(routCourante));
			}
			// currentScene is cleared only after the unload and one extra frame, so checks made
			// during the unload still see a scene as present.
			yield return null;
			currentScene = string.Empty;
		}
	}

	/// <summary>
	/// Niveau possédé par une scène déjà chargée, `null` si elle n'est pas trouvée ou désactivée.
	/// </summary>
	public static Level LevelDeLaScene(Scene scene)
	{
		// Returns the first active Level found under the scene's active root objects. A scene that
		// is invalid or not loaded yields null.
		if (!scene.IsValid() || !scene.isLoaded)
		{
			return null;
		}
		GameObject[] racines = scene.GetRootGameObjects();
		for (int i = 0; i < racines.Length; i++)
		{
			if (racines[i] == null || !racines[i].activeInHierarchy)
			{
				continue;
			}
			Level niveau = racines[i].GetComponentInChildren<Level>();
			if (niveau != null && niveau.gameObject.activeInHierarchy)
			{
				return niveau;
			}
		}
		return null;
	}

	/// <summary>
	/// Coroutine that unloads the previous map, picks the next playlist entry and loads it. A
	/// failed entry is dropped and the next one is tried until one loads or the attempts run out.
	/// In PlayableOnline mode the pre-load check is skipped and the first load result is kept even
	/// without a Level.
	/// </summary>
	public IEnumerator LoadNewLevel()
	{
		nextLevelLoaded = false;

		// Une charge encore en vol pour un round abandonné est close avant l'unload : elle ne doit
		// pas se loger dans le slot libéré.
		SOLVEDEX.SolvedexChargeurDeCartes.AbandonnerLesChargementsEnVol();
		if (!string.IsNullOrEmpty(currentScene))
		{
			yield return StartCoroutine(UnloadCurrentLevelAsync());
		}

		// A match with exactly one winner, or an abort, ends here before any new map is touched.
		if (Singleton<GameManager>.Instance.abortLoading || Singleton<GameManager>.Instance.matchWinners.Count == 1)
		{
			yield break;
		}

		SOLVEDEX.UI2.UI2DetteDeMemoire.PayerAuChargementDUnePartie();

		if (matchPlaylist.Count == 0)
		{
			Debug.LogWarning("LevelManager.Instance.matchPlaylist has nothing in it!");
			Singleton<UIManager>.Instance.QuitMatch();
			yield break;
		}

		// When a bot will seek in HideAndSeek, matchIndex is advanced past entries marked
		// isTrickyToNavigate. The loop is bounded by the playlist length, so if every entry is
		// tricky it stops after one full pass.
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && Singleton<GameManager>.Instance.IsNextSeekerABot())
		{
			for (int i = 0; i < matchPlaylist.Count; i++)
			{
				if (!matchPlaylist[matchIndex % matchPlaylist.Count].isTrickyToNavigate)
				{
					break;
				}
				Debug.Log("A bot is the next seeker: skipping levels that are tricky for the AI to navigate");
				matchIndex++;
			}
		}

		// Chaque entrée de la playlist est essayée au plus une fois: sans ce compteur, une
		// playlist entièrement cassée recharge la même carte en boucle sans jamais rendre la main.
		int remainingLoadAttempts = matchPlaylist.Count;

		while (true)
		{
			LevelAsset nextLevel = matchPlaylist[matchIndex % matchPlaylist.Count];
			currentScene = nextLevel.path;

			// Regular levels advance matchIndex. A tutorial is instead removed from the playlist,
			// so it plays only once while the index stays where it is.
			if (nextLevel.complexity != LevelAsset.Complexity.Tutorial)
			{
				matchIndex++;
			}
			else
			{
				matchPlaylist.RemoveAt(matchIndex);
			}

			if (!NetMode.PlayableOnline && !SOLVEDEX.SolvedexChargeurDeCartes.Chargeable(currentScene))
			{
				Debug.LogError("LoadNewLevel: la carte '" + nextLevel.name + "' (" + currentScene +
					") n'est ni une scene du build ni une carte de la release montee — passage a la carte suivante.");
				currentScene = string.Empty;
				if (TryDropLevelAndContinue(nextLevel, ref remainingLoadAttempts))
				{
					continue;
				}
				yield break;
			}

			SOLVEDEX.SolvedexChargeurDeCartes.CarteChargee routCourante = null;
			DernierEchecDeChargement = null;
			yield return StartCoroutine(SOLVEDEX.SolvedexChargeurDeCartes.Charger(
				currentScene,
				(SOLVEDEX.SolvedexChargeurDeCartes.CarteChargee resultat) => { routCourante = resultat; }));
			// Only a load with no failure is kept as carteChargee. The failure string is still
			// recorded so the log below can report why the load was skipped.
			carteChargee = routCourante != null && routCourante.Echec == null ? routCourante : null;
			DernierEchecDeChargement = routCourante == null ? "chargeur-muet" : routCourante.Echec;
			// An abandoned load means the round itself was cancelled, so the coroutine stops
			// without dropping the level or quitting the match.
			if (routCourante != null && routCourante.Echec == "chargement-abandonne")
			{
				currentScene = string.Empty;
				yield break;
			}

			// One frame is waited before searching the scene for its Level, so that the scene's
			// root objects are in place.
			yield return null;
			level = carteChargee != null ? LevelDeLaScene(carteChargee.Scene) : null;
			if (level != null || NetMode.PlayableOnline)
			{
				break;
			}
			Debug.LogError(carteChargee == null
				? "LoadNewLevel: la carte '" + currentScene + "' n'a pas pu se charger (" + DernierEchecDeChargement + ") — passage a la carte suivante."
				: "LoadNewLevel: la scene '" + currentScene + "' est chargee mais ne contient aucun composant Level — passage a la carte suivante.");
			// A map that loaded without a Level is unloaded before the next entry is tried, so a
			// failed map does not stay loaded beside the next one.
			yield return StartCoroutine(UnloadCurrentLevelAsync());
			if (!TryDropLevelAndContinue(nextLevel, ref remainingLoadAttempts))
			{
				yield break;
			}
		}

		nextLevelLoaded = true;

		// An abort requested while the load was running unloads the map that was just loaded.
		if (Singleton<GameManager>.Instance.abortLoading)
		{
			Debug.Log("Abort current level load");
			yield return StartCoroutine(UnloadCurrentLevelAsync());
		}
	}

	/// <summary>
	/// Sets up a loaded level for a round. It initialises the Level, applies the ambience, derives
	/// the powerup pacing, spawns the starting discs, copies the level box into the boundary and
	/// loads the pathfinding graph. The level field must already be set by LoadNewLevel.
	/// </summary>
	public IEnumerator InitNewLevel(int spawnPointOffset = 0)
	{
		level.Init(spawnPointOffset);

		try {
			OnlineRooftopAmbience.ApplyAfterLevelInit(level);
		} catch (Exception patteOie) {
			Debug.LogWarning("[SOLVEDEXNet] ROOFTOP_AMBIENCE_FAILED type=" + patteOie.GetType().Name +
				" message=" + patteOie.Message +
				" consequence=manche-continue-de-jour");
			OnlineRooftopAmbience.TenterLeJour(level);
		}

		// The delay shrinks as the player and bot count grows, up to a cap of 5: 8 / (n × 0.5).
		// For example, 4 participants give 8/2 = 4 s, and GoldenDisc multiplies this by 4 to give
		// 16 s.
		powerupSpawnDelay = 8f / (Mathf.Clamp(Singleton<SettingsManager>.Instance.numPlayers + Singleton<SettingsManager>.Instance.numBots, 0, 5) * 0.5f);
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
		{
			powerupSpawnDelay *= 4f;
		}
		powerupsSpawnedThisRound = 0;
		powerupSpawnAttemptsThisRound = 0;
		// No attempt is made until StartSpawningPowerups sets a real stamp.
		timeOfLastPowerupSpawnAttempt = float.MaxValue;
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
		{
			powerupsCollectedThreshold = 4f * (float)Mathf.Clamp(Singleton<SettingsManager>.Instance.numPlayers + Singleton<SettingsManager>.Instance.numBots, 0, 5);
			if (Singleton<SettingsManager>.Instance.MatchSettings.powerupSpawnFrequency == PowerupSpawnFrequency.Fast)
			{
				powerupsCollectedThreshold += (float)(matchIndex - lastMatchIndexBeforePowerupsSpawn) * 0.35f * (float)Mathf.Clamp(Singleton<SettingsManager>.Instance.numPlayers + Singleton<SettingsManager>.Instance.numBots, 0, 4);
			}
		}
		else
		{
			// Outside GoldenDisc the threshold grows with how many rounds have passed the
			// first-powerup round: (matchIndex − last) × 0.35 × min(n,4). For example, matchIndex
			// 6, last 4 and 4 participants give 2 × 0.35 × 4 = 2.8. When matchIndex is at or below
			// last, the threshold is 0 or less, so AttemptToSpawnPowerup refuses to spawn.
			powerupsCollectedThreshold = (float)(matchIndex - lastMatchIndexBeforePowerupsSpawn) * 0.35f * (float)Mathf.Clamp(Singleton<SettingsManager>.Instance.numPlayers + Singleton<SettingsManager>.Instance.numBots, 0, 4);
		}
		// The pool size is divided by 10 in integer arithmetic before clamping. A combined count
		// of 18 gives 1, which keeps the threshold unchanged, while any count from 0 to 9 gives 0,
		// which the clamp raises to 0.38.
		powerupsCollectedThreshold *= Mathf.Clamp((possiblePowerups.Count + removedPowerups.Count) / 10, 0.38f, 1f);
		if (Singleton<SettingsManager>.Instance.MatchSettings.powerupSpawnFrequency == PowerupSpawnFrequency.Slow)
		{
			powerupsCollectedThreshold *= 0.8f;
			powerupSpawnDelay *= 1.5f;
		}
		else if (Singleton<SettingsManager>.Instance.MatchSettings.powerupSpawnFrequency == PowerupSpawnFrequency.Fast)
		{
			powerupsCollectedThreshold *= 1.33f;
			powerupSpawnDelay *= 0.75f;
			// Fast frequency also pulls the first-powerup round back to 1 for the rounds that
			// follow this one.
			lastMatchIndexBeforePowerupsSpawn = 1;
		}
		Debug.Log("Load new level: " + matchIndex);
		Debug.Log(string.Format("powerupsCollectedThreshold: {0}, powerupSpawnDelay: {1}", powerupsCollectedThreshold, powerupSpawnDelay));
		if (level.discSpawnPoints.Count > 0)
		{
			// Spawns one disc at each of the first disc spawn points, up to the number of players.
			// For example, 6 points and 4 players give 4 discs.
			for (int i = ((level.discSpawnPoints.Count > Singleton<GameManager>.Instance.players.Count) ? Singleton<GameManager>.Instance.players.Count : level.discSpawnPoints.Count), j = 0; j < i; j++)
			{
				Disc spawn = ObjectPoolExtensions.Spawn(Singleton<GameManager>.Instance.discPrefab, level.discSpawnPoints[j].position, Quaternion.identity);
				spawn.throwDirection = Vector2.zero;
				spawn.aimPower = 0f;
				spawn.Init(true, false, false);
				Singleton<GameManager>.Instance.activeDiscs.Add(spawn);
			}
		}
		this.recreatePathsNextOpportunity = false;
		// The boundary takes on the level box's size, position, rotation and offset. The start
		// size is captured here so that a later shrink starts from the real level size.
		levelBoundary.size = level.box.size;
		levelBoundaryStartSize = levelBoundary.size;
		levelBoundaryShrunkSize = new Vector2(levelBoundaryShrunkWidth, levelBoundaryShrunkWidth);
		levelBoundary.transform.position = level.box.transform.position;
		levelBoundary.transform.rotation = level.box.transform.rotation;
		levelBoundary.offset = level.box.offset;
		levelBoundaryOwner = null;
		if (levelBoundaryLine != null)
		{
			levelBoundaryLine.HideGlow();
			// Levels that allow leaving the bounds hide the boundary line, and the other levels
			// draw it at the box corners.
			if (level.allowPlayersOutOfBounds)
			{
				levelBoundaryLine.gameObject.SetActive(false);
			}
			else
			{
				levelBoundaryLine.gameObject.SetActive(true);
				levelBoundaryLine.SetLineCorners(GetBoxCorners(levelBoundary.transform.position, levelBoundary.transform.eulerAngles, levelBoundary.size));
				levelBoundaryLine.SetGlowSize(levelBoundary.transform.position, levelBoundary.size);
			}
		}
		StopShrinkingLevelBoundary();
		LoadPathfindingGraph();
		level.RescanRandomizedMovingObstacles();
		yield break;
	}

	/// <summary>
	/// Loads the level's baked graph if it has one, and then tags the area outside the boundary.
	/// Teleportal links are added after deserialising, because deserialising replaces the graph.
	/// HideAndSeek with bots also rescans the graph.
	/// </summary>
	public void LoadPathfindingGraph()
	{
		if (level.pathfindingGraph == null)
		{
			SetOutOfBoundsTags();
		}
		else
		{
			AstarPath.active.data.DeserializeGraphs(level.pathfindingGraph.bytes);
			SetOutOfBoundsTags();
			if (level != null && level.allTeleportals.Length != 0)
			{
				ConnectTeleportalPaths();
			}
		}
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && Singleton<SettingsManager>.Instance.numBots > 0)
		{
			RescanPathfindingGraph();
		}
	}

	/// <summary>
	/// Rescans only the first graph, and then relinks the teleportals because the scan rebuilds
	/// their nodes.
	/// </summary>
	public void RescanPathfindingGraph()
	{
		if (pathfinder.graphs.Length != 0) {
			pathfinder.Scan(pathfinder.graphs[0]);
			if (level != null && level.allTeleportals.Length != 0)
			{
				ConnectTeleportalPaths();
			}
		}
	}

	public void StartMovingObjects()
	{
		for (int i = 0; i < level.allMovingFloors.Length; i++)
		{
			level.allMovingFloors[i].StartMoving();
		}
	}

	/// <summary>
	/// Non-authority instances get float.MaxValue, so their Update never attempts a spawn. The
	/// authority scales its randomised stamp by 0.66, which moves it earlier in time so the first
	/// attempt comes sooner than the regular cadence.
	/// </summary>
	public void StartSpawningPowerups()
	{
		if (!SOLVEDEX.Net.Skeleton.OnlinePowerupAuthorityPolicy.ShouldRunSpawner(
			NetMode.PlayableOnline, NetMode.IsServer))
		{
			timeOfLastPowerupSpawnAttempt = float.MaxValue;
			return;
		}
		timeOfLastPowerupSpawnAttempt = GetRandomisedTimeOfLastPowerupSpawnAttempt() * 0.66f;
	}

	/// <summary>
	/// Transforms the point into the boundary's local frame and tests it against the half-size with
	/// strict comparisons, so a point lying exactly on an edge counts as out. It also returns true
	/// when no level or boundary exists or when the level allows players out of bounds.
	/// </summary>
	public bool IsInBounds(Vector2 point)
	{
		if (level == null || levelBoundary == null)
		{
			return true;
		}
		if (level.allowPlayersOutOfBounds)
		{
			return true;
		}
		point = (Vector2)levelBoundary.transform.InverseTransformPoint(point) - levelBoundary.offset;
		float num = levelBoundary.size.x * 0.5f;
		float num2 = levelBoundary.size.y * 0.5f;
		if (point.x < num && point.x > 0f - num && point.y < num2 && point.y > 0f - num2)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// True when the point lies within 4 units of any edge or outside the box. For example, a
	/// 40-wide boundary flags local x beyond ±16.
	/// </summary>
	public bool IsCloseToBoundaryEdge(Vector2 point)
	{
		if (levelBoundary == null)
		{
			return false;
		}
		point = (Vector2)levelBoundary.transform.InverseTransformPoint(point) - levelBoundary.offset;
		float cloture = 4f;
		float num = levelBoundary.size.x * 0.5f - cloture;
		float num2 = levelBoundary.size.y * 0.5f - cloture;
		if (point.x > num || point.x < 0f - num || point.y > num2 || point.y < 0f - num2)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Rotates the position about the world origin into the boundary's unrotated frame, clamps it
	/// to the level box's half-size less the padding, and then rotates it back.
	/// </summary>
	public Vector3 ClampPositionInBounds(Vector3 pos, Vector2 padding)
	{
		pos = VectorExt.RotatePointAroundPivot(pos, Vector3.zero, -levelBoundary.transform.eulerAngles);
		pos.x = Mathf.Min(pos.x, level.box.size.x * 0.5f - padding.x);
		pos.x = Mathf.Max(pos.x, (0f - level.box.size.x) * 0.5f + padding.x);
		pos.y = Mathf.Min(pos.y, level.box.size.y * 0.5f - padding.y);
		pos.y = Mathf.Max(pos.y, (0f - level.box.size.y) * 0.5f + padding.y);
		pos = VectorExt.RotatePointAroundPivot(pos, Vector3.zero, levelBoundary.transform.eulerAngles);
		return pos;
	}

	public bool IsPositionOffCliff(Vector2 pos)
	{
		// Only cloud levels count as having cliffs: a point there is off a cliff whenever no
		// collider on the Water layer covers it.
		if (level != null && level.isCloudLevel && !Physics2D.OverlapPoint(pos, 1 << LayerMask.NameToLayer("Water")))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Starts a shrink toward targetPos. The start size and corners are captured before the target
	/// is clamped, and the clamp uses half the shrunk size as padding so that the 10-unit square
	/// fits inside the level box. The duration is set from the current width, which means a second
	/// shrink from an already smaller box finishes sooner.
	/// </summary>
	public void StartShrinkingLevelBoundary(Vector3 targetPos, bool showMarker = false, Player boundaryOwner = null)
	{
		levelBoundaryShrinkTimer = 0f;
		isLevelBoundaryShrinking = true;
		levelBoundaryStartSize = levelBoundary.size;
		levelBoundaryShrinkDuration = levelBoundary.size.x / levelBoundaryShrinkSpeed;
		levelBoundaryStartCorners = GetBoxCorners(levelBoundary.transform.position, levelBoundary.transform.eulerAngles, levelBoundary.size);
		// A level that allowed leaving the bounds is switched to enforced bounds and its line is
		// shown, because the shrink needs a visible limit.
		if (levelBoundaryLine != null && level.allowPlayersOutOfBounds)
		{
			levelBoundaryLine.gameObject.SetActive(true);
			level.allowPlayersOutOfBounds = false;
			levelBoundaryLine.SetLineCorners(GetBoxCorners(levelBoundary.transform.position, levelBoundary.transform.eulerAngles, levelBoundary.size));
			levelBoundaryLine.SetGlowSize(levelBoundary.transform.position, levelBoundary.size);
		}
		levelBoundaryLine.Flash();
		targetPos = ClampPositionInBounds(targetPos, levelBoundaryShrunkSize / 2f);
		levelBoundaryShrunkCorners = GetBoxCorners(targetPos, levelBoundary.transform.eulerAngles, levelBoundaryShrunkSize);
		// The online runtime is notified with the clamped target, so clients replay the same
		// square.
		PlayableOnlineRuntime.NotifyAuthoritativeBoundaryShrink(targetPos);
		if (showMarker)
		{
			shrinkingBoundsMarker.transform.position = targetPos + levelBoundaryLine.zOffset;
			shrinkingBoundsMarker.transform.rotation = levelBoundary.transform.rotation;
			shrinkingBoundsMarker.Play();
		}
		levelBoundaryOwner = boundaryOwner;
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/battle_royale", targetPos);
	}

	/// <summary>
	/// Client-side replay of a shrink started by the server. It throws on non-online or non-client
	/// use, a zero event id, or an elapsed time that is not a finite non-negative number. The timer
	/// is then fast-forwarded by the elapsed time, so a late message catches up. For example, a 10
	/// s shrink with 3 s elapsed evaluates the curve at 0.3.
	/// </summary>
	public void ApplyOnlineBoundaryShrink(Vector2 targetPos, float elapsedSeconds, uint eventId, int receivingSlot)
	{
		if (!NetMode.PlayableOnline || !NetMode.IsClient || eventId == 0u ||
			float.IsNaN(elapsedSeconds) || float.IsInfinity(elapsedSeconds) || elapsedSeconds < 0f)
		{
			throw new InvalidOperationException("online-boundary-shrink-invalid");
		}
		Singleton<GameManager>.Instance.suddenDeathStarted = true;
		StartShrinkingLevelBoundary(targetPos, true, null);
		// Clamping to the duration means a message older than the whole shrink lands on the final
		// square.
		levelBoundaryShrinkTimer = Mathf.Clamp(elapsedSeconds, 0f, levelBoundaryShrinkDuration);
		float num = shrinkCurve.Evaluate(levelBoundaryShrinkTimer / levelBoundaryShrinkDuration);
		levelBoundary.size = Vector2.Lerp(levelBoundaryStartSize, levelBoundaryShrunkSize, num);
		levelBoundary.transform.position = GetBoxCenterFromCorners(
			Vector2.Lerp(levelBoundaryStartCorners[0], levelBoundaryShrunkCorners[0], num),
			Vector2.Lerp(levelBoundaryStartCorners[2], levelBoundaryShrunkCorners[2], num));
		if (levelBoundaryLine != null)
		{
			levelBoundaryLine.SetLineCorners(GetBoxCorners(levelBoundary.transform.position,
				levelBoundary.transform.eulerAngles, levelBoundary.size));
			levelBoundaryLine.SetGlowSize(levelBoundary.transform.position, levelBoundary.size);
		}
		Debug.Log("[SOLVEDEXNet] PLAYABLE_BOUNDARY_SHRINK_APPLIED slot=" + receivingSlot +
			" eventId=" + eventId + " elapsed=" +
			elapsedSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
			" target=" + targetPos.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
			"," + targetPos.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
			" flag=" + (NetMode.PlayableOnline ? "1" : "0") + " exactOnce=1");
	}

	/// <summary>
	/// Stops further shrinking but leaves the current size as it is. The marker stops emitting, so
	/// particles already out fade naturally.
	/// </summary>
	public void StopShrinkingLevelBoundary()
	{
		isLevelBoundaryShrinking = false;
		shrinkingBoundsMarker.Stop(true, ParticleSystemStopBehavior.StopEmitting);
	}

	/// <summary>
	/// The elapsed time is read before stopping, so clients receive the exact point where the
	/// authority stopped.
	/// </summary>
	public void StopShrinkingLevelBoundaryAuthoritative()
	{
		float elapsedSeconds = Mathf.Clamp(levelBoundaryShrinkTimer, 0f, levelBoundaryShrinkDuration);
		StopShrinkingLevelBoundary();
		PlayableOnlineRuntime.NotifyAuthoritativeBoundaryShrinkStop(elapsedSeconds);
	}

	/// <summary>
	/// Client replay of a stop. If the boundary is shrinking, it jumps to the server's elapsed
	/// point and stops there. If it is not shrinking, it only logs, so a repeated or early stop
	/// changes nothing.
	/// </summary>
	public void ApplyOnlineBoundaryShrinkStop(float elapsedSeconds, uint eventId, int receivingSlot)
	{
		if (!NetMode.PlayableOnline || !NetMode.IsClient || eventId == 0u ||
			float.IsNaN(elapsedSeconds) || float.IsInfinity(elapsedSeconds) || elapsedSeconds < 0f)
		{
			throw new InvalidOperationException("online-boundary-shrink-stop-invalid");
		}
		bool wasShrinking = isLevelBoundaryShrinking;
		if (wasShrinking)
		{
			levelBoundaryShrinkTimer = Mathf.Clamp(elapsedSeconds, 0f, levelBoundaryShrinkDuration);
			float num = shrinkCurve.Evaluate(levelBoundaryShrinkTimer / levelBoundaryShrinkDuration);
			levelBoundary.size = Vector2.Lerp(levelBoundaryStartSize, levelBoundaryShrunkSize, num);
			levelBoundary.transform.position = GetBoxCenterFromCorners(
				Vector2.Lerp(levelBoundaryStartCorners[0], levelBoundaryShrunkCorners[0], num),
				Vector2.Lerp(levelBoundaryStartCorners[2], levelBoundaryShrunkCorners[2], num));
			if (levelBoundaryLine != null)
			{
				levelBoundaryLine.SetLineCorners(GetBoxCorners(levelBoundary.transform.position,
					levelBoundary.transform.eulerAngles, levelBoundary.size));
				levelBoundaryLine.SetGlowSize(levelBoundary.transform.position, levelBoundary.size);
			}
			StopShrinkingLevelBoundary();
		}
		Debug.Log("[SOLVEDEXNet] PLAYABLE_BOUNDARY_SHRINK_STOP_APPLIED slot=" + receivingSlot +
			" eventId=" + eventId + " elapsed=" +
			elapsedSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
			" wasShrinking=" + (wasShrinking ? 1 : 0) +
			" flag=" + (NetMode.PlayableOnline ? "1" : "0") + " exactOnce=1");
	}

	/// <summary>
	/// Returns the corners in the order (−x,−y), (−x,+y), (+x,+y), (+x,−y) around worldPos, each
	/// rotated about worldPos by eulerAngles.
	/// </summary>
	private Vector2[] GetBoxCorners(Vector2 worldPos, Vector3 eulerAngles, Vector2 size)
	{
		Vector2[] array = new Vector2[4];
		size *= 0.5f;
		array[0] = worldPos + new Vector2(0f - size.x, 0f - size.y);
		array[1] = worldPos + new Vector2(0f - size.x, size.y);
		array[2] = worldPos + new Vector2(size.x, size.y);
		array[3] = worldPos + new Vector2(size.x, 0f - size.y);
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = VectorExt.RotatePointAroundPivot(array[i], worldPos, eulerAngles);
		}
		return array;
	}

	/// <summary>
	/// Midpoint of two diagonal corners, which is the box centre whatever the rotation.
	/// </summary>
	private Vector2 GetBoxCenterFromCorners(Vector2 minCorner, Vector2 maxCorner)
	{
		return Vector2.Lerp(minCorner, maxCorner, 0.5f);
	}

	/// <summary>
	/// Marks the bounds for a physics rescan on graph 0. It does nothing when no bots, enemies or
	/// decoys could use the graph. Path recreation is deferred to Update, and the teleportal links
	/// are rebuilt because the update can overwrite their nodes.
	/// </summary>
	public void RescanGraphArea(Bounds bounds, bool forceAIsToRecreatePaths = true, bool reconnectTeleportals = true)
	{
		if (Singleton<SettingsManager>.Instance.numBots <= 0 && numEnemies <= 0 && !Singleton<GameManager>.Instance.decoysInMatch)
		{
			return;
		}
		GraphUpdateObject guo = new GraphUpdateObject(bounds);
		guo.updatePhysics = true;
		guo.nnConstraint.graphMask = new GraphMask(1);
		pathfinder.UpdateGraphs(guo);
		if (forceAIsToRecreatePaths)
		{
			recreatePathsNextOpportunity = true;
		}
		if (reconnectTeleportals && level != null && level.allTeleportals.Length != 0)
		{
			ConnectTeleportalPaths();
		}
	}

	/// <summary>
	/// Sets the bounds as walkable in the graphs given by the mask, such as a moving floor's graph,
	/// and then queues path recreation and the teleportal relink. Like the other rescans, it does
	/// nothing without AI users.
	/// </summary>
	public void RescanLocalGraphArea(Bounds bounds, GraphMask graphMask)
	{
		if (Singleton<SettingsManager>.Instance.numBots <= 0 && numEnemies <= 0 && !Singleton<GameManager>.Instance.decoysInMatch)
		{
			return;
		}
		GraphUpdateObject guo = new GraphUpdateObject(bounds);
		guo.setWalkability = true;
		guo.modifyWalkability = true;
		guo.nnConstraint.graphMask = graphMask;
		pathfinder.UpdateGraphs(guo);
		recreatePathsNextOpportunity = true;
		if (level != null && level.allTeleportals.Length != 0)
		{
			ConnectTeleportalPaths();
		}
	}

	public void RecreatePathsNextOpportunity()
	{
		if (Singleton<SettingsManager>.Instance.numBots <= 0 && numEnemies <= 0 && !Singleton<GameManager>.Instance.decoysInMatch)
		{
			return;
		}
		recreatePathsNextOpportunity = true;
	}

	/// <summary>
	/// Used when a bot joins: it rescans the whole boundary area. Without a boundary it only asks
	/// AIs to replan.
	/// </summary>
	public void RescanGraphForNewBotSeat()
	{
		if (pathfinder == null || level == null)
		{
			return;
		}
		if (levelBoundary == null)
		{
			RecreatePathsNextOpportunity();
			return;
		}
		RescanGraphArea(levelBoundary.bounds, forceAIsToRecreatePaths: true, reconnectTeleportals: true);
	}

	/// <summary>
	/// Replans only for AIs that are not already replanning and whose current path crosses nodes
	/// that are no longer walkable. This covers player AIs and active decoys.
	/// </summary>
	private void RecreatePaths()
	{
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			AI component = Singleton<GameManager>.Instance.players[i].GetComponent<AI>();
			if (component != null && !component.recalculatingPath && !component.IsPathOnWalkableNodes())
			{
				component.CreatePath();
			}
		}
		for (int j = 0; j < Singleton<GameManager>.Instance.activeDecoys.Count; j++)
		{
			AI component2 = Singleton<GameManager>.Instance.activeDecoys[j].GetComponent<AI>();
			if (component2 != null && !component2.recalculatingPath && !component2.IsPathOnWalkableNodes())
			{
				component2.CreatePath();
			}
		}
	}

	/// <summary>
	/// Tags with tag 1 a frame around the boundary on graph 0, which marks the out-of-bounds area
	/// for pathfinding. The frame is four quads: left and right strips and top and bottom strips
	/// between them, each half the boundary width thick. For example, a 40×30 boundary gives strips
	/// 20 units thick. Each point is rotated by the level's rotation, offset by the level's origin
	/// and passed through VectorExt.FlipYAndZ.
	/// </summary>
	public void SetOutOfBoundsTags()
	{
		Vector3[][] array = new Vector3[4][];
		Vector3 vector = level.transform.TransformPoint(0f, 0f, 0f);
		vector.z = 0f;
		Vector2 vector2 = new Vector2(levelBoundary.size.x * level.transform.localScale.x * 0.5f, levelBoundary.size.y * level.transform.localScale.y * 0.5f);
		Vector3 vector3 = new Vector2(0f - vector2.x, 0f - vector2.y);
		Vector3 vector4 = new Vector2(0f - vector2.x, vector2.y);
		Vector3 vector5 = new Vector2(vector2.x, vector2.y);
		Vector3 vector6 = new Vector2(vector2.x, 0f - vector2.y);
		array[0] = new Vector3[4]
		{
			vector3 + new Vector3(0f, 0f - vector2.x),
			vector3 + new Vector3(0f - vector2.x, 0f - vector2.x),
			vector4 + new Vector3(0f - vector2.x, vector2.x),
			vector4 + new Vector3(0f, vector2.x)
		};
		array[2] = new Vector3[4]
		{
			vector5 + new Vector3(0f, vector2.x),
			vector5 + new Vector3(vector2.x, vector2.x),
			vector6 + new Vector3(vector2.x, 0f - vector2.x),
			vector6 + new Vector3(0f, 0f - vector2.x)
		};
		// The top and bottom quads reuse the outer corners of the side strips, so the four quads
		// meet without gaps.
		array[1] = new Vector3[4] { vector4, array[0][3], array[2][0], vector5 };
		array[3] = new Vector3[4] { vector6, array[2][3], array[0][0], vector3 };
		for (int i = 0; i < array.Length; i++)
		{
			for (int j = 0; j < array[i].Length; j++)
			{
				array[i][j] = VectorExt.RotatePointAroundPivot(array[i][j], Vector3.zero, level.transform.eulerAngles) + vector;
				array[i][j] = VectorExt.FlipYAndZ(array[i][j]);
			}
			GraphUpdateShape graphUpdateShape = new GraphUpdateShape(array[i], true, base.transform.localToWorldMatrix, 1f);
			GraphUpdateObject guo = new GraphUpdateObject(graphUpdateShape.GetBounds());
			guo.shape = graphUpdateShape;
			guo.modifyTag = true;
			guo.setTag = 1;
			guo.updatePhysics = false;
			guo.nnConstraint.graphMask = new GraphMask(1);
			pathfinder.UpdateGraphs(guo);
		}
	}

	/// <summary>
	/// Tags one rotated rectangle of the given half-extents with tag 1. No graph mask is set here.
	/// </summary>
	public void TagAreaAsOutOfBounds(Vector2 worldPosition, Vector2 extents, Quaternion rotation)
	{
		Vector3[] array = new Vector3[4]
		{
			new Vector2(0f - extents.x, 0f - extents.y),
			new Vector2(0f - extents.x, extents.y),
			new Vector2(extents.x, extents.y),
			new Vector2(extents.x, 0f - extents.y)
		};
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = (Vector2)VectorExt.RotatePointAroundPivot(array[i], Vector3.zero, rotation.eulerAngles) + worldPosition;
			array[i] = VectorExt.FlipYAndZ(array[i]);
		}
		GraphUpdateShape graphUpdateShape = new GraphUpdateShape(array, true, base.transform.localToWorldMatrix, 1f);
		GraphUpdateObject guo = new GraphUpdateObject(graphUpdateShape.GetBounds());
		guo.shape = graphUpdateShape;
		guo.modifyTag = true;
		guo.setTag = 1;
		guo.updatePhysics = false;
		pathfinder.UpdateGraphs(guo);
	}

	/// <summary>
	/// Runs as a pathfinding work item so that node connections change only while the graph is not
	/// in use. Earlier teleportal links are cleared first. Each safe teleportal then gets a one-way
	/// link from its entrance node to its exit node, plus a two-way link between the entrance node
	/// and the nearest walkable node, and the entrance node is set walkable with tag 3. A flood
	/// fill is queued at the end, so reachability includes the new links.
	/// </summary>
	public void ConnectTeleportalPaths()
	{
		if (level == null
			|| level.allTeleportals == null
			|| level.allTeleportals.Length == 0
			|| !level.includeTeleportalsInPathfinding)
		{
			return;
		}
		AstarPath.active.AddWorkItem(delegate(IWorkItemContext ctx)
		{
			if (teleportalNodeLinks == null)
			{
				teleportalNodeLinks = new List<GridNode>(level.allTeleportals.Length);
			}
			else if (teleportalNodeLinks.Count > 0)
			{
				for (int i = 0; i < this.teleportalNodeLinks.Count; i++)
				{
					this.teleportalNodeLinks[i].ClearCustomConnections(true);
				}
				teleportalNodeLinks.Clear();
			}
			if (level != null && level.allTeleportals != null)
			{
				for (int j = 0; j < level.allTeleportals.Length; j++)
				{
					// Teleportals without an exit, or not marked safe for AIs, get no link, so AIs
					// never plan through them.
					if (level == null || level.allTeleportals[j] == null || level.allTeleportals[j].exit == null || !level.allTeleportals[j].isSafeForAIs)
					{
						continue;
					}
					GridNode gridNode = AstarPath.active.GetNearest(level.allTeleportals[j].transform.position).node as GridNode;
					GridNode gridNode2 = AstarPath.active.GetNearest(level.allTeleportals[j].exit.transform.position).node as GridNode;
					gridNode.AddConnection(gridNode2, 0u);
					NNConstraint none = NNConstraint.None;
					none.constrainWalkability = true;
					none.walkable = true;
					none.constrainTags = false;
					none.graphMask = 1;
					// Searching for the nearest walkable node on graph 0 ties the entrance node
					// into the walkable grid even if it was blocked. The ContainsConnection check
					// avoids adding the same link twice.
					GridNode gridNode3 = AstarPath.active.GetNearest((Vector3)gridNode.position, none).node as GridNode;
					if (!gridNode.ContainsConnection(gridNode3))
					{
						gridNode.AddConnection(gridNode3, 0u);
						gridNode3.AddConnection(gridNode, 0u);
					}
					gridNode.Walkable = true;
					gridNode.Tag = 3u;
					AstarPath.active.data.gridGraph.CalculateConnectionsForCellAndNeighbours(gridNode.XCoordinateInGrid, gridNode.ZCoordinateInGrid);
					AstarPath.active.data.gridGraph.CalculateConnectionsForCellAndNeighbours(gridNode3.XCoordinateInGrid, gridNode3.ZCoordinateInGrid);
					Vector3 start = AstarPath.active.GetNearest(level.allTeleportals[j].transform.position).position;
					Vector3 end = AstarPath.active.GetNearest((Vector3)gridNode.position, none).position;
					Debug.DrawLine(start, end, Color.magenta, 1f);
					teleportalNodeLinks.Add(gridNode);
				}
			}
			ctx.QueueFloodFill();
		});
	}

	/// <summary>
	/// Chooses the graph an AI should use: graph 0 or one of the moving-floor graphs. A graph
	/// qualifies when its nearest walkable node to the point lies within √7 ≈ 2.65 units, measured
	/// in the floor's local space, and among qualifying graphs the one whose node is closest to the
	/// target wins. A node 2 units away (squared 4) qualifies, while one 3 units away (squared 9)
	/// does not. It returns an empty mask when no graph qualifies.
	/// </summary>
	public GraphMask GetBestGraphForTarget(Vector3 point, Vector3 targetPosition)
	{
		NNConstraint nNConstraint = NNConstraint.None;
		nNConstraint.constrainWalkability = true;
		nNConstraint.walkable = true;
		nNConstraint.constrainTags = false;
		float num = 7f;
		float num2 = float.MaxValue;
		GraphMask result = 0;
		GraphMask graphMask = 1;
		for (int i = 0; i < level.allMovingFloors.Length; i++)
		{
			graphMask |= level.allMovingFloors[i].graphMask;
		}
		for (int j = 0; j < AstarPath.active.data.graphs.Length; j++)
		{
			// Skips graphs that are neither graph 0 nor a moving-floor graph.
			if ((graphMask & GraphMask.FromGraph(AstarPath.active.data.graphs[j])) != GraphMask.FromGraph(AstarPath.active.data.graphs[j]))
			{
				continue;
			}
			Vector3 vector = point;
			Vector3 vector2 = targetPosition;
			if (j > 0)
			{
				for (int k = 0; k < level.allMovingFloors.Length; k++)
				{
					if (level.allMovingFloors[k].graphMask == GraphMask.FromGraph(AstarPath.active.data.graphs[j]))
					{
						vector = level.allMovingFloors[k].GetInverseTransformPoint(vector);
						vector2 = level.allMovingFloors[k].GetInverseTransformPoint(targetPosition);
						break;
					}
				}
			}
			if (AstarPath.active.data.graphs[j].GetNearestForce(vector, nNConstraint).node == null)
			{
				Debug.Log("This graph does not have any nearest nodes that meet the constraints");
				continue;
			}
			Vector3 vector3 = (Vector3)AstarPath.active.data.graphs[j].GetNearestForce(vector, nNConstraint).node.position;
			if ((vector3 - vector).sqrMagnitude <= num)
			{
				float sqrMagnitude = (vector3 - vector2).sqrMagnitude;
				if (sqrMagnitude < num2)
				{
					num2 = sqrMagnitude;
					result = GraphMask.FromGraph(AstarPath.active.data.graphs[j]);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// One spawn attempt. Only the authority runs it, and only while collections are under the
	/// threshold, no powerup is on the map, two or more opponents stand, fewer than 2 spawns have
	/// happened this round and no more than 6 earlier attempts were made. Every path past these
	/// checks counts as one attempt, whether it succeeded or not.
	/// </summary>
	private void AttemptToSpawnPowerup()
	{
		if (NetMode.PlayableOnline && !NetMode.IsServer) {
			return;
		}
		if (powerupsCollectedSoFar >= powerupsCollectedThreshold || Singleton<GameManager>.Instance.spawnedPowerups.Count >= maxSpawnedPowerups || Singleton<GameManager>.Instance.OpponentsLeftStandingNow() <= 1 || powerupsSpawnedThisRound > 1 || powerupSpawnAttemptsThisRound > 6)
		{
			return;
		}
		// With a small pool of non-consumable powers, spawning stops once every player's history
		// is at least as long as the pool. This check does not apply in ReverseInputs-only mode.
		if (possiblePowerups.Count < 4 && !possiblePowerups.Exists(PowerupReworkRules.IsConsumable) && Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups != PowerupType.ReverseInputs)
		{
			bool flag = true;
			for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
			{
				if (Singleton<GameManager>.Instance.players[i].powerupHistory.Count < possiblePowerups.Count)
				{
					flag = false;
					break;
				}
			}
			if (flag)
			{
				Debug.Log("All possible powerups collected by all players!");
				return;
			}
		}
		if (FindSuitablePowerupSpawnPoint(out powerupSpawnPoint) && Chance.PercentageTrue(100f))
		{
			PowerupType powerupType = SelectRandomPower();
			if (powerupType == PowerupType.None)
			{
				powerupSpawnAttemptsThisRound++;
				return;
			}
			GameObject gameObject = UnityEngine.Object.Instantiate(powerupPrefab, powerupSpawnPoint, Quaternion.identity);
			Powerup component = gameObject.GetComponent<Powerup>();
			// A powerup that cannot take the chosen power is removed along with its camera target,
			// and counts as a failed attempt.
			if (component == null || !component.CommitPower(powerupType))
			{
				if (Singleton<Camera3D>.InstanceExists)
				{
					Singleton<Camera3D>.Instance.RemoveCameraTarget(gameObject.transform, 1.5f);
				}
				UnityEngine.Object.Destroy(gameObject);
				powerupSpawnAttemptsThisRound++;
				return;
			}
			// Clearing the interpolation history stops the new object from blending in from a
			// previous position, and the online runtime is notified before the object is tracked
			// locally.
			component.interpolatedTransform.ForgetPreviousTransforms();
			PlayableOnlineRuntime.NotifyAuthoritativePowerupSpawned(component);
			Singleton<GameManager>.Instance.spawnedPowerups.Add(gameObject);
			powerupsSpawnedThisRound++;
			Debug.Log("Spawned powerup!");
		}
		powerupSpawnAttemptsThisRound++;
	}

	/// <summary>
	/// Samples up to 20 points on the side of the map opposite the player with the most powerups.
	/// Each axis is a random distance at least 3 units from both the centre and the edge, scaled by
	/// the direction's component, and the point is taken in the boundary's frame. It returns the
	/// first clear point, or false with a zero point.
	/// </summary>
	public bool FindSuitablePowerupSpawnPoint(out Vector2 point)
	{
		int num = 20;
		point = Vector2.zero;
		Vector2 normalized = Singleton<GameManager>.Instance.GetPlayerWithMostPowerups(random: true).transform.position.normalized;
		Vector2 vector = VectorExt.RotatePointAroundPivot(-normalized, Vector2.zero, -level.transform.eulerAngles);
		for (int i = 0; i < num; i++)
		{
			Vector2 vector2 = levelBoundary.transform.TransformPoint(new Vector2(UnityEngine.Random.Range(3f, levelBoundary.size.x * 0.5f - 3f) * vector.x, UnityEngine.Random.Range(3f, levelBoundary.size.y * 0.5f - 3f) * vector.y));
			if (IsSpawnPointClear(vector2))
			{
				point = vector2;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Like the powerup search, but it uses 40 tries and aims opposite the average position of the
	/// living players. If that average sits within 0.01 of the origin, a random direction is used
	/// instead. The result is lifted slightly in z.
	/// </summary>
	public bool FindSuitableDiscSpawnPoint(out Vector3 point)
	{
		int num = 40;
		point = Vector2.zero;
		Vector2 vector = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
		Vector2 vector2 = Vector2.zero;
		int num2 = 0;
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			if (Singleton<GameManager>.Instance.players[i].actorState != Actor.ActorState.Dead)
			{
				num2++;
				vector2 += (Vector2)Singleton<GameManager>.Instance.players[i].transform.position;
			}
		}
		// The average divides by the count of living players, so it needs at least one of them
		// alive.
		vector2 /= (float)num2;
		if (vector2.magnitude > 0.01f)
		{
			vector = VectorExt.RotatePointAroundPivot(-vector2.normalized, Vector2.zero, -level.transform.eulerAngles);
		}
		for (int j = 0; j < num; j++)
		{
			Vector2 vector3 = new Vector2(UnityEngine.Random.Range(1f, levelBoundary.size.x * 0.5f - 3f) * vector.x, UnityEngine.Random.Range(1f, levelBoundary.size.y * 0.5f - 3f) * vector.y);
			vector3 = VectorExt.RotatePointAroundPivot(vector3, Vector3.zero, level.transform.eulerAngles);
			if (IsSpawnPointClear(vector3))
			{
				point = (Vector3)vector3 + new Vector3(0f, 0f, -0.25f);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A point is clear when a radius-3 hazard probe touches nothing, no close-avoid layer lies
	/// within 3 units and no far-avoid layer lies within 8 units.
	/// </summary>
	private bool IsSpawnPointClear(Vector2 possibleSpawnPoint)
	{
		if (HazardContactPoints(possibleSpawnPoint, 3f) > 0)
		{
			return false;
		}
		if (Physics2D.OverlapCircle(possibleSpawnPoint, 3f, powerupSpawnAvoidLayersClose) != null)
		{
			return false;
		}
		if (Physics2D.OverlapCircle(possibleSpawnPoint, 8f, powerupSpawnAvoidLayersFar) != null)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Rebuilds the pool from powerupProbabilities through IsPowerEligibleNow and empties the
	/// useful list and the held-out queue. GoldenDisc then removes six movement and disc powers
	/// from the pool.
	/// </summary>
	public void BuildPossiblePowerups()
	{
		possiblePowerups = new List<PowerupType>();
		usefulPowerups = new List<PowerupType>();
		removedPowerups = new Queue<PowerupType>();
		foreach (PowerupType powerupProbability in powerupProbabilities)
		{
			if (IsPowerEligibleNow(powerupProbability))
			{
				possiblePowerups.Add(powerupProbability);
			}
		}
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
		{
			while (possiblePowerups.Contains(PowerupType.ShrinkingBounds))
			{
				possiblePowerups.Remove(PowerupType.ShrinkingBounds);
			}
			while (possiblePowerups.Contains(PowerupType.TeleportDisc))
			{
				possiblePowerups.Remove(PowerupType.TeleportDisc);
			}
			while (possiblePowerups.Contains(PowerupType.ControlledDisc))
			{
				possiblePowerups.Remove(PowerupType.ControlledDisc);
			}
			while (possiblePowerups.Contains(PowerupType.ExtraDisc))
			{
				possiblePowerups.Remove(PowerupType.ExtraDisc);
			}
			while (possiblePowerups.Contains(PowerupType.DashThroughWalls))
			{
				possiblePowerups.Remove(PowerupType.DashThroughWalls);
			}
			while (possiblePowerups.Contains(PowerupType.MoveFaster))
			{
				possiblePowerups.Remove(PowerupType.MoveFaster);
			}
		}
	}

	/// <summary>
	/// Prunes the pool to powers still eligible, refilling it from the full list if it empties. It
	/// returns ReverseInputs outright when that is the only enabled type. Otherwise it picks
	/// uniformly from the pool, filtered to upgrades when asked and with ShrinkingBounds only when
	/// allowed, with a 5% chance of ReverseInputs once something has been collected outside
	/// convention mode. It returns None when the filter leaves nothing.
	/// </summary>
	public PowerupType SelectRandomPower(Player player = null, Powerup collectedPowerup = null, bool upgradesOnly = false)
	{
		possiblePowerups.RemoveAll((PowerupType power) => !IsPowerEligibleNow(power));
		if (possiblePowerups.Count == 0)
		{
			foreach (PowerupType powerupProbability in powerupProbabilities)
			{
				if (IsPowerEligibleNow(powerupProbability))
				{
					possiblePowerups.Add(powerupProbability);
				}
			}
		}
		if (!upgradesOnly && Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups == PowerupType.ReverseInputs && IsPowerEligibleNow(PowerupType.ReverseInputs))
		{
			return PowerupType.ReverseInputs;
		}
		usefulPowerups.Clear();
		foreach (PowerupType possiblePowerup in possiblePowerups)
		{
			if (!upgradesOnly || PowerupReworkRules.IsUpgradePickup(possiblePowerup))
			{
				if (possiblePowerup != PowerupType.ShrinkingBounds || IsShrinkingBoundsPowerupAllowed(collectedPowerup))
				{
					usefulPowerups.Add(possiblePowerup);
				}
			}
		}
		if (usefulPowerups.Count == 0)
		{
			return PowerupType.None;
		}
		if (!upgradesOnly && powerupsCollectedSoFar > 0 && !Singleton<SettingsManager>.Instance.GameOptions.conventionMode && IsPowerEligibleNow(PowerupType.ReverseInputs) && Chance.PercentageTrue(5f))
		{
			return PowerupType.ReverseInputs;
		}
		return usefulPowerups[UnityEngine.Random.Range(0, usefulPowerups.Count)];
	}

	/// <summary>
	/// Only single powers count toward the collection threshold and rotate the pool.
	/// </summary>
	public void RecordPowerupCollected(PowerupType power)
	{
		if (!PowerupReworkRules.IsSinglePower(power))
		{
			return;
		}
		powerupsCollectedSoFar++;
		CyclePossiblePowerups(power);
	}

	/// <summary>
	/// A power is eligible when it is a single power, enabled in the match settings and, for
	/// RescueSpecialist, allowed by a team match with revives. Online it must also have its bit set
	/// in the policy's drop mask.
	/// </summary>
	public bool IsPowerEligibleNow(PowerupType power)
	{
		if (!PowerupReworkRules.IsSinglePower(power))
		{
			return false;
		}
		SettingsManager settings = Singleton<SettingsManager>.Instance;
		if (!settings.MatchSettings.availablePowerups.HasPowerup(power))
		{
			return false;
		}
		if (power == PowerupType.RescueSpecialist && (!settings.teamMatch || !settings.MatchSettings.teamRevives))
		{
			return false;
		}
		return !NetMode.PlayableOnline || ((int)power & SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy.ResolveOnlineDropMask(
			settings.teamMatch, settings.MatchSettings.teamRevives)) != 0;
	}

	/// <summary>
	/// Allows ShrinkingBounds only when the match type is the enum's zero value, the pickup is not
	/// parented to anything, and neither a shrink nor sudden death is already running.
	/// </summary>
	private bool IsShrinkingBoundsPowerupAllowed(Powerup collectedPowerup)
	{
		if (Singleton<SettingsManager>.Instance.matchType != 0)
		{
			return false;
		}
		if (collectedPowerup != null && collectedPowerup.transform.parent != null)
		{
			return false;
		}
		if (isLevelBoundaryShrinking || Singleton<GameManager>.Instance.suddenDeathStarted)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Outside GoldenDisc and while more than four powers remain, the collected power leaves the
	/// pool and joins the queue. When the queue exceeds four, the oldest entry returns if it is
	/// still eligible. For example, after collecting A, B, C, D and E, power A is back in the pool,
	/// so a power skips at least the next four pickups.
	/// </summary>
	public void CyclePossiblePowerups(PowerupType power)
	{
		if (Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.GoldenDisc && possiblePowerups.Count > 4)
		{
			possiblePowerups.Remove(power);
			removedPowerups.Enqueue(power);
			if (removedPowerups.Count > 4)
			{
				PowerupType powerupType = removedPowerups.Dequeue();
				if (IsPowerEligibleNow(powerupType) && !possiblePowerups.Contains(powerupType))
				{
					possiblePowerups.Add(powerupType);
				}
			}
		}
	}

	/// <summary>
	/// Picks the spawn point whose nearest living player is farthest away, comparing squared
	/// distances. In GoldenDisc, points within 10 units of the golden disc are skipped. With no
	/// living players, every point scores MaxValue and the first one that is not skipped wins. The
	/// z value is set to Actor.zPos.
	/// </summary>
	public Vector3 FindRandomPlayerRespawnPoint()
	{
		List<Vector3> list = new List<Vector3>();
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			if (Singleton<GameManager>.Instance.players[i].actorState != Actor.ActorState.Dead)
			{
				list.Add(Singleton<GameManager>.Instance.players[i].transform.position);
			}
		}
		float num = -1f;
		Vector3 result = level.playerSpawnPoints[UnityEngine.Random.Range(0, level.playerSpawnPoints.Count - 1)].position;
		Transform transform = null;
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
		{
			for (int j = 0; j < Singleton<GameManager>.Instance.activeDiscs.Count; j++)
			{
				if (Singleton<GameManager>.Instance.activeDiscs[j].IsGoldenDisc)
				{
					transform = Singleton<GameManager>.Instance.activeDiscs[j].transform;
					break;
				}
			}
		}
		for (int k = 0; k < level.playerSpawnPoints.Count; k++)
		{
			float num2 = float.MaxValue;
			for (int l = 0; l < list.Count; l++)
			{
				float sqrMagnitude = (level.playerSpawnPoints[k].position - list[l]).sqrMagnitude;
				if (sqrMagnitude < num2)
				{
					num2 = sqrMagnitude;
				}
			}
			if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc && transform != null && (level.playerSpawnPoints[k].position - transform.position).magnitude < levelBoundaryShrunkWidth)
			{
				continue;
			}
			if (num2 > num)
			{
				result = level.playerSpawnPoints[k].position;
				num = num2;
			}
		}
		Debug.DrawLine(result, result + (Vector3)Vector2.one, Color.magenta, 1f);
		return new Vector3(result.x, result.y, Actor.zPos);
	}

	/// <summary>
	/// Returns the spawn point closest to pos, or pos itself when the level has no spawn points,
	/// with z set to Actor.zPos.
	/// </summary>
	public Vector3 FindNearestRespawnPoint(Vector3 pos)
	{
		float num = float.MaxValue;
		Vector3 result = pos;
		for (int i = 0; i < level.playerSpawnPoints.Count; i++)
		{
			if ((level.playerSpawnPoints[i].position - pos).magnitude < num)
			{
				result = level.playerSpawnPoints[i].position;
				num = (level.playerSpawnPoints[i].position - pos).magnitude;
			}
		}
		Debug.DrawLine(result, result + (Vector3)Vector2.one, Color.magenta, 1f);
		return new Vector3(result.x, result.y, Actor.zPos);
	}

	/// <summary>
	/// Picks a random offset within half the boundary size on each axis around the boundary centre,
	/// and then rotates it about the centre by the boundary's rotation.
	/// </summary>
	public Vector2 GetRandomPointInLevelBounds()
	{
		Vector2 vector = -Singleton<LevelManager>.Instance.levelBoundary.size * 0.5f;
		return (Vector2)VectorExt.RotatePointAroundPivot((Vector2)Singleton<LevelManager>.Instance.levelBoundary.transform.position + new Vector2(UnityEngine.Random.Range(0f - vector.x, vector.x), UnityEngine.Random.Range(0f - vector.y, vector.y)), Singleton<LevelManager>.Instance.levelBoundary.transform.position, Singleton<LevelManager>.Instance.levelBoundary.transform.eulerAngles);
	}

	/// <summary>
	/// Probes nine points, the centre and eight around it, with the upward one pushed out to 1.25 ×
	/// radius, and counts those that have no floor below them. When the centre itself is off the
	/// floor, obstacle hits at the outer points are counted as well, so the result can exceed 9.
	/// </summary>
	public int HazardContactPoints(Vector2 position, float radius, bool includeObstacles = true)
	{
		hazardCollisionPoints[0] = position + Vector2.zero;
		hazardCollisionPoints[1] = position + radius * 1.25f * new Vector2(0f, 1f).normalized;
		hazardCollisionPoints[2] = position + radius * new Vector2(1f, 1f).normalized;
		hazardCollisionPoints[3] = position + radius * new Vector2(1f, 0f).normalized;
		hazardCollisionPoints[4] = position + radius * new Vector2(1f, -1f).normalized;
		hazardCollisionPoints[5] = position + radius * new Vector2(0f, -1f).normalized;
		hazardCollisionPoints[6] = position + radius * new Vector2(-1f, -1f).normalized;
		hazardCollisionPoints[7] = position + radius * new Vector2(-1f, 0f).normalized;
		hazardCollisionPoints[8] = position + radius * new Vector2(-1f, 1f).normalized;
		int num = 0;
		bool flag = false;
		for (int i = 0; i < hazardCollisionPoints.Length; i++)
		{
			if (!Physics2D.OverlapPoint(hazardCollisionPoints[i], floorLayers))
			{
				num++;
				if (i == 0)
				{
					flag = true;
				}
			}
			if (i > 0 && includeObstacles && flag && Physics2D.OverlapPoint(hazardCollisionPoints[i], 1 << LayerMask.NameToLayer("Obstacle")))
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// True as soon as any of the nine probes lands on a floor collider not tagged TrapFloor, so
	/// partly solid ground counts.
	/// </summary>
	public bool IsPointOnSolidGround(Vector2 position, float radius)
	{
		hazardCollisionPoints[0] = position + Vector2.zero;
		hazardCollisionPoints[1] = position + radius * 1.25f * new Vector2(0f, 1f).normalized;
		hazardCollisionPoints[2] = position + radius * new Vector2(1f, 1f).normalized;
		hazardCollisionPoints[3] = position + radius * new Vector2(1f, 0f).normalized;
		hazardCollisionPoints[4] = position + radius * new Vector2(1f, -1f).normalized;
		hazardCollisionPoints[5] = position + radius * new Vector2(0f, -1f).normalized;
		hazardCollisionPoints[6] = position + radius * new Vector2(-1f, -1f).normalized;
		hazardCollisionPoints[7] = position + radius * new Vector2(-1f, 0f).normalized;
		hazardCollisionPoints[8] = position + radius * new Vector2(-1f, 1f).normalized;
		for (int i = 0; i < hazardCollisionPoints.Length; i++)
		{
			Collider2D floor = Physics2D.OverlapPoint(hazardCollisionPoints[i], floorLayers);
			if (floor != null && !floor.CompareTag("TrapFloor"))
			{
				return true;
			}
		}
		return false;
	}

	public bool IsPointOnHazard(Vector2 point)
	{
		if (!Physics2D.OverlapPoint(point, floorLayers))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Needs a count of more than 8, which means at least nine off-floor or obstacle hits: the
	/// position is treated as fully over a hazard rather than just touching one.
	/// </summary>
	public bool IsPositionOverHazard(Vector2 position, float radius)
	{
		if (HazardContactPoints(position, radius) > 8)
		{
			return true;
		}
		return false;
	}

	public bool IsPositionTouchingHazard(Vector2 position, float radius, int minContactPoints = 0)
	{
		if (HazardContactPoints(position, radius) > minContactPoints)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Fire needs floor under the point and no extinguishing collider there.
	/// </summary>
	public bool CanFireSpawnAt(Vector2 point)
	{
		if (IsPointOnHazard(point))
		{
			return false;
		}
		if (Physics2D.OverlapPoint(point, extinguishingLayers))
		{
			return false;
		}
		return true;
	}

	public bool CanIceSpawnAt(Vector2 point)
	{
		if (IsPointOnHazard(point))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Does nothing until every human has finished the tutorial. Then each active switch fires
	/// after a random 1 to 3 s delay, and every player, bots included, is marked as done.
	/// </summary>
	public void OnTutorialSwitchFlipped()
	{
		if (!HaveAllHumansCompletedTutorial())
		{
			return;
		}
		for (int i = 0; i < level.allSwitches.Length; i++)
		{
			if (level.allSwitches[i].isActive)
			{
				level.allSwitches[i].ActivateAfterDelay(UnityEngine.Random.Range(1f, 3f));
			}
		}
		for (int j = 0; j < Singleton<GameManager>.Instance.players.Count; j++)
		{
			Singleton<GameManager>.Instance.players[j].hasCompletedTutorial = true;
		}
	}

	/// <summary>
	/// Counts players without a PlayerAI component who finished the tutorial and compares that
	/// count with the number of human players in the settings.
	/// </summary>
	private bool HaveAllHumansCompletedTutorial()
	{
		int num = 0;
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			if (!(Singleton<GameManager>.Instance.players[i].GetComponent<PlayerAI>() != null) && Singleton<GameManager>.Instance.players[i].hasCompletedTutorial)
			{
				num++;
			}
		}
		if (num >= Singleton<SettingsManager>.Instance.numPlayers)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the catalogue levels that need exactly the given DLC, in catalogue order.
	/// </summary>
	public List<LevelAsset> GetLevelAssetsByDLCID(DownloadableContentID dlcID)
	{
		List<LevelAsset> list = new List<LevelAsset>();
		foreach (LevelAsset levelAsset in levelAssets)
		{
			if (levelAsset.requiredDLC == dlcID)
			{
				list.Add(levelAsset);
			}
		}
		return list;
	}
}
