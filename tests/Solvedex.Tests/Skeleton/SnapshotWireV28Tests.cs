using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class SnapshotWireV28Tests
    {
        static PlayableOnlineSnapshotWireFrameV28 Page()
        {
            return new PlayableOnlineSnapshotWireFrameV28
            {
                SnapshotTick = 9, SnapshotSequence = 14, ServerTick = 120, GameState = 2,
                CriticalWatermark = 5, HasMatchBlock = true, RoundNumber = 3, WinnerSlot = -1,
                PackedScores = new[] { PlayableOnlineSnapshotWireV28.PackScoreClamped(-2, 1, 300), 0 },
                Actors = new[]
                {
                    new PlayableOnlineSnapshotActorWireV28 { Position = new Vector2(1.5f, -2f), HeldDiscCount = 2, IsAiming = true, AimPower = 0.5f, ActivePowerup = 7, PowerupMetadata = 0xABCDu },
                    new PlayableOnlineSnapshotActorWireV28 { ActorState = 1, CharacterVisible = true }
                },
                Discs = new[] { new PlayableOnlineSnapshotDiscWireV14 { EntityId = 40, OwnerSlot = -1, Movement = 3, IsMiniDisc = true, PowerupStateFlags = 4 } },
                DiscTotalCount = 3, DiscPageStart = 2, DiscCount = 1,
                Events = new[]
                {
                    new PlayableOnlineEventFrame(),
                    new PlayableOnlineEventFrame { EventId = 5, Type = PlayableOnlineEventType.DiscThrown, ServerTick = 118, SubjectSlot = 0, OtherSlot = -1, EntityId = 40, Scores = new int[2], Suicides = new byte[2], TeamKills = new byte[2] }
                },
                EventStart = 1, EventCount = 1,
                DynamicTotalCount = 1, DynamicStateCount = 1,
                DynamicStates = new[] { new PlayableOnlineDynamicStateWireV14 { Index = 0, Flags = PlayableOnlineDynamicStateBits.KindObstacle | PlayableOnlineDynamicStateBits.Active, Position = new Vector3(1f, 2f, 3f) } },
                SelfExact = true, SelfAckedInputTick = 118, SelfTeleportTargetDiscId = 40,
                SelfMotorState = new PlayerMotorState { fixedTick = 118, rotation = Quaternion.identity, timeScaler = 1f, isFalling = true, contaminationFlags = (PlayerMotorContaminationFlags)0x04000000u },
                SelfActionState = new PlayableOnlineActionState { attacksLeft = 2, meleeTimer = 0.25f }
            };
        }

        static DataStreamReader Reader(DataStreamWriter writer, int length)
        {
            var bytes = new NativeArray<byte>(length, Allocator.Temp);
            NativeArray<byte>.Copy(writer.AsNativeArray(), 0, bytes, 0, length);
            return new DataStreamReader(bytes);
        }

        [Fact]
        public void A_page_written_by_the_server_reads_back_on_the_client_and_a_cut_page_is_refused()
        {
            var wire = Page();
            Assert.True(PlayableOnlineSnapshotWireV28.Validate(ref wire, 2, out _));
            var writer = new DataStreamWriter(PlayableOnlineSnapshotWireV28.MaximumPacketBytes, Allocator.Temp);
            PlayableOnlineSnapshotWireV28.Write(ref writer, ref wire, 2);
            Assert.Equal(PlayableOnlineSnapshotWireV28.ByteCount(ref wire, 2), writer.Length);

            var reader = Reader(writer, writer.Length);
            var read = default(PlayableOnlineSnapshotWireFrameV28);
            var reject = default(PlayableOnlineSnapshotRejectV28);
            Assert.True(PlayableOnlineSnapshotWireV28.TryRead(ref reader, 2, 1, new PlayableOnlineSnapshotReadBuffersV28(), ref read, ref reject));
            Assert.Equal((9u, 14u, 120u, 3, -1), (read.SnapshotTick, read.SnapshotSequence, read.ServerTick, read.RoundNumber, read.WinnerSlot));
            Assert.Equal(-2, OnlineScorePenaltyWireV21.UnpackNetScore(read.PackedScores[0]));
            Assert.Equal(255, OnlineScorePenaltyWireV21.UnpackTeamKills(read.PackedScores[0]));
            Assert.Equal((2, true, 7, 0xABCDu), (read.Actors[0].HeldDiscCount, read.Actors[0].IsAiming, read.Actors[0].ActivePowerup, read.Actors[0].PowerupMetadata));
            Assert.Equal((40u, -1, true, (byte)4), (read.Discs[0].EntityId, read.Discs[0].OwnerSlot, read.Discs[0].IsMiniDisc, read.Discs[0].PowerupStateFlags));
            Assert.Equal((3, 2, 1), (read.DiscTotalCount, read.DiscPageStart, read.DiscCount));
            Assert.Equal((1, 5u), (read.EventCount, read.Events[0].EventId));
            Assert.Equal(new Vector3(1f, 2f, 3f), read.DynamicStates[0].Position);
            Assert.Equal((118u, true, 2), (read.SelfMotorState.fixedTick, read.SelfMotorState.isFalling, read.SelfActionState.attacksLeft));

            var cut = Reader(writer, writer.Length - 1);
            Assert.False(PlayableOnlineSnapshotWireV28.TryRead(ref cut, 2, 1, new PlayableOnlineSnapshotReadBuffersV28(), ref read, ref reject));
            Assert.Equal(PlayableOnlineSnapshotRejectV28.Length, reject);
        }
    }
}
