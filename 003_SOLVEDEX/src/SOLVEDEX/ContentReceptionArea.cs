using System;
using System.Collections.Generic;
using System.IO;

namespace SOLVEDEX
{
    /// <summary>
    /// Zone de réception du téléchargement de contenu : les fichiers vérifiés sont déposés dans
    /// une zone fixe, à l'intérieur du dossier du serveur (.incoming), sous un sous-dossier par
    /// release dont le nom est l'identifiant de la release.
    ///
    /// La zone d'une release est retirée par Purge ; PurgeOthers retire les zones des autres
    /// releases (un client ne reçoit qu'une release à la fois). Un fichier déjà présent et
    /// vérifié (taille + sha256) n'est pas retéléchargé.
    /// </summary>
    public static class ContentReceptionArea
    {
        public const string FolderName = ".incoming";
        public const string ManifestFileName = "manifest.json";

        /// <summary>
        /// Dossier du roster : un sous-dossier du dossier du serveur, distinct de .incoming, avec
        /// une zone par zone demandante.
        /// </summary>
        public const string DossierDuRoster = ".incoming-studio";

        /// <summary>Dossier de réception de TOUTES les releases (il contient un sous-dossier par release).</summary>
        public static string Root { get { return Path.Combine(ContentStore.Base, FolderName); } }

        /// <summary>Zone de réception d'une release.</summary>
        public static string RootFor(string releaseId)
        {
            // The id becomes a folder name under Root, so it must pass IsSafeReleaseId; an id that
            // fails is refused here rather than used in a path.
            if (!ContentStore.IsSafeReleaseId(releaseId))
            {
                throw new ArgumentException("Identifiant de release refusé : " + releaseId, "releaseId");
            }
            return Path.Combine(Root, releaseId);
        }

