/*
 * Limits work to Places concurrent holders and queues the other requests by priority. Entrer
 * returns a place at once when a slot is free and nobody waits; otherwise it queues a request and
 * returns that request's pending task. Disposing a place calls Liberer, which hands the freed slot
 * to the best waiting request and completes its task outside the lock. Promouvoir raises waiting
 * requests with a given key to the first priority. The Max and Promotions counters record peaks
 * since the last reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Au plus deux places occupées à la fois ; les autres demandes attendent, par priorité puis ordre d'arrivée.</summary>
    public static class CreationDerivativesAdmission
    {
        /// <summary>Plus le nombre est bas, plus la demande passe tôt.</summary>
        public enum Priorite
        {
            Affichee = 0,
            Voisine = 1
        }

        public const int Places = 2;

        sealed class Demande
        {
            public string Cle;
            public Priorite Priorite;
            /// <summary>
            /// Arrival number taken from the shared counter. It breaks ties within a priority, so
            /// equal priorities are served first come, first served.
            /// </summary>
            public long Rang;
            /// <summary>
            /// RunContinuationsAsynchronously keeps the waiter's continuation from running inline
            /// on the thread that calls SetResult in Liberer.
            /// </summary>
            public TaskCompletionSource<IDisposable> Promesse;
        }

        sealed class Place : IDisposable
        {
            int liberee;
            /// <summary>
            /// Interlocked.Exchange makes Dispose idempotent: only the first call frees a slot, so
            /// disposing twice cannot release another holder's place.
            /// </summary>
            public void Dispose() { if (Interlocked.Exchange(ref liberee, 1) == 0) Liberer(); }
        }

        static readonly object verrou = new object();
        static int enCours;
        static long rang;
        static List<Demande> enAttente = new List<Demande>();

        /// <summary>Places occupées.</summary>
        public static int EnCours { get { lock (verrou) return enCours; } }
        public static int EnAttente { get { lock (verrou) return enAttente.Count; } }
        public static int MaxEnCours { get; private set; }
        public static int MaxEnAttente { get; private set; }
        public static int Promotions { get; private set; }

        public static Task<IDisposable> Entrer(string cle, Priorite priorite)
        {
            lock (verrou)
            {
                // The fast path also requires an empty queue, so a newcomer cannot overtake
                // requests that are already waiting.
                if (enCours < Places && enAttente.Count == 0)
                {
                    enCours++;
                    if (enCours > MaxEnCours) MaxEnCours = enCours;
                    return Task.FromResult<IDisposable>(new Place());
                }
                Demande demande = new Demande
                {
                    Cle = cle ?? string.Empty,
                    Priorite = priorite,
                    Rang = rang++,
                    Promesse = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously)
                };
                enAttente.Add(demande);
                if (enAttente.Count > MaxEnAttente) MaxEnAttente = enAttente.Count;
                return demande.Promesse.Task;
            }
        }

        /// <summary>Passe celles qui attendent en tête des prochaines attributions de place.</summary>
        public static void Promouvoir(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return;
            lock (verrou)
            {
                foreach (Demande demande in enAttente)
                {
                    // Une demande déjà affichée n'est pas recomptée.
                    if (demande.Priorite == Priorite.Affichee) continue;
                    if (!string.Equals(demande.Cle, cle, StringComparison.Ordinal)) continue;
                    // Only waiting requests change; admitted ones are unaffected. Every waiting
                    // request with the key is raised, and each one is counted once.
                    demande.Priorite = Priorite.Affichee;
                    Promotions++;
                }
            }
        }

        static void Liberer()
        {
            Demande prochain = null;
            lock (verrou)
            {
                // This guard keeps the count from going negative.
                if (enCours > 0) enCours--;
                if (enCours < Places && enAttente.Count > 0)
                {
                    // Scans for the lowest priority value, then the lowest rank. E.g. waiting
                    // A(Voisine, rang 3) and B(Affichee, rang 7) selects B, while two Voisine
                    // requests go by rang.
                    int meilleur = 0;
                    for (int i = 1; i < enAttente.Count; i++)
                    {
                        Demande candidat = enAttente[i], actuel = enAttente[meilleur];
                        if (candidat.Priorite < actuel.Priorite || (candidat.Priorite == actuel.Priorite && candidat.Rang < actuel.Rang))
                            meilleur = i;
                    }
                    prochain = enAttente[meilleur];
                    enAttente.RemoveAt(meilleur);
                    // The freed slot passes directly to the chosen request, so enCours is raised
                    // again before leaving the lock.
                    enCours++;
                    if (enCours > MaxEnCours) MaxEnCours = enCours;
                }
            }
            // Completing outside the lock means nothing attached to the task runs while verrou is
            // held.
            if (prochain != null) prochain.Promesse.SetResult(new Place());
        }

        /// <summary>Remet les mesures à zéro sans toucher aux places en cours.</summary>
        public static void RemettreLesMesuresAZero()
        {
            // Peaks restart from the current values rather than zero, so they stay consistent with
            // places and requests that are still live.
            lock (verrou) { MaxEnCours = enCours; MaxEnAttente = enAttente.Count; Promotions = 0; }
        }
    }
}
