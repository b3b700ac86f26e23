/*
 * Declares the game-wide enums for characters, cosmetics, creature looks, particle effects,
 * powerups, match options and input profiles, plus CreatureMotionInput, a plain record of motion
 * values. Some enums use explicit bit values and some leave gaps. CosmeticPlacementKind and
 * VictoryCondition give several names to one value. Code must therefore not treat these values as
 * dense, unique or free to reorder.
 */
using SOLVEDEX.Recompenses;
using SOLVEDEX.UI2;
using UnityEngine;

public enum ButtonTypes
{
    NotDefined = 0,
    Previous = 1,
    Next = 2,
}

public enum CameraInputProfile
{
    Automatic = 0,
    Dynamic = 1,
    Comfort = 2,
    ProfessionalZoomOut = 3,
}

/// <summary>
/// Each named value is a single distinct bit, up to Lori at 1 &lt;&lt; 30, the highest bit below an
/// int's sign bit. A set of characters fits in one int, but without [Flags], ToString prints a bare
/// number for a combined value.
/// </summary>
public enum CharacterType
{
    None = 0,
    Violo = 1,
    Noyo = 2,
    Ziggy = 4,
    Blanco = 8,
    Rayo = 16,
    Ringo = 32,
    Moka = 64,
    Frosti = 128,
    Rosco = 256,
    Migo = 512,
    Fano = 1024,
    Roulo = 2048,
    Stacko = 4096,
    Fuego = 8192,
    Slurpo = 16384,
    Punko = 32768,
    Perlo = 65536,
    Croc = 131072,
    Koko = 262144,
    Bloub = 524288,
    Pompon = 1048576,
    Duetto = 2097152,
    Pico = 4194304,
    Boro = 8388608,
    Salsa = 16777216,
    Mochi = 33554432,
    Taro = 67108864,
    Vega = 134217728,
    Fizz = 268435456,
    Chapo = 536870912,
    Lori = 1073741824,
}

/// <summary>
/// Hat, Head and CrownHeadwear equal Chapeau, and Face and FrontBordDecor equal Lunettes. A switch
/// cannot list two names of one value as separate cases, and ToString on such a value may return
/// any of its names. The value 3 has no name.
/// </summary>
public enum CosmeticPlacementKind
{
    Chapeau = 0,
    Lunettes = 1,
    Chaussures = 2,
    /// <summary>Mouth pieces have no slot of their own yet.</summary>
    Mouth = 4,

    // Other names the callers use for the same categories: a crown-mounted hat is a hat, a
    // faceplate sits on the face like glasses.
    Hat = Chapeau,
    Head = Chapeau,
    CrownHeadwear = Chapeau,
    Face = Lunettes,
    FrontBordDecor = Lunettes,
}

/// <summary>
/// This and the other internal Creature enums take implicit values from zero in declaration order,
/// so adding a name in the middle renumbers the names after it.
/// </summary>
internal enum CreatureBrowStyle
{
    None,
    Cute,
    Angry,
    Sad,
    Determined
}

public struct CreatureMotionInput
{
    public Vector2 planarVelocity;
    public float maxSpeed;
    public bool isDashing;
    public bool isCarryingWeapon;
    public Vector2 aimDirection;
}

internal enum CreatureMouthStyle
{
    None,
    Smile,
    Open,
    Beak,
    Fangs,
    Grumpy
}

internal enum CreaturePatternKind
{
    BellyGradient,
    Spots,
    Stripes,
    Mask,
    Socks,
    Muzzle,
    FrontPanel,
    EyeDisc,
    TailTip,
    TailRings,
    EyeMask
}

internal enum CreaturePrimKind
{
    Sphere,
    Capsule,
    Cone
}

internal enum CreaturePupilStyle
{
    Dot,
    Big,
    Slit
}

internal enum CreatureSkinDetail
{
    None,
    Scales,
    Fur,
    Rocky,
    Jelly
}

/// <summary>
/// Unity stores a serialised enum as its int value, so these numbers must stay fixed once assets
/// refer to them.
/// </summary>
[System.Serializable]
public enum DownloadableContentID
{
    None = 0,
    FreshFlavorsPack = 1,
    JustDessertsPack = 2,
}

/// <summary>
/// content to evil take implicit values 0 to 17, and idle and blink jump to 98 and 99, so 18 to 97
/// have no name; inserting a name before evil shifts the ones after it.
/// </summary>
public enum FacialExpression
{
    content,
    aggressive,
    panic,
    hurt,
    bamboozled,
    focus,
    happy,
    worried,
    retrieving,
    dead,
    sad,
    blinkcontent,
    blinksad,
    blinkggressive,
    shocked,
    blinkshocked,
    enraged,
    evil,

    idle = 98,
    blink = 99,
}

