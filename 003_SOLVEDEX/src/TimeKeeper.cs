/*
 * Owns Unity's global time scale by combining a baseline targetScale with an eased slow-motion
 * warp, freeze frames and pause. Every write goes through ApplyTimeScale, which on a server
 * collapses scales to 0 or 1 and honours parking. In playing and transition states, UpdateTime
 * rebuilds the scale each frame from the baseline before warp and freeze override it. Warp and
 * freeze timers run on unscaled time so they still progress at low or zero scale. Scaled and
 * unscaled counters back the TimeSince queries.
 */
using DG.Tweening;
using UnityEngine;
using SOLVEDEX.Net.Skeleton;

public class TimeKeeper : Singleton<TimeKeeper>
{
    /// <summary>
    /// Scale restored after a pause or freeze; it is only captured when it would not be zero.
    /// </summary>
    float lastTimeScale = 1f;
    /// <summary>
    /// Baseline that UpdateTime reapplies every frame before slow-mo and freeze override it.
    /// </summary>
    public float targetScale = 1f;
    [SerializeField] float slowScale = 0.2f;

    /// <summary>
    /// Unscaled seconds of freeze left; while positive the scale is forced to 0.
    /// </summary>
    [SerializeField] float freezeTimer;
    public bool freezeFrame;

    /// <summary>
    /// Unscaled seconds into the current warp; StopSlowMo sets it to float.MaxValue, meaning no
    /// warp.
    /// </summary>
    [SerializeField] float slowMoTimer;
    [SerializeField] float slowMoInDur;
    [SerializeField] float slowMoHoldDur;
    [SerializeField] float slowMoOutDur;
    [SerializeField] public bool slowMo;
    /// <summary>
    /// Locker un time warp
    /// </summary>
    private bool slowMoIsLockedIn = false;

    public bool dramaEnabled;
    float dramaCooldown;
    float dramaCooldownDur = 2f;

    bool timeFrozen;

    /// <summary>
    /// Accumulates scaled delta time only while this component updates, so TimeSince should be
    /// given values read from CurrentTime.
    /// </summary>
    private float timeCounter;
    public float CurrentTime => timeCounter;

    // P8-strict: compte-à-rebours des freezes basé sur unscaledDeltaTime, pas
    // sur Time.time actuel : avec Time.timeScale=0 (pause gameplay typique),
    // Time.time s'arrête aussi et les compteurs deltaTime-based sont figés.
    // unscaled reste vivant pendant n'importe quel timeScale.
    private float unscaledTimeCounter;
    public float CurrentTimeUnscaled => unscaledTimeCounter;

    /// <summary>
    /// Label of the current warp phase: Lerp In, Hold or Lerp Out.
    /// </summary>
    public string slowMoState;

    // ADM-59: warn-once guard pour le durcissement Time.timeScale fractionnaire côté serveur.
    private static bool serverTimeScaleWarned;

    /// <summary>
    /// While parked, the server clock is held at 0, but the last requested scale is still recorded
    /// and restored on release.
    /// </summary>
    private bool serverParked; // playable online server: simulation clock parking only
    private float serverParkingRequestedScale = 1f;

    /// <summary>
    /// Server scales collapse to 0 or 1: 0.2 becomes 1, and both -1 and 0 become 0.
    /// </summary>
    internal static float ServerTimeScaleFor(float value) => value <= 0f ? 0f : 1f;

    public bool ServerParked => serverParked;
    public void SetServerParking(bool parked)
    {
        // Repeated calls with the same value change nothing.
        if (parked == serverParked) return;
        serverParked = parked;
        // Manager-only assignment: record the game's request and apply it
        // through the one chokepoint (no slowdown while parked; the request
        // is restored on release — exactly the pause contract).
        ApplyTimeScale(serverParkingRequestedScale);
    }

    private void ApplyTimeScale(float value)
    {
        // On a server, a fractional value is replaced by ServerTimeScaleFor's result, with a
        // warning only once per process. The possibly changed value is then recorded as the
        // parking request.
        if (NetMode.IsServer)
        {
            float safe = ServerTimeScaleFor(value);
            if (safe != value)
            {
                if (!serverTimeScaleWarned)
                {
                    serverTimeScaleWarned = true;
                    Debug.LogWarning("[Refonte] TimeKeeper : timeScale fractionnaire bloqué côté serveur (forcé à 1).");
                }
                value = safe;
            }
        }
        serverParkingRequestedScale = value;
        // Parking overrides every request, including slow-mo and unpause.
        Time.timeScale = serverParked ? 0f : value;
    }

    void Update()
    {
        // Both counters advance in every game state, menus included.
        timeCounter += Time.deltaTime;
        unscaledTimeCounter += Time.unscaledDeltaTime;

        // Menu, Paused and Loading leave Time.timeScale untouched and reset audio to normal speed;
        // unlisted states only advance the counters.
        switch (Singleton<GameManager>.Instance.gameState)
        {
            case GameManager.GameState.Menu:
            case GameManager.GameState.Paused:
            case GameManager.GameState.Loading:
                Singleton<AudioManager>.Instance.SetTimeScale(1);
                return;
            case GameManager.GameState.Playing:
            case GameManager.GameState.TransitionOut:
            case GameManager.GameState.TransitionIn:
                UpdateTime();
                return;
        }
    }

