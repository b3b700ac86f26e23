/*
 * Defines the binary trace layout as constants and provides stateless helpers that produce its
 * fixed-size pieces: a table-driven CRC-32, byte transposition of record arrays and its inverse,
 * and writers for the preamble, block header and trailer. Streams have two numberings: a dense
 * index 0..12, used by per-stream tables such as record sizes, and a sparse id written on the
 * wire. StreamId and StreamIndex convert between the two, and RecordSize looks up sizes by index.
 * The writers fill caller-owned buffers at a given offset and compute nothing themselves, so the
 * caller supplies every length and checksum they store.
 */
using System;
using System.Buffers.Binary;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The pure trace wire format: constants, the IEEE CRC-32, byte-buffer
    /// transposition, and the preamble/block/trailer writers.
    /// </summary>
    public static class MatchTraceFormat
    {
        /// <summary>
        /// Written into every preamble as little-endian 16-bit values, the major version at byte 8
        /// and the minor at byte 10.
        /// </summary>
        public const ushort FormatMajor = 1;

        public const ushort FormatMinor = 0;

        /// <summary>
        /// Each writer spans exactly this many bytes from its offset. A buffer shorter than offset
        /// plus size makes the Span constructor throw before anything is written.
        /// </summary>
        public const int PreambleSize = 32;
        public const int BlockHeaderSize = 32;
        public const int TrailerSize = 24;
        /// <summary>
        /// MaxHeaderBytes is the inclusive limit WritePreamble enforces on headerLength. The limits
        /// below are 1 MiB per block, 32 MiB per trace and 256 MiB of raw data; the last is a long.
        /// </summary>
        public const int MaxHeaderBytes = 65536;
        public const int MaxBlockRawBytes = 1 << 20;
        public const int MaxTraceBytes = 32 << 20;
        public const long MaxTraceRawBytes = 256L << 20;
        public const int MaxDynamicEntries = 255;
        public const int MaxRounds = 64;
        public const int MaxSegments = 1024;
        public const int ReceptionWindowTicks = 600;

        /// <summary>
        /// At TickRate 60, MaxRecordedTicks of 2700*60 = 162000 ticks is 45 minutes, and
        /// NetPeriodTicks of 60 is one second.
        /// </summary>
        public const int NetPeriodTicks = 60;
        public const int MaxRecordedTicks = 2700 * 60;
        public const int SnapshotStride = 2;
        public const int TickRate = 60;

        /// <summary>
        /// Values that WriteBlockHeader stores in byte 5 (codec) and byte 6 (transform) of a block
        /// header.
        /// </summary>
        public const byte CodecRaw = 0;
        public const byte CodecDeflate = 1;
        public const byte TransformNone = 0;
        public const byte TransformTranspose = 1;

        /// <summary>
        /// On-wire stream ids fall in three groups (1-5, 16-21, 32-33). StreamCount, 13, equals the
        /// number of ids and of dense indexes 0..12.
        /// </summary>
        public const byte StreamTicks = 1;
        public const byte StreamInputs = 2;
        public const byte StreamFrames = 3;
        public const byte StreamNet = 4;
        public const byte StreamEdges = 5;
        public const byte StreamActors = 16;
        public const byte StreamDiscs = 17;
        public const byte StreamPickups = 18;
        public const byte StreamDecoys = 19;
        public const byte StreamZone = 20;
        public const byte StreamDynamics = 21;
        public const byte StreamEvents = 32;
        public const byte StreamScores = 33;
        public const int StreamCount = 13;

        /// <summary>
        /// Dense stream indexes used by StreamId, RecordSize and StreamIndex; each index pairs with
        /// the Size constant of the same name.
        /// </summary>
        public const int IndexTicks = 0;
        public const int IndexInputs = 1;
        public const int IndexFrames = 2;
        public const int IndexNet = 3;
        public const int IndexEdges = 4;
        public const int IndexActors = 5;
        public const int IndexDiscs = 6;
        public const int IndexPickups = 7;
        public const int IndexDecoys = 8;
        public const int IndexZone = 9;
        public const int IndexDynamics = 10;
        public const int IndexEvents = 11;
        public const int IndexScores = 12;

        public const int SizeTicks = 24;
        public const int SizeInputs = 24;
        public const int SizeFrames = 16;
        public const int SizeNet = 16;
        public const int SizeEdges = 20;
        public const int SizeActors = 88;
        public const int SizeDiscs = 44;
        public const int SizePickups = 24;
        public const int SizeDecoys = 44;
        public const int SizeZone = 28;
        public const int SizeDynamics = 36;
        public const int SizeEvents = 60;
        public const int SizeScores = 56;

        /// <summary>
        /// Tick flags are single bits of one byte and combine freely: a snapshot tick during sudden
        /// death carries 1 | 4 = 5.
        /// </summary>
        public const byte TickSuddenDeath = 1 << 0;
        public const byte TickBoundaryShrinking = 1 << 1;
        public const byte TickSnapshot = 1 << 2;
        public const byte TickWallClock = 1 << 3;

        /// <summary>
        /// InputConsumed and the flags after it are distinct bits of one byte, with values 1
        /// through 64.
        /// </summary>
        public const byte InputConsumed = 1;

        public const byte InputFront = 2;
        public const byte InputSinkClosed = 4;
        public const byte InputStarved = 8;
        public const byte InputPurged = 16;
        public const byte InputNoSink = 32;
        public const byte InputNoStep = 64;

        /// <summary>
        /// Held and front flags are two separate bit sets whose values overlap (HeldThrow and
        /// FrontAimExplicit are both 1), so a value must be read against the right set.
        /// </summary>
        public const byte HeldThrow = 1;
        public const byte HeldWave = 2;
        public const byte HeldAimExplicit = 4;

        public const byte FrontAimExplicit = 1;
        public const byte FrontAimChanged = 2;
        public const byte FrontThrowHeld = 4;
        public const byte FrontWave = 8;

        /// <summary>
        /// Actor flags use bits 0 through 20 of a uint. Disc flags below use bits 0 through 6 of a
        /// ushort, and zone flags use bits 0 and 1 of a byte.
        /// </summary>
        public const uint ActorDashing = 1u << 0;
        public const uint ActorCanDash = 1u << 1;
        public const uint ActorAiming = 1u << 2;
        public const uint ActorAttacking = 1u << 3;
        public const uint ActorCoolingAttack = 1u << 4;
        public const uint ActorStunned = 1u << 5;

        public const uint ActorFrozen = 1u << 6;
        public const uint ActorOnFire = 1u << 7;
        public const uint ActorInvulnerable = 1u << 8;
        public const uint ActorHidden = 1u << 9;
        public const uint ActorShielded = 1u << 10;
        public const uint ActorOutOfBounds = 1u << 11;
        public const uint ActorCharacterVisible = 1u << 12;
        public const uint ActorSquished = 1u << 13;
        public const uint ActorBurnt = 1u << 14;
        public const uint ActorSlimed = 1u << 15;
        public const uint ActorSlimeTiming = 1u << 16;
        public const uint ActorRescueSpent = 1u << 17;

        public const uint ActorDecoySpent = 1u << 18;
        public const uint ActorDisguised = 1u << 19;
        public const uint ActorInTheShadows = 1u << 20;

        public const ushort DiscCanBePickedUp = 1 << 0;
        public const ushort DiscGolden = 1 << 1;
        public const ushort DiscMini = 1 << 2;
        public const ushort DiscBankShotSpent = 1 << 3;

        public const ushort DiscBurning = 1 << 4;
        public const ushort DiscSliming = 1 << 5;
        public const ushort DiscInOwnerThrownList = 1 << 6;

        public const byte ZoneShrinking = 1 << 0;
        public const byte ZoneAllowsOutOfBounds = 1 << 1;

        public const byte ActorStateNone = 255;
        public const uint PresenceUnoccupied = 7;
        public const byte EventRoundEnded = 7;
        public const byte EventMatchEnded = 8;
        public const int EventTypeSlots = 32;

        /// <summary>
        /// Maps a dense index to its on-wire id; any index outside 0..12 throws instead of
        /// returning a value.
        /// </summary>
        public static byte StreamId(int index)
        {
            switch (index)
            {
                case 0: return StreamTicks;
                case 1: return StreamInputs;
                case 2: return StreamFrames;
                case 3: return StreamNet;
                case 4: return StreamEdges;
                case 5: return StreamActors;
                case 6: return StreamDiscs;
                case 7: return StreamPickups;
                case 8: return StreamDecoys;
                case 9: return StreamZone;
                case 10: return StreamDynamics;
                case 11: return StreamEvents;
                case 12: return StreamScores;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// Record size for a dense index; like StreamId, it throws for any index outside 0..12.
        /// </summary>
        public static int RecordSize(int index)
        {
            switch (index)
            {
                case 0: return SizeTicks;
                case 1: return SizeInputs;
                case 2: return SizeFrames;
                case 3: return SizeNet;
                case 4: return SizeEdges;
                case 5: return SizeActors;
                case 6: return SizeDiscs;
                case 7: return SizePickups;
                case 8: return SizeDecoys;
                case 9: return SizeZone;
                case 10: return SizeDynamics;
                case 11: return SizeEvents;
                case 12: return SizeScores;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// Inverse of StreamId for the 13 known ids. Unknown ids such as 0 or 6 return -1 instead
        /// of throwing, so callers must test for -1 before using the result as an index.
        /// </summary>
        public static int StreamIndex(byte id)
        {
            switch (id)
            {
                case StreamTicks: return IndexTicks;
                case StreamInputs: return IndexInputs;
                case StreamFrames: return IndexFrames;
                case StreamNet: return IndexNet;
                case StreamEdges: return IndexEdges;
                case StreamActors: return IndexActors;
                case StreamDiscs: return IndexDiscs;
                case StreamPickups: return IndexPickups;
                case StreamDecoys: return IndexDecoys;
                case StreamZone: return IndexZone;
                case StreamDynamics: return IndexDynamics;
                case StreamEvents: return IndexEvents;
                case StreamScores: return IndexScores;
                default: return -1;
            }
        }

        /// <summary>
        /// Only the frames and edges streams, indexes 2 and 4, count as reception streams.
        /// </summary>
        public static bool IsReceptionStream(int index)
        {
            return index == IndexFrames || index == IndexEdges;
        }

        private static readonly byte[] Magic = { (byte)'B', (byte)'B', (byte)'B', (byte)'T',
            (byte)'R', (byte)'A', (byte)'C', (byte)'E' };
        private static readonly byte[] BlockMagic = { (byte)'B', (byte)'L', (byte)'K', (byte)'1' };
        private static readonly byte[] TrailerMagic = { (byte)'B', (byte)'B', (byte)'B', (byte)'T',
            (byte)'E', (byte)'N', (byte)'D', (byte)'1' };

        /// <summary>IEEE CRC-32 table (zlib-compatible).</summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Builds the reflected table for polynomial 0xEDB88320. Each entry starts as its byte
        /// index and is shifted right eight times, with the polynomial XORed in whenever the bit
        /// shifted out is 1.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint index = 0u; index < 256u; index++)
            {
                uint value = index;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1u) != 0u ? 0xEDB88320u ^ (value >> 1) : value >> 1;
                }
                table[index] = value;
            }
            return table;
        }

        public static uint Crc32(byte[] data, int offset, int count)
        {
            return Crc32Update(0u, data, offset, count);
        }

        /// <summary>
        /// Continues a CRC from an earlier result. The inversion before and after the loop makes
        /// Crc32Update(Crc32(a), b) equal the CRC of a followed by b. Because Crc32 starts from 0,
        /// an empty range returns 0.
        /// </summary>
        public static uint Crc32Update(uint crc, byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // The range test is written as offset > Length - count, so it cannot overflow int the
            // way offset + count could.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            uint value = ~crc;
            int end = offset + count;
            for (int index = offset; index < end; index++)
            {
                // One table lookup per byte: the low byte of the running value XOR the data byte
                // selects the entry, and the running value shifts right eight bits.
                value = CrcTable[(value ^ data[index]) & 0xFF] ^ (value >> 8);
            }
            return ~value;
        }

        /// <summary>
        /// Output byte position * count + record takes source byte
        /// record * size + position.
        /// </summary>
        public static void Transpose(byte[] source, int sourceOffset, int recordCount, int recordSize,
            byte[] destination, int destinationOffset)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (recordCount < 0 || recordSize <= 0)
            {
                throw new ArgumentOutOfRangeException("recordSize");
            }
            // The total is computed as a long and the bounds are written as subtractions, so large
            // counts cannot wrap. Zero records is valid and copies nothing.
            long total = (long)recordCount * recordSize;
            if (sourceOffset < 0 || sourceOffset > source.Length - total
                || destinationOffset < 0 || destinationOffset > destination.Length - total)
            {
                throw new ArgumentOutOfRangeException("recordCount");
            }
            // Example with 2 records of size 3, source A0 A1 A2 B0 B1 B2: position 0 writes A0 B0,
            // position 1 writes A1 B1 and position 2 writes A2 B2. The result, A0 B0 A1 B1 A2 B2,
            // groups each byte position across all records.
            for (int position = 0; position < recordSize; position++)
            {
                int outputStart = destinationOffset + position * recordCount;
                int sourceIndex = sourceOffset + position;
                for (int record = 0; record < recordCount; record++)
                {
                    destination[outputStart + record] = source[sourceIndex];
                    sourceIndex += recordSize;
                }
            }
        }

        /// <summary>
        /// Inverse of Transpose with the same record count and size: A0 B0 A1 B1 A2 B2, with 2
        /// records of size 3, is restored to A0 A1 A2 B0 B1 B2.
        /// </summary>
        public static void Detranspose(byte[] source, int sourceOffset, int recordCount, int recordSize,
            byte[] destination, int destinationOffset)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (recordCount < 0 || recordSize <= 0)
            {
                throw new ArgumentOutOfRangeException("recordSize");
            }
            long total = (long)recordCount * recordSize;
            if (sourceOffset < 0 || sourceOffset > source.Length - total
                || destinationOffset < 0 || destinationOffset > destination.Length - total)
            {
                throw new ArgumentOutOfRangeException("recordCount");
            }
            for (int position = 0; position < recordSize; position++)
            {
                int inputStart = sourceOffset + position * recordCount;
                int destinationIndex = destinationOffset + position;
                for (int record = 0; record < recordCount; record++)
                {
                    destination[destinationIndex] = source[inputStart + record];
                    destinationIndex += recordSize;
                }
            }
        }

        /// <summary>
        /// headerLength must be in 1..MaxHeaderBytes. The 32 bytes are zeroed first, so bytes 20 to
        /// 31, which nothing else writes, always come out zero.
        /// </summary>
        public static void WritePreamble(byte[] destination, int offset, int headerLength, uint headerCrc32)
        {
            if (headerLength < 1 || headerLength > MaxHeaderBytes)
            {
                throw new ArgumentOutOfRangeException("headerLength");
            }
            Span<byte> span = new Span<byte>(destination, offset, PreambleSize);
            span.Clear();
            for (int index = 0; index < sizeof(ulong); index++)
            {
                span[index] = Magic[index];
            }
            // Layout, all little-endian: magic in bytes 0-7, major at 8, minor at 10
            // (IndexDynamics is 10), header length at 12 (IndexScores is 12), header CRC at 16.
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8), FormatMajor);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(IndexDynamics), FormatMinor);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(IndexScores), (uint)headerLength);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16), headerCrc32);
        }

        public static void WriteBlockHeader(byte[] destination, int offset, byte stream, byte codec,
            byte transform, ushort round, ushort recordSize, uint recordCount, uint rawLength, uint storedLength,
            uint rawCrc32, uint segment)
        {
            // All 32 bytes are written, so no clearing is needed. Layout, little-endian: magic
            // 0-3, stream 4, codec 5, transform 6, zero at 7, round 8, record size 10, record
            // count 12, raw length 16, stored length 20 (SizeEdges), raw CRC 24, segment 28
            // (SizeZone).
            Span<byte> span = new Span<byte>(destination, offset, BlockHeaderSize);
            for (int index = 0; index < sizeof(uint); index++)
            {
                span[index] = BlockMagic[index];
            }
            span[4] = stream;
            span[5] = codec;
            span[6] = transform;
            span[7] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8), round);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(IndexDynamics), recordSize);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(IndexScores), recordCount);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16), rawLength);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(SizeEdges), storedLength);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(24), rawCrc32);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(SizeZone), segment);
        }

        /// <summary>
        /// Layout: magic in bytes 0-7, block count at 8, four zero bytes at 12, total raw length as
        /// a 64-bit little-endian value at 16. Together these fill all 24 bytes.
        /// </summary>
        public static void WriteTrailer(byte[] destination, int offset, uint blockCount, ulong totalRawLength)
        {
            Span<byte> span = new Span<byte>(destination, offset, TrailerSize);
            for (int index = 0; index < sizeof(ulong); index++)
            {
                span[index] = TrailerMagic[index];
            }
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(8), blockCount);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(IndexScores), 0u);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(16), totalRawLength);
        }
    }
}
