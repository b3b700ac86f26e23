using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'archive (zip) d'un paquet téléchargé, tenue dans ses bornes : taille reçue, nombre
    /// d'entrées, taille de chaque entrée et taille dépliée. L'archive est hachée et validée avant
    /// toute extraction ; l'extraction n'écrit que sous sa destination (pas de zip slip).
    /// </summary>
    public static class UI2ArchiveBornee
    {
        public struct Bornes
        {
            public long receptionOctets;
            public long extractionOctets;
            public long entreeOctets;
            public int entrees;

            /// <summary>Les bornes des paquets runtime officiels (personnages et cosmétiques).</summary>
            public static Bornes Paquet => new Bornes
            {
                receptionOctets = UI2PaquetsDePersonnage.PlafondReceptionOctets,
                extractionOctets = UI2PaquetsDePersonnage.PlafondExtractionOctets,
                entreeOctets = UI2PaquetsDePersonnage.PlafondEntreeOctets,
                entrees = UI2PaquetsDePersonnage.PlafondEntrees,
            };
        }

        /// <summary>
        /// Refus passager (à reprendre plus tard) : une perte de transport, ou un statut HTTP
        /// d'attente (408, 425, 429) ou de serveur (5xx). Tout autre statut refuse le contenu.
        /// </summary>
        public static bool RefusTemporaire(bool transport, long statut)
        {
            if (transport) return true;
            return statut == 408 || statut == 425 || statut == 429 || (statut >= 500 && statut < 600);
        }

        /// <summary>
        /// Un nom d'entrée refusé : vide, absolu, avec lecteur, antislash, segment « . » ou « .. »,
        /// ou caractère de contrôle.
        /// </summary>
        public static bool NomDEntreeRefuse(string nom)
        {
            if (string.IsNullOrEmpty(nom)) return true;
            if (nom[0] == '/' || nom.IndexOf('\\') >= 0 || nom.IndexOf(':') >= 0) return true;
            for (int i = 0; i < nom.Length; i++)
            {
                if (char.IsControl(nom[i])) return true;
            }
            string[] segments = nom.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                // Un segment vide n'est permis qu'à la fin (une entrée de dossier).
                if (segments[i].Length == 0 && i < segments.Length - 1) return true;
                if (segments[i] == "." || segments[i] == "..") return true;
            }
            return false;
        }

        /// <summary>
        /// Le SHA-256 (hexadécimal minuscule) des octets de l'archive, après la vérification de ses
        /// bornes et de chaque nom d'entrée. Une archive hors bornes lève InvalidDataException.
        /// </summary>
        public static string HacherEtValiderLArchive(string archive, Bornes bornes, out int entrees, out long octets)
        {
            entrees = 0;
            octets = 0;
            var fichier = new FileInfo(archive);
            if (!fichier.Exists) throw new FileNotFoundException("archive absente", archive);
            if (fichier.Length > bornes.receptionOctets)
                throw new InvalidDataException("archive-trop-grande octets=" + fichier.Length);

            string sha;
            using (var flux = File.OpenRead(archive))
            using (var hachage = SHA256.Create())
            {
                sha = Hex(hachage.ComputeHash(flux));
            }

            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entree in zip.Entries)
                {
                    if (NomDEntreeRefuse(entree.FullName))
                        throw new InvalidDataException("entree-refusee nom=" + entree.FullName);
                    if (entree.Length < 0 || entree.Length > bornes.entreeOctets)
                        throw new InvalidDataException("entree-trop-grande nom=" + entree.FullName);
                    entrees++;
                    octets += entree.Length;
                    if (entrees > bornes.entrees)
                        throw new InvalidDataException("trop-d-entrees entrees=" + entrees);
                    if (octets > bornes.extractionOctets)
                        throw new InvalidDataException("depliage-trop-grand octets=" + octets);
                }
            }
            return sha;
        }

        /// <summary>
        /// Déplie l'archive sous <paramref name="destination"/>, entrée par entrée, sans dépasser les
        /// bornes réellement écrites ; un chemin qui sortirait de la destination lève
        /// InvalidDataException.
        /// </summary>
        public static void ExtraireLArchiveValidee(string archive, string destination, Bornes bornes)
        {
            string racine = Path.GetFullPath(destination);
            string prefixe = racine.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? racine : racine + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(racine);
            long ecrits = 0;
            int entrees = 0;
            var tampon = new byte[81920];
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entree in zip.Entries)
                {
                    if (NomDEntreeRefuse(entree.FullName))
                        throw new InvalidDataException("entree-refusee nom=" + entree.FullName);
                    if (++entrees > bornes.entrees)
                        throw new InvalidDataException("trop-d-entrees entrees=" + entrees);
                    string cible = Path.GetFullPath(Path.Combine(racine, entree.FullName));
                    if (!cible.StartsWith(prefixe, StringComparison.Ordinal))
                        throw new InvalidDataException("entree-hors-destination nom=" + entree.FullName);
                    if (entree.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(cible);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(cible));
                    long ecritsDeLEntree = 0;
                    using (Stream source = entree.Open())
                    using (var sortie = new FileStream(cible, FileMode.CreateNew, FileAccess.Write))
                    {
                        int lus;
                        while ((lus = source.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            ecritsDeLEntree += lus;
                            ecrits += lus;
                            if (ecritsDeLEntree > bornes.entreeOctets)
                                throw new InvalidDataException("entree-trop-grande nom=" + entree.FullName);
                            if (ecrits > bornes.extractionOctets)
                                throw new InvalidDataException("depliage-trop-grand octets=" + ecrits);
                            sortie.Write(tampon, 0, lus);
                        }
                    }
                }
            }
        }

        private static string Hex(byte[] octets)
        {
            var texte = new StringBuilder(octets.Length * 2);
            for (int i = 0; i < octets.Length; i++) texte.Append(octets[i].ToString("x2"));
            return texte.ToString();
        }
    }
}
