using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.Gameplay
{
    [Collection("Environment")]
    public sealed class PlayerInputTests : IDisposable
    {
        private readonly List<GameObject> objects = new List<GameObject>();
        private readonly GameManager game;

        public PlayerInputTests()
        {
            Add<SettingsManager>();
            Add<TimeKeeper>();
            Add<UIManager>();
            game = Add<GameManager>();
        }

        private T Add<T>() where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            objects.Add(go);
            return go.AddComponent<T>();
        }

        public void Dispose() => objects.ForEach(Object.DestroyImmediate);

        [Fact]
        public void ServerTicksEnableInputOnTheThirdTickAndLeavingPlayDropsTheIntents()
        {
            Player player = Add<Player>();
            PlayerInput input = player.gameObject.AddComponent<PlayerInput>();
            player.playerInput = input;
            input.player = player;
            input.Init();
            input.BeginServerTickConsumption();
            game.gameState = GameManager.GameState.Playing;

            input.ConsumeOnServerTick();
            input.ConsumeOnServerTick();
            Assert.False(input.inputIsEnabled);
            input.ConsumeOnServerTick();
            Assert.True(input.inputIsEnabled);

            input.inputMove = Vector2.right;
            input.inputDash = true;
            game.gameState = GameManager.GameState.Menu;
            input.ConsumeOnServerTick();
            Assert.False(input.inputIsEnabled);
            Assert.False(input.inputDash);
            Assert.Equal(Vector2.zero, player.inputMove);
        }
    }
}
