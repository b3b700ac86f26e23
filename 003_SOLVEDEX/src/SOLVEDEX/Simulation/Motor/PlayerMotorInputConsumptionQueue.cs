using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// File des vecteurs de mouvement d'un siège, un par tick client, que le moteur consomme un
    /// par FixedUpdate. Elle attend d'avoir sa profondeur d'amorçage avant de servir, compte les
    /// famines, et signale un trou (tick manquant, famine ou décrue) jusqu'au prochain instantané
    /// acquitté.
    /// </summary>
    public sealed class PlayerMotorInputConsumptionQueue
    {
        /// <summary>Plafond des modes bornés : au-delà, les plus anciens mouvements tombent.</summary>
        public const int BoundedCapacity = 128;
        public const int MaximumPrimingDepth = 16;
        private const int Bounded1WindowTicks = 1;
        private const int WindowedWindowTicks = 120;
        private const int DevelopmentWindowTicks = 30;

        private struct Entry
        {
            public uint Tick;
            public Vector2 Move;
            public bool Causal;
        }

        private readonly Queue<Entry> entries = new Queue<Entry>(BoundedCapacity);
        private uint lastEnqueuedTick;
        private bool hasEnqueued;
        private uint lastConsumedTick;
        private int primingDepth;
        private bool primed;
        private int excessTicks;
        private long starvationCount;
        private long droppedCount;
        private bool holeSinceSnapshot;
        private PlayerMotorInputDrainMode drainMode;

        public IPlayerMotorInputQueueObserver Observer { get; set; }

        public int Count => entries.Count;
        public uint LastConsumedTick => lastConsumedTick;
        public bool HoleSinceSnapshot => holeSinceSnapshot;
        public int CurrentPrimingDepth => primingDepth;
        public long StarvationCount => starvationCount;
        public long DroppedCount => droppedCount;
        public PlayerMotorInputDrainMode DrainMode => drainMode;

        public bool SetPrimingDepth(int depth)
        {
            if (depth < 0 || depth > MaximumPrimingDepth)
                return false;
            primingDepth = depth;
            return true;
        }

        public void SetDrainMode(PlayerMotorInputDrainMode mode)
        {
            drainMode = mode;
            excessTicks = 0;
        }

        /// <summary>
        /// Un tick qui n'est pas après le dernier reçu ou consommé est une copie redondante et
        /// n'entre pas. Un tick qui n'est pas le suivant du précédent ouvre un trou.
        /// </summary>
        public void Enqueue(uint tick, Vector2 move, bool causal)
        {
            if (tick == 0u) return;
            if (hasEnqueued && !IsTickAfter(tick, lastEnqueuedTick)) return;
            if (lastConsumedTick != 0u && !IsTickAfter(tick, lastConsumedTick)) return;
            if (hasEnqueued && tick != unchecked(lastEnqueuedTick + 1u))
                holeSinceSnapshot = true;
            lastEnqueuedTick = tick;
            hasEnqueued = true;
            entries.Enqueue(new Entry { Tick = tick, Move = move, Causal = causal });
            if (drainMode != PlayerMotorInputDrainMode.DevelopmentUnbounded)
            {
                while (entries.Count > BoundedCapacity)
                    Drop();
            }
        }

        public bool TryConsume(out uint tick, out Vector2 move)
        {
            tick = 0u;
            move = Vector2.zero;
            if (!primed)
            {
                // After a start, a clear or a famine, the queue waits for its priming depth.
                if (entries.Count == 0 || entries.Count < primingDepth)
                    return false;
                primed = true;
                excessTicks = 0;
            }
            if (entries.Count == 0)
            {
                primed = false;
                starvationCount++;
                holeSinceSnapshot = true;
                var starved = Observer;
                if (starved != null) starved.ObserveMotorInputStarved(lastConsumedTick, starvationCount);
                return false;
            }

            Drain();

            Entry entry = entries.Dequeue();
            lastConsumedTick = entry.Tick;
            tick = entry.Tick;
            move = entry.Move;
            var observer = Observer;
            if (observer != null) observer.ObserveMotorInputConsumed(entry.Tick, entries.Count);
            return true;
        }

        /// <summary>
        /// Au-delà de sa cible pendant toute la fenêtre du mode, la file tombe à sa cible. Un
        /// mouvement causal (dash, attaque, lancer) n'est jamais sauté.
        /// </summary>
        private void Drain()
        {
            int target = Mathf.Max(1, drainMode == PlayerMotorInputDrainMode.Bounded1 ? primingDepth : primingDepth + 1);
            if (entries.Count <= target)
            {
                excessTicks = 0;
                return;
            }
            excessTicks++;
            int window = drainMode == PlayerMotorInputDrainMode.Bounded1 ? Bounded1WindowTicks
                : drainMode == PlayerMotorInputDrainMode.DevelopmentUnbounded ? DevelopmentWindowTicks
                : WindowedWindowTicks;
            if (excessTicks < window)
                return;
            excessTicks = 0;
            while (entries.Count > target && !entries.Peek().Causal)
                Drop();
        }

        private void Drop()
        {
            Entry dropped = entries.Dequeue();
            lastConsumedTick = dropped.Tick;
            droppedCount++;
            holeSinceSnapshot = true;
            var observer = Observer;
            if (observer != null) observer.ObserveMotorInputDropped(dropped.Tick, droppedCount);
        }

        public void AcknowledgeSnapshot()
        {
            holeSinceSnapshot = false;
        }

        public void Clear()
        {
            entries.Clear();
            primed = false;
            excessTicks = 0;
        }

        /// <summary>
        /// Reprend une timeline reconfirmée : ackTick compte comme reçu, motorAppliedTick comme
        /// consommé.
        /// </summary>
        public void Seed(uint ackTick, uint motorAppliedTick)
        {
            entries.Clear();
            lastEnqueuedTick = ackTick;
            hasEnqueued = ackTick != 0u;
            lastConsumedTick = motorAppliedTick;
            primed = false;
            excessTicks = 0;
            holeSinceSnapshot = false;
        }

        private static bool IsTickAfter(uint left, uint right) =>
            unchecked((int)(left - right)) > 0;
    }
}
