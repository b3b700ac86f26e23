/*
 * Runs one process of a two-process networking check. Run validates the bootstrap decision,
 * endpoint, protocol version, cast index and catalog fingerprint, builds a transport driver owner,
 * and hands it to TwoPlayerLobbyProcess as server or client; any exception becomes exit code 70,
 * and the owner is disposed unless the playable handoff holds it. The private methods carry a
 * small lifecycle protocol over the ControlReliable pipeline. The server binds, accepts one
 * connection, checks a ClientHello version, answers sequenced Pings with Pongs and acknowledges
 * Close, while the client connects, sends ClientHello, drives the Pings and waits for
 * CloseAcknowledged. Every wait polls in the same order: Pump, drain this connection's events,
 * then sleep 1 ms, all bounded by a Stopwatch deadline.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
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
    /// <summary>
    /// Holds no fields, so all per-run state lives in locals passed from method to method.
    /// </summary>
    public static class WalkingSkeletonProcess
    {
        /// <summary>
        /// Exit codes: the lifecycle methods return 0 only after a completed close exchange, and 70
        /// for every validation, timeout or protocol failure.
        /// </summary>
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 70;
        /// <summary>
        /// Every timeout below is in milliseconds and is compared against
        /// Stopwatch.ElapsedMilliseconds. This one bounds how long the server waits for a first
        /// connection.
        /// </summary>
        private const int AcceptTimeoutMilliseconds = 15000;
        /// <summary>
        /// Bounds the client's wait for the transport Connect event, which is three times the
        /// server's accept window.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 45000;
        /// <summary>
        /// Runs separately on each side, starting once the accept or Connect event has been seen.
        /// </summary>
        private const int HandshakeTimeoutMilliseconds = 3000;
        /// <summary>
        /// Idle limit during the heartbeat phase. It restarts on each valid Ping at the server or
        /// matching Pong at the client, and it also bounds the wait for CloseAcknowledged.
        /// </summary>
        private const int PeerTimeoutMilliseconds = 2000;
        /// <summary>
        /// The client waits this long after each Pong before sending the next Ping. The first Ping
        /// is sent without waiting.
        /// </summary>
        private const int HeartbeatIntervalMilliseconds = 250;
        /// <summary>
        /// The client completes this many Ping/Pong round trips before sending Close, and the
        /// server refuses a Close that comes before this many Pings.
        /// </summary>
        private const int NominalHeartbeatCount = 8;
        /// <summary>
        /// Pause after a VersionRejected flush, before the connection is torn down.
        /// </summary>
        private const int RejectionLingerMilliseconds = 500;
        private const int CloseLingerMilliseconds = 250;
        /// <summary>
        /// Used when the environment variable named below is unset or empty. A set value replaces
        /// it, so two processes can be started with different versions.
        /// </summary>
        private const byte CurrentProtocolVersion = 1;
        private const string ProtocolVersionEnvironment = "SOLVEDEX_NET_SKELETON_VERSION";

        /// <summary>
        /// The numeric value is the first byte of every payload. Exact lengths checked on receipt:
        /// ClientHello and ServerHello 2 bytes (type, version), VersionRejected 3 (type, server
        /// version, client version), Ping and Pong 5 (type, 4-byte sequence), Close and
        /// CloseAcknowledged 1.
        /// </summary>
        private enum LifecycleMessage : byte
        {
            ClientHello = 1,
            ServerHello = 2,
            VersionRejected = 3,
            Ping = 4,
            Pong = 5,
            Close = 6,
            CloseAcknowledged = 7
        }

        /// <summary>
        /// Checks run in order, and the first failure throws into the catch, so nothing is bound or
        /// connected when config, endpoint, version, cast index or fingerprint is bad. Otherwise
        /// the result is whatever TwoPlayerLobbyProcess returns.
        /// </summary>
        public static int Run(ProcessBootstrapDecision decision, int maximumCastIndex, byte[] catalogFingerprint)
        {
            UtpDriverOwner owner = null;
            // Stays "invalid" in the failure log when ValidateDecision throws, because side is set
            // only after it returns.
            string side = "invalid";
            try
            {
                ProcessRoleConfig config = ValidateDecision(decision);
                side = config.TransportSide == ProcessTransportSide.Server ? "server" : "client";
                NetworkEndpoint endpoint = ParseEndpoint(config.Endpoint, config.PlayableOnline);
                byte protocolVersion = ResolveProtocolVersion();
                if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(maximumCastIndex))
                {
                    throw new ArgumentOutOfRangeException(nameof(maximumCastIndex));
                }
                // The parameter is replaced by the value CopyValidated returns, and that is the
                // value passed to the lobby.
                catalogFingerprint = OnlineCastCatalogFingerprint.CopyValidated(catalogFingerprint);
                // Created after every check, so an earlier failure leaves owner null and the
                // finally block does nothing.
                owner = CreateOwner(config);
                Debug.Log("[SOLVEDEXNet] SKELETON_FACTORY_OK side=" + side + " pipeline=ControlReliable");
                // Only logging depends on the transport kind here, since CreateOwner has already
                // picked the driver.
                if (config.WebSocketListen)
                {
                    Debug.Log("[SOLVEDEXNet] TRANSPORT_SERVER listeners=UdpNative,WebSocket flag=-solvedex-net-ws-listen");
                }
                else if (config.TransportKind == TransportKind.WebSocket)
                {
                    Debug.Log("[SOLVEDEXNet] TRANSPORT_CLIENT kind=WebSocket");
                }
                return config.TransportSide == ProcessTransportSide.Server
                    ? TwoPlayerLobbyProcess.RunServer(owner, endpoint, protocolVersion, maximumCastIndex, catalogFingerprint)
                    : TwoPlayerLobbyProcess.RunClient(owner, endpoint, protocolVersion, maximumCastIndex, catalogFingerprint);
            }
            catch (Exception exception)
            {
                // Logs only the exception type name and message, not the stack.
                Debug.LogError("[SOLVEDEXNet] SKELETON_FAIL side=" + side + " reason=" +
                               exception.GetType().Name + " message=" + exception.Message);
                return FailureExitCode;
            }
            finally
            {
                // Disposal is skipped when PlayableOnlineHandoff.Owns reports this owner, leaving
                // the driver alive past Run. Otherwise the owner is disposed on success, on
                // failure and on exception alike.
                if (owner != null && !PlayableOnlineHandoff.Owns(owner))
                {
                    owner.Dispose();
                    Debug.Log("[SOLVEDEXNet] SKELETON_DISPOSED side=" + side);
                }
                else if (owner != null)
                {
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_OWNER_TRANSFERRED side=" + side);
                }
            }
        }

        /// <summary>
        /// Every gate must pass: a decision is present, transport start is allowed, no exit is
        /// requested, a config is present and WalkingSkeleton is set. Any failed gate throws the
        /// same message.
        /// </summary>
        private static ProcessRoleConfig ValidateDecision(ProcessBootstrapDecision decision)
        {
            if (decision == null || !decision.TransportStartAllowed || decision.ExitRequested ||
                decision.Config == null || !decision.Config.WalkingSkeleton)
            {
                throw new InvalidOperationException("TransportStartAllowed gate is closed.");
            }
            ProcessRoleConfig config = decision.Config;
            // Only two pairings are allowed: ListenClient as transport server and JoinClient as
            // transport client. Any other role, a mismatched side, or any environment other than
            // Development fails below.
            bool listenClient = config.Role == ProcessRole.Server &&
                                config.TransportSide == ProcessTransportSide.Server;
            bool joinClient = config.Role == ProcessRole.Client &&
                              config.TransportSide == ProcessTransportSide.Client;
            if (config.Environment != DeploymentEnvironment.Development ||
                (!listenClient && !joinClient))
            {
                throw new InvalidOperationException("Walking skeleton role or environment is invalid.");
            }
            // The listening side must use Udp, though it may still add a WebSocket listener
            // through WebSocketListen. The joining side may pick any transport kind but may not
            // request a listener.
            if ((listenClient && config.TransportKind != TransportKind.Udp) ||
                (joinClient && config.WebSocketListen))
            {
                throw new InvalidOperationException("Walking skeleton transport configuration is inconsistent.");
            }
            return config;
        }

        /// <summary>
        /// Clients get a driver of the configured kind directly. The server side goes through
        /// CreateListener with the current hosted attestation environment, so an armed host gets
        /// the secured listener.
        /// </summary>
        private static UtpDriverOwner CreateOwner(ProcessRoleConfig config)
        {
            if (config.TransportSide != ProcessTransportSide.Server)
            {
                return UtpDriverFactory.Create(config.TransportKind);
            }
            return CreateListener(config, HostedAttestationEnvironment.Current);
        }

        /// <summary>
        /// Decision order: reject a null config, then a null or Invalid hosted state; an unarmed
        /// host gets a plain server. An armed host must have a server transport identity and a
        /// plain Udp config without a WebSocket listener, and it throws instead of falling back to
        /// a plain listener.
        /// </summary>
        internal static UtpDriverOwner CreateListener(
            ProcessRoleConfig config,
            HostedAttestationEnvironment hosted)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            if (hosted == null || hosted.State == HostedAttestationArmamentState.Invalid)
            {
                throw new InvalidOperationException("hosted-environment-invalid");
            }
            if (!hosted.IsArmed)
            {
                // On the unarmed path the WebSocket flag is passed through unchanged, and
                // TransportKind is not consulted.
                return UtpDriverFactory.CreateServer(config.WebSocketListen);
            }
            if (!hosted.HasServerTransportIdentity)
            {
                throw new InvalidOperationException("armed-server-without-transport-identity");
            }
            // Example: an armed host with WebSocketListen true, or with TransportKind WebSocket,
            // throws here even though it has an identity.
            if (config.WebSocketListen || config.TransportKind != TransportKind.Udp)
            {
                throw new InvalidOperationException("armed-server-refuses-unencrypted-listener");
            }
            // Conditional driver only: no direct UDP endpoint bypass is created for hosted secure mode.
            return UtpDriverFactory.CreateServer(
                UtpSecuriteDeTransport.Serveur(
                    hosted.ServerIdentity.CertificatPem,
                    hosted.ServerKeyPemForDriverOnly()));
        }

        private static NetworkEndpoint ParseEndpoint(ProcessEndpointConfig config, bool playableOnline)
        {
            if (config == null)
            {
                throw new InvalidOperationException("Walking skeleton endpoint is missing.");
            }
            if (!playableOnline && (config.IsIpv6 || !string.Equals(config.Address, "127.0.0.1", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Walking skeleton requires IPv4 loopback 127.0.0.1.");
            }
            // A parse failure gets its own message, separate from the loopback rule above.
            if (!NetworkEndpoint.TryParse(config.Address, config.Port, out NetworkEndpoint endpoint,
                    config.IsIpv6 ? NetworkFamily.Ipv6 : NetworkFamily.Ipv4))
            {
                throw new InvalidOperationException(playableOnline
                    ? "UTP rejected the validated playable endpoint."
                    : "UTP rejected the validated loopback endpoint.");
            }
            return endpoint;
        }

        /// <summary>
        /// An unset or empty variable gives version 1. NumberStyles.None accepts only plain digits,
        /// so " 2", "+2" and "-1" fail; "256" fails as a byte overflow and "0" is refused
        /// explicitly, while "7" yields 7.
        /// </summary>
        private static byte ResolveProtocolVersion()
        {
            string rawVersion = Environment.GetEnvironmentVariable(ProtocolVersionEnvironment);
            if (string.IsNullOrEmpty(rawVersion))
            {
                return CurrentProtocolVersion;
            }
            if (!byte.TryParse(rawVersion, NumberStyles.None, CultureInfo.InvariantCulture,
                out byte version) || version == 0)
            {
                throw new InvalidOperationException(ProtocolVersionEnvironment + " must be an integer from 1 to 255.");
            }
            return version;
        }

        /// <summary>
        /// Bind and Listen must each return 0 before any accept. The loop calls Accept after each
        /// Pump for up to 15 s and passes the first created connection to the handshake. The
        /// finally closes it on every path, and CloseConnection ignores a connection that is still
        /// default.
        /// </summary>
        private static int RunServer(UtpDriverOwner owner, NetworkEndpoint endpoint, byte protocolVersion)
        {
            NetworkConnection connection = default;
            try
            {
                if (owner.Bind(endpoint) != 0)
                {
                    throw new InvalidOperationException("UTP bind failed.");
                }
                if (owner.Listen() != 0)
                {
                    throw new InvalidOperationException("UTP listen failed.");
                }
                ServerTransportProofReporter.EmettreSiArme();
                Debug.Log("[SOLVEDEXNet] SKELETON_LISTENING endpoint=" + endpoint + " pipeline=ControlReliable");

                Stopwatch timeout = Stopwatch.StartNew();
                while (timeout.ElapsedMilliseconds < AcceptTimeoutMilliseconds)
                {
                    owner.Pump();
                    connection = owner.Accept();
                    if (connection.IsCreated)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_ACCEPTED side=server");
                        return RunServerHandshake(owner, connection, protocolVersion);
                    }
                    // The 1 ms sleep stops the poll loop from spinning between pumps.
                    Thread.Sleep(1);
                }
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_ACCEPT_TIMEOUT side=server timeoutMs=" +
                                 AcceptTimeoutMilliseconds);
                return FailureExitCode;
            }
            finally
            {
                CloseConnection(owner, connection, "server");
            }
        }

        /// <summary>
        /// The first Data event decides the outcome. A matching ClientHello gets ServerHello and
        /// moves into the heartbeat phase on the same connection, a version mismatch gets
        /// VersionRejected and 70, and anything else throws. Events that are neither Data nor
        /// Disconnect are skipped.
        /// </summary>
        private static int RunServerHandshake(UtpDriverOwner owner,
            NetworkConnection connection,
            byte protocolVersion)
        {
            Stopwatch timeout = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (timeout.ElapsedMilliseconds < HandshakeTimeoutMilliseconds)
            {
                owner.Pump();
                while (true)
                {
                    NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (eventType == NetworkEvent.Type.Empty)
                    {
                        break;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("server", "transport-event");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data)
                    {
                        continue;
                    }

                    LifecycleMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    // Length is checked before type, so a 5-byte Ping arriving first fails on
                    // length rather than on the ClientHello check.
                    RequireLength(reader, 2, message);
                    if (message != LifecycleMessage.ClientHello)
                    {
                        throw new InvalidOperationException("Server expected ClientHello.");
                    }

                    byte receivedVersion = reader.ReadByte();
                    if (receivedVersion != protocolVersion)
                    {
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED side=server expected=" +
                                         protocolVersion + " received=" + receivedVersion + " action=reject");
                        // Payload is the server's version, then the client's. Example: server 1
                        // and client 2 send the bytes 3, 1, 2.
                        SendMessage(owner, connection, LifecycleMessage.VersionRejected,
                            protocolVersion, receivedVersion);
                        // Flushed before the linger sleep, so the rejection is sent before the
                        // caller's finally closes the connection.
                        owner.FlushSend();
                        Thread.Sleep(RejectionLingerMilliseconds);
                        return FailureExitCode;
                    }

                    SendMessage(owner, connection, LifecycleMessage.ServerHello, protocolVersion);
                    owner.FlushSend();
                    Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=server version=" + protocolVersion +
                              " pipeline=ControlReliable");
                    return RunServerHeartbeat(owner, connection);
                }
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=server timeoutMs=" +
                             HandshakeTimeoutMilliseconds);
            return FailureExitCode;
        }

        /// <summary>
        /// Purely reactive: the server answers each Ping with a Pong echoing its sequence and never
        /// sends first. Sequences must arrive as 1, 2, 3 and so on, with no gaps or repeats. There
        /// is no overall deadline; the loop ends on Close, Disconnect, an exception or 2 s without
        /// a valid Ping.
        /// </summary>
        private static int RunServerHeartbeat(UtpDriverOwner owner, NetworkConnection connection)
        {
            uint expectedSequence = 1;
            Stopwatch idleDeadline = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (true)
            {
                owner.Pump();
                while (true)
                {
                    NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (eventType == NetworkEvent.Type.Empty)
                    {
                        break;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("server", "transport-event");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data)
                    {
                        continue;
                    }

                    LifecycleMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    if (message == LifecycleMessage.Ping)
                    {
                        // A Ping must be exactly 5 bytes: the type byte plus a 4-byte sequence.
                        RequireLength(reader, 5, message);
                        uint sequence = reader.ReadUInt();
                        if (sequence != expectedSequence)
                        {
                            throw new InvalidOperationException("Unexpected heartbeat sequence.");
                        }
                        // Only a valid Ping restarts the idle timer; other events do not.
                        idleDeadline.Restart();
                        SendMessage(owner, connection, LifecycleMessage.Pong, sequence: sequence);
                        owner.FlushSend();
                        if (NetVerboseLogging.Enabled)
                        {
                            Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=server sequence=" +
                                      sequence + " pipeline=ControlReliable");
                        }
                        expectedSequence++;
                        continue;
                    }
                    if (message == LifecycleMessage.Close)
                    {
                        RequireLength(reader, 1, message);
                        // expectedSequence is one past the last Ping seen. After Pings 1 to 8 it
                        // is 9 and Close is accepted; after 7 Pings it is 8 and Close throws.
                        if (expectedSequence <= NominalHeartbeatCount)
                        {
                            throw new InvalidOperationException("Close arrived before the heartbeat proof completed.");
                        }
                        SendMessage(owner, connection, LifecycleMessage.CloseAcknowledged);
                        owner.FlushSend();
                        Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=server heartbeats=" +
                                  NominalHeartbeatCount);
                        // The success log reports the nominal count, not the number of Pings
                        // actually received.
                        Thread.Sleep(CloseLingerMilliseconds);
                        return SuccessExitCode;
                    }
                    throw new InvalidOperationException("Unexpected server lifecycle message " +
                        message + ".");
                }
                // Checked once per pump, after the queue is drained, so an already-queued Ping
                // still counts before the idle deadline is judged.
                if (idleDeadline.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    LogDisconnect("server", "heartbeat-timeout");
                    return FailureExitCode;
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Connect returns a handle at once, and the method then waits up to 45 s for the Connect
        /// event before sending ClientHello and entering the handshake. A Disconnect before Connect
        /// is logged as a connect timeout with reason transport-disconnect, and Data before Connect
        /// throws. The finally closes the connection on every path.
        /// </summary>
        private static int RunClient(UtpDriverOwner owner, NetworkEndpoint endpoint, byte protocolVersion)
        {
            NetworkConnection connection = owner.Connect(endpoint);
            try
            {
                if (!connection.IsCreated)
                {
                    throw new InvalidOperationException("UTP connect returned an invalid connection.");
                }
                Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTING endpoint=" + endpoint +
                          " pipeline=ControlReliable");

                Stopwatch timeout = Stopwatch.StartNew();
                while (timeout.ElapsedMilliseconds < ConnectTimeoutMilliseconds)
                {
                    owner.Pump();
                    DataStreamReader reader = default;
                    NetworkPipeline pipeline = default;
                    while (true)
                    {
                        NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                        if (eventType == NetworkEvent.Type.Empty)
                        {
                            break;
                        }
                        if (eventType == NetworkEvent.Type.Connect)
                        {
                            // ClientHello goes out only once the Connect event is seen, and the
                            // handshake timer starts after it is flushed.
                            SendMessage(owner, connection, LifecycleMessage.ClientHello, protocolVersion);
                            owner.FlushSend();
                            Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_SENT side=client version=" +
                                      protocolVersion + " pipeline=ControlReliable");
                            return RunClientHandshake(owner, connection, protocolVersion);
                        }
                        if (eventType == NetworkEvent.Type.Disconnect)
                        {
                            LogConnectTimeout("transport-disconnect");
                            return FailureExitCode;
                        }
                        if (eventType == NetworkEvent.Type.Data)
                        {
                            throw new InvalidOperationException("Client received data before Connect.");
                        }
                    }
                    Thread.Sleep(1);
                }
                LogConnectTimeout("deadline");
                return FailureExitCode;
            }
            finally
            {
                CloseConnection(owner, connection, "client");
            }
        }

        /// <summary>
        /// Waits up to 3 s for the server's answer. ServerHello must echo this client's version
        /// exactly or the method throws. VersionRejected must name this client's version in its
        /// second byte, after which the method logs and returns 70 without throwing. Any other
        /// message throws.
        /// </summary>
        private static int RunClientHandshake(UtpDriverOwner owner,
            NetworkConnection connection,
            byte protocolVersion)
        {
            Stopwatch timeout = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (timeout.ElapsedMilliseconds < HandshakeTimeoutMilliseconds)
            {
                owner.Pump();
                while (true)
                {
                    NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (eventType == NetworkEvent.Type.Empty)
                    {
                        break;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event-before-hello");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data)
                    {
                        continue;
                    }

                    LifecycleMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    if (message == LifecycleMessage.ServerHello)
                    {
                        RequireLength(reader, 2, message);
                        byte announcedVersion = reader.ReadByte();
                        if (announcedVersion != protocolVersion)
                        {
                            throw new InvalidOperationException("ServerHello carried an unexpected version.");
                        }
                        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=client version=" +
                                  protocolVersion + " pipeline=ControlReliable");
                        return RunClientHeartbeat(owner, connection);
                    }
                    if (message == LifecycleMessage.VersionRejected)
                    {
                        RequireLength(reader, 3, message);
                        // First byte is the server's version and the second is the version this
                        // client sent. Example: client 2 against server 1 receives 1 then 2.
                        byte localVersion = reader.ReadByte();
                        byte announcedVersion = reader.ReadByte();
                        if (announcedVersion != protocolVersion)
                        {
                            throw new InvalidOperationException("Version rejection did not identify this client.");
                        }
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED side=client expected=" +
                                         localVersion + " received=" + announcedVersion + " action=refused");
                        return FailureExitCode;
                    }
                    throw new InvalidOperationException("Unexpected client handshake message " + message + ".");
                }
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=client timeoutMs=" +
                             HandshakeTimeoutMilliseconds);
            return FailureExitCode;
        }

        /// <summary>
        /// Keeps at most one Ping outstanding: pendingSequence holds the sequence awaiting its
        /// Pong, or 0 when none is pending. The first Ping goes out on the first pass because
        /// nextSend starts at 0, and each later one 250 ms after the previous Pong. Example: Pings
        /// 1 to 8, each answered, take at least about 7 × 250 ms before Close.
        /// </summary>
        private static int RunClientHeartbeat(UtpDriverOwner owner, NetworkConnection connection)
        {
            uint nextSequence = 1;
            uint pendingSequence = 0;
            int completedHeartbeats = 0;
            long nextSend = 0;
            Stopwatch deadline = Stopwatch.StartNew();
            Stopwatch idleDeadline = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (completedHeartbeats < NominalHeartbeatCount)
            {
                owner.Pump();
                while (true)
                {
                    NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (eventType == NetworkEvent.Type.Empty)
                    {
                        break;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data)
                    {
                        continue;
                    }

                    LifecycleMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    // Length 5 is required before the type check, so any message that is not 5
                    // bytes fails with a length error rather than the Pong error.
                    RequireLength(reader, 5, message);
                    // A Pong with no Ping pending is rejected, as is any other message type in
                    // this phase.
                    if (message != LifecycleMessage.Pong || pendingSequence == 0)
                    {
                        throw new InvalidOperationException("Client expected a Pong.");
                    }
                    uint sequence = reader.ReadUInt();
                    if (sequence != pendingSequence)
                    {
                        throw new InvalidOperationException("Pong sequence did not match the pending Ping.");
                    }
                    idleDeadline.Restart();
                    completedHeartbeats++;
                    pendingSequence = 0;
                    // Schedules the next Ping from when this Pong was processed, not from when the
                    // previous Ping was sent.
                    nextSend = deadline.ElapsedMilliseconds + HeartbeatIntervalMilliseconds;
                    if (NetVerboseLogging.Enabled)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=client sequence=" +
                                  sequence + " pipeline=ControlReliable");
                    }
                }
                // The idle timer starts with the phase and restarts only on a matching Pong, so 2
                // s without one ends the run.
                if (idleDeadline.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    LogDisconnect("client", "heartbeat-timeout");
                    return FailureExitCode;
                }
                // completedHeartbeats is checked again because the inner loop can reach 8 in this
                // pass. Without the check, a ninth Ping would be sent.
                if (pendingSequence == 0 && completedHeartbeats < NominalHeartbeatCount &&
                    deadline.ElapsedMilliseconds >= nextSend)
                {
                    // Sequences start at 1 so that 0 can mean no Ping is pending.
                    pendingSequence = nextSequence++;
                    SendMessage(owner, connection, LifecycleMessage.Ping, sequence: pendingSequence);
                    owner.FlushSend();
                }
                Thread.Sleep(1);
            }

            // Close is sent only after all eight round trips, which is what the server requires
            // before accepting it.
            SendMessage(owner, connection, LifecycleMessage.Close);
            owner.FlushSend();
            return WaitForCloseAcknowledgement(owner, connection);
        }

        /// <summary>
        /// Gives the server 2 s to answer Close. The first Data event must be a 1-byte
        /// CloseAcknowledged, which is the client's only path to exit code 0.
        /// </summary>
        private static int WaitForCloseAcknowledgement(UtpDriverOwner owner, NetworkConnection connection)
        {
            Stopwatch timeout = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (timeout.ElapsedMilliseconds < PeerTimeoutMilliseconds)
            {
                owner.Pump();
                while (true)
                {
                    NetworkEvent.Type eventType = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (eventType == NetworkEvent.Type.Empty)
                    {
                        break;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event-before-close-ack");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    RequireLength(reader, 1, message);
                    if (message != LifecycleMessage.CloseAcknowledged)
                    {
                        throw new InvalidOperationException("Client expected CloseAcknowledged.");
                    }
                    Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=client heartbeats=" +
                              NominalHeartbeatCount);
                    return SuccessExitCode;
                }
                Thread.Sleep(1);
            }
            LogDisconnect("client", "close-ack-timeout");
            return FailureExitCode;
        }

        /// <summary>
        /// Rejects data from any pipeline other than the expected one and rejects empty payloads,
        /// then consumes the type byte. The byte is cast without a range check, so an unknown value
        /// becomes an undefined enum value and lands in each caller's unexpected-message branch.
        /// </summary>
        private static LifecycleMessage ReadMessageType(ref DataStreamReader reader,
            NetworkPipeline actualPipeline,
            NetworkPipeline expectedPipeline)
        {
            if (actualPipeline != expectedPipeline || reader.Length < 1)
            {
                throw new InvalidOperationException("Unexpected lifecycle pipeline or empty payload.");
            }
            return (LifecycleMessage)reader.ReadByte();
        }

        /// <summary>
        /// Compares the whole payload length, type byte included, not the bytes left to read. This
        /// rejects trailing bytes as well as short messages.
        /// </summary>
        private static void RequireLength(DataStreamReader reader, int expectedLength,
            LifecycleMessage message)
        {
            if (reader.Length != expectedLength)
            {
                throw new InvalidOperationException("Lifecycle message " + message + " has length " +
                                                   reader.Length + " instead of " + expectedLength + ".");
            }
        }

        /// <summary>
        /// Writes the type byte, then the fields for that type: one byte for the hellos, two for
        /// VersionRejected, a uint sequence for Ping and Pong, and nothing for Close and
        /// CloseAcknowledged. Arguments the type does not use are ignored, and the caller must
        /// flush afterwards.
        /// </summary>
        private static void SendMessage(UtpDriverOwner owner, NetworkConnection connection,
            LifecycleMessage message, byte firstByte = 0, byte secondByte = 0, uint sequence = 0)
        {
            DataStreamWriter writer = default;
            if (owner.BeginSendControlReliable(connection, out writer) != 0)
            {
                throw new InvalidOperationException("UTP BeginSend failed for " + message + ".");
            }
            writer.WriteByte((byte)message);
            switch (message)
            {
                case LifecycleMessage.ClientHello:
                case LifecycleMessage.ServerHello:
                    writer.WriteByte(firstByte);
                    break;
                case LifecycleMessage.VersionRejected:
                    writer.WriteByte(firstByte);
                    writer.WriteByte(secondByte);
                    break;
                case LifecycleMessage.Ping:
                case LifecycleMessage.Pong:
                    writer.WriteUInt(sequence);
                    break;
            }
            // The failed write is aborted so the send begun by BeginSendControlReliable is ended
            // before throwing.
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected " + message + ".");
            }
            int result = owner.EndSend(writer);
            // Only a negative result counts as failure; zero or positive is accepted.
            if (result < 0)
            {
                throw new InvalidOperationException("UTP EndSend failed for " + message + ".");
            }
        }

        /// <summary>
        /// Returns early when the owner is missing or not created, or when the connection was never
        /// created, such as after an accept timeout. Otherwise it discards queued events,
        /// disconnects, pumps once so the disconnect is processed, then drains again. A nonzero
        /// Disconnect result throws out of the caller's finally block.
        /// </summary>
        private static void CloseConnection(UtpDriverOwner owner, NetworkConnection connection, string side)
        {
            if (owner == null || !owner.IsCreated || !connection.IsCreated)
            {
                return;
            }

            // Discards anything still queued, including unread Data, before disconnecting.
            DrainConnection(owner, connection);
            int disconnectResult = owner.Disconnect(connection);
            if (disconnectResult != 0)
            {
                throw new InvalidOperationException("UTP Disconnect failed with result " +
                                                   disconnectResult + ".");
            }
            owner.Pump();

            // Consume terminal/flush events after the normal close path so
            // the owner does not report a synthetic forced drop at dispose.
            DrainConnection(owner, connection);
            Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=" + side +
                      " result=" + disconnectResult);
        }

        /// <summary>
        /// Pops and discards this connection's events until Empty. It does not pump, so it removes
        /// only events that have already been produced.
        /// </summary>
        private static void DrainConnection(UtpDriverOwner owner, NetworkConnection connection)
        {
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (owner.PopEventForConnection(connection, out reader, out pipeline) != NetworkEvent.Type.Empty)
            {
            }
        }

        /// <summary>
        /// Used both for the real deadline and for a Disconnect before Connect; the reason string
        /// tells the two apart.
        /// </summary>
        private static void LogConnectTimeout(string reason)
        {
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_CONNECT_TIMEOUT side=client timeoutMs=" +
                             ConnectTimeoutMilliseconds + " reason=" + reason);
        }

        /// <summary>
        /// Always reports the peer timeout value, even when the reason is a transport event rather
        /// than a timeout.
        /// </summary>
        private static void LogDisconnect(string side, string reason)
        {
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_DISCONNECT_DETECTED side=" + side +
                             " reason=" + reason + " timeoutMs=" + PeerTimeoutMilliseconds);
        }
    }
}
