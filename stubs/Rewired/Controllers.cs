// Stand-in for Rewired: controllers. No device is connected but the scripted gamepad and keyboard of SOLVEDEX_PLAYER_INPUT; a virtual joystick holds the values the game writes, seen from the next frame on.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public abstract class Controller
    {
        private readonly float[] raw;
        private float[] visible;
        private float[] previous;
        private float[] pressedSince;
        private int snapshotFrame = -1;
        private float snapshotTime;
        private float previousSnapshotTime;

        /// <summary>The presses a scripted gamepad plays; null for the others.</summary>
        internal PlayerInputFile script;

        protected Controller(int id, string name, ControllerType type, int elementCount)
        {
            this.id = id;
            this.name = name;
            this.type = type;
            raw = new float[elementCount];
            visible = new float[elementCount];
            previous = new float[elementCount];
            pressedSince = new float[elementCount];
        }

        public int id { get; }
        public string name { get; }
        public string hardwareName => name;
        public ControllerType type { get; }
        public bool enabled { get; set; } = true;
        public bool isConnected { get; internal set; } = true;
        public Guid hardwareTypeGuid { get; internal set; } = Guid.Empty;
        public Guid deviceInstanceGuid { get; } = Guid.NewGuid();
        public int elementCount => raw.Length;

        internal void Write(int element, float value)
        {
            if (element >= 0 && element < raw.Length)
            {
                raw[element] = value;
            }
        }

        /// <summary>At the first read of a frame, the values written so far become the frame's values.</summary>
        private void Sync()
        {
            int frame = Time.frameCount;
            if (frame == snapshotFrame)
            {
                return;
            }
            snapshotFrame = frame;
            if (script != null && this is Joystick pad)
            {
                script.Play(pad, frame, Time.unscaledTime);
            }
            previousSnapshotTime = snapshotTime;
            snapshotTime = Time.unscaledTime;
            float[] swap = previous;
            previous = visible;
            visible = swap;
            Array.Copy(raw, visible, raw.Length);
            for (int i = 0; i < visible.Length; i++)
            {
                if (visible[i] != 0f && previous[i] == 0f)
                {
                    pressedSince[i] = snapshotTime;
                }
            }
        }

        internal float Value(int element)
        {
            Sync();
            return element >= 0 && element < visible.Length ? visible[element] : 0f;
        }

        internal float PreviousValue(int element)
        {
            Sync();
            return element >= 0 && element < previous.Length ? previous[element] : 0f;
        }

        /// <summary>True on the frame the element has been held for <paramref name="holdTime"/> seconds.</summary>
        internal bool HeldCrossed(int element, float holdTime)
        {
            Sync();
            if (element < 0 || element >= visible.Length || visible[element] == 0f) return false;
            float since = pressedSince[element];
            return since <= snapshotTime - holdTime && (previous[element] == 0f || since > previousSnapshotTime - holdTime);
        }

        public bool GetButton(int index) { return enabled && Value(index) != 0f; }
        public bool GetButtonDown(int index) { return enabled && Value(index) != 0f && PreviousValue(index) == 0f; }
        public bool GetButtonUp(int index) { return enabled && Value(index) == 0f && PreviousValue(index) != 0f; }
        public float GetAxis(int index) { return enabled ? Value(index) : 0f; }

        public bool GetAnyButton()
        {
            for (int i = 0; i < elementCount; i++)
            {
                if (GetButton(i)) return true;
            }
            return false;
        }

        public bool GetAnyButtonDown()
        {
            for (int i = 0; i < elementCount; i++)
            {
                if (GetButtonDown(i)) return true;
            }
            return false;
        }
    }

    /// <summary>The keyboard: one element per key code, pressed by the person's keyboard stand-in (SOLVEDEX_PLAYER_INPUT).</summary>
    public sealed class Keyboard : Controller
    {
        /// <summary>Elements: the key codes (below the mouse and joystick buttons' codes).</summary>
        private const int KeyCount = (int)KeyCode.Mouse0;

        internal Keyboard() : base(0, "Keyboard", ControllerType.Keyboard, KeyCount) { }

        /// <summary>Asked whether a text field has the keyboard; keys then drive no action.</summary>
        public static Func<bool> TextInputFocusProbe;

        /// <summary>While text is typed (a focused text field, or a text capture), keys drive no action.</summary>
        internal bool DrivesNoAction => isCapturingTextInput || (TextInputFocusProbe != null && TextInputFocusProbe());

        public string GetKeyDisplayName(KeyCode keyCode)
        {
            return keyCode.ToString();
        }

        public bool GetKey(KeyCode keyCode) { return GetButton((int)keyCode); }
        public bool GetKeyDown(KeyCode keyCode) { return GetButtonDown((int)keyCode); }
        public bool GetKeyUp(KeyCode keyCode) { return GetButtonUp((int)keyCode); }

        public bool GetModifierKey(ModifierKey modifierKey)
        {
            switch (modifierKey)
            {
                case ModifierKey.Control: return GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl);
                case ModifierKey.Alt: return GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) || GetKey(KeyCode.AltGr);
                case ModifierKey.Shift: return GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
                case ModifierKey.Command: return GetKey(KeyCode.LeftCommand) || GetKey(KeyCode.RightCommand) || GetKey(KeyCode.LeftWindows) || GetKey(KeyCode.RightWindows);
                default: return false;
            }
        }

        /// <summary>The first key (in key code order) that went down this frame.</summary>
        public ControllerPollingInfo PollForFirstKeyDown() { return Poll(GetKeyDown); }

        /// <summary>The first key (in key code order) held this frame.</summary>
        public ControllerPollingInfo PollForFirstKey() { return Poll(GetKey); }

        private ControllerPollingInfo Poll(Func<KeyCode, bool> pressed)
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || (int)key >= KeyCount || !pressed(key)) continue;
                return new ControllerPollingInfo
                {
                    success = true, controllerId = id, controllerType = ControllerType.Keyboard, elementIdentifierId = (int)key,
                    elementIdentifierName = key.ToString(), keyboardKey = key, elementType = ControllerElementType.Button,
                };
            }
            return default(ControllerPollingInfo);
        }

        public bool isCapturingTextInput { get; private set; }
        public void BeginTextInputCapture() { isCapturingTextInput = true; }
        public void EndTextInputCapture() { isCapturingTextInput = false; }
    }

    public enum ModifierKey
    {
        None,
        Control,
        Alt,
        Shift,
        Command,
    }

    public struct ControllerPollingInfo
    {
        public bool success { get; internal set; }
        public int controllerId { get; internal set; }
        public ControllerType controllerType { get; internal set; }
        public int elementIdentifierId { get; internal set; }
        public string elementIdentifierName { get; internal set; }
        public KeyCode keyboardKey { get; internal set; }
        public Pole axisPole { get; internal set; }
        public ControllerElementType elementType { get; internal set; }
    }

    public sealed class Mouse : Controller
    {
        internal Mouse() : base(0, "Mouse", ControllerType.Mouse, 0) { }
    }

    /// <summary>A joystick; the ones the game creates are virtual and take their values from SetAxisValue/SetButtonValue.</summary>
    public sealed class Joystick : Controller
    {
        /// <summary>Elements of Rewired's gamepad layout that a virtual joystick has.</summary>
        internal const int ElementCount = 23;

        private readonly float[] motors = new float[2];

        internal Joystick(int id, string name) : base(id, name, ControllerType.Joystick, ElementCount) { }

        public bool isVirtual { get; internal set; }
        public int templateCount => 0;
        public IControllerTemplate[] Templates => new IControllerTemplate[0];

        /// <summary>The right stick (elements 2 and 3 of the gamepad layout).</summary>
        public Vector2 GetSecondaryStick()
        {
            return new Vector2(GetAxis(2), GetAxis(3));
        }
        public string layout => "Gamepad";
        public bool supportsVibration => !isVirtual;
        public int vibrationMotorCount => supportsVibration ? motors.Length : 0;

        public void SetAxisValue(int elementIndex, float value)
        {
            Write(elementIndex, Mathf.Clamp(value, -1f, 1f));
        }

        public void SetButtonValue(int elementIndex, bool value)
        {
            Write(elementIndex, value ? 1f : 0f);
        }

        public void SetVibration(int motorIndex, float motorLevel)
        {
            if (motorIndex >= 0 && motorIndex < motors.Length) motors[motorIndex] = Mathf.Clamp01(motorLevel);
        }

        public void SetVibration(int motorIndex, float motorLevel, float duration)
        {
            SetVibration(motorIndex, motorLevel);
        }

        public void SetVibration(float leftMotorLevel, float rightMotorLevel)
        {
            SetVibration(0, leftMotorLevel);
            SetVibration(1, rightMotorLevel);
        }

        public float GetVibration(int motorIndex)
        {
            return motorIndex >= 0 && motorIndex < motors.Length ? motors[motorIndex] : 0f;
        }

        public void StopVibration()
        {
            motors[0] = 0f;
            motors[1] = 0f;
        }
    }
}
