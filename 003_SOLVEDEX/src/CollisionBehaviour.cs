/*
 * Base component that declares empty, overridable trigger hooks along with
 * CollisionEnter2D/Exit2D/Stay2D methods carrying a normal or point and the other collider.
 */
using UnityEngine;

public class CollisionBehaviour : MonoBehaviour
{
    public virtual void OnTriggerEnter2D(Collider2D hit)
    {
    }

    public virtual void OnTriggerExit2D(Collider2D hit)
    {

    }

    public virtual void OnTriggerStay2D(Collider2D hit)
    {
    }

    public virtual void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
    }

    public virtual void CollisionExit2D(Vector2 normal, Collider2D collider)
    {

    }

    public virtual void CollisionStay2D(Vector2 point, Collider2D collider)
    {
    }
}
