/// <summary>
/// Defines a closed set of match awards as static instances of a sealed class whose constructor is
/// private, so no other code can create more and awards compare by reference. Each award carries a
/// Name, a Description string that MatchEndPlayer writes onto an award tile, and a Priority flag.
/// PlayableOnlineMatchAwardCatalogV19 numbers these instances by their position in its own array.
/// Five of them have no id there: MostKillsWhileTimeImmune, MostMeleeKills, MostSelfDeflections,
/// MostTimeImmuneKills and OnlyThrowKills.
/// </summary>
public sealed class MatchAward
{
    /// <summary>
    /// A new award added to this list gets no catalog id until it is also placed in
    /// PlayableOnlineMatchAwardCatalogV19. Placing it anywhere but the end of that array renumbers
    /// later ids.
    /// </summary>
    public static readonly MatchAward AccurateThrows
        = new MatchAward("AccurateThrows", "matchaward_accuratethrows", false);

    /// <summary>
    /// The third argument sets Priority. Sixteen awards pass true, among them CloseSecond,
    /// MostTeamKills and MostTimeInPlants.
    /// </summary>
    public static readonly MatchAward CloseSecond
        = new MatchAward("CloseSecond", "matchaward_closesecond", true);

    /// <summary>
    /// Name is "DoubleKills", not the field name, so code matching on Name must use that string.
    /// TripleKill likewise uses "TripleKills".
    /// </summary>
    public static readonly MatchAward DoubleKill
        = new MatchAward("DoubleKills", "matchaward_doublekill", false);

    public static readonly MatchAward GoodCatch
        = new MatchAward("GoodCatch", "matchaward_goodcatch", false);

    public static readonly MatchAward InaccurateThrows
        = new MatchAward("InaccurateThrows", "matchaward_inaccuratethrows", false);

    public static readonly MatchAward LastPlayerStanding
        = new MatchAward("LastPlayerStanding", "matchaward_lastplayerstanding", false);

    public static readonly MatchAward LeastDisarmed
        = new MatchAward("LeastDisarmed", "matchaward_leastdisarmed", false);

    public static readonly MatchAward LeastUnitsMoved
        = new MatchAward("LeastUnitsMoved", "matchaward_leastunitsmoved", false);

    public static readonly MatchAward LongestKillDistance
        = new MatchAward("LongestKillDistance", "matchaward_longestkilldistance", false);

    public static readonly MatchAward MoreTeamKillsThanKills
        = new MatchAward("MoreTeamKillsThanKills", "matchaward_moreteamkillsthankills", true);

    public static readonly MatchAward MostBamboozled
        = new MatchAward("MostBamboozled", "matchaward_mostbamboozled", false);

    public static readonly MatchAward MostBlocks
        = new MatchAward("MostBlocks", "matchaward_mostblocks", false);

    public static readonly MatchAward MostControlledKills
        = new MatchAward("MostControlledKills", "matchaward_mostcontrolledkills", true);

    public static readonly MatchAward MostDashes
        = new MatchAward("MostDashes", "matchaward_mostdashes", false);

    public static readonly MatchAward MostDashesOverHazards
        = new MatchAward("MostDashesOverHazards", "matchaward_mostdashesoverhazards", false);

    public static readonly MatchAward MostDeaths
        = new MatchAward("MostDeaths", "matchaward_mostdeaths", false);

    public static readonly MatchAward MostDisarmedByPlayers
        = new MatchAward("MostDisarmedByPlayers", "matchaward_mostdisarmedbyplayers", false);

    public static readonly MatchAward MostDiscsStolen
        = new MatchAward("MostDiscsStolen", "matchaward_mostdiscsstolen", false);

    public static readonly MatchAward MostDodges
        = new MatchAward("MostDodges", "matchaward_mostdodges", true);

    public static readonly MatchAward MostEfficient
        = new MatchAward("MostEfficient", "matchaward_mostefficient", false);

    public static readonly MatchAward MostExplosiveKills
        = new MatchAward("MostExplosiveKills", "matchaward_mostexplosivekills", false);

