/*
 * Sizes relief effects (highlight, lip, shadow, corner radius) as fractions of an element's height
 * with minimum floors, and reads from a material how far its enabled border ornaments reach
 * inward.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Relief
    {
        public const float RefletFraction = 0.075f;
        public const float RefletMin = 4f;
        public const float LevreFraction = 0.06f;
        public const float LevreMin = 4f;
        public const float LevreOnglet = 3f;
        public const float LevreFractionCta = 0.04f;
        public const float LevreFractionCtaNette = 0.05f;
        public const float LevreFractionRail = 0.022f;
        public const float RefletBasFraction = 0.08f;
        public const float OmbreDecalageFraction = 0.05f;
        public const float OmbreFlouFraction = 0.08f;
        public const float OmbreFlouFractionFlottante = 0.16f;
        public const float OmbreAlphaCarte = 0.14f;
        public const float OmbreAlphaPilule = 0.18f;
        public const float OmbreAlphaXL = 0.22f;
        public const float OmbreAlphaInterieure = 0.06f;
        public const float OmbreAlphaDisque = 0.12f;
        public const float OmbreAlphaCarteFocus = 0.1f;
        public const float LisereCarteFocus = 2.5f;
        public const float LisereDisqueAlpha = 0.6f;
        public const float RayonPetit = 16f;
        public const float RayonMoyen = 20f;
        public const float RayonGrand = 24f;
        public const float RayonPalierMoyen = 200f;
        public const float RayonPalierGrand = 320f;
        public const float RayonBorneFraction = 0.16f;
        public const float LueurFraction = 0.3f;
        public const float LueurAlpha = 0.12f;
        public const float PresseDescente = 2f;
        public const float OmbreInterneFraction = 0.1f;
        public const float OmbreInterneAlpha = 0.15f;
        public const float PresseLevre = 0.5f;
        public const float LisereSelection = 3f;
        public const float AlphaDesactive = 0.5f;

        /// <summary>
        /// Visual states for relief; nothing in these helpers reads it.
        /// </summary>
        public enum Etat
        {
            Normal = 0,
            Survol = 1,
            Presse = 2,
            Selectionne = 3,
            Desactive = 4
        }

        public static float Reflet(float h)
        {
            // The floor wins up to 53.3 units: h=40 gives max(4, 3)=4, h=100 gives 7.5.
            return Mathf.Max(RefletMin, RefletFraction * h);
        }

        public static float Levre(float h)
        {
            return Mathf.Max(LevreMin, LevreFraction * h);
        }

        public static float LevreDeRail(float h)
        {
            return LevreFractionRail * h;
        }

        public static float RefletBas(float h)
        {
            return RefletBasFraction * h;
        }

        /// <summary>
        /// Returns 0 unless the material has the _UI2_TRAVAILLE keyword. Otherwise it takes the
        /// widest reach among the borders in use: the first by its width if its colour alpha
        /// exceeds 0.001, the second and third by offset plus width when both alpha and width
        /// exceed 0.001.
        /// </summary>
        public static float RetraitDesOrnements(Material m)
        {
            if (m == null || !m.IsKeywordEnabled("_UI2_TRAVAILLE")) return 0f;

            float retrait = m.GetColor("_BordCouleur").a > 0.001f
                ? Mathf.Max(0f, m.GetFloat("_BordLargeur"))
                : 0f;
            if (m.GetColor("_Bord2Couleur").a > 0.001f && m.GetFloat("_Bord2Largeur") > 0.001f)
                retrait = Mathf.Max(retrait, m.GetFloat("_Bord2Retrait") + m.GetFloat("_Bord2Largeur"));
            if (m.GetColor("_Bord3Couleur").a > 0.001f && m.GetFloat("_Bord3Largeur") > 0.001f)
                retrait = Mathf.Max(retrait, m.GetFloat("_Bord3Retrait") + m.GetFloat("_Bord3Largeur"));
            return retrait;
        }

        /// <summary>
        /// Packs shadow x and y offset with blur in z; h=100 gives (0, -5, 8).
        /// </summary>
        public static Vector3 Ombre(float h)
        {
            return new Vector3(0f, -OmbreDecalageFraction * h, OmbreFlouFraction * h);
        }

        /// <summary>
        /// Picks 16, 20 or 24 by height steps above 200 and 320, then caps it at 16% of the smaller
        /// side: 300 by 60 gives min(16, 9.6) = 9.6.
        /// </summary>
        public static float RayonDe(float largeur, float hauteur)
        {
            float palier = hauteur > RayonPalierGrand ? RayonGrand
                : hauteur > RayonPalierMoyen ? RayonMoyen
                : RayonPetit;
            float borne = RayonBorneFraction * Mathf.Min(Mathf.Abs(largeur), Mathf.Abs(hauteur));
            return Mathf.Min(palier, borne);
        }
    }
}
