using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The team table captured when the online match starts, from the custom game the session was
/// launched with. It stays frozen for the whole match, whatever the local settings or the game's
/// autobalancer say, and is cleared when the runtime goes away. Team 0 means no team.
/// </summary>
public static class OnlineFrozenTeams
{
    private static readonly int[] teamAssignments = new int[PlayableOnlineCustomGameSnapshot.SeatCount];

    public static bool IsPublished { get; private set; }

    /// <summary>0 for free-for-all.</summary>
    public static int TeamCount { get; private set; }

    public static void Publish(PlayableOnlineCustomGameSnapshot customGame)
    {
        if (customGame == null)
        {
            Clear();
            return;
        }
        TeamCount = customGame.TeamCount;
        for (int seat = 0; seat < teamAssignments.Length; seat++)
        {
            teamAssignments[seat] = customGame.GetTeamAssignment(seat);
        }
        IsPublished = true;
    }

    /// <summary>Seats outside 0..5, or nothing published, give team 0.</summary>
    public static int GetTeamAssignment(int seat)
    {
        if (!IsPublished || seat < 0 || seat >= teamAssignments.Length)
        {
            return 0;
        }
        return teamAssignments[seat];
    }

    public static void Clear()
    {
        IsPublished = false;
        TeamCount = 0;
        System.Array.Clear(teamAssignments, 0, teamAssignments.Length);
    }
}
