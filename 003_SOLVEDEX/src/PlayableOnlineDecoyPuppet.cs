/*
 * Mirrors one remote decoy from authoritative snapshots as a visual-only object. Create or
 * CreateForReplay instantiates the prefab, and Initialize turns off the decoy's own behaviours,
 * colliders and physics bodies, leaving only animation and cosmetic VFX. Render then blends each
 * pair of snapshot frames into the transform, state flags, facial expressions and animator
 * parameters. The two Update…Presentation methods drive local-only effects from the rendered
 * position: the out-of-bounds warning and the debris sweep. After RemoveFromPresentation, Render
 * throws and the other updates return early; RebindForReplay clears that flag and the per-entity
 * history so a replay can reuse the instance.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Recompenses;
using UnityEngine;

/// <summary>
/// A presentation-only remote avatar. It owns none of Decoy's input,
/// collision, powerup, stun, death, or cell behavior.
/// </summary>
public sealed class PlayableOnlineDecoyPuppet : MonoBehaviour
{
    private Decoy decoy;
    private uint entityId;
    private int ownerSlot;
    /// <summary>
    /// Together with hasPresentation, this lets Render reject a tick that goes backwards, but only
    /// after the first frame has been shown.
    /// </summary>
    private uint lastTick;
    private bool hasPresentation;
    private bool removed;
    private bool outOfBoundsWarningActive;
    private float outOfBoundsWarningDuration;
    private float outOfBoundsWarningTimer;
    private Vector2 debrisSweepPosition;
    /// <summary>
    /// This tick cursor is passed by ref to ConsumeWholeTicks and is zeroed whenever the sweep is
    /// not running.
    /// </summary>
    private double debrisSweepTickCursor;
    /// <summary>
    /// Passed by ref into ObserveSlimeWindow, which reads and updates it every Render.
    /// </summary>
    private double lastIceContactServerTick;
    /// <summary>
    /// Because this is static, the cell-presentation warning is logged at most once across every
    /// decoy puppet in the process.
    /// </summary>
    private static bool cellPresentationFailureReported;

    public bool PresentationHidden =>
        decoy != null && decoy.IsHidden;
    public int OwnerSlot => ownerSlot;

    public static PlayableOnlineDecoyPuppet Create(
        Decoy prefab,
        in PlayableOnlineSnapshotDecoyWireV14 frame,
        Player owner)
    {
        // Rejects entity id 0 and any frame whose owner slot does not match the owner's playerID.
        if (prefab == null || owner == null || frame.EntityId == 0 ||
            frame.OwnerSlot != owner.playerID)
        {
            throw new InvalidOperationException(
                "online-decoy-puppet-create-invalid");
        }

        // The decoy spawns at the snapshot position at Actor.zPos depth, rotated about the z axis.
        Decoy target = UnityEngine.Object.Instantiate(
            prefab,
            new Vector3(frame.Position.x, frame.Position.y,
                        Actor.zPos),
            Quaternion.AngleAxis(frame.RotationDegrees, Vector3.forward));
        target.name = "PlayableOnlineDecoyPuppet-" + frame.EntityId;
        target.ConfigureOnlinePresentation(
            owner,
            frame.HeldDiscCount,
            (PowerupType)frame.ActivePowerup);
        // The puppet sits on the decoy's own GameObject, so the disable loop in Initialize must
        // skip it by reference.
        PlayableOnlineDecoyPuppet component =
            target.gameObject.AddComponent<PlayableOnlineDecoyPuppet>();
        component.Initialize(target, frame.EntityId, frame.OwnerSlot);
        return component;
    }

    public static PlayableOnlineDecoyPuppet CreateForReplay(
        Decoy prefab,
        in PlayableOnlineSnapshotDecoyWireV14 frame,
        Player owner)
    {
        if (prefab == null || owner == null || frame.EntityId == 0 ||
            frame.OwnerSlot != owner.playerID)
        {
            throw new InvalidOperationException("replay-decoy-invalid");
        }
        // The replay instance starts at the prefab's default pose; later Render calls set its
        // position.
        Decoy target = UnityEngine.Object.Instantiate(prefab);
        target.ConfigureOnlinePresentation(
            owner,
            frame.HeldDiscCount,
            (PowerupType)frame.ActivePowerup);
        PlayableOnlineDecoyPuppet component =
            target.gameObject.AddComponent<PlayableOnlineDecoyPuppet>();
        // The replay flag skips the camera target, the spawn sound and the spawn VFX.
        component.Initialize(
            target,
            frame.EntityId,
            frame.OwnerSlot,
            replay: true);
        return component;
    }
    /// <summary>
    /// Ownership is fixed for the puppet's lifetime. Clearing hasPresentation and lastTick lets the
    /// next Render accept any tick, even one lower than before.
    /// </summary>
    public void RebindForReplay(
        in PlayableOnlineSnapshotDecoyWireV14 frame)
    {
        if (frame.OwnerSlot != ownerSlot)
            throw new InvalidOperationException("replay-decoy-owner");
        entityId = frame.EntityId;
        lastTick = 0;
        hasPresentation = false;
        removed = false;
        outOfBoundsWarningActive = false;
        debrisSweepTickCursor = 0;
        lastIceContactServerTick = 0;
        decoy.character.Reset();
    }

    private void Initialize(
        Decoy target,
        uint targetEntityId,
        int targetOwnerSlot,
        bool replay = false)
    {
        decoy = target;
        entityId = targetEntityId;
        ownerSlot = targetOwnerSlot;
        // Coroutines are stopped first because disabling a MonoBehaviour does not stop coroutines
        // it already started.
        decoy.StopAllCoroutines();
        // Every MonoBehaviour on the decoy is disabled except this puppet and the cosmetic VFX
        // holder, so none of Decoy's gameplay logic runs.
        MonoBehaviour[] behaviours = decoy.GetComponents<MonoBehaviour>();
        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] != this &&
                !(behaviours[i] is PorteurDeVfxCosmetiques))
            {
                behaviours[i].enabled = false;
            }
        }

        // The true argument also reaches inactive children, so colliders and bodies stay off even
        // if they are enabled later.
        Collider2D[] colliders = decoy.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
            colliders[i].enabled = false;
        Rigidbody2D[] bodies = decoy.GetComponentsInChildren<Rigidbody2D>(true);
        for (int i = 0; i < bodies.Length; i++)
            bodies[i].simulated = false;
        // The character and its animator are required. The animator is forced on and set to
        // AlwaysAnimate so it keeps updating while offscreen.
        if (decoy.character == null || decoy.character.anim == null)
            throw new InvalidOperationException("online-decoy-character-missing");
        decoy.character.anim.enabled = true;
        decoy.character.anim.cullingMode =
            AnimatorCullingMode.AlwaysAnimate;
        if (!replay && Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.AddCameraTarget(
                transform, 1f, 1f);
        }
        if (!replay)
        {
            Singleton<AudioManager>.Instance.PlayOneShotAttached(
                "event:/powerups/decoy_spawn", gameObject);
        }
        // The cosmetic spawn event is tried first. The default DecoyPuff plays only when Evenement
        // returns false and a ParticleManager exists.
        if (!replay &&
            !VfxCosmetiques.Evenement(
                EvenementVfx.LeurreNaissance, decoy, transform.position) &&
            Singleton<ParticleManager>.InstanceExists)
        {
            Singleton<ParticleManager>.Instance.PlayPFX(
                PFXType.DecoyPuff,
                transform.position,
                decoy.character.Color);
        }
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DECOY_PUPPET_READY entity=" + entityId +
                      " owner=" + ownerSlot +
                      " collidersDisabled=" + colliders.Length +
                      " bodiesDisabled=" + bodies.Length);
        }
    }

    public void Render(
        uint tick,
        uint fromServerTick,
        uint toServerTick,
        in PlayableOnlineSnapshotDecoyWireV14 from,
        in PlayableOnlineSnapshotDecoyWireV14 to,
        float alpha)
    {
        // An equal tick is allowed, so the same tick can be rendered more than once; only a lower
        // tick throws.
        if (removed || decoy == null ||
            from.EntityId != entityId || to.EntityId != entityId ||
            from.OwnerSlot != ownerSlot || to.OwnerSlot != ownerSlot ||
            (hasPresentation && tick < lastTick))
        {
            throw new InvalidOperationException(
                "online-decoy-puppet-render-invalid");
        }

        // A remote decoy is intrinsically behind the local visible edge. Its
        // elapsed cadence comes from its own recent authoritative motion.
        uint remoteFrameTicks = toServerTick > fromServerTick
            ? toServerTick - fromServerTick
            : 0;
        // Assumes 60 ticks per second, with a floor of one tick. For example, frames 100→103 give
        // 3 ticks, or 0.05 s; if toServerTick is not later than fromServerTick, the span is 0
        // ticks and the time is 1/60 s.
        float remoteFrameSeconds = Mathf.Max(
            1f / 60f,
            remoteFrameTicks / 60f);
        // The allowed jump is the faster of the two speeds times the span, plus 2, clamped to
        // 8..32. For example, speed 30 over 0.05 s gives 3.5, clamped up to 8; speed 200 over 0.1
        // s gives 22.
        float maximumDisplacement = Mathf.Clamp(
            Mathf.Max(from.Velocity.magnitude, to.Velocity.magnitude) *
            remoteFrameSeconds + 2f,
            8f,
            32f);
        // When the actor state changes or the jump is too large, interpolation drops to 0. The
        // decoy then snaps to the from frame instead of sliding across a teleport.
        bool continuous =
            from.ActorState == to.ActorState &&
            Vector2.Distance(from.Position, to.Position) <= maximumDisplacement;
        float interpolation = continuous ? alpha : 0f;
        Vector2 position = Vector2.Lerp(from.Position, to.Position, interpolation);
        transform.position = new Vector3(position.x, position.y, Actor.zPos);
        transform.rotation = Quaternion.AngleAxis(
            Mathf.LerpAngle(
                from.RotationDegrees,
                to.RotationDegrees,
                interpolation),
            Vector3.forward);
        decoy.velocity = continuous
            ? Vector2.Lerp(from.Velocity, to.Velocity, interpolation)
            : from.Velocity;

        // All discrete state below comes from the from frame, not to. remoteDecoyDied is true only
        // on the render where the state first becomes Falling.
        Actor.ActorState previousActorState = decoy.actorState;
        Actor.ActorState nextActorState = (Actor.ActorState)from.ActorState;
        bool remoteDecoyDied =
            nextActorState == Actor.ActorState.Falling &&
            previousActorState != Actor.ActorState.Falling;
        decoy.actorState = nextActorState;
        bool previousDash = decoy.IsDashing;
        // Flag bits: 1 dashing, 2 stunned, 4 visible, 8 shielded, 16 hidden. Each edge check
        // compares against the value already on the decoy, so the trail and expressions fire once
        // per rising edge.
        bool dashing = (from.Flags & 1) != 0;
        bool dashStarting = dashing && !previousDash;
        decoy.IsDashing = dashing;
        if (dashStarting)
        {
            if (decoy.dashTrail != null) decoy.dashTrail.Play();
            decoy.ApplyOnlineFacialExpression(FacialExpression.aggressive);
        }
        bool previousStunned = decoy.IsStunned;
        bool stunned = (from.Flags & 2) != 0;
        bool stunBegan = stunned && !previousStunned;
        decoy.IsStunned = stunned;
        if (stunBegan)
            decoy.ApplyOnlineFacialExpression(FacialExpression.hurt);
        decoy.IsHidden =
            (from.Flags & 16) != 0;
        decoy.IsShielded =
            (from.Flags & 8) != 0;
        decoy.activePowerup = (PowerupType)from.ActivePowerup;
        int previousDiscCount = decoy.HasDiscs;
        // Pickup effects play only when the held count rises; a drop simply overwrites the count.
        if (from.HeldDiscCount > previousDiscCount)
        {
            decoy.ApplyOnlineDiscPickupPresentation(
                previousDiscCount, from.HeldDiscCount);
        }
        decoy.HasDiscs = from.HeldDiscCount;
        if (decoy.moveFasterPFX != null)
        {
            // The speed-boost particles show only while the decoy is alive and holds the
            // MoveFaster powerup.
            decoy.moveFasterPFX.gameObject.SetActive(
                decoy.actorState == Actor.ActorState.Alive &&
                EnumExt.HasPowerup(
                    decoy.activePowerup, PowerupType.MoveFaster));
        }
        decoy.character.IsVisible =
            (from.Flags & 4) != 0;
        // Speed is divided by 11 and capped at 2; for example, 5.5 gives 0.5 and 30 gives 2.
        decoy.character.anim.SetFloat(
            "MoveSpeed",
            Mathf.Min(decoy.velocity.magnitude / 11f, 2f));
        decoy.character.anim.SetBool(
            "IsFalling", decoy.actorState == Actor.ActorState.Falling);
        if (remoteDecoyDied)
            decoy.ApplyOnlineFacialExpression(FacialExpression.panic);

        // A failure in cell consumption is caught here, so it never escapes Render and the tick
        // bookkeeping below still runs. Exceptions thrown earlier in Render still propagate.
        try
        {
            bool liveFightActive = decoy.actorState == Actor.ActorState.Alive;
            bool slimeWindow =
                OnlineWorldPresentationPolicy.ObserveSlimeWindow(
                    ref lastIceContactServerTick,
                    liveFightActive &&
                    PlayableOnlinePuppet.IsPresentationPositionOnIce(position),
                    fromServerTick,
                    remoteFrameTicks,
                    interpolation);
            // The wet-floor window needs a living decoy that is not dashing, checked at the
            // interpolated position.
            bool wetWindow = liveFightActive && !dashing &&
                PlayableOnlinePuppet.
                    IsPresentationPositionOnWetFloor(position);
            // Consumption runs only when the policy approves and a CellManager exists; it is
            // applied at the interpolated position.
            if (CellManager.ShouldConsumeOnlineFirePresentationCell(
                    liveFightActive,
                    false,
                    slimeWindow,
                    dashing,
                    wetWindow,
                    false,
                    false) &&
                Singleton<CellManager>.InstanceExists)
            {
                Singleton<CellManager>.Instance
                    .ApplyOnlinePresentationCellConsumption(
                        position, true, false);
            }
        }
        catch (Exception exception)
        {
            if (!cellPresentationFailureReported)
            {
                cellPresentationFailureReported = true;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_DECOY_CELL_PRESENTATION_SKIPPED reason=" +
                    exception.GetType().Name);
            }
        }

        // These are written last, so a throw earlier in Render leaves the tick history unchanged.
        hasPresentation = true;
        lastTick = tick;
    }
    /// <summary>
    /// Decoy's visible warning is a local presentation accumulator over the
    /// decoy's own render position.
    /// </summary>
    public void UpdateOutOfBoundsWarningPresentation(bool playing)
    {
        // Returns quietly when the puppet is removed or the warning arrow is missing.
        if (removed || decoy == null || decoy.character == null ||
            decoy.outOfBoundsArrow == null)
        {
            return;
        }

        LevelManager levelManager = Singleton<LevelManager>.InstanceExists
            ? Singleton<LevelManager>.Instance
            : null;
        bool liveFightActive = decoy.actorState == Actor.ActorState.Alive;
        // When play stops, there is no level manager, or the decoy is not alive, any running
        // warning is torn down.
        if (!playing || levelManager == null || !liveFightActive)
        {
            if (outOfBoundsWarningActive)
                StopOutOfBoundsWarningPresentation();
            return;
        }

        // Leaving bounds starts a countdown of 3 s, or 3.75 s while the boundary shrinks.
        // Returning in bounds stops it at once.
        if (!levelManager.IsInBounds(transform.position))
        {
            if (!outOfBoundsWarningActive)
            {
                outOfBoundsWarningActive = true;
                outOfBoundsWarningDuration =
                    levelManager.isLevelBoundaryShrinking ? 3.75f : 3f;
                outOfBoundsWarningTimer = outOfBoundsWarningDuration;
            }
        }
        else if (outOfBoundsWarningActive)
        {
            StopOutOfBoundsWarningPresentation();
            return;
        }

        // Once the timer reaches 0, the warning stays active but frozen until the decoy returns in
        // bounds or stops living.
        if (!outOfBoundsWarningActive || outOfBoundsWarningTimer <= 0f)
            return;
        // Progress is the eased fraction of time elapsed, taken before this frame's decrement.
        float progress = Easing.EaseIn(
            1f - outOfBoundsWarningTimer / outOfBoundsWarningDuration);
        outOfBoundsWarningTimer -= Time.deltaTime;
        // No danger effect shows for the first 20% of the countdown. With 3 s, the warning appears
        // once the timer falls to 2.4 s or below, which is about 0.6 s after leaving bounds.
        if (outOfBoundsWarningTimer <= outOfBoundsWarningDuration * 0.8f)
        {
            decoy.ApplyOnlineOutOfBoundsWarning(
                progress,
                outOfBoundsWarningDuration,
                outOfBoundsWarningTimer);
        }
        else
        {
            decoy.character.DangerEffect = 0f;
        }
    }

    private void StopOutOfBoundsWarningPresentation()
    {
        outOfBoundsWarningActive = false;
        outOfBoundsWarningTimer = 0f;
        decoy.ApplyOnlineOutOfBoundsWarningStop();
    }

    /// <summary>
    /// Clears only visible debris on the local viewer's floor from this
    /// remote decoy's own render-position path.
    /// </summary>
    public void UpdateDebrisSweepPresentation(
        bool playing,
        double renderServerTick)
    {
        if (removed || decoy == null)
            return;
        // Zeroing the cursor makes the next ConsumeWholeTicks report a reset once sweeping
        // resumes.
        if (!playing || decoy.actorState != Actor.ActorState.Alive)
        {
            debrisSweepTickCursor = 0;
            return;
        }

        Vector2 observedPosition = transform.position;
        bool cursorReset;
        int ticks = OnlineWorldPresentationPolicy.ConsumeWholeTicks(
            ref debrisSweepTickCursor, renderServerTick, out cursorReset);
        // On a reset, only the baseline position is set and nothing is swept this call.
        if (cursorReset)
        {
            debrisSweepPosition = observedPosition;
            return;
        }
        if (ticks <= 0)
            return;

        // Movement since the baseline is split into one segment per tick. For example, 3 ticks
        // moving (3,0) give segments 0→1, 1→2 and 2→3; the third argument is the displacement
        // divided by the span in seconds, 3/(3/60) = 60.
        Vector2 displacement = observedPosition - debrisSweepPosition;
        if (OnlineWorldPresentationPolicy.IsSweepableDisplacement(
                displacement, ticks))
        {
            Vector2 displacementPerTick = displacement / (ticks / 60f);
            for (int elapsedTick = 0; elapsedTick < ticks; ++elapsedTick)
            {
                decoy.ApplyOnlineDebrisSweepPresentation(
                    debrisSweepPosition +
                        displacement * (elapsedTick / (float)ticks),
                    debrisSweepPosition +
                        displacement * ((elapsedTick + 1) / (float)ticks),
                    displacementPerTick);
            }
        }
        // The baseline always moves to the current position, so a rejected jump is not carried
        // into the next sweep.
        debrisSweepPosition = observedPosition;
    }

    public void RemoveFromPresentation(bool playDepartureFx)
    {
        // Repeat calls are no-ops. The removed flag also makes Render throw and the other updates
        // return.
        if (removed) return;
        removed = true;
        if (playDepartureFx && decoy != null && decoy.character != null)
        {
            Singleton<AudioManager>.Instance.PlayOneShotAt(
                "event:/powerups/decoy_die", transform.position);
            if (!VfxCosmetiques.Evenement(
                    EvenementVfx.LeurreMort, decoy, transform.position) &&
                Singleton<ParticleManager>.InstanceExists)
            {
                Singleton<ParticleManager>.Instance.PlayPFX(
                    PFXType.DecoyPuff,
                    transform.position,
                    decoy.character.Color);
            }
        }
        // The camera target is removed whether or not departure FX played.
        if (Singleton<Camera3D>.InstanceExists)
            Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
        // Cosmetic attachments are handed back before destruction. If that fails, the warning is
        // logged and the object is still destroyed.
        PorteurDeVfxCosmetiques attachments =
            GetComponent<PorteurDeVfxCosmetiques>();
        if (attachments != null)
        {
            try { attachments.RendreTout(); }
            catch (Exception exception)
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DECOY_VFX_RETURN_SKIPPED reason=" + exception.GetType().Name);
            }
        }
        Destroy(gameObject);
    }
}
