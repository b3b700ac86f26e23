using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Runtime
{
    public class RuntimePoliciesTests
    {
        [Theory]
        [InlineData(null, true, 2)]
        [InlineData("5", true, 5)]
        [InlineData("9", false, 2)]
        [InlineData("", false, 2)]
        [InlineData("-1", false, 2)]
        public void The_command_burst_comes_from_its_environment_value(string value, bool accepted, int maximum)
        {
            Assert.Equal(accepted, PlayableOnlineCommandBurstPolicy.TryResolve(value, out int resolved));
            Assert.Equal(maximum, resolved);
        }

        [Fact]
        public void Only_a_client_without_prediction_caps_its_command_burst()
        {
            Assert.Equal(5, PlayableOnlineCommandBurstPolicy.Emissions(5, 2, true));
            Assert.Equal(2, PlayableOnlineCommandBurstPolicy.Emissions(5, 2, false));
        }

        [Fact]
        public void Entity_ids_never_repeat_and_an_instance_ends_once()
        {
            var ledger = new OnlineMonotonicEntityLifecycleLedger();
            uint first = ledger.RegisterSpawn(10, out bool created);
            Assert.True(created);
            Assert.Equal(first, ledger.RegisterSpawn(10, out created));
            Assert.False(created);
            Assert.True(ledger.TryBeginCollection(10, out uint collected));
            Assert.Equal(first, collected);
            Assert.False(ledger.TryBeginTerminal(10, out _));

            ledger.ResetRound();
            Assert.False(ledger.TryResolve(10, out _));
            Assert.NotEqual(first, ledger.RegisterSpawn(10, out created));
        }

        [Fact]
        public void Causal_edges_repeat_until_acknowledged_and_expire_with_age()
        {
            var ledger = new PlayableOnlineCausalEdgeLedger();
            var idle = new PlayableOnlineCausalEdgeRecord { Tick = 1, Buttons = 0 };
            Assert.True(ledger.TryCapture(ref idle, out bool captured));
            Assert.False(captured);
            var dash = new PlayableOnlineCausalEdgeRecord { Tick = 2, Buttons = 1 };
            var attack = new PlayableOnlineCausalEdgeRecord { Tick = 5, Buttons = 2 };
            Assert.True(ledger.TryCapture(ref dash, out captured) && captured);
            Assert.True(ledger.TryCapture(ref attack, out captured) && captured);

            var scratch = new PlayableOnlineCausalEdgeRecord[64];
            Assert.Equal(2, ledger.CopyForCommand(6, scratch));
            Assert.Equal(1, ledger.Acknowledge(3));
            Assert.Equal(1, ledger.CopyForCommand(7, scratch));
            Assert.Equal(5u, scratch[0].Tick);

            Assert.Equal(0, ledger.CopyForCommand(5 + 128, scratch));
            Assert.Equal(1, ledger.ExpiredCount);
            Assert.Equal(0, ledger.PendingCount);
        }
    }
}
