/*
 * Sets up an online match runtime from a lease, splitting into a server path and a client path
 * after the steps both sides share. The server path checks the roster and connections, builds one
 * ServerPeer per slot, arms bench, matchmade and persona bot seats, and reads environment switches
 * for input priming, drain and rate probing. The client path reads switches for synthetic input,
 * prediction, command burst, local path echo and cushion levers, then derives the capability bits
 * it advertises. The remaining methods run later: per-peer input priming and adaptive queue
 * updates as commands arrive, client network-health windows each frame, and a tuning summary log.
 */
using System;
using System.Globalization;
using System.Net.Http;
using SOLVEDEX;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.UI2;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Order matters here: isServer and localSlot must be assigned before ConfigureSnapshotRate,
    /// which logs them and reads the probing switch only on the server, and snapshotRateHz and
    /// peerRateProbing must be set before the per-peer rate controllers are built.
    /// </summary>
    void Initialize(PlayableOnlineLease lease)
    {
        transport = lease.Transport;
        customGame = lease.CustomGame;
        participantRoster = lease.ParticipantRoster;
        // The custom game is published to OnlineFrozenTimeEffects and OnlineFrozenTeams right
        // away, before any server or client branch or any validation throw, so both run on every
        // call.
        OnlineFrozenTimeEffects.Publish(customGame);
        OnlineFrozenTeams.Publish(customGame);
        isServer = lease.IsServer;
        localSlot = lease.LocalSlot;
        ActorCount = lease.ActorCount;
        // A lease without tuning falls back to MatchTuningV28.Base, so later reads of matchTuning
        // fields never see null.
        matchTuning = lease.MatchTuning ?? MatchTuningV28.Base;
        InitialiserLesEmotes(lease.IsRejoin);
        InitializeActorStorage();
        PlayableOnlineWorldReplication.ConfigureActorCount(ActorCount);
        // Two clocks are read once: the float value starts the client prediction and echo metric
        // windows, and the double value stamps peer activity, telemetry and rejoin hold times.
        float realtimeSeconds = Time.realtimeSinceStartup;
        double now = Time.realtimeSinceStartupAsDouble;
        ConfigureSnapshotRate();
        // The server tick clock is reset to 60, the same tick rate the start and liveness logs
        // report as inputHz and tickRate.
        serverTickClock.Reset(60);
        serverTick = 0;
        lastSnapshotCaptureServerTick = 0;
        if (isServer)
        {
            // The roster must hold exactly one entry per actor; a missing roster or a count
            // mismatch stops initialization with an exception, and initialized stays false.
            if (participantRoster == null || participantRoster.Count != ActorCount)
                throw new InvalidOperationException("Playable server lease participant roster must match ActorCount.");
            PlayableOnlineServerTickPlayerLoop.InstallCurrent(
                DispatchServerFixedTickBegin,
                DispatchServerFixedTickEndCapture);
            // A server lease without an empty-shutdown policy is rejected rather than given a
            // default.
            emptyShutdownPolicy = lease.EmptyShutdownPolicy
                ?? throw new InvalidOperationException("Playable server lease requires an empty-shutdown policy.");
            if (lease.Connections.Length != ActorCount)
                throw new InvalidOperationException("Playable server lease connections must match ActorCount.");
            serverPeers = new ServerPeer[ActorCount];
            pendingPeerFailureReasons = new string[ActorCount];
            for (int slot = 0; slot < ActorCount; slot++)
            {
                // Each bit of AiSeatMask marks a bot seat by slot; with mask 0b0101 and four
                // actors, slots 0 and 2 start with Connected false and slots 1 and 3 start
                // connected.
                bool botSeat = (lease.AiSeatMask & (1 << slot)) != 0;
                // Each peer's rate controller gets the snapshot rate and the connection count,
                // which the check above fixes at ActorCount, plus the probing flag read during
                // snapshot-rate setup.
                serverPeers[slot] = new ServerPeer(now)
                {
                    Connection = lease.Connections[slot],
                    Slot = slot,
                    Connected = !botSeat,
                    LastActivity = now,
                    RateController = new PlayableOnlinePeerRateController(
                        snapshotRateHz,
                        lease.Connections.Length,
                        now,
                        peerRateProbing)
                };
            }
            // Every peer's critical-event log is tagged with its own slot, for example "slot=3".
            for (int slot = 0; slot < ActorCount; slot++)
                serverPeers[slot].CriticalEvents.AttachRoleDetail("slot=" + slot);
            // Outside the Playing state, each rate controller is told at once that the round has
            // ended, using the same timestamp as construction.
            if (previousGameState != GameManager.GameState.Playing)
            {
                for (int slot = 0; slot < ActorCount; slot++)
                    serverPeers[slot].RateController.ObserveRoundEnded(now);
            }
            // Seat setup runs in a fixed order: bench bots from the environment, then matchmade
            // AI, then personas. Each TryArm call merges into the botControlledMask and
            // pendingBotTakeoverMask left by the one before.
            ValidateServerPeerSlotInvariant();
            ConfigureBenchBotSeats();
            // Persona seats are removed from the AI mask before the matchmade step; with
            // AiSeatMask 0b0110 and PersonaSeatMask 0b0100, only 0b0010 goes to
            // ConfigureMatchmadeAiSeats, and the byte cast keeps only the low eight bits.
            ConfigureMatchmadeAiSeats((byte)(lease.AiSeatMask & ~lease.PersonaSeatMask));
            ConfigurePersonaSeats(lease);
            // The network recorder, per-actor rate scratch and input-queue observer are only set
            // up for sixteen actors or fewer; above that none are installed here.
            if (ActorCount <= 16)
            {
                serverNetworkRecorder = new PlayableOnlineServerNetworkRecorder(
                    ActorCount,
                    NetworkSummaryClockSeconds);
                serverNetworkRateScratch = new int[ActorCount];
                serverInputObserverProvider = ServerInputQueueObserver;
                // The observer provider is installed on NetInputSink and existing sinks are
                // refreshed, so seats created earlier also pick it up.
                NetInputSink.InputObserverForSeat = serverInputObserverProvider;
                NetInputSink.RefreshInputObservers();
            }
            // Computes and logs the session's throughput ceiling from the snapshot rate and player
            // count; packets per second follow pages times pairs times rateHz, as the log states.
            var sessionThroughput = PlayableOnlinePeerRatePolicy.SessionThroughputCeiling(
                snapshotRateHz,
                ActorCount);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SESSION_THROUGHPUT_CEILING side=server"
                + " players=" + sessionThroughput.PlayerCount
                + " maxDiscs=" + sessionThroughput.MaximumDiscCount
                + " pageCapacity=" + sessionThroughput.PageCapacity
                + " pages=" + sessionThroughput.PageCount
                + " pairs=" + sessionThroughput.PairCount
                + " rateHz=" + sessionThroughput.RateHz
                + " formula=pages*pairs*rateHz"
                + " packetsPerSecond=" + sessionThroughput.PacketsPerSecond
                + " packetBytes=" + sessionThroughput.PacketBytes
                + " payloadBitsPerSecond=" + sessionThroughput.PayloadBitsPerSecond
                + " reservedEvents=1");
            string dropEnv = Environment.GetEnvironmentVariable("SOLVEDEX_NET_INPUT_DRAIN");
            // dropValid only affects the drainSource token in the config log; no warning is
            // written when the drain value is rejected, unlike the priming value.
            bool dropValid = PlayableOnlineInputDrainPolicy.TryResolve(
                dropEnv,
                out PlayerMotorInputDrainMode dropMode);
            string serveEnv = Environment.GetEnvironmentVariable("SOLVEDEX_NET_INPUT_PRIMING");
            bool serveValid = PlayableOnlineInputPrimingPolicy.TryResolve(
                serveEnv,
                out serverInputServing);
            // A rejected priming value logs which kind of rejection it was, empty or invalid, and
            // names the Base serving mode as the fallback.
            if (!serveValid)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_INPUT_PRIMING_REJECTED value="
                    + (serveEnv.Length == 0 ? "empty" : "invalid")
                    + " fallback="
                    + PlayableOnlineInputPrimingPolicy.LogToken(PlayableOnlineInputServing.Base)
                );
            }
            // The effective drain mode is derived from both the priming choice and the drain
            // switch, so the drain switch alone does not decide it.
            var inputDrainMode = PlayableOnlineInputPrimingPolicy.DrainMode(
                serverInputServing,
                dropMode);
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_INPUT_DRAIN_CONFIG side=server serviceSansPrediction="
                + PlayableOnlineInputPrimingPolicy.LogToken(serverInputServing)
                + " amorcage="
                + PlayableOnlineInputPrimingPolicy.PrimingDepth(serverInputServing)
                + " decrue="
                + PlayableOnlineInputDrainPolicy.LogToken(inputDrainMode)
                + " windowTicks="
                + (inputDrainMode == PlayerMotorInputDrainMode.Bounded1 ? 1
                   : inputDrainMode == PlayerMotorInputDrainMode.DevelopmentUnbounded ? 30
                   : DroppedTickWarningThreshold)
                + " cible="
                + (inputDrainMode == PlayerMotorInputDrainMode.Bounded1
                   ? "amorcage" : "amorcage+1")
                + " pairQuiPredit=amorcage2+historique resync="
                + 10
                + " primingSource="
                + (serveEnv == null ? "default" : (serveValid ? "environment" : "fallback"))
                + " drainSource="
                + (dropEnv == null ? "default" : (dropValid ? "environment" : "fallback"))
            );
        }
        else
        {
            // A client lease must carry exactly one connection, the server, and a local slot in
            // the range 0 to ActorCount minus 1; with four actors, slot 4 is rejected.
            if (lease.Connections.Length != 1 || localSlot < 0 || localSlot >= ActorCount)
                throw new InvalidOperationException("Playable client lease is invalid.");
            serverConnection = lease.Connections[0];
            clientTelemetry = new PlayableOnlinePeerTelemetry(now);
            clientQualityWindow = new PlayableOnlineClientQualityWindow();
            clientInputRedundancy = new PlayableOnlineInputRedundancyController();
            clientNetworkRecorder = new PlayableOnlineClientNetworkRecorder();
            lastServerActivity = now;
            // One variable picks the client input mode, matched without regard to case:
            // "disc-proof", "synthetic-combat" or "synthetic".
            string inputMode = Environment.GetEnvironmentVariable("SOLVEDEX_NET_PLAYABLE_INPUT");
            syntheticDiscProof = string.Equals(
                inputMode,
                "disc-proof",
                StringComparison.OrdinalIgnoreCase);
            // Disc-proof mode is turned off when the actor count does not fit the
            // single-remote-actor model; since syntheticInput is computed afterwards, a disabled
            // "disc-proof" request also leaves syntheticInput false.
            if (syntheticDiscProof && !OnlineSessionPolicy.SupportsSingularRemoteActorModel(ActorCount))
            {
                syntheticDiscProof = false;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_DISC_PROOF_DISABLED actorCount=" + ActorCount
                    + " reason=singular-opponent-harness");
            }
            syntheticCombat = string.Equals(
                inputMode,
                "synthetic-combat",
                StringComparison.OrdinalIgnoreCase);
            syntheticInput = syntheticDiscProof || syntheticCombat || string.Equals(
                inputMode,
                "synthetic",
                StringComparison.OrdinalIgnoreCase);
            string predictionEnv = Environment.GetEnvironmentVariable(
                PredictionKillSwitchEnvironment);
            // A rejected prediction switch is logged with fallback off, and the mode that
            // TryResolve returned is kept.
            if (!PlayableOnlinePredictionPolicy.TryResolve(
                    predictionEnv,
                    out predictionMode))
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_PREDICTION_SWITCH_REJECTED value="
                    + (predictionEnv.Length == 0
                       ? "empty" : "invalid")
                    + " fallback=off");
            }
            // Any prediction mode other than Off is forced to Off when the actor count has more
            // than the single remote actor model supports.
            if (!OnlineSessionPolicy.SupportsSingularRemoteActorModel(ActorCount)
                && predictionMode != PlayableOnlinePredictionMode.Off)
            {
                predictionMode = PlayableOnlinePredictionMode.Off;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_PREDICTION_DISABLED actorCount=" + ActorCount
                    + " reason=multi-remote-model");
            }
            predictionMetricWindowStartedAt = realtimeSeconds;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_PREDICTION_CONFIG slot=" + localSlot
                + " enabled=" + (predictionEnabled ? 1 : 0)
                + " mode=" + PlayableOnlinePredictionPolicy.LogToken(predictionMode)
                + " source="
                + (predictionEnv == null ? "default" : "environment")
            );
            string burstEnv = Environment.GetEnvironmentVariable("SOLVEDEX_NET_COMMAND_BURST");
            // A rejected burst value is logged with a fallback of 2; the config log marks the
            // burst as applied only when prediction is not enabled.
            if (!PlayableOnlineCommandBurstPolicy.TryResolve(
                    burstEnv,
                    out clientCommandBurstMaximum))
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_COMMAND_BURST_REJECTED value="
                    + (burstEnv.Length == 0
                       ? "empty" : "invalid")
                    + " fallback="
                    + 2
                );
            }
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_COMMAND_BURST_CONFIG slot=" + localSlot
                + " max=" + clientCommandBurstMaximum
                + " applied=" + (predictionEnabled ? 0 : 1)
                + " source="
                + (burstEnv == null ? "default" : "environment")
            );
            // Echo is resolved from the environment value, the development flag, the match tuning
            // default and the prediction mode; on rejection the log reports whether the value that
            // came back was the match tuning or off.
            if (!PlayableOnlineLocalPathEchoPolicy.TryResolveForMatch(
                    Environment.GetEnvironmentVariable(
                        LocalPathEchoEnvironment),
                    UI2Dev.IsEnabled,
                    matchTuning.LocalPathEcho,
                    true,
                    predictionMode,
                    out localPathEchoEnabled,
                    out PlayableOnlineLocalPathEchoRejection echoRejection,
                    out PlayableOnlineLocalPathEchoSource echoSource))
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_SWITCH_REJECTED slot="
                    + localSlot
                    + " reason="
                    + PlayableOnlineLocalPathEchoPolicy.RejectionToken(echoRejection)
                    + " fallback="
                    + (localPathEchoEnabled ? "match-tuning" : "off"));
            }
            // Echo is turned off for multi-remote actor counts even when the switch allowed it;
            // echo metrics are allocated only under verbose network logging.
            if (localPathEchoEnabled
                && !OnlineSessionPolicy.SupportsSingularRemoteActorModel(ActorCount))
            {
                localPathEchoEnabled = false;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_DISABLED slot=" + localSlot
                    + " actorCount=" + ActorCount
                    + " reason=multi-remote-model");
            }
            else if (localPathEchoEnabled)
            {
                if (NetMode.VerboseNetworkLogging)
                {
                    localPathEchoMetrics = new PlayableOnlineLocalPathEchoMetrics();
                    localPathEchoMetricWindowStartedAt = realtimeSeconds;
                }
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_CONFIG slot=" + localSlot
                    + " enabled=1 prediction=off source="
                    + PlayableOnlineLocalPathEchoPolicy.SourceToken(echoSource));
            }
            // Cushion levers and capabilities are resolved only after prediction and echo are
            // final, because the capability bits are built from those two flags.
            ResolveClientCushionLeversFromMatchTuning();
            clientCapabilities = ClientCapabilitiesWireV28.Resolve(
                predictionEnabled,
                localPathEchoEnabled);
            clientRejoinMode = lease.IsRejoin;
            // A rejoining client starts with heartbeats held and both the hold and wait timers set
            // to the same timestamp; the log reports a 600-second cap.
            if (clientRejoinMode)
            {
                clientRejoinHeartbeatsHeld = true;
                clientRejoinHoldStartedAtSeconds = now;
                clientRejoinWaitingSinceSeconds = now;
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_REJOIN_CLIENT_START slot=" + localSlot
                    + " actors=" + ActorCount
                    + " regime=" + (lease.RejoinAccepted.Matchmade ? "matchmade" : "custom")
                    + " phase=attente heartbeats=retenus capSeconds="
                    + TelemetryNumber(600d));
            }
        }
        // Rejoin foundations are kept only on the server; a client always stores null.
        serverRejoinFoundations = isServer
            ? lease.RejoinFoundations
            : null;
        if (isServer)
        {
            // Every peer's snapshot emission is reset to the tuning's event window before the
            // tuning levers can replace input queue policies.
            for (int slot = 0; slot < serverPeers.Length; slot++)
                serverPeers[slot].SnapshotEmission.Reset(matchTuning.EventWindow);
            // A DynamicStatesMaximum other than 2 only produces a warning; emission stays at 2
            // dynamic states.
            if (matchTuning.DynamicStatesMaximum != 2)
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_V28_TUNING_DYNAMIC_IGNORED side=server dyn="
                    + matchTuning.DynamicStatesMaximum
                    + " emitted=" + 2
                    + " reason=reproduction-dynamique-a-2-seulement");
            ConfigureServerNetTuningLevers();
        }
        // Only a client can require exact self state, and only when bit 0 of its resolved
        // capabilities is set.
        clientExactSelfRequired = !isServer
            && (clientCapabilities & 1u) != 0u;
        if (isServer)
        {
            // Recorders, presence, match trace and replay are opened only on the server, after all
            // peers exist.
            TryOpenSnapshotRecorder();
            InitializeServerPresence();
            TryOpenMatchTrace();
            TryOpenReplay();
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_V28_LEASE side=" + (isServer ? "server" : "client")
            + " slot=" + localSlot + " tuning=" + matchTuning
            + (isServer
               ? " fondations="
                 + (serverRejoinFoundations == null
                    ? "absentes" : serverRejoinFoundations.ToString())
               : " caps=0x" + clientCapabilities.ToString(
                   "X", CultureInfo.InvariantCulture)));
        // initialized is set only after every step above has succeeded; an exception anywhere
        // earlier leaves it false.
        initialized = true;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_RUNTIME_START side=" + (isServer ? "server" : "client")
            + " slot=" + localSlot
            + " inputHz=60"
            + " snapshotHz=" + snapshotRateHz
            + " synthetic=" + (syntheticInput ? 1 : 0)
            + " discProof=" + (syntheticDiscProof ? 1 : 0)
            + " combat=" + (syntheticCombat ? 1 : 0)
            + " prediction=" + (predictionEnabled ? 1 : 0)
            + " configRevision=" + customGame.Revision
            + " mapId=" + customGame.MapId
            + " scoreGoal=" + customGame.ScoreGoal
            + " cast0=" + customGame.GetCastIndex(0)
            + " cast1=" + customGame.GetCastIndex(1)
        );
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_LIVENESS_POLICY side=" + (isServer ? "server" : "client")
            + " slot=" + localSlot
            + " starvationEventWarnThreshold=4"
            + " droppedTickWarnThreshold=" + DroppedTickWarningThreshold
            + " tickRate=60"
            + " maxTicksPerFrame=8"
            + " peerTimeoutFallbackSeconds=8"
            + " peerTimeoutMinSeconds=3"
            + " peerTimeoutMaxSeconds=30"
        );
    }
    /// <summary>
    /// Applies process-wide net tuning levers on the server. It does nothing unless at least one
    /// lever is on, and refuses both when the process tuning's match tuning differs from the
    /// lease's. Only the adaptive input queue changes state here, by giving every peer a fresh
    /// policy; fixed-step ingestion is only reported in the log.
    /// </summary>
    void ConfigureServerNetTuningLevers()
    {
        PlayableOnlineNetTuningV28 tuning = PlayableOnlineNetTuningEnvironment.Current;
        if (!tuning.AdaptiveInputQueue && !tuning.FixedStepIngestion)
            return;
        if (!tuning.MatchTuning.Equals(matchTuning))
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_NET_TUNING_SERVER_LEVERS_IGNORED processus=[" + tuning
                + "] bail=[" + matchTuning + "] raison=reglage-du-bail-different");
            return;
        }
        serverAdaptiveInputQueue = tuning.AdaptiveInputQueue;
        if (serverAdaptiveInputQueue)
        {
            for (int slot = 0; slot < serverPeers.Length; slot++)
                serverPeers[slot].InputQueuePolicy =
                    new PlayableOnlineAdaptiveInputQueuePolicyV28();
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_NET_TUNING_SERVER"
                  + " variante=" + matchTuning.VariantId
                  + " iq=" + (serverAdaptiveInputQueue ? 1 : 0)
                  + " ig=" + (tuning.FixedStepIngestion ? "1-sans-effet" : "0")
                  + " propreP95Ms=" + 4d.ToString(
                      "0.#", System.Globalization.CultureInfo.InvariantCulture)
                  + " hystereseS=" + 10d.ToString(
                      "0.#", System.Globalization.CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// On the server both cushion levers are forced off and credited to match tuning; on a client
    /// each lever comes from match tuning unless a development override changes it.
    /// </summary>
    void ResolveClientCushionLeversFromMatchTuning()
    {
        if (isServer)
        {
            clientFractionalCushion = false;
            clientCushionCapAt20Hz = false;
            clientFractionalCushionSource = CushionLeverSourceMatchTuning;
            clientCushionCapSource = CushionLeverSourceMatchTuning;
            return;
        }
        clientFractionalCushion = ResolveClientCushionLever(
            FractionalCushionEnvironment,
            matchTuning.FractionalCushion,
            out clientFractionalCushionSource);
        clientCushionCapAt20Hz = ResolveClientCushionLever(
            CushionCap20HzEnvironment,
            matchTuning.CushionCapAt20Hz,
            out clientCushionCapSource);
    }
    /// <summary>
    /// Returns the match tuning value unless the guarded variable is exactly "0" or "1", which
    /// overrides it and switches the source to development. For example, "1" yields true, while
    /// "true" or " 1" logs a rejection and keeps the tuning value.
    /// </summary>
    static bool ResolveClientCushionLever(
        string environmentName,
        bool matchTuningValue,
        out string source)
    {
        source = CushionLeverSourceMatchTuning;
        string environment = UI2Dev.ReadGuardedEnvironmentVariable(environmentName);
        if (environment.Length == 0)
            return matchTuningValue;
        if (string.Equals(environment, "0", StringComparison.Ordinal)
            || string.Equals(environment, "1", StringComparison.Ordinal))
        {
            source = CushionLeverSourceDevelopment;
            return environment == "1";
        }
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_CUSHION_TUNING_OVERRIDE_REJECTED name="
            + environmentName + " expected=0|1 fallback=reglage");
        return matchTuningValue;
    }
    /// <summary>
    /// Writes one summary line, skipped when tuning is Base, the adaptive queue is off and the
    /// client registry-unavailable count is zero.
    /// </summary>
    void LogNetTuningSummary()
    {
        long clientRegistryUnavailable =
            PlayableOnlineWorldReplication.ClientQueryRegistryUnavailableCount;
        if (matchTuning.IsBase
            && !serverAdaptiveInputQueue
            && clientRegistryUnavailable == 0)
            return;
        var line = new System.Text.StringBuilder(256);
        line.Append("[SOLVEDEXNet] PLAYABLE_NET_TUNING_SUMMARY side=")
            .Append(isServer ? "server" : "client")
            .Append(" slot=").Append(localSlot)
            .Append(" variante=").Append(matchTuning.VariantId)
            .Append(" reglage=[").Append(matchTuning).Append(']');
        if (isServer)
        {
            line.Append(" iq=").Append(serverAdaptiveInputQueue ? 1 : 0);
            // Only peers with an installed adaptive policy get a per-seat description; the null
            // check on serverPeers guards the loop.
            for (int s = 0; serverPeers != null && s < serverPeers.Length; s++)
            {
                PlayableOnlineAdaptiveInputQueuePolicyV28 policy = serverPeers[s].InputQueuePolicy;
                if (policy != null)
                    line.Append(" siege").Append(s).Append("=[").Append(policy.Describe()).Append(']');
            }
        }
        else
        {
            line.Append(" echo=").Append(localPathEchoEnabled ? 1 : 0)
                .Append(" requetesClientNonSupportees=").Append(clientRegistryUnavailable);
        }
        Debug.Log(line.ToString());
    }
    /// <summary>
    /// Serves motor input to a peer's sink using the global serving mode and the capabilities that
    /// peer has reported, including whether any were received yet; a null sink is ignored.
    /// </summary>
    void ApplyBaseInputPriming(ServerPeer peer, NetInputSink sink)
    {
        if (sink == null)
            return;
        sink.ServeMotorInput(PlayableOnlineInputPrimingPolicy.ForPeer(
            serverInputServing,
            peer.ClientCapabilitiesReceived,
            peer.ClientCapabilities));
    }
    /// <summary>
    /// Runs only for peers given an adaptive policy by ConfigureServerNetTuningLevers. It feeds the
    /// command's client tick, timed by the peer's last activity, into the policy, then evaluates it
    /// against the sink's starvation count.
    /// </summary>
    void ObserveAdaptiveInputQueue(ServerPeer peer, NetInputSink sink, uint clientTick)
    {
        PlayableOnlineAdaptiveInputQueuePolicyV28 policy = peer.InputQueuePolicy;
        if (policy == null || sink == null)
            return;
        policy.ObserveCommandArrival(clientTick, peer.LastActivity);
        bool changed = policy.Evaluate(peer.LastActivity, sink.MotorInputStarvationCount, out
            PlayableOnlineAdaptiveInputQueueChange change);
        // The sink's priming depth is synced to the policy on every call, even when Evaluate
        // reports no change; only real changes are logged.
        if (sink.MotorInputPrimingDepth != policy.PrimingDepth)
            sink.SetMotorInputPrimingDepth(policy.PrimingDepth);
        if (changed)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_INPUT_QUEUE_PRIMING slot=" + peer.Slot
                + " cause=" + PlayableOnlineAdaptiveInputQueuePolicyV28.ChangeToken(change)
                + " " + policy.Describe());
        }
    }
    /// <summary>
    /// Arms bench bot seats from an environment mask, but only when the variable is set. Production
    /// hosting, an invalid mask, an empty mask or a state conflict found by TryArm each end with a
    /// log and no change to any mask.
    /// </summary>
    void ConfigureBenchBotSeats()
    {
        string requested = Environment.GetEnvironmentVariable(BenchBotSeatsEnvironment);
        if (requested == null)
            return;
        ProcessBootstrapDecision bootstrap = NetBootstrap.Decision;
        // Without a bootstrap decision or config, the default DeploymentEnvironment value is
        // passed to the policy.
        DeploymentEnvironment environment = bootstrap == null || bootstrap.Config == null
            ? default(DeploymentEnvironment)
            : bootstrap.Config.Environment;
        byte requestedMask;
        PlayableOnlineBenchBotSeatResolution resolution =
            PlayableOnlineBenchBotSeatPolicy.Resolve(
                requested,
                environment,
                ActorCount,
                out requestedMask);
        if (resolution == PlayableOnlineBenchBotSeatResolution.RefusedProduction)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_BENCH_BOT_SEATS_REFUSED reason=hosted-production environment="
                + environment);
            return;
        }
        if (resolution != PlayableOnlineBenchBotSeatResolution.Configured)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_BENCH_BOT_SEATS_REFUSED reason=invalid-mask actorCount="
                + ActorCount + " expected=all|decimal-mask|0xhex-mask");
            return;
        }
        if (requestedMask == 0)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_BENCH_BOT_SEATS_REFUSED reason=empty-mask actorCount="
                + ActorCount);
            return;
        }
        if (!PlayableOnlineBenchBotSeatPolicy.TryArm(
                ActorCount,
                requestedMask,
                botControlledMask,
                pendingBotTakeoverMask,
                out byte armedMask,
                out byte armedPending))
        {
            Debug.LogError(
                "[SOLVEDEXNet] PLAYABLE_BENCH_BOT_SEATS_REFUSED reason=state-inconsistent actorCount="
                + ActorCount
                + " requestedMask=" + requestedMask
                + " botControlledMask=" + botControlledMask
                + " pendingBotTakeoverMask=" + pendingBotTakeoverMask);
            return;
        }
        benchBotSeatMask = requestedMask;
        // Per-actor action and ignored-command counters are allocated only once a non-zero mask
        // has been armed.
        if (benchBotSeatMask != 0)
        {
            benchBotSeatActionLogCounts = new int[ActorCount];
            benchBotSeatActionDroppedCounts = new int[ActorCount];
            benchBotLastIgnoredCommandTicks = new uint[ActorCount];
        }
        botControlledMask = armedMask;
        pendingBotTakeoverMask = armedPending;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_BENCH_BOT_SEATS_ARMED mask=" + benchBotSeatMask
            + " actorCount=" + ActorCount
            + " authority=server-only clients=connected roster=preserved input=ignored");
    }
    /// <summary>
    /// Reads the snapshot rate, then derives the send interval and client snapshot queue capacity
    /// from it. On the server only, it also reads the peer rate probe switch.
    /// </summary>
    void ConfigureSnapshotRate()
    {
        snapshotRateHz = PlayableOnlineSnapshotRate.ReadEnvironment(
            out string environment,
            out bool valid);
        snapshotIntervalSeconds = (float)PlayableOnlineSnapshotRate.IntervalSeconds(snapshotRateHz);
        clientSnapshotQueueCapacity = PlayableOnlineSnapshotRate.ClientSnapshotQueueCapacity(snapshotRateHz);
        // A rejected rate is logged with a fallback of 60 Hz, and snapshotRateHz holds whatever
        // ReadEnvironment returned.
        if (!valid)
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RATE_REJECTED value="
                + (string.IsNullOrEmpty(environment) ? "empty" : "invalid")
                + " fallbackHz=" + 60
            );
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RATE_CONFIG side=" + (isServer ? "server" : "client")
            + " slot=" + localSlot
            + " snapshotHz=" + snapshotRateHz
            + " intervalMs=" + (snapshotIntervalSeconds * 1000f).ToString("F3", CultureInfo.InvariantCulture)
            + " source=" + (environment == null ? "default" : (valid ? "environment" : "fallback"))
            + " clientQueueCapacity=" + clientSnapshotQueueCapacity
        );
        if (!isServer)
            return;
        string probingSource = Environment.GetEnvironmentVariable("SOLVEDEX_NET_RATE_PROBE");
        bool probingValid = PlayableOnlinePeerRateProbePolicy.TryResolve(
            probingSource,
            out peerRateProbing);
        // An unusable probe value is logged as rejected with a fallback of 0.
        if (!probingValid)
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_PEER_RATE_PROBE_REJECTED value="
                + (probingSource.Length == 0 ? "empty" : "invalid")
                + " fallback=0"
            );
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PEER_RATE_PROBE_CONFIG enabled=" + (peerRateProbing ? 1 : 0)
            + " source="
            + (probingSource == null ? "default" : (probingValid ? "environment" : "fallback"))
        );
    }
    /// <summary>
    /// Runs on clients with telemetry only. It feeds frames to a log window and, while the overlay
    /// is visible, to an overlay window, and returns early unless at least one of them is due.
    /// </summary>
    void MaybeLogNetworkHealth()
    {
        if (isServer || clientTelemetry == null)
            return;
        bool overlayVisible = PlayableOnlineNetworkHealthOverlay.Visible;
        networkHealthLogWindow.ObserveFrame();
        if (overlayVisible)
            networkHealthOverlayWindow.ObserveFrame();
        double realtimeSeconds = Time.realtimeSinceStartupAsDouble;
        bool logDue = networkHealthLogWindow.Due(realtimeSeconds);
        bool overlayDue = overlayVisible && networkHealthOverlayWindow.Due(realtimeSeconds);
        if (!logDue && !overlayDue)
            return;
        // Telemetry is captured without a reset, so both windows can close from the same snapshot
        // without one clearing the other's data.
        PlayableOnlinePeerTelemetrySnapshot telemetry = clientTelemetry.Capture(
            realtimeSeconds,
            resetAfterCapture: false);
        int currentRedundancy = clientInputRedundancy == null
            ? 0 : clientInputRedundancy.CurrentRedundancy(realtimeSeconds);
        PlayableOnlineNetworkHealthSample sample;
        if (logDue
            && networkHealthLogWindow.TryClose(
                realtimeSeconds,
                ref telemetry,
                lastPresentationJitterP95Milliseconds,
                lastObservedSnapshotRateHz,
                lastAppliedCushionMilliseconds,
                currentRedundancy,
                predictionEnabled,
                out sample))
        {
            Debug.Log(PlayableOnlineNetworkHealthWindow.LogLine(localSlot, ref sample));
            // After a health line is logged, the next runtime allocation sample is suppressed.
            suppressRuntimeAllocationSample = true;
        }
        if (overlayDue
            && networkHealthOverlayWindow.TryClose(
                realtimeSeconds,
                ref telemetry,
                lastPresentationJitterP95Milliseconds,
                lastObservedSnapshotRateHz,
                lastAppliedCushionMilliseconds,
                currentRedundancy,
                predictionEnabled,
                out sample))
        {
            PlayableOnlineNetworkHealthOverlay.Publish(
                in sample,
                realtimeSeconds);
        }
    }
    /// <summary>
    /// Arms matchmade AI seats through the same TryArm merge as bench bots, then marks each seat in
    /// the mask as abandoned in the roster. The logged count covers only seats where
    /// TryMarkAbandoned succeeded; a null roster leaves it at zero.
    /// </summary>
    void ConfigureMatchmadeAiSeats(byte aiSeatMask)
    {
        if (aiSeatMask == 0)
            return;
        if (!PlayableOnlineBenchBotSeatPolicy.TryArm(
                ActorCount,
                aiSeatMask,
                botControlledMask,
                pendingBotTakeoverMask,
                out byte armedMask,
                out byte armedPending))
        {
            Debug.LogError(
                "[SOLVEDEXNet] MATCHMADE_AI_SEATS_REFUSED reason=state-inconsistent actorCount="
                + ActorCount
                + " aiSeatMask=" + aiSeatMask
                + " botControlledMask=" + botControlledMask
                + " pendingBotTakeoverMask=" + pendingBotTakeoverMask);
            return;
        }
        matchmadeAiSeatMask = aiSeatMask;
        botControlledMask = armedMask;
        pendingBotTakeoverMask = armedPending;
        int abandonedCount = 0;
        for (int seat = 0; seat < ActorCount; seat++)
        {
            if ((aiSeatMask & (1 << seat)) == 0
                || participantRoster == null
                || !participantRoster.TryMarkAbandoned(seat))
                continue;
            abandonedCount++;
        }
        Debug.Log(
            "[SOLVEDEXNet] MATCHMADE_AI_SEATS_ARMED mask=" + matchmadeAiSeatMask
            + " actorCount=" + ActorCount
            + " abandonnes=" + abandonedCount
            + " authority=server-only clients=absent roster=preserved");
    }
}
