using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Médaillon de badge : un anneau teinté au jeton de couleur, avec son
    /// emblème dans la même couleur.
    /// </summary>
    public sealed class UI2MedaillonBadge : MonoBehaviour
    {
        public Image anneau;
        public Image embleme;
        /// <summary>
        /// Sprites des emblèmes, dans le même ordre que iconesCuites.
        /// </summary>
        public Sprite[] emblemesCuits;
        /// <summary>Ordinal UI2Icon de chaque emblème, dans le même ordre.</summary>
        public int[] iconesCuites;

        /// Pose le badge voulu. Une icône inconnue efface l'emblème au lieu de
        /// laisser en place celle d'avant.
        public void Montrer(UI2Profil.Badge badge)
        {
            Color couleur;
            // An unknown token is logged and the badge is drawn in white instead of keeping the
            // previous profile's colour.
            if (!UI2Palette.Current.TryGetToken(badge.jeton, out couleur))
            {
                Debug.LogWarning("[BBBUI2] UI2_BADGE_JETON_INCONNU jeton=" + badge.jeton, this);
                // Blanc plutôt que la couleur du dernier profil posé : le badge
                // annonce ainsi son jeton cassé au lieu de le masquer.
                couleur = Color.white;
            }
            if (anneau != null) anneau.color = couleur;
            // The ring is tinted even when there is no emblem image.
            if (embleme == null) return;
            embleme.color = couleur;
            embleme.sprite = Resoudre(badge.icone);
            // An unknown icon hides the emblem, so the previous profile's sprite never stays
            // visible.
            embleme.enabled = embleme.sprite != null;
        }

        private Sprite Resoudre(UI2Icon icone)
        {
            if (emblemesCuits == null || iconesCuites == null) return null;
            // Only indices present in both arrays are searched. If the arrays differ in length,
            // the extra entries of the longer one are ignored.
            for (int i = 0; i < iconesCuites.Length && i < emblemesCuits.Length; i++)
            {
                // The first matching ordinal wins, and a duplicate further on is never used.
                if (iconesCuites[i] == (int)icone) return emblemesCuits[i];
            }
            return null;
        }
    }
}
