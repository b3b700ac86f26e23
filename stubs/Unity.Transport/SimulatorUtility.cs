// Stand-in for Unity Transport: the simulator stage's parameters and per-packet decision (loss, then delay with jitter).
using System;

namespace Unity.Networking.Transport.Simulator
{
    public static class SimulatorUtility
    {
        /// <summary>Delay, jitter and loss act; drop interval, duplication and fuzzing are kept but have no effect here.</summary>
        public struct Parameters
        {
            public int MaxPacketCount;
            public int MaxPacketSize;
            public ApplyMode Mode;
            public int PacketDelayMs;
            public int PacketJitterMs;
            public int PacketDropInterval;
            public int PacketDropPercentage;
            public int PacketDuplicationPercentage;
            public int FuzzFactor;
            public int FuzzOffset;
            public uint RandomSeed;
        }
    }

    internal sealed class SimulatorState
    {
        private readonly SimulatorUtility.Parameters parameters;
        private readonly Random random;

        internal SimulatorState(SimulatorUtility.Parameters parameters)
        {
            this.parameters = parameters;
            random = parameters.RandomSeed == 0 ? new Random() : new Random((int)parameters.RandomSeed);
        }

        internal int MaxPacketCount => parameters.MaxPacketCount;

        internal bool AppliesToSent => parameters.Mode == ApplyMode.SentPacketsOnly || parameters.Mode == ApplyMode.AllPackets;

        internal bool AppliesToReceived => parameters.Mode == ApplyMode.ReceivedPacketsOnly || parameters.Mode == ApplyMode.AllPackets;

        /// <summary>False when the packet is lost; otherwise the delay it waits before going on.</summary>
        internal bool TryPass(out int delayMs)
        {
            delayMs = 0;
            if (parameters.PacketDropPercentage > 0 && random.Next(100) < parameters.PacketDropPercentage)
            {
                return false;
            }
            int jitter = parameters.PacketJitterMs > 0 ? random.Next(-parameters.PacketJitterMs, parameters.PacketJitterMs + 1) : 0;
            delayMs = Math.Max(0, parameters.PacketDelayMs + jitter);
            return true;
        }
    }
}
