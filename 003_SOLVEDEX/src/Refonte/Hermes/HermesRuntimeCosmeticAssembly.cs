/*
 * Builds the cosmetic attachment points of a character rig (hat, face front and both feet), mounts
 * a face patch and bakes a rigid dead-face mesh, all from mesh geometry and an optional anchor
 * contract. AssembleAsync sets the order of steps: it strips donor visuals, stamps the contract's
 * head, depth and seat data onto the CosmeticAnchors component, builds and wires the hat anchor,
 * computes and places the face anchor, then mounts, validates and finishes the face under a
 * temporary proxy. CosmeticAnchors is the shared state, and the stamping calls must run before
 * BuildHatAnchorAsync because it reads the flags they set. Every geometric gate throws
 * InvalidOperationException, and diagnostic lines go to an optional report callback. Each
 * synchronous entry point blocks on its async twin with no defer agent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    public static class HermesRuntimeCosmeticAssembly
    {
        /// <summary>
        /// Shell-test distances, all given as fractions of figure height. A front surface counts as
        /// a detached shell when the next surface behind it lies between the min and max gap. A
        /// vertex "rides" that shell when it is within the ride epsilon of it. With a height of 2,
        /// the gaps are 0.08 to 0.9 and the epsilon is 0.04.
        /// </summary>
        public const float ShellGapMinFrac = 0.04f;
        public const float ShellGapMaxFrac = 0.45f;
        public const float ShellRideEpsFrac = 0.02f;
        /// <summary>
        /// Depth gate of the face anchor: the anchor may sit at most this fraction of figure height
        /// in front of the 90th percentile of retained band depths (0.44 units for a height of 2).
        /// </summary>
        public const float AnchorDepthTolFrac = 0.22f;
        /// <summary>
        /// The achieved-height tolerance is the larger of this floor and the width factor times the
        /// contract band width. For a band width of 0.2 that is max(0.04, 0.06) = 0.06.
        /// </summary>
        public const float AnchorAchievedTolFloor = 0.04f;
        public const float AnchorAchievedTolWidthK = 0.3f;
        /// <summary>
        /// Post-mount checks. The patch mean height may leave the contract band by this margin on
        /// each side. The allowed forward reach of the patch is the forward factor times the patch
        /// size, and the patch size is its fraction of figure height. For a height of 2 this gives
        /// 0.5 × 0.9 = 0.45 units.
        /// </summary>
        public const float AnchorMountedBandMargin = 0.10f;
        public const float AnchorMountedForwardK = 0.5f;
        public const float AnchorPatchFracOfFig = 0.45f;
        /// <summary>
        /// Half-height, in figure fractions, of the zone around y_center that is compared with
        /// frontal exclusions. An overlap only logs a warning.
        /// </summary>
        public const float AnchorInkHalfFrac = 0.12f;

        /// <summary>
        /// Node names looked up depth-first under the character root. StripDonorDirectVisuals
        /// removes their renderers and mesh filters, and its report shows how many of them had any
        /// (found/4).
        /// </summary>
        public static readonly string[] DonorDirectVisualNodes =
        {
            "Avo_Stone", "Avo_Faceplate", "Avo_Faceplate_Death", "Squished_Faceplate"
        };

        /// <summary>
        /// Result of the face-anchor computation. Positions and axes are in world space and heights
        /// are absolute world Y. BuildFaceFrontAnchor, ValidateMountedFace and the face-defaults
        /// step read it.
        /// </summary>
        public sealed class FaceAnchorResult
        {
            public Vector3 centerWorld;
            public float achievedFraction;
            public float minY;
            public float figureHeight;
            public float bandLoY;
            public float bandHiY;
            public float halfWidth;
            public float fitRadius;
            public float silhouetteHalfWidth;
            public float figureWidth;
            public bool faceWidthFromContract;
            public bool faceWidthBoundedBySilhouette;
            /// <summary>
            /// Null when the contract version does not consume face width. Otherwise it says
            /// whether the half-width came from the band silhouette, from the contract, or from the
            /// contract capped to the silhouette.
            /// </summary>
            public string halfWidthSource;
            public bool lateralFromContract;
            public bool lateralBoundedToFrontExtent;
            public Vector3 capForward;
            public Vector3 capRight;
            public int bandVertexCount;
            public int shellVertexCount;
            public int frontVertexCount;
            /// <summary>
            /// Signed distance along the cap from the retained 90th-percentile depth to the final
            /// anchor. A positive value means the anchor is in front of most of the band.
            /// </summary>
            public float anchorDepthMinusRetainedP90;
        }

        /// <summary>
        /// Everything the assembly produces. The dead-face mesh, the face mesh and the face
        /// material are destroyed by AssembleAsync if a later step throws.
        /// </summary>
        public sealed class AssemblyResult
        {
            public CosmeticAnchors anchors;
            public float hatFitRadius;
            public FaceAnchorResult faceAnchor;
            public CreatureFaceController face;
            public Mesh deadFaceMesh;
            public MeshRenderer deadFaceRenderer;
            public Material faceMaterial;
        }

        /// <summary>
        /// Per-foot measurement in world space. Its lateral value along capRight decides which foot
        /// becomes the left anchor.
        /// </summary>
        private sealed class FootMeasure
        {
            public string node;
            public Transform parent;
            public Vector3 solePoint;
            public float lateral;
            public float fitRadius;
        }

        /// <summary>Tolérance (degrés) du regard du donneur dans la pose sérialisée.</summary>
        public const float DonorGazeToleranceDeg = 2.0f;

        /// <summary>Résidu latéral maximal admis après le centrage du châssis.</summary>
        public const float ChassisCenteringResidualTolerance = 0.02f;

        /// <summary>Joint support du plan de symétrie du porteur.</summary>
        public const string SymmetryJointName = "Avo_Rig:Hips_joint";

        /// <summary>
        /// Returns the donor faceplate's gaze azimuth in degrees, where 0 is world +Z and positive
        /// turns toward +X. It baked the skinned faceplate, sums the cross products of all its
        /// triangles in world space, and orients the sum horizontally away from the hips. The call
        /// refuses to continue when the angle exceeds DonorGazeToleranceDeg. For example, a summed
        /// normal of (0.02, 0, 1) gives about 1.15°, which passes.
        /// </summary>
        public static float MeasureDonorGazeAzimuth(
            Transform donorFaceplate, Transform hipsJoint, Action<string> report)
        {
            if (donorFaceplate == null || hipsJoint == null)
            {
                throw new InvalidOperationException(
                    "Contrat bindpose : Avo_Faceplate/Hips_joint introuvables sur le châssis donneur.");
            }
            var faceSmr = donorFaceplate.GetComponent<SkinnedMeshRenderer>();
            if (faceSmr == null)
            {
                throw new InvalidOperationException(
                    "Contrat bindpose : Avo_Faceplate sans SkinnedMeshRenderer.");
            }
            Vector3 faceCenter = faceSmr.bounds.center;
            Vector3 hipsPosition = hipsJoint.position;
            // A temporary mesh for the bake, released in the finally block even when reading
            // triangles throws.
            var bakedFace = new Mesh();
            Vector3 areaWeightedNormal = Vector3.zero;
            try
            {
                faceSmr.BakeMesh(bakedFace, true);
                // Only position and rotation are used here. BakeMesh with useScale true already
                // bakes the renderer's scale into the vertices, so adding scale again would apply
                // it twice.
                Matrix4x4 faceL2W = Matrix4x4.TRS(
                    faceSmr.transform.position, faceSmr.transform.rotation, Vector3.one);
                var faceVertices = bakedFace.vertices;
                var faceTriangles = bakedFace.triangles;
                for (int i = 0; i < faceTriangles.Length; i += 3)
                {
                    Vector3 a = faceL2W.MultiplyPoint3x4(faceVertices[faceTriangles[i]]);
                    Vector3 b = faceL2W.MultiplyPoint3x4(faceVertices[faceTriangles[i + 1]]);
                    Vector3 c = faceL2W.MultiplyPoint3x4(faceVertices[faceTriangles[i + 2]]);
                    // Cross products are left unnormalized, so each triangle weighs in proportion
                    // to its area. Their sign follows the winding, and the flip below settles the
                    // final direction.
                    areaWeightedNormal += Vector3.Cross(b - a, c - a);
                }
            }
            finally
            {
                DestroyObject(bakedFace);
            }

            Vector3 chestVector = faceCenter - hipsPosition;
            chestVector.y = 0.0f;
            Vector3 horizontalNormal = new Vector3(
                areaWeightedNormal.x, 0.0f, areaWeightedNormal.z);
            // If the horizontal normal points back toward the hips, the whole normal is inverted.
            // The gaze then always faces away from the body core, whatever the winding.
            if (Vector3.Dot(horizontalNormal, chestVector) < 0.0f)
            {
                areaWeightedNormal = -areaWeightedNormal;
            }
            float gazeDegrees = Mathf.Atan2(
                areaWeightedNormal.x, areaWeightedNormal.z) * Mathf.Rad2Deg;
            // Only the horizontal components feed Atan2. A NaN angle is refused just like an
            // out-of-tolerance one.
            if (float.IsNaN(gazeDegrees) || Mathf.Abs(gazeDegrees) > DonorGazeToleranceDeg)
            {
                throw new InvalidOperationException(
                    "Contrat bindpose ROMPU : regard donneur à " + F(gazeDegrees) +
                    "° dans la pose sérialisée (attendu ≤ " + F(DonorGazeToleranceDeg) +
                    "°) — fabrication refusée.");
            }
            Report(report,
                "- Contrat bindpose : regard donneur (normale faceplate, pose sérialisée) = " +
                F(gazeDegrees) + "° ≤ " + F(DonorGazeToleranceDeg) +
                "° ✓ — cap du drapé/de l'ancre.");
            return gazeDegrees;
        }

        /// <summary>
        /// Recentre latéralement le mesh du corps sur la médiane des bandes torse
        /// (5–60 % de la hauteur de figurine) et vérifie le résidu.
        /// </summary>
        public static float CenterChassisLaterally(
            Mesh bodyMesh, Transform bodyTransform, Transform hipsJoint, Action<string> report)
        {
            // Blocks on the async version with no defer agent and no timing callback.
            return CenterChassisLaterallyAsync(bodyMesh, bodyTransform, hipsJoint, report, null, null).GetAwaiter().GetResult();
        }
        public static async System.Threading.Tasks.Task<float> CenterChassisLaterallyAsync(
            Mesh bodyMesh, Transform bodyTransform, Transform hipsJoint, Action<string> report,
            GLTFast.IDeferAgent agent, Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            if (bodyMesh == null || bodyTransform == null || hipsJoint == null)
            {
                throw new ArgumentNullException("bodyMesh/bodyTransform/hipsJoint");
            }
            // Every axis of the world scale must be within 0.01 of 1. Otherwise the call refuses
            // before touching any vertex.
            Vector3 lossy = bodyTransform.lossyScale;
            if (Mathf.Abs(lossy.x - 1f) > 0.01f ||
                Mathf.Abs(lossy.y - 1f) > 0.01f ||
                Mathf.Abs(lossy.z - 1f) > 0.01f)
            {
                throw new InvalidOperationException(
                    "Avo_Body a une échelle non unitaire (" + V(lossy) +
                    ") — le recentrage du front visuel suppose une conjugaison orthonormée.");
            }

            Vector3 hipsPos = hipsJoint.position;
            // The matrices and hips position are read up front, so the sliced computation works
            // only on these values and the vertex copy.
            Matrix4x4 l2w = bodyTransform.localToWorldMatrix;
            Vector3[] vertices = bodyMesh.vertices;
            Matrix4x4 w2l = bodyTransform.worldToLocalMatrix;
            // Report lines are buffered during the sliced work and flushed in finally. This keeps
            // them in order, and the diagnostics still appear when the centering throws.
            var lignes = new List<string>();
            float decalage;
            try
            {
                decalage = await tranches.Calculer("centrage-corps",
                    () => CalculerCentrage(vertices, l2w, w2l, hipsPos, lignes.Add));
            }
            finally
            {
                foreach (string ligne in lignes) Report(report, ligne);
            }
            // CalculerCentrage rewrites the vertex array only when the shift exceeds 0.005. The
            // same threshold here decides whether the mesh gets the moved vertices and new bounds.
            if (Mathf.Abs(decalage) > 0.005f)
            {
                bodyMesh.vertices = vertices;
                await tranches.Point("centrage-sommets", true);
                bodyMesh.RecalculateBounds();
            }
            tranches.Finir("centrage-fin");
            return decalage;
        }

        /// <summary>
        /// Measures the median lateral midpoint of torso bands relative to the hips and moves the
        /// local vertices so that midpoint reaches the hips line. It then measures again and
        /// refuses a residual above 0.02 units. It returns the world X shift that was removed.
        /// </summary>
        private static float CalculerCentrage(
            Vector3[] vertices, Matrix4x4 l2w, Matrix4x4 w2l, Vector3 hipsPos, Action<string> report)
        {
            var world = new Vector3[vertices.Length];
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 w = l2w.MultiplyPoint3x4(vertices[i]);
                world[i] = w;
                minY = Mathf.Min(minY, w.y);
                maxY = Mathf.Max(maxY, w.y);
            }
            // The height is floored at 0.0001, so a flat mesh still gives finite band edges.
            float height = Mathf.Max(0.0001f, maxY - minY);
            List<float> midsX = MeasureBandMids(world, minY, height, hipsPos.x, 12);
            // At least 6 of the 12 bands must hold two distinct X values. Otherwise there is no
            // trustworthy torso to center on.
            if (midsX.Count < 6)
            {
                throw new InvalidOperationException(
                    "Centrage châssis : bandes torse introuvables (" +
                    midsX.Count.ToString() + ").");
            }
            midsX.Sort();
            // Count/2 takes the upper median. With 12 sorted values it is index 6, the seventh
            // smallest, so one outlier band cannot drag the shift.
            float decalageX = midsX[midsX.Count / 2];
            if (Mathf.Abs(decalageX) > 0.005f)
            {
                Matrix4x4 deplacementScene = Matrix4x4.Translate(new Vector3(-decalageX, 0.0f, 0.0f));
                // Maps each local vertex to world, shifts it by -decalageX on world X, and maps it
                // back to local. The correction is a pure world-X move even when the body is
                // rotated.
                Matrix4x4 compose = w2l * deplacementScene * l2w;
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = compose.MultiplyPoint3x4(vertices[i]);
                    // The world copy is shifted too, so the second measurement sees the corrected
                    // positions. The same minY and height stay valid because only X changed.
                    world[i].x -= decalageX;
                }
            }
            List<float> mids2 = MeasureBandMids(world, minY, height, hipsPos.x, 12);
            mids2.Sort();
            float partielRestante = mids2[mids2.Count / 2];
            if (Mathf.Abs(partielRestante) > 0.02f)
            {
                throw new InvalidOperationException(
                    "GATE centrage châssis : résidu " + F(partielRestante) +
                    " u > " + F(ChassisCenteringResidualTolerance) +
                    " u après recentrage — compilation refusée.");
            }
            Report(report,
                "- CENTRAGE CHÂSSIS : décentrage latéral du noyau " + F(decalageX) +
                " u corrigé (médiane de " + midsX.Count.ToString() +
                " bandes torse 5–60 %), résidu " + F(partielRestante) + " u ≤ " +
                F(ChassisCenteringResidualTolerance) + " ✓.");
            return decalageX;
        }

        /// <summary>
        /// Milieux X relatifs à <paramref name="hipsX"/> des bandes torse
        /// (fractions [5 %, 60 %] de la figurine entière).
        /// </summary>
        private static List<float> MeasureBandMids(
            Vector3[] world, float minY, float figureHeight, float hipsX, int centerBands)
        {
            var midsX = new List<float>(centerBands);
            for (int band = 0; band < centerBands; band++)
            {
                float loY = minY + (0.05f + 0.55f * band / centerBands) * figureHeight;
                float hiY = minY + (0.05f + 0.55f * (band + 1) / centerBands) * figureHeight;
                float xLo = float.MaxValue;
                float xHi = float.MinValue;
                for (int i = 0; i < world.Length; i++)
                {
                    if (world[i].y < loY || world[i].y > hiY) continue;
                    xLo = Mathf.Min(xLo, world[i].x);
                    xHi = Mathf.Max(xHi, world[i].x);
                }
                if (xHi > xLo)
                {
                    midsX.Add((xLo + xHi) * 0.5f - hipsX);
                }
            }
            return midsX;
        }

        /// <summary>
        /// Blocks on BuildHatAnchorAsync with no defer agent and no timing callback.
        /// </summary>
        public static float BuildHatAnchor(
            SkinnedMeshRenderer body, Transform headJoint, Quaternion authoredHatRotation,
            CosmeticAnchors anchors, Vector3 capForwardWorld, Transform symmetryJoint,
            Action<string> report)
        {
            return BuildHatAnchorAsync(body, headJoint, authoredHatRotation, anchors, capForwardWorld, symmetryJoint, report, null, null).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Places the AnchorHat transform at the apex of a skull ellipsoid measured in the body
        /// mesh's local space. The apex first gets a lateral lock onto the wearer's symmetry plane
        /// and a vertical fit to the mesh surface. When the stamped contract data is usable, it
        /// then gets a contract head top and fit radius (v7) and a contract cap depth (v8). The
        /// method also computes the seat guard and the headwear values stored on the anchors. It
        /// returns the final fit radius.
        /// </summary>
        public static async System.Threading.Tasks.Task<float> BuildHatAnchorAsync(
            SkinnedMeshRenderer body, Transform headJoint, Quaternion authoredHatRotation,
            CosmeticAnchors anchors, Vector3 capForwardWorld, Transform symmetryJoint,
            Action<string> report, GLTFast.IDeferAgent agent, Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            if (body == null || body.sharedMesh == null || headJoint == null || anchors == null)
            {
                throw new InvalidOperationException("HatAnchor : Avo_Body/Head_joint/CosmeticAnchors incomplet.");
            }
            if (symmetryJoint == null)
            {
                throw new InvalidOperationException(
                    "HatAnchor : joint de symétrie 'Avo_Rig:Hips_joint' introuvable — le plan de " +
                    "symétrie du porteur n'est pas lisible, ancre refusée (une ancre posée sans " +
                    "plan est le défaut qu'on corrige).");
            }

            // Shared-mesh vertices are used as stored, in body-local coordinates. Every head
            // measurement below stays in that space until TransformPoint places the anchor.
            Vector3[] vertices = body.sharedMesh.vertices;
            int[] triangles = body.sharedMesh.triangles;
            var mesure = await tranches.Calculer("chapeau-crane",
                () =>
                {
                    CreatureMeshImportRig.MeasureHeadFit(
                        vertices, 1, out Vector3 centre, out Vector3 rayons, out float cou, out CreatureMeshImportRig.SkullTrim rognage);
                    return (centre, rayons, cou, rognage);
                });
            Vector3 headCenter = mesure.centre;
            Vector3 headRadii = mesure.rayons;
            float neckY = mesure.cou;
            CreatureMeshImportRig.SkullTrim trim = mesure.rognage;
            // The fit radius is the mean of the horizontal skull radii. For example, radii x = 0.2
            // and z = 0.3 give 0.25.
            float fitRadius = 0.5f * (headRadii.x + headRadii.z);
            if (fitRadius <= 0.001f)
            {
                throw new InvalidOperationException(
                    "HatAnchor : rayon de crâne dégénéré " + F(fitRadius) + ".");
            }

            // Plan de symétrie du porteur imposé à l'ancre : le cap est ramené dans le
            // repère local du corps, son horizontale droite porte la correction latérale.
            Vector3 capForwardBody = body.transform.InverseTransformDirection(capForwardWorld);
            capForwardBody.y = 0.0f;
            if (capForwardBody.sqrMagnitude < 1e-8f)
            {
                throw new InvalidOperationException(
                    "HatAnchor : cap " + V(capForwardWorld) +
                    " dégénéré une fois ramené dans le repère du corps (il y est vertical) — le plan de " +
                    "symétrie n'est pas définissable, ancre refusée.");
            }
            capForwardBody.Normalize();
            // capRight is capForward turned a quarter turn in the horizontal plane. Forward
            // (0,0,1) gives right (1,0,0).
            Vector3 capRightBody = new Vector3(capForwardBody.z, 0.0f, -capForwardBody.x);
            Vector3 symmetryLocal = body.transform.InverseTransformPoint(symmetryJoint.position);
            // Both lateral values are dot products with capRight. The head center moves only along
            // capRight by their difference, so height and depth are kept. Example: plane at 0.00
            // and center at 0.03 give a correction of -0.03.
            float planeLateral = symmetryLocal.x * capRightBody.x + symmetryLocal.z * capRightBody.z;
            float centerLateral = headCenter.x * capRightBody.x + headCenter.z * capRightBody.z;
            float lateralCorrection = planeLateral - centerLateral;
            headCenter.x += lateralCorrection * capRightBody.x;
            headCenter.z += lateralCorrection * capRightBody.z;

            // Measures the mesh surface straight above the corrected center. The robust skull top
            // from the trim is passed as a ceiling, and the raw surface value is kept separately
            // for the log.
            var surface = await tranches.Calculer("chapeau-surface",
                () =>
                {
                    bool mesuree = CreatureMeshImportRig.TrySurfaceYAboveAxis(
                        vertices, triangles, headCenter.x, headCenter.z,
                        trim.skullTopCoordinate, out float hauteur, out float brut, out int croisements);
                    return (mesuree, hauteur, brut, croisements);
                });
            bool surfaceMeasured = surface.mesuree;
            float surfaceY = surface.hauteur;
            float rawSurfaceY = surface.brut;
            int axisCrossings = surface.croisements;

            float fabIntrinsicTop = headCenter.y + headRadii.y;
            float enfouissementCorrection = 0.0f;
            string heightVerdict;
            // Three outcomes. If no surface is measured, or the surface lies at or below the skull
            // center, the half-height is kept. Otherwise the vertical radius is rewritten so the
            // apex lands on the surface and the center stays put. Example: center.y 1.00, radius
            // 0.30 and surface 1.25 give a correction of -0.05 and a radius of 0.25.
            if (!surfaceMeasured)
            {
                heightVerdict =
                    "hauteur INCHANGÉE — surface NON MESURABLE : la verticale de l'axe ne croise " +
                    "AUCUN triangle du corps (l'axe est hors de l'emprise du mesh)";
            }
            else if (surfaceY - headCenter.y <= 0.0001f)
            {
                heightVerdict =
                    "hauteur INCHANGÉE — surface mesurée " + F(surfaceY) +
                    " au niveau ou SOUS le centre du crâne " + F(headCenter.y) +
                    " (demi-hauteur dégénérée : l'axe tombe dans un creux, on ne l'invente pas)";
            }
            else
            {
                enfouissementCorrection = surfaceY - fabIntrinsicTop;
                headRadii.y = surfaceY - headCenter.y;
                heightVerdict =
                    "ENFOUISSEMENT " + F(enfouissementCorrection) +
                    " u corrigé (apex d'ellipsoïde " + F(fabIntrinsicTop) + " → surface " +
                    F(surfaceY) + "), demi-hauteur " + F(fabIntrinsicTop - headCenter.y) +
                    " → " + F(headRadii.y);
            }

            // The figure bounding box is measured only when a later step can use it: a stamped
            // head measure, a stamped head depth, or an armed seat.
            bool headMeasured = anchors.headMeasuredFromContract || anchors.headDepthMeasuredFromContract || anchors.hatSeatVersion >= 1;
            bool figureMeasured = false;
            int figureVertexCount = 0;
            float figureMinY = 0.0f, figureMaxY = 0.0f, figureWidth = 0.0f, figureFwdLow = 0.0f, figureFwdHigh = 0.0f;
            if (headMeasured)
            {
                figureVertexCount = vertices.Length;
                // The out parameters are written inside the sliced delegate. They are read only
                // after the await completes.
                figureMeasured = await tranches.Calculer("chapeau-figurine",
                    () => TryMeasureFigureBox(
                    vertices, capRightBody, capForwardBody,
                    out figureMinY, out figureMaxY, out figureWidth, out figureFwdLow, out figureFwdHigh));
            }
            string headVerdict;
            // v7 head data changes the anchor only when it was stamped, the figure box is
            // non-degenerate, and the derived top lies above the figure floor. In every other case
            // the legacy values stay.
            if (!anchors.headMeasuredFromContract)
            {
                headVerdict = "AUCUNE mesure de tête v7 sur ce porteur — dérivation LEGACY intégrale (hauteur du sommet de mesh robuste, fitRadius du blob crâne)";
            }
            else if (!figureMeasured)
            {
                headVerdict = "mesure de tête v7 PRÉSENTE mais bbox de figurine DÉGÉNÉRÉE (hauteur ou largeur nulle sur " + figureVertexCount.ToString() + " sommets) — repli LEGACY intégral";
            }
            else
            {
                // The contract head top is a fraction of figure height measured from the lowest
                // vertex. minY 0, maxY 2 and a fraction of 0.9 give 1.8.
                float deriveTopY = figureMinY + anchors.headTopFraction * (figureMaxY - figureMinY);
                // The stamped half-width fraction times the lateral figure width. A fraction of
                // 0.2 on a width of 1.0 gives a fit radius of 0.2. At or below 0.001 the legacy
                // radius is kept.
                float fitScale = anchors.headHalfWidthFraction * figureWidth;
                if (deriveTopY <= figureMinY + 0.0001f)
                {
                    headVerdict = "sommet de tête v7 " + F(deriveTopY) + " au PLANCHER de la figurine " + F(figureMinY) + " — hauteur et fitRadius LEGACY conservés";
                }
                else
                {
                    float apexInit = headCenter.y + headRadii.y;
                    float fitRadiusInit = fitRadius;
                    // Translation verticale : le sommet visé devient l'apex, demi-hauteur inchangée.
                    headCenter.y = deriveTopY - headRadii.y;
                    string fitRadiusVerdict;
                    if (fitScale <= 0.001f)
                    {
                        fitRadiusVerdict = "fitRadius de tête DÉGÉNÉRÉ " + F(fitScale) + " — fitRadius LEGACY " + F(fitRadius) + " conservé";
                    }
                    else
                    {
                        fitRadius = fitScale;
                        fitRadiusVerdict = "fitRadius (demi-largeur de tête " + F(anchors.headHalfWidthFraction) + " × largeur figurine) " + F(fitRadiusInit) + " → " + F(fitRadius) + " (écart " + F(fitRadius - fitRadiusInit) + " u)";
                    }
                    headVerdict = "TÊTE v7 CONSOMMÉE — figurine y[" + F(figureMinY) + ";" + F(figureMaxY) +
                        "] largeur " + F(figureWidth) + " ; sommet de tête (fraction " + F(anchors.headTopFraction) +
                        ") = " + F(deriveTopY) + " : APEX D'ANCRE " + F(apexInit) + " → " + F(deriveTopY) +
                        " (écart " + F(deriveTopY - apexInit) + " u) par TRANSLATION verticale du crâne" +
                        " (centre y → " + F(headCenter.y) + ", demi-hauteur " + F(headRadii.y) + " INCHANGÉE) ; " + fitRadiusVerdict +
                        " ; latéral, profondeur et rayons x/z INCHANGÉS";
                }
            }

            string depthVerdict;
            // The v8 cap depth is applied only when stamped, when the box is valid, and when the
            // figure has real thickness along the cap. That last condition avoids using a
            // zero-thickness range.
            if (!anchors.headDepthMeasuredFromContract)
            {
                depthVerdict = "AUCUNE profondeur de calotte v8 sur ce porteur — profondeur d'ancre LEGACY (centroïde du blob crâne)";
            }
            else if (!figureMeasured)
            {
                depthVerdict = "profondeur v8 PRÉSENTE mais bbox de figurine DÉGÉNÉRÉE (" + figureVertexCount.ToString() + " sommets) — profondeur d'ancre LEGACY conservée";
            }
            else if (figureFwdHigh - figureFwdLow <= 0.0001f)
            {
                depthVerdict = "profondeur v8 PRÉSENTE mais épaisseur de figurine NULLE le long du cap (" + F(figureFwdLow) + ";" + F(figureFwdHigh) + ") — profondeur d'ancre LEGACY conservée (jamais de division par une épaisseur nulle)";
            }
            else
            {
                float figureDepth = figureFwdHigh - figureFwdLow;
                // The depth fraction counts back from the front-most extent. A forward range
                // [-0.5, 0.5] with fraction 0.3 gives 0.5 - 0.3 = 0.2.
                float deriveZ = figureFwdHigh - anchors.headZCenterFraction * figureDepth;
                // The shift runs only along capForward, so the lateral lock and the height set
                // above are kept.
                float alongInit = headCenter.x * capForwardBody.x + headCenter.z * capForwardBody.z;
                float shiftCap = deriveZ - alongInit;
                headCenter.x += shiftCap * capForwardBody.x;
                headCenter.z += shiftCap * capForwardBody.z;
                depthVerdict = "PROFONDEUR v8 CONSOMMÉE — figurine le long du cap [" + F(figureFwdLow) + ";" + F(figureFwdHigh) + "] (épaisseur " + F(figureDepth) + ") ; centre de calotte (fraction " + F(anchors.headZCenterFraction) + " depuis l'AVANT) = " + F(deriveZ) + " : profondeur d'ancre " + F(alongInit) + " → " + F(deriveZ) + " (déplacement " + F(shiftCap) + " u le long du cap, NÉGATIF = vers l'ARRIÈRE) ; hauteur, latéral, fitRadius et rayons INCHANGÉS";
            }
            string seatVerdict;
            // Seat regime 0 clears the guard. Regime 1 without a valid figure box is downgraded to
            // 0, and its face-band fraction is cleared as well.
            if (anchors.hatSeatVersion < 1)
            {
                seatVerdict = "régime 0 (assise par PREMIER CONTACT) — rien à convertir";
                anchors.faceTopBelowHatApex = 0.0f;
            }
            else if (!figureMeasured)
            {
                anchors.hatSeatVersion = 0;
                anchors.faceBandTopFraction = 0.0f;
                anchors.faceTopBelowHatApex = 0.0f;
                seatVerdict = "régime DÉSARMÉ — bbox de figurine dégénérée (" + figureVertexCount.ToString() + " sommets) : la garde de zone faciale n'est pas plaçable, l'assise du bord se refuse (fail-closed) et l'assise par premier contact reste";
            }
            else
            {
                // The guard is measured from the apex after any v7 translation and v8 shift. It is
                // the apex minus the face-band top, so a negative value means the face top lies
                // above the apex.
                float apexForGuard = headCenter.y + headRadii.y;
                float faceBandTopY = figureMinY + anchors.faceBandTopFraction * (figureMaxY - figureMinY);
                anchors.faceTopBelowHatApex = apexForGuard - faceBandTopY;
                seatVerdict = "régime " + anchors.hatSeatVersion.ToString() + " (assise du BORD) — haut de bande faciale (fraction " + F(anchors.faceBandTopFraction) + ") = " + F(faceBandTopY) + ", apex d'ancre " + F(apexForGuard) + " : garde à " + F(anchors.faceTopBelowHatApex) + " u SOUS l'apex" + (anchors.faceTopBelowHatApex <= 0.0f ? " ⚠\uFE0F NÉGATIVE (le haut du visage est AU-DESSUS de l'apex) — la garde bloquera toute descente, ce qui est le comportement voulu" : string.Empty);
            }
            // The headwear measure is flagged as measured only when a v7 head measure was stamped
            // and its top is the base of baked-in headwear.
            bool coiffeMesuree = anchors.headMeasuredFromContract && anchors.headTopIsApparelBase;
            (float headwearLift, float carrierCap, float carrierCapAxis, string coiffeVerdict) = await tranches.Calculer("chapeau-coiffe",
                () =>
                {
                    // The headwear measure gets the current apex point, the fit radius, the skull
                    // radii and the horizontal cap in body space. Its four outputs are stored on
                    // the anchors just below.
                    CosmeticCoiffe.MesurerLaCoiffe(
                        vertices, triangles,
                        new Vector3(headCenter.x, headCenter.y + headRadii.y, headCenter.z),
                        fitRadius, coiffeMesuree, headRadii, capForwardBody,
                        out float relevement, out float securiteDeCap, out float axeDeCap, out string bilan);
                    return (relevement, securiteDeCap, axeDeCap, bilan);
                });

            // Expose les coordonnées de tête consommées par le posage scène.
            anchors.hatHeadwearLift = headwearLift;
            anchors.hatCarrierDepthFraction = carrierCap;
            // The depth axis is stored only when the carrier value is positive. Otherwise it is
            // zero.
            anchors.hatCarrierDepthAxis = carrierCap > 0.0f ? capForwardBody : Vector3.zero;

            // An earlier hat anchor is destroyed before the new one is made. In Play mode Destroy
            // takes effect at the end of the frame, so the old object can still exist briefly
            // under its parent.
            if (anchors.hatTop != null)
            {
                DestroyObject(anchors.hatTop.gameObject);
                anchors.hatTop = null;
            }
            var anchorObject = new GameObject("AnchorHat");
            Transform anchor = anchorObject.transform;
            // The anchor is parented without keeping its world pose and then placed by world
            // position. It takes the authored rotation in world space and keeps a local scale of
            // one, so it follows the head joint from here on.
            anchor.SetParent(headJoint, false);
            anchor.position = body.transform.TransformPoint(
                new Vector3(headCenter.x, headCenter.y + headRadii.y, headCenter.z));
            anchor.rotation = authoredHatRotation;
            anchor.localScale = Vector3.one;
            anchors.hatTop = anchor;
            anchors.hatFitRadius = fitRadius;
            anchors.hatSkullRadii = headRadii;

            Report(report,
                "- HatAnchor persistant : AnchorHat sous '" + headJoint.name + "', crâne centre " +
                V(headCenter) + ", rayons " + V(headRadii) + ", cou y=" + F(neckY) +
                ", fitRadius=" + F(fitRadius) + " u. Sommet robuste : " + trim +
                ". PLAN DE SYMÉTRIE ('" + symmetryJoint.name + "', latéral " + F(planeLateral) +
                " le long de capRight " + V(capRightBody) + ") : latéral d'ancre " + F(centerLateral) +
                " → " + F(planeLateral) + ", recentrage " + F(lateralCorrection) +
                " u ; profondeur inchangée PAR CE VERROU (voir PROFONDEUR v8 plus bas). SURFACE À L'APLOMB DE L'AXE : " +
                heightVerdict + " — " + axisCrossings.ToString() + " triangle(s) traversé(s) par la " +
                "verticale, surface brute " + F(rawSurfaceY) + ", plafond (sommet de crâne robuste) " +
                F(trim.skullTopCoordinate) + " " + (surfaceMeasured && rawSurfaceY > trim.skullTopCoordinate ? "MORD (protrusion au-dessus de l'axe écartée)" : "ne mord pas") +
                " ; rayons x/z INCHANGÉS. TÊTE MESURÉE (contrat v7) : " + headVerdict +
                ". PROFONDEUR DE CALOTTE (contrat v8) : " + depthVerdict +
                ". ASSISE : " + seatVerdict + ". COUVRE-CHEF INTÉGRÉ : " + coiffeVerdict + ".");
            tranches.Finir("chapeau-pose");
            return fitRadius;
        }

        /// <summary>
        /// Boîte de la figurine le long du repère du cap : hauteur (min/max Y), largeur
        /// latérale et étendue avant. Faux si la hauteur ou la largeur est nulle.
        /// </summary>
        private static bool TryMeasureFigureBox(
            Vector3[] vertices, Vector3 capRightBody, Vector3 capFwdBody,
            out float minY, out float maxY, out float width, out float fwdLow, out float fwdHigh)
        {
            minY = 0.0f;
            maxY = 0.0f;
            width = 0.0f;
            fwdLow = 0.0f;
            fwdHigh = 0.0f;
            if (vertices == null || vertices.Length == 0)
            {
                return false;
            }
            float mnY = float.MaxValue;
            float mxY = float.MinValue;
            float mnR = float.MaxValue;
            float mxR = float.MinValue;
            float mnF = float.MaxValue;
            float mxF = float.MinValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                if (v.y < mnY) mnY = v.y;
                if (v.y > mxY) mxY = v.y;
                float r = v.x * capRightBody.x + v.z * capRightBody.z;
                if (r < mnR) mnR = r;
                if (r > mxR) mxR = r;
                float f = v.x * capFwdBody.x + v.z * capFwdBody.z;
                if (f < mnF) mnF = f;
                if (f > mxF) mxF = f;
            }
            minY = mnY;
            maxY = mxY;
            width = mxR - mnR;
            fwdLow = mnF;
            fwdHigh = mxF;
            return mxY - mnY > 0.0001f && width > 0.0001f;
        }

        /// <summary>Grave la mesure de tête du contrat sur les ancres.</summary>
        public static void StampHeadMeasure(
            CosmeticAnchors anchors, HermesFaceAnchorContract contract, Action<string> report)
        {
            if (anchors == null)
            {
                return;
            }
            StampHeadDepth(anchors, contract, report);
            if (contract != null && contract.hasHeadMeasure)
            {
                anchors.headMeasuredFromContract = true;
                anchors.headTopFraction = contract.headTop;
                anchors.headHalfWidthFraction = 0.5f * (contract.headXHi - contract.headXLo);
                anchors.headTopIsApparelBase = string.Equals(
                    contract.headTopBasis, "apparel_base", StringComparison.Ordinal);
                Report(report,
                    "- TÊTE MESURÉE (contrat v" + contract.anchorVersion.ToString() +
                    ") GRAVÉE sur les ancres : sommet " + F(contract.headTop) +
                    " de la hauteur de figurine, bords [" + F(contract.headXLo) + ";" +
                    F(contract.headXHi) + "] soit une demi-largeur de " +
                    F(anchors.headHalfWidthFraction) + " de la largeur de figurine." +
                    DescribeHeadTopBasis(contract) + DescribeHeadProvenance(contract));
                return;
            }
            anchors.headMeasuredFromContract = false;
            anchors.headTopFraction = 0.0f;
            anchors.headHalfWidthFraction = 0.0f;
            anchors.headTopIsApparelBase = false;
            // The reason is picked in order: no contract, then a version below head-measure
            // consumption, then the contract's own reason, and finally a generic missing-block
            // text.
            string reason = contract == null ? "aucun contrat d'ancre fourni à l'assemblage"
                : !HermesFaceAnchorContract.ConsumesHeadMeasure(contract.anchorVersion)
                    ? "contrat en anchor_version " + contract.anchorVersion.ToString() +
                      " — la mesure de tête n'existe qu'à partir de la v" + 7.ToString()
                    : contract.headIgnoredReason ?? "bloc head absent";
            Report(report, "- TÊTE MESURÉE : AUCUNE (" + reason +
                ") — l'ancre chapeau reste sur la dérivation LEGACY (sommet de mesh robuste).");
        }

        /// <summary>Description, pour le journal seulement, de la classe de sommet de tête.</summary>
        private static string DescribeHeadTopBasis(HermesFaceAnchorContract contract)
        {
            if (contract == null || string.IsNullOrEmpty(contract.headTopBasis))
            {
                return string.Empty;
            }
            if (contract.headTopBasis == "anatomy_integral")
            {
                return " Classe de sommet v10 : anatomy_integral — le sommet " +
                    "CONSTITUTIF (dôme, couvercle, bouchon, cheminée…) est compté DANS la tête.";
            }
            if (contract.headTopBasis == "apparel_excluded")
            {
                return " Classe de sommet v10 : apparel_excluded — une coiffe " +
                    "d'apparence vestimentaire a été EXCLUE du sommet de tête.";
            }
            if (contract.headTopBasis == "apparel_base")
            {
                return " Classe de sommet v10 : apparel_base — le sommet publié est " +
                    "l'ASSISE d'une coiffe cuite ; gravée (headTopIsApparelBase), elle arme le repli de la mesure du couvre-chef par " +
                    "l'empreinte de tête.";
            }
            return " Classe de sommet v10 INCONNUE : « " + contract.headTopBasis +
                " » — portée au journal, consommée par RIEN (le sommet reste head.top).";
        }

        /// <summary>
        /// Log text only. A negative witness count is reported as unpublished, and "s" is added
        /// when the count exceeds 1. Only render_only gets a dedicated line, and any other value is
        /// echoed as carrying no effect.
        /// </summary>
        private static string DescribeHeadProvenance(HermesFaceAnchorContract contract)
        {
            if (contract == null || string.IsNullOrEmpty(contract.headProvenanceMesure))
            {
                return string.Empty;
            }
            string temoins = contract.headProvenanceTemoins >= 0
                ? contract.headProvenanceTemoins.ToString(CultureInfo.InvariantCulture) +
                    " témoin" + (contract.headProvenanceTemoins > 1 ? "s" : "")
                : "nombre de témoins non publié";
            string concluant = string.IsNullOrEmpty(contract.headProvenancePourquoi)
                ? string.Empty
                : " — « " + contract.headProvenancePourquoi + " »";
            if (contract.headProvenanceMesure == "render_only")
            {
                return " Provenance de la mesure : render_only (" + temoins +
                    ") — mesurée AU RENDU SEUL, aucun accord source/rendu " +
                    "n'a pu la corroborer" + concluant +
                    ". Consommée telle quelle : la voie de montage est la même.";
            }
            return " Provenance de la mesure : « " + contract.headProvenanceMesure + " » (" +
                temoins + ")" + concluant + " — portée au journal, consommée par RIEN.";
        }

        /// <summary>Grave la profondeur de calotte du contrat sur les ancres.</summary>
        private static void StampHeadDepth(
            CosmeticAnchors anchors, HermesFaceAnchorContract contract, Action<string> report)
        {
            if (contract != null && contract.hasHeadDepth)
            {
                anchors.headDepthMeasuredFromContract = true;
                anchors.headZCenterFraction = contract.headZCenter;
                Report(report,
                    "- PROFONDEUR DE CALOTTE (contrat v" + contract.anchorVersion.ToString() +
                    ") GRAVÉE sur les ancres : centre de calotte " + F(contract.headZCenter) +
                    " de la profondeur de figurine depuis l'AVANT (0 = le point le plus avancé).");
                return;
            }
            anchors.headDepthMeasuredFromContract = false;
            anchors.headZCenterFraction = 0.0f;
            string reason = contract == null ? "aucun contrat d'ancre fourni à l'assemblage"
                : !HermesFaceAnchorContract.ConsumesHeadDepth(contract.anchorVersion)
                    ? "contrat en anchor_version " + contract.anchorVersion.ToString() +
                      " — la profondeur de calotte n'existe qu'à partir de la v" + 8.ToString()
                    : contract.headDepthIgnoredReason ?? "sous-bloc head.depth absent";
            Report(report, "- PROFONDEUR DE CALOTTE : AUCUNE (" + reason +
                ") — la profondeur de l'ancre chapeau reste LEGACY (centroïde du blob crâne).");
        }

        /// <summary>
        /// Arme l'assise du chapeau au bord (régime 1) si le contrat le permet et que le
        /// haut de bande faciale est dans ]0;1] ; sinon assise par premier contact (régime 0).
        /// </summary>
        public static void StampHatSeat(
            CosmeticAnchors anchors, int anchorVersion, float faceBandTopFraction,
            string origin, Action<string> report)
        {
            if (anchors == null)
            {
                return;
            }
            bool consumes = HermesFaceAnchorContract.ConsumesHeadMeasure(anchorVersion);
            bool band = faceBandTopFraction > 0.0f && faceBandTopFraction <= 1.0f;
            if (consumes && band)
            {
                anchors.hatSeatVersion = 1;
                anchors.faceBandTopFraction = faceBandTopFraction;
                Report(report,
                    "- ASSISE DU BORD ARMÉE (régime " + 1.ToString() +
                    ", contrat v" + anchorVersion.ToString() + " lu sur " + origin +
                    ") : haut de bande faciale " + F(faceBandTopFraction) +
                    " de la hauteur de figurine — garde « jamais sous le haut du visage ».");
            }
            else
            {
                anchors.hatSeatVersion = 0;
                anchors.faceBandTopFraction = 0.0f;
                anchors.faceTopBelowHatApex = 0.0f;
                string why = !consumes
                    ? "contrat en anchor_version " + anchorVersion.ToString() + " — l'assise du bord ne s'arme qu'à partir de la v" + 7.ToString()
                    : "haut de bande faciale " + F(faceBandTopFraction) + " hors ]0;1]";
                Report(report,
                    "- ASSISE DU BORD : NON armée (" + why + ", source " + origin +
                    ") — assise par PREMIER CONTACT (régime 0), au bit près.");
            }
        }

        /// <summary>
        /// Passes the contract's band top yHi as the face-band top. A null contract is handled as
        /// version 0, which always disarms the seat.
        /// </summary>
        public static void StampHatSeat(
            CosmeticAnchors anchors, HermesFaceAnchorContract contract, Action<string> report)
        {
            if (contract == null)
            {
                StampHatSeat(anchors, 0, 0.0f, "aucun contrat fourni à l'assemblage", report);
                return;
            }
            StampHatSeat(anchors, contract.anchorVersion, contract.yHi, "le contrat d'ancre", report);
        }

        /// <summary>
        /// Blocks on ComputeFaceAnchorAsync with no defer agent and no timing callback.
        /// </summary>
        public static FaceAnchorResult ComputeFaceAnchor(
            SkinnedMeshRenderer bodyRenderer, HermesFaceAnchorContract contract, float capAzimuth,
            Action<string> report)
        {
            return ComputeFaceAnchorAsync(bodyRenderer, contract, capAzimuth, report, null, null).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Bakes the posed body into a temporary mesh and runs the face-anchor computation in one
        /// work slice. A null contract is refused, so no default band is ever used. Report lines
        /// are flushed and the slices closed even when the computation throws, and the probe mesh
        /// is always destroyed.
        /// </summary>
        public static async System.Threading.Tasks.Task<FaceAnchorResult> ComputeFaceAnchorAsync(
            SkinnedMeshRenderer bodyRenderer, HermesFaceAnchorContract contract, float capAzimuth,
            Action<string> report, GLTFast.IDeferAgent deferAgent, Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(deferAgent, mesurer);
            if (bodyRenderer == null)
            {
                throw new ArgumentNullException("bodyRenderer");
            }
            if (contract == null)
            {
                throw new ArgumentNullException("contract", "Ancre faciale sans contrat validé — jamais de bande universelle.");
            }
            var faceProbe = new Mesh();
            try
            {
                bodyRenderer.BakeMesh(faceProbe, true);
                Vector3[] fv = faceProbe.vertices;
                // The transform has unit scale because BakeMesh with useScale true has already
                // scaled the vertices.
                Matrix4x4 l2w = Matrix4x4.TRS(
                    bodyRenderer.transform.position, bodyRenderer.transform.rotation, Vector3.one);
                int[] triangles = faceProbe.triangles;
                var lignes = new List<string>();
                try
                {
                    return await tranches.Calculer("ancre-visage",
                        () => CalculerLAncreFaciale(fv, triangles, l2w, contract, capAzimuth, lignes.Add));
                }
                finally
                {
                    foreach (string ligne in lignes) Report(report, ligne);
                    tranches.Finir("ancre-visage-fin");
                }
            }
            finally
            {
                DestroyObject(faceProbe);
            }
        }

        /// <summary>
        /// Finds the face anchor in world space. It keeps the vertices inside the contract's height
        /// band and drops those that ride a detached front shell. It then averages the front-most
        /// retained vertices, sets the height to y_center, and moves the result laterally to the
        /// contract center or the extent midpoint. Finally it pushes it forward onto the outermost
        /// surface along the cap and checks the result against the height and depth gates.
        /// </summary>
        private static FaceAnchorResult CalculerLAncreFaciale(
            Vector3[] fv, int[] probeTris, Matrix4x4 l2w, HermesFaceAnchorContract contract,
            float capAzimuth, Action<string> report)
        {
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < fv.Length; i++)
            {
                Vector3 w = l2w.MultiplyPoint3x4(fv[i]);
                // The vertex array is overwritten with world positions. Both the band scan and the
                // ray index built below use these world coordinates.
                fv[i] = w;
                minY = Mathf.Min(minY, w.y);
                maxY = Mathf.Max(maxY, w.y);
            }
            float figureHeight = Mathf.Max(0.0001f, maxY - minY);
            float bandLoY = minY + contract.yLo * figureHeight;
            float bandHiY = minY + contract.yHi * figureHeight;
            // The cap forward vector comes from the azimuth: 0° gives (0,0,1) and 90° gives
            // (1,0,0). Right is the same quarter turn used for the hat.
            Vector3 capFwd = new Vector3(
                Mathf.Sin(capAzimuth * Mathf.Deg2Rad), 0.0f, Mathf.Cos(capAzimuth * Mathf.Deg2Rad));
            Vector3 capRight = new Vector3(capFwd.z, 0.0f, -capFwd.x);

            var bandIndices = new List<int>();
            var bandDepths = new List<float>();
            for (int i = 0; i < fv.Length; i++)
            {
                if (fv[i].y < bandLoY || fv[i].y > bandHiY) continue;
                bandIndices.Add(i);
                bandDepths.Add(fv[i].x * capFwd.x + fv[i].z * capFwd.z);
            }
            // Fewer than 8 vertices in the band means the contract band cannot be projected onto
            // this mesh.
            if (bandIndices.Count < 8)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : bande sémantique [" + F(contract.yLo) + ";" + F(contract.yHi) +
                    "] quasi vide (" + bandIndices.Count.ToString() +
                    " sommets) — contrat non projetable, compilation refusée.");
            }
            float[] depthArray = bandDepths.ToArray();
            float p25 = Percentile(depthArray, 0.25f);
            float p50 = Percentile(depthArray, 0.5f);
            float p75 = Percentile(depthArray, 0.75f);
            // The spread is floored at 1% of figure height. It is only written to the report.
            float iqr = Mathf.Max(p75 - p25, 0.01f * figureHeight);

            // Coquilles détachées : seuls les sommets devant la médiane sont testés.
            var index = new HermesParallelRayIndex(fv, probeTris, capFwd);
            bool[] shell = new bool[bandIndices.Count];
            int shellCount = 0;
            for (int i = 0; i < bandIndices.Count; i++)
            {
                if (bandDepths[i] <= p50) continue;
                if (RidesDetachedShellIndexed(fv[bandIndices[i]], capFwd, figureHeight, fv, probeTris, index))
                {
                    shell[i] = true;
                    shellCount++;
                }
            }
            // The range of retained depths sets the scale for the front threshold. Shell vertices
            // are excluded so that a floating front layer does not stretch it.
            float retainedMax = float.MinValue;
            float retainedMin = float.MaxValue;
            for (int i = 0; i < bandIndices.Count; i++)
            {
                if (shell[i]) continue;
                retainedMax = Mathf.Max(retainedMax, bandDepths[i]);
                retainedMin = Mathf.Min(retainedMin, bandDepths[i]);
            }
            Report(report,
                "- FaceAnchor bande : " + bandIndices.Count.ToString() + " sommets, profondeurs p25 " +
                F(p25) + " / p50 " + F(p50) + " / p75 " + F(p75) + " (IQR " + F(iqr) +
                ") ; coquilles détachées (double surface, écart [" + F(ShellGapMinFrac * figureHeight) +
                ";" + F(ShellGapMaxFrac * figureHeight) + "] u) : " + shellCount.ToString() +
                " sommet(s) rejetés, relief anatomique conservé.");

            // The front zone is the top 15% of the retained depth range. Retained depths from -0.2
            // to 0.3 give a threshold of 0.3 - 0.075 = 0.225.
            float frontThreshold = retainedMax - 0.15f * Mathf.Max(0.0001f, retainedMax - retainedMin);
            Vector3 frontSum = Vector3.zero;
            int frontCount = 0;
            float latLo = float.MaxValue;
            float latHi = float.MinValue;
            for (int i = 0; i < bandIndices.Count; i++)
            {
                float depth = bandDepths[i];
                if (shell[i] || depth < frontThreshold) continue;
                Vector3 v = fv[bandIndices[i]];
                frontSum += v;
                frontCount++;
                float lateral = v.x * capRight.x + v.z * capRight.z;
                latLo = Mathf.Min(latLo, lateral);
                latHi = Mathf.Max(latHi, lateral);
            }
            // The required front count scales with the contract band width and is never below 12.
            // A band width of 0.27 requires 20 vertices. A width of 0.1 gives round(7.4) = 7,
            // raised to 12.
            int requiredFront = Mathf.Max(12, Mathf.RoundToInt(20.0f * contract.BandWidth / 0.27f));
            if (frontCount < requiredFront)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : zone avant introuvable dans la bande (" + frontCount.ToString() +
                    " sommets < " + requiredFront.ToString() + " requis) — compilation refusée.");
            }
            // The height is replaced by the contract y_center, so the achieved fraction starts at
            // the contract value rather than at the centroid height.
            Vector3 center = frontSum / frontCount;
            center.y = minY + contract.yCenter * figureHeight;

            float silhouetteHalfWidth = 0.5f * (latHi - latLo);
            float halfWidth = silhouetteHalfWidth;
            float figureWidth = 0.0f;
            float figureLatLo = 0.0f;
            float figureLatHi = 0.0f;
            bool widthFromContract = false;
            bool widthBounded = false;
            string widthLine = null;
            // The contract face width is scaled by the lateral extent of the whole figure, not
            // only the band. It is accepted only when finite and above 1e-6, and it is capped to
            // the band silhouette when the silhouette is smaller. Example: FaceWidth 0.4 on a
            // figure width of 1.0 gives 0.2, and a silhouette of 0.15 caps it to 0.15 with the
            // bounded flag set.
            if (contract.hasFaceWidth)
            {
                figureLatLo = float.MaxValue;
                figureLatHi = float.MinValue;
                for (int i = 0; i < fv.Length; i++)
                {
                    float lateral = fv[i].x * capRight.x + fv[i].z * capRight.z;
                    figureLatLo = Mathf.Min(figureLatLo, lateral);
                    figureLatHi = Mathf.Max(figureLatHi, lateral);
                }
                figureWidth = figureLatHi - figureLatLo;
                float measuredHalfWidth = 0.5f * contract.FaceWidth * figureWidth;
                if (measuredHalfWidth > 1e-6f && !float.IsNaN(measuredHalfWidth) && !float.IsInfinity(measuredHalfWidth))
                {
                    halfWidth = measuredHalfWidth;
                    if (silhouetteHalfWidth > 1e-6f && silhouetteHalfWidth < measuredHalfWidth)
                    {
                        halfWidth = silhouetteHalfWidth;
                        widthBounded = true;
                    }
                    widthFromContract = true;
                }
                widthLine = "- FaceAnchor LARGEUR v3 : zone contrat [" + F(contract.xLo) + ";" + F(contract.xHi) +
                    "] (" + F(contract.FaceWidth) + " de la figure) × emprise latérale " + F(figureWidth) +
                    " u ⇒ demi-largeur mesurée " + F(measuredHalfWidth) + " u (silhouette de bande : " +
                    F(silhouetteHalfWidth) + " u)" +
                    (!widthFromContract ? " — REJETÉE (dégénérée), repli silhouette."
                        : widthBounded ? " — ÉCRÊTÉE à la silhouette (majorant licite : le visage vit SUR le corps)."
                        : ".");
            }

            // The contract lateral center is used only when the contract width was accepted
            // uncapped. Otherwise the anchor goes to the midpoint of the front-zone lateral
            // extent.
            bool lateralFromContract = widthFromContract && !widthBounded && figureWidth > 1e-6f;
            bool lateralBounded = false;
            float centroidLateral = center.x * capRight.x + center.z * capRight.z;
            float extentMid = (latLo + latHi) * 0.5f;
            float targetLateral = extentMid;
            if (lateralFromContract)
            {
                // x_center counts from the figure's high lateral edge. A high edge at 0.5 with
                // width 1.0 and x_center 0.5 gives 0.0. The result is clamped into the front-zone
                // extent, and any clamping sets the bounded flag.
                targetLateral = figureLatHi - contract.xCenter * figureWidth;
                float clamped = Mathf.Clamp(targetLateral, latLo, latHi);
                lateralBounded = clamped != targetLateral;
                targetLateral = clamped;
            }
            // capRight is horizontal, so this shift changes only the lateral position and keeps
            // depth and height.
            center += (targetLateral - centroidLateral) * capRight;
            if (!lateralFromContract)
            {
                Report(report,
                    "- Ancre faciale : latéral centroïde glissé de " + F(extentMid - centroidLateral) +
                    " u au milieu des étendues (cap " + F(capAzimuth) + "°, étendues latérales [" +
                    F(latLo) + ";" + F(latHi) + "]).");
            }
            else
            {
                Report(report,
                    "- Ancre faciale LATÉRAL v3 : x_center " + F(contract.xCenter) + " reprojeté à " +
                    F(targetLateral) + " u (milieu des étendues " + F(extentMid) + " u, écart " +
                    F(targetLateral - extentMid) + " u) ; centroïde glissé de " +
                    F(targetLateral - centroidLateral) + " u (cap " + F(capAzimuth) +
                    "°, étendues latérales [" + F(latLo) + ";" + F(latHi) + "])" +
                    (lateralBounded ? " — BORNÉ à l'étendue frontale (reprojection hors du corps)." : "."));
            }

            // The ray starts two figure heights in front of the anchor and reaches four heights.
            // The largest collected depth is the outermost surface along the cap, and the anchor
            // moves only along the cap to sit on it.
            Vector3 rayOrigin = center + capFwd * (2.0f * figureHeight);
            var surfaceDepths = new List<float>(4);
            index.AjouterProfondeurs(rayOrigin, 4.0f * figureHeight, surfaceDepths);
            if (surfaceDepths.Count == 0)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : projection surface introuvable au droit de l'ancre — zone faciale non projetable, compilation refusée.");
            }
            surfaceDepths.Sort();
            float surfaceDepth = surfaceDepths[surfaceDepths.Count - 1];
            float centroidDepth = center.x * capFwd.x + center.z * capFwd.z;
            center += (surfaceDepth - centroidDepth) * capFwd;
            Report(report,
                "- FaceAnchor projection surface : centroïde avancé de " + F(surfaceDepth - centroidDepth) +
                " u sur la façade (ancre cosmétique SUR la peau).");

            // The achieved height fraction must match y_center within the tolerance. Example: a
            // band width of 0.2 gives ±0.06.
            float achieved = (center.y - minY) / figureHeight;
            float achievedTol = Mathf.Max(AnchorAchievedTolFloor, AnchorAchievedTolWidthK * contract.BandWidth);
            if (Mathf.Abs(achieved - contract.yCenter) > achievedTol)
            {
                throw new InvalidOperationException(
                    "FaceAnchor GATE hauteur : ancre atteinte " + F(achieved) + " vs y_center " +
                    F(contract.yCenter) + " du contrat (tolérance " + F(achievedTol) + ") — compilation refusée.");
            }
            var retainedDepths = new List<float>(bandDepths.Count);
            for (int i = 0; i < bandDepths.Count; i++)
            {
                if (!shell[i])
                {
                    retainedDepths.Add(bandDepths[i]);
                }
            }
            // The 90th percentile of non-shell band depths is the reference face surface. The
            // anchor may be at most 0.22 figure heights in front of it.
            float retainedP90 = Percentile(retainedDepths.ToArray(), 0.9f);
            float anchorDepth = center.x * capFwd.x + center.z * capFwd.z;
            float depthTol = AnchorDepthTolFrac * figureHeight;
            if (anchorDepth - retainedP90 > depthTol)
            {
                throw new InvalidOperationException(
                    "FaceAnchor GATE profondeur : ancre " + F(anchorDepth - retainedP90) +
                    " u devant le p90 des profondeurs retenues (tolérance " + F(depthTol) +
                    " u) — sélection flottante devant la nappe, compilation refusée.");
            }
            // Only frontal exclusions are checked, against the y_center ± 0.12 window. An overlap
            // is logged as a warning and does not stop the computation.
            for (int i = 0; i < contract.exclusions.Count; i++)
            {
                HermesFaceAnchorContract.Exclusion exclusion = contract.exclusions[i];
                if (!exclusion.frontal) continue;
                float inkLo = contract.yCenter - AnchorInkHalfFrac;
                float inkHi = contract.yCenter + AnchorInkHalfFrac;
                if (exclusion.yLo < inkHi && exclusion.yHi > inkLo)
                {
                    Report(report,
                        "- FaceAnchor AVERTISSEMENT : l'emprise d'encre [" + F(inkLo) + ";" + F(inkHi) +
                        "] frôle l'exclusion frontale '" + exclusion.kind + "' [" + F(exclusion.yLo) + ";" +
                        F(exclusion.yHi) + "] — à juger sur la preuve annotée.");
                }
            }
            if (widthLine != null)
            {
                Report(report, widthLine);
            }

            var result = new FaceAnchorResult
            {
                centerWorld = center,
                achievedFraction = achieved,
                minY = minY,
                figureHeight = figureHeight,
                bandLoY = bandLoY,
                bandHiY = bandHiY,
                halfWidth = halfWidth,
                silhouetteHalfWidth = silhouetteHalfWidth,
                figureWidth = figureWidth,
                faceWidthFromContract = widthFromContract,
                faceWidthBoundedBySilhouette = widthBounded,
                lateralFromContract = lateralFromContract,
                lateralBoundedToFrontExtent = lateralBounded,
                halfWidthSource = !HermesFaceAnchorContract.ConsumesFaceWidthAndSkinTone(contract.anchorVersion) ? null
                    : !widthFromContract ? "silhouette de bande — largeur v3 absente ou rejetée"
                    : widthBounded ? "MESURÉE par le contrat v3, écrêtée à la silhouette"
                    : "MESURÉE par le contrat v3",
                fitRadius = Mathf.Max(0.02f * figureHeight, 0.45f * halfWidth),
                capForward = capFwd,
                capRight = capRight,
                bandVertexCount = bandIndices.Count,
                shellVertexCount = shellCount,
                frontVertexCount = frontCount,
                anchorDepthMinusRetainedP90 = anchorDepth - retainedP90,
            };
            Report(report, "- FaceAnchor CONTRAT : " + contract.ReportLine() + ".");
            Report(report,
                "- FaceAnchor atteinte : " + F(achieved * 100.0f) + " % de hauteur (y_center contrat " +
                F(contract.yCenter * 100.0f) + " %, tolérance ±" + F(achievedTol * 100.0f) +
                " pts) ; profondeur ancre−p90retenue " + F(result.anchorDepthMinusRetainedP90) +
                " u (tolérance " + F(depthTol) + " u) ; " + frontCount.ToString() + " sommets avant.");
            return result;
        }

        /// <summary>
        /// Replaces any earlier face-front anchor with a child of the head bone. It sits at the
        /// computed world center and looks along the cap with world up. The fit radius and the
        /// width-source flag are copied onto the anchors.
        /// </summary>
        public static Transform BuildFaceFrontAnchor(
            CosmeticAnchors anchors, Transform headBone, FaceAnchorResult anchor, float capAzimuth,
            Action<string> report)
        {
            if (anchors == null || headBone == null || anchor == null)
            {
                throw new ArgumentNullException("anchors/headBone/anchor");
            }
            if (anchors.faceFront != null)
            {
                DestroyObject(anchors.faceFront.gameObject);
                anchors.faceFront = null;
            }
            var anchorObject = new GameObject("AnchorFaceFront");
            anchorObject.transform.SetParent(headBone, false);
            anchorObject.transform.position = anchor.centerWorld;
            anchorObject.transform.rotation = Quaternion.LookRotation(anchor.capForward, Vector3.up);
            anchors.faceFront = anchorObject.transform;
            anchors.faceFitRadius = anchor.fitRadius;
            anchors.faceRadiusFromMeasuredWidth = anchor.faceWidthFromContract;
            Report(report,
                "- FaceAnchor persistant : AnchorFaceFront enfant de '" + headBone.name + "', fitRadius " +
                F(anchor.fitRadius) + " u (0.45×demi-largeur zone " + F(anchor.halfWidth) + " u" +
                (string.IsNullOrEmpty(anchor.halfWidthSource) ? string.Empty : ", " + anchor.halfWidthSource) +
                "), orientation cap " + F(capAzimuth) + "°.");
            return anchorObject.transform;
        }

        /// <summary>
        /// Measures the two fixed foot nodes in world space and refuses when they overlap laterally
        /// within 0.01 units. The foot with the smaller lateral value along capRight becomes the
        /// left anchor. With cap 0°, capRight is +X, so the foot with the lower X is the left one.
        /// </summary>
        public static void BuildFeetAnchors(
            GameObject characterRoot, CosmeticAnchors anchors, float capAzimuth, Action<string> report)
        {
            if (characterRoot == null || anchors == null)
            {
                throw new ArgumentNullException("characterRoot/anchors");
            }
            Vector3 capFwd = new Vector3(
                Mathf.Sin(capAzimuth * Mathf.Deg2Rad), 0.0f, Mathf.Cos(capAzimuth * Mathf.Deg2Rad));
            Vector3 capRight = new Vector3(capFwd.z, 0.0f, -capFwd.x);
            var feet = new FootMeasure[2];
            string[] footNodes = { "Avo_LFoot", "Avo_RFoot" };
            for (int i = 0; i < footNodes.Length; i++)
            {
                Transform node = FindDeep(characterRoot.transform, footNodes[i]);
                Renderer renderer = node != null ? node.GetComponent<Renderer>() : null;
                if (renderer == null)
                {
                    throw new InvalidOperationException(
                        "AncresPieds : renderer '" + footNodes[i] + "' introuvable sur le châssis — ancres de pieds impossibles.");
                }
                feet[i] = MeasureFoot(renderer, footNodes[i], capFwd, capRight);
            }
            float gap = Mathf.Abs(feet[0].lateral - feet[1].lateral);
            if (gap < 0.01f)
            {
                throw new InvalidOperationException(
                    "AncresPieds : les deux pieds sont confondus latéralement (écart " + F(gap) +
                    " u le long du cap) — ancres refusées.");
            }
            FootMeasure left = feet[0].lateral <= feet[1].lateral ? feet[0] : feet[1];
            FootMeasure right = left == feet[0] ? feet[1] : feet[0];
            anchors.feetLeft = MakeFootAnchor("AnchorFeetL", left, capFwd, anchors.feetLeft);
            anchors.feetLeftFitRadius = left.fitRadius;
            anchors.feetRight = MakeFootAnchor("AnchorFeetR", right, capFwd, anchors.feetRight);
            anchors.feetRightFitRadius = right.fitRadius;
            Report(report,
                "- AncresPieds persistantes : AnchorFeetL sous '" + left.parent.name + "' (nœud " + left.node +
                ", semelle " + V(left.solePoint) + ", rayon " + F(left.fitRadius) + " u) / AnchorFeetR sous '" +
                right.parent.name + "' (nœud " + right.node + ", semelle " + V(right.solePoint) + ", rayon " +
                F(right.fitRadius) + " u), écart latéral " + F(gap) + " u, orientation cap " + F(capAzimuth) + "°.");
        }

        /// <summary>
        /// Takes the lateral, forward and height extremes of the foot vertices. The sole point sits
        /// at the middle of the horizontal extents and at the lowest height. It is rebuilt from its
        /// three components, which works because capRight, capFwd and up are mutually
        /// perpendicular. The fit radius is half the larger horizontal extent, at least 0.01. The
        /// anchor parent is the skinned root bone when there is one.
        /// </summary>
        private static FootMeasure MeasureFoot(Renderer renderer, string node, Vector3 capFwd, Vector3 capRight)
        {
            Vector3[] world = BakeRendererVerticesToWorld(renderer, node);
            float latLo = float.MaxValue;
            float latHi = float.MinValue;
            float fwdLo = float.MaxValue;
            float fwdHi = float.MinValue;
            float soleY = float.MaxValue;
            for (int i = 0; i < world.Length; i++)
            {
                float lateral = Vector3.Dot(world[i], capRight);
                float forward = Vector3.Dot(world[i], capFwd);
                latLo = Mathf.Min(latLo, lateral);
                latHi = Mathf.Max(latHi, lateral);
                fwdLo = Mathf.Min(fwdLo, forward);
                fwdHi = Mathf.Max(fwdHi, forward);
                soleY = Mathf.Min(soleY, world[i].y);
            }
            float latMid = 0.5f * (latLo + latHi);
            float fwdMid = 0.5f * (fwdLo + fwdHi);
            var skinned = renderer as SkinnedMeshRenderer;
            Transform parent = skinned != null && skinned.rootBone != null ? skinned.rootBone : renderer.transform;
            return new FootMeasure
            {
                node = node,
                parent = parent,
                solePoint = capRight * latMid + capFwd * fwdMid + Vector3.up * soleY,
                lateral = latMid,
                fitRadius = Mathf.Max(0.01f, 0.5f * Mathf.Max(latHi - latLo, fwdHi - fwdLo)),
            };
        }

        /// <summary>
        /// Returns world-space vertex positions. A renderer with no bones or too few bind poses
        /// uses its transform directly. Otherwise it applies linear blend skinning: for each
        /// vertex, the sum of bone world matrix × bind pose × position over up to four influences.
        /// The first influence is always applied and the others only when their weight is positive.
        /// A missing bone counts as identity.
        /// </summary>
        private static Vector3[] BakeRendererVerticesToWorld(Renderer renderer, string node)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            Mesh mesh = null;
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            if (mesh == null || mesh.vertexCount == 0)
            {
                throw new InvalidOperationException("AncresPieds : '" + node + "' sans mesh exploitable.");
            }
            Vector3[] vertices = mesh.vertices;
            var world = new Vector3[vertices.Length];
            Transform[] bones = skinned != null ? skinned.bones : null;
            Matrix4x4[] bindposes = mesh.bindposes;
            if (bones == null || bones.Length == 0 || bindposes == null || bindposes.Length < bones.Length)
            {
                Matrix4x4 l2w = renderer.transform.localToWorldMatrix;
                for (int i = 0; i < vertices.Length; i++)
                {
                    world[i] = l2w.MultiplyPoint3x4(vertices[i]);
                }
                return world;
            }
            var skinMatrices = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                skinMatrices[i] = (bones[i] != null ? bones[i].localToWorldMatrix : Matrix4x4.identity) * bindposes[i];
            }
            BoneWeight[] weights = mesh.boneWeights;
            for (int i = 0; i < vertices.Length; i++)
            {
                BoneWeight weight = weights[i];
                Vector3 skinnedPoint = skinMatrices[weight.boneIndex0].MultiplyPoint3x4(vertices[i]) * weight.weight0;
                if (weight.weight1 > 0.0f)
                {
                    skinnedPoint += skinMatrices[weight.boneIndex1].MultiplyPoint3x4(vertices[i]) * weight.weight1;
                }
                if (weight.weight2 > 0.0f)
                {
                    skinnedPoint += skinMatrices[weight.boneIndex2].MultiplyPoint3x4(vertices[i]) * weight.weight2;
                }
                if (weight.weight3 > 0.0f)
                {
                    skinnedPoint += skinMatrices[weight.boneIndex3].MultiplyPoint3x4(vertices[i]) * weight.weight3;
                }
                world[i] = skinnedPoint;
            }
            return world;
        }

        /// <summary>
        /// Destroys the previous anchor if there is one, then creates a new child of the foot
        /// parent. It sits at the sole point with unit local scale and faces along the cap.
        /// </summary>
        private static Transform MakeFootAnchor(string name, FootMeasure foot, Vector3 capFwd, Transform previous)
        {
            if (previous != null)
            {
                DestroyObject(previous.gameObject);
            }
            var anchorObject = new GameObject(name);
            anchorObject.transform.SetParent(foot.parent, false);
            anchorObject.transform.position = foot.solePoint;
            anchorObject.transform.rotation = Quaternion.LookRotation(capFwd, Vector3.up);
            anchorObject.transform.localScale = Vector3.one;
            return anchorObject.transform;
        }

        /// <summary>
        /// Checks the mounted face patch after mounting. Its vertices are compared directly with
        /// world-space anchor values. Their mean height fraction must stay within the contract band
        /// widened by 0.10 on each side. The 95th percentile of their forward reach past the anchor
        /// center must stay within 0.225 figure heights (0.45 units for a height of 2).
        /// </summary>
        public static void ValidateMountedFace(
            CreatureFaceController mounted, FaceAnchorResult anchor, HermesFaceAnchorContract contract,
            Action<string> report)
        {
            if (mounted == null || anchor == null || contract == null)
            {
                throw new ArgumentNullException("mounted/anchor/contract");
            }
            Vector3[] patch = mounted.FaceMesh != null ? mounted.FaceMesh.vertices : null;
            if (patch == null || patch.Length == 0)
            {
                throw new InvalidOperationException("FaceAnchor : FaceMesh monté vide — compilation refusée.");
            }
            float meanY = 0.0f;
            float[] advances = new float[patch.Length];
            for (int i = 0; i < patch.Length; i++)
            {
                meanY += patch[i].y;
                advances[i] = (patch[i].x - anchor.centerWorld.x) * anchor.capForward.x +
                    (patch[i].z - anchor.centerWorld.z) * anchor.capForward.z;
            }
            meanY /= patch.Length;
            float meanFraction = (meanY - anchor.minY) / anchor.figureHeight;
            float bandLo = contract.yLo - AnchorMountedBandMargin;
            float bandHi = contract.yHi + AnchorMountedBandMargin;
            float p95Advance = Percentile(advances, 0.95f);
            float patchSize = AnchorPatchFracOfFig * anchor.figureHeight;
            float forwardTol = AnchorMountedForwardK * patchSize;
            Report(report,
                "- FaceAnchor post-Mount : hauteur moyenne du patch " + F(meanFraction * 100.0f) +
                " % (bande élargie [" + F(bandLo * 100.0f) + ";" + F(bandHi * 100.0f) + "] %) ; p95 avance " +
                F(p95Advance) + " u (tolérance " + F(forwardTol) + " u).");
            if (meanFraction < bandLo || meanFraction > bandHi)
            {
                throw new InvalidOperationException(
                    "FaceAnchor GATE post-Mount hauteur : patch monté à " + F(meanFraction) +
                    " hors bande élargie [" + F(bandLo) + ";" + F(bandHi) + "] — compilation refusée.");
            }
            if (p95Advance > forwardTol)
            {
                throw new InvalidOperationException(
                    "FaceAnchor GATE post-Mount profondeur : p95 avance du patch " + F(p95Advance) +
                    " u > tolérance " + F(forwardTol) + " u — drapé capturé par un surplomb, compilation refusée.");
            }
        }

        /// <summary>
        /// Copies the mounted face patch into the local space of the dead-face node, so it follows
        /// that node rigidly. UVs are remapped into the atlas cell named "dead" as u' = offset + u
        /// × scale, using xy as scale and zw as offset. A cell (0.25, 0.25, 0.5, 0.75) maps u = 1
        /// to 0.75.
        /// </summary>
        public static Mesh BakeDeadFaceMesh(Mesh mountedFaceMesh, Transform deadFaceNode, string meshName)
        {
            if (deadFaceNode == null)
            {
                throw new InvalidOperationException("Avo_Faceplate_Death introuvable — visage mort impossible.");
            }
            if (mountedFaceMesh == null)
            {
                throw new InvalidOperationException("FaceMesh du patch monté introuvable — visage mort impossible.");
            }
            var deadMesh = new Mesh();
            try
            {
                deadMesh.name = meshName;
                Vector3[] vertices = mountedFaceMesh.vertices;
                Matrix4x4 w2l = deadFaceNode.worldToLocalMatrix;
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] = w2l.MultiplyPoint3x4(vertices[i]);
                }
                deadMesh.vertices = vertices;
                deadMesh.triangles = mountedFaceMesh.triangles;
                Vector2[] uv = mountedFaceMesh.uv;
                Vector4 cell = CreatureFaceController.GetCellST("dead", true);
                for (int i = 0; i < uv.Length; i++)
                {
                    uv[i] = new Vector2(cell.z + uv[i].x * cell.x, cell.w + uv[i].y * cell.y);
                }
                deadMesh.uv = uv;
                // The second UV set and the vertex colors are copied only when the second UV set
                // matches the vertex count. Otherwise the baked mesh has neither.
                Vector2[] uv2 = mountedFaceMesh.uv2;
                if (uv2.Length == vertices.Length)
                {
                    deadMesh.uv2 = uv2;
                    deadMesh.colors32 = mountedFaceMesh.colors32;
                }
                deadMesh.RecalculateNormals();
                deadMesh.RecalculateBounds();
                return deadMesh;
            }
            catch
            {
                DestroyObject(deadMesh);
                throw;
            }
        }

        /// <summary>
        /// Adds a MeshFilter and a MeshRenderer to the node, with the shared overlay material and
        /// no shadow casting or receiving. The node should have had its visual components removed
        /// first, as AssembleAsync does.
        /// </summary>
        public static MeshRenderer AttachDeadFace(Transform deadFaceNode, Mesh deadFaceMesh, Action<string> report)
        {
            if (deadFaceNode == null || deadFaceMesh == null)
            {
                throw new ArgumentNullException("deadFaceNode/deadFaceMesh");
            }
            deadFaceNode.gameObject.AddComponent<MeshFilter>().sharedMesh = deadFaceMesh;
            MeshRenderer renderer = deadFaceNode.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CreatureFaceController.LoadOrCreateOverlayMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Report(report,
                "- Visage MORT rigide cuit sur " + deadFaceNode.name + " (cellule dead dans les UV, " +
                deadFaceMesh.vertexCount.ToString() + " sommets) — la tête tranchée emporte ses yeux X.");
            return renderer;
        }

        /// <summary>
        /// Blocks on AssembleAsync with no defer agent and no timing callback.
        /// </summary>
        public static AssemblyResult Assemble(
            GameObject characterRoot, SkinnedMeshRenderer bodyRenderer, Transform headBone,
            Transform hatAnchorParent, Quaternion authoredHatRotation, Transform deadFaceNode,
            HermesFaceAnchorContract contract, float capAzimuth,
            string meshNamePrefix, Action<string> report)
        {
            return AssembleAsync(characterRoot, bodyRenderer, headBone, hatAnchorParent, authoredHatRotation,
                deadFaceNode, contract, capAzimuth, meshNamePrefix, report, null, null).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Runs the whole assembly in its required order. It reuses or adds CosmeticAnchors, strips
        /// donor visuals, stamps the head, depth and seat data, builds the hat anchor under
        /// hatAnchorParent (or the head bone), and points Character.hatJoint at it. It then
        /// computes the face anchor, applies face defaults and places the face-front anchor.
        /// Finally it mounts, validates, bakes and textures the face under a temporary proxy.
        /// Anchors already created stay when a later step throws.
        /// </summary>
        public static async System.Threading.Tasks.Task<HermesRuntimeCosmeticAssembly.AssemblyResult> AssembleAsync(
            GameObject characterRoot, SkinnedMeshRenderer bodyRenderer, Transform headBone,
            Transform hatAnchorParent, Quaternion authoredHatRotation, Transform deadFaceNode,
            HermesFaceAnchorContract contract, float capAzimuth,
            string meshNamePrefix, Action<string> report, GLTFast.IDeferAgent deferAgent, Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(deferAgent, mesurer);
            if (characterRoot == null || bodyRenderer == null || headBone == null)
            {
                throw new ArgumentNullException("characterRoot/bodyRenderer/headBone");
            }

            var result = new AssemblyResult();
            CosmeticAnchors anchors = characterRoot.GetComponent<CosmeticAnchors>();
            if (anchors == null)
            {
                anchors = characterRoot.AddComponent<CosmeticAnchors>();
            }
            result.anchors = anchors;

            // Donor visuals are removed first, and the dead-face node is among the stripped names.
            // This leaves a clean node for the dead-face renderer added later.
            StripDonorDirectVisuals(characterRoot, report);
            Vector3 capForwardWorld = new Vector3(
                Mathf.Sin(capAzimuth * Mathf.Deg2Rad), 0f, Mathf.Cos(capAzimuth * Mathf.Deg2Rad));
            StampHeadMeasure(anchors, contract, report);
            StampHatSeat(anchors, contract, report);
            await tranches.Point("ancres-preparation", true);
            result.hatFitRadius = await BuildHatAnchorAsync(
                bodyRenderer, hatAnchorParent != null ? hatAnchorParent : headBone,
                authoredHatRotation, anchors, capForwardWorld,
                FindDeep(characterRoot.transform, SymmetryJointName), report, deferAgent, mesurer);
            tranches.Repartir();
            WireCharacterHatJoint(characterRoot, anchors, report);

            await tranches.Point("ancres-chapeau", true);
            result.faceAnchor = await ComputeFaceAnchorAsync(bodyRenderer, contract, capAzimuth, report, deferAgent, mesurer);
            // The face-defaults step receives the face anchor just computed, before the face-front
            // transform is built from it.
            await HermesDefautsDeVisage.PoserLAncreAsync(
                contract?.defauts, bodyRenderer, result.faceAnchor, report, deferAgent, mesurer);
            tranches.Repartir();
            BuildFaceFrontAnchor(anchors, headBone, result.faceAnchor, capAzimuth, report);

            // The proxy sits at the origin, turned by the cap azimuth around Y, and is the mount
            // target. It is destroyed in finally whether mounting succeeds or fails.
            var faceProxy = new GameObject("HermesFaceProxyRoot");
            try
            {
                faceProxy.transform.SetPositionAndRotation(
                    Vector3.zero, Quaternion.Euler(0.0f, capAzimuth, 0.0f));
                var faceAvatar = bodyRenderer.GetComponent<CreatureAvatar>();
                if (faceAvatar == null)
                {
                    faceAvatar = bodyRenderer.gameObject.AddComponent<CreatureAvatar>();
                }
                faceAvatar.headBone = headBone;
                faceAvatar.bodyRenderer = bodyRenderer;

                await tranches.Point("ancres-avant-visage", true);
                CreatureFaceController mounted = await CreatureFaceController.MountAsync(faceProxy, faceAvatar, anchors, deferAgent, mesurer);
                tranches.Repartir();
                if (mounted == null)
                {
                    throw new InvalidOperationException("Montage du visage v4 impossible (Mount null).");
                }
                result.face = mounted;
                Report(report,
                    "- Visage v4 : patch atlas monté sous '" +
                    (mounted.transform.parent != null ? mounted.transform.parent.name : "?") + "'.");
                ValidateMountedFace(mounted, result.faceAnchor, contract, report);

                HermesDefautsDeVisage defautsDuVisage = contract != null ? contract.defauts : null;
                if (defautsDuVisage != null && defautsDuVisage.EstV5)
                {
                    mounted.PoserLaSourceDeBoucheDuContrat(
                        defautsDuVisage.BouchePosee, defautsDuVisage.bouche,
                        defautsDuVisage.basDeTete.y);
                    await mounted.PreparerLaBoucheDuContratAsync(true, deferAgent, bodyRenderer, mesurer);
                    tranches.Repartir();
                    Report(report,
                        "- Visage : bouche à la source v5 (" + (defautsDuVisage.BouchePosee
                            ? "posée " + defautsDuVisage.regleBouche
                            : "nulle " + defautsDuVisage.raisonBoucheNulle) +
                        ", bas de la tête " +
                        defautsDuVisage.basDeTete.y.ToString("R", CultureInfo.InvariantCulture) + ").");
                }

                // Existing visual components are removed immediately before the bake.
                // AttachDeadFace can then add a fresh MeshFilter and MeshRenderer to the same
                // node.
                if (deadFaceNode != null)
                {
                    RemoveDirectVisualComponents(deadFaceNode);
                    result.deadFaceMesh = BakeDeadFaceMesh(
                        mounted.FaceMesh, deadFaceNode,
                        (meshNamePrefix ?? characterRoot.name) + "_DeadFace");
                    result.deadFaceRenderer = AttachDeadFace(deadFaceNode, result.deadFaceMesh, report);
                }

                if (contract != null)
                {
                    if (contract.boucheEteinteParDefaut || (defautsDuVisage != null && defautsDuVisage.BoucheNulle))
                    {
                        mounted.PoserLesDefautsDuContrat(true);
                        Report(report, "- Visage : bouche éteinte par défaut (face_defaults du contrat d'ancre).");
                    }
                }
                result.faceMaterial = HermesDefautsDeVisage.PoserLeMateriauDuVisage(
                    defautsDuVisage, mounted, result.deadFaceRenderer, meshNamePrefix);
            }
            catch
            {
                if (result.face != null) DestroyObject(result.face.FaceMesh);
                DestroyObject(result.deadFaceMesh);
                DestroyObject(result.faceMaterial);
                throw;
            }
            finally
            {
                DestroyObject(faceProxy);
            }
            tranches.Finir("visage-validation");
            return result;
        }

        /// <summary>
        /// The unindexed form of the shell test. It casts against every triangle instead of using a
        /// prebuilt ray index.
        /// </summary>
        public static bool RidesDetachedShell(
            Vector3 point, Vector3 capFwd, float figH, Vector3[] triVerts, int[] triIndices)
        {
            return RidesDetachedShellIndexed(point, capFwd, figH, triVerts, triIndices, null);
        }

        /// <summary>
        /// Tests whether a point lies on a front surface that has a second surface behind it at a
        /// plausible gap. The ray starts two figure heights in front and reaches four. Fewer than
        /// two hits means no shell. The point must be within eps of the front-most hit. The first
        /// deeper hit at least gapMin behind decides the result: true if its gap is at most gapMax.
        /// Example with height 2 and hits [0.1, 0.5, 0.52]: 0.5 is skipped (gap 0.02), and 0.1
        /// gives 0.42 ≤ 0.9, so a point deeper than 0.48 rides a shell.
        /// </summary>
        private static bool RidesDetachedShellIndexed(
            Vector3 point, Vector3 capFwd, float figH, Vector3[] triVerts, int[] triIndices,
            HermesParallelRayIndex index)
        {
            float gapMin = ShellGapMinFrac * figH;
            float gapMax = ShellGapMaxFrac * figH;
            float eps = ShellRideEpsFrac * figH;
            float depth = point.x * capFwd.x + point.z * capFwd.z;
            Vector3 origin = point + capFwd * (2.0f * figH);
            var hitDepths = new List<float>(8);
            if (index != null)
            {
                index.AjouterProfondeurs(origin, 4.0f * figH, hitDepths);
            }
            else
            {
                RayMeshAllHitDepths(origin, -capFwd, 4.0f * figH, triVerts, triIndices, capFwd, hitDepths);
            }
            if (hitDepths.Count < 2)
            {
                return false;
            }
            hitDepths.Sort();
            float shellFront = hitDepths[hitDepths.Count - 1];
            if (depth < shellFront - eps)
            {
                return false;
            }
            for (int i = hitDepths.Count - 2; i >= 0; i--)
            {
                float gap = shellFront - hitDepths[i];
                if (gap < gapMin)
                {
                    continue;
                }
                return gap <= gapMax;
            }
            return false;
        }

        /// <summary>
        /// Toutes les profondeurs le long du cap des intersections d'un rayon avec les
        /// triangles tournés vers l'avant du mesh (Möller–Trumbore).
        /// </summary>
        public static void RayMeshAllHitDepths(
            Vector3 origin, Vector3 dir, float maxDist, Vector3[] verts, int[] tris,
            Vector3 capFwd, List<float> hitDepths)
        {
            for (int t = 0; t < tris.Length; t += 3)
            {
                Vector3 v0 = verts[tris[t]];
                Vector3 v1 = verts[tris[t + 1]];
                Vector3 v2 = verts[tris[t + 2]];
                Vector3 e1 = v1 - v0;
                Vector3 e2 = v2 - v0;
                if (Vector3.Dot(Vector3.Cross(e1, e2), capFwd) <= 0.0f)
                {
                    continue;
                }
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (det > -1e-7f && det < 1e-7f)
                {
                    continue;
                }
                float invDet = 1.0f / det;
                Vector3 tvec = origin - v0;
                float u = Vector3.Dot(tvec, p) * invDet;
                if (u < 0.0f || u > 1.0f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(tvec, e1);
                float vCoord = Vector3.Dot(dir, q) * invDet;
                if (vCoord < 0.0f || u + vCoord > 1.0f)
                {
                    continue;
                }
                float dist = Vector3.Dot(e2, q) * invDet;
                if (dist <= 1e-7f || dist >= maxDist)
                {
                    continue;
                }
                Vector3 hit = origin + dir * dist;
                hitDepths.Add(hit.x * capFwd.x + hit.z * capFwd.z);
            }
        }

        /// <summary>
        /// Sorts a copy and interpolates linearly between neighbouring sorted values, with the
        /// percentile clamped to [0, 1]. For [1, 2, 3, 4, 5] at 0.9 the index is 3.6, giving 4 +
        /// 0.6 × 1 = 4.6.
        /// </summary>
        public static float Percentile(float[] values, float percentile)
        {
            float[] sorted = (float[])values.Clone();
            Array.Sort(sorted);
            float idx = Mathf.Clamp01(percentile) * (sorted.Length - 1);
            int floor = Mathf.FloorToInt(idx);
            int ceil = Mathf.CeilToInt(idx);
            return Mathf.Lerp(sorted[floor], sorted[ceil], idx - floor);
        }

        /// <summary>
        /// Uses DestroyImmediate even in Play mode. The renderers and mesh filters are therefore
        /// gone before the caller adds new ones on the same object.
        /// </summary>
        public static void RemoveDirectVisualComponents(Transform transform)
        {
            if (transform == null)
            {
                return;
            }
            foreach (var renderer in transform.GetComponents<Renderer>())
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (var meshFilter in transform.GetComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(meshFilter);
            }
        }

        /// <summary>
        /// A name that is not found is skipped. The count covers only nodes that actually had a
        /// renderer or a mesh filter, but every node found is stripped.
        /// </summary>
        public static void StripDonorDirectVisuals(GameObject characterRoot, Action<string> report)
        {
            if (characterRoot == null)
            {
                return;
            }
            int found = 0;
            for (int i = 0; i < DonorDirectVisualNodes.Length; i++)
            {
                Transform h = FindDeep(characterRoot.transform, DonorDirectVisualNodes[i]);
                if (h == null)
                {
                    continue;
                }
                if (h.GetComponent<Renderer>() != null || h.GetComponent<MeshFilter>() != null)
                {
                    found++;
                }
                RemoveDirectVisualComponents(h);
            }
            Report(report,
                "- Visuels donneur retirés : " + found.ToString() + "/" + DonorDirectVisualNodes.Length.ToString() +
                " nœuds (" + string.Join(", ", DonorDirectVisualNodes) + ").");
        }

        /// <summary>
        /// Does nothing without a hat anchor. A root without a Character component is logged and
        /// left unwired.
        /// </summary>
        public static void WireCharacterHatJoint(
            GameObject characterRoot, CosmeticAnchors anchors, Action<string> report)
        {
            if (characterRoot == null || anchors == null || anchors.hatTop == null)
            {
                return;
            }
            Character character = characterRoot.GetComponent<Character>();
            if (character == null)
            {
                Report(report, "- Ancre chapeau : châssis sans Character — câblage sans objet.");
                return;
            }
            character.hatJoint = anchors.hatTop;
            Report(report, "- Ancre chapeau câblée : Character.hatJoint ← " + anchors.hatTop.name + ".");
        }

        /// <summary>
        /// Depth-first, pre-order search that includes the root itself and returns the first
        /// transform whose name matches exactly.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindDeep(root.GetChild(i), name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// In Play mode destruction is deferred to the end of the frame, and in edit mode it is
        /// immediate. Unity null, including an already destroyed object, is ignored.
        /// </summary>
        public static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }

        private static void Report(Action<string> report, string line)
        {
            if (report != null)
            {
                report(line);
            }
        }

        /// <summary>
        /// Three decimals with the invariant culture, so logs always use a dot: 0.12345 becomes
        /// "0.123".
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 value)
        {
            return "(" + F(value.x) + ", " + F(value.y) + ", " + F(value.z) + ")";
        }
    }
}
