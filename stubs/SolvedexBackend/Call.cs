// Stand-in for the game's backend: one request as a handler sees it, and the reply it gives (JSON, errors as detail.reason_code).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed class Call
    {
        public readonly Backend Backend;
        public readonly HttpListenerContext Context;
        public readonly string Method, Path, RawBody;
        public readonly JObject Body;
        public readonly NameValueCollection Query;
        public Dictionary<string, string> Params;
        /// <summary>The body as sent (a binary upload is read from here).</summary>
        public byte[] RawBytes = Array.Empty<byte>();
        /// <summary>The account of the bearer, or null (set before the handler runs).</summary>
        public Account Account;

        public Call(Backend backend, HttpListenerContext context, string rawBody)
        {
            Backend = backend;
            Context = context;
            Method = context.Request.HttpMethod.ToUpperInvariant();
            Path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (Path.Length == 0) Path = "/";
            Query = context.Request.QueryString;
            RawBody = rawBody ?? "";
            Body = new JObject();
            if (RawBody.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                try { Body = JObject.Parse(RawBody); } catch (JsonException) { }
            }
        }

        public string Header(string name) => Context.Request.Headers[name];
        public string DeviceId => Header("X-SOLVEDEX-Device-ID");
        public string IdempotencyKey => Header("Idempotency-Key");
        public string P(string name) => Params != null && Params.TryGetValue(name, out string v) ? v : null;
        public string Q(string name) => Query[name];
        public int QInt(string name, int fallback) => int.TryParse(Query[name], out int v) ? v : fallback;

        public string Str(string name)
        {
            JToken t = Body[name];
            return t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }
        public int? Int(string name) => Body[name] != null && (Body[name].Type == JTokenType.Integer || Body[name].Type == JTokenType.Float) ? (int?)Body[name] : null;
        public bool? Bool(string name) => Body[name] != null && Body[name].Type == JTokenType.Boolean ? (bool?)Body[name] : null;
    }

    public sealed class Reply
    {
        public int Status;
        public string Text;
        public string ContentType = "application/json";

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include };

        public static string Json(object body) => body is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(body, Settings);
        public static Reply Ok(object body) => new Reply { Status = 200, Text = Json(body) };
        public static Reply With(int status, object body) => new Reply { Status = status, Text = body == null ? null : Json(body) };
        public static Reply NoContent() => new Reply { Status = 204 };
        public static Reply Error(int status, string reasonCode) =>
            new Reply { Status = status, Text = Json(new { detail = new { reason_code = reasonCode } }) };
    }
}
