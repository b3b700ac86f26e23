using System.Collections.Generic;
using UnityEngine;

// Micro-détail procédural du mesh de créature : bosses de peau (écailles,
// fourrure, roche, grain) tirées d'un bruit déterministe dépendant de la graine,
// et occlusion ambiante échantillonnée sur le champ SDF. Visuel uniquement.
internal static class CreatureSurfaceDetail
{
    /// <summary>
    /// Applique un champ de bosses lisses (écailles/fourrure/roche/grain) sur les
    /// sommets [start, start+count) : déplacement le long de la normale, normale
    /// perturbée et teinte locale. Le visage autour de faceCenter est épargné.
    /// </summary>
    public static void ApplySkinBumps(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors,
        int start, int count, CreatureSkinDetail style, float strength, float bodyRadius, ulong seed,
        Vector3 collapsePoint, Vector3 faceCenter, float headRadius)
    {
        if (style == CreatureSkinDetail.None || strength <= 0f || count <= 0)
        {
            return;
        }

        // Folding the high 32 bits into the low keeps the whole seed in play, and OR 1 makes the
        // hash odd, so it is never zero.
        uint seedHash = (uint)(seed ^ (seed >> 32)) | 1u;

        float wavelength;
        float heightAmp;
        float tintAmp;
        switch (style)
        {
            case CreatureSkinDetail.Scales:
                wavelength = bodyRadius * 0.45f;
                heightAmp = bodyRadius * 0.032f * strength;
                tintAmp = 0.030f * strength;
                break;
            case CreatureSkinDetail.Fur:
                wavelength = bodyRadius * 0.16f;
                heightAmp = bodyRadius * 0.016f * strength;
                tintAmp = 0.050f * strength;
                break;
            case CreatureSkinDetail.Rocky:
                wavelength = bodyRadius * 0.55f;
                heightAmp = bodyRadius * 0.05f * strength;
                tintAmp = 0.070f * strength;
                break;
            default: // Grain
                wavelength = bodyRadius * 0.85f;
                heightAmp = bodyRadius * 0.04f * strength;
                tintAmp = 0.025f * strength;
                break;
        }

        // The 0.005 floor keeps freq finite when bodyRadius is zero or tiny; a zero wavelength
        // gives freq 200.
        float freq = 1f / Mathf.Max(wavelength, 0.005f);
        float taper = wavelength * 0.30f; // pas d'échantillonnage tangent du gradient
        // Sur le visage le relief est amorti : nul près du centre du visage,
        // pleinement visible au-delà de ~1.15 rayon de tête.
        float faceFadeNear = headRadius * 0.55f;
        float faceFadeFar = headRadius * 1.15f;
        for (int k = start; k < start + count; k++)
        {
            Vector3 p = verts[k];
            // Exact equality, so only vertices placed precisely on collapsePoint are skipped.
            if (p == collapsePoint)
            {
                continue; // point d'effondrement : laissé intact
            }

            // InverseLerp clamps to 0..1. With headRadius 1 the fade runs from 0.55 to 1.15, so a
            // vertex at distance 0.85 gets mask 0.5.
            float faceMask = Mathf.InverseLerp(faceFadeNear, faceFadeFar, (p - faceCenter).magnitude);
            if (faceMask <= 0.001f)
            {
                continue; // visage : zéro bosse, zéro teinte
            }

            Vector3 n = normals[k];
            // The reference axis switches near vertical so the cross product never runs parallel
            // to the normal.
            Vector3 refV = Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward;
            Vector3 t = Vector3.Cross(n, refV).normalized;
            Vector3 bt = Vector3.Cross(n, t);

            float H = HeightAt(p, style, freq, seedHash);
            float Ht = HeightAt(p + t * taper, style, freq, seedHash);
            float Hb = HeightAt(p + bt * taper, style, freq, seedHash);

            float h = heightAmp * faceMask;
            // H in 0..1 maps to -1..1, so H = 0.5 leaves the vertex in place. Scales with
            // bodyRadius 1 and strength 1 moves vertices at most ±0.032.
            verts[k] = p + n * ((H - 0.5f) * 2f * h);

            // Bump mapping : gradient du champ de hauteur dans le plan tangent →
            // normale perturbée (les bosses captent la lumière).
            Vector3 grad = (t * (Ht - H) + bt * (Hb - H)) * (heightAmp / taper) * faceMask;
            // Subtracting the finite-difference slope tilts the normal away from uphill; taper is
            // the sampling offset, so heightAmp / taper scales it to a slope.
            normals[k] = (n - grad).normalized;

            // Tinte DÉLIBÉRÉMENT locale (contraste creux↔crête, PAS une moyenne du
            // bruit) : une moyenne ≈ constante serait visuellement nulle.
            float tint = 1f + (H - 0.5f) * 2f * tintAmp * faceMask;
            Color32 baseC = colors[k];
            // Only RGB is tinted; alpha is kept.
            colors[k] = new Color32(ScaleByte(baseC.r, tint), ScaleByte(baseC.g, tint), ScaleByte(baseC.b, tint), baseC.a);
        }
    }

