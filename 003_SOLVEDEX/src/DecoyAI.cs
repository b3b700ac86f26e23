using UnityEngine;
using System.Collections;

/// <summary>
/// Decoy controller that drives a simulated DecoyInput rather than the actor directly, and can run
/// a short forced route that bypasses the normal state machine.
/// </summary>
public class DecoyAI : AI
{
    private Decoy decoy;
    enum ButtonType { dash }

    [SerializeField]
    private DecoyInput decoyInput;

    // Is dash button pressed?
    bool dashPressed = false;


    /// <summary>
    /// Counts consecutive failed dashes; above 7 with tracking on, a sweep for any safe direction
    /// is tried instead.
    /// </summary>
    private int unsafeDashAttempts;
    private Vector2 intentionalDirection;
    private Vector2 intentionalEnd;
    /// <summary>
    /// Seconds left on the forced route; while above zero, both UpdateBehaviour and
    /// Wandering_Update skip normal pathing.
    /// </summary>
    private float intentionalRouteRemaining;

    protected override void Awake()
    {
        base.Awake();
        decoy = actor as Decoy;
    }

    public override void Init()
    {
        // Cleared before base.Init so a route left over from a previous life cannot hijack the
        // first frames.
        intentionalRouteRemaining = 0;
        base.Init();
        fsm.ChangeState(AIState.Wandering);
    }

    // AI Behavior update entry point
    protected override void UpdateBehaviour()
    {
        if (intentionalRouteRemaining > 0)
        {
            // Clamped at zero so the route check above reads exactly zero once time runs out.
            intentionalRouteRemaining = Mathf.Max(0, intentionalRouteRemaining - Time.deltaTime);
            Vector2 position = transform.position;
            // Within one unit of the end point (squared distance under 1), the route ends early.
            if ((intentionalEnd - position).sqrMagnitude < 1)
            {
                intentionalRouteRemaining = 0;
            }

            // Probes one unit ahead for a hazard or the level edge, and 1.5 units ahead for an
            // obstacle; any of them stops movement for this frame without cancelling the route.
            bool clear = !actor.IsPositionTouchingHazard(position + intentionalDirection)
                && Singleton<LevelManager>.Instance.IsInBounds(position + intentionalDirection)
                && !Physics2D.Raycast(position, intentionalDirection, 1.5f, actor.obstacleLayer);
            decoyInput.inputMove = clear ? intentionalDirection : Vector2.zero;
            // Written to both the input and the actor so they agree while the base update is
            // skipped.
            decoy.inputMove = decoyInput.inputMove;
            return;
        }

        // Reapplied every frame before the base update, so these tuning values override anything
        // set elsewhere.
        dashDistance = actor.dashDistance;
        divertingDistance = 3;
        moveInputSpeed = 20;

        base.UpdateBehaviour();

        // Hack to sync simulated AI controller using local actor
        decoyInput.inputMove.x = moveDir.x;
        decoyInput.inputMove.y = moveDir.y;
    }

    // Activate wandering
    void Wandering_Enter()
    {
        targetObject = null;
        SetRandomTargetPos();
        CreatePath();
        SetStateChangeReluctance(1.25f, 1.5f);
    }

