using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using UnityEngine;

// The server's replay capture: rounds, ticks, frames, events, scores and emotes, written in the
// package format that 004's ReplayPacketReader reads back.
public sealed partial class PlayableOnlineRuntime
{
    private void CaptureReplayState(ReplayCaptureSink sink, IMatchTraceWorld world, bool wallClock,
        in PlayableOnlineMatchFrame match)
    {
        // Frames are kept on even ticks only.
        if (!sink.WantsFrame) return;
        GameManager gameManager = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
        LevelManager levelManager = Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance : null;
        ReplayCaptureFrame frame = sink.BeginFrame((int)match.GameState, gameManager != null ? gameManager.roundTimer : 0f);
        // Zone: centre, size, rotation, flags.
        if (levelManager == null || levelManager.levelBoundary == null)
        {
            for (int i = 0; i < 6; i++) frame.Put(0);
        }
        else
        {
            BoxCollider2D boundary = levelManager.levelBoundary;
            Vector3 centre = boundary.transform.TransformPoint(boundary.offset);
            frame.Put(centre.x); frame.Put(centre.y);
            frame.Put(Math.Abs(boundary.size.x)); frame.Put(Math.Abs(boundary.size.y));
            frame.Put(boundary.transform.eulerAngles.z);
            frame.Put((levelManager.isLevelBoundaryShrinking ? 1 : 0)
                      | (levelManager.level != null && levelManager.level.allowPlayersOutOfBounds ? 2 : 0));
        }
        sink.EndZone(frame);

        sink.BeginGroup();
        Player[] players = sink.Players;
        Array.Clear(players, 0, players.Length);
        if (gameManager != null && gameManager.players != null)
        {
            foreach (Player player in gameManager.players)
            {
                if (player == null) continue;
                int id = player.playerID;
                if (id >= 0 && id < sink.Seats && players[id] == null) players[id] = player;
            }
        }
        for (int seat = 0; seat < sink.Seats; seat++)
        {
            Player player = players[seat];
            frame.Put(seat);
            if (player == null)
            {
                // An empty seat: state 255, no disguise, every other value zero.
                frame.Put(255);
                for (int i = 2; i < 20; i++) frame.Put(i == 13 ? -1 : 0);
                sink.EndRow(frame);
                continue;
            }
            // The columns ReplaySnapshotProjection.ActorFrame reads back.
            world.TryGetWireActor(seat, out uint ackedInputTick, out uint _);
            PlayableOnlineActorFrame actor = CaptureServerActorFrame(player, seat, ackedInputTick);
            MatchTraceStateReader.FixedPose(player.transform, wallClock, out Vector3 position, out float rotation);
            int status = actor.StatusFlags;
            int flags = (actor.IsDashing ? 1 : 0) | (actor.IsStunned ? 2 : 0) | (actor.IsAiming ? 4 : 0)
                        | (actor.CharacterVisible ? 8 : 0) | (actor.IsInvulnerable ? 16 : 0) | (actor.IsSlimeTiming ? 32 : 0)
                        | ((status & 15) << 6) | ((status & 32) != 0 ? 1024 : 0) | ((status & 128) != 0 ? 4096 : 0)
                        | ((status & 64) != 0 ? 8192 : 0);
            frame.Put(Math.Min(2, Math.Max(0, (int)actor.ActorState)));
            frame.Put(position.x); frame.Put(position.y);
            frame.Put(actor.Velocity.x); frame.Put(actor.Velocity.y);
            frame.Put(rotation);
            frame.Put(Clamp(actor.AimPower, 0, 1));
            frame.Put(flags);
            frame.Put(Math.Min(255, Math.Max(0, actor.HeldDiscCount)));
            frame.Put((uint)(int)actor.ActivePowerup);
            frame.Put(DequantizeRetrieveCharge(actor.RetrieveCharge));
            frame.Put(actor.ReversePowerupTimer);
            frame.Put(Math.Min(65535, Math.Max(-1, actor.DisguiseIndex)));
            frame.Put(actor.DisguiseSeed);
            frame.Put(Clamp(actor.CounterchargeRemaining, 0, 600));
            frame.Put(actor.RescueSpentThisRound ? 1 : 0);
            frame.Put(actor.DecoySpentThisRound ? 1 : 0);
            frame.Put(Clamp(actor.ReviveProgressNormalized, 0, 1));
            frame.Put(actor.TeleportTargetDiscId);
            sink.EndRow(frame);
        }
        sink.EndGroup();

        sink.BeginGroup();
        if (gameManager != null && gameManager.activeDiscs != null)
        {
            foreach (Disc disc in gameManager.activeDiscs)
            {
                if (disc == null || !disc.gameObject.activeInHierarchy) continue;
                // A disc the world has no id for is left out.
                if (!world.TryGetDiscEntity(disc.GetInstanceID(), out uint entity) || entity == 0) continue;
                Player owner = disc.DiscOwner;
                MatchTraceStateReader.FixedPose(disc.transform, wallClock, out Vector3 position, out float rotation);
                frame.Put(entity);
                frame.Put(owner != null && owner.playerID >= 0 && owner.playerID < sink.Seats ? owner.playerID : -1);
                frame.Put(Math.Min(5, Math.Max(0, (int)disc.movement)));
                frame.Put(position.x); frame.Put(position.y);
                frame.Put(disc.velocity.x); frame.Put(disc.velocity.y);
                frame.Put(rotation);
                frame.Put((disc.canBePickedUp ? 1 : 0) | (disc.IsGoldenDisc ? 2 : 0) | (disc.isMiniDisc ? 4 : 0)
                          | (disc.BankShotSpent ? 8 : 0));
                frame.Put((uint)(int)disc.discPowerup);
                frame.Put(disc.CaptureOnlinePowerupTrailFlags() & 0xFF);
                sink.EndRow(frame);
            }
        }
        sink.EndGroup();

        sink.BeginGroup();
        if (gameManager != null && gameManager.spawnedPowerups != null)
        {
            foreach (GameObject spawned in gameManager.spawnedPowerups)
            {
                if (spawned == null || !spawned.activeInHierarchy || !spawned.TryGetComponent<Powerup>(out Powerup powerup)) continue;
                if (!world.TryGetPickupEntity(powerup.GetInstanceID(), out uint entity) || entity == 0) continue;
                MatchTraceStateReader.FixedPose(powerup.transform, wallClock, out Vector3 position, out float rotation);
                frame.Put(entity);
                frame.Put((uint)(int)powerup.power);
                frame.Put(position.x); frame.Put(position.y);
                frame.Put((int)powerup.powerupState & 0xFF);
                frame.Put(0);
                sink.EndRow(frame);
            }
        }
        sink.EndGroup();

        sink.BeginGroup();
        if (gameManager != null && gameManager.activeDecoys != null)
        {
            foreach (Decoy decoy in gameManager.activeDecoys)
            {
                if (decoy == null || !decoy.gameObject.activeInHierarchy || decoy.owner == null) continue;
                if (decoy.owner.playerID < 0 || decoy.owner.playerID >= sink.Seats) continue;
                if (!world.TryGetDecoyEntity(decoy.GetInstanceID(), out uint entity) || entity == 0) continue;
                MatchTraceStateReader.FixedPose(decoy.transform, wallClock, out Vector3 position, out float rotation);
                frame.Put(entity);
                frame.Put(decoy.owner.playerID);
                frame.Put(Math.Min(2, Math.Max(0, (int)decoy.actorState)));
                frame.Put(position.x); frame.Put(position.y);
                frame.Put(decoy.velocity.x); frame.Put(decoy.velocity.y);
                frame.Put(rotation);
                int wire = DecoyWireFlags(decoy);
                frame.Put((wire & 3) | ((wire & 4) << 1) | ((wire & 8) << 8) | ((wire & 16) << 2) | ((wire & 32) << 5) | ((wire & 64) >> 1));
                frame.Put((uint)(int)decoy.activePowerup);
                frame.Put(Math.Min(255, Math.Max(0, decoy.HasDiscs)));
                sink.EndRow(frame);
            }
        }
        sink.EndGroup();
        sink.EndFrame();
    }

