namespace SOLVEDEX.Net.Skeleton
{
    public static partial class OnlineSessionPolicy
    {
        /// <summary>
        /// A round counts as entered once it plays. A round seen in its intro and then ending was
        /// abandoned before its entry was observed, on either side; anything else keeps waiting
        /// (a menu or end state before the intro is the previous round's).
        /// </summary>
        public static OnlineRoundEntryVerdict ResolveRoundEntry(
            bool isServer,
            bool playing,
            bool introObserved,
            bool ended)
        {
            if (playing)
            {
                return OnlineRoundEntryVerdict.Entered;
            }
            if (ended && introObserved)
            {
                return OnlineRoundEntryVerdict.Abandoned;
            }
            return OnlineRoundEntryVerdict.Wait;
        }
    }
}
