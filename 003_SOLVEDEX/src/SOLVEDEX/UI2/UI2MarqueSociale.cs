#nullable disable
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les deux marques sociales d'un bouton : la marque en couleur n'apparaît que quand le bouton est interactif,
    /// le glyphe monochrome sinon.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2MarqueSociale : MonoBehaviour
    {
        [Tooltip("La marque en couleur (UI2_Art_Marque<Fournisseur>), montree quand la plaque est ouverte.")]
        public Image marque;
        [Tooltip("Le glyphe monochrome (icone Phosphor), montre quand la plaque est fermee.")]
        public Image glyphe;

        private Selectable controle;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the next Appliquer always writes both objects.
        /// </summary>
        private int dernierEtat = -1;

        /// <summary>
        /// Looked up once here. Appliquer retries when nothing was found.
        /// </summary>
        private void Awake() => TryGetComponent(out controle);

        private void OnEnable()
        {
            dernierEtat = -1; // une activation recalcule : le booléen a pu changer pendant que l'objet dormait
            Appliquer();
        }

        // LateUpdate : les mutations Selectable de l'Update ont le temps de passer avant qu'on en lise l'état.
        private void LateUpdate() => Appliquer();

        public void Appliquer()
        {
            if (controle == null) TryGetComponent(out controle);
            // null = la marque est posée sur un bouton SANS contrôle interactif : elle reste montrée.
            var ouverte = controle == null || controle.interactable;
            int etat = ouverte ? 1 : 0;
            // The objects are touched only when interactable changes. In steady state, each frame
            // costs one comparison.
            if (etat == dernierEtat) return;
            dernierEtat = etat;
            if (marque != null && marque.gameObject.activeSelf != ouverte) marque.gameObject.SetActive(ouverte);
            // The glyph is always shown opposite to the colour mark, never both at once.
            if (glyphe != null && glyphe.gameObject.activeSelf == ouverte) glyphe.gameObject.SetActive(!ouverte);
        }
    }
}
