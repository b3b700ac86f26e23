/*
 * Finds a place for a fixed-size box inside a safe rectangle, in pixels, keeping a margin from the
 * rectangle's edges and from every obstacle; larger y is treated as the top. TryPlacer rejects
 * non-finite or non-positive input, then tries four placements in order: along the top, down the
 * left side, down the right side and along the bottom. It stops at the first that finds a free
 * spot. TryPlacerEnHautAuCentre tries the top-centre position first and falls back to TryPlacer.
 * Overlap is tested by Libre, with each obstacle grown by the margin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2PlacementConseilCombat
    {
        public static bool TryPlacer(Rect zoneSurePixels, Vector2 taillePixels, float margePixels,
                                     List<Rect> obstaclesPixels, out Rect boitePixels)
        {
            boitePixels = default;
            // Any NaN or infinite value, a zero-size box or a negative margin makes placement fail
            // rather than produce a box.
            if (!Valide(zoneSurePixels) || !Fini(taillePixels.x) || !Fini(taillePixels.y)
                || taillePixels.x <= 0f || taillePixels.y <= 0f || !Fini(margePixels) || margePixels < 0f)
                return false;

            // The range of valid box origins once margins are applied; an empty range means the
            // box cannot fit. Example: zone x 0..800, width 200 and margin 10 give origins
            // 10..590.
            float gauche = zoneSurePixels.xMin + margePixels;
            float droite = zoneSurePixels.xMax - margePixels - taillePixels.x;
            float bas = zoneSurePixels.yMin + margePixels;
            float haut = zoneSurePixels.yMax - margePixels - taillePixels.y;
            if (gauche > droite || bas > haut) return false;
            int nombreDObstacles = obstaclesPixels != null ? obstaclesPixels.Count : 0;
            // A single non-finite obstacle aborts the whole search.
            for (int i = 0; i < nombreDObstacles; i++)
                if (!Fini(obstaclesPixels[i].xMin) || !Fini(obstaclesPixels[i].yMin)
                    || !Fini(obstaclesPixels[i].xMax) || !Fini(obstaclesPixels[i].yMax))
                    return false;

            // Each attempt resets the out box, so when all four fail it is left at default.
            return EssayerHorizontal(gauche, droite, haut, taillePixels, margePixels, obstaclesPixels, out boitePixels)
                || EssayerVertical(gauche, bas, haut, taillePixels, margePixels, obstaclesPixels, out boitePixels)
                || EssayerVertical(droite, bas, haut, taillePixels, margePixels, obstaclesPixels, out boitePixels)
                || EssayerHorizontal(gauche, droite, bas, taillePixels, margePixels, obstaclesPixels, out boitePixels);
        }

        public static bool TryPlacerEnHautAuCentre(Rect zoneSurePixels, Vector2 taillePixels,
                                         float margeHautPixels, float margePixels,
                                         List<Rect> obstaclesPixels, out Rect boitePixels)
        {
            boitePixels = default;
            if (!Valide(zoneSurePixels) || !Fini(taillePixels.x) || !Fini(taillePixels.y)
                || taillePixels.x <= 0f || taillePixels.y <= 0f
                || !Fini(margePixels) || margePixels < 0f || !Fini(margeHautPixels) || margeHautPixels < 0f)
                return false;

            int nombreDObstacles = obstaclesPixels != null ? obstaclesPixels.Count : 0;
            for (int i = 0; i < nombreDObstacles; i++)
                if (!Fini(obstaclesPixels[i].xMin) || !Fini(obstaclesPixels[i].yMin)
                    || !Fini(obstaclesPixels[i].xMax) || !Fini(obstaclesPixels[i].yMax))
                    return false;

            // The box is centred horizontally, with its top margeHautPixels under the zone top;
            // e.g. a zone of 0..1000 by 0..600, a box of 300 by 80 and a top margin of 24 give
            // origin (350, 496).
            Rect emplacement = new Rect(zoneSurePixels.center.x - taillePixels.x * 0.5f,
                                        zoneSurePixels.yMax - margeHautPixels - taillePixels.y,
                                        taillePixels.x, taillePixels.y);
            // Only the side margins are enforced here; the bottom only has to stay within the
            // zone.
            if (emplacement.xMin >= zoneSurePixels.xMin + margePixels
                && emplacement.xMax <= zoneSurePixels.xMax - margePixels
                && emplacement.yMin >= zoneSurePixels.yMin
                && Libre(emplacement, margePixels, obstaclesPixels))
            {
                boitePixels = emplacement;
                return true;
            }
            // Falls back to the general search, which validates its inputs again.
            return TryPlacer(zoneSurePixels, taillePixels, margePixels, obstaclesPixels, out boitePixels);
        }

        /// <summary>
        /// Candidate x positions are the left limit and the point one margin right of each
        /// obstacle. The smallest free one in range wins, keeping the box as far left as possible.
        /// Example: with the limit 10 blocked, an obstacle with xMax 100 and margin 8 yields 108.
        /// </summary>
        private static bool EssayerHorizontal(float gauche, float droite, float y, Vector2 taille,
                                              float marge, List<Rect> obstacles, out Rect boite)
        {
            boite = default;
            bool trouve = false;
            float meilleurX = float.PositiveInfinity;
            int nombreDObstacles = obstacles != null ? obstacles.Count : 0;
            // Index -1 stands for the limit itself, tried before the obstacle-derived candidates.
            for (int index = -1; index < nombreDObstacles; index++)
            {
                float x = index < 0 ? gauche : obstacles[index].xMax + marge;
                // Candidates not left of the current best are skipped before the costlier overlap
                // check.
                if (x < gauche || x > droite || x >= meilleurX) continue;
                Rect candidat = new Rect(x, y, taille.x, taille.y);
                if (!Libre(candidat, marge, obstacles)) continue;
                boite = candidat;
                meilleurX = x;
                trouve = true;
            }
            return trouve;
        }

        /// <summary>
        /// Mirrors EssayerHorizontal on the y axis: candidates are the top limit and the spots just
        /// below each obstacle, and the highest free one in range wins.
        /// </summary>
        private static bool EssayerVertical(float x, float bas, float haut, Vector2 taille,
                                            float marge, List<Rect> obstacles, out Rect boite)
        {
            boite = default;
            bool trouve = false;
            float meilleurY = float.NegativeInfinity;
            int nombreDObstacles = obstacles != null ? obstacles.Count : 0;
            for (int index = -1; index < nombreDObstacles; index++)
            {
                // Puts the box's top one margin under the obstacle's bottom.
                float y = index < 0 ? haut : obstacles[index].yMin - marge - taille.y;
                if (y < bas || y > haut || y <= meilleurY) continue;
                Rect candidat = new Rect(x, y, taille.x, taille.y);
                if (!Libre(candidat, marge, obstacles)) continue;
                boite = candidat;
                meilleurY = y;
                trouve = true;
            }
            return trouve;
        }

        /// <summary>
        /// Obstacles with no area are ignored, and the strict comparisons let the box sit exactly
        /// one margin away from an obstacle.
        /// </summary>
        private static bool Libre(Rect candidat, float marge, List<Rect> obstacles)
        {
            if (obstacles == null) return true;
            for (int i = 0; i < obstacles.Count; i++)
            {
                Rect obstacle = obstacles[i];
                if (obstacle.width <= 0f || obstacle.height <= 0f) continue;
                if (candidat.xMin < obstacle.xMax + marge && candidat.xMax > obstacle.xMin - marge
                    && candidat.yMin < obstacle.yMax + marge && candidat.yMax > obstacle.yMin - marge)
                    return false;
            }
            return true;
        }

        private static bool Valide(Rect rect)
        {
            return rect.width > 0f && rect.height > 0f && Fini(rect.xMin) && Fini(rect.yMin)
                   && Fini(rect.xMax) && Fini(rect.yMax);
        }

        private static bool Fini(float valeur)
        {
            return !float.IsNaN(valeur) && !float.IsInfinity(valeur);
        }
    }
}