    private static byte ScaleByte(byte v, float s)
    {
        // The clamp stops byte wrap-around, e.g. 250 × 1.06 = 265 becomes 255.
        return (byte)Mathf.Clamp(Mathf.RoundToInt(v * s), 0, 255);
    }

    /// <summary>
    /// Hauteur de bosse 0..1 au point p selon le style et la fréquence.
    /// Changer la graine ⇒ redessiner les écailles/fourrure/roche.
    /// </summary>
    private static float HeightAt(Vector3 p, CreatureSkinDetail style, float freq, uint seed)
    {
        switch (style)
        {
            case CreatureSkinDetail.Scales:
                // Worley F1 inversé : plaques bombées centrées sur les germes.
                float wy = Mathf.Clamp01(1f - WorleyF1(p * freq, seed));
                // Squaring keeps the plate centres high and widens the low seams; wy 0.5 gives
                // 0.25.
                return wy * wy;
            case CreatureSkinDetail.Fur:
                // Basse fréquence + couche haute fréquence plus fine.
                float lowF = ValueNoise(p * freq, seed);
                // XOR-ing the seed keeps the fine layer from repeating the coarse one. The weights
                // sum to 1, so the result stays in 0..1.
                float air = ValueNoise(p * (freq * 2.3f), seed ^ 0x9E3779B9u);
                return lowF * 0.65f + air * 0.35f;
            case CreatureSkinDetail.Rocky:
                // Masses grossières + pores en couche haute fréquence.
                float rough = ValueNoise(p * freq, seed);
                float pores = ValueNoise(p * (freq * 2.1f), seed ^ 0x85EBCA6Bu);
                return rough * 0.6f + pores * 0.4f;
            default: // Grain
                return ValueNoise(p * freq, seed);
        }
    }

    /// <summary>
    /// Occlusion ambiante baked via 3 échantillons le long de la normale sur le
    /// champ CreatureSdf.Eval. Jamais sous 0.45, pas de creux noirs.
    /// </summary>
    public static void BakeAmbientOcclusion(List<Vector3> verts, List<Vector3> normals,
        List<CreatureSdf.Prim> prims, float k, float bodyRadius,
        float[] ao, int count, Vector3 collapsePoint)
    {
        // Samples sit at 0.09, 0.18 and 0.27 body radii along the normal.
        float rayStep = bodyRadius * 0.09f;

        for (int vi = 0; vi < count; vi++)
        {
            Vector3 p = verts[vi];
            if (p == collapsePoint)
            {
                ao[vi] = 1f; // pas d'occlusion au point d'effondrement
                continue;
            }

            Vector3 n = normals[vi];
            float d0 = CreatureSdf.Eval(prims, p, k);

            float acc = 0f; // poids × bloqué (1 = vertex au fond d'un creux)
            float wsum = 0f;
            for (int s = 1; s <= 3; s++)
            {
                float dist = rayStep * s;
                Vector3 op = p + n * dist;
                // Open space raises the field by about dist, which gives a ratio of 1 (unblocked);
                // nearby geometry keeps it lower.
                float distToSurf = Mathf.Clamp01((CreatureSdf.Eval(prims, op, k) - d0) / dist);
                float wgt = 1f / s; // échantillon proche plus influent
                acc += wgt * (1f - distToSurf);
                wsum += wgt;
            }

            // The weights 1, 1/2 and 1/3 sum to about 1.83. A fully blocked vertex gets shade
            // 0.45.
            float shade = 1f - 0.55f * (acc / wsum); // près ≈ 0.45 (plafond sombre), libre = 1
            shade = Mathf.Clamp01(shade);
            shade = shade * shade * (3f - 2f * shade); // smoothstep
            // Through smoothstep and this lerp, shade 0.45 becomes about 0.68, the darkest output.
            ao[vi] = Mathf.Lerp(0.45f, 1f, shade);     // jamais de noir dans le corps
        }
    }

