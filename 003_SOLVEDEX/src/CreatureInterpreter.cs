/*
 * Turns a creature script and a seed into a skinned Unity GameObject. Build runs a fixed pipeline
 * over one shared CreatureInterpreterContext: sanitize, derive the palette, expand part instances,
 * lay out the skeleton, build SDF primitives, mesh the body, then add surface detail, face,
 * patterns and shading bakes. Assemble then turns the context into bone transforms, a mesh with
 * four extra UV channels, a SkinnedMeshRenderer and a filled CreatureAvatar. Bones live in one
 * flat list in which every parent index is lower than its child's, and later stages refer to bones
 * only by that index. A 64-bit FNV-1a hash of the final vertex positions is returned alongside the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Interpréteur de l'ISA créature v1 : script (symboles) -> mesh skinné -> GameObject runtime.
/// </summary>
public static class CreatureInterpreter
{
    /// <summary>
    /// Build compares the final vertex count against this budget, but only to log a warning; the
    /// mesh is still assembled when it is exceeded.
    /// </summary>
    public const int MaxVertexBudget = 20000;
    public const int MaxParts = 24;
    public const int MaxExpandedParts = 40;
    public const int MaxSegments = 8;
    public const int MaxLegPairs = 3;
    public const int MaxArmEntries = 2;
    public const int MaxPatterns = 4;

    /// <summary>Diagnostic visuel : chaque primitive est dessinée dans une couleur unique.</summary>
    public static bool DebugPartColors = false;

    // Flux de dérivation déterministes.
    internal const ulong StreamShape = 1UL;
    internal const ulong StreamPalette = 2UL;
    internal const ulong StreamFace = 3UL;
    internal const ulong StreamPattern = 4UL;

    /// <summary>
    /// Standard 64-bit FNV offset basis and prime, consumed byte by byte in HashFloat.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// Stage order matters: the skeleton reads the expanded instances and the body's span, face
    /// placement precedes meshing, and the per-vertex passes run only once EmitBody has filled
    /// ctx.verts. Returns null, with meshHash left at 0, when sanitizing yields no context or no
    /// vertex is emitted.
    /// </summary>
    public static GameObject Build(CreatureScript script, ulong seed, out ulong meshHash)
    {
        meshHash = 0UL;
        // A null context means the script was rejected; nothing else is touched in that case.
        var ctx = CreatureInterpreterSanitize.Run(script, seed);
        if (ctx == null)
        {
            return null;
        }

        DerivePalette(ctx);

        CreatureInterpreterGeometry.ExpandInstances(ctx);
        BuildSkeleton(ctx);
        CreatureInterpreterGeometry.BuildSdfPrims(ctx);
        // In DebugPartColors mode the face is neither placed nor emitted, and skin bumps,
        // patterns, ear paints and the vertical hierarchy are skipped, so the primitive colours
        // stay visible.
        if (!DebugPartColors)
        {
            CreatureInterpreterFace.Place(ctx);
        }

        ctx.res = new CreatureInterpreterResolution(1f);
        CreatureInterpreterMesher.EmitBody(ctx);

        if (ctx.verts.Count == 0)
        {
            Debug.LogError("[CreatureInterpreter] Aucune géométrie émise (script dégénéré ?)");
            return null;
        }

        // Captured before CreatureInterpreterFace.Emit appends its vertices, so the body-only
        // passes and the AO bake are handed the body vertex count rather than the final one.
        int totalVertexCount = ctx.verts.Count;
        // A point 1e9 units out on every axis, passed in the same argument slot of both surface
        // passes.
        Vector3 noHero = new Vector3(1e9f, 1e9f, 1e9f);
        if (!DebugPartColors)
        {
            CreatureSurfaceDetail.ApplySkinBumps(
                ctx.verts, ctx.normals, ctx.colors, 0, totalVertexCount, ctx.skinDetail, ctx.skinDetailStrength,
                ctx.bodyRadius, ctx.seed, noHero, ctx.faceCenter, ctx.headRadius);
            CreatureInterpreterPatterns.Apply(ctx, totalVertexCount);
            CreatureInterpreterPatterns.ApplyEarPaints(ctx, totalVertexCount);
            CreatureShadingBake.ApplyVerticalHierarchy(ctx, totalVertexCount);
            CreatureInterpreterFace.Emit(ctx);
        }

        // Padding loops: any vertex appended without an entry in these lists gets a default, so
        // Assemble can index curvature, specGloss and outline normals by vertex index without
        // running past the end.
        while (ctx.curvature.Count < ctx.verts.Count)
        {
            ctx.curvature.Add(0.5f); // plat, sans valeur d'origine
        }

        while (ctx.specGloss.Count < ctx.verts.Count)
        {
            ctx.specGloss.Add(new Vector2(0f, 0.35f));
        }

        while (ctx.vertexPrim.Count < ctx.verts.Count)
        {
            ctx.vertexPrim.Add(-1);
        }

        while (ctx.outlineNormals.Count < ctx.verts.Count)
        {
            ctx.outlineNormals.Add(Vector3.up);
        }

        // Every vertex starts fully unoccluded at 1; in debug mode the bake is skipped and this
        // value is what reaches UV channel 0.
        ctx.ao = new float[ctx.verts.Count];
        for (int i = 0; i < ctx.ao.Length; i++)
        {
            ctx.ao[i] = 1f;
        }

        if (!DebugPartColors)
        {
            // Occlusion ambiante de la créature seule : le sol n'y figure pas.
            CreatureSurfaceDetail.BakeAmbientOcclusion(
                ctx.verts, ctx.normals, ctx.prims, ctx.blendK, ctx.bodyRadius, ctx.ao, totalVertexCount, noHero);
        }

        // The shading bakes run in both modes, after AO, so they see the final vertex set
        // including face vertices.
        CreatureShadingBake.BakeShadowColors(ctx);
        CreatureShadingBake.BakeOutlineAndMasks(ctx, totalVertexCount);

        if (ctx.verts.Count > MaxVertexBudget)
        {
            Debug.LogWarning("[CreatureInterpreter] Budget dépassé malgré la dégradation : "
                             + ctx.verts.Count + " > " + MaxVertexBudget);
        }

        // Hashed from creature-space positions: Assemble scales the root transform, not ctx.verts.
        meshHash = ComputePositionsHash(ctx.verts);
        return Assemble(ctx, script);
    }

    /// <summary>
    /// The hash depends on vertex order and on exact float bits, hashing x, y, z of each position
    /// in turn. An empty list returns the offset basis unchanged.
    /// </summary>
    public static ulong ComputePositionsHash(List<Vector3> positions)
    {
        unchecked
        {
            ulong hash = FnvOffset; // FNV-1a 64 bits, sur les bits exacts
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 position = positions[i];
                hash = HashFloat(hash, position.x);
                hash = HashFloat(hash, position.y);
                hash = HashFloat(hash, position.z);
            }
            return hash;
        }
    }

    /// <summary>
    /// Reinterprets the float's IEEE bits through FloatIntUnion and folds them in lowest byte
    /// first, so values that compare equal but differ in bits, such as 0f and -0f, give different
    /// hashes.
    /// </summary>
    private static ulong HashFloat(ulong hash, float value)
    {
        unchecked
        {
            FloatIntUnion bits = new FloatIntUnion { f = value };
            uint raw = bits.u;
            hash = (hash ^ (raw & 0xFFU)) * FnvPrime;
            hash = (hash ^ ((raw >> 8) & 0xFFU)) * FnvPrime;
            hash = (hash ^ ((raw >> 16) & 0xFFU)) * FnvPrime;
            hash = (hash ^ ((raw >> 24) & 0xFFU)) * FnvPrime;
            return hash;
        }
    }

    /// <summary>
    /// Draw order on the palette stream is fixed: one hue draw, whatever CreaturePalette.Derive
    /// consumes, then accent saturation and value. The two accent draws happen even when they end
    /// up unused, so the stream advances the same way whether or not the script locks hues.
    /// </summary>
    private static void DerivePalette(CreatureInterpreterContext ctx)
    {
        SplitMix64 rng = ctx.paletteRng;
        byte hue = (byte)rng.Range(0, 256);
        byte requestedHue = hue; // 0..255

        // Le script peut verrouiller la teinte de base ; le reste dérive du seed.
        ScriptPalette sp = ctx.source.palette;
        bool locked = sp != null && sp.lockHues == 1;
        if (locked && sp.hueBase >= 0f)
        {
            // Degrees map onto 0..255: hueBase 90 gives 90/360 × 256 = 64. Mathf.Repeat wraps
            // values above 360 first, so 450 also gives 64.
            requestedHue = (byte)Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(sp.hueBase, 360f) / 360f * 256f), 0, 255);
        }

        ctx.palette = CreaturePalette.Derive(rng, requestedHue);

        // With a locked base hue, base, belly and extremity colours are rebuilt from it, replacing
        // what Derive produced. Hues between 0.22 and 0.78 take the lower saturation band. The
        // random hue only nudges saturation by ±0.03: hue 255 gives 0.45 + 0.5 × 0.06 = 0.48 in
        // that band.
        if (locked && sp.hueBase >= 0f)
        {
            float hueNorm = Mathf.Repeat(sp.hueBase, 360f) / 360f;
            bool dark = hueNorm > 0.22f && hueNorm < 0.78f;
            float sat = dark
                ? Mathf.Clamp(0.45f + (hue / 255f - 0.5f) * 0.06f, 0.40f, 0.50f)
                : Mathf.Clamp(0.76f + (hue / 255f - 0.5f) * 0.06f, 0.70f, 0.82f);
            ctx.palette.baseColor = CreaturePalette.HsvToColor32(hueNorm, sat, 0.8f, 255);
            ctx.palette.bellyColor = CreaturePalette.HsvToColor32(CreaturePalette.Wrap01(hueNorm + 0.03f), 0.22f, 0.97f, 0);
            ctx.palette.extremityColor = CreaturePalette.HsvToColor32(hueNorm, Mathf.Min(1f, sat * 1.12f), 0.52f, 0);
        }

        float accentSat = rng.Range(0.45f, 0.7f);
        float accentVal = rng.Range(0.5f, 0.95f);
        // A locked accent is kept at least 0.28 in value away from the base. Example: base value
        // 0.8 and drawn accent 0.7 differ by 0.1, and since 0.8 ≥ 0.62 the accent drops to
        // max(0.32, 0.46) = 0.46.
        if (locked && sp.hueAccent >= 0f)
        {
            float baseVal = Mathf.Max(ctx.palette.baseColor.r, Mathf.Max(ctx.palette.baseColor.g, ctx.palette.baseColor.b)) / 255f;
            if (Mathf.Abs(accentVal - baseVal) < 0.28f)
            {
                accentVal = baseVal >= 0.62f ? Mathf.Max(0.32f, baseVal - 0.34f) : Mathf.Min(1f, baseVal + 0.34f);
            }
            ctx.palette.accentColor = CreaturePalette.HsvToColor32(Mathf.Repeat(sp.hueAccent, 360f) / 360f, accentSat, accentVal, 0);
        }

        // Applies only when the accent hue was not locked. If the accent lies within 45° of the
        // base hue, it is rotated to base + 150° with saturation and value clamped. Example: base
        // at 36° and accent at 60° differ by 24°, so the accent moves to 186°.
        if (!(ctx.source.palette != null && ctx.source.palette.lockHues == 1 && ctx.source.palette.hueAccent >= 0f))
        {
            // Garantie de lisibilité : l'accent ne peut jamais se confondre avec la teinte de base.
            Color.RGBToHSV(new Color(ctx.palette.baseColor.r / 255f, ctx.palette.baseColor.g / 255f, ctx.palette.baseColor.b / 255f), out float baseH, out _, out _);
            Color.RGBToHSV(new Color(ctx.palette.accentColor.r / 255f, ctx.palette.accentColor.g / 255f, ctx.palette.accentColor.b / 255f), out float accentH, out float accentSatH, out float accentValH);
            if (Mathf.Abs(Mathf.DeltaAngle(baseH * 360f, accentH * 360f)) < 45f)
            {
                ctx.palette.accentColor = CreaturePalette.HsvToColor32(
                    Mathf.Repeat(baseH + (150f / 360f), 1f),
                    Mathf.Clamp(accentSatH, 0.5f, 0.7f),
                    Mathf.Clamp(accentValH, 0.55f, 0.9f),
                    0);
            }
        }

        // Garantie de lisibilité : hors de la plage vert-bleu, un accent trop sombre est éclairci
        // en gardant sa teinte.
        Color.RGBToHSV(new Color(ctx.palette.accentColor.r / 255f, ctx.palette.accentColor.g / 255f, ctx.palette.accentColor.b / 255f), out float accHue, out float accSat, out float accVal);
        // The bounds are 80° and 300° expressed as fractions of a turn. An accent outside that arc
        // with value under 0.52 is lifted to value 0.58 and saturation of at least 0.68, keeping
        // its hue.
        bool accentConfuserZone = accHue < 0.22222222f || accHue > 0.8333333f;
        if (accentConfuserZone && accVal < 0.52f)
        {
            ctx.palette.accentColor = CreaturePalette.HsvToColor32(accHue, Mathf.Max(accSat, 0.68f), 0.58f, 0);
        }

        // L'extrémité est décalée à partir de sa propre teinte.
        Color.RGBToHSV(new Color(ctx.palette.extremityColor.r / 255f, ctx.palette.extremityColor.g / 255f, ctx.palette.extremityColor.b / 255f), out float baseHue, out float extSat, out float extVal);
        // Despite its name, baseHue is the extremity's own hue. Inside 0.22..0.78 it shifts by
        // +0.05, elsewhere by −0.05, with saturation raised to at least 0.52 and value to at least
        // 0.63.
        bool baseDark = baseHue > 0.22f && baseHue < 0.78f;
        ctx.palette.extremityColor = CreaturePalette.HsvToColor32(
            Mathf.Repeat(baseHue + (baseDark ? 0.05f : -0.05f), 1f),
            Mathf.Clamp01(Mathf.Max(extSat * 1.15f, 0.52f)),
            Mathf.Max(0.63f, extVal),
            0);

        // Secondary accent sits 45% of the way from accent to belly colour. Its alpha is forced to
        // 0, matching the other non-base colours built here.
        ctx.accent2 = Color32.Lerp(ctx.palette.accentColor, ctx.palette.bellyColor, 0.45f);
        ctx.accent2.a = 0;
    }

    // Diagnostic : une couleur synthétique unique par primitive.
    internal static Color32 DebugColorFor(int index)
    {
        // Successive indices step the hue by the golden-ratio fraction and alternate value. Index
        // 0 gives hue 0.13 at 0.95, and index 1 gives about 0.748 at 0.62.
        float hueNorm = Mathf.Repeat(0.13f + index * 0.618034f, 1f); // nombre d'or
        float value = (index % 2 == 0) ? 0.95f : 0.62f;               // et valeur alternée
        return CreaturePalette.HsvToColor32(hueNorm, 0.85f, value, 255);
    }

    /// <summary>
    /// Any unknown role, null included, falls back to the base colour. "cream" and "ink" are fixed
    /// colours that ignore the palette.
    /// </summary>
    internal static Color32 ResolveColor(CreatureInterpreterContext ctx, string colorRole)
    {
        switch (colorRole)
        {
            case "belly": return ctx.palette.bellyColor;
            case "accent": return ctx.palette.accentColor;
            case "accent2": return ctx.accent2;
            case "extremity": return ctx.palette.extremityColor;
            case "cream": return new Color32(245, 238, 221, 0);
            case "ink": return new Color32(52, 58, 84, 0);
            default: return ctx.palette.baseColor;
        }
    }

    /// <summary>
    /// Returns the new bone's index. Callers pass a parent index that already exists, which
    /// Assemble relies on when it looks up parent transforms in creation order.
    /// </summary>
    internal static int AddBone(CreatureInterpreterContext ctx, string name, Vector3 pos, int parent)
    {
        ctx.bones.Add(new InterpBone { name = name, pos = pos, parent = parent });
        return ctx.bones.Count - 1;
    }

    /// <summary>
    /// Squelette commun : Root > Pelvis > SpineMid > Chest > Neck > Head, puis une chaîne par membre
    /// (Leg_Hip/Knee/Foot, Arm_Shoulder/Elbow/Hand). Les appendices à un seul segment sont rigides
    /// sur un os voisin ; les appendices à plusieurs segments reçoivent une vraie chaîne.
    /// </summary>
    private static void BuildSkeleton(CreatureInterpreterContext ctx)
    {
        ctx.bones = new List<InterpBone>(32);
        AddBone(ctx, "Root", Vector3.zero, -1);

        ComputeBodySpan(ctx.parts[0], out Vector3 low, out Vector3 high);
        ctx.bodyYMin = low.y;
        ctx.bodyYMax = high.y;
        Vector3 bodyCenter = (low + high) * 0.5f;

        // The pelvis sits at the mean leg-anchor height, or 35% of the body radius above the
        // body's lowest point when there are no legs, and never below 0.05.
        float pelvisY;
        if (ctx.legs.Count > 0)
        {
            float total = 0f;
            for (int i = 0; i < ctx.legs.Count; i++)
            {
                total += ctx.legs[i].anchor.y;
            }

            pelvisY = total / ctx.legs.Count;
        }
        else
        {
            pelvisY = low.y + ctx.bodyRadius * 0.35f;
        }

        pelvisY = Mathf.Max(0.05f, pelvisY);
        Vector3 pelvisPos = new Vector3(0f, pelvisY, bodyCenter.z);

        InterpPart head = ctx.parts[1];
        Vector3 headCenter = head.hasEnd ? (head.pos + head.end) * 0.5f : head.pos;
        ctx.headCenter = headCenter;

        Vector3 spine = headCenter - pelvisPos;
        // 0.0025 is 0.05 squared. A head closer than that to the pelvis is moved 0.05 straight
        // above it, so spineLen is never zero when it is divided into spineDir.
        if (spine.sqrMagnitude < 0.0025f)
        {
            spine = Vector3.up * 0.05f;
            headCenter = pelvisPos + spine;
            ctx.headCenter = headCenter;
        }

        float[] spineTs = { 0f, 0.30f, 0.58f, 0.83f, 1.0f };
        string[] spineNames = { "Pelvis", "SpineMid", "Chest", "Neck", "Head" };
        int parentBone = 0;
        for (int i = 0; i < 5; i++)
        {
            Vector3 p = pelvisPos + spine * spineTs[i];
            // Head is placed exactly at headCenter rather than through the t = 1 product, avoiding
            // float rounding.
            if (i == 4)
            {
                p = ctx.headCenter;
            }

            ctx.spineIdx[i] = AddBone(ctx, spineNames[i], p, parentBone);
            ctx.spineTs[i] = spineTs[i];
            parentBone = ctx.spineIdx[i];
        }

        ctx.spineOrigin = pelvisPos;
        ctx.spineLen = spine.magnitude;
        ctx.spineDir = spine / ctx.spineLen;

        ctx.limbBones = new List<InterpLimbBones>(ctx.legs.Count + ctx.arms.Count);

        // Membres inférieurs : hanche, genou avancé, pied au sol.
        for (int i = 0; i < ctx.legs.Count; i++)
        {
            InterpLimbInstance leg = ctx.legs[i];
            Vector3 anchor = leg.anchor;
            Vector3 foot = new Vector3(anchor.x, 0f, anchor.z);
            // Each leg segment is halfLength long and spans half the vertical drop, so the knee's
            // forward reach is the remaining side of that right triangle. Example: anchor height
            // 0.4 and length 1.0 give halfLength 0.5 and reach √(0.25 − 0.04) ≈ 0.458. The 1.02
            // floor keeps the square-root argument positive, and the 6% minimum keeps the knee off
            // the straight hip-foot line.
            float verticalDrop = Mathf.Max(0.02f, anchor.y);
            float halfLength = Mathf.Max(leg.length, verticalDrop * 1.02f) * 0.5f;
            float reach = Mathf.Sqrt(Mathf.Max(0f, halfLength * halfLength - verticalDrop * verticalDrop * 0.25f));
            reach = Mathf.Max(reach, verticalDrop * 0.06f);
            Vector3 knee = new Vector3(anchor.x, anchor.y * 0.5f, anchor.z + reach);

            int hipBone = AddBone(ctx, "Leg" + i + "_Hip", anchor, ctx.spineIdx[0]);
            int kneeBone = AddBone(ctx, "Leg" + i + "_Knee", knee, hipBone);
            int footBone = AddBone(ctx, "Leg" + i + "_Foot", foot, kneeBone);

            ctx.limbBones.Add(new InterpLimbBones
            {
                isLeg = true,
                side = leg.side,
                a = hipBone,
                b = kneeBone,
                c = footBone,
                // longueur totale des segments
                restLength = (knee - anchor).magnitude + (foot - knee).magnitude,
                thickness = leg.thickness,
                colorRole = leg.colorRole
            });
        }

        // Membres supérieurs : chaînes sur l'épaule.
        for (int i = 0; i < ctx.arms.Count; i++)
        {
            InterpLimbInstance arm = ctx.arms[i];
            Vector3 anchor = arm.anchor;

            // The hand points down, forward and outward on the arm's side, and is then kept at
            // least 0.9 × thickness, and at least 0.02, above the ground.
            Vector3 pos = CreaturePrimitives.SafeNormalize(
                new Vector3(arm.side * 0.55f, -0.72f, 0.30f), Vector3.down);
            Vector3 hand = anchor + pos * arm.length;
            float minHeight = Mathf.Max(0.02f, arm.thickness * 0.9f);
            if (hand.y < minHeight)
            {
                hand.y = minHeight;
            }

            // The elbow starts at the shoulder-hand midpoint and is pushed outward by 6% and
            // backward in z by 12% of arm length.
            Vector3 elbow = (anchor + hand) * 0.5f + new Vector3(arm.side * 0.06f, 0f, -0.12f) * arm.length;

            // Arm chains hang from the Chest bone, spineIdx[2], while legs hang from the Pelvis.
            int shoulderBone = AddBone(ctx, "Arm" + i + "_Shoulder", anchor, ctx.spineIdx[2]);
            int elbowBone = AddBone(ctx, "Arm" + i + "_Elbow", elbow, shoulderBone);
            int handBone = AddBone(ctx, "Arm" + i + "_Hand", hand, elbowBone);

            ctx.limbBones.Add(new InterpLimbBones
            {
                isLeg = false,
                side = arm.side,
                a = shoulderBone,
                b = elbowBone,
                c = handBone,
                // la chaine vaut son arc total
                restLength = (elbow - anchor).magnitude + (hand - elbow).magnitude,
                thickness = arm.thickness,
                colorRole = arm.colorRole,
                holdsWeapon = arm.holdsWeapon
            });
        }

        // Chaînes des appendices à plusieurs segments, du point d'attache aux extrémités.
        ctx.chains = new List<InterpChainDef>(4);
        // Instances from index 2 on are treated as appendages here. Multi-segment ones get chains
        // first, in a separate pass. ResolveAttachBone can still build a parent chain on demand,
        // recursing through EnsureChainBones.
        for (int i = 2; i < ctx.pieces.Count; i++)
        {
            if (ctx.pieces[i].part.segments > 1)
            {
                EnsureChainBones(ctx, i, 0);
            }
        }

        // Les appendices à un seul segment s'ancrent rigidement sur le dernier os de leur ascendance.
        for (int i = 2; i < ctx.pieces.Count; i++)
        {
            // Single-segment appendages get no bone of their own; rigidBone records the existing
            // bone they follow.
            if (ctx.pieces[i].part.segments <= 1)
            {
                ctx.pieces[i].rigidBone = ResolveAttachBone(ctx, i, 0);
            }
        }
    }

    /// <summary>
    /// Low is the lower endpoint minus its own radius, and high is the upper endpoint plus its own.
    /// A body without an end is treated as a sphere of radius ra around pos.
    /// </summary>
    private static void ComputeBodySpan(InterpPart body, out Vector3 low, out Vector3 high)
    {
        if (body.hasEnd)
        {
            Vector3 a = body.pos;
            Vector3 b = body.end;
            if (a.y <= b.y)
            {
                low = a - Vector3.up * body.ra;
                high = b + Vector3.up * body.rb;
            }
            else
            {
                low = b - Vector3.up * body.rb;
                high = a + Vector3.up * body.ra;
            }
        }
        else
        {
            low = body.pos - Vector3.up * body.ra;
            high = body.pos + Vector3.up * body.ra;
        }
    }

    /// <summary>
    /// Returns the spine bone closest to p by squared distance. Ties keep the earlier bone, from
    /// Pelvis toward Head.
    /// </summary>
    internal static int NearestSpineBone(CreatureInterpreterContext ctx, Vector3 p)
    {
        int best = ctx.spineIdx[0];
        float bestDistance = float.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            float distance = (ctx.bones[ctx.spineIdx[i]].pos - p).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = ctx.spineIdx[i];
            }
        }

        return best;
    }

    /// <summary>
    /// Parent index 0 or less, or recursion deeper than 16, falls back to the nearest spine bone;
    /// parent 1 maps to Head. A chain parent yields its chain bone nearest this piece's center. A
    /// rigid parent's bone is resolved recursively and cached in parent.rigidBone.
    /// </summary>
    internal static int ResolveAttachBone(CreatureInterpreterContext ctx, int instIdx, int depth)
    {
        CreaturePieceInstance piece = ctx.pieces[instIdx];
        if (depth > 16 || piece.parentInstance <= 0)
        {
            return NearestSpineBone(ctx, piece.center);
        }

        if (piece.parentInstance == 1)
        {
            return ctx.spineIdx[4]; // parent = tête : attache sur l'os Head
        }

        CreaturePieceInstance parent = ctx.pieces[piece.parentInstance];
        if (parent.part.segments > 1)
        {
            EnsureChainBones(ctx, piece.parentInstance, depth + 1);
            // Still negative only when the parent's chain is mid-construction, i.e. the ancestry
            // loops back to itself; the spine fallback breaks the cycle.
            if (parent.chainFirstBone < 0)
            {
                return NearestSpineBone(ctx, piece.center);
            }

            // L'os de la chaîne parente le plus proche du centre de l'appendice enfant.
            int best = parent.chainFirstBone;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < parent.chainCount; i++)
            {
                float distance = (ctx.bones[parent.chainFirstBone + i].pos - piece.center).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = parent.chainFirstBone + i;
                }
            }

            return best;
        }

        if (parent.rigidBone < 0)
        {
            parent.rigidBone = ResolveAttachBone(ctx, piece.parentInstance, depth + 1);
        }

        return parent.rigidBone;
    }

    /// <summary>
    /// chainBuilding is set before the attach bone is resolved, so a cycle of parents returns here
    /// early instead of recursing forever. Bones are spread evenly from pos to end: three segments
    /// get t = 0, 0.5 and 1.
    /// </summary>
    private static void EnsureChainBones(CreatureInterpreterContext ctx, int instIdx, int depth)
    {
        CreaturePieceInstance piece = ctx.pieces[instIdx];
        if (piece.chainFirstBone >= 0 || piece.chainBuilding)
        {
            return;
        }

        piece.chainBuilding = true;
        // Resolved before the loop, so any bones it creates come first and this chain's bones are
        // contiguous; ResolveAttachBone and FillAvatar rely on chainFirstBone + i.
        int attach = ResolveAttachBone(ctx, instIdx, depth);
        int segments = piece.part.segments;
        int parent = attach;
        string baseName = "Chain_" + piece.part.role + "_" + instIdx + "_";
        for (int i = 0; i < segments; i++)
        {
            float t = segments <= 1 ? 0f : i / (float)(segments - 1);
            Vector3 p = Vector3.Lerp(piece.pos, piece.end, t);
            int bone = AddBone(ctx, baseName + i, p, parent);
            if (i == 0)
            {
                piece.chainFirstBone = bone;
            }

            parent = bone;
        }

        piece.chainCount = segments;
        piece.chainBuilding = false;

        ctx.chains.Add(new InterpChainDef
        {
            firstBone = piece.chainFirstBone,
            count = segments,
            wobble = piece.part.wobble,
            role = piece.part.role,
            baseRadius = piece.part.ra,
            tipRadius = piece.part.rb
        });
    }

    /// <summary>
    /// Builds the transform hierarchy, the skinned mesh, renderer and material, then scales the
    /// root so the vertical envelope measures 1.2 units.
    /// </summary>
    private static GameObject Assemble(CreatureInterpreterContext ctx, CreatureScript script)
    {
        GameObject root = new GameObject("Creature_" + ctx.seed.ToString("X16"));
        CreatureAvatar avatar = root.AddComponent<CreatureAvatar>();

        int boneCount = ctx.bones.Count;
        Transform[] bts = new Transform[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            InterpBone bone = ctx.bones[i];
            Transform transform = new GameObject(bone.name).transform;
            // Every parent index is lower than the child's, so bts[bone.parent] is already filled.
            // With identity rotations, local position is simply the offset from the parent.
            Transform parent = bone.parent >= 0 ? bts[bone.parent] : root.transform;
            transform.SetParent(parent, false);
            Vector3 parentPosition = bone.parent >= 0 ? ctx.bones[bone.parent].pos : Vector3.zero;
            transform.localPosition = bone.pos - parentPosition;
            transform.localRotation = Quaternion.identity;
            bts[i] = transform;
        }

        Matrix4x4[] bindposes = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            // Because every bone has identity rotation, each bind pose is a pure translation by
            // minus the bone's creature-space position.
            bindposes[i] = Matrix4x4.Translate(-ctx.bones[i].pos);
        }

        Mesh mesh = new Mesh();
        mesh.name = "CreatureScripted_" + ctx.seed.ToString("X16");
        mesh.SetVertices(ctx.verts);
        mesh.SetNormals(ctx.normals);
        mesh.SetColors(ctx.colors);

        int vertexCount = ctx.verts.Count;
        // UV0 holds (AO, curvature). Curvature was padded in Build, so indexing it by vertex is
        // valid whenever AO matches the vertex count.
        if (ctx.ao != null && ctx.ao.Length == vertexCount)
        {
            List<Vector2> aoCurve = new List<Vector2>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                aoCurve.Add(new Vector2(ctx.ao[i], ctx.curvature[i]));
            }

            mesh.SetUVs(0, aoCurve);
        }

        // UV1 packs the baked shadow colour in xyz and the outline width in w.
        if (ctx.shadowColors != null && ctx.shadowColors.Length == vertexCount && ctx.outlineWidth != null)
        {
            List<Vector4> shadowOutline = new List<Vector4>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                Color32 shadow = ctx.shadowColors[i];
                shadowOutline.Add(new Vector4(shadow.r / 255f, shadow.g / 255f, shadow.b / 255f, ctx.outlineWidth[i]));
            }

            mesh.SetUVs(1, shadowOutline);
        }

        // UV2 packs specular and gloss in xy, the face mask in z, and zero in w.
        if (ctx.faceMask != null && ctx.faceMask.Length == vertexCount)
        {
            List<Vector4> specFace = new List<Vector4>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                Vector2 sg = ctx.specGloss[i];
                specFace.Add(new Vector4(sg.x, sg.y, ctx.faceMask[i], 0f));
            }

            mesh.SetUVs(2, specFace);
        }

        if (ctx.outlineNormals.Count == vertexCount)
        {
            mesh.SetUVs(3, ctx.outlineNormals);
        }

        mesh.SetTriangles(ctx.tris, 0);
        mesh.boneWeights = ctx.weights.ToArray();
        mesh.bindposes = bindposes;
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds; // capturée avant l'upload
        mesh.UploadMeshData(false);

        GameObject body = new GameObject("Body");
        body.layer = root.layer;
        body.transform.SetParent(root.transform, false);
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bts;
        smr.rootBone = bts[0];
        // Because updateWhenOffscreen is off, these local bounds are not recomputed for posed
        // bones. The padding adds 40% of the bounds' diagonal to the size.
        bounds.Expand(bounds.size.magnitude * 0.4f);
        smr.localBounds = bounds;
        smr.updateWhenOffscreen = false;

        Shader shader = Shader.Find("UU/Refonte/CreatureToon");
        if (shader != null)
        {
            Material mat = new Material(shader);
            mat.name = "CreatureToon_Scripted";
            smr.sharedMaterial = mat;
        }
        else
        {
            Debug.LogError("[CreatureInterpreter] Shader UU/Refonte/CreatureToon introuvable");
        }

        // Mise à l'échelle : normalisation fixe de l'enveloppe verticale.
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        for (int i = 0; i < ctx.verts.Count; i++)
        {
            float y = ctx.verts[i].y;
            if (y < minY)
            {
                minY = y;
            }

            if (y > maxY)
            {
                maxY = y;
            }
        }

        // Height is measured from the ground plane at 0, or from below it when vertices dip under.
        // Example: maxY 0.9 and minY 0.1 give height 0.9 and scale 1.2 / 0.9 ≈ 1.33. The 0.05
        // floor caps the scale at 24.
        float envelopeHeight = maxY - Mathf.Min(0f, minY);
        float scale = 1.2f / Mathf.Max(0.05f, envelopeHeight);
        root.transform.localScale = Vector3.one * scale;

        FillAvatar(ctx, avatar, bts, smr, scale, script);
        return root;
    }

    /// <summary>
    /// Copies bone transforms by index into the avatar. Legs and arms are appended in limbBones
    /// order, so all legs come before all arms. Hand attachment runs last, after the arms list is
    /// filled.
    /// </summary>
    private static void FillAvatar(CreatureInterpreterContext ctx, CreatureAvatar avatar, Transform[] bts,
                                    SkinnedMeshRenderer smr, float scale, CreatureScript script)
    {
        avatar.script = script;
        avatar.seed = ctx.seed;
        avatar.root = bts[0];
        avatar.pelvis = bts[ctx.spineIdx[0]];
        avatar.spineMid = bts[ctx.spineIdx[1]];
        avatar.chest = bts[ctx.spineIdx[2]];
        avatar.neck = bts[ctx.spineIdx[3]];
        avatar.headBone = bts[ctx.spineIdx[4]];
        avatar.bodyRenderer = smr;

        // Le script vit en espace créature ; l'agent continue de vivre en unités monde.
        avatar.envelopeScale = scale;
        // Body radius is converted to world units with the envelope scale, since the root
        // transform carries that scale.
        avatar.bodyRadius = ctx.bodyRadius * scale;

        for (int i = 0; i < ctx.limbBones.Count; i++)
        {
            InterpLimbBones limb = ctx.limbBones[i];
            if (limb.isLeg)
            {
                CreatureAvatar.AvatarLeg entry = new CreatureAvatar.AvatarLeg();
                entry.hip = bts[limb.a];
                entry.knee = bts[limb.b];
                entry.foot = bts[limb.c];
                entry.restLength = limb.restLength;
                entry.restFootLocal = ctx.bones[limb.c].pos;
                entry.side = limb.side;
                avatar.legs.Add(entry);
            }
            else
            {
                CreatureAvatar.AvatarArm entry = new CreatureAvatar.AvatarArm();
                entry.shoulder = bts[limb.a];
                entry.elbow = bts[limb.b];
                entry.hand = bts[limb.c];
                entry.restLength = limb.restLength;
                entry.holdsWeapon = limb.holdsWeapon;
                entry.side = limb.side;
                avatar.arms.Add(entry);
            }
        }

        for (int i = 0; i < ctx.chains.Count; i++)
        {
            InterpChainDef chain = ctx.chains[i];
            CreatureAvatar.AvatarChain entry = new CreatureAvatar.AvatarChain();
            entry.bones = new Transform[chain.count];
            for (int j = 0; j < chain.count; j++)
            {
                // Relies on chain bones being contiguous, as EnsureChainBones creates them.
                entry.bones[j] = bts[chain.firstBone + j];
            }

            entry.wobble = chain.wobble;
            entry.role = chain.role;
            entry.baseRadius = chain.baseRadius;
            entry.tipRadius = chain.tipRadius;
            avatar.wobbleChains.Add(entry);
        }

        for (int i = 0; i < ctx.eyePlacements.Count; i++)
        {
            InterpEyePlacement place = ctx.eyePlacements[i];
            avatar.eyes.Add(bts[place.eyeBone]);
            avatar.pupils.Add(bts[place.pupilBone]);
            // A negative browBone means no brow for this eye; eye and pupil indices are used as
            // is.
            if (place.browBone >= 0)
            {
                avatar.brows.Add(bts[place.browBone]);
            }
        }

        CreatureHands.AttachToArms(avatar);
    }

    /// <summary>
    /// Both fields share offset 0, so writing f and reading u yields the float's raw bit pattern
    /// without conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FloatIntUnion
    {
        [FieldOffset(0)] public float f;
        [FieldOffset(0)] public uint u;
    }
}

// ---------------------------------------------------------------------------
// Structures internes (pièces, squelette)
// ---------------------------------------------------------------------------

internal class InterpPart
{
    /// <summary>
    /// ra and rb are radii at pos and end, as ComputeBodySpan uses them. segments above 1 gives the
    /// instance its own bone chain.
    /// </summary>
    public string role;
    public string parentRole;
    public string colorRole;
    public CreaturePrimKind prim;
    public Vector3 pos;
    public Vector3 end;
    public bool hasEnd;
    public float ra;
    public float rb;
    public float blendCapMul;
    public float wobble;
    public int mirror;
    public int segments;
    public bool surfaceAttach;

    public Vector3 dir = Vector3.up;
    public float taper = 1f;
    public int arrayCount = 1;
    public float arraySpread = 0.5f;
    public float arrayTaper = 0.55f;
    public float lenRel;
    public float radRel;
    public bool anchorResolved;
    public bool templateWing;
    public int arrayMode;
}

internal class InterpLimbInstance
{
    public Vector3 anchor;
    public int side;
    public float length;
    public float thickness;
    public string colorRole;
    public bool holdsWeapon;
    public int order;
}

internal class InterpFace
{
    public Vector3 anchor;
    public bool hasAnchor;
    public bool beadEyes;
    public int eyeCount;
    public float eyeSize;
    public float eyeSpacing;
    public CreatureBrowStyle brow;
    public CreaturePupilStyle pupil;
    public CreatureMouthStyle mouth;
    public bool blush = true;
}

internal class CreatureEarPaint
{
    public string role;
    public Color32 innerColor;
}

internal class InterpPattern
{
    public CreaturePatternKind kind;
    public string colorRole;
    public float scale;
    public float strength;
}

internal class CreaturePieceInstance
{
    public InterpPart part;
    /// <summary>
    /// -1 marks the index fields as unset. chainBuilding guards against parent cycles in
    /// EnsureChainBones.
    /// </summary>
    public int sign = 1;
    public int parentInstance = -1;
    public int rigidBone = -1;
    public int chainFirstBone = -1;
    public Vector3 pos;
    public Vector3 end;
    public Vector3 center;
    public int primIndex = -1;
    public int chainCount;
    public bool chainBuilding;
}

internal class InterpBone
{
    public string name;
    public Vector3 pos;
    public int parent;
}

internal class InterpLimbBones
{
    public bool isLeg;
    public int side;
    /// <summary>
    /// Bone indices filled by BuildSkeleton: hip, knee, foot for legs, or shoulder, elbow, hand for
    /// arms. restLength is the sum of the two segment lengths.
    /// </summary>
    public int a;
    public int b;
    public int c;
    public float restLength;
    public float thickness;
    public string colorRole;
    public bool holdsWeapon;
}

internal class InterpChainDef
{
    /// <summary>
    /// The chain's bones are contiguous, from firstBone to firstBone + count − 1.
    /// </summary>
    public int firstBone;
    public int count;
    public float wobble;
    public string role;
    public float baseRadius;
    public float tipRadius;
}

internal class InterpEyePlacement
{
    public Vector3 pos;
    public Vector3 normal;
    public int sideSign;
    /// <summary>
    /// Bone indices into the shared list. browBone stays -1 when the eye has no brow.
    /// </summary>
    public int eyeBone = -1;
    public int pupilBone = -1;
    public int browBone = -1;
}
