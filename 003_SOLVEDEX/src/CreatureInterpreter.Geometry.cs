/*
 * Turns the interpreted creature model into mesh data in several passes that share one
 * CreatureInterpreterContext. ExpandInstances unfolds ctx.parts into piece instances, adding
 * mirrored copies and linking each one to a parent. BuildSdfPrims then fills three parallel lists
 * (SDF primitives, skinning descriptors and specular pairs) from those pieces and limb bones.
 * SelectResolution picks the finest detail scale whose estimated vertex count fits 20 000, and
 * EmitBody lofts rings into ctx.verts/normals/colors/tris/weights using that ctx.res. Pieces must
 * exist before the later passes, and ctx.res before EmitBody. Piece index 0 is handled as the body
 * and index 1 as the head throughout.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CreatureInterpreter — GÉOMÉTRIE : dépliage du modèle en instances, blobby,
/// budget, émission verts/tris/poids. Automatique pur (aucune entrée du dessinateur).
/// </summary>
internal static class CreatureInterpreterGeometry
{
    // ─────────────────────────────────────────────────────────────
    // Dépliage (hiérarchie corps→tête→appendices + miroir)
    // ─────────────────────────────────────────────────────────────
    public static void ExpandInstances(CreatureInterpreterContext ctx)
    {
        // Each part yields at most two instances, itself and a mirror, so twice the part count is
        // enough capacity.
        ctx.pieces = new List<CreaturePieceInstance>(ctx.parts.Count * 2);
        for (int i = 0; i < ctx.parts.Count; i++)
        {
            var part = ctx.parts[i];
            // The unmirrored instance goes in first, so a mirrored copy always sits right after
            // its source.
            AddInstance(ctx, part, 1);
            if (part.mirror == 1)
            {
                // A part whose start, and end if it has one, lies within 0.02 of x = 0 would
                // mirror onto itself. For example, pos.x = 0.01 with no end counts as centered, so
                // it keeps a single instance.
                bool centered = Mathf.Abs(part.pos.x) < 0.02f
                                && (!part.hasEnd || Mathf.Abs(part.end.x) < 0.02f);
                if (centered)
                    Debug.LogWarning("[CreatureInterpreter] mirrorX sur pièce centrée (" + part.role + ") — miroir ignoré");
                else
                    AddInstance(ctx, part, -1);
            }
        }

        // Parents are resolved only after every instance exists, so the nearest-role search can
        // also find mirrored copies.
        for (int i = 0; i < ctx.pieces.Count; i++)
        {
            var inst = ctx.pieces[i];
            if (i == 0) { inst.parentInstance = -1; continue; }
            string role = inst.part.parentRole;
            // An empty or "body" parentRole maps to index 0 and "head" maps to index 1, whatever
            // part actually sits at those indices.
            if (string.IsNullOrEmpty(role) || role == "body") { inst.parentInstance = 0; continue; }
            if (role == "head") { inst.parentInstance = 1; continue; }
            // parent arbitraire : bone-piece ou autre primitive au rôle donné — la plus proche
            int best = -1; float bestD = float.MaxValue;
            for (int j = 0; j < ctx.pieces.Count; j++)
            {
                // Skipping instances of the same part keeps a piece from picking its own mirror
                // twin as parent.
                if (j == i || ctx.pieces[j].part == inst.part) continue;
                if (ctx.pieces[j].part.role != role) continue;
                // Squared distance between centers is enough for ranking. Mirrored copies differ
                // only in the sign of x, so a mirrored child ends up nearest the parent copy on
                // its own side.
                float d = (ctx.pieces[j].center - inst.center).sqrMagnitude;
                if (d < bestD) { bestD = d; best = j; }
            }
            // With no instance of that role, the piece falls back to the body and a warning is
            // logged.
            if (best < 0)
            {
                Debug.LogWarning("[CreatureInterpreter] parentRole introuvable '" + role + "' (" + inst.part.role + ") → body");
                best = 0;
            }
            inst.parentInstance = best;
        }
    }

    static void AddInstance(CreatureInterpreterContext ctx, InterpPart part, int sign)
    {
        var inst = new CreaturePieceInstance();
        inst.part = part;
        inst.sign = sign;
        // Mirroring negates x only; y and z are shared with the source part.
        inst.pos = sign < 0 ? new Vector3(-part.pos.x, part.pos.y, part.pos.z) : part.pos;
        inst.end = sign < 0 ? new Vector3(-part.end.x, part.end.y, part.end.z) : part.end;
        // The center is the midpoint for parts with an end and the start otherwise; only the
        // parent search uses it.
        inst.center = part.hasEnd ? (inst.pos + inst.end) * 0.5f : inst.pos;
        ctx.pieces.Add(inst);
    }

    // ─────────────────────────────────────────────────────────────
    // Primitives SDF + skinning
    // ─────────────────────────────────────────────────────────────
    public static void BuildSdfPrims(CreatureInterpreterContext ctx)
    {
        // One primitive per piece plus two cones per limb. prims, primSkins and primSpec stay
        // index-aligned, one entry each per primitive.
        int cap = ctx.pieces.Count + ctx.limbBones.Count * 2;
        ctx.prims = new List<CreatureSdf.Prim>(cap);
        ctx.primSkins = new List<CreaturePrimSkin>(cap);
        ctx.primSpec = new List<Vector2>(cap);
        ctx.blendK = ctx.bodyRadius * 0.6f;

        for (int i = 0; i < ctx.pieces.Count; i++)
        {
            var inst = ctx.pieces[i];
            var color = CreatureInterpreter.DebugPartColors
                ? CreatureInterpreter.DebugColorFor(i)
                : CreatureInterpreter.ResolveColor(ctx, inst.part.colorRole);
            // Smooth-blend radius: the body uses blendK and other pieces use blendCapMul ×
            // bodyRadius, floored at 0.015. For example, bodyRadius 0.5 with blendCapMul 0.02
            // gives 0.01, which is raised to 0.015.
            float k = i == 0 ? ctx.blendK : Mathf.Max(0.015f, inst.part.blendCapMul * ctx.bodyRadius);
            // This records the index the primitive is about to take, so the piece can find its
            // primitive again later.
            inst.primIndex = ctx.prims.Count;

            if (inst.part.hasEnd)
                ctx.prims.Add(CreatureSdf.Prim.Cone(inst.pos, inst.end, inst.part.ra, inst.part.rb, color, k));
            else
                ctx.prims.Add(CreatureSdf.Prim.Sphere(inst.pos, inst.part.ra, color, k));

            // skinning
            var sk = new CreaturePrimSkin();
            // Skin kinds used here: 0 is uniform along the spine for the body, 2 follows a bone
            // chain along the pos→end axis, 1 is rigid to one bone, and 3 is the limb three-bone
            // axis.
            if (i == 0)
                sk.kind = 0; // corps : uniforme (rigide sur l'échine)
            else if (inst.part.segments > 1 && inst.chainFirstBone >= 0)
            {
                sk.kind = 2;
                sk.axisA = inst.pos;
                sk.axisB = inst.end;
                int n = inst.chainCount;
                sk.ts = new float[n];
                sk.bones = new int[n];
                for (int s = 0; s < n; s++)
                {
                    // Chain parameters are evenly spaced along the axis: n = 4 gives 0, 1/3, 2/3,
                    // 1. A single bone gets 0, which avoids dividing by zero.
                    sk.ts[s] = n <= 1 ? 0f : (float)s / (n - 1);
                    sk.bones[s] = inst.chainFirstBone + s;
                }
            }
            else
            {
                sk.kind = 1; // sphère / cône final : suit sa chaîne la plus proche
                // The head always follows spineIdx[4]. Other pieces use their rigidBone and fall
                // back to spineIdx[4] when it is negative.
                sk.rigidBone = i == 1 ? ctx.spineIdx[4] : (inst.rigidBone >= 0 ? inst.rigidBone : ctx.spineIdx[4]);
            }
            ctx.primSkins.Add(sk);

            // ton peau (vocabulaire fermé) : rôles pointus/rigides → coque dure
            string role = inst.part.role;
            bool hard = role == "horn" || role == "spike" || role == "crest"
                        || role == "fang" || role == "claw" || role == "shell";
            // The specular pair depends on hardness. Jelly overrides every piece, while Scales
            // changes only soft roles.
            var spec = hard ? new Vector2(0.45f, 0.8f) : new Vector2(0.07f, 0.35f);
            if (ctx.skinDetail == CreatureSkinDetail.Jelly) spec = new Vector2(0.38f, 0.6f);
            else if (ctx.skinDetail == CreatureSkinDetail.Scales && !hard) spec = new Vector2(0.1f, 0.5f);
            ctx.primSpec.Add(spec);

            if (i == 1) ctx.headPrimIndex = inst.primIndex;
        }

        // membres : cône bicône (haut→coude→pied) ; extrémité roulée (socket main) via sockTargets
        float socketK = ctx.bodyRadius * 0.32f;
        for (int l = 0; l < ctx.limbBones.Count; l++)
        {
            var lb = ctx.limbBones[l];
            var color = CreatureInterpreter.DebugPartColors
                ? CreatureInterpreter.DebugColorFor(ctx.pieces.Count + l)
                : CreatureInterpreter.ResolveColor(ctx, lb.colorRole);
            // The tip comes from LimbTipGeo, so a leg cone ends where EmitLimb's loft also ends.
            Vector3 P0 = ctx.bones[lb.a].pos, P1 = ctx.bones[lb.b].pos, P2 = LimbTipGeo(ctx, lb);
            float th = lb.thickness;
            // The cone radii taper thickness from 1.06 through 0.97 to 0.88, the same end factors
            // EmitLimb interpolates between.
            ctx.prims.Add(CreatureSdf.Prim.Cone(P0, P1, th * 1.06f, th * 0.97f, color, socketK));
            ctx.prims.Add(CreatureSdf.Prim.Cone(P1, P2, th * 0.97f, th * 0.88f, color, socketK));
            float l0 = (P1 - P0).magnitude, l1 = l0 + (P2 - P1).magnitude;
            var sk = new CreaturePrimSkin();
            sk.kind = 3;
            sk.axisA = P0;
            sk.axisB = P2;
            // The middle parameter is the elbow's share of the arc length. Segments of 0.3 and 0.1
            // give l1 = 0.4 and an elbow at 0.75; a near-zero total length uses 0.5.
            sk.ts = new float[] { 0f, l1 > 0.0001f ? l0 / l1 : 0.5f, 1f };
            sk.bones = new int[] { lb.a, lb.b, lb.c };
            ctx.primSkins.Add(sk);
            // The descriptor is added twice so primSkins stays aligned with the two cones just
            // added.
            ctx.primSkins.Add(sk); // les 2 cônes du membre partagent le même axe
            var lspec = ctx.skinDetail == CreatureSkinDetail.Jelly ? new Vector2(0.38f, 0.6f) : new Vector2(0.07f, 0.35f);
            ctx.primSpec.Add(lspec);
            ctx.primSpec.Add(lspec);
            // One socket target per limb: the tip position in xyz and the limb thickness in w.
            ctx.sockTargets.Add(new Vector4(P2.x, P2.y, P2.z, th));
        }
    }

    /// Pied pincé hors-sol (contour déjà posé au sol, afford. G) ; main = tracé.
    public static Vector3 LimbTipGeo(CreatureInterpreterContext ctx, InterpLimbBones lb)
    {
        Vector3 p = ctx.bones[lb.c].pos;
        // Leg tips keep x and z, but y becomes max(0.85 × thickness, 0.02). Thickness 0.1 gives y
        // = 0.085, while a thickness of 0.01 gives 0.02.
        if (lb.isLeg) p.y = Mathf.Max(lb.thickness * 0.85f, 0.02f);
        return p;
    }

    // ─────────────────────────────────────────────────────────────
    // Budget
    // ─────────────────────────────────────────────────────────────
    public static void SelectResolution(CreatureInterpreterContext ctx)
    {
        // Scales are tried from finest to coarsest, and the first one under budget wins.
        float[] steps = { 1f, 0.85f, 0.72f, 0.6f, 0.5f, 0.42f, 0.36f, 0.3f };
        CreatureInterpreterResolution res = null;
        int est = 0;
        for (int s = 0; s < steps.Length; s++)
        {
            res = new CreatureInterpreterResolution(steps[s]);
            est = Estimate(ctx, res);
            // The first step that fits ends the loop; only a downgraded scale (s > 0) logs a
            // warning.
            if (est <= 20000)
            {
                if (s > 0) Debug.LogWarning("[CreatureInterpreter] Budget : résolution dégradée à ×" + steps[s] + " (~" + est + " verts)");
                break;
            }
        }
        // When even 0.3 does not fit, res stays at the 0.3 scale and only a warning is logged.
        if (est > 20000) Debug.LogWarning("[CreatureInterpreter] Budget toujours dépassé au plancher de résolution (~" + est + " verts)");
        ctx.res = res;
    }

    static int TubeVerts(int rings, int radial)
    {
        // Ring vertices plus two cap center vertices.
        return rings * radial + 2;
    }

    static int EllVerts(int lon, int lat)
    {
        // lat − 1 latitude rows of lon vertices plus two poles. lon 20 and lat 15 give 14 × 20 + 2
        // = 282.
        return (lat - 1) * lon + 2;
    }

    static int Estimate(CreatureInterpreterContext ctx, CreatureInterpreterResolution res)
    {
        int total = 0;
        for (int i = 0; i < ctx.pieces.Count; i++)
        {
            var part = ctx.pieces[i].part;
            // Mirrors EmitBody's choice of shape per piece: index 0 is lofted as a tube whether or
            // not it has an end.
            if (i == 0) total += TubeVerts(res.bodyRings, res.bodyRadial);
            else if (i == 1) total += part.hasEnd ? TubeVerts(res.tubeRings, res.tubeRadial) : EllVerts(res.headLon, res.headLat);
            else if (part.segments > 1) total += TubeVerts(res.ChainRings(part.segments), res.chainRadial);
            else if (part.hasEnd) total += TubeVerts(res.tubeRings, res.tubeRadial);
            else total += EllVerts(res.sphLon, res.sphLat);
        }
        total += ctx.limbBones.Count * TubeVerts(res.limbRings, res.limbRadial);
        // With debug part colors the estimate stops here and counts no eyes or mouth.
        if (CreatureInterpreter.DebugPartColors) return total;
        // Each eye counts an eyeball, two pupil ellipsoids and one catch-light ellipsoid, plus a
        // brow tube when a brow style is set.
        int oneEye = EllVerts(res.eyeLon, res.eyeLat) + 2 * EllVerts(res.pupLon, res.pupLat) + EllVerts(res.catchLon, res.catchLat);
        if (ctx.face.brow != CreatureBrowStyle.None) oneEye += TubeVerts(3, res.browRadial);
        total += ctx.face.eyeCount * oneEye;
        // Mouth styles not listed here add no vertices.
        switch (ctx.face.mouth)
        {
            case CreatureMouthStyle.Smile:
            case CreatureMouthStyle.Grumpy: total += TubeVerts(5, res.mouthRadial); break;
            case CreatureMouthStyle.Open: total += EllVerts(7, 5); break;
            case CreatureMouthStyle.Beak: total += TubeVerts(3, 6); break;
            case CreatureMouthStyle.Fangs: total += 2 * TubeVerts(3, 5); break;
        }
        return total;
    }

    // ─────────────────────────────────────────────────────────────
    // Émission
    // ─────────────────────────────────────────────────────────────
    public static void EmitBody(CreatureInterpreterContext ctx)
    {
        var res = ctx.res;
        for (int i = 0; i < ctx.pieces.Count; i++)
        {
            var inst = ctx.pieces[i];
            var part = inst.part;
            var color = CreatureInterpreter.DebugPartColors
                ? CreatureInterpreter.DebugColorFor(i)
                : CreatureInterpreter.ResolveColor(ctx, part.colorRole);

            if (i == 0)
            {
                EmitBodyPiece(ctx, inst, color);
                continue;
            }
            if (part.segments > 1)
            {
                EmitChainPiece(ctx, inst, color);
                continue;
            }
            // The head follows spineIdx[4] and other single pieces follow their own rigidBone;
            // every ring of such a tube gets the same weight.
            var rigid = CreatureSkinning.Rigid(i == 1 ? ctx.spineIdx[4] : inst.rigidBone);
            if (part.hasEnd)
                EmitStraightTube(ctx, inst.pos, inst.end, part.ra, part.rb, res.tubeRings, res.tubeRadial, color, null, rigid, part.prim == CreaturePrimKind.Cone);
            else if (i == 1)
                CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights,
                    inst.pos, Quaternion.identity, Vector3.one * part.ra, res.headLon, res.headLat, color, rigid);
            else
                CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights,
                    inst.pos, Quaternion.identity, Vector3.one * part.ra, res.sphLon, res.sphLat, color, rigid);
        }
        for (int l = 0; l < ctx.limbBones.Count; l++)
        {
            EmitLimb(ctx, ctx.limbBones[l], l);
        }
    }

    static void EmitBodyPiece(CreatureInterpreterContext ctx, CreaturePieceInstance inst, Color32 color)
    {
        var res = ctx.res;
        int rings = res.bodyRings;
        var centers = new Vector3[rings];
        var radii = new float[rings];
        if (inst.part.hasEnd)
        {
            for (int r = 0; r < rings; r++)
            {
                // Rings run from pos to end; bodyRings is at least 7, so rings − 1 is never zero.
                float t = (float)r / (rings - 1);
                centers[r] = Vector3.Lerp(inst.pos, inst.end, t);
                radii[r] = Mathf.Lerp(inst.part.ra, inst.part.rb, t) * RoundEnds(t);
            }
        }
        else
        {
            for (int r = 0; r < rings; r++)
            {
                // Without an end, the body is a sphere stacked along y. Angles run from
                // π/(rings+1) to π·rings/(rings+1) and skip the poles, so no ring has zero radius.
                // With 7 rings, the first ring sits at π/8 with radius about 0.38 × ra.
                float th = Mathf.PI * (r + 1) / (rings + 1);
                centers[r] = inst.pos + Vector3.up * (-Mathf.Cos(th) * inst.part.ra);
                radii[r] = Mathf.Sin(th) * inst.part.ra;
            }
        }
        var rw = new BoneWeight[rings];
        // Each ring is weighted by where its center projects onto the spine.
        for (int r = 0; r < rings; r++) rw[r] = SpineWeightAt(ctx, centers[r]);
        EmitRings(ctx, centers, radii, res.bodyRadial, color, rw, radii[0] * 0.7f, radii[rings - 1] * 0.7f);
    }

    static void EmitChainPiece(CreatureInterpreterContext ctx, CreaturePieceInstance inst, Color32 color)
    {
        var res = ctx.res;
        int chain = inst.chainCount;
        // ChainRings guarantees at least one more ring than there are segments.
        int rings = res.ChainRings(inst.part.segments);
        var chainTs = new float[chain];
        var chainBones = new int[chain];
        for (int s = 0; s < chain; s++)
        {
            // Chain bones are spread evenly along the piece from 0 to 1, matching the kind-2 skin
            // ts built in BuildSdfPrims.
            chainTs[s] = (float)s / (chain - 1);
            chainBones[s] = inst.chainFirstBone + s;
        }
        var centers = new Vector3[rings];
        var radii = new float[rings];
        var rw = new BoneWeight[rings];
        for (int r = 0; r < rings; r++)
        {
            float t = (float)r / (rings - 1);
            centers[r] = Vector3.Lerp(inst.pos, inst.end, t);
            radii[r] = Mathf.Lerp(inst.part.ra, inst.part.rb, t) * RoundEnds(t);
            rw[r] = CreatureSkinning.SpineWeight(t, chainTs, chainBones);
        }
        EmitRings(ctx, centers, radii, res.chainRadial, color, rw, radii[0] * 0.7f, radii[rings - 1] * 0.7f);
    }

    static void EmitLimb(CreatureInterpreterContext ctx, InterpLimbBones lb, int limbIndex)
    {
        var res = ctx.res;
        var color = CreatureInterpreter.DebugPartColors
            ? CreatureInterpreter.DebugColorFor(ctx.pieces.Count + limbIndex)
            : CreatureInterpreter.ResolveColor(ctx, lb.colorRole);
        var P = new Vector3[] { ctx.bones[lb.a].pos, ctx.bones[lb.b].pos, LimbTipGeo(ctx, lb) };
        var BI = new int[] { lb.a, lb.b, lb.c };
        var L = new float[3];
        L[1] = (P[1] - P[0]).magnitude; L[2] = L[1] + (P[2] - P[1]).magnitude;
        float totalLen = Mathf.Max(L[2], 0.0001f);
        var chainTs = new float[] { 0f, L[1] / totalLen, 1f };
        int loftRings = res.limbRings;
        var centers = new Vector3[loftRings];
        var radii = new float[loftRings];
        var rw = new BoneWeight[loftRings];
        for (int r = 0; r < loftRings; r++)
        {
            // f is the ring's fraction of the total arc length; limbRings is at least 5.
            float f = (float)r / (loftRings - 1);
            float arc = f * totalLen;
            // The arc position selects the upper or lower segment. With L[1] = 0.3 and a total of
            // 0.4, f = 0.5 gives arc 0.2, so segment 0 at tSeg ≈ 0.67.
            int seg = arc <= L[1] ? 0 : 1;
            float span = Mathf.Max(L[seg + 1] - L[seg], 0.0001f);
            float tSeg = (arc - L[seg]) / span;
            centers[r] = Vector3.Lerp(P[seg], P[seg + 1], tSeg);
            // Radius tapers from 1.06 to 0.88 × thickness and is rounded by sin^0.35. At f = 0,
            // sin(0.3)^0.35 ≈ 0.65, so the first ring is about 0.69 × thickness.
            radii[r] = lb.thickness * Mathf.Lerp(1.06f, 0.88f, f)
                       * Mathf.Pow(Mathf.Sin(Mathf.Lerp(0.3f, Mathf.PI - 0.3f, f)), 0.35f);
            // Weights use the same arc fractions (0, elbow share, 1) as the kind-3 skin descriptor
            // in BuildSdfPrims.
            rw[r] = CreatureSkinning.SpineWeight(f, chainTs, BI);
        }
        EmitRings(ctx, centers, radii, res.limbRadial, color, rw, radii[0] * 0.8f, radii[loftRings - 1] * 0.8f);
    }

    static void EmitStraightTube(CreatureInterpreterContext ctx, Vector3 a, Vector3 b, float ra, float rb,
                                 int rings, int radial, Color32 color, BoneWeight[] ringWeights, BoneWeight rigid, bool cone)
    {
        var centers = new Vector3[rings];
        var radii = new float[rings];
        var rw = ringWeights;
        // Without per-ring weights, every ring gets the same rigid weight.
        if (rw == null)
        {
            rw = new BoneWeight[rings];
            for (int r = 0; r < rings; r++) rw[r] = rigid;
        }
        for (int r = 0; r < rings; r++)
        {
            float t = (float)r / (rings - 1);
            centers[r] = Vector3.Lerp(a, b, t);
            // The cone profile ends sharper than it starts: the factor is about 0.78 at t = 0 and
            // about 0.53 at t = 1. Plain tubes use RoundEnds instead.
            radii[r] = Mathf.Lerp(ra, rb, t) * (cone ? Mathf.Pow(Mathf.Sin(Mathf.Lerp(0.45f, Mathf.PI - 0.12f, t)), 0.3f) : RoundEnds(t));
        }
        // Cones close the tip with a smaller cap (0.35 of the last radius instead of 0.7).
        EmitRings(ctx, centers, radii, radial, color, rw, radii[0] * 0.7f, radii[rings - 1] * (cone ? 0.35f : 0.7f));
    }

    /// <summary>Lofte des anneaux : repère calculé par anneau, tube vcol+skinné pincé.</summary>
    public static void EmitRings(CreatureInterpreterContext ctx, Vector3[] centers, float[] radii, int radial,
                                  Color32 color, BoneWeight[] rw, float capStart, float capEnd)
    {
        int n = centers.Length;
        var type = new Vector3[n];
        var bin = new Vector3[n];
        var rx = new float[n];
        var ry = new float[n];
        for (int r = 0; r < n; r++)
        {
            // The tangent is a central difference between neighbouring centers, one-sided at the
            // first and last ring.
            Vector3 tan = CreaturePrimitives.SafeNormalize(centers[Mathf.Min(r + 1, n - 1)] - centers[Mathf.Max(r - 1, 0)], Vector3.up);
            // When the tangent is within about 18° of vertical (|dot| ≥ 0.95), the reference axis
            // switches to forward so the cross product does not collapse.
            Vector3 up = Mathf.Abs(Vector3.Dot(tan, Vector3.up)) < 0.95f ? Vector3.up : Vector3.forward;
            type[r] = CreaturePrimitives.SafeNormalize(Vector3.Cross(up, tan), Vector3.right);
            bin[r] = CreaturePrimitives.SafeNormalize(Vector3.Cross(tan, type[r]), Vector3.forward);
            // A radius floor of 0.004 keeps rings from collapsing. Equal rx and ry give circular
            // cross sections.
            float rr = Mathf.Max(radii[r], 0.004f);
            rx[r] = rr; ry[r] = rr;
        }
        CreaturePrimitives.AddLoftedTube(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights,
            centers, type, bin, rx, ry, 2f, radial, color, rw, Mathf.Max(capStart, 0f), Mathf.Max(capEnd, 0f));
    }

    public static BoneWeight SpineWeightAt(CreatureInterpreterContext ctx, Vector3 p)
    {
        // The point is projected onto the spine axis and divided by its length. Points before or
        // beyond the spine clamp to t = 0 or 1.
        float t = Mathf.Clamp01(Vector3.Dot(p - ctx.spineOrigin, ctx.spineDir) / ctx.spineLen);
        return CreatureSkinning.SpineWeight(t, ctx.spineTs, ctx.spineIdx);
    }

    static float RoundEnds(float t)
    {
        // Tubes pinch toward both ends: the factor is 1 at mid-length and sin(0.25)^0.45 ≈ 0.53 at
        // t = 0 and t = 1.
        return Mathf.Pow(Mathf.Sin(Mathf.Lerp(0.25f, Mathf.PI - 0.25f, t)), 0.45f);
    }
}

/// <summary>
/// CreatureInterpreter — RÉSOLUTION : anneaux et subdivisions de chaque forme,
/// mis à l'échelle par mul (choisi pour rester sous le budget de 20 000 verts estimés).
/// </summary>
internal class CreatureInterpreterResolution
{
    /// <summary>
    /// mul is the detail scale SelectResolution tried; ChainRings also uses it.
    /// </summary>
    public float mul;
    public int bodyRings, bodyRadial;
    public int headLon, headLat, sphLon, sphLat;
    public int tubeRings, tubeRadial, chainRadial;
    public int limbRings, limbRadial;
    public int eyeLon, eyeLat, pupLon, pupLat, catchLon, catchLat;
    public int browRadial, mouthRadial;

    /// <summary>
    /// Each count is a base value × m, rounded and floored at a minimum. At m = 0.3, bodyRings
    /// gives round(7.2) = 7, which equals its floor, and bodyRadial gives round(7.8) = 8.
    /// </summary>
    public CreatureInterpreterResolution(float m)
    {
        mul = m;
        bodyRings = Mathf.Max(7, Mathf.RoundToInt(24 * m));
        bodyRadial = Mathf.Max(8, Mathf.RoundToInt(26 * m));
        headLon = Mathf.Max(8, Mathf.RoundToInt(26 * m)); headLat = Mathf.Max(6, Mathf.RoundToInt(20 * m));
        sphLon = Mathf.Max(6, Mathf.RoundToInt(20 * m)); sphLat = Mathf.Max(5, Mathf.RoundToInt(15 * m));
        tubeRings = Mathf.Max(5, Mathf.RoundToInt(15 * m)); tubeRadial = Mathf.Max(6, Mathf.RoundToInt(17 * m));
        chainRadial = Mathf.Max(6, Mathf.RoundToInt(15 * m));
        limbRings = Mathf.Max(5, Mathf.RoundToInt(17 * m)); limbRadial = Mathf.Max(6, Mathf.RoundToInt(15 * m));
        eyeLon = Mathf.Max(7, Mathf.RoundToInt(18 * m)); eyeLat = Mathf.Max(6, Mathf.RoundToInt(14 * m));
        pupLon = Mathf.Max(6, Mathf.RoundToInt(13 * m)); pupLat = Mathf.Max(5, Mathf.RoundToInt(11 * m));
        catchLon = Mathf.Max(6, Mathf.RoundToInt(8 * m)); catchLat = Mathf.Max(5, Mathf.RoundToInt(6 * m));
        browRadial = Mathf.Max(5, Mathf.RoundToInt(9 * m)); mouthRadial = Mathf.Max(5, Mathf.RoundToInt(9 * m));
    }

    /// <summary>4 anneaux par segment à l'échelle mul, au moins segments + 1.</summary>
    public int ChainRings(int segments)
    {
        // Three segments at mul 1 give 12 rings. At mul 0.3, round(3.6) = 4 equals segments + 1.
        return Mathf.Max(segments + 1, Mathf.RoundToInt(4f * segments * mul));
    }
}
