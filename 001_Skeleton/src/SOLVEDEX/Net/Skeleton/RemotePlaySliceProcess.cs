using System;
using System.Diagnostics;
using System.Threading;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The legacy two-peer remote play slice that follows a lobby MatchStart when no playable
    /// handoff is armed. It keeps the two lobby connections and runs the lobby's own heartbeat
    /// and close exchange on them: each client sends its pings and a Close, and the server
    /// answers both until both have closed.
    /// </summary>
    internal static class RemotePlaySliceProcess
    {
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 70;
        private const int SliceTimeoutMilliseconds = 45000;
        private const int PeerTimeoutMilliseconds = 3000;
        private const int HeartbeatIntervalMilliseconds = 250;
        private const int SliceHeartbeatCount = 8;
        private const byte PingMessage = 4;
        private const byte PongMessage = 5;
        private const byte CloseMessage = 6;
        private const byte CloseAcknowledgedMessage = 7;

        public static int RunServer(UtpDriverOwner owner, NetworkConnection first, NetworkConnection second)
        {
            NetworkConnection[] connections = { first, second };
            bool[] closed = new bool[2];
            Stopwatch[] activity = { Stopwatch.StartNew(), Stopwatch.StartNew() };
            Stopwatch slice = Stopwatch.StartNew();
            UnityEngine.Debug.Log("[SOLVEDEXNet] REMOTE_SLICE_START side=server peers=2");
            while (slice.ElapsedMilliseconds < SliceTimeoutMilliseconds)
            {
                owner.Pump();
                for (int slot = 0; slot < connections.Length; slot++)
                {
                    if (closed[slot])
                    {
                        continue;
                    }
                    DataStreamReader reader;
                    NetworkPipeline pipeline;
                    NetworkEvent.Type type;
                    while ((type = owner.PopEventForConnection(connections[slot], out reader, out pipeline))
                           != NetworkEvent.Type.Empty)
                    {
                        if (type == NetworkEvent.Type.Disconnect)
                        {
                            UnityEngine.Debug.LogWarning(
                                "[SOLVEDEXNet] REMOTE_SLICE_PEER_LOST side=server slot=" + slot);
                            return FailureExitCode;
                        }
                        if (type != NetworkEvent.Type.Data || reader.Length < 1)
                        {
                            continue;
                        }
                        activity[slot].Restart();
                        byte message = reader.ReadByte();
                        if (message == PingMessage && reader.Length == 5)
                        {
                            uint sequence = reader.ReadUInt();
                            Send(owner, connections[slot], PongMessage, sequence, true);
                        }
                        else if (message == CloseMessage && reader.Length == 1)
                        {
                            Send(owner, connections[slot], CloseAcknowledgedMessage, 0, false);
                            closed[slot] = true;
                            UnityEngine.Debug.Log("[SOLVEDEXNet] REMOTE_SLICE_CLOSE side=server slot=" + slot);
                        }
                        else
                        {
                            throw new InvalidOperationException("Unexpected remote slice message " + message + ".");
                        }
                    }
                    if (!closed[slot] && activity[slot].ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[SOLVEDEXNet] REMOTE_SLICE_PEER_TIMEOUT side=server slot=" + slot);
                        return FailureExitCode;
                    }
                }
                owner.FlushSend();
                if (closed[0] && closed[1])
                {
                    // The acknowledgements leave before the connections are dropped.
                    Linger(owner);
                    UnityEngine.Debug.Log("[SOLVEDEXNet] REMOTE_SLICE_OK side=server");
                    return SuccessExitCode;
                }
                Thread.Sleep(1);
            }
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] REMOTE_SLICE_TIMEOUT side=server");
            return FailureExitCode;
        }

        public static int RunClient(UtpDriverOwner owner, NetworkConnection connection, int slot)
        {
            Stopwatch slice = Stopwatch.StartNew();
            Stopwatch activity = Stopwatch.StartNew();
            uint nextSequence = 1;
            uint pending = 0;
            int answered = 0;
            bool closeSent = false;
            long nextPing = 0;
            UnityEngine.Debug.Log("[SOLVEDEXNet] REMOTE_SLICE_START side=client slot=" + slot);
            while (slice.ElapsedMilliseconds < SliceTimeoutMilliseconds)
            {
                owner.Pump();
                DataStreamReader reader;
                NetworkPipeline pipeline;
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection, out reader, out pipeline))
                       != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] REMOTE_SLICE_SERVER_LOST side=client slot=" + slot);
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data || reader.Length < 1)
                    {
                        continue;
                    }
                    activity.Restart();
                    byte message = reader.ReadByte();
                    if (message == PongMessage && reader.Length == 5 && pending != 0 && reader.ReadUInt() == pending)
                    {
                        pending = 0;
                        answered++;
                        nextPing = slice.ElapsedMilliseconds + HeartbeatIntervalMilliseconds;
                    }
                    else if (message == CloseAcknowledgedMessage && reader.Length == 1 && closeSent)
                    {
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] REMOTE_SLICE_OK side=client slot=" + slot + " heartbeats=" + answered);
                        return SuccessExitCode;
                    }
                    else
                    {
                        throw new InvalidOperationException("Unexpected remote slice message " + message + ".");
                    }
                }
                if (activity.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    UnityEngine.Debug.LogWarning("[SOLVEDEXNet] REMOTE_SLICE_SERVER_TIMEOUT side=client slot=" + slot);
                    return FailureExitCode;
                }
                if (!closeSent && answered >= SliceHeartbeatCount)
                {
                    Send(owner, connection, CloseMessage, 0, false);
                    closeSent = true;
                }
                else if (!closeSent && pending == 0 && slice.ElapsedMilliseconds >= nextPing)
                {
                    pending = nextSequence++;
                    Send(owner, connection, PingMessage, pending, true);
                }
                owner.FlushSend();
                Thread.Sleep(1);
            }
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] REMOTE_SLICE_TIMEOUT side=client slot=" + slot);
            return FailureExitCode;
        }

        private static void Send(UtpDriverOwner owner, NetworkConnection connection, byte message, uint sequence, bool withSequence)
        {
            DataStreamWriter writer;
            int status = owner.BeginSendControlReliable(connection, out writer);
            if (status != 0)
            {
                throw new InvalidOperationException("UTP begin send failed for remote slice message " + message + ": " + status + ".");
            }
            writer.WriteByte(message);
            if (withSequence)
            {
                writer.WriteUInt(sequence);
            }
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected remote slice message " + message + ".");
            }
            status = owner.EndSend(writer);
            if (status < 0)
            {
                throw new InvalidOperationException("UTP end send failed for remote slice message " + message + ": " + status + ".");
            }
        }

        private static void Linger(UtpDriverOwner owner)
        {
            Stopwatch linger = Stopwatch.StartNew();
            while (linger.ElapsedMilliseconds < 250)
            {
                owner.Pump();
                Thread.Sleep(1);
            }
        }
    }
}
