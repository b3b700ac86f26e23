/// <summary>
/// Ordering rule of the snapshot stream since protocol 13: a snapshot is taken only when its
/// sequence is strictly after the last one accepted. The server never wraps the sequence (it
/// stops the match before), so the order is the plain order of the numbers.
/// </summary>
public static class PlayableOnlineSnapshotProtocolV13
{
    public static bool IsStrictlyAfter(uint sequence, uint lastSequence)
    {
        return sequence > lastSequence;
    }
}
