using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class MatchmakingLobbyEnvironmentTests
    {
        const string First = "solvedex_0123456789abcdef0123456789abcdef";
        const string Second = "solvedex_fedcba9876543210fedcba9876543210";

        static MatchmakingLobbyEnvironment Load(string roster, string seconds)
        {
            var values = new Dictionary<string, string>
            {
                [MatchmakingLobbyEnvironment.RosterName] = roster,
                [MatchmakingLobbyEnvironment.PresentationSecondsName] = seconds,
            };
            return MatchmakingLobbyEnvironment.Load(name => values.TryGetValue(name, out var v) ? v : null);
        }

        static string Roster(int teamCount, int firstTeam, string secondAccount = Second)
        {
            return "{\"team_count\":" + teamCount + ",\"seats\":[" +
                "{\"account_id\":\"" + First + "\",\"display_name\":\"Ana\",\"team\":" + firstTeam +
                ",\"creature\":\"frog\",\"loadout\":{\"creature\":\"frog\",\"hats\":\"cap\"}}," +
                "{\"account_id\":\"" + secondAccount + "\",\"display_name\":\"Ben\",\"team\":2}]}";
        }

        [Fact]
        public void AbsentIsInertAndAValidRosterIsArmedWithItsSeats()
        {
            Assert.Equal(MatchmakingLobbyArmamentState.Inert, Load(null, null).State);

            MatchmakingLobbyEnvironment armed = Load(Roster(2, 1), "8");
            Assert.True(armed.IsArmed);
            Assert.Equal(8, armed.PresentationSeconds);
            Assert.Equal(2, armed.Roster.TeamCount);
            Assert.True(armed.Roster.TryFindSeat(Second, out int seat));
            Assert.Equal(1, seat);
            Assert.Equal("Ben", armed.Roster.Seat(1).DisplayName);
            Assert.Equal(2, armed.Roster.Seat(1).Team);
            Assert.True(armed.Roster.Seat(0).Loadout.Servi);
            Assert.Equal("cap", armed.Roster.Seat(0).Loadout.Hats);
            Assert.False(armed.Roster.Seat(1).Loadout.Servi);
        }

        [Theory]
        [InlineData(null, "8", "matchmade-environment-partial")]
        [InlineData("R", null, "matchmade-environment-partial")]
        [InlineData("R", "0", "matchmade-presentation-invalid")]
        [InlineData("R", "8s", "matchmade-presentation-invalid")]
        [InlineData("{\"seats\":[", "8", "matchmade-roster-unreadable")]
        [InlineData("{\"team_count\":0,\"seats\":[]}", "8", "matchmade-roster-seat-count")]
        [InlineData("TEAM0", "8", "matchmade-roster-team-invalid")]
        [InlineData("DUPLICATE", "8", "matchmade-roster-account-invalid")]
        public void MalformedRosterIsInvalidWithItsReason(string roster, string seconds, string expected)
        {
            if (roster == "R") roster = Roster(2, 1);
            if (roster == "TEAM0") roster = Roster(2, 0);
            if (roster == "DUPLICATE") roster = Roster(2, 1, First);
            MatchmakingLobbyEnvironment environment = Load(roster, seconds);
            Assert.Equal(MatchmakingLobbyArmamentState.Invalid, environment.State);
            Assert.Equal(expected, environment.FailureReason);
            Assert.Null(environment.Roster);
        }
    }
}
