/*
 * Drives a lever that toggles its linked obstacles, floors and doors when a projectile or an actor
 * reaches it, with a cooldown, colour flashes and a repeating tutorial prompt. Offline and on the
 * online server, Activate moves the machines. Online clients ignore their own hits and replay
 * server events through ApplyOnlineActivation, which runs Activate without moving machines and
 * then plays each machine's toggle visuals. cooldownTimer, isActive, activatorColor and
 * flashRoutine are shared by the trigger, Update and the flash coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;

public class Switch : MonoBehaviour
{
    /// <summary>
    /// Its "Activated" bool goes true on each activation and back to false when the cooldown runs
    /// out in Update.
    /// </summary>
    public Animator anim;

    /// <summary>
    /// Seconds left before the switch can fire again. Activate sets it to cooldownDur and Update
    /// counts it down; any value above zero blocks OnTriggerEnter2D.
    /// </summary>
    public float cooldownTimer;

    /// <summary>
    /// When set, the first activation clears isActive and drops the camera target, and FlashColor
    /// then keeps the lever in the activator's colour.
    /// </summary>
    public bool oneShotOnly;

    public bool willCompleteTutorial;

    /// <summary>
    /// Faces on linked obstacles and floors that carry an ExpressiveObstacle, gathered once in
    /// Start and made happy on every activation.
    /// </summary>
    List<ExpressiveObstacle> expressiveObstacles;

    public Renderer flashRenderer;
    public float cooldownDur = 0.5f;
    private float flashDuration = 0.75f;
    /// <summary>
    /// Resting illumination colour that each flash fades back to.
    /// </summary>
    Color initColor;
    /// <summary>
    /// Colour a flash starts from. It keeps its last value, so an activation with no activator
    /// reuses the previous one.
    /// </summary>
    Color activatorColor;

    public string activateSoundEventName = "event:/environment/switch";

    /// <summary>
    /// Seconds before the first tutorial prompt. It is reset to 1 after each prompt, so prompts
    /// then repeat every second until the switch goes inactive.
    /// </summary>
    public float tutorialPromptTime = 8f;

    public bool isActive = true;

    public MovingObstacle[] movingObstacles;
    public MovingDoor[] movingDoors;
    public MovingFloorReactive[] movingFloors;

    /// <summary>
    /// Handle to the running FlashColor, so a new flash or a fresh hit can stop it before it
    /// overwrites the colour.
    /// </summary>
    IEnumerator flashRoutine;

    /// <summary>
    /// Last accepted online event id and server tick. Zero means none has been accepted yet, which
    /// is why ApplyOnlineActivation rejects zero values.
    /// </summary>
    private uint lastOnlineActivationEventId;
    private uint lastOnlineActivationServerTick;

    // Start is called before the first frame update
    void Start()
    {
        // Falls back to an Animator on the same object when none is assigned.
        if (anim == null) anim = GetComponent<Animator>();
        anim.SetBool("Activated", false);

        if (flashRenderer == null)
            flashRenderer = transform.Find("LeverSwitch/Lever").GetComponent<Renderer>();

        // Read only once here, because later activations paint over the material; FlashColor
        // re-reads it for one-shot switches.
        initColor = flashRenderer.material.GetColor("_IllumColor");

        // Capacity is only sized from the obstacle count; floors with faces are appended too.
        expressiveObstacles = new List<ExpressiveObstacle>(movingObstacles.Length);

        for (int i = 0; i < movingObstacles.Length; i++)
        {
            ExpressiveObstacle expressiveObstacle = movingObstacles[i].GetComponent<ExpressiveObstacle>();
            if (expressiveObstacle != null) expressiveObstacles.Add(expressiveObstacle);
        }

        for (int i = 0; i < movingFloors.Length; i++)
        {
            ExpressiveObstacle expressiveObstacle = movingFloors[i].GetComponent<ExpressiveObstacle>();
            if (expressiveObstacle != null) expressiveObstacles.Add(expressiveObstacle);
        }
    }

    // Update is called once per frame
    void Update()
    {
        // A hit paints the lever in the activator's colour and holds it, and the fade back starts
        // only when the cooldown crosses zero. With cooldownDur 0.5 and flashDuration 0.75, the
        // colour holds for 0.5 s and then fades over 0.75 s.
        if (cooldownTimer > 0)
        {
            cooldownTimer -= Time.deltaTime;
            if (cooldownTimer <= 0)
            {
                anim.SetBool("Activated", false);
                if (flashRoutine != null)
                    StopCoroutine(flashRoutine);
                flashRoutine = FlashColor();
                StartCoroutine(flashRoutine);
            }
        }
        
        // Tutorial nudge: while playing a tutorial level, a switch that is still active flashes
        // near-white and spawns a disc particle at local point (0.4, 1.65). The first nudge comes
        // after tutorialPromptTime seconds and the rest every second.
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing
            && willCompleteTutorial && Singleton<LevelManager>.Instance.level.isTutorialLevel && isActive)
        {
            tutorialPromptTime -= Time.deltaTime;
            if (tutorialPromptTime <= 0f)
            {
                activatorColor = Color.white * 0.9f;

                if (flashRoutine != null)
                    StopCoroutine(flashRoutine);
                flashRoutine = FlashColor();
                StartCoroutine(flashRoutine);

                tutorialPromptTime = 1f;
                Singleton<ParticleManager>.Instance.PlayPFX(PFXType.DiscSpawn, transform.TransformPoint(new Vector2(0.4f, 1.65f)), null);
            }
        }
    }

    /// <summary>
    /// Activation core. With driveMovingElements false the lever, faces, stats, cooldown, sound,
    /// shake and replication notice still run, but no obstacle, floor or door is toggled. A null
    /// activator skips the recolour and the player bookkeeping.
    /// </summary>
    void Activate(Actor activator = null, bool driveMovingElements = true)
    {
        // On an online client, a locally driven activation (a trigger hit or a delayed call) stops
        // here; the client replay path passes false and gets through.
        if (NetMode.PlayableOnline && NetMode.IsClient && driveMovingElements)
        {
            return;
        }

        if (oneShotOnly == true)
        {
            isActive = false;
            Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 2f);
        }

        // Stopping the fade first keeps it from repainting over the colour set on the next line.
        if (activator != null)
        {
            activatorColor = activator.character.Color;

            if (flashRoutine != null)
                StopCoroutine(flashRoutine);

            flashRenderer.material.SetColor("_IllumColor", activatorColor);
        }


        anim.SetBool("Activated", true);

        if (driveMovingElements)
        {
            for (int i = 0; i < movingObstacles.Length; i++)
            {
                movingObstacles[i].Toggle(activator);
            }

            for (int i = 0; i < movingFloors.Length; i++)
            {
                movingFloors[i].Toggle(activator);
            }
        }

        if (driveMovingElements)
        {
            for (int i = 0; i < movingDoors.Length; i++)
            {
                movingDoors[i].ToggleTargetPosition(activator);
            }
        }

        for (int i = 0; i < expressiveObstacles.Count; i++)
        {
            expressiveObstacles[i].SetFacialExpression(FacialExpression.happy, 0.5f);
        }

        // Only Player activators are counted and can complete the tutorial; a null or non-player
        // actor skips this.
        if (activator is Player playerActivator)
        {
            playerActivator.metadata.FlippedSwitches++;
            if (willCompleteTutorial)
            {
                playerActivator.hasCompletedTutorial = true;
                Singleton<LevelManager>.Instance.OnTutorialSwitchFlipped();
            }
        }

        // Starting the cooldown here blocks retriggers and also schedules the lever release and
        // the fade in Update.
        cooldownTimer = cooldownDur;

        Singleton<AudioManager>.Instance.PlayOneShotAt(activateSoundEventName, transform.position);
        Singleton<Camera3D>.Instance.Shake(0.2f, 0.1f);
        // Reached on every activation that passes the early return, including client replays
        // through ApplyOnlineActivation.
        PlayableOnlineWorldReplication.NotifySwitchActivated(this, activator);
    }

    /// <summary>
    /// Client entry point for a server-sent activation. Event ids must rise strictly, and ticks may
    /// not go backwards once one is recorded. After id 5 at tick 100, id 6 at tick 100 is accepted,
    /// while a repeated id 6 or id 7 at tick 99 throws. The ids are recorded before the isActive
    /// check, so an event for a spent switch still advances the order and then does nothing.
    /// </summary>
    public void ApplyOnlineActivation(uint eventId, uint serverTick, Actor activator)
    {
        if (!NetMode.PlayableOnline
            || !NetMode.IsClient
            || eventId == 0
            || serverTick == 0
            || eventId <= lastOnlineActivationEventId
            || (lastOnlineActivationServerTick != 0 && serverTick < lastOnlineActivationServerTick))
        {
            throw new System.InvalidOperationException("online-switch-activation-order");
        }

        lastOnlineActivationEventId = eventId;
        lastOnlineActivationServerTick = serverTick;

        if (!isActive)
        {
            return;
        }

        // Order matters. Activate first sets the lever, cooldown and sound without moving
        // machines. The presentation pass then recolours with the real activator and plays each
        // machine's toggle visuals at the server tick.
        Activate(null, false);
        ApplyOnlineActivationPresentation(activator, serverTick);
    }

    private void ApplyOnlineActivationPresentation(Actor activator, uint serverTick)
    {
        if (activator != null && activator.character != null && flashRenderer != null)
        {
            activatorColor = activator.character.Color;

            if (flashRoutine != null)
                StopCoroutine(flashRoutine);

            flashRenderer.material.SetColor("_IllumColor", activatorColor);
        }

        // Each visual step sits in its own try/catch, so a failing spark or machine only logs a
        // warning and the remaining machines still get their presentation. Null array entries are
        // skipped.
        try { PlayOnlineHitSparkPresentation(activator); }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SWITCH_SPARK_SKIPPED reason=" + exception.GetType().Name);
        }

        for (int i = 0; i < movingObstacles.Length; i++)
        {
            try
            {
                if (movingObstacles[i] != null)
                    movingObstacles[i].ApplyOnlineTogglePresentation(activator, serverTick);
            }
            catch (System.Exception exception)
            {
                ReportOnlineTogglePresentationFailure(movingObstacles[i], exception);
            }
        }

        for (int i = 0; i < movingFloors.Length; i++)
        {
            try
            {
                if (movingFloors[i] != null)
                    movingFloors[i].ApplyOnlineTogglePresentation(activator, serverTick);
            }
            catch (System.Exception exception)
            {
                ReportOnlineTogglePresentationFailure(movingFloors[i], exception);
            }
        }

        // Doors take no server tick, unlike obstacles and floors.
        for (int i = 0; i < movingDoors.Length; i++)
        {
            try
            {
                if (movingDoors[i] != null)
                    movingDoors[i].ApplyOnlineTogglePresentation(activator);
            }
            catch (System.Exception exception)
            {
                ReportOnlineTogglePresentationFailure(movingDoors[i], exception);
            }
        }
    }

    private void PlayOnlineHitSparkPresentation(Actor activator)
    {
        // The spark needs an activator with a character, an existing GameManager and a VFXRico
        // prefab; otherwise nothing is spawned.
        if (activator == null || activator.character == null || !Singleton<GameManager>.InstanceExists)
        {
            return;
        }

        GameManager gameManager = Singleton<GameManager>.Instance;
        if (gameManager.VFXRico == null)
        {
            return;
        }

        bool distinctActivatorPresent;
        Vector2 sparkDirection = OnlineWorldPresentationPolicy.ResolveSwitchSparkDirection(
            transform.position,
            transform.up,
            activator.transform.position,
            out distinctActivatorPresent);
        Color sparkColor = activator.character.Color;
        // When the policy reports no distinct activator, a player's disc colour replaces the
        // character colour.
        if (!distinctActivatorPresent && activator.character is CharacterPlayer activatingPlayer)
        {
            sparkColor = activatingPlayer.DiscColor;
        }

        gameManager.newVFXRico = gameManager.VFXRico.Spawn(
            transform.position,
            Quaternion.LookRotation(Vector3.forward, sparkDirection));
        if (gameManager.newVFXRico != null)
        {
            gameManager.newVFXRico.Emit(sparkColor, 90f);
        }
    }

    private static void ReportOnlineTogglePresentationFailure(Component machine, System.Exception exception)
    {
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_SWITCH_TOGGLE_PRESENTATION_SKIPPED machine="
            + (machine != null ? machine.name : "null")
            + " reason=" + exception.GetType().Name);
    }

    /// <summary>
    /// Server-only activation that throws unless the game is online, running as server and the
    /// switch is still active. It passes true so machines toggle, but it has no activator, so there
    /// is no recolour and no stats.
    /// </summary>
    public void ActivateOnlineServerProof()
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || !isActive)
        {
            throw new System.InvalidOperationException("online-switch-proof-invalid");
        }

        Activate(null, true);
    }

    public void ActivateAfterDelay(float delay)
    {
        StartCoroutine(ActivateAfterDelayRoutine(delay));
    }

    /// <summary>
    /// isActive is checked again after the wait because a one-shot switch may have fired meanwhile;
    /// the cooldown is not checked.
    /// </summary>
    IEnumerator ActivateAfterDelayRoutine(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (isActive)
            Activate();
    }

    void OnTriggerEnter2D(Collider2D col)
    {
        if (cooldownTimer > 0 || !isActive)
            return;

        // Line of sight: any Obstacle-layer collider between the switch and the other collider's
        // position cancels the hit.
        if (Physics2D.Raycast(transform.position, (col.transform.position - transform.position).normalized, (col.transform.position - transform.position).magnitude, 1 << LayerMask.NameToLayer("Obstacle")))
        {
            return;
        }

        // A projectile counts when its stored velocity is not aligned with the switch's up axis,
        // or when a thrown one is still within three collider radii of its owner. A disc moving
        // straight along up gives a dot of 1 and is ignored.
        if (col.gameObject.layer == LayerMask.NameToLayer("Projectile"))
        {
            Projectile projectile = col.GetComponent<Projectile>();
            Vector2 disc_velocity = projectile.velocityStored;

            //if disc is not pointed towards the actor
            if(Vector2.Dot(disc_velocity.normalized, transform.up) < 0.1f ||
              ((projectile.movement == Projectile.Movement.Throwing)
              && (projectile.owner != null)
              && (((projectile.transform.position - projectile.owner.transform.position).magnitude) < Projectile.projectileColliderRadius*3f)))
            {
                //Hit!
                Activate(projectile.owner);
                // The spark points from the switch toward the collider and is tinted with the
                // projectile's colour.
                Color color = projectile.projectileColor;
                Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(
                    transform.position,
                    Quaternion.LookRotation(Vector3.forward, (col.transform.position - transform.position).normalized));
                Singleton<GameManager>.Instance.newVFXRico.Emit(color, 90f);
            }
        }
        else
        {
            // Other colliders are resolved through their parent's Actor; without an Actor there is
            // no activation.
            Actor actorActivator = col.transform.parent.GetComponent<Actor>();

            if (actorActivator != null)
            {
                Activate(actorActivator);
                Color color = actorActivator.character.Color;
                Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(
                    transform.position,
                    Quaternion.LookRotation(Vector3.forward, (col.transform.position - transform.position).normalized));
                Singleton<GameManager>.Instance.newVFXRico.Emit(color, 90f);
            }
        }
    }

    /// <summary>
    /// Fades from activatorColor to initColor over flashDuration with EaseOut. At 0.375 s of 0.75 s
    /// the blend factor is EaseOut(0.5), and the final set snaps to the exact resting colour.
    /// </summary>
    IEnumerator FlashColor()
    {
        // For a one-shot switch, the current colour becomes the resting colour. After a hit that
        // colour is already the activator's, so the lever stays tinted once it has fired.
        if (oneShotOnly)
            initColor = flashRenderer.material.GetColor("_IllumColor");

        flashRenderer.material.SetColor("_IllumColor", activatorColor);
        float timer = 0;
        while (timer < flashDuration)
        {
            timer += Time.deltaTime;

            flashRenderer.material.SetColor("_IllumColor",
                                          Color.Lerp(activatorColor, initColor, Easing.EaseOut(timer / flashDuration)));
            yield return null;
        }
        
        flashRenderer.material.SetColor("_IllumColor", initColor);
    }
}
