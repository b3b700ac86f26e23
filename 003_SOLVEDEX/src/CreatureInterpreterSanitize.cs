/*
 * Turns a loosely specified `CreatureScript` into a `CreatureInterpreterContext` by filling
 * defaults, clamping every number into fixed ranges and logging a warning for each repair. The
 * whole build is rejected (null is returned) only when the script is null, has an unknown
 * `dslVersion`, or lacks a body or head. `Run` drives everything in order: it adds chibi defaults,
 * builds the body in slot 0 and the head in slot 1, then sanitizes the other parts. It then
 * resolves surface-attached parts against their parents, which may append clones, and finally
 * fills limbs, face and patterns. The parts list in the context is shared state that grows during
 * anchoring, and several helpers rely on slots 0 and 1 always holding body and head.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sanitisation du CreatureScript émis par Claude : bornes, défauts, whitelist.
/// Aucun chemin ne plante — un créon dégradé reste meilleur qu'un fallback.
/// </summary>
internal static class CreatureInterpreterSanitize
{
    /// <summary>
    /// Returns either null or a fully populated context. Any other field problem is repaired in
    /// place rather than causing a rejection.
    /// </summary>
    public static CreatureInterpreterContext Run(CreatureScript script, ulong seed)
    {
        if (script == null)
        {
            Debug.LogError("[CreatureInterpreter] Script null");
            return null;
        }
        // Only versions 1, 2 and 3 are accepted. Any other value rejects the script instead of
        // guessing how to read it.
        if (script.dslVersion < 1 || script.dslVersion > 3)
        {
            Debug.LogError("[CreatureInterpreter] dslVersion inconnue : " + script.dslVersion +
                " (accepté " + 1 + ".." + 3 + ")");
            return null;
        }

        // A null parts array becomes an empty one so the chibi branch can still build a creature
        // from defaults. Without chibi, an empty list is rejected at the check further down.
        ScriptPart[] rawParts = script.parts != null ? script.parts : new ScriptPart[0];
        ScriptLimb[] rawLimbs = script.limbs;

        // ---------- bodyPlan chibi : parts/limbs absents → défauts compatibles V2 ----------
        if (Lower(script.bodyPlan) == "chibi")
        {
            // Detects whether the script already supplies a body or a head. Null entries count as
            // role "", and roles are compared trimmed and lowercased.
            bool hasBody = false;
            bool hasHead = false;
            for (int i = 0; i < rawParts.Length; i++)
            {
                string r = rawParts[i] != null ? Lower(rawParts[i].role) : "";
                hasBody |= r == "body";
                hasHead |= r == "head";
            }
            // Defaults are only inserted for missing roles, so they never shadow a script's own
            // body or head, even though they are placed ahead of the script parts.
            var withDefaults = new List<ScriptPart>(rawParts.Length + 2);
            if (!hasBody)
            {
                // The default capsule body has radii 0.44 and 0.32, so `bodyRadius` later becomes
                // (0.44+0.32)/2 = 0.38 at heightClass 1. Its pos and end are still scaled by
                // heightClass like any script part.
                withDefaults.Add(new ScriptPart
                {
                    role = "body", prim = "capsule",
                    pos = new[] { 0f, 0.38f, 0.03f }, end = new[] { 0f, 0.60f, -0.02f },
                    ra = 0.44f, rb = 0.32f, colorRole = "base", blendCapMul = 1f
                });
            }
            // The default head is surface-attached to the body. Its final radius is 0.92 times the
            // body's local radius at the contact point, then clamped into the head range.
            if (!hasHead)
            {
                // V4 : tête assise sur l'épaule avant (ancrée sur le body au résolveur)
                withDefaults.Add(new ScriptPart
                {
                    role = "head", parentRole = "body", prim = "sphere",
                    surfaceAttach = 1, dir = new[] { 0f, 1f, 0.22f },
                    radRel = 0.92f,
                    colorRole = "base", blendCapMul = 1f
                });
            }
            for (int i = 0; i < rawParts.Length; i++) withDefaults.Add(rawParts[i]);
            rawParts = withDefaults.ToArray();

            // Limbs are generated only when the script gives none. A script's own limb list is
            // passed through untouched.
            if (rawLimbs == null || rawLimbs.Length == 0)
            {
                string loco = Lower(script.locomotion);
                var legs = new List<ScriptLimb>(4);
                // With hover locomotion the result is an empty (not null) limb array, so the
                // creature gets no limbs.
                if (loco != "hover")
                {
                    legs.Add(new ScriptLimb { kind = "leg", anchor = new[] { 0.16f, 0.17f, 0.03f },
                        length = 0.24f, thickness = 0.115f, mirrorX = 1, colorRole = "base" });
                    // walk4 and walk6 both yield exactly two mirrored leg entries, front at z 0.03
                    // and rear at z -0.2. Every other locomotion yields one leg entry plus a
                    // mirrored arm, whose weapon ends up only on the +x copy.
                    if (loco == "walk4" || loco == "walk6")
                    {
                        legs.Add(new ScriptLimb { kind = "leg", anchor = new[] { 0.16f, 0.17f, -0.2f },
                            length = 0.24f, thickness = 0.115f, mirrorX = 1, colorRole = "base" });
                    }
                    else
                    {
                        legs.Add(new ScriptLimb { kind = "arm", anchor = new[] { 0.47f, 0.42f, 0f },
                            length = 0.16f, thickness = 0.08f, mirrorX = 1, holdsWeapon = 1, colorRole = "ink" });
                    }
                }
                rawLimbs = legs.ToArray();
            }
        }

        // Reached with an empty list only for non-chibi scripts, because the chibi branch always
        // adds a body and a head.
        if (rawParts.Length == 0)
        {
            Debug.LogError("[CreatureInterpreter] Aucune pièce (parts vide)");
            return null;
        }

        ScriptPart bodySrc = null;
        ScriptPart headSrc = null;
        // Keeps the first body and the first head in declaration order. Later duplicates are
        // warned here and dropped by the role check in the slot loop below.
        for (int i = 0; i < rawParts.Length; i++)
        {
            ScriptPart p = rawParts[i];
            if (p == null) continue;
            string role = Lower(p.role);
            if (role == "body") { if (bodySrc == null) bodySrc = p; else Debug.LogWarning("[CreatureInterpreter] body dupliqué — seul le premier est gardé"); }
            else if (role == "head") { if (headSrc == null) headSrc = p; else Debug.LogWarning("[CreatureInterpreter] head dupliqué — seul le premier est gardé"); }
        }
        if (bodySrc == null || headSrc == null)
        {
            Debug.LogError("[CreatureInterpreter] Pièces obligatoires manquantes (body et head requis)");
            return null;
        }

        var ctx = new CreatureInterpreterContext();
        ctx.source = script;
        ctx.seed = seed;

        // Four generators are forked from one root with ids 1 to 4, so the same seed reproduces
        // the same shape, palette, face and pattern draws.
        var root = new SplitMix64(seed);
        ctx.shapeRng = root.Fork(1);
        ctx.paletteRng = root.Fork(2);
        ctx.faceRng = root.Fork(3);
        ctx.patternRng = root.Fork(4);

        // Zero or negative becomes 1, then the value is clamped: 2 becomes 1.25 and 0.5 becomes
        // 0.8. It must be set before `SanitizePart`, which scales positions with it.
        float hc = script.heightClass;
        if (hc <= 0f) hc = 1f;
        ctx.heightClass = Mathf.Clamp(hc, 0.8f, 1.25f);

        string detail = Lower(script.skinDetail);
        // Unknown details fall back to None. Empty and "none" do so without a warning.
        switch (detail)
        {
            case "scales": ctx.skinDetail = CreatureSkinDetail.Scales; break;
            case "fur": ctx.skinDetail = CreatureSkinDetail.Fur; break;
            case "rocky": ctx.skinDetail = CreatureSkinDetail.Rocky; break;
            case "jelly": ctx.skinDetail = CreatureSkinDetail.Jelly; break;
            default:
                if (detail.Length > 0 && detail != "none")
                    Debug.LogWarning("[CreatureInterpreter] skinDetail inconnu '" + detail + "' → none");
                ctx.skinDetail = CreatureSkinDetail.None;
                break;
        }
        // Strength is 0 when there is no detail. Otherwise a value of 0 or less defaults to 0.5,
        // then is clamped to 0.1..1, so 3 becomes 1.
        ctx.skinDetailStrength = ctx.skinDetail == CreatureSkinDetail.None
            ? 0f : Mathf.Clamp(script.skinDetailStrength > 0f ? script.skinDetailStrength : 0.5f, 0.1f, 1f);

        // pièce 0 = body (jamais surfaceAttach : coordonnées absolues)
        ctx.parts = new List<InterpPart>(24);
        // The 0.3 argument only feeds the non-body branches, so the body's own defaults apply
        // here. `bodyRadius` is the mean of the end radii for axis shapes or ra for a sphere, and
        // every later radius clamp scales from it, so it must exist before the head and other
        // parts.
        InterpPart body = SanitizePart(ctx, bodySrc, true, false, 0.3f);
        ctx.parts.Add(body);
        ctx.bodyRadius = body.hasEnd ? (body.ra + body.rb) * 0.5f : body.ra;

        // pièce 1 = head (rattachée au body)
        InterpPart head = SanitizePart(ctx, headSrc, false, true, ctx.bodyRadius);
        ctx.parts.Add(head);
        if (head.surfaceAttach)
        {
            ResolveAnchorPart(ctx, head, body, true);
        }
        // Read after anchoring, because anchoring rewrites the head's ra and rb.
        ctx.headRadius = ctx.parts[1].hasEnd ? (ctx.parts[1].ra + ctx.parts[1].rb) * 0.5f : ctx.parts[1].ra;

        // autres pièces (ancrage par parentRole résolu en passe 2 ; slots 2+, plafond 24)
        for (int i = 0; i < rawParts.Length; i++)
        {
            ScriptPart p = rawParts[i];
            if (p == null || p == bodySrc || p == headSrc) continue;
            string role = Lower(p.role);
            if (role == "body" || role == "head") continue;

            // The cap of 24 includes body and head, leaving 22 declared slots. Array expansion can
            // later grow the list up to 40.
            if (ctx.parts.Count >= 24)
            {
                Debug.LogWarning("[CreatureInterpreter] Plus de " + 24 + " pièces — le surplus est ignoré");
                break;
            }
            ctx.parts.Add(SanitizePart(ctx, p, false, false, ctx.bodyRadius));
        }

        // Runs only after all slots exist, because a parentRole may name a part declared later in
        // the script.
        ResolveSurfaceAnchors(ctx);

        // Limbs need slot 0 and `bodyRadius`, which is why they come after the parts.
        SanitizeLimbs(ctx, script, rawLimbs);
        // The chibi flag lets an empty eyeStyle default to bead eyes.
        SanitizeFace(ctx, script.face, Lower(script.bodyPlan) == "chibi");
        SanitizePatterns(ctx, script.patterns);
        return ctx;
    }

    // ---------------- pièces ----------------

    private static InterpPart SanitizePart(CreatureInterpreterContext ctx, ScriptPart src,
        bool isBody, bool isHead, float bodyRa)
    {
        // Body and head get forced roles, and the head's parent is always the body whatever the
        // script says. Other parts default to role "part" and no parent, and every part defaults
        // to colour role "base".
        var p = new InterpPart();
        p.role = isBody ? "body" : (isHead ? "head" : LowerOr(src.role, "part"));
        p.parentRole = isBody ? "" : (isHead ? "body" : LowerOr(src.parentRole, ""));
        p.colorRole = LowerOr(src.colorRole, "base");

        // Any unrecognised primitive becomes a sphere. An empty value does so silently.
        string prim = Lower(src.prim);
        p.prim = prim == "capsule" ? CreaturePrimKind.Capsule
               : (prim == "cone" ? CreaturePrimKind.Cone : CreaturePrimKind.Sphere);
        if (prim != "sphere" && prim != "capsule" && prim != "cone" && prim.Length > 0)
            Debug.LogWarning("[CreatureInterpreter] prim inconnue '" + prim + "' (" + p.role + ") → sphere");

        // surfaceAttach interdit sur la racine : body est TOUJOURS en coordonnées absolues
        if (src.surfaceAttach == 1 && isBody)
            Debug.LogWarning("[CreatureInterpreter] surfaceAttach interdit sur body (racine) → coordonnées absolues");
        // Surface parts store only relative values (direction, length and radius ratios) that
        // anchoring resolves later. Other parts get absolute coordinates right here.
        bool surface = src.surfaceAttach == 1 && !isBody;
        p.surfaceAttach = surface;

        if (surface)
        {
            // A zero or near-zero direction becomes up. Any other direction is normalised, so
            // (0,2,0) becomes (0,1,0).
            Vector3 dir = ReadVec3(src.dir, Vector3.up);
            p.dir = dir.sqrMagnitude < 0.0001f ? Vector3.up : dir.normalized;
            // lenRel defaults to 1.2, and radRel to 0.8 for the head or 0.35 otherwise. taper is
            // rb/ra when both radii are given (ra 0.2 and rb 0.1 give 0.5), else 0.35 for cones
            // and 1 otherwise. Anchoring later sets rb = ra × taper.
            p.lenRel = Mathf.Clamp(src.lenRel > 0f ? src.lenRel : 1.2f, 0.1f, 4f);
            p.radRel = Mathf.Clamp(src.radRel > 0f ? src.radRel : (isHead ? 0.8f : 0.35f), 0.05f, 1.5f);
            p.taper = (src.ra > 0f && src.rb > 0f) ? Mathf.Clamp(src.rb / src.ra, 0.05f, 1.2f)
                : (p.prim == CreaturePrimKind.Cone ? 0.35f : 1f);
            // At this stage this only marks axis-shaped primitives. The actual pos and end are
            // computed at anchoring.
            p.hasEnd = p.prim != CreaturePrimKind.Sphere;
        }
        else
        {
            // The default position (0,0.6,0) is height-scaled before envelope clamping, so at
            // heightClass 1.25 it becomes (0,0.75,0).
            p.pos = ClampToEnvelope(ApplyHeightClass(
                ReadVec3(src.pos, new Vector3(0f, 0.6f, 0f)), ctx.heightClass));
            // Capsules and cones need an end with at least three components, otherwise they are
            // demoted to spheres. Any NaN end component falls back to the matching pos component.
            p.hasEnd = p.prim != CreaturePrimKind.Sphere && src.end != null && src.end.Length >= 3;
            if (p.hasEnd)
            {
                p.end = ClampToEnvelope(ApplyHeightClass(ReadVec3(src.end, p.pos), ctx.heightClass));
                // A squared length under 0.0001 means end lies within 0.01 of pos. This can happen
                // when both points clamp to the same envelope edge.
                if ((p.end - p.pos).sqrMagnitude < 0.0001f)
                {
                    Debug.LogWarning("[CreatureInterpreter] end confondu avec pos (" + p.role + ") → sphere");
                    p.prim = CreaturePrimKind.Sphere;
                    p.hasEnd = false;
                }
            }
            else if (p.prim != CreaturePrimKind.Sphere)
            {
                Debug.LogWarning("[CreatureInterpreter] " + p.prim + " sans end (" + p.role + ") → sphere");
                p.prim = CreaturePrimKind.Sphere;
            }
            // Spheres keep end equal to pos, so any pos/end midpoint computed elsewhere is still
            // the centre.
            if (!p.hasEnd) p.end = p.pos;

            // Default radii are 0.3 for the body, 0.8 × bodyRa for the head and 0.35 × bodyRa for
            // other parts. rb defaults to ra, or to 35% of ra for cones: with bodyRa 0.38, a cone
            // without radii gets ra 0.133 and rb ≈ 0.047.
            float defRa = isBody ? 0.3f : (isHead ? bodyRa * 0.8f : bodyRa * 0.35f);
            float rra = src.ra > 0f ? src.ra : defRa;
            float rrb = src.rb > 0f ? src.rb : (p.prim == CreaturePrimKind.Cone ? rra * 0.35f : rra);
            if (isBody)
            {
                p.ra = Mathf.Clamp(rra, 0.14f, 0.55f);
                p.rb = Mathf.Clamp(rrb, 0.14f, 0.55f);
            }
            else if (isHead)
            {
                // With bodyRa 0.38 the head range is [0.114, 0.6]. Surface-anchored heads use the
                // same bounds during anchoring.
                float hmin = Mathf.Max(0.08f, bodyRa * 0.3f);
                float hmax = Mathf.Min(0.6f, bodyRa * 1.6f);
                p.ra = Mathf.Clamp(rra, hmin, hmax);
                p.rb = Mathf.Clamp(rrb, hmin, hmax);
            }
            else
            {
                // Other parts may reach 1.25 × bodyRa. The rb floor is lower than the ra floor so
                // tips can taper finer than bases.
                p.ra = Mathf.Clamp(rra, 0.012f, bodyRa * 1.25f);
                p.rb = Mathf.Clamp(rrb, 0.006f, bodyRa * 1.25f);
            }
        }

        // A value of 0 or less takes the default: 1 for body and head, 0.6 for other parts. The
        // result is then clamped to 0.12..1.
        float blendDef = isBody ? 1f : (isHead ? 1f : 0.6f);
        p.blendCapMul = Mathf.Clamp(src.blendCapMul > 0f ? src.blendCapMul : blendDef, 0.12f, 1f);
        p.wobble = Mathf.Clamp01(src.wobble);

        // Segment chains are capped at 8. They need a pos→end axis and are never allowed on body
        // or head, while 0 and 1 both mean rigid.
        int segments = src.segments > 1 ? Mathf.Min(src.segments, 8) : 1;
        if ((isBody || isHead) && segments > 1)
        {
            Debug.LogWarning("[CreatureInterpreter] segments>1 interdit sur " + p.role + " → 1");
            segments = 1;
        }
        else if (segments > 1 && !p.hasEnd)
        {
            Debug.LogWarning("[CreatureInterpreter] chaîne sans axe pos→end (" + p.role + ") → rigide");
            segments = 1;
        }
        p.segments = segments;
        // Mirroring is never applied to body or head. Any non-zero mirrorX, including negative
        // values, enables it.
        p.mirror = (isBody || isHead || src.mirrorX == 0) ? 0 : 1;

        // V4 : répétition (ailerons dorsaux). Clones sur la surface du PARENT à l'expansion.
        int count = src.count > 1 ? Mathf.Min(src.count, 12) : 1;
        if (count > 1 && (isBody || isHead))
        {
            Debug.LogWarning("[CreatureInterpreter] count>1 interdit sur " + p.role + " → 1");
            count = 1;
        }
        if (count > 1 && !p.surfaceAttach)
        {
            Debug.LogWarning("[CreatureInterpreter] count>1 sans surfaceAttach (" + p.role + ") → pièce unique");
            count = 1;
        }
        p.arrayCount = count;

        // V5 : générateurs répétés à fort impact visuel depuis peu de tokens
        string mode = Lower(src.arrayMode);
        p.arrayMode = mode == "fan" ? (int)CreatureArrayMode.Fan
            : (mode == "cluster" ? (int)CreatureArrayMode.Cluster
            : (mode == "shell" ? (int)CreatureArrayMode.Shell : (int)CreatureArrayMode.Row));
        if (mode.Length > 0 && mode != "row" && mode != "fan" && mode != "cluster" && mode != "shell")
            Debug.LogWarning("[CreatureInterpreter] arrayMode inconnu '" + mode + "' (" + p.role + ") → row");
        // Values of 0 or less take defaults of 0.5 for spread and 0.55 for taper. They are then
        // clamped to [0.05,1] and [0.15,1].
        p.arraySpread = Mathf.Clamp(src.arraySpread > 0f ? src.arraySpread : 0.5f, 0.05f, 1f);
        p.arrayTaper = Mathf.Clamp(src.arrayTaper > 0f ? src.arrayTaper : 0.55f, 0.15f, 1f);
        string template = Lower(src.template);
        // The wing template needs surface anchoring, because its segments are built by rotating
        // the attach direction about the parent's axis.
        p.templateWing = template == "wing";
        if (p.templateWing && !p.surfaceAttach)
        {
            Debug.LogWarning("[CreatureInterpreter] template wing sans surfaceAttach (" + p.role + ") → pièce brute");
            p.templateWing = false;
        }
        // V5 : modifiers de forme par template (oreilles)
        if (template == "ear")
        {
            bool exists = false;
            for (int i = 0; i < ctx.earPaints.Count; i++)
            {
                exists |= ctx.earPaints[i].role == p.role;
            }
            if (!exists)
            {
                CreatureEarPaint paint = new CreatureEarPaint();
                paint.role = p.role;
                ctx.earPaints.Add(paint);
            }
        }
        // Unknown templates leave the part as an ordinary primitive.
        if (template.Length > 0 && template != "wing" && template != "ear" && template != "none")
            Debug.LogWarning("[CreatureInterpreter] template inconnu '" + template + "' (" + p.role + ") → pièce brute");

        return p;
    }

    /// <summary>
    /// Works as repeated passes: each pass resolves every surface part whose parent is either
    /// absolute or already resolved, and the loop stops after a pass resolves nothing. For
    /// fin→tail→body declared fin first, pass 1 resolves the tail, pass 2 the fin, and pass 3 ends
    /// the loop. Parts appended by expansion are resolved when created, so later passes skip them.
    /// </summary>
    private static void ResolveSurfaceAnchors(CreatureInterpreterContext ctx)
    {
        bool progress = true;
        while (progress)
        {
            progress = false;
            for (int i = 2; i < ctx.parts.Count; i++)
            {
                InterpPart part = ctx.parts[i];
                if (!part.surfaceAttach || part.anchorResolved) continue;
                InterpPart parent = FindParentPart(ctx, part);
                // Non-surface parents count as ready from the start.
                if (parent.surfaceAttach && !parent.anchorResolved) continue; // attend le parent
                if (part.templateWing) ExpandWing(ctx, part, parent);
                else if (part.arrayCount > 1) ExpandArray(ctx, i, part, parent);
                else ResolveAnchorPart(ctx, part, parent, false);
                progress = true;
            }
        }
        // cycle d'ancrage (parentRole le désignant lui-même ou une chaîne fermée) → body
        for (int i = 2; i < ctx.parts.Count; i++)
        {
            InterpPart part = ctx.parts[i];
            if (!part.surfaceAttach || part.anchorResolved) continue;
            Debug.LogWarning("[CreatureInterpreter] cycle d'ancrage (" + part.role + ") → ancré sur body");
            ResolveAnchorPart(ctx, part, ctx.parts[0], false);
        }
    }

    /// <summary>
    /// An empty parent or "body" maps to slot 0 and "head" to slot 1. Other roles take the first
    /// match in list order from slot 2, skipping the part itself, and an unknown role falls back to
    /// the body with a warning. Clones share their source's role, so naming an expanded array finds
    /// whichever same-role slot comes first.
    /// </summary>
    private static InterpPart FindParentPart(CreatureInterpreterContext ctx, InterpPart part)
    {
        string pr = part.parentRole;
        if (string.IsNullOrEmpty(pr) || pr == "body") return ctx.parts[0];
        if (pr == "head") return ctx.parts[1];
        for (int i = 2; i < ctx.parts.Count; i++)
        {
            if (ctx.parts[i] == part) continue;
            if (ctx.parts[i].role == pr) return ctx.parts[i];
        }
        Debug.LogWarning("[CreatureInterpreter] parentRole introuvable '" + pr + "' (" + part.role + ") → ancré sur body");
        return ctx.parts[0];
    }

    // Depuis le centre du parent
    private static void ResolveAnchorPart(CreatureInterpreterContext ctx, InterpPart part, InterpPart parent, bool isHead)
    {
        // For axis shapes the centre is the midpoint of pos and end.
        Vector3 parentCenter = parent.hasEnd ? (parent.pos + parent.end) * 0.5f : parent.pos;
        ResolveAnchorPartFrom(ctx, part, parent, isHead, parentCenter);
    }

    // V4 : ancrage depuis un point libre
    private static void ResolveAnchorPartFrom(CreatureInterpreterContext ctx, InterpPart part,
        InterpPart parent, bool isHead, Vector3 origin)
    {
        // contact is the point where the ray from origin along dir leaves the parent's surface.
        Vector3 dir = part.dir;
        Vector3 contact = origin + dir * SurfaceDistance(parent, origin, dir);

        // Sizes follow the parent's thickness at the contact point, with a floor of 0.02, so
        // children on a thin tail tip come out smaller than children on its base.
        float parentRadiusLocal = Mathf.Max(0.02f, LocalRadius(parent, contact));
        float ra = part.radRel * parentRadiusLocal;

        if (isHead)
        {
            // Heads ignore the collar rule and use the same absolute head range as `SanitizePart`.
            ra = Mathf.Clamp(ra, Mathf.Max(0.08f, ctx.bodyRadius * 0.3f), Mathf.Min(0.6f, ctx.bodyRadius * 1.6f));
        }
        else
        {
            // A child may be at most 90% as wide as its parent locally. For example, local radius
            // 0.2 with radRel 1.5 gives 0.3, which is cut to 0.18.
            float maxNeckRa = parentRadiusLocal * 0.9f;
            if (ra > maxNeckRa)
            {
                Debug.LogWarning("[CreatureInterpreter] règle du col : " + part.role + " trop large pour son parent — rayon " +
                    ra.ToString("F3") + " → " + maxNeckRa.ToString("F3"));
                ra = maxNeckRa;
            }
            ra = Mathf.Clamp(ra, 0.012f, ctx.bodyRadius * 1.25f);
        }

        part.ra = ra;
        // rb follows taper, with a floor of 0.006.
        part.rb = Mathf.Max(0.006f, ra * part.taper);

        if (part.prim == CreaturePrimKind.Sphere)
        {
            // The sphere's centre sits 0.75 ra outside the contact, so a quarter of its radius
            // sinks into the parent. With ra 0.1 and contact at y 0.5 pointing up, the centre
            // lands at y 0.575.
            part.pos = ClampToEnvelope(contact + dir * (ra * 0.75f));
            part.end = part.pos;
            part.hasEnd = false;
        }
        else
        {
            // Length is lenRel × the parent's local radius, and at least 0.6 ra. The base starts
            // 0.25 ra inside the parent so the root overlaps it. With local radius 0.3, lenRel 1.2
            // and ra 0.105, the length is 0.36.
            float length = Mathf.Max(part.lenRel * parentRadiusLocal, ra * 0.6f);
            Vector3 baseCenter = contact - dir * (ra * 0.25f);
            part.pos = ClampToEnvelope(baseCenter);
            part.end = ClampToEnvelope(baseCenter + dir * length);
            // Envelope clamping can squash both ends together. The part then becomes a sphere, and
            // any segment chain is dropped because a chain needs an axis.
            if ((part.end - part.pos).sqrMagnitude < 0.0001f)
            {
                Debug.LogWarning("[CreatureInterpreter] pièce ancrée écrasée à l'enveloppe (" + part.role + ") → sphere");
                part.prim = CreaturePrimKind.Sphere;
                part.hasEnd = false;
                part.end = part.pos;
                if (part.segments > 1) part.segments = 1;
            }
        }
        // `ResolveSurfaceAnchors` depends on this flag both to skip finished parts and to release
        // their children.
        part.anchorResolved = true;
    }

    // V4 : générateurs répétés — les clones partagent la forme résolue, ancrage individuel
    private static void ExpandArray(CreatureInterpreterContext ctx, int index, InterpPart part, InterpPart parent)
    {
        // Reset first so the original slot, now element 0, is never expanded a second time.
        int count = part.arrayCount;
        part.arrayCount = 1;

        // plafond global de pièces dynamiques (le slot lui-même y est compté)
        int room = 40 - ctx.parts.Count;
        if (count - 1 > room)
        {
            Debug.LogWarning("[CreatureInterpreter] générateur '" + part.role + "' tronqué à " +
                (room + 1) + " éléments (plafond " + 40 + " pièces expansées)");
            count = Mathf.Max(1, room + 1);
        }

        // The base values are captured before element 0, which is the slot itself, gets
        // overwritten in the loop.
        Vector3 baseDir = part.dir;
        float baseLen = part.lenRel;
        float baseRad = part.radRel;

        // centre et axe du parent
        Vector3 parentCenter = parent.hasEnd ? (parent.pos + parent.end) * 0.5f : parent.pos;
        // The axis is zero for sphere parents. The modes test its length to decide whether to fall
        // back to a computed axis.
        Vector3 parentAxis = parent.hasEnd ? (parent.end - parent.pos).normalized : Vector3.zero;

        for (int i = 0; i < count; i++)
        {
            InterpPart clone = i == 0 ? part : CloneArrayElement(part);
            // For count 5, t runs 0, 0.25, 0.5, 0.75, 1 and spread runs -1, -0.5, 0, 0.5, 1. With
            // arrayTaper 0.55 the size factors are 0.55, 0.775, 1, 0.775, 0.55, so the outer
            // elements shrink most.
            float t = count == 1 ? 0.5f : (float)i / (count - 1); // 0..1
            float spread = (t - 0.5f) * 2f; // -1..1
            float taper = Mathf.Lerp(1f, part.arrayTaper, Mathf.Abs(spread));

            Vector3 dir = baseDir;
            Vector3 origin = parentCenter;

            if (part.arrayMode == (int)CreatureArrayMode.Shell)
            {
                // carquois / faisceau : cône serré autour de l'axe dorsal, pointes vers l'arrière
                float k = part.arraySpread;
                // cos falls as i grows, so each later element leans further off the cone axis.
                // With count 4 and spread 0.5 the step factor is 0.51: element 0 gets cos ≈ 0.936
                // and element 3 gets ≈ 0.554.
                float cosCone = 1f - (i + 0.5f) / count * (0.72f * k + 0.15f);
                float sinCone = Mathf.Sqrt(Mathf.Max(0f, 1f - cosCone * cosCone));
                float phi = i * 2.399963f; // angle d'or
                Vector3 local = new Vector3(sinCone * Mathf.Cos(phi), cosCone, sinCone * Mathf.Sin(phi));
                // Rotates the cone built around +y onto the fixed axis (0,0.55,-0.835), which
                // points up and toward negative z.
                dir = Quaternion.FromToRotation(Vector3.up, new Vector3(0f, 0.55f, -0.835f).normalized) * local;
                if (dir.z > 0.03f) dir.z = 0.03f; // jamais de dard vers l'avant
                if (parent.hasEnd) // départ étagé le long de l'axe du parent
                    origin = Vector3.Lerp(parent.pos, parent.end, 0.35f + 0.5f * Mathf.Repeat(i * 0.618034f, 1f));
                // Shell taper uses each element's centred position rather than spread, because its
                // index spacing differs.
                taper = Mathf.Lerp(1f, part.arrayTaper, Mathf.Abs((i + 0.5f) / count - 0.5f) * 2f);
            }
            else if (part.arrayMode == (int)CreatureArrayMode.Cluster)
            {
                // nodule irrégulier : déviations aléatoires réglées (mûres, fleurs), taille 0.7..1.05
                SplitMix64 rng = new SplitMix64(ctx.seed ^ (ulong)((index + 1) * 7919 + (i + 1) * 104729));
                // Deviations of up to ±45° are scaled by spread, so spread 0.5 allows ±22.5° in
                // each direction.
                float yaw = rng.Range(-45f, 45f) * part.arraySpread;
                float pitch = rng.Range(-45f, 45f) * part.arraySpread;
                Vector3 axisA = ClusterAxis(dir, parentAxis);
                Vector3 axisB = Vector3.Cross(dir, axisA).normalized;
                dir = Quaternion.AngleAxis(yaw, axisA) * (Quaternion.AngleAxis(pitch, axisB) * dir);
                // A size factor up to 1.05 lets some nodules come out slightly larger than the
                // base part.
                taper = rng.Range(0.7f, 1.05f);
                if (parent.hasEnd)
                    origin = Vector3.Lerp(parent.pos, parent.end, 0.5f + rng.Range(-0.35f, 0.35f) * part.arraySpread);
            }
            else if (part.arrayMode == (int)CreatureArrayMode.Fan)
            {
                // éventail d'axes implantés : rotation autour de l'axe du parent (crête, collerette)
                Vector3 axis = parentAxis.sqrMagnitude > 0.5f ? parentAxis : FanAxisOnSphere(dir);
                dir = Quaternion.AngleAxis(spread * 65f * part.arraySpread, axis) * dir;
            }
            else if (parent.hasEnd)
                // Row/axe : rangée étagée le long de l'axe du parent
                origin = Vector3.Lerp(parent.pos, parent.end, 0.5f + spread * 0.45f * part.arraySpread);
            else
                // Row/sphère : arc le long du méridien
                dir = Quaternion.AngleAxis(spread * 70f * part.arraySpread, RowAxisOnSphere(dir)) * dir;

            // The floors of 0.1 and 0.05 match the lower clamps in `SanitizePart`, so tapered
            // elements never fall below them.
            clone.dir = dir.sqrMagnitude < 0.0001f ? Vector3.up : dir.normalized;
            clone.lenRel = Mathf.Max(0.1f, baseLen * taper);
            clone.radRel = Mathf.Max(0.05f, baseRad * taper);

            // Each element is anchored from its own origin, so row, cluster and shell elements
            // root at different points on the parent.
            ResolveAnchorPartFrom(ctx, clone, parent, false, origin);

            if (i == 0) continue; // le slot d'origine est déjà dans la liste
            ctx.parts.Add(clone);
        }
    }

    // V5 : template wing — 3 segments qui s'effilent, écartés de 24° puis 46° vers l'arrière.
    private static void ExpandWing(CreatureInterpreterContext ctx, InterpPart part, InterpPart parent)
    {
        // Cleared so the resolution passes never expand this part again.
        part.templateWing = false; // garde défensive
        Vector3 dir = part.dir;
        float len = part.lenRel;
        float rad = part.radRel;
        // Uses the parent's axis, or for sphere parents a tangent derived from world up.
        Vector3 parentAxis = parent.hasEnd ? (parent.end - parent.pos).normalized : FanAxisOnSphere(dir);

        // Segment 0 is the part itself. Segments 1 and 2 shrink to 76% and 55% of its length and
        // 85% and 70% of its radius.
        float[] lenMul = { 1f, 0.76f, 0.55f };
        float[] radMul = { 1f, 0.85f, 0.7f };
        float[] yaw = { 0f, 24f, 46f };
        for (int i = 0; i < 3; i++)
        {
            InterpPart seg = i == 0 ? part : CloneArrayElement(part);
            if (i > 0)
            {
                // Both rotation signs are tried and the one with the lower z is kept. The tips
                // therefore sweep toward negative z whichever side the wing is on.
                Vector3 a = Quaternion.AngleAxis(yaw[i], parentAxis) * dir;
                Vector3 b = Quaternion.AngleAxis(-yaw[i], parentAxis) * dir;
                seg.dir = (a.z < b.z ? a : b).normalized; // côté arrière
                seg.lenRel = len * lenMul[i];
                seg.radRel = rad * radMul[i];
                seg.blendCapMul = Mathf.Max(part.blendCapMul, 0.45f); // les bouts restent soudés à l'aile
                seg.segments = 1;
                seg.wobble = 0f;
            }
            // Every segment is anchored from the parent's centre, not from the previous segment,
            // so all three root on the parent.
            ResolveAnchorPart(ctx, seg, parent, false);
            if (i > 0) ctx.parts.Add(seg);
        }
    }

    /// <summary>
    /// Copies shape and appearance and forces surfaceAttach on. Position, radii and the resolved
    /// flag are not copied, because the anchoring call that follows sets them.
    /// </summary>
    private static InterpPart CloneArrayElement(InterpPart src)
    {
        return new InterpPart
        {
            role = src.role, parentRole = src.parentRole, colorRole = src.colorRole,
            prim = src.prim, blendCapMul = src.blendCapMul, wobble = src.wobble,
            mirror = src.mirror, segments = src.segments, surfaceAttach = true,
            dir = src.dir, lenRel = src.lenRel, radRel = src.radRel,
            taper = src.taper, hasEnd = src.hasEnd
        };
    }

    /// <summary>
    /// Projects world right onto the plane perpendicular to dir. A squared length under 0.01 means
    /// dir lies nearly along x, so forward is used instead: dir (1,0,0) gives (0,0,1).
    /// </summary>
    private static Vector3 RowAxisOnSphere(Vector3 dir)
    {
        // tangente world-right projetée (fallback forward si dir quasi alignée)
        Vector3 t = Vector3.right - dir * Vector3.Dot(Vector3.right, dir);
        if (t.sqrMagnitude < 0.01f) t = Vector3.forward - dir * Vector3.Dot(Vector3.forward, dir);
        return t.normalized;
    }

    /// <summary>
    /// Same projection using world up, with world right as the fallback. Dir (0,0,1) gives the axis
    /// (0,1,0).
    /// </summary>
    private static Vector3 FanAxisOnSphere(Vector3 dir)
    {
        Vector3 t = Vector3.up - dir * Vector3.Dot(Vector3.up, dir);
        if (t.sqrMagnitude < 0.01f) t = Vector3.right - dir * Vector3.Dot(Vector3.right, dir);
        return t.normalized;
    }

    /// <summary>
    /// Prefers the parent's unit axis, or up for sphere parents, projected perpendicular to dir. If
    /// that degenerates, it falls back to the row tangent.
    /// </summary>
    private static Vector3 ClusterAxis(Vector3 dir, Vector3 parentAxis)
    {
        Vector3 a = parentAxis.sqrMagnitude > 0.5f ? parentAxis : Vector3.up;
        a = a - dir * Vector3.Dot(a, dir);
        if (a.sqrMagnitude < 0.01f) a = RowAxisOnSphere(dir);
        return a.normalized;
    }

    // distance de l'origine à la surface du parent le long de dir (bisection sur la SDF, 20 itérations)
    private static float SurfaceDistance(InterpPart parent, Vector3 origin, Vector3 dir)
    {
        // The search limit is the axis length plus the larger radius plus a 0.05 margin, which
        // reaches beyond any surface point when starting from inside the parent.
        float maxDist = (parent.hasEnd ? (parent.end - parent.pos).magnitude : 0f)
            + Mathf.Max(parent.ra, parent.rb) + 0.05f;
        // Bisection keeps inside at a negative distance and outside at a non-negative one. Twenty
        // halvings shrink the interval by about a million, so from a sphere's centre with ra 0.3
        // it converges to 0.3.
        float inside = 0f;
        float outside = maxDist;
        for (int i = 0; i < 20; i++)
        {
            float d = (inside + outside) * 0.5f;
            if (PartDistance(parent, origin + dir * d) < 0f) inside = d;
            else outside = d;
        }
        return (inside + outside) * 0.5f;
    }

    /// <summary>
    /// Signed distance to a segment whose radius varies linearly from ra to rb, negative inside.
    /// For a sphere at the origin with ra 0.3, the point (0,0.5,0) gives 0.2.
    /// </summary>
    private static float PartDistance(InterpPart part, Vector3 p)
    {
        Vector3 a = part.pos;
        Vector3 ab = part.hasEnd ? part.end - a : Vector3.zero;
        float abLen = Vector3.Dot(ab, ab);
        float t = abLen > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / abLen) : 0f;
        Vector3 closest = a + ab * t;
        return (p - closest).magnitude - Mathf.Lerp(part.ra, part.rb, t);
    }

    /// <summary>
    /// Uses the same clamped projection as `PartDistance`. For a capsule with ra 0.4 and rb 0.2, a
    /// point projecting to its middle gives 0.3.
    /// </summary>
    private static float LocalRadius(InterpPart part, Vector3 p)
    {
        Vector3 a = part.pos;
        Vector3 ab = part.hasEnd ? part.end - a : Vector3.zero;
        float abLen = Vector3.Dot(ab, ab);
        float t = abLen > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / abLen) : 0f;
        return Mathf.Lerp(part.ra, part.rb, t);
    }

    // ---------------- membres ----------------

    private static void SanitizeLimbs(CreatureInterpreterContext ctx, CreatureScript script, ScriptLimb[] limbs)
    {
        // The lists are created even when there are no limbs, so later readers get empty lists
        // instead of null.
        ctx.legs = new List<InterpLimbInstance>(6);
        ctx.arms = new List<InterpLimbInstance>(4);
        if (limbs == null) return;

        float bodyR = ctx.bodyRadius;
        // The body's top is its highest end plus its larger radius. For the default chibi body at
        // heightClass 1 that is 0.60 + 0.44 = 1.04.
        float bodyTop = ctx.parts[0].pos.y + ctx.parts[0].ra;
        if (ctx.parts[0].hasEnd)
            bodyTop = Mathf.Max(ctx.parts[0].pos.y, ctx.parts[0].end.y) + Mathf.Max(ctx.parts[0].ra, ctx.parts[0].rb);

        // legPairs counts accepted leg entries, mirrored or not, up to 3. armCount counts arm
        // entries up to 2, which allows at most 4 arm instances.
        int legPairs = 0;
        int armCount = 0;
        for (int i = 0; i < limbs.Length; i++)
        {
            ScriptLimb src = limbs[i];
            if (src == null) continue;
            string kind = Lower(src.kind);
            bool isLeg = kind == "leg";
            if (!isLeg && kind != "arm")
            {
                Debug.LogWarning("[CreatureInterpreter] membre de kind inconnu '" + kind + "' — ignoré");
                continue;
            }
            if (isLeg && legPairs >= 3)
            {
                Debug.LogWarning("[CreatureInterpreter] Plus de 3 paires de jambes — surplus ignoré");
                continue;
            }
            if (!isLeg && armCount >= 2)
            {
                Debug.LogWarning("[CreatureInterpreter] Plus de 2 entrées de bras — surplus ignoré");
                continue;
            }

            // Anchors are height-scaled and their x and z are clamped to ±1.1. Leg hips cannot
            // rise above the body's top, while arms may range over y 0.1..2.
            Vector3 anchor = ApplyHeightClass(
                ReadVec3(src.anchor, new Vector3(0.2f, isLeg ? 0.3f : 0.6f, 0f)), ctx.heightClass);
            anchor.x = Mathf.Clamp(anchor.x, -1.1f, 1.1f);
            anchor.z = Mathf.Clamp(anchor.z, -1.1f, 1.1f);
            anchor.y = isLeg
                ? Mathf.Clamp(anchor.y, 0.08f, Mathf.Max(0.1f, bodyTop))
                : Mathf.Clamp(anchor.y, 0.1f, 2f);

            // A leg's default length equals its hip height, so the foot reaches the ground.
            // Thickness scales with the body: with bodyR 0.38 the default is 0.1064 within [0.038,
            // 0.209].
            float length = Mathf.Clamp(src.length > 0f ? src.length : (isLeg ? anchor.y : bodyR * 1.4f), 0.08f, 1.5f);
            float thickness = Mathf.Clamp(src.thickness > 0f ? src.thickness : bodyR * 0.28f, bodyR * 0.1f, bodyR * 0.55f);
            string color = LowerOr(src.colorRole, "base");
            // Only arms can hold a weapon, and only when holdsWeapon is exactly 1.
            bool holds = !isLeg && src.holdsWeapon == 1;

            if (src.mirrorX != 0)
            {
                // The mirrored pair sits at ±|x|, pushed at least a quarter body radius off
                // centre: with bodyR 0.38 and x 0.05 the copies land at ±0.095. Only the +x copy
                // holds the weapon.
                float ox = Mathf.Max(Mathf.Abs(anchor.x), bodyR * 0.25f);
                AddLimbInstance(ctx, isLeg, new Vector3(-ox, anchor.y, anchor.z), -1, length, thickness, color, false, i);
                AddLimbInstance(ctx, isLeg, new Vector3(ox, anchor.y, anchor.z), 1, length, thickness, color, holds, i);
            }
            else
            {
                // Without mirroring the side comes from the sign of x, and x ≈ 0 counts as the +1
                // side.
                int side = anchor.x < -0.001f ? -1 : 1;
                AddLimbInstance(ctx, isLeg, anchor, side, length, thickness, color, holds, i);
            }
            if (isLeg) legPairs++; else armCount++;
        }

        // Sorting happens after all limbs are added, so the final leg order does not depend on
        // declaration order.
        ctx.legs.Sort(CompareLegs);
    }

    private static void AddLimbInstance(CreatureInterpreterContext ctx, bool isLeg, Vector3 anchor, int side,
        float length, float thickness, string colorRole, bool holdsWeapon, int order)
    {
        var inst = new InterpLimbInstance();
        inst.anchor = anchor;
        inst.side = side;
        inst.length = length;
        inst.thickness = thickness;
        inst.colorRole = colorRole;
        inst.holdsWeapon = holdsWeapon;
        // Both copies of a mirrored pair share the source index, which serves as the last
        // tie-breaker.
        inst.order = order;
        if (isLeg) ctx.legs.Add(inst); else ctx.arms.Add(inst);
    }

    // avant→arrière, gauche avant droite, puis ordre de déclaration
    private static int CompareLegs(InterpLimbInstance a, InterpLimbInstance b)
    {
        // Larger z sorts first. Two mirrored leg entries at z 0.03 and -0.2 therefore end up
        // ordered: front -x, front +x, rear -x, rear +x.
        if (a.anchor.z != b.anchor.z) return b.anchor.z.CompareTo(a.anchor.z);
        if (a.side != b.side) return a.side.CompareTo(b.side);
        return a.order.CompareTo(b.order);
    }

    // ---------------- visage ----------------

    private static void SanitizeFace(CreatureInterpreterContext ctx, ScriptFace src, bool chibi)
    {
        var face = new InterpFace();
        string style = src != null ? Lower(src.eyeStyle) : "";
        // Unknown styles warn and fall back to classic, which means beadEyes stays false.
        face.beadEyes = style == "bead" || (chibi && style.Length == 0);
        if (style.Length > 0 && style != "bead" && style != "classic")
            Debug.LogWarning("[CreatureInterpreter] eyeStyle inconnu '" + style + "' → classic");
        // Blush defaults to on, and only noBlush equal to exactly 1 turns it off.
        face.blush = src == null || src.noBlush != 1;

        // A missing face gets the same defaults as an empty one.
        if (src == null)
        {
            Debug.LogWarning("[CreatureInterpreter] face absente → visage par défaut (2 yeux)");
            face.eyeCount = 2;
            face.eyeSize = 0.24f;
            face.eyeSpacing = 0.55f;
            face.brow = CreatureBrowStyle.None;
            face.pupil = CreaturePupilStyle.Dot;
            face.mouth = CreatureMouthStyle.Smile;
            ctx.face = face;
            return;
        }

        // Unlike part positions, the face anchor is neither height-scaled nor clamped to the
        // envelope.
        face.hasAnchor = src.anchor != null && src.anchor.Length >= 3;
        if (face.hasAnchor) face.anchor = ReadVec3(src.anchor, Vector3.zero);

        // An eyeCount of 0 or less means 2, and larger values clamp, so 7 becomes 4. Size and
        // spacing values of 0 or less take their defaults before clamping.
        face.eyeCount = src.eyeCount <= 0 ? 2 : Mathf.Clamp(src.eyeCount, 1, 4);
        face.eyeSize = Mathf.Clamp(src.eyeSize > 0f ? src.eyeSize : 0.24f, 0.2f, 0.32f);
        face.eyeSpacing = Mathf.Clamp(src.eyeSpacing > 0f ? src.eyeSpacing : 0.55f, 0.3f, 1f);
        face.brow = ParseBrow(Lower(src.browStyle));
        face.pupil = ParsePupil(Lower(src.pupilStyle));
        face.mouth = ParseMouth(Lower(src.mouth));
        ctx.face = face;
    }

    // ---------------- motifs ----------------

    private static void SanitizePatterns(CreatureInterpreterContext ctx, ScriptPattern[] src)
    {
        // The list always exists and holds at most 4 patterns.
        ctx.patterns = new List<InterpPattern>(4);
        if (src == null) return;
        for (int i = 0; i < src.Length; i++)
        {
            ScriptPattern p = src[i];
            if (p == null) continue;
            // The limit is checked before parsing. Unknown kinds are skipped without using a slot,
            // but once 4 patterns are accepted the rest are dropped.
            if (ctx.patterns.Count >= 4)
            {
                Debug.LogWarning("[CreatureInterpreter] Plus de " + 4 + " motifs — surplus ignoré");
                break;
            }

            string kind = Lower(p.kind);
            CreaturePatternKind pk;
            switch (kind)
            {
                case "belly_gradient": pk = CreaturePatternKind.BellyGradient; break;
                case "spots": pk = CreaturePatternKind.Spots; break;
                case "stripes": pk = CreaturePatternKind.Stripes; break;
                case "mask": pk = CreaturePatternKind.Mask; break;
                case "socks": pk = CreaturePatternKind.Socks; break;
                case "muzzle": pk = CreaturePatternKind.Muzzle; break;
                case "front_panel": pk = CreaturePatternKind.FrontPanel; break;
                case "eye_disc": pk = CreaturePatternKind.EyeDisc; break;
                case "tail_tip": pk = CreaturePatternKind.TailTip; break;
                case "tail_rings": pk = CreaturePatternKind.TailRings; break;
                case "eye_mask": pk = CreaturePatternKind.EyeMask; break;
                default:
                    Debug.LogWarning("[CreatureInterpreter] motif inconnu '" + kind + "' — ignoré");
                    continue;
            }

            var pat = new InterpPattern();
            pat.kind = pk;
            // Belly-area patterns default to the "belly" colour, tail rings to "extremity", and
            // stripes, spots, mask, socks and eye mask to "accent".
            string defRole = pk == CreaturePatternKind.BellyGradient
                || pk == CreaturePatternKind.Muzzle
                || pk == CreaturePatternKind.FrontPanel
                || pk == CreaturePatternKind.EyeDisc
                || pk == CreaturePatternKind.TailTip ? "belly"
                : (pk == CreaturePatternKind.TailRings ? "extremity" : "accent");
            pat.colorRole = LowerOr(p.colorRole, defRole);
            // A scale of 0 or less means 1, then clamps to [0.25,3]. A strength of 0 or less means
            // 0.6, so an explicit 0 cannot switch a pattern off.
            pat.scale = Mathf.Clamp(p.scale > 0f ? p.scale : 1f, 0.25f, 3f);
            pat.strength = Mathf.Clamp01(p.strength > 0f ? p.strength : 0.6f);
            ctx.patterns.Add(pat);
        }
    }

    // ---------------- utilitaires ----------------

    private static CreatureBrowStyle ParseBrow(string s)
    {
        switch (s)
        {
            case "cute": return CreatureBrowStyle.Cute;
            case "angry": return CreatureBrowStyle.Angry;
            case "sad": return CreatureBrowStyle.Sad;
            case "determined": return CreatureBrowStyle.Determined;
        }
        // Empty and "none" fall back silently, while any other unknown value warns.
        if (!string.IsNullOrEmpty(s) && s != "none")
            Debug.LogWarning("[CreatureInterpreter] browStyle inconnu '" + s + "' → none");
        return CreatureBrowStyle.None;
    }

    private static CreaturePupilStyle ParsePupil(string s)
    {
        switch (s)
        {
            case "big": return CreaturePupilStyle.Big;
            case "slit": return CreaturePupilStyle.Slit;
        }
        // Empty and "dot" fall back silently, while any other unknown value warns.
        if (!string.IsNullOrEmpty(s) && s != "dot")
            Debug.LogWarning("[CreatureInterpreter] pupilStyle inconnu '" + s + "' → dot");
        return CreaturePupilStyle.Dot;
    }

    private static CreatureMouthStyle ParseMouth(string s)
    {
        switch (s)
        {
            case "smile": return CreatureMouthStyle.Smile;
            case "open": return CreatureMouthStyle.Open;
            case "beak": return CreatureMouthStyle.Beak;
            case "fangs": return CreatureMouthStyle.Fangs;
            case "grumpy": return CreatureMouthStyle.Grumpy;
        }
        // Empty and "none" fall back silently, while any other unknown value warns.
        if (!string.IsNullOrEmpty(s) && s != "none")
            Debug.LogWarning("[CreatureInterpreter] mouth inconnue '" + s + "' → none");
        return CreatureMouthStyle.None;
    }

    private static string Lower(string s)
    {
        // Trimming plus invariant lowercasing makes every keyword comparison ignore case and
        // surrounding spaces. Null becomes "".
        return string.IsNullOrEmpty(s) ? "" : s.Trim().ToLowerInvariant();
    }

    private static string LowerOr(string s, string fallback)
    {
        string v = Lower(s);
        // Empty or whitespace-only values get the fallback.
        return v.Length > 0 ? v : fallback;
    }

    private static Vector3 ReadVec3(float[] a, Vector3 fallback)
    {
        // Arrays shorter than 3 use the whole fallback, and any extra components are ignored.
        if (a == null || a.Length < 3) return fallback;
        // Each NaN component is replaced on its own, so [NaN, 1, 2] with fallback (0,0.6,0)
        // becomes (0,1,2).
        float x = float.IsNaN(a[0]) ? fallback.x : a[0];
        float y = float.IsNaN(a[1]) ? fallback.y : a[1];
        float z = float.IsNaN(a[2]) ? fallback.z : a[2];
        return new Vector3(x, y, z);
    }

    private static Vector3 ApplyHeightClass(Vector3 v, float hc)
    {
        // Height scales y by hc and x/z by the midpoint of 1 and 1/hc. At hc 1.25 that gives 0.9,
        // so (0.2,0.6,0) becomes (0.18,0.75,0); at hc 0.8 the horizontal factor is 1.125.
        float horizontal = Mathf.Lerp(1f, 1f / hc, 0.5f);
        return new Vector3(v.x * horizontal, v.y * hc, v.z * horizontal);
    }

    // boîte : x/z ±1.1, y 0.02..2
    private static Vector3 ClampToEnvelope(Vector3 v)
    {
        // Applied to part positions and ends. Limb anchors use their own clamps, and face anchors
        // are not clamped at all.
        return new Vector3(Mathf.Clamp(v.x, -1.1f, 1.1f), Mathf.Clamp(v.y, 0.02f, 2f), Mathf.Clamp(v.z, -1.1f, 1.1f));
    }
}
