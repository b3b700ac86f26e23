/// <summary>
/// Match-end ranks from the seats' net scores: the best score ranks 1, and equal scores share a
/// rank, so scores 7, 7, 3 give ranks 1, 1, 3.
/// </summary>
public static class OnlineMatchRankPolicy
{
    public static int[] RanksFromNetScores(int[] scores)
    {
        int[] ranks = new int[scores.Length];
        for (int seat = 0; seat < scores.Length; seat++)
        {
            int better = 0;
            for (int other = 0; other < scores.Length; other++)
            {
                if (scores[other] > scores[seat]) better++;
            }
            ranks[seat] = better + 1;
        }
        return ranks;
    }
}
