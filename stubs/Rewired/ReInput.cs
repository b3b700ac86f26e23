// Stand-in for Rewired: the input manager, ready at once, with eight players, a keyboard (player 0's from the start, its maps as shipped) and a mouse, no joystick unless the game creates one or SOLVEDEX_PLAYER_INPUT names the person's gamepad.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady => true;

        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();
        public static readonly ConfigHelper configuration = new ConfigHelper();
        public static readonly MappingHelper mapping = new MappingHelper();

        static ReInput()
        {
            // As the game's input configuration sets its players up: every player has the keyboard's
            // maps, and player 0 has the keyboard.
            foreach (Player player in players.Players) player.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
            players.GetPlayer(0).controllers.hasKeyboard = true;
            PlayerInputFile.ConnectFromEnvironment();
        }

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        internal static void RaiseConnected(Controller c)
        {
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(c.name, c.id, c.type));
        }

        internal static void RaiseDisconnected(Controller c)
        {
            var args = new ControllerStatusChangedEventArgs(c.name, c.id, c.type);
            ControllerPreDisconnectEvent?.Invoke(args);
            ControllerDisconnectedEvent?.Invoke(args);
        }

        public sealed class PlayerHelper
        {
            /// <summary>The game's levels take up to eight players.</summary>
            private const int PlayerCount = 8;

            private readonly List<Player> list = new List<Player>();

            internal PlayerHelper()
            {
                for (int i = 0; i < PlayerCount; i++)
                {
                    list.Add(new Player(i, "Player" + i));
                }
                SystemPlayer = new Player(9999999, "System");
            }

            public int playerCount => list.Count;
            public int allPlayerCount => list.Count + 1;
            public IList<Player> Players => list.AsReadOnly();
            public IList<Player> AllPlayers => list.Concat(new[] { SystemPlayer }).ToList().AsReadOnly();
            public Player SystemPlayer { get; }

            public Player GetPlayer(int playerId)
            {
                if (playerId == SystemPlayer.id) return SystemPlayer;
                return list.FirstOrDefault(p => p.id == playerId);
            }

            public Player GetPlayer(string name)
            {
                return AllPlayers.FirstOrDefault(p => p.name == name);
            }

            public IList<Player> GetPlayers(bool includeSystemPlayer = false)
            {
                return includeSystemPlayer ? AllPlayers : Players;
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();
            private int nextJoystickId;

            internal ControllerHelper() { }

            public Keyboard Keyboard { get; } = new Keyboard();
            public Mouse Mouse { get; } = new Mouse();
            public IList<Joystick> Joysticks => joysticks.AsReadOnly();
            public int joystickCount => joysticks.Count;
            public int controllerCount => joysticks.Count + 2;

            public IList<Controller> Controllers
            {
                get
                {
                    var all = new List<Controller> { Keyboard, Mouse };
                    all.AddRange(joysticks);
                    return all.AsReadOnly();
                }
            }

            /// <summary>A gamepad connected from the start (the person's, played from a file).</summary>
            internal Joystick ConnectJoystick(string name)
            {
                var joystick = new Joystick(nextJoystickId++, name);
                joysticks.Add(joystick);
                RaiseConnected(joystick);
                return joystick;
            }

            /// <summary>A joystick that the game feeds itself; it counts as connected.</summary>
            public Joystick CreateVirtualJoystick()
            {
                var joystick = new Joystick(nextJoystickId++, "Virtual Joystick") { isVirtual = true };
                joysticks.Add(joystick);
                RaiseConnected(joystick);
                return joystick;
            }

            public void DestroyVirtualJoystick(Joystick joystick)
            {
                if (joystick == null || !joysticks.Remove(joystick)) return;
                joystick.isConnected = false;
                foreach (Player p in players.AllPlayers) p.controllers.RemoveController(joystick);
                RaiseDisconnected(joystick);
            }

            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                switch (controllerType)
                {
                    case ControllerType.Keyboard: return Keyboard;
                    case ControllerType.Mouse: return Mouse;
                    case ControllerType.Joystick: return joysticks.FirstOrDefault(j => j.id == controllerId);
                    default: return null;
                }
            }

            public Joystick GetJoystick(int joystickId)
            {
                return joysticks.FirstOrDefault(j => j.id == joystickId);
            }

            public bool GetAnyButton() { return Controllers.Any(c => c.GetAnyButton()); }
            public bool GetAnyButtonDown() { return Controllers.Any(c => c.GetAnyButtonDown()); }

            public bool GetAnyButtonDown(ControllerType controllerType)
            {
                return Controllers.Any(c => c.type == controllerType && c.GetAnyButtonDown());
            }

            public Controller GetLastActiveController() { return joysticks.LastOrDefault(); }
        }

        public sealed class ConfigHelper
        {
            internal ConfigHelper() { }

            public bool useXInput { get; set; } = true;
            public bool autoAssignJoysticks { get; set; } = true;
            public bool ignoreInputWhenAppNotInFocus { get; set; } = true;
        }

        /// <summary>The actions by id and name as the game's code names them, and the gamepad map of virtual joysticks.</summary>
        public sealed class MappingHelper
        {
            private readonly List<InputAction> actions = new List<InputAction>();

            internal MappingHelper()
            {
                Add(0, "Move Horizontal", InputActionType.Axis, 0);
                Add(1, "Move Vertical", InputActionType.Axis, 0);
                Add(2, "Dash", InputActionType.Button, 0);
                Add(3, "Swipe", InputActionType.Button, 0);
                Add(4, "Throw", InputActionType.Button, 0);
                Add(5, "Back", InputActionType.Button, 0);
                Add(6, "Start", InputActionType.Button, 0);
                Add(7, "L Shoulder", InputActionType.Button, 0);
                Add(8, "R Shoulder", InputActionType.Button, 0);
                Add(16, "UIHorizontal", InputActionType.Axis, 1);
                Add(17, "UIVertical", InputActionType.Axis, 1);
                Add(18, "UISubmit", InputActionType.Button, 1);
                Add(19, "UICancel", InputActionType.Button, 1);
                Add(22, "UISelect", InputActionType.Button, 1);
                Add(23, "UIRestore", InputActionType.Button, 1);
                Add(24, "UITabLeft", InputActionType.Button, 1);
                Add(25, "UITabRight", InputActionType.Button, 1);
            }

            private void Add(int id, string name, InputActionType type, int categoryId)
            {
                actions.Add(new InputAction { id = id, name = name, descriptiveName = name, type = type, categoryId = categoryId });
            }

            public IList<InputAction> Actions => actions.AsReadOnly();

            public InputAction GetAction(int actionId) { return actions.FirstOrDefault(a => a.id == actionId); }
            public InputAction GetAction(string actionName) { return actions.FirstOrDefault(a => a.name == actionName); }

            /// <summary>The id of a named action; an unknown name is an action no element drives.</summary>
            internal int ActionId(string actionName)
            {
                InputAction action = GetAction(actionName);
                return action != null ? action.id : -1;
            }

            /// <summary>The categories of the keyboard's maps: 2 the keyboard seat, 4 the keyboard-and-mouse seat, 7 the interface.</summary>
            internal static readonly int[] KeyboardMapCategories = { 2, 4, 7 };

            /// <summary>
            /// A keyboard map of the category and layout as shipped; null for a category with none. The
            /// keys are the ones the game's prompts and defaults name: the keyboard-and-mouse seat (4)
            /// moves on W A S D and dashes on Left Shift (the mouse strikes and throws); the keyboard
            /// seat (2) moves on the arrows; the interface (7) moves on the arrows, submits on Enter,
            /// keypad Enter and Space, and cancels on Escape.
            /// </summary>
            public ControllerMap GetKeyboardMapInstance(int categoryId, int layoutId)
            {
                if (layoutId != 0 || Array.IndexOf(KeyboardMapCategories, categoryId) < 0)
                {
                    return null;
                }
                var map = new ControllerMap(ControllerType.Keyboard, categoryId, layoutId);
                switch (categoryId)
                {
                    case 2:
                        Arrows(map, 0, 1);
                        break;
                    case 4:
                        Key(map, 0, UnityEngine.KeyCode.D, Pole.Positive);
                        Key(map, 0, UnityEngine.KeyCode.A, Pole.Negative);
                        Key(map, 1, UnityEngine.KeyCode.W, Pole.Positive);
                        Key(map, 1, UnityEngine.KeyCode.S, Pole.Negative);
                        Key(map, 2, UnityEngine.KeyCode.LeftShift, Pole.Positive);
                        break;
                    default:
                        Arrows(map, 16, 17);
                        Key(map, 18, UnityEngine.KeyCode.Return, Pole.Positive);
                        Key(map, 18, UnityEngine.KeyCode.KeypadEnter, Pole.Positive);
                        Key(map, 18, UnityEngine.KeyCode.Space, Pole.Positive);
                        Key(map, 19, UnityEngine.KeyCode.Escape, Pole.Positive);
                        break;
                }
                return map;
            }

            private static void Arrows(ControllerMap map, int horizontal, int vertical)
            {
                Key(map, horizontal, UnityEngine.KeyCode.RightArrow, Pole.Positive);
                Key(map, horizontal, UnityEngine.KeyCode.LeftArrow, Pole.Negative);
                Key(map, vertical, UnityEngine.KeyCode.UpArrow, Pole.Positive);
                Key(map, vertical, UnityEngine.KeyCode.DownArrow, Pole.Negative);
            }

            private static void Key(ControllerMap map, int actionId, UnityEngine.KeyCode key, Pole pole)
            {
                map.Add(new ActionElementMap
                {
                    actionId = actionId, keyCode = key, elementIdentifierId = (int)key, elementIdentifierName = key.ToString(),
                    elementType = ControllerElementType.Button, axisContribution = pole,
                });
            }

            /// <summary>
            /// Elements as the game's code numbers them (UI2Commandes' glyphs, the touch controls' elements): left stick (0, 1) to
            /// movement and UI moves, the d-pad (19 up, 20 right, 21 down, 22 left) to UI moves, A (4) Dash and UI submit, B (5)
            /// Back and UI cancel, X (7) Swipe, Y (8) Throw and UI restore (the keyboard pairs the two), the shoulders (10, 12)
            /// the tabs and the lobby's L/R Shoulder, View (14) UISelect (the game's action 22), Menu (15) Start.
            /// </summary>
            internal ControllerMap DefaultGamepadMap()
            {
                var map = new ControllerMap(ControllerType.Joystick, 0, 0);
                Pad(map, 0, 0, "Left Stick X", ControllerElementType.Axis);
                Pad(map, 1, 1, "Left Stick Y", ControllerElementType.Axis);
                Pad(map, 4, 2, "Action Bottom Row 1");
                Pad(map, 5, 5, "Action Bottom Row 2");
                Pad(map, 7, 3, "Action Top Row 1");
                Pad(map, 8, 4, "Action Top Row 2");
                Pad(map, 15, 6, "Center 2");
                Pad(map, 0, 16, "Left Stick X", ControllerElementType.Axis);
                Pad(map, 1, 17, "Left Stick Y", ControllerElementType.Axis);
                Pad(map, 4, 18, "Action Bottom Row 1");
                Pad(map, 5, 19, "Action Bottom Row 2");
                Pad(map, 20, 16, "D-Pad Right");
                Pad(map, 22, 16, "D-Pad Left", ControllerElementType.Button, Pole.Negative);
                Pad(map, 19, 17, "D-Pad Up");
                Pad(map, 21, 17, "D-Pad Down", ControllerElementType.Button, Pole.Negative);
                Pad(map, 14, 22, "Center 1");
                Pad(map, 8, 23, "Action Top Row 2");
                Pad(map, 10, 24, "Left Shoulder");
                Pad(map, 12, 25, "Right Shoulder");
                Pad(map, 10, 7, "Left Shoulder");
                Pad(map, 12, 8, "Right Shoulder");
                return map;
            }

            private static void Pad(ControllerMap map, int element, int actionId, string name, ControllerElementType type = ControllerElementType.Button, Pole pole = Pole.Positive)
            {
                map.Add(new ActionElementMap { elementIdentifierId = element, actionId = actionId, elementType = type, elementIdentifierName = name, axisContribution = pole });
            }
        }
    }
}
