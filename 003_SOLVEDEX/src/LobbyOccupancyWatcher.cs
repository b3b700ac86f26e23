using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Suit l'occupation du salon vue par ce client. Un invité qui a partagé le salon et s'y retrouve
/// seul a perdu sa partie : le salon orphelin est clos. L'hôte garde son salon ouvert.
/// </summary>
public sealed class LobbyOccupancyWatcher
{
    public int PeakOccupiedSlots { get; private set; }
    public int OccupiedSlots { get; private set; }

    /// <summary>Vrai quand le salon, partagé jusqu'ici, ne compte plus que ce siège.</summary>
    public bool ObserveOccupancy(byte occupiedMask)
    {
        OccupiedSlots = OnlineSessionPolicy.CountOccupiedSlots(occupiedMask);
        if (OccupiedSlots > PeakOccupiedSlots)
            PeakOccupiedSlots = OccupiedSlots;
        return PeakOccupiedSlots >= 2 && OccupiedSlots <= 1;
    }

    public static bool ShouldEndOrphanedLobby(bool isHost, bool leftAlone)
    {
        return !isHost && leftAlone;
    }

    public void Reset()
    {
        PeakOccupiedSlots = 0;
        OccupiedSlots = 0;
    }
}
