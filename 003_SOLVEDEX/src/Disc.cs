/*
 * Runs a thrown disc on top of Projectile. Init sets the color, owner bookkeeping and camera
 * tracking, then either throws or drops the disc. FixedUpdate adds forces for the current movement
 * state: homing while Throwing, a pull back while Returning, slowing to Dropped while Free, and
 * steering while Controlled. It also adds the retrieve pull and the fire and slime flags before
 * base.FixedUpdate runs, and MoveProjectile lays fire and ice cells along the path. Update handles
 * the look and sound: spin animation, floating effects over hazards, the orbit shield charge and
 * the retrieve effects. The Online methods replay authoritative state onto visuals, audio and
 * trail cells, and the owner's thrownDiscs list and thrownGoldenDisc slot are kept in step as the
 * disc is released or picked up.
 */
using FMOD.Studio;
using System.Collections;
using UnityEngine;

public class Disc : Projectile
{
	/// <summary>
	/// Lets ApplyOverdriveLaunch boost a flight just once; ResetPowerupReworkFlight clears it from
	/// OnEnable.
	/// </summary>
	private bool overdriveLaunchApplied;
	public bool IsPhaseDisc => EnumExt.HasPowerup(discPowerup, PowerupType.PhaseDisc);

	protected override bool FiltersPhaseObstacles => IsPhaseDisc;

	/// <summary>
	/// Called at the end of Init for thrown discs. It raises speedLimit through
	/// PowerupReworkRules.OverdriveSpeed, then sets velocity to exactly the new limit along the
	/// current heading. It falls back to throwDirection when velocity is near zero (sqrMagnitude
	/// 0.0001 means a speed under 0.01). velocityStored is copied so later checks on the stored
	/// velocity see the boosted value.
	/// </summary>
	public void ApplyOverdriveLaunch()
	{
		// Does nothing if the boost already ran, the disc began dropped, or the OverdriveDisc bit
		// is missing from discPowerup.
		if (overdriveLaunchApplied || projectileStartedDropped ||
			!EnumExt.HasPowerup(discPowerup, PowerupType.OverdriveDisc))
		{
			return;
		}

		overdriveLaunchApplied = true;
		speedLimit = PowerupReworkRules.OverdriveSpeed(speedLimit);
		Vector2 launchDirection = velocity.sqrMagnitude > 0.0001f
			? velocity.normalized : throwDirection.normalized;
		velocity = launchDirection * speedLimit;
		velocityStored = velocity;
	}

	/// <summary>
	/// Returns true for a phase disc touching an obstacle-layer collider that is not part of an
	/// Actor or Projectile and has no ancestor tagged "OOB". CollisionEnter2D and OnTriggerEnter2D
	/// return at once on true, so the disc passes through plain obstacles while actors, projectiles
	/// and OOB boundaries still count.
	/// </summary>
	public override bool IgnoresObstacle(Collider2D obstacle)
	{
		// The layer test shifts 1 by the collider's layer index and ANDs it with obstacleLayer;
		// for example, layer 9 gives bit 512, and a zero result means the layer is not in the
		// mask.
		if (!IsPhaseDisc || obstacle == null ||
			(obstacleLayer & (1 << obstacle.gameObject.layer)) == 0 ||
			obstacle.GetComponentInParent<Actor>() != null ||
			obstacle.GetComponentInParent<Projectile>() != null) return false;

		// Walks up every parent, so an OOB tag anywhere above the collider keeps it solid.
		for (Transform current = obstacle.transform; current != null; current = current.parent)
			if (current.CompareTag("OOB")) return false;
		return true;
	}

	public bool BankShotSpent => false;
	/// <summary>
	/// Taken from the owner's counter in Init and reset to 0 in OnEnable, so an ownerless disc
	/// keeps 0.
	/// </summary>
	public uint PowerupSpawnOrder { get; private set; }
	public GameObject discPrefab;
	public PowerupType discPowerup;
	private Rigidbody2D discBody;
	public ParticleSystem discTrail;
	public ParticleSystem pfxDiscSpin;
	public Animator discAnimator;
	public Renderer discRenderer;
	public ParticleSystem retrievePFX;
	public ParticleSystem controlledPFX;
	public ParticleSystem controlledBoundaryPFX;
	public ParticleSystem floatingPFX;
	/// <summary>
	/// Grey used for discs with no owner; discColorPublicPFX tints the DiscSpawn effect played when
	/// a disc turns public.
	/// </summary>
	public Color discColorPublic = new Color(0.7f, 0.7f, 0.7f);
	private Color discColorPublicPFX = new Color(0.1f, 0.1f, 0.1f);
	/// <summary>
	/// Start sizes for retrievePFX, picked when the retrieve effect turns on: the larger one for a
	/// controllable ControlledDisc, the default otherwise.
	/// </summary>
	public float retrievePFXDefaultSize = 2f;
	public float retrievePFXControlledSize = 4f;
	/// <summary>
	/// Set to 0 or 1 by this class, or clamped to 0..1 by the online path. It scales throw
	/// strength, the speed limit raise, homing radius, spin animation speed, spin-effect alpha and
	/// trail alpha.
	/// </summary>
	public float aimPower;
	public float spinAngle;
	private float spinFactor;
	private Vector2 spinDirection;
	private float spinTimer;
	private float spinDuration;
	private float spinAmt;
	private bool isSpinning;
	/// <summary>
	/// Seconds a Returning disc within 10 units must build up before orbitIsCharged is set; the
	/// shield needs orbitTimer past twice this while within 5 units.
	/// </summary>
	private float orbitDuration = 1f;
	private float orbitTimer;
	public bool orbitIsCharged;
	private float returnTimer;
	private Vector2 returnDirection;
	private float returnStrength;
	public float homingRadius = 7f;
	private GameObject targetEnemy;
	private Vector2 homingDirection;
	private float homingStrength;
	private Vector2 controlledDirection;
	private float controlledFactor;
	public bool canBeControlled;
	public GameObject explosionPrefab;
	private bool canHome;
	/// <summary>
	/// Fixed buffer for the non-allocating overlap in ApplyHoming, which fills at most 16 colliders
	/// per step.
	/// </summary>
	private Collider2D[] possibleTargets = new Collider2D[16];
	public bool isMiniDisc;
	public Sprite shardSprite;
	public Grenade grenadeInstance;
	public float fireDistance;
	public float explosiveTimer = 1.5f;
	/// <summary>
	/// Cleared for explosive throws, so EndThrow and CalculateControlled send the disc into
	/// free-form instead of back to the owner.
	/// </summary>
	private bool canReturn = true;
	/// <summary>
	/// Spacing in world units between fire cells laid by MoveProjectile and by the online trail
	/// path.
	/// </summary>
	private float distanceBetweenFireCells = 0.4f;

	/// <summary>
	/// Throw visual bridge: for VisualBridgeDuration seconds after a throw, the disc's visual child
	/// is drawn offset toward the thrower's right hand, and the offset shrinks to zero.
	/// </summary>
	private Transform visualBridgeTransform;
	private Transform visualBridgeHand;
	private Vector3 visualBridgeLocalPos;
	private Vector3 visualBridgeOffset;
	private float visualBridgeTimer;
	private bool visualBridgePending;
	/// <summary>
	/// Last powerup presentation applied online, compared in ApplyOnlinePowerupPresentation to skip
	/// repeated calls with the same values.
	/// </summary>
	private bool onlinePowerupPresentationKnown;
	private PowerupType onlinePresentedPowerup;
	private bool onlinePresentedMiniDisc;
	private Projectile.Movement onlinePresentedMovement;
	/// <summary>
	/// Online element trail state: the last authoritative position, the distance built up since the
	/// last fire or ice cell, and the flags those distances belong to.
	/// </summary>
	private bool onlineElementTrailPositionKnown;
	private Vector2 onlineElementTrailPosition;
	private float onlineFireTrailDistance;
	private float onlineSlimeTrailDistance;
	private byte onlineElementTrailFlags;
	/// <summary>
	/// controlledSpeed is the steering force magnitude in Controlled mode, controlledRadius is the
	/// distance from the owner beyond which outward velocity is removed, and
	/// controlledRadiusPadding is how far past that radius the removal ramps up to full.
	/// </summary>
	private static float controlledSpeed = 110f;
	private static float controlledRadius = 30f;
	private static float controlledRadiusPadding = 4f;
	private const float VisualBridgeDuration = 0.14f;

	public bool isBurning;
	public float slimeDistance;
	public bool isSliming;
	private float distanceBetweenSlimeCells = 0.4f;

	[SerializeField]
	private bool _isGoldenDisc = false;
	public GameObject goldenDiscPFX;
	public GameObject goldenDiscSpawnPFX;
	/// <summary>
	/// Seconds a dropped golden disc has spent off the floor or out of bounds; once it reaches
	/// outOfBoundsDuration, the disc is removed and a new one is spawned.
	/// </summary>
	private float outOfBoundsTimer;
	private float outOfBoundsDuration = 2f;

	/// <summary>
	/// Counts down from timeScalerDuration after a throw made while timeScaler was not 1; Update
	/// uses it to ease a time-immune owner's disc back to normal time.
	/// </summary>
	private float timeScalerCooldown;
	private static float timeScalerDuration = 1f;

	private EventInstance retrieveSoundInstance;
	private EventInstance telekinesisSoundInstance;
	private EventInstance slimeSoundInstance;

	/// <summary>
	/// The owner as a Player, or null when the owner is null or not a Player. The setter writes the
	/// base owner only, so callers must update thrownDiscs or thrownGoldenDisc themselves.
	/// </summary>
	public Player DiscOwner
    {
        get
        {
			return owner as Player;
		}
        set 
		{ 
			owner = value;
		}
	}
	public bool IsGoldenDisc
	{
		get
		{
			return _isGoldenDisc;
		}
		// The setter toggles goldenDiscPFX, which must be assigned before IsGoldenDisc is set.
		set
		{
			goldenDiscPFX.SetActive(value);
			this._isGoldenDisc = value;
		}
	}

	/// <summary>
	/// Resets flight state each time the object is enabled. discPowerup is cleared here, so it must
	/// be set after enabling and before Init reads it; SpawnMiniDisc follows that order.
	/// </summary>
	protected override void OnEnable()
	{
		base.OnEnable();
		discPowerup = PowerupType.None;
		ResetPowerupReworkFlight();
		canReturn = true;
		canHome = false;
		explosiveTimer = 1.5f;
		// The Returning and retrieve pulls and the bounce damping in Bounce all scale from
		// returnStrength.
		returnStrength = throwSpeed;
		bounciness = 0.8f;
		retrievePFX.gameObject.SetActive(false);
		controlledPFX.gameObject.SetActive(false);
		outOfBoundsTimer = 0f;
	}

	/// <summary>
	/// Fades out any looping retrieve, telekinesis or slime sound still playing when the disc is
	/// disabled.
	/// </summary>
	protected void OnDisable()
	{
		if (retrieveSoundInstance.isValid())
		{
			retrieveSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
		}
		if (telekinesisSoundInstance.isValid())
		{
			telekinesisSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
		}
		if (slimeSoundInstance.isValid())
		{
			slimeSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
		}
	}

