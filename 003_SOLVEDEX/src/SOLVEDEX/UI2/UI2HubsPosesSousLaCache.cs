using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Réserve de cartes `CarteBoutique` pour les hubs, sans bloquer
    // l'ouverture de l'écran : tant que la brique n'est pas déjà chargée,
    // l'appelant est prévenu (false) et rien n'est lu sur le disque ici.
    public static class UI2HubsPosesSousLaCache
    {
        public const int CartesParPas = 3;

        public static bool ReserverDesCartes(UI2ReserveBriques reserve, Transform parent, int voulues)
        {
            return ReserverDesCartes(reserve, parent, voulues, 4d);
        }

        // Variante découpée par tranche : au plus `CartesParPas` cartes par
        // appel, et seulement tant que le budget en millisecondes le permet.
        public static bool ReserverDesCartes(UI2ReserveBriques reserve, Transform parent, int voulues, double budgetMs)
        {
            if (reserve == null || parent == null) return true;
            // The request is capped at 128 cards, so a larger count never asks the reserve for
            // more than that.
            voulues = Mathf.Min(voulues, 128);
            if (reserve.NombreLibres >= voulues) return true;
            // Brique pas encore chargée : l'appelant garde l'écran ouvert et
            // repeint une fois la réserve prête.
            if (!UI2Bricks.EstChargee("CarteBoutique")) return false;
            GameObject carte = UI2Bricks.Load("CarteBoutique");
            if (carte == null)
                return true;                            // inert headless path
            // This counts every live card of this prefab, not just the free ones; if there are
            // already enough, nothing is warmed.
            if (reserve.NombreDeVivantes(carte) >= voulues) return true;

            UI2Tranche.Pas pas = new UI2Tranche.Pas(budgetMs);
            // Each call adds at most CartesParPas (3) cards, one at a time, and checks the time
            // budget before each one. The caller keeps calling on later frames until this returns
            // true.
            for (int i = 0; i < CartesParPas && reserve.NombreDeVivantes(carte) < voulues; i++)
            {
                if (!pas.Encore()) break;
                // If a warm-up produces no card, the method gives up with true so the caller does
                // not wait on a reserve that cannot grow.
                if (reserve.Prechauffer(carte, parent, 1) <= 0) return true;
            }
            return reserve.NombreDeVivantes(carte) >= voulues;
        }
    }
}
