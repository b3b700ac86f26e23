using UnityEngine;
using UnityEngine.UI;

namespace CaldeVik.TouchControls
{
    /// <summary>
    /// Action button backed by a circular RectTransform.
    /// Behaviour:
    /// - Tap-only by default: pressed follows whether the capturing finger is currently inside the zone.
    /// - Dragging outside releases, unless KeepOnDrag is set.
    /// - Press position is always recorded so KeepOnDrag can recover it on release.
    /// </summary>
    public sealed class TouchActionButton : MonoBehaviour
    {
        /// <summary>
        /// Sentinel meaning no finger, distinct from the mouse pointer id -1.
        /// </summary>
        const int NoPointer = int.MinValue;

        RectTransform _rt;
        Camera _uiCamera;
        int _pointerId = NoPointer;
        public bool Pressed { get; private set; }
        /// <summary>True: stay pressed outside the circle and record the release position.</summary>
        public bool KeepOnDrag { get; set; }
        /// <summary>Screen coords of press-down (used as KeepOnDrag direction origin).</summary>
        public Vector2 PressScreenPos { get; private set; }
        public Vector2 CurrentScreenPos { get; private set; }

        public bool IsTracking => _pointerId != NoPointer;
        /// <summary>The action belongs to this pointer (by id only).</summary>
        public bool Owns(int pointerId) => _pointerId == pointerId;
        public int TrackedPointerId => _pointerId;
        public RectTransform Rect => _rt;
        /// <summary>Interaction diameter.</summary>
        public float Diametre { get; private set; }
        /// <summary>Visual button diameter: design keeps the interaction area larger than the button sprite.</summary>
        public float DiametreVisible { get; private set; }

        public static TouchActionButton Attach(RectTransform parent, string name,
                                               Vector2 anchor, Vector2 anchoredPos, float size)
            => Attach(parent, name, anchor, anchoredPos, size, size);

        public static TouchActionButton Attach(RectTransform parent, string name,
                                               Vector2 anchor, Vector2 anchoredPos, float size, float visibleSize)
        {
            var go = new GameObject("TouchBtn_" + name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            // false keeps the local values, so the anchors, size and position set below are in the
            // parent's space.
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = anchoredPos;
            var btn = go.AddComponent<TouchActionButton>();
            btn._rt = rt;
            btn.Diametre = size;
            // The visible size never exceeds the interaction footprint.
            btn.DiametreVisible = Mathf.Min(visibleSize, size);
            return btn;
        }

        public void SetUICamera(Camera cam) => _uiCamera = cam;

        public bool Contains(Vector2 screenPos)
        {
            if (_rt == null) return false;
            // A point that cannot be converted into the rect's plane counts as outside.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, screenPos, _uiCamera, out var local))
                return false;
            var r = _rt.rect;
            // The hit area is the circle inscribed in the rect, so the corners do not count. In a
            // 100x100 rect, a point 50 units from the centre is inside and one at 51 is not.
            var radius = Mathf.Min(r.width, r.height) * 0.5f;
            return (local - r.center).sqrMagnitude <= radius * radius;
        }

        /// <summary>HUD claims the finger just detected inside this circle.</summary>
        public void Capture(int pointerId)
        {
            // A tracked button cannot be taken by another finger. The first capture holds until
            // release.
            if (IsTracking) return;
            _pointerId = pointerId;
            Pressed = true;
        }

        public void Capture(int pointerId, Vector2 screenPos)
        {
            if (IsTracking) return;
            // Positions are set before Capture, so they are already valid once Pressed becomes
            // true.
            PressScreenPos = screenPos;
            CurrentScreenPos = screenPos;
            Capture(pointerId);
        }

        public void Poll(int pointerId, Vector2 screenPos)
        {
            // Fingers other than the capturing one are ignored.
            if (pointerId != _pointerId) return;
            CurrentScreenPos = screenPos;
            // KeepOnDrag (knob): keep pressed until finger-up even outside; else release on exit.
            if (!KeepOnDrag && !Contains(screenPos)) ForceRelease();
        }

        public void Release(int pointerId)
        {
            if (pointerId != _pointerId) return;
            ForceRelease();
        }

        public void Release(int pointerId, Vector2 screenPos)
        {
            if (pointerId != _pointerId) return;
            // Without KeepOnDrag, CurrentScreenPos keeps the position from the last Poll.
            if (KeepOnDrag) CurrentScreenPos = screenPos;
            ForceRelease();
        }

        /// <summary>
        /// Clears the capture whichever finger held it. PressScreenPos and CurrentScreenPos keep
        /// their last values.
        /// </summary>
        public void ForceRelease()
        {
            _pointerId = NoPointer;
            Pressed = false;
        }
    }
}
