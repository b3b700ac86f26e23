using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Refonte.Hermes
{
    /// <summary>
    /// Cache de packages client adressé par contenu (packageHash).
    ///
    /// Le hash est vérifié dès l'installation ET à chaque résolution : un cache corrompu est
    /// évincé, pas réparé. L'installation est atomique (copie dans un dossier frère puis rename).
    /// </summary>
    public static class HermesPackageCache
    {
        public const string DefaultFolderName = "hermes-cache";

        private static readonly object InstallLock = new object();

        public static string PathFor(string cacheRoot, string packageHash)
        {
            RequireRoot(cacheRoot);
            RequireHash(packageHash);
            // The hash is lowercased so that one package has a single folder whatever the case of
            // the hash.
            return System.IO.Path.Combine(cacheRoot, packageHash.ToLowerInvariant());
        }

        /// <summary>Chemin du package installé, ou null si le cache ne le contient pas (miss OU corruption).</summary>
        public static string Resolve(string cacheRoot, string packageHash)
        {
            var dossier = PathFor(cacheRoot, packageHash);
            if (!Directory.Exists(dossier)) return null;
            try
            {
                // Un package invalide vaut absent.
                HermesRuntimeCompilerCore.ValidatePackage(dossier, packageHash);
                return dossier;
            }
            catch (Exception)
            {
                // A corrupt entry is deleted here, so the next call is a miss and fetches it
                // again.
                Directory.Delete(dossier, recursive: true); // éviction, pas de réparation silencieuse
                return null;
            }
        }

        /// <summary>
        /// Installe un package validé dans le cache. Atomique : copie vers un dossier frère
        /// suffixé ".partial-" puis rename — un processus tué ne laisse jamais de package partiel
        /// sous le nom final. Un dossier déjà présent pour ce hash est remplacé.
        /// </summary>
        public static string Install(string cacheRoot, string sourceDirectory, string expectedPackageHash)
        {
            var package = HermesRuntimeCompilerCore.ValidatePackage(sourceDirectory, expectedPackageHash);
            var destination = PathFor(cacheRoot, package.packageHash);
            // A unique suffix lets concurrent installs of the same hash use separate partial
            // folders.
            var partiel = destination + ".partial-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            try
            {
                Directory.CreateDirectory(partiel);
                // Seuls des packages plats sont installés.
                var fichiers = Directory.GetFiles(package.directory);
                // A source with subfolders is refused because only the top-level files would be
                // copied.
                if (Directory.GetDirectories(package.directory).Length > 0)
                    throw new InvalidOperationException(
                        "HermesPackageCache : sous-dossier dans le package source — le cache ne sait "
                        + "installer que des packages plats, et un contenu partiel ne prouverait plus "
                        + "son hash. Refusé.");
                for (int i = 0; i < fichiers.Length; i++) CopyPackageFile(fichiers[i], partiel);
                lock (InstallLock)
                {
                    // The existing folder is deleted before the move because Directory.Move fails when the
                    // destination exists. A reader in between sees a miss.
                    if (Directory.Exists(destination))
                        Directory.Delete(destination, recursive: true); // existant → remplacé par le package validé
                    Directory.Move(partiel, destination);
                    // The check is repeated after the move, so a copy that went wrong is not returned as
                    // installed.
                    HermesRuntimeCompilerCore.ValidatePackage(destination, package.packageHash); // contrôle post-rename
                }
            }
            finally
            {
                if (Directory.Exists(partiel)) Directory.Delete(partiel, recursive: true); // jamais de partiel laissé, installé ou non
            }
            return destination;
        }

        /// <summary>Télécharge le package demandé dans le dossier de destination.</summary>
        public delegate Task FetchPackage(string packageHash, string destinationDirectory);

        /// <summary>
        /// Résout un package : cache disque d'abord ; sinon le fetcher fourni le télécharge dans un
        /// dossier de staging unique par appel, puis le package est installé et validé.
        /// </summary>
        public static async Task<string> GetOrFetchAsync(string cacheRoot, string packageHash, FetchPackage fetch)
        {
            var ici = Resolve(cacheRoot, packageHash);
            if (ici != null) return ici; // cache-hit : aucun fetch
            if (fetch == null) throw new InvalidOperationException(
                $"HermesPackageCache : package {packageHash.Substring(0, 12)}… absent du cache et "
                + "aucun fetcher fourni.");

            // A staging folder unique to each call keeps parallel fetches of the same hash from
            // writing into the same folder.
            var staging = PathFor(cacheRoot, packageHash) + ".fetch-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Directory.CreateDirectory(staging); // unique par appel
            try
            {
                await fetch(packageHash, staging);
                return Install(cacheRoot, staging, packageHash); // installation atomique + contrôle final
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); // staging jamais laissé
            }
        }

        private static void CopyPackageFile(string sourcePath, string destinationDirectory)
        {
            File.Copy(sourcePath, Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        }

        private static void RequireRoot(string cacheRoot)
        {
            if (string.IsNullOrEmpty(cacheRoot)) throw new ArgumentException("cacheRoot vide", nameof(cacheRoot));
        }

        private static void RequireHash(string packageHash)
        {
            if (!HermesRuntimeCompilerCore.IsSha256(packageHash)) throw new ArgumentException("packageHash : SHA-256 hexadécimal attendu", nameof(packageHash));
        }
    }
}
