/*
 * Appends procedural shapes to shared parallel lists: one position, normal, colour and bone weight
 * per vertex, plus triangles that index into those lists. Ellipsoid, capsule, cone and partial
 * torus each turn their shape into arrays of ring centres, ring axes and ring radii, then pass
 * them to AddLoftedTube. That method writes the ring vertices, the side quads and two end caps.
 * The leaf strip builds its own double-sided geometry. The noise, smoothing and normal tools then
 * change these lists in place, either for an index range or for the whole list.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Primitives paramètrables de sous-maillage.</summary>
public static class CreaturePrimitives
{
    // ----- Outillage de lofting (API publique partagée par les grammaires de structure et de contour) -----

    /// <summary>Lofte un tube super-ellipse entre anneaux ORDONNÉS (taper, variations de rayon intégrés).
    /// La vertex 0 est toujours l'anneau 0.</summary>
    public static void AddLoftedTube(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris,
        List<BoneWeight> weights, Vector3[] ringCenters, Vector3[] ringAxisA, Vector3[] ringAxisB,
        float[] ringRadiusA, float[] ringRadiusB, float superExponent, int radialSegments,
        Color32 color, BoneWeight[] ringWeights, float capExtentStart, float capExtentEnd)
    {
        // Every ring array must have at least ringCount entries, because all of them are indexed
        // by the same ring number.
        int ringCount = ringCenters != null ? ringCenters.Length : 0;
        if (ringCount < 2 || radialSegments < 3 || ringAxisA == null || ringAxisB == null
            || ringRadiusA == null || ringRadiusB == null || ringWeights == null
            || ringAxisA.Length < ringCount || ringAxisB.Length < ringCount
            || ringRadiusA.Length < ringCount || ringRadiusB.Length < ringCount
            || ringWeights.Length < ringCount)
        {
            Debug.LogError("[CreaturePrimitives] AddLoftedTube : paramètres invalides (ringCount=" + ringCount + ")");
            return;
        }

        // Vertices are laid out ring by ring: vertex (ring, seg) sits at baseIndex + ring *
        // radialSegments + seg. The quad and cap indices below depend on this layout.
        int baseIndex = verts.Count;
        float angleStep = (Mathf.PI * 2f) / radialSegments;

        for (int ring = 0; ring < ringCount; ring++)
        {
            // A tiny minimum radius stops the divisions by rA² and rB² in the gradient below from
            // blowing up when a ring has zero radius.
            float rA = Mathf.Max(ringRadiusA[ring], 0.0001f);
            float rB = Mathf.Max(ringRadiusB[ring], 0.0001f);
            for (int seg = 0; seg < radialSegments; seg++)
            {
                SuperEllipsePoint(seg * angleStep, rA, rB, superExponent, out float px, out float py);
                Vector3 p = ringCenters[ring] + ringAxisA[ring] * px + ringAxisB[ring] * py;
                // For the exponent-2 case this is the gradient of (x/rA)² + (y/rB)², which gives a
                // true ellipse normal even when the two radii differ.
                Vector3 gradient = ringAxisA[ring] * (px / (rA * rA)) + ringAxisB[ring] * (py / (rB * rB));
                verts.Add(p);
                normals.Add(SafeNormalize(gradient, ringAxisA[ring]));
                colors.Add(color);
                weights.Add(ringWeights[ring]);
            }
        }

        Vector3 tangentStart = SafeNormalize(ringCenters[1] - ringCenters[0], Vector3.up);
        Vector3 tangentEnd = SafeNormalize(ringCenters[ringCount - 1] - ringCenters[ringCount - 2], Vector3.up);
        // Reverses the winding when the ring frame A×B points along the tube direction. This keeps
        // every tube's triangles facing the same way whatever the handedness of its frame.
        bool flipWinding = Vector3.Dot(Vector3.Cross(ringAxisA[0], ringAxisB[0]), tangentStart) > 0f;

        for (int ring = 0; ring < ringCount - 1; ring++)
        {
            for (int seg = 0; seg < radialSegments; seg++)
            {
                // The modulo joins the last segment back to segment 0, so the tube closes with no
                // duplicated seam vertex.
                int seg2 = (seg + 1) % radialSegments;
                int a = baseIndex + ring * radialSegments + seg;
                int b = baseIndex + ring * radialSegments + seg2;
                int c = baseIndex + (ring + 1) * radialSegments + seg;
                int d = baseIndex + (ring + 1) * radialSegments + seg2;
                AddTri(tris, a, c, b, flipWinding);
                AddTri(tris, b, c, d, flipWinding);
            }
        }

        // The two cap centres are added after every ring vertex: the start cap at startCapCenter
        // and the end cap at startCapCenter + 1. Each is pushed out along its end tangent by a
        // non-negative extent, which rounds the end instead of leaving it flat.
        int startCapCenter = verts.Count;
        verts.Add(ringCenters[0] - tangentStart * Mathf.Max(0f, capExtentStart));
        normals.Add(-tangentStart);
        colors.Add(color);
        weights.Add(ringWeights[0]);
        verts.Add(ringCenters[ringCount - 1] + tangentEnd * Mathf.Max(0f, capExtentEnd));
        normals.Add(tangentEnd);
        colors.Add(color);
        weights.Add(ringWeights[ringCount - 1]);
        int lastRingStart = baseIndex + (ringCount - 1) * radialSegments;
        for (int seg = 0; seg < radialSegments; seg++)
        {
            int seg2 = (seg + 1) % radialSegments;
            AddTri(tris, startCapCenter, baseIndex + seg, baseIndex + seg2, flipWinding);
            // The end fan lists its ring vertices in the reverse order to the start fan, so both
            // caps face away from the tube.
            AddTri(tris, startCapCenter + 1, lastRingStart + seg2, lastRingStart + seg, flipWinding);
        }
    }

    /// <summary>Lofte un ellipsoïde (tête) via anneaux interpolés.</summary>
    public static void AddEllipsoid(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris, List<BoneWeight> weights,
        Vector3 pos, Quaternion rot, Vector3 radii, int lonSegments, int latSegments, Color32 color, BoneWeight weight)
    {
        if (lonSegments < 3 || latSegments < 3)
        {
            Debug.LogError("[CreaturePrimitives] AddEllipsoid : segments insuffisants");
            return;
        }

        // The poles are not rings. The lofted tube's cap centres take their place.
        int ringCount = latSegments - 1;
        Vector3 localUp = rot * Vector3.up;
        Vector3 localX = rot * Vector3.right;
        Vector3 localZ = rot * Vector3.forward;
        var ringCenters = new Vector3[ringCount];
        var ringAxisA = new Vector3[ringCount];
        var ringAxisB = new Vector3[ringCount];
        var ringRadiusA = new float[ringCount];
        var ringRadiusB = new float[ringCount];
        var ringWeights = new BoneWeight[ringCount];

        // Rings go from the bottom (theta near 0, centre at -radii.y) upward, so the tube
        // direction is localUp.
        for (int ring = 1; ring <= ringCount; ring++)
        {
            float theta = Mathf.PI * ring / latSegments;
            ringCenters[ring - 1] = pos + localUp * (-Mathf.Cos(theta)) * radii.y;
            ringRadiusA[ring - 1] = Mathf.Sin(theta) * radii.x;
            ringRadiusB[ring - 1] = Mathf.Sin(theta) * radii.z;
            ringAxisA[ring - 1] = localX;
            ringAxisB[ring - 1] = localZ;
            ringWeights[ring - 1] = weight;
        }

        // Puts each cap centre exactly on a pole. For example, with latSegments 8 the first ring
        // is at -cos(π/8)·ry ≈ -0.924·ry, and the extent (1 - 0.924)·ry = 0.076·ry moves the cap
        // centre to -ry.
        float capExtent = radii.y * (1f - Mathf.Cos(Mathf.PI / latSegments));
        AddLoftedTube(verts, normals, colors, tris, weights, ringCenters, ringAxisA, ringAxisB,
            ringRadiusA, ringRadiusB, 2f, lonSegments, color, ringWeights, capExtent, capExtent);
    }

    /// <summary>Lofte une capsule à extrémités hémisphériques (corps, bras). Le scale est un scale MONDE appliqué manuellement.</summary>
    public static void AddCapsule(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris, List<BoneWeight> weights,
        Vector3 pos, Quaternion rot, Vector3 scale, float radius, float cylinderHeight, int capRings, int radialSegments,
        Color32 color, BoneWeight weight)
    {
        if (capRings < 2 || radialSegments < 3)
        {
            Debug.LogError("[CreaturePrimitives] AddCapsule : segments insuffisants");
            return;
        }

        // The rings are capRings on the lower cap (the last one at full radius, at -halfHeight),
        // one full ring at +halfHeight, and capRings - 1 on the upper cap. That totals 2·capRings.
        int ringCount = capRings * 2;
        float halfHeight = cylinderHeight * 0.5f;
        var loftRadius = new float[ringCount];
        var loftY = new float[ringCount];
        int i = 0;
        for (int j = 1; j <= capRings; j++)
        {
            float theta = (Mathf.PI * 0.5f) * j / capRings;
            loftRadius[i] = radius * Mathf.Sin(theta);
            // For example, with radius 1, halfHeight 1 and capRings 2: j = 1 gives radius 0.707 at
            // y = -1.707, and j = 2 gives radius 1 at y = -1.
            loftY[i] = -halfHeight - radius * Mathf.Cos(theta);
            i++;
        }
        loftRadius[i] = radius;
        loftY[i] = halfHeight;
        i++;
        for (int j = capRings - 1; j >= 1; j--)
        {
            float theta = (Mathf.PI * 0.5f) * j / capRings;
            loftRadius[i] = radius * Mathf.Sin(theta);
            loftY[i] = halfHeight + radius * Mathf.Cos(theta);
            i++;
        }

        Vector3 localUp = rot * Vector3.up;
        Vector3 localX = rot * Vector3.right;
        Vector3 localZ = rot * Vector3.forward;
        var ringCenters = new Vector3[ringCount];
        var ringAxisA = new Vector3[ringCount];
        var ringAxisB = new Vector3[ringCount];
        var ringRadiusA = new float[ringCount];
        var ringRadiusB = new float[ringCount];
        var ringWeights = new BoneWeight[ringCount];
        for (int j = 0; j < ringCount; j++)
        {
            // Scale is applied by hand: y stretches heights along the axis, while x and z set the
            // two ring radii.
            ringCenters[j] = pos + localUp * (loftY[j] * scale.y);
            ringRadiusA[j] = loftRadius[j] * scale.x;
            ringRadiusB[j] = loftRadius[j] * scale.z;
            ringAxisA[j] = localX;
            ringAxisB[j] = localZ;
            ringWeights[j] = weight;
        }

        // Same idea as the ellipsoid: the cap centre lands at ±(halfHeight + radius). In the
        // example, 1 - cos(π/4) = 0.293, so 1.707 + 0.293 = 2.0, before scaling by scale.y.
        float extent = radius * (1f - Mathf.Cos((Mathf.PI * 0.5f) / capRings)) * scale.y;
        AddLoftedTube(verts, normals, colors, tris, weights, ringCenters, ringAxisA, ringAxisB,
            ringRadiusA, ringRadiusB, 2f, radialSegments, color, ringWeights, extent, extent);
    }

    /// <summary>Lofte un cône arrondi effilé, courbé le long de son axe.</summary>
    public static void AddRoundedCone(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris, List<BoneWeight> weights,
        Vector3 pos, Quaternion rot, Vector3 scale, float baseRadius, float height, float taperExponent,
        float bend, int rings, int radialSegments, Color32 color, BoneWeight weight)
    {
        if (rings < 2 || radialSegments < 3)
        {
            Debug.LogError("[CreaturePrimitives] AddRoundedCone : segments insuffisants");
            return;
        }

        Vector3 localX = rot * Vector3.right;
        Vector3 localZ = rot * Vector3.forward;
        var ringCenters = new Vector3[rings];
        var ringAxisA = new Vector3[rings];
        var ringAxisB = new Vector3[rings];
        var ringRadiusA = new float[rings];
        var ringRadiusB = new float[rings];
        var ringWeights = new BoneWeight[rings];
        for (int ring = 0; ring < rings; ring++)
        {
            // t stops at 0.92, so the tip radius stays at least 0.08^taperExponent of the base.
            // The exponent is clamped at 0.2 so the taper cannot turn flat or invert.
            float t = 0.92f * ring / (rings - 1);
            float r = baseRadius * Mathf.Pow(1f - t, Mathf.Max(0.2f, taperExponent));
            // The bend offset grows with t², so the base leaves straight up and the curve bends
            // more toward the tip, along local Z.
            float bendOffset = bend * t * t * height;
            ringCenters[ring] = pos + rot * new Vector3(0f, t * height * scale.y, bendOffset * scale.z);
            ringRadiusA[ring] = r * scale.x;
            ringRadiusB[ring] = r * scale.z;
            ringAxisA[ring] = localX;
            ringAxisB[ring] = localZ;
            ringWeights[ring] = weight;
        }

        // The base cap bulges by 20% of the base radius and the tip cap by 10% of the height.
        AddLoftedTube(verts, normals, colors, tris, weights, ringCenters, ringAxisA, ringAxisB,
            ringRadiusA, ringRadiusB, 2f, radialSegments, color, ringWeights,
            baseRadius * 0.2f * scale.y, height * 0.1f * scale.y);
    }

    /// <summary>Lofte un arc torique partiel local-Y (jointure tangente ancre→tentacule).</summary>
    public static void AddPartialTorus(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris, List<BoneWeight> weights,
        Vector3 pos, Quaternion rot, Vector3 scale, float majorRadius, float minorRadius, float arcDegrees,
        int arcSegments, int radialSegments, Color32 color, BoneWeight weight)
    {
        if (arcSegments < 2 || radialSegments < 3)
        {
            Debug.LogError("[CreaturePrimitives] AddPartialTorus : segments insuffisants");
            return;
        }

        int ringCount = arcSegments + 1;
        var ringCenters = new Vector3[ringCount];
        var ringAxisA = new Vector3[ringCount];
        var ringAxisB = new Vector3[ringCount];
        var ringRadiusA = new float[ringCount];
        var ringRadiusB = new float[ringCount];
        var ringWeights = new BoneWeight[ringCount];
        Vector3 localUp = rot * Vector3.up;
        for (int i = 0; i < ringCount; i++)
        {
            // Rings are spaced evenly over the arc around local Y. For example, 90° with
            // arcSegments 2 puts rings at 0°, 45° and 90°.
            float phi = arcDegrees * Mathf.Deg2Rad * i / arcSegments;
            Vector3 dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
            ringCenters[i] = pos + rot * Vector3.Scale(scale, dir * majorRadius);
            // The cross-section axes are the radial direction and local up. Only the ring centres
            // are scaled; the axes are not.
            ringAxisA[i] = rot * dir;
            ringAxisB[i] = localUp;
            ringRadiusA[i] = minorRadius * scale.x;
            ringRadiusB[i] = minorRadius * scale.y;
            ringWeights[i] = weight;
        }

        float capExtent = minorRadius * 0.35f * scale.x;
        AddLoftedTube(verts, normals, colors, tris, weights, ringCenters, ringAxisA, ringAxisB,
            ringRadiusA, ringRadiusB, 2f, radialSegments, color, ringWeights, capExtent, capExtent);
    }

    /// <summary>Ruban double-face pointu le long de son épine (silhouette en sinus avec pointe). Une seule boucle de bout : aucun cap parasite.</summary>
    public static void AddLeafStrip(
        List<Vector3> verts, List<Vector3> normals, List<Color32> colors, List<int> tris, List<BoneWeight> weights,
        Vector3 pos, Quaternion rot, Vector3 scale, float length, float width, float bend, int lengthSegments,
        Color32 color, BoneWeight weight)
    {
        if (lengthSegments < 2)
        {
            Debug.LogError("[CreaturePrimitives] AddLeafStrip : lengthSegments < 2");
            return;
        }

        // side[0] is the base point and the last entry is the tip. In between, each of the span
        // inner rings adds a left and a right vertex. For example, lengthSegments 4 gives span 3
        // and 8 side points.
        int span = lengthSegments - 1;
        int sideCount = 2 + span * 2;
        var side = new Vector3[sideCount];
        side[0] = Vector3.zero;
        for (int ring = 1; ring <= span; ring++)
        {
            float t = (float)ring / lengthSegments;
            // The half-width follows sin(πt)^0.65: zero at both ends, widest at mid-length, and
            // fuller than a plain sine.
            float half = width * 0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * t), 0.65f);
            float y = t * length;
            float z = bend * t * t * length;
            side[1 + (ring - 1) * 2] = new Vector3(-half, y, z);
            side[2 + (ring - 1) * 2] = new Vector3(half, y, z);
        }
        // The tip uses the same z formula at t = 1, so the bend carries on smoothly into the
        // point.
        side[sideCount - 1] = new Vector3(0f, length, bend * length);

        int baseIndex = verts.Count;
        Vector3 normal = SafeNormalize(rot * Vector3.forward, Vector3.forward);
        // Each point is written twice, once per face with opposite normals. The back face gets the
        // reversed winding, so both sides of the strip render and light correctly. Both faces use
        // one flat normal that does not follow the bend.
        for (int face = 0; face < 2; face++)
        {
            Vector3 currentNormal = face == 0 ? normal : -normal;
            for (int i = 0; i < sideCount; i++)
            {
                verts.Add(pos + rot * Vector3.Scale(scale, side[i]));
                normals.Add(currentNormal);
                colors.Add(color);
                weights.Add(weight);
            }
        }
        AddLeafTris(tris, baseIndex, span, sideCount, flip: false);
        AddLeafTris(tris, baseIndex + sideCount, span, sideCount, flip: true);
    }

    // ----- Outils locaux -----

    /// <summary>Déplace le long de la normale vertex.</summary>
    public static void ApplyNormalNoise(List<Vector3> verts, List<Vector3> normals, int start, int count, float amplitude, ref SplitMix64 rng)
    {
        // The index range is clipped to the list, so a start or count that goes outside it is
        // trimmed. normals must have at least as many entries as verts.
        for (int i = Mathf.Max(0, start), end = Mathf.Min(start + count, verts.Count); i < end; i++)
        {
            // There is one draw per vertex in the range, so the shared generator moves ahead by
            // count values.
            float offset = rng.Range(-1f, 1f) * amplitude;
            verts[i] += normals[i] * offset;
        }
    }

    /// <summary>Laplacien travaillant depuis une copie snapshot : indépendant de l'ordre.</summary>
    public static void LaplacianSmooth(List<Vector3> verts, List<int> tris, int start, int count, float lambda)
    {
        if (count <= 0 || verts.Count == 0)
        {
            return;
        }
        // Neighbours are read from the snapshot, so vertices moved earlier in the loop do not
        // affect later ones.
        var original = new Vector3[verts.Count];
        verts.CopyTo(original);
        var sum = new Vector3[count];
        var num = new int[count];

        // Each triangle adds both endpoints of each of its edges. A neighbour is counted once for
        // every triangle that shares that edge. Vertices outside the range still count as
        // neighbours but are never moved.
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            int a = tris[i];
            int b = tris[i + 1];
            int c = tris[i + 2];
            AccumNeighbor(original, sum, num, start, count, a, b);
            AccumNeighbor(original, sum, num, start, count, a, c);
            AccumNeighbor(original, sum, num, start, count, b, a);
            AccumNeighbor(original, sum, num, start, count, b, c);
            AccumNeighbor(original, sum, num, start, count, c, a);
            AccumNeighbor(original, sum, num, start, count, c, b);
        }

        for (int i = 0; i < count; i++)
        {
            if (num[i] <= 0)
            {
                continue;
            }
            Vector3 average = sum[i] / num[i];
            // lambda 0 keeps the original position and 1 moves fully to the neighbour average. A
            // vertex with no triangle keeps its position.
            verts[start + i] = Vector3.Lerp(original[start + i], average, lambda);
        }
    }

    /// <summary>Normales pondérées par l'angle aux sommets ; un sommet sans face valide garde sa normale.</summary>
    public static void RecalculateNormalsAngleWeighted(List<Vector3> verts, List<int> tris, List<Vector3> normals)
    {
        // Recomputes normals for the whole list, not one primitive's range.
        int count = verts.Count;
        if (count == 0 || normals.Count < count)
        {
            return;
        }

        var accumulated = new Vector3[count];
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            int a = tris[i];
            int b = tris[i + 1];
            int c = tris[i + 2];
            Vector3 pa = verts[a];
            Vector3 pb = verts[b];
            Vector3 pc = verts[c];
            // The normal's direction follows the triangle winding. Degenerate triangles are
            // skipped so they add no noise.
            Vector3 faceNormal = Vector3.Cross(pb - pa, pc - pa);
            float faceMagnitude = faceNormal.magnitude;
            if (faceMagnitude < 1e-10f)
            {
                continue;
            }
            faceNormal /= faceMagnitude;
            // Each corner's weight is its interior angle, so thin slivers count less than a face's
            // wide corners.
            accumulated[a] += faceNormal * CornerAngle(pa, pb, pc);
            accumulated[b] += faceNormal * CornerAngle(pb, pc, pa);
            accumulated[c] += faceNormal * CornerAngle(pc, pa, pb);
        }

        for (int i = 0; i < count; i++)
        {
            // A vertex with no valid face has a zero sum, so it keeps its current normal.
            normals[i] = SafeNormalize(accumulated[i], normals[i]);
        }
    }

    /// <summary>Normalisation sûre : fallback si magnitude quasi-nulle.</summary>
    public static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    {
        float magnitude = v.magnitude;
        if (magnitude < 1e-6f)
        {
            return fallback;
        }
        return v / magnitude;
    }

    private static void SuperEllipsePoint(float angle, float rA, float rB, float exponent, out float px, out float py)
    {
        float cos = Mathf.Cos(angle);
        float sin = Mathf.Sin(angle);
        // Exponent 2 gives e = 1, a plain ellipse. Larger exponents make the shape boxier. The
        // clamp at 0.5 keeps e at 4 or below.
        float e = 2f / Mathf.Max(exponent, 0.5f);
        // Raising |cos| and |sin| to a power would lose their signs, so the signs are put back to
        // keep each point in its own quadrant.
        px = Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), e) * rA;
        py = Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), e) * rB;
    }

    private static void AddTri(List<int> tris, int a, int b, int c, bool flip)
    {
        tris.Add(a);
        if (flip)
        {
            tris.Add(c);
            tris.Add(b);
        }
        else
        {
            tris.Add(b);
            tris.Add(c);
        }
    }

    private static void AddLeafTris(List<int> tris, int start, int rows, int sideCount, bool flip)
    {
        int tip = start + sideCount - 1;
        // The base triangle joins the base point to the first left/right pair. The tip triangle at
        // the end closes the last pair onto the tip.
        AddTri(tris, start, start + 2, start + 1, flip);
        for (int ring = 1; ring < rows; ring++)
        {
            int index = start + 1 + (ring - 1) * 2;
            // index is the left vertex of a pair. index + 1 is its right vertex, and index + 2 and
            // index + 3 are the left and right vertices of the next pair.
            AddTri(tris, index, index + 1, index + 3, flip);
            AddTri(tris, index, index + 3, index + 2, flip);
        }
        int last = start + 1 + (rows - 1) * 2;
        AddTri(tris, last, last + 1, tip, flip);
    }

    private static void AccumNeighbor(Vector3[] orig, Vector3[] sum, int[] num, int start, int count, int target, int neighbor)
    {
        int local = target - start;
        // Only target vertices inside the smoothing range gather sums. The neighbour can be any
        // vertex.
        if (local < 0 || local >= count)
        {
            return;
        }
        sum[local] += orig[neighbor];
        num[local]++;
    }

    /// <summary>Angle au sommet corner du triangle corner-p1-p2.</summary>
    private static float CornerAngle(Vector3 corner, Vector3 p1, Vector3 p2)
    {
        Vector3 a = p1 - corner;
        Vector3 b = p2 - corner;
        float ma = a.magnitude;
        float mb = b.magnitude;
        // A zero-length edge returns an angle of 0, so that corner adds nothing to the weighted
        // sum.
        if (ma < 1e-8f || mb < 1e-8f)
        {
            return 0f;
        }
        float dot = Vector3.Dot(a / ma, b / mb);
        // The clamp keeps a dot product that rounds just past ±1 from making Acos return NaN.
        return Mathf.Acos(Mathf.Clamp(dot, -1f, 1f));
    }

}
