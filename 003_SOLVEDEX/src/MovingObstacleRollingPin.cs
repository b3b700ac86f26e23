/*
 * Spins the roller every frame at the obstacle's angular velocity times spinFactor, after the base
 * audio update.
 */
using UnityEngine;

public class MovingObstacleRollingPin : MovingObstacle
{
	public Transform roller;

	public float spinFactor;

    protected override void Update()
	{
		base.Update();
		this.roller.Rotate(Vector3.forward, this.angularVelocity * this.spinFactor * Time.deltaTime);
	}
}
