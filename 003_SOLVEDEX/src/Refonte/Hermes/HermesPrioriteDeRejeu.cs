/*
 * Tracks replay work in two ways: a process-wide count of open leases, read by EnCours, and an
 * async-local nesting depth, read by CetteOperationEstPrioritaire. Executer raises the depth for
 * its own async flow and holds a lease while awaiting the work, then restores both afterwards,
 * even when the work throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Refonte.Hermes
{
    /// <summary>
    /// Laisse le coût marginal d'un rejeu matérialisé devant les travaux de fond partagés.
    /// </summary>
    public static class HermesPrioriteDeRejeu
    {
        private sealed class Etat { public int nombre; }

        private static Etat courant = new Etat();
        private static readonly AsyncLocal<int> operation = new AsyncLocal<int>();

        public static bool EnCours => Volatile.Read(ref courant.nombre) > 0;
        public static bool CetteOperationEstPrioritaire => operation.Value > 0;

        public static async Task<T> Executer<T>(Func<Task<T>> travail)
        {
            var sonContexte = operation;
            int precedent = sonContexte.Value;
            sonContexte.Value = precedent + 1;
            try
            {
                using (Prendre()) return await travail();
            }
            finally
            {
                sonContexte.Value = precedent;
            }
        }

        public static IDisposable Prendre()
        {
            var sonEtat = courant;
            Interlocked.Increment(ref sonEtat.nombre);
            return new Bail(sonEtat);
        }

        private sealed class Bail : IDisposable
        {
            private Etat etat;
            public Bail(Etat etat) { this.etat = etat; }

            public void Dispose()
            {
                // Exchanging to null makes a second Dispose a no-op, and the decrement targets the
                // Etat captured in Prendre rather than whatever courant holds at that point.
                var restant = Interlocked.Exchange(ref etat, null);
                if (restant != null) Interlocked.Decrement(ref restant.nombre);
            }
        }
    }
}
