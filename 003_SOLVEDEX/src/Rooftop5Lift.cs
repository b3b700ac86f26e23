using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A lift dressing over a Teleportal: door panels, glow slots in the pair colour and the
/// portal's Flashed event. A passage through the portal opens the doors fast (arrival: the
/// traveller is already stepping out).
///
/// A living actor that comes within callRadius of the lift calls it: the call arrows light at
/// once, the doors open a beat later with a ding, and they stand open while someone stays
/// near. Actors more than a little behind the lift do not call it.
/// </summary>
[DisallowMultipleComponent]
public sealed class Rooftop5Lift : MonoBehaviour
{
    /// <summary>The five lift variants, in the same order as their accent colours and the Colorblind-Safe (Wong) equivalents.</summary>
    public static readonly string[] VariantIds = new[]
    {
        "LIFT_A", "LIFT_B", "LIFT_C", "LIFT_D", "LIFT_E",
    };

    public static readonly Color[] VariantAccents = new[]
    {
        new Color(0.36f, 0.86f, 1.00f, 1f),
        new Color(1.00f, 0.72f, 0.26f, 1f),
        new Color(0.56f, 1.00f, 0.46f, 1f),
        new Color(1.00f, 0.44f, 0.78f, 1f),
        new Color(0.70f, 0.54f, 1.00f, 1f),
    };

    /// <summary>
    /// Colorblind-Safe (Wong 2011) equivalents: same variant order as
    /// <see cref="VariantIds"/>/<see cref="VariantAccents"/> (sky blue, yellow, vermillion,
    /// reddish purple, blue).
    /// </summary>
    public static readonly Color[] SafeAccents = new[]
    {
        new Color(0.337f, 0.706f, 0.914f, 1f),
        new Color(0.941f, 0.894f, 0.259f, 1f),
        new Color(0.835f, 0.369f, 0f, 1f),
        new Color(0.8f, 0.475f, 0.655f, 1f),
        new Color(0f, 0.447f, 0.698f, 1f),
    };

    /// <summary>
    /// The symbol shown for each variant while the colourblind treatment is on, so a pair
    /// reads by shape, not only by colour.
    /// </summary>
    public enum Symbol
    {
        Circle,
        Triangle,
        Square,
        Plus,
        Star,
    }

    [Header("Wiring (set by Rooftop5LiftsDelivery)")]
    public Teleportal portal;
    [Tooltip("Door panels; each slides from its closed to its open local position.")]
    public Transform[] leaves = new Transform[0];
    public Vector3[] leavesClosed = new Vector3[0];
    public Vector3[] leavesOpen = new Vector3[0];
    [Tooltip("Renderers carrying glow slots (call arrows, indicator, door seam, the meeting line on the inner panels). Only material slots whose name contains 'Glow' breathe in the pair colour.")]
    public Renderer[] beacons = new Renderer[0];

    [Header("Pair")]
    [Tooltip("Accent of this pair of lifts: both lifts of a pair share the variant and this colour.")]
    public Color accent = new Color(1.00f, 0.74f, 0.32f, 1f);

    [Header("Timing")]
    [Tooltip("A living actor this close to the doorway (in front of or beside the lift) calls it.")]
    public float callRadius = 6.5f;
    [Tooltip("The doors stay open while an actor is this close.")]
    public float holdRadius = 8f;
    [Tooltip("Arrows light, a beat, the chime, then the doors move: a lift never opens instantly.")]
    public float callBeat = 0.3f;
    public float openSeconds = 0.5f;
    [Tooltip("Arrival: the traveller is already stepping out, the doors fly open.")]
    public float fastOpenSeconds = 0.2f;
    public float closeSeconds = 0.6f;
    public float holdSeconds = 1.2f;

    public const float SymbolSize = 2.6f;
    public const float SymbolGap = 2.2f;

    private const string DingEvent = "event:/environment/lift_ding";
    private const string OpenEvent = "event:/environment/lift_door_open";
    private const string CloseEvent = "event:/environment/lift_door_close";

    private readonly List<KeyValuePair<Renderer, int>> glowSlots = new List<KeyValuePair<Renderer, int>>();
    private MaterialPropertyBlock block;
    private float openness;
    private bool opening;
    private bool fast;
    private float openAt = -1f;
    private float holdUntil;
    private float flashUntil;
    private Color flashColor = Color.white;
    private float nextScan;
    private bool someoneNear;

