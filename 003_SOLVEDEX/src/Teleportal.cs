using DG.Tweening;
using UnityEngine;

/// <summary>
/// Gate linked to an exit gate. Flash paints a colour on the wall and ground glow, which eases back
/// to rest over flashDuration seconds.
/// </summary>
public class Teleportal : MonoBehaviour
{
    public Teleportal exit;

    [HideInInspector] public float thickness;

    static float flashDuration = 0.5f;
    Vector2 flashScrollSpeed = new Vector2(-0.5f, 0f);
    Color flashColor, glowColor;
    public Color initColor;
    Color initGlowColor;
    public event System.Action<Teleportal, Color> Flashed;

    float flashTime;

    Renderer rend, glowRend;

    public bool isSafeForAIs = true;

    ScrollingUV scrollingUV;
    Vector2 initScrollSpeed;
    // Start is called before the first frame update
    void Start()
    {
        BoxCollider2D teleportwall = GetComponent<BoxCollider2D>();
        // Half the box height plus its y offset. For example, size.y 1 and offset.y 0.2 give 0.7.
        thickness = teleportwall.size.y * 0.5f + teleportwall.offset.y;

        rend = transform.Find("Teleport_Wall_Exit").GetComponent<Renderer>();
        glowRend = rend.transform.Find("GroundGlow").GetComponent<Renderer>();
        initColor = rend.material.GetColor("_Color");
        initGlowColor = glowRend.material.GetColor("_Color");

        scrollingUV = this.transform.GetComponentInChildren<ScrollingUV>();
        initScrollSpeed = scrollingUV.scrollSpeed;
    }

    // Update is called once per frame
    void Update()
    {
        // flashTime counts down from flashDuration, so the blend runs from 1 to 0. Colours ease
        // from the flash back to rest while the scroll speed returns to initScrollSpeed.
        if (flashTime > 0)
        {
            flashTime -= Time.deltaTime;
            rend.material.SetColor("_Color",
                                   Color.Lerp(initColor, flashColor, Easing.EaseOut(flashTime / flashDuration)));
            glowRend.material.SetColor("_Color",
                                   Color.Lerp(initGlowColor, glowColor, Easing.EaseOut(flashTime / flashDuration)));

            scrollingUV.scrollSpeed = Vector2.Lerp(initScrollSpeed, flashScrollSpeed, Easing.EaseOut(flashTime / flashDuration));
        }
    }

    /// <summary>
    /// True when the gate carries the presentation needed for a visual recolour
    /// (both the main wall face and the ground glow resolved at Start).
    /// </summary>
    public bool HasPresentation { get { return rend != null && glowRend != null; } }

    /// <summary>
    /// Re-bases the resting colour to <paramref name="color"/>. Rewrites both
    /// <c>_Color</c> renderers and the captured <c>init*</c> colours so the idle
    /// state holds too. The existing <see cref="Flash"/> path then eases the flash
    /// colour back down onto this new base. No-op on a gate without the
    /// presentation renderers.
    /// </summary>
    public void SetRestingColor(Color color)
    {
        if (!HasPresentation)
            return;

        // Alpha comes from the captured colours, so only the hue changes.
        initColor = new Color(color.r, color.g, color.b, initColor.a);
        initGlowColor = new Color(color.r, color.g, color.b, initGlowColor.a);

        // Idle right now: repaint immediately instead of waiting for the next
        // flash to ease back onto the new base.
        if (flashTime <= 0f)
        {
            rend.material.SetColor("_Color", initColor);
            glowRend.material.SetColor("_Color", initGlowColor);
        }
    }

    public void Flash(Color inputColor)
    {
        flashTime = flashDuration;
        flashColor = inputColor;
        glowColor = new Color(inputColor.r, inputColor.g, inputColor.b, initGlowColor.a);
        // Listeners receive the raw input colour.
        Flashed?.Invoke(this, inputColor);
    }
}
