using System.Collections;
using System.Collections.Generic;
using Pathfinding;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using MonsterLove.StateMachine;

public class PlayerAI : AI, IBotBrain
{
    private BotPrivateRandom aimRandom;
    private GameObject personaThrowTarget;
    private bool personaThrowTargetDesignated;
    private double personaAimNormal;
    private bool personaAimNormalDrawn;
    private bool personaAimOnInput;
    private const float CoverRadius = 10f;
    private bool personaTuned;
    private BotStyleTuning personaStyle = BotStyleTuning.Balanced;
    private float personaReactFactor = 1f;
    private float personaAimFactor = 1f;
    private BotCredibleErrors personaErrors;
    private uint personaErrorsSeed;
    private bool personaHesitating;
    private uint personaHesitationEndTick;
    private AIState personaLastState = AIState.Dead;
    private Player personaSecondVictim;
    private float personaSecondVictimInterest;
    private Player personaWrongVictim;
    private uint personaWrongVictimEndTick;
    private const float WrongTargetConsultSeconds = 0.5f;
    private const float HesitationSpacingSeconds = 1.5f;
    private uint personaNextWrongTargetTick;
    private uint personaNextHesitationTick;
    private bool personaHoldingStandoff;
    private BotStyleDecisions personaStyleDecisions;
    private uint personaStyleDecisionsSeed;
    private Player personaContact;
    private bool personaContactSwing = true;
    private uint personaContactRedecideTick;
    private Player personaBackOffFrom;
    private uint personaBackOffEndTick;
    private const int PersonaTrackedPlayers = 8;
    private readonly bool[] personaAimedAt = new bool[PersonaTrackedPlayers];
    private readonly bool[] personaRetreatFromAimer = new bool[PersonaTrackedPlayers];
    private bool personaClosingIn;
    private int personaCloseInDiscs;
    private uint personaCloseInEndTick;
    private BotSeatGateMemory personaGateMemory;
    private BotSeatGateCounters personaGateCounters;
    private bool personaRescueKnown;
    private uint personaRescueTick;
    private bool personaRescue;
    public float bravery = 1f;

    public bool AimsWithoutHoming
    {
        get { return aimRandom != null && brainOnServerTick; }
    }

    public int PersonaAimedThrows { get; private set; }

    public Vector2 LastPersonaAimDirection { get; private set; }

    public BotThrowAimSolution LastPersonaAimSolution { get; private set; }

    private void EnablePersonaAim(uint seed)
    {
        if (aimRandom == null || aimRandom.Seed != seed)
        {
            aimRandom = new BotPrivateRandom(seed, 4);
        }
    }

    private bool NotePersonaThrowTarget(GameObject target)
    {
        if (!AimsWithoutHoming)
        {
            return false;
        }
        personaThrowTarget = target;
        personaThrowTargetDesignated = true;
        return true;
    }

    private void BeginPersonaAimHold()
    {
        if (!AimsWithoutHoming)
        {
            return;
        }
        personaAimNormal = BotThrowAim.StandardNormal(aimRandom);
        personaAimNormalDrawn = true;
    }

    private bool SteerPersonaAimTowards(Player target)
    {
        if (!AimsWithoutHoming || target == null)
        {
            return false;
        }
        float charge = PersonaShotCharge();
        BotThrowAimQuery query = PersonaAimQuery(target, charge);
        Vector2 towards = BotThrowAim.Rotate(
            BotThrowAim.LeadDirection(ref query),
            PersonaAimErrorDegrees(charge));
        float catchUp = moveInputSpeed * BrainDeltaTime;
        moveDir = player.AreInputsReversed
            ? -Vector2.Lerp(-playerInput.inputMove, towards, catchUp)
            : Vector2.Lerp(playerInput.inputMove, towards, catchUp);
        return true;
    }

    private void ReleaseConsumedPersonaAim()
    {
        if (!personaAimOnInput || playerInput.inputThrow)
        {
            return;
        }
        playerInput.ClearIndependentAim();
        personaAimOnInput = false;
    }

    private void AimPendingPersonaThrow()
    {
        if (!AimsWithoutHoming)
        {
            return;
        }

        GameObject designated = personaThrowTarget;
        bool wasDesignated = personaThrowTargetDesignated;
        personaThrowTarget = null;
        personaThrowTargetDesignated = false;

        if (personaAimOnInput || !playerInput.inputThrow || playerInput.inputThrowIsBlocked)
        {
            return;
        }

        bool reuseHeldNormal = personaAimNormalDrawn && player.IsAiming;
        personaAimNormalDrawn = false;

        var target = ResolvePersonaThrowTarget(designated, wasDesignated);
        if (target == null)
        {
            return;
        }

        float charge = PersonaShotCharge();
        BotThrowAimQuery query = PersonaAimQuery(target, charge);
        query.SpinReference = player.AimSpinReference;
        BotThrowAimSolution solution = BotThrowAim.Solve(ref query);

        if (!reuseHeldNormal)
        {
            personaAimNormal = BotThrowAim.StandardNormal(aimRandom);
        }

        float levelError = BotThrowAim.AngularErrorDegrees(
            seatProfile.Level, charge, personaAimNormal);
        Vector2 aim = BotThrowAim.Rotate(solution.Direction, PersonaThrowErrorDegrees(levelError));

        playerInput.inputAim = player.AreInputsReversed ? -aim : aim;
        playerInput.inputAimIsExplicit = true;
        personaAimOnInput = true;

        LastPersonaAimDirection = aim;
        LastPersonaAimSolution = solution;
        PersonaAimedThrows++;
    }

    private Actor ResolvePersonaThrowTarget(GameObject designated, bool wasDesignated)
    {
        if (wasDesignated)
        {
            if (designated == null)
            {
                return null;
            }
            Actor actor = designated.GetComponent<Actor>();
            return actor != null && actor.actorState == Actor.ActorState.Alive ? actor : null;
        }
        if (victimTarget != null
            && victimTarget.actorState == Actor.ActorState.Alive
            && CanISeeTarget(victimTarget))
        {
            return victimTarget;
        }
        return null;
    }

    private BotThrowAimQuery PersonaAimQuery(Actor target, float charge)
    {
        return new BotThrowAimQuery
        {
            ShooterPosition = transform.position,
            ShooterVelocity = player.velocity,
            TargetPosition = target.transform.position,
            TargetVelocity = target.velocity,
            AimPower = charge,
            StepSeconds = Time.fixedDeltaTime
        };
    }

    private float PersonaShotCharge()
    {
        PowerupType powerup = player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding
            ? PowerupType.None
            : player.activePowerup;
        return PowerupReworkRules.ShotCharge(powerup, player.aimPower);
    }

    private float PersonaAimErrorDegrees(float charge)
    {
        if (!personaAimNormalDrawn)
        {
            return 0f;
        }
        float levelError = BotThrowAim.AngularErrorDegrees(
            seatProfile.Level, charge, personaAimNormal);
        return PersonaAimSpreadDegrees(levelError);
    }

    private void ResetPersonaAim()
    {
        if (personaAimOnInput && playerInput != null)
        {
            playerInput.ClearIndependentAim();
        }

        personaAimOnInput = false;
        personaThrowTarget = null;
        personaThrowTargetDesignated = false;
        personaAimNormalDrawn = false;
    }

    public bool PersonaTuned { get { return personaTuned; } }
    public BotStyleTuning PersonaStyle { get { return personaStyle; } }
    public BotCredibleErrors PersonaErrors { get { return personaErrors; } }
    public BotStyleDecisions PersonaStyleDecisions { get { return personaStyleDecisions; } }
    public bool PersonaHesitating { get { return personaHesitating; } }

    public AIState CurrentBrainState
    {
        get { return fsm == null ? AIState.Dead : fsm.State; }
    }

    public Player CurrentVictim { get { return victimTarget; } }

    public bool PersonaHoldsStandoff { get { return personaHoldingStandoff; } }
    public int PersonaStandoffDecisions { get; private set; }

    public BotSeatGateCounters PersonaGateCounters { get { return personaGateCounters; } }

    private void ConfigurePersonaTuning(in BotSeatProfile profile)
    {
        personaStyle = BotStyleTuning.For(profile.Style);
        personaReactFactor = BotPersonaDials.React(in profile);
        personaAimFactor = BotPersonaDials.Aim(in profile);
        float errFactor = BotPersonaDials.Err(in profile);
        if (personaErrors == null
            || personaErrors.Level != profile.Level
            || personaErrors.ErrFactor != errFactor
            || personaErrorsSeed != profile.Seed)
        {
            personaErrors = new BotCredibleErrors(profile.Level, errFactor, profile.Seed);
            personaErrorsSeed = profile.Seed;
        }
        if (personaStyleDecisions == null
            || personaStyleDecisions.Style != profile.Style
            || personaStyleDecisionsSeed != profile.Seed)
        {
            personaStyleDecisions = new BotStyleDecisions(profile.Style, profile.Seed);
            personaStyleDecisionsSeed = profile.Seed;
        }
        if (personaGateCounters == null)
        {
            personaGateCounters = new BotSeatGateCounters();
        }
        personaTuned = true;
    }

    private void ApplyPersonaReactionDial()
    {
        if (!personaTuned || personaReactFactor == 1f)
        {
            return;
        }
        for (int i = 0; i < reactionTimes.Length; i++)
        {
            reactionTimes[i] *= personaReactFactor;
        }
        inputDelay *= personaReactFactor;
    }

    private float PersonaReactionTime(float seconds)
    {
        if (!personaTuned || personaErrors == null)
        {
            return seconds;
        }
        return seconds * personaErrors.LateReactionFactor();
    }

    private bool PersonaRefusesMelee()
    {
        if (!personaTuned || personaStyleDecisions == null || personaStyle.MeleeContactPercent >= 100f)
        {
            return false;
        }

        Player jackable = PersonaMeleeTarget();
        if (jackable == null || jackable.HasDiscs <= 0 || jackable.IsDisarmed)
        {
            return false;
        }

        if (jackable != personaContact || BotTickSchedule.IsDue(brainTick, personaContactRedecideTick))
        {
            personaContact = jackable;
            personaContactSwing = personaStyleDecisions.SwingOnContact();
            personaContactRedecideTick = brainTick + BotTickSchedule.StepsFor(HesitationSpacingSeconds, Time.fixedDeltaTime);
            if (!personaContactSwing)
            {
                personaBackOffFrom = jackable;
                personaBackOffEndTick = brainTick + BotTickSchedule.StepsFor(HesitationSpacingSeconds, Time.fixedDeltaTime);
            }
        }
        return !personaContactSwing;
    }

    private Player PersonaMeleeTarget()
    {
        float radiusSq = attackRadius * attackRadius;

        if (victimTarget != null && victimTarget.actorState == Actor.ActorState.Alive &&
            (victimTarget.transform.position - transform.position).sqrMagnitude <= radiusSq)
        {
            return victimTarget;
        }

        Player nearest = null;
        foreach (Player candidate in GameManager.Instance.players)
        {
            if (candidate == null || candidate == player || candidate.actorState != Actor.ActorState.Alive)
            {
                continue;
            }
            if (!GameManager.Instance.AreOpponents(candidate, player))
            {
                continue;
            }
            float distSq = (candidate.transform.position - transform.position).sqrMagnitude;
            if (distSq <= radiusSq)
            {
                radiusSq = distSq;
                nearest = candidate;
            }
        }
        return nearest;
    }

    private float PersonaRetreatBoost(Player other)
    {
        if (!personaStyle.Retreats || personaStyleDecisions == null || other == null)
        {
            return 1f;
        }

        bool retreating = other == personaBackOffFrom && !BotTickSchedule.IsDue(brainTick, personaBackOffEndTick);
        int id = other.playerID;
        if (personaStyle.RetreatPercent > 0f && id >= 0 && id < PersonaTrackedPlayers)
        {
            Vector2 fromOther = transform.position - other.transform.position;
            bool evenAiming = other.actorState == Actor.ActorState.Alive
                              && !other.IsDisarmed
                              && !other.IsFrozen
                              && other.HasDiscs > 0
                              && other.IsAiming
                              && fromOther.sqrMagnitude <= 576f
                              && Vector2.Dot(other.transform.up, fromOther.normalized) > 0.25f;
            if (!evenAiming)
            {
                personaAimedAt[id] = false;
            }
            else
            {
                if (!personaAimedAt[id])
                {
                    personaAimedAt[id] = true;
                    personaRetreatFromAimer[id] = personaStyleDecisions.RetreatFromAimer();
                }
                retreating |= personaRetreatFromAimer[id];
            }
        }

        return retreating ? 3f : 1f;
    }

    private bool PersonaHoldsFireAt(Vector3 targetPosition)
    {
        if (!personaTuned || personaStyle.CloseInDistance <= 0f || fsm == null ||
            (fsm.State != AIState.Attacking && fsm.State != AIState.Diverting))
        {
            return false;
        }

        float standoff = personaStyle.CloseInDistance;
        if ((targetPosition - transform.position).sqrMagnitude <= standoff * standoff)
        {
            personaClosingIn = false;
            return false;
        }

        if (!personaClosingIn || personaCloseInDiscs != player.HasDiscs)
        {
            personaClosingIn = true;
            personaCloseInDiscs = player.HasDiscs;
            personaCloseInEndTick = brainTick + BotTickSchedule.StepsFor(2.5, Time.fixedDeltaTime);
        }

        return !BotTickSchedule.IsDue(brainTick, personaCloseInEndTick);
    }

    private float PersonaThrowErrorDegrees(float levelErrorDegrees)
    {
        if (!personaTuned)
        {
            return levelErrorDegrees;
        }
        float modelled = levelErrorDegrees * personaAimFactor;
        if (personaErrors == null)
        {
            return modelled;
        }
        return modelled + personaErrors.MissedThrowDegrees();
    }

    private float PersonaAimSpreadDegrees(float levelErrorDegrees)
    {
        if (!personaTuned)
        {
            return levelErrorDegrees;
        }
        return levelErrorDegrees * personaAimFactor;
    }

    protected override void ScanAsVictim(Player otherPlayer)
    {
        if (!personaTuned)
        {
            base.ScanAsVictim(otherPlayer);
            return;
        }

        interestLevel = GetInterestOfVictim(otherPlayer) * PersonaVictimFactor(otherPlayer);
        if (interestLevel > bestVictimSoFar)
        {
            if (bestVictimSoFar > 0f && victimTarget != null && victimTarget != otherPlayer)
            {
                personaSecondVictim = victimTarget;
                personaSecondVictimInterest = bestVictimSoFar;
            }
            victimTarget = otherPlayer;
            bestVictimSoFar = interestLevel;
        }
        else if (interestLevel > 0f && interestLevel > personaSecondVictimInterest)
        {
            personaSecondVictim = otherPlayer;
            personaSecondVictimInterest = interestLevel;
        }
        totalVictimLevel += interestLevel;
    }

