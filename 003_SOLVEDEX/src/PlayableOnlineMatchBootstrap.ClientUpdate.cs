/*
 * Drives the client side of an online match from frame to frame. It restores captured menu
 * settings and attaches a puppet to every roster player, binding input for the local seat. Each
 * Update then drains snapshots and reliable disc events from the runtime into a bounded
 * presentation buffer and per-disc sample rings, and after that runs the rendering, prediction and
 * pose-commit steps in a fixed order. State is shared through the puppets dictionary keyed by
 * slot, the presentation buffer, the critical-event watermarks and the pending departure fields.
 * TryAttachClientPuppets must have filled puppets and the local input fields before snapshots are
 * consumed. Any inconsistency ends in FailClosed with a reason string.
 */
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using Rewired;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Writes the captured snapshot back onto the SettingsManager it came from, then clears the
    /// capture flag and owner, so a second call does nothing until a new snapshot is captured.
    /// </summary>
    private void RestoreSettings()
    {
        // There is nothing to restore unless a snapshot was captured and its owner is still known.
        if (!settingsSnapshotCaptured || settingsSnapshotOwner == null)
        {
            return;
        }

        SettingsManager manager = settingsSnapshotOwner;
        // The captured MatchSettings instance replaces the manager's only when one was stored;
        // otherwise the field writes below land on whatever MatchSettings the manager holds now.
        if (settingsSnapshot.MatchSettingsInstance != null)
        {
            manager.MatchSettings = settingsSnapshot.MatchSettingsInstance;
        }

        manager.showcaseMode = settingsSnapshot.ShowcaseMode;
        manager.trailerMode = settingsSnapshot.TrailerMode;
        manager.teamCount = settingsSnapshot.TeamCount;
        manager.matchType = settingsSnapshot.MatchType;
        manager.matchScoreGoal = settingsSnapshot.MatchScoreGoal;
        manager.numBots = settingsSnapshot.NumBots;
        manager.numPlayers = settingsSnapshot.NumPlayers;
        manager.tieBreaker = settingsSnapshot.TieBreaker;
        // These writes go through manager.MatchSettings after any replacement above, so they
        // target the restored instance.
        manager.MatchSettings.includeTutorial = settingsSnapshot.IncludeTutorial;
        manager.MatchSettings.autoBalance = settingsSnapshot.AutoBalance;
        manager.MatchSettings.canRetrieveDiscs = settingsSnapshot.CanRetrieveDiscs;
        manager.MatchSettings.canThrowDiscs = settingsSnapshot.CanThrowDiscs;
        manager.MatchSettings.availablePowerups = settingsSnapshot.AvailablePowerups;
        manager.MatchSettings.victoryConditionDeathMatch = settingsSnapshot.DeathMatchVictory;
        manager.MatchSettings.victoryConditionTeamUp = settingsSnapshot.TeamVictory;
        manager.MatchSettings.victoryConditionGoldenFrisbee = settingsSnapshot.GoldenVictory;
        manager.MatchSettings.suddenDeathTime = settingsSnapshot.SuddenDeathTime;
        // Clearing both fields makes restoration happen only once.
        settingsSnapshotCaptured = false;
        settingsSnapshotOwner = null;
        Debug.Log("[SOLVEDEXNet] NET_MENU_SETTINGS_RESTORED");
    }

    /// <summary>
    /// Adds a PlayableOnlinePuppet to each player in gameManager.players, keyed by playerID, and
    /// binds input for the player whose id equals runtime.LocalSlot. On the first roster problem it
    /// calls FailClosed and returns false; puppets added before that point stay in the dictionary.
    /// </summary>
    private bool TryAttachClientPuppets(GameManager gameManager)
    {
        for (int index = 0; index < gameManager.players.Count; index++)
        {
            Player gamePlayer = gameManager.players[index];
            // A player is rejected when it is null, its id lies outside 0..SessionActorCount-1, or
            // its id is already in puppets; with SessionActorCount 2, ids 0 and 1 each pass once,
            // and a second player with id 1 fails.
            if (gamePlayer == null || gamePlayer.playerID < 0 ||
                gamePlayer.playerID >= runtime.SessionActorCount || puppets.ContainsKey(gamePlayer.playerID))
            {
                FailClosed("invalid-client-player-roster");
                return false;
            }

            PlayableOnlinePuppet puppet = gamePlayer.gameObject.AddComponent<PlayableOnlinePuppet>();
            puppet.Initialize(gamePlayer, gamePlayer.playerID, runtime.LocalSlot);
            puppets.Add(gamePlayer.playerID, puppet);
            // Only the local slot gets input binding; remote slots get just a puppet.
            if (gamePlayer.playerID == runtime.LocalSlot)
            {
                localInputSource = gamePlayer.GetComponent<PlayerInput>();
                // The local player must already carry a PlayerInput but no RewiredController,
                // because a fresh one is added below.
                if (localInputSource == null || gamePlayer.GetComponent<RewiredController>() != null)
                {
                    FailClosed("local-input-puppet-invalid");
                    return false;
                }

                // ControllerButtons reads members of the private Rewired player
                // through a type-specific shallow copy. Reusing MatchManager's
                // RewiredController would copy it back onto that match player in
                // the client process. The isolated component is bound to the same
                // Rewired player-zero state and is deliberately absent from the
                // match manager; it is not an Ownership-shim test or an injection
                // path.
                localInputController = gamePlayer.gameObject.AddComponent<RewiredController>();
                // Id 0 matches the Rewired player-zero binding described above.
                localInputController.rewiredID = 0;
                localInputSource.rewiredController = localInputController;
                // The runtime receives the PlayerInput only after its controller field points at
                // the new component, and prediction is configured against the same player.
                runtime.SetLocalInputSource(localInputSource);
                runtime.ConfigureLocalPrediction(gamePlayer);
                Debug.Log("[SOLVEDEXNet] PLAYABLE_LOCAL_INPUT_BOUND slot=" + runtime.LocalSlot +
                          " source=RewiredController playerInputEnabled=" +
                          (localInputSource.enabled ? 1 : 0));
            }
        }

        // The per-player checks already reject duplicates and out-of-range ids, so a mismatch here
        // means some slot has no player; SessionActorCount 2 with a single player gives Count 1
        // and fails.
        if (puppets.Count != runtime.SessionActorCount)
        {
            FailClosed("client-puppet-count-mismatch");
            return false;
        }
        // Catches a roster with no player at LocalSlot, where the loop never bound input.
        if (localInputSource == null || localInputController == null)
        {
            FailClosed("client-local-input-not-bound");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Per-frame driver. Departure notices are captured even when not playing, but the client
    /// presentation pass runs only while playing, inside a try whose finally reports the bytes
    /// allocated during it. Rematch start, round-end and level-follow handling come next, then the
    /// optional auto-stop.
    /// </summary>
    private void Update()
    {
        if (stopping || runtime == null)
        {
            return;
        }
        // The departure is only recorded here; TryFinalizePeerDeparture decides later whether
        // enough state has arrived to act on it. A newer departure overwrites one not yet
        // finalized.
        if (NetMode.IsClient &&
            runtime.TryConsumePeerDeparture(out int departedSlot, out uint departureCriticalWatermark))
        {
            pendingDepartureSlot = departedSlot;
            pendingDepartureCriticalWatermark = departureCriticalWatermark;
        }
        // While not playing, the client still tries to finalize a pending departure, but no
        // snapshot, rematch or level handling happens.
        if (!playing)
        {
            if (NetMode.IsClient)
            {
                TryFinalizePeerDeparture();
            }
            return;
        }

        if (NetMode.IsClient)
        {
            // The allocation delta measured from here to the finally covers the whole presentation
            // pass, including the exception path.
            long allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                // Reset each frame before anything renders.
                actorsRenderedThisFrame = false;
                // Snapshots drain before reliable disc taps, and both before any rendering, so
                // this frame's presentation sees everything received so far.
                ConsumeClientSnapshots();
                ConsumeReliableDiscTransitionTaps();
                // A no-op input tick is neither a simulation action nor a prediction.
                // Clear the ledger/pose only when no unapplied critical prefix exists,
                // so a request-discarding presentation frame cannot erase a required
                // acknowledgement or cue. A non-empty prefix remains for the following
                // normal frame. An old local action cannot resurrect through the
                // authoritative exclusion until a NEW tick is both newly requested and
                // predictable; the floating position then re-anchors/releases.
                bool hasRequiredCriticalPrefix = PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(
                    lastAppliedCriticalEventId, runtime.LastReliableCriticalEventId,
                    latestReceivedCriticalEventWatermark);
                // Both resets apply only while the runtime reports no local predicted actions and
                // differ only in their last argument. With a required critical prefix pending, the
                // reset happens only if the presentation is dirty. Without one, it happens when
                // any predicted state exists: ledger entries, the dirty flag, a held aim or
                // registered disc cues.
                if (!runtime.LocalPredictedActionsAvailable && hasRequiredCriticalPrefix &&
                    predictedActionPresentationDirty)
                {
                    ResetPredictedActionPresentation(
                        "runtime-terminal-prefix", true, true);
                }
                else if (!runtime.LocalPredictedActionsAvailable && !hasRequiredCriticalPrefix &&
                         (predictedActionLedger.Count > 0 || predictedActionPresentationDirty ||
                          chargeThrowState.aimHeld || discCueRegistry.Count > 0))
                {
                    ResetPredictedActionPresentation(
                        "runtime-suppressed", true, false);
                }
                // The local puppet opens its presentation frame before the dash and render steps
                // below write to it; the pose is committed later in this method.
                if (puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet localPredictionPresentation) &&
                    localPredictionPresentation != null)
                {
                    localPredictionPresentation.BeginLocalPresentationFrame();
                }
                // The dash is consumed from the runtime first, so if the local puppet is missing
                // the consumed dash is dropped rather than kept for a later frame.
                if (runtime.TryConsumePredictedDashPresentation(out uint predictedDashConfirmationTick,
                        out UnityEngine.Vector2 predictedDashInput, out bool predictedDashStartedOutsideDrive,
                        out float predictedDashSeconds) &&
                    puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet predictedDashPresentation) &&
                    predictedDashPresentation != null)
                {
                    predictedDashPresentation.BeginPredictedDashPresentation(
                        predictedDashConfirmationTick, predictedDashInput,
                        predictedDashStartedOutsideDrive, predictedDashSeconds);
                }
                RenderBufferedPresentation();
                RenderLocalPathEchoPresentation();
                RenderLocalPredictionPresentation();
                ApplyLocalShowingOffPresentation();
                ObservePredictedThrowBlockMirror();
                ConsumePredictedActionConfirmations();
                ConsumePredictedAttackPresentations();
                ConsumePredictedInputPresentations();
                discCueRegistry.Update();
                // The presentation ledger is advanced only after the remote
                // components have drained their discrete events. Its exclusive
                // settlement tick is then used to erase an authored remote wake
                // frame before the same visual commit publishes the remaining
                // post-settlement cue.
                UpdatePredictedWorldActionLedger();
                PublishSpeculativeAttackMirror();
                if (puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet localPuppet) && localPuppet != null)
                {
                    // Simulation corrections are consumed only when path echo is off; with path
                    // echo on they stay in the runtime, and the echo observes the committed
                    // continuity instead.
                    if (!runtime.LocalPathEchoEnabled &&
                        runtime.TryConsumeSimulationCorrection(out UnityEngine.Vector2 correctionError,
                            out float correctionDurationSeconds, out bool forceSnap))
                    {
                        localPuppet.InjectSimulationCorrection(correctionError, correctionDurationSeconds, forceSnap);
                    }
                    // The pose is committed once per frame using unscaledDeltaTime, so a
                    // Time.timeScale change does not scale the step.
                    PlayableOnlinePresentationContinuityResult continuity = localPuppet.CommitLocalPresentationPose(
                        UnityEngine.Time.unscaledDeltaTime, runtime.LocalPredictionEnabled, runtime.LocalPredictionActive);
                    if (runtime.LocalPathEchoEnabled)
                    {
                        runtime.ObserveLocalPathEchoPresentation(continuity);
                    }
                    // The committed hitstop clock is the unique presentation boundary: pose ownership,
                    // action intent and this diagnostics boundary all advance exactly once.
                    if (NetMode.VerboseNetworkLogging && diagnosticActionPoseTick != 0u)
                    {
                        // The acknowledged tick falls back to 0 when no local actor frame has been
                        // received yet.
                        localPuppet.LogDiagnosticActionPose(
                            diagnosticActionPoseType, diagnosticActionPoseTick,
                            hasLatestReceivedLocalActor ? latestReceivedLocalActor.AckedInputTick : 0u,
                            runtime.LocalPredictionActive);
                        // Zeroing the tick makes this log fire once per recorded action pose.
                        diagnosticActionPoseTick = 0u;
                        diagnosticActionPoseType = null;
                    }
                }
                // These presentation updates run after the local pose is committed.
                UpdateOutOfBoundsWarnings();
                UpdateWetFloorPresentations();
                UpdateDebrisPresentations();
                // A finalized departure ends the frame here, skipping rematch, level-follow and
                // auto-stop handling; the finally still reports allocations.
                if (TryFinalizePeerDeparture())
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                // When no level manager exists, the log reports scene "n/a" and level availability
                // -1.
                string levelScene = "n/a";
                int levelAvailable = -1;
                if (levelManager != null)
                {
                    levelAvailable = levelManager.level != null ? 1 : 0;
                    levelScene = levelManager.currentScene ?? "null";
                }
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_APPLY_EXCEPTION type=" +
                               exception.GetType().Name + " message=" + exception.Message +
                               " levelLive=" + levelAvailable +
                               " scene=" + levelScene +
                               " gameState=" + (gameManager != null ? gameManager.gameState.ToString() : "n/a") +
                               " levelFollowQueued=" + (clientLevelFollowQueued ? 1 : 0) +
                               " renderTick=" + lastRenderServerTick +
                               " bufferCount=" + presentationBuffer.Count +
                               " presentationDropped=" + presentationFramesDropped +
                               " site=" + FormatExceptionSite(exception, 3));
                // Any exception in the client pass is logged with level and buffer context and
                // turned into FailClosed instead of being rethrown.
                FailClosed("snapshot-application-exception");
                return;
            }
            finally
            {
                // The delta is reported on success, on exception and on the early return after a
                // finalized departure.
                if (runtime != null)
                {
                    runtime.ObservePresentationAllocatedBytes(
                        GC.GetAllocatedBytesForCurrentThread() - allocatedBefore);
                }
            }
        }

        // A confirmed rematch is executed by the authoritative host only. The id
        // guard makes stale watermarks from the completed match inert and lets
        // the client follow this same server-authored start transition.
        if (!rematchStartQueued && runtime.TryConsumeRematchStart(ref consumedRematchEpoch))
        {
            // The queued flag stops later frames from starting a second rematch coroutine;
            // consumedRematchEpoch is passed by ref so the runtime can advance the stored epoch.
            rematchStartQueued = true;
            OnlineMatchIdentity.Clear("revanche");
            StartCoroutine(StartAuthoritativeRematch(consumedRematchEpoch));
            // Returning skips level follow and auto-stop for this frame.
            return;
        }
        if (NetMode.IsClient)
        {
            // Reached only while playing, since the not-playing path returned earlier.
            TryPresentPendingRoundEnd();
            if (RoundTransitionCoverIsOverdue())
            {
                RecoverStalledRoundTransitionCover();
            }
            // A level load is consumed only after the round end is presented and the transition
            // cover is up, and never while a previous follow is queued. Until then the
            // short-circuit leaves the load in the runtime for a later frame.
            if (!clientLevelFollowQueued && clientRoundEndPresented &&
                clientRoundTransitionCovered &&
                runtime.TryConsumeLevelLoad(ref consumedLevelEpoch, out PlayableOnlineLevelTransition followedLevel))
            {
                // Never load the next level under the winning SOLVEDEX tile.  The
                // reliable event may arrive immediately after the terminal
                // snapshot, before Unity's end-of-frame render has exposed the
                // winner team colours.
                clientLevelFollowQueued = true;
                StartCoroutine(FollowAuthoritativeLevel(followedLevel));
            }
        }

        // Auto-stop is disabled when autoStopSeconds is 0 or less; otherwise it measures real time
        // since playingSince, so 30 seconds with playingSince at 10 fires once
        // realtimeSinceStartup reaches 40.
        if (autoStopSeconds > 0f && Time.realtimeSinceStartup - playingSince >= autoStopSeconds)
        {
            // Setting stopping first makes later Update calls return at the top.
            stopping = true;
            LogSummary("autostop");
            Debug.Log("[SOLVEDEXNet] PLAYABLE_AUTOSTOP seconds=" + F(autoStopSeconds));
            Application.Quit(0);
        }
    }

    /// <summary>
    /// Drains up to clientSnapshotDrainGuard frames per call. Each frame is validated, raises the
    /// tick watermarks, resolves acknowledgements and enters the presentation buffer, with the
    /// oldest frame evicted when the buffer is full. Any frame not accepted into the buffer is
    /// released back to the runtime in the finally. Running the guard out without the runtime
    /// running dry calls FailClosed.
    /// </summary>
    private void ConsumeClientSnapshots()
    {
        for (int drained = 0; drained < clientSnapshotDrainGuard; drained++)
        {
            // observedTick starts at the last accepted tick and is passed by ref, so the runtime
            // can write the consumed frame's tick into it.
            uint observedTick = lastReceivedSnapshotTick;
            if (!runtime.TryConsumeSnapshot(ref observedTick, out PlayableOnlineSnapshotFrame frame))
            {
                return;
            }
            bool ownershipAccepted = false;
            try
            {
                // The tick must strictly increase; a frame at or below the last accepted tick, one
                // with null arrays, or one whose actor count differs from SessionActorCount is
                // rejected, and the finally releases it.
                if (observedTick <= lastReceivedSnapshotTick || frame.Actors == null ||
                    frame.Actors.Length != runtime.SessionActorCount || frame.Discs == null || frame.Events == null)
                {
                    FailClosed("invalid-consumed-snapshot");
                    return;
                }

                lastReceivedSnapshotTick = observedTick;
                latestReceivedServerTick = frame.ServerTick;
                // The critical-event watermark only moves forward; a frame carrying a lower id
                // leaves it unchanged.
                if (frame.Match.LatestCriticalEventId > latestReceivedCriticalEventWatermark)
                {
                    latestReceivedCriticalEventWatermark = frame.Match.LatestCriticalEventId;
                }

                // The oldest frame is evicted and released before the new one is added, which
                // keeps the count at capacity.
                if (presentationBuffer.Count >= presentationBufferCapacity)
                {
                    BufferedSnapshot dropped = presentationBuffer.RemoveFirst();
                    runtime.ReleaseClientSnapshot(dropped.Frame);
                    presentationFramesDropped++;
                    // Logs the first drop and then every 600th, for example drops 1, 600 and 1200.
                    if (presentationFramesDropped == 1 || presentationFramesDropped % 600 == 0)
                    {
                        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PRESENTATION_OVERFLOW_DROPPED slot=" +
                                         runtime.LocalSlot + " droppedFrames=" + presentationFramesDropped +
                                         " capacity=" + presentationBufferCapacity +
                                         " droppedServerTick=" + dropped.Frame.ServerTick +
                                         " droppedSnapshotTick=" + dropped.Frame.SnapshotTick +
                                         " readyObserved=" + (dropped.ReadyObserved ? 1 : 0) +
                                         " lastSnapshotTick=" + lastSnapshotTick +
                                         " lastRenderServerTick=" + lastRenderServerTick +
                                         " gameState=" + (gameManager != null ? gameManager.gameState.ToString() : "n/a") +
                                         " levelFollowQueued=" + (clientLevelFollowQueued ? 1 : 0) +
                                         " outcome=oldest-frame-dropped");
                    }
                }
                // The peak is taken before the new frame is added, so it reflects the count after
                // any eviction.
                if (presentationBuffer.Count > presentationBufferPeak)
                {
                    presentationBufferPeak = presentationBuffer.Count;
                }

                // Every actor's Slot must name a seat that has a puppet; a bad slot throws, and
                // Update's catch turns that into FailClosed.
                for (int actorIndex = 0; actorIndex < frame.Actors.Length; actorIndex++)
                {
                    int slot = frame.Actors[actorIndex].Slot;
                    if (slot < 0 || slot >= runtime.SessionActorCount || !puppets.ContainsKey(slot))
                    {
                        throw new InvalidOperationException("snapshot-references-unknown-seat");
                    }
                }
                // The local actor is taken by array position LocalSlot, not by searching the Slot
                // fields checked above.
                latestReceivedLocalActor = frame.Actors[runtime.LocalSlot];
                hasLatestReceivedLocalActor = true;
                // With a single remote actor model, the remote actor sits at position 1 -
                // LocalSlot, so LocalSlot 0 reads index 1 and LocalSlot 1 reads index 0; otherwise
                // the remote cache is cleared.
                if (OnlineSessionPolicy.SupportsSingularRemoteActorModel(runtime.SessionActorCount))
                {
                    latestReceivedRemoteActor = frame.Actors[1 - runtime.LocalSlot];
                    hasLatestReceivedRemoteActor = true;
                }
                else
                {
                    latestReceivedRemoteActor = default(PlayableOnlineActorFrame);
                    hasLatestReceivedRemoteActor = false;
                }
                if (NetMode.VerboseNetworkLogging &&
                    puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet dashAckPuppet) &&
                    dashAckPuppet != null)
                {
                    dashAckPuppet.ObserveDiagnosticDashIngress(
                        latestReceivedLocalActor.AckedInputTick, frame.SnapshotTick, frame.ServerTick);
                }
                latestReceivedSelfMotorState = frame.SelfMotorState;
                hasLatestReceivedSelfMotorState = true;

                // Acknowledgements are the sole dual-authority exclusion path, but
                // they apply only after the reliable result prerequisite (or an
                // authoritative terminal/departure prefix) is covered.
                bool hasUnappliedCriticalPrefix = PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(
                    lastAppliedCriticalEventId, runtime.LastReliableCriticalEventId,
                    latestReceivedCriticalEventWatermark);
                // Acknowledgements are resolved before the frame enters the buffer, using the
                // prefix computed from the watermark just raised.
                ResolvePredictedActionAcknowledgements(latestReceivedLocalActor, hasUnappliedCriticalPrefix);
                presentationBuffer.Add(new BufferedSnapshot
                {
                    Frame = frame,
                    ReceivedAt = Time.unscaledTime,
                    ReadyObserved = false
                });
                // Set only after Add succeeds; from here the buffer owns the frame, and the
                // finally no longer releases it.
                ownershipAccepted = true;
            }
            finally
            {
                if (!ownershipAccepted)
                {
                    runtime.ReleaseClientSnapshot(frame);
                }
            }
        }
        // Reached only when the loop ran clientSnapshotDrainGuard times and the runtime still had
        // frames.
        FailClosed("snapshot-drain-guard-exhausted");
    }

    /// <summary>
    /// Asks PlayableOnlineSnapshotCausality whether the pending departure can be finalized against
    /// the latest match snapshot. If so, it applies any covered critical events not yet applied,
    /// logs whether the departure watermark was reached, clears the pending departure and fails
    /// closed naming the departed slot. Returns true only in that case.
    /// </summary>
    private bool TryFinalizePeerDeparture()
    {
        // A pending departure is signaled by pendingDepartureSlot >= 0; -1 means none.
        PlayableOnlinePeerDepartureCausalDecision decision =
            PlayableOnlineSnapshotCausality.ResolvePeerDeparture(
                pendingDepartureSlot >= 0, pendingDepartureCriticalWatermark,
                hasMatchSnapshot, latestSnapshotServerTick, latestMatch.LatestCriticalEventId);
        if (!decision.ShouldFinalizeImmediately)
        {
            return false;
        }

        // Recover a concrete terminal suffix only if reliable transport delivered
        // it before the peer-left control stream. A mere gap below its watermark
        // is not evidence of a terminal event, and a different critical body at
        // the covered terminal state is an invariant violation.
        if (lastAppliedCriticalEventId < decision.CoveredCriticalEventId)
        {
            // The applied snapshot tick and covered event id bound what the runtime copies into
            // the scratch list, which is then applied as one batch at the last snapshot tick.
            runtime.ConsumeCriticalEventsInto(
                decision.AppliedSnapshotServerTick, decision.CoveredCriticalEventId, criticalEventScratch);
            ApplyEventBatch(lastSnapshotTick, criticalEventScratch, true);
        }
        // Copied before the pending fields are reset, so the log and the FailClosed reason still
        // name the slot; slot 1 yields "peer-left-slot-1".
        int departedSlot = pendingDepartureSlot;
        uint departureCriticalWatermark = pendingDepartureCriticalWatermark;
        // Warns when the decision reports an uncovered suffix or applied events still sit below
        // the departure watermark; both branches end in FailClosed.
        if (decision.HasUncoveredTerminalSuffix || lastAppliedCriticalEventId < departureCriticalWatermark)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_CAUSAL_SUFFIX_DROPPED slot=" +
                             runtime.LocalSlot + " departedSlot=" + departedSlot +
                             " departureWatermark=" + departureCriticalWatermark +
                             " coveredStateTick=" + decision.AppliedSnapshotServerTick +
                             " coveredStateWatermark=" + decision.CoveredCriticalEventId +
                             " lastAppliedCritical=" + lastAppliedCriticalEventId +
                             " failClosed=true");
        }
        else
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_CAUSAL_PREFIX_APPLIED slot=" +
                      runtime.LocalSlot + " departedSlot=" + departedSlot +
                      " criticalWatermark=" + departureCriticalWatermark +
                      " lastAppliedCritical=" + lastAppliedCriticalEventId);
        }
        pendingDepartureSlot = -1;
        pendingDepartureCriticalWatermark = 0u;
        FailClosed("peer-left-slot-" + departedSlot);
        return true;
    }

    /// <summary>
    /// Drains every reliable disc-transition tap. Teleports declare a discontinuity, and a death
    /// with a valid slot records a pending transition for that slot. Every other event may update
    /// the cue registry and disc puppets, then goes to the disc sample ring.
    /// </summary>
    private void ConsumeReliableDiscTransitionTaps()
    {
        while (runtime.TryConsumeReliableDiscTransitionTap(out PlayableOnlineEventFrame evt))
        {
            if (evt.Type == PlayableOnlineEventType.PlayerTeleported)
            {
                DeclarePlayerTeleportDiscontinuity(evt);
            }
            else if (evt.Type == PlayableOnlineEventType.PlayerDied && evt.SubjectSlot >= 0 &&
                     evt.SubjectSlot < runtime.SessionActorCount)
            {
                // Keyed by subject slot, so a newer death for the same slot replaces the earlier
                // entry. A PlayerDied with an out-of-range slot falls to the else branch, where
                // InsertDiscTransitionSample ignores its type.
                pendingOwnerDeathTransitions[evt.SubjectSlot] =
                    new PendingOwnerDeathTransition { EventId = evt.EventId, ServerTick = evt.ServerTick };
            }
            else
            {
                if (evt.Type == PlayableOnlineEventType.DiscThrown)
                {
                    // Only throws are observed by the cue registry before the sample insert.
                    discCueRegistry.ObserveReliableThrow(evt, runtime.LocalSlot);
                }
                // Pickup conservatively removes the local registration. A new
                // throw may safely register only after this reliable removal.
                if (evt.Type == PlayableOnlineEventType.DiscPickedUp)
                {
                    discCueRegistry.RemoveEntity(evt.EntityId, "authoritative-pickup");
                    // The held-disc visual is kept only if the disc puppet exists, accepts the
                    // queued pickup, and the subject slot has a puppet; a rejected queue skips the
                    // hold.
                    if (discPuppets.TryGetValue(evt.EntityId, out PlayableOnlineDiscPuppet pickedPuppet) &&
                        pickedPuppet != null &&
                        pickedPuppet.QueuePickupPresentation(
                            evt.EventId, evt.ServerTick,
                            new UnityEngine.Vector2(evt.StatePositionX, evt.StatePositionY),
                            new UnityEngine.Vector2(evt.StateVector0X, evt.StateVector0Y), evt.SubjectSlot,
                            lastRenderServerTick, CurrentArrivalQuantumSeconds(), UnityEngine.Time.unscaledTime) &&
                        puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet collectingPuppet) &&
                        collectingPuppet != null)
                    {
                        // Carry strictly covers the disc's local glide; the rendered disc
                        // never sits hidden on frames where both objects appear absent.
                        collectingPuppet.HoldHeldDiscVisual();
                    }
                }
                // Throws, pickups and any other event reaching this branch arrive here; the ring
                // insert filters by type.
                InsertDiscTransitionSample(evt);
            }
        }
    }

    // All observation flows through here, so a latch estimate reads only
    // rings populated from observed traffic (symmetric observation). The
    // returned ring is the SAME object every existing call site used for
    // reads; retirement/eviction return it to the bounded-pool discipline
    // instead of letting it outlive its protocol bounds.
    private PlayableOnlineDiscSampleRing GetOrCreateDiscSampleRing(uint entityId, double observedServerTick)
    {
        // Activity is recorded before the lookup, so an entity whose ring already exists still has
        // its last-seen tick advanced.
        ObserveDiscSampleRingActivity(entityId, observedServerTick);
        if (!discSampleRings.TryGetValue(entityId, out PlayableOnlineDiscSampleRing ring))
        {
            PlayableOnlineDiscSampleRing rented;
            try
            {
                // If the pool is exhausted, Rent's InvalidOperationException triggers one eviction
                // attempt; when nothing can be evicted, the original exception is rethrown to the
                // caller.
                rented = discSampleRingPool.Rent();
            }
            catch (InvalidOperationException)
            {
                // Manufacturing a later exact-ID arrival is authoritative work
                // and must not be denied by retired history. A valid candidate
                // must be prepared, rather than abandoning its current latch.
                if (!TryEvictLeastRecentlySeenDiscSampleRing(entityId)) throw;
                // This second Rent is unguarded, so a failure here propagates to the caller.
                rented = discSampleRingPool.Rent();
            }
            discSampleRings.Add(entityId, rented);
            ring = rented;
        }
        return ring;
    }

    /// <summary>
    /// Keeps the highest server tick seen per entity; a stored 120.5 stays when 118 or 120.5 is
    /// observed and becomes 121 when 121 arrives.
    /// </summary>
    private void ObserveDiscSampleRingActivity(uint entityId, double observedServerTick)
    {
        if (discSampleRingLastSeenTicks.TryGetValue(entityId, out double existingTick) &&
            existingTick >= observedServerTick) return;
        discSampleRingLastSeenTicks[entityId] = observedServerTick;
    }

    /// <summary>
    /// Routes a disc event into that entity's sample ring; events with a zero entity id or event id
    /// are ignored.
    /// </summary>
    private void InsertDiscTransitionSample(in PlayableOnlineEventFrame evt)
    {
        if (evt.EntityId == 0u || evt.EventId == 0u) return;
        // DiscEvaluated inserts a Basis discontinuity carrying position, state and both vectors,
        // then returns before the transition switch.
        if (evt.Type == PlayableOnlineEventType.DiscEvaluated)
        {
            GetOrCreateDiscSampleRing(evt.EntityId, evt.ServerTick).InsertDiscontinuity(
                evt.ServerTick, evt.EventId, PlayableOnlineDiscSampleKind.Basis,
                new UnityEngine.Vector2(evt.StatePositionX, evt.StatePositionY),
                new UnityEngine.Vector2(evt.StateX, evt.StateY),
                new UnityEngine.Vector2(evt.StateVector0X, evt.StateVector0Y),
                new UnityEngine.Vector2(evt.StateVector1X, evt.StateVector1Y));
            return;
        }
        // Types other than thrown, dropped and picked up hit the default case and return without
        // creating a ring.
        PlayableOnlineDiscSampleKind kind; UnityEngine.Vector2 velocity; UnityEngine.Vector2 angularMotion;
        switch (evt.Type)
        {
            // DiscThrown carries the freshly-assigned in-flight velocity in BOTH
            // channels (vector0 == vector1) per the protocol event table; mirror
            // what the disc mover reads so a latch dating inside the throw frame
            // identifies the flight, not whatever motion preceded it.
            case PlayableOnlineEventType.DiscThrown:
                kind = PlayableOnlineDiscSampleKind.FlightVelocity;
                angularMotion = new UnityEngine.Vector2(evt.StateVector1X, evt.StateVector1Y);
                velocity = angularMotion; break;
            case PlayableOnlineEventType.DiscDropped:
                kind = PlayableOnlineDiscSampleKind.Drop;
                velocity = new UnityEngine.Vector2(evt.StateVector0X, evt.StateVector0Y);
                angularMotion = new UnityEngine.Vector2(evt.StateVector1X, evt.StateVector1Y); break;
            case PlayableOnlineEventType.DiscPickedUp:
                // A pickup has zero angular motion and also records the entity's retirement event
                // id, keeping the largest; receipts 40 then 35 leave 40.
                kind = PlayableOnlineDiscSampleKind.Pickup;
                velocity = new UnityEngine.Vector2(evt.StateVector0X, evt.StateVector0Y);
                angularMotion = UnityEngine.Vector2.zero;
                // One entity can legally observe multiple terminal APIs. The
                // per-entity event watermark, not the host tick, decides latch
                // eligibility; the largest retirement event retains its draining
                // grace across those repeated reliable receipts.
                if (!terminalDiscRetirementEvents.TryGetValue(evt.EntityId, out uint retiredEvent) ||
                    evt.EventId > retiredEvent)
                {
                    terminalDiscRetirementEvents[evt.EntityId] = evt.EventId;
                }
                break;
            default: return;
        }
        // The ring is fetched, and rented if new, only after the event type is accepted.
        GetOrCreateDiscSampleRing(evt.EntityId, evt.ServerTick).InsertTransition(
            evt.ServerTick, evt.EventId, kind, new UnityEngine.Vector2(evt.StatePositionX, evt.StatePositionY),
            velocity, angularMotion);
    }
}
