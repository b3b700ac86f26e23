using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using Xunit;

namespace Solvedex.Tests.Replays
{
    public class ReplayTests
    {
        static ReplayAdmission Admission(int protocol = 35, string emote = "wave")
            => new ReplayAdmission(protocol, "r1", new[] { new[] { emote }, new[] { emote } });

        // Test-only writer: one round of ticks 0..lastTick, two seats, blocks of 120 ticks, frames on
        // even ticks, one emote at tick 1. padBlock adds bytes after each deflate stream.
        static byte[] Package(int lastTick, Func<int, string> discs = null, int padBlock = 0)
        {
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            var manifest = Encoding.UTF8.GetBytes("{\"protocol\":35,\"content_release\":\"r1\",\"seat_count\":2,\"rounds\":[{\"round\":0,\"map_id\":1,\"map_key\":\"arena\",\"seed\":7,\"first_tick\":0,\"last_tick\":" + lastTick + "}],\"complete\":true}");
            int blocks = lastTick / 120 + 1;
            writer.Write(Encoding.ASCII.GetBytes("BBBRPLY1")); writer.Write((ushort)1); writer.Write((ushort)0);
            writer.Write((uint)manifest.Length); writer.Write((uint)blocks); writer.Write(manifest);
            string actor(int seat) => "[" + seat + string.Concat(Enumerable.Repeat(",0", 19)) + "]";
            for (int first = 0; first <= lastTick; first += 120)
            {
                int last = Math.Min(first + 119, lastTick);
                var frames = Enumerable.Range(first, last - first + 1).Where(t => t % 2 == 0)
                    .Select(t => "[" + t + ",1,60,[0,0,10,10,0,0],[" + actor(0) + "," + actor(1) + "]," + (discs?.Invoke(t) ?? "[]") + ",[],[],[]]");
                var json = Encoding.UTF8.GetBytes("{\"round\":0,\"first_tick\":" + first + ",\"last_tick\":" + last + ",\"frames\":[" + string.Join(",", frames)
                    + "],\"events\":[],\"scores\":[],\"emotes\":[" + (first == 0 ? "[1,1,\"wave\"]" : "") + "]}");
                var packed = new MemoryStream();
                using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(json, 0, json.Length);
                packed.Write(new byte[padBlock], 0, padBlock);
                writer.Write((uint)json.Length); writer.Write((uint)packed.Length); writer.Write(ReplayPacketReader.Crc32(json)); writer.Write(packed.ToArray());
            }
            writer.Flush();
            return output.ToArray();
        }

        [Fact]
        public async Task AWrittenPackageDecodesToItsTicksAndAdmissionAndTheBufferIsWiped()
        {
            var bytes = Package(239);
            using var packet = await ReplayPacketReader.ReadOwnedAsync(bytes, Admission(), CancellationToken.None);
            Assert.Equal((35, "r1", 2), (packet.Protocol, packet.ContentRelease, packet.SeatCount));
            Assert.Equal(239u, packet.Rounds.Single().LastTick);
            Assert.Equal(Enumerable.Range(0, 120).Select(i => (uint)(2 * i)), packet.Frames.Select(f => f.Tick));
            Assert.Equal(2, packet.Frames[0].Actors.Length);
            Assert.Equal((1u, 1, "wave"), (packet.Emotes.Single().Tick, packet.Emotes.Single().Seat, packet.Emotes.Single().Key));
            Assert.All(bytes, b => Assert.Equal(0, b));
        }

        [Fact]
        public void TheChecksumIsTheStandardCrc32()
            => Assert.Equal(0xCBF43926u, ReplayPacketReader.Crc32(Encoding.ASCII.GetBytes("123456789")));

        [Theory]
        [InlineData("crc")]
        [InlineData("magic")]
        [InlineData("size")]
        [InlineData("blocks")]
        [InlineData("trailing")]
        [InlineData("padded-deflate")]
        [InlineData("truncated-deflate")]
        [InlineData("protocol")]
        [InlineData("emote")]
        public void ABrokenPackageIsRefused(string fault)
        {
            var bytes = Package(239, padBlock: fault == "padded-deflate" ? 1 : 0);
            var admission = Admission(fault == "protocol" ? 36 : 35, fault == "emote" ? "cry" : "wave");
            int firstBlock = 20 + (int)BitConverter.ToUInt32(bytes, 12);
            switch (fault)
            {
                case "crc": bytes[firstBlock + 8] ^= 1; break;
                case "magic": bytes[0] = (byte)'C'; break;
                case "size": Array.Resize(ref bytes, ReplayPacketReader.MaximumBytes + 1); break;
                case "blocks": BitConverter.GetBytes(2049u).CopyTo(bytes, 16); break;
                case "trailing": Array.Resize(ref bytes, bytes.Length + 1); break;
                case "truncated-deflate":
                    // The block claims one byte less of deflate data, the rest then reads as a stray byte.
                    BitConverter.GetBytes(BitConverter.ToUInt32(bytes, firstBlock + 4) - 1).CopyTo(bytes, firstBlock + 4); break;
            }
            var error = Assert.Throws<InvalidDataException>(() => ReplayPacketReader.Read(bytes, admission));
            Assert.Equal("replay_package_invalid", error.Message);
        }

        static ReplayClock Clock(double now = 0) => new ReplayClock(ReplayPacketReader.Read(Package(599), Admission()), now, 30);

        [Fact]
        public void AtSpeedTwoTheClockAdvancesTwiceTheTicks()
        {
            var normal = Clock(); var fast = Clock();
            fast.SetSpeed(2, 0);
            normal.Advance(1); fast.Advance(1);
            Assert.Equal(60, normal.Tick, 6);
            Assert.Equal(120, fast.Tick, 6);
            Assert.Equal(2, fast.ElapsedSeconds, 6);
        }