        /// <summary>
        /// Chemin D'UN fichier dans la zone de réception, chemin RELATIF inclus (assets/...). Le
        /// chemin est re-validé ici (jamais de traversée hors du dossier de réception de cette release).
        /// </summary>
        public static string PathFor(string releaseId, string relativePath)
        {
            // The relative path is validated again here even if it came from a manifest. The '/'
            // separators are then converted for the local filesystem.
            string safe = ContentReleaseManifest.RequireRelativePath(relativePath, "reception.path");
            return Path.Combine(RootFor(releaseId), safe.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Intégration terminée (ou abandonnée) : la zone est retirée. Best-effort, les erreurs
        /// sont ignorées.
        /// </summary>
        public static void Purge(string releaseId)
        {
            try
            {
                string dir = RootFor(releaseId);
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Vide toutes les zones de réception SAUF celle de la release gardée : un client ne
        /// prépare qu'une release à la fois, la zone d'une release abandonnée ne sert plus.
        /// </summary>
        public static void PurgeOthers(string keepReleaseId)
        {
            try
            {
                if (!Directory.Exists(Root))
                {
                    return;
                }
                string[] dirs = Directory.GetDirectories(Root);
                for (int i = 0; i < dirs.Length; i++)
                {
                    // The comparison ignores case, so a folder that differs from the kept id only
                    // by case is kept. A null keepReleaseId matches nothing, so every area is
                    // removed.
                    if (!string.Equals(Path.GetFileName(dirs[i]), keepReleaseId, StringComparison.OrdinalIgnoreCase))
                    {
                        // A failed delete ends the whole loop through the catch below, so the
                        // remaining folders stay in place until the next purge.
                        Directory.Delete(dirs[i], true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // ----- Zone du ROSTER -----------------------------------------------------------------

        /// <summary>Dossier de la zone du roster d'une zone demandante.</summary>
        public static string ZoneDuRoster(string zone)
        {
            if (!ContentStore.IsSafeReleaseId(zone))
            {
                throw new ArgumentException("Zone du roster refusée : " + zone, "zone");
            }
            return Path.Combine(Path.Combine(ContentStore.Base, DossierDuRoster), zone);
        }

        public static string CheminDansLaZoneDuRoster(string zone, string relativePath)
        {
            string safe = ContentReleaseManifest.RequireRelativePath(relativePath, "roster.path");
            return Path.Combine(ZoneDuRoster(zone), safe.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Une entrée du roster est-elle DÉJÀ déposée et vérifiée dans la zone du roster (taille +
        /// sha256 recalculé à la lecture) ? Elle n'est pas retéléchargée (reprise !).
        /// </summary>
        public static bool EstDejaRecuDansLaZoneDuRoster(string zone, ContentReleaseManifest.Entry entree)
        {
            try
            {
                string path = CheminDansLaZoneDuRoster(zone, entree.path);
                // The size check comes before the hash, so a partial or oversized file is rejected
                // without reading it in full.
                if (!File.Exists(path) || new FileInfo(path).Length != entree.length)
                {
                    return false;
                }
                // The hash is recomputed from disk on every call and compared without regard to
                // case, so hex in either case is accepted.
                return string.Equals(VerifiedContentStore.ComputeSha256(path), entree.sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Vide toutes les zones du roster sauf celle à garder (toutes si aucune n'est donnée) —
        /// best-effort, jamais bloquant.
        /// </summary>
        public static void PurgerLesZonesDuRoster(string garder)
        {
            try
            {
                string racine = Path.Combine(ContentStore.Base, DossierDuRoster);
                if (!Directory.Exists(racine))
                {
                    return;
                }
                foreach (string d in Directory.GetDirectories(racine))
                {
                    // Passing null for garder removes every roster area.
                    if (garder == null || !string.Equals(Path.GetFileName(d), garder, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(d, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Octets déjà déposés et VÉRIFIÉS (taille + sha256 recalculé) parmi des entrées : une
        /// reprise affiche le bon pourcentage.
        /// </summary>
        public static long OctetsDejaRecus(string releaseId, System.Collections.Generic.List<ContentReleaseManifest.Entry> entrees)
        {
            long total = 0;
            if (entrees == null)
            {
                // A null list counts as 0 bytes already received.
                return 0;
            }
            for (int i = 0; i < entrees.Count; i++)
            {
                // Only files whose size and hash both match count toward the total. A partial file
                // counts 0 bytes, so the percentage shown on resume never overstates progress.
                if (EstDejaRecu(releaseId, entrees[i]))
                {
                    total += entrees[i].length;
                }
            }
            return total;
        }

        /// <summary>
        /// Une entrée du manifeste est-elle DÉJÀ dans la zone de réception, complète et avec la
        /// bonne identité (taille + sha256 recalculé) ? Elle n'est pas retéléchargée (reprise).
        /// </summary>
        public static bool EstDejaRecu(string releaseId, ContentReleaseManifest.Entry entree)
        {
            try
            {
                string path = PathFor(releaseId, entree.path);
                if (!File.Exists(path))
                {
                    return false;
                }
                if (new FileInfo(path).Length != entree.length)
                {
                    return false;
                }
                return string.Equals(VerifiedContentStore.ComputeSha256(path), entree.sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Origine de la synchro de CONTENU depuis la ZONE DE RÉCEPTION : lit le manifeste déposé
    /// dans .incoming et fournit ses fichiers à leur destination.
    /// </summary>
    public sealed class ReceivedFilesOrigin : VerifiedContentStore.IContentOrigin
    {
        private readonly string releaseId;
        private readonly string zone;
        private readonly string description;

        public ReceivedFilesOrigin(string releaseId, string description)
        {
            this.releaseId = releaseId;
            this.zone = ContentReceptionArea.RootFor(releaseId);
            // Only the display text defaults; a bad releaseId still throws in RootFor, so
            // construction fails.
            this.description = description ?? "reception";
        }

        public string Describe()
        {
            return "reception:" + description;
        }

        public string ReadManifestJson()
        {
            // This is the same name as ManifestFileName.
            string sur = Path.Combine(zone, "manifest.json");
            if (!File.Exists(sur))
            {
                throw new FileNotFoundException("manifest.json absent de la zone de réception : " + sur, sur);
            }
            return ContentReleaseManifest.ReadJsonText(sur);
        }

        public void CopyTo(string relativePath, string destinationPath)
        {
            string safe = ContentReleaseManifest.RequireRelativePath(relativePath, "origine.path");
            string source = Path.Combine(zone, safe.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("Fichier absent de la zone de réception : " + source, source);
            }
            // Move d'abord ; Copy en repli (IOException, UnauthorizedAccessException).
            try
            {
                // Moving avoids a second copy when the source and destination are on the same
                // volume. File.Move throws if the destination already exists; the Copy with
                // overwrite then replaces it and leaves the source in the reception area.
                File.Move(source, destinationPath);
            }
            catch (IOException)
            {
                File.Copy(source, destinationPath, true);
            }
            catch (UnauthorizedAccessException)
            {
                File.Copy(source, destinationPath, true);
            }
        }
    }

    /// <summary>
    /// Logique PURE de l'ordonnanceur de réception du téléchargement : priorité aux plus gros
    /// fichiers sans monopole (au plus GrosEnVolMax gros en vol tant que des petits attendent),
    /// et un transfert n'entre que si le partage du débit tient dans les budgets (PartDuBudget).
    /// </summary>
    public static class SolvedexOrdonnanceurDeReception
    {
        public const int TransfertsEnVolMax = 16;
        public const int GrosEnVolMax = 4;
        public const long SeuilDUnGrosFichier = 1048576L;
        public const double PartDuBudget = 0.6;
        public const double FenetreDuDebitSecondes = 2d;
        public const double MesureMinimaleSecondes = 0.5;

        public enum Lancement : byte { Rien = 0, LaReprise = 1, LaSuivante = 2 }

        /// <summary>
        /// Répartition de départ en deux files : les gros fichiers (au moins SeuilDUnGrosFichier)
        /// par longueur décroissante, à égalité dans l'ordre du manifeste ; les petits dans l'ordre
        /// du manifeste.
        /// </summary>
        public static void Repartir(System.Collections.Generic.List<ContentReleaseManifest.Entry> entrees, out System.Collections.Generic.Queue<ContentReleaseManifest.Entry> gros, out System.Collections.Generic.Queue<ContentReleaseManifest.Entry> petits)
        {
            List<KeyValuePair<int, ContentReleaseManifest.Entry>> pesants = new List<KeyValuePair<int, ContentReleaseManifest.Entry>>();
            petits = new Queue<ContentReleaseManifest.Entry>();
            for (int i = 0; i < entrees.Count; i++)
            {
                ContentReleaseManifest.Entry entree = entrees[i];
                // The boundary is inclusive: a file of exactly 1048576 bytes goes into the large
                // queue.
                if (entree.length >= SeuilDUnGrosFichier)
                {
                    pesants.Add(new KeyValuePair<int, ContentReleaseManifest.Entry>(i, entree));
                }
                else
                {
                    petits.Enqueue(entree);
                }
            }
            pesants.Sort(delegate(KeyValuePair<int, ContentReleaseManifest.Entry> a, KeyValuePair<int, ContentReleaseManifest.Entry> b)
            {
                int parPoids = b.Value.length.CompareTo(a.Value.length);
                // Equal lengths keep manifest order, using the original index. List.Sort is not
                // stable on its own, so the index comparison is what fixes the order.
                return parPoids != 0 ? parPoids : a.Key.CompareTo(b.Key);
            });
            gros = new Queue<ContentReleaseManifest.Entry>();
            for (int i = 0; i < pesants.Count; i++)
            {
                gros.Enqueue(pesants[i].Value);
            }
        }

        /// <summary>
        /// Quelle file alimente la prochaine tâche ? Les gros d'abord tant que moins de
        /// GrosEnVolMax gros sont en vol ou qu'aucun petit n'attend ; sinon les petits ; null si
        /// les deux files sont vides.
        /// </summary>
        public static System.Collections.Generic.Queue<ContentReleaseManifest.Entry> FileDeLaProchaine(System.Collections.Generic.Queue<ContentReleaseManifest.Entry> gros, System.Collections.Generic.Queue<ContentReleaseManifest.Entry> petits, int grosEnVol)
        {
            // Large files have priority, but once GrosEnVolMax are in flight the small files take
            // over. That limit is ignored when no small file is waiting, so the slots do not sit
            // idle.
            if (gros.Count > 0 && (grosEnVol < GrosEnVolMax || petits.Count == 0))
            {
                return gros;
            }
            return petits.Count > 0 ? petits : null;
        }

        /// <summary>
        /// Le partage tient-il ? Avec un transfert de plus, le débit est partagé entre tous les
        /// transferts : le candidat (longueur) et chaque transfert en cours (écoulé + reste) doivent
        /// finir dans PartDuBudget de leur budget. Sans débit mesurable, rien n'entre (sauf si rien
        /// n'est en vol).
        /// </summary>
        public static bool LePartageTient(double debitOctetsParSeconde, System.Collections.Generic.IList<double> ecoules, System.Collections.Generic.IList<long> restes, System.Collections.Generic.IList<int> budgets, long longueur, int budgetDuCandidatSecondes)
        {
            int encours = restes == null ? 0 : restes.Count;
            // With nothing in flight the candidate is always admitted, even with no measured rate.
            // Otherwise the first transfer could never start, because the rate is only measured
            // while something is transferring.
            if (encours == 0)
            {
                return true;
            }
            // A rate of -1 (too short to measure) or NaN blocks any further admission while
            // transfers are in flight.
            if (debitOctetsParSeconde <= 0 || double.IsNaN(debitOctetsParSeconde))
            {
                return false;
            }
            double guichets = encours + 1;
            // Adding one transfer means the bandwidth is split across encours + 1 transfers.
            // Worked example: 10 MB at 5 MB/s with 1 in flight gives 10 × 2 / 5 = 4 s. This must
            // fit within 0.6 × the candidate's budget, so a budget of 7 s or more admits it.
            if (Math.Max(0L, longueur) * guichets / debitOctetsParSeconde > PartDuBudget * budgetDuCandidatSecondes)
            {
                return false;
            }
            for (int i = 0; i < encours; i++)
            {
                double ecoule = ecoules != null && i < ecoules.Count ? Math.Max(0d, ecoules[i]) : 0d;
                double budget = PartDuBudget * (budgets != null && i < budgets.Count ? budgets[i] : 0);
                // Each running transfer keeps the time already elapsed and must finish its
                // remainder at the reduced per-transfer rate. A missing budget counts as 0, which
                // refuses the candidate as soon as that transfer still has anything to send.
                if (ecoule + Math.Max(0L, restes[i]) * guichets / debitOctetsParSeconde > budget)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// L'ordre du flux de réception : pendant une reprise seule jamais un nouveau transfert,
        /// ensuite les reprises (une fois dues et sans rien en vol) avant les fichiers neufs.
        /// </summary>
        public static SolvedexOrdonnanceurDeReception.Lancement QuoiLancer(bool repriseSeuleEnVol, int enVol, int reprisesEnAttente, bool laPremiereEstDue)
        {
            if (repriseSeuleEnVol)
            {
                // While a solo retry is in flight nothing else starts, so a failure can be
                // attributed to that transfer alone.
                return SolvedexOrdonnanceurDeReception.Lancement.Rien;
            }
            if (reprisesEnAttente > 0)
            {
                // A pending retry starts only when nothing else is in flight, so it runs alone.
                // Until it is due, nothing starts, not even new files.
                if (enVol == 0 && laPremiereEstDue)
                {
                    return SolvedexOrdonnanceurDeReception.Lancement.LaReprise;
                }
                return SolvedexOrdonnanceurDeReception.Lancement.Rien;
            }
            return SolvedexOrdonnanceurDeReception.Lancement.LaSuivante;
        }

        /// <summary>
        /// Attente avant une reprise seule : l'attente initiale (au moins 0,05 s), doublée à chaque
        /// essai seul déjà échoué au-delà du premier.
        /// </summary>
        public static double AttenteAvantLaReprise(int essaisSeulsEchoues, double attenteInitialeSecondes)
        {
            double attente = Math.Max(0.05, attenteInitialeSecondes);
            // Worked example with an initial wait of 0.1 s: 0 or 1 failed solo attempt gives 0.1
            // s, 2 gives 0.2 s, 3 gives 0.4 s. The doubling starts only from the second failure,
            // so the first retry waits the base value.
            return essaisSeulsEchoues > 1
                ? attente * Math.Pow(2d, essaisSeulsEchoues - 1)
                : attente;
        }

        /// <summary>
        /// Indice de la reprise à relancer : 0 après un essai seul, sinon le nombre de reprises en
        /// attente (jamais négatif).
        /// </summary>
        public static int IndiceDeLaReprise(bool apresUnEssaiSeul, int reprisesEnAttente)
        {
            // After a solo attempt the head of the retry list is retried again. Otherwise the
            // index equals the pending count, which is one past the last retry.
            return apresUnEssaiSeul ? 0 : Math.Max(0, reprisesEnAttente);
        }

        /// <summary>
        /// La reprise est épuisée quand les essais seuls échoués atteignent le maximum (au moins un).
        /// </summary>
        public static bool LaRepriseEstEpuisee(int essaisSeulsEchoues, int essaisMax)
        {
            // An essaisMax of 0 or less still counts as 1, so a single failed solo attempt is
            // enough to exhaust the retry.
            return essaisSeulsEchoues >= Math.Max(1, essaisMax);
        }

        /// <summary>
        /// Débit sur fenêtre coulissante.
        /// Noter : ajoute un échantillon et jette les plus vieux sortis de la fenêtre (au moins
        /// deux gardés pour pouvoir donner une pente).
        /// Debit : pente entre le premier et le dernier échantillon, -1 sous la mesure minimale.
        /// </summary>
        public sealed class EstimateurDeDebit
        {
            private readonly Queue<KeyValuePair<double, long>> echantillons = new Queue<KeyValuePair<double, long>>();
            private readonly double fenetre;
            private readonly double minimum;

            public EstimateurDeDebit(double fenetreSecondes = 2d, double mesureMinimaleSecondes = 0.5)
            {
                this.fenetre = fenetreSecondes > 0 ? fenetreSecondes : 2d;
                this.minimum = Math.Max(0, mesureMinimaleSecondes);
            }

            public void Noter(double secondes, long cumulOctets)
            {
                echantillons.Enqueue(new KeyValuePair<double, long>(secondes, cumulOctets));
                // Samples are dropped only while more than two remain, so a long gap between
                // samples still leaves two points to compute a slope from.
                while (echantillons.Count > 2 && secondes - echantillons.Peek().Key > fenetre)
                {
                    echantillons.Dequeue();
                }
            }

            public double Debit()
            {
                if (echantillons.Count < 2)
                {
                    return -1;
                }
                KeyValuePair<double, long> premier = echantillons.Peek();
                KeyValuePair<double, long> dernier = default(KeyValuePair<double, long>);
                foreach (KeyValuePair<double, long> echantillon in echantillons)
                {
                    dernier = echantillon;
                }
                double intervalle = dernier.Key - premier.Key;
                // Below the minimum span the slope is too noisy, so -1 is returned and
                // LePartageTient admits nothing more. The check intervalle <= 0 also protects
                // against dividing by zero when the minimum is 0.
                if (intervalle < minimum || intervalle <= 0)
                {
                    return -1;
                }
                // If the cumulative total goes down, for example after a counter reset, the rate
                // is clamped to 0 rather than going negative.
                return Math.Max(0L, dernier.Value - premier.Value) / intervalle;
            }
        }
    }
}
