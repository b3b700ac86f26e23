#nullable disable
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Une case du réseau des cartes : vignette fixe + nom + feedback de sélection.</summary>
    public sealed class UI2MapTile : MonoBehaviour
    {
        public string cle;
        public bool estAleatoire;
        public Image vignette;
        public TextMeshProUGUI nom;
        public GameObject coche;
        public Image caseACocher;
        public UI2ButtonStyle bouton;
        public GameObject cadre;

        /// <summary>
        /// Shows or hides the checked look. The coche object always follows the state. With a
        /// cadre, the cadre shows and the checkbox hides when checked. Without one, the checkbox
        /// stays visible and only changes tint.
        /// </summary>
        public void SetCochee(bool cochee)
        {
            if (coche != null && coche.activeSelf != cochee) coche.SetActive(cochee);
            // Le gabarit peut porter un membre « cadre » : il devient alors le signe coché, et la case à cocher se masque.
            if (cadre != null)
            {
                if (cadre.activeSelf != cochee) cadre.SetActive(cochee);
                if (caseACocher != null && caseACocher.gameObject.activeSelf == cochee) caseACocher.gameObject.SetActive(!cochee);
                return;
            }
            // Without a cadre the checkbox never hides. Unchecked, it takes the disabled tint of
            // white.
            if (caseACocher != null) caseACocher.color = cochee ? Color.white : UI2ButtonStyle.Disabled(Color.white);
        }
    }
}
