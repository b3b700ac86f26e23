/*
 * Pulls the match id out of a compact ticket's payload segment without checking its header, its
 * signature or any other claim, and returns false instead of throwing when the input is bad.
 */
using System;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    public static class JoinTicketMatchIdReader
    {
        /// <summary>
        /// The pattern is unanchored, so the first mid field found anywhere in the decoded payload
        /// is taken; the id must be mth_ followed by 32 lowercase hex digits.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex(
            "\"mid\":\"(?<mid>mth_[0-9a-f]{32})\"",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

        public static bool TryRead(string compactTicket, out string baseMatchId)
        {
            baseMatchId = null;
            try
            {
                if (string.IsNullOrEmpty(compactTicket) ||
                    compactTicket.Length > JoinTicketValidator.MaximumTicketAsciiLength)
                {
                    return false;
                }
                string[] segments = compactTicket.Split('.');
                if (segments.Length != 3 || segments[1].Length == 0)
                {
                    return false;
                }

                string base64Url = segments[1].Replace('-', '+').Replace('_', '/');
                // Restores base64 padding: a length with remainder 2 gets two pad characters and
                // remainder 3 gets one, while a remainder of 1 can never be valid base64.
                int remainder = base64Url.Length % 4;
                if (remainder == 2)
                {
                    base64Url += "==";
                }
                else if (remainder == 3)
                {
                    base64Url += "=";
                }
                else if (remainder == 1)
                {
                    return false;
                }

                // This decoder replaces invalid UTF-8 instead of rejecting it; bad base64 throws
                // FormatException, which is caught below.
                string payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64Url));
                Match match = MatchIdPattern.Match(payload);
                if (!match.Success)
                {
                    return false;
                }
                baseMatchId = match.Groups["mid"].Value;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
