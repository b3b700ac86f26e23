using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le segment du résumé réseau serveur qui compte, siège par siège, les entrées jetées par la
    /// file du moteur : " inputDrops=siège:compte,…", ou " inputDrops=none" sans siège.
    /// </summary>
    public static class PlayableOnlineInputDropLog
    {
        public static string Segment(IList<MatchNetworkSummaryData.PeerSummary> peers, Func<int, long> drops)
        {
            var line = new StringBuilder(" inputDrops=");
            int written = 0;
            for (int i = 0; peers != null && i < peers.Count; i++)
            {
                MatchNetworkSummaryData.PeerSummary peer = peers[i];
                if (peer == null) continue;
                if (written++ > 0) line.Append(',');
                line.Append(peer.Seat).Append(':').Append(drops == null ? 0L : drops(peer.Seat));
            }
            if (written == 0) line.Append("none");
            return line.ToString();
        }
    }
}
