using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les parties que ce processus ne proposera plus de reprendre : une fin terminale ou un
    /// depart volontaire masque la reference pour le reste du processus.
    /// </summary>
    public static class OnlineRejoinMatchMask
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> masked = new Dictionary<string, string>(StringComparer.Ordinal);

        public static void Mask(string key, string cause)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            lock (Gate)
            {
                if (!masked.ContainsKey(key))
                {
                    masked.Add(key, cause ?? string.Empty);
                }
            }
        }

        public static bool IsMasked(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            lock (Gate)
            {
                return masked.ContainsKey(key);
            }
        }
    }
}
