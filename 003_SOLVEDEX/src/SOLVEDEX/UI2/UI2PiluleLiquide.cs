/*
 * Computes per-frame poses for a pill-shaped highlight. Transfert slides it from one slot (xa, wa)
 * to another (xb, wb). Its front and rear edges are spring-driven and stretch apart, and a
 * trailing droplet is merged in by union. Naissance grows, and Disparition shrinks, an
 * intersecting disc over a fixed pill. Each method depends only on a progress t clamped to [0, 1],
 * so callers drive it by advancing t. At t = 1, Transfert and Naissance return the target slot
 * with no extra shape, and Disparition returns a hidden pose. Ressort, Lisse and the easing curves
 * shape the progress, and the constants are fractions of t or multiples of the height h.
 */
using UnityEngine;
using System;

namespace SOLVEDEX.UI2
{
    public static class UI2PiluleLiquide
    {
        public const float FinDuBordAvant = 0.66f;
        public const float RetardDuBordArriere = 0.06f;
        public const float FinDuBordArriere = 0.92f;
        public const float RaideurDuRessort = 6.0f;
        public const float EtirementParDistance = 0.38f;
        public const float EtirementMaxEnHauteurs = 1.30f;
        public const float RayonDeGoutte = 0.42f;
        public const float CongeDeGoutte = 0.26f;
        public const float AttacheDeGoutte = 1.6f;
        public const float RetardDeGoutte = 0.20f;
        public const float AbsorptionDebut = 0.45f;
        public const float AbsorptionFin = 0.78f;
        public const float CongeFinDebut = 0.60f;
        public const float NaissanceRayonDepart = 0.18f;
        public const float CongeDeNaissance = 0.12f;

        /// <summary>
        /// Scales with how many steps (pas) the move spans: v = distance / pas, or 1 when pas ≤ 1,
        /// and v in [1, 3] maps linearly onto [0.30, 0.40]. Example: distance 200 with pas 100
        /// gives v = 2 and 0.35; any v ≥ 3 gives 0.40.
        /// </summary>
        public static float DureeDuTransfert(float distance, float pas)
        {
            float v = pas > 1f ? distance / pas : 1f;
            return Mathf.Lerp(0.30f, 0.40f, Mathf.Clamp01((v - 1f) / 2f));
        }

        public struct Pose
        {
            public float centre;
            public float largeur;
            public bool visible;
            public bool avecForme;
            /// <summary>
            /// Only meaningful when avecForme is set; its centre is an offset from the pose centre,
            /// not an absolute position.
            /// </summary>
            public FormeFusionnee forme;
        }

        public static Pose Transfert(float t, float xa, float wa, float xb, float wb,
                                     float h, float bordMin, float bordMax)
        {
            t = Mathf.Clamp01(t);
            var pose = new Pose { visible = true };
            if (t >= 1f)
            {
                pose.centre = xb;
                pose.largeur = wb;
                return pose;
            }

            // Direction sign is +1 toward larger x (or for no move) and -1 otherwise; every edge
            // offset is multiplied by it, so the same formulas serve both directions.
            float s = xb >= xa ? 1f : -1f;
            float distance = Mathf.Abs(xb - xa);
            // The stretch cap is the smaller of 38% of the distance and 1.3 heights, e.g. distance
            // 200 and h 40 give min(76, 52) = 52.
            float etirementMax = Mathf.Min(distance * EtirementParDistance,
                                           EtirementMaxEnHauteurs * h);

            Bords(t, xa, wa, xb, wb, s, distance, etirementMax,
                  out float avant, out float arriere);

            // Clamping applies only when a real range is given; passing bordMax ≤ bordMin disables
            // it.
            if (bordMax > bordMin)
            {
                avant = Mathf.Clamp(avant, bordMin, bordMax);
                arriere = Mathf.Clamp(arriere, bordMin, bordMax);
            }

            pose.centre = 0.5f * (avant + arriere);
            // Width never falls under h, so a collapsed pill still draws as a circle of its
            // height.
            pose.largeur = Mathf.Max(h, Mathf.Abs(avant - arriere));

            // The droplet radius is 0.42 h until t = 0.45 and shrinks smoothly to zero by t =
            // 0.78, e.g. 16.8 for h = 40.
            float rayonGoutte = h * RayonDeGoutte * (1f - Lisse(AbsorptionDebut, AbsorptionFin, t));
            float congeGoutte = h * CongeDeGoutte;

            // This is the rear edge as it was 0.20 earlier; Ressort clamps its input, so for t <
            // 0.20 it stays at the starting rear edge.
            Bords(t - RetardDeGoutte, xa, wa, xb, wb, s, distance, etirementMax,
                  out _, out float arriereRetard);

            // How far the droplet centre sits behind the current rear edge: the lag minus one
            // radius, clamped between one radius inside the pill and one radius plus 1.6 fillets
            // behind it. With h = 40 the range is [-16.8, 33.44].
            float ecarement = Mathf.Clamp(s * (arriere - arriereRetard) - rayonGoutte,
                                          -rayonGoutte,
                                          rayonGoutte + AttacheDeGoutte * congeGoutte);

            float centreGoutte = arriere - s * ecarement;
            // The fillet grows as the droplet pulls out (ecarement from -r/2 to r/2) and fades out
            // between t = 0.60 and 0.78.
            float congeCourant = congeGoutte * Lisse(-0.5f * rayonGoutte, 0.5f * rayonGoutte, ecarement) *
                                 (1f - Lisse(CongeFinDebut, AbsorptionFin, t));

            // Tiny droplets or fillets produce no shape, leaving a plain pill.
            if (rayonGoutte > 1.5f && congeCourant > 0.05f)
            {
                pose.avecForme = true;
                pose.forme = new FormeFusionnee
                {
                    centre = new Vector2(centreGoutte - pose.centre, 0f),
                    taille = new Vector2(2f * rayonGoutte, 2f * rayonGoutte),
                    pilule = true,
                    conge = congeCourant,
                    operation = OperationDeFusion.Union,
                };
            }
            return pose;
        }

