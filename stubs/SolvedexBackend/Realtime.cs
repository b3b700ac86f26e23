// Stand-in for the game's backend: the realtime channel (GET /realtime/events, server-sent events): hello with the open topics, then nudges.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        private sealed class Stream
        {
            public string AccountId;
            public HttpListenerResponse Response;
            public readonly object Write = new object();
            public bool Closed;
        }

        private readonly List<Stream> streams = new List<Stream>();

        [Routes]
        private void RealtimeRoutes()
        {
            OnStream("GET", "/realtime/events", Access.Account, call =>
            {
                var stream = new Stream { AccountId = call.Account.Id, Response = call.Context.Response };
                string[] topics;
                lock (Gate) topics = RealtimeTopics();
                stream.Response.StatusCode = 200;
                stream.Response.ContentType = "text/event-stream";
                stream.Response.SendChunked = true;
                Console.WriteLine("SOLVEDEX_BACKEND GET /realtime/events -> 200 (stream) account=" + call.Account.Id);
                if (!Send(stream, "hello", Reply.Json(new { topics }))) return null;
                lock (streams) streams.Add(stream);
                // A comment line now and then keeps the stream open and finds a client that has gone.
                while (Send(stream, null, null)) Thread.Sleep(15000);
                return null;
            });
        }

        /// <summary>Tells the account's open streams that the topic changed (the client then re-reads it by REST).</summary>
        public void Nudge(string accountId, string topic, string reason = "changed", string room = null)
        {
            List<Stream> open;
            lock (streams) open = streams.FindAll(s => s.AccountId == accountId && !s.Closed);
            string data = Reply.Json(new { topic, reason, room });
            int sent = 0;
            foreach (Stream s in open) if (Send(s, topic, data)) sent++;
            Console.WriteLine("SOLVEDEX_BACKEND nudge account=" + accountId + " topic=" + topic + " reason=" + reason + " streams=" + sent);
        }

        /// <summary>Closes the account's streams with no more events (its tokens changed; the client reconnects with new ones).</summary>
        public void CloseStreams(string accountId)
        {
            List<Stream> open;
            lock (streams) open = streams.FindAll(s => s.AccountId == accountId);
            foreach (Stream s in open) Close(s);
        }

        private void StopStreams()
        {
            List<Stream> open;
            lock (streams) open = new List<Stream>(streams);
            foreach (Stream s in open) Close(s);
        }

        private bool Send(Stream stream, string evt, string data)
        {
            string text = evt == null ? ": keep-alive\n\n" : "event: " + evt + "\ndata: " + data + "\n\n";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (stream.Write)
            {
                if (stream.Closed) return false;
                try
                {
                    stream.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    stream.Response.OutputStream.Flush();
                    return true;
                }
                catch (Exception) { }
            }
            Close(stream);
            return false;
        }

        private void Close(Stream stream)
        {
            lock (stream.Write)
            {
                if (stream.Closed) return;
                stream.Closed = true;
                try { stream.Response.Abort(); } catch (Exception) { }
            }
            lock (streams) streams.Remove(stream);
        }
    }
}
