using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The brain tick each path request was made on, so its completion is handled on a tick fixed
    /// by the request (the next one) rather than whenever the pathfinder returns. At most the
    /// given number of requests are remembered; the oldest is forgotten first.
    /// </summary>
    public sealed class BotPathRequestTicks<T> where T : class
    {
        private readonly int capacity;
        private readonly List<KeyValuePair<T, uint>> requests = new List<KeyValuePair<T, uint>>();

        public BotPathRequestTicks(int capacity)
        {
            this.capacity = capacity < 1 ? 1 : capacity;
        }

        public int Count
        {
            get { return requests.Count; }
        }

        public void Note(T request, uint tick)
        {
            if (request == null)
            {
                return;
            }
            Forget(request);
            if (requests.Count >= capacity)
            {
                requests.RemoveAt(0);
            }
            requests.Add(new KeyValuePair<T, uint>(request, tick));
        }

        /// <summary>
        /// The tick to handle the completion on: the one after its request. A completion that
        /// comes after that tick (or with no known request) is late and goes to the next tick.
        /// </summary>
        public uint Release(T completed, uint currentTick, out bool late)
        {
            for (int i = 0; i < requests.Count; i++)
            {
                if (ReferenceEquals(requests[i].Key, completed))
                {
                    uint due = unchecked(requests[i].Value + 1u);
                    requests.RemoveAt(i);
                    late = unchecked((int)(currentTick - due)) >= 0;
                    return late ? unchecked(currentTick + 1u) : due;
                }
            }
            late = true;
            return unchecked(currentTick + 1u);
        }

        public void Forget(T request)
        {
            for (int i = requests.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(requests[i].Key, request))
                {
                    requests.RemoveAt(i);
                }
            }
        }

        public void Clear()
        {
            requests.Clear();
        }
    }
}
