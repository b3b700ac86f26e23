/*
 * A step of a reading takes one of three forms. A point only marks progress; a computation carries
 * an action to run; a wait carries a completion test and a way to force completion. `Drainer`
 * consumes a step sequence synchronously: it runs each action before pulling the next step, and
 * forces each unfinished wait.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Un pas d'une relève : un point, un calcul ou une attente.</summary>
    public sealed class FabPas
    {
        public readonly string Quoi;
        public readonly Action HorsDuFil;
        public readonly Func<bool> Fini;
        public readonly Action Forcer;

        private FabPas(string quoi, Action horsDuFil, Func<bool> fini, Action forcer)
        {
            Quoi = quoi;
            HorsDuFil = horsDuFil;
            Fini = fini;
            Forcer = forcer;
        }

        public static FabPas Point(string quoi) { return new FabPas(quoi, null, null, null); }

        public static FabPas Calcul(string quoi, Action calcul) { return new FabPas(quoi, calcul, null, null); }

        /// <summary>Le pas dont l'instanciation est différée : `fini` observe la tâche, `forcer` la termine.</summary>
        public static FabPas Attente(string quoi, Func<bool> fini, Action forcer) { return new FabPas(quoi, null, fini, forcer); }

        public static void Drainer(IEnumerable<FabPas> etapes)
        {
            foreach (var pas in etapes)
            {
                // A step with neither an action nor a completion test is a point, and nothing is
                // done for it.
                if (pas.HorsDuFil != null) pas.HorsDuFil();
                else if (pas.Fini != null && !pas.Fini()) pas.Forcer();
            }
        }
    }
}
