/*
 * Each frame finds non-trigger colliders on collisionLayer that overlap this object's collider and
 * wrecks them according to tag or layer. Interactive obstacles are hit with zero force, powerups
 * burst with sparkles and a sound and are destroyed, decoys die as out of bounds, already-dead
 * players get squished, and 3D debris is squished.
 */
using UnityEngine;

public class DestructableObstacleDestroyer : MonoBehaviour
{
    public LayerMask collisionLayer;
    private Collider2D collider2D;
    private ContactFilter2D contactFilter2D;

    /// <summary>
    /// OverlapCollider fills at most this many results, so only 16 overlaps are handled per frame.
    /// </summary>
    private Collider2D[] overlappingColliders = new Collider2D[16];
    private void Start()
    {
        collider2D = GetComponent<Collider2D>();
        contactFilter2D.SetLayerMask(collisionLayer);
        // Triggers are excluded, so only solid colliders on the chosen layers count.
        contactFilter2D.useTriggers = false;
    }

    void Update()
    {
        int overlaps = Physics2D.OverlapCollider(collider2D, contactFilter2D, overlappingColliders);
        for (int i = 0; i < overlaps; i++)
        {
            if (overlappingColliders[i] != null)
            {
                if (overlappingColliders[i].CompareTag("InteractiveObstacle"))
                {
                    // For a DestructableObstacle a zero force gives a zero direction, so its
                    // debris flies out from the centre only.
                    overlappingColliders[i].GetComponent<InteractiveObstacle>().Interact(Vector2.zero);
                }
                else if (overlappingColliders[i].CompareTag("Powerup"))
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SparkleBurst, overlappingColliders[i].transform.position, Singleton<ColorManager>.Instance.powerupColor);
                    Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/destroy_power", overlappingColliders[i].transform.position);
                    Destroy(overlappingColliders[i].gameObject);
                }
                else if (overlappingColliders[i].CompareTag("Player"))
                {
                    // Decoys are killed only while the GameManager lists at least one active
                    // decoy.
                    if (Singleton<GameManager>.Instance.activeDecoys.Count > 0)
                    {
                        Decoy decoy = overlappingColliders[i].transform.GetComponent<Decoy>();   
                        if(decoy != null)
                            decoy.Die(Actor.DeathType.outofbounds);
                    }

                    Player player = overlappingColliders[i].transform.GetComponent<Player>();
                    // Only already-dead players are squished, and only once, guarded by
                    // IsSquished.
                    if (player != null && player.actorState == Actor.ActorState.Dead
                        && player.character != null && !player.character.IsSquished)
                    {
                        player.GetSquished();
                    }
                }
                else if (overlappingColliders[i].gameObject.layer == LayerMask.NameToLayer("Particle3D"))
                {
                    Debris3D debris = overlappingColliders[i].gameObject.GetComponent<Debris3D>();
                    if (debris != null)
                    {
                        debris.GetSquished();
                    }
                }
            }
            
        }
    }
}
