using System;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

/// <summary>
/// Client de salon du menu réseau, piloté par Update : il parle au salon du serveur dédié
/// (TwoPlayerLobbyProcess) comme son client de squelette, sans bloquer la frame. Hello, admission
/// (billet et preuve de clé quand la partie en exige), siège, instantanés du salon, puis, au
/// MatchStart, il publie le bail client du handoff et passe à ReadyForRuntime.
/// </summary>
public sealed class InteractiveLobbyClient : MonoBehaviour
{
    // Les octets de type du protocole de salon (TwoPlayerLobbyProcess.LobbyMessage).
    private const byte MsgClientHello = 1;
    private const byte MsgServerHello = 2;
    private const byte MsgVersionRejected = 3;
    private const byte MsgPing = 4;
    private const byte MsgPong = 5;
    private const byte MsgClose = 6;
    private const byte MsgSlotAssigned = 8;
    private const byte MsgReady = 9;
    private const byte MsgMatchStart = 10;
    private const byte MsgSelectionUpdate = 11;
    private const byte MsgHostSettingsUpdate = 12;
    private const byte MsgRosterSnapshot = 13;
    private const byte MsgHostTimeEffectsUpdate = 14;
    private const byte MsgTeamConfigurationUpdate = 15;
    private const byte MsgServerChallenge = 16;
    private const byte MsgClientProof = 17;
    private const byte MsgAdmissionRejected = 18;
    private const byte MsgCatalogRejected = 19;
    private const byte MsgMatchPresentation = 20;
    private const byte MsgMatchPresentationAcknowledged = 21;
    private const byte MsgMatchmadeSeatLoadout = 22;
    private const byte MsgCustomSeatNames = 24;
    private const byte MsgMatchTuning = 25;
    private const byte MsgRejoinAccepted = 26;

    private const byte TeamAssignmentOperation = 1;
    private const byte TeamCountOperation = 2;

    private const double ConnectTimeoutSeconds = 45d;
    private const double HandshakeTimeoutSeconds = 3d;
    private const double HelloRetrySeconds = 0.25d;
    private const double SilenceTimeoutSeconds = 3d;
    private const double PingIntervalSeconds = 0.25d;

    private UtpDriverOwner owner;
    private NetworkConnection connection;
    private byte protocolVersion;
    private int maximumCastIndex;
    private byte[] catalogFingerprint;
    private string joinTicket;
    private JoinEphemeralKey joinKey;
    private IdentiteDuServeurDePartie serverIdentity;
    private bool rejoin;
    private int expectedSlot = -1;
    private int expectedActorCount;

    private bool serverHelloReceived;
    private double startedAt;
    private double handshakeStartedAt;
    private double nextHelloAt;
    private double lastDataAt;
    private double nextPingAt;
    private uint nextPingSequence = 1;
    private uint pendingPingSequence;
    private bool handedOff;
    private MatchTuningV28 matchTuning = MatchTuningV28.Base;
    private readonly string[] seatNames = new string[PlayableOnlineCustomGameSnapshot.SeatCount];
    private readonly string[] seatAccounts = new string[PlayableOnlineCustomGameSnapshot.SeatCount];
    private readonly MatchmadeSeatLoadoutV26[] seatLoadouts = new MatchmadeSeatLoadoutV26[PlayableOnlineCustomGameSnapshot.SeatCount];

    public InteractiveLobbyClientState State { get; private set; } = InteractiveLobbyClientState.Idle;
    public int LocalSlot { get; private set; } = -1;
    public PlayableOnlineCustomGameSnapshot CustomGame { get; private set; }
    public string Status { get; private set; } = string.Empty;
    public string FailureReason { get; private set; }
    public JoinAdmissionReason AdmissionRefusal { get; private set; } = JoinAdmissionReason.None;
    public bool RejoinAcceptedSeen { get; private set; }
    public MatchmadePresentationV25 Presentation { get; private set; }
    public double PresentationReceivedAtRealtime { get; private set; }

    /// <summary>Le bail client est publié : le runtime jouable peut le prendre.</summary>
    public bool IsMatchReady => State == InteractiveLobbyClientState.ReadyForRuntime;

    public string NomDuSiege(int slot)
    {
        return slot >= 0 && slot < seatNames.Length ? seatNames[slot] : null;
    }

