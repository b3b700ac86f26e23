using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Surligneur de l'onglet actif : la barre se range sous la catégorie désignée, à la largeur
    /// mesurée du libellé rendu plus l'icône, avec un glissement continu entre deux onglets.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BarreOnglet : MonoBehaviour
    {
        /// <summary>Une entrée par catégorie.</summary>
        [System.Serializable]
        public struct Entree
        {
            public RectTransform cellule;
            public RectTransform icone;
            public TMPro.TextMeshProUGUI libelle;
        }

        public Entree[] entrees;

        /// <summary>
        /// La barre elle-même, placée dans son parent, le rail.
        /// </summary>
        public UI2LigneDegradee barre;

        /// <summary>Marge de part et d'autre de l'ensemble icône et libellé.</summary>
        public float marge = 10f;

        /// <summary>Écart entre l'icône et le libellé.</summary>
        public float ecartIconeLibelle = 18f;

        /// <summary>Durée du glissement d'un onglet à un autre.</summary>
        public const float DureeDuGlissement = 0.22f;

        public const Ease EaseDuGlissement = Ease.OutCubic;

        /// <summary>
        /// Indice désigné en dernier. -1 tant que rien n'a encore été désigné.
        /// </summary>
        public int actif = -1;

        /// <summary>
        /// Nombre de frames après l'activation pendant lesquelles la barre est reposée, le temps
        /// que la mise en page donne aux cellules leur rectangle définitif.
        /// </summary>
        public const int FramesDeRepose = 3;

        private Tweener glissement;
        private int framesRestantes;

        private void OnEnable()
        {
            // Re-enabling the tabs invalidates the menu overlap state.
            UI2Menus.InvaliderRecouvrement();
            // For a few frames the bar is placed again each frame, because cell rectangles can
            // still change after layout.
            framesRestantes = FramesDeRepose;
            // The first placement on enable is never animated.
            Appliquer(actif, false);
        }

        private void LateUpdate()
        {
            if (framesRestantes <= 0) return;
            // Un glissement lancé n'est pas interrompu par la repose.
            if (glissement != null) return;
            // The counter only drops on frames where no slide is running, so a slide postpones the
            // remaining re-placements.
            framesRestantes--;
            Appliquer(actif, false);
        }

        /// <summary>
        /// Désigne l'onglet actif. L'animation n'est jouée que si elle est demandée, autorisée
        /// et que la barre était déjà visible.
        /// </summary>
        public void Appliquer(int indice, bool anime)
        {
            // The index is stored even when it cannot be measured, so later re-placements retry
            // with it.
            actif = indice;

            if (barre == null) return;
            RectTransform rect = barre.transform as RectTransform;
            if (rect == null) return;

            float x, largeur;
            if (!Mesurer(indice, out x, out largeur))
            {
                // Rien de mesurable : la barre est masquée.
                if (barre.gameObject.activeSelf) barre.gameObject.SetActive(false);
                return;
            }

            if (!barre.gameObject.activeSelf)
            {
                barre.gameObject.SetActive(true);
                // Première pose : pas de glissement.
                anime = false;
            }

            // A global motion setting can forbid movement, and that overrides any animation
            // request.
            if (!UI2Motion.DeplacementAutorise) anime = false;

            // Un nouveau glissement part de la position courante de la barre.
            if (glissement != null) { glissement.Kill(false); glissement = null; }

            // Outside play mode, placement is always immediate.
            if (!anime || !Application.isPlaying)
            {
                // Pose immédiate.
                rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
                rect.sizeDelta = new Vector2(largeur, rect.sizeDelta.y);
                // Le dégradé suit la nouvelle longueur.
                barre.Recalculer();
                return;
            }

            // La barre garde sa hauteur et sa position en Y, et ne glisse que sur l'axe horizontal.
            float y = rect.anchoredPosition.y;
            float hauteur = rect.sizeDelta.y;
            // X and width are tweened together as one Vector2 so that position and length stay in
            // step. SetUpdate(true) keeps the slide running when timeScale is 0, and the tween
            // dies with this object.
            glissement = DOTween.To(
                () => new Vector2(rect.anchoredPosition.x, rect.sizeDelta.x),
                (Vector2 v) =>
                {
                    rect.anchoredPosition = new Vector2(v.x, y);
                    rect.sizeDelta = new Vector2(v.y, hauteur);
                    barre.Recalculer();
                },
                new Vector2(x, largeur),
                DureeDuGlissement)
                .SetEase(EaseDuGlissement)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
        }

        /// <summary>
        /// <c>true</c> quand le site appartient à la cellule de l'onglet actif et que la barre
        /// est affichée.
        /// </summary>
        public bool DesigneCommeActif(Transform site)
        {
            if (site == null || barre == null || !barre.gameObject.activeInHierarchy) return false;
            // An index of -1 or out of range means no tab is active.
            if (entrees == null || actif < 0 || actif >= entrees.Length) return false;
            RectTransform cellule = entrees[actif].cellule;
            // IsChildOf also returns true for the cell itself, so the cell counts as active along
            // with its descendants.
            return cellule != null && site.IsChildOf(cellule);
        }

        /// <summary>
        /// Mesure l'entrée <paramref name="indice"/> : abscisse du centre de sa cellule dans le
        /// rail de la barre et largeur visée, icône et libellé compris.
        /// <para>
        /// Le rail est le parent de la barre. Faux si l'entrée ou le rail manquent.
        /// </para>
        /// </summary>
        public bool Mesurer(int indice, out float x, out float largeur)
        {
            x = 0f;
            largeur = 0f;
            if (entrees == null || indice < 0 || indice >= entrees.Length) return false;
            Entree entree = entrees[indice];
            // An entry without a cell or a label cannot be measured. The icon is optional.
            if (entree.cellule == null || entree.libelle == null) return false;

            // Largeur de l'icône, s'il y en a une.
            float icone = entree.icone != null ? entree.icone.rect.width : 0f;
            // This uses the label's rendered width, not the width of its rectangle.
            float texte = UI2LigneDegradee.LargeurRendue(entree.libelle);

            // The gap is counted even without an icon. For example, icon 32 and text 80 give 32 +
            // 18 + 80 + 2 × 10 = 150.
            largeur = icone + ecartIconeLibelle + texte + 2f * marge;

            RectTransform rail = barre.transform.parent as RectTransform;
            if (rail == null) return false;
            // The cell centre goes to world space and then into the rail's local space, so x is
            // measured from the rail's pivot, matching anchoredPosition when anchors sit at that
            // pivot.
            Vector3 centre = entree.cellule.TransformPoint(entree.cellule.rect.center);
            Vector3 dansLeRail = rail.InverseTransformPoint(centre);
            x = dansLeRail.x;
            return true;
        }
    }
}