    protected override void ScanAsThreat(GameObject go, ThreatType threatType)
    {
        if (!personaTuned || threatType != ThreatType.Player ||
            (personaStyle.ThreatInterest == 1f && !personaStyle.Retreats))
        {
            base.ScanAsThreat(go, threatType);
            return;
        }

        interestLevel = GetInterestOfThreat(go, threatType) * personaStyle.ThreatInterest
                        * PersonaRetreatBoost(go.GetComponent<Player>());
        if (interestLevel > bestThreatSoFar)
        {
            threatTarget = go;
            bestThreatSoFar = interestLevel;
        }
        totalThreatLevel += interestLevel;
    }

    protected override void ScanAsDesirable(GameObject go, DesirableType desirableType)
    {
        float factor = PersonaDesireFactor(desirableType);
        if (!personaTuned || factor == 1f)
        {
            base.ScanAsDesirable(go, desirableType);
            return;
        }

        interestLevel = GetInterestOfDesire(go, desirableType) * factor;
        if (interestLevel > bestDesireSoFar)
        {
            desireTarget = go;
            bestDesireSoFar = interestLevel;
        }
        totalDesireLevel += interestLevel;
    }

    private float PersonaDesireFactor(DesirableType desirableType)
    {
        switch (desirableType)
        {
            case DesirableType.Powerup:
                return personaStyle.PowerupInterest;
            case DesirableType.DroppedDisc:
                return personaStyle.DroppedDiscInterest;
            case DesirableType.DeadTeammate:
                return personaStyle.ReviveInterest;
            default:
                return 1f;
        }
    }

    private float PersonaVictimFactor(Player otherPlayer)
    {
        float factor = personaStyle.VictimInterest;
        if (personaStyle.CoverBonus > 0f && otherPlayer != null &&
            SettingsManager.Instance.teamMatch && IsThreateningATeammate(otherPlayer))
        {
            factor *= 1f + personaStyle.CoverBonus;
        }
        return factor;
    }

    private bool IsThreateningATeammate(Player otherPlayer)
    {
        foreach (Player candidate in GameManager.Instance.players)
        {
            if (candidate == null || candidate == player ||
                candidate.actorState != Actor.ActorState.Alive ||
                GameManager.Instance.AreOpponents(candidate, player))
            {
                continue;
            }
            if ((candidate.transform.position - otherPlayer.transform.position).sqrMagnitude < 10f * 10f)
            {
                return true;
            }
        }
        return false;
    }

    protected override void LocateTarget()
    {
        base.LocateTarget();
        personaHoldingStandoff = false;
        if (!personaTuned || personaStyle.StandoffDistance <= 0f || fsm.State != AIState.Attacking ||
            victimTarget == null || targetObject != victimTarget.gameObject || player.HasDiscs <= 0)
        {
            return;
        }
        if (!player.IsInLineOfSight(victimTarget.transform.position) ||
            PersonaLaneCrossesHazard(transform.position, victimTarget.transform.position))
        {
            return;
        }

        Vector2 offset = transform.position - victimTarget.transform.position;
        float distance = offset.magnitude;
        float standoff = personaStyle.StandoffDistance;
        if (distance > standoff + nextWaypointDistance)
        {
            targetPosition = (Vector2)victimTarget.transform.position + (offset / distance) * standoff;
        }
        else if (distance >= standoff * 0.5f)
        {
            personaHoldingStandoff = true;
            PersonaStandoffDecisions++;
            targetPosition = transform.position;
        }
    }

    private bool PersonaHoldingStandoff
    {
        get { return personaHoldingStandoff; }
    }

    private void FacePersonaStandoffVictim()
    {
        if (!personaHoldingStandoff || fsm.State != AIState.Attacking || victimTarget == null || player.IsAiming)
        {
            return;
        }

        Vector2 from = transform.position;
        Vector2 towardsVictim = ((Vector2)victimTarget.transform.position - from).normalized;
        if (PersonaLaneCrossesHazard(from, victimTarget.transform.position))
        {
            personaHoldingStandoff = false;
            moveDir = Vector2.zero;
            return;
        }

        moveDir = Vector2.Dot(transform.up, towardsVictim) < 0.9f ? towardsVictim * 0.1f : Vector2.zero;
    }

    private void GuardPersonaFleeStep()
    {
        if (!personaTuned || fsm == null || fsm.State != AIState.Fleeing ||
            playerInput == null || player.IsDashing)
        {
            return;
        }

        Vector2 intended = playerInput.inputMove;
        float magnitude = intended.magnitude;
        if (magnitude < 0.05f)
        {
            return;
        }

        Vector2 from = transform.position;
        Vector2 desired = intended / magnitude;
        // Sortir de la menace en gardant son sens passe par l'autre flanc.
        int sign = 1;
        if (threatTarget != null)
        {
            Vector2 fromThreat = from - (Vector2)threatTarget.transform.position;
            sign = desired.x * fromThreat.y - desired.y * fromThreat.x >= 0f ? 1 : -1;
        }

        float rotation = BotPersonaActionGate.SafeFleeRotation(
            angle => !PersonaLaneCrossesHazard(from, from + BotThrowAim.Rotate(desired, angle) * 3f), sign);
        if (rotation == 0f)
        {
            return;
        }
        bool altered = !float.IsNaN(rotation);
        personaGateCounters?.NoteFleeStep(altered);
        if (!altered)
        {
            return;
        }

        Vector2 safe = BotThrowAim.Rotate(desired, rotation) * magnitude;
        playerInput.inputMove = safe;
        moveDir = safe;
    }

    private bool PersonaLaneCrossesHazard(Vector2 de, Vector2 vers)
    {
        if (!personaTuned || !LevelManager.InstanceExists)
        {
            return false;
        }
        LevelManager level = LevelManager.Instance;
        Vector2 leg = vers - de;
        int steps = Mathf.Max(1, Mathf.CeilToInt(leg.magnitude / PersonaLaneSampleStep));
        for (int step = 1; step <= steps; step++)
        {
            if (level.IsPointOnHazard(de + leg * (step / (float)steps)))
            {
                return true;
            }
        }
        return false;
    }

    private const float PersonaLaneSampleStep = 0.5f;

    private void BeginPersonaScan()
    {
        personaSecondVictim = null;
        personaSecondVictimInterest = 0f;
    }

    private void ApplyPersonaTargetError()
    {
        if (!personaTuned || personaErrors == null)
        {
            return;
        }

        if (personaWrongVictim != null)
        {
            if (BotTickSchedule.IsDue(brainTick, personaWrongVictimEndTick) || !IsValidWrongVictim(personaWrongVictim))
            {
                personaWrongVictim = null;
            }
            else
            {
                if (bestVictimSoFar > 0f)
                {
                    victimTarget = personaWrongVictim;
                }
                return;
            }
        }

        if (personaSecondVictim == null || personaSecondVictimInterest <= 0f ||
            !BotTickSchedule.IsDue(brainTick, personaNextWrongTargetTick) ||
            !IsValidWrongVictim(personaSecondVictim))
        {
            return;
        }

        personaNextWrongTargetTick = brainTick + BotTickSchedule.StepsFor(0.5f, Time.fixedDeltaTime);
        float seconds = personaErrors.WrongTargetSeconds();
        if (seconds <= 0f)
        {
            return;
        }

        personaWrongVictim = personaSecondVictim;
        personaWrongVictimEndTick = brainTick + BotTickSchedule.StepsFor(seconds, Time.fixedDeltaTime);
        victimTarget = personaWrongVictim;
    }

    private bool IsValidWrongVictim(Player candidate)
    {
        return candidate != null && candidate.actorState == Actor.ActorState.Alive &&
               GameManager.Instance.AreOpponents(candidate, player) && CanISeeTarget(candidate);
    }

    private void NotePersonaDecision()
    {
        if (!personaTuned || personaErrors == null || fsm == null)
        {
            return;
        }

        AIState state = fsm.State;
        if (personaHesitating && BotTickSchedule.IsDue(brainTick, personaHesitationEndTick))
        {
            personaHesitating = false;
        }

        if (!personaHesitating && state != personaLastState &&
            IsHesitationWorthyChange(personaLastState, state) &&
            BotTickSchedule.IsDue(brainTick, personaNextHesitationTick))
        {
            float seconds = personaErrors.HesitationSeconds();
            if (seconds > 0f)
            {
                personaHesitating = true;
                personaHesitationEndTick = brainTick + BotTickSchedule.StepsFor(seconds, Time.fixedDeltaTime);
                personaNextHesitationTick = personaHesitationEndTick + BotTickSchedule.StepsFor(HesitationSpacingSeconds, Time.fixedDeltaTime);
            }
        }
        personaLastState = state;

        switch (state)
        {
            case AIState.Attacking:
            case AIState.Diverting:
                break;
            default:
                personaClosingIn = false;
                break;
        }

        FacePersonaStandoffVictim();
        GuardPersonaFleeStep();

        if (personaHesitating && playerInput != null)
        {
            var gate = new BotSeatGateState(true, true, PersonaInRescueNow(), false);
            playerInput.inputMove *= BotPersonaActionGate.MoveScale(in gate);
        }
    }

    private static bool IsHesitationWorthyChange(AIState from, AIState to)
    {
        return from != AIState.Dead && to != AIState.Dead && to != AIState.Idle &&
               from != AIState.Diverting && to != AIState.Diverting;
    }

    private void GuardPersonaSeatActions()
    {
        if (!personaTuned || playerInput == null || player == null)
        {
            return;
        }

        BotSeatInputFrame frame = new BotSeatInputFrame
        {
            Attack = playerInput.inputAttack,
            AttackStrikes = !player.IsFrozen && !player.IsHider,
            ThrowEdge = playerInput.inputThrow,
            ThrowBlocked = playerInput.inputThrowIsBlocked,
            ThrowHeld = playerInput.inputThrowHeld,
            Dash = playerInput.inputDash
        };
        playerInput.WillReplayOnServerTick(
            out frame.AttackRetry, out frame.ThrowRetry, out frame.DashRetry);
        BotSeatActions requested = BotPersonaActionGate.Requested(in frame, in personaGateMemory);
        bool hesitating = personaHesitating;
        bool rescue = BotPersonaActionGate.NeedsRescue(requested, true, hesitating) && PersonaInRescueNow();
        bool refusesContact = BotPersonaActionGate.NeedsContactDecision(
            in frame, in personaGateMemory, true, hesitating) && PersonaRefusesMelee();
        var state = new BotSeatGateState(true, hesitating, rescue, refusesContact);
        BotSeatGateVerdict verdict = BotPersonaActionGate.Apply(in frame, in personaGateMemory, in state);
        personaGateMemory = verdict.Memory;
        personaGateCounters.Note(in verdict, in state);
        if (!verdict.ChangesInputs)
        {
            return;
        }

        playerInput.inputAttack = verdict.Frame.Attack;
        playerInput.inputThrow = verdict.Frame.ThrowEdge;
        playerInput.inputThrowHeld = verdict.Frame.ThrowHeld;
        playerInput.inputDash = verdict.Frame.Dash;
        if (verdict.AttackPressWithheld)
        {
            attackLatch.Clear();
            attackPressed = false;
        }
        if (verdict.DashPressWithheld)
        {
            dashLatch.Clear();
            dashPressed = false;
        }
        if (verdict.DropAttackRetries || verdict.DropThrowRetries || verdict.DropDashRetries)
        {
            playerInput.DropReplaysOnServerTick(verdict.DropAttackRetries, verdict.DropThrowRetries, verdict.DropDashRetries);
        }
    }

    private void NotePersonaConsumption()
    {
        if (!personaTuned || playerInput == null)
        {
            return;
        }
        BotPersonaActionGate.AfterConsumption(ref personaGateMemory, playerInput.inputThrowHeld, playerInput.inputThrowIsBlocked);
    }

    private bool SeatTeleport()
    {
        return (!personaTuned || PersonaGateLetsTeleport()) && player.Teleport();
    }

    private bool PersonaGateLetsTeleport()
    {
        if (!personaTuned)
        {
            return true;
        }

        bool rescue = personaHesitating && PersonaInRescueNow();
        BotSeatActions asking = BotSeatActions.Teleport;
        var state = new BotSeatGateState(true, personaHesitating, rescue, false);
        if (!BotPersonaActionGate.Allows(asking, in state))
        {
            personaGateCounters.NoteTeleport(true, false);
            return false;
        }
        personaGateCounters.NoteTeleport(false, rescue);
        personaRescueKnown = false;
        return true;
    }

    private bool PersonaGateAllows(BotSeatActions action)
    {
        if (!personaTuned || !personaHesitating)
        {
            return true;
        }
        bool rescue = BotPersonaActionGate.NeedsRescue(action, true, true) && PersonaInRescueNow();
        var state = new BotSeatGateState(true, true, rescue, false);
        return BotPersonaActionGate.Allows(action, in state);
    }

    private bool PersonaMayChooseAction()
    {
        if (!personaTuned || !personaHesitating)
        {
            return true;
        }
        return PersonaInRescueNow();
    }

    private bool PersonaInRescueNow()
    {
        if (!personaTuned || player == null)
        {
            return false;
        }
        if (brainTickInProgress && personaRescueKnown && personaRescueTick == brainTick)
        {
            return personaRescue;
        }
        bool rescue = player.actorState == Actor.ActorState.Falling || player.isOutOfBounds || IsPersonaHazardUnderOrAhead();
        if (brainTickInProgress)
        {
            personaRescueKnown = true;
            personaRescueTick = brainTick;
            personaRescue = rescue;
        }
        return rescue;
    }

    private bool IsPersonaHazardUnderOrAhead()
    {
        if (!personaTuned)
        {
            return false;
        }

        Vector2 from = transform.position;
        if (player.IsPositionTouchingHazard(from, 0))
        {
            return true;
        }

        Vector2 velocity = player.velocity;
        if (velocity.sqrMagnitude <= 0.0001f)
        {
            return false;
        }

        LevelManager level = LevelManager.Instance;
        const float lookAhead = 0.3f;
        const int steps = 3;
        for (int i = 1; i <= steps; i++)
        {
            float fraction = lookAhead * i / steps;
            if (level.IsPointOnHazard(from + velocity * fraction))
            {
                return true;
            }
        }
        return false;
    }

    private void ResetPersonaTuningState()
    {
        personaHesitating = false;
        personaLastState = AIState.Dead;
        personaSecondVictim = null;
        personaSecondVictimInterest = 0f;
        personaWrongVictim = null;
        personaHoldingStandoff = false;
        personaContact = null;
        personaContactSwing = true;
        personaBackOffFrom = null;
        personaBackOffEndTick = brainTick;
        System.Array.Clear(personaAimedAt, 0, PersonaTrackedPlayers);
        System.Array.Clear(personaRetreatFromAimer, 0, PersonaTrackedPlayers);
        personaClosingIn = false;
        personaGateMemory.ReleaseDeferred = false;
        personaRescueKnown = false;
        personaNextWrongTargetTick = brainTick;
        personaNextHesitationTick = brainTick;
    }

    public int LatePathReleases { get; private set; }

