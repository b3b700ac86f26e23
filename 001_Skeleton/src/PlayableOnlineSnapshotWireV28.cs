using System;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Wire form of one snapshot page (message 95, protocol 28). Header: type(1), snapshot tick(4),
/// sequence(4), server tick(4), game state(1), header flags(1: 1 match block, 2 exact self),
/// critical watermark(4). Match block when flagged: round(4), winner(1, 255 for none), one packed
/// score(4) per actor. Actors(33 each, slot is the index). Discs: total, page start and count (1
/// each), 29 each. Powerups: count(1), 15 each. Decoys: count(1), 29 each. Events: count(1), the
/// protocol 11 payload each. Dynamic: total(2), count(1), 30 each. Self: acked input tick(4),
/// teleport target disc(4), motor tick(4), then the exact motor and action state when flagged.
/// </summary>
public static class PlayableOnlineSnapshotWireV28
{
    public const int MaximumPacketBytes = 1200;
    public const int MaximumActors = PlayableOnlineMatchFrame.MaximumSeats;
    public const int MaximumDiscsPerPage = 15;
    public const int MaximumDiscTotal = 65;
    public const int MaximumPowerups = 1;
    public const int MaximumDecoys = 6;
    public const int MaximumEvents = 12;
    public const int MaximumMovement = 5;
    public const int MaximumHeldDiscs = 3;

    public const int HeaderBytes = 19;
    public const int ActorBytes = 33;
    public const int DiscBytes = 29;
    public const int PowerupBytes = 15;
    public const int DecoyBytes = 29;
    public const int DynamicStateBytes = 30;
    public const int SelfBytes = 12;
    public const int ExactMotorBytes = 115;
    public const int ExactActionBytes = 41;

    private const byte MatchBlockFlag = 1, SelfExactFlag = 2;
    private const byte NoSlot = 255;

    /// <summary>
    /// Net score in the low 16 bits (signed), suicides in bits 16..23, team kills in bits 24..31,
    /// each clamped to its field first; OnlineScorePenaltyWireV21 unpacks it.
    /// </summary>
    public static int PackScoreClamped(int netScore, int suicides, int teamKills)
    {
        return OnlineScorePenaltyWireV21.Pack(
            Mathf.Clamp(netScore, short.MinValue, short.MaxValue),
            Mathf.Clamp(suicides, 0, 255),
            Mathf.Clamp(teamKills, 0, 255));
    }

    public static int MatchBlockBytes(int actorCount)
    {
        return 5 + 4 * actorCount;
    }

    /// <summary>Bytes of everything but the events' payloads.</summary>
    private static int FixedBytes(ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount)
    {
        return HeaderBytes
            + (wire.HasMatchBlock ? MatchBlockBytes(actorCount) : 0)
            + ActorBytes * actorCount
            + 3 + DiscBytes * wire.DiscCount
            + 1 + PowerupBytes * wire.PowerupCount
            + 1 + DecoyBytes * wire.DecoyCount
            + 1
            + 3 + DynamicStateBytes * wire.DynamicStateCount
            + SelfBytes + (wire.SelfExact ? ExactMotorBytes + ExactActionBytes : 0);
    }

