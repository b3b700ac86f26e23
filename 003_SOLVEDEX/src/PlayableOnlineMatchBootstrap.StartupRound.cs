/*
 * Runs the startup barrier for an online round once the level has loaded. In
 * CoordinateLoadedStartupRound, a client acknowledges the level epoch and waits for the server's
 * round start. A server waits for every client's acknowledgement, then begins and broadcasts the
 * round. Only after that do both sides start the round locally and wait for the Playing state.
 * Failed checks and timeouts end in FailClosed with a reason token, and a server whose session is
 * terminating shuts down through the peer-departure path instead. Helpers cover client puppet
 * reassertion, score reading, milestone screenshots, an end-of-frame debris measurement log, and
 * environment and tuning switches read at setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Coroutine that gates the first spawn of a round on both sides agreeing on initialLevelEpoch.
    /// A rematch skips the rejoin path and the arena reveal, and it reasserts existing client
    /// puppets instead of attaching new ones.
    /// </summary>
    public IEnumerator CoordinateLoadedStartupRound(GameManager source, bool rematch)
    {
        // A rejoin startup applies only to a rejoining client's non-rematch start, so every
        // rematch takes the ordinary path.
        bool rejoinStartup = rejoinClientStartup && !rematch;
        // A rejoining client expects the round carried by its invite, and every other start
        // expects round 1. For example, an invite for round 3 expects 3, while a fresh start whose
        // GameManager reports round 2 fails the barrier.
        int expectedRound = rejoinStartup ? rejoinInvite.RoundNumber : 1;
        // Preconditions: the coroutine must be running on the bound GameManager, with a nonzero
        // epoch, still in Loading, not aborted, and on the expected round.
        if (stopping || runtime == null || source == null || source != gameManager ||
            initialLevelEpoch == 0 || source.abortLoading ||
            source.gameState != GameManager.GameState.Loading ||
            source.roundNumber != expectedRound)
        {
            FailClosed("startup-level-barrier-invalid");
            yield break;
        }

        if (NetMode.IsClient)
        {
            // TryReassertClientPuppets already reports its own failure reason, so a false result
            // only ends the coroutine here.
            if (rematch && !TryReassertClientPuppets()) yield break;
            // The external server owns whether the complete ordered client corps
            // exists. A local count of two is never a proof of match validity.
            yield return OnlineSeatCorps.AttendreLeChargement(
                () => stopping || runtime == null);
            // Checked again after the wait, because the same stop predicate can end
            // AttendreLeChargement early.
            if (stopping || runtime == null) yield break;
            // The acknowledgement carries the same epoch that the server later checks in
            // ServerAllClientsLoaded, and a rejected acknowledgement ends startup.
            if (!runtime.ClientMarkLevelLoaded(initialLevelEpoch))
            {
                FailClosed("startup-level-ack-rejected");
                yield break;
            }

            // The deadline is taken from realtimeSinceStartup, but each frame compares against
            // EcheanceSansLaPauseDeLAppli(clientDeadline) rather than the raw value.
            float clientDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            bool ready;
            // Assigning inside the condition keeps the last poll result, so after the loop ready
            // tells whether the round start was consumed or the deadline ran out.
            while (!(ready = runtime.TryConsumeRoundStart(initialLevelEpoch)) &&
                Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(clientDeadline))
            {
                if (rejoinStartup)
                {
                    // While waiting, a rejoining client applies any pending handback every frame.
                    // A pending rejoin report or a stop ends the coroutine without FailClosed.
                    ApplyPendingRejoinHandback();
                    if (rejoinReportPending || stopping || runtime == null) yield break;
                }
                yield return null;
            }
            if (!ready)
            {
                FailClosed(rejoinStartup
                    ? "rejoin-round-start-timeout" : "startup-round-start-timeout");
                yield break;
            }
            if (rejoinStartup)
            {
                // One more apply covers a handback that arrives in the same frame as the round
                // start. A round start with no applied handback is refused.
                ApplyPendingRejoinHandback();
                if (!rejoinHandbackApplied)
                {
                    FailClosed("rejoin-round-start-without-handback");
                    yield break;
                }
            }
        }
        else if (NetMode.IsServer)
        {
            // The server records the map as loaded for trace and replay before it starts waiting
            // on client acknowledgements.
            runtime.ServerMatchTraceMapLoaded();
            runtime.ServerReplayMapLoaded();
            // Unlike the client loop, this deadline is compared against raw realtimeSinceStartup.
            float startupDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            while (!runtime.ServerAllClientsLoaded(initialLevelEpoch) &&
                Time.realtimeSinceStartup < startupDeadline)
                yield return null;
            // On timeout, peers that never acknowledged this epoch are dropped and counted. The
            // re-check below decides whether the round can still begin without them.
            if (!runtime.ServerAllClientsLoaded(initialLevelEpoch))
            {
                int droppedPeers = runtime.ServerDropPeersMissingLevelAck(initialLevelEpoch);
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_SERVER_LEVEL_ACK_TIMEOUT phase=startup epoch=" +
                    initialLevelEpoch + " round=" + source.roundNumber + " droppedPeers=" +
                    droppedPeers);
            }
            // Dropping peers can terminate the session. The server then waits for the departure
            // broadcast and shuts down rather than failing closed.
            if (runtime.ServerSessionTerminating)
            {
                yield return WaitForPeerDepartureBroadcast(source.roundNumber);
                ShutdownServerAfterPeerDeparture(source.roundNumber);
                yield break;
            }
            // Both conditions must hold: every remaining client has loaded, and ServerBeginRound
            // accepted this epoch.
            if (!runtime.ServerAllClientsLoaded(initialLevelEpoch) ||
                !runtime.ServerBeginRound(initialLevelEpoch))
            {
                FailClosed("startup-client-level-ack-timeout");
                yield break;
            }
            // A second wait, for the round-start broadcast itself, which also ends early once the
            // session starts terminating.
            float broadcastDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            while (!runtime.ServerHasBroadcastRoundStart(initialLevelEpoch) &&
                !runtime.ServerSessionTerminating &&
                Time.realtimeSinceStartup < broadcastDeadline)
                yield return null;
            // Termination takes the shutdown path only if the broadcast has not gone out. A
            // broadcast sent before termination continues to the local start.
            if (!runtime.ServerHasBroadcastRoundStart(initialLevelEpoch) &&
                runtime.ServerSessionTerminating)
            {
                yield return WaitForPeerDepartureBroadcast(source.roundNumber);
                ShutdownServerAfterPeerDeparture(source.roundNumber);
                yield break;
            }
            if (!runtime.ServerHasBroadcastRoundStart(initialLevelEpoch))
            {
                FailClosed("startup-round-start-broadcast-timeout");
                yield break;
            }
        }
        else
        {
            // Reached when NetMode reports neither client nor server.
            FailClosed("startup-side-invalid");
            yield break;
        }

        // The arena is revealed before StartRound so menus and the loading overlay are gone before
        // the first spawn. On a rematch this call does nothing.
        RevelerLArenePourLaPremiereApparition(rematch);
        source.StartRound(rematch);
        // After StartRound, the GameManager must reach Playing within ReadyTimeoutSeconds,
        // measured the same way as the client wait.
        float playingDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
        while (source.gameState != GameManager.GameState.Playing &&
            Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(playingDeadline))
            yield return null;
        if (source.gameState != GameManager.GameState.Playing)
        {
            FailClosed("startup-playing-timeout");
            yield break;
        }
        // Client puppets are bound only once Playing is reached: attached from source on a first
        // start, reasserted on a rematch. A false result ends the coroutine before the completion
        // log.
        if (NetMode.IsClient && !(rematch
            ? TryReassertClientPuppets() : TryAttachClientPuppets(source))) yield break;
        // mapId is logged as -1 when no map is selected.
        Debug.Log("[SOLVEDEXNet] PLAYABLE_STARTUP_BARRIER_COMPLETE side=" + SideName() +
                  " epoch=" + initialLevelEpoch + " round=" + source.roundNumber +
                  " mapId=" + (selectedMap == null ? -1 : selectedMap.Id) +
                  " rematch=" + (rematch ? 1 : 0));
    }

    /// <summary>
    /// Only on a non-rematch start with a UI manager: pops every menu, closes the loading overlay
    /// if present, and logs. Otherwise it returns without logging.
    /// </summary>
    void RevelerLArenePourLaPremiereApparition(bool rematch)
    {
        if (rematch || uiManager == null) return;
        uiManager.PopAllMenus();
        if (uiManager.uiLoadingOverlay != null) uiManager.uiLoadingOverlay.Close();
        Debug.Log("[SOLVEDEXNet] PLAYABLE_ARENA_REVEALED side=" + SideName() +
                  " epoch=" + initialLevelEpoch +
                  " reason=avant-la-premiere-apparition");
    }

    /// <summary>
    /// Fails unless puppets holds exactly runtime.SessionActorCount entries. It then calls
    /// ReassertPresentationOnly on each, and the first null or throwing entry fails closed with its
    /// own reason. Returning !stopping also reports failure when a stop happened during
    /// reassertion. An empty dictionary with an actor count of zero passes.
    /// </summary>
    bool TryReassertClientPuppets()
    {
        if (puppets.Count != runtime.SessionActorCount)
        {
            FailClosed("client-puppet-count-after-level-load");
            return false;
        }
        foreach (KeyValuePair<int, PlayableOnlinePuppet> entry in puppets)
        {
            if (entry.Value == null)
            {
                FailClosed("client-puppet-missing-after-level-load");
                return false;
            }
            // An exception is turned into a fail-closed reason so it does not escape into the
            // coroutine.
            try { entry.Value.ReassertPresentationOnly(); }
            catch (Exception) { FailClosed("client-puppet-reassertion-failed"); return false; }
        }
        return !stopping;
    }

    /// <summary>
    /// Pops the top menu only when it is of the given type. Any other menu on top is left in place.
    /// </summary>
    void PopInterstitital(UIMenuBase.MenuType menuType)
    {
        if (uiManager == null) return;
        UIMenuBase current = uiManager.GetCurrentMenu();
        if (current != null && current.MenuID == menuType)
            uiManager.PopMenu(true);
    }

    /// <summary>
    /// slot is matched against playerID. If a player matches, the score key becomes that player's
    /// row ID from GetRowID, otherwise slot itself is the key. A missing GameManager, dictionary or
    /// entry yields 0.
    /// </summary>
    static int ReadScore(GameManager source, int slot)
    {
        int scoreKey = slot;
        if (source != null && source.players != null)
        {
            for (int i = 0; i < source.players.Count; i++)
            {
                Player player = source.players[i];
                if (player != null && player.playerID == slot)
                {
                    scoreKey = source.GetRowID(player);
                    break;
                }
            }
        }
        MatchScore score;
        if (source == null || source.matchScores == null ||
            !source.matchScores.TryGetValue(scoreKey, out score) || score == null) return 0;
        // The net score can go negative. For example, 7 points, 1 suicide and 2 team kills give 4.
        return score.Points - score.Suicides - score.TeamKills;
    }
    /// <summary>
    /// A null captureDirectory turns captures off. captureIndex only moves forward, so each
    /// milestone is requested at most once, and the loop stops at the first milestone not yet
    /// reached. A tick that jumps past several milestones requests all of them in one call, each
    /// logged with the same actual tick.
    /// </summary>
    void RequestMilestoneCaptures(uint snapshotTick)
    {
        if (captureDirectory == null) return;
        while (captureIndex < CaptureSnapshotTicks.Length &&
               snapshotTick >= CaptureSnapshotTicks[captureIndex])
        {
            uint milestone = CaptureSnapshotTicks[captureIndex++];
            // The file is named after the milestone, not the actual tick, so the name stays stable
            // when snapshots skip ticks.
            string fileName = "playable-client-slot" + runtime.LocalSlot +
                "-snapshot" + milestone + ".png";
            string path = System.IO.Path.Combine(captureDirectory, fileName);
            ScreenCapture.CaptureScreenshot(path);
            capturesRequested++;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_CAPTURE_REQUESTED milestone=" + milestone +
                      " actualTick=" + snapshotTick + " path=" + path);
        }
    }
    /// <summary>
    /// Waits until the end of the frame so the floor pose read in the log reflects this frame's
    /// driving, then writes the measurement.
    /// </summary>
    IEnumerator CompleteMovingFloorDebrisBirthMeasurement(
        PendingMovingFloorDebrisBirthMeasurement pending)
    {
        yield return new WaitForEndOfFrame();
        LogMovingFloorDebrisBirthMeasurement(pending);
    }

    void LogMovingFloorDebrisBirthMeasurement(
        in PendingMovingFloorDebrisBirthMeasurement pending)
    {
        try
        {
            PlayableOnlineWorldReplication.MovingFloorDebrisBirthMeasurement source =
                pending.Measurement;
            // Once the floor is destroyed, every floor-derived value below becomes -1, zero or
            // "unavailable".
            bool floorAlive = source.Floor != null;
            bool recordVisible = false;
            // floorPosed requires a live floor that WasMovingFloorPresentedInFrame confirms for
            // the birth frame. recordVisible comes back through the out parameter.
            bool floorPosed = floorAlive && PlayableOnlineWorldReplication
                .WasMovingFloorPresentedInFrame(
                    source,
                    pending.BirthFrame,
                    out recordVisible);
            // ClampedToOldest is set only when the floor was both posed and its record visible.
            source.ClampedToOldest = floorPosed && recordVisible;
            Vector3 floorPosition = floorAlive ? source.Floor.transform.position : Vector3.zero;
            float floorRotation = floorAlive ? source.Floor.transform.eulerAngles.z : 0f;
            Vector2 floorVelocity = floorAlive ? source.Floor.velocity : Vector2.zero;
            float translationDelta = floorAlive
                ? Vector3.Distance(source.PosePositionAtBirth, floorPosition) : -1f;
            float rotationDelta = floorAlive
                ? Mathf.Abs(Mathf.DeltaAngle(
                    source.PoseRotationDegreesAtBirth, floorRotation)) : -1f;
            // Chord length swept at the obstacle's radius, 2r·sin(θ/2). For example, r = 2 and θ =
            // 60° give 2·2·0.5 = 2.
            float radialStride = floorAlive
                ? 2f * source.ObstacleRadiusAtBirth *
                  Mathf.Sin(rotationDelta * Mathf.Deg2Rad * 0.5f) : -1f;
            float revolvedSupportDelta = -1f;
            if (floorAlive)
            {
                // The obstacle's birth-local position is mapped through the floor's current
                // transform. The distance from its birth world position is how far the support
                // point was carried by the floor.
                Vector3 revolvedSupport =
                    source.Floor.transform.TransformPoint(source.ObstacleLocalPositionAtBirth);
                revolvedSupportDelta = Vector3.Distance(
                    source.ObstacleWorldPositionAtBirth, revolvedSupport);
            }
            long sampleAgeTicks = -1;
            if (source.HasDynamicSample && pending.SampleAgeReferenceTick != 0)
            {
                // The tick difference is cast unchecked to int, so a sample newer than the
                // reference gives a negative age and the -1 stays. For example, reference 105 and
                // sample 100 give 5. A reference tick of 0 also leaves -1.
                int ageTicks = unchecked((int)(
                    pending.SampleAgeReferenceTick - source.DynamicSampleServerTick));
                if (ageTicks >= 0) sampleAgeTicks = ageTicks;
            }
            float sampleTranslation = source.HasDynamicSample
                ? Vector3.Distance(source.PosePositionAtBirth,
                    source.DynamicSamplePosition) : -1f;
            float sampleRotation = source.HasDynamicSample
                ? Mathf.Abs(Mathf.DeltaAngle(
                    source.PoseRotationDegreesAtBirth,
                    source.DynamicSampleRotationDegrees)) : -1f;
            // Number of snapshots the refresh policy needs to cover the registry. An empty
            // registry gives 0.
            int coverageSnapshots = source.RegistrySize > 0
                ? PlayableOnlineDynamicRefreshPolicyV14.CoverageEmissionCount(
                    source.RegistrySize) : 0;
            // The observed snapshot rate is preferred, and the configured rate is used when
            // nothing positive was observed.
            double snapshotRateHz = pending.ObservedSnapshotRateHz > 0
                ? pending.ObservedSnapshotRateHz
                : pending.ConfiguredSnapshotRateHz;
            // Expected time between refreshes of one entry. For example, 4 snapshots at 20 Hz give
            // 0.2 s, and a speed of 5 then gives an expected stride translation of 1.
            double strideSeconds = coverageSnapshots > 0 && snapshotRateHz > 0
                ? coverageSnapshots / snapshotRateHz : 0d;
            float strideTranslation =
                source.LinearVelocity.magnitude * (float)strideSeconds;
            float strideRotation = Mathf.Abs(
                source.AngularVelocityDegrees) * (float)strideSeconds;
            // The same chord formula as radialStride, applied to the rotation expected over one
            // stride.
            float strideRevolvedSupport = 2f * source.ObstacleRadiusAtBirth *
                Mathf.Sin(strideRotation * Mathf.Deg2Rad * 0.5f);

            // Emits one line with fixed keys, so missing data appears as -1, none or unavailable
            // rather than as a dropped key.
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_BIRTH slot=" +
                pending.LocalSlot + " frame=" + pending.BirthFrame + " eventId=" +
                pending.EventId + " eventTick=" + pending.EventServerTick +
                " obstacleFamily=InteractiveObstacle obstacleIndex=" +
                source.ObstacleRegistryIndex + " obstacleEntity=" + source.ObstacleEntityId +
                " obstacleName=" + SanitizeMetricToken(source.ObstacleName) +
                " floorFamily=" + source.FloorFamily + " floorIndex=" +
                source.FloorRegistryIndex + " dynamicIndex=" +
                source.DynamicRegistryIndex + " poseAtBirth=" +
                (floorAlive ? FormatPose(
                    source.PosePositionAtBirth, source.PoseRotationDegreesAtBirth)
                    : "unavailable") + " poseAfterDrive=" +
                (floorAlive ? FormatPose(
                    floorPosition, floorRotation) : "unavailable") +
                " deltaTranslation=" + F(translationDelta) +
                " deltaRotationDegrees=" + F(rotationDelta) +
                " deltaRotationAtObstacleRadius=" + F(radialStride) +
                " deltaSupportPoint=" + F(revolvedSupportDelta) +
                " obstacleRadius=" + F(source.ObstacleRadiusAtBirth) +
                " newestSamplePose=" + (source.HasDynamicSample
                    ? FormatPose(source.DynamicSamplePosition,
                        source.DynamicSampleRotationDegrees) : "unavailable") +
                " birthToNewestSampleTranslation=" + F(sampleTranslation) +
                " birthToNewestSampleRotationDegrees=" + F(sampleRotation) +
                " sampleTick=" + (source.HasDynamicSample
                    ? source.DynamicSampleServerTick.ToString() : "none") +
                " sampleAgeTicks=" + sampleAgeTicks + " sampleAgeReferenceTick=" +
                pending.SampleAgeReferenceTick + " registrySize=" +
                source.RegistrySize + " coverageSnapshots=" +
                coverageSnapshots + " floorVelocityAtBirth=" +
                FormatVector(source.FloorLinearVelocityAtBirth) +
                " floorSpeedAtBirth=" + F(source.FloorLinearVelocityAtBirth.magnitude) +
                " floorVelocityAfterDrive=" + FormatVector(floorVelocity) +
                " floorSpeedAfterDrive=" + F(floorVelocity.magnitude) +
                " floorAngularVelocityAtBirth=" +
                F(source.FloorAngularVelocityDegreesAtBirth) +
                " floorPointVelocityAtBirth=" +
                FormatVector(source.FloorPointVelocityAtBirth) +
                " floorPointSpeedAtBirth=" +
                F(source.FloorPointVelocityAtBirth.magnitude) +
                " sampleLinearVelocity=" + FormatVector(source.LinearVelocity) +
                " sampleSpeed=" + F(source.LinearVelocity.magnitude) +
                " sampleAngularVelocityDegrees=" + F(source.AngularVelocityDegrees) +
                " snapshotHzConfigured=" + pending.ConfiguredSnapshotRateHz +
                " snapshotHzObserved=" +
                pending.ObservedSnapshotRateHz.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " expectedStrideSeconds=" +
                strideSeconds.ToString("F3", CultureInfo.InvariantCulture) +
                " expectedStrideTranslation=" + F(strideTranslation) +
                " expectedStrideRotationDegrees=" + F(strideRotation) +
                " expectedStrideRotationAtObstacleRadius=" +
                F(strideRevolvedSupport) + " renderTick=" +
                pending.RenderServerTick.ToString("F3", CultureInfo.InvariantCulture) +
                " sampleAvailable=" + (source.HasDynamicSample ? 1 : 0) +
                " captureValid=" + (pending.CaptureValid ? 1 : 0) +
                " captureFailure=" +
                SanitizeMetricToken(source.CaptureFailure) +
                " floorAlive=" + (floorAlive ? 1 : 0) + " floorPosed=" +
                (floorPosed ? 1 : 0) + " clampedToOldest=" +
                (source.ClampedToOldest ? 1 : 0) +
                " completion=end-of-frame");
        }
        catch (Exception exception)
        {
            // Any exception while measuring is logged as a warning that always reports
            // floorPosed=0 and clampedToOldest=0, whatever was computed before the throw.
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_BIRTH slot=" +
                pending.LocalSlot + " frame=" + pending.BirthFrame + " eventId=" +
                pending.EventId + " eventTick=" + pending.EventServerTick +
                " completion=end-of-frame-error captureFailure=" +
                SanitizeMetricToken(exception.GetType().Name + "-" +
                    exception.Message) + " floorPosed=0 clampedToOldest=0");
        }
    }

    /// <summary>
    /// Only the exact value "1" on a client arms the measurement. The field and the replication's
    /// static switch are set to the same value before any warning, so a rejected request still
    /// leaves both off. An unset variable or "0" is silent, and any other value or a non-client
    /// side logs why it was ignored.
    /// </summary>
    void ConfigureMovingFloorDebrisMeasurement()
    {
        string value;
        bool requested;
        try
        {
            value = Environment.GetEnvironmentVariable(
                MovingFloorDebrisMeasurementEnvironment);
        }
        catch (Exception exception)
        {
            // When the environment cannot be read, both switches are forced off.
            movingFloorDebrisMeasurementEnabled = false;
            PlayableOnlineWorldReplication.ConfigureMovingFloorDebrisMeasurement(false);
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_MEASUREMENT_IGNORED reason=environment-unreadable type=" +
                exception.GetType().Name);
            return;
        }
        requested = string.Equals(value, "1", StringComparison.Ordinal);
        movingFloorDebrisMeasurementEnabled = requested && NetMode.IsClient;
        PlayableOnlineWorldReplication.ConfigureMovingFloorDebrisMeasurement(
            movingFloorDebrisMeasurementEnabled);
        if (value == null || string.Equals(value, "0", StringComparison.Ordinal)) return;
        if (!requested)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_MEASUREMENT_IGNORED reason=value-invalid received=" +
                SanitizeMetricToken(value) + " expected=0|1");
            return;
        }
        if (!NetMode.IsClient)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_MEASUREMENT_IGNORED reason=not-client");
            return;
        }
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_MEASUREMENT_ARMED source=" +
            MovingFloorDebrisMeasurementEnvironment +
            " completion=end-of-frame scope=debris-birth-only");
    }

    void ConfigureForcedMovingFloorDebrisServer()
    {
        // Reset first so that every early return below leaves forcing disabled.
        forcedMovingFloorDebrisCadenceSeconds = 0f;
        string value;
        float cadence;
        try
        {
            value = Environment.GetEnvironmentVariable(
                ForcedMovingFloorDebrisCadenceEnvironment);
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=environment-unreadable type=" +
                exception.GetType().Name);
            return;
        }
        if (value == null) return;
        // Parsed with the invariant culture, so "0.5" means half a second on any locale. NaN and
        // Infinity are refused explicitly.
        if (!float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out cadence) ||
            float.IsNaN(cadence) || float.IsInfinity(cadence))
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=value-invalid received=" +
                SanitizeMetricToken(value) + " expected=0|seconds");
            return;
        }
        // Zero is the explicit off value and is not logged.
        if (cadence == 0f) return;
        // Accepted range is from MinimumForcedMovingFloorDebrisCadenceSeconds up to 60 seconds
        // inclusive. Negative values fall into the out-of-range warning.
        if (cadence < MinimumForcedMovingFloorDebrisCadenceSeconds ||
            cadence > 60f)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=cadence-out-of-range received=" +
                F(cadence) + " minimum=" +
                F(MinimumForcedMovingFloorDebrisCadenceSeconds) + " maximum=" +
                F(60f));
            return;
        }
        // Forcing is only allowed on a playable online server.
        if (!NetMode.PlayableOnline || !NetMode.IsServer)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=not-authoritative-playable-server");
            return;
        }
        try
        {
            SOLVEDEX.Net.Bootstrap.ProcessBootstrapDecision decision = SOLVEDEX.Net.Bootstrap.NetBootstrap.Decision;
            // A missing decision or config falls back to the enum's default value, which then
            // passes through the same Development check.
            SOLVEDEX.Net.Contracts.DeploymentEnvironment environment = decision == null ||
                decision.Config == null
                ? default(SOLVEDEX.Net.Contracts.DeploymentEnvironment)
                : decision.Config.Environment;
            if (environment != SOLVEDEX.Net.Contracts.DeploymentEnvironment.Development)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=environment-not-development environment=" +
                    environment);
                return;
            }
            // The cadence is stored only after every check has passed.
            forcedMovingFloorDebrisCadenceSeconds = cadence;
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_ARMED source=" +
                ForcedMovingFloorDebrisCadenceEnvironment + " environment=" + environment +
                " cadenceSeconds=" + F(cadence) + " maximumTargetsPerRound=" +
                MaximumForcedMovingFloorDebrisTargetsPerRound +
                " maximumPulsesPerTarget=" + 8);
        }
        catch (Exception exception)
        {
            // An exception from the bootstrap lookup leaves forcing disabled.
            forcedMovingFloorDebrisCadenceSeconds = 0f;
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_DEBRIS_FORCE_IGNORED reason=configuration-exception type=" +
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Passes the runtime's two cushion flags and the current time to the adaptive clock. When the
    /// clock reports adaptive mode, the presentation delay becomes FixedDelayTicks if interpolation
    /// is on, else 0. The configuration is logged only when adaptive mode is on or the levers came
    /// from the development environment.
    /// </summary>
    void ConfigureCushionLeversFromMatchTuning()
    {
        if (runtime == null) return;
        bool fractional = runtime.ClientFractionalCushion;
        bool cap20 = runtime.ClientCushionCapAt20Hz;
        bool adaptiveCushion = adaptivePresentationClock.ConfigureCushionLevers(
            fractional, cap20, Time.realtimeSinceStartupAsDouble);
        if (!adaptiveCushion && !runtime.ClientCushionLeversFromDevelopmentEnvironment)
        {
            return;
        }
        if (adaptiveCushion)
        {
            currentPresentationDelayTicks = interpolationEnabled
                ? adaptivePresentationClock.FixedDelayTicks : 0d;
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_CUSHION_TUNING_CONFIG variante=" +
            runtime.MatchTuning.VariantId +
            " cf=" + (fractional ? 1 : 0) + " c20=" + (cap20 ? 1 : 0) +
            " sources=" + runtime.ClientCushionLeverSources +
            " adaptiveBuffer=" + (adaptivePresentationEnabled ? 1 : 0) +
            " fixedDelayTicks=" +
            adaptivePresentationClock.FixedDelayTicks.ToString(
                "F3", CultureInfo.InvariantCulture) +
            " maximumDelayTicks=" +
            adaptivePresentationClock.MaximumDelayTicks.ToString(
                "F3", CultureInfo.InvariantCulture));
    }
}
