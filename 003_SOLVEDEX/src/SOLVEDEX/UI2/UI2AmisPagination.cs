using System;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La pagination des routes d'amitié : relire jusqu'au bout. La route
    /// sert 100 items au plus (« limit=100 ») et, quand il en reste, un
    /// curseur OPAQUE : on revient avec « cursor », on le met tel quel
    /// dans l'URL, jamais on ne le lit.
    /// </summary>
    public static class UI2AmisPagination
    {
        /// <summary>
        /// Sent as limit on every page request.
        /// </summary>
        public const int LimiteParPage = 100;
        public const int PlafondDesDemandesRecues = 500;
        public const int PlafondDesDemandesEnvoyees = 50;

        /// <summary>
        /// La requête d'une page de la liste des amis.
        /// </summary>
        public static string RouteDePage(string curseur)
        {
            return RouteDePageDe(UI2Amis.RouteListe, curseur);
        }

        /// <summary>
        /// Le plafond des demandes envoyées ou reçues.
        /// </summary>
        public static int PlafondDesDemandes(bool sortantes)
        {
            return sortantes ? PlafondDesDemandesEnvoyees : PlafondDesDemandesRecues;
        }

        /// <summary>
        /// La requête d'une page : la limite du serveur, puis le curseur
        /// s'il y en a un, encodé — c'est une chaîne servie dont on ne
        /// choisit pas le contenu.
        /// </summary>
        public static string RouteDePageDe(string routeDeBase, string curseur)
        {
            string route = routeDeBase + "?limit=" + LimiteParPage.ToString(CultureInfo.InvariantCulture);
            string enTete = (curseur ?? string.Empty).Trim();
            // A cursor that is only spaces is treated as absent, and the first page is requested.
            if (enTete.Length > 0) route = route + "&cursor=" + Uri.EscapeDataString(enTete);
            return route;
        }

        /// <summary>
        /// Le nombre de pages de 100 nécessaires pour épuiser le chiffre
        /// SERVI, plus une page de garde contre un curseur qui avancerait
        /// sans fin. Un chiffre non servi borne à deux pages.
        /// </summary>
        public static int PagesAuPlus(int plafondServi)
        {
            // Rounds up, then adds one guard page. Examples: 500 gives 5 + 1 = 6 pages, 50 gives
            // 2, 0 or below gives 2.
            return plafondServi <= 0 ? 2 : ((plafondServi + LimiteParPage - 1) / LimiteParPage) + 1;
        }

        /// <summary>
        /// La règle de continuation : arrêt sur un curseur vide ou une
        /// page vide, et au plus <see cref="PagesAuPlus"/> pages lues.
        /// </summary>
        public static bool DoitContinuer(
            string curseur, int pagesLues, int plafondServi, int itemsDeLaDernierePage)
        {
            // A missing cursor and a cursor that is only spaces both end the loop, whatever
            // remains.
            if (string.IsNullOrEmpty((curseur ?? string.Empty).Trim())) return false;
            // An empty page stops the loop even when a cursor is served, so a cursor that never
            // advances cannot loop on empty pages.
            if (itemsDeLaDernierePage <= 0) return false;

            // pagesLues counts the pages already read. With a ceiling of 50, reading stops after 2
            // pages.
            return pagesLues < PagesAuPlus(plafondServi);
        }
    }
}
