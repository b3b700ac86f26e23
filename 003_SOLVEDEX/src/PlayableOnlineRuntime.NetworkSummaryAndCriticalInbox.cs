/*
 * Collects per-match network summaries and runs the server/client handshakes for level loads,
 * round starts, critical events, awards, terminal departures and rematch. A match summary starts
 * with BeginServerNetworkMatch or BeginClientNetworkMatch. The per-frame and presentation
 * observers feed the client recorder. FinishNetworkSummaryForSession maps a session reason to an
 * end reason, then captures, logs and submits the summary, and always ends the recorder. Server
 * actions arm transition outboxes with the connected pair mask. Clients pick results up through
 * one-shot TryConsume calls, whose epoch cursors stop the same load or rematch from being
 * delivered twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.UI2;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Returns at once while the recorder is active, so a second call cannot restart a running
    /// summary. A seat counts toward the mask when it is connected and in none of the bench-bot,
    /// matchmade-AI, persona or bot-takeover masks. When rejoin is possible, a disconnected human
    /// seat awaiting rejoin also counts and is marked in heldMask. Example: slots 0 and 2 are
    /// connected humans and slot 1 awaits rejoin, so mask is 7 and heldMask is 2.
    /// </summary>
    private void BeginServerNetworkMatch()
    {
        if (!isServer || serverNetworkRecorder == null || serverNetworkRecorder.Active
            || serverPeers == null || serverNetworkRateScratch == null) return;
        try
        {
            int mask = 0;
            int heldMask = 0;
            bool holdEnabled = ServerRejoinPossible;
            // Cleared first so that slots with no peer report a rate of 0 rather than a value left
            // from an earlier match.
            Array.Clear(serverNetworkRateScratch, 0, serverNetworkRateScratch.Length);
            for (int i = 0; i < serverPeers.Length; i++)
            {
                ServerPeer peer = serverPeers[i];
                // The slot bounds check also keeps the shift below within the scratch array's
                // range.
                if (peer == null || peer.Slot < 0 || peer.Slot >= serverNetworkRateScratch.Length) continue;
                int bit = 1 << peer.Slot;
                if (peer.Connected && (benchBotSeatMask & bit) == 0
                    && ((matchmadeAiSeatMask | personaSeatMask) & bit) == 0
                    && (appliedBotTakeoverMask & bit) == 0) mask |= bit;
                else if (holdEnabled && !peer.Connected
                    && peer.Presence == OnlineSeatPresence.AwaitingRejoin
                    && IsHumanSeat(peer))
                {
                    mask |= bit;
                    heldMask |= bit;
                }
                // A peer without a rate controller is recorded at 0 Hz.
                serverNetworkRateScratch[peer.Slot] = peer.RateController == null ? 0 : peer.RateController.CurrentRateHz;
            }
            // Begin receives the start time, both seat masks, the per-slot rates and the current
            // drop and deferral counters.
            serverNetworkRecorder.Begin(Time.realtimeSinceStartupAsDouble, mask,
                serverNetworkRateScratch, SnapshotSamplesDropped,
                ReliableTransitionSendDeferrals, heldMask);
            // Input observers are refreshed only after Begin has returned without throwing.
            NetInputSink.RefreshInputObservers();
        }
        catch (Exception exception)
        {
            // Any failure is logged by exception type only, and the match goes on without a
            // summary.
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_NETWORK_SUMMARY_SKIPPED side=server phase=begin "
                + "reason=" + exception.GetType().Name);
        }
    }
    /// <summary>
    /// Builds a per-slot telemetry array sized by the recorder's seat count. Peers whose slot falls
    /// outside it are skipped, and slots with no peer keep the default snapshot. The recorder
    /// capture is then completed with version, variant, rate and location fields, logged, and
    /// handed to the hosted emitter.
    /// </summary>
    private void FinishServerNetworkSummary(string endReason)
    {
        PlayableOnlineServerNetworkRecorder recorder = serverNetworkRecorder;
        if (!isServer || recorder == null || !recorder.Active) return;
        try
        {
            double now = Time.realtimeSinceStartupAsDouble;
            var seats = new PlayableOnlinePeerTelemetrySnapshot[recorder.SeatCount];
            for (int i = 0; i < serverPeers.Length; i++)
            {
                ServerPeer peer = serverPeers[i];
                if (peer == null || peer.Slot < 0
                    || peer.Slot >= seats.Length) continue;
                seats[peer.Slot] = peer.Telemetry.Capture(now, true);
            }
            MatchNetworkSummaryData data = recorder.Capture(now, DateTimeOffset.UtcNow,
                endReason, SnapshotSamplesDropped, ReliableTransitionSendDeferrals, seats);
            data.ServerVersion = PlayableOnlineNetworkSummaryContext.ShellVersion();
            data.ProtocolVersion = 35;
            data.ContentRelease = PlayableOnlineNetworkSummaryContext.ContentRelease();
            data.VariantId = PlayableOnlineNetworkSummaryContext.VariantIdOf(matchTuning);
            data.SnapshotRateHz = snapshotRateHz;
            PlayableOnlineNetworkSummaryContext.ServerLocation(
                out data.ServerContinent, out data.ServerCountry, out data.ServerCity);
            // The drop segment looks up each seat's repetition drops through the recorder and uses
            // 0 for seats it has no peer recorder for.
            Debug.Log("[SOLVEDEXNet] PLAYABLE_NETWORK_SUMMARY side=server"
                + " reason=" + data.EndReason
                + " durationSeconds=" + data.DurationSeconds.ToString()
                + " humans=" + data.Humans
                + " bots=" + data.Bots
                + " peers=" + data.Peers.Count
                + " frames=" + data.Frames
                + " frameUsP95=" + data.FrameUsP95
                + " frameUsMax=" + data.FrameUsMax
                + " stalls=" + data.Stalls
                + SOLVEDEX.Net.Skeleton.PlayableOnlineInputDropLog.Segment(
                    data.Peers,
                    seat => { PlayableOnlineServerPeerNetworkRecorder r = recorder.Peer(seat); return r == null ? 0L : r.RepetitionDrops; }));
            HostedMatchNetworkEmitter.TrySubmit(data);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_NETWORK_SUMMARY_SKIPPED side=server phase=capture "
                + "reason=" + exception.GetType().Name);
        }
        finally
        {
            // End runs even when capture throws, which clears Active so that a later
            // BeginServerNetworkMatch is not refused.
            recorder.End();
            suppressRuntimeAllocationSample = true;
        }
    }
    /// <summary>
    /// Only on clients, and only when no summary is running. The network type is sampled at start,
    /// and the first re-probe is scheduled one second later.
    /// </summary>
    private void BeginClientNetworkMatch()
    {
        if (isServer || clientNetworkRecorder == null || clientNetworkRecorder.Active) return;
        double now = Time.realtimeSinceStartupAsDouble;
        clientNetworkRecorder.Begin(now, PlayableOnlineNetworkSummaryContext.NetworkTypeCode());
        clientNetworkTypeProbeAtSeconds = now + 1d;
    }
    /// <summary>
    /// Frame time is recorded only while the authoritative simulation clock runs. The network type
    /// is re-probed at most once per second, and each next probe is scheduled from the current
    /// time. Example: with a probe due at 10.0 and a frame arriving at 10.3, the next probe is due
    /// at 11.3, so a long stall does not cause a burst of catch-up probes.
    /// </summary>
    private void ObserveClientNetworkFrame()
    {
        PlayableOnlineClientNetworkRecorder recorder = clientNetworkRecorder;
        if (recorder == null || !recorder.Active) return;
        if (IsAuthoritativeSimulationClockActive())
        {
            recorder.ObserveFrame(Time.unscaledDeltaTime);
        }
        double now = Time.realtimeSinceStartupAsDouble;
        if (now >= clientNetworkTypeProbeAtSeconds)
        {
            clientNetworkTypeProbeAtSeconds = now + 1d;
            recorder.ObserveNetworkType(PlayableOnlineNetworkSummaryContext.NetworkTypeCode());
        }
    }

    /// <summary>
    /// The last snapshot rate and cushion are kept even when no recorder exists. The cushion
    /// converts ticks to milliseconds, so 3 effective ticks at 60 Hz give 50 ms. A non-positive
    /// tick rate leaves the previous millisecond value in place.
    /// </summary>
    public void ObservePresentationCushion(double targetDelayTicks, double effectiveDelayTicks,
        double snapshotIntervalTicks, bool cushionAtFloor,
        double observedSnapshotRateHz, double tickRateHz, double frameSeconds)
    {
        if (isServer) return;
        lastObservedSnapshotRateHz = observedSnapshotRateHz;
        if (tickRateHz > 0) lastAppliedCushionMilliseconds = effectiveDelayTicks * 1000d / tickRateHz;
        if (clientNetworkRecorder == null) return;
        clientNetworkRecorder.ObservePresentation(targetDelayTicks, effectiveDelayTicks,
            snapshotIntervalTicks, tickRateHz, cushionAtFloor,
            observedSnapshotRateHz, frameSeconds);
    }

    public void ObservePresentationHitchReset(bool serverHitch)
    {
        if (isServer || clientNetworkRecorder == null) return;
        clientNetworkRecorder.ObserveHitchReset(serverHitch);
    }

    /// <summary>
    /// Copies the local path echo counters into a window struct and passes it by reference to the
    /// recorder. It does nothing when either source is missing.
    /// </summary>
    private void FoldLocalPathEchoWindowIntoNetworkSummary()
    {
        if (clientNetworkRecorder == null || localPathEchoMetrics == null) return;
        var window = new PlayableOnlineClientEchoWindow
        {
            AuthorityFrames = localPathEchoMetrics.AuthorityFrames,
            EchoFrames = localPathEchoMetrics.EchoFrames,
            Exits = localPathEchoMetrics.TotalExits,
            AckSamples = localPathEchoMetrics.AckSamples,
            AckPositionAverage = localPathEchoMetrics.AckPositionAverage,
            AckPositionMaximum = localPathEchoMetrics.AckPositionMaximum,
            SeamSamples = localPathEchoMetrics.SeamSamples,
            RenderedSeamPositionAverage = localPathEchoMetrics.RenderedSeamPositionAverage,
            RenderedSeamPositionMaximum = localPathEchoMetrics.RenderedSeamPositionMaximum
        };
        clientNetworkRecorder.ObserveEchoWindow(ref window);
    }

    /// <summary>
    /// Match ids are composed from the hosted base and the count of ended matches plus one. When
    /// composition fails, the return still passes through finally, so the recorder ends and the
    /// counter advances even though nothing is emitted.
    /// </summary>
    private void EmitClientNetworkSummary(string endReason)
    {
        PlayableOnlineClientNetworkRecorder recorder = clientNetworkRecorder;
        if (isServer || recorder == null || !recorder.Active) return;
        try
        {
            string hostedId;
            if (!SOLVEDEX.Net.Attestation.HostedMatchIdSequence.TryCompose(
                    PlayableOnlineNetworkSummaryContext.HostedMatchBase,
                    clientNetworkMatchesEnded + 1, out hostedId)) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // Without client telemetry, a default snapshot is passed to Capture.
            PlayableOnlinePeerTelemetrySnapshot telemetry =
                clientTelemetry == null
                    ? default(PlayableOnlinePeerTelemetrySnapshot)
                    : clientTelemetry.Capture(now, true);
            // Folded before Capture so that the echo window counts toward this summary.
            FoldLocalPathEchoWindowIntoNetworkSummary();
            PlayableOnlineClientNetworkSummary data = recorder.Capture(now,
                ref telemetry, predictionEnabled, localPathEchoEnabled);
            data.HostedMatchId = hostedId;
            data.Seat = localSlot;
            data.Platform = PlayableOnlineNetworkSummaryContext.PlatformLabel(Application.platform);
            data.NetworkType = PlayableOnlineNetworkSummaryContext.NetworkTypeLabel(recorder.NetworkTypeAtStart);
            data.EndReason = endReason;
            data.ShellVersion = PlayableOnlineNetworkSummaryContext.ShellVersion();
            data.ContentRelease = PlayableOnlineNetworkSummaryContext.ContentRelease();
            data.ProtocolVersion = 35;
            data.VariantId = PlayableOnlineNetworkSummaryContext.VariantIdOf(matchTuning);
            data.Players = ActorCount;
            data.SnapshotRateHz = snapshotRateHz;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_NETWORK_SUMMARY side=client"
                + " slot=" + localSlot
                + " reason=" + endReason
                + " durationSeconds=" + TelemetryNumber(data.DurationSeconds)
                + " rttMsP95=" + TelemetryNumber(data.RttMsP95)
                + " inputAckMsP95=" + TelemetryNumber(data.InputAckMsP95)
                + " cushionEffMsP50=" + TelemetryNumber(data.CushionEffMsP50)
                + " snapshotBytesPerSecondP50=" + TelemetryNumber(data.SnapshotBytesPerSecondP50)
                + " underruns=" + data.UnderrunCount
                + " frames=" + data.Frames);
            UI2TelemetrieAccroches.ResumeReseauDuMatch(data);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_NETWORK_SUMMARY_SKIPPED side=client reason="
                + exception.GetType().Name);
        }
        finally
        {
            recorder.End();
            // The counter rises once per ended client match, whether or not the summary was
            // emitted, which keeps the next composed id in sequence.
            clientNetworkMatchesEnded++;
            suppressRuntimeAllocationSample = true;
            suppressPresentationAllocationSample = true;
        }
    }

    /// <summary>
    /// A null reason is treated as empty and maps to "other". On the server, "autostop" and
    /// "application-quit" both map to "shutdown", and any "failure-" prefix maps to "fatal". On the
    /// client, only "application-quit" maps to "quit", failures are mapped by the context helper,
    /// and everything else, including "autostop", maps to "other".
    /// </summary>
    public void FinishNetworkSummaryForSession(string sessionReason)
    {
        string reason = sessionReason ?? string.Empty;
        if (isServer)
        {
            string endReason;
            if (reason == "terminal-peer-departed") endReason = "peer_departed";
            else if (reason == "terminal-single-human-finished") endReason = "single_human_finished";
            else if (reason == "application-quit" || reason == "autostop") endReason = "shutdown";
            else if (reason.StartsWith("failure-", StringComparison.Ordinal)) endReason = "fatal";
            else endReason = "other";
            FinishServerNetworkSummary(endReason);
        }
        else
        {
            string reason_code;
            if (reason == "application-quit") reason_code = "quit";
            else if (reason.StartsWith("failure-", StringComparison.Ordinal)) reason_code =
                PlayableOnlineNetworkSummaryContext.ClientEndReasonForFailure(reason);
            else reason_code = "other";
            EmitClientNetworkSummary(reason_code);
        }
    }
    private void OnApplicationQuit()
    {
        applicationQuitting = true;
    }

    /// <summary>
    /// A one-shot read. The availability flag clears on consume, so a repeat call returns false
    /// with slot -1 and watermark 0 until a new departure arrives.
    /// </summary>
    public bool TryConsumePeerDeparture(out int departedSlot, out uint criticalWatermark)
    {
        departedSlot = -1;
        criticalWatermark = 0;
        if (!initialized || failed || isServer || !clientPeerLeftAvailable) return false;
        departedSlot = clientPeerLeftSlot;
        criticalWatermark = clientPeerLeftCriticalWatermark;
        clientPeerLeftAvailable = false;
        return true;
    }

    /// <summary>
    /// The counts are captured before draining so the log reports what was dropped. Each queued
    /// frame's arrays are released. Disc page assembly and the retained-disc state are reset so
    /// that no partial disc state carries into the reset presentation.
    /// </summary>
    public void DiscardPendingClientSnapshots()
    {
        if (!initialized || failed || isServer) return;
        int discarded = pendingSnapshots.Count;
        int discardedBlips = reliableDiscTransitionTaps.Count;
        while (pendingSnapshots.Count > 0)
        {
            PlayableOnlineSnapshotFrame frame = pendingSnapshots.Dequeue();
            ReleaseClientSnapshotArrays(in frame);
        }
        clientDiscPageAssembly.Reset();
        clientHasRetainedDiscs = false;
        clientRetainedDiscCount = 0;
        clientRetainedDiscSnapshotTick = 0;
        reliableDiscTransitionTaps.Clear();
        if (discarded > 0 || discardedBlips > 0)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_TRANSITION_SNAPSHOTS_DISCARDED slot="
                + localSlot + " count=" + discarded + " discTransitionTaps=" + discardedBlips
                + " reason=rematch-presentation-reset");
        }
    }

    public PlayableOnlineEventFrame[] ConsumeCriticalEvents(uint appliedSnapshotServerTick,
        uint appliedSnapshotLatestEventId)
    {
        // Allocating wrapper around the non-allocating overload.
        List<PlayableOnlineEventFrame> eligible = new List<PlayableOnlineEventFrame>();
        // Returns an empty array when no event is visible yet.
        ConsumeCriticalEventsInto(appliedSnapshotServerTick, appliedSnapshotLatestEventId, eligible);
        return eligible.ToArray();
    }

    /// <summary>
    /// False on the server and before initialization; otherwise it asks the inbox whether an event
    /// for the entity is still queued.
    /// </summary>
    public bool HasUnappliedCriticalEventForEntity(uint entityId)
    {
        return initialized && !isServer && criticalEventInbox.ContainsEntity(entityId);
    }

    /// <summary>
    /// The destination is cleared before any guard, so a reused list never keeps stale frames. A
    /// latest event id of 0 releases nothing. Frames come out only while the inbox reports them
    /// visible for the applied snapshot tick and event id, and each one counts as applied.
    /// </summary>
    public int ConsumeCriticalEventsInto(uint appliedSnapshotServerTick,
        uint appliedSnapshotLatestEventId, List<PlayableOnlineEventFrame> destination)
    {
        if (destination == null) throw new ArgumentNullException("destination");
        destination.Clear();
        if (!initialized || failed || isServer || appliedSnapshotLatestEventId == 0) return 0;
        PlayableOnlineEventFrame frame;
        while (criticalEventInbox.TryDequeueVisible(appliedSnapshotServerTick,
            appliedSnapshotLatestEventId, out frame))
        {
            destination.Add(frame);
            CriticalEventsApplied++;
        }
        return destination.Count;
    }

    /// <summary>
    /// Uses the same clear-then-guard contract as ConsumeCriticalEventsInto and returns the number
    /// of frames forced out.
    /// </summary>
    public int TryRelieveCriticalInboxPressure(List<PlayableOnlineEventFrame> destination)
    {
        if (destination == null) throw new ArgumentNullException("destination");
        destination.Clear();
        if (!initialized || failed || isServer) return 0;
        RelieveCriticalInboxPressure(destination);
        return destination.Count;
    }

    /// <summary>
    /// Applies hysteresis between two policy thresholds. Below the release target, both warning
    /// flags reset. From the target upward, "half" is logged once. At the arm threshold,
    /// "valve-armed" is logged once and the oldest frames are dequeued until the count falls back
    /// to the target. Example: with an arm threshold of 48, a target of 32 and 50 queued, 18 frames
    /// come out.
    /// </summary>
    private void RelieveCriticalInboxPressure(List<PlayableOnlineEventFrame> destination)
    {
        int capacity = criticalEventInbox.Capacity;
        int armThreshold = PlayableOnlineCriticalInboxPressurePolicy.ArmThreshold(capacity);
        int releaseTarget = PlayableOnlineCriticalInboxPressurePolicy.ReleaseTarget(capacity);
        if (criticalEventInbox.Count < releaseTarget)
        {
            criticalInboxPressureHalfWarned = false;
            criticalInboxPressureValveWarned = false;
            return;
        }
        if (!criticalInboxPressureHalfWarned)
        {
            criticalInboxPressureHalfWarned = true;
            LogCriticalInboxPressure("half", armThreshold, releaseTarget);
        }
        if (criticalEventInbox.Count < armThreshold) return;
        if (!criticalInboxPressureValveWarned)
        {
            criticalInboxPressureValveWarned = true;
            LogCriticalInboxPressure("valve-armed", armThreshold, releaseTarget);
        }

        PlayableOnlineEventFrame frame;
        while (criticalEventInbox.Count > releaseTarget
            && criticalEventInbox.TryDequeue(out frame))
        {
            // Frames of a type the policy reports as loss-free are discarded and counted as
            // dropped. All other frames go to the caller, counted both as applied and as forced.
            if (PlayableOnlineCriticalInboxPressurePolicy.IsLossFree(frame.Type))
            {
                CriticalEventsDroppedUnderPressure++;
            }
            else
            {
                destination.Add(frame);
                CriticalEventsApplied++;
                CriticalEventsForcedUnderPressure++;
            }
        }
    }

    /// <summary>
    /// The value logged as releaseTarget arrives in the halfThreshold parameter. The oldest id and
    /// tick stay 0 when the inbox is empty.
    /// </summary>
    private void LogCriticalInboxPressure(string stage, int armThreshold, int halfThreshold)
    {
        uint oldestEventId = 0;
        uint oldestServerTick = 0;
        PlayableOnlineEventFrame oldest;
        if (criticalEventInbox.TryPeek(out oldest))
        {
            oldestEventId = oldest.EventId;
            oldestServerTick = oldest.ServerTick;
        }
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CRITICAL_INBOX_PRESSURE"
            + " slot=" + localSlot
            + " stage=" + stage
            + " count=" + criticalEventInbox.Count
            + " capacity=" + criticalEventInbox.Capacity
            + " armThreshold=" + armThreshold
            + " releaseTarget=" + halfThreshold
            + " oldestEventId=" + oldestEventId
            + " oldestServerTick=" + oldestServerTick
            + " criticalReceived=" + CriticalEventsReceived
            + " criticalApplied=" + CriticalEventsApplied
            + " lastReliableEventId=" + lastReliableCriticalEventId
            + " dropped=" + CriticalEventsDroppedUnderPressure
            + " forced=" + CriticalEventsForcedUnderPressure
            + " session=continuing");
    }

    /// <summary>
    /// Sending is skipped entirely while a peer failure close is pending. Otherwise critical events
    /// go first, and server transitions are sent only once no critical event is still pending, so
    /// transitions never overtake that backlog. The transport is flushed only if something was
    /// sent. A send exception fails the runtime and returns without logging an outcome.
    /// </summary>
    private void FlushLevelLoadBeforeHeavyLoad()
    {
        if (!isServer || !levelLoadBroadcastPending || transport == null || !transport.IsCreated) return;
        string outcome;
        if (pendingPeerFailureMask != 0)
        {
            outcome = "deferred-peer-fail-close-pending";
        }
        else
        {
            bool sent = false;
            try
            {
                SendPendingCriticalEvents(ref sent);
                if (!HasPendingCriticalEvents()) SendPendingServerTransitions(ref sent);
                if (sent) transport.FlushSend();
            }
            catch (Exception exception)
            {
                FailRuntime(exception.GetType().Name + ":" + exception.Message, exception);
                return;
            }
            // "sent" means the send cleared the pending level-load flag. Otherwise the outcome
            // tells a critical backlog apart from a transition that is still retained.
            outcome = !levelLoadBroadcastPending ? "sent"
                : HasPendingCriticalEvents() ? "deferred-critical-backlog" : "deferred-retained";
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_LOAD_EARLY_FLUSH"
            + " epoch=" + levelEpoch + " round=" + pendingClientLevelLoad.RoundNumber
            + " outcome=" + outcome + " pendingTransitions=" + PendingServerTransitionMask()
            + " connectedMask=" + UnvalidatedConnectedSlotMask());
    }
    /// <summary>
    /// Refused while a departure, another level load or a round-start broadcast is under way, when
    /// the epoch would overflow, and, after the first load, until the previous epoch's round start
    /// has been broadcast. The epoch then increments and every peer's loaded epoch resets.
    /// Connected peers that are held apart or have a broken pause stream are excused from this
    /// epoch's barrier.
    /// </summary>
    public bool ServerBeginLevelLoad(int roundNumber, byte mapId, string levelPath,
        out uint epoch, out uint roundSeed)
    {
        epoch = 0;
        roundSeed = 0;
        if (!initialized || failed || !isServer || roundNumber < 1
            || peerLeftBroadcastPending || peerDepartureAnnounced || levelLoadBroadcastPending
            || roundStartBroadcastPending
            || levelEpoch == uint.MaxValue || (levelEpoch != 0 && lastRoundStartBroadcastEpoch != levelEpoch)) return false;
        BreakStreamsBehindLevelLoad();
        levelEpoch++;
        for (int peerIndex = 0; peerIndex < serverPeers.Length; peerIndex++)
        {
            serverPeers[peerIndex].LoadedLevelEpoch = 0;
            serverPeers[peerIndex].LevelBarrierExcusedEpoch =
                serverPeers[peerIndex].Connected && (serverPeers[peerIndex].Presence == OnlineSeatPresence.HeldApart || serverPeers[peerIndex].PauseStreamBroken)
                    ? levelEpoch : 0;
        }
        // Captured before the flag is cleared on the next lines.
        levelLoadFollowsRoundTransition = serverRoundTransitionOpen;
        levelLoadStartedAtSeconds = Time.realtimeSinceStartupAsDouble;
        serverRoundTransitionOpen = false;
        // Two 16-bit draws in 0..65535 form the seed as high << 16 | low, so draws of 0x1234 and
        // 0xABCD give 0x1234ABCD.
        uint seed = unchecked((uint)((uint)roundSeedSource.Next(0, 65536) << 16)
            | (uint)roundSeedSource.Next(0, 65536));
        pendingClientLevelLoad = new PlayableOnlineLevelTransition
        {
            Epoch = levelEpoch,
            RoundNumber = roundNumber,
            MapId = mapId,
            RoundSeed = seed
        };
        pendingLevelLoadPath = levelPath;
        levelLoadBroadcastPending = true;
        // The outbox tracks delivery of the level load to every currently connected pair.
        levelLoadTransitionOutbox.Arm(ConnectedPairMask());
        authoritativeMatchMaps.RecordAcceptedLevelLoad(roundNumber, mapId);
        epoch = levelEpoch;
        roundSeed = seed;
        MatchTraceLevelLoadBegun(mapId, levelPath, seed, roundNumber);
        ReplayLevelLoadBegun(mapId, levelPath, seed, roundNumber);
        ArmRejoinInvitations("level-load");
        // One extra flush before the host's own heavy round load.
        FlushLevelLoadBeforeHeavyLoad();
        FlushRejoinInvitationsBeforeHeavyLoad();
        return true;
    }

    /// <summary>
    /// Connected seats that are not excused must reach the epoch. If seats are connected but all of
    /// them are excused, this returns true at once. Example: connected 0b0111 with excused 0b0100
    /// leaves waiting 0b0011, and the policy is asked about loaded bits within that mask only.
    /// </summary>
    public bool ServerAllClientsLoaded(uint epoch)
    {
        if (!initialized || failed || !isServer || epoch == 0 || epoch != levelEpoch) return false;
        byte expectedMask = ConnectedSlotMask();
        byte waitingMask = (byte)(expectedMask & ~SeatsExcusedFromLevelBarrier(epoch));
        if (expectedMask != 0 && waitingMask == 0) return true;
        return OnlineSessionPolicy.HaveAllConnectedSlotsReached(waitingMask,
            (byte)(LevelLoadedMask(epoch) & waitingMask));
    }
    /// <summary>
    /// Closes each connected peer that has not acknowledged the current epoch and returns how many
    /// were closed. A wrong or zero epoch closes nobody.
    /// </summary>
    public int ServerDropPeersMissingLevelAck(uint epoch)
    {
        if (!initialized || failed || !isServer || serverPeers == null || epoch == 0 || epoch != levelEpoch) return 0;
        int timedOut = 0;
        byte excused = SeatsExcusedFromLevelBarrier(epoch);
        for (int index = 0; index < serverPeers.Length; index++)
        {
            ServerPeer peer = serverPeers[index];
            if (!peer.Connected || peer.LoadedLevelEpoch == epoch) continue;
            // Seats excused from the level barrier are never closed here.
            if (peer.Slot >= 0 && peer.Slot < 8 && (excused & (1 << peer.Slot)) != 0) continue;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_LEVEL_ACK_TIMEOUT_PEER slot=" + peer.Slot
                + " epoch=" + epoch + " loadedEpoch=" + peer.LoadedLevelEpoch
                + " connectedMask=" + ConnectedSlotMask()
                + " loadedMask=" + LevelLoadedMask(epoch) + " action=fail-closed-peer");
            FailClosedPeer(peer, "level-ack-timeout");
            timedOut++;
        }
        return timedOut;
    }
    /// <summary>
    /// True only on the server, from the moment a peer-left broadcast is queued through after the
    /// departure has been announced.
    /// </summary>
    public bool ServerSessionTerminating { get { return isServer && (peerLeftBroadcastPending || peerDepartureAnnounced); } }

    /// <summary>
    /// Bit i of the pending pair mask is read as serverPeers[i]. The result is false when nothing
    /// is pending or when any pending seat is disconnected or not held apart, so true means only
    /// held-apart seats are still awaited.
    /// </summary>
    public bool ServerTerminalAnnouncementWaitsOnlyForPausedSeats
    {
        get
        {
            if (!initialized || failed || !isServer || serverPeers == null || !peerLeftBroadcastPending) return false;
            uint pending = peerLeftTransitionOutbox.PendingPairMask;
            if (pending == 0) return false;
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                if ((pending & (1u << slot)) == 0) continue;
                ServerPeer peer = serverPeers[slot];
                if (!peer.Connected || peer.Presence != OnlineSeatPresence.HeldApart) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Loaded invitees are promoted before the barrier check so that they count as loaded. Once
    /// armed, the round start is deferred for held-apart seats that have not loaded.
    /// </summary>
    public bool ServerBeginRound(uint epoch)
    {
        if (roundStartBroadcastPending) return false;
        PromoteLoadedInvitees(epoch);
        if (!ServerAllClientsLoaded(epoch)) return false;
        roundStartBroadcastPending = true;
        roundStartTransitionOutbox.Arm(ConnectedPairMask());
        DeferRoundStartForUnloadedHeldApartSeats(epoch);
        return true;
    }
    /// <summary>
    /// True only for the current epoch, after its round-start broadcast has completed.
    /// </summary>
    public bool ServerHasBroadcastRoundStart(uint epoch)
    {
        // roundStartBroadcastPending clears only after the round-start frame
        // has been sent.
        return initialized && !failed && isServer && epoch != 0 && epoch == levelEpoch
            && lastRoundStartBroadcastEpoch == epoch && !roundStartBroadcastPending;
    }
    /// <summary>
    /// consumedEpoch is the caller's cursor, so only an epoch newer than it is delivered. Example:
    /// with the cursor at 3 and epoch 4 pending, this returns true and sets the cursor to 4, and a
    /// repeat call returns false.
    /// </summary>
    public bool TryConsumeLevelLoad(ref uint consumedEpoch, out PlayableOnlineLevelTransition transition)
    {
        transition = default(PlayableOnlineLevelTransition);
        if (!initialized || failed || isServer || !clientLevelLoadAvailable
            || pendingClientLevelLoad.Epoch <= consumedEpoch) return false;
        transition = pendingClientLevelLoad;
        consumedEpoch = transition.Epoch;
        clientLevelLoadAvailable = false;
        return true;
    }
    /// <summary>
    /// Accepted once per epoch, only for the pending epoch, and only while no earlier ack is still
    /// being sent. The ack outbox is armed with mask 1, which is the single client-to-server pair.
    /// </summary>
    public bool ClientMarkLevelLoaded(uint epoch)
    {
        if (!initialized || failed || isServer || epoch == 0 || epoch != pendingClientLevelLoad.Epoch
            || epoch <= clientLoadedLevelEpoch || levelLoadedAckPending) return false;
        clientLoadedLevelEpoch = epoch;
        levelLoadedAckEpoch = epoch;
        levelLoadedAckPending = true;
        levelLoadedTransitionOutbox.Arm(1);
        clientAwaitingRoundStart = true;
        return true;
    }
    /// <summary>
    /// The epoch must equal the announced round-start epoch. The first round-start time is stored
    /// only once, with NaN marking that it is still unset.
    /// </summary>
    public bool TryConsumeRoundStart(uint expectedEpoch)
    {
        if (!initialized || failed || isServer || !clientRoundStartAvailable
            || expectedEpoch == 0 || pendingClientRoundStartEpoch != expectedEpoch) return false;
        clientRoundStartAvailable = false;
        clientAwaitingRoundStart = false;
        clientRoundTransitionOpen = false;
        if (double.IsNaN(clientFirstRoundStartAtSeconds))
            clientFirstRoundStartAtSeconds = Time.realtimeSinceStartupAsDouble;
        return true;
    }

    /// <summary>
    /// eventId is written even when the call returns false.
    /// </summary>
    public bool TryGetServerMatchEndedEventId(out uint eventId)
    {
        eventId = serverMatchEndedEventId;
        return initialized && !failed && isServer && matchEndedObserved && eventId != 0;
    }

    /// <summary>
    /// Awards are armed at most once per match end. They need the current match-ended event id and
    /// actor count, no pending award broadcast, and no stored awards. A failed wire copy leaves all
    /// state unchanged.
    /// </summary>
    public bool ServerArmMatchAwards(in PlayableOnlineMatchAwardFrameV19 frame)
    {
        if (!initialized || failed || !isServer || inRematchLobby
            || serverMatchEndedEventId == 0 || frame.MatchEventId != serverMatchEndedEventId
            || frame.ActorCount != ActorCount || matchAwardsBroadcastPending
            || matchAwardsTransitionOutbox.HasPending || serverMatchAwards.MatchEventId != 0) return false;
        PlayableOnlineMatchAwardFrameV19 copy;
        if (!PlayableOnlineMatchAwardWireV19.TryCreate(
                frame.MatchEventId, (int)frame.ActorCount, frame.AwardIds, out copy)) return false;
        serverMatchAwards = copy;
        matchAwardsBroadcastPending = true;
        matchAwardsTransitionOutbox.Arm(ConnectedPairMask());
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_ARMED matchEventId=" + copy.MatchEventId
            + " actors=" + copy.ActorCount + " bytes="
            + PlayableOnlineMatchAwardWireV19.PacketBytes((int)copy.ActorCount));
        return true;
    }

    /// <summary>
    /// A one-shot read that clears availability, so each award frame is handed out once.
    /// </summary>
    public bool TryConsumeMatchAwards(out PlayableOnlineMatchAwardFrameV19 frame)
    {
        frame = default(PlayableOnlineMatchAwardFrameV19);
        if (!initialized || failed || isServer || !clientMatchAwardsAvailable) return false;
        frame = clientMatchAwards;
        clientMatchAwardsAvailable = false;
        return true;
    }

    /// <summary>
    /// Requires a finished single-human match with exactly one connected peer, a departed slot
    /// within the actor range, and no departure already under way. It then queues that slot as the
    /// peer-left broadcast.
    /// </summary>
    public bool ServerBeginTerminalAfterSingleHumanMatch()
    {
        if (!initialized || failed || !isServer || !singleHumanMatchFinished
            || singleHumanTerminalDepartedSlot < 0 || singleHumanTerminalDepartedSlot >= ActorCount
            || ConnectedCount() != 1 || peerLeftBroadcastPending || peerDepartureAnnounced) return false;
        pendingPeerLeftSlot = singleHumanTerminalDepartedSlot;
        peerLeftBroadcastPending = true;
        peerLeftTransitionOutbox.Arm(ConnectedPairMask());
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_TERMINAL_QUEUED departedSlot=" + pendingPeerLeftSlot
            + " criticalWatermark=" + latestCriticalEventId);
        return true;
    }

    /// <summary>
    /// When the game manager rejects the survivor, the pending winner slot stays set and the call
    /// can be made again. On success, the slot clears and the match is marked ended.
    /// </summary>
    public bool ServerCrownTerminalSurvivorDuringLoad(GameManager gameManager)
    {
        if (!initialized || failed || !isServer || !ServerSessionTerminating
            || pendingSingleHumanWinnerSlot < 0 || gameManager == null) return false;
        int slot = pendingSingleHumanWinnerSlot;
        if (!gameManager.TryRecordPlayableOnlineSurvivorDuringLoad(slot))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_LOAD_ARBITRATION_REJECTED winnerSlot=" + slot
                + " departedSlot=" + singleHumanTerminalDepartedSlot + " gameState=" + gameManager.gameState);
            return false;
        }
        pendingSingleHumanWinnerSlot = -1;
        matchEndedObserved = true;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_LOAD_ARBITRATION winnerSlot=" + slot
            + " departedSlot=" + singleHumanTerminalDepartedSlot + " round=" + gameManager.roundNumber
            + " matchEnded=not-emitted-terminal");
        return true;
    }

    /// <summary>
    /// Each lobby entry increments the rematch epoch and clears every ready flag. Return-lobby and
    /// rematch-state outboxes are armed with the same connected pair mask, and persona departures
    /// are scheduled from the idle start time.
    /// </summary>
    public bool ServerBeginRematchLobby()
    {
        if (!initialized || failed || !isServer || inRematchLobby || peerLeftBroadcastPending || peerDepartureAnnounced
            || singleHumanMatchFinished || rematchEpoch == uint.MaxValue
            || rematchStartAvailable || returnLobbyBroadcastPending) return false;
        rematchEpoch++;
        rematchReadyMask = 0;
        for (int i = 0; i < serverPeers.Length; i++) serverPeers[i].RematchReady = false;
        serverRoundTransitionOpen = false;
        inRematchLobby = true;
        postMatchIdleSince = Time.realtimeSinceStartupAsDouble;
        ScheduleQueueRematchPersonaDepartures(postMatchIdleSince);
        returnLobbyBroadcastPending = true;
        rematchStateBroadcastPending = true;
        uint pairMask = ConnectedPairMask();
        returnLobbyTransitionOutbox.Arm(pairMask);
        rematchStateTransitionOutbox.Arm(pairMask);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_RETURN_LOBBY_ENTERED epoch=" + rematchEpoch
            + " postMatchIdleSeconds=" + 300d.ToString("F0", CultureInfo.InvariantCulture));
        LogRematchBarrier("lobby-entered");
        ReleaseInactiveBotsForRematchLobby(true);
        return true;
    }

    /// <summary>
    /// Only records the desired state and arms the single server pair; the server decides
    /// readiness. Refused once a rematch start is available.
    /// </summary>
    public bool ClientSetRematchReady(bool ready)
    {
        if (!initialized || failed || isServer || !inRematchLobby || rematchStartAvailable) return false;
        requestedRematchReady = ready;
        rematchReadySendPending = true;
        rematchReadyTransitionOutbox.Arm(1);
        return true;
    }

    /// <summary>
    /// Works on both sides with the same epoch-cursor rule as level loads, and leaves the lobby on
    /// consume. Only the client zeroes its stored match-ended event id.
    /// </summary>
    public bool TryConsumeRematchStart(ref uint consumedEpoch)
    {
        if (!initialized || failed || !rematchStartAvailable || pendingRematchStartEpoch == 0
            || pendingRematchStartEpoch <= consumedEpoch) return false;
        consumedEpoch = pendingRematchStartEpoch;
        rematchStartAvailable = false;
        inRematchLobby = false;
        if (!isServer) clientMatchEndedEventId = 0;
        return true;
    }
}
