// Stand-in for Unity Transport: the WebSocket network interface; each driver datagram travels as one binary WebSocket message over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Networking.Transport
{
    public struct WebSocketNetworkInterface : INetworkInterface
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A listener accepts TCP connections and answers the HTTP upgrade; a connecting side opens one
    /// WebSocket per remote endpoint on its first send. Reads run in the background and are polled.
    /// </summary>
    internal sealed class WebSocketDatagramSocket : IDatagramSocket
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private sealed class Peer
        {
            public WebSocket Socket;
            public readonly BlockingCollection<byte[]> Outgoing = new BlockingCollection<byte[]>();
        }

        private readonly ConcurrentQueue<KeyValuePair<NetworkEndpoint, byte[]>> received = new ConcurrentQueue<KeyValuePair<NetworkEndpoint, byte[]>>();
        private readonly ConcurrentDictionary<NetworkEndpoint, Peer> peers = new ConcurrentDictionary<NetworkEndpoint, Peer>();
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private Socket listener;
        private bool bound;

        public bool IsBound => bound;

        public int Bind(NetworkEndpoint endpoint)
        {
            Socket candidate = new Socket(endpoint.Family == NetworkFamily.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            try
            {
                candidate.Bind(endpoint.ToIPEndPoint());
            }
            catch (SocketException)
            {
                candidate.Dispose();
                return (int)Error.StatusCode.NetworkSocketError;
            }
            listener = candidate;
            bound = true;
            return 0;
        }

        public int Listen()
        {
            try
            {
                listener.Listen(64);
            }
            catch (SocketException)
            {
                return (int)Error.StatusCode.NetworkSocketError;
            }
            Task.Run(AcceptLoop);
            return 0;
        }

        public void Send(NetworkEndpoint to, byte[] datagram, int length)
        {
            byte[] copy = new byte[length];
            Buffer.BlockCopy(datagram, 0, copy, 0, length);
            Peer peer = peers.GetOrAdd(to, endpoint =>
            {
                Peer created = new Peer();
                Task.Run(() => RunConnecting(endpoint, created));
                return created;
            });
            if (!peer.Outgoing.IsAddingCompleted)
            {
                try
                {
                    peer.Outgoing.Add(copy);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public bool TryReceive(byte[] buffer, out int length, out NetworkEndpoint from)
        {
            if (received.TryDequeue(out KeyValuePair<NetworkEndpoint, byte[]> entry))
            {
                Buffer.BlockCopy(entry.Value, 0, buffer, 0, entry.Value.Length);
                length = entry.Value.Length;
                from = entry.Key;
                return true;
            }
            length = 0;
            from = default(NetworkEndpoint);
            return false;
        }

        public void Dispose()
        {
            closing.Cancel();
            listener?.Dispose();
            listener = null;
            foreach (Peer peer in peers.Values)
            {
                peer.Outgoing.CompleteAdding();
                peer.Socket?.Abort();
            }
        }

        private async Task AcceptLoop()
        {
            while (!closing.IsCancellationRequested)
            {
                Socket accepted;
                try
                {
                    accepted = await listener.AcceptAsync(closing.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => RunAccepted(accepted));
            }
        }

        private async Task RunAccepted(Socket accepted)
        {
            NetworkEndpoint remote = NetworkEndpoint.FromIPEndPoint((IPEndPoint)accepted.RemoteEndPoint);
            NetworkStream stream = new NetworkStream(accepted, true);
            try
            {
                string request = await ReadHeaders(stream);
                string key = HeaderValue(request, "Sec-WebSocket-Key");
                if (key == null) return;
                string acceptValue = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Accept: " + acceptValue + "\r\n\r\n");
                await stream.WriteAsync(response, 0, response.Length, closing.Token);
                Peer peer = new Peer { Socket = WebSocket.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan) };
                peers[remote] = peer;
                await Run(remote, peer);
            }
            catch (Exception)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }

        private async Task RunConnecting(NetworkEndpoint endpoint, Peer peer)
        {
            Socket socket = new Socket(endpoint.Family == NetworkFamily.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            NetworkStream stream = null;
            try
            {
                await socket.ConnectAsync(endpoint.ToIPEndPoint(), closing.Token);
                stream = new NetworkStream(socket, true);
                string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + endpoint + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
                await stream.WriteAsync(request, 0, request.Length, closing.Token);
                string response = await ReadHeaders(stream);
                string expected = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                if (!response.StartsWith("HTTP/1.1 101", StringComparison.Ordinal) || HeaderValue(response, "Sec-WebSocket-Accept") != expected)
                {
                    return;
                }
                peer.Socket = WebSocket.CreateFromStream(stream, false, null, Timeout.InfiniteTimeSpan);
                await Run(endpoint, peer);
            }
            catch (Exception)
            {
            }
            finally
            {
                // A failed or closed link is forgotten, so the next send opens a new one.
                peer.Outgoing.CompleteAdding();
                peers.TryRemove(new KeyValuePair<NetworkEndpoint, Peer>(endpoint, peer));
                if (stream != null) stream.Dispose(); else socket.Dispose();
            }
        }

        private async Task Run(NetworkEndpoint remote, Peer peer)
        {
            Task sending = Task.Run(async () =>
            {
                try
                {
                    foreach (byte[] datagram in peer.Outgoing.GetConsumingEnumerable(closing.Token))
                    {
                        await peer.Socket.SendAsync(new ArraySegment<byte>(datagram), WebSocketMessageType.Binary, true, closing.Token);
                    }
                }
                catch (Exception)
                {
                }
            });
            byte[] buffer = new byte[65536];
            while (!closing.IsCancellationRequested && peer.Socket.State == WebSocketState.Open)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await peer.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), closing.Token);
                    count += result.Count;
                }
                while (!result.EndOfMessage && count < buffer.Length);
                if (result.MessageType == WebSocketMessageType.Close) break;
                byte[] datagram = new byte[count];
                Buffer.BlockCopy(buffer, 0, datagram, 0, count);
                received.Enqueue(new KeyValuePair<NetworkEndpoint, byte[]>(remote, datagram));
            }
            peer.Outgoing.CompleteAdding();
            await sending;
        }

        private static async Task<string> ReadHeaders(Stream stream)
        {
            // Byte by byte up to the blank line, so nothing of the WebSocket stream is read ahead.
            StringBuilder text = new StringBuilder();
            byte[] one = new byte[1];
            while (text.Length < 8192)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0) throw new IOException("Closed during the upgrade.");
                text.Append((char)one[0]);
                if (text.Length >= 4 && text[text.Length - 1] == '\n' && text[text.Length - 2] == '\r' &&
                    text[text.Length - 3] == '\n' && text[text.Length - 4] == '\r')
                {
                    return text.ToString();
                }
            }
            throw new IOException("Upgrade headers too long.");
        }

        private static string HeaderValue(string headers, string name)
        {
            foreach (string line in headers.Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }
    }
}
