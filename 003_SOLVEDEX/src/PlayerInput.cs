/*
 * Turns per-pass input flags, written by other code, into player actions, and keeps failed dash,
 * attack and throw attempts in a small buffer so they can retry within a short window. A pass runs
 * from Update on the frame clock until BeginServerTickConsumption switches it to run only from
 * ConsumeOnServerTick, which advances its own accumulated clock by the fixed timestep. Each pass
 * resets intents while a menu is open or play has stopped. Otherwise it acts on the flags, buffers
 * failures, then replays buffered entries in order until one succeeds. WillReplayOnServerTick and
 * DropReplaysOnServerTick let callers preview and prune that replay, while the remaining methods
 * drive controller vibration and delayed hint coroutines gated by ShouldShowHint.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInput : MonoBehaviour
{
    /// <summary>
    /// None is only a placeholder meaning "no second type" in HasLiveBufferedRetry; it is never
    /// buffered.
    /// </summary>
    private enum InputType
    {
        None,
        Dash,
        Attack,
        Throw,
    }

    /// <summary>
    /// One attempt that did not take effect. timeStamp is read from whichever clock InputClockNow
    /// used at the time, so entries from the frame clock and the server-tick clock must never be
    /// compared with each other.
    /// </summary>
    private class FailedInput
    {
        public InputType inputType;
        public float timeStamp;
        /// <summary>
        /// Only attack entries carry a real tick; throw and dash entries keep the default 0.
        /// </summary>
        public uint causalInputTick;

        public FailedInput(InputType inputType, float timeStamp, uint causalInputTick = 0)
        {
            this.inputType = inputType;
            this.timeStamp = timeStamp;
            this.causalInputTick = causalInputTick;
        }
    }


    public Player player;
    public RewiredController rewiredController;

    private HintBar hintBar;

    /// <summary>
    /// A magnitude above 0.1 counts as activity and resets the idle counters.
    /// </summary>
    public Vector2 inputMove = new Vector2(0f, 0f);

    [System.NonSerialized]
    public Vector2 inputAim = Vector2.zero;

    [System.NonSerialized]
    public bool inputAimIsExplicit = false;

    /// <summary>
    /// Cleared at the end of every consume pass, so it acts as a one-pass edge.
    /// </summary>
    [System.NonSerialized]
    public bool inputAimChanged = false;

    /// <summary>
    /// While playing with no menu open, ConsumeInputs never clears this flag, so whatever writes it
    /// must reset it.
    /// </summary>
    public bool inputDash = false;

    public bool inputAttack = false;

    /// <summary>
    /// Passed to the attack and stored with a buffered failure, so a replayed attack reports the
    /// tick of the press that caused it.
    /// </summary>
    [System.NonSerialized]
    public uint inputAttackCausalTick = 0;

    /// <summary>
    /// Cleared at the end of every consume pass, so a press is acted on in one pass only.
    /// </summary>
    public bool inputThrow = false;

    public bool inputThrowHeld = false;

    public bool inputWave = false;

    /// <summary>
    /// While set, a throw press only clears the block, a held throw does not aim, and a buffered
    /// throw is not replayed.
    /// </summary>
    public bool inputThrowIsBlocked = false;

    /// <summary>
    /// Nonzero only while player.Attack runs inside TryAttackWithCausalTick, so attack code can
    /// read which input tick caused it.
    /// </summary>
    private uint activeAttackCausalTick = 0;

    public uint ActiveAttackCausalTick
    {
        get { return activeAttackCausalTick; }
    }

    /// <summary>
    /// Reports a matching dash entry, checked newest first, that is still inside the 0.25 s dash
    /// window.
    /// </summary>
    public bool HasLiveBufferedDashRetry
    {
        get { return HasLiveBufferedRetry(InputType.Dash, InputType.None, inputBufferDashDelay); }
    }

    /// <summary>
    /// Throws share the 0.35 s attack window rather than the dash window.
    /// </summary>
    public bool HasLiveBufferedThrowRetry
    {
        get { return HasLiveBufferedRetry(InputType.Throw, InputType.None, inputBufferAttackDelay); }
    }

    public bool inputIsEnabled = true;

    /// <summary>
    /// Reset to zero whenever a consume pass sees any activity.
    /// </summary>
    public int roundsSinceLastInputReceived = 0;

    public float timeSinceLastInputReceived = 0f;

    /// <summary>
    /// Cleared on every successful dash, attack or throw, so it holds only failures since the last
    /// success.
    /// </summary>
    private CircularBuffer<FailedInput> inputBuffer = new CircularBuffer<FailedInput>(8);


    /// <summary>
    /// Both windows are in seconds of whichever clock InputClockNow is using.
    /// </summary>
    private static float inputBufferDashDelay = .25f;
    private static float inputBufferAttackDelay = 0.35f;
    /// <summary>
    /// World-space distance below which another player blocks hints outside tutorial levels.
    /// </summary>
    private static float nearbyEnemyThreshold = 7f;

    private bool consumesOnServerTick = false;
    private float serverTickInputClock = 0f;
    private int serverTickEnableCountdown = 0;

    public bool ConsumesOnServerTick
    {
        get { return consumesOnServerTick; }
    }

    /// <summary>
    /// Counts passes run by ConsumeOnServerTick.
    /// </summary>
    public int ServerTickConsumptions { get; private set; }

    /// <summary>
    /// Does nothing if already active. Buffered stamps from the frame clock cannot be compared with
    /// a clock restarted at zero, so the buffer is dropped.
    /// </summary>
    public void BeginServerTickConsumption()
    {
        if (consumesOnServerTick)
            return;
        consumesOnServerTick = true;
        inputBuffer.Clear();
        serverTickInputClock = 0f;
        serverTickEnableCountdown = 0;
    }

    /// <summary>
    /// Server-clock stamps mean nothing to TimeKeeper, so the buffer is dropped here too. The
    /// server-tick clock is only reset on the next Begin.
    /// </summary>
    public void EndServerTickConsumption()
    {
        if (!consumesOnServerTick)
            return;
        consumesOnServerTick = false;
        inputBuffer.Clear();
        serverTickEnableCountdown = 0;
    }

    // Side-effect-free projection of the current tick's retained-buffer pass.
    // Deadlines are measured in the same accumulated server-tick clock.
    public void WillReplayOnServerTick(out bool attack, out bool throwDisc, out bool dash)
    {
        attack = throwDisc = dash = false;
        if (!consumesOnServerTick || inputBuffer == null || inputBuffer.Count == 0)
            return;
        // ConsumeOnServerTick advances the clock before consuming, so the preview reads one step
        // ahead. With a clock of 1.00, a step of 0.02 and an attack stamped 0.70, the elapsed time
        // is 0.32, inside 0.35, and attack is reported. Only the time windows are checked, not
        // player state or whether the replay would succeed.
        float readTime = serverTickInputClock + Time.fixedDeltaTime;
        for (int i = 0; i < inputBuffer.Count; i++)
        {
            FailedInput item = inputBuffer[i];
            if (item == null)
                continue;
            switch (item.inputType)
            {
                case InputType.Attack:
                    attack = attack || readTime - item.timeStamp <= inputBufferAttackDelay;
                    break;
                case InputType.Throw:
                    throwDisc = throwDisc || readTime - item.timeStamp <= inputBufferAttackDelay;
                    break;
                case InputType.Dash:
                    dash = dash || readTime - item.timeStamp <= inputBufferDashDelay;
                    break;
            }
        }
    }

    public void DropReplaysOnServerTick(bool attack, bool throwDisc, bool dash)
    {
        if (!consumesOnServerTick || inputBuffer == null)
            return;
        // Walks backwards so RemoveAt never shifts an index that has yet to be visited.
        for (int i = inputBuffer.Count - 1; i >= 0; i--)
        {
            FailedInput item = inputBuffer[i];
            if (item == null)
                continue;
            if ((attack && item.inputType == InputType.Attack) ||
                (throwDisc && item.inputType == InputType.Throw) ||
                (dash && item.inputType == InputType.Dash))
            {
                inputBuffer.RemoveAt(i);
            }
        }
    }

    private float InputClockNow
    {
        get { return consumesOnServerTick ? serverTickInputClock : Singleton<TimeKeeper>.Instance.CurrentTime; }
    }

    private float InputClockSince(float time)
    {
        return consumesOnServerTick
            ? serverTickInputClock - time
            : Singleton<TimeKeeper>.Instance.TimeSince(time);
    }

    /// <summary>
    /// Checks entries newest first and stops at the first live one. In frame mode with no
    /// TimeKeeper present, any matching entry counts as live.
    /// </summary>
    private bool HasLiveBufferedRetry(InputType firstType,
        InputType secondType, float maximumDelay)
    {
        if (inputBuffer == null || inputBuffer.Count == 0)
            return false;
        bool timeKeeperExists = Singleton<TimeKeeper>.InstanceExists;
        TimeKeeper timeKeeper = timeKeeperExists
            ? Singleton<TimeKeeper>.Instance : null;
        for (int i = inputBuffer.Count - 1; i >= 0; i--)
        {
            FailedInput entry = inputBuffer[i];
            if (entry == null || !(entry.inputType == firstType ||
                (secondType != InputType.None && entry.inputType == secondType)))
            {
                continue;
            }
            float elapsed;
            if (consumesOnServerTick)
                elapsed = serverTickInputClock - entry.timeStamp;
            else if (!timeKeeperExists)
                return true;
            else
                elapsed = timeKeeper.TimeSince(entry.timeStamp);
            if (PlayableOnlineSnapshotCausality.IsBufferedInputRetryLive(
                elapsed, maximumDelay))
            {
                return true;
            }
        }
        return false;
    }


    void Start()
    {
        // Replaces any player assigned in the inspector with the Player on this object.
        player = GetComponent<Player>();
        roundsSinceLastInputReceived = 0;
    }

    public void ClearIndependentAim()
    {
        inputAim = Vector2.zero;
        inputAimIsExplicit = false;
        inputAimChanged = false;
    }

    // Cancel every transient intent without implying a live local edge.
    public void CancelLocalInputForOwnershipLoss()
    {
        // Aim is stopped before inputThrowHeld is cleared because the condition reads it. Unlike
        // the menu path, this leaves inputIsEnabled and the aim fields untouched.
        if (player != null && (player.IsAiming || inputThrowHeld))
            player.StopAiming();
        inputMove = Vector2.zero;
        inputDash = false;
        inputAttack = false;
        inputAttackCausalTick = 0;
        activeAttackCausalTick = 0;
        inputThrow = false;
        inputThrowHeld = false;
        inputWave = false;
        inputThrowIsBlocked = false;
        inputBuffer.Clear();
    }

    public void Init(HintBar hintBar = null)
    {
        // Cancels any pending EnableInputAfterDelay and hint coroutines, so input stays disabled
        // until the next Playing pass re-arms the delay.
        StopAllCoroutines();
        serverTickEnableCountdown = 0;
        inputIsEnabled = false;
        rewiredController = GetComponent<RewiredController>();
        this.hintBar = hintBar;

        if (hintBar != null && hintBar.currentHint != global::HintBar.HintType.None)
            hintBar.HideHint();

        timeSinceLastInputReceived = 0f;
    }

    void Update()
    {
        if (consumesOnServerTick)
            return;
        ConsumeInputs();
    }

    public void ConsumeOnServerTick()
    {
        if (!consumesOnServerTick)
            return;
        // The clock advances before the countdown and the consume pass. With a countdown set to 2
        // on pass N, pass N+1 brings it to 1 and pass N+2 brings it to 0, enabling input just
        // before that pass consumes.
        serverTickInputClock += Time.fixedDeltaTime;
        if (serverTickEnableCountdown > 0 && --serverTickEnableCountdown == 0)
            inputIsEnabled = true;
        ServerTickConsumptions++;
        ConsumeInputs();
    }

    private void ConsumeInputs()
    {
        UIManager uIManager = Singleton<UIManager>.Instance;
        // A menu stops all input. Aim state is captured before inputThrowHeld is cleared so
        // StopAiming still runs.
        if ((bool)uIManager && uIManager.GetCurrentMenu() != null)
        {
            bool isAiming = inputThrowHeld || player.IsAiming;
            inputIsEnabled = false;
            inputMove = Vector2.zero;
            ClearIndependentAim();
            inputDash = false;
            inputAttack = false;
            inputAttackCausalTick = 0;
            activeAttackCausalTick = 0;
            inputThrow = false;
            inputThrowHeld = false;
            inputWave = false;
            inputThrowIsBlocked = false;
            inputBuffer.Clear();
            if (isAiming)
            {
                player.StopAiming();
            }
            // Intent is synchronized even on this early return, so the player sees the cleared
            // flags.
            player.SynchronizeInputIntent();
            return;
        }

        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            if (!inputIsEnabled)
            {
                // Server-clocked consumption replaces the two end-of-frame
                // waits with two server ticks.
                if (consumesOnServerTick) {
                    // Armed only from zero, so repeated disabled passes do not restart the
                    // countdown.
                    if (serverTickEnableCountdown == 0)
                        serverTickEnableCountdown = 2;
                } else {
                    // Every disabled pass starts another coroutine, and the first to finish
                    // enables input.
                    StartCoroutine(EnableInputAfterDelay());
                }
            }
        }
        else
        {
            // During TransitionIn the enabled state and movement are kept, while the one-shot
            // intents are still dropped.
            if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.TransitionIn)
            {
                inputIsEnabled = false;
                inputMove = Vector2.zero;
            }
            ClearIndependentAim();
            inputDash = false;
            inputAttack = false;
            inputAttackCausalTick = 0;
            activeAttackCausalTick = 0;
            inputThrow = false;
            inputThrowHeld = false;
            inputWave = false;
            if (hintBar != null && hintBar.currentHint != global::HintBar.HintType.None)
            {
                hintBar.HideHint();
            }
        }

        player.SynchronizeInputIntent();

        bool teleportDashConsumedFirst = false;
        if (player.actorState == Actor.ActorState.Alive && inputIsEnabled)
        {
            // When the policy favours it and the teleport would recover a disc, the dash runs
            // before attack and throw, and the later dash step skips it.
            teleportDashConsumedFirst =
                SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy
                .ShouldPrioritizeTeleportDash(
                    inputDash, inputAttack, player.HasDiscs,
                    (int)player.activePowerup) &&
                player.WillTeleportRecoverDisc();
            if (teleportDashConsumedFirst)
                ConsumeDashInput();
            if (inputAttack)
            {
                if (TryAttackWithCausalTick(inputAttackCausalTick))
                {
                    inputBuffer.Clear();
                }
                else
                {
                    inputBuffer.Add(new FailedInput(
                        InputType.Attack, InputClockNow,
                        inputAttackCausalTick));
                }
                if (hintBar != null && hintBar.currentHint == global::HintBar.HintType.Attack)
                {
                    hintBar.HideHint();
                }
            }
            if (inputThrow && !inputThrowIsBlocked)
            {
                if (player.ThrowDisc())
                {
                    inputBuffer.Clear();
                }
                else
                {
                    // A failed throw is buffered only while no discs are in flight.
                    if (player.thrownDiscs.Count == 0)
                        inputBuffer.Add(new(InputType.Throw, InputClockNow));
                }
                if (hintBar != null && hintBar.currentHint == global::HintBar.HintType.Throw)
                {
                    hintBar.HideHint();
                }
            }
            else if (inputThrow)
            {
                inputThrowIsBlocked = false;
            }

            if (inputThrowHeld && !inputThrowIsBlocked)
            {
                player.Aim();
            }
            if (inputWave)
            {
                player.Wave();
            }

            if (inputDash || inputAttack || inputThrow || inputThrowHeld || inputAimChanged || inputMove.magnitude > .1f)
            {
                roundsSinceLastInputReceived = 0;
                timeSinceLastInputReceived = 0f;
                player.dropInAIOnTimeOut = false;
            }
        }
        else if (!inputIsEnabled || player.actorState == Actor.ActorState.Dead)
        {
            inputMove = Vector2.zero;
        }

        // Dashing needs only a non-Dead state, unlike attack and throw, which need Alive.
        if (player.actorState != Actor.ActorState.Dead && inputIsEnabled)
        {
            if (inputDash && !teleportDashConsumedFirst)
            {
                ConsumeDashInput();
            }
        }
        else if (player.actorState == Actor.ActorState.Dead && inputIsEnabled &&
            Singleton<SettingsManager>.Instance.teamMatch && Singleton<SettingsManager>.Instance.MatchSettings.teamRevives)
        {
            // Dead players in team matches with revives get particle feedback instead of actions.
            if (inputDash || inputAttack || inputThrow)
            {
                player.EmitSkullParticle();
            }
        }

        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Paused && !inputThrowHeld)
        {
            player.StopAiming();
        }

        // A throw press always ends aiming, whether or not the throw succeeded.
        if (inputThrow)
        {
            player.StopAiming();
        }

        inputThrow = false;
        inputAimChanged = false;
        bool seekerIsRepositioning =
            Singleton<GameManager>.Instance.IsInHidingPhase && player.IsSeeker;
        // A zero time scale stops vibration, except for a seeker repositioning during the hiding
        // phase.
        if (Time.timeScale == 0 && !seekerIsRepositioning)
        {
            StopVibration();
        }
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && player.actorState == Actor.ActorState.Alive)
        {
            if (player.HasDiscs > 0 && hintBar != null &&
                (hintBar.currentHint == global::HintBar.HintType.Telekinesis || hintBar.currentHint == global::HintBar.HintType.ControlledDisc))
            {
                hintBar.HideHint();
            }
        }
        else if (hintBar != null && hintBar.currentHint != global::HintBar.HintType.None)
        {
            hintBar.HideHint();
        }
        // A disguised player never keeps a visible hint.
        if (hintBar != null && hintBar.currentHint != global::HintBar.HintType.None && player.IsDisguised)
        {
            hintBar.HideHint();
        }

        // Replay happens only in Playing with the player Alive and no fresh dash or attack pending
        // in this pass.
        if (inputThrow || inputDash || inputAttack || Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing || player.actorState != Actor.ActorState.Alive ||
            inputBuffer.Count <= 0)
            return;

        // Entries are tried in buffer index order. The first success clears the buffer and ends
        // the pass, while failures stay buffered for later passes.
        for (int i = 0; i < inputBuffer.Count; i++)
        {
            switch (inputBuffer[i].inputType)
            {
                case InputType.Dash:
                    if (InputClockSince(inputBuffer[i].timeStamp) <= inputBufferDashDelay)
                    {
                        if (player.Dash())
                        {
                            inputBuffer.Clear();
                            return;
                        }
                    }
                    break;
                case InputType.Attack:
                    if (InputClockSince(inputBuffer[i].timeStamp) <= inputBufferAttackDelay)
                    {
                        if (TryAttackWithCausalTick(inputBuffer[i].causalInputTick))
                        {
                            inputBuffer.Clear();
                            return;
                        }
                    }
                    break;
                case InputType.Throw:
                    if (InputClockSince(inputBuffer[i].timeStamp) <= inputBufferAttackDelay && !inputThrowIsBlocked)
                    {
                        // A buffered throw also waits until no discs are in flight.
                        if (player.thrownDiscs.Count == 0 && player.ThrowDisc())
                        {
                            inputBuffer.Clear();
                            return;
                        }
                    }
                    break;
            }
        }
    }

    private void ConsumeDashInput()
    {
        if (player.Dash())
        {
            inputBuffer.Clear();
        }
        else
        {
            inputBuffer.Add(new(InputType.Dash, InputClockNow));
        }
        if (hintBar != null && hintBar.currentHint == global::HintBar.HintType.Dash)
        {
            hintBar.HideHint();
        }
        else if (hintBar != null && hintBar.currentHint == global::HintBar.HintType.Teleport)
        {
            hintBar.HideHint();
        }
        // In the tutorial, a dash before any throw or attack schedules the throw hint three
        // seconds later.
        if (Singleton<LevelManager>.Instance.level.isTutorialLevel && !player.hasCompletedTutorial
            && player.metadata.Throws == 0 && player.metadata.Attacks == 0)
        {
            StartCoroutine(ShowThrowHint());
        }
    }

    /// <summary>
    /// The finally block resets the active tick even if Attack throws, so the tick never leaks into
    /// later, unrelated attacks.
    /// </summary>
    private bool TryAttackWithCausalTick(uint causalInputTick)
    {
        activeAttackCausalTick = causalInputTick;
        try
        {
            return player.Attack();
        }
        finally
        {
            activeAttackCausalTick = 0;
        }
    }

    /// <summary>
    /// Input is enabled only after two end-of-frame waits.
    /// </summary>
    public IEnumerator EnableInputAfterDelay()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        inputIsEnabled = true;
    }

    public void StartVibration(float intensity, float duration)
    {
        if (rewiredController != null)
        {
            rewiredController.StartVibration(intensity, duration);
        }
    }

    public void SetVibration(float intensity)
    {
        if (rewiredController != null)
        {
            rewiredController.SetVibration(intensity);
        }
    }

    public void StopVibration()
    {
        if (rewiredController != null)
        {
            rewiredController.StopVibration();
        }
    }

    /// <summary>
    /// Callers must start this coroutine themselves. The optional flag limits the hint to players
    /// with no recorded dashes.
    /// </summary>
    public IEnumerator ShowDashHint(float delay, bool onlyShowHintIfNeverDashed = false)
    {
        yield return new WaitForSeconds(delay);
        if (ShouldShowHint())
        {
            if (!onlyShowHintIfNeverDashed || player.metadata.Dashes == 0)
                hintBar.ShowHint(HintBar.HintType.Dash, 10f);
        }
    }

    IEnumerator ShowThrowHint()
    {
        yield return new WaitForSeconds(3f);
        // After three seconds, the throw hint wins while there are fewer than 4 throws; otherwise
        // the attack hint shows while there are fewer than 4 attacks.
        if (ShouldShowHint() && !player.hasCompletedTutorial && player.metadata.Throws < 4)
        {
            hintBar.ShowHint(HintBar.HintType.Throw, 3f);
        }
        else if (ShouldShowHint() && !player.hasCompletedTutorial && player.metadata.Attacks < 4)
        {
            hintBar.ShowHint(HintBar.HintType.Attack, 3f);
        }
    }

    public void ConsiderShowingTeleportHint()
    {
        if (ShouldShowHint() && player.activePowerup.HasPowerup(PowerupType.TeleportDisc) && player.IsItSafeToTeleport()
            && player.canDash && player.metadata.Teleports < 8)
        {
            StartCoroutine(ShowTeleportHint());
        }
    }

    public void ConsiderHidingTeleportHint()
    {
        if (hintBar.currentHint == global::HintBar.HintType.Teleport && !player.IsItSafeToTeleport())
        {
            hintBar.HideHint();
        }
    }

    IEnumerator ShowTeleportHint()
    {
        yield return new WaitForSeconds(1f);
        // Conditions are rechecked after the delay and also require the player to be disarmed.
        if (ShouldShowHint() && player.activePowerup.HasPowerup(PowerupType.TeleportDisc) && player.IsItSafeToTeleport()
            && player.canDash && player.IsDisarmed)
        {
            hintBar.ShowHint(HintBar.HintType.Teleport, 3f);
        }
    }

    public void ConsiderShowingTelekinesisHint(Disc disc)
    {
        // Shown when the disc is lost in a hazard or far out of bounds, always in tutorials, and
        // in convention or demo mode for the first five matches, provided retrieval is allowed and
        // under 10 s of retrieving is recorded.
        if (!player.IsStunned && !player.isShowingOff && disc != null &&
            (disc.IsDroppedInHazard() || disc.IsWayOutOfBounds() || Singleton<LevelManager>.Instance.level.isTutorialLevel ||
            ((Singleton<SettingsManager>.Instance.GameOptions.conventionMode || Singleton<SettingsManager>.Instance.demoMode) && Singleton<LevelManager>.Instance.matchIndex < 5)) && Singleton<SettingsManager>.Instance.MatchSettings.canRetrieveDiscs && player.metadata.TimeRetrieving < 10f)
        {
            StartCoroutine(ShowTelekinesisHint(disc));
        }
    }

    IEnumerator ShowTelekinesisHint(Disc disc)
    {
        yield return new WaitForSeconds(1f);
        // After the delay, the disc must still be active and not golden, and the player must hold
        // none.
        if (disc != null && disc.gameObject.activeSelf && !disc.IsGoldenDisc && ShouldShowHint() && player.HasDiscs == 0)
        {
            hintBar.ShowHint(HintBar.HintType.Telekinesis, 6f);
        }
    }

    public void ConsiderShowingControlledDiscHint(Disc disc)
    {
        if (!player.IsStunned && !player.isShowingOff && player.metadata.TimeRetrieving < 10f)
        {
            StartCoroutine(ShowControlledDiscHint(disc));
        }
    }

    IEnumerator ShowControlledDiscHint(Disc disc)
    {
        yield return new WaitForSeconds(.3f);
        if (disc != null && disc.canBeControlled && !disc.IsGoldenDisc && ShouldShowHint())
        {
            hintBar.ShowHint(HintBar.HintType.ControlledDisc, 4f);
        }
    }

    public void ConsiderHidingControlledDiscHint()
    {
        if (hintBar.currentHint == global::HintBar.HintType.ControlledDisc)
        {
            hintBar.HideHint();
        }
    }

    public void ConsiderShowingChipOutHint()
    {
        if (ShouldShowHint())
        {
            StartCoroutine(ShowChipOutHint());
        }
    }

    IEnumerator ShowChipOutHint()
    {
        yield return new WaitForSeconds(1.5f);
        if (ShouldShowHint() && player.IsFrozen)
        {
            hintBar.ShowHint(HintBar.HintType.ChipOut, 5.5f);
        }
    }

    public void ConsiderHidingChipOutHint()
    {
        if (hintBar.currentHint == global::HintBar.HintType.ChipOut)
        {
            hintBar.HideHint();
        }
    }

    /// <summary>
    /// Hints need the option on, an empty hint bar, a non-seeker, non-AI, Alive player in no
    /// blocking state, no nearby players outside tutorials, and at least two opponents standing.
    /// </summary>
    bool ShouldShowHint()
    {
        if (!Singleton<SettingsManager>.Instance.GameOptions.showButtonHints)
            return false;
        if (player.IsSeeker)
            return false;
        if (hintBar == null)
            return false;
        if (hintBar.currentHint != global::HintBar.HintType.None)
            return false;
        if (GetComponent<PlayerAI>())
            return false;
        if (player.IsStunned || player.IsHidden || player.IsDisguised || player.isShowingOff)
            return false;
        if (player.actorState != Actor.ActorState.Alive)
            return false;
        if (!Singleton<LevelManager>.Instance.level.isTutorialLevel)
        {
            if (EnemiesAreNearby())
                return false;
        }
        if (Singleton<GameManager>.Instance.OpponentsLeftStandingNow() < 2)
            return false;

        return true;
    }

    public void HideCurrentHint()
    {
        if (hintBar != null && hintBar.currentHint != global::HintBar.HintType.None)
        {
            hintBar.HideHint();
        }
    }

    bool EnemiesAreNearby()
    {
        int i;
        // Every other player counts, whether teammate or opponent.
        for (i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
        {
            if (Singleton<GameManager>.Instance.players[i] != player)
            {
                if ((Singleton<GameManager>.Instance.players[i].transform.position - base.transform.position).magnitude < nearbyEnemyThreshold)
                    return true;
            }
        }
        return false;
    }
}
