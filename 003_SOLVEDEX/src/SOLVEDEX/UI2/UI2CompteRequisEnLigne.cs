/*
 * Tells the player that an online feature needs an account, and offers the account screen when it
 * can. Proposer picks the hosting or plain message, tries a confirm modal first and falls back to
 * a text alert. It logs which surface appeared and returns true only if one of the two modals
 * reported success.
 */
using SOLVEDEX.Net.Bootstrap;

namespace SOLVEDEX.UI2
{
    // Les fonctions en ligne qui exigent un compte : on le dit et l'on offre l'écran de
    // création du compte, à défaut une alerte ; on ne simule pas.
    public static class UI2CompteRequisEnLigne
    {
        public const string Tag = "UI2_COMPTE_REQUIS_EN_LIGNE";

        public const string TermeTitre = "ui2_compte_requis_titre";
        public const string TermeMessage = "ui2_compte_requis_message";
        public const string TermeMessageHeberger = "ui2_compte_requis_heberger_message";
        public const string TermeCreer = "ui2_compte_requis_creer";
        public const string TermePlusTard = "ui2_compte_requis_plus_tard";

        public const string TermeLegendeHebergerReserve = "ui2_rejoindre_heberger_reserve";
        public const string TermeLegendeHebergerOrdinaire = "ui2_rejoindre_heberger_resume";

        public static bool HebergementReserve => UI2Auth.EstInvite;

        // Le libellé qui accompagne l'hébergement : la légende réservée pour un invité,
        // la légende ordinaire sinon.
        public static string TermeDeLaLegendeDHeberger(bool invite)
        {
            return invite ? TermeLegendeHebergerReserve : TermeLegendeHebergerOrdinaire;
        }

        public static bool Proposer(string route, bool depuisHeberger)
        {
            var message = depuisHeberger ? TermeMessageHeberger : TermeMessage;
            // The confirm modal is tried only when a menu named UI2AccountScreen exists, because
            // its confirm action opens that menu.
            var ecranCompte = UI2Menus.Has("UI2AccountScreen");
            var pleine = ecranCompte
                && UI2ConfirmModal.DemanderAvecLibelles(
                    TermeTitre, message,
                    TermeCreer, TermePlusTard,
                    OuvrirLEcranDuCompte);
            // Example: confirm shown gives "offre-de-compte"; otherwise a shown alert gives
            // "alerte", and a failed alert gives "aucune".
            var surface = pleine ? "offre-de-compte" : "alerte";
            if (!pleine)
            {
                var raison = "online_compte_requis";
                // The alert gets already-resolved text, in the current language, with the reason
                // text for "online_compte_requis" passed to the resolver.
                pleine = UI2AlertModal.AnnoncerTexte(
                    TermeTitre,
                    UI2Strings.Resolve(message, UI2Strings.CurrentLanguageCode(),
                        UI2Capabilities.ReasonText(raison)),
                    raison);
                surface = pleine ? "alerte" : "aucune";
            }

            // An empty or null route is logged as "-".
            UnityEngine.Debug.LogWarning(
                $"[BBBUI2] {Tag} route={(string.IsNullOrEmpty(route) ? "-" : route)}"
                + $" ecran-compte={(ecranCompte ? 1 : 0)}"
                + $" surface={surface}");
            return pleine;
        }

        private static void OuvrirLEcranDuCompte()
        {
            // Whether the screen opened is only logged; Proposer has already returned by then.
            var ouvert = UI2Menus.Open("UI2AccountScreen");
            UnityEngine.Debug.Log(
                $"[BBBUI2] {Tag} action=creer-mon-compte ecran=UI2AccountScreen"
                + $" ouvert={(ouvert ? 1 : 0)}");
        }
    }
}
