/*
 * Drives a bot's movement and decisions: a state machine picks a behaviour, an A* seeker builds
 * paths toward targetPosition, and a per-frame brain loop scans threats, reconsiders state, takes
 * actions and steers along the path. Each brain frame advances timers; scans and actions fire when
 * their timers pass randomized reaction delays. CreatePath requests a path shaped by the current
 * state; OnPathComplete stores it; MoveOnPath walks its waypoints and writes moveDir. Waypoints on
 * a moving floor's graph are stored in that floor's local space and converted back to world space
 * when read. Scoring, state choice and actions are virtual hooks that return nothing here and are
 * meant to be overridden.
 */
using UnityEngine;
using MonsterLove.StateMachine;
using Pathfinding;
using DG.Tweening;
using SOLVEDEX.Net.Skeleton;


//This enemymovement script is incharge of the movement of the enemy using a behaviour state machine and a pathfinding system.

public class AI : MonoBehaviour
{
    public enum AIState { Wandering, Collecting, Attacking, Fleeing, Diverting, Retrieving, FlickingSwitch, Idle, Dead, Seeking }
    public enum InterestType { None, Desirable, Victim, Threat, Diversion }
    public enum DesirableType { Powerup, DroppedDisc, DeadTeammate }
    public enum ThreatType { Player, Explosive, Fire }

    private bool seatLevelApplied;
    private SettingsManager.BotDifficulty seatLevel;

    /// <summary>
    /// A difficulty set through SetSeatLevel overrides the global bot difficulty from
    /// SettingsManager; until it is set, the global value is used.
    /// </summary>
    protected SettingsManager.BotDifficulty BotLevel
    {
        get { return seatLevelApplied ? seatLevel : Singleton<SettingsManager>.Instance.botDifficulty; }
    }

    public bool HasSeatLevel { get { return seatLevelApplied; } }
    public SettingsManager.BotDifficulty SeatLevel { get { return BotLevel; } }
    public void SetSeatLevel(SettingsManager.BotDifficulty level) { seatLevel = level; seatLevelApplied = true; }

    protected BotPrivateRandom brainRandom;
    protected bool brainOnServerTick;
    protected bool brainTickInProgress;
    private BotPrivateRandom fleeRandom;

    public bool HasPrivateBrainRandom { get { return brainRandom != null; } }
    public bool BrainOnServerTick { get { return brainOnServerTick; } }
    /// <summary>
    /// Uses the bot's private random stream when one exists, otherwise Unity's shared Random, so
    /// seeded bots draw repeatable sequences; the int form excludes maximumExclusive.
    /// </summary>
    protected int BrainRange(int minimumInclusive, int maximumExclusive) { return brainRandom == null ? Random.Range(minimumInclusive, maximumExclusive) : brainRandom.Range(minimumInclusive, maximumExclusive); }
    protected float BrainRange(float minimumInclusive, float maximumInclusive) { return brainRandom == null ? Random.Range(minimumInclusive, maximumInclusive) : brainRandom.Range(minimumInclusive, maximumInclusive); }
    protected bool BrainChance(float probability) { return brainRandom == null ? Chance.PercentageTrue(probability) : brainRandom.PercentageTrue(probability); }
    /// <summary>
    /// When brainOnServerTick is set, Update does nothing and RunBrainFrame must be driven by
    /// another caller at the fixed step, so every timer advances by fixedDeltaTime instead of the
    /// frame time.
    /// </summary>
    protected float BrainDeltaTime { get { return brainOnServerTick ? Time.fixedDeltaTime : Time.deltaTime; } }
    protected virtual void OnPathRequested(Path requested) {}
    /// <summary>
    /// Without a private random stream this builds an ordinary flee path; otherwise it uses a
    /// separate stream seeded from the brain seed, rebuilt whenever the brain seed changes, so flee
    /// path draws never consume values from brainRandom.
    /// </summary>
    protected FleePath ConstructFleePath(Vector3 start, Vector3 avoid, int searchLength)
    {
        if (brainRandom == null) return FleePath.Construct(start, avoid, searchLength, OnPathComplete);
        if (fleeRandom == null || fleeRandom.Seed != brainRandom.Seed) fleeRandom = new BotPrivateRandom(brainRandom.Seed, 5UL);
        return PersonaFleePath.Construct(start, avoid, searchLength, OnPathComplete, fleeRandom.NextSystemRandomSeed());
    }


    [SerializeField]
    protected string reasonForLastDash;

