using System;
using System.Globalization;

namespace SOLVEDEX.Net.Attestation
{
    public static partial class MatchResultCanonicalizer
    {
        /// <summary>
        /// One timestamp form for every signed body: UTC, milliseconds, a literal Z. The offset of
        /// the input does not change the text for the same instant.
        /// </summary>
        public static string FormatOccurredAt(DateTimeOffset occurredAt)
        {
            return occurredAt.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
