using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.Gameplay
{
    [Collection("Environment")]
    public sealed class ScoringTests : IDisposable
    {
        private readonly List<GameObject> objects = new List<GameObject>();
        private readonly SettingsManager settings;
        private readonly GameManager game;

        public ScoringTests()
        {
            settings = Add<SettingsManager>();
            game = Add<GameManager>();
        }

        private T Add<T>() where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            objects.Add(go);
            return go.AddComponent<T>();
        }

        public void Dispose() => objects.ForEach(Object.DestroyImmediate);

        private Player Seat(int id, int team)
        {
            Player player = Add<Player>();
            player.playerID = id;
            player.team = team;
            game.players.Add(player);
            return player;
        }

        [Fact]
        public void ATeamKillScoresForTheTeamAndATeamMateKillOnlyCountsAgainstIt()
        {
            settings.matchType = SettingsManager.MatchType.DeathMatch;
            settings.teamMatch = true;
            settings.SelectVictoryCondition(0);
            game.gameState = GameManager.GameState.Playing;
            Player a = Seat(0, 0), b = Seat(1, 0), c = Seat(2, 1);

            // What Player.Die reports for its killer.
            game.AddPlayerKill(a, game.AreOpponents(a, c));
            game.AddPlayerKill(b, game.AreOpponents(b, a));

            Assert.Equal((1, 1), (game.matchScores[0].Points, game.matchScores[0].TeamKills));
            Assert.True(game.IsLeadingPlayer(b));
            Assert.False(game.IsLeadingPlayer(c));
            Assert.Equal(settings.matchScoreGoal - 1, game.PointsLeftToWin(a));
        }
    }
}
