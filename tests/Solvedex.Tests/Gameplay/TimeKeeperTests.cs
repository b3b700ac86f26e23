using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.Gameplay
{
    [Collection("Environment")]
    public sealed class TimeKeeperTests : IDisposable
    {
        private readonly List<GameObject> managers = new List<GameObject>();
        private readonly GameManager game;
        private readonly TimeKeeper time;

        public TimeKeeperTests()
        {
            // GameScene's managers: TimeKeeper reads the game state, settings and audio every frame.
            Time.timeScale = 1f;
            Add<SettingsManager>();
            Add<AudioManager>();
            Add<CameraFX>();
            game = Add<GameManager>();
            time = Add<TimeKeeper>();
        }

        private T Add<T>() where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            managers.Add(go);
            return go.AddComponent<T>();
        }

        public void Dispose()
        {
            managers.ForEach(Object.DestroyImmediate);
            Time.timeScale = 1f;
        }

        [Theory]
        [InlineData(GameManager.GameState.TransitionIn, 0f)]
        [InlineData(GameManager.GameState.Paused, 1f)]
        public void AFreezeFrameStopsTimeOnlyWhileTheRoundRuns(GameManager.GameState state, float scale)
        {
            game.gameState = state;
            time.FreezeFrame(10f);
            PlayerLoopDriver.RunFrame();
            Assert.Equal(scale, Time.timeScale);
        }

        /// <summary>The time-warp power's warp (in 0.2 s, hold 6.3 s, out 1 s) still holds its slow scale after 2 s.</summary>
        [Fact]
        public void ATimeWarpHoldsItsSlowScaleForItsHoldDuration()
        {
            game.gameState = GameManager.GameState.Playing;
            Time.captureDeltaTime = 0.05f;
            try
            {
                time.SlowMoTimeWarp(6.3f, 0.2f, 1f, 0.4f);
                for (int frame = 0; frame < 40; frame++) PlayerLoopDriver.RunFrame();
                Assert.Equal(0.4f, Time.timeScale, 3);
            }
            finally { Time.captureDeltaTime = 0f; }
        }

        [Fact]
        public void PausingTwiceStillUnpausesToTheEarlierScale()
        {
            Time.timeScale = 0.5f;
            time.PauseTime();
            time.PauseTime();
            Assert.Equal(0f, Time.timeScale);
            time.UnPauseTime();
            Assert.Equal(0.5f, Time.timeScale);
        }
    }
}
