/*
 * Converts flat rows of doubles into typed frame values for actors, discs, pickups, decoys,
 * dynamic objects and events. Each method reads fixed column positions and casts each one to its
 * field's type. V is the shared helper that turns two adjacent columns into a Vector2. A row
 * shorter than the highest column a method reads throws on indexing. The methods keep no state and
 * need no call order.
 */
using System;
using UnityEngine;

public static class ReplaySnapshotProjection
{
    /// <summary>
    /// Column 8 is a bit set. Its low six bits become the booleans. Bits 6–9 become status values
    /// 0–15. Flag bits 1024, 4096 and 8192 set status bits 32, 128 and 64. Status bit 16 is set
    /// only when the disguise index is non-negative and the powerup includes Disguise.
    /// RetrieveCharge rescales 0–1.4 to a byte, so 1.4 becomes 255.
    /// </summary>
    public static PlayableOnlineActorFrame ActorFrame(double[] a) { var flags = (int)a[8]; byte status = (byte)((flags >> 6) & 15); if ((flags & 1024) != 0) status |= 32; if ((flags & 4096) != 0) status |= 128; if ((flags & 8192) != 0) status |= 64; if (a[13] >= 0 && EnumExt.HasPowerup((PowerupType)(uint)a[10], PowerupType.Disguise)) status |= 16; return new PlayableOnlineActorFrame { Slot=(int)a[0],ActorState=(Actor.ActorState)(int)a[1],Position=V(a,2),Velocity=V(a,4),RotationDegrees=(float)a[6],AimPower=(float)a[7],IsDashing=(flags&1)!=0,IsStunned=(flags&2)!=0,IsAiming=(flags&4)!=0,CharacterVisible=(flags&8)!=0,IsInvulnerable=(flags&16)!=0,IsSlimeTiming=(flags&32)!=0,StatusFlags=status,HeldDiscCount=(int)a[9],ActivePowerup=(PowerupType)(uint)a[10],RetrieveCharge=(byte)Mathf.RoundToInt((float)a[11]/1.4f*255f),ReversePowerupTimer=(byte)a[12],DisguiseIndex=(int)a[13],DisguiseSeed=(byte)a[14],CounterchargeRemaining=(float)a[15],RescueSpentThisRound=a[16]!=0,DecoySpentThisRound=a[17]!=0,ReviveProgressNormalized=(float)a[18],TeleportTargetDiscId=(uint)a[19] }; }
    /// <summary>
    /// Column 8 holds four flag bits: 1 pickable, 2 golden, 4 mini, 8 bank shot spent.
    /// </summary>
    public static PlayableOnlineDiscFrame DiscFrame(double[] d) { return new PlayableOnlineDiscFrame { EntityId=(uint)d[0],OwnerSlot=(int)d[1],Movement=(Projectile.Movement)(int)d[2],Position=V(d,3),Velocity=V(d,5),RotationDegrees=(float)d[7],CanBePickedUp=(((int)d[8])&1)!=0,IsGolden=(((int)d[8])&2)!=0,IsMiniDisc=(((int)d[8])&4)!=0,BankShotSpent=(((int)d[8])&8)!=0,DiscPowerup=(PowerupType)(uint)d[9],PowerupTrailFlags=(byte)d[10] }; }
    public static PlayableOnlineSnapshotPowerupWireV14 PickupFrame(double[] p)=>new PlayableOnlineSnapshotPowerupWireV14{EntityId=(uint)p[0],Power=(int)(uint)p[1],Position=V(p,2),State=(byte)p[4],Flags=(byte)p[5]};
    /// <summary>
    /// The flag bits are repacked: bits 1 and 2 stay, 8 becomes 4, 2048 becomes 8, 64 becomes 16,
    /// 1024 becomes 32 and 32 becomes 64. For example, f = 40 (8 + 32) gives 68 (4 + 64).
    /// </summary>
    public static PlayableOnlineSnapshotDecoyWireV14 DecoyFrame(double[] d){var f=(int)d[8];return new PlayableOnlineSnapshotDecoyWireV14{EntityId=(uint)d[0],OwnerSlot=(int)d[1],ActorState=(byte)d[2],Position=V(d,3),Velocity=V(d,5),RotationDegrees=(float)d[7],Flags=(byte)((f&3)|((f&8)>>1)|((f&2048)>>8)|((f&64)>>2)|((f&1024)>>5)|((f&32)<<1)),ActivePowerup=(int)(uint)d[9],HeldDiscCount=(byte)d[10]};}
    /// <summary>
    /// The position takes three columns, so the velocity starts at column 6.
    /// </summary>
    public static PlayableOnlineDynamicStateWireV14 DynamicFrame(double[] d)=>new PlayableOnlineDynamicStateWireV14{Index=(byte)d[0],Flags=(byte)d[1],Position=new Vector3((float)d[2],(float)d[3],(float)d[4]),RotationDegrees=(float)d[5],LinearVelocity=V(d,6),AngularVelocityDegrees=(float)d[8]};
    /// <summary>
    /// The event type goes through int then byte, so only its low eight bits remain.
    /// </summary>
    public static PlayableOnlineEventFrame EventFrame(double[] e) => new PlayableOnlineEventFrame { ServerTick=(uint)e[0],EventId=(uint)e[1],Type=(PlayableOnlineEventType)(byte)(int)e[2],SubjectSlot=(int)e[3],OtherSlot=(int)e[4],EntityId=(uint)e[5],StateCode=(byte)e[6],StateData=(int)e[7],StateX=(float)e[8],StateY=(float)e[9],StateValue=(float)e[10],StatePositionX=(float)e[11],StatePositionY=(float)e[12],StateVector0X=(float)e[13],StateVector0Y=(float)e[14],StateVector1X=(float)e[15],StateVector1Y=(float)e[16] };
    public static Vector2 V(double[] row, int offset) {return new Vector2((float)row[offset],(float)row[offset+1]);}
}
