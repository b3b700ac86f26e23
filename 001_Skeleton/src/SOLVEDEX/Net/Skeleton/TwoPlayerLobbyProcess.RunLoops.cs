/*
 * Runs both sides of a networked lobby over a Unity Transport driver. RunServer binds and listens,
 * then repeats a single-threaded loop: it pumps the driver, finalizes disconnects, accepts
 * connections, processes each peer's events and timers, and then either moves a matchmade
 * presentation toward launch or evaluates a custom-lobby launch transaction. On a committed launch
 * it stages rejoin data and publishes the seated connections through PlayableOnlineHandoff, and
 * that call's result becomes the method's result. RunClient connects, waits for the Connect event,
 * sends ClientHello and passes control to RunClientHandshake. Both methods tear down transport
 * state in a finally block only when PlayableOnlineHandoff does not own the driver afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Returns 0 on an orderly lobby close or when the test pump stops the loop. Returns
        /// FailureExitCode on a boot refusal, a lobby timeout or a legacy slice refusal. Once a
        /// launch commits, it returns whatever PlayableOnlineHandoff.PublishServer or
        /// RemotePlaySliceProcess.RunServer returns. Exceptions such as a failed bind or a corrupt
        /// roster propagate only after the finally block has run.
        /// </summary>
        public static int RunServer(
            UtpDriverOwner owner,
            NetworkEndpoint endpoint,
            byte protocolVersion,
            int maximumCastIndex,
            byte[] catalogFingerprint)
        {
            // Acceptance, event processing and rejoin staging all receive the resolved protocol
            // version and the validated fingerprint, never the raw arguments.
            byte expectedProtocolVersionAfterLobbyAssets =
                ResolveLobbyProtocolVersion(protocolVersion);
            byte[] expectedCatalogFingerprintAfterLobbyAssets =
                OnlineCastCatalogFingerprint.CopyValidated(catalogFingerprint);
            // Six seats: peers, authoritativeAssignments, serverPlayerNames and serverPlayerTags
            // all share the slot index range 0..5. The listening log reports peers.Length as the
            // capacity.
            ServerPeer[] peers = new ServerPeer[6];
            // Its PendingPeers are counted as unseated when deciding whether a launch must wait
            // and when feeding the custom lobby lifecycle policy.
            LobbyConnectionBudget pendingAdmissions = new LobbyConnectionBudget(null);
            // Declared before the try, like pendingAdmissions and admissionRegistry, so the
            // finally block can pass it to CloseLobbyPreAdmissions. It stays null unless the
            // playable handoff is armed.
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy = null;
            // Holds refused connections until FinalizeRejectedConnections closes them at the start
            // of a later loop iteration.
            NetworkConnection[] rejectedConnections = new NetworkConnection[8];
            int[] authoritativeAssignments = new int[6];
            HostedAttestationEnvironment process = HostedAttestationEnvironment.Current;
            // The registry exists only when the hosted attestation environment is armed. The null
            // value is otherwise passed through to every admission and disconnect helper.
            JoinAdmissionRegistry admissionRegistry =
                process.IsArmed ? new JoinAdmissionRegistry(process) : null;
            MatchmakingLobbyEnvironment doorway =
                MatchmakingLobbyEnvironment.Current;
            // This refusal and the two below return before the try block, so nothing is bound and
            // the finally cleanup never runs for them.
            if (doorway.State == MatchmakingLobbyArmamentState.Invalid) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason=" + doorway.FailureReason);
                return FailureExitCode;
            }
            // Tuning and the trace probe are initialized only after an invalid doorway has been
            // refused.
            PlayableOnlineNetTuningEnvironment.InitializeCurrentProcess();
            MatchTraceCodecProbe.StartAtServerBootIfRequested(
                Environment.GetEnvironmentVariable);
            // A matchmade doorway requires an armed attestation environment. Without one there is
            // no admission registry to check joining players against.
            if (doorway.IsArmed && admissionRegistry == null) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason=admission-not-armed");
                return FailureExitCode;
            }
            // With an armed doorway the state is seeded from the matchmaking roster and the
            // current cast slugs; otherwise it starts as an empty custom lobby. Matchmade mode is
            // then read from the state itself, not from the doorway.
            ServerCustomGameState custom = doorway.IsArmed
                ? new ServerCustomGameState(maximumCastIndex, doorway.Roster, OnlineCastCatalogSlugs.Current)
                : new ServerCustomGameState(maximumCastIndex);
            bool matchmadeMode = custom.IsMatchmade;
            // A matchmade lobby can only end in a playable handoff, so it refuses to boot when the
            // handoff is not armed.
            if (matchmadeMode && !PlayableOnlineHandoff.IsArmed) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason=playable-handoff-not-armed");
                return FailureExitCode;
            }
            // The launch state starts clear for each run. matchStarted closes admissions.
            // masterBeganPreGameLoad marks a launch as pending. plannedSnapshot and the frozen
            // slug tables are filled once a custom launch commits and are cleared again if that
            // launch is abandoned.
            bool matchStarted = false;
            bool masterBeganPreGameLoad = false;
            PlayableOnlineCustomGameSnapshot plannedSnapshot = null;
            PlayableOnlineParticipantRoster plannedParticipantRoster = null;
            string[] frozenSeatCharacterSlugs = null;
            string[] frozenSeatCosmeticSlugs = null;
            byte frozenSeatLoadoutLowerBound = 0;
            DepartDuSalon lobbyDeparture = null;
            int lobbyDepartureSequence = 0;
            string[] serverPlayerNames = new string[6];
            string[] serverPlayerTags = new string[6];
            bool platformLobbyNotified = false;
            // The value -1 holds until the disconnect and event helpers update it through ref. The
            // exit checks near the end of the loop test it as >= 0 or < 0.
            int authoritativeInitialCloses = -1;
            int dynamicPeersRetired = 0;
            int dynamicConnectionsRefused = 0;
            // When this scenario is selected, the normal post-start exit is skipped and the
            // reassignment success check near the end of the loop applies instead.
            bool latePresentersUntilFormalStart =
                ResolveReassignmentScenario();
            bool playableHandoffArmed = PlayableOnlineHandoff.IsArmed;
            // Gates the custom-lobby launch branch. Without it, a custom lobby never launches,
            // even after the pre-game load begins.
            bool serverHandoff = playableHandoffArmed
                                 || ResolveRemoteServerScenario();
            // An armed matchmade server times out after 600000 ms (10 minutes). An armed custom
            // server uses long.MaxValue, so in practice only the lifecycle policy or a launch ends
            // it. Without the handoff, the limit is 75000 ms (75 seconds).
            long timeoutMilliseconds = playableHandoffArmed
                ? (matchmadeMode ? 600000L : long.MaxValue)
                : 75000L;
            try {
            // Listen is not called if Bind fails, because of short-circuit evaluation. Either
            // nonzero result throws inside the try, so the finally cleanup still runs.
            if (owner.Bind(endpoint) != 0 || owner.Listen() != 0) {
                throw new InvalidOperationException("UTP bind/listen failed.");
            }
            ServerTransportProofReporter.EmettreSiArme();
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] SKELETON_LISTENING endpoint=" + endpoint
                + " pipeline=ControlReliable capacity="
                + peers.Length.ToString());
            // The backend heartbeat starts only when both the handoff and attestation are armed,
            // and it advances once per loop iteration.
            SondeHttpsDuBackendV27 heartbeat = null;
            if (playableHandoffArmed && process.IsArmed) {
                heartbeat = SondeHttpsDuBackendV27.Demarrer(
                    process.OnlineEndpoint,
                    sondeHttpsTransportForTests);
            }
            if (playableHandoffArmed && process.IsArmed) {
                EdgegapSelfStop.LogPresenceOnce();
            }
            // This stopwatch is the shared clock. The loop timeout, the matchmade presentation
            // anchor, the appearance start time, the empty-shutdown and lifecycle policies
            // (through their lambdas) and the departure timing all read it.
            Stopwatch scenario = Stopwatch.StartNew();
            MatchmadeLobbyState matchmadeState = matchmadeMode
                ? new MatchmadeLobbyState(
                    doorway.Roster,
                    doorway.PresentationSeconds,
                    scenario)
                : null;
            // Matchmade setup runs once before the loop: publish loadouts, log, start appearance
            // retrieval at the current elapsed seconds, then advance appearances once before any
            // peer has been serviced.
            if (matchmadeState != null) {
                OnlineMatchmadeLoadouts.PublishFromRoster(
                    matchmadeState.Roster);
                JournaliserLesTenuesDegradees(matchmadeState.Roster);
                JournaliserLesProfilsDesFauxProfils(matchmadeState.Roster);
                matchmadeState.Apparences =
                    SeatAppearanceRecuperationV27.Demarrer(
                    matchmadeState.Roster,
                    HostedAttestationEnvironment.Current,
                    scenario.Elapsed.TotalSeconds,
                    appearanceTransportForTests);
                JournaliserLaFenetreDeRetenue(matchmadeState);
                AvancerLesApparences(
                    owner,
                    peers,
                    matchmadeState,
                    custom);
            }
            // The policy receives elapsed seconds through a lambda and reads the all-left timeout
            // from environment variables. It exists only with an armed handoff, so an unarmed
            // server never shuts down for being empty.
            emptyShutdownPolicy =
                playableHandoffArmed
                    ? new DedicatedServerEmptyShutdownPolicy(
                        () => scenario.Elapsed.TotalSeconds,
                        OnlinePresenceLevers.ResolveAllLeftTimeoutSeconds(
                            Environment.GetEnvironmentVariable))
                    : null;
            // Only an armed custom lobby gets this policy. When it exists, it replaces the
            // empty-shutdown check at the end of each loop iteration, because the two are
            // exclusive branches.
            CustomLobbyLifecyclePolicy customLobbyLifecyclePolicy =
                playableHandoffArmed && !matchmadeMode
                    ? new CustomLobbyLifecyclePolicy(
                        () => scenario.Elapsed.TotalSeconds)
                    : null;
            // Baseline for spotting lobby gestures. A change between iterations is reported to the
            // lifecycle policy as one action.
            int observedLobbyGestures = custom.LobbyGestureCount;
            if (customLobbyLifecyclePolicy != null) {
                // The numbers in this log line are literals written here, not values read from the
                // policy.
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] SKELETON_LOBBY_RULES mode=custom neverJoinedSeconds="
                    + 75d.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                    + " emptySeconds=0 inactivitySeconds="
                    + 900d.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Each iteration runs in a fixed order: finalize disconnects, finalize rejections,
            // accept, process peers, schedule disconnects, broadcast names, then the mode-specific
            // launch work, then the close and exit checks.
            while (scenario.ElapsedMilliseconds < timeoutMilliseconds) {
                owner.Pump();
                if (heartbeat != null) {
                    heartbeat.Avancer();
                }

                // Disconnects scheduled in the previous iteration are completed here. The result
                // is a bitmask of freed slots; for example, 0b010 means slot 1 was released.
                int releasedMask = FinalizeScheduledDisconnects(
                    owner,
                    peers,
                    ref dynamicPeersRetired,
                    ref authoritativeInitialCloses,
                    emptyShutdownPolicy,
                    admissionRegistry);
                if (matchmadeMode) {
                    // Frozen-roster contract: a connection loss neither
                    // vacates the seat nor advances the revision; the
                    // seat is conserved until the matchmade launch.
                    if (!matchStarted && releasedMask != 0) {
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] MATCHMADE_SEAT_VACATED slotMask="
                            + releasedMask.ToString()
                            + " action=siege-conserve-jusqu-a-echeance");
                    }
                } else if (!matchStarted && releasedMask != 0) {
                    // In a custom lobby a departure rewrites the roster. Freed slots are cleared,
                    // the remaining peers are compacted, every ready flag is reset, the revision
                    // advances and any pending launch is cancelled. Only then is the compacted
                    // snapshot broadcast.
                    custom.ClearSlots(releasedMask);
                    CompactLobbySlots(owner, peers, custom);
                    InvalidateReady(peers);
                    custom.AdvanceRevision();
                    masterBeganPreGameLoad = false;
                    BroadcastRoster(
                        owner,
                        peers,
                        custom.CreateSnapshot(peers),
                        "peer-left",
                        null);
                }
                // Closing earlier rejections before accepting new connections frees room in the
                // eight-entry rejection buffer.
                FinalizeRejectedConnections(owner, rejectedConnections);
                // Once a launch is pending or started, AcceptConnections is told the lobby is
                // closing.
                bool platformLobbyClosing = AdmissionsClosed(
                    matchStarted,
                    masterBeganPreGameLoad);
                bool matchmakeState =
                    matchmadeState != null;
                // The returned capacity-pressure flag is kept for the custom launch evaluation
                // below, where it defers the launch.
                bool connectionCapacityPressure = AcceptConnections(
                    owner,
                    peers,
                    rejectedConnections,
                    platformLobbyClosing,
                    emptyShutdownPolicy,
                    admissionRegistry,
                    matchmakeState,
                    expectedProtocolVersionAfterLobbyAssets,
                    authoritativeAssignments,
                    custom,
                    expectedCatalogFingerprintAfterLobbyAssets,
                    matchmadeState,
                    pendingAdmissions);

                // Slots are visited in index order, and empty slots are skipped.
                for (int slot = 0; slot < peers.Length; slot++) {
                    ServerPeer peer = peers[slot];
                    if (peer == null) {
                        continue;
                    }
                    // Because && binds tighter than ||, every peer takes the serviced path once a
                    // custom launch has been planned. In matchmade mode, only a seated peer whose
                    // seat EstServi reports takes it.
                    if (plannedSnapshot != null || matchmadeState != null && peer.Slot >= 0
                                                && matchmadeState.EstServi(peer.Slot)) {
                        // A serviced peer takes no lobby admission path
                        // after the freeze.
                        TraiterLesEvenementsDUnPairServi(
                            owner,
                            peer,
                            matchmadeState);
                        continue;
                    }
                    bool inactive;
                    try {
                        // ProcessServerEvents can set matchStarted, masterBeganPreGameLoad and the
                        // counters through ref. It returns true when the peer is inactive, which
                        // skips the timer checks below.
                        inactive = ProcessServerEvents(
                            owner,
                            peers,
                            slot,
                            peer,
                            expectedProtocolVersionAfterLobbyAssets,
                            authoritativeAssignments,
                            custom,
                            admissionRegistry,
                            expectedCatalogFingerprintAfterLobbyAssets,
                            matchmadeState,
                            serverHandoff,
                            ref matchStarted,
                            ref masterBeganPreGameLoad,
                            ref dynamicConnectionsRefused,
                            ref dynamicPeersRetired,
                            ref authoritativeInitialCloses,
                            ref platformLobbyNotified);
                    }
                    catch (PeerProtocolException exception) {
                        // A protocol violation only drains the connection and requests a release.
                        // The actual disconnect is scheduled after the peer loop, by
                        // ScheduleRequestedDisconnects.
                        UnityEngine.Debug.LogWarning(
                            "[SOLVEDEXNet] SKELETON_PEER_REJECTED slot="
                            + peer.Slot.ToString() + " reason=" + exception.Message);
                        DrainConnection(owner, peer.Connection);
                        RequestRelease(peer, "protocol-error", false);
                        continue;
                    }
                    // Timers apply only to active peers that are not already being released, and
                    // RetenterLePong runs before them.
                    if (!inactive && !peer.ReleaseRequested) {
                        RetenterLePong(owner, peer);
                        // The timer chain is skipped only when ExpireAdmissionIfNeeded returns
                        // true for this peer. Short-circuit evaluation means it is called only for
                        // unseated peers that are not rejecting.
                        if (!(!peer.Rejecting && peer.Slot < 0
                              && ExpireAdmissionIfNeeded(
                                  owner,
                                  peer,
                                  admissionRegistry))) {
                            // The timers are measured from peer.Activity. A rejecting peer is
                            // released after 500 ms and a peer that requested close after 250 ms.
                            // Any other peer times out after 3000 ms, unless an admission is in
                            // progress. For example, a seated peer that has been silent for 3000
                            // ms is released with the reason heartbeat-timeout.
                            if (peer.Rejecting
                                && peer.Activity.ElapsedMilliseconds >= 500L) {
                                RequestRelease(peer, "version-rejected", false);
                            } else if (peer.CloseRequested
                                       && peer.Activity.ElapsedMilliseconds >= 250L) {
                                RequestRelease(peer, "client-close", true);
                            } else if (!peer.CloseRequested && !peer.Rejecting
                                       && (peer.Admission == null
                                           || !peer.Admission.IsInProgress)
                                       && peer.Activity.ElapsedMilliseconds >= 3000L) {
                                LogDisconnect("server", peer.Slot, "heartbeat-timeout");
                                RequestRelease(peer, "heartbeat-timeout", false);
                            }
                        }
                    }
                }
                // Releases requested during this iteration become scheduled disconnects here. They
                // are finalized at the top of the next iteration, so their slot mask is seen only
                // then.
                ScheduleRequestedDisconnects(owner, peers);

                // Whether seat names are broadcast depends on the mode, the launch state and
                // whether a custom launch is already planned.
                if (LesNomsSontDiffusables(
                        matchmadeMode,
                        matchStarted,
                        masterBeganPreGameLoad,
                        plannedSnapshot != null)) {
                    DiffuserLesNomsDesSieges(
                        owner,
                        peers,
                        serverPlayerNames,
                        serverPlayerTags);
                }

                // While the matchmade launch is not yet armed, each iteration advances appearance
                // retrieval, makes the placeholder profiles arrive, re-broadcasts the presentation
                // and then tries to arm the launch.
                if (matchmadeMode && !matchStarted && !masterBeganPreGameLoad) {
                    AvancerLesApparences(
                        owner,
                        peers,
                        matchmadeState,
                        custom);
                    matchmadeState.FaireArriverLesFauxProfils();
                    BroadcastMatchmadePresentation(
                        owner,
                        peers,
                        custom,
                        matchmadeState,
                        "reemission");
                    if (matchmadeState.TryArmLaunch(matchStarted)) {
                        matchmadeState.FaireArriverLesFauxProfils();
                        // If appearances are still unpublished at arming time, Trancher forces a
                        // decision and appearances advance once more. The seats then carry that
                        // decided state before the start is broadcast.
                        if (matchmadeState.Apparences != null
                            && !matchmadeState.ApparencesPubliees) {
                            matchmadeState.Apparences.Trancher(
                                "lancement-avant-reponse",
                                0);
                            AvancerLesApparences(
                                owner,
                                peers,
                                matchmadeState,
                                custom);
                        }
                        // Setting this flag ends the presentation branch and enables the matchmade
                        // launch branch below within this same iteration.
                        masterBeganPreGameLoad = true;
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] MATCHMADE_LAUNCH_ARMED presentationSeconds="
                            + matchmadeState.PresentationSeconds.ToString()
                            + " elapsed="
                            + matchmadeState.ElapsedSinceAnchorSeconds
                                .ToString("F3", CultureInfo.InvariantCulture)
                            + " seats="
                            + matchmadeState.Roster.SeatCount.ToString()
                            + " connected="
                            + CountRoster(peers).ToString());
                    }
                }

                // The start is re-broadcast every iteration until DiffuserMatchStartMatchmade
                // returns true. Only then does the handoff proceed.
                if (matchmadeMode && masterBeganPreGameLoad && !matchStarted) {
                    PlayableOnlineCustomGameSnapshot frozenMatchmade =
                        custom.CreateSnapshot(peers);
                    byte matchmadeHumanSeatMask = MasqueDesSiegesDestinataires(
                        peers,
                        frozenMatchmade);
                    if (DiffuserMatchStartMatchmade(
                            owner,
                            peers,
                            frozenMatchmade,
                            matchmadeState,
                            matchmadeHumanSeatMask)) {
                        byte matchmadeHuman;
                        byte matchmadeAi;
                        // If no seat receives the launch, the lobby is closed with the
                        // never-joined reason and the server exits with 0 instead of publishing a
                        // match.
                        if (!TrancherLeLancementMatchmade(
                                matchmadeState,
                                frozenMatchmade,
                                matchmadeHumanSeatMask,
                                out matchmadeHuman,
                                out matchmadeAi)) {
                            UnityEngine.Debug.LogWarning(
                                "[SOLVEDEXNet] MATCHMADE_LAUNCH_WITHOUT_RECIPIENT seats="
                                + frozenMatchmade.ActorCount.ToString()
                                + " destinataires="
                                + matchmadeHumanSeatMask.ToString()
                                + " action=fin-de-lobby-sans-attestation");
                            FermerLeSalonAvecSaRaison(
                                ServerCloseReason.LobbyNeverJoined);
                            return 0;
                        }
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=server roster="
                            + frozenMatchmade.ActorCount.ToString()
                            + " mode=matchmaking aiSeatMask="
                            + matchmadeAi.ToString()
                            + " humanSeatMask="
                            + matchmadeHuman.ToString()
                            + " destinataires="
                            + matchmadeHumanSeatMask.ToString()
                            + " origine=livraison-bornee-par-la-grace");
                        // The handoff runs in this order: freeze the retained roster, close
                        // pre-admissions, finalize connections that will not be transferred, stage
                        // rejoin foundations and persona seats, then publish. Both staging calls
                        // therefore come before PublishServer.
                        PlayableOnlineParticipantRoster
                            matchmadeRetainedRoster =
                                FreezeMatchmadeParticipantRoster(
                                    matchmadeState.Roster,
                                    frozenMatchmade.ActorCount);
                        CloseLobbyPreAdmissions(
                            owner,
                            pendingAdmissions,
                            emptyShutdownPolicy,
                            admissionRegistry);
                        FinaliserLesConnexionsNonTransferees(
                            owner,
                            peers,
                            rejectedConnections,
                            frozenMatchmade.ActorCount,
                            matchmadeAi,
                            emptyShutdownPolicy,
                            admissionRegistry,
                            ref dynamicPeersRetired,
                            ref authoritativeInitialCloses,
                            "matchmade");
                        // In matchmade mode the rejoin foundations come from the roster and the
                        // signed names. The slug tables are null and the loadout bound is 0, the
                        // reverse of the custom path below.
                        PlayableOnlineHandoff.StageServerRejoinFoundations(
                            owner,
                            AttacherLEmpreinteDuHello(FigerLesFondationsDuRetour(
                                peers,
                                frozenMatchmade,
                                matchmadeAi,
                                admissionRegistry,
                                matchmadeState.Roster,
                                null,
                                null,
                                0,
                                matchmadeState.CopierLesNomsSignes()),
                                expectedCatalogFingerprintAfterLobbyAssets),
                            ReglageDuMatch);
                        PlayableOnlineHandoff.StageServerPersonaSeats(
                            owner,
                            matchmadeState.Roster.PersonaSeatMask,
                            ProfilsDesFauxProfils(
                                matchmadeState.Roster,
                                frozenMatchmade.ActorCount));
                        // PublishServer receives the connections for the first ActorCount seats,
                        // with matchmadeAi passed alongside, and its return value becomes the
                        // method's return value.
                        int borrowedConnections =
                            PlayableOnlineHandoff.PublishServer(
                                owner,
                                ConnectionsBySlot(
                                    peers,
                                    frozenMatchmade.ActorCount,
                                    matchmadeAi),
                                frozenMatchmade,
                                matchmadeRetainedRoster,
                                emptyShutdownPolicy,
                                matchmadeAi);
                        matchStarted = true;
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] MATCH_CONFIG_FROZEN revision="
                            + frozenMatchmade.Revision.ToString()
                            + " mapId=" + frozenMatchmade.MapId.ToString()
                            + " scoreGoal="
                            + frozenMatchmade.ScoreGoal.ToString()
                            + " teamCount="
                            + frozenMatchmade.TeamCount.ToString()
                            + " roster=" + FormatRoster(frozenMatchmade)
                            + " readyMask=" + frozenMatchmade.ReadyMask.ToString()
                            + " occupiedMask="
                            + frozenMatchmade.OccupiedMask.ToString()
                            + " mode=matchmaking");
                        return borrowedConnections;
                    }
                }

                // The custom launch runs only when a server handoff is possible and a pre-game
                // load has been requested.
                if (!matchmadeMode && serverHandoff && masterBeganPreGameLoad) {
                    PlayableOnlineCustomGameSnapshot frozen =
                        plannedSnapshot ?? custom.CreateSnapshot(peers);
                    OnlineLobbyLaunchDecision launchDecision =
                        plannedSnapshot != null
                            ? OnlineLobbyLaunchDecision.Commit
                            : EvaluateLaunchTransaction(
                                peers, frozen,
                                connectionCapacityPressure
                                || HasRejectedConnections(rejectedConnections)
                                || CountUnseatedPeers(pendingAdmissions.PendingPeers) > 0);
                    // A corrupt roster throws. The finally block then closes the lobby, because
                    // the handoff does not own the driver yet.
                    if (launchDecision ==
                        OnlineLobbyLaunchDecision.AbortCorruptRoster) {
                        throw new InvalidOperationException(
                            "Remote play requires a frozen, healthy authoritative lobby roster.");
                    }
                    // A cancellation clears only the pending flag. The lobby stays open, and a new
                    // pre-game load must start before another attempt.
                    if (launchDecision ==
                        OnlineLobbyLaunchDecision.CancelRosterChanged) {
                        masterBeganPreGameLoad = false;
                        UnityEngine.Debug.LogWarning(
                            "[SOLVEDEXNet] SKELETON_LAUNCH_CANCELLED reason="
                            + DescribeLaunchCancellation(peers, frozen)
                            + " readyMask="
                            + frozen.ReadyMask.ToString()
                            + " occupiedMask="
                            + frozen.OccupiedMask.ToString()
                            + " revision="
                            + frozen.Revision.ToString());
                    } else if (launchDecision ==
                               OnlineLobbyLaunchDecision.DeferAdmissionInFlight) {
                        // A deferral leaves masterBeganPreGameLoad set, so the launch is evaluated
                        // again next iteration. The log reason is pending-admission if either peer
                        // set holds an unseated peer.
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] SKELETON_REMOTE_HANDOFF_DEFERRED reason="
                            + (CountUnseatedPeers(peers)
                               + CountUnseatedPeers(pendingAdmissions.PendingPeers) > 0
                                ? "pending-admission"
                                : "pending-capacity-rejection"));
                    } else {
                        // On the first commit, the snapshot, the participant roster and six-seat
                        // slug tables are frozen. matchStarted is also set, which closes
                        // admissions while the lobby departure runs.
                        if (plannedSnapshot == null) {
                            plannedSnapshot = frozen;
                            plannedParticipantRoster =
                                FreezeParticipantRoster(
                                    peers,
                                    frozen.ActorCount,
                                    admissionRegistry != null);
                            frozenSeatCharacterSlugs =
                                new string[6];
                            frozenSeatCosmeticSlugs =
                                new string[6];
                            frozenSeatLoadoutLowerBound =
                                CalculerLaTableDesNoms(
                                    peers,
                                    frozenSeatCharacterSlugs,
                                    frozenSeatCosmeticSlugs);
                            matchStarted = true;
                            PlayableOnlineCustomGameSnapshot departureSnapshot =
                                frozen;
                            PlayableOnlineParticipantRoster
                                departureParticipantRoster =
                                    plannedParticipantRoster;
                            // The sequence is pre-incremented, so the first departure is 1 and
                            // each later attempt after an abandoned launch gets the next number.
                            int departureSequence = ++lobbyDepartureSequence;
                            lobbyDeparture = DemarrerLeDepartDuSalon(
                                departureSnapshot,
                                departureParticipantRoster,
                                departureSequence,
                                scenario.Elapsed.TotalSeconds);
                        }
                        // LeDepartDuSalonEstPret can replace plannedSnapshot through ref, so
                        // liveFrozen is read after it returns.
                        bool departurePending = !LeDepartDuSalonEstPret(
                            owner,
                            peers,
                            custom,
                            lobbyDeparture,
                            ref plannedSnapshot,
                            scenario.Elapsed.TotalSeconds);
                        PlayableOnlineCustomGameSnapshot liveFrozen = plannedSnapshot;
                        byte acceptedMask = 0;
                        if (!departurePending) {
                            // StartMatch runs only once the departure is ready. It returns the
                            // mask of seats that accepted.
                            acceptedMask = StartMatch(owner, peers, liveFrozen);
                        }
                        // The outcome is settled only when no custom start is still pending. Until
                        // then masterBeganPreGameLoad stays set and this branch runs again.
                        if (!departurePending && !HasPendingCustomStart(peers)) {
                            masterBeganPreGameLoad = false;
                            // With no accepting seat, every piece of planned state is rolled back,
                            // seats vacated during the departure are cleared, and the lobby
                            // continues.
                            if (acceptedMask == 0) {
                                matchStarted = false;
                                plannedSnapshot = null;
                                plannedParticipantRoster = null;
                                frozenSeatCharacterSlugs = null;
                                frozenSeatCosmeticSlugs = null;
                                lobbyDeparture = null;
                                ViderLesSiegesPartisPendantLeDepart(
                                    custom,
                                    peers,
                                    liveFrozen.OccupiedMask);
                                UnityEngine.Debug.LogWarning(
                                    "[SOLVEDEXNet] SKELETON_LAUNCH_ABANDONED reason=aucun-destinataire-servi roster="
                                    + liveFrozen.ActorCount.ToString()
                                    + " revision="
                                    + liveFrozen.Revision.ToString()
                                    + " action=lobby-conserve");
                            } else if (PlayableOnlineHandoff.IsArmed) {
                                matchStarted = true;
                                // Occupied seats that did not accept become AI seats. For example,
                                // occupied 0b0111 and accepted 0b0101 give 0b0010, so slot 1 is
                                // played by AI.
                                byte aiSeatMask = (byte)(liveFrozen.OccupiedMask
                                                         & ~acceptedMask);
                                UnityEngine.Debug.Log(
                                    "[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=server roster="
                                    + liveFrozen.ActorCount.ToString()
                                    + " mode=custom aiSeatMask="
                                    + aiSeatMask.ToString()
                                    + " humanSeatMask="
                                    + acceptedMask.ToString());
                                PlayableOnlineParticipantRoster lobbyRoster =
                                    plannedParticipantRoster;
                                CloseLobbyPreAdmissions(
                                    owner,
                                    pendingAdmissions,
                                    emptyShutdownPolicy,
                                    admissionRegistry);
                                FinaliserLesConnexionsNonTransferees(
                                    owner,
                                    peers,
                                    rejectedConnections,
                                    liveFrozen.ActorCount,
                                    aiSeatMask,
                                    emptyShutdownPolicy,
                                    admissionRegistry,
                                    ref dynamicPeersRetired,
                                    ref authoritativeInitialCloses,
                                    "custom");
                                // This follows the same staging order as the matchmade path,
                                // without persona seats. The custom slug tables and loadout bound
                                // frozen at commit time are passed here.
                                PlayableOnlineHandoff.StageServerRejoinFoundations(
                                    owner,
                                    AttacherLEmpreinteDuHello(FigerLesFondationsDuRetour(
                                        peers,
                                        liveFrozen,
                                        aiSeatMask,
                                        admissionRegistry,
                                        null,
                                        frozenSeatCharacterSlugs,
                                        frozenSeatCosmeticSlugs,
                                        frozenSeatLoadoutLowerBound,
                                        null),
                                        expectedCatalogFingerprintAfterLobbyAssets),
                                    ReglageDuMatch);
                                return PlayableOnlineHandoff.PublishServer(
                                    owner,
                                    ConnectionsBySlot(
                                        peers,
                                        liveFrozen.ActorCount,
                                        aiSeatMask),
                                    liveFrozen,
                                    lobbyRoster,
                                    emptyShutdownPolicy,
                                    aiSeatMask);
                            } else {
                                matchStarted = true;
                                // The legacy slice needs exactly two actors, and both must have
                                // accepted. For example, occupied 0b11 with accepted 0b11 passes,
                                // while accepted 0b01 is refused.
                                if (liveFrozen.ActorCount != 2
                                    || acceptedMask != liveFrozen.OccupiedMask) {
                                    UnityEngine.Debug.LogError(
                                        "[SOLVEDEXNet] SKELETON_LEGACY_SLICE_REFUSED roster="
                                        + liveFrozen.ActorCount.ToString()
                                        + " servis=" + acceptedMask.ToString()
                                        + " occupes=" + liveFrozen.OccupiedMask.ToString()
                                        + " reason=la-tranche-legacy-exige-ses-deux-pairs");
                                    return FailureExitCode;
                                }
                                // The connections in slots 0 and 1 are handed to the legacy slice,
                                // and its result becomes the method's return value.
                                return RemotePlaySliceProcess.RunServer(
                                    owner,
                                    FindConnectionForSlot(peers, 0),
                                    FindConnectionForSlot(peers, 1));
                            }
                        }
                    }
                }

                if (customLobbyLifecyclePolicy != null) {
                    // Arrivals, actions and close decisions count only before any launch has been
                    // planned, requested or started.
                    bool preStartLobby = plannedSnapshot == null
                                         && !masterBeganPreGameLoad
                                         && !matchStarted;
                    for (int i = 0; i < peers.Length; i++) {
                        ServerPeer peer = peers[i];
                        if (peer == null || peer.Slot < 0) {
                            continue;
                        }
                        // Each seated peer counts as arrived at most once, via its ArrivalCounted
                        // flag.
                        if (preStartLobby && !peer.ArrivalCounted) {
                            peer.ArrivalCounted = true;
                            customLobbyLifecyclePolicy.NoteSeated();
                        }
                        // A departure counts once per arrived peer, when a release is requested or
                        // a disconnect is scheduled. A Lost departure logs the 30-second grace,
                        // which is a literal here.
                        if (peer.ArrivalCounted && !peer.DepartureCounted
                            && (peer.ReleaseRequested
                                || peer.DisconnectScheduled)) {
                            peer.DepartureCounted = true;
                            CustomLobbyDeparture intent =
                                ClasserLeDepartDuSalon(peer);
                            customLobbyLifecyclePolicy.NoteSeatedDeparture(
                                intent);
                            if (intent == CustomLobbyDeparture.Lost) {
                                UnityEngine.Debug.Log(
                                    "[SOLVEDEXNet] SKELETON_LOBBY_RETURN_GRACE slot="
                                    + peer.Slot.ToString()
                                    + " reason="
                                    + (peer.ReleaseReason ?? "none")
                                    + " graceSeconds="
                                    + 30d.ToString(
                                        "F0",
                                        System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    if (preStartLobby) {
                        // Several gestures between two iterations are reported as a single action.
                        if (custom.LobbyGestureCount != observedLobbyGestures) {
                            observedLobbyGestures = custom.LobbyGestureCount;
                            customLobbyLifecyclePolicy.NoteAction();
                        }
                        // The policy is evaluated with the seated peers that are present and the
                        // unseated peers from both the peer array and pending admissions. Any
                        // decision other than None closes the lobby with that decision's reason.
                        CustomLobbyCloseDecision lifecycle =
                            customLobbyLifecyclePolicy.Evaluate(
                                CountSeatedPresent(peers),
                                CountUnseatedPeers(peers)
                                + CountUnseatedPeers(pendingAdmissions.PendingPeers));
                        if (lifecycle != CustomLobbyCloseDecision.None) {
                            JournaliserLaFermetureDuSalon(
                                lifecycle,
                                customLobbyLifecyclePolicy);
                            FermerLeSalonAvecSaRaison(
                                CustomLobbyLifecyclePolicy.ReasonOf(lifecycle));
                            return 0;
                        }
                    }
                } else {
                    DedicatedServerEmptyShutdownReason emptyReason;
                    double emptyUptime;
                    // Without a lifecycle policy (matchmade or unarmed servers), the
                    // empty-shutdown policy decides. A null policy never shuts the server down.
                    if (emptyShutdownPolicy != null && emptyShutdownPolicy
                        .TryRequestShutdown(out emptyReason, out emptyUptime)) {
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason="
                            + (emptyReason == DedicatedServerEmptyShutdownReason.NeverJoined
                                ? "never-joined" : "all-left")
                            + " uptime="
                            + emptyUptime.ToString("F3",
                                System.Globalization.CultureInfo.InvariantCulture));
                        FermerLeSalonAvecSaRaison(
                            emptyReason == DedicatedServerEmptyShutdownReason.NeverJoined
                            ? ServerCloseReason.LobbyNeverJoined
                            : ServerCloseReason.LobbyEmpty);
                        return 0;
                    }
                }

                // After a start, outside the reassignment scenario, the server exits with 0 once
                // no peer is active. One of two conditions must also hold: two peers retired, or
                // one retired with an initial close recorded and the platform lobby notified.
                int activePeers = CountActive(peers);
                if (!latePresentersUntilFormalStart && matchStarted
                    && activePeers == 0) {
                    if (dynamicPeersRetired == 2
                        || (dynamicPeersRetired == 1
                            && authoritativeInitialCloses >= 0
                            && platformLobbyNotified)) {
                        return 0;
                    }
                }

                // The reassignment scenario succeeds before any start when both peers have
                // retired, none were refused, slot 0 was assigned twice, slot 1 never, and no
                // initial close was recorded.
                if (latePresentersUntilFormalStart && !matchStarted
                    && activePeers == 0
                    && dynamicPeersRetired == 2
                    && dynamicConnectionsRefused == 0
                    && authoritativeAssignments[0] == 2
                    && authoritativeAssignments[1] == 0
                    && authoritativeInitialCloses < 0) {
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] SKELETON_REASSIGNMENT_OK slot=0 assignments=2");
                    return 0;
                }

                // A test pump that returns false ends the loop with exit code 0.
                if (!ContinueRunServerLoopForTests()) {
                    return 0;
                }
                // The one-millisecond sleep keeps the polling loop from spinning a core.
                Thread.Sleep(1);
            }

            // Reached only when the loop times out, which never happens in practice for an armed
            // custom lobby.
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=server timeoutMs="
                + timeoutMilliseconds.ToString());
            return FailureExitCode;
            }
            finally
            {
                // This runs for every return and exception inside the try. Once the handoff owns
                // the driver, the published connections are left open. Otherwise pre-admissions
                // close and the server shuts down.
                if (!PlayableOnlineHandoff.Owns(owner)) {
                    CloseLobbyPreAdmissions(
                        owner,
                        pendingAdmissions,
                        emptyShutdownPolicy,
                        admissionRegistry);
                    ShutdownServer(owner, peers, rejectedConnections, admissionRegistry);
                }
            }
        }

        /// <summary>
        /// With no pump installed, the loop continues. A callback exception is logged and treated
        /// as a stop.
        /// </summary>
        private static bool ContinueRunServerLoopForTests() {
            // The field is read once into a local, so the null check and the call use the same
            // delegate.
            System.Func<bool> pump = runServerLoopPumpForTests;
            if (pump == null) {
                return true;
            }
            try {
                return pump();
            } catch (System.Exception) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] SKELETON_TEST_PUMP_FAILED reason=callback-exception");
                return false;
            }
        }

        /// <summary>
        /// Returns the handshake's result, or FailureExitCode when the connection is lost before
        /// Connect or the connect wait times out.
        /// </summary>
        public static int RunClient(
            UtpDriverOwner owner,
            NetworkEndpoint endpoint,
            byte protocolVersion,
            int maximumCastIndex,
            byte[] catalogFingerprint)
        {
            byte expectedProtocolVersionAfterLobbyAssets =
                ResolveLobbyProtocolVersion(protocolVersion);
            // The cast index is validated before connecting, so a bad value throws before any
            // connection exists.
            if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(maximumCastIndex)) {
                throw new ArgumentOutOfRangeException("maximumCastIndex");
            }
            byte[] expectedCatalogFingerprintAfterLobbyAssets =
                OnlineCastCatalogFingerprint.CopyValidated(catalogFingerprint);
            // An armed handoff forces the playable-online behavior; otherwise the behavior is
            // resolved separately.
            ClientBehavior behavior = PlayableOnlineHandoff.IsArmed
                ? ClientBehavior.PlayableOnline
                : ResolveClientBehavior();
            // Connect is called before the try, so the finally runs only once this call has
            // returned.
            NetworkConnection connection = owner.Connect(endpoint);
            DataStreamReader reader = default(DataStreamReader);
            NetworkPipeline pipeline = default(NetworkPipeline);
            try {
            if (!connection.IsCreated) {
                throw new InvalidOperationException("UTP connect returned an invalid connection.");
            }
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] SKELETON_CONNECTING endpoint=" + endpoint
                + " pipeline=ControlReliable"
                + " behavior=" + behavior);

            Stopwatch timeout = Stopwatch.StartNew();
            // Each pump drains every queued event for this connection before sleeping one
            // millisecond.
            while (timeout.ElapsedMilliseconds < ConnectTimeoutMilliseconds) {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection, out reader, out pipeline))
                       != NetworkEvent.Type.Empty) {
                    // On Connect the hello is sent and flushed at once. Control then returns
                    // through RunClientHandshake, and the finally runs after it.
                    if (type == NetworkEvent.Type.Connect) {
                        RequireSent(
                            SendMessage(
                                owner,
                                connection,
                                LobbyMessage.ClientHello,
                                expectedProtocolVersionAfterLobbyAssets,
                                0,
                                0,
                                expectedCatalogFingerprintAfterLobbyAssets),
                            LobbyMessage.ClientHello);
                        owner.FlushSend();
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] SKELETON_HELLO_SENT side=client version="
                            + expectedProtocolVersionAfterLobbyAssets.ToString()
                            + " pipeline=ControlReliable");
                        return RunClientHandshake(
                            owner,
                            connection,
                            expectedProtocolVersionAfterLobbyAssets,
                            behavior,
                            maximumCastIndex,
                            expectedCatalogFingerprintAfterLobbyAssets);
                    }
                    if (type == NetworkEvent.Type.Disconnect) {
                        LogDisconnect("client", -1, "connect-disconnect");
                        return FailureExitCode;
                    }
                    // Data arriving before Connect is treated as a fatal ordering error.
                    if (type == NetworkEvent.Type.Data) {
                        throw new InvalidOperationException(
                            "Client received data before Connect.");
                    }
                }
                Thread.Sleep(1);
            }
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_CONNECT_TIMEOUT side=client timeoutMs="
                + ConnectTimeoutMilliseconds);
            return FailureExitCode;
            } finally {
                // The connection is closed unless the handoff took ownership of the driver during
                // the handshake.
                if (!PlayableOnlineHandoff.Owns(owner)) {
                    CloseConnection(owner, connection, "client", -1);
                }
            }
        }

        /// <summary>
        /// RunServer passes masterBeganPreGameLoad as launchPending. For example, false and true
        /// give true, so a lobby with a requested pre-game load refuses further joins.
        /// </summary>
        internal static bool AdmissionsClosed(
            bool matchStarted,
            bool launchPending) {
            // Once the launch is pending or started, no later connection
            // is admitted.
            return matchStarted || launchPending;
        }
    }
}
