/*
 * Moves a floor tile through a sink-and-return cycle: Idle, a shaking and tinting Warning, Falling
 * along +z, Respawning while the tint fades back, then Rising until it is solid again. On the
 * authoritative side, StartFalling begins the cycle from Idle and Update advances each phase by
 * its own timer, reporting every phase change to the online replication layer. On online clients,
 * Update and StartFalling do nothing. There, ApplyOnlineTransition takes ordered phase events for
 * sounds and collapse side effects, and ApplyOnlinePresentation poses the floor from progress
 * samples. Both paths share fallState, the cached start position and colours, and the cracking
 * sound loop, which OnDisable stops.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering.Universal;

using Pathfinding;
using SOLVEDEX.Net.Skeleton;

public class TrapFloor : MonoBehaviour
{
    /// <summary>
    /// Declared order matters: online phase values are cast straight to these, and
    /// ApplyOnlineTransition accepts phase numbers only up to Rising.
    /// </summary>
    public enum FallState
    {
        Idle,
        Warning,
        Falling,
        Respawning,
        Rising
    };

    public FallState fallState = FallState.Idle;

    /// <summary>
    /// These timings are static, so every tile shares them; fallDistance is how far along +z the
    /// floor moves when sunk.
    /// </summary>
    static float fallDuration = 1f;
    static float fallDistance = 5f;
    static float respawnDuration = 4f;

    static float risingDuration = 0.5f;
    static float risingSolidThreshold = 0.2f;

    static float warningDuration = 2.5f;
    /// <summary>
    /// A new shake target is picked once shakeTimer passes this value. At 60 fps (0.0167 s per
    /// frame) one frame already exceeds 0.01 s, so the target changes every other frame.
    /// </summary>
    float shakeDuration = 0.01f;

    /// <summary>
    /// Alpha of _FlashColor at the end of Warning; Start makes floorEndColor a copy of the start
    /// colour with only this alpha changed.
    /// </summary>
    float flashOpacity = 0.5f;

    float fallTimer = 0.0f;
    float respawnTimer = 0.0f;
    float risingTimer = 0.0f;
    /// <summary>
    /// Makes the early switch to the Floor layer during Rising happen once per rise; it is cleared
    /// when Rising begins.
    /// </summary>
    bool risingSolidThresholdReached = false;
    float warningTimer = 0.0f;
    float shakeTimer = 0.0f;

    public GameObject floor;
    /// <summary>
    /// Optional; Start falls back to the MeshRenderer on floor.
    /// </summary>
    public MeshRenderer floorRenderer;

    public enum TileSize
    {
        Small,
        Medium,
        Large
    }

    public TileSize tileSize;

    public string crackingSoundEventName = "event:/environment/floor_cracking";
    public string sinkSoundEventName = "event:/environment/floor_sink";
    public string riseSoundEventName = "event:/environment/floor_rise";
    public bool splashWhenSinking = true;

    /// <summary>
    /// Captured in Start from floor's world position, and every phase poses the floor relative to
    /// it, so later moves of the tile are not reflected.
    /// </summary>
    private Vector3 floorStartPos;
    private Vector3 floorTargetPos;
    private Color floorStartColor;
    private Color floorEndColor;

    /// <summary>
    /// Handle to the looping cracking sound started on entering Warning; it is checked with isValid
    /// before stopping, since it may never have been started.
    /// </summary>
    FMOD.Studio.EventInstance floorCrackingLoop;
    Collider2D floorCollider;
    /// <summary>
    /// Highest transition eventId applied on a client. It starts at 0 and an id of 0 is rejected,
    /// so the first valid event is always newer.
    /// </summary>
    uint onlineTransitionEventId;

    private void Start()
    {
        floorStartPos = floor.transform.position;
        floorTargetPos = floorStartPos;

        if (floorRenderer == null)
        {
            floorRenderer = floor.GetComponent<MeshRenderer>();
        }

        // The material's _FlashColor is read once as the resting tint; Renderer.material gives
        // this renderer its own material instance, so tinting this tile leaves other tiles
        // unchanged.
        floorStartColor = floorRenderer.material.GetColor("_FlashColor");

        floorEndColor = floorStartColor;
        floorEndColor.a = flashOpacity;

        floorCollider = GetComponent<Collider2D>();
    }

    private void Update()
    {
        // Online clients never run these timers; their state comes only from ApplyOnlineTransition
        // and ApplyOnlinePresentation.
        if (NetMode.PlayableOnline && NetMode.IsClient) return;

        if (fallState == FallState.Warning)
        {
            warningTimer += Time.deltaTime;

            if (shakeTimer < shakeDuration)
            {
                shakeTimer += Time.deltaTime;
            }
            else
            {
                shakeTimer = 0.0f;

                // Shake grows from 0.25 to 1.0 over the warning. For example, at warningTimer 1.25
                // s it is 0.25 + 0.75 × 0.5 = 0.625, so each axis offset is at most 0.25 × 0.625 ≈
                // 0.16.
                float shakeSeverity = 0.25f + 0.75f * (warningTimer / warningDuration);
                floorTargetPos = floorStartPos + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(-0.25f, 0.25f), 0.0f) * shakeSeverity;
            }

            // With t = deltaTime × 100 the lerp parameter is about 1.67 at 60 fps, which
            // Vector3.Lerp clamps to 1, so the floor effectively jumps to the latest target each
            // frame.
            floor.transform.position = Vector3.Lerp(floor.transform.position, floorTargetPos, Time.deltaTime * 100.0f);
            floorRenderer.material.SetColor("_FlashColor", Color.Lerp(floorStartColor, floorEndColor, Easing.CubicIn(warningTimer / warningDuration)));

            // Leaving Warning moves the tile to the Default layer, rescans the pathfinding graph
            // over its bounds, swaps the cracking loop for the sink sound and clears what lies on
            // the tile.
            if (warningTimer >= warningDuration)
            {
                warningTimer = 0.0f;
                fallState = FallState.Falling;
                gameObject.layer = LayerMask.NameToLayer("Default");
                PlayableOnlineWorldReplication.NotifyTrapFloorStateChanged(this, fallState);
                LevelManager.Instance.RescanGraphArea(floorCollider.bounds);
                AudioManager.Instance.PlayOneShotAt(sinkSoundEventName, transform.position);

                if (floorCrackingLoop.isValid())
                {
                    AudioManager.Instance.StopLooping(floorCrackingLoop, true);
                }

                // Powerups on the Collectables layer inside the tile's box are told they fell into
                // a hazard; the box uses the BoxCollider2D size at the transform position, turned
                // by the z angle.
                Collider2D[] hitColliders = Physics2D.OverlapBoxAll(transform.position, GetComponent<BoxCollider2D>().size, transform.rotation.eulerAngles.z, 1 << LayerMask.NameToLayer("Collectables"));

                for (int i = 0; i < hitColliders.Length; i++)
                {
                    if (hitColliders[i].CompareTag("Powerup"))
                    {
                        hitColliders[i].GetComponent<Powerup>().FallInHazard();
                    }
                }

                // Debris on the Particle3D layer in the same box rechecks for hazards after the
                // layer change above.
                Collider2D[] hitColliders3D = Physics2D.OverlapBoxAll(transform.position, GetComponent<BoxCollider2D>().size, transform.rotation.eulerAngles.z, 1 << LayerMask.NameToLayer("Particle3D"));
                foreach (Collider2D c in hitColliders3D)
                {
                    Debris3D debris = c.GetComponent<Debris3D>();

                    if (debris != null)
                    {
                        debris.CheckForHazards();
                    }
                }

                CellManager.Instance.ExtinguishCellsTouchingCollider2D(floorCollider, playExtinguishEffect: false);

                DecalManager.Instance.RemoveDecalsTouchingCollider(floorCollider);
            }
        }
        else if (fallState == FallState.Falling)
        {
            fallTimer += Time.deltaTime;

            float currentPos = floor.transform.position.z;
            float splashThreshold = 1.0f;

            // z moves from floorStartPos.z to floorStartPos.z + fallDistance by the eased fraction
            // fallTimer / fallDuration, with x and y held at the start position.
            floor.transform.position = new Vector3(floorStartPos.x, floorStartPos.y, Mathf.Lerp(floorStartPos.z, floorStartPos.z + fallDistance, Easing.EaseOut(fallTimer / fallDuration)));

            // The splash plays on the frame whose step carries z from below the world z of 1.0 to
            // above it, comparing the z before this frame's move with the z after it.
            if (floor.transform.position.z > splashThreshold && currentPos < splashThreshold && splashWhenSinking)
            {
                switch (tileSize)
                {
                    case TileSize.Small:
                        ParticleManager.Instance.PlayPFX(PFXType.TileSplash, transform.position, null);
                        break;

                    case TileSize.Medium:
                        ParticleManager.Instance.PlayPFX(PFXType.TileSplashMedium, transform.position, null);
                        break;

                    case TileSize.Large:
                        ParticleManager.Instance.PlayPFX(PFXType.TileSplashLarge, transform.position, null);
                        break;
                }
            }

            if (fallTimer >= fallDuration)
            {
                // Sets the exact sunk position that Respawning keeps and Rising starts from, then
                // resets the timer for the next fall.
                floor.transform.position = floorStartPos + Vector3.forward * fallDistance;
                fallTimer = 0.0f;
                fallState = FallState.Respawning;
                PlayableOnlineWorldReplication.NotifyTrapFloorStateChanged(this, fallState);

                // Projectiles parented under the floor are detached in world space, so they keep
                // their world position and stop following the floor; their interpolation history
                // is reparented to match.
                foreach (Transform t in floor.transform.GetComponentsInChildren<Transform>())
                {
                    Projectile p = t.GetComponent<Projectile>();

                    if (p != null)
                    {
                        Transform oldParent = p.transform.parent;
                        p.transform.SetParent(null, true);
                        p.interpolatedTransform.ReparentPreviousTransforms(oldParent, null);
                    }

                    foreach (DestructableObstacle d in floor.GetComponentsInChildren<DestructableObstacle>())
                    {
                        d.TakeSinkDamage();
                    }
                }
            }
        }
        else if (fallState == FallState.Respawning)
        {
            respawnTimer += Time.deltaTime;

            // The tint fades back linearly from floorEndColor to floorStartColor over
            // respawnDuration, for example half way at 2 s of 4.
            floorRenderer.material.SetColor("_FlashColor", Color.Lerp(floorEndColor, floorStartColor, respawnTimer / respawnDuration));

            if (respawnTimer >= respawnDuration)
            {
                respawnTimer = 0.0f;
                fallState = FallState.Rising;
                // Cleared so that the early solid switch below can fire again on this rise.
                risingSolidThresholdReached = false;
                PlayableOnlineWorldReplication.NotifyTrapFloorStateChanged(this, fallState);

                AudioManager.Instance.PlayOneShotAt(riseSoundEventName, transform.position);
            }
        }
        else if (fallState == FallState.Rising)
        {
            risingTimer += Time.deltaTime;

            // UpdateFloor
            floor.transform.position = new Vector3(floorStartPos.x, floorStartPos.y, Mathf.Lerp(floorStartPos.z + fallDistance, floorStartPos.z, Easing.EaseOut(risingTimer / risingDuration)));

            // On completion the floor is placed exactly at its start, set to Floor and the graph
            // is rescanned. The layer is usually already Floor from the threshold branch, unless
            // one frame jumped straight past 0.5 s.
            if (risingTimer >= risingDuration)
            {
                floor.transform.position = floorStartPos;
                gameObject.layer = LayerMask.NameToLayer("Floor");
                risingTimer = 0.0f;
                fallState = FallState.Idle;
                PlayableOnlineWorldReplication.NotifyTrapFloorStateChanged(this, fallState);

                LevelManager.Instance.RescanGraphArea(GetComponent<Collider2D>().bounds);
            }
            else if (risingTimer >= risingSolidThreshold && !risingSolidThresholdReached)
            {
                risingSolidThresholdReached = true;
                gameObject.layer = LayerMask.NameToLayer("Floor");
            }
        }
    }

    /// <summary>
    /// Starts the cycle only from Idle while the game is Playing; calls in any other phase or on
    /// online clients are ignored, so repeated triggers during a fall do nothing.
    /// </summary>
    public void StartFalling()
    {
        if (NetMode.PlayableOnline && NetMode.IsClient)
            return;

        if (fallState == FallState.Idle && GameManager.Instance.gameState == GameManager.GameState.Playing)
        {
            fallState = FallState.Warning;
            PlayableOnlineWorldReplication.NotifyTrapFloorStateChanged(this, fallState);
            floorCrackingLoop = AudioManager.Instance.PlayLooping(crackingSoundEventName, transform);

            // Marks the tile's area out of bounds, using half the box size as extents, as soon as
            // the warning begins.
            LevelManager.Instance.TagAreaAsOutOfBounds(transform.position, (GetComponent<BoxCollider2D>().size * 0.5f), transform.rotation);
        }
    }

    /// <summary>
    /// Client-side handler for replicated phase changes. It throws outside online client mode, for
    /// eventId 0 and for out-of-range phases, drops events that are not newer, then plays the
    /// phase's sounds and sets fallState.
    /// </summary>
    public void ApplyOnlineTransition(PlayableOnlineFloorPhaseV15 phase, uint eventId)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient ||
            eventId == 0u || (int)phase < 0 || (int)phase > (int)FallState.Rising)
        {
            throw new InvalidOperationException("trap-floor-online-transition-invalid");
        }
        // Late or repeated events are ignored without error: after event 7, events 5 and 7 return
        // here while 8 proceeds.
        if (eventId <= onlineTransitionEventId)
            return;
        onlineTransitionEventId = eventId;

        // Respawning has no case here, so it only updates fallState.
        switch (phase)
        {
            case PlayableOnlineFloorPhaseV15.Warning:
                if (AudioManager.InstanceExists)
                    floorCrackingLoop = AudioManager.Instance.PlayLooping(crackingSoundEventName, transform);
                break;

            case PlayableOnlineFloorPhaseV15.Falling:
                if (AudioManager.InstanceExists)
                {
                    AudioManager.Instance.PlayOneShotAt(sinkSoundEventName, transform.position);
                    if (floorCrackingLoop.isValid())
                        AudioManager.Instance.StopLooping(floorCrackingLoop, true);
                }
                ApplyOnlineCollapsePresentation();
                break;

            case PlayableOnlineFloorPhaseV15.Rising:
                if (AudioManager.InstanceExists)
                    AudioManager.Instance.PlayOneShotAt(riseSoundEventName, transform.position);
                break;

            case PlayableOnlineFloorPhaseV15.Idle:
                if (AudioManager.InstanceExists && floorCrackingLoop.isValid())
                    AudioManager.Instance.StopLooping(floorCrackingLoop, true);
                break;
        }
        // The cast relies on FallState and the online phase enum sharing numeric values.
        fallState = (FallState)phase;
    }

    /// <summary>
    /// Poses the floor from one replicated sample: layer, position and tint are set directly from
    /// the phase and progress rather than advanced by timers.
    /// </summary>
    public void ApplyOnlinePresentation(in PlayableOnlineFloorPresentationSampleV15 sample)
    {
        // A sample must belong to a transition already applied; a sample whose EventId exceeds
        // onlineTransitionEventId throws.
        if (!NetMode.PlayableOnline || !NetMode.IsClient ||
            sample.Family != PlayableOnlineFloorFamilyV15.TrapFloor ||
            sample.EventId == 0u || sample.EventId > onlineTransitionEventId ||
            floor == null || floorRenderer == null || floorCollider == null)
        {
            throw new InvalidOperationException("trap-floor-online-sample-invalid");
        }

        // Progress is clamped to 0..1 and elapsed to at least 0 before use.
        float progress = Mathf.Clamp01(sample.NormalizedProgress);
        float elapsed = Mathf.Max(0, sample.ElapsedSeconds);
        fallState = (FallState)sample.Phase;
        // The collider and renderer are forced on for every phase.
        floorCollider.enabled = true;
        floorRenderer.enabled = true;

        switch (sample.Phase)
        {
            case PlayableOnlineFloorPhaseV15.Idle:
                gameObject.layer = LayerMask.NameToLayer("Floor");
                floor.transform.position = floorStartPos;
                floorRenderer.material.SetColor("_FlashColor", floorStartColor);
                break;

            case PlayableOnlineFloorPhaseV15.Warning:
                {
                    gameObject.layer = LayerMask.NameToLayer("Floor");
                    // The size matches the host shake, but the offset comes from elapsed time
                    // instead of a random draw, so the same sample always gives the same pose;
                    // progress 0.5 gives severity 0.625 and at most about 0.16 per axis.
                    float shakeSeverity = 0.25f + 0.75f * progress;
                    Vector3 offset = new Vector3(
                        Mathf.Sin(elapsed * 83.0f),
                        Mathf.Cos(elapsed * 71.0f),
                        0.0f) * (0.25f * shakeSeverity);
                    floor.transform.position = floorStartPos + offset;
                    floorRenderer.material.SetColor(
                        "_FlashColor",
                        Color.Lerp(floorStartColor, floorEndColor, Easing.CubicIn(progress)));
                    break;
                }

            case PlayableOnlineFloorPhaseV15.Falling:
                {
                    gameObject.layer = LayerMask.NameToLayer("Default");
                    // The z before this sample's move, so the splash check can compare it with the
                    // new z.
                    float previousZ = floor.transform.position.z;
                    floor.transform.position = new Vector3(
                        floorStartPos.x,
                        floorStartPos.y,
                        Mathf.Lerp(
                            floorStartPos.z,
                            floorStartPos.z + fallDistance,
                            Easing.EaseOut(progress)));
                    floorRenderer.material.SetColor("_FlashColor", floorEndColor);

                    if (splashWhenSinking &&
                        OnlineWorldPresentationPolicy.ShouldPlayTileSplash(
                            previousZ,
                            floor.transform.position.z))
                    {
                        PlayOnlineTileSplash();
                    }
                    break;
                }

            case PlayableOnlineFloorPhaseV15.Respawning:
                gameObject.layer = LayerMask.NameToLayer("Default");
                floor.transform.position = floorStartPos + Vector3.forward * fallDistance;
                floorRenderer.material.SetColor(
                    "_FlashColor",
                    Color.Lerp(floorEndColor, floorStartColor, progress));
                break;

            case PlayableOnlineFloorPhaseV15.Rising:
                // Mirrors the host's early solid switch: Floor once elapsed reaches
                // risingSolidThreshold (0.2 s), Default before that.
                gameObject.layer = LayerMask.NameToLayer(
                    elapsed >= risingSolidThreshold ? "Floor" : "Default");
                floor.transform.position = new Vector3(
                    floorStartPos.x,
                    floorStartPos.y,
                    Mathf.Lerp(
                        floorStartPos.z + fallDistance,
                        floorStartPos.z,
                        Easing.EaseOut(progress)));
                floorRenderer.material.SetColor("_FlashColor", floorStartColor);
                break;
        }
    }

    /// <summary>
    /// Stops the cracking loop when the tile is disabled, if the audio manager still exists.
    /// </summary>
    void OnDisable()
    {
        if (AudioManager.InstanceExists &&
            floorCrackingLoop.isValid())
        {
            AudioManager.Instance.StopLooping(floorCrackingLoop, true);
        }
    }

    /// <summary>
    /// Plays the splash only if a particle manager exists; any exception is logged with its type
    /// name and swallowed, so applying the sample carries on.
    /// </summary>
    void PlayOnlineTileSplash()
    {
        if (!ParticleManager.InstanceExists)
            return;
        try { PlayOnlineTileSplashUnguarded(); }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_TRAP_FLOOR_SPLASH_SKIPPED name=" +
                gameObject.name + " reason=" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Same tile size to effect mapping as the host Falling branch.
    /// </summary>
    void PlayOnlineTileSplashUnguarded()
    {
        switch (tileSize)
        {
            case TileSize.Small:
                ParticleManager.Instance.PlayPFX(PFXType.TileSplash, transform.position, null);
                break;
            case TileSize.Medium:
                ParticleManager.Instance.PlayPFX(PFXType.TileSplashMedium, transform.position, null);
                break;
            case TileSize.Large:
                ParticleManager.Instance.PlayPFX(PFXType.TileSplashLarge, transform.position, null);
                break;
        }
    }

    /// <summary>
    /// Client version of the Warning-to-Falling side effects: layer change, debris rechecks, cell
    /// extinguishing and decal removal, each guarded by InstanceExists. Unlike the host it does not
    /// touch powerups or rescan the graph. An exception skips the remaining steps, is logged, and
    /// the transition still sets fallState.
    /// </summary>
    void ApplyOnlineCollapsePresentation()
    {
        try
        {
            gameObject.layer = LayerMask.NameToLayer("Default");

            BoxCollider2D trigger = GetComponent<BoxCollider2D>();
            if (trigger != null)
            {
                Collider2D[] hitDebris = Physics2D.OverlapBoxAll(
                    transform.position, trigger.size,
                    transform.rotation.eulerAngles.z,
                    1 << LayerMask.NameToLayer("Particle3D"));
                for (int i = 0; i < hitDebris.Length; i++)
                {
                    // Null entries in the overlap result are tolerated.
                    Debris3D debris = hitDebris[i] != null
                        ? hitDebris[i].GetComponent<Debris3D>() : null;
                    if (debris != null)
                        debris.CheckForHazards();
                }
            }

            if (floorCollider != null)
            {
                if (CellManager.InstanceExists)
                    CellManager.Instance.ExtinguishCellsTouchingCollider2D(
                        floorCollider, playExtinguishEffect: false);
                if (DecalManager.InstanceExists)
                    DecalManager.Instance.RemoveDecalsTouchingCollider(floorCollider);
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_TRAP_FLOOR_COLLAPSE_PRESENTATION_SKIPPED name=" +
                gameObject.name + " reason=" + exception.GetType().Name);
        }
    }
}
