/*
 * Holds the rejoin, match-start and server debris parts of the online bootstrap. On a rejoining
 * client, ApplyRejoinMatchStateBeforeFirstLoad uses the armed invite once, through
 * BuildRejoinMatchFrame, to seed scores and round counters. ApplyPendingRejoinHandback later lines
 * up the event watermarks with the server's anchor, and TearDownRejoinLocalMatch clears the local
 * match and every rejoin flag. TryAcceptMatchStartContract stores the customGame snapshot only on
 * success; ConfigureMatch and PrepareRejoinContent read that snapshot to build seats and open
 * content loading. On the server, a coroutine scans each playing round's moving-floor
 * destructibles and hits one target per cadence interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using Rewired;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Production rejoin starts from the neutral launch state, not from
    /// whichever round action was in flight on the server before the
    /// reconnect. The server's NextRound gets one pre-clock shot, after the
    /// level roots exist and before their awake ticks allocate ready timers.
    /// </summary>
    public void ApplyRejoinMatchStateBeforeFirstLoad(GameManager source)
    {
        // Runs only during rejoin client startup with an armed invite, for this bootstrap's own
        // GameManager and with a runtime present. Any other call returns without touching state.
        if (!rejoinClientStartup
            || !rejoinInviteArmed
            || source == null
            || source != gameManager
            || runtime == null)
        {
            return;
        }
        // The flag is cleared before anything is applied, so any later call returns at the guard
        // above. The invite is therefore used at most once per arming.
        rejoinInviteArmed = false;
        // The frame is built in the Loading state, with the round one below the invite's, and
        // carries a score and penalties for each session actor. ApplyMatchSnapshot pushes it into
        // the local match before the first level load.
        var snapshot = BuildRejoinMatchFrame(
            in rejoinInvite,
            runtime.SessionActorCount);
        ApplyMatchSnapshot(snapshot);
        // Both counters are set one below the invite's round, matching the frame's RoundNumber.
        // For example, invite round 3 gives roundNumber 2 and matchIndex 2, which the log reports
        // as roundNumberBeforePrepare.
        source.roundNumber = rejoinInvite.RoundNumber - 1;
        if (levelManager != null)
        {
            // The level manager is optional here; when it is null, matchIndex stays untouched and
            // the log below prints -1 for it.
            levelManager.matchIndex = rejoinInvite.RoundNumber - 1;
        }
        // A null winners list is logged as -1, and the tie breaker is logged as 0 unless a
        // SettingsManager instance exists with it enabled.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_REJOIN_MATCH_STATE_APPLIED slot="
            + runtime.LocalSlot
            + " round=" + rejoinInvite.RoundNumber
            + " roundNumberBeforePrepare=" + source.roundNumber
            + " matchIndex=" + (levelManager != null ? levelManager.matchIndex : -1)
            + " winner=" + rejoinInvite.WinnerSlot
            + " winners=" + (source.matchWinners != null
                ? source.matchWinners.Count
                : -1)
            + " tieBreaker=" + (SettingsManager.InstanceExists
                && SettingsManager.Instance.tieBreaker ? 1 : 0)
            + " scores=" + FormatScores(source, runtime.SessionActorCount));
    }

    /// <summary>
    /// Pure translation from the invite to a frame: it reads no instance state. invite.PackedScores
    /// must hold at least actorCount entries. An actorCount of zero yields a frame with no per-slot
    /// scores set.
    /// </summary>
    internal static PlayableOnlineMatchFrame BuildRejoinMatchFrame(
        in RejoinInviteV28 invite,
        int actorCount)
    {
        // Both event ids start at zero; the bootstrap's own event watermarks are set separately,
        // from the handback anchor, in ApplyPendingRejoinHandback.
        var f = new PlayableOnlineMatchFrame
        {
            GameState = GameManager.GameState.Loading,
            RoundNumber = invite.RoundNumber - 1,
            WinnerSlot = invite.WinnerSlot,
            LatestEventId = 0,
            LatestCriticalEventId = 0
        };
        for (int slot = 0; slot < actorCount; slot++)
        {
            // One packed int per slot carries the net score together with the suicide and
            // team-kill counts, and OnlineScorePenaltyWireV21 splits it into those three values.
            int packed = invite.PackedScores[slot];
            f.SetScore(slot, OnlineScorePenaltyWireV21.UnpackNetScore(packed));
            f.SetPenalties(
                slot,
                OnlineScorePenaltyWireV21.UnpackSuicides(packed),
                OnlineScorePenaltyWireV21.UnpackTeamKills(packed));
        }
        return f;
    }

    private void ApplyPendingRejoinHandback()
    {
        // Does nothing unless the runtime yields a handback; the consume call hands it over, and
        // only then are the watermarks moved.
        if (runtime == null
            || !runtime.TryConsumeClientHandback(out SeatHandbackV28 handback))
        {
            return;
        }
        // All four event trackers jump to the same anchor, so critical, best-effort and general
        // event ids restart from one common point. Combat observation is rearmed at that same
        // point.
        lastAppliedCriticalEventId = handback.Anchor;
        lastAppliedBestEffortEventId = handback.Anchor;
        lastAppliedEventId = handback.Anchor;
        latestReceivedCriticalEventWatermark = handback.Anchor;
        OnlineCombatObservation.Rearm(this, handback.Anchor);
        // Bit for the local seat. For example, slot 2 gives 1 << 2 = 4, binary 100.
        byte local = (byte)(1 << runtime.LocalSlot);
        // Adds the server's bot-controlled seats, minus the local seat, to the mask that is
        // already presented; bits already set stay set. Example: BotMask 0110 with local slot 1
        // (0010) adds only 0100.
        presentedBotControlledMask |= (byte)(handback.BotMask & ~local);
        rejoinHandbackApplied = true;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_REJOIN_HANDBACK_APPLIED"
            + " slot=" + runtime.LocalSlot
            + " anchor=" + handback.Anchor
            + " ack=" + handback.AckTick
            + " botMask=" + handback.BotMask
            + " alertsPresented=" + presentedBotControlledMask);
    }

    /// <summary>
    /// Tears down in a fixed order. It first stops the coroutines of the UI, game and level
    /// managers and abandons map loads in flight. It then cleans up the round and players, sets the
    /// Menu state, resets time scale and closes the loading overlay. After that it clears the
    /// roster handoff and every rejoin field.
    /// </summary>
    private void TearDownRejoinLocalMatch(string reason)
    {
        try
        {
            if (uiManager != null)
            {
                // Coroutines are stopped before CleanUpRound and CleanUpPlayers, so no running
                // routine keeps acting on a round that is being dismantled.
                uiManager.StopAllCoroutines();
            }
            if (gameManager != null)
            {
                gameManager.StopAllCoroutines();
            }
            if (levelManager != null)
            {
                levelManager.StopAllCoroutines();
            }
            SOLVEDEX.SolvedexChargeurDeCartes.AbandonnerLesChargementsEnVol();
            if (gameManager != null)
            {
                // Cleanup runs before the state is set to Menu, so the round and players are gone
                // by the time the game reports the menu state.
                gameManager.CleanUpRound();
                gameManager.CleanUpPlayers();
                gameManager.gameState = GameManager.GameState.Menu;
            }
            if (TimeKeeper.InstanceExists)
            {
                TimeKeeper.Instance.ResetTimeScale();
            }
            if (uiManager != null && uiManager.uiLoadingOverlay != null)
            {
                uiManager.uiLoadingOverlay.Close();
            }
        }
        catch (Exception exception)
        {
            // A throw skips the remaining steps inside the try, but it is only logged. The static
            // and field resets below still run, so the rejoin state always ends up cleared.
            Debug.LogError(
                "[SOLVEDEXNet] PLAYABLE_REJOIN_LOCAL_MATCH_TEARDOWN_ERROR"
                + " slot=" + (runtime != null ? runtime.LocalSlot : -1)
                + " exception=" + exception.GetType().Name
                + " message=" + exception.Message);
        }
        // Clearing the static roster handoff means a later level load finds neither pending seats
        // nor a forced level path from this match.
        NetRoster.Pending = null;
        NetRoster.ForcedLevelPath = null;
        // The epochs, the round counter and the flags all return to their unarmed values, which
        // matches a client that never started a rejoin.
        initialLevelEpoch = 0;
        rejoinConsumedEpoch = 0;
        rejoinInviteArmed = false;
        rejoinReportPending = false;
        rejoinHandbackApplied = false;
        locallyLoadedRound = 0;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_REJOIN_LOCAL_MATCH_DISMANTLED"
            + " slot=" + (runtime != null ? runtime.LocalSlot : -1)
            + " reason=" + reason
            + " reports=" + rejoinReportsHandled
            + " quitMatch=0 runtime=garde transport=garde");
    }

    private bool TryAcceptMatchStartContract(out string failureReason)
    {
        // Cleared first, so a failed call never leaves an earlier snapshot behind. customGame is
        // non-null only after a successful return.
        customGame = null;
        // The runtime must report a started match and a GameManager must exist before the roster
        // can be checked.
        if (runtime == null || !runtime.MatchStarted || gameManager == null)
        {
            failureReason = "match-start-contract-not-ready";
            return false;
        }
        // The local roster must still be empty and the character catalog must be non-empty,
        // because ConfigureMatch builds every seat itself from catalog indexes.
        if (gameManager.players.Count != 0
            || gameManager.characters == null
            || gameManager.characters.Length == 0)
        {
            failureReason = "legacy-roster-not-empty-or-character-catalog-empty";
            return false;
        }
        PlayableOnlineCustomGameSnapshot customGameSnapshot = runtime.CustomGame;
        // The catalog size must equal MaximumCastIndex + 1. For example, a maximum cast index of
        // 11 requires exactly 12 characters, so every cast index the snapshot can name is in
        // range.
        if (!OnlineLobbyLaunchPolicy.IsLaunchable(customGameSnapshot)
            || gameManager.characters.Length != customGameSnapshot.MaximumCastIndex + 1)
        {
            failureReason = "custom-game-or-cast-catalog-invalid";
            return false;
        }
        // On success failureReason is null; every false return sets a specific reason string.
        customGame = customGameSnapshot;
        failureReason = null;
        return true;
    }

    private void TryStartForcedMovingFloorDebrisServer()
    {
        // A cadence of zero or less means the feature is off. Both failure paths below set it to
        // zero, so later calls return here at once.
        if (forcedMovingFloorDebrisCadenceSeconds <= 0f)
        {
            return;
        }
        try
        {
            // Only a playable-online server may force debris. On any other side the cadence is
            // zeroed, which also makes a running loop's while condition false.
            if (!NetMode.PlayableOnline || !NetMode.IsServer)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_NOT_STARTED"
                    + " reason=side-changed");
                forcedMovingFloorDebrisCadenceSeconds = 0f;
                return;
            }
            // The first hit happens only after one full cadence, because the coroutine waits
            // before each Interact, as the log's firstActivation field states.
            StartCoroutine(RunForcedMovingFloorDebrisServer());
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_STARTED"
                + " round=" + gameManager.roundNumber
                + " cadenceSeconds="
                + F(forcedMovingFloorDebrisCadenceSeconds)
                + " firstActivation=after-cadence");
        }
        catch (Exception exception)
        {
            // An exception while starting disables the feature by zeroing the cadence, the same
            // way a wrong side does.
            forcedMovingFloorDebrisCadenceSeconds = 0f;
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_NOT_STARTED"
                + " reason=exception type=" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Server-only cold proof. The target Level/list is owned by the
    /// already-created round; MovingFloor.LateUpdate owns when each
    /// fragment becomes losable. We only issue one convergent Environment
    /// swing per round-owned floor and leave chunk lifetime to the game.
    /// </summary>
    private IEnumerator RunForcedMovingFloorDebrisServer()
    {
        // Runs while playing and the cadence is positive, so zeroing the cadence anywhere ends the
        // loop at its next check. Targets belong to one level and round pair, and cursor marks the
        // next one to hit.
        var targets = new List<ForcedMovingFloorDebrisTarget>(
            MaximumForcedMovingFloorDebrisTargetsPerRound);
        Level scannedLevel = null;
        int scannedRound = -1;
        int cursor = 0;
        while (playing && forcedMovingFloorDebrisCadenceSeconds > 0f)
        {
            // A false result means reading the window threw. The loop waits one cadence and
            // retries without dropping its current scan.
            if (!TryReadForcedMovingFloorDebrisWindow(
                    out Level level,
                    out int roundNumber,
                    out bool activeWindow))
            {
                yield return new WaitForSecondsRealtime(
                    forcedMovingFloorDebrisCadenceSeconds);
                continue;
            }
            if (!activeWindow)
            {
                // Outside an active window the scan is forgotten and the loop polls every frame.
                // The next active window then always rescans, even if it has the same level and
                // round.
                scannedLevel = null;
                scannedRound = -1;
                cursor = 0;
                targets.Clear();
                yield return null;
                continue;
            }
            // A new level object or round number triggers a rescan. If the scan fails, the markers
            // are not updated, so the next pass tries again after one cadence.
            if (level != scannedLevel
                || roundNumber != scannedRound)
            {
                if (!TryCollectForcedMovingFloorDebrisTargets(
                        level,
                        roundNumber,
                        targets))
                {
                    yield return new WaitForSecondsRealtime(
                        forcedMovingFloorDebrisCadenceSeconds);
                    continue;
                }
                scannedLevel = level;
                scannedRound = roundNumber;
                cursor = 0;
            }
            // Once every target is used, the loop idles one cadence per pass until the round or
            // level changes. For example, three targets at a 2 s cadence are hit at about 2, 4 and
            // 6 s, and then the loop only waits.
            if (cursor >= targets.Count)
            {
                yield return new WaitForSecondsRealtime(
                    forcedMovingFloorDebrisCadenceSeconds);
                continue;
            }
            // The cursor advances before the wait. A target is therefore used up even if the round
            // ends during the wait, and TryForceMovingFloorDebrisTarget then reports it as changed
            // instead of hitting it.
            var target = targets[cursor++];
            yield return new WaitForSecondsRealtime(
                forcedMovingFloorDebrisCadenceSeconds);
            TryForceMovingFloorDebrisTarget(in target);
        }
    }

    private bool TryReadForcedMovingFloorDebrisWindow(
        out Level level,
        out int roundNumber,
        out bool activeWindow)
    {
        // The out values start at their inactive defaults, so each early return hands back no
        // level, round -1 and no active window.
        level = null;
        roundNumber = -1;
        activeWindow = false;
        try
        {
            if (!NetMode.PlayableOnline
                || !NetMode.IsServer
                || gameManager == null
                || gameManager.gameState != GameManager.GameState.Playing
                || levelManager == null
                || levelManager.level == null)
            {
                // Returns true with activeWindow false when this is not a playing server round
                // with a loaded level. The caller then resets its scan instead of treating this as
                // an error.
                return true;
            }
            level = levelManager.level;
            roundNumber = gameManager.roundNumber;
            activeWindow = true;
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_FAILED"
                + " stage=window type=" + exception.GetType().Name
                + " outcome=retry");
            // False only on an exception, which the caller treats as retry-after-cadence.
            return false;
        }
    }

    private bool TryCollectForcedMovingFloorDebrisTargets(
        Level level,
        int roundNumber,
        List<ForcedMovingFloorDebrisTarget> targets)
    {
        try
        {
            // Cleared up front and again on exception, so a failed scan never leaves a partial
            // list for the caller to use.
            targets.Clear();
            if (level == null || level.allInteractiveObstacles == null)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_FAILED"
                    + " stage=scan reason=level-or-obstacle-registry-missing"
                    + " outcome=retry");
                return false;
            }

            // Counts every DestructableObstacle under a MovingFloor, including those past the cap,
            // so the log can report truncation.
            int eligible = 0;
            for (int obstacleIndex = 0;
                 obstacleIndex < level.allInteractiveObstacles.Count;
                 obstacleIndex++)
            {
                var obstacle = level.allInteractiveObstacles[obstacleIndex]
                    as DestructableObstacle;
                // Registry entries that are not DestructableObstacle are skipped.
                if (obstacle == null)
                {
                    continue;
                }
                // Explicit floor ancestry is the retail proof gate. Random,
                // default and other non-moving destructibles stay inert.
                var floor = obstacle.GetComponentInParent<MovingFloor>();
                if (floor == null)
                {
                    continue;
                }
                eligible++;
                // Past the cap the loop uses continue rather than break: candidates stop growing
                // but eligible keeps counting, and truncated becomes 1 whenever eligible exceeds
                // the cap.
                if (targets.Count >=
                    MaximumForcedMovingFloorDebrisTargetsPerRound)
                {
                    continue;
                }
                // Stays -1 when the floor array is null or does not contain this floor; otherwise
                // it holds the first matching index.
                int floorIndex = -1;
                if (level.allMovingFloors != null)
                {
                    for (int i = 0;
                         i < level.allMovingFloors.Length;
                         i++)
                    {
                        if (level.allMovingFloors[i] == floor)
                        {
                            floorIndex = i;
                            break;
                        }
                    }
                }
                // Level, round, names and scene path are captured at scan time, so the log can
                // still describe a target whose objects were destroyed later.
                targets.Add(new ForcedMovingFloorDebrisTarget
                {
                    Level = level,
                    RoundNumber = roundNumber,
                    Obstacle = obstacle,
                    ObstacleRegistryIndex = obstacleIndex,
                    ObstacleName = obstacle.name,
                    Floor = floor,
                    FloorFamily = floor is MovingFloorReactive
                        ? "MovingFloorReactive"
                        : "MovingFloor",
                    FloorRegistryIndex = floorIndex,
                    LevelPath = level.gameObject.scene.path
                });
            }
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_ROUND"
                + " round=" + roundNumber
                + " level=" + SanitizeMetricToken(
                    level.gameObject.scene.path)
                + " candidates=" + targets.Count
                + " eligible=" + eligible
                + " truncated="
                + (eligible > MaximumForcedMovingFloorDebrisTargetsPerRound
                    ? 1
                    : 0)
                + " cadenceSeconds="
                + F(forcedMovingFloorDebrisCadenceSeconds));
            return true;
        }
        catch (Exception exception)
        {
            // On exception the list is emptied and false is returned; the caller keeps its old
            // markers and retries after one cadence.
            targets.Clear();
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_FAILED"
                + " stage=scan type=" + exception.GetType().Name
                + " outcome=retry");
            return false;
        }
    }

    private void TryForceMovingFloorDebrisTarget(
        in ForcedMovingFloorDebrisTarget target)
    {
        // -1 for before and after means the hit points were never read; the log prints these
        // defaults for the skipped outcomes.
        int attempts = 0;
        int before = -1;
        int after = -1;
        bool destroyed = false;
        string outcome = "not-run";
        try
        {
            // Revalidates first, because a full cadence passed since the scan. The round must be
            // the same one in Playing state on the same Level object.
            if (gameManager == null
                || gameManager.gameState != GameManager.GameState.Playing
                || levelManager == null
                || levelManager.level != target.Level
                || gameManager.roundNumber != target.RoundNumber)
            {
                outcome = "round-or-level-changed";
            }
            else if (target.Obstacle == null
                || target.Floor == null)
            {
                outcome = "target-destroyed";
            }
            else if (target.Obstacle
                    .GetComponentInParent<MovingFloor>()
                != target.Floor)
            {
                outcome = "ancestor-changed";
            }
            else if (!target.Obstacle.gameObject.activeSelf)
            {
                before = target.Obstacle.hitsLeft;
                after = before;
                destroyed = true;
                outcome = "already-inactive";
            }
            else
            {
                before = target.Obstacle.hitsLeft;
                // Interacts with Environment cause at most 8 times and stops as soon as the object
                // deactivates. If it is still active after 8 calls, the outcome is
                // bounded-undestroyed.
                while (target.Obstacle.gameObject.activeSelf
                       && attempts < 8)
                {
                    attempts++;
                    PlayableOnlineWorldReplication.Interact(
                        target.Obstacle,
                        Vector2.right,
                        PlayableOnlineWorldReplication.InteractionCause
                            .Environment);
                }
                after = target.Obstacle.hitsLeft;
                destroyed = !target.Obstacle.gameObject.activeSelf;
                outcome = destroyed
                    ? "destroyed"
                    : "bounded-undestroyed";
            }
        }
        catch (Exception exception)
        {
            // The exception type goes into the outcome. The after-state read may itself throw, in
            // which case after is -1 and destroyed is false.
            outcome = "exception-" + exception.GetType().Name;
            try
            {
                if (target.Obstacle != null)
                {
                    after = target.Obstacle.hitsLeft;
                    destroyed = !target.Obstacle.gameObject.activeSelf;
                }
            }
            catch (Exception)
            {
                after = -1;
                destroyed = false;
            }
        }
        // Logging has its own try with an empty catch, so a failure while building the message
        // cannot escape into the coroutine and end the loop.
        try
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE round="
                + target.RoundNumber
                + " level="
                + SanitizeMetricToken(target.LevelPath)
                + " obstacleFamily=InteractiveObstacle obstacleIndex="
                + target.ObstacleRegistryIndex
                + " obstacleName="
                + SanitizeMetricToken(target.ObstacleName)
                + " floorFamily=" + target.FloorFamily
                + " floorIndex=" + target.FloorRegistryIndex
                + " attempts=" + attempts
                + " hitsBefore=" + before
                + " hitsAfter=" + after
                + " destroyed=" + (destroyed ? 1 : 0)
                + " outcome=" + outcome
                + " endpoint=WorldReplication.Interact>"
                + "DestructableObstacle.Interact>TakeDamage"
                + " cause=Environment cadenceSeconds="
                + F(forcedMovingFloorDebrisCadenceSeconds)
                + " snapshotHz=" + configuredSnapshotRateHz);
        }
        catch (Exception)
        {
        }
    }

    private IEnumerator EnableClientInput()
    {
        // Uses real time, so a changed time scale does not stretch or shrink the
        // ReadyTimeoutSeconds wait for Rewired.
        float waitStarted = Time.realtimeSinceStartup;
        while (!ReInput.isReady
               && Time.realtimeSinceStartup - waitStarted < ReadyTimeoutSeconds)
        {
            yield return null;
        }
        // If Rewired is still not ready after the timeout, or player 0 is missing, FailClosed is
        // called and local input stays off.
        if (!ReInput.isReady)
        {
            FailClosed("rewired-not-ready");
            yield break;
        }
        var player = ReInput.players.GetPlayer(0);
        if (player == null)
        {
            FailClosed("rewired-player-zero-missing");
            yield break;
        }
        // The original routing of player 0 is captured only once: its owner, its keyboard flag and
        // the enabled state of each map in the two keyboard categories. A repeat call cannot
        // overwrite it with states that were already enabled.
        if (!rewiredInputRoutingCaptured)
        {
            rewiredInputOwner = player;
            rewiredHadKeyboard = player.controllers.hasKeyboard;
            rewiredMapSnapshots.Clear();
            foreach (ControllerMap map in player.controllers.maps.GetAllMaps())
            {
                if (map.categoryId == SettingsManager.Rewired_MapID_Keyboard_One
                    || map.categoryId == SettingsManager.Rewired_MapID_Keyboard_Two)
                {
                    rewiredMapSnapshots.Add(
                        new RewiredMapSnapshot { Map = map, Enabled = map.enabled });
                }
            }
            rewiredInputRoutingCaptured = true;
        }
        // Both keyboard map categories are enabled and the keyboard is assigned, so the single
        // local player 0 receives keyboard input whatever its prior setup was.
        player.controllers.maps.SetMapsEnabled(
            true,
            SettingsManager.Rewired_MapID_Keyboard_One);
        player.controllers.maps.SetMapsEnabled(
            true,
            SettingsManager.Rewired_MapID_Keyboard_Two);
        player.controllers.hasKeyboard = true;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_LOCAL_INPUT_READY slot="
            + runtime.LocalSlot
            + " rewiredPlayer=0 keyboardMaps="
            + SettingsManager.Rewired_MapID_Keyboard_One
            + ","
            + SettingsManager.Rewired_MapID_Keyboard_Two);
    }

    /// <summary>
    /// Returns false on the first refusal: frozen team mismatch, a bad sudden-death value, or any
    /// slot's invalid cast, hat, shell or team. Settings written before a refusal stay as written.
    /// NetRoster is published only after every seat passes.
    /// </summary>
    private bool ConfigureMatch(SettingsManager settingsManager, GameManager gameManager)
    {
        // A new MatchSettings instance replaces the current one. A reference stored earlier by
        // CaptureSettings keeps pointing at the previous object.
        settingsManager.MatchSettings = new MatchSettings();
        settingsManager.showcaseMode = false;
        settingsManager.trailerMode = false;
        // The active team count MUST be the one the server captured at
        // launch (frozen in OnlineFrozenTeams). If it disagrees with the
        // custom game, the match is refused.
        if (!OnlineFrozenTeams.IsPublished
            || OnlineFrozenTeams.TeamCount != customGame.TeamCount)
        {
            return false;
        }
        settingsManager.teamCount = OnlineFrozenTeams.TeamCount;
        settingsManager.matchType = SettingsManager.MatchType.DeathMatch;
        // Victory condition index 1 is selected when teamMatch is set, otherwise 0.
        settingsManager.SelectVictoryCondition(
            settingsManager.teamMatch
                ? 1
                : 0);
        // Every session actor becomes a human seat and no bots are added, so numPlayers equals the
        // session actor count.
        int actorCount = runtime.SessionActorCount;
        settingsManager.numPlayers = actorCount;
        settingsManager.numBots = 0;
        settingsManager.MatchSettings.includeTutorial = false;
        // The team comes from the FROZEN server table, never from the
        // game's own autobalancer: a re-balance here would split them.
        settingsManager.MatchSettings.autoBalance = false;
        settingsManager.MatchSettings.canRetrieveDiscs = true;
        settingsManager.MatchSettings.canThrowDiscs = true;
        // Powerups drop only where the authority policy enables them; the
        // drop mask then comes from the online replication policy.
        bool authoritative = OnlinePowerupAuthorityPolicy
            .ShouldEnableAuthoritativePowerups(NetMode.IsServer);
        // A side that is not authoritative gets a drop mask of 0, so no powerup drops are enabled
        // there. The authoritative side gets the mask resolved from team match and team revives.
        settingsManager.MatchSettings.availablePowerups =
            (PowerupType)(authoritative
                ? OnlinePowerupReplicationPolicy.ResolveOnlineDropMask(
                    settingsManager.teamMatch,
                    settingsManager.MatchSettings.teamRevives)
                : 0);
        Debug.Log(
            "[SOLVEDEXNet] ONLINE_POWERUP_AUTHORITY"
            + " side=" + SideName()
            + " enabled=" + (authoritative ? 1 : 0)
            + " mask="
            + ((int)settingsManager.MatchSettings.availablePowerups));
        settingsManager.MatchSettings.homingEnabled = false;
        var effective = settingsManager.MatchSettings;
        Debug.Log(
            "[SOLVEDEXNet] ONLINE_MATCH_SETTINGS"
            + " side=" + SideName()
            + " powerups="
            + ((int)effective.availablePowerups)
            + " spawnFreq=" + effective.powerupSpawnFrequency
            + " friendlyFire=" + (effective.friendlyFire ? 1 : 0)
            + " knockback=" + (effective.discsHaveKnockback ? 1 : 0)
            + " steal=" + (effective.canStealOpponentDiscs ? 1 : 0)
            + " dashDisarms=" + (effective.dashDisarmsOpponents ? 1 : 0)
            + " swap=" + (effective.canSwapDiscs ? 1 : 0)
            + " deadDiscsPublic=" + (effective.deadDiscsArePublic ? 1 : 0)
            + " edgeProtection=" + effective.edgeProtection
            + " homing=" + (effective.homingEnabled ? 1 : 0)
            + " matchLength=" + effective.matchLength
            + " customMaps=" + (effective.useCustomMapsForDeathmatch ? 1 : 0)
            + " disabledLevels="
            + effective.GetDisabledLevelPaths(SettingsManager.MatchType.DeathMatch).Count);
        // B6 proof only: the server launcher may shorten Sudden Death.
        // Unset/blank is a no-op; finite and bounded when present.
        string b6Seconds = Environment.GetEnvironmentVariable(
            B6SuddenDeathSecondsEnvironment);
        // A missing or empty variable keeps the default sudden death time. Any value must parse
        // with invariant culture and lie in [0.5, 600] seconds, or the whole configure is refused.
        // For example, "2.5" gives 2.5 s, while "2,5" fails to parse.
        if (!string.IsNullOrEmpty(b6Seconds))
        {
            if (!float.TryParse(
                    b6Seconds,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float seconds)
                || float.IsNaN(seconds)
                || float.IsInfinity(seconds)
                || seconds < 0.5f
                || seconds > 600f)
            {
                return false;
            }
            settingsManager.MatchSettings.suddenDeathTime = seconds;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_B6_SUDDEN_DEATH_CONFIG"
                + " side=" + SideName()
                + " seconds=" + F(seconds)
                + " proofOnly=1");
        }
        // The match score goal comes from the accepted custom game snapshot.
        settingsManager.matchScoreGoal = customGame.ScoreGoal;
        var seats = new List<NetRoster.Seat>(actorCount);
        // The seat corps table is cleared once, immediately before the
        // roster setup below fills it again.
        OnlineSeatCorps.OublierLeMatchAuRosterNeuf("roster-neuf");
        for (int slot = 0; slot < actorCount; slot++)
        {
            int castIndex = customGame.GetCastIndex(slot);
            int hatIndex = customGame.GetHatIndex(slot);
            // A cast index outside the catalog, a null catalog entry or an undefined hat value
            // refuses the whole roster. Seats noted in OnlineSeatCorps for earlier slots remain
            // recorded.
            if (castIndex < 0
                || castIndex >= gameManager.characters.Length
                || gameManager.characters[castIndex] == null
                || !Enum.IsDefined(typeof(HatType), hatIndex))
            {
                return false;
            }
            var shell = Refonte.Hermes.HermesCastShells.ResolveShell(
                gameManager.characters[castIndex]);
            // A null shell or a stub shell for any slot refuses the roster, after logging the slot
            // and its cast index.
            if (shell == null || Refonte.Hermes.HermesCastShells.IsStub(shell))
            {
                Debug.LogError(
                    "[SOLVEDEXNet] PLAYABLE_ROSTER_SHELL_MISSING"
                    + " side=" + SideName()
                    + " slot=" + slot
                    + " castIndex=" + castIndex
                    + " — aucune coquille (ni celle du siège,"
                    + " ni le défaut) : roster refusé.");
                return false;
            }
            MatchmadeSeatLoadoutV26 seatLoadout =
                OnlineMatchmadeLoadouts.Get(slot);
            HatType seatHat = (HatType)hatIndex;
            // For a matchmade game, a loadout that was not served is only logged. The seat still
            // uses the snapshot's hat index and whatever loadout Get returned.
            if (!seatLoadout.Servi && customGame.Matchmade)
            {
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_SEAT_LOADOUT_UNAVAILABLE"
                    + " side=" + SideName()
                    + " slot=" + slot
                    + " cause=non-servi-ou-refuse-localement"
                    + " confirmationDistante=non-disponible"
                    + " chapeau=index-autoritaire-du-snapshot");
            }
            // Each seat uses the slot as player ID and Rewired ID 0, and is marked as driven by
            // the network. The hat override forces the hat from the snapshot.
            var seat = new NetRoster.Seat
            {
                playerID = slot,
                team = OnlineFrozenTeams.GetTeamAssignment(slot),
                playerType = PlayerType.Human,
                rewiredID = 0,
                character = shell,
                equippedHat = seatHat,
                overrideEquippedHat = true,
                networkDriven = true,
                loadout = seatLoadout
            };
            // The frozen team table and the custom game must agree on every slot's team; any
            // mismatch refuses the match.
            if (seat.team != customGame.GetTeamAssignment(slot))
            {
                return false;
            }
            seats.Add(seat);
            OnlineSeatCorps.NoterLeSiege(slot, castIndex, shell);
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_ROSTER_APPLIED"
                + " side=" + SideName()
                + " slot=" + slot
                + " castIndex=" + castIndex
                + " characterType=" + shell.characterType
                + " shell=" + shell.name
                + " hatIndex=" + hatIndex
                + " hat=" + seatHat
                + " team=" + seat.team
                + " teamCount=" + settingsManager.teamCount
                + " loadout=" + seatLoadout);
        }
        // Every seat's shells are preloaded and the content loading is
        // opened with the same ready timeout.
        OnlineSeatCorps.PrechargerLesReplis("roster-configure");
        OnlineSeatCorps.OuvrirLeChargement("roster-configure", ReadyTimeoutSeconds);
        // Published last, so a refused configure never leaves a partial seat list or forced map in
        // NetRoster.
        NetRoster.ForcedLevelPath = selectedMap.Path;
        NetRoster.Pending = seats;
        return true;
    }

    /// <summary>
    /// A rejoiner has no replicated level. Expand the server's public
    /// character indexes into shells and open their content loading.
    /// </summary>
    private bool PrepareRejoinContent()
    {
        // Unlike ConfigureMatch, bad slots are skipped rather than refused, so content loading
        // still opens for the valid seats. The loading window is 60 seconds, and any exception
        // returns false.
        try
        {
            OnlineSeatCorps.OublierLeMatchAuRosterNeuf("retour-attente");
            int seats = 0;
            for (int slot = 0; slot < runtime.SessionActorCount; slot++)
            {
                int castIndex = customGame.GetCastIndex(slot);
                if (castIndex < 0
                    || castIndex >= gameManager.characters.Length
                    || gameManager.characters[castIndex] == null)
                {
                    continue;
                }
                var shell = Refonte.Hermes.HermesCastShells.ResolveShell(
                    gameManager.characters[castIndex]);
                if (shell == null
                    || Refonte.Hermes.HermesCastShells.IsStub(shell))
                {
                    continue;
                }
                OnlineSeatCorps.NoterLeSiege(slot, castIndex, shell);
                seats++;
            }
            OnlineSeatCorps.PrechargerLesReplis("retour-attente");
            bool proofOpened = OnlineSeatCorps.OuvrirLeChargement(
                "retour-attente",
                60d);
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_REJOIN_CONTENT_PREPARED slot="
                + runtime.LocalSlot
                + " seats=" + seats + "/" + runtime.SessionActorCount
                + " chargementOuvert=" + (proofOpened ? 1 : 0));
            // True only when every session actor got a usable shell; whether the loading opened
            // does not affect the result. For example, 4 actors with one stub shell give seats 3/4
            // and false.
            return seats == runtime.SessionActorCount;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_REJOIN_CONTENT_DEGRADED slot="
                + runtime.LocalSlot
                + " exception=" + exception.GetType().Name
                + " message=" + exception.Message
                + " action=contenu-a-l-invitation");
            return false;
        }
    }

    private void CaptureSettings(SettingsManager settingsManager)
    {
        // One-shot: the first call wins and later calls return here, so the snapshot keeps the
        // values that were in place before any later change.
        if (settingsSnapshotCaptured)
        {
            return;
        }
        settingsSnapshotOwner = settingsManager;
        // The MatchSettings reference is kept, not copied. The listed fields are also copied one
        // by one, so their values survive even if that object is later changed.
        settingsSnapshot.MatchSettingsInstance =
            settingsManager.MatchSettings;
        settingsSnapshot.ShowcaseMode = settingsManager.showcaseMode;
        settingsSnapshot.TrailerMode = settingsManager.trailerMode;
        settingsSnapshot.TeamCount = settingsManager.teamCount;
        settingsSnapshot.MatchType = settingsManager.matchType;
        settingsSnapshot.MatchScoreGoal = settingsManager.matchScoreGoal;
        settingsSnapshot.NumBots = settingsManager.numBots;
        settingsSnapshot.NumPlayers = settingsManager.numPlayers;
        settingsSnapshot.TieBreaker = settingsManager.tieBreaker;
        settingsSnapshot.IncludeTutorial =
            settingsManager.MatchSettings.includeTutorial;
        settingsSnapshot.AutoBalance = settingsManager.MatchSettings.autoBalance;
        settingsSnapshot.CanRetrieveDiscs =
            settingsManager.MatchSettings.canRetrieveDiscs;
        settingsSnapshot.CanThrowDiscs =
            settingsManager.MatchSettings.canThrowDiscs;
        settingsSnapshot.AvailablePowerups =
            settingsManager.MatchSettings.availablePowerups;
        settingsSnapshot.DeathMatchVictory =
            settingsManager.MatchSettings.victoryConditionDeathMatch;
        settingsSnapshot.TeamVictory =
            settingsManager.MatchSettings.victoryConditionTeamUp;
        settingsSnapshot.GoldenVictory =
            settingsManager.MatchSettings.victoryConditionGoldenFrisbee;
        settingsSnapshot.SuddenDeathTime =
            settingsManager.MatchSettings.suddenDeathTime;
        settingsSnapshotCaptured = true;
        Debug.Log(
            "[SOLVEDEXNet] ONLINE_MATCH_SETTINGS_CAPTURED"
            + " side=" + SideName());
    }
}
