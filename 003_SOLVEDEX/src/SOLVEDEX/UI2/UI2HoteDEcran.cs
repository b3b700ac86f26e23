using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Le moyen de retenir l'écran qui contient un composant animé, sans le lui demander.</summary>
    /// <remarks>
    ///  Interrogé à chaque fois que le composant doit peindre — sans coût quand aucun écran n'est caché (`UI2MenuBase.EcransCaches`).
    ///
    ///  L'écran ancêtre (`GetComponentInParent`, inactifs compris) est cherché une seule fois, puis retenu.
    /// </remarks>
    public struct UI2HoteDEcran
    {
        private UI2MenuBase ecran;
        private bool resolu;

        /// <summary>Vrai si l'ancêtre-écran est en train de fondre ou caché.</summary>
        public bool EstCache(Component porteur)
        {
            // Fast path: while no screen is hidden, nothing is looked up, and the cached ancestor
            // stays unresolved until the first time one is.
            if (UI2MenuBase.EcransCaches == 0)
            {
                return false;
            }
            // The lookup runs once per struct copy; a copy taken before resolution will search
            // again on its own.
            if (!resolu)
            {
                // A null carrier resolves to no screen and is cached as such, so later calls stay
                // false even if it gains one.
                ecran = porteur != null ? porteur.GetComponentInParent<UI2MenuBase>(true) : null;
                resolu = true;
            }
            return ecran != null && ecran.EstCache;
        }
    }
}
