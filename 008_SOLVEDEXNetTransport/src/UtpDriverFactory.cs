/*
 * Builds and owns Unity Transport drivers. UtpDriverProfile holds fifteen immutable timeout,
 * queue, size and reliable-resend settings: a canonical set whose disconnect timeout is derived
 * from a static ceiling, and a Serveur variant that replaces only the connect attempt count.
 * UtpDriverOwner wraps one NetworkDriver plus five pipeline handles and routes each bind, listen,
 * accept, event, send and statistics call to the right underlying driver. AttachSecondary joins
 * two owners, UDP first and WebSocket second. Bind and then Listen on the primary drive both, and
 * a successful Listen moves both raw drivers into a MultiNetworkDriver that handles every later
 * call.
 */
using System;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Simulator;
using Unity.Networking.Transport.Utilities;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>Immutable UTP parameters derived from the bench ceiling.</summary>
    public readonly struct UtpDriverProfile : IEquatable<UtpDriverProfile>
    {
        /// <summary>
        /// Adding TransportMarginOverApplicationTimeoutMs gives 180000 + 5000 = 185000, the same
        /// value ProductionDisconnectTimeoutMs holds.
        /// </summary>
        public const int LongestApplicationTimeoutMs = 180000;
        public const int TransportMarginOverApplicationTimeoutMs = 5000;
        /// <summary>
        /// Floor for DerivedDisconnectTimeoutMs, and the value it returns when no positive bench
        /// ceiling is set.
        /// </summary>
        public const int ProductionDisconnectTimeoutMs = 185000;
        /// <summary>
        /// Zero or below counts as no ceiling, and the derived disconnect timeout then falls back
        /// to ProductionDisconnectTimeoutMs.
        /// </summary>
        private static int benchApplicationTimeoutCeilingMs;
        /// <summary>
        /// Connect attempt count that Serveur puts in place of Canonical's 60.
        /// </summary>
        public const int ServeurTentativesDeConnexion = 8;
        public static int BenchApplicationTimeoutCeilingMs => benchApplicationTimeoutCeilingMs;

        public static int DerivedDisconnectTimeoutMs
        {
            get
            {
                // Reads the static once, so the check and the sum below use the same value.
                int ceiling = benchApplicationTimeoutCeilingMs;
                if (ceiling <= 0)
                {
                    return ProductionDisconnectTimeoutMs;
                }
                // Summed in long so a ceiling near int.MaxValue cannot overflow when the 5000 ms
                // margin is added.
                long derived = (long)ceiling + TransportMarginOverApplicationTimeoutMs;
                // Never returns less than 185000. For example, a ceiling of 200000 gives 205000,
                // which is returned; a ceiling of 100000 gives 105000, so 185000 wins. Sums above
                // int.MaxValue are clamped to int.MaxValue.
                return derived > ProductionDisconnectTimeoutMs ? (int)Math.Min(derived, int.MaxValue) : ProductionDisconnectTimeoutMs;
            }
        }

        /// <summary>
        /// A getter, not a stored value, so each read picks up the current ceiling. Arguments in
        /// constructor order: connect 1000 ms, 60 attempts, derived disconnect, heartbeat 500,
        /// reconnection 1000, frame times 0 and 0, receive queue 2048, send queue 512, message size
        /// 1400, no path MTU discovery, reliable window 64, resend 64 to 100 ms, payload ceiling
        /// 1200. These pass Validate: 500 &lt; 1000 &lt; at least 185000, and 1200 ≤ 1400.
        /// </summary>
        public static UtpDriverProfile Canonical =>
            new UtpDriverProfile(1000, 60, DerivedDisconnectTimeoutMs, 500, 1000, 0, 0, 2048, 512, 1400, false, 64, 64, 100, 1200);

        /// <summary>
        /// Copies every Canonical field in constructor order except MaxConnectAttempts, so a field
        /// added to the profile must be threaded through here as well.
        /// </summary>
        public static UtpDriverProfile Serveur
        {
            get
            {
                UtpDriverProfile p = Canonical;
                return new UtpDriverProfile(p.ConnectTimeoutMs, ServeurTentativesDeConnexion,
                    p.DisconnectTimeoutMs, p.HeartbeatTimeoutMs, p.ReconnectionTimeoutMs, p.MaxFrameTimeMs,
                    p.FixedFrameTimeMs, p.ReceiveQueueCapacity, p.SendQueueCapacity, p.MaxMessageSize,
                    p.PerformPathMtuDiscovery, p.ReliableWindowSize, p.ReliableMinimumResendTimeMs,
                    p.ReliableMaximumResendTimeMs, p.ApplicationPayloadCeiling);
            }
        }

        public int ConnectTimeoutMs { get; }
        public int MaxConnectAttempts { get; }
        public int DisconnectTimeoutMs { get; }
        public int HeartbeatTimeoutMs { get; }
        public int ReconnectionTimeoutMs { get; }
        public int MaxFrameTimeMs { get; }
        public int FixedFrameTimeMs { get; }
        /// <summary>
        /// Computed, not stored, so Equals and GetHashCode leave it out. Canonical gives (60 + 1) ×
        /// 1000 = 61000 ms; Serveur gives (8 + 1) × 1000 = 9000 ms.
        /// </summary>
        public int PurgeDesDemiOuvertesMs => (MaxConnectAttempts + 1) * ConnectTimeoutMs;
        public int ReceiveQueueCapacity { get; }
        public int SendQueueCapacity { get; }
        public int MaxMessageSize { get; }
        public bool PerformPathMtuDiscovery { get; }
        public int ReliableWindowSize { get; }
        public int ReliableMinimumResendTimeMs { get; }
        public int ReliableMaximumResendTimeMs { get; }
        public int ApplicationPayloadCeiling { get; }

        /// <summary>
        /// Private, so profiles with values come only from members of this struct such as Canonical
        /// and Serveur. default(UtpDriverProfile) gives all zeros, which Validate rejects. Nothing
        /// is checked here.
        /// </summary>
        private UtpDriverProfile(int connectTimeoutMs, int maxConnectAttempts, int disconnectTimeoutMs,
            int heartbeatTimeoutMs, int reconnectionTimeoutMs, int maxFrameTimeMs, int fixedFrameTimeMs,
            int receiveQueueCapacity, int sendQueueCapacity, int maxMessageSize, bool performPathMtuDiscovery,
            int reliableWindowSize, int reliableMinimumResendTimeMs, int reliableMaximumResendTimeMs,
            int applicationPayloadCeiling)
        {
            ConnectTimeoutMs = connectTimeoutMs;
            MaxConnectAttempts = maxConnectAttempts;
            DisconnectTimeoutMs = disconnectTimeoutMs;
            HeartbeatTimeoutMs = heartbeatTimeoutMs;
            ReconnectionTimeoutMs = reconnectionTimeoutMs;
            MaxFrameTimeMs = maxFrameTimeMs;
            FixedFrameTimeMs = fixedFrameTimeMs;
            ReceiveQueueCapacity = receiveQueueCapacity;
            SendQueueCapacity = sendQueueCapacity;
            MaxMessageSize = maxMessageSize;
            PerformPathMtuDiscovery = performPathMtuDiscovery;
            ReliableWindowSize = reliableWindowSize;
            ReliableMinimumResendTimeMs = reliableMinimumResendTimeMs;
            ReliableMaximumResendTimeMs = reliableMaximumResendTimeMs;
            ApplicationPayloadCeiling = applicationPayloadCeiling;
        }

        /// <summary>
        /// Throws InvalidOperationException at the first rule broken, checking the groups in the
        /// order below.
        /// </summary>
        internal void Validate()
        {
            if (ConnectTimeoutMs <= 0 || MaxConnectAttempts <= 0 || DisconnectTimeoutMs <= 0 ||
                HeartbeatTimeoutMs <= 0 || ReconnectionTimeoutMs <= 0)
            {
                throw new InvalidOperationException("Transport timeouts and attempts must be positive.");
            }
            // Strict ordering: a heartbeat equal to the reconnection timeout fails too.
            if (HeartbeatTimeoutMs >= ReconnectionTimeoutMs || ReconnectionTimeoutMs >= DisconnectTimeoutMs)
            {
                throw new InvalidOperationException("Transport timeout ordering must be heartbeat < reconnect < disconnect.");
            }
            // Zero frame times pass, as Canonical uses them; only negatives fail.
            if (MaxFrameTimeMs < 0 || FixedFrameTimeMs < 0 || ReceiveQueueCapacity <= 0 || SendQueueCapacity <= 0)
            {
                throw new InvalidOperationException("Frame times and queue capacities are invalid.");
            }
            // The payload ceiling must fit within MaxMessageSize, e.g. Canonical's 1200 within
            // 1400.
            if (MaxMessageSize <= 0 || ApplicationPayloadCeiling <= 0 || ApplicationPayloadCeiling > MaxMessageSize)
            {
                throw new InvalidOperationException("The application payload ceiling is invalid.");
            }
            // The maximum resend must be strictly above the minimum; 64 and 100 pass, 64 and 64
            // would not.
            if (ReliableWindowSize <= 0 || ReliableMinimumResendTimeMs <= 0 ||
                ReliableMaximumResendTimeMs <= ReliableMinimumResendTimeMs)
            {
                throw new InvalidOperationException("Reliable stage parameters are invalid.");
            }
        }

        /// <summary>
        /// Compares all fifteen stored values; AttachSecondary depends on this through the !=
        /// operator to require matching profiles.
        /// </summary>
        public bool Equals(UtpDriverProfile other)
        {
            return ConnectTimeoutMs == other.ConnectTimeoutMs && MaxConnectAttempts == other.MaxConnectAttempts &&
                DisconnectTimeoutMs == other.DisconnectTimeoutMs && HeartbeatTimeoutMs == other.HeartbeatTimeoutMs &&
                ReconnectionTimeoutMs == other.ReconnectionTimeoutMs && MaxFrameTimeMs == other.MaxFrameTimeMs &&
                FixedFrameTimeMs == other.FixedFrameTimeMs && ReceiveQueueCapacity == other.ReceiveQueueCapacity &&
                SendQueueCapacity == other.SendQueueCapacity && MaxMessageSize == other.MaxMessageSize &&
                PerformPathMtuDiscovery == other.PerformPathMtuDiscovery && ReliableWindowSize == other.ReliableWindowSize &&
                ReliableMinimumResendTimeMs == other.ReliableMinimumResendTimeMs &&
                ReliableMaximumResendTimeMs == other.ReliableMaximumResendTimeMs &&
                ApplicationPayloadCeiling == other.ApplicationPayloadCeiling;
        }

        public override bool Equals(object obj) => obj is UtpDriverProfile profile && Equals(profile);

        /// <summary>
        /// Multiply-by-397-then-XOR over the same fields Equals compares, so equal profiles hash
        /// equally; unchecked lets the products wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = ConnectTimeoutMs;
                hash = hash * 397 ^ MaxConnectAttempts;
                hash = hash * 397 ^ DisconnectTimeoutMs;
                hash = hash * 397 ^ HeartbeatTimeoutMs;
                hash = hash * 397 ^ ReconnectionTimeoutMs;
                hash = hash * 397 ^ MaxFrameTimeMs;
                hash = hash * 397 ^ FixedFrameTimeMs;
                hash = hash * 397 ^ ReceiveQueueCapacity;
                hash = hash * 397 ^ SendQueueCapacity;
                hash = hash * 397 ^ MaxMessageSize;
                hash = hash * 397 ^ PerformPathMtuDiscovery.GetHashCode();
                hash = hash * 397 ^ ReliableWindowSize;
                hash = hash * 397 ^ ReliableMinimumResendTimeMs;
                hash = hash * 397 ^ ReliableMaximumResendTimeMs;
                hash = hash * 397 ^ ApplicationPayloadCeiling;
                return hash;
            }
        }

        /// <summary>
        /// Value equality; as struct operands, neither side can be null.
        /// </summary>
        public static bool operator ==(UtpDriverProfile left, UtpDriverProfile right) => left.Equals(right);
        public static bool operator !=(UtpDriverProfile left, UtpDriverProfile right) => !left.Equals(right);
    }

    /// <summary>One owned NetworkDriver and its registration-order pipeline handles.</summary>
    public sealed class UtpDriverOwner : IDisposable
    {
        /// <summary>
        /// The single raw driver, reset to default once it moves into _multiDriver or into another
        /// owner's multiplexer.
        /// </summary>
        private NetworkDriver _driver;
        /// <summary>
        /// Created only by a successful dual Listen; while created it takes every call, and _driver
        /// and _secondary are empty.
        /// </summary>
        private MultiNetworkDriver _multiDriver;
        /// <summary>
        /// WebSocket owner joined by AttachSecondary; held until promotion takes its raw driver,
        /// and disposed first by Dispose.
        /// </summary>
        private UtpDriverOwner _secondary;
        /// <summary>
        /// Read by Bound and Listening only while _multiDriver exists, because the raw drivers are
        /// then no longer reachable for their own state.
        /// </summary>
        private bool _multiplexBound;
        private bool _multiplexListening;

        public UtpDriverProfile Profile { get; }
        public SOLVEDEX.Net.Contracts.TransportKind PrimaryTransport { get; }
        public NetworkPipeline ControlReliable { get; }
        public NetworkPipeline CommandStream { get; }
        public NetworkPipeline SnapshotStream { get; }
        public NetworkPipeline EventStream { get; }
        public NetworkPipeline TimeStream { get; }
        /// <summary>
        /// False after Dispose, and also for an owner whose raw driver was handed to another
        /// owner's multiplexer; RequireCreated then throws.
        /// </summary>
        public bool IsCreated => _multiDriver.IsCreated || _driver.IsCreated;
        /// <summary>
        /// Before promotion, a dual owner counts as bound only when both its driver and the
        /// secondary's are bound.
        /// </summary>
        public bool Bound => _multiDriver.IsCreated
            ? _multiplexBound
            : _driver.IsCreated && _driver.Bound && (_secondary == null || _secondary.Bound);
        public bool Listening => _multiDriver.IsCreated
            ? _multiplexListening
            : _driver.IsCreated && _driver.Listening && (_secondary == null || _secondary.Listening);
        /// <summary>
        /// True from AttachSecondary on, both before and after promotion, so DriverCount reports 2
        /// in either stage.
        /// </summary>
        public bool IsMultiplexed => _multiDriver.IsCreated || _secondary != null;
        public int DriverCount => IsMultiplexed ? 2 : 1;

        /// <summary>
        /// Takes ownership of the driver, which Dispose later releases; the handles are stored as
        /// given.
        /// </summary>
        internal UtpDriverOwner(NetworkDriver driver, UtpDriverProfile profile, SOLVEDEX.Net.Contracts.TransportKind primaryTransport,
            NetworkPipeline controlReliable, NetworkPipeline commandStream, NetworkPipeline snapshotStream,
            NetworkPipeline eventStream, NetworkPipeline timeStream)
        {
            _driver = driver;
            Profile = profile;
            PrimaryTransport = primaryTransport;
            ControlReliable = controlReliable;
            CommandStream = commandStream;
            SnapshotStream = snapshotStream;
            EventStream = eventStream;
            TimeStream = timeStream;
        }

        /// <summary>
        /// The UDP owner must be the primary and the WebSocket owner the secondary, with equal profiles
        /// and identical pipeline handles. The handles are checked per ordinal so either driver can
        /// send on the same handle after multiplexing.
        /// </summary>
        internal static UtpDriverOwner AttachSecondary(UtpDriverOwner primary, UtpDriverOwner secondary)
        {
            if (primary == null) throw new ArgumentNullException("primary");
            if (secondary == null) throw new ArgumentNullException("secondary");
            // Self-attachment would make the owner its own secondary, so it is refused outright.
            if (ReferenceEquals(primary, secondary)) throw new ArgumentException("A driver owner cannot be attached to itself.", "secondary");
            // Neither owner may be disposed or already paired, so a second attachment or a chain
            // of three is refused.
            if (!primary.IsCreated || !secondary.IsCreated || primary.IsMultiplexed || secondary.IsMultiplexed)
            {
                throw new InvalidOperationException("A dual listener requires two distinct single-driver owners.");
            }
            // Order matters: the primary later becomes multiplexer entry 1, the driver
            // GetPreConnectionPayloadCapacity measures.
            if (primary.PrimaryTransport != SOLVEDEX.Net.Contracts.TransportKind.Udp ||
                secondary.PrimaryTransport != SOLVEDEX.Net.Contracts.TransportKind.WebSocket || primary.Profile != secondary.Profile)
            {
                throw new InvalidOperationException("The dual-listener transport order or profile is invalid.");
            }
            // Looks up ordinals 0 through 4 in UtpPipelineCatalog and compares the handle for each
            // resulting id on both owners; any mismatch rejects the pair.
            for (int i = 0; i < 5; ++i)
            {
                UtpPipelineId id = UtpPipelineCatalog.GetByOrdinal(i).Id;
                if (primary.GetPipeline(id) != secondary.GetPipeline(id))
                {
                    throw new InvalidOperationException("Dual-listener pipeline handles are not symmetric.");
                }
            }
            // Only the primary records the link and is returned; callers use it from here on, and
            // the secondary keeps no back reference.
            primary._secondary = secondary;
            return primary;
        }

        /// <summary>
        /// Maps each of the five ids to its stored handle; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public NetworkPipeline GetPipeline(UtpPipelineId id)
        {
            switch (id)
            {
                case UtpPipelineId.ControlReliable: return ControlReliable;
                case UtpPipelineId.CommandStream: return CommandStream;
                case UtpPipelineId.SnapshotStream: return SnapshotStream;
                case UtpPipelineId.EventStream: return EventStream;
                case UtpPipelineId.TimeStream: return TimeStream;
                default: throw new ArgumentOutOfRangeException("id", id, "Unknown pipeline id.");
            }
        }

        /// <summary>
        /// Payload room available before any connection exists: Profile.MaxMessageSize minus the
        /// driver's header size for that pipeline, e.g. 1400 less whatever header the driver
        /// reports. When multiplexed, entry 1 (the UDP primary) is measured.
        /// </summary>
        public int GetPreConnectionPayloadCapacity(UtpPipelineId id)
        {
            if (!IsCreated) throw new ObjectDisposedException("UtpDriverOwner");
            NetworkDriver reference = _multiDriver.IsCreated ? _multiDriver.GetDriver(1) : _driver;
            return Profile.MaxMessageSize - reference.MaxHeaderSize(GetPipeline(id));
        }

        /// <summary>
        /// Binds the primary first; a nonzero primary result is returned at once without touching
        /// the secondary. If only the secondary fails, the primary stays bound and the secondary's
        /// code is returned.
        /// </summary>
        public int Bind(NetworkEndpoint endpoint)
        {
            RequireCreated();
            if (_multiDriver.IsCreated)
            {
                throw new InvalidOperationException("A multiplexed listener is already bound.");
            }
            int primary = _driver.Bind(endpoint);
            if (primary != 0 || _secondary == null)
            {
                return primary;
            }
            int secondary = _secondary.Bind(endpoint);
            _multiplexBound = secondary == 0;
            return secondary;
        }

        /// <summary>
        /// Uses the same primary-then-secondary order as Bind. Only when both return 0 are the raw
        /// drivers merged, after which Bind and Listen both throw.
        /// </summary>
        public int Listen()
        {
            RequireCreated();
            if (_multiDriver.IsCreated)
            {
                throw new InvalidOperationException("A multiplexed listener is already listening.");
            }
            int primary = _driver.Listen();
            if (primary != 0 || _secondary == null)
            {
                return primary;
            }
            int secondary = _secondary.Listen();
            if (secondary != 0)
            {
                return secondary;
            }
            PromoteListeningDriversToMultiplexer();
            return 0;
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            RequireCreated();
            // Dual owners only accept; outgoing connections need a single-driver owner.
            if (IsMultiplexed) throw new InvalidOperationException("The dual-listener owner cannot initiate connections.");
            return _driver.Connect(endpoint);
        }

        public NetworkConnection Accept()
        {
            RequireCreated();
            // Before promotion, a dual owner queries only the primary's raw driver.
            return _multiDriver.IsCreated ? _multiDriver.Accept() : _driver.Accept();
        }

        public NetworkEndpoint GetRemoteEndpoint(NetworkConnection connection)
        {
            RequireCreated();
            return _multiDriver.IsCreated ? _multiDriver.GetRemoteEndpoint(connection) : _driver.GetRemoteEndpoint(connection);
        }

        public NetworkConnection.State GetConnectionState(NetworkConnection connection)
        {
            RequireCreated();
            // An uncreated connection returns Disconnected without touching any driver.
            if (!connection.IsCreated) return NetworkConnection.State.Disconnected;
            try
            {
                // Any exception while finding the owning driver or reading its state is reported
                // as Disconnected, so this lookup does not throw on a created owner.
                NetworkDriver owner = _multiDriver.IsCreated ? _multiDriver.GetDriverForConnection(connection) : _driver;
                return owner.GetConnectionState(connection);
            }
            catch (Exception)
            {
                return NetworkConnection.State.Disconnected;
            }
        }

        /// <summary>
        /// The multiplexed branch reports 0 whatever happened; a single driver's own return code is
        /// passed through.
        /// </summary>
        public int Disconnect(NetworkConnection connection)
        {
            RequireCreated();
            if (_multiDriver.IsCreated)
            {
                _multiDriver.Disconnect(connection);
                return 0;
            }
            return _driver.Disconnect(connection);
        }

        /// <summary>
        /// Runs the driver update job and blocks on Complete, so events popped afterwards reflect
        /// this update.
        /// </summary>
        public void Pump()
        {
            RequireCreated();
            if (_multiDriver.IsCreated)
            {
                _multiDriver.ScheduleUpdate().Complete();
            }
            else
            {
                _driver.ScheduleUpdate().Complete();
            }
        }

        /// <summary>
        /// Completes a flush job synchronously, pushing queued sends out without a full update.
        /// </summary>
        public void FlushSend()
        {
            RequireCreated();
            if (_multiDriver.IsCreated)
            {
                _multiDriver.ScheduleFlushSend().Complete();
            }
            else
            {
                _driver.ScheduleFlushSend().Complete();
            }
        }

        /// <summary>
        /// The pipeline out-value identifies which handle the message arrived on, for comparison
        /// with ControlReliable and the other properties.
        /// </summary>
        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection,
            out Unity.Collections.DataStreamReader reader, out NetworkPipeline pipeline)
        {
            RequireCreated();
            return _multiDriver.IsCreated
                ? _multiDriver.PopEventForConnection(connection, out reader, out pipeline)
                : _driver.PopEventForConnection(connection, out reader, out pipeline);
        }

        /// <summary>
        /// Each BeginSend opens a writer on one fixed pipeline. Finish it with EndSend, or drop it
        /// with AbortSend, on this same owner so the call reaches the driver that opened it.
        /// </summary>
        public int BeginSendControlReliable(NetworkConnection connection, out Unity.Collections.DataStreamWriter writer)
        {
            RequireCreated();
            return _multiDriver.IsCreated
                ? _multiDriver.BeginSend(ControlReliable, connection, out writer, 0)
                : _driver.BeginSend(ControlReliable, connection, out writer, 0);
        }

        public int BeginSendCommandStream(NetworkConnection connection, out Unity.Collections.DataStreamWriter writer)
        {
            RequireCreated();
            return _multiDriver.IsCreated
                ? _multiDriver.BeginSend(CommandStream, connection, out writer, 0)
                : _driver.BeginSend(CommandStream, connection, out writer, 0);
        }

        public int BeginSendSnapshotStream(NetworkConnection connection, out Unity.Collections.DataStreamWriter writer)
        {
            RequireCreated();
            return _multiDriver.IsCreated
                ? _multiDriver.BeginSend(SnapshotStream, connection, out writer, 0)
                : _driver.BeginSend(SnapshotStream, connection, out writer, 0);
        }

        public int EndSend(Unity.Collections.DataStreamWriter writer)
        {
            RequireCreated();
            return _multiDriver.IsCreated ? _multiDriver.EndSend(writer) : _driver.EndSend(writer);
        }

        public void AbortSend(Unity.Collections.DataStreamWriter writer)
        {
            RequireCreated();
            if (_multiDriver.IsCreated) _multiDriver.AbortSend(writer); else _driver.AbortSend(writer);
        }

        /// <summary>
        /// Changes the ControlReliable resend bounds for one connection. Returns false, without
        /// throwing, when minimum ≤ 0, maximum &lt; minimum, the connection is not Connected, or a
        /// driver call throws. Equal bounds are accepted here, unlike in Validate.
        /// </summary>
        public bool TrySetControlReliableResendTimes(NetworkConnection connection, int minimumMs, int maximumMs)
        {
            RequireCreated();
            if (minimumMs <= 0 || maximumMs < minimumMs)
            {
                return false;
            }
            try
            {
                NetworkDriver driver = _multiDriver.IsCreated ? _multiDriver.GetDriverForConnection(connection) : _driver;
                if (driver.GetConnectionState(connection) != NetworkConnection.State.Connected)
                {
                    return false;
                }
                // The minimum is written before the maximum; if the second call throws, the first
                // stays applied and false is returned.
                ReliableUtility.SetMinimumResendTime(minimumMs, driver, ControlReliable, connection);
                ReliableUtility.SetMaximumResendTime(maximumMs, driver, ControlReliable, connection);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A paused peer's reliable pipeline resends at one fixed, longer interval: the minimum and
        /// the maximum both take the given time.
        /// </summary>
        public bool TrySetPausedReliableResendTime(NetworkConnection connection, int resendMs)
        {
            // For example, resendMs 2000 sets both bounds to 2000, while 0 or below returns false.
            return TrySetControlReliableResendTimes(connection, resendMs, resendMs);
        }

        /// <summary>
        /// Puts the profile's resend times back on the connection's reliable pipeline.
        /// </summary>
        public bool TryRestoreReliableResendTimes(NetworkConnection connection)
        {
            // With Canonical or Serveur this writes back 64 and 100 ms; it returns false in the
            // same cases as the method it calls.
            return TrySetControlReliableResendTimes(connection, Profile.ReliableMinimumResendTimeMs,
                Profile.ReliableMaximumResendTimeMs);
        }

        /// <summary>
        /// Outputs are zeroed first, so every false path leaves them at their defaults.
        /// </summary>
        public bool TryReadControlReliableStatistics(NetworkConnection connection, out ReliableUtility.Statistics statistics,
            out int minimumResendMs, out int maximumResendMs)
        {
            RequireCreated();
            statistics = new ReliableUtility.Statistics();
            minimumResendMs = 0;
            maximumResendMs = 0;
            try
            {
                NetworkDriver driver = _multiDriver.IsCreated ? _multiDriver.GetDriverForConnection(connection) : _driver;
                if (driver.GetConnectionState(connection) != NetworkConnection.State.Connected)
                {
                    return false;
                }
                Unity.Collections.NativeArray<byte> receive, send, shared;
                // Only the shared buffer of the reliable stage is used; the receive and send
                // buffers come back from the same call.
                driver.GetPipelineBuffers(ControlReliable, NetworkPipelineStageId.Get<ReliableSequencedPipelineStage>(),
                    connection, out receive, out send, out shared);
                // The shared buffer begins with a ReliableUtility.SharedContext; a missing or
                // shorter buffer has no readable context.
                int sharedSize = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<ReliableUtility.SharedContext>();
                if (!shared.IsCreated || shared.Length < sharedSize)
                {
                    return false;
                }
                // A sub-array exactly one struct long, reinterpreted as one element, is copied out
                // by value into the three outputs.
                Unity.Collections.NativeArray<byte> context = shared.GetSubArray(0, sharedSize);
                ReliableUtility.SharedContext value = context.Reinterpret<ReliableUtility.SharedContext>(1)[0];
                statistics = value.stats;
                minimumResendMs = value.MinimumResendTime;
                maximumResendMs = value.MaximumResendTime;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the secondary owner, then the multiplexer, then the raw driver. Each field is
        /// cleared before its object is disposed, so a second call finds nothing created and
        /// returns. Later calls that check RequireCreated throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            UtpDriverOwner secondary = _secondary;
            _secondary = null;
            if (secondary != null) secondary.Dispose();
            if (_multiDriver.IsCreated)
            {
                MultiNetworkDriver multi = _multiDriver;
                _multiDriver = default(MultiNetworkDriver);
                _multiplexBound = false;
                _multiplexListening = false;
                multi.Dispose();
            }
            if (!_driver.IsCreated) return;
            NetworkDriver driver = _driver;
            _driver = default(NetworkDriver);
            driver.Dispose();
        }

        /// <summary>
        /// Moves both listening raw drivers into a new MultiNetworkDriver, primary as entry 1 and
        /// secondary as entry 2. Each local is reset to default once the multiplexer takes it, so
        /// the finally block disposes only what was not handed over: nothing on success, the
        /// leftovers on failure.
        /// </summary>
        private void PromoteListeningDriversToMultiplexer()
        {
            if (_secondary == null || !_driver.IsCreated || !_driver.Listening || !_secondary.Listening)
            {
                throw new InvalidOperationException("Both raw drivers must be listening before multiplexing.");
            }
            NetworkDriver primary = _driver;
            NetworkDriver secondary = _secondary.TakeRawDriverForMultiplexer();
            // Cleared before the try, so if promotion fails this owner holds no created driver and
            // later calls throw ObjectDisposedException.
            _driver = default(NetworkDriver);
            MultiNetworkDriver multiplexed = default(MultiNetworkDriver);
            try
            {
                multiplexed = MultiNetworkDriver.Create();
                int primaryEntry = multiplexed.AddDriver(primary);
                primary = default(NetworkDriver);
                int secondaryEntry = multiplexed.AddDriver(secondary);
                secondary = default(NetworkDriver);
                // Entries 1 and 2 are what GetPreConnectionPayloadCapacity relies on; any other
                // order throws, and finally disposes the multiplexer.
                if (primaryEntry != 1 || secondaryEntry != 2 || multiplexed.DriverCount != 2)
                {
                    throw new InvalidOperationException("UTP returned an invalid dual-listener driver order.");
                }
                _multiDriver = multiplexed;
                multiplexed = default(MultiNetworkDriver);
                // The secondary owner now holds only a default driver, so dropping it leaves
                // Dispose nothing to release there.
                _secondary = null;
                _multiplexBound = true;
                _multiplexListening = true;
            }
            finally
            {
                if (multiplexed.IsCreated) multiplexed.Dispose();
                if (secondary.IsCreated) secondary.Dispose();
                if (primary.IsCreated) primary.Dispose();
            }
        }

        /// <summary>
        /// Hands this owner's listening driver to the primary and leaves this owner uncreated. It
        /// refuses owners that are themselves paired or multiplexed.
        /// </summary>
        private NetworkDriver TakeRawDriverForMultiplexer()
        {
            if (_secondary != null || _multiDriver.IsCreated || !_driver.IsCreated || !_driver.Listening)
            {
                throw new InvalidOperationException("Only a listening single driver can be transferred.");
            }
            NetworkDriver transferred = _driver;
            _driver = default(NetworkDriver);
            return transferred;
        }

        /// <summary>
        /// Reports use after Dispose, or after the raw driver was transferred away, as
        /// ObjectDisposedException.
        /// </summary>
        private void RequireCreated()
        {
            if (!IsCreated) throw new ObjectDisposedException("UtpDriverOwner");
        }
    }
}
