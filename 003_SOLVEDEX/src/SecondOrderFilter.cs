using UnityEngine;

/// <summary>
/// Filtre du second ordre : transforme un signal de cible x(t)
/// en y(t) selon f (fréquence propre, Hz) / zeta (amortissement) / r (anticipation de la pente de
/// la cible). Discrétisation par coefficients constants assortie d'une borne de stabilité
/// sur k2 pour rester stable quel que soit dt (framerate irrégulier). Filtres par valeur (structs,
/// état local, jamais de state global).
/// </summary>
public struct SecondOrderFilter
{
    private float k1, k2, k3;
    private float y, yd, xp;
    private bool primed;

    public float Value => y;

    public void Configure(float f, float zeta, float r)
    {
        // Flooring the frequency at 0.01 Hz keeps a zero or negative value from causing division
        // by zero in the coefficients below.
        f = Mathf.Max(0.01f, f);
        float w = 2f * Mathf.PI * f;
        // Example: f 2 Hz, zeta 1, r 0 gives w ≈ 12.57, k1 ≈ 0.159, k2 ≈ 0.0063, k3 0.
        k1 = zeta / (Mathf.PI * f);
        k2 = 1f / (w * w);
        k3 = r * zeta / w;
    }

    public void Reset(float value)
    {
        y = value;
        yd = 0f;
        xp = value;
        primed = true;
    }

    /// <summary>Impulsion de cible (ex. coup reçu) : vitesse ajoutée, la position continue suit.</summary>
    public void Kick(float velocity) => yd += velocity;

    public float Step(float dt, float x)
    {
        // The first sample snaps the output onto the input with zero velocity, so a filter starts
        // without a jump from zero.
        if (!primed) { Reset(x); return y; }
        if (dt <= 0f) return y;
        // Target velocity uses finite differences of successive inputs; it feeds the r
        // anticipation term through k3.
        float xd = (x - xp) / dt;
        xp = x;
        // Raising k2 to at least these dt-based bounds keeps the explicit step from diverging on
        // long frames. At dt 0.1 with the example k1 this gives about 0.016, overriding k2 0.0063.
        float k2Safe = Mathf.Max(k2, Mathf.Max((dt * dt) * 0.5f + dt * k1 * 0.5f, dt * k1));
        y += dt * yd;
        yd += dt * (x + k3 * xd - y - k1 * yd) / k2Safe;
        return y;
    }
}

/// <summary>Même filtre appliqué à un Vector3 (composante par composante).</summary>
public struct SecondOrderFilterV3
{
    private float k1, k2, k3;
    private Vector3 y, yd, xp;
    private bool primed;

    public Vector3 Value => y;

    public void Configure(float f, float zeta, float r)
    {
        f = Mathf.Max(0.01f, f);
        float w = 2f * Mathf.PI * f;
        k1 = zeta / (Mathf.PI * f);
        k2 = 1f / (w * w);
        k3 = r * zeta / w;
    }

    public void Reset(Vector3 value)
    {
        y = value;
        yd = Vector3.zero;
        xp = value;
        primed = true;
    }

    public void Kick(Vector3 velocity) => yd += velocity;

    public Vector3 Step(float dt, Vector3 x)
    {
        // Same priming and stability rules as the scalar filter, applied per component with one
        // shared k2Safe.
        if (!primed) { Reset(x); return y; }
        if (dt <= 0f) return y;
        Vector3 xd = (x - xp) / dt;
        xp = x;
        float k2Safe = Mathf.Max(k2, Mathf.Max((dt * dt) * 0.5f + dt * k1 * 0.5f, dt * k1));
        y += dt * yd;
        yd += dt * (x + k3 * xd - y - k1 * yd) / k2Safe;
        return y;
    }
}
