/*
 * Holds the live runtime's notice, intent, diagnostic and telemetry helpers. On the client, server
 * notices update local flags and go into a fixed-size FIFO ring that TryConsumeServerNotice
 * drains. Queued intents are sent in order over the reliable control lane, and a send that must
 * wait leaves the queue untouched for the next flush. On the server, peer-roster helpers build
 * connection counts and bit masks. FailRuntime runs once and logs a single diagnostic line built
 * from the event rings, masks and counters. After that it sends a client back to the menu, or it
 * quits the process.
 */
using System;
using System.Globalization;
using System.Text;
using TMPro;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Simulation;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

/// <summary>Authoritative host runtime and strict live client runtime.</summary>
public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Pops the oldest notice in FIFO order. This returns false on the server, because only the
    /// client fills the ring, and it also returns false when the ring is empty.
    /// </summary>
    public bool TryConsumeServerNotice(out ServerNoticeCode code)
    {
        code = default;

        if (isServer || clientServerNoticeCount == 0)
        {
            return false;
        }

        code = clientServerNotices[clientServerNoticeHead];
        // Advances the head with wraparound. With a ring of 4 and head 3, the next head is 0.
        clientServerNoticeHead = (clientServerNoticeHead + 1) % clientServerNotices.Length;
        clientServerNoticeCount--;
        return true;
    }

    /// <summary>
    /// Applies a notice's side effects first and then queues it for TryConsumeServerNotice. The
    /// counter and side effects apply even when queuing later drops an older unread notice.
    /// </summary>
    private void ObserveServerNotice(ServerNoticeCode notice)
    {
        ServerNoticesReceived++;

        if (notice == ServerNoticeCode.VictoryOfferOpened)
        {
            // Starts the clock that MaybeRequestBenchClientIntents measures the claim-victory
            // delay against.
            clientVictoryOfferReceivedAtSeconds = Time.realtimeSinceStartupAsDouble;
        }
        else if (notice == ServerNoticeCode.VictoryOfferClosed)
        {
            // NaN means that no offer is open, so the bench claim timer stops.
            clientVictoryOfferReceivedAtSeconds = double.NaN;
        }
        else if (notice == ServerNoticeCode.RejoinResumable)
        {
            // A resumable-rejoin report is only valid while rejoin is active and the client is not
            // yet seated. Any other state is treated as a protocol violation and throws.
            if (!clientRejoinMode || clientRejoinSeated)
            {
                throw new InvalidOperationException("server-notice-report-hors-etat : rejoin=" +
                    (clientRejoinMode ? 1 : 0) + " seated=" + (clientRejoinSeated ? 1 : 0));
            }

            ApplyRejoinReport();
        }
        else if (notice == ServerNoticeCode.WaitingRoomClosed)
        {
            // Le serveur a fermé le salon d'attente.
            clientWaitingClosedNotice = true;
        }
        else if (notice == ServerNoticeCode.AbsenceEffective)
        {
            clientAbsenceNotice = true;
        }

        // When the ring is full, the oldest unread notice is dropped to make room. With length 4,
        // head 1 and count 4, the head moves to 2 and the count to 3.
        if (clientServerNoticeCount == clientServerNotices.Length)
        {
            clientServerNoticeHead = (clientServerNoticeHead + 1) % clientServerNotices.Length;
            clientServerNoticeCount--;
        }

        // The tail is the first free slot after the live entries. Continuing the example, (2 + 3)
        // % 4 = 1, so the new notice overwrites the dropped oldest slot.
        int tail = (clientServerNoticeHead + clientServerNoticeCount) % clientServerNotices.Length;
        clientServerNotices[tail] = notice;
        clientServerNoticeCount++;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_RECEIVED slot=" + localSlot +
            " code=" + ServerNoticeWireV28.Label(notice) + " reliable=1");
    }

    /// <summary>
    /// Flushes queued intents front to back. It stops at the first one that must wait, so the
    /// intents keep their order. sendPending is set to true only when at least one intent actually
    /// went out. Exceptions from TrySendClientIntent propagate to the caller.
    /// </summary>
    private void SendPendingClientIntents(ref bool sendPending)
    {
        while (clientPendingIntentCount > 0)
        {
            ClientIntentCode code = clientPendingIntents[0];

            if (!TrySendClientIntent(code))
            {
                // Aucune mutation locale n'a eu lieu : on garde l'intention
                // ordonnée pour le flux suivant.
                return;
            }

            // Shifts the remaining intents left by one so that the next intent sits at index 0.
            // This preserves their order.
            for (int index = 1; index < clientPendingIntentCount; index++)
            {
                clientPendingIntents[index - 1] = clientPendingIntents[index];
            }
            clientPendingIntentCount--;

            ClientIntentsSent++;
            sendPending = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_INTENT_SENT slot=" + localSlot +
                " code=" + ClientIntentWireV28.Label(code));
        }
    }

    /// <summary>
    /// Writes one intent on the reliable control lane. It returns false when backpressure says to
    /// retry later, and it throws on any other non-sent result or on a write overflow. Both the
    /// begin status and the end status go through the InstantControl backpressure policy.
    /// </summary>
    private bool TrySendClientIntent(ClientIntentCode code)
    {
        DataStreamWriter writer = default;
        int begin = transport.BeginSendControlReliable(serverConnection, out writer);
        PlayableOnlineSendDisposition beginDisposition =
            PlayableOnlineBackpressurePolicy.ResolveBegin(PlayableOnlineSendLane.InstantControl, begin);

        // When begin asks to retry, nothing has been written, so there is no writer to abort.
        if (beginDisposition == PlayableOnlineSendDisposition.RetryLater)
        {
            return false;
        }

        if (beginDisposition != PlayableOnlineSendDisposition.Sent)
        {
            throw new InvalidOperationException("client-intent-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(begin));
        }

        if (!ClientIntentWireV28.TryWrite(ref writer, code) || writer.HasFailedWrites)
        {
            // The started send is released before throwing, so the transport does not keep a
            // half-written message.
            transport.AbortSend(writer);
            throw new InvalidOperationException("client-intent-writer-overflow");
        }

        int end = transport.EndSend(writer);
        PlayableOnlineSendDisposition endDisposition =
            PlayableOnlineBackpressurePolicy.ResolveEnd(PlayableOnlineSendLane.InstantControl, end);

        // A retry-later result at end reports false, so the caller keeps the intent queued.
        if (endDisposition == PlayableOnlineSendDisposition.RetryLater)
        {
            return false;
        }

        if (endDisposition != PlayableOnlineSendDisposition.Sent)
        {
            throw new InvalidOperationException("client-intent-end-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(end));
        }

        return true;
    }

    // Leviers de bench côté client : délais résolus une seule fois depuis
    // l'environnement.
    private static double BenchClientQuitSeconds
    {
        get
        {
            if (!benchClientQuitResolu.HasValue)
            {
                benchClientQuitResolu = OnlineBenchLevers.ResolveSeconds(
                    "SOLVEDEX_BENCH_CLIENT_QUIT_S", 0.0f, "PlayableOnlineRuntime");
            }

            return benchClientQuitResolu.Value;
        }
    }

    private static double BenchClientClaimVictorySeconds
    {
        get
        {
            if (!benchClientClaimResolu.HasValue)
            {
                benchClientClaimResolu = OnlineBenchLevers.ResolveSeconds(
                    "SOLVEDEX_BENCH_CLIENT_CLAIM_S", 0.0f, "PlayableOnlineRuntime");
            }

            return benchClientClaimResolu.Value;
        }
    }

    private static double BenchClientBlackHoleSeconds
    {
        get
        {
            if (!benchClientBlackHoleResolu.HasValue)
            {
                benchClientBlackHoleResolu = OnlineBenchLevers.ResolveSeconds(
                    "SOLVEDEX_BENCH_CLIENT_BLACKHOLE_S", 0.0f, "PlayableOnlineRuntime");
            }

            return benchClientBlackHoleResolu.Value;
        }
    }

    /// <summary>
    /// Runs timed bench actions relative to the first round start or to the receipt of a victory
    /// offer. A NaN timestamp means the reference event has not happened yet. The quit and claim
    /// flags are set only after ClientRequestIntent succeeds, so a refused request is retried on a
    /// later call. For example, with a quit delay of 30 and a round start at 100.0, the request
    /// fires on the first call at or after 130.0.
    /// </summary>
    private void MaybeRequestBenchClientIntents()
    {
        double now = Time.realtimeSinceStartupAsDouble;

        if (!clientBenchBlackHoleEngaged && !double.IsNaN(clientFirstRoundStartAtSeconds))
        {
            double blackHoleWait = BenchClientBlackHoleSeconds;
            // The black-hole flag is set before engaging and does not depend on the engage result,
            // so the black hole is attempted at most once per runtime.
            if (blackHoleWait > 0.0d && now - clientFirstRoundStartAtSeconds >= blackHoleWait)
            {
                // T=0 du mode trou noir : pris au premier round start.
                clientBenchBlackHoleEngaged = true;
                OnlineDevBlackHole.TryEngageForBench(12.0d);
            }
        }

        if (!clientBenchQuitSent && !double.IsNaN(clientFirstRoundStartAtSeconds))
        {
            double wait = BenchClientQuitSeconds;
            // Short-circuit evaluation means ClientRequestIntent is only called once the delay has
            // elapsed.
            if (wait > 0.0d && now - clientFirstRoundStartAtSeconds >= wait &&
                ClientRequestIntent(ClientIntentCode.RequestMatchQuit))
            {
                clientBenchQuitSent = true;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_BENCH_CLIENT_INTENT slot=" + localSlot +
                    " code=" + ClientIntentWireV28.Label(ClientIntentCode.RequestMatchQuit) +
                    " afterSeconds=" + TelemetryNumber(wait));
            }
        }

        if (!clientBenchClaimSent && !double.IsNaN(clientVictoryOfferReceivedAtSeconds))
        {
            double wait = BenchClientClaimVictorySeconds;
            if (wait > 0.0d && now - clientVictoryOfferReceivedAtSeconds >= wait &&
                ClientRequestIntent(ClientIntentCode.ClaimVictory))
            {
                clientBenchClaimSent = true;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_BENCH_CLIENT_INTENT slot=" + localSlot +
                    " code=" + ClientIntentWireV28.Label(ClientIntentCode.ClaimVictory) +
                    " afterSeconds=" + TelemetryNumber(wait));
            }
        }
    }

    /// <summary>
    /// Counts the packet and tears down the peer with a reason prefixed "malformed-".
    /// </summary>
    void RejectMalformed(ServerPeer peer, string reason)
    {
        MalformedPackets++;
        FailClosedPeer(peer, "malformed-" + reason);
    }

    /// <summary>
    /// Counts the peers marked connected. It returns 0 when no roster exists.
    /// </summary>
    int ConnectedCount()
    {
        int count = 0;

        if (serverPeers != null)
        {
            for (int index = 0; index < serverPeers.Length; index++)
            {
                if (serverPeers[index].Connected)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the slot of the single connected peer. It throws when two or more peers are
    /// connected, and it throws when none is.
    /// </summary>
    int FindOnlyConnectedSlot()
    {
        int slot = -1;

        for (int index = 0; index < serverPeers.Length; index++)
        {
            if (serverPeers[index].Connected)
            {
                if (slot >= 0)
                {
                    throw new InvalidOperationException("single-human-count-mismatch");
                }

                slot = serverPeers[index].Slot;
            }
        }

        if (slot < 0)
        {
            throw new InvalidOperationException("single-human-missing");
        }

        return slot;
    }

    /// <summary>
    /// Builds one bit per connected slot after checking the roster invariant, so a bad roster
    /// throws instead of producing a mask. If slots 0 and 2 are connected, the mask is 0b101, which
    /// is 5. A null roster yields 0 without validation.
    /// </summary>
    uint ConnectedPairMask()
    {
        uint mask = 0u;

        if (serverPeers == null)
        {
            return mask;
        }

        ValidateServerPeerSlotInvariant();

        for (int index = 0; index < serverPeers.Length; index++)
        {
            if (serverPeers[index].Connected)
            {
                mask |= 1u << serverPeers[index].Slot;
            }
        }

        return mask;
    }

    /// <summary>
    /// Keeps only the low 8 bits of the pair mask.
    /// </summary>
    byte ConnectedSlotMask() => (byte)ConnectedPairMask();

    /// <summary>
    /// Requires the roster to have exactly ActorCount entries. Each entry must be non-null and hold
    /// the slot that OnlineSessionPolicy expects for its index.
    /// </summary>
    void ValidateServerPeerSlotInvariant()
    {
        if (serverPeers == null || serverPeers.Length != ActorCount)
        {
            throw new InvalidOperationException("server-peer-roster-size");
        }

        for (int index = 0; index < serverPeers.Length; index++)
        {
            if (serverPeers[index] == null ||
                !OnlineSessionPolicy.IsSlotIndexInvariant(index, serverPeers[index].Slot, ActorCount))
            {
                throw new InvalidOperationException("server-peer-slot-index-invariant-" + index);
            }
        }
    }

    /// <summary>
    /// Drops the pair from each of the seven reliable transition outboxes, so that no pending
    /// transition is retried for a departed pair.
    /// </summary>
    void RemovePairFromServerTransitionOutboxes(int pairIndex)
    {
        levelLoadTransitionOutbox.RemovePair(pairIndex);
        roundStartTransitionOutbox.RemovePair(pairIndex);
        matchAwardsTransitionOutbox.RemovePair(pairIndex);
        returnLobbyTransitionOutbox.RemovePair(pairIndex);
        rematchStateTransitionOutbox.RemovePair(pairIndex);
        rematchStartTransitionOutbox.RemovePair(pairIndex);
        peerLeftTransitionOutbox.RemovePair(pairIndex);
    }

    void FailRuntime(string reason)
    {
        FailRuntime(reason, null);
    }

    /// <summary>
    /// Runs only once, because the failed flag makes every later call return immediately. The
    /// client emits its disconnect telemetry and network summary before logging. Every call logs
    /// one diagnostic line. A client with an active menu session then reports the loss and destroys
    /// this object. Every other case, including a client without a menu session, exits through
    /// PlayableOnlineDedicatedServerExit with code 70.
    /// </summary>
    void FailRuntime(string reason, Exception exception)
    {
        if (failed)
        {
            return;
        }

        failed = true;

        if (!isServer)
        {
            // Côté client : accroche de télémétrie de déconnexion, puis
            // résumé réseau avec la raison de fin client.
            SOLVEDEX.UI2.UI2TelemetrieAccroches.DeconnexionSubie(
                RuntimePhaseLabel(), reason);

            EmitClientNetworkSummary(
                PlayableOnlineNetworkSummaryContext.ClientEndReasonForFailure(reason));
        }

        string exceptionSummary = "none";
        string firstFrame = "none";

        if (exception != null)
        {
            // The first line of Exception.ToString() is the type and message, so four lines gives
            // that header plus the top frames. firstFrame keeps only the top line of the stack
            // trace.
            exceptionSummary = FirstStackFrames(exception.ToString(), 4);
            firstFrame = FirstStackFrames(exception.StackTrace, 1);
        }

        string message = "[SOLVEDEXNet] PLAYABLE_FAIL side=" + (isServer ? "server" : "client") +
            " slot=" + localSlot + " reason=" + reason +
            " gameState=" + previousGameState + " round=" + previousRoundNumber +
            " phase=" + RuntimePhaseLabel() +
            " connectedMask=" + UnvalidatedConnectedSlotMask() +
            " botControlledMask=" + botControlledMask +
            " rematchReadyMask=" + rematchReadyMask +
            " inRematchLobby=" + (inRematchLobby ? 1 : 0) +
            " levelEpoch=" + levelEpoch +
            " rematchEpoch=" + rematchEpoch +
            " pendingRematchStartEpoch=" + pendingRematchStartEpoch +
            " peerLeftPending=" + (peerLeftBroadcastPending ? 1 : 0) +
            " peerDepartureAnnounced=" + (peerDepartureAnnounced ? 1 : 0) +
            " firstFrame=" + firstFrame +
            " localActions=" + FormatLocalActionRing() +
            " serverEvents=" + FormatServerEventRing() +
            " captureDegradations=actorSanitized:" + ActorWireFramesSanitized +
                "|actorNonFinite:" + ActorWireNonFiniteObservations +
                "|entitySanitized:" + EntityWireFramesSanitized +
                "|entitySkipped:" + EntityWireFramesSkipped +
                "|captureRefused:" + SnapshotCaptureRefusals +
                "|decoySkipped:" + DecoyFramesSkipped +
                "|decoyUnregistered:" + DecoyFramesUnregistered +
                "|decoyInvalid:" + DecoyFramesInvalid +
                "|powerupOmitted:" + PowerupFramesOmitted +
                "|powerupUnregistered:" + PowerupFramesUnregistered +
                "|powerupInvalid:" + PowerupFramesInvalid +
                "|multiBurstRefused:" + DiscMultiBurstRefusals +
                "|serverEventRefused:" + ServerEventRefusals +
                "|timeScalerForced:" + DiscThrowTimeScalerForced +
                "|peerScopedSendFailures:" + PeerScopedSendFailures +
                "|reliableTransitionDeferrals:" + ReliableTransitionSendDeferrals +
            " exception=" + exceptionSummary;

        // Un lâcher réseau consécutif à une fin normale du match n'est pas
        // une faute runtime.
        if (IsClientSeenMatchEndServerClose(reason))
        {
            // A close that follows a match end the client has already seen is logged as a warning
            // with matchEndSeen=1 instead of an error.
            Debug.LogWarning(message + " matchEndSeen=1");
        }
        else
        {
            Debug.LogError(message);
        }

        if (!isServer && NetworkMenuSessionRuntime.ClientActive)
        {
            // L'erreur réseau reste un chemin d'incident : l'utilisateur
            // revient au menu en échec.
            string lossReason = ResolveClientLossReason(reason);

            // ResolveClientLossReason may return a reclassified string. The classification is
            // logged only when it returned a different instance than the raw reason.
            if (!ReferenceEquals(lossReason, reason))
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_LOSS_CLASSIFIED slot=" + localSlot +
                    " reported=" + OnlineRejoinClientPolicy.ExtractLossToken(lossReason) +
                    " rejoin=" + OnlineRejoinClientPolicy.Label(ClientRejoinPhase));
            }

            NetworkMenuSessionRuntime.ReportFailure(lossReason);
            // Disabling first stops further updates from this component during the frame before
            // Destroy takes effect.
            enabled = false;
            UnityEngine.Object.Destroy(gameObject);
        }
        else
        {
            PlayableOnlineDedicatedServerExit.Quit(
                70,
                "runtime-" + reason);
        }
    }

    /// <summary>
    /// Writes into a 24-entry ring that is indexed by a running count, so the newest event
    /// overwrites the oldest. For example, the 25th event (count 24) lands in slot 0. The count
    /// keeps growing past the ring size, and the formatters rely on that growth to find the newest
    /// entries.
    /// </summary>
    void RecordServerEvent(PlayableOnlineEventType type, int subjectSlot, int otherSlot)
    {
        const int ringSize = 24;
        int index = serverEventRingCount % ringSize;
        serverEventRing[index] = new ServerEventMark
        {
            Type = type,
            SubjectSlot = subjectSlot,
            OtherSlot = otherSlot,
            ServerTick = serverTick,
            Realtime = Time.realtimeSinceStartup
        };
        serverEventRingCount++;
    }

    /// <summary>
    /// Lists up to the 10 newest of the last 24 server events, newest first. Each entry has the
    /// form "Type(subject,other,tTick,-Nms)", where the time is the event's age relative to now and
    /// is therefore negative. ringSize must stay equal to the size RecordServerEvent writes with.
    /// </summary>
    string FormatServerEventRing()
    {
        if (serverEventRing == null || serverEventRingCount <= 0)
        {
            return "none";
        }

        const int ringSize = 24;
        const int maxEvents = 10;
        float now = Time.realtimeSinceStartup;
        int available = serverEventRingCount < ringSize ? serverEventRingCount : ringSize;
        int count = available < maxEvents ? available : maxEvents;
        StringBuilder builder = new StringBuilder(count * 26);

        for (int age = 1; age <= count; age++)
        {
            // Age 1 is the most recent entry, at (count - 1) % 24. With count 30, that is slot 5,
            // then slot 4, and so on.
            int index = (serverEventRingCount - age) % ringSize;
            // If the count is negative, C# % yields a negative remainder, so adding ringSize
            // brings the index back into range.
            if (index < 0)
            {
                index += ringSize;
            }

            ServerEventMark mark = serverEventRing[index];
            if (builder.Length > 0)
            {
                builder.Append('|');
            }

            builder.Append(mark.Type);
            builder.Append('(');
            builder.Append(mark.SubjectSlot.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(mark.OtherSlot.ToString(CultureInfo.InvariantCulture));
            builder.Append(",t");
            builder.Append(mark.ServerTick.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(Mathf.RoundToInt((mark.Realtime - now) * 1000.0f).ToString(CultureInfo.InvariantCulture));
            builder.Append("ms)");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Works like the server event formatter with at most 8 entries, formatted as "label:-Nms". It
    /// ends with " total=N", the count of all actions recorded so far, including entries that have
    /// been overwritten.
    /// </summary>
    private string FormatLocalActionRing()
    {
        if (localActionRing == null || localActionRingCount <= 0)
        {
            return "none";
        }

        const int ringSize = 24;
        const int maxEvents = 8;
        float now = Time.realtimeSinceStartup;
        int available = localActionRingCount < ringSize ? localActionRingCount : ringSize;
        int count = available < maxEvents ? available : maxEvents;
        StringBuilder builder = new StringBuilder(count * 18);

        for (int age = 1; age <= count; age++)
        {
            int index = (localActionRingCount - age) % ringSize;
            if (index < 0)
            {
                index += ringSize;
            }

            LocalActionMark mark = localActionRing[index];
            if (builder.Length > 0)
            {
                builder.Append('|');
            }

            builder.Append(LocalActionLabel(mark.Kind));
            builder.Append(':');
            builder.Append(Mathf.RoundToInt((mark.Realtime - now) * 1000.0f).ToString(CultureInfo.InvariantCulture));
            builder.Append("ms");
        }

        builder.Append(" total=");
        builder.Append(localActionRingCount.ToString(CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// Diagnostic mask that never throws. It returns -1 on the client or without a roster, and it
    /// skips null peers and slots outside 0..7 so that each bit fits. For that reason FailRuntime
    /// uses it instead of ConnectedPairMask.
    /// </summary>
    int UnvalidatedConnectedSlotMask()
    {
        if (!isServer || serverPeers == null)
        {
            return -1;
        }

        int mask = 0;
        for (int index = 0; index < serverPeers.Length; index++)
        {
            ServerPeer peer = serverPeers[index];
            if (peer != null && peer.Connected && peer.Slot >= 0 && peer.Slot < 8)
            {
                mask |= 1 << peer.Slot;
            }
        }

        return mask;
    }

    /// <summary>
    /// Packs the pending broadcast flags into bits: peerLeft=0, levelLoad=1, roundStart=2,
    /// returnLobby=3, rematchState=4, rematchStart=5, matchAwards=6. For example, with levelLoad
    /// and roundStart pending the mask is 6.
    /// </summary>
    int PendingServerTransitionMask()
    {
        int mask = 0;
        if (peerLeftBroadcastPending) mask |= 1;
        if (matchAwardsBroadcastPending) mask |= 1 << 6;
        if (levelLoadBroadcastPending) mask |= 1 << 1;
        if (roundStartBroadcastPending) mask |= 1 << 2;
        if (returnLobbyBroadcastPending) mask |= 1 << 3;
        if (rematchStateBroadcastPending) mask |= 1 << 4;
        if (rematchStartBroadcastPending) mask |= 1 << 5;
        return mask;
    }

    /// <summary>
    /// Maps -2 to "snapshot" and every other negative value to "none". A non-negative kind k
    /// becomes "control-k".
    /// </summary>
    static string DescribeServerActivityKind(int kind)
    {
        if (kind == -2)
        {
            return "snapshot";
        }

        return kind < 0 ? "none" : "control-" + kind;
    }

    /// <summary>
    /// Picks the first matching label in priority order. The rematch lobby wins on both sides.
    /// Side-specific transition states come next. The label is "other" when the game state is not
    /// Playing, and "playing" otherwise.
    /// </summary>
    string RuntimePhaseLabel()
    {
        if (inRematchLobby)
        {
            return "rematch-lobby";
        }

        if (isServer)
        {
            if (peerLeftBroadcastPending || peerDepartureAnnounced)
            {
                return "peer-departure";
            }

            if (matchAwardsBroadcastPending)
            {
                return "match-awards";
            }

            if (levelLoadBroadcastPending || roundStartBroadcastPending)
            {
                return "level-transition";
            }
        }
        else
        {
            if (clientRejoinMode && !clientRejoinSeated)
            {
                return "rejoin-" + OnlineRejoinClientPolicy.Label(ClientRejoinPhase);
            }

            if (clientAwaitingRoundStart)
            {
                return "awaiting-round-start";
            }

            // A level load with an epoch newer than the last loaded level means a transition is
            // still in progress.
            if (pendingClientLevelLoad.Epoch > clientLoadedLevelEpoch)
            {
                return "level-transition";
            }
        }

        if (previousGameState != GameManager.GameState.Playing)
        {
            return "other";
        }

        return "playing";
    }

    /// <summary>
    /// Keeps the text up to the frames-th newline. When the text has fewer lines than that, it
    /// keeps all of it. Newlines then become '|' and carriage returns are removed to keep the
    /// output on one log line. For example, "A\nB\nC" with frames 1 gives "A", and with frames 4
    /// gives "A|B|C".
    /// </summary>
    static string FirstStackFrames(string text, int frames)
    {
        if (string.IsNullOrEmpty(text) || frames <= 0)
        {
            return "none";
        }

        int cursor = -1;

        for (int frame = 0; frame < frames; frame++)
        {
            int next = text.IndexOf('\n', cursor + 1);

            if (next < 0)
            {
                // Running out of newlines resets the cursor so that the whole text is kept.
                cursor = -1;
                break;
            }

            cursor = next;
        }

        string result = cursor < 0 ? text : text.Substring(0, cursor);
        return result.Replace('\n', '|').Replace("\r", string.Empty).Trim();
    }

    /// <summary>
    /// Succeeds only when exactly 4 bytes remain, so a payload with trailing or missing bytes is
    /// refused before any read.
    /// </summary>
    static bool TryReadExactUInt(ref DataStreamReader reader, out uint value)
    {
        value = 0u;

        if (reader.Length - reader.GetBytesRead() != 4)
        {
            return false;
        }

        value = reader.ReadUInt();
        return true;
    }

    static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Formats as "x,y" with three decimals. The invariant culture keeps the decimal point from
    /// clashing with the comma separator.
    /// </summary>
    static string Format(Vector2 value)
    {
        return value.x.ToString("0.000", CultureInfo.InvariantCulture) + "," +
            value.y.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A negative byte count means no sample and is ignored. Each suppress flag skips exactly one
    /// sample for its path and then clears itself. On the server, the same amount is charged to
    /// every connected peer's telemetry.
    /// </summary>
    private void RecordHotPathAllocation(PlayableOnlineTelemetryHotPath path, long allocatedBytes)
    {
        if (allocatedBytes < 0L)
        {
            return;
        }

        if (path == PlayableOnlineTelemetryHotPath.Runtime && suppressRuntimeAllocationSample)
        {
            suppressRuntimeAllocationSample = false;
            return;
        }

        if (path == PlayableOnlineTelemetryHotPath.Presentation && suppressPresentationAllocationSample)
        {
            suppressPresentationAllocationSample = false;
            return;
        }

        if (!isServer)
        {
            if (clientTelemetry != null)
            {
                clientTelemetry.ObserveAllocatedBytes(path, allocatedBytes);
            }

            return;
        }

        if (serverPeers == null)
        {
            return;
        }

        for (int index = 0; index < serverPeers.Length; index++)
        {
            if (serverPeers[index].Connected)
            {
                serverPeers[index].Telemetry.ObserveAllocatedBytes(path, allocatedBytes);
            }
        }
    }

    /// <summary>
    /// Does nothing until the runtime is initialized. The client logs the disc-page counters and
    /// its own telemetry. The server logs every roster entry, whether connected or not.
    /// </summary>
    private void LogTelemetrySummaries(string reason, bool resetAfter)
    {
        if (!initialized)
        {
            return;
        }

        double now = Time.realtimeSinceStartupAsDouble;

        if (!isServer)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_PAGE_SUMMARY slot=" + localSlot +
                " reason=" + reason + " carriedTicks=" + DiscPageCarriedTicks +
                " droppedTicks=" + DiscPageDroppedTicks +
                " maxCarryOverTicks=" + 2);
            if (clientTelemetry != null)
            {
                LogTelemetrySummary(localSlot, clientTelemetry, reason, now, resetAfter);
            }

            return;
        }

        if (serverPeers == null)
        {
            return;
        }

        for (int index = 0; index < serverPeers.Length; index++)
        {
            LogTelemetrySummary(serverPeers[index].Slot, serverPeers[index].Telemetry,
                reason, now, resetAfter);
        }
    }

    /// <summary>
    /// Captures a snapshot, logs it as one line and optionally resets the window. rateScale turns
    /// window counts into per-minute rates. A 30-second window gives a scale of 2, so 5 retained
    /// corrections become 10.000 per minute. A zero-length window gives 0.
    /// </summary>
    private void LogTelemetrySummary(
        int pairSlot,
        PlayableOnlinePeerTelemetry telemetry,
        string reason,
        double nowSeconds,
        bool resetAfter)
    {
        PlayableOnlinePeerTelemetrySnapshot snapshot = telemetry.Capture(nowSeconds, true);
        double rateScale = snapshot.DurationSeconds > 0.0d ? 60.0d / snapshot.DurationSeconds : 0.0d;

        Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_TELEMETRY side=" + (isServer ? "server" : "client") +
            " slot=" + localSlot + " pairSlot=" + pairSlot + " reason=" + reason +
            " durationSeconds=" + TelemetryNumber(snapshot.DurationSeconds) +
            " rttSamples=" + snapshot.RttSamples +
            " srttMs=" + TelemetryNumber(snapshot.SmoothedRttMilliseconds) +
            " rttvarMs=" + TelemetryNumber(snapshot.RttVariationMilliseconds) +
            " arrivalJitterMs=" + TelemetryNumber(snapshot.ArrivalJitterMilliseconds) +
            " snapshotsObserved=" + snapshot.SnapshotsObserved +
            " snapshotsLost=" + snapshot.SnapshotsLost +
            " snapshotsReordered=" + snapshot.SnapshotsReordered +
            " commandBackpressureDrops=" + snapshot.CommandBackpressureDrops +
            " snapshotBackpressureDrops=" + snapshot.SnapshotBackpressureDrops +
            TelemetryMetric("rawLateMs", snapshot.RawLatenessMilliseconds) +
            TelemetryMetric("readyLateMs", snapshot.ReadyLatenessMilliseconds) +
            TelemetryMetric("readyDelayMs", snapshot.ReadyDelayMilliseconds) +
            " underrunFrames=" + snapshot.UnderrunFrames +
            " underrunEpisodes=" + snapshot.UnderrunEpisodes +
            " underrunTotalMs=" + TelemetryNumber(snapshot.UnderrunTotalMilliseconds) +
            TelemetryMetric("underrunMs", snapshot.UnderrunDurationMilliseconds) +
            TelemetryMetric("watermarkStallMs", snapshot.CriticalWatermarkStallMilliseconds) +
            TelemetryMetric("ackAgeTicks", snapshot.AckAgeTicks) +
            TelemetryMetric("replayTicks", snapshot.ReplayLengthTicks) +
            " retained=" + snapshot.RetainedCorrections +
            " retainedPerMin=" + TelemetryNumber(snapshot.RetainedCorrections * rateScale) +
            TelemetryMetric("retainedMagnitude", snapshot.RetainedMagnitude) +
            " adopted=" + snapshot.AdoptedCorrections +
            " adoptedPerMin=" + TelemetryNumber(snapshot.AdoptedCorrections * rateScale) +
            TelemetryMetric("adoptedMagnitude", snapshot.AdoptedMagnitude) +
            " teleport=" + snapshot.TeleportCorrections +
            " teleportPerMin=" + TelemetryNumber(snapshot.TeleportCorrections * rateScale) +
            TelemetryMetric("teleportMagnitude", snapshot.TeleportMagnitude) +
            TelemetryMetric("runtimeGcAllocBytes", snapshot.RuntimeAllocatedBytes) +
            TelemetryMetric("presentationGcAllocBytes", snapshot.PresentationAllocatedBytes) +
            TelemetryMetric("rttMs", snapshot.RttMilliseconds));

        if (resetAfter)
        {
            // The reset happens after the capture, so the logged values cover the window that just
            // ended.
            telemetry.Reset(nowSeconds);
        }
    }

    /// <summary>
    /// Expands one metric into five fields that share its name: sample count, P50, P95, P99 and
    /// max.
    /// </summary>
    private static string TelemetryMetric(string name, in PlayableOnlineMetricSummary metric)
    {
        return " " + name + "Samples=" + metric.Count +
            " " + name + "P50=" + TelemetryNumber(metric.P50) +
            " " + name + "P95=" + TelemetryNumber(metric.P95) +
            " " + name + "P99=" + TelemetryNumber(metric.P99) +
            " " + name + "Max=" + TelemetryNumber(metric.Maximum);
    }

    /// <summary>
    /// Always uses three decimals in the invariant culture. For example, 12.5 becomes "12.500".
    /// </summary>
    private static string TelemetryNumber(double value)
    {
        return value.ToString("F3", CultureInfo.InvariantCulture);
    }
}
