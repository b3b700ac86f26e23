namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The launch as the lobby sent it, kept byte for byte so that a returning client can be
    /// replayed the same roster, tuning, appearances, rewards, names and MatchStart.
    /// </summary>
    public sealed class PlayableOnlineLaunchPacket
    {
        public PlayableOnlineLaunchPacket(
            PlayableOnlineCustomGameSnapshot customGame,
            MatchTuningV28 matchTuning,
            byte[] rosterMessage,
            byte[] matchTuningMessage,
            byte[][] seatAppearanceMessages,
            byte[][] seatRewardsV27Messages,
            byte[][] seatRewardsV28Messages,
            byte[] seatNamesMessage,
            byte[] matchStartMessage)
        {
            CustomGame = customGame;
            MatchTuning = matchTuning;
            RosterMessage = rosterMessage;
            MatchTuningMessage = matchTuningMessage;
            SeatAppearanceMessages = seatAppearanceMessages;
            SeatRewardsV27Messages = seatRewardsV27Messages;
            SeatRewardsV28Messages = seatRewardsV28Messages;
            SeatNamesMessage = seatNamesMessage;
            MatchStartMessage = matchStartMessage;
        }

        public PlayableOnlineCustomGameSnapshot CustomGame { get; }
        public MatchTuningV28 MatchTuning { get; }
        public byte[] RosterMessage { get; }
        /// <summary>Null for the base tuning, which is never sent.</summary>
        public byte[] MatchTuningMessage { get; }
        public byte[][] SeatAppearanceMessages { get; }
        public byte[][] SeatRewardsV27Messages { get; }
        public byte[][] SeatRewardsV28Messages { get; }
        /// <summary>Null when the names table was not described or could not be encoded.</summary>
        public byte[] SeatNamesMessage { get; }
        public byte[] MatchStartMessage { get; }
    }
}
