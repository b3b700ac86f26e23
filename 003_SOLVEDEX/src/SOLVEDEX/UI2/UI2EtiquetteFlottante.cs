/*
 * Shows a name in the pseudo label through UI2Handle.PoserLeTexteDAutrui. A null or empty name
 * hides both the label and its underline.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2EtiquetteFlottante : MonoBehaviour
    {
        public TextMeshProUGUI pseudo;
        public Image soulignement;

        public void Montrer(string nom)
        {
            bool affiche = !string.IsNullOrEmpty(nom);
            if (pseudo != null)
            {
                UI2Handle.PoserLeTexteDAutrui(pseudo, affiche ? nom : string.Empty);
                pseudo.enabled = affiche;
            }
            if (soulignement != null) soulignement.enabled = affiche;
        }
    }
}
