// Stand-in for the person's keyboard: the keyboard lines of the SOLVEDEX_PLAYER_INPUT file type texts and press keys, seen by the Input System (key states, text input), the focused input field and Rewired's keyboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.LowLevel;
using InputKeyboard = UnityEngine.InputSystem.Keyboard;

namespace Rewired
{
    /// <summary>
    /// A keyboard line of the input file: <c>&lt;when&gt; type "&lt;text&gt;"</c> types the text, one character
    /// every other frame (<c>\"</c> and <c>\\</c> stand for a quote and a backslash); <c>&lt;when&gt; key
    /// &lt;Key&gt;[+&lt;Key&gt;…] [x &lt;count&gt; | for &lt;seconds&gt;]</c> presses the keys together (Input System
    /// key names: <c>Enter</c>, <c>Escape</c>, <c>Backspace</c>, <c>Tab</c>, <c>LeftShift</c>, <c>W</c>,
    /// <c>Digit1</c>, <c>UpArrow</c>…) for 0.1 s unless <c>for</c> says, or <c>count</c> times, every other
    /// frame (a held key goes down once). A key that writes a character types it as well,
    /// unless Ctrl, Alt or Meta is held. Each frame the keyboard's input update sets the key states, then
    /// sends the typed characters to <c>Keyboard.onTextInput</c>; the focused input field takes them in
    /// its own update.
    /// </summary>
    public sealed class PlayerKeyboard
    {
        private const float DefaultHold = 0.1f;

        private static readonly Regex Line = new Regex(
            @"^\s*(?<when>\d+(\.\d+)?)(?<frame>f)?\s+(?<verb>type|key)\b\s*(?<rest>.*)$", RegexOptions.CultureInvariant);

        private static readonly Regex KeysLine = new Regex(
            @"^(?<keys>[A-Za-z0-9]+(\s*\+\s*[A-Za-z0-9]+)*)(\s+x\s*(?<count>\d+)|\s+for\s+(?<hold>\d+(\.\d+)?))?$", RegexOptions.CultureInvariant);

        /// <summary>The characters of a US layout and their keys, without and with Shift.</summary>
        private const string Plain = "abcdefghijklmnopqrstuvwxyz0123456789 -=[]\\;',./`";
        private const string Shifted = "ABCDEFGHIJKLMNOPQRSTUVWXYZ)!@#$%^&*( _+{}|:\"<>?~";
        private static readonly Key[] CharacterKeys = BuildCharacterKeys();

        /// <summary>Input System key names that Rewired's KeyCode spells otherwise.</summary>
        private static readonly Dictionary<Key, KeyCode> Renamed = new Dictionary<Key, KeyCode>
        {
            { Key.Enter, KeyCode.Return }, { Key.LeftCtrl, KeyCode.LeftControl }, { Key.RightCtrl, KeyCode.RightControl },
            { Key.LeftMeta, KeyCode.LeftCommand }, { Key.RightMeta, KeyCode.RightCommand }, { Key.Backquote, KeyCode.BackQuote },
            { Key.ContextMenu, KeyCode.Menu }, { Key.NumLock, KeyCode.Numlock }, { Key.PrintScreen, KeyCode.Print },
        };

        public sealed class Keystroke
        {
            public float Seconds = -1f;
            public int Frame = -1;
            /// <summary>The text typed, or null for a key press.</summary>
            public string Text;
            /// <summary>The keys pressed together, or null for a typed text.</summary>
            public Key[] Keys;
            public float Hold = DefaultHold;
            /// <summary>How many times the keys are pressed, every other frame.</summary>
            public int Count = 1;
            internal int startedFrame = -1;
            internal float startedAt = -1f;
        }

        /// <summary>A key that went down this frame, and the character it typed (0 for none).</summary>
        internal struct Typed
        {
            public Key Key;
            public char Character;
        }

        private static PlayerKeyboard current;
        private static readonly List<Typed> None = new List<Typed>();

        private readonly List<Keystroke> keystrokes;
        private readonly InputKeyboard device;
        private readonly List<Typed> typed = new List<Typed>();
        private readonly HashSet<Key> down = new HashSet<Key>();
        /// <summary>The keys of the last state queued: a state is queued when they change.</summary>
        private readonly HashSet<Key> queued = new HashSet<Key>();
        private readonly HashSet<Key> swallowed = new HashSet<Key>();
        private readonly List<int> written = new List<int>();
        private int playedFrame = -1;

        private PlayerKeyboard(List<Keystroke> keystrokes, string name)
        {
            this.keystrokes = keystrokes;
            device = InputSystem.AddDevice<InputKeyboard>(name);
        }

