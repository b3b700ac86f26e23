// Stand-in for the person's gamepad: with SOLVEDEX_PLAYER_INPUT=<file>, a gamepad connected to player 0 from the start plays that file's presses, seen by Rewired and by the Input System as one pad; the file's keyboard lines are the person's keyboard (PlayerKeyboard).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Rewired
{
    /// <summary>
    /// The file holds one press a line: <c>&lt;when&gt; &lt;action&gt; [= &lt;value&gt;] [for &lt;seconds&gt;]</c>.
    /// <c>when</c> is seconds since the start (<c>12.5</c>) or a frame (<c>300f</c>); the action is named as
    /// the game's input configuration names it (<c>UISubmit</c>, <c>Dash</c>, <c>Move Horizontal</c>…); the
    /// value (default 1) is for an axis; a press lasts 0.1 s unless <c>for</c> says. A <c>#</c> starts a
    /// comment. The pad presses the gamepad element its map binds to the action, as the person would; an
    /// element that no action drives and the game reads from the pad itself is named instead of an action.
    /// A line <c>&lt;when&gt; type "…"</c> or <c>&lt;when&gt; key …</c> is the person's keyboard (<see cref="PlayerKeyboard"/>).
    /// </summary>
    public sealed class PlayerInputFile
    {
        public const string EnvironmentVariable = "SOLVEDEX_PLAYER_INPUT";
        private const float DefaultHold = 0.1f;

        private static readonly Regex Line = new Regex(
            @"^(?<when>\d+(\.\d+)?)(?<frame>f)?\s+(?<action>.+?)(\s*=\s*(?<value>-?\d+(\.\d+)?))?(\s+for\s+(?<hold>\d+(\.\d+)?))?$",
            RegexOptions.CultureInvariant);

        public sealed class Press
        {
            public float Seconds = -1f;
            public int Frame = -1;
            public string Action;
            public float Value = 1f;
            public float Hold = DefaultHold;
            internal int Element = -1;
            internal float startedAt = -1f;
        }

        private readonly List<Press> presses;
        private readonly List<PlayerKeyboard.Keystroke> keystrokes = new List<PlayerKeyboard.Keystroke>();
        private readonly HashSet<Press> announced = new HashSet<Press>();
        private ControllerMap layout;
        private Gamepad inputSystemPad;
        /// <summary>Each element of the pad's layout and the value it is given this frame.</summary>
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();

        /// <summary>The Input System's buttons of the pad's elements (Rewired's gamepad template: 4 A, 5 B, 7 X, 8 Y, 10 LB, 11 LT, 12 RB, 13 RT, 14 View, 15 Menu, 17 and 18 the stick clicks, 19 to 22 the d-pad).</summary>
        private static readonly Dictionary<int, GamepadButton> InputSystemButtons = new Dictionary<int, GamepadButton>
        {
            { 4, GamepadButton.South }, { 5, GamepadButton.East }, { 7, GamepadButton.West }, { 8, GamepadButton.North }, { 15, GamepadButton.Start },
            { 10, GamepadButton.LeftShoulder }, { 11, GamepadButton.LeftTrigger }, { 12, GamepadButton.RightShoulder }, { 13, GamepadButton.RightTrigger },
            { 14, GamepadButton.Select }, { 17, GamepadButton.LeftStick }, { 18, GamepadButton.RightStick },
            { 19, GamepadButton.DpadUp }, { 20, GamepadButton.DpadRight }, { 21, GamepadButton.DpadDown }, { 22, GamepadButton.DpadLeft },
        };

        /// <summary>The elements that no action drives, which the game reads from the pad itself (aim, the screens' triggers and stick clicks).</summary>
        private static readonly Dictionary<string, int> UnmappedElements = new Dictionary<string, int>
        {
            { "Right Stick X", 2 }, { "Right Stick Y", 3 }, { "Left Trigger", 11 }, { "Right Trigger", 13 }, { "Left Stick Button", 17 }, { "Right Stick Button", 18 },
        };

        private PlayerInputFile(List<Press> presses)
        {
            this.presses = presses;
        }

        public IList<Press> Presses => presses.AsReadOnly();
        public IList<PlayerKeyboard.Keystroke> Keystrokes => keystrokes.AsReadOnly();

        /// <summary>Reads the presses; a line that is not a press, or names an action that no gamepad element drives, is an error with its line number.</summary>
        public static PlayerInputFile Parse(string text)
        {
            var presses = new List<Press>();
            var keystrokes = new List<PlayerKeyboard.Keystroke>();
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (PlayerKeyboard.TryParse(lines[i], i + 1, keystrokes)) continue;
                string line = lines[i];
                int comment = line.IndexOf('#');
                line = (comment >= 0 ? line.Substring(0, comment) : line).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                Match m = Line.Match(line);
                if (!m.Success)
                {
                    throw new FormatException("line " + (i + 1) + ": expected '<seconds|frame>f <action> [= <value>] [for <seconds>]', got '" + line + "'");
                }
                var press = new Press { Action = m.Groups["action"].Value };
                if (ReInput.mapping.GetAction(press.Action) == null && !UnmappedElements.TryGetValue(press.Action, out press.Element))
                {
                    throw new FormatException("line " + (i + 1) + ": unknown action '" + press.Action + "'");
                }
                if (press.Element < 0 && !ReInput.mapping.DefaultGamepadMap().ContainsAction(ReInput.mapping.ActionId(press.Action)))
                {
                    throw new FormatException("line " + (i + 1) + ": no gamepad button or stick drives '" + press.Action + "'");
                }
                float when = float.Parse(m.Groups["when"].Value, CultureInfo.InvariantCulture);
                if (m.Groups["frame"].Success) press.Frame = (int)when;
                else press.Seconds = when;
                if (m.Groups["value"].Success) press.Value = float.Parse(m.Groups["value"].Value, CultureInfo.InvariantCulture);
                if (m.Groups["hold"].Success) press.Hold = float.Parse(m.Groups["hold"].Value, CultureInfo.InvariantCulture);
                presses.Add(press);
            }
            var file = new PlayerInputFile(presses);
            file.keystrokes.AddRange(keystrokes);
            return file;
        }

        /// <summary>Connects the pad to player 0 when the setting names a file; a file that cannot be read or parsed connects nothing.</summary>
        internal static void ConnectFromEnvironment()
        {
            string path = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            PlayerInputFile file;
            try
            {
                file = Parse(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                Debug.LogError("[PlayerInput] " + EnvironmentVariable + "=" + path + " refused: " + e.Message);
                return;
            }
            Joystick pad = ReInput.controllers.ConnectJoystick("Gamepad (" + Path.GetFileName(path) + ")");
            pad.script = file;
            file.inputSystemPad = InputSystem.AddDevice<Gamepad>(pad.name);
            ReInput.players.GetPlayer(0).controllers.AddController(pad, true);
            Debug.Log("[PlayerInput] gamepad for Player0 plays " + file.presses.Count + " presses from " + path);
            PlayerKeyboard.Connect(file.keystrokes, path);
        }

        /// <summary>Writes the elements of the pad for this frame: each action pressed now presses the element that the gamepad's layout binds to it.</summary>
        internal void Play(Joystick pad, int frame, float now)
        {
            if (layout == null)
            {
                layout = ReInput.mapping.DefaultGamepadMap();
            }
            for (int element = 0; element < Joystick.ElementCount; element++)
            {
                values[element] = 0f;
            }
            foreach (Press press in presses)
            {
                if (press.startedAt < 0f && (press.Frame >= 0 ? frame >= press.Frame : now >= press.Seconds))
                {
                    press.startedAt = now;
                }
                if (press.startedAt < 0f || now >= press.startedAt + press.Hold)
                {
                    continue;
                }
                if (announced.Add(press))
                {
                    Debug.Log("[PlayerInput] " + press.Action + (press.Value != 1f ? " = " + press.Value.ToString(CultureInfo.InvariantCulture) : string.Empty)
                        + " at " + now.ToString("F2", CultureInfo.InvariantCulture) + "s frame " + frame);
                }
                if (press.Element >= 0)
                {
                    values[press.Element] = press.Value;
                }
                foreach (ActionElementMap element in layout.ElementMapsWithAction(ReInput.mapping.ActionId(press.Action)))
                {
                    if (element.elementType == ControllerElementType.Axis) values[element.elementIdentifierId] = press.Value;
                    else if (element.axisContribution == Pole.Negative ? press.Value < 0f : press.Value > 0f) values[element.elementIdentifierId] = 1f;
                }
            }
            var state = new GamepadState();
            foreach (KeyValuePair<int, float> value in values)
            {
                pad.Write(value.Key, value.Value);
                if (InputSystemButtons.TryGetValue(value.Key, out GamepadButton button)) state.WithButton(button, value.Value != 0f);
            }
            if (inputSystemPad != null)
            {
                values.TryGetValue(0, out state.leftStick.x);
                values.TryGetValue(1, out state.leftStick.y);
                values.TryGetValue(2, out state.rightStick.x);
                values.TryGetValue(3, out state.rightStick.y);
                InputSystem.QueueStateEvent(inputSystemPad, state);
            }
        }
    }
}
