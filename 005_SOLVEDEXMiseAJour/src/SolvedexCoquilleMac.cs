/*
 * Collects the paths, identity and state-file helpers for replacing a macOS .app bundle in place.
 * It derives the bundle root from the data path, puts each version's container as a hidden sibling
 * of the bundle, and identifies an installation by a hash of the bundle path. State files share
 * one format: a header line followed by key=value lines, written atomically, optionally reread
 * until they match, and read back with a size cap. Before a swap, Sonder checks that an atomic
 * exchange works next to the bundle, and VerifierLaPreparation checks that the container and app
 * folder are real directories on the bundle's volume, with the container marked for this
 * installation. Errno values are turned into motif words for logs and results, and
 * SupprimerSansSuivre removes trees without following links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Identité, chemins et fichiers d'état du remplacement en place d'un
    /// bundle app de macOS.
    /// </summary>
    public static class SolvedexCoquilleMac
    {
        /// <summary>
        /// Motifs are the words that go into logs and results in place of numeric errors.
        /// </summary>
        public const string MotifTranslocation = "translocation";
        public const string MotifDroitsInsuffisants = "droits-insuffisants";
        public const string MotifLectureSeule = "lecture-seule";
        public const string MotifAutreVolume = "autre-volume";
        public const string MotifEchangeAtomiqueIndisponible = "echange-atomique-indisponible";
        public const string MotifBundleIntrouvable = "bundle-introuvable";
        public const string MotifQuarantaine = "quarantaine-non-retiree";
        public const string MotifFichierManquant = "fichier-manquant";
        public const string MotifCopieImpossible = "copie-impossible";
        public const string MotifEcritureImpossible = "ecriture-impossible";
        public const string MotifCheminTropLong = "chemin-trop-long";
        public const string MotifPointDAnalyse = "point-d-analyse-refuse";
        public const string MotifDeplacementImpossible = "echange-mac-refuse";
        public const string MotifPreparationEtrangere = "preparation-etrangere";
        public const string MotifRelanceNonAcquittee = "relance-non-acquittee";
        public const string MotifRelanceNonLancee = "relance-non-lancee";
        public const string MotifMiseAJourNonDemarree = "mise-a-jour-non-demarree";
        public const string MotifRetourNonPermis = "retour-non-permis";
        public const string DossierDeTravail = "MiseAJourMac";
        public const string NomDuVerrou = "verrou";
        public const string NomDuJournalDEchange = "echange-en-cours.txt";
        public const string NomDuJournalDeRetour = "retour-en-cours.txt";
        public const string NomDuResultat = "resultat.json";
        public const string NomDuJournalTexte = "journal.txt";
        public const string NomDuScriptDeRelance = "relance.sh";
        public const string NomDeLaValidation = "validation.txt";
        public const string NomDuRefusDurable = "refus-durable.txt";
        /// <summary>
        /// PrefixeDePreparation plus a shell id names the sibling container; NomDeLAppPreparee is
        /// the app folder inside it.
        /// </summary>
        public const string NomDeLaRepetition = "repetition";
        /// <summary>
        /// Préfixe des dossiers qui portent une préparation à côté du bundle :
        /// un par version demandée.
        /// </summary>
        public const string PrefixeDePreparation = ".solvedex-maj-";
        public const string NomDeLAppPreparee = "app";
        /// <summary>
        /// Marqueur du conteneur. Contenu : « clé=valeur », l'entête dit le format.
        /// </summary>
        public const string NomDuMarqueur = "proprietaire";
        public const string EnteteDuMarqueur = "solvedex-mac-proprietaire-v1";
        public const string NomDeLaSondeA = ".solvedex-sonde-maj-a";
        public const string NomDeLaSondeB = ".solvedex-sonde-maj-b";
        public const string EnteteDuJournal = "solvedex-shell-swap-journal-mac-v1";
        public const string EnteteDuJournalDeRetour = "solvedex-shell-rollback-journal-mac-v1";
        /// <summary>
        /// Modes are given in decimal; the trailing comments give the octal form.
        /// </summary>
        public const int ModeExecutable = 493; // 0755
        public const int ModeFichier = 420;    // 0644
        public const int ModeDossier = 493;    // 0755
        /// <summary>Taille maximale d'un fichier d'état lu.</summary>
        public const long PlafondDuJournalOctets = 4096;
        public const string MarqueurDeTranslocation = "/AppTranslocation/";
        /// <summary>
        /// With 3 attempts and a 50 ms pause between them, a failing durable write sleeps twice,
        /// about 100 ms in total.
        /// </summary>
        public const int EssaisDUneEcritureDurable = 3;
        public const int PauseEntreLesEssaisMs = 50;

        /// <summary>
        /// Vrai si le chemin passe par un dossier de translocation macOS.
        /// </summary>
        public static bool EstTransloque(string chemin)
        {
            // Backslashes are normalised first, and the marker has slashes on both sides, so only
            // a whole path segment with that name matches, not a longer folder name that contains
            // it.
            return !String.IsNullOrEmpty(chemin)
                   && chemin.Replace('\\', '/').IndexOf(
                          MarqueurDeTranslocation, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Racine du <c>.app</c> d'après son dossier <c>Contents</c> ;
        /// <c>null</c> si le chemin n'a pas cette forme.
        /// </summary>
        public static string RacineDuBundle(string dataPath)
        {
            if (String.IsNullOrEmpty(dataPath))
            {
                return null;
            }
            // Example: "/Applications/Jeu.app/Contents/" is trimmed, its last segment is
            // "Contents", and its parent "/Applications/Jeu.app" ends with ".app" (any case) and
            // has a parent, so it is returned.
            string brut = dataPath.TrimEnd('/', '\\');
            if (!String.Equals(Path.GetFileName(brut), "Contents", StringComparison.Ordinal))
            {
                return null;
            }
            string bundle = Path.GetDirectoryName(brut);
            // The last test rejects a bundle with no parent folder, for example a relative
            // "Jeu.app/Contents", because the container must sit beside the bundle.
            if (String.IsNullOrEmpty(bundle)
                || !bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                || String.IsNullOrEmpty(Path.GetDirectoryName(bundle)))
            {
                return null;
            }
            return bundle;
        }

        /// <summary>
        /// Conteneur de la version demandée :
        /// <c>&lt;dossier du bundle&gt;/.solvedex-maj-&lt;shellId&gt;</c>.
        /// </summary>
        public static string Conteneur(string bundle, string shellId)
        {
            // The id is checked before it becomes part of a folder name, so a non-canonical id
            // never produces a path.
            if (!SolvedexVersionDeCoquille.EstCanonique(shellId) || String.IsNullOrEmpty(bundle))
            {
                return null;
            }
            string brut = bundle.TrimEnd('/', '\\');
            string soyer = Path.GetDirectoryName(brut);
            // Example: bundle "/Applications/Jeu.app" and id X give
            // "/Applications/.solvedex-maj-X"; the dot prefix keeps it hidden next to the bundle.
            return String.IsNullOrEmpty(soyer)
                ? null
                : Path.Combine(soyer, PrefixeDePreparation + shellId);
        }

        public static string Preparation(string bundle, string shellId)
        {
            string conteneur = Conteneur(bundle, shellId);
            return conteneur == null ? null : Path.Combine(conteneur, NomDeLAppPreparee);
        }

        /// <summary>
        /// Identité de l'installation : empreinte SHA-256 du chemin du bundle,
        /// tronquée à 32 caractères hexadécimaux.
        /// </summary>
        public static string IdentiteDInstallation(string bundle)
        {
            if (String.IsNullOrEmpty(bundle))
            {
                return null;
            }
            // The path is encoded as UTF-8 without BOM after trimming, and the first 32 characters
            // of the hex form are kept.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] empreinte = sha.ComputeHash(
                    new UTF8Encoding(false).GetBytes(bundle.TrimEnd('/', '\\')));
                return SolvedexEmpreinte.Hex(empreinte).Substring(0, 32);
            }
        }

        public static string Joindre(string racine, string relatif)
        {
            return SolvedexCheminDeCoquille.Joindre(racine, relatif, 1023);
        }

        /// <summary>
        /// Exécutable du bundle d'après la clé <c>CFBundleExecutable</c> de son
        /// Info.plist. <c>null</c> si le plist n'en porte pas une valeur sûre.
        /// </summary>
        public static string ExecutableDuPlist(byte[] plist)
        {
            // Builds "Contents/MacOS/<name>" from the plist value and returns it only if
            // SolvedexLecteurDeManifesteDeCoquille.EstUnExecutableDeBundleMac accepts that
            // relative path.
            string nom = ChaineDuPlist(plist, "CFBundleExecutable");
            if (nom == null)
            {
                return null;
            }
            string relatif = "Contents/MacOS/" + nom;
            return SolvedexLecteurDeManifesteDeCoquille.EstUnExecutableDeBundleMac(relatif)
                ? relatif
                : null;
        }

        /// <summary>
        /// Valeur chaîne d'une clé du plist : l'élément <tt>string</tt> qui suit
        /// la clé sans passer par une autre clé ; <c>null</c> si la clé est
        /// absente ou sa valeur introuvable.
        /// </summary>
        public static string ChaineDuPlist(byte[] plist, string clef)
        {
            // Empty input and plists larger than 1048576 bytes are refused before decoding.
            if (plist == null || plist.Length == 0 || plist.Length > 1048576)
            {
                return null;
            }
            string texte;
            try
            {
                // The strict decoder throws on invalid UTF-8; its exception derives from
                // ArgumentException, so such bytes give null.
                texte = new UTF8Encoding(false, true).GetString(plist);
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Only the exact text "<key>clef</key>" matches, with no whitespace inside the tags,
            // and the search uses the first occurrence in the file.
            string etiquette = "<key>" + clef + "</key>";
            int cle = texte.IndexOf(etiquette, StringComparison.Ordinal);
            if (cle < 0)
            {
                return null;
            }
            int debut = texte.IndexOf(
                "<string>", cle + etiquette.Length, StringComparison.Ordinal);
            int autreCle = texte.IndexOf(
                "<key>", cle + etiquette.Length, StringComparison.Ordinal);
            // If another key comes before the next string element, the value of this key is not a
            // string (for example a boolean or an array), so null is returned instead of the next
            // key's string.
            if (debut < 0 || (autreCle >= 0 && autreCle < debut))
            {
                return null;
            }
            debut += "<string>".Length;
            int fin = texte.IndexOf("</string>", debut, StringComparison.Ordinal);
            // fin equal to debut means "<string></string>"; an empty value is refused like a
            // missing one. The text between the tags is returned as it stands, with no entity
            // decoding.
            if (fin <= debut)
            {
                return null;
            }
            return texte.Substring(debut, fin - debut);
        }

        /// <summary>True si les premiers octets portent la signature Mach-O
        /// (universal ou mono-architecture, 64 bits compris).</summary>
        public static bool EstMachO(byte[] entete)
        {
            if (entete == null || entete.Length < 4)
            {
                return false;
            }
            // The four bytes are read big-endian and compared with the listed signatures, which
            // cover both byte orders.
            uint magie = (uint)((entete[0] << 24) | (entete[1] << 16)
                                | (entete[2] << 8) | entete[3]);
            return magie == 0xFEEDFACEu || magie == 0xCEFAEDFEu
                   || magie == 0xFEEDFACFu || magie == 0xCFFAEDFEu
                   || magie == 0xCAFEBABEu || magie == 0xCAFEBABFu;
        }

        /// <summary>
        /// Mode d'un fichier du bundle : les exécutables Mach-O gardent le bit
        /// exécutable ; le reste prend le mode fichier commun.
        /// </summary>
        public static int ModeAttendu(string chemin)
        {
            byte[] entete = new byte[4];
            try
            {
                using (FileStream flux = new FileStream(
                           chemin, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int lu = 0;
                    // Read can return fewer bytes than asked, so the loop continues until four
                    // bytes are read or the stream ends.
                    while (lu < 4)
                    {
                        int n = flux.Read(entete, lu, 4 - lu);
                        if (n <= 0)
                        {
                            break;
                        }
                        lu += n;
                    }
                    // Files shorter than four bytes, non-Mach-O files and unreadable files all get
                    // ModeFichier.
                    return lu == 4 && EstMachO(entete) ? ModeExecutable : ModeFichier;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return ModeFichier;
            }
        }

        /// <summary>
        /// Motif d'un errno : un journal porte un mot, jamais un numéro.
        /// </summary>
        public static string MotifDErrno(int errno, string parDefaut)
        {
            // Same errno groups as SolvedexRefusDurableMac.EstDurable; any other value gives the
            // caller's default.
            switch (errno)
            {
                case 1:  // EPERM
                case 13: // EACCES
                    return MotifDroitsInsuffisants;
                case 30: // EROFS
                    return MotifLectureSeule;
                case 18: // EXDEV
                    return MotifAutreVolume;
                case 22: // EINVAL
                case 45: // ENOTSUP
                    return MotifEchangeAtomiqueIndisponible;
                default:
                    return parDefaut;
            }
        }

        /// <summary>
        /// Sonde de l'échange atomique : deux dossiers vides côte à côte dans le
        /// dossier du bundle, échangés atomiquement. Les sondes sont retirées
        /// dans les deux cas.
        /// </summary>
        public static string Sonder(string bundle, ISolvedexSystemeMac systeme)
        {
            // The probes go in the bundle's parent folder, because that is where the real exchange
            // happens.
            string applications = String.IsNullOrEmpty(bundle)
                ? null
                : Path.GetDirectoryName(bundle.TrimEnd('/', '\\'));
            if (String.IsNullOrEmpty(applications) || systeme == null)
            {
                return MotifBundleIntrouvable;
            }
            string a = Path.Combine(applications, NomDeLaSondeA);
            string b = Path.Combine(applications, NomDeLaSondeB);
            string[] chemins = new string[] { a, b };
            foreach (string chemin in chemins)
            {
                SolvedexEtatMac etat;
                // An existing probe name that is a link or not a directory is not touched: the
                // probe is refused rather than exchanging or deleting something it did not create.
                if (systeme.EtatSansSuivre(chemin, out etat) == 0
                    && (etat.EstUnLien || !etat.EstUnDossier))
                {
                    return MotifPointDAnalyse;
                }
            }
            try
            {
                // Leftover empty probes from an earlier run are cleared first; a non-empty one
                // stays, because the delete is not recursive.
                RetirerUnDossierVide(a);
                RetirerUnDossierVide(b);
                Directory.CreateDirectory(a);
                Directory.CreateDirectory(b);
            }
            catch (UnauthorizedAccessException)
            {
                return MotifDroitsInsuffisants;
            }
            catch (IOException)
            {
                return MotifEcritureImpossible;
            }
            try
            {
                int errno = systeme.EchangerAtomiquement(a, b);
                // Null means the exchange worked; an errno becomes a motif, with
                // "echange-atomique-indisponible" for unmapped values.
                return errno == 0 ? null : MotifDErrno(errno, MotifEchangeAtomiqueIndisponible);
            }
            finally
            {
                // Cleanup runs whether the exchange succeeded, failed or threw.
                RetirerUnDossierVide(a);
                RetirerUnDossierVide(b);
            }
        }

        /// <summary>Retire un dossier s'il est encore vide ; sans importance
        /// s'il ne l'est plus.</summary>
        private static void RetirerUnDossierVide(string chemin)
        {
            try
            {
                if (Directory.Exists(chemin))
                {
                    // Non-recursive delete: a folder that is no longer empty throws IOException,
                    // which is swallowed, so its contents stay.
                    Directory.Delete(chemin, false);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Crée le dossier de travail sous la racine des données ; <c>null</c>
        /// en cas d'échec.
        /// </summary>
        public static string PreparerLeTravail(string racineDesDonnees)
        {
            if (String.IsNullOrEmpty(racineDesDonnees))
            {
                return null;
            }
            try
            {
                string travail = Path.Combine(racineDesDonnees, DossierDeTravail);
                Directory.CreateDirectory(travail);
                return travail;
            }
            catch (Exception e)
            {
                // Only the expected path and I/O exceptions become null; anything else propagates
                // to the caller.
                if (e is IOException || e is UnauthorizedAccessException
                    || e is ArgumentException || e is NotSupportedException)
                {
                    return null;
                }
                throw;
            }
        }

        public static bool EcrireAtomiquement(string chemin, byte[] octets)
        {
            return EcrireAtomiquement(chemin, octets, null);
        }

        public static bool EcrireAtomiquement(string chemin, byte[] octets, Action<string> geste)
        {
            // SolvedexEcritureSure.Ecrire reports success with a null return, which becomes true
            // here.
            return SolvedexEcritureSure.Ecrire(chemin, octets, geste) == null;
        }

        public static string AncienTemporaire(string chemin)
        {
            return chemin + ".tmp";
        }

        public static void Supprimer(string chemin)
        {
            try
            {
                if (!String.IsNullOrEmpty(chemin) && File.Exists(chemin))
                {
                    File.Delete(chemin);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Journal texte du travail. Inerte si le journal est un point
        /// d'analyse ou un dossier.
        /// </summary>
        public static void Journaliser(string travail, string ligne)
        {
            if (String.IsNullOrEmpty(travail))
            {
                return;
            }
            try
            {
                string chemin = Path.Combine(travail, NomDuJournalTexte);
                // An existing log path that is a reparse point or a directory is left alone and
                // nothing is logged.
                if ((File.Exists(chemin) || Directory.Exists(chemin))
                    && (File.GetAttributes(chemin)
                        & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
                {
                    return;
                }
                // Each line is "<UTC time> jeu <ligne>" with an ISO-style UTC timestamp, appended
                // as UTF-8 without BOM.
                File.AppendAllText(
                    chemin,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                    + " jeu " + ligne + "\n",
                    new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // Logging failures are dropped so that logging cannot make an update step fail;
                // any other exception still propagates.
                if (e is IOException || e is UnauthorizedAccessException)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Lit un fichier d'état borné à <see cref="PlafondDuJournalOctets"/> :
        /// entête puis lignes <tt>clef=valeur</tt> ; <c>null</c> s'il est
        /// illisible ou d'un autre entête.
        /// </summary>
        public static Dictionary<string, string> LireUnEtat(string chemin, string entete)
        {
            byte[] octets = SolvedexFichierBorne.Lire(chemin, PlafondDuJournalOctets);
            if (octets == null)
            {
                return null;
            }
            string texte;
            try
            {
                texte = new UTF8Encoding(false, true).GetString(octets);
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Lines are split on '\n' only, so a '\r' stays in the value. At least two elements
            // are required, which a written file always has because the header ends with '\n'.
            string[] lignes = texte.Split('\n');
            if (lignes.Length < 2 || !String.Equals(lignes[0], entete, StringComparison.Ordinal))
            {
                return null;
            }
            Dictionary<string, string> etat = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lignes.Length; i++)
            {
                // Lines with no '=' or with '=' in first position are skipped. The split is at the
                // first '=', so "a=b=c" gives key "a" and value "b=c", and a repeated key keeps
                // its last value.
                int egal = lignes[i].IndexOf('=');
                if (egal > 0)
                {
                    etat[lignes[i].Substring(0, egal)] = lignes[i].Substring(egal + 1);
                }
            }
            return etat;
        }

        public static bool EcrireUnEtat(
            string chemin, string entete, params string[] clefsEtValeurs)
        {
            return EcrireUnEtat(chemin, entete, null, clefsEtValeurs);
        }

        public static bool EcrireUnEtat(
            string chemin, string entete, Action<string> geste, params string[] clefsEtValeurs)
        {
            StringBuilder corps = new StringBuilder(entete).Append('\n');
            // Arguments are alternating keys and values; an unpaired last key is ignored. A null
            // value is appended as nothing and reads back as an empty string.
            for (int i = 0; i + 1 < clefsEtValeurs.Length; i += 2)
            {
                corps.Append(clefsEtValeurs[i]).Append('=').Append(clefsEtValeurs[i + 1]).Append('\n');
            }
            return EcrireAtomiquement(
                chemin, new UTF8Encoding(false).GetBytes(corps.ToString()), geste);
        }

        /// <summary>
        /// Écrit puis relit un fichier d'état, jusqu'à
        /// <see cref="EssaisDUneEcritureDurable"/> essais.
        /// </summary>
        public static bool EcrireUnEtatDurable(
            string chemin, string entete, params string[] clefsEtValeurs)
        {
            return EcrireUnEtatDurable(chemin, entete, null, clefsEtValeurs);
        }

        public static bool EcrireUnEtatDurable(
            string chemin, string entete, Action<string> geste, params string[] clefsEtValeurs)
        {
            for (int essai = 1; essai <= EssaisDUneEcritureDurable; essai++)
            {
                // A write counts only once the file rereads with the same header and every
                // expected pair, which catches a write that reported success but did not stick.
                if (EcrireUnEtat(chemin, entete, geste, clefsEtValeurs)
                    && EtatConforme(chemin, entete, clefsEtValeurs))
                {
                    return true;
                }
                // No pause after the last failed attempt, since false is returned at once.
                if (essai < EssaisDUneEcritureDurable)
                {
                    System.Threading.Thread.Sleep(PauseEntreLesEssaisMs);
                }
            }
            return false;
        }

        /// <summary>
        /// Le fichier d'état se relit et chaque paire <tt>clef=valeur</tt>
        /// attendue y est.
        /// </summary>
        public static bool EtatConforme(string chemin, string entete, params string[] clefsEtValeurs)
        {
            Dictionary<string, string> etat = LireUnEtat(chemin, entete);
            if (etat == null)
            {
                return false;
            }
            // Keys in the file that the caller did not list are tolerated; only listed pairs must
            // match exactly.
            for (int i = 0; i + 1 < clefsEtValeurs.Length; i += 2)
            {
                string valeur;
                if (!etat.TryGetValue(clefsEtValeurs[i], out valeur)
                    || !String.Equals(valeur, clefsEtValeurs[i + 1], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public static readonly TimeSpan AgeDUnTemporaireOrphelin = TimeSpan.FromMinutes(10);

        public static bool Present(string chemin)
        {
            // Either a file or a directory counts, so a folder at a marker path also makes the
            // marker present.
            return !String.IsNullOrEmpty(chemin) && (File.Exists(chemin) || Directory.Exists(chemin));
        }

        /// <summary>
        /// Pose le marqueur du conteneur (voir <see cref="NomDuMarqueur"/>) :
        /// installation et version, écriture atomique.
        /// </summary>
        public static bool EcrireLeMarqueur(
            string conteneur, string installation, string version)
        {
            // Single atomic write without reread; PorteLeMarqueur is the check that follows.
            return EcrireUnEtat(
                Path.Combine(conteneur, NomDuMarqueur), EnteteDuMarqueur,
                "installation", installation, "version", version);
        }

        /// <summary>
        /// Le conteneur porte le marqueur de <paramref name="installation"/> et
        /// de <paramref name="version"/>.
        /// </summary>
        public static bool PorteLeMarqueur(string conteneur, string installation, string version)
        {
            Dictionary<string, string> etat =
                LireUnEtat(Path.Combine(conteneur, NomDuMarqueur), EnteteDuMarqueur);
            string valeur;
            // An empty installation never matches, even if the file holds an empty value for it.
            return etat != null
                   && !String.IsNullOrEmpty(installation)
                   && etat.TryGetValue("installation", out valeur)
                   && String.Equals(valeur, installation, StringComparison.Ordinal)
                   && etat.TryGetValue("version", out valeur)
                   && String.Equals(valeur, version, StringComparison.Ordinal);
        }

        /// <summary>
        /// Vérifie le conteneur et la préparation d'une version : dossiers
        /// réels, sur le volume du bundle, conteneur marqué pour cette
        /// installation. Avec <paramref name="creer"/>, les dossiers absents
        /// sont créés et un conteneur vide reçoit le marqueur.
        /// </summary>
        public static string VerifierLaPreparation(SolvedexAgencementMac mac, string shellId, bool creer)
        {
            string conteneur = mac == null ? null : mac.Conteneur(shellId);
            string preparation = mac == null ? null : mac.Preparation(shellId);
            if (conteneur == null || preparation == null || mac.Systeme == null)
            {
                return MotifBundleIntrouvable;
            }
            SolvedexEtatMac bundle;
            // The bundle must be a real directory and not a link; its volume is the reference
            // every checked folder must share.
            if (mac.Systeme.EtatSansSuivre(mac.Bundle, out bundle) != 0
                || bundle.EstUnLien || !bundle.EstUnDossier)
            {
                return MotifBundleIntrouvable;
            }
            // The container is checked first, and the app folder only when that succeeds, so the
            // container's marker exists before the app folder is created inside it.
            return VerifierUnDossier(mac, conteneur, bundle.Volume, creer, true, shellId)
                   ?? VerifierUnDossier(mac, preparation, bundle.Volume, creer, false, shellId);
        }

        /// <summary>
        /// Même vérification pour un dossier ; <paramref name="conteneur"/>
        /// dit si c'est le conteneur, qui doit porter le marqueur.
        /// </summary>
        private static string VerifierUnDossier(
            SolvedexAgencementMac mac, string dossier, long volume, bool creer, bool conteneur, string shellId)
        {
            SolvedexEtatMac etat;
            int errno = mac.Systeme.EtatSansSuivre(dossier, out etat);
            bool cree = false;
            // A missing folder is created only when creer is set, then checked again so the new
            // folder passes the same link, type and volume tests.
            if (errno == 2) // ENOENT
            {
                if (!creer)
                {
                    return MotifFichierManquant;
                }
                try
                {
                    Directory.CreateDirectory(dossier);
                }
                catch (UnauthorizedAccessException)
                {
                    return MotifDroitsInsuffisants;
                }
                catch (IOException)
                {
                    return MotifEcritureImpossible;
                }
                cree = true;
                errno = mac.Systeme.EtatSansSuivre(dossier, out etat);
            }
            if (errno != 0)
            {
                return MotifDErrno(errno, MotifEcritureImpossible);
            }
            // A link, a non-directory or a folder on another volume is refused as
            // "point-d-analyse-refuse".
            if (etat.EstUnLien || !etat.EstUnDossier || etat.Volume != volume)
            {
                return MotifPointDAnalyse;
            }
            // The app folder needs no marker; the container passes if it already carries this
            // installation and version.
            if (!conteneur || PorteLeMarqueur(dossier, mac.Installation, shellId))
            {
                return null;
            }
            bool neuf;
            try
            {
                // Only an empty container may be claimed; a listing error counts as not empty.
                neuf = Directory.GetFileSystemEntries(dossier).Length == 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                neuf = false;
            }
            // An unmarked container is claimed only with creer set and when it is empty; a
            // non-empty or unmarked container seen without creer, or a failed marker write, gives
            // "preparation-etrangere".
            if ((creer || cree) && neuf && EcrireLeMarqueur(dossier, mac.Installation, shellId))
            {
                return null;
            }
            string motif = MotifPreparationEtrangere;
            return motif;
        }

        /// <summary>
        /// Retrait récursif *sans suivre les liens* : un lien n'est retiré que
        /// lui-même, jamais sa cible. Absent : sans effet ;
        /// <paramref name="volume"/> diffère : <c>false</c> sans rien faire.
        /// </summary>
        public static bool SupprimerSansSuivre(string chemin, ISolvedexSystemeMac systeme, long volume)
        {
            SolvedexEtatMac etat;
            int errno = systeme.EtatSansSuivre(chemin, out etat);
            // An absent path counts as removed.
            if (errno == 2) // ENOENT
            {
                return true;
            }
            // Another volume stops the removal before anything is deleted, as does any stat error
            // other than ENOENT.
            if (errno != 0 || etat.Volume != volume)
            {
                return false;
            }
            if (etat.EstUnLien || !etat.EstUnDossier)
            {
                // Links and plain files are both removed through RetirerLeLien, so a link's target
                // is never opened.
                return systeme.RetirerLeLien(chemin) == 0;
            }
            try
            {
                // Depth-first: children are removed before their folder, and the first failure
                // returns false, leaving the remaining entries in place.
                foreach (string entree in Directory.GetFileSystemEntries(chemin))
                {
                    if (!SupprimerSansSuivre(entree, systeme, volume))
                    {
                        return false;
                    }
                }
                // The non-recursive delete only succeeds once every child is gone.
                Directory.Delete(chemin, false);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