        [Theory]
        [InlineData("expired", true)]
        [InlineData("backwards", true)]
        [InlineData("extended", false)]
        public void TheLeaseIsRevokedWhenItExpiresOrTimeGoesBack(string scenario, bool revoked)
        {
            var clock = Clock(10);
            if (scenario == "expired") clock.Advance(40);
            if (scenario == "backwards") { clock.Advance(11); clock.Advance(10.5); }
            if (scenario == "extended") { Assert.True(clock.Extend(30, 55)); clock.Advance(45); }
            Assert.Equal(revoked, clock.Unavailable);
            Assert.Equal(revoked, clock.Tick == 0);
        }

        [Fact]
        public void ThePresentationPlanReusesASlotOnlyOnceItsDiscIsGone()
        {
            static string disc(int id) => "[" + id + ",-1,0,0,0,0,0,0,0,0,0]";
            var bytes = Package(59, t => "[" + string.Join(",", new[] { t <= 10 ? disc(1) : null, t >= 20 && t <= 30 ? disc(2) : null, t <= 30 ? disc(3) : null }.Where(d => d != null)) + "]");
            var plan = ReplayPresentationPlan.Build(ReplayPacketReader.Read(bytes, Admission()), CancellationToken.None);
            int slot(uint id) => plan.Assignments[ReplayPresentationPlan.Key(0, 0, id)];
            Assert.Equal(2, plan.Slots.Count);
            Assert.Equal(slot(1), slot(2));
            Assert.NotEqual(slot(1), slot(3));
        }

        [Theory]
        [InlineData("1", false, true, true, true, false, true)]
        [InlineData("0", false, true, true, true, false, false)]
        [InlineData(null, false, true, true, true, false, false)]
        [InlineData("1", true, true, true, true, false, false)]
        [InlineData("1", false, false, true, true, false, false)]
        [InlineData("1", false, true, false, true, false, false)]
        [InlineData("1", false, true, true, false, false, false)]
        [InlineData("1", false, true, true, true, true, false)]
        public void CaptureNeedsTheSwitchAnArmedMatchmadeServerAndAFirstAttempt(string value, bool training, bool server, bool matchmade, bool hosted, bool used, bool expected)
            => Assert.Equal(expected, ReplayServerContract.CaptureEnabled(value, training, server, matchmade, hosted, used));

        const string Match = "mth_0123456789abcdef0123456789abcdef";
        static readonly byte[] Secret = Encoding.UTF8.GetBytes("a-secret-of-at-least-thirty-two-characters");
        static readonly DateTimeOffset Now = new DateTimeOffset(2030, 1, 1, 0, 0, 30, TimeSpan.Zero);

        static byte[] Grant(string grant, string format = "REPLAY-1.1", int protocol = 35, string id = "rpl_0123456789abcdef0123456789abcdef", string expires = "2030-01-08T00:00:00Z")
            => Encoding.UTF8.GetBytes("{\"record\":true,\"format\":\"" + format + "\",\"protocol\":" + protocol + ",\"content_release\":\"r1\",\"seat_count\":2,\"replay_id\":\"" + id
                + "\",\"grant\":\"" + grant + "\",\"recorded_at\":\"2030-01-01T00:00:00Z\",\"expires_at\":\"" + expires + "\"}");

        [Fact]
        public void ABeginGrantSignedWithSignBeginParsesBack()
        {
            string signature = ReplayServerContract.SignBegin(Secret, Match, 1893456000);
            using (var hmac = new HMACSHA256(Secret))
                Assert.Equal(Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes("SOLVEDEX-REPLAY-BEGIN-1\n" + Match + "\n1893456000"))).ToLowerInvariant(), signature);
            var parsed = ReplayServerContract.ParseBegin(Grant(signature), 35, "r1", 2, Now);
            Assert.Equal((signature, "rpl_0123456789abcdef0123456789abcdef", Now.AddDays(7).AddSeconds(-30)), (parsed.Grant, parsed.ReplayId, parsed.ExpiresAt));
            Assert.Null(ReplayServerContract.ParseBegin(Encoding.UTF8.GetBytes("{\"record\":false}"), 35, "r1", 2, Now));
        }

        [Theory]
        [InlineData("grant")]
        [InlineData("format")]
        [InlineData("protocol")]
        [InlineData("id")]
        [InlineData("expires")]
        [InlineData("match")]
        public void ATamperedBeginIsRefused(string field)
        {
            string signature = ReplayServerContract.SignBegin(Secret, Match, 1893456000);
            Action act = field switch
            {
                "grant" => () => ReplayServerContract.ParseBegin(Grant(signature.Substring(1) + "g"), 35, "r1", 2, Now),
                "format" => () => ReplayServerContract.ParseBegin(Grant(signature, format: "REPLAY-1.0"), 35, "r1", 2, Now),
                "protocol" => () => ReplayServerContract.ParseBegin(Grant(signature, protocol: 36), 35, "r1", 2, Now),
                "id" => () => ReplayServerContract.ParseBegin(Grant(signature, id: "rpl_0123"), 35, "r1", 2, Now),
                "expires" => () => ReplayServerContract.ParseBegin(Grant(signature, expires: "2030-01-09T00:00:00Z"), 35, "r1", 2, Now),
                _ => () => ReplayServerContract.SignBegin(Secret, Match.ToUpperInvariant(), 1893456000),
            };
            Assert.Equal("replay_package_invalid", Assert.Throws<InvalidDataException>(act).Message);
        }
    }
}
