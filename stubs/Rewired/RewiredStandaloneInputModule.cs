// Stand-in for Rewired's UI integration: each frame the input module on the event system's object moves the selection and submits or cancels from the UI actions of the players marked playing, through the selection hooks the game installs.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rewired.Integration.UnityUI
{
    public class RewiredStandaloneInputModule : UIBehaviour
    {
        /// <summary>An axis counts as pushed past this value.</summary>
        private const float AxisDeadZone = 0.5f;

        /// <summary>Tells whether a selected object counts as dead (hidden under another screen).</summary>
        public static Func<GameObject, bool> SelectionInerte;

        /// <summary>Gives the object to select instead of a dead selection.</summary>
        public static Func<GameObject, GameObject> SelectionDeRepli;

        /// <summary>Suggests where a move goes when the selection has no neighbour; null for none.</summary>
        public static Func<GameObject, MoveDirection, GameObject> NavigationDeSecours;

        public bool useAllRewiredGamePlayers { get; set; } = true;
        public bool useRewiredSystemPlayer { get; set; }
        public int[] rewiredPlayerIds { get; set; } = { 0 };
        public string horizontalAxis { get; set; } = "UIHorizontal";
        public string verticalAxis { get; set; } = "UIVertical";
        public string submitButton { get; set; } = "UISubmit";
        public string cancelButton { get; set; } = "UICancel";
        public bool moveOneElementPerAxisPress { get; set; }
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;
        public bool allowMouseInput { get; set; } = true;

        private MoveDirection heldDirection = MoveDirection.None;
        private int movesInPress;
        private float nextMoveTime;

        /// <summary>The engine's event system runs its module once a frame; here the module runs itself beside it.</summary>
        private void Update()
        {
            EventSystem eventSystem = GetComponent<EventSystem>();
            if (eventSystem == null || !eventSystem.isActiveAndEnabled)
            {
                return;
            }
            GameObject selected = eventSystem.currentSelectedGameObject;
            if (selected != null && SelectionInerte != null && SelectionInerte(selected))
            {
                GameObject repli = SelectionDeRepli != null ? SelectionDeRepli(selected) : null;
                if (repli != null)
                {
                    eventSystem.SetSelectedGameObject(repli);
                    selected = repli;
                }
            }
            if (!eventSystem.sendNavigationEvents)
            {
                heldDirection = MoveDirection.None;
                return;
            }

            Vector2 move = Vector2.zero;
            bool submit = false;
            bool cancel = false;
            foreach (Player player in Players())
            {
                float x = player.GetAxis(horizontalAxis);
                float y = player.GetAxis(verticalAxis);
                if (Mathf.Abs(x) > Mathf.Abs(move.x)) move.x = x;
                if (Mathf.Abs(y) > Mathf.Abs(move.y)) move.y = y;
                submit |= player.GetButtonDown(submitButton);
                cancel |= player.GetButtonDown(cancelButton);
            }

            // Submit or cancel first; a move goes out only on a frame without either.
            selected = eventSystem.currentSelectedGameObject;
            if (submit && selected != null)
            {
                ExecuteEvents.Execute(selected, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
                return;
            }
            if (cancel && selected != null)
            {
                ExecuteEvents.Execute(selected, new BaseEventData(eventSystem), ExecuteEvents.cancelHandler);
                return;
            }
            SendMove(eventSystem, move);
        }

        /// <summary>The listed players (or all game players) that are playing: the event system swapper marks the one that owns the UI.</summary>
        private System.Collections.Generic.IEnumerable<Player> Players()
        {
            if (useAllRewiredGamePlayers)
            {
                foreach (Player player in ReInput.players.Players)
                {
                    if (player.isPlaying) yield return player;
                }
            }
            else if (rewiredPlayerIds != null)
            {
                foreach (int id in rewiredPlayerIds)
                {
                    Player player = ReInput.players.GetPlayer(id);
                    if (player != null && player.isPlaying) yield return player;
                }
            }
            if (useRewiredSystemPlayer)
            {
                yield return ReInput.players.SystemPlayer;
            }
        }

        /// <summary>
        /// A move goes out when the axis is first pushed, again after the repeat delay, then at the
        /// repeat rate (once per push with moveOneElementPerAxisPress).
        /// </summary>
        private void SendMove(EventSystem eventSystem, Vector2 move)
        {
            MoveDirection direction = MoveDirection.None;
            if (Mathf.Abs(move.x) >= AxisDeadZone || Mathf.Abs(move.y) >= AxisDeadZone)
            {
                direction = Mathf.Abs(move.x) > Mathf.Abs(move.y)
                    ? (move.x > 0f ? MoveDirection.Right : MoveDirection.Left)
                    : (move.y > 0f ? MoveDirection.Up : MoveDirection.Down);
            }
            if (direction != heldDirection)
            {
                heldDirection = direction;
                movesInPress = 0;
            }
            if (direction == MoveDirection.None)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (movesInPress > 0 && (moveOneElementPerAxisPress || now < nextMoveTime))
            {
                return;
            }
            nextMoveTime = now + (movesInPress == 0 ? repeatDelay : 1f / Mathf.Max(inputActionsPerSecond, 0.01f));
            movesInPress++;

            GameObject selected = eventSystem.currentSelectedGameObject;
            GameObject secours = NavigationDeSecours != null ? NavigationDeSecours(selected, direction) : null;
            if (secours != null)
            {
                eventSystem.SetSelectedGameObject(secours);
                return;
            }
            var axisEvent = new AxisEventData(eventSystem) { moveVector = move, moveDir = direction };
            ExecuteEvents.Execute(selected, axisEvent, ExecuteEvents.moveHandler);
        }
    }
}
