// Stand-in for Unity Transport: MultiNetworkDriver, several drivers behind one set of calls, each connection routed to the driver that owns it.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    public struct MultiNetworkDriver : IDisposable
    {
        private List<NetworkDriver> m_Drivers;

        public static MultiNetworkDriver Create()
        {
            return new MultiNetworkDriver { m_Drivers = new List<NetworkDriver>() };
        }

        public bool IsCreated => m_Drivers != null;

        public int DriverCount => m_Drivers.Count;

        /// <summary>Takes the driver over and returns its id, counted from 1.</summary>
        public int AddDriver(NetworkDriver driver)
        {
            if (!driver.IsCreated) throw new ArgumentException("The driver is not created.", nameof(driver));
            m_Drivers.Add(driver);
            return m_Drivers.Count;
        }

        public NetworkDriver GetDriver(int id)
        {
            if (id < 1 || id > m_Drivers.Count) throw new ArgumentOutOfRangeException(nameof(id));
            return m_Drivers[id - 1];
        }

        public NetworkDriver GetDriverForConnection(NetworkConnection connection)
        {
            foreach (NetworkDriver driver in m_Drivers)
            {
                if (driver.m_Core.Id == connection.m_DriverId) return driver;
            }
            throw new ArgumentException("The connection belongs to no driver of this multi-driver.", nameof(connection));
        }

        public NetworkConnection Accept()
        {
            foreach (NetworkDriver driver in m_Drivers)
            {
                NetworkConnection connection = driver.Accept();
                if (connection.IsCreated) return connection;
            }
            return default(NetworkConnection);
        }

        public NetworkEndpoint GetRemoteEndpoint(NetworkConnection connection)
        {
            return GetDriverForConnection(connection).GetRemoteEndpoint(connection);
        }

        public void Disconnect(NetworkConnection connection)
        {
            GetDriverForConnection(connection).Disconnect(connection);
        }

        public JobHandle ScheduleUpdate(JobHandle dependency = default(JobHandle))
        {
            foreach (NetworkDriver driver in m_Drivers) driver.ScheduleUpdate().Complete();
            return default(JobHandle);
        }

        public JobHandle ScheduleFlushSend(JobHandle dependency = default(JobHandle))
        {
            foreach (NetworkDriver driver in m_Drivers) driver.ScheduleFlushSend().Complete();
            return default(JobHandle);
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            return GetDriverForConnection(connection).PopEventForConnection(connection, out reader, out pipeline);
        }

        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            return GetDriverForConnection(connection).BeginSend(pipeline, connection, out writer, requiredPayloadSize);
        }

        public int EndSend(DataStreamWriter writer)
        {
            foreach (NetworkDriver driver in m_Drivers)
            {
                if (ReferenceEquals(writer.m_SendOwner, driver.m_Core)) return driver.EndSend(writer);
            }
            return (int)Error.StatusCode.NetworkSendHandleInvalid;
        }

        public void AbortSend(DataStreamWriter writer)
        {
            foreach (NetworkDriver driver in m_Drivers)
            {
                if (ReferenceEquals(writer.m_SendOwner, driver.m_Core)) driver.AbortSend(writer);
            }
        }

        public void Dispose()
        {
            if (m_Drivers == null) return;
            List<NetworkDriver> drivers = m_Drivers;
            m_Drivers = null;
            foreach (NetworkDriver driver in drivers) driver.Dispose();
        }
    }
}
