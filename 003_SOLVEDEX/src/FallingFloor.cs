/*
 * Runs a floor tile through Idle, Warning, Falling and Fallen, driven locally on hosts and offline
 * games and by replicated events on online clients. StartFalling opens the warning: it starts the
 * cracking loop and tags the area as out of bounds. Update then shakes and tints the floor for two
 * seconds, collapses it, and sinks it along z before hiding it. Clients skip both methods and
 * instead get ApplyOnlineTransition calls, followed by ApplyOnlinePresentation samples that may
 * not be newer than the last applied transition. Start must run first, since every path reads the
 * start position, colours and collider it caches.
 */
using UnityEngine;
using FMOD.Studio;

public class FallingFloor : MonoBehaviour
{
    public enum FallState { Idle, Warning, Falling, Fallen }

    public FallState fallState;
    private static float fallDuration = 0.75f;
    private static float fallDistance = 6f; //how deep can the floor fall down
    private float fallTimer;
    private static float warningDuration = 2f; //how long until the floor actually collapses and fall
    private float warningTimer;
    private float shakeDuration = 0.01f; //how often the floor picks a new shake offset
    private float shakeTimer;
    /// <summary>
    /// Alpha of the end flash colour that the warning tint fades towards.
    /// </summary>
    private float flashOpacity = 0.5f;

    public string crackingSoundEventName = "event:/environment/floor_cracking";
    public string sinkSoundEventName = "event:/environment/floor_sink";

    public GameObject floor;
    public MeshRenderer floorRenderer;
    private Vector3 floorStartPos, floorTargetPos;
    private Color floorStartColor, floorEndColor;

    private EventInstance floorCrackingLoop;

    private Collider2D floorCollider;
    /// <summary>
    /// Highest transition event id applied on this client; it starts at 0, so id 0 is rejected as
    /// invalid.
    /// </summary>
    private uint onlineTransitionEventId;

    private void Start()
    {
        floorStartPos = floor.transform.position;

        floorTargetPos = floorStartPos;
        if (floorRenderer == null) floorRenderer = floor.GetComponent<MeshRenderer>();
        // renderer.material gives this renderer its own material copy, so tinting it leaves other
        // floors unchanged.
        floorStartColor = floorRenderer.material.GetColor("_FlashColor");
        floorEndColor = floorStartColor;
        floorEndColor.a = flashOpacity;
        floorCollider = GetComponent<Collider2D>();
    }

    // Update is called once per frame
    void Update()
    {
        // Online clients never advance the state themselves; they only follow
        // ApplyOnlineTransition and ApplyOnlinePresentation.
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        //wait for warning
        if (fallState == FallState.Warning)
        {
            // The timer advances before the falling-apart check, so the countdown keeps running
            // while that check returns early. The floor then collapses on the first frame the
            // level is falling apart again with the timer past two seconds.
            warningTimer += Time.deltaTime;

            //when the floor is no longer falling apart, stop the cracking sound
            if (!Singleton<LevelManager>.Instance.level.isFallingApart)
            {
                if (floorCrackingLoop.isValid())
                    Singleton<AudioManager>.Instance.StopLooping(floorCrackingLoop, true);
                return;
            }

            //shake the floor if warning timer is still running
            if (shakeTimer < shakeDuration)
            {
                shakeTimer += Time.deltaTime;
            }
            else
            {
                // Every 0.01 s a new random target within ±0.2 units on x and y is picked around
                // the start position.
                shakeTimer = 0;

                floorTargetPos = floorStartPos + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.2f, 0.2f), 0f);
            }
            // Lerp clamps t to 1, so at 60 fps (0.0167 × 100 ≈ 1.67) the floor snaps straight to
            // the current target.
            floor.transform.position = Vector3.Lerp(floor.transform.position, floorTargetPos, Time.deltaTime * 100f);

            // Fades from the start colour towards alpha 0.5; for example, at 1 s of 2 the colour
            // is halfway there.
            floorRenderer.material.SetColor("_FlashColor", Color.Lerp(floorStartColor, floorEndColor, warningTimer / warningDuration));

