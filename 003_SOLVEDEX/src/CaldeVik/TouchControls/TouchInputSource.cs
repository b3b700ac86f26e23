/*
 * Turns the current pointer input into a list of TouchSample values with three phases: Began, Held
 * and Ended. When a touchscreen exists, only its enhanced touches are reported. Otherwise the
 * mouse's left button stands in as a single finger with id MousePointerId. The returned list is
 * one static buffer cleared on every call, so a caller must finish reading it before calling
 * again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace CaldeVik.TouchControls
{
    /// <summary>Un doigt, présenté au reste du sous-système indépendamment de la plateforme.</summary>
    public readonly struct TouchSample
    {
        /// <summary>
        /// Id is the Input System touchId, or MousePointerId for the mouse.
        /// </summary>
        public readonly int Id;
        public readonly Vector2 ScreenPos;
        public readonly TouchPhase2 Phase;

        public TouchSample(int id, Vector2 screenPos, TouchPhase2 phase)
        {
            Id = id;
            ScreenPos = screenPos;
            Phase = phase;
        }
    }

    public static class TouchInputSource
    {
        /// <summary>Sans écran tactile, la souris est présentée comme un doigt (index ‑1).</summary>
        public const int MousePointerId = -1;

        static bool _enhancedTouchEnabled;
        static bool _mouseEndPending;
        /// <summary>
        /// Returned directly by GetActiveTouches, so each call overwrites what the previous caller
        /// received.
        /// </summary>
        static readonly List<TouchSample> _buffer = new List<TouchSample>(16);

        public static IReadOnlyList<TouchSample> GetActiveTouches()
        {
            _buffer.Clear();

            var touchScreen = UnityEngine.InputSystem.Touchscreen.current;
            if (touchScreen != null)
            {
                // Activé une seule fois, et seulement quand un écran tactile existe.
                if (!_enhancedTouchEnabled)
                {
                    EnhancedTouchSupport.Enable();
                    _enhancedTouchEnabled = true;
                }

                var touches = Touch.activeTouches;
                for (int i = 0; i < touches.Count; i++)
                {
                    var t = touches[i];
                    // Moved and Stationary both become Held, and Canceled is treated like Ended so
                    // a cancelled finger still releases; any other phase adds no sample.
                    switch (t.phase)
                    {
                        case UnityEngine.InputSystem.TouchPhase.Began:
                            _buffer.Add(new TouchSample(t.touchId, t.screenPosition, TouchPhase2.Began));
                            break;
                        case UnityEngine.InputSystem.TouchPhase.Moved:
                        case UnityEngine.InputSystem.TouchPhase.Stationary:
                            _buffer.Add(new TouchSample(t.touchId, t.screenPosition, TouchPhase2.Held));
                            break;
                        case UnityEngine.InputSystem.TouchPhase.Ended:
                        case UnityEngine.InputSystem.TouchPhase.Canceled:
                            _buffer.Add(new TouchSample(t.touchId, t.screenPosition, TouchPhase2.Ended));
                            break;
                    }
                }
                // Returning here means the mouse is ignored whenever a touchscreen is present,
                // even with no finger down.
                return _buffer;
            }

            var mouse = Mouse.current;
            if (mouse != null)
            {
                var pos = mouse.position.ReadValue();
                // Press and release can land in the same frame: otherwise the tap is
                // lost entirely. Emit the release on the NEXT poll.
                if (_mouseEndPending)
                {
                    _mouseEndPending = false;
                    // During that next poll no press or release is read; only the pending Ended is
                    // emitted.
                    _buffer.Add(new TouchSample(MousePointerId, pos, TouchPhase2.Ended));
                }
                else
                {
                    bool pressed = mouse.leftButton.wasPressedThisFrame;
                    bool releasedNow = mouse.leftButton.wasReleasedThisFrame;
                    if (pressed)
                    {
                        _buffer.Add(new TouchSample(MousePointerId, pos, TouchPhase2.Began));
                        // Example: a press and release in frame N give Began in frame N and, on
                        // the next call, Ended at that call's mouse position.
                        if (releasedNow) _mouseEndPending = true;
                    }
                    else if (releasedNow)
                    {
                        _buffer.Add(new TouchSample(MousePointerId, pos, TouchPhase2.Ended));
                    }
                    else if (mouse.leftButton.isPressed)
                    {
                        // Held is emitted only while the button stays down after the frame in
                        // which it was pressed.
                        _buffer.Add(new TouchSample(MousePointerId, pos, TouchPhase2.Held));
                    }
                }
            }
            // Empty when no mouse exists or the button is idle.
            return _buffer;
        }
    }
}
