/// <summary>SplitMix64 — générateur déterministe entier pur, sans GC.
/// Bit-identique entre builds (pas de Random.Range/Mathf.Sin — impl-defined).</summary>
public struct SplitMix64
{
    private ulong state;

    public SplitMix64(ulong seed)
    {
        state = seed;
    }

    public ulong NextULong()
    {
        state += 0x9e3779b97f4a7c15UL;
        ulong z = state;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }

    /// <summary>Retourne un float dans [0.0f, 1.0f).</summary>
    public float NextFloat()
    {
        // The top 24 bits fit a float mantissa exactly, so the largest result is (2^24 - 1) /
        // 2^24, just under 1.
        return (float)(NextULong() >> 40) * (1.0f / (1u << 24));
    }

    public float Range(float minInclusive, float maxExclusive)
    {
        // With max below min, results fall in (max, min].
        return minInclusive + NextFloat() * (maxExclusive - minInclusive);
    }

    public int Range(int minInclusive, int maxExclusive)
    {
        // An empty or reversed range returns min without advancing the state.
        if (maxExclusive <= minInclusive)
        {
            return minInclusive;
        }
        // The result lies in [min, max); Range(3, 7) gives 3 + x % 4.
        return minInclusive + (int)(NextULong() % (ulong)(long)(maxExclusive - minInclusive));
    }

    public bool Chance(float probability)
    {
        return NextFloat() < probability;
    }

    /// <summary>Fork un flux indépendant déterministe à partir d'un stream ID,
    /// sans avancer l'état courant.</summary>
    public SplitMix64 Fork(ulong streamId)
    {
        // The peek leaves the state unchanged, so forking twice with the same streamId before any
        // draw gives the same stream.
        return new SplitMix64(NextULongPeek() ^ (streamId * 15485907386658061715UL));
    }

    private ulong NextULongPeek()
    {
        // peek sans avancer state
        ulong s = state + 0x9e3779b97f4a7c15UL;
        ulong z = s;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }
}
