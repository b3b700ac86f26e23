/*
 * Fills one milestone row with its text and an optional date, and writes each label only when its
 * content differs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2JalonDAtelier : MonoBehaviour
    {
        public Image glyphe;
        public TextMeshProUGUI texte;
        public TextMeshProUGUI date;

        public void Poser(string valeur, string quand)
        {
            if (texte != null && !string.Equals(texte.text, valeur, StringComparison.Ordinal))
            {
                // A null value is written as an empty string.
                texte.text = valeur ?? string.Empty;
            }
            if (date != null)
            {
                // A null or empty date hides the date label and leaves its old text in place.
                bool visible = !string.IsNullOrEmpty(quand);
                if (date.gameObject.activeSelf != visible)
                {
                    date.gameObject.SetActive(visible);
                }
                if (visible && !string.Equals(date.text, quand, StringComparison.Ordinal))
                {
                    date.text = quand;
                }
            }
        }
    }
}
