using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The seats a matchmaker decided, packed from seat 0. Human seats are found by account;
    /// persona seats are played by the server.
    /// </summary>
    public sealed class MatchmadeRoster
    {
        private readonly MatchmadeSeat[] seats;

        public MatchmadeRoster(MatchmadeSeat[] seats, int teamCount)
        {
            if (seats == null || !OnlineSessionPolicy.IsSupportedPlayerCount(seats.Length))
            {
                throw new ArgumentException("A matchmade roster holds 2 to 6 seats.", nameof(seats));
            }
            for (int seat = 0; seat < seats.Length; seat++)
            {
                if (seats[seat] == null)
                {
                    throw new ArgumentException("Seat " + seat + " is missing.", nameof(seats));
                }
            }
            this.seats = (MatchmadeSeat[])seats.Clone();
            TeamCount = teamCount;
        }

        public int SeatCount
        {
            get { return seats.Length; }
        }

        public int TeamCount { get; }

        public byte OccupiedMask
        {
            get { return OnlineSessionPolicy.OccupiedMaskForCount(seats.Length); }
        }

        public byte PersonaSeatMask
        {
            get
            {
                byte mask = 0;
                for (int seat = 0; seat < seats.Length; seat++)
                {
                    if (seats[seat].IsPersona)
                    {
                        mask |= (byte)(1 << seat);
                    }
                }
                return mask;
            }
        }

        public byte HumanSeatMask
        {
            get { return (byte)(OccupiedMask & ~PersonaSeatMask); }
        }

        public bool HasPersonas
        {
            get { return PersonaSeatMask != 0; }
        }

        public MatchmadeSeat Seat(int seat)
        {
            return seats[seat];
        }

        /// <summary>Finds the human seat held by the account; personas are never found.</summary>
        public bool TryFindSeat(string accountId, out int seat)
        {
            seat = -1;
            if (string.IsNullOrEmpty(accountId))
            {
                return false;
            }
            for (int index = 0; index < seats.Length; index++)
            {
                if (!seats[index].IsPersona
                    && string.Equals(seats[index].AccountId, accountId, StringComparison.Ordinal))
                {
                    seat = index;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Counts text elements, so a name is measured as a player reads it.</summary>
        public static int CountCodePoints(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            return new StringInfo(value).LengthInTextElements;
        }
    }
}
