/*
 * Bounds the number of concurrent holders with a semaphore of nombre places. Prendre waits
 * asynchronously and then increments Prises; Rendre decrements and then releases, so every Prendre
 * needs exactly one matching Rendre.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Refonte.Hermes
{
    /// <summary>
    /// Places bornées pour les fabriques manifest concurrentes.
    /// </summary>
    internal sealed class HermesPlacesDeFabrique
    {
        private readonly SemaphoreSlim libres;
        private int prises;
        public HermesPlacesDeFabrique(int nombre) { libres = new SemaphoreSlim(nombre, nombre); }
        public int Prises { get { return Volatile.Read(ref prises); } }
        public async Task Prendre() { await libres.WaitAsync(); Interlocked.Increment(ref prises); }
        public void Rendre() { Interlocked.Decrement(ref prises); libres.Release(); }
    }
}
