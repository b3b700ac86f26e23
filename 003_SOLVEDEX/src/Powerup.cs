/*
 * Runs an arena pickup that slides and bounces when it has velocity, and is destroyed by falling
 * off the floor, by explosions, by a moving obstacle, or shortly after a player collects it.
 * FixedUpdate calls Move only while isMoving is set. Move uses CheckForCollisions and
 * CollideWithObstacles, which share the velocity, moveAmount and direction fields with it.
 * GetCollected fixes a power if none is set, hands it to the player and schedules the private
 * Destroy. Changes to power or state call RefreshPickupPresentation so the
 * PowerupPickupPresentation glyphs match.
 */
using System;
using System.Collections;
using UnityEngine;
using SOLVEDEX.Replays;

/// <summary>
/// Unity adds a PowerupPickupPresentation automatically, so RefreshPickupPresentation normally
/// finds one, although it still checks for null.
/// </summary>
[RequireComponent(typeof(PowerupPickupPresentation))]
public class Powerup : MonoBehaviour
{
	/// <summary>
	/// Units per second; Move multiplies it by the fixed step to get the distance.
	/// </summary>
	private Vector2 velocity = Vector2.zero;
	private float mass = 2.0f;
	private float drag = 6.0f;
	public PowerupType power;
	/// <summary>
	/// OnEnable resets this to Locked. GetCollected and Destroy set it to Collected, which makes
	/// later GetCollected calls return None.
	/// </summary>
	public PowerupState powerupState = PowerupState.Locked;
	bool isMoving = false;
	Vector2 initVelocity;
	Vector2 moveAmount;
	float colliderRadius;
	public LayerMask obstaclesLayer;
	public InterpolatedTransform interpolatedTransform;
	Animator animator;
	public bool playersInRange;
	public Transform book;
	public GameObject sparkles;
	public GameObject glow;
	public Sprite[] icons;
	public enum PowerupState
	{
		Locked,
		Unlocked,
		Collected
	}

	void Start()
	{
		animator = GetComponent<Animator>();
		colliderRadius = GetComponent<CircleCollider2D>().radius;
	}

	void OnEnable()
	{
		// Destroy removes this camera target again before the object goes away.
		Singleton<Camera3D>.Instance.AddCameraTarget(transform, 0.85f, 2.0f);
		// An object that is disabled and enabled again becomes collectible again, with its
		// sparkles and glow restored.
		powerupState = PowerupState.Locked;
		sparkles.SetActive(true);
		glow.SetActive(true);
		RefreshPickupPresentation();
	}

	void Update()
	{
		// Spins the book 60 degrees per second, whatever the frame rate.
		book.Rotate(0, 0, Time.deltaTime * 60);
	}

	void FixedUpdate()
	{
		if (isMoving)
		{
			Move();
		}
	}

	void Move()
	{
		if (velocity.magnitude > 0.5f)
		{
			// Example: with drag 6 and a 0.02 s step, the factor is 1 - 0.12 = 0.88 per step.
			// Clamp01 keeps the factor from going negative when drag times the step exceeds 1; in
			// that case it stops the pickup instead of reversing it.
			velocity *= Mathf.Clamp01(1f - drag * Time.fixedDeltaTime);
			// The result is displacement per second. After a hit it is shortened to stop just
			// before the contact point.
			moveAmount = CheckForCollisions(velocity);
			transform.position += (Vector3)moveAmount * Time.fixedDeltaTime;


			// The check runs after the move, so a pickup that slides off every floor layer is
			// destroyed in that same step.
			var overlap = Physics2D.OverlapCircle(transform.position, colliderRadius, Singleton<LevelManager>.Instance.floorLayers);
			if (!overlap){
				FallInHazard();
			}
		}

		// This is a separate check after drag, so a velocity that drops below 0.5 in this step
		// ends the movement right away.
		if (velocity.magnitude < 0.5f)
		{
			isMoving = false;
		}
	}

