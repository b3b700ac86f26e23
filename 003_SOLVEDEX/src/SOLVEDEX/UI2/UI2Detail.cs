namespace SOLVEDEX.UI2
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Detail a afficher : un terme de titre et un texte.
    /// </summary>
    public struct UI2Detail
    {
        public string termeTitre;
        public string texte;

        /// <summary>
        /// A title without text still counts as empty. The text alone decides whether anything is
        /// shown.
        /// </summary>
        public bool Vide => string.IsNullOrEmpty(texte);

        /// <summary>
        /// Annonce le detail dans une alerte d'information ; faux si le texte est vide.
        /// </summary>
        public static bool Ouvrir(UI2Detail detail)
        {
            // An empty detail never opens an alert, so callers can pass an unset detail.
            if (detail.Vide)
            {
                return false;
            }

            return UI2AlertModal.AnnoncerTexte(
                detail.termeTitre,
                detail.texte,
                string.Empty,
                "Info");
        }
    }
}
