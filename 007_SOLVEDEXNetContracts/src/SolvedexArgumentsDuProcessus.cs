using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// Capture et filtre des arguments de lancement du processus, lus depuis
    /// <c>Environment.GetCommandLineArgs</c>. Ceux-ci relevent de l'environnement
    /// du processus, pas du jeu : ils ne doivent pas atteindre un client de
    /// livraison.
    ///
    /// Le filtrage est un objet a part entiere, testable sans consommer le vrai
    /// processus. La lecture y est isolee.
    ///
    /// Seuls argv0 et les drapeaux figurant dans <see cref="DrapeauxPermisAuTelephone"/>
    /// survivent sur cible de livraison.
    /// </summary>
    public static class SolvedexArgumentsDuProcessus
    {
        /// <summary>
        /// Const switch: while false, Lire and DecrireLaCoupe leave argv untouched; the overloads
        /// taking a bool let tests exercise the release path without flipping it.
        /// </summary>
        public const bool TelephoneDeLivraison = false;

        public const string Argv0Neutre = "CaldeVik";

        /// <summary>
        /// Drapeaux autorises a traverser le filtre sur cible de livraison.
        /// </summary>
        public static readonly IReadOnlyList<string> DrapeauxPermisAuTelephone = Array.AsReadOnly(new[]
        {
            "-solvedex-dtls-selftest",
        });

        public static string[] Lire()
        {
            // Every call reads the process afresh; nothing is cached between calls.
            return Filtrer(LireLeBrut(), TelephoneDeLivraison, DrapeauxPermisAuTelephone);
        }

        /// <summary>
        /// Ligne de trace sans valeur d'argument pour l'exploitant qualification.
        /// </summary>
        public static string DecrireLaCoupe()
        {
            return DecrireLaCoupe(LireLeBrut(), TelephoneDeLivraison, DrapeauxPermisAuTelephone);
        }

        /// <summary>
        /// Returns null when not filtering, so callers can skip logging. The line carries only
        /// counts and the argv0 outcome, never an argument value.
        /// </summary>
        public static string DecrireLaCoupe(string[] argv, bool telephoneDeLivraison, IReadOnlyList<string> drapeauxPermis)
        {
            if (!telephoneDeLivraison)
            {
                return null;
            }

            int ecartes;
            bool argv0Neutralise;
            // Runs the filter only for its counters; the filtered array is discarded.
            Filtrer(argv, true, drapeauxPermis, out ecartes, out argv0Neutralise);

            return string.Concat(
                "[SOLVEDEXNet] ARGUMENTS_DE_LANCEMENT_ECARTES",
                " contexte=", "telephone-de-livraison",
                " nombre=", ecartes.ToString(),
                " argv0=", argv0Neutralise ? "neutralise" : "garde");
        }

        public static string[] Filtrer(string[] argv, bool telephoneDeLivraison, IReadOnlyList<string> drapeauxPermis)
        {
            int ecartes;
            bool argv0Neutralise;
            return Filtrer(argv, telephoneDeLivraison, drapeauxPermis, out ecartes, out argv0Neutralise);
        }

        public static string[] Filtrer(
            string[] argv,
            bool telephoneDeLivraison,
            IReadOnlyList<string> drapeauxPermis,
            out int ecartes,
            out bool argv0Neutralise)
        {
            ecartes = 0;
            argv0Neutralise = false;

            if (!telephoneDeLivraison)
            {
                // Returns the same array instance, null included, so callers must not assume a
                // copy or a non-null result off release builds.
                return argv;
            }

            // S'il est absent ou visiblement un drapeau, argv0 est remplace par le
            // nom interne de l'executable du jeu.
            string premier = argv != null && argv.Length > 0 ? argv[0] : null;
            // A leading '-' means a flag sits in argv0's slot; keeping it would let it slip past
            // the allow-list, which only checks indexes from 1.
            if (string.IsNullOrEmpty(premier) || premier[0] == '-')
            {
                premier = Argv0Neutre;
                argv0Neutralise = true;
            }

            // On the release path the result always has argv0 first and is never empty, even when
            // argv is null.
            List<string> gardes = new List<string>(1) { premier };
            int nombre = argv == null ? 0 : argv.Length;
            for (int index = 1; index < nombre; index++)
            {
                string arg = argv[index];
                bool permis = false;
                // A null allow-list drops every argument after argv0.
                if (drapeauxPermis != null)
                {
                    for (int indexPermis = 0; indexPermis < drapeauxPermis.Count; indexPermis++)
                    {
                        // Exact ordinal match: "-SOLVEDEX-dtls-selftest" or "-solvedex-dtls-selftest=1" are
                        // dropped. Allowed duplicates are each kept.
                        if (string.Equals(arg, drapeauxPermis[indexPermis], StringComparison.Ordinal))
                        {
                            permis = true;
                            break;
                        }
                    }
                }
                if (permis)
                {
                    gardes.Add(arg);
                }
                else
                {
                    // Counts only dropped arguments after argv0; a neutralised argv0 is reported
                    // through its own flag. E.g. {"-x", "-solvedex-dtls-selftest", "-y"} gives
                    // {Argv0Neutre, "-solvedex-dtls-selftest"}, ecartes=1, argv0Neutralise=true.
                    ecartes++;
                }
            }
            return gardes.ToArray();
        }

        private static string[] LireLeBrut()
        {
            try
            {
                return Environment.GetCommandLineArgs();
            }
            catch (Exception)
            {
                // Any failure reading the command line yields an empty array; the release filter
                // then produces {Argv0Neutre}.
                return new string[0];
            }
        }
    }
}
