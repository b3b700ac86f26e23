using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace SOLVEDEX.UI2
{
    /// <summary>Le budget d'une frame, partagé par des travaux qui tournent chacun dans leur coroutine.</summary>
    /// <remarks>
    ///  Sec et sans Unity.
    ///
    ///  La première unité passe toujours ; ensuite, on s'arrête dès que le temps écoulé plus l'unité la plus longue mesurée jusqu'ici atteint le budget.
    /// </remarks>
    public static class UI2Tranche
    {
        /// <summary>Fait avancer des unités jusqu'au bout, ou jusqu'à ce que le budget passe.</summary>
        /// <returns><c>true</c> si l'ouvrage est fini.</returns>
        public static bool Avancer(IEnumerator<bool> unites, double budgetMs)
        {
            // The clock starts here, so the budget counts only time spent inside this call.
            var pas = new UI2Tranche.Pas(budgetMs);
            while (pas.Encore())
            {
                // Le renvoyé de cette unité est ignoré.
                if (!unites.MoveNext())
                {
                    return true;
                }
            }
            // Budget ran out with units left; the caller resumes the same enumerator next frame.
            return false;
        }

        /// <summary>Les unités d'une coroutine, mesurées sur le temps réel passé depuis la création du pas.</summary>
        /// <remarks>
        ///  Le coût de l'unité la plus longue sert de réserve pour la suivante.
        /// </remarks>
        public struct Pas
        {
            private readonly System.Diagnostics.Stopwatch chrono;
            private readonly double budgetMs;
            private double debutDeLUnite;
            private double plusLongue;
            private int unites;

            public Pas(double budgetMs)
            {
                chrono = System.Diagnostics.Stopwatch.StartNew();
                this.budgetMs = budgetMs;
                debutDeLUnite = 0;
                plusLongue = 0;
                unites = 0;
            }

            /// <summary>Les unités comptées jusqu'ici.</summary>
            public int Unites => unites;

            /// <summary>Peut-on faire une unité de plus ?</summary>
            /// <remarks>
            ///  La première unité est toujours accordée. Aux suivantes, la durée de l'unité précédente met à jour la plus longue, et l'on refuse si le temps écoulé plus cette plus longue atteint le budget.
            /// </remarks>
            public bool Encore()
            {
                double maintenant = chrono.Elapsed.TotalMilliseconds;
                if (unites > 0)
                {
                    // The previous unit's duration is known only now, at the start of the next
                    // check.
                    plusLongue = Math.Max(plusLongue, maintenant - debutDeLUnite);
                    // Example: budget 2 ms, 1.5 ms elapsed, longest unit 0.6 ms gives 2.1 ≥ 2, so
                    // stop rather than risk overrunning.
                    if (maintenant + plusLongue >= budgetMs)
                    {
                        return false;
                    }
                }
                // This unit starts now; its cost is measured on the next call.
                debutDeLUnite = maintenant;
                unites++;
                return true;
            }
        }
    }
}