	/// <summary>
	/// Order matters here: flags first, then camera target and base.Init, then owner registration
	/// and the trail, then colors, then the throw or drop, and last the overdrive boost so it
	/// scales the velocity StartThrow just set.
	/// </summary>
	public void Init(bool isDropped = false, bool isMiniDisc = false, bool isGoldenDisc = false)
	{
		this.isMiniDisc = isMiniDisc;
		IsGoldenDisc = isGoldenDisc;
		targetEnemy = null;
		isSpinning = true;
		canBeControlled = true;
		spinTimer = 0f;
		orbitTimer = 0f;
		isBurning = false;
		isSliming = false;
		fireDistance = 0f;
		// Camera weight is 0.66 normally, 1.5 for a golden disc and 1 for an explosive; the
		// explosive check reads discPowerup, so it must already be set.
		float cameraTargetInfluence = 0.66f;
        if (IsGoldenDisc)
        {
			cameraTargetInfluence = 1.5f;
        }
        else if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
        {
			cameraTargetInfluence = 1f;
		}
		Singleton<Camera3D>.Instance.AddCameraTarget(transform, cameraTargetInfluence, 0.25f);
		base.Init(isDropped);
		// An owned disc takes a spawn order from its owner, gets a trail and a hand bridge, and is
		// recorded either as the golden disc or in thrownDiscs.
		if (DiscOwner != null)
        {
			PowerupSpawnOrder = DiscOwner.AllocatePowerupDiscOrder();
			AddTrail();
			StartThrowVisualBridge(isDropped);
			if (isGoldenDisc)
            {
				DiscOwner.thrownGoldenDisc = this;
            }
            else
            {
				DiscOwner.thrownDiscs.Add(this);
			}
		}
		// Color comes from the golden disc color, else the owner's CharacterPlayer.DiscColor, else
		// the character's plain Color, else the public grey for an ownerless disc.
		if (IsGoldenDisc)
		{
			projectileColor = Singleton<GameManager>.Instance.goldenDiscColor;
			SetDiscColors(projectileColor);
			if (isDropped)
            {
				goldenDiscSpawnPFX.SetActive(true);
			}
            else
            {
				goldenDiscSpawnPFX.SetActive(false);
			}
		}
        else if (DiscOwner != null)
        {
			CharacterPlayer character = DiscOwner.character as CharacterPlayer;
			if (character != null)
            {
				projectileColor = character.DiscColor;
			}
            else
            {
				projectileColor = owner.character.Color;
			}
			SetDiscColors(projectileColor);
			goldenDiscSpawnPFX.SetActive(false);
		}
		else
        {
			SetDiscColors(discColorPublic);
			goldenDiscSpawnPFX.SetActive(false);
		}
		TogglePFXDiscSpin(false);
		if (!isDropped)
		{
			// An explosive throw cannot come back, cannot be picked up and cannot hit its owner.
			if (IsAnExplosive())
			{
				canReturn = false;
				canBePickedUp = false;
				canCollideWithOwner = false;
			}
			// Homing is armed by the match setting or by the online rule for bot owners;
			// collisions and hits turn it off later.
			if (Singleton<SettingsManager>.Instance.MatchSettings.homingEnabled ||
				PlayableOnlineRuntime.ShouldArmBotHomingForOwner(DiscOwner))
			{
				canHome = true;
			}
			// A full disc inherits the owner's velocity at launch; a mini disc starts from its own
			// direction only.
			if (!isMiniDisc)
			{
				StartThrow(false, true);
			}
			else
			{
				StartThrow();
			}
		}
		else
		{
			StartDropped();
		}
		CheckForSquishing();
		// Clearing the per-frame collision set means the first contact after spawning counts as a
		// first hit.
		collisionsThisFrame.Clear();
		TogglePFXDiscSpin(true);
		if (!isMiniDisc)
		{
			grenadeInstance.gameObject.SetActive(false);
		}
		if (!isDropped)
		{
			// Runs after StartThrow so the boost scales the freshly launched velocity; dropped
			// discs are skipped, and ApplyOverdriveLaunch also rejects them.
			ApplyOverdriveLaunch();
		}
	}

	/// <summary>
	/// First puts any bridge still running back at its saved local position, so a reused disc keeps
	/// no stale offset. It then records the visual child and the right hand and marks the bridge
	/// pending, so LateUpdate measures the offset after this frame's movement. The visual must be a
	/// child separate from the root transform, because moving the root would move the disc itself.
	/// </summary>
	private void StartThrowVisualBridge(bool isDropped)
	{
		if (visualBridgeTransform != null && (visualBridgeTimer > 0f || visualBridgePending))
		{
			visualBridgeTransform.localPosition = visualBridgeLocalPos;
		}

		visualBridgeTimer = 0f;
		visualBridgePending = false;

		if (isDropped || DiscOwner == null || DiscOwner.character == null ||
			DiscOwner.character.rightHandJoint == null)
		{
			return;
		}

		Transform visual = discAnimator != null ? discAnimator.transform :
			(discRenderer != null ? discRenderer.transform : null);
		if (visual == null || visual == transform)
		{
			return;
		}

		visualBridgeTransform = visual;
		visualBridgeHand = DiscOwner.character.rightHandJoint;
		visualBridgeLocalPos = visual.localPosition;
		visualBridgePending = true;
	}

	/// <summary>
	/// On the pending frame, the offset is the hand position minus the disc position with z
	/// flattened, and offsets under 0.2 or over 8 units are dropped. Each frame after that, the
	/// visual is placed at its rest point plus offset times t, where t falls from 1 to 0 over
	/// VisualBridgeDuration. For example, with offset (2,0) and 0.07 s left, t is 0.5 and the
	/// visual sits 1 unit toward the hand. When the timer runs out, the local position is restored.
	/// </summary>
	private void LateUpdate()
	{
		if (visualBridgePending)
		{
			visualBridgePending = false;
			if (visualBridgeHand == null || visualBridgeTransform == null)
			{
				return;
			}

			Vector3 offset = visualBridgeHand.position - transform.position;
			offset.z = 0f;
			float offsetLength = offset.magnitude;
			if (offsetLength < 0.2f || offsetLength > 8f)
			{
				return;
			}

			visualBridgeOffset = offset;
			visualBridgeTimer = VisualBridgeDuration;
		}

		if (visualBridgeTimer <= 0f || visualBridgeTransform == null)
		{
			return;
		}

		float t = visualBridgeTimer / VisualBridgeDuration;
		visualBridgeTransform.position = transform.TransformPoint(visualBridgeLocalPos) +
			visualBridgeOffset * t;
		visualBridgeTimer -= Time.deltaTime;
		if (visualBridgeTimer <= 0f)
		{
			visualBridgeTransform.localPosition = visualBridgeLocalPos;
		}
	}

    protected override void Update()
	{
		base.Update();
		// A Returning disc whose owner has died is knocked into free-form with a -10 boost and can
		// no longer be controlled.
		if (movement == Movement.Returning && DiscOwner != null)
        {
			if (DiscOwner.actorState == Actor.ActorState.Dead)
			{
				StartFreeform(-10f);
				canBeControlled = false;
			}
		}
		// A Throwing or Returning ControlledDisc switches to Controlled as soon as the owner's
		// retrieveCharge is above 0. aimPower is set to 0 and the colors reapplied, so the spin
		// effect drops to its low alpha.
		if (movement == Projectile.Movement.Throwing || movement == Projectile.Movement.Returning)
		{
			if (canBeControlled && DiscOwner != null)
            {
				if (EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc))
				{
					if (DiscOwner.retrieveCharge > 0)
					{
						movement = Projectile.Movement.Controlled;
						aimPower = 0f;
						if (IsGoldenDisc)
						{
							SetDiscColors(Singleton<ColorManager>.Instance.goldenDiscColor);
						}
						else
						{
							SetDiscColors(projectileColor);
						}
					}
				}
			}
		}

		// Timestop things.
		if (DiscOwner != null && EnumExt.HasPowerup(DiscOwner.activePowerup, PowerupType.TimeImmune) && timeScalerCooldown > 0f)
		{
			// After a throw made under a timeScaler other than 1, a TimeImmune owner's disc gets
			// timeScaler = Lerp(1, 1/Time.timeScale, cooldown/duration). For example, with
			// timeScale 0.25 and 0.5 s left this is Lerp(1,4,0.5) = 2.5, easing back to 1; a zero
			// timeScale uses 1 to avoid dividing by zero.
			timeScalerCooldown -= Time.deltaTime;
			timeScaler = Mathf.Lerp(1f, Time.timeScale > 0 ? ( 1f / Time.timeScale ) : ( 1f ), timeScalerCooldown / timeScalerDuration);
		}
		else
        {
			timeScaler = 1f;
        }

