using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>On-screen floating joystick: appears under the thumb in the zone and outputs a normalized vector.</summary>
    public sealed class TouchJoystick : MonoBehaviour
    {
        // Tailles converties par MiseEnPageTactile.Unites.
        static float BaseSize => MiseEnPageTactile.Unites(15f);    // socle visible
        static float KnobSize => MiseEnPageTactile.Unites(6.5f);   // pastille
        static float MaxRadius => MiseEnPageTactile.Unites(7.5f);  // débattement de la pastille

        /// <summary>
        /// Passed to StickFlottant.Valeur together with MaxRadius.
        /// </summary>
        const float DeadZone = 0.12f;
        /// <summary>Direction du stick, zéro au repos.</summary>
        public Vector2 Value { get; private set; }

        RectTransform _zone;
        RectTransform _base;
        RectTransform _knob;
        /// <summary>
        /// Stick centre in the zone's local space. It moves while the finger drags.
        /// </summary>
        Vector2 _center;

        /// <summary>pointerId capturé. `NoPointer` = repos.</summary>
        const int NoPointer = int.MinValue;
        int _pointerId = NoPointer;
        Camera _uiCamera;

        /// <summary>Côté miroir (gaucher) : choisit où le socle se pose au repos.</summary>
        public bool Miroir { get; set; }

        /// <summary>True if this joystick currently owns the pointer (HUD uses this to decide who takes each finger).</summary>
        public bool IsTracking => _pointerId != NoPointer;
        /// <summary>Is this pointer held by the stick (by id).</summary>
        public bool Owns(int pointerId) => _pointerId == pointerId;
        /// <summary>The pointer this stick owns (NoPointer when idle).</summary>
        public int TrackedPointerId => _pointerId;
        // Socle et pastille tels que le calcul les pose : l'éditeur de disposition s'en sert.
        public RectTransform Socle => _base;
        public RectTransform Pastille => _knob;
        public float DiametreDuSocle => BaseSize;
        public float DiametreDeLaPastille => KnobSize;

        static RectTransform NewRect(string name, Transform parent, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Centre pivot and anchors measure anchoredPosition from the parent's centre, so a
            // knob at zero sits in the middle of the base.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            return rt;
        }

        public void PoserLeRepos()
        {
            // While the stick is held the base stays under the thumb. The rest position applies
            // only when idle.
            if (IsTracking || _zone == null || _base == null) return;
            var repos = GeometrieTactile.ReposDansLaZone(_zone.rect, Miroir);
            // Writes only on a real change: a squared threshold of 0.0001 means a move of more
            // than 0.01 units.
            if ((_base.anchoredPosition - repos).sqrMagnitude > 0.0001f) _base.anchoredPosition = repos;
            if (_knob != null && _knob.anchoredPosition != Vector2.zero) _knob.anchoredPosition = Vector2.zero;
        }
        // ---- HUD interface ----

        /// <summary>Attaches the stick to its zone RectTransform.</summary>
        public static TouchJoystick Attach(RectTransform zone)
        {
            // The component goes on the zone itself, and the base and knob are created beneath it.
            var go = zone.gameObject;
            var js = go.AddComponent<TouchJoystick>();
            js.Init(zone);
            return js;
        }

        public void SetUICamera(Camera cam) => _uiCamera = cam;

        void Init(RectTransform zone)
        {
            _zone = zone;
            _base = NewRect("JoyBase", zone, BaseSize);
            // The knob is a child of the base, so it moves with the base and is positioned from
            // the base's centre.
            _knob = NewRect("JoyKnob", _base, KnobSize);
            PoserLeRepos();
        }

        /// <summary>Whether the screen point falls inside the joystick zone.</summary>
        public bool Contains(Vector2 screenPos)
            => RectTransformUtility.RectangleContainsScreenPoint(_zone, screenPos, _uiCamera);

        /// <summary>HUD decided a finger should control this joystick: base moves to the press point.</summary>
        public void Capture(int pointerId, Vector2 screenPos)
        {
            if (IsTracking) return;
            _pointerId = pointerId;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_zone, screenPos, _uiCamera, out var local))
            {
                // The centre starts exactly under the press, so the first value is zero.
                _center = local;
                _base.anchoredPosition = local;
                _knob.anchoredPosition = Vector2.zero;
                Value = Vector2.zero;
            }
        }

        /// <summary>HUD polling: while the same finger is displaced, refresh value + knob; the base follows.</summary>
        public void Poll(int pointerId, Vector2 screenPos)
        {
            if (pointerId != _pointerId) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_zone, screenPos, _uiCamera, out var local))
            {
                // The centre is updated before delta is taken, so delta is measured from the new
                // centre.
                _center = StickFlottant.Suivre(_center, local, MaxRadius);
                _base.anchoredPosition = _center;
                var delta = local - _center;
                // The knob is kept within MaxRadius on screen even when the finger goes farther.
                _knob.anchoredPosition = Vector2.ClampMagnitude(delta, MaxRadius);
                Value = StickFlottant.Valeur(delta, MaxRadius, DeadZone);
            }
        }

        /// <summary>Releases the stick if this pointer owns it.</summary>
        public void Release(int pointerId)
        {
            if (pointerId != _pointerId) return;
            ForceRelease();
        }

        /// <summary>Releases regardless of the pointer and returns to the neutral state.</summary>
        public void ForceRelease()
        {
            _pointerId = NoPointer;
            // The value returns to zero on release, so no stale direction is read after the finger
            // lifts.
            Value = Vector2.zero;
            if (_knob != null) _knob.anchoredPosition = Vector2.zero;
            PoserLeRepos();   // socle remis au repos
        }
    }
}