    protected Actor actor;

    protected StateMachine<AIState> fsm;

    /// <summary>
    /// Counts up only through stateChangeReluctanceCooldown; once the cooldown reaches zero, each
    /// brain frame resets this to stateChangeReluctanceDefault.
    /// </summary>
    public float stateChangeReluctance; //how long after getting hit while fleeing or colliding while wandering does the bot stop considering other states
    public float stateChangeReluctanceCooldown;
    public float stateChangeReluctanceDefault = 0.7f;

    /// <summary>
    /// Set by OnPathComplete when the current path lies on a moving floor's graph; waypoint reads
    /// use it to turn floor-local points into world points.
    /// </summary>
    protected MovingFloor currentGraphMovingFloor;

    protected Seeker seeker;
    protected SimpleSmoothModifier smoothModifier;
    protected PathEdgeModifier pathEdgeModifier;
    public GameObject targetObject;
    public Vector3 targetPosition = Vector3.zero;
    public Path path; //The calculated path
    public int currentWaypoint;
    public float pathLength;
    public bool reachedEndOfPath;
    public bool recalculatingPath;
    /// <summary>
    /// Set while the actor dashes, so a fresh path is requested on the first brain frame after the
    /// dash ends.
    /// </summary>
    protected bool createPathAfterDash = false;

    /// <summary>
    /// Fixed buffer for plant overlap queries; at most eight nearby plants are seen per query.
    /// </summary>
    protected Collider2D[] nearbyPlants = new Collider2D[8];

    protected RaycastHit2D raycastHit;

    /// <summary>
    /// Written into the seeker's penalty for tag 1, making nodes with that tag costly to route
    /// through.
    /// </summary>
    protected int outOfBoundsReluctance = 4000;
    protected float nextWaypointDistance = 1.5f;
    protected float currentWaypointTooFarDistance = 3;
    protected float divertingDistance= 3; //the path diverting considers obstacles and missiles ahead. this determines how far ahead to consider.

    [SerializeField]
    protected float scanTimer;
    [SerializeField]
    protected float actionTimer;
    protected float inputTimer;
    protected float createPathTimer;
    /// <summary>
    /// Shared by all bots; about 1/60 s, so one bot requests at most roughly one path per 60 Hz
    /// frame.
    /// </summary>
    protected static float createPathDelay = 0.01666f;

    protected int fleeDistance = 15000;
    protected int fleeSpread = 1000;
    protected float fleeAimStrength = 0.75f;

    [SerializeField]
    protected Vector2 moveDir = Vector2.zero;
    protected float moveInputSpeed = 20;

    /// <summary>
    /// Candidate delays in seconds; scans and actions each pick one at random after firing.
    /// </summary>
    protected float[] reactionTimes = { .10f, .20f, .30f };

    protected float scanDelay = 0.3f;

    [SerializeField]
    protected float actionDelay = 0.2f;
    protected float inputDelay = 0.15f;

    public GameObject desireTarget;
    public Player victimTarget;
    public GameObject threatTarget;
    protected float interestLevel;
    public float ambientInterestLevel;
    public float ambientInterestMod = 1;
    public float bestDesireSoFar;
    public float bestVictimSoFar;
    public float bestThreatSoFar;
    public float totalDesireLevel;
    public float totalVictimLevel;
    public float totalThreatLevel;
    public float aggressionMod = 1;
    public float nervousMod = 1;
    public float greedyMod = 1;

    protected float attackRadius = 5;
    protected float throwRadius = 34;
    protected float throwRadiusAimed = 41;
    protected float blockRadiusDiscs = 10;
    protected float blockRadiusPlayers = 2;
    protected float throwMinDotProduct = .85f;

    protected float dashDistance;

    public string printState;

    protected virtual void Awake()
    {
        actor = GetComponent<Actor>();
        // The machine starts in Dead, so no state behaviour runs until a subclass changes state.
        fsm = StateMachine<AIState>.Initialize(this, AIState.Dead);
        dashDistance = actor.dashDistance;
    }

    public virtual void InitPathSettings()
    {
        // Path components are added only once per object; later calls only reapply the smoothing
        // settings.
        if (seeker == null)
        {
            seeker = gameObject.AddComponent<Seeker>();
            smoothModifier = gameObject.AddComponent<SimpleSmoothModifier>();
            pathEdgeModifier = gameObject.AddComponent<PathEdgeModifier>();

            seeker.tagPenalties[1] = outOfBoundsReluctance;
        }

        smoothModifier.maxSegmentLength = 1;
        smoothModifier.strength = 0.5f;
        smoothModifier.iterations = 1;
    }

