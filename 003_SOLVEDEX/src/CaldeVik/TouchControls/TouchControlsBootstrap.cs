/*
 * Starts touch controls on mobile platforms, or when ForceEnable is set, by creating a persistent
 * object once the first scene has loaded. That object waits for Rewired, then attaches a virtual
 * joystick to player TargetPlayerId and builds the TouchOverlay. Each frame, Update copies the
 * overlay's stick and button state into the joystick elements. While the layout is being edited or
 * the overlay is hidden, Update forces every element to zero instead. Visibility is recomputed
 * every frame from the physical joystick count, the local player's binding, the game state and the
 * open menu.
 */
using System.Collections;
using UnityEngine;
using Rewired;
using Device = UnityEngine.Device;

namespace CaldeVik.TouchControls
{
    /// <summary>Game side: build the floating joystick + actions HUD and inject it into Rewired.</summary>
    public sealed class TouchControlsBootstrap : MonoBehaviour
    {
        /// <summary>Element indices of the virtual joystick.</summary>
        public const int ELEM_STICK_X = 0;
        public const int ELEM_STICK_Y = 1;
        public const int ELEM_DASH = 4;
        public const int ELEM_BACK = 5;
        public const int ELEM_SWIPE = 7;   // Melee
        public const int ELEM_THROW = 8;
        public const int ELEM_START = 15;

        /// <summary>
        /// The same id selects the Rewired player that receives the virtual joystick and is matched
        /// against RewiredController.rewiredID when looking for the local human player.
        /// </summary>
        public const int TargetPlayerId = 0;

        /// <summary>Forces the touch controls on non-mobile platforms (testing).</summary>
        public static bool ForceEnable = false;

        Rewired.Player _player;
        Joystick _vj;
        TouchOverlay _overlay;
        // Short-press helper feeding the Start button.
        readonly AppuiCourtTactile _pauseCourte = new AppuiCourtTactile();
        /// <summary>
        /// Set only after the virtual joystick has been added to the player; Update stays idle
        /// until it is true.
        /// </summary>
        bool _controllerAssigned;
        // Hidden until the first auto-hide check decides otherwise.
        bool _overlayVisible;
        int _lastPhysicalJoysticks = -1;

        /// <summary>
        /// Every button element the joystick drives, so ZeroElements can release them all; the two
        /// stick axes are zeroed separately.
        /// </summary>
        static readonly int[] ButtonElements = { ELEM_DASH, ELEM_BACK, ELEM_SWIPE, ELEM_THROW, ELEM_START };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // ForceEnable is only read here, and Init runs once per application start, so the flag
            // must be set before the first scene finishes loading to have any effect.
            if (!ShouldEnable()) return;
            var go = new GameObject("~TouchControlsBootstrap");
            // Kept across scene loads so the joystick and overlay survive scene changes.
            DontDestroyOnLoad(go);
            go.AddComponent<TouchControlsBootstrap>();
        }

        static bool ShouldEnable()
        {
            return Device.Application.isMobilePlatform || ForceEnable;
        }

        void Start() => StartCoroutine(SetupWhenReady());

        IEnumerator SetupWhenReady()
        {
            // Counts down in unscaled time, so the one-time warning fires after about 15 real
            // seconds even if the time scale is zero; the loop itself keeps waiting with no limit.
            float warnAfter = 15f;
            bool warned = false;
            while (!ReInput.isReady)
            {
                warnAfter -= Time.unscaledDeltaTime;
                if (!warned && warnAfter <= 0f)
                {
                    warned = true;
                    Debug.LogWarning("[TouchControls] ReInput not ready after 15s; still waiting (slow load?).");
                }
                yield return null;
            }

            _player = ReInput.players.GetPlayer(TargetPlayerId);
            // Without the target player there is nothing to drive, so the bootstrap destroys its
            // own object and never builds the overlay.
            if (_player == null)
            {
                Debug.LogError("[TouchControls] Player " + TargetPlayerId + " not found; aborting.");
                Destroy(gameObject);
                yield break;
            }

            // If joystick creation fails, _controllerAssigned stays false and Update returns early
            // on every later frame.
            AssignVirtualJoystick();
            BuildOverlay();
        }

        void AssignVirtualJoystick()
        {
            if (_controllerAssigned && _vj != null) return;

            _vj = ReInput.controllers.CreateVirtualJoystick();
            if (_vj == null)
            {
                Debug.LogError("[TouchControls] CreateVirtualJoystick() returned null; touch input disabled.");
                return;
            }
            _player.controllers.AddController(_vj, true);
            _controllerAssigned = true;
            Debug.Log("[TouchControls] Virtual joystick assigned to Player" + TargetPlayerId + ".");
        }

        void BuildOverlay()
        {
            if (_overlay != null) return;
            _overlay = TouchOverlay.Create(transform);
        }

