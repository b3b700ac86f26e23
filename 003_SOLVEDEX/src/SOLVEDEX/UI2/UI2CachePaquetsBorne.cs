/*
 * Keeps a cache of packages on disk, with each package in a directory under a root named by its
 * content hash. Installer checks a received package against an expected distribution hash and
 * either reuses an intact copy or installs a new one. Readers hold a shared ".lecture" file beside
 * a package directory, and any deletion must first open that same file exclusively, so a package
 * being read is never removed. All trimming runs inside an exclusive ".entretien.lock" file at the
 * root. ReserverReception trims the cache to leave room for an incoming reception, and Ranger
 * trims it to the full cap.
 */
using System;
using System.IO;
using SOLVEDEX.UI2;
using Refonte.Hermes;

namespace SOLVEDEX.UI2
{
    public static class UI2CachePaquetsBorne
    {
        /// <summary>
        /// Equals 201,326,592 + 4,096 = 201,330,688 bytes, which ReserverReception subtracts from
        /// the byte cap before trimming.
        /// </summary>
        public const long ReservationReception = 192L * 1024 * 1024 + 4096;
        private const string Entretien = ".entretien.lock";
        /// <summary>
        /// This suffix is added to a package directory's path, so the lock is a sibling file and
        /// not a file inside the directory.
        /// </summary>
        private const string Lecture = ".lecture";

