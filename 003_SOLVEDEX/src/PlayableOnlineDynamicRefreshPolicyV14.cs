using System;

/// <summary>
/// How the dynamic world registry (moving floors and other driven bodies) is refreshed on the
/// wire (protocol 14): each authoritative snapshot carries the next states of the registry in
/// turn, at most StatesPerEmission of them, so the whole registry is covered every
/// CoverageEmissionCount snapshots.
/// </summary>
public static class PlayableOnlineDynamicRefreshPolicyV14
{
    public const int StatesPerEmission = 2;

    /// <summary>States one snapshot carries for a registry of this size: 5 gives 2, 1 gives 1.</summary>
    public static int StateCountForEmission(int registrySize)
    {
        return registrySize <= 0 ? 0 : Math.Min(registrySize, StatesPerEmission);
    }

    /// <summary>Snapshots needed to refresh every entry once: 5 entries give 3.</summary>
    public static int CoverageEmissionCount(int registrySize)
    {
        return registrySize <= 0 ? 0 : (registrySize + StatesPerEmission - 1) / StatesPerEmission;
    }
}
