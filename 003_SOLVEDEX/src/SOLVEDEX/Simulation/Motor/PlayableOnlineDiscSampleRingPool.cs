using System;
using System.Collections.Generic;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// A bounded pool of disc sample rings: some are made ahead, at most maximumCount are leased at
    /// once, and renting past that throws so the caller evicts a ring first.
    /// </summary>
    public sealed class PlayableOnlineDiscSampleRingPool
    {
        private readonly Stack<PlayableOnlineDiscSampleRing> available;
        private readonly int maximumCount;

        public PlayableOnlineDiscSampleRingPool(int prewarmCount, int maximumCount)
        {
            if (maximumCount <= 0 || prewarmCount < 0 || prewarmCount > maximumCount)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCount));
            }
            this.maximumCount = maximumCount;
            available = new Stack<PlayableOnlineDiscSampleRing>(maximumCount);
            for (int index = 0; index < prewarmCount; index++)
            {
                available.Push(new PlayableOnlineDiscSampleRing(PlayableOnlineDiscSampleRing.DefaultCapacity));
            }
        }

        public int LeasedCount { get; private set; }

        public PlayableOnlineDiscSampleRing Rent()
        {
            if (LeasedCount >= maximumCount)
            {
                throw new InvalidOperationException("disc-sample-ring-pool-exhausted");
            }
            LeasedCount++;
            return available.Count > 0
                ? available.Pop()
                : new PlayableOnlineDiscSampleRing(PlayableOnlineDiscSampleRing.DefaultCapacity);
        }

        /// <summary>The ring comes back cleared.</summary>
        public void Return(PlayableOnlineDiscSampleRing ring)
        {
            if (ring == null)
            {
                return;
            }
            ring.Clear();
            if (LeasedCount > 0)
            {
                LeasedCount--;
            }
            available.Push(ring);
        }
    }
}