    private bool presenting;

    private bool colorblindKnown;
    private bool colorblind;
    private Color currentAccent;
    private SpriteRenderer symbol;

    /// <summary>True while the doors sit open.</summary>
    public bool IsOpen => openness > 0.99f;

    private void OnEnable()
    {
        if (portal == null)
            portal = GetComponent<Teleportal>();
        if (portal != null)
            portal.Flashed += OnFlashed;
        // Dedicated servers and edit mode run no doors, lamps, sound or symbol; every
        // presenting-gated method returns early there.
        presenting = Application.isPlaying && !NetMode.IsServer;
        CollectGlowSlots();
        currentAccent = accent;
        // Forces Update to push the current colourblind state on the first presenting frame.
        colorblindKnown = false;
        openness = 0f;
        opening = false;
        openAt = -1f;
        // Snaps doors to their closed positions at once, since openness was reset to 0.
        if (presenting)
            ApplyDoors(0f);
    }

    private void OnDisable()
    {
        if (portal != null)
            portal.Flashed -= OnFlashed;
    }

    private void OnDestroy()
    {
        if (symbol != null)
            DestroySafely(symbol.gameObject);
    }

    private void CollectGlowSlots()
    {
        glowSlots.Clear();
        foreach (var renderer in beacons)
        {
            if (renderer == null)
                continue;
            var materials = renderer.sharedMaterials;
            // Slot index i is the material index used by the property block, so it must follow
            // sharedMaterials order.
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && materials[i].name.Contains("Glow"))
                    glowSlots.Add(new KeyValuePair<Renderer, int>(renderer, i));
            }
        }
    }

    private void OnFlashed(Teleportal source, Color traveller)
    {
        // Arrival: a passage through the portal flashes the lamps and opens the doors fast.
        if (!presenting)
            return;
        flashColor = traveller;
        flashUntil = Time.time + 0.6f;
        holdUntil = Mathf.Max(holdUntil, Time.time + holdSeconds);
        // An arrival while doors already open only extends the hold; fast is set only when opening
        // starts here, so a pending slow call is replaced by an immediate fast open.
        if (!opening)
        {
            fast = true;
            openAt = -1f;
            StartOpening();
        }
    }

    private void Update()
    {
        if (!presenting)
            return;
        float now = Time.time;
        bool colorblind = ModeDaltonien.Actif;
        if (!colorblindKnown || colorblind != this.colorblind)
            ApplyColorblind(colorblind);
        if (now >= nextScan)
        {
            nextScan = now + 0.1f;
            // The open lift checks the wider holdRadius, so an actor who called at 6.5 keeps the
            // doors open out to 8; a closed lift needs the nearer callRadius.
            someoneNear = ActorNear(opening ? holdRadius : callRadius);
        }
        if (someoneNear)
            holdUntil = Mathf.Max(holdUntil, now + holdSeconds);

        // The call.
        if (!opening && openAt < 0f && someoneNear)
        {
            fast = false;
            openAt = now + callBeat;
        }
        if (openAt >= 0f && now >= openAt)
        {
            openAt = -1f;
            StartOpening();
        }
        // openAt < 0 keeps a pending call from being closed; closing needs holdUntil to pass,
        // which presence or an arrival keeps pushing forward.
        if (opening && openAt < 0f && now > holdUntil)
        {
            opening = false;
            Play(CloseEvent);
        }

        // fast stays set until the next call clears it, so only the open that an arrival started
        // uses fastOpenSeconds.
        float seconds = opening ? (fast ? fastOpenSeconds : openSeconds) : closeSeconds;
        // Rate is 1/seconds per second, floored at 0.05 s so a zero or negative timing cannot
        // divide by zero; a 0.5 s open moves openness by 0.033 per 60 fps frame.
        openness = Mathf.MoveTowards(openness, opening ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, seconds));
        ApplyDoors(openness);
        ApplyBeacons(now);
    }

    private void StartOpening()
    {
        if (opening)
            return;
        opening = true;
        Play(DingEvent);
        Play(OpenEvent);
    }

    private static readonly List<Actor> Actors = new List<Actor>();
    private static float actorsRefreshedAt = -10f;

    private bool ActorNear(float radius)
    {
        // One shared actor list for every lift, rebuilt at most every half second; each lift also
        // scans only every 0.1 s, so an actor who dies or leaves can hold doors for up to about
        // 0.6 s.
        if (Time.time - actorsRefreshedAt > 0.5f)
        {
            actorsRefreshedAt = Time.time;
            Actors.Clear();
            // Only active actors are found; entries destroyed before the next rebuild become null
            // and are skipped below.
            Actors.AddRange(Object.FindObjectsByType<Actor>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        }
        Vector2 here = transform.position;
        Vector2 outside = transform.up;
        foreach (var actor in Actors)
        {
            if (actor == null || !actor.gameObject.activeInHierarchy || actor.actorState == Actor.ActorState.Dead)
                continue;
            var delta = (Vector2)actor.transform.position - here;
            if (delta.sqrMagnitude > radius * radius)
                continue;
            // Actors more than 1.5 units behind the lift do not call it.
            if (Vector2.Dot(delta, outside) < -1.5f)
                continue;
            return true;
        }
        return false;
    }

    private void ApplyDoors(float t)
    {
        // Smoothstep: a slow start and a slow finish.
        float eased = t * t * (3f - 2f * t);
        // Only indices present in all three arrays are moved; extra entries in any one are
        // ignored.
        int pairs = Mathf.Min(leaves.Length, Mathf.Min(leavesClosed.Length, leavesOpen.Length));
        for (int i = 0; i < pairs; i++)
        {
            if (leaves[i] != null)
                leaves[i].localPosition = Vector3.LerpUnclamped(leavesClosed[i], leavesOpen[i], eased);
        }
    }

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private void ApplyBeacons(float now)
    {
        if (glowSlots.Count == 0)
            return;
        // A flash fades back from the traveller's colour; a call or open doors hold the full
        // accent; idle lamps breathe around a lower level.
        Color level;
        if (now < flashUntil)
            level = Color.Lerp(currentAccent, flashColor, (flashUntil - now) / 0.6f);
        else if (opening || openAt >= 0f)
            level = currentAccent;
        else
            level = currentAccent * (0.55f + 0.30f * (0.5f + 0.5f * Mathf.Sin(now * 2.6f)));
        // Alpha is forced back to 1 since scaling the colour also scales alpha.
        level.a = 1f;

        if (block == null)
            block = new MaterialPropertyBlock();
        foreach (var slot in glowSlots)
        {
            if (slot.Key == null)
                continue;
            // Reading the existing block first keeps other per-slot overrides; both colour names
            // are set so URP (_BaseColor) and legacy (_Color) shaders take it.
            slot.Key.GetPropertyBlock(block, slot.Value);
            block.SetColor(BaseColorId, level);
            block.SetColor(ColorId, level);
            slot.Key.SetPropertyBlock(block, slot.Value);
        }
    }

    private void LateUpdate()
    {
        // The symbol faces the camera square-on.
        if (!presenting || symbol == null || !symbol.gameObject.activeSelf)
            return;
        Camera cam = Singleton<Camera3D>.InstanceExists && Singleton<Camera3D>.Instance.gameCamera != null
            ? Singleton<Camera3D>.Instance.gameCamera
            : Camera.main;
        if (cam != null)
            FaceCamera(cam);
    }

    /// <summary>Variant (0..4, <see cref="VariantIds"/>'s order) of this lift: the one whose accent is nearest to its own.</summary>
    public int VariantIndex
    {
        get
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < VariantAccents.Length; i++)
            {
                Color c = VariantAccents[i];
                float d = (c.r - accent.r) * (c.r - accent.r) + (c.g - accent.g) * (c.g - accent.g) +
                          (c.b - accent.b) * (c.b - accent.b);
                // Nearest accent by squared RGB distance; the default accent (1, 0.74, 0.32) lands
                // on variant 1.
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }
    }

    /// <summary>True while the Colorblind-Safe treatment sits on this lift.</summary>
    public bool ColorblindApplied => colorblindKnown && colorblind;

    /// <summary>
    /// The accent the lift currently wears: <see cref="accent"/> normally, this variant's
    /// <see cref="SafeAccents"/> entry while the Colorblind-Safe treatment is on.
    /// </summary>
    public Color CurrentAccent => currentAccent;

    /// <summary>The symbol billboard, or null until the treatment is first switched on.</summary>
    public SpriteRenderer SymbolRenderer => symbol;

    /// <summary>
    /// Switches the lift's own Colorblind-Safe treatment: the variant's <see cref="SafeAccents"/> entry
    /// replaces the accent on the portal's resting colour and the glow slots, and a
    /// Wong-coloured symbol billboard is shown while the treatment is on.
    /// </summary>
    public void ApplyColorblind(bool on)
    {
        // Variant indexes SafeAccents and casts to Symbol, so both must keep the five-entry order
        // of VariantAccents.
        int variant = VariantIndex;
        Color target = on ? SafeAccents[variant] : accent;
        if (portal == null)
            portal = GetComponent<Teleportal>();
        // Without a portal presentation nothing is applied and colorblindKnown stays false, so
        // Update retries every frame.
        if (portal == null || !portal.HasPresentation)
            return;
        portal.SetRestingColor(target);
        currentAccent = target;
        if (glowSlots.Count == 0)
            CollectGlowSlots();
        ApplyBeacons(Time.time);
        // The billboard is built on first use.
        if (on && symbol == null)
            symbol = BuildSymbol((Symbol)variant);
        if (symbol != null)
        {
            symbol.color = SafeAccents[variant];
            symbol.gameObject.SetActive(on);
        }
        colorblind = on;
        colorblindKnown = true;
    }

    /// <summary>
    /// Turns the symbol billboard square-on to the camera (called from LateUpdate).
    /// </summary>
    public void FaceCamera(Camera cam)
    {
        if (symbol != null && cam != null)
            symbol.transform.rotation = cam.transform.rotation;
    }

    private SpriteRenderer BuildSymbol(Symbol shape)
    {
        bool any = false;
        Bounds frame = new Bounds(transform.position, Vector3.zero);
        // Bounds start from the first renderer found, so the lift's own position is used only when
        // it has no renderers; inactive children count too.
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (!any)
            {
                frame = r.bounds;
                any = true;
            }
            else
            {
                frame.Encapsulate(r.bounds);
            }
        }
        var go = new GameObject("ColorblindSymbol") { hideFlags = HideFlags.DontSave };
        var wall = transform.Find("Teleport_Wall_Exit");
        // Uses the exit wall's layer so the symbol renders with the lift's cameras; layer 0
        // otherwise.
        go.layer = wall != null ? wall.gameObject.layer : 0;
        go.transform.SetParent(transform, false);
        // The symbol sits SymbolGap units towards −z from the front of the whole lift's bounds,
        // centred on it in x and y.
        go.transform.position = new Vector3(frame.center.x, frame.center.y, frame.min.z - SymbolGap);
        // Undo the parent's scale so the symbol stands SymbolSize world units across.
        float parentScale = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.x));
        go.transform.localScale = Vector3.one * (SymbolSize / parentScale);
        var sprite = go.AddComponent<SpriteRenderer>();
        sprite.sprite = SymbolSprite(shape);
        sprite.shadowCastingMode = ShadowCastingMode.Off;
        sprite.receiveShadows = false;
        return sprite;
    }

    /// <summary>Cached symbol sprites, one per shape.</summary>
    private static readonly Dictionary<Symbol, Sprite> SymbolSprites = new Dictionary<Symbol, Sprite>();

    public static Sprite SymbolSprite(Symbol shape)
    {
        // A cached sprite destroyed meanwhile compares equal to null and is rebuilt.
        if (SymbolSprites.TryGetValue(shape, out var cached) && cached != null)
            return cached;
        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "ColorblindSymbol_" + shape,
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        tex.SetPixels32(DrawSymbol(shape, size));
        // Builds the mipmaps the trilinear filter needs, then marks the texture non-readable.
        tex.Apply(true, true);
        // pixelsPerUnit equals size, so the sprite is 1 unit across before scaling.
        var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        sprite.name = tex.name;
        sprite.hideFlags = HideFlags.DontSave;
        SymbolSprites[shape] = sprite;
        return sprite;
    }

    public static Color32[] DrawSymbol(Symbol shape, int size)
    {
        Vector2[] polygon = SymbolPolygon(shape);
        var pixels = new Color32[size * size];
        float step = 2f / size;
        var wongBlack = new Color(0.07f, 0.07f, 0.09f, 1f);
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                // Signed distance to the shape: negative inside, antialiased over one pixel.
                float d = SignedDistance(new Vector2((col + 0.5f) * step - 1f, (row + 0.5f) * step - 1f), polygon);
                // A dark rim just inside the edge separates the shape from what lies behind it.
                var fill = Color.Lerp(wongBlack, Color.white, Mathf.Clamp01(0.5f - (d + 0.17f) / step));
                // Alpha ramps from 1 to 0 across one pixel centred on the edge: d = 0 gives 0.5, d
                // = step/2 gives 0.
                fill.a = Mathf.Clamp01(0.5f - d / step);
                pixels[row * size + col] = fill;
            }
        }
        return pixels;
    }

    // Unit shapes (circumradius about 1, pointing up in y).
    private static Vector2[] SymbolPolygon(Symbol shape)
    {
        switch (shape)
        {
            case Symbol.Triangle:
                // Nudged down by 0.14 so the triangle looks centred, since its centroid sits below
                // its bounding box middle.
                return Regular(3, 0.98f, 90f, new Vector2(0f, -0.14f));
            case Symbol.Square:
                // Rotated 45° so sides are axis aligned; radius 1.12 gives a half-width of about
                // 0.79.
                return Regular(4, 1.12f, 45f, Vector2.zero);
            case Symbol.Plus:
            {
                // Arm half-width a and arm length b, giving a 12-vertex cross.
                const float a = 0.34f;
                const float b = 0.94f;
                return new[]
                {
                    new Vector2(-a, -b), new Vector2(a, -b), new Vector2(a, -a), new Vector2(b, -a),
                    new Vector2(b, a), new Vector2(a, a), new Vector2(a, b), new Vector2(-a, b),
                    new Vector2(-a, a), new Vector2(-b, a), new Vector2(-b, -a), new Vector2(-a, -a),
                };
            }
            case Symbol.Star:
            {
                // Outer (r=1) and inner (r=0.46) points alternate every 36 degrees from 90, centred a touch low.
                var p = new Vector2[10];
                for (int i = 0; i < 10; i++)
                {
                    float r = (i % 2 == 0) ? 1f : 0.46f;
                    float a = (90f + i * 36f) * Mathf.Deg2Rad;
                    p[i] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r - 0.05f);
                }
                return p;
            }
            default:
                // A 48-sided polygon stands in for the circle, radius 0.9.
                return Regular(48, 0.9f, 0f, Vector2.zero);
        }
    }

    private static Vector2[] Regular(int n, float radius, float startDegrees, Vector2 offset)
    {
        var p = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float a = (startDegrees + i * 360f / n) * Mathf.Deg2Rad;
            p[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius + offset;
        }
        return p;
    }

    private static float SignedDistance(Vector2 p, Vector2[] poly)
    {
        // Even-odd crossing count decides the sign (every shape here is a simple polygon);
        // the distance is the nearest edge's.
        bool inside = false;
        float best = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var a = poly[j];
            var b = poly[i];
            // Ray cast to +x from p: an edge toggles the sign only when it straddles p.y, so the
            // divisor (a.y - b.y) is never zero here.
            if ((b.y > p.y) != (a.y > p.y) && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x)
                inside = !inside;
            var ab = b - a;
            // ab.sqrMagnitude is floored so a repeated vertex (zero-length edge) cannot divide by
            // zero; t clamps the nearest point onto the segment.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            best = Mathf.Min(best, (p - (a + ab * t)).magnitude);
        }
        return inside ? -best : best;
    }

    private static void DestroySafely(UnityEngine.Object o)
    {
        // Destroy is deferred and only valid in play mode; outside it DestroyImmediate is needed.
        if (Application.isPlaying)
            Object.Destroy(o);
        else
            Object.DestroyImmediate(o);
    }

    private void Play(string eventName)
    {
        // With no AudioManager the lift moves silently.
        if (Singleton<AudioManager>.InstanceExists)
            Singleton<AudioManager>.Instance.PlayOneShotAt(eventName, transform.position);
    }
}
