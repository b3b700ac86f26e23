using System;
using Unity.Collections;

/// <summary>
/// Wire form and contract of one event (critical message 89 and the snapshot event window):
/// id(4), type(1), server tick(4), causal input tick(4), subject and other slot(1 each, 255 for
/// none), entity(4), round(4), then per actor a score(4), and per actor its suicides(1) and team
/// kills(1), then the state code(1), nine state numbers(4 each) and the state data(4).
/// </summary>
public static class PlayableOnlineEventProtocolV11
{
    private const int FixedPayloadBytes = 64;
    private const byte NoSlot = 255;
    /// <summary>Death type code of a player killed by a floor giving way.</summary>
    public const byte FloorDeathTypeCode = 5;

    public static int EventPayloadBytes(int actorCount)
    {
        return FixedPayloadBytes + 6 * actorCount;
    }

    public static void Write(ref DataStreamWriter writer, in PlayableOnlineEventFrame evt, int actorCount)
    {
        writer.WriteUInt(evt.EventId);
        writer.WriteByte((byte)evt.Type);
        writer.WriteUInt(evt.ServerTick);
        writer.WriteUInt(evt.CausalInputTick);
        writer.WriteByte(SlotByte(evt.SubjectSlot));
        writer.WriteByte(SlotByte(evt.OtherSlot));
        writer.WriteUInt(evt.EntityId);
        writer.WriteUInt(unchecked((uint)evt.RoundNumber));
        for (int slot = 0; slot < actorCount; slot++)
            writer.WriteUInt(unchecked((uint)ValueAt(evt.Scores, slot)));
        for (int slot = 0; slot < actorCount; slot++)
            writer.WriteByte((byte)ScorePenaltyAt(evt.Suicides, slot));
        for (int slot = 0; slot < actorCount; slot++)
            writer.WriteByte((byte)ScorePenaltyAt(evt.TeamKills, slot));
        writer.WriteByte(evt.StateCode);
        WriteFloat(ref writer, evt.StateX);
        WriteFloat(ref writer, evt.StateY);
        WriteFloat(ref writer, evt.StateValue);
        WriteFloat(ref writer, evt.StatePositionX);
        WriteFloat(ref writer, evt.StatePositionY);
        WriteFloat(ref writer, evt.StateVector0X);
        WriteFloat(ref writer, evt.StateVector0Y);
        WriteFloat(ref writer, evt.StateVector1X);
        WriteFloat(ref writer, evt.StateVector1Y);
        writer.WriteUInt(unchecked((uint)evt.StateData));
    }

    /// <summary>Reads the payload where the reader stands; the caller has checked its length.</summary>
    public static PlayableOnlineEventFrame Read(ref DataStreamReader reader, int actorCount)
    {
        var evt = new PlayableOnlineEventFrame
        {
            EventId = reader.ReadUInt(),
            Type = (PlayableOnlineEventType)reader.ReadByte(),
            ServerTick = reader.ReadUInt(),
            CausalInputTick = reader.ReadUInt(),
            SubjectSlot = SlotValue(reader.ReadByte()),
            OtherSlot = SlotValue(reader.ReadByte()),
            EntityId = reader.ReadUInt(),
            RoundNumber = unchecked((int)reader.ReadUInt()),
            Scores = new int[actorCount],
            Suicides = new byte[actorCount],
            TeamKills = new byte[actorCount]
        };
        for (int slot = 0; slot < actorCount; slot++) evt.Scores[slot] = unchecked((int)reader.ReadUInt());
        for (int slot = 0; slot < actorCount; slot++) evt.Suicides[slot] = reader.ReadByte();
        for (int slot = 0; slot < actorCount; slot++) evt.TeamKills[slot] = reader.ReadByte();
        evt.StateCode = reader.ReadByte();
        evt.StateX = ReadFloat(ref reader);
        evt.StateY = ReadFloat(ref reader);
        evt.StateValue = ReadFloat(ref reader);
        evt.StatePositionX = ReadFloat(ref reader);
        evt.StatePositionY = ReadFloat(ref reader);
        evt.StateVector0X = ReadFloat(ref reader);
        evt.StateVector0Y = ReadFloat(ref reader);
        evt.StateVector1X = ReadFloat(ref reader);
        evt.StateVector1Y = ReadFloat(ref reader);
        evt.StateData = unchecked((int)reader.ReadUInt());
        return evt;
    }

    /// <summary>The next critical event: contiguous with the last one and within the contract.</summary>
    public static bool IsValidAfter(ref PlayableOnlineEventFrame evt, uint lastEventId, int actorCount)
    {
        return evt.EventId == lastEventId + 1u && IsValidCriticalEvent(ref evt, actorCount);
    }

