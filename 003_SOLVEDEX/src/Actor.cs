/*
 * Simulates one arena character by moving its transform directly. FixedUpdate checks hazards and
 * the wet floor, applies pushback and reacts to fire and ice cells. ApplyForces then turns walk,
 * dash and lunge into velocity, and MoveActor handles squishing, the speed cap and obstacle sweeps
 * before moving. Update runs the frame-rate timers for stun, show-off, kill credit, falling,
 * burning and freezing, then poses the character and shadow. Start must run before most methods,
 * because it caches collider radii and creates the particle systems and frozen block used by
 * setters such as IsFrozen; Init resets per-life state for each spawn. The G05Capture methods copy
 * movement and action state for the network layer, and the ApplyOnline methods replay effects from
 * published state on online clients, several with their own tracking fields and audio handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMODUnity;
using UnityEngine;
using FMOD.Studio;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Recompenses;

/// <summary>
/// Base for the arena characters. The shown code type-tests this actor, and the actors it touches,
/// for Player and Decoy to pick rules. It overrides CollisionEnter2D and the trigger callbacks of
/// CollisionBehaviour, which CheckForCollisions and CollideWithObstacles also call directly from
/// their own sweeps.
/// </summary>
public class Actor : CollisionBehaviour
{
	/// <summary>
	/// The animator is driven asymmetrically. Stunning reaches the IsStunned bool only when the
	/// actor is neither frozen nor attacking, while clearing always reaches it. So a push that
	/// stuns a frozen actor sets the field but keeps the frozen pose. Equal values are ignored.
	/// </summary>
	public virtual bool IsStunned
	{
		get
		{
			return this._isStunned;
		}
		set
		{
			if (this._isStunned != value)
			{
				if (((!this.IsFrozen && !this.IsAttacking) && value) || (!value))
				{
					this.character.anim.SetBool("IsStunned", value);
				}
				this._isStunned = value;
			}
		}
	}

	/// <summary>
	/// Only real transitions act. Ending a dash clears the animator bool, emits a 3-particle dust
	/// puff at scale 2 with a footstep sound, and stops dashTrail. Starting one only sets the bool;
	/// Dash starts the trail itself.
	/// </summary>
	public virtual bool IsDashing
	{
		get
		{
			return this._isDashing;
		}
		set
		{
			if (value != this._isDashing)
			{
				// The field changes before the branch because EmitFootstep returns at once while
				// IsDashing is true. Setting it false first lets the end-of-dash puff play.
				this._isDashing = value;
				if (this._isDashing)
				{
					this.character.anim.SetBool("IsDashing", true);
				}
				else
				{
					this.character.anim.SetBool("IsDashing", false);
					this.EmitFootstep(3, 2f, true);
					this.dashTrail.Stop();
				}
			}
		}
	}

	/// <summary>
	/// FixedUpdate writes this every step from a WetFloor overlap test, but it acts only on change.
	/// Entering while Alive starts the looping wet-floor sound, whose velocity parameter
	/// FixedUpdate then drives. Leaving, or entering while not Alive, stops a valid loop. Entering
	/// also bursts sliding particles tinted with the level's slidingColor when a level is loaded.
	/// </summary>
	public bool IsOnWetFloor
	{
		get
		{
			return this._isOnWetFloor;
		}
		set
		{
			if (this._isOnWetFloor == value)
			{
				return;
			}
			if (value && this.actorState == Actor.ActorState.Alive)
			{
				this.wetFloorAudioLoop = Singleton<AudioManager>.Instance.PlayLooping("event:/environment/wet_floor", base.transform);
			}
			else if (this.wetFloorAudioLoop.isValid())
			{
				Singleton<AudioManager>.Instance.StopLooping(this.wetFloorAudioLoop, true);
			}
			if (value && TryGetLiveParticleMain(this.slidingPFX, out ParticleSystem.MainModule sliding))
			{
				if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
				{
					sliding.startColor = Singleton<LevelManager>.Instance.level.slidingColor;
				}
				// Random.Range with int arguments excludes the maximum, so this always emits 3
				// particles.
				this.slidingPFX.Emit(UnityEngine.Random.Range(3, 4));
			}
			this._isOnWetFloor = value;
		}
	}

	/// <summary>
	/// Client replay of the wet-floor slide. It keeps its own loop handle and flag, so
	/// StopAllSoundLoops, which stops only wetFloorAudioLoop and fireAudioLoop, leaves it playing;
	/// only a call with false or ResetOnlineWetFloorPresentation stops it. Start and stop effects
	/// run on transitions, while the parameter update below runs on every call that stays active.
	/// </summary>
	public void ApplyOnlineWetFloorPresentation(bool active)
	{
		if (active != this.onlineWetFloorPresentationActive)
		{
			this.onlineWetFloorPresentationActive = active;
			if (active)
			{
				if (Singleton<AudioManager>.InstanceExists)
					this.onlineWetFloorAudioLoop = Singleton<AudioManager>.Instance.PlayLooping("event:/environment/wet_floor", base.transform);
				if (this.slidingPFX != null)
				{
					var main = this.slidingPFX.main;
					if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
						main.startColor = Singleton<LevelManager>.Instance.level.slidingColor;
					// Particle speed grows with speed relative to speedLimit and never drops below
					// 3. The 0.01 floor keeps a zero speedLimit from dividing by zero.
					main.startSpeed = Mathf.Max(Easing.EaseOut(this.velocity.magnitude / Mathf.Max(this.speedLimit, .01f)) * 8f, 3f);
					this.slidingPFX.Emit(3);
				}
			}
			else
			{
				if (this.onlineWetFloorAudioLoop.isValid() && Singleton<AudioManager>.InstanceExists)
					Singleton<AudioManager>.Instance.StopLooping(this.onlineWetFloorAudioLoop, true);
				this.onlineWetFloorAudioLoop = default;
			}
		}
		// The parameter is sent on every active call so the sound follows speed changes. The value
		// is alignment times eased speed. At speedLimit 40 and speed 40 straight along
		// transform.up, the alignment is 1 and the clamped ratio is 1; the same speed moving
		// backwards gives alignment 0 and a parameter of 0.
		if (active && this.onlineWetFloorAudioLoop.isValid() && Singleton<AudioManager>.InstanceExists)
		{
			float dot = Vector2.Dot(this.velocity.normalized, this.transform.up) * .5f + .5f;
			float power = Easing.EaseOut(Mathf.Clamp01(this.velocity.magnitude / Mathf.Max(this.speedLimit, .01f)));
			Singleton<AudioManager>.Instance.SetEventInstanceParameter(this.onlineWetFloorAudioLoop, "velocity", dot * power);
		}
	}

	/// <summary>
	/// Routes through the false path, stopping and clearing the online loop. Nothing happens if the
	/// presentation was already off.
	/// </summary>
	public void ResetOnlineWetFloorPresentation()
	{
		this.ApplyOnlineWetFloorPresentation(false);
	}

	/// <summary>
	/// Animator work runs only while the animator is active and enabled, but the field is written
	/// either way. A change made while the animator is off therefore never produces AimStart or
	/// AimStop later. Each transition resets the opposite trigger before setting its own. The
	/// wind-up overlay is told whether a Player holds at least two discs and whether a dash is
	/// running.
	/// </summary>
	public virtual bool IsAiming
	{
		get
		{
			return this._isAiming;
		}
		set
		{
			if (this.character.anim.isActiveAndEnabled)
			{
				if (value)
				{
					this.character.anim.SetFloat("AttackSpeed", 1f);
				}
				if (this._isAiming && !value)
				{
					this.character.anim.ResetTrigger("AimStart");
					this.character.anim.SetTrigger("AimStop");
					DashThrowOverlayPresentation.TryStopWindup(this.character.anim);
				}
				else if (!this._isAiming && value)
				{
					this.character.anim.ResetTrigger("AimStop");
					this.character.anim.SetTrigger("AimStart");
					Player presentationPlayer = this as Player;
					DashThrowOverlayPresentation.TryStartWindup(this.character.anim, presentationPlayer != null && presentationPlayer.HasDiscs >= 2, this.IsDashing);
				}
			}
			this._isAiming = value;
		}
	}

	/// <summary>
	/// Every write, even of the same value, sets meleeCollider.enabled, so the melee hit box exists
	/// exactly while this flag is true. CooldownAttack writes false on each tick once meleeTimer
	/// has run out.
	/// </summary>
	public virtual bool IsAttacking
	{
		get
		{
			return this._isAttacking;
		}
		set
		{
			this._isAttacking = value;
			this.meleeCollider.enabled = this._isAttacking;
		}
	}

	public bool IsInvulnerable
	{
		get
		{
			// Coup d'envoi : les joueurs atterrissent protégés — tant que
			// l'échauffement tourne, personne n'est éliminé.
			// C'est une levée physique par-dessus le drapeau métier : on ne
			// touche pas _isInvlunerable, l'état revient au coup d'envoi.
			if (SOLVEDEX.Echauffement.EchauffementLocal.EnCours && SOLVEDEX.Echauffement.EchauffementLocal.JoueursProteges)
				return true;
			return this._isInvlunerable;
		}
		// Writes have no side effects. TemporaryInvulnerability pairs a true write with a later
		// false, then sets justBecomeVulernable.
		set
		{
			if (value != this._isInvlunerable)
			{
				this._isInvlunerable = value;
			}
		}
	}

	/// <summary>
	/// The flag is always stored, but the character's slimed look follows it only while not frozen,
	/// because IsFrozen reuses character.IsSlimed for the frozen look. Unfreeze clears IsFrozen
	/// before IsSlimed, so that false then reaches the character.
	/// </summary>
	public virtual bool IsSlimed
	{
		get
		{
			return this._isSlimed;
		}
		set
		{
			this._isSlimed = value;
			if (!this.IsFrozen)
			{
				this.character.IsSlimed = value;
			}
		}
	}

	/// <summary>
	/// Acts only on change. Freezing zeroes MoveSpeed so the pose holds. Both directions copy the
	/// state into character.IsSlimed, the frozen block animator and the animator's IsFrozen bool. A
	/// change needs frozenBlockAnimator, which Start creates.
	/// </summary>
	public virtual bool IsFrozen
	{
		get
		{
			return this._isFrozen;
		}
		set
		{
			if (this._isFrozen != value)
			{
				if (value)
				{
					this.character.anim.SetFloat("MoveSpeed", 0f);
				}
				this.character.IsSlimed = value;
				this.frozenBlockAnimator.SetBool("IsOn", value);
				this.character.anim.SetBool("IsFrozen", value);
				this._isFrozen = value;
			}
		}
	}

	/// <summary>
	/// Runs on every enable. Ignoring contacts between the actor's own melee and damage colliders
	/// keeps its swing from reaching its own damage handler.
	/// </summary>
	protected virtual void OnEnable()
	{
		Physics2D.IgnoreCollision(this.meleeCollider, this.damageCollider);
	}

	/// <summary>
	/// Caches world radii as the local CircleCollider2D radius times lossyScale.x, so a radius of
	/// 0.5 at scale 2 becomes 1; only the x scale is used. The two Find paths must exist under the
	/// actor. The effects created here are parented to the actor, with the on-fire and frozen
	/// effects pushed along z by its z scale. IsFrozen, EmitSlidingPFX, Aim and the radius-based
	/// queries all depend on these fields.
	/// </summary>
	protected virtual void Start()
	{
		this.damageColliderRadius = this.damageCollider.GetComponent<CircleCollider2D>().radius * this.transform.lossyScale.x;
		this.physicsColliderRadius = this.physicsCollider.GetComponent<CircleCollider2D>().radius * this.transform.lossyScale.x;
		this.aimAssistant = this.transform.Find("Appearance/AimAssistant").gameObject;
		this.aimAssistantRenderer = this.aimAssistant.GetComponent<SpriteRenderer>();
		this.actorPFX = this.transform.Find("Appearance/ActorPFX").transform;
		this.onFirePFX = UnityEngine.Object.Instantiate<ParticleSystem>(this.onFirePFXPrefab, base.transform.position + new Vector3(0f, 0f, -1f * base.transform.localScale.z), this.onFirePFXPrefab.transform.rotation, this.actorPFX);
		this.frozenParticles = UnityEngine.Object.Instantiate<ParticleSystem>(this.frozenParticlesPrefab, base.transform.position + new Vector3(0f, 0f, -.5f * base.transform.localScale.z), this.frozenParticlesPrefab.transform.rotation, base.transform);
		this.dustTrail = UnityEngine.Object.Instantiate<ParticleSystem>(this.dustTrailPrefab, base.transform.position, this.dustTrailPrefab.transform.rotation, base.transform);
		this.slidingPFX = UnityEngine.Object.Instantiate<ParticleSystem>(this.slidingPFXPrefab, base.transform.position, this.slidingPFXPrefab.transform.rotation, base.transform);
		this.frozenBlockAnimator = UnityEngine.Object.Instantiate<Animator>(this.frozenBlockPrefab, base.transform.position + new Vector3(0f, -.2f, -.5f * base.transform.localScale.z), this.frozenBlockPrefab.transform.rotation, base.transform);
		// Posed once here so the character offset, tilt and shadow are set before the first
		// Update.
		this.TiltActorTowardsCamera();
	}

	/// <summary>
	/// Puts every per-life field back to its spawn value. Flags with side effects go through their
	/// properties, so animator bools, the melee collider and the wet-floor loop are reset along
	/// with them. dashTimer equal to dashDuration tells CalculateDash that no dash is running, and
	/// attacksLeft of 1 makes the next armed Attack play AttackRight.
	/// </summary>
	public virtual void Init()
	{
		this.interpolatedTransform.ForgetPreviousTransforms();
		this.physicsCollider.enabled = true;
		// The player bit is restored directly and playerLayerDropped is cleared.
		// CheckForCollisions therefore starts from a full mask and re-adds the player layer only
		// after removing it again.
		this.collisionLayer = this.playerLayer | this.obstacleLayer;
		this.playerLayerDropped = false;
		this.deflectedColliders.Clear();
		this.dashTimer = this.dashDuration;
		this.meleeTimer = 0f;
		this.attackCooldownTimer = 0f;
		this.lungeCooldownTimer = 0f;
		this.burnTimer = 0f;
		this.fireDistance = 0f;
		this.actorState = Actor.ActorState.Alive;
		this.movingFloorSupportAtFallStart = null;
		this.IsStunned = false;
		this.isShowingOff = false;
		this.isSpawningIn = false;
		this.canWalk = true;
		this.canDash = true;
		this.canRotate = true;
		this.IsDashing = false;
		this.slideFactor = 1f;
		this.isWading = false;
		this.IsOnWetFloor = false;
		this.IsAiming = false;
		this.isFalling = false;
		this.fallsSaved = 0;
		this.IsFrozen = false;
		this.attacksLeft = 1;
		this.IsAttacking = false;
		this.isCoolingAttack = false;
		this.isLunging = false;
		this.IsInvulnerable = false;
		this.canUseTeleportal = true;
		this.velocity = Vector2.zero;
		// Seeds the aim fallback with the current facing, so ResolveAimDirection has a non-zero
		// direction before any aim input arrives.
		this.lastInputAim = ((Vector2)this.transform.up).normalized;
		this.pushTimer = 0f;
		// Passing false for extinguishPFX hides the fire effect and stops its loop without the
		// steam burst or extinguish sound.
		this.ToggleFire(false, false);
		this.character.Reset();
		if (this.dustTrail != null)
		{
			this.dustTrail.Clear();
		}
		this.UpdateDustTrailColor();
		this.character.anim.SetFloat("MoveSpeed", 0f);
		this.character.anim.SetBool("IsFrozen", false);
		this.character.anim.SetBool("IsFalling", false);
		// These null checks cover a call made before Start has created the effects.
		if (this.frozenBlockAnimator != null)
		{
			this.frozenBlockAnimator.SetBool("IsOn", false);
			this.frozenBlockAnimator.SetTrigger("Init");
		}
	}

	/// <summary>
	/// Fixed-step simulation for one actor, and the order matters. Hazards are checked before
	/// movement. The wet floor sets slideFactor and drag before forces use them. Fire and ice
	/// reactions run before ApplyForces and MoveActor. On the server the attack cooldowns also tick
	/// here at the fixed rate, with a release margin of a quarter step; clients tick them in Update
	/// instead.
	/// </summary>
	protected virtual void FixedUpdate()
	{
		if (NetMode.IsServer)
		{
			this.CooldownAttack(Time.fixedDeltaTime, Time.fixedDeltaTime * 0.25f);
		}
		// A disabled physics collider marks an actor that is out of play, such as a corpse that
		// fell or shattered. The step only zeroes the walk animation and skips all movement.
		if (!this.physicsCollider.enabled)
		{
			if (this.character.anim.isActiveAndEnabled)
			{
				this.character.anim.SetFloat("MoveSpeed", 0f);
			}
			return;
		}
		// Only actors slower than 80% of speedLimit start falling. With speedLimit 40, an actor at
		// 35 crosses a gap that an actor at 30 would fall into. Dead bodies are tested at the
		// shadow, which follows the ragdoll hip. FallInHazard disables the physics collider, so
		// the next step returns early above.
		if (!this.IsDashing && !this.isFalling && this.actorState != Actor.ActorState.Falling)
		{
			if (this.actorState == Actor.ActorState.Alive && this.IsPositionOverHazard(this.transform.position) && this.velocity.magnitude < this.speedLimit * 0.8f)
			{
				this.StartFall();
			}
			else if (this.actorState == Actor.ActorState.Dead && this.IsPositionOverHazard(this.shadow.transform.position))
			{
				this.FallInHazard();
			}
		}
		this.IsOnWetFloor = Physics2D.OverlapPoint(this.transform.position, 1 << LayerMask.NameToLayer("WetFloor")) != null;
		// The wet-floor slide also applies in the last 20% of a dash, when dashTimer is above 0.8
		// of dashDuration. Particle rate scales with speed and is highest when sliding backwards.
		// At speed 2 straight along transform.up the factor clamps to 0.25, giving 20 times 0.25,
		// or 5 per second, an interval of 0.2 seconds. At zero speed the interval is infinite and
		// nothing is emitted.
		if ((!this.IsDashing || this.dashTimer > this.dashDuration * 0.8f) && this.IsOnWetFloor)
		{
			this.slideFactor = 0.25f;
			this.drag = 1f;
			
			float speed = this.velocity.magnitude * 10f;
			speed *= Mathf.Clamp((1f - (Vector2.Dot(this.velocity.normalized, this.transform.up) * .5f + .5f)), 0.25f, 1);
			this.timeBetweenSlidingPFX = Mathf.Max(1f / speed, 0.0166f);
			if (Singleton<TimeKeeper>.Instance.TimeSince(this.timeOfLastSlidingPFX) > this.timeBetweenSlidingPFX)
			{
				this.EmitSlidingPFX();
			}
		}
		else
		{
			// Off the wet floor, slideFactor and drag ease back toward 1 and 11 at a rate of 7
			// times the fixed step, then snap once slideFactor is within 0.1 of 1. At a 0.02 step
			// t is 0.14, so slideFactor goes from 0.25 to 0.355 on the first step.
			if (1f - this.slideFactor < 0.1f)
			{
				this.slideFactor = 1f;
				this.drag = 11f;
			}
			else
			{
				float t = Time.fixedDeltaTime * 7f;
				this.slideFactor = Mathf.Lerp(this.slideFactor, 1f, t);
				this.drag = Mathf.Lerp(this.drag, 11f, t);
			}
		}
		// This runs after the wet-floor branch, so a frozen block that is not falling always uses
		// drag 2 and glides further than a walking actor with drag 11.
		if (this.IsFrozen && !this.isFalling)
		{
			this.drag = 2f;
		}
		// Dead bodies with a live collider only coast through MoveActor. They get no input forces,
		// wading or cell reactions, but still slide, collide and can be squished.
		if (this.actorState == Actor.ActorState.Dead && this.physicsCollider.enabled)
		{
			this.MoveActor();
		}
		else
		{
			Collider2D collider = Physics2D.OverlapCircle(this.transform.position, this.physicsColliderRadius, 1 << LayerMask.NameToLayer("Plant"));
			if (!this.IsDashing && collider != null && collider.CompareTag("Plant"))
			{
				this.isWading = true;
			}
			else
			{
				this.isWading = false;
			}
			// Pushback is added before the fire, ice and input steps, scaled by slideFactor.
			// CalculatePushback advances its own timer here once per step.
			this.velocity += VectorExt.AddForce(this.CalculatePushback(), ForceMode2D.Impulse, 1f) * this.slideFactor;
			Actor actor = null;
			// Fire cells ignite only an actor that is neither burning nor in an ice slime timing.
			// Dashing, invulnerable or wet-floor actors put the touched fire out instead. A
			// shielded Player calls ShieldTakesDamage, stops, gets a short unstunned push and a
			// rumble. If fire is still touched, the cell is put out and the actor reported with it
			// gets Fire credit for 1.5 seconds. Any other case ignites the actor and records the
			// cell's actor for credit when the burn ends in Update.
			if (!this.isOnFire && !this.isSlimeTiming && Singleton<CellManager>.Instance.IsPositionTouchingCellType(this.transform.position, CellManager.CellType.Fire, out actor, true))
			{
				if (this.IsDashing || this.IsInvulnerable || this.IsOnWetFloor)
				{
					Singleton<CellManager>.Instance.ExtinguishCellsAt(this.transform.position, CellManager.CellType.Fire, true, 1);
				}
				else if (this is Player)
				{
					Player player = this as Player;
					if (!this.isOnFire && player.IsShielded)
					{
						this.StopAiming();
						this.velocity = Vector3.zero;
						player.ShieldTakesDamage();
						this.StartPushback(Vector2.zero, 0.15f, 0f);
						player.playerInput.StartVibration(0.2f, 0.1f);
						Actor killedBy = null;
						if (Singleton<CellManager>.Instance.IsPositionTouchingCellType(this.transform.position, CellManager.CellType.Fire, out killedBy, true))
						{
							Singleton<CellManager>.Instance.ExtinguishCellsAt(this.transform.position, CellManager.CellType.Fire, true, 1);
							if (killedBy != null)
							{
								this.SetKiller(killedBy, Actor.KillerType.Fire, 1.5f);
							}
						}
					}
					else
					{
						this.ToggleFire(true, false);
						if (actor != null)
						{
							this.fireOwner = actor;
						}
					}
				}
				else
				{
					this.ToggleFire(true, false);
					if (actor != null)
					{
						this.fireOwner = actor;
					}
				}
			}
			// A burning actor drops a fire cell each time it has moved more than 0.5 units,
			// measured by MoveActor into fireDistance. The 0.66 argument is the same value the
			// online trail passes as OnlineFireTrailDuration.
			if (this.isOnFire && this.fireDistance > .5f)
			{
				this.fireDistance = 0f;
				Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Fire, this.transform.position, 0.66f, this, true);
			}
			Actor killer = null;
			// Ice cells count only for actors that are not dashing, invulnerable or already
			// frozen. First contact starts a slime timing of slimeDuration, 0.5 seconds, and puts
			// out any fire. While contact lasts the timer runs down, five times slower on ice this
			// actor owns: 0.5 seconds of contact on other ice, 2.5 seconds on its own. At zero the
			// ice cell is put out, the actor freezes and the actor reported with the cell gets
			// Freeze credit for 1 second.
			if (!this.IsDashing && !this.IsInvulnerable && !this.IsFrozen && Singleton<CellManager>.Instance.IsPositionTouchingCellType(this.transform.position, CellManager.CellType.Ice, out killer, true))
			{
				if (!this.isSlimeTiming)
				{
					this.isSlimeTiming = true;
					this.slimeTimer = Actor.slimeDuration;
					if (this.isOnFire)
					{
						this.ToggleFire(false, true);
						if (this is Player)
						{
							(this as Player).metadata.FiresExtinguished++;
						}
					}
				}
				else if (this.slimeTimer > 0f)
				{
					this.slimeTimer -= Time.fixedDeltaTime * ((killer != null && killer == this) ? 0.2f : 1f);
				}
				else
				{
					Singleton<CellManager>.Instance.ExtinguishCellsAt(this.transform.position, CellManager.CellType.Ice, true, 1);
					this.Freeze();
					this.SetKiller(killer, Actor.KillerType.Freeze, 1f);
				}
			}
			else if (this.isSlimeTiming)
			{
				// Off ice, the timer recovers at half speed until it is back at slimeDuration, and
				// then slime timing ends. Leaving after 0.2 seconds of contact, with the timer at
				// 0.3, takes 0.4 seconds to recover.
				if (this.slimeTimer < Actor.slimeDuration)
				{
					this.slimeTimer += Time.fixedDeltaTime * 0.5f;
				}
				else
				{
					this.isSlimeTiming = false;
					this.slimeTimer = 0f;
					if (this.IsSlimed)
					{
						this.IsSlimed = false;
					}
				}
			}
			// The slowdown starts once the timer drops below slimeDuration minus slimeBuffer,
			// which is 0.4. That is after 0.1 seconds on other ice, and it lasts until the
			// recovery above clears it.
			if (this.isSlimeTiming && !this.IsSlimed && this.slimeTimer < Actor.slimeDuration - Actor.slimeBuffer)
			{
				this.IsSlimed = true;
			}
			// ApplyForces adds walk, dash and lunge into the velocity built above, and MoveActor
			// then applies it.
			this.ApplyForces();
			this.MoveActor();
			// The looping sound gets facing alignment times eased speed. It reads velocityStored
			// after the move, so it reflects speed after collisions and the speed cap.
			if ((!this.IsDashing || this.dashTimer > this.dashDuration * 0.8f) && this.IsOnWetFloor && this.wetFloorAudioLoop.isValid())
			{
				Singleton<AudioManager>.Instance.SetEventInstanceParameter(this.wetFloorAudioLoop, "velocity", (Vector2.Dot(this.velocity.normalized, this.transform.up) * .5f + .5f) * Easing.EaseOut(Mathf.Clamp01(this.velocityStored.magnitude / this.speedLimit)));
			}
		}
	}

	/// <summary>
	/// Instantané de la configuration de mouvement d'un joueur. Ne modifie
	/// aucun état : il recopie les champs que FixedUpdate lit
	/// (physicsCollider, vitesses, masques de couches).
	/// </summary>
	internal PlayerMotorConfig G05CaptureMotorConfig()
	{
		// The collider's own unscaled radius goes into the defaults together with lossyScale.x. It
		// is NaN when physicsCollider is not a CircleCollider2D. physicsRadius below is set to the
		// world radius cached in Start.
		CircleCollider2D cc = this.physicsCollider as CircleCollider2D;
		float colliderRadius = cc != null ? cc.radius : float.NaN;

		PlayerMotorConfig config = PlayerMotorConfig.CreateLegacyDefaults(
			Time.fixedDeltaTime,
			colliderRadius,
			this.transform.lossyScale.x);

		// defaultDrag copies the drag in effect now, so a capture taken while sliding on the wet
		// floor records 1 rather than the usual 11.
		config.defaultDrag = this.drag;
		config.speedLimit = this.speedLimit;
		config.turningSpeed = this.turningSpeed;
		config.walkSpeed = this.walkSpeed;
		config.walkSpeedUnarmed = this.walkSpeedUnarmed;
		config.dashSpeed = this.dashSpeed;
		config.dashDuration = this.dashDuration;
		config.dashCooldown = this.dashCooldown;
		config.dashCooldownMoveThreshold = this.dashCooldownMoveThreshold;

		// Rayon physique réellement utilisé (CalculatePushback/MoveActor).
		config.physicsRadius = this.physicsColliderRadius;
		config.dashDistanceInvulnerable = this.dashDistanceInvulnerable;
		config.dashDistance = this.dashDistance;

		config.obstacleMask = this.obstacleLayer;
		config.playerMask = this.playerLayer;
		config.hazardMask = this.hazardLayers;
		config.floorMask = this.floorLayers;
		config.destructablesMask = this.destructablesLayer;
		config.triggerMask = this.triggerLayers;
		config.collisionMask = this.collisionLayer;

		return config;
	}

	/// <summary>Capture pure de l'état de mouvement. Aucun effet.</summary>
	internal PlayerMotorState G05CaptureMotorState(long fixedTick)
	{
		Player player = this as Player;

		// The tick is cast to uint in unchecked code, so a value above uint.MaxValue wraps.
		// isDisarmed is false for actors that are not a Player, and colliderEnabled is false when
		// physicsCollider is missing.
		PlayerMotorState state = new PlayerMotorState
		{
			fixedTick = (uint)fixedTick,
			position = this.transform.position,
			velocity = this.velocity,
			velocityStored = this.velocityStored,
			rotation = this.transform.rotation,
			lastInputMove = this.lastInputMove,
			lastRotation = this.lastRotation,
			actorState = this.actorState,
			colliderEnabled = this.physicsCollider != null && this.physicsCollider.enabled,
			canWalk = this.canWalk,
			canDash = this.canDash,
			canRotate = this.canRotate,
			isDashing = this.IsDashing,
			dashTimer = this.dashTimer,
			dashCooldownTimer = this.dashCooldownTimer,
			dashForce = this.dashForce,
			dashDirection = this.dashDirection,
			currentDashAmt = this.currentDashAmt,
			stopDashOnHazards = this.stopDashOnHazards,
			drag = this.drag,
			slideFactor = this.slideFactor,
			timeScaler = this.timeScaler,
			aimMoveLag = this.aimMoveLag,
			isDisarmed = player != null && player.IsDisarmed,
			isStunned = this.IsStunned,
			isFrozen = this.IsFrozen,
			isLunging = this.isLunging,
			isShowingOff = this.isShowingOff,
			isSpawningIn = this.isSpawningIn,
			isAiming = this.IsAiming,
			isWading = this.isWading,
			isSlimed = this.IsSlimed,
			isFalling = this.isFalling,
			fallTimer = this.fallTimer,
			fallAffordance = this.fallAffordance,
			fallsSaved = this.fallsSaved
		};

		// Drapeaux de contamination (capture seule). Un état est dit
		// "contaminé" s'il influence plausiblement la simulation du mouvement.
		if (this.movingFloor != null)
		{
			state.contaminationFlags |= PlayerMotorContaminationFlags.MovingFloor;
		}
		// Pushback counts while its timer runs or its strength is non-zero. CalculatePushback
		// zeroes both on the first step after the timer is spent, so the flag clears from the next
		// capture on.
		if (this.pushTimer > 0f || this.pushStrength != 0f)
		{
			state.contaminationFlags |= PlayerMotorContaminationFlags.Pushback;
		}
		if (this.IsOnWetFloor)
		{
			state.contaminationFlags |= PlayerMotorContaminationFlags.WetFloor;
		}
		// Powerup, golden-disc and retrieve-charge flags are set only for Player actors; every
		// other actor leaves them clear.
		if (player != null)
		{
			if (EnumExt.HasPowerup(player.activePowerup, PowerupType.ReverseInputs))
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.ReverseInputsPowerup;
			}
			if (EnumExt.HasPowerup(player.activePowerup, PowerupType.MoveFaster))
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.MoveFasterPowerup;
			}
			if (EnumExt.HasPowerup(player.activePowerup, PowerupType.TeleportDisc))
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.TeleportDiscPowerup;
			}
			if (EnumExt.HasPowerup(player.activePowerup, PowerupType.DashThroughWalls))
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.DashThroughWallsPowerup;
			}
			if (EnumExt.HasPowerup(player.activePowerup, PowerupType.Decoy))
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.DecoyPowerup;
			}
			if (player.HasGoldenDisc != Player.HoldingGoldenDisc.No)
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.GoldenDisc;
			}
			if (player.retrieveCharge > 0f)
			{
				state.contaminationFlags |= PlayerMotorContaminationFlags.RetrieveCharge;
			}
		}

		return state;
	}

	// Composants d'actions de la configuration exacte du build local.
	internal PlayableOnlineActionState G05CaptureActionState()
	{
		// Copies the attack, melee and lunge timers and the lunge direction. lastAimDirection is
		// taken from lastRotation, the last facing target, not from lastInputAim. retrieveCharge
		// is 0 for actors that are not a Player.
		Player player = this as Player;
		return new PlayableOnlineActionState
		{
			isCoolingAttack = this.isCoolingAttack,
			attackCooldownTimer = this.attackCooldownTimer,
			meleeTimer = this.meleeTimer,
			lungeCooldownTimer = this.lungeCooldownTimer,
			lungeTimer = this.lungeTimer,
			lungeDirection = this.lungeDirection,
			stopLungeOnHazards = this.stopLungeOnHazards,
			lastAimDirection = this.lastRotation,
			attacksLeft = this.attacksLeft,
			retrieveCharge = player != null ? player.retrieveCharge : 0f
		};
	}

	/// <summary>
	/// Velocity is kept divided by timeScaler between steps: it is multiplied in at the start and
	/// divided out at the end, so timeScaler acts as local time speed for drag, the cap and travel.
	/// Drag multiplies speed by clamp01 of 1 minus drag times the step times timeScaler clamped to
	/// 1..4. At drag 11 and a 0.02 step that is 0.78 per step; at the wet floor's drag 1 it is
	/// 0.98.
	/// </summary>
	protected void MoveActor()
	{
		this.velocity *= this.timeScaler;
		//Lose or gain momentum
		if (this.velocity.magnitude > .0f)
		{
			this.velocity *= Mathf.Clamp01(1f - this.drag * Time.fixedDeltaTime * Mathf.Clamp(this.timeScaler, 1f, 4f));

			// Fire distance uses the previous step's moveAmount, so the trail follows the distance
			// actually travelled after collisions.
			if ((this.isOnFire || this.isBeingExtinguished))
			{
				this.fireDistance += (this.moveAmount * Time.fixedDeltaTime).magnitude;
			}
		}
		else
		{
			this.velocity = Vector2.zero;
		}
		// Syncing transforms makes the physics queries below see current transform positions. The
		// position that CheckForSquishing corrects is written back before the sweep.
		Physics2D.SyncTransforms();
		Vector3 position = this.transform.position;
		this.CheckForSquishing(ref position, 0);
		this.transform.position = position;
		//Prevent player from exceeding speed limit
		this.velocity = Vector2.ClampMagnitude(this.velocity, this.speedLimit * (this.IsDashing ? 2f : 1f) * this.timeScaler);
		//Check for collision/trigger collision
		this.moveAmount = this.velocity;
		this.moveAmount = this.CheckForCollisions(this.moveAmount);
		this.transform.position += (Vector3)this.moveAmount * Time.fixedDeltaTime;
		// velocityStored keeps the scaled, capped, post-collision velocity. Bounce and push
		// responses in CollisionEnter2D and the melee handlers read it.
		this.velocityStored = this.velocity;
		this.velocity /= this.timeScaler;
	}

	/// <summary>
	/// Does nothing for dead actors. The dash hazard stop and CooldownDash run between the dash
	/// force and the lunge force, so the lock flags CooldownDash sets apply before rotation is
	/// decided. Rotation faces back toward the push source while stunned, the show-off direction
	/// while showing off, and otherwise explicit aim or the last move input.
	/// </summary>
	protected void ApplyForces()
	{
		if (this.actorState == Actor.ActorState.Dead)
		{
			return;
		}
		this.velocity += VectorExt.AddForce(this.CalculateWalk(), ForceMode2D.Impulse, 1f) * this.timeScaler * this.slideFactor;
		this.velocity += VectorExt.AddForce(this.CalculateDash(), ForceMode2D.Impulse, 1f) * this.timeScaler * this.slideFactor;
		this.StopDashOnHazards();
		this.CooldownDash();
		this.velocity += VectorExt.AddForce(this.CalculateLunge(), ForceMode2D.Impulse, 1f) * this.timeScaler * this.slideFactor;
		this.StopLungeOnHazards();
		if (this.canRotate && !this.isLunging && !this.IsFrozen && this.actorState == Actor.ActorState.Alive)
		{
			if (this.IsStunned)
			{
				this.RotateSmoothlyTo(this.stunnedDirection);
			}
			else if (this.isShowingOff)
			{
				this.RotateSmoothlyTo(this.showOffDirection);
			}
			else
			{
				this.RotateSmoothlyTo(this.inputAimIsExplicit ? this.ResolveAimDirection() : this.lastInputMove);
			}
		}
		// The walk animation is left alone while the animator is off or the actor is stunned,
		// showing off, frozen or dashing.
		if (!this.character.anim.isActiveAndEnabled || this.IsStunned || this.isShowingOff || this.IsFrozen || this.IsDashing)
		{
			return;
		}
		// MoveSpeed is speed over 11, capped at 2, so speed 22 gives the full 2. Frosti is raised
		// to at least 1 once above 0.25, sliding scales the value by twice slideFactor clamped to
		// 1, and otherwise lunging zeroes it. Speed 5.5 on the wet floor gives 0.5 times 0.5, or
		// 0.25.
		float num = Mathf.Min(this.velocity.magnitude / 11f, 2f);
		if (num > 0.25f && this.character.characterType == CharacterType.Frosti)
		{
			num = Mathf.Max(num, 1f);
		}
		if (this.slideFactor < 1f)
		{
			num *= Mathf.Clamp01(this.slideFactor * 2f);
		}
		else if (this.isLunging)
		{
			num = 0f;
		}
		// The gate has hysteresis: walking starts above 0.3 and stops below 0.2, so a speed near
		// one threshold does not flicker the animation. After standingStillDuration, 0.2 seconds,
		// below the gate, WalkOffset flips once between 0 and 0.5 and stays until walking resumes.
		this.animWalkGate = (this.animWalkGate ? (num > 0.2f) : (num > 0.3f));
		if (!this.animWalkGate)
		{
			num = 0f;
			if (this.standingStillTimer < this.standingStillDuration)
			{
				this.standingStillTimer += Time.fixedDeltaTime;
			}
			else if (!this.isStandingStill)
			{
				this.isStandingStill = true;
				this.walkOffset = !this.walkOffset;
				this.character.anim.SetFloat("WalkOffset", this.walkOffset ? 0f : 0.5f);
			}
		}
		else
		{
			this.isStandingStill = false;
			this.standingStillTimer = 0f;
		}
		this.character.anim.SetFloat("MoveSpeed", num);
	}

	/// <summary>
	/// Actors that are not Alive drop the player bit from collisionLayer so they pass through
	/// players, and remember whether the bit was there. On the return to Alive, only a bit this
	/// actor removed is added back.
	/// </summary>
	protected Vector2 CheckForCollisions(Vector2 moveAmount)
	{
		if (this.actorState != Actor.ActorState.Alive)
		{
			this.playerLayerDropped |= (this.collisionLayer.value & this.playerLayer.value) != 0;
			this.collisionLayer = this.collisionLayer.value & ~this.playerLayer.value;
		}
		else if (this.playerLayerDropped)
		{
			// Only a layer this actor dropped comes back; a decoy never had it.
			this.playerLayerDropped = false;
			this.collisionLayer = this.collisionLayer.value | this.playerLayer.value;
		}
		if (moveAmount.magnitude > 0)
		{
			// A cast along the step's travel against the Teleportal layer calls OnTriggerEnter2D
			// directly, so a portal crossed within one step still teleports. The rest of the move
			// then continues from the new position.
			RaycastHit2D raycastHit2D = Physics2D.CircleCast(base.transform.position, this.physicsColliderRadius, moveAmount.normalized, moveAmount.magnitude * Time.fixedDeltaTime, 1 << LayerMask.NameToLayer("Teleportal"));
			if (raycastHit2D)
			{
				this.OnTriggerEnter2D(raycastHit2D.collider);
			}
			// Obstacles are resolved first, and the trigger sweep uses the resolved move. Up to 16
			// trigger hits are handled: plants receive this actor's damage collider and Debris3D
			// its physics collider. Other trigger types are ignored here.
			moveAmount = this.CollideWithObstacles(moveAmount, 0);
			int num = Physics2D.CircleCast(base.transform.position, this.physicsColliderRadius, moveAmount.normalized, PortPhysics2D.CreateLegacyFilter((int)this.triggerLayers, float.NegativeInfinity, float.PositiveInfinity), this.touchingTriggers, moveAmount.magnitude * Time.fixedDeltaTime);
			if (num > 0)
			{
				for (int i = 0; i < num; i++)
				{
					CollisionBehaviour collisionBehaviour = this.touchingTriggers[i].collider.GetComponent<CollisionBehaviour>();
					if (collisionBehaviour != null)
					{
						if (collisionBehaviour as Plant != null)
						{
							collisionBehaviour.OnTriggerEnter2D(this.damageCollider);
						}
						else if (collisionBehaviour as Debris3D != null)
						{
							collisionBehaviour.OnTriggerEnter2D(this.physicsCollider);
						}
					}
				}
			}
			// The last step is a virtual hook; the base version returns the move unchanged.
			moveAmount = this.SlowDownForHazards(moveAmount);
		}
		return moveAmount;
	}

	protected virtual Vector2 SlowDownForHazards(Vector2 moveAmount)
	{
		return moveAmount;
	}

	/// <summary>
	/// One cast against collisionLayer plus destructables. On a hit both sides get
	/// CollisionEnter2D, the other one with the direction from this actor to it. A decoy never
	/// blocks. A Player that is not a hider stops the move at the hit centroid minus 0.01 along
	/// travel, without changing velocity. Otherwise the move slides: its part along the normal is
	/// removed, 0.01 is backed off, and one more cast is tried. A second hit zeroes the move, and
	/// velocity becomes the result. Moving (10, 10) into a wall with normal (-1, 0) leaves about
	/// (-0.007, 9.993).
	/// </summary>
	protected Vector2 CollideWithObstacles(Vector2 moveAmount, int recursionDepth = 0)
	{
		recursionDepth++;
		RaycastHit2D hit = Physics2D.CircleCast(base.transform.position, this.physicsColliderRadius, moveAmount.normalized, moveAmount.magnitude * Time.fixedDeltaTime, this.collisionLayer | this.destructablesLayer);
		bool hasHit = hit;
		Vector2 hitNormal = hit.normal;
		Collider2D hitCollider = hit.collider;
		Vector2 hitCentroid = hit.centroid;
		if (hasHit)
		{
			this.CollisionEnter2D(hitNormal, hitCollider);
			CollisionBehaviour component = hitCollider.GetComponent<CollisionBehaviour>();
			if (component != null)
			{
				component.CollisionEnter2D((hitCollider.transform.position - base.transform.position).normalized, this.physicsCollider);
			}
			if ((component != null) && (component is Decoy))
			{
				this.moveAmount = moveAmount;
				return this.moveAmount;
			}
			if (component != null)
			{
				Player player = component as Player;
				if (player != null && player.IsHider == false)
				{
					this.moveAmount = hitCentroid - (Vector2)base.transform.position - (moveAmount.normalized * 0.01f);
					return this.moveAmount;
				}
			}
			if (recursionDepth < 2)
			{
				Vector2 moveAmount2 = this.CollideWithObstacles(moveAmount - hitNormal * Vector3.Dot(moveAmount, hitNormal) - moveAmount.normalized * 0.01f, recursionDepth);
				this.moveAmount = moveAmount2;
			}
			else
			{
				this.moveAmount = Vector2.zero;
			}
			this.velocity = this.moveAmount;
		}
		else
		{
			this.moveAmount = moveAmount;
		}
		return this.moveAmount;
	}

	/// <summary>
	/// Pushes an Alive actor away from the first other player collider overlapping it, by the
	/// vector between the two centers times slideFactor. Hide-and-seek exempts hiders during the
	/// seeking phase and seekers during the hiding phase. Decoys are skipped only while any decoy
	/// is active. Up to 16 overlaps are read, but only the first qualifying one is used.
	/// </summary>
	protected virtual void PenetrateActors()
	{
		if (this.actorState != Actor.ActorState.Alive || (((this as Player).IsHider && Singleton<GameManager>.Instance.IsInSeekingPhase) || (Singleton<GameManager>.Instance.IsInHidingPhase && (this as Player).IsSeeker)))
		{
			return;
		}
		int hits = Physics2D.OverlapCircle(base.transform.position, this.physicsColliderRadius, PortPhysics2D.CreateLegacyFilter((int)this.playerLayer, float.NegativeInfinity, float.PositiveInfinity), this.touchingObstacles);
		for (int i = 0; i < hits; i++)
		{
			if (this.touchingObstacles[i].transform.root != this.transform)
			{
				if (Singleton<GameManager>.Instance.activeDecoys.Count <= 0 || !this.touchingObstacles[i].transform.root.GetComponent<Decoy>())
				{
					this.velocity += (Vector2)(base.transform.position - this.touchingObstacles[i].transform.position) * this.slideFactor;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Pushes the actor out of obstacles it overlaps and applies crushing. The overlap uses a
	/// radius 0.01 smaller, so merely touching contacts are ignored. Colliders are checked in order
	/// up to the first overlapping one, which is resolved before the new position is rechecked
	/// recursively. Recursion stops past depth 5, so at most six levels run. Each level refills the
	/// shared touchingObstacles buffer but returns straight after recursing, so no caller resumes a
	/// stale buffer.
	/// </summary>
	public virtual void CheckForSquishing(ref Vector3 newPosition, int recursionDepth = 0)
	{
		if (!this.physicsCollider.enabled || recursionDepth > 5)
		{
			return;
		}
		float num = -0.01f;
		int hits = Physics2D.OverlapCircle(newPosition, this.physicsColliderRadius + num, PortPhysics2D.CreateLegacyFilter((int)this.obstacleLayer, float.NegativeInfinity, float.PositiveInfinity), this.touchingObstacles);
		MovingObstacle movingObstacle = null;
		for (int i = 0; i < hits; i++)
		{
			ColliderDistance2D colliderDistance2D = this.touchingObstacles[i].Distance(this.physicsCollider);
			// On the server or offline, a lethal moving obstacle kills at once through
			// TryLethalMovingObstacleContact and ends the check.
			if (colliderDistance2D.isOverlapped && this.TryLethalMovingObstacleContact(this.touchingObstacles[i]))
				return;
			if (this.touchingObstacles[i].CompareTag("MovingObstacle"))
			{
				movingObstacle = this.touchingObstacles[i].GetComponent<MovingObstacle>();
				// A moving obstacle in its Moving state, and actually moving if it is lethal only
				// while moving, credits its mover. At the top level only, it also carries the
				// actor. A rotating one adds the tangential speed at the contact point. A sliding
				// one adds its velocity, scaled by how far it points along the contact normal.
				if (movingObstacle.movementState == MovingObstacle.MovementState.Moving
					&& (!movingObstacle.lethalOnlyWhileMoving || movingObstacle.IsActuallyMoving))
				{
					if (movingObstacle.moveOwner != null)
					{
						this.SetKiller(movingObstacle.moveOwner, Actor.KillerType.MovingObstacle, 1.5f);
					}
					if (recursionDepth == 0)
					{
						if (movingObstacle.isRotatingObstacle)
						{
							// Contact 2 units right of the pivot with angularVelocity 3 gives
							// speed 6. The perpendicular of (2, 0) is (0, -2), so a clockwise
							// obstacle pushes straight down at 6 and a counter-clockwise one
							// pushes up.
							Vector2 vector = Vector2.Lerp(colliderDistance2D.pointA, colliderDistance2D.pointB, 0.5f) - (Vector2)movingObstacle.transform.position;
							float magnitude = vector.magnitude * movingObstacle.angularVelocity;
							Vector2 vector2 = new Vector2(vector.y, -vector.x);
							if (!movingObstacle.isRotatingClockwise)
							{
								vector2 *= -1f;
							}
							this.velocity += vector2.normalized * magnitude;
						}
						else
						{
							this.velocity += movingObstacle.velocity * Mathf.Clamp01(Vector3.Dot(movingObstacle.velocity.normalized, colliderDistance2D.normal));
						}
					}
					// Still overlapping a moving obstacle after four nested corrections means the
					// actor is trapped. A living actor dies squished; a corpse takes the squished
					// look.
					if (colliderDistance2D.isOverlapped && recursionDepth > 3)
					{
						if (this.actorState == Actor.ActorState.Alive)
						{
							this.Die(Actor.DeathType.squished);
						}
						else
						{
							this.GetSquished();
						}
						return;
					}
				}
			}
			// The push-out is the overlap depth along the separation normal, projected onto any
			// obstacle met on the way, so escaping one wall does not shove the actor into another.
			if (colliderDistance2D.isOverlapped)
			{
				Vector2 a = -colliderDistance2D.normal * colliderDistance2D.distance;
				RaycastHit2D raycastHit2D = Physics2D.CircleCast(newPosition, this.physicsColliderRadius + num, a.normalized, a.magnitude, this.obstacleLayer);
				Vector2 vector3 = a - raycastHit2D.normal * Vector3.Dot(a, raycastHit2D.normal);
				newPosition += (Vector3)vector3;
				this.CheckForSquishing(ref newPosition, recursionDepth + 1);
				return;
			}
		}
	}
	// Seule la transition serveur propriétaire crée ce fait.
	public bool TryLethalMovingObstacleContact(Collider2D contact)
	{
		// Returns false and does nothing unless this actor is Alive, the contact is non-null and
		// tagged MovingObstacle, and the process is offline or the server. The obstacle must also
		// report HasLethalContact. Its mover gets MovingObstacle credit for 1.5 seconds before
		// Die(squished).
		if (this.actorState != Actor.ActorState.Alive || contact == null
			|| (NetMode.PlayableOnline && !NetMode.IsServer)
			|| !contact.CompareTag("MovingObstacle"))
			return false;
		MovingObstacle obstacle = contact.GetComponent<MovingObstacle>();
		if (obstacle == null || !obstacle.HasLethalContact)
			return false;
		if (obstacle.moveOwner != null)
			this.SetKiller(obstacle.moveOwner, Actor.KillerType.MovingObstacle, 1.5f);
		this.Die(Actor.DeathType.squished);
		return true;
	}

	/// <summary>
	/// The normal comes from a sweep: the hit normal for this actor's own cast, or the direction
	/// toward it when another actor's cast hits it. Dead actors ignore the contact, and a lethal
	/// moving obstacle ends it at once.
	/// </summary>
	public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
	{
		if (this.actorState == Actor.ActorState.Dead)
		{
			return;
		}
		if (this.TryLethalMovingObstacleContact(collider))
			return;
		// Outside hide-and-seek, a dash shoves a non-destructable interactive obstacle with an
		// impulse toward it sized by current speed. A stunned actor faster than 66% of speedLimit,
		// 26.4 at 40, shoves it too and loses half its speed.
		if (collider.CompareTag("InteractiveObstacle") && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.HideAndSeek)
		{
			// Obstacles scene are scene-local (not networked objects); on the
			// online client we play their presentation but never mutate them.
			// Les obstacles interactifs sont locaux à chaque processus et ne
			// sont pas des objets réseau : l'autorité applique, le client
			// rejoue la présentation sur son instance locale.
			InteractiveObstacle obstacle = collider.GetComponent<InteractiveObstacle>();
			if (this.IsDashing && obstacle as DestructableObstacle == null)
			{
				PlayableOnlineWorldReplication.Interact(obstacle, (((Vector2)collider.transform.position - (Vector2)this.transform.position).normalized * this.velocity.magnitude), PlayableOnlineWorldReplication.InteractionCause.Attack);
			}
			else if (this.IsStunned && this.velocity.magnitude > this.speedLimit * 0.66f)
			{
				PlayableOnlineWorldReplication.Interact(obstacle, (((Vector2)collider.transform.position - (Vector2)this.transform.position).normalized * this.velocity.magnitude), PlayableOnlineWorldReplication.InteractionCause.Attack);
				this.velocity *= 0.5f;
			}
		}
		// Contact with another actor; decoys are ignored. If this actor's kill credit is itself or
		// the other actor, the other gets Push credit for 2.5 seconds, so a death soon after is
		// credited to them. Fire spreads to an unburnt actor that is not in ice slime timing.
		// During the seeking phase, contact involving a hider stops here without any bounce.
		if (collider.CompareTag("Player"))
		{
			Actor component = collider.GetComponent<Actor>();
			if (component is Decoy)
			{
				return;
			}
			if (this.killer != null)
			{
				if (this.killer == this || this.killer == component)
				{
					this.SetKiller(component, Actor.KillerType.Push, 2.5f);
				}
			}
			if (component.isOnFire && !this.isOnFire && !this.isSlimeTiming)
			{
				this.ToggleFire(true, false);
				this.fireOwner = component;
			}
			if (Singleton<GameManager>.Instance.IsInSeekingPhase && ((this as Player).IsHider || (component as Player).IsHider))
			{
				return;
			}
			// Unless lunging, this actor bounces off with velocityStored reflected on the normal.
			// d is the larger ratio of the two timeScalers, 1 when they are equal; with scalers 1
			// and 2 it is 2, doubling the pushes between them.
			if (!this.isLunging)
			{
				this.velocity = Vector2.Reflect(this.velocityStored, normal) * this.bounciness * this.slideFactor;
			}
			Vector2 b = Vector2.Reflect(this.velocityStored - component.velocityStored, normal);
			float d = Mathf.Max(1f / this.timeScaler * component.timeScaler, 1f / component.timeScaler * this.timeScaler);
			// There are four cases. A walker hit by a dash gets a 0.19-second push along the
			// dasher's motion, sized by half of dashSpeed, with 0.4 seconds of stun. Two walkers
			// trade velocity and a 0.2-second reflected push. Two dashers get three quarters of
			// that push with 0.66 seconds of stun. A dasher hitting a walker shortens its own
			// dash, moving dashTimer up to 66% of dashDuration, and stops dead.
			if (!this.IsDashing)
			{
				if (component.IsDashing)
				{
					this.StopAiming();
					this.StopLunge(true);
					this.StartPushback(component.velocityStored.normalized * d * this.dashSpeed * 0.5f, 0.19f, 0.4f);
					Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash_slam", base.transform.position);
					PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(this, component, (Vector2)base.transform.position, PlayableOnlineMeleeFeedbackState.Dash, 0f);
				}
				else
				{
					this.velocity += component.velocityStored * d * this.slideFactor;
					this.StartPushback(b, 0.2f, 0f);
				}
			}
			else if (component.IsDashing)
			{
				this.StartPushback(b * 0.75f, 0.2f, 0.66f);
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash_slam", base.transform.position);
				PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(this, component, (Vector2)base.transform.position, PlayableOnlineMeleeFeedbackState.Dash, 0f);
			}
			else
			{
				if (this.dashTimer < this.dashDuration * 0.66f) {
					this.dashTimer = this.dashDuration * 0.66f;
				}
				this.velocity = Vector3.zero;
			}
		}
		else if (this.IsFrozen && this.velocityStored.magnitude > this.speedLimit * 0.4f)
		{
			// A frozen actor hitting anything other than a player faster than 40% of speedLimit,
			// 16 at 40, shatters: it dies by melee with its collider off and its character hidden.
			this.Die(Actor.DeathType.melee);
			this.physicsCollider.enabled = false;
			this.character.IsVisible = false;
		}
	}

	public override void OnTriggerStay2D(Collider2D collider)
	{
		// Attaches the actor to a moving floor it stands on. This happens only while unparented,
		// not Falling and not a falling corpse, and when the floor covers the center or
		// LevelManager reports more than 4 hazard contact points around it. The interpolation
		// history is reparented too, so smoothing does not jump, and an AI on the actor is told. A
		// TrapFloor starts falling under a non-dashing actor that is not over solid ground.
		if (collider.CompareTag("MovingFloor") && this.actorState != Actor.ActorState.Falling && (this.actorState != Actor.ActorState.Dead || !this.isFalling) && this.transform.parent == null && (Singleton<LevelManager>.Instance.HazardContactPoints(this.transform.position, this.physicsColliderRadius * 0.95f, true) > 4 || collider.OverlapPoint(this.transform.position)))
		{
			Transform parent = this.transform.parent;
			this.transform.SetParent(collider.transform, true);
			this.interpolatedTransform.ReparentPreviousTransforms(parent, collider.transform);
			this.movingFloor = collider.transform.GetComponent<MovingFloor>();
			if (this.movingFloor != null)
			{
				AI component = base.GetComponent<AI>();
				if (component != null)
				{
					component.OnEnterMovingFloor(this.movingFloor);
				}
			}
		}
		if (collider.CompareTag("TrapFloor") && !this.IsDashing && !Singleton<LevelManager>.Instance.IsPointOnSolidGround(this.transform.position, this.physicsColliderRadius * 0.95f))
		{
			collider.GetComponent<TrapFloor>().StartFalling();
		}
	}

	public override void OnTriggerEnter2D(Collider2D collider)
	{
		// Teleports to the exit portal, offset along the exit's up by the actor radius plus the
		// exit thickness, keeping z. The interpolation history is dropped so the jump is not
		// smoothed. Teleportals stay disabled for two frames so the exit does not send the actor
		// straight back. A dash continues with its trail restarted; otherwise the Teleport
		// animation plays.
		if (this.canUseTeleportal && collider.CompareTag("Teleportal"))
		{
			Vector2 playableTransitionFrom = this.transform.position;
			Teleportal component = collider.GetComponent<Teleportal>();
			Vector2 a = component.exit.transform.position + component.exit.transform.up * (this.physicsColliderRadius + component.exit.thickness);
			this.transform.position = new Vector3(a.x, a.y, this.transform.position.z);
			PlayableOnlineRuntime.NotifyAuthoritativePlayerTeleportal(this as Player,
				playableTransitionFrom,
				a);
			if (this.IsDashing)
			{
				this.dashTrail.Stop();
			}
			this.interpolatedTransform.ForgetPreviousTransforms();
			component.Flash(this.character.Color);
			component.exit.Flash(this.character.Color);
			this.canUseTeleportal = false;
			StartCoroutine(EnableTeleportalCollisionAfterFrames());
			if (this.IsDashing)
			{
				this.dashTrail.Play();
			}
			else
			{
				this.character.anim.SetTrigger("Teleport");
			}
			AI component2 = base.GetComponent<AI>();
			if (component2 != null)
			{
				component2.ReactToTeleportal();
			}
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/teleportal", base.transform.position);
			Singleton<Camera3D>.Instance.Shake(0.25f, 0.1f);
		}
	}

	public override void OnTriggerExit2D(Collider2D collider)
	{
		// Leaves a moving floor unless this is a squished corpse, which stays stuck to it. Exits
		// raised while either object is inactive are ignored.
		if (collider.CompareTag("MovingFloor") && (this.actorState != Actor.ActorState.Dead || !this.character.IsSquished) && this.gameObject.activeInHierarchy && collider.gameObject.activeInHierarchy)
		{
			this.UnparentFromMovingFloor();
		}
	}

	private void UnparentFromMovingFloor()
	{
		// Returns at once without a parent. SetParent is skipped while the actor's own object is
		// inactive, but the interpolation history, any AI and movingFloor are still updated.
		Transform parent = this.transform.parent;
		if (parent == null)
		{
			return;
		}
		if (base.gameObject.activeSelf)
		{
			this.transform.SetParent(null, true);
		}
		this.interpolatedTransform.ReparentPreviousTransforms(parent, null);
		AI component = base.GetComponent<AI>();
		if (component != null)
		{
			component.OnExitMovingFloor();
		}
		this.movingFloor = null;
	}

	private IEnumerator EnableTeleportalCollisionAfterFrames(int frames = 2)
	{
		// Waits the given number of rendered frames, not physics steps, before teleportals work
		// again.
		for (int i = 0; i < frames; i++)
		{
			yield return null;
		}
		this.canUseTeleportal = true;
		yield break;
	}

	protected virtual Vector2 CalculateWalk()
	{
		// While turning is allowed, any move input becomes lastInputMove, which rotation and
		// lunges fall back on. No input clears aimMoveLag, so the post-aim slowdown does not carry
		// into the next walk. This bookkeeping happens even when walking is blocked. The force is
		// input times GetMoveSpeed, so half a stick deflection gives half the force.
		if (this.canRotate)
		{
			if (this.inputMove.magnitude > 0f)
			{
				this.lastInputMove = this.inputMove;
			}
			else
			{
				this.aimMoveLag = 0f;
			}
			if (this.inputAimIsExplicit)
			{
				this.ResolveAimDirection();
			}
		}
		if (!this.canWalk || this.IsStunned || this.isShowingOff || this.IsFrozen || this.isLunging || this.actorState != Actor.ActorState.Alive || this.isSpawningIn)
		{
			return Vector2.zero;
		}
		return this.inputMove * this.GetMoveSpeed();
	}

	protected Vector2 ResolveAimDirection()
	{
		// Prefers explicit aim, then move input, and treats anything shorter than 0.01 as no
		// input. With neither, it keeps the last aim; only if that is also zero does it fall back
		// to lastRotation and then the facing. The result is stored so later calls keep it.
		Vector2 source = this.inputAimIsExplicit ? this.inputAim : this.inputMove;
		if (source.sqrMagnitude > 0.0001f) {
			this.lastInputAim = source.normalized;
		} else if (this.lastInputAim.sqrMagnitude <= 0.0001f) {
			this.lastInputAim = this.lastRotation.sqrMagnitude > 0.0001f ? this.lastRotation.normalized : ((Vector2)this.transform.up).normalized;
		}
		return this.lastInputAim;
	}

	protected virtual float GetMoveSpeed()
	{
		// Starts from walkSpeed 200, or aimSpeed 100 while aiming. After aiming stops while
		// moving, aimMoveLag runs from 1 to 0 over aimMoveLagDuration, 0.5 seconds, blending from
		// aim speed back to walk speed; this call advances it. Slide, wade and slime factors
		// multiply in, and timeScaler only raises speed, clamped to 1..1.75. A slimed actor on the
		// wet floor walks at 200 times 0.25 times 0.33, or 16.5.
		float a = this.walkSpeed;
		if (this.IsAiming)
		{
			a = this.aimSpeed;
		}
		else if (this.aimMoveLag > 0f)
		{
			this.aimMoveLag -= Time.fixedDeltaTime * this.timeScaler * (1f / this.aimMoveLagDuration);
			a = Mathf.Lerp(a, this.aimSpeed, Easing.EaseOut(this.aimMoveLag));
		}
		if (this.slideFactor < 1f)
		{
			a *= this.slideFactor;
		}
		if (this.isWading)
		{
			a *= this.wadeFactor;
		}
		if (this.IsSlimed)
		{
			a *= this.slimedFactor;
		}
		return a * Mathf.Clamp(this.timeScaler, 1f, 1.75f);
	}

	public virtual void StartPushback(Vector2 direction, float duration, float stunDuration = 0f)
	{
		// Only Alive actors are pushed. The push has two parts: an immediate impulse of the
		// direction times 2.5 and timeScaler, and a lingering push of pushSpeed, 500, times the
		// direction's length, which CalculatePushback fades out over duration. A stun duration
		// above 0 turns the actor back toward the push source, zeroes its walk animation, restarts
		// stun timing and cancels show-off.
		if (this.actorState == Actor.ActorState.Alive)
		{
			this.velocity += VectorExt.AddForce(direction * 2.5f * this.timeScaler, ForceMode2D.Impulse, 1f) * this.slideFactor;
			this.pushDuration = duration;
			this.pushTimer = this.pushDuration;
			this.pushDirection = direction.normalized;
			this.pushStrength = this.pushSpeed * direction.magnitude;
			this.EmitFootstep(3, 2f, true);
			if (stunDuration > 0f)
			{
				this.stunnedDirection = -direction;
				this.character.anim.SetFloat("MoveSpeed", 0f);
				this.pushStunDuration = stunDuration;
				this.IsStunned = true;
				this.stunTimer = 0f;
				this.isShowingOff = false;
			}
		}
	}

	protected Vector2 CalculatePushback()
	{
		// Returns this step's lingering push, fading linearly with the time left; halfway through
		// the duration it is half of pushStrength times the step. A falling actor loses its
		// pushback, since the else branch clears both timer and strength.
		if (this.pushTimer > 0f && !this.isFalling)
		{
			float num = this.pushTimer / this.pushDuration;
			float num2 = Mathf.Lerp(0f, this.pushStrength, num);
			this.pushTimer -= Time.fixedDeltaTime * this.timeScaler;
			return this.pushDirection * num2 * Time.fixedDeltaTime;
		}
		this.pushTimer = 0f;
		this.pushStrength = 0f;
		return Vector2.zero;
	}

	protected void RotateSmoothlyTo(Vector2 direction)
	{
		// Converts the direction to degrees and subtracts 90, because the facing is transform.up.
		// Each step turns a fraction of the remaining angle equal to step times timeScaler times
		// turningSpeed: 0.02 times 12 is 0.24. lastRotation keeps the raw, unnormalized direction.
		this.lastRotation = direction;
		Quaternion b = Quaternion.AngleAxis(Mathf.Atan2(direction.y, direction.x) * 57.29578f - 90f, Vector3.forward);
		this.transform.rotation = Quaternion.Slerp(this.transform.rotation, b, Time.fixedDeltaTime * this.timeScaler * this.turningSpeed);
	}

	public void RotateSnapTo(Vector2 direction)
	{
		// Turns at once and drops the interpolation history so the turn is not smoothed. It also
		// rewrites lastInputMove and lastInputAim, so walking and aim fallbacks keep the new
		// facing; a zero direction leaves lastInputAim zero.
		this.lastRotation = direction;
		float z = Mathf.Atan2(direction.y, direction.x) * 57.29578f - 90f;
		this.transform.rotation = Quaternion.AngleAxis(z, Vector3.forward);
		this.interpolatedTransform.ForgetPreviousTransforms();
		this.lastInputMove = direction;
		this.lastInputAim = direction.normalized;
	}

	public void RotateSnapToLastInputMove()
	{
		this.RotateSnapTo(this.lastInputMove);
	}

	protected void TriggerCharacterAnim(string trigger)
	{
		// The gesture is first reported to LecteurDePoses. Creature characters play it as a verb
		// and skip the animator; the others reset and set the trigger, then offer it to the
		// dash-throw overlay.
		SOLVEDEX.Recompenses.LecteurDePoses.GesteDeJeu(this, trigger);
		CharacterCreature creature = this.character as CharacterCreature;
		if (creature != null)
		{
			creature.PlayVerb(trigger);
			return;
		}
		this.character.anim.ResetTrigger(trigger);
		this.character.anim.SetTrigger(trigger);
		DashThrowOverlayPresentation.TryPlay(this.character.anim, trigger, this.IsDashing);
	}

	public void ApplyOnlineMeleeClashPresentation(Vector3 impactPosition, int standingActorCount)
	{
		// Client-side clash effects: the impact line and shake always play. A 0.2-second freeze
		// frame plays only when fewer than three actors stand and event time effects are mirrored.
		this.CreateImpactLine(impactPosition);
		Singleton<Camera3D>.Instance.Shake(0.5f, 0.4f);
		if (standingActorCount < 3 && OnlineTimeEffects.ShouldMirrorEventTimeEffect)
		{
			Singleton<TimeKeeper>.Instance.FreezeFrame(0.2f);
		}
	}

	public void ApplyOnlineMeleeFeedbackPresentation(PlayableOnlineMeleeFeedbackState state, Vector3 impactPosition, float stateValue, Color otherColor, bool projectileShieldHit)
	{
		// Replays one kind of melee feedback sent by the server. A stateValue of 0.5 or more
		// counts as strong. The server sends 1 for a disc blocked at full aim power and for a
		// disarm that removed a weapon, otherwise 0. Every effect checks that its singleton
		// exists, so a scene without one just skips that effect.
		bool strong = stateValue >= 0.5f;
		switch (state)
		{
			case PlayableOnlineMeleeFeedbackState.DiscBlocked:
				// A shield hit pops the shield unless VfxCosmetiques.BouclierPerdu returns true,
				// then adds a ricochet at the impact. Strong hits also shake the camera and slow
				// time.
				if (projectileShieldHit)
				{
					if (!VfxCosmetiques.BouclierPerdu(this)
						&& Singleton<ParticleManager>.InstanceExists)
					{
						Singleton<ParticleManager>.Instance.PlayPFX(
							PFXType.ShieldPop, this.transform.position,
							this.character != null ? this.character.Color : Color.white);
					}
					if (Singleton<GameManager>.InstanceExists
						&& this.character != null)
						PlayOnlineMeleeRico(impactPosition, this.character.Color, true);
					if (strong && Singleton<Camera3D>.InstanceExists)
						Singleton<Camera3D>.Instance.Shake(0.25f, 0.25f);
					if (strong && Singleton<TimeKeeper>.InstanceExists
						&& OnlineTimeEffects.ShouldMirrorEventTimeEffect)
						Singleton<TimeKeeper>.Instance.SlowMoEffect(0.25f, 0.1f, 0.2f, false);
					break;
				}
				// A plain disc block replays the local block in OnMeleeColliderTriggered: impact
				// line, ricochet, block sound, and a shake that is harder but shorter when strong.
				// Strong blocks also get a freeze frame with slow motion.
				if (Singleton<GameManager>.InstanceExists
					&& this.character != null)
				{
					this.CreateImpactLine(impactPosition);
					PlayOnlineMeleeRico(impactPosition, this.character.Color, true);
				}
				if (Singleton<AudioManager>.InstanceExists)
				{
					Singleton<AudioManager>.Instance.PlaySting();
					Singleton<AudioManager>.Instance.PlayOneShotAt(
						"event:/combat/block_disc", this.transform.position);
				}
				if (Singleton<Camera3D>.InstanceExists)
					Singleton<Camera3D>.Instance.Shake(strong ? 1f : 0.5f, strong ? 0.5f : 1f);
				if (Singleton<TimeKeeper>.InstanceExists
					&& OnlineTimeEffects.ShouldMirrorEventTimeEffect)
				{
					Singleton<TimeKeeper>.Instance.FreezeFrame(0.25f);
					if (strong)
						Singleton<TimeKeeper>.Instance.SlowMoEffect(0.3f, 0.1f, 0.2f, false);
				}
				break;
			case PlayableOnlineMeleeFeedbackState.MeleeBlocked:
				if (Singleton<AudioManager>.InstanceExists)
					Singleton<AudioManager>.Instance.PlayOneShotAt(
						"event:/combat/block_melee", this.transform.position);
				break;
			// Deflections place the ricochet 2.5 units ahead of the actor, as the shield branch of
			// OnMeleeColliderTriggered does, instead of at the impact.
			case PlayableOnlineMeleeFeedbackState.MeleeDeflected:
				if (Singleton<GameManager>.InstanceExists
					&& this.character != null)
					PlayOnlineMeleeRico(impactPosition, this.character.Color, false);
				break;
			case PlayableOnlineMeleeFeedbackState.Dash:
				if (Singleton<AudioManager>.InstanceExists)
					Singleton<AudioManager>.Instance.PlayOneShotAt(
						"event:/combat/dash_slam", this.transform.position);
				break;
			case PlayableOnlineMeleeFeedbackState.Disarm:
				// The disarm burst shows only for a strong disarm, one unit from the actor toward
				// the impact, in otherColor.
				if (strong && Singleton<ParticleManager>.InstanceExists)
				{
					Vector3 direction = (impactPosition - this.transform.position).normalized;
					Singleton<ParticleManager>.Instance.PlayPFX(
						PFXType.Disarm, this.transform.position + direction, otherColor);
				}
				if (Singleton<GameManager>.InstanceExists
					&& this.character != null)
					PlayOnlineMeleeRico(this.transform.position, this.character.Color, true, 80f);
				if (Singleton<AudioManager>.InstanceExists)
					Singleton<AudioManager>.Instance.PlayOneShotAt(
						"event:/combat/disarm_hit", this.transform.position);
				break;
		}
	}

	// On rejoue la suite publique des SFX de chute, jamais l'entrée privée.
	public void ApplyOnlineFallPresentation(bool fallStarted, bool fallSaved)
	{
		// Only playable online clients play this. A save plays a footstep, a start plays the hop,
		// and both play when both flags are set.
		if (!NetMode.PlayableOnline || !NetMode.IsClient || (!fallStarted && !fallSaved)
			|| !Singleton<AudioManager>.InstanceExists)
			return;
		if (fallSaved)
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/combat/footstep", this.transform.position);
		if (fallStarted)
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/combat/hop", this.transform.position);
	}
	private void PlayOnlineMeleeRico(Vector3 impactPosition, Color color,
		bool atImpact, float strength = 90f)
	{
		if (!Singleton<GameManager>.InstanceExists)
			return;
		GameManager gm = Singleton<GameManager>.Instance;
		if (gm.VFXRico == null)
			return;
		Vector2 direction = (impactPosition - this.transform.position).normalized;
		if (direction.sqrMagnitude <= 0.0001f)
			direction = this.transform.up;
		float rotation = Mathf.Atan2(direction.y, direction.x)
			* 57.29578f - 90f;
		Vector2 spawnPosition = atImpact
			? (Vector2)impactPosition
			: (Vector2)this.transform.position + direction * 2.5f;
		try
		{
			gm.newVFXRico = gm.VFXRico.Spawn(
				spawnPosition, Quaternion.AngleAxis(rotation, Vector3.forward));
			if (gm.newVFXRico != null)
				gm.newVFXRico.Emit(color, strength);
		}
		catch (System.Exception exception)
		{
			Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MELEE_RICO_SKIPPED reason="
				+ exception.GetType().Name);
		}
	}

	public void PlayOnlineTeleportalPresentation(Vector2 positionAfter)
	{
		// Online counterpart of the portal effects in OnTriggerEnter2D, with the sound played at
		// the destination. A running dash has its trail stopped and replayed.
		VfxCosmetiques.Teleporte(this);
		if (this.IsDashing)
		{
			if (this.dashTrail != null)
			{
				this.dashTrail.Stop();
				this.dashTrail.Play();
			}
		}
		else if (this.character != null)
			this.TriggerCharacterAnim("Teleport");
		if (Singleton<AudioManager>.InstanceExists)
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/environment/teleportal", positionAfter);
		if (Singleton<Camera3D>.InstanceExists)
			Singleton<Camera3D>.Instance.Shake(0.25f, 0.1f);
	}
	public void TriggerOnlinePresentationVerb(string trigger)
	{
		// Empty gesture names and a missing character are ignored.
		if (string.IsNullOrEmpty(trigger) || this.character == null)
			return;
		this.TriggerCharacterAnim(trigger);
	}
	protected void TiltActorTowardsCamera()
	{
		// Poses the visible character and shadow every frame. tiltFactor is 1 while not dead.
		// After death it falls by tiltSpeed per second, one second at the default, or drops to 0
		// at once when squished, lowering the body flat.
		if (this.actorState != Actor.ActorState.Dead)
		{
			this.tiltFactor = 1f;
		}
		else if (this.tiltFactor <= 0f || this.character.IsSquished)
		{
			this.tiltFactor = 0f;
		}
		else
		{
			this.tiltFactor -= Time.deltaTime * this.tiltSpeed;
		}
		// While not dead, the shadow sits under the root with the character and shadow offsets.
		// When dead with a hip joint, it moves 80% of the way to the hip each frame to follow the
		// ragdoll, with its offsets fading with tilt.
		if (this.actorState != Actor.ActorState.Dead || this.character.hipJoint == null)
		{
			this.shadow.transform.position = base.transform.position + this.character.characterOffset + this.character.shadowOffset;
		}
		else
		{
			Vector3 a = new Vector3(this.character.hipJoint.transform.position.x, this.character.hipJoint.transform.position.y, this.shadow.transform.position.z);
			this.shadow.transform.position = Vector3.Lerp(a, this.shadow.transform.position, 0.2f) + this.character.characterOffset * this.tiltFactor + this.character.shadowOffset * this.tiltFactor;
		}
		// The shadow shrinks with hip height: 1.5 times 1 minus the height over 8, so a hip whose
		// z is 4 below hipJointPosZ gives 0.75 of shadowScale. While falling it shrinks by 5 per
		// second relative to shadowScale instead. The listed character types lose it entirely when
		// dead.
		if (this.character.hipJoint != null)
		{
			float num = 8f;
			float num2 = 1.5f * (1f - Mathf.Clamp01((-this.character.hipJoint.position.z + this.character.hipJointPosZ) / num));
			if (this.actorState == Actor.ActorState.Falling)
			{
				num2 = Mathf.Max(this.shadow.transform.localScale.x / this.character.shadowScale - Time.deltaTime * 5f, 0f);
			}
			else if (this.actorState == Actor.ActorState.Dead)
			{
				if (this.character.characterType == CharacterType.Moka || this.character.characterType == CharacterType.Slurpo || this.character.characterType == CharacterType.Fuego || this.character.characterType == CharacterType.Perlo || this.character.characterType == CharacterType.Duetto)
				{
					num2 = 0f;
				}
			}
			this.shadow.transform.localScale = Vector3.one * num2 * this.character.shadowScale;
		}
		// The character is placed at the tilted offset and leaned 25 degrees times tiltFactor
		// about x, with its z turn matching the facing minus 90.
		this.character.transform.localPosition = base.transform.InverseTransformPoint(base.transform.position + this.character.characterOffset * this.tiltFactor);
		this.character.transform.rotation = Quaternion.Euler(25f * this.tiltFactor, 0f, base.transform.eulerAngles.z - 90f);
		// Falling off a cliff, the character drops away after 0.35 seconds, moving (0, 0.25, 1)
		// times 7 for each second past that. At fallTimer 0.55 that is (0, 0.35, 1.4).
		if (this.actorState == Actor.ActorState.Falling && Singleton<LevelManager>.Instance.IsPositionOffCliff(this.transform.position))
		{
			this.character.transform.localPosition += new Vector3(0f, 0.25f, 1f) * Mathf.Max(0f, this.fallTimer - 0.35f) * 7f;
		}
		this.actorPFX.rotation = this.character.transform.rotation;
	}

	public Vector2 GetHazardNormal(Vector2 position, float radius, float circleRadius, out int hits)
	{
		// Samples 16 points on a circle of the given radius, starting at -90 degrees, and tests
		// each for floor within circleRadius. Each point without floor counts as a hit and adds
		// the vector from it back to the center, so the normalized sum points away from the
		// missing floor. No hits, or misses that cancel out, return zero.
		hits = 0;
		int num = 16;
		float num2 = 360 / num;
		Vector2[] array = new Vector2[num];
		Vector2 a = Vector2.zero;
		for (int i = 0; i < num; i++)
		{
			float num3 = -90f + num2 * (float)i;
			array[i] = position + radius * new Vector2(Mathf.Cos(0.017453292f * num3), Mathf.Sin(0.017453292f * num3));
			if (Physics2D.OverlapCircle(array[i], circleRadius, this.floorLayers) == null)
			{
				a += position - array[i];
				hits++;
			}
		}
		if (a == Vector2.zero)
		{
			return Vector2.zero;
		}
		return a.normalized;
	}

	public bool IsPositionOverHazard(Vector2 position)
	{
		// Hazard tests pass LevelManager 1.15 times the physics radius.
		return Singleton<LevelManager>.Instance.IsPositionOverHazard(position, this.physicsColliderRadius * 1.15f);
	}

	public bool IsPositionTouchingHazard(Vector2 position, int minContactPoints = 0)
	{
		return Singleton<LevelManager>.Instance.IsPositionTouchingHazard(position, this.physicsColliderRadius * 1.15f, minContactPoints);
	}

	public bool ActorWillMoveIntoHazard()
	{
		// True only when all three hold: the next step's position touches hazard; the current
		// position has fewer than 8 hazard contact points, so the actor is not already mostly over
		// it; and a point two radii ahead along velocity is over hazard. Dash and lunge hazard
		// stops use it.
		int num = 8;
		return Singleton<LevelManager>.Instance.HazardContactPoints((Vector2)this.transform.position + this.velocity * Time.fixedDeltaTime, this.physicsColliderRadius * 0.95f, false) > 0 && Singleton<LevelManager>.Instance.HazardContactPoints(this.transform.position, this.physicsColliderRadius * 0.95f, true) < num && this.IsPositionOverHazard((Vector2)this.transform.position + this.velocity.normalized * this.physicsColliderRadius * 2f);
	}

	private IEnumerator FallOffCliff()
	{
		// Two stages: 0.3 seconds of waiting, then the animator transform moves from z 0 to 5 over
		// 0.45 seconds before snapping back to zero.
		float timer = 0f;
		while (timer < 0.3f)
		{
			timer += Time.deltaTime;
			yield return null;
		}
		timer = 0f;
		float duration = 0.45f;
		while (timer < duration)
		{
			timer += Time.deltaTime;
			this.character.anim.transform.localPosition = new Vector3(0f, 0f, Mathf.Lerp(0f, 5f, timer / duration));
			yield return null;
		}
		this.character.anim.transform.localPosition = Vector3.zero;
		yield break;
	}

	public virtual void OnDamageColliderTriggered(Collider2D collider)
	{
		// Dead, dashing and invulnerable actors ignore hits, and so do colliders in
		// deflectedColliders. The projectile, melee and disarm branches below each decide death,
		// credit and feedback.
		if (this.actorState == Actor.ActorState.Dead || this.IsDashing || this.IsInvulnerable || this.deflectedColliders.Contains(collider))
		{
			return;
		}
		if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
		{
			Projectile component = collider.GetComponent<Projectile>();
			if (component == null || component.owner == this)
			{
				return;
			}
			// An attacking actor blocks projectiles in its front half. If the projectile is closer
			// to this actor than to its owner, the owner is made to ignore this actor's melee
			// collider for 10 fixed steps. Blocked projectiles do not kill.
			if (this.IsAttacking && Vector3.Dot((component.transform.position - base.transform.position).normalized, base.transform.up) > 0f)
			{
				if ((base.transform.position - component.transform.position).magnitude < (component.transform.position - component.owner.transform.position).magnitude)
				{
					component.owner.DeflectColliderImmediately(this.meleeCollider, 10);
				}
				return;
			}
			// Opponents, or anyone when friendly fire is on, die to the projectile. Golden discs
			// give GoldenDisc credit and other projectiles Disc credit. predictedKillerPlayerID is
			// read before Die and sent with the server notice, or -1 for a disc without an owner.
			if (Singleton<GameManager>.Instance.AreOpponents(this, component) || Singleton<SettingsManager>.Instance.MatchSettings.friendlyFire)
			{
				Disc disc = component as Disc;
				int predictedKillerPlayerID = disc != null && disc.DiscOwner != null
					? disc.DiscOwner.playerID
					: -1;
				if (disc != null && disc.IsGoldenDisc)
				{
					this.SetKiller(component.owner, Actor.KillerType.GoldenDisc, 0f);
				}
				else
				{
					this.SetKiller(component.owner, Actor.KillerType.Disc, 0f);
				}
				if (component.movement == Projectile.Movement.Controlled)
				{
					Player player = this.killer as Player;
					if (player != null)
					{
						player.metadata.ControlledKills++;
					}
				}
				// Except for frozen actors, which shatter in Die instead, the slice direction from
				// projectile to actor is stored in sensDuDernierCoup.
				if (!this.IsFrozen)
				{
					this.sensDuDernierCoup = (this.transform.position - component.transform.position).normalized;
					this.character.Slice((this.transform.position - component.transform.position).normalized);
				}
				if (disc != null && disc.DiscOwner != null)
				{
					this.tueurParDisqueDuDernierCoup = disc.DiscOwner;
				}
				this.Die(Actor.DeathType.disc);
				if (NetMode.IsServer && NetMode.PlayableOnline && disc != null)
				{
					PlayableOnlineRuntime.NotifyAuthoritativeDiscKill(
						disc, this, predictedKillerPlayerID);
				}
				return;
			}
			else if (this.IsFrozen)
			{
				// A teammate's projectile without friendly fire still shatters a frozen actor.
				this.Die(Actor.DeathType.disc);
			}
		}
		else if (collider.CompareTag("MeleeCollider"))
		{
			// Melee hits need a clear line from this actor to the swing collider, with no obstacle
			// between.
			if (Physics2D.Raycast(base.transform.position, (collider.transform.position - base.transform.position).normalized, (collider.transform.position - base.transform.position).magnitude, this.obstacleLayer))
			{
				return;
			}
			if (collider.transform.parent == null)
			{
				Debug.LogWarning("MeleeCollider was missing parent transform");
			}
			else
			{
				// The attacker is the swing collider's parent. The hit is ignored if this actor is
				// attacking and faces the attacker, or if the attacker is unarmed. Opponents die
				// with Melee credit and the attacker is told. Teammates only get Push credit for 2
				// seconds, unless frozen, when they shatter.
				Actor actor = collider.transform.parent.gameObject.GetComponent<Actor>();
				if (actor == null)
				{
					Debug.LogWarning("Attacker could not be found on MeleeCollider");
				}
				else if ((this.IsAttacking && Vector3.Dot((actor.transform.position - base.transform.position).normalized, base.transform.up) > 0f) || !actor.HasWeapon())
				{
					return;
				}
				else
				{
					if (Singleton<GameManager>.Instance.AreOpponents(actor, this) || Singleton<SettingsManager>.Instance.MatchSettings.friendlyFire)
					{
						if (!this.IsFrozen)
						{
							this.sensDuDernierCoup = (this.transform.position - actor.transform.position).normalized;
							this.character.Slice(this.transform.position - actor.transform.position);
						}
						this.SetKiller(actor, Actor.KillerType.Melee, 0f);
						this.Die(Actor.DeathType.melee);
						actor.GetNotifiedOfSuccessfulMeleeKill();
					}
					else
					{
						this.SetKiller(actor, Actor.KillerType.Push, 2f);
						if (this.IsFrozen)
						{
							this.SetKiller(actor, Actor.KillerType.Melee, 0f);
							this.Die(Actor.DeathType.melee);
							actor.GetNotifiedOfSuccessfulMeleeKill();
						}
					}
					return;
				}
			}
		}
		else if (collider.CompareTag("DisarmCollider") && collider.transform.parent != null && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.HideAndSeek)
		{
			// Disarm swings apply outside hide-and-seek, and only with a clear line to a living
			// attacker. The push is 30 times timeScaler away from the swing. Opponents are
			// disarmed, with a burst only if a weapon was held and the actor is not frozen;
			// teammates are just stunned for 0.66 seconds. The server notice carries 1 when a
			// weapon was removed.
			Actor actor = collider.transform.parent.GetComponent<Actor>();
			if (actor == null || actor.actorState == Actor.ActorState.Dead || Physics2D.Raycast(base.transform.position, (collider.transform.position - base.transform.position).normalized, (collider.transform.position - base.transform.position).magnitude, this.obstacleLayer))
			{
				return;
			}
			this.SetKiller(actor, Actor.KillerType.Push, 2f);
			Vector3 disarmDirection = -(collider.transform.position - base.transform.position).normalized * 30f * this.timeScaler;
			bool disarmedWeapon = false;
			if (Singleton<GameManager>.Instance.AreOpponents(actor, this) || Singleton<SettingsManager>.Instance.MatchSettings.friendlyFire)
			{
				if (this.HasWeapon() && !this.IsFrozen) {
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Disarm, base.transform.position - disarmDirection.normalized, actor.character.Color);
					disarmedWeapon = true;
				}
				this.GetDisarmed(disarmDirection);
			}
			else
			{
				this.GetStunned(disarmDirection, 0.66f);
			}
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/disarm_hit", base.transform.position);
			PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(
				this, actor, (Vector2)base.transform.position,
				PlayableOnlineMeleeFeedbackState.Disarm,
				disarmedWeapon ? 1f : 0f);
		}
	}

	public virtual void OnDamageColliderStay(Collider2D collider)
	{
		// Explosions kill non-dashing, non-invulnerable actors on every stay tick. Credit goes to
		// the explosion owner, the hat flies away from the blast and the body burns, falling after
		// death if over hazard. Freeze explosions freeze the actor and credit their owner for
		// freezeDuration plus 0.01, which is 7.01 seconds, just past the freeze.
		if (!this.IsDashing && !this.IsInvulnerable)
		{
			if (collider.CompareTag("Explosion") || collider.CompareTag("ExplosionFire"))
			{
				Explosion component = collider.GetComponent<Explosion>();
				this.SetKiller(component.owner, Actor.KillerType.Explosion, 0f);
				this.Die(Actor.DeathType.explosion);
				if (this.character != null)
				{
					this.character.LoseCurrentHat((this.transform.position - component.transform.position).normalized);
				}
				this.character.IsBurnt = true;
				if (this.IsPositionOverHazard(this.transform.position))
				{
					base.StartCoroutine(this.StartFallAfterDeath());
				}
				else if (!this.isFalling && !this.character.IsSliced)
				{
					this.character.anim.SetBool("IsFalling", false);
					this.character.anim.SetBool("IsBurnt", true);
				}
			}
		}
		if (!this.IsDashing && !this.IsInvulnerable && collider.CompareTag("ExplosionFreeze"))
		{
			this.Freeze();
			this.SetKiller(collider.GetComponent<Explosion>().owner, Actor.KillerType.Freeze, Actor.freezeDuration + 0.01f);
		}
		// Set when TemporaryInvulnerability ends. The first stay afterwards reruns the enter
		// logic, because a collider that is already overlapping sends no new enter event.
		if (this.justBecomeVulernable)
		{
			this.justBecomeVulernable = false;
			this.OnDamageColliderTriggered(collider);
		}
	}

	public virtual void OnMeleeColliderTriggered(Collider2D collider)
	{
		// Handles what this actor's melee swing touches. The ray toward the collider finds the
		// first obstacle in the way and gates the rest.
		if (this.actorState == Actor.ActorState.Dead)
		{
			return;
		}
		RaycastHit2D raycastHit2D = Physics2D.Raycast(base.transform.position, (collider.transform.position - base.transform.position).normalized, (collider.transform.position - base.transform.position).magnitude, this.obstacleLayer);
		// An interactive obstacle reacts only if it is the first obstacle on that ray. It gets an
		// impulse toward it at speedLimit, and wobbly ones play a ricochet sound by material,
		// stone by default. The attacker stops lunging and bounces back at 12 for 0.1 seconds.
		// Because the ray hit something, the gate below returns right after.
		if (collider.CompareTag("InteractiveObstacle"))
		{
			if (raycastHit2D.collider != collider)
			{
				return;
			}
			InteractiveObstacle component = collider.GetComponent<InteractiveObstacle>();
			if (component != null)
			{
				// Online : presentation replay only. The authoritative world owns
				// real loot grants and state transitions.
				PlayableOnlineWorldReplication.Interact(component, ((Vector2)(collider.transform.position - base.transform.position).normalized * this.speedLimit), PlayableOnlineWorldReplication.InteractionCause.Attack);
				if (component is WobblyObstacle)
				{
					string path = "event:/environment/disc_rico_stone";
					switch (component.obstacleMaterial)
					{
					case InteractiveObstacle.ObstacleMaterial.Bamboo:
						path = "event:/environment/disc_rico_bamboo";
						break;
					case InteractiveObstacle.ObstacleMaterial.Tree:
						path = "event:/environment/disc_rico_tree";
						break;
					case InteractiveObstacle.ObstacleMaterial.Wood:
						path = "event:/environment/disc_rico_wood";
						break;
					case InteractiveObstacle.ObstacleMaterial.Shrub:
						path = "event:/environment/disc_rico_shrub";
						break;
					default:
						break;
					}
					Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(path, "velocity", 1f, base.transform);
				}
			}
			this.StopLunge(false);
			this.StartPushback(((base.transform.position - collider.transform.position).normalized * 12f), 0.1f, 0f);
		}
		// Phase discs decide blocking themselves; everything else is blocked by any obstacle on
		// the ray.
		Disc disc = collider.CompareTag("Disc") ? collider.GetComponent<Disc>() : null;
		if ((disc != null && disc.IsPhaseDisc)
			? disc.HasBlockingObstacleBetween(
				base.transform.position, collider.transform.position, this.obstacleLayer)
			: raycastHit2D)
		{
			return;
		}
		// Touching an invulnerable actor or a teammate ends the lunge without damping velocity.
		if (collider.CompareTag("DamageCollider")) {
		Actor other = collider.transform.parent.GetComponent<Actor>();
			if (other.IsInvulnerable || !Singleton<GameManager>.Instance.AreOpponents(other, this))
			{
				this.StopLunge(false);
			}
		}
		else if (collider.CompareTag("Disc") && !this.deflectedColliders.Contains(collider))
		{
			// A disc is blocked unless it is this actor's own disc that cannot yet collide with
			// its owner. It is deflected for 10 fixed steps, and dropped discs need nothing more.
			// A live disc resets the melee timer and sets the attack cooldown to 1.2 times its
			// duration, 0.792 seconds. An actor that still had an attack loses it but gets the
			// short 0.15-second cooldown instead.
			Disc component2 = collider.GetComponent<Disc>();
			if (component2.DiscOwner == this && component2.canCollideWithOwner == false) {
				return;
			}
			this.DeflectCollider(collider, 10);
			if (component2.movement == Projectile.Movement.Dropped || component2.projectileStartedDropped)
			{
				return;
			}
			this.meleeTimer = 0f;
			this.attackCooldownTimer = this.attackCooldownDuration * 1.2f;
			if (this.attacksLeft > 0)
			{
				this.attacksLeft = 0;
				this.isCoolingAttack = true;
				this.attackCooldownTimer = 0.15f;
			}
			this.StopLunge(true);
			this.CreateImpactLine(collider.transform.position);
			Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(collider.transform.position, Quaternion.LookRotation(Vector3.forward, (collider.transform.position - base.transform.position).normalized));
			Singleton<GameManager>.Instance.newVFXRico.Emit(this.character.Color, 90f);
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/block_disc", base.transform.position);
			// Full-power discs hit hard: big shake, freeze frame, slow motion, a bounce, and a
			// push of the relative velocity times 1.2 and d, for 0.3 seconds with 0.8 seconds of
			// stun. A push shorter than 1 is replaced by 80 away from the disc. Weaker discs only
			// shake, freeze a frame and bounce.
			if (component2.aimPower >= 1f)
			{
				Singleton<Camera3D>.Instance.Shake(1f, 0.5f);
				Singleton<TimeKeeper>.Instance.FreezeFrame(0.25f);
				Singleton<TimeKeeper>.Instance.SlowMoEffect(0.3f, 0.1f, 0.2f, false);
				this.velocity = Vector2.Reflect(this.velocityStored, (collider.transform.position - base.transform.position).normalized) * this.bounciness;
				float num = Mathf.Max(1f / this.timeScaler * component2.timeScaler, 1f / component2.timeScaler * this.timeScaler);
				Vector2 vector = -(this.velocityStored - component2.velocityStored) * 1.2f * num;
				if (vector.magnitude < 1f)
				{
					vector = (base.transform.position - collider.transform.position).normalized * 80f;
				}
				this.StartPushback(vector, 0.3f, 0.8f);
			}
			else
			{
				Singleton<Camera3D>.Instance.Shake(0.5f, 1f);
				Singleton<TimeKeeper>.Instance.FreezeFrame(0.25f);
				this.velocity = Vector2.Reflect(this.velocityStored, (collider.transform.position - base.transform.position).normalized) * this.bounciness;
			}
			// The feedback names the disc's owner, or this actor when the disc has none, and marks
			// strength with 1 or 0.
			Actor clashOwner = component2.DiscOwner != null
				? component2.DiscOwner : this;
			PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(this, clashOwner,
				(Vector2)collider.transform.position,
				PlayableOnlineMeleeFeedbackState.DiscBlocked,
				component2.aimPower >= 1f ? 1f : 0f);
		}
		else if (collider.CompareTag("MeleeCollider") || collider.CompareTag("ShieldCollider"))
		{
			// Shield colliders always deflect. Melee colliders deflect only when this actor is not
			// more than slightly behind the swing, meaning the dot with the swing's up is at least
			// -0.25. The pushback is 24 times timeScaler away from the contact, 36 against a melee
			// swing, for 0.4 seconds with 0.4 seconds of stun.
			if (!collider.CompareTag("MeleeCollider") || Vector2.Dot((base.transform.position - collider.transform.position).normalized, collider.transform.up) >= -0.25f)
			{
				this.DeflectCollider(collider, 10);
				this.meleeTimer = 0f;
				this.attackCooldownTimer = this.attackCooldownDuration * 1.2f;
				if (this.attacksLeft > 0)
				{
					this.attacksLeft = 0;
					this.isCoolingAttack = true;
					this.attackCooldownTimer = 0.15f;
				}
				this.StopLunge(true);
				Vector2 a = -(Vector2)((collider.transform.position - base.transform.position).normalized * 24f) * this.timeScaler;
				this.velocity = Vector2.zero;
				if (collider.CompareTag("MeleeCollider"))
				{
					a *= 1.5f;
					Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/block_melee", base.transform.position);
				}
				else if (collider.CompareTag("ShieldCollider"))
				{
					Vector2 normalized = ((Vector2)(collider.transform.position - base.transform.position).normalized);
					float faceRotation = Mathf.Atan2(normalized.y, normalized.x) * 57.29578f - 90f;
					Vector2 faceDirection = (Vector2)base.transform.position + normalized * 2.5f;
					Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(faceDirection, Quaternion.AngleAxis(faceRotation, Vector3.forward));
					Singleton<GameManager>.Instance.newVFXRico.Emit(this.character.Color, 90f);
				}
				this.StartPushback(a, 0.4f, 0.4f);
				PlayableOnlineRuntime.NotifyAuthoritativeMeleeFeedback(this, collider.GetComponentInParent<Actor>(),
					(Vector2)collider.transform.position,
					collider.CompareTag("MeleeCollider")
						? PlayableOnlineMeleeFeedbackState.MeleeBlocked : PlayableOnlineMeleeFeedbackState.MeleeDeflected);
			}
		}
	}

	public virtual void DeflectCollider(Collider2D col, int physicsFrameDelay = 10)
	{
		// Starts a coroutine that puts the collider into deflectedColliders after the next fixed
		// step and removes it physicsFrameDelay fixed steps after the start, 10 by default.
		base.StartCoroutine(this.AllowCollisionAfterDelay(col, physicsFrameDelay));
	}

	public virtual void DeflectColliderImmediately(Collider2D col, int physicsFrameDelay = 10)
	{
		// Adds the collider now as well, so it is ignored from this step on rather than from the
		// next.
		this.deflectedColliders.Add(col);
		this.DeflectCollider(col, physicsFrameDelay);
	}

	protected IEnumerator AllowCollisionAfterDelay(Collider2D col, int physicsFrameDelay)
	{
		// The set holds no count, so when two of these coroutines run for the same collider, the
		// first to finish removes it.
		yield return new WaitForFixedUpdate();
		if (!this.deflectedColliders.Contains(col))
		{
			this.deflectedColliders.Add(col);
		}
		for (int i = 0; i < physicsFrameDelay - 1; i++)
		{
			yield return new WaitForFixedUpdate();
		}
		if (this.deflectedColliders.Contains(col))
		{
			this.deflectedColliders.Remove(col);
		}
		yield break;
	}

	protected void CreateImpactLine(Vector3 location)
	{
		Vector2 normalized = ((Vector2)(location - base.transform.position).normalized);
		float z = Mathf.Atan2(normalized.y, normalized.x) * 57.29578f - 90f;
		Vector2 b = (Vector2)base.transform.position + normalized * 2.5f;
		GameObject gameObject = Singleton<GameManager>.Instance.impactLine.Spawn(b, Quaternion.AngleAxis(z, Vector3.forward));
		ImpactLine component = gameObject.GetComponent<ImpactLine>();
		component.Play(this.character.Color);
	}

	public virtual void OnPickupColliderTriggered(Collider2D collider)
	{
	}

	protected virtual void Update()
	{
		// Frame-rate timers. On clients the attack cooldowns tick here with no release margin. The
		// rest runs in every process: stun, show-off and kill credit, then falling, burning and
		// freezing, and finally the pose.
		if (!NetMode.IsServer)
		{
			this.CooldownAttack(Time.deltaTime, 0f);
		}
		this.CooldownStun();
		this.CooldownShowOff();
		this.RunKillerTimer();
		// A fall is saved when solid ground returns under the actor within fallAffordance, 0.33
		// seconds, and only at normal time speed. The hop sound plays as the timer crosses 15% of
		// fallDuration, about 0.1 seconds at 0.66.
		if (this.isFalling)
		{
			if (this.fallTimer < this.fallDuration)
			{
				if (this.timeScaler == 1f && this.fallTimer < this.fallAffordance && !this.IsPositionOverHazard(base.transform.position) && this.actorState == Actor.ActorState.Falling)
				{
					this.FallSaved();
					Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/footstep", base.transform.position);
				}
				if (this.fallTimer < this.fallDuration * 0.15f && this.fallTimer + Time.deltaTime * this.timeScaler > this.fallDuration * 0.15f)
				{
					Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/hop", base.transform.position);
				}
				this.fallTimer += Time.deltaTime * this.timeScaler;
			}
			else
			{
				// At the end, an actor still Falling dies of the fall; one that died mid-fall,
				// with isFalling still set, just drops into the hazard.
				this.isFalling = false;
				if (this.actorState == Actor.ActorState.Falling)
				{
					this.Die(Actor.DeathType.fall);
				}
				else
				{
					this.FallInHazard();
				}
			}
		}
		// Burning lasts burnDuration, 2.5 seconds of scaled time. The wet floor or an ice slime
		// timing puts it out with steam.
		if (this.isOnFire && this.burnTimer < this.burnDuration)
		{
			this.burnTimer += Time.deltaTime * this.timeScaler;
			if (this.IsOnWetFloor || this.isSlimeTiming)
			{
				this.ToggleFire(false, true);
			}
		}
		else if (this.isOnFire)
		{
			// Burning out kills a living actor, with Fire credit to whoever lit it. The body then
			// falls if over hazard or shows the burnt pose, and the fire state is cleared.
			if (this.actorState != Actor.ActorState.Dead)
			{
				if (this.fireOwner != null)
				{
					this.SetKiller(this.fireOwner, Actor.KillerType.Fire, 0f);
				}
				this.Die(Actor.DeathType.fire);
			}
			if (this.IsPositionOverHazard(base.transform.position))
			{
				base.StartCoroutine(this.StartFallAfterDeath());
			}
			else if (!this.isFalling && !this.character.IsSliced)
			{
				this.character.anim.SetBool("IsFalling", false);
				this.character.anim.SetBool("IsBurnt", true);
			}
			this.character.IsBurnt = true;
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/burnt", base.transform.position);
			this.burnTimer = 0f;
			this.ToggleFire(false, false);
		}
		// Freeze time uses plain deltaTime, not timeScaler. At freezeDuration, 7 seconds, the
		// actor thaws with a sound; ChipOutOfFrozen shortens the wait by adding to freezeTimer.
		if (this.IsFrozen && this.freezeTimer < Actor.freezeDuration)
		{
			this.freezeTimer += Time.deltaTime;
		}
		else if (this.IsFrozen)
		{
			this.Unfreeze();
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/unfreeze", base.transform.position);
		}
		if (this.IsFrozen && this.chipTimer > 0f)
		{
			this.chipTimer -= Time.deltaTime;
		}
		// Posing runs last so it reflects this frame's state changes.
		this.TiltActorTowardsCamera();
	}

	protected virtual void CooldownStun()
	{
		// Stun time runs at timeScaler speed up to pushStunDuration; then the property setter
		// clears the stun and its animator bool.
		if (this.IsStunned && this.stunTimer < this.pushStunDuration)
		{
			this.stunTimer += Time.deltaTime * this.timeScaler;
		}
		else if (this.IsStunned)
		{
			this.IsStunned = false;
		}
	}

	protected virtual void CooldownShowOff()
	{
		// Clears isShowingOff once its timer reaches showOffDuration; the timer itself is not
		// reset here.
		if (this.isShowingOff && this.showOffTimer < this.showOffDuration)
		{
			this.showOffTimer += Time.deltaTime * this.timeScaler;
		}
		else
		{
			this.isShowingOff = false;
		}
	}

	public virtual void SetKiller(Actor killer, Actor.KillerType type = Actor.KillerType.Suicide, float duration = 0f)
	{
		// Overwrites any earlier credit. duration is how long the credit survives before
		// RunKillerTimer clears it. With Push credit of 2.5 seconds, a hazard death within 2.5
		// scaled seconds still goes to the pusher, while 0 clears it on the next Update.
		this.killer = killer;
		this.killerType = type;
		this.killerTimer = duration;
	}

	protected virtual void RunKillerTimer()
	{
		// Counts credit down in scaled time. Once spent, it clears to no killer with type Suicide.
		if (this.killer != null)
		{
			if (this.killerTimer > 0f)
			{
				this.killerTimer -= Time.deltaTime * this.timeScaler;
			}
			else
			{
				this.SetKiller(null, Actor.KillerType.Suicide, 0f);
				this.killerTimer = 0f;
			}
		}
	}

	public virtual bool Dash()
	{
		// Returns whether a dash started. Falling past fallAffordance rules it out, and a frozen
		// actor chips at the ice instead. Within the affordance, a dash saves the fall, but only
		// once: fallsSaved must be 0, and it is reset only when a dash ends on solid ground or
		// Init runs.
		if (this.actorState == Actor.ActorState.Falling && this.fallTimer > this.fallAffordance)
		{
			return false;
		}
		if (this.IsFrozen)
		{
			this.ChipOutOfFrozen();
			return false;
		}
		if (!this.canDash || this.IsStunned || this.isLunging || this.isShowingOff)
		{
			return false;
		}
		if (this.actorState == Actor.ActorState.Falling)
		{
			if (this.fallsSaved != 0)
			{
				return false;
			}
			this.FallSaved();
		}
		this.measuringTape = base.transform.position;
		// Direction is move input, then explicit aim, then the current facing.
		if (this.inputMove.magnitude > 0f)
		{
			this.dashDirection = this.inputMove.normalized;
		}
		else if (this.inputAimIsExplicit && this.inputAim.sqrMagnitude > 0.0001f)
		{
			this.dashDirection = this.ResolveAimDirection();
		}
		else
		{
			this.dashDirection = this.lastRotation.normalized;
		}
		// Walking, turning and dashing stay locked until CooldownDash frees them. The cooldown is
		// dashCooldown, 0.55 seconds, or 0.825 when slimed. The hazard stop is armed when
		// IsDashSafe predicts an unsafe landing.
		this.canWalk = false;
		this.canRotate = false;
		this.canDash = false;
		this.StopAiming();
		this.dashTimer = 0f;
		this.dashCooldownTimer = this.dashCooldown;
		this.dashForce = this.dashSpeed;
		if (this.IsSlimed)
		{
			this.dashCooldownTimer *= 1.5f;
		}
		this.stopDashOnHazards = !this.IsDashSafe(this.dashDirection, false, true, true, false);
		this.IsDashing = true;
		// An immediate kick of 1.5 times speedLimit, 60 at 40, is added. velocityStored is set to
		// that after one step of drag, 0.78 of it at drag 11, so collisions this step already see
		// dash speed.
		this.velocity += this.speedLimit * 1.5f * this.dashDirection * this.timeScaler;
		this.velocityStored = this.velocity * Mathf.Clamp01(1f - this.drag * Time.fixedDeltaTime);
		this.RotateSnapTo(this.dashDirection);
		this.dashTrail.Play();
		return true;
	}

	protected virtual Vector2 CalculateDash()
	{
		// Force falls from dashForce to 0 by EaseIn of elapsed time over dashDuration, so the dash
		// is strongest at the start. The trail particles are angled to the facing; 0.017453292
		// turns degrees into radians.
		if (this.dashTimer < this.dashDuration)
		{
			ParticleSystem.MainModule main = this.dashTrail.main;
			main.startRotation = (360f - this.transform.rotation.eulerAngles.z) * 0.017453292f;
			this.currentDashAmt = Mathf.Lerp(this.dashForce, 0f, Easing.EaseIn(this.dashTimer / this.dashDuration));
			this.dashTimer += Time.fixedDeltaTime * this.timeScaler;
			return this.dashDirection * this.currentDashAmt;
		}
		// Once the duration has passed, the dash ends a single time. An end sound plays unless
		// over hazard. fallsSaved is reset only on solid ground, so a save spent over hazard stays
		// spent.
		if (this.IsDashing)
		{
			if (!this.IsPositionOverHazard(base.transform.position))
			{
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/dash_end", base.transform.position);
			}
			this.IsDashing = false;
			this.dashTimer = this.dashDuration;
			if (this.fallsSaved > 0 && !this.IsPositionOverHazard(base.transform.position))
			{
				this.fallsSaved = 0;
			}
		}
		return Vector2.zero;
	}

	protected void CooldownDash()
	{
		// Runs the dash cooldown in scaled time. Walking and turning stay locked while more than
		// dashCooldownMoveThreshold of it remains, 0.4345 of 0.55 seconds. When less than
		// dashDuration, 0.2 seconds, remains, all three abilities return. In between the flags are
		// left as they are, so with the defaults a dasher stays locked for 0.35 seconds.
		if (this.dashCooldownTimer > 0f)
		{
			this.dashCooldownTimer -= Time.fixedDeltaTime * this.timeScaler;
			if (this.dashCooldownTimer > this.dashCooldownMoveThreshold * this.dashCooldown)
			{
				this.canWalk = false;
				this.canRotate = false;
				return;
			}
			if (this.dashCooldownTimer < this.dashDuration)
			{
				this.canWalk = true;
				this.canRotate = true;
				this.canDash = true;
			}
		}
		else
		{
			this.dashCooldownTimer = 0f;
		}
	}

	protected void StopDash(bool rechargeDash = false, bool reduceVelocity = false)
	{
		// Ends a dash early without the IsDashing setter: the animator bool is cleared and
		// dashTimer is set to the end, so the next CalculateDash finishes the dash. The unused
		// dash time comes off the cooldown. reduceVelocity reverses speed after capping it at half
		// speedLimit and halving it, so 60 becomes -10 at limit 40. rechargeDash clears the
		// cooldown and frees movement unless lunging.
		this.character.anim.SetBool("IsDashing", false);
		if (this.dashTimer < this.dashDuration)
		{
			this.dashCooldownTimer -= this.dashDuration - this.dashTimer;
			this.dashTimer = this.dashDuration;
		}
		if (reduceVelocity)
		{
			this.velocity = -0.5f * Vector2.ClampMagnitude(this.velocity, this.speedLimit * 0.5f);
		}
		if (rechargeDash)
		{
			this.dashCooldownTimer = 0f;
			if (!this.isLunging)
			{
				this.canWalk = true;
				this.canRotate = true;
				this.canDash = true;
			}
		}
	}

	protected virtual void StopDashOnHazards()
	{
		// Acts only for dashes flagged unsafe at the start, while still locked in the dash, not
		// stunned, and past half the duration. If the next step would enter hazard, the dash stops
		// with reversed velocity.
		if (this.stopDashOnHazards && !this.canWalk && !this.IsStunned && this.dashTimer > this.dashDuration * 0.5f)
		{
			if (this.ActorWillMoveIntoHazard())
			{
				this.StopDash(false, true);
			}
		}
	}

	public void ReverseDash()
	{
		// Turns the dash around. Velocity is replaced, not added to, with 1.5 times speedLimit the
		// other way, and elapsed time is capped at half the dash so at least half remains. The
		// IsDashing setter does nothing if the dash was still running.
		this.dashDirection = -this.dashDirection;
		this.IsDashing = true;
		this.velocity = this.speedLimit * 1.5f * this.dashDirection * this.timeScaler;
		this.velocityStored = this.velocity * Mathf.Clamp01(1f - this.drag * Time.fixedDeltaTime);
		this.RotateSnapTo(this.dashDirection);
		if (this.dashTimer > this.dashDuration * 0.5f)
		{
			this.dashTimer = this.dashDuration * 0.5f;
		}
	}

	public virtual bool IsDashSafe(Vector2 dashDirection, bool andNoObstaclesInTheWay = false, bool allowOutOfBounds = true, bool allowHazardInFrontOfEndPoint = true, bool debugGizmos = true)
	{
		return this.IsDashSafeFromPosition(base.transform.position, dashDirection, andNoObstaclesInTheWay, allowOutOfBounds, allowHazardInFrontOfEndPoint, debugGizmos);
	}

	public virtual bool IsDashSafeFromPosition(Vector2 startingPosition, Vector2 dashDirection, bool andNoObstaclesInTheWay = false, bool allowOutOfBounds = true, bool allowHazardInFrontOfEndPoint = true, bool debugGizmos = true)
	{
		// Predicts where a dash would land and whether that is clear of hazard; a sliding actor is
		// never safe. Two points are checked: at dashDistanceInvulnerable, 9.45, and at
		// dashDistance, 11.06, both shifted by the drift of the current velocity. An obstacle hit
		// can slide them along the wall.
		dashDirection = dashDirection.normalized;
		if (this.slideFactor < 1f)
		{
			return false;
		}
		// Drift is the velocity after dashDuration of per-step drag, times 0.8. At drag 11 and a
		// 0.02 step that is 0.78 to the tenth power, about 0.083, so a velocity of 40 adds about
		// 2.7 units.
		Vector2 vector = this.velocity * Mathf.Pow(Mathf.Clamp01(1f - this.drag * Time.fixedDeltaTime), this.dashDuration / Time.fixedDeltaTime) * 0.8f;
		Vector2 vector2 = startingPosition + dashDirection * this.dashDistanceInvulnerable + vector;
		Vector2 vector3 = startingPosition + dashDirection * this.dashDistance + vector;
		MovingFloor movingFloor = null;
		// Landing on a moving floor other than the one under the actor shifts both points back by
		// that floor's motion over the dash.
		if (this.IsPointOnMovingFloor(vector2, ref movingFloor) || this.IsPointOnMovingFloor(vector3, ref movingFloor))
		{
			if (movingFloor != null && movingFloor.transform != base.transform.parent)
			{
				vector2 -= movingFloor.velocity * this.dashDuration;
				vector3 -= movingFloor.velocity * this.dashDuration;
			}
		}
		// Riding a moving floor carries the dash with it, scaled by how much of the path from the
		// start to the first point lies on that floor. If the ray back from the point meets the
		// floor's edge halfway, half the floor's motion is added.
		if (base.transform.parent != null)
		{
			movingFloor = base.transform.parent.GetComponent<MovingFloor>();
			if (movingFloor != null)
			{
				float num = 1f;
				RaycastHit2D raycastHit2D = Physics2D.Raycast(vector2, (startingPosition - vector2).normalized, (startingPosition - vector2).magnitude, this.floorLayers);
				if (raycastHit2D && raycastHit2D.collider == movingFloor.collider)
				{
					num = (raycastHit2D.point - startingPosition).magnitude / (vector2 - startingPosition).magnitude;
				}
				vector2 += movingFloor.velocity * this.dashDuration * num;
				vector3 += movingFloor.velocity * this.dashDuration * num;
			}
		}
		// With DashThroughWalls, an obstacle fails only a request for no obstacles. Otherwise a
		// strict request fails when the hit is more than 30% of dashDistance, about 3.3 units,
		// from the end. Any request fails when the hit point, or one unit back from it, has no
		// floor. Surviving hits slide the landing along the wall from a contact 1.05 radii off it,
		// with the end point 1.61 units past the first.
		RaycastHit2D raycastHit2D2 = Physics2D.CircleCast(startingPosition, this.physicsColliderRadius, dashDirection, (vector3 - startingPosition).magnitude, this.obstacleLayer);
		if (raycastHit2D2)
		{
			Player player = this as Player;
			if (player != null
				&& EnumExt.HasPowerup(player.activePowerup, PowerupType.DashThroughWalls))
			{
				if (andNoObstaclesInTheWay)
				{
					if (debugGizmos)
					{
						Debug.DrawLine(vector2, vector3, Color.red, 3f);
					}
					return false;
				}
			}
			else
			{
				if (andNoObstaclesInTheWay && (raycastHit2D2.point - vector3).magnitude > this.dashDistance * 0.3f)
				{
					if (debugGizmos)
					{
						Debug.DrawLine(vector2, vector3, Color.red, 3f);
					}
					return false;
				}
				if (Physics2D.OverlapPoint(raycastHit2D2.point, this.floorLayers) == null || Physics2D.OverlapPoint(raycastHit2D2.point - dashDirection.normalized, this.floorLayers) == null)
				{
					if (debugGizmos)
					{
						Debug.DrawLine(vector2, vector3, Color.red, 3f);
					}
					return false;
				}
				Vector2 a = vector2 - startingPosition;
				Vector2 b = raycastHit2D2.point - Vector2.Lerp(-raycastHit2D2.normal, this.velocity.normalized, 0.5f) * this.physicsColliderRadius * 1.05f;
				Vector2 b2 = b - startingPosition;
				Vector2 a2 = a - b2;
				Vector2 vector4 = a2 - raycastHit2D2.normal * Vector3.Dot(a2, raycastHit2D2.normal);
				vector2 = b + vector4;
				vector3 = vector2 + vector4.normalized * (this.dashDistance - this.dashDistanceInvulnerable);
			}
		}
		else
		{
			raycastHit2D2 = Physics2D.CircleCast(startingPosition, this.physicsColliderRadius, dashDirection, (vector3 - startingPosition).magnitude, this.obstacleLayer);
			if (raycastHit2D2)
			{
				vector3 = raycastHit2D2.point + Vector2.Reflect(dashDirection, raycastHit2D2.normal) * this.physicsColliderRadius * 1.5f;
			}
		}
		// The midpoint is checked too. Out-of-bounds points and hazard just past the end fail only
		// when the caller disallows them. Debug lines stay for 3 seconds: green for safe, yellow
		// for hazard ahead, red otherwise.
		Vector2 a3 = (vector2 + vector3) * 0.5f;
		if (!allowOutOfBounds && (!Singleton<LevelManager>.Instance.IsInBounds(vector2) || !Singleton<LevelManager>.Instance.IsInBounds(vector3)))
		{
			return false;
		}
		if (!allowHazardInFrontOfEndPoint && this.IsPositionOverHazard(vector3 + dashDirection))
		{
			if (debugGizmos)
			{
				Debug.DrawLine(vector2, vector3, Color.yellow, 3f);
			}
			return false;
		}
		if (!this.IsPositionOverHazard(vector2) && !this.IsPositionOverHazard(a3) && !this.IsPositionOverHazard(vector3))
		{
			if (debugGizmos)
			{
				Debug.DrawLine(vector2, vector3, Color.green, 3f);
			}
			return true;
		}
		if (debugGizmos)
		{
			Debug.DrawLine(vector2, vector3, Color.red, 3f);
		}
		return false;
	}

	protected bool IsPointOnMovingFloor(Vector2 position, ref MovingFloor movingFloor)
	{
		// Uses the first floor collider overlapping a physics-radius circle. Returns true only if
		// it is tagged MovingFloor and has that component; movingFloor ends null whenever the
		// result is false.
		Collider2D collider = Physics2D.OverlapCircle(position, this.physicsColliderRadius, this.floorLayers);
		if (collider && collider.CompareTag("MovingFloor"))
		{
			movingFloor = collider.GetComponent<MovingFloor>();
			if (movingFloor == null)
			{
				return false;
			}
			return true;
		}
		movingFloor = null;
		return false;
	}

	protected virtual void InterruptAttack()
	{
		// Clearing the flag turns off the melee collider through the property.
		this.IsAttacking = false;
	}

	protected IEnumerator InterruptAttackDelayed()
	{
		// Waits two rendered frames before interrupting.
		yield return null;
		yield return null;
		this.InterruptAttack();
		yield break;
	}

	protected virtual void InterruptAttackAnimation()
	{
	}

	protected virtual void CooldownAttack(float deltaSeconds, float releaseEpsilon)
	{
		// Runs the attack, melee and lunge timers. releaseEpsilon lets a timer release when it is
		// within that margin of zero. The server passes a quarter of the fixed step, so at a 0.02
		// step a timer at 0.004 releases this step rather than the next; clients pass 0.
		if (this.attackCooldownTimer > releaseEpsilon)
		{
			this.attackCooldownTimer -= deltaSeconds * this.timeScaler;
		}
		else
		{
			this.attackCooldownTimer = 0f;
			if (this.isCoolingAttack)
			{
				this.isCoolingAttack = false;
			}
		}
		// Each call with the melee timer spent writes IsAttacking false, which keeps the melee
		// collider off between swings.
		if (this.meleeTimer <= releaseEpsilon)
		{
			this.meleeTimer = 0f;
			this.IsAttacking = false;
		}
		else
		{
			this.meleeTimer -= deltaSeconds * this.timeScaler;
		}
		// While the lunge cooldown runs, each call locks walking and turning, overriding what
		// CooldownDash allows. When it ends, a lunge frees them and stops the dash trail.
		if (this.lungeCooldownTimer > releaseEpsilon)
		{
			this.lungeCooldownTimer -= deltaSeconds * this.timeScaler;
			this.canWalk = false;
			this.canRotate = false;
		}
		else
		{
			this.lungeCooldownTimer = 0f;
			if (this.isLunging)
			{
				this.canWalk = true;
				this.canRotate = true;
				this.dashTrail.Stop();
			}
			this.isLunging = false;
		}
	}

	protected virtual Vector2 CalculateLunge()
	{
		// Lunge speed falls from lungeSpeed, 800, to 0 by CubicIn of the time left, strongest at
		// the start, and drops to 0.33 of that when slimed. lungeDuration, 0.1125 seconds, lasts
		// six steps at 0.02.
		if (this.lungeTimer > 0f)
		{
			float num = Mathf.Lerp(0f, this.lungeSpeed, Easing.CubicIn(this.lungeTimer / this.lungeDuration));
			if (this.IsSlimed)
			{
				num *= this.slimedFactor;
			}
			this.lungeTimer -= Time.fixedDeltaTime * this.timeScaler;
			return this.lungeDirection * num;
		}
		return Vector2.zero;
	}

	protected virtual void StopLunge(bool reduceVelocity = true)
	{
		// Only an active lunge is stopped. Damping caps speed at speedLimit times timeScaler and
		// keeps 0.5 times 0.3 of it, so at most 6 at limit 40.
		if (this.lungeTimer > 0f)
		{
			this.lungeTimer = 0f;
			if (reduceVelocity)
			{
				this.velocity = Vector2.ClampMagnitude(this.velocity, this.speedLimit * this.timeScaler) * 0.5f;
				this.velocity *= 0.3f;
			}
		}
	}

	protected void StopLungeOnHazards()
	{
		if (this.isLunging && this.stopLungeOnHazards && this.ActorWillMoveIntoHazard())
		{
			this.StopLunge(true);
		}
	}

	public bool IsLungeSafe(Vector2 attackDirection)
	{
		// The lunge end point is attackDistance, 4.4, ahead, pulled back to the first hit on the
		// Obstacle layer. The lunge is safe when that point is not over hazard.
		Vector2 a = (Vector2)base.transform.position + attackDirection * this.attackDistance;
		RaycastHit2D raycastHit2D = Physics2D.Raycast(base.transform.position, attackDirection, this.attackDistance, 1 << LayerMask.NameToLayer("Obstacle"));
		if (raycastHit2D)
		{
			a = raycastHit2D.point;
		}
		return !this.IsPositionOverHazard(a);
	}

	public virtual void Aim()
	{
		// aimTimer is not advanced here. After aimStartTime, 0.1 seconds, aiming starts and
		// progress runs over aimDuration, 0.9 seconds. At aimTimer 0.55 progress is 0.5, and power
		// is EaseIn of 0.5 times aimMaxPower, clamped to 1. The marker eases toward its spot
		// between start and end at 20 per scaled second, jitters more with power, and grows from
		// 1.15 to 1.5.
		if (this.aimTimer >= this.aimStartTime)
		{
			if (!this.IsAiming)
			{
				this.IsAiming = true;
				this.aimAssistant.SetActive(true);
				this.aimAssistantRenderer.material.color = this.character.Color.SetAlpha(0f);
			}
			float num = Mathf.Clamp01((this.aimTimer - this.aimStartTime) / this.aimDuration);
			this.aimPower = Mathf.Clamp01(Mathf.Lerp(0f, this.aimMaxPower, Easing.EaseIn(num)));
			this.SetAimPowerAnim(this.aimPower);
			this.aimAssistant.transform.localPosition = Vector2.Lerp(this.aimAssistant.transform.localPosition, Vector2.Lerp(this.aimAssistantStartPos, this.aimAssistantEndPos, Easing.EaseIn(num)), Time.deltaTime * this.timeScaler * 20f);
			this.aimAssistant.transform.localPosition += new Vector3(UnityEngine.Random.Range(-0.075f, 0.075f), UnityEngine.Random.Range(-0.1f, 0.1f), 0f) * Easing.EaseIn(num);
			this.aimAssistant.transform.localScale = Vector3.Lerp(Vector3.one * 1.15f, Vector3.one * 1.5f, num);
			// Alpha compares the raw aimTimer with aimDuration: it rises from 0.4 to 1 with
			// progress and holds at 1 from 0.9 seconds on.
			if (this.aimTimer < this.aimDuration)
			{
				this.aimAssistantRenderer.material.SetAlpha(Mathf.Lerp(0.4f, 1f, num));
			}
			else
			{
				this.aimAssistantRenderer.material.SetAlpha(1f);
			}
			// A projectile-sized cast along the facing keeps the marker out of walls. With the hit
			// beyond the start position, the marker sits 0.7 before the hit; otherwise it pulls in
			// to 0.6 inside the start.
			RaycastHit2D raycastHit2D = Physics2D.CircleCast(base.transform.position, Projectile.projectileColliderRadius, base.transform.up, (this.aimAssistant.transform.position - base.transform.position).magnitude + 0.5f, this.obstacleLayer);
			if (raycastHit2D)
			{
				if (base.transform.InverseTransformPoint(raycastHit2D.point).magnitude > this.aimAssistantStartPos.magnitude)
				{
					this.aimAssistant.transform.position = raycastHit2D.point - (Vector2)base.transform.up * 0.7f;
					return;
				}
				this.aimAssistant.transform.localPosition = this.aimAssistantStartPos - this.aimAssistantStartPos.normalized * 0.6f;
			}
		}
		else
		{
			this.aimAssistantRenderer.material.SetAlpha(0f);
		}
	}

	public void ApplyOnlineAimPresentation(bool aiming, float power)
	{
		// Online replay of aiming from a published flag and power. IsAiming goes through the
		// property, so AimStart and AimStop fire on transitions. Unlike Aim, the marker is placed
		// straight at power along its path, with no easing, jitter or wall check.
		power = Mathf.Clamp01(power);
		this.IsAiming = aiming;
		this.aimPower = aiming ? power : 0f;
		if (aiming)
			this.SetAimPowerAnim(power);
		if (this.aimAssistant == null || this.aimAssistantRenderer == null)
			return;
		if (!aiming)
		{
			this.aimAssistant.transform.localPosition = this.aimAssistantStartPos;
			this.aimAssistant.transform.localScale = Vector3.one;
			this.aimAssistantRenderer.material.color = new Color(0f, 0f, 0f, 0f);
			this.aimAssistant.SetActive(false);
			return;
		}
		this.aimAssistant.SetActive(true);
		this.aimAssistant.transform.localPosition = Vector3.Lerp(this.aimAssistantStartPos, this.aimAssistantEndPos, power);
		this.aimAssistant.transform.localScale = Vector3.Lerp(Vector3.one * 1.15f, Vector3.one * 1.5f, power);
		this.aimAssistantRenderer.material.color = ColorExt.SetAlpha(this.character.Color, Mathf.Lerp(0.4f, 1f, power));
	}

	public void SetAimPowerAnim(float power)
	{
		// Writes AimPower clamped to 0..1, only while the character exists and its animator is
		// active.
		if (this.character != null && this.character.anim != null && this.character.anim.isActiveAndEnabled)
			this.character.anim.SetFloat("AimPower", Mathf.Clamp01(power));
	}
	public virtual void StopAiming()
	{
		// Releasing aim while moving sets aimMoveLag to 1, so GetMoveSpeed ramps back from aim
		// speed over 0.5 seconds. The marker is reset and hidden when it exists.
		if (this.IsAiming && this.inputMove.magnitude > 0f)
		{
			this.aimMoveLag = 1f;
		}
		this.IsAiming = false;
		this.aimTimer = 0f;
		this.aimPower = 0f;
		if (this.aimAssistant != null)
		{
			this.aimAssistant.transform.localPosition = this.aimAssistantStartPos;
			this.aimAssistantRenderer.material.color = new Color(0f, 0f, 0f, 0f);
			this.aimAssistant.SetActive(false);
		}
	}

	public virtual bool Attack()
	{
		// Returns whether the attack was taken. Stunned, showing-off or aiming actors cannot
		// attack, and a frozen actor chips at the ice and returns true. An attack needs an attack
		// left, or no weapon and the ability to disarm.
		if (this.IsStunned || this.isShowingOff || this.IsAiming)
		{
			return false;
		}
		if (this.IsFrozen)
		{
			this.ChipOutOfFrozen();
			return true;
		}
		if (this.attacksLeft > 0 || (!this.HasWeapon() && this.CanDisarm()))
		{
			// A running dash ends early, without recharge. The timers are set to cooldown 0.66,
			// melee 0.2, lunge cooldown 0.5 and lunge 0.1125 seconds. Direction is explicit aim,
			// else the walking direction when walking is allowed, else the facing. The kick is
			// 0.66 of speedLimit, 26.4 at 40.
			if (this.IsDashing)
			{
				this.StopDash(false, false);
			}
			this.isCoolingAttack = true;
			this.attackCooldownTimer = this.attackCooldownDuration;
			this.meleeTimer = this.attackDuration;
			this.isLunging = true;
			this.lungeCooldownTimer = this.lungeCooldownDuration;
			this.lungeTimer = this.lungeDuration;
			this.lungeDirection = this.inputAimIsExplicit ? this.ResolveAimDirection() : (this.canWalk ? this.lastInputMove.normalized : this.lastRotation.normalized);
			this.RotateSnapTo(this.lungeDirection);
			this.stopLungeOnHazards = !this.IsLungeSafe(this.lungeDirection);
			this.velocity += this.speedLimit * 0.66f * this.lungeDirection * this.timeScaler * this.slideFactor;
			this.velocityStored = this.velocity * Mathf.Clamp01(1f - this.drag * Time.fixedDeltaTime);
			// The swing always plays at normal speed.
			this.character.anim.SetFloat("AttackSpeed", 1f);
			this.SetAimPowerAnim(0f);
			// Only an armed attack enables the melee collider and spends an attack: with 1 left it
			// plays AttackRight, with 2 AttackLeft. An unarmed disarm lunge moves without a melee
			// hit box. The dust burst is doubled in size and speed and then set back to 1.
			if (this.HasWeapon())
			{
				this.IsAttacking = true;
				this.UpdateDustTrailColor();
				ParticleSystem.MainModule main;
				if (TryGetLiveParticleMain(this.dustTrail, out main))
				{
					main.startSizeMultiplier = 2f;
					main.startSpeedMultiplier = 2f;
					this.dustTrail.Emit(3);
					main.startSizeMultiplier = 1f;
					main.startSpeedMultiplier = 1f;
				}
				// TriggerCharacterAnim already reports the presented gesture.
				if (this.attacksLeft == 1)
				{
					this.TriggerCharacterAnim("AttackRight");
				}
				else if (this.attacksLeft == 2)
				{
					this.TriggerCharacterAnim("AttackLeft");
				}
				this.attacksLeft--;
			}
			return true;
		}
		return false;
	}

	protected virtual bool HasWeapon()
	{
		// Base actors hold no weapon, cannot disarm, and ignore the kill notice. These hooks
		// decide the melee, disarm and attack rules above.
		return false;
	}

	protected virtual bool CanDisarm()
	{
		return false;
	}

	protected virtual void GetNotifiedOfSuccessfulMeleeKill()
	{
	}

	public virtual void GetDisarmed(Vector3 disarmDirection)
	{
		// Armed or frozen actors are stunned for 0.8 seconds, others for 0.5.
		this.GetStunned(disarmDirection, this.GetDisarmedStunDuration());
	}

	protected virtual float GetDisarmedStunDuration()
	{
		if (this.IsFrozen || this.HasWeapon())
		{
			return 0.8f;
		}
		return 0.5f;
	}

	protected virtual void GetStunned(Vector3 disarmDirection, float stunDuration = 0.66f)
	{
		// Interrupts the attack, shows a ricochet facing the push, stops aiming and halts before a
		// 0.5-second push. An actor already stunned is pushed with a stun of 0, so the running
		// stun is not restarted.
		this.InterruptAttack();
		this.InterruptAttackAnimation();
		Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(base.transform.position, Quaternion.LookRotation(Vector3.forward, disarmDirection.normalized));
		Singleton<GameManager>.Instance.newVFXRico.Emit(this.character.Color, 80f);
		this.StopAiming();
		this.velocity = Vector3.zero;
		this.StartPushback(disarmDirection, 0.5f, (!this.IsStunned) ? stunDuration : 0f);
	}

	protected virtual void ToggleFire(bool onFire, bool extinguishPFX = false)
	{
		// Steam plays only when a burning actor is put out with extinguishPFX, and the extinguish
		// sound only during play. Ignition on the wet floor is refused and leaves all state
		// unchanged. Going out with extinguishPFX stops the fire effect but leaves it active so
		// live particles can finish; without it the effect is hidden. burnTimer restarts either
		// way.
		if (extinguishPFX && this.isOnFire && !onFire)
		{
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SteamBurst, base.transform.position, base.transform);
            if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing) {
				Debug.Log("EXTINGUISH");
                Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/fire_extinguish", base.transform.position);
            }
		}
		if (onFire && this.IsOnWetFloor)
		{
			return;
		}
		if (onFire)
		{
			if (this.onFirePFX != null)
			{
				this.onFirePFX.gameObject.SetActive(true);
				this.onFirePFX.Play();
			}
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/combat/fire_ignite", base.transform.position);
			this.fireAudioLoop = Singleton<AudioManager>.Instance.PlayLooping(
				"event:/combat/fire_loop", base.transform);
		}
		else
		{
			if (this.onFirePFX != null && !extinguishPFX)
			{
				this.onFirePFX.gameObject.SetActive(false);
			}
			if (this.onFirePFX != null)
			{
				this.onFirePFX.Stop();
			}
			if (this.fireAudioLoop.isValid())
			{
				Singleton<AudioManager>.Instance.StopLooping(this.fireAudioLoop, true);
			}
		}
		this.isOnFire = onFire;
		this.burnTimer = 0f;
	}

	public void ApplyOnlineFirePresentation(
		bool onFire, bool playExtinguishPresentation)
	{
		// Client replay of burning. The known and active flags make ignition effects play only on
		// a change to burning or on the first report, and stop effects only on a change from
		// burning. A first report of not burning is just recorded. Stopping clears the particles
		// at once and stops this method's own loop, which is separate from fireAudioLoop.
		bool started = onFire && (!this.onlineFirePresentationKnown
			|| !this.onlineFirePresentationActive);
		bool stopped = !onFire && this.onlineFirePresentationKnown
			&& this.onlineFirePresentationActive;
		this.onlineFirePresentationKnown = true;
		this.onlineFirePresentationActive = onFire;
		if (this.onFirePFX != null)
		{
			if (onFire)
			{
				this.onFirePFX.gameObject.SetActive(true);
				if (started)
					this.onFirePFX.Play();
			}
			else if (stopped)
			{
				this.onFirePFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				this.onFirePFX.gameObject.SetActive(false);
			}
		}
		if (started)
		{
			if (this.character != null)
				this.character.SetFacialExpression(
					FacialExpression.panic, 0.7f);
			if (Singleton<AudioManager>.InstanceExists)
			{
				Singleton<AudioManager>.Instance.PlayOneShotAt(
					"event:/combat/fire_ignite", this.transform.position);
				this.onlineFireAudioLoop = Singleton<AudioManager>
					.Instance.PlayLooping("event:/combat/fire_loop",
						this.transform);
			}
		}
		if (!stopped)
			return;
		if (this.onlineFireAudioLoop.isValid()
			&& Singleton<AudioManager>.InstanceExists)
			Singleton<AudioManager>.Instance.StopLooping(
				this.onlineFireAudioLoop, true);
		this.onlineFireAudioLoop = default;
		if (!playExtinguishPresentation)
			return;
		if (Singleton<ParticleManager>.InstanceExists)
			Singleton<ParticleManager>.Instance.PlayPFX(
				PFXType.SteamBurst, this.transform.position, this.transform);
		if (Singleton<AudioManager>.InstanceExists)
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/combat/fire_extinguish", this.transform.position);
	}

	public void ApplyOnlineFireTrailPresentation(bool onFire,
		Vector2 authoritativePosition, bool positionDiscontinuity)
	{
		// Client replay of the fire trail from authoritative positions. Not burning, a reported
		// discontinuity, or no known previous position resets the tracker instead of laying cells.
		// Each sample adds its distance, and past 0.5 one cell is registered at the current
		// position. A jump over 1 unit in one sample also backfills cells every 0.5 back along the
		// travel, up to 64. A jump of 1.8 backfills 4, the last 0.2 beyond the previous position.
		if (!onFire || positionDiscontinuity
			|| !this.onlineFireTrailPositionKnown)
		{
			this.onlineFireTrailPositionKnown = onFire;
			this.onlineFireTrailPosition = authoritativePosition;
			this.onlineFireTrailDistance = 0f;
			return;
		}
		Vector2 movedBy = authoritativePosition - this.onlineFireTrailPosition;
		this.onlineFireTrailPosition = authoritativePosition;
		float movedDistance = movedBy.magnitude;
		if (movedDistance <= 0f || !Singleton<CellManager>.InstanceExists)
			return;
		this.onlineFireTrailDistance += movedDistance;
		if (this.onlineFireTrailDistance <= 0.5f)
			return;
		Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Fire,
			authoritativePosition, OnlineFireTrailDuration, this, true);
		this.onlineFireTrailDistance = 0f;
		if (movedDistance <= 1f)
			return;
		float registered = 0f;
		Vector2 travelDirection = movedBy.normalized;
		int catchUpCells = 0;
		while (registered < movedDistance
			&& catchUpCells < OnlineFireTrailMaximumCatchUpCells)
		{
			registered += 0.5f;
			catchUpCells++;
			Singleton<CellManager>.Instance.RegisterCell(
				CellManager.CellType.Fire,
				authoritativePosition - travelDirection * registered,
				OnlineFireTrailDuration, this, true);
		}
	}

	public void ResetOnlineFirePresentation()
	{
		// Forgets the tracked fire state so the next report counts as the first, and clears any
		// effect and online loop.
		this.onlineFirePresentationKnown = false;
		this.onlineFirePresentationActive = false;
		this.onlineFireTrailPositionKnown = false;
		this.onlineFireTrailPosition = Vector2.zero;
		this.onlineFireTrailDistance = 0f;
		if (this.onFirePFX != null)
		{
			this.onFirePFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			this.onFirePFX.gameObject.SetActive(false);
		}
		if (this.onlineFireAudioLoop.isValid()
			&& Singleton<AudioManager>.InstanceExists)
			Singleton<AudioManager>.Instance.StopLooping(
				this.onlineFireAudioLoop, true);
		this.onlineFireAudioLoop = default;
	}

	protected virtual void Freeze()
	{
		// Unless already facing mostly down, meaning the facing's dot with down is at least 0.2,
		// the actor snaps to face down with a small random sideways tilt. Freezing resets the
		// freeze and chip timers and puts fire out with steam.
		if (Vector2.Dot(this.transform.up, new Vector2(0f, -1f)) < 0.2f)
		{
			this.RotateSnapTo(new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), -1f).normalized);
		}
		this.IsFrozen = true;
		this.freezeTimer = 0f;
		this.chipTimer = 0f;
		this.ToggleFire(false, true);
		Singleton<AudioManager>.Instance.PlayOneShotAttached("event:/powerups/ice_freeze", base.gameObject);
	}

	protected virtual void Unfreeze()
	{
		// IsFrozen is cleared before IsSlimed, so the slimed change reaches the character, and all
		// ice timing resets.
		this.frozenParticles.Play();
		this.IsFrozen = false;
		this.freezeTimer = 0f;
		this.IsSlimed = false;
		this.isSlimeTiming = false;
		this.slimeTimer = 0f;
	}

	/// <summary>Rejoue la secousse de sortie de glace quand la parité publiée change, sans rejouer un état déjà connu.</summary>
	public void ApplyOnlineChipPresentation(bool chipParity, bool frozen)
	{
		// The first call only records the parity. After that, a flip plays the chip effects if the
		// actor is still frozen.
		bool changed = this.onlineChipPresentationKnown
			&& chipParity != this.onlinePresentedChipParity;
		this.onlineChipPresentationKnown = true;
		this.onlinePresentedChipParity = chipParity;
		if (!changed || !frozen)
			return;
		if (Singleton<AudioManager>.InstanceExists)
			Singleton<AudioManager>.Instance.PlayOneShotAt(
				"event:/combat/hop", this.transform.position);
		if (this.character != null)
			this.TriggerCharacterAnim("ChipOut");
		if (this.frozenBlockAnimator != null)
			this.frozenBlockAnimator.SetTrigger("Jiggle");
	}

	public void ResetOnlineChipPresentation()
	{
		this.onlineChipPresentationKnown = false;
		this.onlinePresentedChipParity = false;
	}
	protected virtual void ChipOutOfFrozen()
	{
		// Rate-limited by chipTimer, 0.2 seconds, which Update counts down while frozen. Each chip
		// nudges the block one unit of speed in a random direction, times slideFactor. It also
		// adds a twelfth of freezeDuration, about 0.58 seconds, to freezeTimer, so 12 chips end a
		// fresh 7-second freeze. The parity flip lets clients see each chip.
		if (this.chipTimer <= 0f)
		{
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/hop", base.transform.position);
			this.velocity += new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized * this.slideFactor;
			this.TriggerCharacterAnim("ChipOut");
			this.frozenBlockAnimator.SetTrigger("Jiggle");
			this.chipTimer = 0.2f;
			this.freezeTimer += Actor.freezeDuration / 12f;
			this.onlineChipParity = !this.onlineChipParity;
		}
	}

	protected virtual void FallInHazard()
	{
		// Ends an actor in a hazard: frozen state off, physics and damage colliders off, fire out
		// with steam. Off-cliff deaths puff a cloud 8 units along the character's local z; others
		// splash.
		this.IsFrozen = false;
		this.character.anim.SetBool("IsFalling", false);
		this.character.FallInHazard();
		this.physicsCollider.enabled = false;
		this.DisableColliders();
		this.ToggleFire(false, true);
		if (Singleton<LevelManager>.Instance.IsPositionOffCliff(base.transform.position))
		{
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CloudPuff, this.character.transform.position + this.character.transform.TransformDirection(new Vector3(0f, 0f, 8f)), null);
		}
		else
		{
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splash, base.transform.position, null);
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.WaterBubbles, base.transform.position, null);
		}
	}

	public virtual void GetSquished()
	{
		// Squishing is the explosion visuals plus the physics collider turned off.
		this.GetExploded();
		this.physicsCollider.enabled = false;
	}

	protected virtual void GetExploded()
	{
		// imageDeLEclaboussureTue equals the current frame only while Die handles a death whose
		// splatter was already predicted, so that splatter does not play twice. The body then
		// shows squished, faces down and leaves three splat decals.
		if (this.imageDeLEclaboussureTue != Time.frameCount)
		{
			Singleton<ParticleManager>.Instance.PlayPFXFor(this,
				PFXType.Splatter, this.transform.position, this.character.Color);
		}
		this.character.IsSquished = true;
		this.RotateSnapTo(new Vector2(0f, -1f));
		this.PrintSplatDecalsOnFloor();
	}

	// Applique sur l'objet local déjà désactivé la présentation stable de l'écrasement.
	public void ApplyOnlineExplosionDeathPresentation(bool eclaboussureTue = false)
	{
		// A true eclaboussureTue skips the splatter. Unlike GetExploded, this prints no decals.
		if (this.character == null)
			return;
		if (!eclaboussureTue && Singleton<ParticleManager>.InstanceExists)
			Singleton<ParticleManager>.Instance.PlayPFXFor(this,
				PFXType.Splatter, this.transform.position, this.character.Color);
		this.character.IsSquished = true;
		this.RotateSnapTo(new Vector2(0f, -1f));
	}

	public void ApplyOnlineBurntPresentation(bool burnt)
	{
		// Sets the burnt look; a dead, unsliced body also gets the burnt pose with falling
		// cleared.
		if (this.character == null)
			return;
		this.character.IsBurnt = burnt;
		if (burnt && this.actorState == Actor.ActorState.Dead
			&& !this.character.IsSliced && this.character.anim != null)
		{
			this.character.anim.SetBool("IsFalling", false);
			this.character.anim.SetBool("IsBurnt", true);
		}
	}

	public void ApplyOnlineHatLossPresentation(Vector3 direction)
	{
		if (this.character == null)
			return;
		// Any exception is logged with its type only and swallowed.
		try
		{
			this.character.LoseCurrentHat(direction);
		}
		catch (System.Exception exception)
		{
			Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_HAT_LOSS_SKIPPED reason="
				+ exception.GetType().Name);
		}
	}

	/// <summary>
	/// Replays the Debris3D trigger sweep of CheckForCollisions outside
	/// trigger callbacks. Debris may broadcast scene-local cosmetic
	/// confetti; this client never mutates the authoritative level.
	/// </summary>
	public int ApplyOnlineDebrisSweepPresentation(Vector2 from, Vector2 to,
		Vector2 presentedVelocity)
	{
		// Returns how many debris were entered. Only playable online clients replay this, and
		// never while dashing. Travel must be positive and finite, and NaN fails the first test
		// too. The static hit buffer of 16 is created on first use.
		if (!NetMode.PlayableOnline || !NetMode.IsClient
			|| this.physicsCollider == null || this.IsDashing)
			return 0;
		Vector2 travel = to - from;
		float distance = travel.magnitude;
		if (!(distance > 0f) || float.IsInfinity(distance))
			return 0;
		float radius = this.ResolveOnlinePhysicsRadius();
		if (!(radius > 0f))
			return 0;
		if (Actor.onlineDebrisSweepHits == null)
			Actor.onlineDebrisSweepHits = new RaycastHit2D[16];
		int hits = Physics2D.CircleCast(from, radius, travel / distance,
			PortPhysics2D.CreateLegacyFilter(
				this.triggerLayers, float.NegativeInfinity,
				float.PositiveInfinity),
			Actor.onlineDebrisSweepHits, distance);
		if (hits <= 0)
			return 0;
		// Local prediction can differ after an authoritative hit. Presentation
		// flow follows the authoritative velocity and restores the predicted
		// value immediately afterwards.
		Vector2 predictedVelocity = this.velocityStored;
		// The finally block restores velocityStored even if a debris handler throws.
		this.velocityStored = presentedVelocity;
		int presented = 0;
		try
		{
			for (int index = 0; index < hits; index++)
			{
				Collider2D collision = Actor.onlineDebrisSweepHits[index].collider;
				Debris3D debris = collision != null
					? collision.GetComponent<CollisionBehaviour>()
						as Debris3D
					: null;
				if (debris == null)
					continue;
				debris.OnTriggerEnter2D(this.physicsCollider);
				presented++;
			}
		}
		finally
		{
			this.velocityStored = predictedVelocity;
		}
		return presented;
	}

	/// <summary>
	/// Replays the melee swing's contact with Debris3D objects on the online
	/// client, each debris entered at most once per swing.
	/// </summary>
	public int ApplyOnlineMeleeDebrisPresentation(Collider2D attackCollider,
		HashSet<int> alreadyEntered)
	{
		// The swing's first path is turned into world points with its offset. Their centroid and
		// the farthest vertex give a broad circle, widened by 1, for an overlap on the Particle3D
		// layer, which must exist. Each debris candidate, treated as a circle with its larger
		// bounds extent, must overlap the convex swing polygon. Instance ids go into the caller's
		// set, so later calls in the same swing skip them.
		if (!NetMode.PlayableOnline || !NetMode.IsClient
			|| alreadyEntered == null)
			return 0;
		PolygonCollider2D swing = attackCollider as PolygonCollider2D;
		if (swing == null || swing.pathCount < 1)
			return 0;
		if (Actor.onlineMeleeDebrisPath == null)
		{
			Actor.onlineMeleeDebrisPath = new List<Vector2>(16);
			Actor.onlineMeleeDebrisPolygon = new Vector2[16];
			Actor.onlineMeleeDebrisCandidates = new Collider2D[32];
		}
		Actor.onlineMeleeDebrisPath.Clear();
		swing.GetPath(0, Actor.onlineMeleeDebrisPath);
		int pointCount = Actor.onlineMeleeDebrisPath.Count;
		if (pointCount < 3)
			return 0;
		// The polygon buffer only grows, for paths longer than 16 points; candidates are capped at
		// 32.
		if (Actor.onlineMeleeDebrisPolygon.Length < pointCount)
			Actor.onlineMeleeDebrisPolygon = new Vector2[pointCount];
		Transform swingTransform = swing.transform;
		Vector2 center = Vector2.zero;
		for (int index = 0; index < pointCount; index++)
		{
			Vector2 worldPoint = swingTransform.TransformPoint(
				Actor.onlineMeleeDebrisPath[index] + swing.offset);
			Actor.onlineMeleeDebrisPolygon[index] = worldPoint;
			center += worldPoint;
		}
		center /= (float)pointCount;
		float reach = 0f;
		for (int index = 0; index < pointCount; index++)
			reach = Mathf.Max(reach,
				(Actor.onlineMeleeDebrisPolygon[index] - center).magnitude);
		int debrisLayer = LayerMask.NameToLayer("Particle3D");
		if (debrisLayer < 0)
			return 0;
		int candidateCount = Physics2D.OverlapCircle(center, reach + 1f,
			PortPhysics2D.CreateLegacyFilter(1 << debrisLayer,
				float.NegativeInfinity, float.PositiveInfinity),
			Actor.onlineMeleeDebrisCandidates);
		int presented = 0;
		for (int index = 0; index < candidateCount; index++)
		{
			Collider2D candidate = Actor.onlineMeleeDebrisCandidates[index];
			Debris3D debris = candidate != null
				? candidate.GetComponent<Debris3D>() : null;
			if (debris == null
				|| alreadyEntered.Contains(debris.GetInstanceID()))
				continue;
			Bounds bounds = candidate.bounds;
			if (!SOLVEDEX.Net.Skeleton.OnlineWorldPresentationPolicy.CircleOverlapsConvexPolygon(
				candidate.transform.position,
				Mathf.Max(bounds.extents.x, bounds.extents.y),
				Actor.onlineMeleeDebrisPolygon, pointCount))
				continue;
			alreadyEntered.Add(debris.GetInstanceID());
			debris.OnTriggerEnter2D(attackCollider);
			presented++;
		}
		return presented;
	}

	private float ResolveOnlinePhysicsRadius()
	{
		// Falls back to computing the world radius as Start does when nothing is cached. A result
		// of 0 means no usable circle, and callers skip the work.
		if (this.physicsColliderRadius > 0f)
			return this.physicsColliderRadius;
		CircleCollider2D circle = this.physicsCollider != null
			? this.physicsCollider.GetComponent<CircleCollider2D>() : null;
		return circle != null
			? circle.radius * this.transform.lossyScale.x : 0f;
	}

	public void ApplyOnlineSplatDecalPresentation(uint deathServerTick)
	{
		// Offsets come from OnlineDeathSplatPolicy, given the death tick, playerID and index,
		// rather than from UnityEngine.Random as in PrintSplatDecalsOnFloor. Points inside
		// obstacles are skipped, points on a moving floor stick to it, and exceptions are logged
		// by type and swallowed.
		if (this.character == null || !Singleton<DecalManager>.InstanceExists)
			return;
		try
		{
			DecalManager manager = Singleton<DecalManager>.Instance;
			for (int index = 0; index < 3; index++)
			{
				Vector2 offset = SOLVEDEX.Net.Skeleton.OnlineDeathSplatPolicy.ResolveOffset(
					deathServerTick, this.playerID, index);
				Vector3 position = this.transform.position
					+ new Vector3(offset.x, offset.y, 0f);
				if (Physics2D.OverlapPoint(position, this.obstacleLayer))
					continue;
				MovingFloor movingFloor = null;
				if (this.IsPointOnMovingFloor(position, ref movingFloor)
					&& movingFloor != null)
					manager.SpawnSplatDecal(movingFloor.transform, position,
						Quaternion.identity, this.character.Color);
				else
					manager.SpawnSplatDecal(null, position,
						Quaternion.identity, this.character.Color);
			}
		}
		catch (System.Exception exception)
		{
			Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SPLAT_DECALS_SKIPPED reason="
				+ exception.GetType().Name);
		}
	}

	protected void PrintSplatDecalsOnFloor()
	{
		// Three decals at random offsets within 1.5 on each axis, skipping points inside obstacles
		// and attaching to moving floors.
		for (int index = 0; index < 3; index++)
		{
			Vector3 position = this.transform.position + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-1.5f, 1.5f), 0f);
			if (!Physics2D.OverlapPoint(position, this.obstacleLayer))
			{
				MovingFloor movingFloor = null;
				if (this.IsPointOnMovingFloor(position, ref movingFloor))
				{
					Singleton<DecalManager>.Instance.SpawnSplatDecal(movingFloor.transform, position, Quaternion.identity, this.character.Color);
				}
				else
				{
					Singleton<DecalManager>.Instance.SpawnSplatDecal(null, position, Quaternion.identity, this.character.Color);
				}
			}
		}
	}

	protected virtual IEnumerator TemporaryInvulnerability(float duration)
	{
		// Counts unscaled time, so slow motion and freeze frames do not stretch it. At the end,
		// justBecomeVulernable lets OnDamageColliderStay rerun hits from colliders that were
		// already overlapping.
		this.IsInvulnerable = true;
		float timer = 0f;
		while (timer < duration)
		{
			timer += Time.unscaledDeltaTime;
			yield return null;
		}
		this.IsInvulnerable = false;
		this.justBecomeVulernable = true;
		yield break;
	}

	public virtual void Die(Actor.DeathType deathType)
	{
		// Cleanup of aim, stun, slime, attack, dash and velocity runs on every call, even when the
		// actor is already dead or the game is over or loading; only what follows is skipped then.
		// eclaboussureDeBaseTue is read and cleared at once, so a predicted splatter serves only
		// one death.
		bool usePredictedEclaboussureDeBase = this.eclaboussureDeBaseTue;
		this.eclaboussureDeBaseTue = false;
		this.imageDeLEclaboussureTue = -1;
		this.StopAiming();
		if (this.character != null)
			DashThrowOverlayPresentation.Release(this.character.anim);
		this.IsStunned = false;
		this.isShowingOff = false;
		this.IsSlimed = false;
		this.slimeTimer = 0f;
		this.isSlimeTiming = false;
		if (this.character.anim.isActiveAndEnabled)
		{
			this.character.anim.SetBool("IsFrozen", false);
			this.character.anim.SetFloat("MoveSpeed", 0f);
		}
		this.InterruptAttack();
		this.IsDashing = false;
		this.velocity = Vector2.zero;
		if (this.actorState == Actor.ActorState.Dead || Singleton<GameManager>.Instance.gameState == GameManager.GameState.GameOver || Singleton<GameManager>.Instance.gameState == GameManager.GameState.Loading)
		{
			return;
		}
		// From here the death happens once: the state becomes Dead, the server notices go out, the
		// damage collider turns off and the object moves to the PlayerInsides layer.
		this.actorState = Actor.ActorState.Dead;
		PlayableOnlineRuntime.NotifyAuthoritativeDeathType(this, deathType);
		PlayableOnlineRuntime.LogAuthoritativeFallFrame(this, "die-" + deathType.ToString());
		this.DisableColliders();
		base.gameObject.layer = LayerMask.NameToLayer("PlayerInsides");
		// Holding the current frame in imageDeLEclaboussureTue during the switch lets GetExploded
		// skip a predicted splatter; it is set back to -1 right after.
		this.imageDeLEclaboussureTue = usePredictedEclaboussureDeBase ? Time.frameCount : -1;
		// Falls drop into the hazard, squish and telefrag crush, explosions crush with a sound,
		// and fire bursts at the hip. Anything else splatters, except for decoys. Out-of-bounds
		// also bursts, hides the body, turns physics off and throws the hat.
		switch (deathType)
		{
			case Actor.DeathType.fall:
				this.FallInHazard();
				break;
			case Actor.DeathType.squished:
			case Actor.DeathType.telefrag:
				this.GetSquished();
				break;
			case Actor.DeathType.explosion:
				this.GetExploded();
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/exploded", base.transform.position);
				break;
			case Actor.DeathType.fire:
				if (this.character.hipJoint != null)
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.FireBurst, this.character.hipJoint.transform.position, this.character.hipJoint);
				}
				else
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.FireBurst, base.transform.position, null);
				}
				break;
			default:
				if (!(this is Decoy))
				{
					if (!usePredictedEclaboussureDeBase) {
                        Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splatter, base.transform.position, this.character.Color, base.transform);
                    }
					if (deathType == Actor.DeathType.outofbounds)
					{
						Singleton<ParticleManager>.Instance.PlayPFX(PFXType.OOBBurst, base.transform.position, this.character.Color, null);
						this.physicsCollider.enabled = false;
						this.character.IsVisible = false;
						Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/outofbounds", base.transform.position);
						this.character.LoseCurrentHat(-this.velocityStored.normalized);
					}
				}
				break;
		}
		this.imageDeLEclaboussureTue = -1;
		if (this is Player)
		{
			Singleton<Camera3D>.Instance.Shake(0.4f, 0.4f);
		}
		// Frozen actors shatter: the body is hidden, a sound plays, a splatter plays unless
		// predicted, and the hat is thrown randomly. Fall deaths never shatter, because
		// FallInHazard clears IsFrozen first.
		if (this.IsFrozen && !(this is Decoy))
		{
			this.character.IsVisible = false;
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/shatter", base.transform.position);
			if (!usePredictedEclaboussureDeBase)
			{
				Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splatter, base.transform.position, this.character.Color, base.transform);
			}
			this.character.LoseCurrentHat(UnityEngine.Random.insideUnitCircle);
		}
		this.InterruptAttackAnimation();
		this.dashTrail.Stop();
		this.NotifyPlantsOfDeath();
		this.StopAllSoundLoops();
	}

	public virtual void DisableColliders()
	{
		// Turns off the damage collider and, through InterruptAttack, the melee collider; the
		// physics collider is left to the caller.
		this.damageCollider.enabled = false;
		this.InterruptAttack();
	}

	protected void NotifyPlantsOfDeath()
	{
		// Plants within 3 physics radii are told where the actor died.
		Collider2D[] array = Physics2D.OverlapCircleAll(base.transform.position, this.physicsColliderRadius * 3f, 1 << LayerMask.NameToLayer("Plant"));
		foreach (Collider2D collider in array)
		{
			Plant component = collider.GetComponent<Plant>();
			if (component != null)
			{
				component.DetectDeath(base.transform.position);
			}
		}
	}

	public virtual void StartFall()
	{
		// Starts a fall: the animator bools switch to falling.
		this.character.anim.SetBool("IsStunned", false);
		this.character.anim.SetBool("IsFrozen", false);
		this.character.anim.SetBool("IsFalling", true);
		// Velocity at the edge sets the fall's drift. On a moving floor, the floor's velocity
		// times 12 is added, scaled by how well it matches the actor's motion: floor (2, 0) with
		// the actor moving along (1, 0) adds (24, 0), and motion against it adds nothing. Another
		// parent, or no clear edge, caps speed at a third of speedLimit, 13.2 at 40. Stepping off
		// an edge, with ground behind and hazard 2 units ahead, carries on at 0.6 of speedLimit,
		// 24.
		if (this.transform.parent != null)
		{
			MovingFloor component = this.transform.parent.GetComponent<MovingFloor>();
			if (component != null)
			{
				this.velocity += component.velocity * 12f * Mathf.Clamp01(Vector3.Dot(component.velocity.normalized, this.velocity.normalized)) * this.slideFactor;
			}
			else
			{
				this.velocity = Vector2.ClampMagnitude(this.velocity, this.speedLimit * 0.33f);
			}
		}
		else if (!this.IsPositionOverHazard((Vector2)base.transform.position - this.velocityStored.normalized) && this.IsPositionOverHazard((Vector2)base.transform.position + this.velocityStored.normalized * 2f))
		{
			this.velocity = this.velocity.normalized * this.speedLimit * 0.6f;
		}
		else
		{
			this.velocity = Vector2.ClampMagnitude(this.velocity, this.speedLimit * 0.33f);
		}
		this.fallTimer = 0f;
		this.actorState = Actor.ActorState.Falling;
		this.slideFactor = 1f;
		this.isFalling = true;
		// Cliff falls last 0.74 seconds, others 0.66. The floor's name is kept for the fall log
		// and the actor leaves the floor.
		if (Singleton<LevelManager>.Instance.IsPositionOffCliff(base.transform.position))
		{
			this.fallDuration = 0.74f;
		}
		else
		{
			this.fallDuration = 0.66f;
		}
		this.RotateSnapTo(new Vector2(0f, -1f).normalized);
		Transform parent = this.transform.parent;
		this.movingFloorSupportAtFallStart = parent != null && parent.CompareTag("MovingFloor") ? parent.name : null;
		PlayableOnlineRuntime.LogAuthoritativeFallFrame(this, "start-fall");
		if (this.transform.parent != null && this.transform.parent.CompareTag("MovingFloor"))
		{
			this.UnparentFromMovingFloor();
		}
	}

	protected virtual void FallSaved()
	{
		// Returns the actor to Alive, only when it is not sliced and no save has been counted yet.
		// A frozen actor gets its frozen pose back.
		if (!this.character.IsSliced && this.fallsSaved <= 0)
		{
			this.character.anim.SetBool("IsFalling", false);
			if (this.IsFrozen)
			{
				this.character.anim.SetBool("IsFrozen", true);
			}
			this.actorState = Actor.ActorState.Alive;
			this.isFalling = false;
			this.fallsSaved++;
			this.movingFloorSupportAtFallStart = null;
		}
	}

	protected IEnumerator StartFallAfterDeath()
	{
		// Detaches, turns physics off and plays the fall, then after fallDuration of scaled time
		// drops the body into the hazard.
		if (this.transform.parent != null && this.transform.parent.CompareTag("MovingFloor"))
		{
			this.UnparentFromMovingFloor();
		}
		this.physicsCollider.enabled = false;
		this.character.anim.SetBool("IsFalling", true);
		yield return new WaitForSeconds(this.fallDuration);
		this.FallInHazard();
		yield break;
	}

	public void Evaporate()
	{
		// An unsquished body turns to dust; any body is hidden, loses physics and leaves its
		// moving floor.
		if (!this.character.IsSquished)
		{
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CorpseDust, base.transform.position, null);
			this.character.EvaporateSlice();
		}
		this.physicsCollider.enabled = false;
		this.character.IsVisible = false;
		this.UnparentFromMovingFloor();
	}

	public virtual void DisableActor()
	{
		// Takes the actor out of play without touching actorState: the character is reset, the
		// actor stops, its colliders turn off, it is detached, its history is forgotten and its
		// loops stop.
		this.character.Reset();
		this.velocity = Vector2.zero;
		this.physicsCollider.enabled = false;
		this.DisableColliders();
		base.transform.SetParent(null, true);
		this.interpolatedTransform.ForgetPreviousTransforms();
		this.StopAllSoundLoops();
	}

	public void EmitFootstep(int quanitity = 1, float scale = 1f, bool withSound = true)
	{
		// Does nothing while dashing. On the wet floor a sliding puff replaces the dust and no
		// sound plays. Dust takes the ground color, and the size and speed multipliers are set to
		// scale and left there. The footstep pitch parameter is playerID times 2, so player 3 gets
		// 6.
		if (this.IsDashing)
		{
			return;
		}
		if (this.IsOnWetFloor)
		{
			this.EmitSlidingPFX();
			return;
		}
		this.UpdateDustTrailColor();
		ParticleSystem.MainModule main;
		if (TryGetLiveParticleMain(this.dustTrail, out main))
		{
			main.startSizeMultiplier = scale;
			main.startSpeedMultiplier = scale;
			this.dustTrail.Emit(quanitity);
		}
		if (withSound)
		{
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/combat/footstep", "pitch", (float)this.playerID * 2f, base.transform);
		}
	}

	protected static bool TryGetLiveParticleMain(
		ParticleSystem system, out ParticleSystem.MainModule main)
	{
		// The null test is Unity's, so a destroyed system also returns false with a default
		// module.
		if (system == null)
		{
			main = default;
			return false;
		}
		main = system.main;
		return true;
	}
	protected void UpdateDustTrailColor()
	{
		// Reads LevelManager.Instance without an existence check, and returns when no level is
		// loaded.
		if (Singleton<LevelManager>.Instance.level == null)
		{
			return;
		}
		ParticleSystem.MainModule main;
		if (!TryGetLiveParticleMain(this.dustTrail, out main))
		{
			return;
		}
		main.startColor = Singleton<ColorManager>.Instance.GetDustColorAtPosition(base.transform.position);
	}

	public void EmitSlidingPFX()
	{
		// Does nothing while dashing. Without a particle system the time is still stamped, so
		// FixedUpdate's rate limit holds. Start speed is at least 3, and Random.Range(1, 2) with
		// ints always emits 1.
		if (!this.IsDashing)
		{
			ParticleSystem.MainModule main;
			if (!TryGetLiveParticleMain(this.slidingPFX, out main))
			{
				this.timeOfLastSlidingPFX = Singleton<TimeKeeper>.Instance.CurrentTime;
				return;
			}
			if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
			{
				main.startColor = Singleton<LevelManager>.Instance.level.slidingColor;
			}
			main.startSpeed = Mathf.Max(Easing.EaseOut(this.velocity.magnitude / this.speedLimit) * 8f, 3f);
			this.timeOfLastSlidingPFX = Singleton<TimeKeeper>.Instance.CurrentTime;
			this.slidingPFX.Emit(UnityEngine.Random.Range(1, 2));
		}
	}

	protected virtual void StopAllSoundLoops()
	{
		// Stops only the local fire and wet-floor loops; the online loops are stopped by their own
		// reset methods.
		if (this.fireAudioLoop.isValid())
		{
			Singleton<AudioManager>.Instance.StopLooping(
				this.fireAudioLoop, true);
		}
		if (this.wetFloorAudioLoop.isValid())
		{
			Singleton<AudioManager>.Instance.StopLooping(
				this.wetFloorAudioLoop, true);
		}
	}
	private void OnDisable() {
		// Disabling the object stops the local loops.
		StopAllSoundLoops();
	}

	public bool IsInLineOfSight(Vector3 targetPos)
	{
		// Only the Obstacle layer blocks sight, and the ray ends at the target.
		RaycastHit2D raycastHit2D = Physics2D.Raycast(base.transform.position, (targetPos - base.transform.position).normalized, (targetPos - base.transform.position).magnitude, 1 << LayerMask.NameToLayer("Obstacle"));
		return !raycastHit2D;
	}

	public bool IsOnCamera()
	{
		// Viewport coordinates must lie strictly between 0 and 1 on both axes; the server returns
		// true before touching the camera.
		if (NetMode.IsServer) return true; // headless: no camera — treat everything on-camera for gameplay
		Vector3 vector = Singleton<Camera3D>.Instance.gameCamera.WorldToViewportPoint(base.transform.position);
		return vector.x > 0f && vector.x < 1f && vector.y > 0f && vector.y < 1f;
	}

	/// <summary>
	/// Kept divided by timeScaler between steps; MoveActor multiplies it in for each step.
	/// </summary>
	public Vector2 velocity = Vector2.zero;

	[Range(0f, 1f)]
	protected float edgeAssist = 0.5f;

	protected float mass = 1f;

	/// <summary>
	/// 11 normally, 1 on the wet floor and 2 for a frozen block; FixedUpdate eases it back after
	/// the wet floor.
	/// </summary>
	protected float drag = 11f;

	protected float bounciness = 1f;

	public bool canWalk = true;

	public bool canDash = true;

	public bool canRotate = true;

	/// <summary>
	/// Caps velocity, doubled while dashing, and scales the hazard, bounce, dash and lunge
	/// thresholds derived from it.
	/// </summary>
	[Header("Movement settings")]
	public float speedLimit = 40f;

	protected float turningSpeed = 12f;

	protected float walkSpeed = 200f;

	protected float walkSpeedUnarmed = 230f;

	protected float dashSpeed = 660f;

	protected float dashDuration = 0.2f;

	protected float dashCooldown = 0.55f;

	/// <summary>
	/// 1 normally and 0.25 on the wet floor; scales the forces and pushes added to velocity.
	/// </summary>
	public float slideFactor = 1f;

	protected float wadeFactor = 1f;

	protected float slimedFactor = 0.33f;

	protected float controlledSpeed = 0.1f;

	protected float pushSpeed = 500f;

	protected float lungeSpeed = 800f;

	/// <summary>
	/// Raw move input; its length scales the walk force, and any non-zero value is remembered in
	/// lastInputMove.
	/// </summary>
	public Vector2 inputMove = Vector2.zero;
	/// <summary>
	/// Read only when inputAimIsExplicit is set.
	/// </summary>
	[NonSerialized] public Vector2 inputAim = Vector2.zero;

	/// <summary>
	/// The two distances IsDashSafeFromPosition samples a dash at.
	/// </summary>
	public float dashDistanceInvulnerable = 9.45f;

	public float dashDistance = 11.06f;

	public float attackDistance = 4.4f;

	public float walkVelocity = 14.25f;

	[Header("Combat settings")]
	protected float attackDuration = 0.2f;
	protected float attackCooldownDuration = 0.66f;
	protected float lungeCooldownDuration = 0.5f;

	protected float lungeDuration = 0.1125f;

	protected float aimStartTime = 0.1f;

	protected float fallDuration = 0.66f;

	protected float fallAffordance = 0.33f;

	/// <summary>
	/// Overlap buffer of 16 shared by PenetrateActors and CheckForSquishing; overlaps past 16 are
	/// not seen.
	/// </summary>
	protected Collider2D[] touchingObstacles = new Collider2D[16];

	protected RaycastHit2D[] touchingTriggers = new RaycastHit2D[16];

	public float aimMaxPower = 1f;

	public float aimDuration = 0.9f;

	protected Vector3 aimAssistantStartPos = new Vector3(0f, 1.25f, 0f);

	protected Vector3 aimAssistantEndPos = new Vector3(0f, 5f, 0f);

	protected float aimMoveLagDuration = 0.5f;

	protected Collider2D[] teleportDestColliders = new Collider2D[16];

	protected bool canUseTeleportal = true;

	/// <summary>
	/// -1, except while Die handles a death whose splatter was predicted, when it holds that
	/// frame's number.
	/// </summary>
	[NonSerialized]
	private int imageDeLEclaboussureTue = -1;

	/// <summary>
	/// Colliders this actor ignores in its damage and melee handlers, each kept for a few fixed
	/// steps by AllowCollisionAfterDelay.
	/// </summary>
	public HashSet<Collider2D> deflectedColliders = new HashSet<Collider2D>();

	private const float OnlineFireTrailSpacing = 0.5f;
	private const float OnlineFireTrailDuration = 0.66f;
	/// <summary>Bounds one inconsistent packet's catch-up registrations.</summary>
	private const int OnlineFireTrailMaximumCatchUpCells = 64;
	/// <summary>
	/// Seconds a fire burns before it kills.
	/// </summary>
	protected float burnDuration = 2.5f;

	/// <summary>
	/// Local time speed, 1 normally. It scales forces, timers and the speed cap, and ground can
	/// save a fall only at exactly 1.
	/// </summary>
	public float timeScaler = 1f;

	public static float zPos = -0.25f;

	/// <summary>
	/// Contact time on other ice before freezing; slimeBuffer delays the slowdown by 0.1 of it.
	/// </summary>
	[SerializeField]
	protected static float slimeDuration = 0.5f;
	protected static float slimeBuffer = 0.1f;

	/// <summary>
	/// Seconds of frozen time; freeze credit from explosions lasts 0.01 longer.
	/// </summary>
	[SerializeField]
	protected static float freezeDuration = 7f;

	public static float reviveDuration = 1.68f;

	protected Vector3 characterOffset = new Vector3(0.4f, 0f, 0f);

	protected bool isStandingStill = true;

	protected float standingStillDuration = 0.2f;

	protected float tiltFactor = 1f;

	protected float tiltSpeed = 1f;

	protected float timeBetweenSlidingPFX = 1f;

	[Header("Identity")]
	public int characterID;

	public int playerID;
	public int team;

	[Header("Collision")]
	public Collider2D physicsCollider;

	public Collider2D meleeCollider;

	public Collider2D damageCollider;

	public LayerMask obstacleLayer;

	/// <summary>
	/// World radius from Start: the local radius times lossyScale.x.
	/// </summary>
	public float physicsColliderRadius;

	protected float damageColliderRadius;

	/// <summary>
	/// Obstacle plus player layers while Alive, without the player layer otherwise.
	/// </summary>
	protected LayerMask collisionLayer;

	private bool playerLayerDropped;

	public LayerMask playerLayer;

	public LayerMask hazardLayers;

	public LayerMask floorLayers;

	public LayerMask destructablesLayer;

	public LayerMask triggerLayers;

	public InterpolatedTransform interpolatedTransform;

	protected Vector2 moveAmount;

	[Header("State")]
	public Actor.ActorState actorState;

	private bool _isStunned;

	protected bool _isDashing;

	public bool isShowingOff;

	public bool isSpawningIn;

	public bool isWading;

	private bool _isOnWetFloor;
	private FMOD.Studio.EventInstance wetFloorAudioLoop;
	private FMOD.Studio.EventInstance onlineWetFloorAudioLoop;
	private bool onlineWetFloorPresentationActive;

	protected bool isFalling;

	/// <summary>
	/// 0 or 1. A fall can be saved once until a dash ends on solid ground or Init runs.
	/// </summary>
	protected int fallsSaved;

	[SerializeField]
	protected bool _isAiming;

	protected bool _isAttacking;

	public bool isCoolingAttack;

	public bool isLunging;

	public int attacksLeft;

	protected bool _isInvlunerable;

	public bool justBecomeVulernable;

	/// <summary>
	/// Fraction of dashCooldown above which walking and turning stay locked.
	/// </summary>
	protected float dashCooldownMoveThreshold = 0.79f;

	protected float aimSpeed = 100f;

	protected const float slideFactorMin = 0.25f;

	protected float retrieveSpeed = 666f;

	[NonSerialized]
	public bool inputAimIsExplicit;

	[SerializeField]
	protected Vector2 lastInputMove = default(Vector2);

	[NonSerialized]
	protected Vector2 lastInputAim = Vector2.zero;

	/// <summary>
	/// Last direction turned toward, unnormalized; dash and lunge fall back on it.
	/// </summary>
	public Vector2 lastRotation = default(Vector2);

	/// <summary>
	/// Time into the current dash; equal to dashDuration when none is running.
	/// </summary>
	protected float dashTimer;

	protected float dashCooldownTimer;

	protected float dashForce;

	protected Vector2 dashDirection;

	protected float currentDashAmt;

	/// <summary>
	/// Post-collision velocity including timeScaler, read by bounce and push responses.
	/// </summary>
	public Vector2 velocityStored;

	protected bool stopDashOnHazards;

	protected float pushDuration;

	protected float pushStunDuration;

	protected Vector2 pushDirection;

	protected float pushTimer;

	protected float pushStrength;

	protected float stunTimer;

	protected Vector2 stunnedDirection;

	protected float showOffDuration;

	protected float showOffTimer;

	protected Vector2 showOffDirection;

	public MovingFloor movingFloor;

	/// <summary>
	/// Name of the moving floor under the actor when a fall began, otherwise null, for fall logs.
	/// </summary>
	[NonSerialized]
	internal string movingFloorSupportAtFallStart;

	protected Vector3 measuringTape;

	protected float measuringTime;

	public float attackCooldownTimer;

	public float meleeTimer;

	public float lungeCooldownTimer;

	public float lungeTimer;

	protected Vector2 lungeDirection;

	protected bool stopLungeOnHazards;

	protected float fallTimer;

	public float aimTimer;

	public float aimPower;

	protected float aimMoveLag;

	/// <summary>
	/// Who gets credit if the actor dies now; set by SetKiller and cleared by RunKillerTimer.
	/// </summary>
	[Header("Death and debuffs")]
	public Actor killer;

	[NonSerialized]
	public Vector2 sensDuDernierCoup;

	[NonSerialized]
	public Player tueurParDisqueDuDernierCoup;

	[NonSerialized]
	public bool eclaboussureDeBaseTue;

	protected float killerTimer;

	protected Actor.KillerType killerType;

	protected ParticleSystem onFirePFX;

	public bool isOnFire;

	public Actor fireOwner;

	protected float burnTimer;

	/// <summary>
	/// Distance travelled while burning since the last fire cell, reset after each cell.
	/// </summary>
	public float fireDistance;

	protected bool isBeingExtinguished;
	private FMOD.Studio.EventInstance fireAudioLoop;
	private FMOD.Studio.EventInstance onlineFireAudioLoop;
	/// <summary>
	/// Whether any online fire report has arrived, and whether the last one was burning.
	/// </summary>
	private bool onlineFirePresentationKnown;
	private bool onlineFirePresentationActive;
	private bool onlineFireTrailPositionKnown;
	private Vector2 onlineFireTrailPosition;
	private float onlineFireTrailDistance;

	[SerializeField]
	protected bool _isSlimed;

	/// <summary>
	/// Counts down from slimeDuration on ice; the actor freezes at zero.
	/// </summary>
	[SerializeField]
	public float slimeTimer;

	[SerializeField]
	protected bool isSlimeTiming;

	protected bool _isFrozen;

	/// <summary>
	/// Seconds frozen so far; the actor thaws at freezeDuration.
	/// </summary>
	[SerializeField]
	protected float freezeTimer;

	protected float chipTimer;
	/// <summary>
	/// Flips on each chip so clients can notice every chip through OnlineChipParity.
	/// </summary>
	private bool onlineChipParity;
	private bool onlineChipPresentationKnown;
	private bool onlinePresentedChipParity;

	protected ParticleSystem frozenParticles;

	protected Animator frozenBlockAnimator;

	public float reviveTimer;

	public bool gettingRevivedThisFrame;

	[Header("Appearance")]
	public Character character;

	public Transform appearance;

	public Transform actorPFX;

	public GameObject shadow;

	protected GameObject aimAssistant;

	protected SpriteRenderer aimAssistantRenderer;

	protected bool walkOffset;

	protected bool animWalkGate;

	protected float standingStillTimer;

	[Header("Particle FX")]
	public ParticleSystem onFirePFXPrefab;

	public Animator frozenBlockPrefab;

	public ParticleSystem frozenParticlesPrefab;

	public ParticleSystem dustTrailPrefab;

	public ParticleSystem slidingPFXPrefab;

	protected ParticleSystem dustTrail;

	protected ParticleSystem slidingPFX;

	protected float timeOfLastSlidingPFX;

	public ParticleSystem dashTrail;
	// Per-process reusable arrays/path buffers: the client never shares a local
	// overlap/path result across clients. Ordered iteration is deliberate.
	private static RaycastHit2D[] onlineDebrisSweepHits;
	private static UnityEngine.Collider2D[] onlineMeleeDebrisCandidates;
	private static System.Collections.Generic.List<Vector2> onlineMeleeDebrisPath;
	private static Vector2[] onlineMeleeDebrisPolygon;

	/// <summary>Remaining cooldown for golden trace telemetry.</summary>
	public float DashCooldownRemainingForTrace
	{
		get { return this.dashCooldownTimer; }
	}

	/// <summary>Délai avant le début de la visée, exposé à la configuration réseau.</summary>
	internal float OnlineAimStartTime { get { return this.aimStartTime; } }
	/// <summary>Durée de recharge d'attaque, exposée à la configuration réseau.</summary>
	internal float OnlineAttackCooldownDuration { get { return this.attackCooldownDuration; } }
	/// <summary>Vitesse de rotation, exposée à la configuration réseau.</summary>
	internal float OnlineTurningSpeed { get { return this.turningSpeed; } }

	public bool IsSlimeTimingOnline
	{
		get { return this.isSlimeTiming; }
	}

	public bool OnlineChipParity
	{
		get { return this.onlineChipParity; }
	}

	/// <summary>
	/// Falling is a living actor mid-fall that can still be saved. isFalling also stays set when
	/// the actor dies mid-fall, and Update ends that case with FallInHazard.
	/// </summary>
	public enum ActorState
	{
		Alive = 0,
		Dead = 1,
		Falling = 2
	}

	/// <summary>
	/// Die groups these as fall; squished with telefrag; explosion; fire; and the rest on the
	/// splatter path, where outofbounds adds its own effects.
	/// </summary>
	public enum DeathType
	{
		disc = 0,
		melee = 1,
		squished = 2,
		explosion = 3,
		fall = 4,
		outofbounds = 5,
		teamkill = 6,
		telefrag = 7,
		fire = 8
	}

	/// <summary>
	/// Suicide also means no credit: RunKillerTimer clears to null with this type.
	/// </summary>
	public enum KillerType
	{
		Suicide = 0,
		Disc = 1,
		Melee = 2,
		Push = 3,
		MovingObstacle = 4,
		GoldenDisc = 5,
		Explosion = 6,
		Fire = 7,
		Freeze = 8,
		Telefrag = 9
	}
}
