using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Un fichier tenu ouvert : tant qu'il l'est, personne ne peut l'écrire, et sans
    /// <c>autoriserLaSuppression</c> personne ne peut le supprimer ni le renommer. Ce qui est
    /// vérifié sur lui reste vrai jusqu'à ce qu'il soit relâché.
    /// </summary>
    public sealed class SolvedexFichierTenu : IDisposable
    {
        /// <summary>Ce qu'a donné une ouverture.</summary>
        public enum Issue
        {
            Ouvert = 0,
            /// <summary>Le fichier ou son dossier n'existe pas.</summary>
            Absent = 1,
            /// <summary>Un autre processus tient le fichier : l'ouverture pourra réussir plus tard.</summary>
            Indisponible = 2,
            /// <summary>Le système refuse l'accès.</summary>
            Refuse = 3,
        }

        private FileStream flux;

        private SolvedexFichierTenu(string chemin, FileStream flux)
        {
            Chemin = chemin;
            this.flux = flux;
        }

        public string Chemin { get; }

        /// <summary>Ouvre un fichier existant en lecture et le tient ; null avec l'issue sinon.</summary>
        public static SolvedexFichierTenu Ouvrir(string chemin, bool autoriserLaSuppression, ref Issue issue)
        {
            FileShare partage = autoriserLaSuppression ? FileShare.Read | FileShare.Delete : FileShare.Read;
            try
            {
                var ouvert = new FileStream(chemin, FileMode.Open, FileAccess.Read, partage, 65536);
                issue = Issue.Ouvert;
                return new SolvedexFichierTenu(chemin, ouvert);
            }
            catch (FileNotFoundException)
            {
                issue = Issue.Absent;
            }
            catch (DirectoryNotFoundException)
            {
                issue = Issue.Absent;
            }
            catch (UnauthorizedAccessException)
            {
                issue = Issue.Refuse;
            }
            catch (IOException)
            {
                issue = Issue.Indisponible;
            }
            return null;
        }

        /// <summary>
        /// Crée un fichier neuf pour l'écrire et le tient ; un nom qui existe déjà est refusé
        /// (IOException). La poignée est rendue à part pour être relâchée après le flux.
        /// </summary>
        public static FileStream CreerPourEcrire(string chemin, bool autoriserLaSuppression, ref SafeFileHandle poignee)
        {
            FileShare partage = autoriserLaSuppression ? FileShare.Read | FileShare.Delete : FileShare.Read;
            var cree = new FileStream(chemin, FileMode.CreateNew, FileAccess.Write, partage, 4096);
            poignee = cree.SafeFileHandle;
            return cree;
        }

        /// <summary>Vrai si le fichier tenu a cette taille et ce SHA-256 (hexadécimal, casse ignorée).</summary>
        public bool Porte(long taille, string sha256)
        {
            if (flux == null || string.IsNullOrEmpty(sha256)) return false;
            try
            {
                if (flux.Length != taille) return false;
                flux.Position = 0;
                byte[] empreinte;
                using (SHA256 sha = SHA256.Create())
                {
                    empreinte = sha.ComputeHash(flux);
                }
                string lue = BitConverter.ToString(empreinte).Replace("-", string.Empty);
                return string.Equals(lue, sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            flux?.Dispose();
            flux = null;
        }
    }
}
