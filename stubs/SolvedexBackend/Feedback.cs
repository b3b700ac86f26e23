// Stand-in for the game's backend: player feedback and telemetry batches, taken and kept in memory (and counted in the log).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        public readonly List<(string Id, string Account, string Category, string Message, JObject Context, DateTime At)> FeedbackKept =
            new List<(string, string, string, string, JObject, DateTime)>();
        public readonly List<(string Account, JToken Event, DateTime At)> TelemetryKept = new List<(string, JToken, DateTime)>();

        [Routes]
        private void FeedbackRoutes()
        {
            foreach (string flag in new[] { "feedback_submit", "telemetry" }) CapabilityFlags[flag] = true;

            On("POST", "/me/feedback", Access.Account, call =>
            {
                string category = (call.Str("category") ?? "").Trim(), message = (call.Str("message") ?? "").Trim();
                if (category.Length == 0) return Reply.Error(422, "feedback_category_invalid");
                if (message.Length == 0 || message.Length > 4000) return Reply.Error(422, "feedback_message_invalid");
                string id = "fbk_" + Hex(32);
                FeedbackKept.Add((id, call.Account.Id, category, message, call.Body["context"] as JObject, DateTime.UtcNow));
                Console.WriteLine("SOLVEDEX_BACKEND feedback kept id=" + id + " category=" + category + " total=" + FeedbackKept.Count);
                return Reply.With(201, new { feedback_id = id, status = "received", idempotent_replay = false });
            });

            On("POST", "/me/telemetry/events", Access.Account, call =>
            {
                JArray events = call.Body["events"] as JArray;
                if (events == null) return Reply.Error(422, "telemetry_events_required");
                foreach (JToken e in events) TelemetryKept.Add((call.Account.Id, e, DateTime.UtcNow));
                Console.WriteLine("SOLVEDEX_BACKEND telemetry kept events=" + events.Count + " total=" + TelemetryKept.Count);
                return Reply.With(202, new { accepted = events.Count, rejected = new object[0] });
            });
        }
    }
}
