/*
 * Draws a fan of thin rays from the centre of its rect as a UI mesh tinted with the graphic's
 * colour, each ray fading to transparent at its sides and towards the rim. Every ray is a strip of
 * nine vertices over three rings joined by eight triangles.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UI2GerbeDeRayons : MaskableGraphic
    {
        public int rayons = 16;
        public float demiOuverture = 3.4f;
        public float anneauMilieu = 0.42f;
        public float alphaMilieu = 0.42f;
        public float anneauInterne = 0.10f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // The ray count is clamped to 1..64 and rays are evenly spaced, so 16 rays sit 22.5°
            // apart.
            var total = Mathf.Clamp(rayons, 1, 64);
            var cadre = GetPixelAdjustedRect();
            Vector2 centre = cadre.center;
            // The radius is half the shorter side, so a 200×100 rect gives 50; an empty rect draws
            // nothing.
            var rayon = Mathf.Min(cadre.width, cadre.height) * 0.5f;
            if (rayon <= 0f) return;

            var inferieur = Mathf.Clamp01(anneauInterne) * rayon;
            var milieu = Mathf.Clamp01(anneauMilieu) * rayon;
            var alphaDuMilieu = Mathf.Clamp01(alphaMilieu);
            var base0 = (Color32)color;
            var effacee = base0;
            effacee.a = 0;
            var demiAngle = demiOuverture * Mathf.Deg2Rad;

            for (var i = 0; i < total; i++)
            {
                var angle = i * Mathf.PI * 2f / total;
                var premier = vh.currentVertCount;

                for (var anneau = 0; anneau < 3; anneau++)
                {
                    var avecLeRayon = anneau == 0 ? inferieur : anneau == 1 ? milieu : rayon;
                    // Centre-line alpha is full on the inner ring, alphaMilieu on the middle ring
                    // (255×0.42 rounds to 107) and zero at the rim. Both side vertices of every
                    // ring are fully transparent.
                    var franchise = anneau == 1 ? alphaDuMilieu : anneau == 0 ? 1f : 0f;
                    var couleur = base0;
                    couleur.a = (byte)Mathf.RoundToInt(base0.a * franchise);
                    vh.AddVert(centre + Polaire(angle - demiAngle, avecLeRayon), effacee,
                        Vector4.zero);
                    vh.AddVert(centre + Polaire(angle, avecLeRayon), couleur, Vector4.zero);
                    vh.AddVert(centre + Polaire(angle + demiAngle, avecLeRayon), effacee,
                        Vector4.zero);
                }

                for (var bande = 0; bande < 2; bande++)
                {
                    // Band 0 joins the inner and middle rings and band 1 joins the middle and
                    // outer rings, with four triangles per band covering both halves of the wedge.
                    var haut = premier + bande * 3;
                    var bas = haut + 3;
                    vh.AddTriangle(haut, haut + 1, bas);
                    vh.AddTriangle(haut + 1, bas + 1, bas);
                    vh.AddTriangle(haut + 1, haut + 2, bas + 1);
                    vh.AddTriangle(haut + 2, bas + 2, bas + 1);
                }
            }
        }

        private static Vector2 Polaire(float angle, float rayon)
            => new Vector2(Mathf.Cos(angle) * rayon, Mathf.Sin(angle) * rayon);
    }
}
