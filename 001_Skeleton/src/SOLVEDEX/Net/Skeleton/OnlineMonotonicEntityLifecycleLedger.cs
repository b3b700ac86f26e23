using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Entity ids for server objects (power-ups, decoys) by engine instance: ids only grow, so an
    /// id is never given twice in a match even across rounds, and each instance ends at most once
    /// (collected or destroyed).
    /// </summary>
    public sealed class OnlineMonotonicEntityLifecycleLedger
    {
        private readonly Dictionary<int, uint> entities = new Dictionary<int, uint>();
        private readonly HashSet<int> ended = new HashSet<int>();
        private uint lastEntityId;

        /// <summary>The instance's id; a new one, with created true, the first time it is seen.</summary>
        public uint RegisterSpawn(int instanceId, out bool created)
        {
            uint entityId;
            if (entities.TryGetValue(instanceId, out entityId))
            {
                created = false;
                return entityId;
            }
            entityId = ++lastEntityId;
            entities.Add(instanceId, entityId);
            created = true;
            return entityId;
        }

        public bool TryResolve(int instanceId, out uint entityId)
        {
            return entities.TryGetValue(instanceId, out entityId);
        }

        /// <summary>The first end of a known instance by collection; false once it has ended.</summary>
        public bool TryBeginCollection(int instanceId, out uint entityId)
        {
            return TryEnd(instanceId, out entityId);
        }

        /// <summary>The first end of a known instance by destruction; false once it has ended.</summary>
        public bool TryBeginTerminal(int instanceId, out uint entityId)
        {
            return TryEnd(instanceId, out entityId);
        }

        public void ForgetInstance(int instanceId)
        {
            entities.Remove(instanceId);
            ended.Remove(instanceId);
        }

        /// <summary>Forgets every instance of the round; the ids already given stay used.</summary>
        public void ResetRound()
        {
            entities.Clear();
            ended.Clear();
        }

        private bool TryEnd(int instanceId, out uint entityId)
        {
            if (!entities.TryGetValue(instanceId, out entityId)) return false;
            return ended.Add(instanceId);
        }
    }
}
