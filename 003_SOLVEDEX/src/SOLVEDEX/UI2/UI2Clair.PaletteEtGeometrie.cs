using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Palette et géométrie de la refonte UI2 « Clair cosy ».
    /// </summary>
    public static partial class UI2Clair
    {
        // ───────────────────────── Palette ─────────────────────────

        public static Color Pale(Color accent) => new Color(
            accent.r * 0.25f + 0.75f, accent.g * 0.25f + 0.75f, accent.b * 0.25f + 0.75f, 1f);

        // ─────────────────────── Géométrie ───────────────────────

        /// <summary>Flou des voiles des fiches : 12 px de maquette, mis à l'échelle de la hauteur d'écran.</summary>
        public static float FlouPanneauPx(float hauteurEcran) => 12f * hauteurEcran / EcranHauteur;

        // ───────────────────────── Métadonnées ─────────────────────────

        private static Color Hex(string hex, float alpha = 1f)
        {
            // An unparseable hex string yields magenta instead of failing, so a bad colour shows
            // up on screen.
            if (!ColorUtility.TryParseHtmlString(hex, out Color couleur))
                couleur = Color.magenta;
            // The alpha argument always overrides any alpha parsed from the string, so an
            // eight-digit hex loses its own alpha.
            couleur.a = alpha;
            return couleur;
        }

        /// <summary>
        /// Only rank 2 keeps the base cell height; rank 1 is 192, and every other value, including
        /// 0, negatives and 3 or more, falls to 156.
        /// </summary>
        public static Vector2 CelluleCreatureDeRang(int rang) => new(
            CelluleCreature.x,
            rang == 2 ? CelluleCreature.y : rang == 1 ? 192f : 156f);

        /// <summary>Objets par page.</summary>
        public static int ObjetsParPage => PointsDePageMax;

        /// <summary>Largeur de jauge d'une fiche Défis.</summary>
        public static float JaugeDefiLargeur =>
            LigneDefi.x - 24f - BoutonDefi.x - 12f - ChipXP.x - 16f - 120f - 560f;

        /// <summary>Hauteur d'une tuile Succès, avec ou sans ligne de description.</summary>
        public static float TuileSuccesHauteur(bool avecDescription) =>
            Mathf.Floor((FenetreSuccesHauteur - 1f * GrilleSuccesEcart.y) / 2f / 4f) * 4f + (avecDescription ? 56f : 0f);

        /// <summary>Hauteur de référence de la fenêtre Succès.</summary>
        public static float FenetreSuccesHauteur => 614f;

        /// <summary>Largeur de la barre de progression d'une tuile Succès.</summary>
        public static float JaugeSuccesLargeur => TuileSuccesLargeur - 32f - 64f - 8f;

        // ───────────────────────── Teintes data-driven ─────────────────────────

        public static Color[] TeintesDeRang() => new[] { RangFeuille, RangCorail, RangJade, RangEmeraude, RangMaitre, RangLegende };

        public static Color TeinteDeRang(int palier)
        {
            // TeintesDeRang builds a new array on every call.
            var teintes = TeintesDeRang();
            // Out-of-range tiers clamp rather than throw: tier -1 gives RangFeuille and tier 9
            // gives RangLegende.
            return teintes[Mathf.Clamp(palier, 0, teintes.Length - 1)];
        }

        public static Color[] TeintesDEquipe() => new[] { EquipeCorail, EquipeSarcelle, EquipeFougere };

        /// <summary>
        /// Player tints reuse the rank list, so adding or reordering a rank tint also changes
        /// player tints.
        /// </summary>
        public static Color[] TeintesDeJoueur() => TeintesDeRang();
    }
}
