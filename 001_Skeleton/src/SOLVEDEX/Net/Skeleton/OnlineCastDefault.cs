using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La créature par défaut que le service préfère pour le cast en ligne. Vide tant que rien
    /// n'est servi : le choix retombe alors sur le catalogue.
    /// </summary>
    public static class OnlineCastDefault
    {
        public const string Tag = "ONLINE_CAST_DEFAULT";
        public const int LongueurMaximum = 64;

        private static string preferred = string.Empty;

        /// <summary>Le slug préféré servi ; vide sans préférence.</summary>
        public static string Preferred => preferred;

        /// <summary>
        /// Pose la préférence servie ; un slug vide la retire. Faux pour un slug hors grammaire,
        /// la préférence précédente restant en place.
        /// </summary>
        public static bool SetPreferred(string slug, string source)
        {
            string propre = (slug ?? string.Empty).Trim();
            if (propre.Length > 0 && !SlugValide(propre))
            {
                Debug.LogWarning("[SOLVEDEXNet] " + Tag + " refus=slug-hors-grammaire source=" + (source ?? "-"));
                return false;
            }
            preferred = propre;
            return true;
        }

        /// <summary>Deux écritures du même slug : sans espaces autour, sans égard à la casse.</summary>
        public static bool SameSlug(string a, string b)
        {
            string gauche = (a ?? string.Empty).Trim();
            string droite = (b ?? string.Empty).Trim();
            return gauche.Length > 0 && string.Equals(gauche, droite, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SlugValide(string slug)
        {
            if (slug.Length > LongueurMaximum) return false;
            for (int i = 0; i < slug.Length; i++)
            {
                char c = slug[i];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            }
            return true;
        }
    }
}
