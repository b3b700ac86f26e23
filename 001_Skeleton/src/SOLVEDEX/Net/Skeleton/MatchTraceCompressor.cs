/*
 * Compresses match trace segments on a background thread and assembles them into one in-memory
 * trace file. The caller fills one of two buffer sets of 13 streams each and hands it over with
 * TrySubmitSegment. The worker in Run takes queued jobs, checks their order and the size caps, and
 * appends each non-empty stream as a 32-byte block header plus a deflated or raw payload into 1
 * MiB chunks. After TrySubmitFinalize, the worker writes a preamble, the JSON header, the chunks
 * and a trailer into one array, hashes it, and publishes the outcome. It then optionally writes
 * the file to a sink directory and logs a summary. The gate lock and volatile fields carry shared
 * state, and busy flags tell the caller when a set may be refilled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Owns one worker thread for its whole life; Dispose stops the worker at its next wait, and
    /// the buffers are freed by whichever of Dispose or the exiting worker comes last.
    /// </summary>
    public sealed class MatchTraceCompressor : IDisposable
    {
        /// <summary>
        /// Default size in bytes of each of the 26 stream buffers.
        /// </summary>
        public const int DefaultBufferBytes = 262144;
        /// <summary>
        /// Size of each output chunk, and also the largest allowed buffer size.
        /// </summary>
        private const int ChunkBytes = 1048576;
        /// <summary>
        /// A queued segment: which buffer set holds it, its segment and round numbers, its tick
        /// range, and the byte length used in each of the 13 streams.
        /// </summary>
        private sealed class Job { public int Set, Segment, Round; public uint FirstTick, LastTick; public readonly int[] Lengths = new int[13]; }
        /// <summary>
        /// Guards the job queue, finalizeRequest, disposed and workerExited, and is the monitor the
        /// worker waits on.
        /// </summary>
        private readonly object gate = new object();
        private readonly int bufferBytes, maxTraceBytes;
        private readonly long maxTraceRawBytes;
        /// <summary>
        /// Indexed as sets[set][stream]; the field is set to null once the buffers are released, so
        /// readers must handle null.
        /// </summary>
        private byte[][][] sets;
        private readonly int staticHeaderLength;
        private readonly Action<string> log;
        /// <summary>
        /// A two-slot ring of jobs; since a set stays busy until compressed, each set has at most
        /// one job queued.
        /// </summary>
        private readonly Job[] jobs = new Job[] { new Job(), new Job() };
        /// <summary>
        /// busy[set] is 1 from submission until the worker has finished with that set or has
        /// exited.
        /// </summary>
        private readonly int[] busy = new int[2];
        /// <summary>
        /// The worker's own copy of a job's lengths, taken under the lock so the job slot can be
        /// reused at once.
        /// </summary>
        private readonly int[] workerLengths = new int[13];
        private readonly byte[] blockHeaderScratch = new byte[32];
        /// <summary>
        /// Compressed output; storedBytes is the write position across all chunks.
        /// </summary>
        private readonly List<byte[]> chunks = new List<byte[]>();
        /// <summary>
        /// Capacity 1024 segments and 64 rounds, the same limits CompressSegment enforces.
        /// </summary>
        private readonly MatchTraceSegment[] committedSegments = new MatchTraceSegment[1024];
        private readonly int[] committedPerRound = new int[64];
        /// <summary>
        /// A value of -1 disables the test fault injection.
        /// </summary>
        private int jobHead, jobCount, faultSegmentForTests = -1, faultStreamForTests = -1;
        private MatchTraceFinalizeRequest finalizeRequest;
        private bool disposed, workerExited;
        private readonly Thread thread;
        private byte[] transposeScratch;
        private MemoryStream deflateScratch;
        private long storedBytes;
        private int committedCount, committedRoundCount, blockCount;
        private long totalRawBytes;
        private string workerTruncated, workerTruncatedPublished;
        /// <summary>
        /// codecState is 0 until probed, 1 for deflate and 2 for raw; outcome holds a
        /// MatchTraceFinalOutcome value.
        /// </summary>
        private int codecState, outcome;
        private string codecReason, failureReason, summaryTruncated;
        private byte[] finalBytes;
        private long finalLength;
        private string finalSha256;
        private int summarySegments;
        private long droppedEvents, receptionsDropped;
        private string droppedByType;
        /// <summary>
        /// Validates the limits, allocates every buffer up front and starts the worker.
        /// </summary>
        public MatchTraceCompressor(int staticHeaderLength, Action<string> log, int bufferBytes = DefaultBufferBytes,
            bool forceRawCodec = false, int maxTraceBytes = 33554432,
            long maxTraceRawBytes = 0)
        {
            // A buffer must fit inside one chunk.
            if (bufferBytes < 4096 || bufferBytes > ChunkBytes) { throw new ArgumentOutOfRangeException("bufferBytes"); }
            if (maxTraceBytes < 1024 || maxTraceBytes > 33554432) { throw new ArgumentOutOfRangeException("maxTraceBytes"); }
            // Zero selects the 256 MiB default for the raw cap.
            if (maxTraceRawBytes == 0) { maxTraceRawBytes = 268435456L; }
            // The raw cap must hold at least one full buffer.
            if (maxTraceRawBytes < bufferBytes || maxTraceRawBytes > 268435456L) { throw new ArgumentOutOfRangeException("maxTraceRawBytes"); }
            this.maxTraceRawBytes = maxTraceRawBytes;
            this.maxTraceBytes = maxTraceBytes;
            this.bufferBytes = bufferBytes; this.staticHeaderLength = staticHeaderLength; this.log = log;
            sets = new byte[2][][];
            // With the default size this allocates 26 × 262144 = 6,815,744 bytes, plus a transpose
            // scratch buffer of one more buffer size.
            for (int s = 0; s < 2; s++) { sets[s] = new byte[13][]; for (int i = 0; i < 13; i++) { sets[s][i] = new byte[bufferBytes]; } }
            transposeScratch = new byte[bufferBytes];
            // Setting state 2 here makes Run skip the deflate probe.
            if (forceRawCodec) { codecState = 2; codecReason = "force-brut"; }
            // A background thread, so it does not keep the process alive.
            thread = new Thread(Run); thread.IsBackground = true; thread.Name = "SOLVEDEXMatchTraceCompression"; thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            thread.Start();
        }
        public int BufferBytes { get { return bufferBytes; } }
        /// <summary>
        /// 26 buffers: 2 sets × 13 streams.
        /// </summary>
        public long RawBufferMemoryBytes { get { return 26L * bufferBytes; } }
        public byte[] Buffer(int set, int streamIndex) { byte[][][] current = Volatile.Read(ref sets); return current == null ? null : current[set][streamIndex]; }
        public bool RawBuffersReleased { get { return Volatile.Read(ref sets) == null; } }
        public bool IsSetFree(int set) { return Volatile.Read(ref busy[set]) == 0; }
        /// <summary>
        /// Maps the internal state to 1 for deflate, 0 for raw and -1 while still unknown.
        /// </summary>
        public int Codec { get { int value = Volatile.Read(ref codecState); return value == 1 ? 1 : value == 2 ? 0 : -1; } }
        public string CodecReason { get { return Volatile.Read(ref codecReason); } }
        public MatchTraceFinalOutcome Outcome { get { return (MatchTraceFinalOutcome)Volatile.Read(ref outcome); } }
        public byte[] FinalBytes { get { return Volatile.Read(ref finalBytes); } }
        public string FinalSha256 { get { return Volatile.Read(ref finalSha256); } }
        public string FailureReason { get { return Volatile.Read(ref failureReason); } }
        public string WorkerTruncation { get { return Volatile.Read(ref workerTruncatedPublished); } }
        /// <summary>
        /// Never blocks: it returns false when the job cannot be queued, and the caller keeps
        /// ownership of that set.
        /// </summary>
        public bool TrySubmitSegment(int set, int segment, int round, uint firstTick, uint lastTick, int[] lengths)
        {
            if (lengths == null || lengths.Length != 13 || set < 0 || set > 1) { return false; }
            lock (gate)
            {
                // Refuses a job after disposal or a finalize request, when both slots are full,
                // when the set is still busy, or when the trace already failed.
                if (disposed || finalizeRequest != null || jobCount == jobs.Length || Volatile.Read(ref busy[set]) != 0 ||
                    Volatile.Read(ref outcome) == (int)MatchTraceFinalOutcome.Failed) { return false; }
                // The tail slot of the ring; for example, with head 1 and count 1 the new job goes
                // to slot 0.
                Job job = jobs[(jobHead + jobCount) % jobs.Length];
                job.Set = set; job.Segment = segment; job.Round = round; job.FirstTick = firstTick; job.LastTick = lastTick;
                // The busy flag is raised before the worker is woken, so IsSetFree turns false
                // before compression can start.
                Array.Copy(lengths, job.Lengths, lengths.Length); jobCount++; Volatile.Write(ref busy[set], 1); Monitor.Pulse(gate);
            }
            return true;
        }
        /// <summary>
        /// Only the first request is accepted; Run still drains any queued segment jobs before it
        /// finalizes.
        /// </summary>
        public bool TrySubmitFinalize(MatchTraceFinalizeRequest request)
        {
            if (request == null) { return false; }
            lock (gate) { if (disposed || finalizeRequest != null) { return false; } finalizeRequest = request; Monitor.Pulse(gate); }
            return true;
        }
        /// <summary>
        /// Builds one log line from the published counters; a null upload prints as "inconnu".
        /// </summary>
        public string Summary(string upload)
        {
            return "[SOLVEDEXNet] MATCH_TRACE_SUMMARY bytes=" + Volatile.Read(ref finalLength).ToString(CultureInfo.InvariantCulture) +
                " raw=" + Volatile.Read(ref totalRawBytes).ToString(CultureInfo.InvariantCulture) + " blocks=" + Volatile.Read(ref blockCount).ToString(CultureInfo.InvariantCulture) +
                " segments=" + Volatile.Read(ref summarySegments).ToString(CultureInfo.InvariantCulture) + " truncated=" + (Volatile.Read(ref summaryTruncated) ?? "none") +
                " dropped_events=" + Volatile.Read(ref droppedEvents).ToString(CultureInfo.InvariantCulture) + " upload=" + (upload ?? "inconnu") +
                " dropped_by_type=" + (Volatile.Read(ref droppedByType) ?? "none") +
                " receptions_dropped=" + Volatile.Read(ref receptionsDropped).ToString(CultureInfo.InvariantCulture) +
                " codec=" + Codec.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Drops the reference to the assembled file so it can be collected; FinalBytes then
        /// returns null.
        /// </summary>
        public void ReleaseFinal() { lock (gate) { Volatile.Write(ref finalBytes, null); } }
        /// <summary>
        /// Clears queued work, fails a still-pending outcome, and frees the buffers now only if the
        /// worker is gone; otherwise ExitWorker frees them.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) { return; }
                disposed = true; jobCount = 0; finalizeRequest = null; Volatile.Write(ref finalBytes, null);
                if (Volatile.Read(ref outcome) == (int)MatchTraceFinalOutcome.Pending)
                {
                    Volatile.Write(ref failureReason, "terminee");
                    Volatile.Write(ref outcome, (int)MatchTraceFinalOutcome.Failed);
                }
                if (workerExited) { ReleaseBuffersUnderGate(); }
                // Wakes the worker so it sees disposed and leaves its loop.
                Monitor.PulseAll(gate);
            }
        }
        public bool IsDisposed { get { lock (gate) { return disposed; } } }
        /// <summary>
        /// Must be called with gate held.
        /// </summary>
        private void ReleaseBuffersUnderGate() { Volatile.Write(ref sets, null); transposeScratch = null; deflateScratch = null; chunks.Clear(); chunks.TrimExcess(); }
        /// <summary>
        /// Clears both busy flags so a caller polling IsSetFree is not left waiting after the
        /// worker stops.
        /// </summary>
        private void ExitWorker()
        {
            lock (gate)
            {
                workerExited = true;
                ReleaseBuffersUnderGate();
                Volatile.Write(ref busy[0], 0); Volatile.Write(ref busy[1], 0);
            }
        }
        /// <summary>
        /// Returns true once the worker thread has ended within the timeout.
        /// </summary>
        public bool WaitForCompletion(int milliseconds) { return thread.Join(milliseconds); }
        private void Run()
        {
            try
            {
                // Probes deflate only when raw was not forced.
                if (Volatile.Read(ref codecState) == 0)
                {
                    string reason; bool ok = MatchTraceCodecProbe.TryDeflateRoundTrip(out reason);
                    Volatile.Write(ref codecReason, reason); Volatile.Write(ref codecState, ok ? 1 : 2);
                }
                // Initial capacity of one buffer plus an eighth plus 1024 bytes, to hold deflate
                // output without regrowing in most cases.
                deflateScratch = new MemoryStream(bufferBytes + (bufferBytes / 8) + 1024);
                while (true)
                {
                    MatchTraceFinalizeRequest job = null; bool ownJob = false; int set = 0, segment = 0, round = 0; uint first = 0, last = 0;
                    lock (gate)
                    {
                        // Sleeps until there is a job, a finalize request, or disposal.
                        while (jobCount == 0 && finalizeRequest == null && !disposed) { Monitor.Wait(gate); }
                        // Disposal wins; Dispose has already emptied the queue.
                        if (disposed) { break; }
                        // Segment jobs are taken before finalize, so every segment submitted
                        // earlier is included.
                        if (jobCount > 0)
                        {
                            Job source = jobs[jobHead]; set = source.Set; segment = source.Segment; round = source.Round; first = source.FirstTick; last = source.LastTick;
                            Array.Copy(source.Lengths, workerLengths, workerLengths.Length);
                            jobHead = (jobHead + 1) % jobs.Length; jobCount--; ownJob = true;
                        }
                        else if (finalizeRequest != null) { job = finalizeRequest; }
                    }
                    if (ownJob)
                    {
                        // A compression exception truncates the trace instead of failing it; later
                        // segments are then skipped by CompressSegment's early return.
                        try { CompressSegment(set, segment, round, first, last); }
                        catch (Exception ex) { if (workerTruncated == null) { workerTruncated = "recorder-failed"; } Report("[SOLVEDEXNet] MATCH_TRACE_RECORDER_FAILED stage=compression type=" + ex.GetType().Name); }
                        finally { if (workerTruncated != null) { Volatile.Write(ref workerTruncatedPublished, workerTruncated); } Volatile.Write(ref busy[set], 0); }
                        continue;
                    }
                    // After finalizing, the loop ends and the worker exits.
                    if (job != null) { Finalize(job); }
                    break;
                }
                ExitWorker();
            }
            catch (Exception ex) { lock (gate) { Volatile.Write(ref failureReason, "fil-" + ex.GetType().Name); if (Volatile.Read(ref outcome) == (int)MatchTraceFinalOutcome.Pending) { Volatile.Write(ref outcome, (int)MatchTraceFinalOutcome.Failed); } } ExitWorker(); }
        }
        /// <summary>
        /// Checks order and caps, appends this segment's blocks, and records it only if every block
        /// fits.
        /// </summary>
        private void CompressSegment(int set, int segment, int round, uint first, uint last)
        {
            // Once truncated, segments are ignored but their sets are still released by Run.
            if (workerTruncated != null) { return; }
            // Segments must arrive numbered 0, 1, 2 and so on without gaps, up to 1023.
            if (segment != committedCount || segment >= 1024) { throw new InvalidOperationException("segment-hors-ordre"); }
            // A round may repeat the latest round or go higher; for example, with
            // committedRoundCount 3, round 2 or above passes and round 1 throws.
            if (round < 0 || round >= 64 || round < committedRoundCount - 1) { throw new InvalidOperationException("manche-hors-ordre"); }
            long raw = 0;
            for (int stream = 0; stream < 13; stream++)
            {
                int length = workerLengths[stream];
                // Each stream length must be a whole number of that stream's records.
                if (length < 0 || length > bufferBytes || (length % MatchTraceFormat.RecordSize(stream)) != 0) { throw new InvalidOperationException("longueur-de-flux-invalide"); }
                raw += length;
            }
            int plannedRounds = Math.Max(committedRoundCount, round + 1);
            // The header bound is estimated as if this segment were already committed.
            long projectedHeader = MatchTraceHeaderJson.UpperBound(staticHeaderLength, plannedRounds, committedCount + 1);
            // Exceeding the raw cap or a 64 KiB header bound truncates the trace before anything
            // is appended.
            if (Volatile.Read(ref totalRawBytes) + raw > maxTraceRawBytes || projectedHeader > 65536L)
            {
                workerTruncated = "cap-bytes"; return;
            }
            bool deflate = Volatile.Read(ref codecState) == 1;
            byte[][][] setsLocal = Volatile.Read(ref sets);
            // Snapshot taken so that a cap miss or an exception can roll the write position back.
            long entryStoredBytes = storedBytes;
            int appendedBlocks = 0;
            try
            {
                for (int stream = 0; stream < 13; stream++)
                {
                    int length = workerLengths[stream]; if (length == 0) { continue; }
                    int recordSize = MatchTraceFormat.RecordSize(stream); byte[] owned = setsLocal[set][stream]; int records = length / recordSize;
                    // The CRC covers the raw, untransposed bytes.
                    uint crc = MatchTraceFormat.Crc32(owned, 0, length); int stored = length;
                    if (deflate)
                    {
                        // The records are rearranged with Transpose into the scratch buffer before
                        // deflating.
                        MatchTraceFormat.Transpose(owned, 0, records, recordSize, transposeScratch, 0);
                        deflateScratch.SetLength(0);
                        // leaveOpen keeps the scratch stream usable; disposing the deflater
                        // flushes the final compressed bytes.
                        using (var deflater = new DeflateStream(deflateScratch, CompressionLevel.Fastest, true)) { deflater.Write(transposeScratch, 0, length); }
                        stored = checked((int)(deflateScratch.Length));
                        // The header records the round, record size, record count, raw and stored
                        // lengths, CRC and segment; the checked cast throws for a round above the
                        // ushort range.
                        MatchTraceFormat.WriteBlockHeader(blockHeaderScratch, 0, MatchTraceFormat.StreamId(stream), 1, 1, checked((ushort)round), (ushort)recordSize, (uint)records, (uint)length, (uint)stored, crc, (uint)segment);
                        Append(blockHeaderScratch, 0, 32); Append(deflateScratch.GetBuffer(), 0, stored);
                    }
                    else
                    {
                        MatchTraceFormat.WriteBlockHeader(blockHeaderScratch, 0, MatchTraceFormat.StreamId(stream), 0, 0, checked((ushort)round), (ushort)recordSize, (uint)records, (uint)length, (uint)length, crc, (uint)segment);
                        Append(blockHeaderScratch, 0, 32); Append(owned, 0, length);
                    }
                    appendedBlocks++;
                    InjectFaultForTests(segment, stream);
                }
                // The same layout Finalize uses: a 32-byte preamble, the header bound, the stored
                // bytes and a 24-byte trailer.
                long trailingReserve = 32L + projectedHeader + storedBytes + 24L;
                if (trailingReserve > maxTraceBytes)
                {
                    // Only the position is rolled back; bytes already copied past it stay in the
                    // chunks but are never read, because Finalize copies just storedBytes.
                    storedBytes = entryStoredBytes;
                    workerTruncated = "cap-bytes";
                    return;
                }
            }
            catch { storedBytes = entryStoredBytes; throw; }
            // Bookkeeping happens only after every block was appended and the cap held.
            committedSegments[committedCount] = new MatchTraceSegment { Round = round, FirstTick = first, LastTick = last };
            committedPerRound[round]++;
            if (round + 1 > committedRoundCount) { committedRoundCount = round + 1; }
            // Interlocked, because Summary reads these counters from other threads.
            committedCount++; Interlocked.Add(ref blockCount, appendedBlocks); Interlocked.Add(ref totalRawBytes, raw);
        }
        /// <summary>
        /// The armed fault fires once and then disarms itself.
        /// </summary>
        private void InjectFaultForTests(int segment, int stream)
        {
            if (segment != faultSegmentForTests || stream != faultStreamForTests) { return; }
            faultSegmentForTests = -1;
            throw new InvalidOperationException("faute-injectee-banc");
        }
        /// <summary>
        /// Splits a write across chunk boundaries; for example, at storedBytes 1,048,000 a
        /// 1000-byte write puts 576 bytes in chunk 0 and 424 in a new chunk 1.
        /// </summary>
        private void Append(byte[] source, int offset, int count)
        {
            while (count > 0)
            {
                int chunk = (int)(storedBytes / ChunkBytes), within = (int)(storedBytes % ChunkBytes);
                // A new chunk is allocated only when the write position reaches past the last one.
                if (chunk == chunks.Count) { chunks.Add(new byte[ChunkBytes]); }
                int amount = Math.Min(count, ChunkBytes - within); System.Buffer.BlockCopy(source, offset, chunks[chunk], within, amount);
                offset += amount; count -= amount; storedBytes += amount;
            }
        }
        /// <summary>
        /// Publishes the counters, builds the round list and header, assembles the file and hands
        /// it to the sink.
        /// </summary>
        private void Finalize(MatchTraceFinalizeRequest request)
        {
            Volatile.Write(ref droppedEvents, request.DroppedEvents); Volatile.Write(ref droppedByType, request.DroppedByType); Volatile.Write(ref receptionsDropped, request.ReceptionsDropped);
            // A worker truncation takes precedence over the one reported by the request.
            string truncated = workerTruncated ?? request.MainTruncated; Volatile.Write(ref summaryTruncated, truncated); Volatile.Write(ref summarySegments, committedCount);
            // With no committed segment there is no file, only the Empty outcome.
            if (committedCount == 0) { Release(); if (Publish(MatchTraceFinalOutcome.Empty, null, null, null)) { FinishSink(request, null); } return; }
            var committedCopy = new MatchTraceSegment[committedCount]; Array.Copy(committedSegments, committedCopy, committedCount);
            var promotedRounds = new List<MatchTraceRound>();
            // Merges consecutive segments into rounds; for example, segment rounds 0, 0, 1 give
            // round 0 from segment 0's first tick to segment 1's last tick, then round 1.
            for (int i = 0; i < committedCopy.Length; i++)
            {
                var segment = committedCopy[i];
                // These exceptions reach Run's outer catch, which marks the trace Failed with
                // reason "fil-" plus the type name.
                if (segment.Round >= request.RoundCount)
                {
                    throw new InvalidOperationException("manche-inconnue");
                }
                if (segment.Round == promotedRounds.Count)
                {
                    MatchTraceRound round = request.Rounds[segment.Round];
                    round.FirstTick = segment.FirstTick; round.LastTick = segment.LastTick;
                    promotedRounds.Add(round);
                }
                else if (segment.Round == promotedRounds.Count - 1)
                {
                    MatchTraceRound round = promotedRounds[promotedRounds.Count - 1]; round.LastTick = segment.LastTick;
                    promotedRounds[promotedRounds.Count - 1] = round;
                }
                else { throw new InvalidOperationException("manches-non-contigues"); }
            }
            for (int round = 0; round < promotedRounds.Count; round++)
            {
                // A round that committed fewer segments than proposed is marked "interrupted".
                int proposed = request.ProposedSegmentsPerRound[round];
                if (committedPerRound[round] < proposed)
                {
                    MatchTraceRound item = promotedRounds[round];
                    item.End = "interrupted"; promotedRounds[round] = item;
                }
            }
            string header = MatchTraceHeaderJson.Build(request.Header, promotedRounds, committedCopy, request.ResultMode, truncated);
            // The strict encoder throws on invalid UTF-16; the encoded header must be 1 to 65536
            // bytes.
            byte[] headerJson = new UTF8Encoding(false, true).GetBytes(header); if (headerJson.Length < 1 || headerJson.Length > 65536) { Release(); if (Publish(MatchTraceFinalOutcome.Failed, null, null, "en-tete-hors-borne")) { FinishSink(request, null); } return; }
            // Preamble, header, stored blocks and trailer, in that order.
            long total = 32 + headerJson.Length + storedBytes + 24L;
            if (total > maxTraceBytes) { Release(); if (Publish(MatchTraceFinalOutcome.Failed, null, null, "plafond-depasse-a-l-assemblage")) { FinishSink(request, null); } return; }
            byte[] file = new byte[total];
            MatchTraceFormat.WritePreamble(file, 0, headerJson.Length, MatchTraceFormat.Crc32(headerJson, 0, headerJson.Length));
            System.Buffer.BlockCopy(headerJson, 0, file, 32, headerJson.Length);
            int offset = 32 + headerJson.Length; long remaining = storedBytes; int chunk = 0;
            while (remaining > 0)
            {
                int amount = (int)Math.Min(ChunkBytes, remaining); System.Buffer.BlockCopy(chunks[chunk], 0, file, offset, amount);
                offset += amount; remaining -= amount; chunk++;
            }
            // The chunks are released as soon as they are copied, before hashing.
            MatchTraceFormat.WriteTrailer(file, offset, (uint)Volatile.Read(ref blockCount), (ulong)Volatile.Read(ref totalRawBytes)); Release();
            // Lowercase hex SHA-256 of the complete file.
            string sha; using (SHA256 hash = SHA256.Create()) { sha = Hex(hash.ComputeHash(file)); }
            // If Dispose ran meanwhile, Publish refuses and nothing goes to the sink.
            if (!Publish(MatchTraceFinalOutcome.Ready, file, sha, null)) { return; }
            FinishSink(request, file);
        }
        /// <summary>
        /// Publishes under the gate so it cannot interleave with Dispose; the bytes are written
        /// after the hash and length, and the outcome last.
        /// </summary>
        private bool Publish(MatchTraceFinalOutcome result, byte[] file, string sha, string reason)
        { lock (gate) { if (disposed) { return false; } if (reason != null) { Volatile.Write(ref failureReason, reason); } if (file != null) { Volatile.Write(ref finalSha256, sha); Volatile.Write(ref finalLength, (long)file.Length); Volatile.Write(ref finalBytes, file); } Volatile.Write(ref outcome, (int)result); return true; } }
        /// <summary>
        /// Frees only the output storage; the stream buffers stay until ExitWorker.
        /// </summary>
        private void Release() { chunks.Clear(); chunks.TrimExcess(); deflateScratch = null; }
        /// <summary>
        /// Without a sink directory nothing is written and no summary is logged.
        /// </summary>
        private void FinishSink(MatchTraceFinalizeRequest request, byte[] file)
        {
            if (request.SinkDirectory == null) { return; }
            string upload;
            // Empty and failed outcomes are logged as dropped with their cause.
            if (file == null) { upload = "dropped:" + (Outcome == MatchTraceFinalOutcome.Empty ? "empty" : "assembly-failed"); }
            else
            {
                try
                {
                    Directory.CreateDirectory(request.SinkDirectory);
                    string path = Path.Combine(request.SinkDirectory, request.Header.TraceId + ".bbbtrace");
                    // Writes to a .part file first, then deletes any existing file and moves the
                    // temp file into place.
                    string temp = path + ".part"; File.WriteAllBytes(temp, file); if (File.Exists(path)) { File.Delete(path); } File.Move(temp, path);
                    upload = "sink";
                }
                catch (Exception ex) { upload = "dropped:sink-" + ex.GetType().Name; }
                // The file is released whether or not the write succeeded.
                ReleaseFinal();
            }
            Report(Summary(upload));
        }
        /// <summary>
        /// Swallows logger exceptions so logging cannot stop the worker.
        /// </summary>
        private void Report(string line) { Action<string> output = log; if (output == null) { return; } try { output(line); } catch (Exception) { } }
        /// <summary>
        /// Two lowercase hex digits per byte, high nibble first; for example, 0xA7 gives "a7".
        /// </summary>
        public static string Hex(byte[] bytes) { var chars = new char[bytes.Length * 2]; for (int i = 0; i < bytes.Length; i++) { chars[i * 2] = "0123456789abcdef"[bytes[i] >> 4]; chars[i * 2 + 1] = "0123456789abcdef"[bytes[i] & 15]; } return new string(chars); }
    }
    /// <summary>
    /// Checks that deflate round-trips correctly on this runtime.
    /// </summary>
    public static class MatchTraceCodecProbe
    {
        /// <summary>
        /// Runs the probe on its own background thread and only logs the result; any startup
        /// exception is swallowed.
        /// </summary>
        public static void StartAtServerBootIfRequested(Func<string, string> readEnvironment)
        {
            try
            {
                // The probe only runs at boot when SOLVEDEX_MATCH_TRACE is set, whatever its
                // value.
                if (readEnvironment == null || readEnvironment("SOLVEDEX_MATCH_TRACE") == null) { return; }
                var thread = new Thread(delegate()
                {
                    string reason;
                    bool ok = TryDeflateRoundTrip(out reason);
                    UnityEngine.Debug.Log("[SOLVEDEXNet] MATCH_TRACE_CODEC codec=" + (ok ? "1" : "0") + " reason=" + reason + " source=demarrage");
                });
                thread.IsBackground = true; thread.Name = "SOLVEDEXMatchTraceCodecProbe"; thread.Priority = System.Threading.ThreadPriority.BelowNormal;
                thread.Start();
            }
            catch (Exception) { }
        }
        public static bool TryDeflateRoundTrip(out string reason)
        {
            try
            {
                // Fills a fixed deterministic 4096-byte pattern.
                byte[] input = new byte[4096]; for (int i = 0; i < input.Length; i++) { input[i] = (byte)((i * 31) ^ (i >> 3) ^ (i % 7 == 0 ? 90 : 0)); }
                byte[] compressed; using (var backing = new MemoryStream()) {
                    using (var deflate = new DeflateStream(backing, CompressionLevel.Fastest, true)) { deflate.Write(input, 0, input.Length); }
                    compressed = backing.ToArray(); }
                // One spare byte, so any extra decompressed data shows up as a length mismatch.
                byte[] output = new byte[input.Length + 1]; int total = 0;
                using (var inflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress)) {
                    // Reads until the output array is full or the stream ends.
                    int value; while (total < output.Length && (value = inflate.Read(output, total, output.Length - total)) > 0) { total += value; } }
                if (total != input.Length) { reason = "aller-retour-longueur"; return false; }
                for (int i = 0; i < input.Length; i++) { if (output[i] != input[i]) { reason = "aller-retour-contenu"; return false; } }
                reason = "ok"; return true;
            }
            catch (Exception ex) { reason = ex.GetType().Name; return false; }
        }
    }
}
