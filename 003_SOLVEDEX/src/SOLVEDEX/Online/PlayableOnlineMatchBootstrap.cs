/*
 * Reads environment variables at startup to configure snapshot presentation on this match
 * bootstrap, and handles how the match stops and tears down. TryReadHarnessConfiguration sets the
 * snapshot rate, buffer size, interpolation, adaptive delay clock, cushion estimator, vsync,
 * remote extrapolation and auto-stop. Each step either falls back with a warning or returns false
 * to abort. The presentation ring buffer can grow later as the observed snapshot cadence rises,
 * but never shrinks. FailClosed and the two server shutdown methods share the stopping flag, so
 * only the first terminal path runs. LogSummary is guarded by summaryLogged so a session writes
 * one summary, and the remaining helpers format key=value log tokens.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using DG.Tweening;
using glTFast.Export;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Replays;

    public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Returns false only when the capture directory cannot be created or the auto-stop value
        /// is rejected; every other bad value falls back with a warning. The sections run in
        /// dependency order: interpolation must be decided before the adaptive buffer, lean mode
        /// and remote extrapolation, because each of those is gated on interpolationEnabled.
        /// </summary>
        private bool TryReadHarnessConfiguration()
        {
            string rateSource;
            bool rateConfigured;
            // rateSource comes back null when the variable is absent; rateConfigured tells whether
            // a present value was accepted.
            configuredSnapshotRateHz = PlayableOnlineSnapshotRate.ReadEnvironment(
                out rateSource,
                out rateConfigured);
            // The drain guard is derived from the same configured rate, so both stay consistent
            // with the clock configured next.
            clientSnapshotDrainGuard = PlayableOnlineSnapshotRate.ClientSnapshotDrainGuard(
                configuredSnapshotRateHz);
            adaptivePresentationClock.ConfigureSnapshotRate(
                configuredSnapshotRateHz,
                Time.realtimeSinceStartupAsDouble);
            // Sizes the buffer by scaling the default capacity to the configured rate; the result
            // must fall within EnsurePresentationBufferCapacity's allowed range.
            EnsurePresentationBufferCapacity(
                PlayableOnlineSnapshotRate.ScaleSnapshotCountFromDefault(
                    DefaultPresentationBufferCapacity,
                    configuredSnapshotRateHz));
            // The stored delay is re-read from the clock after each Configure call in this method,
            // so it always matches the clock's latest FixedDelayTicks.
            currentPresentationDelayTicks =
                adaptivePresentationClock.FixedDelayTicks;
            // Only a present but rejected value warns; an absent variable (null source) is the
            // silent default case.
            if (rateSource != null && !rateConfigured)
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PRESENTATION_SNAPSHOT_RATE_REJECTED value=" +
                    (string.IsNullOrEmpty(rateSource) ? "empty" : "invalid") +
                    " fallbackHz=" +
                    60.ToString());
            }
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_PRESENTATION_SNAPSHOT_RATE_CONFIG snapshotHz=" +
                configuredSnapshotRateHz.ToString() +
                " intervalTicks=" +
                adaptivePresentationClock.SnapshotIntervalTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " fixedDelayIntervals=" +
                2d.ToString(
                    "F0", CultureInfo.InvariantCulture) +
                " fixedDelayTicks=" +
                adaptivePresentationClock.FixedDelayTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " source=" + (rateSource == null ? "default" :
                    (rateConfigured ? "environment" : "fallback")) +
                " presentationCapacity=" +
                presentationBufferCapacity.ToString() +
                " snapshotDrainGuard=" +
                clientSnapshotDrainGuard.ToString());

            // Only clients capture, and a blank or whitespace value disables capture without
            // error.
            string captureDirectory = Environment.GetEnvironmentVariable(CaptureDirectoryEnvironment);
            if (!string.IsNullOrWhiteSpace(captureDirectory) && NetMode.IsClient)
            {
                try
                {
                    // Resolving to a full path fixes the directory against the current working
                    // directory at startup, so later changes to it do not move the captures.
                    this.captureDirectory = Path.GetFullPath(captureDirectory);
                    Directory.CreateDirectory(this.captureDirectory);
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        "[SOLVEDEXNet] PLAYABLE_CAPTURE_DIR_REJECTED reason=" +
                        exception.GetType().Name);
                    // A bad capture directory aborts the whole configuration, so none of the
                    // settings below are applied.
                    return false;
                }
            }

            string interpolationValue = Environment.GetEnvironmentVariable(InterpolationEnvironment);
            bool resolved;
            if (!PlayableOnlineInterpolationPolicy.TryResolve(interpolationValue, out resolved))
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_INTERPOLATION_REJECTED value=" +
                    (interpolationValue.Length == 0 ? "empty" : "invalid") +
                    " fallback=on");
            }
            // Servers always run with interpolation enabled; only a client honours the resolved
            // request.
            interpolationEnabled = !NetMode.IsClient || resolved;
            // With interpolation off the delay is zero, so snapshots are presented with no added
            // delay.
            currentPresentationDelayTicks = interpolationEnabled
                ? adaptivePresentationClock.FixedDelayTicks
                : 0d;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_INTERPOLATION_CONFIG enabled=" +
                (interpolationEnabled ? 1 : 0).ToString() +
                " requested=" + (resolved ? 1 : 0).ToString() +
                " client=" + (NetMode.IsClient ? 1 : 0).ToString() +
                " source=" + (interpolationValue == null
                    ? "default"
                    : "environment"));

            string adaptiveValue = Environment.GetEnvironmentVariable(AdaptiveBufferEnvironment);
            bool adaptiveRequested;
            if (!PlayableOnlineAdaptivePresentationClock.TryParseSwitch(
                    adaptiveValue,
                    out adaptiveRequested))
            {
                // A rejected switch is forced off here, whatever the parse left in the out value.
                adaptiveRequested = false;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_REJECTED value=" +
                    adaptiveValue +
                    " fallback=fixed-two-snapshots");
            }

            // The adaptive buffer needs all three conditions, so a server or a client without
            // interpolation always keeps the fixed delay.
            adaptivePresentationEnabled = NetMode.IsClient &&
                interpolationEnabled &&
                adaptiveRequested;
            string cushionLeanValue = Environment.GetEnvironmentVariable(CushionLeanEnvironment);
            bool cushionLeanRequested;
            string cushionLeanSource;
            // Lean mode defaults on when the variable is absent and also falls back on when the
            // value is rejected, unlike remote extrapolation, which defaults off.
            if (cushionLeanValue == null)
            {
                cushionLeanRequested = true;
                cushionLeanSource = "default";
            }
            else if (PlayableOnlineAdaptivePresentationClock.TryParseLeanSwitch(
                cushionLeanValue,
                out cushionLeanRequested))
            {
                cushionLeanSource = "environment";
            }
            else
            {
                cushionLeanRequested = true;
                cushionLeanSource = "fallback";
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_CUSHION_LEAN_REJECTED value=" +
                    (cushionLeanValue.Length == 0 ? "empty" : "invalid") +
                    " fallback=lean");
            }

            // Lean takes effect only on top of the adaptive buffer. The flag is passed even when
            // false, so the clock's lean state is always set explicitly.
            bool leanEnabled = adaptivePresentationEnabled && cushionLeanRequested;
            adaptivePresentationClock.ConfigureLeanMode(
                leanEnabled,
                Time.realtimeSinceStartupAsDouble);
            currentPresentationDelayTicks = interpolationEnabled
                ? adaptivePresentationClock.FixedDelayTicks
                : 0d;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_CUSHION_LEAN_CONFIG enabled=" +
                (leanEnabled ? 1 : 0).ToString() +
                " requested=" + (cushionLeanRequested ? 1 : 0).ToString() +
                " client=" + (NetMode.IsClient ? 1 : 0).ToString() +
                " interpolation=" + (interpolationEnabled ? 1 : 0).ToString() +
                " adaptiveBuffer=" + (adaptivePresentationEnabled ? 1 : 0).ToString() +
                " source=" + cushionLeanSource);

            string estimatorValue = Environment.GetEnvironmentVariable("SOLVEDEX_NET_CUSHION");
            PlayableOnlineCushionEstimator cushionEstimator;
            // When TryResolve fails, the estimator out-value is still passed to ConfigureEstimator
            // below. The warning names Historique as the fallback.
            bool estimatorRequested = PlayableOnlineCushionEstimatorPolicy.TryResolve(
                estimatorValue,
                out cushionEstimator);
            if (!estimatorRequested)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_CUSHION_ESTIMATOR_REJECTED value=" +
                    (estimatorValue.Length == 0 ? "empty" : "invalid") +
                    " fallback=" +
                    PlayableOnlineCushionEstimatorPolicy.LogToken(
                        PlayableOnlineCushionEstimator.Historique));
            }

            // The margin and floor both come from the policy for the chosen estimator, so
            // switching estimators changes them together.
            adaptivePresentationClock.ConfigureEstimator(
                cushionEstimator,
                PlayableOnlineCushionEstimatorPolicy.MarginMilliseconds(cushionEstimator),
                PlayableOnlineCushionEstimatorPolicy.FloorSnapshotIntervals(cushionEstimator),
                Time.realtimeSinceStartupAsDouble);
            // Recomputed again because the estimator's floor and margin can change the clock's
            // fixed delay.
            currentPresentationDelayTicks = interpolationEnabled
                ? adaptivePresentationClock.FixedDelayTicks
                : 0d;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_CUSHION_ESTIMATOR_CONFIG estimator=" +
                PlayableOnlineCushionEstimatorPolicy.LogToken(cushionEstimator) +
                " floorIntervals=" +
                adaptivePresentationClock.FloorSnapshotIntervals.ToString(
                    "F2", CultureInfo.InvariantCulture) +
                " marginMs=" +
                adaptivePresentationClock.CushionSafetyMarginMilliseconds.ToString(
                    "F1", CultureInfo.InvariantCulture) +
                " lagPercentile=0.97" +
                " adaptiveBuffer=" + (adaptivePresentationEnabled ? 1 : 0).ToString() +
                " source=" + (estimatorValue == null
                    ? "default"
                    : (estimatorRequested ? "environment" : "fallback")));
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_CONFIG enabled=" +
                (adaptivePresentationEnabled ? 1 : 0).ToString() +
                " requested=" + (adaptiveRequested ? 1 : 0).ToString() +
                " defaultOn=" + (adaptiveValue == null ? 1 : 0).ToString() +
                " cushionLean=" + (leanEnabled ? 1 : 0).ToString() +
                " fixedDelayIntervals=" +
                2d.ToString(
                    "F0", CultureInfo.InvariantCulture) +
                " fixedDelayTicks=" +
                adaptivePresentationClock.FixedDelayTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " minimumDelayTicks=" +
                adaptivePresentationClock.MinimumDelayTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " maximumDelayTicks=" +
                adaptivePresentationClock.MaximumDelayTicks.ToString(
                    "F3", CultureInfo.InvariantCulture));

            string vsyncValue = Environment.GetEnvironmentVariable(VsyncEnvironment);
            // Vsync is changed only on a client and only for the exact string "0"; any other value
            // leaves the quality settings untouched.
            if (NetMode.IsClient && vsyncValue == "0")
            {
                // An armed client frame cap takes precedence, so the vsync request is logged as
                // ignored rather than overriding the cap.
                if (PlayableOnlineClientFrameCap.Armed)
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] PLAYABLE_VSYNC_CONFIG_IGNORED reason=client-frame-cap-armed cap=" +
                        PlayableOnlineClientFrameCap.Cap.ToString(CultureInfo.InvariantCulture) +
                        " source=SOLVEDEX_NET_CLIENT_FRAME_CAP");
                }
                else
                {
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = 240;
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_VSYNC_CONFIG vSyncCount=0 targetFrameRate=240");
                }
            }

            string remoteValue = Environment.GetEnvironmentVariable(RemoteExtrapolationEnvironment);
            bool remoteRequested;
            string remoteSource;
            if (remoteValue == null)
            {
                // Remote extrapolation is opt-in, so an absent variable means off.
                remoteRequested = false;
                remoteSource = "default";
            }
            else if (PlayableOnlineAdaptivePresentationClock.TryParseSwitch(
                remoteValue,
                out remoteRequested))
            {
                remoteSource = "environment";
            }
            else
            {
                remoteRequested = false;
                remoteSource = "fallback";
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_REMOTE_PLAYHEAD_REJECTED value=" +
                    (remoteValue.Length == 0 ? "empty" : "invalid") +
                    " fallback=off");
            }

            // As with the adaptive buffer, extrapolation can only turn on for a client that is
            // interpolating.
            remoteExtrapolationEnabled = NetMode.IsClient &&
                interpolationEnabled &&
                remoteRequested;
            // Ordinal comparison against "1" means values such as "true", " 1" or "01" leave the
            // throw cue disabled.
            localThrowCueEnabled = string.Equals(
                Environment.GetEnvironmentVariable(ThrowCueEnvironment),
                "1",
                StringComparison.Ordinal);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_THROW_CUE_CONFIG enabled=" +
                (localThrowCueEnabled ? 1 : 0).ToString());
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_REMOTE_PLAYHEAD_CONFIG enabled=" +
                (remoteExtrapolationEnabled ? 1 : 0).ToString() +
                " source=" + remoteSource +
                " marginFloorTicks=" +
                0.25f.ToString(
                    "F2", CultureInfo.InvariantCulture) +
                " safetyDepthTicks=" +
                3f.ToString(
                    "F1", CultureInfo.InvariantCulture));
            // These run before auto-stop parsing, so they apply whether or not an auto-stop value
            // is set.
            ConfigureMovingFloorDebrisMeasurement();
            ConfigureForcedMovingFloorDebrisServer();

            string value = Environment.GetEnvironmentVariable(AutoStopSecondsEnvironment);
            // No auto-stop value is a valid configuration and ends the method successfully.
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // NaN passes the <= 0 test because every comparison with NaN is false, so the explicit
            // NaN and infinity checks are needed. For example, "30" is accepted, while "0", "-5",
            // "NaN", "Infinity" and "abc" are all rejected.
            if (!float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out autoStopSeconds) ||
                autoStopSeconds <= 0f ||
                float.IsNaN(autoStopSeconds) ||
                float.IsInfinity(autoStopSeconds))
            {
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_AUTOSTOP_REJECTED");
                return false;
            }

            // A server adds the round-transition watchdog allowance to the configured value. A
            // client keeps it unchanged, so "30" stays 30 seconds there.
            if (NetMode.IsServer)
            {
                autoStopSeconds += RoundTransitionCoverWatchdogSeconds;
            }

            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_AUTOSTOP_CONFIGURED effectiveSeconds=" +
                F(autoStopSeconds));
            return true;
        }

        /// <summary>
        /// Grows the presentation buffer when snapshots arrive faster than configured. It never
        /// shrinks it: a required count at or below the current capacity returns early.
        /// </summary>
        private void RefreshPresentationCapacityFromObservedCadence()
        {
            // The observed rate is rounded to whole hertz before scaling. For example, an observed
            // 119.6 Hz scales as 120.
            int observedHz = Mathf.RoundToInt(
                (float)adaptivePresentationClock.ObservedSnapshotRateHz);
            int required = PlayableOnlineSnapshotRate.ScaleSnapshotCountFromDefault(
                DefaultPresentationBufferCapacity,
                observedHz);
            if (required <= presentationBufferCapacity)
            {
                return;
            }

            EnsurePresentationBufferCapacity(required);
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_PRESENTATION_CAPACITY_ADAPTED observedSnapshotHz=" +
                observedHz.ToString() +
                " capacity=" +
                presentationBufferCapacity.ToString());
        }

        /// <summary>
        /// Accepts only capacities between the default and the maximum, and throws
        /// ArgumentOutOfRangeException for anything outside that range.
        /// </summary>
        private void EnsurePresentationBufferCapacity(int capacity)
        {
            if (capacity < DefaultPresentationBufferCapacity ||
                capacity > MaximumPresentationBufferCapacity)
            {
                throw new ArgumentOutOfRangeException(
                    "presentation-buffer-capacity");
            }

            // The ring is reallocated only when the request exceeds its physical capacity. Entries
            // are copied in index order, so buffered snapshots keep their sequence.
            if (capacity > presentationBuffer.Capacity)
            {
                PlayableOnlineFixedRing<BufferedSnapshot> larger = new PlayableOnlineFixedRing<BufferedSnapshot>(capacity);
                for (int index = 0; index < presentationBuffer.Count; index++)
                {
                    larger.Add(presentationBuffer[index]);
                }

                presentationBuffer = larger;
            }

            // The logical capacity is updated even without reallocation, so it can be lower than
            // the ring's physical capacity after an earlier growth.
            presentationBufferCapacity = capacity;
        }

        /// <summary>
        /// Returns a log suffix naming the level manager's last load failure, or an empty string
        /// when there is no manager or no recorded failure.
        /// </summary>
        private string CauseDuChargement()
        {
            string cause = levelManager != null
                ? levelManager.DernierEchecDeChargement
                : null;
            if (!string.IsNullOrEmpty(cause))
            {
                // Spaces become underscores so the value stays a single space-delimited log token.
                // For example, "map not found" becomes " cause=map_not_found".
                return " cause=" + cause.Replace(' ', '_');
            }

            return string.Empty;
        }

        /// <summary>
        /// Ends the match on an unrecoverable error. The stopping flag makes repeat calls no-ops,
        /// and it is shared with the server shutdown paths, so only the first terminal reason is
        /// acted on.
        /// </summary>
        private void FailClosed(string reason)
        {
            if (stopping)
            {
                return;
            }

            uint criticalWatermark;
            double criticalStallMs;
            // An in-progress critical watermark stall is closed out as failed first, so its count
            // and maximum are already included when LogSummary runs below.
            if (criticalWatermarkStallTracker.Fail(
                    Time.unscaledTime,
                    out criticalWatermark,
                    out criticalStallMs))
            {
                ++criticalWatermarkStallCount;
                criticalWatermarkStallMaxMilliseconds = Math.Max(
                    criticalWatermarkStallMaxMilliseconds,
                    criticalStallMs);
                if (runtime != null)
                {
                    runtime.ObserveCriticalWatermarkStall(criticalStallMs);
                }

                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_CRITICAL_WATERMARK_STALL slot=" +
                    (runtime != null ? runtime.LocalSlot : -1).ToString() +
                    " watermark=" + criticalWatermark.ToString() +
                    " critical_watermark_stall_ms=" +
                    criticalStallMs.ToString("F3", CultureInfo.InvariantCulture) +
                    " outcome=failed");
            }

            // Setting stopping before any logging or exit prevents re-entry from anything these
            // calls trigger.
            stopping = true;
            if (NetMode.IsClient)
            {
                SOLVEDEX.Net.Skeleton.OnlineStartupTimeline.Cancel("match-" + reason);
            }
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_MATCH_FAIL reason=" + reason);
            LogSummary("failure-" + reason);
            // A client inside a menu session reports the failure and destroys only this bootstrap.
            // Anything else exits the process with code 70.
            if (NetworkMenuSessionRuntime.ClientActive)
            {
                NetworkMenuSessionRuntime.ReportFailure(reason);
                Destroy(gameObject);
            }
            else
            {
                PlayableOnlineDedicatedServerExit.Quit(70, "match-" + reason);
            }
        }
        /// <summary>
        /// Client-only diagnostic. disabledCount logs -1 when settings or match settings are
        /// missing, and outcome logs "unknown" when resolution failed with no reason given.
        /// </summary>
        private void LogClientMapResolve(string stage, byte mapId, bool resolved, string failure)
        {
            if (!NetMode.IsClient || runtime == null)
            {
                return;
            }

            SettingsManager settings = Singleton<SettingsManager>.InstanceExists
                ? Singleton<SettingsManager>.Instance
                : null;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_MAP_RESOLVE slot=" + runtime.LocalSlot.ToString() +
                " stage=" + stage +
                " mapId=" + mapId.ToString() +
                " eligibleCount=" + OnlineRandomMapCatalog.LastEligibleCount.ToString() +
                " playerCount=" + runtime.SessionActorCount.ToString() +
                " useCustomMaps=" + (settings != null && settings.UseCustomMaps ? 1 : 0).ToString() +
                " disabledCount=" + (settings == null || settings.MatchSettings == null
                    ? -1
                    : settings.MatchSettings.GetDisabledLevelPaths(SettingsManager.MatchType.DeathMatch).Count)
                    .ToString() +
                " matchType=" + (settings == null ? "none" : settings.matchType.ToString()) +
                " outcome=" + (resolved ? "eligible" : (failure ?? "unknown")));
        }

        /// <summary>
        /// Client-only diagnostic that compares queue peaks with their capacities, alongside
        /// dropped presentation frames.
        /// </summary>
        private void LogClientQueuePeaks(string stage)
        {
            if (!NetMode.IsClient || runtime == null)
            {
                return;
            }

            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_QUEUE_PEAKS slot=" + runtime.LocalSlot.ToString() +
                " stage=" + stage +
                " criticalInboxPeak=" + runtime.CriticalInboxPeakCount.ToString() +
                " criticalInboxCapacity=" + runtime.CriticalInboxCapacity.ToString() +
                " discTapPeak=" + runtime.DiscTransitionTapPeakCount.ToString() +
                " presentationPeak=" + presentationBufferPeak.ToString() +
                " presentationCapacity=" + presentationBufferCapacity.ToString() +
                " presentationDropped=" + presentationFramesDropped.ToString());
        }

        /// <summary>
        /// Captures the hosted match result only when the runtime confirms it crowned a terminal
        /// survivor during the load. A capture failure is logged but does not stop the match.
        /// </summary>
        private void CreditTerminalSurvivorDuringLoad(GameManager source)
        {
            if (runtime == null ||
                source == null ||
                !runtime.ServerCrownTerminalSurvivorDuringLoad(source))
            {
                return;
            }

            string ignored;
            if (!TryCaptureHostedMatchResult(source, out ignored))
            {
                Debug.LogError(
                    "[SOLVEDEXMatch] MATCH_RESULT_CAPTURE_FAILED reason=" +
                    (ignored ?? "capture-internal"));
            }
        }

        /// <summary>
        /// A coroutine that yields one frame per check until the runtime announces the peer
        /// departure or the timeout passes. It uses realtime, so time scale does not stretch the
        /// wait.
        /// </summary>
        private IEnumerator WaitForPeerDepartureBroadcast(int roundNumber)
        {
            if (runtime == null || runtime.PeerDepartureAnnounced)
            {
                yield break;
            }

            float deadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
            while (!runtime.PeerDepartureAnnounced && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // A timeout only warns and does not fail the match; the caller goes on to quit
            // regardless.
            if (!runtime.PeerDepartureAnnounced)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_PEER_LEFT_FLUSH_TIMEOUT round=" +
                    roundNumber.ToString() +
                    " action=quit-0-anyway");
            }
        }

        /// <summary>
        /// Ends a server session after a peer leaves. It shares the stopping guard with FailClosed,
        /// so it does nothing once another terminal path has started.
        /// </summary>
        private void ShutdownServerAfterPeerDeparture(int roundNumber)
        {
            if (stopping)
            {
                return;
            }

            stopping = true;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_SERVER_SESSION_TERMINAL reason=peer-departed round=" +
                roundNumber.ToString());
            LogSummary("terminal-peer-departed");
            // The direct quit runs only when TryDrainThenQuit returns false. Both routes exit with
            // code 0 and the session-ended close reason.
            if (!HostedMatchResultEmitter.TryDrainThenQuit(0, "peer-departed", ServerCloseReason.SessionEnded))
            {
                PlayableOnlineDedicatedServerExit.Quit(0, "peer-departed", ServerCloseReason.SessionEnded);
            }
        }

        /// <summary>
        /// Same terminal sequence as the peer-departure path, with a different reason token.
        /// </summary>
        private void ShutdownServerAfterSingleHumanFinish(int roundNumber)
        {
            if (stopping)
            {
                return;
            }

            stopping = true;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_SERVER_SESSION_TERMINAL reason=single-human-finished round=" +
                roundNumber.ToString());
            LogSummary("terminal-single-human-finished");
            if (!HostedMatchResultEmitter.TryDrainThenQuit(0, "single-human-finished", ServerCloseReason.SessionEnded))
            {
                PlayableOnlineDedicatedServerExit.Quit(0, "single-human-finished", ServerCloseReason.SessionEnded);
            }
        }

        /// <summary>
        /// Tears down in dependency order. Predicted actions are reset and the authoritative
        /// snapshot is restored while the runtime is still referenced, before snapshots are
        /// released and input is detached.
        /// </summary>
        private void OnDestroy()
        {
            OnlineCombatObservation.Forget(this);
            if (runtime != null)
            {
                ResetPredictedActionPresentation(
                    "bootstrap-destroy",
                    restoreAuthoritativeSnapshot: true,
                    preserveLedger: false);
            }

            foreach (KeyValuePair<int, PlayableOnlinePuppet> entry in puppets)
            {
                if (entry.Value != null)
                {
                    entry.Value.UnregisterDashThrowOverlayPresentation();
                }
            }

            ReleasePresentationSnapshots();
            if (runtime != null)
            {
                // The runtime is detached from the input source before the controller is
                // destroyed, so it stops reading from it.
                runtime.SetLocalInputSource(null);
            }
            // The shared input source is cleared only if it still points at this bootstrap's
            // controller, leaving any controller assigned elsewhere in place.
            if (localInputSource != null &&
                localInputSource.rewiredController == localInputController)
            {
                localInputSource.rewiredController = null;
            }
            if (localInputController != null)
            {
                Destroy(localInputController);
            }
            RestoreClientInputRouting();
            ResetPowerupPresentation();
            foreach (KeyValuePair<uint, PlayableOnlineDiscPuppet> entry in discPuppets)
            {
                if (entry.Value != null)
                {
                    // Pickup presentation is cancelled before each disc puppet is removed, and the
                    // dictionary is cleared only after every entry is handled.
                    CancelDiscPickupPresentation(entry.Value);
                    entry.Value.RemoveFromPresentation();
                }
            }

            discPuppets.Clear();
            ReleaseAllDiscSampleRings();
            causallyDeadOwnerSlots.Clear();
            pendingOwnerDeathTransitions.Clear();
            ResetFloorDeathPresentation();
            RestoreSettings();
            movingFloorDebrisMeasurementEnabled = false;
            // Moving-floor debris measurement is also switched off in the static replication
            // setting, which would otherwise outlive this object.
            PlayableOnlineWorldReplication.
                ConfigureMovingFloorDebrisMeasurement(false);
            forcedMovingFloorDebrisCadenceSeconds = 0f;
            onlineMatchEndGateArmed = false;
            // The static instance and the match-id resolver are cleared only when this object is
            // the registered instance, so a newer bootstrap's registration survives.
            if (Instance == this)
            {
                Instance = null;
                HostedMatchNetworkEmitter.ConfigureMatchIdResolver(null);
            }
        }

        /// <summary>
        /// Writes a summary only for a match that reached play; LogSummary's own guard prevents a
        /// second summary after a failure or terminal shutdown.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (playing)
            {
                LogSummary("application-quit");
            }
        }

        /// <summary>
        /// Writes the one-per-session summary line. The runtime's network summary is finished
        /// first, under the same reason.
        /// </summary>
        private void LogSummary(string reason)
        {
            if (summaryLogged)
            {
                return;
            }

            summaryLogged = true;
            if (runtime != null)
            {
                runtime.FinishNetworkSummaryForSession(reason);
            }

            // Duration is zero when play never started, because playingSince is meaningful only
            // while playing.
            float duration = playing
                ? Time.realtimeSinceStartup - playingSince
                : 0f;
            int localSlot = runtime != null ? runtime.LocalSlot : -1;
            // The actor count falls back from the runtime to the custom game, then to 2 when
            // neither exists.
            int summaryActorCount = runtime != null
                ? runtime.SessionActorCount
                : customGame != null ? customGame.ActorCount : 2;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_MATCH_SUMMARY side=" + SideName() +
                " slot=" + localSlot.ToString() +
                " reason=" + reason +
                " durationSeconds=" + F(duration) +
                " snapshotsApplied=" + snapshotPacketsApplied.ToString() +
                " actorFramesApplied=" + actorFramesApplied.ToString() +
                " discFramesApplied=" + discFramesApplied.ToString() +
                " discHermiteFallbacks=" + discHermiteFallbacks.ToString() +
                " criticalWatermarkStalls=" +
                criticalWatermarkStallCount.ToString() +
                " criticalWatermarkStallMaxMs=" +
                criticalWatermarkStallMaxMilliseconds.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " eventsApplied=" + eventsApplied.ToString() +
                " lastSnapshotTick=" + lastSnapshotTick.ToString() +
                " lastEventId=" + lastAppliedEventId.ToString() +
                " score=" + (hasMatchSnapshot
                    ? FormatScores(latestMatch, summaryActorCount)
                    : "none") +
                " interpolation=" + (interpolationEnabled ? 1 : 0).ToString() +
                " adaptiveBuffer=" + (adaptivePresentationEnabled ? 1 : 0).ToString() +
                " cushionLean=" + (adaptivePresentationClock.LeanModeEnabled ? 1 : 0).ToString() +
                " configuredSnapshotHz=" + configuredSnapshotRateHz.ToString() +
                " observedSnapshotHz=" +
                adaptivePresentationClock.ObservedSnapshotRateHz.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " presentationCapacity=" + presentationBufferCapacity.ToString() +
                " presentationDropped=" + presentationFramesDropped.ToString() +
                " snapshotDrainGuard=" + clientSnapshotDrainGuard.ToString() +
                " adaptiveTargetTicks=" +
                adaptivePresentationClock.TargetDelayTicks.ToString() +
                " adaptiveStatisticalTargetTicks=" +
                adaptivePresentationClock.StatisticalTargetTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " adaptiveArrivalQuantumTicks=" +
                adaptivePresentationClock.ArrivalQuantumTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " arrivalJitterP95Ms=" +
                adaptivePresentationClock.ArrivalJitterP95Milliseconds.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " adaptiveEffectiveDelayTicks=" +
                currentPresentationDelayTicks.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " adaptivePlaybackRate=" +
                currentPresentationPlaybackRate.ToString(
                    "F3", CultureInfo.InvariantCulture) +
                " adaptiveTargetChanges=" + adaptivePresentationTargetChanges.ToString() +
                " adaptiveHitchResets=" + adaptivePresentationHitchResets.ToString() +
                " adaptiveDegraded=" + (adaptivePresentationWasDegraded ? 1 : 0).ToString() +
                " capturesRequested=" + capturesRequested.ToString());
        }

        /// <summary>
        /// Returns "invalid" when the process is neither server nor client; server is checked
        /// first.
        /// </summary>
        private static string SideName()
        {
            if (NetMode.IsServer)
            {
                return "server";
            }

            return NetMode.IsClient ? "client" : "invalid";
        }

        /// <summary>
        /// Returns the comma-separated cast index for each actor, for example "3,0,1" for three
        /// actors. A null snapshot or an unsupported player count gives "invalid".
        /// </summary>
        private static string FormatRosterCasts(
            PlayableOnlineCustomGameSnapshot snapshot,
            int actorCount)
        {
            if (snapshot == null ||
                !OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                return "invalid";
            }

            // The StringBuilder capacity is only a sizing hint; longer output still works.
            var casts = new System.Text.StringBuilder(actorCount * 3);
            for (int index = 0; index < actorCount; index++)
            {
                if (index > 0)
                {
                    casts.Append(',');
                }

                casts.Append(snapshot.GetCastIndex(index));
            }

            return casts.ToString();
        }

        /// <summary>
        /// Joins per-slot scores with dashes, for example "2-0" for two slots. The frame is taken
        /// by readonly reference through "in".
        /// </summary>
        private static string FormatScores(in PlayableOnlineMatchFrame frame, int actorCount)
        {
            var scores = new System.Text.StringBuilder(actorCount * 4);
            for (int slot = 0; slot < actorCount; slot++)
            {
                if (slot > 0)
                {
                    scores.Append('-');
                }

                scores.Append(frame.GetScore(slot));
            }
            return scores.ToString();
        }

        /// <summary>
        /// Same dash-separated format, read from a live GameManager through ReadScore for each
        /// index.
        /// </summary>
        private static string FormatScores(GameManager source, int actorCount)
        {
            var scores = new System.Text.StringBuilder(actorCount * 4);
            for (int index = 0; index < actorCount; index++)
            {
                if (index > 0)
                {
                    scores.Append('-');
                }

                scores.Append(ReadScore(source, index));
            }

            return scores.ToString();
        }

        /// <summary>
        /// Uses the invariant culture with three decimals, so 1.5f logs as "1.500" whatever the
        /// machine locale.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string FormatPose(Vector3 position, float rotationDegrees)
        {
            return FormatVector3(position) + "@" + F(rotationDegrees);
        }
    }
