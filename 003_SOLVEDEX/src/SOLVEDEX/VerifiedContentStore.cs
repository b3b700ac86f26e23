/*
 * Installs a release's content files into a local store, checking each file's length and SHA-256
 * against a manifest, and also plans, rechecks and cleans up that store. Install judges every
 * manifest entry in parallel through JugerEnParallele. A file that is already correct stays where
 * it is. Otherwise a matching copy is taken from another release (same path first, then any path
 * with the same hash and length found by DonneursParContenu), and failing that the file is read
 * from an IContentOrigin; each new file passes through a per-install staging directory before
 * PlaceAtomically puts it in place. Plan makes the same three-way choice without writing, and
 * Verify and VerifyLengths recheck an installed release. NettoyerLesStagingsOrphelins removes
 * staging directories left behind, and PurgerLesReleasesInutiles renames old releases into a trash
 * directory before deleting them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLVEDEX
{
    public static class VerifiedContentStore
    {
        /// <summary>
        /// The three outcome codes of an entry in Install start at 1, so the byte array's default 0
        /// marks an entry that was never judged; the tally after judging turns that into an
        /// InvalidOperationException.
        /// </summary>
        private const byte GesteDejaEnPlace = 1;
        private const byte GesteReprisLocalement = 2;
        private const byte GesteLuALOrigine = 3;

        /// <summary>
        /// Install names its staging directory with this prefix plus a Guid in "N" format, which is
        /// exactly what EstUnNomDeStaging accepts, so NettoyerLesStagingsOrphelins can find it when
        /// the finally that deletes it never ran.
        /// </summary>
        public const string PrefixeDuStaging = ".staging-";
        /// <summary>
        /// Prefix of every journal line written by the purge, including the line that reports an
        /// interrupted purge.
        /// </summary>
        public const string JournalDePurge = "SOLVEDEX_MAGASIN_PURGE";
        /// <summary>
        /// Trash directory directly under ContentStore.Base; Purger renames releases into it before
        /// deleting them and empties it at the start of each purge.
        /// </summary>
        public const string DossierDeLaCorbeille = ".corbeille";
        /// <summary>
        /// Upper bound for the default degree computed by DegreDeVerification; an explicit degree
        /// passed to Install or Verify is clamped only by the entry count.
        /// </summary>
        public const int DegreMaxDeVerification = 8;

        /// <summary>
        /// One hour: a staging directory or purge candidate whose newest timestamp anywhere in its
        /// tree is younger than this is kept, as the journal says, because an install may still be
        /// writing to it.
        /// </summary>
        public static readonly TimeSpan AgeDUnStagingOrphelin = TimeSpan.FromHours(1d);

        /// <summary>
        /// Optional callbacks, read into a local before each use; volatile so a value set on one
        /// thread is seen by worker threads and by later calls.
        /// </summary>
        private static volatile Action<string> s_temoinDePurge;
        private static volatile Action<int> s_avantLeDemarrageDUnFil;
        private static volatile Action<string> s_temoinDeHachage;

        /// <summary>
        /// Reads the manifest from the origin and installs with the default parallel degree from
        /// DegreDeVerification.
        /// </summary>
        public static InstallReport Install(IContentOrigin origin, out ContentReleaseManifest manifest, Action<long> octetsJuges = null)
        {
            return Install(origin, out manifest, octetsJuges, DegreDeVerification);
        }

        public static InstallReport Install(IContentOrigin origin, out ContentReleaseManifest manifest, Action<long> octetsJuges, int degre)
        {
            if (origin == null) throw new ArgumentNullException("origin");
            // manifest is assigned before the install starts, so if Install then throws, the
            // caller's variable already holds the parsed manifest.
            manifest = ContentReleaseManifest.Parse(origin.ReadManifestJson());
            return Install(origin, manifest, octetsJuges, degre);
        }

        /// <summary>
        /// Brings every manifest file into the release directory and reports how each got there. On
        /// failure it throws the exception of the lowest-index failing entry, for example
        /// ContentRejectedException when content does not match, and files already placed stay in
        /// place.
        /// </summary>
        public static InstallReport Install(IContentOrigin origin, ContentReleaseManifest manifest, Action<long> octetsJuges, int degre)
        {
            if (origin == null) throw new ArgumentNullException("origin");
            if (manifest == null) throw new ArgumentNullException("manifest");

            ContentReleaseManifest installe = manifest;
            string releaseDirectory = ContentStore.ReleaseDirectory(installe.release);
            // The release directory must exist first because the staging directory is created
            // inside it, which keeps each temporary file in the same tree as its destination.
            Directory.CreateDirectory(releaseDirectory);

            InstallReport report = new InstallReport();
            report.releaseId = installe.release;
            report.filesTotal = installe.files.Count;

            // The content index of other releases is built once, before judging, and only read by
            // the workers; releases written during this install are not in it.
            DonneursParContenu parContenu = DonneursParContenu.Construire(installe.release);
            // A fresh Guid per call, so two installs of the same release running at once get
            // separate staging directories.
            string staging = Path.Combine(releaseDirectory, PrefixeDuStaging + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);

            // One outcome per manifest index; each worker writes only the slot of the index it is
            // judging.
            byte[] gestes = new byte[installe.files.Count];
            // Serializes origin.CopyTo so the origin serves one file at a time, while hashing and
            // placement of other entries still run in parallel.
            object origineUneALaFois = new object();
            try
            {
                // Each index goes through three checks in order and stops at the first that
                // succeeds: already correct on disk, copy from another release, read from the
                // origin.
                JugerEnParallele(installe.files.Count, degre, i =>
                {
                    ContentReleaseManifest.Entry entry = installe.files[i];
                    // Manifest paths use '/' as separator; they are converted for the local file
                    // system.
                    string file = Path.Combine(releaseDirectory, entry.path.Replace('/', Path.DirectorySeparatorChar));
                    // A file that already matches length and SHA-256 is left untouched, so
                    // rerunning an install after a failure skips everything already placed.
                    if (File.Exists(file) && Matches(file, entry))
                    {
                        gestes[i] = GesteDejaEnPlace;
                        Signaler(octetsJuges, entry.length);
                        return;
                    }

                    // Only reached when the file in place is missing or wrong; a returned donor
                    // has already passed a full length and hash check.
                    string donneur = FindInOtherReleases(installe.release, entry, parContenu);
                    if (donneur != null)
                    {
                        // Temporary files are named by manifest index, so workers never share a
                        // staging file and the name never contains the entry's path.
                        string adopted = Path.Combine(staging, i.ToString(CultureInfo.InvariantCulture) + ".adopted");
                        // Copy, not move, so the donor release keeps its file; the copy is checked
                        // again because the donor can change between its check and the copy.
                        File.Copy(donneur, adopted, true);
                        string raisonAdoption;
                        if (!Matches(adopted, entry, out raisonAdoption))
                        {
                            File.Delete(adopted);
                            // A copied donor that no longer matches fails the whole install with
                            // the detail in the reason; no fallback to the origin is tried.
                            throw new ContentRejectedException(entry.path, "reprise locale refusée (" + raisonAdoption + ")");
                        }
                        PlaceAtomically(adopted, file);
                        gestes[i] = GesteReprisLocalement;
                        Signaler(octetsJuges, entry.length);
                        return;
                    }

                    string part = Path.Combine(staging, i.ToString(CultureInfo.InvariantCulture) + ".part");
                    lock (origineUneALaFois)
                    {
                        // The origin writes into staging, not into the release directory, so a
                        // partial or wrong transfer never replaces a file already in place.
                        origin.CopyTo(entry.path, part);
                    }
                    string raison;
                    // Content from the origin is accepted only if its length and SHA-256 match the
                    // manifest; otherwise the temporary is removed and the entry fails.
                    if (!Matches(part, entry, out raison))
                    {
                        File.Delete(part);
                        throw new ContentRejectedException(entry.path, raison);
                    }
                    PlaceAtomically(part, file);
                    gestes[i] = GesteLuALOrigine;
                    Signaler(octetsJuges, entry.length);
                });
            }
            finally
            {
                // Removes the staging directory whether judging succeeded or failed; files already
                // moved into the release directory stay there.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }

            // Counts are tallied here, after all workers have finished and in manifest order, so
            // the report and its path lists do not depend on which thread finished first.
            for (int i = 0; i < installe.files.Count; i++)
            {
                ContentReleaseManifest.Entry entry = installe.files[i];
                switch (gestes[i])
                {
                    case GesteDejaEnPlace:
                        report.filesAlreadyPresent++;
                        report.bytesAlreadyPresent += entry.length;
                        break;
                    case GesteReprisLocalement:
                        report.filesAdoptedLocally++;
                        report.bytesAdoptedLocally += entry.length;
                        report.adoptedPaths.Add(entry.path);
                        break;
                    case GesteLuALOrigine:
                        report.filesTransferred++;
                        report.bytesTransferred += entry.length;
                        report.transferredPaths.Add(entry.path);
                        break;
                    default:
                        // An entry still at 0 has no outcome; the report is refused rather than
                        // returned with missing files.
                        throw new InvalidOperationException("Installation : le fichier " + entry.path + " n'a pas été jugé.");
                }
            }
            return report;
        }

        // Les noms acceptés sont ceux que crée `Install` :
        // `.staging-` suivi de 32 chiffres hexadécimaux minuscules.
        public static bool EstUnNomDeStaging(string nom)
        {
            if (nom == null || nom.Length != PrefixeDuStaging.Length + 32 || !nom.StartsWith(PrefixeDuStaging, StringComparison.Ordinal))
                return false;
            for (int i = PrefixeDuStaging.Length; i < nom.Length; i++)
            {
                char c = nom[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Scans each release directory for staging directories and deletes those whose newest
        /// timestamp is at least an hour before maintenantUtc. Every decision and every I/O or
        /// access error becomes one journal line, and such errors are not thrown.
        /// </summary>
        public static List<string> NettoyerLesStagingsOrphelins(DateTime maintenantUtc)
        {
            List<string> journal = new List<string>();
            string[] releases;
            try
            {
                string racine = Path.Combine(ContentStore.Base, "releases");
                // No releases directory yet means nothing to clean and an empty journal.
                if (!Directory.Exists(racine)) return journal;
                releases = Directory.GetDirectories(racine);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                journal.Add("STAGING_ORPHELINS_ILLISIBLES raison=" + ex.GetType().Name);
                return journal;
            }

            foreach (string release in releases)
            {
                string[] dossiers;
                try
                {
                    // A release that cannot be listed is logged and skipped; the other releases
                    // are still scanned.
                    dossiers = Directory.GetDirectories(release);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    journal.Add("STAGING_ORPHELINS_ILLISIBLES release=" + Path.GetFileName(release) + " raison=" + ex.GetType().Name);
                    continue;
                }

                foreach (string dossier in dossiers)
                {
                    string nom = Path.GetFileName(dossier);
                    // Only names exactly matching Install's pattern are considered; any other
                    // subdirectory of a release, including its content, is never touched.
                    if (!EstUnNomDeStaging(nom)) continue;

                    string contexte = "release=" + Path.GetFileName(release) + " dossier=" + nom;
                    try
                    {
                        // A staging-named entry that is a reparse point is neither followed nor
                        // deleted.
                        if ((File.GetAttributes(dossier) & FileAttributes.ReparsePoint) != 0)
                        {
                            journal.Add("STAGING_ORPHELIN_IGNORE " + contexte + " raison=point-d-analyse");
                            continue;
                        }
                        // Age is measured from the newest write or creation time anywhere in the
                        // tree, so an install still writing files keeps its staging young.
                        // Example: directory created 3 hours ago, last file written 10 minutes
                        // ago, age 10 minutes, kept.
                        TimeSpan age = maintenantUtc - DerniereModificationUtc(dossier);
                        // Whole minutes rounded down, used only in the journal; the comparison
                        // below uses the exact TimeSpan.
                        string minutes = Math.Floor(age.TotalMinutes).ToString(CultureInfo.InvariantCulture);
                        if (age < AgeDUnStagingOrphelin)
                        {
                            journal.Add("STAGING_RECENT_GARDE " + contexte + " age_min=" + minutes + " consequence=une-installation-peut-etre-en-cours");
                            continue;
                        }
                        // Deleted recursively; if this fails the error is logged and the directory
                        // stays for a later call.
                        Directory.Delete(dossier, true);
                        journal.Add("STAGING_ORPHELIN_SUPPRIME " + contexte + " age_min=" + minutes);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        journal.Add("STAGING_ORPHELIN_NON_SUPPRIME " + contexte + " raison=" + ex.GetType().Name + " consequence=retente-au-prochain-demarrage");
                    }
                }
            }
            return journal;
        }

        /// <summary>
        /// Newest of the directory's own write and creation times and those of every entry beneath
        /// it, at any depth.
        /// </summary>
        private static DateTime DerniereModificationUtc(string dossier)
        {
            DirectoryInfo info = new DirectoryInfo(dossier);
            DateTime derniere = Max(info.LastWriteTimeUtc, info.CreationTimeUtc);
            foreach (FileSystemInfo entree in info.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                derniere = Max(derniere, Max(entree.LastWriteTimeUtc, entree.CreationTimeUtc));
            }
            return derniere;
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        /// <summary>
        /// Runs the purge and turns any exception that escapes it into a final journal line, so the
        /// caller always gets a journal; lines written before the failure are kept and nothing
        /// already removed comes back.
        /// </summary>
        public static List<string> PurgerLesReleasesInutiles(DateTime maintenantUtc, string active, string jouee)
        {
            List<string> journal = new List<string>();
            try
            {
                Purger(maintenantUtc, active, jouee, journal);
            }
            catch (Exception ex)
            {
                journal.Add(JournalDePurge + " interrompue erreur=" + ex.GetType().Name + " consequence=ce-qui-n-est-pas-encore-supprime-reste");
            }
            return journal;
        }

        public static bool EstUneEntreeDeCorbeille(string nom)
        {
            if (string.IsNullOrEmpty(nom)) return false;
            // Trash entries are named '<release id>.<32 lowercase hex digits>' by Purger;
            // splitting at the last dot lets a release id contain dots. A leading dot (index 0) or
            // no dot (-1) is rejected, and the part before the dot must pass
            // ContentStore.IsSafeReleaseId.
            int point = nom.LastIndexOf('.');
            if (point <= 0 || nom.Length - point - 1 != 32 || !ContentStore.IsSafeReleaseId(nom.Substring(0, point)))
                return false;
            for (int i = point + 1; i < nom.Length; i++)
            {
                char c = nom[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Callback run by Purger with "(debut)" at its start and with each candidate's full path
        /// before that candidate is scanned and moved; null disables it.
        /// </summary>
        public static Action<string> TemoinDePurgePourLesBancs
        {
            get { return s_temoinDePurge; }
            set { s_temoinDePurge = value; }
        }

        private static void TemoinDePurge(string chemin)
        {
            // Read once into a local, so a concurrent reset to null between the test and the call
            // cannot cause a null call.
            Action<string> temoin = s_temoinDePurge;
            if (temoin != null) temoin(chemin);
        }

        /// <summary>
        /// Returns the first listed path that is a reparse point, or null; paths that do not exist
        /// are skipped, and any other error from reading attributes goes to the caller.
        /// </summary>
        private static string PremierPointDAnalyse(params string[] chemins)
        {
            foreach (string chemin in chemins)
            {
                FileAttributes attributs;
                try
                {
                    attributs = File.GetAttributes(chemin);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
                if ((attributs & FileAttributes.ReparsePoint) != 0) return chemin;
            }
            return null;
        }

        private static void Purger(DateTime maintenantUtc, string active, string jouee, List<string> journal)
        {
            // Reported before any check, so the callback runs even when the purge then does
            // nothing.
            TemoinDePurge("(debut)");
            // An invalid active id stops the purge before the store is read, so nothing is
            // deleted.
            if (!ContentStore.IsSafeReleaseId(active))
            {
                journal.Add(JournalDePurge + " rien raison=release-active-inconnue consequence=rien-n-est-supprime");
                return;
            }

            string corbeille;
            string[] releases;
            try
            {
                string racine = ContentStore.Base;
                corbeille = Path.Combine(racine, DossierDeLaCorbeille);
                string dossierDesReleases = Path.Combine(racine, "releases");
                // If the store root, its releases directory or the trash is a reparse point, the
                // whole purge stops, since every later deletion happens beneath these paths.
                string lien = PremierPointDAnalyse(racine, dossierDesReleases, corbeille);
                if (lien != null)
                {
                    journal.Add(JournalDePurge + " rien raison=point-d-analyse chemin=" + lien + " consequence=rien-n-est-supprime");
                    return;
                }
                // The trash is emptied before new releases are moved into it, so entries left by
                // an earlier failed delete are retried here.
                ViderLaCorbeille(corbeille, journal);
                if (!Directory.Exists(dossierDesReleases)) return;
                releases = Directory.GetDirectories(dossierDesReleases);
            }
            catch (Exception ex)
            {
                // Any failure up to here, including listing the trash or the releases, ends the
                // purge with nothing further deleted.
                journal.Add(JournalDePurge + " rien raison=magasin-illisible erreur=" + ex.GetType().Name + " consequence=rien-n-est-supprime");
                return;
            }

            List<KeyValuePair<string, DateTime>> candidates = new List<KeyValuePair<string, DateTime>>();
            // Every kept release is recorded with a reason tag and listed in the final summary
            // line.
            List<string> gardees = new List<string> { "active:" + active };
            if (!string.IsNullOrEmpty(jouee)) gardees.Add("jouee:" + jouee);

            foreach (string release in releases)
            {
                string nom = Path.GetFileName(release);
                // The active release and the one named by jouee are compared case-insensitively
                // and never become candidates; jouee may be null or empty, in which case only the
                // active one is protected by name.
                if (string.Equals(nom, active, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(jouee) && string.Equals(nom, jouee, StringComparison.OrdinalIgnoreCase)) continue;
                // Directories whose names are not valid release ids, that are reparse points or
                // that have no manifest.json are kept; only the rest become candidates, dated by
                // their manifest's last write time.
                if (!ContentStore.IsSafeReleaseId(nom))
                {
                    gardees.Add(nom + "(nom-inconnu)");
                    continue;
                }
                try
                {
                    if ((File.GetAttributes(release) & FileAttributes.ReparsePoint) != 0)
                    {
                        gardees.Add(nom + "(point-d-analyse)");
                        continue;
                    }
                    string manifeste = Path.Combine(release, "manifest.json");
                    if (!File.Exists(manifeste))
                    {
                        gardees.Add(nom + "(sans-manifeste)");
                        continue;
                    }
                    candidates.Add(new KeyValuePair<string, DateTime>(release, File.GetLastWriteTimeUtc(manifeste)));
                }
                catch (Exception ex)
                {
                    gardees.Add(nom + "(illisible)");
                    journal.Add(JournalDePurge + " release=" + nom + " erreur=" + ex.GetType().Name + " consequence=gardee");
                }
            }

            // Candidates with the newest manifest time are kept as the previous release. Example:
            // manifests written at 10:00, 12:00 and 12:00, so both 12:00 releases are kept and
            // only the 10:00 one may be removed. With no candidates the loops below do nothing.
            DateTime plusRecente = DateTime.MinValue;
            foreach (KeyValuePair<string, DateTime> candidate in candidates)
            {
                plusRecente = Max(plusRecente, candidate.Value);
            }

            long octetsLiberes = 0L;
            int supprimees = 0;
            foreach (KeyValuePair<string, DateTime> candidate in candidates)
            {
                string nom = Path.GetFileName(candidate.Key);
                if (candidate.Value == plusRecente)
                {
                    gardees.Add("precedente:" + nom);
                    continue;
                }
                try
                {
                    TemoinDePurge(candidate.Key);
                    long octets;
                    int fichiers;
                    DateTime derniere;
                    // One walk of the tree serves three checks: any reparse point inside keeps the
                    // release, bytes and files are summed for the journal, and the newest
                    // timestamp is found.
                    if (!ArbreSansLien(candidate.Key, out octets, out fichiers, out derniere))
                    {
                        gardees.Add(nom + "(point-d-analyse)");
                        continue;
                    }
                    // A release with anything written or created within the last hour is kept,
                    // using the same threshold as staging cleanup.
                    if (maintenantUtc - derniere < AgeDUnStagingOrphelin)
                    {
                        gardees.Add(nom + "(recente)");
                        continue;
                    }
                    Directory.CreateDirectory(corbeille);
                    // The trash name is the release name plus a fresh Guid, matching
                    // EstUneEntreeDeCorbeille, so the same release name purged twice gets distinct
                    // entries.
                    string entree = Path.Combine(corbeille, nom + "." + Guid.NewGuid().ToString("N"));
                    try
                    {
                        // The rename takes the release out of releases in one step; if it fails,
                        // the release stays whole and is logged as in use. A recursive delete that
                        // stops partway then leaves its remains in the trash, not among the
                        // releases that Install and Plan search for donors.
                        Directory.Move(candidate.Key, entree);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        gardees.Add(nom + "(en-usage)");
                        continue;
                    }
                    // The release counts as removed once moved: its bytes are reported as freed
                    // even if the delete below fails, and ViderLaCorbeille retries that entry at
                    // the next purge.
                    supprimees++;
                    octetsLiberes += octets;
                    journal.Add(JournalDePurge + " release=" + nom + " octets=" + octets.ToString(CultureInfo.InvariantCulture) + " fichiers=" + fichiers.ToString(CultureInfo.InvariantCulture));
                    try
                    {
                        Directory.Delete(entree, true);
                    }
                    catch (Exception ex)
                    {
                        journal.Add(JournalDePurge + " corbeille=" + Path.GetFileName(entree) + " erreur=" + ex.GetType().Name + " consequence=efface-au-prochain-demarrage");
                    }
                }
                catch (Exception ex)
                {
                    // Any other error for this candidate keeps it and logs the exception type; the
                    // loop continues with the next candidate.
                    gardees.Add(nom + "(illisible)");
                    journal.Add(JournalDePurge + " release=" + nom + " erreur=" + ex.GetType().Name + " consequence=gardee");
                }
            }

            // Final summary: number removed, bytes freed, and every kept release with its tag,
            // comma-separated.
            journal.Add(JournalDePurge + " bilan releases_supprimees=" + supprimees.ToString(CultureInfo.InvariantCulture) + " octets_liberes=" + octetsLiberes.ToString(CultureInfo.InvariantCulture) + " gardees=" + string.Join(",", gardees.ToArray()));
        }

        /// <summary>
        /// Iterative depth-first walk with an explicit stack. Returns false at the first entry that
        /// is a reparse point, without entering it, leaving the out values partial; the root itself
        /// is not tested for that here, so callers test it first. Otherwise octets and fichiers
        /// total every file, and derniere is the newest write or creation time, root included.
        /// </summary>
        private static bool ArbreSansLien(string dossier, out long octets, out int fichiers, out DateTime derniere)
        {
            octets = 0L;
            fichiers = 0;
            DirectoryInfo racine = new DirectoryInfo(dossier);
            derniere = Max(racine.LastWriteTimeUtc, racine.CreationTimeUtc);
            Stack<DirectoryInfo> aVisiter = new Stack<DirectoryInfo>();
            aVisiter.Push(racine);
            while (aVisiter.Count > 0)
            {
                foreach (FileSystemInfo entree in aVisiter.Pop().GetFileSystemInfos())
                {
                    if ((entree.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    derniere = Max(derniere, Max(entree.LastWriteTimeUtc, entree.CreationTimeUtc));
                    DirectoryInfo sousDossier = entree as DirectoryInfo;
                    if (sousDossier != null)
                    {
                        aVisiter.Push(sousDossier);
                    }
                    else
                    {
                        FileInfo fichier = entree as FileInfo;
                        if (fichier != null)
                        {
                            octets += fichier.Length;
                            fichiers++;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes each well-named trash entry whose tree holds no reparse point; unknown names and
        /// trees with links stay, with a journal line. An error on one entry is logged and the next
        /// is tried, while an error listing the trash itself reaches Purger.
        /// </summary>
        private static void ViderLaCorbeille(string corbeille, List<string> journal)
        {
            if (!Directory.Exists(corbeille)) return;
            foreach (string dossier in Directory.GetDirectories(corbeille))
            {
                string nom = Path.GetFileName(dossier);
                try
                {
                    if (!EstUneEntreeDeCorbeille(nom))
                    {
                        journal.Add(JournalDePurge + " corbeille=" + nom + " raison=nom-inconnu consequence=garde");
                        continue;
                    }
                    if ((File.GetAttributes(dossier) & FileAttributes.ReparsePoint) != 0)
                    {
                        journal.Add(JournalDePurge + " corbeille=" + nom + " raison=point-d-analyse consequence=garde");
                        continue;
                    }
                    long octets;
                    int fichiers;
                    DateTime derniere;
                    if (!ArbreSansLien(dossier, out octets, out fichiers, out derniere))
                    {
                        journal.Add(JournalDePurge + " corbeille=" + nom + " raison=point-d-analyse consequence=garde");
                        continue;
                    }
                    Directory.Delete(dossier, true);
                    journal.Add(JournalDePurge + " corbeille=" + nom + " octets=" + octets.ToString(CultureInfo.InvariantCulture) + " consequence=efface");
                }
                catch (Exception ex)
                {
                    journal.Add(JournalDePurge + " corbeille=" + nom + " erreur=" + ex.GetType().Name + " consequence=retente-au-prochain-demarrage");
                }
            }
        }

        /// <summary>
        /// Sequential dry run of Install's three-way decision: nothing is copied or written, but
        /// every local file and donor candidate is hashed. Install does not take the plan and
        /// decides again, so its outcome can differ if the store changes in between.
        /// </summary>
        public static InstallPlan Plan(ContentReleaseManifest manifest)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            string release = ContentStore.ReleaseDirectory(manifest.release);
            InstallPlan plan = new InstallPlan();
            plan.releaseId = manifest.release;
            DonneursParContenu parContenu = DonneursParContenu.Construire(manifest.release);
            for (int i = 0; i < manifest.files.Count; i++)
            {
                ContentReleaseManifest.Entry entry = manifest.files[i];
                // bytesTotal counts every entry, so it equals the sum of the three category
                // totals.
                plan.bytesTotal += entry.length;
                string file = Path.Combine(release, entry.path.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(file) && Matches(file, entry))
                {
                    // dispositions is keyed case-insensitively; two manifest paths differing only
                    // in case share one key and the later entry's disposition stays, while the
                    // byte totals count both.
                    plan.dispositions[entry.path] = FileDisposition.AlreadyPresent;
                    plan.bytesAlreadyPresent += entry.length;
                }
                else if (FindInOtherReleases(manifest.release, entry, parContenu) != null)
                {
                    plan.dispositions[entry.path] = FileDisposition.AdoptableLocally;
                    plan.bytesAdoptableLocally += entry.length;
                }
                else
                {
                    plan.dispositions[entry.path] = FileDisposition.MustFetch;
                    plan.bytesToFetch += entry.length;
                    // toFetch keeps manifest order.
                    plan.toFetch.Add(entry);
                }
            }
            return plan;
        }

        /// <summary>
        /// Rechecks the installed release with the default parallel degree from
        /// DegreDeVerification.
        /// </summary>
        public static void Verify(ContentReleaseManifest manifest, Action<long> octetsJuges = null)
        {
            Verify(manifest, octetsJuges, DegreDeVerification);
        }

        /// <summary>
        /// Rechecks every installed file's length and SHA-256 in parallel. Absence or mismatch
        /// raises ContentRejectedException, and an I/O or access error raises
        /// ContentUnavailableException carrying the cause. When several entries fail, the one with
        /// the lowest manifest index is thrown, as a sequential loop would.
        /// </summary>
        public static void Verify(ContentReleaseManifest manifest, Action<long> octetsJuges, int degre)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            string releaseDirectory = ContentStore.ReleaseDirectory(manifest.release);
            List<ContentReleaseManifest.Entry> files = manifest.files;
            JugerEnParallele(files.Count, degre, i =>
            {
                ContentReleaseManifest.Entry entry = files[i];
                string file = Path.Combine(releaseDirectory, entry.path.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    string raison;
                    if (!Matches(file, entry, out raison)) throw new ContentRejectedException(entry.path, raison);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new ContentUnavailableException(entry.path, ex);
                }
                // Progress is reported only for files that passed.
                Signaler(octetsJuges, entry.length);
            });
        }

        /// <summary>
        /// Leaves one processor free, within 1 to DegreMaxDeVerification: 4 processors give 3, 1
        /// processor gives max(1, 0) = 1, 16 give 8.
        /// </summary>
        public static int DegreDeVerification
        {
            get { return Math.Max(1, Math.Min(DegreMaxDeVerification, Environment.ProcessorCount - 1)); }
        }

        /// <summary>
        /// Runs juger(i) for every i in [0, nombre) on the calling thread plus up to degre - 1
        /// background threads, waits for all of them, then rethrows the failure of the lowest
        /// failing index.
        /// </summary>
        internal static void JugerEnParallele(int nombre, int degre, Action<int> juger)
        {
            if (nombre <= 0) return;
            // Clamped to [1, nombre]: 3 entries with degre 8 give 3, so 2 extra threads.
            degre = Math.Max(1, Math.Min(degre, nombre));
            if (degre == 1)
            {
                // Single-threaded path: the first exception stops the loop and propagates
                // directly.
                for (int i = 0; i < nombre; i++) juger(i);
                return;
            }

            JugementParallele jugement = new JugementParallele(nombre, juger);
            // Index 0 is claimed before any thread starts and judged by the calling thread once
            // the threads are started.
            int premier = jugement.Prendre();
            List<Thread> fils = new List<Thread>(degre - 1);
            try
            {
                for (int i = 0; i < degre - 1; i++)
                {
                    Thread fil;
                    try
                    {
                        // The hook runs with the thread's number before that thread is created; if
                        // the hook, creation or Start throws, no more threads are started and the
                        // work is shared among those already running plus the calling thread.
                        Action<int> avant = s_avantLeDemarrageDUnFil;
                        if (avant != null) avant(i);
                        // Background threads do not keep the process alive.
                        fil = new Thread(jugement.Boucle) { IsBackground = true, Name = "SolvedexGarde-" + i.ToString() };
                        fil.Start();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    fils.Add(fil);
                }
                jugement.Juger(premier);
                // The calling thread then claims indices like the workers do until none are left
                // or a failure has stopped the run.
                jugement.Boucle();
            }
            finally
            {
                // Every started thread is joined, so no worker is still running juger when this
                // method returns or throws.
                for (int i = 0; i < fils.Count; i++) fils[i].Join();
            }
            jugement.LeverLePremierEchec();
        }

        public static Action<int> AvantLeDemarrageDUnFilPourLesBancs
        {
            get { return s_avantLeDemarrageDUnFil; }
            set { s_avantLeDemarrageDUnFil = value; }
        }

        /// <summary>
        /// Reports progress for one entry and swallows any exception from the callback, so progress
        /// reporting cannot fail an install or verification; it is called from worker threads,
        /// possibly at the same time.
        /// </summary>
        private static void Signaler(Action<long> octetsJuges, long octets)
        {
            if (octetsJuges == null) return;
            try
            {
                octetsJuges(octets);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sequential check of existence and exact length only, without hashing; a mismatch raises
        /// ContentRejectedException and an I/O or access error ContentUnavailableException. The
        /// first failing entry in manifest order stops the check.
        /// </summary>
        public static void VerifyLengths(ContentReleaseManifest manifest)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            string release = ContentStore.ReleaseDirectory(manifest.release);
            for (int i = 0; i < manifest.files.Count; i++)
            {
                ContentReleaseManifest.Entry entry = manifest.files[i];
                string file = Path.Combine(release, entry.path.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    if (!File.Exists(file)) throw new ContentRejectedException(entry.path, "absent");
                    long onDisk = new FileInfo(file).Length;
                    if (onDisk != entry.length) throw new ContentRejectedException(entry.path, "longueur attendue " + entry.length.ToString(CultureInfo.InvariantCulture) + ", lue " + onDisk.ToString(CultureInfo.InvariantCulture));
                }
                catch (global::System.Exception ex) when (ex is global::System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    throw new ContentUnavailableException(entry.path, ex);
                }
            }
        }

        /// <summary>
        /// Moves a verified temporary file to its final path, creating missing parent directories
        /// first; once it returns, the temporary no longer exists under its own name.
        /// </summary>
        internal static void PlaceAtomically(string temporary, string destination)
        {
            string parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // Called on the temporary before it takes the destination's name.
            ContentStore.SynchroniserSurLeDisque(temporary);

            if (!File.Exists(destination))
            {
                // Pas encore de `destination` : `File.Move`, rien à remplacer.
                File.Move(temporary, destination);
                return;
            }

            // `File.Replace` ne supprime pas la destination avant d'avoir mis
            // le nouveau fichier en place ; aucune copie de sauvegarde.
            try
            {
                File.Replace(temporary, destination, null);
            }
            catch (PlatformNotSupportedException ex)
            {
                // Rewrapped as IOException with the previous file left in place; in Install this
                // fails the entry like any other I/O error.
                throw new IOException("Mise en place impossible : `File.Replace` n'est pas supporté ici. Le fichier précédent est CONSERVÉ et la release reste incomplète.", ex);
            }
        }

        /// <summary>
        /// Returns the path of a file in another release that matches the entry's length and
        /// SHA-256, or null. The same relative path is tried first in every other directory under
        /// releases, in listing order, then the content index's candidates at other paths; each
        /// candidate is fully hashed before it is returned.
        /// </summary>
        private static string FindInOtherReleases(string currentRelease, ContentReleaseManifest.Entry entry, DonneursParContenu parContenu)
        {
            string racine = Path.Combine(ContentStore.Base, "releases");
            if (!Directory.Exists(racine)) return null;
            string[] releases = Directory.GetDirectories(racine);
            for (int i = 0; i < releases.Length; i++)
            {
                // Case-insensitive, as in Purger and DonneursParContenu when they compare release
                // names.
                if (string.Equals(Path.GetFileName(releases[i]), currentRelease, StringComparison.OrdinalIgnoreCase)) continue;
                string candidate = Path.Combine(releases[i], entry.path.Replace('/', Path.DirectorySeparatorChar));
                if (EstUnDonneur(candidate, entry)) return candidate;
            }
            // Plan and Install always pass an index; null limits the search to same-path donors.
            if (parContenu == null) return null;
            foreach (string candidate in parContenu.Candidats(entry))
            {
                if (EstUnDonneur(candidate, entry)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// An unreadable candidate is not a donor; the search moves on instead of failing.
        /// </summary>
        private static bool EstUnDonneur(string candidate, ContentReleaseManifest.Entry entry)
        {
            try
            {
                return File.Exists(candidate) && Matches(candidate, entry);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static bool Matches(string path, ContentReleaseManifest.Entry entry)
        {
            string reason;
            return Matches(path, entry, out reason);
        }

        /// <summary>
        /// Cheapest checks first: absence, then length, then a full SHA-256 of the file compared
        /// case-insensitively with the manifest. Example: a 10-byte file for a 12-byte entry fails
        /// with the length reason without being read. reason shows the first 12 hex digits of each
        /// hash.
        /// </summary>
        private static bool Matches(string path, ContentReleaseManifest.Entry entry, out string reason)
        {
            if (!File.Exists(path))
            {
                reason = "absent";
                return false;
            }
            FileInfo info = new FileInfo(path);
            if (info.Length != entry.length)
            {
                reason = "longueur attendue " + entry.length.ToString(CultureInfo.InvariantCulture) + ", lue " + info.Length.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            string hash = ComputeSha256(path);
            if (!string.Equals(hash, entry.sha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = "sha256 attendu " + entry.sha256.Substring(0, 12) + "…, lu " + hash.Substring(0, 12) + "…";
                return false;
            }
            reason = null;
            return true;
        }

        public static Action<string> TemoinDeHachagePourLesBancs
        {
            get { return s_temoinDeHachage; }
            set { s_temoinDeHachage = value; }
        }

        /// <summary>
        /// Hashes the whole file and returns 64 lowercase hex digits, calling the hook with the
        /// path first. FileShare.Read lets others read but not write while it is open, and opening
        /// fails if another handle already has it open for writing.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            Action<string> temoin = s_temoinDeHachage;
            if (temoin != null) temoin(path);
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, e.g. byte 10 gives "0a" and 255 gives "ff", so a
        /// 32-byte digest gives the 64 characters that Matches compares.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Filled only by Install's tally after all files were judged; the three file counts add up
        /// to filesTotal, and the path lists follow manifest order.
        /// </summary>
        public sealed class InstallReport
        {
            public string releaseId;
            public int filesTotal;
            public int filesTransferred;
            public int filesAlreadyPresent;
            public int filesAdoptedLocally;
            public long bytesTransferred;
            public long bytesAlreadyPresent;
            public long bytesAdoptedLocally;
            public readonly List<string> transferredPaths = new List<string>();
            public readonly List<string> adoptedPaths = new List<string>();

            /// <summary>
            /// Bytes actually read from the origin; adopted and already present bytes are not
            /// included.
            /// </summary>
            public long BytesFromOrigin
            {
                get { return bytesTransferred; }
            }

            /// <summary>
            /// Invariant culture keeps the numbers in the same format on every machine.
            /// </summary>
            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "release={0} files={1} origine={2} ({3} octets) deja_en_place={4} ({5} octets) repris_localement={6} ({7} octets)",
                    releaseId, filesTotal, filesTransferred, bytesTransferred, filesAlreadyPresent, bytesAlreadyPresent, filesAdoptedLocally, bytesAdoptedLocally);
            }
        }

        /// <summary>
        /// Raised when a file could not be read because of an I/O or access error, as opposed to
        /// read and found wrong; RelativePath is the manifest path.
        /// </summary>
        public sealed class ContentUnavailableException : Exception
        {
            public readonly string RelativePath;

            public ContentUnavailableException(string relativePath, Exception cause)
                : base("CONTENT_STORE_UNAVAILABLE file=" + relativePath + " reason=" + cause.Message, cause)
            {
                RelativePath = relativePath;
            }
        }

        /// <summary>
        /// Raised when a file is absent or its length or SHA-256 differs from the manifest; Reason
        /// holds the detail that is also part of the message.
        /// </summary>
        public sealed class ContentRejectedException : Exception
        {
            public readonly string RelativePath;
            public readonly string Reason;

            public ContentRejectedException(string relativePath, string reason)
                : base("CONTENT_STORE_REJECT file=" + relativePath + " reason=" + reason)
            {
                RelativePath = relativePath;
                Reason = reason;
            }
        }

        /// <summary>
        /// Result of Plan; the three byte totals add up to bytesTotal.
        /// </summary>
        public sealed class InstallPlan
        {
            public string releaseId;
            public long bytesTotal;
            public long bytesAlreadyPresent;
            public long bytesAdoptableLocally;
            public long bytesToFetch;
            public readonly List<ContentReleaseManifest.Entry> toFetch = new List<ContentReleaseManifest.Entry>();
            public readonly Dictionary<string, FileDisposition> dispositions = new Dictionary<string, FileDisposition>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared state of one JugerEnParallele run: a counter hands out indices in increasing
        /// order, and a failure stops the run above the failing index while the lowest failing
        /// index and its exception are kept.
        /// </summary>
        private sealed class JugementParallele
        {
            private readonly int nombre;
            private readonly Action<int> juger;
            private Exception premierEchec;
            private readonly object verrou = new object();
            /// <summary>
            /// Starts at -1 so the first Interlocked.Increment hands out 0; each index is claimed
            /// by exactly one thread.
            /// </summary>
            private int prochain = -1;
            /// <summary>
            /// Highest index still allowed to start; int.MaxValue means no failure yet. Once
            /// lowered to a failing index it never rises.
            /// </summary>
            private int arret = int.MaxValue;
            private int indiceDuPremierEchec = int.MaxValue;

            public JugementParallele(int nombre, Action<int> juger)
            {
                this.nombre = nombre;
                this.juger = juger;
            }

            public int Prendre()
            {
                return Interlocked.Increment(ref prochain);
            }

            public void Boucle()
            {
                while (true)
                {
                    int i = Prendre();
                    // Claims the next index and stops once past the end or past arret. Indices
                    // below a failure were all claimed before it, so they are still judged and a
                    // lower failure can replace the recorded one. Example: 5 fails while 3 is
                    // running, then 3 fails, and 3's exception is the one rethrown.
                    if (i >= nombre || i > Volatile.Read(ref arret)) return;
                    Juger(i);
                }
            }

            public void Juger(int i)
            {
                if (i >= nombre) return;
                try
                {
                    juger(i);
                }
                catch (Exception ex)
                {
                    lock (verrou)
                    {
                        // Keeps only the exception of the lowest failing index, whatever order
                        // failures arrive in.
                        if (i < indiceDuPremierEchec)
                        {
                            indiceDuPremierEchec = i;
                            premierEchec = ex;
                        }
                    }
                    int courant;
                    // Lock-free minimum: retries the compare-and-swap until arret is already at or
                    // below i or the swap succeeds.
                    do
                    {
                        courant = Volatile.Read(ref arret);
                    }
                    while (i < courant && Interlocked.CompareExchange(ref arret, i, courant) != courant);
                }
            }

            public void LeverLePremierEchec()
            {
                Exception echec;
                lock (verrou)
                {
                    echec = premierEchec;
                }
                // Rethrows with the original stack trace preserved instead of one starting here.
                if (echec != null) ExceptionDispatchInfo.Capture(echec).Throw();
            }
        }

        /// <summary>
        /// Index of the files listed in other releases' manifests, keyed by SHA-256 and length, so
        /// a file can be adopted from a different path. Entries come from manifests, not from disk,
        /// so each candidate is still checked by EstUnDonneur.
        /// </summary>
        private sealed class DonneursParContenu
        {
            private readonly Dictionary<string, List<KeyValuePair<string, string>>> parCle = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);

            private static string Cle(string sha256, long length)
            {
                // The hash is lowercased so keys match whatever case a manifest uses; for a
                // 2048-byte file the key ends in ":2048".
                return (sha256 ?? string.Empty).ToLowerInvariant() + ":" + length.ToString(CultureInfo.InvariantCulture);
            }

            public static DonneursParContenu Construire(string currentRelease)
            {
                DonneursParContenu donneurs = new DonneursParContenu();
                string[] releases;
                try
                {
                    string racine = Path.Combine(ContentStore.Base, "releases");
                    if (!Directory.Exists(racine)) return donneurs;
                    releases = Directory.GetDirectories(racine);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return donneurs;
                }

                for (int r = 0; r < releases.Length; r++)
                {
                    string nom = Path.GetFileName(releases[r]);
                    // Skips the release being installed and directories whose names are not valid
                    // release ids.
                    if (string.Equals(nom, currentRelease, StringComparison.OrdinalIgnoreCase) || !ContentStore.IsSafeReleaseId(nom)) continue;

                    ContentReleaseManifest manifest;
                    string[] chemins;
                    // Everything that can fail for a release happens inside this try, before any
                    // key is added, so a release with an unreadable or malformed manifest
                    // contributes nothing rather than part of its entries.
                    try
                    {
                        string manifeste = Path.Combine(releases[r], "manifest.json");
                        if (!File.Exists(manifeste)) continue;
                        manifest = ContentReleaseManifest.Load(manifeste);
                        if (manifest == null || manifest.files == null) continue;
                        chemins = new string[manifest.files.Count];
                        for (int i = 0; i < manifest.files.Count; i++)
                        {
                            ContentReleaseManifest.Entry entry = manifest.files[i];
                            // Entries without a path or hash get no slot and are skipped below.
                            if (entry != null && !string.IsNullOrEmpty(entry.path) && !string.IsNullOrEmpty(entry.sha256))
                            {
                                chemins[i] = Path.Combine(releases[r], entry.path.Replace('/', Path.DirectorySeparatorChar));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    for (int i = 0; i < manifest.files.Count; i++)
                    {
                        if (chemins[i] == null) continue;
                        ContentReleaseManifest.Entry entry = manifest.files[i];
                        string cle = Cle(entry.sha256, entry.length);
                        List<KeyValuePair<string, string>> liste;
                        if (!donneurs.parCle.TryGetValue(cle, out liste))
                        {
                            liste = new List<KeyValuePair<string, string>>();
                            donneurs.parCle[cle] = liste;
                        }
                        liste.Add(new KeyValuePair<string, string>(entry.path, chemins[i]));
                    }
                }
                return donneurs;
            }

            public IEnumerable<string> Candidats(ContentReleaseManifest.Entry entry)
            {
                List<KeyValuePair<string, string>> liste;
                if (entry == null || !parCle.TryGetValue(Cle(entry.sha256, entry.length), out liste)) yield break;
                for (int i = 0; i < liste.Count; i++)
                {
                    // Same-path donors were already tried by FindInOtherReleases, so only other
                    // paths are yielded; the list is walked lazily as the caller asks for more.
                    if (!string.Equals(liste[i].Key, entry.path, StringComparison.OrdinalIgnoreCase)) yield return liste[i].Value;
                }
            }
        }

        /// <summary>
        /// Origin backed by a local directory that holds the manifest and the files at their
        /// relative paths.
        /// </summary>
        public sealed class DirectoryOrigin : IContentOrigin
        {
            public const string DefaultManifestFileName = "manifest.json";

            private readonly string root;
            private readonly string manifestFileName;

            public DirectoryOrigin(string root) : this(root, DefaultManifestFileName)
            {
            }

            public DirectoryOrigin(string root, string manifestFileName)
            {
                // The root must exist when the origin is built; it is stored as a full path so
                // later relative paths resolve the same way whatever the current directory
                // becomes.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    throw new DirectoryNotFoundException("Origine de contenu introuvable : " + root);
                // A blank manifest name falls back to manifest.json before it is validated.
                if (string.IsNullOrWhiteSpace(manifestFileName)) manifestFileName = DefaultManifestFileName;
                this.manifestFileName = ContentReleaseManifest.RequireRelativePath(manifestFileName, "origine.manifestFileName");
                this.root = Path.GetFullPath(root);
            }

            public string Describe()
            {
                return "dossier:" + root + " manifeste:" + manifestFileName;
            }

            public string ReadManifestJson()
            {
                string path = Path.Combine(root, manifestFileName.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) throw new FileNotFoundException("Manifeste absent de l'origine : " + path, path);
                return ContentReleaseManifest.ReadJsonText(path);
            }

            public void CopyTo(string relativePath, string destinationPath)
            {
                // The relative path goes through ContentReleaseManifest.RequireRelativePath before
                // it is joined to root.
                string relative = ContentReleaseManifest.RequireRelativePath(relativePath, "origine.path");
                string source = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(source)) throw new FileNotFoundException("Fichier absent de l'origine : " + source, source);
                // Overwrites the destination, which Install names per index inside its staging
                // directory.
                File.Copy(source, destinationPath, true);
            }
        }

        /// <summary>
        /// Per-file decision of Plan, in the order Install tries them.
        /// </summary>
        public enum FileDisposition : byte
        {
            AlreadyPresent = 0,
            AdoptableLocally = 1,
            MustFetch = 2,
        }

        /// <summary>
        /// Source of a release: Install reads the manifest JSON through it and calls CopyTo one
        /// file at a time, under a lock, to write into a staging path; the copied file is verified
        /// afterwards, so CopyTo need not check content.
        /// </summary>
        public interface IContentOrigin
        {
            string Describe();
            string ReadManifestJson();
            void CopyTo(string relativePath, string destinationPath);
        }
    }
}
