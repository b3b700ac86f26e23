/*
 * Decides when this server session stops and keeps track of each seat's presence. Three close
 * paths exist: an empty dedicated server, an idle rematch lobby and a queue-rematch lobby after a
 * departure. Each checks server flags, logs once and disables the component, then calls
 * HostedMatchResultEmitter.TryDrainThenQuit, with a direct Quit as the fallback. Presence state
 * lives on each ServerPeer: InitializeServerPresence seeds it, client intents move seats between
 * Connected and Paused, and ApplySeatLossEffects hands a lost seat's connection to the closing
 * list. That list is emptied by DrainClosingConnections and ServiceClosingConnections, while
 * CheckShutdownCount compares the empty-shutdown policy's peer count against per-peer
 * CountedForShutdown flags.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using SOLVEDEX.Net.Bootstrap;
using Newtonsoft.Json.Linq;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.Networking;

// Host-authoritative 2-to-8 seat skeleton for the real 3D motor.
//
// Server truth per fixed step:
//   client input (throttle-latest, authenticated, capped by seat mapping)
//   missing/late human seat -> neutral input for that simulation step
//   single ordered GameMatch step -> snapshot envelopes
public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Returns true only after it has disabled the component and requested process exit. It returns
    /// false when there is no empty-shutdown policy or when the policy declines, and in that case
    /// nothing else happens.
    /// </summary>
    bool TryShutdownEmptyDedicatedServer()
    {
        // These defaults are placeholders. When the policy fires, its out parameters overwrite
        // both, and both are used only in the log below.
        DedicatedServerEmptyShutdownReason reason =
            DedicatedServerEmptyShutdownReason.NeverJoined;
        double uptime = 0d;
        // Deadline computed from the policy's post-last-peer signal
        // time, not "since application start".
        bool countedPersonaRoster = personaSeatMask != 0;
        // The result goes to the policy and decides whether the all-left delay holds the server
        // open, for example while a rejoin is still possible.
        bool rejoinWindow = OnlineNoHumanClosurePolicy
            .AllLeftDelayApplies(
                ServerRejoinPossible,
                countedPersonaRoster,
                countedPersonaRoster
                    ? CountAbsentHumanSeats(except: null)
                    : 0);
        if (emptyShutdownPolicy == null
            || !emptyShutdownPolicy.TryRequestShutdown(
                out reason, out uptime, rejoinWindow))
        {
            return false;
        }
        // Read once, before any closing work. The log's phase label and the close reason chosen
        // below therefore come from the same snapshot.
        bool postMatch = ServerPostMatchPhase;
        // decidedWithoutHuman is false because this path is reached through emptiness, not through
        // a match decided without a human. The closure result is captured only when the policy
        // reports it as due.
        if (OnlineNoHumanClosurePolicy.IsDueAtEmptyShutdown(
                countedPersonaRoster,
                ServerMatchLive,
                decidedWithoutHuman: false,
                roundStarted: serverRoundStartedThisMatch))
        {
            TryCaptureNoHumanClosure("empty-shutdown");
        }
        Debug.Log(
            "[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason="
            + (reason == DedicatedServerEmptyShutdownReason.NeverJoined
                ? "never-joined"
                : "all-left")
            + " uptime="
            + uptime.ToString("F3", CultureInfo.InvariantCulture)
            + " rejoinWindow=" + (rejoinWindow ? 1 : 0)
            + " phase="
            + (postMatch ? "apres-partie" : "partie"));
        // Disabling the MonoBehaviour stops Unity from calling its update methods. This keeps the
        // shutdown path from running again on the next frame while the drain and quit proceed.
        enabled = false;
        // The network summary is labelled all_left for both reasons, never-joined and all-left
        // alike.
        FinishServerNetworkSummary("all_left");
        // An empty dedicated server closes either after a completed
        // match or as an in-match abandonment. Flush the match-result
        // persistence, then ask the process to quit as the final action;
        // the direct exit is the fallback when no drain is available.
        ServerCloseReason closeReason = postMatch
            ? ServerCloseReason.PostMatchAbandon
            : ServerCloseReason.AllHumansLeft;
        // Exit code 0 is used for both close reasons. Only the close reason tells a completed
        // match apart from an in-match abandonment.
        if (!HostedMatchResultEmitter.TryDrainThenQuit(
                0, "empty-shutdown", closeReason))
        {
            PlayableOnlineDedicatedServerExit.Quit(
                0, "empty-shutdown", closeReason);
        }
        return true;
    }

    // Asks the match coordinator to capture the no-human closure result.
    // A missing coordinator or a failed capture is logged, never thrown.
    void TryCaptureNoHumanClosure(string trigger)
    {
        // A null Instance means there is no coordinator. The short-circuit below then makes
        // captured false without calling anything.
        PlayableOnlineMatchBootstrap bootstrap =
            PlayableOnlineMatchBootstrap.Instance;
        string identity = null;
        bool captured;
        try
        {
            captured = bootstrap != null
                && bootstrap.TryCaptureNoHumanClosureResult(trigger, out identity);
        }
        catch (Exception failure)
        {
            captured = false;
            // The exception type name becomes the failure identity. For example, an
            // InvalidOperationException is logged as reason=csh-InvalidOperationException.
            identity = "csh-" + failure.GetType().Name;
        }

        if (!captured)
        {
            Debug.LogError(
                "[SOLVEDEXMatch] MATCH_RESULT_CAPTURE_FAILED reason="
                + (identity ?? (bootstrap == null
                    ? "csh-coordinateur-absent"
                    : "csh-capture"))
                + " trigger=" + trigger
                + " mode=party-no-human");
        }
    }

    // True once the match has ended, a single-human match has finished,
    // or the session has entered the revanche/rematch lobby. Not true for
    // a match that is still running.
    public bool ServerPostMatchPhase =>
        isServer && (matchEndedObserved || inRematchLobby || singleHumanMatchFinished);

    // Idle closure of a post-match rematch lobby once the idle policy's
    // threshold has passed and no rematch start or departure is pending.
    // Returns true when the server just stopped itself.
    bool TryClosePostMatchIdle()
    {
        // Any pending rematch start, an outbox transition or an announced or pending departure
        // keeps the lobby open. A NaN postMatchIdleSince means the idle clock is not armed.
        if (!isServer
            || failed
            || !inRematchLobby
            || double.IsNaN(postMatchIdleSince)
            || rematchStartBroadcastPending
            || rematchStartAvailable
            || rematchStartTransitionOutbox.HasPending
            || peerLeftBroadcastPending
            || peerDepartureAnnounced)
        {
            return false;
        }
        // Measured on the unscaled realtime clock, so the idle time is not affected by
        // Time.timeScale. For example, armed at 1000.0 and checked at 1310.5 gives 310.5 seconds.
        double idle = Time.realtimeSinceStartupAsDouble - postMatchIdleSince;
        if (!OnlinePostMatchIdlePolicy.ShouldClose(idle))
        {
            return false;
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_POST_MATCH_IDLE_SHUTDOWN idleSeconds="
            + idle.ToString("F3", CultureInfo.InvariantCulture)
            + " thresholdSeconds="
            + 300d.ToString(
                "F0", CultureInfo.InvariantCulture)
            + " connectedMask=" + UnvalidatedConnectedSlotMask()
            + " rematchReadyMask=" + rematchReadyMask
            + " rematchEpoch=" + rematchEpoch);
        enabled = false;
        // Clearing the idle stamp to NaN makes the guard above reject every later call, so this
        // close runs only once.
        postMatchIdleSince = double.NaN;
        // An idle close is its own end: report it once, before the
        // normal exit, so it is not later labelled all_left.
        ServerCloseReasonReporter.ReportOnce(
            ServerCloseReason.PostMatchIdle);
        // Stop the coordinator object, drop any remaining peers and pump
        // their close frames, then flush persistence and quit.
        DisconnectAllServerPeersNow("post-match-idle");
        if (!HostedMatchResultEmitter.TryDrainThenQuit(
                0, "post-match-idle", ServerCloseReason.PostMatchIdle))
        {
            PlayableOnlineDedicatedServerExit.Quit(
                0, "post-match-idle", ServerCloseReason.PostMatchIdle);
        }
        return true;
    }

    // The Revanche Queue Rapide lobby closes the instant a selected human
    // seat is known gone, or once the earliest scheduled persona departure
    // has passed, rather than after any grace.
    //
    // A queue revanche offers no further rematch from the same lobby, so a
    // player leaving it has nothing to return to and the whole lobby closes
    // on the spot. Its personas are pre-assigned at formation, so their
    // departure is scheduled in advance.
    bool TryCloseQueueRematchLobby()
    {
        // A rematch that is already available and broadcast closes nothing.
        bool preStartDecided = rematchStartAvailable
            && !rematchStartBroadcastPending;
        // A rematch that is available and already broadcast counts as decided, so this rule closes
        // nothing for it.
        if (!isServer
            || failed
            || !inRematchLobby
            || !QueueRematchRuleApplies
            || preStartDecided)
        {
            return false;
        }
        double nowDep = Time.realtimeSinceStartupAsDouble;
        // NaN means no persona departure was scheduled. The explicit check keeps that case false
        // rather than relying on NaN comparison rules.
        bool personaDeparted = !double.IsNaN(queueRematchPersonaDepartureAt)
            && nowDep >= queueRematchPersonaDepartureAt;
        // At least one trigger must have fired: an observed human departure or a persona departure
        // whose time has passed.
        if (!queueRematchHumanDepartureObserved
            && !personaDeparted)
        {
            return false;
        }
        // The policy gets the final say, using the same rule flag and lobby flag that were already
        // checked above.
        if (!OnlineQueueRematchPolicy.ShouldCloseOnDeparture(
            QueueRematchRuleApplies, inRematchLobby))
        {
            return false;
        }

        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_QUEUE_REMATCH_LOBBY_CLOSED cause="
            + (queueRematchHumanDepartureObserved
                ? "depart-humain"
                : "depart-faux-profil")
            + " rule=revanche-impossible path=fermeture-du-lobby-existante"
            + " connectedMask=" + UnvalidatedConnectedSlotMask()
            + " rematchReadyMask=" + rematchReadyMask
            + " rematchEpoch=" + rematchEpoch);
        // Both triggers are cleared so that no later lobby inherits a stale departure time or a
        // stale human departure.
        queueRematchPersonaDepartureAt = double.NaN;
        queueRematchHumanDepartureObserved = false;
        enabled = false;
        postMatchIdleSince = double.NaN;
        // Report before the normal close/exit so the session shows the
        // true direct close path, not a later bootstrap shutdown.
        ServerCloseReasonReporter.ReportOnce(
            ServerCloseReason.PostMatchIdle);
        DisconnectAllServerPeersNow("queue-rematch-departure");
        if (!HostedMatchResultEmitter.TryDrainThenQuit(
                0, "queue-rematch-departure", ServerCloseReason.PostMatchIdle))
        {
            PlayableOnlineDedicatedServerExit.Quit(
                0, "queue-rematch-departure", ServerCloseReason.PostMatchIdle);
        }
        return true;
    }

    // Pre-arms the persona departure the rule above acts on: each defined
    // persona seat draws its delay from its own seed, and the earliest
    // delay after the lobby opened becomes the departure time.
    void ScheduleQueueRematchPersonaDepartures(double openedAt)
    {
        // Reset before the early return, so a lobby where the queue rule does not apply carries no
        // departure from an earlier lobby.
        queueRematchHumanDepartureObserved = false;
        queueRematchPersonaDepartureAt = double.NaN;
        if (!QueueRematchRuleApplies || personaSeatProfiles == null)
        {
            return;
        }
        double earliest = double.NaN;
        // Bounded by both ActorCount and the profile array length, so a shorter profile array
        // cannot be overrun.
        for (int slot = 0; slot < ActorCount
             && slot < personaSeatProfiles.Length; slot++)
        {
            // A slot counts only when its bit is set in personaSeatMask and its profile is
            // defined.
            if ((personaSeatMask & (1 << slot)) == 0
                || !personaSeatProfiles[slot].IsDefined)
            {
                continue;
            }
            // The delay comes from a random stream seeded by the persona's own seed. The same
            // profile therefore always yields the same delay.
            double delay = OnlineQueueRematchPolicy.PersonaDepartureDelaySeconds(
                new BotPrivateRandom(
                    personaSeatProfiles[slot].Seed,
                    2ul)
                .Value());
            // Keeps the minimum delay. For example, delays of 40 and 25 seconds leave earliest at
            // 25, so the departure falls at openedAt plus 25.
            if (double.IsNaN(earliest) || delay < earliest)
            {
                earliest = delay;
            }
        }
        // With no eligible persona, earliest stays NaN and the departure time stays NaN. Only a
        // human departure can then close the lobby.
        if (!double.IsNaN(earliest))
        {
            queueRematchPersonaDepartureAt = openedAt + earliest;
        }
    }

    // Severs every remaining server peer on a closed lobby. A persona
    // never owns a connection, so this releases human peers only.
    void DisconnectAllServerPeersNow(string reason)
    {
        // With no transport or no peer array, nothing is disconnected and nothing is logged.
        if (this.transport == null || this.serverPeers == null)
        {
            return;
        }
        int dropped = 0;
        for (int slot = 0; slot < this.serverPeers.Length; slot++)
        {
            ServerPeer peer = this.serverPeers[slot];
            // Empty slots, peers already disconnected and connections that were never created are
            // skipped. Only live connections are counted in dropped.
            if (peer == null || !peer.Connected
                || !peer.Connection.IsCreated)
            {
                continue;
            }
            try
            {
                this.transport.Disconnect(peer.Connection);
                dropped++;
            }
            catch (Exception failure)
            {
                // A peer's transport-level drop failing is not a reason
                // to abort this server's own exit; fail-soft journal,
                // continue with the rest of the lobby.
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_SERVER_DISCONNECT_SKIPPED slot="
                    + peer.Slot + " reason=" + failure.GetType().Name);
            }
        }
        try
        {
            // One pump after all the disconnect calls lets the transport process the queued
            // disconnects. A failure here is logged and does not stop the exit that follows.
            this.transport.Pump();
        }
        catch (Exception failure)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_SERVER_DISCONNECT_PUMP_SKIPPED reason="
                + failure.GetType().Name);
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_SERVER_PEERS_DISCONNECTED count="
            + dropped + " reason=" + reason);
    }

    /// <summary>
    /// Rejoin is possible only on a server with rejoin enabled, during a live match, and while
    /// rematchEpoch is still zero.
    /// </summary>
    public bool ServerRejoinPossible =>
        isServer && serverRejoinEnabled
        && ServerMatchLive
        && rematchEpoch == 0u;

    // A match that has neither ended nor entered the rematch lobby, on a
    // session that is not terminating.
    public bool ServerMatchLive =>
        isServer && !matchEndedObserved && !singleHumanMatchFinished
            && !inRematchLobby && !ServerSessionTerminating;

    public bool ServerParked => isServer && serverParked;
    public bool ServerMatchDecidedWithoutConnectedHuman =>
        isServer && serverMatchDecidedWithoutConnectedHuman;
    /// <summary>
    /// Holds -1 once the offered seat is lost, as set in ApplySeatLossEffects.
    /// </summary>
    public int ServerVictoryOfferSlot => victoryOfferSlot;

    /// <summary>
    /// Outside a server, without peers, or for an out-of-range slot, the seat is reported as
    /// MatchmadeAi. Callers therefore never treat an unknown seat as a connected human.
    /// </summary>
    public OnlineSeatPresence ServerSeatPresence(int slot)
    {
        if (!isServer || serverPeers == null || slot < 0 || slot >= serverPeers.Length)
        {
            return OnlineSeatPresence.MatchmadeAi;
        }
        return serverPeers[slot].Presence;
    }

    void InitializeServerPresence()
    {
        // The seat credit ledger is sized to ActorCount and rebuilt on every call.
        seatCreditLedger = new OnlineSeatCreditLedger(ActorCount);
        rejoinCatalogFingerprint = serverRejoinFoundations?.CopyCatalogFingerprint();
        // Rejoin needs both the foundations and a catalog fingerprint. Foundations without a
        // fingerprint keep rejoin closed and raise the warning below, but the session goes on.
        serverRejoinEnabled = serverRejoinFoundations != null
            && rejoinCatalogFingerprint != null;
        if (serverRejoinFoundations != null && rejoinCatalogFingerprint == null)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_REJOIN_FINGERPRINT_MISSING"
                + " action=retour-ferme session=continuing");
        }
        // Reads the pause-grace lever from SOLVEDEX_NET_PAUSE_GRACE_S, passing 90, 1 and 180 to
        // the resolver. The two out flags report whether the variable was set and whether it was
        // accepted.
        presencePauseGraceSeconds = OnlinePresenceLevers.Resolve(
            Environment.GetEnvironmentVariable,
            "SOLVEDEX_NET_PAUSE_GRACE_S",
            90d,
            1d,
            180d,
            out bool pauseLeverWasSet,
            out bool pauseLeverValid);
        // Reads the victory-offer delay the same way, from SOLVEDEX_NET_VICTORY_OFFER_S, passing
        // 90, 5 and 900.
        presenceVictoryOfferDelaySeconds = OnlinePresenceLevers.Resolve(
            Environment.GetEnvironmentVariable,
            "SOLVEDEX_NET_VICTORY_OFFER_S",
            90d,
            5d,
            900d,
            out bool victoryLeverWasSet,
            out bool victoryLeverValid);
        // A warning is raised only for a lever that was set but rejected. An unset lever is
        // silent.
        if ((pauseLeverWasSet && !pauseLeverValid)
            || (victoryLeverWasSet && !victoryLeverValid))
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_PRESENCE_LEVER_REJECTED"
                + " pauseGrace="
                + (pauseLeverWasSet && !pauseLeverValid ? "refuse" : "ok")
                + " victoryOffer="
                + (victoryLeverWasSet && !victoryLeverValid ? "refuse" : "ok")
                + " action=valeurs-de-production");
        }

        // Matchmade-AI and persona seats start as MatchmadeAi and all others as Connected.
        // CountedForShutdown mirrors the current connection, so the flags start in line with what
        // the policy should count.
        for (int slot = 0; slot < this.serverPeers.Length; slot++)
        {
            ServerPeer peer = this.serverPeers[slot];
            bool countedSeat =
                ((matchmadeAiSeatMask | personaSeatMask) & (1 << slot)) != 0;
            peer.Presence = countedSeat
                ? OnlineSeatPresence.MatchmadeAi
                : OnlineSeatPresence.Connected;
            peer.CountedForShutdown = peer.Connected;
        }
        // Checks the policy count against the flags straight away, so any drift present at match
        // start is logged under site bail.
        CheckShutdownCount("bail");
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PRESENCE_POLICY side=server rejoin="
            + (serverRejoinEnabled
                ? "possible"
                : serverRejoinFoundations != null
                    ? "ferme-empreinte-absente"
                    : "ferme-fondations-absentes")
            + " pauseGraceSeconds="
            + TelemetryNumber(presencePauseGraceSeconds)
            + " victoryOfferSeconds="
            + TelemetryNumber(presenceVictoryOfferDelaySeconds)
            + " allLeftSeconds="
            + TelemetryNumber(
                emptyShutdownPolicy?.AllLeftTimeout
                ?? 60d)
            + " aiSeatMask=" + matchmadeAiSeatMask
            + " personaSeatMask=" + personaSeatMask
            + " countedMask=" + CountedShutdownMask());
        ServerReportRosterFrozen("match-start");
    }

    /// <summary>
    /// A human seat is any peer that is not MatchmadeAi, has a slot inside ActorCount, and is not
    /// on the bench-bot mask.
    /// </summary>
    bool IsHumanSeat(ServerPeer peer) =>
        peer != null && peer.Presence != OnlineSeatPresence.MatchmadeAi
        && peer.Slot >= 0 && peer.Slot < ActorCount
        && (benchBotSeatMask & (1 << peer.Slot)) == 0;

    /// <summary>
    /// except lets a caller leave out the peer being processed; passing null counts every absent
    /// human seat.
    /// </summary>
    int CountAbsentHumanSeats(ServerPeer except)
    {
        int absent = 0;
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            ServerPeer peer = serverPeers[slot];
            if (peer != except && IsHumanSeat(peer)
                && peer.Presence == OnlineSeatPresence.Absent)
            {
                absent++;
            }
        }
        return absent;
    }

    /// <summary>
    /// A byte mask is enough because slots run up to 8. The bit comes from peer.Slot, so slot 3
    /// sets bit 8.
    /// </summary>
    byte ConnectedHumanMask()
    {
        byte mask = 0;
        if (serverPeers == null)
        {
            return mask;
        }
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            ServerPeer peer = serverPeers[slot];
            if (peer.Connected && IsHumanSeat(peer))
            {
                mask |= (byte)(1 << peer.Slot);
            }
        }
        return mask;
    }

    /// <summary>
    /// This is the value the policy's ConnectedPeerCount should match: admitted waiting entries
    /// plus peers flagged as counted. For example, 1 waiting plus 2 flagged gives 3.
    /// </summary>
    int CountedShutdownEntries()
    {
        int count = serverAdmittedWaitingCount;
        if (serverPeers == null)
        {
            return count;
        }
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            if (serverPeers[slot].CountedForShutdown)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// One bit per flagged index; used only in log lines for diagnosis.
    /// </summary>
    int CountedShutdownMask()
    {
        int counted = 0;
        if (serverPeers == null)
        {
            return counted;
        }
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            if (serverPeers[slot].CountedForShutdown)
            {
                counted |= 1 << slot;
            }
        }
        return counted;
    }

    // With a policy, its counted peers are the parking count. Without a
    // policy, the transport count plus admitted waiting entries is the
    // fallback.
    int ParkingCountedEntries()
    {
        // With no policy, the connected count from the transport is added to the admitted waiting
        // entries.
        if (emptyShutdownPolicy == null)
        {
            return this.ConnectedCount() + serverAdmittedWaitingCount;
        }
        return emptyShutdownPolicy.ConnectedPeerCount;
    }

    /// <summary>
    /// Releases one peer's share of the empty-shutdown count, at most once per peer.
    /// </summary>
    void ReleaseShutdownCount(ServerPeer peer, string reason)
    {
        if (emptyShutdownPolicy == null)
        {
            return;
        }
        // A peer that is not flagged was never counted or was already released. Skipping it
        // prevents a second decrement for the same peer.
        if (!peer.CountedForShutdown)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_EMPTY_SHUTDOWN_COUNT_SKIPPED slot="
                + peer.Slot + " reason=" + FirstToken(reason)
                + " cause=entree-non-comptee"
                + " count=" + emptyShutdownPolicy.ConnectedPeerCount
                + " action=aucun-second-decrement");
            return;
        }
        // The flag is cleared before PeerLeft is called, so a repeated call for this peer takes
        // the skip branch above.
        peer.CountedForShutdown = false;
        // PeerLeft returning false means the counter was already zero. That is logged as clamped,
        // and the flag stays cleared.
        if (!emptyShutdownPolicy.PeerLeft())
        {
            Debug.LogError(
                "[SOLVEDEXNet] PLAYABLE_EMPTY_SHUTDOWN_COUNT_CLAMPED slot="
                + peer.Slot + " reason=" + FirstToken(reason)
                + " cause=compteur-deja-nul action=ecrete-a-zero");
        }
        // After each release, the count is checked again, with the slot named in the site label.
        CheckShutdownCount("perte-siege-" + peer.Slot);
    }

    /// <summary>
    /// Only records a mismatch, by bumping ShutdownCountMismatches and logging. It never corrects
    /// the policy's count.
    /// </summary>
    void CheckShutdownCount(string site)
    {
        if (emptyShutdownPolicy == null)
        {
            return;
        }
        int expected = CountedShutdownEntries();
        if (emptyShutdownPolicy.ConnectedPeerCount == expected)
        {
            return;
        }
        ShutdownCountMismatches++;
        Debug.LogError(
            "[SOLVEDEXNet] PLAYABLE_EMPTY_SHUTDOWN_COUNT_MISMATCH site=" + site
            + " policy=" + emptyShutdownPolicy.ConnectedPeerCount
            + " counted=" + expected
            + " countedMask=" + CountedShutdownMask()
            + " waiting=" + serverAdmittedWaitingCount
            + " action=journal-seulement session=continuing");
    }

    /// <summary>
    /// Ordinal prefix match, so a reason with details such as "activity-timeout 12s" still counts
    /// as a dead connection.
    /// </summary>
    static bool IsDeadConnectionReason(string reason) =>
        reason != null
        && (reason.StartsWith("transport-disconnect", StringComparison.Ordinal)
            || reason.StartsWith("activity-timeout", StringComparison.Ordinal)
            || reason.StartsWith("transport-send", StringComparison.Ordinal));

    /// <summary>
    /// Marks a seat as lost and clears all of its per-connection state, in this order. Its
    /// connection is handed to BeginClosingConnection last.
    /// </summary>
    void ApplySeatLossEffects(
        ServerPeer peer, OnlineSeatLossKind lossKind, string reason,
        double now, bool rejoinPossible)
    {
        // MatchmadeAi seats keep that presence. A human seat becomes Quit for a quit loss and
        // Absent for any other loss.
        if (peer.Presence != OnlineSeatPresence.MatchmadeAi)
        {
            peer.Presence = lossKind == OnlineSeatLossKind.Quit
                ? OnlineSeatPresence.Quit
                : OnlineSeatPresence.Absent;
        }
        peer.NotPresentSinceSeconds = now;
        peer.PauseDeadlineSeconds = double.NaN;
        peer.PausedAtSeconds = double.NaN;
        peer.PendingNoticeCount = 0;
        peer.HandbackPending = false;
        // Pending critical events for the lost seat are dropped. The count returned is used only
        // in the presence log.
        int droppedCritical = peer.CriticalEvents.DropPendingForAbsence();
        var registry = serverRejoinFoundations?.AdmissionRegistry;
        if (registry != null)
        {
            // A failed admission release is logged and the rest of the loss handling continues.
            try
            {
                registry.Release(
                    serverRejoinFoundations.GetSeatAdmission(peer.Slot));
            }
            catch (Exception failure)
            {
                Debug.LogError(
                    "[SOLVEDEXNet] PLAYABLE_SEAT_ADMISSION_RELEASE_FAILED slot="
                    + peer.Slot + " type=" + failure.GetType().Name
                    + " session=continuing");
            }
        }
        if (seatCreditLedger != null)
        {
            seatCreditLedger.ObserveInterruption(peer.Slot);
        }
        // The victory offer only applies to a connected seat, so losing the offered seat withdraws
        // the offer.
        if (victoryOfferSlot == peer.Slot)
        {
            victoryOfferSlot = -1;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_VICTORY_OFFER_CLEARED slot="
                + peer.Slot + " reason=offert-plus-connecte");
        }
        BeginClosingConnection(peer, lossKind, reason, now, rejoinPossible);
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_SEAT_PRESENCE slot=" + peer.Slot
            + " presence="
            + OnlineSeatPresencePolicy.Label(peer.Presence)
            + " loss="
            + (lossKind == OnlineSeatLossKind.Quit ? "depart" : "absence")
            + " cause=" + FirstToken(reason)
            + " rejoinPossible=" + (rejoinPossible ? 1 : 0)
            + " droppedCritical=" + droppedCritical
            + " registry=" + (registry != null ? "libere" : "inerte"));
    }

    // Pour un siège perdu, la connexion est détachée du siège. Une mort
    // du transport (transport-disconnect, activity-timeout, transport-send)
    // est déconnectée tout de suite : la connexion est déjà close. Tout
    // autre motif garde la connexion un instant sous `closing` pour
    // qu'un avis puisse partir, puis la dispose au délai.
    void BeginClosingConnection(
        ServerPeer peer, OnlineSeatLossKind lossKind, string reason,
        double now, bool rejoinPossible)
    {
        // Without a live transport or a created connection, peer.Connection is left as it is and
        // no closing entry is made.
        if (transport == null || !transport.IsCreated || !peer.Connection.IsCreated)
        {
            return;
        }
        NetworkConnection connection = peer.Connection;
        // Invalider l'identite de ce connecteur empeche un drain futur de
        // traiter `connection` comme source du meme siege.
        peer.Connection = default;
        if (IsDeadConnectionReason(reason))
        {
            DisconnectQuietly(connection, peer.Slot, "morte:" + FirstToken(reason));
            return;
        }
        // A notice is queued only for an absence while rejoin is possible and after runtime
        // traffic has been seen on this seat. A quit never gets one.
        bool noticePending = lossKind == OnlineSeatLossKind.Absence
            && rejoinPossible && peer.RuntimeTrafficObserved;
        closingConnections.Add(new ClosingConnection
        {
            Connection = connection,
            Slot = peer.Slot,
            NoticePending = noticePending,
            // 0x0005: capture du signal — sens honnête côté joueur.
            NoticeCode = ServerNoticeCode.ClosingCaptureSignal,
            DisconnectAtSeconds = now + 0.5d,
            Reason = FirstToken(reason),
        });
    }

    /// <summary>
    /// Keeps the first word of a reason for logs. For example, "pause-flux-rompu pausedSeconds=12"
    /// becomes pause-flux-rompu. A null or empty reason becomes inconnue, and a reason starting
    /// with a space is kept whole.
    /// </summary>
    static string FirstToken(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return "inconnue";
        }
        int space = reason.IndexOf(' ');
        return space > 0 ? reason.Substring(0, space) : reason;
    }

    /// <summary>
    /// ClosingConnectionsDisconnected is incremented even when Disconnect threw, so it counts
    /// attempts rather than successes.
    /// </summary>
    void DisconnectQuietly(NetworkConnection connection, int slot, string cause)
    {
        try
        {
            transport.Disconnect(connection);
        }
        catch (Exception failure)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_CLOSING_CONNECTION_DISCONNECT_FAILED slot="
                + slot + " type=" + failure.GetType().Name
                + " session=continuing");
        }
        ClosingConnectionsDisconnected++;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_CLOSING_CONNECTION_DISCONNECTED slot="
            + slot + " cause=" + cause);
    }

    // Draine les évènements de chaque connexion en fermeture jusqu'à son
    // Disconnect, les autres évènements étant écartés, et retire celles
    // que le pair a déjà fermées.
    void DrainClosingConnections()
    {
        if (transport == null || !transport.IsCreated)
        {
            return;
        }
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = this.closingConnections.Count - 1; i >= 0; i--)
        {
            ClosingConnection zone = this.closingConnections[i];
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            NetworkEvent.Type eventType;
            bool disconnected = false;
            // Pops every queued event for this connection and discards all of them except
            // Disconnect. That stops the loop, because the connection is done.
            while ((eventType = transport.PopEventForConnection(
                       zone.Connection, out reader, out pipeline))
                   != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    disconnected = true;
                    break;
                }
                ClosingConnectionEventsDiscarded++;
            }
            // An entry whose peer has not disconnected stays in the list.
            // ServiceClosingConnections removes it at its deadline.
            if (disconnected)
            {
                closingConnections.RemoveAt(i);
                // A rejected rejoin candidate is never a seat departure,
                // so its close is not reported.
                if (!zone.RejoinRejection)
                {
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_CLOSING_CONNECTION_PEER_DISCONNECTED slot="
                        + zone.Slot + " reason=" + zone.Reason + " counted=0");
                }
            }
        }
    }

    /// <summary>
    /// Sends any pending closing notice before the deadline, then disconnects entries whose
    /// deadline has passed. sendPending is set to true when a notice was committed, so the caller
    /// knows there is output to flush.
    /// </summary>
    void ServiceClosingConnections(ref bool sendPending)
    {
        if (transport == null || !transport.IsCreated)
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        for (int i = this.closingConnections.Count - 1; i >= 0; i--)
        {
            ClosingConnection zone = this.closingConnections[i];
            // Sends are attempted only before the deadline. Once the deadline is reached, any
            // notice still pending is abandoned.
            if (zone.NoticePending && now < zone.DisconnectAtSeconds)
            {
                DataStreamWriter writer;
                int beginResult = transport.BeginSendControlReliable(
                    zone.Connection, out writer);
                PlayableOnlineSendDisposition disposition =
                    PlayableOnlineBackpressurePolicy.ResolveBegin(
                        PlayableOnlineSendLane.ServerNotice, beginResult);
                if (disposition == PlayableOnlineSendDisposition.Commit)
                {
                    bool writeOk = ServerNoticeWireV28.TryWrite(
                        ref writer, zone.NoticeCode)
                        && !writer.HasFailedWrites;
                    // A failed write aborts the send and gives up the notice, but the normal
                    // deadline still applies.
                    if (!writeOk)
                    {
                        transport.AbortSend(writer);
                        zone.NoticePending = false;
                    }
                    else
                    {
                        int endResult = transport.EndSend(writer);
                        PlayableOnlineSendDisposition endDisposition =
                            PlayableOnlineBackpressurePolicy.ResolveEnd(
                                PlayableOnlineSendLane.ServerNotice, endResult);
                        if (endDisposition == PlayableOnlineSendDisposition.Commit)
                        {
                            zone.NoticePending = false;
                            ServerNoticesSent++;
                            sendPending = true;
                            Debug.Log(
                                "[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_SENT slot="
                                + zone.Slot + " code="
                                + ServerNoticeWireV28.Label(zone.NoticeCode)
                                + " connection=fermeture");
                        }
                        else if (endDisposition !=
                                 PlayableOnlineSendDisposition.Defer)
                        {
                            zone.NoticePending = false;
                        }
                    }
                }
                else if (disposition != PlayableOnlineSendDisposition.Defer)
                {
                    zone.NoticePending = false;
                    zone.DisconnectAtSeconds = now;
                }
                // The modified entry is written back into the list so the next call sees the
                // updated flags and deadline.
                this.closingConnections[i] = zone;
            }
            if (now >= zone.DisconnectAtSeconds)
            {
                this.closingConnections.RemoveAt(i);
                // Rejoin rejections are disconnected through their own path, which does not count
                // or log a seat close.
                if (zone.RejoinRejection)
                {
                    DisconnectRejoinQuietly(zone.Connection);
                }
                else
                {
                    DisconnectQuietly(
                        zone.Connection, zone.Slot, "fermeture:" + zone.Reason);
                }
            }
        }
    }

    // Zone A -> autorité serveur. Chaque intention n'agit que depuis la
    // présence qui l'autorise ; sinon elle est ignorée et journalisée.
    // Un code inconnu est ignoré.
    void HandleClientIntent(ServerPeer peer, ClientIntentCode code)
    {
        // Every intent increments ClientIntentsReceived, including intents that end up ignored.
        double now = Time.realtimeSinceStartupAsDouble;
        ClientIntentsReceived++;
        switch (code)
        {
            case ClientIntentCode.WindowHidden:
            {
                if (peer.Presence != OnlineSeatPresence.Connected)
                {
                    LogIgnoredIntent(peer, code);
                    break;
                }
                // A pause opens only while this round's pause budget allows it under the grace
                // setting. Otherwise the intent is logged as ignored with the time already used.
                if (!OnlineSeatPresencePolicy.CanOpenPause(
                        presencePauseGraceSeconds,
                        peer.PausedSecondsThisRound))
                {
                    LogIgnoredIntent(
                        peer, code,
                        "budget-de-pause-epuise pausedThisRoundSeconds="
                        + TelemetryNumber(peer.PausedSecondsThisRound));
                    break;
                }
                peer.Presence = OnlineSeatPresence.Paused;
                peer.PausedAtSeconds = now;
                // For example, a grace of 90 at now 1000 sets the pause deadline to 1090.
                peer.PauseDeadlineSeconds = now + presencePauseGraceSeconds;
                // The paused seat is excused from the current level barrier, so the other seats do
                // not wait for it.
                ExcuseSeatFromCurrentLevelBarrier(peer);
                // The pause takes effect on the simulation, not only the
                // liveness clock: a paused player's last throttle must not
                // keep coasting on the shared server.
                NetInputSink pausedSink = NetInputSink.ForSeat(peer.Slot);
                if (pausedSink != null)
                {
                    pausedSink.NeutralizeForPresencePause();
                }
                SeatPausesObserved++;
                ReducePausedPeerTraffic(peer);
                if (ShouldLogIntent(peer))
                {
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_SEAT_PAUSED slot=" + peer.Slot
                        + " graceSeconds="
                        + TelemetryNumber(presencePauseGraceSeconds)
                        + " deadlineInSeconds="
                        + TelemetryNumber(peer.PauseDeadlineSeconds - now)
                        + " pausedThisRoundSeconds="
                        + TelemetryNumber(peer.PausedSecondsThisRound)
                        + " sink="
                        + (pausedSink != null ? "neutralise" : "absent")
                        + " liveness=suspendue");
                }
                break;
            }
            case ClientIntentCode.WindowVisible:
            {
                if (peer.Presence != OnlineSeatPresence.Paused)
                {
                    LogIgnoredIntent(peer, code);
                    break;
                }
                // Clamped at zero, so an odd clock reading never reduces the round budget.
                double pauseSeconds = Math.Max(
                    0d, now - peer.PausedAtSeconds);
                if (peer.PauseStreamBroken)
                {
                    // The reliable stream lost delivery during the pause,
                    // so the seat cannot resume on it: close the peer.
                    FailClosedPeer(
                        peer,
                        "pause-flux-rompu pausedSeconds="
                        + TelemetryNumber(pauseSeconds));
                    break;
                }
                // The pause time is added to the round budget before the seat returns to
                // Connected. Later pauses in the same round therefore get less budget.
                peer.PausedSecondsThisRound += pauseSeconds;
                peer.Presence = OnlineSeatPresence.Connected;
                RestorePausedPeerTraffic(peer);
                peer.PauseDeadlineSeconds = double.NaN;
                peer.PausedAtSeconds = double.NaN;
                // Return is deliberately not proof of throttle intent.
                // Starting the normal inactivity clock is enough for the
                // first timer to re-lend the seat after a real absence.
                peer.LastActivity = now;
                if (ShouldLogIntent(peer))
                {
                    // A slot outside 0 to 7 gives an empty bit, so the bot check in the log reads
                    // 0 rather than shifting out of range.
                    byte seatBit = peer.Slot >= 0 && peer.Slot < 8
                        ? (byte)(1 << peer.Slot) : (byte)0;
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_SEAT_RESUMED slot=" + peer.Slot
                        + " pauseSeconds="
                        + TelemetryNumber(pauseSeconds)
                        + " pausedThisRoundSeconds="
                        + TelemetryNumber(peer.PausedSecondsThisRound)
                        + " bot="
                        + ((inactiveBotSeatMask & seatBit) != 0
                            ? "inactivite-premiere-entree-rend-la-main" : "0"));
                }
                break;
            }
            case ClientIntentCode.LeaveMatch:
            {
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_SEAT_DEPARTURE_REQUESTED slot=" + peer.Slot
                    + " presence=" + OnlineSeatPresencePolicy.Label(peer.Presence)
                    + " rejoinPossible=" + (ServerRejoinPossible ? 1 : 0));
                // Accepted from any presence. The flag is set before the fail-closed call so the
                // departure is on record as requested.
                peer.DepartureRequested = true;
                // The client emits this only at its explicit, user-confirmed
                // exit; the fail-closed path handles the departure.
                FailClosedPeer(peer, "voluntary-departure");
                break;
            }
            case ClientIntentCode.VictorySelfReport:
                HandleVictoryClaim(peer);
                break;
        }
    }

    /// <summary>
    /// Allows 8 intent logs per seat per round and counts the rest. For example, 10 intents in a
    /// round produce 8 logs and 2 suppressed, and the suppressed count is reported when the round
    /// is reset.
    /// </summary>
    static bool ShouldLogIntent(ServerPeer peer)
    {
        if (peer.IntentLogsThisRound < 8)
        {
            peer.IntentLogsThisRound++;
            return true;
        }
        peer.IntentLogsSuppressed++;
        return false;
    }

    static void LogIgnoredIntent(
        ServerPeer peer, ClientIntentCode code, string reason = null)
    {
        if (!ShouldLogIntent(peer))
        {
            return;
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_CLIENT_INTENT_IGNORED slot=" + peer.Slot
            + " code=" + ClientIntentWireV28.Label(code)
            + " presence=" + OnlineSeatPresencePolicy.Label(peer.Presence)
            + (reason != null ? " reason=" + reason : ""));
    }

    /// <summary>
    /// Called per round. Each seat gets its pause budget and log quota back, and a suppressed-log
    /// total is reported before it is cleared.
    /// </summary>
    void ResetPresenceRoundBudgets(int roundNumber)
    {
        if (serverPeers == null)
        {
            return;
        }
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            ServerPeer peer = serverPeers[slot];
            if (peer.IntentLogsSuppressed > 0)
            {
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_CLIENT_INTENT_LOGS_SUPPRESSED slot="
                    + peer.Slot + " count=" + peer.IntentLogsSuppressed
                    + " round=" + roundNumber);
            }
            peer.PausedSecondsThisRound = 0d;
            peer.IntentLogsThisRound = 0;
            peer.IntentLogsSuppressed = 0;
        }
    }
}
