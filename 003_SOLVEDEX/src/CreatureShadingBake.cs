using UnityEngine;

/// <summary>
/// One-shot per-vertex shading bakers: vertical value/saturation hierarchy,
/// shadow colors, outline width and face mask.
/// </summary>
internal static class CreatureShadingBake
{
    // Strength of the vertical shading hierarchy.
    private const float VerticalStrength = 0.25f;

    public static void ApplyVerticalHierarchy(CreatureInterpreterContext ctx, int bodyVertexCount)
    {
        for (int i = 0; i < bodyVertexCount; i++)
        {
            // Height fraction along the spine, clamped to [0,1]; the length floor avoids dividing
            // by zero for a degenerate spine.
            float v = Mathf.Clamp01(Vector3.Dot(ctx.verts[i] - ctx.spineOrigin, ctx.spineDir) / Mathf.Max(ctx.spineLen, 0.0001f));
            Color32 c = ctx.colors[i];
            Color rgb = new Color(c.r / 255f, c.g / 255f, c.b / 255f);
            Color.RGBToHSV(rgb, out float h, out float s, out float val);

            // Value: rises with height along the spine.
            val = val * Mathf.LerpUnclamped(1f, Mathf.Lerp(0.9f, 1.02f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / 0.75f))), VerticalStrength);
            // Saturation: rises slightly with height.
            s = s * Mathf.LerpUnclamped(1f, Mathf.Lerp(0.95f, 1.06f, v), VerticalStrength);
            // Form bias: upward faces gain saturation and darken slightly,
            // downward faces brighten slightly.
            float up = ctx.normals[i].y;
            if (up > 0f)
            {
                // Up is the normal's y component, so only unit normals give the intended range.
                s = Mathf.Min(1f, s * (1f + 0.06f * up * VerticalStrength));
                val *= 1f - 0.03f * up * VerticalStrength;
            }
            else
            {
                // up is negative here, so this factor is above 1 and brightens.
                val = Mathf.Min(1f, val * (1f - 0.025f * up * VerticalStrength));
            }
            Color out0 = Color.HSVToRGB(h, Mathf.Clamp01(s), Mathf.Clamp01(val));
            ctx.colors[i] = new Color32(
                (byte)Mathf.RoundToInt(out0.r * 255f),
                (byte)Mathf.RoundToInt(out0.g * 255f),
                (byte)Mathf.RoundToInt(out0.b * 255f),
                c.a);
        }
    }

    /// <summary>Bakes a shadow color for every vertex from its base color.</summary>
    public static void BakeShadowColors(CreatureInterpreterContext ctx)
    {
        int count = ctx.verts.Count;
        ctx.shadowColors = new Color32[count];
        for (int i = 0; i < count; i++)
        {
            ctx.shadowColors[i] = ShadowOf(ctx.colors[i]);
        }
    }

    /// <summary>Shadow color for a base color: hue nudged, saturation raised,
    /// value darkened with a floor.</summary>
    public static Color32 ShadowOf(Color32 c)
    {
        Color rgb = new Color(c.r / 255f, c.g / 255f, c.b / 255f);
        Color.RGBToHSV(rgb, out float h, out float s, out float v);
        // Slight hue rotation, saturation gain, deeper value.
        bool warm = h > 0.22f && h < 0.78f;
        // Hues between 0.22 and 0.78 rotate forward, others backward; Repeat wraps the result into
        // [0,1).
        h = Mathf.Repeat(h + (warm ? 0.07f : -0.07f), 1f);
        s = Mathf.Clamp01(s * 1.18f + 0.06f);
        // Value floor of 0.3 keeps shadows of very dark colors from reaching black.
        v = Mathf.Max(0.3f, v * 0.68f);
        Color out0 = Color.HSVToRGB(h, s, v);
        return new Color32(
            (byte)Mathf.RoundToInt(out0.r * 255f),
            (byte)Mathf.RoundToInt(out0.g * 255f),
            (byte)Mathf.RoundToInt(out0.b * 255f),
            c.a);
    }

    /// <summary>Outline reach in creature space, scaled with the body height.</summary>
    private static float HullReachCreatureSpace(CreatureInterpreterContext ctx)
    {
        // Height floor of 0.4 caps unitScale at 3; reach grows with height, e.g. height 1.2 gives
        // 0.0256.
        float archinessCreature = Mathf.Max(ctx.bodyYMax, 0.4f);
        float unitScale = 1.2f / archinessCreature;
        return 0.016f / Mathf.Max(unitScale, 0.2f) * 1.6f;
    }

    /// <summary>Bakes per-vertex outline width and face mask.</summary>
    public static void BakeOutlineAndMasks(CreatureInterpreterContext ctx, int bodyVertexCount)
    {
        int total = ctx.verts.Count;
        ctx.outlineWidth = new float[total];
        ctx.faceMask = new float[total];
        float headRadius = Mathf.Max(ctx.headRadius, 0.02f);
        float hy = ctx.bodyYMax;
        for (int i = 0; i < total; i++)
        {
            // Vertices at or beyond bodyVertexCount are treated as non-body, so body vertices must
            // come first.
            if (i >= bodyVertexCount)
            {
                // Non-body vertices: no outline, full face mask.
                ctx.outlineWidth[i] = 0f;
                ctx.faceMask[i] = 1f;
                continue;
            }
            Vector3 bp = ctx.verts[i];
            float d = (bp - ctx.faceCenter).magnitude;
            // Mask is 1 within 0.55 of headRadius from the face center and falls smoothly to 0 at
            // 0.95.
            float faceMask = 1f - Mathf.SmoothStep(headRadius * 0.55f, headRadius * 0.95f, d);
            // Base width, widened toward the bottom of the body.
            float outline = 0.62f;
            // Reversed InverseLerp bounds widen the outline to 1 below 6% of body height, fading
            // back to 0.62 by 28%.
            outline = Mathf.Lerp(outline, 1f, Mathf.InverseLerp(0.28f, 0.06f, bp.y / Mathf.Max(hy, 0.0001f)));
            float curv = ctx.curvature != null && i < ctx.curvature.Count ? ctx.curvature[i] : 0.5f;
            // High curvature values fade the outline.
            if (curv > 0.52f)
            {
                outline = Mathf.Lerp(outline, 0.05f, Mathf.InverseLerp(0.52f, 0.72f, curv));
            }
            float recessAo = ctx.ao != null && i < ctx.ao.Length ? ctx.ao[i] : 1f;
            // Recessed vertices (ao below 0.5) lose the outline entirely; ao of 0.82 or more keeps
            // it.
            outline *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.82f, recessAo));
            if (ctx.vertexPrim != null && i < ctx.vertexPrim.Count)
            {
                int bakePrimId = ctx.vertexPrim[i];
                if (bakePrimId >= 0 && ctx.primSkins != null && bakePrimId < ctx.primSkins.Count
                    && ctx.primSkins[bakePrimId].kind == (int)IrregularityKind.Protrusion)
                {
                    // Protrusion prims get a reduced outline.
                    outline *= VerticalStrength;
                }
            }

            // Drop the outline where its pushed-out shell would land inside
            // the surface.
            if (outline > 0.01f)
            {
                // Probes along the normal by the outline's actual reach; uses the full composite,
                // not a subset.
                Vector3 probe = bp + ctx.normals[i] * (HullReachCreatureSpace(ctx) * outline);
                if (CreatureSdf.Eval(ctx.prims, probe, ctx.blendK) < 0.004f)
                {
                    outline = 0f;
                }
            }
            // Face keeps at least a quarter of its outline even where the mask is 1.
            outline *= 1f - 0.75f * faceMask;
            ctx.outlineWidth[i] = Mathf.Clamp01(outline);
            ctx.faceMask[i] = faceMask;
        }
    }
}
