using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CPU-side signed-distance field for a chassis: tapered capsule primitives
/// blended with a polynomial smooth-min. The composite zero set is the
/// creature's body surface.
///
/// Pure static math, no Unity object state.
/// </summary>
public static class CreatureSdf
{
    /// <summary>One tapered capsule: a line segment with radii at both ends.</summary>
    public struct Prim
    {
        public Vector3 a, b;
        public float ra, rb;
        public Color32 color;
        // Upper bound on the blend distance used when this prim is merged
        // into the composite (a small cap keeps it from blending).
        public float blendCap;

        public static Prim Sphere(Vector3 center, float radius, Color32 color, float blendCap)
        {
            return new Prim { a = center, b = center, ra = radius, rb = radius, color = color, blendCap = blendCap };
        }

        public static Prim Cone(Vector3 a, Vector3 b, float ra, float rb, Color32 color, float blendCap)
        {
            return new Prim { a = a, b = b, ra = ra, rb = rb, color = color, blendCap = blendCap };
        }
    }

    /// <summary>Distance from p to one capsule (segment + tapered radius).</summary>
    public static float PrimDistance(in Prim prim, Vector3 p)
    {
        Vector3 ba = prim.b - prim.a;
        float lenSq = Vector3.Dot(ba, ba);
        // Projection parameter along the segment, clamped to [0,1] so the closest point stays on
        // it; a zero-length segment (sphere) uses h = 0 and radius ra.
        float h = lenSq > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - prim.a, ba) / lenSq) : 0f;
        Vector3 closest = prim.a + ba * h;
        // Radius tapers linearly with the same parameter, e.g. ra 0.2, rb 0.1 at h 0.5 gives 0.15.
        float radius = Mathf.Lerp(prim.ra, prim.rb, h);
        return (p - closest).magnitude - radius;
    }

    /// <summary>
    /// Composite SDF over all prims: prim 0 is the base, each subsequent prim
    /// is smooth-min blended in. k is the blend distance in chassis units;
    /// per-prim blendCap can tighten it.
    /// </summary>
    public static float Eval(List<Prim> prims, Vector3 p, float k)
    {
        // Empty list reads as infinitely far outside, so callers treat every point as outside.
        if (prims.Count == 0)
        {
            return float.MaxValue;
        }
        float d = PrimDistance(prims[0], p);
        for (int i = 1; i < prims.Count; i++)
        {
            float dj = PrimDistance(prims[i], p);
            // Effective blend width is the smaller of k and the prim's cap, floored at 0.0001 so
            // the division below never hits zero.
            float kj = Mathf.Max(0.0001f, Mathf.Min(k, prims[i].blendCap));
            // h is 0.5 where both distances match and saturates to 0 or 1 once they differ by kj
            // or more, so blending only happens near the seam.
            float h = Mathf.Clamp01(0.5f + 0.5f * (d - dj) / kj);
            // The subtracted term peaks at kj/4 when h = 0.5, pulling the surface outward into a
            // fillet; e.g. kj 0.1, d = dj = 0.3 gives 0.275.
            d = Mathf.Lerp(d, dj, h) - kj * h * (1f - h);
        }
        return d;
    }

    /// <summary>Central-difference gradient of the composite SDF, normalized (up when degenerate).</summary>
    public static Vector3 Gradient(List<Prim> prims, Vector3 p, float k, float eps)
    {
        // Each axis costs two full composite evaluations, six per gradient; the missing 1/(2*eps)
        // factor is irrelevant because the result is normalized.
        float gx = Eval(prims, p + new Vector3(eps, 0f, 0f), k) - Eval(prims, p - new Vector3(eps, 0f, 0f), k);
        float gy = Eval(prims, p + new Vector3(0f, eps, 0f), k) - Eval(prims, p - new Vector3(0f, eps, 0f), k);
        float gz = Eval(prims, p + new Vector3(0f, 0f, eps), k) - Eval(prims, p - new Vector3(0f, 0f, eps), k);
        Vector3 g = new Vector3(gx, gy, gz);
        // A near-zero gradient (flat field or cancelling prims) falls back to up instead of
        // producing NaN from normalizing.
        return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.up;
    }

    /// <summary>
    /// Collects the indices of prims whose distance to p lies within the
    /// nearest prim's distance plus 1.5 * k plus margin.
    /// </summary>
    public static void CollectActive(List<Prim> prims, Vector3 p, float k, float margin, List<int> result)
    {
        result.Clear();
        float nearest = float.MaxValue;
        for (int i = 0; i < prims.Count; i++)
        {
            float d = PrimDistance(prims[i], p);
            if (d < nearest)
            {
                nearest = d;
            }
        }
        // Prims past this limit contribute almost nothing to the smooth-min at p, so evaluating
        // only the subset approximates the full composite. With nearest 0.1, k 0.04, margin 0.02
        // the limit is 0.18.
        float limit = nearest + 1.5f * k + margin;
        for (int i = 0; i < prims.Count; i++)
        {
            if (PrimDistance(prims[i], p) <= limit)
            {
                result.Add(i);
            }
        }
    }

    /// <summary>
    /// Same blend as Eval but over the listed indices, in list order; the first listed index acts
    /// as the base, so order matters.
    /// </summary>
    public static float EvalSubset(List<Prim> prims, List<int> subset, Vector3 p, float k)
    {
        if (subset.Count == 0)
        {
            return float.MaxValue;
        }
        // Indices must be valid positions in prims; they are not checked.
        float d = PrimDistance(prims[subset[0]], p);
        for (int i = 1; i < subset.Count; i++)
        {
            Prim prim = prims[subset[i]];
            float dj = PrimDistance(prim, p);
            float kj = Mathf.Max(0.0001f, Mathf.Min(k, prim.blendCap));
            float h = Mathf.Clamp01(0.5f + 0.5f * (d - dj) / kj);
            d = Mathf.Lerp(d, dj, h) - kj * h * (1f - h);
        }
        return d;
    }

    public static Vector3 GradientSubset(List<Prim> prims, List<int> subset, Vector3 p, float k, float eps)
    {
        float gx = EvalSubset(prims, subset, p + new Vector3(eps, 0f, 0f), k) - EvalSubset(prims, subset, p - new Vector3(eps, 0f, 0f), k);
        float gy = EvalSubset(prims, subset, p + new Vector3(0f, eps, 0f), k) - EvalSubset(prims, subset, p - new Vector3(0f, eps, 0f), k);
        float gz = EvalSubset(prims, subset, p + new Vector3(0f, 0f, eps), k) - EvalSubset(prims, subset, p - new Vector3(0f, 0f, eps), k);
        Vector3 g = new Vector3(gx, gy, gz);
        return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.up;
    }

    /// <summary>
    /// Projects vertices [start, start + count) onto the zero set of the
    /// composite SDF with a few damped steps along the SDF gradient, sets
    /// their normals to the gradient and their colors to the distance-weighted
    /// prim colors. Vertices deeper inside than collapseDepth are collapsed
    /// onto the first prim's anchor.
    /// </summary>
    public static void BakeBlendShell(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors,
        int start, int count, List<Prim> prims, float k, float collapseDepth)
    {
        if (prims == null || prims.Count == 0)
        {
            return;
        }
        // Finite-difference step in chassis units for both the Newton steps and the final normal.
        float eps = 0.004f;
        Vector3 blobAnchor = prims[0].a;
        for (int i = start; i < start + count; i++)
        {
            Vector3 v = verts[i];
            // Vertices deep inside the composite are internal, not surface.
            if (Eval(prims, v, k) < -collapseDepth)
            {
                // Collapse to the first prim's anchor.
                verts[i] = blobAnchor;
                normals[i] = Vector3.up;
                continue;
            }
            // At most four steps; vertices that do not converge keep wherever the last step left
            // them.
            for (int iter = 0; iter < 4; iter++)
            {
                // Damped Newton step along the SDF gradient.
                float d0 = Eval(prims, v, k);
                // Within 0.0015 of the surface counts as converged.
                if (Mathf.Abs(d0) < 0.0015f)
                {
                    break;
                }
                Vector3 g = Gradient(prims, v, k, eps);
                // Step is scaled by 0.85 because the blended field is not an exact distance, so a
                // full step can overshoot the surface.
                v = v - g * (d0 * 0.85f);
            }
            verts[i] = v;
            // Surface normal = SDF gradient.
            Vector3 ng = Gradient(prims, v, k, eps);
            normals[i] = ng;
            // Color is blended at the projected position, not the original one.
            colors[i] = BlendColor(prims, v, colors[i]);
        }
    }

    /// <summary>Distance-weighted prim color at p over all prims.</summary>
    public static Color32 BlendColorPublic(List<Prim> prims, Vector3 p, Color32 fallback)
    {
        return BlendColor(prims, p, fallback);
    }

    public static Color32 BlendColorSubset(List<Prim> prims, List<int> subset, Vector3 p, Color32 fallback)
    {
        float sw = 0f, sr = 0f, sg = 0f, sb = 0f, sa = 0f;
        for (int s = 0; s < subset.Count; s++)
        {
            Prim prim = prims[subset[s]];
            float dist = Mathf.Max(0f, PrimDistance(prim, p));
            // Inverse-square weight: a prim touching p gets 1250, one at distance 0.1 about 5.3,
            // so the nearest surface dominates. Negative distances are clamped to 0 so interior
            // prims do not get extra weight.
            float w = 1f / (0.0008f + dist * dist * 18f);
            sw += w;
            sr += prim.color.r * w;
            sg += prim.color.g * w;
            sb += prim.color.b * w;
            sa += prim.color.a * w;
        }
        // Only reached with an empty subset, since each weight is positive.
        if (sw <= 0f)
        {
            return fallback;
        }
        // The source alpha is blended like the other channels.
        return new Color32((byte)Mathf.Clamp(sr / sw, 0f, 255f), (byte)Mathf.Clamp(sg / sw, 0f, 255f),
            (byte)Mathf.Clamp(sb / sw, 0f, 255f), (byte)Mathf.Clamp(sa / sw, 0f, 255f));
    }

    private static Color32 BlendColor(List<Prim> prims, Vector3 p, Color32 fallback)
    {
        float sw = 0f, sr = 0f, sg = 0f, sb = 0f, sa = 0f;
        for (int i = 0; i < prims.Count; i++)
        {
            float dist = Mathf.Max(0f, PrimDistance(prims[i], p));
            // Soft spatial weight so the nearest shape dominates.
            float w = 1f / (0.0008f + dist * dist * 18f);
            sw += w;
            sr += prims[i].color.r * w;
            sg += prims[i].color.g * w;
            sb += prims[i].color.b * w;
            sa += prims[i].color.a * w;
        }
        if (sw <= 0f)
        {
            return fallback;
        }
        return new Color32((byte)Mathf.Clamp(sr / sw, 0f, 255f), (byte)Mathf.Clamp(sg / sw, 0f, 255f),
            (byte)Mathf.Clamp(sb / sw, 0f, 255f), (byte)Mathf.Clamp(sa / sw, 0f, 255f));
    }
}
