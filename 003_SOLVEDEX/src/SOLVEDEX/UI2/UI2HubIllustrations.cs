/*
 * Shows the reduced-motion setting as a localized yes or no label each LateUpdate, unless
 * hoteDEcran reports this component as hidden.
 */
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Petites illustrations runtime du Hub + valeur des réglages.</summary>
    public sealed class UI2HubIllustrations : MonoBehaviour
    {
        public Sprite eclatCarte;
        public TextMeshProUGUI valeurMouvement;
        private UI2HoteDEcran hoteDEcran;

        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this)) return;
            PoserEtatMouvement();
        }

        public void PoserEtatMouvement()
        {
            // With no label assigned, this does nothing.
            if (valeurMouvement == null) return;
            valeurMouvement.text = UI2Strings.Resolve(UI2Motion.DeplacementsReduits ? "ui2_salon_oui" : "ui2_salon_non", UI2Strings.CurrentLanguageCode(), string.Empty);
        }
    }
}
