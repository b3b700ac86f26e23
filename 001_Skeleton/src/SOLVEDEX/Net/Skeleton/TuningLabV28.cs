/*
 * Defines an immutable set of match tuning values and its nine-byte wire form, both held to the
 * same rules. MatchTuningV28 can only be obtained as Base or through TryCreate, which calls
 * Validate, so every instance holds known flags, an event window from 0 to 3 and a dynamic-state
 * maximum from 1 to 8. MatchTuningWireV28 writes an instance after a message type byte, and
 * decoding goes back through TryCreate, so a received value passes the same checks as a local one.
 * Failures are reported as named refusal strings rather than exceptions.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Valeurs de réglage horodatées et appliquées sur une frontière de tick.</summary>
    public sealed class MatchTuningV28 : IEquatable<MatchTuningV28>
    {
        public const byte FormatVersion = 1;
        public const uint FractionalCushionFlag = 1u << 0;
        public const uint LocalPathEchoFlag = 1u << 1;
        public const uint ExactSelfForAllFlag = 1u << 2;
        public const uint CushionCapAt20HzFlag = 1u << 3;
        /// <summary>
        /// The union of the four defined bits, 0x1 through 0x8; any bit outside it is refused by
        /// Validate.
        /// </summary>
        public const uint KnownFlags = 15u;
        public const int MinimumEventWindow = 0, MaximumEventWindow = 3;
        public const int MinimumDynamicStates = 1, MaximumDynamicStates = 8;
        public const int BaseEventWindow = 2;
        public const int BaseDynamicStates = 2;
        /// <summary>
        /// Base has no flags, event window 2, two dynamic states and variant 0, and is what IsBase
        /// compares against.
        /// </summary>
        public const ushort BaseVariantId = 0; public static readonly MatchTuningV28 Base = new MatchTuningV28(0, BaseEventWindow, BaseDynamicStates, BaseVariantId);
        /// <summary>
        /// Private so that instances only come from Base or a validated TryCreate.
        /// </summary>
        private MatchTuningV28(uint flags, int eventWindow, int dynamicStatesMaximum, ushort variantId) {Flags=flags;EventWindow=eventWindow;DynamicStatesMaximum=dynamicStatesMaximum;VariantId=variantId;}
        public uint Flags { get; } public int EventWindow { get; } public int DynamicStatesMaximum { get; } public ushort VariantId { get; }
        public bool FractionalCushion { get { return (Flags & FractionalCushionFlag) != 0; } }
        public bool LocalPathEcho { get { return (Flags & LocalPathEchoFlag) != 0; } }
        public bool ExactSelfForAll { get { return (Flags & ExactSelfForAllFlag) != 0; } }
        public bool CushionCapAt20Hz { get { return (Flags & CushionCapAt20HzFlag) != 0; } }
        /// <summary>
        /// Value comparison, so a tuning built with Base's values but a non-zero VariantId is not
        /// base.
        /// </summary>
        public bool IsBase { get { return Equals(Base); } }
        /// <summary>
        /// On refusal tuning stays null and refusal holds Validate's name; checks run in the order
        /// flags, event window, dynamic states, so flags 0x10 with an event window of 9 reports
        /// match_tuning_flags_reserved.
        /// </summary>
        public static bool TryCreate(uint flags,int eventWindow,int dynamicStatesMaximum,ushort variantId,out MatchTuningV28 tuning,out string refusal)
        { tuning=null; refusal=Validate(flags,eventWindow,dynamicStatesMaximum); if(refusal!=null)return false; tuning=new MatchTuningV28(flags,eventWindow,dynamicStatesMaximum,variantId); return true; }
        /// <summary>Refus nommé strict avant application et avant encodage réseau.</summary>
        internal static string Validate(uint flags,int eventWindow,int dynamicStatesMaximum)
        { if((flags & ~KnownFlags)!=0)return "match_tuning_flags_reserved";if(eventWindow<MinimumEventWindow||eventWindow>MaximumEventWindow)return "match_tuning_event_window_out_of_range";if(dynamicStatesMaximum<MinimumDynamicStates||dynamicStatesMaximum>MaximumDynamicStates)return "match_tuning_dynamic_out_of_range";return null; }
        /// <summary>
        /// Equality covers all four values; the hash multiplies by 31 in unchecked arithmetic so
        /// overflow wraps. ToString for Base gives "v1 flags=0x0 R=2 dyn=2 variante=0 (base)".
        /// </summary>
        public bool Equals(MatchTuningV28 other){return other!=null&&Flags==other.Flags&&EventWindow==other.EventWindow&&DynamicStatesMaximum==other.DynamicStatesMaximum&&VariantId==other.VariantId;}public override bool Equals(object obj){return Equals(obj as MatchTuningV28);}public override int GetHashCode(){return unchecked(((int)Flags*31+EventWindow)*31+DynamicStatesMaximum)*31+VariantId;}public override string ToString(){return "v"+FormatVersion+" flags=0x"+Flags.ToString("X")+" R="+EventWindow+" dyn="+DynamicStatesMaximum+" variante="+VariantId+(IsBase?" (base)":"");}
    }
    /// <summary>Message grand public séparé : aucun octet ni numéro de l'enveloppe 1.0 existante n'est modifié.</summary>
    public static class MatchTuningWireV28
    {
        /// <summary>
        /// The payload holds version, four flag bytes, event window, dynamic maximum and two
        /// variant bytes; MessageBytes adds the type byte.
        /// </summary>
        public const byte MessageType = 25;public const int PayloadBytes = 9;public const int MessageBytes = 1+PayloadBytes;
        /// <summary>
        /// Multi-byte values are split low byte first; the single-byte casts of the window and
        /// dynamic maximum are lossless because validation keeps both under 256. A null tuning
        /// yields null.
        /// </summary>
        public static byte[] Encode(MatchTuningV28 tuning){if(tuning==null)return null;return new[]{MatchTuningV28.FormatVersion,(byte)tuning.Flags,(byte)(tuning.Flags>>8),(byte)(tuning.Flags>>16),(byte)(tuning.Flags>>24),(byte)tuning.EventWindow,(byte)tuning.DynamicStatesMaximum,(byte)tuning.VariantId,(byte)(tuning.VariantId>>8)};}
        /// <summary>
        /// The span must lie inside the buffer and be exactly nine bytes with a version byte equal
        /// to FormatVersion; the rest is reassembled little-endian and handed to TryCreate. Any
        /// exception becomes match_tuning_unreadable plus the exception type name.
        /// </summary>
        public static bool TryDecode(byte[] data,int start,int length,out MatchTuningV28 tuning,out string refusal)
        { tuning=null;refusal=null;try { if(data==null||start<0||length<0||start+length>data.Length){refusal="match_tuning_truncated:buffer";return false;} if(length<PayloadBytes){refusal="match_tuning_truncated";return false;} if(length>PayloadBytes){refusal="match_tuning_trailing_bytes";return false;} if(data[start]!=MatchTuningV28.FormatVersion){refusal="match_tuning_version_unknown";return false;} uint f=(uint)(data[start+1]|(data[start+2]<<8)|(data[start+3]<<16)|(data[start+4]<<24)); return MatchTuningV28.TryCreate(f,data[start+5],data[start+6],(ushort)(data[start+7]|(data[start+8]<<8)),out tuning,out refusal); } catch(Exception e){tuning=null;refusal="match_tuning_unreadable:"+e.GetType().Name;return false;} }
        /// <summary>
        /// Writes the type byte then the payload; a null tuning returns false before anything is
        /// written.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer,MatchTuningV28 tuning)
        { byte[] payload=Encode(tuning);if(payload==null)return false;writer.WriteByte(MessageType);for(int i=0;i<payload.Length;i++)writer.WriteByte(payload[i]);return true; }
        /// <summary>
        /// Reads only the payload, so the type byte must already be consumed, and the unread
        /// remainder must be exactly nine bytes: anything after the message is refused as trailing
        /// bytes.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader,out MatchTuningV28 tuning,out string refusal)
        { tuning=null;refusal=null;try { int remaining=reader.Length-reader.GetBytesRead(); if(remaining<PayloadBytes){refusal="match_tuning_truncated";return false;} if(remaining>PayloadBytes){refusal="match_tuning_trailing_bytes";return false;} byte[] payload=new byte[PayloadBytes]; for(int i=0;i<payload.Length;i++)payload[i]=reader.ReadByte(); return TryDecode(payload,0,payload.Length,out tuning,out refusal); } catch(Exception e){tuning=null;refusal="match_tuning_unreadable:"+e.GetType().Name;return false;} }
    }
}
