using UnityEngine;
namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La géométrie de l'aperçu d'en jeu, comme une fonction pure.
    /// </summary>
    public static class UI2ApercuEnJeuMiseEnPage
    {
        /// <summary>
        /// Le rectangle que les coins renvoient, dans l'espace du repère.
        /// </summary>
        public static Rect RectDans(RectTransform piece, RectTransform repere)
        {
            if (piece == null || repere == null)
            {
                // A null argument gives an empty rect at the origin.
                return new Rect();
            }
            // All four corners are transformed and their bounds taken, so a rotated piece gives
            // the rect that encloses it.
            var coins = new Vector3[4];
            piece.GetWorldCorners(coins);
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 c = repere.InverseTransformPoint(coins[i]);
                xMin = Mathf.Min(xMin, c.x);
                yMin = Mathf.Min(yMin, c.y);
                xMax = Mathf.Max(xMax, c.x);
                yMax = Mathf.Max(yMax, c.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
        /// <summary>
        /// Vrai si la pièce existe et se voit.
        /// </summary>
        public static bool Allumee(Component piece)
        {
            return piece != null && piece.gameObject.activeInHierarchy;
        }
        /// <summary>
        /// La carte de l'objet, plaquée à droite de la zone.
        /// </summary>
        public static Rect CarteADroite(Rect zone, float haut, float bas, float largeur, float margeDroite, float partMax = 0.5f)
        {
            // The card is never wider than partMax of the zone; with the default 0.5 and a
            // 600-wide zone that is at most 300.
            float lu = Mathf.Min(largeur, zone.width * partMax);
            float log = UI2CarteDEffetEnJeu.HauteurPour(lu);
            float place = haut - bas;
            // When the card would be taller than the gap, it is shrunk to the gap and its width
            // recomputed to keep its proportions; a gap of zero or less leaves the size alone.
            if (place > 0f && log > place)
            {
                log = place;
                lu = UI2CarteDEffetEnJeu.LargeurPour(log);
            }
            float mi = (haut + bas) * 0.5f;
            // Right edge sits margeDroite inside the zone, centred vertically between haut and
            // bas.
            return new Rect(zone.xMax - margeDroite - lu, mi - log * 0.5f, lu, log);
        }
        /// <summary>
        /// Le décalage que prend la créature en s'installant.
        /// </summary>
        public static float DecalageDeLaCreature(Rect zone, Rect boite, Rect carte, float margeGauche)
        {
            // Moves the box centre to halfway between the left margin and the card's left edge.
            return (zone.xMin + margeGauche + carte.xMin) * 0.5f - boite.center.x;
        }
        /// <summary>
        /// Recule et décale le cadrage de la créature.
        /// </summary>
        public static void ReculerEtDecaler(UI2CreatureStage stage, float recul, float dx, float dy = 0f)
        {
            if (stage == null)
            {
                return;
            }
            // The scale stays in 0.05 to 1, so a preview can only zoom out.
            float echelle = Mathf.Clamp(recul, 0.05f, 1f);
            var decalage = new Vector2(dx, dy);
            if (echelle < 0.999f && stage.TryRacineNominale(out Vector2 racine, out float _))
            {
                // Adding the root scaled by (1 - scale) keeps the nominal root fixed on screen
                // while zooming out; near 1 this is skipped.
                decalage += racine * (1f - echelle);
            }
            stage.plafondSurLaCompositionFinale = true;
            stage.PoserLeCadrage(echelle, decalage);
            var socle = stage.GetComponentInChildren<UI2SoclePeint>(true);
            if (socle != null)
            {
                socle.echelle = echelle;
            }
        }
        /// <summary>
        /// Repose le cadrage de la créature.
        /// </summary>
        public static void RendreLeCadrage(UI2CreatureStage stage)
        {
            if (stage == null)
            {
                return;
            }
            stage.PoserLeCadrage(1f, Vector2.zero);
            var socle = stage.GetComponentInChildren<UI2SoclePeint>(true);
            if (socle != null)
            {
                socle.echelle = 1f;
            }
        }
        /// <summary>
        /// Vrai si les deux rectangles se mordent d'un jour.
        /// </summary>
        public static bool SeRecouvrent(Rect a, Rect b, float jour)
        {
            // A positive jour also counts rects closer than jour as overlapping; a negative one
            // requires them to overlap by more.
            return a.xMin < b.xMax + jour && b.xMin < a.xMax + jour && a.yMin < b.yMax + jour && b.yMin < a.yMax + jour;
        }
    }
}
