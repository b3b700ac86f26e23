using System;
using System.IO;
using SOLVEDEX.Net.Contracts;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>Racine d'écriture SOLVEDEX choisie au démarrage.</summary>
    /// <remarks>
    /// Trois sources, par ordre de priorité : l'argument `-solvedex-data-dir`, la variable
    /// d'environnement `SOLVEDEX_DATA_DIR`, puis la racine historique du moteur, ou celle de
    /// l'éditeur quand un lecteur d'éditeur est fourni.
    ///
    /// Les arguments viennent de <see cref="SolvedexArgumentsDuProcessus"/> ; si leur lecture lève,
    /// on poursuit sans argument.
    ///
    /// La résolution a lieu en tout premier, par <see cref="RuntimeInitializeOnLoadMethodAttribute"/>
    /// à l'enregistrement des sous-systèmes, avant tout lecteur. Un consommateur qui mémoïse
    /// la racine dans un champ statique à son premier accès figerait sinon une autre racine.
    ///
    /// Racine refusée — argument répété ou sans valeur, fichier, volume nu, chemin relatif ou
    /// remontant, racine non inscriptible — le processus se ferme hors de l'éditeur :
    /// « soit la bonne racine, soit aucune », sans repli.
    /// </remarks>
    public static class SolvedexRacineDeDonnees
    {
        public const string Argument = "-solvedex-data-dir";
        public const string Variable = "SOLVEDEX_DATA_DIR";
        public const string Tag = "SOLVEDEX_DATA_DIR";
        /// <summary>Code de sortie d'un refus : EX_CONFIG de sysexits.h.</summary>
        public const int CodeDeSortieFatal = 78;

        public const string SourceDefaut = "defaut";
        public const string SourceArgument = "argument";
        public const string SourceEnvironnement = "environnement";

        public const string MotifArgumentRepete = "argument-repete";
        public const string MotifArgumentSansValeur = "argument-sans-valeur";
        public const string MotifCheminVide = "chemin-vide";
        public const string MotifCheminRelatif = "chemin-relatif";
        public const string MotifCheminRemonte = "chemin-remonte";
        public const string MotifVolumeNu = "chemin-volume-nu";
        public const string MotifRacineParDefaut = "chemin-est-la-racine-par-defaut";
        public const string MotifFichier = "chemin-est-un-fichier";
        public const string MotifNonInscriptible = "chemin-non-inscriptible";

        private static readonly object Verrou = new object();
        private static Resolution s_etat;

        /// <summary>
        /// Runs at SubsystemRegistration, so the root is settled before anything else reads Etat.
        /// In the editor a refusal is only logged and the process stays up, but Racine then throws
        /// on every access.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResoudreAvantToutLecteur()
        {
            if (Etat.Fatale && !Application.isEditor)
            {
                Application.Quit(CodeDeSortieFatal);
            }
        }

        public static Resolution Etat
        {
            get
            {
                // The first caller resolves once under the lock. Every later caller, on any
                // thread, gets the same cached Resolution. This includes a fatal one, so a refusal
                // is never retried within the process.
                lock (Verrou)
                {
                    if (s_etat != null)
                    {
                        return s_etat;
                    }
                    // Decide first, then prepare. Preparer creates and probes a directory only for
                    // a redirected root, so the default path does no disk work here.
                    Resolution resolution = Preparer(Decider(
                        LireLesArguments(),
                        new Func<string>(LireLaVariable),
                        new Func<string>(LireLaRacineDuMoteur),
                        RacineDEditeurDuProcessus()));
                    // Cached before logging, so exactly one of the three lines below is written
                    // per process.
                    s_etat = resolution;
                    if (resolution.Fatale)
                    {
                        Debug.LogError("[SOLVEDEXOnline] " + Tag + "_FATAL"
                            + " source=" + resolution.Source + " motif=" + resolution.Motif
                            + " consequence=aucune-lecture-ni-ecriture-hors-de-la-racine-demandee"
                            + "-quitte-code-" + CodeDeSortieFatal);
                    }
                    else if (resolution.Redirigee)
                    {
                        Debug.Log("[SOLVEDEXOnline] " + Tag + "_ACTIVE source=" + resolution.Source
                            + " racine=" + resolution.Racine
                            + (resolution.Diagnostic != null ? " diagnostic=" + resolution.Diagnostic : string.Empty));
                    }
                    else if (resolution.Diagnostic != null)
                    {
                        Debug.LogWarning("[SOLVEDEXOnline] " + Tag + "_ENV_ILLISIBLE"
                            + " diagnostic=" + resolution.Diagnostic + " consequence=racine-historique");
                    }
                    return resolution;
                }
            }
        }

        public static string Racine
        {
            get
            {
                Resolution resolution = Etat;
                if (resolution.Fatale)
                {
                    throw new InvalidOperationException(Tag + "_FATAL motif=" + resolution.Motif
                        + " : la racine demandee est inutilisable, aucune donnee ne se lit ni ne s'ecrit ailleurs.");
                }
                // When not redirected, Resolution.Racine is null, so the engine's
                // persistentDataPath is returned instead.
                return resolution.Redirigee ? resolution.Racine : Application.persistentDataPath;
            }
        }

        public static bool Redirigee => Etat.Redirigee;

        /// <summary>Décide de la racine. Fonction pure : les lecteurs sont injectés pour les tests.</summary>
        public static Resolution Decider(string[] arguments, Func<string> lireLaVariable, Func<string> racineParDefaut)
        {
            return Decider(arguments, lireLaVariable, racineParDefaut, null);
        }

        /// <summary>
        /// Décide de la racine avec, en option, la racine que l'éditeur annonce pour l'identité
        /// sans configuration. L'argument prime, puis la variable ; un argument présent mais sans
        /// valeur utilisable garde un refus franc, il ne cède jamais la main à l'éditeur.
        /// </summary>
        public static Resolution Decider(string[] arguments, Func<string> lireLaVariable, Func<string> racineParDefaut, Func<string> racineDEditeur)
        {
            // Every occurrence is counted, even one without a value. So "-solvedex-data-dir -x
            // -solvedex-data-dir /d" is refused as repeated rather than accepted.
            int occurrences = 0;
            string valeurArgument = null;
            bool argumentSansValeur = false;
            if (arguments != null)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    if (!string.Equals(arguments[i], Argument, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    occurrences++;
                    // The following token is the value. A token starting with '-' is taken as
                    // another option, so a root cannot begin with '-'. For example,
                    // ["-solvedex-data-dir", "-batchmode"] gives argument-sans-valeur.
                    string candidat = i + 1 < arguments.Length ? arguments[i + 1] : null;
                    if (string.IsNullOrEmpty(candidat) || candidat.StartsWith("-", StringComparison.Ordinal))
                    {
                        argumentSansValeur = true;
                    }
                    else
                    {
                        valeurArgument = candidat;
                    }
                }
            }

            // Repetition is checked before missing values, so two occurrences always give
            // argument-repete, whatever their values.
            if (occurrences > 1)
            {
                return Refus(SourceArgument, MotifArgumentRepete);
            }

            // Once the argument is present, the variable is never read, even when the argument is
            // refused.
            if (occurrences == 1)
            {
                if (argumentSansValeur)
                {
                    return Refus(SourceArgument, MotifArgumentSansValeur);
                }
                return Valider(valeurArgument, SourceArgument, racineParDefaut);
            }

            string valeurVariable;
            try
            {
                valeurVariable = lireLaVariable != null ? lireLaVariable() : null;
            }
            catch (Exception exception)
            {
                // A throwing reader falls back as if the variable were unset, but records the
                // exception type in Diagnostic. Etat logs it as a warning when the fallback is the
                // default root.
                Resolution repli = racineDEditeur == null ? new Resolution { Source = SourceDefaut } : DefautDEditeur(racineDEditeur, racineParDefaut);
                repli.Diagnostic = "lecture-" + exception.GetType().Name;
                return repli;
            }
            // Only null counts as unset. An empty string goes on to Valider and is refused as
            // chemin-vide.
            if (valeurVariable == null)
            {
                return racineDEditeur == null ? new Resolution { Source = SourceDefaut } : DefautDEditeur(racineDEditeur, racineParDefaut);
            }
            return Valider(valeurVariable, SourceEnvironnement, racineParDefaut);
        }

        /// <summary>
        /// Racine que l'identité sans configuration annonce pour le processus. Un chemin vide ou
        /// illisible ferme, il ne cède pas la main : on ne retombe jamais sur le dossier du jeu
        /// depuis l'éditeur.
        /// </summary>
        private static Resolution DefautDEditeur(Func<string> racineDEditeur, Func<string> racineParDefaut)
        {
            string racine;
            try
            {
                // A throwing reader and an empty result give the same refusal, so the editor path
                // never falls back to the default root.
                racine = racineDEditeur();
            }
            catch (Exception)
            {
                return Refus(SourceEditeur, MotifRacineDEditeurIllisible);
            }
            return string.IsNullOrEmpty(racine) ? Refus(SourceEditeur, MotifRacineDEditeurIllisible) : Valider(racine, SourceEditeur, racineParDefaut);
        }

        public const string SourceEditeur = "editeur";

        public const string DossierDEditeur = "SolvedexDonnees";

        /// <summary>Motif du refus quand la racine de l'éditeur est vide ou illisible.</summary>
        public const string MotifRacineDEditeurIllisible = "racine-editeur-illisible";

        /// <summary>
        /// Crée la racine retenue. Un échec ferme le processus : une racine demandée mais
        /// inutilisable ne se rabat jamais sur la racine historique, ce qui briserait la
        /// propriété « soit la bonne racine, soit aucune ». La racine n'est donc jamais un
        /// fichier et elle est inscriptible avant qu'un seul lecteur la lise.
        /// </summary>
        public static Resolution Preparer(Resolution demande)
        {
            // Null, default and refused resolutions pass through untouched. Only an accepted,
            // redirected root is created and probed.
            if (demande == null || !demande.Redirigee)
            {
                return demande;
            }
            try
            {
                // Checked before CreateDirectory, so an existing file gets its own motive instead
                // of preparation-IOException.
                if (File.Exists(demande.Racine))
                {
                    return Refus(demande.Source, MotifFichier);
                }
                Directory.CreateDirectory(demande.Racine);
                // CreateDirectory also succeeds on an existing directory that cannot be written,
                // so writability is tested with a real file.
                return Inscriptible(demande.Racine) ? demande : Refus(demande.Source, MotifNonInscriptible);
            }
            catch (Exception exception)
            {
                // Any other failure becomes a refusal whose motive carries the exception type,
                // e.g. preparation-UnauthorizedAccessException.
                return Refus(demande.Source, "preparation-" + exception.GetType().Name);
            }
        }

        private static Resolution Valider(string demande, string source, Func<string> racineParDefaut)
        {
            // Surrounding whitespace is refused, not trimmed, so " /data" never resolves to
            // "/data".
            if (string.IsNullOrWhiteSpace(demande) || !string.Equals(demande, demande.Trim(), StringComparison.Ordinal))
            {
                return Refus(source, MotifCheminVide);
            }

            string absolu;
            try
            {
                // La lettre de lecteur relative (`C:secret`) et les formes sans ancrage sont
                // refusées : Path.GetFullPath ne décide jamais en silence.
                if (!Path.IsPathRooted(demande))
                {
                    return Refus(source, MotifCheminRelatif);
                }
                // On Windows, IsPathRooted accepts "\data" (root "\", length 1) and "C:data" (root
                // "C:", length 2). Both depend on the current drive or directory, so both are
                // refused as relative.
                string racinePuissance = Path.GetPathRoot(demande);
                if (string.IsNullOrEmpty(racinePuissance)
                    || (Path.DirectorySeparatorChar == '\\' && (racinePuissance.Length == 1 || (racinePuissance.Length == 2 && racinePuissance[1] == ':'))))
                {
                    return Refus(source, MotifCheminRelatif);
                }
                // Splits on both separators on every platform, so "a\..\b" is refused even where
                // '\' is an ordinary character. Any ".." component is refused, even one that
                // GetFullPath would fold back inside the root.
                foreach (string composante in demande.Split('/', '\\'))
                {
                    if (string.Equals(composante, "..", StringComparison.Ordinal))
                    {
                        return Refus(source, MotifCheminRemonte);
                    }
                }
                // Compared with its own volume root after normalisation. "C:\" becomes "C:" on
                // both sides, and "/" becomes "" on both sides, so both give chemin-volume-nu.
                absolu = Path.GetFullPath(demande);
                // Un volume nu n'est pas une racine de données ; on le refuse.
                if (string.Equals(Normaliser(absolu), Normaliser(Path.GetPathRoot(absolu)), Comparaison))
                {
                    return Refus(source, MotifVolumeNu);
                }
            }
            catch (Exception exception)
            {
                return Refus(source, "chemin-illisible-" + exception.GetType().Name);
            }

            // Une demande qui désigne la racine historique elle-même est refusée.
            string racineHistorique = null;
            try
            {
                // A throwing or empty default-root reader only skips the comparison below; the
                // request is still accepted.
                racineHistorique = racineParDefaut != null ? racineParDefaut() : null;
            }
            catch (Exception)
            {
                // Racine historique illisible : aucune comparaison possible.
            }
            if (!string.IsNullOrEmpty(racineHistorique))
            {
                string historique = null;
                try
                {
                    historique = Path.GetFullPath(racineHistorique);
                }
                catch (Exception)
                {
                    // Racine historique irrésolue : l'égalité ne se décide pas.
                }
                // Case is ignored on Windows and trailing separators are ignored everywhere, so
                // "C:\Data\" matches "c:\data".
                if (historique != null && string.Equals(Normaliser(absolu), Normaliser(historique), Comparaison))
                {
                    return Refus(source, MotifRacineParDefaut);
                }
            }

            // Racine holds the absolute form from GetFullPath, not the text as given.
            return new Resolution { Racine = absolu, Source = source };
        }

        private static Resolution Refus(string source, string motif)
        {
            return new Resolution { Source = source, Motif = motif };
        }

        /// <summary>
        /// Case-insensitive only where '\' is the directory separator; elsewhere paths compare
        /// exactly.
        /// </summary>
        private static StringComparison Comparaison => Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        private static string Normaliser(string chemin)
        {
            // Turns '\' into '/' and trims trailing '/', so "C:\" and "C:/" both give "C:". Null
            // gives an empty string.
            return (chemin ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        }

        private static bool Inscriptible(string racine)
        {
            // A random name opened with CreateNew, so the probe never opens or overwrites an
            // existing file.
            string sonde = Path.Combine(racine, ".solvedex-data-dir-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool ecriture = true;
            try
            {
                using (FileStream flux = new FileStream(sonde, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    flux.WriteByte(0);
                    flux.Flush();
                }
            }
            catch (Exception)
            {
                ecriture = false;
            }
            finally
            {
                try
                {
                    if (File.Exists(sonde))
                    {
                        File.Delete(sonde);
                    }
                }
                catch (Exception)
                {
                    // A probe that was created but cannot be deleted also counts as not writable.
                    ecriture = false;
                }
            }
            return ecriture;
        }

        // --- Lecteurs du processus ---

        private static string[] LireLesArguments()
        {
            try
            {
                return SolvedexArgumentsDuProcessus.Lire();
            }
            catch (Exception)
            {
                // Aucun lecteur exploitable : on poursuit sans argument.
                return Array.Empty<string>();
            }
        }

        private static string LireLaVariable()
        {
            return Environment.GetEnvironmentVariable(Variable);
        }

        private static string LireLaRacineDuMoteur()
        {
            return Application.persistentDataPath;
        }

        private static Func<string> RacineDEditeurDuProcessus()
        {
            // Returning null makes Decider use SourceDefaut, not an editor root, when neither the
            // argument nor the variable is set.
            return null;
        }

        /// <summary>Résultat de la décision.</summary>
        public sealed class Resolution
        {
            /// <summary>
            /// Set only for an accepted, redirected root; null for the default and for refusals.
            /// </summary>
            public string Racine;
            public string Source;
            public string Motif;
            public string Diagnostic;

            /// <summary>Vrai si la racine est refusée, ce qui ferme le processus.</summary>
            public bool Fatale => Motif != null;

            /// <summary>
            /// Any accepted non-default source counts as redirected, including SourceEditeur.
            /// </summary>
            public bool Redirigee => Motif == null && !string.Equals(Source, SourceDefaut, StringComparison.Ordinal);
        }
    }
}
