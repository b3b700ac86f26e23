// Stand-in for Rewired's UI integration: the input module holds the selection hooks the game installs; with no device it sends no navigation.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rewired.Integration.UnityUI
{
    public class RewiredStandaloneInputModule : UIBehaviour
    {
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
    }
}