        private static FileStream OuvrirEntretien(string racine)
        {
            Directory.CreateDirectory(racine);
            // FileShare.None makes this lock exclusive, so a second opener gets an IOException for
            // as long as the returned stream stays open.
            return new FileStream(Path.Combine(racine, Entretien), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public static IDisposable RetenirLecture(string dossier)
        {
            if (!Directory.Exists(dossier)) throw new IOException("paquet-absent-a-la-lecture");
            // Opening with FileShare.ReadWrite lets many readers hold the lock together, while any
            // exclusive open from a deleter fails.
            var verrou = new FileStream(dossier + Lecture, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // The directory can be removed between the first check and the open, so it is checked
            // again once the lock is held. Disposing the returned stream releases the read.
            if (!Directory.Exists(dossier)) { verrou.Dispose(); throw new IOException("paquet-evince-avant-la-lecture"); }
            return verrou;
        }

        /// <summary>Installe la réception dans le répertoire portant le nom de son contenu, sous le lecteur partagé.</summary>
        public static string Installer(string reception, string shaDistribution) { return Installer(UI2PaquetsDePersonnage.Racine, reception, shaDistribution); }
        public static string Installer(string racine, string reception, string shaDistribution)
        {
            // Validation of the reception also gives the package hash that names the target
            // directory.
            var paquet = HermesRuntimeCompilerCore.ValidatePackage(reception);
            if (!string.Equals(HermesRuntimeCompilerCore.ComputeDistributionHash(reception), shaDistribution, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("paquet-distribution-source-incoherente");
            var cible = HermesPackageCache.PathFor(racine, paquet.packageHash);
            // A copy that fails validation or has the wrong distribution hash throws
            // InvalidOperationException, which is swallowed so the code falls through to a fresh
            // install.
            if (Directory.Exists(cible))
            {
                // Un paquet déjà installé et intact est repris tel quel, lecture retenue pendant la vérification.
                using (RetenirLecture(cible))
                {
                    try
                    {
                        HermesRuntimeCompilerCore.ValidatePackage(cible, paquet.packageHash);
                        if (string.Equals(HermesRuntimeCompilerCore.ComputeDistributionHash(cible), shaDistribution, StringComparison.OrdinalIgnoreCase)) return cible;
                    }
                    catch (InvalidOperationException) { }
                }
            }
            // The exclusive lock keeps readers out while the package is replaced. If a reader
            // already holds it, the constructor throws an IOException and the install is
            // abandoned.
            using (new FileStream(cible + Lecture, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                cible = HermesPackageCache.Install(racine, reception, paquet.packageHash);
                // The installed copy is checked again, because Install can return a different path
                // from the one computed above.
                if (!string.Equals(HermesRuntimeCompilerCore.ComputeDistributionHash(cible), shaDistribution, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("paquet-distribution-installee-incoherente");
                return cible;
            }
        }

        /// <summary>Réserve la place de la réception sous le verrou d'entretien, tenu jusqu'à la
        /// libération du résultat. Un résultat absent laisse dans raison le motif du refus.</summary>
        public static IDisposable ReserverReception(out string raison)
        {
            // This default reason stays in place when any exception is caught below, for example
            // when the maintenance lock is held elsewhere.
            raison = "paquet-cache-occupe";
            FileStream verrou = null;
            try
            {
                verrou = OuvrirEntretien(UI2PaquetsDePersonnage.Racine);
                // Trimming below the cap frees space for the reception. With a cap of
                // 1,000,000,000 bytes, the target would be 798,669,312.
                if (!RangerSousVerrou(UI2PaquetsDePersonnage.Racine, UI2PaquetsDePersonnage.PlafondOctets - ReservationReception))
                {
                    raison = "paquet-cache-retenu-par-lecteurs";
                    verrou.Dispose();
                    return null;
                }
                // An empty reason marks success. The caller owns the returned lock and must
                // dispose it to end the reservation.
                raison = string.Empty;
                return verrou;
            }
            catch (Exception) { if (verrou != null) verrou.Dispose(); return null; }
        }

        /// <summary>Range la racine sous le verrou d'entretien ; un verrou occupé la laisse en l'état.</summary>
        public static void Ranger(string racine)
        {
            if (!Directory.Exists(racine)) return;
            // If another holder has the maintenance lock, the IOException is caught and the root
            // is left unchanged.
            try { using (OuvrirEntretien(racine)) RangerSousVerrou(racine, UI2PaquetsDePersonnage.PlafondOctets); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static long Poids(string chemin)
        {
            // Adds up the sizes of all files in every subdirectory, so an empty directory weighs
            // 0.
            return System.Linq.Enumerable.Sum(Directory.GetFiles(chemin, "*", SearchOption.AllDirectories), f => new FileInfo(f).Length);
        }

        /// <summary>Retire un paquet que personne ne lit. Le refus revient en faux : on ne bloque
        /// pas sur un rendu en cours.</summary>
        public static bool SupprimerSiLibre(string dossier)
        {
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return false;
            FileStream verrou = null;
            try
            {
                // Le verrou de lecture exclusif écarte tout lecteur pendant la suppression.
                verrou = new FileStream(dossier + Lecture, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // If a reader holds the lock, the constructor throws and false is returned before
                // anything is deleted.
                Directory.Delete(dossier, true);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally
            {
                if (verrou != null)
                {
                    verrou.Dispose();
                    // The lock file is deleted only after the stream is closed. If that deletion
                    // fails, the stale file is left for RangerSousVerrou to clear later.
                    try { File.Delete(dossier + Lecture); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>Poids, dossiers et liens bornés : ancien d'abord, épinglé jamais.</summary>
        private static bool RangerSousVerrou(string racine, long plafond)
        {
            var entrees = new System.Collections.Generic.List<Entree>();
            var pointeurs = new System.Collections.Generic.List<FileInfo>();
            var lesEpingles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lesPanachesEpingles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            UI2PaquetsDePersonnage.NomsEpingles(racine, lesEpingles, lesPanachesEpingles);
            foreach (var entree in Directory.GetFileSystemEntries(racine))
            {
                string nom = Path.GetFileName(entree);
                // The maintenance lock and the read locks are never counted or removed.
                if (nom == Entretien || nom.EndsWith(Lecture, StringComparison.Ordinal)) continue;
                bool estDossier = Directory.Exists(entree);
                var bareme = estDossier ? lesEpingles : lesPanachesEpingles;
                bool epingle = bareme.Contains(nom);
                if (epingle) continue; // ce qui est épinglé n'est jamais rangé
                if (!estDossier && nom.EndsWith(".lien", StringComparison.OrdinalIgnoreCase))
                {
                    // Un pointeur vers un paquet : invalide ou orphelin, il est supprimé ; sinon compté à part.
                    var pointeur = new FileInfo(entree);
                    // A pointer larger than 128 bytes reads as an empty hash, fails the pattern
                    // and is deleted.
                    string condensat = pointeur.Length <= 128 ? File.ReadAllText(entree).Trim() : string.Empty;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(condensat, "\\A[0-9a-fA-F]{64}\\z")
                        || !Directory.Exists(Path.Combine(racine, condensat))) { pointeur.Delete(); continue; }
                    pointeurs.Add(pointeur); continue;
                }
                entrees.Add(new Entree
                {
                    chemin = entree, dossier = estDossier, residu = !estDossier || nom.StartsWith(".", StringComparison.Ordinal) || nom.Contains(".partial-") || nom.Contains(".fetch-"),
                    octets = estDossier ? Poids(entree) : new FileInfo(entree).Length,
                    date = estDossier ? Directory.GetLastWriteTimeUtc(entree) : File.GetLastWriteTimeUtc(entree),
                });
            }
            // Les plus récents d'abord : seuls les derniers pointeurs sont gardés.
            pointeurs.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            // Only the newest PlafondPaquets × 2 pointers are kept. With a cap of 3 packages,
            // every pointer after the 6 newest is deleted.
            for (int i = UI2PaquetsDePersonnage.PlafondPaquets * 2; i < pointeurs.Count; i++) pointeurs[i].Delete();
            long total = System.Linq.Enumerable.Sum(entrees, e => e.octets) + System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(pointeurs, UI2PaquetsDePersonnage.PlafondPaquets * 2), f => f.Length);
            int paquets = System.Linq.Enumerable.Count(entrees, e => e.dossier && !e.residu);
            // Residue last written over an hour ago is deleted even when the cache is within both
            // caps.
            var limite = DateTime.UtcNow.AddHours(-1);
            // Résidus d'abord, puis les plus anciens.
            entrees.Sort((a, b) => a.residu != b.residu ? (a.residu ? -1 : 1) : a.date.CompareTo(b.date));
            foreach (var entree in entrees)
            {
                // An entry is skipped only when both caps are met and it is not stale residue.
                // Pinned entries never reach this list.
                if (total <= plafond && paquets <= UI2PaquetsDePersonnage.PlafondPaquets && !(entree.residu && entree.date < limite)) continue;
                FileStream verrou = null;
                try
                {
                    // Le verrou de lecture exclusif écarte les lecteurs du paquet supprimé.
                    if (entree.dossier) verrou = new FileStream(entree.chemin + Lecture, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    if (entree.dossier) Directory.Delete(entree.chemin, true); else File.Delete(entree.chemin);
                    total -= entree.octets;
                    if (entree.dossier && !entree.residu) paquets--;
                }
                catch (IOException) { } finally { if (verrou != null) verrou.Dispose(); }
            }
            // Pointeurs renvoyant vers un paquet disparu.
            foreach (var pointeur in System.Linq.Enumerable.Take(pointeurs, UI2PaquetsDePersonnage.PlafondPaquets * 2))
                if (File.Exists(pointeur.FullName))
                {
                    // Pointers are checked again because their target may just have been evicted
                    // above. Only the pointer's size is taken off the total.
                    string condensat = File.ReadAllText(pointeur.FullName).Trim();
                    if (!Directory.Exists(Path.Combine(racine, condensat))) { total -= pointeur.Length; pointeur.Delete(); }
                }
            // Les verrous qui ont survécu à leur paquet : on les efface si on les tient.
            foreach (string verrouNu in Directory.GetFiles(racine, "*" + Lecture))
            {
                if (Directory.Exists(verrouNu.Substring(0, verrouNu.Length - Lecture.Length))) continue;
                // An exclusive open with no exception shows that no one holds the orphaned lock,
                // so it can be deleted.
                try { using (new FileStream(verrouNu, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Delete(verrouNu); }
                catch (IOException) { }
            }
            // Returns false when locked readers or pinned entries keep the cache over either cap.
            // ReserverReception reports that as "paquet-cache-retenu-par-lecteurs".
            return total <= plafond && paquets <= UI2PaquetsDePersonnage.PlafondPaquets;
        }

        /// <summary>
        /// Holds one scanned entry: its path, whether it is a directory or residue, its size in
        /// bytes and its last write time in UTC.
        /// </summary>
        private sealed class Entree { public string chemin; public bool dossier, residu; public long octets; public DateTime date; }
    }
}
