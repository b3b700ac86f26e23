/*
 * Performs the file work behind the preview clip cache: checking a cached file's size, deleting
 * it, writing and verifying new bytes, and pruning the folder. Each operation goes through
 * Executer, which lets only one run at a time and runs it on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SOLVEDEX.Recompenses
{
    public sealed class CacheDesApercusEnJeu
    {
        private readonly SemaphoreSlim place = new SemaphoreSlim(1, 1);

        // Une seule operation a la fois : l'ecriture concurrente d'un meme
        // chemin le corromprait sans rendre d'erreur.
        private async Task<T> Executer<T>(Func<T> travail)
        {
            // Release runs in finally, so the slot is freed even when the work throws. The
            // exception then surfaces through the returned task.
            await place.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(travail).ConfigureAwait(false);
            }
            finally
            {
                place.Release();
            }
        }

        public Task<bool> Verifier(string chemin, long octets)
        {
            return Executer(delegate
            {
                FileInfo info = new FileInfo(chemin);
                // With octets 0, any non-empty file passes. With octets 1000, a 1200-byte file
                // fails and the clip is extracted again.
                return info.Exists &&
                       info.Length > 0 &&
                       (octets <= 0 || info.Length == octets);
            });
        }

        public Task<bool> Invalider(string chemin)
        {
            return Executer(delegate
            {
                // File.Delete raises no error for a missing file, so invalidating an absent clip
                // still returns true. Any leftover .part file is removed too.
                File.Delete(chemin);
                File.Delete(chemin + ".part");
                return true;
            });
        }

        public Task<string> Extraire(
            string chemin,
            byte[] octets,
            string sourceDEditeur,
            long taille,
            string empreinte)
        {
            return Executer(delegate
            {
                // The file path source is read only when no bytes were passed. With neither
                // source, null means there is nothing to extract.
                if (octets == null &&
                    !string.IsNullOrEmpty(sourceDEditeur) &&
                    File.Exists(sourceDEditeur))
                {
                    octets = File.ReadAllBytes(sourceDEditeur);
                }

                if (octets == null || octets.Length == 0)
                {
                    return null;
                }

                // Bytes are written to <chemin>.part and hashed from disk, so the final name only
                // ever holds content whose size and SHA-1 match.
                string temporaire = chemin + ".part";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                    File.WriteAllBytes(temporaire, octets);

                    using (FileStream flux = File.OpenRead(temporaire))
                    using (SHA1 sha1 = SHA1.Create())
                    {
                        if (taille > 0 && flux.Length != taille)
                        {
                            throw new InvalidDataException("taille-du-clip-incorrecte");
                        }

                        // BitConverter.ToString gives uppercase byte pairs joined by dashes.
                        // Removing the dashes leaves 40 hex characters, compared ignoring case
                        // against the lowercase fingerprint.
                        string hash = BitConverter.ToString(
                                sha1.ComputeHash(flux))
                            .Replace("-", "");
                        if (!string.Equals(hash, empreinte, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("empreinte-du-clip-incorrecte");
                        }
                    }

                    // File.Move throws when the destination exists, which is why the old file is
                    // deleted first.
                    File.Delete(chemin);
                    File.Move(temporaire, chemin);
                    return chemin;
                }
                finally
                {
                    // After a successful move the .part file no longer exists. After a mismatch,
                    // this deletes it while the exception propagates. Delete errors are swallowed
                    // so they cannot replace that outcome.
                    try
                    {
                        File.Delete(temporaire);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            });
        }

        public Task<bool> Ranger(string dossier, HashSet<string> gardes)
        {
            return Executer(delegate
            {
                if (!Directory.Exists(dossier))
                {
                    return true;
                }

                // Only top-level files are examined. Any name missing from gardes, compared with
                // the set's own comparer, is deleted, and that includes leftover .part files.
                foreach (string chemin in Directory.GetFiles(dossier))
                {
                    if (!gardes.Contains(Path.GetFileName(chemin)))
                    {
                        File.Delete(chemin);
                    }
                }

                return true;
            });
        }
    }
}
