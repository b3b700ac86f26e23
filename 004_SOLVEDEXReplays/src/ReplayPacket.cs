/*
 * Defines the decoded replay model. Rounds carry tick ranges, frames hold per-tick numeric arrays,
 * and there are scores and emotes. ReplayPacket owns all of them. ReplayPacket.Dispose zeroes the
 * contents of each array and object it holds before dropping the references, and ReplayClock
 * refuses a packet once IsDisposed is set. ReplayAdmission checks a protocol number and its emote
 * wheels, then keeps copies of them.
 */
using System;
using System.Threading;

namespace SOLVEDEX.Replays
{
    public sealed class ReplayRound
    {
        public int Index, MapId;
        public string MapKey;
        public uint Seed, FirstTick, LastTick;

        public uint PresentationTick(uint tick)
        {
            // Maps a tick to a 1-based position within the round: with FirstTick 100, tick 100
            // gives 1 and tick 159 gives 60. A tick below FirstTick underflows, and the checked
            // context throws OverflowException.
            return checked(tick - FirstTick + 1);
        }
    }

    public sealed class ReplayFrame
    {
        public uint Tick;
        public int Round, GameState;
        public float RoundTimer;
        public double[] Zone;
        public double[][] Actors, Discs, Pickups, Decoys, Dynamics;

        internal void Clear()
        {
            // Contents are zeroed before the references are dropped, so anything else holding
            // these arrays sees zeros too.
            Wipe(Zone);
            Wipe(Actors);
            Wipe(Discs);
            Wipe(Pickups);
            Wipe(Decoys);
            Wipe(Dynamics);
            Zone = null;
            Actors = Discs = Pickups = Decoys = Dynamics = null;
            Tick = 0;
            Round = GameState = 0;
            RoundTimer = 0;
        }

        internal static void Wipe(double[] data)
        {
            if (data != null)
                Array.Clear(data, 0, data.Length);
        }

        internal static void Wipe(double[][] data)
        {
            if (data != null)
            {
                // Each row is cleared first, then the outer array. Clearing the outer array sets
                // its entries to null, which detaches the rows.
                foreach (var row in data)
                    Wipe(row);
                Array.Clear(data, 0, data.Length);
            }
        }
    }

    public sealed class ReplayScore
    {
        public uint Tick;
        public int Round, Winner;
        public int[] Points, Penalties;
    }

    public sealed class ReplayEmote
    {
        public uint Tick;
        public int Round, Seat;
        public string Key;
    }

    public sealed class ReplayPacket : IDisposable
    {
        private int disposed;
        public int Protocol { get; internal set; }
        public int FormatMinor { get; internal set; }
        public string ContentRelease { get; internal set; }
        public int SeatCount { get; internal set; }
        public ReplayRound[] Rounds { get; internal set; }
        public ReplayFrame[] Frames { get; internal set; }
        public double[][] Events { get; internal set; }
        public ReplayScore[] Scores { get; internal set; }
        public ReplayEmote[] Emotes { get; internal set; }
        public int DecoderThreadId { get; internal set; }
        public long DecodedBytes { get; internal set; }
        public long ParserNodes { get; internal set; }
        /// <summary>
        /// A volatile read, so a disposal done on another thread is seen here.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref disposed) != 0;

        public void Dispose()
        {
            // Interlocked.Exchange lets exactly one caller, even across threads, run the wipe.
            // Later calls return at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;
            if (Frames != null)
                foreach (var frame in Frames)
                    frame.Clear();
            ReplayFrame.Wipe(Events);
            if (Scores != null)
                foreach (var s in Scores)
                {
                    Array.Clear(s.Points, 0, s.Points.Length);
                    Array.Clear(s.Penalties, 0, s.Penalties.Length);
                    s.Tick = 0;
                    s.Round = s.Winner = 0;
                }
            if (Emotes != null)
                foreach (var e in Emotes)
                {
                    e.Key = null;
                    e.Tick = 0;
                    e.Round = e.Seat = 0;
                }
            if (Rounds != null)
                foreach (var r in Rounds)
                {
                    r.MapKey = null;
                    r.Index = r.MapId = 0;
                    r.Seed = r.FirstTick = r.LastTick = 0;
                }
            Frames = null;
            Events = null;
            Scores = null;
            Emotes = null;
            Rounds = null;
            ContentRelease = null;
            Protocol = FormatMinor = SeatCount = 0;
        }
    }

    public sealed class ReplayAdmission
    {
        public readonly int Protocol;
        public readonly string ContentRelease;
        public readonly string[][] EmoteWheels;

        public ReplayAdmission(int protocol, string release, string[][] wheels)
        {
            // Needs a positive protocol and two to six emote wheels, each holding at most 64
            // entries. A failure goes through the same Need check used for packet parsing.
            ReplayPacketReader.Need(protocol > 0 && wheels != null && wheels.Length >= 2 && wheels.Length <= 6);
            Protocol = protocol;
            ContentRelease = release;
            EmoteWheels = new string[wheels.Length][];
            for (var i = 0; i < wheels.Length; i++)
            {
                ReplayPacketReader.Need(wheels[i] != null && wheels[i].Length <= 64);
                // Each wheel is copied, so later changes to the caller's arrays do not change the
                // admission.
                EmoteWheels[i] = (string[])wheels[i].Clone();
            }
        }
    }
}
