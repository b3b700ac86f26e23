/*
 * Drives a pooled Disc object on the client from server-authoritative frames instead of its own
 * physics. Create or CreateForReplay takes a reusable instance from a static stack or instantiates
 * the prefab. Initialize then resets all per-entity state and disables colliders, bodies and
 * transform interpolation. RenderAuthoritativeSample is called with non-decreasing ticks to place
 * the root transform, update movement, owner, powerup and grenade visuals, and layer visual
 * offsets onto a child visual transform, while LateUpdate adds the predicted-launch offset
 * afterwards. Discrete events (ricochet, teleport, terminal, pickup) snap the root and clear
 * offset state, pickups can be queued against a deadline and flushed later, and
 * RemoveFromPresentation deactivates the object and returns it to the pool or destroys it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed class PlayableOnlineDiscPuppet : MonoBehaviour
{
    /// <summary>
    /// Duration of the throw bridge: AdvanceThrowBridge fades the hand-to-disc offset linearly to
    /// zero over this many seconds of unscaled time.
    /// </summary>
    private const float ThrowBridgeSeconds = 0.14f;
    /// <summary>
    /// Every placement of the root transform uses this Z, because frame and event positions are
    /// two-dimensional.
    /// </summary>
    private const float DiscRenderZ = -0.75f;
    /// <summary>
    /// Upper bound on parked instances; RemoveFromPresentation destroys the GameObject instead of
    /// pushing once the stack holds this many.
    /// </summary>
    private const int PoolCapacity = 8;
    /// <summary>
    /// Shared by every puppet. Entries are deactivated objects pushed by RemoveFromPresentation,
    /// and Create discards entries that Unity has destroyed or that lost their disc.
    /// </summary>
    private static readonly Stack<PlayableOnlineDiscPuppet> Pool =
        new Stack<PlayableOnlineDiscPuppet>(PoolCapacity);
    /// <summary>
    /// Ricochet event ids already presented, so an event delivered more than once plays its effects
    /// once. Cleared in every Initialize so a pooled instance starts with an empty set.
    /// </summary>
    private readonly HashSet<uint> playedRicochetEventIds = new HashSet<uint>();
    /// <summary>
    /// Pickup event ids already presented. QueuePickupPresentation also checks it to refuse queuing
    /// an event that has already played.
    /// </summary>
    private readonly HashSet<uint> playedPickupEventIds = new HashSet<uint>();
    /// <summary>
    /// Supplies the visual offset while the disc is returning. It is reset at every discontinuity
    /// (ricochet, teleport, owner death, catch or death boundary) so an old offset never carries
    /// across a jump.
    /// </summary>
    private readonly SOLVEDEX.Simulation.Motor.PlayableOnlineDiscReturnOffsetModel returnOffsetModel =
        new SOLVEDEX.Simulation.Motor.PlayableOnlineDiscReturnOffsetModel();
    /// <summary>
    /// Started by BeginPredictedThrowPresentation and stepped in LateUpdate. While it is Active,
    /// AdvanceThrowBridge leaves the ordinary throw bridge alone.
    /// </summary>
    private readonly SOLVEDEX.Simulation.Motor.PlayableOnlineDiscLaunchOffsetModel predictedLaunchOffsetModel =
        new SOLVEDEX.Simulation.Motor.PlayableOnlineDiscLaunchOffsetModel();

    private Disc disc;
    private GameManager gameManager;
    /// <summary>
    /// Must be nonzero; RenderAuthoritativeSample throws when either frame carries a different id.
    /// </summary>
    private uint entityId;
    /// <summary>
    /// Validated to 0..5 by Initialize. The replay paths overwrite it with -1 afterwards, and it is
    /// only read for log output.
    /// </summary>
    private int localSlot;
    // Uninitialized sentinel (-2) so the first real owner always applies.
    private int ownerSlot = -2;
    /// <summary>
    /// Highest tick rendered so far. Together with hasPresentation it forbids going back in time:
    /// an equal tick is accepted, a lower one throws.
    /// </summary>
    private uint lastTick;
    private bool hasPresentation;
    private bool removed;
    private bool movementInitialized;
    private Projectile.Movement lastMovement;
    /// <summary>
    /// Child transform that receives the visual offsets while the root keeps the authoritative
    /// position. Chosen only on first initialization, since a pooled instance keeps the same
    /// children.
    /// </summary>
    private Transform visualTransform;
    /// <summary>
    /// Local position of the visual child captured at first initialization; ResetVisualTransform
    /// and ApplyCombinedVisualOffset both measure from it.
    /// </summary>
    private Vector3 visualDefaultLocalPosition;
    private Vector3 throwBridgeOffset;
    /// <summary>
    /// Seconds left in the current throw bridge; zero means no bridge is running. Every
    /// authoritative snap sets it to zero.
    /// </summary>
    private float throwBridgeRemaining;
    private Vector3 predictedLaunchVisualOffset;
    private bool predictedLaunchDiagnosticPending;
    private bool predictedLaunchServerSpawnCaptured;
    private Vector2 predictedLaunchPlayerPosition;
    private Vector2 predictedLaunchHandOffset;
    private Vector2 predictedLaunchServerSpawnPosition;
    private Vector2 returnVisualOffset;
    /// <summary>
    /// Zero means unarmed. The first nonzero tick passed to SetGrenadeArmServerTick sticks until
    /// Initialize resets it.
    /// </summary>
    private uint grenadeArmServerTick;
    private bool grenadeCountdownStarted;
    /// <summary>
    /// Once set, every later sample stops the countdown presentation instead of trying to begin it.
    /// </summary>
    private bool grenadeCountdownEnded;
    private bool deferredCueHandoffPending;
    /// <summary>
    /// Root position at the moment MarkDeferredCueHandoff ran; DeferredCueHandoffReady compares the
    /// current position against it.
    /// </summary>
    private Vector2 deferredHandoffInitialSample;
    /// <summary>
    /// Set by RenderAbsent or a terminal sample, and cleared again by any later
    /// RenderAuthoritativeSample.
    /// </summary>
    private bool readyForRemoval;
    /// <summary>
    /// Multiplied with authorityRendererBaseAlpha to give the renderer alpha; see
    /// RefreshAuthorityRendererAlpha.
    /// </summary>
    private float authorityBlendAlpha = 1f;
    private float authorityRendererBaseAlpha = 1f;
    /// <summary>
    /// Current camera weight: 0.66 by default, 0.75 while the disc is dropped or slow (see
    /// ApplyDiscAnimation).
    /// </summary>
    private float cameraInfluence = 0.66f;
    private bool isGolden;
    private bool visualIdentityInitialized;
    /// <summary>
    /// Armed by ApplyAuthoritativeTerminalState and consumed by the next terminal sample, which
    /// logs the hold time and the position error once.
    /// </summary>
    private bool terminalMetricPending;
    private float terminalMetricStartedAt;
    private Vector2 terminalMetricPosition;
    /// <summary>
    /// At most one pickup waits at a time; the fields below hold its stored terminal state until it
    /// is flushed or cancelled.
    /// </summary>
    private bool pickupPresentationPending;
    private uint pendingPickupEventId;
    private Vector2 pendingPickupTerminal;
    private Vector2 pendingPickupIncoming;
    private float pendingPickupDeadline;
    private uint pendingPickupTerminalServerTick;
    private int pendingPickupSubjectSlot = -1;

    /// <summary>
    /// Returns null once the puppet is removed, marked ready for removal, or inactive, so callers
    /// never act on a disc that is finishing or parked in the pool.
    /// </summary>
    public Disc PresentationDisc => removed || readyForRemoval || !gameObject.activeInHierarchy
        ? null
        : disc;

    public bool DeferredCueHandoffPending => deferredCueHandoffPending;

    /// <summary>
    /// True only while a handoff is pending and the policy accepts the distance between the current
    /// root position and the sample taken when the handoff was marked.
    /// </summary>
    public bool DeferredCueHandoffReady => deferredCueHandoffPending
        && SOLVEDEX.Simulation.Motor.PlayableOnlineDiscCuePolicy.ShouldBeginDeferredCueHandoff(
            (Vector2)transform.position,
            deferredHandoffInitialSample);

    /// <summary>
    /// Records where the disc was and hides it completely (blend alpha 0) until the handoff is
    /// cancelled or handled elsewhere. Ignored after removal.
    /// </summary>
    public void MarkDeferredCueHandoff()
    {
        if (removed || disc == null)
        {
            return;
        }

        deferredCueHandoffPending = true;
        deferredHandoffInitialSample = transform.position;
        SetAuthorityBlendAlpha(0f);
    }

    /// <summary>
    /// Restores full opacity only if a handoff was pending; otherwise it changes nothing.
    /// </summary>
    public void CancelDeferredCueHandoff()
    {
        if (!deferredCueHandoffPending)
        {
            return;
        }

        deferredCueHandoffPending = false;
        SetAuthorityBlendAlpha(1f);
    }

    /// <summary>
    /// Unlike CancelDeferredCueHandoff, this clears only the flag and leaves the blend alpha at
    /// whatever value it has.
    /// </summary>
    public void ClearDeferredCueHandoff()
    {
        deferredCueHandoffPending = false;
    }

    public bool ReadyForRemoval => readyForRemoval;
    /// <summary>
    /// Reports the visual child when there is one, so the value includes any return, bridge or
    /// launch offset currently applied.
    /// </summary>
    public Vector2 PresentationPosition => visualTransform != null
        ? (Vector2)visualTransform.position
        : (Vector2)transform.position;
    public Color PresentationColor => disc != null ? disc.projectileColor : Color.white;
    public int OwnerSlot => ownerSlot;

    /// <summary>
    /// Reuses a pooled instance when one is available, otherwise instantiates the disc prefab at
    /// the frame pose. In both cases Initialize runs before identity, owner and powerup are
    /// applied. Initialize throws for an invalid slot or entity id.
    /// </summary>
    public static PlayableOnlineDiscPuppet Create(
        GameManager gameManager,
        PlayableOnlineDiscFrame frame,
        int clientSlot)
    {
        PlayableOnlineDiscPuppet puppet = null;
        // Popped entries that are destroyed or have no disc are dropped and the loop keeps
        // popping. If the stack empties, a fresh instance is created.
        while (Pool.Count > 0 && puppet == null)
        {
            PlayableOnlineDiscPuppet candidate = Pool.Pop();
            if (candidate != null && candidate.disc != null)
            {
                puppet = candidate;
            }
        }
        // True only when the pool yielded nothing. Initialize uses it to run the one-time
        // collider, body and visual-child setup.
        bool firstInitialization = puppet == null;
        Vector3 position = new Vector3(
            frame.Position.x,
            frame.Position.y,
            DiscRenderZ);
        Quaternion rotation = Quaternion.AngleAxis(
            frame.RotationDegrees,
            Vector3.forward);
        Disc targetDisc;
        if (firstInitialization)
        {
            targetDisc = UnityEngine.Object.Instantiate(
                gameManager.discPrefab,
                position,
                rotation);
            puppet = targetDisc.gameObject.AddComponent<PlayableOnlineDiscPuppet>();
        }
        else
        {
            targetDisc = puppet.disc;
            // A pooled object was deactivated by RemoveFromPresentation, so it must be reactivated
            // before it is placed.
            puppet.gameObject.SetActive(true);
            puppet.transform.SetPositionAndRotation(position, rotation);
        }
        targetDisc.name = "PlayableOnlineDiscPuppet-" + frame.EntityId.ToString();
        puppet.Initialize(
            targetDisc,
            frame.EntityId,
            clientSlot,
            gameManager,
            firstInitialization);
        // These calls follow Initialize, which resets ownerSlot to -2 and clears
        // visualIdentityInitialized, so identity is always applied and any owner slot other than
        // -2 is applied too.
        puppet.ApplyVisualIdentityPresentation(frame.IsGolden);
        puppet.ApplyOwnerPresentation(frame.OwnerSlot);
        puppet.ApplyPowerupPresentation(frame.DiscPowerup, frame.IsMiniDisc);
        return puppet;
    }

    /// <summary>
    /// Slot 0 is passed only to pass Initialize's range check; the slot is then set to -1, and the
    /// disc is removed from the camera targets so replayed discs do not steer the camera.
    /// </summary>
    public static PlayableOnlineDiscPuppet CreateForReplay(
        GameManager gameManager,
        PlayableOnlineDiscFrame frame)
    {
        var puppet = Create(gameManager, frame, 0);
        puppet.localSlot = -1;
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.RemoveCameraTarget(puppet.transform, 0f);
        }

        return puppet;
    }

    /// <summary>
    /// Rebinds the same disc to a new entity id without going through the pool. Because
    /// firstInitialization is false, Initialize requires the disc to be unchanged and skips the
    /// one-time setup.
    /// </summary>
    public void RebindForReplay(in PlayableOnlineDiscFrame frame)
    {
        Initialize(disc, frame.EntityId, 0, gameManager, false);
        localSlot = -1;
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 0f);
        }

        ApplyVisualIdentityPresentation(frame.IsGolden);
        ApplyOwnerPresentation(frame.OwnerSlot);
        ApplyPowerupPresentation(frame.DiscPowerup, frame.IsMiniDisc);
    }

    private void Initialize(
        Disc targetDisc,
        uint targetEntityId,
        int targetLocalSlot,
        GameManager targetGameManager,
        bool firstInitialization)
    {
        // A fresh init must run on a component that has no disc yet, and a reuse must pass the
        // disc it already owns. Slot must be 0..5, and entity id and manager must be present; any
        // violation throws.
        if ((firstInitialization && disc != null)
            || (!firstInitialization && disc != targetDisc)
            || targetDisc == null
            || targetEntityId == 0
            || targetLocalSlot < 0
            || targetLocalSlot >= 6
            || targetGameManager == null)
        {
            throw new InvalidOperationException(
                "Playable disc puppet initialization is invalid.");
        }

        disc = targetDisc;
        gameManager = targetGameManager;
        entityId = targetEntityId;
        // The -2 sentinel makes the following ApplyOwnerPresentation treat any real owner slot,
        // including -1, as a change.
        ownerSlot = -2;
        localSlot = targetLocalSlot;
        lastTick = 0;
        hasPresentation = false;
        removed = false;
        grenadeArmServerTick = 0;
        grenadeCountdownStarted = false;
        grenadeCountdownEnded = false;
        movementInitialized = false;
        lastMovement = Projectile.Movement.Throwing;
        throwBridgeOffset = Vector3.zero;
        throwBridgeRemaining = 0f;
        ResetPredictedLaunchPresentation();
        returnVisualOffset = Vector2.zero;
        returnOffsetModel.Reset();
        authorityBlendAlpha = 1f;
        deferredCueHandoffPending = false;
        deferredHandoffInitialSample = Vector2.zero;
        readyForRemoval = false;
        cameraInfluence = 0.66f;
        isGolden = false;
        visualIdentityInitialized = false;
        terminalMetricPending = false;
        terminalMetricStartedAt = 0f;
        terminalMetricPosition = Vector2.zero;
        pickupPresentationPending = false;
        pendingPickupEventId = 0;
        pendingPickupTerminal = Vector2.zero;
        pendingPickupIncoming = Vector2.zero;
        pendingPickupDeadline = 0f;
        pendingPickupSubjectSlot = -1;
        playedRicochetEventIds.Clear();
        playedPickupEventIds.Clear();

        // Stops the Disc's own coroutines and disables its update so that only this puppet moves
        // and animates it.
        disc.StopAllCoroutines();
        disc.enabled = false;
        disc.ClearOnlinePresentationVisuals();
        int disabledColliders = 0;
        int disabledBodies = 0;
        // One-time setup for a newly instantiated disc. A pooled disc keeps its colliders, bodies
        // and interpolation disabled from the first pass, so the counts logged for it are 0.
        if (firstInitialization)
        {
            // Prefers the animator's transform, then the renderer's. If that turns out to be the
            // root itself it is dropped, because offsets must never move the root that carries the
            // authoritative position.
            visualTransform = disc.discAnimator != null
                ? disc.discAnimator.transform
                : disc.discRenderer != null
                    ? disc.discRenderer.transform
                    : null;
            if (visualTransform == transform)
            {
                visualTransform = null;
            }
            if (visualTransform != null)
            {
                visualDefaultLocalPosition = visualTransform.localPosition;
            }
            // Interpolation components are disabled so they do not fight the direct transform
            // writes made every sample.
            foreach (var behaviour in GetComponentsInChildren<InterpolatedTransform>(true))
            {
                behaviour.enabled = false;
            }
            foreach (var behaviour in GetComponentsInChildren<InterpolatedTransformUpdater>(true))
            {
                behaviour.enabled = false;
            }

            // The puppet is presentation only: colliders are disabled and bodies unsimulated so it
            // never takes part in local physics.
            Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
            disabledColliders = colliders.Length;
            for (int index = 0; index < colliders.Length; index++)
            {
                colliders[index].enabled = false;
            }

            Rigidbody2D[] bodies = GetComponentsInChildren<Rigidbody2D>(true);
            disabledBodies = bodies.Length;
            for (int index = 0; index < bodies.Length; index++)
            {
                bodies[index].simulated = false;
            }
        }
        // Puts the visual child back at its default local position so no offset from a previous
        // entity remains.
        ResetVisualTransform();
        if (disc.discRenderer != null)
        {
            // The base alpha is re-read from the material on every init, and the displayed alpha
            // is then base times blend.
            authorityRendererBaseAlpha = disc.discRenderer.material.color.a;
            RefreshAuthorityRendererAlpha();
        }
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.AddCameraTarget(
                transform,
                cameraInfluence,
                0.25f);
        }
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DISC_PUPPET_READY entity=" + entityId
                + " collidersDisabled=" + disabledColliders
                + " bodiesDisabled=" + disabledBodies
                + " pooled=" + (firstInitialization ? 0 : 1)
                + " timeline=authoritative-segmented");
        }
    }

    // Pooled presentation discs are reused across different disc entities.
    private void ApplyVisualIdentityPresentation(bool golden)
    {
        // Skips the work when this identity is already applied. Initialize clears
        // visualIdentityInitialized, so a pooled disc always reapplies it.
        if (visualIdentityInitialized && isGolden == golden)
        {
            return;
        }

        visualIdentityInitialized = true;
        isGolden = golden;
        disc.ApplyOnlineVisualIdentity(golden);
        RefreshAuthorityRendererAlpha();
    }

    // Rebind the presentation disc to a (possibly new) owner.
    private void ApplyOwnerPresentation(int newOwnerSlot)
    {
        if (newOwnerSlot == ownerSlot)
        {
            return;
        }

        ownerSlot = newOwnerSlot;
        Player owner = null;
        // Owner lookup by playerID. A slot outside 0..5, a null list or no match leaves owner
        // null, which also clears DiscOwner.
        if (newOwnerSlot >= 0 && newOwnerSlot < 6
            && gameManager.players != null)
        {
            for (int index = 0; index < gameManager.players.Count; index++)
            {
                Player candidate = gameManager.players[index];
                if (candidate != null && candidate.playerID == newOwnerSlot)
                {
                    owner = candidate;
                    break;
                }
            }
        }

        disc.DiscOwner = owner;
        // Golden discs keep their identity colour; for them an owner change only updates
        // DiscOwner.
        if (isGolden)
        {
            return;
        }
        // The colour falls back to the disc's own public colour unless the owner has a character.
        // A CharacterPlayer supplies DiscColor; any other character supplies its Color.
        Color fallbackColor = disc.discColorPublic;
        if (owner != null && owner.character != null)
        {
            disc.ApplyOnlinePredictedOwnerPresentation(owner);
            CharacterPlayer characterPlayer = owner.character as CharacterPlayer;
            fallbackColor = characterPlayer != null
                ? characterPlayer.DiscColor
                : owner.character.Color;
        }

        // isGolden is always false here because golden discs returned above.
        if (disc.discRenderer != null && Singleton<ColorManager>.InstanceExists)
        {
            Singleton<ColorManager>.Instance.SetDiscColor(
                disc.discRenderer,
                fallbackColor,
                false,
                isGolden);
        }
        // The base alpha is captured again after the colour change and the blend factor is
        // reapplied on top of it.
        if (disc.discRenderer != null)
        {
            authorityRendererBaseAlpha = disc.discRenderer.material.color.a;
            RefreshAuthorityRendererAlpha();
        }
    }

    /// <summary>
    /// Clamps the blend to 0..1 (for example 1.4 becomes 1) and writes it straight to the renderer.
    /// Ignored after removal.
    /// </summary>
    public void SetAuthorityBlendAlpha(float alpha)
    {
        if (removed || disc == null)
        {
            return;
        }

        authorityBlendAlpha = Mathf.Clamp01(alpha);
        RefreshAuthorityRendererAlpha();
    }

    private void RefreshAuthorityRendererAlpha()
    {
        if (disc == null || disc.discRenderer == null)
        {
            return;
        }

        Color color = disc.discRenderer.material.color;
        // Example: base 0.8 with blend 0.5 gives a rendered alpha of 0.4; blend 0 hides the disc
        // whatever the base is.
        color.a = authorityRendererBaseAlpha * authorityBlendAlpha;
        disc.discRenderer.material.color = color;
    }

    public void SetPresentationAimPower(float value)
    {
        if (removed || disc == null)
        {
            return;
        }

        disc.ApplyOnlinePresentationAimPower(value);
        // The blend alpha is reapplied after the aim-power update so the blend factor still holds
        // on the renderer.
        RefreshAuthorityRendererAlpha();
    }

    public void SetAuthoritativeSpinAngle(float value)
    {
        if (removed || disc == null)
        {
            return;
        }

        // The authoritative spin is limited to -90..90 degrees; for example 120 becomes 90.
        disc.spinAngle = Mathf.Clamp(value, -90f, 90f);
    }

    public void SetGrenadeArmServerTick(uint serverTick)
    {
        // Zero ticks are ignored, and once a nonzero tick is stored later calls do nothing until
        // Initialize clears it.
        if (removed || disc == null || serverTick == 0 || grenadeArmServerTick != 0)
        {
            return;
        }

        grenadeArmServerTick = serverTick;
    }

    public void StopGrenadeCountdownPresentation()
    {
        // The ended flag is set even when there is no disc, so later samples keep stopping the
        // countdown instead of beginning it.
        grenadeCountdownEnded = true;
        if (disc != null)
        {
            disc.StopOnlineGrenadeCountdownPresentation();
        }
    }

    private void TryBeginGrenadeCountdownPresentation(double renderServerTick)
    {
        if (grenadeCountdownStarted
            || grenadeCountdownEnded
            || grenadeArmServerTick == 0
            || disc == null)
        {
            return;
        }

        // The policy decides whether the countdown is due at this render tick and how far into it
        // the render already is. Nothing starts until it reports success.
        if (!SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy.TryGetExplosiveCountdownElapsedSeconds(
            grenadeArmServerTick,
            renderServerTick,
            out float elapsedSeconds))
        {
            return;
        }

        // Stores the disc's return value, so a countdown that failed to begin is retried on the
        // next sample.
        grenadeCountdownStarted = disc.BeginOnlineGrenadeCountdownPresentation(
            elapsedSeconds);
    }

    public void BeginThrowPresentation(Transform hand)
    {
        if (hand == null)
        {
            return;
        }
        BeginThrowPresentation(hand.position);
    }

    /// <summary>
    /// Offset from the root to the hand with Z zeroed. It is ignored when shorter than 0.2 units
    /// (squared 0.04) or longer than 8 units (squared 64). For example, a hand 1 unit to the left
    /// gives (-1,0), shown in full at first and faded to zero by AdvanceThrowBridge.
    /// </summary>
    public void BeginThrowPresentation(Vector3 visualOrigin)
    {
        if (removed || disc == null || visualTransform == null)
        {
            return;
        }

        Vector3 offset = visualOrigin - transform.position;
        offset.z = 0f;
        if (offset.sqrMagnitude < 0.04f || offset.sqrMagnitude > 64f)
        {
            return;
        }
        throwBridgeOffset = offset;
        throwBridgeRemaining = ThrowBridgeSeconds;
    }

    public void BeginPredictedThrowPresentation(
        Vector3 visualOrigin,
        Vector2 predictedPlayerPosition,
        float visualBridgeElapsedSeconds,
        bool lockVisualOrigin,
        float maximumLaunchOffsetDistance)
    {
        if (removed || disc == null || visualTransform == null)
        {
            return;
        }
        // Only if the model accepts the launch are the diagnostic fields captured and the ordinary
        // throw bridge cancelled, so the two offsets never run together.
        if (predictedLaunchOffsetModel.TryBegin(
            visualOrigin,
            visualBridgeElapsedSeconds,
            lockVisualOrigin,
            maximumLaunchOffsetDistance))
        {
            predictedLaunchVisualOffset = Vector3.zero;
            predictedLaunchDiagnosticPending = true;
            predictedLaunchServerSpawnCaptured = false;
            predictedLaunchPlayerPosition = predictedPlayerPosition;
            // Hand position relative to the predicted player. For example, origin (3,2) and player
            // (2.5,2) give (0.5,0); the render path later adds this to the current owner position
            // to move the launch origin.
            predictedLaunchHandOffset = new Vector2(visualOrigin.x, visualOrigin.y)
                - predictedPlayerPosition;
            predictedLaunchServerSpawnPosition = Vector2.zero;
            throwBridgeRemaining = 0f;
        }
    }

    private void ResetPredictedLaunchPresentation()
    {
        predictedLaunchOffsetModel.Reset();
        predictedLaunchVisualOffset = Vector3.zero;
        predictedLaunchDiagnosticPending = false;
        predictedLaunchServerSpawnCaptured = false;
        predictedLaunchPlayerPosition = Vector2.zero;
        predictedLaunchHandOffset = Vector2.zero;
        predictedLaunchServerSpawnPosition = Vector2.zero;
    }

    /// <summary>
    /// Both deltas default to positive infinity so callers can tell when the state was ignored
    /// after removal.
    /// </summary>
    public void ApplyAuthoritativeRicochetState(
        Vector2 impactPosition,
        Vector2 incomingVelocity,
        Vector2 outgoingVelocity,
        out float incomingVelocityDelta,
        out float outgoingVelocityDelta)
    {
        incomingVelocityDelta = float.PositiveInfinity;
        outgoingVelocityDelta = float.PositiveInfinity;
        if (removed || disc == null)
        {
            return;
        }

        // Measured against the disc velocity before it is overwritten, so this has to run before
        // the assignment below.
        incomingVelocityDelta = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscMetrics.VectorDelta(
            incomingVelocity,
            disc.velocity);
        transform.position = new Vector3(
            impactPosition.x,
            impactPosition.y,
            DiscRenderZ);
        disc.velocity = outgoingVelocity;
        // Compares the requested outgoing velocity with the value read back after the assignment.
        outgoingVelocityDelta = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscMetrics.VectorDelta(
            outgoingVelocity,
            disc.velocity);
        // Continuity is broken at the impact point, so bridge, predicted launch and return offsets
        // are all cleared and the visual child snaps back to the root.
        throwBridgeRemaining = 0f;
        ResetPredictedLaunchPresentation();
        returnOffsetModel.Reset();
        returnVisualOffset = Vector2.zero;
        ResetVisualTransform();
    }

    public void ApplyAuthoritativeTeleportState(
        Vector2 positionAfter,
        Vector2 velocityAfter)
    {
        if (removed || disc == null)
        {
            return;
        }

        // Same snap-and-clear pattern as a ricochet, without velocity metrics.
        transform.position = new Vector3(
            positionAfter.x,
            positionAfter.y,
            DiscRenderZ);
        disc.velocity = velocityAfter;
        throwBridgeRemaining = 0f;
        ResetPredictedLaunchPresentation();
        returnOffsetModel.Reset();
        returnVisualOffset = Vector2.zero;
        ResetVisualTransform();
    }

    public void PlayRicochetFxOnce(
        uint eventId,
        Vector2 collisionNormal,
        float incomingSpeed,
        byte materialCode,
        int receivingSlot,
        Vector2 impactPosition)
    {
        // Unlike the other event methods, a removed disc throws here instead of being ignored.
        if (removed || disc == null)
        {
            throw new InvalidOperationException("ricochet-presentation-disc-removed");
        }
        // HashSet.Add returns false for a repeated id, which makes the effect play once per event.
        if (!playedRicochetEventIds.Add(eventId))
        {
            return;
        }

        disc.PlayOnlineRicochetPresentation(
            collisionNormal,
            incomingSpeed,
            materialCode,
            impactPosition);
        // Logged on every first presentation, whether or not verbose network logging is on.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DISC_RICOCHET_PRESENTED slot=" + receivingSlot
            + " eventId=" + eventId
            + " entity=" + entityId
            + " impact=" + FormatVector(impactPosition)
            + " pfx=1 audio=1 exactOnce=1 stateSource=v13");
    }

    public void ApplyAuthoritativeTerminalState(Vector2 terminalPosition, Vector2 incomingVelocity)
    {
        if (removed || disc == null)
        {
            return;
        }
        // Starts the catch-hold timer that the next terminal sample in RenderAuthoritativeSample
        // reads and logs once.
        terminalMetricPending = true;
        terminalMetricStartedAt = UnityEngine.Time.unscaledTime;
        terminalMetricPosition = terminalPosition;
        // The disc is stopped at the terminal point and made non-pickable; its transient
        // presentation visuals are cleared.
        transform.position = new Vector3(terminalPosition.x, terminalPosition.y, DiscRenderZ);
        disc.velocity = Vector2.zero;
        disc.canBePickedUp = false;
        throwBridgeRemaining = 0f;
        ResetPredictedLaunchPresentation();
        ResetVisualTransform();
        disc.ClearOnlinePresentationVisuals();
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DISC_TERMINAL_STATE entity=" + entityId
                + " position=" + FormatVector(terminalPosition)
                + " incoming=" + FormatVector(incomingVelocity));
        }
    }

    public void PlayPickupFxOnce(
        uint eventId,
        Vector2 terminalPosition,
        int receivingSlot)
    {
        if (removed || disc == null)
        {
            return;
        }
        // Removed discs and repeated ids are both ignored silently. The catch sound plays at the
        // terminal position with Z 0.
        if (!playedPickupEventIds.Add(eventId))
        {
            return;
        }

        Singleton<AudioManager>.Instance.PlayOneShotAt(
            "event:/combat/catch",
            (Vector3)terminalPosition);
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DISC_PICKUP_PRESENTED slot=" + receivingSlot
            + " eventId=" + eventId
            + " entity=" + entityId
            + " terminal=" + FormatVector(terminalPosition)
            + " bridgeMs=0 exactOnce=1");
    }

    public bool HasPendingPickupPresentation => pickupPresentationPending;
    public int PendingPickupSubjectSlot => pendingPickupSubjectSlot;

    public bool PendingPickupDeadlineReached(float now)
    {
        // False whenever nothing is pending, whatever the time.
        return pickupPresentationPending && now >= pendingPickupDeadline;
    }

    // Registers the catch/clear with a bounded grace deadline instead of
    // animating immediately. The deadline is derived via
    // PlayableOnlinePickupPresentationPolicy.
    public bool QueuePickupPresentation(
        uint eventId,
        uint terminalServerTick,
        Vector2 terminalPosition,
        Vector2 incomingVelocity,
        int subjectSlot,
        double renderTick,
        double arrivalQuantumSeconds,
        float now)
    {
        // Refuses when the disc is removed, when another pickup is already pending (only one waits
        // at a time), or when the event has already played.
        if (removed || disc == null)
        {
            return false;
        }
        if (pickupPresentationPending)
        {
            return false;
        }
        if (playedPickupEventIds.Contains(eventId))
        {
            return false;
        }
        pickupPresentationPending = true;
        pendingPickupEventId = eventId;
        pendingPickupTerminal = terminalPosition;
        pendingPickupIncoming = incomingVelocity;
        pendingPickupSubjectSlot = subjectSlot;
        pendingPickupTerminalServerTick = terminalServerTick;
        // The deadline is absolute in the caller's clock. For example, now 10.0 with a 0.05 s
        // policy delay gives 10.05, which PendingPickupDeadlineReached compares against.
        float deadlineDelay = (float)PlayableOnlinePickupPresentationPolicy
            .CalculateDeadlineDelaySeconds(
                terminalServerTick,
                renderTick,
                arrivalQuantumSeconds);
        pendingPickupDeadline = now + deadlineDelay;
        // The disc stops being pickable as soon as the catch is queued, not only when it is
        // flushed.
        disc.canBePickedUp = false;
        return true;
    }

    // Cancels the pending catch and returns its subject slot (-1 if none).
    public int CancelPickupPresentation()
    {
        if (!pickupPresentationPending)
        {
            return -1;
        }
        // Only the flag and subject slot are cleared. The stored terminal data stays until the
        // next QueuePickupPresentation overwrites it.
        pickupPresentationPending = false;
        int subjectSlot = pendingPickupSubjectSlot;
        pendingPickupSubjectSlot = -1;
        return subjectSlot;
    }

    // Flushes the deferred presentation exactly once, applying the stored
    // terminal state and playing the pickup effect.
    public bool TryFlushPickupPresentation(int receivingSlot, string trigger)
    {
        if (!pickupPresentationPending)
        {
            return false;
        }
        // The flag is cleared first so a second call returns false. The method still returns true
        // when the disc has been removed, in which case both calls below do nothing.
        pickupPresentationPending = false;
        ApplyAuthoritativeTerminalState(
            pendingPickupTerminal,
            pendingPickupIncoming);
        PlayPickupFxOnce(
            pendingPickupEventId,
            pendingPickupTerminal,
            receivingSlot);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DISC_PICKUP_FLUSH entity=" + entityId
                + " eventId=" + pendingPickupEventId
                + " trigger=" + trigger
                + " terminalServerTick=" + pendingPickupTerminalServerTick);
        }
        return true;
    }

    public void ApplyOwnerDeath(int deadOwnerSlot)
    {
        // Acts only when the dead slot is this disc's current owner.
        if (removed || disc == null || ownerSlot != deadOwnerSlot)
        {
            return;
        }

        returnOffsetModel.Reset();
        returnVisualOffset = Vector2.zero;
        ResetVisualTransform();
        // A returning disc whose owner died is shown as free, and its animation and camera weight
        // are refreshed right away.
        if (disc.movement == Projectile.Movement.Returning)
        {
            disc.movement = Projectile.Movement.Free;
            ApplyDiscAnimation(Projectile.Movement.Free, disc.velocity);
        }
    }

    public void RenderAuthoritativeSample(
        uint tick,
        double renderServerTick,
        in PlayableOnlineDiscFrame from,
        in PlayableOnlineDiscFrame to,
        float metadataAlpha,
        in SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampledPose pose,
        byte ownerRetrieveCharge,
        bool ownerCausallyDead,
        bool historicalOwnerAvailable,
        Vector2 historicalOwnerPosition,
        bool currentOwnerAvailable,
        Vector2 currentOwnerPosition,
        float returnCorridorRadius,
        uint upcomingDiscontinuityEventId,
        float ticksUntilDiscontinuity)
    {
        // Ticks must not decrease and both frames must belong to this entity, otherwise it throws.
        // An equal tick re-renders the same snapshot at a new interpolation point.
        if (removed
            || disc == null
            || from.EntityId != entityId
            || to.EntityId != entityId
            || (hasPresentation && tick < lastTick))
        {
            throw new InvalidOperationException(
                "Playable disc puppet render ordering is invalid.");
        }
        // True only for the first sample or a higher tick; it gates the per-snapshot log so
        // re-renders are not logged again.
        bool newSample = !hasPresentation || tick > lastTick;
        lastTick = tick;
        // A sample after RenderAbsent or a terminal sample makes the puppet live again.
        readyForRemoval = false;

        Vector2 position = pose.Position;
        transform.position = new Vector3(position.x, position.y, DiscRenderZ);
        // LerpAngle takes the short way round: from 350 to 10 degrees at alpha 0.5 gives 0 (360),
        // not 180.
        transform.rotation = Quaternion.AngleAxis(
            Mathf.LerpAngle(from.RotationDegrees, to.RotationDegrees, metadataAlpha),
            Vector3.forward);
        Projectile.Movement movement = from.Movement;
        // Catch and projectile-death boundaries are jumps, so any return offset is dropped before
        // the model runs.
        bool discontinuousBoundary = pose.ExactBoundary
            && (pose.BoundaryKind == SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleKind.CatchBoundary
                || pose.BoundaryKind == SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleKind.ProjectileDeath);
        bool projectileDeathBoundary = pose.ExactBoundary
            && pose.BoundaryKind == SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleKind.ProjectileDeath;
        if (discontinuousBoundary)
        {
            returnOffsetModel.Reset();
            returnVisualOffset = Vector2.zero;
        }
        bool retrieving = movement == Projectile.Movement.Returning && !ownerCausallyDead;
        // The return counts as visible if the disc is within the corridor radius of, and has an
        // unobstructed cast to, either the historical or the current owner position.
        bool returnVisibleToOwner = retrieving && (
            (historicalOwnerAvailable
                && Vector2.Distance(position, historicalOwnerPosition) <= returnCorridorRadius
                && HasPresentedReturnLineOfSight(position, historicalOwnerPosition))
            || (currentOwnerAvailable
                && Vector2.Distance(position, currentOwnerPosition) <= returnCorridorRadius
                && HasPresentedReturnLineOfSight(position, currentOwnerPosition)));
        // How far the owner moved between the historical and current positions; zero unless both
        // are known.
        Vector2 ownerMotion = currentOwnerAvailable && historicalOwnerAvailable
            ? currentOwnerPosition - historicalOwnerPosition
            : Vector2.zero;
        // The model's requested offset is clipped against walls, and a discontinuous boundary
        // forces zero.
        returnVisualOffset = discontinuousBoundary
            ? Vector2.zero
            : ClipReturnOffsetAgainstStaticWalls(
                position,
                returnOffsetModel.Step(
                    retrieving,
                    returnVisibleToOwner,
                    currentOwnerAvailable && historicalOwnerAvailable,
                    ownerMotion,
                    Time.unscaledDeltaTime,
                    upcomingDiscontinuityEventId,
                    ticksUntilDiscontinuity));
        // The clipped offset is fed back so the model's state matches what is actually drawn.
        returnOffsetModel.ApplyPresentationConstraint(returnVisualOffset);
        // Diagnostic only: compares the drawn disc relative to the current owner with the sampled
        // disc relative to the historical owner.
        float ownerRelativeReturnGap = retrieving && currentOwnerAvailable && historicalOwnerAvailable
            ? Vector2.Distance(position + returnVisualOffset - currentOwnerPosition, position - historicalOwnerPosition)
            : 0f;
        Projectile.Movement displayed = movement;
        if (ownerCausallyDead && displayed == Projectile.Movement.Returning)
        {
            displayed = Projectile.Movement.Free;
        }
        // A terminal pose always shows Free, whatever the frame's movement.
        if (pose.Terminal)
        {
            displayed = Projectile.Movement.Free;
        }
        disc.movement = displayed;
        disc.velocity = pose.Velocity;
        // Pickup is allowed only while the pose is not terminal and the frame permits it.
        disc.canBePickedUp = !pose.Terminal && from.CanBePickedUp;
        ApplyVisualIdentityPresentation(from.IsGolden);
        ApplyOwnerPresentation(from.OwnerSlot);
        ApplyPowerupPresentation(from.DiscPowerup, from.IsMiniDisc);
        // After StopGrenadeCountdownPresentation, each sample keeps the countdown stopped instead
        // of attempting to start it.
        if (grenadeCountdownEnded)
        {
            disc.StopOnlineGrenadeCountdownPresentation();
        }
        else
        {
            TryBeginGrenadeCountdownPresentation(renderServerTick);
        }
        disc.ApplyOnlineElementTrailPresentation(
            from.PowerupTrailFlags,
            position,
            projectileDeathBoundary);
        RefreshAuthorityRendererAlpha();
        hasPresentation = true;

        // Since position is pose.Position, this compares the sampled pose with the disc drawn
        // after the return offset.
        float segmentError = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscMetrics.PositionError(
            pose.Position,
            position + returnVisualOffset);
        if (newSample && tick != 0 && NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DISC_RENDERED slot=" + localSlot
                + " snapshotTick=" + tick
                + " entity=" + entityId
                + " owner=" + from.OwnerSlot
                + " state=" + displayed
                + " position=" + FormatVector(position)
                + " velocity=" + FormatVector(pose.Velocity)
                + " returnOffset=" + FormatVector(returnVisualOffset)
                + " return_owner_relative_error_u=" + ownerRelativeReturnGap.ToString(
                    "F6",
                    CultureInfo.InvariantCulture)
                + (pose.ExactBoundary
                    ? " disc_segment_error_u=" + segmentError.ToString("F6", CultureInfo.InvariantCulture)
                    : string.Empty)
                + " segment=" + pose.LeftTick + "-" + pose.RightTick
                + " hermite=" + (pose.UsedHermite ? 1 : 0)
                + " fallback=" + (pose.HermiteFallback ? 1 : 0));
        }
        if (!movementInitialized || lastMovement != displayed)
        {
            movementInitialized = true;
            lastMovement = displayed;
        }
        // A terminal sample clears every offset, reports the catch metric once, clears visuals,
        // marks the puppet ready for removal, and returns before animation, retrieve and bridge
        // updates.
        if (pose.Terminal)
        {
            throwBridgeRemaining = 0f;
            ResetPredictedLaunchPresentation();
            ApplyCombinedVisualOffset(Vector3.zero);
            if (terminalMetricPending)
            {
                // Hold time runs from ApplyAuthoritativeTerminalState to this terminal sample; the
                // error compares the stored terminal point with where the disc is actually drawn.
                float hold = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscMetrics.ElapsedMilliseconds(
                    terminalMetricStartedAt,
                    UnityEngine.Time.unscaledTime);
                float error = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscMetrics.PositionError(
                    terminalMetricPosition,
                    RenderedDiscPosition());
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_DISC_CATCH_METRIC slot=" + localSlot
                    + " entity=" + entityId
                    + " catch_hold_ms=" + hold.ToString("F3", CultureInfo.InvariantCulture)
                    + " catch_terminal_error_u=" + error.ToString("F6", CultureInfo.InvariantCulture));
                terminalMetricPending = false;
            }
            disc.ClearOnlinePresentationVisuals();
            readyForRemoval = true;
            return;
        }
        // While a predicted launch waits, its origin follows the owner as current owner position
        // plus the recorded hand offset.
        if (currentOwnerAvailable
            && predictedLaunchOffsetModel.TryUpdatePendingOrigin(
                currentOwnerPosition + predictedLaunchHandOffset))
        {
            predictedLaunchPlayerPosition = currentOwnerPosition;
        }
        ApplyDiscAnimation(displayed, pose.Velocity);
        // Retrieve visuals show only while returning or controlled with a nonzero charge; the byte
        // charge is converted by the runtime.
        disc.ApplyOnlineRetrievePresentation(
            (displayed == Projectile.Movement.Returning
                || displayed == Projectile.Movement.Controlled)
            && ownerRetrieveCharge > 0,
            PlayableOnlineRuntime.DequantizeRetrieveCharge(ownerRetrieveCharge));

        // Applies the return offset with no bridge first. AdvanceThrowBridge may then replace it
        // with a bridged offset, and LateUpdate overrides both while a predicted launch is active.
        ApplyCombinedVisualOffset(Vector3.zero);
        AdvanceThrowBridge();
    }


    private Vector2 RenderedDiscPosition()
    {
        return visualTransform != null ? (Vector2)visualTransform.position : (Vector2)transform.position;
    }

    private void ApplyDiscAnimation(Projectile.Movement movement, Vector2 velocity)
    {
        disc.ApplyOnlinePresentationVisuals(movement, velocity);
        // Example: Free at speed 4 gives 0.75, Free at 12 gives 0.66, Dropped always gives 0.75.
        // The camera is told only when the value changes.
        float targetCameraInfluence =
            movement == Projectile.Movement.Dropped
            || (movement == Projectile.Movement.Free
                && velocity.magnitude < 10f)
                ? 0.75f
                : 0.66f;
        if (Singleton<Camera3D>.InstanceExists
            && !Mathf.Approximately(targetCameraInfluence, cameraInfluence))
        {
            cameraInfluence = targetCameraInfluence;
            Singleton<Camera3D>.Instance.SetCameraTargetInfluence(
                transform,
                cameraInfluence,
                0.10f);
        }
    }

    private void ApplyPowerupPresentation(PowerupType powerup, bool miniDisc)
    {
        if (disc == null)
        {
            return;
        }
        disc.ApplyOnlinePowerupPresentation(powerup, miniDisc);
    }

    private bool HasPresentedReturnLineOfSight(Vector2 from, Vector2 to)
    {
        Vector2 delta = to - from;
        float distance = delta.magnitude;
        // Coincident points count as visible; otherwise a circle of the disc radius is cast along
        // the segment.
        if (distance <= 0.0001f)
        {
            return true;
        }

        return !disc.CastBlockingObstacle(
            from,
            PresentationRadius(),
            delta / distance,
            distance);
    }

    /// <summary>
    /// Returns zero with no visual child or a negligible offset, and the full offset when the path
    /// is clear. A non-static obstacle cancels the offset entirely, while a static one shortens it
    /// to just before the hit: 0.5 units requested with a hit at 0.3 gives 0.299.
    /// </summary>
    private Vector2 ClipReturnOffsetAgainstStaticWalls(
        Vector2 authoritativePosition,
        Vector2 requestedOffset)
    {
        if (visualTransform == null || requestedOffset.sqrMagnitude <= 0.0000001f)
        {
            return Vector2.zero;
        }

        float requestedDistance = requestedOffset.magnitude;
        Vector2 direction = requestedOffset / requestedDistance;
        RaycastHit2D hit = disc.CastBlockingObstacle(
            authoritativePosition,
            PresentationRadius(),
            direction,
            requestedDistance);
        if (!hit)
        {
            return requestedOffset;
        }
        if (!IsConfirmedStaticObstacle(hit.collider))
        {
            return Vector2.zero;
        }

        float allowedDistance = Mathf.Max(0f, hit.distance - 0.001f);
        return direction * Mathf.Min(requestedDistance, allowedDistance);
    }

    private float PresentationRadius()
    {
        // The collider radius is scaled by the absolute X of the lossy scale; without a circle
        // collider the shared projectile radius is used.
        var circle = disc.GetComponent<CircleCollider2D>();
        if (circle != null)
        {
            return circle.radius * Mathf.Abs(circle.transform.lossyScale.x);
        }
        return Projectile.projectileColliderRadius;
    }

    private static bool IsConfirmedStaticObstacle(Collider2D collider)
    {
        // Anything under an InteractiveObstacle is not static. Otherwise a collider with no
        // rigidbody or a Static body counts as static.
        if (collider == null || collider.GetComponentInParent<InteractiveObstacle>() != null)
        {
            return false;
        }
        Rigidbody2D body = collider.attachedRigidbody;
        return body == null || body.bodyType == RigidbodyType2D.Static;
    }

    private void ApplyCombinedVisualOffset(Vector3 bridgeOffset)
    {
        if (visualTransform == null)
        {
            return;
        }
        Vector3 returnOffset = new Vector3(returnVisualOffset.x, returnVisualOffset.y, 0f);
        // Sets the world position of the visual child to its default point under the root plus the
        // return and bridge offsets, so repeated calls do not accumulate.
        visualTransform.position = transform.TransformPoint(visualDefaultLocalPosition)
            + returnOffset
            + bridgeOffset;
    }

    private void AdvanceThrowBridge()
    {
        // The predicted-launch offset is zeroed here and rebuilt by LateUpdate while the launch
        // model is active.
        predictedLaunchVisualOffset = Vector3.zero;
        if (visualTransform == null)
        {
            return;
        }
        if (predictedLaunchOffsetModel.Active)
        {
            return;
        }
        if (throwBridgeRemaining <= 0f)
        {
            return;
        }

        // Linear fade: with 0.07 s left of 0.14, strength is 0.5 and half the offset shows. The
        // time is subtracted after applying, so the first frame shows the full offset.
        float strength = throwBridgeRemaining / ThrowBridgeSeconds;
        ApplyCombinedVisualOffset(throwBridgeOffset * strength);
        throwBridgeRemaining -= Time.unscaledDeltaTime;
        if (throwBridgeRemaining <= 0f)
        {
            // The frame that runs out snaps the visual back to the return offset alone.
            ApplyCombinedVisualOffset(Vector3.zero);
        }
    }

    /// <summary>
    /// Runs after the sample only while a predicted launch is active. The first rendered point is
    /// captured as the server spawn position.
    /// </summary>
    private void LateUpdate()
    {
        if (removed || disc == null || visualTransform == null || !hasPresentation)
        {
            return;
        }
        if (!predictedLaunchOffsetModel.Active)
        {
            return;
        }
        Vector3 render = transform.TransformPoint(visualDefaultLocalPosition)
            + new Vector3(returnVisualOffset.x, returnVisualOffset.y, 0f);
        if (!predictedLaunchServerSpawnCaptured)
        {
            predictedLaunchServerSpawnPosition = new Vector2(render.x, render.y);
            predictedLaunchServerSpawnCaptured = true;
        }
        // The model advances by this frame's time only once the policy accepts the distance
        // between the current render and the captured spawn; until then it is stepped with zero
        // elapsed time.
        float elapsedSeconds = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscCuePolicy
            .ShouldBeginDeferredCueHandoff(render, predictedLaunchServerSpawnPosition)
                ? Time.unscaledDeltaTime
                : 0f;
        Vector2 offset = predictedLaunchOffsetModel.Step(render, elapsedSeconds);
        predictedLaunchVisualOffset = new Vector3(offset.x, offset.y, 0f);
        ApplyCombinedVisualOffset(predictedLaunchVisualOffset);
        // The launch diagnostic is emitted once per predicted launch; the flag is cleared even
        // when verbose logging is off.
        if (!predictedLaunchDiagnosticPending)
        {
            return;
        }

        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] DISC_LAUNCH_DIAG predictedPlayerPos="
                + FormatVector(predictedLaunchPlayerPosition)
                + " serverSpawnPos=" + FormatVector(predictedLaunchServerSpawnPosition)
                + " discFirstRenderedPos=" + FormatVector(RenderedDiscPosition())
                + " offsetApplied=" + FormatVector(predictedLaunchVisualOffset));
        }
        predictedLaunchDiagnosticPending = false;
    }

    private void ResetVisualTransform()
    {
        if (visualTransform != null)
        {
            visualTransform.localPosition = visualDefaultLocalPosition;
        }
    }

    /// <summary>
    /// Only marks the puppet; a later sample clears the mark, and actual removal is the caller's
    /// call to RemoveFromPresentation.
    /// </summary>
    public void RenderAbsent()
    {
        if (removed)
        {
            return;
        }
        readyForRemoval = true;
    }

    public void RemoveFromPresentation()
    {
        if (removed)
        {
            return;
        }

        // Repeat calls return early. The flag stays set while the object sits in the pool, until
        // Initialize clears it on reuse.
        removed = true;
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.RemoveCameraTarget(
                transform,
                1.5f);
        }
        if (disc != null)
        {
            disc.ClearOnlinePresentationVisuals();
        }
        throwBridgeRemaining = 0f;
        ResetPredictedLaunchPresentation();
        returnOffsetModel.Reset();
        returnVisualOffset = Vector2.zero;
        ResetVisualTransform();
        // Opacity is restored so a reused instance does not start hidden from a pending handoff.
        authorityBlendAlpha = 1f;
        RefreshAuthorityRendererAlpha();
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_DISC_PUPPET_REMOVED entity=" + entityId
                + " lastTick=" + lastTick);
        }
        // Deactivated before pooling so a parked instance neither renders nor runs LateUpdate.
        gameObject.SetActive(false);
        if (Pool.Count < PoolCapacity)
        {
            Pool.Push(this);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private static string FormatVector(Vector2 value)
    {
        // Invariant culture with three decimals: (1.23456, -2) becomes "1.235,-2.000".
        return value.x.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            + "," + value.y.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    }
}
