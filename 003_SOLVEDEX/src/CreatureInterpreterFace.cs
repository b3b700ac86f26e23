/*
 * Builds a creature's face on the signed-distance body in two passes, and Place must run before
 * Emit. Place finds a face center and a local frame (normal, up, right) on the head surface. It
 * lays out one to four eyes in that frame, snaps them onto the skin and adds eye, pupil and
 * optional brow bones. It also positions the mouth. Emit reads those placements and bones, tints
 * blush into vertices already in the buffers, then appends eye, brow and mouth geometry rigidly
 * skinned to the bones Place created.
 */
using UnityEngine;

internal static class CreatureInterpreterFace
{
    private static readonly Color32 EyeWhite = new Color32(248, 250, 255, 0);

    private static readonly Color32 PupilColor = new Color32(30, 26, 38, 0);

    private static readonly Color32 CatchWhite = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, 0);

    private static readonly Color32 BrowColor = new Color32(52, 40, 56, 0);

    private static readonly Color32 MouthDark = new Color32(46, 32, 44, 0);

    private static readonly Color32 FangWhite = new Color32(250, 246, 238, 0);

    public static void Place(CreatureInterpreterContext ctx)
    {
        InterpFace face = ctx.face;
        float headRadius = ctx.headRadius;
        Vector3 headCenter = ctx.headCenter;
        // An explicit anchor is clamped to 1.2 head radii from the head center. Otherwise the face
        // starts in front of the head, slightly above center; with headRadius 0.5 that offset is
        // (0, 0.025, 0.35).
        Vector3 p = (face.hasAnchor ? (headCenter + Vector3.ClampMagnitude(face.anchor, headRadius * 1.2f)) : (headCenter + new Vector3(0f, headRadius * 0.05f, headRadius * 0.7f)));
        Vector3 vector = ProjectToSkin(ctx, p);
        Vector3 vector2 = CreatureSdf.Gradient(ctx.prims, vector, ctx.blendK, 0.004f);
        // If the surface normal at the face points mostly sideways or backwards, it is bent 70%
        // toward +Z so the face still looks forward.
        if (vector2.z < 0.1f)
        {
            vector2 = CreaturePrimitives.SafeNormalize(Vector3.Lerp(vector2, Vector3.forward, 0.7f), Vector3.forward);
        }
        ctx.faceCenter = vector;
        ctx.faceNormal = vector2;
        // World up with its component along the normal removed, so faceUp lies in the skin's
        // tangent plane; falls back to world up if the normal is vertical.
        ctx.faceUp = CreaturePrimitives.SafeNormalize(Vector3.up - vector2 * Vector3.Dot(Vector3.up, vector2), Vector3.up);
        // With normal = forward and up = up this gives +X, so faceRight matches world right for a
        // front-facing head.
        ctx.faceRight = CreaturePrimitives.SafeNormalize(Vector3.Cross(ctx.faceUp, vector2), Vector3.right);
        float num = face.eyeSize * headRadius;
        float num2 = face.eyeSpacing * headRadius * 0.5f;
        // Half the eye spacing is kept at least 1.14 eye radii so neighbouring eyes cannot
        // overlap. Example: eyeSize 0.2, headRadius 1, eyeSpacing 0.3 gives num 0.2 and num2 0.15,
        // raised to 0.228.
        num2 = Mathf.Max(num2, num * 1.14f);
        Vector2[] array;
        // Layouts are 2D offsets in the face plane (x along faceRight, y along faceUp); any count
        // other than 1, 3 or 4 uses the two-eye layout.
        switch (face.eyeCount)
        {
            case 1:
                array = new Vector2[1] { Vector2.zero };
                break;
            case 3:
            {
                // The outer eye's edge (offset plus radius) is capped at 1.1 head radii; in the
                // example above min(0.228, 0.9) leaves 0.228.
                float num8 = Mathf.Min(num2, headRadius * 1.1f - num);
                array = new Vector2[3]
                {
                    new Vector2(0f - num8, 0f),
                    new Vector2(0f, num * 1.15f),
                    new Vector2(num8, 0f)
                };
                break;
            }
            case 4:
            {
                // The outer pair sits at 1.5 times the spacing and slightly raised, so the cap is
                // divided by 1.5 to keep their edges within 1.15 head radii.
                float num6 = Mathf.Min(num2, (headRadius * 1.15f - num) / 1.5f);
                array = new Vector2[4]
                {
                    new Vector2((0f - 1.5f) * num6, num * 0.3f),
                    new Vector2((0f - 0.55f) * num6, 0f),
                    new Vector2(0.55f * num6, 0f),
                    new Vector2(1.5f * num6, num * 0.3f)
                };
                break;
            }
            default:
            {
                float num3 = Mathf.Min(num2, headRadius * 1.1f - num);
                array = new Vector2[2]
                {
                    new Vector2(0f - num3, 0f),
                    new Vector2(num3, 0f)
                };
                break;
            }
        }
        SplitMix64 splitMix = ctx.faceRng;
        for (int i = 0; i < array.Length; i++)
        {
            splitMix.Range(-0.04f, 0.04f);
            Vector3 vector3 = vector + ctx.faceRight * array[i].x + ctx.faceUp * array[i].y;
            Vector3 vector4 = ProjectToSkin(ctx, vector3);
            Vector3 vector5 = CreatureSdf.Gradient(ctx.prims, vector4, ctx.blendK, 0.004f);
            InterpEyePlacement interpEyePlacement = new InterpEyePlacement();
            interpEyePlacement.pos = vector4;
            interpEyePlacement.normal = vector5;
            // -1, 0 or +1 with a small dead zone; the centered eye of the one- and three-eye
            // layouts gets 0, which later disables blush and pupil nudging for it.
            interpEyePlacement.sideSign = ((array[i].x < -0.001f) ? (-1) : ((array[i].x > 0.001f) ? 1 : 0));
            interpEyePlacement.eyeBone = CreatureInterpreter.AddBone(ctx, "Eye" + i, vector4, ctx.spineIdx[4]);
            // The pupil bone is a child of the eye bone, placed 0.55 eye radii out along the skin
            // normal, so pupil geometry follows eye motion.
            interpEyePlacement.pupilBone = CreatureInterpreter.AddBone(ctx, "Pupil" + i, vector4 + vector5 * (num * 0.55f), interpEyePlacement.eyeBone);
            if (face.brow != 0)
            {
                // Determined brows sit lower (1.15 eye radii above the eye) than the other styles
                // (1.35); every brow is lifted 0.2 eye radii off the skin.
                float num4 = ((face.brow == CreatureBrowStyle.Determined) ? 1.15f : 1.35f);
                Vector3 vector6 = vector4 + ctx.faceUp * (num * num4) + vector5 * (num * 0.2f);
                interpEyePlacement.browBone = CreatureInterpreter.AddBone(ctx, "Brow" + i, vector6, ctx.spineIdx[4]);
            }
            ctx.eyePlacements.Add(interpEyePlacement);
        }
        if (face.mouth != 0)
        {
            // The mouth sits 0.45 head radii below the face center along faceUp and is snapped to
            // the skin so later mouth geometry starts on the surface.
            Vector3 p2 = vector - ctx.faceUp * (headRadius * 0.45f);
            ctx.mouthPos = ProjectToSkin(ctx, p2);
            ctx.mouthNormal = CreatureSdf.Gradient(ctx.prims, ctx.mouthPos, ctx.blendK, 0.004f);
        }
    }

    public static void Emit(CreatureInterpreterContext ctx)
    {
        InterpFace face = ctx.face;
        CreatureInterpreterResolution res = ctx.res;
        float num = face.eyeSize * ctx.headRadius;
        // Blush runs first, so it only recolors vertices appended before Emit; the eye, brow and
        // mouth geometry added below is never tinted.
        if (face.blush)
        {
            PaintBlush(ctx, num);
        }
        for (int i = 0; i < ctx.eyePlacements.Count; i++)
        {
            InterpEyePlacement interpEyePlacement = ctx.eyePlacements[i];
            // Rotates local +Z onto the skin normal, so each ellipsoid's third scale axis becomes
            // its depth off the skin.
            Quaternion rot = SafeFromTo(Vector3.forward, interpEyePlacement.normal);
            if (face.beadEyes)
            {
                EmitBeadEye(ctx, interpEyePlacement, num, rot);
                if (interpEyePlacement.browBone >= 0)
                {
                    EmitBrow(ctx, interpEyePlacement, num);
                }
                continue;
            }
            // The eye white is pushed 0.12 eye radii out from the skin and flattened to 0.72 depth
            // so it bulges out of the head.
            Vector3 vector = interpEyePlacement.pos + interpEyePlacement.normal * (num * 0.12f);
            CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, vector, rot, new Vector3(num, num * 1.12f, num * 0.72f), res.eyeLon, res.eyeLat, EyeWhite, CreatureSkinning.Rigid(interpEyePlacement.eyeBone));
            Vector3 vector2;
            switch (face.pupil)
            {
                case CreaturePupilStyle.Big:
                    vector2 = new Vector3(num * 0.62f, num * 0.7f, num * 0.34f);
                    break;
                case CreaturePupilStyle.Slit:
                    vector2 = new Vector3(num * 0.2f, num * 0.75f, num * 0.3f);
                    break;
                default:
                    vector2 = new Vector3(num * 0.42f, num * 0.48f, num * 0.3f);
                    break;
            }
            Color32 color = ContrastingIris(ctx);
            // The iris is sized from the pupil. A slit iris is 1.9 times as wide and at most 0.85
            // eye radii tall. Other styles get at least 0.5 by 0.55. For the default pupil (0.42,
            // 0.48) this yields about (0.63, 0.68).
            Vector3 rot2 = ((face.pupil == CreaturePupilStyle.Slit) ? new Vector3(vector2.x * 1.9f, Mathf.Min(vector2.y * 1.12f, num * 0.85f), num * 0.26f) : new Vector3(Mathf.Max(vector2.x * 1.5f, num * 0.5f), Mathf.Max(vector2.y * 1.42f, num * 0.55f), num * 0.26f));
            // Layers are stacked outward along the normal (iris 0.42, pupil 0.55, catchlight 0.8
            // eye radii) so each one draws in front of the last.
            CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, vector + interpEyePlacement.normal * (num * 0.42f), rot, rot2, res.pupLon, res.pupLat, color, CreatureSkinning.Rigid(interpEyePlacement.pupilBone));
            float num2 = ((interpEyePlacement.sideSign == 0) ? 0f : ((float)interpEyePlacement.sideSign));
            // Shifts each side pupil 0.05 eye radii opposite its sideSign, that is toward the
            // face's center line.
            Vector3 vector3 = ctx.faceRight * (0f - num2 * num * 0.05f);
            CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, vector + interpEyePlacement.normal * (num * 0.55f) + vector3, rot, vector2, res.pupLon, res.pupLat, PupilColor, CreatureSkinning.Rigid(interpEyePlacement.pupilBone));
            float num3 = num * 0.24f;
            // The catchlight is up and toward -faceRight for every eye, so all highlights agree on
            // one light direction; it rides the pupil bone.
            Vector3 p = vector + interpEyePlacement.normal * (num * 0.8f) + ctx.faceUp * (num * 0.32f) - ctx.faceRight * (num * 0.22f);
            CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, p, rot, new Vector3(num3, num3 * 0.85f, num3 * 0.5f), res.catchLon, res.catchLat, CatchWhite, CreatureSkinning.Rigid(interpEyePlacement.pupilBone));
            if (interpEyePlacement.browBone >= 0)
            {
                EmitBrow(ctx, interpEyePlacement, num);
            }
        }
        EmitMouth(ctx);
    }

    private static void EmitBrow(CreatureInterpreterContext ctx, InterpEyePlacement eye, float eyeR)
    {
        Vector3 pos = ctx.bones[eye.browBone].pos;
        int num = ((eye.sideSign == 0) ? 1 : eye.sideSign);
        // vector points toward the face center (center eyes treated as side +1), so array[0] is
        // the brow's inner end and array[2] its outer end.
        Vector3 vector = ctx.faceRight * (0f - (float)num);
        float num2 = eyeR * 0.65f;
        float num3;
        float num4;
        float num5;
        // Offsets of the inner, middle and outer points along faceUp. Angry drops the inner end
        // and lifts the outer one. Sad does the reverse. Cute arches the middle. Determined and
        // any other style fall to the default and stay flat.
        switch (ctx.face.brow)
        {
            case CreatureBrowStyle.Cute:
                num3 = 0f;
                num4 = eyeR * 0.28f;
                num5 = 0f;
                break;
            case CreatureBrowStyle.Angry:
                num3 = 0f - eyeR * 0.42f;
                num4 = 0f - eyeR * 0.1f;
                num5 = eyeR * 0.12f;
                break;
            case CreatureBrowStyle.Sad:
                num3 = eyeR * 0.38f;
                num4 = eyeR * 0.05f;
                num5 = 0f - eyeR * 0.15f;
                break;
            default:
                num3 = 0f;
                num4 = 0f;
                num5 = 0f;
                break;
        }
        Vector3[] array = new Vector3[3]
        {
            pos + vector * num2 + ctx.faceUp * num3,
            pos + ctx.faceUp * num4,
            pos - vector * num2 + ctx.faceUp * num5
        };
        float num6 = eyeR * 0.16f;
        for (int i = 0; i < array.Length; i++)
        {
            Vector3 vector2 = ProjectToSkin(ctx, array[i]);
            Vector3 vector3 = CreatureSdf.Gradient(ctx.prims, vector2, ctx.blendK, 0.004f);
            // Each control point is snapped to the skin and raised 0.55 of the tube radius so the
            // brow tube sits on the surface instead of sinking in.
            array[i] = vector2 + vector3 * (num6 * 0.55f);
        }
        // Thickness tapers to 0.8 at both ends.
        float[] radii = new float[3]
        {
            num6 * 0.8f,
            num6,
            num6 * 0.8f
        };
        BoneWeight[] boneWeights = new BoneWeight[3]
        {
            CreatureSkinning.Rigid(eye.browBone),
            CreatureSkinning.Rigid(eye.browBone),
            CreatureSkinning.Rigid(eye.browBone)
        };
        CreatureInterpreterGeometry.EmitRings(ctx, array, radii, ctx.res.browRadial, BrowColor, boneWeights, num6 * 0.4f, num6 * 0.4f);
    }

    private static void EmitMouth(CreatureInterpreterContext ctx)
    {
        CreatureMouthStyle mouth = ctx.face.mouth;
        if (mouth == CreatureMouthStyle.None)
        {
            return;
        }
        float headRadius = ctx.headRadius;
        Vector3 mouthPos = ctx.mouthPos;
        Vector3 mouthNormal = ctx.mouthNormal;
        Vector3 faceUp = ctx.faceUp;
        Vector3 faceRight = ctx.faceRight;
        BoneWeight w = CreatureSkinning.Rigid(ctx.spineIdx[4]);
        if (mouth == CreatureMouthStyle.Smile || mouth == CreatureMouthStyle.Grumpy)
        {
            float num = headRadius * ((mouth == CreatureMouthStyle.Smile) ? 0.28f : 0.24f);
            // The curve offset is num2*(x*x - 0.5). For Smile with headRadius 1, the ends rise to
            // +0.08 and the middle dips to -0.08, giving a U. Grumpy negates num2 and flips it.
            float num2 = headRadius * 0.16f * ((mouth == CreatureMouthStyle.Smile) ? 1f : (-1f));
            float[] array = new float[5] { -1f, -0.5f, 0f, 0.5f, 1f };
            Vector3[] array2 = new Vector3[5];
            float[] array3 = new float[5];
            float num3 = headRadius * 0.036f;
            // Thickness profile along the mouth, thinnest (0.55) at the corners.
            float[] array4 = new float[5] { 0.55f, 0.9f, 1f, 0.9f, 0.55f };
            BoneWeight[] array5 = new BoneWeight[5] { w, w, w, w, w };
            for (int i = 0; i < 5; i++)
            {
                float num4 = num2 * (array[i] * array[i] - 0.5f);
                // Every mouth point is lifted 0.02 head radii along the mouth normal to stay just
                // above the skin.
                array2[i] = mouthPos + faceRight * (array[i] * num) + faceUp * num4 + mouthNormal * (headRadius * 0.02f);
                array3[i] = num3 * array4[i];
            }
            CreatureInterpreterGeometry.EmitRings(ctx, array2, array3, ctx.res.mouthRadial, MouthDark, array5, num3 * 0.5f, num3 * 0.5f);
        }
        else if (mouth == CreatureMouthStyle.Open)
        {
            CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, mouthPos + mouthNormal * (headRadius * 0.02f), SafeFromTo(Vector3.forward, mouthNormal), new Vector3(headRadius * 0.16f, headRadius * 0.11f, headRadius * 0.05f), 7, 5, MouthDark, w);
        }
        else if (mouth == CreatureMouthStyle.Beak)
        {
            // The beak base starts slightly above the mouth point and 0.04 head radii inside the
            // head. The tip reaches 0.45 head radii forward and drops 0.08. Radii taper from 0.2
            // to 0.025 in the palette accent color.
            Vector3 vector = mouthPos + faceUp * (headRadius * 0.06f) - mouthNormal * (headRadius * 0.04f);
            Vector3 vector2 = vector + mouthNormal * (headRadius * 0.45f) - faceUp * (headRadius * 0.08f);
            Vector3[] array6 = new Vector3[3]
            {
                vector,
                Vector3.Lerp(vector, vector2, 0.5f),
                vector2
            };
            float[] radii = new float[3]
            {
                headRadius * 0.2f,
                headRadius * 0.13f,
                headRadius * 0.025f
            };
            BoneWeight[] boneWeights = new BoneWeight[3] { w, w, w };
            CreatureInterpreterGeometry.EmitRings(ctx, array6, radii, 6, ctx.palette.accentColor, boneWeights, headRadius * 0.04f, headRadius * 0.01f);
        }
        else
        {
            if (mouth != CreatureMouthStyle.Fangs)
            {
                return;
            }
            // j takes only -1 and +1: two fangs 0.13 head radii either side of the mouth center,
            // each hanging 0.16 downward and tapering to a point.
            for (int j = -1; j <= 1; j += 2)
            {
                Vector3 vector3 = mouthPos + faceRight * ((float)j * headRadius * 0.13f) + faceUp * (headRadius * 0.03f) + mouthNormal * (headRadius * 0.02f);
                Vector3 vector4 = vector3 - faceUp * (headRadius * 0.16f) + mouthNormal * (headRadius * 0.02f);
                Vector3[] array7 = new Vector3[3]
                {
                    vector3,
                    Vector3.Lerp(vector3, vector4, 0.5f),
                    vector4
                };
                float[] radii2 = new float[3]
                {
                    headRadius * 0.05f,
                    headRadius * 0.032f,
                    headRadius * 0.008f
                };
                BoneWeight[] array8 = new BoneWeight[3] { w, w, w };
                CreatureInterpreterGeometry.EmitRings(ctx, array7, radii2, 5, FangWhite, array8, headRadius * 0.012f, headRadius * 0.004f);
            }
        }
    }

    private static void EmitBeadEye(CreatureInterpreterContext ctx, InterpEyePlacement eye, float eyeR, Quaternion rot)
    {
        CreatureInterpreterResolution res = ctx.res;
        Vector3 vector = eye.pos + eye.normal * (eyeR * 0.1f);
        Color32 col = new Color32(48, 40, 52, 0);
        // Bead eyes are a single dark ellipsoid on the eye bone plus two pupil-bone highlights, a
        // large one upper-left and a small one lower-right, with no iris or pupil.
        CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, vector, rot, new Vector3(eyeR * 0.8f, eyeR * 0.88f, eyeR * 0.52f), res.eyeLon, res.eyeLat, col, CreatureSkinning.Rigid(eye.eyeBone));
        float num = eyeR * 0.26f;
        Vector3 p = vector + eye.normal * (eyeR * 0.44f) + ctx.faceUp * (eyeR * 0.3f) - ctx.faceRight * (eyeR * 0.22f);
        CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, p, rot, new Vector3(num, num * 0.9f, num * 0.5f), res.catchLon, res.catchLat, CatchWhite, CreatureSkinning.Rigid(eye.pupilBone));
        float num2 = eyeR * 0.12f;
        Vector3 p2 = vector + eye.normal * (eyeR * 0.46f) - ctx.faceUp * (eyeR * 0.26f) + ctx.faceRight * (eyeR * 0.2f);
        CreaturePrimitives.AddEllipsoid(ctx.verts, ctx.normals, ctx.colors, ctx.tris, ctx.weights, p2, rot, new Vector3(num2, num2, num2 * 0.5f), res.catchLon, res.catchLat, CatchWhite, CreatureSkinning.Rigid(eye.pupilBone));
    }

    private static void PaintBlush(CreatureInterpreterContext ctx, float eyeR)
    {
        Color32 color = new Color32(byte.MaxValue, 152, 160, 0);
        float num = eyeR * 0.72f;
        for (int i = 0; i < ctx.eyePlacements.Count; i++)
        {
            InterpEyePlacement interpEyePlacement = ctx.eyePlacements[i];
            if (interpEyePlacement.sideSign == 0)
            {
                continue;
            }
            // The blush center is 1.22 eye radii below each side eye and 0.72 outward; centered
            // eyes are skipped above.
            Vector3 vector = interpEyePlacement.pos - ctx.faceUp * (eyeR * 1.22f) + ctx.faceRight * ((float)interpEyePlacement.sideSign * eyeR * 0.72f);
            for (int j = 0; j < ctx.verts.Count; j++)
            {
                float magnitude = (ctx.verts[j] - vector).magnitude;
                // Vertices farther than 1.4 * 0.72 (about 1.01) eye radii are skipped; every
                // vertex is checked once per side eye.
                if (!(magnitude > num * 1.4f))
                {
                    // The facing weight ramps from 0 to 1 as the vertex normal's dot with the face
                    // normal goes from 0.05 to 0.35, so backward-facing skin stays untinted.
                    float num2 = Mathf.Clamp01((Vector3.Dot(ctx.normals[j], ctx.faceNormal) - 0.05f) / 0.3f);
                    float num3 = Mathf.Clamp01(1f - magnitude / (num * 1.4f));
                    num3 = num3 * num3 * (3f - 2f * num3);
                    // Smoothstep distance falloff times facing, capped at 0.55. A fully facing
                    // vertex halfway out has falloff 0.5 and blends 0.275 toward blush; weights of
                    // 0.01 or less are skipped.
                    float num4 = num3 * num2 * 0.55f;
                    if (!(num4 <= 0.01f))
                    {
                        Color32 a = ctx.colors[j];
                        Color32 color2 = Color32.Lerp(a, color, num4);
                        // The original vertex alpha is kept and only RGB is tinted.
                        color2.a = a.a;
                        ctx.colors[j] = color2;
                    }
                }
            }
        }
    }

    private static Color32 ContrastingIris(CreatureInterpreterContext ctx)
    {
        Color32 baseColor = ctx.palette.baseColor;
        Color32 accentColor = ctx.palette.accentColor;
        Color.RGBToHSV(new Color((float)(int)baseColor.r / 255f, (float)(int)baseColor.g / 255f, (float)(int)baseColor.b / 255f), out var H, out var S, out var _);
        Color.RGBToHSV(new Color((float)(int)accentColor.r / 255f, (float)(int)accentColor.g / 255f, (float)(int)accentColor.b / 255f), out var H2, out var S2, out var _);
        Color32 result;
        // DeltaAngle wraps around, so hues of 350 and 10 degrees count as 20 apart. When base and
        // accent hues are within 55 degrees, the iris uses the base hue turned by about 120
        // degrees at fixed saturation 0.62 and value 0.88. Otherwise the accent is blended 30%
        // toward a warm white.
        if (Mathf.Abs(Mathf.DeltaAngle(H * 360f, H2 * 360f)) < 55f)
        {
            Color color = Color.HSVToRGB(Mathf.Repeat(H + 0.333f, 1f), 0.62f, 0.88f);
            result = new Color32((byte)Mathf.RoundToInt(color.r * 255f), (byte)Mathf.RoundToInt(color.g * 255f), (byte)Mathf.RoundToInt(color.b * 255f), 0);
        }
        else
        {
            result = Color32.Lerp(accentColor, new Color32(byte.MaxValue, 252, 240, 0), 0.3f);
        }
        result.a = 0;
        return result;
    }

    private static Vector3 ProjectToSkin(CreatureInterpreterContext ctx, Vector3 p)
    {
        // Up to three damped steps along the SDF gradient, each moving 0.85 of the signed
        // distance. If the gradient is near unit length on a flat patch, 0.1 off shrinks to 0.015,
        // then 0.00225, then about 0.0003. The loop stops early once the distance is under 0.0015,
        // and the result may stay slightly off the surface.
        for (int i = 0; i < 3; i++)
        {
            float num = CreatureSdf.Eval(ctx.prims, p, ctx.blendK);
            if (Mathf.Abs(num) < 0.0015f)
            {
                break;
            }
            Vector3 vector = CreatureSdf.Gradient(ctx.prims, p, ctx.blendK, 0.004f);
            p -= vector * (num * 0.85f);
        }
        return p;
    }

    private static Quaternion SafeFromTo(Vector3 from, Vector3 to)
    {
        // For nearly opposite vectors FromToRotation has no unique axis, so a fixed 180-degree
        // turn about world up is used; every caller passes forward, which is perpendicular to that
        // axis.
        if (Vector3.Dot(from, to) < -0.999f)
        {
            return Quaternion.AngleAxis(180f, Vector3.up);
        }
        return Quaternion.FromToRotation(from, to);
    }
}