		// Handle spin-up to max in flight.        
		float discSpinSpeed = 1f + aimPower;
		switch (movement)
		{
			case Projectile.Movement.Free:
				discSpinSpeed = velocity.magnitude / speedLimit + aimPower * 0.5f;
				break;
			case Projectile.Movement.Dropped:
				discSpinSpeed = velocity.magnitude / speedLimit * 0.5f;
				TogglePFXDiscSpin(false);
				break;
			case Projectile.Movement.Squished:
				discSpinSpeed = 0f;
				break;
			case Projectile.Movement.Controlled:
				discSpinSpeed = 1f;
				break;
            default:
                break;
        }
		discSpinSpeed *= 1.5f;
		discSpinSpeed *= timeScaler;
		discAnimator.SetFloat("SpinSpeed", discSpinSpeed);
        // Over a hazard, a floating effect is created once: clouds when off a cliff, otherwise
        // water tinted with the level's water color when a level exists. Off the hazard, the
        // effect is detached from the disc and handed back to the ParticleManager.
        if (IsDroppedInHazard())
        {
			if (Singleton<LevelManager>.Instance.IsPositionOffCliff((Vector2)transform.position))
			{
				if (floatingPFX == null)
				{
					floatingPFX = Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscFloatingOnClouds, transform.position, transform);
				}
			}
			else if (floatingPFX == null)
			{
				floatingPFX = (Singleton<LevelManager>.Instance.level != null) ? Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscFloatingOnWater, transform.position, Singleton<LevelManager>.Instance.level.waterColor, transform) : Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscFloatingOnWater, transform.position, transform);
			}
			discAnimator.SetBool("IsFloating", true);
		}
        else
        {
			if (floatingPFX != null)
            {
				floatingPFX.transform.SetParent(null);
				Singleton<ParticleManager>.Instance.StopPFXAndRecycle(floatingPFX);
				floatingPFX = null;
			}
			discAnimator.SetBool("IsFloating", false);
		}

		// A Returning disc within 10 units adds scaled time to orbitTimer. Past orbitDuration it
		// becomes charged: the trail takes the owner's color with 0.3 less alpha, aimPower becomes
		// 1 and the colors are reapplied. Inside 5 units the timer keeps rising, and past twice
		// orbitDuration the owner is shielded. Any other state or a greater distance resets the
		// charge.
		if (movement == Movement.Returning && (DiscOwner.transform.position - transform.position).magnitude < 10f)
		{
			if (orbitTimer < orbitDuration && !orbitIsCharged)
			{
				orbitTimer += Time.deltaTime * timeScaler;
			}
			if (orbitTimer > orbitDuration && !orbitIsCharged)
			{
				orbitIsCharged = true;
				if (discTrail != null)
                {
					ParticleSystem.MainModule main = discTrail.main;
					main.startColor = owner.character.Color - new Color(0.000f, 0.000f, 0.000f, 0.3f);
				}
				aimPower = 1f;
				SetDiscColors(IsGoldenDisc ? Singleton<GameManager>.Instance.goldenDiscColor : projectileColor);
			}
			if (orbitIsCharged && (DiscOwner.transform.position - transform.position).magnitude < 5f)
			{
				orbitTimer += Time.deltaTime * timeScaler;

				if (orbitTimer > orbitDuration * 2f)
				{
					if (!DiscOwner.IsShielded)
					{
						DiscOwner.StartShield(IsGoldenDisc);
					}
				}
			}
		}
		else
		{
			orbitIsCharged = false;
			orbitTimer = 0f;
		}
		// A squished disc stays squished only while it overlaps an obstacle tagged
		// "MovingObstacle". Once none is found, it becomes a Dropped disc that its owner can
		// collide with again.
		if (movement == Projectile.Movement.Squished)
		{
			int result = Physics2D.OverlapCircle(transform.position, projectileColliderRadius, PortPhysics2D.CreateLegacyFilter(obstacleLayer), touchingObstacles);
			bool flag = false;
			for (int i = 0; i < result; i++)
			{
				Vector2 distance = touchingObstacles[i].Distance(projectileCollider).pointA;
				if (touchingObstacles[i].CompareTag("MovingObstacle"))
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				aimPower = 0f;
				canBeControlled = false;
				movement = Projectile.Movement.Dropped;
				orbitIsCharged = false;
				TogglePFXDiscSpin(false);
				canCollideWithOwner = true;
			}
		}

		if (movement == Movement.Dropped)
		{
			// A live grenade on the disc blocks pickup.
			if (grenadeInstance.gameObject.activeSelf)
			{
				canBePickedUp = false;
			}
			// A dropped golden disc resets its timer while it is in bounds and overlapping a floor
			// layer; otherwise the timer grows by each frame's delta time.
			if (IsGoldenDisc)
			{
				if (Singleton<LevelManager>.Instance.IsInBounds(transform.position))
                {
					var collider = Physics2D.OverlapCircle(transform.position, projectileColliderRadius, Singleton<LevelManager>.Instance.floorLayers);
                    if (collider)
                    {
						outOfBoundsTimer = 0f;
					}
					else
                    {
						outOfBoundsTimer += Time.deltaTime;
					}
				}
				else {
					outOfBoundsTimer += Time.deltaTime;
				}
				// After outOfBoundsDuration the golden disc is removed and a new one is spawned
				// after 0.4 s. The effect depends on what lies under its centre: debris on floor,
				// a cloud puff raised 8 on z when off a cliff, or a splash.
				if (outOfBoundsTimer >= outOfBoundsDuration)
				{
					GetPickedUp(false);
					Singleton<GameManager>.Instance.SpawnGoldenDisc(0.4f);
					var collider = Physics2D.OverlapPoint(transform.position, Singleton<LevelManager>.Instance.floorLayers);
					if (!collider)
					{
						if (Singleton<LevelManager>.Instance.IsPositionOffCliff(transform.position))
						{
							Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CloudPuff, transform.position + new Vector3(0f,0f,8f), null);
						}
						else
						{
							Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splash, transform.position, null);
						}
					}
					else
					{
						Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Debris, transform.position, Singleton<GameManager>.Instance.goldenDiscColor, null, transform.rotation);
					}
					outOfBoundsTimer = 0f;
				}
			}
		}

		// Retrieve
		if (movement != Projectile.Movement.Squished && DiscOwner != null && DiscOwner.retrieveCharge > 0f)
		{
			// While the owner charges retrieve and the disc isn't squished, the loop sound and
			// effect start once. The pitch is playerID*1.5 + thrownDiscs.Count*0.25 + 6 for a mini
			// disc; for example, player 2 with 3 thrown discs on a mini disc gives 3+0.75+6 =
			// 9.75. When the charge is 0 or the disc is squished, the effects are hidden and the
			// loops fade out.
			if (!retrievePFX.gameObject.activeSelf)
			{
				if (!retrieveSoundInstance.isValid())
				{
					retrieveSoundInstance = Singleton<AudioManager>.Instance.CreateLoop("event:/combat/retrieve", transform);
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance, "pitch", DiscOwner.playerID * 1.5f + DiscOwner.thrownDiscs.Count * 0.25f + (isMiniDisc ? 6 : 0));
				}
				if (retrieveSoundInstance.isValid())
				{
					retrieveSoundInstance.start();
				}
				if (EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc) && canBeControlled)
				{
					ParticleSystem.MainModule main = retrievePFX.main;
					main.startSize = retrievePFXControlledSize;
				}
				else {
					ParticleSystem.MainModule main = retrievePFX.main;
					main.startSize = retrievePFXDefaultSize;
				}
				retrievePFX.gameObject.SetActive(true);
			}
			// A controllable ControlledDisc also shows the telekinesis effect. On its first frame
			// it calls the cosmetic hook and starts the telekinesis loop; each frame after, the
			// charge and the speed-over-limit parameters are updated.
			if ((EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc)) && canBeControlled)
            {
				if (!controlledPFX.gameObject.activeSelf)
				{
					controlledPFX.gameObject.SetActive(true);
					SOLVEDEX.Recompenses.VfxCosmetiques.TenirLaTelekinesie(this);
					if (!telekinesisSoundInstance.isValid())
					{
						telekinesisSoundInstance = Singleton<AudioManager>.Instance.CreateLoop("event:/combat/telekinesis", transform);
						Singleton<AudioManager>.Instance.SetEventInstanceParameter(telekinesisSoundInstance, "pitch", DiscOwner.playerID * 1.5f + DiscOwner.thrownDiscs.Count * 0.25f + (isMiniDisc ? 6 : 0));
					}
					telekinesisSoundInstance.start();
				}
				if (telekinesisSoundInstance.isValid())
				{
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance, "retrieveCharge", DiscOwner.retrieveCharge);
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(telekinesisSoundInstance, "velocity", Mathf.Max(0f, velocity.magnitude / speedLimit));
				}
			}
			else
            {
				controlledPFX.gameObject.SetActive(false);
				if (retrieveSoundInstance.isValid())
				{
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance, "retrieveCharge", DiscOwner.retrieveCharge);
				}
			}
		}
		else
        {
			retrievePFX.gameObject.SetActive(false);
			controlledPFX.gameObject.SetActive(false);
			
			if (retrieveSoundInstance.isValid())
			{
				retrieveSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
			}
			if (telekinesisSoundInstance.isValid())
			{
				telekinesisSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
			}
		}
	}

	protected override void FixedUpdate()
	{
		// Outside the Playing state nothing here runs, not even base.FixedUpdate, so the disc
		// holds still.
		if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing)
		{
			return;
		}
		// Set when a Controlled disc presses against the owner radius; it decides whether
		// controlledBoundaryPFX shows this step.
		bool flag = false;
		switch (movement)
		{
			case Movement.Throwing:
				{
					ApplyHoming();
					break;
				}
			case Movement.Returning:
				{
					// Adds the return pull. A disc that lost control gets it back once
					// retrieveCharge passes 0.15, unless it was just deflected.
					velocity += CalculateReturn().AddForce(ForceMode2D.Force, mass) * timeScaler;
					if (!canBeControlled && !wasJustDeflected)
					{
						if (DiscOwner.retrieveCharge > 0.15f)
						{
							canBeControlled = true;
						}
					}
					break;
				}
			case Movement.Free:
                {
					// A free-form disc slows under drag; below 10×timeScaler it becomes a Dropped
					// disc on the Collectables layer. Camera weight drops to 0.75 unless the disc
					// is far out of bounds or few opponents remain, in which case the camera
					// target is removed only when it is far out.
					velocity += CalculateFreeform().AddForce(ForceMode2D.Force, mass) * timeScaler;
                    if (velocity.magnitude < 10f * timeScaler)
                    {
						if (!IsWayOutOfBounds() && Singleton<GameManager>.Instance.OpponentsLeftStandingNow() > 1)
						{
							Singleton<Camera3D>.Instance.SetCameraTargetInfluence(transform, 0.75f, 2f);
						}
						else if (IsWayOutOfBounds())
						{
							Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
						}
						aimPower = 0f;
						movement = Projectile.Movement.Dropped;
						canBeControlled = false;
						canCollideWithOwner = true;
						TogglePFXDiscSpin(false);
						gameObject.layer = LayerMask.NameToLayer("Collectables");
						// An ownerless non-golden disc turns public grey with a spawn effect; an
						// owner left holding no discs may get the telekinesis hint.
						if (DiscOwner == null && !IsGoldenDisc)
                        {
							SetDiscColors(discColorPublic);
							Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscSpawn, transform.position, discColorPublicPFX, transform);
						}
                        else if (DiscOwner != null && DiscOwner.HasDiscs == 0)
                        {
							DiscOwner.playerInput.ConsiderShowingTelekinesisHint(this);
						}
					}
					break;
				}
			case Movement.Dropped:
				{
					// An owned full-size disc that began dropped, or is golden, is released once
					// it slows below 8. It leaves the owner's records and turns public grey unless
					// it is explosive or golden.
					if (DiscOwner != null && velocity.magnitude < 8f && !isMiniDisc)
					{
						if (projectileStartedDropped || IsGoldenDisc)
						{
							if (IsGoldenDisc)
                            {
								DiscOwner.thrownGoldenDisc = null;
                            }
                            else
                            {
								DiscOwner.thrownDiscs.Remove(this);
							}
							DiscOwner = null;
							if (!IsAnExplosive() && !IsGoldenDisc)
							{
								SetDiscColors(discColorPublic);
							}
							projectileStartedDropped = false;
						}
					}
					if (DiscOwner != null)
					{
						// An owned dropped disc whose stored velocity is over 22.5 goes back to
						// Returning on the Projectile layer once retrieveCharge passes 0.1.
						if (velocityStored.magnitude > 22.5f && DiscOwner.retrieveCharge > 0.1f)
						{
							gameObject.layer = LayerMask.NameToLayer("Projectile");
							movement = Projectile.Movement.Returning;
							TogglePFXDiscSpin(true);
							SetDiscColors(projectileColor);
							if (isMiniDisc && !EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
							{
								SetDiscColors(projectileColor);
							}
						}
					}
					// On levels with destroyDiscsOOB, a dropped disc out of bounds is removed
					// through Explode, which gives the owner a new disc after 3 s.
					if (Singleton<LevelManager>.Instance.level.destroyDiscsOOB && !Singleton<LevelManager>.Instance.IsInBounds(transform.position))
					{
						Explode(3f);
					}
					break;
				}
			case Movement.Controlled:
				{
					// Adds the steering force. From controlledRadius outward, the outward part of
					// velocity is removed, scaled by how far past the radius the disc is over the
					// padding. For example, at 32 units (32-30)/4 = 0.5 removes half of it, and at
					// 34 or more all of it.
					velocity += CalculateControlled().AddForce(ForceMode2D.Force, mass) * timeScaler;
					Vector2 vector = transform.position - DiscOwner.transform.position;
					if (vector.magnitude >= controlledRadius)
                    {
						velocity -= vector.normalized * Mathf.Max(0f, Vector2.Dot(velocity, vector.normalized) * Mathf.Clamp01((vector.magnitude - controlledRadius) / controlledRadiusPadding));
						// The boundary effect shows unless the disc is clearly heading back in
						// (dot ≤ -0.25). It is rotated so its up axis points away from the owner;
						// the atan2 angle is measured from the x axis, hence the -90.
						if (Vector2.Dot(vector.normalized, velocity.normalized) > -0.25f)
						{
							flag = true;
							float zRotation = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg - 90f;
							controlledBoundaryPFX.transform.rotation = Quaternion.AngleAxis(zRotation, Vector3.forward);
						}
					}
					DiscOwner.metadata.TimeControllingDisc += Time.deltaTime;
					break;
				}
		}
		controlledBoundaryPFX.gameObject.SetActive(flag);
		if (isSpinning)
		{
			ApplySpin();
		}
		// Retrieve pull is added in every state except Squished and Controlled while the owner
		// charges, but not while the disc was just deflected.
		if (movement != Projectile.Movement.Squished && DiscOwner != null && DiscOwner.retrieveCharge > 0f && movement != Projectile.Movement.Controlled)
        {
			if (!wasJustDeflected)
            {
				velocity += CalculateRetrieve().AddForce(ForceMode2D.Force, mass) * timeScaler;
			}
		}

		// Fire and slime checks
		if (DiscOwner == null || !EnumExt.HasPowerup(discPowerup, PowerupType.FireDisc))
        {
			// Burning and sliming are switched off when the disc has no owner or lacks the
			// matching powerup; an active slime loop is stopped and released.
			isBurning = false;
		}
		if (DiscOwner == null || !EnumExt.HasPowerup(discPowerup, PowerupType.SlimeDisc))
        {
			if (isSliming)
            {
				if (slimeSoundInstance.isValid())
				{
					slimeSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
					slimeSoundInstance.release();
				}
			}
			isSliming = false;
		}

		// Fire applies to a non-explosive FireDisc. With MultiDisc, only the mini discs burn and
		// the parent is skipped.
		if (DiscOwner != null && EnumExt.HasPowerup(discPowerup, PowerupType.FireDisc) && !EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
        {
			if (!(EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc) && !isMiniDisc))
            {
				// The buffer is 2×minDistanceFromOwner plus 10 × the owner's speed fraction × the
				// dot of the owner's heading with the direction to the disc. A disc ahead of a
				// moving owner must therefore be farther out; for example, with
				// minDistanceFromOwner 1 and an owner at full speed heading straight at it, the
				// buffer is 12.
				float buffer = minDistanceFromOwner * 2f + Vector2.Dot(DiscOwner.velocity.normalized, (transform.position - DiscOwner.transform.position).normalized) * (DiscOwner.velocity.magnitude / DiscOwner.speedLimit) * 10f;
				// Burning starts when the disc is moving, returning, controlled or orbit-charged,
				// beyond the buffer and faster than 9, on a level that is not dark. It stops only
				// when the disc is dropped or inside the buffer; in every other case the flag
				// keeps its value.
				if (!Singleton<LevelManager>.Instance.level.isDarkLevel && (movement == Movement.Throwing || movement == Movement.Returning || movement == Movement.Controlled || orbitIsCharged) && (transform.position - DiscOwner.transform.position).magnitude > buffer && velocity.magnitude > 9f)
				{
					isBurning = true;
				}
				else if (movement == Movement.Dropped || (transform.position - DiscOwner.transform.position).magnitude <= buffer)
				{
					isBurning = false;
				}
			}
		}

		// Slime follows the same rules as fire, without the dark-level check and with the loop
		// sound started only on the switch from off to on.
		if (DiscOwner != null && EnumExt.HasPowerup(discPowerup, PowerupType.SlimeDisc))
        {
			if (!(EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc) && !isMiniDisc))
            {
				float buffer = minDistanceFromOwner * 2f + Vector2.Dot(DiscOwner.velocity.normalized, (transform.position - DiscOwner.transform.position).normalized) * (DiscOwner.velocity.magnitude / DiscOwner.speedLimit) * 10f;
				if ((movement == Movement.Throwing || movement == Movement.Returning || movement == Movement.Controlled || orbitIsCharged) && (transform.position - DiscOwner.transform.position).magnitude > buffer && velocity.magnitude > 9f)
				{
					if (!isSliming)
					{
						slimeSoundInstance = Singleton<AudioManager>.Instance.CreateLoop("event:/environment/icecell_loop", transform);
						slimeSoundInstance.start();
					}
					isSliming = true;
				}
				else if (movement == Movement.Dropped || (transform.position - DiscOwner.transform.position).magnitude <= buffer)
				{
					if (slimeSoundInstance.isValid())
					{
						slimeSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
						slimeSoundInstance.release();
					}
					isSliming = false;
				}
			}
		}

		base.FixedUpdate();
	}

	/// <summary>
	/// After the base move, the distance covered this step (moveAmount × fixedDeltaTime) is added
	/// to fireDistance, or to slimeDistance if there is no FireDisc. Once it passes the spacing, a
	/// cell is laid at the disc and the count resets. When the step itself is over twice the
	/// spacing, cells are laid back along the path. For example, a 1.0 step with 0.4 spacing adds
	/// cells 0.4, 0.8 and 1.2 behind; the loop adds spacing before it stops, so the last one can
	/// overshoot.
	/// </summary>
	protected override void MoveProjectile()
    {
		base.MoveProjectile();

		if (EnumExt.HasPowerup(discPowerup, PowerupType.FireDisc))
        {
			fireDistance += (moveAmount * Time.fixedDeltaTime).magnitude;
		}
        else if (EnumExt.HasPowerup(discPowerup, PowerupType.SlimeDisc))
        {
			slimeDistance += (moveAmount * Time.fixedDeltaTime).magnitude;
		}

		if (isBurning && fireDistance > distanceBetweenFireCells)
        {
			Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Fire, transform.position, 1.25f, owner);
			fireDistance = 0f;
			float distance = (moveAmount * Time.fixedDeltaTime).magnitude;

			if (distance > distanceBetweenFireCells * 2f)
            {
				float currentDistance = 0f;
				while (currentDistance < distance)
                {
					currentDistance += distanceBetweenFireCells;
					Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Fire, (Vector2)transform.position - moveAmount.normalized * currentDistance, 1.25f, owner);
				}
			}
		}

		if (isSliming)
        {
			if (slimeSoundInstance.isValid())
			{
				slimeSoundInstance.setParameterByName("velocity", Mathf.Max(0, velocity.magnitude / speedLimit));
			}
		}

		if (isSliming && slimeDistance > distanceBetweenSlimeCells)
		{
			Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Ice, transform.position, 4f, owner);
			slimeDistance = 0f;
			float distance = (moveAmount * Time.fixedDeltaTime).magnitude;

			if (distance > distanceBetweenSlimeCells * 2f)
			{
				float currentDistance = 0f;
				while (currentDistance < distance)
				{
					currentDistance += distanceBetweenSlimeCells;
					Singleton<CellManager>.Instance.RegisterCell(CellManager.CellType.Ice, (Vector2)transform.position - moveAmount.normalized * currentDistance, 4f, owner);
				}
			}
		}
	}

	/// <summary>
	/// A golden disc breaks into debris, is removed and respawns after 0.4 s. Any other disc
	/// becomes a motionless Squished collectable with its spin stopped.
	/// </summary>
	protected override void GetSquished()
	{
		if (IsGoldenDisc)
        {
			Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Debris, transform.position, Singleton<GameManager>.Instance.goldenDiscColor, null, transform.rotation);
			GetPickedUp(false);
			Singleton<GameManager>.Instance.SpawnGoldenDisc(0.4f);
		}
        else
        {
			gameObject.layer = LayerMask.NameToLayer("Collectables");
			movement = Projectile.Movement.Squished;
			velocity = Vector2.zero;
			discAnimator.SetFloat("SpinSpeed", 0f);
		}
	}

	/// <summary>
	/// Called from StartThrow when timeScaler is not 1. It finds triggers already overlapping the
	/// disc, using the thrown or dropped layer set. For each one other than the disc's own collider
	/// that has a CollisionBehaviour not belonging to the owning player, both trigger handlers are
	/// called by hand, so contacts present at launch are handled.
	/// </summary>
	private void CheckForCollisionsAtCurrentLocation()
    {
		int result = Physics2D.OverlapCircle(transform.position, Projectile.projectileColliderRadius, PortPhysics2D.CreateLegacyFilter((movement != Movement.Dropped && !projectileStartedDropped) ? collisionLayers : collisionLayersDropped), touchingObstacles);
		if (result <= 0)
        {
			return;
		}
		for (int i = 0; i < result; i++)
		{
            if (touchingObstacles[i].isTrigger && touchingObstacles[i] != projectileCollider)
            {
				CollisionBehaviour component = touchingObstacles[i].GetComponent<CollisionBehaviour>();
				if (component != null)
				{
					if (!(DiscOwner != null) || !(component.transform.parent != null) || !(component.transform.parent.GetComponent<Player>() == DiscOwner))
					{
						if (canCollideWithOwner || !touchingObstacles[i].CompareTag("MeleeCollider") || !(DiscOwner != null) || !(component.transform.parent.GetComponent<Player>() == DiscOwner))
						{
							component.OnTriggerEnter2D(projectileCollider);
							OnTriggerEnter2D(touchingObstacles[i]);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Treats the boundary as a circle around the box centre with radius equal to the extents'
	/// length; for example, extents (30,20) give a radius of about 36.06, so corners count as
	/// inside.
	/// </summary>
	public bool IsWayOutOfBounds()
	{
		if ((this.transform.position - Singleton<LevelManager>.Instance.levelBoundary.bounds.center).magnitude > Singleton<LevelManager>.Instance.levelBoundary.bounds.extents.magnitude)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// throwStrength is throwSpeed×(1+aimPower). The homing radius is 7, or 11 when the owner's
	/// controller set includes a keyboard. Outside a reset, full aimPower adds 50% to speedLimit,
	/// cuts throwDuration from 0.45 to 0.30 and doubles the homing radius to 14 (22 with a
	/// keyboard). Mini discs use 0.3378 s, or 0.3378×0.2 = 0.06756 s when explosive. Spin lasts
	/// twice the throw duration.
	/// </summary>
	public override void StartThrow(bool reset = false, bool inheritOwnerVelocity = false)
	{
		movement = Projectile.Movement.Throwing;
		throwTimer = 0f;
		orbitTimer = 0f;
		orbitIsCharged = false;
		throwStrength = throwSpeed * (1f + aimPower);
		homingRadius = 7f;
		if (DiscOwner != null && DiscOwner.playerInput.rewiredController != null && DiscOwner.playerInput.rewiredController.rewiredPlayer.controllers.hasKeyboard)
        {
			homingRadius = 11f;
		}
		throwDuration = 0.45f;
		controlledFactor = 0f;
		if (!reset)
        {
			speedLimit += speedLimit * aimPower * 0.5f;
			throwDuration -= aimPower * 0.15f;
			homingRadius += homingRadius * aimPower;
		}
		if (isMiniDisc)
        {
			throwDuration = 0.3378f;
			if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
            {
				throwDuration *= 0.2f;
			}
		}
		spinDuration = throwDuration * 2f;
		spinFactor = Easing.EaseIn(Mathf.Abs(spinAngle) / 90f);
		// The launch velocity is the throw vector run through AddForce, times 9 and timeScaler;
		// velocityStored keeps this value before any owner velocity is added.
		velocity = (throwDirection * throwStrength).AddForce(ForceMode2D.Force, mass) * 9 * timeScaler;
		velocityStored = velocity;
		if (inheritOwnerVelocity)
		{
			velocity += owner.velocity;
			// On an online server, the inherited launch speed is capped at 192.
			if (NetMode.IsServer && velocity.magnitude > 192f)
			{
				velocity = Vector2.ClampMagnitude(velocity, 192f);
			}
		}
		if (DiscOwner != null && EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc))
		{
			DiscOwner.playerInput.ConsiderShowingControlledDiscHint(this);
		}

		// A throw made while time is scaled starts the time-immune cooldown and handles triggers
		// the disc is already inside.
		if (timeScaler != 1f)
        {
			timeScalerCooldown = timeScalerDuration;
			CheckForCollisionsAtCurrentLocation();
        }
	}

	/// <summary>
	/// An explosive without MultiDisc goes free-form and a MultiDisc bursts, both returning early.
	/// Otherwise the disc returns to the owner if canReturn is set, or goes free-form with 10% of
	/// its speed. The throw timer is then pinned to its full length.
	/// </summary>
	protected override void EndThrow()
	{
		if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc) && !EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc))
        {
			StartFreeform();
			return;
		}
        else if (EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc))
        {
			MultiDiscBurst();
			return;
		}
        else if (canReturn)
        {
			StartReturn();
		}
		else
        {
			freeDirection = velocity.normalized;
			freeStrength = velocity.magnitude * 0.1f;
			StartFreeform();
		}
		throwTimer = throwDuration;
		throwStrength = 0f;
	}

	/// <summary>
	/// Each step picks the nearest living, non-dashing opponent within homingRadius that lies
	/// within about 41° of the current heading (cos &gt; 0.75) and is not the owner, then steers
	/// toward it.
	/// </summary>
	private void ApplyHoming()
	{
		if (!canHome)
        {
			return;
        }
		targetEnemy = null;
		int num = Physics2D.OverlapCircle(transform.position, homingRadius, PortPhysics2D.CreateLegacyFilter(playerLayer), possibleTargets);
		float num2 = homingRadius;
		for (int i = 0; i < num; i++)
		{
			Actor component = possibleTargets[i].GetComponent<Actor>();
			if (component != DiscOwner && component.actorState != Actor.ActorState.Dead && !component.IsDashing && Vector2.Dot((possibleTargets[i].transform.position - transform.position).normalized, velocity.normalized) > 0.75f)
            {
				if (Singleton<GameManager>.Instance.AreOpponents(component, this))
				{
					if ((possibleTargets[i].transform.position - transform.position).magnitude < num2)
					{
						num2 = (possibleTargets[i].transform.position - transform.position).magnitude;
						targetEnemy = possibleTargets[i].gameObject;
					}
				}
			}
		}
		if (!(targetEnemy != null))
		{
			return;
		}
		Vector2 vector = targetEnemy.transform.position - transform.position;
		float num3 = Vector2.Dot(vector, throwDirection);
		if (vector.magnitude <= homingRadius)
		{
			// Here num3 is the dot of the raw offset with throwDirection. When it is below 0.75,
			// the offset is scaled to 0.75 + 0.25×clamp(aimPower×0.8) of its length; for example,
			// aimPower 1 gives 0.95.
			if (num3 < 0.75f)
			{
				vector = vector.magnitude * (vector.normalized * (0.75f + Mathf.Clamp(aimPower * 0.8f, 0f, 1f) * 0.25f));
			}
			// Steering is skipped when an obstacle blocks the ray toward the target.
			if (!Physics2D.Raycast(transform.position, vector.normalized, vector.magnitude, obstacleLayer))
			{
				float magnitude = velocity.magnitude;
				// Adds a pull of throwSpeed×(1.25 + 3×aimPower) toward the target, then clamps
				// back to the speed before the pull, so homing turns the disc without speeding it
				// up.
				velocity += (vector.normalized * (throwSpeed * 1.25f + throwSpeed * aimPower * 3f)).AddForce(ForceMode2D.Force, mass) * timeScaler;
				velocity = Vector2.ClampMagnitude(velocity, magnitude);
			}
		}
	}

	/// <summary>
	/// Curves the flight sideways. The side force is perpendicular to throwDirection, on a side set
	/// by the sign of spinAngle, with strength throwSpeed×|spinAngle|/90; for example, 45° gives
	/// half of throwSpeed. After 1.2×throwDuration it switches to the opposite perpendicular of
	/// returnDirection. In the first phase it eases in with CubicOut, and the speed is clamped to
	/// its earlier value so only the direction changes.
	/// </summary>
	private void ApplySpin()
	{
		spinTimer += Time.fixedDeltaTime * timeScaler;
		float num = throwDuration * 1.2f;
		float num2 = throwSpeed * (Mathf.Abs(spinAngle) / 90f);
		float magnitude = velocity.magnitude;
		Vector2 vector = Quaternion.AngleAxis(Mathf.Sign(spinAngle) * -90f, Vector3.forward) * throwDirection.normalized * num2;
		if (spinTimer > num)
        {
			vector = Quaternion.AngleAxis(Mathf.Sign(spinAngle) * 90f, Vector3.forward) * returnDirection.normalized * num2;
		}
        if (spinTimer < num)
        {
			velocity += (vector * Easing.CubicOut(spinTimer / num)).AddForce(ForceMode2D.Force, mass) * timeScaler;
		}
        else if (spinTimer < spinDuration)
        {
			velocity += vector.AddForce(ForceMode2D.Force, mass) * timeScaler;
		}
        else
        {
			velocity += vector.AddForce(ForceMode2D.Force, mass) * timeScaler;
		}
		velocity = Vector2.ClampMagnitude(velocity, magnitude);
	}

	private void StartReturn()
	{
		canCollideWithOwner = true;
		movement = Projectile.Movement.Returning;
		returnTimer = 0f;
	}

	/// <summary>
	/// The direction is a blend from the current heading toward the owner with weight
	/// fixedDeltaTime×60. That is 1 at a 60 Hz step, aiming straight at the owner, and about 0.83
	/// at 50 Hz. Strength eases from 0 up to returnStrength over throwDuration, then stays at
	/// throwSpeed.
	/// </summary>
	private Vector2 CalculateReturn()
	{
		returnDirection = (DiscOwner.transform.position - transform.position).normalized;
		returnDirection = Vector2.Lerp(velocity.normalized, returnDirection, Time.fixedDeltaTime * 60f);
		float d;
		if (returnTimer < throwDuration)
		{
			d = Mathf.Lerp(0f, returnStrength, Easing.EaseIn(returnTimer / throwDuration));
			returnTimer += Time.fixedDeltaTime * timeScaler;
		}
		else
		{
			returnTimer = throwDuration;
			d = throwSpeed;
		}
		return returnDirection * d;
	}

	private Vector2 CalculateRetrieve(bool fastStart = false)
	{
		returnDirection = (DiscOwner.transform.position - transform.position).normalized;
		returnDirection = Vector2.Lerp(velocity.normalized, returnDirection, Time.fixedDeltaTime * 60f);
		// Subtracting 0.2 after QuartOut means small charges pull nothing; fastStart triples the
		// charge and drops the offset.
		float magnitude = Mathf.Clamp01(Easing.QuartOut(DiscOwner.retrieveCharge) - 0.2f);
		if (fastStart)
        {
			magnitude = Mathf.Clamp01(Easing.QuartOut(DiscOwner.retrieveCharge * 3f));
		}
		return returnDirection * returnStrength * magnitude;
	}

	private Vector2 CalculateControlled()
	{
		// When the owner is dead or retrieveCharge is exactly 0, the disc leaves Controlled mode.
		// A disc moving faster than 1 goes back to Throwing along its heading, with throwTimer
		// placed by its speed fraction × charge × 4. A slower disc finishes any remaining throw
		// time, else returns or goes free-form. In all these cases the force is zero.
		if (DiscOwner.actorState == Actor.ActorState.Dead || DiscOwner.retrieveCharge == 0f)
        {
			if (velocity.magnitude > 1f)
            {
				movement = Movement.Throwing;
				throwTimer = Easing.EaseOut(1f - Mathf.Clamp01((velocity.magnitude / speedLimit) * DiscOwner.retrieveCharge * 4f)) * throwDuration;
				throwDirection = velocity.normalized;
			}
			else if (throwTimer < throwDuration)
            {
				movement = Movement.Throwing;
			}
			else if (canReturn)
            {
				StartReturn();
			}
            else
            {
				freeDirection = velocity.normalized;
				freeStrength = velocity.magnitude * 0.1f;
				StartFreeform();
            }
			controlledFactor = 0f;
			return Vector2.zero;
		}
		else
        {
			// The control force ramps in over 0.25 s (×4 per second of scaled time) and then holds
			// at 1.
			if (controlledFactor < 1f)
			{
				controlledFactor += Time.fixedDeltaTime * timeScaler * 4f;
			}
			else
            {
				controlledFactor = 1f;
            }
			Vector2 steering;
			bool hasSteering = DiscOwner.TryGetControlledDiscSteering(out steering);
			// The steering direction is seeded from the current velocity, or from throwDirection
			// when the disc is nearly still, before PowerupReworkRules.Steering updates it from
			// the owner's input.
			if (controlledDirection.sqrMagnitude <= 0.0001f)
			{
				controlledDirection = velocity.sqrMagnitude > 0.0001f
					? velocity.normalized : throwDirection;
			}
			controlledDirection = PowerupReworkRules.Steering(
				hasSteering, steering, controlledDirection, throwDirection);
			isSpinning = false;
			return controlledDirection * controlledSpeed * controlledFactor;
		}
	}

	/// <summary>
	/// Relaunches the disc along its current heading as a full-power homing throw with speedLimit
	/// 60. Passing reset to StartThrow skips the aimPower raises to speed limit, duration and
	/// radius. It then plays the ricochet effect with a strength of at most 90 and a short
	/// slow-motion.
	/// </summary>
	public void TriggerOrbiter()
	{
		canHome = true;
		orbitIsCharged = false;
		spinAngle = 0f;
		throwDirection = velocity.normalized;
		aimPower = 1f;
		speedLimit = 60f;
		velocity *= 2f;
		StartThrow(true);
		Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(transform.position, Quaternion.identity);
		Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor, Mathf.Clamp(velocity.magnitude, 0f, 90f));
		Singleton<TimeKeeper>.Instance.SlowMoEffect(0.1f, 0.1f, 0.2f, false);
	}

	/// <summary>
	/// A dropped disc loses control, power and spin curve, and gets camera weight 0.75.
	/// </summary>
	protected override void StartDropped()
    {
		base.StartDropped();
		canBeControlled = false;
		aimPower = 0f;
		spinAngle = 0f;
		TogglePFXDiscSpin(false);
		Singleton<Camera3D>.Instance.SetCameraTargetInfluence(base.transform, 0.75f, 2f);
	}

	/// <summary>
	/// Going free-form hides the controlled-disc hint and disarms an owner holding no discs. A
	/// golden disc is released from its owner, with a thrown golden disc marked as dropped. Mini
	/// discs switch to the dropped mini-disc look.
	/// </summary>
	protected override void StartFreeform(float speedBoost = 0, bool stayDropped = false)
    {
		base.StartFreeform(speedBoost, stayDropped);
		if (DiscOwner != null)
		{
			DiscOwner.playerInput.ConsiderHidingControlledDiscHint();
		}
		if (DiscOwner != null && DiscOwner.HasDiscs == 0)
		{
			DiscOwner.IsDisarmed = true;
		}
		if (DiscOwner != null && IsGoldenDisc)
        {
            if (DiscOwner.HasGoldenDisc == Player.HoldingGoldenDisc.IsThrown)
            {
				DiscOwner.HasGoldenDisc = Player.HoldingGoldenDisc.IsDropped;
			}
			DiscOwner.thrownGoldenDisc = null;
			this.DiscOwner = null;
		}
		if (isMiniDisc)
        {
			SetDiscColors(projectileColor, true);
		}
	}

	public override void Bounce(Vector2 collisionVelocity, Vector2 collisionNormal)
    {
		base.Bounce(collisionVelocity, collisionNormal);
		// A Returning disc that bounces while moving along returnDirection (dot > 0.01) gives up
		// returning and goes free-form.
		if (movement == Movement.Returning && Vector2.Dot(returnDirection, collisionVelocity.normalized) > 0.01f)
        {
			StartFreeform();
		}
		// Every bounce stops the spin curve and restarts the control ramp.
		isSpinning = false;
		controlledFactor = 0f;
		// While the owner charges retrieve, a share of the retrieve pull is subtracted along
		// returnDirection: 0.33 when dropped, 0.66 otherwise.
		if (DiscOwner != null && DiscOwner.retrieveCharge > 0)
		{
			velocity -= (returnDirection * returnStrength * Easing.QuartOut(DiscOwner.retrieveCharge) * ((movement == Movement.Dropped) ? 0.33f : 0.66f)).AddForce(ForceMode2D.Force, mass) * timeScaler;
		}
}

	/// <summary>
	/// Clears per-flight powerup state on enable, so a reused disc starts with no boost applied,
	/// spawn order 0 and no steering direction.
	/// </summary>
	private void ResetPowerupReworkFlight()
	{
		overdriveLaunchApplied = false;
		PowerupSpawnOrder = 0u;
		controlledDirection = Vector2.zero;
	}

	public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
		if (IgnoresObstacle(collider))
        {
			return;
		}
		// Records whether this collider is new this frame before the base handler runs; it decides
		// whether the online server reports a ricochet.
		bool firsthit = !collisionsThisFrame.Contains(collider);
		Vector2 incomingVelocity = velocity;
		if (collider.CompareTag("InteractiveObstacle") && movement != Projectile.Movement.Dropped)
		{
			// The push on an interactive obstacle scales with speed × aimPower × 0.5, so a disc
			// with aimPower 0 pushes nothing.
			Vector2 pushdirection = (collider.transform.position - transform.position).normalized * velocity.magnitude * aimPower * 0.5f;
			PlayableOnlineWorldReplication.Interact(collider.GetComponent<InteractiveObstacle>(),
				pushdirection, PlayableOnlineWorldReplication.InteractionCause.Disc);
		}
		base.CollisionEnter2D(normal, collider);
		if (firsthit && NetMode.IsServer && NetMode.PlayableOnline)
		{
			PlayableOnlineRuntime.NotifyAuthoritativeDiscRicochet(
				this, collider, incomingVelocity, this.velocity, normal, false);
		}

		// The rest runs only when the collider is not in collisionsThisFrame after the base
		// handler.
		if (collisionsThisFrame.Contains(collider))
        {
			return;
		}

		if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
		{
			Projectile projectile = collider.gameObject.GetComponent<Projectile>();
			if (projectile != null)
            {
				// Hitting another owner's projectile knocks the disc free with a 2000 boost, takes
				// away control and sets a deflection timer three times the normal length.
				if (projectile.owner != owner)
                {
					canBeControlled = false;
					StartFreeform(2000f);
					wasJustDeflectedTimer = wasJustDeflectedDuration * 3f;
					Singleton<AudioManager>.Instance.PlaySting();
				}
			}
		}

		// Any collision handled this far cancels homing for the rest of the flight.
		canHome = false;
	}

	public override void OnTriggerEnter2D(Collider2D collider)
	{
		if (IgnoresObstacle(collider))
		{
			return;
		}
		// Mini discs ignore triggers on the Projectile layer.
		if (isMiniDisc && collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
		{
			return;
		}
		if (DiscOwner != null)
		{
			// A melee hit with a clear line cancels control and homing, and the owner's own swing
			// also raises a moving disc to full power.
			if (collider.CompareTag("MeleeCollider"))
			{
				if (!HasBlockingObstacleBetween(transform.position, collider.transform.position, obstacleLayer))
				{
					canBeControlled = false;
					canHome = false;
					if (movement != Projectile.Movement.Dropped)
					{
						if (collider.transform.parent.GetComponent<Player>() == DiscOwner)
						{
							aimPower = 1f;
						}
					}
				}
			}
            else if (collider.CompareTag("ShieldCollider") || collider.CompareTag("DamageCollider"))
            {
				canHome = false;
            }
		}

		base.OnTriggerEnter2D(collider);
		// When the owner's pickup collider touches the disc and the owner already holds two, or
		// one with more pending, the disc goes free-form instead.
		if (DiscOwner != null && collider.CompareTag("PickupCollider") && collider.transform.parent.gameObject.GetComponent<Player>() == DiscOwner && canCollideWithOwner)
        {
			if (DiscOwner.HasDiscs >= 2 ||(DiscOwner.HasDiscs == 1 && DiscOwner.pendingDiscs > 0))
			{
				StartFreeform();
			}
		}
	}

	/// <summary>
	/// Hides any grenade and removes the disc from the camera, activeDiscs and the owner's records
	/// before the base pickup runs.
	/// </summary>
	public override void GetPickedUp(bool vanish = false)
	{
		if (grenadeInstance.gameObject.activeSelf)
		{
			grenadeInstance.gameObject.SetActive(false);
		}
		Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
		Singleton<GameManager>.Instance.activeDiscs.Remove(this);
		goldenDiscSpawnPFX.SetActive(false);
		if (DiscOwner != null)
        {
			if (IsGoldenDisc)
            {
				DiscOwner.thrownGoldenDisc = null;
            }
            else
            {
				DiscOwner.thrownDiscs.Remove(this);
			}
		}
		base.GetPickedUp(vanish);
	}

	/// <summary>
	/// The trail is detached before it goes back to the ParticleManager; a golden disc's effect is
	/// stopped and cleared.
	/// </summary>
	protected override void RemoveTrail()
	{
		if (this.discTrail != null)
		{
			this.discTrail.transform.SetParent(null);
			Singleton<ParticleManager>.Instance.StopPFXAndRecycle(this.discTrail);
		}
        if (IsGoldenDisc)
        {
			goldenDiscPFX.GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
	}

	/// <summary>
	/// A trail is created only when none exists. A golden disc gets a golden trail. Any other disc
	/// first tries the cosmetic hook and falls back to the default trail when the hook returns
	/// null.
	/// </summary>
	protected override void AddTrail()
	{
		if (this.discTrail == null)
        {
			if (IsGoldenDisc)
            {
				discTrail = Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscTrail, base.transform.position, Singleton<GameManager>.Instance.goldenDiscColor, base.transform);
			}
			else
            {
				// Alpha is reduced by 1, or by 0.65 at full aimPower; for example, a character
				// color with alpha 1 gives 0, or 0.35 at full power.
				Color discSpawnTrailColor = owner.character.Color - new Color(0f, 0f, 0f, 1f - ((this.aimPower >= 1f) ? 0.35f : 0f));
				this.discTrail = SOLVEDEX.Recompenses.VfxCosmetiques.PoserLaTraineeDuFrisbee(this, discSpawnTrailColor);
				if (this.discTrail == null)
				{
					this.discTrail = Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscTrail,
						base.transform.position, discSpawnTrailColor, base.transform);
				}
			}
		}
		if (IsGoldenDisc)
        {
			goldenDiscPFX.GetComponent<ParticleSystem>().Play();
		}
	}

	/// <summary>
	/// True for a Dropped disc, or a Free disc slower than 15, when no floor layer overlaps 90% of
	/// its collider radius.
	/// </summary>
	public bool IsDroppedInHazard()
	{
		if (movement == Movement.Dropped || (movement == Movement.Free && velocity.magnitude < 15f))
		{
			var collider = Physics2D.OverlapCircle(transform.position, Projectile.projectileColliderRadius * 0.9f, Singleton<LevelManager>.Instance.floorLayers);
			if (!collider)
            {
				return true;
            }
        }
		return false;
	}

	/// <summary>
	/// Sets the owner and its color for display only; the owner's thrownDiscs list is not touched.
	/// A missing owner or character throws.
	/// </summary>
	internal void ApplyOnlinePredictedOwnerPresentation(Player predictedOwner)
	{
		if (predictedOwner == null || predictedOwner.character == null)
		{
			throw new System.InvalidOperationException("predicted-disc-owner-invalid");
		}
		DiscOwner = predictedOwner;
		CharacterPlayer character = predictedOwner.character as CharacterPlayer;
		projectileColor = character != null ? character.DiscColor : predictedOwner.character.Color;
		SetDiscColors(projectileColor);
	}

	/// <summary>
	/// Sets the golden look without the spawn effect; a non-golden call leaves the current color
	/// unchanged.
	/// </summary>
	public void ApplyOnlineVisualIdentity(bool isGolden)
	{
		IsGoldenDisc = isGolden;
		goldenDiscSpawnPFX.SetActive(false);
		if (isGolden)
		{
			projectileColor = Singleton<GameManager>.Instance.goldenDiscColor;
			SetDiscColors(projectileColor);
		}
	}

	/// <summary>
	/// Rejects masks that fail the replication policy. When the powerup, mini flag and movement
	/// match the last call, nothing is done. Otherwise it writes the powerup and mini flag, arms or
	/// stops the grenade countdown for explosive-only discs, and recolors, using the dropped
	/// mini-disc look for a dropped mini disc.
	/// </summary>
	public void ApplyOnlinePowerupPresentation(PowerupType authoritativePowerup,
		bool authoritativeMiniDisc)
	{
		if (!SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy.IsValidProductMask(
				(int)authoritativePowerup))
		{
			throw new System.InvalidOperationException(
				"online-disc-powerup-presentation-invalid");
		}
		if (onlinePowerupPresentationKnown &&
			onlinePresentedPowerup == authoritativePowerup &&
			onlinePresentedMiniDisc == authoritativeMiniDisc &&
			onlinePresentedMovement == movement)
		{
			return;
		}

		onlinePowerupPresentationKnown = true;
		onlinePresentedPowerup = authoritativePowerup;
		onlinePresentedMiniDisc = authoritativeMiniDisc;
		onlinePresentedMovement = movement;
		discPowerup = authoritativePowerup;
		isMiniDisc = authoritativeMiniDisc;

		bool hasExplosiveGrenade = EnumExt.HasPowerup(authoritativePowerup,
				PowerupType.ExplosiveDisc) &&
			!EnumExt.HasPowerup(authoritativePowerup, PowerupType.MultiDisc);
		if (grenadeInstance != null)
		{
			grenadeInstance.parentDisc = this;
			if (hasExplosiveGrenade)
			{
				grenadeInstance.PrepareOnlineCountdownPresentation(this);
			}
			else
			{
				StopOnlineGrenadeCountdownPresentation();
			}
		}

		SetDiscColors(projectileColor,
			authoritativeMiniDisc && movement == Projectile.Movement.Dropped);
	}

	/// <summary>
	/// Bit 1 means burning and bit 2 means sliming; ApplyOnlineElementTrailPresentation reads the
	/// same bits.
	/// </summary>
	public byte CaptureOnlinePowerupTrailFlags()
	{
		byte flags = 0;
		if (isBurning)
		{
			flags |= 1;
		}
		if (isSliming)
		{
			flags |= 2;
		}
		return flags;
	}

	public void ApplyOnlineElementTrailPresentation(byte authoritativeFlags,
		Vector2 authoritativePosition, bool teleportDiscontinuity)
	{
		// Throws on any bit above the low three, and on fire or slime bits for a powerup this disc
		// lacks.
		if ((authoritativeFlags & ~7) != 0 ||
			((authoritativeFlags & 1) != 0 &&
			!EnumExt.HasPowerup(discPowerup, PowerupType.FireDisc)) ||
			((authoritativeFlags & 2) != 0 &&
			!EnumExt.HasPowerup(discPowerup, PowerupType.SlimeDisc)))
		{
			throw new System.InvalidOperationException("online-disc-element-trail-invalid");
		}

		bool slimeActive = (authoritativeFlags & 2) != 0;
		SetOnlineSlimeTrailSound(slimeActive);
		if (slimeActive && slimeSoundInstance.isValid())
		{
			Singleton<AudioManager>.Instance.SetEventInstanceParameter(slimeSoundInstance,
				"velocity", Mathf.Max(0f, velocity.magnitude /
					Mathf.Max(speedLimit, 0.001f)));
		}

		// On a teleport, the first call, or a change of flags, the new position becomes the anchor
		// and both distances reset, so no cells are laid across the jump.
		if (teleportDiscontinuity || !onlineElementTrailPositionKnown ||
			onlineElementTrailFlags != authoritativeFlags)
		{
			onlineElementTrailPositionKnown = true;
			onlineElementTrailPosition = authoritativePosition;
			onlineElementTrailFlags = authoritativeFlags;
			onlineFireTrailDistance = 0f;
			onlineSlimeTrailDistance = 0f;
			return;
		}

		Vector2 segment = authoritativePosition - onlineElementTrailPosition;
		onlineElementTrailPosition = authoritativePosition;
		// A zero-length move, or a missing CellManager, lays nothing; the anchor has still moved
		// forward.
		if (segment.magnitude <= 0f || !Singleton<CellManager>.InstanceExists)
		{
			return;
		}
		if ((authoritativeFlags & 1) != 0)
		{
			RegisterOnlineElementCells(CellManager.CellType.Fire, authoritativePosition,
				segment, ref onlineFireTrailDistance, distanceBetweenFireCells, 1.25f);
		}
		else
		{
			onlineFireTrailDistance = 0f;
		}
		if (slimeActive)
		{
			RegisterOnlineElementCells(CellManager.CellType.Ice, authoritativePosition,
				segment, ref onlineSlimeTrailDistance, distanceBetweenSlimeCells, 4f);
		}
		else
		{
			onlineSlimeTrailDistance = 0f;
		}
	}

	/// <summary>
	/// Uses the same scheme as MoveProjectile, with the distance carried between calls by ref. For
	/// example, with spacing 0.4, moves of 0.3 and then 0.3 reach 0.6 and lay one cell. A single
	/// 1.0 move lays one cell at the new point plus 0.4, 0.8 and 1.2 behind it.
	/// </summary>
	private void RegisterOnlineElementCells(CellManager.CellType cellType,
		Vector2 position, Vector2 segment, ref float accumulatedDistance,
		float spacing, float duration)
	{
		float distance = segment.magnitude;
		accumulatedDistance += distance;
		if (accumulatedDistance <= spacing)
		{
			return;
		}

		Singleton<CellManager>.Instance.RegisterCell(cellType, position, duration, owner);
		accumulatedDistance = 0f;
		if (distance <= spacing * 2f)
		{
			return;
		}

		float currentDistance = 0f;
		Vector2 direction = segment.normalized;
		while (currentDistance < distance)
		{
			currentDistance += spacing;
			Singleton<CellManager>.Instance.RegisterCell(cellType,
				position - direction * currentDistance, duration, owner);
		}
	}

	/// <summary>
	/// Turning on creates and starts the slime loop only if none is valid. Turning off stops and
	/// releases it, and resets the handle so later isValid checks fail.
	/// </summary>
	private void SetOnlineSlimeTrailSound(bool active)
	{
		if (active)
		{
			if (!slimeSoundInstance.isValid())
			{
				slimeSoundInstance = Singleton<AudioManager>.Instance.CreateLoop(
					"event:/environment/icecell_loop", transform);
				if (slimeSoundInstance.isValid())
				{
					slimeSoundInstance.start();
				}
			}
			return;
		}
		ReleaseOnlineRetrieveSound(ref slimeSoundInstance);
	}

	public void ApplyOnlinePresentationAimPower(float value)
	{
		aimPower = Mathf.Clamp01(value);
		SetDiscColors(projectileColor);
	}

	/// <summary>
	/// Mirrors Update's spin computation but divides by speedLimit×(1+aimPower×0.5), the limit a
	/// non-reset throw would set, and floors timeScaler at 0.01. For example, speedLimit 40 with
	/// aimPower 1 gives a reference of 60.
	/// </summary>
	public void ApplyOnlinePresentationVisuals(Projectile.Movement presentationMovement,
		Vector2 presentationVelocity)
	{
		movement = presentationMovement;
		velocity = presentationVelocity;
		float speedReference = Mathf.Max(speedLimit * (1f + aimPower * 0.5f), 0.001f);
		float spinFactor = 1f + aimPower;
		switch (movement)
		{
			case Projectile.Movement.Free:
				spinFactor = velocity.magnitude / speedReference + aimPower * 0.5f;
				break;
			case Projectile.Movement.Dropped:
				spinFactor = velocity.magnitude / speedReference * 0.5f;
				break;
			case Projectile.Movement.Squished:
				spinFactor = 0f;
				break;
			case Projectile.Movement.Controlled:
				spinFactor = 1f;
				break;
		}
		if (discAnimator != null)
		{
			discAnimator.SetFloat("SpinSpeed", spinFactor * 1.5f *
				Mathf.Max(timeScaler, 0.01f));
		}

		if (pfxDiscSpin != null)
		{
			TogglePFXDiscSpin(movement != Projectile.Movement.Dropped &&
				movement != Projectile.Movement.Squished);
		}
		if (controlledBoundaryPFX != null)
		{
			controlledBoundaryPFX.gameObject.SetActive(
				movement == Projectile.Movement.Controlled &&
				EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc));
		}

		// A trail should exist only for an owned disc with a character that is not squished; it is
		// added or removed to match.
		bool shouldHaveTrail = DiscOwner != null && DiscOwner.character != null &&
			movement != Projectile.Movement.Squished;
		if (shouldHaveTrail && discTrail == null && Singleton<ParticleManager>.InstanceExists)
		{
			AddTrail();
			SetDiscColors(projectileColor);
			// Verbose logging compares the trail's actual start alpha with the alpha
			// PlayableOnlineDiscParity expects for this aimPower.
			if (NetMode.VerboseNetworkLogging)
			{
				ParticleSystem.MainModule mainModule = discTrail.main;
				float actualAlpha = mainModule.startColor.color.a;
				float expectedAlpha = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscParity
					.CalculateTrailAlpha(aimPower);
				Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_TRAIL_PARITY power=" +
					aimPower.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) +
					" actualAlpha=" + actualAlpha.ToString("F4",
						System.Globalization.CultureInfo.InvariantCulture) +
					" expectedAlpha=" + expectedAlpha.ToString("F4",
						System.Globalization.CultureInfo.InvariantCulture) +
					" delta=" + Mathf.Abs(actualAlpha - expectedAlpha).ToString("F6",
						System.Globalization.CultureInfo.InvariantCulture));
			}
		}
		else if (!shouldHaveTrail && discTrail != null)
		{
			StopOnlinePresentationPFX(ref discTrail);
		}

		// Floating effects follow the same cloud, tinted-water and plain-water choice as Update,
		// and are removed when the disc leaves the hazard.
		bool floatingHazard = Singleton<LevelManager>.InstanceExists && IsDroppedInHazard();
		if (floatingHazard && floatingPFX == null && Singleton<ParticleManager>.InstanceExists)
		{
			if (Singleton<LevelManager>.Instance.IsPositionOffCliff((Vector2)transform.position))
			{
				floatingPFX = Singleton<ParticleManager>.Instance.PlayPFX(
					PFXType.DiscFloatingOnClouds, transform.position, transform);
			}
			else if (Singleton<LevelManager>.Instance.level != null)
			{
				floatingPFX = Singleton<ParticleManager>.Instance.PlayPFX(
					PFXType.DiscFloatingOnWater, transform.position,
					Singleton<LevelManager>.Instance.level.waterColor, transform);
			}
			else
			{
				floatingPFX = Singleton<ParticleManager>.Instance.PlayPFX(
					PFXType.DiscFloatingOnWater, transform.position, transform);
			}
		}
		else if (!floatingHazard && floatingPFX != null)
		{
			StopOnlinePresentationPFX(ref floatingPFX);
		}
		if (discAnimator != null)
		{
			discAnimator.SetBool("IsFloating", floatingHazard);
		}
	}

	public void PlayOnlineRicochetPresentation(Vector2 collisionNormal,
		float incomingSpeed, byte materialCode, Vector2 impactPosition)
	{
		// Rejects material codes outside 1..6, normals of length 0.1 or less, and NaN, infinite or
		// negative speeds or positions.
		if (materialCode < 1 || materialCode > 6 || collisionNormal.sqrMagnitude <= 0.01f ||
			float.IsNaN(incomingSpeed) || float.IsInfinity(incomingSpeed) ||
			incomingSpeed < 0f || float.IsNaN(impactPosition.x) ||
			float.IsInfinity(impactPosition.x) || float.IsNaN(impactPosition.y) ||
			float.IsInfinity(impactPosition.y))
		{
			throw new System.InvalidOperationException("online-ricochet-presentation-invalid");
		}

		Vector3 impactPosition3 = new Vector3(impactPosition.x,
			impactPosition.y, transform.position.z);
		// The cosmetic hook may draw the ricochet itself; when it returns true, the default burst
		// is skipped but the sounds still play.
		bool presentedByCosmetic = SOLVEDEX.Recompenses.VfxCosmetiques.Ricochet(this,
			impactPosition3, collisionNormal);
		// Code 6 has its own path: a full-strength burst, its own ricochet sound, a sting and a
		// small impact line set 0.25 out along the normal, and then it returns.
		if (materialCode == 6)
		{
			if (!presentedByCosmetic)
			{
				Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico
					.Spawn(impactPosition3, Quaternion.LookRotation(Vector3.forward,
						(Vector3)collisionNormal.normalized));
				Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor, 90f);
			}
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameterAt(
				"event:/environment/disc_rico_disc", "velocity",
				incomingSpeed / Mathf.Max(speedLimit, 0.001f), impactPosition3);
			Singleton<AudioManager>.Instance.PlaySting();
			float zRotation = Mathf.Atan2(collisionNormal.y, collisionNormal.x) *
				Mathf.Rad2Deg - 90f;
			Vector2 spawnPosition = impactPosition +
				collisionNormal.normalized * 0.25f;
			Singleton<GameManager>.Instance.impactLineMini.Spawn(spawnPosition,
				Quaternion.AngleAxis(zRotation, Vector3.forward))
				.GetComponent<ImpactLine>().Play(projectileColor);
			return;
		}

		if (!presentedByCosmetic)
		{
			Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico
				.Spawn(impactPosition3, Quaternion.LookRotation(Vector3.forward,
					(Vector3)collisionNormal.normalized));
			Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor,
				Mathf.Clamp(incomingSpeed, 0f, 80f));
		}

		// Codes 1 to 5 map to ObstacleMaterial by subtracting one; materials without a case here
		// use the stone sound.
		InteractiveObstacle.ObstacleMaterial material =
			(InteractiveObstacle.ObstacleMaterial)(materialCode - 1);
		string eventPath = "event:/environment/disc_rico_stone";
		switch (material)
		{
			case InteractiveObstacle.ObstacleMaterial.Bamboo:
				eventPath = "event:/environment/disc_rico_bamboo";
				break;
			case InteractiveObstacle.ObstacleMaterial.Tree:
				eventPath = "event:/environment/disc_rico_tree";
				break;
			case InteractiveObstacle.ObstacleMaterial.Wood:
				eventPath = "event:/environment/disc_rico_wood";
				break;
			case InteractiveObstacle.ObstacleMaterial.Shrub:
				eventPath = "event:/environment/disc_rico_shrub";
				break;
		}
		Singleton<AudioManager>.Instance.PlayOneShotAndSetParameterAt(eventPath, "velocity",
			incomingSpeed / Mathf.Max(speedLimit, 0.001f), impactPosition3);
	}

	public void ApplyOnlineRetrievePresentation(bool ownerRetrieving,
		float ownerRetrieveCharge)
	{
		if ((movement != Projectile.Movement.Squished && DiscOwner != null) &&
			ownerRetrieving)
		{
			// Counts as controlled only when movement is actually Controlled and the disc has
			// ControlledDisc, unlike Update, which checks canBeControlled.
			bool controlled = movement == Projectile.Movement.Controlled &&
				EnumExt.HasPowerup(discPowerup, PowerupType.ControlledDisc);
			if (!retrievePFX.gameObject.activeSelf)
			{
				if (!retrieveSoundInstance.isValid())
				{
					retrieveSoundInstance = Singleton<AudioManager>.Instance.CreateLoop(
						"event:/combat/retrieve", transform);
				}
				if (retrieveSoundInstance.isValid())
				{
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance,
						"pitch", CalculateOnlineRetrievePitch(DiscOwner.playerID,
							DiscOwner.thrownDiscs.Count, isMiniDisc));
					retrieveSoundInstance.start();
				}
				ParticleSystem.MainModule mainModule = retrievePFX.main;
				mainModule.startSize = controlled ? retrievePFXControlledSize :
					retrievePFXDefaultSize;
				retrievePFX.gameObject.SetActive(true);
			}
			// Pitch is reapplied on every call because the owner's thrown disc count can change
			// while the loop plays.
			if (retrieveSoundInstance.isValid())
			{
				Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance,
					"pitch", CalculateOnlineRetrievePitch(DiscOwner.playerID,
						DiscOwner.thrownDiscs.Count, isMiniDisc));
				Singleton<AudioManager>.Instance.SetEventInstanceParameter(retrieveSoundInstance,
					"retrieveCharge", ownerRetrieveCharge);
			}
			if (controlled)
			{
				if (!controlledPFX.gameObject.activeSelf)
				{
					controlledPFX.gameObject.SetActive(true);
					SOLVEDEX.Recompenses.VfxCosmetiques.TenirLaTelekinesie(this);
					if (!telekinesisSoundInstance.isValid())
					{
						telekinesisSoundInstance = Singleton<AudioManager>.Instance.CreateLoop(
							"event:/combat/telekinesis", transform);
					}
					telekinesisSoundInstance.start();
				}
				if (telekinesisSoundInstance.isValid())
				{
					Singleton<AudioManager>.Instance.SetEventInstanceParameter(
						telekinesisSoundInstance, "velocity",
						Mathf.Max(0f, velocity.magnitude / Mathf.Max(speedLimit, 0.001f)));
				}
			}
			else
			{
				controlledPFX.gameObject.SetActive(false);
				if (telekinesisSoundInstance.isValid())
				{
					telekinesisSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
				}
			}
		}
		else
		{
			StopOnlineRetrievePresentation();
		}
	}

	private void StopOnlineRetrievePresentation()
	{
		if (retrievePFX != null)
		{
			retrievePFX.gameObject.SetActive(false);
		}
		if (controlledPFX != null)
		{
			controlledPFX.gameObject.SetActive(false);
		}
		if (retrieveSoundInstance.isValid())
		{
			retrieveSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
		}
		if (telekinesisSoundInstance.isValid())
		{
			telekinesisSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
		}
	}

	/// <summary>
	/// For example, player 1 with 2 thrown discs on a full disc gives 1.5+0.5 = 2.0.
	/// </summary>
	private static float CalculateOnlineRetrievePitch(int ownerPlayerId,
		int ownerThrownDiscCount, bool miniDisc)
	{
		return ownerPlayerId * 1.5f + ownerThrownDiscCount * 0.25f +
			(miniDisc ? 6f : 0f);
	}

	/// <summary>
	/// Stops with fade-out and releases the instance, then resets the handle to default so isValid
	/// reports false.
	/// </summary>
	private static void ReleaseOnlineRetrieveSound(ref EventInstance instance)
	{
		if (instance.isValid())
		{
			instance.stop(STOP_MODE.ALLOWFADEOUT);
			instance.release();
		}
		instance = default;
	}

	/// <summary>
	/// Drops all cached online presentation state, removes the trail and floating effects, and
	/// releases all three loop sounds, so the next online update rebuilds everything from scratch.
	/// </summary>
	public void ClearOnlinePresentationVisuals()
	{
		onlinePowerupPresentationKnown = false;
		onlineElementTrailPositionKnown = false;
		onlineElementTrailFlags = 0;
		onlineFireTrailDistance = 0f;
		onlineSlimeTrailDistance = 0f;
		if (discTrail != null)
		{
			StopOnlinePresentationPFX(ref discTrail);
		}
		if (floatingPFX != null)
		{
			StopOnlinePresentationPFX(ref floatingPFX);
		}
		if (discAnimator != null)
		{
			discAnimator.SetBool("IsFloating", false);
		}
		StopOnlineRetrievePresentation();
		ReleaseOnlineRetrieveSound(ref retrieveSoundInstance);
		ReleaseOnlineRetrieveSound(ref telekinesisSoundInstance);
		ReleaseOnlineRetrieveSound(ref slimeSoundInstance);
		if (controlledBoundaryPFX != null)
		{
			controlledBoundaryPFX.gameObject.SetActive(false);
		}
		if (grenadeInstance != null)
		{
			StopOnlineGrenadeCountdownPresentation();
		}
	}

	/// <summary>
	/// Short-circuits: the grenade countdown starts only for an explosive disc without MultiDisc
	/// that has a grenade.
	/// </summary>
	public bool BeginOnlineGrenadeCountdownPresentation(float elapsedSeconds)
	{
		return grenadeInstance != null && EnumExt.HasPowerup(discPowerup,
				PowerupType.ExplosiveDisc) &&
			!EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc) &&
			grenadeInstance.BeginOnlineCountdownPresentation(elapsedSeconds);
	}

	/// <summary>
	/// Restores the disc color only when the grenade reports that it stopped a countdown. Without a
	/// ColorManager, the renderer's property block is cleared.
	/// </summary>
	public void StopOnlineGrenadeCountdownPresentation()
	{
		if (grenadeInstance != null && grenadeInstance.StopOnlineCountdownPresentation() &&
			discRenderer != null)
		{
			if (Singleton<ColorManager>.InstanceExists)
			{
				Singleton<ColorManager>.Instance.SetDiscColor(discRenderer,
					projectileColor, isMiniDisc && movement == Projectile.Movement.Dropped,
					IsGoldenDisc);
			}
			else
			{
				discRenderer.SetPropertyBlock(null);
			}
		}
	}

	/// <summary>
	/// Clears the caller's field before stopping the effect, so the field never keeps a recycled
	/// system. The effect is detached and recycled, or destroyed when no ParticleManager exists.
	/// </summary>
	private static void StopOnlinePresentationPFX(ref ParticleSystem pfx)
	{
		ParticleSystem instance = pfx;
		pfx = null;
		if (instance == null)
		{
			return;
		}
		instance.transform.SetParent(null);
		if (Singleton<ParticleManager>.InstanceExists)
		{
			Singleton<ParticleManager>.Instance.StopPFXAndRecycle(instance);
		}
		else
		{
			Object.Destroy(instance.gameObject);
		}
	}

	/// <summary>
	/// A full-size owned disc asks its owner for a new disc after respawnTime, and then the disc is
	/// removed.
	/// </summary>
	public void Explode(float respawnTime)
	{
		if (!isMiniDisc && DiscOwner != null)
        {
			DiscOwner.RespawnDisc(respawnTime, 1);
		}
		GetPickedUp();
	}

	/// <summary>
	/// Spawns 4 mini discs when explosive or fire, else 5, spread over 180° by i/(n-1)×180 - 90.
	/// Five give -90, -45, 0, 45 and 90; four give -90, -30, 30 and 90. An owner is required here.
	/// </summary>
	public void MultiDiscBurst()
	{
		if (EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc))
        {
			int ringDisks;
			if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc) || EnumExt.HasPowerup(discPowerup, PowerupType.FireDisc))
            {
				ringDisks = 4;
			}
			else
            {
				ringDisks = 5;
			}
			PlayableOnlineRuntime.NotifyAuthoritativeDiscMultiBurst(this, ringDisks);
			Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/multidisc_burst", this.transform.position);
			DiscOwner.miniDiscsRequired = ringDisks;
			float num = -90f;
			for (int i = 0; i < ringDisks; i++)
			{
				num = (float)i / ((float)ringDisks - 1f) * 180f - 90f;
				SpawnMiniDisc(num, i);
			}

			// The parent is marked as a mini disc before pickup, and an explosive burst gives the
			// owner a new disc after 3.25 s.
			isMiniDisc = true;
			GetPickedUp();
			if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
            {
				DiscOwner.RespawnDisc(3.25f, 1);
			}
		}
	}

	public void SpawnMiniDisc(float angle, int index)
	{
		// The mini disc faces along the parent's velocity: 57.29578 turns radians into degrees,
		// and -90 aligns the up axis, onto which the angle offset is added.
		Vector3 eulerAngles = new Vector3(0f, 0f, Mathf.Atan2(this.velocity.normalized.y, this.velocity.normalized.x) * 57.29578f - 90f);
		eulerAngles.z += angle;
		Disc disc = Singleton<GameManager>.Instance.discPrefab.Spawn(base.transform.position, Quaternion.Euler(eulerAngles));
		disc.DiscOwner = DiscOwner;
		// Copies the parent's powerup mask with one bit cleared, before Init reads it.
		disc.discPowerup = (discPowerup & (PowerupType)(~64));
		disc.throwDirection = disc.transform.up;
		disc.aimPower = 0f;
		disc.Init(false, true, false);
		if (EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc))
		{
			disc.grenadeInstance.gameObject.SetActive(true);
			disc.grenadeInstance.discOwner = DiscOwner;
			disc.grenadeInstance.parentDisc = disc;
			// Grenade fuses are staggered by index: 0.931 s plus 0.1 s per disc, so index 3 goes
			// off at 1.231 s.
			disc.grenadeInstance.explosiveTimer = 0.931f;
			disc.grenadeInstance.explosiveTimer += (float)index * 0.1f;
		}
		Singleton<GameManager>.Instance.activeDiscs.Add(disc);
	}

	public void OwnerJustDied()
	{
		base.StartCoroutine(BecomePublic());
	}

	/// <summary>
	/// Explosives are left alone. In golden-disc matches for normal discs, on an unfinished
	/// tutorial, in king of the hill, or while EchauffementLocal.EnCours is true, an owned or mini
	/// disc vanishes after 0.5 s. Otherwise, after one frame it leaves the camera. A golden disc
	/// then drops its owner after 0.5 s, a mini disc vanishes after 0.5 s, and a full disc turns
	/// public after 1 s.
	/// </summary>
	private IEnumerator BecomePublic()
	{
		if (IsAnExplosive())
        {
			yield break;
		}
		if ((Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc && !IsGoldenDisc) || (DiscOwner != null && !DiscOwner.hasCompletedTutorial && Singleton<LevelManager>.Instance.level.isTutorialLevel) || (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.KingOfTheHill || SOLVEDEX.Echauffement.EchauffementLocal.EnCours))
		{
			if (DiscOwner != null || isMiniDisc)
			{
				yield return new WaitForSeconds(0.5f);
				GetPickedUp(true);
				yield break;
			}
		}
		yield return null;
		Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
		if (IsGoldenDisc)
        {
			yield return new WaitForSeconds(0.5f);
			if (DiscOwner != null) DiscOwner.thrownGoldenDisc = null;
			DiscOwner = null;
		}
		else
        {
			if (isMiniDisc)
			{
				yield return new WaitForSeconds(0.5f);
				SetDiscColors(projectileColor, true);
				GetPickedUp(true);
			}
			else
			{
				yield return new WaitForSeconds(1f);
				// The Unity null check on this skips a disc destroyed during the wait.
				if (DiscOwner != null && this != null)
				{
					DiscOwner.thrownDiscs.Remove(this);
					DiscOwner = null;
					SetDiscColors(discColorPublic);
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscSpawn, transform.position, discColorPublicPFX, transform);
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// The spin-effect alpha is clamp01(spinAmt)×0.5 + 0.1. spinAmt is aimPower, 0 for explosive or
	/// dropped discs and 0.5 for mini discs, so full power gives 0.6 and none gives 0.1. The spin
	/// effect is cleared and, if not playing, simulated over its duration so the new color shows at
	/// once. The trail loses 0.85 alpha, or 0.45 at full power. All four effect systems and the
	/// ColorManager must exist.
	/// </summary>
	private void SetDiscColors(Color targetColor, bool isDroppedMiniDisc = false)
	{
		this.spinAmt = this.aimPower;
		if (IsAnExplosive() || this.movement == Projectile.Movement.Dropped)
        {
			this.spinAmt = 0f;
        }
        else if (this.isMiniDisc)
        {
			this.spinAmt = 0.5f;
        }
		Singleton<ColorManager>.Instance.SetDiscColor(this.discRenderer, targetColor, isDroppedMiniDisc, IsGoldenDisc);
		this.pfxDiscSpin.GetComponent<ParticleSystemRenderer>().material.color = this.projectileColor;
		ParticleSystem.MainModule main = this.pfxDiscSpin.main;
		main.startColor = new Color(targetColor.r, targetColor.g, targetColor.b, Mathf.Clamp01(this.spinAmt) * 0.5f + 0.1f);
		this.pfxDiscSpin.Clear();
		if (!this.pfxDiscSpin.isPlaying)
        {
			this.pfxDiscSpin.Simulate(this.pfxDiscSpin.main.duration);
		}
        if (this.discTrail != null)
        {
			main = this.discTrail.main;
			main.startColor = targetColor - new Color(0f, 0f, 0f, 0.85f - ((this.aimPower >= 1f) ? 0.4f : 0f));
		}
        main = this.retrievePFX.main;
        main.startColor = targetColor;
        main = this.controlledPFX.main;
        main.startColor = targetColor;
        main = this.controlledBoundaryPFX.main;
        main.startColor = targetColor;
    }

	private void TogglePFXDiscSpin(bool value)
	{
		pfxDiscSpin.gameObject.SetActive(value);
	}

    /// <summary>
    /// Only ExplosiveDisc without MultiDisc counts as an explosive, so a combined MultiDisc and
    /// ExplosiveDisc disc takes the burst path instead.
    /// </summary>
    public override bool IsAnExplosive()
    {
		return EnumExt.HasPowerup(discPowerup, PowerupType.ExplosiveDisc) && !EnumExt.HasPowerup(discPowerup, PowerupType.MultiDisc);
    }
}
