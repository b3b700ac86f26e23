/*
 * An obstacle that breaks after a number of hits, either by interaction, which plays particles,
 * flings hidden debris pieces, plays a sound and can rescan pathfinding, or by sinking, which only
 * plays a sink effect. Every destruction is reported to online replication first. The online
 * methods replay a break received from elsewhere by setting hitsLeft to 1 so one hit destroys, and
 * a predicted break saves each debris piece's local transform so RestoreOnlinePredictedBreak can
 * re-hide and re-parent the pieces, reactivate the obstacle and rescan pathfinding.
 */
using UnityEngine;
using FMODUnity;

public class DestructableObstacle : InteractiveObstacle
{
    public MovingFloor movingFloor;

    /// <summary>
    /// Destruction happens only on the decrement that brings this to exactly 0.
    /// </summary>
    public int hitsLeft = 1;

    public PFXType particleEffect;

    /// <summary>
    /// Parent of the debris pieces; when null, debris stays null and no pieces are used.
    /// </summary>
    public Transform derisParent;
    Debris3D[] debris;

    [EventRef]
    public string soundEventOnDestroy;

    private Vector3[] onlinePredictedDebrisPositions;
    private Quaternion[] onlinePredictedDebrisRotations;
    private Vector3[] onlinePredictedDebrisScales;

    // Most destroyable obstacles are always sources of collisions to
    // Create/reset navmesh, unless they are a child of a moving floor 
    // A moving floor will manually rescan path once it has moved
    public bool rescanPathfindingWhenDestroyed = true;

    protected override void Start()
    {
        base.Start();
        if (derisParent != null)
        {
            // The true argument includes inactive children; each piece is initialised before being
            // hidden.
            debris = derisParent.GetComponentsInChildren<Debris3D>(true);
            for (int i = 0; i < debris.Length; i++)
            {
                debris[i].InitDebris();
                debris[i].gameObject.SetActive(false);
            }
        }
    }

    public override void Interact(Vector2 force)
    {
        base.Interact(force);
        // Only the direction of the force reaches TakeDamage.
        TakeDamage(force.normalized);
    }

