using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// SOLVEDEX_NET_LOBBY_EXPECT_SEATS arms a scripted client's automatic Ready once the lobby
    /// has that many seats. 0 (unset or unusable) leaves the automatic Ready off.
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
            return OnlineSessionPolicy.IsSupportedPlayerCount(expectedSeats)
                   && snapshot != null && snapshot.ActorCount >= expectedSeats;
        }
    }
}