        /// <summary>
        /// Reads a keyboard line into the list; false when the line is not one (a pad line). A keyboard
        /// line that cannot be read is an error with its line number.
        /// </summary>
        internal static bool TryParse(string line, int number, List<Keystroke> into)
        {
            Match m = Line.Match(line);
            if (!m.Success)
            {
                return false;
            }
            var stroke = new Keystroke();
            float when = float.Parse(m.Groups["when"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["frame"].Success) stroke.Frame = (int)when;
            else stroke.Seconds = when;
            string rest = m.Groups["rest"].Value;
            if (m.Groups["verb"].Value == "type")
            {
                stroke.Text = Quoted(rest, number);
            }
            else
            {
                int comment = rest.IndexOf('#');
                Match k = KeysLine.Match((comment >= 0 ? rest.Substring(0, comment) : rest).Trim());
                if (!k.Success)
                {
                    throw new FormatException("line " + number + ": expected 'key <Key>[+<Key>...] [x <count> | for <seconds>]', got '" + line.Trim() + "'");
                }
                string[] names = k.Groups["keys"].Value.Split('+');
                stroke.Keys = new Key[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    if (!Enum.TryParse(names[i].Trim(), true, out stroke.Keys[i]) || stroke.Keys[i] == Key.None || int.TryParse(names[i], out _))
                    {
                        throw new FormatException("line " + number + ": unknown key '" + names[i].Trim() + "'");
                    }
                }
                if (k.Groups["hold"].Success) stroke.Hold = float.Parse(k.Groups["hold"].Value, CultureInfo.InvariantCulture);
                if (k.Groups["count"].Success) stroke.Count = int.Parse(k.Groups["count"].Value, CultureInfo.InvariantCulture);
            }
            into.Add(stroke);
            return true;
        }

        /// <summary>The text between double quotes, then nothing but a comment.</summary>
        private static string Quoted(string rest, int number)
        {
            var text = new StringBuilder();
            int i = 0;
            if (rest.Length > 0 && rest[0] == '"')
            {
                for (i = 1; i < rest.Length && rest[i] != '"'; i++)
                {
                    if (rest[i] == '\\' && i + 1 < rest.Length) i++;
                    text.Append(rest[i]);
                }
            }
            string after = i < rest.Length ? rest.Substring(i + 1).Trim() : null;
            if (rest.Length == 0 || rest[0] != '"' || after == null || (after.Length > 0 && after[0] != '#'))
            {
                throw new FormatException("line " + number + ": expected 'type \"<text>\"', got 'type " + rest + "'");
            }
            return text.ToString();
        }

        /// <summary>Connects the person's keyboard, which plays the keystrokes; with none, nothing is connected.</summary>
        public static PlayerKeyboard Connect(IList<Keystroke> keystrokes, string source)
        {
            if (keystrokes == null || keystrokes.Count == 0)
            {
                return null;
            }
            current?.Disconnect();
            current = new PlayerKeyboard(new List<Keystroke>(keystrokes), "Keyboard (" + source + ")");
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; root.subSystemList != null && i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.EarlyUpdate)) continue;
                var steps = new List<PlayerLoopSystem>(root.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
                steps.Insert(0, new PlayerLoopSystem { type = typeof(PlayerKeyboard), updateDelegate = InputUpdate });
                root.subSystemList[i].subSystemList = steps.ToArray();
            }
            PlayerLoop.SetPlayerLoop(root);
            Debug.Log("[PlayerInput] keyboard plays " + keystrokes.Count + " keystrokes from " + source);
            return current;
        }

