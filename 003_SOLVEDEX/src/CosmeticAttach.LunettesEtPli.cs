/*
 * Fits a glasses piece to an avatar's face as a sequence of coroutine steps, and puts the avatar
 * into a reference pose and back. MonterLesLunettesPasAPas places the piece, then drives
 * AjusterLesLunettesPasAPas, which bakes head skin, runs DegagerLeVisagePasAPas to lift the frame
 * out of the face, and then measures the temples and bends the arm vertices of a mesh clone. Heavy
 * steps are stored in travail.Calcul just before a yield, and the code after that yield reads
 * their results, so the driver must run each Calcul before resuming. EntrerEnPoseDeReference and
 * SortirDeLaPoseDeReference share static rig snapshots and a depth counter, so every entry must be
 * paired with one exit.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
    System.Collections.Generic.IEnumerator<bool> MonterLesLunettesPasAPas(CosmeticAnchors anchors, GameObject piecePrefab, TravailDePose travail)
    {
        float fitMesure; Vector3 visageOrigine, visageNormale; Vector3[] visagePoints;
        bool visageMesure = MeasureFaceplate(anchors, out fitMesure, out visageOrigine,
                                             out visageNormale, out visagePoints);
        // Fit radius: the measured value when the faceplate was measured and exceeds 0.001;
        // otherwise faceFitRadius, divided by 0.45 when it came from a measured width (0.09
        // becomes 0.2).
        float glassesFit = visageMesure && fitMesure > 0.001f ? fitMesure :
            anchors.faceRadiusFromMeasuredWidth ? anchors.faceFitRadius / 0.45f : anchors.faceFitRadius;
        glassesInst = Attach(piecePrefab, anchors.faceFront, glassesFit, GlassesScaleMul);
        ApplyMonocleLensScale(glassesInst, glassesFit);
        // Moves the piece onto the line through the measured face origin along the normal, at
        // faceFront's depth along that normal, so any sideways offset of faceFront is dropped.
        if (glassesInst != null && visageMesure)
        {
            Vector3 montureOrigine = anchors.faceFront.position;
            Vector3 montureNormale = visageNormale.sqrMagnitude > BruitDeLaBorneEpaisse
                ? visageNormale : anchors.faceFront.forward.normalized;
            glassesInst.transform.position = visageOrigine + montureNormale *
                Vector3.Dot(montureOrigine - visageOrigine, montureNormale);
        }
        // Runs after the projection above so the monocle's eye offset is not overwritten by it.
        ApplyMonocleEyeOffset(anchors, glassesInst, glassesFit);
        Vector3 faceNormal = visageMesure && visageNormale.sqrMagnitude > BruitDeLaBorneEpaisse
            ? visageNormale.normalized : anchors.faceFront.forward.normalized;
        // Each inner step is forwarded as one outer step; the finally disposes the inner
        // enumerator so its own finally blocks run if the outer one is disposed early.
        var ajustement = AjusterLesLunettesPasAPas(anchors, glassesInst, glassesFit, faceNormal, travail);
        try
        {
            while (ajustement.MoveNext())
                yield return true;
        }
        finally
        {
            ajustement.Dispose();
        }
        // Also runs when the adjustment ended early through yield break, but not if this
        // enumerator is disposed before finishing.
        ApresLaPoseDesLunettes(anchors, glassesFit, faceNormal);
    }
    System.Collections.Generic.IEnumerator<bool> AjusterLesLunettesPasAPas(CosmeticAnchors anchors, GameObject inst, float fitRadius, Vector3 faceNormal, TravailDePose travail)
    {
        // Fold state is reset first, so any early exit leaves no fold recorded and both angles at
        // zero.
        pliDuMontage = false;
        pliThetaR = 0f;
        pliThetaL = 0f;
        if (inst == null || anchors == null) yield break;
        if (anchors.faceFront == null) yield break;
        CosmeticPieceInfo info = inst.GetComponent<CosmeticPieceInfo>();
        // World units per local unit, from the x scale; below 1e-05 the method stops rather than
        // divide by it later.
        float worldPerLocal = Mathf.Abs(inst.transform.lossyScale.x);
        if (worldPerLocal < 1e-05f) yield break;
        // A hinged piece is pushed back along faceFront's forward by its hinge depth in world
        // units, e.g. hingeDepth 0.02 at scale 1.5 moves it 0.03.
        if (info != null && info.hasHinge)
            inst.transform.position -= anchors.faceFront.forward *
                (info.hingeDepth * worldPerLocal);
        SkinnedMeshRenderer body = avatarRef != null ? avatarRef.bodyRenderer : null;
        if (body == null)
            body = GetComponentInChildren<SkinnedMeshRenderer>(true);
        var cuisson = new CuissonDeLaPeau();
        // Baking runs on this step; the vertex filter is handed to Calcul for the next one, and
        // only when the bake succeeded.
        bool cuite = CuireLaPeauDeTete(anchors, body, fitRadius, cuisson);
        yield return true;
        if (cuite)
        {
            travail.Calcul = () => FiltrerLaPeauDeTete(cuisson);
            yield return true;
        }
        // Skin counts only if the bake worked and the filter kept at least one vertex.
        bool hasSkin = cuite && cuisson.ok;
        Vector3[] headSkin = cuisson.points;
        Vector3[] skullSkin = cuisson.skullPoints;
        // Face clearance runs before the hinge, monocle and arm checks, so every piece is cleared,
        // including those that are never bent.
        var degagement = DegagerLeVisagePasAPas(anchors, inst, info, fitRadius, faceNormal,
                                                headSkin, hasSkin, travail);
        try
        {
            while (degagement.MoveNext())
                yield return true;
        }
        finally
        {
            degagement.Dispose();
        }
        if (info == null) yield break;
        if (!info.hasHinge) yield break;
        if (info.IsMonocle)
        {
            LogGlassesFit(inst, info, 0f, 0f, 0f, 0f, "monocle : aucune branche à plier", worldPerLocal);
            yield break;
        }
        // Arms no longer than 15% of the natural radius count as no arms, e.g. naturalRadius 0.1
        // gives a limit of 0.015.
        if (info.armLength <= 0.15f * info.naturalRadius)
        {
            LogGlassesFit(inst, info, 0f, 0f, 0f, 0f, "pièce sans branches", worldPerLocal);
            yield break;
        }
        MeshFilter mf = inst.GetComponentInChildren<MeshFilter>();
        if (mf == null) yield break;
        if (mf.sharedMesh == null) yield break;
        float skullRadiusWorld = anchors.hatFitRadius;
        float skullRadiusLocal = skullRadiusWorld / worldPerLocal;
        // The source mesh's instance ID is kept to file the bent clone under it in RangerLePli.
        int maillageSource = mf.sharedMesh.GetInstanceID();
        Mesh clone;
        Vector3[] verts, norms;
        bool hasNormals;
        float rootR, rootL;
        ClonerPourLePli(inst, mf, info, out clone, out verts, out norms, out hasNormals, out rootR, out rootL);
        // Set as soon as a clone exists, even if a later branch leaves the arms straight.
        pliDuMontage = true;
        float hingeZ = info.hingeDepth, armLen = info.armLength;
        // Temple clearance is TempleClearanceFrac × fitRadius in world units, converted to the
        // piece's local units.
        float clearanceLocal = TempleClearanceFrac * fitRadius / worldPerLocal;
        float branchLowY, branchHighY;
        MeasureBranchHeightBand(verts, hingeZ, out branchLowY, out branchHighY);
        yield return true;
        // Skull skin is used only when the skin is valid and holds at least one skull vertex;
        // Avancer returns true once done, and each unfinished increment costs one yield.
        var tempes = new ReleveDesTempes(inst, skullSkin, hasSkin && skullSkin != null && skullSkin.Length > 0,
                                         hingeZ, armLen, branchLowY, branchHighY);
        while (!tempes.Avancer()) yield return true;
        bool measuredTemples = false;
        TempleProfile profileR = default(TempleProfile), profileL = default(TempleProfile);
        float thetaR = 0f, thetaL = 0f;
        int contactsR = 0, contactsL = 0;
        // The closure writes the captured locals; they are read only after the next yield, so this
        // Calcul must have run by then.
        travail.Calcul = () =>
        {
            measuredTemples = tempes.Finir(out profileR, out profileL);
            if (measuredTemples)
            {
                // Measured temple profiles take priority; without them the skull ellipsoid radius
                // is the fallback, and with neither both angles stay zero.
                thetaR = TempleOpenAngle(profileR, rootR, armLen, hingeZ, clearanceLocal, out contactsR);
                thetaL = TempleOpenAngle(profileL, rootL, armLen, hingeZ, clearanceLocal, out contactsL);
            }
            else if (skullRadiusWorld > 0.001f)
            {
                thetaR = SkullOpenAngle(skullRadiusLocal, rootR, armLen);
                thetaL = SkullOpenAngle(skullRadiusLocal, rootL, armLen);
            }
        };
        yield return true;
        // In the measured case the description is built only when GlassesFitLog is set, to avoid
        // string work otherwise.
        string opening = null;
        if (measuredTemples)
        {
            if (GlassesFitLog != null)
                opening = "ouverture d'après la TÊTE MESURÉE (demi-largeur par tranche, bande de hauteur "
                    + branchLowY.ToString("F4") + "→" + branchHighY.ToString("F4")
                    + " u, dégagement de tempe " + clearanceLocal.ToString("F4")
                    + " u = " + TempleClearanceFrac.ToString("F3") + " × fitRadius"
                    + ") ; demi-largeur max D/G "
                    + profileR.MaxHalfWidth.ToString("F4") + " / " + profileL.MaxHalfWidth.ToString("F4")
                    + " u (peau de CRANE " + skullSkin.Length.ToString()
                    + " sommets) ; contact résiduel toléré D/G "
                    + contactsR.ToString() + "/" + contactsL.ToString()
                    + " points sur " + TempleSamplesAlongArm.ToString();
        }
        else if (skullRadiusWorld > 0.001f)
        {
            opening = "REPLI : peau de tête non cuisible au montage, ouverture sur l'ellipsoïde hatFitRadius";
        }
        else
        {
            // With neither measured temples nor a hat radius the arms stay straight; the stored
            // angles remain zero.
            LogGlassesFit(inst, info, 0f, rootL, 0f, 0f, "ni peau de tête ni hatFitRadius : branches laissées droites", worldPerLocal);
            yield break;
        }
        pliThetaR = thetaR;
        pliThetaL = thetaL;
        // Both angles at or below zero mean the arms already open wider than the head, so no
        // vertex is bent.
        if (thetaR <= 0f && thetaL <= 0f)
        {
            LogGlassesFit(inst, info, skullRadiusLocal, rootL, 0f, 0f, "branches déjà plus écartées que la tête — " + opening, worldPerLocal);
            yield break;
        }
        // Bending is computed in Calcul and written to the clone only after the yield, once verts
        // and norms hold the result.
        travail.Calcul = () => PlierLesSommets(verts, norms, hasNormals, hingeZ, armLen, rootR, rootL,
                                               thetaR, thetaL);
        yield return true;
        EcrireLePli(clone, verts, norms, hasNormals);
        RangerLePli(maillageSource, clone, verts, hasNormals ? norms : null, thetaR, thetaL);
        LogGlassesFit(inst, info, skullRadiusLocal, rootL, thetaL, thetaR, "plié — " + opening, worldPerLocal);
    }
    System.Collections.Generic.IEnumerator<bool> DegagerLeVisagePasAPas(CosmeticAnchors anchors, GameObject inst, CosmeticPieceInfo info,
        float fitRadius, Vector3 faceNormal, Vector3[] headSkin, bool hasSkin, TravailDePose travail)
    {
        // A fit radius of 0.001 or less ends the step without logging.
        if (inst == null || anchors == null || anchors.faceFront == null || fitRadius <= 0.001f) yield break;
        if (!hasSkin || headSkin == null || headSkin.Length == 0)
        {
            LogFaceClearance(inst, info, 0f, 0f, 0f, 0, 0, "peau de tête non cuisible : aucun dégagement mesurable, la pièce reste où le contrat l'a posée");
            yield break;
        }
        // An empty face normal falls back to faceFront's forward.
        Vector3 normal = faceNormal.sqrMagnitude > BruitDeLaBorneEpaisse
            ? faceNormal.normalized : anchors.faceFront.forward.normalized;
        // Builds a frame on the face: right is projected onto the plane perpendicular to the
        // normal, and up is normal × right; if right is almost parallel to the normal no frame
        // exists and the step ends.
        Vector3 right = anchors.faceFront.right.normalized;
        right -= normal * Vector3.Dot(right, normal);
        if (right.sqrMagnitude < 1e-08f) yield break;
        right = right.normalized;
        Vector3 up = Vector3.Cross(normal, right).normalized;
        Vector3 origin = anchors.faceFront.position;
        // The depth field's cell size scales with the fit radius, the same fraction used for
        // temple clearance.
        float cell = TempleClearanceFrac * fitRadius;
        // The footprint is taken before Calcul, so it reflects the piece's transform at this
        // point.
        EmpreinteDeMonture empreinte = CapturerLEmpreinte(inst, info);
        SkinDepthField field = null;
        float penetration = 0f;
        int sampled = 0, inSkin = 0;
        travail.Calcul = () =>
        {
            field = SkinDepthField.Build(headSkin, origin, right, up, normal, cell);
            if (field != null)
                penetration = MesurerLaPenetration(empreinte, field, origin, right, up, normal,
                                                   out sampled, out inSkin);
        };
        yield return true;
        if (field == null)
        {
            LogFaceClearance(inst, info, 0f, 0f, 0f, 0, 0, "champ de peau vide : aucun dégagement mesurable");
            yield break;
        }
        // The field is stored even when no frame vertex is sampled below.
        MemoriserLeChampDesLunettes(anchors, inst, field, origin, right, up, normal);
        if (sampled == 0)
        {
            LogFaceClearance(inst, info, 0f, 0f, 0f, 0, field.Count, "aucun sommet de monture lisible");
            yield break;
        }
        float shift = FaceClearanceShift(penetration, fitRadius);
        inst.transform.position += normal * shift;
        // The residual check below only feeds the log, so it is skipped when logging is off.
        if (GlassesFitLog == null) yield break;
        int dedans, sampled2;
        // A fresh footprint is captured after the shift, so the residual is measured at the new
        // position against the same field.
        float contactResiduel = MesurerLaPenetration(CapturerLEmpreinte(inst, info), field,
            origin, right, up, normal, out sampled2, out dedans);
        string verdict = contactResiduel > 0.0001f
            ? "⚠️ DÉGAGEMENT BORNÉ (plafond " + 0.5f.ToString("F2")
              + " × fitRadius) : il reste " + contactResiduel.ToString("F4")
              + " u de monture dans la peau de '" + name + "' — pièce trop plate pour ce visage bombé"
            : "pénétration résiduelle " + contactResiduel.ToString("F4")
              + " u ≤ 0 : INVARIANT TENU";
        LogFaceClearance(inst, info, penetration, shift, contactResiduel, sampled, field.Count,
            "peau retenue " + headSkin.Length.ToString() + " sommets ; sommets DANS la peau "
            + inSkin.ToString() + " → " + dedans.ToString() + " ; " + verdict);
    }
    static EmpreinteDeMonture CapturerLEmpreinte(GameObject inst, CosmeticPieceInfo info)
    {
        var e = new EmpreinteDeMonture();
        // The hinge depth is kept only for hinged pieces; it is used to skip arm vertices.
        e.hinge = info != null && info.hasHinge;
        e.hingeZ = e.hinge ? info.hingeDepth : 0f;
        Transform pt = inst.transform;
        e.piecePos = pt.position;
        e.pieceFwd = pt.forward;
        // Converts a world distance along the piece's forward into local units using the z scale,
        // clamped to at least 1e-05.
        e.invScale = 1f / Mathf.Max(1e-05f, Mathf.Abs(pt.lossyScale.z));
        // Includes inactive children; meshless filters are skipped, and the vertex and matrix
        // lists are filled together so index m matches in both.
        MeshFilter[] filtres = inst.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filtres.Length; i++)
        {
            if (filtres[i] == null || filtres[i].sharedMesh == null) continue;
            e.sommets.Add(CosmeticPieceSamples.SommetsDe(filtres[i].sharedMesh));
            e.versLeMonde.Add(filtres[i].transform.localToWorldMatrix);
        }
        return e;
    }
    static float MesurerLaPenetration(EmpreinteDeMonture e, SkinDepthField field, Vector3 origin,
                                      Vector3 right, Vector3 up, Vector3 normal,
                                      out int sampled, out int inSkin)
    {
        sampled = 0; inSkin = 0;
        float pire = float.MinValue;
        for (int m = 0; m < e.sommets.Count; m++)
        {
            Vector3[] sommets = e.sommets[m];
            Matrix4x4 versLeMonde = e.versLeMonde[m];
            for (int i = 0; i < sommets.Length; i++)
            {
                Vector3 monde = versLeMonde.MultiplyPoint3x4(sommets[i]);
                // Vertices whose local forward coordinate lies below hingeZ, i.e. the arms behind
                // the hinge, are left out of the face measure.
                if (e.hinge && Vector3.Dot(monde - e.piecePos, e.pieceFwd) * e.invScale < e.hingeZ) continue;
                sampled++;
                Vector3 relatif = monde - origin;
                float depth;
                // Vertices outside the field's coverage count as sampled but give no depth.
                if (!field.TryDepth(Vector3.Dot(relatif, right), Vector3.Dot(relatif, up), out depth)) continue;
                // Positive when the vertex lies deeper than the skin along the normal, i.e. inside
                // the face.
                float penetration = depth - Vector3.Dot(relatif, normal);
                if (penetration > 0f) inSkin++;
                if (penetration > pire) pire = penetration;
            }
        }
        // Returns the worst value, which can be negative when every vertex clears the skin, or 0
        // when nothing was measured.
        return pire > float.MinValue ? pire : 0f;
    }
    static bool CuireLaPeauDeTete(CosmeticAnchors anchors, SkinnedMeshRenderer body, float fitRadius, CuissonDeLaPeau c)
    {
        if (anchors == null || anchors.faceFront == null) return false;
        if (body == null || body.sharedMesh == null) return false;
        // Offsets are brought into the body's frame by rotation only; no scale is removed.
        Quaternion corpsToMonde = Quaternion.Inverse(body.transform.rotation);
        Vector3 corpsOrigine = body.transform.position;
        Vector3 calottePosee = anchors.hatSkullRadii;
        bool hasSkull = anchors.hatTop != null && calottePosee.x > 0.0001f
            && calottePosee.y > 0.0001f && calottePosee.z > 0.0001f;
        Vector3 skullCenter = Vector3.zero, skullRadii = calottePosee;
        if (hasSkull)
        {
            Vector3 calotteDansLeCorps = corpsToMonde * (anchors.hatTop.position - corpsOrigine);
            // hatTop is treated as the top of the skull ellipsoid, so the centre sits one y radius
            // below it, e.g. top at y 1.8 with radius 0.1 gives a centre at 1.7.
            skullCenter = new Vector3(calotteDansLeCorps.x, calotteDansLeCorps.y - calottePosee.y,
                                      calotteDansLeCorps.z);
            skullRadii = calottePosee * HeadSkinInflate;
        }
        Vector3 faceBall = corpsToMonde * (anchors.faceFront.position - corpsOrigine);
        // Face vertices are kept within FaceBallFrac × fitRadius of faceFront; the square avoids a
        // root per vertex.
        float faceReach = FaceBallFrac * Mathf.Max(0.001f, fitRadius);
        float faceReach2 = faceReach * faceReach;
        var corpsBake = new Mesh();
        try
        {
            // Baked with scale applied, so the world matrix below uses unit scale and only the
            // body's position and rotation.
            body.BakeMesh(corpsBake, true);
            Vector3[] cli = corpsBake.vertices;
            if (cli.Length == 0) return false;
            c.sommets = cli;
            c.versLeMonde = Matrix4x4.TRS(corpsOrigine, body.transform.rotation, Vector3.one);
            c.hasSkull = hasSkull;
            c.skullCenter = skullCenter;
            c.skullRadii = skullRadii;
            c.faceBall = faceBall;
            c.faceReach2 = faceReach2;
            return true;
        }
        finally
        {
            // The temporary mesh is destroyed on every path, the early return included;
            // DestroyImmediate is used outside play mode.
            if (Application.isPlaying) Object.Destroy(corpsBake);
            else Object.DestroyImmediate(corpsBake);
        }
    }
    static void FiltrerLaPeauDeTete(CuissonDeLaPeau c)
    {
        Vector3[] cli = c.sommets;
        Matrix4x4 versLeMonde = c.versLeMonde;
        int n = 0, skullN = 0;
        // Buffers are sized for every vertex and trimmed to the kept counts afterwards.
        var gardesMonde = new Vector3[cli.Length];
        var skullMonde = new Vector3[cli.Length];
        for (int i = 0; i < cli.Length; i++)
        {
            Vector3 v = cli[i];
            bool dansLeCrane = false;
            if (c.hasSkull)
            {
                float nx = (v.x - c.skullCenter.x) / c.skullRadii.x;
                float ny = (v.y - c.skullCenter.y) / c.skullRadii.y;
                float nz = (v.z - c.skullCenter.z) / c.skullRadii.z;
                // Normalised ellipsoid test: inside or on the surface when the sum of squares is
                // at most 1.
                dansLeCrane = nx * nx + ny * ny + nz * nz <= 1f;
            }
            // A vertex is kept if it is near the face or inside the skull; skull points are
            // therefore a subset of points.
            if ((v - c.faceBall).sqrMagnitude > c.faceReach2 && !dansLeCrane) continue;
            Vector3 monde = versLeMonde.MultiplyPoint3x4(v);
            gardesMonde[n++] = monde;
            if (dansLeCrane) skullMonde[skullN++] = monde;
        }
        // With no kept vertex, ok is false and points and skullPoints are not replaced.
        if (n == 0) { c.ok = false; return; }
        c.points = new Vector3[n];
        System.Array.Copy(gardesMonde, c.points, n);
        c.skullPoints = new Vector3[skullN];
        System.Array.Copy(skullMonde, c.skullPoints, skullN);
        c.ok = true;
    }
    static void PlierLesSommets(Vector3[] verts, Vector3[] norms, bool hasNormals, float hingeZ, float armLen,
                                         float rootR, float rootL, float thetaR, float thetaL)
    {
        for (int i = 0; i < verts.Length; i++)
        {
            float zi = verts[i].z;
            // Only vertices behind the hinge (z below hingeZ) belong to the arms and bend.
            if (zi >= hingeZ) continue;
            // The side is chosen by the sign of x; x = 0 counts as right.
            bool isRight = verts[i].x >= 0f;
            float theta = isRight ? thetaR : thetaL;
            if (theta <= 0f) continue;
            // Each arm pivots about its own root: the right one at x = rootR, the left one at x =
            // -rootL.
            float root = isRight ? rootR : -rootL;
            // The bend grows linearly along the arm: with hingeZ 0 and armLen 0.1, a vertex at z
            // -0.05 gets u 0.5 and turns by half the angle.
            float u = Mathf.Clamp01((hingeZ - zi) / armLen);
            // A yaw about Y with opposite signs for the two sides, so they mirror; the height y is
            // kept unchanged.
            Quaternion r = Quaternion.Euler(0f, (isRight ? -1f : 1f) * theta * u * Mathf.Rad2Deg, 0f);
            Vector3 rel = new Vector3(verts[i].x - root, 0f, zi - hingeZ);
            Vector3 rotated = r * rel;
            verts[i] = new Vector3(root + rotated.x, verts[i].y, hingeZ + rotated.z);
            // Normals get the same rotation so shading follows the bent arm.
            if (hasNormals) norms[i] = r * norms[i];
        }
    }
    static void EcrireLePli(Mesh clone, Vector3[] verts, Vector3[] norms, bool hasNormals)
    {
        clone.vertices = verts;
        if (hasNormals) clone.normals = norms;
        // Bounds are recomputed because the vertices moved.
        clone.RecalculateBounds();
    }
    public static bool CalculDePosePermis
    {
        // False on the server and when ServeurSimulePourLesBancs is set, so pose work is skipped
        // there.
        get { return !NetMode.IsServer && !CosmeticAttach.ServeurSimulePourLesBancs; }
    }
    /// <summary>
    /// Returns the first clip whose name starts with "Idle" (ordinal, case-sensitive), else the
    /// first clip, else null; null for a missing animator or controller.
    /// </summary>
    internal static AnimationClip ClipDeRepos(Animator animateur)
    {
        RuntimeAnimatorController controleur = animateur != null ? animateur.runtimeAnimatorController : null;
        if (controleur == null) return null;
        AnimationClip[] clips = controleur.animationClips;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] != null && clips[i].name.StartsWith("Idle",
                    System.StringComparison.Ordinal)) return clips[i];
        return clips.Length > 0 ? clips[0] : null;
    }
    internal static bool EntrerEnPoseDeReference(GameObject porteur)
    {
        return EntrerEnPoseDeReference(porteur, ReferenceDePose.Idle);
    }
    internal static bool EntrerEnPoseDeReference(GameObject porteur, ReferenceDePose reference)
    {
        return EntrerEnPoseDeReference(porteur, reference, true);
    }
    internal static bool EntrerEnPoseDeReference(GameObject porteur, ReferenceDePose reference,
                                                 bool repereCanonique)
    {
        // A vertex session is opened on every call, nested ones included;
        // SortirDeLaPoseDeReference closes one per call.
        CosmeticPieceSamples.OuvrirUneSessionDeSommets();
        // A nested entry changes nothing and reports success only if the outer entry succeeded for
        // the same carrier and reference.
        if (profondeurDeReference++ > 0) return referenceEtablie && porteur == porteurDeReference
                                                && reference == referenceCourante;
        porteurDeReference = porteur;
        referenceCourante = reference;
        referenceEtablie = false;
        racinePlaceeTouchee = racineTourneeTouchee = racineEchelleTouchee = false;
        racineDetachee = racineEteinte = false;
        racineParent = null;
        racineRang = 0;
        // A refused entry still counts toward depth, so the matching exit call is still required.
        if (porteur == null || !CalculDePosePermis) { porteurDeReference = null; return false; }
        EntreesEnReference++;
        Transform racine = porteur.transform;
        CollecterLeGreement(porteur);
        int n = greement.Count;
        // Snapshot arrays only grow and are reused between entries.
        if (greementPositions.Length < n)
        {
            greementPositions = new Vector3[n];
            greementRotations = new Quaternion[n];
            greementEchelles = new Vector3[n];
        }
        for (int i = 0; i < n; i++)
        {
            Transform t = greement[i];
            greementPositions[i] = t.localPosition;
            greementRotations[i] = t.localRotation;
            greementEchelles[i] = t.localScale;
        }
        if (greementTouche.Length < n) greementTouche = new bool[n];
        // Every transform counts as touched until the comparison after posing narrows the set.
        for (int i = 0; i < n; i++) greementTouche[i] = true;
        greementReleve = true;
        racineParent = racine.parent;
        racineRang = racineParent != null ? racine.GetSiblingIndex() : 0;
        racinePosition = racine.localPosition;
        racineRotation = racine.localRotation;
        racineEchelle = racine.localScale;
        CosmeticAnchors anchors = AncresDe(porteur);
        AnimationClip repos = null;
        Animator animateur = null;
        if (reference == ReferenceDePose.Idle)
        {
            animateur = porteur.GetComponentInChildren<Animator>(true);
            repos = ClipDeRepos(animateur);
        }
        bool poseSauveePosee = false;
        // The saved pose is written when asked for, or before sampling an idle clip.
        if (anchors != null && (reference == ReferenceDePose.PoseSauvee || repos != null))
        {
            ReleverLaPoseSauvee(anchors);
            poseSauveePosee = EcrireLaPoseSauvee(anchors);
        }
        if (repos != null) repos.SampleAnimation(animateur.gameObject, 0f);
        // The frame counts as neutral when no canonical frame was requested.
        bool repereNeutre = !repereCanonique || PasserAuRepereCanonique(racine);
        if (CrochetApresLeRepereCanonique != null) CrochetApresLeRepereCanonique(porteur);
        // The reference is established only if an idle clip was sampled or a saved pose was
        // written, and the root frame is neutral.
        if (repos != null)
        {
            Refonte.Hermes.HermesExtremityFollower.DriveAll(porteur);
            referenceEtablie = repereNeutre;
        }
        else if (reference == ReferenceDePose.PoseSauvee && poseSauveePosee)
            referenceEtablie = repereNeutre;
        if (greementTouche.Length < n) greementTouche = new bool[n];
        // A transform counts as touched if any component differs bit for bit; on exit only those
        // are restored.
        for (int i = 0; i < n; i++)
        {
            Transform t = greement[i];
            greementTouche[i] = !MemesBits(t.localPosition, greementPositions[i])
                             || !MemesBits(t.localRotation, greementRotations[i])
                             || !MemesBits(t.localScale, greementEchelles[i]);
        }
        return referenceEtablie;
    }
    static bool PasserAuRepereCanonique(Transform racine)
    {
        if (racineParent != null)
        {
            GameObject racineGameObject = racine.gameObject;
            // A root that is active itself but inactive through its parent is switched off before
            // unparenting, so that detaching it does not make it active.
            racineEteinte = racineGameObject.activeSelf && !racineGameObject.activeInHierarchy;
            if (racineEteinte) racineGameObject.SetActive(false);
            racine.SetParent(null, false);
            // If unparenting did not take, the root is switched back on and its scale is divided
            // so its world x scale comes to about 1, e.g. lossy 2 turns local 1 into 0.5; the
            // frame is reported as not neutral.
            if (racine.parent != null)
            {
                if (racineEteinte) { racineGameObject.SetActive(true); racineEteinte = false; }
                float rootScale = Mathf.Abs(racine.lossyScale.x);
                if (rootScale > BruitDeLaBorneEpaisse && Mathf.Abs(rootScale - 1f) > 0.0001f)
                {
                    racine.localScale = racineEchelle / rootScale;
                    racineEchelleTouchee = true;
                }
                return false;
            }
            // Recorded so that the exit re-parents the root.
            racineDetachee = true;
        }
        // Each part is reset only when it differs, and a flag records it for restoring on exit.
        if (!MemesBits(racine.localPosition, Vector3.zero))
        {
            racine.localPosition = Vector3.zero; racinePlaceeTouchee = true;
        }
        if (!MemesBits(racine.localRotation, Quaternion.identity))
        {
            racine.localRotation = Quaternion.identity; racineTourneeTouchee = true;
        }
        if (!MemesBits(racine.localScale, Vector3.one))
        {
            racine.localScale = Vector3.one; racineEchelleTouchee = true;
        }
        return true;
    }
    /// <summary>
    /// Compares each component through Bits rather than with ==, so only identical values count as
    /// equal.
    /// </summary>
    static bool MemesBits(Vector3 a, Vector3 b)
    {
        return Bits(a.x) == Bits(b.x) && Bits(a.y) == Bits(b.y) && Bits(a.z) == Bits(b.z);
    }
    static bool MemesBits(Quaternion a, Quaternion b)
    {
        return Bits(a.x) == Bits(b.x) && Bits(a.y) == Bits(b.y)
            && Bits(a.z) == Bits(b.z) && Bits(a.w) == Bits(b.w);
    }
    internal static void SortirDeLaPoseDeReference()
    {
        // Closes the session opened by the matching entry call on every call, nested ones
        // included.
        CosmeticPieceSamples.FermerUneSessionDeSommets();
        // An exit without a matching entry keeps the depth at 0 and restores nothing.
        if (profondeurDeReference <= 0) { profondeurDeReference = 0; return; }
        // Only the outermost exit restores the rig.
        if (--profondeurDeReference > 0) return;
        for (int i = 0; greementReleve && i < greement.Count; i++)
        {
            Transform t = greement[i];
            // Destroyed and untouched transforms are skipped, and each value is written back only
            // if it changed.
            if (t == null || i >= greementTouche.Length || !greementTouche[i]) continue;
            if (!MemesBits(t.localPosition, greementPositions[i])) t.localPosition = greementPositions[i];
            if (!MemesBits(t.localRotation, greementRotations[i])) t.localRotation = greementRotations[i];
            if (!MemesBits(t.localScale, greementEchelles[i])) t.localScale = greementEchelles[i];
        }
        if (porteurDeReference != null)
        {
            Transform racine = porteurDeReference.transform;
            if (racineDetachee && racineParent != null)
            {
                // Re-parented with local values kept, and moved back to its former sibling index.
                racine.SetParent(racineParent, false);
                if (racine.GetSiblingIndex() != racineRang) racine.SetSiblingIndex(racineRang);
            }
            // Switched back on after re-parenting, matching the earlier deactivation.
            if (racineEteinte) racine.gameObject.SetActive(true);
            if (racinePlaceeTouchee) racine.localPosition = racinePosition;
            if (racineTourneeTouchee) racine.localRotation = racineRotation;
            if (racineEchelleTouchee) racine.localScale = racineEchelle;
        }
        // All shared state is cleared so the next outermost entry starts fresh.
        racinePlaceeTouchee = racineTourneeTouchee = racineEchelleTouchee = racineDetachee = racineEteinte = false;
        racineParent = null;
        greement.Clear();
        membresDuGreement.Clear();
        greementReleve = false;
        porteurDeReference = null;
        referenceEtablie = false;
    }
    static void CollecterLeGreement(GameObject porteur)
    {
        greement.Clear();
        membresDuGreement.Clear();
        // Exclusions are prepared before the loop that uses SousUnePiece.
        PreparerLesExclusions(porteur);
        Transform porteurT = porteur.transform;
        Transform[] tous = porteur.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < tous.Length; i++)
        {
            // The carrier's own transform and transforms under a piece are left out; inactive
            // descendants are included.
            if (tous[i] == porteurT || SousUnePiece(tous[i], porteurT)) continue;
            greement.Add(tous[i]);
            membresDuGreement.Add(tous[i]);
        }
    }
}
