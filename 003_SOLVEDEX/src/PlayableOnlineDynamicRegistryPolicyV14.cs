using System;

/// <summary>
/// L'ordre du registre dynamique, le même chez l'hôte et le client : les obstacles mobiles, puis
/// les sols mobiles, puis les portes, chacun dans l'ordre de sa liste. Au plus 256 entrées, l'index
/// voyageant sur un octet.
/// </summary>
public static class PlayableOnlineDynamicRegistryPolicyV14
{
    public const int MaximumEntries = 256;

    public static PlayableOnlineDynamicRegistrySlotV14[] BuildStableOrder(int obstacleCount, int floorCount, int doorCount)
    {
        if (obstacleCount < 0 || floorCount < 0 || doorCount < 0
            || (long)obstacleCount + floorCount + doorCount > MaximumEntries)
            throw new InvalidOperationException("dynamic-registry-size " + obstacleCount + "+" + floorCount + "+" + doorCount);
        var slots = new PlayableOnlineDynamicRegistrySlotV14[obstacleCount + floorCount + doorCount];
        int index = 0;
        for (int i = 0; i < obstacleCount; i++)
            slots[index++] = new PlayableOnlineDynamicRegistrySlotV14 { Kind = PlayableOnlineDynamicRegistryKindV14.MovingObstacle, SourceIndex = i };
        for (int i = 0; i < floorCount; i++)
            slots[index++] = new PlayableOnlineDynamicRegistrySlotV14 { Kind = PlayableOnlineDynamicRegistryKindV14.MovingFloor, SourceIndex = i };
        for (int i = 0; i < doorCount; i++)
            slots[index++] = new PlayableOnlineDynamicRegistrySlotV14 { Kind = PlayableOnlineDynamicRegistryKindV14.MovingDoor, SourceIndex = i };
        return slots;
    }

    /// <summary>Seul un client jouable en ligne pose les entrées dynamiques répliquées.</summary>
    public static bool ShouldDriveClient(bool playableOnline, bool isClient, bool predictionEnabled)
    {
        return playableOnline && isClient;
    }
}