    static double Clamp(double value, double low, double high)
    {
        if (double.IsNaN(value)) return low;
        return value < low ? low : (value > high ? high : value);
    }

    public sealed partial class ReplayCaptureSink
    {
        /// <summary>
        /// A block gathers up to 120 ticks of one round as the JSON text of its document; it is
        /// compressed when the package is written.
        /// </summary>
        sealed class Block
        {
            public int Round;
            public uint FirstTick, LastTick;
            public readonly StringBuilder Frames = new StringBuilder(), Events = new StringBuilder(),
                Scores = new StringBuilder(), Emotes = new StringBuilder();
            public byte[] Json;

            public byte[] Close()
            {
                Json = Encoding.UTF8.GetBytes("{\"round\":" + Round + ",\"first_tick\":" + FirstTick + ",\"last_tick\":" + LastTick
                    + ",\"frames\":[" + Frames + "],\"events\":[" + Events + "],\"scores\":[" + Scores + "],\"emotes\":[" + Emotes + "]}");
                Frames.Clear(); Events.Clear(); Scores.Clear(); Emotes.Clear();
                return Json;
            }
        }

        sealed class Round
        {
            public int MapId;
            public string MapKey;
            public uint Seed, FirstTick, LastTick;
        }

        const int BlockTicks = 120, MaximumBlocks = 2048, MaximumRounds = 64, MaximumTicks = 162000;

