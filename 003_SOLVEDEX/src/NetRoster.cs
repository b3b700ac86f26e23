using System;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

// NetRoster is the host→client seat contract. A client must NOT roll for
// itself: every seat field that would otherwise come out of a local random
// draw is taken from the host's roster, and online random draws come from
// streams seeded by the host-authored round seed. Seat.networkDriven selects
// this path.
public static class NetRoster
{
    public struct Seat
    {
        public int playerID;
        public int team;
        public PlayerType playerType;
        public int rewiredID;
        public Character character;

        // The effective hat for this seat.
        public HatType equippedHat;

        public MatchmadeSeatLoadoutV26 loadout;
        public bool overrideEquippedHat;
        public bool networkDriven;
    }

    // Seats waiting to be spawned.
    public static System.Collections.Generic.List<Seat> Pending;

    // Level chosen by the host so every peer runs the same one; null leaves
    // the local pick in place.
    public static string ForcedLevelPath;

    // Fixed mixes keep the spawn and team streams independent even though
    // all three come from the same host-authored round seed.
    private const uint SpawnSeedMix = 0x9E3779B9u;
    private const uint TeamSeedMix = 0x85EBCA6Bu;

    // The host-authored round seed and the three streams derived from it.
    // Authority and spectator peers start from the same RoundRandom,
    // SpawnRandom and TeamRandom state. Offline play uses UnityEngine.Random.
    public static PlayableOnlineRoundRandomV15 RoundRandom { get; private set; }
    public static PlayableOnlineRoundRandomV15 SpawnRandom { get; private set; }
    public static PlayableOnlineRoundRandomV15 TeamRandom { get; private set; }
    public static uint RoundSeed { get; private set; }
    public static bool HasRoundSeed { get; private set; }

    /// <summary>
    /// All three streams are rebuilt together from one seed, so every peer that installs the same
    /// seed draws the same sequence from each stream. A second call restarts all of them.
    /// </summary>
    public static void InstallRoundSeed(uint roundSeed)
    {
        // Every online draw reads this stream, so host and clients stay in step only while they
        // make the same draws in the same order.
        RoundRandom = new PlayableOnlineRoundRandomV15(roundSeed);
        SpawnRandom = new PlayableOnlineRoundRandomV15(
            unchecked(roundSeed ^ SpawnSeedMix));
        TeamRandom = new PlayableOnlineRoundRandomV15(
            unchecked(roundSeed ^ TeamSeedMix));
        // HasRoundSeed is set only here and never cleared by the code shown.
        RoundSeed = roundSeed;
        HasRoundSeed = true;
    }

    public static bool RoundPercentageTrue(float probability)
    {
        // Local play keeps Chance.PercentageTrue; online play draws from the
        // host-seeded round stream so host and client agree.
        if (!NetMode.PlayableOnline)
            return Chance.PercentageTrue(probability);

        return RequireRoundRandom().PercentageTrue(probability);
    }

    public static int RoundRange(int minimumInclusive, int maximumExclusive)
    {
        // Offline play uses the engine's random numbers and never touches the seeded streams, so
        // no seed is needed offline.
        if (!NetMode.PlayableOnline)
            return UnityEngine.Random.Range(minimumInclusive, maximumExclusive);
        return RequireRoundRandom().Range(minimumInclusive, maximumExclusive);
    }

    public static int SpawnRange(int minimumInclusive, int maximumExclusive)
    {
        if (!NetMode.PlayableOnline)
            return UnityEngine.Random.Range(minimumInclusive, maximumExclusive);
        // Spawn draws use their own stream, so extra spawn rolls do not shift round or team
        // results.
        return RequireSpawnRandom().Range(minimumInclusive, maximumExclusive);
    }

    /// <summary>
    /// Unlike the int overload, both bounds here are inclusive.
    /// </summary>
    public static float RoundRange(float minimumInclusive, float maximumInclusive)
    {
        if (!NetMode.PlayableOnline)
            return UnityEngine.Random.Range(minimumInclusive, maximumInclusive);
        return RequireRoundRandom().Range(minimumInclusive, maximumInclusive);
    }

    public static float RoundValue()
    {
        if (!NetMode.PlayableOnline)
            return UnityEngine.Random.value;
        return RequireRoundRandom().Value();
    }

    // Draws from the team stream when online.
    public static int TeamRange(int minimumInclusive, int maximumExclusive)
    {
        if (!NetMode.PlayableOnline)
            return UnityEngine.Random.Range(minimumInclusive, maximumExclusive);
        return RequireTeamRandom().Range(minimumInclusive, maximumExclusive);
    }

    private static PlayableOnlineRoundRandomV15 RequireRoundRandom()
    {
        // Drawing online before InstallRoundSeed throws instead of rolling locally, since a local
        // roll would let the client drift from the host.
        if (RoundRandom == null) throw new System.InvalidOperationException("online-round-seed-missing");
        return RoundRandom;
    }

    private static PlayableOnlineRoundRandomV15 RequireTeamRandom()
    {
        if (TeamRandom == null) throw new System.InvalidOperationException("online-team-seed-missing");
        return TeamRandom;
    }

    private static PlayableOnlineRoundRandomV15 RequireSpawnRandom()
    {
        if (SpawnRandom == null)
            throw new System.InvalidOperationException("online-spawn-seed-missing");
        return SpawnRandom;
    }
}
