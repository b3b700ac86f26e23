/*
 * Drives a decoy actor that wears its owner's character appearance and dies from almost any
 * contact. That includes enemy hits, touching a player without dashing, overlaps after a short
 * spawn grace, squishing, fire and staying out of bounds. Init resets a pooled instance for each
 * spawn, and Update runs the out-of-bounds countdown, bush hiding and the speed effect. Die
 * releases the decoy to the pool and removes it from the game's active decoy list.
 * ConfigureOnlinePresentation and the ApplyOnline methods only display state received from an
 * authoritative source; they leave local timers and counts alone.
 */
using System.Collections;
using UnityEngine;

public class Decoy : Actor
{
    /// <summary>
    /// Static, so the 3 or 3.75 seconds chosen when any decoy leaves the bounds is shared by every
    /// decoy that reads it.
    /// </summary>
    public static float outOfBoundsDuration = 3f;

    public PlayerType playerType;

    [Header("Player input")]
    public DecoyInput decoyInput;
    [Header("Player appearance")]
    private Animator outOfBoundsEffect;
    public OutOfBoundsArrow outOfBoundsArrow;
    public Animator shieldAnimator;
    public GameObject shield;
    [SerializeField]
    private bool _isShielded;
    [Header("Player states")]
    [SerializeField]
    private bool _isHidden;
    [SerializeField]
    private int _hasDiscs;
    [Header("Player combat")]
    public float outOfBoundsTimer;
    public bool isOutOfBounds;
    [Header("Powerups")]
    [BitMask(typeof(PowerupType))]
    public PowerupType activePowerup = 0; //powerup currently active on the player
    private static float combatDelayAtStart = 1.2f;

    /// <summary>
    /// Incremented on every Init, so two spawns of the same pooled object can be told apart.
    /// </summary>
    public uint SpawnGeneration { get; private set; }

    private IEnumerator respawnDiscRoutine;
    public ParticleSystem moveFasterPFX;

    // Politique d'origine propriétaire résolue avant le spawn (SOLVEDEX-recompenses).
    public Player owner;
    public float spawnedTimestamp;

    public bool IsShielded
    {
        get { return _isShielded; }
        set
        {
            // The animator flag is only set while the animator is active. The shield object and
            // the stored flag are always updated.
            if (shieldAnimator.isActiveAndEnabled)
                shieldAnimator.SetBool("IsOn", value);
            shield.SetActive(value);
            _isShielded = value;
        }
    }
    public override bool IsDashing
    {
        get
        {
            return base.IsDashing;
        }
        set
        {
            base.IsDashing = value;
        }
    }

    public bool IsHidden
    {
        get { return _isHidden; }
        set
        {
            // Only a false-to-false assignment is skipped; Update makes that assignment on most
            // frames. Every other change updates the animator and the hat.
            if (_isHidden == true || value == true)
            {
                _isHidden = value;
                if (character.anim.isActiveAndEnabled)
                    character.anim.SetBool("IsHiddenByPlants", value);
                character.SquashTallHat(value);
            }
        }
    }
    public int HasDiscs
    {
        get { return _hasDiscs; }
        set
        {
            // Assigning the current count does nothing, which is why Init also calls SetMeleeDiscs
            // directly.
            if (_hasDiscs != value)
            {
                character.anim.SetInteger("HasDiscs", value);

                character.SetMeleeDiscs(value);
                _hasDiscs = value;
            }
        }
    }