            //fall when timer is reached
            if (warningTimer >= warningDuration)
            {
                fallState = FallState.Falling;
                // Leaving the floor layer here, before the rescan below, lets the graph rescan see
                // the tile as no longer floor.
                gameObject.layer = LayerMask.NameToLayer("Default");
                PlayableOnlineWorldReplication.NotifyFallingFloorStateChanged(this, fallState);

                Singleton<LevelManager>.Instance.RescanGraphArea(GetComponent<Collider2D>().bounds, true, false);

                Singleton<AudioManager>.Instance.PlayOneShotAt(sinkSoundEventName, transform.position);
                if (floorCrackingLoop.isValid())
                    Singleton<AudioManager>.Instance.StopLooping(floorCrackingLoop, true);

                //make any power up on the floor fall in the hazard
                Collider2D[] hitColliders = Physics2D.OverlapBoxAll(transform.position, GetComponent<BoxCollider2D>().size, transform.rotation.eulerAngles.z, 1 << LayerMask.NameToLayer("Collectables"));
                for (int i = 0; i < hitColliders.Length; i++)
                {
                    if (hitColliders[i].CompareTag("Powerup"))
                    {
                        hitColliders[i].GetComponent<Powerup>().FallInHazard();
                    }
                }

                var collider = GetComponent<Collider2D>();

                Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(collider);
                Singleton<DecalManager>.Instance.RemoveDecalsTouchingCollider(collider);
            }
        }

        //falling and fallen
        else if (fallState == FallState.Falling)
        {
            fallTimer += Time.deltaTime;
            // The floor sinks 6 units along +z over 0.75 s; the eased input is fallTimer/0.75, so
            // at 0.375 s the input is 0.5.
            floor.transform.position = new Vector3(floorStartPos.x, floorStartPos.y, Mathf.Lerp(floorStartPos.z, floorStartPos.z + fallDistance, Easing.EaseOut(fallTimer / fallDuration)));

            if (fallTimer >= fallDuration)
            {
                fallState = FallState.Fallen;
                PlayableOnlineWorldReplication.NotifyFallingFloorStateChanged(this, fallState);
                floorRenderer.enabled = false;
                // GetComponentsInChildren includes floor's own transform, so the floor object is
                // also deactivated by this loop.
                foreach (Transform child in floor.transform.GetComponentsInChildren<Transform>())
                {
                    Projectile projectile = child.GetComponent<Projectile>();
                    if (projectile != null)
                    {
                        // The projectile is unparented with its world pose kept, and its
                        // interpolation history is told about the old parent; like every other
                        // entry, it is then deactivated.
                        Transform prevParent = projectile.transform.parent;
                        projectile.transform.SetParent(null, true);
                        projectile.interpolatedTransform.ReparentPreviousTransforms(prevParent);
                    }
                    child.gameObject.SetActive(false);
                }
            }
        }
    }

    public void StartFalling()
    {
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        // Calling this again restarts the warning and starts another cracking loop.
        fallState = FallState.Warning;
        PlayableOnlineWorldReplication.NotifyFallingFloorStateChanged(this, fallState);

        floorCrackingLoop = Singleton<AudioManager>.Instance.PlayLooping(crackingSoundEventName, transform);

        // Half the box size is passed, the box's half extents, together with its rotation.
        Singleton<LevelManager>.Instance.TagAreaAsOutOfBounds(transform.position, GetComponent<BoxCollider2D>().size * 0.5f, transform.rotation);
    }

    public void ApplyOnlineTransition(PlayableOnlineFloorPhaseV15 phase, uint eventId)
    {
        // Only online clients may call this, and only with a nonzero id and a phase the registry
        // accepts for falling floors; anything else throws.
        if (!NetMode.PlayableOnline || !NetMode.IsClient || eventId == 0
            || !PlayableOnlineFloorRegistryV15.IsValidPhase(PlayableOnlineFloorFamilyV15.FallingFloor, phase))
            throw new System.InvalidOperationException("falling-floor-online-transition-invalid");
        // Duplicate or out-of-order events (id not above the last one) are dropped without effect.
        if (eventId <= onlineTransitionEventId) return;
        onlineTransitionEventId = eventId;

        // Fallen is mapped by name; every other phase is cast by numeric value, so those values
        // must match FallState's Idle, Warning, Falling order.
        FallState mapped = phase == PlayableOnlineFloorPhaseV15.Fallen ? FallState.Fallen : (FallState)phase;
        if (mapped == FallState.Warning && Singleton<AudioManager>.InstanceExists)
            floorCrackingLoop = Singleton<AudioManager>.Instance.PlayLooping(crackingSoundEventName, transform);
        else if (mapped == FallState.Falling && Singleton<AudioManager>.InstanceExists)
        {
            Singleton<AudioManager>.Instance.PlayOneShotAt(sinkSoundEventName, transform.position);
            if (floorCrackingLoop.isValid()) Singleton<AudioManager>.Instance.StopLooping(floorCrackingLoop, true);
        }
        // Only the Falling transition clears cells and decals; a client that jumps straight to
        // Fallen skips this step.
        if (mapped == FallState.Falling) ApplyOnlineCollapsePresentation();
        fallState = mapped;
    }

    private void ApplyOnlineCollapsePresentation()
    {
        // Failures here are logged with just the exception type name and swallowed, so the state
        // change after it still happens.
        try
        {
            Collider2D collider = GetComponent<Collider2D>();
            if (collider == null) return;
            if (Singleton<CellManager>.InstanceExists)
                Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(collider);
            if (Singleton<DecalManager>.InstanceExists)
                Singleton<DecalManager>.Instance.RemoveDecalsTouchingCollider(collider);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_FALLING_FLOOR_COLLAPSE_PRESENTATION_SKIPPED name="
                + gameObject.name + " reason=" + exception.GetType().Name);
        }
    }

    public void ApplyOnlinePresentation(in PlayableOnlineFloorPresentationSampleV15 sample)
    {
        // A sample must belong to a transition already applied (id nonzero and not above
        // onlineTransitionEventId), and the cached references from Start must exist.
        if (!NetMode.PlayableOnline || !NetMode.IsClient || sample.Family
            != PlayableOnlineFloorFamilyV15.FallingFloor || sample.EventId == 0
            || sample.EventId > onlineTransitionEventId || floor == null || floorRenderer == null
            || floorCollider == null)
            throw new System.InvalidOperationException("falling-floor-online-sample-invalid");

        float progress = Mathf.Clamp01(sample.NormalizedProgress);
        float elapsed = Mathf.Max(0f, sample.ElapsedSeconds);
        fallState = sample.Phase == PlayableOnlineFloorPhaseV15.Fallen
            ? FallState.Fallen : (FallState)sample.Phase;
        // The collider is re-enabled on every sample, whatever the phase.
        floorCollider.enabled = true;
        if (sample.Phase == PlayableOnlineFloorPhaseV15.Idle)
        {
            gameObject.layer = LayerMask.NameToLayer("Floor");
            floorRenderer.enabled = true;
            floor.transform.position = floorStartPos;
            floorRenderer.material.SetColor("_FlashColor", floorStartColor);
        }
        else if (sample.Phase == PlayableOnlineFloorPhaseV15.Warning)
        {
            gameObject.layer = LayerMask.NameToLayer("Floor");
            floorRenderer.enabled = true;
            // The shake is deterministic from elapsed time and kept within ±0.2 like the host
            // shake; at elapsed 0 the offset is (0, 0.2, 0).
            Vector3 shake = new Vector3(Mathf.Sin(elapsed * 79f), Mathf.Cos(elapsed * 67f), 0f) * 0.2f;
            floor.transform.position = floorStartPos + shake;
            floorRenderer.material.SetColor("_FlashColor",
                Color.Lerp(floorStartColor, floorEndColor, progress));
        }
        else if (sample.Phase == PlayableOnlineFloorPhaseV15.Falling)
        {
            gameObject.layer = LayerMask.NameToLayer("Default");
            floorRenderer.enabled = true;
            floor.transform.position = new Vector3(floorStartPos.x, floorStartPos.y,
                Mathf.Lerp(floorStartPos.z, floorStartPos.z + fallDistance, Easing.EaseOut(progress)));
            floorRenderer.material.SetColor("_FlashColor", floorEndColor);
        }
        else if (sample.Phase == PlayableOnlineFloorPhaseV15.Fallen)
        {
            gameObject.layer = LayerMask.NameToLayer("Default");
            // The tile is placed at its full 6-unit depth directly, with no easing.
            floor.transform.position = floorStartPos + Vector3.forward * fallDistance;
            floorRenderer.enabled = false;
        }
    }

    private void OnDisable()
    {
        // The cracking loop is stopped on disable so it does not keep playing after the tile is
        // gone.
        if (floorCrackingLoop.isValid())
            Singleton<AudioManager>.Instance.StopLooping(floorCrackingLoop, true);
    }
}