    public static readonly MatchAward MostExplosiveSuicides
        = new MatchAward("MostExplosiveSuicides", "matchaward_mostexplosivesuicides", true);

    public static readonly MatchAward MostFallSuicides
        = new MatchAward("MostFallSuicides", "matchaward_mostfallsuicides", false);

    public static readonly MatchAward MostFireKills
        = new MatchAward("MostFireKills", "matchaward_mostfirekills", true);

    public static readonly MatchAward MostFiresExtinguished
        = new MatchAward("MostFiresExtinguished", "matchaward_mostfiresextinguished", false);

    public static readonly MatchAward MostFlippedSwitches
        = new MatchAward("MostFlippedSwitches", "matchaward_mostflippedswitches", false);

    public static readonly MatchAward MostFrozenKills
        = new MatchAward("MostFrozenKills", "matchaward_mostfrozenkills", true);

    public static readonly MatchAward MostKills
        = new MatchAward("MostKills", "matchaward_mostkills", false);

    public static readonly MatchAward MostKillsAfterDeath
        = new MatchAward("MostKillsAfterDeath", "matchaward_mostkillsafterdeath", true);

    public static readonly MatchAward MostKillsWhileBamboozled
        = new MatchAward("MostKillsWhileBamboozled", "matchaward_mostkillswhilebamboozled", false);

    public static readonly MatchAward MostKillsWhileDisarmed
        = new MatchAward("MostKillsWhileDisarmed", "matchaward_mostkillswhiledisarmed", true);

    /// <summary>
    /// Has an empty Description, so an award tile would show no text, and it has no catalog id.
    /// </summary>
    public static readonly MatchAward MostKillsWhileTimeImmune
        = new MatchAward("MostKillsWhileTimeImmune", string.Empty, false);

    /// <summary>
    /// Has an empty Description and no catalog id.
    /// </summary>
    public static readonly MatchAward MostMeleeKills
        = new MatchAward("MostMeleeKills", string.Empty, false);

    public static readonly MatchAward MostOnFire
        = new MatchAward("MostOnFire", "matchaward_mostonfire", false);

    public static readonly MatchAward MostOrbitalThrows
        = new MatchAward("MostOrbitalThrows", "matchaward_mostorbitalthrows", false);

    public static readonly MatchAward MostOutOfBoundsSuicides
        = new MatchAward("MostOutOfBoundsSuicides", "matchaward_mostoutofboundssuicides", false);

    public static readonly MatchAward MostPlayersDisarmed
        = new MatchAward("MostPlayersDisarmed", "matchaward_mostplayersdisarmed", false);

    public static readonly MatchAward MostPowerupsCollected
        = new MatchAward("MostPowerupsCollected", "matchaward_mostpowerupscollected", false);

    public static readonly MatchAward MostPushes
        = new MatchAward("MostPushes", "matchaward_mostpushes", false);

    public static readonly MatchAward MostPushKills
        = new MatchAward("MostPushKills", "matchaward_mostpushkills", false);

    /// <summary>
    /// Has an empty Description and no catalog id.
    /// </summary>
    public static readonly MatchAward MostSelfDeflections
        = new MatchAward("MostSelfDeflections", string.Empty, false);

    public static readonly MatchAward MostSpin
        = new MatchAward("MostSpin", "matchaward_mostspin", false);

    public static readonly MatchAward MostSquishDeaths
        = new MatchAward("MostSquishDeaths", "matchaward_mostsquishdeaths", false);

    public static readonly MatchAward MostSquishKills
        = new MatchAward("MostSquishKills", "matchaward_mostsquishkills", true);

    public static readonly MatchAward MostTeamDeaths
        = new MatchAward("MostTeamDeaths", "matchaward_mostteamdeaths", true);

    public static readonly MatchAward MostTeamKills
        = new MatchAward("MostTeamKills", "matchaward_mostteamkills", true);

    public static readonly MatchAward MostTeleportDeaths
        = new MatchAward("MostTeleportDeaths", "matchaward_mostteleportdeaths", true);

