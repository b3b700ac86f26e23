using System;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Which disc sample rings the client may give back to the pool. A ring retires once the render
/// tick has left its disc's last sighting behind by the absence window and, for a disc that ended
/// by a terminal event, once that event has been applied; an eviction, when the pool runs dry,
/// takes the least recently seen ring. Neither touches a ring whose disc a puppet still presents
/// or a pending critical event still names.
/// </summary>
public static class PlayableOnlineDiscRingLedgerOperations
{
    public static void CollectRetirableDiscSampleRings(
        Dictionary<uint, PlayableOnlineDiscSampleRing> rings,
        Dictionary<uint, uint> terminalRetirementEvents,
        Dictionary<uint, double> lastSeenTicks,
        uint lastAppliedCriticalEventId,
        double renderServerTick,
        double absenceRetirementTicks,
        Func<uint, bool> hasLivePuppet,
        Func<uint, bool> retirementVeto,
        List<uint> retiredEntityIds)
    {
        retiredEntityIds.Clear();
        if (renderServerTick < 0d)
        {
            return;
        }
        foreach (KeyValuePair<uint, PlayableOnlineDiscSampleRing> entry in rings)
        {
            uint entityId = entry.Key;
            double lastSeen;
            if (lastSeenTicks.TryGetValue(entityId, out lastSeen)
                && renderServerTick - lastSeen < absenceRetirementTicks)
            {
                continue;
            }
            uint retirementEvent;
            if (terminalRetirementEvents.TryGetValue(entityId, out retirementEvent)
                && retirementEvent > lastAppliedCriticalEventId)
            {
                continue;
            }
            if ((hasLivePuppet != null && hasLivePuppet(entityId))
                || (retirementVeto != null && retirementVeto(entityId)))
            {
                continue;
            }
            retiredEntityIds.Add(entityId);
        }
    }

    public static bool TrySelectDiscSampleRingEvictionVictim(
        Dictionary<uint, PlayableOnlineDiscSampleRing> rings,
        Dictionary<uint, double> lastSeenTicks,
        uint requestedEntityId,
        Func<uint, bool> hasLivePuppet,
        Func<uint, bool> evictionVeto,
        out uint victimEntityId)
    {
        victimEntityId = 0u;
        bool found = false;
        double oldest = double.PositiveInfinity;
        foreach (KeyValuePair<uint, PlayableOnlineDiscSampleRing> entry in rings)
        {
            uint entityId = entry.Key;
            if (entityId == requestedEntityId
                || (hasLivePuppet != null && hasLivePuppet(entityId))
                || (evictionVeto != null && evictionVeto(entityId)))
            {
                continue;
            }
            double lastSeen;
            if (!lastSeenTicks.TryGetValue(entityId, out lastSeen))
            {
                lastSeen = double.NegativeInfinity;
            }
            // Equal sightings fall to the lower id, so the choice does not depend on table order.
            if (!found || lastSeen < oldest || (lastSeen == oldest && entityId < victimEntityId))
            {
                found = true;
                oldest = lastSeen;
                victimEntityId = entityId;
            }
        }
        return found;
    }
}
