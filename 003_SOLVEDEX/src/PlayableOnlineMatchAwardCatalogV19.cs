/// <summary>
/// Maps MatchAward instances to one-byte ids and back, where an id is a position in AwardsById.
/// TryGetId scans ids 1 to 63 comparing by reference, and TryGetAward range-checks an id and then
/// reads the array. Both report failure through their bool result, leaving id 0 or a null award.
/// </summary>
public static class PlayableOnlineMatchAwardCatalogV19
{
    /// <summary>
    /// Never maps to an award, because AwardsById[0] is null and both lookups reject it.
    /// </summary>
    public const byte EmptyId = 0;

    public const byte FirstAwardId = 1;

    /// <summary>
    /// Must equal AwardsById.Length minus 1, which gives 64 entries and ids 0 to 63. If the array
    /// grows without raising this, the new entries cannot be reached.
    /// </summary>
    public const byte LastAwardId = 63;

    /// <summary>
    /// Array position is the id, so id 3 is DoubleKill and id 63 is TripleKill. Inserting or
    /// reordering an entry renumbers every award after it.
    /// </summary>
    private static readonly MatchAward[] AwardsById =
    {
        null,
        MatchAward.AccurateThrows,
        MatchAward.CloseSecond,
        MatchAward.DoubleKill,
        MatchAward.GoodCatch,
        MatchAward.InaccurateThrows,
        MatchAward.LastPlayerStanding,
        MatchAward.LeastDisarmed,
        MatchAward.LeastUnitsMoved,
        MatchAward.LongestKillDistance,
        MatchAward.MoreTeamKillsThanKills,
        MatchAward.MostBamboozled,
        MatchAward.MostBlocks,
        MatchAward.MostControlledKills,
        MatchAward.MostDashes,
        MatchAward.MostDashesOverHazards,
        MatchAward.MostDeaths,
        MatchAward.MostDisarmedByPlayers,
        MatchAward.MostDiscsStolen,
        MatchAward.MostDodges,
        MatchAward.MostEfficient,
        MatchAward.MostExplosiveKills,
        MatchAward.MostExplosiveSuicides,
        MatchAward.MostFallSuicides,
        MatchAward.MostFireKills,
        MatchAward.MostFiresExtinguished,
        MatchAward.MostFlippedSwitches,
        MatchAward.MostFrozenKills,
        MatchAward.MostKills,
        MatchAward.MostKillsAfterDeath,
        MatchAward.MostKillsWhileBamboozled,
        MatchAward.MostKillsWhileDisarmed,
        MatchAward.MostOnFire,
        MatchAward.MostOrbitalThrows,
        MatchAward.MostOutOfBoundsSuicides,
        MatchAward.MostPlayersDisarmed,
        MatchAward.MostPowerupsCollected,
        MatchAward.MostPushes,
        MatchAward.MostPushKills,
        MatchAward.MostSpin,
        MatchAward.MostSquishDeaths,
        MatchAward.MostSquishKills,
        MatchAward.MostTeamDeaths,
        MatchAward.MostTeamKills,
        MatchAward.MostTeleportDeaths,
        MatchAward.MostTeleportKills,
        MatchAward.MostThrowKills,
        MatchAward.MostTimeAiming,
        MatchAward.MostTimeDisguised,
        MatchAward.MostTimeHoldingGoldenDisc,
        MatchAward.MostTimeInPlants,
        MatchAward.MostTimeOutOfBounds,
        MatchAward.MostTimeSlimed,
        MatchAward.MostUnarmed,
        MatchAward.MostUnitsMoved,
        MatchAward.NeedlessViolence,
        MatchAward.NoAward,
        MatchAward.NoDashes,
        MatchAward.NoKills,
        MatchAward.OnlyMeleeKills,
        MatchAward.Pacifist,
        MatchAward.ShortestKillDistance,
        MatchAward.Swordsmanship,
        MatchAward.TripleKill,
    };

    public static bool TryGetId(MatchAward award, out byte id)
    {
        id = EmptyId;

        if (award == null)
        {
            return false;
        }

        // This linear search returns at the first reference match, so an award listed twice would
        // always get its lower id.
        for (int index = FirstAwardId; index <= LastAwardId; index++)
        {
            if (ReferenceEquals(PlayableOnlineMatchAwardCatalogV19.AwardsById[index], award))
            {
                id = (byte)index;
                return true;
            }
        }

        return false;
    }

    public static bool TryGetAward(byte id, out MatchAward award)
    {
        award = null;

        // For example, ids 0 and 64 fail here, while id 3 yields DoubleKill.
        if (id < FirstAwardId || id > LastAwardId)
        {
            return false;
        }

        award = PlayableOnlineMatchAwardCatalogV19.AwardsById[id];
        // Only index 0 holds null, and the range check already excludes it, so any in-range id
        // succeeds.
        return award != null;
    }
}
