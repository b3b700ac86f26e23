/*
 * A pool of large byte arrays is reused across object loads. Louer hands out the best-fitting free
 * array or allocates a new one rounded up to a multiple of 1 MiB, and Rendre takes it back,
 * keeping at most Gardes spares. Leased arrays are tracked in a ConditionalWeakTable, so returning
 * an unknown or already-returned array throws. Lier ties a lease to a FabFichierLu, and Rendre
 * refuses while that file still reads or views the array. One lock guards the shared state and
 * counters.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SOLVEDEX.Assemblage.Fab2;
namespace SOLVEDEX.CreationDerivatives { public static class CreationDerivativesTampons {
    public const int Gardes = 3; static readonly object verrou = new object(); static readonly List<byte[]> libres = new List<byte[]>();
    // Bail v3 : la libération est explicite ; un tampon encore lié à une lecture en cours ne se rend pas.
    sealed class Location { public FabFichierLu Lie; }
    static ConditionalWeakTable<byte[], Location> loues = new ConditionalWeakTable<byte[], Location>();
    const int Grain = 1024 * 1024;
    public static int Alloues { get; private set; }
    public static int Reemployes { get; private set; }
    public static int EnCirculation { get; private set; }
    public static bool EstLoue(byte[] tampon) { if (tampon == null) return false; lock (verrou) return loues.TryGetValue(tampon, out _); }
    public static void Lier(byte[] tampon, FabFichierLu fichier) { lock (verrou) { if (!loues.TryGetValue(tampon, out var location)) throw new System.InvalidOperationException("tampon : lié sans être loué"); location.Lie = fichier; } }
    public static byte[] Louer(int octets) {
        lock (verrou) {
            int meilleur = -1;
            // Best fit picks the smallest free array at least as long as requested. For example,
            // for 3 MB it picks a 4 MiB array over an 8 MiB one.
            for (int i = 0; i < libres.Count; i++) if (libres[i].Length >= octets && (meilleur < 0 || libres[i].Length < libres[meilleur].Length)) meilleur = i;
            if (meilleur >= 0) { var tampon = libres[meilleur]; libres.RemoveAt(meilleur); Reemployes++; loues.Add(tampon, new Location()); EnCirculation++; return tampon; }
            Alloues++;
        }
        // For example, 1,500,000 bytes rounds up to 2,097,152, and 0 still gets one Grain. The
        // array itself is allocated outside the lock.
        long arrondi = ((long)octets + Grain - 1) / Grain * Grain;
        var neuf = new byte[System.Math.Max(Grain, (int)System.Math.Min(arrondi, int.MaxValue))];
        lock (verrou) { loues.Add(neuf, new Location()); EnCirculation++; }
        return neuf;
    }
    public static void Rendre(byte[] tampon) {
        if (tampon == null) return;
        lock (verrou) {
            if (!loues.TryGetValue(tampon, out var location)) throw new System.InvalidOperationException("tampon : rendu sans être prêté (rendu double ou tableau étranger)");
            if (location.Lie != null && (location.Lie.LecturesEnCours != 0 || location.Lie.AUneVueSur(tampon))) throw new System.InvalidOperationException("tampon : rendu pendant qu'une vue du fichier validé le lit encore");
            loues.Remove(tampon);
            EnCirculation--;
            libres.Add(tampon);
            // When a fourth spare arrives, the smallest spare is dropped, which may be the array
            // just returned.
            if (libres.Count <= Gardes) return;
            int plusPetit = 0; for (int i = 1; i < libres.Count; i++) if (libres[i].Length < libres[plusPetit].Length) plusPetit = i;
            libres.RemoveAt(plusPetit);
        }
    }
    /// <summary>Remet l'état global des tampons à zéro.</summary>
    public static void ReinitialiserPourLesBancs() { lock (verrou) { libres.Clear(); loues = new ConditionalWeakTable<byte[], Location>(); Alloues = 0; Reemployes = 0; EnCirculation = 0; } }
} }
