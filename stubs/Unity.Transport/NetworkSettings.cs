// Stand-in for Unity Transport: NetworkSettings holds the parameter sets (network config, reliable stage, simulator, TLS) a driver is created with.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Networking.Transport.Simulator;
using Unity.Networking.Transport.Utilities;

namespace Unity.Networking.Transport
{
    public struct NetworkSettings : IDisposable
    {
        private Dictionary<Type, object> m_Parameters;

        public NetworkSettings(Allocator allocator)
        {
            m_Parameters = new Dictionary<Type, object>();
        }

        public bool IsCreated => m_Parameters != null;

        public void Dispose()
        {
            m_Parameters = null;
        }

        internal void Set<T>(T parameter) where T : struct
        {
            if (m_Parameters == null) m_Parameters = new Dictionary<Type, object>();
            m_Parameters[typeof(T)] = parameter;
        }

        internal bool TryGet<T>(out T parameter) where T : struct
        {
            if (m_Parameters != null && m_Parameters.TryGetValue(typeof(T), out object value))
            {
                parameter = (T)value;
                return true;
            }
            parameter = default(T);
            return false;
        }
    }

    /// <summary>Timeouts in milliseconds, queue capacities in packets, sizes in bytes.</summary>
    public struct NetworkConfigParameter
    {
        public int connectTimeoutMS;
        public int maxConnectAttempts;
        public int disconnectTimeoutMS;
        public int heartbeatTimeoutMS;
        public int reconnectionTimeoutMS;
        public int maxFrameTimeMS;
        public int fixedFrameTimeMS;
        public int receiveQueueCapacity;
        public int sendQueueCapacity;
        public int maxMessageSize;
        public bool performPathMtuDiscovery;

        internal static NetworkConfigParameter Default => new NetworkConfigParameter
        {
            connectTimeoutMS = 1000,
            maxConnectAttempts = 60,
            disconnectTimeoutMS = 30000,
            heartbeatTimeoutMS = 500,
            reconnectionTimeoutMS = 2000,
            receiveQueueCapacity = 512,
            sendQueueCapacity = 512,
            maxMessageSize = 1400,
        };
    }

    public enum ApplyMode
    {
        Off = 0,
        SentPacketsOnly = 1,
        ReceivedPacketsOnly = 2,
        AllPackets = 3,
    }

    public static class NetworkSettingsExtensions
    {
        public static ref NetworkSettings WithNetworkConfigParameters(ref this NetworkSettings settings,
            int connectTimeoutMS, int maxConnectAttempts, int disconnectTimeoutMS, int heartbeatTimeoutMS,
            int reconnectionTimeoutMS, int maxFrameTimeMS, int fixedFrameTimeMS, int receiveQueueCapacity,
            int sendQueueCapacity, int maxMessageSize, bool performPathMtuDiscovery)
        {
            settings.Set(new NetworkConfigParameter
            {
                connectTimeoutMS = connectTimeoutMS,
                maxConnectAttempts = maxConnectAttempts,
                disconnectTimeoutMS = disconnectTimeoutMS,
                heartbeatTimeoutMS = heartbeatTimeoutMS,
                reconnectionTimeoutMS = reconnectionTimeoutMS,
                maxFrameTimeMS = maxFrameTimeMS,
                fixedFrameTimeMS = fixedFrameTimeMS,
                receiveQueueCapacity = receiveQueueCapacity,
                sendQueueCapacity = sendQueueCapacity,
                maxMessageSize = maxMessageSize,
                performPathMtuDiscovery = performPathMtuDiscovery,
            });
            return ref settings;
        }

        public static ref NetworkSettings WithReliableStageParameters(ref this NetworkSettings settings,
            int windowSize = 32, int minimumResendTime = 64, int maximumResendTime = 200)
        {
            settings.Set(new ReliableUtility.Parameters
            {
                WindowSize = windowSize,
                MinimumResendTime = minimumResendTime,
                MaximumResendTime = maximumResendTime,
            });
            return ref settings;
        }

        public static ref NetworkSettings WithSimulatorStageParameters(ref this NetworkSettings settings,
            int maxPacketCount, int maxPacketSize, ApplyMode mode, int packetDelayMs, int packetJitterMs,
            int packetDropInterval, int packetDropPercentage, int packetDuplicationPercentage,
            int fuzzFactor, int fuzzOffset, uint randomSeed)
        {
            settings.Set(new SimulatorUtility.Parameters
            {
                MaxPacketCount = maxPacketCount,
                MaxPacketSize = maxPacketSize,
                Mode = mode,
                PacketDelayMs = packetDelayMs,
                PacketJitterMs = packetJitterMs,
                PacketDropInterval = packetDropInterval,
                PacketDropPercentage = packetDropPercentage,
                PacketDuplicationPercentage = packetDuplicationPercentage,
                FuzzFactor = fuzzFactor,
                FuzzOffset = fuzzOffset,
                RandomSeed = randomSeed,
            });
            return ref settings;
        }
    }
}
