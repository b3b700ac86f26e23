using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using Rewired;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Owns the match: the players, the game state, the scores, the rounds and the unlocks.
/// Seats to spawn come from NetRoster.Pending (online, warm-up) or from the ready lobby players.
/// </summary>
public class GameManager : Singleton<GameManager>
{
	public enum GameState
	{
		MainMenu,
		Menu,
		UI,
		Loading,
		WaitingForPlayers,
		PreFight,
		TransitionIn,
		Playing,
		TransitionOut,
		Paused,
		Frozen,
		GameOver,
		NoMatch
	}

	enum HideAndSeekPhase
	{
		None,
		Hiding,
		Seeking,
		Reveal
	}

	public GameState gameState = GameState.Menu;
	public bool testMode;
	public bool abortLoading;
	public bool canPlatformSaveGifs = true;

	[Header("Match")]
	public List<Player> players = new List<Player>();
	public List<Disc> activeDiscs = new List<Disc>();
	public List<GameObject> activeExplosives = new List<GameObject>();
	public List<Decoy> activeDecoys = new List<Decoy>();
	public List<GameObject> activeFires = new List<GameObject>();
	public List<GameObject> activeSlimes = new List<GameObject>();
	public List<GameObject> spawnedPowerups = new List<GameObject>();
	public Dictionary<int, MatchScore> matchScores = new Dictionary<int, MatchScore>();
	public List<int> matchWinners = new List<int>();
	public int roundNumber;
	public float roundTimer;
	public float matchTimer;
	public bool suddenDeathStarted;
	public bool decoysInMatch;
	public float goldenGoalScore = 10f;
	public Color goldenDiscColor = new Color(1f, 0.8f, 0.2f);

	[Header("Prefabs")]
	public Player playerPrefab;
	public Disc discPrefab;
	public Decoy decoyPrefab;
	public GameObject powerupPrefab;
	public VFXRico VFXRico;
	[System.NonSerialized] public VFXRico newVFXRico;
	public GameObject impactLine;
	public GameObject impactLineMini;
	public Explosion explosionPrefab;
	public Explosion explosionFirePrefab;
	public Explosion explosionFreezePrefab;

	[Header("Characters and hats")]
	public Character[] characters;
	public List<Hat> hats = new List<Hat>();
	public Dictionary<CharacterType, string> characterNames = new Dictionary<CharacterType, string>();
	public Dictionary<int, Color[]> characterColors = new Dictionary<int, Color[]>();
	public List<CharacterType> nextCharactersToUnlock = new List<CharacterType>();
	public List<KeyValuePair<CharacterType, HatType>> nextHatsToUnlock = new List<KeyValuePair<CharacterType, HatType>>();

	[Header("Scene")]
	public GIFRecorder gifRecorder;
	public SeekAttemptBar seekAttemptBar;
	public Canvas UIGameplay;
	public PowerupReworkIconCatalog powerupReworkIcons;
	public UICircleWipe victoryCircleWipe;
	public UICircleWipe roundTransitionWipe;

	HideAndSeekPhase hideAndSeekPhase;
	int seekerIndex = -1;
	float hideAndSeekPhaseTimer;
	bool roundEnding;
	GameState stateBeforePause;
	bool pendingPlayableOnlineEndMatch;
	int pendingPlayableOnlineWinnerRow = -1;
	bool pendingPlayableOnlineRoundClose;
	int goldenRoundWinnerRow = -1;

	/// <summary>
	/// Called once GameScene is loaded: names and colours of the characters, the menu state and
	/// the input maps.
	/// </summary>
	public void Setup()
	{
		characterNames.Clear();
		characterColors.Clear();
		if (characters != null)
		{
			for (int i = 0; i < characters.Length; i++)
			{
				Character character = characters[i];
				if (character == null)
				{
					continue;
				}
				if (!characterNames.ContainsKey(character.characterType))
				{
					characterNames[character.characterType] = "character_" + character.characterType.ToString().ToLowerInvariant();
				}
				characterColors[i] = new Color[] { character.colorDefault, character.colorTeamOne, character.colorTeamTwo };
			}
		}
		gameState = GameState.Menu;
		Singleton<DecalManager>.Instance.Setup();
		ResetRewired();
	}

	private void Update()
	{
		if (gameState == GameState.Playing)
		{
			roundTimer += Time.deltaTime;
			UpdateHideAndSeekPhase();
			if ((!NetMode.PlayableOnline || NetMode.IsServer) && !roundEnding && IsRoundOver())
			{
				StartCoroutine(EndRound());
			}
		}
	}

	#region Rewired

	/// <summary>
	/// Every Rewired player returns to its default maps, and controllers are reassigned.
	/// </summary>
	public void ResetRewired()
	{
		if (!ReInput.isReady)
		{
			return;
		}
		foreach (Rewired.Player rewiredPlayer in ReInput.players.GetPlayers())
		{
			rewiredPlayer.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
			rewiredPlayer.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
		}
	}

	public bool DoesPlayerHaveValidJoystick(Rewired.Player rewiredPlayer)
	{
		return rewiredPlayer != null && rewiredPlayer.controllers.joystickCount > 0;
	}

	#endregion

	#region Match flow

	/// <summary>
	/// Spawns the seats, builds the playlist and loads the first round. The caller starts the
	/// round once this returns with the state in Loading.
	/// </summary>
	public IEnumerator StartMatch(bool rematch)
	{
		abortLoading = false;
		roundNumber = 0;
		matchTimer = 0f;
		matchWinners.Clear();
		matchScores.Clear();
		seekerIndex = -1;
		if (!rematch || players.Count == 0)
		{
			CleanUpPlayers();
			SpawnSeats();
		}
		for (int i = 0; i < players.Count; i++)
		{
			int rowID = GetRowID(players[i]);
			if (!matchScores.ContainsKey(rowID))
			{
				matchScores.Add(rowID, new MatchScore());
			}
		}
		PlayableOnlineMatchBootstrap bootstrap = NetMode.PlayableOnline ? PlayableOnlineMatchBootstrap.Instance : null;
		if (bootstrap != null)
		{
			bootstrap.ApplyRejoinMatchStateBeforeFirstLoad(this);
		}
		else
		{
			Singleton<LevelManager>.Instance.BuildMatchPlaylist(rematch);
		}
		yield return StartCoroutine(LoadNextRound());
		if (bootstrap != null && !abortLoading)
		{
			// Online, the round starts once every peer has loaded: the bootstrap runs StartRound.
			yield return StartCoroutine(bootstrap.CoordinateLoadedStartupRound(this, rematch));
		}
	}

