/*
 * Resolves mode geometry (teams, seats per team, players) from an installed provider, a backend
 * snapshot or built-in lists, and renders it as text such as 2v2v2. TryLire tries the provider
 * before a demo list. The lobby lookup falls back to CatalogueLocal instead, and the casual lookup
 * lets backend data override both. The only state is the static provider set by Installer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.UI2
{
    public static class UI2GeometrieDesModes
    {
        /// <summary>
        /// Format returns empty text for any mode with more teams than this.
        /// </summary>
        public static int JoueursComprisAuPlus => 6;

        public static IUI2GeometrieDesModesProvider Fournisseur { get; private set; }

        public static void Installer(IUI2GeometrieDesModesProvider fournisseur)
        {
            Fournisseur = fournisseur;
        }

        // Lecture gracieuse pour l'affichage : le fournisseur, puis le catalogue de
        // démonstration. L'appelant choisit quoi afficher en cas d'échec.
        public static bool TryLire(out IList<Mode> modes)
        {
            modes = null;
            // A provider answer counts only if it succeeds with a non-empty list; otherwise the
            // demo list is used, and false means that list is also null or empty.
            if (Fournisseur != null && Fournisseur.TryLireLaGeometrieDesModes(out modes) &&
                modes != null && modes.Count > 0)
            {
                return true;
            }
            modes = UI2Stubs.GeometrieDesModesDeDemonstration;
            return modes != null && modes.Count > 0;
        }

        public static bool TryLireLeMode(string cleDeMode, out Mode mode)
        {
            IList<Mode> modes;
            return Chercher(TryLire(out modes) ? modes : null, cleDeMode, out mode);
        }

        // Une file publique servie par le backend prime : sa géométrie est prise telle
        // quelle, sinon on retombe sur la géométrie lue localement.
        public static bool TryLireLeModeCasual(string cle, out Mode mode)
        {
            mode = default;
            if (UI2Stubs.BackendSnapshot?.Capabilities is UI2BackendCapabilities caps &&
                caps.casual_queue_modes_servis)
            {
                var modes = caps.casual_queue_modes;
                UI2BackendCasualQueueMode d = modes == null ? null : cle == "ffa" ? modes.ffa : cle == "duos" ? modes.duos : cle == "trios" ? modes.trios : null;
                // While the backend serves casual modes its answer is final: an unknown key or
                // non-positive players or team_size returns false with no local fallback.
                if (d == null || d.players <= 0 || d.team_size <= 0) return false;
                // A non-positive team_count makes equipes equal to players.
                mode = new Mode { cle = cle, joueurs = d.players, siegesParEquipe = d.team_size, equipes = d.team_count > 0 ? d.team_count : d.players };
                return true;
            }
            return TryLireLeMode(cle, out mode);
        }

        public static bool TryLireLeModeDuSalon(string cleDeMode, out Mode mode)
        {
            IList<Mode> modes;
            // Unlike TryLireLeMode, a provider list that lacks the key still falls back, and to
            // CatalogueLocal rather than the demo list.
            return (Fournisseur != null && Fournisseur.TryLireLaGeometrieDesModes(out modes) &&
                    modes != null && Chercher(modes, cleDeMode, out mode)) ||
                Chercher(CatalogueLocal, cleDeMode, out mode);
        }

        /// <summary>
        /// A new list is built on each access, so edits by one caller do not reach later reads.
        /// </summary>
        public static IList<Mode> CatalogueLocal => new List<Mode>
        {
            De("ffa", 6, 1), De("duos", 3, 2), De("trios", 2, 3)
        };

        /// <summary>
        /// joueurs is derived, so De("duos", 3, 2) gives 6 players.
        /// </summary>
        private static Mode De(string cle, int equipes, int siegesParEquipe) => new Mode
        {
            cle = cle, equipes = equipes, siegesParEquipe = siegesParEquipe,
            joueurs = equipes * siegesParEquipe
        };

        private static bool Chercher(IList<Mode> modes, string cleDeMode, out Mode mode)
        {
            mode = default;
            // The match is ordinal and case-sensitive, and the first entry with the key wins; a
            // null list or an empty key never matches.
            if (modes == null || string.IsNullOrEmpty(cleDeMode)) return false;
            for (var i = 0; i < modes.Count; i++)
            {
                if (!string.Equals(modes[i].cle, cleDeMode, System.StringComparison.Ordinal)) continue;
                mode = modes[i];
                return true;
            }
            return false;
        }

        public static bool TryLePlusGrandGroupe(out int siegesParEquipe)
        {
            siegesParEquipe = 0;
            IList<Mode> modes;
            if (!TryLire(out modes)) return false;
            // Keeps the largest seats-per-team value, so modes with 1, 2 and 3 seats give 3.
            for (var i = 0; i < modes.Count; i++) siegesParEquipe = System.Math.Max(siegesParEquipe, modes[i].siegesParEquipe);
            return siegesParEquipe > 0;
        }

        public static string Format(Mode mode)
        {
            if (mode.equipes <= 0 || mode.siegesParEquipe <= 0 ||
                mode.equipes > JoueursComprisAuPlus)
            {
                return string.Empty;
            }
            // Writes one seat count per team, joined by 'v' in invariant digits: 3 teams of 2 give
            // "2v2v2".
            var texte = new StringBuilder();
            for (var i = 0; i < mode.equipes; i++)
            {
                if (i > 0) texte.Append('v');
                texte.Append(mode.siegesParEquipe.ToString(CultureInfo.InvariantCulture));
            }
            return texte.ToString();
        }

        public static void ResetForTests()
        {
            Fournisseur = null;
        }

        public struct Mode
        {
            public string cle;
            public int equipes;
            public int siegesParEquipe;
            public int joueurs;
        }
    }
}
