/*
 * Encodes and decodes the game's network messages on Unity Transport data streams. Each Write
 * method emits a one-byte message type followed by fixed-order fields, and the matching TryRead
 * method parses those fields in the same order. Readers compare the bytes left against a size
 * constant before reading, and also return false if the reader recorded a failed read, so a short
 * packet yields false rather than partly filled output. Commands carry one to three five-byte
 * input frames plus a causal-edge tail handled by PlayableOnlineCausalEdgeProtocol, which is
 * parsed into a scratch array the caller supplies. Snapshot and event payloads are prefixed with a
 * ushort length and capped at MaxSnapshotPayload and MaxEventPayload.
 */
using System;
using Unity.Collections;

// NetProtocol is the one place that knows the wire format. Clients and server
// both read and write exclusively through Write*/TryRead* below, so nothing
// else touches a raw byte. TryRead* methods expect the message type byte to
// have been consumed already.
//
// The Command input block is option-neutral: it carries raw input frames only.
// The explicit aim-written flag keeps a lost zero-input command from
// masquerading as active aim.
public static class NetProtocol
{
    /// <summary>
    /// Sent as the whole body of a client hello; TryReadClientHello only returns the value, so
    /// comparing it is up to the caller.
    /// </summary>
    public const ushort ProtocolVersion = 35;
    public const ushort DefaultPort = 7777;
    public const int TickRate = 60;
    /// <summary>
    /// 1/60, about 0.0167 seconds per tick.
    /// </summary>
    public const float TickInterval = 1f / TickRate;
    public const int DefaultSnapshotRate = 60;
    /// <summary>
    /// IsValidCommandInputCount enforces these bounds when writing and when reading, and also caps
    /// the count at clientTick.
    /// </summary>
    public const byte MinimumCommandInputCount = 1;
    public const byte MaximumCommandInputCount = 3;

    // Upper bound for one command packet, including its causal-edge tail.
    public const int MaximumCommandPacketBytes = 598;

    /// <summary>
    /// WriteSnapshot silently truncates longer payloads to this size, while TryReadSnapshot rejects
    /// a length prefix above it; a 1500-byte payload is sent as its first 1200 bytes.
    /// </summary>
    public const int MaxSnapshotPayload = 1200;
    public const int MaxEventPayload = 256;

    /// <summary>
    /// Each Write method emits one of these as its first byte; the TryRead methods do not read it.
    /// </summary>
    public const byte MsgClientHello = 1;
    public const byte MsgServerWelcome = 2;
    public const byte MsgCommand = 3;
    public const byte MsgSnapshot = 4;
    public const byte MsgEvent = 5;
    public const byte MsgPing = 6;
    public const byte MsgPong = 7;

    // Button bits.
    public const byte BtnDash = 1 << 0;
    public const byte BtnAttack = 1 << 1;
    public const byte BtnThrow = 1 << 2;
    public const byte BtnThrowHeld = 1 << 3;
    public const byte BtnWave = 1 << 4;
    // Explicit aim-write flag. This is deliberately separate from the
    // integer axes: 0 remains a real direction, while a frame without this
    // flag writes no aim. BtnAimChanged marks that the aim actually changed.
    public const byte BtnAimExplicit = 1 << 5;
    public const byte BtnAimChanged = 1 << 6;
    // The same bits under the names the runtime's input code uses.
    public const byte ButtonDash = BtnDash;
    public const byte ButtonAttack = BtnAttack;
    public const byte ButtonThrowRelease = BtnThrow;
    public const byte ButtonThrowHeld = BtnThrowHeld;
    public const byte ButtonWave = BtnWave;
    public const byte ButtonAimExplicit = BtnAimExplicit;
    public const byte ButtonAimChanged = BtnAimChanged;

    /// <summary>
    /// ReadPayload returns this one instance for every zero-length payload, so empty snapshots and
    /// events allocate nothing.
    /// </summary>
    public static readonly byte[] EmptyPayload = new byte[0];

    /// <summary>
    /// Five bytes on the wire in field order; the axes are normally produced by QuantizeAxis.
    /// </summary>
    public struct InputFrame
    {
        public sbyte moveX;
        public sbyte moveY;
        public sbyte aimX;
        public sbyte aimY;
        public byte buttons;
    }