    /// <summary>
    /// Removes the components InitPathSettings added and nulls the references, so the next
    /// InitPathSettings adds fresh ones.
    /// </summary>
    public void DestroyPathComponentsForSeatReturn()
    {
        if (pathEdgeModifier != null) Destroy(pathEdgeModifier);
        if (smoothModifier != null) Destroy(smoothModifier);
        if (seeker != null) Destroy(seeker);
        pathEdgeModifier = null;
        smoothModifier = null;
        seeker = null;
    }

    /// <summary>
    /// Clears the old path, movement and every target before requesting a path to the current
    /// targetPosition, then applies difficulty.
    /// </summary>
    public virtual void Init()
    {
        StopAllCoroutines();
        DestroyPath();
        moveDir = Vector2.zero;
        threatTarget = null;
        victimTarget = null;
        desireTarget = null;
        targetObject = null;
        CreatePath();
        SetDifficulty();
    }

    protected virtual void SetDifficulty()
    {
    }

    protected virtual void Update()
    {
        if (brainOnServerTick) return;
        RunBrainFrame();
    }

    protected void RunBrainFrame()
    {
        // The brain runs only while the game is Playing and the actor is alive; a dead actor
        // during play loses its path and moves the machine to Dead, and outside play nothing
        // happens.
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && actor.actorState != Actor.ActorState.Dead)
        {
            UpdateBehaviour();
        }
        else if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            path = null;
            fsm.ChangeState(AIState.Dead);
        }
    }

    protected virtual void UpdateBehaviour()
    {
        // Scanning is skipped while Attacking so the attack target is not replaced mid-attack.
        if (scanTimer > scanDelay && fsm.State != AIState.Attacking)
        {
            ScanPointsOfInterest();
            ConsiderChangingState();
            scanTimer = 0;
            // With reaction times of 0.1 to 0.3 s, a level value of 2 or more triples the delay to
            // 0.3 to 0.9 s between scans.
            scanDelay = GetRandomReactionTime();

            if ((int)BotLevel >= 2)
                scanDelay *= 3;
        }
        scanTimer += BrainDeltaTime;
        actionTimer += BrainDeltaTime; 
        createPathTimer += BrainDeltaTime;

        // The input timer stops growing once it passes inputDelay, so it never grows past
        // inputDelay plus one frame step.
        if (inputTimer <= inputDelay)
        {
            inputTimer += BrainDeltaTime;
        }

        if(stateChangeReluctanceCooldown > 0)
        {
            stateChangeReluctanceCooldown -= BrainDeltaTime;
        }
        else
        {
            stateChangeReluctance = stateChangeReluctanceDefault;
        }

        // Paths are not rebuilt mid-dash; the flag defers one CreatePath until the dash finishes.
        if (actor.IsDashing)
        {
            createPathAfterDash = true;
        }
        else if(createPathAfterDash)
        {
            CreatePath();
            createPathAfterDash = false;
        }

        if (actionTimer > actionDelay)
        {
            actionTimer = 0;
            actionDelay = GetRandomReactionTime();           
            TakeAction();
        }
    }    

    protected virtual float GetRandomReactionTime()
    {
        // Picks one of reactionTimes with equal odds; the int range excludes the array length.
        return reactionTimes[BrainRange(0, reactionTimes.Length)];
    }

    public void OnEnterMovingFloor(MovingFloor movingFloor)
    {

    }

    public void OnExitMovingFloor()
    {

    }

    /// <summary>
    /// Counts a destroyed or deactivated object as gone; activeSelf ignores whether its parents are
    /// active.
    /// </summary>
    protected bool IsObjectStillThere(GameObject target)
    {
        if (target == null)
            return false;

        if (target.activeSelf == false)
            return false;

        return true;
    }

    /// <summary>
    /// A live target refreshes targetPosition; a lost one resets reluctance to default before
    /// rescanning so the bot can pick a new state right away.
    /// </summary>
    protected virtual void LocateTarget()
    {
        if (IsObjectStillThere(targetObject))
        {
            targetPosition = targetObject.transform.position;
            return;
        }

        stateChangeReluctance = stateChangeReluctanceDefault;
        ScanPointsOfInterest();
        ConsiderChangingState();
    }

    public virtual void CreatePath()
    {
        // Requests are dropped outside play and when the previous one was less than
        // createPathDelay ago; the timer only resets when a request gets past this check.
        if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing || createPathTimer < createPathDelay)
            return;

        createPathTimer = 0;

        // Within 1.5 units of the target no path is built: a bot flicking a still-active switch
        // turns to it and attacks it, a collecting bot switches to Diverting, and the path is
        // marked finished.
        if (Vector3.Distance(transform.position, targetPosition) < nextWaypointDistance)
        {
            if(fsm.State == AIState.FlickingSwitch && IsObjectStillThere(targetObject) && targetObject.GetComponent<Switch>().isActive)
            {
                actor.RotateSnapTo((targetObject.transform.position - transform.position).normalized);
                Attack();
            }
            else if(fsm.State == AIState.Collecting)
            {
                fsm.ChangeState(AIState.Diverting);
            }
            reachedEndOfPath = true;
            return;
        }

        Path p = null;
        Vector3 startPosition = transform.position;
        Vector3 targetPos = targetPosition;

        // A graph mask of 1 is used as the main graph; any other mask is matched to a moving floor
        // and both endpoints are converted into that floor's local space before the search.
        seeker.graphMask = Singleton<LevelManager>.Instance.GetBestGraphForTarget(transform.position, targetPosition);
        if(seeker.graphMask != 1)
        {
            for (int i = 0; i < Singleton<LevelManager>.Instance.level.allMovingFloors.Length; i++)
            {
                if (Singleton<LevelManager>.Instance.level.allMovingFloors[i].graphMask == seeker.graphMask)
                {
                    startPosition = Singleton<LevelManager>.Instance.level.allMovingFloors[i].GetInverseTransformPoint(startPosition);
                    targetPos = Singleton<LevelManager>.Instance.level.allMovingFloors[i].GetInverseTransformPoint(targetPos);

                    break;
                }
            }
        }

        // Idle and Dead request no path; fleeing builds a random flee path steered away from
        // targetPos, every other listed state a direct A to B path.
        switch (fsm.State)
        {
            case AIState.Idle:
                //do not pathfind while idle
                break;

            case AIState.Wandering:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;

            case AIState.Collecting:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;

            case AIState.Attacking:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;

            case AIState.Fleeing:
                p = ConstructFleePath(startPosition, targetPos, fleeDistance);
                ((RandomPath)p).aimStrength = fleeAimStrength;
                ((RandomPath)p).spread = fleeSpread;
                break;

            case AIState.Diverting:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;

            case AIState.Seeking:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;

            case AIState.FlickingSwitch:
                p = ABPath.Construct(startPosition, targetPos, OnPathComplete);
                break;
        }

        if (p != null)
        {
            OnPathRequested(p);
            seeker.StartPath(p);

            recalculatingPath = true;
            reachedEndOfPath = false;
        }

    }

    /// <summary>
    /// A failed search keeps the previous path; the moving floor is looked up afresh from whichever
    /// path is held, and if several floors share the mask the last one wins.
    /// </summary>
    protected virtual void OnPathComplete(Path p)
    {
        recalculatingPath = false;

        if (!p.error)
        {
            path = p;
            currentWaypoint = 0;
            
            pathLength = path.GetTotalLength();
        }

        currentGraphMovingFloor = null;

        if (path == null || path.nnConstraint.graphMask == 1)            
            return;

        for (int i = 0; i < Singleton<LevelManager>.Instance.level.allMovingFloors.Length; i++)
        {
            if (Singleton<LevelManager>.Instance.level.allMovingFloors[i].graphMask == path.nnConstraint.graphMask)
            {
                currentGraphMovingFloor = Singleton<LevelManager>.Instance.level.allMovingFloors[i];
            }
        }
    }

    /// <summary>
    /// A grid node missing a link to any of its eight neighbours counts as an edge node.
    /// </summary>
    bool IsGraphNodeOnEdge(GridNode node)
    {
        if(node.HasConnectionsToAllEightNeighbours)
            return false;

        return true;
    }

    /// <summary>
    /// A path counts as reaching the target only if its final waypoint lies within 2 units of
    /// targetPosition.
    /// </summary>
    protected bool IsTargetPathable()
    {
        if (path == null)
            return false;

        if ((GetFinalWaypointPosition() - targetPosition).magnitude > 2)
            return false;

        return true;
    }

    protected void DestroyPath()
    {
        reachedEndOfPath = true;
        path = null;
    }

    /// <summary>
    /// A null or one-node path counts as walkable; index 0 is skipped because that is the node the
    /// bot starts on.
    /// </summary>
    public bool IsPathOnWalkableNodes()
    {
        if (path == null)
            return true;

        //if path contains a node that isnt walkable, return false
        if (path.path.Count < 2)
            return true;

        for (int i = 1; i < path.path.Count; i++)
        {
            if(path.path[i].Walkable == false)
            {
                return false;
            }
        }

        return true;
    }

    protected virtual void MoveOnPath(PathEndDelegate OnEndReached = null)
    {
        // While aiming, moveDir is left untouched so the aim is not disturbed by path steering.
        if (actor.IsAiming)
        {
            return;
        }

        // moveDir first decays toward zero; at 0.02 s steps the blend factor is 0.8, or 0.4 while
        // fleeing, so fleeing bots keep momentum longer before steering below redirects them.
        if (fsm.State != AIState.Fleeing)
        {
            moveDir = Vector2.Lerp(actor.inputMove, Vector2.zero, moveInputSpeed * 2 * BrainDeltaTime);
        }
        else
        {
            moveDir = Vector2.Lerp(actor.inputMove, Vector2.zero, moveInputSpeed * 1 * BrainDeltaTime);
        }

        if (path == null)
        {
            // With no path and no pending request the bot counts as arrived; during a pending
            // request it stays unfinished.
            if (!recalculatingPath)
                reachedEndOfPath = true;

            return;
        }

        // Skips every waypoint already within reach, so a bot placed far along the path does not
        // turn back for passed points.
        while (currentWaypoint < path.vectorPath.Count && IsPositionCloseToCurrentWaypoint())
        {
            currentWaypoint++;
            // When the final waypoint lies on a hazard, a parented bot that passes BrainChance(25)
            // switches to Idle; otherwise the waypoint is skipped and the path treated as
            // finished.
            if(currentWaypoint == path.vectorPath.Count - 1 && Singleton<LevelManager>.Instance.IsPointOnHazard(GetCurrentWaypointPosition()))
            {
                if(BrainChance(25) && transform.parent != null)
                    fsm.ChangeState(AIState.Idle);
                else
                    currentWaypoint = path.vectorPath.Count;
            }
        }

        if (currentWaypoint >= path.vectorPath.Count)
        {
            //We reached the end of the path
            path = null;
            reachedEndOfPath = true;
            moveDir = Vector2.zero;

            if (OnEndReached != null)
            {
                OnEndReached();
            }
            else if(actor.IsDashing == false && actor.IsPositionTouchingHazard(transform.position + transform.up) && (targetPosition - transform.position).magnitude > 5)
            {
                if (Dash(transform.up, true, true, false, true))
                {
                    reasonForLastDash = "AI.cs:395 - dashed because target is on other side of obstacle";
                }
            }
        }
        else
        {
            PushControllerTowardsNextWaypoint();

            AvoidOtherActors();
            AvoidFire();
        }
    }

    /// <summary>
    /// On a wet floor the reach distance doubles to 3 units, presumably since the bot slides past
    /// points it would otherwise overshoot.
    /// </summary>
    protected bool IsPositionCloseToCurrentWaypoint()
    {
        float distance = nextWaypointDistance;

        if (actor.IsOnWetFloor)
            distance *= 2;

        return (Vector3.Distance(transform.position, GetCurrentWaypointPosition()) < distance);
    }

    protected bool IsPositionTooFarFromCurrentWaypoint()
    {
        return (Vector3.Distance(transform.position, GetCurrentWaypointPosition()) > currentWaypointTooFarDistance);
    }

    /// <summary>
    /// Waypoints on a moving floor are stored in its local space, so this maps them back into world
    /// space using the floor's current transform.
    /// </summary>
    protected Vector3 GetCurrentWaypointPosition()
    {
        if(currentGraphMovingFloor != null)
        {
            return currentGraphMovingFloor.GetTransformPoint(path.vectorPath[currentWaypoint]);
        }

        return path.vectorPath[currentWaypoint];
    }

    protected Vector3 GetFinalWaypointPosition()
    {
        Vector3 vec = path.vectorPath[path.vectorPath.Count - 1];
        if (currentGraphMovingFloor != null)
        {
            vec = currentGraphMovingFloor.GetTransformPoint(vec);
        }

        return vec;
    }

    protected virtual void PushControllerTowardsNextWaypoint()
    {
        // Blends the current input toward the unit direction of the current waypoint; at 20 times
        // a 0.02 s step the factor is 0.4.
        moveDir = Vector2.Lerp(actor.inputMove, ((Vector2)(GetCurrentWaypointPosition() - transform.position)).normalized, moveInputSpeed * BrainDeltaTime);
    }

    protected void AvoidOtherActors()
    {
        // Dashing bots skip avoidance so a dash is not cut short by diverting.
        if (!actor.IsDashing)
        {
            DivertAroundObjectsOnLayer(actor.playerLayer);            
        }
    }

    protected void AvoidFire()
    {
        if (!actor.IsDashing && !actor.IsInvulnerable)
        {
            // Checks a point 3 units in front of the bot, in its local up direction, for fire.
            Vector2 point = transform.TransformPoint(new Vector2(0, 3));

            CellManager.CellType cellType = CellManager.CellType.Fire;
            if (Singleton<CellManager>.Instance.IsPositionTouchingCellType(point, cellType))
            {
                DivertPath(point);
            }
        }
    }

    protected void DivertAroundObjectsOnLayer(LayerMask layer)
    {
        // Casts up to divertingDistance along the current move direction; a hit is only diverted
        // around if the actor has line of sight to it.
        raycastHit = Physics2D.Raycast(transform.position, moveDir.normalized, divertingDistance, layer);

        if (raycastHit && actor.IsInLineOfSight(raycastHit.point))
        {
            DivertPath(raycastHit.point);
        }
    }

    protected void DivertPath(Vector3 avoidPosition)
    {
        // A fresh diversion turns the obstacle point 40 to 70 degrees around the bot, toward the
        // side the cross product's sign picks, then pushes it 3 to 6 units farther out; if the
        // previous state was already Diverting, the bot reconsiders its state instead of chaining
        // diversions.
        if (fsm.LastState != AIState.Diverting)
        {
            Vector3 crossProd = Vector3.Cross(transform.up, avoidPosition - transform.position);
            float angle = BrainRange(40f, 70f);
            targetPosition = avoidPosition.RotatePointAroundPivot(transform.position, new Vector3(0, 0, crossProd.z < 0 ? -angle : angle));
            targetPosition += (targetPosition - transform.position).normalized * BrainRange(3f, 6f);
            fsm.ChangeState(AIState.Diverting);
        }
        else
        {
            ConsiderChangingState();
        }
    }

    protected virtual void SetRandomTargetPos()
    {
        // Tries three random points inset 2 units inside the level boundary, rotated with the
        // level, and keeps the one most in line with the bot's facing; starting at -1 means a
        // point exactly behind the bot is never chosen.
        float closestSoFar = -1;
        for (int i = 0; i < 3; i++)
        {
            Vector2 random = new Vector2(BrainRange(-Singleton<LevelManager>.Instance.levelBoundary.size.x * .5f + 2, Singleton<LevelManager>.Instance.levelBoundary.size.x * .5f - 2), BrainRange(-Singleton<LevelManager>.Instance.levelBoundary.size.y * .5f + 2, Singleton<LevelManager>.Instance.levelBoundary.size.y * .5f - 2));
            random = ((Vector3)random).RotatePointAroundPivot(Vector3.zero, Singleton<LevelManager>.Instance.level.transform.eulerAngles);
            float dot = Vector2.Dot((random - (Vector2)transform.position).normalized, transform.up);
            if(dot > closestSoFar)
            {
                targetPosition = random;
                closestSoFar = dot;
            }
        }
    }

    protected virtual void SetRandomTargetPosOnMovingFloor(MovingFloor mf)
    {
        // A null floor leaves targetPosition unchanged; otherwise a point is picked inside the
        // floor collider's world bounding box.
        if(mf != null)
            targetPosition = new Vector2(BrainRange(mf.collider.bounds.min.x, mf.collider.bounds.max.x), BrainRange(mf.collider.bounds.min.y, mf.collider.bounds.max.y));
    }

    /// <summary>
    /// After a teleport, if the next waypoint is now out of reach, the bot jumps to the last later
    /// waypoint lying 1.5 to 3 units from a point one unit ahead of it; with none found, a new path
    /// is requested.
    /// </summary>
    public virtual void ReactToTeleportal()
    {
        bool nextPointSet = false;
        if (path != null && currentWaypoint < path.vectorPath.Count && IsPositionTooFarFromCurrentWaypoint())
        {
            for (int i = currentWaypoint; i < path.vectorPath.Count; i++)
            {
                Vector3 pos = path.vectorPath[i];
                if (currentGraphMovingFloor != null)
                {
                    pos = currentGraphMovingFloor.GetTransformPoint(pos);
                }

                float dist = Vector3.Distance(transform.position + transform.up, pos);
                if (dist < currentWaypointTooFarDistance && dist >= nextWaypointDistance)
                {
                    currentWaypoint = i;
                    nextPointSet = true;
                }
            }
        }

        if (!nextPointSet)
            CreatePath();
    }

    protected virtual void TakeAction()
    {

    }

    protected virtual void Block(GameObject go)
    {
    }

    protected virtual void Attack()
    {
    }

    protected virtual void Throw(GameObject go)
    {
    }

    /// <summary>
    /// On success the bot snaps to the direction and sets it as input, and drops the path so a new
    /// one is built after the dash.
    /// </summary>
    protected virtual bool Dash(Vector2 dashDirection, bool avoidObstacles = true, bool allowOutOfBounds = true, bool allowHazardInFrontOfEndPoint = true, bool trackFailedAttempts = true)
    {
        if (actor.canDash && actor.IsDashSafe(dashDirection, avoidObstacles, allowOutOfBounds, allowHazardInFrontOfEndPoint, true))
        {
            actor.RotateSnapTo(dashDirection);
            moveDir = dashDirection;
            actor.inputMove = dashDirection;
            path = null;
            return true;
        }
        return false;
    }

    protected virtual void ScanPointsOfInterest()
    {
        // Scores and totals reset each scan but the chosen targets do not, so a previous target
        // stays until something scores higher than zero.
        bestDesireSoFar = 0;
        bestVictimSoFar = 0;
        bestThreatSoFar = 0;
        interestLevel = 0;
        totalDesireLevel = 0;
        totalThreatLevel = 0;
        totalVictimLevel = 0;

        for (int i = 0; i < Singleton<GameManager>.Instance.activeExplosives.Count; i++)
        {
            if (Singleton<GameManager>.Instance.activeExplosives[i] != null)
            {
                if (Singleton<GameManager>.Instance.activeExplosives[i].CompareTag("Grenade")
                    || Singleton<GameManager>.Instance.activeExplosives[i].CompareTag("Explosion"))
                {
                    ScanAsThreat(Singleton<GameManager>.Instance.activeExplosives[i], ThreatType.Explosive);
                }
            }
        }

        // Only sample a fraction of fires instead of checking every one
        int fireCounter = 0;
        // Only every fifth-sized stride of fires is scored: 12 fires give a stride of 2, scoring
        // fires 0, 2, 4, 6, 8 and 10; with fewer than 5 fires the stride is 0 and the method
        // returns before scoring any fire.
        int fireBatchSize = Singleton<GameManager>.Instance.activeFires.Count / 5;
        if (fireBatchSize <= 0) return;

        foreach (GameObject g in Singleton<GameManager>.Instance.activeFires)
        {
            if (fireCounter % fireBatchSize == 0)
            {
                ScanAsThreat(g, ThreatType.Fire);
            }
            fireCounter++;
        }
    }

    /// <summary>
    /// Keeps the best-scoring threat as threatTarget and adds every score to the total; the score
    /// also stays in interestLevel for later readers.
    /// </summary>
    protected virtual void ScanAsThreat(GameObject go, ThreatType threatType)
    {
        interestLevel = GetInterestOfThreat(go, threatType);
        if (interestLevel > bestThreatSoFar)
        {
            threatTarget = go;
            bestThreatSoFar = interestLevel;
        }
        totalThreatLevel += interestLevel;
    }

    protected virtual void ScanAsVictim(Player otherPlayer)
    {
        interestLevel = GetInterestOfVictim(otherPlayer);
        if (interestLevel > bestVictimSoFar)
        {
            victimTarget = otherPlayer;
            bestVictimSoFar = interestLevel;
        }
        totalVictimLevel += interestLevel;
    }

    protected virtual void ScanAsDesirable(GameObject go, DesirableType desirableType)
    {
        interestLevel = GetInterestOfDesire(go, desirableType);
        if (interestLevel > bestDesireSoFar)
        {
            desireTarget = go;
            bestDesireSoFar = interestLevel;
        }
        totalDesireLevel += interestLevel;
    }

    protected virtual float GetInterestOfThreat(GameObject threat, ThreatType threatType)
    {
        return 0;
    }

    protected virtual float GetInterestOfVictim(Player otherPlayer)
    {
        return 0;
    }

    protected virtual float GetInterestOfDesire(GameObject desirable, DesirableType desirableType)
    {
        return 0;
    }

    protected virtual void ConsiderChangingState()
    {

    }

    protected void SetStateChangeReluctance(float changeReluctance, float duration)
    {
        stateChangeReluctance = changeReluctance;
        stateChangeReluctanceCooldown = duration;
    }

    /// <summary>
    /// Impossible difficulty sees everyone; otherwise disguised or shadowed players are hidden
    /// unless they carry the golden disc, move faster than 6 minus twice the level value, or have
    /// been disguised for less than the start duration times 5 times (5 plus level); with level 1
    /// that is a speed over 4 or under 30 start durations.
    /// </summary>
    protected bool CanISeeTarget(Player targetPlayer)
    {
        if (targetPlayer == null)
            return false;

        if (BotLevel == SettingsManager.BotDifficulty.impossible)
            return true;

        if (targetPlayer.IsDisguised || targetPlayer.IsInTheShadows)
        {
            if (targetPlayer.HasGoldenDisc == Player.HoldingGoldenDisc.IsHolding)
                return true;

            if (targetPlayer.velocityStored.magnitude > (6 - (int)BotLevel * 2) || targetPlayer.timeInCurrentDisguise < Player.disguiseStartDuration * (5 + (int)BotLevel) * 5)
                return true;

            return false;
        }
        // Players who are neither disguised nor in shadow are visible unless plants fully cover
        // them.
        return !IsTargetHiddenByPlants(targetPlayer);
    }

    protected bool IsTargetHiddenByPlants(Player targetPlayer)
    {
        return targetPlayer.IsHidden && IsPositionHiddenByPlants(targetPlayer.transform.position, targetPlayer.physicsColliderRadius);
    }

    private Vector2[] plantCollisionPoints = new Vector2[5];
    /// <summary>
    /// The position counts as hidden only when its centre and all four points one radius away along
    /// the axes each overlap the Plant layer.
    /// </summary>
    protected bool IsPositionHiddenByPlants(Vector3 pos, float colliderRadius)
    {
        plantCollisionPoints[0] = pos;
        plantCollisionPoints[1] = (Vector2)pos + new Vector2(0, colliderRadius);
        plantCollisionPoints[2] = (Vector2)pos + new Vector2(colliderRadius, 0);
        plantCollisionPoints[3] = (Vector2)pos + new Vector2(0, -colliderRadius);
        plantCollisionPoints[4] = (Vector2)pos + new Vector2(-colliderRadius, 0);

        int plantsHidingUs = 0;
        for (int i = 0; i < plantCollisionPoints.Length; i++)
        {
            if (Physics2D.OverlapPoint(plantCollisionPoints[i], 1 << LayerMask.NameToLayer("Plant")))
            {
                plantsHidingUs += 1;
            }
        }

        if (plantsHidingUs == 5)
            return true;

        return false;
    }

    protected GameObject NearbyPlant(Vector3 pos)
    {
        float nearbyPlantRadius = 10;

        int nearbyPlantCount = Physics2D.OverlapCircle(pos, nearbyPlantRadius, PortPhysics2D.CreateLegacyFilter(1 << LayerMask.NameToLayer("Plant")), nearbyPlants);
        if (nearbyPlantCount == 0)
        {
            return null;
        }

        // Only plants tilted beyond 0.33 qualify; on hard the most tilted one wins, on other
        // levels a plant replaces the pick when its distance from pos exceeds the tilt held so
        // far; if none qualify, a random plant from the query is returned.
        GameObject optimalPlant = null;
        float plantTilt = 0;
        for (int i = 0; i < nearbyPlantCount; i++)
        {
            Plant plant = nearbyPlants[i].GetComponent<Plant>();
            if (plant.tiltFactor > .33f)
            {
                if(BotLevel == SettingsManager.BotDifficulty.hard)
                {
                    if (plant.tiltFactor >= plantTilt)
                    {
                        optimalPlant = nearbyPlants[i].gameObject;
                        plantTilt = plant.tiltFactor;
                    }
                }
                else if ((plant.transform.position - pos).magnitude > plantTilt)
                {
                    optimalPlant = nearbyPlants[i].gameObject;
                    plantTilt = plant.tiltFactor;
                }
            }
        }

        if (optimalPlant == null)
        {
            optimalPlant = nearbyPlants[BrainRange(0,nearbyPlantCount)].gameObject;
        }

        return optimalPlant;
    }

    protected delegate bool PathEndDelegate();
}
