/*
 * Builds a 2D contact filter that follows the global trigger setting, with a layer mask and a
 * depth range that is unbounded by default.
 */
using UnityEngine;

public static class PortPhysics2D
{
    public static ContactFilter2D CreateLegacyFilter(
        int layerMask,
        float minDepth = float.NegativeInfinity,
        float maxDepth = float.PositiveInfinity)
    {
        ContactFilter2D result = new ContactFilter2D();
        result.useTriggers = Physics2D.queriesHitTriggers;
        result.SetLayerMask(layerMask);
        result.SetDepth(minDepth, maxDepth);
        return result;
    }
}
