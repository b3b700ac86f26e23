using System;
using System.IO;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>
    /// Manifeste tenu pour <b>attesté</b> : les octets relus, leur empreinte mesurée,
    /// le contrat analysé. « Attesté » veut dire que la longueur <b>et</b> l'empreinte ont été
    /// confrontées aux valeurs que le jeton signé annonce pour cette version du manifeste — pas
    /// que le programme a reconnu le format du fichier.
    /// </summary>
    public sealed class SolvedexManifesteAtteste
    {
        public const string NomDesOctetsDOrigine = "manifest.origine.json";

        public const string RefusAbsent = "origine-absente";
        public const string RefusIllisible = "origine-illisible";
        public const string RefusLongueur = "longueur-differente";
        public const string RefusEmpreinte = "empreinte-differente";
        public const string RefusContenu = "manifeste-illisible";
        public const string RefusAutreRelease = "autre-release";

        /// <summary>Les octets d'origine ; on ne les garde pas du tout s'ils ne sont pas attestés.</summary>
        private readonly byte[] octets;

        private SolvedexManifesteAtteste(byte[] octets, ContentReleaseManifest manifeste, string empreinte)
        {
            this.octets = octets;
            Manifeste = manifeste;
            Empreinte = empreinte;
        }

        /// <summary>Le contrat du manifeste, lu depuis ses octets d'origine.</summary>
        public ContentReleaseManifest Manifeste { get; }

        /// <summary>L'empreinte mesurée sur les octets relus — celle qui a été confrontée, pas celle annoncée.</summary>
        public string Empreinte { get; }

        /// <summary>La longueur mesurée sur les octets relus.</summary>
        public long Longueur => (octets == null) ? 0 : octets.Length;

        /// <summary>Confronte, soi-même, des octets gardés à ce que leur jeton annonce.</summary>
        /// <param name="longueurAnnoncee">Octets annoncés par le jeton ; un négatif si le jeton se tait.</param>
        public static SolvedexManifesteAtteste Juger(byte[] octets, string empreinteAnnoncee, long longueurAnnoncee,
            string releaseAttendue, out string refus, out string detail)
        {
            refus = null;
            detail = null;
            if (octets == null)
            {
                refus = RefusIllisible;
                return null;
            }
            // A negative announced length skips only this check; the hash comparison below still
            // runs. Checking length first avoids hashing bytes that cannot match.
            if (longueurAnnoncee >= 0 && octets.LongLength != longueurAnnoncee)
            {
                refus = RefusLongueur;
                detail = "attendue=" + longueurAnnoncee + " lue=" + octets.LongLength;
                return null;
            }
            var empreinte = SolvedexRosterDeStudio.Sha256Hex(octets);
            // An empty or missing announced hash is refused even when every other check would
            // pass, so a token that states no hash never yields an attested manifest.
            if (string.IsNullOrEmpty(empreinteAnnoncee) ||
                !string.Equals(empreinte, empreinteAnnoncee, StringComparison.Ordinal))
            {
                refus = RefusEmpreinte;
                detail = "attendue=" + Debut(empreinteAnnoncee) + "… lue=" + Debut(empreinte) + "…";
                return null;
            }
            ContentReleaseManifest manifeste;
            try
            {
                // Parsing happens only after the hash matches, so unverified bytes are never
                // interpreted. Any parse or decode error becomes a refusal with the exception
                // message as detail.
                manifeste = ContentReleaseManifest.Parse(ContentReleaseManifest.DecoderLeJson(octets));
            }
            catch (Exception e)
            {
                refus = RefusContenu;
                detail = e.Message;
                return null;
            }
            // A null expected release skips this check; the comparison is ordinal and
            // case-sensitive.
            if (releaseAttendue != null && !string.Equals(manifeste.release, releaseAttendue, StringComparison.Ordinal))
            {
                refus = RefusAutreRelease;
                detail = "attendue=" + releaseAttendue + " decrite=" + manifeste.release;
                return null;
            }
            return new SolvedexManifesteAtteste(octets, manifeste, empreinte);
        }

        /// <summary>Ce qui a été gardé pour une release, relu et confronté à ses propres annonces.</summary>
        public static SolvedexManifesteAtteste LireDeLaRelease(string releaseId, string empreinteAnnoncee,
            long longueurAnnoncee, out string refus, out string detail)
        {
            refus = null;
            detail = null;
            byte[] octets;
            try
            {
                var chemin = Path.Combine(ContentStore.ReleaseDirectory(releaseId), NomDesOctetsDOrigine);
                FileInfo infos = new FileInfo(chemin);
                if (!infos.Exists)
                {
                    refus = RefusAbsent;
                    return null;
                }
                // The length is checked against the file size before reading, so a file of the
                // wrong size is refused without being loaded into memory.
                if (longueurAnnoncee >= 0 && infos.Length != longueurAnnoncee)
                {
                    refus = RefusLongueur;
                    detail = "attendue=" + longueurAnnoncee + " lue=" + infos.Length;
                    return null;
                }
                octets = File.ReadAllBytes(chemin);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                      e is ArgumentException || e is NotSupportedException)
            {
                refus = RefusIllisible;
                detail = e.GetType().Name;
                return null;
            }
            // The release id doubles as the expected release, so bytes stored under one release
            // that describe another are refused.
            return Juger(octets, empreinteAnnoncee, longueurAnnoncee, releaseId, out refus, out detail);
        }

        /// <summary>
        /// Garde les octets à côté de leur release, puis les relit pour vérifier qu'ils sont intacts.
        /// </summary>
        public void GarderAvecLaRelease()
        {
            var dossier = ContentStore.ReleaseDirectory(Manifeste.release);
            // Le dossier parent puis le dossier de la release ne doivent pas être des points d'analyse.
            ExigerSansLien(Path.GetDirectoryName(dossier));
            ExigerSansLien(dossier);
            var chemin = Path.Combine(dossier, NomDesOctetsDOrigine);
            // A non-null result is the reason the write failed; null means success.
            var raison = SolvedexEcritureSure.Ecrire(chemin, octets, null);
            if (raison != null)
            {
                throw new IOException("Octets d'origine du manifeste non gardés (" + raison + ") : " +
                    Manifeste.release);
            }
            // On relit ce qui a été écrit et on le compare octet par octet.
            if (!MemesOctets(File.ReadAllBytes(chemin), octets))
            {
                throw new InvalidOperationException("Octets d'origine du manifeste relus différents de ceux écrits : " +
                    Manifeste.release);
            }
        }

        /// <summary>Refuse un dossier existant qui est un point d'analyse.</summary>
        private static void ExigerSansLien(string dossier)
        {
            // A missing or empty path is accepted here, since a directory that does not exist yet
            // cannot be a reparse point.
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
            {
                return;
            }
            if ((File.GetAttributes(dossier) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Un dossier du magasin est un point d'analyse : " + Path.GetFileName(dossier));
            }
        }

        /// <summary>
        /// Ce manifeste décrit <paramref name="autre"/> — c'est-à-dire le même contrat, pas
        /// nécessairement les mêmes octets : un retour à la ligne autre se tient sans qu'un seul de
        /// leurs sens ne change, et l'empreinte annoncée est celle qu'on a jugée plus haut.
        /// </summary>
        public bool Decrit(ContentReleaseManifest autre)
        {
            // Comparing re-serialized forms treats two manifests as equal when they differ only in
            // layout, such as line endings, but not when any field value differs.
            return autre != null && string.Equals(autre.ToJson(), Manifeste.ToJson(), StringComparison.Ordinal);
        }

        private static bool MemesOctets(byte[] a, byte[] b)
        {
            // Arrays of different lengths, or a null on either side, compare unequal without a
            // byte loop.
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static string Debut(string empreinte)
        {
            // Only the first 12 characters are shown; for a 64-character hex digest, the detail
            // reads like "attendue=0123456789ab… lue=…".
            return string.IsNullOrEmpty(empreinte) ? "(aucune)"
                : empreinte.Substring(0, Math.Min(12, empreinte.Length));
        }
    }
}
