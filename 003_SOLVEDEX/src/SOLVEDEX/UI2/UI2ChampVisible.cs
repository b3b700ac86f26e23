using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La racine d'un champ suit l'etat de sa boite : boite eteinte, la racine
    // sort de la mise en page de sa pile ; boite allumee, elle y revient.
    [DisallowMultipleComponent]
    public sealed class UI2ChampVisible : MonoBehaviour
    {
        [Tooltip("La boite du champ (porte le TMP_InputField) : l etat que la racine suit.")]
        public GameObject boite;
        [Tooltip("La mesure de la racine dans sa pile.")]
        public LayoutElement mesure;

        void OnEnable()
        {
            // -1 forces the layout to be applied again on reactivation, even if nothing changed
            // while the component was disabled.
            etat = -1;
            Appliquer();
        }

        void LateUpdate() => Appliquer();

        /// <summary>
        /// activeSelf follows the box's own switch, not its parents, so a hidden parent does not
        /// collapse the row.
        /// </summary>
        public bool Visible => boite != null && boite.activeSelf;

        public void Appliquer()
        {
            if (mesure == null) return;

            bool visible = Visible;
            int nouvelEtat = visible ? 1 : 0;
            if (nouvelEtat == etat) return;
            etat = nouvelEtat;

            if (mesure.ignoreLayout != !visible)
            {
                mesure.ignoreLayout = !visible;
                // The row leaves or rejoins its stack's layout, so the stack has to be rebuilt to
                // close or reopen the gap.
                LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
            }
        }

        int etat = -1;
    }
}
