/*
 * Keeps a foldable panel in step every frame. Opening shows the content group and enables the
 * front element, while the toggle button stays visible whenever the panel object is active.
 */
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Panneau repliable : le libelle recopie sa source, le groupe ne se montre
    // qu'ouvert et le bouton tant que le panneau est actif.
    public sealed class UI2PanneauRepliable : MonoBehaviour
    {
        public RectTransform panneau;
        public CanvasGroup groupe;
        public CanvasGroup groupeDuBouton;
        public UI2DevantLesVitrines devant;
        public TMP_Text libelle;
        public TMP_Text source;
        public bool ouvert;

        public void Basculer()
        {
            ouvert = !ouvert;
            Appliquer();
        }

        void OnEnable()
        {
            // Each enable starts closed, whatever ouvert held before.
            ouvert = false;
            Appliquer();
        }

        /// <summary>
        /// Runs every frame, so changes to the panel's activity or to the source text show up
        /// without a call.
        /// </summary>
        void LateUpdate() => Appliquer();

        public void Appliquer()
        {
            bool monte = panneau != null && panneau.gameObject.activeSelf;
            bool montre = monte && ouvert;
            // Switches only on a change, so Poser runs once per opening, not every frame.
            if (devant != null && devant.enabled != montre)
            {
                devant.enabled = montre;
                if (montre) devant.Poser();
            }
            // An empty source keeps the last copied text.
            if (libelle != null && source != null && !string.IsNullOrEmpty(source.text)
                && libelle.text != source.text)
                libelle.text = source.text;
            if (groupe != null)
            {
                groupe.alpha = montre ? 1f : 0f;
                groupe.interactable = montre;
                groupe.blocksRaycasts = montre;
            }
            if (groupeDuBouton != null)
            {
                groupeDuBouton.alpha = monte ? 1f : 0f;
                groupeDuBouton.interactable = monte;
                groupeDuBouton.blocksRaycasts = monte;
            }
        }
    }
}