	public void FallInHazard()
	{
		Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splash, transform.position);
		Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SparkleBurst, transform.position, Singleton<ColorManager>.Instance.powerupColor);
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/destroy_power", transform.position);
		Destroy(PlayableOnlinePowerupDestroyReason.Hazard);
	}

	Vector2 CheckForCollisions(Vector2 vel)
	{
		// The result is stored in the shared moveAmount field and also returned, and Move assigns
		// that same value again.
		moveAmount = CollideWithObstacles(vel);
		return moveAmount;
	}

	Vector2 direction;

	Vector2 CollideWithObstacles(Vector2 vel)
	{
		// Move only calls this when speed is above 0.5, so the normalized direction is never zero
		// here.
		direction = vel.normalized;
		// The cast covers exactly this step's travel. Example: speed 10 with a 0.02 s step casts
		// 0.2 units.
		var rayResults = Physics2D.CircleCast(origin: transform.position, radius: colliderRadius, direction: direction, distance: vel.magnitude * Time.fixedDeltaTime, layerMask: obstaclesLayer);
		if (rayResults)
		{
			// Reflecting about the hit normal keeps the speed but turns the motion away from the
			// surface for the next step.
			velocity = Vector2.Reflect(velocity, rayResults.normal);
			// Moves up to the contact point and backs off 0.01 along the direction, so the next
			// cast does not start inside the obstacle. Move multiplies this by the step, so the
			// distance is divided by it.
			moveAmount = (rayResults.centroid - (Vector2)transform.position - direction * 0.01f) / Time.fixedDeltaTime;
		}
		else
		{
			moveAmount = vel;
		}
		return moveAmount;
	}

	public void OnTriggerEnter2D(Collider2D collider)
	{
		if (powerupState == PowerupState.Unlocked && collider.CompareTag("PickupCollider"))
		{
			return;
		}
		// Both explosion tags destroy the pickup at once, with no effects played here.
		if ((collider.CompareTag("Explosion") || (collider.CompareTag("ExplosionFire"))))
		{
			Destroy(PlayableOnlinePowerupDestroyReason.Explosion);
		}

		if (collider.CompareTag("MovingObstacle"))
		{
			var obstacle = collider.GetComponent<MovingObstacle>();
			// A moving obstacle destroys the pickup if it is rotating, or if its velocity points
			// toward the pickup. Example: an obstacle moving +x with the pickup on its +x side
			// gives a dot of 1, so the pickup is destroyed. With the pickup behind it, the dot is
			// -1 and the pickup survives.
			if (obstacle != null && obstacle.movementState == MovingObstacle.MovementState.Moving && (
					obstacle.isRotatingObstacle
					||
					Vector2.Dot(obstacle.velocity.normalized, ((Vector2)(transform.position - obstacle.transform.position)).normalized) > 0f
				))
			{
				Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SparkleBurst, transform.position, Singleton<ColorManager>.Instance.powerupColor);
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/destroy_power", transform.position);
				Destroy(PlayableOnlinePowerupDestroyReason.MovingObstacle);
			}
		}
	}

	public void OnTriggerStay2D(Collider2D collider)
	{

		if (collider.CompareTag("MovingFloor"))
		{
			// The pickup is parented to a moving floor only while its centre lies inside that
			// floor, so the floor carries it along.
			if (collider.OverlapPoint(transform.position))
			{
				// Reparenting is skipped when already parented to this floor, so it is not
				// repeated on every physics step.
				if (transform.parent == null || !(transform.parent == collider.transform))
				{
					var prevParent = transform.parent;
					// With worldPositionStays set to true the pickup does not jump. The
					// interpolated transform gets both parents so its stored positions can be
					// converted.
					transform.SetParent(collider.transform, true);
					interpolatedTransform.ReparentPreviousTransforms(prevParent, collider.transform);
				}
			}
		}
	}

	public void OnTriggerExit2D(Collider2D collider)
	{
		if (collider.CompareTag("MovingFloor"))
		{
			// Exit events can arrive while either object is inactive; in that case the parent is
			// left as it is.
			if (!this.gameObject.activeInHierarchy || !collider.gameObject.activeInHierarchy)
				return;
			var prevParent = transform.parent;
			transform.SetParent(null, true);
			interpolatedTransform.ReparentPreviousTransforms(prevParent, null);
		}
	}

	/// <summary>
	/// A power can be set once. Committing the same power again returns true, but a different one
	/// returns false. Example: from None, Shield succeeds; MoveFaster afterwards fails.
	/// </summary>
	public bool CommitPower(PowerupType powerupType)
	{
		if (!PowerupReworkRules.IsSinglePower(powerupType))
			return false;
		if (power != PowerupType.None && power != powerupType)
			return false;
		power = powerupType;
		RefreshPickupPresentation();
		return true;
	}

	public void RefreshPickupPresentation()
	{
		var presentation = GetComponent<PowerupPickupPresentation>();
		if (presentation != null)
			presentation.Apply(power, powerupState);
	}

	void SetIcon(int index)
	{

	}

	void Unlock()
	{
		powerupState = PowerupState.Unlocked;
		SetIcon(GetPowerIndex());
		RefreshPickupPresentation();
	}

	/// <summary>
	/// Only the listed powers get 2 to 16. None and any other type, including the rework powers,
	/// give 0, and 1 is never returned.
	/// </summary>
	int GetPowerIndex()
	{
		int index;
		switch (power)
		{
			case PowerupType.MoveFaster:
				index = 2;
				break;
			case PowerupType.DashThroughWalls:
				index = 3;
				break;
			case PowerupType.ReverseInputs:
				index = 4;
				break;
			case PowerupType.Shield:
				index = 5;
				break;
			case PowerupType.ExplosiveDisc:
				index = 6;
				break;
			case PowerupType.MultiDisc:
				index = 7;
				break;
			case PowerupType.TeleportDisc:
				index = 8;
				break;
			case PowerupType.FireDisc:
				index = 9;
				break;
			case PowerupType.ExtraDisc:
				index = 10;
				break;
			case PowerupType.SlimeDisc:
				index = 11;
				break;
			case PowerupType.Disguise:
				index = 12;
				break;
			case PowerupType.TimeImmune:
				index = 13;
				break;
			case PowerupType.ControlledDisc:
				index = 14;
				break;
			case PowerupType.ShrinkingBounds:
				index = 15;
				break;
			case PowerupType.Decoy:
				index = 16;
				break;
			default:
				index = 0;
				break;
		}
		return index;
	}

	public static String GetPowerupNameString(PowerupType powerupType)
	{
		// Rework powers take their names from PowerupReworkPresentation. None gives the "random"
		// text, SlimeDisc uses the powerup_icedisc key, and TimeImmune or any unlisted type gives
		// an empty string.
		if (PowerupReworkPresentation.IsNewPower(powerupType))
			return PowerupReworkPresentation.Name(powerupType);
		switch (powerupType)
		{
			case PowerupType.None:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_random", true, 0, true, false, null, null, true);
			case PowerupType.DashThroughWalls:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_dashthroughwalls", true, 0, true, false, null, null, true);
			case PowerupType.MoveFaster:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_movefaster", true, 0, true, false, null, null, true);
			case PowerupType.ReverseInputs:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_reverseinputs", true, 0, true, false, null, null, true);
			case PowerupType.ExplosiveDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_explosivedisc", true, 0, true, false, null, null, true);
			case PowerupType.SlimeDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_icedisc", true, 0, true, false, null, null, true);
			case PowerupType.MultiDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_multidisc", true, 0, true, false, null, null, true);
			case PowerupType.Shield:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_shield", true, 0, true, false, null, null, true);
			case PowerupType.TeleportDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_teleportdisc", true, 0, true, false, null, null, true);
			case PowerupType.ExtraDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_extradisc", true, 0, true, false, null, null, true);
			case PowerupType.FireDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_firedisc", true, 0, true, false, null, null, true);
			case PowerupType.Disguise:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_disguise", true, 0, true, false, null, null, true);
			case PowerupType.TimeImmune:
				return String.Empty;
			case PowerupType.ControlledDisc:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_controlleddisc", true, 0, true, false, null, null, true);
			case PowerupType.ShrinkingBounds:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_shrinkingbounds", true, 0, true, false, null, null, true);
			case PowerupType.Decoy:
				return I2.Loc.LocalizationManager.GetTranslation("powerup_decoy", true, 0, true, false, null, null, true);
			default:
				return String.Empty;
		}
	}

	void OnTriggerExit2D()
	{
		animator.SetBool("IsBeingCollected", false);
	}

	public PowerupType GetCollected(Player player)
	{
		// Online clients that are not the server never collect. A null player or an already
		// collected pickup also gives None.
		if ((NetMode.PlayableOnline && !NetMode.IsServer) || player == null || powerupState == PowerupState.Collected)
			return PowerupType.None;
		var levelManager = Singleton<LevelManager>.Instance;
		// A rolled power is committed before the eligibility checks, so a failed attempt leaves
		// the same power on the pickup for the next player.
		if (power == PowerupType.None && !CommitPower(levelManager.SelectRandomPower(null, this)))
			return PowerupType.None;
		if (!levelManager.IsPowerEligibleNow(power) || !player.TryStartPowerup(power))
			return PowerupType.None;
		// Everything before this line leaves the pickup collectible. From here on, repeat calls
		// return None.
		powerupState = PowerupState.Collected;
		levelManager.RecordPowerupCollected(power);
		RefreshPickupPresentation();
		var collider = GetComponent<Collider2D>();
		// Disabling the collider stops further triggers during the 0.2 s before destruction.
		if (collider != null)
			collider.enabled = false;
		if (player.alertBar != null)
		{
			if (player.alertBar.currentAlert != AlertBar.AlertType.None)
				player.alertBar.HideAlert(0.0f);
			player.alertBar.ShowPowerup(power);
		}
		if (animator != null)
			animator.SetTrigger("GetCollected");
		if (player.alertBar != null && Singleton<ParticleManager>.InstanceExists)
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SparkleBurst, transform.position, player.alertBar.GetPowerupColor(power));
		if (sparkles != null)
			sparkles.SetActive(false);
		if (glow != null)
			glow.SetActive(false);

		// StartCoroutine needs an active object. An inactive pickup is marked Collected but is not
		// destroyed here.
		if (isActiveAndEnabled)
			StartCoroutine(DestroyAfterDelay());

		return power;
	}

	IEnumerator DestroyAfterDelay()
	{
		// WaitForSeconds uses scaled time, so a paused game holds the pickup until time runs
		// again.
		yield return new WaitForSeconds(0.2f);
		Destroy(PlayableOnlinePowerupDestroyReason.Collected);
	}

	/// <summary>
	/// Marks the pickup Collected and hides its glyphs, reports the reason to the online runtime,
	/// and unregisters it from the game manager list and the camera. The last line calls Unity's
	/// Object.Destroy, which takes a GameObject argument, not this overload.
	/// </summary>
	void Destroy(PlayableOnlinePowerupDestroyReason reason)
	{
		powerupState = PowerupState.Collected;
		RefreshPickupPresentation();
		PlayableOnlineRuntime.NotifyAuthoritativePowerupDestroyed(this, reason);
		Singleton<GameManager>.Instance.spawnedPowerups.Remove(gameObject);
		Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 0.5f);
		Destroy(gameObject);
	}

	/// <summary>
	/// Returns every listed type OR-ed into one flag value. TimeImmune is not part of it.
	/// </summary>
	public static PowerupType AllPowerups()
	{
		return 	PowerupType.MoveFaster | 
				PowerupType.DashThroughWalls | 
				PowerupType.ReverseInputs | 
				PowerupType.Shield | 
				PowerupType.ExplosiveDisc | 
				PowerupType.MultiDisc | 
				PowerupType.TeleportDisc | 
				PowerupType.FireDisc | 
				PowerupType.ExtraDisc | 
				PowerupType.SlimeDisc | 
				PowerupType.Disguise | 
				PowerupType.ControlledDisc | 
				PowerupType.ShrinkingBounds |
				PowerupType.Decoy |
				PowerupType.OverdriveDisc |
				PowerupType.MobileRecall |
				PowerupType.RescueSpecialist |
				PowerupType.PhaseDisc |
				PowerupType.WideSlash;
	}

}