    private BotPathCompletionQueue<Path> PathQueue
    {
        get { return pathQueue ?? (pathQueue = new BotPathCompletionQueue<Path>(MaximumDeferredPaths, ClaimPathForTick, ReleasePathForTick, OnPathCompleteNow, CurrentPathForTick)); }
    }

    private BotPathRequestTicks<Path> PathRequests
    {
        get { return pathRequests ?? (pathRequests = new BotPathRequestTicks<Path>(MaximumDeferredPaths)); }
    }

    public BotSeatProfile SeatProfile { get { return seatProfile; } }

    public uint LastBrainTick { get { return brainTick; } }

    public void ApplySeatProfile(in BotSeatProfile profile)
    {
        if (!profile.IsDefined)
        {
            return;
        }

        SetSeatLevel((SettingsManager.BotDifficulty)profile.Level);
        seatProfile = profile;

        if (!profile.IsPersona)
        {
            return;
        }

        if (brainRandom == null || brainRandom.Seed != profile.Seed)
        {
            brainRandom = new BotPrivateRandom(profile.Seed, 0);
        }

        EnablePersonaAim(profile.Seed);
        ConfigurePersonaTuning(in profile);
        if (!brainOnServerTick)
        {
            EnableServerTickBrain();
        }
    }

    private void EnableServerTickBrain()
    {
        brainOnServerTick = true;
        StateMachineRunner runner = GetComponent<StateMachineRunner>();
        if (runner != null)
        {
            runner.enabled = false;
        }
        StopAllCoroutines();
        BeginTickConsumption();
        ResetTickSchedules();
    }

    private void BeginTickConsumption()
    {
        if (playerInput == null)
        {
            playerInput = GetComponent<PlayerInput>();
        }
        if (playerInput != null)
        {
            playerInput.BeginServerTickConsumption();
        }
    }

    void IBotBrain.Init(in BotSeatProfile profil, int siege)
    {
        if (this == null)
        {
            return;
        }
        ApplySeatProfile(in profil);
    }

    void IBotBrain.Tick(uint serverTick)
    {
        if (this == null || !brainOnServerTick)
        {
            return;
        }

        if (!isActiveAndEnabled)
        {
            if (gameObject.activeInHierarchy)
            {
                ConsumeInputsOnTick();
            }
            return;
        }

        brainTick = serverTick;
        brainTickInProgress = true;
        try
        {
            if (brainResetPending)
            {
                brainResetPending = false;
                Init();
            }

            StepTickSchedules();
            ProcessDeferredPathCompletions();
            RunBrainFrame();
            if (fsm != null && !fsm.IsInTransition && enabled)
            {
                fsm.CurrentStateMap.Update();
            }
            NotePersonaDecision();
            ConsumeInputsOnTick();
        }
        finally
        {
            brainTickInProgress = false;
        }
    }

    private void ConsumeInputsOnTick()
    {
        if (playerInput == null)
        {
            BeginTickConsumption();
            if (playerInput == null)
            {
                return;
            }
        }

        GuardPersonaSeatActions();
        AimPendingPersonaThrow();
        playerInput.BeginServerTickConsumption();
        playerInput.ConsumeOnServerTick();
        NotePersonaConsumption();

        if (dashLatch.EndConsumption())
        {
            playerInput.inputDash = false;
            dashPressed = false;
        }
        if (attackLatch.EndConsumption())
        {
            playerInput.inputAttack = false;
            attackPressed = false;
        }

        ReleaseConsumedPersonaAim();
    }

    private bool DeferBrainResetToTick()
    {
        if (!brainOnServerTick || brainTickInProgress)
        {
            return false;
        }

        brainResetPending = true;
        return true;
    }

    private void ResetTickSchedules()
    {
        if (!brainOnServerTick)
        {
            return;
        }

        holdThrowActive = false;
        holdThrowBeginPending = false;
        holdThrowTimer = 0f;
        interestModsActive = false;
        divertCount = 0;

        if (dashLatch.Active)
        {
            playerInput.inputDash = false;
        }
        if (attackLatch.Active)
        {
            playerInput.inputAttack = false;
        }
        dashLatch.Clear();
        attackLatch.Clear();
        dashPressed = false;
        attackPressed = false;
        ReleaseDeferredPathClaims();
        ResetPersonaAim();
        ResetPersonaTuningState();
    }

    private void StartInterestMods()
    {
        if (!brainOnServerTick)
        {
            StartCoroutine(RandomiseInterestMods());
            return;
        }

        interestModsActive = true;
        interestModsDueTick = BotTickSchedule.WaitForSecondsFromBrain(brainTick, 1d, Time.fixedDeltaTime);
    }

    private void StartHoldThrow(float duration)
    {
        if (PersonaHesitating)
        {
            return;
        }

        if (!brainOnServerTick)
        {
            if (holdThrowDownRoutine != null)
            {
                StopCoroutine(holdThrowDownRoutine);
            }

            holdThrowDownRoutine = HoldButtonDown(ButtonType.throwdisc, duration);
            StartCoroutine(holdThrowDownRoutine);
            return;
        }

        holdThrowActive = false;
        holdThrowBeginPending = false;
        holdThrowTimer = 0f;
        holdThrowDuration = duration;

        if (inputTimer < inputDelay)
        {
            return;
        }

        inputTimer = 0f;
        holdThrowActive = true;
        holdThrowNextStepTick = BotTickSchedule.FirstYieldResume(brainTick);
        BeginPersonaAimHold();

        if (playerInput.inputThrowIsBlocked)
        {
            ReleaseThrowEdge();
            holdThrowBeginPending = true;
            return;
        }

        playerInput.inputThrowHeld = true;
        holdThrowTimer += BrainDeltaTime;
    }

    private void StopHoldingThrowOnTick()
    {
        holdThrowActive = false;
        holdThrowBeginPending = false;
        ReleaseThrowEdge();
    }

    private void ReleaseThrowEdge()
    {
        if (playerInput.inputThrowHeld || playerInput.inputThrowIsBlocked)
        {
            playerInput.inputThrowHeld = false;
            playerInput.inputThrow = true;
        }
    }

    private void ReleaseButtonOnTick(ButtonType buttonType)
    {
        switch (buttonType)
        {
            case ButtonType.dash:
                dashLatch.Press();
                break;
            case ButtonType.attack:
                attackLatch.Press();
                break;
            case ButtonType.throwdisc:
                ReleaseThrowEdge();
                break;
        }
    }

    private void StartDivertPathAfterThrow()
    {
        if (!brainOnServerTick)
        {
            StartCoroutine(DivertPathAfterThrow());
            return;
        }

        uint due = BotTickSchedule.WaitForSecondsFromBrain(brainTick, 0.1, Time.fixedDeltaTime);
        if (divertCount == MaximumDivertTimers)
        {
            for (int i = 1; i < divertCount; i++)
            {
                divertDueTicks[i - 1] = divertDueTicks[i];
            }
            divertCount--;
        }
        divertDueTicks[divertCount++] = due;
    }

    private void StepTickSchedules()
    {
        if (holdThrowActive && BotTickSchedule.IsDue(brainTick, holdThrowNextStepTick))
        {
            holdThrowNextStepTick = brainTick + 1u;
            if (holdThrowBeginPending)
            {
                holdThrowBeginPending = false;
                playerInput.inputThrowHeld = true;
                holdThrowTimer += BrainDeltaTime;
            }
            else if (holdThrowTimer < holdThrowDuration)
            {
                holdThrowTimer += BrainDeltaTime;
                if (!playerInput.inputThrowHeld)
                {
                    holdThrowActive = false;
                }
            }
            else
            {
                holdThrowActive = false;
                if (playerInput.inputThrowHeld)
                {
                    playerInput.inputThrowHeld = false;
                    playerInput.inputThrow = true;
                }
            }
        }

        if (interestModsActive && BotTickSchedule.IsDue(brainTick, interestModsDueTick))
        {
            interestModsDueTick = BotTickSchedule.WaitForSecondsFromResume(brainTick, 1d, Time.fixedDeltaTime);
            RandomiseInterestModsOnce();
        }

        for (int i = 0; i < divertCount;)
        {
            if (!BotTickSchedule.IsDue(brainTick, divertDueTicks[i]))
            {
                i++;
                continue;
            }

            for (int shift = i + 1; shift < divertCount; shift++)
            {
                divertDueTicks[shift - 1] = divertDueTicks[shift];
            }
            divertCount--;

            if (GameManager.Instance.gameState == GameManager.GameState.Playing)
            {
                DivertPath(transform.up);
            }
        }
    }

    protected override void OnPathRequested(Path requested)
    {
        if (brainOnServerTick)
        {
            PathRequests.Note(requested, brainTick);
        }
    }

    private bool DeferPathCompletionToTick(Path p)
    {
        if (!brainOnServerTick || p == null)
        {
            return false;
        }

        if (brainTickInProgress)
        {
            if (pathRequests != null)
            {
                pathRequests.Forget(p);
            }
            return false;
        }

        bool late;
        uint processAt = PathRequests.Release(p, brainTick, out late);
        if (late)
        {
            LatePathReleases++;
        }
        PathQueue.Defer(p, processAt);
        return true;
    }

    private void ForgetPathRequests()
    {
        if (pathRequests != null)
        {
            pathRequests.Clear();
        }
    }

    private void ProcessDeferredPathCompletions()
    {
        if (pathQueue != null)
        {
            pathQueue.PlayDue(brainTick);
        }
    }

    private void ReleaseDeferredPathClaims()
    {
        if (pathQueue != null)
        {
            pathQueue.Clear();
        }
    }

    private void ClaimPathForTick(Path candidate)
    {
        candidate.Claim(this);
    }

    private void ReleasePathForTick(Path candidate)
    {
        candidate.Release(this, true);
    }

    private Path CurrentPathForTick()
    {
        return path;
    }

    private enum ButtonType
    {
        dash,
        attack,
        throwdisc,
    }

    private float timeSinceLastTeleportThreshold = 1f;
    private float closestRetrieveDistanceLastCheck = float.MaxValue;
    private Collider2D[] touchingDeadPlayers = new Collider2D[6];
    private List<GameObject> hideAndSeekPotentialTargets = new List<GameObject>();

    protected override void Awake()
    {
        base.Awake();
        playerInput = GetComponent<PlayerInput>();
        player = actor as Player;
    }

    public override void Init()
    {
        if (DeferBrainResetToTick())
        {
            return;
        }

        ResetTickSchedules();
        base.Init();
        StartInterestMods();
        aggressionMod = 0f;
        fsm.ChangeState(AIState.Wandering);
        unsafeDashAttempts = 0;
        hideAndSeekPotentialTargets.Clear();
    }

