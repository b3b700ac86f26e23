/*
 * Each frame, this places a stone base image under a podium or showcase column and moves the
 * creature stage up or down so that the character's computed contact point rests on that base.
 * Poser handles ranked columns and plain columns and hides the base when no active Character is
 * found. Showcase columns go to PoserLaVitrine, which places the base first and then moves the
 * creature onto it. Both paths get the foot point from UI2PoseVitrine.ContactDuSocle and convert
 * it into column space.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le socle est placé selon le pied réel de la créature.
    /// </summary>
    [DefaultExecutionOrder(202)]
    public sealed class UI2PodiumAppui : MonoBehaviour
    {
        public UI2CartePodium colonne;
        public Sprite pierre;

        /// <summary>
        /// LateUpdate runs after every Update of the frame, so positioning uses that frame's pose.
        /// </summary>
        private void LateUpdate() => Poser();

        public void Poser()
        {
            // If any reference is missing, nothing moves and the base keeps its last state.
            if (colonne == null || colonne.creature == null || colonne.socle == null || pierre == null) return;
            if (colonne.vitrine)
            {
                PoserLaVitrine();
                return;
            }

            UI2CreatureStage stage = colonne.creature;
            Character character = stage.GetComponentInChildren<Character>();
            bool present = character != null && character.gameObject.activeInHierarchy;
            colonne.socle.gameObject.SetActive(present);
            if (!present) return;

            bool podium = colonne.Position >= 0;
            RectTransform column = (RectTransform)colonne.transform;
            RectTransform stageTransform = stage.ancrage != null ? stage.ancrage : (RectTransform)stage.transform;
            Vector3 contactLocal = UI2PoseVitrine.ContactDuSocle(character, stageTransform, character.transform.localPosition,
                Quaternion.Euler(stage.inclinaisonDegres, 0, 0));
            // The contact point goes from anchor-local to world space to column-local space, and
            // its y gives the foot height.
            float pied = column.InverseTransformPoint(stageTransform.TransformPoint(contactLocal)).y;
            // Ranked columns index SoclePodiumHauteur by Position, so Position must lie inside
            // that array; other columns use a fixed 152.
            float socleY = podium ? 88 + UI2Clair.SoclePodiumHauteur[colonne.Position] : 152;
            ((RectTransform)stage.transform).anchoredPosition += Vector2.up * (socleY - pied);
            float largeur = Mathf.Min(column.rect.width, podium ? 352 : 232);
            // For example, a width of 352 gives a depth of about 106.7.
            float profondeur = largeur / 3.3f;
            Image socle = colonne.socle;
            socle.sprite = pierre;
            socle.type = Image.Type.Simple;
            socle.preserveAspect = false;
            socle.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            socle.rectTransform.sizeDelta = new Vector2(largeur, profondeur);
            // The centre sits 0.34 of the depth below socleY, which is about 36.3 for a width of
            // 352.
            socle.rectTransform.anchoredPosition = new Vector2(0, socleY - profondeur * 0.34f);
            // As first sibling, the base draws behind the other children, while the medal is moved
            // last so it draws on top.
            socle.transform.SetAsFirstSibling();
            float textY = socleY - profondeur * 0.72f;
            colonne.plaqueNom.anchoredPosition = new Vector2(0, textY);
            if (podium && colonne.plaqueScore != null) colonne.plaqueScore.anchoredPosition = new Vector2(0, textY - 40);
            if (podium && colonne.medaille != null)
            {
                colonne.medaille.rectTransform.sizeDelta = Vector2.one * 48;
                colonne.medaille.rectTransform.anchoredPosition = new Vector2(0, socleY - 24);
                colonne.medaille.transform.SetAsLastSibling();
            }
        }

        private void PoserLaVitrine()
        {
            UI2CreatureStage stage = colonne.creature;
            Image socle = colonne.socle;
            float y = colonne.SolY + colonne.DecalageDuSocle;
            // A width of 1 or less counts as unset and falls back to Victoire.Socle[1].
            float width = colonne.LargeurDuSocle > 1 ? colonne.LargeurDuSocle : UI2Clair.Victoire.Socle[1];
            float depth = width / 3.3f; // même pente d'axonométrie que tous les socles de l'appli
            socle.sprite = pierre;
            socle.type = Image.Type.Simple;
            socle.preserveAspect = false;
            RectTransform rect = socle.rectTransform;
            // The anchors are at the parent's bottom centre, so y is measured up from its bottom
            // edge.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, depth);
            rect.anchoredPosition = new Vector2(0, y - depth * 0.34f);

            // La créature lit le centre actuel du socle.
            Character character = stage.GetComponentInChildren<Character>();
            // Unlike Poser, this path leaves the base shown even without an active character.
            if (character == null || !character.gameObject.activeInHierarchy) return;
            RectTransform column = (RectTransform)colonne.transform;
            RectTransform stageTransform = stage.ancrage != null ? stage.ancrage : (RectTransform)stage.transform;

            Vector3 contactLocal = UI2PoseVitrine.ContactDuSocle(character, stageTransform, character.transform.localPosition,
                Quaternion.Euler(stage.inclinaisonDegres, 0, 0));
            float contactY = column.InverseTransformPoint(stageTransform.TransformPoint(contactLocal)).y;
            ((RectTransform)stage.transform).anchoredPosition += Vector2.up * (y - contactY);
        }
    }
}
