/*
 * Runs the server side of a matchmade lobby's presentation phase and the broadcast of seat names
 * in a lobby. Each peer gets its seat loadouts, seat appearances and reward parts first, and only
 * then a presentation message or match tuning. Once the backend appearance fetch is decided, its
 * result is published and the roster is rebroadcast if gameplay hats changed. Progress is kept per
 * peer on ServerPeer fields: per-seat bitmasks, last-attempt timestamps and the last name table
 * delivered. Repeated calls resume where the previous one stopped and resend only what is still
 * missing. Send results share one policy: an unreachable peer is released, a refused payload ends
 * the peer, and other failures are retried on a later call.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using Unity.Collections;
using Unity.Networking.Transport;
using SOLVEDEX.Net.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Called repeatedly while the lobby is open. For each live peer it first tops up loadout
        /// delivery, then, when a presentation is due, sends either the match tuning or the
        /// presentation in that slot. It never sends both to one peer in the same pass. The seat
        /// array is built at most once per call and shared by all recipients. Queued messages are
        /// flushed once after the loop, and only when something was sent.
        /// </summary>
        private static void BroadcastMatchmadePresentation(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerCustomGameState customGame,
            MatchmadeLobbyState matchmadeLobby,
            string cause)
        {
            // Until ApparencesTranchees is set, no presentation, tuning or loadout goes out from
            // this method.
            if (!matchmadeLobby.ApparencesTranchees)
            {
                return;
            }
            // One timestamp is read for the whole pass, so every peer's policy checks and attempt
            // stamps use the same value.
            double now = matchmadeLobby.NowSeconds;
            bool fenetreOuverte = matchmadeLobby.PresentationWindowOpen;
            MatchmadePresentationSeatV25[] seats = null;
            int emissions = 0;
            int reglagesEnvoyes = 0;
            MatchTuningV28 reglage = ReglageDuMatch;
            for (int i = 0; i < peers.Length; i++)
            {
                var peer = peers[i];
                // Peers without a slot, or already being rejected, released or disconnected,
                // receive nothing.
                if (peer == null || peer.Slot < 0 || peer.Rejecting
                    || peer.ReleaseRequested || peer.DisconnectScheduled)
                {
                    continue;
                }
                // AreLoadoutsFullyDelivered judges completion from the peer's seat bitmask against
                // the roster's seat count. ShouldDeliverLoadoutsToPeer also weighs the time since
                // the last attempt, so an incomplete delivery is retried at the policy's pace and
                // not on every call.
                if (MatchmadeLobbyPolicy.ShouldDeliverLoadoutsToPeer(
                    MatchmadeLobbyPolicy.AreLoadoutsFullyDelivered(
                        peer.LoadoutSeatsDelivered, matchmadeLobby.Roster.SeatCount),
                    now, peer.LoadoutLastAttemptSeconds))
                {
                    // The stamp is written before the attempt, so the policy spaces out retries
                    // even when this attempt fails or stops early.
                    peer.LoadoutLastAttemptSeconds = now;
                    // DeliverSeatLoadouts returns false only when the peer was released or a
                    // release was requested. Backpressure returns true, so the presentation may
                    // still go out while some seats are pending.
                    if (!DeliverSeatLoadouts(owner, peer, matchmadeLobby, true))
                    {
                        continue;
                    }
                }
                if (!MatchmadeLobbyPolicy.ShouldEmitPresentationToPeer(
                    fenetreOuverte, peer.PresentationAcknowledged,
                    now, peer.PresentationLastAttemptSeconds))
                {
                    continue;
                }
                // The attempt is stamped before sending, whatever the outcome, and this stamp is
                // what ShouldEmitPresentationToPeer compares against on the next pass.
                peer.PresentationLastAttemptSeconds = now;
                // When the policy says this re-emission must carry the tuning, the slot is spent
                // on tuning. The trailing continue then postpones the presentation for this peer
                // to a later pass.
                if (MatchmadeLobbyPolicy.ShouldReemissionCarryMatchTuning(
                    reglage.IsBase, peer.MatchTuningDelivered, peer.PresentationsSent))
                {
                    int tuningBytes;
                    string tuningError;
                    var reglageResult = SendMatchTuning(
                        owner,
                        peer.Connection,
                        peer.Slot,
                        reglage,
                        false,
                        out tuningBytes,
                        out tuningError);
                    // Any result other than Sent or PeerUnreachable leaves MatchTuningDelivered
                    // false, so the policy can ask for the tuning again.
                    if (reglageResult == LobbySendResult.PeerUnreachable)
                    {
                        ReleaseUnreachablePeer(peer, LobbyMessage.MatchTuning);
                    }
                    else if (reglageResult == LobbySendResult.Sent)
                    {
                        peer.MatchTuningDelivered = true;
                        reglagesEnvoyes++;
                    }
                    continue;
                }
                // The seats are built lazily, so a pass where no peer needs a presentation never
                // snapshots the custom game.
                if (seats == null)
                {
                    seats = BuildPresentationSeats(
                        customGame.CreateSnapshot(peers), matchmadeLobby.Roster);
                }
                LobbySendResult result = SendMatchmadePresentation(
                    owner,
                    peer.Connection,
                    matchmadeLobby.ServerNowUnixMilliseconds,
                    matchmadeLobby.DeadlineUnixMilliseconds,
                    seats);
                // A release here skips the counters. The attempt stamp set above still stands, so
                // timing for a later pass is unaffected.
                if (result == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchPresentation);
                    continue;
                }
                // Only a Sent result counts. PresentationsSent feeds the tuning policy, so a
                // failed send doesn't advance it.
                if (result == LobbySendResult.Sent)
                {
                    peer.PresentationsSent++;
                    emissions++;
                }
            }
            // seats is always non-null here, because a presentation is counted only after the
            // array has been built.
            if (emissions > 0)
            {
                owner.FlushSend();
                Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_PRESENTATION_BROADCAST seats="
                        + seats.Length.ToString()
                        + " recipients=" + emissions.ToString()
                        + " remainingMs=" + (matchmadeLobby.DeadlineUnixMilliseconds
                            - matchmadeLobby.ServerNowUnixMilliseconds).ToString()
                        + " cause=" + cause);
            }
            // This flush is separate from the presentation flush, so it also covers passes where
            // only tuning was sent.
            if (reglagesEnvoyes > 0)
            {
                owner.FlushSend();
                Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_MATCH_TUNING_IN_PRESENTATION_SLOT recipients="
                        + reglagesEnvoyes.ToString()
                        + " variante=" + reglage.VariantId
                        + " cause=" + cause);
            }
        }

        /// <summary>
        /// Logs one warning per seat whose LoadoutRefusalReason is non-empty. It changes no state,
        /// and a null roster is a no-op.
        /// </summary>
        private static void JournaliserLesTenuesDegradees(MatchmadeRoster roster)
        {
            if (roster == null)
            {
                return;
            }
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                string reason = roster.Seat(seat).LoadoutRefusalReason;
                if (!string.IsNullOrEmpty(reason))
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_DEGRADED seat=" + seat
                            + " reason=" + reason + " action=siege-sans-tenue-match-conserve");
                }
            }
        }

        /// <summary>
        /// Only seats flagged IsPersona are described. Each line is logged as a warning when its
        /// bot profile has any degradations, otherwise as info. The mask summary is written only
        /// when the roster has personas at all.
        /// </summary>
        private static void JournaliserLesProfilsDesFauxProfils(MatchmadeRoster roster)
        {
            if (roster == null || !roster.HasPersonas)
            {
                return;
            }
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                MatchmadeSeat resolved = roster.Seat(seat);
                if (!resolved.IsPersona)
                {
                    continue;
                }
                string line = resolved.BotProfile.DescribeForLog(seat);
                if (resolved.BotProfile.Degradations.Count == 0)
                {
                    Debug.Log(line);
                }
                else
                {
                    Debug.LogWarning(line);
                }
            }
            Debug.Log(
                "[SOLVEDEXNet] MATCHMADE_PERSONA_SEATS mask=" + roster.PersonaSeatMask
                    + " humanMask=" + roster.HumanSeatMask
                    + " seats=" + roster.SeatCount);
        }

        /// <summary>
        /// Walks the seats in order and skips seats whose bit is already set in
        /// peer.LoadoutSeatsDelivered. A served loadout is sent directly. Otherwise the walk falls
        /// back to the backend appearance, then the visible rewards part, then the wheel part. It
        /// returns false only when the peer was released or a release was requested. Backpressure
        /// or another transient failure stops the walk with true, and the remaining seats are
        /// picked up on a later call. crierChaqueEchec is forwarded to every send so failures are
        /// observed at the caller's chosen verbosity.
        /// </summary>
        private static bool DeliverSeatLoadouts(
            UtpDriverOwner owner,
            ServerPeer peer,
            MatchmadeLobbyState matchmadeLobby,
            bool crierChaqueEchec)
        {
            // With no lobby or no roster there is nothing to deliver, which counts as success.
            MatchmadeRoster roster = matchmadeLobby == null ? null : matchmadeLobby.Roster;
            if (roster == null)
            {
                return true;
            }

            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                // Each seat maps to one bit of a byte, so the masks cover seats 0 to 7. For
                // example, seat 3 gives bit 0x08.
                byte bit = (byte)(1 << seat);
                if ((peer.LoadoutSeatsDelivered & bit) != 0)
                {
                    continue;
                }
                MatchmadeSeatLoadoutV26 loadout = roster.Seat(seat).Loadout;
                // A loadout that isn't Servi takes the appearance path. The whole branch ends in
                // continue, so it never reaches the loadout send below.
                if (!loadout.Servi)
                {
                    // The appearance store is consulted only for seats whose roster entry has an
                    // appearance reference.
                    SeatAppearanceV27 apparence = roster.Seat(seat).HasAppearanceRef
                        ? OnlineSeatApparences.Get(seat)
                        : null;
                    // With nothing to send for this seat, it is marked delivered straight away, so
                    // it isn't revisited.
                    if (apparence == null)
                    {
                        peer.LoadoutSeatsDelivered |= bit;
                        continue;
                    }
                    // AppearanceSeatsSent is tracked separately from the delivered mask. When a
                    // later reward part stalls and the seat is revisited, the appearance is not
                    // sent twice.
                    if ((peer.AppearanceSeatsSent & bit) == 0)
                    {
                        int apparenceBytes;
                        LobbySendResult apparenceResult = SendMatchmadeSeatAppearance(
                            owner, peer.Connection, peer.Slot, apparence, crierChaqueEchec, out apparenceBytes);
                        if (apparenceResult == LobbySendResult.PeerUnreachable)
                        {
                            ReleaseUnreachablePeer(peer, LobbyMessage.MatchmadeSeatAppearance);
                            return false;
                        }
                        if (apparenceResult == LobbySendResult.PayloadRefused)
                        {
                            Debug.LogError(
                                "[SOLVEDEXNet] MATCHMADE_APPEARANCE_PEER_FAILED slot=" + peer.Slot
                                    + " seat=" + seat
                                    + " reason=appearance-payload-refused"
                                    + " action=release-du-pair-siege-repris-en-ia");
                            RequestRelease(peer, "appearance-payload-refused", false);
                            return false;
                        }
                        // A transient failure stops the walk without marking the seat. Later seats
                        // wait for the next call, which keeps the per-seat order intact.
                        if (apparenceResult != LobbySendResult.Sent)
                        {
                            return true;
                        }
                        peer.AppearanceSeatsSent |= bit;
                        Debug.Log(
                            "[SOLVEDEXNet] NET_APPARENCE side=server slot=" + peer.Slot
                                + " seat=" + seat + " " + apparence
                                + " bytes=" + apparenceBytes);
                    }
                    SeatRewardsV29 recompenses = OnlineSeatRecompenses.Get(seat);
                    if (recompenses != null)
                    {
                        bool relache;
                        // The visible part is sent once per seat, tracked in RewardsSeatsSent. The
                        // wheel part below has no mask of its own and is resent on each visit
                        // until the whole seat is marked delivered.
                        if ((peer.RewardsSeatsSent & bit) == 0)
                        {
                            // When LeNomDuSiegeEstTranche(seat) is false, the seat is left
                            // unmarked and the walk moves on to the next seat. This seat is
                            // retried on a later call.
                            if (!matchmadeLobby.LeNomDuSiegeEstTranche(seat))
                            {
                                continue;
                            }
                            // The visible part carries the signed name for the seat. return
                            // !relache returns false for a released peer and true for a transient
                            // failure that simply waits.
                            if (!EnvoyerUnePartieDesRecompenses(
                                owner, peer, seat, apparence.Revision, recompenses,
                                matchmadeLobby.NomSigne(seat),
                                PartieDesRecompensesV29.Visibles, crierChaqueEchec, out relache))
                            {
                                return !relache;
                            }
                            peer.RewardsSeatsSent |= bit;
                        }
                        // The wheel part is sent with no name, after the visible part has
                        // succeeded on this or an earlier visit.
                        if (!EnvoyerUnePartieDesRecompenses(
                            owner, peer, seat, apparence.Revision, recompenses, null,
                            PartieDesRecompensesV29.Roue, crierChaqueEchec, out relache))
                        {
                            return !relache;
                        }
                    }
                    // The seat is marked delivered only once its appearance and every available
                    // reward part have gone out.
                    peer.LoadoutSeatsDelivered |= bit;
                    continue;
                }
                // A served loadout travels as a single message, and its bit is set only on Sent.
                LobbySendResult result = SendMatchmadeSeatLoadout(
                    owner, peer.Connection, peer.Slot, seat, loadout, crierChaqueEchec);
                if (result == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchmadeSeatLoadout);
                    return false;
                }
                if (result == LobbySendResult.PayloadRefused)
                {
                    Debug.LogError(
                        "[SOLVEDEXNet] MATCHMADE_LOADOUT_PEER_FAILED slot=" + peer.Slot
                            + " seat=" + seat
                            + " reason=loadout-payload-refused"
                            + " action=release-du-pair-siege-repris-en-ia");
                    RequestRelease(peer, "loadout-payload-refused", false);
                    return false;
                }
                // Backpressure and any other non-Sent result stop the walk, as on the appearance
                // path, so seats are delivered in order across calls.
                if (result != LobbySendResult.Sent)
                {
                    return true;
                }
                peer.LoadoutSeatsDelivered |= bit;
                Debug.Log(
                    "[SOLVEDEXNet] NET_LOADOUT side=server slot=" + peer.Slot
                        + " seat=" + seat
                        + " creature=" + Ou(loadout.CreatureSlug)
                        + " hats=" + Ou(loadout.Hats)
                        + " glasses=" + Ou(loadout.Glasses)
                        + " shoes=" + Ou(loadout.Shoes)
                        + " boomerangs=" + Ou(loadout.Boomerangs)
                        + " character=" + Ou(loadout.CharacterId)
                        + " bytes=" + MatchmadeSeatLoadoutWireV26.MeasureBytes(loadout));
            }
            return true;
        }

        /// <summary>
        /// Null and empty strings are logged as the same "(null)" marker.
        /// </summary>
        private static string Ou(string valeur)
        {
            return string.IsNullOrEmpty(valeur) ? "(null)" : valeur;
        }

        /// <summary>
        /// Advances the backend appearance fetch with the lobby clock and publishes its outcome
        /// once it is decided. ApparencesPubliees is set before publishing, so later calls return
        /// early and publication happens at most once per lobby.
        /// </summary>
        private static void AvancerLesApparences(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame)
        {
            if (matchmadeLobby == null || matchmadeLobby.Apparences == null
                || matchmadeLobby.ApparencesPubliees)
            {
                return;
            }
            var recuperation = matchmadeLobby.Apparences;
            recuperation.Avancer(matchmadeLobby.NowSeconds);
            if (!recuperation.Tranchee)
            {
                return;
            }
            matchmadeLobby.ApparencesPubliees = true;
            PublierLesApparences(owner, peers, matchmadeLobby, customGame, recuperation);
        }

        /// <summary>
        /// Publishes the fetch outcome to the online seat stores. An Inerte fetch publishes and
        /// logs nothing. Any state other than Servie, or a missing verification, clears the
        /// appearance and reward stores with null and logs a fallback. Otherwise it builds per-seat
        /// loadout views, publishes them, and applies gameplay hats to the custom game.
        /// </summary>
        private static void PublierLesApparences(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame,
            SeatAppearanceRecuperationV27 recuperation)
        {
            MatchmadeRoster roster = matchmadeLobby.Roster;
            // The duration is formatted in whole milliseconds with the invariant culture. For
            // example, 0.25 seconds becomes "250".
            string duree = (recuperation.DureeSecondes * 1000.0)
                .ToString("0", CultureInfo.InvariantCulture);
            if (recuperation.Etat == EtatDeRecuperationV27.Inerte)
            {
                return;
            }
            if (recuperation.Etat != EtatDeRecuperationV27.Servie
                || recuperation.Verification == null)
            {
                OnlineSeatApparences.PublierDepuisLeBackend(null);
                OnlineSeatRecompenses.PublierDepuisLeBackend(null, null);
                string avertissement =
                    "[SOLVEDEXNet] MATCHMADE_APPARENCES_REPLI motif="
                        + (recuperation.Motif ?? "(aucun)")
                        + " statut=" + recuperation.Statut.ToString(CultureInfo.InvariantCulture)
                        + " dureeMs=" + duree
                        + " consequence=casts-de-repli-sans-piece-match-conserve";
                // The fallback log level follows the fetch status. A status of 500 or above, such
                // as 503, is an error; 404 is plain info; any other status, including 0, is a
                // warning.
                if (recuperation.Statut >= 500)
                {
                    Debug.LogError(avertissement);
                }
                else if (recuperation.Statut == 404)
                {
                    Debug.Log(avertissement);
                }
                else
                {
                    Debug.LogWarning(avertissement);
                }
                return;
            }
            SeatAppearanceVerificationV27 verification = recuperation.Verification;
            // Every seat starts as Absent, so seats without a verified appearance publish an
            // absent view, not a stale one.
            var vues = new MatchmadeSeatLoadoutV26[roster.SeatCount];
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                vues[seat] = MatchmadeSeatLoadoutV26.Absent;
                SeatAppearanceV27 apparence = verification.Apparences[seat];
                if (apparence == null)
                {
                    // A seat with neither an appearance nor a refusal reason stays Absent without
                    // a log line.
                    if (verification.Refus[seat] != null)
                    {
                        Debug.LogWarning(
                            "[SOLVEDEXNet] MATCHMADE_APPARENCES_SIEGE_REFUSE seat=" + seat
                                + " raison=" + verification.Refus[seat]
                                + " consequence=cast-de-repli-sans-piece");
                    }
                    continue;
                }
                string raison;
                // VueV26 converts the appearance into the older loadout shape and reports through
                // raison whether the conversion lost anything.
                vues[seat] = apparence.VueV26(out raison);
                if (raison != null)
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_APPARENCES_VUE_DEGRADEE seat=" + seat
                            + " raison=" + raison);
                }
                // A divergent cast is only logged. The roster's selected creature stays
                // authoritative and nothing here overrides it.
                if (verification.CastsDivergents[seat])
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_APPARENCES_CAST_DIVERGENT seat=" + seat
                            + " autorite=roster-selected-creature");
                }
            }
            // The stores are published in this order: appearances, then rewards with their
            // appearances, then the loadout views. Rewards are published against the same verified
            // appearance array.
            OnlineSeatApparences.PublierDepuisLeBackend(verification.Apparences);
            OnlineSeatRecompenses.PublierDepuisLeBackend(
                verification.Apparences, verification.Recompenses);
            OnlineSeatRecompenses.JournaliserLaPublication("server");
            OnlineMatchmadeLoadouts.PublishFromBackendAppearances(vues);
            bool chapeauxPoses = false;
            // Hats are applied only to served views and only when a custom game exists.
            // chapeauxPoses records whether PoserLeChapeauDeGameplay reported a change for any
            // seat.
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                if (!vues[seat].Servi || customGame == null)
                {
                    continue;
                }
                string hatSource;
                int hat = OnlineMatchmadeLoadouts.ResolveGameplayHatIndex(vues[seat], out hatSource);
                if (customGame.PoserLeChapeauDeGameplay(seat, hat))
                {
                    chapeauxPoses = true;
                }
                Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_SEAT_HAT seat=" + seat + " hat=" + hat
                        + " hatSource=" + hatSource + " origine=apparence-v27");
            }
            // The roster is rebroadcast only when at least one hat actually changed.
            if (chapeauxPoses)
            {
                RepublierLeRosterApresLeVerdict(owner, peers, matchmadeLobby, customGame);
            }
            Debug.Log(
                "[SOLVEDEXNet] MATCHMADE_APPARENCES_SERVIES verifiees="
                    + verification.Verifiees.ToString(CultureInfo.InvariantCulture) + "/"
                    + roster.SeatCount.ToString(CultureInfo.InvariantCulture)
                    + " dureeMs=" + duree);
        }

        /// <summary>
        /// Advances the custom game revision before snapshotting, so peers see a new roster
        /// revision, then broadcasts it. For every peer whose slot bit is set in the accepted mask,
        /// PresentationLastAttemptSeconds is moved up to now if it was older. This restarts the
        /// presentation retry timing for peers that just received the roster. It returns the
        /// accepted mask.
        /// </summary>
        private static byte RepublierLeRosterApresLeVerdict(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame)
        {
            customGame.AdvanceRevision();
            PlayableOnlineCustomGameSnapshot snapshot = customGame.CreateSnapshot(peers);
            byte accepted = BroadcastRoster(
                owner, peers, snapshot, "apparences-v27", null);
            double now = matchmadeLobby.NowSeconds;
            // The null check on peers sits in the loop condition, so a null array simply skips the
            // loop.
            for (int i = 0; peers != null && i < peers.Length; i++)
            {
                ServerPeer peer = peers[i];
                if (peer == null || peer.Slot < 0
                    || (accepted & (byte)(1 << peer.Slot)) == 0)
                {
                    continue;
                }
                if (peer.PresentationLastAttemptSeconds < now)
                {
                    peer.PresentationLastAttemptSeconds = now;
                }
            }
            return accepted;
        }

        /// <summary>
        /// Returns true only when the appearance fetch is still EnVol and AvertissementDeFenetre
        /// produces a warning for the presentation duration. That warning is then logged.
        /// </summary>
        private static bool JournaliserLaFenetreDeRetenue(
            MatchmadeLobbyState matchmadeLobby)
        {
            if (matchmadeLobby == null || matchmadeLobby.Apparences == null
                || matchmadeLobby.Apparences.Etat != EtatDeRecuperationV27.EnVol)
            {
                return false;
            }
            string avertissement = SeatAppearanceRecuperationV27
                .AvertissementDeFenetre(matchmadeLobby.PresentationSeconds);
            if (avertissement == null)
            {
                return false;
            }
            Debug.LogWarning("[SOLVEDEXNet] " + avertissement);
            return true;
        }

        /// <summary>
        /// Returns a LobbySendResult and reports the encoded size through octets. The real path
        /// opens a reliable control send and writes the appearance within CustomGameMessageLength.
        /// A write error or a writer overflow aborts the send and yields PayloadRefused. A negative
        /// EndSend status, or a non-zero begin status, goes through ObserveLobbySendFailure.
        /// </summary>
        private static LobbySendResult SendMatchmadeSeatAppearance(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            SeatAppearanceV27 apparence,
            bool crierChaqueEchec,
            out int octets)
        {
            octets = 0;
            // The test delegate is read into a local once, so the null check and the call use the
            // same value.
            Func<int, int, int> injected = seatAppearanceSendForTests;
            if (injected != null)
            {
                // When the delegate is set, its integer result is cast to LobbySendResult and
                // returned in place of any real send.
                LobbySendResult forced =
                    (LobbySendResult)injected(slot, apparence.Seat);
                if (forced == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(
                        LobbyMessage.MatchmadeSeatAppearance,
                        -5,
                        crierChaqueEchec);
                }
                if (forced == LobbySendResult.Sent)
                {
                    byte[] injectedPayload;
                    string injectedError;
                    // The size is one more than the encoded payload length. For example, a 40-byte
                    // payload gives 41. The size is 0 if encoding fails.
                    octets = SeatAppearanceWireV27.TryEncode(
                        apparence, out injectedPayload, out injectedError)
                        ? 1 + injectedPayload.Length : 0;
                }
                return forced;
            }
            DataStreamWriter writer;
            int beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(
                    LobbyMessage.MatchmadeSeatAppearance, beginStatus, crierChaqueEchec);
            }
            string error;
            if (!SeatAppearanceWireV27.TryWrite(
                    ref writer, CustomGameMessageLength, apparence, out octets, out error)
                || writer.HasFailedWrites)
            {
                // AbortSend releases the writer, so a half-written message is never sent.
                owner.AbortSend(writer);
                Debug.LogError(
                    "[SOLVEDEXNet] SKELETON_APPEARANCE_PAYLOAD_REFUSED side=server slot=" + slot
                        + " seat=" + apparence.Seat
                        + " cause=" + (error ?? "writer-overflow")
                        + " action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            int sendStatus = owner.EndSend(writer);
            return sendStatus < 0
                ? ObserveLobbySendFailure(
                    LobbyMessage.MatchmadeSeatAppearance, sendStatus, crierChaqueEchec)
                : LobbySendResult.Sent;
        }

        /// <summary>
        /// Sends one reward part to a peer. It returns true only on Sent. relache is true when the
        /// peer was released as unreachable or a release was requested after a refused payload. Any
        /// other failure returns false with relache false, which DeliverSeatLoadouts treats as
        /// "retry later".
        /// </summary>
        private static bool EnvoyerUnePartieDesRecompenses(
            UtpDriverOwner owner,
            ServerPeer peer,
            int seat,
            uint revision,
            SeatRewardsV29 recompenses,
            string nomSigne,
            PartieDesRecompensesV29 partie,
            bool crierChaqueEchec,
            out bool relache)
        {
            relache = false;
            LobbyMessage message = MessageDeLaPartie(partie);
            int octets;
            LobbySendResult result = SendMatchmadeSeatRewardsPart(
                owner, peer.Connection, peer.Slot, seat, revision, recompenses,
                nomSigne, partie, crierChaqueEchec, out octets);
            if (result == LobbySendResult.PeerUnreachable)
            {
                ReleaseUnreachablePeer(peer, message);
                relache = true;
                return false;
            }
            if (result == LobbySendResult.PayloadRefused)
            {
                // The cause names which part was refused, so the release reason tells the visible
                // rewards apart from the wheel.
                string cause = partie == PartieDesRecompensesV29.Visibles
                    ? "rewards-payload-refused" : "wheel-payload-refused";
                Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_REWARDS_PEER_FAILED slot=" + peer.Slot
                        + " seat=" + seat + " message=" + (byte)message
                        + " reason=" + cause
                        + " action=release-du-pair-siege-repris-en-ia");
                RequestRelease(peer, cause, false);
                relache = true;
                return false;
            }
            if (result != LobbySendResult.Sent)
            {
                return false;
            }
            Debug.Log(
                "[SOLVEDEXNet] NET_RECOMPENSES side=server slot=" + peer.Slot
                    + " seat=" + seat + " rev=" + revision + " message=" + (byte)message
                    + " " + (partie == PartieDesRecompensesV29.Visibles
                        ? "visibles " + recompenses
                          + " nom=" + (string.IsNullOrEmpty(nomSigne) ? "absent" : "signe")
                        : "roue")
                    + " bytes=" + octets);
            return true;
        }

        /// <summary>
        /// Only Visibles maps to MatchmadeSeatRewards. Every other part value maps to the emote
        /// wheel message.
        /// </summary>
        private static LobbyMessage MessageDeLaPartie(PartieDesRecompensesV29 partie)
        {
            return partie == PartieDesRecompensesV29.Visibles
                ? LobbyMessage.MatchmadeSeatRewards
                : LobbyMessage.MatchmadeSeatEmoteWheel;
        }

        /// <summary>
        /// Mirrors SendMatchmadeSeatAppearance for one reward part. The message byte comes from
        /// MessageDeLaPartie. The test delegate is picked per part, so each part can be forced
        /// separately.
        /// </summary>
        private static LobbySendResult SendMatchmadeSeatRewardsPart(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            int seat,
            uint revision,
            SeatRewardsV29 recompenses,
            string nomSigne,
            PartieDesRecompensesV29 partie,
            bool crierChaqueEchec,
            out int octets)
        {
            octets = 0;
            LobbyMessage message = MessageDeLaPartie(partie);
            Func<int, int, int> injected = partie == PartieDesRecompensesV29.Visibles
                ? seatRewardsSendForTests : seatWheelSendForTests;
            if (injected != null)
            {
                LobbySendResult forced = (LobbySendResult)injected(slot, seat);
                if (forced == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(
                        message, -5, crierChaqueEchec);
                }
                if (forced == LobbySendResult.Sent)
                {
                    byte[] injectedPayload;
                    string injectedError;
                    // The size follows the same one-plus-payload rule as the appearance hook,
                    // using the part encoder.
                    octets = SeatAppearanceWireV29.TryEncodePartPayload(
                        partie, seat, revision, recompenses, nomSigne,
                        out injectedPayload, out injectedError) ? 1 + injectedPayload.Length : 0;
                }
                return forced;
            }
            DataStreamWriter writer;
            int beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(message, beginStatus, crierChaqueEchec);
            }
            string error;
            if (!SeatAppearanceWireV29.TryWritePart(
                    ref writer, (byte)message, partie, seat, revision, recompenses,
                    nomSigne, out octets, out error)
                || writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                Debug.LogError(
                    "[SOLVEDEXNet] SKELETON_REWARDS_PAYLOAD_REFUSED side=server slot=" + slot
                        + " seat=" + seat + " message=" + (byte)message
                        + " cause=" + (error ?? "writer-overflow")
                        + " action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            int sendStatus = owner.EndSend(writer);
            return sendStatus < 0
                ? ObserveLobbySendFailure(message, sendStatus, crierChaqueEchec)
                : LobbySendResult.Sent;
        }

        /// <summary>
        /// True only when all four flags are false. Any one of them being set blocks the name
        /// broadcast.
        /// </summary>
        private static bool LesNomsSontDiffusables(
            bool matchmade,
            bool matchStarted,
            bool remoteStartPending,
            bool departGele)
        {
            return !matchmade && !matchStarted && !remoteStartPending
                && !departGele;
        }

        /// <summary>
        /// Table autoritaire, un état par slot : un nom et un compte, ou null.
        /// Un siège libre est explicitement remis à zéro.
        /// </summary>
        private static byte CalculerLaTableDesNoms(
            ServerPeer[] peers, string[] noms, string[] comptes)
        {
            // Both tables are cleared first, so slots of departed peers end up null and not stale.
            Array.Clear(noms, 0, noms.Length);
            Array.Clear(comptes, 0, comptes.Length);
            byte occupation = 0;
            for (int i = 0; i < peers.Length; i++)
            {
                ServerPeer peer = peers[i];
                // Slots outside the table are ignored.
                if (peer == null || peer.Slot < 0 || peer.Slot >= noms.Length)
                {
                    continue;
                }
                // A slot counts as occupied even when its peer has no admission and thus no name.
                // For example, peers in slots 0 and 2 give an occupation of 5.
                occupation |= (byte)(1 << peer.Slot);
                noms[peer.Slot] = peer.Admission == null
                    ? null : peer.Admission.DisplayName;
                string compte = peer.Admission == null
                    ? null : peer.Admission.AccountId;
                // Un compte invalide s'efface silencieusement : jamais porté.
                comptes[peer.Slot] = CustomSeatNamesWireV27.EstUnCompte(compte)
                    ? compte : null;
            }
            return occupation;
        }

        /// <summary>
        /// Returns true at the first non-null entry. An array of only nulls returns false.
        /// </summary>
        private static bool ContientUnNom(string[] noms)
        {
            for (int i = 0; i < noms.Length; i++)
            {
                if (noms[i] != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The account table may be null, but the name table must not be.
        /// </summary>
        private static bool TableDecrite(string[] noms, string[] comptes)
        {
            return ContientUnNom(noms)
                || (comptes != null && ContientUnNom(comptes));
        }

        /// <summary>
        /// Sets one bit per non-null entry. For example, entries at indices 1 and 3 give a mask of
        /// 10.
        /// </summary>
        private static byte MasqueDesNoms(string[] noms)
        {
            byte masque = 0;
            for (int i = 0; i < noms.Length; i++)
            {
                if (noms[i] != null)
                {
                    masque |= (byte)(1 << i);
                }
            }
            return masque;
        }

        /// <summary>
        /// Le bloc doit partir : table changée, ou table décrite jamais
        /// livrée à ce pair.
        /// </summary>
        private static bool DoitLivrerLesNoms(
            ServerPeer peer, byte occupation, string[] noms, string[] comptes,
            bool tableDecrite)
        {
            if (!tableDecrite)
            {
                // Table vide : rien à annoncer, sauf remise à zéro si la
                // table antérieure portait des noms.
                return peer.NomsLivresNonVides;
            }
            // A first non-empty delivery or any change in occupation always resends, without
            // comparing strings.
            if (!peer.NomsLivresNonVides || peer.NomsOccupationLivree != occupation)
            {
                return true;
            }
            // Names and accounts are compared ordinally slot by slot. The peer's delivered arrays
            // must be at least as long as noms.
            for (int i = 0; i < noms.Length; i++)
            {
                if (!string.Equals(peer.NomsLivres[i], noms[i], StringComparison.Ordinal)
                    || !string.Equals(
                        peer.ComptesLivres[i], comptes[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records what the peer now holds, so DoitLivrerLesNoms can compare the next table against
        /// it. The peer's arrays must be at least as long as the source arrays for Array.Copy.
        /// </summary>
        private static void NoterLesNomsLivres(
            ServerPeer peer, byte occupation, string[] noms, string[] comptes,
            bool tableDecrite)
        {
            Array.Copy(noms, peer.NomsLivres, noms.Length);
            Array.Copy(comptes, peer.ComptesLivres, comptes.Length);
            peer.NomsOccupationLivree = occupation;
            peer.NomsLivresNonVides = tableDecrite;
        }

        /// <summary>
        /// Diffusion aux pairs de la table autoritaire des noms des sièges :
        /// immédiate à chaque changement de table, retentée à cadence fixe
        /// pour les pairs en contre-pression.
        /// </summary>
        private static void DiffuserLesNomsDesSieges(
            UtpDriverOwner owner, ServerPeer[] peers, string[] noms, string[] comptes)
        {
            // noms and comptes are buffers owned by the caller and are overwritten on every call.
            byte occupation = CalculerLaTableDesNoms(peers, noms, comptes);
            bool tableDecrite = TableDecrite(noms, comptes);
            byte envoyes = 0;
            int octetsEnvoyes = 0;

            for (int i = 0; i < peers.Length; i++)
            {
                ServerPeer peer = peers[i];
                if (peer == null || peer.Slot < 0
                    || peer.Rejecting || peer.ReleaseRequested
                    || peer.DisconnectScheduled
                    || !DoitLivrerLesNoms(
                        peer, occupation, noms, comptes, tableDecrite))
                {
                    continue;
                }
                // Retry timing uses each peer's own ProducerNowSeconds. The next-attempt time is
                // set to negative infinity after a success, which lets the next change go out at
                // once.
                double nowSeconds = peer.ProducerNowSeconds;
                if (nowSeconds < peer.NomsProchaineTentativeSecondes)
                {
                    continue;
                }
                int bytes;
                LobbySendResult result = SendCustomSeatNames(
                    owner, peer.Connection, peer.Slot, occupation, noms, comptes, out bytes);
                if (result == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.CustomSeatNames);
                    continue;
                }
                if (result == LobbySendResult.PayloadRefused)
                {
                    // Le payload ne sera pas meilleur en réessayant : la
                    // table est notée livrée.
                    NoterLesNomsLivres(peer, occupation, noms, comptes, tableDecrite);
                    continue;
                }
                if (result != LobbySendResult.Sent)
                {
                    // Contre-pression : nouvelle tentative à cadence fixe.
                    peer.NomsProchaineTentativeSecondes = nowSeconds
                        + NomsCadenceDeRetentativeSecondes;
                    // The deferral is logged once per backpressure episode. The flag is cleared
                    // again after a successful send.
                    if (!peer.NomsContrePressionJournalisee)
                    {
                        peer.NomsContrePressionJournalisee = true;
                        Debug.LogWarning(
                            "[SOLVEDEXNet] CUSTOM_SEAT_NAMES_DEFERRED slot=" + peer.Slot
                                + " cause=" + result
                                + " action=retente-toutes-les-"
                                + 50 + "ms");
                    }
                    continue;
                }
                NoterLesNomsLivres(peer, occupation, noms, comptes, tableDecrite);
                peer.NomsProchaineTentativeSecondes = double.NegativeInfinity;
                peer.NomsContrePressionJournalisee = false;
                envoyes |= (byte)(1 << peer.Slot);
                // octetsEnvoyes keeps the size of the last send, not a sum over recipients.
                octetsEnvoyes = bytes;
            }
            // With no recipient, nothing is flushed or logged.
            if (envoyes == 0)
            {
                return;
            }
            // The flush is skipped when there is no owner, but the summary is still logged.
            if (owner != null)
            {
                owner.FlushSend();
            }
            string resume = "[SOLVEDEXNet] CUSTOM_SEAT_NAMES_SENT occupiedMask=" + occupation
                + " namedMask=" + MasqueDesNoms(noms)
                + " accountMask=" + MasqueDesNoms(comptes)
                + " destinataires=" + envoyes
                + " bytes=" + octetsEnvoyes;
            Debug.Log(resume);
        }
    }
}
