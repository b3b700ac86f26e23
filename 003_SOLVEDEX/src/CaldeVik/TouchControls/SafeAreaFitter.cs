using UnityEngine;
using Screen = UnityEngine.Device.Screen;

namespace CaldeVik.TouchControls {
    /// <summary>
    /// Cale son <see cref="RectTransform"/> sur la safe area de l'écran
    /// (encoches, barre d'accueil, coins arrondis). À attacher sur un panel
    /// qui doit rester visible où l'appareil rogne les bords.
    /// </summary>
    public sealed class SafeAreaFitter : MonoBehaviour {
        private RectTransform _rt;
        private Rect _lastSafe;
        private Vector2Int _lastScreen;

        private void Awake() {
            _rt = (RectTransform)transform;
            Apply();
        }

        private void Update() {
            if (Screen.safeArea != _lastSafe
                || Screen.width != _lastScreen.x
                || Screen.height != _lastScreen.y) {
                Apply();
            }
        }

        /// <summary>
        /// Copie la safe area dans les ancres du <see cref="RectTransform"/>.
        /// </summary>
        private void Apply() {
            // The last values are stored before the size check, so a zero-sized screen is not
            // retried every frame until something changes.
            _lastSafe = Screen.safeArea;
            _lastScreen = new Vector2Int(Screen.width, Screen.height);
            if (Screen.width <= 0 || Screen.height <= 0) {
                return;
            }
            Rect s = Screen.safeArea;
            // Example: on a screen 1000 pixels wide with safe area xMin 40 and xMax 960, the
            // anchors are 0.04 and 0.96.
            var ancreMin = new Vector2(s.xMin / Screen.width, s.yMin / Screen.height);
            var ancreMax = new Vector2(s.xMax / Screen.width, s.yMax / Screen.height);
            _rt.anchorMin = ancreMin;
            _rt.anchorMax = ancreMax;
            // Zero offsets make the rect match its anchors exactly, with no margin.
            _rt.offsetMin = Vector2.zero;
            _rt.offsetMax = Vector2.zero;
        }
    }
}