    void UpdateTime()
    {
        // The baseline comes first, so a finished warp or freeze stops affecting the scale on the
        // next frame without extra cleanup.
        ApplyTimeScale(targetScale);

        // Warp timeline in unscaled seconds. With in 0.1, hold 1 and out 1, the scale eases in
        // over 0–0.1, holds over 0.1–1.1 and eases out over 1.1–2.1 with t = 1 − (timer − 1.1);
        // past 2.1 the warp ends.
        if (slowMoTimer < slowMoInDur + slowMoHoldDur + slowMoOutDur)
        {
            slowMo = true;
            slowMoTimer += Time.unscaledDeltaTime;

            float t = 0;
            if (slowMoTimer < slowMoInDur)
            {
                t = Mathf.Clamp01(slowMoTimer / slowMoInDur);
                t = Easing.EaseOut(t);
                slowMoState = "Lerp In";
            }
            else if (slowMoTimer < (slowMoInDur + slowMoHoldDur) || slowMoIsLockedIn)
            {
                // A locked warp stays in Hold, but only while the timer is under the total.
                t = 1;
                slowMoState = "Hold";
            }
            else if (!slowMoIsLockedIn)
            {
                t = 1f - Mathf.Clamp01((slowMoTimer - slowMoHoldDur - slowMoInDur) / slowMoOutDur);
                t = Easing.EaseIn(t);
                slowMoState = "Lerp Out";
            }

            // t of 0 gives targetScale and 1 gives slowScale; with target 1 and slow 0.2, t of 0.5
            // gives 0.6.
            ApplyTimeScale(Mathf.Lerp(targetScale, slowScale, t));
            Singleton<CameraFX>.Instance.UpdateVignette(Mathf.Clamp01(t));
        }
        else if (slowMo && !slowMoIsLockedIn)
        {
            // Only an unlocked warp is stopped. A locked one keeps slowMo and the lock set while
            // the scale returns to targetScale, so SlowMoEffect keeps returning early until
            // SetTimeScale or ResetTimeScale calls StopSlowMo.
            StopSlowMo();
        }

        // Audio is set before the freeze below, so it follows slow-mo but not freezes.
        Singleton<AudioManager>.Instance.SetTimeScale(Time.timeScale);

        // The freeze counts down in unscaled time because scaled time is stopped, and its 0
        // overrides everything above for this frame.
        if (freezeTimer > 0f)
        {
            freezeFrame = true;
            freezeTimer -= Time.unscaledDeltaTime;
            ApplyTimeScale(0);
        }
        else if (freezeFrame)
        {
            // First frame after a freeze: restore the scale captured when it began.
            freezeFrame = false;
            ApplyTimeScale(lastTimeScale);
        }

        // On a server with sourced freezes, a release is logged whenever the shared ledger returns
        // true for the current freeze flag.
        if (NetMode.IsServer
            && OnlineServerTimeEffects.ServerSourcedFreezeEnabled
            && OnlineServerFreezeLedger.Shared.ObserveFreezeActive(freezeFrame))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_FREEZE_RELEASED generation="
                + OnlineServerFreezeLedger.Shared.ReleaseGeneration
                + " frame=" + Time.frameCount + " atUnscaled=" + unscaledTimeCounter.ToString("F3"));
        }
    }

    void StopSlowMo()
    {
        slowMoIsLockedIn = false;
        slowMo = false;
        // MaxValue keeps the timeline test in UpdateTime false, and the zeroed durations let the
        // next SlowMoEffect start from an empty hold.
        slowMoTimer = float.MaxValue;
        slowMoInDur = 0;
        slowMoHoldDur = 0;
        slowMoOutDur = 0;

        ApplyTimeScale(targetScale);
    }

    /// <summary>
    /// Applique un time warp en plus des warps actuels (additif)
    /// </summary>
    /// <param name="holdDuration">Durée totale</param>
    /// <param name="inDuration">Durée du "en"</param>
    /// <param name="slowScale">Échelle visée</param>
    public void SlowMoEffect(float holdDuration, float inDuration = 0.1f, float slowScale = 0.2f, bool forceSlowMo = false)
    {
        if (NetMode.IsServer) return; // playable online server: presentation-only, no local clock warp
        if ((!forceSlowMo && !Singleton<SettingsManager>.Instance.GameOptions.enableSlowMo) || slowMoIsLockedIn)
            return;

        // Only a deeper slow-down replaces slowScale. At timeScale 1 a 0.2 request is taken, while
        // during a 0.2 warp a 0.5 request is ignored; a paused clock accepts any value.
        if (slowScale < Time.timeScale || Time.timeScale == 0)
            this.slowScale = slowScale;

        if (!slowMo)
        {
            slowMoInDur = inDuration;
            slowMoTimer = 0;
        }

        // The hold argument also sets the ease-out length.
        slowMoOutDur = holdDuration;

        // Is there an already active warp ?
        if (slowMo)
        {
            // Is the current warp about to end ?
            if(slowMoTimer > slowMoInDur + slowMoHoldDur - slowMoHoldDur * 0.15f) // 15% left
            {
                // In the last 15% of the hold or later, the warp jumps back to the start of its
                // hold. With in 0.1 and hold 1, a call at timer 1.0 (past 0.95) with hold 1 resets
                // the timer to 0.1 and the hold to 0.4, and the line below then brings the hold to
                // 0.6.
                slowMoTimer = slowMoInDur;
                slowMoHoldDur = holdDuration * 0.4f;
            }

            // An active warp gains 20% of the requested hold.
            slowMoHoldDur += holdDuration * 0.2f;
        }
        else
        {
            // A new warp adds to the hold that StopSlowMo leaves at zero.
            slowMoHoldDur += holdDuration;
        }
    }

    /// <summary>
    /// Remplace le time warp actuel par un nouveau (c equivalent a un reset de warp + slowmo)
    /// </summary>
    public void SlowMoTimeWarp(float holdDuration, float inDuration = 0.1f, float outDuration = 1f, float slowScale = 0.2f)
    {
        if (NetMode.IsServer) return; // playable online server: presentation-only, no local clock warp

        // A locked warp is never replaced.
        if (!slowMoIsLockedIn)
        {
            this.slowScale = slowScale;
            slowMoInDur = inDuration;
            slowMoOutDur = outDuration;
            slowMoTimer = 0;
            slowMoHoldDur = holdDuration;
        }
    }

    public void EndGoldenDiscRound()
    {
        SlowMoEffect(10f, 0.50f, 0.2f, forceSlowMo: true);
        // Locking after starting keeps later warp calls from replacing it; if a warp was already
        // locked, SlowMoEffect returns early and only the lock is set again.
        slowMoIsLockedIn = true;
    }

    public void EndMatch()
    {
        // The server stops its clock outright, and a targetScale of 0 keeps UpdateTime's baseline
        // at 0 on later frames.
        if (NetMode.IsServer)
        {
            targetScale = 0f;
            ApplyTimeScale(0f);
            return;
        }
        SlowMoEffect(10f, 0.50f, 0.015f, forceSlowMo: true);
        slowMoIsLockedIn = true;
    }

    public void PauseTime()
    {
        // A second pause must not record 0 as the restore value.
        if (Time.timeScale != 0)
        {
            lastTimeScale = Time.timeScale;
        }

        ApplyTimeScale(0);
    }

    public void UnPauseTime()
    {
        ApplyTimeScale(lastTimeScale);
    }

    internal static bool ShouldCaptureRestoreScale(bool freezeActive, float remainingFreeze)
    {
        // Capture only when no freeze is running, so a nested freeze does not save the frozen 0 as
        // the value to restore.
        return !freezeActive && remainingFreeze <= 0f;
    }

    public void FreezeFrame(float duration)
    {
        bool server = NetMode.IsServer;
        bool serverFreeze = server && OnlineServerTimeEffects.ServerSourcedFreezeEnabled;
        bool clientFreeze = !server && Singleton<SettingsManager>.Instance.GameOptions.freezeFramesEnabled;
        if (!OnlineServerFreezePolicy.ShouldApplyFreeze(server, serverFreeze, clientFreeze))
        {
            return;
        }

        if (server)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_FREEZE_BEGIN durationMs="
                + Mathf.RoundToInt(duration * 1000f)
                + " nested=" + (freezeFrame || freezeTimer > 0f)
                + " frame=" + Time.frameCount
                + " atUnscaled=" + unscaledTimeCounter.ToString("F3"));
        }

        if (ShouldCaptureRestoreScale(freezeFrame, freezeTimer))
        {
            lastTimeScale = Time.timeScale;
        }

        // Replaces rather than extends: a 0.1 s freeze arriving with 0.05 s left runs for 0.1 s
        // more.
        freezeTimer = duration;
    }

    public void SetTimeScale(float scale)
    {
        // In playing and transition states, UpdateTime reapplies targetScale on the next frame, so
        // the value set here lasts until then unless it equals targetScale.
        StopSlowMo();
        ApplyTimeScale(scale);
        // The vignette receives the scale itself as its amount.
        Singleton<CameraFX>.Instance.UpdateVignette(scale);
    }

    public void ResetTimeScale()
    {
        StopSlowMo();

        targetScale = 1;
        slowScale = 0.2f;

        ApplyTimeScale(1);

        Singleton<CameraFX>.Instance.UpdateVignette(0);
    }

    public float TimeSince(float time)
    {
        // Scaled, so time spent paused does not count.
        return timeCounter - time;
    }

    public float TimeSinceUnscaled(float time)
    {
        return unscaledTimeCounter - time;
    }
}