    // ===== primitives =====

    private static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352d;
        x ^= x >> 15;
        x *= 0x846ca68b;
        x ^= x >> 16;
        return x;
    }

    /// <summary>Hash déterministe (x,y,z)+seed→u32 — pas Random (risque de
    /// perturber l'hash RNG-simulation déterministe).</summary>
    private static uint Hash3(int x, int y, int z, uint seed)
    {
        // Nesting the hashes mixes each axis in turn, so swapping coordinates changes the result.
        return Hash(Hash(Hash(seed ^ (uint)x) ^ (uint)y) ^ (uint)z);
    }

    /// <summary>
    /// Multiplying by 2^-32 maps the 32-bit hash into 0..1.
    /// </summary>
    private const float R = 1f / 0x100000000L; // unit 2^-32, inlinable

    private static float Hash01(int x, int y, int z, uint seed)
    {
        return (float)Hash3(x, y, z, seed) * R;
    }

    private static float ValueNoise(Vector3 p, uint seed)
    {
        int ix = Mathf.FloorToInt(p.x);
        int iy = Mathf.FloorToInt(p.y);
        int iz = Mathf.FloorToInt(p.z);
        // The smoothstep fade removes visible creases at cell borders.
        float fx = Smooth(p.x - ix);
        float fy = Smooth(p.y - iy);
        float fz = Smooth(p.z - iz);

        float n000 = Hash01(ix, iy, iz, seed);
        float n100 = Hash01(ix + 1, iy, iz, seed);
        float n010 = Hash01(ix, iy + 1, iz, seed);
        float n110 = Hash01(ix + 1, iy + 1, iz, seed);
        float n001 = Hash01(ix, iy, iz + 1, seed);
        float n101 = Hash01(ix + 1, iy, iz + 1, seed);
        float n011 = Hash01(ix, iy + 1, iz + 1, seed);
        float n111 = Hash01(ix + 1, iy + 1, iz + 1, seed);

        float nx00 = Mathf.Lerp(n000, n100, fx);
        float nx10 = Mathf.Lerp(n010, n110, fx);
        float nx01 = Mathf.Lerp(n001, n101, fx);
        float nx11 = Mathf.Lerp(n011, n111, fx);
        return Mathf.Lerp(Mathf.Lerp(nx00, nx10, fy), Mathf.Lerp(nx01, nx11, fy), fz);
    }

    private static float Smooth(float t)
    {
        return t * t * (3f - 2f * t);
    }

    private static float WorleyF1(Vector3 p, uint seed)
    {
        int ix = Mathf.FloorToInt(p.x);
        int iy = Mathf.FloorToInt(p.y);
        int iz = Mathf.FloorToInt(p.z);
        float best = float.MaxValue;
        // Each cell holds one feature point, so the nearest one lies among the 27 cells around p.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int cx = ix + dx;
                    int cy = iy + dy;
                    int cz = iz + dz;
                    uint h = Hash3(cx, cy, cz, seed);
                    // Ten hash bits per axis place the feature point in 1024 steps across its
                    // cell.
                    float px = cx + ((h & 1023u) * (1f / 1023f));
                    float py = cy + (((h >> 10) & 1023u) * (1f / 1023f));
                    float pz = cz + (((h >> 20) & 1023u) * (1f / 1023f));
                    float dD = (new Vector3(px, py, pz) - p).sqrMagnitude;
                    if (dD < best)
                    {
                        best = dD;
                    }
                }
            }
        }
        // The clamp keeps 1 - F1 in 0..1 for Scales.
        return Mathf.Clamp01(Mathf.Sqrt(best));
    }
}
