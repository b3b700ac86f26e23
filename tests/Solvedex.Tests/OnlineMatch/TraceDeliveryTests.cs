using System.Collections;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    public class TraceDeliveryTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";

        // An armed trace waits for its own match's result: a failure of another match leaves it
        // armed; a refused deposit, its own result failing or a quit before any acknowledgement
        // drops it.
        [Theory]
        [InlineData("other-match-failed", true)]
        [InlineData("own-match-failed", false)]
        [InlineData("deposit-refused", false)]
        [InlineData("quit-before-ack", false)]
        public void An_armed_trace_is_dropped_only_for_its_own_match(string step, bool pending)
        {
            var header = new MatchTraceHeaderStatic
            {
                TraceId = "trc_0123456789abcdef0123456789abcdef", Recorder = "solvedex-test", Protocol = 35,
                Nature = "casual", Scope = "players", Mode = "ffa", SuddenDeathMs = 60000,
                Seats = new[]
                {
                    new MatchTraceSeat { Human = true, Team = 1, Demo = true },
                    new MatchTraceSeat { Human = false, Team = 2, Brain = "scripted", Level = "medium", Style = "balanced", Seed = 7 },
                },
            };
            var compressor = new MatchTraceCompressor(MatchTraceHeaderJson.StaticLength(header), _ => { }, 65536);
            var recorder = new MatchTraceRecorder(header, 1, compressor, _ => { }, null, 4096, 162000);
            HostedMatchTraceDelivery.Arm(recorder, MatchId);
            try
            {
                Assert.True(HostedMatchTraceDelivery.IsPending);
                if (step == "other-match-failed") HostedMatchTraceDelivery.OnResultFailed("mth_ffffffffffffffffffffffffffffffff", "http-500");
                if (step == "own-match-failed") HostedMatchTraceDelivery.OnResultFailed(MatchId, "http-500");
                if (step == "deposit-refused") HostedMatchTraceDelivery.OnResultCaptureDecided(false, null);
                if (step == "quit-before-ack")
                {
                    IEnumerator wait = HostedMatchTraceDelivery.WaitBeforeQuit();
                    Assert.False(wait.MoveNext());
                }
                Assert.Equal(pending, HostedMatchTraceDelivery.IsPending);
            }
            finally
            {
                HostedMatchTraceDelivery.Drop(recorder, "test");
                compressor.Dispose();
            }
        }
    }
}
