/*
 * Holds per-player match statistics as plain serializable fields with no behaviour of its own;
 * other code updates them. Counts are ints, while durations, distances and angles are floats, as
 * are three kill tallies. PlayerInput reads Dashes, Attacks, Throws, Teleports and TimeRetrieving
 * to decide whether tutorial and teleport hints still appear.
 */
using UnityEngine.InputSystem;

[System.Serializable]
public class PlayerMetadata
{
    public float MoveDistance;
    public int Dashes;
    public int Attacks;
    public int Throws;
    public int Pushes;
    public float TimeAiming;
    /// <summary>
    /// PlayerInput stops offering retrieval and controlled-disc hints once this reaches 10.
    /// </summary>
    public float TimeRetrieving;
    public float TimeControllingDisc;
    public float SpinAngle;
    public int OrbitalThrows;
    public int FlippedSwitches;
    public int Teleports;

    public int MeleeKills;
    public int ThrowKills;
    public int ExplosiveKills;
    public int PushKills;
    public int TeleportKills;
    public int FireKills;
    public int TeamKills;
    public int DoubleKills;
    public int TripleKills;
    public int MultiKills;
    public int SquishKills;
    public int FrozenKills;
    public int TimeImmuneKills;
    public int ControlledKills;
    public float LongestKillDistance;
    public float KillsAfterDeath;
    public float KillsWhileBamboozled;
    public float KillsWhileDisarmed;
    public int KillsWhileTimeImmune;
    public int TotalKills;
    public int FinalScore;

    public int Blocks;
    public int Deflections;
    public int SelfDeflections;
    public int Dodges;
    public int DashesOverHazards;
    public int FiresExtinguished;

    public int Deaths;
    public int TeleportDeaths;
    public int SquishDeaths;
    public int FallSuicides;
    public int ExplosiveSuicides;
    public int OutOfBoundsSuicides;
    public float TimeInPlants;
    public float TimeOutOfBounds;
    public float TimeDisguised;
    public int LastPlayerStanding;
    public int TeamDeaths;
    public int DiscsCaught;
    public int PowerupsCollected;
    public int DiscsStolen;
    public float TimeDisarmed;
    public float TimeBamboozled;
    public float TimeSlimed;
    public float TimeOnFire;
    public float TimeHoldingGoldenDisc;
    public int PlayersDisarmed;
    public int DisarmedByPlayers;
    public int DecoysSpawned;
    public int EnemyDecoysKilled;
    public int MyDecoysKilled;
}
