using UnityEngine;

/* SKELETON TREE */
// SOLVEDEX.UI2 (Assets/Scripts/SOLVEDEX2/UI2/UI2RareteClaire.cs)
//    Classe statique [peinture de rareté du thème clair]

namespace SOLVEDEX.UI2
{
    /* CLASS API
        static class UI2RareteClaire
            PUBLIC STATIC METHODS
                PeindreLeChip, PeindreLaCarte, PeindreLeBandeau
    */
    /// <summary>
    /// Peint la rareté d'un objet sur le chip, le bord de carte et le
    /// bandeau du thème clair.
    /// </summary>
    public static class UI2RareteClaire
    {
        /// <summary>Pose le chip et son texte, variante pleine d'UI2EtiquetteDeRarete.</summary>
        public static void PeindreLeChip(UnityEngine.UI.Image chip, TMPro.TMP_Text texte, int rang)
        {
            UI2EtiquetteDeRarete.Peindre(chip, texte, rang, UI2EtiquetteDeRarete.Variante.Pleine);
        }

        /// <summary>Le bord de la carte, en couleur pâle de rareté, sans libellé.</summary>
        public static void PeindreLaCarte(UnityEngine.UI.Image carte, int rang)
        {
            if (carte != null)
            {
                // A null card is ignored; the rank is passed through without clamping.
                carte.color = UI2CarteBoutique.CouleurPaleDeRarete(rang);
            }
        }

        /// <summary>Le bandeau et son texte, variante pleine d'UI2EtiquetteDeRarete.</summary>
        public static void PeindreLeBandeau(UnityEngine.UI.Image bandeau, TMPro.TMP_Text texte, int rang)
        {
            UI2EtiquetteDeRarete.Peindre(bandeau, texte, rang, UI2EtiquetteDeRarete.Variante.Pleine);
        }
    }
}
