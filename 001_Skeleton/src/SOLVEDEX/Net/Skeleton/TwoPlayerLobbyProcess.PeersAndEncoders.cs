/*
 * Keeps the server-side bookkeeping for each connection in the two-player lobby and writes lobby
 * control messages (seat names, seat loadout, match presentation, match tuning) onto a reliable
 * UTP send. Every send helper follows the same order: BeginSendControlReliable, write the payload,
 * then either AbortSend on refusal or EndSend, with transport failures routed through
 * ObserveLobbySendFailure. At launch, FigerLesFondationsDuRetour freezes per-slot admissions and a
 * replayable launch packet for rejoin. Each packet part is a managed byte array: one leading byte,
 * then the encoded payload. MatchmadeLobbyState anchors a presentation window on the first
 * admission, arms launch at the deadline and releases the simulated persona arrivals.
 * ServerCustomGameState seeds cast, hat and team per seat from a matchmade roster.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Holds the recovered salon appearance and its publish and delivery-closed flags.
        /// EcheanceDeLivraison starts as NaN, so every comparison against it is false until a real
        /// deadline is assigned.
        /// </summary>
        private sealed class DepartDuSalon
        {
            public SeatAppearanceSalonRecuperationV29 Recuperation;
            public bool Publie;
            public bool LivraisonClose;
            public double EcheanceDeLivraison = double.NaN;
        }

        /// <summary>
        /// Derives from InvalidOperationException, so any handler catching that base type also
        /// catches a peer protocol violation.
        /// </summary>
        private sealed class PeerProtocolException : InvalidOperationException
        {
            public PeerProtocolException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Mutable state for one server-side connection. Only Connection is readonly; every other
        /// field starts at the default written here.
        /// </summary>
        private sealed class ServerPeer
        {
            public readonly NetworkConnection Connection;
            /// <summary>
            /// Stays -1 until the peer is seated. FigerLesFondationsDuRetour looks up admissions by
            /// comparing this value against real slot numbers, so an unseated peer never supplies
            /// one.
            /// </summary>
            public int Slot = -1;
            public bool Ready;
            public bool CloseRequested;
            public bool Rejecting;
            public bool ReleaseRequested;
            public bool ReleaseClean;
            public string ReleaseReason;
            public uint ExpectedSequence = 1;
            public bool DisconnectScheduled;
            public int DisconnectResult;
            public JoinAdmissionAttempt Admission;

            // Adresse canonique de l'occupant, posée à l'admission.
            public OnlineRejoinAddressKey AdmissionAddress;

            public double AcceptedAtSeconds;
            /// <summary>
            /// Starts running when the peer object is built, so its elapsed time measures from the
            /// moment the connection was wrapped.
            /// </summary>
            public readonly Stopwatch Activity = Stopwatch.StartNew();

            // Hello reçu avant l'admission, conservé pour être rejoué.
            public byte[] PendingHello;
            public long PendingHelloOrder;

            public bool ArrivalCounted;
            public bool DepartureCounted;
            public int UnacknowledgedFormerSlotMask;
            public bool PresentationAcknowledged;
            /// <summary>
            /// The last-attempt timestamps start at negative infinity, so "now minus last attempt"
            /// is positive infinity on the first check and any minimum interval passes immediately.
            /// </summary>
            public double PresentationLastAttemptSeconds = double.NegativeInfinity;
            public int PresentationsSent;

            // Renvois du paquet de lancement retenu.
            public int LaunchRetryAttempts;
            public double LaunchRetryLastAttemptSeconds = double.NegativeInfinity;
            public bool LaunchRetryOpenedLogged;
            public string LaunchRetryLastCause;

            // Reprises du loadout de siège d'un siège servi.
            public double LoadoutLastAttemptSeconds = double.NegativeInfinity;
            public byte LoadoutSeatsDelivered;
            public byte AppearanceSeatsSent;
            public byte RewardsSeatsSent;

            // Décompte des messages de salon ignorés du pair.
            public int IgnoredCustomCommandMask;

            public bool ClosedByRemote;
            public int HelloReplaysServed;
            public int HelloReplaysIgnored;
            public bool HelloReplayThrottleLogged;

            public int HeartbeatsIgnored;
            public double HeartbeatLastServedSeconds = double.NegativeInfinity;
            public bool HeartbeatThrottleLogged;

            // Sequence du pong différé.
            public uint PendingPongSequence;

            public bool CustomMatchStartAttempted;
            public bool CustomMatchStartDelivered;
            public bool MatchTuningDelivered;
            public double CustomMatchStartDeadlineSeconds;
            public bool GraceRuntimeBytesLogged;
            public uint GraceHeartbeatLastSequence;
            public double GraceHeartbeatLastReplySeconds = double.NegativeInfinity;

            /// <summary>
            /// A second stopwatch, separate from Activity, also started at construction.
            /// ProducerNowSeconds reads it in seconds.
            /// </summary>
            public readonly Stopwatch Producteurs = Stopwatch.StartNew();
            public double ProducerNowSeconds => Producteurs.Elapsed.TotalSeconds;

            // Bornes de la reprise du hello de mi-match.
            public double HelloReplayLastServedSeconds = double.NegativeInfinity;

            /// <summary>
            /// Six entries per table, the same size as the other per-seat arrays in this file.
            /// </summary>
            public readonly string[] NomsLivres = new string[6];
            public readonly string[] ComptesLivres = new string[6];
            public byte NomsOccupationLivree;
            public bool NomsLivresNonVides;
            public bool NomsContrePressionJournalisee;
            public double NomsProchaineTentativeSecondes = double.NegativeInfinity;

            /// <summary>
            /// Only binds the connection; Slot stays -1 and the sequence stays 1 until the lobby
            /// assigns them.
            /// </summary>
            public ServerPeer(NetworkConnection connection)
            {
                Connection = connection;
            }
        }

        /// <summary>
        /// Sends the seat-name table to one peer. When the substitution hook is set, it decides the
        /// result and the transport is never touched. Otherwise the payload is written into a
        /// reliable control send. A payload refusal is logged and returned as PayloadRefused
        /// without calling the failure observer; transport failures go through the observer with
        /// the loud flag off.
        /// </summary>
        private static LobbySendResult SendCustomSeatNames(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            byte occupation,
            string[] noms,
            string[] comptes,
            out int octets)
        {
            // Zeroed first so every early return reports zero bytes unless a send actually
            // completes.
            octets = 0;
            // Read once into a local so the null check and the call use the same delegate.
            var substitution = seatNamesSendForTests;
            if (substitution != null)
            {
                var resultatTeste = (LobbySendResult)substitution(slot);
                if (resultatTeste == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(LobbyMessage.CustomSeatNames, -5, false);
                }
                if (resultatTeste == LobbySendResult.Sent)
                {
                    var porteSubstitue = CustomSeatNamesWireV27.TryEncode(occupation, noms, comptes, out var message, out _);
                    // Counts one byte beyond the encoded payload: a 40-byte payload reports 41. If
                    // encoding fails, octets is 0 even though the result stays Sent.
                    octets = porteSubstitue ? 1 + message.Length : 0;
                }
                return resultatTeste;
            }

            var writer = default(DataStreamWriter);
            var begin = owner.BeginSendControlReliable(connection, out writer);
            // Begin reports success only as exactly 0. EndSend below treats any non-negative value
            // as success.
            if (begin != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.CustomSeatNames, begin, false);
            }

            // HasFailedWrites is checked as well, so a writer overflow is caught even when
            // TryWrite returns true. In that case refusExact is null and the log reports
            // writer-overflow.
            if (!CustomSeatNamesWireV27.TryWrite(ref writer, 24, occupation, noms, comptes, out octets, out string refusExact) ||
                writer.HasFailedWrites)
            {
                // Each begun send ends in either AbortSend or EndSend, never neither.
                owner.AbortSend(writer);
                octets = 0;
                Debug.LogError(
                    $"[SOLVEDEXNet] SKELETON_SEAT_NAMES_PAYLOAD_REFUSED side=server slot={slot} cause={refusExact ?? "writer-overflow"} " +
                    "action=table-non-livree-pair-conserve");
                return LobbySendResult.PayloadRefused;
            }

            var end = owner.EndSend(writer);
            // A negative end status voids the byte count before reporting the failure.
            if (end < 0)
            {
                octets = 0;
                return ObserveLobbySendFailure(LobbyMessage.CustomSeatNames, end, false);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Same begin/write/end shape as SendCustomSeatNames but reports no byte count.
        /// crierChaqueEchec is passed to the failure observer unchanged, on both the hook path and
        /// the real path.
        /// </summary>
        private static LobbySendResult SendMatchmadeSeatLoadout(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            int seat,
            MatchmadeSeatLoadoutV26 loadout,
            bool crierChaqueEchec)
        {
            // The hook receives both slot and seat; any result other than Backpressure is returned
            // as is.
            var substitution = seatLoadoutSendForTests;
            if (substitution != null)
            {
                var resultatTeste = (LobbySendResult)substitution(slot, seat);
                if (resultatTeste == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatLoadout, -5, crierChaqueEchec);
                }
                return resultatTeste;
            }

            var writer = default(DataStreamWriter);
            var begin = owner.BeginSendControlReliable(connection, out writer);
            if (begin != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatLoadout, begin, crierChaqueEchec);
            }
            if (!MatchmadeSeatLoadoutWireV26.TryWrite(ref writer, 22, seat, loadout, out var refusExact) ||
                writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                Debug.LogError(
                    $"[SOLVEDEXNet] SKELETON_LOADOUT_PAYLOAD_REFUSED side=server slot={slot} seat={seat} " +
                    $"cause={refusExact ?? "writer-overflow"} action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            var end = owner.EndSend(writer);
            if (end < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatLoadout, end, crierChaqueEchec);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Builds one presentation entry per roster seat, taking the cast index from the snapshot
        /// and the display name from the roster. The snapshot must answer GetCastIndex for every
        /// seat below roster.SeatCount.
        /// </summary>
        private static MatchmadePresentationSeatV25[] BuildPresentationSeats(
            PlayableOnlineCustomGameSnapshot casts,
            MatchmadeRoster roster)
        {
            var seats = new MatchmadePresentationSeatV25[roster.SeatCount];
            for (var seat = 0; seat < roster.SeatCount; seat += 1)
            {
                seats[seat] = new MatchmadePresentationSeatV25
                {
                    CastIndex = casts.GetCastIndex(seat),
                    DisplayName = roster.Seat(seat).DisplayName
                };
            }
            return seats;
        }

        /// <summary>
        /// Unlike the other senders, a payload refusal here throws after aborting the send rather
        /// than returning PayloadRefused. Transport failures are always observed with the loud flag
        /// set.
        /// </summary>
        private static LobbySendResult SendMatchmadePresentation(
            UtpDriverOwner owner,
            NetworkConnection connection,
            long serverNowUnixMilliseconds,
            long deadlineUnixMilliseconds,
            MatchmadePresentationSeatV25[] seats)
        {
            var writer = default(DataStreamWriter);
            var beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchPresentation, beginStatus, true);
            }
            if (!MatchmadePresentationWireV25.TryWrite(
                    ref writer,
                    20,
                    serverNowUnixMilliseconds,
                    deadlineUnixMilliseconds,
                    seats,
                    out var refusExact) ||
                writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                // Propagates to the caller instead of becoming a result value; the abort above has
                // already closed the begun send.
                throw new InvalidOperationException(
                    $"UTP writer rejected MatchPresentation : cause={refusExact ?? "writer-overflow"}.");
            }

            var endStatus = owner.EndSend(writer);
            if (endStatus < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchPresentation, endStatus, true);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Re-evaluated on every read: the override wins when non-null, otherwise the current
        /// environment's tuning. FigerLesFondationsDuRetour reads it once into a local so the
        /// packet and its message use the same value.
        /// </summary>
        private static MatchTuningV28 ReglageDuMatch =>
            matchTuningForTests ?? PlayableOnlineNetTuningEnvironment.Current.MatchTuning;

        /// <summary>
        /// Reports where a send stopped: "begin" with the begin status, "payload" with utpStatus 0,
        /// "end" with the negative end status. On success it reports "sent" with the non-negative
        /// end status.
        /// </summary>
        private static LobbySendResult SendMatchTuning(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            MatchTuningV28 reglage,
            bool crierChaqueEchec,
            out int utpStatus,
            out string sendStage)
        {
            utpStatus = 0;
            sendStage = "sent";
            var writer = default(DataStreamWriter);
            var begin = owner.BeginSendControlReliable(connection, out writer);
            if (begin != 0)
            {
                utpStatus = begin;
                sendStage = "begin";
                return ObserveLobbySendFailure(LobbyMessage.MatchTuning, begin, crierChaqueEchec);
            }
            if (!MatchTuningWireV28.TryWrite(ref writer, reglage) || writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                sendStage = "payload";
                Debug.LogError(
                    $"[SOLVEDEXNet] SKELETON_MATCH_TUNING_PAYLOAD_REFUSED side=server slot={slot} " +
                    "action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            var end = owner.EndSend(writer);
            if (end < 0)
            {
                utpStatus = end;
                sendStage = "end";
                return ObserveLobbySendFailure(LobbyMessage.MatchTuning, end, crierChaqueEchec);
            }
            // On success the end status is kept as well, so callers can log it alongside "sent".
            utpStatus = end;
            return LobbySendResult.Sent;
        }

        // Fondations du retour en partie, figées au lancement : admissions par
        // siège et paquet de lancement rejouable à l'identique.
        private static PlayableOnlineRejoinFoundations FigerLesFondationsDuRetour(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozen,
            byte aiSeatMask,
            JoinAdmissionRegistry admissionRegistry,
            MatchmadeRoster roster,
            string[] nomsGeles,
            string[] comptesGeles,
            byte occupationDesNoms,
            string[] nomsSignesMatchmade)
        {
            // Every step is inside the try, so any exception while freezing yields null and the
            // match continues without rejoin support.
            try
            {
                var actorCount = frozen.ActorCount;
                var admissions = new JoinAdmissionAttempt[actorCount];
                for (var slot = 0; slot < actorCount; slot++)
                {
                    // Only slots whose bit is clear in aiSeatMask are looked up; the first peer
                    // seated there supplies its admission. With actorCount 3 and aiSeatMask 0b100,
                    // slots 0 and 1 are searched and slot 2 stays null.
                    if ((aiSeatMask & (1 << slot)) == 0)
                    {
                        foreach (var peer in peers)
                        {
                            if (peer != null && peer.Slot == slot)
                            {
                                admissions[slot] = peer.Admission;
                                break;
                            }
                        }
                    }
                }

                // Message d'apparence par siège (null pour un siège sans apparence).
                var seatAppearances = new byte[actorCount][];
                // Récompenses par siège, alignées sur l'apparence du même siège.
                var seatRewards27 = new byte[actorCount][];
                var seatRewards28 = new byte[actorCount][];
                // The two loops are exclusive on roster. With a roster, only seats below both
                // actorCount and SeatCount are filled and the rest stay null. Without one, every
                // slot is encoded from the published appearances.
                for (var slot = 0; roster != null && slot < actorCount && slot < roster.SeatCount; slot++)
                {
                    seatAppearances[slot] = EncoderLeMessageDeSiege(roster, slot);
                    // The signed name is passed only when the array reaches this slot; otherwise
                    // the reward encoding gets null.
                    EncoderLesRecompensesDuSiege(
                        slot,
                        seatAppearances[slot],
                        nomsSignesMatchmade != null && slot < nomsSignesMatchmade.Length ? nomsSignesMatchmade[slot] : null,
                        out seatRewards27[slot],
                        out seatRewards28[slot]);
                }
                for (var slot = 0; roster == null && slot < actorCount; slot++)
                {
                    seatAppearances[slot] = EncoderLApparencePublieeDuSiege(OnlineSeatApparences.Get(slot), slot);
                    EncoderLesRecompensesDuSiege(slot, seatAppearances[slot], null, out seatRewards27[slot], out seatRewards28[slot]);
                }

                var reglageDuRetour = ReglageDuMatch;
                byte[] reglageMessage = null;
                // The base tuning produces no message, leaving reglageMessage null. Otherwise the
                // array is one leading byte plus the encoded tuning: a 30-byte payload gives a
                // 31-byte message.
                if (!reglageDuRetour.IsBase)
                {
                    var charge = MatchTuningWireV28.Encode(reglageDuRetour);
                    reglageMessage = new byte[1 + charge.Length];
                    reglageMessage[0] = 25;
                    Buffer.BlockCopy(charge, 0, reglageMessage, 1, charge.Length);
                }

                // Noms de la table figée du match.
                byte[] nomsMessage = null;
                // Names go in only when there is a frozen name table and TableDecrite accepts it.
                // An encoding refusal is logged and the packet is built without names rather than
                // failing.
                if (nomsGeles != null && TableDecrite(nomsGeles, comptesGeles))
                {
                    if (CustomSeatNamesWireV27.TryEncode(occupationDesNoms, nomsGeles, comptesGeles, out var charge, out var refusExact))
                    {
                        nomsMessage = new byte[1 + charge.Length];
                        nomsMessage[0] = 24;
                        Buffer.BlockCopy(charge, 0, nomsMessage, 1, charge.Length);
                    }
                    else
                    {
                        Debug.LogWarning(
                            $"[SOLVEDEXNet] PLAYABLE_REJOIN_PACKET_NAMES_REFUSED cause={refusExact} consequence=paquet-de-retour-sans-noms");
                    }
                }

                // The roster snapshot and the match-start message are both encoded from the same
                // frozen snapshot, so a replay matches the launch.
                var packet = new PlayableOnlineLaunchPacket(
                    frozen,
                    reglageDuRetour,
                    EncoderLeSnapshotDeLobby(LobbyMessage.RosterSnapshot, frozen),
                    reglageMessage,
                    seatAppearances,
                    seatRewards27,
                    seatRewards28,
                    nomsMessage,
                    EncoderLeSnapshotDeLobby(LobbyMessage.MatchStart, frozen));
                return new PlayableOnlineRejoinFoundations(admissionRegistry, admissions, packet);
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"[SOLVEDEXNet] PLAYABLE_REJOIN_FOUNDATIONS_DROPPED cause=capture:{exception.GetType().Name} " +
                    "consequence=retour-en-partie-refuse-pour-ce-match match=conserve");
                return null;
            }
        }

        private static PlayableOnlineRejoinFoundations AttacherLEmpreinteDuHello(
            PlayableOnlineRejoinFoundations fondations,
            byte[] catalogFingerprint)
        {
            // Null foundations pass through as null; otherwise the result of
            // AttachCatalogFingerprint is returned.
            return fondations?.AttachCatalogFingerprint(catalogFingerprint);
        }

        private static byte[] EncoderLeSnapshotDeLobby(LobbyMessage message, PlayableOnlineCustomGameSnapshot snapshot)
        {
            // The temporary native buffer is cleared and always disposed in finally, even when a
            // failed write throws. The written bytes are copied into a managed array before
            // disposal.
            var snapshotBuffer = new NativeArray<byte>(CustomGameTeamMessageLength, Allocator.Temp, NativeArrayOptions.ClearMemory);
            try
            {
                var writer = new DataStreamWriter(snapshotBuffer);
                WriteCustomGameMessagePayload(ref writer, message, snapshot);
                if (writer.HasFailedWrites)
                {
                    throw new InvalidOperationException($"Launch packet writer rejected {message}.");
                }
                return CopierLesOctetsEcrits(writer);
            }
            finally
            {
                snapshotBuffer.Dispose();
            }
        }

        // Apparence d'un siège matchmade depuis le MatchmadeRoster : le loadout
        // servi s'il existe, sinon l'apparence publiée du siège.
        private static byte[] EncoderLeMessageDeSiege(MatchmadeRoster roster, int seat)
        {
            // A served loadout is written as a full loadout message into a buffer sized to the
            // payload ceiling; a refusal logs and leaves the seat without an outfit. Otherwise the
            // published appearance is used, and only when the roster seat has an appearance
            // reference.
            var loadout = roster.Seat(seat).Loadout;
            if (loadout.Servi)
            {
                var buffer = new NativeArray<byte>(
                    UtpDriverProfile.Canonical.ApplicationPayloadCeiling,
                    Allocator.Temp,
                    NativeArrayOptions.ClearMemory);
                try
                {
                    var writer = new DataStreamWriter(buffer);
                    if (!MatchmadeSeatLoadoutWireV26.TryWrite(
                            ref writer,
                            22,
                            seat,
                            loadout,
                            out var refusExact) ||
                        writer.HasFailedWrites)
                    {
                        Debug.LogWarning(
                            $"[SOLVEDEXNet] PLAYABLE_REJOIN_PACKET_SEAT_REFUSED seat={seat} cause={refusExact ?? "writer-overflow"} " +
                            "consequence=siege-sans-tenue-au-retour");
                        return null;
                    }
                    // The copy happens inside try, before the finally disposes the buffer the
                    // writer points into.
                    return CopierLesOctetsEcrits(writer);
                }
                finally
                {
                    buffer.Dispose();
                }
            }
            return EncoderLApparencePublieeDuSiege(
                roster.Seat(seat).HasAppearanceRef ? OnlineSeatApparences.Get(seat) : null,
                seat);
        }

        /// <summary>
        /// Returns null for a missing appearance or an encoding refusal (the refusal is logged).
        /// Otherwise it returns one leading byte followed by the encoded appearance.
        /// </summary>
        private static byte[] EncoderLApparencePublieeDuSiege(SeatAppearanceV27 apparence, int seat)
        {
            if (apparence == null)
            {
                return null;
            }
            if (!SeatAppearanceWireV27.TryEncode(apparence, out var charge, out var refusExact))
            {
                Debug.LogWarning(
                    $"[SOLVEDEXNet] PLAYABLE_REJOIN_PACKET_SEAT_REFUSED seat={seat} cause={refusExact} " +
                    "consequence=siege-sans-apparence-au-retour");
                return null;
            }
            var message = new byte[1 + charge.Length];
            message[0] = 23;
            Buffer.BlockCopy(charge, 0, message, 1, charge.Length);
            return message;
        }

        // Récompenses du siège : exigent une apparence publiée au siège, et
        // sont réemballées avec la révision de cette apparence.
        private static void EncoderLesRecompensesDuSiege(int seat, byte[] messageDeSiege, string nomSigne, out byte[] recompenses27, out byte[] roue28)
        {
            // Rewards are produced only when the seat message is non-empty and starts with the
            // same leading byte EncoderLApparencePublieeDuSiege writes, and only when both the
            // live appearance and the rewards exist. Both outputs stay null unless every check
            // passes.
            recompenses27 = null;
            roue28 = null;
            if (messageDeSiege == null || messageDeSiege.Length == 0 || messageDeSiege[0] != 23)
            {
                return;
            }
            var apparence = OnlineSeatApparences.Get(seat);
            var recompenses = OnlineSeatRecompenses.Get(seat);
            if (apparence == null || recompenses == null)
            {
                return;
            }
            // Les deux parties d'un coup : toutes deux ou aucune.
            var visible = EncoderUnePartieDuPaquet(PartieDesRecompensesV29.Visibles, seat, apparence.Revision, recompenses, nomSigne, out var refus);
            // The wheel part is skipped when the visible part fails, so refus always holds the
            // cause that stopped the encoding.
            var dejaRoule = visible == null ? null : EncoderUnePartieDuPaquet(PartieDesRecompensesV29.Roue, seat, apparence.Revision, recompenses, null, out refus);
            if (visible == null || dejaRoule == null)
            {
                Debug.LogWarning(
                    $"[SOLVEDEXNet] PLAYABLE_REJOIN_PACKET_REWARDS_REFUSED seat={seat} cause={refus} " +
                    "consequence=siege-sans-recompenses-au-retour");
                return;
            }
            recompenses27 = visible;
            roue28 = dejaRoule;
        }

        private static byte[] EncoderUnePartieDuPaquet(PartieDesRecompensesV29 partie, int seat, uint revision, SeatRewardsV29 recompenses, string nomSigne, out string refus)
        {
            // The leading byte comes from MessageDeLaPartie, so each part carries its own message
            // kind ahead of the payload.
            if (!SeatAppearanceWireV29.TryEncodePartPayload(partie, seat, revision, recompenses, nomSigne, out var charge, out refus))
            {
                return null;
            }
            var message = new byte[1 + charge.Length];
            message[0] = (byte)MessageDeLaPartie(partie);
            Buffer.BlockCopy(charge, 0, message, 1, charge.Length);
            return message;
        }

        private static byte[] CopierLesOctetsEcrits(DataStreamWriter writer)
        {
            // Copies only writer.Length bytes, not the whole buffer. It must run before the buffer
            // behind the writer is disposed.
            var native = writer.AsNativeArray();
            var octets = new byte[writer.Length];
            for (var index = 0; index < octets.Length; index += 1)
            {
                octets[index] = native[index];
            }
            return octets;
        }

        // Bots nommés du MatchmadeRoster par siège d'acteur (null pour un humain,
        // un libre ou un siège hors roster).
        private static BotSeatProfile[] ProfilsDesFauxProfils(MatchmadeRoster roster, int actorCount)
        {
            // Returns an array of actorCount entries; only persona seats below both actorCount and
            // SeatCount get a profile, and every other entry stays null.
            var profils = new BotSeatProfile[actorCount];
            for (var seat = 0; roster != null && seat < actorCount && seat < roster.SeatCount; seat += 1)
            {
                if (roster.Seat(seat).IsPersona)
                {
                    profils[seat] = roster.Seat(seat).BotProfile;
                }
            }
            return profils;
        }

        // Roster stable commun d'un match matchmade. Les comptes des humains
        // portent l'identité bootstrap ; les bots ont null.
        private static PlayableOnlineParticipantRoster FreezeMatchmadeParticipantRoster(
            MatchmadeRoster roster,
            int actorCount)
        {
            try
            {
                // Seats beyond roster.SeatCount keep a null account id.
                var accountIds = new string[actorCount];
                for (var seat = 0; seat < actorCount && seat < roster.SeatCount; seat += 1)
                {
                    accountIds[seat] = roster.Seat(seat).AccountId;
                }

                // Without personas, account ids are required for every seat. With personas, the
                // persona ids are frozen alongside the account ids instead.
                if (!roster.HasPersonas)
                {
                    return PlayableOnlineParticipantRoster.Freeze(accountIds, actorCount, requiresAccountIds: true);
                }

                var personaIds = new string[actorCount];
                for (var seat = 0; seat < actorCount && seat < roster.SeatCount; seat += 1)
                {
                    personaIds[seat] = roster.Seat(seat).PersonaId;
                }
                return PlayableOnlineParticipantRoster.Freeze(accountIds, personaIds, actorCount);
            }
            catch (Exception)
            {
                // Any exception while freezing degrades to an unattestable roster of actorCount
                // seats, so the caller always gets a roster.
                Debug.LogError("[SOLVEDEXMatch] MATCH_RESULT_ROSTER_DEGRADED reason=matchmade-participant-roster-invalid");
                return PlayableOnlineParticipantRoster.CreateUnattestableTotal(actorCount);
            }
        }

        // ---------------- lobby du match matchmade ----------------

        private sealed class MatchmadeLobbyState
        {
            /// <summary>
            /// The clock is supplied by the caller; every timing property below reads it, while the
            /// anchor separately records the wall clock.
            /// </summary>
            private readonly Stopwatch monotonic;
            // Arrivées retenues des sièges bots nommés (tirées une fois, figées).
            private readonly double[] arriveesDesFauxProfils;
            private byte fauxProfilsArrives;
            private double anchorMonotonicSeconds;
            private long anchorUnixMilliseconds;
            private double launchArmedAtSeconds;
            private bool verdictJournalise;
            /// <summary>
            /// Six entries, matched by the SiegesAuNomConnu bitmask, which records which seats have
            /// had a signed name retained.
            /// </summary>
            private readonly string[] nomsSignes = new string[6];

            public MatchmadeLobbyState(MatchmadeRoster roster, int presentationSeconds, Stopwatch monotonic)
            {
                Roster = roster;
                PresentationSeconds = presentationSeconds;
                this.monotonic = monotonic;
                // Drawn in the constructor, so the arrival offsets stay fixed for the lifetime of
                // the state.
                arriveesDesFauxProfils = TirerLesArriveesDesFauxProfils(roster, presentationSeconds);
            }

            public SeatAppearanceRecuperationV27 Apparences { get; set; }
            public bool ApparencesPubliees { get; set; }
            /// <summary>
            /// Settled either when there is no recovery to wait for or once it has been published.
            /// </summary>
            public bool ApparencesTranchees => Apparences == null || ApparencesPubliees;
            public byte SiegesAuNomConnu { get; private set; }
            public byte FauxProfilsArrives => fauxProfilsArrives;
            public byte SiegesDejaServis { get; private set; }
            /// <summary>
            /// Out-of-range seats are ignored. An empty name is stored as null but still marks the
            /// seat as known: seat 2 with "" leaves entry 2 null and sets bit 0b100.
            /// </summary>
            public void RetenirLeNomSigne(int seat, string nomSigne)
            {
                if (seat < 0 || seat >= nomsSignes.Length)
                {
                    return;
                }
                nomsSignes[seat] = string.IsNullOrEmpty(nomSigne) ? null : nomSigne;
                SiegesAuNomConnu |= (byte)(1 << seat);
            }
            public string NomSigne(int seat) => seat >= 0 && seat < nomsSignes.Length ? nomsSignes[seat] : null;
            public string[] CopierLesNomsSignes() => (string[])nomsSignes.Clone();
            /// <summary>
            /// Armed launch settles every seat. Otherwise the seat's bit decides; the range allows
            /// up to 7, but RetenirLeNomSigne only sets bits 0 to 5.
            /// </summary>
            public bool LeNomDuSiegeEstTranche(int seat) =>
                LaunchArmed || (seat >= 0 && seat < 8 &&
                                (SiegesAuNomConnu & (byte)(1 << seat)) != 0);
            public MatchmadeRoster Roster { get; }
            public int PresentationSeconds { get; }
            public bool Anchored { get; private set; }
            public bool LaunchArmed { get; private set; }
            public double NowSeconds => monotonic.Elapsed.TotalSeconds;
            /// <summary>
            /// Open only between the first admission and the arming of launch.
            /// </summary>
            public bool PresentationWindowOpen => Anchored && !LaunchArmed;

            public void AnchorOnFirstAdmission()
            {
                // Only the first call anchors; later calls change nothing. Both the monotonic
                // instant and the wall-clock instant are taken together.
                if (Anchored)
                {
                    return;
                }
                Anchored = true;
                anchorMonotonicSeconds = monotonic.Elapsed.TotalSeconds;
                anchorUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                UnityEngine.Debug.Log(
                    $"[SOLVEDEXNet] MATCHMADE_PRESENTATION_ANCHORED seconds={PresentationSeconds} seats={Roster.SeatCount}");
            }

            /// <summary>
            /// Zero before anchoring, so timers based on it never advance early.
            /// </summary>
            public double ElapsedSinceAnchorSeconds => Anchored
                ? monotonic.Elapsed.TotalSeconds - anchorMonotonicSeconds
                : 0d;

            /// <summary>
            /// Wall-clock time at the anchor plus monotonic elapsed time, so later wall-clock
            /// changes do not move it. Anchor 1,000,000 ms and 2.5 s elapsed give 1,002,500.
            /// </summary>
            public long ServerNowUnixMilliseconds =>
                anchorUnixMilliseconds + (long)(ElapsedSinceAnchorSeconds * 1000d);

            /// <summary>
            /// Fixed from the anchor: 15 presentation seconds give anchor + 15,000. The cast to
            /// long comes before the multiplication.
            /// </summary>
            public long DeadlineUnixMilliseconds =>
                anchorUnixMilliseconds + (long)PresentationSeconds * 1000L;

            public bool TryArmLaunch(bool matchStarted)
            {
                // The arming decision is delegated to the policy with the current anchor, start
                // and armed state and the elapsed time. Only on approval is the arming instant
                // recorded for the start grace.
                if (!MatchmadeLobbyPolicy.ShouldArmLaunchAtDeadline(
                        Anchored, matchStarted, LaunchArmed,
                        ElapsedSinceAnchorSeconds, PresentationSeconds))
                {
                    return false;
                }
                LaunchArmed = true;
                launchArmedAtSeconds = monotonic.Elapsed.TotalSeconds;
                return true;
            }

            // Vrai pendant les deux secondes qui suivent l'armement du lancement.
            public bool IsWithinStartGrace => LaunchArmed &&
                monotonic.Elapsed.TotalSeconds - launchArmedAtSeconds < 2d;

            // Le fanion de verdict du lobby matchmade (décrété une seule fois).
            public bool MarquerLeVerdictUneFois()
            {
                // Returns true on the first call only; every later call returns false.
                if (verdictJournalise)
                {
                    return false;
                }
                verdictJournalise = true;
                return true;
            }

            // Solde les arrivées simulées échues des faux profils et retient leur
            // nom signé ; toutes arrivent dès que le lancement est armé.
            public int FaireArriverLesFauxProfils()
            {
                // Returns how many personas arrived on this call: 0 with no roster, no personas or
                // no anchor. Offsets [NaN, 3.2] at 4 s elapsed release seat 1 and return 1; the
                // next call returns 0. Each arrival also retains the signed name derived from the
                // seat's display name.
                if (Roster == null || !Roster.HasPersonas || !Anchored)
                {
                    return 0;
                }
                var ecoule = ElapsedSinceAnchorSeconds;
                var arrives = 0;
                for (var seat = 0; seat < Roster.SeatCount && seat < arriveesDesFauxProfils.Length; seat += 1)
                {
                    var bit = (byte)(1 << seat);
                    // Non-persona seats (NaN) and seats that already arrived are skipped, so each
                    // persona arrives at most once.
                    if (double.IsNaN(arriveesDesFauxProfils[seat]) || (fauxProfilsArrives & bit) != 0)
                    {
                        continue;
                    }
                    if (LaunchArmed || ecoule >= arriveesDesFauxProfils[seat])
                    {
                        fauxProfilsArrives |= bit;
                        RetenirLeNomSigne(seat, SeatDisplayName.NomSigneDUnFauxProfil(Roster.Seat(seat).DisplayName));
                        arrives += 1;
                    }
                }
                return arrives;
            }

            /// <summary>
            /// Served seats are kept as bits in a byte. Slots outside 0 to 7 read as not served,
            /// and marking or forgetting them is ignored.
            /// </summary>
            public bool EstServi(int slot) => slot >= 0 && slot < 8 &&
                (SiegesDejaServis & (byte)(1 << slot)) != 0;
            public void MarquerSiegeServi(int slot)
            {
                if (slot >= 0 && slot < 8)
                {
                    SiegesDejaServis |= (byte)(1 << slot);
                }
            }
            public void OublierSiegeServi(int slot)
            {
                if (slot >= 0 && slot < 8)
                {
                    // The complement is taken on an int and then cast to byte, clearing only this
                    // slot's bit.
                    SiegesDejaServis &= (byte)~(1 << slot);
                }
            }

            // Tire les arrivées une fois : NaN pour un siège qui n'est pas un faux profil.
            private static double[] TirerLesArriveesDesFauxProfils(MatchmadeRoster roster, int presentationSeconds)
            {
                // All six entries start as NaN. Only persona seats below the roster's seat count
                // receive an offset from the policy, computed from a value drawn by a generator
                // built from the bot profile's Seed.
                var arrivees = new double[6];
                for (var index = 0; index < arrivees.Length; index += 1)
                {
                    arrivees[index] = double.NaN;
                }
                if (roster == null || !roster.HasPersonas)
                {
                    return arrivees;
                }
                for (var seat = 0; seat < roster.SeatCount && seat < arrivees.Length; seat += 1)
                {
                    var rosterSeat = roster.Seat(seat);
                    if (!rosterSeat.IsPersona)
                    {
                        continue;
                    }
                    var prng = new BotPrivateRandom(rosterSeat.BotProfile.Seed, 1UL);
                    arrivees[seat] = MatchmadeLobbyPolicy.PersonaArrivalOffsetSeconds(prng.Value(), presentationSeconds);
                }
                return arrivees;
            }
        }

        // ---------------- contenu de salon du match matchmade ----------------

        private sealed partial class ServerCustomGameState
        {
            /// <summary>
            /// Without a roster or catalog, every cast index stays -1 and the matchmade mask stays
            /// 0.
            /// </summary>
            public ServerCustomGameState(int maximumCastIndex)
                : this(maximumCastIndex, null, null)
            {
            }

            /// <summary>
            /// Starts at 1 rather than 0.
            /// </summary>
            public uint Revision { get; private set; } = 1;
            public int LobbyGestureCount { get; private set; }
            public void NoteLobbyGesture() => LobbyGestureCount += 1;
            /// <summary>
            /// Defaults to the policy's death-match goal for the value 2.
            /// </summary>
            public int ScoreGoal { get; private set; } = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(2);
            private readonly int maximumCastIndex;
            private readonly byte matchmadeSeatMask;
            /// <summary>
            /// Cast indices are set to -1 by the constructor; hat and team entries keep their zero
            /// defaults.
            /// </summary>
            private readonly int[] castIndices = new int[6];
            private readonly int[] hatIndices = new int[6];
            private readonly int[] teamAssignments = new int[6];
            private bool scoreGoalCustomized;

            public ServerCustomGameState(
                int maximumCastIndex,
                MatchmadeRoster matchmadeRoster,
                System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs)
            {
                // Validated before any field is set, so an invalid maximum throws without leaving
                // a partly built state.
                if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(maximumCastIndex)) throw new ArgumentOutOfRangeException(nameof(maximumCastIndex));
                this.maximumCastIndex = maximumCastIndex;
                for (var index = 0; index < castIndices.Length; index += 1)
                {
                    castIndices[index] = -1;
                }
                // Non-matchmade games stop here, with every cast index at -1.
                if (matchmadeRoster == null)
                {
                    return;
                }

                matchmadeSeatMask = matchmadeRoster.OccupiedMask;
                // Défaut du match = première cast non retirée du catalogue, sinon 0.
                var defaultCast = MatchmadeLobbyPolicy.ResolveMatchDefaultCastIndex(
                    orderedCatalogSlugs,
                    OnlineCastCatalogSlugs.IsRetired,
                    out var defaultSource);
                // A default that cannot be selected under the maximum falls back to 0.
                if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(defaultCast, maximumCastIndex))
                {
                    defaultCast = 0;
                }
                Debug.Log(
                    $"[SOLVEDEXNet] MATCHMADE_DEFAULT_CAST cast={defaultCast} source={defaultSource} " +
                    $"slug={DecrireLaPosition(orderedCatalogSlugs, defaultCast)} retires={OnlineCastCatalogSlugs.RetiredCount}");
                // The team count is set before the per-seat team assignments below.
                SetHostTeamCount(matchmadeRoster.TeamCount);
                for (var seat = 0; seat < matchmadeRoster.SeatCount; seat += 1)
                {
                    var rosterSeat = matchmadeRoster.Seat(seat);
                    SetTeamAssignment(
                        seat,
                        rosterSeat.Team);
                    var resolution = MatchmadeLobbyPolicy.ResolveCastIndex(
                        rosterSeat.CreatureSlug,
                        orderedCatalogSlugs,
                        OnlineCastCatalogSlugs.IsRetired,
                        defaultCast,
                        out var index);
                    // A resolved index that cannot be selected is replaced by the default, and the
                    // logged resolution becomes DefaultedUnknownSlug.
                    if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(index, maximumCastIndex))
                    {
                        index = defaultCast;
                        resolution = MatchmadeCastResolution.DefaultedUnknownSlug;
                    }
                    castIndices[seat] = index;
                    // The gameplay hat comes from the seat's loadout; its source is only logged.
                    hatIndices[seat] = OnlineMatchmadeLoadouts.ResolveGameplayHatIndex(
                        rosterSeat.Loadout,
                        out var hatSource);
                    Debug.Log(
                        $"[SOLVEDEXNet] MATCHMADE_SEAT_CAST seat={seat} cast={index} resolution={resolution} " +
                        $"slug={DecrireLeSlug(rosterSeat)} hat={hatIndices[seat]} hatSource={hatSource}");
                }
            }

            private static string DecrireLaPosition(System.Collections.Generic.IReadOnlyList<string> orderedCatalogSlugs, int index)
            {
                // Used only for logging: a missing catalog or an out-of-range index gives a
                // placeholder.
                if (orderedCatalogSlugs == null || index < 0 || index >= orderedCatalogSlugs.Count)
                {
                    return "(aucun-catalogue)";
                }

                return orderedCatalogSlugs[index];
            }

            private static string DecrireLeSlug(MatchmadeSeat rosterSeat)
            {
                if (!rosterSeat.HasCreatureSlug)
                {
                    return "null";
                }

                var slug = rosterSeat.CreatureSlug;
                // Caps logged slugs at 64 characters plus "...": a 100-character slug logs as 67.
                if (slug.Length > 64)
                {
                    return slug.Substring(0, 64) + "...";
                }
                return slug;
            }

            public byte MatchmadeSeatMask => matchmadeSeatMask;
        }
    }
}
