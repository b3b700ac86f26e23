using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The loadout of each seat for the match this process plays, published by the lobby (from
    /// the matchmade roster, the backend appearances or a custom launch) and read by gameplay to
    /// dress the seats.
    /// </summary>
    public static class OnlineMatchmadeLoadouts
    {
        private const int SeatCount = 6;
        private static readonly object Gate = new object();
        private static readonly MatchmadeSeatLoadoutV26[] loadouts = new MatchmadeSeatLoadoutV26[SeatCount];
        private static byte publishedSeatMask;
        private static Func<MatchmadeSeatLoadoutV26, int> gameplayHatResolver;

        public static byte PublishedSeatMask
        {
            get { lock (Gate) { return publishedSeatMask; } }
        }

        public static MatchmadeSeatLoadoutV26 Get(int seat)
        {
            lock (Gate)
            {
                return seat >= 0 && seat < SeatCount ? loadouts[seat] : MatchmadeSeatLoadoutV26.Absent;
            }
        }

        public static void Clear()
        {
            Publish(null);
        }

        public static void PublishFromRoster(MatchmadeRoster roster)
        {
            MatchmadeSeatLoadoutV26[] seats = null;
            if (roster != null)
            {
                seats = new MatchmadeSeatLoadoutV26[roster.SeatCount];
                for (int seat = 0; seat < seats.Length; seat++)
                {
                    seats[seat] = roster.Seat(seat).Loadout;
                }
            }
            Publish(seats);
        }

        public static void PublishFromBackendAppearances(MatchmadeSeatLoadoutV26[] views)
        {
            Publish(views);
        }

        /// <summary>Null clears every seat, as for a custom launch without appearances.</summary>
        public static void PublishFromCustomLaunch(MatchmadeSeatLoadoutV26[] seats)
        {
            Publish(seats);
        }

        public static void InstallGameplayHatResolver(Func<MatchmadeSeatLoadoutV26, int> resolver)
        {
            lock (Gate)
            {
                gameplayHatResolver = resolver;
            }
        }

        /// <summary>
        /// The gameplay hat a served loadout puts on, through the resolver the game installed;
        /// 0 (no hat) otherwise. source says which.
        /// </summary>
        public static int ResolveGameplayHatIndex(MatchmadeSeatLoadoutV26 loadout, out string source)
        {
            Func<MatchmadeSeatLoadoutV26, int> resolver;
            lock (Gate)
            {
                resolver = gameplayHatResolver;
            }
            if (!loadout.Servi)
            {
                source = "tenue-absente";
                return 0;
            }
            if (resolver == null)
            {
                source = "resolveur-absent";
                return 0;
            }
            int hat = resolver(loadout);
            if (!PlayableOnlineCustomGameSnapshot.IsHatIndexValid(hat))
            {
                source = "chapeau-hors-plage";
                return 0;
            }
            source = "tenue";
            return hat;
        }

        private static void Publish(MatchmadeSeatLoadoutV26[] seats)
        {
            lock (Gate)
            {
                publishedSeatMask = 0;
                for (int seat = 0; seat < SeatCount; seat++)
                {
                    loadouts[seat] = seats != null && seat < seats.Length ? seats[seat] : MatchmadeSeatLoadoutV26.Absent;
                    if (loadouts[seat].Servi)
                    {
                        publishedSeatMask |= (byte)(1 << seat);
                    }
                }
            }
        }
    }
}
