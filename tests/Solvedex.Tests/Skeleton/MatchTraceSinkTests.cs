using System;
using System.IO;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class MatchTraceSinkTests
    {
        const string TraceId = "trc_0123456789abcdef0123456789abcdef";

        static MatchTraceHeaderStatic Header()
        {
            return new MatchTraceHeaderStatic
            {
                TraceId = TraceId, Recorder = "solvedex-test", Protocol = 35, Nature = "casual", Scope = "players",
                Mode = "ffa", SuddenDeathMs = 60000,
                Seats = new[]
                {
                    new MatchTraceSeat { Human = true, Team = 1, Demo = true },
                    new MatchTraceSeat { Human = false, Team = 2, Brain = "scripted", Level = "medium", Style = "balanced", Seed = 7 },
                },
            };
        }

        [Fact]
        public void ARecordedRoundIsWrittenToTheSinkAsOneTraceFile()
        {
            string sink = Path.Combine(Path.GetTempPath(), "solvedex-trace-" + Guid.NewGuid().ToString("N"));
            try
            {
                MatchTraceHeaderStatic header = Header();
                using (var compressor = new MatchTraceCompressor(MatchTraceHeaderJson.StaticLength(header), _ => { }, 65536))
                {
                    var recorder = new MatchTraceRecorder(header, 1, compressor, _ => { }, sink, 4096, 162000);
                    recorder.OnLevelLoadBegun(3, "arena", 42u);
                    recorder.OnMapLoaded();
                    recorder.OnDynamicRegistryCaptured(new PlayableOnlineDynamicStateWireV14[0], 0);
                    for (uint tick = 1; tick <= 6; tick++)
                    {
                        recorder.OnTickReserved(tick, false);
                        Assert.True(recorder.TryBeginState(out bool snapshot));
                        recorder.SetTickState(2, false, false, 10f, 3u, 2, 0);
                        if (snapshot)
                        {
                            for (byte seat = 0; seat < 2; seat++)
                                recorder.AppendActor(new MatchTraceActorRecord { Tick = tick, Seat = seat, PositionX = seat });
                            recorder.AppendZone(0f, 0f, 20f, 20f, 0f, 0);
                        }
                        if (recorder.IsNetTick) recorder.AppendNet(0, 40, 5, 2);
                        recorder.AppendInput(0, 0, 1, 0, tick, 0, 0, 0, 0, tick, 0, 0, 0, 0);
                        recorder.EndState();
                    }
                    recorder.OnTickReserved(7, false);
                    Assert.Null(recorder.Failure);
                    recorder.CloseAtResult("party");

                    string path = Path.Combine(sink, TraceId + ".bbbtrace");
                    for (int wait = 0; wait < 100 && !File.Exists(path); wait++) System.Threading.Thread.Sleep(50);
                    Assert.Equal(MatchTraceFinalOutcome.Ready, compressor.Outcome);
                    byte[] file = File.ReadAllBytes(path);
                    Assert.Equal(MatchTraceFormat.FormatMajor, BitConverter.ToUInt16(file, 8));
                    int headerLength = BitConverter.ToInt32(file, 12);
                    Assert.Equal(MatchTraceFormat.Crc32(file, 32, headerLength), BitConverter.ToUInt32(file, 16));
                    string json = System.Text.Encoding.UTF8.GetString(file, 32, headerLength);
                    Assert.Contains(TraceId, json);
                    Assert.Contains("\"result_mode\":\"party\"", json.Replace(" ", ""));
                    Assert.Empty(Directory.GetFiles(sink, "*.part"));
                }
            }
            finally
            {
                if (Directory.Exists(sink)) Directory.Delete(sink, true);
            }
        }
    }
}
