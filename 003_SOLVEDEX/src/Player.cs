/*
 * Drives one player's character on top of the Actor base. It turns input into movement, dashing,
 * aiming, throwing, melee and disc retrieval, and it tracks held discs, discs owed by respawn,
 * mini discs and the golden disc. It applies collected powerups, keeping at most three in
 * powerupHistory. Unity callbacks (Start, Update, FixedUpdate and the trigger and collision
 * handlers) feed state changes; Init resets colliders, timers, UI and powers for each spawn, and
 * SpawnIn or Go then unlock movement. Team revives link a dead player to living teammates through
 * per-step contributor sets and a generation-checked reservation of one RescueSpecialist bonus.
 * Die settles kill credit, statistics, golden disc fallout and respawns, while the ApplyOnline and
 * PlayOnline methods replay server-reported state, mostly as visuals, and the Capture methods pack
 * disguise and timer state into small ranges.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.Echauffement;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Net.Contracts;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Refonte.Hermes;

public class Player : Actor
{
    public float CounterchargeRemaining
    {
        get { return 0f; }
    }

    public bool RescueSpentThisRound
    {
        get { return false; }
    }

    public bool DecoySpentThisRound
    {
        get { return false; }
    }

    // 0.0..1.0 : progression du chronomètre Lever d'un clone au sol.
    public float ReviveProgressNormalized
    {
        get
        {
            if (actorState != ActorState.Dead)
            {
                return 0f;
            }
            // Example: a reviveTimer of 1.5 with a reviveDuration of 3 gives 0.5. The clamp holds
            // the value at 1 when the timer has passed the duration in the step before FixedUpdate
            // calls Revive.
            return Mathf.Clamp01(reviveTimer / reviveDuration);
        }
    }

    public bool PresentedRescueSpent
    {
        get { return false; }
    }

    public bool PresentedDecoySpent
    {
        get { return false; }
    }

    /// <summary>
    /// Bumped by InvalidateRescueCharge whenever this player's RescueSpecialist charge is newly
    /// granted, spent, evicted or cleared. A corpse keeps the value it saw when reserving, so a
    /// later mismatch marks that reservation as stale.
    /// </summary>
    private ulong rescueChargeGeneration;
    /// <summary>
    /// Copy of the reserved rescuer's rescueChargeGeneration, taken when this corpse reserved that
    /// rescuer. HasReservedRescueCharge compares against it.
    /// </summary>
    private ulong reservedRescueGeneration;
    /// <summary>
    /// Used when this player is the rescuer: the dead player whose revive currently holds this
    /// player's specialist bonus. A specialist backs at most one corpse at a time.
    /// </summary>
    private Player reservedRescueCorpse;
    /// <summary>
    /// Used when this player is the corpse: the living specialist whose bonus this revive has
    /// reserved. The pairing holds only while reservedRescuer.reservedRescueCorpse == this, and
    /// clearing either side breaks it.
    /// </summary>
    private Player reservedRescuer;
    /// <summary>
    /// Time.fixedTime of the physics step whose rescuers are in rescueContributors. The value -1
    /// never matches a real time, so the first AddReviveTime always opens a new step.
    /// </summary>
    private float rescueStep = -1f;
    /// <summary>
    /// The step in which the current reservation was first made. A takeover by a lower playerID is
    /// allowed only during that same step.
    /// </summary>
    private float rescueReservationStep = -1f;
    /// <summary>
    /// Rescuers already counted in the current step, so a teammate whose trigger fires several
    /// times in one step adds revive time once.
    /// </summary>
    private readonly HashSet<Player> rescueContributors = new HashSet<Player>();
    /// <summary>
    /// Limits the specialist bonus to one payout per physics step, whichever rescuer's call
    /// triggers it.
    /// </summary>
    private bool rescueBonusAddedThisStep;

    /// <summary>
    /// Per-player counter behind AllocatePowerupDiscOrder; with pre-increment the first value
    /// handed out is 1, and 0 is never issued.
    /// </summary>
    private uint reworkDiscSequence;

    public uint AllocatePowerupDiscOrder()
    {
        return ++reworkDiscSequence;
    }

    /// <summary>
    /// Returns the explicit aim as a unit vector. It fails when aim is not explicit or when the
    /// squared length is at most 0.0001, which is a stick length of 0.01.
    /// </summary>
    public bool TryGetPowerupAim(out Vector2 direction)
    {
        direction = inputAim;
        if (!inputAimIsExplicit || direction.sqrMagnitude <= 0.0001f)
        {
            return false;
        }
        direction.Normalize();
        return true;
    }

    /// <summary>
    /// Steering for a controlled disc. Explicit aim wins. Otherwise the move input is used, but
    /// only when aim is not explicit, so an explicit aim inside the dead zone gives zero rather
    /// than falling back to movement.
    /// </summary>
    public bool TryGetControlledDiscSteering(out Vector2 direction)
    {
        Vector2 aimDirection;
        if (TryGetPowerupAim(out aimDirection))
        {
            direction = aimDirection;
            return true;
        }
        direction = inputMove;
        if (inputAimIsExplicit || direction.sqrMagnitude <= 0.0001f)
        {
            direction = Vector2.zero;
            return false;
        }
        direction.Normalize();
        return true;
    }

    /// <summary>
    /// Shrinks the clearance probe so that a destination merely touching an obstacle still counts
    /// as free. It is also the smallest radius the probe can have.
    /// </summary>
    private const float TeleportClearanceSkin = 0.02f;
    /// <summary>
    /// Reused result buffer for the clearance test. Only whether any hit exists matters, so four
    /// slots are enough.
    /// </summary>
    private readonly Collider2D[] teleportClearanceHits = new Collider2D[4];

    /// <summary>
    /// Cached original poses of the melee collider and both melee trails, so ApplyWideSlashScale
    /// always scales from the unmodified transform.
    /// </summary>
    private Player.MeleeTransformBasis wideSlashCollision;
    private Player.MeleeTransformBasis wideSlashRight;
    private Player.MeleeTransformBasis wideSlashLeft;

    /// <summary>
    /// A disc is a valid teleport target unless it is a phase disc lying where the player's body
    /// would overlap an obstacle. Phase discs are the only ones checked for clearance.
    /// </summary>
    public bool IsTeleportDestinationAdmissible(Disc candidate)
    {
        return candidate != null
            && (!candidate.IsPhaseDisc
                || PlayerVolumeFitsAt((Vector2)candidate.transform.position));
    }

    /// <summary>
    /// Tests a circle slightly smaller than the player's physics collider against the obstacle
    /// layer at the destination. Example: a physicsColliderRadius of 0.5 gives a probe of 0.48, and
    /// any radius below 0.04 is floored at 0.02. The query runs in this object's own 2D physics
    /// scene.
    /// </summary>
    public bool PlayerVolumeFitsAt(Vector2 destination)
    {
        float radius = Mathf.Max(
            physicsColliderRadius - TeleportClearanceSkin,
            TeleportClearanceSkin);
        // Infinite depth bounds, so obstacles at any Z count.
        ContactFilter2D filter = PortPhysics2D.CreateLegacyFilter(
            (int)obstacleLayer,
            float.NegativeInfinity,
            float.PositiveInfinity);
        Collider2D[] hits = teleportClearanceHits;
        // True only when no obstacle collider overlaps the probe.
        return gameObject.scene
            .GetPhysicsScene2D()
            .OverlapCircle(destination, radius, filter, hits) == 0;
    }

    /// <summary>
    /// Chooses which of this player's thrown discs a teleport would go to. Dead players and players
    /// without TeleportDisc get none. A candidate must be owned, active, not squished, not over a
    /// hazard and admissible. Among the candidates, the one best in line with the aim is preferred,
    /// and PowerupReworkRules.PreferTeleport settles the comparison using the score, the squared
    /// distance and an order number.
    /// </summary>
    public bool TrySelectTeleportDisc(out Disc selected)
    {
        selected = null;
        if (actorState == ActorState.Dead || !EnumExt.HasPowerup(activePowerup, PowerupType.TeleportDisc))
        {
            return false;
        }

        Vector2 aim;
        if (!TryGetPowerupAim(out aim))
        {
            // Without explicit aim the facing direction is used, so a dash without aiming picks
            // the disc ahead.
            aim = transform.up;
        }

        // Starts below the lowest possible dot product (-1), so any real score can beat it.
        float bestScore = -2.0f;
        float bestDistance = float.MaxValue;
        uint bestOrder = uint.MaxValue;
        for (int i = 0; i < thrownDiscs.Count; i++)
        {
            Disc candidate = thrownDiscs[i];
            if (candidate == null || candidate.DiscOwner != this
                || !candidate.gameObject.activeInHierarchy
                || candidate.movement == Disc.Movement.Squished
                || IsPositionOverHazard((Vector2)candidate.transform.position)
                || !IsTeleportDestinationAdmissible(candidate))
            {
                continue;
            }
            Vector2 offset = (Vector2)(candidate.transform.position - transform.position);
            float distance = offset.sqrMagnitude;
            // Dot product of the aim and the direction to the disc, from 1 (straight ahead) to -1
            // (behind). A disc right under the player gets -1. Example: with aim up and a disc
            // up-right at 45 degrees, the score is about 0.71. The distance here is squared.
            float score = distance > 0.0001f ? Vector2.Dot(aim, offset.normalized) : -1.0f;
            // Uses the disc id from the online runtime, and falls back to the disc's local spawn
            // order when that returns 0.
            uint order = PlayableOnlineRuntime.GetPowerupReworkDiscId(candidate);
            if (order == 0u)
            {
                order = candidate.PowerupSpawnOrder;
            }
            // The first eligible candidate is taken unconditionally. Later ones replace it only
            // when PreferTeleport ranks them above the current best.
            if (selected == null
                || PowerupReworkRules.PreferTeleport(
                    score, distance, order, bestScore, bestDistance, bestOrder))
            {
                selected = candidate;
                bestScore = score;
                bestDistance = distance;
                bestOrder = order;
            }
        }
        return selected != null;
    }

    /// <summary>
    /// Removes the one-use powers OverdriveDisc and PhaseDisc from both activePowerup and
    /// powerupHistory, but only those present in the launched mask. ThrowDisc passes None for
    /// golden disc throws, so those throws keep these powers.
    /// </summary>
    private void ConsumeOneShotPowersAfterThrow(PowerupType launchedPowers)
    {
        // Mask of just the one-shot bits that the launch carried.
        PowerupType oneShotMask = launchedPowers
            & (PowerupType.OverdriveDisc | PowerupType.PhaseDisc);
        activePowerup &= ~oneShotMask;
        if (EnumExt.HasPowerup(oneShotMask, PowerupType.OverdriveDisc))
        {
            powerupHistory.Remove(PowerupType.OverdriveDisc);
        }
        if (EnumExt.HasPowerup(oneShotMask, PowerupType.PhaseDisc))
        {
            powerupHistory.Remove(PowerupType.PhaseDisc);
        }
    }

    /// <summary>
    /// Conditions for pulling an overdrive disc straight back to the hand. The player must be alive
    /// and free to act, and must hold fewer than two discs counting pendingDiscs. The disc must
    /// belong to this player, be active, not squished, full size, not golden, and carry
    /// OverdriveDisc.
    /// </summary>
    public bool CanInstantRecallOverdrive(Disc disc)
    {
        return actorState == ActorState.Alive
            && !IsFrozen && !IsStunned && !IsDashing && !isLunging
            && (HasDiscs + pendingDiscs) < 2
            && disc != null && disc.DiscOwner == this
            && disc.gameObject.activeInHierarchy
            && disc.movement != Disc.Movement.Squished
            && !disc.isMiniDisc && !disc.IsGoldenDisc
            && EnumExt.HasPowerup(disc.discPowerup, PowerupType.OverdriveDisc);
    }

    /// <summary>
    /// Collects every recallable overdrive disc at once when retrieval starts. It walks the list
    /// from the end, so if a pickup removes an entry from thrownDiscs the indices still to visit
    /// stay valid. It returns true when at least one disc was actually added to the hand, and in
    /// that case it ends aiming and retrieval.
    /// </summary>
    private bool TryInstantRecallOverdrive()
    {
        bool recalled = false;
        for (int i = thrownDiscs.Count - 1; i >= 0; i--)
        {
            Disc disc = thrownDiscs[i];
            if (!CanInstantRecallOverdrive(disc))
            {
                continue;
            }
            Collider2D collider = disc.GetComponent<Collider2D>();
            if (collider == null)
            {
                continue;
            }
            // Forces the disc into a collectable, motionless state, so the canBePickedUp guard in
            // PickUpDisc passes and no throw momentum remains.
            disc.canBePickedUp = true;
            disc.wasJustDeflected = false;
            disc.aimPower = 0f;
            disc.velocity = disc.velocityStored = Vector2.zero;
            // PickUpDisc can return early, for example when falling past the affordance, and it
            // does not raise the count past two. Success is therefore judged by the count going
            // up.
            int before = HasDiscs;
            PickUpDisc(collider);
            if (HasDiscs > before)
            {
                metadata.DiscsCaught++;
                recalled = true;
            }
        }
        if (recalled)
        {
            StopAiming();
            StopRetrieve();
        }
        return recalled;
    }

    /// <summary>
    /// True when the player may keep walking at half walk speed while charging an ordinary recall.
    /// A recall must be charging, MobileRecall must be held and ControlledDisc must not be, and
    /// none of the thrown discs may be in Controlled movement.
    /// </summary>
    private bool CanWalkDuringOrdinaryRecall()
    {
        if (retrieveCharge <= 0f
            || !EnumExt.HasPowerup(activePowerup, PowerupType.MobileRecall)
            || EnumExt.HasPowerup(activePowerup, PowerupType.ControlledDisc))
        {
            return false;
        }
        for (int i = 0; i < thrownDiscs.Count; i++)
        {
            if (thrownDiscs[i] != null
                && thrownDiscs[i].movement == Disc.Movement.Controlled)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clears powerup state that must not carry into a spawn: BankShot and Decoy, this player's
    /// reservation as a corpse, and the per-step contributor bookkeeping. Only on a fresh spawn
    /// (respawn false) does it also drop the corpse that this player had reserved as a rescuer.
    /// </summary>
    private void ResetPowerupReworkForSpawn(bool respawn)
    {
        activePowerup &= ~(PowerupType.BankShot | PowerupType.Decoy);
        powerupHistory.Remove(PowerupType.BankShot);
        powerupHistory.Remove(PowerupType.Decoy);
        ReleaseRescueReservation();
        rescueContributors.Clear();
        // Setting -1 forces the next AddReviveTime to open a new step.
        rescueStep = -1f;
        if (!respawn)
        {
            if (reservedRescueCorpse != null)
            {
                reservedRescueCorpse.ReleaseRescueReservation();
            }
            reservedRescueCorpse = null;
        }
        PowerupReworkPresentation.EnsureStatus(this);
    }

    /// <summary>
    /// Direction for a decoy created on pickup. It first pulls move and aim from PlayerInput so the
    /// values are current, then prefers explicit aim, then movement, then facing.
    /// </summary>
    public Vector2 PickupDecoyDirection()
    {
        SynchronizeInputIntent(true);
        Vector2 direction;
        if (TryGetPowerupAim(out direction))
        {
            return direction;
        }
        return inputMove.sqrMagnitude > 0.0001f
            ? inputMove.normalized
            : (Vector2)transform.up;
    }

    /// <summary>
    /// Spawns a directional decoy at the player's position. The Decoy power and history entry are
    /// removed only after GameManager reports that the decoy was created; otherwise it returns
    /// false and changes nothing.
    /// </summary>
    private bool TryDeployPickupDecoy()
    {
        if (actorState != ActorState.Alive || !GameManager.InstanceExists
            || !GameManager.Instance.CreateDirectionalDecoy(
                this, transform.position, PickupDecoyDirection()))
        {
            return false;
        }
        hasCreatedDecoy = true;
        metadata.DecoysSpawned++;
        activePowerup &= ~PowerupType.Decoy;
        powerupHistory.Remove(PowerupType.Decoy);
        return true;
    }

    /// <summary>
    /// Called each physics step by every living teammate standing on this corpse's death collider
    /// (see OnTriggerStay2D). It ignores calls when team revives are off, and rescuers that are
    /// this player, not alive, unable to walk, frozen, stunned or opponents. Each distinct rescuer
    /// adds one fixedDeltaTime per step, and the reserved specialist adds half a step more.
    /// Example: two rescuers, one of them the reserved specialist, add 2.5 × fixedDeltaTime per
    /// step.
    /// </summary>
    public void AddReviveTime(Player rescuer)
    {
        if (rescuer == null || rescuer == this || actorState != ActorState.Dead
            || rescuer.actorState != ActorState.Alive || !rescuer.canWalk
            || rescuer.IsFrozen || rescuer.IsStunned
            || !SettingsManager.Instance.teamMatch
            || !SettingsManager.Instance.MatchSettings.teamRevives || GameManager.Instance.AreOpponents(this, rescuer))
        {
            return;
        }
        // A new physics step: forget the previous step's contributors and allow one bonus again.
        if (rescueStep != Time.fixedTime)
        {
            rescueStep = Time.fixedTime;
            rescueContributors.Clear();
            rescueBonusAddedThisStep = false;
        }
        // HashSet.Add returns false for a rescuer already counted this step, which stops repeated
        // trigger calls from counting twice.
        if (!rescueContributors.Add(rescuer))
        {
            return;
        }
        // The parameterless overload adds the base step of time and sets gettingRevivedThisFrame,
        // so FixedUpdate does not drain the timer this step.
        AddReviveTime();
        reviveTimer += ReserveRescueBonus(rescuer, Time.fixedDeltaTime);
    }

    /// <summary>
    /// Decides whether this rescuer supplies the specialist bonus for this step, and returns either
    /// 0 or half of delta. Each corpse reserves one specialist. During the step in which the
    /// reservation is first made, a contributing specialist with a lower playerID takes it over, so
    /// the final holder does not depend on the order in which trigger callbacks arrive. The bonus
    /// is paid once per step, and only to the holder.
    /// </summary>
    private float ReserveRescueBonus(Player rescuer, float delta)
    {
        // Drops a reservation whose rescuer has lost the power, moved to another corpse, or had
        // its charge regenerated.
        if (reservedRescuer != null && !HasReservedRescueCharge())
        {
            ReleaseRescueReservation();
        }
        // Rescuers without the power, or already committed to a different corpse, give nothing.
        if (rescuer == null
            || !EnumExt.HasPowerup(rescuer.activePowerup, PowerupType.RescueSpecialist)
            || (rescuer.reservedRescueCorpse != null && rescuer.reservedRescueCorpse != this))
        {
            return 0f;
        }
        // There is no holder, yet a bonus was already paid this step (the holder was released
        // during the step), so nothing more is paid until the next step.
        if (reservedRescuer == null && rescueBonusAddedThisStep)
        {
            return 0f;
        }
        // Takes the reservation when none exists. It also takes it over when the reservation was
        // made this very step, its holder has contributed this step, and this rescuer has the
        // lower playerID.
        if (reservedRescuer == null
            || (rescueReservationStep == rescueStep && rescueBonusAddedThisStep
                && rescueContributors.Contains(reservedRescuer)
                && rescuer.playerID < reservedRescuer.playerID))
        {
            // Takeover: the displaced rescuer is freed to back another corpse, and
            // rescueReservationStep keeps the step of the original reservation.
            if (reservedRescuer != null)
            {
                reservedRescuer.reservedRescueCorpse = null;
            }
            else
            {
                rescueReservationStep = rescueStep;
            }
            reservedRescuer = rescuer;
            reservedRescueGeneration = rescuer.rescueChargeGeneration;
            rescuer.reservedRescueCorpse = this;
        }
        // A takeover only happens after the bonus was already paid this step, so the new holder
        // starts receiving it from the next step.
        if (reservedRescuer == rescuer && !rescueBonusAddedThisStep)
        {
            rescueBonusAddedThisStep = true;
            return delta * 0.5f;
        }
        return 0f;
    }

    /// <summary>
    /// Breaks this corpse's reservation from both ends. The rescuer's link is cleared only if it
    /// still points here, so a rescuer already backing another corpse is left alone.
    /// </summary>
    private void ReleaseRescueReservation()
    {
        if (reservedRescuer != null && reservedRescuer.reservedRescueCorpse == this)
        {
            reservedRescuer.reservedRescueCorpse = null;
        }
        reservedRescuer = null;
        rescueReservationStep = -1f;
        reservedRescueGeneration = 0ul;
    }

    /// <summary>
    /// A reservation counts only while the rescuer still points back here, still holds
    /// RescueSpecialist, and has the same charge generation as when it was reserved.
    /// </summary>
    private bool HasReservedRescueCharge()
    {
        return reservedRescuer != null
            && reservedRescuer.reservedRescueCorpse == this
            && EnumExt.HasPowerup(reservedRescuer.activePowerup, PowerupType.RescueSpecialist)
            && reservedRescueGeneration == reservedRescuer.rescueChargeGeneration;
    }

    /// <summary>
    /// Releases the corpse this player was backing and bumps the generation, so any corpse still
    /// holding the old generation number no longer matches.
    /// </summary>
    private void InvalidateRescueCharge()
    {
        if (reservedRescueCorpse != null)
        {
            reservedRescueCorpse.ReleaseRescueReservation();
        }
        reservedRescueCorpse = null;
        rescueChargeGeneration++;
    }

    /// <summary>
    /// Runs on revive, before Init clears the rescue state. If the reserved rescuer's charge is
    /// still valid, it is consumed: RescueSpecialist is removed from that rescuer's powers and
    /// history, and the rescuer's generation moves on.
    /// </summary>
    private void CompleteSpecialistRescue()
    {
        if (HasReservedRescueCharge())
        {
            reservedRescuer.activePowerup &= ~PowerupType.RescueSpecialist;
            reservedRescuer.powerupHistory.Remove(
                PowerupType.RescueSpecialist);
            reservedRescuer.InvalidateRescueCharge();
        }
        ReleaseRescueReservation();
    }

    /// <summary>
    /// Applies server-reported revive progress to the revive clock. The timer is shown only while
    /// progress is above zero and this player is dead.
    /// </summary>
    public void ApplyPowerupReworkPresentation(
        float remaining, bool rescueSpent, bool decoySpent, float progress)
    {
        if (reviveTimeUIClock != null)
        {
            reviveTimeUIClock.fillAmount = Mathf.Clamp01(progress);
        }
        if (reviveTimeUI != null)
        {
            Animator timerAnimator = reviveTimeUI.GetComponent<Animator>();
            if (timerAnimator != null)
            {
                timerAnimator.SetBool(
                    "IsVisible", progress > 0f && actorState == ActorState.Dead);
            }
        }
        PowerupReworkPresentation.EnsureStatus(this);
    }

    /// <summary>
    /// Resizes the melee collider and trails for the given powers. The multiplier comes from
    /// PowerupReworkRules.MeleeScale, and WideSlash also shifts them 0.35 forward along local Y.
    /// The collider keeps its Z scale, while the trails scale on all three axes.
    /// </summary>
    public void ApplyWideSlashScale(PowerupType powers)
    {
        float multiplier = PowerupReworkRules.MeleeScale(powers);
        float forward = EnumExt.HasPowerup(powers, PowerupType.WideSlash)
            ? 0.35f
            : 0f;
        wideSlashCollision.Apply(meleeCollider != null
            ? meleeCollider.transform : null, multiplier, forward, true);
        wideSlashRight.Apply(meleeTrailRight != null
            ? meleeTrailRight.transform : null, multiplier, forward, false);
        wideSlashLeft.Apply(meleeTrailLeft != null
            ? meleeTrailLeft.transform : null, multiplier, forward, false);
    }

    /// <summary>
    /// Per-match statistics for this player; WipeMetadata replaces the whole object.
    /// </summary>
    [Header("Player analytics")]
    [SerializeField]
    public PlayerMetadata metadata = new PlayerMetadata();
    public List<MatchAward> awards = new List<MatchAward>();
    /// <summary>
    /// Discs this player has thrown that are still tracked. Teleport, recall, orbit triggering and
    /// death handling all read it.
    /// </summary>
    public List<Disc> thrownDiscs = new List<Disc>();
    public bool hasCompletedTutorial = true;
    /// <summary>
    /// Up to ten recent aim directions, sampled in FixedUpdate while a throw charges. The oldest is
    /// the spin reference in ThrowDisc.
    /// </summary>
    private Queue<Vector2> rotationQueue = new Queue<Vector2>();
    [SerializeField]
    public List<PowerupType> powerupHistory = new List<PowerupType>();
    /// <summary>
    /// Eviction starts when powerupHistory holds more entries than this. The count also limits who
    /// can get the autobalance shield.
    /// </summary>
    private int maxActivePowerups = 3;
    /// <summary>
    /// Seconds of recall for retrieveCharge to rise by 1.0 at timeScaler 1.
    /// </summary>
    private float retrieveChargeDuration = 4.0f;
    /// <summary>
    /// Window in seconds within which consecutive kills chain into double, triple and multi kills.
    /// </summary>
    private static float recentKillMaxTime = 1.2f;
    /// <summary>
    /// Distance ahead of the player at which thrown discs spawn, and the distance at which dropped
    /// discs land.
    /// </summary>
    private static float discSpawnDistance = 0.75f;
    public static float RecentKillMaxTime
    {
        get { return recentKillMaxTime; }
    }
    /// <summary>
    /// Radius of the shove applied when picking up the golden disc, reviving or dropping in.
    /// </summary>
    private static float goldenDiscPushbackRadius = 10.0f;
    /// <summary>
    /// Delay before the first discs arrive when Go starts a round.
    /// </summary>
    private static float combatDelayAtStart = 1.2f;
    /// <summary>
    /// Seconds a player may stay out of bounds before dying. CheckIfPlayerIsInBounds overwrites it
    /// with 3 or 3.75 each time the player leaves bounds.
    /// </summary>
    public static float outOfBoundsDuration = 3.0f;
    /// <summary>
    /// Seconds of standing nearly still before the Disguise power hides the player.
    /// </summary>
    public static float disguiseStartDuration = 0.2f;
    /// <summary>
    /// Walk speed factor for hiders during the seeking phase.
    /// </summary>
    private float hideFactor = 0.33f;
    /// <summary>
    /// Minimum seconds between two skull particles.
    /// </summary>
    private static float skullPFXDelay = 0.3f;
    /// <summary>
    /// Disguise index last shown from server data; -1 when none is shown.
    /// </summary>
    private int onlinePresentedDisguiseIndex = -1;

    public PlayerType playerType;
    private Vector3 positionLastFrame;
    public int killsThisRound;
    /// <summary>
    /// Kills in the current chain; reset when more than recentKillMaxTime passes between kills.
    /// </summary>
    private int numRecentKills;
    private float timeOfLastKill;

    /// <summary>
    /// Values are distinct powers of two, so several types can be combined as flags.
    /// </summary>
    public enum DisguiseType
    {
        None = 0,
        Rock = 1,
        StoneLantern = 2,
        Crate = 4,
        Pottery = 8,
        PotPlant = 16,
        Bamboo = 32,
        FlagMast = 64,
        PlinthFrisbee = 128,
        OnsenBucket = 256,
        OnsenStool = 512,
        TikiTorch = 1024,
        RockJungle = 4096,
        ShrubGreen = 8192,
        ShrubOrange = 16384,
        ShrubRed = 32768,
        TemplePillar = 65536
    }

    [System.Serializable]
    public class Disguise
    {
        public DisguiseType type;
        public GameObject gameObject;
    }

    /// <summary>
    /// Golden disc status. IsThrown keeps the hold timer alive while the disc flies. IsDropped
    /// marks a disc lost to a disarm or death, and No means the player has no claim on it.
    /// </summary>
    public enum HoldingGoldenDisc
    {
        No = 0,
        IsHolding = 1,
        IsThrown = 2,
        IsDropped = 3,
    }

    /// <summary>
    /// Remembers the first-seen local position and scale of one melee transform, so repeated Apply
    /// calls rescale from that base instead of compounding.
    /// </summary>
    private struct MeleeTransformBasis
    {
        private Transform target;
        private Vector3 originalPosition;
        private Vector3 originalScale;

        /// <summary>
        /// Example: a base localPosition of (0, 1, 0) with multiplier 1.5 and forward 0.35 becomes
        /// (0, 1.85, 0). A base scale of (1, 1, 1) becomes (1.5, 1.5, 1) for the collider and (1.5,
        /// 1.5, 1.5) for a trail.
        /// </summary>
        public void Apply(Transform current, float multiplier, float forward, bool collider)
        {
            if (current == null)
            {
                return;
            }
            // A different transform, such as one on a new body, resets the cached base.
            if (target != current)
            {
                target = current;
                originalPosition = current.localPosition;
                originalScale = current.localScale;
            }
            current.localPosition = new Vector3(
                originalPosition.x * multiplier,
                originalPosition.y * multiplier + forward,
                originalPosition.z);
            current.localScale = Vector3.Scale(originalScale,
                new Vector3(multiplier, multiplier, collider ? 1f : multiplier));
        }
    }


    //FSM
    [Header("Player states")]
    [SerializeField]
    private bool _isHidden = false;
    /// <summary>
    /// True while this player's own decoy exists, is not dead, and is active in the scene.
    /// </summary>
    public bool ALeurreEnJeu
    {
        get
        {
            var decoyInstance = this.decoy;
            return decoyInstance != null
                && decoyInstance.owner == this
                && decoyInstance.actorState != ActorState.Dead
                && decoyInstance.gameObject.activeInHierarchy;
        }
    }
    
    public override bool IsDashing
    {
        get
        {
            return base.IsDashing;
        }
        set
        {
            base.IsDashing = value;
        }
    }
    
    public override bool IsAiming
    {
        get
        {
            return base.IsAiming;
        }
        set
        {
            base.IsAiming = value;
        }
    }

    /// <summary>
    /// Update sets this every frame. It writes only when the player is already hidden or is
    /// becoming hidden, so repeated false assignments do no animator or shield work. While hidden
    /// the shield has a Z scale of 1 instead of 3.
    /// </summary>
    public bool IsHidden
    {
        get
        {
            return _isHidden;
        }
        set
        {
            if (_isHidden || value)
            {
                _isHidden = value;
                if (character.anim.isActiveAndEnabled)
                    character.anim.SetBool("IsHiddenByPlants", value);
                character.SquashTallHat(value);
                if (value == true)
                    shield.transform.localScale = new Vector3(3.0f, 3.0f, 1.0f);
                else
                    shield.transform.localScale = Vector3.one * 3.0f;
            }
        }
    }
    
    /// <summary>
    /// When an attack ends, the held-disc visuals and the mini-disc display are restored. The melee
    /// scale is reapplied on every assignment so that it follows the current powers.
    /// </summary>
    public override bool IsAttacking
    {
        get
        {
            return base.IsAttacking;
        }
        set
        {
            if (base.IsAttacking && !value)
            {
                character.SetMeleeDiscs(_hasDiscs);
                CheckNumMiniDiscs();
            }
            ApplyWideSlashScale(activePowerup);
            base.IsAttacking = value;
        }
    }

    private bool _isDisarming = false;
    /// <summary>
    /// Turning this on enables the disarm collider and plays the disarm swing. Turning it off
    /// restores the held-disc visuals, but only on an actual change.
    /// </summary>
    public bool IsDisarming
    {
        get
        {
            return _isDisarming;
        }
        set
        {
            disarmCollider.enabled = value;
            if (value == true)
            {
                TriggerCharacterAnim("AttackDisarm");
                character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
            }
            else if (_isDisarming != value)
            {
                character.SetMeleeDiscs(_hasDiscs);
                CheckNumMiniDiscs();
            }
            _isDisarming = value;
        }
    }

    [SerializeField]
    private int _hasDiscs = 0;
    /// <summary>
    /// Keeps the animator parameter and the visible held discs matched to the count; assigning the
    /// same value does nothing.
    /// </summary>
    public int HasDiscs
    {
        get
        {
            return _hasDiscs;
        }
        set
        {
            if (_hasDiscs != value)
            {
                character.anim.SetInteger("HasDiscs", value);
                character.SetMeleeDiscs(value);
                _hasDiscs = value;
            }
        }
    }

    private bool _isDisarmed = false;
    public int disarmsLeft = 0;
    /// <summary>
    /// Shows the teleport hint while disarmed and hides it when the state clears; it acts only on a
    /// change.
    /// </summary>
    public bool IsDisarmed
    {
        get
        {
            return _isDisarmed;
        }
        set
        {
            if (_isDisarmed != value)
            {
                _isDisarmed = value;
                if (_isDisarmed)
                {
                    playerInput.ConsiderShowingTeleportHint();
                }
                else
                {
                    playerInput.ConsiderHidingTeleportHint();
                }
            }
        }
    }

    [SerializeField]
    private bool _isShielded = false;
    /// <summary>
    /// The animator, shield object and shield collider follow the value on every assignment, even
    /// when it is unchanged.
    /// </summary>
    public bool IsShielded
    {
        get
        {
            return _isShielded;
        }
        set
        {
            if (shieldAnimator.isActiveAndEnabled)
                shieldAnimator.SetBool("IsOn", value);
            shield.SetActive(value);
            shieldCollider.enabled = value;
            _isShielded = value;
        }
    }

    public Decoy decoy;
    
    /// <summary>
    /// Being slimed shows the slime timer and breaks any disguise; clearing hides the timer.
    /// </summary>
    public override bool IsSlimed
    {
        get
        {
            return base.IsSlimed;
        }
        set
        {
            base.IsSlimed = value;
            if (_isSlimed)
            {
                this.slimeTimeUI.enabled = true;
                this.slimeTimeUI.GetComponent<Animator>().SetBool("IsVisible", true);
                BreakDisguise();
            }
            else
            {
                this.slimeTimeUI.enabled = false;
                this.slimeTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
            }
        }
    }

    public override bool IsFrozen
    {
        get
        {
            return base.IsFrozen;
        }
        set
        {
            base.IsFrozen = value;
            if (_isFrozen == value) return;
            if (value)
            {
                slimeTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
                this.slimeTimeUIClock.fillAmount = 0f;
                playerInput.ConsiderShowingChipOutHint();
            }
            else if (!value)
            {
                if (!IsSlimed)
                {
                    this.slimeTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
                    this.slimeTimeUIClock.fillAmount = 0f;
                }
                playerInput.ConsiderHidingChipOutHint();
            }
        }
    }

    protected bool _hasJustSwappedDiscs = false;
    public bool hasCreatedDecoy = false;
    /// <summary>
    /// Setting true starts a 0.5 s coroutine that sets it false again. While it is true,
    /// SwapDiscsWithOtherPlayer refuses swaps involving this player.
    /// </summary>
    public bool HasJustSwappedDiscs
    {
        get
        {
            return _hasJustSwappedDiscs;
        }
        set
        {
            if (_hasJustSwappedDiscs != value)
            {
                if (value == true)
                {
                    StartCoroutine(JustSwappedDiscsTimer(0.5f));
                }
                _hasJustSwappedDiscs = value;
            }
        }
    }

    [Header("Golden frisbee")]
    [SerializeField]
    private HoldingGoldenDisc _hasGoldenDisc = HoldingGoldenDisc.No;
    public Disc thrownGoldenDisc;
    public float goldenHoldTime = 0.0f;
    public int goldenDiscKills = 0;
    public Transform goldenDiscPFX;
    public GameObject goldenPlayerPFX;
    public GameObject goldenWinPFX;
    public ParticleSystem victoireDeBase;
    private FMOD.Studio.EventInstance goldenDiscAudioLoop;
    public ParticleSystem timeImmunePFX;
    public ParticleSystem illuminatePFX;
    public ParticleSystem skullPFX;

    /// <summary>
    /// Drives golden disc effects from state changes. The collect sound plays only when entering
    /// IsHolding from a state other than IsThrown, so catching one's own thrown golden disc plays
    /// none. Going to No or IsDropped takes 5% of the goal score off goldenHoldTime; for example, a
    /// goal of 30 takes 1.5 off. The charge loop stops whenever the state leaves IsHolding.
    /// </summary>
    public HoldingGoldenDisc HasGoldenDisc
    {
        get
        {
            return _hasGoldenDisc;
        }
        set
        {
            if (_hasGoldenDisc != value)
            {
                if (value == HoldingGoldenDisc.IsHolding && _hasGoldenDisc != HoldingGoldenDisc.IsThrown)
                {
                    AudioManager.Instance.PlayOneShotAndSetParameterAt("event:/powerups/collect_golden_frisbee", "playerID", this.playerID, transform.position);
                }
                _hasGoldenDisc = value;
                ToggleGoldenDiscPFX();
                goldenDiscPFX.gameObject.SetActive(_hasGoldenDisc == HoldingGoldenDisc.IsHolding);
                goldenPlayerPFX.gameObject.SetActive(_hasGoldenDisc == HoldingGoldenDisc.IsHolding || _hasGoldenDisc == HoldingGoldenDisc.IsThrown);
                if (_hasGoldenDisc == HoldingGoldenDisc.IsHolding)
                {
                    goldenTimeUI.enabled = true;
                    goldenTimeUI.GetComponent<Animator>().SetBool("IsVisible", true);
                    // The aim helper takes the golden color at zero alpha.
                    aimAssistantRenderer.material.color = GameManager.Instance.goldenDiscColor.SetAlpha(0f);
                    goldenDiscAudioLoop = AudioManager.Instance.PlayLooping("event:/powerups/charge_golden_frisbee", transform);
                }
                else if (_hasGoldenDisc == HoldingGoldenDisc.No || _hasGoldenDisc == HoldingGoldenDisc.IsDropped)
                {
                    goldenHoldTime -= GameManager.Instance.goldenGoalScore * 0.05f;
                    goldenTimeUI.enabled = false;
                    goldenTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
                }

                if (_hasGoldenDisc != HoldingGoldenDisc.IsHolding && goldenDiscAudioLoop.isValid())
                {
                    AudioManager.Instance.StopLooping(goldenDiscAudioLoop, true);
                }
            }
        }
    }
	
    [Header("Player appearance")]
    public bool isInTheLead = false;
    public AlertBar alertBar;

    public bool dropInAIOnTimeOut = false;

    [Header("Player combat")]
    public float outOfBoundsTimer = 0.0f;
    public bool isOutOfBounds = false;
    public GameObject discPrefab;
    public Grenade grenadePrefab;
    /// <summary>
    /// Handle of the latest RespawnDiscRoutine, so that Init, Die and Teleport can stop it.
    /// </summary>
    private IEnumerator respawnDiscRoutine;

    //Powerups
    [Header("Powerups")]
    [BitMask(typeof(PowerupType))]
    public PowerupType activePowerup = (PowerupType)0;
    /// <summary>
    /// Full length of the current ReverseInputs effect, used to turn powerupTimer into a 0..1 fill.
    /// </summary>
    private float powerupTimeLimit = 0.0f;
    private float powerupTimer = 0.0f;
    private bool isPowerupTimerOn = false;
    /// <summary>
    /// Hits the shield can still absorb; StartShield sets it to 1.
    /// </summary>
    public int shieldHitsLeft = 0;
    public int pendingDiscs = 0; //Number of discs we will get when we respawn
    /// <summary>
    /// Mini discs gathered toward the next full disc; the miniDiscsRequired-th pickup becomes a
    /// full disc.
    /// </summary>
    public int miniDiscsCollected = 0;
    public int miniDiscsRequired = 0;
    /// <summary>
    /// Recall charge, from 0 up to 1.4. Any positive value means the player is recalling discs and
    /// moves at retrieve speed.
    /// </summary>
    public float retrieveCharge = 0;
    public Disguise[] disguises;
    public Animator disguiseAnimator;
    public Transform disguiseObstacle;
    /// <summary>
    /// Seconds spent nearly still with Disguise; the player hides when it reaches
    /// disguiseStartDuration.
    /// </summary>
    public float disguiseTimer = 0.0f;

    [SerializeField]
    private bool _isDisguised = false;
    /// <summary>
    /// Seed from 0 to 31 for disguise proportions in online play. The server sets it when
    /// disguising, and clients set it from server data.
    /// </summary>
    private int onlineDisguiseSeed = 0;
    /// <summary>
    /// Each Known/Presented pair records whether a value has been seen yet and what it was, so the
    /// online Apply methods can play sounds and animations only on changes.
    /// </summary>
    private bool onlinePowerupPresentationKnown;
    private bool onlinePresentedShield;
    private bool onlineFrozenPresentationKnown;
    private bool onlinePresentedFrozen;
    private bool onlineShowingOffPresentationKnown;
    private bool onlinePresentedShowingOff;

    /// <summary>
    /// Choosing a prop starts from a random index above 0. It then prefers the level's nearest
    /// disguise type within 15 units, or else a random type the level offers; when a type is found,
    /// the last entry of disguises with that type is used. The character, and the shield or frozen
    /// block with it, is hidden while disguised, and all of them return when the disguise ends.
    /// </summary>
    public bool IsDisguised
    {
        get
        {
            return _isDisguised;
        }
        set
        {
            if (_isDisguised == value) return;
            _isDisguised = value;
            if (_isDisguised)
            {
                // Random.Range with integers excludes the upper bound and starts at 1 here, so
                // index 0 is never drawn.
                int num = UnityEngine.Random.Range(1, disguises.Length);
                if (LevelManager.Instance.level != null)
                {
                    Player.DisguiseType nearestDisguse = LevelManager.Instance.level.GetNearestDisguse(transform.position, 15f);
                    if (nearestDisguse == DisguiseType.None && LevelManager.Instance.level.availableDisguiseTypes.Length != 0)
                    {
                        nearestDisguse = LevelManager.Instance.level.availableDisguiseTypes[UnityEngine.Random.Range(0, LevelManager.Instance.level.availableDisguiseTypes.Length)];
                    }
                    if (nearestDisguse != DisguiseType.None)
                    {
                        for (int i = 0; i < disguises.Length; i++)
                        {
                            if (disguises[i].type == nearestDisguse)
                            {
                                num = i;
                            }
                        }
                    }
                }
                TurnOnDisguise(num);
                character.IsVisible = false;
                if (IsShielded)
                {
                    shield.SetActive(false);
                }
                else if (IsFrozen)
                {
                    frozenBlockAnimator.SetBool("IsOn", false);
                }
            }
            else
            {
                disguiseTimer = 0f;
                character.IsVisible = true;
                if (IsShielded)
                {
                    shield.SetActive(true);
                }
                else if (IsFrozen)
                {
                    frozenBlockAnimator.SetBool("IsOn", true);
                }
            }
            if (this.disguiseAnimator.isActiveAndEnabled)
            {
                if (_isDisguised)
                {
                    this.disguiseAnimator.ResetTrigger("Off");
                    this.disguiseAnimator.SetTrigger("On");
                }
                else
                {
                    this.disguiseAnimator.SetTrigger("Off");
                }
            }
        }
    }

    /// <summary>
    /// In online play the server draws a seed from 0 to 31 and stores it for
    /// CaptureOnlineDisguiseSeed. Otherwise the seed -1 selects plain random sizes.
    /// </summary>
    private void TurnOnDisguise(int disguiseIndex)
    {
        int deterministicSeed = -1;
        if (NetMode.PlayableOnline && NetMode.IsServer)
        {
            deterministicSeed = UnityEngine.Random.Range(0, 32);
            onlineDisguiseSeed = deterministicSeed;
        }
        TurnOnDisguise(disguiseIndex, deterministicSeed);
    }

    /// <summary>
    /// Activates only the chosen prop and sizes it by type through DisguiseRange, so the same seed
    /// gives the same sizes wherever it is applied. The index must be below 16 and the seed at most
    /// 31, the same limits the capture methods use; anything else throws instead of showing a prop.
    /// </summary>
    private void TurnOnDisguise(int disguiseIndex, int deterministicSeed)
    {
        if (disguises == null || disguiseIndex < 0
            || disguiseIndex >= disguises.Length
            || disguiseIndex >= 16
            || deterministicSeed > 31)
        {
            throw new System.InvalidOperationException(
                "online-disguise-presentation-invalid");
        }
        for (int i = 0; i < disguises.Length; i++)
        {
            if (i == disguiseIndex)
            {
                disguises[i].gameObject.SetActive(true);
                if (disguises[i].type == DisguiseType.Rock
                    || disguises[i].type == DisguiseType.RockJungle)
                {
                    disguises[i].gameObject.transform.localScale = new Vector3(
                        DisguiseRange(0.4f, 0.5f, deterministicSeed, 0),
                        DisguiseRange(0.75f, 1.0f, deterministicSeed, 1),
                        DisguiseRange(0.4f, 0.5f, deterministicSeed, 2));
                    // Rocks are sunk below the origin by the obstacle's Y scale.
                    disguises[i].gameObject.transform.localPosition = new Vector3(
                        0f, 0f, 0f - disguiseObstacle.localScale.y);
                }
                else if (disguises[i].type == DisguiseType.Bamboo)
                {
                    // One width is used for both X and Z, so those two axes stay equal.
                    float bambooWidth = DisguiseRange(0.8f, 1.25f, deterministicSeed, 0);
                    disguises[i].gameObject.transform.localScale = new Vector3(
                        bambooWidth,
                        DisguiseRange(0.8f, 1.25f, deterministicSeed, 1),
                        bambooWidth);
                }
                else if (disguises[i].type == DisguiseType.Pottery)
                {
                    // A single uniform value keeps the pottery's proportions.
                    float potterySize = DisguiseRange(0.95f, 1.2f, deterministicSeed, 0);
                    disguises[i].gameObject.transform.localScale = new Vector3(
                        potterySize, potterySize, potterySize);
                }
            }
            else
            {
                disguises[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Returns a value between minimum and maximum. A negative seed uses Unity's random generator.
    /// Otherwise seed and channel are mixed with fixed multipliers, xor-shifts and a 24-bit mask,
    /// then divided by 2^24 − 1, so bucket 0 gives minimum and bucket 0xffffff gives maximum.
    /// Channels 0, 1 and 2 give each axis its own value from one seed.
    /// </summary>
    private static float DisguiseRange(float minimum, float maximum, int deterministicSeed, int channel)
    {
        if (deterministicSeed < 0)
        {
            return UnityEngine.Random.Range(minimum, maximum);
        }
        // Seed and channel are offset by one, so a zero seed or a zero channel still changes the
        // product.
        uint mixed = (uint)((deterministicSeed + 1) * 747796405 + (channel + 1) * -1403630843);
        mixed = (mixed ^ (mixed >> 16)) * 0x85ebca77u;
        uint bucket = (mixed ^ (mixed >> 13)) & 0xffffff;
        float value = bucket / 16777215.0f;
        return Mathf.Lerp(minimum, maximum, value);
    }
    //INVISIBILITY
    private bool _isInTheShadows = false;
    /// <summary>
    /// Fire, freezing, dashing or aiming force the value to false. The shield is hidden while in
    /// shadow, and the character's visibility changes only while alive.
    /// </summary>
    public bool IsInTheShadows
    {
        get
        {
            return _isInTheShadows;
        }
        set
        {
            if (isOnFire || IsFrozen || IsDashing || IsAiming)
            {
                value = false;
            }
            if (IsShielded)
            {
                shield.SetActive(!value);
            }
            _isInTheShadows = value;
            if (actorState == ActorState.Alive)
            {
                if (value == true)
                {
                    character.IsVisible = false;
                }
                else if (value == false)
                {
                    character.IsVisible = true;
                }
            }
        }
    }

    public bool IsSeeker
    {
        get
        {
            return GameManager.Instance.IsPlayerSeeker(this);
        }
    }

    /// <summary>
    /// Outside hide and seek nobody is a hider.
    /// </summary>
    public bool IsHider
    {
        get
        {
            if (SettingsManager.Instance.matchType != SettingsManager.MatchType.HideAndSeek)
            {
                return false;
            }
            return !IsSeeker;
        }
    }

    //TIMERS
    private float timeImmuneTimer = 0.0f;
    /// <summary>
    /// Reused well beyond TimeImmune: spawn protection, kill credit windows for shield hits, alert
    /// durations, the mini-disc respawn delay and several force factors all use this 1.5.
    /// </summary>
    private const float timeImmuneDuration = 1.5f;
    /// <summary>
    /// Used by Update as the speed below which wading hides the player.
    /// </summary>
    private const float illuminationRadius = 12f;
    /// <summary>
    /// Progress from 0 to 1 toward putting out fire by moving; reset whenever fire starts or stops.
    /// </summary>
    private float extinguishAmount = 0f;

    //PARTICLES
    public ParticleSystem meleeTrailRight;
    public ParticleSystem meleeTrailLeft;
    /// <summary>
    /// Authored trail lifetime and delay, read in Start; Attack divides them by timeScaler on each
    /// swing.
    /// </summary>
    protected float meleeTrailDefaultLifetime;
    protected float meleeTrailDefaultDelay;
    public ParticleSystem moveFasterPFX;
    /// <summary>
    /// TimeKeeper time of the last skull particle; Die also resets it.
    /// </summary>
    private float timeSinceLastSkullPFX = 0.0f;

    //COMPONENTS
    [Header("Player input")]
    public PlayerInput playerInput;

    [Header("Player colliders")]
    public Collider2D shieldCollider;
    public Collider2D disarmCollider;
    public Collider2D insidesCollider;
    public Collider2D pickupCollider;
    public Collider2D deathCollider;

    private GameObject discMeleeGhost;
    private Animator shieldAnimator;
    [Header("Player appearance")]
    public GameObject shield;
    private GameObject retrievePFX;
    private GameObject controlledPFX;
    private Canvas bamboozledTimeUI;
    private Image bamboozledTimeUIClock;
    protected Canvas slimeTimeUI;
    protected Image slimeTimeUIClock;
    private Canvas goldenTimeUI;
    private Image goldenTimeUIClock;
    private Canvas reviveTimeUI;
    private Image reviveTimeUIClock;
    public ParticleSystem revivingPFX;
    private Animator outOfBoundsEffect;
    public OutOfBoundsArrow outOfBoundsArrow;
    private FMOD.Studio.EventInstance reviveSFXInstance;
    public ParticleSystem seekerPFX;
    public ParticleSystem hiderPFX;

    public float lastTeleportTimestamp = 0;
    public int seekAttemptsRemaining = 3;

    public float timeInCurrentDisguise;

    /// <summary>
    /// Stops this player's own melee from hitting its own shield, and its disarm swing from hitting
    /// its own body.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        Physics2D.IgnoreCollision(meleeCollider, shieldCollider);
        Physics2D.IgnoreCollision(disarmCollider, damageCollider);
        //do not ignore damage collider or else we have to merge shield colliders
    }

    /// <summary>
    /// Builds the visible body under appearance, links it back to this player, copies the chosen
    /// hat and starts it in gameplay mode. Creature and HermesCharacter bodies are also registered
    /// for the X-ray effect.
    /// </summary>
    public void SetupCharacter(Character setCharacter)
    {
        this.character = BuildCharacterAppearance(this, setCharacter, appearance);
        this.character.actor = this;
        this.character.equippedHat = (setCharacter != null) ? setCharacter.equippedHat : HatType.None;
        this.character.InitCharacter(Character.CharacterMode.Gameplay);
        if (character is CharacterCreature || character is HermesCharacter)
        {
            UrpXRaySubjects.MarkHierarchy(character.gameObject, character.Color);
        }
        SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.Brancher(this);
    }

    /// <summary>
    /// Builds a body in priority order: a marked cutscene template, the B prefab named by a
    /// HermesBMarker, a creature body when the creature roster is enabled or the character is a
    /// registered creature, and finally GameManager's prefab for the character type. The final
    /// branch reads setCharacter.characterType, so setCharacter must be non-null unless an earlier
    /// branch builds the body.
    /// </summary>
    public static Character BuildCharacterAppearance(
        Player forPlayer, Character setCharacter, Transform appearance)
    {
        var cutsceneMarker = HermesCorpsDeSiegeMarqueur.Utilisable(setCharacter);
        if (cutsceneMarker != null)
        {
            var cutsceneClone = Object.Instantiate(
                cutsceneMarker.gabarit, appearance);
            HermesCorpsDeSiegeMarqueur.Poser(
                cutsceneClone.gameObject, cutsceneMarker.characterId,
                cutsceneMarker.gabarit);
            SOLVEDEX.UI2.UI2PersonnagesRuntime.DeclarerUnClone(
                SOLVEDEX.UI2.UI2PersonnagesRuntime.AdressePour(
                    cutsceneMarker.characterId),
                cutsceneClone.gameObject);
            return cutsceneClone;
        }
        var hermesB = setCharacter != null ? setCharacter.GetComponent<HermesBMarker>() : null;
        if (hermesB != null && hermesB.bPrefab != null)
        {
            var clone = Object.Instantiate(hermesB.bPrefab, appearance);
            // A clone without its own marker gets one carrying the source's slug and prefab.
            if (clone.GetComponent<HermesBMarker>() == null)
            {
                var marker = clone.gameObject.AddComponent<HermesBMarker>();
                marker.slug = hermesB.slug;
                marker.bPrefab = hermesB.bPrefab;
            }
            return clone;
        }
        bool isCreature = setCharacter != null
            && CreatureRosterRegistry.SlugOf(setCharacter) != null;
        Character appearanceClone = CreatureRoster.Enabled || isCreature
            ? CharacterCreature.Build(forPlayer, setCharacter, appearance)
            : null;
        if (appearanceClone != null) return appearanceClone;
        return Object.Instantiate(
            GameManager.Instance.GetCharacterPrefab(
                setCharacter.characterType), appearance);
    }

    /// <summary>
    /// Swaps the visible body for one built from gabarit while the match goes on. The new body
    /// takes the hat, visibility, held-disc display, colors and retrieve effect before the old body
    /// is destroyed. Any exception rolls back: the retrieve effect goes back to the old body, the
    /// partial replacement is destroyed, the old character is restored, and a warning is logged
    /// with false returned.
    /// </summary>
    public bool RemplacerLeCorpsVisuel(
        Character gabarit, Character castAutoritaire, string raison)
    {
        if (gabarit == null || character == null || appearance == null) return false;
        Character previous = character;
        Character replacement = null;
        try
        {
            replacement = BuildCharacterAppearance(this, gabarit, appearance);
            // A null result, or the same object back, means there is nothing to swap.
            if (replacement == null || replacement == previous) return false;
            replacement.actor = this;
            replacement.equippedHat = previous.equippedHat;
            Refonte.Hermes.HermesCorpsCanonique.Piner(replacement, castAutoritaire);
            replacement.InitCharacter(Character.CharacterMode.Gameplay);
            if (retrievePFX != null)
            {
                retrievePFX.transform.SetParent(replacement.leftHandJoint != null
                    ? replacement.leftHandJoint : appearance);
                retrievePFX.transform.localPosition = Vector3.zero;
            }
            replacement.IsVisible = previous.IsVisible;
            // character is switched before SetAppearanceColors, which colors whatever character
            // refers to.
            this.character = replacement;
            replacement.SetMeleeDiscs(HasDiscs);
            if (replacement.anim != null) replacement.anim.SetInteger("HasDiscs", HasDiscs);
            SetAppearanceColors(replacement.Color);
            if (replacement is CharacterCreature || replacement is HermesCharacter)
            {
                UrpXRaySubjects.MarkHierarchy(replacement.gameObject, replacement.Color);
            }
            // Deactivated first so the old body stops rendering at once, since Unity's Destroy
            // takes effect only at the end of the frame.
            previous.gameObject.SetActive(false);
            Object.Destroy(previous.gameObject);
            return true;
        }
        catch (System.Exception ex)
        {
            if (retrievePFX != null && replacement != null && replacement != previous
                && retrievePFX.transform.IsChildOf(replacement.transform))
            {
                retrievePFX.transform.SetParent(previous != null
                    && previous.leftHandJoint != null
                    ? previous.leftHandJoint : appearance);
                retrievePFX.transform.localPosition = Vector3.zero;
            }
            if (replacement != null && replacement != previous)
            {
                Object.Destroy(replacement.gameObject);
            }
            character = previous;
            Debug.LogWarning("[SOLVEDEXNet] PLAYER_CORPS_ECHANGE_ECHOUE slot="
                + playerID + " raison=" + raison + " erreur="
                + ex.GetType().Name + " action=corps-precedent-conserve-match-conserve");
            return false;
        }
    }

    /// <summary>
    /// Replaces the statistics object rather than zeroing it, so anyone still holding the old
    /// object keeps its values.
    /// </summary>
    public void WipeMetadata()
    {
        metadata = new PlayerMetadata();
    }

    /// <summary>
    /// Finds child objects by fixed paths before base.Start. Init and Update rely on these
    /// references, so the hierarchy names must match. The retrieve effect is reparented to the
    /// character's left hand so it follows that hand.
    /// </summary>
    protected override void Start()
    {
        playerInput = GetComponent<PlayerInput>();
        shieldAnimator = transform.Find("Appearance/Shield").GetComponent<Animator>();
        retrievePFX = transform.Find("Appearance/RetrievePFX").gameObject;
        controlledPFX = retrievePFX.transform.Find("Glow").gameObject;
        retrievePFX.transform.SetParent(character.leftHandJoint);
        retrievePFX.transform.localPosition = Vector3.zero;
        bamboozledTimeUI = transform.Find("UITimer").GetComponent<Canvas>();
        bamboozledTimeUIClock = transform.Find("UITimer/Time").GetComponent<Image>();
        slimeTimeUI = transform.Find("UISlimed").GetComponent<Canvas>();
        slimeTimeUIClock = transform.Find("UISlimed/Time").GetComponent<Image>();
        goldenTimeUI = transform.Find("UIGoldenTimer").GetComponent<Canvas>();
        goldenTimeUIClock = transform.Find("UIGoldenTimer/Time").GetComponent<Image>();
        reviveTimeUI = transform.Find("DeathCollider/UIRevive").GetComponent<Canvas>();
        reviveTimeUIClock = transform.Find("DeathCollider/UIRevive/Time").GetComponent<Image>();
        base.Start();
        // Trail timing is read after base.Start, capturing the authored values that Attack scales
        // later.
        meleeTrailDefaultLifetime = meleeTrailRight.main.startLifetime.constant;
        meleeTrailDefaultDelay = meleeTrailRight.main.startDelay.constant;
    }

    /// <summary>
    /// Resets the player for a fresh spawn (respawn false) or a respawn or revive (respawn true).
    /// It restores colliders and layer, clears timers, temporary powers, aiming, the rescue state
    /// and coroutines, sets the held disc count, and hides the character until a spawn animation
    /// shows it. Persistent powers survive unless resetPowerups is set. A respawn also queues discs
    /// and starts SpawnIn with spawn protection.
    /// </summary>
    public void Init(int startDiscs = 0, bool resetPowerups = false, bool respawn = false, bool spawnNewDisc = true)
    {
        base.Init();
        insidesCollider.enabled = false;
        deathCollider.enabled = false;
        pickupCollider.enabled = true;
        damageCollider.enabled = true;
        gameObject.layer = LayerMask.NameToLayer("Player");

        powerupTimer = 0f;
        isPowerupTimerOn = false;
        this.goldenDiscPFX.gameObject.SetActive(false);
        goldenPlayerPFX.SetActive(false);
        goldenWinPFX.SetActive(false);
        // Movement stays locked until SpawnIn or Go unlocks it.
        canWalk = false;
        canRotate = false;
        isSpawningIn = true;
        // attacksLeft takes the disc count from before the new count is set below; Update
        // refreshes it every frame anyway.
        attacksLeft = HasDiscs;
        disarmsLeft = 1;
        IsDisarmed = false;
        IsDisarming = false;
        pendingDiscs = 0;
        playerInput.inputThrowIsBlocked = false;
        retrieveCharge = 0;
        timeScaler = 1f;
        timeImmuneTimer = 0f;
        timeImmunePFX.Stop();
        StopTemporaryPowerups();
        StopAiming();
        ResetPowerupReworkForSpawn(respawn);
        // Stops the queued disc routine explicitly, and StopAllCoroutines then ends any spawn,
        // swap or invulnerability coroutine from the previous life.
        if (this.respawnDiscRoutine != null)
        {
            StopCoroutine(this.respawnDiscRoutine);
        }
        StopAllCoroutines();

        // Only a first start in a tutorial marks the tutorial as unfinished and arms the idle bot
        // takeover.
        if (LevelManager.Instance.level.isTutorialLevel && !respawn)
        {//First start in a tutorial match
            hasCompletedTutorial = false;
            dropInAIOnTimeOut = true;
        }

        // Set after coroutines are stopped, so no old respawn routine can add to the new count.
        HasDiscs = startDiscs;
        character.SetMeleeDiscs(0);
        thrownDiscs.Clear();
        thrownGoldenDisc = null;
        HasGoldenDisc = HoldingGoldenDisc.No;
        SetAppearanceColors(character.Color);
        bamboozledTimeUI.GetComponent<Animator>().SetTrigger("Init");
        slimeTimeUI.GetComponent<Animator>().SetTrigger("Init");
        goldenTimeUI.GetComponent<Animator>().SetTrigger("Init");

        // A revive leaves the revive UI animator's state alone; only a fresh spawn reinitializes
        // it.
        if (respawn == false)
            reviveTimeUI.GetComponent<Animator>().SetTrigger("Init");

        // Leftover revive progress is cleared, together with its UI, particles and looping sound.
        if (reviveTimer > 0)
        {
            reviveTimer = 0;
            reviveTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
            revivingPFX.Stop();
            if (reviveSFXInstance.isValid())
            {
                reviveSFXInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                reviveSFXInstance.release();
            }
        }
        if (skullPFX != null)
            skullPFX.Clear();
        character.anim.SetBool("IsRetrieving", false);
        retrievePFX.SetActive(false);
        controlledPFX.SetActive(false);
        disguiseAnimator.SetTrigger("Init");

        // A full reset drops every power. InvalidateRescueCharge runs first, so any corpse relying
        // on this player's specialist charge is released.
        if (resetPowerups)
        {
            InvalidateRescueCharge();
            activePowerup = PowerupType.None;
            StopShield();
            powerupHistory.Clear();
            hasCreatedDecoy = false;
        }
        ApplyWideSlashScale(activePowerup);
        miniDiscsCollected = 0;
        miniDiscsRequired = 0;

        // Until another player lands a hit, a death is credited as suicide.
        SetKiller(this, Actor.KillerType.Suicide, 0f);

        character.IsVisible = false;
        IsShielded = false;

        character.SetFacialExpression(character.spawnFace, 1.2f);
        if (!respawn)
        {
            goldenHoldTime = 0.0f;
            goldenDiscKills = 0;
            killsThisRound = 0;
            hasCreatedDecoy = false;
        }
        else
        {
            // Queues one disc, or two with ExtraDisc, to arrive after 1.75 s, unless two are
            // already held or owed.
            if (spawnNewDisc && HasDiscs + pendingDiscs < 2)
            {
                RespawnDisc(1.75f, !EnumExt.HasPowerup(activePowerup, PowerupType.ExtraDisc) ? 1 : 2);
            }
            if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
            {
                hasCreatedDecoy = false;
            }
            TriggerCharacterAnim("Appear");
            IsInvulnerable = true;
            StartCoroutine(SpawnIn(true));
        }

        // Edge protection settings 0, 1 and 2 become the edgeAssist strength used by
        // SlowDownForHazards; any other value leaves edgeAssist unchanged.
        switch (SettingsManager.Instance.MatchSettings.edgeProtection)
        {
            case 0: //no edge protection
                edgeAssist = 0f;
                break;
            case 1: //slow down and bump off
                edgeAssist = 0.5f;
                break;
            case 2: //extreme bump off
                edgeAssist = 1f;
                break;
        }
    }

    /// <summary>
    /// Softens movement toward a hazard edge for human players who are not dashing or stunned. It
    /// finds the hazard normal near the player, and when movement runs against it, removes part of
    /// the movement along that normal. Below full strength, the removed share grows with the number
    /// of probe steps. Example: edgeAssist 0.5 with 3 steps gives 0.5 × 3/5 = 0.3, so 30% of that
    /// component is removed. At strength 1 all of it is removed, and a probe point already on the
    /// hazard also gets a push back out.
    /// </summary>
    protected override Vector2 SlowDownForHazards(Vector2 moveAmount)
    {
        if (IsDashing || IsStunned || playerType == PlayerType.Bot)
        {
            return moveAmount;
        }

        //It doesn't feel right to slow down at the point when they can still veer off the edge because of dashing, only when steering directly into a wall
        //Thus, we should get the furthest direction we can be pushed in from

        Vector2 startingPosition = transform.position;

        if (edgeAssist < 0.95f)
        {
            // Weaker settings probe from a point half a step ahead, so slowing starts only when
            // actually steering into the edge.
            startingPosition += moveAmount * Time.fixedDeltaTime * 0.5f;
        }

        //move forward until the normal is no longer facing us, this means we have found the 'exit point'. 
        //We must use this exit point as our dot product rather than the starting point, as it may have changed when we moved forward!
        int steps;
        Vector2 hazardNormal = GetHazardNormal(startingPosition, physicsColliderRadius * 1.5f, physicsColliderRadius * 0.4f, out steps);

        if (hazardNormal == Vector2.zero || Vector3.Dot(hazardNormal, moveAmount) >= 0f)
        {
            return moveAmount;
        }
        else
        {
            Vector2 newMoveAmount = moveAmount;
            // At full strength, a probe point already on the hazard adds a push along the normal,
            // scaled by move speed and slideFactorMin.
            if (edgeAssist >= 0.95f)
            {
                if (LevelManager.Instance.IsPointOnHazard(startingPosition))
                {
                    newMoveAmount = newMoveAmount + hazardNormal * GetMoveSpeed() * Time.fixedDeltaTime * slideFactorMin;
                }
            }

            //calculate edge assist based on how many steps away from the edge we are
            float edgeForceDiminisher = edgeAssist;
            if (edgeAssist <= 0.95f)
            {
                // Steps are clamped to the range 1 to 5 and mapped to 0.2 through 1.0.
                float stepsNormalized = (Mathf.Clamp(steps, 1, 5) / 5f);
                edgeForceDiminisher = edgeAssist * stepsNormalized;
            }

            return newMoveAmount - (Vector2.Dot(hazardNormal, moveAmount) * hazardNormal * edgeForceDiminisher);
        }
    }

    /// <summary>
    /// Start of a round outside test mode: plays the appear animation, runs SpawnIn, and increments
    /// the input's round counter.
    /// </summary>
    public void GetReady()
    {
        if (!GameManager.Instance.testMode)
        {
            TriggerCharacterAnim("Appear");
            StartCoroutine(SpawnIn());
            ++playerInput.roundsSinceLastInputReceived;
        }
    }

    /// <summary>
    /// Spawn timeline. At 0 s the character shows facing down without a shadow and becomes
    /// invulnerable. At 0.2 s the shadow returns. At groundSlamDelayOnSpawn the spawn powers apply
    /// and the ground slam plays. Walking is allowed 0.5 s later if play is under way, and
    /// invulnerability ends 0.5 s after that, unless temporaryInvulnerability started
    /// TemporaryInvulnerability, which ends it on its own schedule.
    /// </summary>
    IEnumerator SpawnIn(bool temporaryInvulnerability = false)
    {
        character.IsVisible = true;
        RotateSnapTo(new Vector2(0f, -1f));
        shadow.SetActive(false);
        IsInvulnerable = true;
        character.anim.SetFloat("MoveSpeed", 0f);

        character.SetFacialExpression(character.spawnFace, 1f);

        ParticleManager.Instance.PlayPFXFor(this, PFXType.SpawnBurst, transform.position);
        AudioManager.Instance.PlayOneShotAt("event:/combat/spawnin_whoosh", transform.position);

        yield return new WaitForSeconds(0.2f);

        shadow.SetActive(true);

        // Subtracting the 0.2 s already waited makes the slam land at groundSlamDelayOnSpawn after
        // the start.
        yield return new WaitForSeconds(character.groundSlamDelayOnSpawn - 0.2f);

        // An existing Shield power is shown again; otherwise a player who qualifies for
        // autobalance gets a free shield.
        if (EnumExt.HasPowerup(activePowerup, PowerupType.Shield))
        {
            IsShielded = true;
        }
        else if (IsPlayerElligibleForAutobalanceShield())
        {
            StartShield();
        }

        // In hide and seek, seekers lose all powers and hiders start with Disguise.
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsSeeker)
            {
                ClearPowerups();
            }
            else
            {
                seekerPFX.gameObject.SetActive(false);
                StartPowerup(PowerupType.Disguise);
            }
        }

        //Give all powerup's at start
        if (SettingsManager.Instance.debugMode && Application.platform != RuntimePlatform.OSXEditor && SettingsManager.Instance.MatchSettings.availablePowerups != Powerup.AllPowerups())
        {
            // Debug mode hands out every power the level allows.
            foreach (PowerupType power in (LevelManager.Instance.possiblePowerups))
            {
                StartPowerup(power);
            }
        }
        // When the cosmetic system handles the spawn effect (it returns true), the default ground
        // slam is skipped.
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Apparition(this))
            ParticleManager.Instance.PlayPFX(PFXType.GroundSlam,
                transform.position, character.Color, transform);
        playerInput.StartVibration(0.5f, 0.2f);
        Camera3D.Instance.Shake(1.2f, 0.2f);

        if (temporaryInvulnerability)
        {
            StartCoroutine(TemporaryInvulnerability(timeImmuneDuration));
        }

        yield return new WaitForSeconds(0.5f);

        // Walking is granted here only during Playing; otherwise Go unlocks it later.
        if (GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            isSpawningIn = false;
            canWalk = true;
            TriggerCharacterAnim("StopAppear");
        }

        canRotate = true;

        yield return new WaitForSeconds(0.5f);

        if (temporaryInvulnerability)
        {
            //Spawn protect finished. Do not set IsInvulnerable = False
        }
        else
        {
            IsInvulnerable = false;
        }
    }

    /// <summary>
    /// DOComplete finishes any running tween first, so From() grows the effect from zero to a scale
    /// of 1 with an overshoot.
    /// </summary>
    public void ShowSeekerPFX()
    {
        seekerPFX.transform.DOComplete();
        seekerPFX.gameObject.SetActive(true);
        seekerPFX.transform.localScale = Vector3.one;
        seekerPFX.transform.DOScale(0f, 0.3f).From().SetEase(Ease.OutBack);
    }

    /// <summary>
    /// Shrinks the effect over 0.3 s and deactivates it when the tween completes; does nothing when
    /// it is already hidden.
    /// </summary>
    public void HideSeekerPFX()
    {
        if (seekerPFX.gameObject.activeSelf)
        {
            seekerPFX.transform.DOComplete();
            seekerPFX.transform.DOScale(0f, 0.3f).SetEase(Ease.OutSine).OnComplete(() => seekerPFX.gameObject.SetActive(false));
        }
    }

    /// <summary>
    /// The autobalance shield goes to a player that GameManager counts as losing (with argument 4),
    /// outside hide and seek, without Shield, and holding fewer powers than maxActivePowerups.
    /// </summary>
    public bool IsPlayerElligibleForAutobalanceShield()
    {
        if (EnumExt.HasPowerup(activePowerup, PowerupType.Shield))
            return false;
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
            return false;
        return SettingsManager.Instance.MatchSettings.autoBalance
            && GameManager.Instance.IsALosingPlayer(this, 4) && powerupHistory.Count < maxActivePowerups;
    }

    /// <summary>
    /// Round start: unlocks movement, sets hide and seek expressions and queues starting discs.
    /// Seekers get one disc and their physics collider back, and hiders get none. Other modes get
    /// one disc, or two with ExtraDisc, after combatDelayAtStart (0 in trailer mode).
    /// </summary>
    public void Go()
    {
        isSpawningIn = false;
        canWalk = true;
        canRotate = true;

        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsSeeker)
            {
                character.SetFacialExpression(FacialExpression.content, 0.7f);
            }
            else
            {
                character.SetFacialExpression(FacialExpression.worried, 0.7f);
            }
        }
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsSeeker)
            {
                RespawnDisc(SettingsManager.Instance.trailerMode ? 0f : combatDelayAtStart, 1);
                physicsCollider.enabled = true;
            }
        }
        else
        {
            RespawnDisc(SettingsManager.Instance.trailerMode ? 0f : combatDelayAtStart, !EnumExt.HasPowerup(activePowerup, PowerupType.ExtraDisc) ? 1 : 2);
        }

        if (!GameManager.Instance.testMode)
        {
            InitLeaderIcon();

            // Shows the dash hint to tutorial players who have not dashed yet.
            if (LevelManager.Instance.level.isTutorialLevel && !hasCompletedTutorial && (metadata.Dashes == 0))
            {
                StartCoroutine(playerInput.ShowDashHint(3f, true));
            }
        }
    }

    /// <summary>
    /// Refreshes input before the base physics step, so movement uses this step's sticks. Then it
    /// settles revive progress. A step with rescuers revives once the timer reaches reviveDuration.
    /// A step without them drains the timer at four times real rate, and reaching zero releases the
    /// specialist reservation and hides the revive UI. Example: 2 s of progress drains away in 0.5
    /// s.
    /// </summary>
    protected override void FixedUpdate()
    {
        SynchronizeInputIntent();

        base.FixedUpdate();

        if (this.gettingRevivedThisFrame)
        {
            gettingRevivedThisFrame = false;
            if (this.reviveTimer >= reviveDuration)
            {
                Revive();
                this.reviveTimer = 0;
            }
        }
        else if (this.reviveTimer > 0)
        {
            if (revivingPFX.isPlaying)
            {
                revivingPFX.Stop();
            }
            this.reviveTimer -= Time.fixedDeltaTime * 4f;
            if (this.reviveTimer <= 0)
            {
                ReleaseRescueReservation();
                this.reviveTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
                this.revivingPFX.Stop();
                if (reviveSFXInstance.isValid())
                {
                    reviveSFXInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    reviveSFXInstance.release();
                }
            }
        }
        else
        {
            this.reviveTimer = 0;
        }

        // Aim directions are sampled once aimTimer passes half of aimStartTime, keeping the ten
        // most recent, so ThrowDisc can compare the final aim with where the aim pointed ten steps
        // earlier.
        if (aimTimer > aimStartTime * 0.5f)
        {
            if (rotationQueue.Count >= 10)
            {
                rotationQueue.Dequeue();
            }
            // Without explicit aim, the last move direction stands in.
            rotationQueue.Enqueue(inputAimIsExplicit ? ResolveAimDirection().normalized : lastInputMove.normalized);
        }
    }

    /// <summary>
    /// Copies aim, and optionally move, from PlayerInput. When explicit aim is released while the
    /// player is not moving, the last aim becomes lastInputMove so the facing is kept. With
    /// synchronizeMove false and ReverseInputs active, explicit aim is inverted here; with
    /// synchronizeMove true the inversion is left to CalculateWalk.
    /// </summary>
    public void SynchronizeInputIntent(bool synchronizeMove = true)
    {
        bool previousAimWasExplicit = inputAimIsExplicit;
        if (synchronizeMove)
        {
            inputMove = playerInput.inputMove;
        }
        inputAim = playerInput.inputAim;
        inputAimIsExplicit = playerInput.inputAimIsExplicit;
        if (previousAimWasExplicit && !inputAimIsExplicit
            && playerInput.inputMove.sqrMagnitude <= 0.0001f
            && lastInputAim.sqrMagnitude > 0.0001f)
        {
            lastInputMove = lastInputAim;
        }
        if (!synchronizeMove && AreInputsReversed && inputAimIsExplicit)
        {
            inputAim *= -1f;
        }
        if (inputAimIsExplicit)
        {
            ResolveAimDirection();
        }
    }

    public bool AreInputsReversed
    {
        get
        {
            return EnumExt.HasPowerup(activePowerup, PowerupType.ReverseInputs);
        }
    }
    /// <summary>
    /// Oldest queued aim direction, or zero when nothing has been sampled.
    /// </summary>
    public Vector2 AimSpinReference
    {
        get
        {
            return rotationQueue.Count > 0 ? rotationQueue.Peek() : Vector2.zero;
        }
    }

    /// <summary>
    /// Per-frame upkeep in a fixed order: idle takeover, TimeImmune scaling, speed effect, bounds
    /// check, hiding in plants, disarm and attack counters, the ReverseInputs and golden disc
    /// timers, fire, slime and revive UI, recall effects, disguise start and breaking, animator
    /// speed, vibration stop, then distance and fire-extinguish tracking.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        //ChecIfPlayerIsAFK
        if (!NetMode.PlayableOnline && dropInAIOnTimeOut && SettingsManager.Instance.GameOptions.conventionMode)
        {
            // In offline convention play, a tutorial player without input for 20 s during play or
            // transitions is replaced by a bot.
            if (GameManager.Instance.gameState == GameManager.GameState.Playing || GameManager.Instance.gameState == GameManager.GameState.TransitionOut || GameManager.Instance.gameState == GameManager.GameState.TransitionIn)
            {
                playerInput.timeSinceLastInputReceived += Time.deltaTime;
                if (LevelManager.Instance.level.isTutorialLevel && !hasCompletedTutorial)
                {
                    if (playerInput.timeSinceLastInputReceived > 20f)
                    {
                        Debug.Log("Spent too long in tutorial");
                        DropInAI();
                    }
                }
            }
        }


        if (EnumExt.HasPowerup(activePowerup, PowerupType.TimeImmune) && GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            // Cancels global slow motion for this player. Example: a Time.timeScale of 0.4 gives a
            // timeScaler of 2.5, and a timeScale of 0 leaves it at 1.
            timeScaler = (Time.timeScale > 0f) ? (1f / Time.timeScale) : 1f;

            if (timeImmuneTimer > 0f)
            {
                timeImmuneTimer -= Time.deltaTime;
            }
            else
            {
                // Once the immunity window has run out, the power ends when the current time scale
                // is within 0.4 of TimeKeeper's target; for example, target 1 and current 0.7.
                if ((TimeKeeper.Instance.targetScale - Time.timeScale) < 0.4f)
                {
                    timeImmuneTimer = 0f;
                    activePowerup &= ~PowerupType.TimeImmune;
                    timeScaler = 1f;
                    timeImmunePFX.Stop();
                }
            }
        }
        else
        {
            timeScaler = 1f;
        }

        if (actorState == ActorState.Alive && !IsDisguised && EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster))
        {
            moveFasterPFX.gameObject.SetActive(true);
        }
        else
        {
            moveFasterPFX.gameObject.SetActive(false);
        }

        if (GameManager.Instance.gameState == GameManager.GameState.Playing && actorState != ActorState.Dead)
        {
            CheckIfPlayerIsInBounds();
        }
        else if (GameManager.Instance.gameState == GameManager.GameState.NoMatch || actorState == ActorState.Dead)
        {//No match or player is dead
            if (isOutOfBounds)
            {//force a reset just in case. This will also play the revive anim when the player dies out of bounds
                isOutOfBounds = false;
                StopOutOfBoundsEffect();
            }
        }

        //Turn on obstacles obscure
        if (isWading && velocity.magnitude < illuminationRadius && !IsAttacking)
        {
            // Wading in plants below a speed of 12 (illuminationRadius) without attacking hides
            // the player.
            IsHidden = true;
            metadata.TimeInPlants += Time.deltaTime;
        }
        else
        {
            IsHidden = false;
        }

        //Get back melee if disarmed
        if (HasDiscs > 0)
        {
            // Holding any disc ends the disarmed state.
            IsDisarmed = false;
        }

        // Outside an attack cooldown, attack and disarm counts are refilled every frame.
        if (isCoolingAttack == false)
        {
            attacksLeft = HasDiscs; //We don't reset attacksLeft until after the attack to allow for the 3-warning
            disarmsLeft = 1;
        }

        //Cue revert inputs timer
        RunReverseInputsTimer();

        //Golden Frisbee Timer / Survival Timer
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            RunGoldenDiscTimer();
        }

        if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
        {
            // The golden glow follows the disc in the right hand.
            goldenDiscPFX.position = character.rightDisc.transform.position;
        }

        //You are on fire status
        if (isOnFire && burnTimer < burnDuration)
        {
            metadata.TimeOnFire += Time.deltaTime;
            if (GameManager.Instance.gameState == GameManager.GameState.Playing)
            {
                playerInput.StartVibration((burnTimer / burnDuration * 0.5f) + slideFactorMin, 0f);
            }

            // Fire goes out when movement has built extinguishAmount up to 1, or when the player
            // stands on a wet floor.
            if (extinguishAmount >= 1f || IsOnWetFloor)
            {
                ToggleFire(false, true);
                metadata.FiresExtinguished++;
            }
        }

        //Is slimed UI
        if (isSlimeTiming && slimeTimer < slimeDuration)
        {
            if (!IsFrozen && IsSlimed)
            {
                // The fill eases toward the remaining slime fraction at a rate of 30 per second
                // instead of jumping.
                slimeTimeUIClock.fillAmount = Mathf.Lerp(slimeTimeUIClock.fillAmount, 1f - Mathf.Clamp(slimeTimer / Actor.slimeDuration, 0, 1f), Time.deltaTime * 30f);
            }
            metadata.TimeSlimed += Time.deltaTime;
        }

        if (IsFrozen && freezeTimer < freezeDuration)
        {
            slimeTimeUIClock.fillAmount = 0f;
            metadata.TimeSlimed += Time.deltaTime;
        }
        //Is revived UI
        if (reviveTimer > 0)
        {
            // The revive clock and the sound parameter both follow reviveTimer / reviveDuration.
            this.reviveTimeUIClock.fillAmount = this.reviveTimer / reviveDuration;
            if (reviveSFXInstance.isValid())
                reviveSFXInstance.setParameterByName("retrieveCharge", this.reviveTimeUIClock.fillAmount);
        }

        //Retrieve charge
        if (this.retrieveCharge > 0 && GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            this.retrievePFX.SetActive(true);
            character.anim.SetBool("IsRetrieving", true);
            if (GameManager.Instance.gameState == GameManager.GameState.Playing)
            {
                if (EnumExt.HasPowerup(activePowerup, PowerupType.ControlledDisc))
                {
                    // Vibration grows with the charge. At the 1.4 cap it is 0.29 with
                    // ControlledDisc, and about 0.62 on the other branch.
                    playerInput.StartVibration((this.retrieveCharge * 0.1f) + 0.15f, 0f);
                    this.controlledPFX.SetActive(true);
                }
                else
                {
                    playerInput.StartVibration(0.15f + (retrieveCharge * 0.333f), 0f);
                }
            }
        }
        else
        {
            this.StopRetrieve();
        }

        //Start Disguise powerup effect and also disguise timers
        float disguiseWalkFactor = 5.5f;
        // Disguising needs a speed below 5.5, or below speedLimit in the seeking phase, plus no
        // stun, show-off, dash, lunge, freeze, spawn animation or plant hiding.
        if (GameManager.Instance.IsInSeekingPhase == true)
        {
            disguiseWalkFactor = this.speedLimit;
        }
        if (EnumExt.HasPowerup(activePowerup, PowerupType.Disguise) && velocity.magnitude < disguiseWalkFactor && IsStunned == false && isShowingOff == false && IsDashing == false && isLunging == false && IsFrozen == false && canWalk == true && isSpawningIn == false && IsHidden == false && GameManager.Instance.gameState == GameManager.GameState.Playing && actorState == ActorState.Alive)
        {
            if (IsDisguised == false)
            {
                // The countdown itself runs only below a speed of 0.5 and scales with timeScaler;
                // disguising is blocked during the reveal phase.
                if (velocity.magnitude < 0.5f)
                {
                    disguiseTimer += Time.deltaTime * timeScaler;
                    if (disguiseTimer >= Player.disguiseStartDuration && GameManager.Instance.IsInRevealPhase == false)
                    {
                        IsDisguised = true;
                    }
                }
            }
        }
        else if (GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            // When those conditions fail, the disguise breaks, except for a living hider outside
            // the hiding phase, who keeps it.
            if (IsHider == false || actorState != ActorState.Alive || GameManager.Instance.IsInHidingPhase == true)//hide and seek allows wild disguise breaking during the hiding phase
            {
                BreakDisguise();
            }
        }

        if (IsDisguised)
        {
            metadata.TimeDisguised += Time.deltaTime;
            timeInCurrentDisguise += Time.deltaTime;
        }

        // Animators run at timeScaler, so TimeImmune players keep animating at full speed during
        // slow motion.
        character.anim.speed = timeScaler;
        shieldAnimator.speed = timeScaler;

        if (GameManager.Instance.gameState == GameManager.GameState.Paused || GameManager.Instance.gameState == GameManager.GameState.NoMatch || GameManager.Instance.gameState == GameManager.GameState.Loading)
        {
            playerInput.StopVibration();
        }

        metadata.MoveDistance += (transform.position - positionLastFrame).magnitude;
        // Distance moved since last frame feeds extinguishing, except in the frame right after a
        // teleport, so the jump does not count. Example: moving one dashDistance adds 0.24, so
        // about 4.2 dash distances put the fire out.
        if (isOnFire && TimeKeeper.Instance.TimeSince(lastTeleportTimestamp) > Time.deltaTime && canUseTeleportal)
        {
            extinguishAmount += (transform.position - positionLastFrame).magnitude / dashDistance * 0.24f;
        }
        positionLastFrame = transform.position;

        if (IsDisarmed)
        {
            metadata.TimeDisarmed += Time.deltaTime;
        }

        UpdateLeaderIcon();
    }

    /// <summary>
    /// With ReverseInputs, move and explicit aim are negated before the base walk calculation, and
    /// bamboozled time is counted. FixedUpdate starts each step by reloading these fields from
    /// PlayerInput, so a negation from one step is replaced by fresh input in the next.
    /// </summary>
    protected override Vector2 CalculateWalk()
    {
        if (AreInputsReversed)
        {
            inputMove *= -1;
            if (inputAimIsExplicit)
            {
                inputAim *= -1;
            }
            metadata.TimeBamboozled += Time.fixedDeltaTime;
        }
        return base.CalculateWalk();
    }

    /// <summary>
    /// Builds the speed as a chain. It starts from walk or unarmed speed, applies ×0.8 for the
    /// golden disc unless MoveFaster, and ×1.4 for MoveFaster unless holding the golden disc. Aim
    /// speed replaces it while aiming or blends in after aiming, and retrieve or controlled speed
    /// replaces it while recalling (half walk speed with mobile recall). Then wading, slime and
    /// hider factors apply, and the result is multiplied by timeScaler clamped to the range 1 to
    /// 1.75. Example: walkSpeed 10 with MoveFaster gives 14.
    /// </summary>
    protected override float GetMoveSpeed()
    {
        float resultingWalkSpeed = this.walkSpeed;
        if (IsDisarmed)
            resultingWalkSpeed = this.walkSpeedUnarmed;
        else
            resultingWalkSpeed = this.walkSpeed;

        if (this.HasGoldenDisc == HoldingGoldenDisc.IsHolding && !EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster))
        {//golden disc slow
            resultingWalkSpeed *= 0.8f;
        }

        if (EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster)
            && HasGoldenDisc != HoldingGoldenDisc.IsHolding)
        {
            resultingWalkSpeed *= 1.4f;
        }

        if (IsAiming)
        {
            resultingWalkSpeed = this.aimSpeed;
        }
        else if (aimMoveLag > 0f)
        {
            // While aimMoveLag is above zero it shrinks over aimMoveLagDuration, and the speed is
            // blended toward aimSpeed by its eased value.
            aimMoveLag -= Time.fixedDeltaTime * timeScaler * (1f / aimMoveLagDuration);
            resultingWalkSpeed = Mathf.Lerp(resultingWalkSpeed, aimSpeed, Easing.EaseOut(aimMoveLag));
        }

        if (retrieveCharge > 0)
        {
            resultingWalkSpeed = (!EnumExt.HasPowerup(activePowerup, PowerupType.ControlledDisc)) ? retrieveSpeed : controlledSpeed;
            if (CanWalkDuringOrdinaryRecall())
            {
                resultingWalkSpeed = walkSpeed * 0.5f;
            }
        }

        if (isWading)
        {
            resultingWalkSpeed *= wadeFactor;
        }

        if (IsSlimed)
        {
            resultingWalkSpeed *= slimedFactor;
        }

        if (IsHider && GameManager.Instance.IsInSeekingPhase)
        {//hide durante seek phase
            resultingWalkSpeed *= hideFactor;
        }

        return resultingWalkSpeed * Mathf.Clamp(timeScaler, 1f, 1.75f);
    }

    /// <summary>
    /// In hide and seek only the side whose phase it is may dash. A fall already past
    /// fallAffordance cannot be dashed out of. A successful Teleport takes the dash press and also
    /// saves a fall still within the affordance. Otherwise a normal dash runs: MoveFaster raises
    /// its force by 1.25, and DashThroughWalls drops the obstacle layer from collisions until
    /// CalculateDash restores it.
    /// </summary>
    public override bool Dash()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if((IsHider && GameManager.Instance.IsInHidingPhase == false) || (IsSeeker && GameManager.Instance.IsInSeekingPhase == false))
            {
                return false;
            }
        }
        //cancel any fall
        if (actorState == ActorState.Falling && fallTimer > fallAffordance)
        {
            return false;
        }

        //Instant dash bonus (work out if opponent is close to us/front and dash us towards them if they are)
        if (IsStunned == false && isShowingOff == false && isLunging == false && Teleport() == true)
        {
            if (actorState == ActorState.Falling)
            {//cancel any fall (defence tactic)
                FallSaved();
            }
            character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
            return true;
        }
        else if (base.Dash())
        {
            AudioManager.Instance.PlayOneShotAt("event:/combat/dash", transform.position);

            character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
            if (EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster))
            {
                // dashTimer starts at 20% of the duration, so the dash runs for the remaining 80%.
                dashForce *= 1.25f;
                dashTimer = dashDuration * 0.2f;
                dashCooldownTimer = dashCooldown * 0.6f;
            }
            if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
            {
                dashTimer = dashDuration * slideFactorMin;
            }

            //dash through walls
            if (EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls))
            {
                insidesCollider.enabled = true;
                // XOR turns the obstacle bits off when they are set; CalculateDash turns them back
                // on with OR.
                collisionLayer ^= obstacleLayer;
            }
            metadata.Dashes += 1;

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// When a dash reaches its end but DashThroughWalls leaves the player inside an obstacle, the
    /// dash is extended: dashTimer goes back to 40% and movement continues in the same direction.
    /// The obstacle layer is restored only once the player is clear of obstacles.
    /// </summary>
    protected override Vector2 CalculateDash()
    {
        if (IsDashing && dashTimer >= dashDuration)
        {
            if (EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls))
            {
                if (Physics2D.OverlapCircle(transform.position, 0.3f, obstacleLayer))
                {
                    dashTimer = dashDuration * 0.4f;
                    if (dashCooldownTimer < dashTimer)
                    {
                        dashCooldownTimer = dashDuration;
                    }
                    return dashDirection * currentDashAmt;
                }
                collisionLayer |= obstacleLayer;
            }
            insidesCollider.enabled = false;
        }
        return base.CalculateDash();
    }

    /// <summary>
    /// While inside an obstacle during a wall dash, the hazard stop is skipped so the player is not
    /// halted inside the wall.
    /// </summary>
    protected override void StopDashOnHazards()
    {
        if (stopDashOnHazards && !canWalk && !IsStunned && EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls)
            && Physics2D.OverlapCircle(transform.position, 0.3f, obstacleLayer))
        {
            return;
        }
        base.StopDashOnHazards();
    }

    /// <summary>
    /// Squish checks are skipped while dashing with DashThroughWalls, since obstacles are passable
    /// then.
    /// </summary>
    public override void CheckForSquishing(ref Vector3 newPosition, int recursionDepth = 0)
    {
        if (IsDashing && EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls))
        {
            return;
        }
        base.CheckForSquishing(ref newPosition, recursionDepth);
    }

    /// <summary>
    /// Player-on-player contact. It first tries a team disc swap. It then credits a golden disc
    /// carrier as killer, when this player's last attacker was nobody else. Finally it lets a
    /// dashing player knock one disc out of a non-dashing player's hands when the match setting
    /// allows.
    /// </summary>
    public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
        base.CollisionEnter2D(normal, collider);
        if (actorState == ActorState.Dead)
        {
            return;
        }

        if (collider.CompareTag("Player"))
        {
            Actor actor = collider.GetComponent<Actor>();
            Player otherPlayer = actor as Player;
            SwapDiscsWithOtherPlayer(otherPlayer);

            if (actor.actorState == ActorState.Dead)
            {
                return;
            }

            if (otherPlayer != null)
            {
                if (otherPlayer.HasGoldenDisc == HoldingGoldenDisc.IsHolding)
                {
                    if (this.killer != null)
                    {
                        if ((this.killer == this) || (this.killer == actor))
                        {//you can only credit the golden disc kill if kill if the killer was trying to kill you or yourself                        
                            SetKiller(actor, Actor.KillerType.GoldenDisc, (IsFrozen) ? 3f : timeImmuneDuration);
                        }
                    }
                }
            }

            if (actor.IsDashing)
            {
                playerInput.StartVibration(0.3f, 0.3f);
            }

            if (!IsDashing && actor.IsDashing && SettingsManager.Instance.MatchSettings.dashDisarmsOpponents && HasDiscs > 0)
            {
                // The disc flies away from the attacker. Slow motion is skipped in golden disc
                // matches unless this player holds the golden disc.
                Vector3 dropDirection = -(collider.transform.position - transform.position).normalized;
                if ((SettingsManager.Instance.matchType != SettingsManager.MatchType.GoldenDisc) || (HasGoldenDisc == HoldingGoldenDisc.IsHolding))
                {
                    TimeKeeper.Instance.SlowMoEffect(slideFactorMin, 0.1f, 0.2f, false);
                }
                DropDisc(dropDirection * 2f, false);
                metadata.DisarmedByPlayers++;
            }
            else
            {
                if (IsDashing)
                {
                    metadata.Pushes += 1;
                }
            }
            return;
        }
    }

    public override void StartPushback(Vector2 direction, float duration, float stunDuration = 0)
    {
        base.StartPushback(direction, duration, stunDuration);
        if (stunDuration > 0 &&
            // If frozen, they'll play the freeze hurt anim instead
            !IsFrozen)
        {
            character.SetFacialExpression(FacialExpression.hurt, 0.7f);
        }
    }

    protected override void CooldownStun()
    {
        base.CooldownStun();
        if (IsStunned && stunTimer >= pushStunDuration)
        {
            character.facialExpressionTimer = 0.1f;
        }
    }

    /// <summary>
    /// Leaving bounds starts a countdown of 3 s, or 3.75 s while the boundary shrinks. After the
    /// first 20% has passed, the danger pulse and arrow show; the pulse frequency rises from 3 to
    /// 20 as eased progress grows, and the warning sound plays when the pulse crosses 0.8 upward.
    /// At zero the player dies, but only if still outside. Example: with 3 s, the effect starts
    /// when 2.4 s remain.
    /// </summary>
    void CheckIfPlayerIsInBounds()
    {
        if (!LevelManager.Instance.IsInBounds(transform.position))
        {
            if (!isOutOfBounds)
            {
                isOutOfBounds = true;
                if (LevelManager.Instance.isLevelBoundaryShrinking)
                {
                    outOfBoundsDuration = 3.75f;
                }
                else
                {
                    outOfBoundsDuration = 3f;
                }
                outOfBoundsTimer = outOfBoundsDuration;
            }
        }
        else if (isOutOfBounds)
        {
            isOutOfBounds = false;
            playerInput.StopVibration();
        }

        if (isOutOfBounds)
        {
            if (outOfBoundsTimer > 0f && actorState == ActorState.Alive)
            {
                float easedProgress = Easing.EaseIn(1f - outOfBoundsTimer / outOfBoundsDuration);
                outOfBoundsTimer -= Time.deltaTime;
                if (outOfBoundsTimer <= outOfBoundsDuration * 0.8f)
                {
                    StartOutOfBoundsEffect();
                    // The 3π/2 phase makes the pulse start at 0 when the effect begins.
                    float sin = 0.5f + Mathf.Sin((3f * Mathf.PI / 2f) + ((outOfBoundsDuration * 0.8f) - outOfBoundsTimer) * (3f + easedProgress * 17f)) * 0.5f;
                    if (sin > 0.8f && character.DangerEffect <= 0.8f)
                    { //the player is just entering worst case danger, so make an effect
                        AudioManager.Instance.PlayOneShotAndSetParameter("event:/death/outofbounds_warning", "pitch", easedProgress, transform);
                    }
                    character.DangerEffect = sin;
                    outOfBoundsArrow.alpha = sin;
                }
                else
                {
                    character.DangerEffect = 0f;
                }
                playerInput.StartVibration(easedProgress * 0.5f, 0);
                metadata.TimeOutOfBounds += Time.fixedDeltaTime;
            }
            else if (outOfBoundsTimer <= 0f)
            {
                playerInput.StopVibration();
                StopOutOfBoundsEffect();
                if (!LevelManager.Instance.IsInBounds(transform.position))
                {//Extra safephrase (in case of bug with level boundary shrinking)
                    Die(Actor.DeathType.outofbounds);
                }
            }
        }
        else
        {
            StopOutOfBoundsEffect();
        }
    }

    /// <summary>
    /// While team revives are on and this player can act, standing on a dead teammate's death
    /// collider feeds that teammate's revive. The death collider is a child of the player, hence
    /// the parent lookup, and the vibration follows revive progress.
    /// </summary>
    public override void OnTriggerStay2D(Collider2D collider)
    {
        if (SettingsManager.Instance.MatchSettings.teamRevives && actorState == ActorState.Alive && canWalk == true && IsFrozen == false && IsStunned == false)
        {//revive teammates underneath us
            if (collider.gameObject.layer == LayerMask.NameToLayer("PlayerDeath"))
            {
                Player potentialDeadTeammate = collider.transform.parent.GetComponent<Player>();
                if (potentialDeadTeammate != null && potentialDeadTeammate != this)
                {
                    if (potentialDeadTeammate.actorState == ActorState.Dead)
                    {
                        if (!GameManager.Instance.AreOpponents(potentialDeadTeammate, this))
                        {
                            playerInput.StartVibration(potentialDeadTeammate.reviveTimer / reviveDuration, 0.1f);
                            potentialDeadTeammate.AddReviveTime(this);
                        }
                    }
                }
            }
        }
        base.OnTriggerStay2D(collider);
    }

    /// <summary>
    /// With DashThroughWalls, a teleportal is ignored unless the player is in front of it and
    /// moving against its up direction.
    /// </summary>
    public override void OnTriggerEnter2D(Collider2D collider)
    {
        if (canUseTeleportal && collider.CompareTag("Teleportal"))
        {
            moveFasterPFX.gameObject.SetActive(false);
            if (EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls))
            {
                if (Vector2.Dot((transform.position - collider.transform.position).normalized, collider.transform.up) < 0.0f || Vector2.Dot(velocity.normalized, collider.transform.up) >= 0.0f)
                {
                    return;
                }
            }
        }

        base.OnTriggerEnter2D(collider);

        // Entering a dead player's death collider also tries a disc swap, such as taking a disc
        // from a fallen teammate.
        if (collider.gameObject.layer == LayerMask.NameToLayer("PlayerDeath"))
        {
            Player teamMateBelowUs = collider.transform.parent.GetComponent<Player>();
            if (teamMateBelowUs != null)
            {
                if (teamMateBelowUs != this)
                {
                    SwapDiscsWithOtherPlayer(teamMateBelowUs);
                }
            }
        }
    }

    /// <summary>
    /// Counts a dash that carries the player over a hazard.
    /// </summary>
    public override void OnTriggerExit2D(Collider2D collider)
    {
        base.OnTriggerExit2D(collider);
        if (IsDashing && IsPositionOverHazard(transform.position))
        {
            metadata.DashesOverHazards += 1;
        }
    }

    /// <summary>
    /// Throws one held disc. After the match and hide and seek gates it breaks any disguise and
    /// fires charged orbiters. A throw needs an attack left, no stun, show-off or freeze, a held
    /// disc and no recall; in limited seek mode it also spends a seek attempt. The disc's charge,
    /// aim, spin, powers and network slot are set before it starts, then the count drops and
    /// one-shot powers are consumed.
    /// </summary>
    public bool ThrowDisc()
    {
        if (!SettingsManager.Instance.MatchSettings.canThrowDiscs)
        {
            return false;
        }

        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsHider || GameManager.Instance.IsInSeekingPhase == false)
            {
                return false;
            }
        }

        BreakDisguise();

        if (IsStunned == false && isShowingOff == false)
        {
            // Pressing throw also fires any charged orbiting discs, even when no new disc is
            // thrown.
            TriggerDisc();
        }

        if (attacksLeft > 0 && IsStunned == false && isShowingOff == false && IsFrozen == false)
        {
            if (HasDiscs > 0 && retrieveCharge == 0)
            {
                if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek && SettingsManager.Instance.limitSeekAttempts)
                {
                    if (seekAttemptsRemaining <= 0)
                    {
                        return false;
                    }
                    else
                    {
                        seekAttemptsRemaining--;
                        GameManager.Instance.OnSeekAttempted(seekAttemptsRemaining);
                    }
                }
                attacksLeft -= 1;
                // A golden disc throw carries no powers and consumes none.
                PowerupType throwPowers = HasGoldenDisc == HoldingGoldenDisc.IsHolding ? PowerupType.None : activePowerup;
                float chargePower = PowerupReworkRules.ShotCharge(throwPowers, aimPower);
                // Explicit aim first, then the last move direction, then facing.
                Vector2 throwAim = inputAimIsExplicit ? ResolveAimDirection()
                    : lastInputMove.magnitude > 0 ? lastInputMove.normalized
                    : (Vector2)transform.up;
                if (inputAimIsExplicit) RotateSnapTo(throwAim);
                Vector2 spawnPosition = transform.position + transform.up * discSpawnDistance;//move disc when there is a wall in the way

                // Sweeps the disc's scaled circle forward from just behind the player, out to
                // twice the spawn distance. On a hit the disc spawns at the contact centroid,
                // pulled 0.1 back toward the player so it does not start inside the wall.
                RaycastHit2D raycastHit = Physics2D.CircleCast(transform.position - transform.up * 0.1f, discPrefab.GetComponent<CircleCollider2D>().radius * discPrefab.transform.lossyScale.x, transform.up, discSpawnDistance * 2, discPrefab.GetComponent<Disc>().obstacleLayer);

                if (raycastHit)
                {
                    spawnPosition = raycastHit.centroid - (raycastHit.point - (Vector2)transform.position).normalized * 0.1f;
                }

                Disc thrownDisc = GameManager.Instance.discPrefab.Spawn((Vector3)spawnPosition + new Vector3(0f, 0f, -0.75f), transform.rotation);
                thrownDisc.DiscOwner = this;
                thrownDisc.throwDirection = throwAim.magnitude > 0f ? throwAim.normalized : (Vector2)transform.up;
                // Without explicit aim while movement is locked, the disc goes straight ahead.
                if (!inputAimIsExplicit && !canWalk) thrownDisc.throwDirection = transform.up;
                thrownDisc.aimPower = chargePower;
                thrownDisc.timeScaler = timeScaler;
                // Spin is the signed angle between the oldest queued aim and the throw aim,
                // clamped to ±90°. Example: a 120° sweep is clamped to 90°.
                float spinAngle = 0f;
                if (rotationQueue.Count > 0)
                {
                    spinAngle = Vector2.Angle(throwAim.normalized, rotationQueue.Peek());
                    if (Vector3.Cross(throwAim.normalized, rotationQueue.Peek()).z < 0f)
                    {
                        spinAngle = -spinAngle;
                    }
                    spinAngle = Mathf.Clamp(spinAngle, -90f, 90f);
                }
                thrownDisc.spinAngle = spinAngle;
                metadata.SpinAngle += Mathf.Abs(spinAngle);

                if (HasGoldenDisc != HoldingGoldenDisc.IsHolding)
                {
                    thrownDisc.discPowerup = activePowerup;
                }

                GameManager.Instance.activeDiscs.Add(thrownDisc);
                thrownDisc.Init(false, false, HasGoldenDisc == HoldingGoldenDisc.IsHolding);
                character.anim.SetFloat("AttackSpeed", 1.75f);
                SetAimPowerAnim(chargePower);

                if (EnumExt.HasPowerup(activePowerup, PowerupType.ExplosiveDisc) && !EnumExt.HasPowerup(activePowerup, PowerupType.MultiDisc) && HasGoldenDisc != HoldingGoldenDisc.IsHolding)
                {
                    thrownDisc.grenadeInstance.gameObject.SetActive(true);
                    thrownDisc.grenadeInstance.parentDisc = thrownDisc;
                    thrownDisc.grenadeInstance.discOwner = this;
                }

                // With two discs held, the left hand throws (slot 2); otherwise the right hand
                // does (slot 1). The slot is reported to the online runtime.
                int authoritativeDiscSlot;
                if (HasDiscs == 1)
                {
                    authoritativeDiscSlot = 1;
                    TriggerCharacterAnim("ThrowRight");
                }
                else if (HasDiscs == 2)
                {
                    authoritativeDiscSlot = 2;
                    TriggerCharacterAnim("ThrowLeft");
                }
                else
                {
                    authoritativeDiscSlot = 1;
                    TriggerCharacterAnim("ThrowRight");
                }

                PlayableOnlineRuntime.NotifyAuthoritativeDiscThrown(
                    thrownDisc, this, authoritativeDiscSlot);

                character.SetFacialExpression(FacialExpression.idle, 0.7f);
                if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
                {
                    HasGoldenDisc = HoldingGoldenDisc.IsThrown;
                }
                // Decremented only after the slot is chosen, because the slot depends on the count
                // before the throw.
                HasDiscs -= 1;

                //Metadata
                if (!LevelManager.Instance.level.isTutorialLevel)
                {
                    metadata.Throws++;
                }

                AudioManager.Instance.PlayOneShotAndSetParameter("event:/combat/throw", "aimPower", chargePower, thrownDisc.transform);

                ConsumeOneShotPowersAfterThrow(throwPowers);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Spawns dropped discs beside the player in dropDirection. Dropping all of two discs rotates
    /// the first by −15° and each following one by +30°, fanning them to −15° and +15°. A wall
    /// within discSpawnDistance shortens the spawn distance. Dropped discs keep only the powers
    /// DroppedDiscPowers allows, and a held golden disc becomes IsDropped.
    /// </summary>
    private void DropDisc(Vector3 dropDirection, bool dropAllDiscs = true)
    {
        if (HasDiscs == 0 && HasGoldenDisc != HoldingGoldenDisc.IsHolding)
        {
            return;
        }
        if (HasDiscs == 0 && HasGoldenDisc == HoldingGoldenDisc.IsHolding)
        {
            Debug.Log(character.name + " should not drop golden disc because they are not holding any discs! How did this happen?");
        }

        float numDiscsToDrop = 1;
        if (dropAllDiscs && HasDiscs > 1)
        {
            dropDirection = dropDirection.RotatePointAroundPivot(Vector3.zero, new Vector3(0, 0, -15));
            numDiscsToDrop = HasDiscs;
        }

        for (int i = 0; i < numDiscsToDrop; ++i)
        {
            float spawnDistance = discSpawnDistance;
            RaycastHit2D raycastHit = Physics2D.CircleCast(transform.position - dropDirection.normalized * 0.1f, discPrefab.GetComponent<CircleCollider2D>().radius * discPrefab.transform.lossyScale.x, dropDirection.normalized, discSpawnDistance, discPrefab.GetComponent<Disc>().obstacleLayer);
            if (raycastHit)
            {
                spawnDistance = (raycastHit.centroid - (Vector2)transform.position).magnitude - slideFactorMin;
            }
            Disc droppedDisc = GameManager.Instance.discPrefab.Spawn(transform.position + new Vector3(0, 0, -0.75f) + (dropDirection.normalized * spawnDistance), Quaternion.Euler(dropDirection.normalized));
            droppedDisc.DiscOwner = this;
            droppedDisc.throwDirection = dropDirection;
            droppedDisc.aimPower = 0f;
            droppedDisc.discPowerup = PowerupReworkRules.DroppedDiscPowers(
                activePowerup);
            droppedDisc.Init(true, false, HasGoldenDisc == HoldingGoldenDisc.IsHolding);
            GameManager.Instance.activeDiscs.Add(droppedDisc);
            character.anim.SetFloat("AttackSpeed", 0.75f);
            if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
            {
                HasGoldenDisc = HoldingGoldenDisc.IsDropped;
            }
            HasDiscs -= 1;
            dropDirection = dropDirection.RotatePointAroundPivot(Vector3.zero, new Vector3(0, 0, 30));
        }
    }

    /// <summary>
    /// Fires every charged orbiting disc, including a thrown golden disc, and plays the disarm
    /// swing when any of them fired.
    /// </summary>
    public void TriggerDisc()
    {
        // Nothing to do when no ordinary disc is out and no golden disc was thrown.
        if (thrownDiscs.Count == 0)
        {
            if (thrownGoldenDisc == null)
            {
                return;
            }
        }

        int numTriggered = 0;
        for (int i = 0; i < thrownDiscs.Count; i++)
        {
            if (thrownDiscs[i].orbitIsCharged)
            {//orbit contributes to our acc
                metadata.OrbitalThrows++;
                thrownDiscs[i].TriggerOrbiter();
                ++numTriggered;
            }
        }
        if (HasGoldenDisc == HoldingGoldenDisc.IsThrown)
        {//add golden disc
            if (thrownGoldenDisc != null)
            {
                if (thrownGoldenDisc.orbitIsCharged)
                {
                    metadata.OrbitalThrows++;
                    thrownGoldenDisc.TriggerOrbiter();
                    ++numTriggered;
                }
            }
        }

        if (numTriggered > 0)
        {
            TriggerCharacterAnim("AttackDisarm");
            character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
        }
    }

    /// <summary>
    /// Runs while the throw button is held. With a disc in hand and no recall, it charges aimTimer,
    /// and OverdriveDisc jumps straight to full charge. With no charge, a disc out and fewer than
    /// two in hand, holding instead recalls: overdrive discs return at once, otherwise
    /// retrieveCharge grows to 1.4, which takes 5.6 s at timeScaler 1. Recall is cancelled when
    /// nothing is out or two discs are held or owed, and the held button is blocked so its release
    /// does not throw.
    /// </summary>
    public override void Aim()
    {
        if (!SettingsManager.Instance.MatchSettings.canThrowDiscs)
        {
            return;
        }

        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsHider || GameManager.Instance.IsInSeekingPhase == false)
            {
                return;
            }
        }

        BreakDisguise();

        if (HasDiscs > 0 && retrieveCharge == 0 && IsFrozen == false)
        {
            aimTimer = EnumExt.HasPowerup(activePowerup, PowerupType.OverdriveDisc)
                ? Mathf.Max(aimTimer, aimStartTime + aimDuration)
                : aimTimer + Time.deltaTime * timeScaler;
        }

        base.Aim();

        if (aimTimer >= aimStartTime)
        {
            metadata.TimeAiming += Time.deltaTime;

            if (!IsAiming)
            {
                character.SetFacialExpression(FacialExpression.focus, 0.7f);

                if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
                {
                    aimAssistantRenderer.material.color = GameManager.Instance.goldenDiscColor.SetAlpha(0f);
                }
            }

            if (aimTimer >= aimDuration)
            {
                playerInput.StartVibration(0.1f, 0f);
            }
        }

        if (aimTimer == 0f && !IsDashing && !isLunging)
        {
            if (SettingsManager.Instance.MatchSettings.canRetrieveDiscs || EnumExt.HasPowerup(activePowerup, PowerupType.ControlledDisc))
            {
                if (thrownDiscs.Count > 0 && (HasDiscs + pendingDiscs) < 2)
                {
                    if (TryInstantRecallOverdrive())
                    {
                        return;
                    }
                    if (retrieveCharge < 1.4)
                    {
                        retrieveCharge += Time.deltaTime / retrieveChargeDuration * timeScaler;
                        if (retrieveCharge > 1.4f)
                        {
                            retrieveCharge = 1.4f;
                        }
                    }
                    metadata.TimeRetrieving += Time.deltaTime;
                    character.SetFacialExpression(FacialExpression.retrieving, 0.7f);
                    return;
                }
            }
        }

        if (SettingsManager.Instance.MatchSettings.canRetrieveDiscs || EnumExt.HasPowerup(activePowerup, PowerupType.ControlledDisc))
        {
            if (thrownDiscs.Count == 0 || ((HasDiscs + pendingDiscs) > 1))
            {
                if (retrieveCharge > 0f)
                {
                    this.retrieveCharge = 0;
                    if (playerInput.inputThrowHeld)
                    {
                        playerInput.inputThrowIsBlocked = true;
                        playerInput.inputThrowHeld = false;
                    }
                    character.SetFacialExpression(FacialExpression.idle, 0.7f);
                }
            }
        }
    }

    /// <summary>
    /// Clears the aim history and blocks the held throw button, so releasing it does not throw. A
    /// running recall is cancelled, with a worried face when disarmed.
    /// </summary>
    public override void StopAiming()
    {
        if (IsAiming) playerInput.StopVibration();
        base.StopAiming();
        this.rotationQueue.Clear();
        if (playerInput.inputThrowHeld)
        {
            playerInput.inputThrowIsBlocked = true;
            playerInput.inputThrowHeld = false;
        }

        if (retrieveCharge > 0)
        {
            if (IsDisarmed)
            {
                character.SetFacialExpression(FacialExpression.worried, 0.7f);
            }
            else
            {
                character.SetFacialExpression(FacialExpression.idle, 0.7f);
            }
            this.retrieveCharge = 0;
        }
    }

    /// <summary>
    /// Turns off the recall effect, animation and vibration when they are showing, and zeroes any
    /// remaining charge.
    /// </summary>
    void StopRetrieve()
    {
        if (this.retrievePFX.activeSelf == true)
        {
            this.character.anim.SetBool("IsRetrieving", false);
            this.retrievePFX.SetActive(false);
            this.controlledPFX.SetActive(false);
            playerInput.StopVibration();
        }
        if (this.retrieveCharge > 0)
        {
            this.character.anim.SetBool("IsRetrieving", false);
            playerInput.StopVibration();
            this.retrieveCharge = 0;
        }
    }

    /// <summary>
    /// Client mirror of the recall visuals from Update, using the same vibration formula with the
    /// charge the server reports.
    /// </summary>
    public void ApplyOnlineRetrievePresentation(
        bool active, float presentationCharge, bool allowVibration)
    {
        if (character == null || retrievePFX == null) return;
        if (active)
        {
            retrievePFX.SetActive(true);
            bool controlled = EnumExt.HasPowerup(
                activePowerup, PowerupType.ControlledDisc);
            if (controlledPFX != null) controlledPFX.SetActive(controlled);
            if (character.anim != null) character.anim.SetBool("IsRetrieving", true);
            if (allowVibration && playerInput != null)
            {
                playerInput.StartVibration(
                    presentationCharge * (controlled ? 0.1f : 0.333f) + 0.15f, 0f);
            }
        }
        else
        {
            if (character.anim != null) character.anim.SetBool("IsRetrieving", false);
            if (retrievePFX.activeSelf)
            {
                retrievePFX.SetActive(false);
                if (controlledPFX != null) controlledPFX.SetActive(false);
                if (allowVibration && playerInput != null) playerInput.StopVibration();
            }
        }
    }

    /// <summary>
    /// Moves the player to the chosen own disc. A disc within three collider radii and in line of
    /// sight counts as a bump: the dash is used up without moving. Other players at the destination
    /// are telefragged. Explosive discs blow up instead of being collected; otherwise the disc
    /// becomes collectable and is picked up on arrival. The move is reported online, effects play
    /// at both ends, and recall, disguise and dash end.
    /// </summary>
    public bool Teleport()
    {
        Disc teleportDisc;
        if (!TrySelectTeleportDisc(out teleportDisc)) return false;

        //Disc is too close to our self, instead of teleporting we bump into it instead
        if ((transform.position - teleportDisc.transform.position).magnitude < physicsColliderRadius * 3 && IsInLineOfSight(teleportDisc.transform.position))
        {
            return true;
        }

        //Handle case where teleport disc is over a hazard (until now we've assumed the disc is at least a safe place to go)
        if (IsPositionOverHazard(teleportDisc.transform.position))
        {
            if (thrownDiscs.Count == 1)
            {
                return false;
            }
            else
            {
                // Takes the first thrown disc that is safe, not squished and admissible; if there
                // is none, the teleport fails.
                bool setNewAdmissibleDestination = false;
                for (int i = 0; i < thrownDiscs.Count; ++i)
                {
                    if (!IsPositionOverHazard(thrownDiscs[i].transform.position)
                        && thrownDiscs[i].movement != Disc.Movement.Squished
                        && IsTeleportDestinationAdmissible(thrownDiscs[i]))
                    {
                        teleportDisc = thrownDiscs[i];
                        setNewAdmissibleDestination = true;
                    }

                    if (setNewAdmissibleDestination)
                    {
                        break;
                    }
                }

                if (!setNewAdmissibleDestination)
                {
                    return false;
                }
            }
        }

        //Execute the teleport
        Vector2 oldPosition = transform.position;
        Vector2 newPosition = teleportDisc.transform.position;

        //Check for player on destination position to telefrag
        int hitCount = Physics2D.OverlapCircle(
            teleportDisc.transform.position, physicsColliderRadius + 0.01f,
            PortPhysics2D.CreateLegacyFilter((int)playerLayer,
                float.NegativeInfinity, float.PositiveInfinity),
            teleportDestColliders);

        // Every other player's collider overlapping the destination dies. Arriving on a golden
        // disc credits a golden disc kill instead of a telefrag.
        for (int i = 0; i < hitCount; ++i)
        {
            if (teleportDestColliders[i].gameObject != this.gameObject)
            {
                teleportDestColliders[i].GetComponent<Player>().SetKiller(this, (teleportDisc.IsGoldenDisc) ? Actor.KillerType.GoldenDisc : Actor.KillerType.Telefrag, 0f);
                teleportDestColliders[i].GetComponent<Player>().Die(Actor.DeathType.telefrag);
            }
        }

        PlayableOnlineRuntime.NotifyAuthoritativePlayerTeleported(
            this, teleportDisc, oldPosition, newPosition);

        //apply special disc powerup
        if (!EnumExt.HasPowerup(teleportDisc.discPowerup, PowerupType.ExplosiveDisc))
        {
            teleportDisc.canCollideWithOwner = true;
            teleportDisc.canBePickedUp = true;
        }
        else
        {
            // The explosive disc explodes at the destination. If it was a mini disc and a disc is
            // owed, the pending delivery restarts with a 1.5 s wait.
            teleportDisc.Explode(slideFactorMin);
            if (teleportDisc.isMiniDisc && pendingDiscs > 0)
            {
                StopCoroutine(respawnDiscRoutine);
                --pendingDiscs;
                this.RespawnDisc(timeImmuneDuration, 1);
            }
        }

        dustTrail.Stop();
        if (this.moveFasterPFX.gameObject.activeSelf == true)
        {
            this.moveFasterPFX.Stop();
        }

        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
                SOLVEDEX.Recompenses.EvenementVfx.TeleportDepart, this, transform.position))
            ParticleManager.Instance.PlayPFXFor(this, PFXType.Teleport,
                transform.position, character.Color);
        // Detaches from any parent so the world position sticks. Interpolation history is cleared
        // before and after the jump, so no in-between frames are drawn.
        transform.SetParent(null, true);
        interpolatedTransform.ForgetPreviousTransforms();
        transform.position = new Vector3(newPosition.x, newPosition.y, transform.position.z);
        interpolatedTransform.ForgetPreviousTransforms();
        SOLVEDEX.Recompenses.VfxCosmetiques.Teleporte(this);
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
                SOLVEDEX.Recompenses.EvenementVfx.TeleportArrivee, this, transform.position))
            ParticleManager.Instance.PlayPFXFor(this, PFXType.TeleportExit,
                transform.position, character.Color);
        dustTrail.Play();
        if (this.moveFasterPFX.gameObject.activeSelf == true)
        {
            this.moveFasterPFX.Play();
        }

        // Fire and slime powers clear fire or ice cells around the arrival point.
        if (EnumExt.HasPowerup(activePowerup, PowerupType.FireDisc))
        {
            CellManager.Instance.ExtinguishCellsAt(transform.position, CellManager.CellType.Fire, true, 10);
        }
        if (EnumExt.HasPowerup(activePowerup, PowerupType.SlimeDisc))
        {
            CellManager.Instance.ExtinguishCellsAt(transform.position, CellManager.CellType.Ice, true, 10);
        }
        if (teleportDisc.canBePickedUp)
        {
            //Pick up
            if (teleportDisc.isMiniDisc)
            {
                PickUpMiniDisc(teleportDisc.GetComponent<Collider2D>());
            }
            else
            {
                PickUpDisc(teleportDisc.GetComponent<Collider2D>());
            }
        }
        BreakDisguise();
        StopRetrieve();
        TriggerCharacterAnim("Teleport");
        if (IsDashing)
        {
            dashTrail.Stop();
            StopDash(true, false);
        }
        illuminatePFX.Play();
        // The attack cooldown is cleared, so the player can attack right after arriving.
        attackCooldownTimer = 0f;

        AudioManager.Instance.PlayOneShotAt("event:/powerups/teleport", transform.position);
        metadata.Teleports++;

        if (isWading)
        {
            //Notify plants on teleport so that they can slowly disappear if they were wading in one during the teleport
            NotifyPlantsOfDeath();
        }
        this.lastTeleportTimestamp = TimeKeeper.Instance.CurrentTime;
        return true;
    }

    /// <summary>
    /// Client replay of a reported teleport: effects, trails, cell clearing, animation and sound at
    /// the given endpoints, without moving the player or killing anyone. It throws when the body is
    /// missing or the power mask fails the replication policy.
    /// </summary>
    public void PlayOnlineTeleportPresentation(Vector2 from, Vector2 to)
    {
        if (character == null || !OnlinePowerupReplicationPolicy.IsValidProductMask(
                (int)activePowerup))
            throw new System.InvalidOperationException(
                "online-player-teleport-presentation-invalid");

        SOLVEDEX.Recompenses.VfxCosmetiques.Teleporte(this);
        if (dustTrail != null) dustTrail.Stop();
        bool wasMoveFasterTrail = moveFasterPFX != null
            && moveFasterPFX.gameObject.activeSelf;
        if (wasMoveFasterTrail) moveFasterPFX.Stop();
        bool departureCosmetic = SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
            SOLVEDEX.Recompenses.EvenementVfx.TeleportDepart, this, from);
        bool arrivalCosmetic = SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
            SOLVEDEX.Recompenses.EvenementVfx.TeleportArrivee, this, to);
        if (ParticleManager.InstanceExists)
        {
            if (!departureCosmetic)
                ParticleManager.Instance.PlayPFXFor(this, PFXType.Teleport,
                    from, character.Color);
            if (!arrivalCosmetic)
                ParticleManager.Instance.PlayPFXFor(this, PFXType.TeleportExit,
                    to, character.Color);
        }
        if (dustTrail != null) dustTrail.Play();
        if (wasMoveFasterTrail) moveFasterPFX.Play();

        if (CellManager.InstanceExists)
        {
            if (EnumExt.HasPowerup(activePowerup, PowerupType.FireDisc))
                CellManager.Instance.ExtinguishCellsAt(to,
                    CellManager.CellType.Fire, true, 10);
            if (EnumExt.HasPowerup(activePowerup, PowerupType.SlimeDisc))
                CellManager.Instance.ExtinguishCellsAt(to,
                    CellManager.CellType.Ice, true, 10);
        }

        character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
        TriggerCharacterAnim("Teleport");
        if (illuminatePFX != null) illuminatePFX.Play();
        if (AudioManager.InstanceExists)
            AudioManager.Instance.PlayOneShotAt("event:/powerups/teleport", to);
    }

    /// <summary>
    /// True when a teleport target exists.
    /// </summary>
    public bool IsItSafeToTeleport()
    {
        Disc teleportDisc;
        return TrySelectTeleportDisc(out teleportDisc);
    }

    /// <summary>
    /// Predicts whether a dash now would teleport onto a disc and collect it. It applies the usual
    /// state gates and TrySelectTeleportDisc, excludes mini and explosive discs, and excludes the
    /// close-range bump case.
    /// </summary>
    public bool WillTeleportRecoverDisc()
    {
        if (actorState != ActorState.Alive || IsStunned || isShowingOff
            || isLunging || IsFrozen || IsAiming || IsHider
            || thrownDiscs.Count == 0
            || !EnumExt.HasPowerup(
                activePowerup, PowerupType.TeleportDisc))
        {
            return false;
        }
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if ((IsHider && GameManager.Instance.IsInHidingPhase == false)
                || (IsSeeker && GameManager.Instance.IsInSeekingPhase == false))
            {
                return false;
            }
        }
        Disc teleportDisc;
        if (!TrySelectTeleportDisc(out teleportDisc) || teleportDisc.isMiniDisc
            || EnumExt.HasPowerup(
                teleportDisc.discPowerup, PowerupType.ExplosiveDisc))
        {
            return false;
        }
        return (transform.position - teleportDisc.transform.position).magnitude
                >= physicsColliderRadius * 3
            || !IsInLineOfSight(teleportDisc.transform.position);
    }

    /// <summary>
    /// Hiders cycle disguises instead of attacking. Otherwise, with an attack left or a disarm
    /// available: frozen players chip at the ice, wall dashers inside an obstacle cannot swing,
    /// armed players do a disc melee and unarmed ones a disarm lunge. Online slots are 1 for the
    /// right hand, 2 for the left and 3 for a disarm.
    /// </summary>
    public override bool Attack()
    {
        //The disguise ability can get agressive when you press buttons fast!
        if (IsHider)
        {
            SwitchDisguise();
            return true;
        }

        if (IsStunned == false && isShowingOff == false && IsAiming == false)
        {
            if (attacksLeft > 0 || (HasWeapon() == false && CanDisarm()))
            {
                BreakDisguise();

                if (IsFrozen)
                {
                    ChipOutOfFrozen();
                    return true;
                }

                //can't attack in mid air if you have dash through walls
                if (EnumExt.HasPowerup(activePowerup, PowerupType.DashThroughWalls)
                    && Physics2D.OverlapCircle(transform.position, 0.3f, obstacleLayer))
                {
                    return false;
                }

                if (HasWeapon() == true)
                {
                    // Slot from attacksLeft before the swing: 1 is the right hand, 2 the left; any
                    // other count gives 0, which is not reported.
                    int authoritativeMeleeSlot = attacksLeft == 1
                        ? 1 : (attacksLeft == 2 ? 2 : 0);
                    if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek && SettingsManager.Instance.limitSeekAttempts)
                    {
                        if (seekAttemptsRemaining <= 0)
                        {
                            return false;
                        }
                        else
                        {
                            seekAttemptsRemaining--;
                            GameManager.Instance.OnSeekAttempted(seekAttemptsRemaining);
                        }
                    }
                    StopRetrieve();
                    ApplyWideSlashScale(activePowerup);

                    //disc melee
                    var mainModule = meleeTrailRight.main;
                    // Trail lifetime and delay are divided by timeScaler; for example, a
                    // timeScaler of 2 halves both.
                    mainModule.startLifetime = meleeTrailDefaultLifetime * 1f / timeScaler;
                    mainModule.startDelay = meleeTrailDefaultDelay * 1f / timeScaler;

                    if (attacksLeft == 1)
                    {
                        meleeTrailRight.Play();
                    }
                    else if (attacksLeft == 2)
                    {
                        meleeTrailLeft.Play();
                    }
                    // A disc swing uses up the disarm for this cycle.
                    disarmsLeft = 0;
                    if (base.Attack() && authoritativeMeleeSlot != 0)
                        PlayableOnlineRuntime.NotifyAuthoritativePlayerAttack(
                            this, authoritativeMeleeSlot);
                    AudioManager.Instance.PlayOneShotAt("event:/combat/melee", transform.position);
                    return true;
                }
                else if (IsFrozen == false)
                {
                    bool activated = base.Attack();
                    // A disarm attempt cuts the lunge cooldown to 85%.
                    lungeCooldownTimer *= 0.85f;
                    IsDisarming = true;
                    disarmsLeft -= 1;
                    attacksLeft = 0;
                    if (activated)
                        PlayableOnlineRuntime.NotifyAuthoritativePlayerAttack(
                            this, 3);
                    AudioManager.Instance.PlayOneShotAt("event:/combat/disarm", transform.position);
                    return true;
                }
                else if (EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster))
                {
                    //"Unarmed"
                    attackCooldownTimer = attackCooldownDuration * 0.66f;
                    lungeCooldownTimer = lungeCooldownDuration * 0.66f;
                    character.anim.SetFloat("AttackSpeed", timeImmuneDuration);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// In hide and seek, only a seeker during the seeking phase counts as armed.
    /// </summary>
    protected override bool HasWeapon()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsHider || GameManager.Instance.IsInSeekingPhase == false)
            {
                return false;
            }
        }
        return this.HasDiscs > 0;
    }

    /// <summary>
    /// Same hide and seek gate as HasWeapon, then one disarm per cycle.
    /// </summary>
    protected override bool CanDisarm()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (IsHider || GameManager.Instance.IsInSeekingPhase == false)
            {
                return false;
            }
        }
        return this.disarmsLeft > 0;
    }

    protected override void GetNotifiedOfSuccessfulMeleeKill()
    {
        playerInput.StartVibration(0.7f, 0.3f);
        base.GetNotifiedOfSuccessfulMeleeKill();
        RecordKill();
    }

    /// <summary>
    /// Chains kills that come within 1.2 s of each other and upgrades the statistic. The second
    /// kill counts a double, the third turns that double into a triple, and the fourth turns the
    /// triple into a multi. From the third kill on, the frame also freezes for 0.2 s.
    /// </summary>
    public void RecordKill()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            return;
        }
        if (TimeKeeper.Instance.TimeSince(timeOfLastKill) > recentKillMaxTime)
            numRecentKills = 0;
        timeOfLastKill = TimeKeeper.Instance.CurrentTime;
        numRecentKills++;

        if (numRecentKills == 2)
        {
            metadata.DoubleKills++;
            alertBar.ShowAlert(AlertBar.AlertType.DoubleKill, timeImmuneDuration, 0.1f);
        }
        else if (numRecentKills == 3)
        {
            metadata.DoubleKills--;
            metadata.TripleKills++;
            alertBar.ShowAlert(AlertBar.AlertType.TripleKill, timeImmuneDuration, 0.1f);
            TimeKeeper.Instance.FreezeFrame(0.2f);
        }
        else if (numRecentKills > 3)
        {
            metadata.TripleKills--;
            metadata.MultiKills++;
            alertBar.ShowAlert(AlertBar.AlertType.MultiKill, timeImmuneDuration, 0.1f);
            TimeKeeper.Instance.FreezeFrame(0.2f);
        }
    }

    /// <summary>
    /// The disarm state ends as soon as the melee timer runs out.
    /// </summary>
    protected override void CooldownAttack(float deltaSeconds, float releaseEpsilon)
    {
        base.CooldownAttack(deltaSeconds, releaseEpsilon);
        if (meleeTimer <= 0)
        {
            IsDisarming = false;
        }
    }

    protected override void InterruptAttack()
    {
        base.InterruptAttack();
        IsDisarming = false;
    }

    /// <summary>
    /// After the base reaction, trails stop, and slow motion plays for an armed player (in golden
    /// disc matches, only for the carrier). A non-frozen armed player then drops one disc along the
    /// hit direction.
    /// </summary>
    public override void GetDisarmed(Vector3 disarmDirection)
    {
        base.GetDisarmed(disarmDirection);
        StopMeleeTrail();
        if (HasWeapon())
        {
            if ((SettingsManager.Instance.matchType != SettingsManager.MatchType.GoldenDisc) || (HasGoldenDisc == HoldingGoldenDisc.IsHolding))
            {
                TimeKeeper.Instance.SlowMoEffect(slideFactorMin, 0.1f, 0.2f, false);
            }
        }
        if (HasWeapon() && !IsFrozen)
        {
            DropDisc(disarmDirection.normalized * timeImmuneDuration, false);
            metadata.DisarmedByPlayers++;
        }
    }

    /// <summary>
    /// Golden disc carriers, whether holding it or with it in flight, are stunned for 1.125 s when
    /// disarmed.
    /// </summary>
    protected override float GetDisarmedStunDuration()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            if (HasGoldenDisc == HoldingGoldenDisc.IsHolding || HasGoldenDisc == HoldingGoldenDisc.IsThrown)
            {
                return 1.125f;
            }
        }
        return base.GetDisarmedStunDuration();
    }

    protected override void GetStunned(Vector3 disarmDirection, float stunDuration = 0.66f)
    {
        base.GetStunned(disarmDirection, stunDuration);
        BreakDisguise();
        playerInput.StartVibration(0.5f, 0.5f);
    }

    /// <summary>
    /// Dashing through a damage hit counts as a dodge; a shield takes the hit instead of the base
    /// handling.
    /// </summary>
    public override void OnDamageColliderTriggered(Collider2D collider)
    {
        if (IsDashing)
        {
            metadata.Dodges++;
        }
        if (!IsShielded)
        {
            base.OnDamageColliderTriggered(collider);
        }
    }

    public override void OnDamageColliderStay(Collider2D collider)
    {
        if (IsDashing)
        {
            if (collider.CompareTag("Explosion") || collider.CompareTag("ExplosionFreeze") || collider.CompareTag("ExplosionFire"))
            {
                metadata.Dodges++;
            }
        }
        if (!IsShielded)
        {
            base.OnDamageColliderStay(collider);
        }
    }

    public void WinMatch()
    {
        IsInvulnerable = true;
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            HasGoldenDisc = HoldingGoldenDisc.No;
            goldenWinPFX.SetActive(true);
        }
        playerInput.StartVibration(1f, 0.5f);
        character.SetFacialExpression(FacialExpression.happy, 0.7f);
        NotifyPlantsOfDeath();
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Victoire(this))
            JouerLaVictoireDeBase();
    }

    /// <summary>
    /// Plays the default victory burst in the character color; skipped on the server and when no
    /// burst is assigned.
    /// </summary>
    private void JouerLaVictoireDeBase()
    {
        if (NetMode.IsServer || victoireDeBase == null) return;
        var main = victoireDeBase.main;
        main.startColor = character != null ? character.Color : Color.white;
        if (victoireDeBase.TryGetComponent(out TeinteDEffetDeBase teinte)) teinte.Appliquer();
        victoireDeBase.transform.rotation = Quaternion.identity;
        victoireDeBase.gameObject.SetActive(true);
        victoireDeBase.Play(true);
    }

    /// <summary>
    /// Credit for the last attacker expires when killerTimer, scaled by timeScaler, runs out, after
    /// which a death counts as suicide again.
    /// </summary>
    protected override void RunKillerTimer()
    {
        if (killer != this)
        {
            if (killerTimer > 0f)
            {
                killerTimer -= Time.deltaTime * timeScaler;
            }
            else
            {
                SetKiller(this, Actor.KillerType.Suicide, 0f);
                killerTimer = 0f;
            }
        }
    }

    IEnumerator EnableDeathColliderAfterDelay(float delay = 1f)
    {//stops epicenter from being reset
        yield return new WaitForSeconds(delay);
        deathCollider.enabled = true;
    }

    public override void DisableColliders()
    {
        base.DisableColliders();
        pickupCollider.enabled = false;
        IsDisarming = false;
        shieldCollider.enabled = false;
    }

    public override void DisableActor()
    {
        base.DisableActor();
        deathCollider.enabled = false;
    }

    /// <summary>
    /// Falls do not start during a protected local warm-up.
    /// </summary>
    public override void StartFall()
    {
        if (SOLVEDEX.Echauffement.EchauffementLocal.EnCours
            && SOLVEDEX.Echauffement.EchauffementLocal.JoueursProteges)
        {
            return;
        }
        base.StartFall();
        StopAiming();
        character.SetFacialExpression(FacialExpression.panic, 0.7f);
        character.IsVisible = true;
    }

    protected override void FallSaved()
    {
        base.FallSaved();
        character.SetFacialExpression(FacialExpression.idle, 0.7f);
    }

    /// <summary>
    /// Melee contact. Blocking a moving projectile counts a block and shortens the trail. Two melee
    /// swings clash unless a wall lies between them, and shields and switches are handled as well.
    /// </summary>
    public override void OnMeleeColliderTriggered(Collider2D collider)
    {
        if (actorState == ActorState.Dead)
        {
            return;
        }
        if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile") && !deflectedColliders.Contains(collider))
        {
            FastForwardMeleeTrail();

            Projectile projectile = collider.GetComponent<Projectile>();
            if (projectile.movement != Projectile.Movement.Dropped && !projectile.projectileStartedDropped)
            { //you can't actually block a dropped disc to pick it up
                metadata.Blocks += 1;

                AudioManager.Instance.PlaySting();
                Disc disc = projectile as Disc;
                if (disc != null && disc.aimPower >= 1f)
                {
                    playerInput.StartVibration(0.2f, 0.1f);
                }
                else
                {
                    playerInput.StartVibration(0.1f, 0.05f);
                }
            }
        }
        else if (collider.CompareTag("MeleeCollider"))
        {//melee clash
            //If there is an obstacle between the us, then do not bounce off each other
            if (Physics2D.Raycast(transform.position, (collider.transform.position - transform.position).normalized, (collider.transform.position - transform.position).magnitude
                , obstacleLayer))
            {//hit obstacles between us so reject collision
                return;
            }

            metadata.Blocks += 1;
            AudioManager.Instance.PlaySting();
            playerInput.StartVibration(0.4f, 0.15f);
            FastForwardMeleeTrail();

            // Double melee collision layer fix (solution: only create hit effects for one player)
            Player otherPlayer = collider.transform.parent.GetComponent<Actor>() as Player;
            // Both players get this callback. Effects and the online clash report come only from
            // the player with the higher playerID, or from any player whose opponent is not a
            // Player.
            if (otherPlayer == null || otherPlayer.playerID < this.playerID)
            {
                CreateImpactLine(collider.transform.position);
                Camera3D.Instance.Shake(0.5f, 0.4f);
                if (GameManager.Instance.OpponentsLeftStandingNow() < 3)
                    TimeKeeper.Instance.FreezeFrame(0.2f);
                PlayableOnlineRuntime.NotifyAuthoritativeMeleeClash(
                    this, otherPlayer, collider.transform.position);
            }
        }
        else if (collider.CompareTag("ShieldCollider"))
        {//shield impact
            FastForwardMeleeTrail();
        }
        else if (collider.CompareTag("Switch"))
        {
            FlipSwitch(collider);
        }

        base.OnMeleeColliderTriggered(collider);
    }

    /// <summary>
    /// Skips a trail that has run for less than 0.125 s ahead to 0.125 s.
    /// </summary>
    private void FastForwardMeleeTrail()
    {
        if (meleeTrailRight.isPlaying == true)
        {
            var mainModule = meleeTrailRight.main;
            if (meleeTrailRight.time < 0.125f)
            {
                meleeTrailRight.Simulate(0.125f, true, true);
                meleeTrailRight.Play();
            }
        }
        else if (meleeTrailLeft.isPlaying == true)
        {
            var mainModule = meleeTrailLeft.main;
            if (meleeTrailLeft.time < 0.125f)
            {
                meleeTrailLeft.Simulate(0.125f, true, true);
                meleeTrailLeft.Play();
            }
        }
    }
    protected void StopMeleeTrail()
    {
        meleeTrailLeft.Stop();
        meleeTrailRight.Stop();
    }

    /// <summary>
    /// A disarm swing that reaches a player who is not dashing, not invulnerable and not shielded
    /// ends this attack with a full cooldown, halves velocity and counts a disarm.
    /// </summary>
    public void OnDisarmColliderTriggered(Collider2D collider)
    {
        if (collider.CompareTag("Switch"))
        {
            FlipSwitch(collider);
            return;
        }
        else if (!collider.CompareTag("Player") || SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            return;
        }
        Actor actor = collider.GetComponent<Actor>();
        if (actor != null && !actor.IsDashing && !actor.IsInvulnerable && actorState != ActorState.Dead)
        {
            Player otherPlayer = actor as Player;
            if (otherPlayer == null || !otherPlayer.IsShielded)
            {
                StartCoroutine(InterruptAttackDelayed());
                meleeTimer = 0f;
                isCoolingAttack = true;
                this.attackCooldownTimer = this.attackCooldownDuration;
                velocity *= 0.5f;
                playerInput.StartVibration(0.5f, 0.3f);
                metadata.PlayersDisarmed += 1;
            }
        }
    }
    /// <summary>
    /// Hitting a switch stops the lunge and bounces the player: the velocity, scaled by 1.5, is
    /// reflected about the direction to the switch and added with slideFactor.
    /// </summary>
    private void FlipSwitch(Collider2D collider)
    {
        playerInput.StartVibration(0.4f, 0.15f);
        StopLunge(true);
        velocity += Vector2.Reflect(this.velocity * timeImmuneDuration, (collider.transform.position - transform.position).normalized) * slideFactor;
    }

    /// <summary>
    /// Resolves hits on the shield. It ignores hits while dashing, hits in front while attacking,
    /// and hits with an obstacle in between. A projectile from an opponent, or from a teammate with
    /// friendly fire, costs a shield hit, credits the thrower, reports feedback, and pushes harder
    /// when the disc was fully charged. An unobstructed melee also costs a hit and knocks the
    /// player away at 60.
    /// </summary>
    public virtual void OnShieldColliderTriggered(Collider2D collider)
    {
        if (IsDashing)
        {
            return;
        }
        if (IsAttacking)
        {//is attacking and in front, so reject collision
            if (Vector3.Dot((collider.transform.position - transform.position).normalized, transform.up) > 0f)
            {
                Debug.Log("Disc must have been deflected by melee collider, rejecting collision");
                return;
            }
        }
        if (Projectile.ContactBlocked(
            transform.position, collider, obstacleLayer))
        {
            return;
        }

        if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
        {
            Projectile projectile = collider.GetComponent<Projectile>();
            if (projectile.owner == this || (!SettingsManager.Instance.MatchSettings.friendlyFire && !GameManager.Instance.AreOpponents(projectile.owner, this)))
            {
                return;
            }
            Disc disc = projectile as Disc;

            if (disc != null)
            {
                SetKiller(disc.owner, (!disc.IsGoldenDisc) ? Actor.KillerType.Disc : Actor.KillerType.GoldenDisc, timeImmuneDuration);
            }


            ShieldTakesDamage();

            Vector2 impactDirection = ((Vector2)collider.transform.position - (Vector2)transform.position).normalized;
            float impactAngle = Mathf.Atan2(impactDirection.y, impactDirection.x) * Mathf.Rad2Deg - 90f;
            Vector2 impactPosition = (Vector2)transform.position + (impactDirection * 2.5f);
            bool impactIsPerfect = disc != null && disc.aimPower >= 1f;
            PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(
                this, null, impactPosition,
                PlayableOnlineMeleeFeedbackState.Shield,
                impactIsPerfect ? 1f : 0f);
            GameManager.Instance.newVFXRico = GameManager.Instance.VFXRico.Spawn(impactPosition, Quaternion.AngleAxis(impactAngle, Vector3.forward));
            GameManager.Instance.newVFXRico.Emit(character.Color, 90f);
            StopAiming();
            velocity = Vector3.zero;
            // Ratio between the two time scales, never below 1. Example: a player at 1 and a
            // projectile at 0.5 give max(0.5, 2) = 2.
            float timeModifier = Mathf.Max(1f / timeScaler * projectile.timeScaler, 1f / projectile.timeScaler * timeScaler);
            if (disc != null && disc.aimPower >= 1f)
            {
                Camera3D.Instance.Shake(slideFactorMin, slideFactorMin);
                velocity = Vector2.Reflect(velocityStored, ((Vector2)collider.transform.position - (Vector2)transform.position).normalized) * bounciness;
                Vector2 direction = -(velocityStored - projectile.velocityStored) * 1.2f * timeModifier;

                StartPushback(direction, 0.2f, 0.75f);
                playerInput.StartVibration(0.4f, 0.15f);
                if ((SettingsManager.Instance.matchType != SettingsManager.MatchType.GoldenDisc) || (HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding))
                {
                    TimeKeeper.Instance.SlowMoEffect(slideFactorMin, 0.1f, 0.2f, false);
                }
            }
            else
            {
                StartPushback(projectile.velocityStored * timeModifier, 0.4f, (IsStunned) ? 0f : 0.2f);
                playerInput.StartVibration(0.2f, 0.1f);
            }
        }
        else if (collider.CompareTag("MeleeCollider"))
        {//unshielded melee compensation
            if (!Physics2D.Raycast(transform.position, (collider.transform.position - transform.position).normalized, (collider.transform.position - transform.position).magnitude
                , obstacleLayer))
            {
                StopAiming();
                velocity = Vector3.zero;
                Actor otherPlayerActor = collider.transform.parent.GetComponent<Actor>();
                float timeModifier = Mathf.Max(1f / timeScaler * otherPlayerActor.timeScaler, 1f / otherPlayerActor.timeScaler * timeScaler);

                Player otherPlayer = otherPlayerActor as Player;
                if (otherPlayer != null)
                {
                    SetKiller(otherPlayer, Actor.KillerType.Melee, timeImmuneDuration);
                }

                ShieldTakesDamage();
                StartPushback(-(collider.transform.position - transform.position).normalized * 60f * timeModifier, 0.3f, (IsStunned) ? 0f : 0.325f);
                playerInput.StartVibration(0.2f, 0.1f);
            }
        }
    }

    /// <summary>
    /// Client visuals for held discs rising from previousHeldDiscCount to heldDiscCount, each
    /// between 0 and 2. One spark, plus a spawn sound when playSpawnSound is set, plays per newly
    /// held disc: the second disc shows on the left hand and the first on the right. Exceptions are
    /// logged and the sparks skipped.
    /// </summary>
    public void ApplyOnlineDiscPickupPresentation(
        int previousHeldDiscCount, int heldDiscCount, bool playSpawnSound)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient
            || character == null || previousHeldDiscCount < 0
            || previousHeldDiscCount > 2 || heldDiscCount < 0
            || heldDiscCount > 2
            || heldDiscCount <= previousHeldDiscCount) return;
        try
        {
            HSBColor sparkColor = HSBColor.FromColor(character.Color);
            if (playSpawnSound)
            {
                sparkColor.b -= 0.2f;
                if (AudioManager.InstanceExists)
                    for (int heldDisc = previousHeldDiscCount;
                        heldDisc < heldDiscCount; ++heldDisc)
                    {
                        AudioManager.Instance.PlayOneShotAt(
                            "event:/combat/disc_spawn", transform.position);
                    }
            }
            else
            {
                sparkColor.b = 0.2f;
            }
            Color sparkTint = HSBColor.ToColor(sparkColor);
            if (!ParticleManager.InstanceExists) return;
            for (int heldDisc = previousHeldDiscCount;
                heldDisc < heldDiscCount; ++heldDisc)
            {
                GameObject visualArm = heldDisc == 1
                    ? character.leftDisc : character.rightDisc;
                if (visualArm == null) continue;
                bool cosmeticOwnsSpark = playSpawnSound
                    ? false
                    : SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
                        SOLVEDEX.Recompenses.EvenementVfx.Rattrapage, this,
                        visualArm.transform.position, visualArm.transform);
                if (!cosmeticOwnsSpark)
                    ParticleManager.Instance.PlayPFX(PFXType.DiscSpawn,
                        visualArm.transform.position, sparkTint, visualArm.transform);
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_PLAYER_DISC_SPARK_SKIPPED reason="
                + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Client replay of the ground slam, vibration and camera shake from SpawnIn.
    /// </summary>
    public void PlayOnlineSpawnImpactPresentation(bool allowVibration)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient || character == null) return;
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Apparition(this)
            && ParticleManager.InstanceExists)
        {
            ParticleManager.Instance.PlayPFX(PFXType.GroundSlam, transform.position,
                character.Color, transform);
        }
        if (allowVibration && playerInput != null) playerInput.StartVibration(0.5f, 0.2f);
        if (Camera3D.InstanceExists) Camera3D.Instance.Shake(1.2f, 0.2f);
    }

    /// <summary>
    /// An explosion touching a shielded player who is not invulnerable costs a shield hit and
    /// pushes them away. The 0.85 s invulnerability from ShieldTakesDamage keeps the same blast
    /// from costing a second hit.
    /// </summary>
    public virtual void OnShieldColliderStay(Collider2D collider)
    {
        if (IsDashing)
        {
            return;
        }

        if (!IsInvulnerable && IsShielded)
        {
            if (collider.CompareTag("Explosion") || collider.CompareTag("ExplosionFreeze") || collider.CompareTag("ExplosionFire"))
            {
                velocity = Vector2.zero;
                StartPushback((transform.position - collider.transform.position).normalized * 40f * timeScaler, 0.5f, 0.6f);
                ShieldTakesDamage();
                SetKiller(collider.GetComponent<Explosion>().owner, Actor.KillerType.Explosion, timeImmuneDuration);
            }
        }
    }

    /// <summary>
    /// Plays the shield pop, grants 0.85 s of invulnerability and spends one hit; at zero hits the
    /// shield is removed.
    /// </summary>
    public void ShieldTakesDamage()
    {
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.BouclierPerdu(this))
            ParticleManager.Instance.PlayPFX(PFXType.ShieldPop, transform.position,
                character.Color, null);

        StartCoroutine(TemporaryInvulnerability(0.85f));

        --shieldHitsLeft;
        if (shieldHitsLeft <= 0)
        {
            AudioManager.Instance.PlayOneShotAttached("event:/powerups/shield_off", this.gameObject);
            StopShield();
        }
    }

    IEnumerator ShieldTakesDamageDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        ShieldTakesDamage();
    }

    /// <summary>
    /// Own discs are collected unless two are already held or owed (a golden disc is exempt from
    /// that limit), or unless the disc may not touch its owner yet. Teammates' moving discs are
    /// caught, with a shove, when catching is allowed. Opponents' discs can be taken only once
    /// dropped, and only when stealing is allowed, the owner is gone, or the owner is a teammate.
    /// </summary>
    public override void OnPickupColliderTriggered(Collider2D collider)
    {
        base.OnPickupColliderTriggered(collider);

        if (!collider.CompareTag("Disc"))
        {
            return;
        }

        Disc disc = collider.GetComponent<Disc>();

        if (disc.DiscOwner == this)
        {
            // && binds before ||, so this rejects when (already full and the disc is not golden)
            // or when the disc may not touch its owner yet.
            if (this.HasDiscs + this.pendingDiscs > 1 && !disc.IsGoldenDisc || !disc.canCollideWithOwner)
            {//rejecting pickup of non-golden disc
                return;
            }
            else
            {
                if (disc.isMiniDisc)
                {
                    PickUpMiniDisc(collider);
                }
                else
                {
                    PickUpDisc(collider);
                    if (disc.movement != Disc.Movement.Dropped)
                    {
                        metadata.DiscsCaught += 1;
                    }
                }
            }
        }
        else//It belongs to another player
        {
            if (!SettingsManager.Instance.MatchSettings.friendlyFire
                && SettingsManager.Instance.MatchSettings.canCatchTeammatesDiscs
                && !GameManager.Instance.AreOpponents(disc.DiscOwner, this))
            { //catch teammate discs
                if (disc.movement != Disc.Movement.Dropped && disc.movement != Disc.Movement.Squished)
                {
                    float modifier = Mathf.Max(1f / timeScaler * disc.timeScaler, 1f / disc.timeScaler * timeScaler);
                    Vector2 direction = disc.velocityStored * modifier;
                    if (direction.magnitude < 1f)
                    {
                        direction = (Vector2)((transform.position - collider.transform.position).normalized * 50f);
                    }
                    SetKiller(disc.owner, Actor.KillerType.Disc, 1f);
                    StartPushback(direction, 0.2f, 0f);
                }

                if (HasDiscs + pendingDiscs <= 1 && (!disc.isMiniDisc))
                {
                    HSBColor sparkColor = HSBColor.FromColor(character.Color);
                    sparkColor.b -= 0.2f;
                    Color sparkTint = HSBColor.ToColor(sparkColor);
                    Transform visualArm = (HasDiscs + pendingDiscs == 1 ? character.leftDisc.transform : character.rightDisc.transform);
                    ParticleManager.Instance.PlayPFX(PFXType.DiscSpawn, visualArm.position, sparkTint, visualArm);
                    PickUpDisc(collider);
                    if (disc.movement != Disc.Movement.Dropped)
                    {
                        metadata.DiscsCaught += 1;
                    }
                }

            }
            else
            {
                if (SettingsManager.Instance.MatchSettings.canStealOpponentDiscs || disc.DiscOwner == null || ((GameManager.Instance.AreOpponents(disc.DiscOwner, this) == false) && SettingsManager.Instance.teamMatch == true))
                { //only pickup opponent disc if it is post-disarm/death
                    if (disc.movement == Disc.Movement.Dropped && (!disc.isMiniDisc))
                    {
                        PickUpDisc(collider);
                        metadata.DiscsStolen += 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Standing on a powerup collects it unless it is already Collected; standing on a disc retries
    /// the pickup.
    /// </summary>
    public void OnPickupColliderStay(Collider2D hit)
    {
        if (hit.CompareTag("Powerup"))
        {
            if (this.actorState != ActorState.Dead)
            {
                Powerup power = hit.GetComponent<Powerup>();
                if (power.powerupState != Powerup.PowerupState.Collected)
                {//collect powers that player is standing on...
                    CollectPowerup(power);
                }
            }
        }
        else if (hit.CompareTag("Disc"))
        {
            OnPickupColliderTriggered(hit);
        }
    }

    /// <summary>
    /// Adds one disc to the hand. A null collider means a granted disc with no object to collect
    /// (respawn, ExtraDisc, swap). A golden disc pickup shoves nearby players and discs when newly
    /// taken, clears other players' golden status, and may replace a held disc. Afterwards attacks
    /// cool down briefly, catching one's own charged disc pushes the player back, a spark plays on
    /// the receiving hand, and the count rises to at most two.
    /// </summary>
    public void PickUpDisc(Collider2D collider)
    {
        if (actorState == ActorState.Dead || (actorState == ActorState.Falling && this.fallTimer > fallAffordance))
        {//can't catch discs while falling etc.
            return;
        }
        Disc disc = null;
        if (collider != null)
        {
            disc = collider.GetComponent<Disc>();
            JiggleDisguise();
        }

        //If a disc was picked up
        if (disc != null)
        {
            if (!disc.canBePickedUp)
            {
                return;
            }
            if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc && disc.IsGoldenDisc)
            {
                if (HasGoldenDisc == HoldingGoldenDisc.No || HasGoldenDisc == HoldingGoldenDisc.IsDropped)
                {
                    PushBackNearbyPlayersAndDiscs();
                }
                //stop any other hold time interruptions
                for (int i = 0; i < GameManager.Instance.players.Count; ++i)
                {
                    if (GameManager.Instance.players[i] != this)
                    {
                        GameManager.Instance.players[i].HasGoldenDisc = HoldingGoldenDisc.No;
                    }
                }

                // The golden disc replaces a held disc unless it is this player's own disc coming
                // back while one or no disc is held.
                if (disc.DiscOwner != this || HasDiscs > 1)
                {
                    HasDiscs = Mathf.Max(0, HasDiscs - 1);
                }
                HasGoldenDisc = HoldingGoldenDisc.IsHolding;
                character.SetFacialExpression(FacialExpression.happy, 0.7f);
            }
            if (NetMode.IsServer && NetMode.PlayableOnline)
            {
                PlayableOnlineRuntime.NotifyAuthoritativeDiscPickedUp(disc, this);
            }
            disc.GetPickedUp(false);
            AudioManager.Instance.PlayOneShotAt("event:/combat/catch", transform.position);
        }

        this.isCoolingAttack = true;

        // 0.05 s with MoveFaster or a disc in hand, 0.1 s otherwise.
        attackCooldownTimer = (EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster) || HasDiscs > 0) ? 0.05f : 0.1f; //wait 
        if (disc != null && disc.wasJustDeflected && disc.DiscOwner == this)
        {//This catches inconsistencies where you can catch a disc you just deflected, so we'll reward a pushback to buff the catch
            float timeModifier = Mathf.Max(1f / timeScaler * disc.timeScaler, 1f / disc.timeScaler * timeScaler);
            Vector2 direction = -(velocityStored - disc.velocityStored) * 1.2f * timeModifier;
            if (direction.magnitude < 1f)
            {
                direction = (Vector2)((transform.position - collider.transform.position).normalized * 50f);
            }
            StartPushback(direction, 0.1f, 0.15f);
        }
        else if (SettingsManager.Instance.MatchSettings.discsHaveKnockback && disc != null && disc.aimPower > 0.15f && disc.DiscOwner == this)
        {//bounce back from thrown discs
            float timeModifier = Mathf.Max(1f / timeScaler * disc.timeScaler, 1f / disc.timeScaler * timeScaler);
            Vector2 direction = -(velocityStored - disc.velocityStored) * timeModifier;

            if (direction.magnitude < 1f)
            {
                direction = (Vector2)((transform.position - collider.transform.position).normalized * 50f); //situation we catch a frisbee whilst 'lunging' at the start of a match, play knockback as if you hit it

            }
            StartPushback(direction, 0.02f, 0f);
        }

        HSBColor sparkColor = HSBColor.FromColor(character.Color);
        if (disc == null)
        { //caught a mini disc
            sparkColor.b -= 0.2f;
            AudioManager.Instance.PlayOneShotAt("event:/combat/disc_spawn", transform.position);
        }
        else
        {
            sparkColor.b = 0.2f;
        }
        Color sparkTint = HSBColor.ToColor(sparkColor);
        // The spark goes to the left hand when one disc is already held or owed.
        Transform visualArm = (HasDiscs + pendingDiscs == 1 ? character.leftDisc.transform : character.rightDisc.transform);
        bool cosmeticOwnsSpark = disc == null ? false
            : SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(
                SOLVEDEX.Recompenses.EvenementVfx.Rattrapage, this,
                visualArm.position, visualArm);
        if (!cosmeticOwnsSpark)
            ParticleManager.Instance.PlayPFX(PFXType.DiscSpawn, visualArm.position,
                sparkTint, visualArm);

        if (HasDiscs < 2)
        {
            HasDiscs += 1;//disc count goes up here
            if (pendingDiscs > 0)
            {
                // Owed discs cannot exceed the free hands. Example: with HasDiscs now 2, pending
                // becomes 0; with HasDiscs 1, at most 1 stays owed.
                pendingDiscs = Mathf.Min(pendingDiscs, 2 - HasDiscs);//1 = 0 or 1
            }
        }

        CheckNumMiniDiscs();
        playerInput.StartVibration(0.7f, 0.1f);
    }

    /// <summary>
    /// Mini discs add up to a full disc. Each pickup short of the last is collected and shown; the
    /// miniDiscsRequired-th resets the count and grants a full disc. Example: with 3 required, the
    /// first two show as minis and the third becomes a disc.
    /// </summary>
    public void PickUpMiniDisc(Collider2D disc)
    {
        if (disc.GetComponent<Disc>().canBePickedUp)
        {
            if (miniDiscsCollected >= miniDiscsRequired)
            {
                character.SetMiniDiscs(0);
            }
            else if (miniDiscsCollected == miniDiscsRequired - 1)
            {//picking up a full disc
                miniDiscsCollected = 0;
                PickUpDisc(disc);

                //collect mini disc sparks for parity with full discs
                Transform visualArm = (HasDiscs == 2 ? character.leftDisc.transform : character.rightDisc.transform);
                HSBColor sparkColor = HSBColor.FromColor(character.Color);
                sparkColor.b -= 0.2f;
                Color sparkTint = HSBColor.ToColor(sparkColor);
                ParticleManager.Instance.PlayPFX(PFXType.DiscSpawn, visualArm.position, sparkTint, visualArm);
            }
            else if (miniDiscsCollected < miniDiscsRequired - 1)
            {//collecting mini disc
                character.SetMiniDiscs(this.HasDiscs + 1);
                miniDiscsCollected += 1;
                disc.GetComponent<Disc>().GetPickedUp(false);
                playerInput.StartVibration(0.1f, 0.1f);
                AudioManager.Instance.PlayOneShotAt("event:/combat/catch", transform.position);
            }
        }
    }

    /// <summary>
    /// Shows partial mini discs on the next hand slot, or none when none are gathered or the set is
    /// complete.
    /// </summary>
    void CheckNumMiniDiscs()
    {
        if (miniDiscsCollected >= miniDiscsRequired || miniDiscsCollected == 0)
        {
            character.SetMiniDiscs(0);
            return;
        }
        character.SetMiniDiscs(this._hasDiscs + 1);
    }

    /// <summary>
    /// In team matches with swapping on, moves one disc between teammates, provided neither has
    /// just swapped or is invulnerable. This player takes one from a living teammate holding two
    /// and more than this player, or from a dead teammate holding two when revives are on and this
    /// player has room. Otherwise this player gives one to a living teammate holding fewer, when
    /// holding two. Both get a 0.5 s swap lockout.
    /// </summary>
    public void SwapDiscsWithOtherPlayer(Player otherPlayer)
    {
        if (SettingsManager.Instance.MatchSettings.canSwapDiscs && SettingsManager.Instance.teamMatch && !GameManager.Instance.AreOpponents(otherPlayer, this) && !this.HasJustSwappedDiscs && !otherPlayer.HasJustSwappedDiscs
            && !otherPlayer.IsInvulnerable && !this.IsInvulnerable)
        {
            if ((otherPlayer.actorState == ActorState.Alive && otherPlayer.HasDiscs > HasDiscs && otherPlayer.HasDiscs > 1) || (otherPlayer.actorState == ActorState.Dead && (HasDiscs + pendingDiscs) < 2 && SettingsManager.Instance.MatchSettings.teamRevives == true && otherPlayer.HasDiscs == 2))
            {
                this.HasJustSwappedDiscs = true;
                otherPlayer.HasJustSwappedDiscs = true;
                // The disc is granted without any object, and the other player's count drops to
                // match.
                PickUpDisc(null);//give a mini disc
                otherPlayer.HasDiscs -= 1;
                otherPlayer.playerInput.StartVibration(0.7f, 0.1f);
                Debug.Log(character.name + " stole " + otherPlayer.character.name + "'s disc");
            }
            else if (otherPlayer.HasDiscs < this.HasDiscs && this.HasDiscs > 1 && otherPlayer.actorState == ActorState.Alive)
            {
                Debug.Log(character.name + " donated disc to " + otherPlayer.character.name);
                this.HasJustSwappedDiscs = true;
                otherPlayer.HasJustSwappedDiscs = true;
                otherPlayer.PickUpDisc(null); //give a mini disc
                this.HasDiscs -= 1;
                this.playerInput.StartVibration(0.7f, 0.1f);
            }
        }
    }

    IEnumerator JustSwappedDiscsTimer(float duration = 0.5f)
    {
        yield return new WaitForSeconds(duration);
        this.HasJustSwappedDiscs = false;
    }

    /// <summary>
    /// Emits one skull in the character color at the shadow, at most once per 0.3 s.
    /// </summary>
    public void EmitSkullParticle()
    {
        if (TimeKeeper.Instance.TimeSince(this.timeSinceLastSkullPFX) >= skullPFXDelay && this.skullPFX != null)
        {
            this.skullPFX.Clear();
            this.skullPFX.transform.position = shadow.transform.position;
            ParticleSystem.MainModule main = this.skullPFX.main;
            main.startColor = this.character.Color;
            this.skullPFX.Emit(1);
            this.timeSinceLastSkullPFX = TimeKeeper.Instance.CurrentTime;
        }
    }

    /// <summary>
    /// Shoves every other player within 10 units with a clear line, crediting this player for
    /// pushes for 2 s. Strength is (10 − d/2)/10 × 25, falling from 25 at contact to 12.5 at the
    /// edge; for example, d = 4 gives 20.
    /// </summary>
    void PushBackNearbyPlayers()
    {
        for (int i = 0; i < GameManager.Instance.players.Count; ++i)
        {
            if (GameManager.Instance.players[i] != this)
            {
                Vector2 distance = (Vector2)(GameManager.Instance.players[i].transform.position - transform.position);
                if (distance.magnitude < goldenDiscPushbackRadius && !Physics2D.Raycast(transform.position, distance.normalized, distance.magnitude, obstacleLayer))
                {
                    GameManager.Instance.players[i].StartPushback(distance.normalized * Mathf.Clamp01((goldenDiscPushbackRadius - distance.magnitude * 0.5f) / goldenDiscPushbackRadius) * 25f, 0.2f, 0f);
                    GameManager.Instance.players[i].SetKiller(this, Actor.KillerType.Push, 2f);
                }
            }
        }
    }

    /// <summary>
    /// Stronger shove used on golden disc pickup and drop-in. Discs in range gain 80 speed, capped
    /// at 192 on the server. Players get (10 − d/2)/10 × 100 with a 0.4 s stun, credited as golden
    /// disc kills while this player holds it.
    /// </summary>
    void PushBackNearbyPlayersAndDiscs()
    {
        //push discs away
        for (int i = 0; i < GameManager.Instance.activeDiscs.Count; ++i)
        {
            Vector2 distance = (Vector2)(GameManager.Instance.activeDiscs[i].transform.position - transform.position);
            if (distance.magnitude < goldenDiscPushbackRadius && !Physics2D.Raycast(transform.position, distance.normalized, distance.magnitude, obstacleLayer))
            {
                Disc disc = GameManager.Instance.activeDiscs[i];
                disc.velocity += distance.normalized * 80f;
                if (NetMode.IsServer && disc.velocity.magnitude > 192f)
                    disc.velocity = Vector2.ClampMagnitude(
                        disc.velocity, 192f);
            }
        }

        //push players away
        for (int i = 0; i < GameManager.Instance.players.Count; ++i)
        {
            if (GameManager.Instance.players[i] != this)
            {
                Vector2 distance = (Vector2)(GameManager.Instance.players[i].transform.position - transform.position);
                if (distance.magnitude < goldenDiscPushbackRadius && !Physics2D.Raycast(transform.position, distance.normalized, distance.magnitude, obstacleLayer))
                {
                    GameManager.Instance.players[i].StartPushback(distance.normalized * Mathf.Clamp01((goldenDiscPushbackRadius - distance.magnitude * 0.5f) / goldenDiscPushbackRadius) * 100f, 0.4f, 0.4f);
                    GameManager.Instance.players[i].SetKiller(this, (HasGoldenDisc == HoldingGoldenDisc.IsHolding) ? Actor.KillerType.GoldenDisc : Actor.KillerType.Push, timeImmuneDuration);
                }
            }
        }
    }

    /// <summary>
    /// Adds one physics step of revive time and marks this step as revived. The first call from
    /// zero starts the revive UI, effect and looping sound.
    /// </summary>
    public void AddReviveTime()
    {
        if (this.reviveTimer == 0 && actorState == ActorState.Dead)
        {
            this.reviveTimeUI.GetComponent<Animator>().SetBool("IsVisible", true);
            this.revivingPFX.Play();
            reviveSFXInstance = AudioManager.Instance.PlayLooping("event:/combat/revive_charge", transform);
        }
        this.reviveTimer += Time.fixedDeltaTime;
        this.gettingRevivedThisFrame = true;
        playerInput.StartVibration(this.reviveTimer / reviveDuration, 0.1f);
    }

    /// <summary>
    /// Brings this player back where the body lies. CompleteSpecialistRescue runs first because
    /// Init clears the rescue reservation. Init respawns with at least one disc and no extra disc
    /// queued, a bot controller is restarted when present, the revive effects end and nearby
    /// players are pushed back.
    /// </summary>
    void Revive()
    {
        CompleteSpecialistRescue();
        playerInput.StartVibration(1f, 0.5f);
        transform.position = deathCollider.transform.position;
        Init(Mathf.Max(HasDiscs, 1), false, true, false);//could revive with 2 discs when there are discs lying around in the same arena
        if (GetComponent<PlayerAI>())
        {
            if (!NetMode.IsServer || GameManager.IsLevelAliveForAiInit())
            {
                GetComponent<PlayerAI>().Init();
            }
        }
        this.reviveTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
        AudioManager.Instance.PlayOneShotAt("event:/combat/revive", transform.position);
        // Emits one wider burst, then restores the shape angle.
        var shapeModule = revivingPFX.shape;
        shapeModule.angle = 30;
        revivingPFX.Emit(15);
        shapeModule.angle = 0;
        revivingPFX.Stop();
        if (reviveSFXInstance.isValid())
        {
            reviveSFXInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            reviveSFXInstance.release();
        }
        PushBackNearbyPlayers();
        Camera3D.Instance.AddCameraTarget(transform, 1f, 0f);
    }

    /// <summary>
    /// Plays a wave, or a hero pose when only one opponent remains and the pose is possible. The
    /// show-off faces down unless the last move points roughly downward (a dot product of 0.2 or
    /// more).
    /// </summary>
    public void Wave(bool forceWave = false)
    {
        if (forceWave || (actorState == ActorState.Alive && IsStunned == false && IsFrozen == false && isShowingOff == false && IsDashing == false && isLunging == false && canWalk == true && isSpawningIn == false && GameManager.Instance.IsInRevealPhase == false && IsHider == false))
        {
            if (Vector2.Dot(lastInputMove, new Vector2(0f, -1f)) < 0.2f)
            {
                showOffDirection = new Vector2(0f, -1f);
            }
            else
            {
                showOffDirection = lastInputMove;
            }

            if (GameManager.Instance.OpponentsLeftStandingNow() > 1 || !AttemptHeroPose())
            {
                character.anim.SetFloat("MoveSpeed", 0f);
                TriggerCharacterAnim("Wave");
                showOffTimer = 0f;
                showOffDuration = 0.5f;
                isShowingOff = true;
                character.SetFacialExpression(FacialExpression.happy, 1.3f);
            }
        }
    }

    /// <summary>
    /// A 2 s hero pose for a living player who is nearly still, not stunned, frozen, showing off or
    /// dashing, in bounds, off hazards, and in a level that is not falling apart.
    /// </summary>
    public bool AttemptHeroPose()
    {
        if (actorState == ActorState.Alive && this.inputMove.magnitude <= 0.4f && this.IsStunned == false && this.IsFrozen == false && this.isShowingOff == false && IsDashing == false
            && LevelManager.Instance.IsInBounds(transform.position) && IsPositionOverHazard(transform.position) == false && LevelManager.Instance.level.isFallingApart == false)
        {
            this.IsAiming = false;
            //do hero pose
            this.showOffDirection = new Vector2(0f, -1f);
            character.anim.SetFloat("MoveSpeed", 0f);
            TriggerCharacterAnim("Hero");
            this.isShowingOff = true;
            this.showOffTimer = 0f;
            this.showOffDuration = 2f;
            return true;
        }
        else
        {
            return false;
        }
    }

    void CollectPowerup(Powerup powerup)
    {//will not collect powerup if it just spawned
        // GetCollected reports the granted power, or None; only a real grant is reported online
        // and counted.
        PowerupType collectedPowerup = powerup.GetCollected(this);
        if (collectedPowerup == PowerupType.None)
        {
            return;
        }
        PlayableOnlineRuntime.NotifyAuthoritativePowerupCollected(
            powerup, this, collectedPowerup);
        AudioManager.Instance.PlayOneShotAttached("event:/powerups/collect_power", base.gameObject);
        playerInput.StartVibration(0.5f, slideFactorMin);
        metadata.PowerupsCollected++;
    }

    public void StartPowerup(PowerupType newPowerup)
    {
        TryStartPowerup(newPowerup);
    }

    /// <summary>
    /// Grants one power on the authority side; online clients and multi-bit masks are refused.
    /// Decoy is spent at once. Most powers set their bit and join powerupHistory only when new, and
    /// FireDisc and SlimeDisc replace each other. ReverseInputs restarts a 6 s timer, ExtraDisc
    /// grants a disc whenever there is room, and TimeImmune and ShrinkingBounds act without joining
    /// the history. A new power may evict the oldest.
    /// </summary>
    public bool TryStartPowerup(PowerupType newPowerup)
    {
        if (NetMode.PlayableOnline && !NetMode.IsServer
            || !PowerupReworkRules.IsSinglePower(newPowerup))
            return false;
        if (newPowerup == PowerupType.Decoy)
            return TryDeployPickupDecoy();
        playerInput.StartVibration(0.2f, 0.1f);
        bool sameScalar = EnumExt.HasPowerup(activePowerup, newPowerup);
        switch (newPowerup)
        {
            case PowerupType.MoveFaster:
            case PowerupType.DashThroughWalls:
            case PowerupType.ExplosiveDisc:
            case PowerupType.MultiDisc:
            case PowerupType.TeleportDisc:
            case PowerupType.Disguise:
            case PowerupType.ControlledDisc:
            case PowerupType.OverdriveDisc:
            case PowerupType.MobileRecall:
            case PowerupType.PhaseDisc:
            case PowerupType.WideSlash:
                if (!sameScalar)
                {
                    activePowerup |= newPowerup;
                    powerupHistory.Add(newPowerup);
                }
                break;
            case PowerupType.RescueSpecialist:
                if (!sameScalar)
                {
                    // A newly gained charge gets a new generation, so reservations made against an
                    // earlier charge no longer match.
                    InvalidateRescueCharge();
                    activePowerup |= newPowerup;
                    powerupHistory.Add(newPowerup);
                }
                break;
            case PowerupType.FireDisc:
                if (!sameScalar)
                {
                    activePowerup |= newPowerup;
                    powerupHistory.Add(newPowerup);
                    if (EnumExt.HasPowerup(activePowerup, PowerupType.SlimeDisc))
                    {//already have disc powerup so cancel those instead
                        powerupHistory.Remove(PowerupType.SlimeDisc);
                        activePowerup &= (~PowerupType.SlimeDisc);
                    }
                }
                break;
            case PowerupType.SlimeDisc:
                if (!sameScalar)
                {
                    activePowerup |= newPowerup;
                    if (EnumExt.HasPowerup(activePowerup, PowerupType.FireDisc))
                    {
                        powerupHistory.Remove(PowerupType.FireDisc);
                        activePowerup &= (~PowerupType.FireDisc);
                    }
                    powerupHistory.Add(newPowerup);
                }
                break;
            case PowerupType.ReverseInputs:
                StartReverseInputsTimer(6f);
                break;
            case PowerupType.Shield:
                if (!sameScalar)
                {
                    powerupHistory.Add(newPowerup);
                    StartShield();
                }
                break;
            case PowerupType.ExtraDisc:
                if (pendingDiscs + HasDiscs < 2)
                {
                    PickUpDisc(null);
                }
                if (!sameScalar)
                {
                    activePowerup |= newPowerup;
                    powerupHistory.Add(newPowerup);
                }
                break;
            case PowerupType.TimeImmune:
                activePowerup |= newPowerup;
                timeImmuneTimer = timeImmuneDuration;
                timeImmunePFX.Play();
                TimeKeeper.Instance.SlowMoTimeWarp(6.3f, 0.2f, 1f, 0.4f);
                break;
            case PowerupType.ShrinkingBounds:
                LevelManager.Instance.StartShrinkingLevelBoundary(
                    transform.position, true, this);
                break;
        }
        if (!sameScalar)
        {
            EvictOldestPowerupIfNeeded();
        }
        PowerupReworkPresentation.EnsureStatus(this);
        if (!IsAttacking) ApplyWideSlashScale(activePowerup);
        return true;
    }

    /// <summary>
    /// Removes powerupHistory[0] once the history holds more than three entries. Example: [A, B, C]
    /// plus D evicts A. An evicted Disguise breaks the disguise first, RescueSpecialist releases
    /// its reservation, and Shield goes through StopShield, which removes that entry itself.
    /// </summary>
    private void EvictOldestPowerupIfNeeded()
    {
        if (powerupHistory.Count <= maxActivePowerups || powerupHistory.Count <= 0)
        {
            return;
        }
        if (powerupHistory[0] == PowerupType.Disguise)
        {
            BreakDisguise();
        }
        PowerupType evicted = powerupHistory[0];
        if (evicted == PowerupType.RescueSpecialist)
        {
            InvalidateRescueCharge();
        }
        if (evicted == PowerupType.Shield)
        {
            StopShield();
        }
        else
        {//remove power
            activePowerup &= (~evicted);
            powerupHistory.RemoveAt(0);
        }
        if (!IsAttacking) ApplyWideSlashScale(activePowerup);
    }

    /// <summary>
    /// Ends ReverseInputs and TimeImmune, hides the slime and golden timers and breaks any
    /// disguise.
    /// </summary>
    void StopTemporaryPowerups()
    {
        activePowerup &= (~PowerupType.ReverseInputs);
        activePowerup &= (~PowerupType.TimeImmune);
        powerupTimer = 0f;
        if (IsSlimed == true || IsFrozen == true)
        {
            slimeTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
        }
        goldenTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
        BreakDisguise();
    }

    /// <summary>
    /// Drops every power and its history after releasing any rescue reservation.
    /// </summary>
    public void ClearPowerups()
    {
        InvalidateRescueCharge();
        StopTemporaryPowerups();
        activePowerup = PowerupType.None;
        powerupHistory.Clear();
        if (!IsAttacking) ApplyWideSlashScale(activePowerup);
    }

    /// <summary>
    /// Client replay of the server's power state. Inputs are checked first, and any mismatch
    /// throws. The mask must pass the replication policy, and the reverse timer must be a finite
    /// value from 0 to 1, and 0 without ReverseInputs. A disguise needs Disguise and an index below
    /// both 16 and the prop count; no disguise needs index −1 and seed 0. Then the mask, shield,
    /// disguise, speed effect and reverse timer UI are applied.
    /// </summary>
    public void ApplyOnlinePowerupPresentation(
        PowerupType authoritativeMask,
        bool authoritativeDisguised,
        float authoritativeReverseTimer,
        int authoritativeDisguiseIndex,
        byte authoritativeDisguiseSeed)
    {
        if (!OnlinePowerupReplicationPolicy.IsValidProductMask(
                (int)authoritativeMask)
            || float.IsNaN(authoritativeReverseTimer)
            || float.IsInfinity(authoritativeReverseTimer)
            || authoritativeReverseTimer < 0f
            || authoritativeReverseTimer > 1f
            || (!EnumExt.HasPowerup(
                    authoritativeMask, PowerupType.ReverseInputs)
                && authoritativeReverseTimer != 0f)
            || (authoritativeDisguised
                && (!EnumExt.HasPowerup(
                        authoritativeMask, PowerupType.Disguise)
                    || authoritativeDisguiseIndex < 0
                    || disguises == null
                    || authoritativeDisguiseIndex >= disguises.Length
                    || authoritativeDisguiseIndex >= 16)
                || (!authoritativeDisguised
                    && (authoritativeDisguiseIndex != -1
                        || authoritativeDisguiseSeed != 0))))
            throw new System.InvalidOperationException(
                "online-player-powerup-presentation-invalid");

        activePowerup = authoritativeMask;
        bool authoritativeShield = EnumExt.HasPowerup(
            authoritativeMask, PowerupType.Shield);
        // The shield sound plays on a change; on the very first update it plays only when the
        // shield is on.
        if ((onlinePowerupPresentationKnown
                ? onlinePresentedShield != authoritativeShield
                : authoritativeShield)
            && AudioManager.InstanceExists)
            AudioManager.Instance.PlayOneShotAttached(
                authoritativeShield
                    ? "event:/powerups/shield_on"
                    : "event:/powerups/shield_off", gameObject);
        onlinePowerupPresentationKnown = true;
        onlinePresentedShield = authoritativeShield;
        _isShielded = authoritativeShield;
        if (shieldAnimator != null && shieldAnimator.isActiveAndEnabled)
            shieldAnimator.SetBool("IsOn", authoritativeShield);
        ApplyOnlineDisguisePresentation(
            authoritativeDisguised, authoritativeDisguiseIndex,
            authoritativeDisguiseSeed);
        if (shield != null)
            shield.SetActive(authoritativeShield && !authoritativeDisguised);
        // The replayed shield is visual only, so its collider stays off.
        if (shieldCollider != null) shieldCollider.enabled = false;

        if (moveFasterPFX != null)
            moveFasterPFX.gameObject.SetActive(
                actorState == ActorState.Alive && !authoritativeDisguised
                && EnumExt.HasPowerup(
                    authoritativeMask, PowerupType.MoveFaster));

        bool reverseInputs = EnumExt.HasPowerup(
            authoritativeMask, PowerupType.ReverseInputs);
        if (bamboozledTimeUI != null)
        {
            if (reverseInputs) bamboozledTimeUI.enabled = true;
            Animator reverseAnimator = bamboozledTimeUI.GetComponent<Animator>();
            if (reverseAnimator != null)
                reverseAnimator.SetBool("IsVisible", reverseInputs);
        }
        if (bamboozledTimeUIClock != null)
            bamboozledTimeUIClock.fillAmount = reverseInputs
                ? authoritativeReverseTimer : 0f;
    }

    /// <summary>
    /// True only after a frozen value has been received and that value was frozen.
    /// </summary>
    public bool OnlineFrozenPresentationActive
    {
        get { return onlineFrozenPresentationKnown && onlinePresentedFrozen; }
    }

    /// <summary>
    /// Plays the freeze sound on entering the frozen state, and the thaw particles and sound on
    /// leaving it; repeated values only refresh the animator.
    /// </summary>
    public void ApplyOnlineFrozenPresentation(bool frozen)
    {
        bool frozeNow = frozen && (!onlineFrozenPresentationKnown
            || !onlinePresentedFrozen);
        bool thawedNow = !frozen && onlineFrozenPresentationKnown
            && onlinePresentedFrozen;
        onlineFrozenPresentationKnown = true;
        onlinePresentedFrozen = frozen;
        if (character != null && character.anim != null)
        {
            if (frozen) character.anim.SetFloat("MoveSpeed", 0f);
            character.anim.SetBool("IsFrozen", frozen);
        }
        if (frozenBlockAnimator != null)
            frozenBlockAnimator.SetBool("IsOn", frozen && !_isDisguised);
        if (frozeNow && AudioManager.InstanceExists)
            AudioManager.Instance.PlayOneShotAttached(
                "event:/powerups/ice_freeze", gameObject);
        else if (thawedNow)
        {
            if (frozenParticles != null) frozenParticles.Play();
            if (AudioManager.InstanceExists)
                AudioManager.Instance.PlayOneShotAt(
                    "event:/powerups/unfreeze", transform.position);
        }
    }

    /// <summary>
    /// On clients, starts the wave animation and happy face only when showing off begins.
    /// </summary>
    public void ApplyOnlineShowingOffPresentation(bool showingOff)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient) return;
        if (character == null) return;
        bool start = showingOff && (!onlineShowingOffPresentationKnown
            || !onlinePresentedShowingOff);
        onlineShowingOffPresentationKnown = true;
        onlinePresentedShowingOff = showingOff;
        if (showingOff && character.anim != null)
            character.anim.SetFloat("MoveSpeed", 0f);
        if (!start) return;
        TriggerOnlinePresentationVerb("Wave");
        character.SetFacialExpression(FacialExpression.happy, 1.3f);
    }

    public void ResetOnlineShowingOffPresentation()
    {
        onlineShowingOffPresentationKnown = false;
        onlinePresentedShowingOff = false;
    }

    public bool OnlineShowingOffPresentationActive
    {
        get { return onlineShowingOffPresentationKnown && onlinePresentedShowingOff; }
    }

    public void ResetOnlineFrozenPresentation()
    {
        onlineFrozenPresentationKnown = false;
        onlinePresentedFrozen = false;
        if (character != null && character.anim != null)
            character.anim.SetBool("IsFrozen", false);
        if (frozenBlockAnimator != null)
            frozenBlockAnimator.SetBool("IsOn", false);
    }

    /// <summary>
    /// Sets _isDisguised directly instead of using IsDisguised, so the setter's random prop choice
    /// does not override the server's index and seed. The prop is rebuilt only when the state,
    /// index or seed changes.
    /// </summary>
    private void ApplyOnlineDisguisePresentation(
        bool disguised, int disguiseIndex, byte seed)
    {
        if (!disguised)
        {
            if (_isDisguised) IsDisguised = false;
            onlinePresentedDisguiseIndex = -1;
            onlineDisguiseSeed = 0;
            return;
        }
        bool disguiseChanged = !_isDisguised
            || onlinePresentedDisguiseIndex != disguiseIndex
            || onlineDisguiseSeed != seed;
        _isDisguised = true;
        if (!disguiseChanged) return;
        onlinePresentedDisguiseIndex = disguiseIndex;
        onlineDisguiseSeed = seed;
        TurnOnDisguise(disguiseIndex, seed);
        if (character != null) character.IsVisible = false;
        if (IsShielded && shield != null) shield.SetActive(false);
        else if (IsFrozen && frozenBlockAnimator != null)
            frozenBlockAnimator.SetBool("IsOn", false);
        if (disguiseAnimator != null && disguiseAnimator.isActiveAndEnabled)
        {
            disguiseAnimator.ResetTrigger("Off");
            disguiseAnimator.SetTrigger("On");
        }
    }

    /// <summary>
    /// Packs the remaining ReverseInputs time into 0..63, rounding up so any time left stays above
    /// 0. Example: 3 s left of 6 gives ceil(31.5) = 32.
    /// </summary>
    public byte CaptureOnlineReversePowerupTimer()
    {
        if (!EnumExt.HasPowerup(activePowerup, PowerupType.ReverseInputs)
            || powerupTimeLimit <= 0f || powerupTimer <= 0f) return 0;
        return (byte)Mathf.Clamp(Mathf.CeilToInt(
            Mathf.Clamp01(powerupTimer / powerupTimeLimit) * 63f), 0, 63);
    }

    /// <summary>
    /// Finds the single active disguise prop. None active, more than one active, or an index of 16
    /// or more throws.
    /// </summary>
    public int CaptureOnlineDisguiseIndex()
    {
        if (!IsDisguised) return -1;
        int selected = -1;
        for (int i = 0; i < disguises.Length; ++i)
            if (disguises[i].gameObject.activeSelf)
            {
                if (selected != -1 || i >= 16)
                    throw new System.InvalidOperationException(
                        "online-disguise-capture-invalid");
                selected = i;
            }
        if (selected < 0) throw new System.InvalidOperationException(
            "online-disguise-capture-missing");
        return selected;
    }

    /// <summary>
    /// Seeds outside 0..31 throw, since the disguise code accepts nothing larger.
    /// </summary>
    public byte CaptureOnlineDisguiseSeed()
    {
        if (!IsDisguised) return 0;
        if (onlineDisguiseSeed < 0
            || onlineDisguiseSeed > 31)
            throw new System.InvalidOperationException(
                "online-disguise-seed-invalid");
        return (byte)onlineDisguiseSeed;
    }

    /// <summary>
    /// A running timer restarts its UI animation instead of showing it again; either way the timer
    /// resets to the full duration.
    /// </summary>
    void StartReverseInputsTimer(float duration)
    {
        activePowerup |= PowerupType.ReverseInputs;
        bamboozledTimeUI.enabled = true;
        if (powerupTimer > 0f)
        {
            bamboozledTimeUI.GetComponent<Animator>().SetTrigger("ResetTimer");
        }
        else
        {
            bamboozledTimeUI.GetComponent<Animator>().SetBool("IsVisible", true);
        }
        powerupTimeLimit = duration;
        powerupTimer = duration;
        isPowerupTimerOn = true;
    }

    /// <summary>
    /// Counts down, scaled by timeScaler, while updating the fill. At zero the power ends and the
    /// UI hides; when no timer runs, the UI stays hidden.
    /// </summary>
    void RunReverseInputsTimer()
    {
        if (isPowerupTimerOn)
        {
            if (powerupTimer > 0f)
            {
                bamboozledTimeUIClock.fillAmount = powerupTimer / powerupTimeLimit;
                powerupTimer -= Time.deltaTime * timeScaler;
            }
            else
            {
                bamboozledTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
                bamboozledTimeUIClock.fillAmount = 0f;
                powerupTimer = 0f;
                isPowerupTimerOn = false;
                activePowerup &= (~PowerupType.ReverseInputs);
            }
        }
        else
        {
            bamboozledTimeUI.GetComponent<Animator>().SetBool("IsVisible", false);
            bamboozledTimeUIClock.fillAmount = 0f;
            powerupTimer = 0f;
        }
    }

    void StartShieldHitCounter(int count)
    {
        shieldHitsLeft = count;
    }

    /// <summary>
    /// One-hit shield. Starting one also puts out fire and counts it.
    /// </summary>
    public void StartShield(bool goldenShield = false)
    {
        activePowerup |= PowerupType.Shield;
        StartShieldHitCounter(1);
        IsShielded = true;
        AudioManager.Instance.PlayOneShotAttached("event:/powerups/shield_on", this.gameObject);
        if (isOnFire)
        {
            ToggleFire(false, true);
            metadata.FiresExtinguished++;
        }
    }

    /// <summary>
    /// Removes the shield and its history entry, and turns the damage collider back on for a living
    /// player.
    /// </summary>
    void StopShield()
    {
        activePowerup &= (~PowerupType.Shield);
        if (powerupHistory.Contains(PowerupType.Shield))
        {
            powerupHistory.Remove(PowerupType.Shield);
        }
        shieldHitsLeft = 0;
        IsShielded = false;
        if (actorState != ActorState.Dead)
            damageCollider.enabled = true;
    }

    /// <summary>
    /// Catching fire panics the character, ends any show-off and breaks any disguise. Going out
    /// stops the vibration. Both reset extinguish progress.
    /// </summary>
    protected override void ToggleFire(bool onFire, bool extinguishPFX = false)
    {
        if (isOnFire == true && onFire == false)
        {
            playerInput.StopVibration();
            extinguishAmount = 0f;
        }
        if (isOnFire == false && onFire == true)
        {
            character.SetFacialExpression(FacialExpression.panic, 0.7f);
            isShowingOff = false;
            BreakDisguise();
            extinguishAmount = 0f;
        }
        base.ToggleFire(onFire, extinguishPFX);
    }

    /// <summary>
    /// Dead players get no disc.
    /// </summary>
    public void RespawnDisc(float waitTime, int numDiscs = 1)
    {
        if (actorState != ActorState.Dead)
        {
            this.respawnDiscRoutine = RespawnDiscRoutine(waitTime, numDiscs);
            StartCoroutine(this.respawnDiscRoutine);
        }
    }

    /// <summary>
    /// Reserves the discs as pendingDiscs at once, so other code counts them as owed, then grants
    /// them after waitTime unless the player has died or is falling past the affordance. Example:
    /// with 0 held and numDiscs 2, it reserves 2 and later grants both through PickUpDisc(null).
    /// </summary>
    IEnumerator RespawnDiscRoutine(float waitTime, int numDiscs = 1)
    {
        if (this.HasDiscs + this.pendingDiscs >= 2)
        {
            yield break;
        }
        else
        {
            for (int i = 0; i < numDiscs; i++)
            {
                if (this.HasDiscs + this.pendingDiscs < 2)
                {
                    pendingDiscs++;
                }
            }
        }
        yield return new WaitForSeconds(waitTime);
        if (actorState == ActorState.Dead || (actorState == ActorState.Falling && fallTimer > fallAffordance))
        {
            yield break;
        }
        for (int i = 0; i < numDiscs; i++)
        {
            if (this.pendingDiscs > 0 && this.HasDiscs < 2)
            {
                pendingDiscs--;
                PickUpDisc(null);
            }
        }
    }

    /// <summary>
    /// Blinks the character while invulnerable for duration, counted in unscaled time and halted
    /// while the game is paused. The character is visible when round(t × 40) is odd, so it toggles
    /// every 1/40 s. It stops early if the player is no longer alive; otherwise it clears
    /// invulnerability and sets justBecomeVulernable.
    /// </summary>
    protected override IEnumerator TemporaryInvulnerability(float duration)
    {
        IsInvulnerable = true;
        float targetTime = 0f;
        while (targetTime < duration)
        {
            if (actorState != ActorState.Alive)
            {//if dead, break out
                character.IsVisible = true;
                character.SetMeleeDiscs(HasDiscs);
                yield break;
            }
            if (GameManager.Instance.gameState != GameManager.GameState.Paused)
            {
                targetTime += Time.unscaledDeltaTime;
            }
            if (Mathf.Round(targetTime * 40f) % 2f == 1f)
            {
                character.IsVisible = true;
            }
            else
            {
                character.IsVisible = false;
            }
            // The disguise is broken on every frame of protection.
            BreakDisguise();
            yield return null;
        }
        character.IsVisible = true;
        character.SetMeleeDiscs(HasDiscs);
        this.IsInvulnerable = false;
        this.justBecomeVulernable = true;
    }

    #region Illumination
    public void Illuminate(float duration = 0.3f)
    {
    }

    IEnumerator TemporaryIllumination(float duration = 0.16f)
    {
        if (LevelManager.Instance.level == null)
        {
            yield break;
        }
        if (LevelManager.Instance.level.isDarkLevel)
        {
            if (actorState == ActorState.Alive)
            {
                illuminatePFX.Play();
            }
            yield return new WaitForSeconds(0.0333f * timeScaler);
            yield return new WaitForSeconds(duration * timeScaler);
        }
    }
    #endregion
    /// <summary>
    /// Freezing counts any fire it puts out and removes the shield.
    /// </summary>
    protected override void Freeze()
    {
        base.Freeze();
        if (isOnFire)
        {
            metadata.FiresExtinguished++;
        }
        if (IsShielded)
        {
            AudioManager.Instance.PlayOneShotAttached("event:/powerups/shield_off", this.gameObject);
            StopShield();
        }
        character.SetFacialExpression(FacialExpression.retrieving, 0.7f);
    }


    protected override void Unfreeze()
    {
        base.Unfreeze();
    }

    /// <summary>
    /// Assigning false does nothing when not disguised, but both timers are reset either way.
    /// </summary>
    private void BreakDisguise()
    {
        IsDisguised = false;
        disguiseTimer = 0f;
        timeInCurrentDisguise = 0f;
    }

    /// <summary>
    /// Moves to the prop after the active one, then steps forward, wrapping, until a prop whose
    /// type the level offers is found; it tries at most as many props as there are.
    /// </summary>
    private void SwitchDisguise()
    {
        if (IsDisguised == false)
        {
            return;
        }
        timeInCurrentDisguise = 0f;
        int num = 0;
        for (int i = 0; i < this.disguises.Length; i++)
        {
            if (this.disguises[i].gameObject.activeSelf)
            {
                num = (i + 1) % this.disguises.Length;
                break;
            }
        }
        for (int i = 0; i < this.disguises.Length; i++)
        {
            if (Enumerable.Contains(LevelManager.Instance.level.availableDisguiseTypes, this.disguises[num].type))
            {
                break;
            }
            num = (num + 1) % this.disguises.Length;
        }
        TurnOnDisguise(num);
        if (this.disguiseAnimator.isActiveAndEnabled)
        {
            this.disguiseAnimator.ResetTrigger("Off");
            this.disguiseAnimator.SetTrigger("On");
        }
    }

    /// <summary>
    /// Ends a hider's cover: plants are told first, then the disguise breaks, the player waves, and
    /// reveal sounds and effects play.
    /// </summary>
    public void RevealHider()
    {
        if (isWading)
        {
            NotifyPlantsOfDeath();//do this before animations
        }
        BreakDisguise();
        Wave(false);
        AudioManager.Instance.PlayOneShotAt("event:/powerups/decoy_die", transform.position);
        AudioManager.Instance.PlayOneShotAt("event:/powerups/spawn_golden_frisbee", transform.position);
        ParticleManager.Instance.PlayPFXFor(this, PFXType.DecoyPuff, transform.position, character.Color);
        ParticleManager.Instance.PlayPFX(PFXType.RevealHider, transform.position, character.Color);
        playerInput.StartVibration(0.3f, 0.1f);
        HideSeekerPFX();
    }

    private void JiggleDisguise()
    {
        if (IsDisguised)
        {
            this.disguiseAnimator.SetTrigger("Jiggle");
        }
    }

    #region Golden Frisbee Timer
    /// <summary>
    /// During play, holding the golden disc while alive adds time up to goldenGoalScore, at a third
    /// of the rate out of bounds; a thrown disc leaves the timer unchanged. A holder marked
    /// IsDropped whose time has gone negative is reset to No. The loop sound follows progress, and
    /// GameManager receives hold time for Survival or golden disc kills for FSFD.
    /// </summary>
    void RunGoldenDiscTimer()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing)
        {
            return;
        }

        if (HasGoldenDisc == HoldingGoldenDisc.IsHolding && actorState == ActorState.Alive)
        {
            if (goldenHoldTime < GameManager.Instance.goldenGoalScore)
            {
                if (isOutOfBounds)
                {
                    //slow down timer whilst out of bounds
                    goldenHoldTime = goldenHoldTime + (Time.deltaTime * 0.333f);
                }
                else
                {
                    goldenHoldTime = goldenHoldTime + Time.deltaTime;
                }
            }
            metadata.TimeHoldingGoldenDisc += Time.deltaTime;
        }
        else if (HasGoldenDisc == HoldingGoldenDisc.IsThrown && actorState == ActorState.Alive)
        {
            //do nothing (do not cancel the hold time when owner throws the disc)
        }
        else if (HasGoldenDisc == HoldingGoldenDisc.IsDropped || HasGoldenDisc == HoldingGoldenDisc.No)
        {
            if (HasGoldenDisc == HoldingGoldenDisc.IsDropped && goldenHoldTime < 0f)
            {//stop stale timer 
                HasGoldenDisc = HoldingGoldenDisc.No;
            }
        }

        if (goldenDiscAudioLoop.isValid())
        {
            if (goldenHoldTime < GameManager.Instance.goldenGoalScore)
            {
                AudioManager.Instance.SetEventInstanceParameter(goldenDiscAudioLoop, "retrieveCharge", (goldenHoldTime / GameManager.Instance.goldenGoalScore));
            }
            else
            {
                AudioManager.Instance.StopLooping(goldenDiscAudioLoop, true);
            }
        }


        if (SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival)
        {
            GameManager.Instance.UpdateGoldenDiscScore(this, goldenHoldTime, HasGoldenDisc == HoldingGoldenDisc.IsHolding);
            goldenTimeUIClock.fillAmount = goldenHoldTime / GameManager.Instance.goldenGoalScore;
        }
        else if (SettingsManager.Instance.GetVictoryCondition == VictoryCondition.FSFD)
        {
            GameManager.Instance.UpdateGoldenDiscScore(this, goldenDiscKills, HasGoldenDisc != 0);
            goldenTimeUIClock.fillAmount = goldenDiscKills / GameManager.Instance.goldenGoalScore;
        }
    }
    #endregion

    #region Deaths
    /// <summary>
    /// Handles a death from start to finish. It takes and clears the last-hit direction and disc
    /// killer, then ignores deaths during protected warm-up, repeated deaths, and deaths outside
    /// play or transition-in. The remaining order matters: death collider, base.Die, kill credit,
    /// respawn, golden disc fallout, pending discs, time scale, slow motion, power cleanup,
    /// visibility, teamkill conversion, statistics, freeze frame and camera.
    /// </summary>
    public override void Die(Actor.DeathType deathType)
    {
        // Read and cleared before the early returns, so a stale hit never carries into a later
        // death.
        Vector2 reboundDirection = sensDuDernierCoup;
        sensDuDernierCoup = Vector2.zero;
        Player dvdDiscKiller = tueurParDisqueDuDernierCoup;
        tueurParDisqueDuDernierCoup = null;
        if (SOLVEDEX.Echauffement.EchauffementLocal.EnCours
            && SOLVEDEX.Echauffement.EchauffementLocal.JoueursProteges)
            return;

        if (actorState == ActorState.Dead)
        {
            if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
            {
                Debug.Log("Golden disc player just got killed, but is already dead, so we are not dropping the golden disc");
            }
            return;
        }
        if (GameManager.Instance.gameState != GameManager.GameState.Playing && GameManager.Instance.gameState != GameManager.GameState.TransitionIn) //fix for outofbounds bug. The outofbounds animation for Roll was basically killing the player while simultaneously a match
                                                                                                                                                       //end situation no contest was occuring.
        {
            return;
        }
        if (deathType == DeathType.disc)
        {
            SOLVEDEX.Recompenses.VfxCosmetiques.KoParUnFrisbee(this,
                dvdDiscKiller, reboundDirection);
        }
        SOLVEDEX.Recompenses.VfxCosmetiques.Mort(this,
            reboundDirection, deathType == DeathType.disc
                ? dvdDiscKiller : null);
        eclaboussureDeBaseTue = SOLVEDEX.Recompenses.VfxCosmetiques
            .LEclaboussureDuKoSeTait(
                this, deathType == Actor.DeathType.disc
                    ? dvdDiscKiller : null);

        // The revive collider is placed per death type and enabled after a delay: 1 s for disc,
        // melee and fire, 0.5 s for squish, explosion and telefrag. Other types leave it disabled.
        if (IsFrozen == false)
        {
            switch (deathType)
            {
                case DeathType.disc:
                case DeathType.melee:
                    StartCoroutine(EnableDeathColliderAfterDelay());
                    deathCollider.transform.localPosition = new Vector3(0, -1, 0);
                    break;
                case DeathType.fire:
                    StartCoroutine(EnableDeathColliderAfterDelay());
                    deathCollider.transform.localPosition = new Vector3(0, 1.25f, 0);
                    break;
                case DeathType.squished:
                case DeathType.explosion:
                case DeathType.telefrag:
                    StartCoroutine(EnableDeathColliderAfterDelay(0.5f));
                    deathCollider.transform.localPosition = Vector3.zero;
                    break;
            }
        }

        base.Die(deathType); //do actual dying here

        StopMeleeTrail();
        playerInput.StartVibration(1f, 0.5f);

        bool isHoldingGoldenDiscOnDeath = (HasGoldenDisc == HoldingGoldenDisc.IsHolding || HasGoldenDisc == HoldingGoldenDisc.IsThrown);

        if (killer != null && killer is Player)
        {
            if (killer == this && LevelManager.Instance.levelBoundaryOwner != null)
            {//edge case - killed self with shrinking boundary, credit that player with the kill!
                killer = LevelManager.Instance.levelBoundaryOwner;
            }
            Player killerPlayer = killer as Player;
            PlayableOnlineRuntime.NotifyAuthoritativeKiller(this, killerPlayer);

            if (killerPlayer != this)
            {
                GameManager.Instance.AddPlayerKill(killerPlayer, GameManager.Instance.AreOpponents(killerPlayer, this));
                killerPlayer.metadata.TotalKills++;
                killerPlayer.killsThisRound++;
            }
            else
            {
                if(deathType == DeathType.fall)
                {
                    GameManager.Instance.AddPlayerDeath(this);
                }
                else if(hasCompletedTutorial == true || LevelManager.Instance.level.isTutorialLevel == false)
                {
                    GameManager.Instance.AddPlayerSuicide(this);
                }
            }

            // A melee kill by the golden disc carrier counts as a golden disc kill.
            if (killerType == KillerType.Melee && killerPlayer.HasGoldenDisc == HoldingGoldenDisc.IsHolding)
            { //golden disc kill
                killerType = Actor.KillerType.GoldenDisc;
            }
            if (killerType == KillerType.GoldenDisc)
            {
                killerPlayer.goldenDiscKills++;
            }

            // Slow motion on deaths in golden disc matches also plays when the killer holds or has
            // thrown the golden disc.
            if (!isHoldingGoldenDiscOnDeath)
            {
                if(killerPlayer != null)
                {
                    if(killerPlayer.HasGoldenDisc == HoldingGoldenDisc.IsHolding || killerPlayer.HasGoldenDisc == HoldingGoldenDisc.IsThrown)
                    {
                        isHoldingGoldenDiscOnDeath = true;
                    }
                }
            }
        }

        // Respawn happens only where the mode allows it: golden disc (1 s for a carrier, 0.5 s
        // otherwise), king of the hill (0.4 s), the tutorial, hide and seek phases, and warm-up.
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            GameManager.Instance.RespawnPlayer(this, (HasGoldenDisc == HoldingGoldenDisc.IsHolding || HasGoldenDisc == HoldingGoldenDisc.IsThrown) ? 1f : 0.5f);
        }
        else if (SettingsManager.Instance.matchType == SettingsManager.MatchType.KingOfTheHill)
        {
            GameManager.Instance.RespawnPlayer(this, 0.4f);//Give a small delay of 0.4s
        }
        else if (hasCompletedTutorial == false && LevelManager.Instance.level.isTutorialLevel)
        {
            GameManager.Instance.RespawnPlayer(this, 0.5f);
            playerInput.StartCoroutine(playerInput.ShowDashHint(timeImmuneDuration, false));
        }
        else if(GameManager.Instance.IsInHidingPhase == true || (IsSeeker && GameManager.Instance.IsInRevealPhase == false))
        {
            GameManager.Instance.RespawnPlayer(this, 0.5f);
        }
        else if (SOLVEDEX.Echauffement.EchauffementLocal.EnCours)
        {
            GameManager.Instance.RespawnPlayer(this, 0.5f);
        }

        // Discs left in play become free to take when the setting or the golden disc mode calls
        // for it.
        if (SettingsManager.Instance.MatchSettings.deadDiscsArePublic || SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            for (int i = 0; i < thrownDiscs.Count; i++)
            {
                thrownDiscs[i].OwnerJustDied();
            }
        }

        //Drop golden disc if holding
        if (HasGoldenDisc == HoldingGoldenDisc.IsHolding)
        {
            // A hit death drops the golden disc at the body, while squish, fall and out of bounds
            // spawn it elsewhere after 0.4 s.
            switch (deathType)
            {
                case DeathType.disc:
                case DeathType.melee:
                case DeathType.explosion:
                case DeathType.teamkill:
                case DeathType.telefrag:
                case DeathType.fire:
                    DropDisc(velocityStored.normalized * 0.1f, false);
                    break;
                case DeathType.squished:
                case DeathType.fall:
                case DeathType.outofbounds:
                    GameManager.Instance.SpawnGoldenDisc(0.4f);
                    break;
            }
            HasGoldenDisc = HoldingGoldenDisc.No;
        }

        // Discs still waiting to be delivered are cancelled.
        if (this.respawnDiscRoutine != null)
        {
            // Destroy the coroutine.
            StopCoroutine(this.respawnDiscRoutine);
            pendingDiscs = 0;
        }

        // If no other player holds TimeImmune during slow motion, normal time is restored.
        if (EnumExt.HasPowerup(activePowerup, PowerupType.TimeImmune))
        { //Dying with time immune clears slimo'd/frozen players situation
            if (TimeKeeper.Instance.slowMo == true)
            {
                bool shouldResetTimeScale = true;
                for (int i = 0; i < GameManager.Instance.players.Count; i++)
                {
                    if (GameManager.Instance.players[i] != this && EnumExt.HasPowerup(
                        GameManager.Instance.players[i].GetComponent<Player>().activePowerup, PowerupType.TimeImmune))
                    {
                        shouldResetTimeScale = false;
                        break;
                    }
                }
                if (shouldResetTimeScale)
                {
                    TimeKeeper.Instance.ResetTimeScale();
                }
            }
        }

        if (LevelManager.Instance.level.isTutorialLevel == false || hasCompletedTutorial == true)
        {
            if (! (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc) || (isHoldingGoldenDiscOnDeath == true))
            {
                TimeKeeper.Instance.SlowMoEffect(0.5f, 0.5f, 0.2f, false);
            }
        }

        StopTemporaryPowerups();
        if (IsShielded)
        {
            AudioManager.Instance.PlayOneShotAttached("event:/powerups/shield_off", this.gameObject);
        }
        StopShield();
        if (this.hasCreatedDecoy)
        {
            GameManager.Instance.KillDecoy(this);
        }
        // Squish, explosion and telefrag keep the body visible. Fall, out of bounds and any type
        // not listed hide it and disable physics.
        switch (deathType)
        {
            case DeathType.disc:
            case DeathType.melee:
                character.facialExpressionTimer = 0.2f;
                ToggleFire(false, false);
                break;
            case DeathType.fire:
                character.facialExpressionTimer = 0.2f;
                character.SetFacialExpression(FacialExpression.dead, 0.7f);
                ToggleFire(false, false);
                break;
            case DeathType.squished:
            case DeathType.explosion:
            case DeathType.telefrag:
                ToggleFire(false, false);
                character.SetFacialExpression(FacialExpression.dead, 0.7f);
                character.IsVisible = true; //For squish, fall and out of bounds we hide the character after an animation for them
                break;
            default:
                ToggleFire(false, true);
                physicsCollider.enabled = false;
                character.IsVisible = false;
                break;
        }

        //Convert disc death/melee death/explosion into a teamkill type if it was a killer-victim on the same team
        if (killer != this && killer is Player && !GameManager.Instance.AreOpponents((killer as Player), this) && SettingsManager.Instance.teamMatch)
        {
            // Team kills are reclassified only after the switch above, so fire handling and
            // visibility use the original type.
            deathType = Actor.DeathType.teamkill;
        }

        if (killer != null)
        {
            if (deathType == DeathType.squished)
            {
                metadata.SquishDeaths += 1;
            }

            Player playerKiller = killer as Player;
            // Self-kills do not count as deaths in the statistics.
            if (playerKiller == null || playerKiller != this)
            {
                metadata.Deaths += 1;
            }

            if (playerKiller != null)
            {
                switch (deathType)
                {
                    case DeathType.disc:
                        playerKiller.metadata.ThrowKills += 1;
                        playerKiller.RecordKill();
                        break;
                    case DeathType.explosion:
                        if (playerKiller == this)
                        {
                            metadata.ExplosiveSuicides += 1;
                        }
                        else
                        {
                            playerKiller.metadata.ExplosiveKills += 1;
                            playerKiller.RecordKill();
                        }
                        break;
                    case DeathType.fall:
                        if (killer == this)
                        {
                            metadata.FallSuicides += 1;
                        }
                        else
                        {
                            if (killerType == KillerType.Push)
                            {
                                playerKiller.metadata.PushKills += 1;
                                playerKiller.RecordKill();
                            }
                            if (playerKiller.IsDisarmed)
                            {
                                playerKiller.metadata.KillsWhileDisarmed += 1f;
                            }
                        }
                        break;
                    case DeathType.teamkill:
                        metadata.TeamDeaths += 1;
                        playerKiller.metadata.TeamKills += 1;
                        break;
                    case DeathType.melee:
                        playerKiller.metadata.MeleeKills += 1;
                        break;
                    case DeathType.outofbounds:
                        if (killer == this)
                        {
                            if (LevelManager.Instance.levelBoundaryOwner == null)
                            {
                                metadata.OutOfBoundsSuicides += 1;
                            }
                        }
                        else
                        {
                            //Credit even when frozen, only apply pushkill metadata if not frozen
                            if (!IsFrozen)
                            {
                                playerKiller.metadata.PushKills += 1;
                            }

                            if (playerKiller.IsDisarmed)
                            {
                                playerKiller.metadata.KillsWhileDisarmed += 1f;
                            }
                            playerKiller.RecordKill();
                        }
                        character.anim.SetFloat("MoveSpeed", 0);
                        break;
                    case DeathType.squished:
                        if (killer != this)
                        {
                            playerKiller.metadata.SquishKills += 1;
                            playerKiller.RecordKill();
                        }
                        break;
                    case DeathType.telefrag:
                        metadata.TeleportDeaths += 1;
                        playerKiller.metadata.TeleportKills += 1;
                        playerKiller.RecordKill();
                        break;
                    case DeathType.fire:
                        if (fireOwner != null && fireOwner is Player && (fireOwner as Player) != this)
                        {
                            playerKiller.metadata.FireKills += 1;
                        }
                        break;
                    default:
                        break;
                }

                //Unfreeze if dead
                if (IsFrozen)
                {
                    playerKiller.metadata.FrozenKills += 1;
                    Unfreeze();
                }

                if (killer != this)
                {
                    if (deathType == DeathType.disc)
                    {
                        if (playerKiller.metadata.LongestKillDistance < (playerKiller.transform.position - transform.position).magnitude)
                            playerKiller.metadata.LongestKillDistance = ((killer.transform.position - transform.position).magnitude);
                    }
                    if (playerKiller.actorState == ActorState.Dead)
                    {
                        playerKiller.metadata.KillsAfterDeath += 1;
                    }

                    if (EnumExt.HasPowerup(playerKiller.activePowerup, PowerupType.ReverseInputs))
                    {
                        playerKiller.metadata.KillsWhileBamboozled += 1;
                    }

                    if (EnumExt.HasPowerup(activePowerup, PowerupType.TimeImmune))
                    {
                        playerKiller.metadata.TimeImmuneKills += 1;
                    }

                    if (EnumExt.HasPowerup(playerKiller.activePowerup, PowerupType.TimeImmune))
                    {
                        playerKiller.metadata.KillsWhileTimeImmune += 1;
                    }
                }
            }
        }
        timeSinceLastSkullPFX = TimeKeeper.Instance.CurrentTime;
        //Hitstop screenshake
        if (deathType == Actor.DeathType.disc || deathType == Actor.DeathType.melee || deathType == Actor.DeathType.explosion || deathType == Actor.DeathType.teamkill)
        {
            TimeKeeper.Instance.FreezeFrame(0.1f);
        }

        //Camera
        if (LevelManager.Instance.level.isTutorialLevel == false || hasCompletedTutorial == true)
        {
            if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc || (SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival && GameManager.Instance.OpponentsLeftStandingNow() > 1))
            {
                Camera3D.Instance.RemoveCameraTarget(transform, timeImmuneDuration);
            }
            else if (GameManager.Instance.OpponentsLeftStandingNow() == 1)
            {
                Camera3D.Instance.ZoomInOnKill(transform);
            }
        }

        if (SettingsManager.Instance.GameOptions.recordReplays == false && GameManager.Instance.OpponentsLeftStandingNow() == 1)
        {//last player alive
            UIManager.Instance.SaveScreenshotToReplayScreen();
        }
    }
    #endregion

    #region Appearance
    /// <summary>
    /// Derives the shield rim (darker, more saturated) and inner color (brightness 0.1) and the
    /// effect colors from the player color; the speed and seeker effects use full brightness.
    /// </summary>
    private void SetAppearanceColors(Color targetColor)
    {
        Renderer shieldRenderer = this.shield.GetComponent<Renderer>();
        HSBColor shieldColor = HSBColor.FromColor(targetColor);
        shieldColor.b -= 0.4f;
        shieldColor.s += 0.2f;
        shieldRenderer.material.SetColor("_RimColor", HSBColor.ToColor(shieldColor));
        shieldColor.b = 0.1f;
        shieldRenderer.material.SetColor("_InnerColor", HSBColor.ToColor(shieldColor));

        var cp = character as CharacterPlayer;
        if (cp != null) { cp.SetTeam(team); }
        else            { character.UpdateColors(); }

        var dtmain = dashTrail.main;
        dtmain.startColor = targetColor;
        var illuminatemain = illuminatePFX.main;
        illuminatemain.startColor = targetColor;

        var retrievemain = retrievePFX.GetComponent<ParticleSystem>().main;
        retrievemain.startColor = targetColor;

        shieldColor = HSBColor.FromColor(targetColor);
        shieldColor.b = 1.0f;
        var moveFasterMain = moveFasterPFX.main;
        moveFasterMain.startColor = HSBColor.ToColor(shieldColor);
        var seekerPFXMain = seekerPFX.main;
        seekerPFXMain.startColor = HSBColor.ToColor(shieldColor);

        ToggleGoldenDiscPFX();
    }

    /// <summary>
    /// Trails and recall effects turn golden while the player holds the golden disc; melee trails
    /// use 0.2 less alpha.
    /// </summary>
    private void ToggleGoldenDiscPFX()
    {
        character.IsHoldingGoldenDisc = HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding;
        Color targetColor = (HasGoldenDisc == HoldingGoldenDisc.IsHolding) ? GameManager.Instance.goldenDiscColor : character.Color;
        var meleeMainRight = meleeTrailRight.main;
        meleeMainRight.startColor = (Color)(targetColor - new Color(0f, 0f, 0f, 0.2f));
        var meleeMainLeft = meleeTrailLeft.main;
        meleeMainLeft.startColor = (Color)(targetColor - new Color(0f, 0f, 0f, 0.2f));
        var retrieveMain = retrievePFX.GetComponent<ParticleSystem>().main;
        retrieveMain.startColor = targetColor;
        var controlledMain = controlledPFX.GetComponent<ParticleSystem>().main;
        controlledMain.startColor = targetColor;
    }
    private void ResetOutOfBoundsEffect()
    {
    }

    /// <summary>
    /// Client mirror of the out-of-bounds pulse, using the server's eased progress, duration and
    /// timer with the same formula as CheckIfPlayerIsInBounds.
    /// </summary>
    public void ApplyOnlineOutOfBoundsWarning(
        float easedProgress, float duration, float timer)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient || character == null
            || outOfBoundsArrow == null)
            return;
        isOutOfBounds = true;
        outOfBoundsTimer = timer;
        StartOutOfBoundsEffect();
        float sin = 0.5f + Mathf.Sin((3f * Mathf.PI / 2f)
            + (duration * 0.8f - timer) * (3f + easedProgress * 17f)) * 0.5f;
        if (sin > 0.8f && character.DangerEffect <= 0.8f)
            AudioManager.Instance.PlayOneShotAndSetParameter(
                "event:/death/outofbounds_warning", "pitch",
                easedProgress, transform);
        character.DangerEffect = sin;
        outOfBoundsArrow.alpha = sin;
    }

    /// <summary>
    /// Client side: hides the arrow, clears the danger effect and resets the out-of-bounds state.
    /// </summary>
    public void ApplyOnlineOutOfBoundsWarningStop()
    {
        if (outOfBoundsArrow != null) outOfBoundsArrow.Disable();
        if (character != null) character.DangerEffect = 0f;
        isOutOfBounds = false;
        outOfBoundsTimer = 0f;
    }

    private void StartOutOfBoundsEffect()
    {
        outOfBoundsArrow.Enable();
    }

    private void StopOutOfBoundsEffect()
    {
        outOfBoundsArrow.Disable();
        this.character.DangerEffect = 0f;
    }

    /// <summary>
    /// The lead flag is computed only for survival matches with more than two participants.
    /// </summary>
    void InitLeaderIcon()
    {
        //Handle early icon state
        if (SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival && SettingsManager.Instance.numBots + SettingsManager.Instance.numPlayers > 2)
        {
            isInTheLead = GameManager.Instance.IsLeadingPlayer(this);
        }
        else
        {
            isInTheLead = false;
        }
        //Show appropriate icon
        UpdateLeaderIcon();
    }

    void UpdateLeaderIcon()
    {
    }
    #endregion

    #region Drop In/Out
    /// <summary>
    /// Replaces a human with a bot: removes the controller, adds and starts PlayerAI, moves the
    /// slot from players to bots, and loads pathfinding when the first bot appears. Players without
    /// a controller are left unchanged.
    /// </summary>
    public void DropInAI()
    {
        if (playerInput.rewiredController == null)
        {//only for mobile mode as users log off
            return;
        }
        Destroy(playerInput.rewiredController);
        var botPlayer = gameObject.AddComponent<PlayerAI>();
        botPlayer.InitPathSettings();
        botPlayer.Init();
        SettingsManager.Instance.numPlayers--;
        SettingsManager.Instance.numBots++;
        if (SettingsManager.Instance.numBots == 1)
        {
            LevelManager.Instance.LoadPathfindingGraph();
        }
        Wave();
        playerType = PlayerType.Bot;
        if (SettingsManager.Instance.GameOptions.xinput)
            alertBar.ShowAlert(AlertBar.AlertType.Disconnected, 2f, 0f);
    }

    /// <summary>
    /// A human takes over the slot. A living player clears space, waves and gets 1.5 s of
    /// protection, and effects, vibration and slow motion mark the join.
    /// </summary>
    public void DropInPlayer()
    {
        if (actorState == ActorState.Alive)
        {
            if (SettingsManager.Instance.GameOptions.conventionMode)
            {
                UIMenuInstructions uIMenuInstructions = UIManager.Instance.GetMenu(UIMenuBase.MenuType.Instructions) as UIMenuInstructions;
                if (uIMenuInstructions != null)
                {
                    UIManager.Instance.PushMenu(uIMenuInstructions, true);
                    uIMenuInstructions.ShowInstructionPanels(this);
                }
            }
            PushBackNearbyPlayersAndDiscs();
            Wave();
            StartCoroutine(TemporaryInvulnerability(timeImmuneDuration));
        }
        playerType = PlayerType.Human;
        ParticleManager.Instance.PlayPFX(PFXType.GroundSlam, transform.position, character.Color, transform);
        playerInput.StartVibration(0.5f, slideFactorMin);
        TimeKeeper.Instance.SlowMoEffect(slideFactorMin, 0.1f, 0.2f, false);
        CameraFX.Instance.UpdateVignette(0.75f);
        if (SettingsManager.Instance.GameOptions.xinput)
            alertBar.ShowAlert(AlertBar.AlertType.Joined, 3f, (SettingsManager.Instance.GameOptions.conventionMode) ? 0.5f : 0f);
    }
    #endregion

    #region Sounds
    /// <summary>
    /// Also stops the revive and golden disc loops when they are running.
    /// </summary>
    protected override void StopAllSoundLoops()
    {
        base.StopAllSoundLoops();
        if (reviveSFXInstance.isValid())
        {
            AudioManager.Instance.StopLooping(reviveSFXInstance, true);
        }
        if (goldenDiscAudioLoop.isValid())
        {
            AudioManager.Instance.StopLooping(goldenDiscAudioLoop, true);
        }
    }
    #endregion
}
