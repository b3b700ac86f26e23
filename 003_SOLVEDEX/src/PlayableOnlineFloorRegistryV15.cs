/// <summary>
/// L'identité réseau des sols piégés et des sols qui s'effondrent : la famille dans l'octet haut du
/// mot bas (bits 16 à 23), le rang dans sa liste plus un dans les 16 bits bas. Zéro n'est jamais
/// une identité.
/// </summary>
public static class PlayableOnlineFloorRegistryV15
{
    private const int FamilyShift = 16;
    private const uint OrdinalMask = 0xFFFFu;
    public const int MaximumPerFamily = 0xFFFE;

    public static uint Encode(PlayableOnlineFloorFamilyV15 family, int ordinal)
    {
        if (!IsKnownFamily(family) || ordinal < 0 || ordinal > MaximumPerFamily)
            throw new System.ArgumentOutOfRangeException(nameof(ordinal));
        return ((uint)family << FamilyShift) | (uint)(ordinal + 1);
    }

    public static bool TryDecode(uint entityId, out PlayableOnlineFloorFamilyV15 family, out int ordinal)
    {
        family = (PlayableOnlineFloorFamilyV15)((entityId >> FamilyShift) & 0xFFu);
        uint low = entityId & OrdinalMask;
        ordinal = (int)low - 1;
        if ((entityId >> (FamilyShift + 8)) != 0u || !IsKnownFamily(family) || low == 0u)
        {
            family = 0;
            ordinal = -1;
            return false;
        }
        return true;
    }

    /// <summary>Les sols piégés d'abord, puis les sols qui s'effondrent, dans l'ordre de la scène.</summary>
    public static PlayableOnlineFloorRegistrySlotV15[] BuildStableOrder(int trapCount, int fallingCount)
    {
        if (trapCount < 0 || fallingCount < 0 || trapCount > MaximumPerFamily + 1 || fallingCount > MaximumPerFamily + 1)
            throw new System.InvalidOperationException("floor-registry-size " + trapCount + "+" + fallingCount);
        var slots = new PlayableOnlineFloorRegistrySlotV15[trapCount + fallingCount];
        for (int i = 0; i < trapCount; i++)
            slots[i] = new PlayableOnlineFloorRegistrySlotV15 { Family = PlayableOnlineFloorFamilyV15.TrapFloor, SourceIndex = i, EntityId = Encode(PlayableOnlineFloorFamilyV15.TrapFloor, i) };
        for (int i = 0; i < fallingCount; i++)
            slots[trapCount + i] = new PlayableOnlineFloorRegistrySlotV15 { Family = PlayableOnlineFloorFamilyV15.FallingFloor, SourceIndex = i, EntityId = Encode(PlayableOnlineFloorFamilyV15.FallingFloor, i) };
        return slots;
    }

    /// <summary>Un sol piégé renaît et remonte; un sol qui s'effondre finit tombé.</summary>
    public static bool IsValidPhase(PlayableOnlineFloorFamilyV15 family, PlayableOnlineFloorPhaseV15 phase)
    {
        switch (phase)
        {
            case PlayableOnlineFloorPhaseV15.Idle:
            case PlayableOnlineFloorPhaseV15.Warning:
            case PlayableOnlineFloorPhaseV15.Falling:
                return IsKnownFamily(family);
            case PlayableOnlineFloorPhaseV15.Respawning:
            case PlayableOnlineFloorPhaseV15.Rising:
                return family == PlayableOnlineFloorFamilyV15.TrapFloor;
            case PlayableOnlineFloorPhaseV15.Fallen:
                return family == PlayableOnlineFloorFamilyV15.FallingFloor;
            default:
                return false;
        }
    }

    private static bool IsKnownFamily(PlayableOnlineFloorFamilyV15 family)
    {
        return family == PlayableOnlineFloorFamilyV15.TrapFloor || family == PlayableOnlineFloorFamilyV15.FallingFloor;
    }
}
