/*
 * Parses a UTF-8 JSON document into a tree of ReplayJson nodes under strict size limits, and
 * reports malformed input through ReplayPacketReader.Need and Invalid. Parse decodes the bytes
 * with a decoder that throws on invalid UTF-8. A recursive-descent Parser then reads one value and
 * requires that only whitespace follows it. Each node's Kind is the character that opened it, or
 * '#' for a number. An optional Pool supplies reused nodes and a reused char buffer, so a tree
 * built from a pool stays valid only until the pool is released and the next parse reuses its
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SOLVEDEX.Replays
{
    internal sealed class ReplayJson
    {
        /// <summary>
        /// The second constructor flag makes decoding throw on invalid byte sequences instead of
        /// putting in replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        /// <summary>
        /// Rent hands out slots by position, so one pool can serve only one parse at a time.
        /// </summary>
        internal sealed class Pool
        {
            private readonly List<ReplayJson> nodes = new List<ReplayJson>();
            private char[] chars = Array.Empty<char>();
            private int used, charCount;
            internal long Created { get; private set; }

            internal char[] Chars(int count)
            {
                // The buffer at least doubles when it grows: a 100-char buffer asked for 150
                // becomes 200. The old buffer is zeroed before it is dropped, so decoded text does
                // not stay behind in it.
                if (chars.Length < count)
                {
                    Array.Clear(chars, 0, chars.Length);
                    chars = new char[Math.Max(count, chars.Length * 2)];
                }
                // charCount records how much of the buffer holds text, so Release clears only that
                // part.
                charCount = count;
                return chars;
            }

            internal ReplayJson Rent(char kind)
            {
                ReplayJson node;
                // Slots below used belong to the current tree. The next free slot is reset field
                // by field and keeps its lists for reuse.
                if (used < nodes.Count)
                {
                    node = nodes[used];
                    node.Text = null;
                    node.Number = 0;
                    node.Integer = node.Boolean = false;
                    node.Items?.Clear();
                    node.Members?.Clear();
                }
                else
                {
                    node = new ReplayJson();
                    nodes.Add(node);
                    // Created counts only fresh allocations, not reused slots.
                    Created++;
                }
                used++;
                node.Kind = kind;
                return node;
            }

            internal void Release()
            {
                // Resetting used lets the next parse overwrite earlier nodes, so any tree still
                // held from before goes stale.
                used = 0;
                Array.Clear(chars, 0, charCount);
                charCount = 0;
            }

            internal void Wipe()
            {
                // Unlike Release, this clears every node ever created and the whole char buffer,
                // not just the part last used.
                foreach (var n in nodes)
                {
                    n.Text = null;
                    n.Number = 0;
                    n.Items?.Clear();
                    n.Members?.Clear();
                }
                Release();
                Array.Clear(chars, 0, chars.Length);
            }
        }

        internal string Text;
        internal double Number;
        internal bool Integer, Boolean;
        internal char Kind;
        internal List<ReplayJson> Items;
        internal Dictionary<string, ReplayJson> Members;
        /// <summary>
        /// Both indexers expect the node to be an array or an object. A missing key is reported as
        /// invalid input, not as a KeyNotFoundException.
        /// </summary>
        internal ReplayJson this[int i] => Items[i];
        internal ReplayJson this[string key]
        {
            get
            {
                if (!Members.TryGetValue(key, out var value))
                    throw ReplayPacketReader.Invalid();
                return value;
            }
        }

        internal static ReplayJson Parse(byte[] bytes, CancellationToken cancellation)
            => Parse(bytes, bytes.Length, cancellation, null);

        internal static ReplayJson Parse(byte[] bytes, int length, CancellationToken cancellation, Pool pool)
        {
            // Only the first length bytes are decoded, so a byte buffer larger than the payload
            // can be passed in.
            var charCount = Strict.GetCharCount(bytes, 0, length);
            var text = pool != null ? pool.Chars(charCount) : new char[charCount];
            Strict.GetChars(bytes, 0, length, text, 0);
            var parser = new Parser(text, charCount, cancellation, pool);
            var value = parser.Value(0);
            parser.White();
            // Skipping whitespace and then requiring AtEnd rejects anything left over, such as a
            // second value.
            ReplayPacketReader.Need(parser.AtEnd);
            return value;
        }

        private sealed class Parser
        {
            private readonly char[] text;
            private readonly int length;
            private readonly CancellationToken cancellation;
            private readonly Pool pool;
            private int p;
            /// <summary>
            /// Counts every value started in this parse, across all depths, for the limit in Value.
            /// </summary>
            private int nodes;

            internal Parser(char[] text, int length, CancellationToken cancellation, Pool pool)
            {
                this.text = text;
                this.length = length;
                this.cancellation = cancellation;
                this.pool = pool;
            }

            internal bool AtEnd => p == length;
            /// <summary>
            /// Past the end, Peek returns '\0', which no branch accepts. Truncated input therefore
            /// fails the next check instead of reading out of range.
            /// </summary>
            private char Peek => p < length ? text[p] : '\0';
            internal void White()
            {
                // Only the four JSON whitespace characters are skipped.
                while (Peek == ' ' || Peek == '\t' || Peek == '\r' || Peek == '\n')
                    p++;
            }
            private void Take(char c)
            {
                ReplayPacketReader.Need(Peek == c);
                p++;
            }

            internal ReplayJson Value(int depth)
            {
                // Cancellation is polled once every 1024 values, not on every value.
                if ((++nodes & 1023) == 0)
                    cancellation.ThrowIfCancellationRequested();
                // The document is rejected if nesting goes deeper than 16 levels or the total
                // passes 300000 values.
                ReplayPacketReader.Need(depth <= 16 && nodes <= 300000);
                White();
                char c = Peek;
                // Kind is set from the peeked character before the value's type is known. A number
                // overwrites it with '#' at the end.
                var node = pool != null ? pool.Rent(c) : new ReplayJson { Kind = c };
                if (c == '"')
                {
                    node.Text = String();
                    return node;
                }
                if (c == '[')
                {
                    p++;
                    White();
                    // A pooled node may already own a list, which Rent has cleared, so a new one
                    // is made only when none exists.
                    node.Items ??= new List<ReplayJson>();
                    if (Peek == ']')
                    {
                        p++;
                        return node;
                    }
                    while (true)
                    {
                        node.Items.Add(Value(depth + 1));
                        White();
                        if (Peek != ',')
                            break;
                        p++;
                    }
                    Take(']');
                    return node;
                }
                if (c == '{')
                {
                    p++;
                    White();
                    node.Members ??= new Dictionary<string, ReplayJson>(StringComparer.Ordinal);
                    if (Peek == '}')
                    {
                        p++;
                        return node;
                    }
                    while (true)
                    {
                        White();
                        var k = String();
                        White();
                        Take(':');
                        // A repeated key is rejected instead of letting the later one win.
                        ReplayPacketReader.Need(!node.Members.ContainsKey(k));
                        node.Members.Add(k, Value(depth + 1));
                        White();
                        if (Peek != ',')
                            break;
                        p++;
                    }
                    Take('}');
                    return node;
                }
                if (c == 't' || c == 'f' || c == 'n')
                {
                    var literal = c == 't' ? "true" : c == 'f' ? "false" : "null";
                    // The bounds are checked before comparing characters, so a truncated literal
                    // such as "tr" fails cleanly.
                    ReplayPacketReader.Need(p + literal.Length <= length);
                    for (var i = 0; i < literal.Length; i++)
                        ReplayPacketReader.Need(text[p + i] == literal[i]);
                    p += literal.Length;
                    // Boolean is true only for true. Both false and null leave it false and are
                    // told apart by Kind.
                    node.Boolean = c == 't';
                    return node;
                }
                // Anything not matched above is read as a number. An unexpected character such as
                // '}' or end of input fails the digit check below.
                var start = p;
                if (Peek == '-')
                    p++;
                ReplayPacketReader.Need(Peek >= '0' && Peek <= '9');
                // A leading zero stands alone: in "012" only "0" is consumed, and the leftover
                // "12" then fails the caller's next check.
                if (Peek == '0')
                    p++;
                else
                    while (Peek >= '0' && Peek <= '9')
                        p++;
                // Integer stays true only when there is no fraction and no exponent, so 3.0 and
                // 1e2 are not integers.
                node.Integer = true;
                if (Peek == '.')
                {
                    node.Integer = false;
                    p++;
                    ReplayPacketReader.Need(Peek >= '0' && Peek <= '9');
                    while (Peek >= '0' && Peek <= '9')
                        p++;
                }
                if (Peek == 'e' || Peek == 'E')
                {
                    node.Integer = false;
                    p++;
                    if (Peek == '+' || Peek == '-')
                        p++;
                    ReplayPacketReader.Need(Peek >= '0' && Peek <= '9');
                    while (Peek >= '0' && Peek <= '9')
                        p++;
                }
                // The number text may be at most 64 characters long and must parse to a finite
                // double, so an exponent too large for a double is rejected.
                ReplayPacketReader.Need(p - start <= 64 && double.TryParse(new ReadOnlySpan<char>(text, start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture, out node.Number) && !double.IsNaN(node.Number) && !double.IsInfinity(node.Number));
                node.Kind = '#';
                return node;
            }

            private string String()
            {
                // Object keys also come through here, so every key must be a quoted string.
                Take('"');
                var builder = new StringBuilder();
                while (Peek != '"')
                {
                    char c = Peek;
                    // Raw control characters below 32 are refused. This also ends the loop at end
                    // of input, where Peek returns '\0'.
                    ReplayPacketReader.Need(c >= 32);
                    p++;
                    if (c == '\\')
                    {
                        c = Peek;
                        p++;
                        switch (c)
                        {
                            case '"':
                            case '\\':
                            case '/': break;
                            case 'b': c = '\b'; break;
                            case 'f': c = '\f'; break;
                            case 'n': c = '\n'; break;
                            case 'r': c = '\r'; break;
                            case 't': c = '\t'; break;
                            case 'u':
                                ushort code = 0;
                                ReplayPacketReader.Need(p + 4 <= length && ushort.TryParse(new ReadOnlySpan<char>(text, p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code));
                                c = (char)code;
                                p += 4;
                                break;
                            default: throw ReplayPacketReader.Invalid();
                        }
                    }
                    builder.Append(c);
                    // The decoded length of each string is capped at 4096 characters.
                    ReplayPacketReader.Need(builder.Length <= 4096);
                }
                p++;
                var result = builder.ToString();
                // Surrogates are checked after decoding, so pairs built from escapes and from raw
                // text follow one rule: each high surrogate must be followed by a low one, and no
                // low surrogate may stand alone.
                for (var i = 0; i < result.Length; i++)
                {
                    if (char.IsHighSurrogate(result[i]))
                    {
                        ReplayPacketReader.Need(++i < result.Length && char.IsLowSurrogate(result[i]));
                    }
                    else
                        ReplayPacketReader.Need(!char.IsLowSurrogate(result[i]));
                }
                return result;
            }
        }
    }
}
