using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class MatchLengthTests
    {
        // The match settings screen picks the mode and the victory condition, then PrepareMatchLength.
        [Theory]
        [InlineData(SettingsManager.MatchType.GoldenDisc, false, 1, 4, 0, MatchLength.Short, false, 5)]
        [InlineData(SettingsManager.MatchType.HideAndSeek, false, 0, 3, 1, MatchLength.Medium, false, 13)]
        [InlineData(SettingsManager.MatchType.DeathMatch, false, 0, 1, 1, MatchLength.Long, false, 16)]
        [InlineData(SettingsManager.MatchType.DeathMatch, false, 1, 4, 0, MatchLength.Short, false, 10)]
        [InlineData(SettingsManager.MatchType.DeathMatch, true, 1, 2, 2, MatchLength.Short, false, 12)]
        [InlineData(SettingsManager.MatchType.DeathMatch, false, 0, 3, 1, MatchLength.Long, false, 24)]
        [InlineData(SettingsManager.MatchType.DeathMatch, false, 0, 3, 1, MatchLength.Long, true, 15)]
        public void TheScoreGoalFollowsLengthModePlayersAndVictoryCondition(SettingsManager.MatchType mode, bool teams, int victory,
            int players, int bots, MatchLength length, bool convention, int goal)
        {
            SettingsManager settings = new GameObject("SettingsManager").AddComponent<SettingsManager>();
            try
            {
                settings.matchType = mode;
                settings.teamMatch = teams;
                settings.SelectVictoryCondition(victory);
                settings.numPlayers = players;
                settings.numBots = bots;
                settings.MatchSettings.matchLength = length;
                settings.GameOptions.conventionMode = convention;

                settings.PrepareMatchLength();

                Assert.Equal(goal, settings.matchScoreGoal);
            }
            finally
            {
                Object.DestroyImmediate(settings.gameObject);
            }
        }
    }
}
