using UnityEngine;

/// <summary>
/// The Rooftop of Doom floor art.
///
/// The props are deliberately light: room lamps, control panels and machines that
/// visibly present the rooftop devices. Every effect is presentation-only, runs in
/// LateUpdate after the movers have written their transforms, and animates only the
/// dedicated Glow material slots through property blocks.
///
/// Ram's rod is a visual link between its housing and head, scaled from the head's
/// local Y above its rest height.
/// </summary>
[DisallowMultipleComponent]
public sealed class Rooftop5Mechanism : MonoBehaviour
{
    public enum Kind { Boom, Sign, Sled, Ram, Squeegee, Panel, Shuttle, Turntable, Drop, Slab }

    [Header("Wiring (set by Rooftop5MechanismsDelivery)")]
    public Kind kind;

    [Tooltip("The gameplay transform to watch: the mover, or the tile's sinking floor.")]
    public Transform mover;

    [Tooltip("Renderers with strobe / warning glow slots (material names containing 'Glow').")]
    public Renderer[] beacons = new Renderer[0];

    [Tooltip("Renderers whose Pair_Glow slots show the link colour (control panel lamp).")]
    public Renderer[] linkLamps = new Renderer[0];

    [Tooltip("Ram only: the telescopic cylinder, scaled along local Y from the housing to the head.")]
    public Transform rod;

    [Tooltip("Ram only: the head's local Y when it touches the housing (the rod has zero length).")]
    public float rodRestY = 0.65f;

    [Header("Colours")]
    // The strobe amber used by every warning light.
    public Color strobe = new Color(1f, 0.72f, 0.3f, 1f);

    [Tooltip("Link colour shared by a control panel and the machines it drives (white = none).")]
    public Color link = Color.white;

    [Header("Audio")]
    public string alarmSoundEventName = "event:/environment/rooftop_alarm";
    public string movementWarningSoundEventName = "";
    [Range(0.5f, 5f)] public float movementWarningInterval = 1.2f;

    /// <summary>
    /// Each entry pairs a renderer with a material slot index, so one renderer can contribute
    /// several glow slots.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, int>> glowSlots = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, int>>();
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, int>> pairSlots = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, int>>();
    private readonly System.Collections.Generic.List<Renderer> slabArt = new System.Collections.Generic.List<Renderer>();
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private MaterialPropertyBlock block;
    private TrapFloor trap;
    private FallingFloor slab;
    private bool slabArtHidden;
    private int lastPhase = -1;
    private Vector3 lastPosition;
    private float lastAngle;
    private float movingUntil;
    private bool wasMoving;
    private float alarmReadyAt;
    private float movementWarningReadyAt;
    private float phaseSince;
    private bool presenting;

