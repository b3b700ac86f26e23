using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La couture des régions de focus en manette : chaque entrée d'une
    // région reçoit, pour chaque direction, le plus proche candidat parmi
    // les entrées de sa région dans le cône et celles des régions de sortie
    // déclarées pour cette direction.

    public static class UI2CoutureDesRegions
    {
        // Poids de l'écart latéral dans le coût d'un candidat.
        public const float PoidsDuBiais = 2.0f;

        private static readonly Vector2[] Sens =
        {
            Vector2.left, Vector2.right, Vector2.up, Vector2.down
        };

        /// <summary>
        /// Construit les navigations des entrées de toutes les régions de
        /// focus sous la racine donnée. Retourne le nombre d'entrées reliées.
        /// </summary>
        public static int Coudre(Transform racine)
        {
            if (racine == null) return 0;

            var regions = racine.GetComponentsInChildren<UI2RegionDeFocus>(false);
            var entreesParRegion = new Dictionary<UI2RegionDeFocus, List<Selectable>>();
            int construites;
            List<Selectable> candidats;
            for (int i = 0; i < regions.Length; i++)
                entreesParRegion[regions[i]] = EntreesVivantes(regions[i]);

            construites = 0;
            candidats = new List<Selectable>(16);
            for (int r = 0; r < regions.Length; r++)
            {
                var region = regions[r];
                // A region with no live entries has nothing to link; a region with no declared
                // exits still links its entries among themselves.
                if (entreesParRegion[region].Count == 0)
                    continue;

                var propres = entreesParRegion[region];
                for (int e = 0; e < propres.Count; e++)
                {
                    var entree = propres[e];
                    var depart = Centre(racine, entree);
                    // Indices follow Sens: 0 left, 1 right, 2 up, 3 down. These must match the
                    // numeric values of the exit direction enum.
                    var voisins = new Selectable[4];

                    for (int s = 0; s < 4; s++)
                    {
                        candidats.Clear();
                        AjouterDansLeCone(racine, depart, Sens[s],
                            region.angleMaxDansLaRegion, propres, candidats);

                        for (int k = 0; region.sorties != null && k < region.sorties.Length; k++)
                        {
                            var sortie = region.sorties[k];
                            // The exit direction is compared to the index in Sens by its integer
                            // value.
                            if ((int)sortie.direction != s) continue;
                            var cible = sortie.region;
                            if (cible == null || cible == region) continue;
                            List<Selectable> entreesDeLaCible;
                            if (!entreesParRegion.TryGetValue(cible, out entreesDeLaCible))
                                continue;

                            // Entering through the target's first live entry offers a single
                            // candidate; without one, all of the target's entries compete on
                            // geometry.
                            var vraieEntree = sortie.parLEntree
                                ? cible.PremiereEntreeVivante() : null;
                            if (vraieEntree != null) candidats.Add(vraieEntree);
                            else candidats.AddRange(entreesDeLaCible);
                        }

                        // Null when nothing lies ahead, which with explicit mode means navigation
                        // stops in that direction.
                        voisins[s] = LePlusProche(racine, entree, depart,
                            Sens[s], candidats);
                    }

                    // Navigation explicite, sans bouclage.
                    var nav = entree.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.wrapAround = false;
                    nav.selectOnLeft = voisins[0];
                    nav.selectOnRight = voisins[1];
                    nav.selectOnUp = voisins[2];
                    nav.selectOnDown = voisins[3];
                    entree.navigation = nav;
                    construites++;
                }
            }
            return construites;
        }

        private static void AjouterDansLeCone(Transform racine, Vector2 depart,
            Vector2 sens, float angleMax, List<Selectable> propres,
            List<Selectable> candidats)
        {
            // An angle of 0 or less disables the cone: all entries of the region are candidates,
            // and LePlusProche still drops those behind.
            if (angleMax <= 0f)
            {
                candidats.AddRange(propres);
                return;
            }

            // The angle is clamped to 89° because tan grows without bound near 90°; at 45°, the
            // slope is 1, so lateral distance may equal forward distance.
            var penteMax = Mathf.Tan(Mathf.Clamp(angleMax, 0f, 89f) * Mathf.Deg2Rad);
            var cote = new Vector2(-sens.y, sens.x);
            for (int i = 0; i < propres.Count; i++)
            {
                var vecteur = Centre(racine, propres[i]) - depart;
                var avance = Vector2.Dot(sens, vecteur);
                // Entries level with or behind the start are excluded, including the entry itself.
                if (avance <= 0f) continue;
                if (Mathf.Abs(Vector2.Dot(cote, vecteur)) <= avance * penteMax)
                    candidats.Add(propres[i]);
            }
        }

        public static List<Selectable> EntreesVivantes(UI2RegionDeFocus region)
        {
            var resultat = new List<Selectable>();
            if (region == null) return resultat;

            // includeInactive = false : les entrées inactives ne reçoivent
            // pas le focus.
            var tous = region.GetComponentsInChildren<Selectable>(false);
            for (int i = 0; i < tous.Length; i++)
            {
                var candidat = tous[i];
                if (candidat == null || !candidat.interactable) continue;
                if (!candidat.gameObject.activeInHierarchy) continue;
                if (candidat.navigation.mode == Navigation.Mode.None) continue;
                // Entries that belong to a nested region are left to that region.
                if (candidat.GetComponentInParent<UI2RegionDeFocus>() != region)
                    continue;
                resultat.Add(candidat);
            }
            return resultat;
        }

        /// <summary>
        /// Coût géométrique d'une candidate : son avance dans la direction,
        /// plus l'écart latéral pondéré par PoidsDuBiais. Une candidate qui
        /// n'avance pas d'au moins un demi-pixel est écartée ; à coût égal,
        /// la première de la liste l'emporte.
        /// </summary>
        public static Selectable LePlusProche(Transform racine, Selectable entree,
            Vector2 depart, Vector2 sens, List<Selectable> candidats)
        {
            Selectable meilleur = null;
            var coutMeilleur = float.MaxValue;
            var cote = new Vector2(-sens.y, sens.x);

            for (int i = 0; i < candidats.Count; i++)
            {
                var candidat = candidats[i];
                if (candidat == null || candidat == entree) continue;

                var vecteur = Centre(racine, candidat) - depart;
                var avance = Vector2.Dot(sens, vecteur);
                // Candidates less than half a unit ahead count as side by side and are skipped.
                if (avance <= 0.5f) continue;

                // With a weight of 2, a candidate 100 ahead and 10 off costs 120, and beats one 50
                // ahead and 40 off, which costs 130.
                var cout = avance + PoidsDuBiais * Mathf.Abs(Vector2.Dot(cote, vecteur));
                // Strict comparison: on a tie the earlier candidate wins, so list order matters.
                if (cout < coutMeilleur)
                {
                    coutMeilleur = cout;
                    meilleur = candidat;
                }
            }
            return meilleur;
        }

        /// <summary>
        /// Centre d'une entrée dans le repère de la racine : le centre local
        /// passe par le repère du monde, puis revient dans la racine.
        /// </summary>
        public static Vector2 Centre(Transform racine, Selectable entree)
        {
            var rect = entree.transform as RectTransform;
            // Without a RectTransform the pivot position stands in for the centre.
            var monde = (rect == null)
                ? entree.transform.position
                : rect.TransformPoint(rect.rect.center);
            // Working in the root's frame lets entries under different canvases or scales be
            // compared.
            var local = racine.InverseTransformPoint(monde);
            return new Vector2(local.x, local.y);
        }
    }
}
