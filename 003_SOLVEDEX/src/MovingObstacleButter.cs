/*
 * Plays a squish animation when the obstacle reaches its target: a bottom squish at waypoint 0 and
 * a top squish at any other waypoint.
 */
using UnityEngine;

public class MovingObstacleButter : MovingObstacle
{
	public Animator butterAnimator;

    protected override void OnReachedTarget()
	{
		base.OnReachedTarget();
		if (this.posIndex == 0)
		{
			this.butterAnimator.ResetTrigger("SquishBottom");
			this.butterAnimator.SetTrigger("SquishBottom");
			return;
		}
		this.butterAnimator.ResetTrigger("SquishTop");
		this.butterAnimator.SetTrigger("SquishTop");
	}
}
