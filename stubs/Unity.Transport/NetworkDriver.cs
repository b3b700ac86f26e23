// Stand-in for Unity Transport: NetworkDriver moves real datagrams (UDP, or WebSocket messages) with a connect handshake, heartbeats, timeouts, pipelines and events.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Simulator;
using Unity.Networking.Transport.Utilities;

namespace Unity.Networking.Transport
{
    public struct NetworkDriver : IDisposable
    {
        internal DriverCore m_Core;

        internal NetworkDriver(DriverCore core)
        {
            m_Core = core;
        }

        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver(new DriverCore(new UdpDatagramSocket(), settings));
        }

        public static NetworkDriver Create<N>(N networkInterface, NetworkSettings settings) where N : INetworkInterface
        {
            IDatagramSocket socket = networkInterface is WebSocketNetworkInterface
                ? (IDatagramSocket)new WebSocketDatagramSocket()
                : new UdpDatagramSocket();
            return new NetworkDriver(new DriverCore(socket, settings));
        }

        public bool IsCreated => m_Core != null && !m_Core.Disposed;

        public bool Bound => Core.Socket.IsBound;

        public bool Listening => Core.Listening;

        public int Bind(NetworkEndpoint endpoint) => Core.Bind(endpoint);

        public int Listen() => Core.Listen();

        public NetworkConnection Accept() => Core.Accept();

        public NetworkConnection Connect(NetworkEndpoint endpoint) => Core.Connect(endpoint);

        public int Disconnect(NetworkConnection connection) => Core.Disconnect(connection);

        public NetworkConnection.State GetConnectionState(NetworkConnection connection) => Core.GetConnectionState(connection);

        public NetworkEndpoint GetRemoteEndpoint(NetworkConnection connection) => Core.GetRemoteEndpoint(connection);

        public JobHandle ScheduleUpdate(JobHandle dependency = default(JobHandle))
        {
            Core.Update();
            return default(JobHandle);
        }

        public JobHandle ScheduleFlushSend(JobHandle dependency = default(JobHandle))
        {
            Core.FlushSend();
            return default(JobHandle);
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            return Core.PopEventForConnection(connection, out reader, out pipeline);
        }

        public NetworkPipeline CreatePipeline(params Type[] stages) => Core.CreatePipeline(stages);