        /// <summary>Takes the keyboard away: its input update leaves the player loop and its keys are released.</summary>
        public void Disconnect()
        {
            if (current != this) return;
            current = null;
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; root.subSystemList != null && i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].subSystemList == null) continue;
                root.subSystemList[i].subSystemList = Array.FindAll(root.subSystemList[i].subSystemList, s => s.type != typeof(PlayerKeyboard));
            }
            PlayerLoop.SetPlayerLoop(root);
            foreach (int code in written) ReInput.controllers.Keyboard.Write(code, 0f);
            written.Clear();
            InputSystem.RemoveDevice(device);
        }

        /// <summary>The keys that went down this frame with their characters, for the focused input field.</summary>
        internal static IList<Typed> TypedThisFrame()
        {
            return current != null && current.playedFrame == Time.frameCount ? current.typed : None;
        }

        /// <summary>The keyboard's input update, early in each frame.</summary>
        private static void InputUpdate()
        {
            current?.Play(Time.frameCount, Time.unscaledTime);
        }

        private void Play(int frame, float now)
        {
            if (frame == playedFrame) return;
            playedFrame = frame;
            typed.Clear();
            down.Clear();
            foreach (Keystroke stroke in keystrokes)
            {
                if (stroke.startedFrame < 0 && (stroke.Frame >= 0 ? frame >= stroke.Frame : now >= stroke.Seconds))
                {
                    stroke.startedFrame = frame;
                    stroke.startedAt = now;
                    Debug.Log("[PlayerInput] " + (stroke.Text != null ? "type \"" + stroke.Text + "\"" : "key " + string.Join("+", stroke.Keys) + (stroke.Count > 1 ? " x " + stroke.Count : string.Empty))
                        + " at " + now.ToString("F2", CultureInfo.InvariantCulture) + "s frame " + frame);
                }
                if (stroke.startedFrame < 0) continue;
                if (stroke.Text != null)
                {
                    int step = frame - stroke.startedFrame;
                    if (step % 2 == 0 && step / 2 < stroke.Text.Length) Type(stroke.Text[step / 2]);
                    continue;
                }
                bool first = frame == stroke.startedFrame;
                if (stroke.Count > 1)
                {
                    int step = frame - stroke.startedFrame;
                    first = step % 2 == 0 && step / 2 < stroke.Count;
                    if (!first) continue;
                }
                else if (!first && now >= stroke.startedAt + stroke.Hold) continue;
                foreach (Key key in stroke.Keys) down.Add(key);
                if (first) Press(stroke.Keys);
            }
            // A key that goes down while text is typed belongs to the text: it drives no Rewired action until it is released.
            Rewired.Keyboard rewired = ReInput.controllers.Keyboard;
            swallowed.IntersectWith(down);
            if (rewired.DrivesNoAction)
            {
                foreach (Key key in down) if (!queued.Contains(key)) swallowed.Add(key);
            }
            if (!down.SetEquals(queued))
            {
                queued.Clear();
                queued.UnionWith(down);
                InputSystem.QueueStateForThisFrame(device, new KeyboardState(new List<Key>(down).ToArray()));
            }
            foreach (int code in written) rewired.Write(code, 0f);
            written.Clear();
            foreach (Key key in down)
            {
                if (swallowed.Contains(key)) continue;
                int code = (int)CodeOf(key);
                rewired.Write(code, 1f);
                written.Add(code);
            }
            foreach (Typed t in typed)
            {
                if (t.Character != 0) device.RaiseText(t.Character);
            }
        }

        private void Type(char c)
        {
            int plain = Plain.IndexOf(c);
            int shifted = plain < 0 ? Shifted.IndexOf(c) : -1;
            Key key = plain >= 0 ? CharacterKeys[plain] : shifted >= 0 ? CharacterKeys[shifted] : Key.None;
            if (key != Key.None) down.Add(key);
            if (shifted >= 0) down.Add(Key.LeftShift);
            typed.Add(new Typed { Key = key, Character = c });
        }

        private void Press(Key[] keys)
        {
            bool shift = Array.Exists(keys, k => k == Key.LeftShift || k == Key.RightShift);
            bool command = Array.Exists(keys, k => IsModifier(k) && k != Key.LeftShift && k != Key.RightShift);
            foreach (Key key in keys)
            {
                if (IsModifier(key)) continue;
                int at = Array.IndexOf(CharacterKeys, key);
                char c = command || at < 0 ? '\0' : (shift ? Shifted : Plain)[at];
                typed.Add(new Typed { Key = key, Character = c });
            }
        }

        private static bool IsModifier(Key key)
        {
            return key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftMeta || key == Key.RightMeta;
        }

        /// <summary>Rewired's key code of an Input System key.</summary>
        internal static KeyCode CodeOf(Key key)
        {
            if (Renamed.TryGetValue(key, out KeyCode renamed)) return renamed;
            string name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal)) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad", StringComparison.Ordinal)) name = "Keypad" + name.Substring(6);
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }

        private static Key[] BuildCharacterKeys()
        {
            var keys = new List<Key>();
            for (Key k = Key.A; k <= Key.Z; k++) keys.Add(k);
            keys.Add(Key.Digit0);
            for (Key k = Key.Digit1; k <= Key.Digit9; k++) keys.Add(k);
            keys.AddRange(new[] { Key.Space, Key.Minus, Key.Equals, Key.LeftBracket, Key.RightBracket, Key.Backslash, Key.Semicolon, Key.Quote, Key.Comma, Key.Period, Key.Slash, Key.Backquote });
            return keys.ToArray();
        }
    }
}
