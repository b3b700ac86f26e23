/*
 * Serializes a trace's header as a single compact JSON object and checks the short identifier
 * strings that go into it. Build writes every key in a fixed order with no whitespace, passing
 * text through Str for escaping and numbers through invariant-culture formatting. StaticLength
 * runs Build on one placeholder round and one placeholder segment to measure the parts that depend
 * only on the header info. UpperBound then adds fixed per-entry allowances to that figure, and
 * SegmentEntryLength gives the exact length of one segment entry.
 */
namespace SOLVEDEX.Net.Skeleton
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>Canonical UTF-8 TRACE-1 header and manifest segment values.</summary>
    public static class MatchTraceHeaderJson
    {
        /// <summary>
        /// Per-entry byte allowances that UpperBound multiplies by the round and segment counts,
        /// plus one fixed allowance for the closing fields.
        /// </summary>
        public const int MaxSegmentEntryBytes = 75;
        public const int MaxRoundEntryBytes = 220;
        public const int MaxSuffixBytes = 140;

        /// <summary>
        /// Accepts 1 to 64 characters. The first must be a lowercase ASCII letter or digit, and the
        /// rest may also be '.', '_' or '-'. So "rec-01" passes, while "Rec" and "-rec" fail, and
        /// null fails without throwing.
        /// </summary>
        public static bool IsRecorder(string value)
        {
            if (value == null || value.Length < 1 || value.Length > 64 ||
                !IsLowerAlphanumeric(value[0])) return false;
            for (int i = 1; i < value.Length; i++)
            {
                char c = value[i];
                if (!IsLowerAlphanumeric(c) && c != '.' && c != '_' && c != '-') return false;
            }
            return true;
        }

        public static bool IsRelease(string value) { return IsToken(value); }
        public static bool IsMapKey(string value) { return IsToken(value); }

        /// <summary>
        /// Same shape as IsRecorder, except that uppercase ASCII letters are also allowed in every
        /// position.
        /// </summary>
        private static bool IsToken(string value)
        {
            if (value == null || value.Length < 1 || value.Length > 64 ||
                !IsAsciiAlphanumeric(value[0])) return false;
            for (int i = 1; i < value.Length; i++)
            {
                char c = value[i];
                if (!IsAsciiAlphanumeric(c) && c != '.' && c != '_' && c != '-') return false;
            }
            return true;
        }

        private static bool IsLowerAlphanumeric(char c)
        { return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'); }

        private static bool IsAsciiAlphanumeric(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9');
        }

        /// <summary>
        /// 48 is the count of fixed characters in
        /// {"segment":…,"round":…,"first_tick":…,"last_tick":…}, excluding the comma that separates
        /// entries. For example, segment 0, round 0 and ticks 0 and 120 give 48+1+1+1+3 = 54.
        /// </summary>
        public static int SegmentEntryLength(int segment, int round,
            uint firstTick, uint lastTick)
        {
            return 48 + Digits((uint)segment) + Digits((uint)round) +
                Digits(firstTick) + Digits(lastTick);
        }

        /// <summary>
        /// Counts decimal digits by repeated division, and zero counts as one digit. For example, 0
        /// gives 1, 120 gives 3 and uint.MaxValue gives 10.
        /// </summary>
        public static int Digits(uint value)
        {
            int digits = 1;
            while (value >= 10U) { value /= 10U; digits++; }
            return digits;
        }

        /// <summary>
        /// Needs at least one round and one segment because the top-level first_tick and last_tick
        /// are read from the first and last round. content_release and truncated become JSON null
        /// when they are null, but any other string that reaches Str throws ArgumentNullException.
        /// </summary>
        public static string Build(MatchTraceHeaderStatic info,
            IList<MatchTraceRound> rounds, IList<MatchTraceSegment> segments,
            string resultMode, string truncated)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (rounds == null || rounds.Count < 1) throw new ArgumentException("rounds");
            if (segments == null || segments.Count < 1) throw new ArgumentException("segments");
            StringBuilder builder = new StringBuilder(1024);
            builder.Append('{');
            Key(builder, "format").Append(Str("TRACE-1")).Append(',');
            Key(builder, "trace_id").Append(Str(info.TraceId)).Append(',');
            Key(builder, "recorder").Append(Str(info.Recorder)).Append(',');
            Key(builder, "protocol").Append(Int(info.Protocol)).Append(',');
            Key(builder, "content_release").Append(info.ContentRelease == null
                ? "null" : Str(info.ContentRelease)).Append(',');
            Key(builder, "net_tuning_variant").Append(Int(info.NetTuningVariant)).Append(',');
            Key(builder, "nature").Append(Str(info.Nature)).Append(',');
            Key(builder, "scope").Append(Str(info.Scope)).Append(',');
            Key(builder, "mode").Append(Str(info.Mode)).Append(',');
            // tick_rate and snapshot_stride are written as constants and are not taken from info.
            Key(builder, "tick_rate").Append(Int(60)).Append(',');
            Key(builder, "snapshot_stride").Append(Int(2)).Append(',');
            Key(builder, "sudden_death_ms").Append(Int(info.SuddenDeathMs)).Append(',');
            Key(builder, "seats").Append('[');
            // Each seat's "seat" number is its array index. The nested "bot" object is emitted
            // only for non-human seats, so those seats' Brain, Level and Style must be non-null.
            for (int i = 0; i < info.Seats.Length; i++)
            {
                MatchTraceSeat seat = info.Seats[i];
                if (i > 0) builder.Append(',');
                builder.Append('{');
                Key(builder, "seat").Append(Int(i)).Append(',');
                Key(builder, "kind").Append(Str(seat.Human ? "human" : "persona")).Append(',');
                Key(builder, "team").Append(Int(seat.Team)).Append(',');
                Key(builder, "demo").Append(seat.Demo ? "true" : "false");
                if (!seat.Human)
                {
                    builder.Append(',');
                    Key(builder, "bot").Append('{');
                    Key(builder, "brain").Append(Str(seat.Brain)).Append(',');
                    Key(builder, "level").Append(Str(seat.Level)).Append(',');
                    Key(builder, "style").Append(Str(seat.Style)).Append(',');
                    // Seeds and ticks use invariant-culture ToString directly rather than Int, so
                    // they are written in whatever numeric type the model declares.
                    Key(builder, "seed").Append(seat.Seed.ToString(CultureInfo.InvariantCulture));
                    builder.Append('}');
                }
                builder.Append('}');
            }
            builder.Append("],");
            Key(builder, "rounds").Append('[');
            // Round and segment numbers come from list position. A segment's "round" value is
            // copied as given and is not checked against the rounds list.
            for (int i = 0; i < rounds.Count; i++)
            {
                MatchTraceRound round = rounds[i];
                if (i > 0) builder.Append(',');
                builder.Append('{');
                Key(builder, "round").Append(Int(i)).Append(',');
                Key(builder, "map_id").Append(Int(round.MapId)).Append(',');
                Key(builder, "map_key").Append(Str(round.MapKey)).Append(',');
                Key(builder, "round_seed").Append(round.RoundSeed.ToString(CultureInfo.InvariantCulture)).Append(',');
                Key(builder, "first_tick").Append(round.FirstTick.ToString(CultureInfo.InvariantCulture)).Append(',');
                Key(builder, "last_tick").Append(round.LastTick.ToString(CultureInfo.InvariantCulture)).Append(',');
                Key(builder, "end").Append(Str(round.End));
                builder.Append('}');
            }
            builder.Append("],");
            Key(builder, "segments").Append('[');
            for (int i = 0; i < segments.Count; i++)
            {
                MatchTraceSegment segment = segments[i];
                if (i > 0) builder.Append(',');
                builder.Append('{');
                Key(builder, "segment").Append(Int(i)).Append(',');
                Key(builder, "round").Append(Int(segment.Round)).Append(',');
                Key(builder, "first_tick").Append(segment.FirstTick.ToString(CultureInfo.InvariantCulture)).Append(',');
                Key(builder, "last_tick").Append(segment.LastTick.ToString(CultureInfo.InvariantCulture));
                builder.Append('}');
            }
            builder.Append("],");
            // The overall tick span is assumed to run from the first round's FirstTick to the last
            // round's LastTick, so the rounds list is expected in order.
            Key(builder, "first_tick").Append(rounds[0].FirstTick.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(builder, "last_tick").Append(rounds[rounds.Count - 1].LastTick.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(builder, "result_mode").Append(Str(resultMode)).Append(',');
            Key(builder, "truncated").Append(truncated == null ? "null" : Str(truncated));
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Every variable value is set to a minimal placeholder: zeros, map key "a", a one-segment
        /// list and a null truncated field. The result is the header's byte count with each round,
        /// segment and suffix value at its shortest. The count is in UTF-8 bytes, so non-ASCII text
        /// in info counts as more than one byte per character.
        /// </summary>
        public static int StaticLength(MatchTraceHeaderStatic info)
        {
            MatchTraceRound round = new MatchTraceRound { MapId = 0, MapKey = "a",
                RoundSeed = 0U, FirstTick = 0U, LastTick = 0U, End = "interrupted" };
            MatchTraceSegment segment = new MatchTraceSegment { Round = 0,
                FirstTick = 0U, LastTick = 0U };
            string content = Build(
                info, new[] { round }, new[] { segment }, "party", null);
            return Encoding.UTF8.GetByteCount(content);
        }

        /// <summary>
        /// Multiplies in long so that large counts cannot overflow int. For example, staticLength
        /// 900 with 3 rounds and 10 segments gives 900 + 660 + 750 + 140 = 2450.
        /// </summary>
        public static long UpperBound(int staticLength, int rounds, int segments)
        {
            return staticLength + rounds * (long)MaxRoundEntryBytes +
                segments * (long)MaxSegmentEntryBytes + MaxSuffixBytes;
        }

        /// <summary>
        /// The key is appended without escaping, so it must already be valid JSON string content;
        /// every caller here passes a literal.
        /// </summary>
        private static StringBuilder Key(StringBuilder b, string key)
        { return b.Append('"').Append(key).Append("\":"); }
        private static string Int(int value)
        { return value.ToString(CultureInfo.InvariantCulture); }

        private static string Str(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            StringBuilder b = new StringBuilder(value.Length + 2);
            b.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }
    }
}
