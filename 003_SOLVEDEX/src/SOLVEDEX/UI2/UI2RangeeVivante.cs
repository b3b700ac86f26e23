using UnityEngine;
using UnityEngine.UI;

/* SKELETON TREE */
// SOLVEDEX.UI2 (Assets/Scripts/SOLVEDEX2/UI2/UI2RangeeVivante.cs)
//    UI2RangeeVivante : MonoBehaviour  [s'allonge selon ses enfants]

namespace SOLVEDEX.UI2
{
    /* CLASS API
        class UI2RangeeVivante : MonoBehaviour
            float hauteurMinimale
            float HauteurVoulue()
            bool Appliquer()
    */
    // <summary>
    // Une rangee qui prend la hauteur du plus haut de ses enfants visibles,
    // au moins hauteurMinimale, et la reapplique a chaque LateUpdate quand
    // elle bouge d'au moins une unite.
    // </summary>
    [DisallowMultipleComponent]
    public sealed class UI2RangeeVivante : MonoBehaviour
    {
        // <summary>
        // La hauteur de la rangee quand aucun enfant ne la depasse.
        // </summary>
        [Tooltip("La hauteur de la rangee quand aucun enfant ne la depasse.")]
        public float hauteurMinimale;

        /// <summary>
        /// -1 is never a valid height, so the first Appliquer always writes.
        /// </summary>
        private float derniere = -1f;

        private void OnEnable()
        {
            // A la reactivation, la hauteur est toujours reappliquee.
            derniere = -1f;
        }

        private void LateUpdate()
        {
            Appliquer();
        }

        /// <summary>
        /// Skips inactive children, children that ignore layout and hidden refusal blocks. Never
        /// goes below hauteurMinimale.
        /// </summary>
        public float HauteurVoulue()
        {
            float hauteur = hauteurMinimale;
            var rect = (RectTransform)transform;
            for (int i = 0; i < rect.childCount; i++)
            {
                var enfant = rect.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                var clair = enfant.GetComponent<LayoutElement>();
                if (clair != null && clair.ignoreLayout)
                {
                    continue;
                }
                // Un bloc de refus masque n'occupe pas de hauteur.
                var refus = enfant.GetComponent<UI2BlocDeRefus>();
                if (refus != null && !refus.Visible)
                {
                    continue;
                }
                // La hauteur peinte, pas LayoutUtility.GetPreferredHeight :
                // un texte enfant peut repondre 0 avant sa reconstruction.
                hauteur = Mathf.Max(hauteur, enfant.rect.height);
            }
            return hauteur;
        }

        // <returns>true si la hauteur a bouge et a ete reappliquee.</returns>
        public bool Appliquer()
        {
            float voulue = HauteurVoulue();
            // Changes under one unit are ignored, so small float jitter does not trigger a layout
            // rebuild every frame.
            if (Mathf.Abs(voulue - derniere) < 1f)
            {
                return false;
            }
            derniere = voulue;
            var rect = (RectTransform)transform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, voulue);
            var element = GetComponent<LayoutElement>();
            if (element != null)
            {
                // Une rangee vide se retire du layout parent.
                element.ignoreLayout = voulue <= 0f;
            }
            // Ask the layout to rebuild so parent layout groups pick up the new sizeDelta.
            LayoutRebuilder.MarkLayoutForRebuild(rect);
            return true;
        }
    }
}
