using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Cercle : centre et rayon, avec ses bords. Testé.</summary>
    public readonly struct CercleTactile
    {
        public readonly Vector2 Centre;
        public readonly float Rayon;
        public CercleTactile(Vector2 centre, float rayon) { Centre = centre; Rayon = rayon; }
        public float Gauche => Centre.x - Rayon;
        public float Droite => Centre.x + Rayon;
        public float Bas => Centre.y - Rayon;
        public float Haut => Centre.y + Rayon;
    }

    /// <summary>
    /// Géométrie d'affichage et du stick, pure et testée.
    /// </summary>
    public static class GeometrieTactile
    {
        /// <summary>Pixels par mm physique du gabarit dimensionné — constante de la mise en page (3,78 px/mm pour 960 px à 96 ppi).</summary>
        public static float PxParMmDuGabarit(float dpi, int largeur, int hauteur, Rect zoneSure)
        {
            float pxParMm = MiseEnPageTactile.PixelsParMm(dpi, largeur, hauteur);
            // Uses the safe-zone height when it is positive, otherwise the full screen height.
            float mmHauteurLogique = (zoneSure.height > 0f ? zoneSure.height : hauteur) / pxParMm;
            return pxParMm * MiseEnPageTactile.Echelle(mmHauteurLogique);
        }

        /// <summary>Coin = zone sûre : exemple rouge, la place au repos et sa zone d'effet
        /// partagent la même ancre (docs/interface-mobile-plan-V1.md).</summary>
        public static Vector2 Coin(Vector2 ancre, Rect zoneSure)
            => new Vector2(Mathf.Lerp(zoneSure.xMin, zoneSure.xMax, ancre.x),
                           Mathf.Lerp(zoneSure.yMin, zoneSure.yMax, ancre.y));

        /// <summary>Toucher d'une place (zone greffée) — AIRE PARTAGÉE par le stick, le lancer et
        /// les boutons ; les repères d'affichage (18, 16, 16, 15.2 mm) ont la leur.</summary>
        public static CercleTactile Bouton(EmplacementTactile e, Rect zoneSure, float pxParMmDuGabarit)
            => new CercleTactile(Coin(e.Ancre, zoneSure) + e.CentreMm * pxParMmDuGabarit,
                e.ToucherMm * 0.5f * pxParMmDuGabarit);

        /// <summary>Rond marqué (repère visuel) d'une place.</summary>
        public static CercleTactile Dessin(EmplacementTactile e, Rect zoneSure, float pxParMmDuGabarit)
            => new CercleTactile(Coin(e.Ancre, zoneSure) + e.CentreMm * pxParMmDuGabarit,
                e.DiametreMm * 0.5f * pxParMmDuGabarit);

        /// <summary>
        /// Emprise du bouton LAISSÉ AU MOTEUR : le rond du repère + ce que son contour de
        /// rendu déborde (épaisseur du trait + douceur de l'antialiasing). Sert au calage de
        /// la zone sensible de la couche greffée (MotorMobileLayer) — cette zone-là n'émet
        /// pas le bouton, l'aire du stick, EcranPhone : elle a sa propre défintion, dont ce
        /// calage fait partie. Les interfaces de règlage navigue entièrement à
        /// l'aire.
        /// </summary>
        public static CercleTactile Emprise(EmplacementTactile e, bool estLancer, Rect zoneSure, float pxParMmDuGabarit)
        {
            var rep = Dessin(e, zoneSure, pxParMmDuGabarit);
            // The overflow is in physical mm, converted to pixels with the same factor.
            return new CercleTactile(rep.Centre, rep.Rayon + DebordVisuelMm(estLancer) * pxParMmDuGabarit);
        }

        /// <summary>
        /// Débordement du bord visuel au-delà du rond du repère, épaisseur physique en mm.
        /// Dash/mêlée/pause : 2,5 mm.
        /// Lancer : halo (1,45) + radial (0,7) + demi-trait (1.7) = 3,85 mm, ou le glissé
        /// halo (1,45) − 0,325 + arc (0,65) + arc (2,2) = 3,975 ; le plus grand des deux.
        /// </summary>
        public static float DebordVisuelMm(bool estLancer)
        {
            if (!estLancer) return 2.5f;
            float verre = 1.45f, radial = 0.7f, trait = 1.7f;
            float discret = verre + radial + trait;       // verre + radial + demi-trait du repère
            float glisse  = verre - 0.325f + 0.65f + 2.2f;   // arc en montée et son arc
            // Both sums are constants, so this always returns 3.975.
            return Mathf.Max(discret, glisse);
        }

        /// <summary>Repos d'un disque greffé : locale à la zone sûre, axe central en miroir si besoin.</summary>
        public static CercleTactile StickAuRepos(Rect zoneSure, float pxParMmDuGabarit, bool miroir = false)
        {
            // Measured up from the bottom of the safe zone, and in from the left edge or, when
            // mirrored, the right edge.
            Vector2 reposMm = MiseEnPageTactile.StickReposMm * pxParMmDuGabarit;      // retrait du bord sûr
            return new CercleTactile(miroir
                    ? new Vector2(zoneSure.xMax - reposMm.x, zoneSure.yMin + reposMm.y)
                    : new Vector2(zoneSure.xMin + reposMm.x, zoneSure.yMin + reposMm.y), 7f * pxParMmDuGabarit);     // rayon de toucher 7 mm
        }

        /// <summary>Repos d'un disque greffé exprimé dans LA zone sensible (rect local, y-up) — la géométrie commune à la MAQ et au motor.</summary>
        public static Vector2 ReposDansLaZone(Rect rectLocalDeLaZone, bool miroir = false)
        {
            // Uses a fixed factor of 10 per mm, not the screen's pixel density.
            Vector2 r = MiseEnPageTactile.StickReposMm * 10f;
            return miroir
                ? new Vector2(rectLocalDeLaZone.xMax - r.x, rectLocalDeLaZone.yMin + r.y)
                : new Vector2(rectLocalDeLaZone.xMin + r.x, rectLocalDeLaZone.yMin + r.y);
        }

        /// <summary>Zone sensible du stick : la moitié de la zone sûre, côté droit si `miroir`.</summary>
        public static Rect ZoneDuStick(Rect zoneSure, bool miroir = false)
            => new Rect(miroir ? zoneSure.center.x : zoneSure.xMin, zoneSure.yMin,
                zoneSure.width * 0.5f, zoneSure.height);
    }
}