    /// <summary>
    /// A known type, slots within the roster or none, one score and penalty per actor, finite
    /// state numbers, and the payload rules of the types that carry one: an attack names its
    /// variant 1 to 3 as entity, a melee feedback a known state, a burned plant its payload.
    /// </summary>
    public static bool IsValidCriticalEvent(ref PlayableOnlineEventFrame evt, int actorCount)
    {
        if (evt.EventId == 0u || !Enum.IsDefined(typeof(PlayableOnlineEventType), evt.Type)) return false;
        if (evt.SubjectSlot < -1 || evt.SubjectSlot >= actorCount ||
            evt.OtherSlot < -1 || evt.OtherSlot >= actorCount)
            return false;
        if (evt.Scores == null || evt.Scores.Length != actorCount ||
            evt.Suicides == null || evt.Suicides.Length != actorCount ||
            evt.TeamKills == null || evt.TeamKills.Length != actorCount)
            return false;
        if (evt.RoundNumber < 0) return false;
        if (!IsFinite(evt.StateX) || !IsFinite(evt.StateY) || !IsFinite(evt.StateValue) ||
            !IsFinite(evt.StatePositionX) || !IsFinite(evt.StatePositionY) ||
            !IsFinite(evt.StateVector0X) || !IsFinite(evt.StateVector0Y) ||
            !IsFinite(evt.StateVector1X) || !IsFinite(evt.StateVector1Y))
            return false;
        switch (evt.Type)
        {
            case PlayableOnlineEventType.PlayerAttacked:
                return evt.EntityId >= 1u && evt.EntityId <= 3u;
            case PlayableOnlineEventType.MeleeClash:
                return IsValidMeleeFeedbackState(evt.StateCode, evt.StateValue);
            case PlayableOnlineEventType.ObstacleStateChanged:
                return evt.StateCode != (byte)PlayableOnlineWorldState.PlantBurned ||
                    IsValidPlantBurnedPayload(evt.StateX, evt.StateY, evt.StateValue);
            default:
                return true;
        }
    }

    /// <summary>
    /// An event the snapshot's critical watermark already covers may not carry a server tick
    /// after that snapshot's.
    /// </summary>
    public static bool IsCausallyValidAtSnapshot(ref PlayableOnlineEventFrame evt,
        uint snapshotServerTick, uint criticalWatermark)
    {
        return evt.EventId > criticalWatermark || evt.ServerTick <= snapshotServerTick;
    }

    public static bool IsValidMeleeFeedbackState(byte state, float stateValue)
    {
        return state <= (byte)PlayableOnlineMeleeFeedbackState.Disarmed && IsFinite(stateValue) &&
            stateValue >= 0f;
    }

    /// <summary>A burned plant carries a finite spread direction and a non-negative intensity.</summary>
    public static bool IsValidPlantBurnedPayload(float x, float y, float value)
    {
        return IsFinite(x) && IsFinite(y) && IsFinite(value) && value >= 0f;
    }

    /// <summary>
    /// A player death credited to a floor: death type code 5, the floor as entity and the floor
    /// event that crushed the player in the state data.
    /// </summary>
    public static bool TryGetFloorDeathCause(in PlayableOnlineEventFrame evt,
        out uint floorEntityId, out uint floorEventId)
    {
        floorEntityId = 0u;
        floorEventId = 0u;
        if (evt.Type != PlayableOnlineEventType.PlayerDied || evt.StateCode != FloorDeathTypeCode ||
            evt.EntityId == 0u || evt.StateData == 0)
            return false;
        floorEntityId = evt.EntityId;
        floorEventId = unchecked((uint)evt.StateData);
        return true;
    }

    /// <summary>The penalty count of a slot; 0 when the event carries none for it.</summary>
    public static int ScorePenaltyAt(byte[] penalties, int slot)
    {
        return penalties != null && slot >= 0 && slot < penalties.Length ? penalties[slot] : 0;
    }

    private static int ValueAt(int[] values, int slot)
    {
        return values != null && slot >= 0 && slot < values.Length ? values[slot] : 0;
    }

    private static byte SlotByte(int slot)
    {
        return slot < 0 || slot >= NoSlot ? NoSlot : (byte)slot;
    }

    private static int SlotValue(byte value)
    {
        return value == NoSlot ? -1 : value;
    }

    private static void WriteFloat(ref DataStreamWriter writer, float value)
    {
        writer.WriteUInt(unchecked((uint)BitConverter.SingleToInt32Bits(value)));
    }

    private static float ReadFloat(ref DataStreamReader reader)
    {
        return BitConverter.Int32BitsToSingle(unchecked((int)reader.ReadUInt()));
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
