using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class CustomMapSelectionTests
    {
        [Fact]
        public void OldIndicesBecomePathsAndAStaleSelectionIsRepaired()
        {
            var catalogue = new List<string> { "a", "b", "c" };
            var legacy = new List<int> { 1, 7 };
            var selection = new List<string> { "gone" };

            Assert.True(CustomMapSelectionPolicy.MigrateLegacyIndexSelection(legacy, catalogue, selection, out int converted, out int lost));
            Assert.Equal((1, 1), (converted, lost));
            Assert.Empty(legacy);

            Assert.True(CustomMapSelectionPolicy.RepairSelection(selection, catalogue, new List<string> { "a", "b" }, out int removed, out bool allRemoved));
            Assert.Equal(1, removed);
            Assert.False(allRemoved);
            Assert.Equal(new[] { "b" }, selection);
        }

        [Fact]
        public void ASelectionThatDisablesEveryPlayableMapIsReset()
        {
            var selection = new List<string> { "a", "b" };
            Assert.True(CustomMapSelectionPolicy.RepairSelection(selection, new List<string> { "a", "b" }, new List<string> { "a", "b" }, out _, out bool allRemoved));
            Assert.True(allRemoved);
            Assert.Empty(selection);
        }

        [Theory]
        [InlineData(0, true, true)]
        [InlineData(0, false, false)]
        [InlineData(3, true, false)]
        public void AnEmptyCustomPlaylistIsRebuiltFromEveryMap(int playlistCount, bool useCustomMaps, bool rebuild)
        {
            Assert.Equal(rebuild, CustomMapSelectionPolicy.ShouldRebuildIgnoringCustomSelection(playlistCount, useCustomMaps));
        }
    }

    public class AimTests
    {
        [Fact]
        public void TheMouseReticleStaysInItsRadiusAndTurnsOnlyOutsideTheDeadZone()
        {
            var state = new RelativeReticleState(Vector2.zero, Vector2.up);
            state = CameraInputMath.UpdateRelativeReticle(state, new Vector2(5f, 0f), 0.01f, 1f, 0.12f);
            Assert.Equal(Vector2.up, state.Direction);
            state = CameraInputMath.UpdateRelativeReticle(state, new Vector2(500f, 0f), 0.01f, 1f, 0.12f);
            Assert.True(state.Offset.magnitude <= 1.0001f);
            Assert.True(Vector2.Distance(Vector2.right, state.Direction) < 1e-4f);
        }

        [Fact]
        public void TheRightStickWinsOverTheMouseAndTheMovementOnlyWithIndependentAim()
        {
            Vector2 stick = CameraInputMath.UpdatePersistentStickAim(true, Vector2.zero, new Vector2(0f, -0.9f), 0.2f);
            stick = CameraInputMath.UpdatePersistentStickAim(true, stick, Vector2.zero, 0.2f);
            Assert.Equal(Vector2.down, stick);

            SemanticAimResult aim = CameraInputMath.SelectSemanticAim(true, true, true, Vector2.left, stick, 0.2f, Vector2.right, Vector2.up);
            Assert.Equal((SemanticAimSource.RightStick, true), (aim.Source, aim.IsIndependent));

            aim = CameraInputMath.SelectSemanticAim(true, false, false, Vector2.left, stick, 0.2f, Vector2.right, Vector2.up);
            Assert.Equal((SemanticAimSource.Legacy, false), (aim.Source, aim.IsIndependent));
            Assert.Equal(Vector2.right, aim.Direction);
        }
    }

    public class MovingObstaclePresentationTests
    {
        [Fact]
        public void ACourseWaitsThePreMoveThenMovesForItsDuration()
        {
            var course = OnlineMovingObstaclePresentationPolicy.CourseAfterToggle(
                100u, false, OnlineMovingObstaclePresentationPolicy.PreMoving, 0f, false, 0.5f, 0.25f, 1f, 2f);
            Assert.Equal(130u, course.MoveStartTick);
            Assert.Equal(190u, course.ArrivalTick);
            Assert.Equal(0.5f, OnlineMovingObstaclePresentationPolicy.PercentAt(course, 160u), 3);
            Assert.False(OnlineMovingObstaclePresentationPolicy.ShouldSynthesizeArrivalBeforeToggle(course, OnlineMovingObstaclePresentationPolicy.Moving, 189u));
            Assert.True(OnlineMovingObstaclePresentationPolicy.ShouldSynthesizeArrivalBeforeToggle(course, OnlineMovingObstaclePresentationPolicy.Moving, 190u));
        }

        [Fact]
        public void AStopRightAfterMovingOnAWaypointIsTheArrival()
        {
            var waypoints = new[] { Vector2.zero, new Vector2(4f, 0f) };
            int arrivedAt = OnlineMovingObstaclePresentationPolicy.FindArrivalWaypoint(waypoints, Vector2.zero, new Vector2(4f, 0.01f));
            Assert.Equal(1, arrivedAt);
            var step = OnlineMovingObstaclePresentationPolicy.StepPresentedMotion(false, true, true, false, false, false, arrivedAt, float.NaN, 0.35f, 0.25f);
            Assert.True(step.Arrived);
            Assert.Equal(OnlineMovingObstaclePresentationPolicy.Static, step.State);
        }

        [Fact]
        public void ACarriageToggledBeforeItsStartKeepsTheToggle()
        {
            var carriageObject = new GameObject("Carriage");
            try
            {
                var carriage = carriageObject.AddComponent<Rooftop5RouteObstacle>();
                carriage.positions = new[] { Vector2.zero, new Vector2(4f, 0f) };
                carriage.Toggle();
                // The engine runs Start later, on the first frame the carriage is alive.
                typeof(Rooftop5RouteObstacle).GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(carriage, null);
                Assert.True(carriage.Traversing);
                Assert.Equal(MovingObstacle.MovementState.PreMoving, carriage.movementState);
            }
            finally
            {
                Object.DestroyImmediate(carriageObject);
            }
        }
    }
}
