using UnityEngine;

/// <summary>
/// A plant actors hide in: what passes through it, swings at it or dies next to it bends its
/// trunk away, and the trunk springs back. Slime or fire cuts it down.
/// </summary>
public class Plant : CollisionBehaviour
{
	public enum DisturberType
	{
		actor,
		melee,
		projectile
	}

	public Transform trunkTransform;
	public Collider2D plantCollider;
	public float maxTiltAngle = 35f;
	public float recoverSpeed = 3f;
	/// <summary>How far the trunk is bent now, from 0 (upright) to 1.</summary>
	public float tiltFactor;
	public bool isCut;

	Vector2 tilt;

	public override void OnTriggerEnter2D(Collider2D hit)
	{
		if (isCut || hit == null)
		{
			return;
		}
		Vector2 away = ((Vector2)(transform.position - hit.transform.position)).normalized;
		if (hit.CompareTag("MeleeCollider"))
		{
			Disturb(away * 1.333f, DisturberType.melee);
		}
		else if (hit.GetComponentInParent<Projectile>() != null)
		{
			Disturb(away, DisturberType.projectile);
		}
		else if (hit.GetComponentInParent<Actor>() != null)
		{
			Disturb(away * 0.75f, DisturberType.actor);
		}
	}

	/// <summary>
	/// An actor died close by: the trunk jolts away from the body.
	/// </summary>
	public void DetectDeath(Vector3 position)
	{
		if (isCut)
		{
			return;
		}
		Disturb(((Vector2)(transform.position - position)).normalized, DisturberType.actor);
	}

	void Disturb(Vector2 directionAndAmount, DisturberType disturberType)
	{
		ApplyOnlineDisturbance(directionAndAmount, disturberType);
		PlayableOnlineWorldReplication.NotifyPlantDisturbed(this, directionAndAmount, disturberType);
	}

	/// <summary>
	/// The trunk bends along the direction, by the amount (its length, 1 and more is full).
	/// </summary>
	public void ApplyOnlineDisturbance(Vector2 directionAndAmount, DisturberType disturberType)
	{
		tilt = Vector2.ClampMagnitude(tilt + directionAndAmount, 1f);
		tiltFactor = tilt.magnitude;
		ApplyTilt();
	}

	/// <summary>
	/// The plant is cut down; with leaf litter, its leaves burst out.
	/// </summary>
	public void Cut(bool spawnLeafLitter)
	{
		if (isCut)
		{
			return;
		}
		isCut = true;
		tilt = Vector2.zero;
		tiltFactor = 0f;
		if (trunkTransform != null)
		{
			trunkTransform.gameObject.SetActive(false);
		}
		if (plantCollider != null)
		{
			plantCollider.enabled = false;
		}
		if (spawnLeafLitter && Singleton<ParticleManager>.InstanceExists)
		{
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.LeafBurst, transform.position);
		}
		PlayableOnlineWorldReplication.NotifyPlantCut(this, spawnLeafLitter);
	}

	void Update()
	{
		if (tiltFactor <= 0f)
		{
			return;
		}
		tilt = Vector2.MoveTowards(tilt, Vector2.zero, recoverSpeed * Time.deltaTime);
		tiltFactor = tilt.magnitude;
		ApplyTilt();
	}

	void ApplyTilt()
	{
		if (trunkTransform == null)
		{
			return;
		}
		if (tiltFactor <= 0f)
		{
			trunkTransform.localRotation = Quaternion.identity;
			return;
		}
		Vector3 axis = Vector3.Cross(Vector3.forward, new Vector3(tilt.x, tilt.y, 0f)).normalized;
		trunkTransform.localRotation = Quaternion.AngleAxis(tiltFactor * maxTiltAngle, axis);
	}
}