    public void SetupCharacter(Character setCharacter)
    {
        // Destroys any previous appearance before building a new one, so calling this again
        // replaces the model rather than stacking a second one.
        if (character != null)
            Destroy(character.gameObject);
        // owner must already be set here, since it is passed into the appearance build.
        character = Player.BuildCharacterAppearance(owner, setCharacter, appearance);

        character.actor = this;

        // A crown on the source character is always copied. Otherwise the source's equipped hat is
        // used.
        if (setCharacter.CurrentHat != null && setCharacter.CurrentHat.hatType == HatType.Crown)
        {
            character.equippedHat = HatType.Crown;
        }
        else
        {
            character.equippedHat = setCharacter.equippedHat;
        }
        character.CopierLesPlacementsLegacyDe(setCharacter);
        character.InitCharacter(Character.CharacterMode.Gameplay);
        // Alignement additif sur Vigilants/Reves : source unique, sans movePieces.
        OnlineSeatTenue.PoserLaTenueAdditiveDuLeurre(character, setCharacter);

        // Les leurres reprennent seulement le matériel personnage, jamais une trousse silhouette complète.
        if (character is CharacterCreature || character is global::Refonte.Hermes.HermesCharacter)
        {
            UrpXRaySubjects.MarkHierarchy(character.gameObject, character.Color);
        }
        SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.Brancher(this); // porteur d'auras suivies attaché au leurre
    }

    // Présentation d'un leurre authoritatif. Le spawn mutuellement exclusifs reste dans Init() pour
    // conserver les répliques solo ; ici la projection reprend l'état reçu exact, sans décrémenter ni
    // reconstruire le masque.
    public void ConfigureOnlinePresentation(Player authoritativeOwner, int heldDiscCount,
        PowerupType authoritativeMask)
    {
        // Accepts only disc counts 0 to 2 and an owner that has a character. Anything else throws
        // rather than showing a half-built decoy.
        if (authoritativeOwner == null || authoritativeOwner.character == null ||
            heldDiscCount < 0 || heldDiscCount > 2)
            throw new System.InvalidOperationException("online-decoy-presentation-invalid");
        owner = authoritativeOwner;
        playerType = PlayerType.Bot;
        playerID = authoritativeOwner.playerID;
        team = authoritativeOwner.team;
        activePowerup = authoritativeMask;
        // The character must exist before the disc count, colours and visibility below, since all
        // of them act on it.
        SetupCharacter(authoritativeOwner.character);
        HasDiscs = heldDiscCount;
        SetAppearanceColors(character.Color);
        character.anim.SetBool("IsRetrieving", false);
        character.IsVisible = true;
        IsShielded = EnumExt.HasPowerup(authoritativeMask, PowerupType.Shield);
        // Links the owner back to this decoy.
        authoritativeOwner.decoy = this;
    }

