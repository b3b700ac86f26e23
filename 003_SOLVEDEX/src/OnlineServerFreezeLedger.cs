/// <summary>
/// Gels de temps côté serveur. Chaque fin de gel ouvre une génération ; chaque siège purge une
/// fois, à la génération suivante, les mouvements mis en file pendant le gel.
/// </summary>
public sealed class OnlineServerFreezeLedger
{
    public static readonly OnlineServerFreezeLedger Shared = new OnlineServerFreezeLedger();

    private bool freezeActive;

    public uint ReleaseGeneration { get; private set; }
    public long PurgedMoves { get; private set; }

    /// <summary>Vrai au front gel actif vers gel relâché, qui ouvre une génération.</summary>
    public bool ObserveFreezeActive(bool active)
    {
        bool released = freezeActive && !active;
        freezeActive = active;
        if (released)
            ReleaseGeneration = unchecked(ReleaseGeneration + 1u);
        return released;
    }

    public bool TryTakeRelease(ref uint seenGeneration)
    {
        if (seenGeneration == ReleaseGeneration)
            return false;
        seenGeneration = ReleaseGeneration;
        return true;
    }

    public void NotePurgedMoves(int count)
    {
        if (count > 0)
            PurgedMoves += count;
    }
}
