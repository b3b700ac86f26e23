/*
 * Remembers whether the creatures page has been visited. With an account it is kept in a
 * per-account local memory store that holds a single key; without one it is kept in a static flag
 * that lives only in memory. Faite and Marquer both look up the current account first, so the
 * answer follows account changes.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Retient, par compte, que la page des créatures a déjà été visitée.
    /// </summary>
    public static class UI2PremiereVisiteDesCreatures
    {
        public const string Tag = "UI2_PREMIERE_VISITE_CREATURES";

        public const string NomDuFichier = "creatures-visites.json";

        public const string Visitee = "visitee";

        private static readonly UI2MemoireLocaleParCompte memoire
            = new UI2MemoireLocaleParCompte(NomDuFichier, 1, Tag);

        /// <summary>La visite sans compte, gardée en mémoire seulement.</summary>
        private static bool faiteSansCompte;

        public static UI2MemoireLocaleParCompte Memoire
        {
            get { return memoire; }
        }

        public static bool Faite
        {
            get
            {
                string compte = UI2RecentsDeLaCollection.Compte();
                // Without an account, only the in-memory flag answers, so a visit made before
                // signing in is not carried into the account store.
                return compte != null ? memoire.Contient(compte, Visitee) : faiteSansCompte;
            }
        }

        public static void Marquer()
        {
            string compte = UI2RecentsDeLaCollection.Compte();
            if (compte == null)
            {
                faiteSansCompte = true;
                return;
            }
            memoire.Ranger(compte, Visitee, false, true);
        }

        public static void OublierPourLesBancs()
        {
            memoire.Oublier();
            // Clears the in-memory flag along with the store, so both paths start unvisited.
            faiteSansCompte = false;
        }
    }
}
