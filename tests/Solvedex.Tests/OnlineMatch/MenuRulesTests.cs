using System;
using SOLVEDEX.Net.Skeleton;
using Xunit;
using Phase = NetworkMenuSessionRuntime.SessionPhase;

namespace Solvedex.Tests.OnlineMatch
{
    public class MenuRulesTests
    {
        static PlayableOnlineCustomGameSnapshot Lobby(byte occupied) => new PlayableOnlineCustomGameSnapshot(
            1u, 0, 5, new[] { 0, 1, 2, 3, -1, -1 }, new int[6], 0, occupied, 0, 0, new int[6], 11, false);

        // A creator leaving a formed lobby keeps it open only while two other seats remain.
        [Theory]
        [InlineData(Phase.Lobby, InteractiveLobbyClientState.Joined, 0, 0b0111, true)]
        [InlineData(Phase.Lobby, InteractiveLobbyClientState.Joined, 0, 0b0011, false)]
        [InlineData(Phase.Lobby, InteractiveLobbyClientState.Joined, 0, 0b1000011, false)]
        [InlineData(Phase.Lobby, InteractiveLobbyClientState.Connecting, 0, 0b0111, false)]
        [InlineData(Phase.MatchStarting, InteractiveLobbyClientState.Joined, 0, 0b0111, false)]
        public void A_lobby_survives_its_creator_only_with_two_other_seats(
            Phase phase, InteractiveLobbyClientState state, int slot, int occupied, bool survives)
        {
            Assert.Equal(survives, NetworkMenuRuntimeController.OwnedLobbySurvivesCreatorDeparture(
                phase, state, slot, Lobby(unchecked((byte)occupied))));
        }

        [Theory]
        [InlineData(Phase.Playing, 28, true)]
        [InlineData(Phase.Playing, 27, false)]
        [InlineData(Phase.Lobby, 28, false)]
        public void A_started_match_survives_its_creator_from_protocol_28(Phase phase, int protocol, bool survives)
        {
            Assert.Equal(survives, NetworkMenuRuntimeController.OwnedMatchSurvivesCreatorDeparture(phase, protocol));
        }

        // The failure notice: an admission refusal wins, then a seen match end, then a seat never
        // given to a joiner, a closed lobby, a peer gone; anything else is a breakdown.
        [Theory]
        [InlineData("admission-rejected-ticket-expired", false, false, true, "RefusExplicite")]
        [InlineData("match-end-seen after-round", false, true, true, "FinDePartieVue")]
        [InlineData("transport-disconnected", false, false, true, "SiegeJamaisAttribue")]
        [InlineData("version-rejected", false, false, true, "Panne")]
        [InlineData("lobby-closed-lobby-empty", true, true, true, "SalonFerme")]
        [InlineData("lobby-closed-lobby-empty", true, true, false, "Panne")]
        [InlineData("peer-left-slot-2", true, true, true, "PairParti")]
        public void The_failure_notice_follows_the_reason(
            string reason, bool created, bool seated, bool lobbyActive, string expected)
        {
            Assert.Equal(expected, NetworkMenuRuntimeController.ChoisirLAnnonceDEchec(reason, created, seated, lobbyActive).ToString());
        }
    }

    [Collection("Environment")]
    public class BenchLeverTests
    {
        // A player build never reads the bench environment: a lever resolves to the production
        // value, and only a declared lever may be asked for.
        [Theory]
        [InlineData("12")]
        [InlineData("abc")]
        public void A_release_player_keeps_the_production_timing(string value)
        {
            string saved = Environment.GetEnvironmentVariable(OnlineBenchLevers.ReadyTimeoutEnvironment);
            try
            {
                Environment.SetEnvironmentVariable(OnlineBenchLevers.ReadyTimeoutEnvironment, value);
                Assert.Equal(30f, OnlineBenchLevers.ResolveSeconds(OnlineBenchLevers.ReadyTimeoutEnvironment, 30f, "test"));
                Assert.Contains("test", OnlineBenchLevers.SitesQuiConsultent(OnlineBenchLevers.ReadyTimeoutEnvironment));
                Assert.Throws<ArgumentException>(() => OnlineBenchLevers.ResolveSeconds("SOLVEDEX_NET_MENU_PORT", 30f, "test"));
            }
            finally
            {
                Environment.SetEnvironmentVariable(OnlineBenchLevers.ReadyTimeoutEnvironment, saved);
            }
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("0.5", false)]
        [InlineData("900.5", false)]
        [InlineData("NaN", false)]
        [InlineData("", false)]
        public void A_lever_value_outside_one_to_nine_hundred_seconds_is_refused(string raw, bool accepted)
        {
            Assert.Equal(accepted, OnlineBenchLevers.TryLireLesSecondes(raw, out _));
        }
    }
}