    public string CompteDuSiege(int slot)
    {
        return slot >= 0 && slot < seatAccounts.Length ? seatAccounts[slot] : null;
    }

    public bool Begin(string address, ushort port, TransportKind transport, string ticket,
        JoinEphemeralKey key, IdentiteDuServeurDePartie identity, int castMaximum, byte[] fingerprint)
    {
        return Start(address, port, transport, ticket, key, identity, castMaximum, fingerprint, false, -1, 0);
    }

    /// <summary>Rejoint réservé : le serveur admet le pair sur son siège, sans salon d'attente.</summary>
    public void BeginRejoin(string address, ushort port, TransportKind transport, string ticket,
        JoinEphemeralKey key, IdentiteDuServeurDePartie identity, int castMaximum, byte[] fingerprint,
        int slot, int actorCount)
    {
        Start(address, port, transport, ticket, key, identity, castMaximum, fingerprint, true, slot, actorCount);
    }

    private bool Start(string address, ushort port, TransportKind transport, string ticket,
        JoinEphemeralKey key, IdentiteDuServeurDePartie identity, int castMaximum, byte[] fingerprint,
        bool rejoinAttempt, int slot, int actorCount)
    {
        if (State != InteractiveLobbyClientState.Idle)
        {
            if (key != null) key.Dispose();
            return Fail("lobby-client-already-started");
        }
        joinTicket = ticket;
        joinKey = key;
        serverIdentity = identity;
        rejoin = rejoinAttempt;
        expectedSlot = slot;
        expectedActorCount = actorCount;
        maximumCastIndex = castMaximum;
        protocolVersion = (byte)NetProtocol.ProtocolVersion;
        State = InteractiveLobbyClientState.Resolving;
        if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(castMaximum)
            || !OnlineCastCatalogFingerprint.IsValid(fingerprint))
        {
            return Fail("custom-lobby-catalog-invalid");
        }
        catalogFingerprint = OnlineCastCatalogFingerprint.CopyValidated(fingerprint);
        if (!NetworkEndpoint.TryParse(address, port, out NetworkEndpoint endpoint, NetworkFamily.Ipv4))
        {
            return Fail("lobby-address-invalid");
        }
        try
        {
            owner = UtpDriverFactory.Create(transport);
            connection = owner.Connect(endpoint);
        }
        catch (Exception exception)
        {
            return Fail("lobby-transport-" + exception.GetType().Name);
        }
        if (!connection.IsCreated)
        {
            return Fail("lobby-connect-invalid");
        }
        startedAt = Time.realtimeSinceStartupAsDouble;
        State = InteractiveLobbyClientState.Connecting;
        Status = "Connexion au serveur...";
        Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_CONNECTING endpoint=" + endpoint
            + " transport=" + transport + " rejoin=" + (rejoin ? 1 : 0)
            + " ticket=" + (string.IsNullOrEmpty(ticket) ? 0 : 1));
        return true;
    }

    private void Update()
    {
        if (owner == null || handedOff || IsTerminal(State))
            return;
        try
        {
            Pump();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_PROTOCOL_ERROR type=" + exception.GetType().Name
                + " message=" + exception.Message);
            Fail("protocol-error");
        }
    }

    private void Pump()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        owner.Pump();
        NetworkEvent.Type type;
        DataStreamReader reader;
        NetworkPipeline pipeline;
        while (!handedOff && !IsTerminal(State)
               && (type = owner.PopEventForConnection(connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
        {
            if (type == NetworkEvent.Type.Connect)
            {
                State = InteractiveLobbyClientState.Identifying;
                Status = "Identification...";
                handshakeStartedAt = now;
                lastDataAt = now;
                SendHello();
                nextHelloAt = now + HelloRetrySeconds;
                continue;
            }
            if (type == NetworkEvent.Type.Disconnect)
            {
                OnDisconnect(ref reader);
                return;
            }
            if (type != NetworkEvent.Type.Data)
                continue;
            if (pipeline != owner.ControlReliable || reader.Length < 1)
                throw new InvalidOperationException("Unexpected lobby pipeline or empty payload.");
            lastDataAt = now;
            HandleMessage(reader.ReadByte(), ref reader, now);
        }
        if (handedOff || IsTerminal(State))
            return;

        if (State == InteractiveLobbyClientState.Connecting)
        {
            if (now - startedAt >= ConnectTimeoutSeconds)
                Fail("connect-timeout");
            return;
        }
        if (State == InteractiveLobbyClientState.Identifying || State == InteractiveLobbyClientState.Joining)
        {
            // A reserved rejoin waits for its seat under the connect bound, not the lobby handshake's.
            if (LocalSlot < 0 && now - handshakeStartedAt >= (rejoin ? ConnectTimeoutSeconds : HandshakeTimeoutSeconds))
            {
                Fail("handshake-timeout");
                return;
            }
            // Hello resends stop once hello and slot are known.
            if ((!serverHelloReceived || LocalSlot < 0) && now >= nextHelloAt
                && State == InteractiveLobbyClientState.Identifying)
            {
                SendHello();
                nextHelloAt = now + HelloRetrySeconds;
            }
            TryEnterLobby();
        }
        if (State == InteractiveLobbyClientState.Joined || State == InteractiveLobbyClientState.ConfigurationFrozen)
        {
            if (now - lastDataAt >= SilenceTimeoutSeconds)
            {
                Fail("heartbeat-timeout");
                return;
            }
            if (pendingPingSequence == 0 && now >= nextPingAt)
            {
                pendingPingSequence = nextPingSequence++;
                if (!SendPing(pendingPingSequence))
                    pendingPingSequence = 0;
            }
        }
    }

    private void HandleMessage(byte message, ref DataStreamReader reader, double now)
    {
        switch (message)
        {
            case MsgServerHello:
                RequireLength(ref reader, 2, message);
                if (reader.ReadByte() != protocolVersion)
                    throw new InvalidOperationException("ServerHello is invalid.");
                if (!serverHelloReceived)
                {
                    serverHelloReceived = true;
                    Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_HELLO_OK version=" + protocolVersion);
                }
                return;
            case MsgSlotAssigned:
                {
                    RequireLength(ref reader, 2, message);
                    int slot = reader.ReadByte();
                    if (slot < 0 || slot >= PlayableOnlineCustomGameSnapshot.SeatCount)
                        throw new InvalidOperationException("SlotAssigned is invalid.");
                    if (slot != LocalSlot)
                    {
                        Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_SLOT_ASSIGNED slot=" + slot + " previous=" + LocalSlot);
                        LocalSlot = slot;
                    }
                    return;
                }
            case MsgVersionRejected:
                {
                    RequireLength(ref reader, 3, message);
                    byte expected = reader.ReadByte();
                    byte received = reader.ReadByte();
                    Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_VERSION_REJECTED expected=" + expected + " received=" + received);
                    Fail("version-rejected");
                    return;
                }
            case MsgCatalogRejected:
                Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_CATALOG_REJECTED");
                Fail("catalog-fingerprint-mismatch");
                return;
            case MsgAdmissionRejected:
                {
                    RequireLength(ref reader, 2, message);
                    AdmissionRefusal = (JoinAdmissionReason)reader.ReadByte();
                    Fail("admission-rejected-" + JoinAdmissionReasonCode.Describe(AdmissionRefusal));
                    return;
                }
            case MsgServerChallenge:
                AnswerChallenge(ref reader);
                return;
            case MsgRosterSnapshot:
                {
                    PlayableOnlineCustomGameSnapshot current = CustomGame;
                    PlayableOnlineCustomGameSnapshot snapshot = TwoPlayerLobbyProcess.ReadCustomGameSnapshot(
                        ref reader, TwoPlayerLobbyProcess.LobbyMessage.RosterSnapshot, false, maximumCastIndex);
                    TwoPlayerLobbyProcess.AcceptCustomGameSnapshot(ref current, snapshot);
                    CustomGame = current;
                    if (State == InteractiveLobbyClientState.Joined || State == InteractiveLobbyClientState.ConfigurationFrozen)
                        RefreshLobbyState();
                    else if (rejoin && RejoinAcceptedSeen)
                        TryHandOff(CustomGame);
                    return;
                }
            case MsgPong:
                {
                    RequireLength(ref reader, 5, message);
                    uint sequence = reader.ReadUInt();
                    if (pendingPingSequence == 0 || sequence != pendingPingSequence)
                        throw new InvalidOperationException("Pong does not match the pending Ping.");
                    pendingPingSequence = 0;
                    nextPingAt = now + PingIntervalSeconds;
                    return;
                }
            case MsgMatchTuning:
                if (MatchTuningWireV28.TryRead(ref reader, out MatchTuningV28 tuning, out string refusal))
                {
                    matchTuning = tuning;
                }
                else
                {
                    matchTuning = MatchTuningV28.Base;
                    Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_MATCH_TUNING_REFUSED slot=" + LocalSlot
                        + " reason=" + refusal + " action=base");
                }
                return;
            case MsgMatchPresentation:
                if (MatchmadePresentationV25.TryRead(ref reader, maximumCastIndex, out MatchmadePresentationV25 presentation, out string presentationRefusal))
                {
                    Presentation = presentation;
                    PresentationReceivedAtRealtime = now;
                    if (LocalSlot >= 0)
                        SendBytes(MsgMatchPresentationAcknowledged, (byte)LocalSlot);
                }
                else
                {
                    Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_PRESENTATION_REFUSED reason=" + presentationRefusal);
                }
                return;
            case MsgCustomSeatNames:
                ReadSeatNames(ref reader);
                return;
            case MsgMatchmadeSeatLoadout:
                ReadSeatLoadout(ref reader);
                return;
            case MsgRejoinAccepted:
                {
                    if (!RejoinAcceptedWireV28.TryRead(ref reader, out RejoinAcceptedV28 accepted, out string rejoinRefusal))
                        throw new InvalidOperationException("RejoinAccepted is invalid: " + rejoinRefusal);
                    if (!rejoin || accepted.Seat != expectedSlot
                        || (expectedActorCount > 0 && accepted.ActorCount != expectedActorCount))
                        throw new InvalidOperationException("RejoinAccepted does not match the reserved seat.");
                    RejoinAcceptedSeen = true;
                    LocalSlot = accepted.Seat;
                    Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_REJOIN_ACCEPTED slot=" + accepted.Seat
                        + " actors=" + accepted.ActorCount + " matchmade=" + (accepted.Matchmade ? 1 : 0));
                    TryHandOff(CustomGame);
                    return;
                }
            case MsgMatchStart:
                {
                    PlayableOnlineCustomGameSnapshot snapshot = TwoPlayerLobbyProcess.ReadCustomGameSnapshot(
                        ref reader, TwoPlayerLobbyProcess.LobbyMessage.MatchStart, true, maximumCastIndex);
                    // The start must repeat the last roster exactly.
                    if (CustomGame == null || !CustomGame.HasSameContent(snapshot))
                        throw new InvalidOperationException("MatchStart does not match the last authoritative roster snapshot.");
                    Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_MATCH_START slot=" + LocalSlot + " revision=" + snapshot.Revision);
                    TryHandOff(snapshot);
                    return;
                }
            default:
                // Seat appearances, rewards and emote wheels are not read by this client; their
                // bytes are left unread.
                Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_MESSAGE_IGNORED type=" + message + " bytes=" + reader.Length);
                return;
        }
    }

    private void TryEnterLobby()
    {
        if (!serverHelloReceived || LocalSlot < 0 || CustomGame == null || rejoin)
            return;
        Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_JOINED slot=" + LocalSlot + " revision=" + CustomGame.Revision
            + " actors=" + CustomGame.ActorCount);
        nextPingAt = Time.realtimeSinceStartupAsDouble + PingIntervalSeconds;
        RefreshLobbyState();
        ReleaseJoinKey();
    }

    private void RefreshLobbyState()
    {
        bool frozen = CustomGame != null && CustomGame.IsFrozen;
        State = frozen ? InteractiveLobbyClientState.ConfigurationFrozen : InteractiveLobbyClientState.Joined;
        Status = CustomGame == null ? "Salon"
            : frozen ? "Tout le monde est prêt."
            : "Salon : " + CustomGame.ActorCount + " joueur(s), " + CountReady(CustomGame.ReadyMask) + " prêt(s).";
    }

    private void TryHandOff(PlayableOnlineCustomGameSnapshot snapshot)
    {
        if (snapshot == null || LocalSlot < 0 || !snapshot.IsOccupied(LocalSlot))
            return;
        if (!PlayableOnlineHandoff.IsArmed)
            PlayableOnlineHandoff.Arm();
        PlayableOnlineHandoff.PublishClient(owner, connection, LocalSlot, snapshot, matchTuning);
        CustomGame = snapshot;
        handedOff = true;
        ReleaseJoinKey();
        State = InteractiveLobbyClientState.ReadyForRuntime;
        Status = "La partie commence...";
        Debug.Log("[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=client slot=" + LocalSlot);
    }

    public bool UpdateSelection(int castIndex, int hatIndex)
    {
        if (!CanEdit() || castIndex < 0 || castIndex > maximumCastIndex
            || hatIndex < PlayableOnlineCustomGameSnapshot.MinimumHatIndex
            || hatIndex > PlayableOnlineCustomGameSnapshot.MaximumHatIndex)
            return false;
        return SendBytes(MsgSelectionUpdate, (byte)LocalSlot, (byte)castIndex, (byte)hatIndex);
    }

    public bool SetReady(bool ready)
    {
        if (!CanEdit() || (ready && !CustomGame.HasSelection(LocalSlot)))
            return false;
        return SendBytes(MsgReady, (byte)LocalSlot, ready ? (byte)1 : (byte)0);
    }

    /// <summary>Carte et score : au siège 0 seul.</summary>
    public bool UpdateHostSettings(int mapId, int scoreGoal)
    {
        if (!CanEdit() || LocalSlot != 0 || !PlayableOnlineCustomGameSnapshot.IsMapIdValid(mapId)
            || !PlayableOnlineCustomGameSnapshot.IsScoreGoalValid(scoreGoal))
            return false;
        return SendBytes(MsgHostSettingsUpdate, (byte)LocalSlot, (byte)mapId, (byte)scoreGoal);
    }

    public bool UpdateHostTimeEffects(bool enabled)
    {
        if (!CanEdit() || LocalSlot != 0)
            return false;
        return SendBytes(MsgHostTimeEffectsUpdate, (byte)LocalSlot, enabled ? (byte)1 : (byte)0);
    }

    public bool UpdateHostTeamCount(int teamCount)
    {
        if (!CanEdit() || LocalSlot != 0 || !PlayableOnlineCustomGameSnapshot.IsTeamCountWireValueValid(teamCount))
            return false;
        return SendBytes(MsgTeamConfigurationUpdate, (byte)LocalSlot, TeamCountOperation, (byte)teamCount);
    }

    public bool UpdateTeamAssignment(int team)
    {
        if (!CanEdit() || !PlayableOnlineCustomGameSnapshot.IsTeamAssignmentValid(CustomGame.TeamCount, team))
            return false;
        return SendBytes(MsgTeamConfigurationUpdate, (byte)LocalSlot, TeamAssignmentOperation, (byte)team);
    }

    /// <summary>L'ordre de lancement est un Ready renvoyé par le siège qui peut l'ordonner.</summary>
    public bool RequestMatchLaunch()
    {
        if (!CanEdit() || !OnlineLobbyLaunchPolicy.CanOrderLaunch(LocalSlot, CustomGame))
            return false;
        return SendBytes(MsgReady, (byte)LocalSlot, 1);
    }

    /// <summary>Quitte le salon : Close au serveur, puis la connexion est rendue.</summary>
    public void Cancel()
    {
        if (handedOff || IsTerminal(State))
            return;
        if (owner != null && connection.IsCreated && State != InteractiveLobbyClientState.Connecting)
        {
            SendSingleByte(MsgClose);
        }
        State = InteractiveLobbyClientState.Closed;
        Status = "Salon quitté.";
        Debug.Log("[SOLVEDEXNet] LOBBY_CLIENT_CANCELLED slot=" + LocalSlot);
        ReleaseTransport();
    }

    private bool CanEdit()
    {
        return !handedOff && LocalSlot >= 0 && CustomGame != null
            && (State == InteractiveLobbyClientState.Joined || State == InteractiveLobbyClientState.ConfigurationFrozen);
    }

    private void SendHello()
    {
        byte[] ticketBytes = string.IsNullOrEmpty(joinTicket) ? new byte[0] : Encoding.ASCII.GetBytes(joinTicket);
        byte[] keyBytes = joinKey == null || ticketBytes.Length == 0 ? new byte[0] : joinKey.ExportPublicKeySpki();
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return;
        writer.WriteByte(MsgClientHello);
        writer.WriteByte(protocolVersion);
        for (int i = 0; i < catalogFingerprint.Length; i++)
            writer.WriteByte(catalogFingerprint[i]);
        writer.WriteUShort((ushort)ticketBytes.Length);
        writer.WriteUShort((ushort)keyBytes.Length);
        for (int i = 0; i < ticketBytes.Length; i++)
            writer.WriteByte(ticketBytes[i]);
        for (int i = 0; i < keyBytes.Length; i++)
            writer.WriteByte(keyBytes[i]);
        Complete(writer, "client-hello");
    }

    /// <summary>Le défi du serveur est signé avec la clé éphémère, pour la partie et le compte du billet.</summary>
    private void AnswerChallenge(ref DataStreamReader reader)
    {
        // A resent hello draws the same challenge again; only the first one is answered, since
        // a seated peer may not send a second proof.
        if (State == InteractiveLobbyClientState.Joining)
            return;
        if (joinKey == null || string.IsNullOrEmpty(joinTicket))
            throw new InvalidOperationException("ServerChallenge without a join ticket.");
        int length = reader.Length - reader.GetBytesRead();
        if (length != JoinAdmissionRegistry.NonceLength)
            throw new InvalidOperationException("ServerChallenge nonce is invalid.");
        byte[] nonce = new byte[length];
        for (int i = 0; i < length; i++)
            nonce[i] = reader.ReadByte();
        if (!JoinTicketValidator.TryReadProofContext(joinTicket, out string matchId, out string accountId))
        {
            Fail("admission-ticket-unreadable");
            return;
        }
        byte[] proof = joinKey.SignChallenge(matchId, accountId, nonce);
        Array.Clear(nonce, 0, nonce.Length);
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
        {
            Fail("admission-proof-send-failed");
            return;
        }
        writer.WriteByte(MsgClientProof);
        for (int i = 0; i < proof.Length; i++)
            writer.WriteByte(proof[i]);
        State = InteractiveLobbyClientState.Joining;
        Status = "Admission...";
        Complete(writer, "client-proof");
    }

    private void ReadSeatNames(ref DataStreamReader reader)
    {
        byte occupation = reader.ReadByte();
        for (int seat = 0; seat < PlayableOnlineCustomGameSnapshot.SeatCount; seat++)
        {
            string name = ReadShortString(ref reader);
            string account = ReadShortString(ref reader);
            bool occupied = (occupation & (1 << seat)) != 0;
            seatNames[seat] = occupied ? name : null;
            seatAccounts[seat] = occupied ? account : null;
        }
        if (reader.HasFailedReads)
            throw new InvalidOperationException("CustomSeatNames is truncated.");
    }

    /// <summary>
    /// Le loadout servi d'un siège (MatchmadeSeatLoadoutWireV26) : siège, servi, puis créature,
    /// chapeaux, lunettes, chaussures, disques, personnage et empreinte du paquet. La table des
    /// sièges est republiée à chaque loadout reçu.
    /// </summary>
    private void ReadSeatLoadout(ref DataStreamReader reader)
    {
        int seat = reader.ReadByte();
        bool served = reader.ReadByte() != 0;
        if (seat < 0 || seat >= seatLoadouts.Length)
            throw new InvalidOperationException("MatchmadeSeatLoadout seat is invalid.");
        MatchmadeSeatLoadoutV26 loadout = MatchmadeSeatLoadoutV26.Absent;
        if (served)
        {
            loadout.Servi = true;
            loadout.CreatureSlug = ReadShortString(ref reader);
            loadout.Hats = ReadShortString(ref reader);
            loadout.Glasses = ReadShortString(ref reader);
            loadout.Shoes = ReadShortString(ref reader);
            loadout.Boomerangs = ReadShortString(ref reader);
            loadout.CharacterId = ReadShortString(ref reader);
            loadout.PackageSha256 = ReadShortString(ref reader);
        }
        if (reader.HasFailedReads)
            throw new InvalidOperationException("MatchmadeSeatLoadout is truncated.");
        seatLoadouts[seat] = loadout;
        OnlineMatchmadeLoadouts.PublishFromCustomLaunch((MatchmadeSeatLoadoutV26[])seatLoadouts.Clone());
    }

    private static string ReadShortString(ref DataStreamReader reader)
    {
        int length = reader.ReadByte();
        if (length == 0)
            return null;
        byte[] bytes = new byte[length];
        for (int i = 0; i < length; i++)
            bytes[i] = reader.ReadByte();
        return Encoding.UTF8.GetString(bytes);
    }

    private bool SendPing(uint sequence)
    {
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return false;
        writer.WriteByte(MsgPing);
        writer.WriteUInt(sequence);
        return Complete(writer, "ping");
    }

    private bool SendSingleByte(byte message)
    {
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return false;
        writer.WriteByte(message);
        return Complete(writer, "type-" + message);
    }

    private bool SendBytes(byte message, byte first, byte second, byte third)
    {
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return false;
        writer.WriteByte(message);
        writer.WriteByte(first);
        writer.WriteByte(second);
        writer.WriteByte(third);
        return Complete(writer, "type-" + message);
    }

    private bool SendBytes(byte message, byte first)
    {
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return false;
        writer.WriteByte(message);
        writer.WriteByte(first);
        return Complete(writer, "type-" + message);
    }

    private bool SendBytes(byte message, byte first, byte second)
    {
        if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0)
            return false;
        writer.WriteByte(message);
        writer.WriteByte(first);
        writer.WriteByte(second);
        return Complete(writer, "type-" + message);
    }

    private bool Complete(DataStreamWriter writer, string what)
    {
        if (writer.HasFailedWrites)
        {
            owner.AbortSend(writer);
            Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_SEND_OVERFLOW message=" + what);
            return false;
        }
        if (owner.EndSend(writer) < 0)
        {
            Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_SEND_FAILED message=" + what);
            return false;
        }
        owner.FlushSend();
        return true;
    }

    /// <summary>
    /// Le serveur ferme un salon sans message : une coupure à son initiative, salon ouvert, se
    /// rapporte comme fermeture du salon.
    /// </summary>
    private void OnDisconnect(ref DataStreamReader reader)
    {
        bool byRemote = reader.IsCreated && reader.Length >= 1
            && reader.ReadByte() == (byte)Unity.Networking.Transport.Error.DisconnectReason.ClosedByRemote;
        if (State == InteractiveLobbyClientState.Connecting)
            Fail("connect-disconnect");
        else if (byRemote && (State == InteractiveLobbyClientState.Joined || State == InteractiveLobbyClientState.ConfigurationFrozen))
            Fail(OnlineLobbyClosure.Prefixe + "server-closed");
        else
            Fail("lobby-disconnect");
    }

    private bool Fail(string reason)
    {
        if (string.IsNullOrEmpty(FailureReason))
            FailureReason = reason;
        State = InteractiveLobbyClientState.Failed;
        Status = "Échec : " + reason;
        Debug.LogWarning("[SOLVEDEXNet] LOBBY_CLIENT_FAILED reason=" + reason + " slot=" + LocalSlot);
        ReleaseTransport();
        return false;
    }

    private void ReleaseJoinKey()
    {
        if (joinKey != null)
        {
            joinKey.Dispose();
            joinKey = null;
        }
    }

    private void ReleaseTransport()
    {
        ReleaseJoinKey();
        if (owner == null || handedOff)
            return;
        try
        {
            if (connection.IsCreated)
            {
                owner.Disconnect(connection);
                owner.Pump();
            }
        }
        finally
        {
            owner.Dispose();
            owner = null;
            connection = default;
        }
    }

    private void OnDestroy()
    {
        ReleaseTransport();
    }

    private static bool IsTerminal(InteractiveLobbyClientState state)
    {
        return state == InteractiveLobbyClientState.Failed || state == InteractiveLobbyClientState.Closed
            || state == InteractiveLobbyClientState.ReadyForRuntime;
    }

    private static int CountReady(byte mask)
    {
        int count = 0;
        for (int seat = 0; seat < PlayableOnlineCustomGameSnapshot.SeatCount; seat++)
            if ((mask & (1 << seat)) != 0) count++;
        return count;
    }

    private static void RequireLength(ref DataStreamReader reader, int length, byte message)
    {
        if (reader.Length != length)
            throw new InvalidOperationException("Lobby message " + message + " has length " + reader.Length + ", expected " + length + ".");
    }
}
