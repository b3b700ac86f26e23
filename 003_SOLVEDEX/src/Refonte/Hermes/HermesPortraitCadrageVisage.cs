/*
 * Measures a creature's face before a portrait capture and derives the camera framing from it.
 * MesurerAsync bakes the face patch in its current pose and clips its triangles in UV space
 * against the mask's two eye rectangles. It keeps the world positions of the clipped pieces, plus
 * a head diameter taken from the skull anchor radii. Ajuster then alternates Projeter, which
 * projects each eye onto the front plane of the body bounds, with Calculer, which clamps the
 * framing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>Mesure le patch visuel réel et les yeux du masque avant la capture.</summary>
    public static class HermesPortraitCadrageVisage
    {
        public sealed class Mesures
        {
            public Vector3[][] yeux;
            public float diametreTete;
        }

        /// <summary>
        /// These are fractions of the frame, which spans twice demi: 10% stays free on each side
        /// around the eyes, each eye is 8% to 12% of the frame height, and the head is at least 40%
        /// of it.
        /// </summary>
        public const float Marge = 0.1f;
        public const float HauteurMinOeil = 0.08f;
        public const float HauteurMaxOeil = 0.12f;
        public const float OccupationMinTete = 0.4f;

        public static Mesures Mesurer(GameObject racine)
        {
            return MesurerAsync(racine, null).GetAwaiter().GetResult();
        }

        public static async Task<Mesures> MesurerAsync(GameObject racine, IDeferAgent agent)
        {
            var faces = racine.GetComponentInChildren<CreatureFaceController>(true);
            var rendu = faces != null ? faces.Renderer as SkinnedMeshRenderer : null;
            var ancres = racine.GetComponentInChildren<CosmeticAnchors>(true);
            if (rendu == null || ancres == null)
            {
                throw new InvalidOperationException("Cadrage du visage : patch ou ancres absents.");
            }
            var cellule = Array.Find(CreatureFaceController.MasqueParDefaut().cellules, c => c.cellule == "content");
            var elements = new[] { cellule.elements.oeil_gauche_image, cellule.elements.oeil_droit_image };
            var cuit = new Mesh();
            try
            {
                rendu.BakeMesh(cuit, false);
                var vertices = cuit.vertices;
                var uv = cuit.uv;
                var triangles = cuit.triangles;
                var extensions = new List<Vector2>();
                cuit.GetUVs(1, extensions);
                // The second UV channel is used only when it has one entry per vertex; otherwise
                // no triangle is filtered on it.
                Vector2[] extension = extensions.Count == vertices.Length ? extensions.ToArray() : null;
                rendu.transform.TransformPoints(vertices);

                var corps = CosmeticAttach.ResolveBodyRenderer(racine, racine.GetComponentInChildren<CreatureAvatar>(true));
                Vector3 echelle = corps != null ? corps.transform.lossyScale : racine.transform.lossyScale;
                Vector3 crane = Vector3.Scale(ancres.hatSkullRadii, echelle);
                // The diameter is twice the largest absolute skull radius, scaled by the body
                // renderer's lossy scale or else by the root's; a zero or NaN result fails the
                // test below.
                float diametre = 2f * Mathf.Max(Mathf.Abs(crane.x), Mathf.Abs(crane.y), Mathf.Abs(crane.z));
                if (!(diametre > 0f))
                {
                    throw new InvalidOperationException("Cadrage du visage : crâne non mesuré.");
                }
                return await new HermesWorkSlices(agent, null).Calculer("cadrage-yeux", () =>
                {
                    var yeux = new Vector3[2][];
                    for (int i = 0; i < 2; i++)
                    {
                        var r = elements[i].rect;
                        // The rect is mirrored in both axes: r = [0.2, 0.3, 0.4, 0.5] gives u from
                        // 0.6 to 0.8 and v from 0.5 to 0.7.
                        var zone = Rect.MinMaxRect(1f - r[2], 1f - r[3], 1f - r[0], 1f - r[1]);
                        var areteFermee = new List<Vector3>();
                        for (int t = 0; t < triangles.Length; t += 3)
                        {
                            // Only the first vertex's second UV channel decides whether a triangle
                            // is skipped.
                            if (extension != null && extension[triangles[t]].x > 0.5f) continue;
                            var polygone = new List<Coin>(3);
                            for (int k = 0; k < 3; k++)
                            {
                                int id = triangles[t + k];
                                polygone.Add(new Coin { uv = uv[id], monde = vertices[id] });
                            }
                            // Four single-edge clips leave the part of the triangle inside the
                            // zone, which is either empty or has up to seven corners. Only the
                            // world positions are kept, so each eye is a point cloud, not an
                            // outline.
                            polygone = Couper(polygone, 0, zone.xMin, true);
                            polygone = Couper(polygone, 0, zone.xMax, false);
                            polygone = Couper(polygone, 1, zone.yMin, true);
                            polygone = Couper(polygone, 1, zone.yMax, false);
                            foreach (var coin in polygone) areteFermee.Add(coin.monde);
                        }
                        if (areteFermee.Count == 0) throw new InvalidOperationException("Cadrage du visage : empreinte d'un œil vide.");
                        yeux[i] = areteFermee.ToArray();
                    }
                    return new Mesures { yeux = yeux, diametreTete = diametre };
                });
            }
            finally
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(cuit);
                else UnityEngine.Object.DestroyImmediate(cuit);
            }
        }

        private struct Coin
        {
            public Vector2 uv;
            public Vector3 monde;
        }

        /// <summary>
        /// Clips a polygon against one UV half-plane, using axis 0 for u and 1 for v. It keeps
        /// points at or above limite when minimum is true and at or below otherwise, and starting
        /// from the last point closes the polygon. A crossing adds a corner at the same fraction in
        /// uv and world space: u going from 0.5 to 0.7 with limite 0.6 gives 0.5, which is the
        /// world midpoint.
        /// </summary>
        private static List<Coin> Couper(List<Coin> source, int axe, float limite, bool minimum)
        {
            var sortie = new List<Coin>();
            if (source.Count == 0) return sortie;
            var precedent = source[source.Count - 1];
            bool precedentDedans = minimum ? precedent.uv[axe] >= limite : precedent.uv[axe] <= limite;
            foreach (var point in source)
            {
                bool dedans = minimum ? point.uv[axe] >= limite : point.uv[axe] <= limite;
                if (dedans != precedentDedans)
                {
                    float effort = (limite - precedent.uv[axe]) / (point.uv[axe] - precedent.uv[axe]);
                    sortie.Add(new Coin
                    {
                        uv = Vector2.LerpUnclamped(precedent.uv, point.uv, effort),
                        monde = Vector3.LerpUnclamped(precedent.monde, point.monde, effort)
                    });
                }
                if (dedans) sortie.Add(point);
                precedent = point;
                precedentDedans = dedans;
            }
            return sortie;
        }

        /// <summary>
        /// Clamps a framing against two projected eye rects. demiMin fits the eye box within the
        /// margins and keeps the larger eye at most 12% tall, unless demiInitial is smaller;
        /// demiMax keeps the smaller eye at least 8% tall. With heights 0.1 and 0.12, a 0.5 by 0.12
        /// box, demiInitial 1 and head 0.6: demiMin = max(0.3125, 0.5) = 0.5, demiMax = 0.625, and
        /// demi = 0.625.
        /// </summary>
        public static void Calculer(
            Rect gauche, Rect droite, float diametreTete, Vector2 centreInitial, float demiInitial,
            out Vector2 centre, out float demi)
        {
            var boite = Rect.MinMaxRect(
                Mathf.Min(gauche.xMin, droite.xMin), Mathf.Min(gauche.yMin, droite.yMin),
                Mathf.Max(gauche.xMax, droite.xMax), Mathf.Max(gauche.yMax, droite.yMax));
            float petitOeil = Mathf.Min(gauche.height, droite.height);
            float grandOeil = Mathf.Max(gauche.height, droite.height);
            if (!(petitOeil > 0f) || !(demiInitial > 0f))
            {
                throw new ArgumentException("Mesure de cadrage dégénérée.");
            }
            float demiMin = Mathf.Max(
                Mathf.Max(boite.width, boite.height) / (2f * (1f - 2f * Marge)),
                Mathf.Min(demiInitial, grandOeil / (HauteurMaxOeil * 2f)));
            float demiMax = petitOeil / (HauteurMinOeil * 2f);
            if (demiMax + 1e-5f < demiMin)
            {
                throw new InvalidOperationException("Cadrage du visage : marge et lisibilité incompatibles.");
            }
            float demiVisage = Mathf.Max(demiMin, Mathf.Min(demiMax, diametreTete / (OccupationMinTete * 2f)));
            demi = Mathf.Clamp(demiInitial, demiMin, demiVisage);
            // demiMin keeps the box's larger side at most 2 × 0.8 × demi, so each clamp's bounds
            // stay ordered and the box stays within the inner 80% around the centre.
            float distanceMaxCentre = demi * (1f - 2f * Marge);
            centre = new Vector2(
                Mathf.Clamp(centreInitial.x, boite.xMax - distanceMaxCentre, boite.xMin + distanceMaxCentre),
                Mathf.Clamp(centreInitial.y, boite.yMax - distanceMaxCentre, boite.yMin + distanceMaxCentre));
        }

        /// <summary>
        /// Pinhole projection onto the plane z = zAvant, with the focal distance chosen so that a
        /// half-height of demi fills half the fov. A point one focal distance behind the plane has
        /// its offset from centre halved.
        /// </summary>
        public static Rect Projeter(
            Vector3[] points, Vector3 centre, float demi, float zAvant, float fov)
        {
            float distanceFocale = demi / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = -min;
            foreach (var point in points)
            {
                float etape = distanceFocale / (distanceFocale + point.z - zAvant);
                var projete = new Vector2(
                    centre.x + (point.x - centre.x) * etape,
                    centre.y + (point.y - centre.y) * etape);
                min = Vector2.Min(min, projete);
                max = Vector2.Max(max, projete);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Framing and projected eye sizes depend on each other, so up to eight rounds run until
        /// centre and demi together move less than 1e-6. Calculer always starts from the first
        /// values, and centre.z is kept.
        /// </summary>
        public static void Ajuster(
            Mesures mesures, Bounds corps, float fov, ref Vector3 centre, ref float demi)
        {
            var centreInitial = (Vector2)centre;
            float demiInitiale = demi;
            for (int i = 0; i < 8; i++)
            {
                var gauche = Projeter(mesures.yeux[0], centre, demi, corps.min.z, fov);
                var droite = Projeter(mesures.yeux[1], centre, demi, corps.min.z, fov);
                Calculer(gauche, droite, mesures.diametreTete, centreInitial, demiInitiale, out Vector2 nouveau, out float demiNouveau);
                float difference = Vector2.Distance(nouveau, (Vector2)centre) + Mathf.Abs(demiNouveau - demi);
                centre = new Vector3(nouveau.x, nouveau.y, centre.z);
                demi = demiNouveau;
                if (difference < 1e-6f) return;
            }
        }

        /// <summary>
        /// Groups a measurement with the body bounds, the fov, and the centre and half-size before
        /// and after adjustment.
        /// </summary>
        public sealed class Releve
        {
            public Mesures mesures;
            public Bounds corps;
            public Vector3 centreAvant;
            public Vector3 centre;
            public float demiAvant;
            public float demi;
            public float fov;
        }
    }
}
