using UnityEngine;

/// <summary>
/// Squash & stretch de vélocité pour les critters vivants, appliqué au wrapper
/// visuel. Purement visuel (§9.2) : lit le déplacement XY de la transform propre de ce GameObject
/// entre deux frames. Stretch le long de l'axe Y local de <see cref="visualRoot"/>, squash
/// perpendiculairement — volume constant. <see cref="Pulse"/> ajoute des mini-impulsions de
/// déformation qui s'estompent d'elles-mêmes.
/// </summary>
public class CreatureSquashStretch : MonoBehaviour
{
    [Tooltip("Intensité max de la déformation (0.1 = ±10 %)")]
    public float amount = 0.09f;
    [Tooltip("Vitesse de réponse du ressort de scale")]
    public float responsiveness = 14f;
    [Tooltip("Vitesse (unités/s) à laquelle l'étirement de course est max")]
    public float speedForFullStretch = 16f;
    public Transform visualRoot;

    private Vector3 baseScale;
    private Vector3 lastPos;
    private float smoothedSpeed;
    private float pulse; // -1.5..1.5 : squash (+) / stretch (-) signé de mini-impulsions
    private bool initialized;

    private void OnEnable()
    {
        // With no wrapper assigned, the scale is applied to this object itself, and the scale at
        // enable time becomes the rest scale.
        if (visualRoot == null) visualRoot = transform;
        baseScale = visualRoot.localScale;
        lastPos = transform.position;
        initialized = true;
    }

    private void OnDisable()
    {
        // Restores the rest scale so a disabled creature is not left frozen mid-squash.
        if (initialized && visualRoot != null) visualRoot.localScale = baseScale;
    }

    /// <summary>Impulsion d'impact/frappe (jouée une fois au déclenchement, cumulée avec la course).</summary>
    public void Pulse(float strength) => pulse = Mathf.Clamp(pulse + strength, -1.5f, 1.5f);

    private void LateUpdate()
    {
        if (!initialized) return;
        float dt = Mathf.Min(Time.deltaTime, (1f / 30f));
        if (dt <= 0f) return;

        Vector3 pos = transform.position;
        // Only XY movement counts; travel along Z never stretches the sprite.
        Vector2 velocity = new(pos.x - lastPos.x, pos.y - lastPos.y);
        lastPos = pos;
        float speed = velocity.magnitude / dt;
        smoothedSpeed = Mathf.Lerp(smoothedSpeed, speed, 1f - Mathf.Exp(-responsiveness * dt));

        // At 8 units/s with the defaults, stretch is 0.5 × 0.09 = 0.045, so the along axis reaches
        // 1.045.
        float stretch = Mathf.Clamp01(smoothedSpeed / speedForFullStretch) * amount;
        pulse = Mathf.Lerp(pulse, 0f, 1f - Mathf.Exp(-6f * dt));
        // A positive pulse shortens the along axis (squash) and a negative one lengthens it; at
        // the 1.5 cap with amount 0.09 that is ±0.27.
        float pulseStretch = pulse * amount * 2f;
        float along = 1f + stretch - pulseStretch;
        // Scaling across by 1/sqrt(along) keeps along × across² at 1, which preserves volume. The
        // 0.5 floor caps the widening at about 1.41 when a strong squash drives along very low.
        float across = 1f / Mathf.Sqrt(Mathf.Max(0.5f, along));
        visualRoot.localScale = new Vector3(
            baseScale.x * across,
            baseScale.y * along,
            baseScale.z * across);
    }
}
