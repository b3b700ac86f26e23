// Stand-in for the game's backend: the listener on 127.0.0.1, the route table each file registers into, bearer authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    /// <summary>Marks a method of Backend (in any file of the partial class) that registers routes; all run at construction.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RoutesAttribute : Attribute { }

    public enum Access { Public, Account, Full }

    public sealed partial class Backend : IDisposable
    {
        private sealed class Route
        {
            public string Method;
            public string[] Segments;
            public Access Access;
            public bool Streaming;
            public Func<Call, Reply> Handler;
            public int Literals => Segments.Count(s => !s.StartsWith("{", StringComparison.Ordinal));
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Route> routes = new List<Route>();
        private readonly Dictionary<string, Reply> idempotent = new Dictionary<string, Reply>(StringComparer.Ordinal);
        /// <summary>Every handler runs under this lock (streaming handlers take it themselves), so state needs no other guard.</summary>
        public readonly object Gate = new object();
        public readonly IReadOnlyDictionary<string, string> Options;
        /// <summary>"METHOD path status" of each request answered, in order (also printed).</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Served = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public readonly int Port;
        public string Address => "http://127.0.0.1:" + Port;

        public Backend(int port, IReadOnlyDictionary<string, string> options = null)
        {
            Options = options ?? new Dictionary<string, string>();
            Port = port == 0 ? FreePort() : port;
            foreach (MethodInfo m in typeof(Backend).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                         .Where(m => m.GetCustomAttribute<RoutesAttribute>() != null).OrderBy(m => m.Name, StringComparer.Ordinal))
                m.Invoke(this, null);
        }

        public string Option(string name, string fallback = null) => Options.TryGetValue(name, out string v) ? v : fallback;

        /// <summary>A whole-number option of at least <paramref name="min"/>, else the fallback.</summary>
        private int IntOption(string name, int fallback, int min = 1) => int.TryParse(Option(name), out int v) && v >= min ? v : fallback;

        /// <summary>Registers METHOD /path/{param}/...; the handler runs under Gate with call.Account set when access asks for it.</summary>
        public void On(string method, string path, Access access, Func<Call, Reply> handler) => Add(method, path, access, handler, false);

        /// <summary>A handler that keeps its response open (an event stream): runs outside Gate and writes the response itself.</summary>
        public void OnStream(string method, string path, Access access, Func<Call, Reply> handler) => Add(method, path, access, handler, true);

        private void Add(string method, string path, Access access, Func<Call, Reply> handler, bool streaming) =>
            routes.Add(new Route { Method = method, Segments = Split(path), Access = access, Handler = handler, Streaming = streaming });

        private static string[] Split(string path) => path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        public void Start()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            StopStreams();
            try { listener.Close(); } catch (Exception) { }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            var bytes = new MemoryStream();
            request.InputStream.CopyTo(bytes);
            byte[] raw = bytes.ToArray();
            var call = new Call(this, context, Encoding.UTF8.GetString(raw)) { RawBytes = raw };
            Reply reply;
            try { reply = Dispatch(call); }
            catch (Exception e)
            {
                Console.Error.WriteLine("SOLVEDEX_BACKEND error " + request.HttpMethod + " " + call.Path + ": " + e);
                reply = Reply.Error(500, "internal_error");
            }
            if (reply == null) return; // a stream answered (and will close) its response itself
            Console.WriteLine("SOLVEDEX_BACKEND " + request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + reply.Status);
            Served.Enqueue(request.HttpMethod + " " + call.Path + " " + reply.Status);
            Write(context.Response, reply);
        }

        private Reply Dispatch(Call call)
        {
            string[] segments = Split(call.Path);
            Route found = null;
            Dictionary<string, string> values = null;
            bool pathKnown = false;
            foreach (Route r in routes)
            {
                Dictionary<string, string> v = Match(r.Segments, segments);
                if (v == null) continue;
                pathKnown = true;
                if (!string.Equals(r.Method, call.Method, StringComparison.OrdinalIgnoreCase)) continue;
                if (found == null || r.Literals > found.Literals) { found = r; values = v; }
            }
            if (found == null) return pathKnown ? Reply.Error(405, "method_not_allowed") : Reply.Error(404, "not_found");
            call.Params = values;
            if (found.Streaming)
            {
                lock (Gate) { Reply refused = Authenticate(call, found.Access); if (refused != null) return refused; }
                return found.Handler(call);
            }
            lock (Gate)
            {
                Reply refused = Authenticate(call, found.Access);
                if (refused != null) return refused;
                string key = null;
                if (call.IdempotencyKey != null && call.Method != "GET")
                {
                    key = (call.Account?.Id ?? "") + " " + call.Method + " " + call.Path + " " + call.IdempotencyKey;
                    if (idempotent.TryGetValue(key, out Reply earlier)) return earlier;
                }
                Reply reply = found.Handler(call);
                if (key != null && reply != null && reply.Status < 500) idempotent[key] = reply;
                return reply;
            }
        }

        private static Dictionary<string, string> Match(string[] pattern, string[] segments)
        {
            if (pattern.Length != segments.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i].StartsWith("{", StringComparison.Ordinal)) values[pattern[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                else if (!string.Equals(pattern[i], segments[i], StringComparison.Ordinal)) return null;
            }
            return values;
        }

        /// <summary>Sets call.Account from the bearer (when one is given); refuses with 401 where the route needs an account.</summary>
        private Reply Authenticate(Call call, Access access)
        {
            string header = call.Header("Authorization");
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                call.Account = AccountFromAccessToken(header.Substring(7).Trim());
            if (access == Access.Public) return null;
            if (call.Account == null) return Reply.Error(401, header == null ? "bearer_token_required" : "auth_session_invalid");
            if (call.Account.DeletionRequestedAt != null && call.Account.DeletionDue <= DateTime.UtcNow) return Reply.Error(401, "account_deleted");
            if (access == Access.Full && call.Account.Type != "full") return Reply.Error(403, "account_required");
            return null;
        }

        private static void Write(HttpListenerResponse response, Reply reply)
        {
            try
            {
                response.StatusCode = reply.Status;
                byte[] bytes = reply.Text == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(reply.Text);
                if (reply.Text != null) response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception) { }
        }
    }
}
