/*
 * Decides whether match tracing is on by reading an environment-variable value as a small JSON
 * object. The result is a verdict that is either on, carrying the parsed trace id, nature, scope
 * and demo mask, or off, carrying one of the reason constants. Read wraps ReadCore so that any
 * exception becomes the malformed reason. ReadCore runs a fixed ladder of checks and stops at the
 * first failure, so the reported reason is the earliest check that fails: absent, not matchmade,
 * ASCII and length, parse, unknown keys, missing keys, then each field in turn. The nested
 * StrictJson parser builds Node trees that ReadCore queries through Member, TryGetSmall and
 * IntegerEquals. No state is kept between calls apart from the constant key list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The roster-blind human trace marker: STRICT JSON with a fixed
    /// 5-key object. Duplicate/unknown keys and trailing bytes fail.
    /// Failures are the closed reason codes below and always mean OFF; none
    /// of them throw.
    /// </summary>
    public static class MatchTraceEnvironment
    {
        /// <summary>The sole launch/probe switch.</summary>
        public const string VariableName = "SOLVEDEX_MATCH_TRACE";

        /// <summary>Optional sink directory override.</summary>
        public const string SinkDirectoryVariableName = "SOLVEDEX_MATCH_TRACE_SINK_DIR";

        /// <summary>
        /// Upper bound on the value's length in characters. ReadCore rejects any character above
        /// 127 before this check, so characters and UTF-8 bytes coincide, and a 256-character value
        /// is the longest accepted.
        /// </summary>
        public const int MaximumBytes = 256;

        /// <summary>
        /// One reason code per failed check in ReadCore; an off verdict carries exactly one of
        /// these, and an on verdict carries none.
        /// </summary>
        public const string ReasonAbsent = "trace-env-absent";
        public const string ReasonNotMatchmade = "trace-env-not-matchmade";
        public const string ReasonMalformed = "trace-env-malformed";
        public const string ReasonKeyUnknown = "trace-env-key-unknown";
        public const string ReasonKeyMissing = "trace-env-key-missing";
        public const string ReasonVersion = "trace-env-version";
        public const string ReasonTraceId = "trace-env-trace-id-invalid";
        public const string ReasonNature = "trace-env-nature-invalid";
        public const string ReasonScope = "trace-env-scope-invalid";
        public const string ReasonDemoMask = "trace-env-demo-mask-invalid";

        /// <summary>
        /// The five keys the object must contain and the only ones it may contain. ReadCore first
        /// checks the members against this list (unknown key), then checks this list against the
        /// members (missing key).
        /// </summary>
        private static readonly string[] Keys = { "v", "trace_id", "nature", "scope", "demo_mask" };

        /// <summary>
        /// Reads a (possibly null = absent) variable value. Any malformation
        /// yields the single malformed reason; a structurally valid object
        /// with the wrong v yields the version reason.
        /// </summary>
        public static MatchTraceEnvironmentVerdict Read(string value, bool matchmade, int humanSeatMask)
        {
            // Public entry point: any exception raised by ReadCore or the parser becomes an off
            // verdict with the malformed reason, so callers receive a verdict rather than an
            // exception.
            try
            {
                return ReadCore(value, matchmade, humanSeatMask);
            }
            catch (Exception)
            {
                return Off(ReasonMalformed);
            }
        }

        private static MatchTraceEnvironmentVerdict ReadCore(string value, bool matchmade, int humanSeatMask)
        {
            // Null means the variable is unset. This is tested before the matchmade flag, so an
            // unset variable reports absent even in a launch that is not matchmade.
            if (value == null)
            {
                return Off(ReasonAbsent);
            }
            // Even a well-formed value is ignored unless the launch is matchmade. This precedes
            // any parsing, so a garbled value in a launch that is not matchmade reports
            // not-matchmade rather than malformed.
            if (!matchmade)
            {
                return Off(ReasonNotMatchmade);
            }
            // Any character above 127 fails. This runs before the length test, so that test counts
            // bytes as well as characters.
            for (int index = 0; index < value.Length; index++)
            {
                if (value[index] > 127)
                {
                    return Off(ReasonMalformed);
                }
            }
            // An empty string is present but malformed, which keeps it distinct from null
            // (absent).
            if (value.Length == 0 || value.Length > MaximumBytes)
            {
                return Off(ReasonMalformed);
            }
            Node root;
            // The parser must consume the whole string apart from whitespace, and the root must be
            // an object; a bare string, number or array reports malformed.
            if (!StrictJson.TryParse(value, out root) || root.Kind != NodeKind.Object)
            {
                return Off(ReasonMalformed);
            }
            // Unknown keys are checked before missing ones, so an object that renames a key
            // reports key-unknown rather than key-missing. Duplicate keys never reach this point
            // because TryObject treats them as a parse failure.
            for (int index = 0; index < root.Members.Count; index++)
            {
                if (Array.IndexOf(Keys, root.Members[index].Key) < 0)
                {
                    return Off(ReasonKeyUnknown);
                }
            }
            // Once there are no unknown and no duplicate keys, passing this loop means exactly the
            // five keys are present, so none of the Member calls below returns null.
            for (int index = 0; index < Keys.Length; index++)
            {
                if (root.Member(Keys[index]) == null)
                {
                    return Off(ReasonKeyMissing);
                }
            }
            Node version = root.Member("v");
            // v must be an integer node equal to 1. A string "1" reaches this check and reports
            // the version reason, while 1.0 never gets here because TryNumber rejects fractions as
            // malformed.
            if (version.Kind != NodeKind.Integer || !version.IntegerEquals(1))
            {
                return Off(ReasonVersion);
            }
            Node id = root.Member("trace_id");
            // A trace_id that is a number or any other non-string reports the trace-id reason, not
            // malformed.
            if (id.Kind != NodeKind.String || !IsTraceId(id.Text))
            {
                return Off(ReasonTraceId);
            }
            Node nature = root.Member("nature");
            // Both enumeration checks compare ordinally and case-sensitively, so "Ranked" or
            // "Players" is rejected.
            if (nature.Kind != NodeKind.String || (nature.Text != "casual" && nature.Text != "ranked"))
            {
                return Off(ReasonNature);
            }
            Node scope = root.Member("scope");
            if (scope.Kind != NodeKind.String || (scope.Text != "players" && scope.Text != "volunteers"))
            {
                return Off(ReasonScope);
            }
            Node mask = root.Member("demo_mask");
            long mask64;
            // demo_mask must be an integer from 1 to 63 (six bits, at least one set), all of its
            // set bits must lie within humanSeatMask's low six bits, and humanSeatMask must be
            // nonzero. Example: with humanSeatMask 5 (bits 0 and 2), demo_mask 4 gives 4 & ~5 &
            // 0x3F = 0 and passes, while demo_mask 2 gives 2 & ~5 & 0x3F = 2 and fails.
            if (mask.Kind != NodeKind.Integer || !mask.TryGetSmall(out mask64) || mask64 < 1 || mask64 > 63
                || (mask64 & ~humanSeatMask & 0x3F) != 0 || humanSeatMask == 0)
            {
                return Off(ReasonDemoMask);
            }
            // Reaching this point means every check passed. The cast to int is exact because
            // mask64 lies in 1..63.
            return new MatchTraceEnvironmentVerdict
            {
                On = true,
                Reason = null,
                TraceId = id.Text,
                Nature = nature.Text,
                Scope = scope.Text,
                DemoMask = (int)mask64
            };
        }

        /// <summary>
        /// True for "trc_" followed by exactly 32 lowercase-hex digits.
        /// </summary>
        public static bool IsTraceId(string text)
        {
            // Length 36 is the four-character prefix plus 32 digits, and null fails without
            // throwing. Uppercase A-F is rejected, so each id has a single accepted spelling.
            if (text == null || text.Length != 36 || !text.StartsWith("trc_", StringComparison.Ordinal))
            {
                return false;
            }
            for (int index = 4; index < 36; index++)
            {
                char character = text[index];
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets only On and Reason; the trace fields of an off verdict carry no parsed data.
        /// </summary>
        private static MatchTraceEnvironmentVerdict Off(string reason)
        {
            return new MatchTraceEnvironmentVerdict { On = false, Reason = reason };
        }

        /// <summary>
        /// Value kinds the parser distinguishes. A Boolean node does not record which literal was
        /// read, and an Array node keeps no elements; ReadCore only inspects object members,
        /// strings and integers.
        /// </summary>
        private enum NodeKind : byte { Null, Boolean, Integer, String, Array, Object }

        /// <summary>
        /// Parse-tree node: Text is set for strings, Negative and Digits for integers, and Members
        /// for objects. The other fields keep their defaults.
        /// </summary>
        private sealed class Node
        {
            public NodeKind Kind;
            public string Text;
            public bool Negative;
            public string Digits;
            public List<KeyValuePair<string, Node>> Members;

            /// <summary>
            /// Ordinal linear lookup that returns the member's value, or null when the key is
            /// absent or the node is not an object (Members null). The first match is the only one,
            /// because TryObject rejects duplicate keys.
            /// </summary>
            public Node Member(string key)
            {
                if (Members == null)
                {
                    return null;
                }
                for (int index = 0; index < Members.Count; index++)
                {
                    if (string.Equals(Members[index].Key, key, StringComparison.Ordinal))
                    {
                        return Members[index].Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Converts the stored decimal digits to a long. More than 18 digits is refused so the
            /// accumulation cannot overflow: 999999999999999999 is below long.MaxValue. Example:
            /// Digits "42" with Negative true gives 4*10+2 = 42, then -42. A 19-digit demo_mask
            /// fails here and is reported under the caller's own reason, not as malformed.
            /// </summary>
            public bool TryGetSmall(out long value)
            {
                value = 0;
                if (Kind != NodeKind.Integer || Digits == null || Digits.Length > 18)
                {
                    return false;
                }
                long magnitude = 0;
                for (int index = 0; index < Digits.Length; index++)
                {
                    magnitude = magnitude * 10 + (Digits[index] - '0');
                }
                value = Negative ? -magnitude : magnitude;
                return true;
            }

            /// <summary>
            /// Returns false both for a different value and for an integer too long to convert, so
            /// an oversized v reports the version reason.
            /// </summary>
            public bool IntegerEquals(long expected)
            {
                long value;
                return TryGetSmall(out value) && value == expected;
            }
        }

        /// <summary>
        /// Recursive-descent JSON reader over a string and one position index passed by ref. Each
        /// Try method either advances past its value and returns true, or returns false, after
        /// which every caller up the chain fails the whole parse.
        /// </summary>
        private static class StrictJson
        {
            /// <summary>
            /// Whitespace is allowed before and after the root value, but anything else after it
            /// fails the parse, e.g. two objects back to back.
            /// </summary>
            public static bool TryParse(string text, out Node root)
            {
                int position = SkipSpaces(text, 0);
                if (!TryValue(text, ref position, out root))
                {
                    root = null;
                    return false;
                }
                position = SkipSpaces(text, position);
                if (position != text.Length)
                {
                    root = null;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Skips only space, tab, newline and carriage return. Other control characters such as
            /// form feed stop the skip and then fail as unexpected input.
            /// </summary>
            private static int SkipSpaces(string text, int position)
            {
                while (position < text.Length)
                {
                    char character = text[position];
                    if (character != ' ' && character != '\t' && character != '\n' && character != '\r')
                    {
                        break;
                    }
                    position++;
                }
                return position;
            }

            /// <summary>
            /// Dispatches on the value's first character; the caller has already skipped
            /// whitespace. At end of input there is no value and the parse fails.
            /// </summary>
            private static bool TryValue(string text, ref int position, out Node node)
            {
                node = null;
                if (position >= text.Length)
                {
                    return false;
                }
                char character = text[position];
                switch (character)
                {
                    case '"':
                    {
                        string value;
                        if (!TryString(text, ref position, out value))
                        {
                            return false;
                        }
                        node = new Node { Kind = NodeKind.String, Text = value };
                        return true;
                    }
                    case '{':
                    {
                        return TryObject(text, ref position, out node);
                    }
                    case '[':
                    {
                        return TryArray(text, ref position, out node);
                    }
                    // Literal requires the exact lowercase word, so "NULL" or "nul" fails; true
                    // and false both become the same kind of Boolean node.
                    case 'n':
                    {
                        if (Literal(text, ref position, "null"))
                        {
                            node = new Node { Kind = NodeKind.Null };
                            return true;
                        }
                        return false;
                    }
                    case 't':
                    {
                        if (Literal(text, ref position, "true"))
                        {
                            node = new Node { Kind = NodeKind.Boolean };
                            return true;
                        }
                        return false;
                    }
                    case 'f':
                    {
                        if (Literal(text, ref position, "false"))
                        {
                            node = new Node { Kind = NodeKind.Boolean };
                            return true;
                        }
                        return false;
                    }
                    default:
                    {
                        // A number must start with '-' or a digit, so a leading '+' or '.' is not
                        // a value.
                        if (character == '-' || (character >= '0' && character <= '9'))
                        {
                            return TryNumber(text, ref position, out node);
                        }
                        return false;
                    }
                }
            }

            /// <summary>
            /// Matches the word ordinally and advances only on success; the length test keeps
            /// CompareOrdinal inside the string. No delimiter is required, so "nullx" passes this
            /// step and the 'x' then fails in the enclosing grammar.
            /// </summary>
            private static bool Literal(string text, ref int position, string word)
            {
                if (position + word.Length > text.Length
                    || string.CompareOrdinal(text, position, word, 0, word.Length) != 0)
                {
                    return false;
                }
                position += word.Length;
                return true;
            }

            /// <summary>
            /// Scans the full JSON number grammar but accepts only integers. Fractions and
            /// exponents are consumed and then rejected, so 1.5 or 1e3 reports malformed rather
            /// than a field-specific reason.
            /// </summary>
            private static bool TryNumber(string text, ref int position, out Node node)
            {
                node = null;
                bool negative = false;
                if (text[position] == '-')
                {
                    negative = true;
                    position++;
                }
                int digitsStart = position;
                // A lone '-', or '-' followed by a non-digit, fails.
                if (position >= text.Length || text[position] < '0' || text[position] > '9')
                {
                    return false;
                }
                // A leading zero is a complete integer part. In "012" only the '0' is consumed,
                // and the '1' then fails at the enclosing comma, brace or end-of-input check.
                if (text[position] == '0')
                {
                    position++;
                }
                else
                {
                    while (position < text.Length && text[position] >= '0' && text[position] <= '9')
                    {
                        position++;
                    }
                }
                int integerEnd = position;
                bool hasFraction = false;
                // A '.' counts as a fraction only when a digit follows. In "1." the '.' is left
                // unconsumed and fails later as an unexpected character.
                if (position + 1 < text.Length && text[position] == '.' && text[position + 1] >= '0' && text[position + 1] <= '9')
                {
                    hasFraction = true;
                    position++;
                    while (position < text.Length && text[position] >= '0' && text[position] <= '9')
                    {
                        position++;
                    }
                }
                bool hasExponent = false;
                // An 'e' is consumed only when digits follow its optional sign; otherwise the
                // position stays on the 'e' and the surrounding grammar rejects it.
                if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
                {
                    int scan = position + 1;
                    if (scan < text.Length && (text[scan] == '+' || text[scan] == '-'))
                    {
                        scan++;
                    }
                    if (scan < text.Length && text[scan] >= '0' && text[scan] <= '9')
                    {
                        hasExponent = true;
                        position = scan;
                        while (position < text.Length && text[position] >= '0' && text[position] <= '9')
                        {
                            position++;
                        }
                    }
                }
                if (hasFraction || hasExponent)
                {
                    return false;
                }
                // Digits holds the integer part without its sign: "-42" gives Negative true and
                // Digits "42". "-0" is stored with Negative false, so zero never carries a sign.
                node = new Node
                {
                    Kind = NodeKind.Integer,
                    Negative = negative && !(integerEnd - digitsStart == 1 && text[digitsStart] == '0'),
                    Digits = text.Substring(digitsStart, integerEnd - digitsStart)
                };
                return true;
            }

            /// <summary>
            /// Called with the position on the opening quote; on success the position is just past
            /// the closing quote and value holds the unescaped text. Raw characters below 0x20
            /// fail, as does a string with no closing quote.
            /// </summary>
            private static bool TryString(string text, ref int position, out string value)
            {
                value = null;
                position++;
                StringBuilder builder = new StringBuilder();
                while (position < text.Length)
                {
                    char character = text[position++];
                    if (character == '"')
                    {
                        value = builder.ToString();
                        return true;
                    }
                    if (character < 0x20)
                    {
                        return false;
                    }
                    if (character != '\\')
                    {
                        builder.Append(character);
                        continue;
                    }
                    if (position >= text.Length)
                    {
                        return false;
                    }
                    char escape = text[position++];
                    switch (escape)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                        {
                            int code;
                            if (!TryHex4(text, position, out code))
                            {
                                return false;
                            }
                            position += 4;
                            builder.Append((char)code);
                            break;
                        }
                        default:
                            return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Reads four hex digits at the position without moving it, building the value four
            /// bits at a time. Example: "00e9" gives ((0*16+0)*16+14)*16+9 = 233.
            /// </summary>
            private static bool TryHex4(string text, int position, out int code)
            {
                code = 0;
                if (position + 4 > text.Length)
                {
                    return false;
                }
                for (int index = 0; index < 4; index++)
                {
                    char character = text[position + index];
                    int value;
                    if (character >= '0' && character <= '9')
                    {
                        value = character - '0';
                    }
                    else if (character >= 'a' && character <= 'f')
                    {
                        value = character - 'a' + 10;
                    }
                    else if (character >= 'A' && character <= 'F')
                    {
                        value = character - 'A' + 10;
                    }
                    else
                    {
                        return false;
                    }
                    code = code << 4 | value;
                }
                return true;
            }

            /// <summary>
            /// Parses members in source order into a list. Keys must be quoted strings and a
            /// repeated key fails the parse. A trailing comma before '}' also fails, because after
            /// a comma the loop requires a quoted key.
            /// </summary>
            private static bool TryObject(string text, ref int position, out Node node)
            {
                node = null;
                position++;
                List<KeyValuePair<string, Node>> members = new List<KeyValuePair<string, Node>>();
                position = SkipSpaces(text, position);
                // The empty object "{}" yields a node with an empty member list, which ReadCore
                // then reports as key-missing.
                if (position < text.Length && text[position] == '}')
                {
                    position++;
                    node = new Node { Kind = NodeKind.Object, Members = members };
                    return true;
                }
                while (true)
                {
                    if (position >= text.Length || text[position] != '"')
                    {
                        return false;
                    }
                    string key;
                    if (!TryString(text, ref position, out key))
                    {
                        return false;
                    }
                    for (int index = 0; index < members.Count; index++)
                    {
                        if (string.Equals(members[index].Key, key, StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                    position = SkipSpaces(text, position);
                    if (position >= text.Length || text[position] != ':')
                    {
                        return false;
                    }
                    position = SkipSpaces(text, position + 1);
                    Node value;
                    if (!TryValue(text, ref position, out value))
                    {
                        return false;
                    }
                    members.Add(new KeyValuePair<string, Node>(key, value));
                    position = SkipSpaces(text, position);
                    if (position >= text.Length)
                    {
                        return false;
                    }
                    if (text[position] == '}')
                    {
                        position++;
                        node = new Node { Kind = NodeKind.Object, Members = members };
                        return true;
                    }
                    if (text[position] != ',')
                    {
                        return false;
                    }
                    position = SkipSpaces(text, position + 1);
                }
            }

            /// <summary>
            /// Uses the same comma and bracket grammar as TryObject. Elements are fully parsed, so
            /// bad content inside an array still fails the parse, but the resulting node keeps none
            /// of them.
            /// </summary>
            private static bool TryArray(string text, ref int position, out Node node)
            {
                node = null;
                position++;
                position = SkipSpaces(text, position);
                if (position < text.Length && text[position] == ']')
                {
                    position++;
                    node = new Node { Kind = NodeKind.Array };
                    return true;
                }
                while (true)
                {
                    Node value;
                    if (!TryValue(text, ref position, out value))
                    {
                        return false;
                    }
                    position = SkipSpaces(text, position);
                    if (position >= text.Length)
                    {
                        return false;
                    }
                    if (text[position] == ']')
                    {
                        position++;
                        node = new Node { Kind = NodeKind.Array };
                        return true;
                    }
                    if (text[position] != ',')
                    {
                        return false;
                    }
                    position = SkipSpaces(text, position + 1);
                }
            }
        }
    }
}
