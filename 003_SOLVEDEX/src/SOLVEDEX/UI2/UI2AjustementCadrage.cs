using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Referentiel de pose : une echelle et un decalage, purs, sans MonoBehaviour.</summary>
    public struct UI2AjustementCadrage
    {
        /// <summary>
        /// Scale applied to nominal coordinates; a point p is posed at facteur * p + decalage.
        /// </summary>
        public float facteur;
        public Vector2 decalage;

        /// <summary>
        /// Identity pose, returned by every method whose inputs leave nothing to frame.
        /// </summary>
        public static UI2AjustementCadrage PlanLarge => new UI2AjustementCadrage { facteur = 1f, decalage = Vector2.zero };

        /// <summary>
        /// Tolerant comparison, so a pose interpolated back to identity still counts as the wide
        /// shot.
        /// </summary>
        public bool EstLePlanLarge => Mathf.Abs(facteur - 1f) < 0.0001f && decalage.sqrMagnitude < 0.0001f;

        public static UI2AjustementCadrage Calculer(Vector2 centreNominal, float rayonNominal, Rect fenetre, float marge, float echelleMax)
        {
            // This overload never shrinks below nominal size, because the minimum scale is 1.
            return Calculer(centreNominal, rayonNominal, fenetre, marge, 1f, echelleMax);
        }

        public static UI2AjustementCadrage Calculer(Vector2 centreNominal, float rayonNominal, Rect fenetre, float marge, float echelleMin, float echelleMax)
        {
            // Degenerate radius or a window of one unit or less yields the identity rather than a
            // division by zero or a collapsed scale.
            if (rayonNominal <= 0.0001f || fenetre.width <= 1f || fenetre.height <= 1f) return PlanLarge;
            float lo = Mathf.Clamp(echelleMin, 0.01f, 1f);
            // The circle's diameter, widened by the margin (never below 1), must fit the shorter
            // window side; e.g. a 800x600 window, radius 100 and margin 1.5 give 600 / 300 = 2.
            float facteur = Mathf.Min(fenetre.width, fenetre.height) / (2f * rayonNominal * Mathf.Max(1f, marge));
            // The lower bound stays within [0.01, 1] and the upper bound is at least 1, so scale 1
            // is always reachable.
            facteur = Mathf.Clamp(facteur, lo, Mathf.Max(1f, echelleMax));
            // Offset chosen so the nominal centre lands exactly on the window centre.
            return new UI2AjustementCadrage { facteur = facteur, decalage = fenetre.center - facteur * centreNominal };
        }

        /// <summary>
        /// Le rectangle que les cartes laissent visible : on abaisse le haut sous les cartes du haut qui
        /// chevauchent la zone, on remonte le bas au-dessus de celles du bas, et on recule le bord droit
        /// devant celles de droite. Rend faux s'il ne demeure rien d'utile.
        /// </summary>
        public static bool ZoneLibre(Rect ecran, IList<Rect> haut, IList<Rect> droite, IList<Rect> bas,
            float retraitGauche, float jourHaut, float jourDroite, float jourBas, out Rect libre)
        {
            float gauche = ecran.xMin + Mathf.Max(0f, retraitGauche);
            // The left inset is also taken off the right edge, keeping the free area symmetric
            // before the right cards cut in.
            float droiteX = ecran.xMax - Mathf.Max(0f, retraitGauche);
            if (droite != null)
            {
                for (int i = 0; i < droite.Count; i++)
                {
                    // Empty or inverted card rects are ignored in every loop here.
                    if (droite[i].width <= 0f || droite[i].height <= 0f) continue;
                    droiteX = Mathf.Min(droiteX, droite[i].xMin - jourDroite);
                }
            }
            // Right cards are resolved first because the top and bottom loops only count cards
            // that overlap the final horizontal span.
            float haute = ecran.yMax - jourHaut;
            if (haut != null)
            {
                for (int i = 0; i < haut.Count; i++)
                {
                    Rect r = haut[i];
                    if (r.width <= 0f || r.height <= 0f || r.xMax <= gauche || r.xMin >= droiteX) continue;
                    haute = Mathf.Min(haute, r.yMin - jourHaut);
                }
            }
            float basse = ecran.yMin + jourBas;
            if (bas != null)
            {
                for (int i = 0; i < bas.Count; i++)
                {
                    Rect r = bas[i];
                    if (r.width <= 0f || r.height <= 0f || r.xMax <= gauche || r.xMin >= droiteX) continue;
                    basse = Mathf.Max(basse, r.yMax + jourBas);
                }
            }
            // Max keeps the rect from inverting; an empty result then fails the size test below.
            libre = Rect.MinMaxRect(gauche, basse, Mathf.Max(gauche, droiteX), Mathf.Max(basse, haute));
            return libre.width > 1f && libre.height > 1f;
        }

        /// <summary>
        /// L'echelle qui met la zone nominale tout entiere dans la fenetre, cadree sur son milieu.
        /// </summary>
        public static UI2AjustementCadrage CalculerPourUnRectangle(Rect zoneNominale, Rect fenetre, float marge, float echelleMin, float echelleMax)
        {
            if (zoneNominale.width <= 0.0001f || zoneNominale.height <= 0.0001f || fenetre.width <= 1f || fenetre.height <= 1f)
                return PlanLarge;
            float mg = Mathf.Max(1f, marge);
            // The tighter axis wins, so the whole nominal rect fits with its margin.
            float facteur = Mathf.Min(fenetre.width / (zoneNominale.width * mg), fenetre.height / (zoneNominale.height * mg));
            facteur = Mathf.Clamp(facteur, Mathf.Clamp(echelleMin, 0.01f, 1f), Mathf.Max(1f, echelleMax));
            return new UI2AjustementCadrage { facteur = facteur, decalage = fenetre.center - facteur * zoneNominale.center };
        }

        /// <summary>
        /// L'echelle et la pose qui posent la racine sur <paramref name="sol"/> : la zone courante reste sous
        /// les bornes du haut, la zone nominale sous le haut de la zone libre et entre ses deux cotes. Le
        /// facteur ne depasse pas l'echelle maximale rapportee a l'echelle nominale et ne descend pas sous
        /// <paramref name="facteurMin"/>.
        /// </summary>
        public static UI2AjustementCadrage CalculerEnPied(Vector2 racineNominale, float echelleNominale,
            Rect zoneNominale, Rect zoneCouranteNominale, Vector2 sol, Rect libre,
            IList<Rect> bornesDuHaut, float jourSousUneBorne, float jourSousLeHaut,
            float echelleMax, float facteurMin)
        {
            if (echelleNominale <= 0.0001f || zoneNominale.height <= 0.0001f) return PlanLarge;
            // Extents measured from the root; each bounds the scale so that extent, scaled, stays
            // within its limit around the ground point.
            float haut = zoneNominale.yMax - racineNominale.y;
            float haut2 = zoneCouranteNominale.yMax - racineNominale.y;
            float gauche = racineNominale.x - zoneNominale.xMin;
            float droite = zoneNominale.xMax - racineNominale.x;
            // A non-positive maximum means no upper bound from it; the constraints below then set
            // the scale.
            float facteur = echelleMax > 0f ? echelleMax / echelleNominale : float.MaxValue;
            float borneBasse = float.MaxValue;
            if (bornesDuHaut != null)
                for (int i = 0; i < bornesDuHaut.Count; i++)
                {
                    Rect r = bornesDuHaut[i];
                    if (r.width <= 0f || r.height <= 0f) continue;
                    borneBasse = Mathf.Min(borneBasse, r.yMin - jourSousUneBorne);
                }
            // Uses the current area, not the nominal one, against the lowest top-card bottom; e.g.
            // bound at 500, ground at 100, extent 200 give at most 2.
            if (haut2 > 0.0001f && borneBasse < float.MaxValue) facteur = Mathf.Min(facteur, (borneBasse - sol.y) / haut2);
            if (haut > 0.0001f) facteur = Mathf.Min(facteur, (libre.yMax - jourSousLeHaut - sol.y) / haut);
            if (gauche > 0.0001f) facteur = Mathf.Min(facteur, (sol.x - libre.xMin) / gauche);
            if (droite > 0.0001f) facteur = Mathf.Min(facteur, (libre.xMax - sol.x) / droite);
            // The minimum wins over every fit constraint, so the figure may overflow when space is
            // too tight.
            facteur = Mathf.Max(facteur, Mathf.Max(0.01f, facteurMin));
            return new UI2AjustementCadrage { facteur = facteur, decalage = sol - facteur * racineNominale };
        }

        /// <summary>
        /// L'echelle qui porte les pieds a une largeur voulue, posee de telle sorte que le milieu de leur
        /// rectangle soit a l'aplomb de <paramref name="sol"/> et leur racine a sa hauteur. Bornee aussi
        /// bien vers le haut que vers le bas.
        /// </summary>
        public static UI2AjustementCadrage CalculerPourLesPieds(Vector2 racineNominale, Rect zoneNominale,
            Vector2 sol, float largeurVoulue, float facteurMin, float facteurMax)
        {
            if (zoneNominale.width <= 0.0001f) return PlanLarge;
            float facteur = Mathf.Clamp(largeurVoulue / zoneNominale.width,
                Mathf.Max(0.01f, facteurMin), Mathf.Max(facteurMin, facteurMax));
            Vector2 decalage = new Vector2(sol.x - facteur * zoneNominale.center.x,
                                           sol.y - facteur * racineNominale.y);
            return new UI2AjustementCadrage { facteur = facteur, decalage = decalage };
        }

        /// <summary>
        /// La coordonnee de l'axe des pieds, au milieu de ce qui reste de la zone libre a droite des bornes
        /// du haut situees sur sa moitie gauche. Sans borne rencontree, ou sans place a leur droite, on garde
        /// celle que l'on avait.
        /// </summary>
        public static float AxeDesPieds(Rect libre, IList<Rect> bornesDuHaut, float axeEnPied, float jour)
        {
            float bord = float.NegativeInfinity;
            if (bornesDuHaut != null)
                for (int i = 0; i < bornesDuHaut.Count; i++)
                {
                    Rect r = bornesDuHaut[i];
                    // Only cards whose centre lies on the left half of the free area push the
                    // axis.
                    if (r.width <= 0f || r.height <= 0f || r.center.x >= libre.center.x) continue;
                    bord = Mathf.Max(bord, r.xMax);
                }
            if (float.IsNegativeInfinity(bord)) return axeEnPied;
            float axe = Mathf.Max(libre.xMin, bord + jour);
            // Axis sits midway between the cleared edge and the right edge; if nothing is left,
            // the old axis stays.
            return axe < libre.xMax ? (axe + libre.xMax) * 0.5f : axeEnPied;
        }

        /// <summary>
        /// Le point d'ancrage des pieds, remonte avec le zoom jusqu'a l'echelle maximale du plateau.
        /// </summary>
        public static Vector2 SolDesPieds(Vector2 sol, float zoom, float plateauEchelleMax, float relevePourUn)
        {
            // Past the board's maximum scale the ground no longer rises; e.g. zoom 1.5, cap 1.2
            // and 50 per unit lift it by 10.
            float monte = Mathf.Min(zoom, plateauEchelleMax);
            return new Vector2(sol.x, sol.y + relevePourUn * (monte - 1f));
        }

        /// <summary>
        /// Le plus grand zoom, borne par le zoom maximal, pour lequel le haut du visage reste sous le haut de
        /// l'ecran moins la marge. S'il tombe sous le zoom minimal, celui qui amene le bas de la tete au haut
        /// de l'ecran plus la marge. Le sol dependant lui-meme du zoom, on le calcule en un petit point fixe.
        /// </summary>
        public static float ZoomDesPieds(Vector2 racineNominale, Rect visageNominal, Rect teteNominale, Vector2 sol,
            float hautDeLEcran, float marge, float facteurEnPied, float zoomMin, float zoomMax,
            float plateauEchelleMax, float relevePourUn)
        {
            // Ceiling is never below the minimum zoom, so the final Clamp range is valid.
            float plafond = Mathf.Max(zoomMin, zoomMax);
            float resteAuDessus = visageNominal.yMax - racineNominale.y;
            float resteAuDessousDeLaTete = teteNominale.yMin - racineNominale.y;
            if (resteAuDessus <= 0.0001f || facteurEnPied <= 0.0001f) return zoomMin;
            float zoom = plafond;
            // Three passes, since the ground rises with the zoom and the fit depends on the
            // ground; convergence is not checked.
            for (int passe = 0; passe < 3; passe++)
            {
                Vector2 solDuZoom = SolDesPieds(sol, zoom, plateauEchelleMax, relevePourUn);
                // Largest zoom keeping the face top at the screen top minus the margin.
                zoom = Mathf.Min(plafond, (hautDeLEcran - marge - solDuZoom.y) / (facteurEnPied * resteAuDessus));
            }
            if (zoom >= zoomMin) return zoom;
            // No head extent below the root: nothing to place at the screen top, so the minimum is
            // returned.
            if (resteAuDessousDeLaTete <= 0.0001f) return zoomMin;
            zoom = zoomMin;
            for (int passe = 0; passe < 3; passe++)
            {
                Vector2 solDuZoom = SolDesPieds(sol, zoom, plateauEchelleMax, relevePourUn);
                // Fallback places the head bottom at the screen top plus the margin, meaning the
                // face is mostly above the screen.
                zoom = Mathf.Clamp((hautDeLEcran + marge - solDuZoom.y) / (facteurEnPied * resteAuDessousDeLaTete),
                    zoomMin, plafond);
            }
            return zoom;
        }

        public static Rect VersLeNominal(UI2AjustementCadrage courant, Rect mesure)
        {
            // Floor guards against division by zero for a zero or negative factor.
            float f = Mathf.Max(0.0001f, courant.facteur);
            // Inverse of the pose: the rect's corner and size are brought back to nominal units.
            return new Rect((mesure.position - courant.decalage) / f, mesure.size / f);
        }

        public static void VersLeNominal(UI2AjustementCadrage courant, Vector2 centre, float rayon,
            out Vector2 centreNominal, out float rayonNominal)
        {
            float f = Mathf.Max(0.0001f, courant.facteur);
            centreNominal = (centre - courant.decalage) / f;
            rayonNominal = rayon / f;
        }

        public static UI2AjustementCadrage Entre(UI2AjustementCadrage a, UI2AjustementCadrage b, float t)
        {
            return new UI2AjustementCadrage
            {
                facteur = Mathf.LerpUnclamped(a.facteur, b.facteur, t),
                decalage = Vector2.LerpUnclamped(a.decalage, b.decalage, t)
            };
        }
    }
}
