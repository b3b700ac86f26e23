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

        static string Roster(int teamCount, int firstTeam, string secondAccount = Second, string level = "easy")
        {
            return "{\"team_count\":" + teamCount + ",\"seats\":[" +
                "{\"account_id\":\"" + First + "\",\"display_name\":\"Ana\",\"team\":" + firstTeam +
                ",\"creature\":\"frog\",\"loadout\":{\"creature\":\"frog\",\"hats\":\"cap\"}}," +
                "{\"account_id\":\"" + secondAccount + "\",\"display_name\":\"Ben\",\"team\":2}," +
                "{\"display_name\":\"Rival\",\"team\":1,\"persona\":{\"id\":\"prs_1\",\"brain\":\"scripted\",\"level\":\"" + level +
                "\",\"style\":\"balanced\",\"react\":1000,\"aim\":900,\"err\":1000,\"emote\":1000,\"seed\":7}}]}";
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
            Assert.Equal(4, armed.Roster.PersonaSeatMask);
            Assert.Equal(BotSeatLevel.Easy, armed.Roster.Seat(2).BotProfile.Level);
            Assert.Equal(900, armed.Roster.Seat(2).BotProfile.Aim);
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
        [InlineData("PERSONA", "8", "matchmade-roster-persona-invalid")]
        public void MalformedRosterIsInvalidWithItsReason(string roster, string seconds, string expected)
        {
            if (roster == "R") roster = Roster(2, 1);
            if (roster == "TEAM0") roster = Roster(2, 0);
            if (roster == "DUPLICATE") roster = Roster(2, 1, First);
            if (roster == "PERSONA") roster = Roster(2, 1, level: "legendary");
            MatchmakingLobbyEnvironment environment = Load(roster, seconds);
            Assert.Equal(MatchmakingLobbyArmamentState.Invalid, environment.State);
            Assert.Equal(expected, environment.FailureReason);
            Assert.Null(environment.Roster);
        }
    }
}
