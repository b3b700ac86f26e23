using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La partie a reprendre. Une partie en ligne est identifiee par son match et passe par un
    /// billet ; une partie sans match (reseau local) est inerte et se rejoint directement a son
    /// hote et son port. -1 pour le siege ou le nombre d'acteurs veut dire inconnu.
    /// </summary>
    public sealed class OnlineRejoinTarget
    {
        public OnlineRejoinTarget(string matchId, string host, ushort port, int expectedSlot, int expectedActorCount)
        {
            MatchId = string.IsNullOrEmpty(matchId) ? null : matchId;
            Host = host;
            Port = port;
            ExpectedSlot = expectedSlot;
            ExpectedActorCount = expectedActorCount;
        }

        public string MatchId { get; }
        public string Host { get; }
        public ushort Port { get; }
        public int ExpectedSlot { get; }
        public int ExpectedActorCount { get; }

        public bool Inert
        {
            get { return MatchId == null; }
        }

        /// <summary>La reference masquee ou gardee : le match, ou l'hote et le port.</summary>
        public string Key
        {
            get
            {
                return Inert
                    ? "inerte:" + (Host ?? string.Empty) + ":" + Port.ToString(CultureInfo.InvariantCulture)
                    : MatchId;
            }
        }

        /// <summary>Une cible inerte a besoin de son hote et de son port ; les autres, de leur match.</summary>
        public bool IsViable
        {
            get { return Inert ? !string.IsNullOrEmpty(Host) && Port != 0 : true; }
        }
    }
}