	/// <summary>
	/// Loads the next level of the playlist and leaves the state in Loading on the new round.
	/// </summary>
	public IEnumerator LoadNextRound()
	{
		gameState = GameState.Loading;
		CleanUpRound();
		roundNumber++;
		LevelManager levelManager = Singleton<LevelManager>.Instance;
		yield return StartCoroutine(levelManager.LoadNewLevel());
		if (abortLoading || levelManager.level == null)
		{
			yield break;
		}
		yield return StartCoroutine(levelManager.InitNewLevel(roundNumber - 1));
		PlacePlayers(roundNumber - 1);
		// The camera frames the new level, then follows its moving scenery.
		Singleton<CameraFX>.Instance.ResetCamera();
		Singleton<Camera3D>.Instance.AddAllSceneryToCamera();
	}

	/// <summary>
	/// Players come in, the round titles play, then the round is Playing.
	/// </summary>
	public void StartRound(bool rematch)
	{
		roundEnding = false;
		goldenRoundWinnerRow = -1;
		roundTimer = 0f;
		suddenDeathStarted = false;
		pendingPlayableOnlineRoundClose = false;
		StartCoroutine(StartRoundRoutine());
	}

	IEnumerator StartRoundRoutine()
	{
		gameState = GameState.TransitionIn;
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
		{
			seekerIndex = players.Count > 0 ? (seekerIndex + 1) % players.Count : -1;
			hideAndSeekPhase = HideAndSeekPhase.Hiding;
			hideAndSeekPhaseTimer = HidingDuration();
			for (int i = 0; i < players.Count; i++)
			{
				players[i].seekAttemptsRemaining = GetNumSeekAttempts();
			}
		}
		else
		{
			hideAndSeekPhase = HideAndSeekPhase.None;
		}
		if (Singleton<UIManager>.Instance.gameplayCanvas != null)
		{
			Singleton<UIManager>.Instance.gameplayCanvas.enabled = true;
		}
		UIMenuRoundTitles roundTitles = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.RoundTitles) as UIMenuRoundTitles;
		if (roundTitles != null)
		{
			// Ready then Go: the round plays from Go on; the titles menu closes itself when its
			// sequence ends.
			Singleton<UIManager>.Instance.PushMenu(roundTitles, true);
			roundTitles.ShowRoundTitles();
			while (roundTitles.titlesShowing)
			{
				yield return null;
			}
		}
		Singleton<LevelManager>.Instance.StartMovingObjects();
		Singleton<LevelManager>.Instance.StartSpawningPowerups();
		gameState = GameState.Playing;
		Debug.Log("[GameManager] ROUND_START round=" + roundNumber + " players=" + players.Count);
		if (gifRecorder != null && Singleton<SettingsManager>.Instance.GameOptions.recordReplays)
		{
			gifRecorder.StartRecording();
		}
	}

	/// <summary>
	/// Discs, decoys, explosives, fires and pick-ups of the round are recycled.
	/// </summary>
	public void CleanUpRound()
	{
		for (int i = activeDiscs.Count - 1; i >= 0; i--)
		{
			if (activeDiscs[i] != null)
			{
				activeDiscs[i].gameObject.Recycle();
			}
		}
		activeDiscs.Clear();
		for (int i = activeDecoys.Count - 1; i >= 0; i--)
		{
			if (activeDecoys[i] != null)
			{
				activeDecoys[i].gameObject.Recycle();
			}
		}
		activeDecoys.Clear();
		RecycleAll(activeExplosives);
		RecycleAll(activeFires);
		RecycleAll(activeSlimes);
		RecycleAll(spawnedPowerups);
		Singleton<DecalManager>.Instance.CleanUpDecals();
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i] != null)
			{
				players[i].hasCreatedDecoy = false;
				players[i].killsThisRound = 0;
			}
		}
	}

	static void RecycleAll(List<GameObject> objects)
	{
		for (int i = objects.Count - 1; i >= 0; i--)
		{
			if (objects[i] != null)
			{
				objects[i].Recycle();
			}
		}
		objects.Clear();
	}

	bool IsRoundOver()
	{
		SettingsManager settings = Singleton<SettingsManager>.Instance;
		if (players.Count == 0)
		{
			return false;
		}
		switch (settings.matchType)
		{
			case SettingsManager.MatchType.GoldenDisc:
			case SettingsManager.MatchType.KingOfTheHill:
				return goldenRoundWinnerRow >= 0;
			case SettingsManager.MatchType.HideAndSeek:
				return hideAndSeekPhase == HideAndSeekPhase.Seeking && (HidersLeftStandingNow() == 0 || hideAndSeekPhaseTimer <= 0f);
			default:
				return players.Count > 1 ? OpponentsLeftStandingNow() <= 1 : players[0].actorState == Actor.ActorState.Dead;
		}
	}

	/// <summary>
	/// The survivors score, the winners are decided, then the round end screen takes over.
	/// </summary>
	IEnumerator EndRound()
	{
		roundEnding = true;
		gameState = GameState.TransitionOut;
		SettingsManager settings = Singleton<SettingsManager>.Instance;
		if (settings.matchType == SettingsManager.MatchType.DeathMatch && settings.GetVictoryCondition == VictoryCondition.Survival)
		{
			List<int> credited = new List<int>();
			for (int i = 0; i < players.Count; i++)
			{
				int rowID = GetRowID(players[i]);
				if (players[i].actorState != Actor.ActorState.Dead && !credited.Contains(rowID))
				{
					credited.Add(rowID);
					GetScore(rowID).Points++;
				}
			}
		}
		else if ((settings.matchType == SettingsManager.MatchType.GoldenDisc || settings.matchType == SettingsManager.MatchType.KingOfTheHill) && goldenRoundWinnerRow >= 0)
		{
			GetScore(goldenRoundWinnerRow).Points++;
			if (settings.matchType == SettingsManager.MatchType.GoldenDisc)
			{
				// The golden disc's round ends in slow motion, until the round end sets the time.
				Singleton<TimeKeeper>.Instance.EndGoldenDiscRound();
			}
		}
		else if (settings.matchType == SettingsManager.MatchType.HideAndSeek)
		{
			hideAndSeekPhase = HideAndSeekPhase.Reveal;
			Player seeker = GetSeeker();
			if (seeker != null && HidersLeftStandingNow() == 0)
			{
				GetScore(GetRowID(seeker)).Points++;
			}
			for (int i = 0; i < players.Count; i++)
			{
				if (players[i] != seeker && players[i].actorState != Actor.ActorState.Dead)
				{
					GetScore(GetRowID(players[i])).Points++;
				}
			}
		}
		matchTimer += roundTimer;
		DecideMatchWinners();
		if (NetMode.PlayableOnline)
		{
			// The authority cleans up and hands the round advance to the bootstrap.
			CleanUpRound();
			PlayableOnlineMatchBootstrap.NotifyAuthoritativeRoundCleanupComplete(this);
			yield break;
		}
		EchauffementSignal();
		yield return new WaitForSecondsRealtime(1.5f);
		bool matchComplete = matchWinners.Count == 1;
		if (matchComplete)
		{
			yield return StartCoroutine(EndMatch());
		}
		PauseRecording();
		// Only a mid-match round freezes time, silences the world and plays the wipe.
		if (!matchComplete)
		{
			Singleton<TimeKeeper>.Instance.SetTimeScale(0f);
			gameState = GameState.Menu;
			Singleton<AudioManager>.Instance.StopAllWorldSounds();
			yield return StartCoroutine(PlayRoundTransitionWipeIn());
		}
		gameState = GameState.Menu;
		Singleton<TimeKeeper>.Instance.SetTimeScale(1f);
		Singleton<UIManager>.Instance.DisableGameplayCanvas();
		CleanUpRound();
		yield return null;
		PushRoundEnd();
	}

	public void PauseRecording()
	{
		if (gifRecorder != null)
		{
			gifRecorder.PauseRecording();
		}
	}

	/// <summary>
	/// The wipe that covers the arena between two rounds.
	/// </summary>
	public IEnumerator PlayRoundTransitionWipeIn()
	{
		if (roundTransitionWipe == null)
		{
			yield break;
		}
		yield return StartCoroutine(roundTransitionWipe.TransitionIn(null, 1f));
	}

	void EchauffementSignal()
	{
		if (SOLVEDEX.Echauffement.EchauffementLocal.EnCours && SOLVEDEX.Echauffement.EchauffementLocal.FinirLaMancheUnique(matchWinners.Count, true))
		{
			SOLVEDEX.Echauffement.EchauffementLocal.SignalerFinDeManche(this);
		}
	}

	void PushRoundEnd()
	{
		UIMenuBase roundEnd = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.RoundEnd);
		if (roundEnd != null)
		{
			Singleton<UIManager>.Instance.PushMenu(roundEnd, true);
		}
	}

	/// <summary>
	/// Among the rows that reached the score goal, the most points win; a tie leaves several
	/// winners, for a tie breaker round. Ranks follow the points.
	/// </summary>
	void DecideMatchWinners()
	{
		SettingsManager settings = Singleton<SettingsManager>.Instance;
		matchWinners.Clear();
		int best = int.MinValue;
		foreach (KeyValuePair<int, MatchScore> score in matchScores)
		{
			score.Value.Total = score.Value.Points - score.Value.Suicides - score.Value.TeamKills;
			if (score.Value.Points >= settings.matchScoreGoal && score.Value.Points > best)
			{
				best = score.Value.Points;
			}
		}
		foreach (KeyValuePair<int, MatchScore> score in matchScores)
		{
			if (best != int.MinValue && score.Value.Points == best)
			{
				matchWinners.Add(score.Key);
			}
			int rank = 1;
			foreach (KeyValuePair<int, MatchScore> other in matchScores)
			{
				if (other.Value.Points > score.Value.Points)
				{
					rank++;
				}
			}
			score.Value.Rank = rank;
		}
	}

	/// <summary>
	/// TransitionOut, the winner still alive celebrates inside the victory wipe, then the final
	/// score.
	/// </summary>
	public IEnumerator EndMatch()
	{
		gameState = GameState.TransitionOut;
		Player winner = null;
		for (int i = 0; i < players.Count; i++)
		{
			if (matchWinners.Contains(GetRowID(players[i])) && players[i].actorState == Actor.ActorState.Alive)
			{
				winner = players[i];
				break;
			}
		}
		if (winner != null)
		{
			winner.WinMatch();
		}
		if (Singleton<TimeKeeper>.InstanceExists)
		{
			Singleton<TimeKeeper>.Instance.EndMatch();
		}
		if (winner == null)
		{
			yield return new WaitForSecondsRealtime(2f);
			yield return new WaitForSecondsRealtime(0.5f);
			yield break;
		}
		yield return new WaitForSecondsRealtime(0.5f);
		if (winner.character != null && victoryCircleWipe != null)
		{
			victoryCircleWipe.startColor = winner.character.Color.SetAlpha(0.25f);
			Singleton<AudioManager>.Instance.WinMatch();
			StartCoroutine(victoryCircleWipe.TransitionIn(winner.transform, 1f));
		}
		yield return new WaitForSecondsRealtime(1.5f);
		yield return new WaitForSecondsRealtime(0.5f);
	}

	/// <summary>
	/// Leaves the match for the menus: the level is unloaded and the players are removed.
	/// </summary>
	public void ExitMatch()
	{
		abortLoading = true;
		CleanUpRound();
		CleanUpPlayers();
		matchWinners.Clear();
		matchScores.Clear();
		roundNumber = 0;
		Singleton<SettingsManager>.Instance.tieBreaker = false;
		Singleton<LevelManager>.Instance.UnloadCurrentLevel();
		gameState = GameState.Menu;
	}

	public void Pause()
	{
		if (gameState == GameState.Paused)
		{
			return;
		}
		stateBeforePause = gameState;
		gameState = GameState.Paused;
		Singleton<TimeKeeper>.Instance.PauseTime();
	}

	public void Unpause()
	{
		if (gameState != GameState.Paused)
		{
			return;
		}
		gameState = stateBeforePause;
		Singleton<TimeKeeper>.Instance.UnPauseTime();
	}

	public static bool IsLevelAliveForAiInit()
	{
		if (!InstanceExists || !Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.level == null)
		{
			return false;
		}
		GameState state = Instance.gameState;
		return state == GameState.Playing || state == GameState.TransitionIn;
	}

	#endregion

	#region Players

	public void CleanUpPlayers()
	{
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i] != null)
			{
				Object.Destroy(players[i].gameObject);
			}
		}
		players.Clear();
	}

	/// <summary>
	/// One player per seat: NetRoster.Pending when set, else the ready players of the lobby, each
	/// with the character of the roster and the hat chosen in the lobby.
	/// </summary>
	void SpawnSeats()
	{
		List<NetRoster.Seat> seats = NetRoster.Pending ?? LobbySeats();
		for (int i = 0; i < seats.Count; i++)
		{
			SpawnSeat(seats[i]);
		}
		decoysInMatch = (Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups & PowerupType.Decoy) != 0;
		string spawned = "";
		for (int i = 0; i < players.Count; i++)
		{
			spawned += " " + players[i].playerID + ":" + players[i].playerType + ":character=" + players[i].characterID;
		}
		Debug.Log("[GameManager] MATCH_START seats=" + seats.Count + " spawned=" + players.Count + spawned);
	}

	List<NetRoster.Seat> LobbySeats()
	{
		List<NetRoster.Seat> seats = new List<NetRoster.Seat>();
		UIMenuLobby lobby = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
		if (lobby == null || lobby.uiPlayers == null)
		{
			return seats;
		}
		for (int i = 0; i < lobby.uiPlayers.Length; i++)
		{
			UILobbyPlayer uiPlayer = lobby.uiPlayers[i];
			if (uiPlayer == null || uiPlayer.character == null || uiPlayer.readyState != UILobbyPlayer.ReadyState.Ready)
			{
				continue;
			}
			seats.Add(new NetRoster.Seat
			{
				playerID = uiPlayer.playerID,
				team = uiPlayer.team,
				playerType = uiPlayer.playerType,
				rewiredID = uiPlayer.rewiredPlayer != null ? uiPlayer.rewiredPlayer.id : uiPlayer.playerID,
				character = GetCharacterPrefab(uiPlayer.character.characterType),
				equippedHat = uiPlayer.character.equippedHat,
				overrideEquippedHat = true
			});
		}
		return seats;
	}

	void SpawnSeat(NetRoster.Seat seat)
	{
		if (playerPrefab == null)
		{
			Debug.LogError("GameManager: no player prefab, seat " + seat.playerID + " not spawned");
			return;
		}
		Player player = Object.Instantiate(playerPrefab);
		player.playerID = seat.playerID;
		player.team = seat.team;
		player.characterID = System.Array.IndexOf(characters, seat.character);
		player.playerType = seat.playerType;
		player.SetupCharacter(seat.character);
		if (seat.overrideEquippedHat && player.character != null)
		{
			player.character.equippedHat = seat.equippedHat;
		}
		if (player.playerInput.rewiredController != null)
		{
			player.playerInput.rewiredController.rewiredID = seat.rewiredID;
			// A bot thinks for itself, and online the match bootstrap binds its own controller to
			// the local seat: neither keeps the prefab's.
			if (seat.playerType == PlayerType.Bot || seat.networkDriven)
			{
				Object.Destroy(player.playerInput.rewiredController);
			}
		}
		if (seat.playerType == PlayerType.Bot)
		{
			PlayerAI bot = player.gameObject.AddComponent<PlayerAI>();
			bot.InitPathSettings();
		}
		player.gameObject.SetActive(false);
		players.Add(player);
	}

	/// <summary>
	/// Each player goes to a spawn point of the level, offset by the round so starts rotate.
	/// </summary>
	void PlacePlayers(int spawnPointOffset)
	{
		Level level = Singleton<LevelManager>.Instance.level;
		for (int i = 0; i < players.Count; i++)
		{
			Player player = players[i];
			if (level != null && level.playerSpawnPoints.Count > 0)
			{
				player.transform.position = level.playerSpawnPoints[(i + spawnPointOffset) % level.playerSpawnPoints.Count].position;
			}
			player.gameObject.SetActive(true);
			player.Init(1, true);
			PlayerAI bot = player.GetComponent<PlayerAI>();
			if (bot != null)
			{
				bot.Init();
			}
		}
	}

	public void RespawnPlayer(Player player, float delay)
	{
		StartCoroutine(RespawnPlayerRoutine(player, delay));
	}

	IEnumerator RespawnPlayerRoutine(Player player, float delay)
	{
		yield return new WaitForSeconds(delay);
		if (player == null || (gameState != GameState.Playing && gameState != GameState.TransitionIn))
		{
			yield break;
		}
		player.transform.position = Singleton<LevelManager>.Instance.FindRandomPlayerRespawnPoint();
		player.Init(Mathf.Max(player.pendingDiscs, 1), false, true);
		player.pendingDiscs = 0;
		PlayerAI bot = player.GetComponent<PlayerAI>();
		if (bot != null)
		{
			bot.Init();
		}
	}

	/// <summary>
	/// In team matches the row is the team, else the player.
	/// </summary>
	public int GetRowID(Player player)
	{
		if (Singleton<SettingsManager>.Instance.teamMatch)
		{
			return player.team;
		}
		return player.playerID;
	}

	public bool AreOpponents(Actor a, Actor b)
	{
		if (a == null || b == null || a == b)
		{
			return false;
		}
		if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
		{
			return a is Player && b is Player && (IsPlayerSeeker(a as Player) != IsPlayerSeeker(b as Player));
		}
		if (Singleton<SettingsManager>.Instance.teamMatch)
		{
			return a.team != b.team;
		}
		return a.playerID != b.playerID;
	}

	/// <summary>
	/// A projectile is on its owner's side.
	/// </summary>
	public bool AreOpponents(Actor actor, Projectile projectile)
	{
		return projectile != null && AreOpponents(actor, projectile.owner);
	}

	/// <summary>
	/// Opponent sides (teams, or players) with at least one member alive.
	/// </summary>
	public int OpponentsLeftStandingNow()
	{
		List<int> rows = new List<int>();
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i] != null && players[i].actorState != Actor.ActorState.Dead)
			{
				int rowID = GetRowID(players[i]);
				if (!rows.Contains(rowID))
				{
					rows.Add(rowID);
				}
			}
		}
		return rows.Count;
	}

	public int HidersLeftStandingNow()
	{
		int count = 0;
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i] != null && !IsPlayerSeeker(players[i]) && players[i].actorState != Actor.ActorState.Dead)
			{
				count++;
			}
		}
		return count;
	}

	public bool IsLeadingPlayer(Player player)
	{
		MatchScore own;
		if (player == null || !matchScores.TryGetValue(GetRowID(player), out own) || own.Points == 0)
		{
			return false;
		}
		foreach (KeyValuePair<int, MatchScore> score in matchScores)
		{
			if (score.Key != GetRowID(player) && score.Value.Points >= own.Points)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when the player trails the leader by at least the given number of points.
	/// </summary>
	public bool IsALosingPlayer(Player player, int pointsBehind)
	{
		MatchScore own;
		if (player == null || !matchScores.TryGetValue(GetRowID(player), out own))
		{
			return false;
		}
		foreach (KeyValuePair<int, MatchScore> score in matchScores)
		{
			if (score.Value.Points - own.Points >= pointsBehind)
			{
				return true;
			}
		}
		return false;
	}

	public int PointsLeftToWin(Player player)
	{
		MatchScore score;
		int points = player != null && matchScores.TryGetValue(GetRowID(player), out score) ? score.Points : 0;
		return Mathf.Max(0, Singleton<SettingsManager>.Instance.matchScoreGoal - points);
	}

	/// <summary>
	/// The alive player holding the most power-ups; ties are broken at random when asked.
	/// </summary>
	public Player GetPlayerWithMostPowerups(bool random)
	{
		List<Player> best = new List<Player>();
		int most = -1;
		for (int i = 0; i < players.Count; i++)
		{
			Player player = players[i];
			if (player == null || player.actorState == Actor.ActorState.Dead)
			{
				continue;
			}
			int count = player.powerupHistory.Count;
			if (count > most)
			{
				most = count;
				best.Clear();
			}
			if (count == most)
			{
				best.Add(player);
			}
		}
		if (best.Count == 0)
		{
			return players.Count > 0 ? players[0] : null;
		}
		return random ? best[Random.Range(0, best.Count)] : best[0];
	}

	#endregion

	#region Scoring

	MatchScore GetScore(int rowID)
	{
		MatchScore score;
		if (!matchScores.TryGetValue(rowID, out score))
		{
			score = new MatchScore();
			matchScores.Add(rowID, score);
		}
		return score;
	}

	/// <summary>
	/// A kill of an opponent scores in kill matches; a kill of a team mate counts against the row.
	/// </summary>
	public void AddPlayerKill(Player killer, bool opponent)
	{
		if (killer == null || gameState != GameState.Playing)
		{
			return;
		}
		MatchScore score = GetScore(GetRowID(killer));
		if (!opponent)
		{
			score.TeamKills++;
			return;
		}
		SettingsManager settings = Singleton<SettingsManager>.Instance;
		if (settings.matchType == SettingsManager.MatchType.DeathMatch && settings.GetVictoryCondition == VictoryCondition.Kills)
		{
			score.Points++;
		}
	}

	public void AddPlayerDeath(Player player)
	{
		if (player != null)
		{
			player.metadata.Deaths++;
		}
	}

	public void AddPlayerSuicide(Player player)
	{
		if (player == null || gameState != GameState.Playing)
		{
			return;
		}
		GetScore(GetRowID(player)).Suicides++;
	}

	/// <summary>
	/// Golden Disc: the first holder whose hold (or golden kills) reaches goldenGoalScore wins
	/// the round for their row.
	/// </summary>
	public void UpdateGoldenDiscScore(Player player, float value, bool isHolding)
	{
		if (player == null || !isHolding || goldenRoundWinnerRow >= 0 || gameState != GameState.Playing)
		{
			return;
		}
		if (value >= goldenGoalScore)
		{
			goldenRoundWinnerRow = GetRowID(player);
		}
	}

	/// <summary>
	/// A golden disc appears at a disc spawn point after the delay.
	/// </summary>
	public void SpawnGoldenDisc(float delay)
	{
		StartCoroutine(SpawnGoldenDiscRoutine(delay));
	}

	IEnumerator SpawnGoldenDiscRoutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		Vector3 point;
		if (discPrefab == null || !Singleton<LevelManager>.Instance.FindSuitableDiscSpawnPoint(out point))
		{
			yield break;
		}
		Disc disc = discPrefab.Spawn(point, Quaternion.identity);
		disc.throwDirection = Vector2.zero;
		disc.aimPower = 0f;
		disc.Init(true, true, false);
		activeDiscs.Add(disc);
	}

	/// <summary>
	/// Each "most" award goes to the one player who leads its statistic (a tie gives it to
	/// nobody); priority awards are handed out first and a player keeps at most three. A player
	/// left without any gets NoAward.
	/// </summary>
	public void GiveAwardsToPlayers()
	{
		for (int i = 0; i < players.Count; i++)
		{
			players[i].awards.Clear();
		}
		List<KeyValuePair<MatchAward, System.Func<PlayerMetadata, float>>> table = AwardTable();
		for (int pass = 0; pass < 2; pass++)
		{
			bool priority = pass == 0;
			for (int i = 0; i < table.Count; i++)
			{
				if (table[i].Key.Priority != priority)
				{
					continue;
				}
				Player leader = null;
				float best = 0f;
				bool tie = false;
				for (int p = 0; p < players.Count; p++)
				{
					float value = table[i].Value(players[p].metadata);
					if (value > best)
					{
						best = value;
						leader = players[p];
						tie = false;
					}
					else if (value == best && value > 0f)
					{
						tie = true;
					}
				}
				if (leader != null && !tie && leader.awards.Count < 3)
				{
					leader.awards.Add(table[i].Key);
				}
			}
		}
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i].awards.Count == 0)
			{
				players[i].awards.Add(MatchAward.NoAward);
			}
		}
	}

	static List<KeyValuePair<MatchAward, System.Func<PlayerMetadata, float>>> AwardTable()
	{
		List<KeyValuePair<MatchAward, System.Func<PlayerMetadata, float>>> table = new List<KeyValuePair<MatchAward, System.Func<PlayerMetadata, float>>>();
		System.Action<MatchAward, System.Func<PlayerMetadata, float>> add = (award, value) => table.Add(new KeyValuePair<MatchAward, System.Func<PlayerMetadata, float>>(award, value));
		add(MatchAward.MostKills, m => m.TotalKills);
		add(MatchAward.MostDeaths, m => m.Deaths);
		add(MatchAward.DoubleKill, m => m.DoubleKills);
		add(MatchAward.TripleKill, m => m.TripleKills);
		add(MatchAward.LongestKillDistance, m => m.LongestKillDistance);
		add(MatchAward.LastPlayerStanding, m => m.LastPlayerStanding);
		add(MatchAward.MostBlocks, m => m.Blocks);
		add(MatchAward.MostControlledKills, m => m.ControlledKills);
		add(MatchAward.MostDashes, m => m.Dashes);
		add(MatchAward.MostDashesOverHazards, m => m.DashesOverHazards);
		add(MatchAward.MostDisarmedByPlayers, m => m.DisarmedByPlayers);
		add(MatchAward.MostDiscsStolen, m => m.DiscsStolen);
		add(MatchAward.MostDodges, m => m.Dodges);
		add(MatchAward.MostExplosiveKills, m => m.ExplosiveKills);
		add(MatchAward.MostExplosiveSuicides, m => m.ExplosiveSuicides);
		add(MatchAward.MostFallSuicides, m => m.FallSuicides);
		add(MatchAward.MostFireKills, m => m.FireKills);
		add(MatchAward.MostFiresExtinguished, m => m.FiresExtinguished);
		add(MatchAward.MostFlippedSwitches, m => m.FlippedSwitches);
		add(MatchAward.MostFrozenKills, m => m.FrozenKills);
		add(MatchAward.MostKillsAfterDeath, m => m.KillsAfterDeath);
		add(MatchAward.MostKillsWhileBamboozled, m => m.KillsWhileBamboozled);
		add(MatchAward.MostKillsWhileDisarmed, m => m.KillsWhileDisarmed);
		add(MatchAward.MostOnFire, m => m.TimeOnFire);
		add(MatchAward.MostOrbitalThrows, m => m.OrbitalThrows);
		add(MatchAward.MostOutOfBoundsSuicides, m => m.OutOfBoundsSuicides);
		add(MatchAward.MostPlayersDisarmed, m => m.PlayersDisarmed);
		add(MatchAward.MostPowerupsCollected, m => m.PowerupsCollected);
		add(MatchAward.MostPushes, m => m.Pushes);
		add(MatchAward.MostPushKills, m => m.PushKills);
		add(MatchAward.MostSpin, m => m.SpinAngle);
		add(MatchAward.MostSquishDeaths, m => m.SquishDeaths);
		add(MatchAward.MostSquishKills, m => m.SquishKills);
		add(MatchAward.MostTeamDeaths, m => m.TeamDeaths);
		add(MatchAward.MostTeamKills, m => m.TeamKills);
		add(MatchAward.MostTeleportDeaths, m => m.TeleportDeaths);
		add(MatchAward.MostTeleportKills, m => m.TeleportKills);
		add(MatchAward.MostThrowKills, m => m.ThrowKills);
		add(MatchAward.MostTimeAiming, m => m.TimeAiming);
		add(MatchAward.MostTimeDisguised, m => m.TimeDisguised);
		add(MatchAward.MostTimeHoldingGoldenDisc, m => m.TimeHoldingGoldenDisc);
		add(MatchAward.MostTimeInPlants, m => m.TimeInPlants);
		add(MatchAward.MostTimeOutOfBounds, m => m.TimeOutOfBounds);
		add(MatchAward.MostTimeSlimed, m => m.TimeSlimed);
		add(MatchAward.MostUnitsMoved, m => m.MoveDistance);
		add(MatchAward.GoodCatch, m => m.DiscsCaught);
		return table;
	}

	#endregion

	#region Hide and seek

	public bool IsInHidingPhase
	{
		get { return Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && hideAndSeekPhase == HideAndSeekPhase.Hiding; }
	}

	public bool IsInSeekingPhase
	{
		get { return Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && hideAndSeekPhase == HideAndSeekPhase.Seeking; }
	}

	public bool IsInRevealPhase
	{
		get { return Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && hideAndSeekPhase == HideAndSeekPhase.Reveal; }
	}

	void UpdateHideAndSeekPhase()
	{
		if (hideAndSeekPhase == HideAndSeekPhase.None || hideAndSeekPhase == HideAndSeekPhase.Reveal)
		{
			return;
		}
		hideAndSeekPhaseTimer -= Time.deltaTime;
		if (hideAndSeekPhase == HideAndSeekPhase.Hiding && hideAndSeekPhaseTimer <= 0f)
		{
			hideAndSeekPhase = HideAndSeekPhase.Seeking;
			hideAndSeekPhaseTimer = SeekingDuration();
		}
	}

	float HidingDuration()
	{
		switch (Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekHideTime)
		{
			case HideAndSeekHideTime.Short: return 10f;
			case HideAndSeekHideTime.Long: return 20f;
			default: return 15f;
		}
	}

	float SeekingDuration()
	{
		switch (Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekTimeLimit)
		{
			case HideAndSeekTimeLimit.Short: return 60f;
			case HideAndSeekTimeLimit.Long: return 180f;
			default: return 120f;
		}
	}

	public int GetNumSeekAttempts()
	{
		if (!Singleton<SettingsManager>.Instance.limitSeekAttempts)
		{
			return int.MaxValue;
		}
		switch (Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekAttempts)
		{
			case HideAndSeekAttempts.Few: return 3;
			case HideAndSeekAttempts.Unlimited: return int.MaxValue;
			default: return 5;
		}
	}

	public void OnSeekAttempted(int seekAttemptsRemaining)
	{
		if (seekAttemptBar != null)
		{
			seekAttemptBar.ShowSeekAttemptBar();
		}
		if (seekAttemptsRemaining <= 0 && hideAndSeekPhase == HideAndSeekPhase.Seeking)
		{
			hideAndSeekPhaseTimer = 0f;
		}
	}

	public Player GetSeeker()
	{
		if (seekerIndex < 0 || seekerIndex >= players.Count)
		{
			return null;
		}
		return players[seekerIndex];
	}

	public bool IsPlayerSeeker(Player player)
	{
		return player != null && Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek && GetSeeker() == player;
	}

	public bool IsNextSeekerABot()
	{
		if (players.Count == 0)
		{
			return false;
		}
		Player next = players[(seekerIndex + 1) % players.Count];
		return next != null && next.playerType == PlayerType.Bot;
	}

	#endregion

	#region Decoys

	/// <summary>
	/// One decoy per player, sent off in the given direction.
	/// </summary>
	public bool CreateDirectionalDecoy(Player owner, Vector3 position, Vector2 direction)
	{
		if (decoyPrefab == null || owner == null || owner.decoy != null)
		{
			return false;
		}
		Decoy decoy = decoyPrefab.Spawn(position, Quaternion.LookRotation(Vector3.forward, direction));
		decoy.owner = owner;
		decoy.playerID = owner.playerID;
		decoy.team = owner.team;
		decoy.SetupCharacter(GetCharacterPrefab(owner.character.characterType));
		decoy.Init(1);
		decoy.inputMove = direction;
		owner.decoy = decoy;
		activeDecoys.Add(decoy);
		return true;
	}

	public void KillDecoy(Player owner)
	{
		if (owner == null || owner.decoy == null)
		{
			return;
		}
		owner.decoy.Die(Actor.DeathType.outofbounds);
		owner.decoy = null;
		owner.hasCreatedDecoy = false;
	}

	public bool AreAnyObstaclesMoving()
	{
		Level level = Singleton<LevelManager>.Instance.level;
		if (level == null || level.allMovingObstacles == null)
		{
			return false;
		}
		for (int i = 0; i < level.allMovingObstacles.Length; i++)
		{
			if (level.allMovingObstacles[i] != null && level.allMovingObstacles[i].IsActuallyMoving)
			{
				return true;
			}
		}
		return false;
	}

	#endregion

	#region Characters, hats and unlocks

	public Character GetCharacterPrefab(CharacterType characterType)
	{
		if (characters == null)
		{
			return null;
		}
		for (int i = 0; i < characters.Length; i++)
		{
			if (characters[i] != null && characters[i].characterType == characterType)
			{
				return characters[i];
			}
		}
		return null;
	}

	public Color GetCharacterColor(int characterID, int team)
	{
		Color[] colors;
		if (!characterColors.TryGetValue(characterID, out colors) || colors == null || colors.Length == 0)
		{
			return Color.white;
		}
		if (Singleton<SettingsManager>.Instance.teamMatch && team > 0 && team < colors.Length)
		{
			return colors[team];
		}
		return colors[0];
	}

	/// <summary>
	/// The first unlocked character of the list stands in when a chosen one cannot be used.
	/// </summary>
	public int IndexDuPersonnageDeRepli()
	{
		if (characters == null)
		{
			return 0;
		}
		for (int i = 0; i < characters.Length; i++)
		{
			if (characters[i] != null && IsCharacterUnlocked(characters[i].characterType))
			{
				return i;
			}
		}
		return 0;
	}

	public bool IsCharacterUnlocked(CharacterType characterType)
	{
		return Singleton<SettingsManager>.Instance.UnlockedItems.unlockedCharacters.Contains(characterType);
	}

	/// <summary>
	/// Ownership of a DLC is the platform's answer; content without DLC is always unlocked.
	/// </summary>
	public bool IsDLCUnlocked(DownloadableContentID dlcID, bool debugLog = true)
	{
		if (dlcID == DownloadableContentID.None)
		{
			return true;
		}
		return BelveNix.DlcPlatformManager.Instance != null && BelveNix.DlcPlatformManager.Instance.IsInstalled(dlcID.ToString(), debugLog);
	}

	public Hat GetHat(HatType hatType)
	{
		for (int i = 0; i < hats.Count; i++)
		{
			if (hats[i] != null && hats[i].hatType == hatType)
			{
				return hats[i];
			}
		}
		return null;
	}

	UnlockedCharacterHats GetCharacterHats(CharacterType characterType)
	{
		List<UnlockedCharacterHats> all = Singleton<SettingsManager>.Instance.UnlockedItems.unlockedCharacterHats;
		for (int i = 0; i < all.Count; i++)
		{
			if (all[i] != null && all[i].characterType == characterType)
			{
				return all[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The hats a character may wear, in hat order: unlocked for it, not banned, DLC owned.
	/// HatType.None (id 0) always comes first.
	/// </summary>
	List<HatType> GetUnlockedHatsForCharacter(CharacterType characterType)
	{
		List<HatType> result = new List<HatType>();
		UnlockedCharacterHats unlocked = GetCharacterHats(characterType);
		if (unlocked == null || unlocked.unlockedHats == null)
		{
			result.Add(HatType.None);
			return result;
		}
		List<int> ids = new List<int>(unlocked.unlockedHats);
		ids.Sort();
		for (int i = 0; i < ids.Count; i++)
		{
			HatType hatType = (HatType)ids[i];
			if (hatType == HatType.None)
			{
				result.Add(hatType);
				continue;
			}
			Hat hat = GetHat(hatType);
			if (hat != null && (hat.bannedCharacters == null || !hat.bannedCharacters.Contains(characterType)) && IsDLCUnlocked(hat.dlcID, false))
			{
				result.Add(hatType);
			}
		}
		if (!result.Contains(HatType.None))
		{
			result.Insert(0, HatType.None);
		}
		return result;
	}

	public int NumHatsUnlockedForCharacter(CharacterType characterType)
	{
		return GetUnlockedHatsForCharacter(characterType).Count;
	}

	public int GetNumUnlockedHatsForCharacter(CharacterType characterType)
	{
		return NumHatsUnlockedForCharacter(characterType);
	}

	public bool IsHatUnlockedForCharacter(CharacterType characterType, HatType hatType)
	{
		return GetUnlockedHatsForCharacter(characterType).Contains(hatType);
	}

	public int GetUnlockedHatIndex(CharacterType characterType, HatType hatType)
	{
		return Mathf.Max(0, GetUnlockedHatsForCharacter(characterType).IndexOf(hatType));
	}

	public HatType GetNextUnlockedHatForCharacter(CharacterType characterType, HatType hatType)
	{
		List<HatType> list = GetUnlockedHatsForCharacter(characterType);
		int index = list.IndexOf(hatType);
		return list[(index + 1) % list.Count];
	}

	public HatType GetPreviousUnlockedHatForCharacter(CharacterType characterType, HatType hatType)
	{
		List<HatType> list = GetUnlockedHatsForCharacter(characterType);
		int index = list.IndexOf(hatType);
		return list[(index - 1 + list.Count) % list.Count];
	}

	public HatType GetLastUnlockedHatForCharacter(CharacterType characterType)
	{
		List<HatType> list = GetUnlockedHatsForCharacter(characterType);
		return list[list.Count - 1];
	}

	public HatType GetRandomUnlockedHatForCharacter(CharacterType characterType)
	{
		List<HatType> list = GetUnlockedHatsForCharacter(characterType);
		return list[Random.Range(0, list.Count)];
	}

	public HatType GetLastSelectedHatForCharacter(CharacterType characterType)
	{
		UnlockedCharacterHats unlocked = GetCharacterHats(characterType);
		if (unlocked == null || !IsHatUnlockedForCharacter(characterType, unlocked.lastSelectedHat))
		{
			return HatType.None;
		}
		return unlocked.lastSelectedHat;
	}

	public void SaveLastSelectedHat(CharacterType characterType, HatType hatType)
	{
		UnlockedCharacterHats unlocked = GetCharacterHats(characterType);
		if (unlocked == null)
		{
			Singleton<SettingsManager>.Instance.UnlockedItems.AddUnlockedHat(characterType, HatType.None);
			unlocked = GetCharacterHats(characterType);
		}
		unlocked.lastSelectedHat = hatType;
	}

	public void ClearNextItemsToUnlock()
	{
		nextCharactersToUnlock.Clear();
		nextHatsToUnlock.Clear();
	}

	/// <summary>
	/// Unlocks one locked character without DLC, queued for the unlock screen. False when none
	/// is left.
	/// </summary>
	public bool UnlockCharacter()
	{
		UnlockedItems unlockedItems = Singleton<SettingsManager>.Instance.UnlockedItems;
		List<CharacterType> locked = new List<CharacterType>();
		for (int i = 0; characters != null && i < characters.Length; i++)
		{
			if (characters[i] != null && !IsCharacterUnlocked(characters[i].characterType) && !locked.Contains(characters[i].characterType))
			{
				locked.Add(characters[i].characterType);
			}
		}
		if (locked.Count == 0)
		{
			return false;
		}
		CharacterType characterType = locked[Random.Range(0, locked.Count)];
		unlockedItems.unlockedCharacters.Add(characterType);
		unlockedItems.newCharactersToHighlight.Add(characterType);
		unlockedItems.AddUnlockedHat(characterType, HatType.None);
		unlockedItems.matchesPlayedSinceLastCharacterUnlock = 0;
		nextCharactersToUnlock.Add(characterType);
		return true;
	}

	/// <summary>
	/// Unlocks one hat, not yet owned, for an unlocked character that may wear it. False when
	/// none is left.
	/// </summary>
	public bool UnlockHat()
	{
		UnlockedItems unlockedItems = Singleton<SettingsManager>.Instance.UnlockedItems;
		List<KeyValuePair<CharacterType, HatType>> candidates = new List<KeyValuePair<CharacterType, HatType>>();
		for (int c = 0; c < unlockedItems.unlockedCharacters.Count; c++)
		{
			CharacterType characterType = unlockedItems.unlockedCharacters[c];
			for (int h = 0; h < hats.Count; h++)
			{
				Hat hat = hats[h];
				if (hat == null || hat.hatType == HatType.None || hat.dlcID != DownloadableContentID.None)
				{
					continue;
				}
				if ((hat.bannedCharacters != null && hat.bannedCharacters.Contains(characterType)) || IsHatUnlockedForCharacter(characterType, hat.hatType))
				{
					continue;
				}
				candidates.Add(new KeyValuePair<CharacterType, HatType>(characterType, hat.hatType));
			}
		}
		if (candidates.Count == 0)
		{
			return false;
		}
		KeyValuePair<CharacterType, HatType> chosen = candidates[Random.Range(0, candidates.Count)];
		unlockedItems.AddUnlockedHat(chosen.Key, chosen.Value);
		nextHatsToUnlock.Add(chosen);
		return true;
	}

	/// <summary>
	/// Every base character gets its hat list with None; true when the saved data changed.
	/// </summary>
	public bool UnlockAllBaseCosmetics()
	{
		UnlockedItems unlockedItems = Singleton<SettingsManager>.Instance.UnlockedItems;
		bool changed = false;
		for (int i = 0; i < unlockedItems.unlockedCharacters.Count; i++)
		{
			changed |= unlockedItems.AddUnlockedHat(unlockedItems.unlockedCharacters[i], HatType.None);
		}
		return changed;
	}

	/// <summary>
	/// Hats of an owned DLC are given to every character that may wear them.
	/// </summary>
	public void UnlockDLCItems()
	{
		UnlockedItems unlockedItems = Singleton<SettingsManager>.Instance.UnlockedItems;
		for (int h = 0; h < hats.Count; h++)
		{
			Hat hat = hats[h];
			if (hat == null || hat.dlcID == DownloadableContentID.None || !IsDLCUnlocked(hat.dlcID, false))
			{
				continue;
			}
			for (int c = 0; c < unlockedItems.unlockedCharacters.Count; c++)
			{
				CharacterType characterType = unlockedItems.unlockedCharacters[c];
				if (hat.bannedCharacters == null || !hat.bannedCharacters.Contains(characterType))
				{
					unlockedItems.AddUnlockedHat(characterType, hat.hatType);
				}
			}
		}
	}

	#endregion

	#region Playable online seats

	Player GetPlayerBySlot(int slot)
	{
		for (int i = 0; i < players.Count; i++)
		{
			if (players[i] != null && players[i].playerID == slot)
			{
				return players[i];
			}
		}
		return null;
	}

	/// <summary>
	/// A departed human's seat is driven by a medium bot. initNow tells whether the level is
	/// alive for the bot's Init now, or the Init must wait.
	/// </summary>
	public bool TryTakeOverPlayableOnlineSeatWithMediumBot(int slot, out bool initNow)
	{
		initNow = false;
		Player player = GetPlayerBySlot(slot);
		if (player == null)
		{
			return false;
		}
		PlayerAI bot = player.GetComponent<PlayerAI>();
		if (bot == null)
		{
			bot = player.gameObject.AddComponent<PlayerAI>();
			bot.InitPathSettings();
		}
		bot.SetSeatLevel(SettingsManager.BotDifficulty.medium);
		player.playerType = PlayerType.Bot;
		initNow = IsLevelAliveForAiInit();
		return true;
	}

	public bool TryInitPlayableOnlineBotSeat(int slot)
	{
		Player player = GetPlayerBySlot(slot);
		PlayerAI bot = player != null ? player.GetComponent<PlayerAI>() : null;
		if (bot == null || !IsLevelAliveForAiInit())
		{
			return false;
		}
		bot.Init();
		return true;
	}

	public bool TryApplyPlayableOnlineBotSeatProfile(int slot, in BotSeatProfile profile, out IBotBrain brain)
	{
		brain = null;
		Player player = GetPlayerBySlot(slot);
		PlayerAI bot = player != null ? player.GetComponent<PlayerAI>() : null;
		if (bot == null)
		{
			return false;
		}
		bot.ApplySeatProfile(in profile);
		brain = bot;
		return true;
	}

	public bool CanReturnPlayableOnlineSeatToHuman(int slot)
	{
		Player player = GetPlayerBySlot(slot);
		return player != null && player.GetComponent<PlayerAI>() != null;
	}

	/// <summary>
	/// The bot leaves the seat; the returning human drives it over the network again.
	/// </summary>
	public bool TryReturnPlayableOnlineSeatToHuman(int slot, uint ack, uint motor)
	{
		if (!CanReturnPlayableOnlineSeatToHuman(slot))
		{
			return false;
		}
		Player player = GetPlayerBySlot(slot);
		Object.Destroy(player.GetComponent<PlayerAI>());
		player.playerType = PlayerType.Human;
		return true;
	}

	/// <summary>
	/// During a load, the last human standing is recorded as the match winner.
	/// </summary>
	public bool TryRecordPlayableOnlineSurvivorDuringLoad(int slot)
	{
		Player player = GetPlayerBySlot(slot);
		if (player == null || gameState != GameState.Loading)
		{
			return false;
		}
		int rowID = GetRowID(player);
		matchWinners.Clear();
		matchWinners.Add(rowID);
		return true;
	}

	/// <summary>
	/// The single human left wins; the match end starts on the next drain.
	/// </summary>
	public bool TryFinishPlayableOnlineForSingleHumanFromServerRuntime(int slot)
	{
		Player player = GetPlayerBySlot(slot);
		if (player == null || pendingPlayableOnlineEndMatch || gameState == GameState.TransitionOut)
		{
			return false;
		}
		pendingPlayableOnlineWinnerRow = GetRowID(player);
		pendingPlayableOnlineEndMatch = true;
		return true;
	}

	public void TryStartPendingPlayableOnlineEndMatch()
	{
		if (!pendingPlayableOnlineEndMatch || gameState != GameState.Playing)
		{
			return;
		}
		pendingPlayableOnlineEndMatch = false;
		roundEnding = true;
		matchWinners.Clear();
		matchWinners.Add(pendingPlayableOnlineWinnerRow);
		StartCoroutine(EndMatch());
	}

	/// <summary>
	/// The round closes with no credit to anyone.
	/// </summary>
	public bool TryRequestPlayableOnlineRoundCloseWithoutCredit()
	{
		if (gameState != GameState.Playing || roundEnding)
		{
			return false;
		}
		pendingPlayableOnlineRoundClose = true;
		return true;
	}

	public void TryStartPendingPlayableOnlineRoundClose()
	{
		if (!pendingPlayableOnlineRoundClose || gameState != GameState.Playing)
		{
			return;
		}
		pendingPlayableOnlineRoundClose = false;
		roundEnding = true;
		gameState = GameState.TransitionOut;
		PushRoundEnd();
	}

	#endregion
}