        void Update()
        {
            if (!_controllerAssigned || _vj == null || _overlay == null) return;
            // En édition de la disposition, rien ne part vers le jeu.
            if (_overlay.EnEdition) { _pauseCourte.Annuler(); ZeroElements(); return; }
            UpdateAutoHide();
            if (!_overlayVisible)
            {
                _pauseCourte.Annuler();   // pas de pause fantôme à la réouverture
                ZeroElements();
                return;
            }

            // Rewired sees the overlay only through these elements: the axes take the stick values
            // directly, and Dash, Melee and Throw mirror the pressed flags frame by frame.
            _vj.SetAxisValue(ELEM_STICK_X, _overlay.StickX);
            _vj.SetAxisValue(ELEM_STICK_Y, _overlay.StickY);
            _vj.SetButtonValue(ELEM_DASH,  _overlay.DashPressed);
            _vj.SetButtonValue(ELEM_SWIPE, _overlay.MeleePressed);
            _vj.SetButtonValue(ELEM_THROW, _overlay.ThrowPressed);
            // Start goes through the short-press helper fed with unscaled delta time, so its
            // timing still advances when Time.timeScale is zero.
            _vj.SetButtonValue(ELEM_START, _pauseCourte.Avancer(_overlay.StartPressed, Time.unscaledDeltaTime));
            _vj.SetButtonValue(ELEM_BACK,  false);
        }

        void ZeroElements()
        {
            _vj.SetAxisValue(ELEM_STICK_X, 0f);
            _vj.SetAxisValue(ELEM_STICK_Y, 0f);
            for (int i = 0; i < ButtonElements.Length; i++)
                _vj.SetButtonValue(ButtonElements[i], false);
        }

        void UpdateAutoHide()
        {
            // Count physical joysticks (skip virtual / touch one we just added).
            int physical = 0;
            // Any joystick flagged isVirtual is skipped, so the one this class added never counts
            // as a physical controller.
            var joysticks = _player.controllers.Joysticks;
            if (joysticks != null)
            {
                for (int i = 0; i < joysticks.Count; i++)
                {
                    var joy = joysticks[i];
                    if (joy != null && !joy.isVirtual) physical++;
                }
            }

            // Scene/game-state signals folded into the overlay's visibility policy.
            ReadMatchSignals(out var state, out bool menuOpen, out bool menuIsRoundTitles);
            bool show = VisibiliteTactile.DoitMontrer(
                physical > 0, IsLocalPlayerInMatch(), state, menuOpen, menuIsRoundTitles);
            // SetVisible is called only when the decision changes; because _overlayVisible starts
            // false, a first decision of hidden calls nothing.
            if (show != _overlayVisible)
            {
                _overlayVisible = show;
                _overlay.SetVisible(show);
                Debug.Log("[TouchControls] Overlay " + (show ? "shown" : "hidden") + " (physical joysticks=" + physical + " state=" + state + " menuOpen=" + menuOpen + ").");
            }
            else if (physical != _lastPhysicalJoysticks && _lastPhysicalJoysticks >= 0)
            {
                Debug.Log("[TouchControls] Physical joysticks=" + physical + " (overlay " + (show ? "shown" : "hidden") + ").");
            }
            _lastPhysicalJoysticks = physical;
        }

        /// <summary>Scene/match fact reads: no GameManager yet (boot) reads as
        /// WaitingForPlayers; no UIManager reads as no menu open.</summary>
        static void ReadMatchSignals(out GameManager.GameState state,
                                     out bool menuOpen, out bool menuIsRoundTitles)
        {
            state = Singleton<GameManager>.InstanceExists
                ? Singleton<GameManager>.Instance.gameState
                : GameManager.GameState.WaitingForPlayers;

            var menu = Singleton<UIManager>.InstanceExists
                ? Singleton<UIManager>.Instance.GetCurrentMenu()
                : null;
            menuOpen = menu != null;
            menuIsRoundTitles = menu != null && menu.MenuID == UIMenuBase.MenuType.RoundTitles;
        }

        /// <summary>
        /// Looks for a human player whose RewiredController is active, enabled and bound to
        /// TargetPlayerId; unlike the lookup in SignauxDuJoueurTactile, a disabled controller does
        /// not count.
        /// </summary>
        static bool IsLocalPlayerInMatch()
        {
            if (!Singleton<GameManager>.InstanceExists) return false;
            var players = Singleton<GameManager>.Instance.players;
            if (players == null) return false;

            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.playerType != PlayerType.Human) continue;
                var controller = p.GetComponent<RewiredController>();
                if (controller != null && controller.isActiveAndEnabled && controller.rewiredID == TargetPlayerId)
                    return true;
            }
            return false;
        }

        void OnDestroy()
        {
        }
    }
}