        readonly TaskCompletionSource<byte[]> completion =
            new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly List<Block> blocks = new List<Block>();
        readonly List<Round> rounds = new List<Round>();
        readonly ReplayCaptureFrame scratch = new ReplayCaptureFrame();
        readonly StringBuilder row = new StringBuilder();
        PlayableOnlineDynamicStateWireV14[] dynamics = new PlayableOnlineDynamicStateWireV14[16];
        string lastFrameBody;
        int framePrefix;

        public ReplayCaptureSink(int protocol, string release, int seats)
        {
            if (seats < 2 || seats > 6) throw new ArgumentOutOfRangeException(nameof(seats));
            this.protocol = protocol;
            this.release = release;
            Seats = seats;
            Players = new Player[seats];
        }

        /// <summary>True on an open even tick that has no frame yet.</summary>
        public bool WantsFrame => Recording && tickOpen && !captured && Tick % 2 == 0;

        public void BeginRound(byte mapId, string mapKey, uint seed)
        {
            Need(Recording && !roundOpen && roundCount < MaximumRounds);
            rounds.Add(new Round { MapId = mapId, MapKey = mapKey ?? "", Seed = seed });
            roundCount++;
            roundOpen = true;
            tickOpen = false;
            haveScore = false;
            current = null;
            lastFrameBody = null;
        }

        public void BeginTick(uint tick)
        {
            Need(Recording && roundOpen);
            Round round = rounds[roundCount - 1];
            if (current == null && round.LastTick == 0 && !tickOpen)
            {
                // The round's first tick comes after the previous round's last one.
                Need(roundCount == 1 || tick > rounds[roundCount - 2].LastTick);
                round.FirstTick = tick;
            }
            else
            {
                // Ticks follow one another.
                Need(tick == Tick + 1);
                CloseTick();
            }
            if (current == null || tick - current.FirstTick >= BlockTicks) OpenBlock(tick);
            Need(++totalTicks <= MaximumTicks);
            Tick = tick;
            round.LastTick = tick;
            current.LastTick = tick;
            tickOpen = true;
            captured = false;
        }

        /// <summary>
        /// An even tick closed without a frame repeats the round's previous frame; with none
        /// before it, the package cannot be written.
        /// </summary>
        void CloseTick()
        {
            if (!tickOpen || Tick % 2 != 0 || captured) return;
            Need(lastFrameBody != null);
            if (current.Frames.Length > 0) current.Frames.Append(',');
            current.Frames.Append('[').Append(Tick).Append(',').Append(lastFrameBody);
            captured = true;
        }

        void OpenBlock(uint tick)
        {
            if (current != null) current.Close();
            Need(blocks.Count < MaximumBlocks);
            current = new Block { Round = roundCount - 1, FirstTick = tick, LastTick = tick };
            blocks.Add(current);
            head = blocks.Count;
        }

        internal ReplayCaptureFrame BeginFrame(int gameState, float roundTimer)
        {
            scratch.Length = 0;
            tail = 0;
            row.Clear();
            row.Append('[').Append(Tick).Append(',');
            framePrefix = row.Length;
            row.Append(Math.Min(5, Math.Max(0, gameState))).Append(',');
            Number(row, Clamp(roundTimer, 0, 100000));
            return scratch;
        }

