using UnityEngine;

// Small loose prop: it rests in place until a living, non-hidden character's melee or disarm hit,
// or a disc, reaches it with no obstacle in between; then it is pushed away from the hit and
// settles again after three seconds. It is local only; servers deactivate it.
public sealed class UrbanLooseProp : Debris3D
{
    private bool released;
    private float elapsed;

    public bool IsReleased
    {
        get { return this.released; }
    }

    protected override void Awake()
    {
        base.Awake();
        InitDebris();
        // The placed depth serves as the floor and the prop starts landed, so it rests where it
        // stands.
        this.floorThreshold = debris.position.z;
        this.isLanded = true;
        // Kinematic with no gravity keeps it still; disabling stops Update until a hit.
        this.rb.gravityScale = 0f;
        this.rb.bodyType = RigidbodyType2D.Kinematic;
        this.enabled = false;
        if (NetMode.IsServer) gameObject.SetActive(false);
    }

    public override void OnTriggerEnter2D(Collider2D hit)
    {
        // released is never cleared here, so each prop reacts only to its first valid hit.
        if (released || hit == null || NetMode.IsServer) return;

        var isMelee = hit.CompareTag("MeleeCollider") || hit.CompareTag("DisarmCollider");
        if (!isMelee && !hit.CompareTag("Disc")) return;

        var actor = isMelee ? hit.GetComponentInParent<Actor>() : null;
        if (isMelee)
        {
            if (actor == null || actor.actorState != Actor.ActorState.Alive) return;
            if ((actor is Player player && player.IsHidden) || (actor is Decoy decoy && decoy.IsHidden)) return;
        }

        // Melee pushes from the attacker's position, discs from their own.
        var origin = actor != null ? (Vector2)actor.transform.position : (Vector2)hit.transform.position;
        if (Physics2D.Linecast(origin, transform.position, 1 << LayerMask.NameToLayer("Obstacle"))) return;

        var direction = (Vector2)transform.position - origin;
        // A hit from the prop's own position pushes straight up instead of in a zero direction.
        if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;

        this.released = true;
        this.elapsed = 0f;
        // The body turns dynamic before the force so that the force moves it.
        this.rb.bodyType = RigidbodyType2D.Dynamic;
        this.enabled = true;
        ApplyForce(direction.normalized);
    }

    protected void Update()
    {
        if (!this.released) return;
        elapsed += Time.deltaTime;
        if (elapsed >= 3f) Reset();
        else base.Update();
    }

    public override void Reset()
    {
        base.Reset();
        this.enabled = false;
    }
}
