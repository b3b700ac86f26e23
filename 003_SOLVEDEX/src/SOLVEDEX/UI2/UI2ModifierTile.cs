using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Liens d'une tuile du module « Modificateurs ».
    ///
    /// L'écran hôte distribue ses références et choisit la tuile mise en avant.
    /// </summary>
    public sealed class UI2ModifierTile : MonoBehaviour
    {
        /// <summary>Clé du modificateur.</summary>
        public string cle;

        public Image cadre;

        /// <summary>Cadre de la tuile mise en avant.</summary>
        public Image cadreSelection;

        public Image icone;
        public Image lueur;

        public UI2ButtonStyle bouton;

        /// <summary>Source du tooltip qui annonce la valeur du modificateur.</summary>
        public UI2TooltipSource source;

        /// <summary>Pose la valeur affichée par le tooltip.</summary>
        public void PoserLaValeur(string valeur)
        {
            if (source != null)
            {
                source.Valeur = valeur;
            }
        }

        /// <summary>
        /// Allume la lueur et le cadre de mise en avant, puis éteint le cadre habituel
        /// (et inversement). Ce script ne peint pas et n'envoie rien.
        /// </summary>
        public void SetMisEnAvant(bool actif)
        {
            // Each image is only written when its state differs, so nothing is changed when the
            // state is already right.
            if (lueur != null && lueur.enabled != actif)
            {
                lueur.enabled = actif;
            }
            if (cadreSelection != null && cadreSelection.enabled != actif)
            {
                cadreSelection.enabled = actif;
            }
            // The normal frame is the inverse of the highlight: it is turned off only when actif
            // matches its current enabled state.
            if (cadre != null && cadre.enabled == actif)
            {
                cadre.enabled = !actif;
            }
        }
    }
}