        internal void EndZone(ReplayCaptureFrame frame)
        {
            row.Append(",[");
            AppendValues(frame);
            row.Append(']');
        }

        /// <summary>Opens a list of rows: actors, discs, pickups or decoys.</summary>
        internal void BeginGroup()
        {
            row.Append(",[");
            tail = 0;
        }

        internal void EndRow(ReplayCaptureFrame frame)
        {
            row.Append(tail++ == 0 ? "[" : ",[");
            AppendValues(frame);
            row.Append(']');
        }

        internal void EndGroup()
        {
            row.Append(']');
        }

        void AppendValues(ReplayCaptureFrame frame)
        {
            for (int i = 0; i < frame.Length; i++)
            {
                if (i > 0) row.Append(',');
                Number(row, frame.Values[i]);
            }
            frame.Length = 0;
        }

        internal void EndFrame()
        {
            // The registry's dynamic bodies, as last copied.
            row.Append(",[");
            for (int i = 0; i < DynamicCount; i++)
            {
                PlayableOnlineDynamicStateWireV14 state = dynamics[i];
                if (i > 0) row.Append(',');
                row.Append('[').Append(Math.Min((byte)254, state.Index)).Append(',').Append(state.Flags);
                foreach (float value in new[] { state.Position.x, state.Position.y, state.Position.z, state.RotationDegrees,
                             state.LinearVelocity.x, state.LinearVelocity.y, state.AngularVelocityDegrees })
                {
                    row.Append(',');
                    Number(row, value);
                }
                row.Append(']');
            }
            row.Append("]]");
            if (current.Frames.Length > 0) current.Frames.Append(',');
            current.Frames.Append(row);
            lastFrameBody = row.ToString(framePrefix, row.Length - framePrefix);
            row.Clear();
            captured = true;
        }

        public void AppendEvent(in PlayableOnlineEventFrame evt, in PlayableOnlineMatchFrame match)
        {
            if (!Recording || !tickOpen) return;
            StringBuilder text = current.Events;
            if (text.Length > 0) text.Append(',');
            text.Append('[').Append(Tick).Append(',').Append(++eventOrdinal).Append(',').Append((int)evt.Type)
                .Append(',').Append(Seat(evt.SubjectSlot)).Append(',').Append(Seat(evt.OtherSlot))
                .Append(',').Append(evt.EntityId).Append(',').Append(evt.StateCode).Append(',').Append(evt.StateData);
            foreach (float value in new[] { evt.StateX, evt.StateY, evt.StateValue, evt.StatePositionX, evt.StatePositionY,
                         evt.StateVector0X, evt.StateVector0Y, evt.StateVector1X, evt.StateVector1Y })
            {
                text.Append(',');
                Number(text, value);
            }
            text.Append(']');
            // A score row is written whenever the scores, penalties or winner change.
            if (!haveScore || ScoreChanged(in match))
            {
                lastScore = match;
                haveScore = true;
                StringBuilder scores = current.Scores;
                if (scores.Length > 0) scores.Append(',');
                scores.Append('[').Append(Tick).Append(",[");
                for (int seat = 0; seat < Seats; seat++)
                    scores.Append(seat > 0 ? "," : "").Append(Math.Max(-99999, Math.Min(99999, match.GetScore(seat))));
                scores.Append("],[");
                for (int seat = 0; seat < Seats; seat++)
                    scores.Append(seat > 0 ? "," : "").Append(Math.Max(0, Math.Min(65535, match.GetPenalties(seat))));
                scores.Append("],").Append(Seat(match.WinnerSlot)).Append(']');
            }
        }

        bool ScoreChanged(in PlayableOnlineMatchFrame match)
        {
            if (match.WinnerSlot != lastScore.WinnerSlot) return true;
            for (int seat = 0; seat < Seats; seat++)
                if (match.GetScore(seat) != lastScore.GetScore(seat) || match.GetPenalties(seat) != lastScore.GetPenalties(seat))
                    return true;
            return false;
        }

