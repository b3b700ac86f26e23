/*
 * Runs the server side of rejoin parking: connections admitted but not yet given authority wait in
 * rejoinWaiting. Each tick, ServiceRejoinConnections walks that list and sends invitations,
 * deferral notices and heartbeats, while DrainRejoinWaiting and ReadRejoinWaitingControl consume
 * what each peer sends and CheckRejoinWaitingLiveness times silent ones out. An invitation moves
 * InviteStage from 0 (idle) to 1 (armed), 2 (message 99 sent) and 3 (message 82 sent), and a type
 * 83 acknowledgement then sets LoadedEpoch. The round-start barrier methods count invitees still
 * loading against promotable ones, and PromoteLoadedInvitees commits or defers each. The drain,
 * read, liveness, service and invitation paths all end an attempt through EndRejoinWaiting, which
 * removes the entry once and either drops it at once or queues a delayed close.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Consume inbound events for one admitted-waiting connection; true while
    /// the entry should keep its place.
    /// </summary>
    bool DrainRejoinWaiting(PlayableOnlineRuntime.RejoinConnection entry, double now, ref bool sendPending)
    {
        // The out arguments of PopEventForConnection overwrite both locals on every iteration.
        DataStreamReader reader = default(DataStreamReader);
        NetworkPipeline pipeline = default(NetworkPipeline);
        NetworkEvent.Type eventType;
        // Pops only this connection's events until the queue reports Empty, so one call drains
        // everything queued for it. Each ending returns false at once, so no event is read from an
        // entry that has already been removed.
        while ((eventType = transport.PopEventForConnection(entry.Connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
        {
            if (eventType == NetworkEvent.Type.Disconnect)
            {
                // dead=true because the transport has already dropped the link, so
                // EndRejoinWaiting disconnects quietly instead of queueing a timed close.
                EndRejoinWaiting(entry, "transport-disconnect", true, false);
                return false;
            }
            // Non-data events other than Disconnect are skipped and do not refresh LastActivity.
            if (eventType != NetworkEvent.Type.Data) continue;
            // Any data event refreshes the silence clock used by CheckRejoinWaitingLiveness. This
            // includes command-stream packets that are only counted, and is done before the
            // pipeline is even checked.
            entry.LastActivity = now;
            if (pipeline == transport.CommandStream)
            {
                /* At-most-once and pre-authority: nothing to drop against. */
                RejoinCommandsDropped++;
            }
            else if (pipeline != transport.ControlReliable)
            {
                // Data on a pipeline that is neither the command stream nor reliable control ends
                // the attempt. With dead=false and no notice, the connection is queued for the
                // delayed close.
                EndRejoinWaiting(entry, "pipeline-inattendu", false, false);
                return false;
            }
            else if (!ReadRejoinWaitingControl(entry, ref reader, now, ref sendPending))
            {
                // ReadRejoinWaitingControl has already ended the attempt when it returns false, so
                // this only stops the drain.
                return false;
            }
        }
        // The queue is empty and the entry survived every event popped this call.
        return true;
    }

    /// <summary>
    /// Read one reliable control message from an admitted-waiting connection
    /// (false ends it). Acknowledgements, heartbeats and capabilities are
    /// absorbed, stale loaded acknowledgements and intents are ignored
    /// pre-authority, lobby trailers are tolerated, and anything else ends the
    /// attempt.
    /// </summary>
    bool ReadRejoinWaitingControl(PlayableOnlineRuntime.RejoinConnection entry, ref DataStreamReader reader, double now, ref bool sendPending)
    {
        // Out targets for the wire readers below; each is used only inside the branch that reads
        // it.
        PlayableOnlineQualityFeedbackV15 feedback = default(PlayableOnlineQualityFeedbackV15);

        uint capabilities = default(uint);
        string signature = default(string);
        ClientIntentCode code = default(ClientIntentCode);
        string summary = default(string);
        // A zero-length reliable message has no type byte to dispatch on.
        if (reader.Length < 1)
        {
            EndRejoinWaiting(entry, "controle-vide", false, false);
            return false;
        }
        byte messageType = reader.ReadByte();
        // Type 80 must carry a u32 nonce that TryReadExactUInt accepts and that is nonzero. The
        // same nonce is echoed as type 81. A back-pressured or failed echo still keeps the entry;
        // only a Sent result sets sendPending.
        if (messageType == 80)
        {
            uint heartbeatNonce;
            if (!TryReadExactUInt(ref reader, out heartbeatNonce) || heartbeatNonce == 0u)
            {
                EndRejoinWaiting(entry, "heartbeat-payload", false, false);
                return false;
            }
            entry.RuntimeTrafficObserved = true;
            if (SendRejoinUIntControl(entry.Connection, 81, heartbeatNonce, PlayableOnlineSendLane.ControlReliable)
                == JoinAdmissionSendResult.Sent)
            {
                sendPending = true;
            }
            return true;
        }
        if (messageType == 93)
        {
            // The remaining payload after the type byte must be exactly MaxEventsPerSnapshot bytes
            // long. It is checked before ReadUInt runs.
            if (reader.Length - reader.GetBytesRead() != MaxEventsPerSnapshot)
            {
                EndRejoinWaiting(entry, "server-heartbeat-ack-length", false, false);
                return false;
            }
            uint sequence = reader.ReadUInt();
            // The sequence must name a heartbeat that was sent and not yet acknowledged: above
            // LastHeartbeatAcknowledged and at most HeartbeatSequence. Example: heartbeats 1 to 5
            // sent and 3 acknowledged, so only 4 or 5 passes; a repeated 3, a 0 or a 6 ends the
            // attempt.
            if (!PlayableOnlineQualityFeedbackWireV15.TryRead(ref reader, out feedback)
                || sequence == 0u || sequence <= entry.LastHeartbeatAcknowledged || sequence > entry.HeartbeatSequence)
            {
                EndRejoinWaiting(entry, "server-heartbeat-ack-payload", false, false);
                return false;
            }
            // The acknowledgement goes into Telemetry, which CheckRejoinWaitingLiveness hands to
            // ResolveEffectivePeerTimeoutSeconds.
            entry.LastHeartbeatAcknowledged = sequence;
            entry.Telemetry.RecordHeartbeatAcknowledged(sequence, now);
            entry.QualityFeedback = feedback;
            entry.HasQualityFeedback = true;
            entry.QualityFeedbackReceivedAtSeconds = now;
            entry.RuntimeTrafficObserved = true;
            return true;
        }
        if (messageType == 96)
        {
            // Capabilities are accepted once. A second message 96, or one that
            // ClientCapabilitiesWireV28 cannot read, ends the attempt.
            if (entry.ClientCapabilitiesReceived || !ClientCapabilitiesWireV28.TryRead(ref reader, out capabilities, out signature))
            {
                EndRejoinWaiting(entry, "client-capabilities", false, false);
                return false;
            }
            entry.ClientCapabilities = capabilities;
            entry.ClientCapabilitiesReceived = true;
            entry.RuntimeTrafficObserved = true;
            return true;
        }
        if (messageType == 83)
        {
            /* Loaded acknowledgement from a connection still awaiting authority only. */
            uint acknowledged;
            // The acknowledged epoch must be nonzero and not ahead of levelEpoch. An epoch from
            // the future ends the attempt; a past epoch is only stale.
            if (!TryReadExactUInt(ref reader, out acknowledged) || acknowledged == 0u || acknowledged > levelEpoch)
            {
                EndRejoinWaiting(entry, "level-loaded-payload", false, false);
                return false;
            }
            entry.RuntimeTrafficObserved = true;
            // LoadedEpoch is set only when four things hold: the ack matches the current epoch,
            // this entry was invited at that epoch, message 82 already went out (stage 3), and the
            // ack is not a repeat. Example: levelEpoch 7, InvitedEpoch 7, stage 3 and an ack of 7
            // marks it loaded. An ack of 6, or of 7 while the entry is still at stage 2, is
            // counted as stale.
            if (acknowledged == levelEpoch && entry.InvitedEpoch == acknowledged && entry.InviteStage == 3
                && entry.LoadedEpoch != acknowledged)
            {
                entry.LoadedEpoch = acknowledged;
                // loadSeconds is measured from InvitedAtSeconds, which SendRejoinInvitation resets
                // when message 82 is sent.
                Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LEVEL_LOADED slot=" + entry.Seat
                       + " epoch=" + acknowledged + " loadSeconds=" + TelemetryNumber(now - entry.InvitedAtSeconds));
            }
            else
            {
                RejoinStaleAcksIgnored++;
            }
            return true;
        }
        if (messageType == 97)
        {
            /* Exactly one authority incarnation owns gameplay commands. */
            if (!ClientIntentWireV28.TryRead(ref reader, out code, out summary))
            {
                EndRejoinWaiting(entry, "client-intent", false, false);
                return false;
            }
            entry.RuntimeTrafficObserved = true;
            // Only Depart ends the attempt. Every other readable intent is counted in
            // RejoinIntentsIgnored and the entry stays.
            if (code == ClientIntentCode.Depart)
            {
                EndRejoinWaiting(entry, "depart-en-attente", false, false);
                return false;
            }
            RejoinIntentsIgnored++;
            return true;
        }
        if (messageType == 4)
        {
            /* One echo. */
            uint pingNonce;
            // Type 4 must carry a u32 nonce, echoed back as type 5. Unlike type 80, a zero nonce
            // is accepted here.
            if (!TryReadExactUInt(ref reader, out pingNonce))
            {
                EndRejoinWaiting(entry, "lobby-ping-payload", false, false);
                return false;
            }
            if (SendRejoinUIntControl(entry.Connection, 5, pingNonce,
                    PlayableOnlineSendLane.ControlReliable) == JoinAdmissionSendResult.Sent)
            {
                sendPending = true;
            }
            return true;
        }
        // Types 5, 15 and 9 through 13 are accepted without reading their payloads.
        if (messageType == 5
            || messageType == 15
            || (messageType >= 9 && messageType <= 13))
        {
            /* Lobby trailers queued before the invite. */
            RejoinLobbyTrailersTolerated++;
            return true;
        }
        // Any other type ends the attempt, with the type number written into the reason.
        EndRejoinWaiting(entry, "control-type-" + messageType, false, false);
        return false;
    }

    /// <summary>Silence and heartbeat-absence deadline for one waiting connection.</summary>
    void CheckRejoinWaitingLiveness(PlayableOnlineRuntime.RejoinConnection entry, double now)
    {
        // Grace is computed first because the effective timeout depends on whether the entry is
        // loading its level.
        bool invitee = IsRejoinInviteeInGrace(entry);
        double timeoutSeconds = ResolveEffectivePeerTimeoutSeconds(
            entry.Telemetry, entry.RuntimeTrafficObserved, invitee, false);
        bool expired;
        // Invitees in grace and entries that have never shown runtime traffic are judged by plain
        // silence since LastActivity. Others are judged by the LivenessDeadline armed from
        // LastActivity, which is clamped at zero.
        if (invitee || !entry.RuntimeTrafficObserved)
        {
            expired = now - entry.LastActivity >= timeoutSeconds;
        }
        else
        {
            // DeferRejoinInvitee resets LivenessDeadline to default, so a deferred entry is armed
            // afresh here.
            expired = entry.LivenessDeadline.Arm(
                      System.Math.Max(0.0, entry.LastActivity), timeoutSeconds) <= now;
        }
        if (expired)
        {
            // dead=true: a silent peer is disconnected quietly rather than sent a closing notice.
            EndRejoinWaiting(entry,
                             "activity-timeout silenceSeconds=" + TelemetryNumber(now - entry.LastActivity)
                             + " timeoutSeconds=" + TelemetryNumber(timeoutSeconds)
                             + " invited=" + (invitee ? 1 : 0),
                             true, false);
        }
    }

    /// <summary>True for the invitee whose level is loading in its grace.</summary>
    bool IsRejoinInviteeInGrace(PlayableOnlineRuntime.RejoinConnection entry)
    {
        // Stages 1, 2 and 3 all count once armed. Example: stage 3, InvitedEpoch 7, levelEpoch 7
        // and LoadedEpoch 0 is in grace. Grace ends once an ack of 7 sets LoadedEpoch, or once
        // levelEpoch moves to 8.
        return entry.InviteStage != 0 && entry.InvitedEpoch != 0u
               && entry.InvitedEpoch == levelEpoch
               && entry.LoadedEpoch != entry.InvitedEpoch;
    }

    /// <summary>
    /// The ONE ending of a parking attempt that was never promoted: record,
    /// release its count, and either disconnect quietly or close it after the
    /// notice. Counters are recorded before anything else.
    /// </summary>
    void EndRejoinWaiting(PlayableOnlineRuntime.RejoinConnection entry, string reason, bool dead, bool closedNotice)
    {
        // The IndexOf guard makes the ending one-shot. A second call for an entry already removed
        // returns before touching any counter or the transport.
        int removedAt = rejoinWaiting.IndexOf(entry);
        if (removedAt < 0)
        {
            return;
        }
        // Removal precedes the releases, so any later EndRejoinWaiting for this entry finds it
        // absent.
        rejoinWaiting.RemoveAt(removedAt);
        ReleaseRejoinAttempt(entry);
        ReleaseRejoinCount(entry, reason);
        RejoinWaitingEnded++;
        // counted is logged after ReleaseRejoinCount has already decremented
        // serverAdmittedWaitingCount.
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_WAITING_ENDED slot=" + entry.Seat + " reason=" + reason
               + " invitedEpoch=" + entry.InvitedEpoch + " loadedEpoch=" + entry.LoadedEpoch
               + " deferrals=" + entry.Deferrals
               + " notice=" + (closedNotice && entry.RuntimeTrafficObserved ? "attente-close" : "aucun")
               + " counted=" + serverAdmittedWaitingCount + " promoted=0");
        // Without a created transport and connection, only the bookkeeping above is done.
        if (transport == null || !transport.IsCreated || !entry.Connection.IsCreated)
        {
            return;
        }
        // Dead endings skip the closing queue entirely.
        if (dead)
        {
            DisconnectRejoinQuietly(entry.Connection);
            return;
        }
        // The close is queued 0.5 s ahead. The notice is sent only when the caller asked for it,
        // the peer has shown runtime traffic and no launch messages remain unsent. Reason keeps
        // only the FirstToken of reason.
        closingConnections.Add(new PlayableOnlineRuntime.ClosingConnection
        {
            Connection = entry.Connection,
            Slot = entry.Seat,
            NoticePending = closedNotice && entry.RuntimeTrafficObserved && entry.LaunchMessages == null,
            NoticeCode = ServerNoticeCode.Closing,
            RejoinRejection = false,
            DisconnectAtSeconds = Time.realtimeSinceStartupAsDouble + 0.5,
            Reason = "attente:" + FirstToken(reason)
        });
    }

    /// <summary>
    /// Give back this attempt's participation count to the empty-shutdown
    /// policy and let the shutdown check judge the room.
    /// </summary>
    void ReleaseRejoinCount(PlayableOnlineRuntime.RejoinConnection entry, string reason)
    {
        // Counted makes the release one-shot per entry. It is cleared before PeerLeft runs, so
        // even a throwing policy cannot release twice.
        if (!entry.Counted)
        {
            return;
        }
        entry.Counted = false;
        // The decrement is floored at zero.
        if (serverAdmittedWaitingCount > 0)
        {
            serverAdmittedWaitingCount--;
        }
        if (emptyShutdownPolicy != null)
        {
            bool released;
            try
            {
                // A throwing PeerLeft is reported and treated as released. The clamp error is not
                // also logged, and CheckShutdownCount still runs.
                released = emptyShutdownPolicy.PeerLeft();
            }
            catch (Exception exception)
            {
                ReportRejoinInternalFailure("extinction-peer-left", exception);
                released = true;
            }
            // PeerLeft returning false is logged as a count clamped at zero; nothing else changes.
            if (!released)
            {
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_EMPTY_SHUTDOWN_COUNT_CLAMPED slot=" + entry.Seat
                               + " reason=" + FirstToken(reason)
                               + " cause=compteur-deja-nul action=ecrete-a-zero");
            }
        }
        // Runs whether or not a policy exists.
        CheckShutdownCount("attente-close-" + entry.Seat);
    }

    /// <summary>
    /// Service admitted-but-waiting connections once per tick: end them when
    /// no match can be rejoined, finish pending launch packets, send
    /// invitations and deferral notices, and emit the liveness heartbeat
    /// schedule.
    /// </summary>
    void ServiceRejoinConnections(ref bool sendPending)
    {
        // Only a server with a created transport services waiting entries.
        if (!isServer || transport == null || !transport.IsCreated)
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // Unscaled frame time builds toward a 0.25 s heartbeat cadence, and the leftover seconds
        // are stored back for the next tick.
        PlayableOnlineElapsedCadenceStep rejoinHeartbeatCadence =
            PlayableOnlineElapsedCadenceScheduler.Schedule(
                rejoinHeartbeatAccumulator,
                Time.unscaledDeltaTime,
                0.25,
                1);
        rejoinHeartbeatAccumulator = (float)rejoinHeartbeatCadence.RemainingSeconds;
        // Decided once per tick, so every waiting entry shares the same heartbeat decision.
        bool heartbeatDue = rejoinHeartbeatCadence.EmissionCount > 0;
        // Read once before the loop, so every entry sees the same answer this tick.
        bool rejoinPossible = ServerRejoinPossible;
        // Iterates backwards because EndRejoinWaiting removes by index. Removing the current
        // element leaves the lower indices still to visit intact.
        for (int index = rejoinWaiting.Count - 1; index >= 0; index--)
        {
            // Skips an index left past the end when an earlier pass removed more than one entry.
            if (index >= rejoinWaiting.Count)
            {
                continue;
            }
            PlayableOnlineRuntime.RejoinConnection entry = rejoinWaiting[index];
            try
            {
                if (!rejoinPossible)
                {
                    /* There is no match here to rejoin: give the seat back,
                     * count and all. */
                    EndRejoinWaiting(entry, "match-plus-rejoignable", false, true);
                    continue;
                }
                // Pending launch messages come first. While any remain, or if sending them ended
                // the attempt, nothing else is sent to this entry this tick.
                if (entry.LaunchMessages != null)
                {
                    SendRejoinLaunchPacket(entry, ref sendPending);
                    if (entry.LaunchMessages != null || rejoinWaiting.IndexOf(entry) < 0)
                    {
                        continue;
                    }
                }
                // Invitations, notices and heartbeats wait until the peer has sent at least one
                // accepted runtime control message.
                if (!entry.RuntimeTrafficObserved)
                {
                    continue;
                }

                // Order matters: arm if a window opened, send the staged messages, then apply the
                // 60 s deferral. A deferral made in this pass then has its notice tried in the
                // same pass.
                MaybeArmLateRejoinInvitation(entry, now);
                // false means the attempt has already ended.
                if (!SendRejoinInvitation(entry, now, ref sendPending))
                {
                    continue;
                }
                MaybeDeferSilentInvitee(entry, now);
                if (entry.DeferNoticePending)
                {
                    JoinAdmissionSendResult noticeResult =
                        SendRejoinNotice(entry.Connection, ServerNoticeCode.RejoinDeferred);
                    // A back-pressured notice stays pending and is retried next tick. Any other
                    // unsent result ends the attempt as dead.
                    if (noticeResult == JoinAdmissionSendResult.Sent)
                    {
                        entry.DeferNoticePending = false;
                        ServerNoticesSent++;
                        sendPending = true;
                        Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_SENT slot=" + entry.Seat
                                  + " code=" + ServerNoticeWireV28.Label(ServerNoticeCode.RejoinDeferred)
                                  + " connection=attente");
                    }
                    else if (noticeResult != JoinAdmissionSendResult.BackPressure)
                    {
                        EndRejoinWaiting(entry, "avis-report-" + noticeResult, true, false);
                        continue;
                    }
                }
                if (heartbeatDue)
                {
                    // A deferred entry still gets heartbeats.
                    SendRejoinHeartbeat(entry, now, ref sendPending);
                }
            }
            catch (Exception exception)
            {
                /* One attempt's failure must not cost the whole tick, the
                 * other waiting attempts or authenticated play. */
                ReportRejoinInternalFailure("service-attente", exception);
                // dead=true: after an internal failure, the entry is dropped without a closing
                // notice.
                EndRejoinWaiting(entry, "defaillance-interne", true, false);
            }
        }
    }

    /// <summary>One waiting liveness heartbeat; exhaustion is a local verdict.</summary>
    void SendRejoinHeartbeat(PlayableOnlineRuntime.RejoinConnection entry, double now, ref bool sendPending)
    {
        // The sequence stops at uint.MaxValue instead of wrapping. A wrap to zero would make every
        // later type 93 acknowledgement fail the nonzero and range checks.
        if (entry.HeartbeatSequence == uint.MaxValue)
        {
            EndRejoinWaiting(entry, "heartbeat-sequence-epuisee", false, false);
            return;
        }
        // HeartbeatSequence advances only on Sent. A back-pressured heartbeat reuses the same
        // number next time, so acknowledgements can never name an unsent sequence.
        uint heartbeatSequence = entry.HeartbeatSequence + 1u;
        JoinAdmissionSendResult result = SendRejoinUIntControl(
            entry.Connection, 92,
            heartbeatSequence, PlayableOnlineSendLane.ControlReliable);
        if (result == JoinAdmissionSendResult.Sent)
        {
            entry.HeartbeatSequence = heartbeatSequence;
            entry.Telemetry.RecordHeartbeatSent(heartbeatSequence, now);
            sendPending = true;
        }
        else if (result == JoinAdmissionSendResult.SendFailure)
        {
            // BackPressure and RefusedBeforeSend leave the entry untouched.
            EndRejoinWaiting(entry, "heartbeat-injoignable", true, false);
        }
    }

    /// <summary>Send one reliable exact-u32 control message to a waiting connection.</summary>
    JoinAdmissionSendResult SendRejoinUIntControl(NetworkConnection connection, byte message, uint value, PlayableOnlineSendLane lane)
    {
        // Five bytes hold the type byte and the u32. The temporary buffer is disposed in finally
        // on every path, including a throwing send.
        NativeArray<byte> payload = new NativeArray<byte>(5, Allocator.Temp, NativeArrayOptions.ClearMemory);
        try
        {
            DataStreamWriter writer = new DataStreamWriter(payload);
            writer.WriteByte(message);
            writer.WriteUInt(value);
            // A failed write is reported as RefusedBeforeSend without reaching the transport.
            return writer.HasFailedWrites ? JoinAdmissionSendResult.RefusedBeforeSend : TrySendRejoinBytes(connection, payload, writer.Length, lane);
        }
        finally
        {
            payload.Dispose();
        }
    }

    /// <summary>Send one typed notice to a waiting connection.</summary>
    JoinAdmissionSendResult SendRejoinNotice(NetworkConnection connection, ServerNoticeCode code)
    {
        // Sized for the type byte and one notice code. A write that does not fit is refused before
        // sending.
        NativeArray<byte> payload = new NativeArray<byte>(2, Allocator.Temp, NativeArrayOptions.ClearMemory);
        try
        {
            DataStreamWriter writer = new DataStreamWriter(payload);
            if (!ServerNoticeWireV28.TryWrite(ref writer, code) || writer.HasFailedWrites)
            {
                return JoinAdmissionSendResult.RefusedBeforeSend;
            }
            return TrySendRejoinBytes(connection, payload, writer.Length, PlayableOnlineSendLane.Dead);
        }
        finally
        {
            payload.Dispose();
        }
    }

    /// <summary>
    /// Whether the server currently owes a late rejoiner a level: only the
    /// current level load of round two or later, before its round start was
    /// broadcast. Manche 1 never, a rematch never, a closed match never.
    /// </summary>
    bool IsRejoinInvitationOpen(uint epoch)
    {
        // Example: levelEpoch 7 with a pending load of epoch 7 in round 3, no round start queued
        // or broadcast for 7, and no rematch gives an open window. Round 1, a broadcast round
        // start for 7, or a nonzero rematchEpoch closes it.
        return isServer && ServerRejoinPossible && epoch != 0u
               && epoch == levelEpoch
               && pendingClientLevelLoad.Epoch == epoch
               && pendingClientLevelLoad.RoundNumber >= 2
               && !roundStartBroadcastPending
               && lastRoundStartBroadcastEpoch != epoch
               && rematchEpoch == 0u
               && !inRematchLobby;
    }

    /// <summary>
    /// Arm every waiting connection for invitation at the current level epoch
    /// when the invitation window is open.
    /// </summary>
    void ArmRejoinInvitations(string site)
    {
        if (!isServer || rejoinWaiting.Count == 0)
        {
            return;
        }
        // The logged reason names round one whenever RoundNumber is below 2, and the generic label
        // for every other closed condition.
        if (!IsRejoinInvitationOpen(levelEpoch))
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITATIONS_SKIPPED site=" + site
                      + " epoch=" + levelEpoch + " round=" + pendingClientLevelLoad.RoundNumber
                      + " waiting=" + rejoinWaiting.Count
                      + " rematchEpoch=" + rematchEpoch
                      + " reason=" + (pendingClientLevelLoad.RoundNumber < 2 ? "manche-1-jamais" : "match-plus-rejoignable"));
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        int armed = 0;
        // Arms every waiting entry unconditionally, including ones mid-invitation or deferred at
        // this epoch. This differs from MaybeArmLateRejoinInvitation, and it also resets their
        // InvitedAtSeconds.
        for (int index = 0; index < rejoinWaiting.Count; index++)
        {
            ArmRejoinInvitation(rejoinWaiting[index], now);
            armed++;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITATIONS_ARMED site=" + site + " epoch=" + levelEpoch
                  + " round=" + pendingClientLevelLoad.RoundNumber + " invitees=" + armed);
    }

    /// <summary>Send and flush pending rejoin invitations before a heavy load.</summary>
    void FlushRejoinInvitationsBeforeHeavyLoad()
    {
        if (!isServer || rejoinWaiting.Count == 0 || transport == null || !transport.IsCreated)
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        bool pending = false;
        // Backwards for the same reason as ServiceRejoinConnections: a failed send removes the
        // entry by index.
        for (int index = rejoinWaiting.Count - 1; index >= 0; index--)
        {
            if (index >= rejoinWaiting.Count)
            {
                continue;
            }
            PlayableOnlineRuntime.RejoinConnection entry = rejoinWaiting[index];
            // Same gates as the service loop: no invitation before runtime traffic or while launch
            // messages are pending.
            if (!entry.RuntimeTrafficObserved || entry.LaunchMessages != null)
            {
                continue;
            }
            try
            {
                // The return value is not needed; an ended attempt has already removed itself.
                SendRejoinInvitation(entry, now, ref pending);
            }
            catch (Exception exception)
            {
                ReportRejoinInternalFailure("invitation-anticipee", exception);
                EndRejoinWaiting(entry, "defaillance-interne", true, false);
            }
        }
        if (pending)
        {
            try
            {
                // Flushes only when something was queued. A flush failure is reported, not
                // rethrown.
                transport.FlushSend();
            }
            catch (Exception exception)
            {
                ReportRejoinInternalFailure("invitation-anticipee-flush", exception);
            }
        }
    }

    /// <summary>Arm an admitted joint for invitation at this level epoch.</summary>
    void ArmRejoinInvitation(PlayableOnlineRuntime.RejoinConnection entry, double now)
    {
        // Stage 1 makes SendRejoinInvitation start with message 99. Clearing DeferNoticePending
        // drops any deferral notice still owed.
        entry.InvitedEpoch = levelEpoch;
        entry.InviteStage = 1;
        entry.InvitedAtSeconds = now;
        entry.DeferNoticePending = false;
    }

    /// <summary>
    /// A connection that is not mid-invitation arms here once an invitation
    /// window is open, unless it was deferred at this very epoch while other
    /// peers are still connected.
    /// </summary>
    void MaybeArmLateRejoinInvitation(PlayableOnlineRuntime.RejoinConnection entry, double now)
    {
        // Only idle entries arm here, and only while IsRejoinInvitationOpen holds for the current
        // epoch.
        if (entry.InviteStage != 0 || !IsRejoinInvitationOpen(levelEpoch))
        {
            return;
        }
        // An entry deferred at this epoch stays idle while any peer is connected. Once none are,
        // it may be re-invited at the same epoch.
        if (entry.DeferredEpoch == levelEpoch && SafeConnectedSlotMask() != 0)
        {
            return;
        }
        ArmRejoinInvitation(entry, now);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITATION_LATE slot=" + entry.Seat
                  + " epoch=" + levelEpoch + " round=" + pendingClientLevelLoad.RoundNumber);
    }

    /// <summary>
    /// Send the invitation messages for a waiting connection whose turn has
    /// come: 99 (RejoinInvite) first, then 82 (level load). True keeps the
    /// entry (sent, back-pressured or nothing to do); false means the attempt
    /// was ended.
    /// </summary>
    bool SendRejoinInvitation(PlayableOnlineRuntime.RejoinConnection entry, double now, ref bool sendPending)
    {
        // Stage 0 has nothing to send; stage 3 has already sent both messages.
        if (entry.InviteStage == 0 || entry.InviteStage == 3)
        {
            return true;
        }
        // Checked against the entry's own InvitedEpoch, so a level change since arming closes the
        // window for it.
        if (!IsRejoinInvitationOpen(entry.InvitedEpoch))
        {
            /* The invitation window closed before it could be completed:
             * defer if 99 already went out, otherwise return to idle. */
            if (entry.InviteStage == 2)
            {
                // At stage 2 the peer has already received 99, so DeferRejoinInvitee records a
                // notice as owed.
                DeferRejoinInvitee(entry, entry.InvitedEpoch, "phase-close-avant-82");
            }
            else
            {
                entry.InviteStage = 0;
                entry.InvitedEpoch = 0u;
            }
            return true;
        }
        // Message 99 is sent only from stage 1. A later tick that resumes at stage 2 after 82 was
        // back-pressured goes straight to 82 without resending 99.
        if (entry.InviteStage == 1)
        {
            JoinAdmissionSendResult invite = SendRejoinInviteMessage(entry);
            if (invite == JoinAdmissionSendResult.BackPressure)
            {
                return true;
            }
            if (invite != JoinAdmissionSendResult.Sent)
            {
                /* No 99 means no 82 either. */
                EndRejoinWaiting(entry, "invitation-99-" + invite, invite == JoinAdmissionSendResult.SendFailure, false);
                return false;
            }
            entry.InviteStage = 2;
            sendPending = true;
        }
        JoinAdmissionSendResult loadResult = SendRejoinLevelLoadMessage(entry);
        if (loadResult == JoinAdmissionSendResult.BackPressure)
        {
            return true;
        }
        if (loadResult != JoinAdmissionSendResult.Sent)
        {
            // As with 99, only a transport send failure drops the link at once.
            EndRejoinWaiting(entry, "invitation-82-" + loadResult, loadResult == JoinAdmissionSendResult.SendFailure, false);
            return false;
        }
        entry.InviteStage = 3;
        // Resetting InvitedAtSeconds makes both the 60 s silence deferral and the logged
        // loadSeconds count from when 82 went out.
        entry.InvitedAtSeconds = now;
        sendPending = true;
        RejoinInvitationsSent++;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITED slot=" + entry.Seat + " epoch=" + entry.InvitedEpoch
                  + " round=" + pendingClientLevelLoad.RoundNumber
                  + " mapId=" + pendingClientLevelLoad.MapId
                  + " botMask=" + botControlledMask
                  + " deferrals=" + entry.Deferrals);
        return true;
    }

    /// <summary>Message 99 (RejoinInvite), verified through its wire truth table.</summary>
    JoinAdmissionSendResult SendRejoinInviteMessage(PlayableOnlineRuntime.RejoinConnection entry)
    {
        // The frame is captured per invitation, so scores and winner reflect the moment of
        // sending.
        PlayableOnlineMatchFrame frame = CaptureRejoinMatchFrame();
        int slotCount = ActorCount;
        RejoinInviteV28 invite = new RejoinInviteV28
        {
            RoundNumber = pendingClientLevelLoad.RoundNumber,
            Epoch = entry.InvitedEpoch,
            RematchEpoch = rematchEpoch,
            BotMask = botControlledMask,
            WinnerSlot = frame.WinnerSlot >= 0 && frame.WinnerSlot < slotCount ? frame.WinnerSlot : -1,
            PackedScores = new int[slotCount]
        };
        for (int slot = 0; slot < slotCount; slot++)
        {
            // Each slot's score, suicides and team kills are packed together with clamping.
            invite.PackedScores[slot] = PlayableOnlineSnapshotWireV28.PackScoreClamped(
                frame.GetScore(slot), frame.GetSuicides(slot), frame.GetTeamKills(slot));
        }
        // Validation runs before any buffer is allocated. A non-null description refuses the send
        // and ends the attempt through the caller.
        string shapeIssue = RejoinInviteWireV28.DescribeViolation(ref invite, slotCount);
        if (shapeIssue != null)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITE_REFUSED slot=" + entry.Seat
                           + " cause=" + shapeIssue + " action=attente-close session=continuing");
            return JoinAdmissionSendResult.RefusedBeforeSend;
        }
        // The buffer is sized exactly by MessageBytes for this slot count.
        NativeArray<byte> payload = new NativeArray<byte>(
            RejoinInviteWireV28.MessageBytes(slotCount),
            Allocator.Temp, NativeArrayOptions.ClearMemory);
        try
        {
            DataStreamWriter writer = new DataStreamWriter(payload);
            if (!RejoinInviteWireV28.TryWrite(ref writer, ref invite, slotCount) || writer.HasFailedWrites)
            {
                return JoinAdmissionSendResult.RefusedBeforeSend;
            }
            return TrySendRejoinBytes(entry.Connection, payload, writer.Length, PlayableOnlineSendLane.Dead);
        }
        finally
        {
            payload.Dispose();
        }
    }

    /// <summary>Message 82 (PlayableOnlineLevelTransition) addressed at the invitee's seat.</summary>
    JoinAdmissionSendResult SendRejoinLevelLoadMessage(PlayableOnlineRuntime.RejoinConnection entry)
    {
        PlayableOnlineLevelTransitionFrameV15 frame = new PlayableOnlineLevelTransitionFrameV15
        {
            Epoch = pendingClientLevelLoad.Epoch,
            RoundNumber = pendingClientLevelLoad.RoundNumber,
            MapId = pendingClientLevelLoad.MapId,
            RoundSeed = pendingClientLevelLoad.RoundSeed
        };
        // Fixed 14-byte buffer. If Write needs more, HasFailedWrites turns that into
        // RefusedBeforeSend.
        NativeArray<byte> payload = new NativeArray<byte>(14, Allocator.Temp, NativeArrayOptions.ClearMemory);
        try
        {
            DataStreamWriter writer = new DataStreamWriter(payload);
            PlayableOnlineLevelTransitionWireV15.Write(ref writer, in frame);
            if (writer.HasFailedWrites)
            {
                return JoinAdmissionSendResult.RefusedBeforeSend;
            }
            return TrySendRejoinBytes(entry.Connection, payload, writer.Length, PlayableOnlineSendLane.Dead);
        }
        finally
        {
            payload.Dispose();
        }
    }

    /// <summary>Live match truth for the 99 payload; a frozen frame would lie about scores and the result of the round being joined.</summary>
    PlayableOnlineMatchFrame CaptureRejoinMatchFrame()
    {
        // Without a GameManager, or when capture throws, a minimal frame is built below.
        if (Singleton<GameManager>.InstanceExists)
        {
            try
            {
                return CaptureMatchFrame(Singleton<GameManager>.Instance);
            }
            catch (Exception exception)
            {
                ReportRejoinInternalFailure("bloc-de-match", exception);
            }
        }
        // The fallback carries no winner (-1) and no scores, only the round and the latest event
        // ids.
        return new PlayableOnlineMatchFrame
        {
            RoundNumber = pendingClientLevelLoad.RoundNumber,
            WinnerSlot = -1,
            LatestEventId = eventJournal != null ? eventJournal.LatestEventId : 0u,
            LatestCriticalEventId = latestCriticalEventId
        };
    }

    /// <summary>Defer an invitee that has not acknowledged its level load within 60 seconds.</summary>
    void MaybeDeferSilentInvitee(PlayableOnlineRuntime.RejoinConnection entry, double now)
    {
        // Example: InvitedAtSeconds 100 and still unloaded at now 161 is deferred; at now 159 the
        // entry is kept. Entries below stage 3 are never deferred here.
        if (entry.InviteStage != 3 || entry.LoadedEpoch == entry.InvitedEpoch || now - entry.InvitedAtSeconds < 60.0)
        {
            return;
        }
        DeferRejoinInvitee(entry, entry.InvitedEpoch, "accuse-absent-60s");
    }

    /// <summary>
    /// Withdraw an invitation while keeping the connection; a notice is owed
    /// when the invite message already went out.
    /// </summary>
    void DeferRejoinInvitee(PlayableOnlineRuntime.RejoinConnection entry, uint epoch, string reason)
    {
        // The notice flag must be taken before the stage is reset, since it depends on 99 having
        // gone out.
        bool noticeOwed = entry.InviteStage >= 2;
        entry.InviteStage = 0;
        entry.InvitedEpoch = 0u;
        // DeferredEpoch lets MaybeArmLateRejoinInvitation hold this entry back at the same epoch.
        entry.DeferredEpoch = epoch;
        entry.Deferrals++;
        entry.DeferNoticePending = noticeOwed;
        // The liveness deadline is reset so the next check arms a fresh one.
        entry.LivenessDeadline = default(PlayableOnlinePeerLivenessDeadline);
        RejoinDeferrals++;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_DEFERRED slot=" + entry.Seat + " epoch=" + epoch
                  + " reason=" + reason + " deferrals=" + entry.Deferrals
                  + " notice=" + (noticeOwed ? "retour-reporte" : "aucun") + " connection=gardee");
    }

    /// <summary>
    /// Barrier verdict for the start of the round at this epoch, from the
    /// invitees still loading and the loaded invitees ready for promotion.
    /// </summary>
    public OnlineReturneeBarrierVerdict ServerResolveReturneeBarrier(uint epoch)
    {
        // A server that is not running reports Proceed and holds nothing.
        if (!initialized || failed || !isServer || serverPeers == null)
        {
            return OnlineReturneeBarrierVerdict.Proceed;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // The timestamp is stamped only on the first call for a new epoch. Later calls keep it and
        // pass it on as returneeBarrierOthersReadyAtSeconds.
        if (returneeBarrierEpoch != epoch)
        {
            returneeBarrierEpoch = epoch;
            returneeBarrierOthersReadyAtSeconds = now;
        }
        int loading = 0;
        int promotable = 0;
        int maxDeferrals = 0;
        for (int index = 0; index < rejoinWaiting.Count; index++)
        {
            PlayableOnlineRuntime.RejoinConnection entry = rejoinWaiting[index];
            // When epoch is 0 or not the current level, nothing is counted, and the policy sees
            // zero loading and zero promotable.
            if (epoch == 0u || epoch != levelEpoch || entry.InvitedEpoch != epoch || entry.InviteStage == 0)
            {
                continue;
            }
            if (entry.LoadedEpoch == epoch)
            {
                // A loaded invitee counts as promotable only if VerifyInviteePromotion returns no
                // refusal.
                if (VerifyInviteePromotion(entry, epoch, now) == null)
                {
                    promotable++;
                }
            }
            else
            {
                // Loading includes stages 1 and 2 as well as stage 3 without an ack. The highest
                // deferral count among them is passed on.
                loading++;
                maxDeferrals = Math.Max(maxDeferrals, entry.Deferrals);
            }
        }
        // The constants 15.0 and 3.0 go to the policy beside levelLoadStartedAtSeconds and the
        // barrier timestamp.
        return OnlineRejoinAdmissionPolicy.ResolveRoundStart(
            SafeConnectedSlotMask() != 0, serverParked, loading, promotable, now,
            levelLoadStartedAtSeconds, 15.0, returneeBarrierOthersReadyAtSeconds, 3.0, maxDeferrals);
    }

    /// <summary>Whether the round start may be held for this verdict.</summary>
    public bool ServerMayHoldRoundStart(OnlineReturneeBarrierVerdict verdict)
    {
        if (!initialized || failed || !isServer || serverPeers == null)
        {
            return false;
        }
        if (verdict == OnlineReturneeBarrierVerdict.Hold)
        {
            return true;
        }
        // Apart from a Hold verdict, the start may be held only while the match is live and no
        // peer is connected.
        return ServerMatchLive && SafeConnectedSlotMask() == 0;
    }

    /// <summary>True while connected peers have not all loaded this epoch.</summary>
    public bool ServerConnectedBarrierMoved(uint epoch)
    {
        return initialized && !failed && isServer && serverPeers != null
               && SafeConnectedSlotMask() != 0 && !ServerAllClientsLoaded(epoch);
    }

    /// <summary>True when the live match has no connected peer and only waiting returnees.</summary>
    public bool ServerAwaitsOnlyReturnees
    {
        get
        {
            return initialized && !failed && isServer && serverPeers != null
                   && rejoinWaiting.Count > 0 && ServerMatchLive && SafeConnectedSlotMask() == 0;
        }
    }

    /// <summary>Bit mask of the slots held by connected peers.</summary>
    byte SafeConnectedSlotMask()
    {
        byte mask = 0;
        if (serverPeers == null)
        {
            return mask;
        }
        for (int index = 0; index < serverPeers.Length; index++)
        {
            PlayableOnlineRuntime.ServerPeer peer = serverPeers[index];
            // Only slots 0 to 7 fit in the byte mask; other slot values are left out.
            if (peer != null && peer.Connected && peer.Slot >= 0 && peer.Slot < 8)
            {
                mask |= (byte)(1 << peer.Slot);
            }
        }
        return mask;
    }

    /// <summary>
    /// Promote every invitee of this epoch that passes verification; the
    /// others are deferred, and a failure closes or releases the attempt.
    /// </summary>
    void PromoteLoadedInvitees(uint epoch)
    {
        if (!isServer || serverPeers == null || rejoinWaiting.Count == 0)
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // Iterates a copy because deferral, promotion and endings change rejoinWaiting. The
        // IndexOf check skips entries that left the list earlier in this loop.
        foreach (PlayableOnlineRuntime.RejoinConnection entry in rejoinWaiting.ToArray())
        {
            if (entry.InvitedEpoch != epoch || entry.InviteStage == 0 || rejoinWaiting.IndexOf(entry) < 0)
            {
                continue;
            }
            try
            {
                // InjectPromotionFault("V-leve") forces the exception path below; "V" forces a
                // refusal.
                if (InjectPromotionFault("V-leve"))
                {
                    throw new InvalidOperationException("panne-injectee-V-leve");
                }
                string refusal = InjectPromotionFault("V") ? "panne-injectee-V" : VerifyInviteePromotion(entry, epoch, now);
                if (refusal != null)
                {
                    // A refused invitee is deferred, not ended; it keeps its connection.
                    DeferRejoinInvitee(entry, epoch, "promotion-" + refusal);
                    continue;
                }
                CommitInviteePromotion(entry, epoch, now);
            }
            catch (Exception exception)
            {
                ReportRejoinInternalFailure("promotion", exception);
                RejoinPromotionFailures++;
                // The seat is bounds-checked before indexing serverPeers.
                PlayableOnlineRuntime.ServerPeer peer = entry.Seat >= 0 && entry.Seat < serverPeers.Length ? serverPeers[entry.Seat] : null;
                // Three outcomes. An entry still waiting is deferred. An entry whose seat peer is
                // connected on this same connection gets a fail-close request. Anything else is
                // released and disconnected quietly.
                if (rejoinWaiting.IndexOf(entry) >= 0)
                {
                    DeferRejoinInvitee(entry, epoch, "promotion-exception");
                }
                else if (peer != null && peer.Connected && peer.Connection == entry.Connection)
                {
                    RequestPromotionFailClose(peer, "promotion-exception");
                }
                else
                {
                    ReleaseRejoinAttempt(entry);
                    ReleaseRejoinCount(entry, "promotion-interrompue");
                    DisconnectRejoinQuietly(entry.Connection);
                }
            }
        }
    }
}