public enum HatType
{
    None = 0,
    Crown = 1,
    Chef = 2,
    Bow = 3,
    Bamboo = 4,
    Glasses = 5,
    Antlers = 6,
    Aviators = 7,
    CatEars = 8,
    Halo = 9,
    HardHat = 10,
    Snorkel = 11,
    StrawBoater = 12,
    TopHat = 13,
    Witch = 14,
    Wizard = 15,
    Party = 16,
    BirdsNest = 17,
    Fez = 18,
    Flower = 19,
    Fork = 20,
    Graduation = 21,
    KoreanGat = 22,
    RomanHelmet = 23,
    Saucepan = 24,
    Sombrero = 25,
    Viking = 26,
    BikeHelmetBlue = 27,
    BikeHelmetPink = 28,
    BaseballCapGreen = 29,
    BaseballCapBlue = 30,
    Captain = 31,
    Pirate = 32,
    Beanie = 33,
    Lemon = 34,
    Cherry = 35,
    Horns = 36,
    BatWings = 37,
}

public enum HideAndSeekAttempts
{
    Few = 0,
    Normal = 1,
    Unlimited = 2,
}

public enum HideAndSeekHideTime
{
    Short = 0,
    Medium = 1,
    Long = 2,
}

public enum HideAndSeekTimeLimit
{
    Short = 0,
    Medium = 1,
    Long = 2,
}

public enum MatchLength
{
    Short = 0,
    Medium = 1,
    Long = 2,
}

public enum PFXColor
{
    None = 0,
    Dust = 1,
    Water = 2,
}

public enum PFXType
{
    None = 0,
    DiscSpawn = 1,
    SpawnBurst = 2,
    GroundSlam = 3,
    ShieldPop = 4,
    Debris = 5,
    Splash = 6,
    Splatter = 7,
    OOBBurst = 8,
    FireBurst = 9,
    Disarm = 10,
    LeafBurst = 11,
    WaterBubbles = 12,
    /// <summary>
    /// Values 13 and 18 are skipped, so these numbers cannot serve as a dense array index.
    /// </summary>
    SteamBurst = 14,
    CrateSmash = 15,
    Sink = 16,
    SplashMini = 17,
    CloudPuff = 19,
    CloudPuffMini = 20,
    DiscFloatingOnWater = 21,
    DiscFloatingOnClouds = 22,
    SparkleBurst = 23,
    Teleport = 24,
    Explosion = 25,
    ExplosionDebris = 26,
    ExplosionMini = 27,
    ExplosionFire = 28,
    ExplosionFreeze = 29,
    ExplosionFreezeMini = 30,
    TeleportExit = 31,
    DiscTrail = 32,
    DecoyPuff = 33,
    TileSplash = 34,
    TileSplashMedium = 35,
    TileSplashLarge = 36,
    RevealHider = 37,
    CorpseDust = 38,
    PlopIce = 39,
    ExplosionIce = 40,
    ColourSmallExplosionGrey = 41,
    WhiteSmallExplosion = 42,
}

public enum PlayerType
{
    Human = 0,
    Bot = 1,
}

public enum PowerupSpawnFrequency
{
    Slow = 0,
    Normal = 1,
    Fast = 2,
}

/// <summary>
/// Combine values with | and test them with &amp;; MoveFaster starts at 2, so the bit value 1 has
/// no name, and None (0) means no bit is set.
/// </summary>
[System.Flags]
public enum PowerupType
{
    None = 0,
    MoveFaster = 2,
    DashThroughWalls = 4,
    ReverseInputs = 8,
    Shield = 16,
    ExplosiveDisc = 32,
    MultiDisc = 64,
    TeleportDisc = 128,
    FireDisc = 256,
    ExtraDisc = 512,
    SlimeDisc = 1024,
    Disguise = 2048,
    TimeImmune = 4096,
    ControlledDisc = 8192,
    ShrinkingBounds = 16384,
    Decoy = 32768,
    BankShot = 65536,
    OverdriveDisc = 131072,
    MobileRecall = 262144,
    RescueSpecialist = 524288,
    PhaseDisc = 1048576,
    WideSlash = 2097152,
}

public enum SemanticAimSource
{
    Legacy = 0,
    Mouse = 1,
    RightStick = 2,
    Touch = 3,
}

public enum UrpShadowAdaptivityState
{
    Adapt = 0,
    Hold = 1,
    Restore = 2,
    Gameplay = 3,
    Menu = 4,
    Paused = 5,
}

public enum VictoryCondition
{
    Kills = 0,
    Survival = 1,

    // Names the golden-disc code gives to Kills: only Kills and Survival can be selected.
    MostPoints = Kills,
    /// <summary>
    /// Parsing "MostPoints" or "FSFD" yields Kills, and Enum.GetValues returns the value 0 once for
    /// each of its three names.
    /// </summary>
    FSFD = Kills,
}
