/*
 * Decodes and validates a replay package, signs and checks replay-begin grants, and plans
 * presentation slots for replay objects. The reader walks a fixed binary header, a JSON manifest
 * of rounds, and then a sequence of deflate-compressed, CRC-checked JSON blocks. Each block's
 * ticks must continue exactly where the previous block ended, so blocks fill rounds in order. A
 * Budget caps the estimated size of all decoded arrays. Any rule failure surfaces as the single
 * "replay_package_invalid" error. The presentation plan runs afterwards over a decoded packet's
 * frames and reuses slots for objects whose lifetimes do not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SOLVEDEX.Replays {
  /// <summary>
  /// Every check goes through Need, so callers see one uniform InvalidDataException whatever rule
  /// failed.
  /// </summary>
  public static class ReplayPacketReader {
    /// <summary>
    /// Limits on the whole input, on the sum of uncompressed block sizes, and on any one block's
    /// compressed or uncompressed size.
    /// </summary>
    public const int MaximumBytes=32*1024*1024, MaximumRawBytes=256*1024*1024, MaximumBlockBytes=1*1024*1024;
    public const long MaximumDecodedBytes=160L*1024L*1024L;
    /// <summary>
    /// Both key patterns must start with a letter or digit; content keys may also contain ':' and
    /// '/' and run up to 128 characters, map keys up to 64.
    /// </summary>
    static readonly Regex ContentKey=new Regex(@"\A[A-Za-z0-9][A-Za-z0-9_.:/-]{0,127}\z",RegexOptions.CultureInvariant);
    static readonly Regex MapKey=new Regex(@"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,63}\z",RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored, so Key rejects any text that contains such an identifier anywhere.
    /// </summary>
    static readonly Regex PrivateId=new Regex(@"(?:solvedex_|bps_|trc_|mth_)[0-9a-f]{32}",RegexOptions.CultureInvariant);
    internal static InvalidDataException Invalid(){return new InvalidDataException("replay_package_invalid");}
    internal static void Need(bool condition){if(!condition) throw Invalid();}
    /// <summary>
    /// Runs the decode on the thread pool and zeroes the caller's array afterwards, on success or
    /// failure, so the caller gives up the bytes.
    /// </summary>
    public static Task<ReplayPacket> ReadOwnedAsync(byte[] ownedBytes,ReplayAdmission admission,CancellationToken cancellation)
      {return Task.Run(()=>{try{return Read(ownedBytes,admission,cancellation);}finally{if(ownedBytes!=null)Array.Clear(ownedBytes,0,ownedBytes.Length);}});}
    public static ReplayPacket Read(byte[] bytes,ReplayAdmission admission,CancellationToken cancellation=default(CancellationToken))
      {return Read(bytes,admission,cancellation,MaximumDecodedBytes);}
    internal static ReplayPacket Read(byte[] bytes,ReplayAdmission admission,CancellationToken cancellation,long maximumDecodedBytes){
      var frames=new List<ReplayFrame>(); var events=new List<double[]>();
      var scores=new List<ReplayScore>(); var emotes=new List<ReplayEmote>();
      // Records the thread that decoded the packet.
      var packet=new ReplayPacket{DecoderThreadId=Thread.CurrentThread.ManagedThreadId};
      var nodes=new ReplayJson.Pool(); var budget=new Budget(maximumDecodedBytes); var block=Array.Empty<byte>();
      try{
        cancellation.ThrowIfCancellationRequested();
        // 20 bytes is the fixed header: 8 magic, 2 major, 2 minor, 4 manifest size, 4 block count.
        Need(bytes!=null&&bytes.Length>=20&&bytes.Length<=MaximumBytes&&admission!=null);
        using(var source=new MemoryStream(bytes,false))using(var reader=new BinaryReader(source,Encoding.UTF8,true)){
          Need(Encoding.ASCII.GetString(reader.ReadBytes(8))=="BBBRPLY1"&&reader.ReadUInt16()==1); packet.FormatMinor=reader.ReadUInt16();
          Need(packet.FormatMinor<=1);
          // CheckedSize rejects zero, so an empty manifest or zero blocks fails here.
          int manifestSize=CheckedSize(reader.ReadUInt32(),64*1024),blocks=CheckedSize(reader.ReadUInt32(),2048);
          Need(manifestSize<=source.Length-source.Position); var manifestBytes=reader.ReadBytes(manifestSize); ReplayJson manifest;
          // The manifest bytes are zeroed even when parsing throws.
          try{manifest=ReplayJson.Parse(manifestBytes,cancellation);}finally{Array.Clear(manifestBytes,0,manifestBytes.Length);}
          Keys(manifest,"protocol","content_release","seat_count","rounds","complete");
          packet.Protocol=(int)Integer(manifest["protocol"],1,65535);packet.ContentRelease=Key(manifest["content_release"]);
          packet.SeatCount=(int)Integer(manifest["seat_count"],2,6);
          // The packet must match what the admission expects; the seat count is compared with the
          // number of emote wheels, one per seat.
          Need(packet.Protocol==admission.Protocol&&packet.ContentRelease==admission.ContentRelease&&packet.SeatCount==admission.EmoteWheels.Length&&manifest["complete"].Kind=='t');
          var rounds=ArrayValue(manifest["rounds"],-1,64); Need(rounds.Count>0);
          packet.Rounds=new ReplayRound[rounds.Count]; long previousLast=-1,rowsTotal=0;
          for(int roundIndex=0;roundIndex<rounds.Count;roundIndex++){
            // Round indexes must be 0, 1, 2… in order; each round's first tick must follow the
            // previous round's last tick, so rounds cannot overlap.
            var row=rounds[roundIndex]; Keys(row,"round","map_id","map_key","seed","first_tick","last_tick"); Need(Integer(row["round"],0,4294967295L)==roundIndex);
            var item=new ReplayRound{Index=roundIndex,MapId=(int)Integer(row["map_id"],0,255),MapKey=Key(row["map_key"],true),Seed=(uint)Integer(row["seed"],0,4294967295L),FirstTick=(uint)Integer(row["first_tick"],previousLast+1,4294967295L)};
            // Ticks are summed inclusively: a round from 0 to 99 adds 100, and all rounds together
            // may not exceed 162000.
            item.LastTick=(uint)Integer(row["last_tick"],item.FirstTick,uint.MaxValue); rowsTotal+=(long)item.LastTick-item.FirstTick+1; Need(rowsTotal<=162000); packet.Rounds[roundIndex]=item; previousLast=item.LastTick;
          }
          // expectedTick is the tick the next block must begin with, and nextEvent is the last
          // event number seen across the whole packet.
          int blockIndex=0; long expectedTick=packet.Rounds[0].FirstTick;long nextEvent=0;
          long rawTotal=0;
          for(int blockOrdinal=0;blockOrdinal<blocks;blockOrdinal++){
            cancellation.ThrowIfCancellationRequested(); Need(source.Length-source.Position>=12&&blockIndex<packet.Rounds.Length);
            // Each block header holds its uncompressed size, compressed size and checksum.
            int unc=CheckedSize(reader.ReadUInt32(),MaximumBlockBytes),comp=CheckedSize(reader.ReadUInt32(),MaximumBlockBytes); uint crc=reader.ReadUInt32();
            rawTotal+=unc; Need(rawTotal<=MaximumRawBytes&&comp<=source.Length-source.Position);
            // The scratch buffer grows to at least double its size, capped at 1 MiB: from 0, a
            // 300-byte block allocates 300 and a later 500-byte block allocates 600. The old
            // contents are cleared first.
            if(block.Length<unc){Array.Clear(block,0,block.Length);block=new byte[Math.Min(MaximumBlockBytes,Math.Max(unc,block.Length*2))];}
            ReplayJson doc;
            try{
              // ExactInput limits the inflater to this block's compressed bytes inside the
              // original array.
              using(var payload=new ExactInput(bytes,(int)source.Position,comp)){
                using(var inflate=new DeflateStream(payload,CompressionMode.Decompress,true)){
                  // A read that returns 0 before unc bytes have arrived means the stream is short.
                  int at=0; while(at<unc){cancellation.ThrowIfCancellationRequested();int got=inflate.Read(block,at,unc-at);Need(got>0);at+=got;}
                  // The deflate data must end exactly at unc bytes and must have consumed exactly
                  // comp input bytes, no fewer and not the trailing sentinel.
                  Need(inflate.ReadByte()==-1&&payload.Consumed==comp);
                }
              }
              Need(Crc32(block,unc)==crc);
              doc=ReplayJson.Parse(block,unc,cancellation,nodes);
            }finally{Array.Clear(block,0,unc);}
            // The reader's position is moved past the compressed bytes, which were read through
            // ExactInput instead.
            source.Position+=comp;
            Keys(doc,"round","first_tick","last_tick","frames","events","scores","emotes");
            Need(Integer(doc["round"],0,4294967295L)==blockIndex);
            var round=packet.Rounds[blockIndex];
            // A block covers at most 120 ticks within one round; first must lie in the current
            // round and last between first and first+119.
            long first=Integer(doc["first_tick"],round.FirstTick,round.LastTick),last=Integer(doc["last_tick"],first,Math.Min(first+119,round.LastTick));
            Need(first==expectedTick);
            ReadFrames(doc["frames"],packet.SeatCount,blockIndex,first,last,frames,packet.FormatMinor,budget);
            // Events, scores and emotes each restart the tick lower bound at first, so the ticks
            // in each list must not decrease within a block.
            long eventResolution=first; foreach(var row in ArrayValue(doc["events"],-1,600)){
              // Event numbers run 1, 2, 3… across all blocks with no gaps.
              ArrayValue(row,17,17); eventResolution=Integer(row[0],eventResolution,last); Need(Integer(row[1],0,4294967295L)==++nextEvent);
              Integer(row[2],1,21);Integer(row[3],-1,packet.SeatCount-1);Integer(row[4],-1,packet.SeatCount-1);Integer(row[5],0,4294967295L);Integer(row[6],0,255);Integer(row[7],int.MinValue,int.MaxValue);
              // Kind 9 further restricts field 5 to 1..3.
              if(row[2].Number==9)Integer(row[5],1,3);
              for(int number=8;number<17;number++)Number(row[number],-1000000,1000000); events.Add(Numbers(row,budget));
            }
            eventResolution=first; foreach(var row in ArrayValue(doc["scores"],-1,120)){
              ArrayValue(row,4,4); eventResolution=Integer(row[0],eventResolution,last);
              var score=new ReplayScore{Round=blockIndex,Tick=(uint)eventResolution,Points=Ints(row[1],packet.SeatCount,-99999,99999,budget),Penalties=Ints(row[2],packet.SeatCount,0,65535,budget),Winner=(int)Integer(row[3],-1,packet.SeatCount-1)};budget.Add(64);scores.Add(score);
            }
            eventResolution=first; foreach(var row in ArrayValue(doc["emotes"],-1,120)){
              ArrayValue(row,3,3); eventResolution=Integer(row[0],eventResolution,last);
              int seat=(int)Integer(row[1],0,packet.SeatCount-1);
              // An emote is accepted only if its key is on the wheel for that seat.
              string key=Key(row[2]);Need(Array.IndexOf(admission.EmoteWheels[seat],key)>=0);budget.Add(64);emotes.Add(new ReplayEmote{Round=blockIndex,Tick=(uint)eventResolution,Seat=seat,Key=key});
            }
            // Parser nodes are released once the block's values have all been copied out. When a
            // block reaches its round's last tick, the next block must start the next round at
            // that round's first tick.
            nodes.Release(); expectedTick=last+1;if(last==round.LastTick){blockIndex++;expectedTick=blockIndex<packet.Rounds.Length?packet.Rounds[blockIndex].FirstTick:0;}
          }
          // Trailing bytes or rounds that were never filled make the package invalid.
          Need(source.Position==source.Length&&blockIndex==packet.Rounds.Length);
        }
        packet.Frames=frames.ToArray(); packet.Events=events.ToArray(); packet.Scores=scores.ToArray(); packet.Emotes=emotes.ToArray();
        packet.DecodedBytes=budget.Used;packet.ParserNodes=nodes.Created;
        cancellation.ThrowIfCancellationRequested(); return packet;
      }catch(Exception error){
        // Partial results are attached before Dispose so that what was decoded so far goes through
        // Dispose.
        packet.Frames=frames.ToArray();packet.Events=events.ToArray();packet.Scores=scores.ToArray();packet.Emotes=emotes.ToArray();packet.Dispose();
        // Malformed text, truncated input and numeric overflow become the common invalid error;
        // cancellation and other exceptions pass through unchanged.
        if(error is DecoderFallbackException||error is EndOfStreamException||error is OverflowException)throw Invalid(); throw;
      }finally{nodes.Wipe();Array.Clear(block,0,block.Length);}
    }
    /// <summary>
    /// Only even ticks carry frames.
    /// </summary>
    static void ReadFrames(ReplayJson rows,int seats,int round,long first,long last,List<ReplayFrame> output,int minor,Budget budget){
      // expected is the first even tick at or after first. For first=121 and last=240 it is 122,
      // so exactly (240-122)/2+1=60 frames are required.
      var items=ArrayValue(rows,-1,60);long expected=first+first%2;Need(items.Count==(last<expected?0:(last-expected)/2+1));
      foreach(var row in items){
        ArrayValue(row,9,9);Need(Integer(row[0],0,4294967295L)==expected);expected+=2;
        var frame=new ReplayFrame{Tick=(uint)row[0].Number,Round=round,GameState=(int)Integer(row[1],0,5),RoundTimer=(float)Number(row[2],0,100000)};
        ArrayValue(row[3],6,6);for(int number=0;number<5;number++)Number(row[3][number],-1000000,1000000);
        // Zone fields 2 and 3 may not be negative, and field 5 is an integer from 0 to 3.
        Need(row[3][2].Number>=0&&row[3][3].Number>=0);Integer(row[3][5],0,3);frame.Zone=Numbers(row[3],budget);
        var decoded=ArrayValue(row[4],seats,seats);for(int seat=0;seat<seats;seat++){
          // Each actor row's seat field must equal its position; the anchor code is 0, 1, 2 or
          // 255.
          ArrayValue(decoded[seat],20,20);Need(Integer(decoded[seat][0],0,seats-1)==seat);long anchorCode=Integer(decoded[seat][1],0,255);Need(anchorCode<=2||anchorCode==255);
          for(int number=2;number<7;number++)Number(decoded[seat][number],-1000000,1000000);Number(decoded[seat][7],0,1);
          // Format minor 1 widens the range of field 8 from 4095 to 16383.
          Integer(decoded[seat][8],0,minor==1?16383:4095);Integer(decoded[seat][9],0,255);Integer(decoded[seat][10],0,4294967295L);
          Number(decoded[seat][11],0,1.4);Integer(decoded[seat][12],0,255);Integer(decoded[seat][13],-1,65535);Integer(decoded[seat][14],0,255);
          Number(decoded[seat][15],0,600);Integer(decoded[seat][16],0,1);Integer(decoded[seat][17],0,1);Number(decoded[seat][18],0,1);Integer(decoded[seat][19],0,4294967295L);
        }
        frame.Actors=Rows(row[4],budget);
        // Groups 5 to 8 become discs, pickups, decoys and dynamics; ids must be unique within a
        // group in one frame.
        for(int group=5;group<=8;group++){var items2=ArrayValue(row[group],-1,255);var ids=new HashSet<long>();foreach(var item in items2){
          // Pickup rows have 6 fields, dynamics rows 9 and the others 11. Dynamics ids are 0..254,
          // and all other ids start at 1.
          ArrayValue(item,group==6?6:(group==8?9:11),group==6?6:(group==8?9:11));Need(ids.Add(Integer(item[0],group==8?0:1,group==8?254:4294967295L)));
          // A disc owner may be -1 for none, but a decoy owner must be a real seat.
          if(group==5||group==7){Integer(item[1],group==5?-1:0,seats-1);Integer(item[2],0,group==5?5:2);for(int n=3;n<8;n++)Number(item[n],-1000000,1000000);Integer(item[8],0,group==5?15:4095);Integer(item[9],0,4294967295L);Integer(item[10],0,255);}
          else if(group==6){Integer(item[1],0,4294967295L);Number(item[2],-1000000,1000000);Number(item[3],-1000000,1000000);Integer(item[4],0,255);Integer(item[5],0,255);}
          else{Integer(item[1],0,255);for(int n=2;n<9;n++)Number(item[n],-1000000,1000000);}
        }}
        frame.Discs=Rows(row[5],budget);frame.Pickups=Rows(row[6],budget);frame.Decoys=Rows(row[7],budget);frame.Dynamics=Rows(row[8],budget);
        budget.Add(64);output.Add(frame);
      }
    }
    /// <summary>
    /// Rejects zero and anything above the maximum before the value is cast to int.
    /// </summary>
    static int CheckedSize(uint n,int maximum){Need(n>0&&n<=(uint)maximum);return (int)n;}
    /// <summary>
    /// The value must be a JSON number flagged as an integer within the inclusive range.
    /// </summary>
    static long Integer(ReplayJson v,long low=0,long high=4294967295L){Need(v.Kind=='#'&&v.Integer&&v.Number>=low&&v.Number<=high);return (long)v.Number;}
    static double Number(ReplayJson v,double low=-1000000,double high=1000000){Need(v.Kind=='#'&&v.Number>=low&&v.Number<=high);return v.Number;}
    static List<ReplayJson> ArrayValue(ReplayJson v,int size=-1,int maximum=int.MaxValue){
      Need(v.Kind=='['&&(size<0||v.Items.Count==size)&&v.Items.Count<=maximum);return v.Items;
    }
    /// <summary>
    /// The object must have exactly these keys, no more and no fewer.
    /// </summary>
    static void Keys(ReplayJson v,params string[] keys){Need(v.Kind=='{'&&v.Members.Count==keys.Length);foreach(var key in keys)Need(v.Members.ContainsKey(key));}
    static string Key(ReplayJson v,bool map=false){Need(v.Kind=='"'&&(map?MapKey:ContentKey).IsMatch(v.Text)&&!v.Text.Contains("..")&&!PrivateId.IsMatch(v.Text));return v.Text;}
    /// <summary>
    /// Charges 24 bytes plus 8 per element against the budget before allocating.
    /// </summary>
    static double[] Numbers(ReplayJson row,Budget budget){budget.Add(24+8L*row.Items.Count);var result=new double[row.Items.Count];for(int i=0;i<result.Length;i++)result[i]=row[i].Number;return result;}
    static double[][] Rows(ReplayJson rows,Budget budget){budget.Add(24+8L*rows.Items.Count);var result=new double[rows.Items.Count][];for(int i=0;i<result.Length;i++)result[i]=Numbers(rows[i],budget);return result;}
    static int[] Ints(ReplayJson row,int size,int low,int high,Budget budget){
      ArrayValue(row,size,int.MaxValue);budget.Add(24+4L*size);var result=new int[size];for(int i=0;i<size;i++)result[i]=(int)Integer(row[i],low,high);return result;
    }
    public static uint Crc32(byte[] bytes){return Crc32(bytes,bytes.Length);}
    internal static uint Crc32(byte[] bytes,int length){
      // Bitwise checksum, starting from all ones and inverting at the end, with eight shift steps
      // per byte.
      uint value=uint.MaxValue;for(int i=0;i<length;i++){value^=bytes[i];for(int bit=0;bit<8;bit++)value=(value>>1)^(uint)(-306674912&-(int)(value&1));}return ~value;
    }
    /// <summary>
    /// Used only grows; the first Add that passes the maximum throws.
    /// </summary>
    sealed class Budget{internal const long Array=24,Object=64;readonly long maximum;internal long Used{get;private set;}
      internal Budget(long maximum){this.maximum=maximum;}internal void Add(long bytes){Used+=bytes;Need(Used<=maximum);}}
    /// <summary>
    /// A read-only window over part of a byte array that also counts how many bytes the consumer
    /// pulled.
    /// </summary>
    sealed class ExactInput:Stream{readonly byte[] bytes;readonly int start,length;int position;
      internal ExactInput(byte[] bytes,int start,int length){this.bytes=bytes;this.start=start;this.length=length;}
      internal int Consumed{get{return position;}}
      public override int Read(byte[] buffer,int offset,int count){
        // Bytes before the last 16 are copied in bulk, and the last 16 are handed out one per
        // call. When the window is shorter than 16 bytes, every byte goes out singly.
        if(count==0||position>length)return 0;int exact=Math.Min(count,length-16-position);
        if(exact>0){Buffer.BlockCopy(bytes,start+position,buffer,offset,exact);position+=exact;return exact;}
        // At the end, one 255 sentinel byte is returned; after it, reads return 0.
        buffer[offset]=position<length?bytes[start+position]:(byte)255;position++;return 1;
      }
      public override int ReadByte(){if(position>length)return -1;if(position>=length)return Sentinel();return bytes[start+position++];}
      int Sentinel(){position++;return 255;}
      public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}
      /// <summary>
      /// Counts the sentinel byte.
      /// </summary>
      public override long Length{get{return length+1;}}
      public override long Position{get{return position;}set{throw new NotSupportedException();}}
      public override void Flush(){} public override long Seek(long o,SeekOrigin s){throw new NotSupportedException();}
      public override void SetLength(long v){throw new NotSupportedException();} public override void Write(byte[] b,int o,int c){throw new NotSupportedException();}
    }
  }
  public static class ReplayServerContract {
    public const string CaptureVariable="SOLVEDEX_MATCH_REPLAY_CAPTURE";
    /// <summary>
    /// Capture is on only when the variable is exactly "1" and every flag has its required value.
    /// </summary>
    public static bool CaptureEnabled(string value,bool training,bool server,bool matchmade,bool hosted,bool used)
      {return !training&&server&&matchmade&&hosted&&!used&&value=="1";}
    /// <summary>
    /// HMAC-SHA256 over a labelled line with the match id and the seconds in invariant culture, as
    /// lowercase hex. A malformed match id throws before any hashing.
    /// </summary>
    public static string SignBegin(byte[] secret,string match,long seconds){
      if(!Regex.IsMatch(match??"","\\Amth_[0-9a-f]{32}\\z"))throw ReplayPacketReader.Invalid();
      using(var stream=new System.Security.Cryptography.HMACSHA256(secret))return Hex(stream.ComputeHash(Encoding.UTF8.GetBytes("SOLVEDEX-REPLAY-BEGIN-1\n"+match+"\n"+seconds.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }
    /// <summary>
    /// Removes BitConverter's dashes and lowercases: {0xAB, 0x01} gives "ab01".
    /// </summary>
    public static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
    public static ReplayBeginGrant ParseBegin(byte[] bytes,int protocol,string release,int seats,DateTimeOffset now){
      ReplayPacketReader.Need(bytes!=null&&bytes.Length<=4096);var document=ReplayJson.Parse(bytes,default(CancellationToken));ReplayPacketReader.Need(document.Kind=='{'&&(document["record"].Kind=='t'||document["record"].Kind=='f'));
      // A record value of false returns null instead of a grant.
      if(document["record"].Kind=='f')return null;
      ReplayPacketReader.Need(document["format"].Text=="REPLAY-1.1"&&document["protocol"].Integer&&document["protocol"].Number==protocol&&
        document["content_release"].Text==release&&document["seat_count"].Integer&&document["seat_count"].Number==seats);
      // The id, the 64-hex grant and the caller's release string are all checked against their
      // formats.
      string id=document["replay_id"].Text,grant=document["grant"].Text;ReplayPacketReader.Need(Regex.IsMatch(id??"","\\Arpl_[0-9a-f]{32}\\z")&&Regex.IsMatch(grant??"","\\A[0-9a-f]{64}\\z")&&Regex.IsMatch(release??"","\\A[A-Za-z0-9][A-Za-z0-9_.:/-]{0,127}\\z"));
      // expires must be exactly seven days after recorded, recorded may be at most 60 seconds
      // after now, and expires must still lie ahead of now.
      DateTimeOffset recorded,expires=default(DateTimeOffset);ReplayPacketReader.Need(DateTimeOffset.TryParse(document["recorded_at"].Text,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out recorded)&&
        DateTimeOffset.TryParse(document["expires_at"].Text,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out expires)&&expires-recorded==TimeSpan.FromDays(7)&&recorded<=now.AddSeconds(60)&&expires>now);
      return new ReplayBeginGrant{ReplayId=id,Grant=grant,Protocol=protocol,ContentRelease=release,Seats=seats,ExpiresAt=expires};
    }
  }
  public sealed class ReplayBeginGrant{public string ReplayId,Grant,ContentRelease;public int Protocol,Seats;public DateTimeOffset ExpiresAt;}
  /// <summary>
  /// Assigns each disc, pickup and decoy lifetime to a reusable slot.
  /// </summary>
  public sealed class ReplayPresentationPlan {
    public sealed class Slot{public int Round,Family,Owner,LastFrame;public double[] Seed;}
    sealed class Life{public int Round,Family,Owner,First,Last;public uint Id;public double[] Seed;}
    public readonly List<Slot> Slots=new List<Slot>();
    public readonly Dictionary<ulong,int> Assignments=new Dictionary<ulong,int>();
    /// <summary>
    /// Packs round above bit 40, family at bit 32 and id in the low bits: Key(1,2,5) is
    /// (1&lt;&lt;40)|(2&lt;&lt;32)|5.
    /// </summary>
    public static ulong Key(int round,int family,uint id){return ((ulong)(uint)round<<40)|((ulong)(uint)family<<32)|id;}
    /// <summary>
    /// Lifetimes are processed in order of first frame, then id.
    /// </summary>
    public static ReplayPresentationPlan Build(ReplayPacket packet,CancellationToken cancellation){
      var lives=new Dictionary<ulong,Life>();
      for(int frameIndex=0;frameIndex<packet.Frames.Length;frameIndex++){
        cancellation.ThrowIfCancellationRequested();var frame=packet.Frames[frameIndex];
        Observe(lives,frame.Round,0,frameIndex,frame.Discs);Observe(lives,frame.Round,1,frameIndex,frame.Pickups);Observe(lives,frame.Round,2,frameIndex,frame.Decoys);}
      var ordered=new List<Life>(lives.Values);ordered.Sort((a,b)=>a.First!=b.First?a.First.CompareTo(b.First):a.Id.CompareTo(b.Id));
      var result=new ReplayPresentationPlan();
      foreach(var life in ordered){
        cancellation.ThrowIfCancellationRequested();int slot=-1;
        // Takes the first slot of the same round, family and owner that was last used before this
        // lifetime starts. A disc seen in frames 0–10 frees its slot for one first seen at 12, but
        // not for one first seen at 5.
        for(int i=0;i<result.Slots.Count;i++){var candidate=result.Slots[i];if(candidate.Round==life.Round&&candidate.Family==life.Family&&candidate.Owner==life.Owner&&candidate.LastFrame<life.First){slot=i;break;}}
        // A new slot takes its seed from the lifetime's first row; more than 1024 slots throws.
        if(slot<0){if(result.Slots.Count>=1024)throw new InvalidOperationException("replay_presentation_capacity");slot=result.Slots.Count;result.Slots.Add(new Slot{Round=life.Round,Family=life.Family,Owner=life.Owner,Seed=life.Seed});}
        result.Slots[slot].LastFrame=life.Last;result.Assignments.Add(Key(life.Round,life.Family,life.Id),slot);
      }
      return result;
    }
    /// <summary>
    /// Families 0, 1 and 2 are discs, pickups and decoys. Each lifetime keeps the first and last
    /// frame index where its id was seen.
    /// </summary>
    static void Observe(Dictionary<ulong,Life> lives,int round,int family,int frame,double[][] rows){
      foreach(var row in rows){
        ulong key=Key(round,family,(uint)row[0]);Life life;
        // Only decoys take an owner, from field 1, and that owner must stay the same for the whole
        // lifetime.
        if(!lives.TryGetValue(key,out life)){life=new Life{Round=round,Family=family,Owner=family==2?(int)row[1]:-1,First=frame,Id=(uint)row[0],Seed=row};lives.Add(key,life);}
        else if(family==2&&life.Owner!=(int)row[1])throw new InvalidOperationException("replay_decoy_owner_changed");
        life.Last=frame;
      }
    }
  }
}
