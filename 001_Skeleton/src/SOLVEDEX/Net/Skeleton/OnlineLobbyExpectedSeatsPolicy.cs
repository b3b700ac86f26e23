using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// SOLVEDEX_NET_LOBBY_EXPECT_SEATS holds a scripted client's automatic Ready until the lobby
    /// has that many seats. 0 means no expectation.
    /// </summary>
    public static class OnlineLobbyExpectedSeatsPolicy
    {
        public static bool TryParseExpectedSeats(string raw, out int seats)
        {
            seats = 0;
            int value;
            if (string.IsNullOrEmpty(raw)
                || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                || !OnlineSessionPolicy.IsSupportedPlayerCount(value))
            {
                return false;
            }
            seats = value;
            return true;
        }

        public static bool AllowsLaunch(int expectedSeats, PlayableOnlineCustomGameSnapshot snapshot)
        {
            if (expectedSeats <= 0)
            {
                return true;
            }
            return snapshot != null && snapshot.ActorCount >= expectedSeats;
        }
    }
}
