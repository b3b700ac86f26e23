using System;
using SOLVEDEX.Net.Skeleton;
using Xunit;
using Phase = NetworkMenuSessionRuntime.SessionPhase;

namespace Solvedex.Tests.OnlineMatch
{
    [Collection("Environment")]
    public class RejoinInterceptTests
    {
        // The rejoin coordinator the menu attaches takes a drop during play: a known LAN session
        // is kept (Reconnecting, the attempt scheduled, no failure notice); a match end already
        // seen, or a session without a known endpoint, fails as before.
        [Theory]
        [InlineData(7001, "transport-event", Phase.Reconnecting, 0, OnlineRejoinStage.Scheduled)]
        [InlineData(7002, "match-end-seen", Phase.Failed, 1, OnlineRejoinStage.Idle)]
        [InlineData(0, "transport-event", Phase.Failed, 1, OnlineRejoinStage.Idle)]
        public void A_drop_in_play_is_taken_by_the_rejoin_coordinator_only_for_a_known_session(
            int port, string reason, Phase phase, int reported, OnlineRejoinStage stage)
        {
            var go = new UnityEngine.GameObject("Menu");
            int heard = 0;
            Action<string> listener = r => heard++;
            NetworkMenuSessionRuntime.FailureReported += listener;
            try
            {
                var controller = go.AddComponent<NetworkMenuRuntimeController>();
                OnlineRejoinCoordinator coordinator = OnlineRejoinCoordinator.Attach(controller);
                Assert.Same(coordinator, OnlineRejoinCoordinator.Attach(controller));
                coordinator.CaptureSessionContext("127.0.0.1", (ushort)port, null);
                NetworkMenuSessionRuntime.BeginClient(false);
                NetworkMenuSessionRuntime.MarkMatchReady();
                NetworkMenuSessionRuntime.MarkPlaying();

                NetworkMenuSessionRuntime.ReportFailure(reason);

                Assert.Equal(phase, NetworkMenuSessionRuntime.Phase);
                Assert.Equal(reported, heard);
                Assert.Equal(stage, coordinator.Stage);
                Assert.Equal(phase == Phase.Reconnecting, NetworkMenuSessionRuntime.RejoinHoldsMatch);
            }
            finally
            {
                NetworkMenuSessionRuntime.FailureReported -= listener;
                UnityEngine.Object.DestroyImmediate(go);
                NetworkMenuSessionRuntime.Complete("test");
            }
            Assert.Null(NetworkMenuSessionRuntime.FailureInterceptor);
        }
    }
}