        public void AppendEmote(uint serverTick, int seat, string key)
        {
            if (!Recording || !tickOpen || seat < 0 || seat >= Seats || string.IsNullOrEmpty(key)) return;
            StringBuilder text = current.Emotes;
            if (text.Length > 0) text.Append(',');
            // The emote is filed under the open tick; a later server tick is not known to the block.
            text.Append('[').Append(Math.Min(serverTick, Tick)).Append(',').Append(seat).Append(",\"");
            foreach (char c in key)
            {
                if (c == '"' || c == '\\') text.Append('\\');
                text.Append(c);
            }
            text.Append("\"]");
        }

        public void CopyDynamics(PlayableOnlineDynamicStateWireV14[] states, int count)
        {
            if (!Recording) return;
            count = Math.Max(0, Math.Min(Math.Min(count, 255), states != null ? states.Length : 0));
            if (dynamics.Length < count) dynamics = new PlayableOnlineDynamicStateWireV14[count];
            if (count > 0) Array.Copy(states, dynamics, count);
            DynamicCount = count;
        }

        public void EndRound()
        {
            Need(Recording && roundOpen && current != null);
            CloseTick();
            current.Close();
            current = null;
            roundOpen = false;
            tickOpen = false;
        }

        /// <summary>
        /// Closes the last round and writes the package on a worker thread; Completion gives its
        /// bytes, or fails.
        /// </summary>
        public void Finish()
        {
            if (roundOpen) EndRound();
            Need(Recording && rounds.Count > 0 && blocks.Count > 0);
            Volatile.Write(ref finished, 1);
            Task.Run(() =>
            {
                WorkerThreadId = Thread.CurrentThread.ManagedThreadId;
                try { completion.TrySetResult(Write()); }
                catch (Exception error) { completion.TrySetException(error); }
            });
        }

        byte[] Write()
        {
            var manifest = new StringBuilder();
            manifest.Append("{\"protocol\":").Append(protocol).Append(",\"content_release\":\"").Append(release)
                .Append("\",\"seat_count\":").Append(Seats).Append(",\"rounds\":[");
            for (int index = 0; index < rounds.Count; index++)
            {
                Round round = rounds[index];
                manifest.Append(index > 0 ? "," : "").Append("{\"round\":").Append(index).Append(",\"map_id\":").Append(round.MapId)
                    .Append(",\"map_key\":\"").Append(round.MapKey).Append("\",\"seed\":").Append(round.Seed)
                    .Append(",\"first_tick\":").Append(round.FirstTick).Append(",\"last_tick\":").Append(round.LastTick).Append('}');
            }
            manifest.Append("],\"complete\":true}");
            byte[] manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString());
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                // The 20-byte header: magic, major 1, minor 1, manifest size, block count.
                writer.Write(Encoding.ASCII.GetBytes("BBBRPLY1"));
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                writer.Write((uint)manifestBytes.Length);
                writer.Write((uint)blocks.Count);
                writer.Write(manifestBytes);
                foreach (Block block in blocks)
                {
                    byte[] json = block.Json ?? block.Close();
                    byte[] compressed;
                    using (var packed = new MemoryStream())
                    {
                        using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(json, 0, json.Length);
                        compressed = packed.ToArray();
                    }
                    writer.Write((uint)json.Length);
                    writer.Write((uint)compressed.Length);
                    writer.Write(ReplayPacketReader.Crc32(json));
                    writer.Write(compressed);
                }
                writer.Flush();
                return output.ToArray();
            }
        }

        public void Abort()
        {
            if (Interlocked.Exchange(ref aborted, 1) != 0) return;
            blocks.Clear();
            rounds.Clear();
            current = null;
            roundOpen = tickOpen = false;
            completion.TrySetCanceled();
        }

        void IDisposable.Dispose()
        {
            if (!Finished) Abort();
        }

        int Seat(int slot)
        {
            return slot >= 0 && slot < Seats ? slot : -1;
        }

        static void Number(StringBuilder text, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            value = Math.Max(-1000000, Math.Min(1000000, value));
            if (value == Math.Floor(value)) text.Append(((long)value).ToString(CultureInfo.InvariantCulture));
            else text.Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        static void Need(bool condition)
        {
            if (!condition) throw new InvalidOperationException("replay_capture_state");
        }
    }
}
