/*
 * Records a match trace tick by tick into per-stream byte buffers lent by the compressor, and
 * hands each filled segment, then one finalize request, back to that compressor. A level load
 * stashes map and seed, a map load makes the round pending, and the first reserved tick after the
 * dynamic registry has been captured opens the round. Each later reserved tick finishes the
 * previous tick and begins the next. Within a tick, callers bracket the state with TryBeginState
 * and EndState and append records in between; only a tick that EndState accepted is kept,
 * otherwise its bytes are rolled back. Any inconsistency calls Fail, which stops recording for
 * good while the game continues; tick costs feed a separate window that yields log lines.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The recorder owns the compressor it is given: Dispose disposes it, so the compressor must
    /// not be used after the recorder is disposed.
    /// </summary>
    public sealed class MatchTraceRecorder : System.IDisposable
    {
        /// <summary>
        /// The constructor accepts a reserve of at least 1024 bytes and below half the buffer size.
        /// FinishTick hands off the segment once any stream has less than this reserve left.
        /// </summary>
        public const int DefaultCutReserveBytes = 32 * 1024;

        /// <summary>
        /// Streams per buffer set, by the indices the Reserve calls use: 0 ticks, 1 inputs, 2
        /// frames, 3 net, 4 edges, 5 actors, 6 discs, 7 pickups, 8 decoys, 9 zone, 10 dynamics, 11
        /// events, 12 scores.
        /// </summary>
        private const int Streams = 13;

        /// <summary>
        /// A level load or a round close sets BetweenRounds, a map load after a stash sets
        /// RoundPending, and the first tick with a known registry sets RoundOpen.
        /// </summary>
        private enum Phase : byte
        {
            BetweenRounds = 0,
            RoundPending = 1,
            RoundOpen = 2
        }

        private readonly MatchTraceHeaderStatic header;
        private readonly int staticHeaderLength;
        private readonly int seatCount;
        private readonly int fullSeatMask;
        private readonly int demoMask;
        private readonly MatchTraceCompressor compressor;
        /// <summary>
        /// Capacity of each stream buffer as the compressor reports it, read once in the
        /// constructor.
        /// </summary>
        private readonly int bufferBytes;
        private readonly int cutReserve;
        private readonly int maxRecordedTicks;
        private readonly Action<string> log;
        private readonly string sinkDirectory;

        private Phase phase;
        /// <summary>
        /// Nothing sets stopped back to false, so every stop, cap or failure is final for this
        /// recorder.
        /// </summary>
        private bool stopped;
        private bool finalizeSubmitted;
        private bool failureLogged;
        /// <summary>
        /// truncated keeps the first stop reason and failure the first failure reason; later
        /// reasons never overwrite them.
        /// </summary>
        private string truncated;
        private string failure;

        /// <summary>
        /// Map id, key and seed captured at level load. OpenRound validates them, copies them into
        /// the round fields and clears the stash.
        /// </summary>
        private bool stash;
        private int stashMapId;
        private string stashMapKey;
        private uint stashSeed;

        private int roundMapId;
        private string roundMapKey;
        private uint roundSeed;
        private uint roundFirstTick;
        /// <summary>
        /// The round gets a slot in roundTable only at its first segment hand-off, so a round that
        /// recorded no ticks takes no slot and gets no End label.
        /// </summary>
        private bool roundIndexed;
        private int roundIndex;
        private bool roundSawRoundEnded;
        private bool roundSawMatchEnded;

        private int roundCount;
        /// <summary>
        /// Room for 64 rounds; HandOffSegment stops with cap-bytes when a 65th slot would be
        /// needed. proposedPerRound counts the segments submitted for each slot.
        /// </summary>
        private readonly MatchTraceRound[] roundTable = new MatchTraceRound[64];
        private readonly int[] proposedPerRound = new int[64];
        private int segmentCount;
        /// <summary>
        /// Index of the acquired buffer set (0 or 1), or -1 when none is held. It returns to -1
        /// after each submitted segment, so the next tick must find a free set.
        /// </summary>
        private int currentSet = -1;
        /// <summary>
        /// Bytes written per stream in the current set. tickStartUsed snapshots them at BeginTick
        /// so an uncaptured tick can be rolled back; lengthsScratch passes them to the compressor.
        /// </summary>
        private readonly int[] used = new int[Streams];
        private readonly int[] tickStartUsed = new int[Streams];
        private readonly int[] lengthsScratch = new int[Streams];
        private bool segmentHasTicks;
        private uint segmentFirstTick;
        private uint segmentLastTick;
        /// <summary>
        /// Counts captured ticks across the whole match and is checked against maxRecordedTicks
        /// before each new tick.
        /// </summary>
        private long recordedTicks;

        private bool tickOpen;
        private uint tick;
        private bool tickWall;
        private bool tickCaptured;
        /// <summary>
        /// lastFinishedTick is the last captured tick. OnTickReserved compares it with the new tick
        /// to detect gaps.
        /// </summary>
        private bool haveLastFinished;
        private uint lastFinishedTick;
        private ushort tickEvents;
        /// <summary>
        /// One bit per seat whose input record was written in this tick; EndState requires it to
        /// equal demoMask.
        /// </summary>
        private int tickInputsMask;
        /// <summary>
        /// Values gathered during the state block and written into the 24-byte tick record by
        /// FinishTick. The four byte counters restart in TryBeginState and are capped at 255.
        /// </summary>
        private byte tGameState;
        private byte tFlags;
        private byte tDiscs;
        private byte tPickups;
        private byte tDecoys;
        private byte tDynamics;
        private byte tBotMask;
        private byte tAnnounced;
        private float tRoundTimer;
        private uint tPresence;

        /// <summary>
        /// inState is true between TryBeginState and EndState. stateSnapshot is true on even ticks,
        /// and only then are actors, discs, pickups, decoys, zone and dynamics taken.
        /// </summary>
        private bool inState;
        private bool stateSnapshot;
        private bool stateTickSet;
        private int stateActorMask;
        private int stateZones;
        private int stateNetMask;

        private long droppedEvents;
        /// <summary>
        /// Indexed by event type; any type of 31 or more is counted in the last slot.
        /// </summary>
        private readonly int[] droppedByType = new int[32];
        private long receptionsDropped;

        /// <summary>
        /// Per-seat command counters that saturate at 65535 and are reported and reset by
        /// AppendNet.
        /// </summary>
        private readonly int[] commandsAdmitted = new int[6];
        private readonly int[] commandsRefused = new int[6];

        private int registryCount;
        private bool registryKnown;
        private readonly PlayableOnlineDynamicStateWireV14[] registryCopy =
            new PlayableOnlineDynamicStateWireV14[255];

        // Cout du tick : temps + allocation geree, accumules depuis le tick precedent.
        private readonly MatchTraceTickCostWindow costWindow = new MatchTraceTickCostWindow(3600);
        /// <summary>
        /// AddCost accumulates into these until RecordTickCost pushes them into the window and
        /// zeroes them. costFlushTrigger holds the first pending flush reason.
        /// </summary>
        private double tickMicroseconds;
        private long tickAllocated;
        private string costFlushTrigger;

        public MatchTraceRecorder(
            MatchTraceHeaderStatic header,
            int demoMask,
            MatchTraceCompressor compressor,
            Action<string> log,
            string sinkDirectory,
            int cutReserveBytes = DefaultCutReserveBytes,
            int maxRecordedTicks = 162000)
        {
            // The range check runs before the null checks, so a bad tick cap is reported even when
            // header is null.
            if (maxRecordedTicks < 1 || maxRecordedTicks > 162000) throw new ArgumentOutOfRangeException("maxRecordedTicks");
            this.maxRecordedTicks = maxRecordedTicks;
            if (header == null) throw new ArgumentNullException("header");
            if (compressor == null) throw new ArgumentNullException("compressor");
            string invalid = header.FirstInvalidField();
            if (invalid != null) throw new ArgumentException("en-tete-invalide-" + invalid, "header");
            seatCount = header.Seats.Length;
            // For example, 4 seats give (1 << 4) - 1 = 15, one bit per seat.
            fullSeatMask = (1 << seatCount) - 1;
            // demoMask must be non-zero and use only seat bits; with 4 seats, 0b10010 is rejected
            // because bit 4 lies outside 15.
            if (demoMask < 1 || (demoMask & ~fullSeatMask) != 0)
                throw new ArgumentOutOfRangeException("demoMask");
            // Every seat's Demo flag must match its bit in demoMask, so IsDemoSeat and the header
            // agree.
            for (int seat = 0; seat < seatCount; seat++)
            {
                if (header.Seats[seat].Demo != ((demoMask & (1 << seat)) != 0))
                    throw new ArgumentException("demo-incoherent", "demoMask");
            }
            bufferBytes = compressor.BufferBytes;
            // For example, with 262144-byte buffers the reserve must be at least 1024 and at most
            // 131071.
            if (cutReserveBytes < 1024 || cutReserveBytes >= bufferBytes / 2)
                throw new ArgumentOutOfRangeException("cutReserveBytes");
            this.header = header;
            this.demoMask = demoMask;
            this.compressor = compressor;
            this.log = log;
            this.sinkDirectory = sinkDirectory;
            cutReserve = cutReserveBytes;
            // Cached for the header-size bound that HandOffSegment checks before each submission.
            staticHeaderLength = MatchTraceHeaderJson.StaticLength(header);
        }

        public bool IsRecording { get { return !stopped; } }
        public bool FinalizeSubmitted { get { return finalizeSubmitted; } }
        public MatchTraceCompressor Compressor { get { return compressor; } }
        public string TraceId { get { return header.TraceId; } }
        public string Truncated { get { return truncated; } }
        public string Failure { get { return failure; } }
        public long DroppedEvents { get { return droppedEvents; } }
        public int SegmentCount { get { return segmentCount; } }
        public long RecordedTicks { get { return recordedTicks; } }
        public uint CurrentTick { get { return tick; } }
        /// <summary>
        /// Both properties report false once stopped, even if the flags underneath were left set.
        /// </summary>
        public bool TickOpen { get { return tickOpen && !stopped; } }
        public bool RoundOpen { get { return !stopped && phase == Phase.RoundOpen; } }
        public bool IsDemoSeat(int seat) { return seat >= 0 && seat < seatCount && (demoMask & (1 << seat)) != 0; }

        public void OnLevelLoadBegun(int mapId, string mapKey, uint seed)
        {
            if (stopped) return;
            // An open round is closed first, which flushes its open tick and segment. If that
            // close stops the recorder, no stash is taken.
            if (phase == Phase.RoundOpen)
            {
                CloseCurrentRound();
                if (stopped) return;
            }
            stash = true;
            stashMapId = mapId;
            stashMapKey = mapKey;
            stashSeed = seed;
            phase = Phase.BetweenRounds;
            // A fresh registry capture is required before the next round can open.
            registryKnown = false;
            registryCount = 0;
        }

        public int DemoMask { get { return demoMask; } }
        public int SeatCount { get { return seatCount; } }

        public void SetSuddenDeathMilliseconds(int milliseconds)
        {
            // Out-of-range values and calls made after finalize are ignored silently. The value is
            // written into the header that the finalize request carries.
            if (finalizeSubmitted || milliseconds < 500 || milliseconds > 600000) return;
            header.SuddenDeathMs = milliseconds;
        }

        public void OnMapLoaded()
        {
            // Without a stash from a level load, or outside BetweenRounds, the call has no effect,
            // so a repeated map load cannot reopen anything.
            if (stopped || !stash || phase != Phase.BetweenRounds) return;
            phase = Phase.RoundPending;
        }

        public void OnTickReserved(uint newTick, bool wallClock)
        {
            if (stopped) return;
            // In an open round, the previous tick is finished before any gap or cap check, so its
            // record counts toward both.
            if (phase == Phase.RoundOpen)
            {
                if (tickOpen)
                {
                    FinishTick();
                    if (stopped) return;
                }
                // Each segment covers consecutive ticks only: for example, with last finished tick
                // 100 and new tick 103, the segment is handed off before tick 103 begins.
                if (haveLastFinished && newTick != lastFinishedTick + 1u && segmentHasTicks)
                {
                    HandOffSegment();
                    if (stopped) return;
                }
                // Example: with a cap of 162000 and 162000 ticks already recorded, the pending
                // segment is still submitted, then recording stops with cap-duration without
                // abandoning anything.
                if (recordedTicks + 1 > maxRecordedTicks)
                {
                    if (segmentHasTicks)
                    {
                        HandOffSegment();
                        if (stopped) return;
                    }
                    Stop("cap-duration", false);
                    return;
                }
                BeginTick(newTick, wallClock);
                return;
            }
            // A pending round opens only once the registry is known; until then the tick only
            // prunes receptions.
            if (phase == Phase.RoundPending && registryKnown)
            {
                if (recordedTicks + 1 > maxRecordedTicks)
                {
                    Stop("cap-duration", false);
                    return;
                }
                OpenRound(newTick);
                if (stopped) return;
                BeginTick(newTick, wallClock);
                return;
            }
            // Between rounds, frames and edges older than 600 ticks are discarded: at tick 1000,
            // records that arrived before tick 400 go.
            if (newTick > 600u) PruneReceptions(newTick - 600u);
        }

        public void OnDynamicRegistryCaptured(PlayableOnlineDynamicStateWireV14[] states, int count)
        {
            // Captures are ignored between rounds; while a round is pending or open, each capture
            // replaces the previous one.
            if (stopped || phase == Phase.BetweenRounds) return;
            if (states == null || count < 0 || count > states.Length) { Fail("registre-incoherent"); return; }
            // The 255 limit matches the size of registryCopy and the byte-sized dynamics counter.
            if (count > 255) { Fail("trop-d-elements-dynamiques"); return; }
            Array.Copy(states, registryCopy, count);
            registryCount = count;
            registryKnown = true;
        }

        public bool DynamicRegistryKnown { get { return registryKnown; } }

        /// <summary>
        /// This replays the captured registry into the dynamics stream, but only inside a snapshot
        /// state block. It fails if no capture has happened since the last level load or round
        /// close.
        /// </summary>
        public void AppendRegistryDynamics()
        {
            if (!inState || !stateSnapshot) return;
            if (!registryKnown) { Fail("registre-inconnu"); return; }
            for (int index = 0; index < registryCount; index++)
            {
                PlayableOnlineDynamicStateWireV14 state = registryCopy[index];
                AppendDynamic(state.Index, state.Flags, state.Position.x, state.Position.y, state.Position.z,
                    state.RotationDegrees, state.LinearVelocity.x, state.LinearVelocity.y, state.AngularVelocityDegrees);
                if (stopped) return;
            }
        }

        private void OpenRound(uint firstTick)
        {
            // The map id must fit in a byte (0 to 255) and the key must pass IsMapKey, otherwise
            // recording fails before the round opens.
            if (!MatchTraceHeaderJson.IsMapKey(stashMapKey) || stashMapId < 0 || stashMapId > 255) { Fail("carte-hors-domaine"); return; }
            roundMapId = stashMapId;
            roundMapKey = stashMapKey;
            roundSeed = stashSeed;
            roundFirstTick = firstTick;
            roundIndexed = false;
            roundSawRoundEnded = false;
            roundSawMatchEnded = false;
            stash = false;
            phase = Phase.RoundOpen;
            segmentHasTicks = false;
            haveLastFinished = false;
            // Receptions stored between rounds stay in the same buffer set and become part of the
            // round's first segment. Only the last 600 ticks of them are kept.
            PruneReceptions(firstTick > 600u ? firstTick - 600u : 0u);
        }

        private void CloseCurrentRound()
        {
            // The last tick is finished before the hand-off so that its record is included in the
            // segment.
            if (tickOpen) { FinishTick(); if (stopped) return; }
            if (segmentHasTicks) { HandOffSegment(); if (stopped) return; }
            // match-ended takes precedence over round-ended, and a round with neither event stays
            // interrupted.
            if (roundIndexed)
            {
                roundTable[roundIndex].End = roundSawMatchEnded ? "match-ended"
                    : roundSawRoundEnded ? "round-ended" : "interrupted";
            }
            roundIndexed = false;
            phase = Phase.BetweenRounds;
            registryKnown = false;
            registryCount = 0;
            // The request is only kept if no other flush reason is already pending.
            RequestCostFlush("fin-de-manche");
        }

        // Resultat de manche acte → finalisation. resultMode "party" ou
        // "party-no-human" ; toute autre valeur = party. Idempotent.
        public void CloseAtResult(string resultMode)
        {
            if (finalizeSubmitted) return;
            if (resultMode != "party" && resultMode != "party-no-human")
                resultMode = "party";
            // A recorder that a cap or a failure already stopped skips the round close, so its
            // open round keeps the interrupted label. It still submits whatever was gathered.
            if (!stopped)
            {
                if (phase == Phase.RoundOpen) CloseCurrentRound();
                stopped = true;
                tickOpen = false;
            }
            SubmitFinalize(resultMode);
        }

        private void SubmitFinalize(string resultMode)
        {
            finalizeSubmitted = true;
            // Only the used part of the table is passed on, in arrays sized to roundCount.
            MatchTraceRound[] rounds = new MatchTraceRound[roundCount];
            Array.Copy(roundTable, rounds, roundCount);
            int[] proposed = new int[roundCount];
            Array.Copy(proposedPerRound, proposed, roundCount);
            MatchTraceFinalizeRequest request = new MatchTraceFinalizeRequest
            {
                Header = header,
                Rounds = rounds,
                ProposedSegmentsPerRound = proposed,
                RoundCount = roundCount,
                ResultMode = resultMode,
                MainTruncated = truncated,
                SinkDirectory = sinkDirectory,
                DroppedEvents = droppedEvents,
                DroppedByType = DescribeDroppedByType(),
                ReceptionsDropped = receptionsDropped
            };
            // A refusal is only logged; finalizeSubmitted is already true, so there is no retry.
            if (!compressor.TrySubmitFinalize(request)) Report("[SOLVEDEXNet] MATCH_TRACE_RECORDER_FAILED stage=finalize-refused");
        }

        public string DescribeDroppedByType()
        {
            StringBuilder builder = null;
            // Example: two drops of type 3 and one of type 31 give "3:2,31:1".
            for (int index = 0; index < droppedByType.Length; index++)
            {
                if (droppedByType[index] == 0) continue;
                if (builder == null) builder = new StringBuilder(); else builder.Append(',');
                builder.Append(index.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(droppedByType[index].ToString(CultureInfo.InvariantCulture));
            }
            return builder != null ? builder.ToString() : "none";
        }

        private void BeginTick(uint newTick, bool wallClock)
        {
            // Fails when both sets are still held by the compressor.
            if (!TryAcquireSet()) { Fail("tampon-libre-absent"); return; }
            // This snapshot lets FinishTick drop everything the tick wrote if it is never
            // captured.
            Array.Copy(used, tickStartUsed, Streams);
            tick = newTick;
            tickOpen = true;
            tickWall = wallClock;
            tickCaptured = false;
            tickEvents = 0;
            tickInputsMask = 0;
            // Only the first tick of a segment sets its start; later ticks extend it through
            // segmentLastTick.
            if (!segmentHasTicks) segmentFirstTick = newTick;
        }

        private void FinishTick()
        {
            tickOpen = false;
            inState = false;
            // An uncaptured tick rolls every stream back to its start, including the frames and
            // edges received during it. Its events are counted as dropped, and its cost is still
            // recorded.
            if (!tickCaptured)
            {
                CountDiscardedTickEvents();
                Array.Copy(tickStartUsed, used, Streams);
                RecordTickCost();
                return;
            }
            byte[] buffer;
            int offset;
            if (!Reserve(0, 24, out buffer, out offset))
            {
                Fail("tampon-plein-ticks");
                return;
            }
            // The 24-byte tick record goes to stream 0, with the per-tick counts of discs,
            // pickups, decoys, dynamics and events.
            MatchTraceRecords.Ticks(buffer, offset, tick, tGameState, tFlags, tDiscs, tPickups,
                tRoundTimer, tPresence, tBotMask, tAnnounced, tDecoys, tDynamics, tickEvents);
            segmentHasTicks = true;
            segmentLastTick = tick;
            haveLastFinished = true;
            lastFinishedTick = tick;
            recordedTicks++;
            RecordTickCost();
            // Example: with 262144-byte buffers and a 32768-byte reserve, a stream above 229376
            // bytes triggers a hand-off after this tick.
            for (int stream = 0; stream < Streams; stream++)
            {
                if (used[stream] > bufferBytes - cutReserve) { HandOffSegment(); return; }
            }
        }

        private void CountDiscardedTickEvents()
        {
            // Nothing is counted when the tick wrote no events or no set is held.
            if (tickEvents == 0 || currentSet < 0) return;
            byte[] buffer = compressor.Buffer(currentSet, 11);
            int end = used[11];
            // Walks the 60-byte event records written since the tick started and reads the byte at
            // offset 8 of each as its type. An unavailable buffer counts them in the last slot.
            for (int position = tickStartUsed[11]; position + 60 <= end; position += 60)
            {
                int type = buffer != null ? buffer[position + 8] : droppedByType.Length - 1;
                droppedEvents++;
                droppedByType[type < droppedByType.Length ? type : droppedByType.Length - 1]++;
            }
        }

        private void HandOffSegment()
        {
            if (!segmentHasTicks) return;
            // A truncation reported by the compressor worker stops recording with that reason and
            // abandons the segment.
            string workerTruncation = compressor.WorkerTruncation;
            if (workerTruncation != null) { Stop(workerTruncation, true); return; }
            // The limit is 1024 segments per match.
            if (segmentCount + 1 > 1024) { Stop("cap-bytes", true); return; }
            // The round slot is created lazily here; its First and Last ticks come from this first
            // segment.
            if (!roundIndexed)
            {
                if (roundCount >= 64) { Stop("cap-bytes", true); return; }
                roundIndex = roundCount;
                roundIndexed = true;
                roundTable[roundIndex] = new MatchTraceRound
                {
                    MapId = roundMapId,
                    MapKey = roundMapKey,
                    RoundSeed = roundSeed,
                    FirstTick = segmentFirstTick,
                    LastTick = segmentLastTick,
                    End = "interrupted"
                };
                proposedPerRound[roundIndex] = 0;
                roundCount++;
            }
            // The bound is computed with the prospective round and segment counts, so the
            // finalized header stays within 65536 bytes.
            if (MatchTraceHeaderJson.UpperBound(staticHeaderLength, roundCount, segmentCount + 1) > 65536L)
            { Stop("cap-bytes", true); return; }
            // The lengths are copied into lengthsScratch, so the compressor receives them and not
            // the live used array.
            Array.Copy(used, lengthsScratch, Streams);
            // A missing set or a refused submission is a failure, not a truncation.
            if (currentSet < 0 || !compressor.TrySubmitSegment(currentSet, segmentCount, roundIndex, segmentFirstTick, segmentLastTick, lengthsScratch))
            { Fail("remise-refusee"); return; }
            roundTable[roundIndex].LastTick = segmentLastTick;
            proposedPerRound[roundIndex]++;
            segmentCount++;
            // The set goes back to the compressor. The next BeginTick must acquire one, possibly
            // the other.
            currentSet = -1;
            Array.Clear(used, 0, Streams);
            segmentHasTicks = false;
        }

        private bool TryAcquireSet()
        {
            // A set already held is kept. Otherwise the first free of the two sets is taken with
            // cleared offsets, so one set can fill while the compressor still holds the other.
            if (currentSet >= 0) return true;
            for (int set = 0; set < 2; set++)
            {
                if (!compressor.IsSetFree(set)) continue;
                currentSet = set;
                Array.Clear(used, 0, Streams);
                return true;
            }
            return false;
        }

        private bool Reserve(int stream, int size, out byte[] buffer, out int offset)
        {
            buffer = null;
            offset = 0;
            // Room is checked against the full buffer, not the cut reserve: for example, 262130
            // used plus 24 exceeds 262144 and is refused. On refusal, used is left unchanged.
            if (currentSet < 0 || used[stream] + size > bufferBytes) return false;
            buffer = compressor.Buffer(currentSet, stream);
            if (buffer == null) return false;
            // The returned offset is the old end of the stream, and the stream grows by size.
            offset = used[stream];
            used[stream] += size;
            return true;
        }

        private void Stop(string reason, bool abandonSegment)
        {
            if (stopped) return;
            // Abandoning discards every byte not yet submitted from the current set.
            if (abandonSegment) { Array.Clear(used, 0, Streams); segmentHasTicks = false; }
            if (truncated == null) truncated = reason;
            // The open round is labeled interrupted even if end events were seen, since nothing
            // will close it later.
            if (roundIndexed) roundTable[roundIndex].End = "interrupted";
            tickOpen = false;
            inState = false;
            stopped = true;
        }

        public void Fail(string reason)
        {
            // Only the first reason is kept and logged; every call still passes through Stop,
            // which ignores calls after the first.
            if (failure == null) failure = reason ?? "inconnue";
            if (!failureLogged)
            {
                failureLogged = true;
                Report("[SOLVEDEXNet] MATCH_TRACE_RECORDER_FAILED reason=" + failure + " action=enregistrement-eteint partie=continue");
            }
            Stop("recorder-failed", true);
        }

        public bool TryBeginState(out bool snapshot)
        {
            snapshot = false;
            // At most one state block is allowed per tick, and none after the tick was captured.
            if (stopped || !tickOpen || tickCaptured || inState) return false;
            inState = true;
            // Even ticks are snapshots: tick 1000 takes actors and entities, tick 1001 does not.
            stateSnapshot = tick % 2u == 0u;
            stateTickSet = false;
            stateActorMask = 0;
            stateZones = 0;
            stateNetMask = 0;
            // The counters are reset so that a rolled-back tick cannot leave stale counts.
            tDiscs = 0;
            tPickups = 0;
            tDecoys = 0;
            tDynamics = 0;
            snapshot = stateSnapshot;
            return true;
        }

        public bool CurrentTickIsWallClock { get { return tickWall; } }

        public void SetTickState(byte gameState, bool suddenDeathStarted, bool boundaryShrinking,
            float roundTimer, uint presence, byte botControlledMask, byte announcedTakeoverMask)
        {
            if (!inState) return;
            tGameState = gameState;
            // Bits: 1 sudden death, 2 boundary shrinking, 4 snapshot, 8 wall clock. For example, a
            // snapshot tick in sudden death gives 5.
            tFlags = (byte)((suddenDeathStarted ? 1 : 0)
                | (boundaryShrinking ? 2 : 0)
                | (stateSnapshot ? 4 : 0)
                | (tickWall ? 8 : 0));
            tRoundTimer = roundTimer;
            tPresence = presence;
            tBotMask = botControlledMask;
            tAnnounced = announcedTakeoverMask;
            stateTickSet = true;
        }

        public void AppendActor(in MatchTraceActorRecord record)
        {
            if (!inState || !stateSnapshot) return;
            int seat = record.Seat;
            // Each seat may appear once per snapshot and must carry the current tick. A repeat or
            // a stale record fails the recorder.
            if (record.Tick != tick || seat >= seatCount || (stateActorMask & (1 << seat)) != 0)
            { Fail("acteur-incoherent"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(5, 88, out buffer, out offset))
            { Fail("tampon-plein-actors"); return; }
            MatchTraceRecords.Actors(buffer, offset, record);
            stateActorMask |= 1 << seat;
        }

        public void AppendDisc(uint entity, sbyte ownerSeat, byte movement, ushort flags,
            float positionX, float positionY, float velocityX, float velocityY, float rotationDegrees,
            float aimPower, uint discPowerup, byte trailFlags)
        {
            if (!inState || !stateSnapshot) return;
            // The count is stored in a byte of the tick record, hence the 255 limit; the same
            // holds for pickups, decoys and dynamics.
            if (tDiscs == 255) { Fail("trop-de-disques"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(6, 44, out buffer, out offset))
            { Fail("tampon-plein-discs"); return; }
            MatchTraceRecords.Discs(buffer, offset, tick, entity, ownerSeat, movement, flags,
                positionX, positionY, velocityX, velocityY, rotationDegrees, aimPower, discPowerup, trailFlags);
            tDiscs++;
        }

        public void AppendPickup(uint entity, uint power, float positionX, float positionY, byte state, byte flags)
        {
            if (!inState || !stateSnapshot) return;
            if (tPickups == 255) { Fail("trop-d-objets"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(7, 24, out buffer, out offset))
            { Fail("tampon-plein-pickups"); return; }
            MatchTraceRecords.Pickups(buffer, offset, tick, entity, power, positionX, positionY, state, flags);
            tPickups++;
        }

        public void AppendDecoy(uint entity, sbyte ownerSeat, byte actorState, byte heldDiscs,
            float positionX, float positionY, float velocityX, float velocityY,
            float orientationX, float orientationY, uint flags, uint activePowerup)
        {
            if (!inState || !stateSnapshot) return;
            if (tDecoys == 255) { Fail("trop-de-leurres"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(8, 44, out buffer, out offset))
            { Fail("tampon-plein-decoys"); return; }
            MatchTraceRecords.Decoys(buffer, offset, tick, entity, ownerSeat, actorState, heldDiscs,
                positionX, positionY, velocityX, velocityY, orientationX, orientationY, flags, activePowerup);
            tDecoys++;
        }

        public void AppendZone(float centerX, float centerY, float sizeX, float sizeY, float rotationDegrees, byte flags)
        {
            if (!inState || !stateSnapshot) return;
            // A snapshot needs exactly one zone; EndState checks for the missing case.
            if (stateZones != 0) { Fail("zone-en-double"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(9, 28, out buffer, out offset))
            { Fail("tampon-plein-zone"); return; }
            MatchTraceRecords.Zone(buffer, offset, tick, centerX, centerY, sizeX, sizeY, rotationDegrees, flags);
            stateZones = 1;
        }

        public void AppendDynamic(byte index, byte flags, float positionX, float positionY, float positionZ,
            float rotationDegrees, float velocityX, float velocityY, float angularVelocityDegrees)
        {
            if (!inState || !stateSnapshot) return;
            if (tDynamics == 255) { Fail("trop-d-elements-dynamiques"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(10, 36, out buffer, out offset))
            { Fail("tampon-plein-dynamics"); return; }
            MatchTraceRecords.Dynamics(buffer, offset, tick, index, flags, positionX, positionY, positionZ,
                rotationDegrees, velocityX, velocityY, angularVelocityDegrees);
            tDynamics++;
        }

        // Net toutes les 60 ticks depuis l'ouverture de la manche :
        // (tick - roundFirstTick) % 60 == 0.
        public bool IsNetTick
        {
            // Counted from the round's first tick: a round opened at tick 500 has net ticks 500,
            // 560, 620 and so on.
            get { return tickOpen && !stopped && phase == Phase.RoundOpen && (tick - roundFirstTick) % 60u == 0u; }
        }

        public void AppendNet(int seat, ushort srttMs, ushort rttVarMs, byte targetDepth)
        {
            // Non-net ticks, non-demo seats and repeated seats are ignored silently rather than
            // failed.
            if (!inState || !IsNetTick || !IsDemoSeat(seat) || (stateNetMask & (1 << seat)) != 0) return;
            byte[] buffer;
            int offset;
            if (!Reserve(3, 16, out buffer, out offset))
            { Fail("tampon-plein-net"); return; }
            // Emits the command counts accumulated since the seat's previous net record, then
            // zeroes them.
            MatchTraceRecords.Net(buffer, offset, tick, (byte)seat, srttMs, rttVarMs, targetDepth,
                MatchTraceRecords.ClampU16(commandsAdmitted[seat]), MatchTraceRecords.ClampU16(commandsRefused[seat]));
            commandsAdmitted[seat] = 0;
            commandsRefused[seat] = 0;
            stateNetMask |= 1 << seat;
        }

        public void EndState()
        {
            if (!inState) return;
            inState = false;
            // Any failed check here stops all recording, not just this tick. A tick whose EndState
            // is never called is simply rolled back by FinishTick.
            if (!stateTickSet) { Fail("etat-incomplet-ticks"); return; }
            if (stateSnapshot)
            {
                // A snapshot needs one actor per seat and one zone.
                if (stateActorMask != fullSeatMask || stateZones != 1) { Fail("etat-incomplet-instantane"); return; }
            }
            if (IsNetTick && stateNetMask != demoMask) { Fail("etat-incomplet-net"); return; }
            // Inputs may be appended before or during the state block, but every demo seat must
            // have one by now: with demoMask 0b0101, the mask must be exactly 0b0101.
            if (tickInputsMask != demoMask) { Fail("etat-incomplet-inputs"); return; }
            tickCaptured = true;
        }

        /// <summary>
        /// This is true until the seat's input is written or the tick is captured.
        /// </summary>
        public bool NeedsInput(int seat)
        {
            return !stopped && tickOpen && !tickCaptured && IsDemoSeat(seat) && (tickInputsMask & (1 << seat)) == 0;
        }

        public void AppendInput(int seat, byte flags, byte depth, byte held,
            uint consumedClientTick, sbyte moveX, sbyte moveY, sbyte aimX, sbyte aimY,
            uint frontClientTick, byte frontButtons, sbyte frontAimX, sbyte frontAimY, byte frontState)
        {
            if (!NeedsInput(seat)) return;
            byte[] buffer;
            int offset;
            if (!Reserve(1, 24, out buffer, out offset))
            { Fail("tampon-plein-inputs"); return; }
            MatchTraceRecords.Inputs(buffer, offset, tick, (byte)seat, flags, depth, held,
                consumedClientTick, moveX, moveY, aimX, aimY, frontClientTick, frontButtons, frontAimX, frontAimY, frontState);
            tickInputsMask |= 1 << seat;
        }

        public void AppendFrame(uint arrivalTick, uint clientTick, int seat, sbyte moveX, sbyte moveY,
            sbyte aimX, sbyte aimY, byte buttons, byte rank)
        {
            // Receptions are taken in any phase as long as recording runs; ReserveReception
            // decides what is kept.
            if (stopped || !IsDemoSeat(seat)) return;
            byte[] buffer;
            int offset;
            if (!ReserveReception(2, 16,
                    arrivalTick, out buffer, out offset)) return;
            MatchTraceRecords.Frames(buffer, offset, arrivalTick, clientTick, (byte)seat,
                moveX, moveY, aimX, aimY, buttons, rank);
        }

        public void AppendEdge(uint arrivalTick, uint clientTick, int seat, sbyte moveX, sbyte moveY,
            sbyte aimX, sbyte aimY, byte buttons, byte origin, byte rank, uint commandTick)
        {
            if (stopped || !IsDemoSeat(seat)) return;
            byte[] buffer;
            int offset;
            if (!ReserveReception(4, 20,
                    arrivalTick, out buffer, out offset)) return;
            MatchTraceRecords.Edges(buffer, offset, arrivalTick, clientTick, (byte)seat,
                moveX, moveY, aimX, aimY, buttons, origin, rank, commandTick);
        }

        // Manche ouverte : reception hors tick ouvert ou avec arrivalTick
        // different du tick courant → receptionsDropped++.
        // Entre manches : flux plein → elagage des receptions de plus de 600 ticks.
        private bool ReserveReception(int stream, int size, uint arrivalTick, out byte[] buffer, out int offset)
        {
            // In an open round a reception is kept only during its own arrival tick, and a full
            // stream fails there.
            buffer = null;
            offset = 0;
            if (phase == Phase.RoundOpen)
            {
                if (!tickOpen || arrivalTick != tick) { receptionsDropped++; return false; }
                if (!Reserve(stream, size, out buffer, out offset))
                { Fail(stream == 2 ? "tampon-plein-frames" : "tampon-plein-edges"); return false; }
                return true;
            }
            // Between rounds a set is acquired just for receptions; if none is free, the reception
            // is counted as dropped.
            if (!TryAcquireSet()) { receptionsDropped++; return false; }
            // A full stream first drops receptions that arrived more than 600 ticks before this
            // one.
            if (used[stream] + size > bufferBytes)
                PruneStream(stream, arrivalTick > 600u ? arrivalTick - 600u : 0u);
            if (!Reserve(stream, size, out buffer, out offset))
            { Fail("tampon-plein-receptions-entre-manches"); return false; }
            return true;
        }

        private void PruneReceptions(uint threshold)
        {
            if (currentSet < 0) return;
            PruneStream(2, threshold);
            PruneStream(4, threshold);
        }

        /// <summary>
        /// This relies on every record starting with its arrival tick as a little-endian u32, in
        /// arrival order.
        /// </summary>
        private void PruneStream(int stream, uint threshold)
        {
            if (currentSet < 0) return;
            int recordSize = MatchTraceFormat.RecordSize(stream);
            int end = used[stream];
            if (end == 0) return;
            byte[] buffer = compressor.Buffer(currentSet, stream);
            // Leading records below the threshold are skipped and the rest slide to the front:
            // with 16-byte records at ticks 100, 200 and 700 and a threshold of 400, keep becomes
            // 32 and one record moves.
            int keep = 0;
            while (keep < end && ReadU32(buffer, keep) < threshold) keep += recordSize;
            if (keep == 0) return;
            if (keep < end) Buffer.BlockCopy(buffer, keep, buffer, 0, end - keep);
            used[stream] = end - keep;
        }

        /// <summary>
        /// Little-endian, matching how PruneStream reads arrival ticks.
        /// </summary>
        private static uint ReadU32(byte[] buffer, int offset)
        {
            return (uint)buffer[offset] | ((uint)buffer[offset + 1] << 8)
                | ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
        }

        // Borne a 65535, remis a zero a l'emission du net.
        public void NoteCommandResult(int seat, bool admitted)
        {
            // Counts are only kept for demo seats while recording runs.
            if (stopped || !IsDemoSeat(seat)) return;
            if (admitted)
            { if (commandsAdmitted[seat] < 65535) commandsAdmitted[seat]++; }
            else if (commandsRefused[seat] < 65535) commandsRefused[seat]++;
        }

        // Hors manche ouverte ou hors tick courant → droppedEvents++.
        public void AppendEvent(in MatchTraceEventRecord record, in MatchTraceSixInts scores,
            in MatchTraceSixInts penalties)
        {
            if (stopped) return;
            // Events outside the open tick, including late ones tagged with an earlier tick, are
            // counted as dropped and never written.
            if (phase != Phase.RoundOpen || !tickOpen || record.Tick != tick)
            {
                droppedEvents++;
                droppedByType[record.Type < droppedByType.Length ? record.Type : droppedByType.Length - 1]++;
                return;
            }
            // The count is stored in 16 bits, hence the limit.
            if (tickEvents == ushort.MaxValue) { Fail("trop-d-evenements"); return; }
            byte[] buffer;
            int offset;
            if (!Reserve(11, 60, out buffer, out offset))
            { Fail("tampon-plein-events"); return; }
            MatchTraceRecords.Events(buffer, offset, record);
            tickEvents++;
            // Types 7 and 8 drive the round's End label in CloseCurrentRound and also write a
            // 56-byte score record to stream 12.
            if (record.Type == 7) roundSawRoundEnded = true;
            if (record.Type == 8) roundSawMatchEnded = true;
            if (record.Type == 7 || record.Type == 8)
            {
                if (!Reserve(12, 56, out buffer, out offset))
                { Fail("tampon-plein-scores"); return; }
                MatchTraceRecords.Scores(buffer, offset, record.Tick, record.EventId, scores, penalties);
            }
        }

        public void AddCost(long stopwatchTicks, long allocatedBytes)
        {
            // Example: with a Frequency of 10000000, 2500 stopwatch ticks add 250 microseconds.
            tickMicroseconds += stopwatchTicks * 1000000.0 / Stopwatch.Frequency;
            if (allocatedBytes > 0L) tickAllocated += allocatedBytes;
        }

        private void RecordTickCost()
        {
            // Called once for each finished tick, captured or not. A minute boundary reported by
            // the window requests a flush.
            if (costWindow.Record(tickMicroseconds, tickAllocated)) RequestCostFlush("minute");
            tickMicroseconds = 0.0;
            tickAllocated = 0L;
        }

        private void RequestCostFlush(string trigger)
        {
            // The first pending reason wins until TryTakeCostLine consumes it.
            if (costFlushTrigger == null) costFlushTrigger = trigger;
        }

        public bool TryTakeCostLine(bool force, out string line)
        {
            line = null;
            string trigger = costFlushTrigger;
            // A forced take with nothing pending flushes under fermeture. The pending reason is
            // cleared even if TryFlush produces no line.
            if (trigger == null && !force) return false;
            costFlushTrigger = null;
            return costWindow.TryFlush(trigger != null ? trigger : "fermeture", out line);
        }

        public long TicksMeasured { get { return costWindow.TotalTicks; } }
        public long MaximumAllocatedPerTick { get { return costWindow.MaximumAllocatedPerTickEver; } }

        public void Dispose()
        {
            stopped = true;
            tickOpen = false;
            inState = false;
            // Disposing stops recording without submitting a finalize request.
            compressor.Dispose();
        }

        private void Report(string line)
        {
            Action<string> sink = log;
            if (sink == null) return;
            // Exceptions from the log sink are swallowed so that logging cannot interrupt
            // recording or the game.
            try { sink(line); }
            catch (Exception) { }
        }
    }
}