    public static readonly MatchAward MostTeleportKills
        = new MatchAward("MostTeleportKills", "matchaward_mostteleportkills", true);

    public static readonly MatchAward MostThrowKills
        = new MatchAward("MostThrowKills", "matchaward_mostthrowkills", false);

    public static readonly MatchAward MostTimeAiming
        = new MatchAward("MostTimeAiming", "matchaward_mosttimeaiming", false);

    public static readonly MatchAward MostTimeDisguised
        = new MatchAward("MostTimeDisguised", "matchaward_mosttimedisguised", true);

    /// <summary>
    /// Has an empty Description and no catalog id.
    /// </summary>
    public static readonly MatchAward MostTimeImmuneKills
        = new MatchAward("MostTimeImmuneKills", string.Empty, false);

    public static readonly MatchAward MostTimeHoldingGoldenDisc
        = new MatchAward("MostTimeHoldingGoldenDisc", "matchaward_mosttimeholdinggoldendisc", false);

    public static readonly MatchAward MostTimeInPlants
        = new MatchAward("MostTimeInPlants", "matchaward_mosttimeinplants", true);

    public static readonly MatchAward MostTimeOutOfBounds
        = new MatchAward("MostTimeOutOfBounds", "matchaward_mosttimeoutofbounds", false);

    public static readonly MatchAward MostTimeSlimed
        = new MatchAward("MostTimeSlimed", "matchaward_mosttimeslimed", false);

    public static readonly MatchAward MostUnarmed
        = new MatchAward("MostUnsarmed", "matchaward_mostunarmed", false);

    public static readonly MatchAward MostUnitsMoved
        = new MatchAward("MostUnitsMoved", "matchaward_mostunitsmoved", false);

    public static readonly MatchAward NeedlessViolence
        = new MatchAward("NeedlessViolence", "matchaward_needlessviolence", false);

    /// <summary>
    /// Is an ordinary instance with its own Description, not null. The catalog gives it id 56,
    /// while id 0 stands for no award at all.
    /// </summary>
    public static readonly MatchAward NoAward
        = new MatchAward("NoAward", "matchaward_noaward", false);

    public static readonly MatchAward NoDashes
        = new MatchAward("NoDashes", "matchaward_nodashes", false);

    public static readonly MatchAward NoKills
        = new MatchAward("NoKills", "matchaward_nokills", false);

    public static readonly MatchAward OnlyMeleeKills
        = new MatchAward("OnlyMeleeKills", "matchaward_onlymeleekills", false);

    /// <summary>
    /// Has a Description but, unlike OnlyMeleeKills, no catalog id.
    /// </summary>
    public static readonly MatchAward OnlyThrowKills
        = new MatchAward("OnlyThrowKills", "matchaward_onlythrowkills", false);

    public static readonly MatchAward Pacifist
        = new MatchAward("Pacifist", "matchaward_pacifist", false);

    public static readonly MatchAward ShortestKillDistance
        = new MatchAward("ShortestKillDistance", "matchaward_shortestkilldistance", false);

    public static readonly MatchAward Swordsmanship
        = new MatchAward("Swordsmanship", "matchaward_swordsmanship", false);

    public static readonly MatchAward TripleKill
        = new MatchAward("TripleKills", "matchaward_triplekill", false);

    /// <summary>
    /// Is set once by the constructor and is not always equal to the field name.
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// Holds the text placed on award tiles: a matchaward_ string, or empty for four awards.
    /// </summary>
    public readonly string Description;

    /// <summary>
    /// Defaults to false when the argument is omitted, but every instance above passes it
    /// explicitly.
    /// </summary>
    public readonly bool Priority;

    /// <summary>
    /// Being private makes the static fields above the only instances, and all three fields are
    /// fixed once construction finishes.
    /// </summary>
    private MatchAward(
        string name,
        string description,
        bool priority = false)
    {
        this.Name = name;
        this.Description = description;
        this.Priority = priority;
    }
}
