using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2ModesScreen
    {
        /// <summary>Clés des modes de l'écran.</summary>
        public static readonly string[] Modes = { "ffa", "duos", "trios", "custom" };

        public const string CapaciteDuos = "casual_queue_duos";
        public const string CapaciteTrios = "casual_queue_trios";
        public const string CapaciteClasseeFfa = "ranked_queue_ffa";
        public const string CapaciteClasseeDuos = "ranked_queue_duos";
        public const string CapaciteClasseeTrios = "ranked_queue_trios";

        /// <summary>
        /// Capacité d'une clé de file inconnue; elle n'est pas servie, donc la file est refusée.
        /// </summary>
        public const string CapaciteDUneFileInconnue = "queue_mode_unknown";

        /// <summary>ui2_mode_ffa_nom, ui2_mode_duos_nom, ui2_mode_trios_nom ou ui2_mode_custom_nom.</summary>
        public static string TermeDuMode(string cleDeMode)
        {
            // An empty key resolves to the ffa term.
            return "ui2_mode_" + (string.IsNullOrEmpty(cleDeMode) ? "ffa" : cleDeMode) + "_nom";
        }

        /// <summary>
        /// Terme de la file. La clé ffa (ou une clé vide) a son propre nom de file solo.
        /// </summary>
        public static string TermeDeLaFile(string cleDeMode)
        {
            return string.IsNullOrEmpty(cleDeMode) || "ffa".Equals(cleDeMode, StringComparison.Ordinal)
                ? "ui2_file_solo_nom" : TermeDuMode(cleDeMode);
        }

        /// <summary>
        /// Vrai pour toute clé autre que custom.
        /// </summary>
        public static bool EstClasse(string cleDeMode)
        {
            // Any key other than "custom" counts here, including null and unknown keys.
            return cleDeMode != "custom";
        }

        /// <summary>Écran que le choix d'une géométrie ouvre; vide hors custom.</summary>
        public static string EcranDeLaFile(string cleDeMode)
        {
            return "custom".Equals(cleDeMode, StringComparison.Ordinal)
                ? "UI2JoinScreen" : string.Empty;
        }

        /// <summary>
        /// Les clés ffa/duos/trios (et une clé vide) sont des files casual.
        /// </summary>
        public static bool EstFileCasual(string cleDeMode)
        {
            return string.IsNullOrEmpty(cleDeMode)
                || string.Equals(cleDeMode, "ffa", StringComparison.Ordinal)
                || string.Equals(cleDeMode, "duos", StringComparison.Ordinal)
                || string.Equals(cleDeMode, "trios", StringComparison.Ordinal);
        }

        /// <summary>
        /// Taille d'équipe nominale de la clé: 3 pour trios, 2 pour duos, sinon 1.
        /// </summary>
        public static int TailleDEquipe(string mode)
        {
            // A null or unknown key counts as a solo team of 1.
            return mode == "trios" ? 3
                : (mode == "duos" ? 2 : 1);
        }

        /// <summary>Phrase de la règle de victoire du mode: custom, solo ou par équipes.</summary>
        public static string PhraseDeVictoire(string cleDeMode, string langue)
        {
            string mode = UI2Strings.Resolve(TermeDeLaFile(cleDeMode), langue, "SOLO");
            if (string.Equals(cleDeMode, "custom", StringComparison.Ordinal))
            {
                return UI2Strings.Format("ui2_regle_perso", langue,
                    "{0}: the host sets the rules.", mode);
            }
            if (TailleDEquipe(cleDeMode) <= 1)
            {
                return UI2Strings.Format("ui2_regle_solo", langue,
                    "{0}: 1 elimination = 1 point, first to the target score wins.", mode);
            }
            return UI2Strings.Format("ui2_regle_equipes", langue,
                "{0}: last team standing scores, first to the target score wins.", mode);
        }

        /// <summary>
        /// Capacité backend de la file casual d'une clé locale; custom ouvre un salon, une clé
        /// inconnue reçoit la capacité inconnue et reste refusée avant tout envoi réseau.
        /// </summary>
        public static string CapaciteDeLaFile(string cleDeMode)
        {
            if (cleDeMode == "duos")
            {
                return CapaciteDuos;
            }
            if (cleDeMode == "trios")
            {
                return CapaciteTrios;
            }
            if (!EstClasse(cleDeMode))
            {
                return "custom_lobby";
            }
            // Anything that is neither duos, trios nor custom falls back to casual_queue when it
            // is ffa or empty; any other key gets the unknown capability.
            return EstFileCasual(cleDeMode) ? "casual_queue" : CapaciteDUneFileInconnue;
        }

        /// <summary>Classé porte sa capacité par géométrie; casual retombe sur la carte locale.</summary>
        public static string CapaciteDeLaFile(UI2Matchmaking.TypeDeFile type, string cleDeMode)
        {
            if (type != UI2Matchmaking.TypeDeFile.Classee)
            {
                return CapaciteDeLaFile(cleDeMode);
            }
            if (string.IsNullOrEmpty(cleDeMode) || cleDeMode == "ffa")
            {
                return CapaciteClasseeFfa;
            }
            if (cleDeMode == "duos")
            {
                return CapaciteClasseeDuos;
            }
            if (cleDeMode == "trios")
            {
                return CapaciteClasseeTrios;
            }
            return CapaciteDUneFileInconnue;
        }

        /// <summary>
        /// Libellé de la file; une clé ni custom ni casual porte le préfixe classé.
        /// </summary>
        public static string LibelleDeLaFile(string cleDeMode, string repli)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string terme = UI2Strings.Resolve(TermeDeLaFile(cleDeMode), langue, repli);
            // A ranked prefix is only added for unknown keys that are not custom.
            return !EstClasse(cleDeMode) || EstFileCasual(cleDeMode)
                ? terme
                : UI2Strings.Resolve("ui2_mode_categorie", langue, "RANKED")
                    + " — " + terme;
        }

        /// <summary>Libellé avec préfixe classé pour une file classée.</summary>
        public static string LibelleDeLaFile(UI2Matchmaking.TypeDeFile type, string cleDeMode, string repli)
        {
            if (type != UI2Matchmaking.TypeDeFile.Classee)
            {
                return LibelleDeLaFile(cleDeMode, repli);
            }
            string langue = UI2Strings.CurrentLanguageCode();
            return UI2Strings.Resolve("ui2_mode_categorie", langue, "RANKED") + " — "
                + UI2Strings.Resolve(TermeDeLaFile(cleDeMode), langue, repli);
        }
    }
}