    /// <summary>
    /// Only the first inputCount frames are written or read; for a count of 1, input1 and input2
    /// stay default after parsing. Only the first causalEdgeCount entries of causalEdges are
    /// meaningful.
    /// </summary>
    public struct Command
    {
        public uint clientTick;
        public byte inputCount;
        public InputFrame input0;
        public InputFrame input1;
        public InputFrame input2;
        public PlayableOnlineCausalEdgeRecord[] causalEdges;
        public int causalEdgeCount;
    }

    /// <summary>
    /// The payload is opaque here; this class only length-prefixes and caps it.
    /// </summary>
    public struct Snapshot
    {
        public uint serverTick;
        public uint lastProcessedInputTick;
        public byte[] payload;
    }

    public struct EventMsg
    {
        public byte type;
        public byte[] payload;
    }

    // sizeof(version).
    private const int SizeClientHello = sizeof(ushort);

    // sizeof(seatId).
    private const int SizeServerWelcome = sizeof(byte);

    // moveX, moveY, aimX, aimY, buttons.
    private const int SizeInputFrame = sizeof(sbyte) + sizeof(sbyte) + sizeof(sbyte)
        + sizeof(sbyte) + sizeof(byte);

    // clientTick, inputCount.
    private const int SizeCommandHeader = sizeof(uint) + sizeof(byte);
    // One input frame plus the smallest causal-edge tail.
    private const int SizeCommandTailMinimum = SizeInputFrame + sizeof(byte);

    // serverTick, lastProcessedInputTick, payload length prefix.
    private const int SizeSnapshotHeader = sizeof(uint) + sizeof(uint) + sizeof(ushort);

    // eventType, payload length prefix.
    private const int SizeEventHeader = sizeof(byte) + sizeof(ushort);

    /// <summary>
    /// Body size of both ping and pong, read through TryReadTimeMs.
    /// </summary>
    private const int SizeTimeMs = sizeof(uint);

