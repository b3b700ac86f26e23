/*
 * Drives an enemy that spots players, aims and then charges at them, choosing between wandering,
 * idling, attacking and fleeing. Hooks named after each state (Wandering_Enter, Attacking_Update
 * and so on) are driven through fsm. TakeAction notices players and in-flight discs and may start
 * an aim. UpdateBehaviour then steers the aim each frame and fires the charge once the actor's aim
 * timer runs out. ScanPointsOfInterest scores remembered opponents through GetInterestOfVictim and
 * GetInterestOfThreat, and ConsiderChangingState compares those scores. The isAiming flag is
 * shared across these paths: while it is set, player threat scores are zero and remembered players
 * are not forgotten.
 */
using Pathfinding;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChargerAI : EnemyAI
{
    [SerializeField]
    private Vector2 targetDirection;

    [SerializeField]
    private bool isAiming = false;

    /// <summary>
    /// Starts with the easy reaction times and a vision distance of 30; SetDifficulty later
    /// rewrites the reaction times and adds to vision and memory.
    /// </summary>
    public ChargerAI() : base()
    {
        reactionTimes[0] = 0.6f;
        reactionTimes[1] = 0.7f;
        reactionTimes[2] = 0.85f;
        visionDistance = 30f;
        memoryDuration = 2.25f;

        // The attack reach is tied to sight, so IsAimingReasonable accepts targets up to 30 * 1.25
        // = 37.5 units away.
        attackRadius = visionDistance;
    }

    public void OnEnable()
    {
        // Each enable resets the AI and puts it back into Wandering.
        Init();
    }

    public override void Init()
    {
        base.Init();
        fsm.ChangeState(AI.AIState.Wandering);
    }

    protected override void UpdateBehaviour()
    {
        if(isAiming)
        {
            // Being stunned or frozen cancels an aim in progress.
            if(actor.IsStunned || actor.IsFrozen)
            {
                StopAiming();
            }
            else if(actor.aimTimer < actor.aimDuration) //STILL AIMING
            {
                //MAKE UPDATES TO AIM
                //Keeps turning towards player
                if(victimTarget != null && CanISeeTarget(victimTarget) && actor.IsInLineOfSight(victimTarget.transform.position))
                {
                    // The lerp factor grows with difficulty; with difficulty value 2 it is
                    // moveInputSpeed * 0.75 * deltaTime, so the charger turns toward the victim
                    // faster on higher settings.
                    moveDir = Vector2.Lerp(actor.inputMove, (Vector2)(victimTarget.transform.position - transform.position).normalized, moveInputSpeed * 0.25f * (1f + (int)SettingsManager.Instance.botDifficulty) * Time.deltaTime);
                }
                actor.Aim();
            }
            else  //CHARGE
            {
                // The aim always ends here, but the charge only happens when no hazard lies along
                // the aimed direction, so a blocked aim is dropped without attacking.
                StopAiming();
                if(!IsHazardInFront(moveDir.normalized))
                {
                    Attack();
                }
            }
        }

        base.UpdateBehaviour();

        // Ambient interest is reset every frame, before ConsiderChangingState can compare against
        // it.
        ambientInterestLevel = ambientInterestMod;

        for(int i = 0; i < GameManager.Instance.players.Count; i++)
        {
            // Forgetting only runs for remembered players, and only while the charger is neither
            // aiming nor stunned. Failing any one of the three sight checks is enough to start it.
            if(isAiming == false && actor.IsStunned == false && playersInMemory.ContainsKey(GameManager.Instance.players[i]))
            {
                if(CanISeeTarget(GameManager.Instance.players[i]) == false || IsInVisionCone(GameManager.Instance.players[i].transform.position) == false || actor.IsInLineOfSight(GameManager.Instance.players[i].transform.position) == false)
                {
                    ForgetPlayerOverTime(GameManager.Instance.players[i]);
                }
            }

            //if in range and there is something to attack
            if((GameManager.Instance.players[i].transform.position - transform.position).magnitude < actor.physicsColliderRadius * 2.2f)
            {
                if(BestObjectToAttack() == null)
                {
                    break;
                }

                Attack();
                // Resetting actionTimer and returning skips the rest of this update after a
                // close-range attack.
                actionTimer = 0f;
                return;     //skip here
            }
        }
    }

    public void Wandering_Enter()
    {
        targetObject = null;
        SetRandomTargetPos();
        CreatePath();
        SetStateChangeReluctance(1.25f, 1.5f);
    }

    public void Wandering_Update()
    {
        if(GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            if(reachedEndOfPath)
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
                SetRandomTargetPos();
                CreatePath();
            }

            MoveOnPath();
            // Halving the path input makes wandering slower than other movement.
            moveDir *= 0.5f;
        }
    }

    public void Idle_Enter()
    {
        reachedEndOfPath = true;
        targetObject = null;
        FaceRandomDirection();
        SetStateChangeReluctance(1.25f, 3f);
    }

    public void Idle_Update()
    {
        // The charger turns with a small input of 0.1 until it faces within about 26 degrees of
        // targetDirection (dot 0.9). After that it eases its input to zero at three times the
        // normal rate.
        if (Vector2.Dot(transform.up, targetDirection) < 0.9f)
        {
            moveDir = targetDirection * 0.1f;
        }
        else
        {
            moveDir = Vector2.Lerp(actor.inputMove, Vector2.zero, moveInputSpeed * 3f * Time.deltaTime);
        }
    }

    void Attacking_Enter()
    {
        LocateTarget();
        CreatePath();
        SetStateChangeReluctance(1.25f,2f);
        // Uses victimTarget without a null check, so Attacking must only be entered once a victim
        // has been chosen.
        moveDir = (Vector2)(victimTarget.transform.position - transform.position).normalized;
    }

    void Attacking_Update()
    {
        if(GameManager.Instance.gameState != GameManager.GameState.Playing)
        {
            return;
        }

        // Replanning happens either at the end of the path or every scanDelay seconds, so a moving
        // victim is re-tracked even mid-path.
        if(reachedEndOfPath || scanTimer > scanDelay)
        {
            scanTimer = 0f;

            if(victimTarget != null && victimTarget.actorState == Actor.ActorState.Alive)
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
                // A victim hidden in plants makes the charger give up two times out of three.
                if(IsTargetHiddenByPlants(victimTarget) && Chance.PercentageTrue(66f))
                {
                    ChangeToRestState();
                }
                else
                {
                    LocateTarget();
                    CreatePath();
                }
            }
            else
            {
                // With the victim dead or gone, all targets are cleared and the state is
                // re-evaluated from scratch.
                reachedEndOfPath = true;
                victimTarget = null;
                targetObject = null;
                ScanPointsOfInterest();
                ConsiderChangingState();
            }
        }
        MoveOnPath();
    }

    void Fleeing_Enter()
    {
        if(isAiming)
        {
            StopAiming();
        }

        // The old path is dropped so the flee path is planned fresh toward the new target.
        path = null;
        LocateTarget();
        CreatePath();

        SetStateChangeReluctance(3f, 1f);
    }

    void Fleeing_Update()
    {
        if(GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            if(reachedEndOfPath)
            {
                ScanPointsOfInterest();
                ConsiderChangingState();
                LocateTarget();  //In case target is moving
                CreatePath();
            }

            MoveOnPath();
        }
    }

    void Diverting_Enter()
    {
        CreatePath();
        SetStateChangeReluctance(2f,1f);
    }

    void Diverting_Update()
    {
        if(GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            MoveOnPath();

            if(reachedEndOfPath)
            {
                // Diverting is a detour: once its path is finished, the previous state resumes.
                fsm.ChangeState(fsm.LastState);
            }
        }
    }

    protected override void TakeAction()
    {
        base.TakeAction();

        if(actor.IsOnCamera() && actor.IsStunned == false)
        {
            //Any player that gets in range
            for(int i = 0; i < GameManager.Instance.players.Count; i++)
            {
                // Only players not yet remembered are checked. They must be in line of sight and
                // either in the vision cone or in personal space.
                if((playersInMemory.ContainsKey(GameManager.Instance.players[i]) == false) && actor.actorState == Actor.ActorState.Alive && actor.IsInLineOfSight(GameManager.Instance.players[i].transform.position))
                {
                    if(IsInVisionCone(GameManager.Instance.players[i].transform.position) || IsInPersonalSpace(GameManager.Instance.players[i].transform.position))
                    {
                        BecomeAwareOfPlayer(GameManager.Instance.players[i]);
                    }
                }
            }

            //Any disc that gets in range
            for(int i=0;i<GameManager.Instance.activeDiscs.Count;i++)
            {
                // A thrown disc that is still live reveals its owner. Dropped or squished discs
                // and discs without an owner are ignored, and so is an owner who is dead or
                // already remembered.
                if(GameManager.Instance.activeDiscs[i].movement != Projectile.Movement.Dropped && GameManager.Instance.activeDiscs[i].movement != Projectile.Movement.Squished &&  GameManager.Instance.activeDiscs[i].DiscOwner != null && (playersInMemory.ContainsKey(GameManager.Instance.activeDiscs[i].DiscOwner) == false) && GameManager.Instance.activeDiscs[i].DiscOwner.actorState == Actor.ActorState.Alive && actor.IsInLineOfSight(GameManager.Instance.activeDiscs[i].transform.position))
                {
                    if(IsInVisionCone(GameManager.Instance.activeDiscs[i].transform.position) || IsInPersonalSpace(GameManager.Instance.activeDiscs[i].transform.position))
                    {
                        BecomeAwareOfPlayer(GameManager.Instance.activeDiscs[i].DiscOwner);
                    }
                }
            }
        }

        if((int)SettingsManager.Instance.botDifficulty >= 1 || !Chance.PercentageTrue(25f)) //75% chance on easy VS 100% chance on medium
        {
            //Defrost on medium
            if(actor.IsFrozen && (int)SettingsManager.Instance.botDifficulty > 0 && Chance.PercentageTrue(66f))
            {
                // Above the lowest difficulty, a frozen charger dashes two times in three.
                actor.Dash();
            }

            //Charge at target on sight
            GameObject target = BestObjectToAttack();
            // Aiming only starts on a 90% roll, and only when the target is within reach, visible
            // and not behind a hazard.
            if(target != null && Chance.PercentageTrue(90f) && IsAimingReasonable(target))
            {
                //aim at the target
                moveDir = (Vector2)(target.transform.position - transform.position).normalized;
                StartAiming();
            }
        }
    }

    protected override void Attack()
    {
		base.Attack();
        actor.Attack();
    }

    protected void StartAiming()
    {
        // Aiming is refused with no attacks left or when the actor is off camera, although moveDir
        // has already been turned toward the target.
        if(actor.attacksLeft > 0 && actor.IsOnCamera())
        {
            isAiming = true;
        }
    }

    protected void StopAiming()
    {
        // Both the AI flag and the actor's own aim are cleared together, so the two don't
        // disagree.
        isAiming = false;
        actor.StopAiming();
    }

    protected override void OnPathComplete(Path p) {
        base.OnPathComplete(p);
        if(!p.error && GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            // An Idle charger treats any new path as already finished, so it doesn't walk it.
            if(fsm.State == AI.AIState.Idle)
            {
                reachedEndOfPath = true;
            }

            // If the target can't be reached, the charger falls back to Wandering, except while
            // fleeing.
            if(fsm.State != AI.AIState.Fleeing && IsTargetPathable() == false)
            {
                fsm.ChangeState(AI.AIState.Wandering);
            }
        }
    }

    private void FaceRandomDirection()
    {
        targetDirection = Random.insideUnitCircle.normalized;
    }

    protected override void ScanPointsOfInterest()
    {
        base.ScanPointsOfInterest();

        foreach(KeyValuePair<Player, float> pair in playersInMemory)
        {
            // Each living opponent in memory is scored both as a victim and as a threat; the
            // charger itself is skipped.
            if(pair.Key != actor && pair.Key.actorState == Actor.ActorState.Alive &&  GameManager.Instance.AreOpponents(pair.Key, actor))
            {
                ScanAsVictim(pair.Key);
                ScanAsThreat(pair.Key.gameObject, AI.ThreatType.Player);
            }
        }
    }

    protected override float GetInterestOfThreat(GameObject threat, AI.ThreatType threatType)
    {
        switch(threatType)
        {
            case AI.ThreatType.Player:
                if(isAiming)
                {
                    return 0f;
                }

                if(actor.IsInLineOfSight(threat.transform.position) == false)
                {
                    return 0f;
                }

                Player threatPlayer = threat.GetComponent<Player>();

                //Player out of memory
                if(CanISeeTarget(threatPlayer) == false)
                {
                    return 0f;
                }

                if(threatPlayer.IsDisarmed || threatPlayer.IsFrozen)
                {
                    return 0f;
                }

                // The dot product lies between -1 and 1, so attitude ranges only from 0.4 (threat
                // straight ahead) to 0.5 (threat directly behind).
                float attitude = -Vector2.Dot((threat.transform.position - transform.position).normalized, transform.up) * 0.05f + 0.45f; //heavily biased towards instant situation

                // The threat counts double when it is aiming and facing roughly toward the
                // charger, within about 75 degrees (dot above 0.25).
                float aimFactor = threatPlayer.IsAiming && Vector2.Dot(threat.transform.up, (transform.position - threat.transform.position).normalized) > 0.25f ? 2f:1f;

                // This reaches zero at half the level box diagonal. For example, with a diagonal
                // of 40, a player 10 away gives 1 - 10/40*2 = 0.5.
                float distanceFactor = Mathf.Max(1f - Vector2.Distance(transform.position, threat.transform.position) / Singleton<LevelManager>.Instance.level.box.size.magnitude * 2f, 0f);

                //player in own space
                if((threatPlayer.transform.position - transform.position).magnitude <= actor.physicsColliderRadius * 4f)
                {
                    return 4f * nervousMod; //no stateChangeReluctance to help it escape
                }

                return attitude * distanceFactor * nervousMod * aimFactor;

            case AI.ThreatType.Explosive:
                //Extra danger for close obstacles
                if(actor.IsInLineOfSight(threat.transform.position) && Vector2.Distance(transform.position, threat.transform.position) < 17f)
                {
                    // A visible explosive within 17 units scores 6, enough to outweigh most other
                    // interests.
                    return 6f * nervousMod;
                }

                //Very bold about unseen obstacles
                return 1f * nervousMod;
                
            case AI.ThreatType.Fire:
                float flameDistanceFactor = Mathf.Max(1f - Vector2.Distance(transform.position, threat.transform.position) / Singleton<LevelManager>.Instance.level.box.size.magnitude * 2f, 0f);

                // Fire farther than a quarter of the level diagonal is ignored.
                if(flameDistanceFactor < 0.5f)
                {
                    return 0f;
                }

                // Fire straight ahead gives 0 and fire directly behind gives 1.
                float flameAttitude = -Vector2.Dot((threat.transform.position - transform.position).normalized, transform.up) * 0.5f + 0.5f; //slight bias towards instant situation

                return flameAttitude * flameDistanceFactor * nervousMod; //slighty more fearful with singular instances of fire (not so many extras from the same position)

            default:
                return 0f;
        }
    }

    protected override float GetInterestOfVictim(Player otherPlayer)
    {
        // A victim ahead gives 1 (1.2 capped), and one directly behind gives 0.8, so facing
        // matters only slightly.
        float targetAngleFactor = Mathf.Min(Vector2.Dot((otherPlayer.transform.position - transform.position).normalized, transform.up) * 0.2f + 1f, 1f);

        float inSightFactor = actor.IsInLineOfSight(otherPlayer.transform.position) ? 1.5f : 1f;

        // A player who is remembered but no longer seen keeps a quarter of the interest.
        float memoryFactor = (CanISeeTarget(otherPlayer)) ? 1f : 0.25f;

        // Falls off linearly with distance. A victim half the level diagonal away gives 1.5 - 0.5
        // = 1.0, and anything beyond 1.5 diagonals gives 0.
        float distanceFactor = Mathf.Min(Mathf.Max(1.5f - Vector2.Distance(transform.position, otherPlayer.transform.position)/ Singleton<LevelManager>.Instance.level.box.size.magnitude, 0f), 2f);

        return targetAngleFactor * inSightFactor * distanceFactor * aggressionMod * memoryFactor;
    }

    protected override void ConsiderChangingState()
    {
        //Fear overrides
        //uncommitted threats are not prioritized over other necessities
        if(bestThreatSoFar > bestDesireSoFar && bestThreatSoFar > bestVictimSoFar && bestThreatSoFar > ambientInterestLevel && bestThreatSoFar > stateChangeReluctance)
        {
            // Fear must strictly beat every other score and the current reluctance. When already
            // fleeing, the threat target changes only one time in three.
            if(fsm.State != AI.AIState.Fleeing || Chance.PercentageTrue(33f))   //have some persistence when fleeing
            {
                targetObject = threatTarget;
            }
            fsm.ChangeState(AI.AIState.Fleeing);
        }
        else
        {
            // This has no else, so a rest change made here can still be overridden by the switch
            // to Attacking below in the same call.
            if(playersInMemory.Count == 0 && reachedEndOfPath)  //Rests when no player is remembered
            {
                ChangeToRestState();
            }

            //Some interest in current target
            if(bestVictimSoFar > bestDesireSoFar && bestVictimSoFar > bestThreatSoFar && bestVictimSoFar > ambientInterestLevel && bestVictimSoFar > stateChangeReluctance)
            {
                // Dereferences victimTarget, which the victim score being highest implies has been
                // set. A victim hidden in plants is approached through the nearby plant instead.
                targetObject = victimTarget.gameObject;
                if(IsTargetHiddenByPlants(victimTarget))
                {
                    targetObject = NearbyPlant(victimTarget.transform.position);
                }
                fsm.ChangeState(AI.AIState.Attacking);
            }   //Low benefits in not idling
            else if(ambientInterestLevel > stateChangeReluctance)
            {
                ChangeToRestState();
            }
        }
    }

    protected override void BecomeAwareOfPlayer(Player player)
    {
        // The fivefold boost only lasts for this one evaluation; dividing afterwards restores the
        // normal aggression before the base class records the player.
        aggressionMod *= 5f; //Higher probability for Charger to accept the challenge of new player sighted
        ConsiderChangingState();
        aggressionMod /= 5f;

        base.BecomeAwareOfPlayer(player);
    }

    protected override void LocateTarget()
    {
        // At the end of a path with the target out of sight, half the time the charger
        // re-evaluates its state instead of locating the target again.
        if(reachedEndOfPath && targetObject != null && actor.IsInLineOfSight(targetObject.transform.position) == false && Chance.PercentageTrue(50f))
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
            return;
        }

        base.LocateTarget();
    }

    bool ChangeToRestState()
    {
        // A question-mark particle is shown only when giving up an attack while free to act, and
        // only if the actor is an Enemy.
        if(fsm.State == AI.AIState.Attacking && actor.IsStunned == false && actor.IsAiming == false && actor.IsAttacking == false)
        {
            Enemy enemy = actor as Enemy;
            if(enemy != null)
            {
                enemy.questionPFX.Emit(1);
            }
        }

        // Resting picks Wandering one time in three and Idle otherwise. A charger already idle
        // turns to a new random facing half the time.
        if(Chance.PercentageTrue(33f))   //rest
        {
            fsm.ChangeState(AI.AIState.Wandering);
        }
        else    //idle
        {
            if(fsm.State == AI.AIState.Idle && Chance.PercentageTrue(50f))     //Chance to look around when already idle
            {
                FaceRandomDirection();
            }
            fsm.ChangeState(AI.AIState.Idle);
        }
        // Always returns true.
        return true;
    }

    bool IsAimingReasonable(GameObject targetObject)
    {
        if((targetObject.transform.position - transform.position).magnitude < attackRadius * 1.25f && actor.IsInLineOfSight(targetObject.transform.position))
        {
            if(IsHazardInFront((targetObject.transform.position - transform.position).normalized) == false)
            {
                return true;
            }
        }
        return false;
    }

    bool IsHazardInFront(Vector2 direction)
    {
        // Only one point is probed, a quarter of the attack distance ahead. With an attack
        // distance of 8 that point is 2 units in front.
        if(actor.IsPositionTouchingHazard((Vector2)transform.position + (direction.normalized * actor.attackDistance * 0.25f)))
        {
            return true;
        }
        return false;
    }

    protected override void SetDifficulty()
    {
        // Any difficulty value not listed leaves the reaction times unchanged.
        switch(SettingsManager.Instance.botDifficulty)
        {
            case SettingsManager.BotDifficulty.easy:
                reactionTimes[0] = 0.6f;
                reactionTimes[1] = 0.7f;
                reactionTimes[2] = 0.85f;
                break;
            case SettingsManager.BotDifficulty.medium:
                reactionTimes[0] = 0.41f;
                reactionTimes[1] = 0.52f;
                reactionTimes[2] = 0.63f;
                break;
            case SettingsManager.BotDifficulty.hard:
                reactionTimes[0] = 0.1f;
                reactionTimes[1] = 0.25f;
                reactionTimes[2] = 0.35f;
                break;
            case SettingsManager.BotDifficulty.impossible:
                reactionTimes[0] = 0.07f;
                reactionTimes[1] = 0.13f;
                reactionTimes[2] = 0.2f;
                break;
        }

        // These add to the current values instead of setting them. With difficulty value 2, memory
        // grows by 1 second and vision by 10 units.
        memoryDuration += (int)SettingsManager.Instance.botDifficulty * 0.5f;
        visionDistance += (int)SettingsManager.Instance.botDifficulty * 5f;
    }
}
