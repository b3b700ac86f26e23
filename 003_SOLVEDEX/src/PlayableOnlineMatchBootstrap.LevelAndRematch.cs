/*
 * Carries the online match across level and match boundaries. On a client,
 * FollowAuthoritativeLevelBody follows the server-ordered next round: it checks round order,
 * resolves the server's map, loads the level, acknowledges the epoch, waits for the round start,
 * closes the score menu and starts the round. On the server, ReturnToLobbyAfterScore seals the
 * match result through TryCaptureHostedMatchResult, TryCaptureHostedResultCore and
 * ReportTraceResultCapture, arms awards, and then shuts down or opens the rematch lobby.
 * StartAuthoritativeRematch runs the rematch startup body for both sides, which resets the
 * result-capture state shared with the capture methods. Every rejected step hands a reason string
 * to FailClosed and ends the coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using SOLVEDEX.Net.Skeleton;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Client coroutine for one server-announced level transition. clientLevelFollowQueued and the
    /// round-presentation flags are cleared only on the completion path at the end, so every
    /// failure exit leaves them as they were.
    /// </summary>
    private IEnumerator FollowAuthoritativeLevelBody(PlayableOnlineLevelTransition transition)
    {
        // Powerup presentation is reset before any check, so it is cleared even when the
        // transition is then rejected.
        ResetPowerupPresentation();
        if (adaptivePresentationEnabled)
        {
            // The adaptive clock restarts from the current real time. The delay returns to the
            // clock's fixed delay and playback to rate 1.0, so buffer adjustments from the
            // previous round do not carry into the new one.
            adaptivePresentationClock.Reset(Time.realtimeSinceStartupAsDouble, true);
            currentPresentationDelayTicks = adaptivePresentationClock.FixedDelayTicks;
            currentPresentationPlaybackRate = 1.0d;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_RESET slot=" + runtime.LocalSlot +
                      " reason=level-change preserveRenderTick=1");
        }

        // Rounds must arrive strictly in sequence. With locallyLoadedRound at 3, only a transition
        // for round 4 is accepted; a repeated or skipped round fails closed.
        if (transition.RoundNumber != locallyLoadedRound + 1)
        {
            FailClosed("client-level-order-mismatch");
            yield break;
        }

        // Les files client ne sont pas encore réancrées après le swap : on
        // observe ici l'ancienne manche.
        LogClientQueuePeaks("level-transition-round-" +
                            transition.RoundNumber.ToString(CultureInfo.InvariantCulture));

        // The client does not choose a map. It resolves the MapId sent by the server against the
        // catalog, using the session actor count.
        OnlineRandomMapCatalog.Entry chosenMap;
        string failure;
        bool resolvedMap = OnlineRandomMapCatalog.TryResolveEligible(levelManager, gameManager,
                                                                     runtime.SessionActorCount,
                                                                     transition.MapId,
                                                                     out chosenMap, out failure);
        // The log is written before the success check, so failed resolutions are recorded as well.
        LogClientMapResolve("round-" + transition.RoundNumber.ToString(
                                CultureInfo.InvariantCulture), transition.MapId, resolvedMap, failure);
        if (!resolvedMap)
        {
            // A null failure text becomes "unknown", so the reason string always names a cause.
            FailClosed("client-level-resolution-" + (failure ?? "unknown"));
            yield break;
        }

        // selectedMap changes only after a successful resolution. The rematch path later passes
        // its Id as the previous map.
        selectedMap = chosenMap;
        // The round seed and forced level path are installed before
        // InstallAuthoritativeLevelForNextRound and LoadNextRound, which run after them in this
        // order.
        NetRoster.InstallRoundSeed(transition.RoundSeed);
        NetRoster.ForcedLevelPath = chosenMap.Path;

        // A refused install stops before any predicted-action or round state is touched.
        if (!levelManager.InstallAuthoritativeLevelForNextRound())
        {
            FailClosed("client-level-install-rejected");
            yield break;
        }

        // Predicted-action state is reset before loading, with a reason tagged by the transition
        // epoch.
        ResetPredictedActionRoundState("level-epoch-" + transition.Epoch.ToString(
            CultureInfo.InvariantCulture));
        // roundNumber is set to the last loaded round. The check after LoadNextRound then requires
        // it to equal transition.RoundNumber, which is one more, so the load must advance it by
        // exactly one.
        gameManager.roundNumber = locallyLoadedRound;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_LEVEL_FOLLOW_BEGIN slot=" + runtime.LocalSlot +
                  " epoch=" + transition.Epoch + " round=" + transition.RoundNumber +
                  " mapId=" + transition.MapId + " path=" + chosenMap.Path);
        // The whole LoadNextRound coroutine completes before its outcome is checked.
        yield return StartCoroutine(gameManager.LoadNextRound());
        // A load that left no live level is reported with the matchWinners count (-1 when the list
        // is null), the abort flag, whether a level exists, and CauseDuChargement.
        if (!levelManager.nextLevelLoaded || levelManager.level == null)
        {
            FailClosed("client-level-load-abandoned-matchWinners=" +
                       (gameManager.matchWinners != null
                           ? gameManager.matchWinners.Count
                           : -1).ToString(
                               CultureInfo.InvariantCulture) + "-abort=" +
                       (gameManager.abortLoading ? 1 : 0).ToString(
                           CultureInfo.InvariantCulture) + "-levelLive=" +
                       (levelManager.level != null ? 1 : 0).ToString(
                           CultureInfo.InvariantCulture) + CauseDuChargement());
            yield break;
        }
        // Even with a live level, the load counts as failed if loading was aborted, the state is
        // not Loading, or the round number did not reach the transition's round.
        if (gameManager.abortLoading || gameManager.gameState !=
            GameManager.GameState.Loading || gameManager.roundNumber !=
            transition.RoundNumber)
        {
            FailClosed("client-next-round-load-failed" + CauseDuChargement());
            yield break;
        }

        // Recorded only after every load check passes, so the next transition's order check
        // compares against this round.
        locallyLoadedRound = gameManager.roundNumber;
        // A false result ends the coroutine here without a FailClosed call in this method.
        if (!TryReassertClientPuppets())
        {
            yield break;
        }
        // The epoch is acknowledged only after the level is loaded and the puppets are reasserted.
        if (!runtime.ClientMarkLevelLoaded(transition.Epoch))
        {
            FailClosed("client-level-loaded-ack-rejected");
            yield break;
        }

        // The wait for the server's round start is bounded by ReadyTimeoutSeconds, and the
        // deadline is passed through EcheanceSansLaPauseDeLAppli on each frame.
        float deadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
        bool roundStartObserved = false;
        // The assignment inside the condition keeps the last result. After the loop,
        // roundStartObserved tells whether the start was consumed or the deadline ran out, and
        // TryConsumeRoundStart is not called again after a success.
        while (!(roundStartObserved = runtime.TryConsumeRoundStart(transition.Epoch)) &&
               Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(deadline))
        {
            yield return null;
        }

        if (!roundStartObserved)
        {
            FailClosed("client-round-start-timeout");
            yield break;
        }

        // The round-score menu must be current before the new round starts,
        // unless its presentation was degraded or delegated.
        UIMenuBase roundScoreMenu = uiManager != null ? uiManager.GetCurrentMenu() : null;
        // Either no menu is current or a menu other than RoundEnd is current.
        if (roundScoreMenu == null ||
            roundScoreMenu.MenuID != UIMenuBase.MenuType.RoundEnd)
        {
            // Only a degraded or delegated score presentation lets the round go on without the
            // menu. When both flags are set, the warning reports the degraded reason.
            if (!clientRoundScorePresentationDegraded &&
                !clientRoundScorePresentationDelegated)
            {
                FailClosed("client-round-score-menu-not-current-before-start");
                yield break;
            }

            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CLIENT_SCORE_MENU_SKIPPED slot=" +
                             runtime.LocalSlot + " epoch=" + transition.Epoch +
                             " round=" + transition.RoundNumber + " reason=" +
                             (clientRoundScorePresentationDegraded
                                 ? "score-presentation-degraded"
                                 : "presentation-appartient-a-une-autre-ui") +
                             " session=continuing");
        }
        else
        {
            // The score menu is popped before StartRound so it does not stay over the new round.
            uiManager.PopMenu(true);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_SCORE_MENU_CLOSED slot=" +
                      runtime.LocalSlot + " epoch=" + transition.Epoch +
                      " round=" + transition.RoundNumber + " beforeStart=1");
        }
        // Overlays are dismissed on both branches, whether or not a menu was popped.
        OnlineSessionPresentation.TryDismissMatchOverlays("round-start-" +
                                                          transition.RoundNumber.ToString(
                                                              CultureInfo.InvariantCulture));
        // After StartRound, the game state is polled each frame until it reaches Playing, within a
        // fresh ReadyTimeoutSeconds window.
        gameManager.StartRound(false);
        deadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
        while (gameManager.gameState != GameManager.GameState.Playing &&
               Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(deadline))
        {
            yield return null;
        }

        if (gameManager.gameState != GameManager.GameState.Playing)
        {
            FailClosed("client-followed-round-start-timeout");
            yield break;
        }

        // The puppets are reasserted a second time once the round is Playing. As before, false
        // ends the coroutine without FailClosed here.
        if (!TryReassertClientPuppets())
        {
            yield break;
        }

        // Prediction is configured with the Player on the local input source, or with null when
        // there is no input source.
        Player localPlayer = localInputSource != null ?
            localInputSource.GetComponent<Player>() : null;
        runtime.ConfigureLocalPrediction(localPlayer);
        // These flags are cleared only once the new round is playing.
        clientRoundEndPresented = false;
        clientRoundTransitionCovered = false;
        DisarmRoundTransitionCoverWatchdog();
        clientRoundScorePresentationDegraded = false;
        clientRoundScorePresentationDelegated = false;
        clientLevelFollowQueued = false;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_LEVEL_FOLLOW_COMPLETE slot=" +
                  runtime.LocalSlot + " epoch=" + transition.Epoch +
                  " round=" + gameManager.roundNumber + " mapId=" + transition.MapId +
                  " path=" + levelManager.currentScene);
    }

    /// <summary>
    /// Returns the assigned economic match id when there is one. Otherwise it returns PeekNext from
    /// the hosted sequence, or null without a sequence, and never assigns currentEconomicMatchId.
    /// </summary>
    private string ResolveNetworkSummaryMatchId()
    {
        if (currentEconomicMatchId != null)
        {
            return currentEconomicMatchId;
        }

        return hostedMatchIdSequence != null ?
            hostedMatchIdSequence.PeekNext() : null;
    }

    /// <summary>
    /// Runs on the server when a match is decided. Trace and replay are closed on every call. Then,
    /// only with attestation armed and no earlier capture, one of four outcomes follows: a
    /// party-no-human capture, a refusal without a human, a refusal before round 1 entry, or a
    /// completed capture. Refusals return true, so only a failed capture returns false.
    /// </summary>
    private bool TryCaptureHostedMatchResult(GameManager source, out string failure)
    {
        failure = null;
        if (runtime != null)
        {
            // The trace is closed with true only in the party-no-human case, which uses the same
            // condition as the capture branch below.
            runtime.ServerMatchTraceCloseAtResult(
                runtime.ServerMatchDecidedWithoutConnectedHuman &&
                runtime.ServerPersonaSeatMask != 0 &&
                !serverMatchDecidedBeforeFirstRoundEntry);
            runtime.ServerReplayCloseAtResult();
        }

        // Without armed attestation nothing is sealed and the call succeeds; trace and replay were
        // still closed above.
        if (!SOLVEDEX.Net.Attestation.HostedAttestationEnvironment.Current.IsArmed)
        {
            return true;
        }
        // A lingering timing or termination path must never seal a second
        // result for the same match.
        if (hostedMatchResultCaptured)
        {
            return true;
        }

        // The flag is set before the capture attempt, so a failed capture is not retried by a
        // later call.
        hostedMatchResultCaptured = true;
        if (runtime != null && runtime.ServerMatchDecidedWithoutConnectedHuman)
        {
            // Persona seats exist and round 1 was entered: the result is sealed as PartyNoHuman,
            // and a single decided winner is still required.
            if (runtime.ServerPersonaSeatMask != 0 &&
                !serverMatchDecidedBeforeFirstRoundEntry)
            {
                // A party-mode room whose match was decided after every
                // connected human left: all accounts are marked abandoned.
                int abandoned = runtime.ParticipantRoster != null
                    ? runtime.ParticipantRoster.MarkAllAccountsAbandoned() : 0;
                Debug.Log("[SOLVEDEXMatch] MATCH_RESULT_NO_HUMAN_CLOSURE trigger=" +
                          "match-decide-sans-humain-connecte accountsAbandoned=" +
                          abandoned.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                          " mode=party-no-human");
                return ReportTraceResultCapture(TryCaptureHostedResultCore(
                    source,
                    SOLVEDEX.Net.Attestation.AttestedMatchMode.PartyNoHuman,
                    true, out failure), failure);
            }

            // This refusal is reached without persona seats, or with them when the match was
            // decided before round 1 entry. Delivery and replay are told that no result follows,
            // and true keeps the caller from logging a capture failure.
            Debug.LogWarning("[SOLVEDEXMatch] MATCH_RESULT_REFUSED " +
                             "reason=decide-sans-humain-connecte " +
                             "invariant=I9 deposit=none");
            HostedMatchTraceDelivery.OnResultCaptureDecided(
                false, "result-refused-no-human");
            PlayableOnlineRuntime.ServerReplayResultCaptureDecided(false);
            return true;
        }

        // Reached only when the match was decided with a connected human. A decision before round
        // 1 entry is refused without a deposit.
        if (serverMatchDecidedBeforeFirstRoundEntry)
        {
            Debug.Log("[SOLVEDEXMatch] MATCH_RESULT_REFUSED " +
                      "reason=depart-pendant-l-intro-de-la-manche-1" +
                      " round=" + (source != null ? source.roundNumber : -1) +
                      " rule=manche-1-non-jouee deposit=none");
            HostedMatchTraceDelivery.OnResultCaptureDecided(
                false, "result-refused-intro");
            PlayableOnlineRuntime.ServerReplayResultCaptureDecided(false);
            return true;
        }
        // Normal match end: Completed mode, and exactly one decided winner is required.
        return ReportTraceResultCapture(TryCaptureHostedResultCore(
            source, SOLVEDEX.Net.Attestation.AttestedMatchMode.Completed,
            true, out failure), failure);
    }

    /// <summary>
    /// Reports whether the result capture was enqueued to the trace delivery
    /// and the replay, and returns that outcome.
    /// </summary>
    private static bool ReportTraceResultCapture(
        bool enqueued, string failure)
    {
        // A failure is prefixed "result-capture-", and "capture-internal" is used when no text was
        // given. Success sends null.
        HostedMatchTraceDelivery.OnResultCaptureDecided(
            enqueued, enqueued ? null : "result-capture-" + (failure ?? "capture-internal"));
        PlayableOnlineRuntime.ServerReplayResultCaptureDecided(enqueued);
        return enqueued;
    }

    // The match end was caused by the departure of the last connected human.
    // The result is captured in party-no-human mode with the current ranking,
    // and every account is marked abandoned.
    internal bool TryCaptureNoHumanClosureResult(string trigger, out string failure)
    {
        failure = null;
        // Unlike the natural path, trace and replay are closed only when persona seats exist, and
        // the trace flag is always true.
        if (runtime != null && runtime.ServerPersonaSeatMask != 0)
        {
            runtime.ServerMatchTraceCloseAtResult(true);
            runtime.ServerReplayCloseAtResult();
        }

        // Disarmed attestation and an earlier capture both return success with nothing more done.
        if (!SOLVEDEX.Net.Attestation.HostedAttestationEnvironment.Current.IsArmed ||
            hostedMatchResultCaptured)
        {
            return true;
        }

        // This is the only branch in this method that returns false before a capture is attempted.
        if (runtime == null || runtime.ServerPersonaSeatMask == 0)
        {
            // No persona seat on this server: no economic seal is offered.
            failure = "csh-hors-partie-a-faux-profils";
            return false;
        }

        // Refused like the natural branch, but hostedMatchResultCaptured stays unset on this path.
        if (serverMatchDecidedBeforeFirstRoundEntry)
        {
            // Même motif que la branche naturelle : un round non joué ne se clôt pas
            // par dépôt.
            HostedMatchTraceDelivery.OnResultCaptureDecided(
                false, "result-refused-intro");
            PlayableOnlineRuntime.ServerReplayResultCaptureDecided(false);
            return true;
        }

        // The flag is set before accounts are marked abandoned, so a second closure trigger
        // returns early.
        hostedMatchResultCaptured = true;
        int abandoned = runtime.ParticipantRoster != null
            ? runtime.ParticipantRoster.MarkAllAccountsAbandoned() : 0;
        Debug.Log("[SOLVEDEXMatch] MATCH_RESULT_NO_HUMAN_CLOSURE trigger=" +
                  (trigger ?? "inconnu") + " accountsAbandoned=" +
                  abandoned.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                  " mode=party-no-human ranking=courant");
        // Uses gameManager rather than a caller-supplied GameManager and passes
        // requireDecidedWinner false, so the current score leader is ranked as the winner.
        return ReportTraceResultCapture(TryCaptureHostedResultCore(
            gameManager, SOLVEDEX.Net.Attestation.AttestedMatchMode.PartyNoHuman,
            false, out failure), failure);
    }

    /// <summary>
    /// Builds and enqueues the signed result. It assigns the economic id if needed, validates the
    /// context, maps each actor slot to a team and net score, ranks the teams, builds participants
    /// and the duration, and then signs and enqueues. Any exception, including checked overflow,
    /// becomes false with "capture-internal" unless a failure text is already set.
    /// </summary>
    private bool TryCaptureHostedResultCore(
        GameManager source, SOLVEDEX.Net.Attestation.AttestedMatchMode mode,
        bool requireDecidedWinner, out string failure)
    {
        failure = null;
        var environment = SOLVEDEX.Net.Attestation.HostedAttestationEnvironment.Current;
        // The finish time is taken once on entry, before validation and signing.
        var finishedUtc = DateTimeOffset.UtcNow;
        try
        {
            if (hostedMatchIdSequence == null)
            {
                failure = "capture-sequence-missing";
                return false;
            }

            // The id is assigned on the first attempt even if validation then fails. It is kept
            // for later attempts until the rematch clears it.
            if (currentEconomicMatchId == null)
            {
                currentEconomicMatchId = hostedMatchIdSequence.Next();
            }

            // The roster must be attestable and sized to the session actor count. With
            // requireDecidedWinner, a tie or no winner (a count other than one) refuses the
            // capture.
            if (source == null || runtime == null ||
                runtime.ParticipantRoster == null ||
                !runtime.ParticipantRoster.IsAttestable ||
                runtime.ParticipantRoster.Count != runtime.SessionActorCount ||
                source.players == null || source.matchScores == null ||
                source.matchWinners == null ||
                (requireDecidedWinner && source.matchWinners.Count != 1))
            {
                failure = "capture-context-invalid";
                return false;
            }

            int actorCount = runtime.SessionActorCount;
            bool assignedTeams = Singleton<SettingsManager>.InstanceExists &&
                                 Singleton<SettingsManager>.Instance.teamMatch;
            // Team mode uses matchWinners[0] directly as the team id. Free-for-all adds one, so
            // winner 2 becomes team 3, matching the player + 1 team ids below. Without a decided
            // winner, the id starts at 0 and is set after the scores are gathered.
            int winningTeamId = requireDecidedWinner
                ? (assignedTeams
                    ? source.matchWinners[0]
                    : source.matchWinners[0] + 1)
                : 0;

            var teams = new Dictionary<int, SOLVEDEX.Net.Attestation.MatchTeamScore>();
            var actorTeams = new int[actorCount];
            // Each slot from 0 to actorCount-1 needs a Player with that playerID in
            // source.players, and the first match is used. A gap refuses the capture.
            for (int player = 0; player < actorCount; player++)
            {
                Player authoritativePlayer = null;
                for (int i = 0; i < source.players.Count; i++)
                {
                    var candidate = source.players[i];
                    if (candidate != null && candidate.playerID == player)
                    {
                        authoritativePlayer = candidate;
                        break;
                    }
                }
                if (authoritativePlayer == null)
                {
                    failure = "capture-player-missing";
                    return false;
                }

                int rowId = source.GetRowID(authoritativePlayer);
                // In team mode the team is the GameManager row id. Otherwise each player is its
                // own team, so player 0 is team 1; any team id below 1 is refused.
                int teamId = assignedTeams ? rowId : player + 1;
                MatchScore score;
                // In both modes the score row is looked up by row id, and negative suicides or
                // team kills are rejected.
                if (teamId < 1 || !source.matchScores.TryGetValue(rowId, out score) ||
                    score == null || score.Suicides < 0 || score.TeamKills < 0)
                {
                    failure = "capture-score-invalid";
                    return false;
                }

                // Net score is points minus suicides minus team kills, so 10 points, 1 suicide and
                // 2 team kills give 7. Checked arithmetic turns overflow into an exception caught
                // below.
                int net = checked(score.Points - score.Suicides - score.TeamKills);
                SOLVEDEX.Net.Attestation.MatchTeamScore existing;
                // Players who share a team must report the same net score, team kills and
                // suicides. A mismatch refuses the capture instead of picking one.
                if (teams.TryGetValue(teamId, out existing))
                {
                    if (existing.NetScore != net ||
                        existing.TeamKills != score.TeamKills ||
                        existing.Suicides != score.Suicides)
                    {
                        failure = "capture-team-score-divergent";
                        return false;
                    }
                }
                else
                {
                    teams.Add(teamId, new SOLVEDEX.Net.Attestation.MatchTeamScore(
                                  teamId, net, score.TeamKills, score.Suicides));
                }
                // actorTeams keeps each slot's team id for the placement lookup below.
                actorTeams[player] = teamId;
            }

            var teamScores = new List<SOLVEDEX.Net.Attestation.MatchTeamScore>(teams.Values);
            if (!requireDecidedWinner)
            {
                // Without a decided winner, the leader of the current scores
                // is ranked as the winning team.
                winningTeamId = SOLVEDEX.Net.Attestation.DenseTeamRanking.CurrentLeaderTeamId(teamScores);
            }
            // placements starts as default and TryCalculate fills it through out. On failure the
            // ranking supplies its own failure text.
            SOLVEDEX.Net.Attestation.MatchTeamPlacement[] placements = default;
            // The ranking fills both placements and failure; placements is read only after
            // success.
            if (!SOLVEDEX.Net.Attestation.DenseTeamRanking.TryCalculate(
                    teamScores, winningTeamId, out placements, out failure))
            {
                return false;
            }

            // Dictionary.Add throws on a duplicate team id, and the outer catch turns that into a
            // failure.
            var placementByTeam = new Dictionary<int, int>();
            for (int i = 0; i < placements.Length; i++)
            {
                placementByTeam.Add(placements[i].TeamId, placements[i].Placement);
            }

            // Participant i pairs roster entry i with the Player whose playerID is i. Every type
            // other than Human is attested as Robot, and each participant carries its team's
            // placement, team id and abandoned flag.
            var participants = new SOLVEDEX.Net.Attestation.AttestedMatchParticipant[actorCount];
            for (int player = 0; player < actorCount; player++)
            {
                var rosterParticipant = runtime.ParticipantRoster.Get(player);
                participants[player] = new SOLVEDEX.Net.Attestation.AttestedMatchParticipant(
                    rosterParticipant.ParticipantId,
                    rosterParticipant.ParticipantType == PlayableOnlineParticipantType.Human
                        ? SOLVEDEX.Net.Attestation.AttestedParticipantType.Human
                        : SOLVEDEX.Net.Attestation.AttestedParticipantType.Robot,
                    placementByTeam[actorTeams[player]],
                    actorTeams[player],
                    rosterParticipant.Abandoned);
            }

            int[] mapIds = runtime.CopyAuthoritativeMatchMapIds();
            // A NaN or infinite match timer is refused before any rounding or addition.
            if (float.IsNaN(source.matchTimer) || float.IsInfinity(source.matchTimer))
            {
                failure = "capture-duration-invalid";
                return false;
            }
            // In party-no-human mode the live round time is added to the
            // match time; natural matches use the match timer alone.
            int durationSeconds;
            // The round timer is added only in Playing, Paused or TransitionIn and only when it is
            // finite and positive. For example, matchTimer 120.4 plus roundTimer 15.2 passes 135.6
            // to NoHumanClosureDurationSeconds.
            if (mode == SOLVEDEX.Net.Attestation.AttestedMatchMode.PartyNoHuman)
            {
                double matchSeconds = source.matchTimer;
                if ((source.gameState == GameManager.GameState.Playing ||
                     source.gameState == GameManager.GameState.Paused ||
                     source.gameState == GameManager.GameState.TransitionIn) &&
                    !float.IsNaN(source.roundTimer) && !float.IsInfinity(source.roundTimer) &&
                    source.roundTimer > 0f)
                {
                    matchSeconds += source.roundTimer;
                }

                durationSeconds = SOLVEDEX.Net.Attestation.AttestedMatchResultData
                    .NoHumanClosureDurationSeconds(matchSeconds);
            }
            else
            {
                // Midpoints round away from zero: 90.5 becomes 91 and 90.4 becomes 90. The checked
                // cast throws on overflow, which lands in the catch.
                durationSeconds = checked((int)Math.Round(
                    source.matchTimer, MidpointRounding.AwayFromZero));
            }
            var result = new SOLVEDEX.Net.Attestation.AttestedMatchResultData(
                currentEconomicMatchId,
                participants,
                durationSeconds,
                mapIds,
                finishedUtc,
                mode);
            // Truncation is reported by the result data itself. Capture continues after the
            // warning.
            if (result.MapIdsTruncated)
            {
                // La liste des cartes jouées dépasse le maximum : elle est
                // signée tronquée.
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_RESULT_MAPS_TRUNCATED original=" +
                                 result.OriginalMapIdCount.ToString(
                                     System.Globalization.CultureInfo.InvariantCulture) +
                                 " kept=" + MaximumForcedMovingFloorDebrisTargetsPerRound.ToString(
                                     System.Globalization.CultureInfo.InvariantCulture));
            }

            // The secret copy is zeroed in finally, whether signing and enqueue succeed, fail or
            // throw.
            byte[] secret = environment.CopyAttestationSecretUtf8();
            try
            {
                var envelope = SOLVEDEX.Net.Attestation.MatchResultCanonicalizer.CreateEnvelope(result, secret);
                var emitter = HostedMatchResultEmitter.Instance;
                string enqueueFailure = null;
                // A missing emitter and a refused enqueue both fail. A refusal without text is
                // reported as "emitter-missing".
                if (emitter == null || !emitter.TryEnqueue(envelope, out enqueueFailure))
                {
                    failure = enqueueFailure ?? "emitter-missing";
                    return false;
                }
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
            }

            Debug.Log("[SOLVEDEXMatch] MATCH_RESULT_CAPTURED participants=" +
                      actorCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                      " maps=" + mapIds.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                      " mode=" + result.Mode);
            return true;
        }
        catch (Exception)
        {
            // An earlier failure text, such as one from the ranking, is kept; otherwise
            // "capture-internal" is used.
            failure = failure ?? "capture-internal";
            return false;
        }
    }

    /// <summary>
    /// Server coroutine at match end. It validates the context, captures the result, arms awards
    /// and optionally waits 4 seconds. It then ends in one of three ways: shutdown after a peer
    /// departure, terminal shutdown after a single-human match, or the rematch lobby. Every exit
    /// clears serverRoundAdvanceQueued.
    /// </summary>
    private IEnumerator ReturnToLobbyAfterScore(
        GameManager source, bool waitForScore = true)
    {
        if (source == null || source != gameManager || runtime == null)
        {
            serverRoundAdvanceQueued = false;
            FailClosed("server-return-lobby-context-invalid");
            yield break;
        }

        string captureFailure;
        // A capture failure is only logged; the return to the lobby continues.
        if (!TryCaptureHostedMatchResult(source, out captureFailure))
        {
            Debug.LogError("[SOLVEDEXMatch] MATCH_RESULT_CAPTURE_FAILED reason=" +
                           (captureFailure ?? "capture-internal"));
        }

        SOLVEDEX.Net.Skeleton.PlayableOnlineMatchAwardFrameV19 awardFrame;
        bool awardFrameBuilt = TryBuildAuthoritativeMatchAwards(source, out awardFrame);
        // Awards are armed only if the frame was built. Failing to arm them leaves an empty podium
        // but does not stop the session.
        bool awardsArmed = awardFrameBuilt && runtime.ServerArmMatchAwards(awardFrame);
        if (!awardsArmed)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_NOT_ARMED reason=" +
                             (awardFrameBuilt ? "runtime-rejected" : "build-unavailable") +
                             " podium=fallback-empty session=continuing");
        }

        Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_MATCH_COMPLETE round=" + source.roundNumber +
                  " score=" + FormatScores(source, runtime.SessionActorCount) +
                  " matchEventId=" + (awardFrameBuilt ? awardFrame.MatchEventId : 0u) +
                  " awards=" + (awardsArmed ? "armed" : "not-armed"));
        if (waitForScore)
        {
            // WaitForSecondsRealtime is not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(4.0f);
        }
        // After the wait the coroutine must not be stopping, the source must still be non-null,
        // and the state must be TransitionOut; otherwise it fails closed.
        if (stopping || source == null || source.gameState != GameManager.GameState.TransitionOut)
        {
            serverRoundAdvanceQueued = false;
            FailClosed("server-return-lobby-rejected");
            yield break;
        }

        // The peer departure is checked before the single-human case, so a departure announced
        // during the wait takes the shutdown path.
        if (runtime.PeerDepartureAnnounced)
        {
            serverRoundAdvanceQueued = false;
            ShutdownServerAfterPeerDeparture(source.roundNumber);
            yield break;
        }

        if (runtime.SingleHumanMatchFinished)
        {
            // The survivor has no rematch lobby to return to: wait for the
            // terminal announcement, bounded by the presence pause grace.
            if (!runtime.ServerBeginTerminalAfterSingleHumanMatch())
            {
                serverRoundAdvanceQueued = false;
                FailClosed("server-single-human-terminal-rejected");
                yield break;
            }

            // The deadline is the larger of ReadyTimeoutSeconds and the presence pause grace,
            // measured in plain real time.
            float deadline = Time.realtimeSinceStartup +
                             Math.Max(ReadyTimeoutSeconds, (float)runtime.ServerPresencePauseGraceSeconds);
            while (!runtime.PeerDepartureAnnounced &&
                   !runtime.ServerTerminalAnnouncementWaitsOnlyForPausedSeats &&
                   Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            serverRoundAdvanceQueued = false;
            // A timeout applies only when no departure was announced and the announcement is not
            // waiting solely on paused seats.
            if (!runtime.PeerDepartureAnnounced &&
                !runtime.ServerTerminalAnnouncementWaitsOnlyForPausedSeats)
            {
                FailClosed("server-single-human-terminal-timeout");
                yield break;
            }
            // In the paused-seat case the shutdown still proceeds, with a warning; the result was
            // captured earlier in this coroutine.
            if (!runtime.PeerDepartureAnnounced)
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_TERMINAL_PAUSED_SURVIVOR" +
                                 " round=" + source.roundNumber +
                                 " action=extinction-propre-resultat-deja-capture");
            }
            ShutdownServerAfterSingleHumanFinish(source.roundNumber);
            yield break;
        }

        // The lobby log is written only after ServerBeginRematchLobby accepts.
        if (!runtime.ServerBeginRematchLobby())
        {
            serverRoundAdvanceQueued = false;
            FailClosed("server-return-lobby-rejected");
            yield break;
        }

        serverRoundAdvanceQueued = false;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_RETURNED_TO_LOBBY score=" +
                  FormatScores(source, runtime.SessionActorCount) + " rosterPreserved=1 configPreserved=1");
    }

    /// <summary>
    /// Advances the rematch body by calling MoveNext inside try/catch, because C# forbids yield
    /// return inside a try block that has a catch. An exception logs the scene, state and flags,
    /// clears rematchStartQueued and fails closed.
    /// </summary>
    private IEnumerator StartAuthoritativeRematch(uint epoch)
    {
        IEnumerator body = StartAuthoritativeRematchBody(epoch);
        while (true)
        {
            object nextStep = null;
            bool moved = false;
            bool crashed = false;
            try
            {
                // Only MoveNext and Current run inside the try; the yield happens outside it.
                moved = body.MoveNext();
                if (moved) nextStep = body.Current;
            }
            catch (Exception exception)
            {
                crashed = true;
                string levelScene = "n/a";
                int levelLive = -1;
                if (levelManager != null)
                {
                    levelLive = levelManager.level != null ? 1 : 0;
                    levelScene = levelManager.currentScene ?? "null";
                }
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_REMATCH_START_EXCEPTION type=" +
                               exception.GetType().Name + " message=" + exception.Message +
                               " side=" + SideName() + " slot=" +
                               (runtime != null ? runtime.LocalSlot : -1) +
                               " epoch=" + epoch + " levelLive=" + levelLive +
                               " scene=" + levelScene +
                               " gameState=" +
                               (gameManager != null
                                   ? gameManager.gameState.ToString()
                                   : "n/a") +
                               " playing=" + (playing ? 1 : 0) +
                               " rematchStartQueued=" +
                               (rematchStartQueued ? 1 : 0) +
                               " site=" + FormatExceptionSite(exception, 3));
                rematchStartQueued = false;
                FailClosed("rematch-start-exception");
            }
            // Stops when the body ends or throws. Otherwise it forwards the body's yielded value,
            // such as null or a nested wait, to Unity.
            if (crashed || !moved) yield break;
            yield return nextStep;
        }
    }

    /// <summary>
    /// Shared by server and client. The server chooses the map and orders round 1, while the client
    /// consumes that order and resolves the map. Both then install the seed and playlist, reset
    /// match-level state, close menus and wait for round entry before setting playing back to true.
    /// </summary>
    private IEnumerator StartAuthoritativeRematchBody(uint epoch)
    {
        // playing stays false for the whole startup and is set true only after the round entry
        // check.
        playing = false;

        string failure;
        uint roundSeed = 0u;
        if (NetMode.IsServer)
        {
            OnlineRandomMapCatalog.Entry chosenMap;
            // The previous map's Id is passed in, or 255 when no map was selected yet.
            bool selected = OnlineRandomMapCatalog.TryChooseEligible(levelManager, gameManager, runtime.SessionActorCount,
                                                                     selectedMap == null ? (byte)255 : selectedMap.Id,
                                                                     out chosenMap, out failure);
            if (!selected)
            {
                FailClosed("rematch-random-map-selection-" + (failure ?? "unknown"));
                yield break;
            }

            selectedMap = chosenMap;
            // The server orders round 1 and receives initialLevelEpoch and the round seed through
            // the out parameters.
            if (!runtime.ServerBeginLevelLoad(1, selectedMap.Id, selectedMap.Path,
                                              out initialLevelEpoch, out roundSeed))
            {
                FailClosed("rematch-level-order-rejected");
                yield break;
            }
        }
        else
        {
            PlayableOnlineLevelTransition transition = default(PlayableOnlineLevelTransition);
            float orderDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            // The client polls each frame until a level-load order is consumed or the deadline
            // passes. On timeout, transition stays default with Epoch 0, which the next check
            // rejects.
            while (!runtime.TryConsumeLevelLoad(ref consumedLevelEpoch, out transition) &&
                   Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(orderDeadline))
                yield return null;

            // Only an order with a non-zero epoch for round 1 is a valid rematch start.
            if (transition.Epoch == 0u || transition.RoundNumber != 1)
            {
                FailClosed("rematch-level-order-mismatch");
                yield break;
            }
            initialLevelEpoch = transition.Epoch;
            roundSeed = transition.RoundSeed;
            // selectedMap is written directly through the out parameter, including when resolution
            // fails.
            bool isClient = OnlineRandomMapCatalog.TryResolveEligible(levelManager, gameManager,
                                                                      runtime.SessionActorCount, transition.MapId,
                                                                      out selectedMap, out failure);
            LogClientMapResolve(
                "rematch", transition.MapId, isClient, failure);
            if (!isClient)
            {
                FailClosed("rematch-random-map-resolution-" + (failure ?? "unknown"));
                yield break;
            }
        }

        // Both sides install the seed and forced path before BuildMatchPlaylist.
        NetRoster.InstallRoundSeed(roundSeed);
        NetRoster.ForcedLevelPath = selectedMap.Path;
        levelManager.BuildMatchPlaylist(true);
        runtime.PrepareRematchSimulation(epoch);
        // Clearing these lets the new match seal its own result under a fresh economic id.
        currentEconomicMatchId = null;
        hostedMatchResultCaptured = false;
        serverMatchDecidedBeforeFirstRoundEntry = false;
        onlineMatchEndGateArmed = false;
        // The match-end, network and round-end menus are all closed before
        // the new match starts.
        PopInterstitital(UIMenuBase.MenuType.MatchEnd);
        PopInterstitital(UIMenuBase.MenuType.Network);
        PopInterstitital(UIMenuBase.MenuType.RoundEnd);
        // This coroutine is started on uiManager and runs independently of this one.
        uiManager.StartCoroutine(uiManager.WaitForMatchStartThenClose(null, true));
        // One frame passes before the client reasserts its puppets.
        yield return null;
        if (NetMode.IsClient && !TryReassertClientPuppets())
        {
            yield break;
        }

        float deadline = Time.realtimeSinceStartup + OverallMatchStartTimeoutSeconds;
        bool rematchIntroObserved = false;
        // serverRoundEntryAwaited is raised only on the server for the duration of this wait, and
        // EndServerRoundEntryWait receives the final verdict.
        serverRoundEntryAwaited = NetMode.IsServer;
        SOLVEDEX.Net.Skeleton.OnlineRoundEntryVerdict rematchEntry;
        // ObserveRoundEntry is polled each frame while it returns Wait. The ref flag keeps the
        // intro-observed state across polls.
        while ((rematchEntry = ObserveRoundEntry(
                   gameManager, NetMode.IsServer,
                   ref rematchIntroObserved)) ==
                   SOLVEDEX.Net.Skeleton.OnlineRoundEntryVerdict.Wait &&
               Time.realtimeSinceStartup <
               EcheanceSansLaPauseDeLAppli(deadline))
        {
            yield return null;
        }
        EndServerRoundEntryWait(rematchEntry, "revanche");
        // An Abandoned verdict is accepted below even when the state is not Playing.
        bool rematchEnded =
            rematchEntry == SOLVEDEX.Net.Skeleton.OnlineRoundEntryVerdict.Abandoned;

        // The player count must equal the session actor count, including in the abandoned case.
        if ((gameManager.gameState != GameManager.GameState.Playing &&
             !rematchEnded) ||
            gameManager.players.Count != runtime.SessionActorCount)
        {
            FailClosed("rematch-start-timeout");
            yield break;
        }
        if (NetMode.IsClient && !TryReassertClientPuppets())
        {
            yield break;
        }
        if (NetMode.IsClient)
        {
            // The client presentation timeline is reset only after the round entry checks pass.
            ResetClientPresentationTimeline();
        }

        // Every per-match flag is reset before the abandoned branch, so both exits leave the same
        // state with playing true.
        locallyLoadedRound = gameManager.roundNumber;
        clientRoundEndPresented = false;
        clientRoundTransitionCovered = false;
        DisarmRoundTransitionCoverWatchdog();
        clientRoundScorePresentationDegraded = false;
        clientRoundScorePresentationDelegated = false;
        clientLevelFollowQueued = false;
        serverRoundAdvanceQueued = false;
        rematchStartQueued = false;
        clientMatchWinnerWriteDeferredWarned = false;
        playing = true;
        playingSince = Time.realtimeSinceStartup;
        if (rematchEnded)
        {
            // The rematch round already ended before its entry was observed.
            CompleteServerRoundEndedBeforeEntry(
                gameManager, "revanche", true);
            yield break;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_PLAYING side=" + SideName() +
                  " slot=" + runtime.LocalSlot + " epoch=" + epoch +
                  " mapId=" + selectedMap.Id + " roster=" +
                  FormatRosterCasts(customGame, runtime.SessionActorCount));
    }
}
