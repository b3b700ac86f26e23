/*
 * Switches a segment between its chosen and resting look: the active plate and glow are shown only
 * when chosen. The label gets the matching material with white text when one is set, or a palette
 * colour otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2Segment : MonoBehaviour
    {
        public string cle;
        public UI2ButtonStyle bouton;
        public Image plaqueActive;
        public Image lueur;
        public TextMeshProUGUI label;
        public Material materiauActif;
        public Material materiauRepos;

        public void SetChoisi(bool choisi)
        {
            if (plaqueActive != null) plaqueActive.enabled = choisi;
            if (lueur != null) lueur.enabled = choisi;
            if (label == null) return;
            var materiau = choisi ? materiauActif : materiauRepos;
            // Without a material for this state, the label keeps its current material and only its
            // colour changes.
            if (materiau != null)
            {
                label.fontSharedMaterial = materiau;
                label.color = Color.white;
            }
            else
            {
                var palette = UI2Palette.Current;
                label.color = choisi ? palette.inkOnParchment : palette.goldText;
            }
        }
    }
}