        public int MaxHeaderSize(NetworkPipeline pipeline) => Core.MaxHeaderSize(pipeline);

        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            return Core.BeginSend(pipeline, connection, out writer, requiredPayloadSize);
        }

        public int EndSend(DataStreamWriter writer) => Core.EndSend(writer);

        public void AbortSend(DataStreamWriter writer) => Core.AbortSend(writer);

        public void GetPipelineBuffers(NetworkPipeline pipeline, NetworkPipelineStageId stageId, NetworkConnection connection,
            out NativeArray<byte> readProcessingBuffer, out NativeArray<byte> writeProcessingBuffer, out NativeArray<byte> sharedBuffer)
        {
            Core.GetPipelineBuffers(pipeline, stageId, connection, out readProcessingBuffer, out writeProcessingBuffer, out sharedBuffer);
        }

        internal ReliableChannel GetReliableChannel(NetworkPipeline pipeline, NetworkConnection connection)
        {
            return Core.GetReliableChannel(pipeline, connection);
        }

        public void Dispose()
        {
            if (m_Core == null) return;
            DriverCore core = m_Core;
            m_Core = null;
            core.Dispose();
        }

        private DriverCore Core
        {
            get
            {
                if (!IsCreated) throw new ObjectDisposedException("NetworkDriver");
                return m_Core;
            }
        }
    }

    internal sealed class DriverCore
    {
        private const byte ConnectRequest = 1;
        private const byte ConnectAccept = 2;
        private const byte DisconnectPacket = 3;
        private const byte Heartbeat = 4;
        private const byte DataPacket = 5;
        // Packet kind, receiver's token, pipeline id.
        private const int BaseHeaderSize = 6;

        private static int nextDriverId;

        private sealed class PipelineDefinition
        {
            public bool Reliable;
            public bool UnreliableSequenced;
            public bool Simulated;
        }

        private struct QueuedEvent
        {
            public NetworkEvent.Type Type;
            public int Pipeline;
            public byte[] Payload;
        }

        private sealed class Connection
        {
            public int Index;
            public int Version;
            public NetworkConnection.State State;
            public bool Initiator;
            public uint LocalToken;
            public uint RemoteToken;
            public NetworkEndpoint Remote;
            public long LastReceiveMs;
            public long LastSendMs;
            public long LastConnectAttemptMs;
            public int ConnectAttempts;
            public bool Freed;
            public readonly Queue<QueuedEvent> Events = new Queue<QueuedEvent>();
            public readonly Dictionary<int, ReliableChannel> Reliable = new Dictionary<int, ReliableChannel>();
            public readonly Dictionary<int, UnreliableSequencedChannel> Unreliable = new Dictionary<int, UnreliableSequencedChannel>();
        }

        private struct Delayed
        {
            public long DueMs;
            public bool Outgoing;
            public NetworkEndpoint Endpoint;
            public byte[] Bytes;
        }

        private struct PendingSend
        {
            public NetworkConnection Connection;
            public NetworkPipeline Pipeline;
        }

        internal readonly int Id;
        internal readonly IDatagramSocket Socket;
        internal bool Disposed;
        internal bool Listening;

        private readonly NetworkConfigParameter config;
        private readonly ReliableUtility.Parameters reliableParameters;
        private readonly SimulatorState simulator;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random random = new Random();
        private readonly List<PipelineDefinition> pipelines = new List<PipelineDefinition> { new PipelineDefinition() };
        private readonly List<Connection> connections = new List<Connection>();
        private readonly Dictionary<uint, Connection> byLocalToken = new Dictionary<uint, Connection>();
        private readonly Dictionary<uint, Connection> byRemoteToken = new Dictionary<uint, Connection>();
        private readonly Queue<Connection> acceptQueue = new Queue<Connection>();
        private readonly List<Delayed> delayed = new List<Delayed>();
        private readonly List<KeyValuePair<NetworkEndpoint, byte[]>> sendQueue = new List<KeyValuePair<NetworkEndpoint, byte[]>>();
        private readonly Dictionary<int, PendingSend> pendingSends = new Dictionary<int, PendingSend>();
        private readonly byte[] receiveBuffer = new byte[65536];
        private int nextSendHandle;

        internal DriverCore(IDatagramSocket socket, NetworkSettings settings)
        {
            Id = System.Threading.Interlocked.Increment(ref nextDriverId);
            Socket = socket;
            if (!settings.TryGet(out config)) config = NetworkConfigParameter.Default;
            if (!settings.TryGet(out reliableParameters))
            {
                reliableParameters = new ReliableUtility.Parameters { WindowSize = 32, MinimumResendTime = 64, MaximumResendTime = 200 };
            }
            if (settings.TryGet(out SimulatorUtility.Parameters simulatorParameters))
            {
                simulator = new SimulatorState(simulatorParameters);
            }
        }

        private long Now => clock.ElapsedMilliseconds;

        internal int Bind(NetworkEndpoint endpoint)
        {
            if (Socket.IsBound || !endpoint.IsValid) return (int)Error.StatusCode.NetworkStateMismatch;
            return Socket.Bind(endpoint);
        }

        internal int Listen()
        {
            if (!Socket.IsBound || Listening) return (int)Error.StatusCode.NetworkStateMismatch;
            int result = Socket.Listen();
            if (result == 0) Listening = true;
            return result;
        }

        internal NetworkConnection Accept()
        {
            while (acceptQueue.Count > 0)
            {
                Connection connection = acceptQueue.Dequeue();
                if (!connection.Freed) return Handle(connection);
            }
            return default(NetworkConnection);
        }

        internal NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            if (!endpoint.IsValid) throw new ArgumentException("Invalid endpoint.", nameof(endpoint));
            if (!Socket.IsBound)
            {
                NetworkEndpoint local = endpoint.Family == NetworkFamily.Ipv6
                    ? (endpoint.IsLoopback ? NetworkEndpoint.LoopbackIpv6 : NetworkEndpoint.AnyIpv6)
                    : (endpoint.IsLoopback ? NetworkEndpoint.LoopbackIpv4 : NetworkEndpoint.AnyIpv4);
                if (Socket.Bind(local) != 0) throw new InvalidOperationException("Could not bind a local socket.");
            }
            Connection connection = NewConnection(endpoint, true);
            connection.State = NetworkConnection.State.Connecting;
            SendConnectRequest(connection);
            return Handle(connection);
        }

        internal int Disconnect(NetworkConnection handle)
        {
            Connection connection = Find(handle);
            if (connection == null || connection.State == NetworkConnection.State.Disconnected)
            {
                // A connection of this driver that is already closed (the peer left first) has nothing left to close.
                bool known = handle.m_DriverId == Id && handle.m_Index >= 0 && handle.m_Index < connections.Count
                    && connections[handle.m_Index].Version == handle.m_Version;
                return known ? (int)Error.StatusCode.Success : (int)Error.StatusCode.NetworkStateMismatch;
            }
            if (connection.RemoteToken != 0)
            {
                byte[] packet = new byte[6];
                packet[0] = DisconnectPacket;
                BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), connection.RemoteToken);
                packet[5] = (byte)Error.DisconnectReason.ClosedByRemote;
                Socket.Send(connection.Remote, packet, packet.Length);
            }
            connection.State = NetworkConnection.State.Disconnected;
            Free(connection);
            return 0;
        }

        internal NetworkConnection.State GetConnectionState(NetworkConnection handle)
        {
            Connection connection = Find(handle);
            return connection == null ? NetworkConnection.State.Disconnected : connection.State;
        }

        internal NetworkEndpoint GetRemoteEndpoint(NetworkConnection handle)
        {
            Connection connection = Find(handle);
            return connection == null ? default(NetworkEndpoint) : connection.Remote;
        }

        internal NetworkPipeline CreatePipeline(Type[] stages)
        {
            PipelineDefinition definition = new PipelineDefinition();
            foreach (Type stage in stages)
            {
                if (stage == typeof(ReliableSequencedPipelineStage) && !definition.Reliable && !definition.UnreliableSequenced) definition.Reliable = true;
                else if (stage == typeof(UnreliableSequencedPipelineStage) && !definition.Reliable && !definition.UnreliableSequenced) definition.UnreliableSequenced = true;
                else if (stage == typeof(SimulatorPipelineStage) && !definition.Simulated) definition.Simulated = true;
                else throw new ArgumentException("Unsupported pipeline stage " + stage + ".", nameof(stages));
            }
            if (definition.Simulated && simulator == null)
            {
                throw new InvalidOperationException("The simulator stage needs simulator parameters in the settings.");
            }
            pipelines.Add(definition);
            return new NetworkPipeline(pipelines.Count - 1);
        }

        internal int MaxHeaderSize(NetworkPipeline pipeline)
        {
            PipelineDefinition definition = Pipeline(pipeline);
            return BaseHeaderSize + (definition.Reliable ? ReliableChannel.HeaderSize : 0)
                + (definition.UnreliableSequenced ? UnreliableSequencedChannel.HeaderSize : 0);
        }

        internal int BeginSend(NetworkPipeline pipeline, NetworkConnection handle, out DataStreamWriter writer, int requiredPayloadSize)
        {
            writer = default(DataStreamWriter);
            Connection connection = Find(handle);
            if (connection == null || connection.State != NetworkConnection.State.Connected)
            {
                return (int)Error.StatusCode.NetworkStateMismatch;
            }
            if (pipeline.Id < 0 || pipeline.Id >= pipelines.Count)
            {
                return (int)Error.StatusCode.NetworkArgumentMismatch;
            }
            int capacity = config.maxMessageSize - MaxHeaderSize(pipeline);
            if (requiredPayloadSize > capacity)
            {
                return (int)Error.StatusCode.NetworkPacketOverflow;
            }
            writer = new DataStreamWriter(new NativeArray<byte>(capacity, Allocator.Temp));
            writer.m_SendHandle = ++nextSendHandle;
            writer.m_SendOwner = this;
            pendingSends[writer.m_SendHandle] = new PendingSend { Connection = handle, Pipeline = pipeline };
            return 0;
        }

        internal int EndSend(DataStreamWriter writer)
        {
            if (!ReferenceEquals(writer.m_SendOwner, this) || !pendingSends.TryGetValue(writer.m_SendHandle, out PendingSend send))
            {
                return (int)Error.StatusCode.NetworkSendHandleInvalid;
            }
            pendingSends.Remove(writer.m_SendHandle);
            if (writer.HasFailedWrites)
            {
                return (int)Error.StatusCode.NetworkPacketOverflow;
            }
            Connection connection = Find(send.Connection);
            if (connection == null || connection.State != NetworkConnection.State.Connected)
            {
                return (int)Error.StatusCode.NetworkStateMismatch;
            }
            if (sendQueue.Count >= config.sendQueueCapacity)
            {
                return (int)Error.StatusCode.NetworkSendQueueFull;
            }
            byte[] payload = writer.AsNativeArray().ToArray();
            PipelineDefinition definition = pipelines[send.Pipeline.Id];
            byte[] staged;
            if (definition.Reliable)
            {
                ReliableChannel channel = ReliableOf(connection, send.Pipeline.Id);
                if (channel.WindowFull)
                {
                    return (int)Error.StatusCode.NetworkSendQueueFull;
                }
                staged = channel.Send(payload, Now);
            }
            else if (definition.UnreliableSequenced)
            {
                staged = UnreliableOf(connection, send.Pipeline.Id).Send(payload);
            }
            else
            {
                staged = payload;
            }
            SendPipelinePacket(connection, send.Pipeline.Id, staged);
            return payload.Length;
        }

        internal void AbortSend(DataStreamWriter writer)
        {
            if (ReferenceEquals(writer.m_SendOwner, this)) pendingSends.Remove(writer.m_SendHandle);
        }

        internal NetworkEvent.Type PopEventForConnection(NetworkConnection handle, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            reader = default(DataStreamReader);
            pipeline = NetworkPipeline.Null;
            Connection connection = Find(handle);
            if (connection == null || connection.Events.Count == 0) return NetworkEvent.Type.Empty;
            QueuedEvent queued = connection.Events.Dequeue();
            reader = new DataStreamReader(new NativeArray<byte>(queued.Payload ?? Array.Empty<byte>(), Allocator.Temp));
            pipeline = new NetworkPipeline(queued.Pipeline);
            return queued.Type;
        }

        internal void GetPipelineBuffers(NetworkPipeline pipeline, NetworkPipelineStageId stageId, NetworkConnection handle,
            out NativeArray<byte> readProcessingBuffer, out NativeArray<byte> writeProcessingBuffer, out NativeArray<byte> sharedBuffer)
        {
            readProcessingBuffer = default(NativeArray<byte>);
            writeProcessingBuffer = default(NativeArray<byte>);
            sharedBuffer = default(NativeArray<byte>);
            if (stageId.StageType != typeof(ReliableSequencedPipelineStage)) return;
            ReliableUtility.SharedContext context = GetReliableChannel(pipeline, handle).Context;
            byte[] bytes = new byte[Marshal.SizeOf<ReliableUtility.SharedContext>()];
            MemoryMarshal.Write(bytes.AsSpan(), in context);
            sharedBuffer = new NativeArray<byte>(bytes, 0, bytes.Length);
        }

        internal ReliableChannel GetReliableChannel(NetworkPipeline pipeline, NetworkConnection handle)
        {
            Connection connection = Find(handle);
            if (connection == null) throw new ArgumentException("Unknown connection.", nameof(handle));
            if (!Pipeline(pipeline).Reliable) throw new ArgumentException("The pipeline has no reliable stage.", nameof(pipeline));
            return ReliableOf(connection, pipeline.Id);
        }

        internal void Update()
        {
            long now = Now;
            Receive(now);
            for (int i = 0; i < connections.Count; i++)
            {
                Connection connection = connections[i];
                if (!connection.Freed) Tick(connection, now);
            }
            ReleaseDelayed(now, true);
            FlushSend();
        }

        internal void FlushSend()
        {
            for (int i = 0; i < sendQueue.Count; i++)
            {
                Socket.Send(sendQueue[i].Key, sendQueue[i].Value, sendQueue[i].Value.Length);
            }
            sendQueue.Clear();
        }

        internal void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            Socket.Dispose();
        }

        private void Tick(Connection connection, long now)
        {
            switch (connection.State)
            {
                case NetworkConnection.State.Connecting:
                    if (now - connection.LastConnectAttemptMs >= config.connectTimeoutMS)
                    {
                        if (connection.ConnectAttempts >= config.maxConnectAttempts)
                        {
                            Lose(connection, Error.DisconnectReason.MaxConnectionAttempts);
                        }
                        else
                        {
                            SendConnectRequest(connection);
                        }
                    }
                    break;
                case NetworkConnection.State.Connected:
                    if (now - connection.LastReceiveMs >= config.disconnectTimeoutMS)
                    {
                        Lose(connection, Error.DisconnectReason.Timeout);
                        break;
                    }
                    foreach (KeyValuePair<int, ReliableChannel> entry in connection.Reliable)
                    {
                        foreach (byte[] packet in entry.Value.Update(now))
                        {
                            SendPipelinePacket(connection, entry.Key, packet);
                        }
                    }
                    // A connecting side that hears nothing for a while asks again, which also
                    // carries the connection over a changed address.
                    if (connection.Initiator && now - connection.LastReceiveMs >= config.reconnectionTimeoutMS &&
                        now - connection.LastConnectAttemptMs >= config.reconnectionTimeoutMS)
                    {
                        SendConnectRequest(connection);
                    }
                    if (now - connection.LastSendMs >= config.heartbeatTimeoutMS)
                    {
                        byte[] packet = new byte[5];
                        packet[0] = Heartbeat;
                        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), connection.RemoteToken);
                        Enqueue(connection, packet);
                    }
                    break;
            }
        }

        private void Receive(long now)
        {
            ReleaseDelayed(now, false);
            int budget = Math.Max(1, config.receiveQueueCapacity);
            while (budget-- > 0 && Socket.TryReceive(receiveBuffer, out int length, out NetworkEndpoint from))
            {
                byte[] datagram = new byte[length];
                Buffer.BlockCopy(receiveBuffer, 0, datagram, 0, length);
                OnDatagram(datagram, from, now, true);
            }
        }

        private void OnDatagram(byte[] datagram, NetworkEndpoint from, long now, bool simulate)
        {
            if (datagram.Length < 5) return;
            uint token = BinaryPrimitives.ReadUInt32LittleEndian(datagram.AsSpan(1));
            switch (datagram[0])
            {
                case ConnectRequest:
                    OnConnectRequest(token, from, now);
                    return;
                case ConnectAccept:
                    if (datagram.Length < 9) return;
                    if (byLocalToken.TryGetValue(token, out Connection initiator) && initiator.Initiator &&
                        initiator.State != NetworkConnection.State.Disconnected)
                    {
                        Heard(initiator, from, now);
                        if (initiator.State == NetworkConnection.State.Connecting)
                        {
                            initiator.RemoteToken = BinaryPrimitives.ReadUInt32LittleEndian(datagram.AsSpan(5));
                            initiator.State = NetworkConnection.State.Connected;
                            initiator.LastSendMs = now;
                            Raise(initiator, NetworkEvent.Type.Connect, 0, null);
                        }
                    }
                    return;
            }
            if (!byLocalToken.TryGetValue(token, out Connection connection) || connection.State != NetworkConnection.State.Connected)
            {
                return;
            }
            switch (datagram[0])
            {
                case DisconnectPacket:
                    Lose(connection, Error.DisconnectReason.ClosedByRemote);
                    return;
                case Heartbeat:
                    Heard(connection, from, now);
                    return;
                case DataPacket:
                    if (datagram.Length < BaseHeaderSize) return;
                    int pipelineId = datagram[5];
                    if (pipelineId >= pipelines.Count) return;
                    PipelineDefinition definition = pipelines[pipelineId];
                    if (simulate && definition.Simulated && simulator.AppliesToReceived)
                    {
                        Delay(false, from, datagram);
                        return;
                    }
                    Heard(connection, from, now);
                    int offset = BaseHeaderSize;
                    int length = datagram.Length - BaseHeaderSize;
                    if (definition.Reliable)
                    {
                        foreach (byte[] payload in ReliableOf(connection, pipelineId).Receive(datagram, offset, length, now))
                        {
                            Raise(connection, NetworkEvent.Type.Data, pipelineId, payload);
                        }
                    }
                    else if (definition.UnreliableSequenced)
                    {
                        byte[] payload = UnreliableOf(connection, pipelineId).Receive(datagram, offset, length);
                        if (payload != null) Raise(connection, NetworkEvent.Type.Data, pipelineId, payload);
                    }
                    else
                    {
                        byte[] payload = new byte[length];
                        Buffer.BlockCopy(datagram, offset, payload, 0, length);
                        Raise(connection, NetworkEvent.Type.Data, pipelineId, payload);
                    }
                    return;
            }
        }

        private void OnConnectRequest(uint remoteToken, NetworkEndpoint from, long now)
        {
            if (!byRemoteToken.TryGetValue(remoteToken, out Connection connection) || connection.Freed ||
                connection.State == NetworkConnection.State.Disconnected)
            {
                if (!Listening) return;
                connection = NewConnection(from, false);
                connection.RemoteToken = remoteToken;
                connection.State = NetworkConnection.State.Connected;
                byRemoteToken[remoteToken] = connection;
                acceptQueue.Enqueue(connection);
            }
            Heard(connection, from, now);
            byte[] packet = new byte[9];
            packet[0] = ConnectAccept;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), remoteToken);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(5), connection.LocalToken);
            Enqueue(connection, packet);
        }

        private void SendConnectRequest(Connection connection)
        {
            connection.ConnectAttempts++;
            connection.LastConnectAttemptMs = Now;
            byte[] packet = new byte[5];
            packet[0] = ConnectRequest;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), connection.LocalToken);
            Socket.Send(connection.Remote, packet, packet.Length);
        }

        private void SendPipelinePacket(Connection connection, int pipelineId, byte[] staged)
        {
            byte[] datagram = new byte[BaseHeaderSize + staged.Length];
            datagram[0] = DataPacket;
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(1), connection.RemoteToken);
            datagram[5] = (byte)pipelineId;
            Buffer.BlockCopy(staged, 0, datagram, BaseHeaderSize, staged.Length);
            connection.LastSendMs = Now;
            if (pipelines[pipelineId].Simulated && simulator.AppliesToSent)
            {
                Delay(true, connection.Remote, datagram);
                return;
            }
            sendQueue.Add(new KeyValuePair<NetworkEndpoint, byte[]>(connection.Remote, datagram));
        }

        private void Delay(bool outgoing, NetworkEndpoint endpoint, byte[] datagram)
        {
            // A lost packet, or one that finds the simulator's queue full, goes no further.
            if (!simulator.TryPass(out int delayMs) || delayed.Count >= simulator.MaxPacketCount) return;
            delayed.Add(new Delayed { DueMs = Now + delayMs, Outgoing = outgoing, Endpoint = endpoint, Bytes = datagram });
            if (delayMs == 0) ReleaseDelayed(Now, outgoing);
        }

        private void ReleaseDelayed(long now, bool outgoing)
        {
            for (int i = 0; i < delayed.Count; i++)
            {
                Delayed entry = delayed[i];
                if (entry.Outgoing != outgoing || entry.DueMs > now) continue;
                delayed.RemoveAt(i--);
                if (outgoing) sendQueue.Add(new KeyValuePair<NetworkEndpoint, byte[]>(entry.Endpoint, entry.Bytes));
                else OnDatagram(entry.Bytes, entry.Endpoint, now, false);
            }
        }

        private void Enqueue(Connection connection, byte[] packet)
        {
            connection.LastSendMs = Now;
            sendQueue.Add(new KeyValuePair<NetworkEndpoint, byte[]>(connection.Remote, packet));
        }

        private void Heard(Connection connection, NetworkEndpoint from, long now)
        {
            connection.LastReceiveMs = now;
            connection.Remote = from;
        }

        private void Lose(Connection connection, Error.DisconnectReason reason)
        {
            connection.State = NetworkConnection.State.Disconnected;
            Raise(connection, NetworkEvent.Type.Disconnect, 0, new[] { (byte)reason });
        }

        private void Raise(Connection connection, NetworkEvent.Type type, int pipeline, byte[] payload)
        {
            connection.Events.Enqueue(new QueuedEvent { Type = type, Pipeline = pipeline, Payload = payload });
        }

        private Connection NewConnection(NetworkEndpoint remote, bool initiator)
        {
            Connection connection = null;
            // A slot is reused once its connection is gone and its events are read.
            for (int i = 0; i < connections.Count; i++)
            {
                Connection candidate = connections[i];
                if (candidate.Freed || (candidate.State == NetworkConnection.State.Disconnected && candidate.Events.Count == 0))
                {
                    Free(candidate);
                    connection = new Connection { Index = i, Version = candidate.Version + 1 };
                    connections[i] = connection;
                    break;
                }
            }
            if (connection == null)
            {
                connection = new Connection { Index = connections.Count, Version = 1 };
                connections.Add(connection);
            }
            uint token;
            do
            {
                token = (uint)random.Next(1, int.MaxValue);
            }
            while (byLocalToken.ContainsKey(token));
            connection.LocalToken = token;
            connection.Remote = remote;
            connection.Initiator = initiator;
            connection.LastReceiveMs = Now;
            connection.LastSendMs = Now;
            byLocalToken[token] = connection;
            return connection;
        }

        private void Free(Connection connection)
        {
            if (connection.Freed) return;
            connection.Freed = true;
            byLocalToken.Remove(connection.LocalToken);
            if (!connection.Initiator && byRemoteToken.TryGetValue(connection.RemoteToken, out Connection known) && known == connection)
            {
                byRemoteToken.Remove(connection.RemoteToken);
            }
        }

        private Connection Find(NetworkConnection handle)
        {
            if (handle.m_DriverId != Id || handle.m_Index < 0 || handle.m_Index >= connections.Count) return null;
            Connection connection = connections[handle.m_Index];
            return connection.Version == handle.m_Version && !connection.Freed ? connection : null;
        }

        private NetworkConnection Handle(Connection connection)
        {
            return new NetworkConnection(Id, connection.Index, connection.Version);
        }

        private PipelineDefinition Pipeline(NetworkPipeline pipeline)
        {
            if (pipeline.Id < 0 || pipeline.Id >= pipelines.Count) throw new ArgumentException("Unknown pipeline.", nameof(pipeline));
            return pipelines[pipeline.Id];
        }

        private ReliableChannel ReliableOf(Connection connection, int pipelineId)
        {
            if (!connection.Reliable.TryGetValue(pipelineId, out ReliableChannel channel))
            {
                channel = new ReliableChannel(reliableParameters);
                connection.Reliable[pipelineId] = channel;
            }
            return channel;
        }

        private UnreliableSequencedChannel UnreliableOf(Connection connection, int pipelineId)
        {
            if (!connection.Unreliable.TryGetValue(pipelineId, out UnreliableSequencedChannel channel))
            {
                channel = new UnreliableSequencedChannel();
                connection.Unreliable[pipelineId] = channel;
            }
            return channel;
        }
    }
}
