using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pose l'étiquette sous le socle de la scène.
    /// </summary>
    /// <remarks>
    /// La hauteur est déduite du bas du socle effectivement peint. Une pastille
    /// placée à côté de l'étiquette peut la suivre sur la même ligne.
    /// </remarks>
    [DefaultExecutionOrder(1000)]
    public sealed class UI2SousLeSocle : MonoBehaviour
    {
        public UI2CreatureStage stage;
        public RectTransform suiveurEnLigne;

        /// <summary>Dégagement entre le bas du socle et le haut de l'étiquette,
        /// dans l'unité du repère parent.</summary>
        public float marge = 18f;

        public bool devant = true;

        /// <summary>Dégagement entre l'étiquette et sa pastille quand elles se côtoient.</summary>
        public float ecartEnLigne = 12f;

        private float abscisseDOrigine;
        private float largeurDOrigine;
        private bool origineLue;

        /// <summary>
        /// Runs late in the frame, after the pedestal has been placed, and reads the pedestal's
        /// painted bottom from that frame.
        /// </summary>
        private void LateUpdate()
        {
            var vitrine = transform as RectTransform;
            if (vitrine == null || stage == null
                || !stage.TryBasDuSocle(vitrine.parent, out float bas))
                return;
            var pos = vitrine.localPosition;
            // Puts the label's top edge marge below the pedestal, whatever the pivot. With height
            // 40, pivot 0.5 and marge 18, y is bas - 38.
            pos.y = bas - marge - vitrine.rect.height * (1f - vitrine.pivot.y);
            if (devant)
                pos.z = -1600f;

            // Inline layout only when the badge shares the label's parent, because both positions
            // are written in that parent's frame.
            if (suiveurEnLigne != null && suiveurEnLigne.parent == vitrine.parent)
            {
                if (!origineLue)
                {
                    // Le centre initial sert de repère ; les étiquettes longues
                    // réduisent ensuite leur place au lieu de traverser la pastille.
                    abscisseDOrigine = pos.x;
                    largeurDOrigine = vitrine.rect.width;
                    origineLue = true;
                }
                var texte = GetComponent<TMP_Text>();
                bool actif = suiveurEnLigne.gameObject.activeSelf;
                float largeurSuiveur = actif ? suiveurEnLigne.rect.width : 0f;
                // The original width is split between the label, the gap and the badge. Example:
                // 300 - (12 + 40) leaves 248 for the text.
                float largeurCommune = largeurDOrigine - (actif ? ecartEnLigne + largeurSuiveur : 0f);
                float large = texte != null ? Mathf.Min(texte.preferredWidth, largeurCommune)
                    : largeurCommune;
                // La largeur n'est réécrite que par pas d'un point entier.
                if (texte != null && !Mathf.Approximately(vitrine.sizeDelta.x, Mathf.Ceil(large)))
                    vitrine.sizeDelta = new Vector2(Mathf.Ceil(large), vitrine.sizeDelta.y);
                // The label and the badge are centred together as one group on the label's
                // original x.
                float total = large + (actif ? ecartEnLigne + largeurSuiveur : 0f);
                float gauche = abscisseDOrigine - total * 0.5f;
                // Converts the left edge of the group into the label's pivot position.
                pos.x = gauche + large * 0.5f + (vitrine.pivot.x - 0.5f) * vitrine.rect.width;
                if (actif)
                {
                    // La pastille se place à droite de l'étiquette, centrée sur la même ligne.
                    var cCentre = pos.y + (0.5f - vitrine.pivot.y) * vitrine.rect.height;
                    var posSuiveur = suiveurEnLigne.localPosition;
                    posSuiveur.x = gauche + large + ecartEnLigne + largeurSuiveur * 0.5f
                        + (suiveurEnLigne.pivot.x - 0.5f) * largeurSuiveur;
                    // Centres the badge vertically on the label's centre line, whatever either
                    // pivot is.
                    posSuiveur.y = cCentre + (suiveurEnLigne.pivot.y - 0.5f) * suiveurEnLigne.rect.height;
                    if (devant) posSuiveur.z = pos.z;
                    suiveurEnLigne.localPosition = posSuiveur;
                }
            }
            vitrine.localPosition = pos;
        }
    }
}
