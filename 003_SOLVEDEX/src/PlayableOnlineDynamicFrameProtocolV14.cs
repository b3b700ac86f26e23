using System.Globalization;

/// <summary>
/// Validité d'une trame d'états dynamiques : un compte dans ses bornes, des index distincts dans le
/// registre, un genre connu, aucun bit indéfini, des valeurs finies.
/// </summary>
public static class PlayableOnlineDynamicFrameProtocolV14
{
    public static bool IsValidFrame(PlayableOnlineDynamicStateWireV14[] states, int stateCount, int totalCount)
    {
        if (totalCount < 0 || totalCount > PlayableOnlineDynamicRegistryPolicyV14.MaximumEntries
            || stateCount < 0 || stateCount > totalCount)
            return false;
        if (stateCount > 0 && (states == null || states.Length < stateCount))
            return false;
        for (int i = 0; i < stateCount; i++)
        {
            if (!IsValidState(ref states[i], totalCount))
                return false;
            for (int j = 0; j < i; j++)
                if (states[j].Index == states[i].Index) return false;
        }
        return true;
    }

    public static bool IsValidState(ref PlayableOnlineDynamicStateWireV14 state, int totalCount)
    {
        int kind = state.Flags & PlayableOnlineDynamicStateBits.KindMask;
        return state.Index < totalCount
            && kind >= PlayableOnlineDynamicStateBits.KindObstacle && kind <= PlayableOnlineDynamicStateBits.KindDoor
            && (state.Flags & ~PlayableOnlineDynamicStateBits.KnownMask) == 0
            && IsFinite(state.Position.x) && IsFinite(state.Position.y) && IsFinite(state.Position.z)
            && IsFinite(state.RotationDegrees)
            && IsFinite(state.LinearVelocity.x) && IsFinite(state.LinearVelocity.y)
            && IsFinite(state.AngularVelocityDegrees);
    }

    /// <summary>Le détail d'un état refusé, pour le journal.</summary>
    public static string DescribeInvalidState(ref PlayableOnlineDynamicStateWireV14 state, int sourceIndex, int totalCount)
    {
        return "source=" + sourceIndex.ToString(CultureInfo.InvariantCulture)
            + " index=" + state.Index.ToString(CultureInfo.InvariantCulture)
            + " total=" + totalCount.ToString(CultureInfo.InvariantCulture)
            + " flags=0x" + state.Flags.ToString("X2", CultureInfo.InvariantCulture)
            + " kind=" + (state.Flags & PlayableOnlineDynamicStateBits.KindMask).ToString(CultureInfo.InvariantCulture)
            + " position=" + state.Position.x.ToString("R", CultureInfo.InvariantCulture) + "," + state.Position.y.ToString("R", CultureInfo.InvariantCulture)
            + " rotation=" + state.RotationDegrees.ToString("R", CultureInfo.InvariantCulture)
            + " valid=" + (IsValidState(ref state, totalCount) ? 1 : 0);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