    // Spark is a pure render event driven by authoritative DiscPacks. FixedUpdateTick uses a shared
    // gameplay step, so frame-time energy and particle counts can depend on framerate if emitted there.
    public void ApplyOnlineDiscPickupPresentation(int previousHeldDiscCount, int heldDiscCount)
    {
        // Returns quietly unless both counts are in 0..2 and the count rose; a drop or no change
        // plays nothing.
        if (character == null || previousHeldDiscCount < 0 || previousHeldDiscCount > 2 ||
            heldDiscCount < 0 || heldDiscCount > 2 || heldDiscCount <= previousHeldDiscCount ||
            !Singleton<ParticleManager>.InstanceExists)
            return;
        try
        {
            HSBColor discSpawnColor = HSBColor.FromColor(character.Color);
            discSpawnColor.b -= 0.2f;
            Color emissionColor = HSBColor.ToColor(discSpawnColor);
            // Each newly held slot gets one spark. Going from 0 to 2 plays at the right disc for
            // index 0 and at the left disc for index 1.
            for (int gainedIndex = previousHeldDiscCount; gainedIndex < heldDiscCount; gainedIndex++)
            {
                GameObject gainedDisc = gainedIndex == 1 ? character.leftDisc : character.rightDisc;
                if (gainedDisc == null)
                    continue;
                Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscSpawn,
                    gainedDisc.transform.position, emissionColor, gainedDisc.transform);
            }
        }
        catch (System.Exception failure)
        {
            // Failures are logged by exception type only, so a broken effect does not reach the
            // caller.
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DECOY_DISC_SPARK_SKIPPED reason=" + failure.GetType().Name);
        }
    }

    // A one-kilogram Piafo actor is not a Character expression source. Presentation failures remain
    // observable without retrying from FixedUpdateTick and changing the authoritative checksum.
    public void ApplyOnlineFacialExpression(FacialExpression expression)
    {
        if (character == null)
            return;
        try
        {
            character.SetFacialExpression(expression, 0.7f);
        }
        catch (System.Exception failure)
        {
            // Any exception from the expression call is logged and dropped.
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DECOY_FACE_SKIPPED reason=" + failure.GetType().Name);
        }
    }

    protected override void Start()
    {
        // FixedUpdate reads inputMove from this component on every physics step.
        decoyInput = GetComponent<DecoyInput>();
        base.Start();
    }


    //this overrides the setup in character select and is only called on a player's Decoy
    //to allow players to join midgame and set their initial state
    public void Init(int startDiscs = 0, bool resetPowerups = false, bool respawn = false, bool spawnNewDisc = true)
    {
        SpawnGeneration++;
        base.Init();
        collisionLayer = obstacleLayer;
        damageCollider.enabled = true;
        gameObject.layer = LayerMask.NameToLayer("Player");
        canWalk = true;
        canRotate = true;
        // attacksLeft takes the new start count that HasDiscs is set to below.
        attacksLeft = startDiscs;
        timeScaler = 1;
        StopAiming();
        // Stops the tracked disc respawn first. StopAllCoroutines then also ends any
        // invulnerability flicker or other routine left over from the previous spawn.
        if (respawnDiscRoutine != null) StopCoroutine(respawnDiscRoutine);
        StopAllCoroutines();
        HasDiscs = startDiscs;
        // Called directly because the HasDiscs setter does nothing when the count is unchanged.
        character.SetMeleeDiscs(HasDiscs);
        SetAppearanceColors(character.Color);
        character.anim.SetBool("IsRetrieving", false);
        character.IsVisible = true;
        // The shield follows the current powerup mask, so activePowerup must be set before Init
        // runs.
        IsShielded = EnumExt.HasPowerup(activePowerup, PowerupType.Shield);

        //play powerup puff
        Singleton<AudioManager>.Instance.PlayOneShotAttached("event:/powerups/decoy_spawn", gameObject);
        // SOLVEDEX-recompenses : remplace la bouffée DecoyPuff spawn seulement (pas la poussée d'invulnérabilité).
        if (!SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(SOLVEDEX.Recompenses.EvenementVfx.LeurreNaissance, this, transform.position))
        {
            // Evenement returning true means a cosmetic effect replaced the spawn puff. The
            // default DecoyPuff plays only otherwise.
            Singleton<ParticleManager>.Instance.PlayPFXFor(this, PFXType.DecoyPuff, transform.position, character.Color);
        }
        
        // PenetrateActors compares against this time to ignore overlaps during the first 0.4
        // seconds.
        spawnedTimestamp = Singleton<TimeKeeper>.Instance.CurrentTime;
    }

    protected override void FixedUpdate()
    {
        //update inputs
        inputMove = decoyInput.inputMove;
        // Input is copied before the base step so this step's movement uses it.
        base.FixedUpdate();
    }

    protected override void ToggleFire(bool onFire, bool extinguishPFX = false)
    {
        // Catching fire kills the decoy at once; only putting the fire out goes through the base
        // handling.
        if (onFire == true)
        {
            Die(DeathType.outofbounds);
            return;
        }
        base.ToggleFire(onFire, extinguishPFX);
    }

    protected override void Update()
    {
        base.Update();
        // Reset every frame after base.Update, so the animator speed set at the end of Update is
        // 1, and GetMoveSpeed's clamp sees at least 1.
        timeScaler = 1;

        //check if outside of bounds
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing &&
            !(actorState == ActorState.Dead))
        {
            // Runs only while Playing and alive. In other states, such as pause, a living decoy's
            // timer and warning stay as they are. GameOver or death clear the warning.
            CheckIfPlayerIsInBounds();
        }
        else if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.GameOver ||
            actorState == ActorState.Dead)
        {
            if (isOutOfBounds)
            {
                isOutOfBounds = false;
                StopOutOfBoundsEffect();
            }
        }

        // Re-evaluated every frame, so the trail shows only while alive with MoveFaster. Hiding it
        // elsewhere lasts at most one frame.
        if (actorState == ActorState.Alive && EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster))
            moveFasterPFX.gameObject.SetActive(true);
        else
            moveFasterPFX.gameObject.SetActive(false);


        //hide when wading through bushes
        if (isWading && velocity.magnitude < 12 && !IsAttacking)
        {
            // Hidden only while wading slower than 12 and not attacking.
            IsHidden = true;
        }
        else IsHidden = false;

        character.anim.speed = timeScaler;
    }

    protected override float GetMoveSpeed()
    {
        float moveSpeed = walkSpeed;
        moveSpeed = walkSpeed;
        // With walkSpeed 10, MoveFaster gives 14, and a wadeFactor of 0.5 would then give 7. The
        // final multiplier is clamped to 1..1.75.
        if (EnumExt.HasPowerup(activePowerup, PowerupType.MoveFaster)) moveSpeed *= 1.4f;
        if (isWading) moveSpeed *= wadeFactor;
        return moveSpeed * Mathf.Clamp(timeScaler, 1f, 1.75f);
    }

    public override bool Dash()
    {
        // Once a fall has passed its grace time, the decoy can no longer dash.
        if (actorState == ActorState.Falling && fallTimer > fallAffordance)
            return false;
        if (base.Dash())
        {
            character.SetFacialExpression(FacialExpression.aggressive, 0.7f);
            return true;
        }
        return false;
    }

    public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
        if (actorState == ActorState.Dead) { return; }

        if (collider.CompareTag("Player"))
        {
            var otherActor = collider.GetComponent<Actor>();
            var otherPlayer = otherActor as Player; // null si c'est un leurre
            // Dead actors and this decoy's own owner never trigger the contact kill.
            if (otherActor.actorState == ActorState.Dead ||
                (owner != null && otherPlayer == owner))
                return;
            // A living decoy that is not dashing dies on touching any other living player-tagged
            // actor. While dashing, the base collision handling runs instead.
            if (IsDashing == false)
            {
                Die(DeathType.outofbounds);
                return;
            }
        }
        base.CollisionEnter2D(normal, collider);
    }

    protected override void PenetrateActors()
    {
        // Skips the check while not Alive, while dashing, or within 0.4 seconds of Init.
        if (actorState != ActorState.Alive || IsDashing || Singleton<TimeKeeper>.Instance.TimeSince(spawnedTimestamp) <= 0.4f)
            return;
        
        // Results go into the shared touchingObstacles buffer, so only as many overlaps as the
        // buffer holds are seen.
        var size = Physics2D.OverlapCircle(transform.position, physicsColliderRadius, PortPhysics2D.CreateLegacyFilter(playerLayer, float.NegativeInfinity, float.PositiveInfinity), touchingObstacles);
        for (int i = 0; i < size; i++)
        {
            if (touchingObstacles[i].transform != transform)
            {
                // Pas de spawn-kill sur l'auteur (Player), mais un leurre ennemi peut tuer un leurre auteur.
                var otherPlayer = touchingObstacles[i].transform.GetComponent<Player>();
                if (otherPlayer != null && otherPlayer == owner)
                    continue;
                // With more than one active decoy, an overlapped decoy dies too, so two decoys
                // that meet both disappear.
                if (Singleton<GameManager>.Instance.activeDecoys.Count > 1)
                {
                    Decoy decoy = touchingObstacles[i].transform.GetComponent<Decoy>();
                    if (decoy != null)
                    {
                        decoy.Die(DeathType.outofbounds);
                    }
                }
                // Touching another player credits that player as the killer, with
                // KillerType.Suicide.
                if (otherPlayer != null)
                    SetKiller(otherPlayer, KillerType.Suicide, 0f);
                // Die ignores calls once the decoy is dead, so several overlaps in one pass still
                // remove it only once.
                Die(DeathType.outofbounds);
            }
        }
    }

    protected override void GetExploded()
    {
        //immune to explosions
    }

    public override void StartPushback(Vector2 direction, float duration, float stunDuration = 0f)
    {
        base.StartPushback(direction, duration, stunDuration);
        // Only a push that stuns shows the hurt face, and not while frozen.
        if (stunDuration > 0 && !IsFrozen)
        {
            character.SetFacialExpression(FacialExpression.hurt, 0.7f);
        }
    }

    protected override void CooldownStun()
    {
        base.CooldownStun();
        // Once the stun has lasted its full pushStunDuration, the facial expression timer is cut
        // to 0.1.
        if (IsStunned && stunTimer >= pushStunDuration)
        {
            character.facialExpressionTimer = 0.1f;
        }
    }


    /// <summary>
    /// Local countdown for leaving the level. The timer starts at 3 seconds, or 3.75 while the
    /// boundary shrinks. It restarts in full on each new exit, because returning inside clears
    /// isOutOfBounds. With 3 seconds, nothing shows for the first 0.6 s, the warning then pulses
    /// until the timer reaches zero, and the decoy dies if it is still outside at that point.
    /// </summary>
    private void CheckIfPlayerIsInBounds()
    {
        if (!Singleton<LevelManager>.Instance.IsInBounds(transform.position))
        {
            if (!isOutOfBounds)
            {
                isOutOfBounds = true;
                if (Singleton<LevelManager>.Instance.isLevelBoundaryShrinking)
                    outOfBoundsDuration = 3.75f;
                else outOfBoundsDuration = 3f;

                outOfBoundsTimer = outOfBoundsDuration;
            }
        }
        else
        {
            if (isOutOfBounds)
            {
                isOutOfBounds = false;
            }
        }

        if (isOutOfBounds)
        {
            if (outOfBoundsTimer > 0 && actorState == ActorState.Alive)
            {
                // Eased progress from 0 to 1, taken from the timer before this frame's decrement.
                // It raises both the pulse rate and the warning sound's pitch.
                float lerp = Easing.EaseIn(1f-outOfBoundsTimer / outOfBoundsDuration);
                outOfBoundsTimer -= Time.deltaTime;

                if (outOfBoundsTimer <= outOfBoundsDuration * 0.8f)
                {
                    
                    StartOutOfBoundsEffect();
                    // A pulse in 0..1 that starts at 0, since the sine of 3π/2 is -1. It speeds up
                    // from 3 to 20 radians per second of warning time as progress grows.
                    float lerp2 = 0.5f + Mathf.Sin(
                        (3 * Mathf.PI) / 2 + (outOfBoundsDuration * 0.8f - outOfBoundsTimer)
                        * (3 + (lerp * 17))
                        ) * 0.5f;

                    // The sound plays only on the frame the pulse rises above 0.8, using last
                    // frame's DangerEffect as the earlier value.
                    if (lerp2 > 0.8f && character.DangerEffect <= 0.8f)
                        Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/death/outofbounds_warning", "pitch", lerp, transform);
                    character.DangerEffect = lerp2;
                    outOfBoundsArrow.alpha = lerp2;

                    
                }
                else
                {
                    character.DangerEffect = 0f;
                }
            }
            else
            {
                if (outOfBoundsTimer <= 0)
                {
                    StopOutOfBoundsEffect();
                    if (!Singleton<LevelManager>.Instance.IsInBounds(transform.position))
                    {
                        Die(DeathType.outofbounds);
                    }
                }
            }
        }
        else
        {
            StopOutOfBoundsEffect();
        }
    }

    public override void OnTriggerEnter2D(Collider2D collider)
    {
        if (canUseTeleportal && collider.CompareTag("Teleportal"))
        {
            // The speed trail is hidden on entering a teleportal. Update turns it back on next
            // frame if the powerup is still active.
            moveFasterPFX.gameObject.SetActive(false);
        }
        base.OnTriggerEnter2D(collider);
    }

    protected override bool HasWeapon()
    {
        // The decoy counts as armed whenever it holds at least one disc.
        return HasDiscs > 0;
    }

    public override void GetDisarmed(Vector3 disarmDirection)
    {
        base.GetDisarmed(disarmDirection);
    }

    public override void CheckForSquishing(ref Vector3 newPosition, int recursionDepth = 0)
    {
        // Returns at once when the collider is disabled, as it is after Die, or when recursion
        // goes deeper than 5.
        if (!physicsCollider.enabled || recursionDepth > 5) return;
        // The radius is 0.01 smaller than the collider, so obstacles that only touch the edge are
        // not counted.
        float checkDistance = -0.01f;
        var size = Physics2D.OverlapCircle(newPosition, physicsColliderRadius + checkDistance,
            PortPhysics2D.CreateLegacyFilter((int)obstacleLayer, float.NegativeInfinity, float.PositiveInfinity), touchingObstacles);
        MovingObstacle movingObstacle = null;
        for (int i = 0; i < size; i++)
        {
            touchingObstacles[i].Distance(physicsCollider);
            if (touchingObstacles[i].CompareTag("MovingObstacle"))
            {
                movingObstacle = touchingObstacles[i].GetComponent<MovingObstacle>();
                // Only an obstacle that is currently moving squishes the decoy. The kill is
                // credited to whoever moved it, with 1.5 passed to SetKiller.
                if (movingObstacle.movementState == MovingObstacle.MovementState.Moving)
                {
                    if (movingObstacle.moveOwner != null)
                        SetKiller(movingObstacle.moveOwner, KillerType.MovingObstacle, 1.5f);
                    Die(DeathType.outofbounds);
                }
            }
        }
    }

    public override void OnDamageColliderTriggered(Collider2D collider)
    {
        // A dashing decoy ignores projectile and melee hits entirely.
        if (actorState == ActorState.Dead || IsDashing)
            return;

        if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
        {
            var projectile = collider.GetComponent<Projectile>();
            if (projectile != null)
            {
                SetKiller(projectile.owner, KillerType.Disc, 0f);
                Die(DeathType.disc);
                return;
            }
        }
        else if(collider.CompareTag("MeleeCollider") || collider.CompareTag("DisarmCollider"))
        {
            // An obstacle between the decoy and the melee collider blocks the hit.
            if (Physics2D.Raycast(transform.position, (collider.transform.position - transform.position).normalized, (collider.transform.position - transform.position).magnitude, obstacleLayer))
                return;
            if (collider.transform.parent == null)
            {
                Debug.LogWarning("MeleeCollider was missing parent transform");
                return;
            }
            // The attacker is taken from the collider's parent. A missing parent or Actor logs a
            // warning and leaves the decoy alive.
            var attacker = collider.transform.parent.gameObject.GetComponent<Actor>();
            if (attacker == null)
            {
                Debug.LogWarning("Attacker could not be found on MeleeCollider");
                return;
            }
            SetKiller(attacker, KillerType.Melee, 0f);
            Die(DeathType.melee);
        }
    }

    public override void OnDamageColliderStay(Collider2D collider)
    {
        // Explosions are checked on every frame of contact, but dashing or invulnerability
        // prevents the kill.
        if (!IsDashing && !IsInvulnerable)
        {
            if (collider.CompareTag("Explosion") || collider.CompareTag("ExplosionFire") || collider.CompareTag("ExplosionFreeze"))
            {
                var explosion = collider.GetComponent<Explosion>();
                SetKiller(explosion.owner, KillerType.Explosion, 0f);

                Die(DeathType.explosion);
            }
        }
    }

    public void PickUpDisc()
    {
        if (actorState == ActorState.Dead || (actorState == ActorState.Falling && fallTimer > fallAffordance))
            return;
        HSBColor color = HSBColor.FromColor(character.Color);
        color.b -= 0.2f;
        Color discSpawnColor = HSBColor.ToColor(color);
        // The spark slot follows the count before the increment: holding one disc plays at the
        // left disc, otherwise at the right.
        Transform spawnTransform = HasDiscs == 1 ? character.leftDisc.transform : character.rightDisc.transform;
        Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscSpawn, spawnTransform.position, discSpawnColor, spawnTransform);
        // The count never goes past two.
        if(HasDiscs < 2) HasDiscs += 1;
    }

    public void RespawnDisc(float waitTime, int numDiscs = 1)
    {
        if (actorState == ActorState.Dead)
            return;
        // Only the latest routine is kept here, and it is the one Die and Init stop by reference.
        respawnDiscRoutine = RespawnDiscRoutine(waitTime, numDiscs);
        StartCoroutine(respawnDiscRoutine);
        return;
    }


    IEnumerator RespawnDiscRoutine(float waitTime, int numDiscs = 1)
    {
        // Nothing is scheduled when both slots are full at the time of the call.
        if (HasDiscs >= 2)
        {
            yield break;
        }
        // WaitForSeconds runs on scaled game time, unlike the invulnerability timer.
        yield return new WaitForSeconds(waitTime);
        // A decoy that died, or fell past its grace period during the wait, gets no disc.
        if (actorState == ActorState.Dead || actorState == ActorState.Falling && fallTimer > fallAffordance)
        {
            yield break;
        }
        // Adds up to numDiscs, stopping at the two-disc cap.
        for (int i = 0; i < numDiscs; i++)
            if (HasDiscs < 2)
            {
                PickUpDisc();
            }
    }

    protected override IEnumerator TemporaryInvulnerability(float duration)
    {
        IsInvulnerable = true;
        // Counts unscaled seconds and skips paused frames, so time scaling does not change how
        // long the effect lasts.
        float c = 0;
        while (c < duration)
        {
            // Leaving Alive ends the flicker early, with the model shown and the discs restored.
            if (actorState != ActorState.Alive)
            {
                character.IsVisible = true;
                character.SetMeleeDiscs(HasDiscs);
                yield break;
            }
            if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Paused)
                c += Time.unscaledDeltaTime;
            // The model toggles every 1/40 second. At c = 0.05 the rounded value is 2 and the
            // model is hidden; at c = 0.075 it is 3 and the model is shown.
            if (Mathf.Round((c * 40)) % 2 == 1)
            {
                character.IsVisible = true;
            }
            else
            {
                character.IsVisible = false;
            }
            yield return null;
        }
        character.IsVisible = true;
        character.SetMeleeDiscs(HasDiscs);
        IsInvulnerable = false;
        justBecomeVulernable = true;
    }

    public override void Die(DeathType deathType)
    {
        // Deaths are ignored when already dead or when the game is not Playing, for example after
        // GameOver.
        if (actorState != ActorState.Dead &&
            Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            IsShielded = false;
            // The base death always receives outofbounds, whatever deathType was passed in.
            base.Die(DeathType.outofbounds);
            if (respawnDiscRoutine != null) StopCoroutine(respawnDiscRoutine);
            ToggleFire(false, true);
            // With the physics collider off, CheckForSquishing returns at once for this instance.
            physicsCollider.enabled = false;

            character.IsVisible = false;
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/decoy_die", transform.position);
            // SOLVEDEX-recompenses : remplace seulement la bouffée de mort du leurre.
            if (!SOLVEDEX.Recompenses.VfxCosmetiques.Evenement(SOLVEDEX.Recompenses.EvenementVfx.LeurreMort, this, transform.position))
            {
                Singleton<ParticleManager>.Instance.PlayPFXFor(this, PFXType.DecoyPuff, transform.position, character.Color);
            }
            
            //update Camera targeting
            Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
            PlayableOnlineRuntime.NotifyAuthoritativeDecoyRemoved(this);
            Singleton<GameManager>.Instance.activeDecoys.Remove(this);
            // Recycling comes last, after the camera, the online runtime and the active decoy list
            // have dropped this instance.
            gameObject.Recycle();
        }
    }

    
    public override void StartFall()
    {
        base.StartFall();
        StopAiming();
        character.SetFacialExpression(FacialExpression.panic, 0.7f);
        // Shows the model even if a fall starts while the invulnerability flicker has it hidden.
        character.IsVisible = true;
    }

    private void SetAppearanceColors(Color targetColor)
    {
        Renderer renderer;

        renderer = shield.GetComponent<Renderer>(); //shield color
        HSBColor hsb = HSBColor.FromColor(targetColor);
        // Shield rim is 0.4 darker and 0.2 more saturated than the character colour. The inner
        // colour keeps that hue and saturation at brightness 0.1.
        hsb.b -= 0.4f;
        hsb.s += 0.2f;
        // Reading renderer.material gives this renderer its own material instance, so the tint
        // does not spread to other shields.
        renderer.material.SetColor("_RimColor", HSBColor.ToColor(hsb));
        hsb.b = 0.1f;
        renderer.material.SetColor("_InnerColor", HSBColor.ToColor(hsb));

        // BIENVEILLANCE SOLVEDEX-apparence : Character (Object) n'a pas SetTeam ; drapeau team reste 0 pour des
        // leurres ennemis, ainsi la teinte suit character.Color (pas le drapeau périmé de l'auteur).
        CharacterPlayer decoyChar = character as CharacterPlayer; // seul CharacterPlayer a SetTeam (protocole d'équipe)
        if (decoyChar != null)
            decoyChar.SetTeam(team); // les 5 p”equires de couleur + ic”ones d'auteur (leurre de propri”etaire)
        else
            character.UpdateColors(); // autres leurres : les 5 pieces TINTÉES, drapeau team par d”efaut

        //particle colors
        var dashTrailMain = dashTrail.main;
        dashTrailMain.startColor = targetColor;
        hsb = HSBColor.FromColor(targetColor);
        // The speed effect uses the same hue at full brightness.
        hsb.b = 1f;
        dashTrailMain = moveFasterPFX.main;
        dashTrailMain.startColor = HSBColor.ToColor(hsb);
    }

    private void StartOutOfBoundsEffect()
    {
        outOfBoundsArrow.Enable();
    }

    private void StopOutOfBoundsEffect()
    {
        outOfBoundsArrow.Disable();
        character.DangerEffect = 0f;
    }

    // Presentation-only replay path. The playable packet owns the outside-boundary transition and
    // owner timer; this method never recalculates or clears that logical state. The absent gameplay
    // presenter has never invoked these display APIs, so this is its single entry point here.
    public void ApplyOnlineOutOfBoundsWarning(float easedProgress, float duration, float timer)
    {
        // Returns quietly when the appearance or arrow is missing, so a replay before setup shows
        // nothing.
        if (character == null || outOfBoundsArrow == null)
            return;
        StartOutOfBoundsEffect();
        // Same pulse as the local countdown, fed from the received values. With duration 3, timer
        // 2.4 and progress 0, the phase is 3π/2, giving 0.
        float pulseAlpha = 0.5f + Mathf.Sin(((3 * Mathf.PI) / 2) +
            (duration * 0.8f - timer) * (3 + (easedProgress * 17))) * 0.5f;
        if (pulseAlpha > 0.8f && character.DangerEffect <= 0.8f)
            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(
                "event:/death/outofbounds_warning", "pitch", easedProgress, transform);
        character.DangerEffect = pulseAlpha;
        outOfBoundsArrow.alpha = pulseAlpha;
    }

    public void ApplyOnlineOutOfBoundsWarningStop()
    {
        // Null-checked form of StopOutOfBoundsEffect, usable before or after the appearance
        // exists.
        if (outOfBoundsArrow != null)
            outOfBoundsArrow.Disable();
        if (character != null)
            character.DangerEffect = 0f;
    }
}
