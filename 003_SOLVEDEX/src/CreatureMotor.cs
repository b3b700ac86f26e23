/*
 * Procedurally poses a rigged creature every frame. Each Step first writes every bound bone back
 * to the bind pose captured in Bind, then layers offsets on top: a gait (walk, hop or hover, with
 * two-bone leg IK), a waddle overlay, spine lean and breathing, head look, arm IK, squash and
 * death poses, emote tracks, jiggle chains and eyes. Gameplay code calls Feed for per-frame motion
 * input and the event methods (throw, dash, hit, fall, death, spawn, celebrate and so on), which
 * only set flags and timers; Step does all the posing. Bind runs lazily from Step and again after
 * Rebind. Step's call order matters because later layers read values that earlier ones compute
 * this frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The motor can be driven by Unity's LateUpdate or by calling Step directly with a custom delta.
/// Public state reads such as WindupPose01 or DashAmt01 return values computed during the last
/// Step.
/// </summary>
public class CreatureMotor : MonoBehaviour
{
    public CreatureAvatar avatar;
    /// <summary>
    /// LateUpdate uses this flag to choose its frame clock, then multiplies by timeScale; a
    /// negative timeScale counts as zero.
    /// </summary>
    public bool useUnscaledTime;
    public float timeScale = 1f;

    /// <summary>
    /// Caps one step at 1/30 s so that a frame hitch advances filters, springs and timers by a
    /// bounded amount. A large delta would otherwise inject a huge velocity into the chain springs.
    /// </summary>
    private const float MaxDt = 1.0f / 30.0f;

    /// <summary>
    /// Holds the local position, rotation and scale of every posed transform. RestoreBinds writes
    /// these back at the start of each Step, so every layer adds its offset to the same rest pose
    /// instead of stacking onto last frame's result.
    /// </summary>
    private readonly List<BoneBind> binds = new List<BoneBind>();
    private bool bound;
    private CreatureMotionInput input;
    private bool hasInput;
    /// <summary>
    /// Smoothed horizontal velocity in the root's local units. velLocalRaw below is the unsmoothed
    /// per-frame value after the input-speed fallback.
    /// </summary>
    private Vector3 velLocal;
    private Vector3 velLocalRaw;
    private Vector3 axUp = Vector3.up;
    private Vector3 axRight = Vector3.right;
    private Vector3 axFwd = Vector3.forward;
    /// <summary>
    /// Motion personality values. Bind overwrites them from the creature script's motion block when
    /// one exists; otherwise these initializers apply.
    /// </summary>
    private float pWeight = 0.5f;
    private float pEnergy = 0.5f;
    private float pCadence = 2.2f;
    private float pBounce = 0.3f;
    private float pSway = 0.3f;
    private string pWindupStyle = "big";
    private string pDashStyle = "stretch";
    private string pDeathStyle = "deflate";
    /// <summary>
    /// The death style actually played by the current death. It differs from pDeathStyle only when
    /// ForceDeathStyle armed an override before OnDeath.
    /// </summary>
    private string pDeathStyleActive = "deflate";
    private string pLocomotion = "walk2";
    private Vector2 windupAim = Vector2.up;
    private float speed01;
    private bool wasDashing;
    /// <summary>
    /// Gait cycle position in turns, kept in [0,1) by Mathf.Repeat. Leg phases, arm swing and the
    /// waddle all read it.
    /// </summary>
    private float cyclePhase;
    private float animTime;
    private float breathPhase;

    private float headYaw;
    private float headPitch;
    private bool windupActive;
    private float windupT;
    private float windupPose;
    /// <summary>
    /// Nominal length in seconds of the release whip. UpdateVerbTimers divides by it, and
    /// OnThrowRelease's speed multiplier shortens it.
    /// </summary>
    private const float ReleaseDuration = 0.15f;
    private float releaseT = 1f;
    private Vector2 releaseAim = Vector2.up;
    private float releaseSpeedMul = 1f;
    private bool dashAnticipationPending;
    private bool dashVisualActive;
    private Vector2 dashDir = Vector2.up;
    private float dashSpinAngle;
    /// <summary>
    /// 999 means no dash is running, so every "dashT below a threshold" test stays false until
    /// OnDash sets it to 0.
    /// </summary>
    private float dashT = 999f;
    private float dashBlinkT;
    private float dashAmt;
    private bool dead;
    private float deathT;
    private float deathDuration = 0.8f;
    private string forcedDeathStyle;
    private int forcedToppleSide;
    private bool fallActive;
    private float fallT;
    private float fallImpulseClock;
    private float fallDur = 0.7f;
    private float pelvisBindLocalY = 0.3f;
    /// <summary>
    /// Normalized progress timers: a value of 1 or more means finished, so the hit squash and spawn
    /// pop start out inactive.
    /// </summary>
    private float hitT = 1f;
    private float spawnT = 1f;
    private bool stunActive;
    private bool retrieveActive;
    private float retrieveAmt;
    private bool hiddenActive;
    private float hiddenAmt;
    /// <summary>
    /// celebT also starts at 999 so the celebration envelope is zero until OnCelebrate resets it.
    /// celebAmt is the smoothed weight that the spine, arms and head read.
    /// </summary>
    private string celebKind = "wave"; private float celebT = 999f, celebDur = 1f, celebAmt;
    private string faceMood = "";
    /// <summary>
    /// A deterministic random stream forked from the avatar seed in Bind. It drives phases, topple
    /// side, blink and gaze timing and tic scheduling. It is only usable after Bind has run.
    /// </summary>
    private SplitMix64 rng;

    /// <summary>
    /// The root scale captured at Bind. ApplyRootScale rebuilds the squash factors from 1 every
    /// frame and multiplies them onto this value, so repeated scaling cannot drift.
    /// </summary>
    private Vector3 rootBindScale = Vector3.one;
    private float rsBodyRadius = 0.35f;
    private int toppleSide = 1;

    /// <summary>
    /// Used to derive velocity from root motion. hasRootDelta is false after Bind or OnSpawn, so
    /// the first following step measures no movement instead of a jump from a stale position.
    /// </summary>
    private Vector3 lastRootPos;
    private bool hasRootDelta;
    private Vector3 rootDeltaWorld;

    [Header("Regard — la tête ANTICIPE à contre-sens (r<0) puis suit avec overshoot (ζ<1)")]
    [SerializeField] private float headLookFreq = 2.1f;
    [SerializeField] private float headLookZeta = 0.5f;
    [SerializeField] private float headLookResponse = -1.5f;
    /// <summary>
    /// These are pose values recomputed each frame and shared between update passes. For example,
    /// the walk writes gaitRollDeg and strideHalfCur, and the spine and arms read them later in the
    /// same Step.
    /// </summary>
    private float gaitBlend;
    private float strideHalfCur;
    private float gaitRollDeg;
    private float leanDeg;
    /// <summary>
    /// pelvisVerbY is the vertical pelvis offset from verbs, celebration, hiding and emotes. It is
    /// rebuilt every frame in UpdateVerbTimers and consumed by the locomotion pass.
    /// </summary>
    private float pelvisVerbY;
    private float pelvisTicY;
    private float headTicRoll;
    private float headTicPitch;
    private float carryBlend;
    private float blinkForce;
    private float idleFactor;
    [Header("Bassin — retard filtré sur les changements de direction (inertie de masse)")]
    [SerializeField] private float pelvisLagFreq = 1.6f;
    [SerializeField] private float pelvisLagZeta = 0.55f;
    [SerializeField] private float pelvisLagGain = 0.055f;
    [SerializeField] private float pelvisLagMaxMul = 0.18f;
    /// <summary>
    /// The previous frame's raw local velocity, used to take a finite-difference acceleration for
    /// the lean.
    /// </summary>
    private Vector3 prevVelLocalRaw;
    [Header("Lean Overgrowth — torse incliné ∝ accélération observée, axe (up × accel)")]
    [SerializeField] private float leanAccelFreq = 1.7f;
    [SerializeField] private float leanAccelZeta = 0.65f;
    [SerializeField] private float leanAccelMaxDeg = 10f;
    [SerializeField] private float leanAccelRef = 4f;
    private Quaternion leanAccelRot = Quaternion.identity;
    [Header("Respiration additive — moyenne nulle, coupée pendant les verbes")]
    [SerializeField] private float breathHz = 0.35f;
    [SerializeField] private float breathAmp = 0.045f;
    [Header("Verbes — anticipation asymétrique (recul court, follow-through généreux)")]
    [SerializeField] private float windupZeta = 0.7f;
    [SerializeField] private float windupResponse = -1.2f;
    [SerializeField] private float windupFollowKick = 4f;
    [SerializeField] private float dashAnticipTime = 0.05f;
    /// <summary>
    /// Face timers: the next blink and the next gaze retarget are absolute times on animTime.
    /// blinkT is normalized blink progress, where 1 or more means no blink.
    /// </summary>
    private float nextBlinkAt = 1.5f;
    private float blinkT = 9f;
    private float nextGazeAt = 1f;
    private TicState[] tics = new TicState[0];

    private SecondOrderFilter headYawFilter;
    private SecondOrderFilterV3 pelvisVelFilter;
    /// <summary>
    /// Pelvis offset computed by UpdateVelocity and added inside ApplyPelvis, whichever locomotion
    /// mode is active.
    /// </summary>
    private Vector3 pelvisLagRs;
    private SecondOrderFilterV3 leanAccelFilter;
    private SecondOrderFilter windupFilter;
    private SecondOrderFilter gaitFilter;

    private float gaitYawDeg;
    [Header("Gait pro — bob:roll 2:1 strict, yaw de pas, overshoot & arc du pied")]
    [SerializeField] private float gaitWeightFreq = 2.2f;
    [SerializeField] private float gaitWeightZeta = 0.85f;
    [SerializeField] private float gaitSpeedRef = 0.22f;
    [SerializeField] private float gaitYawAmpDeg = 6.5f;
    [SerializeField] private float shoulderCounterMul = 1.3f;
    [SerializeField] private float stepOvershootMul = 1.5f;
    [SerializeField] private float stepArcHeightMul = 0.65f;
    [Header("Lois runevision — contact constant, vol ∝ foulée, levée ∝ distance derrière la hanche")]
    [SerializeField] private float contactDistMul = 0.8f;
    [SerializeField] private float dutyMin = 0.52f;
    [SerializeField] private float dutyMax = 0.8f;
    [SerializeField] private float flightLiftMul = 0.3f;
    [SerializeField] private float liftBackBoost = 0.5f;

    /// <summary>
    /// Per chain and per bone, the world-space simulated tip point and its velocity. chainLastBase
    /// holds the first bone's previous world position so base motion can feed back as lag. The wag
    /// arrays hold a temporary sway boost and its remaining time, set by the tail-wag tic.
    /// </summary>
    private Vector3[][] chainTipPos;
    private Vector3[][] chainTipVel;
    private Vector3[] chainLastBase;
    private float[] chainWagBoost;
    private float[] chainWagBoostT;
    /// <summary>
    /// When true, the next UpdateChains snaps every simulated tip back to its rest target with zero
    /// velocity.
    /// </summary>
    private bool chainsDirty;
    [Header("Jiggle anatomique — raideur des chaînes ∝ rayon de pièce (fin=souple, épais=raide)")]
    [SerializeField] private float chainThickRef = 0.55f;
    [SerializeField] private float chainStiffThin = 55f;
    [SerializeField] private float chainStiffThick = 260f;
    [SerializeField] private float chainDampThin = 9f;
    [SerializeField] private float chainDampThick = 22f;

    /// <summary>
    /// One radius per eye/pupil pair, derived in BindFace from the pupil's rest offset. It scales
    /// both pupil travel and brow lift.
    /// </summary>
    private float[] eyeRadiusRs;
    /// <summary>
    /// The number of extra blinks to chain right after the current one. The double-blink tic sets
    /// it to 1.
    /// </summary>
    private int queuedBlinks;
    private float gazeX, gazeY;
    private float gazeTargetX, gazeTargetY;

    private SOLVEDEX.Recompenses.LectureDePoses emote = new SOLVEDEX.Recompenses.LectureDePoses();

    /// <summary>
    /// Leg arrays are indexed like avatar.legs. Foot positions ending in Rs are in the root's local
    /// space; footPlantWorld keeps a stance foot pinned in world space.
    /// </summary>
    private float[] legPhaseOff;
    private Vector3[] footCurRs;
    private Vector3[] footPlantWorld;
    private bool[] footInStance;
    private Vector3[] footSwingStartRs;
    private float[] legL1;
    private float[] legL2;
    private float[] legMaxStride;
    private Vector3[] footBindRs;

    private float[] armL1;
    private float[] armL2;
    private Vector3[] armHandBindOffRs;

    [NonSerialized] public CreatureHandVerbs handVerbs;

    private float avgLegRestLen = 0.3f;
    /// <summary>
    /// float.MaxValue means no leg was measured. UpdateVelocity only uses this value to cap the
    /// pelvis lag when it is smaller than the body-radius cap.
    /// </summary>
    private float minLegStrideRs = float.MaxValue;

    [Header("Dandinement — signature mesurée sur la marche d'origine (docs/DANDINEMENT-MESURES.md)")]
    [SerializeField] private float waddleWeight = 0.65f;
    [SerializeField] private float waddleRollDeg = 14.8f;
    [SerializeField] private float waddleYawDeg = 15.1f;
    [SerializeField] private float waddleBobMul = 0.097f;
    [SerializeField] private float waddleLiftMul = 0.13f;
    [SerializeField] private float waddleSwayMul = 0.038f;
    [SerializeField] private float waddleNeckYawMul = 0.26f;
    [SerializeField] private float waddleNeckRollMul = 0.23f;
    [SerializeField] private float waddleNeckBobMul = 0.78f;
    [SerializeField] private float waddleRollMaxDeg = 18f;
    [SerializeField] private float waddleCadenceRef = 4.5f;
    [SerializeField] private float waddleCadenceFloor = 0.55f;
    [SerializeField] private float waddleRollFreqCap = 1.7f;
    [SerializeField] private float waddleRollCalmRef = 2.6f;
    [SerializeField] private float waddleRollCalmFloor = 0.6f;
    [SerializeField] private float waddleYawCalmRef = 2.6f;
    [SerializeField] private float waddleYawCalmFloor = 0.4f;
    /// <summary>
    /// This field is static, so one preset is shared by every motor. Each instance compares it with
    /// appliedWaddlePreset and copies that preset's tuning on the first waddle update after a
    /// change.
    /// </summary>
    public static string WaddlePreset = "calme";
    private float waddleRollCyc;
    private float waddleLiftMaxRs = 0.1f;
    private string appliedWaddlePreset;
    /// <summary>
    /// Phase offsets in turns, subtracted inside the waddle roll and bob cosines to place the roll
    /// peak and the top of the bob within the cycle.
    /// </summary>
    private const float WaddleRollPhase = 0.22f;
    private const float WaddleBobTopPhase = 0.35f;
    /// <summary>
    /// UpdateWalk publishes these for UpdateWaddle. UpdateLocomotion zeroes them first, so they
    /// stay 0 under hop or hover.
    /// </summary>
    private float gaitFreqCur;
    private float gaitBobAmpCur;

    /// <summary>
    /// One captured rest pose of a transform. A null t is skipped on restore.
    /// </summary>
    private struct BoneBind
    {
        public Transform t;
        public Vector3 localPos;
        public Quaternion localRot;
        public Vector3 localScale;
    }

    /// <summary>
    /// Runtime state of one idle tic. Because it is a struct, UpdateTics edits a copy and must
    /// store it back into the array.
    /// </summary>
    private struct TicState
    {
        public int kind;
        public float period;
        public float strength;
        public float nextAt;
        public float activeT;
        public bool active;
        public float sideSign;
        public bool fired;
    }

    public float WindupPose01 => windupPose;

    /// <summary>
    /// A sine bump over the release: 0 at the start, 1 at the midpoint and 0 again once releaseT
    /// reaches 1.
    /// </summary>
    public float ReleaseWhip01 => releaseT < 1f ? Mathf.Sin(Mathf.Clamp01(releaseT) * Mathf.PI) : 0f;

    public float CarryBlend01 => carryBlend;

    public float DashAmt01 => dashAmt;

    public bool IsDeadVisual => dead;

    /// <summary>
    /// Stores the input by value. It stays in effect for every later Step until the next Feed, and
    /// hasInput is never cleared once set.
    /// </summary>
    public void Feed(in CreatureMotionInput motionInput)
    {
        input = motionInput;
        hasInput = true;
    }

    /// <summary>
    /// Arms a one-shot override that the next OnDeath consumes and clears. With side 0, the
    /// randomly chosen topple side is kept. OnSpawn also discards a pending override.
    /// </summary>
    public void ForceDeathStyle(string style, int side = 0)
    {
        forcedDeathStyle = style;
        forcedToppleSide = side;
    }

    /// <summary>
    /// duration is floored at 0.2 s, which keeps fallT/fallDur well defined. Zeroing the countdown
    /// makes ApplyFallPose fire its first repeating shake on the next step, on top of this initial
    /// chain impulse.
    /// </summary>
    public void OnFallStart(float duration)
    {
        if (dead) return;
        InterrompreLEmote();
        fallActive = true;
        fallT = 0f;
        fallDur = Mathf.Max(0.2f, duration);
        fallImpulseClock = 0f;
        ImpulseChains(5f, 0.9f);
    }

    /// <summary>
    /// Ends the fall and sets hitT to 0, which plays the 0.25 s hit squash in ApplyRootScale as a
    /// landing jolt.
    /// </summary>
    public void OnFallSaved() { fallActive = false; fallT = 0f; hitT = 0f; }

    /// <summary>
    /// A near-zero direction keeps the previous aim. windupT counts up only while the windup stays
    /// active.
    /// </summary>
    public void OnThrowWindup(Vector2 dir)
    {
        if (dead) return;
        InterrompreLEmote();
        windupActive = true;
        windupT = 0f;
        if (dir.sqrMagnitude > 1e-4f) windupAim = dir.normalized;
    }

    /// <summary>
    /// speed is clamped to [0.4, 3] and scales how fast releaseT advances. For example, 2 finishes
    /// the whip in 0.15/2 = 0.075 s. The windup filter is kicked with a negative value, and
    /// UpdateVerbTimers lets windupPose dip to -0.3 for that follow-through. A missing direction
    /// falls back to the windup aim.
    /// </summary>
    public void OnThrowRelease(Vector2 dir, float speed = 1f)
    {
        if (dead) return;
        InterrompreLEmote();
        windupActive = false;
        releaseT = 0f;
        releaseSpeedMul = Mathf.Clamp(speed, 0.4f, 3f);
        releaseAim = dir.sqrMagnitude > 1e-4f ? dir.normalized : windupAim;
        windupFilter.Kick(-windupFollowKick);
        ImpulseChains(6f, 1f);
    }

    public void OnThrowCancel() { windupActive = false; }

    /// <summary>
    /// Restarts every dash timer, including the spin angle, so each dash begins from a fresh
    /// anticipation squash. dashVisualActive later ends in UpdateVerbTimers once input stops
    /// reporting a dash.
    /// </summary>
    public void OnDash(Vector2 dir)
    {
        if (dead) return;
        InterrompreLEmote();
        dashAnticipationPending = true;
        dashVisualActive = true;
        dashT = 0f;
        dashSpinAngle = 0f;
        dashBlinkT = 0f;
        if (dir.sqrMagnitude > 1e-4f) dashDir = dir.normalized;
    }

    /// <summary>
    /// Ignores repeated calls, so the first death style and timer stick. Every active verb is
    /// cleared so that only the death pose layers remain.
    /// </summary>
    public void OnDeath()
    {
        if (dead) return;
        dead = true;
        deathT = 0f;
        CouperLEmote();
        windupActive = false;
        windupPose = 0f;
        windupFilter.Reset(0f);
        dashVisualActive = false;
        fallActive = false;
        stunActive = false;
        retrieveActive = false;
        celebT = 999f; celebAmt = 0f;
        // The forced style wins only once. Its side overrides toppleSide only when non-zero, and
        // both values are cleared so a later death uses the script's style again.
        if (!string.IsNullOrEmpty(forcedDeathStyle))
        {
            pDeathStyleActive = forcedDeathStyle;
            if (forcedToppleSide != 0) toppleSide = forcedToppleSide;
            forcedDeathStyle = null;
            forcedToppleSide = 0;
        }
        else
        {
            pDeathStyleActive = pDeathStyle;
        }
        // deathDuration normalizes the death timeline in ApplyDeathPose and ApplyRootScale. "flat"
        // takes the constant's value of 0.22 s; unknown styles get 0.7 s.
        switch (pDeathStyleActive)
        {
            case "poof":
                deathDuration = 0.45f;
                break;
            case "spin":
                deathDuration = 0.9f;
                break;
            case "topple":
                deathDuration = 0.8f;
                break;
            case "slicetopple":
                deathDuration = 1.45f;
                break;
            case "flat":
                deathDuration = WaddleRollPhase;
                break;
            default:
                deathDuration = 0.7f;
                break;
        }
    }

    /// <summary>
    /// Returns the motor to a living rest state and starts the 0.55 s spawn pop. It does not
    /// rebind, so the bone set and lengths from the last Bind remain.
    /// </summary>
    public void OnSpawn()
    {
        dead = false;
        deathT = 0f;
        fallActive = false;
        fallT = 0f;
        forcedDeathStyle = null;
        forcedToppleSide = 0;
        windupActive = false;
        windupT = 0f;
        windupPose = 0f;
        releaseT = 1f;
        hitT = 1f;
        stunActive = false;
        retrieveActive = false;
        retrieveAmt = 0f;
        hiddenActive = false;
        hiddenAmt = 0f;
        celebT = 999f; celebAmt = 0f;
        CouperLEmote(); faceMood = "";
        dashVisualActive = false;
        dashAnticipationPending = false;
        dashT = 999f;
        dashAmt = 0f;
        spawnT = 0f;
        hasRootDelta = false;
        velLocal = Vector3.zero;
        gaitBlend = 0f;
        // rng exists only after Bind, so before that the phase starts at 0.
        cyclePhase = bound ? rng.NextFloat() : 0f;
        headYawFilter.Reset(0f);
        pelvisVelFilter.Reset(Vector3.zero);
        leanAccelFilter.Reset(Vector3.zero);
        windupFilter.Reset(0f);
        gaitFilter.Reset(0f);
        prevVelLocalRaw = Vector3.zero;
        pelvisLagRs = Vector3.zero;
        leanAccelRot = Quaternion.identity;
        gaitYawDeg = 0f;
        ResetLegs();
        // Marks chains dirty rather than touching them here; the next UpdateChains snaps them to
        // rest.
        ResetChains();
    }

    /// <summary>
    /// Restarts the 0.25 s hit squash, interrupts any emote and kicks the chains. It has no effect
    /// while dead.
    /// </summary>
    public void OnHit()
    {
        if (dead) return;
        InterrompreLEmote();
        hitT = 0f;
        ImpulseChains(4f, 0.7f);
    }

    /// <summary>
    /// Requests made while dead are stored as false, so a stun cannot start on a corpse. OnDeath
    /// and OnSpawn clear it as well.
    /// </summary>
    public void SetStunned(bool on) { stunActive = on && !dead; }

    public void SetRetrieving(bool on) { retrieveActive = on && !dead; }
    public bool RetrieveHeld => retrieveActive;

    /// <summary>
    /// Not gated on death, unlike stun and retrieve.
    /// </summary>
    public void SetHidden(bool on) { hiddenActive = on; }

    /// <summary>
    /// null is stored as an empty string, which matches no mood case in UpdateFace.
    /// </summary>
    public void SetFaceMood(string mood) { faceMood = mood != null ? mood : ""; }

    /// <summary>
    /// Any kind other than "hero" plays as "wave". The hero version runs 2.283 s and the wave 1 s;
    /// UpdateVerbTimers turns celebT into the fade envelope.
    /// </summary>
    public void OnCelebrate(string kind)
    {
        if (dead) return;
        InterrompreLEmote();
        celebKind = (kind == "hero") ? "hero" : "wave";
        celebDur = celebKind == "hero" ? 2.283f : 1f;
        celebT = 0f;
        ImpulseChains(3f, 0.6f);
    }

    /// <summary>
    /// Forces the next Step to run Bind again, recapturing the bind pose and all derived lengths.
    /// </summary>
    public void Rebind() { bound = false; }

    /// <summary>
    /// LateUpdate runs after every Update in the frame, so the root's movement for this frame is
    /// already applied when velocity is measured.
    /// </summary>
    private void LateUpdate()
    {
        float frameDt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        Step(frameDt * Mathf.Max(0f, timeScale));
    }

    /// <summary>
    /// Any dt is accepted; it is clamped to [0.0001, MaxDt]. If Bind fails because there is no
    /// avatar or root, nothing is posed and animTime does not advance.
    /// </summary>
    public void Step(float dt)
    {
        if (!bound && !Bind()) return;
        dt = Mathf.Clamp(dt, 0.0001f, MaxDt);
        animTime += dt;
        // Restoring the bind pose before any layer runs makes all of the pose writes below
        // additive offsets for this frame only.
        RestoreBinds();

        Transform rt = avatar.root;
        axUp = rt.up;
        axRight = rt.right;
        axFwd = rt.forward;

        // Velocity, verb timers and root scale run first because every later layer reads speed01,
        // idleFactor, pelvisVerbY, dashAmt or windupPose.
        UpdateVelocity(dt);
        UpdateVerbTimers(dt);
        ApplyRootScale();

        // While dead, only the death pose, chains and face run. Locomotion, tics, spine, head and
        // arms stay at the restored bind pose.
        if (dead)
        {
            deathT += dt;
            ApplyDeathPose();
            UpdateChains(dt);
            UpdateFace(dt);
            return;
        }

        // Tics run before locomotion so that pelvisTicY and the head tic angles exist when the
        // pelvis and head are posed. UpdateWaddle must follow UpdateLocomotion because it reads
        // the walk's roll, yaw, frequency, bob and foot positions. Chains come after all body
        // bones, so they spring from the final pose.
        UpdateTics(dt);
        UpdateLocomotion(dt);
        UpdateWaddle(dt);
        UpdateSpineAndHead(dt);
        UpdateArms(dt);
        ApplyFallPose(dt);
        UpdateChains(dt);
        UpdateFace(dt);
    }

    /// <summary>
    /// Over fallDur the pelvis sinks to 85% of its bind height below rest, and it wobbles faster (3
    /// to 6 Hz) and wider (6° to 14°). The head tips forward and counter-rolls at 60% of the
    /// wobble.
    /// </summary>
    private void ApplyFallPose(float dt)
    {
        if (!fallActive || dead) return;
        fallT += dt;
        float f = Mathf.Clamp01(fallT / fallDur);
        fallImpulseClock -= dt;
        if (fallImpulseClock <= 0f)
        {
            // The shake interval shrinks from 0.22 s to 0.1 s as the fall progresses, and each
            // shake is stronger: its impulse goes from 3.5 to 6.5.
            fallImpulseClock = Mathf.Lerp(0.22f, 0.1f, f);
            ImpulseChains(3.5f + 3f * f, 0.8f);
        }

        Transform pm = avatar.pelvis;
        if (pm == null) return;
        pm.localPosition += Vector3.down * (pelvisBindLocalY * 0.85f * f);
        float wobble = Mathf.Sin(animTime * Mathf.PI * 2f * Mathf.Lerp(3f, 6f, f)) * Mathf.Lerp(6f, 14f, f);
        pm.localRotation = Quaternion.Euler(0f, 0f, wobble) * pm.localRotation;

        Transform hb = avatar.headBone;
        if (hb != null)
        {
            hb.localRotation = Quaternion.Euler(-18f * (1f - f * 0.5f), 0f, -wobble * 0.6f) * hb.localRotation;
        }
    }

    #region Jouer une émote

    /// <summary>
    /// These report zero weight and time when no emote is playing, so callers can read them without
    /// checking EmoteEnCours.
    /// </summary>
    public bool EmoteEnCours => emote.EnCours;

    public float PoidsDeLEmote => emote.EnCours ? emote.poids : 0f;

    public float TempsDeLEmote => emote.EnCours ? emote.temps : 0f;

    /// <summary>Jouer une émote : les poses seules, le mouvement est
    /// celui de la créature. <c>false</c> quand la lecture est refusée.</summary>
    public bool JouerLEmote(SOLVEDEX.Recompenses.PosesDEmote poses)
    {
        if (poses == null || dead || !poses.EstLisible) return false;
        celebT = 999f;
        emote.Demarrer(poses);
        TirerLesImpulsionsDeLEmote();
        return true;
    }

    public void InterrompreLEmote() { emote.Interrompre(); }

    private void CouperLEmote() { emote.Couper(); }

    /// <summary>
    /// Drains every impulse that has come due this frame, since several can fall inside one step.
    /// </summary>
    private void TirerLesImpulsionsDeLEmote()
    {
        SOLVEDEX.Recompenses.ImpulsionDePose coup;
        while (emote.ImpulsionEchue(out coup)) ImpulseChains(coup.force, coup.quantite);
    }

    /// <summary>
    /// An emote yields to any active gameplay verb, and also to input that shows dashing, aiming,
    /// or a planar speed above 2.2.
    /// </summary>
    private bool UnGesteDeJeuEnCours()
    {
        if (windupActive || releaseT < 1f || dashVisualActive || stunActive
            || retrieveActive || hiddenActive || fallActive) return true;
        if (!hasInput) return false;
        return input.isDashing || input.aimDirection.sqrMagnitude > 0.01f || input.planarVelocity.magnitude > 2.2f;
    }

    /// <summary>
    /// Called from UpdateVerbTimers after pelvisVerbY has been rebuilt for the frame, so the
    /// emote's spine position tracks add on top of the verb offset. Only their Y component is used,
    /// scaled by rsBodyRadius and the emote weight. Avancer still runs on the frame an interruption
    /// happens.
    /// </summary>
    private void AvancerLEmote(float dt)
    {
        if (!emote.EnCours) return;
        if (UnGesteDeJeuEnCours()) emote.Interrompre();
        emote.Avancer(dt);
        TirerLesImpulsionsDeLEmote();
        if (!emote.Ecrit) return;
        float t = emote.TempsDesCourbes, w = emote.poids;
        for (int i = 0; i < emote.poses.pistes.Count; i++)
        {
            var piste = emote.poses.pistes[i];
            if (piste == null || piste.canal != SOLVEDEX.Recompenses.CanalDePose.Colonne
                || piste.grandeur != SOLVEDEX.Recompenses.GrandeurDePose.Position || !PisteJoue(piste)) continue;
            pelvisVerbY += piste.Evaluer(t).y * rsBodyRadius * w;
        }
    }

    /// <summary>
    /// Tracks flagged SansBras play only on creatures with no arms; all other tracks always play.
    /// </summary>
    private bool PisteJoue(SOLVEDEX.Recompenses.PisteDePose p)
    {
        return p.condition != SOLVEDEX.Recompenses.ConditionDePiste.SansBras || avatar.arms.Count == 0;
    }

    /// <summary>
    /// Rotation tracks are premultiplied onto the restored local rotation, scaled by the weight.
    /// Scale tracks blend from 1 toward the track value: a value of 1.2 at weight 0.5 scales by
    /// 1.1. Channels other than spine, chest and neck are handled elsewhere.
    /// </summary>
    private void PoserLEmoteSurLaColonne()
    {
        if (!emote.Ecrit) return;
        float t = emote.TempsDesCourbes, w = emote.poids;
        for (int i = 0; i < emote.poses.pistes.Count; i++)
        {
            var piste = emote.poses.pistes[i];
            if (piste == null || !PisteJoue(piste)) continue;
            Transform os = piste.canal == SOLVEDEX.Recompenses.CanalDePose.Colonne ? avatar.spineMid
                : piste.canal == SOLVEDEX.Recompenses.CanalDePose.Poitrine ? avatar.chest
                : piste.canal == SOLVEDEX.Recompenses.CanalDePose.Cou ? avatar.neck : null;
            if (os == null) continue;
            Vector3 v = piste.Evaluer(t);
            if (piste.grandeur == SOLVEDEX.Recompenses.GrandeurDePose.Rotation)
                os.localRotation = Quaternion.Euler(v.x * w, v.y * w, v.z * w) * os.localRotation;
            else if (piste.grandeur == SOLVEDEX.Recompenses.GrandeurDePose.Echelle)
                os.localScale = Vector3.Scale(os.localScale,
                    new Vector3(1f + (v.x - 1f) * w, 1f + (v.y - 1f) * w, 1f + (v.z - 1f) * w));
        }
    }

    /// <summary>
    /// Accumulates head rotation tracks into the caller's extra angles, so they stack with the
    /// stun, celebration and hiding offsets before the single head rotation is applied.
    /// </summary>
    private void AjouterLEmoteALaTete(ref float tangage, ref float lacet, ref float roulis)
    {
        if (!emote.Ecrit || avatar.headBone == null) return;
        float t = emote.TempsDesCourbes, w = emote.poids;
        for (int i = 0; i < emote.poses.pistes.Count; i++)
        {
            var p = emote.poses.pistes[i];
            if (p == null || p.canal != SOLVEDEX.Recompenses.CanalDePose.Tete
                || p.grandeur != SOLVEDEX.Recompenses.GrandeurDePose.Rotation || !PisteJoue(p)) continue;
            Vector3 v = p.Evaluer(t);
            tangage += v.x * w; lacet += v.y * w; roulis += v.z * w;
        }
    }

    /// <summary>
    /// Scales the head after its rotation is applied, blending each factor from 1 toward the track
    /// value by the emote weight.
    /// </summary>
    private void PoserLEchelleDeLEmoteSurLaTete()
    {
        if (!emote.Ecrit || avatar.headBone == null) return;
        float t = emote.TempsDesCourbes, w = emote.poids;
        for (int i = 0; i < emote.poses.pistes.Count; i++)
        {
            var p = emote.poses.pistes[i];
            if (p == null || p.canal != SOLVEDEX.Recompenses.CanalDePose.Tete
                || p.grandeur != SOLVEDEX.Recompenses.GrandeurDePose.Echelle || !PisteJoue(p)) continue;
            Vector3 v = p.Evaluer(t);
            avatar.headBone.localScale = Vector3.Scale(avatar.headBone.localScale,
                new Vector3(1f + (v.x - 1f) * w, 1f + (v.y - 1f) * w, 1f + (v.z - 1f) * w));
        }
    }

    /// <summary>
    /// Track values are in arm lengths relative to the shoulder, with x mirrored by the arm side.
    /// Each matching track pulls the current target toward its point by the emote weight, in track
    /// order. The later reach clamp in UpdateArms still applies.
    /// </summary>
    private void CibleDeLEmotePourLeBras(CreatureAvatar.AvatarArm arm, Vector3 shoulderRs, float len, ref Vector3 target)
    {
        if (!emote.Ecrit) return;
        float t = emote.TempsDesCourbes, w = emote.poids;
        int nombreDeBras = avatar.arms.Count;
        for (int i = 0; i < emote.poses.pistes.Count; i++)
        {
            var p = emote.poses.pistes[i];
            if (p == null || p.grandeur != SOLVEDEX.Recompenses.GrandeurDePose.Main
                || !BrasConcerne(p.canal, arm.holdsWeapon, nombreDeBras)) continue;
            Vector3 v = p.Evaluer(t);
            Vector3 cible = shoulderRs + new Vector3(arm.side * v.x * len, v.y * len, v.z * len);
            target = Vector3.Lerp(target, cible, w);
        }
    }

    /// <summary>Un canal vise un bras selon ce que la créature porte.</summary>
    public static bool BrasConcerne(SOLVEDEX.Recompenses.CanalDePose canal, bool porteLeFrisbee, int nombreDeBras)
    {
        switch (canal)
        {
            case SOLVEDEX.Recompenses.CanalDePose.BrasLibre: return !porteLeFrisbee || nombreDeBras == 1;
            case SOLVEDEX.Recompenses.CanalDePose.BrasArme: return porteLeFrisbee;
            case SOLVEDEX.Recompenses.CanalDePose.TousLesBras: return true;
            default: return false;
        }
    }
    #endregion

    /// <summary>
    /// Captures the rest pose of every transform under the root except descendants of a HatJoint or
    /// FaceJoint, then derives lengths, personality and filters. It returns false without changes
    /// when there is no avatar or root.
    /// </summary>
    private bool Bind()
    {
        if (avatar == null || avatar.root == null) return false;

        binds.Clear();
        Transform[] all = avatar.root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == avatar.root) continue;
            // Walks up from the transform itself toward the root. If any ancestor, or the
            // transform itself, is a HatJoint or FaceJoint, the transform is skipped unless it is
            // that joint. So the joint itself keeps its bind pose while its children are left
            // alone.
            bool dead = false;
            for (Transform parent = all[i]; parent != null && parent != avatar.root; parent = parent.parent)
            {
                if (parent.name == "HatJoint" || parent.name == "FaceJoint")
                {
                    dead = all[i] != parent;
                    break;
                }
            }
            if (dead) continue;
            binds.Add(new BoneBind
            {
                t = all[i],
                localPos = all[i].localPosition,
                localRot = all[i].localRotation,
                localScale = all[i].localScale
            });
        }

        rootBindScale = avatar.root.localScale;
        // Body radius divided by envelopeScale, with guards that keep both the divisor and the
        // result positive. Most offsets below scale with this value.
        rsBodyRadius = Mathf.Max(0.02f, avatar.bodyRadius / Mathf.Max(0.0001f, avatar.envelopeScale));
        pelvisBindLocalY = avatar.pelvis != null ? avatar.pelvis.localPosition.y : 0.3f;

        CreatureScript s = avatar.script;
        ScriptMotion m = s != null ? s.motion : null;
        // Locomotion names are trimmed and lowercased. Anything other than "hop" or "hover" is
        // handled as the walk by UpdateLocomotion.
        pLocomotion = s != null && !string.IsNullOrEmpty(s.locomotion) ? s.locomotion.Trim().ToLowerInvariant() : "walk2";
        if (m != null)
        {
            pWeight = Mathf.Clamp01(m.weight);
            pEnergy = Mathf.Clamp01(m.energy);
            // A non-positive cadence means unset and falls back to 2.2; otherwise it is clamped to
            // [0.5, 5].
            pCadence = m.gaitCadence > 0f ? Mathf.Clamp(m.gaitCadence, 0.5f, 5f) : 2.2f;
            pBounce = Mathf.Clamp01(m.gaitBounce);
            pSway = Mathf.Clamp01(m.gaitSway);
            pWindupStyle = LowerOr(m.windupStyle, "big");
            pDashStyle = LowerOr(m.dashStyle, "stretch");
            pDeathStyle = LowerOr(m.deathStyle, "deflate");
        }
        pDeathStyleActive = pDeathStyle;

        // Forking with a fixed salt gives this motor its own stream derived from the avatar seed,
        // so the draws below and later are repeatable for a given seed and call order.
        rng = new SplitMix64(avatar.seed).Fork(0xA71AE5UL);
        animTime = 0f;
        cyclePhase = rng.NextFloat();
        breathPhase = rng.NextFloat();
        toppleSide = rng.Chance(0.5f) ? 1 : -1;

        // The windup period depends on style: 0.12 s for sneaky, 0.35 s for lazy, and 0.22 s
        // otherwise. The windup filter frequency is 0.55 divided by that period, so the default
        // gives 2.5.
        float shotPeriod = pWindupStyle == "sneaky" ? 0.12f : pWindupStyle == "lazy" ? WaddleBobTopPhase : WaddleRollPhase;
        // The head filter frequency scales from 0.8x to 1.2x with energy.
        headYawFilter.Configure(headLookFreq * (0.8f + 0.4f * pEnergy), headLookZeta, headLookResponse);
        headYawFilter.Reset(0f);
        pelvisVelFilter.Configure(pelvisLagFreq, pelvisLagZeta, 0f);
        pelvisVelFilter.Reset(Vector3.zero);
        leanAccelFilter.Configure(leanAccelFreq, leanAccelZeta, 0f);
        leanAccelFilter.Reset(Vector3.zero);
        windupFilter.Configure(0.55f / Mathf.Max(0.05f, shotPeriod), windupZeta, windupResponse);
        windupFilter.Reset(0f);
        gaitFilter.Configure(gaitWeightFreq, gaitWeightZeta, 0f);
        gaitFilter.Reset(0f);
        prevVelLocalRaw = Vector3.zero;
        pelvisLagRs = Vector3.zero;
        leanAccelRot = Quaternion.identity;
        gaitYawDeg = 0f;

        axUp = avatar.root.up;
        axRight = avatar.root.right;
        axFwd = avatar.root.forward;

        // Legs and arms are bound first because BindWaddle reads legL1 and legL2. The face and tic
        // binds draw from the rng that was created above.
        BindLegsAndArms();
        BindWaddle();
        BindChains();
        BindFace();
        BindTics();

        // Seeding lastRootPos and clearing hasRootDelta means the first Step measures no movement.
        lastRootPos = avatar.root.position;
        hasRootDelta = false;
        bound = true;
        return true;
    }

    /// <summary>
    /// Destroyed transforms are skipped. Every other bound transform gets its captured local
    /// position, rotation and scale back.
    /// </summary>
    private void RestoreBinds()
    {
        for (int i = 0; i < binds.Count; i++)
        {
            BoneBind b = binds[i];
            if (b.t == null) continue;
            b.t.localPosition = b.localPos;
            b.t.localRotation = b.localRot;
            b.t.localScale = b.localScale;
        }
    }

    /// <summary>
    /// Measures root motion per step, converts it to root-local horizontal velocity, and smooths
    /// it. It then derives speed01, idleFactor, the static lean, the pelvis lag offset and an
    /// acceleration-driven lean rotation.
    /// </summary>
    private void UpdateVelocity(float dt)
    {
        Transform rt = avatar.root;
        Vector3 worldPos = rt.position;
        Vector3 rawVelWorld = Vector3.zero;
        if (hasRootDelta)
        {
            rootDeltaWorld = worldPos - lastRootPos;
            rawVelWorld = rootDeltaWorld / dt;
        }
        else
        {
            rootDeltaWorld = Vector3.zero;
            hasRootDelta = true;
        }
        lastRootPos = worldPos;
        // Speeds above 30 units per second are treated as a teleport, and both the velocity and
        // the delta are discarded for that step.
        if (rawVelWorld.sqrMagnitude > 30f * 30f)
        {
            rawVelWorld = Vector3.zero;
            rootDeltaWorld = Vector3.zero;
        }
        Vector3 rawVelLocal = rt.InverseTransformVector(rawVelWorld);
        velLocalRaw = new Vector3(rawVelLocal.x, 0f, rawVelLocal.z);

        float desired = hasInput ? input.planarVelocity.magnitude : 0f;
        // When the root barely moves but input asks for speed, the input speed is converted to
        // local units as a forward velocity. This keeps the gait running when another system holds
        // the root still.
        if (velLocalRaw.magnitude < 0.02f && desired > 0.05f)
        {
            velLocalRaw = Vector3.forward * (desired / Mathf.Max(0.0001f, avatar.envelopeScale));
        }
        // Exponential smoothing at rate 12 per second, independent of frame rate. At dt = 1/60
        // each step moves about 18% of the way toward the raw value.
        velLocal = Vector3.Lerp(velLocal, velLocalRaw, 1f - Mathf.Exp(-12f * dt));

        // Multiplying by envelopeScale undoes the division applied to the fallback velocity.
        // speed01 is that speed over input.maxSpeed, or over 6 when there is no usable max speed.
        float speedRs = velLocal.magnitude * avatar.envelopeScale;
        float maxSpeed = hasInput && input.maxSpeed > 0.05f ? input.maxSpeed : 6f;
        speed01 = Mathf.Clamp01(speedRs / maxSpeed);

        // idleFactor is 1 at rest and 0 at 15% of max speed or above. For example, speed01 = 0.075
        // gives 0.5.
        idleFactor = 1f - Mathf.Clamp01(speed01 / 0.15f);
        leanDeg = Mathf.Clamp(speed01 * 7f, 0f, 16f) * (0.7f + 0.6f * pWeight);

        // The lag is the gap between a slowly filtered velocity and the current one. It is nonzero
        // only while velocity changes, so the pelvis trails turns and starts. It is capped at 18%
        // of the body radius and at 8% of the shortest leg stride.
        Vector3 lagTarget = (pelvisVelFilter.Step(dt, velLocal) - velLocal) * pelvisLagGain;
        lagTarget.y = 0f;
        float lagMaxRs = pelvisLagMaxMul * rsBodyRadius;
        if (minLegStrideRs < float.MaxValue)
        {
            lagMaxRs = Mathf.Min(lagMaxRs, minLegStrideRs * 0.08f);
        }
        if (lagTarget.sqrMagnitude > lagMaxRs * lagMaxRs)
        {
            lagTarget = lagTarget.normalized * lagMaxRs;
        }
        pelvisLagRs = lagTarget;

        // refMs is the max speed in local units. Raw acceleration is capped at twice refMs times
        // leanAccelRef before filtering, so a single spike cannot tip the torso.
        float refMs = maxSpeed / Mathf.Max(0.0001f, avatar.envelopeScale);
        Vector3 accelLocal = (velLocalRaw - prevVelLocalRaw) / dt;
        prevVelLocalRaw = velLocalRaw;
        float clampAccel = refMs * leanAccelRef * 2f;
        if (accelLocal.sqrMagnitude > clampAccel * clampAccel)
        {
            accelLocal = accelLocal.normalized * clampAccel;
        }
        Vector3 accelFiltered = leanAccelFilter.Step(dt, accelLocal);
        accelFiltered.y = 0f;
        float accelMag = accelFiltered.magnitude;
        if (accelMag > 1e-5f)
        {
            // The lean grows linearly with acceleration up to leanAccelMaxDeg. With refMs = 6 and
            // leanAccelRef = 4 the reference is 24, so an acceleration of 12 gives 5° about the
            // axis up × acceleration direction.
            float targetDeg = Mathf.Min(leanAccelMaxDeg, accelMag / Mathf.Max(0.0001f, refMs * leanAccelRef) * leanAccelMaxDeg);
            leanAccelRot = Quaternion.AngleAxis(targetDeg, Vector3.Cross(Vector3.up, accelFiltered / accelMag));
        }
        else
        {
            leanAccelRot = Quaternion.identity;
        }
    }

    /// <summary>
    /// Advances all verb timers, filters windupPose, blends dash, carry, retrieve and hidden
    /// weights, and rebuilds pelvisVerbY from scratch. The assignment below resets last frame's
    /// value.
    /// </summary>
    private void UpdateVerbTimers(float dt)
    {
        if (windupActive) windupT += dt;
        // releaseT moves 1/0.15 per second times the speed multiplier. Hit takes 0.25 s and spawn
        // 0.55 s, each normalized to 1.
        releaseT += dt / ReleaseDuration * releaseSpeedMul;
        hitT += dt / 0.25f;
        spawnT += dt / 0.55f;
        dashT += dt;
        dashBlinkT += dt;
        // windupPose may overshoot to 1.15 at the peak and dip to -0.3 after release. Consumers
        // that need a weight in [0,1] clamp it themselves.
        windupPose = Mathf.Clamp(windupFilter.Step(dt, windupActive ? 1f : 0f), -0.3f, 1.15f);

        bool dashing = hasInput && input.isDashing;
        // The dash look holds for at least 0.2 s, then ends as soon as input stops reporting a
        // dash.
        if (dashVisualActive && !dashing && dashT > 0.2f) dashVisualActive = false;
        wasDashing = dashing;

        float dashTarget = dashVisualActive && dashT >= dashAnticipTime ? 1f : 0f;
        // The dash weight rises at rate 16 and falls at rate 9, so it snaps in and eases out. It
        // starts only after dashAnticipTime, leaving room for the squash.
        dashAmt = Mathf.Lerp(dashAmt, dashTarget, 1f - Mathf.Exp(-(dashTarget > dashAmt ? 16f : 9f) * dt));
        if (dashVisualActive && pDashStyle == "spin") dashSpinAngle += dt * 1080f;
        blinkForce = pDashStyle == "blink" && dashAmt > 0.15f ? Mathf.Clamp01(dashAmt * 1.4f) : 0f;
        dashAnticipationPending = false;

        bool carrying = hasInput && input.isCarryingWeapon;
        carryBlend = Mathf.Lerp(carryBlend, carrying ? 1f : 0f, 1f - Mathf.Exp(-6f * dt));

        float windupGain = pWindupStyle == "sneaky" ? 0.45f : pWindupStyle == "lazy" ? 0.12f : 0.3f;
        float release01 = releaseT < 1f ? Mathf.Sin(Mathf.Clamp01(releaseT) * Mathf.PI) : 0f;
        // The windup crouches the pelvis by a style gain (0.45 sneaky, 0.12 lazy, 0.3 otherwise)
        // times the body radius. The release whip lifts it by up to 10%, and the first 0.07 s of a
        // dash dips it by 12%.
        pelvisVerbY = -windupPose * windupGain * rsBodyRadius + release01 * 0.10f * rsBodyRadius;
        if (dashT < 0.07f) pelvisVerbY -= rsBodyRadius * 0.12f;
        // célébration — bobine de fond (saluer : bascule ; hero : torse bombé)
        celebT += dt;
        float celT = 0f;
        if (celebT < celebDur)
        {
            // The envelope ramps in over 0.12 s and out over the last 20% of celebDur. With a 1 s
            // wave at celebT = 0.9, the out ramp gives 1 - 0.1/0.2 = 0.5.
            celT = Mathf.Min(Mathf.Clamp01(celebT / 0.12f), 1f - Mathf.Clamp01((celebT - celebDur * 0.8f) / (celebDur * 0.2f)));
        }
        celebAmt = Mathf.Lerp(celebAmt, celT, 1f - Mathf.Exp(-14f * dt));
        if (celebAmt > 0.01f)
        {
            if (celebKind == "wave")
                pelvisVerbY += Mathf.Abs(Mathf.Sin(celebT * Mathf.PI * 2f)) * 0.09f * rsBodyRadius * celebAmt;   // coup de hanche
            else
                pelvisVerbY += 0.06f * rsBodyRadius * celebAmt;   // hero : se redresse (pelvisVerbY→bassin)
        }
        AvancerLEmote(dt);
        retrieveAmt = Mathf.Lerp(retrieveAmt, retrieveActive ? 1f : 0f, 1f - Mathf.Exp(-10f * dt));
        hiddenAmt = Mathf.Lerp(hiddenAmt, hiddenActive ? 1f : 0f, 1f - Mathf.Exp(-8f * dt));
        // Hiding lowers the pelvis by up to 38% of the body radius, after the emote so it stacks
        // on top.
        if (hiddenAmt > 0.01f) pelvisVerbY -= hiddenAmt * 0.38f * rsBodyRadius;
    }

    /// <summary>
    /// Builds a squash-and-stretch factor from 1, multiplies hit, spawn, dash, fall and death
    /// contributions in that order, and applies it over the bind scale.
    /// </summary>
    private void ApplyRootScale()
    {
        Vector3 scale = Vector3.one;

        float hitLeft = 1f - Mathf.Clamp01(hitT);
        if (hitLeft > 0f)
        {
            // The hit squash at full strength scales height by 1 - 0.22 = 0.78 and widens x and z
            // by 10%, all fading as hitT reaches 1.
            scale.y *= 1f - (WaddleRollPhase * hitLeft);
            scale.x *= 1f + 0.1f * hitLeft;
            scale.z *= 1f + 0.1f * hitLeft;
        }

        if (spawnT < 1f)
        {
            float t = Mathf.Clamp01(spawnT);
            // Ease-out cubic from 30% to full size, with a damped sine overshoot. At t = 0.25 the
            // ease is 0.578, giving 0.705, and the overshoot factor 1.105 raises it to about 0.78.
            float ease = 1f - ((1f - t) * (1f - t) * (1f - t));
            float overall = Mathf.Lerp(0.3f, 1f, ease);
            overall *= 1f + 0.14f * Mathf.Sin(t * Mathf.PI * 2f) * (1f - t);
            scale *= overall;
        }

        if (!dead && dashT < dashAnticipTime + 0.02f)
        {
            // During the first dashAnticipTime seconds antic stays 1, holding a full squash. It
            // then fades to 0 over the next 0.02 s.
            float antic = 1f - Mathf.Clamp01((dashT - dashAnticipTime) / 0.02f);
            scale.y *= 1f - 0.2f * antic;
            scale.x *= 1f + 0.09f * antic;
            scale.z *= 1f + 0.09f * antic;
        }

        if (dashAmt > 0.01f)
        {
            if (pDashStyle == "spin")
            {
                scale *= 1f - 0.08f * dashAmt;
            }
            else if (pDashStyle == "blink")
            {
                // The blink dash shrinks the whole body along a sine that peaks at dashT = 0.175 s
                // and ends at 0.35 s. The default stretch style lengthens z by 30% and thins x and
                // y by 12%.
                scale *= 1f - WaddleRollPhase * dashAmt * Mathf.Sin(Mathf.Clamp01(dashT / WaddleBobTopPhase) * Mathf.PI);
            }
            else
            {
                scale.z *= 1f + 0.3f * dashAmt;
                scale.x *= 1f - 0.12f * dashAmt;
                scale.y *= 1f - 0.12f * dashAmt;
            }
        }

        if (!dead && fallActive)
        {
            float f = Mathf.Clamp01(fallT / fallDur);
            // A falling body shrinks by up to 32%. During the second half of the fall its height
            // flattens by up to a further 35%.
            scale *= 1f - 0.32f * f;
            float sl = Mathf.Clamp01((f - 0.5f) / 0.5f);
            scale.y *= 1f - WaddleBobTopPhase * sl;
        }

        if (dead)
        {
            // n is linear death progress and e its ease-out cubic. Most styles shape the scale by
            // e, and slicetopple uses n.
            float n = Mathf.Clamp01(deathT / deathDuration);
            float e = 1f - (1f - n) * (1f - n) * (1f - n);
            switch (pDeathStyleActive)
            {
                case "poof":
                    scale *= 1f + WaddleRollPhase * Mathf.Sin(e * Mathf.PI);
                    // After e passes 0.85 the poof shrinks toward 2% of size; the floor keeps the
                    // scale from reaching zero.
                    if (e > 0.85f) scale *= Mathf.Max(0.02f, 1f - (e - 0.85f) / ReleaseDuration);
                    break;
                case "spin":
                    scale *= 1f - WaddleBobTopPhase * e;
                    scale.y *= 1f - 0.5f * Mathf.Clamp01((e - 0.7f) / 0.3f);
                    break;
                case "topple":
                    scale *= 1f - 0.06f * e;
                    scale.y *= 1f - 0.14f * Mathf.Sin(Mathf.Clamp01((e - 0.55f) / 0.45f) * Mathf.PI);
                    break;
                case "slicetopple":
                    float lay = Mathf.Clamp01((n - 0.52f) / WaddleRollPhase);
                    scale.y *= 1f - 0.16f * Mathf.Sin(lay * Mathf.PI);
                    break;
                case "flat":
                    float squiggle = 1f + 0.25f * Mathf.Sin(e * Mathf.PI);
                    scale.y *= Mathf.Max(0.12f, 1f - 0.88f * e * squiggle);
                    scale.x *= 1f + 0.45f * e;
                    scale.z *= 1f + 0.45f * e;
                    break;
                default:
                    scale.y *= 1f - 0.72f * e;
                    scale.x *= 1f + 0.28f * e;
                    scale.z *= 1f + 0.28f * e;
                    break;
            }
        }

        avatar.root.localScale = Vector3.Scale(rootBindScale, scale);
    }

    /// <summary>
    /// Adds breathing, verb-driven torso twist, gait lean and shoulder counter-yaw to the spine,
    /// chest and neck. It then filters head yaw and pitch and applies them together with stun,
    /// celebration, hiding, tic and emote offsets.
    /// </summary>
    private void UpdateSpineAndHead(float dt)
    {
        breathPhase += dt * breathHz * (0.85f + 0.3f * pEnergy);
        float breathSin = Mathf.Sin(breathPhase * Mathf.PI * 2f);
        float release01 = releaseT < 1f ? Mathf.Sin(Mathf.Clamp01(releaseT) * Mathf.PI) : 0f;
        float verbs01 = Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Clamp01(windupPose), release01), dashAmt), 1f - Mathf.Clamp01(hitT));
        // Breathing fades to zero as speed or any verb weight nears 1. Heavier creatures breathe
        // with up to the full breathAmp, lighter ones with 35% of it.
        float breathGain = breathAmp * (1f - speed01) * (0.35f + 0.65f * pWeight) * Mathf.Clamp01(1f - verbs01);

        int weaponSide = WeaponArmSide();
        float torsoAntic = pWindupStyle == "big" ? 20f : pWindupStyle == "sneaky" ? 9f : 6f;
        if (avatar.arms.Count == 0) torsoAntic *= 0.25f;
        // The torso twists away from the weapon side during the windup and past it on release by
        // 1.4x. The twist amplitude is 20°, 9° or 6° by style, cut to a quarter on armless
        // creatures.
        float torsoYaw = -weaponSide * (windupPose * torsoAntic) + weaponSide * (release01 * torsoAntic * 1.4f);
        float torsoNickPose = windupPose * (pWindupStyle == "sneaky" ? 10f : 6f);
        float shoulderCounterYawDeg = -gaitYawDeg * shoulderCounterMul;

        Transform pm = avatar.spineMid;
        if (pm != null)
        {
            // Rotations are premultiplied onto the restored local rotation, so they act in the
            // parent's space. The spine takes 45% of the acceleration lean and the chest 55%,
            // which spreads the bend along the torso.
            pm.localRotation = Quaternion.Slerp(Quaternion.identity, leanAccelRot, 0.45f) * Quaternion.Euler(leanDeg * 0.35f + torsoNickPose * 0.4f, torsoYaw * 0.3f + shoulderCounterYawDeg * 0.35f, -gaitRollDeg * 0.25f) * pm.localRotation;
            pm.localScale = Vector3.Scale(pm.localScale, new Vector3(1f + breathSin * breathGain * 0.5f, 1f - breathSin * breathGain * 0.25f, 1f + breathSin * breathGain * 0.5f));
        }
        Transform ch = avatar.chest;
        if (ch != null)
        {
            ch.localRotation = Quaternion.Slerp(Quaternion.identity, leanAccelRot, 0.55f) * Quaternion.Euler(leanDeg * 0.4f + torsoNickPose * 0.6f, torsoYaw * 0.5f + shoulderCounterYawDeg * 0.65f, -gaitRollDeg * 0.2f) * ch.localRotation;
            ch.localScale = Vector3.Scale(ch.localScale, new Vector3(1f + breathSin * breathGain, 1f - breathSin * breathGain * 0.5f, 1f + breathSin * breathGain));
            if (celebAmt > 0.01f && celebKind == "hero") { ch.localRotation = Quaternion.Euler(-9f * celebAmt, 0f, 0f) * ch.localRotation; ch.localScale = Vector3.Scale(ch.localScale, Vector3.one * (1f + 0.05f * celebAmt)); }
            if (hiddenAmt > 0.01f) ch.localRotation = Quaternion.Euler(12f * hiddenAmt, 0f, 0f) * ch.localRotation;
        }
        Transform nc = avatar.neck;
        if (nc != null) nc.localRotation = Quaternion.Euler(leanDeg * 0.25f, torsoYaw * 0.25f, 0f) * nc.localRotation;
        PoserLEmoteSurLaColonne();

        float targetYaw = 0f;
        // The head turns toward the travel direction, clamped to ±35° and faded in by three times
        // speed01. Flooring z at 0.05 keeps backward motion from flipping the angle.
        if (velLocal.sqrMagnitude > 0.0004f) targetYaw = Mathf.Clamp(Mathf.Atan2(velLocal.x, Mathf.Max(0.05f, velLocal.z)) * Mathf.Rad2Deg, -35f, 35f) * Mathf.Clamp01(speed01 * 3f);
        // While aiming, the head target is straight ahead so the aim is not fought by travel yaw.
        // The filter's output is clamped to ±50°.
        float yawTarget = hasInput && input.aimDirection.sqrMagnitude > 0.01f ? 0f : targetYaw;
        headYaw = Mathf.Clamp(headYawFilter.Step(dt, yawTarget), -50f, 50f);
        float targetPitch = -leanDeg * 0.5f + headTicPitch + windupPose * (pWindupStyle == "sneaky" ? 8f : -4f);
        headPitch = Mathf.Lerp(headPitch, targetPitch, 1f - Mathf.Exp(-10f * dt));

        float extraPitch = 0f; float extraYaw = 0f; float extraRoll = 0f;
        if (stunActive)
        {
            // Stun rocks the head with roll and pitch out of phase at a fixed angular rate, plus a
            // constant 5° droop.
            float swayT = animTime * 8.377581f;
            extraRoll += Mathf.Sin(swayT) * 11f;
            extraPitch += Mathf.Cos(swayT) * 7f + 5f;
        }
        if (celebAmt > 0.01f)
        {
            if (celebKind == "hero") extraPitch -= 12f * celebAmt;
            else extraRoll += Mathf.Sin(celebT * Mathf.PI * 4f) * 6f * celebAmt;
        }
        if (hiddenAmt > 0.01f) extraPitch += 14f * hiddenAmt;
        AjouterLEmoteALaTete(ref extraPitch, ref extraYaw, ref extraRoll);
        Transform hb = avatar.headBone;
        if (hb != null)
        {
            hb.localRotation = Quaternion.Euler(headPitch + extraPitch, headYaw + extraYaw, headTicRoll + extraRoll) * hb.localRotation;
            PoserLEchelleDeLEmoteSurLaTete();
        }
    }

    /// <summary>
    /// Returns +1 or -1 for the first arm holding the weapon, or +1 when none does, so torso twist
    /// always has a side.
    /// </summary>
    private int WeaponArmSide()
    {
        for (int i = 0; i < avatar.arms.Count; i++)
        {
            if (avatar.arms[i].holdsWeapon) return avatar.arms[i].side >= 0 ? 1 : -1;
        }
        return 1;
    }

    /// <summary>
    /// For each arm, builds a hand target in root space relative to the current shoulder, blending
    /// swing, carry, windup, release, retrieve, celebration, emote and dash targets in that order.
    /// It clamps the target to 98% of reach, solves the elbow and poses the bones.
    /// </summary>
    private void UpdateArms(float dt)
    {
        Transform rt = avatar.root;
        for (int idx = 0; idx < avatar.arms.Count; idx++)
        {
            CreatureAvatar.AvatarArm af = avatar.arms[idx];
            if (af == null || af.shoulder == null || af.elbow == null || af.hand == null) continue;

            float l1 = armL1[idx];
            float l2 = armL2[idx];
            float reachRs = Mathf.Max(0.02f, l1 + l2);

            Vector3 shoulderRs = rt.InverseTransformPoint(af.shoulder.position);
            Vector3 target = shoulderRs + armHandBindOffRs[idx];

            // The two sides are half a cycle apart, so arms swing opposite each other. Swing
            // amplitude is the smaller of 60% of the half stride and 35% of arm reach.
            float phase = cyclePhase + (af.side < 0 ? 0f : 0.5f);
            float swing = Mathf.Sin(phase * Mathf.PI * 2f) * gaitBlend;
            float amp = Mathf.Min(strideHalfCur * 0.6f, reachRs * 0.35f);
            target += Vector3.forward * (swing * amp);
            target += Vector3.up * (Mathf.Abs(swing) * 0.08f * reachRs);

            if (af.holdsWeapon && carryBlend > 0.01f)
            {
                Vector3 carryTarget = shoulderRs + new Vector3(af.side * 0.18f * reachRs, 0.28f * reachRs, 0.5f * reachRs);
                // The carry pose fades out as the windup builds, so the windup target below starts
                // from the free swing rather than from the carry point.
                target = Vector3.Lerp(target, carryTarget, carryBlend * (1f - windupPose));
            }

            if (af.holdsWeapon && Mathf.Abs(windupPose) > 0.001f)
            {
                float liftUp = pWindupStyle == "big" ? 0.72f : (pWindupStyle == "sneaky" ? 0.15f : 0.35f);
                float reachBack = pWindupStyle == "big" ? 0.55f : (pWindupStyle == "sneaky" ? 0.62f : 0.4f);
                Vector3 windupTarget = shoulderRs + new Vector3(af.side * 0.32f * reachRs, liftUp * reachRs, -reachBack * reachRs);
                // An unclamped lerp lets a windupPose above 1 overshoot past the windup point, and
                // a negative value swing the hand forward.
                target = Vector3.LerpUnclamped(target, windupTarget, windupPose);
            }

            float releaseStrength = releaseT < 1f ? Mathf.Sin(Mathf.Clamp01(releaseT) * Mathf.PI) : 0f;
            if (af.holdsWeapon && releaseStrength > 0f)
            {
                Vector3 releaseTarget = shoulderRs + new Vector3(af.side * 0.06f * reachRs, 0.18f * reachRs, 0.85f * reachRs);
                target = Vector3.Lerp(target, releaseTarget, releaseStrength);
            }

            if (af.holdsWeapon && retrieveAmt > 0.01f)
            {
                Vector3 retrieveTarget = shoulderRs + new Vector3(af.side * 0.12f * reachRs, WaddleBobTopPhase * reachRs, 0.85f * reachRs);
                retrieveTarget += new Vector3(0f, Mathf.Sin(animTime * Mathf.PI * 2f / 0.24f) * 0.035f * reachRs, 0f);
                target = Vector3.Lerp(target, retrieveTarget, retrieveAmt);
            }

            if (celebAmt > 0.01f)
            {
                if (celebKind == "hero")
                {
                    Vector3 heroArm = shoulderRs + new Vector3(af.side * 0.55f * reachRs, 0.8f * reachRs, 0.1f * reachRs);
                    target = Vector3.Lerp(target, heroArm, celebAmt);
                }
                else if (!af.holdsWeapon || avatar.arms.Count == 1)
                {
                    Vector3 waveArm = shoulderRs + new Vector3(af.side * (0.4f + 0.25f * Mathf.Sin(celebT * Mathf.PI * 5f)) * reachRs, 0.85f * reachRs, ReleaseDuration * reachRs);
                    target = Vector3.Lerp(target, waveArm, celebAmt);
                }
            }
            CibleDeLEmotePourLeBras(af, shoulderRs, reachRs, ref target);

            if (dashAmt > 0.01f)
            {
                Vector3 dashArm = shoulderRs + new Vector3(af.side * 0.1f * reachRs, -0.5f * reachRs, -0.25f * reachRs);
                target = Vector3.Lerp(target, dashArm, dashAmt * 0.7f);
            }

            Vector3 toTarget = target - shoulderRs;
            float dist = toTarget.magnitude;
            float maxReach = reachRs * 0.98f;
            // Keeping the target inside 98% of the arm's length prevents the two-bone solve from
            // locking the elbow straight.
            if (dist > maxReach)
            {
                target = shoulderRs + toTarget * (maxReach / dist);
            }

            // The pole is pushed outward by side, slightly down and backward, so elbows bend out
            // and back.
            Vector3 pole = new Vector3(af.side * 0.8f, -0.2f, -0.55f);
            Vector3 mid;
            Vector3 end;
            SolveTwoBoneRs(shoulderRs, target, l1, l2, pole, out mid, out end);

            Vector3 elbowWorld = rt.TransformPoint(mid);
            Vector3 handWorld = rt.TransformPoint(end);
            PoseTwoBoneWorld(af.shoulder, af.elbow, af.hand, elbowWorld, handWorld);
        }
    }

    /// <summary>
    /// Moves and rotates the pelvis by the active death style's curve over deathDuration. bindY is
    /// the pelvis height just restored from the bind pose.
    /// </summary>
    private void ApplyDeathPose()
    {
        Transform pm = avatar.pelvis;
        if (pm == null) return;

        float t = Mathf.Clamp01(deathT / deathDuration);
        float e = 1f - (1f - t) * (1f - t) * (1f - t);

        float bindY = pm.localPosition.y;
        Vector3 dOff = Vector3.zero;
        Quaternion dRot = Quaternion.identity;

        switch (pDeathStyleActive)
        {
            case "flat":
                // The flat style drops the pelvis to 20% of the body radius within the first half
                // of the death.
                dOff.y -= Mathf.Max(0f, bindY - rsBodyRadius * 0.2f) * Mathf.Clamp01(t * 2f);
                break;
            case "slicetopple":
                // The slicetopple style wiggles first, then tips quadratically toward 100° between
                // t = 0.35 and 0.52, then settles to 82° by t = 0.8 while the pelvis sinks.
                float stomachT = Mathf.Clamp01((t - WaddleBobTopPhase) / 0.17f);
                float wiggleP = Mathf.Sin(t * 34f) * 7f * Mathf.Clamp01(t / WaddleBobTopPhase) * (1f - stomachT);
                float baseL = 100f * stomachT * stomachT;
                float flatT = Mathf.Clamp01((t - 0.52f) / 0.28f);
                baseL = Mathf.Lerp(baseL, 82f, flatT);
                dRot = Quaternion.Euler(0f, 0f, (baseL + wiggleP) * toppleSide);
                dOff.y -= Mathf.Max(0f, bindY - rsBodyRadius * 0.55f) * Mathf.Clamp01((t - WaddleBobTopPhase) / 0.2f);
                break;
            case "topple":
                // The topple eases to 1.22 × 82 ≈ 100° by e = 0.6, then settles back to 82° by e =
                // 1. toppleSide picks the direction.
                float backward = Mathf.Clamp01(e / 0.6f);
                float overshoot = 1.22f * (1f - (1f - backward) * (1f - backward));
                float settle = Mathf.Clamp01((e - 0.6f) / 0.4f);
                dRot = Quaternion.Euler(0f, 0f, 82f * Mathf.Lerp(overshoot, 1f, settle) * toppleSide);
                dOff.y -= Mathf.Max(0f, bindY - rsBodyRadius * 0.55f) * e;
                break;
            case "spin":
                dRot = Quaternion.Euler(0f, 720f * e, 0f);
                dOff.y -= bindY * 0.4f * Mathf.Clamp01((e - 0.6f) / 0.4f);
                break;
            case "poof":
                // The poof spins once and rises up to 0.9 body radius, falling back as the sine
                // completes; ApplyRootScale shrinks it at the end.
                dRot = Quaternion.Euler(0f, 360f * e, 0f);
                dOff.y += rsBodyRadius * 0.9f * Mathf.Sin(e * Mathf.PI);
                break;
            default:
                dOff.y -= bindY * 0.55f * e;
                break;
        }

        pm.localPosition += dOff;
        pm.localRotation = dRot * pm.localRotation;

        Transform hb = avatar.headBone;
        // Only the deflate style tips the head. Other unknown styles share deflate's pelvis drop
        // but not this tilt.
        if (hb != null && pDeathStyleActive == "deflate")
        {
            hb.localRotation = Quaternion.Euler(28f * e, 0f, 8f * e * toppleSide) * hb.localRotation;
        }
    }

    /// <summary>
    /// null, empty or whitespace-only input returns the fallback; any other input is trimmed and
    /// lowercased.
    /// </summary>
    private static string LowerOr(string s, string fallback)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        string t = s.Trim().ToLowerInvariant();
        return t.Length > 0 ? t : fallback;
    }

    /// <summary>
    /// Allocates per-bone sim arrays for each wobble chain and starts every tip at its rest target.
    /// A null bone starts at the origin and is skipped during simulation.
    /// </summary>
    private void BindChains()
    {
        int n = avatar.wobbleChains.Count;
        chainTipPos = new Vector3[n][];
        chainTipVel = new Vector3[n][];
        chainLastBase = new Vector3[n];
        chainWagBoost = new float[n];
        chainWagBoostT = new float[n];
        for (int i = 0; i < n; i++)
        {
            Transform[] cb = avatar.wobbleChains[i].bones;
            int k = cb != null ? cb.Length : 0;
            chainTipPos[i] = new Vector3[k];
            chainTipVel[i] = new Vector3[k];
            for (int j = 0; j < k; j++)
            {
                chainTipPos[i][j] = cb[j] != null ? ChainTipTarget(cb, j) : Vector3.zero;
            }
            chainLastBase[i] = k > 0 && cb[0] != null ? cb[0].position : Vector3.zero;
        }
        chainsDirty = false;
    }

    /// <summary>
    /// The rest tip of bone i is the next bone's position. The last bone extends its own segment by
    /// the same length, and a lone bone points 0.05 units along its up axis.
    /// </summary>
    private static Vector3 ChainTipTarget(Transform[] bones, int i)
    {
        if (i + 1 < bones.Length && bones[i + 1] != null) return bones[i + 1].position;
        if (i > 0 && bones[i - 1] != null) return bones[i].position + (bones[i].position - bones[i - 1].position);
        return bones[i].position + bones[i].up * 0.05f;
    }

    private void ResetChains()
    {
        chainsDirty = true;
    }

    private void ImpulseChains(float impulse, float amount)
    {
        ImpulseChainsFiltered(null, impulse, amount);
    }

    /// <summary>
    /// Adds the same velocity direction to every bone of each matching chain: mostly backward and
    /// up, with sideways direction alternating by chain index. The impulse scales from half at the
    /// base to full at the tip, and by each chain's wobble and body radius. A null role hits every
    /// chain.
    /// </summary>
    private void ImpulseChainsFiltered(string role, float impulse, float amount)
    {
        if (chainTipVel == null || avatar == null) return;
        for (int i = 0; i < chainTipVel.Length && i < avatar.wobbleChains.Count; i++)
        {
            CreatureAvatar.AvatarChain ch = avatar.wobbleChains[i];
            if (role != null && (ch.role == null || !ch.role.Contains(role))) continue;
            float w = Mathf.Clamp01(ch.wobble);
            Vector3 dir = axFwd * -0.6f + axUp * WaddleBobTopPhase + axRight * (i % 2 == 0 ? 0.3f : -0.3f);
            int k = chainTipVel[i].Length;
            for (int j = 0; j < k; j++)
            {
                float s = k > 1 ? (float)j / (k - 1) : 1f;
                chainTipVel[i][j] += dir * (impulse * amount * w * avatar.bodyRadius * 0.25f * (0.5f + 0.5f * s));
            }
        }
    }

    /// <summary>
    /// Springs each bone's simulated tip toward its rest target plus an idle sway, integrates it,
    /// limits the bend to 50°, then rotates the bone from its rest direction to the simulated one.
    /// Bones are processed base to tip, so each later target comes from the already rotated parent.
    /// </summary>
    private void UpdateChains(float dt)
    {
        if (chainTipPos == null) return;
        if (chainsDirty)
        {
            for (int i = 0; i < chainTipPos.Length && i < avatar.wobbleChains.Count; i++)
            {
                Transform[] cb = avatar.wobbleChains[i].bones;
                for (int j = 0; j < chainTipPos[i].Length; j++)
                {
                    if (cb == null || j >= cb.Length || cb[j] == null) continue;
                    chainTipPos[i][j] = ChainTipTarget(cb, j);
                    chainTipVel[i][j] = Vector3.zero;
                }
                if (cb != null && cb.Length > 0 && cb[0] != null) chainLastBase[i] = cb[0].position;
            }
            chainsDirty = false;
        }
        for (int i = 0; i < chainTipPos.Length && i < avatar.wobbleChains.Count; i++)
        {
            CreatureAvatar.AvatarChain ch = avatar.wobbleChains[i];
            Transform[] cb = ch.bones;
            if (cb == null || cb.Length == 0 || cb[0] == null) continue;
            float w = Mathf.Clamp01(ch.wobble);
            bool hasDiam = ch.baseRadius > 0f;
            float fallbackTip = ch.tipRadius > 0f ? ch.tipRadius : ch.baseRadius;
            float fallbackStiff = Mathf.Lerp(220f, 70f, w);
            float fallbackDamp = Mathf.Lerp(20f, 11f, w);
            float gravity = Mathf.Lerp(0.02f, ReleaseDuration, w) * (0.5f + pWeight);
            float inertia = Mathf.Lerp(WaddleBobTopPhase, 1.15f, w);
            Vector3 baseDelta = cb[0].position - chainLastBase[i];
            chainLastBase[i] = cb[0].position;
            // A base jump larger than three body radii is treated as a teleport and not fed into
            // the lag.
            if (baseDelta.sqrMagnitude > avatar.bodyRadius * avatar.bodyRadius * 9f) baseDelta = Vector3.zero;
            if (chainWagBoostT[i] > 0f) chainWagBoostT[i] -= dt;
            // Sway is larger when idle, from 35% to 100% of its moving value, and with energy. An
            // active tail wag adds amplitude and 1.5 Hz of frequency until its timer expires.
            float swayAmp = w * avatar.bodyRadius * (0.1f + 0.25f * pEnergy) * (WaddleBobTopPhase + 0.65f * idleFactor);
            if (chainWagBoostT[i] > 0f) swayAmp += chainWagBoost[i] * avatar.bodyRadius * 0.45f;
            float wobFreq = 0.8f + 1.2f * pEnergy + (chainWagBoostT[i] > 0f ? 1.5f : 0f);
            for (int j = 0; j < cb.Length; j++)
            {
                Transform bone = cb[j];
                if (bone == null) continue;
                float stiff, damp;
                if (hasDiam)
                {
                    float s = cb.Length > 1 ? (float)j / (cb.Length - 1) : 0f;
                    // With radii given, thickness is the chain's local radius over chainThickRef
                    // body radii, clamped to 1. Thin parts get stiffness near chainStiffThin,
                    // thick parts near chainStiffThick. For example, with a body radius of 0.35
                    // and a radius of 0.1, the thickness is 0.52 and the base stiffness about 161.
                    float radiusRs = Mathf.Clamp01(Mathf.Lerp(ch.baseRadius, fallbackTip, s) / Mathf.Max(0.0001f, rsBodyRadius * chainThickRef));
                    stiff = Mathf.Lerp(chainStiffThin, chainStiffThick, radiusRs) * (1.1f - WaddleBobTopPhase * w);
                    damp = Mathf.Lerp(chainDampThin, chainDampThick, radiusRs);
                }
                else
                {
                    stiff = fallbackStiff;
                    damp = fallbackDamp;
                }
                float dampFactor = Mathf.Exp(-damp * dt);
                Vector3 target = ChainTipTarget(cb, j);
                target += axRight * (swayAmp * Mathf.Sin(Mathf.PI * 2f * animTime * wobFreq + j * 0.9f));
                // Shifting the sim point back by part of the base's movement makes the tip trail
                // the body, scaled by inertia, which is higher for wobblier chains.
                chainTipPos[i][j] -= baseDelta * (inertia * 0.6f);
                Vector3 accel = (target - chainTipPos[i][j]) * stiff - axUp * (gravity * 9.81f);
                // Semi-implicit Euler with exponential damping per step: velocity is updated
                // first, then position is moved with the new velocity.
                chainTipVel[i][j] = (chainTipVel[i][j] + accel * dt) * dampFactor;
                chainTipPos[i][j] += chainTipVel[i][j] * dt;
                Vector3 restDir = target - bone.position;
                Vector3 simDir = chainTipPos[i][j] - bone.position;
                if (restDir.sqrMagnitude > 1e-8f && simDir.sqrMagnitude > 1e-8f)
                {
                    float maxBend = 50f;
                    float ang = Vector3.Angle(restDir, simDir);
                    if (ang > maxBend)
                    {
                        // The bend is limited by slerping back to exactly 50° from rest, and the
                        // stored sim point is moved there too so the spring does not keep pulling
                        // further out.
                        simDir = Vector3.Slerp(restDir.normalized, simDir.normalized, maxBend / ang) * simDir.magnitude;
                        chainTipPos[i][j] = bone.position + simDir;
                    }
                    bone.rotation = Quaternion.FromToRotation(restDir, simDir) * bone.rotation;
                }
            }
        }
    }

    /// <summary>
    /// Pairs eyes and pupils by index, up to the shorter list. Each eye radius is the pupil's rest
    /// offset divided by 0.55, with a floor of 0.01. It also schedules the first blink and gaze
    /// from rng.
    /// </summary>
    private void BindFace()
    {
        int n = Mathf.Min(avatar.eyes.Count, avatar.pupils.Count);
        eyeRadiusRs = new float[n];
        for (int i = 0; i < n; i++)
        {
            float len = avatar.pupils[i] != null ? avatar.pupils[i].localPosition.magnitude : 0f;
            eyeRadiusRs[i] = Mathf.Max(0.01f, len / 0.55f);
        }
        nextBlinkAt = rng.Range(0.8f, 2.5f);
        nextGazeAt = rng.Range(0.6f, 2f);
        blinkT = 9f;
        queuedBlinks = 0;
    }

    /// <summary>
    /// Sets eye closure and widening through eye scale, moves pupils by the gaze, and lifts brows
    /// during the windup or a hit. When dead, the eyes close fully within 1/6 s and gaze
    /// retargeting stops.
    /// </summary>
    private void UpdateFace(float dt)
    {
        if (eyeRadiusRs == null) return;

        float closure;
        if (dead)
        {
            closure = Mathf.Clamp01(deathT * 6f);
        }
        else
        {
            // A blink lasts 0.16 s. A queued extra blink starts 0.28 s later. Otherwise the gap is
            // 1.8 to 4.6 s divided by 0.6 + 0.8 × energy, so it is unchanged at energy 0.5.
            if (blinkT >= 1f && animTime >= nextBlinkAt)
            {
                blinkT = 0f;
                if (queuedBlinks > 0)
                {
                    queuedBlinks--;
                    nextBlinkAt = animTime + 0.12f + 0.16f;
                }
                else
                {
                    nextBlinkAt = animTime + rng.Range(1.8f, 4.6f) / (0.6f + 0.8f * pEnergy);
                }
            }
            if (blinkT < 1f) blinkT += dt / 0.16f;
            closure = blinkT < 1f ? Mathf.Sin(Mathf.Clamp01(blinkT) * Mathf.PI) : 0f;
            closure = Mathf.Max(closure, blinkForce);

            if (animTime >= nextGazeAt)
            {
                gazeTargetX = rng.Range(-0.7f, 0.7f);
                gazeTargetY = rng.Range(-0.4f, 0.4f);
                nextGazeAt = animTime + rng.Range(1.2f, 3.4f) / (0.6f + 0.8f * pEnergy);
            }
        }
        // When idle the pupils follow the random gaze target; when moving they shift toward
        // lateral velocity. Both are eased at rate 6.
        float lookX = gazeTargetX * idleFactor + Mathf.Clamp(velLocal.x * 0.6f, -1f, 1f) * (1f - idleFactor);
        float lookY = gazeTargetY * idleFactor;
        gazeX = Mathf.Lerp(gazeX, lookX, 1f - Mathf.Exp(-6f * dt));
        gazeY = Mathf.Lerp(gazeY, lookY, 1f - Mathf.Exp(-6f * dt));

        float recoilUp01 = Mathf.Clamp01(windupPose * 0.7f + (1f - Mathf.Clamp01(hitT)));

        float avgEyeRs = 0f;
        for (int k = 0; k < eyeRadiusRs.Length; k++) avgEyeRs += eyeRadiusRs[k];
        avgEyeRs = eyeRadiusRs.Length > 0 ? avgEyeRs / eyeRadiusRs.Length : 0.03f;

        float narrowStrain = 0f;
        float widen = 0f;
        if (!dead)
        {
            switch (faceMood)
            {
                case "focus": narrowStrain = 0.45f; break;
                case "hurt": narrowStrain = 0.6f; break;
                case "aggressive": narrowStrain = 0.25f; break;
                case "panic": widen = 0.3f; break;
                case "shocked": widen = WaddleBobTopPhase; break;
                case "worried": widen = ReleaseDuration; break;
            }
            // Mood narrowing acts as a floor on closure, so blinks still close the eye further.
            // Widening scales both eye axes.
            closure = Mathf.Max(closure, narrowStrain);
        }

        for (int i = 0; i < eyeRadiusRs.Length; i++)
        {
            Transform eyeXf = i < avatar.eyes.Count ? avatar.eyes[i] : null;
            if (eyeXf != null)
            {
                Vector3 els = eyeXf.localScale;
                eyeXf.localScale = new Vector3(
                    els.x * (1f + widen),
                    els.y * ((1f - 0.88f * closure) * (1f + widen)),
                    els.z);
            }
            Transform pupilXf = i < avatar.pupils.Count ? avatar.pupils[i] : null;
            if (pupilXf != null)
            {
                // Pupil travel is the gaze times 0.22 eye radii, so the largest random horizontal
                // gaze of 0.7 moves about 0.15 radii.
                pupilXf.localPosition += (Vector3.right * gazeX + Vector3.up * gazeY) * (eyeRadiusRs[i] * WaddleRollPhase);
            }
        }
        for (int i = 0; i < avatar.brows.Count; i++)
        {
            Transform browXf = avatar.brows[i];
            if (browXf != null && recoilUp01 > 0.001f)
            {
                browXf.localPosition += Vector3.up * (avgEyeRs * WaddleBobTopPhase * recoilUp01);
            }
        }
    }

    /// <summary>
    /// Builds tic state from the script's tic list, dropping null or unknown kinds. The period
    /// defaults to 5 s and is clamped to [1, 30]. The strength defaults to 0.5. The first firing
    /// falls at 40% to 100% of the period.
    /// </summary>
    private void BindTics()
    {
        ScriptMotion m = avatar.script != null ? avatar.script.motion : null;
        if (m == null || m.tics == null || m.tics.Length == 0)
        {
            tics = new TicState[0];
            return;
        }
        List<TicState> list = new List<TicState>();
        for (int i = 0; i < m.tics.Length; i++)
        {
            ScriptTic st = m.tics[i];
            if (st == null) continue;
            int kind = ParseTicKind(st.kind);
            if (kind < 0) continue;
            TicState ts = new TicState();
            ts.kind = kind;
            ts.period = Mathf.Clamp(st.period > 0f ? st.period : 5f, 1f, 30f);
            ts.strength = Mathf.Clamp01(st.strength > 0f ? st.strength : 0.5f);
            ts.nextAt = ts.period * rng.Range(0.4f, 1f);
            ts.activeT = 0f;
            ts.active = false;
            ts.sideSign = 1f;
            ts.fired = false;
            list.Add(ts);
        }
        tics = list.ToArray();
    }

    /// <summary>
    /// Maps tic names to kinds 0 to 5 after trimming and lowercasing; the hop name is accepted with
    /// or without a space. Unknown names return -1 and are skipped.
    /// </summary>
    private static int ParseTicKind(string s)
    {
        if (string.IsNullOrEmpty(s)) return -1;
        string k = s.Trim().ToLowerInvariant();
        switch (k)
        {
            case "eartwitch": return 0;
            case "tailwag": return 1;
            case "blinkdouble": return 2;
            case "hopsurplace":
            case "hopsur place": return 3;
            case "headtilt": return 4;
            case "sneeze": return 5;
            default: return -1;
        }
    }

    /// <summary>
    /// Clears the tic outputs, then for each tic reschedules it when due and runs the active ones.
    /// A due tic only starts when idleFactor is above 0.6, but its next time advances anyway, so
    /// tics that come due while moving are skipped, not deferred.
    /// </summary>
    private void UpdateTics(float dt)
    {
        pelvisTicY = 0f;
        headTicRoll = 0f;
        headTicPitch = 0f;
        for (int i = 0; i < tics.Length; i++)
        {
            TicState ti = tics[i];
            if (!ti.active && animTime >= ti.nextAt)
            {
                ti.nextAt = animTime + ti.period * (0.7f + 0.6f * rng.NextFloat());
                if (idleFactor > 0.6f)
                {
                    ti.active = true;
                    ti.activeT = 0f;
                    ti.fired = false;
                    ti.sideSign = rng.Chance(0.5f) ? 1f : -1f;
                    StartTic(ref ti);
                }
            }
            if (ti.active)
            {
                ti.activeT += dt;
                ApplyTic(ref ti);
                if (ti.activeT >= TicDuration(ti.kind))
                {
                    ti.active = false;
                }
            }
            // The struct copy must be stored back, or the timing and active flags would be lost.
            tics[i] = ti;
        }
    }

    /// <summary>
    /// Active durations per kind, in seconds. The unlisted sneeze kind uses the default 0.6 s.
    /// </summary>
    private static float TicDuration(int kind)
    {
        switch (kind)
        {
            case 0: return 0.3f;
            case 1: return 0.9f;
            case 2: return 0.05f;
            case 3: return WaddleBobTopPhase;
            case 4: return 0.9f;
            default: return 0.6f;
        }
    }

    /// <summary>
    /// Kinds with a one-time effect act here: the ear twitch kicks chains whose role contains
    /// "ear", the tail wag arms a 0.9 s boost on tail chains, and the double blink forces a blink
    /// now with one more queued.
    /// </summary>
    private void StartTic(ref TicState t)
    {
        switch (t.kind)
        {
            case 0:
                ImpulseChainsFiltered("ear", 3.5f, t.strength);
                break;
            case 1:
                if (chainWagBoost == null || avatar == null) break;
                for (int i = 0; i < chainWagBoost.Length && i < avatar.wobbleChains.Count; i++)
                {
                    string role = avatar.wobbleChains[i].role;
                    if (role != null && role.Contains("tail"))
                    {
                        chainWagBoost[i] = t.strength;
                        chainWagBoostT[i] = 0.9f;
                    }
                }
                break;
            case 2:
                queuedBlinks = 1;
                nextBlinkAt = animTime;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Continuous effects are written each frame while active. Ear twitch and head tilt add head
    /// roll, the hop adds pelvis height, and the sneeze pitches the head back over 0.3 s, then
    /// snaps forward.
    /// </summary>
    private void ApplyTic(ref TicState t)
    {
        float k = t.activeT;
        int kind = t.kind;
        switch (kind)
        {
            case 0:
                headTicRoll += t.strength * 6f * Mathf.Sin(k * 40f) * Mathf.Clamp01(1f - k / 0.3f) * t.sideSign;
                break;
            case 3:
                pelvisTicY += Mathf.Sin(Mathf.Clamp01(k / WaddleBobTopPhase) * Mathf.PI) * t.strength * rsBodyRadius * 0.3f;
                break;
            case 4:
                float ht = Mathf.Clamp01(k / ReleaseDuration) * (1f - Mathf.Clamp01((k - 0.7f) / 0.2f));
                headTicRoll += t.strength * 13f * ht * t.sideSign;
                break;
            case 5:
                if (k < 0.3f)
                {
                    headTicPitch += -14f * t.strength * (k / 0.3f);
                }
                else
                {
                    headTicPitch += 20f * t.strength * Mathf.Sin(Mathf.Clamp01((k - 0.3f) / 0.3f) * Mathf.PI);
                    // fired ensures the sneeze's chain kick and forced blink happen once per
                    // sneeze; StartTic clears it on the next activation.
                    if (!t.fired)
                    {
                        t.fired = true;
                        ImpulseChains(3f, t.strength);
                        nextBlinkAt = animTime;
                    }
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Measures bone lengths and rest foot and hand offsets in root space from the bind pose. A
    /// limb with any missing bone gets placeholder lengths of 0.05 and is skipped later when
    /// posing.
    /// </summary>
    private void BindLegsAndArms()
    {
        Transform rt = avatar.root;
        int legCount = avatar.legs.Count;
        legPhaseOff = new float[legCount];
        footCurRs = new Vector3[legCount];
        footPlantWorld = new Vector3[legCount];
        footInStance = new bool[legCount];
        footSwingStartRs = new Vector3[legCount];
        legL1 = new float[legCount];
        legL2 = new float[legCount];
        legMaxStride = new float[legCount];
        footBindRs = new Vector3[legCount];
        float totalLegLen = 0f;
        for (int i = 0; i < legCount; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null)
            {
                legL1[i] = 0.05f;
                legL2[i] = 0.05f;
                legMaxStride[i] = 0.02f;
                continue;
            }
            Vector3 hipRs = rt.InverseTransformPoint(lg.hip.position);
            Vector3 kneeRs = rt.InverseTransformPoint(lg.knee.position);
            Vector3 footRs = rt.InverseTransformPoint(lg.foot.position);
            legL1[i] = Mathf.Max(0.01f, (kneeRs - hipRs).magnitude);
            legL2[i] = Mathf.Max(0.01f, (footRs - kneeRs).magnitude);
            footBindRs[i] = new Vector3(footRs.x, 0f, footRs.z);
            footCurRs[i] = footBindRs[i];
            footPlantWorld[i] = rt.TransformPoint(footBindRs[i]);
            footInStance[i] = true;
            footSwingStartRs[i] = footBindRs[i];
            float reach = 0.98f * (legL1[i] + legL2[i]);
            float hipHeight = Mathf.Max(0.01f, hipRs.y);
            // The largest horizontal reach of the foot at hip height. With 0.98 × (0.25 + 0.25) =
            // 0.49 and a hip at 0.3, it is √(0.2401 − 0.09) ≈ 0.39.
            legMaxStride[i] = Mathf.Sqrt(Mathf.Max(reach * reach - hipHeight * hipHeight, 0.0001f));
            int pairIndex = i / 2;
            int sideIndex = lg.side < 0 ? 0 : 1;
            // The phase offset alternates by pair and side. Pair 0 puts the left leg at 0 and the
            // right at 0.5; pair 1 swaps them, so diagonal legs share a phase.
            legPhaseOff[i] = (pairIndex + sideIndex) % 2 * 0.5f;
            totalLegLen += legL1[i] + legL2[i];
        }
        // The average is taken over all legs, and is the body radius when there are none.
        avgLegRestLen = legCount > 0 ? Mathf.Max(0.05f, totalLegLen / legCount) : rsBodyRadius;
        minLegStrideRs = float.MaxValue;
        for (int i = 0; i < legCount; i++)
        {
            minLegStrideRs = Mathf.Min(minLegStrideRs, Mathf.Max(legMaxStride[i], 0.01f));
        }

        int armCount = avatar.arms.Count;
        armL1 = new float[armCount];
        armL2 = new float[armCount];
        armHandBindOffRs = new Vector3[armCount];
        for (int i = 0; i < armCount; i++)
        {
            CreatureAvatar.AvatarArm af = avatar.arms[i];
            if (af == null || af.shoulder == null || af.elbow == null || af.hand == null)
            {
                armL1[i] = 0.05f;
                armL2[i] = 0.05f;
                continue;
            }
            Vector3 shoulderRs = rt.InverseTransformPoint(af.shoulder.position);
            Vector3 elbowRs = rt.InverseTransformPoint(af.elbow.position);
            Vector3 handRs = rt.InverseTransformPoint(af.hand.position);
            armL1[i] = Mathf.Max(0.01f, (elbowRs - shoulderRs).magnitude);
            armL2[i] = Mathf.Max(0.01f, (handRs - elbowRs).magnitude);
            armHandBindOffRs[i] = handRs - shoulderRs;
        }
    }

    /// <summary>
    /// Plants every foot at its bind position in world space so the next walk step starts from
    /// rest. It does nothing before Bind has allocated the arrays.
    /// </summary>
    private void ResetLegs()
    {
        if (footCurRs == null || avatar == null || avatar.root == null) return;
        for (int i = 0; i < footCurRs.Length; i++)
        {
            footCurRs[i] = footBindRs[i];
            footPlantWorld[i] = avatar.root.TransformPoint(footBindRs[i]);
            footInStance[i] = true;
            footSwingStartRs[i] = footBindRs[i];
        }
    }

    /// <summary>
    /// Filters the gait weight from speed, where full weight is reached at gaitSpeedRef of max
    /// speed, then runs the chosen gait. The waddle outputs are zeroed first, so only the walk
    /// publishes them.
    /// </summary>
    private void UpdateLocomotion(float dt)
    {
        float targetWeight = Mathf.Clamp01(speed01 / Mathf.Max(0.05f, gaitSpeedRef));
        gaitBlend = Mathf.Clamp01(gaitFilter.Step(dt, targetWeight));
        if (gaitBlend < 0.001f) gaitBlend = 0f;
        gaitYawDeg = 0f;
        gaitFreqCur = 0f;
        gaitBobAmpCur = 0f;
        switch (pLocomotion)
        {
            case "hop":
                UpdateHop(dt);
                break;
            case "hover":
                UpdateHover(dt);
                break;
            default:
                UpdateWalk(dt);
                break;
        }
    }

    /// <summary>
    /// Every gait poses the pelvis through here, so the velocity lag is always added.
    /// </summary>
    private void ApplyPelvis(Vector3 posOffRs, Quaternion rotOff)
    {
        Transform pm = avatar.pelvis;
        if (pm != null)
        {
            pm.localPosition += posOffRs + pelvisLagRs;
            pm.localRotation = rotOff * pm.localRotation;
        }
    }

    /// <summary>
    /// Derives cadence and duty from speed so that the foot covers a fixed contact distance during
    /// stance. It then moves the pelvis with bob, roll, sway and yaw, and places each foot by
    /// stance pinning or by an arcing swing before solving the leg.
    /// </summary>
    private void UpdateWalk(float dt)
    {
        Transform rt = avatar.root;
        float vLen = velLocal.magnitude;
        Vector3 heading = velLocal.sqrMagnitude > 1e-6f ? velLocal.normalized : Vector3.forward;

        float refStride = float.MaxValue;
        for (int i = 0; i < legMaxStride.Length; i++) refStride = Mathf.Min(refStride, legMaxStride[i]);
        if (legMaxStride.Length == 0) refStride = rsBodyRadius;
        refStride = Mathf.Max(0.75f * refStride, 0.02f);

        // invDist is the stance time: contact distance over speed. Clamping the frequency between
        // dutyMin/invDist and dutyMax/invDist keeps the duty, which is frequency times stance
        // time, inside [dutyMin, dutyMax].
        float invDist = Mathf.Clamp(contactDistMul * avgLegRestLen, 0.04f, 2f * refStride) / Mathf.Max(vLen, 0.01f);
        float energyMul = 0.85f + 0.3f * pEnergy;
        float weightMul = 1.1f - 0.25f * pWeight;
        float fn = pCadence * (0.45f + 0.55f * speed01) * energyMul * weightMul;
        fn = Mathf.Clamp(fn, dutyMin / invDist, dutyMax / invDist);
        fn = Mathf.Clamp(fn, 0.4f, 12f);

        float duty = Mathf.Clamp(fn * invDist, dutyMin, dutyMax);
        // The half stride is the distance covered during stance divided by two. With speed 1, a
        // contact of 0.24, cadence 2.2 and mid personality, fn is raised to 2.17, the duty is
        // 0.52, and the half stride is 0.12.
        strideHalfCur = Mathf.Min(vLen * duty / (2f * fn), refStride);

        if (gaitBlend > 0.01f && vLen > 0.01f)
        {
            cyclePhase = Mathf.Repeat(cyclePhase + dt * fn, 1f);
        }

        float lift = 0f;
        // A flight phase is added only when the duty falls below 0.5, which requires a dutyMin set
        // under 0.5.
        if (duty < 0.5f)
        {
            float swP = Mathf.Repeat(cyclePhase, 0.5f);
            if (swP > duty)
            {
                lift = Mathf.Sin((swP - duty) / Mathf.Max(0.5f - duty, 1e-4f) * Mathf.PI) * flightLiftMul * rsBodyRadius * Mathf.Clamp01((0.5f - duty) / 0.2f) * gaitBlend;
            }
        }

        float bounce = pBounce * rsBodyRadius * 0.22f * gaitBlend * (0.6f + 0.4f * pWeight) * Mathf.Clamp01(3.5f / fn);
        // The bob runs at twice the cycle frequency, so the body dips on each footfall. It is
        // damped at cadences above 3.5.
        float bobBase = -bounce * (0.5f + 0.5f * Mathf.Sin(4f * Mathf.PI * cyclePhase));

        gaitFreqCur = fn;
        gaitBobAmpCur = bounce;
        // Roll, sway and yaw run once per cycle, alternating toward each side as the legs
        // alternate.
        gaitRollDeg = pSway * 8f * Mathf.Sin(2f * Mathf.PI * cyclePhase) * gaitBlend;
        float sway = pSway * rsBodyRadius * 0.08f * Mathf.Sin(2f * Mathf.PI * cyclePhase) * gaitBlend;
        gaitYawDeg = gaitYawAmpDeg * (0.6f + 0.8f * pSway) * Mathf.Sin(2f * Mathf.PI * cyclePhase) * gaitBlend;

        float breathY = idleFactor * rsBodyRadius * 0.035f * Mathf.Sin(2f * Mathf.PI * animTime * 0.3f + breathPhase * 6.28f);
        float pelvisYaw = pDashStyle == "spin" ? dashSpinAngle * dashAmt : 0f;
        ApplyPelvis(new Vector3(sway + breathY, bobBase + lift + pelvisVerbY + pelvisTicY, 0f),
                    Quaternion.Euler(leanDeg * 0.2f, pelvisYaw + gaitYawDeg, gaitRollDeg));

        // During a strong dash the feet tuck up and are marked as swinging, so the next stance
        // re-plants them instead of snapping back to an old spot.
        bool dashLocked = dashAmt > 0.5f;
        for (int i = 0; i < avatar.legs.Count; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null) continue;

            Vector3 footRs;
            if (dashLocked)
            {
                footRs = footBindRs[i] + Vector3.up * (0.25f * rsBodyRadius * dashAmt);
                footInStance[i] = false;
                footSwingStartRs[i] = footRs;
            }
            else if (gaitBlend > 0.2f && vLen > 0.01f)
            {
                float p = Mathf.Repeat(cyclePhase + legPhaseOff[i], 1f);
                float stridePi = Mathf.Min(strideHalfCur, legMaxStride[i] * 0.9f);
                if (p < duty)
                {
                    // On entering stance, the foot's current root-space position is converted to a
                    // world plant point. Converting it back each frame keeps the foot fixed on the
                    // ground while the root moves.
                    if (!footInStance[i])
                    {
                        footInStance[i] = true;
                        footPlantWorld[i] = rt.TransformPoint(footCurRs[i]);
                    }
                    Vector3 pw = footPlantWorld[i];
                    Vector3 fRs = rt.InverseTransformPoint(pw);
                    fRs.y = 0f;
                    footRs = fRs;
                }
                else
                {
                    float s = (p - duty) / (1f - duty);
                    if (footInStance[i])
                    {
                        footInStance[i] = false;
                        Vector3 stp = rt.InverseTransformPoint(footPlantWorld[i]);
                        stp.y = 0f;
                        footSwingStartRs[i] = stp;
                    }
                    // The foot lands ahead of its bind spot along the heading, by up to 1.5 half
                    // strides but never beyond 92% of the leg's maximum stride.
                    float overshootScale = Mathf.Min(stepOvershootMul, legMaxStride[i] * 0.92f / Mathf.Max(stridePi, 1e-4f));
                    Vector3 land = footBindRs[i] + heading * (stridePi * overshootScale);
                    // Quintic smootherstep gives the swing zero velocity and acceleration at
                    // lift-off and at touchdown.
                    float eased = s * s * s * (s * (s * 6f - 15f) + 10f);
                    Vector3 swingTarget = Vector3.Lerp(footSwingStartRs[i], land, eased);
                    float spanAlong = Mathf.Clamp01((stridePi * 2f) / Mathf.Max(avgLegRestLen, 0.01f));
                    float swingAlong = Vector3.Dot(footBindRs[i] - footSwingStartRs[i], heading);
                    float liftBackMul = 1f + liftBackBoost * Mathf.Clamp01(swingAlong / Mathf.Max(avgLegRestLen, 0.01f));
                    // Arc height grows with stride, with how far behind the rest position the
                    // swing starts, and with energy and bounce. It is capped at 45% of leg length.
                    float arcH = (stepArcHeightMul * (stridePi * 2f) + 0.04f * rsBodyRadius) * (0.75f + 0.5f * spanAlong) * liftBackMul * (0.8f + 0.4f * pEnergy) * (1f + 0.3f * pBounce);
                    arcH = Mathf.Min(arcH, 0.45f * (legL1[i] + legL2[i]));
                    swingTarget.y = Mathf.Sin(eased * Mathf.PI) * arcH * gaitBlend;
                    footRs = swingTarget;
                }
            }
            else
            {
                // When not walking, feet ease back to their bind spots and lower to the ground,
                // and stay planted where they end up.
                Vector3 recover = Vector3.Lerp(footCurRs[i], footBindRs[i], 1f - Mathf.Exp(-10f * dt));
                recover.y = Mathf.MoveTowards(footCurRs[i].y, 0f, dt * 6f * Mathf.Max(rsBodyRadius, 0.05f));
                footRs = recover;
                footInStance[i] = true;
                footPlantWorld[i] = rt.TransformPoint(footRs);
            }

            footCurRs[i] = footRs;
            PoseLegIk(lg, i, footRs);
        }
    }

    /// <summary>
    /// The hop runs a cycle where the body is airborne for the positive half of a sine. It raises
    /// the pelvis by the hop height and tucks the feet forward and up while airborne; otherwise the
    /// feet rest at their bind spots.
    /// </summary>
    private void UpdateHop(float dt)
    {
        float vLen = velLocal.magnitude;
        float fn = Mathf.Clamp(pCadence * (0.5f + 0.5f * speed01) * (0.85f + 0.3f * pEnergy), 0.6f, 6f);
        if (gaitBlend > 0.01f && vLen > 0.01f) cyclePhase = Mathf.Repeat(cyclePhase + dt * fn, 1f);

        strideHalfCur = rsBodyRadius * 0.3f * gaitBlend;
        float air = Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * cyclePhase));
        float hop = rsBodyRadius * (0.4f + 0.5f * pBounce) * gaitBlend * (1.2f - 0.4f * pWeight);

        float tailLift = air * hop;
        gaitRollDeg = pSway * 5f * Mathf.Sin(2f * Mathf.PI * cyclePhase) * gaitBlend;
        float breathY = idleFactor * rsBodyRadius * 0.03f * Mathf.Sin(2f * Mathf.PI * animTime * 0.35f + breathPhase * 6.28f);
        float pelvisYaw = pDashStyle == "spin" ? dashSpinAngle * dashAmt : 0f;
        ApplyPelvis(new Vector3(0f, tailLift + breathY + pelvisVerbY + pelvisTicY, 0f),
                    Quaternion.Euler(air * 8f * speed01 + leanDeg * 0.15f, pelvisYaw, gaitRollDeg));

        for (int i = 0; i < avatar.legs.Count; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null) continue;
            Vector3 footRs;
            if (air > 0.05f && gaitBlend > 0.2f)
            {
                footRs = footBindRs[i] + Vector3.up * (tailLift * 0.55f) + velLocal.normalized * (rsBodyRadius * 0.1f * gaitBlend);
            }
            else
            {
                footRs = footBindRs[i];
            }
            footCurRs[i] = footRs;
            footInStance[i] = air <= 0.05f;
            footPlantWorld[i] = avatar.root.TransformPoint(footRs);
            PoseLegIk(lg, i, footRs);
        }
    }

    /// <summary>
    /// The hover ignores the gait cycle: the pelvis floats at a fixed lift plus a slow bob, rolls
    /// against lateral velocity, and the feet dangle out of phase by 1.7 radians per leg index.
    /// </summary>
    private void UpdateHover(float dt)
    {
        strideHalfCur = rsBodyRadius * 0.15f * gaitBlend;
        float hop = rsBodyRadius * (0.1f + 0.12f * pBounce) * Mathf.Sin(2f * Mathf.PI * animTime * (0.35f + 0.4f * pEnergy) + breathPhase * 6.28f);
        float tailUp = rsBodyRadius * 0.12f;
        gaitRollDeg = pSway * 6f * Mathf.Sin(2f * Mathf.PI * animTime * 0.3f) - Mathf.Clamp(velLocal.x * 8f, -10f, 10f);
        float pelvisYaw = pDashStyle == "spin" ? dashSpinAngle * dashAmt : 0f;
        ApplyPelvis(new Vector3(0f, tailUp + hop + pelvisVerbY + pelvisTicY, 0f),
                    Quaternion.Euler(leanDeg * 0.6f + speed01 * 6f, pelvisYaw, gaitRollDeg));

        for (int i = 0; i < avatar.legs.Count; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null) continue;
            Vector3 footRs = footBindRs[i] + Vector3.up * (0.2f * rsBodyRadius * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * animTime * 0.55f + i * 1.7f)));
            footCurRs[i] = footRs;
            footInStance[i] = false;
            PoseLegIk(lg, i, footRs);
        }
    }

    /// <summary>
    /// Solves the leg in root space with a pole outward by side and forward, so knees bend forward.
    /// It then converts the result to world space for posing.
    /// </summary>
    private void PoseLegIk(CreatureAvatar.AvatarLeg leg, int i, Vector3 footRs)
    {
        Transform rt = avatar.root;
        Vector3 hipRs = rt.InverseTransformPoint(leg.hip.position);
        Vector3 pole = new Vector3(leg.side * ReleaseDuration, 0f, 1f);
        Vector3 mid;
        Vector3 end;
        SolveTwoBoneRs(hipRs, footRs, legL1[i], legL2[i], pole, out mid, out end);
        PoseTwoBoneWorld(leg.hip, leg.knee, leg.foot, rt.TransformPoint(mid), rt.TransformPoint(end));
    }

    /// <summary>
    /// A two-bone solve using the law of cosines. The target distance is clamped to [|l1 − l2|, l1
    /// + l2] minus a margin, so the bend is always defined. With l1 = l2 = 1 and d = 1, the joint
    /// lies 0.5 along the line and 0.866 off it, toward the pole.
    /// </summary>
    private static void SolveTwoBoneRs(Vector3 a, Vector3 target, float l1, float l2, Vector3 pole, out Vector3 mid, out Vector3 end)
    {
        Vector3 toT = target - a;
        float d = toT.magnitude;
        float minReach = Mathf.Max(Mathf.Abs(l1 - l2) + 0.001f, 0.01f);
        float maxReach = (l1 + l2) - 0.001f;
        d = Mathf.Clamp(d, minReach, maxReach);
        Vector3 dir = toT.sqrMagnitude > 1e-10f ? toT.normalized : Vector3.down;
        end = a + dir * d;

        float a1 = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
        float hgt = Mathf.Sqrt(Mathf.Max(l1 * l1 - a1 * a1, 0f));

        // The pole is projected onto the plane perpendicular to the limb. If the pole is parallel
        // to the limb, forward and then right are tried.
        Vector3 rej = pole - dir * Vector3.Dot(pole, dir);
        if (rej.sqrMagnitude < 1e-8f)
        {
            rej = Vector3.forward - dir * Vector3.Dot(Vector3.forward, dir);
            if (rej.sqrMagnitude < 1e-8f) rej = Vector3.right - dir * Vector3.Dot(Vector3.right, dir);
        }
        mid = a + dir * a1 + rej.normalized * hgt;
    }

    /// <summary>
    /// The parent is rotated so the middle bone points at its solved spot, and the middle position
    /// is then set exactly. The same is done for the end. The order matters: rotating the first
    /// bone moves its children, so each child is measured after its parent is placed.
    /// </summary>
    private static void PoseTwoBoneWorld(Transform a, Transform b, Transform c, Vector3 bWorld, Vector3 cWorld)
    {
        Vector3 d1 = b.position - a.position;
        Vector3 w1 = bWorld - a.position;
        if (d1.sqrMagnitude > 1e-10f && w1.sqrMagnitude > 1e-10f)
            a.rotation = Quaternion.FromToRotation(d1, w1) * a.rotation;

        b.position = bWorld;

        Vector3 d2 = c.position - b.position;
        Vector3 w2 = cWorld - b.position;
        if (d2.sqrMagnitude > 1e-10f && w2.sqrMagnitude > 1e-10f)
            b.rotation = Quaternion.FromToRotation(d2, w2) * b.rotation;

        c.position = cWorld;
    }

    /// <summary>
    /// Copies a preset's tuning once per change of the shared name. "off" zeroes the waddle weight,
    /// and unknown names leave the current values.
    /// </summary>
    private void SyncWaddlePreset()
    {
        if (appliedWaddlePreset == WaddlePreset) return;
        appliedWaddlePreset = WaddlePreset;
        switch (WaddlePreset)
        {
            case "calme":
                waddleWeight = 0.65f;
                waddleRollFreqCap = 1.7f;
                waddleRollCalmRef = 2.6f;
                waddleRollCalmFloor = 0.6f;
                waddleYawCalmRef = 2.6f;
                waddleYawCalmFloor = 0.4f;
                break;
            case "pendule":
                waddleWeight = 0.75f;
                waddleRollFreqCap = 1.7f;
                waddleRollCalmRef = 3.5f;
                waddleRollCalmFloor = 0.75f;
                waddleYawCalmRef = 2.6f;
                waddleYawCalmFloor = 0.4f;
                break;
            case "lock":
                waddleWeight = 0.85f;
                waddleRollFreqCap = 99f;
                waddleRollCalmRef = 2.2f;
                waddleRollCalmFloor = 0.3f;
                waddleYawCalmRef = 2.2f;
                waddleYawCalmFloor = 0.3f;
                break;
            case "off":
                waddleWeight = 0f;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Finds, over the complete legs, the smallest margin between 95% of leg reach and hip height.
    /// This is how far the pelvis can rise before a planted leg would overextend. With no
    /// measurable leg it uses 20% of the body radius.
    /// </summary>
    private void BindWaddle()
    {
        waddleLiftMaxRs = float.MaxValue;
        Transform rt = avatar.root;
        for (int i = 0; i < avatar.legs.Count; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null) continue;
            float hipRsY = rt.InverseTransformPoint(lg.hip.position).y;
            float maxReach = 0.95f * (legL1[i] + legL2[i]);
            float diff = maxReach - hipRsY;
            waddleLiftMaxRs = Mathf.Min(waddleLiftMaxRs, Mathf.Max(0f, diff));
        }
        if (waddleLiftMaxRs == float.MaxValue) waddleLiftMaxRs = 0.2f * rsBodyRadius;
    }

    /// <summary>
    /// Replaces the walk's roll, yaw, sway and bob with the waddle signature, blended by a weight
    /// that any active verb, hiding, a fall or a hand ducking suppresses. It then re-solves the
    /// legs because the pelvis moved after their IK.
    /// </summary>
    private void UpdateWaddle(float dt)
    {
        SyncWaddlePreset();
        if (waddleWeight <= 0.001f || avatar == null) return;

        if (pLocomotion == "hop" || pLocomotion == "hover") return;

        Transform pm = avatar.pelvis;
        if (pm == null || gaitBlend <= 0.001f) return;

        float release01 = releaseT < 1f ? Mathf.Sin(Mathf.Clamp01(releaseT) * Mathf.PI) : 0f;
        float hitLeft = 1f - Mathf.Clamp01(hitT);
        float verbs01 = Mathf.Max(Mathf.Max(Mathf.Clamp01(windupPose), release01), Mathf.Max(dashAmt, hitLeft));
        verbs01 = Mathf.Max(verbs01, hiddenAmt);
        if (fallActive) verbs01 = 1f;
        if (handVerbs != null) verbs01 = Mathf.Max(verbs01, Mathf.Clamp01(handVerbs.BodyDuck01));
        float allow = waddleWeight * (1f - verbs01);
        if (allow <= 0.001f) return;

        float turns = cyclePhase;
        float g = gaitBlend;
        float twoPi = Mathf.PI * 2f;
        float legLen = Mathf.Max(0.02f, pelvisBindLocalY);

        float swayScale = 0.6f + 0.8f * pSway;
        float bobScale = 0.7f + 0.6f * pBounce;
        float targetRollFreq = Mathf.Min(gaitFreqCur, waddleRollFreqCap);
        waddleRollCyc = Mathf.Repeat(waddleRollCyc + dt * targetRollFreq, 1f);
        if (gaitFreqCur <= waddleRollFreqCap)
        {
            // The wrapped phase error lies in [−0.5, 0.5), so the roll oscillator is pulled the
            // short way toward the gait. With cycle 0.05 and roll 0.95, the error is +0.1. Above
            // the frequency cap the roll free-runs at the capped rate.
            float rollErr = Mathf.Repeat(turns - waddleRollCyc + 0.5f, 1f) - 0.5f;
            waddleRollCyc = Mathf.Repeat(waddleRollCyc + rollErr * Mathf.Min(1f, 5f * dt), 1f);
        }
        // Fast gaits get smaller roll and yaw. With a reference of 2.6 and a gait at 3.25 Hz the
        // factor is 0.8, never less than the floor.
        float rollCalm = Mathf.Clamp(waddleRollCalmRef / Mathf.Max(gaitFreqCur, 0.1f), waddleRollCalmFloor, 1f);
        float yawCalm = Mathf.Clamp(waddleYawCalmRef / Mathf.Max(gaitFreqCur, 0.1f), waddleYawCalmFloor, 1f);
        float targetRoll = waddleRollDeg * swayScale * rollCalm * Mathf.Cos((waddleRollCyc - WaddleRollPhase) * twoPi) * g;
        float targetYaw = waddleYawDeg * swayScale * yawCalm * Mathf.Cos(turns * twoPi) * g;
        float targetSway = -waddleSwayMul * legLen * swayScale * rollCalm * Mathf.Cos((waddleRollCyc - WaddleRollPhase) * twoPi) * g;
        float cadence0 = Mathf.Clamp(waddleCadenceRef / Mathf.Max(gaitFreqCur, 0.1f), waddleCadenceFloor, 1f);
        float liftAmp = waddleLiftMul * legLen * bobScale * cadence0;
        float bobAmp = waddleBobMul * legLen * bobScale * cadence0;
        float fitMax = waddleLiftMaxRs * 0.85f;
        // If lift plus bob would exceed 85% of the pelvis rise limit, the lift gives way. With a
        // limit of 0.1, a lift of 0.06 and a bob of 0.045, the lift drops to 0.04.
        if (liftAmp + bobAmp > fitMax)
        {
            liftAmp -= (liftAmp + bobAmp - fitMax);
        }
        float targetBob = (liftAmp + bobAmp * Mathf.Cos((turns - WaddleBobTopPhase) * 2f * twoPi)) * g;

        float prevRoll = gaitRollDeg;
        float prevYaw = gaitYawDeg;
        // These rebuild the exact sway and bob that UpdateWalk applied this frame, so only the
        // difference times allow is added and the walk's contribution is replaced, not doubled.
        float prevSway = pSway * rsBodyRadius * 0.08f * Mathf.Sin(turns * twoPi) * g;
        float prevBob = -gaitBobAmpCur * (0.5f + 0.5f * Mathf.Sin(2f * twoPi * turns));

        float addRoll = (targetRoll - prevRoll) * allow;
        float addYaw = (targetYaw - prevYaw) * allow;
        float addSway = (targetSway - prevSway) * allow;
        float addBob = (targetBob - prevBob) * allow;

        // The clamps bound the total pose after blending: roll at waddleRollMaxDeg and yaw at 1.2
        // times that.
        addRoll = Mathf.Clamp(prevRoll + addRoll, -waddleRollMaxDeg, waddleRollMaxDeg) - prevRoll;
        addYaw = Mathf.Clamp(prevYaw + addYaw, -waddleRollMaxDeg * 1.2f, waddleRollMaxDeg * 1.2f) - prevYaw;

        pm.localPosition += new Vector3(addSway, addBob, 0f);
        pm.localRotation = Quaternion.Euler(0f, addYaw, addRoll) * pm.localRotation;

        Transform nc = avatar.neck;
        if (nc != null)
        {
            // The neck turns back against the pelvis yaw and follows part of its roll, so the head
            // stays steadier than the body.
            nc.localRotation = Quaternion.Euler(0f, -addYaw * waddleNeckYawMul, addRoll * waddleNeckRollMul) * nc.localRotation;
            float neckBob = waddleNeckBobMul * bobAmp * Mathf.Cos((turns - WaddleBobTopPhase) * 2f * twoPi) * g * allow;
            nc.localPosition += new Vector3(0f, neckBob, 0f);
        }

        for (int i = 0; i < avatar.legs.Count; i++)
        {
            CreatureAvatar.AvatarLeg lg = avatar.legs[i];
            if (lg == null || lg.hip == null || lg.knee == null || lg.foot == null) continue;
            // The feet keep the positions chosen by UpdateWalk this frame, so only the knee
            // solution changes with the new pelvis.
            PoseLegIk(lg, i, footCurRs[i]);
        }
    }
}
