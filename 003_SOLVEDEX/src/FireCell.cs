/*
 * A fire cell burns for a set lifetime while it is listed in GameManager.activeFires. Update
 * counts the lifetime down and starts the Extinguish coroutine once it runs out. That coroutine
 * stops the particles, switches the cell to the Default layer after 0.3 s, and removes and
 * recycles it at 1.7 s.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FireCell : MonoBehaviour
{
    public float spread;
    public float lifetime;
    float initLifetime;
    public bool isBurning;
    public Actor fireOwner;
    public CircleCollider2D fireCollider;
    float colliderRadius;
    Bounds colliderBounds;
    public LayerMask collisionLayer;
    public LayerMask extinguishLayers;
    Collider2D touchingExtinguisher;
    Collider2D touchingFloor;
    /// <summary>
    /// Fixed buffer of six; any plant overlaps beyond six are not recorded.
    /// </summary>
    readonly Collider2D[] touchingPlants = new Collider2D[6];
    public ParticleSystem particles;

    public void Burn(float lifetime = 3f, float moveDuration = 0f, Actor fireOwner = null)
    {
        colliderRadius = fireCollider.radius;

        this.lifetime = lifetime;
        this.fireOwner = fireOwner;

        transform.position += Vector3.zero;
        isBurning = true;
        Singleton<GameManager>.Instance.activeFires.Add(gameObject);
        initLifetime = lifetime;

        CheckTouching();
    }

    private void Update()
    {
        if (lifetime > 0f)
        {
            lifetime -= Time.deltaTime;
        }
        else if (lifetime <= 0f && isBurning)
        {
            isBurning = false;
            StartCoroutine(Extinguish());
        }
    }

    private void CheckTouching()
    {
        if (isBurning)
        {
            if (touchingFloor && touchingFloor.CompareTag("MovingFloor"))
                transform.SetParent(touchingFloor.transform);

            // Fills touchingPlants with Plant-layer colliders within the cell radius, across all
            // depths.
            Physics2D.OverlapCircle(
                transform.position,
                colliderRadius,
                PortPhysics2D.CreateLegacyFilter(1 << LayerMask.NameToLayer("Plant"), float.NegativeInfinity, float.PositiveInfinity),
                touchingPlants);
        }
    }

    public void ExtinguishAfterDelay()
    {
        gameObject.layer = LayerMask.NameToLayer("Default");
        // A start value of 1.75 already passes both thresholds, so the cell is removed as soon as
        // the coroutine starts.
        StartCoroutine(Extinguish(1.75f));
    }

    public void ExtinguishImmediately(bool playSteamEffect = false)
    {
        // Both flags are cleared so that Update does not start a second Extinguish.
        isBurning = false;
        lifetime = 0;
        StartCoroutine(Extinguish());
        if (playSteamEffect) Singleton<CellManager>.Instance.PlaySteamPFXAt(transform.position);
    }

    IEnumerator Extinguish(float extinguishTimer = 0f)
    {
        particles.Stop();
        while (extinguishTimer < 0.3f)
        {
            extinguishTimer += Time.deltaTime;
            yield return null;
        }
        gameObject.layer = LayerMask.NameToLayer("Default");

        while (extinguishTimer < 1.7f)
        {
            extinguishTimer += Time.deltaTime;
            yield return null;
        }

        RemoveCell();
    }
    void RemoveCell()
    {
        // The cell is put back on the Fire layer before Recycle, undoing the switch to Default.
        gameObject.layer = LayerMask.NameToLayer("Fire");
        Singleton<GameManager>.Instance.activeFires.Remove(gameObject);
        gameObject.Recycle();
    }

    void UpdatePaths()
    {
        // The bounds form a square with side 2 × radius around the cell.
        colliderBounds = new Bounds(transform.position, new Vector3(colliderRadius * 2f, colliderRadius * 2f, 1f));
        Singleton<LevelManager>.Instance.RescanGraphArea(colliderBounds, true, true);
    }
}
