/*
 * Enlarges a shop action button while it holds the event-system selection or the mouse hovers it,
 * and shows the gold frame only for the selection. Each LateUpdate recomputes the target scale and
 * frame state, and OnDisable restores scale 1 and hides the frame so a re-enabled button starts
 * neutral.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    // WHY : Indiquer visuellement l'option sélectionnée sans perturber le layout.
    // HOW : Ajuste l'échelle (LateUpdate) et gère l'affichage du cadre de sélection.
    // DO NOT : Animer le layout (coordonnées locales).
    public sealed class UI2ShopActionFocus : MonoBehaviour, IUI2MarqueDeSelectionLocale
    {
        public UI2ButtonStyle style;
        public Image cadre;
        public GameObject glyphe;
        public const float Echelle = 1.03f;
        public bool MarqueDeSelectionActive => cadre != null;

        private void LateUpdate()
        {
            if (style == null) return;
            var mes = EventSystem.current;
            bool mine = mes != null && mes.currentSelectedGameObject == style.gameObject && (UI2Peripherique.ManetteActive || style.SelectionEstUnFocus);
            bool souris = !UI2Peripherique.ManetteActive && style.IsHovered;
            float cible = mine || souris ? UI2Motion.EchelleBoutique(Echelle) : 1f;
            // When the shop motion regime is not its default value, the scale jumps straight to
            // the target. Otherwise it moves at a rate that covers the 1 to 1.03 gap in 0.16 s of
            // unscaled time, so it still animates while game time is paused.
            float etat = UI2Motion.RegimeBoutique != default
                ? cible
                : Mathf.MoveTowards(transform.localScale.x, cible, (Echelle - 1f) * Time.unscaledDeltaTime / 0.16f);
            transform.localScale = Vector3.one * etat;
            if (cadre != null) { cadre.enabled = mine; if (mine) cadre.color = UI2Palette.Current.goldBright; }
            if (glyphe != null) glyphe.SetActive(true);
        }

        private void OnDisable()
        {
            transform.localScale = Vector3.one;
            if (cadre != null) cadre.enabled = false;
            if (glyphe != null) glyphe.SetActive(true);
        }
    }
}
