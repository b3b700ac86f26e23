using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Path completions held until their brain tick. A held path is claimed so the pathfinder does
    /// not recycle it; when its tick comes it is completed, in arrival order, and the hold's claim
    /// is released unless the path became the bot's current one. Past the capacity the oldest
    /// held path is dropped.
    /// </summary>
    public sealed class BotPathCompletionQueue<T> where T : class
    {
        private readonly int capacity;
        private readonly Action<T> claim;
        private readonly Action<T> release;
        private readonly Action<T> complete;
        private readonly Func<T> current;
        private readonly List<KeyValuePair<T, uint>> deferred = new List<KeyValuePair<T, uint>>();

        public BotPathCompletionQueue(int capacity, Action<T> claim, Action<T> release, Action<T> complete, Func<T> current)
        {
            this.capacity = capacity < 1 ? 1 : capacity;
            this.claim = claim;
            this.release = release;
            this.complete = complete;
            this.current = current;
        }

        public int Count
        {
            get { return deferred.Count; }
        }

        public void Defer(T path, uint processAt)
        {
            if (path == null)
            {
                return;
            }
            if (deferred.Count >= capacity)
            {
                T dropped = deferred[0].Key;
                deferred.RemoveAt(0);
                ReleaseHold(dropped);
            }
            claim(path);
            deferred.Add(new KeyValuePair<T, uint>(path, processAt));
        }

        /// <summary>Completes every held path whose tick has come.</summary>
        public void PlayDue(uint tick)
        {
            for (int i = 0; i < deferred.Count;)
            {
                if (!BotTickSchedule.IsDue(tick, deferred[i].Value))
                {
                    i++;
                    continue;
                }
                T path = deferred[i].Key;
                deferred.RemoveAt(i);
                complete(path);
                ReleaseHold(path);
            }
        }

        /// <summary>Drops every held path without completing it.</summary>
        public void Clear()
        {
            for (int i = 0; i < deferred.Count; i++)
            {
                ReleaseHold(deferred[i].Key);
            }
            deferred.Clear();
        }

        private void ReleaseHold(T path)
        {
            if (!ReferenceEquals(path, current()))
            {
                release(path);
            }
        }
    }
}
