using UnityEngine;

/// <summary>
/// Personnalité du mouvement, dérivée du génome : décale l'animation de veille, règle la
/// respiration du poitrail, raidit/mollit les ressorts et l'élasticité.
/// </summary>
public class CreatureAnimPersonality : MonoBehaviour
{
    static readonly int IdleOffsetParam = Animator.StringToHash("IdleOffset");

    public Animator animator;
    public Transform breathBone;              // poitrail
    public CreatureSpringChain[] springs;     // réglés à l'authoring
    public CreatureSquashStretch squash;

    float breathPeriod = 3f, breathAmplitude = 0.015f, breathPhase = 0f;
    Vector3 breathBaseScale;
    bool applied;

    /// <summary>
    /// Multiplies authored spring and squash values, so a second call compounds them. Call it once,
    /// with the bone at its rest scale.
    /// </summary>
    public void Apply(CreatureGenome genome)
    {
        // Values are drawn in a fixed order from a seeded generator. Reordering the r.Range calls
        // changes every creature's values.
        var r = new SplitMix64(genome.seed).Fork(4);
        // Example: bulk 128 gives about 0.5, so a period of about 3.35 s times 0.9–1.1.
        float bulk = genome.bulk / 255f;

        // La veille démarre à un point différent pour chaque créature.
        if (animator != null)
        {
            animator.SetFloat(IdleOffsetParam, r.Range(0f, 1f));
        }

        // Poids lourd = respiration lente et ample ; poids plume = souffle rapide et court.
        breathPeriod = Mathf.Lerp(2.2f, 4.5f, bulk) * r.Range(0.9f, 1.1f);
        breathAmplitude = Mathf.Lerp(0.010f, 0.022f, bulk);
        breathPhase = r.Range(0f, Mathf.PI * 2f);

        // Ressorts : poids plume = raides ; poids lourd = mous, amortis et lestés.
        if (springs != null)
        {
            for (int i = 0; i < springs.Length; i++)
            {
                if (springs[i] == null) { continue; }
                springs[i].stiffness *= Mathf.Lerp(1.25f, 0.75f, bulk) * r.Range(0.85f, 1.15f);
                springs[i].damping *= Mathf.Lerp(0.9f, 1.3f, bulk);
                springs[i].gravity = Mathf.Lerp(0.05f, 0.45f, bulk);
            }
        }
        if (squash != null)
        {
            squash.amount *= Mathf.Lerp(1.2f, 0.7f, bulk);
        }

        if (breathBone != null)
        {
            breathBaseScale = breathBone.localScale;
        }

        applied = true;
    }

    void LateUpdate()
    {
        // Échelle du poitrail au lieu d'un décalage absolu.
        if (!applied || breathBone == null) { return; }
        // Example: amplitude 0.015 scales x and z between 0.985 and 1.015. y is left unchanged.
        float s = 1f + Mathf.Sin(Time.time * (Mathf.PI * 2f / breathPeriod) + breathPhase) * breathAmplitude;
        breathBone.localScale = new Vector3(breathBaseScale.x * s, breathBaseScale.y, breathBaseScale.z * s);
    }
}