    // Update wandering
    void Wandering_Update()
    {
        // The forced route already steers in UpdateBehaviour; path following here would fight it.
        if (intentionalRouteRemaining > 0)
        {
            return;
        }

        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            // Get new target location
            if (reachedEndOfPath)
            {
                // Check for near player and powerups
                ScanPointsOfInterest();

                // Consider going off path and changing AI state
                ConsiderChangingState();

                SetRandomTargetPos();
                CreatePath();
            }

            // Move along path to target location
            MoveOnPath(DashAcrossHazards);
        }
    }

    // Activate diverting
    void Diverting_Enter()
    {
        CreatePath();
        SetStateChangeReluctance(2, 1);
    }

    // Update diverting
    void Diverting_Update()
    {
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            MoveOnPath();

            if (reachedEndOfPath)
            {
                // Returns to the state that started the diversion, usually Wandering.
                fsm.ChangeState(fsm.LastState);
            }
        }
    }

    /* 
        DashAcrossHazards: 
            - This function checks to see if we're moving towards a hazard and are far away from our destination.
            - It then does a dice roll to see if we want to avoid the hazard or cross it.
            - Finally if the results of the dice roll is to cross the hazard we attempt to dash across the hazard
    */
    bool DashAcrossHazards()
    {
        // Get vector to destination from player position 
        Vector2 toDestination = targetPosition - transform.position;

        // This is the direction of movement
        Vector2 directionToHazard = transform.up;

        // Percent of success for crossing a hazard, vs safe dash to stay away
        float percentOfSuccess = 10;

        // Are we already dashing?
        if (decoy.IsDashing)
        {
            // Returning false lets MoveOnPath keep following the path normally.
            return false;
        }

        // Are we about to hit a hazard
        if (!decoy.IsPositionTouchingHazard((Vector2)transform.position + directionToHazard.normalized, 0))
        {
            return false;
        }

        // Dice roll to determine if we want to avoid the hazard
        if (Chance.PercentageTrue(100 - percentOfSuccess))
        {
            return false;
        }

        // Should we avoid the hazard 
        // We want to stay away from a hazard if we're not going anywhere specific
        // If destination is far away, then we should attempt to dash over hazard 
        if (toDestination.magnitude <= 5)
        {
            return false;
        }

        if (Dash(directionToHazard.normalized, false, false, false))
        {
            reasonForLastDash = "PlayerAI.cs:1351 - DashAcrossHazards()";
            return true;
        }

        return false;
    }

    public void BeginDirectionalRoute(Vector2 direction)
    {
        // A near-zero direction falls back to facing, which avoids normalizing a zero vector.
        intentionalDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : (Vector2)transform.up;
        // The route aims 8 units ahead and lasts at most 1.5 seconds, whichever comes first.
        intentionalEnd = (Vector2)transform.position + intentionalDirection * 8f;
        intentionalRouteRemaining = 1.5f;
        // Failed dashes here are not tracked, so an opening dash cannot trigger the safe-place
        // search.
        Dash(intentionalDirection, true, false, false, false);
    }

    public void ForceDash(
        Vector2 dashDirection,
        bool avoidObstacles = true,
        bool allowOutOfBounds = true,
        bool allowHazardInFrontOfEndPoint = true,
        bool trackFailedAttempts = true)
    {
        // Only the direction is used here; the flag parameters are ignored and the dash starts
        // from a full circular search.
        FindSafePlaceToDash(dashDirection.AngleFromVector());
    }

    protected override bool Dash(
        Vector2 dashDirection,
        bool avoidObstacles = true,
        bool allowOutOfBounds = true,
        bool allowHazardInFrontOfEndPoint = true,
        bool trackFailedAttempts = true)
    {
        if (base.Dash(dashDirection, avoidObstacles, allowOutOfBounds, allowHazardInFrontOfEndPoint))
        {
            // On success, movement is pointed along the dash so the simulated input matches the
            // dash.
            decoyInput.inputMove = dashDirection;
            decoy.inputMove = dashDirection;
            PushButtonDown(ButtonType.dash);
            return true;
        }
        else {
            unsafeDashAttempts++;
            // The counter is incremented even when tracking is off, but only tracked attempts can
            // trigger the search.
            if (trackFailedAttempts && unsafeDashAttempts > 7) {
                FindSafePlaceToDash(((Vector2)transform.up).AngleFromVector());
            }
            return false;
        }
    }

    void FindSafePlaceToDash(float startingAngle)
    {
        if (actor.IsDashing)
            return;

        // Reset before searching so the next run of failures starts again from zero.
        unsafeDashAttempts = 0;

        // Init out of bounds dash direction
        Vector2 dashDir = Vector2.zero;

        // Find valid direction to dash by checking every 22.5 degrees
        float randomStartDegree = Random.Range(0f, 360f);

        for (int i = 0; i < 16; i++)
        {
            // Tries 16 directions, 22.5 degrees apart, each at the invulnerable dash distance; for
            // example, startingAngle 90 tries 90, 112.5, 135 and so on round to 427.5.
            dashDir = VectorExt.VectorFromAngle(22.5f * i + startingAngle) * actor.dashDistanceInvulnerable;
            if (!Singleton<LevelManager>.Instance.IsPointOnHazard(dashDir + (Vector2)transform.position))
            {
                if (transform.parent != null && actor.movingFloor != null)
                {
                    Collider2D overlap = Physics2D.OverlapPoint(dashDir + (Vector2)transform.position, 1 << LayerMask.NameToLayer("MovingFloor"));
                    // A landing point on the floor the decoy is already riding would leave it
                    // stuck on the same island, so that direction is skipped.
                    if (overlap != null && overlap == actor.movingFloor.collider)
                    {
                        continue;
                    }
                }

                Debug.DrawLine(transform.position, dashDir + (Vector2)transform.position, Color.magenta, 0.5f);
                // trackFailedAttempts is false here so a failed attempt cannot recurse back into
                // this search.
                if (Dash(dashDir, false, true, true, false))
                {
                    reasonForLastDash = "Dashed to escape island I feel trapped on";

                    // Am I trapped? 
                    ScanPointsOfInterest();
                    ConsiderChangingState();
                    return;
                }
            }
        }
    }

    void PushButtonDown(ButtonType buttonType)
    {
        switch (buttonType)
        {
            case ButtonType.dash:
                inputTimer = 0;
                decoyInput.inputDash = true;
                dashPressed = true;
                break;
            default:
                break;
        }

        StartCoroutine(ReleaseButtonUp(buttonType));
    }

    IEnumerator ReleaseButtonUp(ButtonType buttonType)
    {
        switch (buttonType)
        {
            case ButtonType.dash:
                // Held for exactly one frame so DecoyInput sees a single press.
                yield return null;
                decoyInput.inputDash = false;
                dashPressed = false;
                break;
            default:
                break;
        }
    }
}
