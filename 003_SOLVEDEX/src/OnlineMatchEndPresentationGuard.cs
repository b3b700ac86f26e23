/// <summary>
/// The match-end screen must crown the server's winner. A winner tied at the top (the tie was
/// settled by the tiebreaker) keeps rank 1 and the seats tied with it drop to rank 2; a winner
/// that does not rank first refuses the presentation.
/// </summary>
public static class OnlineMatchEndPresentationGuard
{
    public static bool TryEnsureAuthoritativeWinnerHasFirstRank(int[] ranks, int winnerSeat)
    {
        if (ranks == null || winnerSeat < 0 || winnerSeat >= ranks.Length || ranks[winnerSeat] != 1)
        {
            return false;
        }
        for (int seat = 0; seat < ranks.Length; seat++)
        {
            if (seat != winnerSeat && ranks[seat] == 1)
            {
                ranks[seat] = 2;
            }
        }
        return true;
    }
}
