using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2_GRAPHE_LISTE_MANETTE — le tissage du graphe de navigation d'une liste d'écran.
    /// </summary>
    /// <remarks>
    /// Chaque écran repliait sa géométrie à la main ; ce module coud les rangées, les
    /// lignes et les grilles en bords explicites, au même point d'écriture.
    /// </remarks>
    public static class UI2GrapheDeListe
    {
        /// <summary>Entête de journal du module.</summary>
        public const string Tag = "UI2_GRAPHE_LISTE";

        /// <summary>Deux bords à moins de cet écart (en unités du repère) sont la même ligne.</summary>
        public const float ToleranceDeRangee = 4f;

        /// <summary>
        /// Écrire les quatre bords d'une entrée, en mode Explicit — le seul point
        /// d'écriture complet du module. Un bord nul reste nul : rien n'est atteint
        /// dans cette direction.
        /// </summary>
        public static void Ecrire(
            Selectable cible, Selectable gauche, Selectable droite,
            Selectable haut, Selectable bas)
        {
            // A null target is ignored, so callers may pass entries that were never found.
            if (cible == null) { return; }

            Navigation voulue = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = gauche,
                selectOnRight = droite,
                selectOnUp = haut,
                selectOnDown = bas,
            };
            Poser(cible, voulue);
        }

        /// <summary>
        /// Poser la navigation puis la relire : si les bords relus ne sont pas ceux
        /// voulus, un détour par un autre mode force la réécriture avant de reposer
        /// la navigation voulue.
        /// </summary>
        private static void Poser(Selectable cible, Navigation voulue)
        {
            // Every write in this module goes through here, so each one is read back and checked.
            cible.navigation = voulue;
            Navigation obtenu = cible.navigation;
            if (obtenu.selectOnLeft == voulue.selectOnLeft
                && obtenu.selectOnRight == voulue.selectOnRight
                && obtenu.selectOnUp == voulue.selectOnUp
                && obtenu.selectOnDown == voulue.selectOnDown)
            {
                return;
            }
            // The detour differs from voulue only in mode: None, or Explicit when voulue is None.
            // The stored navigation is changed twice and ends on voulue.
            Navigation detour = voulue;
            detour.mode = voulue.mode == Navigation.Mode.None
                ? Navigation.Mode.Explicit : Navigation.Mode.None;
            cible.navigation = detour;
            cible.navigation = voulue;
        }

        /// <summary>Tout déclarer nul — les entrées retirées du panneau s'effacent ici.</summary>
        public static void Effacer(Selectable cible) => Ecrire(cible, null, null, null, null);

        /// <summary>Le bord bas de la source vers la cible.</summary>
        public static void RelierVersLeBas(Selectable source, Selectable cible) => Relier(source, cible, 'b');

        /// <summary>Le bord haut de la source vers la cible.</summary>
        public static void RelierVersLeHaut(Selectable source, Selectable cible) => Relier(source, cible, 'h');

        /// <summary>Le bord droit de la source vers la cible.</summary>
        public static void RelierVersLaDroite(Selectable source, Selectable cible) => Relier(source, cible, 'd');

        /// <summary>Le bord gauche de la source vers la cible.</summary>
        public static void RelierVersLaGauche(Selectable source, Selectable cible) => Relier(source, cible, 'g');

        private static void Relier(Selectable source, Selectable cible, char sens)
        {
            if (source == null) { return; }
            // Only one edge changes. The other three keep whatever the entry already held, and the
            // mode becomes Explicit even if it was Automatic.
            Navigation n = source.navigation;
            n.mode = Navigation.Mode.Explicit;
            switch (sens)
            {
                case 'b': n.selectOnDown = cible; break;
                case 'h': n.selectOnUp = cible; break;
                case 'd': n.selectOnRight = cible; break;
                // Any char other than 'b', 'h' or 'd' writes the left edge.
                default: n.selectOnLeft = cible; break;
            }
            Poser(source, n);
        }

        /// <summary>
        /// Une entrée où poser les bords : présente, active dans la hiérarchie ET
        /// activée.
        /// </summary>
        public static bool APlaceALEcran(Selectable entree)
        {
            // Interactable is not checked, so a visible, non-interactable entry still counts as on
            // screen.
            return entree != null && entree.gameObject.activeInHierarchy && entree.enabled;
        }

        /// <summary>
        /// One buffer is shared across calls to avoid allocating. It is cleared before and after
        /// each use, so no Selectable stays referenced between calls.
        /// </summary>
        private static readonly List<Selectable> tamponDeRangee = new List<Selectable>();

        /// <summary>
        /// Les actions d'une rangée, encore vues, rangées de gauche à droite : le x du
        /// bord gauche dans le repère de la rangée, puis, pour deux bords à moins de
        /// <see cref="ToleranceDeRangee"/>, la largeur décroissante.
        /// </summary>
        public static List<Selectable> ActionsDe(Component rangee)
        {
            var vues = new List<Selectable>();
            if (rangee == null) { return vues; }

            tamponDeRangee.Clear();
            // With includeInactive false, children of inactive objects are never collected.
            rangee.GetComponentsInChildren(false, tamponDeRangee);
            var repere = rangee.transform as RectTransform;
            for (int i = 0; i < tamponDeRangee.Count; i++)
            {
                if (!APlaceALEcran(tamponDeRangee[i])) { continue; }
                vues.Add(tamponDeRangee[i]);
            }
            tamponDeRangee.Clear();
            // When there are fewer than two entries, or the row has no RectTransform, hierarchy
            // order is kept unsorted.
            if (repere == null || vues.Count < 2) { return vues; }

            // Example: left edges at 10 and 12 lie within the 4-unit tolerance, so the wider entry
            // comes first. Edges at 10 and 20 are ordered by x. Bounds are recomputed on every
            // comparison.
            vues.Sort((a, b) =>
            {
                Bounds ba = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    repere, a.transform);
                Bounds bb = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    repere, b.transform);
                int parGauche = ba.min.x.CompareTo(bb.min.x);
                return Mathf.Abs(ba.min.x - bb.min.x) > ToleranceDeRangee
                    ? parGauche
                    : bb.size.x.CompareTo(ba.size.x);
            });
            return vues;
        }

        /// <summary>
        /// Le nombre de colonnes d'une grille lue sur ses cases — celles dont le bord
        /// haut tient à celui de la première : la première rangée. Sans parent, tout
        /// tient sur une ligne.
        /// </summary>
        public static int ColonnesDe(IList<Selectable> cellules)
        {
            // With no cells, the answer is one column, so callers never divide by zero.
            if (cellules == null || cellules.Count == 0) { return 1; }

            // Le repère est le parent de la première case qui en a un ; les cotes de
            // chaque case y sont lues par ses bords.
            RectTransform repere = null;
            for (int i = 0; i < cellules.Count && repere == null; i++)
            {
                if (cellules[i] != null && cellules[i].transform.parent != null)
                {
                    repere = cellules[i].transform.parent as RectTransform;
                }
            }
            // If no cell has a parent, there is no frame to measure in, and every cell counts as
            // one row.
            if (repere == null) { return cellules.Count; }

            // NaN marks that no non-null cell has been measured yet. Null cells are skipped, not
            // counted.
            float yRangee = float.NaN;
            int colonnes = 0;
            for (int i = 0; i < cellules.Count; i++)
            {
                if (cellules[i] == null) { continue; }
                Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    repere, cellules[i].transform);
                if (float.IsNaN(yRangee))
                {
                    yRangee = b.max.y;
                    colonnes = 1;
                    continue;
                }
                // Only the first row is counted. Cells must come in row order, because the first
                // top edge that differs ends the count.
                if (Mathf.Abs(b.max.y - yRangee) > ToleranceDeRangee) { break; }
                colonnes++;
            }
            // If every cell is null, the count falls back to the number of cells.
            return colonnes > 0 ? colonnes : cellules.Count;
        }

        /// <summary>
        /// Le nombre de colonnes d'une grille qui les arrange elle-même
        /// (`GridLayoutGroup`) : le nombre fixé, sinon celui que la largeur permet.
        /// La géométrie des cases n'est lue que s'il n'y a pas de grille utilisable.
        /// </summary>
        public static int ColonnesDuConteneur(RectTransform conteneur, IList<Selectable> cellules)
        {
            var grille = conteneur != null ? conteneur.GetComponent<GridLayoutGroup>() : null;
            if (grille != null)
            {
                if (grille.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                    && grille.constraintCount > 0)
                {
                    return grille.constraintCount;
                }
                // Example: width 500 with padding 10 and 10 leaves 480. A 100 cell plus 20 spacing
                // gives a step of 120. (480 + 20) / 120 floors to 4, since four cells need only
                // three gaps: 460 ≤ 480.
                float utile = conteneur.rect.width - grille.padding.left - grille.padding.right;
                float pas = grille.cellSize.x + grille.spacing.x;
                // A near-zero step or a rect with no usable width falls through to reading the
                // cells' geometry.
                if (pas > 0.01f && utile > 0f)
                {
                    return Mathf.Max(1, Mathf.FloorToInt((utile + grille.spacing.x) / pas));
                }
            }
            return ColonnesDe(cellules);
        }

        /// <summary>
        /// Coudre des RANGÉES en graphe de navigation :
        /// <c>amont [r1…rn] aval</c> ; les rangées tissées linéairement (→/←), bas et
        /// haut vers la même colonne de la rangée du dessous/dessus.
        /// <c>amont</c>/<c>aval</c> peuvent être nuls : la colonne tourne alors.
        /// </summary>
        public static int CoudreLesRangees(
            IList<Component> rangees, Selectable amont, Selectable aval)
        {
            var lignes = new List<List<Selectable>>();
            if (rangees != null)
            {
                for (int i = 0; i < rangees.Count; i++)
                {
                    List<Selectable> vues = ActionsDe(rangees[i]);
                    // Rows with no visible action are dropped, so they never produce an empty line
                    // in the graph.
                    if (vues.Count > 0) { lignes.Add(vues); }
                }
            }
            return CoudreLesLignes(lignes, amont, aval);
        }

        /// <summary>
        /// Coudre des LIGNES déjà extraites, sans bord gauche.
        /// </summary>
        public static int CoudreLesLignes(
            IList<List<Selectable>> lignes, Selectable amont, Selectable aval)
        {
            return CoudreLesLignes(lignes, amont, aval, null);
        }

        /// <summary>
        /// Coudre des LIGNES déjà extraites — une liste d'entrées qui n'est pas un
        /// arbre de composants.
        /// </summary>
        /// <param name="bordGauche">L'entrée vers laquelle part la gauche de chaque
        /// début de ligne.</param>
        public static int CoudreLesLignes(
            IList<List<Selectable>> lignes, Selectable amont, Selectable aval,
            Selectable bordGauche)
        {
            if (lignes == null || lignes.Count == 0)
            {
                // With nothing to sew, amont goes down to aval, or to itself when aval is null. A
                // null amont makes this do nothing.
                RelierVersLeBas(amont, aval != null ? aval : amont);
                return 0;
            }

            for (int l = 0; l < lignes.Count; l++)
            {
                List<Selectable> ligne = lignes[l];
                List<Selectable> dessus = l > 0 ? lignes[l - 1] : null;
                List<Selectable> dessous = l + 1 < lignes.Count ? lignes[l + 1] : null;

                for (int j = 0; j < ligne.Count; j++)
                {
                    // Only the first entry of a line gets bordGauche. The last entry's right edge
                    // stays null, so lines never wrap sideways.
                    Selectable gauche = j > 0 ? ligne[j - 1] : bordGauche;
                    Selectable droite = j + 1 < ligne.Count ? ligne[j + 1] : null;
                    // The top line goes up to amont. Without amont, it wraps to the last line.
                    // Colonne clamps j when that line is shorter.
                    Selectable haut = dessus != null
                        ? Colonne(dessus, j)
                        : (amont != null ? amont : Colonne(lignes[lignes.Count - 1], j));
                    // Likewise the bottom line goes down to aval, or wraps to the first line.
                    Selectable bas = dessous != null
                        ? Colonne(dessous, j)
                        : (aval != null ? aval : Colonne(lignes[0], j));
                    Ecrire(ligne[j], gauche, droite, haut, bas);
                }
            }

            // This runs after the loop, so it replaces the down edge written there if amont is
            // itself one of the entries.
            RelierVersLeBas(amont, lignes[0][0]);
            return lignes.Count;
        }

        /// <summary>
        /// Coudre tout un conteneur sans savoir en combien de colonnes il se range :
        /// le nombre de colonnes vient du conteneur — `GridLayoutGroup` ou géométrie
        /// des cases.
        /// </summary>
        public static int CoudreUneGrille(
            RectTransform conteneur, IList<Selectable> cellules,
            Selectable amont, Selectable aval)
        {
            return CoudreUneGrille(cellules, ColonnesDuConteneur(conteneur, cellules), amont, aval);
        }

        /// <summary>
        /// Coudre une grille en colonnes données ; un nombre non positif se lit sur
        /// la géométrie des cases.
        /// </summary>
        public static int CoudreUneGrille(
            IList<Selectable> cellules, int colonnes, Selectable amont, Selectable aval)
        {
            var vues = new List<Selectable>();
            if (cellules != null)
            {
                for (int i = 0; i < cellules.Count; i++)
                {
                    // Grid positions are counted over visible entries only, so hidden cells leave
                    // no gaps.
                    if (APlaceALEcran(cellules[i])) { vues.Add(cellules[i]); }
                }
            }
            if (vues.Count == 0)
            {
                RelierVersLeBas(amont, aval != null ? aval : amont);
                return 0;
            }

            int n = colonnes > 0 ? colonnes : ColonnesDe(vues);
            // The clamp keeps at least one column and never more than there are cells.
            n = Mathf.Clamp(n, 1, vues.Count);

            for (int i = 0; i < vues.Count; i++)
            {
                // Example with 7 cells and n = 3: cell 4 has col 1, its row starts at ahead = 3,
                // and the row ends before closeEnd = 6.
                int col = i % n;
                int ahead = i - col;
                int closeEnd = Mathf.Min(ahead + n, vues.Count);

                Selectable gauche = i > ahead ? vues[i - 1] : null;
                Selectable droite = i + 1 < closeEnd ? vues[i + 1] : null;
                // Wrapping up from the top row lands on the same column of the last row, clamped
                // to the last cell. With 7 cells and n = 3, column 1 gives 6/3*3 + 1 = 7, clamped
                // to 6.
                Selectable haut = i - n >= 0
                    ? vues[i - n]
                    : (amont != null ? amont : vues[Mathf.Min((vues.Count - 1) / n * n + col, vues.Count - 1)]);
                // A cell above a short last row goes down to the last cell. With 7 cells and n =
                // 3, cell 4 goes to 6. Only the true last row goes to aval, or wraps to its column
                // in the first row.
                Selectable bas = i + n < vues.Count
                    ? vues[i + n]
                    : (ahead + n < vues.Count ? vues[vues.Count - 1] : (aval != null ? aval : vues[col]));
                Ecrire(vues[i], gauche, droite, haut, bas);
            }

            // amont's down edge is written last and points at the first visible cell.
            RelierVersLeBas(amont, vues[0]);
            return vues.Count;
        }

        /// <summary>
        /// L'inventaire d'une racine par briques : les ancres n'y entrent pas. Une
        /// entrée hors brique fait sa propre rangée ; les actions d'une brique en font
        /// une, dans l'ordre des briques.
        /// </summary>
        public static List<List<Selectable>> RangeesParBrique<T>(
            Component racine, ICollection<Selectable> ancres) where T : Component
        {
            var rangees = new List<List<Selectable>>();
            if (racine == null) { return rangees; }
            var vus = new List<Component>();
            foreach (Selectable entree in racine.GetComponentsInChildren<Selectable>(false))
            {
                if (!APlaceALEcran(entree)) { continue; }
                if (ancres != null && ancres.Contains(entree)) { continue; }
                // GetComponentInParent also checks the entry itself, so an entry that carries T is
                // its own brick.
                T brique = entree.GetComponentInParent<T>();
                if (brique == null) { rangees.Add(new List<Selectable> { entree }); continue; }
                // A brick becomes one row, at the place of its first entry in hierarchy order. Its
                // later entries are skipped.
                if (vus.Contains(brique)) { continue; }
                vus.Add(brique);
                List<Selectable> actions = ActionsDe(brique);
                // Les ancres d'une brique ne sont pas de ses actions.
                if (ancres != null)
                {
                    for (int i = actions.Count - 1; i >= 0; i--)
                    {
                        if (ancres.Contains(actions[i])) { actions.RemoveAt(i); }
                    }
                }
                if (actions.Count > 0) { rangees.Add(actions); }
            }
            return rangees;
        }

        private static Selectable Colonne(List<Selectable> ligne, int j)
        {
            // A shorter line yields its last entry and a negative index its first, so vertical
            // moves never fall off the end.
            if (ligne == null || ligne.Count == 0) { return null; }
            return ligne[Mathf.Clamp(j, 0, ligne.Count - 1)];
        }

        /// <summary>
        /// L'entrée d'un bouton — son `Selectable` s'il en porte un.
        /// </summary>
        public static Selectable EntreeDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Selectable>() : null;
        }

        /// <summary>
        /// Une entrée ÎLE : visible, en mode Explicit, sans aucun voisin sur ses quatre
        /// bords — rien vers qui naviguer.
        /// </summary>
        public static bool EstUneIle(Selectable entree)
        {
            if (!APlaceALEcran(entree)) { return false; }
            Navigation n = entree.navigation;
            // Only Explicit entries can be islands. An entry in Automatic or None mode never
            // counts, whatever its edges hold.
            if (n.mode != Navigation.Mode.Explicit) { return false; }
            return n.selectOnLeft == null && n.selectOnRight == null
                && n.selectOnUp == null && n.selectOnDown == null;
        }

        /// <summary>Toutes les entrées-îles d'une racine, dans l'ordre de la hiérarchie.</summary>
        public static List<Selectable> IlesDe(Component racine)
        {
            var iles = new List<Selectable>();
            if (racine == null) { return iles; }
            foreach (Selectable entree in racine.GetComponentsInChildren<Selectable>(false))
            {
                if (EstUneIle(entree)) { iles.Add(entree); }
            }
            return iles;
        }
    }
}