    protected override void SetDifficulty()
    {
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                reactionTimes[0] = 0.6f;
                reactionTimes[1] = 0.7f;
                reactionTimes[2] = 0.85f;
                inputDelay = 0.3f;
                gettingBearingsDuration = 8f;
                timeSinceLastTeleportThreshold = HesitationSpacingSeconds;
                break;
            case SettingsManager.BotDifficulty.medium:
                reactionTimes[0] = 0.41f;
                reactionTimes[1] = 0.52f;
                reactionTimes[2] = 0.63f;
                inputDelay = 0.25f;
                gettingBearingsDuration = 4f;
                timeSinceLastTeleportThreshold = 0.75f;
                break;
            case SettingsManager.BotDifficulty.hard:
                reactionTimes[0] = 0.1f;
                reactionTimes[1] = 0.25f;
                reactionTimes[2] = 0.35f;
                inputDelay = 0.2f;
                gettingBearingsDuration = 2f;
                timeSinceLastTeleportThreshold = 0.25f;
                break;
            case SettingsManager.BotDifficulty.impossible:
                reactionTimes[0] = 0.07f;
                reactionTimes[1] = 0.13f;
                reactionTimes[2] = 0.2f;
                inputDelay = 0.1f;
                gettingBearingsDuration = 0.1f;
                timeSinceLastTeleportThreshold = 0f;
                break;
        }

        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc || SettingsManager.Instance.matchType == SettingsManager.MatchType.KingOfTheHill)
        {
            gettingBearingsDuration *= 0.66f;
        }

        gettingBearingsSpeed = BrainChance(50f) ? 1f : 0.05f;
        gettingBearingsTimer = gettingBearingsDuration * BrainRange(0.75f, 1f);

        ApplyPersonaReactionDial();
    }

    public void RemoveComponent()
    {
        if (GameManager.Instance.gameState == GameManager.GameState.MainMenu)
        {
            StopAllCoroutines();
        }

        ReleaseDeferredPathClaims();
        ForgetPathRequests();
        ResetPersonaAim();

        if (playerInput != null)
        {
            playerInput.EndServerTickConsumption();
        }
        playerInput.inputIsEnabled = false;
        playerInput.inputMove = Vector2.zero;
        playerInput.inputDash = false;
        playerInput.inputAttack = false;
        playerInput.inputThrow = false;
        playerInput.inputThrowHeld = false;
        playerInput.inputThrowIsBlocked = false;
        player.StopAiming();
        DestroyPath();
        seeker.CancelCurrentPathRequest();

        Destroy(GetComponent<StateMachineRunner>());
        Destroy(this);       
    }

    protected override void UpdateBehaviour()
    {
        if (fsm.State == AIState.Dead) { return; }

        if(EnumExt.HasPowerup(player.activePowerup, PowerupType.MoveFaster))
        {
            dashDistance = actor.dashDistance * 1.037037f;
        }
        else
        {
            dashDistance = actor.dashDistance;
        }

        if(player.HasDiscs > 0)
        {
            divertingDistance = 3f;
        }
        else
        {
            divertingDistance = 5f;
        }

        if (playerInput.inputThrowHeld)
        {
            if (player.retrieveCharge > 0.2f)
            {
                if (AreRetrievingDiscsStuck())
                {
                    StopHoldingThrow();
                    ScanPointsOfInterest();
                    ConsiderChangingState();
                }
            }
        }

        if (EnumExt.HasPowerup(player.activePowerup, PowerupType.MoveFaster))
        {
            moveInputSpeed = 40f;
        }
        else
        {
            moveInputSpeed = 20f;
        }

        if (LevelManager.Instance.IsInBounds(transform.position))
        {
            ambientInterestLevel = 0.7f * ambientInterestMod;
        }
        else
        {
            ambientInterestLevel = 2.75f * ambientInterestMod;
            nervousMod = 0.5f;
        }

        if (player.IsAiming && victimTarget != null)
        {
            if (CanISeeTarget(victimTarget))
            {
                if (!SteerPersonaAimTowards(victimTarget))
                {
                    moveDir = Vector2.Lerp(playerInput.inputMove,
                        (victimTarget.transform.position - transform.position).normalized, moveInputSpeed * BrainDeltaTime);
                }
                if ((int)BotLevel > 0)
                {
                    if (threatTarget != null)
                    {
                        if (((threatTarget.transform.position - transform.position).magnitude < attackRadius * 1.1f) && player.IsInLineOfSight(threatTarget.transform.position))
                        {
                            Player threatPlayer = threatTarget.GetComponent<Player>();
                            if (CanISeeTarget(threatPlayer))
                            {
                                if (actionTimer > (actionDelay * 0.5f))
                                {
                                    StopHoldingThrow();
                                }
                            }
                        }
                    }
                }
            }
        }

        if (gettingBearingsTimer > 0f)
        {
            gettingBearingsTimer -= BrainDeltaTime;
            if (gettingBearingsTimer > gettingBearingsDuration * 0.85f)
            {
                moveDir *= gettingBearingsSpeed;
            }
        }

        base.UpdateBehaviour();

        playerInput.inputMove.x = moveDir.x;
        playerInput.inputMove.y = moveDir.y;

        float chanceToSearch = 90f;
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                chanceToSearch = 60f;
                if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
                {
                    chanceToSearch = 0f;
                }
                break;
            case SettingsManager.BotDifficulty.medium:
                chanceToSearch = 70f;
                if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
                {
                    chanceToSearch = 0f;
                }
                break;
            case SettingsManager.BotDifficulty.hard:
                chanceToSearch = 80f;
                if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
                {
                    chanceToSearch = 20f;
                }
                break;
        }
        if (gettingBearingsTimer > 0f)
        {
            chanceToSearch *= 0.5f;
        }

        if (PersonaHesitating || ((player.HasDiscs <= 0 && BotLevel != SettingsManager.BotDifficulty.impossible) ||
                                                  !BrainChance(chanceToSearch) || !(actionTimer > (actionDelay * 0.5f))))
        {
            return;
        }

        for (int i = 0; i < GameManager.Instance.players.Count; i++)
        {
            if (GameManager.Instance.players[i] != player)
            {
                if ((GameManager.Instance.players[i].transform.position - transform.position).magnitude < player.physicsColliderRadius * 2.2f)
                {
                    if (BestObjectToAttack() == null)
                    {
                        break;
                    }
                    Attack();
                    actionTimer = 0f;
                    return;
                }
            }
        }
    }

    public float gettingBearingsTimer;
    private float gettingBearingsDuration;
    private float gettingBearingsSpeed;

    protected override float GetRandomReactionTime()
    {
        return PersonaReactionTime(reactionTimes[BrainRange(0, reactionTimes.Length)] * (1f + Mathf.Clamp01(gettingBearingsTimer / gettingBearingsDuration)));
    }

    // These are trigger events in the state machine
    private void Wandering_Enter()
    {
        print("Enter state wandering");
        targetObject = null;
        SetRandomTargetPos();
        CreatePath();
        SetStateChangeReluctance(1.25f, HesitationSpacingSeconds);
    }
    private void Wandering_Update()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek && GameManager.Instance.IsInSeekingPhase)
        {
            ConsiderChangingState();
        }

        if (GameManager.Instance.gameState != GameManager.GameState.Playing)
        {
            return;
        }

        if (reachedEndOfPath)
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
            SetRandomTargetPos();
            CreatePath();
        }

        MoveOnPath(DashAcrossHazards);
    }

    private void Diverting_Enter()
    {
        print("Enter state diverting");
        CreatePath();
        SetStateChangeReluctance(2f, 1f);
    }
    private void Diverting_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        MoveOnPath();

        if (reachedEndOfPath)
        {
            fsm.ChangeState(fsm.LastState);
        }
    }

    private void Attacking_Enter()
    {
        print("Enter state attacking");
        if (player.retrieveCharge > 0f)
        {
            StopHoldingThrow();
        }
        LocateTarget();
        CreatePath();

        seeker.tagPenalties[2] = 100;

        SetStateChangeReluctance(HesitationSpacingSeconds, 2.5f);
    }
    private void Attacking_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (reachedEndOfPath && !PersonaHoldingStandoff || scanTimer > scanDelay)
        {
            scanTimer = 0f;

            if (victimTarget != null && victimTarget.actorState == Actor.ActorState.Alive)
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
                if (BotLevel != SettingsManager.BotDifficulty.impossible && IsTargetHiddenByPlants(victimTarget) && BrainChance(95f))
                {
                    if (IsObjectStillThere(targetObject) && !targetObject.CompareTag("Plant") || reachedEndOfPath)
                    {
                        targetObject = NearbyPlant(victimTarget.transform.position);
                        LocateTarget();
                        CreatePath();
                    }

                    if (BrainChance(70f))
                    {
                        if (player.IsHidden)
                        {
                            if (player.IsLungeSafe(moveDir) && player.HasDiscs > 0)
                            {
                                Attack();
                            }
                        }
                    }
                }
                else
                {
                    targetObject = victimTarget.gameObject;
                    LocateTarget();
                    CreatePath();
                }
            }
            else
            {
                reachedEndOfPath = true;
                victimTarget = null;
                targetObject = null;
                fsm.ChangeState(AIState.Wandering);
                ScanPointsOfInterest();
                ConsiderChangingState();
            }
        }

        MoveOnPath(TryToAttack);
    }
    private void Attacking_Exit()
    {
        if (playerInput.inputThrowHeld)
        {
            if (player.IsAiming || player.retrieveCharge > 0f)
            {
                StopHoldingThrow();
            }
        }
    }

    private void Collecting_Enter()
    {
        print("Enter state collecting");
        if (IsObjectStillThere(targetObject))
        {
            LocateTarget();
            CreatePath();
        }
        else
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
        }
    }

    private void Collecting_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (IsRevivingTeammate())
        {
            if (isTeammateAlmostRevived || IsPositionSafeToStandStill(transform.position, 5f))
            {
                moveDir = Vector2.zero;
                return;
            }
        }

        if (reachedEndOfPath)
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
            LocateTarget();
            CreatePath();
        }
        else
        {
            MoveOnPath(DashTowardsDroppedDisc);
        }
    }

    private bool isTeammateAlmostRevived;

    private bool IsRevivingTeammate()
    {
        isTeammateAlmostRevived = false;

        if (!SettingsManager.Instance.teamMatch || !SettingsManager.Instance.MatchSettings.teamRevives) return false;

        int num = Physics2D.OverlapCircle(transform.position, player.physicsColliderRadius, PortPhysics2D.CreateLegacyFilter(1 << LayerMask.NameToLayer("PlayerDeath"), float.NegativeInfinity, float.PositiveInfinity), touchingDeadPlayers);
        for (int i = 0; i < num; i++)
        {
            if (touchingDeadPlayers[i].transform.root != null && (touchingDeadPlayers[i].transform.root != transform))
            {
                Player deadPlayer = touchingDeadPlayers[i].transform.root.GetComponent<Player>();
                if (deadPlayer != null && deadPlayer.team == player.team && deadPlayer.actorState == Actor.ActorState.Dead)
                {
                    if (deadPlayer.reviveTimer > Actor.reviveDuration - 1f)
                    {
                        isTeammateAlmostRevived = true;
                    }
                    return true;
                }
            }
        }
        return false;
    }

    private bool IsPositionSafeToStandStill(Vector3 position, float detectEnemyRadius)
    {
        if (!LevelManager.Instance.IsInBounds(position))
        {
            return false;
        }
        for (int i = 0; i < GameManager.Instance.players.Count; i++)
        {
            if (GameManager.Instance.players[i] != player && GameManager.Instance.players[i].team != player.team && GameManager.Instance.players[i].actorState == Actor.ActorState.Alive
                && !GameManager.Instance.players[i].IsDisarmed && !GameManager.Instance.players[i].IsFrozen)
            {
                if (((GameManager.Instance.players[i].transform.position - position).magnitude < detectEnemyRadius) && GameManager.Instance.players[i].IsInLineOfSight(position))
                {
                    print("An enemy is standing too close to my fallen comrade");
                    return false;
                }
            }
        }
        if ((int)BotLevel > 0)
        {
            foreach (Disc disc in GameManager.Instance.activeDiscs)
            {
                if (disc.owner != null)
                {
                    if (disc.owner != player && disc.owner.team != player.team && disc.movement != Projectile.Movement.Dropped)
                    {
                        if (EnumExt.HasPowerup(disc.discPowerup, PowerupType.ExplosiveDisc) || EnumExt.HasPowerup(disc.discPowerup, PowerupType.MultiDisc))
                        {
                            if (((disc.transform.position - position).magnitude < 11.05f) && !Physics2D.Raycast(position, (disc.transform.position - position).normalized, (disc.transform.position - position).magnitude, 1 << LayerMask.NameToLayer("Obstacle")))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }

        return true;
    }

    private void Fleeing_Enter()
    {
        print("Enter state fleeing");
        StopHoldingThrow();
        path = null;
        LocateTarget();
        CreatePath();
        SetStateChangeReluctance(HesitationSpacingSeconds, 1f);
    }

    private void Fleeing_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (reachedEndOfPath)
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
            LocateTarget();
            CreatePath();
        }

        MoveOnPath(DashAcrossHazards);
    }

    private void Retrieving_Enter()
    {
        float chanceModifier = 100f;

        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                chanceModifier = 60f;
                break;
            case SettingsManager.BotDifficulty.medium:
                chanceModifier = 80f;
                break;
        }

        if (!BrainChance(chanceModifier) || player.isOutOfBounds)
        {
            targetObject = null;
            LocateTarget();
        }
        else if (EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) && player.IsItSafeToTeleport())
        {
            SeatTeleport();
            CreatePath();
        }
        else if (EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc))
        {
            targetObject = null;
            LocateTarget();
        }
        else
        {
            SetRandomTargetPos();
            CreatePath();
            StartHoldThrow(5f);
            closestRetrieveDistanceLastCheck = float.MaxValue;
            timeOfLastRetrieveDistanceCheck = TimeKeeper.Instance.CurrentTime;
        }
    }
    private void Retrieving_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        MoveOnPath();

        if (reachedEndOfPath)
        {
            SetRandomTargetPos();
            CreatePath();
            if (!playerInput.inputThrowHeld)
            {
                if (player.thrownDiscs.Count > 0)
                {
                    StartHoldThrow(BrainRange(3f, 4f));
                }
            }
        }

        if (player.thrownDiscs.Count == 0)
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
        }
    }

    private float timeOfLastRetrieveDistanceCheck;
    private bool AreRetrievingDiscsStuck()
    {
        if(player.thrownDiscs.Count == 0)
        {
            return false;
        }

        if (TimeKeeper.Instance.TimeSince(timeOfLastRetrieveDistanceCheck) < 0.4f)
        {
            return false;
        }

        timeOfLastRetrieveDistanceCheck = TimeKeeper.Instance.CurrentTime;

        float distanceStoredToClosestDisc = float.MaxValue;
        for(int i = 0; i < player.thrownDiscs.Count; i++)
        {
            float distanceFromPlayer = (player.thrownDiscs[i].transform.position - transform.position).magnitude;
            if(distanceFromPlayer < distanceStoredToClosestDisc)
            {
                distanceStoredToClosestDisc = distanceFromPlayer;
            }
        }

        const float minRetrieveDistanceDelta = 3f;
        if(closestRetrieveDistanceLastCheck - distanceStoredToClosestDisc < minRetrieveDistanceDelta)
        {
            closestRetrieveDistanceLastCheck = distanceStoredToClosestDisc;
            return true;
        }

        closestRetrieveDistanceLastCheck = distanceStoredToClosestDisc;
        return false;
    }

    private void FlickingSwitch_Enter()
    {
        print("Enter state flicking switch");
        if (IsObjectStillThere(targetObject))
        {
            targetPosition = targetObject.transform.position - targetObject.transform.up * BrainRange(1.25f, 2.5f);
            CreatePath();
        }
        else
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
        }
        TryToHitSwitch();
    }
    private void FlickingSwitch_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (reachedEndOfPath)
        {
            if (!DashAcrossHazards())
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
            }

            if (IsObjectStillThere(targetObject))
            {
                targetPosition = targetObject.transform.position - targetObject.transform.up * 0.5f;
                Debug.DrawLine(transform.position, targetPosition, Color.blue, 1f);
            }
            else
            {
                LocateTarget();
            }

            CreatePath();
        }
        else
        {
            MoveOnPath(TryToHitSwitch);
        }
    }

    private void Seeking_Enter()
    {
        if (IsObjectStillThere(targetObject))
        {
            targetPosition = targetObject.transform.position - (targetObject.transform.position - transform.position).normalized * BrainRange(1f, 2f);
            CreatePath();
        }
        else
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
        }

        print("Enter state seeking");
    }
    private void Seeking_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (reachedEndOfPath)
        {
            if (!DashAcrossHazards())
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
            }

            if (IsObjectStillThere(targetObject))
            {
                targetPosition = targetObject.transform.position - (targetObject.transform.position - transform.position).normalized * BrainRange(1f, 2f);
                Debug.DrawLine(transform.position, targetPosition, Color.blue, 1f);
            }
            else
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
            }
            
            CreatePath();
        }
        else
        {
            MoveOnPath(TryToAttackHider);
        }
    }

    private void Idle_Enter()
    {
        print("Enter state idle");
        moveDir = Vector2.zero;
        reachedEndOfPath = true;
        targetObject = null;
        standingInPlaceTimer = 1f;
        SetStateChangeReluctance(HesitationSpacingSeconds, 1f);
    }

    private float standingInPlaceTimer;
    private int unsafeDashAttempts;
    private void Idle_Update()
    {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) { return; }

        if (reachedEndOfPath)
        {
            if (standingInPlaceTimer <= 0f)
            {
                if (standingInPlaceTimer > -1f)
                {
                    standingInPlaceTimer -= BrainDeltaTime;
                }
                else
                {
                    if (!actor.IsDashing)
                    {
                        standingInPlaceTimer = 0f;
                    }
                }
                
                moveDir = Vector2.zero;

                ScanPointsOfInterest();
                ConsiderChangingState();
            }
            else
            {
                if (Vector2.Dot(transform.up, (targetPosition - transform.position).normalized) < 0.9f)
                {
                    moveDir = (targetPosition - transform.position).normalized * 0.1f;
                }
                else
                {
                    moveDir = Vector2.Lerp(actor.inputMove, Vector2.zero, moveInputSpeed * 3f * BrainDeltaTime);
                }

                standingInPlaceTimer -= BrainDeltaTime;
            }
        }
        else
        {
            MoveOnPath(DashAcrossHazards);
        }
    }

    private void Dead_Enter()
    {
        print("Enter state dead");
        moveDir = Vector2.zero;
        reachedEndOfPath = true;
        targetObject = null;

        if (playerInput != null)
        {
            playerInput.inputMove.x = moveDir.x;
            playerInput.inputMove.y = moveDir.y;
        }
    }

    protected override void ScanPointsOfInterest()
    {
        BeginPersonaScan();
        base.ScanPointsOfInterest();

        foreach (Player otherPlayer in GameManager.Instance.players)
        {
            if (otherPlayer == actor) { continue; }

            bool isOpponent = GameManager.Instance.AreOpponents(otherPlayer, actor);
            if (otherPlayer.actorState == Actor.ActorState.Alive && isOpponent)
            {
                ScanAsVictim(otherPlayer);
                ScanAsThreat(otherPlayer.gameObject, ThreatType.Player);
            }
            else if (SettingsManager.Instance.teamMatch && SettingsManager.Instance.MatchSettings.teamRevives
                     && otherPlayer.actorState == Actor.ActorState.Dead && !isOpponent && BotLevel > 0)
            {
                ScanAsDesirable(otherPlayer.gameObject, DesirableType.DeadTeammate);
            }
        }

        foreach (Disc disc in GameManager.Instance.activeDiscs)
        {
            if (disc.movement == Projectile.Movement.Dropped)
            {
                ScanAsDesirable(disc.gameObject, DesirableType.DroppedDisc);
            }
            else if (EnumExt.HasPowerup(disc.discPowerup, PowerupType.ExplosiveDisc) || EnumExt.HasPowerup(disc.discPowerup, PowerupType.MultiDisc))
            {
                ScanAsThreat(disc.gameObject, ThreatType.Explosive);
            }
        }

        foreach (GameObject obj in GameManager.Instance.spawnedPowerups)
        {
            ScanAsDesirable(obj, DesirableType.Powerup);
        }

        ApplyPersonaTargetError();
    }

    protected override float GetInterestOfDesire(GameObject desirable, DesirableType desirableType)
    {
        float distance = Mathf.Min(Mathf.Max(1.25f - Vector2.Distance(transform.position, desirable.transform.position) / LevelManager.Instance.level.box.size.magnitude, 0f), 1f);

        switch (desirableType)
        {
            case DesirableType.DeadTeammate:
                if (LevelManager.Instance.IsPositionOverHazard(desirable.transform.position, player.physicsColliderRadius))
                {
                    return 0f;
                }

                if (!LevelManager.Instance.IsInBounds(desirable.transform.position))
                {
                    return 0f;
                }
                const float impatientDebuff = 0.1f;
                float impatient = 1f;
                if (player.IsDisarmed)
                {
                    impatient = impatientDebuff;
                }

                const float fearDebuff = 0.2f;
                float fear = 1f;
                if (!IsPositionSafeToStandStill(desirable.transform.position, 17f))
                {
                    fear = fearDebuff;
                }

                return distance * fear * impatient * 4f;
            case DesirableType.Powerup:
                Powerup powerup = desirable.GetComponent<Powerup>();

                //avoid powerups that nobody should get
                if (powerup.powerupState == Powerup.PowerupState.Unlocked && powerup.power == PowerupType.ReverseInputs)
                {
                    return 0f;
                }

                return distance * 1.5f * greedyMod; //greedyMod to target powerups less often

            case DesirableType.DroppedDisc:
                const float bonusForClaimingDiscs = 4f;

                Disc frisbee = desirable.GetComponent<Disc>();

                //if the golden disc is available, prioritize it above everything else
                if (frisbee.IsGoldenDisc)
                {
                    return 100f;
                }

                //avoid explosive discs, and avoid discs that you might instantly die to upon touching
                if (EnumExt.HasPowerup(frisbee.discPowerup, PowerupType.ExplosiveDisc) ||
                    frisbee.isBurning ||
                    (frisbee.DiscOwner == null) && player.IsPositionOverHazard(frisbee.transform.position))
                {
                    return 0f;
                }

                //count the total amount of discs I will have if I don't throw any more
                int discsComing = 0;
                for(int i = 0; i < player.thrownDiscs.Count; i++)
                {
                    if(player.thrownDiscs[i].movement == Projectile.Movement.Throwing ||
                        player.thrownDiscs[i].movement == Projectile.Movement.Returning)
                    {
                        discsComing++;
                    }
                }

                //avoid picking up discs if you're already carrying discs
                if (player.HasDiscs + discsComing > 1)
                {
                    return 0f;
                }

                float priority = 1f;
                if (frisbee.DiscOwner != null && frisbee.DiscOwner == player)
                {
                    priority = bonusForClaimingDiscs;
                }
                else
                {
                    if (frisbee.DiscOwner == null || SettingsManager.Instance.MatchSettings.canStealOpponentDiscs)
                    {
                        if (player.IsDisarmed)
                        {
                            priority = bonusForClaimingDiscs;
                        }
                        else if (LevelManager.Instance.IsInBounds(desirable.transform.position))
                        {
                            priority = (player.HasGoldenDisc != Player.HoldingGoldenDisc.IsHolding && player.HasGoldenDisc != Player.HoldingGoldenDisc.IsThrown) ? 3f : 0.5f;
                        }
                        else
                        {
                            const float probabilityToAvoidOutOfBounds = 0.5f;
                            priority = probabilityToAvoidOutOfBounds;

                            const float levelBoundOfTheClassicLevelWithBothCrosses_X = 40f;
                            const float levelBoundOfTheClassicLevelWithBothCrosses_Y = 30f;
                            //just to be safe, ignore the Classic level with both crosses here
                            if (Mathf.Abs(desirable.transform.position.x) > levelBoundOfTheClassicLevelWithBothCrosses_X ||
                                Mathf.Abs(desirable.transform.position.y) > levelBoundOfTheClassicLevelWithBothCrosses_Y)
                            {
                                return 0f;
                            }
                        }
                    }
                    else if (frisbee.DiscOwner != null && frisbee.DiscOwner.actorState == Actor.ActorState.Dead)
                    {
                        return 0f;
                    }

                    if (frisbee.DiscOwner != null)
                    {
                        if(!GameManager.Instance.AreOpponents(player, frisbee))
                        {
                            return 0f;
                        }
                    }
                }

                return distance * greedyMod * priority; //greedyMod to target discs less often
            default:
                break;
        }

        return 0f;
    }

    protected override float GetInterestOfVictim(Player otherPlayer)
    {
        if (otherPlayer)
        {
            if (player.IsDisarmed) { return 0f; }

            float gameTypeModifier = 1f;

            if (SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
            {
                if (otherPlayer.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding
                    || otherPlayer.HasGoldenDisc == Player.HoldingGoldenDisc.IsThrown)
                {
                    return 10f;
                }
                else if (player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding
                    && SettingsManager.Instance.GetVictoryCondition == VictoryCondition.MostPoints)
                {
                    gameTypeModifier = 2f;
                }
                else if (player.HasGoldenDisc == Player.HoldingGoldenDisc.No)
                {
                    gameTypeModifier = 0.5f;
                }
            }

            float proximityToDisarmedPlayer = otherPlayer.IsDisarmed ? 1.2f : (otherPlayer.HasDiscs < player.HasDiscs ? 1f :
                                                                        (otherPlayer.HasDiscs != player.HasDiscs ? 0.8f : 1f));

            float facingModifier = Mathf.Min(Vector2.Dot((otherPlayer.transform.position - transform.position).normalized, transform.up) * 0.2f + 1f, 1f);
            float LOSmodifier = 1 + (actor.IsInLineOfSight(otherPlayer.transform.position) ? 0.1f : 0f);
            float seenModifier = CanISeeTarget(otherPlayer) ? 1f : 0.25f;

            float closenessModifier = Mathf.Min(Mathf.Max(1.5f - Vector2.Distance(transform.position, otherPlayer.transform.position) / LevelManager.Instance.level.box.size.magnitude, 0f), 2f);

            float gotMeFrozenModifier = otherPlayer.IsFrozen ? 1.3f : 1f;

            float otherPlayerIsAheadModifier = 1f;
            if(GameManager.Instance.IsLeadingPlayer(otherPlayer))
            {
                otherPlayerIsAheadModifier = 2.5f - Mathf.Min(GameManager.Instance.PointsLeftToWin(otherPlayer) * 0.2f, 1.25f);
            }

            return facingModifier * LOSmodifier * proximityToDisarmedPlayer * closenessModifier * aggressionMod
                * otherPlayerIsAheadModifier * seenModifier * gameTypeModifier * gotMeFrozenModifier;
        }
        else
        {
            return 0f;
        }
    }

    protected override float GetInterestOfThreat(GameObject threat, ThreatType threatType)
    {
        switch (threatType)
        {
            case ThreatType.Player:
                Player otherPlayer = threat.GetComponent<Player>();
                float proximityToArmedPlayer = 1f;

                if (otherPlayer.IsDisarmed || otherPlayer.IsFrozen) { proximityToArmedPlayer = 0f; }
                else if (player.IsDisarmed) { proximityToArmedPlayer = 5.25f; }
                else if (player.HasDiscs == 0) { proximityToArmedPlayer = 2f; }
                else if (otherPlayer.HasDiscs < player.HasDiscs) { proximityToArmedPlayer = 0.8f; }
                else if (otherPlayer.HasDiscs == player.HasDiscs) { proximityToArmedPlayer = 1f; }

                float proximityToBurningPlayer = 1f;
                if (otherPlayer.isOnFire && !player.isOnFire) { proximityToBurningPlayer = 5f; }

                float facingModifier = -Vector2.Dot((threat.transform.position - transform.position).normalized, transform.up) * 0.05f + 0.45f;
                float seenModifier = CanISeeTarget(otherPlayer) ? 1f : 0.5f;
                float LOSmodifier = player.IsInLineOfSight(threat.transform.position) ? 1f : 0.6f;
                float holdingBackModifier = otherPlayer.IsAiming && Vector2.Dot(threat.transform.up, (transform.position - threat.transform.position).normalized) > 0.25f ? 2f : 1f;

                float closenessModifier = Mathf.Max(1f - Vector2.Distance(transform.position, threat.transform.position) / LevelManager.Instance.level.box.size.magnitude * 2f, 0f);

                return facingModifier * LOSmodifier * proximityToArmedPlayer * closenessModifier 
                    * nervousMod * holdingBackModifier 
                    * seenModifier * proximityToBurningPlayer;

            case ThreatType.Explosive:
                if (player.IsInLineOfSight(threat.transform.position) && Vector2.Distance(transform.position, threat.transform.position) < 11.05f)
                {
                    return 6f * nervousMod;
                }
                else
                {
                    return 1f * nervousMod;
                }
            case ThreatType.Fire:
                float closeness = Mathf.Max(1f - Vector2.Distance(transform.position, threat.transform.position) / LevelManager.Instance.level.box.size.magnitude * 2f, 0f);
                if (closeness < 0.5f)
                {
                    return 0f;
                }
                else
                {
                    return ((-Vector2.Dot((threat.transform.position - transform.position).normalized, transform.up) * 0.5f) + 0.5f) * closeness * nervousMod;
                }
            default:
                break;
        }

        return 0f;
    }

    protected override void ConsiderChangingState()
    {
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (player.IsSeeker)
            {
                if (GameManager.Instance.gameState != GameManager.GameState.Playing || GameManager.Instance.IsInHidingPhase) { return; }

                if (fsm.State == AIState.Collecting && player.HasDiscs > 0) { targetObject = null; }

                if (player.HasDiscs == 0 && player.thrownDiscs.Count > 0)
                {
                    desireTarget = player.thrownDiscs[0].gameObject;
                    targetObject = desireTarget;

                    if (fsm.LastState != AIState.Retrieving && !EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc) &&
                        !player.isOutOfBounds && player.IsDisarmed && player.thrownDiscs.Count > 0 &&
                        targetObject.CompareTag("Disc") && player.IsInLineOfSight(targetObject.transform.position))
                    {
                        if ((targetObject.transform.position - transform.position).magnitude > dashDistance * 2f
                            && (BrainChance(BotLevel == 0 ? 10f : 33f) || !LevelManager.Instance.IsInBounds(targetObject.transform.position))
                            || !player.IsDashSafe(targetObject.transform.position - transform.position, true, true, true))
                        {
                            if (bestThreatSoFar < bestDesireSoFar * 0.5f)
                            {
                                fsm.ChangeState(AIState.Retrieving);
                                return;
                            }
                        }
                    }

                    fsm.ChangeState(AIState.Collecting);
                    return;
                }

                foreach(Player p in GameManager.Instance.players)
                {
                    if (p == player) { continue; }
                    if (p.actorState != Actor.ActorState.Alive) { continue; }
                    if(p.velocity.magnitude > 0f)
                    {
                        victimTarget = p;
                        targetObject = victimTarget.gameObject;
                        fsm.ChangeState(AIState.Attacking);
                        return;
                    }
                }

                if (targetObject == null)
                {
                    ChooseNewHideAndSeekTarget();
                }

                if (targetObject != null)
                {
                    fsm.ChangeState(AIState.Seeking);
                    return;
                }
            }
            else
            {
                if (GameManager.Instance.IsInSeekingPhase)
                {
                    fsm.ChangeState(AIState.Dead);
                    return;
                }
                else if (GameManager.Instance.IsInHidingPhase)
                {
                    fsm.ChangeState(AIState.Wandering);
                    return;
                }
            }

            return;
        }

        if (LevelManager.Instance.level.isTutorialLevel && !player.hasCompletedTutorial && BrainChance(66f))
        {
            targetObject = null;

            float distanceToSwitch = float.MaxValue;
            for (int i = 0; i < LevelManager.Instance.level.allSwitches.Length; i++)
            {
                if ((transform.position - LevelManager.Instance.level.allSwitches[i].transform.position).magnitude < distanceToSwitch
                    && player.IsInLineOfSight(LevelManager.Instance.level.allSwitches[i].transform.position))
                {
                    targetObject = LevelManager.Instance.level.allSwitches[i].gameObject;
                    distanceToSwitch = (transform.position - LevelManager.Instance.level.allSwitches[i].transform.position).magnitude;
                }
            }

            if (targetObject != null)
            {
                fsm.ChangeState(AIState.FlickingSwitch);
                return;
            }
        }

        if(gettingBearingsTimer > 0.1f && BotLevel != SettingsManager.BotDifficulty.impossible)
        {
            fsm.ChangeState(AIState.Wandering);
            return;
        }

        if (bestDesireSoFar > bestVictimSoFar && bestDesireSoFar > bestThreatSoFar && bestDesireSoFar > ambientInterestLevel && bestDesireSoFar > stateChangeReluctance
            && GameManager.Instance.OpponentsLeftStandingNow() > 1	 && desireTarget != null && Vector2.Distance(desireTarget.transform.position, transform.position) >= nextWaypointDistance)
        {
            targetObject = desireTarget;

            if (fsm.LastState != AIState.Retrieving && !EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc) &&
                !player.isOutOfBounds && player.IsDisarmed && player.thrownDiscs.Count > 0 &&
                targetObject.CompareTag("Disc") && player.IsInLineOfSight(targetObject.transform.position))
            {
                if ((targetObject.transform.position - transform.position).magnitude > dashDistance * 2f
                    && (BrainChance(BotLevel == 0 ? 10f : 33f) || !LevelManager.Instance.IsInBounds(targetObject.transform.position))
                    || !player.IsDashSafe(targetObject.transform.position - transform.position, true, true, true))
                {
                    if (bestThreatSoFar < bestDesireSoFar * 0.5f)
                    {
                        fsm.ChangeState(AIState.Retrieving);
                        return;
                    }
                }
            }

            fsm.ChangeState(AIState.Collecting);
        }
        else if (bestVictimSoFar > bestDesireSoFar && bestVictimSoFar > bestThreatSoFar && bestVictimSoFar > ambientInterestLevel && bestVictimSoFar > stateChangeReluctance)
        {
            targetObject = victimTarget.gameObject;
            if (IsTargetHiddenByPlants(victimTarget))
            {
                targetObject = NearbyPlant(victimTarget.transform.position);
            }
            fsm.ChangeState(AIState.Attacking);
        }
        else if (bestThreatSoFar > bestDesireSoFar && bestThreatSoFar > bestVictimSoFar && bestThreatSoFar > ambientInterestLevel && bestThreatSoFar > stateChangeReluctance)
        {
            if (fsm.State != AIState.Fleeing || BrainChance(33f))
            {
                targetObject = threatTarget;
            }
            fsm.ChangeState(AIState.Fleeing);
        }
        else if (ambientInterestLevel > stateChangeReluctance)
        {
            fsm.ChangeState(AIState.Wandering);
        }
    }

    private void ChooseNewHideAndSeekTarget()
    {
        if(hideAndSeekPotentialTargets.Count == 0)
        {
            //fill target list the first time
            foreach(InteractiveObstacle obstacle in LevelManager.Instance.level.allInteractiveObstacles)
            { 
                if(obstacle != null && obstacle.gameObject.activeSelf && obstacle.disguiseType != Player.DisguiseType.None &&
                    LevelManager.Instance.IsInBounds(obstacle.gameObject.transform.position) && !LevelManager.Instance.IsPositionOverHazard(obstacle.transform.position, 0f))
                {
                    hideAndSeekPotentialTargets.Add(obstacle.gameObject);
                }
            }
            foreach(Player p in GameManager.Instance.players)
            {
                if (p == player) { continue; }
                if (p.actorState != Actor.ActorState.Alive) { continue; }
                hideAndSeekPotentialTargets.Add(p.gameObject);
            }
        }

        if (BrainChance(BotLevel == SettingsManager.BotDifficulty.easy ? 50f : 33f))
        {
            //wide range
            ChooseHideAndSeekTargetAtRandom();
        }
        else
        {
            //closer range
            ChooseHideAndSeekTargetNearby(throwRadius);
        }
    }

    private void ChooseHideAndSeekTargetAtRandom()
    {
        if(hideAndSeekPotentialTargets.Count <= 0)
        {
            return;
        }
        
        foreach(Player p in GameManager.Instance.players)
        {
            if (p == player) { continue; }
            if (p.actorState != Actor.ActorState.Alive) { continue; }
            if (CanISeeTarget(p))
            {
                targetObject = p.gameObject;
                return;
            }
        }

        bool playersHaveBeenExcluded = AvoidPlayersWhenChoosingHideAndSeekTargets();

        int index = BrainRange(0, hideAndSeekPotentialTargets.Count);
        targetObject = hideAndSeekPotentialTargets[index];

        for(int i = 0; i < hideAndSeekPotentialTargets.Count; i++)
        {
            int candidate = (i + index) % hideAndSeekPotentialTargets.Count; //loop back to first object on the list
            if(hideAndSeekPotentialTargets[candidate] == null)
            {
                continue;
            }

            if(!hideAndSeekPotentialTargets[candidate].CompareTag("Player") || ((!playersHaveBeenExcluded) 
                && targetObject.GetComponent<Player>().actorState == Actor.ActorState.Alive))
            {
                targetObject = hideAndSeekPotentialTargets[candidate];
                break;
            }
        }
    }

    private void ChooseHideAndSeekTargetNearby(float radius)
    {
        if (hideAndSeekPotentialTargets.Count <= 0)
        {
            return;
        }

        foreach (Player p in GameManager.Instance.players)
        {
            if (p == player) { continue; }
            if (p.actorState != Actor.ActorState.Alive) { continue; }
            if (CanISeeTarget(p))
            {
                targetObject = p.gameObject;
                return;
            }
        }

        bool playersHaveBeenExcluded = AvoidPlayersWhenChoosingHideAndSeekTargets();

        int index = BrainRange(0, hideAndSeekPotentialTargets.Count);
        targetObject = hideAndSeekPotentialTargets[index];

        for (int i = 0; i < hideAndSeekPotentialTargets.Count; i++)
        {
            int candidate = (i + index) % hideAndSeekPotentialTargets.Count; //loop back to first object on the list
            if (hideAndSeekPotentialTargets[candidate] == null)
            {
                continue;
            }

            if(hideAndSeekPotentialTargets[candidate].CompareTag("Player"))
            {
                if (playersHaveBeenExcluded) //avoid players
                {
                    continue;
                }
                else
                {
                    Player pl = targetObject.GetComponent<Player>();
                    if (pl != null && pl.actorState != Actor.ActorState.Alive) //avoid dead players
                    {
                        continue;
                    }
                }
            }

            if ((targetObject.transform.position - transform.position).magnitude <= radius)
            {
                targetObject = hideAndSeekPotentialTargets[candidate];
                break;
            }
        }
    }

    private bool AvoidPlayersWhenChoosingHideAndSeekTargets()
    {
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                return true;
            case SettingsManager.BotDifficulty.medium:
                if (player.seekAttemptsRemaining > GameManager.Instance.players.Count - 1)
                {
                    return true;
                }
                break;
            case SettingsManager.BotDifficulty.hard:
                if (player.seekAttemptsRemaining > GameManager.Instance.GetNumSeekAttempts() * 0.8f)
                {
                    return true;
                }
                break;
        }

        return false;
    }

    protected override void TakeAction()
    {
        if (!PersonaMayChooseAction())
        {
            return;
        }

        if ((int)BotLevel < 1 && BrainChance(25f))
        {
            return;
        }

        if (actor.IsFrozen && (int)BotLevel > 0 && BrainChance(66f))
        {
            PushButtonDown(ButtonType.attack);
        }

        if (fsm.State == AIState.FlickingSwitch && TryToHitSwitch())
        {
            return;
        }

        if (fsm.State == AIState.Seeking)
        {
            if ((targetObject.transform.position - transform.position).magnitude <= attackRadius)
            {
                if (Vector2.Dot((targetObject.transform.position - transform.position).normalized, transform.up) > 0.2f && BrainChance(40f))
                {
                    TryToAttackHider();
                    return;
                }
            }
        }
        
        if(SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (fsm.State == AIState.Attacking || fsm.State == AIState.Seeking) 
            { 
                foreach (Player p in GameManager.Instance.players)
                {
                    if (p == player) { continue; }
                    if (p.actorState != Actor.ActorState.Alive) { continue; }
                    if((p.transform.position - transform.position).magnitude <= attackRadius * 0.5f)
                    {
                        if (Vector2.Dot((p.transform.position - transform.position).normalized, transform.up) > 0.2f)
                        {
                            p.RotateSnapTo((p.transform.position - transform.position).normalized);
                            Attack();
                            return;
                        }
                    }
                }
            }
        }

        if (fsm.State == AIState.Seeking)
        {
            return;
        }

        GameObject objectBAA = BestObjectToBlock();
        if (objectBAA != null)
        {
            if ((BotLevel == SettingsManager.BotDifficulty.easy && BrainChance(20f))
            || (BotLevel == SettingsManager.BotDifficulty.medium && BrainChance(50f))
            || (BotLevel == SettingsManager.BotDifficulty.hard && BrainChance(75f))
                || (BotLevel == SettingsManager.BotDifficulty.impossible && BrainChance(90f)))
            {
                Block(objectBAA);
                return;
            }
        }

        GameObject objectBTA = BestObjectToAttack();
        float chanceToThrowDiscAsAttack = 90f;
        if (player.HasDiscs == 0 && BotLevel == SettingsManager.BotDifficulty.medium)
        {
            chanceToThrowDiscAsAttack = 45f;
        }
        else if (player.HasDiscs == 0 && BotLevel == SettingsManager.BotDifficulty.easy)
        {
            chanceToThrowDiscAsAttack = 0f;
        }

        if (objectBTA != null && gettingBearingsTimer <= 0f)
        {
            if (fsm.State == AIState.Attacking || player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding || BrainChance(chanceToThrowDiscAsAttack))
            {
                NotePersonaThrowTarget(objectBTA);
                Attack();
                return;
            }
        }

        GameObject objectBTTA = BestObjectToThrowAt();
        if (objectBTTA != null && gettingBearingsTimer <= 0f)
        {
            if (fsm.State == AIState.Attacking || BrainChance(75f))
            {
                if (player.HasDiscs > 1)
                {
                    actionDelay *= 2f;
                }
                Throw(objectBTTA);
                return;
            }
        }

        //don't be completely passive, hold a disc once in a while, but only against your target, and only if you're moderately close
        if ((player.HasDiscs > 0 && gettingBearingsTimer <= 0f && !playerInput.inputThrowHeld && BrainChance(4f * (1 + (int)BotLevel)) && fsm.State == AIState.Attacking 
            && victimTarget != null && ((victimTarget.transform.position - transform.position).magnitude > throwRadius * 0.5f)
            && CanISeeTarget(victimTarget) && (SettingsManager.Instance.matchType != SettingsManager.MatchType.GoldenDisc || victimTarget.HasGoldenDisc != Player.HoldingGoldenDisc.No ||
            player.HasGoldenDisc != Player.HoldingGoldenDisc.No || !BrainChance(75f)) && AimDisc()) || (BotLevel == SettingsManager.BotDifficulty.impossible && BrainChance(30f)))
        {
            return;
        }

        raycastHit = Physics2D.Raycast(transform.position, transform.up, dashDistance * 0.5f, 1 << LayerMask.NameToLayer("Teleportal"));
        if (!player.IsDashing && raycastHit && BrainChance(50f) && raycastHit.collider.GetComponent<Teleportal>().isSafeForAIs && actor.IsInLineOfSight(raycastHit.point))
        {
            if (Dash(player.lastRotation, false))
            {
                reasonForLastDash = "PlayerAI.cs:903 - dashed through teleportal";
                return;
            }
        }

        //if your destination is in line of sight but not pathable, and there are hazards in the way, dash across the hazard
        if (!player.IsDashing && BrainChance(60f) && player.IsInLineOfSight(targetPosition) && !IsTargetPathable())
        {
            if (actor.IsPositionTouchingHazard(transform.position + (targetPosition - transform.position).normalized * dashDistance * 0.5f))
            {
                if (Dash((targetPosition - transform.position).normalized, true, false, false))
                {
                    reasonForLastDash = "PlayerAI.cs:865 - dashed towards target because hazard in the way";
                    return;
                }
            }
        }

        //have a chance to get back in bounds if you've failed and float forever
        if (player.isOutOfBounds && path != null && (pathLength * (1f - Mathf.Clamp01((float)currentWaypoint / path.vectorPath.Count))) > player.velocityStored.magnitude * Time.fixedDeltaTime * player.outOfBoundsTimer)
        {
            if (fsm.State == AIState.Wandering || fsm.State == AIState.Attacking)
            {
                if (BotLevel < SettingsManager.BotDifficulty.hard || BrainChance(25f))
                {
                    Vector2 levelBounds = (-LevelManager.Instance.levelBoundary.size * 0.5f);
                    Vector2 dashTarget = (Vector2)LevelManager.Instance.levelBoundary.transform.position + new Vector2(BrainRange(-levelBounds.x, levelBounds.x), BrainRange(-levelBounds.y, levelBounds.y));
                    dashTarget = VectorExt.RotatePointAroundPivot(dashTarget, LevelManager.Instance.levelBoundary.transform.position, LevelManager.Instance.levelBoundary.transform.eulerAngles);
                    if (!player.IsDashing && Dash((dashTarget - (Vector2)transform.position).normalized))
                    {
                        reasonForLastDash = "PlayerAI.cs:881 - dashed to get back in bounds";
                        return;
                    }

                    for (int i = 0; i < LevelManager.Instance.level.allMovingFloors.Length; i++)
                    {
                        dashTarget = LevelManager.Instance.level.allMovingFloors[i].transform.position;
                        if (!player.IsDashing && Dash((dashTarget - (Vector2)transform.position).normalized))
                        {
                            reasonForLastDash = "PlayerAI.cs:889 - dashed to get back in bounds";
                            return;
                        }
                    }
                }
            }
        }

        //dash to attack
        if (!player.IsDashing && transform.parent == null)
        {
            if (BrainChance(LevelManager.Instance.IsInBounds(transform.position)? 33 : 50))
            {
                float angleToTarget = Vector2.Dot((targetPosition - transform.position).normalized, transform.up.normalized);
                Vector2 vectorToTarget = targetPosition - transform.position;
                float distanceToTarget = vectorToTarget.magnitude;

                if (EnumExt.HasPowerup(player.activePowerup, PowerupType.DashThroughWalls) && !player.IsInLineOfSight(targetPosition))
                {
                    if (distanceToTarget > dashDistance * 0.75f && angleToTarget > 0.9f)
                    {
                        if (Dash(Vector2.Lerp(vectorToTarget.normalized, transform.up.normalized, BrainRange(0f, 1f)), false))
                        {
                            reasonForLastDash = "PlayerAI.cs:920 - dashed through walls inaccurately";
                            return;
                        }
                    }

                    if (BrainChance(25f) && Dash(vectorToTarget.normalized, false))
                    {
                        reasonForLastDash = "PlayerAI.cs:924 - dashed through walls accurately";
                        return;
                    }
                }

                if (distanceToTarget > dashDistance)
                {
                    if (angleToTarget > 0.99f || (fsm.State == AIState.Fleeing && angleToTarget > 0.75f))
                    {
                        if (BotLevel < SettingsManager.BotDifficulty.hard || BrainChance(25f))
                        {
                            if (Dash(transform.up.normalized))
                            {
                                reasonForLastDash = "PlayerAI.cs:931 - Dashed to get closer to target, or to flee";
                                return;
                            }
                        }
                    }
                }
            }
        }

        const float chanceToTeleportIfHasNoDisc = 30f;
        if(player.HasDiscs == 0 && EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) &&
            !EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc))
        {
            if(BrainChance(chanceToTeleportIfHasNoDisc) || player.IsDisarmed)
            {
                if (player.IsItSafeToTeleport())
                {
                    SeatTeleport();
                    CreatePath();
                }
            }
        }
    }

    private bool AimDisc(float holdTime = 1f)
    {              
        if (player.isOutOfBounds || player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding) { return false; }
        if (victimTarget != null && PersonaHoldsFireAt(victimTarget.transform.position)) { return false; }

        // Explosive discs have a longer time to detonate.
        if (Physics2D.OverlapCircle(transform.position, 3f, player.obstacleLayer) == false)
        {
            if(EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc))
            {
                holdTime *= 0.4f;
            }
            StartHoldThrow(holdTime);
            return true;
        }

        return false;
    }

    private void StopHoldingThrow()
    {
        if (brainOnServerTick)
        {
            StopHoldingThrowOnTick();
            return;
        }

        if (holdThrowDownRoutine != null)
        {
            StopCoroutine(holdThrowDownRoutine);
        }
        StartCoroutine(ReleaseButtonUp(ButtonType.throwdisc));
    }

    private GameObject BestObjectToBlock()
    {
        GameObject objectToBlock = null;

        float radius = blockRadiusPlayers;
        foreach (Player p in GameManager.Instance.players)
        {
            if (p != player)
            {
                if ((p.transform.position - transform.position).magnitude <= radius)
                {
                    if (p.actorState == Actor.ActorState.Alive && GameManager.Instance.AreOpponents(player, p))
                    {
                        if (player.IsInLineOfSight(p.transform.position) && CanISeeTarget(p)) 
                        { 
                            radius = (p.transform.position - transform.position).magnitude;
                            objectToBlock = p.gameObject;
                        }
                    }
                }
            }
        }

        radius = blockRadiusDiscs;
        foreach (Disc d in GameManager.Instance.activeDiscs)
        {
            if ((d.transform.position - transform.position).magnitude <= radius)
            {
                if (d.DiscOwner != null && d.DiscOwner != player && d.movement != Projectile.Movement.Dropped && d.movement != Projectile.Movement.Squished && GameManager.Instance.AreOpponents(player, d))
                {
                    if (player.IsInLineOfSight(d.transform.position) && (Vector2.Dot(d.velocity.normalized, transform.position - d.transform.position) > 0.75 || d.movement == Projectile.Movement.Controlled))
                    {
                        radius = (d.transform.position - transform.position).magnitude;
                        objectToBlock = d.gameObject;
                    }
                }
            }
        }

        return objectToBlock;
    }

    private GameObject BestObjectToAttack()
    {
        GameObject objectToAttack = null;

        float radius = attackRadius;
        foreach (Player p in GameManager.Instance.players)
        {
            if (p != player)
            {
                if (!(SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc &&
                    p.HasGoldenDisc == Player.HoldingGoldenDisc.No &&
                    player.HasGoldenDisc == Player.HoldingGoldenDisc.No && BrainChance(33f)))
                {
                    if (!(player.IsSeeker && p.velocity.magnitude < 0.1f && targetObject != null && targetObject != p.gameObject))
                    {
                        if (!(TimeKeeper.Instance.TimeSince(p.lastTeleportTimestamp) < timeSinceLastTeleportThreshold))
                        {
                            if ((p.transform.position - transform.position).magnitude <= radius)
                            {
                                if (Vector2.Dot((p.transform.position - transform.position).normalized, transform.up) > 0.2f)
                                {
                                    if (p.actorState == Actor.ActorState.Alive && GameManager.Instance.AreOpponents(p, player) && CanISeeTarget(p))
                                    {
                                        if (player.IsInLineOfSight(p.transform.position) || BrainChance(40f))
                                        {
                                            radius = (p.transform.position - transform.position).magnitude;
                                            objectToAttack = p.gameObject;
                                        }                                      
                                    }
                                }
                            }
                        }
                    }                   
                }
            }
        }
        
        if((int)BotLevel < 2)
        {
            foreach (Decoy decoy in GameManager.Instance.activeDecoys)
            {
                if (decoy.owner != null && decoy.owner != player)
                {
                    if (!(SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc && BrainChance(33f)))
                    {
                        if ((decoy.transform.position - transform.position).magnitude <= radius)
                        {
                            if (Vector2.Dot((decoy.transform.position - transform.position).normalized, transform.up) > 0.2f)
                            {
                                if (decoy.actorState == Actor.ActorState.Alive && GameManager.Instance.AreOpponents(decoy.owner, player))
                                {
                                    if (player.IsInLineOfSight(decoy.transform.position) || BrainChance(40f))
                                    {
                                        radius = (decoy.transform.position - transform.position).magnitude;
                                        objectToAttack = decoy.gameObject;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        if (objectToAttack != null)
        {
            return objectToAttack;
        }

        if (player.hasCompletedTutorial && BrainChance(60f) && fsm.State != AIState.FlickingSwitch) { return null; }

        radius = attackRadius * 0.75f;
        foreach (Switch sw in LevelManager.Instance.level.allSwitches)
        {
            if ((sw.transform.position - transform.position).magnitude <= radius)
            {
                if (Vector2.Dot((sw.transform.position - transform.position).normalized, transform.up) > 0.5f)
                {
                    if (player.IsInLineOfSight(sw.transform.position))
                    {
                        if(sw.isActive)
                        {
                            radius = (sw.transform.position - transform.position).magnitude;
                            objectToAttack = sw.gameObject;
                        }
                    }
                }
            }
        }

        return objectToAttack;
    }

    private GameObject BestObjectToThrowAt()
    {
        if (player.HasDiscs == 0)
        {
            return null;
        }

        if (player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding && BrainChance(70f))
        {
            return null;
        }

        GameObject objectToAttack = null;

        float dot = throwMinDotProduct;
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                dot -= 0.3f;
                break;
            case SettingsManager.BotDifficulty.medium:
                dot -= 0.15f;
                break;
        }

        if (EnumExt.HasPowerup(player.activePowerup, PowerupType.ExplosiveDisc) 
            || EnumExt.HasPowerup(player.activePowerup, PowerupType.MultiDisc)
            || EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) || player.HasDiscs > 1) { dot *= 0.75f; }

        float radius = 0f;
        if ((int)BotLevel > 1 && player.aimPower == player.aimMaxPower) { radius = throwRadiusAimed; }
        else { radius = throwRadius; }

        foreach (Player p in GameManager.Instance.players)
        {
            if (p != player)
            {
                if (!(SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc && p.HasGoldenDisc == Player.HoldingGoldenDisc.No &&
                    player.HasGoldenDisc == Player.HoldingGoldenDisc.No && BrainChance(33f)))
                {
                    if (!(player.IsSeeker && p.velocity.magnitude < 0.1f && targetObject != null && targetObject != p.gameObject))
                    {
                        if (!(TimeKeeper.Instance.TimeSince(p.lastTeleportTimestamp) < timeSinceLastTeleportThreshold))
                        {
                            if ((p.transform.position - transform.position).magnitude <= radius)
                            {
                                if (Vector2.Dot((p.transform.position - transform.position).normalized, transform.up) > dot)
                                {
                                    if (p.actorState == Actor.ActorState.Alive && GameManager.Instance.AreOpponents(p, player) && CanISeeTarget(p))
                                    {
                                        if (player.IsInLineOfSight(TargetLocationAfterThrow(p.gameObject)))
                                        {                                   
                                            dot = Vector2.Dot((p.transform.position - transform.position).normalized, transform.up);
                                            objectToAttack = p.gameObject;
                                        }
                                    }
                                }
                            }
                        }
                    }                
                }
            }
        }

        if ((int)BotLevel < 2)
        {
            foreach (Decoy decoy in GameManager.Instance.activeDecoys)
            {
                if (decoy.owner != null && decoy.owner != player)
                {
                    if (!(SettingsManager.Instance.matchType == SettingsManager.MatchType.GoldenDisc && BrainChance(33f)))
                    {
                        if ((decoy.transform.position - transform.position).magnitude <= radius)
                        {
                            if (Vector2.Dot((decoy.transform.position - transform.position).normalized, transform.up) > dot)
                            {
                                if (decoy.actorState == Actor.ActorState.Alive && GameManager.Instance.AreOpponents(decoy.owner, player))
                                {
                                    if (player.IsInLineOfSight(TargetLocationAfterThrow(decoy.gameObject)))
                                    {
                                        dot = Vector2.Dot((decoy.transform.position - transform.position).normalized, transform.up);
                                        objectToAttack = decoy.gameObject;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        if (objectToAttack != null && PersonaHoldsFireAt(objectToAttack.transform.position))
        {
            return null;
        }

        return objectToAttack;
    }

    private Vector3 TargetLocationAfterThrow(GameObject go)
    {
        if (go.GetComponent<Rigidbody2D>())
        {
            float distanceAtWhichDiscReachesMaxSpeed = 27.32f;
            const float regularDiscThrowTime = 0.74f;
            float lengthOfTime = regularDiscThrowTime;
            switch (BotLevel)
            {
                case SettingsManager.BotDifficulty.easy:
                    lengthOfTime *= 0;
                    break;
                case SettingsManager.BotDifficulty.medium:
                    lengthOfTime *= 0.47f;
                    break;
                case SettingsManager.BotDifficulty.hard:
                    lengthOfTime *= 0.9f;
                    break;
            }

            float multiplier = Easing.EaseOut((go.transform.position - transform.position).magnitude / distanceAtWhichDiscReachesMaxSpeed);
            return (Vector2)go.transform.position + go.GetComponent<Rigidbody2D>().linearVelocity * lengthOfTime * multiplier; //target where you think they're gonna be
        }
        else
        {
            return go.transform.position; //target where it is right now
        }
    }

    protected override void Block(GameObject go)
    {
        base.Block(go);

        if (player.IsAiming || player.retrieveCharge > 0f)
        {
            if ((int)BotLevel > 1)
            {
                if (Vector2.Dot((go.transform.position - transform.position).normalized, transform.up) > retrieveDistanceCheckDuration)
                {
                    moveDir = (go.transform.position - transform.position).normalized;
                    player.RotateSnapTo(moveDir);
                    NotePersonaThrowTarget(go);
                }      
            }
            StopHoldingThrow();
        }

        if(BrainChance((int)BotLevel * 40f) && EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc))
        {
            if (player.thrownDiscs.Count > 0 && player.IsItSafeToTeleport())
            {
                if((go.transform.position - player.thrownDiscs[0].transform.position).magnitude > 5f)
                {
                    print("blocked with a teleport");
                    SeatTeleport();
                    CreatePath();
                }
            }
        }

        if (Vector2.Dot((go.transform.position - transform.position).normalized, transform.up) > -0.1f)
        {
            if (player.HasDiscs > 0 && (BrainChance(80f) || !player.IsDashSafe(player.lastRotation)))
            {
                if (player.IsLungeSafe(moveDir))
                {
                    PushButtonDown(ButtonType.attack);
                }
            }
            else if (EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) && player.thrownDiscs.Count < 1 && player.IsItSafeToTeleport())
            {
                SeatTeleport();
                CreatePath();
            }
            else
            {
                if (!player.IsDashing && Dash(player.transform.up))
                {
                    reasonForLastDash = "blocked threat in front by dashing towards it";
                }
                else
                {
                    FindSafePlaceToDash();
                }
            }
        }
        else if (BrainChance(95f))
        {
            if (EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) && player.thrownDiscs.Count < 1 && player.IsItSafeToTeleport())
            {
                SeatTeleport();
                CreatePath();
            }
            else if (player.IsDashSafe(player.transform.up))
            {
                PushButtonDown(ButtonType.dash);
            }
        }
    }

    protected override void Attack()
    {
        if (PersonaHesitating)
        {
            return;
        }

        base.Attack();

        float chanceToAttack = 100f;
        if (BotLevel == SettingsManager.BotDifficulty.easy)
        {
            chanceToAttack = 90f;
            if (player.HasDiscs == 0)
            {
                chanceToAttack *= 0.1f;
            }
        }

        if (player.HasDiscs == 2 && BrainChance(70f) && player.HasGoldenDisc != Player.HoldingGoldenDisc.IsHolding)
        {
            PushButtonDown(ButtonType.throwdisc);
        }
        else if (!player.IsLungeSafe(moveDir) && victimTarget != null)
        {
            Throw(victimTarget.gameObject);
        }
        else if (!PersonaRefusesMelee() && BrainChance(chanceToAttack))
        {
            PushButtonDown(ButtonType.attack);
        }
    }

    protected override void Throw(GameObject go)
    {
        if (PersonaHesitating)
        {
            return;
        }

        base.Throw(go);

        float chanceToThrow = 100f;
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                chanceToThrow = 80f;
                break;
            case SettingsManager.BotDifficulty.medium:
                chanceToThrow = 90f;
                break;
            case SettingsManager.BotDifficulty.hard:
                chanceToThrow = 95f;
                break;
        }

        if (BrainChance(chanceToThrow) || player.HasDiscs > 1)
        {
            if (!NotePersonaThrowTarget(go))
            {
                Vector2 directionToPlayer = (TargetLocationAfterThrow(go) - transform.position).normalized;

                if (BotLevel == SettingsManager.BotDifficulty.easy)
                {
                    directionToPlayer = !BrainChance(66f) ? (Vector2)player.transform.up :
                        (Vector2)VectorExt.RotatePointAroundPivot(directionToPlayer, Vector3.zero, new Vector3(0f, 0f, BrainRange(-30f, 30f)));
                }

                if (BotLevel == SettingsManager.BotDifficulty.medium)
                {
                    directionToPlayer = new Vector2(((transform.up.x + directionToPlayer.x) * 0.5f), ((transform.up.y + directionToPlayer.y) * 0.5f));
                    player.RotateSnapTo(directionToPlayer);
                }
                else
                {
                    player.RotateSnapTo(directionToPlayer);
                }
            }

            if (player.IsAiming)
            {
                StopHoldingThrow();
            }
            else
            {
                PushButtonDown(ButtonType.throwdisc);
            }

            if(EnumExt.HasPowerup(player.activePowerup, PowerupType.FireDisc))
            {
                StartDivertPathAfterThrow();
            }
        }
        else if (player.IsDashSafe(player.lastRotation, true, false, false))
        {
            if(BrainChance(transform.parent == null ? 25f : 75f))
            {
                PushButtonDown(ButtonType.dash);
            }           
        }


    }

    private IEnumerator DivertPathAfterThrow()
    {
        const float divertAfterThrowSeconds = 0.1f;
        yield return new WaitForSeconds(divertAfterThrowSeconds);
        if (GameManager.Instance.gameState == GameManager.GameState.Playing) { DivertPath(transform.up); }
    }

    protected override bool Dash(Vector2 dashDirection, bool avoidObstacles = true, bool allowOutOfBounds = true, bool allowHazardInFrontOfEndPoint = true, bool trackFailedAttempts = true)
    {
        if (!PersonaGateAllows(BotSeatActions.Dash))
        {
            return false;
        }

        if(EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc) && player.IsItSafeToTeleport())
        {
            SeatTeleport();
            CreatePath();
            unsafeDashAttempts = 0; //teleporting counts as a safe dash
            return true;
        }

        //If it is a safe dash, press the button and keep track of how many times you dash towards dangerous places
        if (base.Dash(dashDirection, avoidObstacles, allowOutOfBounds, allowHazardInFrontOfEndPoint))
        {
            player.inputMove = dashDirection;
            PushButtonDown(ButtonType.dash);

            unsafeDashAttempts = 0;
            return true;
        }

        unsafeDashAttempts++;
        if (trackFailedAttempts && unsafeDashAttempts > 7)
        {
            FindSafePlaceToDash();
        }

        return false;
    }

    private bool DashTowardsDroppedDisc()
    {
        if (IsObjectStillThere(targetObject) && targetObject.GetComponent<Disc>() && player.HasDiscs < 1)
        {
            Vector2 direction = (targetObject.transform.position - transform.position).normalized;

            if (!Dash(direction, true, false, false))
            {
                if (targetObject != null && BrainChance(75f) && player.IsInLineOfSight(targetObject.transform.position))
                {
                    if (player.IsDisarmed && player.thrownDiscs.Count > 0)
                    {
                        if (threatTarget == null || (threatTarget.transform.position - transform.position).magnitude > 5f)
                        {
                            fsm.ChangeState(AIState.Retrieving);
                            return false;
                        }
                    }
                }

                ApproachTargetFromNewAngle();
            }
        }
        else if (!DashAcrossHazards())
        {
            fsm.ChangeState(AIState.Wandering);
        }

        return false;
    }

    private bool TryToAttack()
    {
        LocateTarget();

        if (victimTarget != null && victimTarget.actorState == Actor.ActorState.Alive)
        {
            if ((victimTarget.transform.position - transform.position).magnitude <= attackRadius)
            {
                if (Vector2.Dot((victimTarget.transform.position - transform.position).normalized, transform.up) > 0.25f)
                {
                    Attack();
                    ConsiderChangingState();
                    return true;
                }
            }
        }

        DashAcrossHazards();
        ConsiderChangingState();
        return false;
    }

    private bool TryToHitSwitch()
    {
        if (IsObjectStillThere(targetObject))
        {
            if (targetObject.GetComponent<Switch>() == null || targetObject.GetComponent<Switch>().isActive)
            {
                if ((targetObject.transform.position - transform.position).magnitude <= attackRadius)
                {
                    if (reachedEndOfPath || (victimTarget != null && Vector2.Dot((victimTarget.transform.position - transform.position).normalized, transform.up) >= 0f))
                    {
                        Attack();
                        return true;
                    }
                }
            }
        }

        if (reachedEndOfPath)
        {
            if (!DashAcrossHazards())
            {
                fsm.ChangeState(AIState.Wandering);
            }

            return false;
        }

        return false;
    }
    private bool TryToAttackHider()
    {
        LocateTarget();

        if (reachedEndOfPath)
        {
            moveDir = (targetObject.transform.position - transform.position).normalized;
            playerInput.inputMove = moveDir;
            player.RotateSnapTo(moveDir);
        }
        
        if(targetObject != null)
        {
            if ((targetObject.transform.position - transform.position).magnitude <= attackRadius * 1.25f)
            {
                if (Vector2.Dot((targetObject.transform.position - transform.position).normalized, transform.up) >= 0f)
                {
                    if(!targetObject.CompareTag("Player") || targetObject.GetComponent<Player>().actorState == Actor.ActorState.Alive)
                    {
                        Attack();
                    }

                    if (reachedEndOfPath)
                    {
                        if (hideAndSeekPotentialTargets.Contains(targetObject))
                        {
                            hideAndSeekPotentialTargets.Remove(targetObject);
                        }

                        targetObject = null;
                    }

                    ConsiderChangingState();

                    return true;
                }
            }
        }

        if (!DashAcrossHazards())
        {
            targetObject = null;
        }

        ConsiderChangingState();

        return false;
    }

    private bool DashAcrossHazards()
    {
        Vector2 vectorTowardsDestination = targetPosition - transform.position;
        //probability of ignoring a needed dash
        Vector2 playerDirection = transform.up;
        float chance = 10f;

        if (!player.hasCompletedTutorial)
        {
            if (fsm.State == AIState.FlickingSwitch || fsm.State == AIState.Seeking)
            {
                LocateTarget();
                vectorTowardsDestination = (targetPosition + new Vector3(2f, -2f, 0f)) - transform.position;
                playerDirection = vectorTowardsDestination;
                switch (BotLevel)
                {
                    case SettingsManager.BotDifficulty.easy:
                        chance = 1f;
                        break;
                    case SettingsManager.BotDifficulty.medium:
                        chance = 5f;
                        break;
                    case SettingsManager.BotDifficulty.impossible:
                        chance = 50f;
                        break;
                }
            }
        }
  
        if (player.IsDashing) { return false; }
        if (!player.IsPositionTouchingHazard((Vector2)transform.position + playerDirection.normalized, 0)) { return false; }
        if (BrainChance(100f - chance)) { return false; }
        if (vectorTowardsDestination.magnitude <= 5f) { return false; }

        if (Dash(playerDirection.normalized, false, false, false))
        {
            reasonForLastDash = "PlayerAI.cs:1351 - DashAcrossHazards()";
            return true;
        }
        return false;
    }

    private void FindSafePlaceToDash()
    {
        if (actor.IsDashing)
        {
            return;
        }

        unsafeDashAttempts = 0;

        Vector2 dashDirection = Vector2.zero;

        const int numAnglesToTest = 16;
        float startingAngle = BrainRange(0f, 360f);

        for (int i = 0; i < numAnglesToTest; i++)
        {
            dashDirection = VectorExt.VectorFromAngle((360f / numAnglesToTest) * i + startingAngle) * actor.dashDistanceInvulnerable;
            if (!LevelManager.Instance.IsPointOnHazard(dashDirection + (Vector2)transform.position))
            {
                if (transform.parent != null && actor.movingFloor != null) 
                {
                    Collider2D collider = Physics2D.OverlapPoint(dashDirection + (Vector2)transform.position,
                        1 << LayerMask.NameToLayer("MovingFloor"));

                    if(collider != null && collider == actor.movingFloor.collider)
                    {
                        continue;
                    }
                }

                Debug.DrawLine(transform.position, dashDirection + (Vector2)transform.position, Color.magenta, 0.5f);
                if (Dash(dashDirection, false, true, true, false))
                {
                    reasonForLastDash = "Dashed to escape island I feel trapped on";
                    ScanPointsOfInterest();
                    ConsiderChangingState();
                    break;
                }
            }
        }
    }

    protected override void OnPathComplete(Path p)
    {
        if (DeferPathCompletionToTick(p))
        {
            return;
        }

        OnPathCompleteNow(p);
    }

    private void OnPathCompleteNow(Path p)
    {
        base.OnPathComplete(p);

        if (p.error || GameManager.Instance.gameState != GameManager.GameState.Playing || IsTargetPathable()) { return; }

        if (targetObject != null && fsm.State == AIState.Collecting)
        {
            if (player.IsDisarmed && player.thrownDiscs.Count > 0)
            {
                if ((threatTarget == null || (threatTarget.transform.position - transform.position).magnitude > 5f)
                    && (player.IsInLineOfSight(targetObject.transform.position) || BrainChance(50f)))
                {
                    fsm.ChangeState(AIState.Retrieving);
                    return;
                }
            }
        }

        if (DashAcrossHazards())
        {
            return;
        }

        if(player.HasDiscs > 0 && fsm.State != AIState.Retrieving && player.HasGoldenDisc != Player.HoldingGoldenDisc.IsHolding)
        {
            GameObject go = BestObjectToThrowAt();
            if (fsm.State == AIState.Attacking && go != null && actionTimer > actionDelay * 0.25f)
            {
                Throw(go);
                return;
            }

            if(victimTarget != null)
            {
                if(fsm.State == AIState.Attacking || fsm.State == AIState.Diverting)
                {
                    if (!playerInput.inputThrowHeld && inputTimer >= inputDelay && victimTarget != null && CanISeeTarget(victimTarget) && victimTarget.actorState == Actor.ActorState.Alive)
                    {
                        if ((victimTarget.transform.position - transform.position).magnitude <= throwRadius * 1.33f)
                        {
                            if ((victimTarget.transform.position - transform.position).magnitude > throwRadius * 0.5f)
                            {
                                if (!Physics2D.Raycast(transform.position, (victimTarget.transform.position - transform.position).normalized, throwRadius * 0.75f, player.obstacleLayer))
                                {
                                    if(AimDisc(BrainRange(1f, 1.5f)))
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        if ((path != null && path.vectorPath != null && actor.IsDashSafeFromPosition(GetFinalWaypointPosition(), targetPosition - GetFinalWaypointPosition().normalized, false, true, true, false))
#if !UNITY_EDITOR
            || !player.hasCompletedTutorial
#endif
            )
        {
            return;
        }

        if (transform.parent != null && actor.movingFloor != null)
        {
            if (fsm.State != AIState.Diverting && BrainChance(20f))
            {
                SetRandomTargetPosOnMovingFloor(actor.movingFloor);
                fsm.ChangeState(AIState.Diverting);
                return;
            }
            else if (BrainChance(66f))
            {
                fsm.ChangeState(AIState.Idle);
                return;
            }
        }

        if (player.IsSeeker && BrainChance(50f))
        {
            ChooseHideAndSeekTargetNearby(throwRadius * 0.33f);
        }
        else
        {
            fsm.ChangeState(AIState.Wandering);
        }
    }

    protected override void PushControllerTowardsNextWaypoint()
    {
        if (EnumExt.HasPowerup(player.activePowerup, PowerupType.ReverseInputs))
        {
            moveDir = -Vector2.Lerp(-playerInput.inputMove, (GetCurrentWaypointPosition() - transform.position).normalized, moveInputSpeed * BrainDeltaTime);
        }
        else
        {
            moveDir = Vector2.Lerp(playerInput.inputMove, (GetCurrentWaypointPosition() - transform.position).normalized, moveInputSpeed * BrainDeltaTime);
        }
    }

    private void ApproachTargetFromNewAngle()
    {
        if (fsm.LastState != AIState.Diverting)
        {
            targetPosition += new Vector3(BrainRange(-5f, 5f), BrainRange(-5f, 5f), 0f);
            fsm.ChangeState(AIState.Diverting);
        }
        else
        {
            ConsiderChangingState();
        }
    }

    private IEnumerator RandomiseInterestMods()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);

            RandomiseInterestModsOnce();
        }
    }

    private void RandomiseInterestModsOnce()
    {
        switch (BotLevel)
        {
            case SettingsManager.BotDifficulty.easy:
                ambientInterestMod = BrainRange(1f, 2f);
                break;
            case SettingsManager.BotDifficulty.medium:
                ambientInterestMod = BrainRange(0.9f, 1.5f);
                break;
            case SettingsManager.BotDifficulty.hard:
                ambientInterestMod = BrainRange(0.8f, 1.2f);
                break;
            case SettingsManager.BotDifficulty.impossible:
                ambientInterestMod = BrainRange(0.6f, 1f);
                break;
        }
        aggressionMod = BrainRange(0.6f, 1f);
        if ((int)BotLevel > 1)
        {
            aggressionMod += 0.3f;
        }
        if(SettingsManager.Instance.GetVictoryCondition == VictoryCondition.MostPoints)
        {
            if(player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding || player.HasGoldenDisc == Player.HoldingGoldenDisc.IsThrown)
            {
                aggressionMod *= BrainRange(1f, 2f);
            }
        }
        if(SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival)
        {
            if (player.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding || player.HasGoldenDisc == Player.HoldingGoldenDisc.IsThrown)
            {
                nervousMod = BrainRange(1f, 2f);
            }
            else
            {
                nervousMod = BrainRange(0.8f, 1.2f);
            }
        }
        else
        {
            nervousMod = BrainRange(0.8f, 1.2f);
        }
        if ((int)BotLevel == 0)
        {
            nervousMod += 0.3f;
        }
        greedyMod = BrainRange(0.8f, 1.2f);

        if (EnumExt.HasPowerup(player.activePowerup, PowerupType.ReverseInputs))
        {
            nervousMod *= 1.5f;
            ambientInterestMod *= 5f;
        }

        if (fsm.State == AIState.Retrieving)
        {
            nervousMod *= 1.25f;
        }
    }

    private void PushButtonDown(ButtonType buttonType)
    {
        switch (buttonType)
        {
            case ButtonType.dash:
                inputTimer = 0f;
                playerInput.inputDash = true;
                dashPressed = true;
                break;

            case ButtonType.attack:
                if (attackPressed || inputTimer < inputDelay) { return; }

                inputTimer = 0f;
                playerInput.inputAttack = true;
                attackPressed = true;
                break;

            case ButtonType.throwdisc:
                if (playerInput.inputThrowHeld || playerInput.inputThrowIsBlocked || inputTimer < inputDelay) { return; }

                inputTimer = 0f;
                playerInput.inputThrowHeld = true;
                break;
        }

        if (brainOnServerTick)
        {
            ReleaseButtonOnTick(buttonType);
            return;
        }

        StartCoroutine(ReleaseButtonUp(buttonType));
    }

    private IEnumerator HoldButtonDown(ButtonType buttonType, float duration)
    {
        float timer = 0f;

        switch (buttonType)
        {
            case ButtonType.throwdisc:
                if (inputTimer < inputDelay) { yield break; }
                inputTimer = 0f;

                if(playerInput.inputThrowIsBlocked)
                {
                    yield return StartCoroutine(ReleaseButtonUp(ButtonType.throwdisc));
                }

                playerInput.inputThrowHeld = true;
                while (timer < duration)
                {
                    timer += BrainDeltaTime;
                    if (!playerInput.inputThrowHeld)
                    {
                        yield break;
                    }
                    yield return null;
                }
                if (playerInput.inputThrowHeld)
                {
                    playerInput.inputThrowHeld = false;
                    playerInput.inputThrow = true;
                    yield return null;
                    playerInput.inputThrow = false;
                }
                break;
        }
    }

    private IEnumerator ReleaseButtonUp(ButtonType buttonType)
    {
        switch (buttonType)
        {
            case ButtonType.dash:
                yield return null;
                playerInput.inputDash = false;
                dashPressed = false;
                break;
            case ButtonType.attack:
                yield return null;
                playerInput.inputAttack = false;
                attackPressed = false;
                break;
            case ButtonType.throwdisc:
                if (playerInput.inputThrowHeld || playerInput.inputThrowIsBlocked)
                {
                    playerInput.inputThrowHeld = false;
                    playerInput.inputThrow = true;
                    yield return null;
                    playerInput.inputThrow = false;
                }
                break;
        }
    }

    private const int MaximumDeferredPaths = 8;
    private const int MaximumDivertTimers = 4;
    private const float retrieveDistanceCheckDuration = 0.4f;
    private readonly uint[] divertDueTicks = new uint[MaximumDivertTimers];
    private BotSeatProfile seatProfile;
    private bool brainResetPending;
    private uint brainTick;
    private bool holdThrowActive;
    private bool holdThrowBeginPending;
    private float holdThrowTimer;
    private float holdThrowDuration;
    private uint holdThrowNextStepTick;
    private bool interestModsActive;
    private uint interestModsDueTick;
    private int divertCount;
    private BotButtonTickLatch dashLatch;
    private BotButtonTickLatch attackLatch;
    private BotPathCompletionQueue<Path> pathQueue;
    private BotPathRequestTicks<Path> pathRequests;
    private PlayerInput playerInput;
    private Player player;
    private bool dashPressed;
    private bool attackPressed;
    private IEnumerator holdThrowDownRoutine;

}
