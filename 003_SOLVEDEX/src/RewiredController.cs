/*
 * Each frame, Update turns this seat's Rewired actions into movement, dash, attack, throw, wave
 * and aim values on the sibling PlayerInput. For a keyboard seat whose map is in the mouse
 * category, it also reads the mouse through the Input System. Mouse aim engages on a click and
 * locks the cursor. Only one instance may hold that lock, tracked in a static owner field. While
 * engaged, a reticle child object follows a relative offset. Losing focus, pausing, disabling or
 * destroying the component releases the mouse and arms a press-then-release gate before clicks
 * count again. Separate methods drive joystick vibration, including a coroutine that runs each pad
 * in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using Joystick = Rewired.Joystick;
using Mouse = UnityEngine.InputSystem.Mouse;

public class RewiredController : MonoBehaviour
{
    /// <summary>
    /// Instance that currently owns the cursor lock. SetMouseCapture claims it only when it is
    /// null, so at most one instance locks the cursor at a time.
    /// </summary>
    private static RewiredController mouseCursorController;

    private int _rewiredID;
    /// <summary>
    /// The setter re-fetches rewiredPlayer. Update, vibration and the stick scan dereference
    /// rewiredPlayer without a null check, so this must be set before the first frame.
    /// </summary>
    public int rewiredID
    {
        get { return _rewiredID;  }
        set {
            _rewiredID = value;
            rewiredPlayer = ReInput.players.GetPlayer(_rewiredID);
        }
    }
    public Rewired.Player rewiredPlayer;
    private PlayerInput playerInput;
    private Player playerActor;
    private IEnumerator vibrationRoutine;

    /// <summary>
    /// Keyboard maps in this category mark a seat as mouse-played and supply its movement and dash
    /// keys.
    /// </summary>
    private const int MouseKeyboardMapCategory = 4;
    private const global::UnityEngine.KeyCode MouseDashDefaultKey = global::UnityEngine.KeyCode.LeftShift;
    /// <summary>
    /// Multiplied by the mouseAimSensitivity option to give the scale passed to
    /// UpdateRelativeReticle.
    /// </summary>
    private const float MouseReticleSensitivity = 0.01f;
    private const float MouseReticleMaximumRadius = 1f;
    private const float MouseReticleDirectionDeadZone = 0.12f;
    /// <summary>
    /// Logical reticle offsets, capped at MouseReticleMaximumRadius = 1, are scaled by this value.
    /// A full-radius offset therefore sits 5 world units from the player.
    /// </summary>
    private const float MouseReticleWorldRadius = 5f;
    private RelativeReticleState mouseReticleState;
    private bool mouseReticleInitialized;
    /// <summary>
    /// Persisted right-stick aim and the joystick it came from. When the source joystick changes,
    /// the direction is zeroed so one pad's aim is not carried to another.
    /// </summary>
    private Vector2 rightStickAimDirection;
    private Joystick rightStickAimJoystick;
    /// <summary>
    /// mouseThrowWasHeld: right button held as a throw that started during this aim.
    /// mouseThrowNeedsRelease: right button held from earlier, ignored until it is let go.
    /// </summary>
    private bool mouseThrowWasHeld;
    private bool mouseThrowNeedsRelease;
    private bool mouseCaptured;
    private bool mouseAimEngaged;
    /// <summary>
    /// The recapture gate: a press must be observed and then a frame with both buttons up must
    /// follow before clicks act normally again.
    /// </summary>
    private bool mouseRecaptureNeedsRelease;
    private bool mouseRecapturePressObserved;
    private bool applicationHasFocus = true;
    private bool applicationPaused;
    /// <summary>
    /// One-shot flags so each diagnostic is logged only once per instance.
    /// </summary>
    private bool mouseSeatLogged;
    private bool mouseCursorConflictLogged;
    private bool mouseReticleFallbackLogged;
    /// <summary>
    /// Previous-frame values, with flags so the first frame never counts as an edge.
    /// </summary>
    private bool authoritativeMouseSeatStateInitialized;
    private bool wasAuthoritativeMouseSeat;
    private bool mouseActorAimStateInitialized;
    private bool wasMouseActorCanAim;
    private GameObject mouseReticle;
    private SpriteRenderer mouseReticleRenderer;
    private Texture2D mouseReticleFallbackTexture;
    private Sprite mouseReticleFallbackSprite;
    private Transform mouseReticleTemplate;

    private void Awake()
    {
        // Cached once. Update uses playerInput without a null check, so a PlayerInput component is
        // expected on this object.
        playerInput = GetComponent<PlayerInput>();
        playerActor = GetComponent<Player>();
        applicationHasFocus = Application.isFocused;
        // Starting unfocused arms the gate, so the click that focuses the window cannot attack or
        // throw.
        if (!applicationHasFocus)
        {
            ArmMouseRecaptureSuppression();
        }

        Vector2 initialDirection = ((Vector2)transform.up).normalized;
        // The reticle starts at half radius along the transform's up vector.
        mouseReticleState = new RelativeReticleState(initialDirection * 0.5f, initialDirection);
    }

    /// <summary>
    /// Runs before scene load, so the static owner is cleared even when statics survive between
    /// play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetMouseCursorController()
    {
        mouseCursorController = null;
    }

    private void Update()
    {
        // With localizationMode on, pressing action 5 while action 3 is held sets the match score
        // goal to 1.
        if (applicationHasFocus && !applicationPaused
            && Singleton<SettingsManager>.Instance.localizationMode
            && rewiredPlayer.GetButtonDown(5) && rewiredPlayer.GetButton(3))
        { Singleton<SettingsManager>.Instance.matchScoreGoal = 1; }

        UIManager ui = Singleton<UIManager>.Instance;
        GameManager gm = Singleton<GameManager>.Instance;
        UIMenuBase currentMenu = ui != null ? ui.GetCurrentMenu() : null;
        bool menuOpened = currentMenu != null;
        // A menu that PreservesGameplayMouseCapture is open but does not block input.
        bool menuBlocksInput = menuOpened && !UIManager.PreservesGameplayMouseCapture(currentMenu);
        bool appFree = applicationHasFocus && !applicationPaused;
        // Strict gate: no menu at all, and only Playing or TransitionIn. canApplyGameplayInput is
        // looser: it allows preserving menus and any state except Paused.
        bool gameplayInputActive = appFree && !menuOpened && (gm.gameState == GameManager.GameState.Playing || gm.gameState == GameManager.GameState.TransitionIn);
        NeutralizeBlockedOnlineClientInput(playerInput, gameplayInputActive,
            NetMode.PlayableOnline, NetMode.IsClient);

        bool canControlPlayer = playerActor != null && gm.players.Contains(playerActor);
        bool canApplyGameplayInput = appFree && canControlPlayer && gm.gameState != GameManager.GameState.Paused && !menuBlocksInput;
        bool independentAimEnabled = IsRightStickAimOptionEnabled;
        bool isMouseGameplaySeat = IsMouseGameplaySeat && Mouse.current != null;
        // True on a frame where the seat is a mouse seat but was not one on the previous frame.
        // The initialized flag excludes the first frame.
        bool authoritativeSeatOwnershipLost = authoritativeMouseSeatStateInitialized
            && isMouseGameplaySeat && !wasAuthoritativeMouseSeat;
        wasAuthoritativeMouseSeat = isMouseGameplaySeat;
        authoritativeMouseSeatStateInitialized = true;
        // While unfocused, mouse stays null, so every later mouse test falls through and the raw
        // delta is zero.
        bool mouseSeatCanRead = isMouseGameplaySeat && applicationHasFocus;
        Mouse mouse = mouseSeatCanRead ? Mouse.current : null;
        bool leftGuideHeld = UI2GesteConseilCombat.GaucheRetenue;
        bool rightGuideHeld = UI2GesteConseilCombat.DroiteRetenue;
        Vector2 rawMouseDelta = mouse != null
            ? mouse.delta.ReadValue()
            : Vector2.zero;
        // Snapshot taken before this frame clears the gate. On the release frame the gate clears,
        // but attack and throw still see it as suppressed and wait for the next click.
        bool mouseClickRecaptureWasSuppressed = mouseRecaptureNeedsRelease;
        bool suppressedMouseRecoveryIsPressed = canApplyGameplayInput
            && mouse != null
            && mouseRecaptureNeedsRelease
            && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
                || mouse.leftButton.wasPressedThisFrame
                || mouse.rightButton.wasPressedThisFrame);
        // Gate trace. Focus is lost, so the gate is armed. The player presses: observed becomes
        // true, and the press can engage aim but not attack. The player releases both buttons:
        // both flags clear. The next click attacks.
        if (suppressedMouseRecoveryIsPressed)
        {
            mouseRecapturePressObserved = true;
        }
        else if (canApplyGameplayInput && mouse != null
            && mouseRecaptureNeedsRelease && mouseRecapturePressObserved
            && !mouse.leftButton.isPressed && !mouse.rightButton.isPressed
            && !mouse.leftButton.wasPressedThisFrame
            && !mouse.rightButton.wasPressedThisFrame)
        {
            mouseRecaptureNeedsRelease = false;
            mouseRecapturePressObserved = false;
        }
        // An outstanding right-button hold is cleared as soon as the button is up, even outside
        // gameplay.
        if (mouse != null && mouseThrowNeedsRelease && !mouse.rightButton.isPressed)
        {
            mouseThrowNeedsRelease = false;
        }

        bool canUseMouseAimTarget = playerActor != null
            && playerActor.actorState != Actor.ActorState.Dead;
        bool mouseActorBecameDead = playerActor != null
            && playerActor.actorState == Actor.ActorState.Dead;
        bool mouseActorCanAimNow = playerActor != null
            && playerActor.actorState != Actor.ActorState.Dead;
        // True when the actor could aim last frame but cannot now, for example on death.
        bool mouseActorAimBecameAvailable = mouseActorAimStateInitialized
            && wasMouseActorCanAim && !mouseActorCanAimNow;
        wasMouseActorCanAim = mouseActorCanAimNow;
        mouseActorAimStateInitialized = true;
        bool mouseRecaptureGesturePressed = suppressedMouseRecoveryIsPressed;

        bool mouseAimMenuClick = mouseRecaptureGesturePressed;
        // A left press counts unless the left guide gesture is held. A right press counts unless
        // the right guide is held or an earlier hold still needs release. Any click is ignored
        // while the gate was armed at frame start.
        bool mouseClickRequestsAimCapture = canUseMouseAimTarget
            && !mouseClickRecaptureWasSuppressed
            && mouse != null && (
            (!leftGuideHeld
                && mouse.leftButton.wasPressedThisFrame)
            || (!rightGuideHeld
                && !mouseThrowNeedsRelease
                && mouse.rightButton.wasPressedThisFrame));
        bool mouseAimEngagementStarted = false;
        // Clears the reticle and local input but leaves mouseAimEngaged set, so the cursor stays
        // captured after death.
        if (mouseActorAimBecameAvailable && mouseAimEngaged)
        {
            SuspendGameplayAimPreservingContext();
        }
        // && binds tighter than ||. During suppression the recovery press alone engages aim, even
        // in a preserving menu.
        if (gameplayInputActive && mouseClickRequestsAimCapture
            || canApplyGameplayInput && mouseAimMenuClick)
        {
            // True only on the frame aim switches from off to on. It forces the reticle to reset
            // below.
            mouseAimEngagementStarted = !mouseAimEngaged;
            mouseAimEngaged = true;
        }
        bool captureMouse = canApplyGameplayInput && mouseSeatCanRead
            && mouseAimEngaged;
        // Engagement requires a drawable reticle. Without one the cursor is never locked.
        if (captureMouse && !EnsureMouseReticle())
        {
            Debug.LogError(
                "[CameraInput] Mouse aim engagement aborted: no visible reticle "
                + "could be created for Player" + rewiredID + ".");
            mouseAimEngaged = false;
            captureMouse = false;
        }
        // Can return false even when captureMouse is true, for example when another instance owns
        // the cursor.
        bool appliedMouseCapture = SetMouseCapture(captureMouse);
        // Mouse buttons feed gameplay only with the cursor captured, or while the actor is dead,
        // when capture is not required.
        bool mouseThrowInputAllowed = gameplayInputActive
            && mouseSeatCanRead && !mouseClickRecaptureWasSuppressed
            && (appliedMouseCapture || mouseActorBecameDead);
        // A refused capture disengages, so a later click retries instead of staying half-engaged.
        if (captureMouse && !appliedMouseCapture) { mouseAimEngaged = false; }
        // The seat stopped being readable, through focus loss or no longer being a mouse seat,
        // while aim was engaged. It releases without the full input cancel.
        if (canApplyGameplayInput && !mouseSeatCanRead && mouseAimEngaged)
        {
            ReleaseMouseOwnership(
                cancelHeldThrow: true, cancelAllLocalInput: false);
        }

        if (gameplayInputActive)
        {
            if (authoritativeSeatOwnershipLost)
            {
                playerInput.CancelLocalInputForOwnershipLoss();
            }
            // Mouse seats read movement keys straight from category-4 maps instead of Rewired axes
            // 0 and 1.
            playerInput.inputMove.x = isMouseGameplaySeat ? GetMouseKeyboardMapAxis(0) : rewiredPlayer.GetAxis(0);
            playerInput.inputMove.y = isMouseGameplaySeat ? GetMouseKeyboardMapAxis(1) : rewiredPlayer.GetAxis(1);
            // A mouse seat uses its own dash key only when no other keyboard seat binds that key.
            // Otherwise dash falls back to Rewired action 2. Example: if another seat binds
            // LeftShift, the mouse seat dashes only through action 2.
            bool mouseDashKeyIsFree = isMouseGameplaySeat
                && IsMouseDashKeyFreeOnOtherGameplayKeyboardSeats();
            playerInput.inputDash = (!isMouseGameplaySeat || !mouseDashKeyIsFree)
                && rewiredPlayer.GetButtonDown(2);
            // Mouse seats take attack and throw only from mouse buttons, OR'ed in below.
            playerInput.inputAttack = !isMouseGameplaySeat && rewiredPlayer.GetButtonDown(3);
            playerInput.inputThrow = !isMouseGameplaySeat && rewiredPlayer.GetButtonUp(4);
            playerInput.inputThrowHeld = !isMouseGameplaySeat && rewiredPlayer.GetButton(4);
            playerInput.inputWave = rewiredPlayer.GetButton(5)
                && !SOLVEDEX.Recompenses.EmotesEnPartie.RoueArmee;
            bool mouseDashKey = isMouseGameplaySeat && GetMouseKeyboardMapButtonDown(2);
            playerInput.inputDash |= mouseDashKey && mouseDashKeyIsFree;

            Vector2 mouseStickDelta = Vector2.zero;
            if (appliedMouseCapture)
            {
                // A new engagement restarts the reticle at half radius along the logical facing.
                // That frame's delta is dropped so accumulated motion does not jump it.
                bool resetMouseReticle = mouseAimEngagementStarted
                    || !mouseReticleInitialized;
                if (resetMouseReticle)
                {
                    Vector2 initialDirection = GetLogicalFacingDirection();
                    mouseReticleState = new RelativeReticleState(
                        initialDirection * 0.5f,
                        initialDirection);
                }
                // RoueTientLaVisee freezes the reticle by feeding zero delta.
                mouseStickDelta = resetMouseReticle
                    || SOLVEDEX.Recompenses.EmotesEnPartie.RoueTientLaVisee
                    ? Vector2.zero : rawMouseDelta;
                mouseReticleState = CameraInputMath.UpdateRelativeReticle(
                    mouseReticleState,
                    mouseStickDelta,
                    MouseReticleSensitivity
                        * Singleton<SettingsManager>.Instance.GameOptions.mouseAimSensitivity,
                    MouseReticleMaximumRadius,
                    MouseReticleDirectionDeadZone);
                mouseReticleInitialized = true;
            }
            if (mouseThrowInputAllowed)
            {
                Mouse currentMouse = mouse;
                // A right button held since before this aim, or while the right guide is held, is
                // ignored until it is released.
                bool heldFromBeforeThisAim = mouseThrowNeedsRelease
                    || rightGuideHeld;
                if (heldFromBeforeThisAim && !currentMouse.rightButton.isPressed)
                {
                    mouseThrowNeedsRelease = false;
                }
                bool wasHeld = mouseThrowWasHeld;
                // Throw trace. Frame 1: press, so isHeld. Frame 2: still down, so isHeld stays
                // true through wasHeld. Frame 3: release, so released emits inputThrow and the
                // held state clears. A release never seen as held emits nothing.
                bool pressedThisFrame = !heldFromBeforeThisAim
                    && currentMouse.rightButton.wasPressedThisFrame;
                bool isHeld = !heldFromBeforeThisAim
                    && currentMouse.rightButton.isPressed
                    && (wasHeld || pressedThisFrame);
                bool released = !heldFromBeforeThisAim
                    && currentMouse.rightButton.wasReleasedThisFrame && wasHeld;
                mouseThrowWasHeld = isHeld;

                // Left click adds to, and never clears, the attack value computed above.
                playerInput.inputAttack |= currentMouse.leftButton.wasPressedThisFrame
                    && !leftGuideHeld
                    && !SOLVEDEX.Recompenses.EmotesEnPartie.RoueTientLaVisee;
                playerInput.inputThrow |= released;
                playerInput.inputThrowHeld |= isHeld;
                if (!mouseSeatLogged)
                {
                    mouseSeatLogged = true;
                    Debug.Log("[CameraInput] Mouse gameplay seat=Player" + rewiredID
                        + " keyboardMapCategory=" + MouseKeyboardMapCategory);
                }
            }
            else
            {
                // Leaving the allowed state drops the hold, so a new press is needed to start a
                // throw.
                mouseThrowWasHeld = false;
            }

            Joystick physicalSecondaryStickSource;
            Vector2 currentRightStickAim = GetStrongestPhysicalSecondaryStick(out physicalSecondaryStickSource);
            // The same flag that freezes the mouse also zeroes live stick input.
            if (SOLVEDEX.Recompenses.EmotesEnPartie.RoueTientLaVisee)
            {
                currentRightStickAim = Vector2.zero;
            }
            if (!ReferenceEquals(physicalSecondaryStickSource, rightStickAimJoystick))
            {
                rightStickAimDirection = Vector2.zero;
                rightStickAimJoystick = physicalSecondaryStickSource;
            }

            float rightStickDeadZone = Singleton<SettingsManager>.Instance.GameOptions.rightStickAimDeadZone;
            // Persistence is active only when the independent-aim option is on and a physical
            // joystick is present.
            rightStickAimDirection = CameraInputMath.UpdatePersistentStickAim(
                independentAimEnabled && physicalSecondaryStickSource != null,
                rightStickAimDirection,
                currentRightStickAim,
                rightStickDeadZone);
            // While captured, the mouse reticle's direction is the fallback. Otherwise the logical
            // facing is used.
            Vector2 fallbackFacingDirection = appliedMouseCapture
                ? mouseReticleState.Direction
                : GetLogicalFacingDirection();
            SemanticAimResult selectedAim = CameraInputMath.SelectSemanticAim(
                actorCanMove: true,
                independentAimEnabled,
                isMouseGameplaySeat,
                fallbackFacingDirection,
                rightStickAimDirection,
                rightStickDeadZone,
                playerInput.inputMove,
                (Vector2)transform.up);
            CaldeVik.TouchControls.EtatDeViseeTactile viseeTactile =
                CaldeVik.TouchControls.TouchOverlay.ViseePourLeSiege(rewiredID);
            // Touch aim for this seat can replace the choice made above.
            selectedAim = CaldeVik.TouchControls.ViseeTactile.Choisir(
                selectedAim, viseeTactile);
            playerInput.inputAimIsExplicit = selectedAim.IsIndependent;
            // Non-independent aim leaves inputAim zero, so PlayerInput falls back to its own
            // facing.
            playerInput.inputAim = selectedAim.IsIndependent
                ? selectedAim.Direction : Vector2.zero;
            // Changed only when the chosen source's live input moved. For the mouse, a delta
            // magnitude above 0.01 (squared 0.0001). For the stick, magnitude past the dead zone.
            // For touch, its Changee flag.
            playerInput.inputAimChanged = selectedAim.Source == SemanticAimSource.Mouse
                    && mouseStickDelta.sqrMagnitude > 0.0001f
                || selectedAim.Source == SemanticAimSource.RightStick
                    && currentRightStickAim.magnitude > rightStickDeadZone
                || selectedAim.Source == SemanticAimSource.Touch
                    && viseeTactile.Changee;
            // Stick and touch reticles sit at unit offset along the direction. The mouse reticle
            // uses the stored relative offset.
            if (selectedAim.Source == SemanticAimSource.RightStick
                || selectedAim.Source == SemanticAimSource.Touch)
            {
                UpdateRightStickReticle(canUseMouseAimTarget, selectedAim.Direction);
            }
            else
            {
                UpdateMouseReticle(canUseMouseAimTarget && appliedMouseCapture
                    && selectedAim.Source == SemanticAimSource.Mouse);
            }
        }
        else
        {
            // This covers TransitionOut or a capture-preserving menu with aim live. Suspending
            // keeps engagement for resumption. Otherwise everything is released.
            if (canApplyGameplayInput
                && (mouseAimEngaged || rightStickAimDirection.sqrMagnitude > 0.0001f))
            {
                SuspendGameplayAimPreservingContext();
            }
            else
            {
                ReleaseMouseOwnership(cancelHeldThrow: true);
            }
        }

        // Pause and instructions also work during TransitionOut, unlike gameplay input.
        if (appFree && !menuOpened && ui != null && (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing || Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionOut || Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionIn))
        {
            if (rewiredPlayer.GetButtonShortPressDown(6))
            {
                ui.Pause(rewiredPlayer);
            }
            else if (!SOLVEDEX.Echauffement.EchauffementLocal.EnCours
                && rewiredPlayer.GetButtonShortPressDown(22))
            {
                UIMenuInstructions instructions = ui.GetMenu(UIMenuBase.MenuType.Instructions) as UIMenuInstructions;
                if (instructions != null)
                {
                    ui.PushMenu(instructions, true);
                    instructions.ShowInstructionPanels();
                }
            }
        }

        // Virtual joysticks (ex. Switch detached controller) can accumulate values beyond the normalized range.
        playerInput.inputMove = Vector2.ClampMagnitude(playerInput.inputMove, 1f);
    }

    /// <summary>
    /// Acts only on an online client whose gameplay input is inactive. It then clears held input
    /// and independent aim.
    /// </summary>
    private static void NeutralizeBlockedOnlineClientInput(PlayerInput input,
        bool gameplayInputActive, bool playableOnline, bool isClient)
    {
        if (input == null || gameplayInputActive || !playableOnline || !isClient)
        {
            return;
        }
        input.CancelLocalInputForOwnershipLoss();
        input.ClearIndependentAim();
    }

    /// <summary>
    /// A keyboard seat without joysticks whose enabled keyboard map uses
    /// category 4 plays with the mouse.
    /// </summary>
    public bool IsMouseGameplaySeat
    {
        get
        {
            if (rewiredPlayer == null || !rewiredPlayer.controllers.hasKeyboard
                || rewiredPlayer.controllers.joystickCount > 0)
            {
                return false;
            }

            // The first enabled category-4 keyboard map at index 0 makes this a mouse seat.
            foreach (ControllerMap map in rewiredPlayer.controllers.maps.GetMaps(ControllerType.Keyboard, 0))
            {
                if (map.categoryId == MouseKeyboardMapCategory && map.enabled)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Adds +1 or −1 for each held key bound to the action in enabled category-4 maps, then clamps.
    /// Opposing keys give 0. Two positive keys give 2, clamped to 1.
    /// </summary>
    private float GetMouseKeyboardMapAxis(int actionId)
    {
        float axis = 0f;
        Rewired.Keyboard keyboard = ReInput.controllers.Keyboard;
        foreach (ControllerMap map in rewiredPlayer.controllers.maps.GetMaps(ControllerType.Keyboard, 0))
        {
            if (!map.enabled || map.categoryId != MouseKeyboardMapCategory)
            {
                continue;
            }
            foreach (ActionElementMap element in map.AllMaps)
            {
                if (element.actionId != actionId || element.keyCode == global::UnityEngine.KeyCode.None)
                {
                    continue;
                }
                // GetKeyDown is also accepted, so a key pressed this frame counts.
                if (keyboard.GetKey(element.keyCode) || keyboard.GetKeyDown(element.keyCode))
                {
                    axis += element.axisContribution == Pole.Positive ? 1f : -1f;
                }
            }
        }
        return Mathf.Clamp(axis, -1f, 1f);
    }

    /// <summary>
    /// True only on the frame a bound key goes down, not while it stays held.
    /// </summary>
    private bool GetMouseKeyboardMapButtonDown(int actionId)
    {
        Rewired.Keyboard keyboard = ReInput.controllers.Keyboard;
        foreach (ControllerMap map in rewiredPlayer.controllers.maps.GetMaps(ControllerType.Keyboard, 0))
        {
            if (!map.enabled || map.categoryId != MouseKeyboardMapCategory)
            {
                continue;
            }
            foreach (ActionElementMap element in map.AllMaps)
            {
                if (element.actionId == actionId && element.keyCode != global::UnityEngine.KeyCode.None
                    && keyboard.GetKeyDown(element.keyCode))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first action-2 binding in any category-4 map, enabled or not, which may be
    /// KeyCode.None. LeftShift is the default when there is no player or no binding.
    /// </summary>
    private global::UnityEngine.KeyCode MouseDashKey
    {
        get
        {
            if (rewiredPlayer == null) { return MouseDashDefaultKey; }
            foreach (ControllerMap map in rewiredPlayer.controllers.maps.GetMaps(ControllerType.Keyboard, 0))
            {
                if (map.categoryId != MouseKeyboardMapCategory) { continue; }
                foreach (ActionElementMap element in map.AllMaps)
                {
                    if (element.actionId == 2) { return element.keyCode; }
                }
            }
            return MouseDashDefaultKey;
        }
    }

    /// <summary>
    /// PlayerInput applies a semantic movement axis to the mirrored logical
    /// gravity frame, while the avatar transform is rendered in the physical
    /// frame. Convert that physical up vector into the same logical basis that
    /// Player.playerUp uses, so first aim, mouse aim, and right-stick aim share
    /// one coordinate system on every gravity side.
    /// </summary>
    private Vector2 GetLogicalFacingDirection()
    {
        Vector2 physicalUp = ((Vector2)transform.up).normalized;
        // A zero up vector would normalize to zero, so it is replaced with the default up vector.
        if (physicalUp.sqrMagnitude <= 0.0001f) { physicalUp = Vector2.up; }
        // Reversed inputs flip the basis. Example: physical (0,1) becomes logical (0,−1).
        if (playerActor != null && playerActor.AreInputsReversed)
        {
            return -physicalUp;
        }
        return physicalUp;
    }

    private bool IsRightStickAimOptionEnabled
    {
        get
        {
            SettingsManager settings = Singleton<SettingsManager>.Instance;
            // Each link is null-checked, so a missing settings object reads as disabled.
            return settings != null && settings.GameOptions != null
                && settings.GameOptions.independentAimEnabled;
        }
    }

    public bool IsMouseAimConfigured
    {
        get { return IsMouseGameplaySeat && Mouse.current != null; }
    }

    public bool TryGetMouseDashPromptKey(out global::UnityEngine.KeyCode keyCode)
    {
        keyCode = MouseDashKey;
        // The key is reported in either case. The bool says whether the mouse seat's own dash key
        // is actually used.
        return IsMouseAimConfigured && IsMouseDashKeyFreeOnOtherGameplayKeyboardSeats();
    }

    public bool IsMouseAimEngaged
    {
        get { return IsMouseAimConfigured && mouseAimEngaged; }
    }

    public bool IsMouseAimActive
    {
        get
        {
            // Every link must hold, including owning the static cursor slot and a visible reticle.
            // Engagement alone is not enough.
            return IsMouseAimEngaged && IsMouseGameplayActorAimCapable
                && isActiveAndEnabled && applicationHasFocus && !applicationPaused && Mouse.current != null
                && mouseCaptured && ReferenceEquals(mouseCursorController, this)
                && mouseReticle != null && mouseReticle.activeInHierarchy
                && mouseReticleRenderer != null && mouseReticleRenderer.enabled;
        }
    }

    private bool IsMouseGameplayActorAimCapable
    {
        get
        {
            return playerActor != null
                && playerActor.actorState != Actor.ActorState.Dead;
        }
    }

    public bool UsesMouseAim
    {
        get { return IsMouseAimActive; }
    }

    private bool IsMouseDashKeyFreeOnOtherGameplayKeyboardSeats()
    {
        GameManager gameManager = Singleton<GameManager>.Instance;
        global::UnityEngine.KeyCode dashKey = MouseDashKey;
        // KeyCode.None counts as not free. No GameManager counts as free.
        if (dashKey == global::UnityEngine.KeyCode.None) { return false; }
        if (gameManager == null) { return true; }

        for (int index = 0; index < gameManager.players.Count; index++)
        {
            Player player = gameManager.players[index];
            RewiredController controller = player != null ? player.GetComponent<RewiredController>() : null;
            Rewired.Player other = controller != null ? controller.rewiredPlayer : null;
            if (other == null || ReferenceEquals(other, rewiredPlayer) || !other.controllers.hasKeyboard)
            {
                continue;
            }

            foreach (ControllerMap map in other.controllers.maps.GetMaps(ControllerType.Keyboard, 0))
            {
                if (!map.enabled)
                {
                    continue;
                }
                foreach (ActionElementMap element in map.AllMaps)
                {
                    // Any binding of actions 0 to 5 on another seat's enabled keyboard map to the
                    // same key makes the key taken.
                    if (element.actionId >= 0 && element.actionId <= 5
                        && element.keyCode == dashKey)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Several joysticks may be assigned to one seat; keep the strongest
    /// physical right stick and ignore Rewired's virtual controllers.
    /// </summary>
    private Vector2 GetStrongestPhysicalSecondaryStick(out Joystick sourceJoystick)
    {
        Vector2 strongest = Vector2.zero;
        sourceJoystick = null;
        foreach (Joystick joystick in rewiredPlayer.controllers.Joysticks)
        {
            if (joystick == null || joystick.isVirtual)
            {
                continue;
            }
            Vector2 candidate = joystick.GetSecondaryStick();
            if (sourceJoystick == null || candidate.sqrMagnitude > strongest.sqrMagnitude)
            {
                strongest = candidate;
                sourceJoystick = joystick;
            }
        }
        return Vector2.ClampMagnitude(strongest, 1f);
    }

    private bool EnsureMouseReticle()
    {
        // An existing reticle is reused only with a renderer that has a sprite. A partial one is
        // destroyed and rebuilt.
        if (mouseReticle != null && mouseReticleRenderer != null && mouseReticleRenderer.sprite != null)
        {
            return true;
        }
        if (mouseReticle != null)
        {
            Destroy(mouseReticle);
            mouseReticle = null;
            mouseReticleRenderer = null;
        }

        Transform template = GetMouseReticleTemplate();
        SpriteRenderer templateRenderer = template != null ? template.GetComponent<SpriteRenderer>() : null;
        if (template != null && templateRenderer != null && templateRenderer.sprite != null)
        {
            mouseReticle = Instantiate(template.gameObject, transform);
            mouseReticle.name = "MouseAimReticle";
            mouseReticleRenderer = mouseReticle.GetComponent<SpriteRenderer>();
            if (mouseReticleRenderer != null && mouseReticleRenderer.sprite != null)
            {
                // The clone is scaled to 0.75 and sorted at least at 10. Reading .material gives
                // this renderer its own material, so forcing alpha to 1 does not affect the
                // template.
                mouseReticle.transform.localScale = template.localScale * 0.75f;
                mouseReticleRenderer.enabled = true;
                mouseReticleRenderer.sortingOrder = Mathf.Max(templateRenderer.sortingOrder, 10);
                Material material = mouseReticleRenderer.material;
                if (material != null && material.HasProperty("_Color"))
                {
                    Color color = material.color;
                    color.a = 1f;
                    material.color = color;
                }
                return true;
            }
            Destroy(mouseReticle);
            mouseReticle = null;
            mouseReticleRenderer = null;
        }

        if (!mouseReticleFallbackLogged)
        {
            mouseReticleFallbackLogged = true;
            Debug.LogError(
                "[CameraInput] Appearance/AimAssistant is missing or invalid for Player"
                + rewiredID + "; using a generated runtime reticle fallback.");
        }
        // Fallback is a 17×17 point-filtered cross. Along row 8 and column 8, cells 2 to 14 are
        // filled where |offset−8| ≤ 1 (7 to 9) or ≥ 4 (2 to 4, 12 to 14). This leaves gaps at 5,
        // 6, 10 and 11.
        mouseReticleFallbackTexture = new Texture2D(17, 17, TextureFormat.RGBA32, false);
        mouseReticleFallbackTexture.name = "MouseAimReticleFallbackTexture";
        mouseReticleFallbackTexture.filterMode = FilterMode.Point;
        mouseReticleFallbackTexture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave assets are not unloaded automatically. OnDestroy destroys the last ones
        // created.
        mouseReticleFallbackTexture.hideFlags = HideFlags.HideAndDontSave;
        Color32[] pixels = new Color32[17 * 17];
        Color32 white = new Color32(255, 255, 255, 255);
        for (int offset = 2; offset <= 14; offset++)
        {
            if (Mathf.Abs(offset - 8) <= 1 || Mathf.Abs(offset - 8) >= 4)
            {
                pixels[8 * 17 + offset] = white;
                pixels[offset * 17 + 8] = white;
            }
        }
        mouseReticleFallbackTexture.SetPixels32(pixels);
        mouseReticleFallbackTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        mouseReticleFallbackSprite = Sprite.Create(
            mouseReticleFallbackTexture,
            new Rect(0f, 0f, 17f, 17f),
            new Vector2(0.5f, 0.5f),
            17f);
        mouseReticleFallbackSprite.name = "MouseAimReticleFallbackSprite";
        mouseReticleFallbackSprite.hideFlags = HideFlags.HideAndDontSave;
        mouseReticle = new GameObject("MouseAimReticleFallback");
        mouseReticle.transform.SetParent(transform, false);
        mouseReticle.transform.localScale = Vector3.one * 1.15f;
        mouseReticleRenderer = mouseReticle.AddComponent<SpriteRenderer>();
        mouseReticleRenderer.sprite = mouseReticleFallbackSprite;
        mouseReticleRenderer.sortingOrder = 100;
        return mouseReticleRenderer.sprite != null;
    }

    private Transform GetMouseReticleTemplate()
    {
        if (mouseReticleTemplate == null)
        {
            // Looked up once and cached. A missing child stays null and is searched again on the
            // next call.
            mouseReticleTemplate = transform.Find("Appearance/AimAssistant");
        }
        return mouseReticleTemplate;
    }

    private void UpdateMouseReticle(bool visible)
    {
        // Before initialization, the reticle is drawn at half radius along the stored direction.
        Vector2 logicalOffset = mouseReticleInitialized
            ? mouseReticleState.Offset
            : mouseReticleState.Direction * 0.5f;
        UpdateAimReticle(visible, logicalOffset, mouseReticleState.Direction);
    }

    private void UpdateRightStickReticle(bool visible, Vector2 logicalDirection)
    {
        // A near-zero direction hides the reticle instead of drawing it along the default up
        // vector.
        bool hasDirection = logicalDirection.sqrMagnitude > 0.0001f;
        Vector2 normalized = hasDirection ? logicalDirection.normalized : Vector2.up;
        UpdateAimReticle(visible && hasDirection, normalized, normalized);
    }

    private void UpdateAimReticle(bool visible, Vector2 logicalOffset, Vector2 logicalDirection)
    {
        if (!visible)
        {
            if (mouseReticle != null) { mouseReticle.SetActive(false); }
            return;
        }
        if (!EnsureMouseReticle())
        {
            return;
        }

        // Logical offsets are mirrored back into the rendered frame. Example: logical (0,1) with
        // reversed inputs is drawn 5 units below the player, and angle atan2(−1,0)·Rad2Deg − 90 =
        // −180 points it down.
        float inputMirror = playerActor != null && playerActor.AreInputsReversed ? -1f : 1f;
        Vector2 renderedOffset = logicalOffset * inputMirror;
        Vector2 renderedDirection = logicalDirection * inputMirror;
        Vector3 position = transform.position + (Vector3)(renderedOffset * MouseReticleWorldRadius);
        Transform template = GetMouseReticleTemplate();
        // Depth comes from the template. Without one, the reticle is drawn half a unit toward the
        // camera side of the player.
        position.z = template != null ? template.position.z : transform.position.z - 0.5f;
        mouseReticle.transform.position = position;
        // The −90 aligns the sprite's up axis with the direction. Direction (1,0) gives −90°.
        float angle = Mathf.Atan2(renderedDirection.y, renderedDirection.x) * Mathf.Rad2Deg - 90f;
        mouseReticle.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        if (mouseReticleRenderer != null)
        {
            // Tinted with the character colour, alpha forced to 1.
            Color color = playerActor != null && playerActor.character != null
                ? playerActor.character.Color : Color.white;
            color.a = 1f;
            mouseReticleRenderer.color = color;
            mouseReticleRenderer.enabled = true;
        }
        mouseReticle.SetActive(true);
    }

    private bool SetMouseCapture(bool capture)
    {
        // Non-mouse seats give up the cursor if they hold it and report no capture.
        if (!IsMouseGameplaySeat)
        {
            if (ReferenceEquals(mouseCursorController, this))
            {
                RelinquishMouseCursorControl();
            }
            mouseCaptured = false;
            return false;
        }

        // A request is refused unless aim is engaged, the app is focused and unpaused, a mouse
        // exists and the reticle is built.
        capture = capture && mouseAimEngaged && applicationHasFocus && !applicationPaused && Mouse.current != null
            && mouseReticle != null && mouseReticleRenderer != null;
        if (!capture)
        {
            if (ReferenceEquals(mouseCursorController, this))
            {
                RelinquishMouseCursorControl();
            }
            mouseCaptured = false;
            return false;
        }

        // First claimant wins. Clearing the log flag lets a later conflict be reported again.
        if (mouseCursorController == null)
        {
            mouseCursorController = this;
            mouseCursorConflictLogged = false;
        }

        if (!ReferenceEquals(mouseCursorController, this))
        {
            if (capture && !mouseCursorConflictLogged)
            {
                mouseCursorConflictLogged = true;
                Debug.LogError("[CameraInput] Mouse cursor ownership conflict for Player" + rewiredID
                    + "; keeping the existing owner and falling back to legacy input.");
            }
            mouseCaptured = false;
            return false;
        }

        // While the guide cursor must stay visible, capture succeeds without locking or hiding the
        // cursor.
        bool guideCursorStaysVisible
            = UI2GesteConseilCombat.CurseurVisible;
        Cursor.lockState = guideCursorStaysVisible
            ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = guideCursorStaysVisible;
        mouseCaptured = capture;
        return capture;
    }

    private void RelinquishMouseCursorControl()
    {
        // Giving up the cursor arms the gate, so the next click must press and release before it
        // acts.
        if (mouseCaptured || ReferenceEquals(mouseCursorController, this))
        {
            ArmMouseRecaptureSuppression();
        }
        if (ReferenceEquals(mouseCursorController, this))
        {
            Cursor.lockState = CursorLockMode.None;
            // The cursor is shown again only when a mouse is present.
            Cursor.visible = Mouse.current != null;
            mouseCursorController = null;
        }
        mouseCaptured = false;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        applicationHasFocus = hasFocus;
        // Focus loss cancels all local input and releases the mouse. Regaining focus still needs
        // the gate cleared.
        if (!hasFocus)
        {
            ArmMouseRecaptureSuppression();
            ReleaseMouseOwnership(cancelHeldThrow: true, cancelAllLocalInput: true);
        }
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        applicationPaused = pauseStatus;
        if (pauseStatus)
        {
            ArmMouseRecaptureSuppression();
            ReleaseMouseOwnership(cancelHeldThrow: true, cancelAllLocalInput: true);
        }
    }

    private void OnDisable()
    {
        // Cancels input, then hands back the cursor slot so another instance can claim it.
        ReleaseMouseOwnership(cancelHeldThrow: true, cancelAllLocalInput: true);
        RelinquishMouseCursorControl();
    }

    /// <summary>
    /// Differs from ReleaseMouseOwnership by keeping mouseAimEngaged, the capture and the stick
    /// direction. A right button still down must be released before it throws.
    /// </summary>
    private void SuspendGameplayAimPreservingContext()
    {
        Mouse currentMouse = Mouse.current;
        if (currentMouse != null && currentMouse.rightButton.isPressed)
        {
            mouseThrowNeedsRelease = true;
        }
        mouseReticleInitialized = false;
        mouseThrowWasHeld = false;
        UpdateMouseReticle(false);
        if (playerInput != null)
        {
            playerInput.CancelLocalInputForOwnershipLoss();
            playerInput.ClearIndependentAim();
        }
    }

    private void ArmMouseRecaptureSuppression()
    {
        mouseRecaptureNeedsRelease = true;
        mouseRecapturePressObserved = false;
    }

    private void ReleaseMouseOwnership(bool cancelHeldThrow,
        bool cancelAllLocalInput = false)
    {
        // Engagement, capture or a live throw hold counts as held ownership and arms the gate.
        bool ownershipWasActive = mouseAimEngaged || mouseCaptured || mouseThrowWasHeld;
        if (ownershipWasActive)
        {
            ArmMouseRecaptureSuppression();
        }

        Mouse currentMouse = Mouse.current;
        if (currentMouse != null)
        {
            // A right button still down must be released later if it was mid-throw, already
            // pending, or the caller cancels held throws. Example: right held with cancelHeldThrow
            // true means it needs release.
            mouseThrowNeedsRelease = currentMouse.rightButton.isPressed
                && (mouseThrowWasHeld || mouseThrowNeedsRelease || cancelHeldThrow);
        }
        else if (mouseThrowWasHeld)
        {
            mouseThrowNeedsRelease = true;
        }
        mouseAimEngaged = false;
        mouseReticleInitialized = false;
        mouseThrowWasHeld = false;
        rightStickAimDirection = Vector2.zero;
        rightStickAimJoystick = null;
        // Run after mouseAimEngaged is cleared, so SetMouseCapture always refuses and returns the
        // cursor if owned.
        SetMouseCapture(false);
        UpdateMouseReticle(false);
        if (playerInput != null)
        {
            if (cancelHeldThrow)
            {
                // Held input is cancelled only for a full cancel, after real ownership, or on a
                // mouse seat. Independent aim is cleared in every case.
                if (cancelAllLocalInput || ownershipWasActive
                    || IsMouseGameplaySeat)
                {
                    playerInput.CancelLocalInputForOwnershipLoss();
                }
            }
            playerInput.ClearIndependentAim();
        }
    }

    private void OnDestroy()
    {
        ReleaseMouseOwnership(cancelHeldThrow: true, cancelAllLocalInput: true);
        RelinquishMouseCursorControl();
        // These fallback assets use HideAndDontSave, so they are destroyed explicitly here.
        if (mouseReticleFallbackSprite != null)
        {
            Destroy(mouseReticleFallbackSprite);
            mouseReticleFallbackSprite = null;
        }
        if (mouseReticleFallbackTexture != null)
        {
            Destroy(mouseReticleFallbackTexture);
            mouseReticleFallbackTexture = null;
        }
        StopAllCoroutines();
        StopVibration();
    }

    public void StartVibration(float intensity, float duration)
    {
        // With vibration disabled in options, nothing starts.
        if (Singleton<SettingsManager>.Instance.GameOptions.vibrationEnabled)
        {
            vibrationRoutine = Vibrate(intensity, duration);
            StartCoroutine(vibrationRoutine);
        }
    }

    public void StopVibration()
    {
        // Stops the last routine started, then zeroes motors on every vibration-capable joystick.
        if (vibrationRoutine != null)
        {
            StopCoroutine(vibrationRoutine);
        }
        foreach (Joystick j in rewiredPlayer.controllers.Joysticks)
        {
            if (j.supportsVibration)
            {
                j.SetVibration(0f, 0f);
            }
        }
    }

    public void SetVibration(float intensity)
    {
        // On Switch the intensity is halved.
        if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch)
        { intensity = intensity / 2f; }

        foreach (Joystick j in rewiredPlayer.controllers.Joysticks)
        {
            if (j.supportsVibration)
            {
                j.SetVibration(intensity, intensity);
            }
        }
    }

    private IEnumerator Vibrate(float intensity, float duration)
    {
        // On Switch, intensity is halved and duration quartered. Example: 0.8 over 0.4 s becomes
        // 0.4 over 0.1 s.
        if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch)
        {
            intensity = intensity / 2f;
            duration = duration / 4f;
        }

        // Joysticks are run one after another, not at once. With two pads and 0.4 s, the second
        // starts as the first stops, 0.8 s total. Realtime waits ignore timeScale.
        foreach (Joystick j in rewiredPlayer.controllers.Joysticks)
        {
            if (j.supportsVibration)
            {
                j.SetVibration(intensity, intensity);
                if (duration > 0)
                {
                    yield return new WaitForSecondsRealtime(duration);
                    j.SetVibration(0f, 0f);
                }
                else
                {
                    // A zero or negative duration leaves the motor running and only waits for the
                    // end of the frame.
                    yield return new WaitForEndOfFrame();
                }
            }
        }
    }
}
