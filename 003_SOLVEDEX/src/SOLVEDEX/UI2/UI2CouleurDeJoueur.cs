using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Couleur d'un joueur à l'écran.

    public static class UI2CouleurDeJoueur
    {
        public const string ReplyTag = "UI2_COULEUR_JOUEUR_REPLI";

        // Seuils de la teinte.
        public const float SeuilDesaturation = 0.85f;
        public const float SeuilEclaircissement = 0.75f;
        public const float RetraitDeSaturation = 0.1f;
        public const float PlancherDeLuminosite = 0.95f;
        public const float PlafondDeSaturation = 0.8f;
        // La bordure, un peu plus sombre que la teinte.
        public const float RetraitDeLuminosite = 0.28f;
        // L'halo, plus léger que le texte.
        public const float AlphaDuCercle = 0.5f;

        /// <summary>
        /// Ce que le catalogue sait de la créature portée, d'abord :
        /// l'équipe 1 prend la teinte basse, l'équipe 2 la teinte haute,
        /// les autres la teinte de surface.
        ///
        /// Si le catalogue ne connaît pas la créature, c'est la couleur
        /// d'équipe, ou la teinte de nuit relevée sans équipe.
        /// </summary>
        public static Color Source(string creature, int equipe)
        {
            // Plus de deux équipes : la couleur d'équipe.
            if (equipe > 2) return UI2BlocEquipe.CouleurDEquipe(equipe);

            // Teams 1 and 2 are the only ones that use the creature's own low and high tints; team
            // values 0 and below keep the surface tint when the catalogue knows the creature.
            Color sur, bas, haut;
            if (!UI2CreatureCatalog.CouleursDe(creature, out sur, out bas, out haut))
                return equipe <= 0 ? UI2Palette.Current.nightRaised
                                   : UI2BlocEquipe.CouleurDEquipe(equipe);

            if (equipe == 1) return bas;
            if (equipe == 2) return haut;
            return sur;
        }

        /// <summary>
        /// La teinte d'un joueur, rendue plus claire pour rester lisible
        /// en texte sur fond nuit.
        /// </summary>
        public static Color Claire(Color source)
        {
            var hsb = HSBColor.FromColor(source);
            // Brightness above 0.85 drops saturation by 0.1, so very bright tints read less harsh
            // as text; saturation can go below zero here.
            if (hsb.b > SeuilDesaturation) hsb.s -= RetraitDeSaturation;
            // Brightness under 0.75 is raised to at least 0.95 and saturation is capped at 0.8,
            // e.g. b=0.4, s=0.9 becomes b=0.95, s=0.8. Tints between 0.75 and 0.85 are left
            // unchanged.
            if (hsb.b < SeuilEclaircissement)
            {
                hsb.b = Mathf.Max(hsb.b, PlancherDeLuminosite);
                hsb.s = Mathf.Min(hsb.s, PlafondDeSaturation);
            }
            return HSBColor.ToColor(hsb);
        }

        /// <summary>
        /// La teinte d'un joueur, plus foncée et moins saturée, pour la bordure.
        /// </summary>
        public static Color Bordure(Color source)
        {
            var hsb = HSBColor.FromColor(source);
            // No clamping: a tint with brightness 0.2 ends at -0.08, so the result depends on how
            // HSBColor.ToColor treats negative values.
            hsb.b -= RetraitDeLuminosite;
            hsb.s -= RetraitDeSaturation;
            return HSBColor.ToColor(hsb);
        }

        /// <summary>
        /// Le cercle qui entoure un avatar : la teinte claire du joueur,
        /// à demi transparente.
        /// </summary>
        public static Color Cercle(Color source)
        {
            var teinte = Claire(source);
            // The alpha of the light tint is replaced outright, so any transparency in the source
            // is lost.
            return new Color(teinte.r, teinte.g, teinte.b, AlphaDuCercle);
        }
    }
}
