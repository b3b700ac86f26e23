/*
 * Drives the visible character of one networked seat from outside data, while that character's own
 * Player behaviour, input, AI, transform interpolation and non-debris colliders stay switched off.
 * Initialize binds the puppet to a Player on the same GameObject and calls
 * ReassertPresentationOnly. Each frame, BeginLocalPresentationFrame clears the pose candidate.
 * RenderSnapshot, RenderPredictedMotorPose, RenderLocalPathEchoPose or RenderPredictionFallback
 * then writes and marks a candidate, which CommitLocalPresentationPose passes through a continuity
 * filter before it is shown. Predicted aim, held-disc and dash states override the snapshot's
 * values until a snapshot acknowledges their causal input tick, while death, respawn, floor falls,
 * teleports, attacks, throws, out-of-bounds warnings and debris are presentation only. When an
 * environment switch is on, queued attack requests are matched in LateUpdate against animator
 * state entries and logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Presentation twin for a real human runtime seat.
///
/// The puppet deliberately uses the production Player/Character presenter while
/// presentation authority is disabled. Authoritative states are interpolated on
/// the render clock between buffered snapshots.
/// </summary>
public sealed class PlayableOnlinePuppet : MonoBehaviour
{
    /// <summary>
    /// Name of the environment variable whose value the static initialiser below passes to the
    /// probe policy. The value is read once per process, so changing it later has no effect.
    /// </summary>
    private const string AttackAnimatorProbeEnvironment = "SOLVEDEX_NET_ANIM_PROBE";
    /// <summary>
    /// Presenter driven by this puppet; Initialize sets it once and requires it to live on this
    /// same GameObject.
    /// </summary>
    private Player player;
    private bool initialized;
    /// <summary>
    /// Authoritative seat index 0 to 5 that every rendered actor frame must carry; -1 until
    /// Initialize.
    /// </summary>
    private int slot = -1;
    /// <summary>
    /// Seat index of the local runtime. When it equals slot this puppet shows the local player;
    /// replay twins keep -1, which no valid slot can equal.
    /// </summary>
    private int runtimeLocalSlot = -1;
    /// <summary>
    /// Animator configured by the last ReassertPresentationOnly; kept so it can be unregistered
    /// from the dash-throw overlay when the character's animator changes.
    /// </summary>
    private Animator presentationAnimator;
    /// <summary>
    /// Character whose renderers and hand joints are cached below for attack telemetry;
    /// RefreshAttackTelemetryCache rebuilds the cache when the character changes.
    /// </summary>
    private Character attackTelemetryCharacter;
    private Renderer[] attackTelemetryRenderers;
    private Transform attackTelemetryLeftHand;
    private Transform attackTelemetryRightHand;
    /// <summary>
    /// Animator whose parameter list was last scanned. The Retrieving flag below is only trusted
    /// for this animator.
    /// </summary>
    private Animator attackTelemetryParameterAnimator;
    private bool attackTelemetryHasRetrievingParameter;
    /// <summary>
    /// Hash of the animator parameter name, computed once so telemetry reads do not hash the string
    /// each frame.
    /// </summary>
    private static readonly int IsRetrievingAnimatorParameter = Animator.StringToHash("IsRetrieving");
    /// <summary>
    /// Evaluated once when the class's static fields initialise. QueueAttackAnimatorProbe and
    /// LateUpdate return at once while it is false.
    /// </summary>
    private static readonly bool AttackAnimatorProbeEnabled =
        PlayableOnlineAttackAnimatorProbePolicy.IsEnabled(
            Environment.GetEnvironmentVariable(AttackAnimatorProbeEnvironment));
    /// <summary>
    /// One sample of animator layer 0 and of renderer visibility. A sample is taken when a probe is
    /// queued and again when it resolves, and both appear in the result log.
    /// </summary>
    private struct AttackAnimatorTelemetrySnapshot
    {
        public bool hasAnimator;
        public bool isInitialized;
        public bool enabled;
        public bool isActiveAndEnabled;
        public bool inTransition;
        public bool hasRetrievingParameter;
        public bool isRetrieving;
        public int currentStateHash;
        public int nextStateHash;
        public float normalizedTime;
        public AnimatorCullingMode cullingMode;
        public int rendererCount;
        public int visibleRendererCount;
    }
    /// <summary>
    /// One queued attack request being watched for its attack family's animator entry. It holds the
    /// request-time sample, a frame deadline, baseline hand poses and the largest hand motion seen
    /// since.
    /// </summary>
    private struct PendingAttackAnimatorProbe
    {
        public bool active;
        /// <summary>
        /// Nonzero order number of the request; among eligible probes of one variant the smallest
        /// ordinal is chosen.
        /// </summary>
        public uint ordinal;
        public uint eventId;
        public uint causalInputTick;
        public PlayableOnlineAttackAnimatorProbeSource source;
        public int variant;
        public int runtimeSlot;
        public int subject;
        public int requestedFrame;
        public float requestedRealtime;
        /// <summary>
        /// Last frame at which the probe may still credit an entry; set to the request frame plus
        /// 30.
        /// </summary>
        public int deadlineFrame;
        public AttackAnimatorTelemetrySnapshot requestSnapshot;
        public byte retrieveChargeAtRequest;
        /// <summary>
        /// Frames since the last snapshot retrieve ended, as of the request; -1 when no end has
        /// been observed.
        /// </summary>
        public int framesSinceRetrieveEndAtRequest;
        public bool hasLeftHand;
        public bool hasRightHand;
        public Vector3 initialLeftHandPosition;
        public Vector3 initialRightHandPosition;
        public Quaternion initialLeftHandRotation;
        public Quaternion initialRightHandRotation;
        public float handMaxAngleLeft;
        public float handMaxAngleRight;
        public float handMaxTravelLeft;
        public float handMaxTravelRight;
        /// <summary>
        /// Entry counter of this variant's family at request time, handed to the probe policy
        /// together with the current and credited counters.
        /// </summary>
        public uint familyEntryEpochAtRequest;
        /// <summary>
        /// Set when another probe of the same variant was pending at request time, or when more
        /// than one probe was eligible for the same entry.
        /// </summary>
        public bool ambiguous;
    }
    /// <summary>
    /// Fixed eight slots. When every slot is active, a new request is logged at once as overflow
    /// and not stored.
    /// </summary>
    private readonly PendingAttackAnimatorProbe[] pendingAttackAnimatorProbes =
        new PendingAttackAnimatorProbe[8];
    /// <summary>
    /// Number of active slots; kept in step with the active flags on every insert and removal.
    /// </summary>
    private int pendingAttackAnimatorProbeCount;
    /// <summary>
    /// Slot index the next insert starts searching from, so freed slots are reused round-robin.
    /// </summary>
    private int pendingAttackAnimatorProbeWriteCursor;
    /// <summary>
    /// Last ordinal handed out; NextNonZeroEpoch advances it and skips 0.
    /// </summary>
    private uint nextAttackAnimatorProbeOrdinal;
    /// <summary>
    /// While false, the next observed family mask becomes the baseline instead of being compared
    /// for entries.
    /// </summary>
    private bool attackFamilyTrackingActive;
    /// <summary>
    /// Family bits seen last frame: bit 1 for variant 1, bit 2 for variant 2, bit 4 for variant 3.
    /// </summary>
    private int previousAttackFamilyMask;
    /// <summary>
    /// Per-family counters of 0-to-1 entries. NextNonZeroEpoch skips 0, so 0 always means no entry
    /// seen since the last reset.
    /// </summary>
    private uint attackFamilyEntryEpoch1;
    private uint attackFamilyEntryEpoch2;
    private uint attackFamilyEntryEpoch3;
    /// <summary>
    /// Entry counter each family had when a probe was last credited. An entry whose counter equals
    /// this one is not offered again, so one entry credits at most one probe.
    /// </summary>
    private uint creditedAttackFamilyEntryEpoch1;
    private uint creditedAttackFamilyEntryEpoch2;
    private uint creditedAttackFamilyEntryEpoch3;
    /// <summary>
    /// False until the first RenderSnapshot. Before that, tick ordering is not enforced and remote
    /// extrapolation is ignored.
    /// </summary>
    private bool hasPresentation;
    /// <summary>
    /// Newest snapshot tick accepted. A lower tick after the first presentation makes
    /// RenderSnapshot throw, while an equal one is allowed.
    /// </summary>
    private uint lastStateTick;
    /// <summary>
    /// Set by PlayDeathPresentation and cleared by respawn or a round-boundary clear, so each death
    /// plays once and a respawn only follows a rendered death.
    /// </summary>
    private bool deathRendered;
    /// <summary>
    /// Set when a death removed the camera target, so the respawn adds it back exactly once.
    /// </summary>
    private bool cameraTargetRemovedOnDeath;
    /// <summary>
    /// Nonzero while an authoritative floor death is held. During the hold PlayDeathPresentation
    /// returns early, and a dead snapshot keeps the current state and visibility.
    /// </summary>
    private uint authoritativeFloorDeathHoldEventId;
    /// <summary>
    /// Highest floor-falling event applied; events with equal or lower ids are ignored.
    /// </summary>
    private uint lastAuthoritativeFloorFallingEventId;
    /// <summary>
    /// Server tick of the latest floor fall, consulted by the falling hold in RenderSnapshot and
    /// cleared once the hold no longer applies.
    /// </summary>
    private uint authoritativeFloorFallingServerTick;
    /// <summary>
    /// Latest teleport event id, its server tick and landing position. RenderSnapshot uses them to
    /// cut interpolation at the teleport boundary.
    /// </summary>
    private uint authoritativeTeleportEventId;
    private uint authoritativeTeleportServerTick;
    private Vector2 authoritativeTeleportPositionAfter;
    /// <summary>
    /// Filter between the raw pose candidate written each frame and the pose actually shown. It
    /// absorbs injected corrections and resets on source or state changes.
    /// </summary>
    private readonly PlayableOnlinePresentationContinuity localPoseContinuity =
        new PlayableOnlinePresentationContinuity();
    /// <summary>
    /// Source and written flag of this frame's pose candidate; BeginLocalPresentationFrame clears
    /// them and MarkLocalPoseCandidate sets them.
    /// </summary>
    private PlayableOnlinePresentationPoseSource localPoseCandidateSource;
    private bool localPoseCandidateWritten;
    /// <summary>
    /// Set by a teleport correction, a local reset request, or an actor state or visibility change;
    /// consumed by the next commit.
    /// </summary>
    private bool localPoseContinuityResetRequested;
    /// <summary>
    /// Actor state and visibility last rendered from a snapshot. A change in either requests a
    /// continuity reset.
    /// </summary>
    private bool localPoseActorStateKnown;
    private Actor.ActorState localPoseActorState;
    private bool localPoseCharacterVisible;
    /// <summary>
    /// While set, aim presentation uses the predicted visibility and power instead of the
    /// snapshot's, until a snapshot acknowledges the predicted tick.
    /// </summary>
    private bool predictedAimPresentationOverride;
    private bool predictedAimPresentationVisible;
    private float predictedAimPresentationPower;
    private uint predictedAimPresentationTick;
    /// <summary>
    /// While set, the held-disc count shown is the predicted count instead of the snapshot's.
    /// </summary>
    private bool predictedHeldDiscPresentationOverride;
    private int predictedHeldDiscCount;
    private int predictedHeldDiscCountBefore;
    private uint predictedHeldDiscPresentationTick;
    /// <summary>
    /// Held-disc count of the last rendered snapshot, used to find gained discs and to restore the
    /// display when the prediction clears.
    /// </summary>
    private int lastSnapshotHeldDiscCount;
    private bool hasSnapshotHeldDiscCount;
    /// <summary>
    /// Authoritative pickup events not yet matched to a gained disc, capped at 2.
    /// </summary>
    private int pendingAuthoritativeDiscPickupPresentations;
    /// <summary>
    /// Last snapshot aim values, restored by ClearPredictedActionPresentation.
    /// </summary>
    private bool lastSnapshotAiming;
    private float lastSnapshotAimPower;
    /// <summary>
    /// Quantized retrieve charge of the last snapshot; 0 means not retrieving.
    /// </summary>
    private byte lastSnapshotRetrieveCharge;
    /// <summary>
    /// Retrieve state tracking used only to log frames since a retrieve ended. An end frame of -1
    /// means no end observed.
    /// </summary>
    private bool snapshotRetrieveStateKnown;
    private bool lastSnapshotRetrieveWasActive;
    private int lastSnapshotRetrieveEndFrame = -1;
    /// <summary>
    /// Decides whether a dash is shown, from predicted starts and buffered snapshots, so one dash
    /// request yields one presentation start.
    /// </summary>
    private readonly PlayableOnlineDashPresentationGate dashPresentationGate =
        new PlayableOnlineDashPresentationGate();
    /// <summary>
    /// Dash state ApplyDashPresentation last acted on. Trail and sounds fire only when the
    /// requested state differs from it.
    /// </summary>
    private bool dashPresentationActive;
    /// <summary>
    /// Pending delayed spawn impact; stopped by death, a round boundary or destruction.
    /// </summary>
    private Coroutine onlineSpawnImpactRoutine;
    /// <summary>
    /// Extra seconds the diagnostic dash trace keeps logging after its first half second.
    /// </summary>
    private const float DiagnosticDashTraceTailSeconds = 0.5f;
    /// <summary>
    /// Diagnostic dash trace state. It is written only when verbose network logging is on at dash
    /// start and ended by LogDiagnosticDashFrame after about one second.
    /// </summary>
    private bool diagnosticDashTraceActive;
    private uint diagnosticDashInputTick;
    private Vector2 diagnosticDashDirection;
    private float diagnosticDashStartedAt;
    private int diagnosticDashStartedFrame;
    private bool diagnosticDashIngressAckLogged;
    private bool diagnosticDashPresentedAckLogged;
    private bool diagnosticDashDeadlineLogged;
    private bool diagnosticDashPreviousRenderedValid;
    private Vector2 diagnosticDashPreviousRenderedPosition;
    /// <summary>
    /// Raw pose, rendered pose and their difference from the last commit, reported by
    /// LogDiagnosticActionPose.
    /// </summary>
    private Vector2 diagnosticLastRawPosition;
    private Vector2 diagnosticLastRenderedPosition;
    private Vector2 diagnosticLastPoseOffset;
    /// <summary>
    /// Out-of-bounds warning countdown. The duration is chosen when the warning starts and the
    /// timer counts down from it.
    /// </summary>
    private bool outOfBoundsWarningActive;
    private float outOfBoundsWarningTimer;
    private float outOfBoundsWarningDuration;
    /// <summary>
    /// Position and fractional server tick where the last debris sweep ended; the next sweep covers
    /// whole ticks from there.
    /// </summary>
    private Vector2 debrisSweepPosition;
    private double debrisSweepTickCursor;
    /// <summary>
    /// Seconds left in the current melee debris window and which attack variant opened it.
    /// </summary>
    private float debrisMeleeWindowRemaining;
    private int debrisMeleeVariant;
    /// <summary>
    /// Handed to every melee debris call and cleared when a new swing starts.
    /// </summary>
    private readonly HashSet<int> debrisMeleeEntered = new HashSet<int>();
    /// <summary>
    /// Ticks of the last ice contact, updated by reference through ObserveSlimeWindow.
    /// </summary>
    private double lastIceContactServerTick;
    /// <summary>
    /// Shared by all puppets, so the ice lookup failure warning is logged once per process.
    /// </summary>
    private static bool icePresentationFailureReported;
    /// <summary>
    /// Cached wet-floor layer mask shared by all puppets: -1 not yet resolved, 0 when no such layer
    /// exists.
    /// </summary>
    private static int wetFloorPresentationMask = -1;
    /// <summary>
    /// Nesting depth of visual holds; while above zero the screen shows heldDiscVisualHoldCount.
    /// </summary>
    private int heldDiscVisualHoldDepth;
    private int heldDiscVisualHoldCount;
    /// <summary>
    /// Count most recently requested for display, including requests made while a visual hold masks
    /// them.
    /// </summary>
    private int lastRequestedHeldDiscCount;
    /// <summary>
    /// Powers used instead of the player's active powerup; set only for the duration of
    /// PlayAttackPresentationWithPowers.
    /// </summary>
    private PowerupType? attackPowersOverride;
    /// <summary>
    /// Keys of the swing whose scale was last applied, matched by ConfirmAttackPowerPresentation.
    /// </summary>
    private uint presentedAttackEventId;
    private uint presentedAttackCausalTick;
    private int presentedAttackVariant;

    /// <summary>
    /// Clears the removed-target flag so the next respawn does not add the camera target back.
    /// </summary>
    public void ResetDeathCameraTargetPresentation()
    {
        cameraTargetRemovedOnDeath = false;
    }
    public bool IsDeathRendered
    {
        get { return deathRendered; }
    }

    public Vector2 PresentationPosition
    {
        get { return (Vector2)transform.position; }
    }

    /// <summary>
    /// The puppet rotates about Z, so its up axis is its facing in the plane.
    /// </summary>
    public Vector2 PresentationForward
    {
        get { return (Vector2)transform.up; }
    }

    public bool PresentationDashing
    {
        get { return player != null && player.IsDashing; }
    }
    public Player PresentationPlayer
    {
        get { return player; }
    }
    /// <summary>
    /// Never below 0.01 while a player exists; 1 when there is none.
    /// </summary>
    public float PresentationTimeScale
    {
        get { return player != null ? Mathf.Max(player.timeScaler, 0.01f) : 1f; }
    }
    /// <summary>
    /// Falls back to 0.1 seconds when no player is bound.
    /// </summary>
    public float PredictedAimStartSeconds
    {
        get { return player != null ? player.OnlineAimStartTime : 0.1f; }
    }
    /// <summary>
    /// With exactly one disc the left hand is the carrier, otherwise the right. A missing carrier
    /// joint falls back to the right hand, then the left, then the puppet itself.
    /// </summary>
    public Transform PresentationHand
    {
        get
        {
            if (player == null || player.character == null)
            {
                return transform;
            }
            // Example: HasDiscs 1 with no left joint gives null here, so the right hand is
            // returned below.
            var carried = player.HasDiscs == 1
                ? player.character.leftHandJoint
                : player.character.rightHandJoint;
            if (carried != null)
            {
                return carried;
            }
            return player.character.rightHandJoint != null
                ? player.character.rightHandJoint
                : player.character.leftHandJoint != null
                    ? player.character.leftHandJoint
                    : transform;
        }
    }

    /// <summary>
    /// Must run once before any other call, since most methods return or throw while uninitialized.
    /// It throws on a second call, on a player from another GameObject, or on either slot outside 0
    /// to 5.
    /// </summary>
    public void Initialize(Player targetPlayer, int targetSlot, int targetRuntimeLocalSlot)
    {
        if (initialized ||
            targetPlayer == null ||
            targetPlayer.gameObject != gameObject ||
            targetSlot < 0 ||
            targetSlot >= 6 ||
            targetRuntimeLocalSlot < 0 ||
            targetRuntimeLocalSlot >= 6)
        {
            throw new InvalidOperationException("Playable puppet initialization is invalid.");
        }

        // These are set before the reassertion because ReassertPresentationOnly throws unless
        // initialized with a player.
        initialized = true;
        player = targetPlayer;
        slot = targetSlot;
        runtimeLocalSlot = targetRuntimeLocalSlot;
        ReassertPresentationOnly();
    }

    /// <summary>
    /// Replay owns its player-like twins outside the live runtime slots. Their
    /// runtime slot is cleared so no replay twin is treated as the local seat.
    /// </summary>
    public void InitializeForReplay(Player targetPlayer, int targetSlot)
    {
        // Passes 0 to satisfy the slot check, then drops to -1 so slot comparisons never mark a
        // replay twin as local.
        Initialize(targetPlayer, targetSlot, 0);
        runtimeLocalSlot = -1;
    }
    /// <summary>
    /// Throws on a zero id, an already rendered death, or a hold for a different event. Holding the
    /// same id again is accepted.
    /// </summary>
    public void HoldAuthoritativeFloorDeath(uint deathEventId)
    {
        if (!initialized || deathEventId == 0u || deathRendered ||
            authoritativeFloorDeathHoldEventId != 0u && authoritativeFloorDeathHoldEventId != deathEventId)
        {
            throw new InvalidOperationException("floor-death-hold-invalid");
        }
        authoritativeFloorDeathHoldEventId = deathEventId;
    }
    /// <summary>
    /// Only the exact held event can release the hold.
    /// </summary>
    public void ReleaseAuthoritativeFloorDeath(uint deathEventId)
    {
        if (!initialized || deathEventId == 0u || authoritativeFloorDeathHoldEventId != deathEventId)
            throw new InvalidOperationException("floor-death-release-invalid");
        authoritativeFloorDeathHoldEventId = 0u;
    }
    /// <summary>
    /// Floor-falling events apply once, in increasing id order. The fall tick is recorded even when
    /// the death is already shown, so the falling hold in RenderSnapshot still sees it.
    /// </summary>
    public void ApplyAuthoritativeFloorFalling(uint floorEventId, uint floorServerTick)
    {
        if (!initialized || player == null || floorEventId == 0u || floorServerTick == 0u)
            throw new InvalidOperationException("floor-falling-presentation-invalid");
        if (floorEventId <= lastAuthoritativeFloorFallingEventId)
            return;
        lastAuthoritativeFloorFallingEventId = floorEventId;
        authoritativeFloorFallingServerTick = floorServerTick;
        if (deathRendered)
            return;
        // The fall start is signalled only when the actor was not already falling.
        bool wasFalling = player.actorState == Actor.ActorState.Falling;
        player.actorState = Actor.ActorState.Falling;
        player.ApplyOnlineFallPresentation(!wasFalling, false);
        if (player.character != null && player.character.anim != null)
            player.character.anim.SetBool("IsFalling", true);
    }
    /// <summary>
    /// Clears floor causality so that event ids starting again from low values are accepted.
    /// </summary>
    public void ResetAuthoritativeFloorCausality()
    {
        authoritativeFloorDeathHoldEventId = 0u;
        lastAuthoritativeFloorFallingEventId = 0u;
        authoritativeFloorFallingServerTick = 0u;
    }
    public void ResetOnlineDiscPickupPresentation()
    {
        pendingAuthoritativeDiscPickupPresentations = 0;
        hasSnapshotHeldDiscCount = false;
    }
    /// <summary>
    /// Counts pickup events to match against gained discs in the next snapshots; more than two
    /// pending are not kept.
    /// </summary>
    public void ObserveAuthoritativeDiscPickupPresentation(uint eventId)
    {
        if (!initialized || eventId == 0u)
            return;
        pendingAuthoritativeDiscPickupPresentations =
            Mathf.Min(pendingAuthoritativeDiscPickupPresentations + 1, 2);
    }

    /// <summary>
    /// Matches gained discs with pending pickup events. Example: 1 pending and 2 gained consumes 1,
    /// leaving 0 pending; 0 or fewer gained consumes nothing.
    /// </summary>
    private int ConsumeAuthoritativeDiscPickupPresentations(int gainedCount)
    {
        if (gainedCount <= 0)
            return 0;
        int consumed = Mathf.Min(pendingAuthoritativeDiscPickupPresentations, gainedCount);
        pendingAuthoritativeDiscPickupPresentations -= consumed;
        return consumed;
    }

    /// <summary>
    /// Records a teleport for boundary handling in RenderSnapshot. It throws on a zero id or
    /// non-finite landing position and returns false, changing nothing, when the id is not newer
    /// than the last one.
    /// </summary>
    public bool DeclareAuthoritativeTeleportDiscontinuity(
        uint eventId,
        uint serverTick,
        Vector2 positionAfter)
    {
        if (!initialized || eventId == 0u ||
            float.IsNaN(positionAfter.x) || float.IsInfinity(positionAfter.x) ||
            float.IsNaN(positionAfter.y) || float.IsInfinity(positionAfter.y))
        {
            throw new InvalidOperationException("player-teleportal-discontinuity-invalid");
        }
        if (eventId <= authoritativeTeleportEventId)
            return false;

        authoritativeTeleportEventId = eventId;
        authoritativeTeleportServerTick = serverTick;
        authoritativeTeleportPositionAfter = positionAfter;
        return true;
    }

    /// <summary>
    /// Drops any recorded teleport so no later snapshot interval is cut at it.
    /// </summary>
    public void ResetAuthoritativeTeleportDiscontinuity()
    {
        authoritativeTeleportEventId = 0u;
        authoritativeTeleportServerTick = 0u;
        authoritativeTeleportPositionAfter = Vector2.zero;
    }

    /// <summary>
    /// Reasserts the playable twin as presentation only: input, AI, transform
    /// interpolation, non-debris colliders and the Player behaviour are disabled.
    /// </summary>
    public void ReassertPresentationOnly()
    {
        // Besides disabling live behaviour, this resets attack probes, retrieve tracking and every
        // prediction overlay, so calling it mid-game also clears those states.
        if (!initialized || player == null)
        {
            throw new InvalidOperationException("Playable puppet reassertion is invalid.");
        }

        var character = player.character;
        var animator = character != null ? character.anim : null;
        // Throws when the character has no animator or the animator has no controller.
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            throw new InvalidOperationException("playable-puppet-animator-invalid");
        }
        // A replaced animator is unregistered from the overlay before the new one is configured.
        if (presentationAnimator != null && presentationAnimator != animator)
        {
            DashThrowOverlayPresentation.Unregister(presentationAnimator);
        }
        animator.enabled = true;
        // AlwaysAnimate keeps the animator evaluating while its renderers are off screen.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        DashThrowOverlayPresentation.Configure(animator, Character.CharacterMode.Gameplay);
        presentationAnimator = animator;
        attackTelemetryCharacter = character;
        // Inactive renderers are included, so the telemetry renderer count covers hidden parts
        // too.
        attackTelemetryRenderers = character.GetComponentsInChildren<Renderer>(true);
        attackTelemetryLeftHand = character.leftHandJoint;
        attackTelemetryRightHand = character.rightHandJoint;
        // Cleared first so the refresh below always rescans this animator's parameters.
        attackTelemetryParameterAnimator = null;
        RefreshAttackAnimatorParameterCache(animator);
        ResetAttackAnimatorProbes();
        // Retrieve tracking restarts unknown; the next snapshot sets a baseline without recording
        // an end.
        snapshotRetrieveStateKnown = false;
        lastSnapshotRetrieveWasActive = false;
        lastSnapshotRetrieveEndFrame = -1;

        var input = GetComponent<PlayerInput>();
        if (input != null)
        {
            input.StopAllCoroutines();
            input.enabled = false;
        }
        var ai = GetComponent<PlayerAI>();
        if (ai != null)
        {
            ai.StopAllCoroutines();
            ai.enabled = false;
        }
        var timedTransform = GetComponent<InterpolatedTransform>();
        if (timedTransform != null)
        {
            timedTransform.enabled = false;
        }
        var transformUpdater = GetComponent<InterpolatedTransformUpdater>();
        if (transformUpdater != null)
        {
            transformUpdater.enabled = false;
        }

        // Colliders under a Debris3D parent stay enabled and are counted; every other 2D collider
        // is disabled.
        var colliders = GetComponentsInChildren<Collider2D>(true);
        int collidersDisabled = 0;
        int debrisCollidersKept = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i].GetComponentInParent<Debris3D>(true) != null)
            {
                debrisCollidersKept++;
            }
            else
            {
                colliders[i].enabled = false;
                collidersDisabled++;
            }
        }

        // The Player behaviour is disabled after its coroutines stop, then each online
        // presentation it holds is reset.
        player.StopAllCoroutines();
        player.enabled = false;
        player.ResetOnlineFirePresentation();
        player.ResetOnlineFrozenPresentation();
        player.ResetOnlineShowingOffPresentation();
        player.ResetOnlineChipPresentation();
        player.ResetOnlineWetFloorPresentation();
        ResetPredictionPresentation();
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PUPPET_CONTRACT_REASSERTED slot=" + slot +
            " collidersDisabled=" + collidersDisabled +
            " debrisCollidersKept=" + debrisCollidersKept +
            " collidersScanned=" + colliders.Length +
            " playerEnabled=0");
    }
    public void ResetDashThrowOverlayPresentation()
    {
        // Falls back to the character's animator when no animator has been configured yet.
        Animator animator = presentationAnimator;
        if (animator == null && player != null && player.character != null)
        {
            animator = player.character.anim;
        }
        DashThrowOverlayPresentation.Release(animator);
    }
    public void UnregisterDashThrowOverlayPresentation()
    {
        Animator animator = presentationAnimator;
        if (animator == null && player != null && player.character != null)
        {
            animator = player.character.anim;
        }
        DashThrowOverlayPresentation.Unregister(animator);
    }

    /// <summary>
    /// Call at the start of each frame, before any Render method, so a commit acts only on a
    /// candidate written this frame.
    /// </summary>
    public void BeginLocalPresentationFrame()
    {
        localPoseCandidateWritten = false;
        localPoseCandidateSource = PlayableOnlinePresentationPoseSource.None;
    }

    /// <summary>
    /// Accepts reconciliation's visible correction delta immediately, but leaves
    /// it as a time-aware decay target until the physics candidate for this
    /// frame has been rendered.
    /// </summary>
    public void InjectSimulationCorrection(
        Vector2 positionDelta,
        float rotationDelta,
        bool teleport)
    {
        if (!initialized)
        {
            return;
        }
        // A teleport correction is not blended: it requests a reset at the next commit instead of
        // adding an offset.
        if (teleport)
        {
            localPoseContinuityResetRequested = true;
        }
        else
        {
            localPoseContinuity.InjectOffset(positionDelta, rotationDelta);
        }
    }

    public void RequestLocalPresentationContinuityReset()
    {
        // Only the puppet of the local seat honours reset requests.
        if (!initialized || slot != runtimeLocalSlot)
        {
            return;
        }
        localPoseContinuityResetRequested = true;
    }

    /// <summary>
    /// Returns a default result when no candidate was written this frame. Otherwise it reads the
    /// transform as the raw pose, steps the continuity filter, writes the filtered pose back and
    /// consumes any pending reset.
    /// </summary>
    public PlayableOnlinePresentationContinuityResult CommitLocalPresentationPose(
        float deltaTime,
        bool predictionEnabled,
        bool predictionActive)
    {
        if (!initialized || player == null || !localPoseCandidateWritten)
        {
            return default(PlayableOnlinePresentationContinuityResult);
        }

        var source = localPoseCandidateSource;
        var effectiveSource = source;
        bool sourceTransitionReset = localPoseContinuityResetRequested;
        // A pending reset makes the filter treat this frame as a teleport, whatever the
        // candidate's source.
        if (sourceTransitionReset)
        {
            effectiveSource = PlayableOnlinePresentationPoseSource.Teleport;
        }

        Vector2 position = (Vector2)transform.position;
        float rotationDegrees = transform.eulerAngles.z;
        // Negative frame deltas are passed as 0.
        var result = localPoseContinuity.Step(
            position,
            rotationDegrees,
            effectiveSource,
            Mathf.Max(deltaTime, 0f),
            sourceTransitionReset);
        transform.position = new Vector3(result.position.x, result.position.y, Actor.zPos);
        transform.rotation = Quaternion.AngleAxis(result.rotationDegrees, Vector3.forward);
        // Kept for LogDiagnosticActionPose, which reports the most recent commit.
        diagnosticLastRawPosition = position;
        diagnosticLastRenderedPosition = result.position;
        diagnosticLastPoseOffset = result.position - position;
        localPoseContinuityResetRequested = false;
        if (NetMode.VerboseNetworkLogging &&
            (result.sourceChanged || result.reset))
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_LOCAL_POSE_SEAM slot=" + slot +
                " from=" + result.previousSource +
                " to=" + result.source +
                " reset=" + (result.reset ? 1 : 0) +
                " rawPositionDelta=" + result.rawPositionDelta.ToString(
                    "F6", CultureInfo.InvariantCulture) +
                " rawAngleDelta=" + result.rawAngleDelta.ToString(
                    "F6", CultureInfo.InvariantCulture) +
                " renderedPositionDelta=" + result.renderedPositionDelta.ToString(
                    "F6", CultureInfo.InvariantCulture) +
                " renderedAngleDelta=" + result.renderedAngleDelta.ToString(
                    "F6", CultureInfo.InvariantCulture) +
                " c0=1");
        }
        // The diagnostic frame logs the candidate's own source, not the teleport source a reset
        // may substitute.
        LogDiagnosticDashFrame(result, position, source, predictionActive);
        return result;
    }

    public void LogDiagnosticActionPose(
        string actionType,
        uint inputTick,
        uint ingressAck,
        bool predictionActive)
    {
        // Logs only with verbose logging and a nonzero input tick; pose values come from the last
        // commit.
        if (!NetMode.VerboseNetworkLogging || inputTick == 0u)
        {
            return;
        }
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DIAG_ACTION_POSE slot=" + slot +
            " type=" + actionType +
            " inputTick=" + inputTick +
            " frame=" + Time.frameCount +
            " ingressAck=" + ingressAck +
            " predictionActive=" + (predictionActive ? 1 : 0) +
            " source=" + localPoseContinuity.Source +
            " raw=" + FormatVector(diagnosticLastRawPosition) +
            " rendered=" + FormatVector(diagnosticLastRenderedPosition) +
            " offset=" + FormatVector(diagnosticLastPoseOffset) +
            " velocity=" + FormatVector(
                player != null ? player.velocity : Vector2.zero) +
            " dashing=" + ((player != null && player.IsDashing) ? 1 : 0));
    }

    public void ObserveDiagnosticDashIngress(
        uint acknowledgedInputTick,
        uint snapshotTick,
        uint serverTick)
    {
        // Logs once per dash trace, the first time the acknowledged input tick reaches the dash's
        // input tick under wraparound-aware comparison.
        if (!NetMode.VerboseNetworkLogging ||
            !diagnosticDashTraceActive ||
            diagnosticDashIngressAckLogged ||
            diagnosticDashInputTick == 0 ||
            !TickAtOrAfter(acknowledgedInputTick, diagnosticDashInputTick))
        {
            return;
        }
        diagnosticDashIngressAckLogged = true;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DIAG_DASH_INGRESS_ACK slot=" + slot +
            " inputTick=" + diagnosticDashInputTick +
            " ack=" + acknowledgedInputTick +
            " snapshotTick=" + snapshotTick +
            " serverTick=" + serverTick +
            " frame=" + Time.frameCount +
            " framesSinceStart=" +
            Mathf.Max(0, Time.frameCount - diagnosticDashStartedFrame) +
            " deltaMs=" + ((Mathf.Max(0f,
                Time.unscaledTime - diagnosticDashStartedAt)) * 1000f)
                .ToString("F2", CultureInfo.InvariantCulture));
    }

    private void LogDiagnosticDashFrame(
        in PlayableOnlinePresentationContinuityResult result,
        Vector2 rawPosition,
        PlayableOnlinePresentationPoseSource candidateSource,
        bool predictionActive)
    {
        if (!NetMode.VerboseNetworkLogging || !diagnosticDashTraceActive)
        {
            return;
        }
        float now = Time.unscaledTime;
        // Movement since the previous logged frame; 0 on the first frame of a trace without a
        // previous position.
        Vector2 renderedDelta = diagnosticDashPreviousRenderedValid
            ? result.position - diagnosticDashPreviousRenderedPosition
            : Vector2.zero;
        // Perpendicular to the dash direction. Example: direction (1,0) gives (0,1), so a rendered
        // step of (0.3,0.1) logs along 0.3 and lateral 0.1.
        Vector2 travelDirection = new Vector2(
            -diagnosticDashDirection.y,
            diagnosticDashDirection.x);
        float alongDelta = Vector2.Dot(renderedDelta, diagnosticDashDirection);
        float lateralDelta = Vector2.Dot(renderedDelta, travelDirection);
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DIAG_DASH_FRAME slot=" + slot +
            " inputTick=" + diagnosticDashInputTick +
            " frame=" + Time.frameCount +
            " framesSinceStart=" +
            Mathf.Max(0, Time.frameCount - diagnosticDashStartedFrame) +
            " deltaMs=" + ((Mathf.Max(0f,
                now - diagnosticDashStartedAt)) * 1000f)
                .ToString("F2", CultureInfo.InvariantCulture) +
            " candidate=" + candidateSource +
            " source=" + result.source +
            " predictionActive=" + (predictionActive ? 1 : 0) +
            " overrideActive=" + (dashPresentationGate.OverrideActive ? 1 : 0) +
            " presentationDashing=" +
            (dashPresentationGate.PresentationDashing ? 1 : 0) +
            " raw=" + FormatVector(rawPosition) +
            " rendered=" + FormatVector(result.position) +
            " offset=" + FormatVector(result.position - rawPosition) +
            " renderedDelta=" + FormatVector(renderedDelta) +
            " alongDelta=" + alongDelta.ToString(
                "F6", CultureInfo.InvariantCulture) +
            " lateralDelta=" + lateralDelta.ToString(
                "F6", CultureInfo.InvariantCulture));
        diagnosticDashPreviousRenderedPosition = result.position;
        diagnosticDashPreviousRenderedValid = true;
        // The trace ends one second after its start: half a second plus the tail.
        if (now > diagnosticDashStartedAt +
            0.5f +
            DiagnosticDashTraceTailSeconds)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DIAG_DASH_TRACE_END slot=" + slot +
                " inputTick=" + diagnosticDashInputTick +
                " frame=" + Time.frameCount +
                " deltaMs=" + ((Mathf.Max(0f,
                    now - diagnosticDashStartedAt)) * 1000f)
                    .ToString("F2", CultureInfo.InvariantCulture));
            diagnosticDashTraceActive = false;
        }
    }

    private void MarkLocalPoseCandidate(
        PlayableOnlinePresentationPoseSource source)
    {
        localPoseCandidateWritten = true;
        localPoseCandidateSource = source;
    }

    /// <summary>
    /// Ignored until the first snapshot. It moves the puppet without marking a pose candidate.
    /// </summary>
    public void ApplyRemoteExtrapolatedPose(Vector2 position, float facingDegrees)
    {
        if (!initialized || !hasPresentation)
        {
            return;
        }
        transform.position = new Vector3(position.x, position.y, Actor.zPos);
        transform.rotation = Quaternion.AngleAxis(facingDegrees, Vector3.forward);
    }
    /// <summary>
    /// True only when a recorded teleport lies inside this interval, that is after fromServerTick
    /// and at or before toServerTick. The render point in ticks then tells whether it has been
    /// passed.
    /// </summary>
    private bool TryResolveAuthoritativeTeleportBoundary(
        uint fromServerTick,
        uint toServerTick,
        float alpha,
        out bool atOrAfter,
        out Vector2 positionAfter)
    {
        atOrAfter = false;
        // The landing position is returned even when the method returns false.
        positionAfter = authoritativeTeleportPositionAfter;
        if (authoritativeTeleportEventId == 0u ||
            fromServerTick >= authoritativeTeleportServerTick ||
            toServerTick < authoritativeTeleportServerTick ||
            toServerTick <= fromServerTick)
        {
            return false;
        }

        // Example: from 100, to 104, teleport at 102. Alpha 0.4 gives 101.6, before the teleport;
        // alpha 0.5 gives 102, at or after it.
        double boundaryTick = (float)fromServerTick +
            (float)(toServerTick - fromServerTick) *
            Mathf.Clamp01(alpha);
        atOrAfter = boundaryTick >= authoritativeTeleportServerTick;
        return true;
    }

    public void RenderSnapshot(
        uint tick,
        uint fromServerTick,
        uint toServerTick,
        PlayableOnlineActorFrame from,
        PlayableOnlineActorFrame to,
        float alpha,
        bool preservePredictedMotorPresentation)
    {
        // Throws when uninitialized, when either frame belongs to another seat, or when a tick
        // older than the last accepted one arrives. An equal tick renders again.
        if (!initialized || from.Slot != slot || to.Slot != slot || (hasPresentation && tick < lastStateTick))
        {
            throw new InvalidOperationException("Playable puppet render ordering is invalid.");
        }
        bool firstPresentation = !hasPresentation;

        // While an authoritative floor death is held, a dead snapshot keeps the
        // currently presented actor state and visibility.
        bool keepDead = authoritativeFloorDeathHoldEventId != 0u &&
            from.ActorState == Actor.ActorState.Dead;
        // Once the policy stops holding the fall, the fall tick is cleared so the hold cannot come
        // back for this event.
        bool holdFalling = PlayableOnlineFloorTimelineV15.ShouldHoldActorFalling(
            authoritativeFloorFallingServerTick,
            fromServerTick,
            from.ActorState == Actor.ActorState.Alive);
        if (authoritativeFloorFallingServerTick != 0u && !holdFalling)
            authoritativeFloorFallingServerTick = 0u;
        // Precedence: a held floor death keeps the presented state, then a held fall forces
        // Falling, otherwise the snapshot's state applies.
        Actor.ActorState actorState = keepDead
            ? player.actorState
            : holdFalling
                ? Actor.ActorState.Falling
                : from.ActorState;
        bool characterVisible = keepDead && player.character != null
            ? player.character.IsVisible
            : from.CharacterVisible;
        if (firstPresentation && NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_PUPPET_SNAPSHOT_BEGIN slot=" + slot +
                " tick=" + tick +
                " state=" + from.ActorState +
                " visible=" + (from.CharacterVisible ? 1 : 0) +
                " heldDiscs=" + from.HeldDiscCount +
                " interpolation=timeline");
        }
        // Server ticks run at 60 per second here. The interval is at least one tick's duration,
        // even when to is not after from.
        uint intervalTicks = toServerTick > fromServerTick
            ? toServerTick - fromServerTick
            : 0u;
        float intervalSeconds = Mathf.Max(
            0.016666668f,
            intervalTicks / 60f);
        float highestSpeed = Mathf.Max(from.Velocity.magnitude, to.Velocity.magnitude);
        // Largest jump still interpolated. Example: top speed 20 over 6 ticks gives 20 × 0.1 + 2 =
        // 4, raised to the floor of 8; speed 200 over 12 ticks gives 42, capped at 32.
        float maximumLinearExtrapolation = Mathf.Clamp(
            highestSpeed * intervalSeconds + 2f,
            8f,
            32f);
        // A state change or a jump beyond that limit shows the from frame as is, with alpha 0,
        // instead of sliding between unrelated poses.
        bool continuous = from.ActorState == to.ActorState &&
            Vector2.Distance(from.Position, to.Position) <= maximumLinearExtrapolation;
        bool authoritativeTeleportBoundaryReached = TryResolveAuthoritativeTeleportBoundary(
            fromServerTick,
            toServerTick,
            alpha,
            out bool authoritativeTeleportAtOrAfter,
            out Vector2 authoritativeTeleportPosition);
        // A teleport inside the interval also stops interpolation; the position becomes the from
        // frame before the boundary and the landing position once it is reached.
        continuous = continuous && !authoritativeTeleportBoundaryReached;
        float timelineAlpha = continuous ? alpha : 0f;
        Vector2 position = authoritativeTeleportBoundaryReached
            ? (authoritativeTeleportAtOrAfter
                ? authoritativeTeleportPosition
                : from.Position)
            : Vector2.Lerp(from.Position, to.Position, timelineAlpha);
        float rotation = Mathf.LerpAngle(
            from.RotationDegrees,
            to.RotationDegrees,
            timelineAlpha);
        transform.position = new Vector3(position.x, position.y, Actor.zPos);
        transform.rotation = Quaternion.AngleAxis(rotation, Vector3.forward);
        MarkLocalPoseCandidate(PlayableOnlinePresentationPoseSource.RemoteInterpolated);
        // Velocity is interpolated only when the pose is; otherwise it is the from frame's
        // velocity.
        player.velocity = continuous
            ? Vector2.Lerp(from.Velocity, to.Velocity, timelineAlpha)
            : from.Velocity;
        int actorStateValue = (int)actorState;
        int sourceActorStateValue = (int)from.ActorState;
        // Only actor state values 0 to 2 are accepted from the snapshot.
        if (sourceActorStateValue < 0 || sourceActorStateValue > 2)
            throw new InvalidOperationException("Playable puppet actor state is invalid.");
        // A change of state or visibility resets the continuity filter so it does not blend across
        // it.
        if (localPoseActorStateKnown &&
            (localPoseActorState != actorState ||
             localPoseCharacterVisible != characterVisible))
        {
            localPoseContinuityResetRequested = true;
        }
        localPoseActorStateKnown = true;
        localPoseActorState = actorState;
        localPoseCharacterVisible = characterVisible;
        // Both calls return early unless a transition is due, since death plays only once and
        // respawn only after a rendered death, so they can run on every snapshot.
        if (actorState == Actor.ActorState.Dead)
        {
            PlayDeathPresentation(tick);
        }
        else if (actorState == Actor.ActorState.Alive)
        {
            PlayRespawnPresentation(tick);
        }
        var previousActorState = player.actorState;
        player.actorState = actorState;
        // The first flag marks entering Falling, the second recovering from Falling to Alive.
        player.ApplyOnlineFallPresentation(
            actorState == Actor.ActorState.Falling &&
            previousActorState != Actor.ActorState.Falling,
            actorState == Actor.ActorState.Alive &&
            previousActorState == Actor.ActorState.Falling);
        // The reverse-input timer interpolates toward the to frame's value, or 0 if that frame
        // lacks the powerup, and is scaled by 63. Example: 63 to 31 at alpha 0.5 gives 47/63,
        // about 0.746.
        float reverseTimerPresentation = 0f;
        if (EnumExt.HasPowerup(from.ActivePowerup, PowerupType.ReverseInputs))
        {
            byte targetReverseTimer = EnumExt.HasPowerup(
                to.ActivePowerup, PowerupType.ReverseInputs)
                ? to.ReversePowerupTimer
                : (byte)0;
            reverseTimerPresentation = Mathf.Lerp(
                from.ReversePowerupTimer,
                targetReverseTimer,
                alpha) /
                63f;
        }
        // The shield state before the powerup update lets a shield ending during this snapshot be
        // detected below.
        bool teleportTargetShieldBeforeApply = player.IsShielded;
        player.ApplyOnlinePowerupPresentation(
            from.ActivePowerup,
            (from.StatusFlags & 16) != 0,
            reverseTimerPresentation,
            from.DisguiseIndex,
            from.DisguiseSeed);
        // Countercharge is shown as 0 while the actor is dead.
        player.ApplyPowerupReworkPresentation(
            actorState == Actor.ActorState.Dead
                ? 0f
                : from.CounterchargeRemaining,
            from.RescueSpentThisRound,
            from.DecoySpentThisRound,
            from.ReviveProgressNormalized);
        bool teleportTargetShieldEnded =
            teleportTargetShieldBeforeApply && !player.IsShielded;

        // Pickup authority is applied in event order, but rendering may hold an
        // older sample. Each authoritative pickup is presented exactly once.
        if (predictedHeldDiscPresentationOverride &&
            from.AckedInputTick >= predictedHeldDiscPresentationTick &&
            from.HeldDiscCount <= predictedHeldDiscCount)
        {
            predictedHeldDiscPresentationOverride = false;
        }

        int heldDiscs = from.HeldDiscCount;
        // Gained discs matched with pickup events are presented with the flag false, and the rest
        // with true. Example: 0 to 2 discs with one pending event gives calls (0,1,false) and
        // (1,2,true).
        if (hasSnapshotHeldDiscCount && heldDiscs > lastSnapshotHeldDiscCount)
        {
            int gained = heldDiscs - lastSnapshotHeldDiscCount;
            int authoritativeGained = ConsumeAuthoritativeDiscPickupPresentations(gained);
            int presentedBeforeUnobservedGain =
                lastSnapshotHeldDiscCount + authoritativeGained;
            player.ApplyOnlineDiscPickupPresentation(
                lastSnapshotHeldDiscCount,
                presentedBeforeUnobservedGain,
                false);
            player.ApplyOnlineDiscPickupPresentation(
                presentedBeforeUnobservedGain,
                heldDiscs,
                true);
        }
        PresentHeldDiscCount(
            predictedHeldDiscPresentationOverride
                ? predictedHeldDiscCount
                : heldDiscs);

        // Missing snapshots may keep the correction window open, but one dash
        // request can never produce more than one local presentation start.
        bool deadlineExpired = false;
        // Dead, falling or stunned snapshots block the dash; the gate reports whether to show a
        // dash and whether a replayed start was suppressed.
        var dashGateResult = dashPresentationGate.ObserveBuffered(
            from.AckedInputTick,
            from.IsDashing,
            from.ActorState != Actor.ActorState.Alive || from.IsStunned,
            deadlineExpired,
            preservePredictedMotorPresentation);
        var dashPresentation = dashGateResult.dashing;
        // Logged once per dash trace, when the rendered snapshot first acknowledges the dash's
        // input tick.
        if (NetMode.VerboseNetworkLogging &&
            diagnosticDashTraceActive &&
            !diagnosticDashPresentedAckLogged &&
            diagnosticDashInputTick != 0 &&
            TickAtOrAfter(from.AckedInputTick, diagnosticDashInputTick))
        {
            diagnosticDashPresentedAckLogged = true;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DIAG_DASH_PRESENTED_ACK slot=" + slot +
                " inputTick=" + diagnosticDashInputTick +
                " ack=" + from.AckedInputTick +
                " snapshotTick=" + tick +
                " fromServerTick=" + fromServerTick +
                " frame=" + Time.frameCount +
                " framesSinceStart=" +
                Mathf.Max(0, Time.frameCount - diagnosticDashStartedFrame) +
                " deltaMs=" + ((Mathf.Max(0f,
                    Time.unscaledTime - diagnosticDashStartedAt)) * 1000f)
                    .ToString("F2", CultureInfo.InvariantCulture) +
                " snapshotDashing=" + (from.IsDashing ? 1 : 0) +
                " deadlineExpired=" + (deadlineExpired ? 1 : 0));
        }
        if (dashGateResult.suppressedReplay)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DASH_REPLAY_SUPPRESSED slot=" + slot +
                " inputTick=" + dashGateResult.causalInputTick +
                " ack=" + from.AckedInputTick +
                " firstTimeOnly=1");
        }
        // While a predicted motor pose is preserved, the predicted render owns IsDashing and the
        // trail.
        if (!preservePredictedMotorPresentation)
        {
            player.IsDashing = dashPresentation;
            ApplyDashPresentation(dashPresentation);
        }
        // The hurt face plays only on the transition into stun.
        if (from.IsStunned && !player.IsStunned)
        {
            if (player.character != null)
            {
                player.character.SetFacialExpression(FacialExpression.hurt, 0.7f);
            }
            if (PlayableOnlineRuntime.Instance != null &&
                PlayableOnlineRuntime.Instance.LocalSlot == slot &&
                player.playerInput != null)
            {
                // Only the local seat vibrates on being stunned.
                player.playerInput.StartVibration(0.5f, 0.5f);
            }
        }
        player.IsStunned = from.IsStunned;
        // Aim power is interpolated only when both frames are aiming; otherwise the from frame's
        // power is used.
        float aimPower = from.IsAiming && to.IsAiming
            ? Mathf.Lerp(from.AimPower, to.AimPower, timelineAlpha)
            : from.AimPower;
        // These values are restored when a predicted overlay clears.
        lastSnapshotHeldDiscCount = heldDiscs;
        hasSnapshotHeldDiscCount = true;
        lastSnapshotAiming = from.IsAiming;
        lastSnapshotAimPower = aimPower;
        ObserveSnapshotRetrieveState(from.RetrieveCharge > 0);
        lastSnapshotRetrieveCharge = from.RetrieveCharge;
        // Only a hidden predicted aim clears here, after acknowledgement and once the snapshot no
        // longer aims; a visible one stays until cleared explicitly.
        if (predictedAimPresentationOverride &&
            !predictedAimPresentationVisible &&
            from.AckedInputTick >= predictedAimPresentationTick &&
            !from.IsAiming)
        {
            predictedAimPresentationOverride = false;
        }
        player.ApplyOnlineAimPresentation(
            predictedAimPresentationOverride
                ? predictedAimPresentationVisible
                : from.IsAiming,
            predictedAimPresentationOverride
                ? predictedAimPresentationPower
                : aimPower);
        player.ApplyOnlineRetrievePresentation(
            from.RetrieveCharge > 0,
            PlayableOnlineRuntime.DequantizeRetrieveCharge(from.RetrieveCharge),
            PlayableOnlineRuntime.Instance != null &&
            PlayableOnlineRuntime.Instance.LocalSlot == slot);
        // Status bits used here: 1 hidden, 2 squished, 4 burnt, 8 slimed, 16 to the powerup
        // presentation, 32 frozen, 64 chip, 128 on fire.
        player.IsHidden =
            (from.StatusFlags & 1) != 0;
        bool localVisibleSlimed =
            (from.StatusFlags & 8) != 0;
        if (player.character != null)
        {
            player.character.IsSquished =
                (from.StatusFlags & 2) != 0;
            player.ApplyOnlineBurntPresentation(
                (from.StatusFlags & 4) != 0);
            player.character.IsSlimed = localVisibleSlimed;
        }

        if (player.character != null)
        {
            player.character.IsVisible = characterVisible;
            if (player.character.anim != null)
            {
                // A local predicted dash owns the animator's dash/gait values.
                if (!preservePredictedMotorPresentation)
                {
                    player.character.anim.SetBool("IsDashing", dashGateResult.dashing);
                    // Gait is speed divided by 11, capped at 2. Example: 5.5 gives 0.5 and 30
                    // gives 2.
                    player.character.anim.SetFloat(
                        "MoveSpeed", Mathf.Min(player.velocity.magnitude / 11f, 2f));
                }
                player.character.anim.SetBool(
                    "IsFalling", actorState == Actor.ActorState.Falling);
            }
        }
        // Frozen state before this update, so the ice cell check below can see a thaw.
        bool wasFrozen = player.OnlineFrozenPresentationActive;
        bool localMobileFrozen =
            (from.StatusFlags & 32) != 0;
        player.ApplyOnlineFrozenPresentation(localMobileFrozen);
        player.ApplyOnlineChipPresentation(
            (from.StatusFlags & 64) != 0,
            localMobileFrozen);
        bool ordinaryOnFire =
            (from.StatusFlags & 128) != 0;
        player.ApplyOnlineFirePresentation(
            ordinaryOnFire,
            actorState != Actor.ActorState.Dead);
        // Cell effects use the snapshot's own state, not a held falling or dead state.
        bool actorAlive = from.ActorState == Actor.ActorState.Alive;
        // Observe ice contact every tick so the slime window stays current.
        bool rawOnIce = actorAlive && IsPresentationPositionOnIce(position);
        bool icePresentationCauseState =
            OnlineWorldPresentationPolicy.ObserveSlimeWindow(
                ref lastIceContactServerTick,
                rawOnIce,
                fromServerTick,
                intervalTicks,
                timelineAlpha);
        bool iceSlimed = localVisibleSlimed || icePresentationCauseState;
        // Wet floor counts only for a living actor that is neither burning nor slimed.
        bool wetFloorCause = actorAlive && !ordinaryOnFire && !iceSlimed &&
            IsPresentationPositionOnWetFloor(position);
        // Presentation and authoritative cells consume their boundaries independently.
        bool consumeFireCell = CellManager.ShouldConsumeOnlineFirePresentationCell(
            actorAlive,
            ordinaryOnFire,
            iceSlimed,
            from.IsDashing,
            wetFloorCause,
            teleportTargetShieldEnded,
            localMobileFrozen);
        bool consumeIceCell = CellManager.ShouldConsumeOnlineIcePresentationCell(
            wasFrozen,
            localMobileFrozen,
            localVisibleSlimed);
        // Nothing is consumed when no CellManager instance exists.
        if ((consumeFireCell || consumeIceCell) &&
            Singleton<CellManager>.InstanceExists)
        {
            Singleton<CellManager>.Instance.ApplyOnlinePresentationCellConsumption(
                position,
                consumeFireCell,
                consumeIceCell);
        }
        // The trail is broken at a teleport, at a non-interpolated jump or whenever the actor is
        // not alive, so it does not join distant points.
        player.ApplyOnlineFireTrailPresentation(
            ordinaryOnFire,
            position,
            authoritativeTeleportBoundaryReached ||
            !continuous ||
            actorStateValue != (int)Actor.ActorState.Alive);

        // Duplicate states are normal with reliable retransmission. A newer stale
        // state reaching this method changes neither its timestamp nor watchdog.
        bool accepted = !hasPresentation || tick > lastStateTick;
        hasPresentation = true;
        // Only a newer tick advances lastStateTick, although the pose and flags above were applied
        // either way.
        if (accepted)
        {
            lastStateTick = tick;
            // The applied log is limited to tick 1 and server ticks divisible by 60.
            if (tick == 1u || fromServerTick % 60u == 0u)
            {
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_APPLIED slot=" + slot +
                        " tick=" + tick +
                        " rendered=" + FormatVector(position) +
                        " target=" + FormatVector(position) +
                        " error=0.0000");
                }
            }
        }
        if (firstPresentation && NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PUPPET_SNAPSHOT_END slot=" + slot + " tick=" + tick);
        }
    }

    /// <summary>
    /// Renders a local path-echo pose: position, rotation, velocity and gait only.
    /// </summary>
    public void RenderLocalPathEchoPose(in PlayableOnlineLocalPathEchoPose pose)
    {
        // Changes pose, velocity and gait only; dash, actor state and flags are left as they are.
        if (!initialized || player == null)
        {
            throw new InvalidOperationException("local-path-echo-puppet-pose-invalid");
        }
        Vector2 position = pose.position;
        transform.position = new Vector3(position.x, position.y, Actor.zPos);
        transform.rotation = pose.rotation;
        MarkLocalPoseCandidate(PlayableOnlinePresentationPoseSource.LocalPathEcho);
        player.velocity = pose.velocity;
        if (player.character != null && player.character.anim != null)
        {
            player.character.anim.SetFloat(
                "MoveSpeed",
                Mathf.Min(pose.velocity.magnitude / 11f, 2f));
        }
    }

    /// <summary>
    /// Rendered-only local-player presentation. Prediction owns the pose;
    /// animator state, rendered position, and actor flags are display outputs only.
    /// </summary>
    public void RenderPredictedMotorPose(in PlayableOnlinePredictedPose pose)
    {
        if (!initialized || player == null)
        {
            throw new InvalidOperationException("predicted-puppet-pose-invalid");
        }
        Vector2 position = pose.position;
        transform.position = new Vector3(position.x, position.y, Actor.zPos);
        transform.rotation = pose.rotation;
        MarkLocalPoseCandidate(PlayableOnlinePresentationPoseSource.PredictedDisplay);
        player.velocity = pose.velocity;
        // Predicted dash state still passes through the gate, so the gate sees every local start
        // and end.
        var predictedDash = dashPresentationGate.ObservePredicted(
            pose.isDashing);
        player.IsDashing = predictedDash.dashing;
        ApplyDashPresentation(predictedDash.dashing);
        if (player.character != null && player.character.anim != null)
        {
            player.character.anim.SetBool("IsDashing", predictedDash.dashing);
            player.character.anim.SetFloat(
                "MoveSpeed",
                Mathf.Min(pose.velocity.magnitude / 11f, 2f));
        }
    }

    /// <summary>
    /// Marks the pose left by the last RenderSnapshot as this frame's candidate, with the
    /// remote-interpolated source, without moving it.
    /// </summary>
    public void RenderPredictionFallback()
    {
        if (!initialized || player == null)
        {
            throw new InvalidOperationException("prediction-fallback-puppet-invalid");
        }
        MarkLocalPoseCandidate(PlayableOnlinePresentationPoseSource.RemoteInterpolated);
    }

    /// <summary>
    /// Acts on edges only. A start plays the trail and dash sound, and an end plays the end sound
    /// only for a living actor.
    /// </summary>
    private void ApplyDashPresentation(bool dashing)
    {
        if (player == null)
        {
            return;
        }
        if (dashing == dashPresentationActive)
        {
            if (dashing && player.dashTrail != null)
            {
                // Keep the trail's start rotation aligned with the facing.
                var trailMain = player.dashTrail.main;
                // Trail rotation in radians from the facing. Example: facing 90 degrees gives 270
                // degrees, about 4.712 radians.
                trailMain.startRotation =
                    (360f - transform.rotation.eulerAngles.z) * Mathf.Deg2Rad;
            }
            return;
        }
        dashPresentationActive = dashing;
        if (!dashing)
        {
            if (player.actorState == Actor.ActorState.Alive)
            {
                AudioManager.Instance.PlayOneShotAt("event:/combat/dash_end", transform.position);
            }
            return;
        }
        if (player.dashTrail != null && !player.dashTrail.isPlaying)
        {
            var trailMain = player.dashTrail.main;
            trailMain.startRotation = (360f - transform.rotation.eulerAngles.z) * Mathf.Deg2Rad;
            player.dashTrail.Play();
        }
        AudioManager.Instance.PlayOneShotAt("event:/combat/dash", transform.position);
    }

    /// <summary>
    /// Presents the out-of-bounds warning for the rendered position. This is
    /// bounded to the playable twin and never causes an out-of-bounds death.
    /// </summary>
    public void UpdateOutOfBoundsWarningPresentation(bool playing, bool isLocalSeat)
    {
        // Needs a LevelManager. Leaving play, dying or returning in bounds stops a running
        // warning.
        if (!initialized || player == null)
        {
            return;
        }

        LevelManager level = Singleton<LevelManager>.InstanceExists
            ? Singleton<LevelManager>.Instance
            : null;
        bool alive = player.actorState == Actor.ActorState.Alive;
        if (!playing || level == null || !alive)
        {
            if (outOfBoundsWarningActive)
            {
                StopOutOfBoundsWarningPresentation(isLocalSeat);
            }
            return;
        }

        bool inBounds = level.IsInBounds((Vector2)transform.position);
        if (!inBounds)
        {
            if (!outOfBoundsWarningActive)
            {
                outOfBoundsWarningActive = true;
                // A shrinking boundary gives a longer countdown, 3.75 seconds instead of 3.
                outOfBoundsWarningDuration =
                    level.isLevelBoundaryShrinking ? 3.75f : 3f;
                outOfBoundsWarningTimer = outOfBoundsWarningDuration;
            }
        }
        else if (outOfBoundsWarningActive)
        {
            StopOutOfBoundsWarningPresentation(isLocalSeat);
            return;
        }

        // Once the countdown reaches 0, the warning stays active without further updates until it
        // is stopped.
        if (!outOfBoundsWarningActive || outOfBoundsWarningTimer <= 0f)
        {
            return;
        }

        // Eased fraction of the countdown elapsed, taken before this frame's decrement. Example:
        // 1.5 seconds left of 3 gives EaseIn(0.5).
        float normalized = Easing.EaseIn(
            1f - outOfBoundsWarningTimer / outOfBoundsWarningDuration);
        outOfBoundsWarningTimer -= Time.deltaTime;

        // The warning is drawn only after its first fifth has passed; for a 3 second countdown,
        // after 0.6 seconds. Until then the danger effect is held at 0.
        if (outOfBoundsWarningTimer <= outOfBoundsWarningDuration * 0.8f)
        {
            player.ApplyOnlineOutOfBoundsWarning(
                normalized,
                outOfBoundsWarningDuration,
                outOfBoundsWarningTimer);
        }
        else if (player.character != null)
        {
            player.character.DangerEffect = 0f;
        }

        if (isLocalSeat && player.playerInput != null)
        {
            // Gamepad vibration is local-seat only.
            player.playerInput.StartVibration(normalized * 0.5f, 0f);
        }
    }

    /// <summary>
    /// Clears the countdown, removes the warning and stops local vibration.
    /// </summary>
    private void StopOutOfBoundsWarningPresentation(bool isLocalSeat)
    {
        outOfBoundsWarningActive = false;
        outOfBoundsWarningTimer = 0f;
        player.ApplyOnlineOutOfBoundsWarningStop();
        if (isLocalSeat && player.playerInput != null)
        {
            player.playerInput.StopVibration();
        }
    }

    /// <summary>
    /// Observer-only cosmetic debris presentation. The rendered movement is swept
    /// per whole server tick; melee swings push debris during their active window.
    /// </summary>
    public void UpdateDebrisPresentation(
        bool playing,
        double renderServerTick,
        float deltaSeconds)
    {
        if (!initialized || player == null)
        {
            return;
        }
        // Leaving play or dying drops the sweep cursor and any melee window.
        if (!playing || player.actorState != Actor.ActorState.Alive)
        {
            debrisSweepTickCursor = 0.0;
            debrisMeleeWindowRemaining = 0f;
            return;
        }

        Vector2 position = (Vector2)transform.position;
        bool requestedClampedTick = false;
        // Advances the cursor by whole server ticks and reports when it had to clamp the request.
        int completedTicks = OnlineWorldPresentationPolicy.ConsumeWholeTicks(
            ref debrisSweepTickCursor,
            renderServerTick,
            out requestedClampedTick);
        // After a clamp the position is re-baselined with no sweep, so the skipped span pushes no
        // debris.
        if (requestedClampedTick)
        {
            debrisSweepPosition = position;
        }
        else if (completedTicks > 0)
        {
            Vector2 displacement = position - debrisSweepPosition;
            if (OnlineWorldPresentationPolicy.IsSweepableDisplacement(
                displacement,
                completedTicks))
            {
                // Velocity over the completed ticks at 1/60 second each. Example: 3 ticks covering
                // (0.6,0) gives (12,0), swept as three segments of 0.2.
                Vector2 velocity = displacement /
                    (completedTicks * 0.016666668f);
                for (int tick = 0; tick < completedTicks; tick++)
                {
                    player.ApplyOnlineDebrisSweepPresentation(
                        debrisSweepPosition +
                        displacement * (tick / (float)completedTicks),
                        debrisSweepPosition +
                        displacement * ((tick + 1) / (float)completedTicks),
                        velocity);
                }
            }
            // The baseline advances even when the displacement is not sweepable.
            debrisSweepPosition = position;
        }

        if (debrisMeleeWindowRemaining > 0f)
        {
            // Variant 3 uses the disarm collider; 1 and 2 use the melee collider.
            Collider2D melee = debrisMeleeVariant == 3
                ? player.disarmCollider
                : player.meleeCollider;
            player.ApplyOnlineMeleeDebrisPresentation(melee, debrisMeleeEntered);
            debrisMeleeWindowRemaining -= Mathf.Max(0f, deltaSeconds);
        }
    }

    /// <summary>
    /// Opens a 0.2 second melee window and forgets which debris the last swing touched.
    /// </summary>
    private void BeginDebrisMeleePresentation(int variant)
    {
        debrisMeleeVariant = variant;
        debrisMeleeWindowRemaining = 0.2f;
        debrisMeleeEntered.Clear();
    }

    public void UpdateWetFloorPresentation(bool playing)
    {
        if (!initialized || player == null)
            return;
        // The layer named WetFloor is resolved once for all puppets; if it is missing the mask is
        // 0 and no position counts as wet.
        if (wetFloorPresentationMask < 0)
        {
            int wetFloorLayer = LayerMask.NameToLayer("WetFloor");
            wetFloorPresentationMask = wetFloorLayer >= 0
                ? (1 << wetFloorLayer)
                : 0;
        }
        bool inCell = playing && player.actorState == Actor.ActorState.Alive &&
            wetFloorPresentationMask != 0 &&
            Physics2D.OverlapPoint(transform.position, wetFloorPresentationMask) != null;
        player.ApplyOnlineWetFloorPresentation(inCell);
    }

    /// <summary>
    /// Returns false without a CellManager, for a non-finite position, or when the lookup throws;
    /// the first such case in the process is logged.
    /// </summary>
    internal static bool IsPresentationPositionOnIce(Vector2 worldPosition)
    {
        if (!CellManager.InstanceExists)
        {
            return false;
        }
        string fault = null;
        if (float.IsNaN(worldPosition.x) || float.IsInfinity(worldPosition.x) ||
            float.IsNaN(worldPosition.y) || float.IsInfinity(worldPosition.y))
        {
            fault = "position-non-finite";
        }
        else
        {
            try
            {
                return CellManager.Instance.IsPositionTouchingCellType(
                    worldPosition,
                    CellManager.CellType.Ice,
                    true);
            }
            catch (Exception exception)
            {
                // Cosmetic presentation must not crash if this puppet is outside the
                // normal gameplay manager or before a replay/runtime finishes binding.
                fault = exception.GetType().Name;
            }
        }
        if (!icePresentationFailureReported)
        {
            icePresentationFailureReported = true;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ICE_PRESENTATION_SKIPPED reason=" + fault);
        }
        return false;
    }
    /// <summary>
    /// Shares the cached wet-floor mask. Returns false for non-finite positions and on any
    /// exception, logging each exception.
    /// </summary>
    internal static bool IsPresentationPositionOnWetFloor(Vector2 worldPosition)
    {
        if (float.IsNaN(worldPosition.x) || float.IsInfinity(worldPosition.x) ||
            float.IsNaN(worldPosition.y) || float.IsInfinity(worldPosition.y))
            return false;
        try
        {
            if (wetFloorPresentationMask < 0)
            {
                int layer = LayerMask.NameToLayer("WetFloor");
                wetFloorPresentationMask = layer >= 0 ? 1 << layer : 0;
            }
            return wetFloorPresentationMask != 0 &&
                Physics2D.OverlapPoint(worldPosition, wetFloorPresentationMask) != null;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CELL_WET_FLOOR_SKIPPED reason=" + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Begins one local dash presentation at local input-sample acceptance. It
    /// does not move the player; the reliable input and authority snapshot remain
    /// gameplay.
    /// </summary>
    public void BeginPredictedDashPresentation(
        uint inputTick,
        Vector2 direction,
        bool directionValid,
        float dashDurationSeconds)
    {
        // Needs a nonzero input tick and a living actor; the dash is shown only, never moved.
        if (!initialized || player == null || inputTick == 0u)
        {
            return;
        }
        if (player.actorState != Actor.ActorState.Alive)
        {
            return;
        }
        Vector2 fallbackDirection = (Vector2)transform.up;
        // An invalid direction falls back to the current facing.
        Vector2 presentationDirection = directionValid ? direction : fallbackDirection;
        var beginResult = dashPresentationGate.Begin(inputTick);
        if (NetMode.VerboseNetworkLogging)
        {
            diagnosticDashTraceActive = true;
            diagnosticDashInputTick = inputTick;
            // A near-zero direction is also replaced by the facing, so the projection in
            // LogDiagnosticDashFrame uses a unit vector.
            diagnosticDashDirection = presentationDirection.sqrMagnitude > 0.0001f
                ? presentationDirection.normalized
                : ((Vector2)transform.up).normalized;
            diagnosticDashStartedAt = Time.unscaledTime;
            diagnosticDashStartedFrame = Time.frameCount;
            diagnosticDashIngressAckLogged = false;
            diagnosticDashPresentedAckLogged = false;
            diagnosticDashDeadlineLogged = false;
            // The first traced frame measures its motion from where the dash started.
            diagnosticDashPreviousRenderedValid = true;
            diagnosticDashPreviousRenderedPosition = (Vector2)transform.position;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DIAG_DASH_BEGIN slot=" + slot +
                " inputTick=" + inputTick +
                " frame=" + Time.frameCount +
                " direction=" + FormatVector(diagnosticDashDirection) +
                " dashDurationMs=" + (dashDurationSeconds * 1000f)
                    .ToString("F2", CultureInfo.InvariantCulture));
        }
        // A new start while a dash already shows is a restart. The animator flag is cleared and
        // evaluated once before being set again, so the dash state can play from the beginning.
        bool transitionedPresentation =
            beginResult.dashing && player.IsDashing;
        player.IsDashing = beginResult.dashing;
        ApplyDashPresentation(beginResult.dashing);
        if (player.character != null && player.character.anim != null)
        {
            if (transitionedPresentation)
            {
                // Clear and re-evaluate the dash flag so an ongoing dash restarts.
                player.character.anim.SetBool("IsDashing", false);
                player.character.anim.Update(0f);
            }
            player.character.anim.SetBool("IsDashing", beginResult.dashing);
        }
    }

    /// <summary>
    /// Drops every local overlay: continuity, out-of-bounds warning, dash gate and trace, and
    /// visual holds. The requested count falls back to what the player shows, and predicted
    /// overlays clear without restoring a snapshot.
    /// </summary>
    private void ResetPredictionPresentation()
    {
        localPoseContinuity.Clear();
        localPoseCandidateSource =
            PlayableOnlinePresentationPoseSource.None;
        localPoseCandidateWritten = false;
        localPoseContinuityResetRequested = false;
        localPoseActorStateKnown = false;
        outOfBoundsWarningActive = false;
        outOfBoundsWarningTimer = 0f;
        dashPresentationActive = false;
        dashPresentationGate.Reset();
        diagnosticDashTraceActive = false;
        diagnosticDashInputTick = 0u;
        diagnosticDashDirection = Vector2.zero;
        diagnosticDashIngressAckLogged = false;
        diagnosticDashPresentedAckLogged = false;
        diagnosticDashDeadlineLogged = false;
        diagnosticDashPreviousRenderedValid = false;
        heldDiscVisualHoldDepth = 0;
        lastRequestedHeldDiscCount =
            player != null ? player.HasDiscs : 0;
        ClearPredictedActionPresentation(false);
    }

    public bool HasSnapshotPresentation
    {
        get { return hasPresentation; }
    }

    public int PresentationHeldDiscCount
    {
        // Returns the requested count even while a visual hold shows a different one.
        get
        {
            return player != null
                ? lastRequestedHeldDiscCount
                : 0;
        }
    }

    /// <summary>
    /// Whether the most recently buffered authoritative snapshot had retrieve charge.
    /// </summary>
    public bool PresentationRetrieveWasActive
    {
        get { return lastSnapshotRetrieveCharge > 0; }
    }

    /// <summary>
    /// Records the requested held-disc count and presents it unless a visual
    /// hold is active, in which case the held count stays on screen.
    /// </summary>
    private void PresentHeldDiscCount(int count)
    {
        // Example: with a hold active showing 2, a request for 0 is recorded but 2 stays on screen
        // until the last release.
        lastRequestedHeldDiscCount = count;
        if (player == null)
            return;
        player.HasDiscs = heldDiscVisualHoldDepth > 0
            ? heldDiscVisualHoldCount
            : count;
    }

    public void HoldHeldDiscVisual()
    {
        if (player == null)
            return;
        // Only the outermost hold captures the count on screen.
        if (heldDiscVisualHoldDepth == 0)
        {
            heldDiscVisualHoldCount = player.HasDiscs;
            lastRequestedHeldDiscCount = player.HasDiscs;
        }
        heldDiscVisualHoldDepth++;
    }

    public void ReleaseHeldDiscVisual()
    {
        // Unmatched releases are ignored; the last release shows the most recent request.
        if (heldDiscVisualHoldDepth == 0)
            return;
        heldDiscVisualHoldDepth--;
        if (heldDiscVisualHoldDepth == 0)
            PresentHeldDiscCount(lastRequestedHeldDiscCount);
    }

    /// <summary>
    /// Integrates local aim-hold duration through Player's real charge constants
    /// without opening a local aim session. This method never sets Player.aimPower
    /// or another live Player presentation field.
    /// </summary>
    public float CalculatePredictedAimPower(float elapsedSeconds)
    {
        // Returns 0 before initialization or without a player.
        if (!initialized || player == null)
            return 0f;
        return PlayableOnlineDiscParity.CalculateAimPower(
            elapsedSeconds,
            player.OnlineAimStartTime,
            player.aimDuration,
            player.aimMaxPower);
    }

    /// <summary>
    /// Supplies the effective attack cooldown of the presented player.
    /// </summary>
    public float PredictedAttackCooldownSeconds
    {
        get
        {
            // Falls back to 0.66 seconds when no player is bound.
            return player != null
                ? player.OnlineAttackCooldownDuration
                : 0.66f;
        }
    }

    /// <summary>
    /// Presents the predicted aiming state separately from authority's completed
    /// snapshot until the snapshot acknowledges the causal input.
    /// </summary>
    public void SetPredictedAimPresentation(
        bool visible,
        float power,
        uint causalInputTick)
    {
        // Throws on a zero causal tick. A hidden aim is stored with power 0, a visible one with
        // power clamped to 0 to 1, and the presentation changes at once.
        if (!initialized || player == null || causalInputTick == 0u)
        {
            throw new InvalidOperationException("predicted-aim-presentation-invalid");
        }
        predictedAimPresentationOverride = true;
        predictedAimPresentationVisible = visible;
        predictedAimPresentationPower = visible
            ? Mathf.Clamp01(power)
            : 0f;
        predictedAimPresentationTick = causalInputTick;
        player.ApplyOnlineAimPresentation(
            predictedAimPresentationVisible,
            predictedAimPresentationPower);
    }

    /// <summary>
    /// Present carried-disc state from the predicted gameplay action. When it is
    /// inactive a later complete authoritative snapshot owns the count again.
    /// </summary>
    public void SetPredictedHeldDiscPresentation(
        bool active,
        int heldDiscCount,
        uint causalInputTick,
        int heldDiscCountBefore)
    {
        // Counts must lie in 0 to 2 and may not rise. Example: before 2, after 1 is accepted;
        // before 1, after 2 throws.
        if (!initialized || player == null ||
            causalInputTick == 0u ||
            heldDiscCount < 0 ||
            heldDiscCount > 2 ||
            heldDiscCountBefore < heldDiscCount ||
            heldDiscCountBefore > 2)
        {
            throw new InvalidOperationException("predicted-held-disc-presentation-invalid");
        }
        predictedHeldDiscPresentationOverride = active;
        predictedHeldDiscCount = heldDiscCount;
        predictedHeldDiscCountBefore = heldDiscCountBefore;
        predictedHeldDiscPresentationTick = causalInputTick;
        // An inactive call stores the values but shows nothing; the next snapshot's count is
        // shown.
        if (active)
        {
            PresentHeldDiscCount(heldDiscCount);
        }
    }

    public void ClearPredictedActionPresentation(
        bool restoreAuthoritativeSnapshot = true)
    {
        predictedAimPresentationOverride = false;
        predictedAimPresentationVisible = false;
        predictedAimPresentationPower = 0f;
        predictedAimPresentationTick = 0u;
        predictedHeldDiscPresentationOverride = false;
        predictedHeldDiscCount = 0;
        predictedHeldDiscCountBefore = 0;
        predictedHeldDiscPresentationTick = 0u;
        if (player != null)
        {
            // Restores the last snapshot's count and aim only if a snapshot was ever rendered;
            // otherwise aim is hidden and the held count is left as is.
            if (restoreAuthoritativeSnapshot && hasPresentation)
            {
                PresentHeldDiscCount(lastSnapshotHeldDiscCount);
                player.ApplyOnlineAimPresentation(
                    lastSnapshotAiming,
                    lastSnapshotAimPower);
            }
            else
            {
                player.ApplyOnlineAimPresentation(false, 0f);
            }
        }
    }

    /// <summary>
    /// Returns the hand a throw of this variant leaves from, falling back to the
    /// other hand and then to the puppet's own transform.
    /// </summary>
    public Transform GetThrowPresentationHand(int variant)
    {
        // Only throw variants 1 and 2 are valid; other values throw.
        if (!initialized || player == null || variant < 1 || variant > 2)
        {
            throw new InvalidOperationException("throw-presentation-hand-invalid");
        }

        // Variant 2 prefers the left hand and variant 1 the right; a missing joint falls back to
        // the other hand, then to the puppet itself.
        Transform hand = variant == 2 && player.character != null
            ? player.character.leftHandJoint
            : player.character != null
                ? player.character.rightHandJoint
                : null;
        if (hand == null)
        {
            hand = variant == 2 && player.character != null
                ? player.character.rightHandJoint
                : player.character != null ? player.character.leftHandJoint : null;
        }
        return hand != null ? hand : transform;
    }

    /// <summary>
    /// Runs each frame after animation while probes are pending. It samples the animator, grows
    /// hand maxima, counts family entries, picks the oldest eligible probe per variant, resolves
    /// probes through the policy and logs and frees each one resolved.
    /// </summary>
    private void LateUpdate()
    {
        if (!AttackAnimatorProbeEnabled || pendingAttackAnimatorProbeCount == 0)
        {
            return;
        }

        int frame = Time.frameCount;
        float realtime = Time.unscaledTime;
        var characterAnimator = player != null && player.character != null
            ? player.character.anim
            : presentationAnimator;
        // Renderer visibility is captured later, once per frame, only when some probe resolves.
        var finalSnapshot = CaptureAttackAnimatorTelemetry(
            characterAnimator,
            captureVisibility: false);

        // Hand motion is accumulated every LateUpdate, after animation sampling,
        // so transient grip poses are captured.
        for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
        {
            if (pendingAttackAnimatorProbes[i].active)
            {
                var accumulatingProbe = pendingAttackAnimatorProbes[i];
                AccumulateAttackHandMotion(ref accumulatingProbe);
                pendingAttackAnimatorProbes[i] = accumulatingProbe;
            }
        }

        // Bits of the attack families the current or next state belongs to.
        int currentFamilyMask = PlayableOnlineAttackAnimatorProbePolicy.AttackFamilyMask(
            finalSnapshot.currentStateHash,
            finalSnapshot.nextStateHash);
        ObserveAttackFamilyMask(currentFamilyMask);
        int chosenOldest1 = FindOldestEligibleAttackProbe(1, currentFamilyMask, frame, realtime);
        int chosenOldest2 = FindOldestEligibleAttackProbe(2, currentFamilyMask, frame, realtime);
        int chosenOldest3 = FindOldestEligibleAttackProbe(3, currentFamilyMask, frame, realtime);

        bool captured = false;
        PlayableOnlineAttackAnimatorProbeOutcome outcome =
            default(PlayableOnlineAttackAnimatorProbeOutcome);
        int frames = 0;
        for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
        {
            if (!pendingAttackAnimatorProbes[i].active)
            {
                continue;
            }

            var probe = pendingAttackAnimatorProbes[i];
            bool selectsEntry =
                (probe.variant == 1 && i == chosenOldest1) ||
                (probe.variant == 2 && i == chosenOldest2) ||
                (probe.variant == 3 && i == chosenOldest3);
            // Probes the policy does not resolve yet stay pending for later frames.
            if (!PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(
                probe.requestedFrame,
                probe.requestedRealtime,
                probe.deadlineFrame,
                frame,
                realtime,
                selectsEntry,
                ref outcome,
                ref frames))
            {
                continue;
            }

            if (selectsEntry)
            {
                // Crediting stores the entry counter, so this entry cannot select another probe.
                CreditAttackFamilyEntry(probe.variant);
            }
            if (!captured)
            {
                CaptureAttackRendererVisibility(ref finalSnapshot);
                captured = true;
            }
            LogAttackAnimatorResult(
                in probe,
                in finalSnapshot,
                outcome,
                frames,
                overflow: false);
            pendingAttackAnimatorProbes[i] = default(PendingAttackAnimatorProbe);
            pendingAttackAnimatorProbeCount--;
        }

        // With no probe pending, tracking stops; the next request baselines from its own sample.
        if (pendingAttackAnimatorProbeCount == 0)
        {
            // A future accepted request must not treat a snapshot gap as a 0 to 1 entry.
            attackFamilyTrackingActive = false;
            previousAttackFamilyMask = 0;
        }
    }

    /// <summary>
    /// Reads animator layer 0 only, and the retrieving parameter only when the cached scan belongs
    /// to this animator.
    /// </summary>
    private AttackAnimatorTelemetrySnapshot CaptureAttackAnimatorTelemetry(
        Animator animator,
        bool captureVisibility)
    {
        var snapshot = new AttackAnimatorTelemetrySnapshot
        {
            hasAnimator = animator != null,
            isInitialized = animator != null && animator.isInitialized,
            enabled = animator != null && animator.enabled,
            isActiveAndEnabled = animator != null && animator.isActiveAndEnabled,
            cullingMode = animator != null
                ? animator.cullingMode
                : AnimatorCullingMode.AlwaysAnimate
        };
        if (snapshot.isInitialized && animator.layerCount > 0)
        {
            snapshot.inTransition = animator.IsInTransition(0);
            AnimatorStateInfo currentInfo = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorStateInfo nextInfo = animator.GetNextAnimatorStateInfo(0);
            snapshot.currentStateHash = currentInfo.shortNameHash;
            snapshot.nextStateHash = nextInfo.shortNameHash;
            snapshot.normalizedTime = currentInfo.normalizedTime;
            snapshot.hasRetrievingParameter =
                animator == attackTelemetryParameterAnimator &&
                attackTelemetryHasRetrievingParameter;
            if (snapshot.hasRetrievingParameter)
            {
                snapshot.isRetrieving = animator.GetBool(IsRetrievingAnimatorParameter);
            }
        }
        if (captureVisibility)
        {
            CaptureAttackRendererVisibility(ref snapshot);
        }
        return snapshot;
    }

    /// <summary>
    /// Scans the parameter list once per animator for a Bool named IsRetrieving; the same animator
    /// returns at once.
    /// </summary>
    private void RefreshAttackAnimatorParameterCache(Animator animator)
    {
        if (attackTelemetryParameterAnimator == animator)
        {
            return;
        }
        attackTelemetryParameterAnimator = animator;
        attackTelemetryHasRetrievingParameter = false;
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return;
        }
        AnimatorControllerParameter[] parameters = animator.parameters;
        for (int index = 0; index < parameters.Length; index++)
        {
            AnimatorControllerParameter parameter = parameters[index];
            if (parameter.nameHash == IsRetrievingAnimatorParameter &&
                parameter.type == AnimatorControllerParameterType.Bool)
            {
                attackTelemetryHasRetrievingParameter = true;
                return;
            }
        }
    }

    /// <summary>
    /// Rebuilds the renderer and hand cache when the character changed or no renderers are cached,
    /// and clears it when there is no character.
    /// </summary>
    private void RefreshAttackTelemetryCache()
    {
        Character character = player != null ? player.character : null;
        if (character != null &&
            (attackTelemetryCharacter != character ||
             attackTelemetryRenderers == null))
        {
            attackTelemetryCharacter = character;
            attackTelemetryRenderers = character.GetComponentsInChildren<Renderer>(true);
            attackTelemetryLeftHand = character.leftHandJoint;
            attackTelemetryRightHand = character.rightHandJoint;
        }
        else if (character == null)
        {
            attackTelemetryCharacter = null;
            attackTelemetryRenderers = null;
            attackTelemetryLeftHand = null;
            attackTelemetryRightHand = null;
        }
    }

    /// <summary>
    /// Counts cached renderers and how many of them are visible.
    /// </summary>
    private void CaptureAttackRendererVisibility(
        ref AttackAnimatorTelemetrySnapshot snapshot)
    {
        RefreshAttackTelemetryCache();
        snapshot.rendererCount = 0;
        snapshot.visibleRendererCount = 0;
        Renderer[] renderers = attackTelemetryRenderers;
        if (renderers != null)
        {
            snapshot.rendererCount = renderers.Length;
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer != null && renderer.isVisible)
                {
                    snapshot.visibleRendererCount++;
                }
            }
        }
    }

    private void ObserveAttackFamilyMask(int familyMask)
    {
        // The first observation after tracking starts only sets the baseline.
        if (!attackFamilyTrackingActive)
        {
            attackFamilyTrackingActive = true;
            previousAttackFamilyMask = familyMask;
            return;
        }

        // Attack-family entries are the exact 0 to 1 transition only, as observed
        // in LateUpdate after animator sampling.
        int entered = familyMask & ~previousAttackFamilyMask;
        if ((entered & 1) != 0)
        {
            attackFamilyEntryEpoch1 = NextNonZeroEpoch(attackFamilyEntryEpoch1);
        }
        if ((entered & 2) != 0)
        {
            attackFamilyEntryEpoch2 = NextNonZeroEpoch(attackFamilyEntryEpoch2);
        }
        if ((entered & 4) != 0)
        {
            attackFamilyEntryEpoch3 = NextNonZeroEpoch(attackFamilyEntryEpoch3);
        }
        previousAttackFamilyMask = familyMask;
    }

    /// <summary>
    /// Returns -1 when the variant's family is not active now or its latest entry is missing or
    /// already credited. Otherwise the smallest ordinal among eligible probes wins: right variant,
    /// accepted by the policy, before its deadline frame and within 0.75 seconds of the request.
    /// </summary>
    private int FindOldestEligibleAttackProbe(
        int variant,
        int familyMask,
        int observationFrame,
        float observationRealtime)
    {
        // Variant 1 maps to bit 1, variant 2 to bit 2 and variant 3 to bit 4.
        int familyBit = 1 << (variant - 1);
        if ((familyMask & familyBit) == 0)
        {
            return -1;
        }
        uint entryEpoch = AttackFamilyEntryEpoch(variant);
        uint crediteEpoch = CreditedAttackFamilyEntryEpoch(variant);
        if (entryEpoch == 0u || entryEpoch == crediteEpoch)
        {
            return -1;
        }
        int chosen = -1;
        uint chosenOrdinal = uint.MaxValue;
        int eligibleCount = 0;
        for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
        {
            PendingAttackAnimatorProbe probe = pendingAttackAnimatorProbes[i];
            if (!probe.active || probe.variant != variant ||
                !PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(
                    true,
                    probe.requestedFrame,
                    observationFrame,
                    probe.familyEntryEpochAtRequest,
                    entryEpoch,
                    crediteEpoch) ||
                observationFrame >= probe.deadlineFrame ||
                observationRealtime - probe.requestedRealtime >= 0.75f)
            {
                continue;
            }
            eligibleCount++;
            if (probe.ordinal < chosenOrdinal)
            {
                chosenOrdinal = probe.ordinal;
                chosen = i;
            }
        }

        // With more than one eligible probe, all of them are marked ambiguous, though only the
        // oldest is returned.
        if (eligibleCount > 1)
        {
            // Two requests could otherwise consume one transition. Mark every
            // candidate ambiguous.
            for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
            {
                PendingAttackAnimatorProbe probe = pendingAttackAnimatorProbes[i];
                if (!probe.active || probe.variant != variant ||
                    !PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(
                        true,
                        probe.requestedFrame,
                        observationFrame,
                        probe.familyEntryEpochAtRequest,
                        entryEpoch,
                        crediteEpoch) ||
                    observationFrame >= probe.deadlineFrame ||
                    observationRealtime - probe.requestedRealtime >= 0.75f)
                {
                    continue;
                }
                probe.ambiguous = true;
                pendingAttackAnimatorProbes[i] = probe;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Tracks the largest rotation angle and local travel of each hand relative to the request-time
    /// pose.
    /// </summary>
    private void AccumulateAttackHandMotion(ref PendingAttackAnimatorProbe probe)
    {
        // Continuous accumulation retains the maximum observed hand delta even when
        // the final frame has already returned to rest.
        if (probe.hasLeftHand && attackTelemetryLeftHand != null)
        {
            probe.handMaxAngleLeft = Mathf.Max(
                probe.handMaxAngleLeft,
                Quaternion.Angle(
                    probe.initialLeftHandRotation,
                    attackTelemetryLeftHand.localRotation));
            probe.handMaxTravelLeft = Mathf.Max(
                probe.handMaxTravelLeft,
                Vector3.Distance(
                    probe.initialLeftHandPosition,
                    attackTelemetryLeftHand.localPosition));
        }
        if (probe.hasRightHand && attackTelemetryRightHand != null)
        {
            probe.handMaxAngleRight = Mathf.Max(
                probe.handMaxAngleRight,
                Quaternion.Angle(
                    probe.initialRightHandRotation,
                    attackTelemetryRightHand.localRotation));
            probe.handMaxTravelRight = Mathf.Max(
                probe.handMaxTravelRight,
                Vector3.Distance(
                    probe.initialRightHandPosition,
                    attackTelemetryRightHand.localPosition));
        }
    }

    private void CreditAttackFamilyEntry(int variant)
    {
        switch (variant)
        {
            case 1:
                creditedAttackFamilyEntryEpoch1 = attackFamilyEntryEpoch1;
                break;
            case 2:
                creditedAttackFamilyEntryEpoch2 = attackFamilyEntryEpoch2;
                break;
            case 3:
                creditedAttackFamilyEntryEpoch3 = attackFamilyEntryEpoch3;
                break;
        }
    }

    /// <summary>
    /// Any variant other than 1 or 2 reads family 3.
    /// </summary>
    private uint AttackFamilyEntryEpoch(int variant)
    {
        switch (variant)
        {
            case 1:
                return attackFamilyEntryEpoch1;
            case 2:
                return attackFamilyEntryEpoch2;
            default:
                return attackFamilyEntryEpoch3;
        }
    }

    private uint CreditedAttackFamilyEntryEpoch(int variant)
    {
        switch (variant)
        {
            case 1:
                return creditedAttackFamilyEntryEpoch1;
            case 2:
                return creditedAttackFamilyEntryEpoch2;
            default:
                return creditedAttackFamilyEntryEpoch3;
        }
    }

    /// <summary>
    /// Advances a counter, skipping 0 on wraparound. Example: uint.MaxValue becomes 0 and is
    /// returned as 1.
    /// </summary>
    private static uint NextNonZeroEpoch(uint epoch)
    {
        unchecked
        {
            epoch += 1u;
        }
        return epoch == 0u ? 1u : epoch;
    }

    /// <summary>
    /// Clears every slot, the cursor, ordinals and all family counters, so counts start afresh.
    /// </summary>
    private void ResetAttackAnimatorProbes()
    {
        for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
        {
            pendingAttackAnimatorProbes[i] = default(PendingAttackAnimatorProbe);
        }
        pendingAttackAnimatorProbeCount = 0;
        pendingAttackAnimatorProbeWriteCursor = 0;
        nextAttackAnimatorProbeOrdinal = 0u;
        attackFamilyTrackingActive = false;
        previousAttackFamilyMask = 0;
        attackFamilyEntryEpoch1 = 0u;
        attackFamilyEntryEpoch2 = 0u;
        attackFamilyEntryEpoch3 = 0u;
        creditedAttackFamilyEntryEpoch1 = 0u;
        creditedAttackFamilyEntryEpoch2 = 0u;
        creditedAttackFamilyEntryEpoch3 = 0u;
    }

    /// <summary>
    /// Example: an end at frame 100 and frame 130 give 30; -1 when no end has been seen.
    /// </summary>
    private int FramesSinceSnapshotRetrieveEnd(int frame)
    {
        return lastSnapshotRetrieveEndFrame >= 0
            ? Mathf.Max(0, frame - lastSnapshotRetrieveEndFrame)
            : -1;
    }

    /// <summary>
    /// Records the frame of each change from active to inactive; the first call after a reset only
    /// sets the state.
    /// </summary>
    private void ObserveSnapshotRetrieveState(bool active)
    {
        if (snapshotRetrieveStateKnown &&
            lastSnapshotRetrieveWasActive &&
            !active)
        {
            lastSnapshotRetrieveEndFrame = Time.frameCount;
        }
        snapshotRetrieveStateKnown = true;
        lastSnapshotRetrieveWasActive = active;
    }

    private void LogAttackAnimatorResult(
        in PendingAttackAnimatorProbe probe,
        in AttackAnimatorTelemetrySnapshot finalSnapshot,
        PlayableOnlineAttackAnimatorProbeOutcome outcome,
        int frames,
        bool overflow)
    {
        // Each field is logged twice, from the request-time sample and from the final sample.
        AttackAnimatorTelemetrySnapshot request = probe.requestSnapshot;
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_ATTACK_ANIM_RESULT" +
            " outcome=" + PlayableOnlineAttackAnimatorProbePolicy.OutcomeToken(outcome) +
            " frames=" + frames +
            " runtimeSlot=" + probe.runtimeSlot +
            " subject=" + probe.subject +
            " eventId=" + probe.eventId +
            " inputTick=" + probe.causalInputTick +
            " source=" + PlayableOnlineAttackAnimatorProbePolicy.SourceToken(probe.source) +
            " variant=" + probe.variant +
            " verb=" + PlayableOnlineAttackAnimatorProbePolicy.VerbToken(probe.variant) +
            " requestCurrent=" + PlayableOnlineAttackAnimatorProbePolicy.StateLabel(request.currentStateHash) +
            " requestNext=" + PlayableOnlineAttackAnimatorProbePolicy.StateLabel(request.nextStateHash) +
            " finalCurrent=" + PlayableOnlineAttackAnimatorProbePolicy.StateLabel(finalSnapshot.currentStateHash) +
            " finalNext=" + PlayableOnlineAttackAnimatorProbePolicy.StateLabel(finalSnapshot.nextStateHash) +
            " requestNormalized=" + request.normalizedTime.ToString(
                "F3", CultureInfo.InvariantCulture) +
            " finalNormalized=" + finalSnapshot.normalizedTime.ToString(
                "F3", CultureInfo.InvariantCulture) +
            " retrieveAtRequest=" + (request.isRetrieving ? 1 : 0) +
            " retrieveParamRequest=" + (request.hasRetrievingParameter ? 1 : 0) +
            " retrieveQ=" + probe.retrieveChargeAtRequest +
            " framesSinceRetrieveEnd=" + probe.framesSinceRetrieveEndAtRequest +
            " retrieveFinal=" + (finalSnapshot.isRetrieving ? 1 : 0) +
            " retrieveParamFinal=" + (finalSnapshot.hasRetrievingParameter ? 1 : 0) +
            " retrieveQFinal=" + lastSnapshotRetrieveCharge +
            " framesSinceRetrieveEndFinal=" +
                FramesSinceSnapshotRetrieveEnd(Time.frameCount) +
            " inTransitionRequest=" + (request.inTransition ? 1 : 0) +
            " inTransitionFinal=" + (finalSnapshot.inTransition ? 1 : 0) +
            " handMaxAngleL=" + probe.handMaxAngleLeft.ToString(
                "F3", CultureInfo.InvariantCulture) +
            " handMaxAngleR=" + probe.handMaxAngleRight.ToString(
                "F3", CultureInfo.InvariantCulture) +
            " handMaxTravelL=" + probe.handMaxTravelLeft.ToString(
                "F4", CultureInfo.InvariantCulture) +
            " handMaxTravelR=" + probe.handMaxTravelRight.ToString(
                "F4", CultureInfo.InvariantCulture) +
            " handPresentL=" + (probe.hasLeftHand ? 1 : 0) +
            " handPresentR=" + (probe.hasRightHand ? 1 : 0) +
            " animatorRequest=" + AnimatorEnabledToken(request) +
            "/" + AnimatorCullingToken(request) +
            " animator=" + AnimatorEnabledToken(finalSnapshot) +
            "/" + AnimatorCullingToken(finalSnapshot) +
            " activeRequest=" + (request.isActiveAndEnabled ? 1 : 0) +
            " activeFinal=" + (finalSnapshot.isActiveAndEnabled ? 1 : 0) +
            " initializedRequest=" + (request.isInitialized ? 1 : 0) +
            " initializedFinal=" + (finalSnapshot.isInitialized ? 1 : 0) +
            " visibleRequest=" + request.visibleRendererCount +
            "/" + request.rendererCount +
            " visible=" + finalSnapshot.visibleRendererCount +
            "/" + finalSnapshot.rendererCount +
            " ambiguous=" + (probe.ambiguous ? 1 : 0) +
            " overflow=" + (overflow ? 1 : 0));
    }

    /// <summary>
    /// Reports null, enabled or disabled.
    /// </summary>
    private static string AnimatorEnabledToken(
        in AttackAnimatorTelemetrySnapshot snapshot)
    {
        return !snapshot.hasAnimator
            ? "null"
            : snapshot.enabled ? "enabled" : "disabled";
    }

    private static string AnimatorCullingToken(
        in AttackAnimatorTelemetrySnapshot snapshot)
    {
        return !snapshot.hasAnimator
            ? "null"
            : snapshot.cullingMode.ToString();
    }

    /// <summary>
    /// Queued only while probes are enabled. It captures a request sample with visibility, sets a
    /// 30-frame deadline and marks all pending probes of the same variant, and the new one,
    /// ambiguous. With all eight slots full the request is logged as overflow right away.
    /// </summary>
    private void QueueAttackAnimatorProbe(
        int variant,
        uint eventId,
        uint causalInputTick,
        PlayableOnlineAttackAnimatorProbeSource source)
    {
        if (!AttackAnimatorProbeEnabled)
        {
            return;
        }

        var characterAnimator = player != null && player.character != null
            ? player.character.anim
            : presentationAnimator;
        RefreshAttackAnimatorParameterCache(characterAnimator);
        var request = CaptureAttackAnimatorTelemetry(
            characterAnimator,
            captureVisibility: true);
        int frame = Time.frameCount;
        var candidate = new PendingAttackAnimatorProbe
        {
            active = true,
            ordinal = NextNonZeroEpoch(nextAttackAnimatorProbeOrdinal),
            eventId = eventId,
            causalInputTick = causalInputTick,
            source = source,
            variant = variant,
            runtimeSlot = runtimeLocalSlot,
            subject = slot,
            requestedFrame = frame,
            requestedRealtime = Time.unscaledTime,
            deadlineFrame = frame + 30,
            requestSnapshot = request,
            retrieveChargeAtRequest = lastSnapshotRetrieveCharge,
            framesSinceRetrieveEndAtRequest =
                FramesSinceSnapshotRetrieveEnd(frame),
            hasLeftHand = attackTelemetryLeftHand != null,
            hasRightHand = attackTelemetryRightHand != null,
            initialLeftHandPosition =
                attackTelemetryLeftHand != null
                    ? attackTelemetryLeftHand.localPosition
                    : Vector3.zero,
            initialRightHandPosition =
                attackTelemetryRightHand != null
                    ? attackTelemetryRightHand.localPosition
                    : Vector3.zero,
            initialLeftHandRotation =
                attackTelemetryLeftHand != null
                    ? attackTelemetryLeftHand.localRotation
                    : Quaternion.identity,
            initialRightHandRotation =
                attackTelemetryRightHand != null
                    ? attackTelemetryRightHand.localRotation
                    : Quaternion.identity,
            familyEntryEpochAtRequest = AttackFamilyEntryEpoch(variant)
        };
        nextAttackAnimatorProbeOrdinal = candidate.ordinal;
        // When nothing is pending, family tracking restarts from the animator state at request
        // time.
        if (pendingAttackAnimatorProbeCount == 0)
        {
            // Family tracking starts from the animator state at request time.
            attackFamilyTrackingActive = true;
            previousAttackFamilyMask =
                PlayableOnlineAttackAnimatorProbePolicy.AttackFamilyMask(
                    request.currentStateHash,
                    request.nextStateHash);
        }
        for (int i = 0; i < pendingAttackAnimatorProbes.Length; i++)
        {
            var existing = pendingAttackAnimatorProbes[i];
            if (existing.active && existing.variant == variant)
            {
                existing.ambiguous = true;
                pendingAttackAnimatorProbes[i] = existing;
                candidate.ambiguous = true;
            }
        }

        int writeIndex = -1;
        // The search starts at the cursor and wraps around, taking the first free slot.
        if (pendingAttackAnimatorProbeCount < pendingAttackAnimatorProbes.Length)
        {
            for (int offset = 0;
                 offset < pendingAttackAnimatorProbes.Length;
                 offset++)
            {
                int candidateIndex =
                    (pendingAttackAnimatorProbeWriteCursor + offset) %
                    pendingAttackAnimatorProbes.Length;
                if (!pendingAttackAnimatorProbes[candidateIndex].active)
                {
                    writeIndex = candidateIndex;
                    break;
                }
            }
        }
        if (writeIndex < 0)
        {
            // An overflowing request is reported with its own sample as the final state and zero
            // frames.
            LogAttackAnimatorResult(
                in candidate,
                in request,
                PlayableOnlineAttackAnimatorProbeOutcome.OverflowNoTransition,
                0,
                overflow: true);
            return;
        }
        pendingAttackAnimatorProbes[writeIndex] = candidate;
        pendingAttackAnimatorProbeCount++;
        pendingAttackAnimatorProbeWriteCursor =
            (writeIndex + 1) % pendingAttackAnimatorProbes.Length;
    }

    /// <summary>
    /// Plays an attack presentation with the given powers instead of the
    /// player's currently active powerup.
    /// </summary>
    public void PlayAttackPresentationWithPowers(
        int variant,
        uint eventId,
        uint causalInputTick,
        PlayableOnlineAttackAnimatorProbeSource source,
        PowerupType attackPowers)
    {
        // Throws on an invalid power mask. The override is cleared in finally, even if the attack
        // presentation throws.
        if (!OnlinePowerupReplicationPolicy.IsValidProductMask((int)attackPowers))
        {
            throw new InvalidOperationException("attack-presentation-powers");
        }
        attackPowersOverride = attackPowers;
        try
        {
            PlayAttackPresentation(variant, eventId, causalInputTick, source);
        }
        finally
        {
            attackPowersOverride = null;
        }
    }

    /// <summary>
    /// Stores the swing's keys for later confirmation, then applies the scale from the powers
    /// masked for this variant.
    /// </summary>
    public void ApplyAttackPowerPresentation(
        int variant,
        PowerupType powers,
        uint eventId,
        uint causalInputTick)
    {
        if (!initialized || player == null)
            return;
        presentedAttackEventId = eventId;
        presentedAttackCausalTick = causalInputTick;
        presentedAttackVariant = variant;
        player.ApplyWideSlashScale(
            (PowerupType)OnlinePowerupReplicationPolicy.MeleeAttackPowerMask(
                (int)powers, variant));
    }

    public void ConfirmAttackPowerPresentation(
        int variant,
        PowerupType powers,
        uint eventId,
        uint causalInputTick)
    {
        // Ignored for a zero event or a different variant than the presented swing.
        if (!initialized || player == null || eventId == 0u ||
            variant != presentedAttackVariant)
            return;

        // The buffered start event is authoritative for the permanent scale once it matches
        // the currently presented swing. The predicted causal tick is only the bootstrap key
        // for observing snapshots that may arrive before the event does.
        if (presentedAttackEventId != 0u
            ? presentedAttackEventId != eventId
            : causalInputTick == 0u || presentedAttackCausalTick != causalInputTick)
        {
            return;
        }
        presentedAttackEventId = eventId;
        player.ApplyWideSlashScale((PowerupType)OnlinePowerupReplicationPolicy.MeleeAttackPowerMask(
            (int)powers,
            variant));
    }

    public void PlayAttackPresentation(
        int variant,
        uint eventId,
        uint causalInputTick,
        PlayableOnlineAttackAnimatorProbeSource source)
    {
        // Accepts variants 1 to 3; 2 is the left attack, 3 the disarm and any other the right
        // attack.
        if (!initialized || player == null || variant < 1 || variant > 3)
        {
            throw new InvalidOperationException("attack-presentation-variant");
        }

        string attackState = variant == 2
            ? "AttackLeft"
            : variant == 3
                ? "AttackDisarm"
                : "AttackRight";
        // An attack ends any dash presentation still showing.
        if (player.IsDashing || dashPresentationGate.PresentationDashing)
        {
            var dashEnd = dashPresentationGate.ObservePredicted(false);
            player.IsDashing = dashEnd.dashing;
            ApplyDashPresentation(dashEnd.dashing);
            if (player.character != null && player.character.anim != null)
            {
                player.character.anim.SetBool("IsDashing", dashEnd.dashing);
            }
        }
        if (player.character != null && player.character.anim != null)
        {
            player.character.anim.SetFloat("AttackSpeed", 1f);
        }
        // Aim animation drops to 0 and attack speed to normal before the attack verb triggers.
        player.SetAimPowerAnim(0f);
        ApplyAttackPowerPresentation(
            variant,
            attackPowersOverride ?? player.activePowerup,
            eventId,
            causalInputTick);
        player.TriggerOnlinePresentationVerb(attackState);
        QueueAttackAnimatorProbe(variant, eventId, causalInputTick, source);
        // Variant 1 plays the right trail and 2 the left; a disarm plays no trail.
        if (variant == 1 && player.meleeTrailRight != null)
        {
            player.meleeTrailRight.Play();
        }
        if (variant == 2 && player.meleeTrailLeft != null)
        {
            player.meleeTrailLeft.Play();
        }
        AudioManager.Instance.PlayOneShotAt(
            variant == 3 ? "event:/combat/disarm" : "event:/combat/melee",
            transform.position);
        // Opens the debris melee window that UpdateDebrisPresentation applies.
        BeginDebrisMeleePresentation(variant);
    }

    /// <summary>
    /// Uses the player's current aim power, or 0 without a player.
    /// </summary>
    public Transform PlayThrowPresentation(int variant)
    {
        return PlayThrowPresentation(
            variant,
            player != null
                ? player.aimPower
                : 0f);
    }
    /// <summary>
    /// Throws for variants other than 1 and 2. Power is clamped to 0 to 1, aim presentation is
    /// hidden, and the hand the disc leaves from is returned.
    /// </summary>
    public Transform PlayThrowPresentation(int variant, float aimPowerAtThrow)
    {
        if (!initialized || player == null || variant < 1 || variant > 2)
        {
            throw new InvalidOperationException("throw-presentation-player");
        }

        aimPowerAtThrow = Mathf.Clamp01(aimPowerAtThrow);
        if (player.character != null && player.character.anim != null)
        {
            // Throws play the animation at 1.75 times speed.
            player.character.anim.SetFloat("AttackSpeed", 1.75f);
        }
        player.SetAimPowerAnim(aimPowerAtThrow);
        string throwStateName = variant == 2 ? "ThrowLeft" : "ThrowRight";
        player.TriggerOnlinePresentationVerb(throwStateName);
        player.ApplyOnlineAimPresentation(false, 0f);
        AudioManager.Instance.PlayOneShotAndSetParameter(
            "event:/combat/throw",
            "aimPower",
            aimPowerAtThrow,
            transform);

        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_THROW_RENDERED slot=" + slot +
                " verb=" + throwStateName +
                " heldBefore=" + player.HasDiscs);
        }
        return GetThrowPresentationHand(variant);
    }

    public void PlayDeathPresentation(
        uint tick,
        byte deathTypeCode = 0,
        int standingAfterDeath = -1,
        Vector2 sliceDirection = default(Vector2),
        uint deathServerTick = 0u,
        bool cosmeticSilencesSplatter = false)
    {
        // Returns early when a death is already shown or a floor death is held, so each death
        // plays once until a respawn or round clear.
        if (!initialized || player == null || deathRendered || authoritativeFloorDeathHoldEventId != 0u)
        {
            return;
        }
        // The local seat drops its teleport target when it dies.
        if (PlayableOnlineRuntime.Instance != null &&
            slot == PlayableOnlineRuntime.Instance.LocalSlot)
        {
            PowerupReworkPresentation.SetTeleportTarget(null);
        }
        if (onlineSpawnImpactRoutine != null)
        {
            StopCoroutine(onlineSpawnImpactRoutine);
            onlineSpawnImpactRoutine = null;
        }
        // A death supersedes any showing-off pose and dash/throw overlay.
        player.ResetOnlineShowingOffPresentation();
        ResetDashThrowOverlayPresentation();

        deathRendered = true;
        bool performDefaultSlice = true;
        // Codes 1 to 9 map to the death type enum value code minus 1. Any other code plays the
        // default slice and skips the time effects.
        bool knownDeathType =
            deathTypeCode >= 1 &&
            deathTypeCode <= 9;
        Actor.DeathType deathType = knownDeathType
            ? (Actor.DeathType)(deathTypeCode - 1)
            : Actor.DeathType.fall;
        bool wasFrozen = player.OnlineFrozenPresentationActive;
        Color actorColor = player.character != null
            ? player.character.Color
            : Color.white;
        // The splat uses the death's server tick when given, else the snapshot tick.
        uint splatDisplacementTick = deathServerTick != 0u
            ? deathServerTick
            : tick;

        if (knownDeathType)
        {
            switch (deathType)
            {
                case Actor.DeathType.fall:
                {
                    // A fall is not sliced; a frozen look is removed before the hazard fall plays.
                    performDefaultSlice = false;
                    if (wasFrozen)
                    {
                        player.ResetOnlineFrozenPresentation();
                    }
                    if (player.character != null)
                    {
                        if (player.character.anim != null)
                        {
                            player.character.anim.SetBool("IsFalling", false);
                        }
                        player.character.FallInHazard();
                    }
                    if (ParticleManager.InstanceExists)
                    {
                        // A fall off a cliff leaves a cloud; any other fall splashes.
                        bool offCliff = LevelManager.InstanceExists &&
                            LevelManager.Instance.IsPositionOffCliff(
                                (Vector2)transform.position);
                        // A cliff fall shows a cloud offset 8 along Z; any other fall splashes.
                        if (offCliff)
                        {
                            ParticleManager.Instance.PlayPFX(
                                PFXType.CloudPuff,
                                transform.position + new Vector3(0f, 0f, 8f),
                                null);
                        }
                        else
                        {
                            ParticleManager.Instance.PlayPFX(
                                PFXType.Splash,
                                transform.position,
                                null);
                            ParticleManager.Instance.PlayPFX(
                                PFXType.WaterBubbles,
                                transform.position,
                                null);
                        }
                    }
                    break;
                }
                // Squish and telefrag flatten the character and leave a splat decal; splatter
                // particles are skipped when silenced.
                case Actor.DeathType.squished:
                case Actor.DeathType.telefrag:
                    performDefaultSlice = false;
                    if (!cosmeticSilencesSplatter &&
                        ParticleManager.InstanceExists)
                    {
                        ParticleManager.Instance.PlayPFX(
                            PFXType.Splatter,
                            transform.position,
                            actorColor,
                            null);
                    }
                    if (player.character != null)
                    {
                        player.character.IsSquished = true;
                    }
                    player.ApplyOnlineSplatDecalPresentation(splatDisplacementTick);
                    break;
                // An explosion plays its own effect and decal, then the hat flies off.
                case Actor.DeathType.explosion:
                    performDefaultSlice = false;
                    player.ApplyOnlineExplosionDeathPresentation(
                        cosmeticSilencesSplatter);
                    player.ApplyOnlineSplatDecalPresentation(splatDisplacementTick);
                    AudioManager.Instance.PlayOneShotAt(
                        "event:/death/exploded",
                        transform.position);
                    // The hat flies off along the serialized slice direction, or a
                    // direction resolved from the current velocity.
                    Vector2 resolvedSliceDirection =
                        OnlineDeathSlicePolicy.IsResolvedDirection(sliceDirection)
                            ? sliceDirection
                            : OnlineDeathSlicePolicy.Resolve(
                                (Vector2)transform.position,
                                false,
                                Vector2.zero,
                                player.velocity);
                    player.ApplyOnlineHatLossPresentation(
                        resolvedSliceDirection);
                    break;
                // The fire burst attaches to the hip joint when present.
                case Actor.DeathType.fire:
                    performDefaultSlice = false;
                    if (ParticleManager.InstanceExists)
                    {
                        // A fire burst at the actor hip, or at the puppet itself.
                        Transform burstParent = player.character != null &&
                            player.character.hipJoint != null
                                ? player.character.hipJoint
                                : transform;
                        ParticleManager.Instance.PlayPFX(
                            PFXType.FireBurst,
                            burstParent.position,
                            burstParent);
                    }
                    if (AudioManager.InstanceExists)
                    {
                        AudioManager.Instance.PlayOneShotAt(
                            "event:/death/burnt",
                            transform.position);
                    }
                    break;
                // An out-of-bounds death hides the character and throws the hat opposite the
                // velocity.
                case Actor.DeathType.outofbounds:
                    performDefaultSlice = false;
                    if (ParticleManager.InstanceExists)
                    {
                        if (!cosmeticSilencesSplatter)
                        {
                            ParticleManager.Instance.PlayPFX(
                                PFXType.Splatter,
                                transform.position,
                                actorColor,
                                transform);
                        }
                        ParticleManager.Instance.PlayPFX(
                            PFXType.OOBBurst,
                            transform.position,
                            actorColor,
                            null);
                    }
                    AudioManager.Instance.PlayOneShotAt(
                        "event:/death/outofbounds",
                        transform.position);
                    if (player.character != null)
                    {
                        player.character.IsVisible = false;
                        player.character.LoseCurrentHat(
                            -(Vector3)player.velocity.normalized);
                    }
                    break;
            }
        }

        // A frozen actor shatters unless the death is a known fall; the shatter runs only when a
        // character exists.
        if (wasFrozen)
        {
            bool frozenFall =
                knownDeathType && deathType == Actor.DeathType.fall;
            if (!frozenFall)
            {
                // A frozen actor shatters instead of being sliced.
                if (player.character != null)
                {
                    performDefaultSlice = false;
                    player.ResetOnlineFrozenPresentation();
                    player.character.IsVisible = false;
                    AudioManager.Instance.PlayOneShotAt(
                        "event:/death/shatter",
                        transform.position);
                    if (!cosmeticSilencesSplatter &&
                        ParticleManager.InstanceExists)
                    {
                        ParticleManager.Instance.PlayPFX(
                            PFXType.Splatter,
                            transform.position,
                            actorColor,
                            transform);
                    }
                    // The shattered hat leaves in a random direction.
                    player.ApplyOnlineHatLossPresentation(
                        (Vector3)UnityEngine.Random.insideUnitCircle);
                }
            }
        }
        // Also taken for unknown codes and for a frozen actor without a character.
        if (performDefaultSlice && player.character != null)
        {
            // Missing/unknown deaths retain the default sliced presentation.
            Vector2 resolvedDirection = OnlineDeathSlicePolicy.IsResolvedDirection(
                    sliceDirection)
                ? sliceDirection
                : OnlineDeathSlicePolicy.Resolve(
                    (Vector2)transform.position,
                    false,
                    Vector2.zero,
                    player.velocity);
            if (!cosmeticSilencesSplatter &&
                ParticleManager.InstanceExists)
            {
                ParticleManager.Instance.PlayPFX(
                    PFXType.Splatter,
                    transform.position,
                    actorColor,
                    transform);
            }
            player.character.Slice(new Vector3(
                resolvedDirection.x,
                resolvedDirection.y,
                0f));
        }

        // The camera always shakes. Standing above 1 removes the camera target, re-added on
        // respawn, and standing exactly 1 zooms in.
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.Shake(0.4f, 0.4f);
            if (standingAfterDeath > 1)
            {
                Singleton<Camera3D>.Instance.RemoveCameraTarget(
                    transform,
                    1.5f);
                cameraTargetRemovedOnDeath = true;
            }
            else if (standingAfterDeath == 1)
            {
                Singleton<Camera3D>.Instance.ZoomInOnKill(transform);
            }
        }
        // Slow motion follows the policy's decision on standing; fall, melee, explosion and
        // teamkill deaths also freeze one frame.
        if (knownDeathType && Singleton<TimeKeeper>.InstanceExists)
        {
            // Known deaths mirror the slow-motion and freeze-frame time effects.
            if (OnlineTimeEffects.ShouldMirrorDeathTimeEffect(
                    standingAfterDeath))
            {
                Singleton<TimeKeeper>.Instance.SlowMoEffect(0.5f, 0.5f, 0.2f, false);
                if (deathType == Actor.DeathType.fall ||
                    deathType == Actor.DeathType.melee ||
                    deathType == Actor.DeathType.explosion ||
                    deathType == Actor.DeathType.teamkill)
                {
                    Singleton<TimeKeeper>.Instance.FreezeFrame(0.1f);
                }
            }
        }
        // The sting plays for standing 0 or 1 only.
        if (standingAfterDeath >= 0 && standingAfterDeath <= 1 &&
            Singleton<AudioManager>.InstanceExists)
        {
            Singleton<AudioManager>.Instance.PlaySting();
        }
        // Only the local seat vibrates.
        if (PlayableOnlineRuntime.Instance != null &&
            PlayableOnlineRuntime.Instance.LocalSlot == slot &&
            player.playerInput != null)
        {
            player.playerInput.StartVibration(1f, 0.5f);
        }
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DEATH_RENDERED slot=" + slot +
                " tick=" + tick +
                " visualSliced=" + (performDefaultSlice ? 1 : 0) +
                " actorState=Dead deathType=" + deathTypeCode);
        }
    }
    public void PlayRespawnPresentation(uint tick)
    {
        // Runs only after a rendered death. It resets the character, restores a removed camera
        // target and plays the spawn burst, sound and face, then schedules the delayed impact.
        if (!initialized || player == null || !deathRendered)
        {
            return;
        }

        ResetDashThrowOverlayPresentation();
        if (player.character != null)
        {
            player.character.Reset();
        }
        player.ResetOnlineShowingOffPresentation();
        deathRendered = false;
        if (cameraTargetRemovedOnDeath)
        {
            cameraTargetRemovedOnDeath = false;
            if (Singleton<Camera3D>.InstanceExists)
            {
                Singleton<Camera3D>.Instance.AddCameraTarget(
                    transform,
                    1f,
                    0f);
            }
        }

        if (ParticleManager.InstanceExists)
        {
            ParticleManager.Instance.PlayPFX(
                PFXType.SpawnBurst,
                transform.position,
                null);
        }
        AudioManager.Instance.PlayOneShotAt(
            "event:/combat/spawnin_whoosh",
            transform.position);
        if (player.character != null)
        {
            player.character.SetFacialExpression(
                player.character.spawnFace,
                1f);
        }
        if (player.character != null)
        {
            onlineSpawnImpactRoutine = StartCoroutine(PlayOnlineSpawnImpactAfterDelay());
        }

        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_RESPAWN_RENDERED slot=" + slot +
                " tick=" + tick);
        }
    }

    /// <summary>
    /// Clears the local death presentation between rounds: the actor renderer and
    /// its death visuals return to the spawn presentation. There is no respawn
    /// burst or spawn impact here.
    /// </summary>
    public void ClearDeathPresentationAtRoundBoundary()
    {
        // Cancels a pending spawn impact even without a death. The camera target flag is left for
        // ResetDeathCameraTargetPresentation to clear.
        if (!initialized || player == null)
        {
            return;
        }
        if (onlineSpawnImpactRoutine != null)
        {
            // A pending spawn impact is cancelled at the round boundary too.
            StopCoroutine(onlineSpawnImpactRoutine);
            onlineSpawnImpactRoutine = null;
        }
        if (!deathRendered)
        {
            return;
        }

        ResetDashThrowOverlayPresentation();
        if (player.character != null)
        {
            player.character.Reset();
        }
        player.ResetOnlineShowingOffPresentation();
        deathRendered = false;
    }
    /// <summary>
    /// Waits the character's spawn slam delay in unscaled time. The impact is skipped if the actor
    /// died or stopped being alive meanwhile.
    /// </summary>
    private System.Collections.IEnumerator PlayOnlineSpawnImpactAfterDelay()
    {
        float impactDelay = player != null && player.character != null
            ? Mathf.Max(0f, player.character.groundSlamDelayOnSpawn)
            : 0f;
        if (impactDelay > 0f)
            yield return new WaitForSecondsRealtime(impactDelay);
        // The handle is cleared before the checks, so a later death does not try to stop a
        // finished routine.
        onlineSpawnImpactRoutine = null;
        if (!initialized || deathRendered || player == null ||
            player.actorState != Actor.ActorState.Alive)
            yield break;
        player.PlayOnlineSpawnImpactPresentation(slot == runtimeLocalSlot);
    }
    /// <summary>
    /// Stops the pending impact, resets fire and wet-floor effects and unregisters the overlay.
    /// </summary>
    private void OnDestroy()
    {
        if (onlineSpawnImpactRoutine != null)
        {
            StopCoroutine(onlineSpawnImpactRoutine);
            onlineSpawnImpactRoutine = null;
        }
        if (player != null)
        {
            player.ResetOnlineFirePresentation();
            player.ResetOnlineWetFloorPresentation();
        }
        UnregisterDashThrowOverlayPresentation();
    }

    /// <summary>
    /// Three decimals in invariant culture. Example: (1.5,-2) gives "1.500,-2.000".
    /// </summary>
    private static string FormatVector(Vector2 value)
    {
        return value.x.ToString(
            "F3", CultureInfo.InvariantCulture) + "," +
            value.y.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True for any value that is neither NaN nor infinite.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Wraparound-aware order test; zero inputs give false. Example: candidate 2 against reference
    /// 4294967295 differs by 3 and counts as after.
    /// </summary>
    private static bool TickAtOrAfter(
        uint candidate,
        uint reference)
    {
        return candidate != 0u &&
               reference != 0u &&
               unchecked((int)(candidate - reference)) >= 0;
    }
}
