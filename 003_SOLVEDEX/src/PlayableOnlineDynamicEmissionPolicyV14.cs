/// <summary>
/// Copies the next states of the dynamic registry for one snapshot (protocol 14), in turn from the
/// peer's cursor: as many as PlayableOnlineDynamicRefreshPolicyV14 gives for the registry size.
/// An invalid state is skipped (counted, the first named) and the next one taken; at most one lap
/// of the registry is looked at.
/// </summary>
public static class PlayableOnlineDynamicEmissionPolicyV14
{
    public static bool TryCopyNextFrame(PlayableOnlineDynamicStateWireV14[] registry, int registryCount,
        int cursor, PlayableOnlineDynamicStateWireV14[] destination, out int emitted, out int nextCursor,
        out int skipped, out int invalidSourceIndex)
    {
        emitted = 0;
        nextCursor = 0;
        skipped = 0;
        invalidSourceIndex = -1;
        if (registryCount < 0 || (registryCount > 0 && (registry == null || registry.Length < registryCount)))
            return false;
        if (registryCount == 0) return true;
        int wanted = PlayableOnlineDynamicRefreshPolicyV14.StateCountForEmission(registryCount);
        if (destination == null || destination.Length < wanted) return false;
        int index = cursor >= 0 && cursor < registryCount ? cursor : 0;
        for (int looked = 0; looked < registryCount && emitted < wanted; looked++)
        {
            if (PlayableOnlineDynamicFrameProtocolV14.IsValidState(ref registry[index], registryCount))
            {
                destination[emitted++] = registry[index];
            }
            else
            {
                skipped++;
                if (invalidSourceIndex < 0) invalidSourceIndex = index;
            }
            index = index + 1 == registryCount ? 0 : index + 1;
        }
        nextCursor = index;
        return emitted > 0;
    }
}