    public static int ByteCount(ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount)
    {
        return FixedBytes(ref wire, actorCount)
            + wire.EventCount * PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount);
    }

    /// <summary>Events that still fit in the packet once everything else is counted.</summary>
    public static int EventCapacity(ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount)
    {
        int room = MaximumPacketBytes - FixedBytes(ref wire, actorCount);
        if (room <= 0) return 0;
        return Math.Min(MaximumEvents, room / PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount));
    }

    /// <summary>Refusals that concern only the receiving seat's own state.</summary>
    public static bool IsSeatScopedWireRefusal(PlayableOnlineSnapshotRejectV28 refusal)
    {
        switch (refusal)
        {
            case PlayableOnlineSnapshotRejectV28.SelfMotor:
            case PlayableOnlineSnapshotRejectV28.SelfAction:
            case PlayableOnlineSnapshotRejectV28.SelfCoherence:
            case PlayableOnlineSnapshotRejectV28.SelfCaptureMissing:
            case PlayableOnlineSnapshotRejectV28.AckAfterClientTick:
                return true;
            default:
                return false;
        }
    }

    public static string Describe(PlayableOnlineSnapshotRejectV28 refusal)
    {
        return Enum.IsDefined(typeof(PlayableOnlineSnapshotRejectV28), refusal)
            ? refusal.ToString()
            : "code-" + ((byte)refusal).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool Validate(ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount,
        out PlayableOnlineSnapshotRejectV28 reject)
    {
        reject = Check(ref wire, actorCount);
        return reject == PlayableOnlineSnapshotRejectV28.None;
    }

    private static PlayableOnlineSnapshotRejectV28 Check(ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount)
    {
        if (actorCount < 1 || actorCount > MaximumActors || wire.Actors == null || wire.Actors.Length < actorCount)
            return PlayableOnlineSnapshotRejectV28.ActorCount;
        if (wire.SnapshotTick == 0u) return PlayableOnlineSnapshotRejectV28.SnapshotTick;
        if (wire.SnapshotSequence == 0u) return PlayableOnlineSnapshotRejectV28.Sequence;
        if (wire.HasMatchBlock)
        {
            if (wire.RoundNumber < 0) return PlayableOnlineSnapshotRejectV28.MatchRound;
            if (wire.WinnerSlot < -1 || wire.WinnerSlot >= actorCount) return PlayableOnlineSnapshotRejectV28.MatchWinner;
            if (wire.PackedScores == null || wire.PackedScores.Length < actorCount) return PlayableOnlineSnapshotRejectV28.MatchScore;
        }
        for (int i = 0; i < actorCount; i++)
        {
            ref PlayableOnlineSnapshotActorWireV28 actor = ref wire.Actors[i];
            if (actor.HeldDiscCount < 0 || actor.HeldDiscCount > MaximumHeldDiscs) return PlayableOnlineSnapshotRejectV28.ActorFlags;
            if (!IsFinite(actor.Position) || !IsFinite(actor.Velocity) || !IsFinite(actor.RotationDegrees) || !IsFinite(actor.AimPower))
                return PlayableOnlineSnapshotRejectV28.ActorPosition;
            if (actor.ActivePowerup < 0 || actor.ActivePowerup > 255) return PlayableOnlineSnapshotRejectV28.ActorPowerup;
        }
        if (wire.DiscTotalCount < 0 || wire.DiscTotalCount > MaximumDiscTotal || wire.DiscPageStart < 0 ||
            wire.DiscCount < 0 || wire.DiscCount > MaximumDiscsPerPage ||
            wire.DiscPageStart + wire.DiscCount > wire.DiscTotalCount ||
            (wire.DiscCount > 0 && (wire.Discs == null || wire.Discs.Length < wire.DiscCount)))
            return PlayableOnlineSnapshotRejectV28.DiscPage;
        for (int i = 0; i < wire.DiscCount; i++)
        {
            ref PlayableOnlineSnapshotDiscWireV14 disc = ref wire.Discs[i];
            if (disc.EntityId == 0u) return PlayableOnlineSnapshotRejectV28.DiscId;
            if (disc.OwnerSlot < -1 || disc.OwnerSlot >= actorCount) return PlayableOnlineSnapshotRejectV28.DiscOwner;
            if (disc.Movement > MaximumMovement) return PlayableOnlineSnapshotRejectV28.DiscFlags;
            if (!IsFinite(disc.Position) || !IsFinite(disc.Velocity) || !IsFinite(disc.RotationDegrees))
                return PlayableOnlineSnapshotRejectV28.DiscPosition;
            if (disc.DiscPowerup < 0 || disc.DiscPowerup > 255) return PlayableOnlineSnapshotRejectV28.DiscPowerup;
        }
        if (wire.PowerupCount < 0 || wire.PowerupCount > MaximumPowerups ||
            (wire.PowerupCount > 0 && (wire.Powerups == null || wire.Powerups.Length < wire.PowerupCount)))
            return PlayableOnlineSnapshotRejectV28.PowerupCount;
        for (int i = 0; i < wire.PowerupCount; i++)
        {
            if (wire.Powerups[i].EntityId == 0u) return PlayableOnlineSnapshotRejectV28.PowerupId;
            if (wire.Powerups[i].Power < 0 || wire.Powerups[i].Power > 255 || !IsFinite(wire.Powerups[i].Position))
                return PlayableOnlineSnapshotRejectV28.PowerupInvalid;
        }
        if (wire.DecoyCount < 0 || wire.DecoyCount > MaximumDecoys ||
            (wire.DecoyCount > 0 && (wire.Decoys == null || wire.Decoys.Length < wire.DecoyCount)))
            return PlayableOnlineSnapshotRejectV28.DecoyCount;
        for (int i = 0; i < wire.DecoyCount; i++)
        {
            ref PlayableOnlineSnapshotDecoyWireV14 decoy = ref wire.Decoys[i];
            if (decoy.EntityId == 0u) return PlayableOnlineSnapshotRejectV28.DecoyId;
            if (decoy.OwnerSlot < -1 || decoy.OwnerSlot >= actorCount || decoy.ActivePowerup < 0 || decoy.ActivePowerup > 255 ||
                !IsFinite(decoy.Position) || !IsFinite(decoy.Velocity) || !IsFinite(decoy.RotationDegrees))
                return PlayableOnlineSnapshotRejectV28.DecoyInvalid;
        }
        if (wire.EventStart < 0 || wire.EventCount < 0 || wire.EventCount > MaximumEvents ||
            (wire.EventCount > 0 && (wire.Events == null || wire.EventStart + wire.EventCount > wire.Events.Length)))
            return PlayableOnlineSnapshotRejectV28.EventCount;
        for (int i = 0; i < wire.EventCount; i++)
        {
            ref PlayableOnlineEventFrame evt = ref wire.Events[wire.EventStart + i];
            if (!PlayableOnlineEventProtocolV11.IsValidCriticalEvent(ref evt, actorCount))
                return PlayableOnlineSnapshotRejectV28.EventInvalid;
            if (evt.EventId > wire.CriticalWatermark) return PlayableOnlineSnapshotRejectV28.EventWatermark;
        }
        if (wire.DynamicTotalCount < 0 || wire.DynamicTotalCount > ushort.MaxValue ||
            wire.DynamicStateCount < 0 || wire.DynamicStateCount > 255)
            return PlayableOnlineSnapshotRejectV28.DynamicCount;
        if (!PlayableOnlineDynamicFrameProtocolV14.IsValidFrame(wire.DynamicStates, wire.DynamicStateCount, wire.DynamicTotalCount))
            return PlayableOnlineSnapshotRejectV28.DynamicState;
        if (wire.SelfExact)
        {
            if (!wire.SelfMotorState.HasFiniteCoreValues()) return PlayableOnlineSnapshotRejectV28.SelfMotor;
            if (!wire.SelfActionState.HasFiniteValues()) return PlayableOnlineSnapshotRejectV28.SelfAction;
        }
        return PlayableOnlineSnapshotRejectV28.None;
    }

    /// <summary>Writes a frame that Validate accepted; EventStart selects the slice of Events.</summary>
    public static void Write(ref DataStreamWriter writer, ref PlayableOnlineSnapshotWireFrameV28 wire, int actorCount)
    {
        writer.WriteByte(OnlineProtocolV28.SnapshotMessage);
        writer.WriteUInt(wire.SnapshotTick);
        writer.WriteUInt(wire.SnapshotSequence);
        writer.WriteUInt(wire.ServerTick);
        writer.WriteByte(wire.GameState);
        writer.WriteByte((byte)((wire.HasMatchBlock ? MatchBlockFlag : 0) | (wire.SelfExact ? SelfExactFlag : 0)));
        writer.WriteUInt(wire.CriticalWatermark);
        if (wire.HasMatchBlock)
        {
            writer.WriteUInt(unchecked((uint)wire.RoundNumber));
            writer.WriteByte(SlotByte(wire.WinnerSlot));
            for (int slot = 0; slot < actorCount; slot++)
                writer.WriteUInt(unchecked((uint)wire.PackedScores[slot]));
        }
        for (int slot = 0; slot < actorCount; slot++)
        {
            ref PlayableOnlineSnapshotActorWireV28 actor = ref wire.Actors[slot];
            WriteVector(ref writer, actor.Position);
            WriteVector(ref writer, actor.Velocity);
            WriteFloat(ref writer, actor.RotationDegrees);
            writer.WriteByte(actor.ActorState);
            writer.WriteByte(ActorFlags(ref actor));
            WriteFloat(ref writer, actor.AimPower);
            writer.WriteByte(actor.RetrieveCharge);
            writer.WriteByte(actor.StatusFlags);
            writer.WriteByte((byte)actor.ActivePowerup);
            writer.WriteUInt(actor.PowerupMetadata);
        }
        writer.WriteByte((byte)wire.DiscTotalCount);
        writer.WriteByte((byte)wire.DiscPageStart);
        writer.WriteByte((byte)wire.DiscCount);
        for (int i = 0; i < wire.DiscCount; i++)
        {
            ref PlayableOnlineSnapshotDiscWireV14 disc = ref wire.Discs[i];
            writer.WriteUInt(disc.EntityId);
            writer.WriteByte(SlotByte(disc.OwnerSlot));
            writer.WriteByte(disc.Movement);
            WriteVector(ref writer, disc.Position);
            WriteVector(ref writer, disc.Velocity);
            WriteFloat(ref writer, disc.RotationDegrees);
            writer.WriteByte((byte)((disc.CanBePickedUp ? 1 : 0) | (disc.IsGolden ? 2 : 0) | (disc.IsMiniDisc ? 4 : 0)));
            writer.WriteByte((byte)disc.DiscPowerup);
            writer.WriteByte(disc.PowerupStateFlags);
        }
        writer.WriteByte((byte)wire.PowerupCount);
        for (int i = 0; i < wire.PowerupCount; i++)
        {
            ref PlayableOnlineSnapshotPowerupWireV14 powerup = ref wire.Powerups[i];
            writer.WriteUInt(powerup.EntityId);
            writer.WriteByte((byte)powerup.Power);
            WriteVector(ref writer, powerup.Position);
            writer.WriteByte(powerup.State);
            writer.WriteByte(powerup.Flags);
        }
        writer.WriteByte((byte)wire.DecoyCount);
        for (int i = 0; i < wire.DecoyCount; i++)
        {
            ref PlayableOnlineSnapshotDecoyWireV14 decoy = ref wire.Decoys[i];
            writer.WriteUInt(decoy.EntityId);
            writer.WriteByte(SlotByte(decoy.OwnerSlot));
            writer.WriteByte(decoy.ActorState);
            writer.WriteByte(decoy.Flags);
            writer.WriteByte(decoy.HeldDiscCount);
            WriteVector(ref writer, decoy.Position);
            WriteVector(ref writer, decoy.Velocity);
            WriteFloat(ref writer, decoy.RotationDegrees);
            writer.WriteByte((byte)decoy.ActivePowerup);
        }
        writer.WriteByte((byte)wire.EventCount);
        for (int i = 0; i < wire.EventCount; i++)
            PlayableOnlineEventProtocolV11.Write(ref writer, in wire.Events[wire.EventStart + i], actorCount);
        writer.WriteUShort((ushort)wire.DynamicTotalCount);
        writer.WriteByte((byte)wire.DynamicStateCount);
        for (int i = 0; i < wire.DynamicStateCount; i++)
        {
            ref PlayableOnlineDynamicStateWireV14 state = ref wire.DynamicStates[i];
            writer.WriteByte(state.Index);
            writer.WriteByte(state.Flags);
            WriteFloat(ref writer, state.Position.x);
            WriteFloat(ref writer, state.Position.y);
            WriteFloat(ref writer, state.Position.z);
            WriteFloat(ref writer, state.RotationDegrees);
            WriteVector(ref writer, state.LinearVelocity);
            WriteFloat(ref writer, state.AngularVelocityDegrees);
        }
        writer.WriteUInt(wire.SelfAckedInputTick);
        writer.WriteUInt(wire.SelfTeleportTargetDiscId);
        writer.WriteUInt(wire.SelfMotorState.fixedTick);
        if (wire.SelfExact)
        {
            WriteMotor(ref writer, ref wire.SelfMotorState);
            WriteAction(ref writer, ref wire.SelfActionState);
        }
    }

    /// <summary>
    /// Reads one page into the buffers, then checks it as Validate does and refuses trailing bytes.
    /// The local slot must lie in the roster.
    /// </summary>
    public static bool TryRead(ref DataStreamReader reader, int actorCount, int localSlot,
        PlayableOnlineSnapshotReadBuffersV28 buffers, ref PlayableOnlineSnapshotWireFrameV28 wire,
        ref PlayableOnlineSnapshotRejectV28 reject)
    {
        reject = ReadChecked(ref reader, actorCount, localSlot, buffers, ref wire);
        return reject == PlayableOnlineSnapshotRejectV28.None;
    }

    private static PlayableOnlineSnapshotRejectV28 ReadChecked(ref DataStreamReader reader, int actorCount, int localSlot,
        PlayableOnlineSnapshotReadBuffersV28 buffers, ref PlayableOnlineSnapshotWireFrameV28 wire)
    {
        if (actorCount < 1 || actorCount > MaximumActors || localSlot < 0 || localSlot >= actorCount)
            return PlayableOnlineSnapshotRejectV28.ActorCount;
        if (!Has(ref reader, HeaderBytes)) return PlayableOnlineSnapshotRejectV28.Length;
        if (reader.ReadByte() != OnlineProtocolV28.SnapshotMessage) return PlayableOnlineSnapshotRejectV28.Type;
        wire = default(PlayableOnlineSnapshotWireFrameV28);
        wire.SnapshotTick = reader.ReadUInt();
        wire.SnapshotSequence = reader.ReadUInt();
        wire.ServerTick = reader.ReadUInt();
        wire.GameState = reader.ReadByte();
        byte flags = reader.ReadByte();
        if ((flags & ~(MatchBlockFlag | SelfExactFlag)) != 0) return PlayableOnlineSnapshotRejectV28.HeaderFlags;
        wire.HasMatchBlock = (flags & MatchBlockFlag) != 0;
        wire.SelfExact = (flags & SelfExactFlag) != 0;
        wire.CriticalWatermark = reader.ReadUInt();
        wire.WinnerSlot = -1;
        wire.PackedScores = buffers.PackedScores;
        if (wire.HasMatchBlock)
        {
            if (!Has(ref reader, MatchBlockBytes(actorCount))) return PlayableOnlineSnapshotRejectV28.Length;
            wire.RoundNumber = unchecked((int)reader.ReadUInt());
            wire.WinnerSlot = SlotValue(reader.ReadByte());
            for (int slot = 0; slot < actorCount; slot++)
                wire.PackedScores[slot] = unchecked((int)reader.ReadUInt());
        }
        if (!Has(ref reader, ActorBytes * actorCount + 3)) return PlayableOnlineSnapshotRejectV28.Length;
        wire.Actors = buffers.Actors;
        for (int slot = 0; slot < actorCount; slot++)
        {
            var actor = new PlayableOnlineSnapshotActorWireV28();
            actor.Position = ReadVector(ref reader);
            actor.Velocity = ReadVector(ref reader);
            actor.RotationDegrees = ReadFloat(ref reader);
            actor.ActorState = reader.ReadByte();
            byte actorFlags = reader.ReadByte();
            actor.IsDashing = (actorFlags & 1) != 0;
            actor.IsStunned = (actorFlags & 2) != 0;
            actor.IsAiming = (actorFlags & 4) != 0;
            actor.CharacterVisible = (actorFlags & 8) != 0;
            actor.IsInvulnerable = (actorFlags & 16) != 0;
            actor.IsSlimeTiming = (actorFlags & 32) != 0;
            actor.HeldDiscCount = actorFlags >> 6;
            actor.AimPower = ReadFloat(ref reader);
            actor.RetrieveCharge = reader.ReadByte();
            actor.StatusFlags = reader.ReadByte();
            actor.ActivePowerup = reader.ReadByte();
            actor.PowerupMetadata = reader.ReadUInt();
            wire.Actors[slot] = actor;
        }
        wire.DiscTotalCount = reader.ReadByte();
        wire.DiscPageStart = reader.ReadByte();
        wire.DiscCount = reader.ReadByte();
        if (wire.DiscCount > MaximumDiscsPerPage) return PlayableOnlineSnapshotRejectV28.DiscPage;
        if (!Has(ref reader, DiscBytes * wire.DiscCount + 1)) return PlayableOnlineSnapshotRejectV28.Length;
        wire.Discs = buffers.Discs;
        for (int i = 0; i < wire.DiscCount; i++)
        {
            var disc = new PlayableOnlineSnapshotDiscWireV14();
            disc.EntityId = reader.ReadUInt();
            disc.OwnerSlot = SlotValue(reader.ReadByte());
            disc.Movement = reader.ReadByte();
            disc.Position = ReadVector(ref reader);
            disc.Velocity = ReadVector(ref reader);
            disc.RotationDegrees = ReadFloat(ref reader);
            byte discFlags = reader.ReadByte();
            if ((discFlags & ~7) != 0) return PlayableOnlineSnapshotRejectV28.DiscFlags;
            disc.CanBePickedUp = (discFlags & 1) != 0;
            disc.IsGolden = (discFlags & 2) != 0;
            disc.IsMiniDisc = (discFlags & 4) != 0;
            disc.DiscPowerup = reader.ReadByte();
            disc.PowerupStateFlags = reader.ReadByte();
            wire.Discs[i] = disc;
        }
        wire.PowerupCount = reader.ReadByte();
        if (wire.PowerupCount > MaximumPowerups) return PlayableOnlineSnapshotRejectV28.PowerupCount;
        if (!Has(ref reader, PowerupBytes * wire.PowerupCount + 1)) return PlayableOnlineSnapshotRejectV28.Length;
        wire.Powerups = buffers.Powerups;
        for (int i = 0; i < wire.PowerupCount; i++)
        {
            var powerup = new PlayableOnlineSnapshotPowerupWireV14();
            powerup.EntityId = reader.ReadUInt();
            powerup.Power = reader.ReadByte();
            powerup.Position = ReadVector(ref reader);
            powerup.State = reader.ReadByte();
            powerup.Flags = reader.ReadByte();
            wire.Powerups[i] = powerup;
        }
        wire.DecoyCount = reader.ReadByte();
        if (wire.DecoyCount > MaximumDecoys) return PlayableOnlineSnapshotRejectV28.DecoyCount;
        if (!Has(ref reader, DecoyBytes * wire.DecoyCount + 1)) return PlayableOnlineSnapshotRejectV28.Length;
        wire.Decoys = buffers.Decoys;
        for (int i = 0; i < wire.DecoyCount; i++)
        {
            var decoy = new PlayableOnlineSnapshotDecoyWireV14();
            decoy.EntityId = reader.ReadUInt();
            decoy.OwnerSlot = SlotValue(reader.ReadByte());
            decoy.ActorState = reader.ReadByte();
            decoy.Flags = reader.ReadByte();
            decoy.HeldDiscCount = reader.ReadByte();
            decoy.Position = ReadVector(ref reader);
            decoy.Velocity = ReadVector(ref reader);
            decoy.RotationDegrees = ReadFloat(ref reader);
            decoy.ActivePowerup = reader.ReadByte();
            wire.Decoys[i] = decoy;
        }
        wire.EventCount = reader.ReadByte();
        if (wire.EventCount > MaximumEvents) return PlayableOnlineSnapshotRejectV28.EventCount;
        if (!Has(ref reader, PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount) * wire.EventCount + 3))
            return PlayableOnlineSnapshotRejectV28.Length;
        wire.Events = buffers.Events;
        for (int i = 0; i < wire.EventCount; i++)
            wire.Events[i] = PlayableOnlineEventProtocolV11.Read(ref reader, actorCount);
        wire.DynamicTotalCount = reader.ReadUShort();
        wire.DynamicStateCount = reader.ReadByte();
        if (wire.DynamicStateCount > buffers.DynamicStates.Length) return PlayableOnlineSnapshotRejectV28.DynamicCount;
        if (!Has(ref reader, DynamicStateBytes * wire.DynamicStateCount + SelfBytes)) return PlayableOnlineSnapshotRejectV28.Length;
        wire.DynamicStates = buffers.DynamicStates;
        for (int i = 0; i < wire.DynamicStateCount; i++)
        {
            var state = new PlayableOnlineDynamicStateWireV14();
            state.Index = reader.ReadByte();
            state.Flags = reader.ReadByte();
            float x = ReadFloat(ref reader), y = ReadFloat(ref reader), z = ReadFloat(ref reader);
            state.Position = new Vector3(x, y, z);
            state.RotationDegrees = ReadFloat(ref reader);
            state.LinearVelocity = ReadVector(ref reader);
            state.AngularVelocityDegrees = ReadFloat(ref reader);
            wire.DynamicStates[i] = state;
        }
        wire.SelfAckedInputTick = reader.ReadUInt();
        wire.SelfTeleportTargetDiscId = reader.ReadUInt();
        wire.SelfMotorState.fixedTick = reader.ReadUInt();
        if (wire.SelfExact)
        {
            if (!Has(ref reader, ExactMotorBytes + ExactActionBytes)) return PlayableOnlineSnapshotRejectV28.Length;
            ReadMotor(ref reader, ref wire.SelfMotorState);
            ReadAction(ref reader, ref wire.SelfActionState);
        }
        if (reader.HasFailedReads) return PlayableOnlineSnapshotRejectV28.Length;
        if (reader.GetBytesRead() != reader.Length) return PlayableOnlineSnapshotRejectV28.TrailingBytes;
        return Check(ref wire, actorCount);
    }

    private static byte ActorFlags(ref PlayableOnlineSnapshotActorWireV28 actor)
    {
        return (byte)((actor.IsDashing ? 1 : 0) | (actor.IsStunned ? 2 : 0) | (actor.IsAiming ? 4 : 0) |
            (actor.CharacterVisible ? 8 : 0) | (actor.IsInvulnerable ? 16 : 0) | (actor.IsSlimeTiming ? 32 : 0) |
            ((actor.HeldDiscCount & MaximumHeldDiscs) << 6));
    }

    private static void WriteMotor(ref DataStreamWriter writer, ref PlayerMotorState motor)
    {
        WriteVector(ref writer, motor.position);
        WriteVector(ref writer, motor.velocity);
        WriteVector(ref writer, motor.velocityStored);
        WriteFloat(ref writer, motor.rotation.x);
        WriteFloat(ref writer, motor.rotation.y);
        WriteFloat(ref writer, motor.rotation.z);
        WriteFloat(ref writer, motor.rotation.w);
        WriteVector(ref writer, motor.lastInputMove);
        WriteVector(ref writer, motor.lastRotation);
        writer.WriteByte((byte)motor.actorState);
        int bits = (motor.colliderEnabled ? 1 : 0) | (motor.canWalk ? 1 << 1 : 0) | (motor.canDash ? 1 << 2 : 0) |
            (motor.canRotate ? 1 << 3 : 0) | (motor.isDashing ? 1 << 4 : 0) | (motor.stopDashOnHazards ? 1 << 5 : 0) |
            (motor.isDisarmed ? 1 << 6 : 0) | (motor.isStunned ? 1 << 7 : 0) | (motor.isFrozen ? 1 << 8 : 0) |
            (motor.isLunging ? 1 << 9 : 0) | (motor.isShowingOff ? 1 << 10 : 0) | (motor.isSpawningIn ? 1 << 11 : 0) |
            (motor.isAiming ? 1 << 12 : 0) | (motor.isWading ? 1 << 13 : 0) | (motor.isSlimed ? 1 << 14 : 0) |
            (motor.isFalling ? 1 << 15 : 0);
        writer.WriteUShort((ushort)bits);
        WriteFloat(ref writer, motor.dashTimer);
        WriteFloat(ref writer, motor.dashCooldownTimer);
        WriteFloat(ref writer, motor.dashForce);
        WriteVector(ref writer, motor.dashDirection);
        WriteFloat(ref writer, motor.currentDashAmt);
        WriteFloat(ref writer, motor.drag);
        WriteFloat(ref writer, motor.slideFactor);
        WriteFloat(ref writer, motor.timeScaler);
        WriteFloat(ref writer, motor.aimMoveLag);
        WriteFloat(ref writer, motor.fallTimer);
        WriteFloat(ref writer, motor.fallAffordance);
        writer.WriteUInt(unchecked((uint)motor.fallsSaved));
        writer.WriteUInt((uint)motor.contaminationFlags);
    }

    private static void ReadMotor(ref DataStreamReader reader, ref PlayerMotorState motor)
    {
        motor.position = ReadVector(ref reader);
        motor.velocity = ReadVector(ref reader);
        motor.velocityStored = ReadVector(ref reader);
        float x = ReadFloat(ref reader), y = ReadFloat(ref reader), z = ReadFloat(ref reader), w = ReadFloat(ref reader);
        motor.rotation = new Quaternion(x, y, z, w);
        motor.lastInputMove = ReadVector(ref reader);
        motor.lastRotation = ReadVector(ref reader);
        motor.actorState = (Actor.ActorState)reader.ReadByte();
        int bits = reader.ReadUShort();
        motor.colliderEnabled = (bits & 1) != 0;
        motor.canWalk = (bits & (1 << 1)) != 0;
        motor.canDash = (bits & (1 << 2)) != 0;
        motor.canRotate = (bits & (1 << 3)) != 0;
        motor.isDashing = (bits & (1 << 4)) != 0;
        motor.stopDashOnHazards = (bits & (1 << 5)) != 0;
        motor.isDisarmed = (bits & (1 << 6)) != 0;
        motor.isStunned = (bits & (1 << 7)) != 0;
        motor.isFrozen = (bits & (1 << 8)) != 0;
        motor.isLunging = (bits & (1 << 9)) != 0;
        motor.isShowingOff = (bits & (1 << 10)) != 0;
        motor.isSpawningIn = (bits & (1 << 11)) != 0;
        motor.isAiming = (bits & (1 << 12)) != 0;
        motor.isWading = (bits & (1 << 13)) != 0;
        motor.isSlimed = (bits & (1 << 14)) != 0;
        motor.isFalling = (bits & (1 << 15)) != 0;
        motor.dashTimer = ReadFloat(ref reader);
        motor.dashCooldownTimer = ReadFloat(ref reader);
        motor.dashForce = ReadFloat(ref reader);
        motor.dashDirection = ReadVector(ref reader);
        motor.currentDashAmt = ReadFloat(ref reader);
        motor.drag = ReadFloat(ref reader);
        motor.slideFactor = ReadFloat(ref reader);
        motor.timeScaler = ReadFloat(ref reader);
        motor.aimMoveLag = ReadFloat(ref reader);
        motor.fallTimer = ReadFloat(ref reader);
        motor.fallAffordance = ReadFloat(ref reader);
        motor.fallsSaved = unchecked((int)reader.ReadUInt());
        motor.contaminationFlags = (PlayerMotorContaminationFlags)reader.ReadUInt();
    }

    private static void WriteAction(ref DataStreamWriter writer, ref PlayableOnlineActionState action)
    {
        writer.WriteByte((byte)((action.isCoolingAttack ? 1 : 0) | (action.stopLungeOnHazards ? 2 : 0)));
        WriteFloat(ref writer, action.attackCooldownTimer);
        WriteFloat(ref writer, action.meleeTimer);
        WriteFloat(ref writer, action.lungeCooldownTimer);
        WriteFloat(ref writer, action.lungeTimer);
        WriteVector(ref writer, action.lungeDirection);
        WriteVector(ref writer, action.lastAimDirection);
        writer.WriteUInt(unchecked((uint)action.attacksLeft));
        WriteFloat(ref writer, action.retrieveCharge);
    }

    private static void ReadAction(ref DataStreamReader reader, ref PlayableOnlineActionState action)
    {
        byte bits = reader.ReadByte();
        action.isCoolingAttack = (bits & 1) != 0;
        action.stopLungeOnHazards = (bits & 2) != 0;
        action.attackCooldownTimer = ReadFloat(ref reader);
        action.meleeTimer = ReadFloat(ref reader);
        action.lungeCooldownTimer = ReadFloat(ref reader);
        action.lungeTimer = ReadFloat(ref reader);
        action.lungeDirection = ReadVector(ref reader);
        action.lastAimDirection = ReadVector(ref reader);
        action.attacksLeft = unchecked((int)reader.ReadUInt());
        action.retrieveCharge = ReadFloat(ref reader);
    }

    private static bool Has(ref DataStreamReader reader, int bytes)
    {
        return reader.Length - reader.GetBytesRead() >= bytes;
    }

    private static byte SlotByte(int slot)
    {
        return slot < 0 ? NoSlot : (byte)slot;
    }

    private static int SlotValue(byte value)
    {
        return value == NoSlot ? -1 : value;
    }

    private static void WriteVector(ref DataStreamWriter writer, Vector2 value)
    {
        WriteFloat(ref writer, value.x);
        WriteFloat(ref writer, value.y);
    }

    private static Vector2 ReadVector(ref DataStreamReader reader)
    {
        float x = ReadFloat(ref reader);
        return new Vector2(x, ReadFloat(ref reader));
    }

    private static void WriteFloat(ref DataStreamWriter writer, float value)
    {
        writer.WriteUInt(unchecked((uint)BitConverter.SingleToInt32Bits(value)));
    }

    private static float ReadFloat(ref DataStreamReader reader)
    {
        return BitConverter.Int32BitsToSingle(unchecked((int)reader.ReadUInt()));
    }

    private static bool IsFinite(Vector2 value)
    {
        return IsFinite(value.x) && IsFinite(value.y);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
