/*
 * Turns a genome and a chassis bone table into two skinned mesh parts. The body part gets a lofted
 * tube along the spine bones, plus head, ears, tail and eyes; the extremities part gets one
 * ellipsoid per hand or foot bone. Build validates the chassis and builds arc-length control
 * points. It draws the shape parameters from a forked random stream in a fixed order, then appends
 * geometry to the result lists. Head, torso and some modules also register SDF primitives; the
 * body vertices outside the recorded exclusion ranges are blended against them, the tube gets a
 * belly gradient and noise, and the eyes are pulled onto the blended field. The private helpers
 * resolve envelope radii from bone radii with layered fallbacks.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Construit un <see cref="CreatureBuildResult"/> depuis un <see cref="CreatureGenome"/> (archétype + palette
/// + variantes de modules) à partir d'un <see cref="ChassisSpec"/>. Tout est déterministe à partir du
/// génome ; la palette vit sur un canal forké indépendant.
/// <para>
/// Le corps est un tube lofté le long de la chaîne spinale (<see cref="ChassisSpec.spineChain"/>) ; chaque
/// section reçoit les poids de <see cref="CreatureSkinning.SpineWeight"/>. Tête, oreilles, queue, yeux et
/// extremities restent rigides sur leur os.
/// </para>
/// </summary>
public static class CreatureMeshBuilder
{
    /// <summary>Budget dur de vertices (body + extremities). Au-delà : LogError.</summary>
    public const int MaxVertexBudget = 3000;

    // Canaux PRNG (un par usage pour garder la palette stable à génome égal)
    private const ulong StreamShape = 1uL;
    private const ulong StreamPalette = 2uL;
    private const ulong StreamFace = 3uL;

    // ---------- Archétypes ----------

    /// <summary>Kind d'oreilles : 0 = Aucune, 1 = Rondes, 2 = Cornes, 3 = Feuilles, 4 = Anneaux.</summary>
    private const int EarNone = 0, EarRound = 1, EarHorn = 2, EarLeaf = 3, EarRing = 4;

    /// <summary>Kind de queue : 0 = Aucune, 1 = Pompon, 2 = Pointe, 3 = Feuille, 4 = Tire-bouchon.</summary>
    private const int TailNone = 0, TailPompon = 1, TailSpike = 2, TailLeaf = 3, TailCurl = 4;

    private static readonly Vector3 FrontAxis = Vector3.forward;

    /// <summary>
    /// Per-archetype ranges: each Min/Max pair bounds one value drawn from the shape stream in
    /// Build, so editing a range only changes creatures of that archetype.
    /// </summary>
    private struct ArchetypeDef
    {
        public string name;
        /// <summary>
        /// bot, mid and top set the body thickness profile at the start, middle and end of the
        /// spine tube, through the quadratic blend in the ring loop.
        /// </summary>
        public float botMin, botMax, midMin, midMax, topMin, topMax;
        public float flatMin, flatMax;
        /// <summary>
        /// Range for superN, the exponent handed to AddLoftedTube together with the section radii.
        /// </summary>
        public float superMin, superMax;
        /// <summary>
        /// Ring count along the spine and vertex count around each ring; the belly pass indexes
        /// tube vertices with these same two numbers.
        /// </summary>
        public int ringsMin, ringsMax, radialMin, radialMax;
        /// <summary>
        /// Multiplier on the head bone's envelope when sizing the head ellipsoid.
        /// </summary>
        public float headMin, headMax;
        /// <summary>
        /// Surface noise amplitude as a fraction of the mean envelope; Build caps it at 0.025
        /// before use.
        /// </summary>
        public float noiseAmp;
        /// <summary>Prolongement du croupion au-delà du premier os de la chaîne, en fraction de son
        /// enveloppe (multipliée par la corpulence).</summary>
        public float bottomExtend;
        // Kinds de modules tirés par le génome
        public int[] ears, tails;
        /// <summary>
        /// Ear sizes are fractions of the head radius, tail sizes fractions of the mean body
        /// envelope.
        /// </summary>
        public float earMin, earMax;
        public float tailMin, tailMax;
    }

    /// <summary>
    /// Indexed by genome.archetypeId modulo its length, so any id lands on one of the eight
    /// entries. In the ears and tails arrays, a kind listed twice is selected by more genome values
    /// than a kind listed once.
    /// </summary>
    private static readonly ArchetypeDef[] Archetypes = new ArchetypeDef[]
    {
        // 1 Boulotte : bas et charnu
        new ArchetypeDef
        { name = "Boulotte",
          botMin = 0.95f, botMax = 1.15f, midMin = 1.15f, midMax = 1.35f, topMin = 0.55f, topMax = 0.75f,
          flatMin = 0.85f, flatMax = 1.0f, superMin = 2.0f, superMax = 2.4f,
          ringsMin = 9, ringsMax = 12, radialMin = 9, radialMax = 11, headMin = 0.75f, headMax = 0.95f,
          noiseAmp = 0.030f, bottomExtend = 0.9f,
          ears = new int[]{ EarRound, EarRound, EarLeaf, EarNone },
          tails = new int[]{ TailPompon, TailPompon, TailNone, TailCurl },
          earMin = 0.45f, earMax = 0.7f, tailMin = 0.5f, tailMax = 0.8f },
        // 2 Fusele : mince
        new ArchetypeDef
        { name = "Fusele",
          botMin = 0.6f, botMax = 0.8f, midMin = 0.75f, midMax = 0.95f, topMin = 0.45f, topMax = 0.65f,
          flatMin = 0.8f, flatMax = 0.95f, superMin = 2.0f, superMax = 2.5f,
          ringsMin = 10, ringsMax = 14, radialMin = 8, radialMax = 10, headMin = 1.0f, headMax = 1.3f,
          noiseAmp = 0.020f, bottomExtend = 0.5f,
          ears = new int[]{ EarHorn, EarRound, EarHorn, EarLeaf },
          tails = new int[]{ TailSpike, TailSpike, TailNone, TailLeaf },
          earMin = 0.6f, earMax = 0.95f, tailMin = 0.45f, tailMax = 0.7f },
        // 3 Costaud : trapu, haut épais, petite tête
        new ArchetypeDef
        { name = "Costaud",
          botMin = 0.65f, botMax = 0.85f, midMin = 0.95f, midMax = 1.15f, topMin = 1.05f, topMax = 1.3f,
          flatMin = 0.9f, flatMax = 1.05f, superMin = 2.4f, superMax = 3.2f,
          ringsMin = 8, ringsMax = 11, radialMin = 9, radialMax = 12, headMin = 0.6f, headMax = 0.8f,
          noiseAmp = 0.015f, bottomExtend = 0.55f,
          ears = new int[]{ EarHorn, EarHorn, EarNone, EarRound },
          tails = new int[]{ TailNone, TailSpike, TailNone, TailNone },
          earMin = 0.35f, earMax = 0.55f, tailMin = 0.35f, tailMax = 0.5f },
        // 4 Poire : haut fin, bas très rond
        new ArchetypeDef
        { name = "Poire",
          botMin = 1.2f, botMax = 1.45f, midMin = 0.95f, midMax = 1.15f, topMin = 0.5f, topMax = 0.7f,
          flatMin = 0.9f, flatMax = 1.05f, superMin = 2.0f, superMax = 2.4f,
          ringsMin = 9, ringsMax = 12, radialMin = 9, radialMax = 11, headMin = 0.8f, headMax = 1.0f,
          noiseAmp = 0.030f, bottomExtend = 1.0f,
          ears = new int[]{ EarLeaf, EarLeaf, EarRound, EarNone },
          tails = new int[]{ TailPompon, TailLeaf, TailPompon, TailNone },
          earMin = 0.55f, earMax = 0.85f, tailMin = 0.45f, tailMax = 0.7f },
        // 5 Lutin : petit corps, tête très grosse
        new ArchetypeDef
        { name = "Lutin",
          botMin = 0.55f, botMax = 0.75f, midMin = 0.7f, midMax = 0.9f, topMin = 0.5f, topMax = 0.7f,
          flatMin = 0.8f, flatMax = 0.95f, superMin = 2.0f, superMax = 2.3f,
          ringsMin = 8, ringsMax = 11, radialMin = 8, radialMax = 10, headMin = 1.15f, headMax = 1.45f,
          noiseAmp = 0.020f, bottomExtend = 0.45f,
          ears = new int[]{ EarHorn, EarLeaf, EarHorn, EarRing },
          tails = new int[]{ TailSpike, TailCurl, TailSpike, TailNone },
          earMin = 0.7f, earMax = 1.0f, tailMin = 0.5f, tailMax = 0.75f },
        // 6 Poisson : aplati, long
        new ArchetypeDef
        { name = "Poisson",
          botMin = 0.7f, botMax = 0.9f, midMin = 1.0f, midMax = 1.25f, topMin = 0.55f, topMax = 0.75f,
          flatMin = 1.25f, flatMax = 1.5f, superMin = 2.0f, superMax = 2.2f,
          ringsMin = 10, ringsMax = 13, radialMin = 8, radialMax = 10, headMin = 0.85f, headMax = 1.05f,
          noiseAmp = 0.015f, bottomExtend = 0.5f,
          ears = new int[]{ EarNone, EarLeaf, EarNone, EarRound },
          tails = new int[]{ TailLeaf, TailLeaf, TailLeaf, TailCurl },
          earMin = 0.4f, earMax = 0.6f, tailMin = 0.7f, tailMax = 1.0f },
        // 7 Rongeur : trapu, gros derrière
        new ArchetypeDef
        { name = "Rongeur",
          botMin = 1.0f, botMax = 1.2f, midMin = 1.05f, midMax = 1.25f, topMin = 0.6f, topMax = 0.8f,
          flatMin = 0.9f, flatMax = 1.0f, superMin = 2.0f, superMax = 2.3f,
          ringsMin = 9, ringsMax = 12, radialMin = 9, radialMax = 11, headMin = 0.95f, headMax = 1.15f,
          noiseAmp = 0.025f, bottomExtend = 0.8f,
          ears = new int[]{ EarRound, EarRound, EarRound, EarRing },
          tails = new int[]{ TailCurl, TailPompon, TailCurl, TailSpike },
          earMin = 0.8f, earMax = 1.15f, tailMin = 0.55f, tailMax = 0.85f },
        // 8 Dragonnet : massif, buste large
        new ArchetypeDef
        { name = "Dragonnet",
          botMin = 0.8f, botMax = 1.0f, midMin = 0.95f, midMax = 1.2f, topMin = 0.7f, topMax = 0.95f,
          flatMin = 0.95f, flatMax = 1.1f, superMin = 2.6f, superMax = 3.4f,
          ringsMin = 9, ringsMax = 12, radialMin = 9, radialMax = 12, headMin = 0.85f, headMax = 1.05f,
          noiseAmp = 0.020f, bottomExtend = 0.6f,
          ears = new int[]{ EarHorn, EarHorn, EarRing, EarHorn },
          tails = new int[]{ TailSpike, TailSpike, TailCurl, TailLeaf },
          earMin = 0.55f, earMax = 0.85f, tailMin = 0.75f, tailMax = 1.1f },
    };

    // ---------- Entrée ----------

    public static CreatureBuildResult Build(CreatureGenome genome, ChassisSpec spec)
    {
        // Without a bone table no later lookup can succeed, so Build returns null rather than a
        // partial result; callers must handle null, as they must for the other early returns
        // below.
        if (spec == null || spec.bones == null || spec.bones.Length == 0)
        {
            Debug.LogError("[CreatureMeshBuilder] ChassisSpec invalide (bones manquants)");
            return null;
        }

        // ---- Ancrage du corps : spineChain, sinon hips/neck/head ----
        string[] chain = spec.spineChain;
        // Fewer than two chain bones cannot define a tube, so hips, neck and head are tried in
        // that order. Hips must come first because ctrl[0] is extended backwards from the first
        // chain bone.
        if (chain == null || chain.Length < 2)
        {
            var pair = new List<string>(3);
            if (!string.IsNullOrEmpty(spec.hipsBone)) pair.Add(spec.hipsBone);
            if (!string.IsNullOrEmpty(spec.neckBone)) pair.Add(spec.neckBone);
            if (!string.IsNullOrEmpty(spec.headBone)) pair.Add(spec.headBone);
            if (pair.Count < 2)
            {
                Debug.LogError("[CreatureMeshBuilder] spineChain absente et ancrages insuffisants : " + spec.chassisName);
                return null;
            }
            chain = pair.ToArray();
        }
        int chainLen = chain.Length;
        int[] chainIdx = new int[chainLen];
        for (int i = 0; i < chainLen; i++)
        {
            // Any unresolved chain bone aborts the whole build, since every ring's envelope and
            // weights read chainIdx.
            chainIdx[i] = CreatureSkinning.FindBoneIndex(spec, chain[i]);
            if (chainIdx[i] < 0)
            {
                Debug.LogError("[CreatureMeshBuilder] os de spineChain introuvable : " + chain[i]);
                return null;
            }
        }
        int headIdx = CreatureSkinning.FindBoneIndex(spec, spec.headBone);
        // If the head bone cannot be resolved, the head is placed on the last chain bone.
        if (headIdx < 0) headIdx = chainIdx[chainLen - 1];

        // Both forks derive from genome.seed alone, so one genome always yields the same shape and
        // palette.
        SplitMix64 root = new SplitMix64(genome.seed);
        SplitMix64 shapeRng = root.Fork(StreamShape);
        SplitMix64 paletteRng = root.Fork(StreamPalette);

        // Example: archetypeId 10 with eight archetypes selects index 2, Costaud.
        ArchetypeDef arch = Archetypes[genome.archetypeId % Archetypes.Length];
        // Maps bulk 0..255 linearly onto 0.55..1.45; bulk 128 gives about 1.0.
        float bulkScale = 0.55f + (genome.bulk / 255f) * 0.9f;

        var result = new CreatureBuildResult();
        result.genome = genome;
        result.body.name = "Body";
        result.extremities.name = "Extremities";
        result.palette = CreaturePalette.Derive(paletteRng, genome.paletteId);

        CreatureSkinning.EvaluateBindPose(spec, out Vector3[] bonePos, out Quaternion[] boneRot);

        // Enveloppe de repli = plus grand rayon d'os de la table.
        float anchorMaxRadius = 0f;
        for (int i = 0; i < spec.bones.Length; i++)
        {
            if (spec.bones[i] != null && spec.bones[i].radius > anchorMaxRadius)
                anchorMaxRadius = spec.bones[i].radius;
        }
        // Example: a largest bone radius of 0.2 gives a fallback of 0.12. If no bone has a
        // positive radius, DefaultEnvelope derives one from the body bounds.
        float fallbackEnvelope = anchorMaxRadius > 0.0001f ? anchorMaxRadius * 0.6f : DefaultEnvelope(spec);

        // ============================================================
        // Corps — tube lofté le long de la chaîne spinale
        // ============================================================

        // ---- Points de contrôle : bout du croupion + os de la chaîne ----
        Vector3 buttOrigin = bonePos[chainIdx[0]];
        Vector3 taperAxis = CreaturePrimitives.SafeNormalize(bonePos[chainIdx[1]] - buttOrigin, Vector3.up);
        float buttEnvelope = BoneEnvelope(spec, chainIdx[0], fallbackEnvelope);
        Vector3[] ctrl = new Vector3[chainLen + 1];
        // The rump control point lies behind the first chain bone, opposite the direction to the
        // second. With envelope 0.2, bottomExtend 0.9 and bulkScale 1 it sits 0.18 behind.
        ctrl[0] = buttOrigin - taperAxis * (buttEnvelope * arch.bottomExtend * bulkScale);
        for (int i = 0; i < chainLen; i++) ctrl[i + 1] = bonePos[chainIdx[i]];
        // When the chain ends on the head bone, the last control point is pulled 45% of the way
        // from the previous bone toward the head. The tube then stops short of the head centre,
        // and the head ellipsoid covers the rest.
        if (chain[chainLen - 1] == spec.headBone)
            ctrl[chainLen] = Vector3.Lerp(ctrl[chainLen - 1], ctrl[chainLen], 0.45f);

        // cum holds cumulative arc length per control point; e.g. segment lengths 0.18, 0.5 and
        // 0.4 give cum = [0, 0.18, 0.68, 1.08].
        float[] cum = new float[ctrl.Length];
        for (int i = 1; i < ctrl.Length; i++)
            cum[i] = cum[i - 1] + (ctrl[i] - ctrl[i - 1]).magnitude;
        float totalLen = cum[cum.Length - 1];
        // A zero-length chain would divide by zero when normalising boneTs, so the build stops
        // here.
        if (totalLen < 0.0001f)
        {
            Debug.LogError("[CreatureMeshBuilder] chaîne spinale dégénérée (longueur ~0) : " + spec.chassisName);
            return null;
        }

        float[] boneTs = new float[chainLen];                 // abscisse normalisée (ctrl i+1 = os spineChain[i])
        // With the example above, boneTs = [0.167, 0.63, 1.0]; rings with u below boneTs[0] belong
        // to the rump extension.
        for (int i = 0; i < chainLen; i++) boneTs[i] = cum[i + 1] / totalLen;

        // upRef is the shared up reference for ring frames, ears, tail and eyes.
        CreatureSkinning.ComputeChassisFrame(spec, bonePos, out Vector3 right, out Vector3 upRef);

        // ---- Sections (params procéduraux dans les ranges de l'archétype) ----
        int rings = shapeRng.Range(arch.ringsMin, arch.ringsMax + 1);
        // All draws here consume shapeRng in a fixed order. Inserting, removing or reordering one
        // changes every later value for existing genomes, including the surface noise drawn much
        // later from the same stream.
        int radial = shapeRng.Range(arch.radialMin, arch.radialMax + 1);
        float flat = shapeRng.Range(arch.flatMin, arch.flatMax);
        float superN = shapeRng.Range(arch.superMin, arch.superMax);
        float botN = shapeRng.Range(arch.botMin, arch.botMax);
        float midN = shapeRng.Range(arch.midMin, arch.midMax);
        float topN = shapeRng.Range(arch.topMin, arch.topMax);
        float headN = shapeRng.Range(arch.headMin, arch.headMax);
        float frontWide = shapeRng.Range(0.85f, 1.2f);
        float headFlat = shapeRng.Range(0.8f, 1.15f);
        float earPair = shapeRng.Range(arch.earMin, arch.earMax);
        float earPetal = shapeRng.Range(0.1f, 0.5f);
        float tailLen = shapeRng.Range(arch.tailMin, arch.tailMax);
        float petalLen = shapeRng.Range(0.15f, 0.55f);
        float handScale = shapeRng.Range(0.85f, 1.15f);
        float footScale = shapeRng.Range(0.85f, 1.15f);

        Vector3[] secCenter = new Vector3[rings];
        Vector3[] secRight = new Vector3[rings];
        Vector3[] secUp = new Vector3[rings];
        float[] secR = new float[rings];
        float[] secZ = new float[rings];
        BoneWeight[] secWeights = new BoneWeight[rings];
        // Middle control value of a quadratic Bezier chosen so the profile equals midN at u = 0.5,
        // since 0.25·bot + 0.5·c + 0.25·top = midN. Example: bot 1, mid 1.2, top 0.6 gives c =
        // 1.6.
        float topMidPairBlend = 2f * midN - 0.5f * (botN + topN);

        float meanEnvelope = 0f;

        for (int i = 0; i < rings; i++)
        {
            // u spaces the rings evenly by arc length, from the rump tip (0) to the last control
            // point (1).
            float u = rings == 1 ? 0f : (float)i / (rings - 1);
            float s = u * totalLen;
            // FindSegment never returns the last cum index, so seg + 1 stays valid even at s =
            // totalLen.
            int seg = FindSegment(cum, s);
            float segLen = cum[seg + 1] - cum[seg];
            // A zero-length segment yields 0 instead of dividing by zero.
            float uSeg = segLen > 1e-6f ? (s - cum[seg]) / segLen : 0f;

            secCenter[i] = Vector3.Lerp(ctrl[seg], ctrl[seg + 1], uSeg);

            // Tangente = segment courant ; repère de section orthonormé autour d'elle
            Vector3 forwardU = CreaturePrimitives.SafeNormalize(ctrl[seg + 1] - ctrl[seg], Vector3.up);
            // The frame is rebuilt per ring from upRef and the segment tangent. If the tangent is
            // parallel to upRef the cross product vanishes, and Vector3.right is used instead.
            Vector3 secR_i = CreaturePrimitives.SafeNormalize(Vector3.Cross(upRef, forwardU), Vector3.right);
            Vector3 secU_i = CreaturePrimitives.SafeNormalize(Vector3.Cross(forwardU, secR_i), upRef);
            secRight[i] = secR_i;
            secUp[i] = secU_i;

            // temporaire is the quadratic profile running from botN through midN to topN.
            float temporaire = (1f - u) * (1f - u) * botN + 2f * u * (1f - u) * topMidPairBlend + u * u * topN;
            // pincear narrows both ends: sin over [0.25, π−0.25] is about 0.25 at the ends, which
            // becomes about 0.57 after the 0.4 power, and it reaches 1 in the middle.
            float pincear = Mathf.Pow(Mathf.Sin(Mathf.Lerp(0.25f, Mathf.PI - 0.25f, u)), 0.4f);
            float envU = EnvelopeAt(spec, chainIdx, boneTs, u, fallbackEnvelope);
            float envelopeU = envU * temporaire * pincear * bulkScale;
            // Clamped between 0.02 and 1.35 times the bulk-scaled bone envelope, so profile and
            // pinch can neither collapse a ring nor inflate it far beyond the skeleton.
            envelopeU = Mathf.Clamp(envelopeU, 0.02f, envU * bulkScale * 1.35f);

            secZ[i] = envelopeU;
            // flat scales secR relative to secZ, setting the section's aspect ratio.
            secR[i] = envelopeU * flat;
            // Each ring is weighted between neighbouring chain bones according to its position u.
            secWeights[i] = CreatureSkinning.SpineWeight(u, boneTs, chainIdx);
            // The average ring size, meanEnvelope, later scales the blend radii, tail size, noise
            // amplitude and extremity fallback size.
            meanEnvelope += envelopeU;
        }
        meanEnvelope /= rings;

        int bodyStart = result.body.vertices.Count;
        CreaturePrimitives.AddLoftedTube(
            result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
            result.body.boneWeights,
            secCenter, secRight, secUp, secZ, secR,
            superN, radial,
            result.palette.baseColor, secWeights,
            secZ[0] * 0.8f, secZ[rings - 1] * 0.8f);
        // bodyStart and bodyCount delimit the tube vertices alone. The belly gradient and the
        // noise use this range, so they never touch the head or the modules appended after it.
        int bodyCount = result.body.vertices.Count - bodyStart;

        // ============================================================
        // Primitives SDF pour la fusion (corps, tête, oreilles, queue)
        // ============================================================

        var prims = new List<CreatureSdf.Prim>(16);
        var marking = new List<Vector2Int>(4);      // plages de vertices exclues de la fusion
        // Blend radii scale with body size: cone_k joins the torso cones and head, while features
        // use the smaller featureK, multiplied by 2.2 for the rounded ones.
        float cone_k = meanEnvelope * 0.55f;
        float featureK = meanEnvelope * 0.16f;
        for (int i = 0; i < rings - 1; i++)
        {
            // Each cone spans two consecutive rings, and each end radius is the mean of that
            // ring's two radii. The rings − 1 cones approximate the tube in the SDF.
            float ra = (secZ[i] + secR[i]) * 0.5f;
            float rb = (secZ[i + 1] + secR[i + 1]) * 0.5f;
            prims.Add(CreatureSdf.Prim.Cone(secCenter[i], secCenter[i + 1], ra, rb,
                                            result.palette.baseColor, cone_k));
        }

        // ---- Tête : ellipsoïde ----
        Vector3 headCenter = bonePos[headIdx];
        // Head forward runs from the second-to-last control point to the head bone; it also
        // orients the ears, tail and eyes.
        Vector3 headForward = CreaturePrimitives.SafeNormalize(headCenter - ctrl[ctrl.Length - 2], Vector3.up);
        // Example: envelope 0.3, headN 1.0 and bulkScale 1.45 give 0.3 × 1.225 ≈ 0.37, since bulk
        // only half-applies to the head.
        float headR = BoneEnvelope(spec, headIdx, fallbackEnvelope) * headN * Mathf.Lerp(1f, bulkScale, 0.5f);
        Vector3 headC = headCenter + headForward * (headR * 0.2f);
        Vector3 headScale = new Vector3(headR * frontWide, headR * headFlat, headR * Mathf.Lerp(frontWide, 1f, 0.5f));
        CreaturePrimitives.AddEllipsoid(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
            result.body.boneWeights, headC, Quaternion.identity, headScale,
            10, 8, result.palette.baseColor, CreatureSkinning.Rigid(headIdx));
        // The head is a single SDF sphere whose radius is the mean of the three ellipsoid radii.
        prims.Add(CreatureSdf.Prim.Sphere(headC, (headScale.x + headScale.y + headScale.z) / 3f,
                                          result.palette.baseColor, cone_k));

        // ---- Tirage des kinds : au moins un module si ni oreilles ni queue ----
        int earKind = arch.ears.Length != 0
            ? arch.ears[genome.earKind % arch.ears.Length] : EarNone;
        int tailBone = -1;
        if (spec.tailAnchorBones != null && spec.tailAnchorBones.Length != 0)
            tailBone = CreatureSkinning.FindBoneIndex(spec, spec.tailAnchorBones[0]);
        // tailKind can only differ from TailNone once tailBone has been found, which keeps
        // bonePos[tailBone] below in range.
        int tailKind = tailBone >= 0 && arch.tails.Length != 0
            ? arch.tails[genome.tailKind % arch.tails.Length] : TailNone;
        // Guarantees at least one module: a creature that would have neither ears nor tail gets
        // round ears.
        if (earKind == EarNone && tailKind == TailNone) earKind = EarRound;

        // ---- Oreilles ----
        if (earKind != EarNone)
        {
            Vector3 earSide = CreaturePrimitives.SafeNormalize(Vector3.Cross(upRef, headForward), Vector3.right);
            float earSize = headR * earPair;
            BoneWeight earWeight = CreatureSkinning.Rigid(headIdx);
            // side takes −1 and then +1, mirroring each ear across the head.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 earCenter = headC + headForward * (headScale.y * 0.7f)
                    + earSide * (side * headScale.x * 0.55f);
                Vector3 earOut = CreaturePrimitives.SafeNormalize(headForward + earSide * (side * 0.65f), Vector3.up);
                // Turns the primitives' local up axis onto earOut.
                Quaternion earRot = Quaternion.FromToRotation(Vector3.up, earOut);

                if (earKind == EarRound)
                {
                    Vector3 center = earCenter + earOut * (earSize * 0.8f);
                    CreaturePrimitives.AddEllipsoid(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                        result.body.boneWeights, center, earRot,
                        new Vector3(earSize * 0.75f, earSize * 1.05f, earSize * 0.4f),
                        8, 6, result.palette.accentColor, earWeight);
                    prims.Add(CreatureSdf.Prim.Sphere(center, earSize * 0.7f,
                                                      result.palette.accentColor, featureK * 2.2f));
                }
                else if (earKind == EarHorn)
                {
                    CreaturePrimitives.AddRoundedCone(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                        result.body.boneWeights, earCenter, earRot, Vector3.one,
                        earSize * 0.5f, earSize * 2.1f, 1.15f, earPetal, 5, 8,
                        result.palette.accentColor, earWeight);
                    prims.Add(CreatureSdf.Prim.Cone(earCenter, earCenter + earOut * (earSize * 1.9f),
                                                    earSize * 0.48f, earSize * 0.07f,
                                                    result.palette.accentColor, featureK));
                }
                else if (earKind == EarLeaf)
                {
                    int lead = result.body.vertices.Count;
                    CreaturePrimitives.AddLeafStrip(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                        result.body.boneWeights, earCenter, earRot, Vector3.one,
                        earSize * 1.9f, earSize * 1.0f, earPetal * 0.8f, 5,
                        result.palette.accentColor, earWeight);
                    // Leaf strips and partial tori add no SDF primitive; their vertex ranges go
                    // into marking so the blend pass leaves them as built.
                    marking.Add(new Vector2Int(lead, result.body.vertices.Count - lead));
                }
                else if (earKind == EarRing)
                {
                    int lead = result.body.vertices.Count;
                    CreaturePrimitives.AddPartialTorus(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                        result.body.boneWeights, earCenter + earOut * (earSize * 0.7f), earRot, Vector3.one,
                        earSize * 0.65f, earSize * 0.22f, 300f, 8, 6,
                        result.palette.accentColor, earWeight);
                    // Same exclusion as the leaf ear, for the same reason.
                    marking.Add(new Vector2Int(lead, result.body.vertices.Count - lead));
                }
            }
        }

        // ---- Queue ----
        if (tailKind != TailNone)
        {
            Vector3 tailRoot = bonePos[tailBone];
            // The tail points down from upRef, tilted slightly away from headForward; if that sum
            // vanishes, straight down is used.
            Vector3 tailDir = CreaturePrimitives.SafeNormalize(-upRef - headForward * 0.25f, -upRef);
            Quaternion tailRot = Quaternion.FromToRotation(Vector3.up, tailDir);
            // Tail size follows the torso's mean envelope, not the tail bone's radius.
            float tailBaseRadius = meanEnvelope * tailLen;
            BoneWeight tailWeight = CreatureSkinning.Rigid(tailBone);
            if (tailKind == TailPompon)
            {
                CreaturePrimitives.AddEllipsoid(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                    result.body.boneWeights, tailRoot + tailDir * (tailBaseRadius * 0.9f), tailRot,
                    new Vector3(tailBaseRadius * 0.85f, tailBaseRadius * 0.85f, tailBaseRadius * 0.85f),
                    8, 6, result.palette.accentColor, tailWeight);
                prims.Add(CreatureSdf.Prim.Sphere(tailRoot + tailDir * (tailBaseRadius * 0.9f),
                                                  tailBaseRadius * 0.8f,
                                                  result.palette.accentColor, featureK * 2.2f));
            }
            else if (tailKind == TailSpike)
            {
                CreaturePrimitives.AddRoundedCone(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                    result.body.boneWeights, tailRoot, tailRot, Vector3.one,
                    tailBaseRadius * 0.55f, tailBaseRadius * 2.6f, 1.3f, petalLen, 6, 8,
                    result.palette.accentColor, tailWeight);
                prims.Add(CreatureSdf.Prim.Cone(tailRoot, tailRoot + tailDir * (tailBaseRadius * 2.3f),
                                                tailBaseRadius * 0.52f, tailBaseRadius * 0.08f,
                                                result.palette.accentColor, featureK));
            }
            else if (tailKind == TailLeaf)
            {
                int lead = result.body.vertices.Count;
                CreaturePrimitives.AddLeafStrip(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                    result.body.boneWeights, tailRoot, tailRot, Vector3.one,
                    tailBaseRadius * 2.4f, tailBaseRadius * 1.5f, petalLen, 6,
                    result.palette.accentColor, tailWeight);
                marking.Add(new Vector2Int(lead, result.body.vertices.Count - lead));
            }
            else if (tailKind == TailCurl)
            {
                int lead = result.body.vertices.Count;
                CreaturePrimitives.AddPartialTorus(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                    result.body.boneWeights, tailRoot + tailDir * (tailBaseRadius * 0.8f), tailRot, Vector3.one,
                    tailBaseRadius * 0.9f, tailBaseRadius * 0.3f, 230f, 9, 6,
                    result.palette.accentColor, tailWeight);
                // Excluded from blending like the leaf tail.
                marking.Add(new Vector2Int(lead, result.body.vertices.Count - lead));
            }
        }

        // ---- Fusion SDF sur tous les vertices du corps, hors plages marquées ----
        marking.Sort((x, y) => x.x.CompareTo(y.x));
        int begin = 0;
        int bodyEnd = result.body.vertices.Count;
        // Blends each span between marked ranges. Example: bodyEnd 1000 with marks (600,40) and
        // (640,40) bakes [0,600), skips the empty gap at 640, then bakes [680,1000).
        for (int r = 0; r <= marking.Count; r++)
        {
            int end = r < marking.Count ? marking[r].x : bodyEnd;
            // The eyes are added after this pass, so the blend does not deform them.
            if (end > begin)
                CreatureSdf.BakeBlendShell(result.body.vertices, result.body.normals, result.body.colors,
                                           begin, end - begin, prims, cone_k, meanEnvelope * 0.42f);
            if (r < marking.Count) begin = marking[r].x + marking[r].y;
        }

        // ============================================================
        // Dégradé ventral sur le tube du corps
        // ============================================================
        for (int i = 0; i < rings; i++)
        {
            // The belly strength fades to zero at both tube ends through sin(πu).
            float u = (float)i / (rings - 1);
            float along = Mathf.Sin(Mathf.PI * u);
            for (int j = 0; j < radial; j++)
            {
                // Around the ring, only angles whose sine exceeds 0.2 get belly colour, remapped
                // to 0..1. Example: radial 10 and j = 2 give sin ≈ 0.951, which maps to about
                // 0.94.
                float belly = Mathf.Clamp01((Mathf.Sin(j * (2f * Mathf.PI) / radial) - 0.2f) / 0.8f);
                // Smoothstep softens the edge: 0.94 becomes about 0.99 before the along factor is
                // applied.
                belly = belly * belly * (3f - 2f * belly) * along;
                if (belly > 0.001f)
                {
                    // Relies on the tube having been appended ring by ring, with radial vertices
                    // per ring, starting at bodyStart.
                    int v = bodyStart + i * radial + j;
                    var c = Color32.Lerp(result.body.colors[v], result.palette.bellyColor, belly);
                    // Where belly colour is mixed in, alpha becomes 255·(1 − belly); e.g. belly
                    // 0.25 gives 191.
                    c.a = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * (1f - belly)), 0, 255);
                    result.body.colors[v] = c;
                }
            }
        }

        // Capped at 0.025 × meanEnvelope. The noise runs after the SDF blend and draws from
        // shapeRng after all shape parameters.
        float naturalAmplitude = Mathf.Min(arch.noiseAmp, 0.025f) * meanEnvelope;
        if (naturalAmplitude > 0f)
            CreaturePrimitives.ApplyNormalNoise(result.body.vertices, result.body.normals,
                                                bodyStart, bodyCount, naturalAmplitude, ref shapeRng);

        // ============================================================
        // Yeux : posés sur la surface fusionnée
        // ============================================================
        Vector3 eyeSide = CreaturePrimitives.SafeNormalize(Vector3.Cross(upRef, headForward), Vector3.right);
        BoneWeight eyeWeight = CreatureSkinning.Rigid(headIdx);
        Color32 eyeWhite = new Color32(248, 250, 255, 0);
        Color32 eyePupil = new Color32(30, 26, 38, 0);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 eyeC = headC + upRef * (headScale.z * 0.7f)
                         + eyeSide * (side * headScale.x * 0.38f) + headForward * (headScale.y * 0.1f);
            // Moving against the SDF gradient by the signed distance pulls the eye centre toward
            // the zero level of the blended field.
            float eyeSphereDist = CreatureSdf.Eval(prims, eyeC, cone_k);
            Vector3 eyeGrad = CreatureSdf.Gradient(prims, eyeC, cone_k, 0.004f);
            eyeC -= eyeGrad * eyeSphereDist;
            float eyeRadius = headR * 0.15f;
            CreaturePrimitives.AddEllipsoid(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                result.body.boneWeights, eyeC, Quaternion.identity,
                new Vector3(eyeRadius, eyeRadius * 1.2f, eyeRadius * 0.75f),
                7, 6, eyeWhite, eyeWeight);
            // The pupil sits further out along the same gradient, 0.52 eye radii from the eye
            // centre.
            CreaturePrimitives.AddEllipsoid(result.body.vertices, result.body.normals, result.body.colors, result.body.triangles,
                result.body.boneWeights, eyeC + eyeGrad * (eyeRadius * 0.52f), Quaternion.identity,
                new Vector3(eyeRadius * 0.5f, eyeRadius * 0.62f, eyeRadius * 0.4f),
                6, 5, eyePupil, eyeWeight);
        }

        // ============================================================
        // Extremities — hands & feet
        // ============================================================
        AddExtremityPair(result.extremities, spec, spec.handBones,
                         bonePos, meanEnvelope, handScale, new Vector3(1f, 0.85f, 1f),
                         result.palette.extremityColor);
        // Hands and feet share extremityColor and differ only in their scale draw and shape
        // ratios.
        AddExtremityPair(result.extremities, spec, spec.footBones,
                         bonePos, meanEnvelope, footScale, new Vector3(1.05f, 0.6f, 1.15f),
                         result.palette.extremityColor);
        // Normals are recomputed for the extremities part only; body normals come from the
        // primitives and the SDF blend.
        CreaturePrimitives.RecalculateNormalsAngleWeighted(
            result.extremities.vertices, result.extremities.triangles, result.extremities.normals);

        // Budget dur (body + extremities)
        int totalVerts = result.GetTotalVertexCount();
        // Going over the budget only logs an error; the result is still returned.
        if (totalVerts > MaxVertexBudget)
        {
            Debug.LogError(string.Format(
                "[CreatureMeshBuilder] BUDGET DÉPASSÉ : {0} vertices > {1} (body={2}, extremities={3}, {4})",
                totalVerts, MaxVertexBudget, result.body.vertices.Count,
                result.extremities.vertices.Count, genome));
        }
        return result;
    }

    /// <summary>
    /// Adds one ellipsoid per named bone, rigidly bound to it. A null list adds nothing, and an
    /// unknown name is logged and skipped.
    /// </summary>
    private static void AddExtremityPair(CreatureMeshPart part, ChassisSpec spec, string[] boneNames,
                                         Vector3[] bonePos, float torsoRadius, float scale,
                                         Vector3 shape, Color32 color)
    {
        if (boneNames == null) return;
        for (int i = 0; i < boneNames.Length; i++)
        {
            int idx = CreatureSkinning.FindBoneIndex(spec, boneNames[i]);
            if (idx < 0)
            {
                Debug.LogWarning("[CreatureMeshBuilder] os d'extrémité introuvable : " + boneNames[i]);
                continue;
            }
            // Bones without a radius fall back to 0.32 of the mean body envelope; e.g.
            // meanEnvelope 0.25 and scale 1 give 0.08.
            float s = BoneEnvelope(spec, idx, torsoRadius * 0.32f) * scale;
            CreaturePrimitives.AddEllipsoid(part.vertices, part.normals, part.colors, part.triangles,
                part.boneWeights, bonePos[idx], Quaternion.identity,
                new Vector3(shape.x * s, shape.y * s, shape.z * s),
                8, 6, color, CreatureSkinning.Rigid(idx));
        }
    }

    /// <summary>Rayon d'enveloppe d'un os — le champ <c>bones[i].radius</c> à défaut du fallback.</summary>
    private static float BoneEnvelope(ChassisSpec spec, int index, float fallback)
    {
        // A null bone entry or a radius at or below 0.0001 counts as missing.
        float r = spec.bones[index] != null ? spec.bones[index].radius : 0f;
        return r > 0.0001f ? r : fallback;
    }

    /// <summary>Enveloppe par défaut si aucun os n'a de rayon : <see cref="ChassisSpec.bodyBoundsSize"/>
    /// si présent, sinon constante de repli.</summary>
    private static float DefaultEnvelope(ChassisSpec spec)
    {
        // Example: bounds (1, 2, 0.5) give 0.5; missing, short or near-zero bounds give 0.25.
        if (spec.bodyBoundsSize != null && spec.bodyBoundsSize.Length >= 3)
        {
            float largest = Mathf.Max(spec.bodyBoundsSize[0],
                                      Mathf.Max(spec.bodyBoundsSize[1], spec.bodyBoundsSize[2]));
            if (largest > 0.0001f) return largest * 0.25f;
        }
        return 0.25f;
    }

    /// <summary>Dernier segment <c>seg</c> tel que <c>cum[seg] &lt;= s</c> (0 à défaut).</summary>
    private static int FindSegment(float[] cum, float s)
    {
        // Scans backwards from cum.Length − 2, the last segment index, so s at or beyond the end
        // maps to the last segment. With cum = [0, 0.18, 0.68, 1.08], s = 0.7 returns 2.
        for (int k = cum.Length - 2; k >= 0; k--)
            if (s >= cum[k]) return k;
        return 0;
    }

    /// <summary>Enveloppe à l'abscisse normalisée <c>u ∈ [0,1]</c> le long de la chaîne spinale :
    /// os au lieu exact, lerp par segment entre deux articulations.</summary>
    private static float EnvelopeAt(ChassisSpec spec, int[] chainIdx, float[] boneTs, float u, float fallback)
    {
        int n = boneTs.Length;
        // The envelope is held constant before the first bone (including the rump extension) and
        // after the last.
        if (u <= boneTs[0]) return BoneEnvelope(spec, chainIdx[0], fallback);
        if (u >= boneTs[n - 1]) return BoneEnvelope(spec, chainIdx[n - 1], fallback);
        for (int i = 0; i < n - 1; i++)
        {
            if (u <= boneTs[i + 1])
            {
                float span = boneTs[i + 1] - boneTs[i];
                // Example: boneTs 0.167 and 0.63 with envelopes 0.2 and 0.3; u = 0.4 gives uu ≈
                // 0.50 and an envelope of about 0.25. A zero span takes the later bone's value.
                float uu = span > 1e-6f ? (u - boneTs[i]) / span : 1f;
                return Mathf.Lerp(BoneEnvelope(spec, chainIdx[i], fallback),
                                  BoneEnvelope(spec, chainIdx[i + 1], fallback), uu);
            }
        }
        return BoneEnvelope(spec, chainIdx[n - 1], fallback);
    }
}
