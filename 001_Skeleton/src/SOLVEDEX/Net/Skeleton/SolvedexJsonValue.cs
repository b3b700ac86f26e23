using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A JSON value read strictly: its kind and, by kind, its boolean, integer, string, elements
    /// or members in document order.
    /// </summary>
    public sealed class SolvedexJsonValue
    {
        private readonly List<SolvedexJsonValue> elements = new List<SolvedexJsonValue>();
        private readonly List<KeyValuePair<string, SolvedexJsonValue>> members = new List<KeyValuePair<string, SolvedexJsonValue>>();

        public SolvedexJsonValue(SolvedexJsonKind kind)
        {
            Kind = kind;
        }

        public SolvedexJsonKind Kind { get; }
        public bool Boolean { get; set; }
        public long Integer { get; set; }
        public string String { get; set; } = string.Empty;
        public IList<SolvedexJsonValue> Elements => elements;
        public IList<KeyValuePair<string, SolvedexJsonValue>> Members => members;

        /// <summary>The value of the member with this exact name; null outside an object or without it.</summary>
        public SolvedexJsonValue Member(string name)
        {
            if (Kind != SolvedexJsonKind.Object || name == null) return null;
            for (int i = 0; i < members.Count; i++)
                if (string.Equals(members[i].Key, name, StringComparison.Ordinal)) return members[i].Value;
            return null;
        }
    }
}
