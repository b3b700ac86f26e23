/*
 * Spins the roller at a rate proportional to the paired floor's speed, signed by how closely that
 * velocity aligns with this object's right axis.
 */
using UnityEngine;

public class MovingFloorRollingPin : MonoBehaviour
{
	public Transform roller;

    public float spinFactor;

    public MovingFloor pairedMovingFloor;

	private void Update()
	{
		if(pairedMovingFloor == null)
			return;
		else
		{
			roller.Rotate(Vector3.forward, pairedMovingFloor.velocity.magnitude * spinFactor * Time.deltaTime * 
				Vector2.Dot(transform.right.normalized, pairedMovingFloor.velocity.normalized));
		}
	}
}