    void TakeDamage(Vector2 force)
    {
        hitsLeft--;
        if (hitsLeft == 0)
        {
            // The last argument marks this as a break rather than a sink, which TakeSinkDamage
            // reports as true.
            PlayableOnlineWorldReplication.NotifyDestroyed(this, force, false);

            if (particleEffect != PFXType.None)
            {
                Singleton<ParticleManager>.Instance.PlayPFX(particleEffect, transform.position, transform.parent);
            }
            if (derisParent != null)
            {
                MovingFloor floor = GetComponentInParent<MovingFloor>();
                for (int i = 0; i < debris.Length; i++)
                {
                    debris[i].gameObject.SetActive(true);
                    // A piece sitting on the centre normalizes to zero, so a random point in the
                    // unit circle is used instead.
                    Vector2 dir = ((Vector2)(debris[i].transform.position - transform.position)).normalized;
                    if (dir.magnitude < 1)
                        dir = Random.insideUnitCircle;

                    // For example, a piece to the right (1,0) hit with force (0,1) gets (1,1),
                    // applied as about (0.71,0.71).
                    dir += force;
                    debris[i].ApplyForce(dir.normalized);
                    if (floor != null)
                    {
                        // Adds the floor's velocity at the piece, so debris keeps the motion of
                        // the floor it breaks off.
                        debris[i].rb.linearVelocity += floor.VelocityAtWorldPoint(debris[i].transform.position);
                    }
                    // Unparenting keeps world position so the pieces stop following the obstacle;
                    // RestoreOnlinePredictedBreak re-parents them.
                    debris[i].transform.SetParent(null, true);
                }
            }

            if (!string.IsNullOrEmpty(soundEventOnDestroy))
            {
                Singleton<AudioManager>.Instance.PlayOneShotAt(soundEventOnDestroy, transform.position);
            }

            if (rescanPathfindingWhenDestroyed && movingFloor == null)
            {
                Singleton<LevelManager>.Instance.RescanGraphArea(GetComponent<Collider2D>().bounds, true, true);
                Singleton<LevelManager>.Instance.level.UpdateObstacles();
            }

            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Uses the same countdown as TakeDamage but plays only the sink effect: no debris, sound or
    /// pathfinding rescan.
    /// </summary>
    public void TakeSinkDamage()
    {
        hitsLeft--;
        if (hitsLeft == 0)
        {
            PlayableOnlineWorldReplication.NotifyDestroyed(this, Vector2.zero, true);
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Sink, transform.position, transform.parent);
            gameObject.SetActive(false);
        }
    }

    public void ApplyOnlineDestroyed(Vector2 force)
    {
        // An inactive obstacle is already destroyed, so repeated notifications are ignored.
        if (!gameObject.activeSelf)
            return;

        // Forcing one remaining hit makes the single TakeDamage call below destroy the obstacle
        // whatever its hit count was.
        hitsLeft = 1;
        TakeDamage(force.sqrMagnitude > 0 ? force.normalized : Vector2.zero);
    }

    public void ApplyOnlinePredictedBreak(Vector2 force)
    {
        if (!gameObject.activeSelf)
            return;

        Debris3D[] predictedDebris = debris;
        if (predictedDebris != null)
        {
            // The arrays are reallocated when absent or when the debris count no longer matches;
            // all three are allocated together.
            if (onlinePredictedDebrisPositions == null || onlinePredictedDebrisScales == null
                || onlinePredictedDebrisPositions.Length != predictedDebris.Length)
            {
                onlinePredictedDebrisPositions = new Vector3[predictedDebris.Length];
                onlinePredictedDebrisRotations = new Quaternion[predictedDebris.Length];
                onlinePredictedDebrisScales = new Vector3[predictedDebris.Length];
            }

            for (int i = 0; i < predictedDebris.Length; i++)
            {
                if (predictedDebris[i] == null)
                    continue;

                // Captured before ApplyOnlineDestroyed scatters and unparents the pieces, so the
                // resting layout can be put back.
                onlinePredictedDebrisPositions[i] = predictedDebris[i].transform.localPosition;
                onlinePredictedDebrisRotations[i] = predictedDebris[i].transform.localRotation;
                onlinePredictedDebrisScales[i] = predictedDebris[i].transform.localScale;
            }
        }

        ApplyOnlineDestroyed(force);
    }

    public void RestoreOnlinePredictedBreak()
    {
        // Resets to 1 whatever the obstacle started with, so after a restore a single hit breaks
        // it.
        hitsLeft = 1;

        Debris3D[] predictedDebris = debris;
        if (predictedDebris != null && derisParent != null && onlinePredictedDebrisPositions != null)
        {
            for (int i = 0; i < predictedDebris.Length; i++)
            {
                if (predictedDebris[i] == null)
                    continue;

                predictedDebris[i].gameObject.SetActive(false);
                // Re-parenting without keeping world position lets the saved local values below
                // apply directly.
                predictedDebris[i].transform.SetParent(derisParent, false);
                if (i < onlinePredictedDebrisPositions.Length)
                {
                    predictedDebris[i].transform.localPosition = onlinePredictedDebrisPositions[i];
                    predictedDebris[i].transform.localRotation = onlinePredictedDebrisRotations[i];
                    predictedDebris[i].transform.localScale = onlinePredictedDebrisScales[i];
                }
            }
        }

        gameObject.SetActive(true);

        // Extra checks let a restore run safely when no LevelManager exists or the obstacle has no
        // 2D collider.
        if (rescanPathfindingWhenDestroyed && movingFloor == null && Singleton<LevelManager>.InstanceExists
            && GetComponent<Collider2D>() != null)
        {
            Singleton<LevelManager>.Instance.RescanGraphArea(GetComponent<Collider2D>().bounds, true, true);
            Singleton<LevelManager>.Instance.level.UpdateObstacles();
        }
    }

    public void ApplyOnlineSunk()
    {
        if (!gameObject.activeSelf)
            return;

        hitsLeft = 1;
        TakeSinkDamage();
    }
}
