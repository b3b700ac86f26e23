/*
 * Places one rounded shape on a frame's child surface named by NomDuVerre, straddling the frame's
 * top edge. The RectTransform overload finds that child and passes the frame height to the second
 * overload, which sets the surface radius and writes shape slot 0.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pose le verre sur la face externe du tableau.
    /// </summary>
    public static class UI2EpauleDuTableau
    {
        public const string NomDuVerre = "VerreEpaule";

        public static void Reposer(RectTransform cadre)
        {
            if (cadre == null)
            {
                return;
            }
            Transform verre = cadre.Find(NomDuVerre);
            if (verre == null)
            {
                return;
            }
            Reposer(verre.GetComponent<UI2Surface>(), cadre.rect.height);
        }

        public static void Reposer(UI2Surface surface, float hauteurDuCadre)
        {
            if (surface == null || hauteurDuCadre <= 0f)
            {
                return;
            }
            surface.rayonElement = 76f;
            // Example: a frame 200 high gives sommet (200+10)*0.5 = 105, haut 191 and bas 25, so
            // the shape is centred at y 108. Its height is always 166 (86+80) for any positive
            // frame height, so only its position follows the frame.
            float sommet = (hauteurDuCadre + 10f) * 0.5f;
            float haut = sommet + 86f;
            float bas = sommet - 80f;
            surface.PoserLaForme(0, new FormeFusionnee
            {
                centre = new Vector2(0f, (haut + bas) * 0.5f),
                taille = new Vector2(912f, Mathf.Max(1f, haut - bas)),
                rayon = 31f,
                conge = 22f,
                operation = OperationDeFusion.Union
            });
        }
    }
}
