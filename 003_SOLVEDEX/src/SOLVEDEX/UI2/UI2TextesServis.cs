using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Sélection + repli d’un texte servi « par langue » : la VALEUR injectée d’abord, sinon la clé de
    /// localisation (<see cref="UI2Strings.Resolve"/>), sinon le repli.
    /// </summary>
    public static class UI2TextesServis
    {
        /// <summary>Libellé servi > clé de localisation > repli, pour la langue courante (celle des libellés locaux).</summary>
        public static string Resoudre(UI2TexteServi titres, string terme, string repli)
        {
            return Resoudre(titres, terme, repli, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>Libellé servi > clé de localisation > repli, pour la langue d’AFFICHAGE fournie.</summary>
        public static string Resoudre(UI2TexteServi titres, string terme, string repli, string langue)
        {
            // Only null counts as absent, so a served empty string is returned as is and hides
            // both the localization key and the fallback.
            string servi = titres.Dans(langue);
            if (servi != null)
                return servi;
            // A null or empty key skips the lookup entirely and returns the fallback unchanged.
            return !string.IsNullOrEmpty(terme) ? UI2Strings.Resolve(terme, langue, repli) : repli;
        }

        /// <summary>Libellé servi > rendu local (déjà résolu) pour la langue fournie. <paramref name="local"/> n’est appelé QUE quand le libellé servi est absent pour cette langue.</summary>
        public static string Resoudre(UI2TexteServi titres, string langue, Func<string> local)
        {
            string servi = titres.Dans(langue);
            if (servi != null)
                return servi;
            // With no local builder the result is an empty string, not null, so callers can
            // display it without a check.
            return local != null ? local() : string.Empty;
        }
    }
}