    // Quantizes a [-1,1] axis to the sbyte range. Values are clamped first so a
    // bad input read cannot wrap around into the opposite key state.
    public static sbyte QuantizeAxis(float value)
    {
        // For example, 0.5 becomes 63.5 and rounds to 64, and 1.3 clamps to 1 and becomes 127.
        // Since the range is scaled by 127, -128 is never produced.
        return (sbyte)UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Clamp(value, -1f, 1f) * 127f);
    }

    public static float DequantizeAxis(sbyte quantized)
    {
        // The round trip is not exact: 0.5 comes back as 64/127, about 0.504.
        return quantized / 127f;
    }

    public static void WriteClientHello(ref DataStreamWriter writer)
    {
        writer.WriteByte(MsgClientHello);
        writer.WriteUShort(ProtocolVersion);
    }

    public static void WriteServerWelcome(ref DataStreamWriter writer, byte seatId)
    {
        writer.WriteByte(MsgServerWelcome);
        writer.WriteByte(seatId);
    }

    public static void WriteCommand(ref DataStreamWriter writer, in Command cmd)
    {
        // Validation happens before anything is written, so an invalid count leaves the writer
        // untouched instead of holding half a message.
        if (!IsValidCommandInputCount(cmd.clientTick, cmd.inputCount))
            throw new ArgumentOutOfRangeException(nameof(cmd.inputCount));

        writer.WriteByte(MsgCommand);
        writer.WriteUInt(cmd.clientTick);
        writer.WriteByte(cmd.inputCount);
        WriteInputFrame(ref writer, cmd.input0);
        // The reader relies on inputCount to know how many frames follow, so the frames must stay
        // in this order with none skipped.
        if (cmd.inputCount >= 2) WriteInputFrame(ref writer, cmd.input1);
        if (cmd.inputCount >= 3) WriteInputFrame(ref writer, cmd.input2);
        // The clientTick is passed along to the tail encoder, and TryRead receives the same tick
        // when decoding.
        PlayableOnlineCausalEdgeProtocol.Write(ref writer, cmd.causalEdges, cmd.causalEdgeCount, cmd.clientTick);
    }

    private static void WriteInputFrame(ref DataStreamWriter writer, in InputFrame frame)
    {
        // An unchecked cast keeps the bit pattern, so -1 is sent as 0xFF and ReadInputFrame turns
        // it back into -1.
        writer.WriteByte(unchecked((byte)frame.moveX));
        writer.WriteByte(unchecked((byte)frame.moveY));
        writer.WriteByte(unchecked((byte)frame.aimX));
        writer.WriteByte(unchecked((byte)frame.aimY));
        writer.WriteByte(frame.buttons);
    }

    public static void WriteSnapshot(ref DataStreamWriter writer, uint serverTick,
        uint lastProcessedInputTick, byte[] payload, int payloadLength)
    {
        // A null payload still sends a full header with length 0. A length past the end of the
        // array is clipped to the array.
        if (payload == null) payloadLength = 0;
        else if (payloadLength > payload.Length) payloadLength = payload.Length;

        if (payloadLength > MaxSnapshotPayload)
            payloadLength = MaxSnapshotPayload;

        writer.WriteByte(MsgSnapshot);
        writer.WriteUInt(serverTick);
        writer.WriteUInt(lastProcessedInputTick);
        // After the cap, the length is at most 1200, so the ushort cast cannot wrap.
        writer.WriteUShort((ushort)payloadLength);

        for (int i = 0; i < payloadLength; i++)
            writer.WriteByte(payload[i]);
    }

    public static void WriteEvent(ref DataStreamWriter writer, byte eventType,
        byte[] payload, int payloadLength)
    {
        if (payload == null) payloadLength = 0;
        else if (payloadLength > payload.Length) payloadLength = payload.Length;

        // The same clipping as snapshots, capped at 256 bytes.
        if (payloadLength > MaxEventPayload)
            payloadLength = MaxEventPayload;

        writer.WriteByte(MsgEvent);
        writer.WriteByte(eventType);
        writer.WriteUShort((ushort)payloadLength);

        for (int i = 0; i < payloadLength; i++)
            writer.WriteByte(payload[i]);
    }

    /// <summary>
    /// The body is the caller's timestamp as a 4-byte uint.
    /// </summary>
    public static void WritePing(ref DataStreamWriter writer, uint clientTimeMs)
    {
        writer.WriteByte(MsgPing);
        writer.WriteUInt(clientTimeMs);
    }

    /// <summary>
    /// The layout is the same as a ping; only the type byte differs, and it carries whatever
    /// clientTimeMs it is given.
    /// </summary>
    public static void WritePong(ref DataStreamWriter writer, uint clientTimeMs)
    {
        writer.WriteByte(MsgPong);
        writer.WriteUInt(clientTimeMs);
    }

    private static int Remaining(ref DataStreamReader reader)
    {
        // Unread bytes left in the packet; every TryRead checks this before reading.
        return reader.Length - reader.GetBytesRead();
    }

    public static bool TryReadClientHello(ref DataStreamReader reader, out ushort version)
    {
        version = 0;
        // A packet with fewer than 2 bytes left returns false with version still 0.
        if (Remaining(ref reader) < SizeClientHello) return false;
        version = reader.ReadUShort();
        return !reader.HasFailedReads;
    }

    public static bool TryReadServerWelcome(ref DataStreamReader reader, out byte seatId)
    {
        seatId = 0;
        if (Remaining(ref reader) < SizeServerWelcome) return false;
        seatId = reader.ReadByte();
        return !reader.HasFailedReads;
    }

    // Parsing writes the causal edges into causalEdgeScratch, and the result
    // struct's causalEdges alias it.
    public static bool TryReadCommand(ref DataStreamReader reader,
        PlayableOnlineCausalEdgeRecord[] causalEdgeScratch, out Command cmd)
    {
        cmd = default;
        // The first gate needs at least 11 bytes: 5 for the header plus 6 for one frame and the
        // smallest tail.
        if (Remaining(ref reader) < SizeCommandHeader + SizeCommandTailMinimum) return false;
        cmd.clientTick = reader.ReadUInt();
        cmd.inputCount = reader.ReadByte();
        // This rejects counts outside 1 to 3 or above clientTick, such as a count of 3 at tick 2.
        // It then requires room for every declared frame plus the tail bytes before any frame is
        // read.
        if (!IsValidCommandInputCount(cmd.clientTick, cmd.inputCount) ||
            Remaining(ref reader) < cmd.inputCount * SizeInputFrame +
                PlayableOnlineCausalEdgeProtocol.OptionalTailBytes + sizeof(uint))
            return false;

        cmd.input0 = ReadInputFrame(ref reader);
        if (cmd.inputCount >= 2) cmd.input1 = ReadInputFrame(ref reader);
        if (cmd.inputCount >= 3) cmd.input2 = ReadInputFrame(ref reader);

        // The returned Command aliases the scratch array, so parsing another packet into the same
        // scratch overwrites the edges of an earlier result.
        cmd.causalEdges = causalEdgeScratch;
        // This returns true only if the tail parsed and the reader saw no failed reads.
        return PlayableOnlineCausalEdgeProtocol.TryRead(ref reader, cmd.clientTick, causalEdgeScratch,
            out cmd.causalEdgeCount) && !reader.HasFailedReads;
    }

    public static bool IsValidCommandInputCount(uint clientTick, byte inputCount)
    {
        // At clientTick 0 every count is rejected, because the minimum of 1 already exceeds the
        // tick.
        return inputCount >= MinimumCommandInputCount &&
            inputCount <= MaximumCommandInputCount &&
            inputCount <= clientTick;
    }

    private static InputFrame ReadInputFrame(ref DataStreamReader reader)
    {
        // Field order must match WriteInputFrame exactly.
        return new InputFrame
        {
            moveX = unchecked((sbyte)reader.ReadByte()),
            moveY = unchecked((sbyte)reader.ReadByte()),
            aimX = unchecked((sbyte)reader.ReadByte()),
            aimY = unchecked((sbyte)reader.ReadByte()),
            buttons = reader.ReadByte()
        };
    }

    public static bool TryReadSnapshot(ref DataStreamReader reader, out Snapshot snapshot)
    {
        snapshot = default;
        if (Remaining(ref reader) < SizeSnapshotHeader) return false;

        snapshot.serverTick = reader.ReadUInt();
        snapshot.lastProcessedInputTick = reader.ReadUInt();
        // The length is widened to int so the checks below compare without ushort arithmetic.
        int payloadLength = reader.ReadUShort();

        // The length prefix is read off the wire; reject it before sizing an
        // allocation from it rather than trusting it up front.
        if (payloadLength > MaxSnapshotPayload || payloadLength > Remaining(ref reader))
            return false;

        // The length has already been checked against the remaining bytes, so ReadPayload does not
        // run past the packet.
        snapshot.payload = ReadPayload(ref reader, payloadLength);
        return !reader.HasFailedReads;
    }

    public static bool TryReadEvent(ref DataStreamReader reader, out EventMsg evt)
    {
        evt = default;
        if (Remaining(ref reader) < SizeEventHeader) return false;

        evt.type = reader.ReadByte();
        int payloadLength = reader.ReadUShort();
        // The same two checks as snapshots; the event type byte is consumed even when the packet
        // is rejected.
        if (payloadLength > MaxEventPayload || payloadLength > Remaining(ref reader))
            return false;

        evt.payload = ReadPayload(ref reader, payloadLength);
        return !reader.HasFailedReads;
    }

    private static byte[] ReadPayload(ref DataStreamReader reader, int length)
    {
        // A ushort prefix cannot be negative, so in practice only zero takes this branch.
        if (length <= 0) return EmptyPayload;

        byte[] payload = new byte[length];
        for (int i = 0; i < length; i++)
            payload[i] = reader.ReadByte();
        return payload;
    }

    public static bool TryReadTimeMs(ref DataStreamReader reader, out uint timeMs)
    {
        timeMs = 0u;
        if (Remaining(ref reader) < SizeTimeMs) return false;
        // This reads the body shared by ping and pong messages.
        timeMs = reader.ReadUInt();
        return !reader.HasFailedReads;
    }
}
