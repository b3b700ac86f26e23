using System.Collections.Generic;

/// <summary>
/// Chains the authoritative kills of each seat the way Player.RecordKill does offline: a kill
/// within the window of the killer's previous one extends the chain, so the second kill is a
/// double, the third a triple and any later one a multi kill. Each kill event counts once, even
/// when it is delivered again.
/// </summary>
public sealed class OnlineMultiKillLedger
{
    public enum Alert : byte
    {
        None = 0,
        Double = 1,
        Triple = 2,
        Multi = 3,
    }

    private readonly int[] recentKills;
    private readonly float[] lastKillSeconds;
    private readonly float windowSeconds;
    private readonly HashSet<uint> observedEventIds = new HashSet<uint>();

    public OnlineMultiKillLedger(int seatCount, float windowSeconds)
    {
        recentKills = new int[seatCount];
        lastKillSeconds = new float[seatCount];
        this.windowSeconds = windowSeconds;
    }

    /// <summary>
    /// killerSlot and victimSlot are seats; a kill without a seated killer, a repeated event or a
    /// seat killing itself never chains.
    /// </summary>
    public Alert ObserveKill(uint eventId, int killerSlot, int victimSlot, float serverSeconds)
    {
        if (killerSlot < 0 || killerSlot >= recentKills.Length || killerSlot == victimSlot)
        {
            return Alert.None;
        }
        if (eventId != 0u && !observedEventIds.Add(eventId))
        {
            return Alert.None;
        }
        if (recentKills[killerSlot] > 0 && serverSeconds - lastKillSeconds[killerSlot] > windowSeconds)
        {
            recentKills[killerSlot] = 0;
        }
        lastKillSeconds[killerSlot] = serverSeconds;
        recentKills[killerSlot]++;
        switch (recentKills[killerSlot])
        {
            case 1:
                return Alert.None;
            case 2:
                return Alert.Double;
            case 3:
                return Alert.Triple;
            default:
                return Alert.Multi;
        }
    }

    public int RecentKills(int slot)
    {
        return slot >= 0 && slot < recentKills.Length ? recentKills[slot] : 0;
    }

    /// <summary>Streaks never carry across round or match boundaries.</summary>
    public void ResetRound()
    {
        System.Array.Clear(recentKills, 0, recentKills.Length);
        System.Array.Clear(lastKillSeconds, 0, lastKillSeconds.Length);
        observedEventIds.Clear();
    }
}
