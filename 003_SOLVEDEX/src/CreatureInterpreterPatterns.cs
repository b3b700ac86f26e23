/*
 * Recolours the creature's vertex colours in `ctx.colors` by blending each pattern in
 * `ctx.patterns` on top of the result of the patterns before it. `Apply` resolves each pattern's
 * colour and sends it to one per-kind routine. Each routine computes a 0–1 coverage per vertex
 * from geometry held in the context (vertices, normals, face frame, primitives, eye placements,
 * sock targets). `BlendVertex` then mixes the colour and lowers the vertex alpha. Spots and
 * stripes draw from one random stream passed by `ref`, so their results depend on pattern order.
 * `ApplyEarPaints` is a separate public entry point using the same blend.
 */
using System;
using UnityEngine;

/// <summary>Applique les motifs (patterns) de l'interpreteur dans CreatureInterpreterContext.colors :
/// ventre, taches/rayures via la RNG des motifs, masques, muselière, écusson, disques d'yeux,
/// queue (pointe/anneaux), chaussettes et intérieur des oreilles.</summary>
internal static class CreatureInterpreterPatterns
{
    public static void Apply(CreatureInterpreterContext ctx, int bodyVertexCount)
    {
        // Nothing is painted when the list is null or empty or the body has no vertices; this also
        // keeps `ApplySpots` from clamping an index to -1.
        if (ctx.patterns == null || ctx.patterns.Count == 0 || bodyVertexCount == 0) return;
        SplitMix64 rng = ctx.patternRng;

        for (int i = 0; i < ctx.patterns.Count; i++)
        {
            InterpPattern p = ctx.patterns[i];
            // The colour is resolved for every pattern, but `Mask` and `EyeMask` keep only its
            // alpha and use fixed dark tints.
            Color32 col = CreatureInterpreter.ResolveColor(ctx, p.colorRole);
            // Kinds without a case are skipped silently.
            switch (p.kind)
            {
                case CreaturePatternKind.BellyGradient:
                    ApplyBelly(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.Spots:
                    ApplySpots(ctx, bodyVertexCount, p, col, ref rng);
                    break;
                case CreaturePatternKind.Stripes:
                    ApplyStripes(ctx, bodyVertexCount, p, col, ref rng);
                    break;
                case CreaturePatternKind.Mask:
                    ApplyMask(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.Socks:
                    ApplySocks(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.Muzzle:
                    ApplyMuzzle(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.FrontPanel:
                    ApplyFrontPanel(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.EyeDisc:
                    ApplyEyeDisc(ctx, bodyVertexCount, p, col);
                    break;
                case CreaturePatternKind.TailTip:
                    ApplyTailParam(ctx, bodyVertexCount, p, col, false);
                    break;
                case CreaturePatternKind.TailRings:
                    ApplyTailParam(ctx, bodyVertexCount, p, col, true);
                    break;
                case CreaturePatternKind.EyeMask:
                    ApplyEyeMask(ctx, bodyVertexCount, p, col);
                    break;
            }
        }
    }

    // ----------------- Motifs visage / yeux -----------------

    /// <summary>Muselière : ellipse sur la face, centrée un peu sous le centre du visage (58 % x 44 % du rayon de tête).</summary>
    private static void ApplyMuzzle(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        float headRadius = Mathf.Max(ctx.headRadius, 0.02f);
        // The centre sits 0.34 head radii below the face centre and 0.05 out along the face
        // normal.
        Vector3 center = ctx.faceCenter - ctx.faceUp * (headRadius * 0.34f) + ctx.faceNormal * (headRadius * 0.05f);
        float ra = headRadius * 0.58f * pattern.scale;
        float rb = headRadius * 0.44f * pattern.scale;
        for (int i = 0; i < count; i++)
        {
            // Facing weight: 0 where the normal's dot with the face normal is at most 0.05, full
            // from 0.30 up, so back and side faces are untouched.
            float front = Smooth01((Vector3.Dot(ctx.normals[i], ctx.faceNormal) - 0.05f) / 0.25f);
            if (front <= 0f) continue;
            Vector3 d = ctx.verts[i] - center;
            float x = Vector3.Dot(d, ctx.faceRight) / ra;
            float y = Vector3.Dot(d, ctx.faceUp) / rb;
            float edge = Mathf.Sqrt(x * x + y * y);
            // `edge` is the normalised elliptical distance; coverage is full inside 0.86 and fades
            // to 0 at the ellipse rim (1.0).
            float mask = Smooth01((1f - edge) / 0.14f);
            BlendVertex(ctx, i, color, mask * front * pattern.strength);
        }
    }

    /// <summary>Écusson frontal : bande médiane sur les faces avant, du bas du corps jusqu'au-dessus du visage, 62 % du rayon du corps en demi-largeur.</summary>
    private static void ApplyFrontPanel(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        float panelWidth = ctx.bodyRadius * 0.62f * pattern.scale;
        // The band starts 6 % of body height above `bodyYMin` and ends 0.55 head radii above the
        // face centre, ramping over 0.03 and 0.05 units at those ends.
        float top = ctx.bodyYMin + (ctx.bodyYMax - ctx.bodyYMin) * 0.06f;
        float bottom = ctx.faceCenter.y + ctx.headRadius * 0.55f;
        for (int i = 0; i < count; i++)
        {
            // Uses world +Z as the front rather than the face normal: zero below 0.08, full from
            // 0.30.
            float front = Smooth01((ctx.normals[i].z - 0.08f) / 0.22f);
            if (front <= 0f) continue;
            Vector3 v = ctx.verts[i];
            // The band is centred on world x = 0; full within 0.82 × `panelWidth`, fading to 0 at
            // `panelWidth`.
            float sideX = Smooth01((panelWidth - Mathf.Abs(v.x)) / (panelWidth * 0.18f));
            float vert = Smooth01((v.y - top) / 0.03f) * Smooth01((bottom - v.y) / 0.05f);
            BlendVertex(ctx, i, color, front * sideX * vert * pattern.strength);
        }
    }

    /// <summary>Disque autour de chaque œil (190 % du rayon de l'œil, un peu plus haut que large).</summary>
    private static void ApplyEyeDisc(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        if (ctx.eyePlacements.Count == 0) return;
        float headRadius = Mathf.Max(ctx.headRadius, 0.02f);
        float eyeRadius = ctx.face.eyeSize * headRadius;
        // Example: eyeSize 0.2 and head radius 0.1 give eyeRadius 0.02 and, at scale 1, a disc
        // radius of 0.038 (0.0426 vertically).
        float discR = eyeRadius * 1.9f * pattern.scale;
        for (int i = 0; i < count; i++)
        {
            float front = Smooth01((Vector3.Dot(ctx.normals[i], ctx.faceNormal) - 0.05f) / 0.25f);
            if (front <= 0f) continue;
            float best = 0f;
            for (int e = 0; e < ctx.eyePlacements.Count; e++)
            {
                // Each disc is shifted up by 0.2 eye radii.
                Vector3 eyePos = ctx.eyePlacements[e].pos + ctx.faceUp * (eyeRadius * 0.2f);
                Vector3 d = ctx.verts[i] - eyePos;
                float x = Vector3.Dot(d, ctx.faceRight) / discR;
                float y = Vector3.Dot(d, ctx.faceUp) / (discR * 1.12f);
                float mask = Smooth01((1f - Mathf.Sqrt(x * x + y * y)) / 0.16f);
                // Taking the maximum over eyes means overlapping discs never add past a single
                // disc.
                if (mask > best) best = mask;
            }
            BlendVertex(ctx, i, color, best * front * pattern.strength);
        }
    }

    // ----------------- Motifs queue -----------------

    /// <summary>Pointe sur l'extrémité (38 % x scale) de chaque prim "tail" ; rings=true : anneaux le long de la queue.</summary>
    private static void ApplyTailParam(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color, bool rings)
    {
        // quels prims appartiennent à la queue ?
        var tailPrims = new bool[ctx.prims.Count];
        bool any = false;
        for (int p = 0; p < ctx.pieces.Count; p++)
        {
            if (ctx.pieces[p].part.role == "tail" && ctx.pieces[p].primIndex >= 0)
            {
                // Marks the primitives used by pieces whose part role is "tail"; pieces without a
                // primitive (index < 0) are ignored.
                tailPrims[ctx.pieces[p].primIndex] = true;
                any = true;
            }
        }
        if (!any || ctx.vertexPrim == null) return;

        // Number of sine periods along each tail primitive: scale 1 gives 2 + 2 = 4 periods.
        float rayonSs = 2f + Mathf.Round(pattern.scale * 2f);
        // Scale 1 gives 1 − 0.38 = 0.62, so the tip ramps in over t 0.62–0.67; the clamp keeps the
        // tip between 15 % and 60 % of the length.
        float tipThreshold = 1f - Mathf.Clamp(0.38f * pattern.scale, 0.15f, 0.6f);
        for (int i = 0; i < count && i < ctx.vertexPrim.Count; i++)
        {
            int pi = ctx.vertexPrim[i];
            if (pi < 0 || pi >= tailPrims.Length || !tailPrims[pi]) continue;
            var prim = ctx.prims[pi];
            Vector3 axis = prim.b - prim.a;
            float len2 = Vector3.Dot(axis, axis);
            // Degenerate primitives of near-zero length are skipped, which avoids dividing by ~0.
            if (len2 < 1e-8f) continue;
            // `t` is the vertex's position projected on segment a→b, 0 at `a` and 1 at `b`.
            float t = Mathf.Clamp01(Vector3.Dot(ctx.verts[i] - prim.a, axis) / len2);
            float mask;
            if (rings)
                mask = Smooth01((Mathf.Sin(t * Mathf.PI * 2f * rayonSs) - 0.1f) / 0.18f);
            else
                mask = Smooth01((t - tipThreshold) / 0.05f);
            BlendVertex(ctx, i, color, mask * pattern.strength);
        }
    }

    // ----------------- Motifs yeux -----------------

    /// <summary>Bandeau sombre horizontal dans la tête, à hauteur des yeux (demi-hauteur 115 % du rayon de l'œil).</summary>
    private static void ApplyEyeMask(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        if (ctx.headPrimIndex < 0) return;
        var headPrim = ctx.prims[ctx.headPrimIndex];
        float headRadius = Mathf.Max(ctx.headRadius, 0.02f);
        float eyeY = ctx.faceCenter.y;
        if (ctx.eyePlacements.Count > 0)
        {
            eyeY = 0f;
            // The eye height is the mean Y of all eyes; with no eyes the face centre Y is used.
            for (int e = 0; e < ctx.eyePlacements.Count; e++) eyeY += ctx.eyePlacements[e].pos.y;
            eyeY /= ctx.eyePlacements.Count;
        }
        // The band half-height is floored at 0.01 so the ramp divisor below can't reach zero.
        float maskH = Mathf.Max(ctx.face.eyeSize * headRadius * 1.15f * pattern.scale, 0.01f);
        Color32 maskColor = new Color32(52, 58, 84, color.a);
        for (int i = 0; i < count; i++)
        {
            float headD = CreatureSdf.PrimDistance(headPrim, ctx.verts[i]);
            // Full inside the head where the primitive distance is at most 0.38 head radii, fading
            // to 0 at 0.5 head radii.
            float inHead = Smooth01((headRadius * 0.5f - headD) / (headRadius * 0.12f));
            float dy = Mathf.Abs(ctx.verts[i].y - eyeY);
            // Horizontal in world Y: full within 0.9 × `maskH` of the eye height, zero from
            // `maskH`.
            float gap = Smooth01((maskH - dy) / (maskH * 0.1f));
            BlendVertex(ctx, i, maskColor, inHead * gap * pattern.strength);
        }
    }

    // ----------------- Oreilles : intérieur -----------------

    /// <summary>Intérieur des oreilles : couleur du ventre mêlée de rose (55 %), sur les faces tournées vers l'avant, force 0,9.</summary>
    public static void ApplyEarPaints(CreatureInterpreterContext ctx, int bodyVertexCount)
    {
        if (ctx.earPaints == null || ctx.earPaints.Count == 0) return;
        if (ctx.vertexPrim == null) return;
        // 55 % of the way from the belly colour towards pink.
        Color32 paint = Color32.Lerp(ctx.palette.bellyColor, new Color32(255, 150, 170, 0), 0.55f);
        paint.a = 0;
        for (int p = 0; p < ctx.earPaints.Count; p++)
        {
            var earPaint = ctx.earPaints[p];
            for (int pi = 0; pi < ctx.pieces.Count; pi++)
            {
                var piece = ctx.pieces[pi];
                if (piece.part.role != earPaint.role || piece.primIndex < 0) continue;
                var earPrim = ctx.prims[piece.primIndex];
                Vector3 axisDir = CreaturePrimitives.SafeNormalize(earPrim.b - earPrim.a, Vector3.up);
                // World forward with its component along the ear axis removed, giving the
                // forward-facing side of the ear; if forward is parallel to the axis, the fallback
                // is forward itself.
                Vector3 perpF = CreaturePrimitives.SafeNormalize(Vector3.forward - axisDir * Vector3.Dot(Vector3.forward, axisDir), Vector3.forward);
                for (int i = 0; i < bodyVertexCount && i < ctx.vertexPrim.Count; i++)
                {
                    if (ctx.vertexPrim[i] != piece.primIndex) continue;
                    // Faces whose normal dot with that direction is below 0.38 are untouched; full
                    // from 0.62.
                    float cupbutt = Smooth01((Vector3.Dot(ctx.normals[i], perpF) - 0.38f) / 0.24f);
                    // Runs once per matching piece and per ear-paint entry, so a role listed twice
                    // blends twice.
                    BlendVertex(ctx, i, paint, cupbutt * 0.9f);
                }
            }
        }
    }

    // ----------------- Helpers -----------------

    private static void BlendVertex(CreatureInterpreterContext ctx, int index, Color32 target, float f)
    {
        // Near-zero weights are skipped, so the alpha of untouched vertices is not lowered by
        // rounding.
        if (f <= 0.004f) return;
        f = Mathf.Clamp01(f);
        Color32 basis = ctx.colors[index];
        Color32 blended = Color32.Lerp(basis, target, f);
        // The alpha becomes the lowest of the existing alpha and 255·(1 − f): f = 0.5 gives 128, f
        // = 1 gives 0. It therefore records the strongest blend a vertex has received across all
        // patterns, whatever the target's alpha.
        int alpha = Mathf.RoundToInt(255f * (1f - f));
        blended.a = (byte)Mathf.Min((int)basis.a, Mathf.Clamp(alpha, 0, 255));
        ctx.colors[index] = blended;
    }

    /// <summary>
    /// Cubic smoothstep on a clamped input: 0 for t ≤ 0, 0.5 at t = 0.5, 1 for t ≥ 1. Every ramp in
    /// this class is built on it.
    /// </summary>
    private static float Smooth01(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    private static void ApplyBelly(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        float height = Mathf.Max(ctx.bodyYMax - ctx.bodyYMin, 0.0001f);
        for (int i = 0; i < count; i++)
        {
            // Facing uses world Z: 0 at 0.15, full at 0.85.
            float front = Smooth01((ctx.normals[i].z - 0.15f) / 0.70f);
            if (front <= 0f) continue;
            float t = Mathf.Clamp01((ctx.verts[i].y - ctx.bodyYMin) / height);
            // Arc sur la hauteur du corps, puis seuil adouci : seules les zones
            // franchement frontales et centrales sont recolorées.
            float arc = Mathf.Sin(Mathf.PI * t);
            // The sine arc peaks at mid-height and is 0 at `bodyYMin` and `bodyYMax`.
            float alpha = front * arc * pattern.strength;
            // Example: front 1, arc 1, strength 0.5 → raw 0.5 → (0.5 − 0.14)/0.18 clamps to 1 →
            // weight min(0.625, 0.9) = 0.625. Raw values at or below 0.14 give nothing.
            alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((alpha - 0.14f) / 0.18f)) * Mathf.Min(pattern.strength * 1.25f, 0.9f);
            BlendVertex(ctx, i, color, alpha);
        }
    }

    private static void ApplySpots(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color, ref SplitMix64 rng)
    {
        // Strength 1 gives 12 spots; strength 0.5 gives 5 + RoundToInt(3.5) = 9.
        int spotCount = 5 + Mathf.RoundToInt(pattern.strength * 7f);
        // Placement de sommets proches de la surface du corps : retenir les spotCount premiers retenus
        var centers = new Vector3[spotCount];
        var rayons = new float[spotCount];
        int placed = 0;
        for (int attempt = 0; attempt < spotCount * 2; attempt++)
        {
            int idx = Mathf.Clamp((int)(rng.NextFloat() * count), 0, count - 1);
            float radiusMul = rng.Range(0.6f, 1.1f);
            // Both random draws happen before this check, so every call consumes exactly 2 ×
            // `spotCount` attempts of two draws. This keeps the stream position fixed for later
            // patterns whether or not candidates are rejected.
            if (placed >= spotCount) continue;
            Vector3 c = ctx.verts[idx];
            // Candidates whose blended SDF magnitude exceeds 12 % of the body radius are rejected.
            // Fewer than `spotCount` spots may be placed.
            if (Mathf.Abs(CreatureSdf.Eval(ctx.prims, c, ctx.blendK)) > ctx.bodyRadius * 0.12f) continue; // pas sur la surface externe -> ignorer
            centers[placed] = c;
            // Spot radius is 0.35 body radii × scale × a random 0.6–1.1.
            rayons[placed] = ctx.bodyRadius * 0.35f * pattern.scale * radiusMul;
            placed++;
        }

        for (int i = 0; i < count; i++)
        {
            float acc = 0f;
            for (int s = 0; s < placed; s++)
            {
                float d = (ctx.verts[i] - centers[s]).magnitude;
                // Coverage is full only at the spot centre and reaches 0 at the spot radius;
                // overlapping spots take the maximum, not the sum.
                float falloff = Smooth01(1f - d / rayons[s]);
                if (falloff > acc) acc = falloff;
            }
            BlendVertex(ctx, i, color, acc * pattern.strength);
        }
    }

    private static void ApplyStripes(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color, ref SplitMix64 rng)
    {
        // One random draw per stripes pattern sets the phase.
        float phaseOffset = rng.Range(0f, Mathf.PI * 2f);
        // Period in units along the spine: 1.2 body radii × scale, at least 0.02.
        float period = Mathf.Max(ctx.bodyRadius * pattern.scale * 1.2f, 0.02f);
        for (int i = 0; i < count; i++)
        {
            float dx = Vector3.Dot(ctx.verts[i] - ctx.spineOrigin, ctx.spineDir);
            float sine = Mathf.Sin((dx / period) * Mathf.PI * 2f + phaseOffset);
            // A stripe is full where the sine is at least 0.75 and absent at or below 0.35.
            float stripe = Smooth01((sine - 0.35f) / 0.4f);
            BlendVertex(ctx, i, color, stripe * pattern.strength);
        }
    }

    /// <summary>Masque facial : bande sombre horizontale dans la tête, au-dessus des yeux (demi-hauteur 42 % du rayon de tête, force min(strength*1.25,1)).</summary>
    private static void ApplyMask(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        if (ctx.headPrimIndex < 0) return;
        var headPrim = ctx.prims[ctx.headPrimIndex];
        float headRadius = Mathf.Max(ctx.headRadius, 0.02f);
        float eyeY = ctx.faceCenter.y;
        if (ctx.eyePlacements.Count > 0)
        {
            eyeY = 0f;
            for (int e = 0; e < ctx.eyePlacements.Count; e++) eyeY += ctx.eyePlacements[e].pos.y;
            eyeY /= ctx.eyePlacements.Count;
        }
        // The band is centred 0.34 head radii above the mean eye height; full within 0.92 ×
        // half-width of it, zero beyond.
        float maskCenterY = eyeY + headRadius * 0.34f;
        float maskHalfWidth = Mathf.Max(headRadius * 0.42f * pattern.scale, 0.002f);
        Color32 maskColor = new Color32(46, 56, 92, color.a); // teinte sombre fixe : masque facial

        for (int i = 0; i < count; i++)
        {
            float headD = CreatureSdf.PrimDistance(headPrim, ctx.verts[i]);
            float inHead = Smooth01((headRadius * 0.5f - headD) / (headRadius * 0.12f));
            float dy = Mathf.Abs(ctx.verts[i].y - maskCenterY);
            float bandFactor = Smooth01((maskHalfWidth - dy) / (maskHalfWidth * 0.08f));
            BlendVertex(ctx, i, maskColor, inHead * bandFactor * Mathf.Min(1f, pattern.strength * 1.25f));
        }
    }

    /// <summary>Chaussettes : zone adoucie autour de chaque cible (Smooth(radius * 3 - d) / (radius * 1.2), strength).</summary>
    private static void ApplySocks(CreatureInterpreterContext ctx, int count, InterpPattern pattern, Color32 color)
    {
        int terminalCount = ctx.sockTargets.Count;
        if (terminalCount == 0) return;
        for (int i = 0; i < count; i++)
        {
            float best = 0f;
            Vector3 pos = ctx.verts[i];
            for (int t = 0; t < terminalCount; t++)
            {
                Vector4 tgt = ctx.sockTargets[t];
                float d = (pos - new Vector3(tgt.x, tgt.y, tgt.z)).magnitude;
                // Each target packs its position in xyz and its radius in w. Coverage is full
                // within 1.8·w and zero beyond 3·w.
                float falloff = Smooth01((tgt.w * 3f - d) / (tgt.w * 1.2f));
                if (falloff > best) best = falloff;
            }
            BlendVertex(ctx, i, color, best * pattern.strength);
        }
    }
}
