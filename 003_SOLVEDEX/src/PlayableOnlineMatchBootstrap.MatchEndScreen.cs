/*
 * Runs on an online client when the server ends a round or match, and turns the authoritative
 * score frame into local menus. PresentAuthoritativeRoundScore freezes and covers the round,
 * writes the server scores into the game manager, and cleans up. It then either leaves the score
 * to the menu-less lobby UI or pushes the RoundEnd menu. When a capture directory is set, it waits
 * until the score rows match the snapshot before taking a screenshot. On a completed match it arms
 * a static gate with a realtime deadline, which PresentOnlineMatchEndScreen uses to swap RoundEnd
 * for MatchEnd; failure, ReleaseOnlineMatchEndScreen or the timeout clears the gate. The remaining
 * methods request one-off screenshots of a moving disc or of selected world-state events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Coroutine whose step order matters: the flags and the cover watchdog are set before the
    /// first yield, so a wipe that stalls is still caught, and clientRoundTransitionCovered turns
    /// true only after CleanUpRound has run.
    /// </summary>
    IEnumerator PresentAuthoritativeRoundScore(uint snapshotTick, PlayableOnlineEventFrame roundEndEvent, PlayableOnlineMatchFrame scoreFrame, bool matchComplete)
    {
        clientRoundEndPresented = true;
        clientRoundTransitionCovered = false;
        ArmRoundTransitionCoverWatchdog();
        gameManager.PauseRecording();
        // The round number comes from the server frame before any row is written, so the scores
        // land under the authoritative round.
        gameManager.roundNumber = scoreFrame.RoundNumber;
        for (int seat = 0; seat < runtime.SessionActorCount; seat++)
        {
            // Each seat from 0 to SessionActorCount-1 gets its server score written into the row
            // that ResolveClientWinnerRowId picks for it.
            int rowId = ResolveClientWinnerRowId(seat);
            WriteMirroredScore(gameManager, rowId, seat, in scoreFrame);
        }
        // Only a mid-match round end freezes time and plays the wipe-in; a completed match skips
        // the wipe but still reaches the Menu state and the time-scale reset below.
        if (!matchComplete)
        {
            // A time scale of 0 halts simulation while the wipe covers the screen; it is set back
            // to 1 a few lines down in both branches.
            if (TimeKeeper.InstanceExists) TimeKeeper.Instance.SetTimeScale(0f);
            gameManager.gameState = GameManager.GameState.Menu;
            if (AudioManager.InstanceExists) AudioManager.Instance.StopAllWorldSounds();
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_TRANSITION_COVER_BEGIN slot=" + runtime.LocalSlot + " round=" + scoreFrame.RoundNumber);
            yield return StartCoroutine(gameManager.PlayRoundTransitionWipeIn());
        }
        gameManager.gameState = GameManager.GameState.Menu;
        if (TimeKeeper.InstanceExists) TimeKeeper.Instance.SetTimeScale(1f);
        if (uiManager != null)
        {
            uiManager.DisableGameplayCanvas();
        }
        // Cleanup runs only once the wipe has covered the screen, so the teardown is not visible.
        gameManager.CleanUpRound();
        clientRoundTransitionCovered = true;
        DisarmRoundTransitionCoverWatchdog();
        Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_TRANSITION_COVER_COMPLETE slot=" + runtime.LocalSlot + " round=" + scoreFrame.RoundNumber + " matchComplete=" + (matchComplete ? 1 : 0) + " cleanup=termine levelFollow=autorise");
        // Waits one frame so the cleanup settles, then checks again, because the bootstrap may
        // have begun stopping or lost its UI manager during that frame.
        yield return null;
        if (stopping || uiManager == null) yield break;

        var roundEnd = uiManager.GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
        if (roundEnd == null)
        {
            // A missing RoundEnd menu goes to FailClosed instead of silently skipping the score
            // screen.
            FailClosed("round-score-menu-missing");
            yield break;
        }
        // Only a client on the final round arms the gate. This happens before the legacy-menu
        // check, so the gate stays armed even when the score is shown by another UI.
        if (matchComplete && NetMode.IsClient)
        {
            OnlineMatchIdentity.PublishAtMatchEnd(PlayableOnlineNetworkSummaryContext.HostedMatchBase, consumedRematchEpoch);
            onlineMatchEndGateArmed = true;
            // The deadline is counted in realtime, so the zero time scale set above does not stop
            // it.
            ArmOnlineMatchEndScreenTimeout();
            roundEnd.ArmOnlineMatchEndContinue();
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_END_SCREEN_ARMED slot=" + runtime.LocalSlot + " round=" + scoreFrame.RoundNumber + " winner=" + scoreFrame.WinnerSlot);
        }

        // Captures the top menu so RoundEnd is not pushed a second time when it is already
        // current.
        UIMenuBase replacedMenu = uiManager.GetCurrentMenu();
        bool restoreLocalPresentation = false;
        // Menu-less online lobby composes the score within its own canvas.
        if (!OnlineSessionPresentation.LegacyMenusMayBeShown)
        {
            // In menu-less mode the coroutine ends here, so no screenshot is ever taken on this
            // path.
            clientRoundScorePresentationDelegated = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SCORE_UI_SUPPRESSED slot=" + runtime.LocalSlot + " round=" + scoreFrame.RoundNumber
                + " matchComplete=" + (matchComplete ? 1 : 0) + " gate=" + (onlineMatchEndGateArmed ? "arme" : "inactif")
                + " raison=presentation-appartient-a-une-autre-ui");
            yield break;
        }
        if (replacedMenu == null || replacedMenu.MenuID != UIMenuBase.MenuType.RoundEnd)
        {
            try
            {
                uiManager.PushMenu(roundEnd, true);
            }
            catch (Exception exception)
            {
                // If the push throws, the gate is disarmed and the menu is cleaned up and hidden.
                // Each step sits in its own try, so one failing step does not skip the next, and
                // the session keeps running without the score screen.
                onlineMatchEndGateArmed = false;
                clientRoundScorePresentationDegraded = true;
                restoreLocalPresentation = true;
                try { roundEnd.Cleanup(); }
                catch (Exception cleanupException) { Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SCORE_UI_CLEANUP_FAILED slot=" + runtime.LocalSlot + " type=" + cleanupException.GetType().Name + " message=" + cleanupException.Message); }
                try { roundEnd.gameObject.SetActive(false); }
                catch (Exception deactivateException) { Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SCORE_UI_DEACTIVATE_FAILED slot=" + runtime.LocalSlot + " type=" + deactivateException.GetType().Name + " message=" + deactivateException.Message); }
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SCORE_UI_FAILED slot=" + runtime.LocalSlot + " round=" + scoreFrame.RoundNumber + " matchComplete=" + (matchComplete ? 1 : 0) + " type=" + exception.GetType().Name + " message=" + exception.Message + " site=" + FormatExceptionSite(exception, 3) + " session=continuing");
            }
        }
        if (restoreLocalPresentation)
        {
            yield break;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SCORE_UI_PRESENTED slot=" + runtime.LocalSlot
            + " snapshotTick=" + snapshotTick + " eventId=" + roundEndEvent.EventId
            + " round=" + scoreFrame.RoundNumber
            + " score=" + FormatScores(in scoreFrame, runtime.SessionActorCount)
            + " winner=" + scoreFrame.WinnerSlot + " ui=UIMenuRoundEnd");

        // B6 validates the score UI/authority, not the joint transition.
        // The direct score mode must capture the actual scoreboard.
        if (captureDirectory != null)
        {
            // Let RectTransform/CanvasGroup rebuilds, authoritative score count/value
            // rebinding and sprite assignment reach a frame boundary. Only the unmodified
            // captured raster is allowed to gate the proof, and the gate has a real timeout.
            int stableFrames = 0;
            // Capture rules: no check counts before 0.75 s, the loop gives up at 3.75 s, and the
            // UI must stay stable for 0.4 s before frames start counting. Example: stable from
            // t=0.75 on, the frames at t≥1.15 count 1, 2, 3 and the loop exits; one unstable frame
            // resets both the timer and the count.
            float stableSince = -1f;
            float stableNotBefore = Time.realtimeSinceStartup + 0.75f;
            float stableDeadline = Time.realtimeSinceStartup + 4f - 0.25f;
            while (stableFrames < 3 && Time.realtimeSinceStartup < stableDeadline)
            {
                bool stable = Time.realtimeSinceStartup >= stableNotBefore && IsScoreUiStable(roundEnd, scoreFrame);
                if (!stable)
                {
                    stableSince = -1f;
                    stableFrames = 0;
                }
                else
                {
                    if (stableSince < 0f) stableSince = Time.realtimeSinceStartup;
                    stableFrames = Time.realtimeSinceStartup - stableSince >= 0.4f ? stableFrames + 1 : 0;
                }
                yield return new WaitForEndOfFrame();
            }
            // Checks again after the loop, because the loop may have ended on the deadline, or the
            // UI may have changed during its last end-of-frame wait.
            if (stableFrames < 3 || !IsScoreUiStable(roundEnd, scoreFrame))
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_SCORE_UI_DIAGNOSTIC " + DescribeScoreUiState(roundEnd, scoreFrame));
                FailClosed("score-capture-ui-not-stable");
                yield break;
            }
            int pid = GetCurrentProcessId();
            // Forces a layout rebuild and waits one more frame. Any change that appears after this
            // final rebuild fails as a transition race rather than producing a mismatched capture.
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            if (!IsScoreUiStable(roundEnd, scoreFrame)) { FailClosed("score-capture-transition-race"); yield break; }
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SCORE_UI_STABLE slot=" + runtime.LocalSlot + " pid=" + pid + " snapshotTick=" + snapshotTick + " eventId=" + roundEndEvent.EventId + " round=" + scoreFrame.RoundNumber + " score=" + FormatScores(in scoreFrame, runtime.SessionActorCount) + " stableFrames=" + stableFrames + " pixels=unmodified");
            // The file name holds slot, process id, event id and round, so captures from several
            // client processes in one directory do not overwrite each other.
            string path = Path.Combine(captureDirectory, "score-client-slot" + runtime.LocalSlot + "-pid" + pid + "-event" + roundEndEvent.EventId + "-round" + scoreFrame.RoundNumber + ".png");
            ScreenCapture.CaptureScreenshot(path);
            // The counter tracks screenshot requests, not files confirmed on disk.
            capturesRequested++;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SCORE_CAPTURE_REQUESTED slot=" + runtime.LocalSlot + " pid=" + pid + " eventId=" + roundEndEvent.EventId + " round=" + scoreFrame.RoundNumber + " stableFrames=" + stableFrames + " path=" + path);
        }
    }

    /// <summary>
    /// Restarted both when the round score arms the gate and when MatchEnd is pushed, so each
    /// screen gets the full timeout from its own start.
    /// </summary>
    static void ArmOnlineMatchEndScreenTimeout()
    {
        onlineMatchEndScreenDeadline = Time.realtimeSinceStartup + OnlineMatchEndScreenTimeoutSeconds;
    }

    /// <summary>
    /// True from arming until any release path clears the flag, whatever menu is on screen.
    /// </summary>
    public static bool OnlineMatchEndAwaitsPresentation
    {
        get { return onlineMatchEndGateArmed; }
    }

    // La promesse du gate : tant qu'il est armé ET que la fin de partie est encore
    // à l'écran, le houspillage garde ses distances.
    public static bool OnlineMatchEndScreenHoldsLobby
    {
        get
        {
            // Narrower than OnlineMatchEndAwaitsPresentation: it also needs a UIManager whose top
            // menu is RoundEnd or MatchEnd, so once the player leaves those screens the lobby is
            // no longer held.
            if (!onlineMatchEndGateArmed || !UIManager.InstanceExists) return false;
            UIMenuBase current = UIManager.Instance.GetCurrentMenu();
            if (current == null) return false;
            return current.MenuID == UIMenuBase.MenuType.RoundEnd
                || current.MenuID == UIMenuBase.MenuType.MatchEnd;
        }
    }

    public static bool ReleaseOnlineMatchEndScreenIfTimedOut()
    {
        // Does nothing until the gate is armed and the latest deadline has passed; it returns true
        // only on the call that actually releases the screen.
        if (!onlineMatchEndGateArmed || Time.realtimeSinceStartup < onlineMatchEndScreenDeadline)
        {
            return false;
        }
        ReleaseOnlineMatchEndScreen("timeout");
        return true;
    }

    /// <summary>
    /// Any failure here disarms the gate: no instance, not a playable online client, or a failed
    /// presentation. A screen that never appeared therefore cannot hold the lobby.
    /// </summary>
    public static bool TryPresentOnlineMatchEnd(Texture replayTexture)
    {
        PlayableOnlineMatchBootstrap bootstrap = Instance;
        if (bootstrap != null && NetMode.IsClient && NetMode.PlayableOnline
            && bootstrap.PresentOnlineMatchEndScreen(replayTexture))
        {
            return true;
        }
        onlineMatchEndGateArmed = false;
        return false;
    }

    bool PresentOnlineMatchEndScreen(Texture replayTexture)
    {
        // Proceeds only if the gate is still armed, which only a completed-match round score on a
        // client does.
        if (stopping || uiManager == null || gameManager == null || runtime == null || !onlineMatchEndGateArmed)
        {
            return false;
        }
        // Menu-less online lobby composes the MatchEnd within its own canvas. Never push onto a (possibly inert) menu chain.
        if (!OnlineSessionPresentation.LegacyMenusMayBeShown)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_END_UI_SUPPRESSED slot=" + runtime.LocalSlot + " raison=presentation-appartient-a-une-autre-ui");
            // Returning false makes TryPresentOnlineMatchEnd disarm the gate in menu-less mode.
            return false;
        }
        var matchEnd = uiManager.GetMenu(UIMenuBase.MenuType.MatchEnd) as UIMenuMatchEnd;
        // Ranks are derived before any menu changes, so a rank failure leaves the screen
        // untouched.
        if (matchEnd == null || !TryWriteOnlineMatchEndRanks())
        {
            return false;
        }
        PlayableOnlineMatchAwardFrameV19 awards;
        // Awards are taken from the runtime by TryConsumeMatchAwards and used only if their actor
        // count matches the session; a mismatch is treated like no awards.
        bool hasAwards = runtime.TryConsumeMatchAwards(out awards) && awards.ActorCount == runtime.SessionActorCount;
        if (!hasAwards)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_UNAVAILABLE slot=" + runtime.LocalSlot + " actors=" + runtime.SessionActorCount + " podium=shown tiles=empty");
        }
        UIMenuBase replaced = uiManager.GetCurrentMenu();
        // RoundEnd is popped so MatchEnd replaces it instead of stacking on top; any other top
        // menu stays in place.
        if (replaced != null && replaced.MenuID == UIMenuBase.MenuType.RoundEnd)
        {
            uiManager.PopMenu(true);
        }
        if (uiManager.eventSystem != null) uiManager.eventSystem.sendNavigationEvents = true;
        // Falls back in order: a presentation with server awards, then one without awards. It
        // fails only when both refuse.
        bool presented = hasAwards && matchEnd.TryArmOnlinePresentation(in awards);
        if (!presented && hasAwards)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_UI_REJECTED slot=" + runtime.LocalSlot + " matchEventId=" + awards.MatchEventId + " podium=shown tiles=empty");
        }
        if (!presented)
        {
            presented = matchEnd.TryArmOnlinePresentationWithoutAwards(runtime.SessionActorCount);
        }
        if (!presented)
        {
            return false;
        }
        try
        {
            uiManager.PushMenu(matchEnd, true);
        }
        catch (Exception exception)
        {
            // Same recovery as the round-score push: disarm the gate, clean up and hide the menu,
            // each step guarded on its own, then report failure to the caller.
            onlineMatchEndGateArmed = false;
            try { matchEnd.Cleanup(); }
            catch (Exception cleanupException) { Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_END_UI_CLEANUP_FAILED slot=" + runtime.LocalSlot + " type=" + cleanupException.GetType().Name + " message=" + cleanupException.Message); }
            try { matchEnd.gameObject.SetActive(false); }
            catch (Exception deactivateException) { Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_END_UI_DEACTIVATE_FAILED slot=" + runtime.LocalSlot + " type=" + deactivateException.GetType().Name + " message=" + deactivateException.Message); }
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_END_UI_FAILED slot=" + runtime.LocalSlot + " type=" + exception.GetType().Name + " message=" + exception.Message);
            return false;
        }
        // The timeout and background are set only after the push succeeds.
        ArmOnlineMatchEndScreenTimeout();
        matchEnd.SetBackgroundTexture(replayTexture);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_END_UI_PRESENTED slot=" + runtime.LocalSlot + " actors=" + runtime.SessionActorCount
            + " matchEventId=" + (hasAwards ? awards.MatchEventId : 0)
            + " winner=" + (gameManager.matchWinners != null && gameManager.matchWinners.Count == 1 ? gameManager.matchWinners[0] : -1)
            + " ranks=" + FormatOnlineMatchEndRanks()
            + " awards=" + (hasAwards ? "server-v19" : "empty-fallback")
            + " progression=skipped ui=UIMenuMatchEnd");
        return true;
    }

    /// <summary>
    /// Requires a supported player count, a score table and exactly one authoritative winner. In a
    /// team match no ranks are written; it only checks that the winning team has a score entry.
    /// </summary>
    bool TryWriteOnlineMatchEndRanks()
    {
        int actorCount = runtime.SessionActorCount;
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || gameManager.matchScores == null
            || gameManager.matchWinners == null || gameManager.matchWinners.Count != 1)
        {
            return false;
        }

        if (SettingsManager.InstanceExists && SettingsManager.Instance.teamMatch)
        {
            MatchScore teamScore;
            return gameManager.matchScores.TryGetValue(gameManager.matchWinners[0], out teamScore) && teamScore != null;
        }

        // In free-for-all every seat must have a non-null score, and one missing seat aborts the
        // whole write.
        int[] scores = new int[actorCount];
        for (int seat = 0; seat < actorCount; seat++)
        {
            MatchScore seatScore;
            if (!gameManager.matchScores.TryGetValue(seat, out seatScore) || seatScore == null) return false;
            scores[seat] = seatScore.Total;
        }
        int[] ranks = OnlineMatchRankPolicy.RanksFromNetScores(scores);
        // Ranks are written only after the guard accepts that the server's winner holds first
        // rank, so a rejected ranking leaves the existing Rank values unchanged.
        if (!OnlineMatchEndPresentationGuard.TryEnsureAuthoritativeWinnerHasFirstRank(ranks, gameManager.matchWinners[0])) return false;
        for (int seat = 0; seat < actorCount; seat++) gameManager.matchScores[seat].Rank = ranks[seat];
        return true;
    }

    /// <summary>
    /// Joins the ranks in seat order with dashes, using -1 for a missing seat; for example ranks 1,
    /// 3, 2 give "1-3-2".
    /// </summary>
    string FormatOnlineMatchEndRanks()
    {
        StringBuilder builder = new StringBuilder(DiscSampleRingPrewarmCount);
        for (int seat = 0; seat < runtime.SessionActorCount; seat++)
        {
            if (seat > 0) builder.Append('-');
            MatchScore score;
            builder.Append(gameManager.matchScores.TryGetValue(seat, out score) && score != null ? score.Rank : -1);
        }
        return builder.ToString();
    }

    // Tolère d'être appelé plusieurs fois et hors session.
    public static void ReleaseOnlineMatchEndScreen(string reason)
    {
        // The gate is cleared first and in every case, so repeated calls or calls with no
        // UIManager still disarm it. At most one menu is popped, and only when it is RoundEnd or
        // MatchEnd.
        onlineMatchEndGateArmed = false;
        if (!UIManager.InstanceExists) return;
        UIManager ui = UIManager.Instance;
        UIMenuBase current = ui.GetCurrentMenu();
        if (current != null && (current.MenuID == UIMenuBase.MenuType.MatchEnd
            || current.MenuID == UIMenuBase.MenuType.RoundEnd))
        {
            ui.PopMenu(true);
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_END_SCREEN_RELEASED reason=" + reason);
    }

    bool IsScoreUiStable(UIMenuRoundEnd roundEnd, PlayableOnlineMatchFrame scoreFrame)
    {
        // Every listed condition must hold: not stopping, RoundEnd active and on top, no level
        // follow queued, state Menu, and a snapshot received.
        if (stopping || uiManager == null || gameManager == null || roundEnd == null || !roundEnd.gameObject.activeInHierarchy
            || clientLevelFollowQueued || gameManager.gameState != GameManager.GameState.Menu
            || uiManager.GetCurrentMenu() != roundEnd || !hasMatchSnapshot)
        {
            return false;
        }
        for (int seat = 0; seat < runtime.SessionActorCount; seat++)
        {
            // If a newer snapshot changed any seat's score, suicides or team kills, the screen no
            // longer shows the frame being captured, so it is not stable.
            if (latestMatch.GetScore(seat) != scoreFrame.GetScore(seat)
                || latestMatch.GetSuicides(seat) != scoreFrame.GetSuicides(seat)
                || latestMatch.GetTeamKills(seat) != scoreFrame.GetTeamKills(seat))
            {
                return false;
            }
        }
        return AreAuthoritativeScoreRowsStable(roundEnd, scoreFrame, runtime.SessionActorCount);
    }

    // An occupied representative row is ready only when its alpha, suicide,
    // TK count, total, point fields and character sprite match the snapshot's
    // representative seat for that row. Empty rows are ignored; at least one
    // occupied row is required.
    bool AreAuthoritativeScoreRowsStable(UIMenuRoundEnd roundEnd, PlayableOnlineMatchFrame scoreFrame, int actorCount)
    {
        if (roundEnd.uiScoreRows == null || !OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            return false;
        }

        bool teamMatch = SettingsManager.InstanceExists && SettingsManager.Instance.teamMatch;
        byte occupiedMask = teamMatch ? (byte)0 : OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
        byte stableMask = 0;
        for (int rowIndex = 0; rowIndex < roundEnd.uiScoreRows.Length; rowIndex++)
        {
            UIScoreRow row = roundEnd.uiScoreRows[rowIndex];
            int rowBitIndex = row == null ? -1 : teamMatch ? row.RowID - 1 : row.RowID;
            int representativeSeat = row == null ? -1 : teamMatch
                ? ResolveClientRepresentativeSeatForRow(row.RowID)
                : row.RowID;
            if (teamMatch && row != null && row.gameObject.activeInHierarchy && representativeSeat >= 0
                && representativeSeat < actorCount && rowBitIndex >= 0 && rowBitIndex < 6
                && gameManager.matchScores.TryGetValue(row.RowID, out MatchScore winningTeam)
                && winningTeam != null)
            {
                occupiedMask |= (byte)(1 << rowBitIndex);
            }
            // Team rows are checked through the icon background, free-for-all rows through the
            // character sprite; either must be enabled, active, visible (alpha above 0.01) and
            // have a sprite.
            bool iconReady = row != null
                && (teamMatch
                    ? row.characterIconBackground != null && row.characterIconBackground.gameObject.activeInHierarchy
                        && row.characterIconBackground.enabled && row.characterIconBackground.color.a > 0.01f
                        && row.characterIconBackground.sprite != null
                    : row.characterIconSprite != null && row.characterIconSprite.gameObject.activeInHierarchy
                        && row.characterIconSprite.enabled && row.characterIconSprite.color.a > 0.01f
                        && row.characterIconSprite.sprite != null);
            // Rows that are inactive, have no score or canvas group, or are under about half
            // opacity are skipped, so they never set a stable bit.
            if (row == null || !row.gameObject.activeInHierarchy || row.rowScore == null
                || row.canvasGroup == null || row.canvasGroup.alpha < 0.49f)
            {
                continue;
            }
            if (iconReady && representativeSeat >= 0 && representativeSeat < actorCount && rowBitIndex >= 0 && rowBitIndex < 6)
            {
                int expectedTotal = scoreFrame.GetScore(representativeSeat);
                int expectedSuicides = scoreFrame.GetSuicides(representativeSeat);
                int expectedTeamKills = scoreFrame.GetTeamKills(representativeSeat);
                // Points are compared with the raw points, while the total is compared with
                // GetScore.
                if (row.rowScore.Points == scoreFrame.GetRawPoints(representativeSeat)
                    && row.rowScore.Suicides == expectedSuicides
                    && row.rowScore.TeamKills == expectedTeamKills
                    && row.rowScore.Total == expectedTotal)
                {
                    stableMask |= (byte)(1 << rowBitIndex);
                }
            }
        }
        // Example in team mode: active scored rows with IDs 1 and 2 give an occupied mask of 0b11,
        // and both bits must also appear in the stable mask.
        return occupiedMask != 0 && stableMask == occupiedMask;
    }

    /// <summary>
    /// Returns the lowest non-negative playerID among players on that row, or -1 if there is none;
    /// for example, players 3 and 1 on row 2 give 1.
    /// </summary>
    int ResolveClientRepresentativeSeatForRow(int rowId)
    {
        int representative = -1;
        if (gameManager == null || gameManager.players == null) return representative;
        for (int playerIndex = 0; playerIndex < gameManager.players.Count; playerIndex++)
        {
            Player player = gameManager.players[playerIndex];
            if (player != null && gameManager.GetRowID(player) == rowId && player.playerID >= 0
                && (representative < 0 || player.playerID < representative))
            {
                representative = player.playerID;
            }
        }
        return representative;
    }

    /// <summary>
    /// Builds the diagnostic logged before a failed capture. Its per-row icon fields read only
    /// characterIconSprite, not the team-mode background.
    /// </summary>
    string DescribeScoreUiState(UIMenuRoundEnd roundEnd, PlayableOnlineMatchFrame scoreFrame)
    {
        UIMenuBase current = uiManager != null ? uiManager.GetCurrentMenu() : null;
        StringBuilder builder = new StringBuilder(512);
        builder.Append("slot=").Append(runtime != null ? runtime.LocalSlot : -1)
            .Append(" stopping=").Append(stopping ? 1 : 0)
            .Append(" uiManager=").Append(uiManager != null ? 1 : 0)
            .Append(" gameManager=").Append(gameManager != null ? 1 : 0)
            .Append(" roundEnd=").Append(roundEnd != null ? 1 : 0)
            .Append(" active=").Append(roundEnd != null && roundEnd.gameObject.activeInHierarchy ? 1 : 0)
            .Append(" current=").Append(current != null ? current.MenuID.ToString() : "null")
            .Append(" currentIsRoundEnd=").Append(current == roundEnd ? 1 : 0)
            .Append(" levelFollowQueued=").Append(clientLevelFollowQueued ? 1 : 0)
            .Append(" gameState=").Append(gameManager != null ? gameManager.gameState.ToString() : "null")
            .Append(" hasSnapshot=").Append(hasMatchSnapshot ? 1 : 0)
            .Append(" latest=").Append(latestMatch.RoundNumber).Append(':')
            .Append(FormatScores(in latestMatch, runtime.SessionActorCount))
            .Append(" expected=").Append(scoreFrame.RoundNumber).Append(':')
            .Append(FormatScores(in scoreFrame, runtime.SessionActorCount));
        if (roundEnd == null || roundEnd.uiScoreRows == null)
        {
            return builder.Append(" rows=null").ToString();
        }
        for (int rowIndex = 0; rowIndex < roundEnd.uiScoreRows.Length; rowIndex++)
        {
            UIScoreRow row = roundEnd.uiScoreRows[rowIndex];
            builder.Append(" row").Append(rowIndex).Append('=');
            if (row == null)
            {
                builder.Append("null");
                continue;
            }
            builder.Append("id").Append(row.RowID)
                .Append(",active").Append(row.gameObject.activeInHierarchy ? 1 : 0)
                .Append(",total").Append(row.rowScore != null ? row.rowScore.Total : -1)
                .Append(",points").Append(row.rowScore != null ? row.rowScore.Points : -1)
                .Append(",alpha").Append(row.canvasGroup != null ? row.canvasGroup.alpha.ToString("0.000", CultureInfo.InvariantCulture) : "null")
                .Append(",icon").Append(row.characterIconSprite != null ? 1 : 0)
                .Append(",iconActive").Append(row.characterIconSprite != null && row.characterIconSprite.gameObject.activeInHierarchy ? 1 : 0)
                .Append(",iconEnabled").Append(row.characterIconSprite != null && row.characterIconSprite.enabled ? 1 : 0)
                .Append(",iconAlpha").Append(row.characterIconSprite != null ? row.characterIconSprite.color.a.ToString("0.000", CultureInfo.InvariantCulture) : "null")
                .Append(",sprite").Append(row.characterIconSprite != null && row.characterIconSprite.sprite != null ? row.characterIconSprite.sprite.name : "null");
        }
        return builder.ToString();
    }

    /// <summary>
    /// The Process handle is disposed after its id is read; the id separates captures from several
    /// clients on one machine.
    /// </summary>
    static int GetCurrentProcessId()
    {
        using (Process process = Process.GetCurrentProcess())
        {
            return process.Id;
        }
    }

    void RequestDiscFlightCapture(PlayableOnlineSnapshotFrame snapshot)
    {
        // At most one disc-flight capture per bootstrap, and only when a capture directory is set.
        if (flightCaptureRequested || captureDirectory == null)
        {
            return;
        }
        for (int index = 0; index < snapshot.Discs.Length; index++)
        {
            PlayableOnlineDiscFrame disc = snapshot.Discs[index];
            // Counts as flight only in the four moving states at speed ≥ 1; comparing sqrMagnitude
            // with 1 gives the same test without a square root.
            if ((disc.Movement == Projectile.Movement.Throwing || disc.Movement == Projectile.Movement.Returning
                    || disc.Movement == Projectile.Movement.Free || disc.Movement == Projectile.Movement.Controlled)
                && disc.Velocity.sqrMagnitude >= 1f)
            {
                string fileName = "disc-flight-client-slot" + runtime.LocalSlot + "-entity" + disc.EntityId
                    + "-snapshot" + snapshot.SnapshotTick + ".png";
                string path = Path.Combine(captureDirectory, fileName);
                ScreenCapture.CaptureScreenshot(path);
                flightCaptureRequested = true;
                capturesRequested++;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_FLIGHT_CAPTURE_REQUESTED slot=" + runtime.LocalSlot
                    + " snapshotTick=" + snapshot.SnapshotTick + " serverTick=" + snapshot.ServerTick
                    + " entity=" + disc.EntityId + " state=" + disc.Movement
                    + " velocity=" + FormatVector(disc.Velocity) + " path=" + path);
                // Stops after the first qualifying disc, so one snapshot never requests two
                // captures.
                return;
            }
        }
    }

    void RequestWorldStateCapture(PlayableOnlineEventFrame evt)
    {
        PlayableOnlineWorldState state = (PlayableOnlineWorldState)evt.StateCode;
        if (state == PlayableOnlineWorldState.PlantSway)
        {
            // Capture only the first sway event to avoid queueing dozens of PNGs.
            if (plantSwayCaptureRequested || !string.Equals(Environment.GetEnvironmentVariable(B6WorldProofEnvironment), "plants", StringComparison.Ordinal)
                || evt.EntityId != PlayableOnlineWorldReplication.GetPlantProofEntityId())
            {
                return;
            }
            // The flag is set before the directory check below, so the first qualifying sway uses
            // up the single capture even when no directory is set.
            plantSwayCaptureRequested = true;
        }
        // Only the three door states, the two culling states and plant sway are captured.
        if (captureDirectory == null || (state != PlayableOnlineWorldState.DoorOpening &&
            state != PlayableOnlineWorldState.DoorClosing && state != PlayableOnlineWorldState.DoorFailClose &&
            state != PlayableOnlineWorldState.CullingOpening && state != PlayableOnlineWorldState.PlantSway &&
            state != PlayableOnlineWorldState.CullingClosed))
        {
            return;
        }
        // CullingClosed waits 0.75 s and PlantSway 0.08 s, with 0.2 s for the others. Only the two
        // checkpoint states pass a signature: the moving-door position for CullingClosed, the sway
        // presentation for PlantSway, and 0 otherwise.
        bool checkpoint = state == PlayableOnlineWorldState.CullingClosed || state == PlayableOnlineWorldState.PlantSway;
        StartCoroutine(CaptureB6StateAfterPresentation("world-client-slot" + runtime.LocalSlot + "-event" +
            evt.EventId + "-entity" + evt.EntityId + "-state" + state + ".png", "world",
            evt.EventId, evt.EntityId, state, state == PlayableOnlineWorldState.CullingClosed ? 0.75f
            : state == PlayableOnlineWorldState.PlantSway ? 0.08f : 0.2f,
            !checkpoint ? 0 : state == PlayableOnlineWorldState.CullingClosed
                ? PlayableOnlineWorldReplication.GetMovingDoorPositionSignature(evt.EntityId)
                : PlayableOnlineWorldReplication.GetPlantSwayPresentationSignature(evt.EntityId)));
    }
}
