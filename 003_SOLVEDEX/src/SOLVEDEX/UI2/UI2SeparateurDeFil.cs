/*
 * Shows text given from code on a separator label, turning off an enabled Localize component
 * first; null shows as empty text.
 */
using TMPro;
using UnityEngine;
using I2.Loc;

namespace SOLVEDEX.UI2
{
    public sealed class UI2SeparateurDeFil : MonoBehaviour
    {
        public TextMeshProUGUI libelle;

        public void Montrer(string texte)
        {
            if (libelle == null) return;
            var localise = libelle.GetComponent<Localize>();
            if (localise != null && localise.enabled) localise.enabled = false;
            libelle.text = texte ?? string.Empty;
        }
    }
}
