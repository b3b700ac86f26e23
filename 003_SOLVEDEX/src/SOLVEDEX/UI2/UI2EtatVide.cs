using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Résolution de l'objet que l'état vide affiche.</summary>
    /// <remarks>
    /// Le texte qui joue le rôle d'état vide n'allume pas son propre GameObject quand une racine
    /// «&#160;EtatVide&#160;» portant une <see cref="UI2Surface" /> se trouve au-dessus de lui&#160;:
    /// c'est alors cette racine qui est allumée.
    /// </remarks>
    public static class UI2EtatVide
    {
        /// <summary>
        /// Ancestor name that, together with a UI2Surface, makes the whole panel the empty-state
        /// target.
        /// </summary>
        public const string NomDeLaRacine = "EtatVide";

        /// <summary>L'objet à allumer quand ce texte joue le rôle d'état vide.</summary>
        public static GameObject Cible(Component texte)
        {
            if (texte == null) return null;
            for (Transform t = texte.transform.parent; t != null; t = t.parent)
            {
                if (t.name == NomDeLaRacine && t.GetComponent<UI2Surface>() != null)
                    return t.gameObject;
            }
            return texte.gameObject;
        }

        public static void Allumer(Component texte, bool allume)
        {
            var objet = Cible(texte);
            // SetActive is only called when the state actually changes.
            if (objet != null && objet.activeSelf != allume) objet.SetActive(allume);
        }
    }
}