    private void OnEnable()
    {
        // Decided once per enable: on a server, or outside play mode, LateUpdate does nothing and
        // no sound plays.
        presenting = Application.isPlaying && !NetMode.IsServer;
        if (mover == null)
        {
            // Without an assigned mover the component watches itself, so movement is measured on
            // its own transform.
            mover = transform;
        }
        trap = GetComponent<TrapFloor>();
        slab = GetComponent<FallingFloor>();
        // Cache the slab's floor art once here, apart from the floor renderer itself;
        // live presentation only shows/hides these captured renderers.
        slabArt.Clear();
        slabArtHidden = false;
        if (slab != null && slab.floor != null)
        {
            foreach (Renderer renderer in slab.floor.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != slab.floorRenderer)
                {
                    slabArt.Add(renderer);
                }
            }
        }
        glowSlots.Clear();
        pairSlots.Clear();
        // Beacons take every slot containing "Glow" except "Pair_Glow", so the link lamp on a
        // beacon renderer keeps the link colour instead of the strobe.
        Collect(beacons, glowSlots, "Glow", "Pair_Glow");
        Collect(linkLamps, pairSlots, "Pair_Glow", null);
        // Seeding the last pose here keeps the first LateUpdate from reading the distance from the
        // origin as a burst of speed.
        lastPosition = mover.localPosition;
        lastAngle = mover.localEulerAngles.z;
        movementWarningReadyAt = 0f;
        // The link colour is set even on a server or in the editor, because it is static apart
        // from the panel's breathing.
        ApplyLink();
        if (presenting)
        {
            Apply(0.55f);
        }
    }

    private static void Collect(
        Renderer[] renderers,
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, int>> into,
        string contains,
        // Slot names that also contain "contains" but must not be picked up.
        string exclude)
    {
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }
            // sharedMaterials, not materials: reading materials would instantiate
            // per-renderer copies.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && materials[i].name.Contains(contains) &&
                    (exclude == null || !materials[i].name.Contains(exclude)))
                {
                    into.Add(new System.Collections.Generic.KeyValuePair<Renderer, int>(renderer, i));
                }
            }
        }
    }

    private void LateUpdate()
    {
        // Presentation is client-only; a dedicated server has nothing to show.
        if (!presenting)
        {
            return;
        }
        float now = Time.time;
        // The floor on dt keeps the speed and spin divisions finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        // A zero-movement frame keeps the moving latch long enough that alternating
        // FixedUpdate and LateUpdate frames do not flicker.
        Vector3 position = mover.localPosition;
        float angle = mover.localEulerAngles.z;
        // Only the XY displacement counts, so a change in depth alone never counts as movement.
        float speed = ((Vector2)(position - lastPosition)).magnitude / dt;
        float spin = Mathf.Abs(Mathf.DeltaAngle(lastAngle, angle)) / dt;
        lastPosition = position;
        lastAngle = angle;
        // Thresholds are 0.08 units per second of travel or 1 degree per second of spin about Z.
        bool moving = speed > 0.08f || spin > 1f;
        // The sled repeats its own movement warning while it travels instead of the
        // one-shot alarm the other machines play.
        if (kind == Kind.Sled && speed > 0.08f && now >= movementWarningReadyAt && !string.IsNullOrEmpty(movementWarningSoundEventName))
        {
            // The clamp repeats the inspector range, so a value set from code still gives a 0.5 to
            // 5 second repeat.
            movementWarningReadyAt = now + Mathf.Clamp(movementWarningInterval, 0.5f, 5f);
            Play(movementWarningSoundEventName);
        }
        // After the last movement frame, moving stays true for another 0.25 seconds.
        if (moving) movingUntil = now + 0.25f;
        moving = now < movingUntil;

        switch (kind)
        {
            case Kind.Boom:
            case Kind.Sign:
                // A strong emergency pulse, always on.
                Apply(0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(now * 5.2f), 6f));
                break;
            case Kind.Sled:
            case Kind.Ram:
            case Kind.Squeegee:
                // Alarm edge: the sound plays once when travel begins, not while it continues.
                if (kind != Kind.Sled && moving && !wasMoving && now >= alarmReadyAt)
                {
                    alarmReadyAt = now + 1.2f;
                    Play(alarmSoundEventName);
                }
                // While moving it flashes 1.15 and 0.25 in equal halves of a 0.3125 second cycle;
                // at rest it holds 0.4.
                Apply(moving ? (Mathf.Repeat(now * 3.2f, 1f) < 0.5f ? 1.15f : 0.25f) : 0.4f);
                break;
            case Kind.Shuttle:
                // While moving it is bright (1.0) for the first 30% of each 0.625 second cycle and
                // 0.55 otherwise.
                Apply(moving ? 0.55f + 0.45f * (Mathf.Repeat(now * 1.6f, 1f) < 0.3f ? 1f : 0f) : 0.45f);
                break;
            case Kind.Turntable:
                Apply(0.6f + 0.25f * Mathf.Sin(now * 1.3f));
                break;
            case Kind.Panel:
                // Pulses continuously, with the link lamp breathing in step.
                Apply(0.75f + 0.25f * Mathf.Sin(now * 2.2f));
                ApplyLink(0.85f + 0.15f * Mathf.Sin(now * 2.2f));
                break;
            case Kind.Drop:
                // The enum is cast to int for TileLights, which switches on the values 1 to 4; a
                // missing component reads as phase 0, idle.
                TileLights(trap != null ? (int)trap.fallState : 0, now,
                    trap != null && trap.fallState == TrapFloor.FallState.Falling);
                break;
            case Kind.Slab:
                TileLights(slab != null ? (int)slab.fallState : 0, now,
                    slab != null && slab.fallState == FallingFloor.FallState.Falling);
                // While Fallen, hide only the captured floor art.
                bool artHidden = slab != null && slab.fallState == FallingFloor.FallState.Fallen;
                if (artHidden != slabArtHidden)
                {
                    slabArtHidden = artHidden;
                    foreach (Renderer renderer in slabArt)
                    {
                        if (renderer != null)
                        {
                            renderer.enabled = !artHidden;
                        }
                    }
                }
                break;
        }
        // Recorded after the switch, so the alarm edge check compares against the previous frame's
        // latched state.
        wasMoving = moving;

        if (rod != null)
        {
            // The rod's local Y scale equals the head's height above rodRestY, with a floor of
            // 0.01 so it never collapses to zero or turns negative.
            float scale = Mathf.Max(0.01f, position.y - rodRestY);
            Vector3 scaled = rod.localScale;
            // Skipping an unchanged scale avoids rewriting the transform every frame while the
            // head is still.
            if (!Mathf.Approximately(scaled.y, scale))
            {
                rod.localScale = new Vector3(scaled.x, scale, scaled.z);
            }
        }
    }

    /// <summary>Floor tiles: the lamps follow the tile's own fall state.</summary>
    private void TileLights(int phase, float now, bool falling)
    {
        if (phase != lastPhase)
        {
            // Entering Falling from a known phase puffs once.
            if (falling && lastPhase >= 0)
            {
                Puff();
            }
            lastPhase = phase;
            phaseSince = now;
        }
        float elapsed = now - phaseSince;
        switch (phase)
        {
            case 1: // Warning: accelerating flash.
                // The flash rate grows with time in the phase: the frequency term is 3 +
                // 2·elapsed, so after 1 second the phase advances 5 cycles per second.
                Apply(Mathf.Repeat(elapsed * (3f + elapsed * 2f), 1f) < 0.5f ? 1.2f : 0.2f);
                break;
            case 2: // Falling: hot.
                Apply(1.1f);
                break;
            case 4: // Scorched: flickering embers.
                Apply(Mathf.Repeat(elapsed * 6f, 1f) < 0.5f ? 1f : 0.3f);
                break;
            case 3: // Fallen: dimmed.
                Apply(0.5f);
                break;
            default: // Idle: slow warm breathing.
                // Adding the world X offsets the phase, so neighbouring tiles do not breathe in
                // unison.
                Apply(0.35f + 0.1f * Mathf.Sin(now * 1.7f + transform.position.x));
                break;
        }
    }

    private void Puff()
    {
        if (!Singleton<ParticleManager>.InstanceExists)
        {
            return;
        }
        // A failed effect is only logged, so presentation continues for the rest of the frame.
        try
        {
            Singleton<ParticleManager>.Instance.PlayPFX(
                kind == Kind.Slab ? PFXType.ColourSmallExplosionGrey : PFXType.WhiteSmallExplosion,
                transform.position + new Vector3(0, 0, -0.3f));
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[Rooftop5Mechanism] puff skipped on {name}: {e.GetType().Name}");
        }
    }

    /// <summary>Sets every strobe/warning-light slot to this object's colour times intensity.</summary>
    private void Apply(float intensity)
    {
        if (glowSlots.Count == 0)
        {
            return;
        }
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }
        // Alpha is reset after scaling because multiplying the colour scales alpha as well.
        Color c = strobe * intensity;
        c.a = 1f;
        foreach (System.Collections.Generic.KeyValuePair<Renderer, int> slot in glowSlots)
        {
            if (slot.Key == null)
            {
                continue;
            }
            // Reading the existing block first keeps other properties already set on the slot;
            // both colour names are written to cover shaders using either.
            slot.Key.GetPropertyBlock(block, slot.Value);
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            slot.Key.SetPropertyBlock(block, slot.Value);
        }
    }

    /// <summary>Sets the shared link lamp to the configured link colour times intensity.</summary>
    private void ApplyLink(float intensity = 1f)
    {
        if (pairSlots.Count == 0)
        {
            return;
        }
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }
        Color c = link * intensity;
        c.a = 1f;
        foreach (System.Collections.Generic.KeyValuePair<Renderer, int> slot in pairSlots)
        {
            if (slot.Key == null)
            {
                continue;
            }
            slot.Key.GetPropertyBlock(block, slot.Value);
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            slot.Key.SetPropertyBlock(block, slot.Value);
        }
    }

    private void Play(string eventName)
    {
        if (Singleton<AudioManager>.InstanceExists)
        {
            Singleton<AudioManager>.Instance.PlayOneShotAt(eventName, mover.position);
        }
    }
}
