using System;
using Xunit;
using Phase = NetworkMenuSessionRuntime.SessionPhase;
using Interception = NetworkMenuSessionRuntime.FailureInterception;

namespace Solvedex.Tests.OnlineMatch
{
    [Collection("Environment")]
    public class SessionPhaseTests
    {
        [Fact]
        public void A_session_goes_from_lobby_to_playing_and_refuses_a_second_begin()
        {
            try
            {
                Assert.True(NetworkMenuSessionRuntime.BeginClient(true));
                Assert.False(NetworkMenuSessionRuntime.BeginClient(false));
                NetworkMenuSessionRuntime.MarkPlaying();
                Assert.Equal(Phase.Lobby, NetworkMenuSessionRuntime.Phase);
                NetworkMenuSessionRuntime.MarkMatchReady();
                Assert.True(NetworkMenuSessionRuntime.PlayableOnline);
                NetworkMenuSessionRuntime.MarkPlaying();
                Assert.Equal(Phase.Playing, NetworkMenuSessionRuntime.Phase);
                Assert.Throws<InvalidOperationException>(() => NetworkMenuSessionRuntime.MarkMatchReady());
                NetworkMenuSessionRuntime.Complete("test");
                Assert.False(NetworkMenuSessionRuntime.ClientActive);
                Assert.False(NetworkMenuSessionRuntime.IsHost);
            }
            finally
            {
                NetworkMenuSessionRuntime.Complete("test");
            }
        }

        // The rejoin interceptor is asked only once a match is starting or running, and one that
        // ends the session itself silences the failure notice. A failure is reported once.
        [Theory]
        [InlineData(false, Interception.Reconnect, Phase.Failed, Phase.Lobby, false, 1)]
        [InlineData(true, Interception.EndedByInterceptor, Phase.Failed, Phase.Playing, false, 0)]
        public void A_failure_is_intercepted_only_in_a_match(
            bool playing, Interception answer, Phase phase, Phase origin, bool holdsMatch, int reported)
        {
            int heard = 0;
            Action<string> listener = reason => heard++;
            NetworkMenuSessionRuntime.FailureReported += listener;
            NetworkMenuSessionRuntime.FailureInterceptor = (reason, from) => answer;
            try
            {
                NetworkMenuSessionRuntime.BeginClient(false);
                if (playing)
                {
                    NetworkMenuSessionRuntime.MarkMatchReady();
                    NetworkMenuSessionRuntime.MarkPlaying();
                }
                NetworkMenuSessionRuntime.ReportFailure("transport-lost");
                NetworkMenuSessionRuntime.ReportFailure("transport-lost-again");

                Assert.Equal(phase, NetworkMenuSessionRuntime.Phase);
                Assert.Equal(origin, NetworkMenuSessionRuntime.FailureOriginPhase);
                Assert.Equal(holdsMatch, NetworkMenuSessionRuntime.RejoinHoldsMatch);
                Assert.Equal(reported, heard);
            }
            finally
            {
                NetworkMenuSessionRuntime.FailureReported -= listener;
                NetworkMenuSessionRuntime.FailureInterceptor = null;
                NetworkMenuSessionRuntime.Complete("test");
            }
        }
    }
}
