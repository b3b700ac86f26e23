/*
 * Serializes match trace records into caller-supplied byte arrays at a given offset, each record
 * kind with its own fixed size and field layout in little-endian order. Every public writer first
 * calls Check with its record size, then writes fields through the U16, U32, I32 and F32 helpers
 * or by direct byte stores, and sets its padding bytes to zero so a reused buffer keeps no stale
 * data there. The caller owns the buffer and advances the offset by the record size between calls;
 * nothing is allocated here. MatchTraceSixInts carries the six per-seat values that Scores writes.
 */
using System;
using System.Buffers.Binary;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Encodages fixes little-endian des enregistrements de trace ; aucun achat d'espace n'est fait.</summary>
    public static class MatchTraceRecords
    {
        private static void U16(byte[] b,int o,ushort v){BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(b,o,2),v);}
        private static void U32(byte[] b,int o,uint v){BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(b,o,4),v);}
        private static void I32(byte[] b,int o,int v){BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(b,o,4),v);}
        /// <summary>
        /// Stores the raw IEEE 754 bit pattern of the float, so NaN and negative zero survive
        /// unchanged; for example 1.0f is written as bytes 00 00 80 3F.
        /// </summary>
        private static void F32(byte[] b,int o,float v){BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(b,o,4),BitConverter.SingleToInt32Bits(v));}
        /// <summary>
        /// Rejects a null buffer and any offset that would leave fewer than size bytes; comparing o
        /// against b.Length-size instead of o+size against b.Length avoids integer overflow, and
        /// when the buffer is shorter than size every offset is refused. For example, a 30-byte
        /// buffer with size 24 accepts offsets 0 through 6.
        /// </summary>
        private static void Check(byte[] b,int o,int size)
        {
            if(b==null) throw new ArgumentNullException("b");
            if(o<0||o>b.Length-size) throw new ArgumentOutOfRangeException("o");
        }
        /// <summary>
        /// Saturates rather than wraps: 70000 becomes 65535 and -5 becomes 0, whereas a plain cast
        /// of 70000 would give 4464.
        /// </summary>
        public static ushort ClampU16(int value){return value<=0?(ushort)0:value>=65535?(ushort)65535:(ushort)value;}
        public static byte ClampU8(int value){return value<=0?(byte)0:value>=255?(byte)255:(byte)value;}
        /// <summary>
        /// Writes a 24-byte record: tick at 0, four state bytes at 4-7, roundTimer float at 8,
        /// presence at 12, four byte fields at 16-19, eventCount at 20 and two zero bytes of
        /// padding at 22.
        /// </summary>
        public static void Ticks(byte[] b,int o,uint tick,byte gameState,byte flags,byte discCount,byte pickupCount,float roundTimer,uint presence,byte botControlledMask,byte announcedTakeoverMask,byte decoyCount,byte dynamicCount,ushort eventCount)
        {Check(b,o,24);U32(b,o,tick);b[o+4]=gameState;b[o+5]=flags;b[o+6]=discCount;b[o+7]=pickupCount;F32(b,o+8,roundTimer);U32(b,o+12,presence);b[o+16]=botControlledMask;b[o+17]=announcedTakeoverMask;b[o+18]=decoyCount;b[o+19]=dynamicCount;U16(b,o+20,eventCount);U16(b,o+22,0);}
        /// <summary>
        /// Writes a 24-byte record with no padding; signed axis values are cast to byte, which
        /// keeps their bit pattern, so -1 is stored as 0xFF and a reader must cast back to sbyte.
        /// </summary>
        public static void Inputs(byte[] b,int o,uint tick,byte seat,byte flags,byte depth,byte held,uint consumedClientTick,sbyte moveX,sbyte moveY,sbyte aimX,sbyte aimY,uint frontClientTick,byte frontButtons,sbyte frontAimX,sbyte frontAimY,byte frontState)
        {Check(b,o,24);U32(b,o,tick);b[o+4]=seat;b[o+5]=flags;b[o+6]=depth;b[o+7]=held;U32(b,o+8,consumedClientTick);b[o+12]=(byte)moveX;b[o+13]=(byte)moveY;b[o+14]=(byte)aimX;b[o+15]=(byte)aimY;U32(b,o+16,frontClientTick);b[o+20]=frontButtons;b[o+21]=(byte)frontAimX;b[o+22]=(byte)frontAimY;b[o+23]=frontState;}
        /// <summary>
        /// 16-byte record: two tick values, seat, four signed axes, buttons and rank, then one zero
        /// padding byte at offset 15.
        /// </summary>
        public static void Frames(byte[] b,int o,uint arrivalTick,uint clientTick,byte seat,sbyte moveX,sbyte moveY,sbyte aimX,sbyte aimY,byte buttons,byte rank)
        {Check(b,o,16);U32(b,o,arrivalTick);U32(b,o+4,clientTick);b[o+8]=seat;b[o+9]=(byte)moveX;b[o+10]=(byte)moveY;b[o+11]=(byte)aimX;b[o+12]=(byte)aimY;b[o+13]=buttons;b[o+14]=rank;b[o+15]=0;}
        /// <summary>
        /// 16-byte record whose zero bytes at offsets 5 and 11 keep the following 16-bit fields at
        /// even offsets 6, 8, 12 and 14.
        /// </summary>
        public static void Net(byte[] b,int o,uint tick,byte seat,ushort srttMs,ushort rttVarMs,byte targetDepth,ushort commandsAdmitted,ushort commandsRefused)
        {Check(b,o,16);U32(b,o,tick);b[o+4]=seat;b[o+5]=0;U16(b,o+6,srttMs);U16(b,o+8,rttVarMs);b[o+10]=targetDepth;b[o+11]=0;U16(b,o+12,commandsAdmitted);U16(b,o+14,commandsRefused);}
        /// <summary>
        /// Same first 14 bytes as Frames, then origin and rank at 14-15 and commandTick at 16, 20
        /// bytes in total.
        /// </summary>
        public static void Edges(byte[] b,int o,uint arrivalTick,uint clientTick,byte seat,sbyte moveX,sbyte moveY,sbyte aimX,sbyte aimY,byte buttons,byte origin,byte rank,uint commandTick)
        {Check(b,o,20);U32(b,o,arrivalTick);U32(b,o+4,clientTick);b[o+8]=seat;b[o+9]=(byte)moveX;b[o+10]=(byte)moveY;b[o+11]=(byte)aimX;b[o+12]=(byte)aimY;b[o+13]=buttons;b[o+14]=origin;b[o+15]=rank;U32(b,o+16,commandTick);}

        /// <summary>
        /// 88-byte record read from the struct by reference: an 8-byte header, seven floats from
        /// offset 8, flags and power at 36 and 40, five floats from 44, two 32-bit values at 64 and
        /// 68, then eight 16-bit counters from 72 to 87.
        /// </summary>
        public static void Actors(byte[] b,int o,in MatchTraceActorRecord r)
        {
            Check(b,o,88);U32(b,o,r.Tick);b[o+4]=r.Seat;b[o+5]=r.ActorState;b[o+6]=r.HeldDiscs;b[o+7]=r.ThrownDiscs;
            F32(b,o+8,r.PositionX);F32(b,o+12,r.PositionY);F32(b,o+16,r.VelocityX);F32(b,o+20,r.VelocityY);F32(b,o+24,r.OrientationX);F32(b,o+28,r.OrientationY);F32(b,o+32,r.AimPower);
            U32(b,o+36,r.Flags);U32(b,o+40,r.ActivePowerup);F32(b,o+44,r.RetrieveCharge);F32(b,o+48,r.OutOfBoundsTimerSeconds);F32(b,o+52,r.DashCooldownSeconds);F32(b,o+56,r.CounterChargeSeconds);F32(b,o+60,r.ReviveProgress);U32(b,o+64,r.AckedInputTick);U32(b,o+68,r.TeleportTargetDisc);
            U16(b,o+72,r.TotalKills);U16(b,o+74,r.ThrowKills);U16(b,o+76,r.MeleeKills);U16(b,o+78,r.Throws);U16(b,o+80,r.Dashes);U16(b,o+82,r.Teleports);U16(b,o+84,r.Blocks);U16(b,o+86,r.Deaths);
        }
        /// <summary>
        /// 44-byte record; ownerSeat is signed so a negative seat keeps its bit pattern, and three
        /// zero bytes pad the end after trailFlags.
        /// </summary>
        public static void Discs(byte[] b,int o,uint tick,uint entity,sbyte ownerSeat,byte movement,ushort flags,float positionX,float positionY,float velocityX,float velocityY,float rotationDegrees,float aimPower,uint discPowerup,byte trailFlags)
        {Check(b,o,44);U32(b,o,tick);U32(b,o+4,entity);b[o+8]=(byte)ownerSeat;b[o+9]=movement;U16(b,o+10,flags);F32(b,o+12,positionX);F32(b,o+16,positionY);F32(b,o+20,velocityX);F32(b,o+24,velocityY);F32(b,o+28,rotationDegrees);F32(b,o+32,aimPower);U32(b,o+36,discPowerup);b[o+40]=trailFlags;b[o+41]=0;b[o+42]=0;b[o+43]=0;}
        /// <summary>
        /// 24-byte record ending with state, flags and two zero bytes.
        /// </summary>
        public static void Pickups(byte[] b,int o,uint tick,uint entity,uint power,float positionX,float positionY,byte state,byte flags)
        {Check(b,o,24);U32(b,o,tick);U32(b,o+4,entity);U32(b,o+8,power);F32(b,o+12,positionX);F32(b,o+16,positionY);b[o+20]=state;b[o+21]=flags;U16(b,o+22,0);}
        /// <summary>
        /// 44-byte record with one zero byte at offset 11 so the floats start at offset 12.
        /// </summary>
        public static void Decoys(byte[] b,int o,uint tick,uint entity,sbyte ownerSeat,byte actorState,byte heldDiscs,float positionX,float positionY,float velocityX,float velocityY,float orientationX,float orientationY,uint flags,uint activePowerup)
        {Check(b,o,44);U32(b,o,tick);U32(b,o+4,entity);b[o+8]=(byte)ownerSeat;b[o+9]=actorState;b[o+10]=heldDiscs;b[o+11]=0;F32(b,o+12,positionX);F32(b,o+16,positionY);F32(b,o+20,velocityX);F32(b,o+24,velocityY);F32(b,o+28,orientationX);F32(b,o+32,orientationY);U32(b,o+36,flags);U32(b,o+40,activePowerup);}
        /// <summary>
        /// 28-byte record: tick, five floats, flags at 24 and three zero bytes.
        /// </summary>
        public static void Zone(byte[] b,int o,uint tick,float centerX,float centerY,float sizeX,float sizeY,float rotationDegrees,byte flags)
        {Check(b,o,28);U32(b,o,tick);F32(b,o+4,centerX);F32(b,o+8,centerY);F32(b,o+12,sizeX);F32(b,o+16,sizeY);F32(b,o+20,rotationDegrees);b[o+24]=flags;b[o+25]=0;b[o+26]=0;b[o+27]=0;}
        /// <summary>
        /// 36-byte record; the zero 16-bit pad at 6 puts the seven floats at offset 8 onward.
        /// </summary>
        public static void Dynamics(byte[] b,int o,uint tick,byte index,byte flags,float positionX,float positionY,float positionZ,float rotationDegrees,float velocityX,float velocityY,float angularVelocityDegrees)
        {Check(b,o,36);U32(b,o,tick);b[o+4]=index;b[o+5]=flags;U16(b,o+6,0);F32(b,o+8,positionX);F32(b,o+12,positionY);F32(b,o+16,positionZ);F32(b,o+20,rotationDegrees);F32(b,o+24,velocityX);F32(b,o+28,velocityY);F32(b,o+32,angularVelocityDegrees);}
        /// <summary>
        /// 60-byte record with no padding; both seat fields are signed and written as raw bytes,
        /// and StateData is written as a signed 32-bit value.
        /// </summary>
        public static void Events(byte[] b,int o,in MatchTraceEventRecord r)
        {
            Check(b,o,60);U32(b,o,r.Tick);U32(b,o+4,r.EventId);b[o+8]=r.Type;b[o+9]=r.StateCode;b[o+10]=(byte)r.SubjectSeat;b[o+11]=(byte)r.OtherSeat;U32(b,o+12,r.CausalInputTick);U32(b,o+16,r.Entity);I32(b,o+20,r.StateData);F32(b,o+24,r.StateX);F32(b,o+28,r.StateY);F32(b,o+32,r.StateValue);F32(b,o+36,r.PositionX);F32(b,o+40,r.PositionY);F32(b,o+44,r.Vector0X);F32(b,o+48,r.Vector0Y);F32(b,o+52,r.Vector1X);F32(b,o+56,r.Vector1Y);
        }
        /// <summary>
        /// 56-byte record: tick and eventId, then the six scores at offsets 8-31 and the six
        /// penalties at 32-55, seat i landing at 8+4i and 32+4i; seat 2's penalty, for example,
        /// lands at offset 40.
        /// </summary>
        public static void Scores(byte[] b,int o,uint tick,uint eventId,in MatchTraceSixInts scores,in MatchTraceSixInts penalties)
        {
            Check(b,o,56);U32(b,o,tick);U32(b,o+4,eventId);
            for(int i=0;i<6;i++){I32(b,o+8+i*4,scores.Get(i));I32(b,o+32+i*4,penalties.Get(i));}
        }
    }

    /// <summary>
    /// Six per-seat integers held as separate fields so the struct has a fixed size and no array;
    /// Get and Set map seat 0 to 5 onto V0 to V5 and throw ArgumentOutOfRangeException for any
    /// other seat, including negative ones.
    /// </summary>
    public struct MatchTraceSixInts
    {
        public int V0,V1,V2,V3,V4,V5;
        public int Get(int seat){switch(seat){case 0:return V0;case 1:return V1;case 2:return V2;case 3:return V3;case 4:return V4;case 5:return V5;}throw new ArgumentOutOfRangeException("seat");}
        public void Set(int seat,int value){switch(seat){case 0:V0=value;return;case 1:V1=value;return;case 2:V2=value;return;case 3:V3=value;return;case 4:V4=value;return;case 5:V5=value;return;}throw new ArgumentOutOfRangeException("seat");}
    }
}
