using SOLVEDEX.UI2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Bulle ronde d'une récompense de fin de manche. Seule la fiche distante de
    /// l'écran Victoire porte le scénario: cette bulle sait lire, éventuellement
    /// se retourner et rester ronde dans sa propre rangée. Le type l'oriente.
    /// Aucune teinte en dur: une récompense inconnue du client arrive avec une
    /// teinte neutre fournie par la donnée Core.
    /// </summary>
    public sealed class UI2BulleRecompense : MonoBehaviour
    {
        public const float Largeur = 281f;
        public const float PartDeLaCarte = 0.81f;

        /// Plancher d'emploi, au même titre que la bulle du jouet.
        public const float LargeurMinimumDEmploi = 176.58f;
        public const float Hauteur = 57f;
        public const float Pas = 62f;
        public const float Corps = 19f;
        public const int MargeHorizontale = 10;
        public const int MargeVerticale = 15;

        public Image fond;
        public TextMeshProUGUI libelle;

        public void Montrer(string terme, Color teinte, bool pointeADroite)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            if (libelle != null)
            {
                // An empty term, or one with no translation, shows the localized unknown-reward
                // label, and "AWARD" is used if that is also missing.
                libelle.text = string.IsNullOrEmpty(terme)
                    ? UI2Strings.Resolve("ui2_fin_recompense_inconnue", langue, "AWARD")
                    : UI2Strings.Resolve(terme, langue,
                        UI2Strings.Resolve("ui2_fin_recompense_inconnue", langue, "AWARD"));
            }

            if (fond != null)
            {
                fond.color = teinte;
                // A negative X scale mirrors the background so it points right; only the
                // background is flipped, so the label text is never mirrored.
                fond.rectTransform.localScale = pointeADroite
                    ? new Vector3(-1f, 1f, 1f)
                    : Vector3.one;
            }
        }
    }
}