        public static Pose Naissance(float t, float xb, float wb, float h)
        {
            t = Mathf.Clamp01(t);
            var pose = new Pose { centre = xb, largeur = wb, visible = true };
            if (t >= 1f) return pose;

            // The radius eases out from 0.18 h to the covering radius, so the reveal is fast at
            // first and settles as t nears 1.
            float rayon = Mathf.Lerp(h * NaissanceRayonDepart, RayonQuiCouvre(wb, h), EaseOutCubic(t));
            pose.avecForme = true;
            pose.forme = DisqueDIntersection(rayon, h);
            return pose;
        }

        public static Pose Disparition(float t, float xa, float wa, float h)
        {
            t = Mathf.Clamp01(t);
            var pose = new Pose { centre = xa, largeur = wa, visible = t < 1f };

            // The radius falls from the covering radius to zero, slowly at first. Below 1 the pose
            // is hidden, which always happens at t = 1 because the radius is then 0.
            float rayon = Mathf.Lerp(RayonQuiCouvre(wa, h), 0f, EaseInQuad(t));
            if (rayon < 1f)
            {
                pose.visible = false;
                return pose;
            }

            pose.avecForme = true;
            pose.forme = DisqueDIntersection(rayon, h);
            return pose;
        }

        private static void Bords(float t, float xa, float wa, float xb, float wb,
                                  float s, float distance, float etirementMax,
                                  out float avant, out float arriere)
        {
            // The front edge reaches its target at t = 0.66, while the rear edge starts at t =
            // 0.06 and arrives at 0.92, so the pill lengthens mid-move and contracts at the end.
            float pa = Ressort(t / FinDuBordAvant);
            float pb = Ressort((t - RetardDuBordArriere) / (FinDuBordArriere - RetardDuBordArriere));

            avant = Mathf.LerpUnclamped(xa + s * wa * 0.5f, xb + s * wb * 0.5f, pa);
            float milieu = Mathf.Lerp(wa, wb, 0.5f * (pa + pb));
            // The stretch is the gap between the two progresses times the distance, passed through
            // tanh so it approaches but never exceeds etirementMax; a zero cap means no stretch.
            float etirement = distance * (pa - pb);
            etirement = etirementMax > 0f ? etirementMax * (float)Math.Tanh(etirement / etirementMax) : 0f;
            // The rear edge sits one interpolated width plus the stretch behind the front, against
            // the direction of travel.
            arriere = avant - s * (milieu + etirement);
        }

        /// <summary>
        /// Half the larger of width and height plus two birth fillets, e.g. w 120 and h 40 give 60
        /// + 9.6 = 69.6, reaching past the pill's farthest point from its centre.
        /// </summary>
        public static float RayonQuiCouvre(float w, float h)
        {
            return 0.5f * Mathf.Max(w, h) + 2f * h * CongeDeNaissance;
        }

        private static FormeFusionnee DisqueDIntersection(float rayon, float h)
        {
            return new FormeFusionnee
            {
                centre = Vector2.zero,
                taille = new Vector2(2f * rayon, 2f * rayon),
                pilule = true,
                conge = h * CongeDeNaissance,
                operation = OperationDeFusion.Intersection,
            };
        }

        public static float EaseOutCubic(float x)
        {
            x = Mathf.Clamp01(x);
            float inverse = 1f - x;
            return 1f - inverse * inverse * inverse;
        }

        public static float EaseInQuad(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x;
        }

        /// <summary>
        /// A critically damped spring curve 1 - (1 + a)e^-a with a = 6x, divided by its value at x
        /// = 1 so the output runs exactly from 0 to 1; e.g. x = 0.5 gives about 0.815.
        /// </summary>
        public static float Ressort(float x)
        {
            x = Mathf.Clamp01(x);
            float a = RaideurDuRessort * x;
            float brut = 1f - (1f + a) * Mathf.Exp(-a);
            float normalisation = 1f - 7f * Mathf.Exp(-RaideurDuRessort);
            return brut / normalisation;
        }

        /// <summary>
        /// Smoothstep of x between a and b; the span is floored at 0.0001 so equal bounds don't
        /// divide by zero.
        /// </summary>
        private static float Lisse(float a, float b, float x)
        {
            float u = Mathf.Clamp01((x - a) / Mathf.Max(b - a, 0.0001f));
            return u * u * (3f - 2f * u);
        }
    }
}
