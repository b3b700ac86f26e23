using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The cast slugs of this process in catalogue order, and those of them that are retired,
    /// published once the catalogue has been fingerprinted.
    /// </summary>
    public static class OnlineCastCatalogSlugs
    {
        private static readonly object Gate = new object();
        private static IReadOnlyList<string> current = Array.Empty<string>();
        private static HashSet<string> retired = new HashSet<string>(StringComparer.Ordinal);

        public static IReadOnlyList<string> Current
        {
            get { lock (Gate) { return current; } }
        }

        public static int RetiredCount
        {
            get { lock (Gate) { return retired.Count; } }
        }

        public static void Publish(IReadOnlyList<string> orderedSlugs, IEnumerable<string> retiredSlugs)
        {
            if (orderedSlugs == null)
            {
                throw new ArgumentNullException(nameof(orderedSlugs));
            }
            string[] copy = new string[orderedSlugs.Count];
            for (int index = 0; index < copy.Length; index++)
            {
                copy[index] = orderedSlugs[index];
            }
            HashSet<string> retiredCopy = new HashSet<string>(StringComparer.Ordinal);
            if (retiredSlugs != null)
            {
                foreach (string slug in retiredSlugs)
                {
                    if (!string.IsNullOrEmpty(slug))
                    {
                        retiredCopy.Add(slug);
                    }
                }
            }
            lock (Gate)
            {
                current = copy;
                retired = retiredCopy;
            }
        }

        public static bool IsRetired(string slug)
        {
            if (string.IsNullOrEmpty(slug))
            {
                return false;
            }
            lock (Gate)
            {
                return retired.Contains(slug);
            }
        }
    }
}
