/*
 * Moves a detached mesh piece after a slice. Launch gives it a fixed planar speed and a vertical
 * kick. Update then applies damped XY motion, gravity along +z toward floorZ, bounces and spin
 * until the piece settles, or until it lands away from any floor and is parked after an effect.
 */
using UnityEngine;
public class CreatureSliceHalf : MonoBehaviour
{
	private const float Gravity = 9.82f;

	private const float GravityMod = 7f;

	private const float Speed = 20f;

	private const float SpeedZ = 10f;

	private const float Bounciness = 0.7f;

	private const float Damping = 2.5f;

	private Vector2 vel;

	private float velZ;

	private float floorZ;

	private bool landed;

	private float spinSpeed;

	private Vector3 spinAxis;

	private int numBounces;

	/// <summary>
	/// A direction with no XY part falls back to up. The piece starts at speed 20 along that
	/// direction with velZ -10, moving away from the floor, and its spin axis is the direction
	/// turned -90° about z.
	/// </summary>
	public void Launch(Vector3 worldDir, float floor)
	{
		Vector2 vector = new Vector2(worldDir.x, worldDir.y);
		if (vector.sqrMagnitude < 0.0001f)
		{
			vector = Vector2.up;
		}
		vector.Normalize();
		vel = vector * 20f;
		velZ = -10f;
		floorZ = floor;
		landed = false;
		numBounces = 0;
		spinSpeed = -100f;
		spinAxis = (Quaternion.AngleAxis(-90f, Vector3.forward) * (Vector3)vector).normalized;
		((Component)this).gameObject.SetActive(true);
	}

	public void Park()
	{
		landed = true;
		((Component)this).gameObject.SetActive(false);
	}

	/// <summary>
	/// True only when a LevelManager exists and no floor-layer collider lies within 0.3 of pos.
	/// </summary>
	private static bool OverHazard(Vector3 pos)
	{
		if (!Singleton<LevelManager>.InstanceExists)
		{
			return false;
		}
		if (Physics2D.OverlapCircle(pos, 0.3f, Singleton<LevelManager>.Instance.floorLayers) != null)
		{
			return false;
		}
		return true;
	}

	private void Update()
	{
		if (landed)
		{
			return;
		}
		float deltaTime = Time.deltaTime;
		// The damping factor is about 0.95 for a 0.02 s frame. The value 68.74 is Gravity times
		// GravityMod.
		vel *= Mathf.Clamp01(1f - 2.5f * deltaTime);
		velZ += 68.74f * deltaTime;
		Vector3 position = ((Component)this).transform.position;
		position += new Vector3(vel.x, vel.y, 0f) * deltaTime;
		position.z += velZ * deltaTime;
		if (position.z >= floorZ)
		{
			position.z = floorZ;
			if (OverHazard(position))
			{
				((Component)this).transform.position = position;
				if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.IsPositionOffCliff(position))
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CloudPuffMini, position + new Vector3(0f, 0f, 12f), null);
				}
				else
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SplashMini, position, null);
				}
				Park();
				return;
			}
			// A weak impact, or a contact after four bounces, stops vertical motion. The piece is
			// marked landed only once its planar speed drops below 0.4. Otherwise it rebounds at
			// 0.7 (an impact at 20 becomes -14), and its spin is reset from the impact speed with
			// the same sign.
			if (velZ < 3f || numBounces >= 4)
			{
				velZ = 0f;
				if (vel.magnitude < 0.4f)
				{
					landed = true;
				}
			}
			else
			{
				velZ = (0f - velZ) * 0.7f;
				numBounces++;
				spinSpeed = 60f * new Vector3(vel.x, vel.y, velZ).magnitude * Mathf.Sign(spinSpeed);
			}
		}
		((Component)this).transform.position = position;
		if (Mathf.Abs(spinSpeed) > 15f)
		{
			((Component)this).transform.RotateAround(((Component)this).transform.position, spinAxis, spinSpeed * deltaTime);
		}
	}
}
