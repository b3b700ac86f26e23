/*
 * Runs the host's per-frame seat presence work for an online match: offering and settling a solo
 * victory when one human is left, queuing and sending small server notices, giving idle humans'
 * seats to a bot and handing them back, tracking round credit for seats that return, reporting
 * roster and seat-left events, and taking in rejoin connections through a handshake.
 * ServerUpdatePresence fixes the order each frame: parking, then the victory offer, then
 * inactivity, then releasing idle seats in the rematch lobby, then the round-close request.
 * Notices are queued per peer (at most four) and SendPendingServerNotices sends at most one queue
 * head per peer per call. Seat states live in shared byte masks indexed by slot, so slots must
 * stay below 8.
 */
using System;
using System.Collections.Generic;
using static Actor;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
  /// <summary>
  /// A claim is taken only from the slot currently holding the offer, while rejoin is still
  /// possible and no winner is pending; any other claim is logged (only when ShouldLogIntent
  /// allows) and leaves the offer untouched.
  /// </summary>
  private void HandleVictoryClaim(ServerPeer peer)
  {
    if (victoryOfferSlot != peer.Slot || !ServerRejoinPossible ||
        pendingSingleHumanWinnerSlot >= 0)
    {
      if (ShouldLogIntent(peer))
      {
        Debug.Log(
          "[SOLVEDEXNet] PLAYABLE_VICTORY_CLAIM_IGNORED slot=" + peer.Slot +
          " offerSlot=" + victoryOfferSlot + " matchLive=" + (ServerMatchLive ? 1 : 0) +
          " reason=aucune-offre-en-cours");
      }
      return;
    }
    int connectedHumans = 0;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      if (serverPeers[i].Connected && IsHumanSeat(serverPeers[i]))
      {
        connectedHumans++;
      }
    }
    // The offer condition is checked again at acceptance: if a second human has reconnected, or
    // the claimant has dropped, the offer is withdrawn with a notice instead of being honoured.
    if (connectedHumans != 1 || !peer.Connected)
    {
      WithdrawVictoryOffer("condition-tombee-a-l-acceptation");
      Debug.Log(
        "[SOLVEDEXNet] PLAYABLE_VICTORY_CLAIM_IGNORED slot=" + peer.Slot +
        " reason=plus-un-seul-humain-connecte connectedHumans=" + connectedHumans);
      return;
    }
    // Re-derive the departed slot at acceptance: the one human seat not
    // connected now. If no such seat remains, or the match has already
    // registered a decision, the claim is ignored exactly like the others
    // above.
    int departedSlot = -1;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer candidate = serverPeers[i];
      if (candidate == peer || !IsHumanSeat(candidate)) continue;
      if (!candidate.Connected) { departedSlot = candidate.Slot; break; }
    }
    // The offer is consumed here without a withdrawal notice, so an ignored claim below leaves no
    // open offer; UpdateVictoryOffer can offer again on a later frame if the policy still finds it
    // due.
    victoryOfferSlot = -1;
    if (MatchAlreadyDecidedForDeparture() || departedSlot < 0)
    {
      Debug.Log(
        "[SOLVEDEXNet] PLAYABLE_VICTORY_CLAIM_IGNORED slot=" + peer.Slot +
        " reason=" + (departedSlot < 0 ? "aucun-siege-perdu" : "match-deja-decide"));
      return;
    }
    // These three fields record the decision; the accepted flag and pending winner slot also stop
    // UpdateVictoryOffer from ever marking a new offer due.
    victoryOfferAccepted = true;
    pendingSingleHumanWinnerSlot = peer.Slot;
    singleHumanTerminalDepartedSlot = departedSlot;
    VictoryClaimsAccepted++;
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_VICTORY_CLAIMED slot=" + peer.Slot + " departedSlot=" + departedSlot +
      " path=fin-mono-humain-hors-pompe");
  }
  /// <summary>
  /// Recomputed every frame: finds the connected human (humanIndex ends up as the last connected
  /// human slot found), measures how long ago the most recent other human seat was lost, and asks
  /// the presence policy whether an offer is due. Example: now = 100 with other seats lost at 40
  /// and 70 gives newestOtherLoss = 70 and losingSeconds = 30, compared against
  /// presenceVictoryOfferDelaySeconds.
  /// </summary>
  private void UpdateVictoryOffer(double now)
  {
    bool rejoinPossible = ServerRejoinPossible;
    int connectedHumans = 0;
    int humanIndex = -1;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer peer = serverPeers[i];
      if (peer.Connected && IsHumanSeat(peer))
      {
        connectedHumans++;
        humanIndex = peer.Slot;
      }
    }

    int otherHumanSeats = 0;
    int activeOtherHumanSeats = 0;
    double newestOtherLoss = double.NaN;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer peer = serverPeers[i];
      if (peer.Slot == humanIndex || !IsHumanSeat(peer)) continue;
      otherHumanSeats++;
      // Only seats in NotPresent or Suspended presence count toward activeOtherHumanSeats and the
      // loss time; other human seats are counted only in otherHumanSeats.
      if (peer.Presence == OnlineSeatPresence.NotPresent ||
          peer.Presence == OnlineSeatPresence.Suspended)
      {
        activeOtherHumanSeats++;
        if (double.IsNaN(newestOtherLoss) || peer.NotPresentSinceSeconds > newestOtherLoss)
          newestOtherLoss = peer.NotPresentSinceSeconds;
      }
    }

    double losingSeconds = double.NaN;
    // Stays NaN when no other seat has been lost, and the policy receives it as such.
    if (!double.IsNaN(newestOtherLoss)) losingSeconds = now - newestOtherLoss;
    bool due = !victoryOfferAccepted &&
      pendingSingleHumanWinnerSlot < 0 &&
      humanIndex >= 0 &&
      OnlineSeatPresencePolicy.IsVictoryOfferDue(
        rejoinPossible,
        connectedHumans,
        otherHumanSeats,
        activeOtherHumanSeats,
        losingSeconds,
        presenceVictoryOfferDelaySeconds,
        personaSeatMask != 0);
    if (due)
    {
      // An offer already open for the same slot is left alone, so the notice and counter fire once
      // per offer, not once per frame.
      if (victoryOfferSlot != humanIndex)
      {
        // Un seul destinataire possible à l'époque : remplacer l'offre ferme
        // la précédente, avec une trace.
        if (victoryOfferSlot >= 0) WithdrawVictoryOffer("offert-change");
        victoryOfferSlot = humanIndex;
        VictoryOffersMade++;
        QueueServerNotice(serverPeers[humanIndex], ServerNoticeCode.VictoryOffered);
        Debug.Log(
          "[SOLVEDEXNet] PLAYABLE_VICTORY_OFFERED slot=" + humanIndex +
          " otherHumanSeats=" + otherHumanSeats +
          " sinceLastLossSeconds=" + TelemetryNumber(now - newestOtherLoss) +
          " delaySeconds=" + TelemetryNumber(presenceVictoryOfferDelaySeconds));
      }
    }
    else if (victoryOfferSlot >= 0)
    {
      // Any open offer that is no longer due is withdrawn; the reason tells apart the rejoin
      // window closing from the other conditions dropping.
      WithdrawVictoryOffer(rejoinPossible
        ? "condition-tombee"
        : "match-plus-rejoignable");
    }
  }
  private void WithdrawVictoryOffer(string reason)
  {
    // The field is cleared before the bounds check, so calling this with no open offer (-1) just
    // returns without logging.
    int slot = victoryOfferSlot;
    victoryOfferSlot = -1;
    if (slot < 0 || slot >= serverPeers.Length) return;
    ServerPeer peer = serverPeers[slot];
    if (peer.Connected) QueueServerNotice(peer, ServerNoticeCode.VictoryWithdrawn);
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_VICTORY_OFFER_WITHDRAWN slot=" + slot + " reason=" + reason +
      " notice=" + (peer.Connected ? 1 : 0));
  }
  /// <summary>
  /// Each peer holds at most four pending notices in arrival order; a fifth is dropped with a
  /// warning and the ones already queued are kept. Disconnected or null peers get nothing queued.
  /// </summary>
  private void QueueServerNotice(ServerPeer peer, ServerNoticeCode code)
  {
    if (peer == null || !peer.Connected) return;
    if (peer.PendingNoticeCount >= 4)
    {
      Debug.LogWarning(
        "[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_DROPPED slot=" + peer.Slot +
        " code=" + ServerNoticeWireV28.Label(code) + " cause=file-pleine");
      return;
    }
    peer.PendingNotices[peer.PendingNoticeCount++] = code;
  }
  /// <summary>
  /// Only the head notice of each peer is tried per call. A disconnected peer's queue is emptied,
  /// and a peer not yet accepting runtime traffic keeps its queue for later. NeedsSessionCycle at
  /// begin or end keeps the head for a retry; any other non-send outcome drops it and moves to the
  /// next one.
  /// </summary>
  private void SendPendingServerNotices(ref bool sendPending)
  {
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer peer = serverPeers[i];
      if (peer.PendingNoticeCount == 0) continue;
      if (!peer.Connected) { peer.PendingNoticeCount = 0; continue; }
      if (!AcceptsRuntimeTraffic(peer)) continue;
      ServerNoticeCode code = peer.PendingNotices[0];
      DataStreamWriter sendWriter;
      int beginStatus = transport.BeginSendControlReliable(peer.Connection, out sendWriter);
      PlayableOnlineSendDisposition disposition =
        PlayableOnlineBackpressurePolicy.ResolveBegin(
          PlayableOnlineSendLane.ServerNoticeReliable, beginStatus);
      if (disposition == PlayableOnlineSendDisposition.NeedsSessionCycle) continue;
      if (disposition != PlayableOnlineSendDisposition.SendMessage)
      {
        DropHeadServerNotice(peer, disposition, beginStatus, "begin");
        continue;
      }
      // A failed encoding must abort the begun send so the writer is released before the head is
      // dropped; the status is reported as 0 because the transport gave none.
      if (!ServerNoticeWireV28.TryWrite(ref sendWriter, code) || sendWriter.HasFailedWrites)
      {
        transport.AbortSend(sendWriter);
        DropHeadServerNotice(peer, PlayableOnlineSendDisposition.DropUnsubmittedMessage, 0,
          "write");
        continue;
      }
      int endStatus = transport.EndSend(sendWriter);
      PlayableOnlineSendDisposition sendDisposition =
        PlayableOnlineBackpressurePolicy.ResolveEnd(
          PlayableOnlineSendLane.ServerNoticeReliable, endStatus);
      if (sendDisposition == PlayableOnlineSendDisposition.NeedsSessionCycle) continue;
      if (sendDisposition != PlayableOnlineSendDisposition.SendMessage)
      {
        DropHeadServerNotice(peer, sendDisposition, endStatus, "end");
        continue;
      }
      ShiftServerNotices(peer);
      ServerNoticesSent++;
      // Marks that the transport has queued data, for the caller to flush.
      sendPending = true;
      Debug.Log(
        "[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_SENT slot=" + peer.Slot +
        " code=" + ServerNoticeWireV28.Label(code));
    }
  }
  /// <summary>
  /// A LocalSendContractDefect goes first to TryAbsorbPeerScopedSendFailure; the session keeps
  /// running in every case. The log reads the head code before ShiftServerNotices removes it, so
  /// the order of these two steps matters.
  /// </summary>
  private void DropHeadServerNotice(
    ServerPeer peer,
    PlayableOnlineSendDisposition disposition,
    int status,
    string stage)
  {
    if (disposition == PlayableOnlineSendDisposition.LocalSendContractDefect)
    {
      TryAbsorbPeerScopedSendFailure(
        peer.Slot,
        PlayableOnlineSendLane.ServerNoticeReliable,
        stage,
        status);
    }
    Debug.LogWarning(
      "[SOLVEDEXNet] PLAYABLE_SERVER_NOTICE_DROPPED slot=" + peer.Slot +
      " code=" + ServerNoticeWireV28.Label(peer.PendingNotices[0]) +
      " stage=" + stage + " disposition=" + disposition +
      " status=" + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status) +
      " session=continuing");
    ShiftServerNotices(peer);
  }
  /// <summary>
  /// Removes the head by moving each later entry down one place. Example: [A, B, C] with count 3
  /// becomes [B, C, C] with count 2; the leftover copy lies beyond the count and is never read. An
  /// empty queue stays at zero.
  /// </summary>
  private static void ShiftServerNotices(ServerPeer peer)
  {
    for (int i = 1; i < peer.PendingNoticeCount; i++)
    {
      peer.PendingNotices[i - 1] = peer.PendingNotices[i];
    }
    if (peer.PendingNoticeCount > 0) peer.PendingNoticeCount--;
  }
  private void ServerUpdatePresence()
  {
    if (serverPeers == null) return;
    double now = Time.realtimeSinceStartupAsDouble;
    bool matchLive = ServerMatchLive;
    // Parking is settled first, before the offer and inactivity budgets run.
    SetServerParked(OnlineSeatPresencePolicy.ShouldPark(matchLive, ParkingCountedEntries()));
    UpdateVictoryOffer(now);
    UpdateSeatInactivity(now);
    ReleaseInactiveBotsForRematchLobby(false);
    // Counts as suspended only while the last seen game state is Playing; once it leaves Playing,
    // the close-request flag below is cleared so a later round can ask again.
    bool hostSuspended = previousGameState == GameManager.GameState.Playing;
    if (!serverRoundCloseRequested &&
        OnlineSeatPresencePolicy.ShouldCloseRoundForReturnee(
          matchLive, hostSuspended, ConnectedCount(), serverAdmittedWaitingCount))
    {
      serverRoundCloseRequested =
        Singleton<GameManager>.InstanceExists &&
        Singleton<GameManager>.Instance
          .TryRequestPlayableOnlineRoundCloseWithoutCredit();
      if (serverRoundCloseRequested)
      {
        // On succès la manche se ferme sur l'hôte sans crédit. Sinon le
        // drapeau reste faux et la demande est retentée à la trame suivante.
        Debug.Log(
          "[SOLVEDEXNet] PLAYABLE_ROUND_CLOSE_REQUESTED reason=q8-aucun-humain-revenant-" +
          "en-attente waiting=" + serverAdmittedWaitingCount +
          " round=" + previousRoundNumber +
          " path=fin-de-manche-sans-score-hors-pompe");
      }
    }
    else if (serverRoundCloseRequested && !hostSuspended)
    {
      serverRoundCloseRequested = false;
    }
  }
  /// <summary>
  /// A frame is active when it moves on either axis or sets any button bit selected by the mask 95;
  /// button bits outside that mask do not count as activity.
  /// </summary>
  public static bool IsActiveInputFrame(in NetProtocol.InputFrame frame)
  {
    return frame.moveX != 0 || frame.moveY != 0 ||
      (frame.buttons & 95) != 0;
  }
  /// <summary>
  /// input0 is checked whatever inputCount holds; input1 and input2 are only checked when
  /// inputCount says they are present.
  /// </summary>
  private static bool IsActiveCommand(in NetProtocol.Command command)
  {
    if (IsActiveInputFrame(in command.input0)) return true;
    if (command.inputCount >= 2 && IsActiveInputFrame(in command.input1)) return true;
    return command.inputCount >= 3 && IsActiveInputFrame(in command.input2);
  }
  /// <summary>
  /// The clock is stored before any early return, so the first call (previous NaN) only sets the
  /// baseline, and time spent outside Playing is never counted. Each step is clamped to 0 to 0.5
  /// seconds: a 3 second stall adds only 0.5, and a clock going backwards adds nothing.
  /// </summary>
  private void UpdateSeatInactivity(double now)
  {
    double previous = inactivityClockLastSeconds;
    inactivityClockLastSeconds = now;
    if (!isServer || serverPeers == null || double.IsNaN(previous) ||
        previousGameState != GameManager.GameState.Playing) return;
    double delta = Math.Min(Math.Max(0.0, now - previous), 0.5);
    if (delta <= 0.0) return;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer peer = serverPeers[i];
      // Only connected human seats with a slot below 8, not already bot-driven, not awaiting
      // handback and whose character is alive build up idle time; InactiveSeconds is never reset
      // in this method.
      if (peer == null || !peer.Connected || !IsHumanSeat(peer) ||
          peer.HandbackPending || peer.Slot < 0 || peer.Slot >= 8 ||
          (botControlledMask & (1 << peer.Slot)) != 0 || !SeatCharacterCanAct(peer.Slot)) continue;
      peer.InactiveSeconds += delta;
      // Called on every later frame once past the grace; ArmInactivityTakeover returns early once
      // the seat's inactive-bot bit is set.
      if (peer.InactiveSeconds >= presencePauseGraceSeconds) ArmInactivityTakeover(peer);
    }
  }
  /// <summary>
  /// Returns false before actor states are initialised or when the slot is out of range, so these
  /// seats never collect idle time.
  /// </summary>
  private bool SeatCharacterCanAct(int slot)
  {
    return actorStatesInitialized && previousActorStates != null && slot >= 0 &&
      slot < previousActorStates.Length && previousActorStates[slot] != Actor.ActorState.Dead;
  }
  /// <summary>
  /// Arms a bot takeover on an idle but still connected seat: the bot mask comes from
  /// OnlineSessionPolicy, which can refuse the slot, and the seat is marked both pending takeover
  /// and inactive-bot. The last command tick is saved as the baseline of inputs the bot ignores,
  /// and the roster and credit ledger record the interruption.
  /// </summary>
  private void ArmInactivityTakeover(ServerPeer peer)
  {
    int slot = peer.Slot;
    byte bit = (byte)(1 << slot);
    if ((inactiveBotSeatMask & bit) != 0 ||
        !OnlineSessionPolicy.TryObserveUniqueBotControlledSlot(
          ActorCount, slot, botControlledMask, out byte nextMask)) return;
    botControlledMask = nextMask;
    pendingBotTakeoverMask |= bit;
    inactiveBotSeatMask |= bit;
    peer.InactiveBotLastIgnoredCommandTick = peer.LastCommandTick;
    participantRoster?.TryMarkAbandoned(slot);
    seatCreditLedger?.ObserveInterruption(slot);
    InactivityTakeovers++;
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_SEAT_INACTIVE_TAKEOVER slot=" + slot +
      " inactiveSeconds=" + TelemetryNumber(peer.InactiveSeconds) +
      " graceSeconds=" + TelemetryNumber(presencePauseGraceSeconds) +
      " presence=" + OnlineSeatPresencePolicy.Label(peer.Presence) +
      " connection=gardee retour=premiere-entree-active");
  }
  /// <summary>
  /// Returns true when the seat has nothing to restore or was handed back; false means the seat is
  /// still bot-held, either because the world could not return it yet or because the peer was
  /// failed closed.
  /// </summary>
  private bool TryRestoreInactiveSeat(ServerPeer peer, uint lastValidatedTick)
  {
    int slot = peer.Slot;
    byte bit = (byte)(1 << slot);
    if ((inactiveBotSeatMask & bit) == 0) return true;
    if ((pendingBotTakeoverMask & bit) != 0 && (appliedBotTakeoverMask & bit) == 0)
    {
      // Takeover still pending, never applied nor announced: disarm it.
      pendingBotTakeoverMask = (byte)(pendingBotTakeoverMask & ~bit);
      pendingBotSeatInitMask = (byte)(pendingBotSeatInitMask & ~bit);
      botControlledMask = (byte)(botControlledMask & ~bit);
      inactiveBotSeatMask = (byte)(inactiveBotSeatMask & ~bit);
      peer.InactiveSeconds = 0.0;
      peer.InactiveBotLastIgnoredCommandTick = 0;
      ServerObserveSeatReturned(slot);
      InactivityRestorations++;
      Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_INACTIVE_RESTORED slot=" + slot + " path=bascule-desarmee-avant-application");
      return true;
    }
    // The ack used is the later of the validated tick and the ledger's published acked tick,
    // compared through a signed difference so wraparound works: ack 0xFFFFFFF0 and published 0x10
    // give a difference of 0x20, so 0x10 wins. A published value of 0 means none and is ignored.
    uint ack = lastValidatedTick;
    uint acceptedAck = (uint)(seatAckPublicationLedger?.PublishedAckedInputTick(slot) ?? 0);
    if (acceptedAck != 0 && (int)(acceptedAck - ack) > 0) ack = acceptedAck;
    uint motorInput = (uint)(seatAckPublicationLedger?.PublishedMotorAppliedInputTick(slot) ?? 0);
    // A failed world return changes no mask, so the seat stays inactive and the caller may try
    // again.
    if (!TryReturnSeatWorld(slot, ack, motorInput)) return false;
    try
    {
      seatAckPublicationLedger.ObserveHumanRestored(slot);
    }
    catch (Exception internalFailure)
    {
      ReportRejoinInternalFailure("inactivite-registre", internalFailure);
      RequestFailClosedPeer(peer, "restauration-inactivite-registre");
      return false;
    }
    // Whether the takeover was announced decides the path: an announced one needs a SeatRestored
    // message, while an unannounced one has its masks cleared locally below.
    bool hadSeatRestored = (announcedBotTakeoverMask & bit) != 0;
    if (hadSeatRestored)
    {
      // If SeatRestored cannot be emitted, the peer is failed closed rather
      // than restored silently.
      if (!TryEmitSeatRestored(peer, slot, bit))
      {
        RequestFailClosedPeer(peer, "restauration-inactivite-seat-restored");
        return false;
      }
    }
    else
    {
      // The takeover was never announced: clear its masks locally.
      botControlledMask = (byte)(botControlledMask & ~bit);
      appliedBotTakeoverMask = (byte)(appliedBotTakeoverMask & ~bit);
      pendingBotTakeoverMask = (byte)(pendingBotTakeoverMask & ~bit);
      pendingBotSeatInitMask = (byte)(pendingBotSeatInitMask & ~bit);
    }
    inactiveBotSeatMask = (byte)(inactiveBotSeatMask & ~bit);
    peer.InactiveSeconds = 0.0;
    peer.InactiveBotLastIgnoredCommandTick = 0;
    // Starts the credit wait for this seat in the ledger, on both restore paths.
    ServerObserveSeatReturned(slot);
    InactivityRestorations++;
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_SEAT_INACTIVE_RESTORED slot=" + slot +
      " ack=" + ack + " motor=" + motorInput +
      " seatRestored=" + (hadSeatRestored
        ? "emis"
        : "inutile-bascule-jamais-annoncee") +
      " connection=meme");
    return true;
  }
  /// <summary>
  /// In the rematch lobby, connected seats still held by an inactivity bot are handed back to their
  /// player, except those already marked HumanConnected or awaiting a fail-close. Failed attempts
  /// are retried each call; they are logged only when atLobbyEntry is true, so the per-frame
  /// retries stay quiet.
  /// </summary>
  private void ReleaseInactiveBotsForRematchLobby(bool atLobbyEntry)
  {
    if (!isServer || !inRematchLobby || inactiveBotSeatMask == 0 || serverPeers == null) return;
    for (int i = 0; i < serverPeers.Length; i++)
    {
      ServerPeer peer = serverPeers[i];
      if (peer == null || !peer.Connected || peer.Slot < 0 || peer.Slot >= 8 ||
          (inactiveBotSeatMask & (1 << peer.Slot)) == 0 ||
          peer.Presence == OnlineSeatPresence.HumanConnected ||
          IsPeerFailClosePending(peer.Slot)) continue;
      bool released = TryRestoreInactiveSeat(peer, peer.LastCommandTick);
      if (released || atLobbyEntry)
        Debug.Log(
          "[SOLVEDEXNet] PLAYABLE_SEAT_INACTIVE_LOBBY_RELEASE slot=" + peer.Slot +
          " epoch=" + rematchEpoch + " released=" + (released ? 1 : 0) +
          (released ? " action=le-joueur-decide-revanche-ou-depart" : " action=nouvel-essai-a-chaque-trame"));
    }
  }
  /// <summary>
  /// Only a change of state reaches TimeKeeper and the log, so calling this every frame with the
  /// same value does nothing.
  /// </summary>
  private void SetServerParked(bool parked)
  {
    if (parked == serverParked) return;
    serverParked = parked;
    if (Singleton<TimeKeeper>.InstanceExists)
      Singleton<TimeKeeper>.Instance.SetServerParking(parked);
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_SERVER_PARKING_" + (parked ? "ENGAGED" : "RELEASED") +
      " counted=" + ParkingCountedEntries() +
      " matchLive=" + (ServerMatchLive ? 1 : 0) +
      " connectedMask=" + UnvalidatedConnectedSlotMask() +
      " round=" + previousRoundNumber +
      " timeKeeper=" + (Singleton<TimeKeeper>.InstanceExists ? 1 : 0));
  }
  internal void ServerObserveSeatReturned(int slot)
  {
    if (!isServer || seatCreditLedger == null) return;
    seatCreditLedger.ObserveReturned(slot);
    Debug.Log(
      "[SOLVEDEXNet] PLAYABLE_SEAT_CREDIT_PENDING slot=" + slot +
      " rule=une-manche-complete-apres-le-dernier-retour");
  }
  /// <summary>
  /// The ledger gets the connected humans and the seats taking part in this round at its start.
  /// </summary>
  private void ObserveCreditRoundStarted(GameManager gameManager)
  {
    if (seatCreditLedger == null) return;
    seatCreditLedger.ObserveRoundStarted(
      ConnectedHumanMask(), ParticipatingSeatMask(gameManager));
  }
  private void ObserveCreditRoundEnded(int roundNumber)
  {
    if (seatCreditLedger == null) return;
    // The ledger returns a mask of slots whose credit is restored at this round end; each such
    // slot gets its abandoned mark cleared in the roster, and abandoned=1 is logged when that
    // clear fails or there is no roster.
    byte restored = seatCreditLedger.ObserveRoundEnded(ConnectedHumanMask());
    if (restored == 0) return;
    for (int slot = 0; slot < ActorCount; slot++)
    {
      if ((restored & (1 << slot)) == 0) continue;
      bool cleared = participantRoster != null && participantRoster.TryClearAbandoned(slot);
      Debug.Log(
        "[SOLVEDEXNet] PLAYABLE_SEAT_CREDIT_RESTORED slot=" + slot + " round=" + roundNumber +
        " abandoned=" + (cleared ? 0 : 1));
    }
  }
  /// <summary>
  /// Builds a bit per player with playerID 0 to 5; with the tie breaker on, only players whose row
  /// is in matchWinners count, and none count if that list is null. Example: players 0, 2 and 5
  /// give 0b100101 = 37.
  /// </summary>
  private static byte ParticipatingSeatMask(GameManager gameManager)
  {
    byte mask = 0;
    if (gameManager == null || gameManager.players == null) return mask;
    bool tieBreaker = Singleton<SettingsManager>.InstanceExists &&
      Singleton<SettingsManager>.Instance.tieBreaker;
    for (int i = 0; i < gameManager.players.Count; i++)
    {
      Player player = gameManager.players[i];
      if (player == null || player.playerID < 0 || player.playerID >= 6) continue;
      if (tieBreaker &&
          (gameManager.matchWinners == null ||
           !gameManager.matchWinners.Contains(gameManager.GetRowID(player)))) continue;
      mask |= (byte)(1 << player.playerID);
    }
    return mask;
  }
  private void ServerReportRosterFrozen(string trigger)
  {
    // Reported only while rejoin is still possible, and skipped when no human seat qualifies.
    if (!ServerRejoinPossible || participantRoster == null) return;
    MatchSeatEventSeat[] seats = BuildFrozenHumanSeats();
    if (seats.Length == 0) return;
    HostedMatchSeatEventEmitter.TryReport(
      MatchSeatEventKind.RosterFrozen, seats, trigger);
  }
  /// <summary>
  /// Collects human seats up to both ActorCount and the roster size, skipping matchmade AI, persona
  /// and bench-bot seats. Entries whose id fails the account format are counted, and the warning is
  /// issued once, latched by seatEventAccountSkipWarned.
  /// </summary>
  private MatchSeatEventSeat[] BuildFrozenHumanSeats()
  {
    List<MatchSeatEventSeat> seats = new List<MatchSeatEventSeat>(ActorCount);
    int malformed = 0;
    for (int slot = 0; slot < ActorCount && slot < participantRoster.Count; slot++)
    {
      if (((matchmadeAiSeatMask | personaSeatMask) & (1 << slot)) != 0) continue;
      if ((benchBotSeatMask & (1 << slot)) != 0) continue;
      PlayableOnlineParticipant entry = participantRoster.Get(slot);
      if (entry == null || entry.ParticipantType != PlayableOnlineParticipantType.Human) continue;
      if (!MatchSeatEventCanonicalizer.IsAccountId(entry.ParticipantId))
      {
        // Identities outside the backend account format get no seat event.
        malformed++;
        continue;
      }
      seats.Add(new MatchSeatEventSeat(slot, entry.ParticipantId));
    }
    if (malformed > 0 && !seatEventAccountSkipWarned)
    {
      seatEventAccountSkipWarned = true;
      Debug.LogWarning(
        "[SOLVEDEXNet] PLAYABLE_SEAT_EVENT_ACCOUNT_SKIPPED count=" + malformed +
        " cause=identifiant-hors-format-backend");
    }
    return seats.ToArray();
  }
  /// <summary>
  /// Reports a single human seat leaving; it depends on serverRejoinEnabled rather than
  /// ServerRejoinPossible and uses the same account-format filter as the frozen roster.
  /// </summary>
  private void ServerReportSeatLeft(int slot)
  {
    if (!isServer || !serverRejoinEnabled || participantRoster == null || slot < 0 ||
        slot >= ActorCount || slot >= participantRoster.Count) return;
    PlayableOnlineParticipant entry = participantRoster.Get(slot);
    if (entry == null || entry.ParticipantType != PlayableOnlineParticipantType.Human ||
        !MatchSeatEventCanonicalizer.IsAccountId(entry.ParticipantId)) return;
    HostedMatchSeatEventEmitter.TryReport(
      MatchSeatEventKind.SeatLeft,
      new[] { new MatchSeatEventSeat(slot, entry.ParticipantId) },
      "depart-volontaire");
  }
  public int ServerRejoinHandshakeCount => rejoinHandshakes.Count;
  public int ServerRejoinWaitingCount => rejoinWaiting.Count;
  public long RejoinVerificationsGranted => rejoinVerificationBudget.Granted;
  public long RejoinVerificationsDenied => rejoinVerificationBudget.Denied;

  private JoinAdmissionRegistry RejoinRegistry => serverRejoinFoundations?.AdmissionRegistry;

  /// <summary>
  /// Old handshakes are expired and re-read before new connections are accepted. At most 256
  /// connections are taken per call; an empty Accept ends the method, and an Accept exception only
  /// stops the loop.
  /// </summary>
  private void AcceptRejoinConnections(double now)
  {
    if (!isServer || serverPeers == null || transport == null || !transport.IsCreated) return;
    ExpireRejoinHandshakes(now);
    // Walking backwards keeps the indices not yet visited valid if settling removes entries.
    for (int i = rejoinHandshakes.Count - 1; i >= 0; i--)
      ReadAndSettleRejoinHandshake(rejoinHandshakes[i], now);
    for (int accepted = 0; accepted < 256; accepted++)
    {
      NetworkConnection connection;
      try
      {
        connection = transport.Accept();
      }
      catch (Exception internalFailure)
      {
        ReportRejoinInternalFailure("accept", internalFailure);
        break;
      }
      if (!connection.IsCreated) return;
      RejoinConnectionsAccepted++;
      try
      {
        PlaceRejoinConnection(connection, now);
      }
      catch (Exception internalFailure)
      {
        ReportRejoinInternalFailure("accept-table", internalFailure);
        // A connection that failed while being placed is disconnected so it is not left untracked.
        DisconnectRejoinQuietly(connection);
      }
    }
  }

  /// <summary>
  /// The new connection is read at once, so a hello already waiting can settle it here. Connections
  /// already engaged (verification pending or an attempt open) skip the admission check; the others
  /// go through OnlineRejoinAdmissionPolicy with a view of every current handshake, and a refusal
  /// is reported as ServerBusy and settled right away.
  /// </summary>
  private void PlaceRejoinConnection(NetworkConnection connection, double now)
  {
    OnlineRejoinAddressKey addressKey = ResolveRejoinAddressKey(connection);
    RejoinConnection entry = new RejoinConnection
    {
      Connection = connection,
      Key = addressKey,
      AcceptedAtSeconds = now,
      Phase = RejoinPhase.Handshake
    };
    ReadAndSettleRejoinHandshake(entry, now);
    if (entry.Outcome != RejoinOutcome.None) return;
    if (IsRejoinHandshakeEngaged(entry))
    {
      rejoinHandshakes.Add(entry);
      return;
    }
    int acceptCount = rejoinHandshakes.Count;
    // The view array is reused between calls and only reallocated when too small, so entries past
    // acceptCount may be stale; the count passed to the policy bounds what it reads.
    if (rejoinHandshakeViews == null || rejoinHandshakeViews.Length < acceptCount)
      rejoinHandshakeViews = new OnlineRejoinHandshakeView[acceptCount];
    for (int i = 0; i < acceptCount; i++)
    {
      RejoinConnection prior = rejoinHandshakes[i];
      rejoinHandshakeViews[i] = new OnlineRejoinHandshakeView
      {
        Key = prior.Key,
        Engaged = IsRejoinHandshakeEngaged(prior),
        AcceptedAtSeconds = prior.AcceptedAtSeconds
      };
    }
    OnlineRejoinAcceptVerdict verdict = OnlineRejoinAdmissionPolicy.ResolveAccept(
      rejoinHandshakeViews,
      acceptCount,
      MaxEventsPerSnapshot,
      addressKey,
      out _);
    if (verdict == OnlineRejoinAcceptVerdict.Accepted)
    {
      rejoinHandshakes.Add(entry);
      return;
    }
    RefuseRejoinHandshake(
      entry,
      JoinAdmissionReason.ServerBusy,
      OnlineRejoinAdmissionPolicy.Label(verdict),
      now);
    SettleRejoinHandshake(entry, now);
  }

  private int CountEngagedRejoinHandshakes()
  {
    int count = 0;
    foreach (RejoinConnection entry in rejoinHandshakes)
      if (entry.Outcome == RejoinOutcome.None && IsRejoinHandshakeEngaged(entry)) count++;
    return count;
  }

  private static bool IsRejoinHandshakeEngaged(RejoinConnection entry)
  {
    return entry.VerificationPending || entry.Attempt != null;
  }
  private OnlineRejoinAddressKey ResolveRejoinAddressKey(NetworkConnection connection)
  {
    try
    {
      NetworkEndpoint remote = transport.GetRemoteEndpoint(connection);
      if (!remote.IsValid) return new OnlineRejoinAddressKey(0, 0UL);
      // The port is zeroed so that reconnections from the same host through a new source port
      // share one key.
      NetworkEndpoint stableAddress = remote.WithPort(0);
      Unity.Collections.NativeArray<byte> rawBytes = stableAddress.GetRawAddressBytes();
      try
      {
        // The scratch buffer is reallocated only when the address length changes, such as between
        // IPv4 and IPv6.
        if (rejoinAddressScratch == null || rejoinAddressScratch.Length != rawBytes.Length)
          rejoinAddressScratch = new byte[rawBytes.Length];
        rawBytes.CopyTo(rejoinAddressScratch);
      }
      finally { rawBytes.Dispose(); }
      return OnlineRejoinAddressKey.FromRawAddress(stableAddress.Family, rejoinAddressScratch);
    }
    catch (Exception) { return new OnlineRejoinAddressKey(0, 0UL); }
  }

  /// <summary>
  /// Per frame: re-reads handshakes, services pending verifications, expires stale handshakes, then
  /// drains each waiting connection, checking liveness only when its drain returns true. A waiting
  /// entry that throws is ended as an internal failure without stopping the others.
  /// </summary>
  private void DrainRejoinConnections(double now, ref bool sendPending)
  {
    if (!isServer || transport == null || !transport.IsCreated) return;
    for (int i = rejoinHandshakes.Count - 1; i >= 0; i--)
    {
      // Guards against the list having shrunk during earlier steps of this loop.
      if (i >= rejoinHandshakes.Count) continue;
      ReadAndSettleRejoinHandshake(rejoinHandshakes[i], now);
    }
    ServiceRejoinVerifications(now);
    ExpireRejoinHandshakes(now);
    for (int i = rejoinWaiting.Count - 1; i >= 0; i--)
    {
      if (i >= rejoinWaiting.Count) continue;
      RejoinConnection entry = rejoinWaiting[i];
      try
      {
        if (DrainRejoinWaiting(entry, now, ref sendPending))
          CheckRejoinWaitingLiveness(entry, now);
      }
      catch (Exception internalFailure)
      {
        ReportRejoinInternalFailure("attente", internalFailure);
        EndRejoinWaiting(entry, "defaillance-interne", true, false);
      }
    }
    if (rejoinFlushRequested) sendPending = true;
  }

  private void ReadAndSettleRejoinHandshake(RejoinConnection entry, double now)
  {
    // An internal failure while reading releases the entry; settlement
    // always runs afterwards.
    try
    {
      DrainRejoinHandshake(entry, now);
    }
    catch (Exception internalFailure)
    {
      ReportRejoinInternalFailure("poignee", internalFailure);
      // An outcome already set by the read, such as Dead, is kept rather than replaced by Release.
      if (entry.Outcome == RejoinOutcome.None)
      {
        entry.Outcome = RejoinOutcome.Release;
        entry.OutcomeReason = "defaillance-interne";
      }
    }
    SettleRejoinHandshake(entry, now);
  }
  private void DrainRejoinHandshake(RejoinConnection entry, double now)
  {
    DataStreamReader stream;
    NetworkPipeline pipeline;
    NetworkEvent.Type eventType;
    // Reading stops as soon as the entry has an outcome, so messages queued after a decision are
    // left unread.
    while (entry.Outcome == RejoinOutcome.None &&
           (eventType = transport.PopEventForConnection(entry.Connection, out stream, out pipeline)) != NetworkEvent.Type.Empty)
    {
      if (eventType == NetworkEvent.Type.Disconnect)
      {
        entry.Outcome = RejoinOutcome.Dead;
        entry.OutcomeReason = "transport-disconnect";
        return;
      }
      if (eventType != NetworkEvent.Type.Data) continue;
      // Handshake data is accepted only on the reliable control pipeline and must hold at least
      // the message-type byte; anything else refuses the connection as a malformed hello.
      if (pipeline != transport.ControlReliable || stream.Length < 1)
      {
        RefuseRejoinHandshake(entry, JoinAdmissionReason.MalformedHello, "pipeline-ou-vide", now);
        return;
      }
      byte messageType = stream.ReadByte();
      HandleRejoinHandshakeMessage(entry, messageType, ref stream, now);
    }
  }
}
