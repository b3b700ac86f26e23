using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Eight bytes that identify the ordered cast catalogue and content contract a process plays
    /// with. Two processes may share a lobby only when their fingerprints match, because seats
    /// name casts, hats and maps by index.
    /// </summary>
    public static class OnlineCastCatalogFingerprint
    {
        public const int Length = 8;

        /// <summary>
        /// The first eight bytes of the SHA-256 of one line per cast slug, in catalogue order,
        /// followed by one line per contract token.
        /// </summary>
        public static byte[] Compute(IReadOnlyList<string> orderedSlugs, IReadOnlyList<string> orderedContract)
        {
            if (orderedSlugs == null || orderedSlugs.Count == 0)
            {
                throw new ArgumentException("The cast catalogue is empty.", nameof(orderedSlugs));
            }
            StringBuilder canonical = new StringBuilder();
            for (int index = 0; index < orderedSlugs.Count; index++)
            {
                if (string.IsNullOrEmpty(orderedSlugs[index]))
                {
                    throw new ArgumentException("Cast slug " + index + " is empty.", nameof(orderedSlugs));
                }
                canonical.Append("cast:").Append(orderedSlugs[index]).Append('\n');
            }
            if (orderedContract != null)
            {
                for (int index = 0; index < orderedContract.Count; index++)
                {
                    canonical.Append(orderedContract[index]).Append('\n');
                }
            }
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()));
            }
            byte[] fingerprint = new byte[Length];
            Array.Copy(digest, fingerprint, Length);
            return fingerprint;
        }

        public static bool IsValid(byte[] fingerprint)
        {
            return fingerprint != null && fingerprint.Length == Length;
        }

        /// <summary>Returns a private copy, or throws when the fingerprint is not 8 bytes.</summary>
        public static byte[] CopyValidated(byte[] fingerprint)
        {
            if (!IsValid(fingerprint))
            {
                throw new ArgumentException("The cast catalogue fingerprint must be 8 bytes.", nameof(fingerprint));
            }
            return (byte[])fingerprint.Clone();
        }

        public static bool Matches(byte[] received, byte[] expected)
        {
            if (!IsValid(received) || !IsValid(expected))
            {
                return false;
            }
            int difference = 0;
            for (int index = 0; index < Length; index++)
            {
                difference |= received[index] ^ expected[index];
            }
            return difference == 0;
        }
    }
}
