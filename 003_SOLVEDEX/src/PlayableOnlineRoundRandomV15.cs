/// <summary>
/// Flux pseudo-aléatoire d'une manche, tiré de la graine de l'hôte (xorshift32) : deux pairs qui
/// installent la même graine tirent la même suite. Une graine nulle est remplacée par une constante
/// fixe, l'état nul étant stérile.
/// </summary>
public sealed class PlayableOnlineRoundRandomV15
{
    private const uint ZeroSeedReplacement = 0x9E3779B9u;

    private uint state;

    public PlayableOnlineRoundRandomV15(uint seed)
    {
        state = seed == 0u ? ZeroSeedReplacement : seed;
    }

    public uint NextUInt()
    {
        uint x = state;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        state = x;
        return x;
    }

    /// <summary>Dans [0, 1], bornes comprises.</summary>
    public float Value()
    {
        return (NextUInt() >> 8) / (float)0xFFFFFF;
    }

    /// <summary>Borne haute exclue; une plage vide rend la borne basse.</summary>
    public int Range(int minimumInclusive, int maximumExclusive)
    {
        if (maximumExclusive <= minimumInclusive)
            return minimumInclusive;
        ulong span = (ulong)((long)maximumExclusive - minimumInclusive);
        return (int)(minimumInclusive + (long)(NextUInt() % span));
    }

    /// <summary>Les deux bornes comprises.</summary>
    public float Range(float minimumInclusive, float maximumInclusive)
    {
        return minimumInclusive + (maximumInclusive - minimumInclusive) * Value();
    }

    /// <summary>Vrai avec la probabilité donnée en pour cent (50 : une fois sur deux).</summary>
    public bool PercentageTrue(float percentage)
    {
        return Value() * 100f < percentage;
    }
}
