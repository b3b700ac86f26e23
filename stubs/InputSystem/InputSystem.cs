// Stand-in for the Unity Input System: no device is connected but the person's gamepad and keyboard (SOLVEDEX_PLAYER_INPUT); devices the game adds take the states it queues, seen from the next frame on.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices,
            ResetAndDisableAllDevices,
            IgnoreFocus,
        }

        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();
        private static int nextDeviceId = 1;
        private static InputSettings settingsObject;

        public static InputSettings settings
        {
            get { return settingsObject ?? (settingsObject = ScriptableObject.CreateInstance<InputSettings>()); }
            set { settingsObject = value; }
        }

        public static ReadOnlyArray<InputDevice> devicesArray => new ReadOnlyArray<InputDevice>(devices.ToArray());
        public static ReadOnlyArray<InputDevice> devices_ => devicesArray;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        internal static IEnumerable<T> All<T>() where T : InputDevice
        {
            foreach (InputDevice d in devices)
            {
                if (d is T t) yield return t;
            }
        }

        /// <summary>The device of the type used or added last.</summary>
        internal static T Current<T>() where T : InputDevice
        {
            T current = null;
            foreach (InputDevice d in devices)
            {
                if (d is T t && (current == null || t.lastMadeCurrent >= current.lastMadeCurrent)) current = t;
            }
            return current;
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.Setup(nextDeviceId++, string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name);
            devices.Add(device);
            device.added = true;
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !devices.Remove(device)) return;
            device.added = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>The state is applied at the next frame, as the engine's input update does.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException("Device '" + device.name + "' has not been added");
            device.Queue(state);
        }

        /// <summary>A state seen from this frame on, as one set by the input update that starts the frame.</summary>
        internal static void QueueStateForThisFrame(InputDevice device, IInputStateTypeInfo state)
        {
            device.Queue(state, Time.frameCount - 1);
        }

        public static InputDevice GetDeviceById(int deviceId)
        {
            return devices.Find(d => d.deviceId == deviceId);
        }

        public static void EnableDevice(InputDevice device) { if (device != null) device.enabled = true; }
        public static void DisableDevice(InputDevice device) { if (device != null) device.enabled = false; }
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName => name;
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public string layout { get; internal set; }

        public override string ToString()
        {
            return layout + ":" + path;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public abstract TValue ReadValueFromPreviousFrame();
    }

    /// <summary>A device: its controls are slots of one state array, frozen at the start of each frame.</summary>
    public class InputDevice : InputControl
    {
        private readonly List<float> raw = new List<float>();
        private float[] visible = new float[0];
        private float[] previous = new float[0];
        private readonly List<(int Frame, IInputStateTypeInfo State)> queued = new List<(int, IInputStateTypeInfo)>();
        private int syncedFrame = -1;
        private static int currentCounter;

        internal int lastMadeCurrent;

        public int deviceId { get; private set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public bool wasUpdatedThisFrame { get; private set; }
        public double lastUpdateTime { get; private set; }

        internal void Setup(int id, string deviceName)
        {
            deviceId = id;
            name = deviceName;
            layout = GetType().Name;
            device = this;
        }

        public void MakeCurrent()
        {
            lastMadeCurrent = ++currentCounter;
        }

        internal int Slot()
        {
            raw.Add(0f);
            return raw.Count - 1;
        }

        internal void Write(int slot, float value)
        {
            raw[slot] = value;
        }

        internal void Queue(IInputStateTypeInfo state)
        {
            queued.Add((Time.frameCount, state));
        }

        internal void Queue(IInputStateTypeInfo state, int frame)
        {
            queued.Add((frame, state));
        }

        /// <summary>Applies a queued state to the controls; devices override this for their state struct.</summary>
        internal virtual void Apply(IInputStateTypeInfo state) { }

        private void Sync()
        {
            int frame = Time.frameCount;
            if (frame == syncedFrame)
            {
                return;
            }
            int from = syncedFrame < 0 || frame - syncedFrame > 2 ? frame - 1 : syncedFrame;
            wasUpdatedThisFrame = false;
            for (int f = from + 1; f <= frame; f++)
            {
                bool updated = false;
                for (int i = 0; i < queued.Count;)
                {
                    if (queued[i].Frame < f || f == frame && from + 1 == frame && queued[i].Frame < frame)
                    {
                        Apply(queued[i].State);
                        queued.RemoveAt(i);
                        updated = true;
                        continue;
                    }
                    i++;
                }
                previous = visible;
                visible = raw.ToArray();
                wasUpdatedThisFrame = updated && f == frame;
                if (updated)
                {
                    lastUpdateTime = Time.realtimeSinceStartup;
                    MakeCurrent();
                }
            }
            syncedFrame = frame;
        }

        internal float Value(int slot)
        {
            Sync();
            return enabled && slot < visible.Length ? visible[slot] : 0f;
        }

        internal float PreviousValue(int slot)
        {
            Sync();
            return enabled && slot < previous.Length ? previous[slot] : 0f;
        }

        protected ButtonControl Button(string controlName)
        {
            return new ButtonControl(this, controlName, Slot());
        }

        protected AxisControl Axis(string controlName)
        {
            return new AxisControl(this, controlName, Slot());
        }
    }

    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary,
    }

    public class Gamepad : InputDevice
    {
        private readonly Dictionary<GamepadButton, ButtonControl> buttons = new Dictionary<GamepadButton, ButtonControl>();

        public Gamepad()
        {
            dpad = new DpadControl(this, "dpad");
            leftStick = new StickControl(this, "leftStick");
            rightStick = new StickControl(this, "rightStick");
            buttons[GamepadButton.DpadUp] = dpad.up;
            buttons[GamepadButton.DpadDown] = dpad.down;
            buttons[GamepadButton.DpadLeft] = dpad.left;
            buttons[GamepadButton.DpadRight] = dpad.right;
            buttons[GamepadButton.North] = buttonNorth = Button("buttonNorth");
            buttons[GamepadButton.East] = buttonEast = Button("buttonEast");
            buttons[GamepadButton.South] = buttonSouth = Button("buttonSouth");
            buttons[GamepadButton.West] = buttonWest = Button("buttonWest");
            buttons[GamepadButton.LeftStick] = leftStickButton = Button("leftStickPress");
            buttons[GamepadButton.RightStick] = rightStickButton = Button("rightStickPress");
            buttons[GamepadButton.LeftShoulder] = leftShoulder = Button("leftShoulder");
            buttons[GamepadButton.RightShoulder] = rightShoulder = Button("rightShoulder");
            buttons[GamepadButton.Start] = startButton = Button("start");
            buttons[GamepadButton.Select] = selectButton = Button("select");
            buttons[GamepadButton.LeftTrigger] = leftTrigger = Button("leftTrigger");
            buttons[GamepadButton.RightTrigger] = rightTrigger = Button("rightTrigger");
        }

        public static Gamepad current => InputSystem.Current<Gamepad>();
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(new List<Gamepad>(InputSystem.All<Gamepad>()).ToArray());

        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;

        public ButtonControl this[GamepadButton button] => buttons[button];

        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }

        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            lowFrequencyMotorSpeed = lowFrequency;
            highFrequencyMotorSpeed = highFrequency;
        }

        public void PauseHaptics() { }
        public void ResumeHaptics() { }
        public void ResetHaptics() { SetMotorSpeeds(0f, 0f); }

        internal override void Apply(IInputStateTypeInfo state)
        {
            if (!(state is GamepadState s)) return;
            foreach (KeyValuePair<GamepadButton, ButtonControl> pair in buttons)
            {
                if (pair.Key == GamepadButton.LeftTrigger || pair.Key == GamepadButton.RightTrigger) continue;
                pair.Value.Set(s.IsPressed(pair.Key) ? 1f : 0f);
            }
            leftTrigger.Set(Math.Max(s.leftTrigger, s.IsPressed(GamepadButton.LeftTrigger) ? 1f : 0f));
            rightTrigger.Set(Math.Max(s.rightTrigger, s.IsPressed(GamepadButton.RightTrigger) ? 1f : 0f));
            leftStick.Set(s.leftStick);
            rightStick.Set(s.rightStick);
        }
    }

    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = new Vector2Control(this, "position");
            delta = new Vector2Control(this, "delta");
            press = Button("press");
        }

        public static Pointer current => InputSystem.Current<Pointer>();

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = Button("leftButton");
            rightButton = Button("rightButton");
            middleButton = Button("middleButton");
            scroll = new Vector2Control(this, "scroll");
        }

        public static new Mouse current => InputSystem.Current<Mouse>();

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control scroll { get; }

        public void WarpCursorPosition(Vector2 position) { }
    }

    public class Touchscreen : Pointer
    {
        public Touchscreen()
        {
            primaryTouch = new TouchControl(this, "primaryTouch");
        }

        public static new Touchscreen current => InputSystem.Current<Touchscreen>();

        public TouchControl primaryTouch { get; }
    }

    public partial class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None) keys[key] = new KeyControl(this, key, Slot());
            }
            shiftKey = new AnyKeyControl(this, "shift", this[Key.LeftShift], this[Key.RightShift]);
            ctrlKey = new AnyKeyControl(this, "ctrl", this[Key.LeftCtrl], this[Key.RightCtrl]);
            altKey = new AnyKeyControl(this, "alt", this[Key.LeftAlt], this[Key.RightAlt]);
            anyKey = new AnyKeyControl(this, "anyKey", new List<KeyControl>(keys.Values).ToArray());
        }

        public static Keyboard current => InputSystem.Current<Keyboard>();

        public KeyControl this[Key key] => keys[key];
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl anyKey { get; }

        public event Action<char> onTextInput;

        internal override void Apply(IInputStateTypeInfo state)
        {
            if (!(state is KeyboardState s)) return;
            foreach (KeyValuePair<Key, KeyControl> pair in keys)
            {
                pair.Value.Set(s.IsKeyDown(pair.Key) ? 1f : 0f);
            }
        }

        internal void RaiseText(char c)
        {
            onTextInput?.Invoke(c);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal readonly int slot;

        internal ButtonControl(InputDevice device, string controlName, int slot)
        {
            this.device = device;
            parent = device;
            name = controlName;
            layout = "Button";
            this.slot = slot;
        }

        internal virtual void Set(float value)
        {
            device.Write(slot, value);
        }

        public override float ReadValue() { return device.Value(slot); }
        public override float ReadValueFromPreviousFrame() { return device.PreviousValue(slot); }

        public float pressPoint => 0.5f;
        public virtual bool isPressed => ReadValue() >= pressPoint;
        public virtual bool wasPressedThisFrame => isPressed && ReadValueFromPreviousFrame() < pressPoint;
        public virtual bool wasReleasedThisFrame => !isPressed && ReadValueFromPreviousFrame() >= pressPoint;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, Key key, int slot) : base(device, key.ToString(), slot)
        {
            keyCode = key;
            layout = "Key";
        }

        public Key keyCode { get; }
    }

    /// <summary>Pressed while any of its keys is.</summary>
    public class AnyKeyControl : ButtonControl
    {
        private readonly ButtonControl[] keys;

        internal AnyKeyControl(InputDevice device, string controlName, params ButtonControl[] keys) : base(device, controlName, -1)
        {
            this.keys = keys;
        }

        internal override void Set(float value) { }

        public override float ReadValue()
        {
            foreach (ButtonControl k in keys) if (k.isPressed) return 1f;
            return 0f;
        }

        public override float ReadValueFromPreviousFrame()
        {
            foreach (ButtonControl k in keys) if (k.ReadValueFromPreviousFrame() >= 0.5f) return 1f;
            return 0f;
        }
    }

    public class AxisControl : InputControl<float>
    {
        internal readonly int slot;

        internal AxisControl(InputDevice device, string controlName, int slot)
        {
            this.device = device;
            parent = device;
            name = controlName;
            layout = "Axis";
            this.slot = slot;
        }

        internal void Set(float value) { device.Write(slot, value); }
        public override float ReadValue() { return device.Value(slot); }
        public override float ReadValueFromPreviousFrame() { return device.PreviousValue(slot); }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(InputDevice device, string controlName)
        {
            this.device = device;
            parent = device;
            name = controlName;
            layout = "Vector2";
            x = new AxisControl(device, controlName + "/x", device.Slot());
            y = new AxisControl(device, controlName + "/y", device.Slot());
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        internal void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
        }

        public override Vector2 ReadValue() { return new Vector2(x.ReadValue(), y.ReadValue()); }
        public override Vector2 ReadValueFromPreviousFrame() { return new Vector2(x.ReadValueFromPreviousFrame(), y.ReadValueFromPreviousFrame()); }
    }

    /// <summary>A stick, with its four directions as buttons (pressed past half way).</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(InputDevice device, string controlName) : base(device, controlName)
        {
            up = new DirectionButton(this, controlName + "/up", v => v.y);
            down = new DirectionButton(this, controlName + "/down", v => -v.y);
            left = new DirectionButton(this, controlName + "/left", v => -v.x);
            right = new DirectionButton(this, controlName + "/right", v => v.x);
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }

    /// <summary>The d-pad: four buttons, read together as a vector.</summary>
    public class DpadControl : Vector2Control
    {
        internal DpadControl(InputDevice device, string controlName) : base(device, controlName)
        {
            up = new ButtonControl(device, controlName + "/up", device.Slot());
            down = new ButtonControl(device, controlName + "/down", device.Slot());
            left = new ButtonControl(device, controlName + "/left", device.Slot());
            right = new ButtonControl(device, controlName + "/right", device.Slot());
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public override Vector2 ReadValue()
        {
            return new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        }
    }

    /// <summary>One finger of a touchscreen: whether it presses, and where.</summary>
    public class TouchControl : InputControl<Vector2>
    {
        internal TouchControl(InputDevice device, string controlName)
        {
            this.device = device;
            parent = device;
            name = controlName;
            layout = "Touch";
            press = new ButtonControl(device, controlName + "/press", device.Slot());
            position = new Vector2Control(device, controlName + "/position");
            delta = new Vector2Control(device, controlName + "/delta");
        }

        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public override Vector2 ReadValue() { return position.ReadValue(); }
        public override Vector2 ReadValueFromPreviousFrame() { return position.ReadValueFromPreviousFrame(); }
    }

    internal sealed class DirectionButton : ButtonControl
    {
        private readonly Vector2Control stick;
        private readonly Func<Vector2, float> along;

        internal DirectionButton(Vector2Control stick, string controlName, Func<Vector2, float> along) : base(stick.device, controlName, -1)
        {
            this.stick = stick;
            this.along = along;
        }

        internal override void Set(float value) { }
        public override float ReadValue() { return Math.Max(0f, along(stick.ReadValue())); }
        public override float ReadValueFromPreviousFrame() { return Math.Max(0f, along(stick.ReadValueFromPreviousFrame())); }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    public enum GamepadButton
    {
        DpadUp = 0,
        DpadDown = 1,
        DpadLeft = 2,
        DpadRight = 3,
        North = 4,
        East = 5,
        South = 6,
        West = 7,
        LeftStick = 8,
        RightStick = 9,
        LeftShoulder = 10,
        RightShoulder = 11,
        Start = 12,
        Select = 13,
        LeftTrigger = 32,
        RightTrigger = 33,
        X = West,
        Y = North,
        A = South,
        B = East,
        Cross = South,
        Square = West,
        Triangle = North,
        Circle = East,
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public FourCC format => new FourCC('G', 'P', 'A', 'D');

        public GamepadState(params GamepadButton[] buttons) : this()
        {
            foreach (GamepadButton b in buttons) WithButton(b);
        }

        /// <summary>Sets the button in this state and returns it.</summary>
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            ulong bit = 1UL << (int)button;
            if ((int)button >= 32)
            {
                if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
                else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
                return this;
            }
            if (value) buttons |= (uint)bit;
            else buttons &= ~(uint)bit;
            return this;
        }

        internal bool IsPressed(GamepadButton button)
        {
            if (button == GamepadButton.LeftTrigger) return leftTrigger >= 0.5f;
            if (button == GamepadButton.RightTrigger) return rightTrigger >= 0.5f;
            return (buttons & (1u << (int)button)) != 0;
        }
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        private readonly HashSet<Key> pressed;

        public KeyboardState(params Key[] pressedKeys)
        {
            pressed = new HashSet<Key>(pressedKeys ?? new Key[0]);
        }

        public FourCC format => new FourCC('K', 'E', 'Y', 'S');

        public bool IsKeyDown(Key key)
        {
            return pressed != null && pressed.Contains(key);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC
    {
        private readonly int code;

        public FourCC(char a, char b, char c, char d)
        {
            code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public override string ToString()
        {
            return new string(new[] { (char)(code >> 24), (char)((code >> 16) & 0xff), (char)((code >> 8) & 0xff), (char)(code & 0xff) });
        }
    }

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array ?? new TValue[0];
        }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            return ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public TValue[] ToArray()
        {
            return (TValue[])(array ?? new TValue[0]).Clone();
        }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() { enabled = true; }
        public static void Disable() { enabled = false; }
    }

    /// <summary>A finger on a touchscreen; no touchscreen is connected, so there are none.</summary>
    public struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(new Touch[0]);

        public int touchId { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
        public Vector2 startScreenPosition { get; internal set; }
        public Vector2 delta { get; internal set; }
        public TouchPhase phase { get; internal set; }
        public int tapCount { get; internal set; }
        public bool isInProgress => phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
        public double startTime { get; internal set; }
        public double time { get; internal set; }
    }
}
