/*
 * Models the layout of a macOS installation and the small state files that steer an in-place
 * update: where a version is prepared next to the bundle, which version is durably refused, and
 * the validation that follows a swap. SolvedexAgencementMac holds the bundle path, the work folder
 * and the system interface, and passes path and identity derivations to SolvedexCoquilleMac.
 * Refusal and validation records are key=value files in the work folder, read and written through
 * SolvedexCoquilleMac.LireUnEtat and EcrireUnEtat. Each kind of record has its own header line, so
 * LireUnEtat will not read one as another. The validation is a single file per work folder, while
 * success and abandoned-rollback markers are separate files named by prefix plus shell id, so they
 * outlive the validation file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Agencement d'une installation macOS : le bundle, le dossier de travail
    /// et le système qui sert les gestes.
    /// </summary>
    public sealed class SolvedexAgencementMac
    {
        /// <summary>
        /// Path of the .app folder; trailing separators are tolerated because every derivation
        /// below trims them first.
        /// </summary>
        public string Bundle;
        /// <summary>
        /// Work folder where the validation, refusal and log files live; the prepared manifests go
        /// in per-version subfolders of it.
        /// </summary>
        public string Travail;
        public ISolvedexSystemeMac Systeme;
        public Action<string> ApresUneEtapeDurable;
        /// <summary>
        /// Optional hook called for each write step; GesteDEcriture wraps it with the file name.
        /// </summary>
        public Action<string> ApresUnGesteDEcriture;
        public SolvedexPreuveDeLaPreparation PreuveDeLaPreparation;
        /// <summary>
        /// Returns a hook that prefixes each step name with the file name, for example fichier
        /// "validation.txt" and step "x" reach the hook as "validation.txt:x". The field is copied
        /// into a local first, so setting ApresUnGesteDEcriture afterwards does not change a hook
        /// already handed out; a null field gives a null hook, which the write helpers accept.
        /// </summary>
        public Action<string> GesteDEcriture(string fichier)
        {
            Action<string> banc = ApresUnGesteDEcriture;
            return banc == null ? (Action<string>)null : geste => banc(fichier + ":" + geste);
        }

        public string NomDuBundle
        {
            // Trims trailing separators before taking the last segment, so "…/Jeu.app/" still
            // yields "Jeu.app" instead of an empty name.
            get { return Path.GetFileName(Bundle.TrimEnd('/', '\\')); }
        }

        /// <summary>Identité de l'installation : empreinte du chemin du bundle.</summary>
        public string Installation
        {
            // Because the identity hashes the trimmed path, the same bundle reached with or
            // without a trailing slash keeps the same identity, while any other spelling of the
            // path gives a different one.
            get { return SolvedexCoquilleMac.IdentiteDInstallation(Bundle); }
        }

        /// <summary>Conteneur d'une version. <tt>null</tt> si l'id sort de la forme.</summary>
        public string Conteneur(string shellId)
        {
            return SolvedexCoquilleMac.Conteneur(Bundle, shellId);
        }

        /// <summary>Préparation d'une version. <tt>null</tt> si l'id sort de la forme.</summary>
        public string Preparation(string shellId)
        {
            return SolvedexCoquilleMac.Preparation(Bundle, shellId);
        }

        public string DansLeTravail(string nom)
        {
            return Path.Combine(Travail, nom);
        }

        public string ManifestePrepare(string shellId)
        {
            // Layout is Travail/<shellId>/manifest.json; the signature sits beside it with the
            // ".sig" suffix.
            return Path.Combine(Path.Combine(Travail, shellId), "manifest.json");
        }

        public string SignaturePreparee(string shellId)
        {
            return Path.Combine(Path.Combine(Travail, shellId), "manifest.json.sig");
        }
    }

    /// <summary>
    /// Snapshot of a prepared version, one SolvedexEtatMac per entry, used to tell whether two
    /// preparations are identical.
    /// </summary>
    public sealed class SolvedexPreuveDeLaPreparation
    {
        public string ShellId;

        /// <summary>
        /// Première entrée qui diffère entre deux preuves ; <c>null</c> si
        /// aucune.
        /// </summary>
        public string Difference(SolvedexPreuveDeLaPreparation autre)
        {
            // A missing second proof is reported as a difference in its own right, never as a
            // match.
            if (autre == null)
            {
                return "(preuve absente)";
            }
            // The first pass finds entries that are missing from the other proof or that have a
            // different identity; the second pass finds entries only the other proof has. Example:
            // this proof has {"", "a"} and the other has {"", "a", "b"} with the same identities,
            // so the first pass finds nothing and "b" is returned.
            foreach (KeyValuePair<string, SolvedexEtatMac> entree in Entrees)
            {
                SolvedexEtatMac second;
                if (!autre.Entrees.TryGetValue(entree.Key, out second)
                    || !second.MemeIdentite(entree.Value))
                {
                    // The empty key stands for the preparation root, so it is reported under the
                    // readable label "(app)".
                    return entree.Key.Length == 0 ? "(app)" : entree.Key;
                }
            }
            foreach (string cle in autre.Entrees.Keys)
            {
                if (!Entrees.ContainsKey(cle))
                {
                    return cle;
                }
            }
            return null;
        }

        /// <summary>Les entrées de la préparation, clés relatives à sa racine.</summary>
        public readonly Dictionary<string, SolvedexEtatMac> Entrees =
            new Dictionary<string, SolvedexEtatMac>(StringComparer.Ordinal);
    }

    public sealed class SolvedexBilanDAssemblageMac
    {
        public int FichiersRecopies;
        public long OctetsRecopies;
        public int FichiersEnTrop;
        public int QuarantainesRetirees;
        public int Executables;
    }

    /// <summary>
    /// Les refus *durables* de la mise à jour, mémorisés par installation.
    /// </summary>
    public static class SolvedexRefusDurableMac
    {
        /// <summary>
        /// Header line of the refusal file; LireUnEtat rejects a file whose first line differs.
        /// </summary>
        public const string Entete = "solvedex-mac-refus-durable-v1";

        /// <summary>
        /// L'errno de l'échange qui rend un refus durable : droits, volume en
        /// lecture seule, autre volume, échange non soutenu.
        /// </summary>
        public static bool EstDurable(int errno)
        {
            // Same errno set that SolvedexCoquilleMac.MotifDErrno maps to the four durable motifs,
            // so an errno judged durable always has a matching motif.
            return errno == 1 || errno == 13    // EPERM, EACCES
                   || errno == 30 || errno == 18 // EROFS, EXDEV
                   || errno == 45 || errno == 22; // ENOTSUP, EINVAL
        }

        /// <summary>
        /// Un motif que l'on peut mémoriser durablement.
        /// </summary>
        public static bool EstUnMotifDurable(string motif)
        {
            // The four motifs that MotifDErrno can produce, plus "mise-a-jour-non-demarree".
            return motif == SolvedexCoquilleMac.MotifDroitsInsuffisants
                   || motif == SolvedexCoquilleMac.MotifLectureSeule
                   || motif == SolvedexCoquilleMac.MotifAutreVolume
                   || motif == SolvedexCoquilleMac.MotifEchangeAtomiqueIndisponible
                   || motif == SolvedexCoquilleMac.MotifMiseAJourNonDemarree;
        }

        /// <returns><c>False</c> si le refus n'a pas pu être mémorisé.</returns>
        public static bool Memoriser(string travail, string installation, string shellId, string motif)
        {
            // Nothing is written unless the work folder and installation are non-empty, the id is
            // canonical and the motif passes SolvedexResultatDEchange.EstUnCode; the caller sees
            // false in every such case.
            if (String.IsNullOrEmpty(travail) || String.IsNullOrEmpty(installation)
                || !SolvedexVersionDeCoquille.EstCanonique(shellId)
                || !SolvedexResultatDEchange.EstUnCode(motif, false))
            {
                return false;
            }
            // There is one refusal file per work folder, so a new refusal replaces the previous
            // one, even one that belongs to another version.
            bool ok = SolvedexCoquilleMac.EcrireUnEtat(
                Path.Combine(travail, SolvedexCoquilleMac.NomDuRefusDurable), Entete,
                "installation", installation, "shell_id", shellId, "motif", motif);
            // The attempt is logged whether or not the write succeeded; a failed write adds
            // "memorisation=impossible" to the line.
            SolvedexCoquilleMac.Journaliser(
                travail, "refus-durable shell_id=" + shellId + " motif=" + motif
                         + (ok ? String.Empty : " memorisation=impossible"));
            return ok;
        }

        /// <summary>
        /// Version durablement refusée pour cette installation ; <c>null</c> si
        /// aucune.
        /// </summary>
        public static string VersionRefusee(
            string travail, string installation, out string motif)
        {
            motif = null;
            // A missing, unreadable or wrongly headed file gives null, which the test below treats
            // as no refusal.
            Dictionary<string, string> etat = String.IsNullOrEmpty(travail)
                ? null
                : SolvedexCoquilleMac.LireUnEtat(
                    Path.Combine(travail, SolvedexCoquilleMac.NomDuRefusDurable), Entete);
            string installationLue;
            string versionLue;
            // A refusal only counts for the installation that recorded it: a record written by a
            // bundle at another path has another identity and is ignored, as is a non-canonical
            // id.
            if (etat == null || !etat.TryGetValue("installation", out installationLue)
                || !String.Equals(installationLue, installation, StringComparison.Ordinal)
                || !etat.TryGetValue("shell_id", out versionLue)
                || !SolvedexVersionDeCoquille.EstCanonique(versionLue))
            {
                return null;
            }
            // The motif key is optional; if it is absent, TryGetValue leaves motif null while the
            // version is still returned.
            etat.TryGetValue("motif", out motif);
            return versionLue;
        }

        /// <summary>
        /// Vrai si la cible ne dépasse pas la version refusée.
        /// </summary>
        public static bool Ferme(string versionRefusee, string cible)
        {
            // Returns false if either id is non-canonical, so a malformed refusal never blocks a
            // target. Otherwise it returns true when Comparer(cible, versionRefusee) is zero or
            // negative, which means the same version or an earlier one stays closed.
            return SolvedexVersionDeCoquille.EstCanonique(versionRefusee)
                   && SolvedexVersionDeCoquille.EstCanonique(cible)
                   && SolvedexVersionDeCoquille.Comparer(cible, versionRefusee) <= 0;
        }
    }

    /// <summary>
    /// Validation d'une bascule : la version nouvelle, la version remplacée,
    /// l'installation et les échecs constatés.
    /// </summary>
    public sealed class SolvedexValidationMac
    {
        /// <summary>
        /// Header line of the validation file.
        /// </summary>
        public const string Entete = "solvedex-mac-validation-v1";
        /// <summary>
        /// Échecs à partir desquels le retour arrière est permis.
        /// </summary>
        public const int EchecsAvantLeRetour = 2;

        /// <summary>
        /// Marker file names are prefix plus shell id in the work folder, one per version, each
        /// with its own header.
        /// </summary>
        public const string PrefixeDuSucces = "succes-";
        public const string EnteteDuSucces = "solvedex-mac-succes-v1";

        public const string PrefixeDuRetourAbandonne = "retour-abandonne-";
        public const string EnteteDuRetourAbandonne = "solvedex-mac-retour-abandonne-v1";

        public string ShellId;
        /// <summary>Version remplacée.</summary>
        public string AncienShellId;
        public string Installation;
        /// <summary>
        /// Failure count stored in decimal; RetourArrierePermis compares it with
        /// EchecsAvantLeRetour.
        /// </summary>
        public int Echecs;
        /// <summary>
        /// EnCours and Retenu are written as "1" or "0"; when reading, only "1" counts as true.
        /// </summary>
        public bool EnCours;
        public bool Retenu;

        public static SolvedexValidationMac Lire(string travail)
        {
            return String.IsNullOrEmpty(travail)
                ? null
                : LireDepuis(Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation));
        }

        public static SolvedexValidationMac LireDepuis(string chemin)
        {
            // A null or empty path skips the read and gives null, just as an unreadable file does.
            Dictionary<string, string> etat = String.IsNullOrEmpty(chemin)
                ? null
                : SolvedexCoquilleMac.LireUnEtat(chemin, Entete);
            string shellId;
            string ancien;
            string installation;
            string echecs;
            int entiers;
            // All four keys are required. NumberStyles.None accepts only plain digits, so "-1", "
            // 2" or a value beyond Int32 makes the whole record null and not a zero count.
            if (etat == null
                || !etat.TryGetValue("shell_id", out shellId)
                || !etat.TryGetValue("ancien_shell_id", out ancien)
                || !etat.TryGetValue("installation", out installation)
                || !etat.TryGetValue("echecs", out echecs)
                || !Int32.TryParse(echecs, NumberStyles.None, CultureInfo.InvariantCulture, out entiers)
                || !SolvedexVersionDeCoquille.EstCanonique(shellId)
                || !SolvedexVersionDeCoquille.EstCanonique(ancien))
            {
                return null;
            }
            string tourne;
            string retenu;
            return new SolvedexValidationMac()
                       {
                           ShellId = shellId,
                           AncienShellId = ancien,
                           Installation = installation,
                           Echecs = entiers,
                           EnCours = etat.TryGetValue("en_cours", out tourne) && tourne == "1",
                           Retenu = etat.TryGetValue("retenu", out retenu) && retenu == "1",
                       };
        }

        /// <summary>
        /// Écriture atomique de la validation, par
        /// <see cref="SolvedexCoquilleMac.EcrireAtomiquement(string, byte[], Action{string})"/>.
        /// </summary>
        public bool Ecrire(string travail) { return Ecrire(travail, null); }
        /// <summary>
        /// Single atomic write without reread; EcrireDurablement below writes the same keys but
        /// retries and rereads.
        /// </summary>
        public bool Ecrire(string travail, Action<string> geste)
        {
            return SolvedexCoquilleMac.EcrireUnEtat(
                Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation), Entete, geste,
                "shell_id", ShellId,
                "ancien_shell_id", AncienShellId,
                "installation", Installation,
                "echecs", Echecs.ToString(CultureInfo.InvariantCulture),
                "en_cours", EnCours ? "1" : "0",
                "retenu", Retenu ? "1" : "0");
        }

        public static void Retirer(string travail)
        {
            if (!String.IsNullOrEmpty(travail))
            {
                // Supprimer swallows I/O and access errors, so a caller that needs to know whether
                // the file went away must check afterwards.
                SolvedexCoquilleMac.Supprimer(Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation));
            }
        }

        /// <summary>
        /// Une validation attend pour cette version et aucun succès n'est
        /// enregistré.
        /// </summary>
        public static bool EnAttente(string travail, string quiTourne)
        {
            SolvedexValidationMac validation = Lire(travail);
            // The record must name exactly the running version (ordinal comparison), and a success
            // marker for that version cancels the wait even if the validation file is still there.
            return validation != null
                   && String.Equals(validation.ShellId, quiTourne, StringComparison.Ordinal)
                   && !SuccesEnregistre(travail, quiTourne);
        }

        public static bool SuccesEnregistre(string travail, string shellId)
        {
            // CheminDuSucces gives null for a non-canonical id, and Present(null) is false, so
            // such an id never counts as succeeded.
            return SolvedexCoquilleMac.Present(CheminDuSucces(travail, shellId));
        }

        public static bool MarquerLeSucces(string travail, string quiTourne, string jalon)
        {
            return MarquerLeSucces(travail, quiTourne, jalon, null);
        }

        /// <summary>
        /// Écrit le marqueur de succès *d'abord*, retire la validation
        /// *ensuite*.
        /// </summary>
        public static bool MarquerLeSucces(
            string travail, string quiTourne, string jalon, Action<string> geste)
        {
            // A success is only recorded for the version the validation names; any other running
            // version gets false and nothing is written.
            SolvedexValidationMac validation = Lire(travail);
            if (validation == null || !String.Equals(validation.ShellId, quiTourne, StringComparison.Ordinal))
            {
                return false;
            }
            // The marker is written before the validation is removed: if the process stops in
            // between, SuccesEnregistre already makes EnAttente and RetourArrierePermis false for
            // this version.
            bool ok = SolvedexCoquilleMac.EcrireUnEtatDurable(
                CheminDuSucces(travail, quiTourne), EnteteDuSucces, geste,
                "installation", validation.Installation,
                "shell_id", quiTourne,
                "ancien_shell_id", validation.AncienShellId,
                "jalon", jalon);
            SolvedexValidationMac.Retirer(travail);
            // Retirer reports nothing, so the file is checked again to log whether the validation
            // is "retiree" or "restee".
            bool retire = !File.Exists(Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation));
            SolvedexCoquilleMac.Journaliser(
                travail,
                "validation=succes shell_id=" + quiTourne + " jalon=" + jalon
                + " marqueur=" + (ok ? "relu" : "impossible")
                + " validation=" + (retire ? "retiree" : "restee"));
            // The result reflects only the marker write; a validation file that stays behind does
            // not make the call fail.
            return ok;
        }

        public static string CheminDuSucces(string travail, string shellId)
        {
            // Returns null when the work folder is empty or the id is non-canonical, which keeps
            // marker names limited to the prefix plus a canonical id.
            return !String.IsNullOrEmpty(travail) && SolvedexVersionDeCoquille.EstCanonique(shellId)
                       ? Path.Combine(travail, PrefixeDuSucces + shellId)
                       : null;
        }

        public static string CheminDuRetourAbandonne(string travail, string shellId)
        {
            return !String.IsNullOrEmpty(travail) && SolvedexVersionDeCoquille.EstCanonique(shellId)
                       ? Path.Combine(travail, PrefixeDuRetourAbandonne + shellId)
                       : null;
        }

        public static bool RetourAbandonne(string travail, string shellId)
        {
            return SolvedexCoquilleMac.Present(CheminDuRetourAbandonne(travail, shellId));
        }

        /// <summary>
        /// Écrit durablement le marqueur d'abandon du retour pour la version
        /// de la validation.
        /// </summary>
        public static bool MarquerLAbandonDuRetour(string travail, SolvedexValidationMac validation, string motif)
        {
            // A null motif is stored as an empty string; this matches what the reread sees,
            // because EcrireUnEtat writes a null value as nothing.
            return validation != null
                ? SolvedexCoquilleMac.EcrireUnEtatDurable(
                    CheminDuRetourAbandonne(travail, validation.ShellId), EnteteDuRetourAbandonne,
                    "installation", validation.Installation, "shell_id", validation.ShellId,
                    "ancien_shell_id", validation.AncienShellId, "motif", motif ?? String.Empty)
                : false;
        }

        /// <summary>
        /// Retour arrière permis : validation présente, ni succès ni abandon
        /// enregistré, assez d'échecs constatés.
        /// </summary>
        public static bool RetourArrierePermis(string travail, SolvedexValidationMac validation)
        {
            // The file must still exist on disk, so a validation object kept in memory no longer
            // allows rollback once the file is gone. With EchecsAvantLeRetour at 2, one failure is
            // not enough and two are.
            return validation != null
                   && !String.IsNullOrEmpty(travail)
                   && File.Exists(Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation))
                   && !SuccesEnregistre(travail, validation.ShellId)
                   && !RetourAbandonne(travail, validation.ShellId)
                   && validation.Echecs >= EchecsAvantLeRetour;
        }

        /// <summary>
        /// Retrait des deux marqueurs d'une version.
        /// </summary>
        public static bool OublierLesMarqueurs(string travail, string shellId)
        {
            // Both paths must be formable; a non-canonical id returns false before anything is
            // deleted.
            string succes = CheminDuSucces(travail, shellId);
            string abandon = CheminDuRetourAbandonne(travail, shellId);
            if (succes == null || abandon == null)
            {
                return false;
            }
            SolvedexCoquilleMac.Supprimer(succes);
            SolvedexCoquilleMac.Supprimer(abandon);
            // A marker that was already absent counts as removed, so true means both are gone now,
            // whatever was there before.
            return !SolvedexCoquilleMac.Present(succes) && !SolvedexCoquilleMac.Present(abandon);
        }

        public static bool MarquerLaRetenue(string travail, string quiTourne)
        {
            SolvedexValidationMac validation = Lire(travail);
            // The hold can only be set on a validation in progress for this version that is not
            // yet held; asking twice returns false the second time.
            if (validation == null
                || !String.Equals(validation.ShellId, quiTourne, StringComparison.Ordinal)
                || !validation.EnCours
                || validation.Retenu)
            {
                return false;
            }
            validation.Retenu = true;
            // The hold is written with a single atomic write, whereas lifting it below uses the
            // durable write with reread.
            return validation.Ecrire(travail);
        }

        public static bool LeverLaRetenue(string travail, string quiTourne)
        {
            // Mirror of MarquerLaRetenue: the hold must currently be set on an in-progress
            // validation for this version.
            SolvedexValidationMac validation = Lire(travail);
            if (validation == null
                || !String.Equals(validation.ShellId, quiTourne, StringComparison.Ordinal)
                || !validation.EnCours
                || !validation.Retenu)
            {
                return false;
            }
            validation.Retenu = false;
            // The durable write rereads the file, so "levee" in the log means the file was read
            // back with retenu=0.
            bool levee = validation.EcrireDurablement(travail);
            SolvedexCoquilleMac.Journaliser(
                travail, "validation=barriere-franchie shell_id=" + quiTourne
                         + " retenue=" + (levee ? "levee" : "impossible-a-lever"));
            return levee;
        }

        public bool EcrireDurablement(string travail)
        {
            // Same keys as Ecrire, written through EcrireUnEtatDurable; this overload takes no
            // step hook.
            return SolvedexCoquilleMac.EcrireUnEtatDurable(
                Path.Combine(travail, SolvedexCoquilleMac.NomDeLaValidation), Entete,
                "shell_id", ShellId,
                "ancien_shell_id", AncienShellId,
                "installation", Installation,
                "echecs", Echecs.ToString(CultureInfo.InvariantCulture),
                "en_cours", EnCours ? "1" : "0",
                "retenu", Retenu ? "1" : "0");
        }
    }
}
