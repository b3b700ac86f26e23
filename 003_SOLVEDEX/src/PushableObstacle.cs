/*
 * Turns a static 2D obstacle into moving 3D debris the first time a live actor or a moving
 * projectile touches it. On each physics step, CheckForContacts scans an area slightly larger than
 * the base collider, works out a force and passes it to TryPush. TryPush routes the push through
 * the online replication layer, and Interact then does the detach. PrepareMotion must succeed
 * before any push can happen, and the pushed flag makes the whole sequence happen only once.
 * CheckForContacts and TryPush do nothing on online clients that are not the server.
 */
using UnityEngine;

/// <summary>
/// A 2D interactive obstacle body paired with a 3D debris visual.
/// The push force sets the debris speed, bounded by a minimum and maximum.
/// </summary>
public sealed class PushableObstacle : InteractiveObstacle
{
    public BoxCollider2D baseCollider;
    public Debris3D movingVisual;
    public float minimumSpeed = 4f;
    public float maximumSpeed = 12f;
    public bool rescanPathfindingWhenPushed = true;

    ContactFilter2D contactFilter;
    bool prepared;
    bool pushed;
    readonly Collider2D[] contacts = new Collider2D[16];

    public bool HasBeenPushed => pushed;

    protected override void Start()
    {
        PrepareMotion();
    }

    /// <summary>
    /// Sets up the visual lazily, only once. Returns false while the collider, the visual, its
    /// rigidbody or its debris reference is missing, which blocks every push path. The visual stays
    /// disabled and unsimulated until Interact runs.
    /// </summary>
    bool PrepareMotion()
    {
        if (prepared)
            return true;

        if (baseCollider == null)
            baseCollider = GetComponent<BoxCollider2D>();

        if (baseCollider == null || movingVisual == null || movingVisual.rb == null || movingVisual.debris == null)
            return false;

        movingVisual.InitDebris();
        movingVisual.floorThreshold = movingVisual.debris.position.z;
        movingVisual.enabled = false;
        movingVisual.rb.simulated = false;
        // Triggers are included so that trigger-only colliders on these layers also count as
        // contacts.
        contactFilter = new ContactFilter2D {
            useTriggers = true,
            useLayerMask = true,
            layerMask = LayerMask.GetMask("Player", "Projectile", "Collectables")
        };
        prepared = true;
        return true;
    }

    void FixedUpdate()
    {
        CheckForContacts();
    }

    public void CheckForContacts()
    {
        if (Singleton<GameManager>.InstanceExists && Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing)
            return;

        // Final safety net: a pushable detaches once, even if the 2D trigger
        // check runs again before Unity finishes disabling the collider.
        if (pushed || !isActiveAndEnabled || (NetMode.PlayableOnline && !NetMode.IsServer) || !PrepareMotion())
            return;

        Vector3 scale = baseCollider.transform.lossyScale;
        // The world-space box is the collider size times the absolute lossy scale, plus 0.03 on
        // each side, so objects that only graze the edge still overlap. For example, a 1x1 box at
        // scale 2 checks an area of 2.06x2.06.
        Vector2 size = Vector2.Scale(baseCollider.size, new Vector2(Mathf.Abs(scale.x), Mathf.Abs(scale.y))) + Vector2.one * 0.06f;
        // Any results beyond the 16-slot buffer are dropped.
        int count = Physics2D.OverlapBox(baseCollider.transform.TransformPoint(baseCollider.offset), size, baseCollider.transform.eulerAngles.z, contactFilter, contacts);
        for (int i = 0; i < count; i++)
        {
            Collider2D contact = contacts[i];
            if (contact == null)
                continue;

            Actor actor = contact.GetComponentInParent<Actor>();
            if (actor != null && actor.actorState == Actor.ActorState.Alive)
            {
                // An actor that is nearly still (speed under 0.1) pushes along the line from
                // itself to the obstacle, scaled by distance and minimumSpeed. Otherwise its
                // stored velocity is used as the force.
                Vector2 actorForce = actor.velocityStored.sqrMagnitude > 0.01f
                    ? actor.velocityStored
                    : (Vector2)(transform.position - actor.transform.position) * minimumSpeed;
                // Stops at the first contact that causes a push.
                if (TryPush(actorForce, PlayableOnlineWorldReplication.InteractionCause.Environment))
                    return;
            }

            Projectile projectile = contact.GetComponentInParent<Projectile>();
            if (projectile != null && projectile.velocity.sqrMagnitude > 0.01f
                && TryPush(projectile.velocity, PlayableOnlineWorldReplication.InteractionCause.Disc))
                return;
        }
    }

    public bool TryPush(Vector2 force, PlayableOnlineWorldReplication.InteractionCause cause)
    {
        // Uses the same guards as CheckForContacts, so direct callers also follow the one-shot and
        // server-only rules. Non-finite forces are rejected before replication.
        if (pushed || !isActiveAndEnabled || (NetMode.PlayableOnline && !NetMode.IsServer) || !PrepareMotion())
            return false;

        if (float.IsNaN(force.x) || float.IsNaN(force.y)
            || float.IsInfinity(force.x) || float.IsInfinity(force.y))
            return false;

        PlayableOnlineWorldReplication.Interact(this, force, cause);
        // pushed is only ever set in Interact, so this reports whether the replication call
        // reached it.
        return pushed;
    }

    public override void Interact(Vector2 force)
    {
        if (pushed || float.IsNaN(force.x) || float.IsNaN(force.y) || float.IsInfinity(force.x) || float.IsInfinity(force.y) || !PrepareMotion())
            return;

        // Set before any other work so that a repeated or re-entrant call stops at the guard.
        pushed = true;
        PlayableOnlineWorldReplication.NotifyInteractiveObstacle(this, force);
        // Captured before the collider is disabled, because a disabled collider reports empty
        // bounds. This is the area rescanned for pathfinding below.
        Bounds previousBounds = baseCollider.bounds;

        MovingFloor movingFloor = GetComponentInParent<MovingFloor>();

        baseCollider.enabled = false;
        // Detaching while keeping the world position lets the visual go on moving after this
        // object is deactivated at the end.
        movingVisual.transform.SetParent(null, true);
        // Example: a force of magnitude 10 gives a speed of 6.5, which is inside 4..12, and speedZ
        // = Lerp(3.4, 4.8, 0.3125) = 3.84 with the default bounds.
        movingVisual.speed = Mathf.Clamp(force.magnitude * 0.65f, minimumSpeed, maximumSpeed);
        movingVisual.speedZ = Mathf.Lerp(3.4f, 4.8f, Mathf.InverseLerp(minimumSpeed, maximumSpeed, movingVisual.speed));
        movingVisual.enabled = true;
        // A near-zero force falls back to pushing up, so the direction is never zero.
        movingVisual.ApplyForce(force.sqrMagnitude > 0.0001f ? force.normalized : Vector2.up);

        // Adds the velocity of a carrying floor, taken at the visual's position.
        if (movingFloor != null)
            movingVisual.rb.linearVelocity += movingFloor.VelocityAtWorldPoint(movingVisual.transform.position);

        // Only the authority rescans, and only when a level is loaded.
        if (rescanPathfindingWhenPushed && (!NetMode.PlayableOnline || NetMode.IsServer) && Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
        {
            Singleton<LevelManager>.Instance.RescanGraphArea(previousBounds);
            Singleton<LevelManager>.Instance.level.UpdateObstacles();
        }

        gameObject.SetActive(false);
    }
}
