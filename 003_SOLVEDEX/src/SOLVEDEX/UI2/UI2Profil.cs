using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Contrat du joueur cote profil : le pseudo, les statistiques de parties par mode, l'historique brut et les
    // insignes decoratifs. Sans fournisseur, des donnees de demonstration ne paraissent que si UI2Stubs.DonneesPeuplees.
    public static class UI2Profil
    {
        // Les capacites rattachees au profil.
        public const string CapabiliteStatistiques = "profile_stats";
        public const string CapabiliteHistorique = "match_history";
        public const string CapabiliteRenommage = "display_name_change";
        public const string CapabiliteClassementParMode = "leaderboard_per_mode";

        // Les valeurs de wire des blocs de statistiques et des lignes d'historique.
        public const string ClefBlocFfa = "free_for_all";
        public const string ClefBlocSquads = "squads";
        public const string ClefMatches = "matches";
        public const string ClefTop1 = "top_1";
        public const string ClefPodiums = "podiums";
        public const string ClefWinRate = "win_rate";
        public const string ClefTeamWins = "team_wins";
        public const string ClefHistoryId = "history_id";
        public const string ClefMatchId = "match_id";
        public const string ClefMode = "mode";
        public const string ClefMapName = "map_name";
        public const string ClefPlacement = "placement";
        public const string ClefResult = "result";
        public const string ClefOccurredAt = "occurred_at";
        public const string ClefDisplayName = "display_name";

        // Le pseudo de demonstration quand aucun fournisseur n'en donne un.
        public const string PseudoParDefaut = "BORO";

        // Les bornes de longueur du pseudo, espaces de tete et de queue retires.
        public const int LongueurMiniDuPseudo = 3;
        public const int LongueurMaxiDuPseudo = 64;

        // Les ponctuations acceptees en plus des lettres et chiffres : espace, bas de casse, tiret, point, apostrophe.
        public const string CaracteresAutorisesHorsAlphanumeriques = " _-.'";

        // Les raisons de refus du formulaire, en jetons stables, et les etiquettes des traces.
        public const string RaisonPseudoTropCourt = "display_name_too_short";
        public const string RaisonPseudoTropLong = "display_name_too_long";
        public const string RaisonPseudoCaracteres = "display_name_invalid_characters";
        public const string RaisonPseudoPris = "display_name_taken";
        public const string RenommageTag = "UI2_PROFIL_RENOMME";
        public const string RenommageRefuseTag = "UI2_PROFIL_RENOMME_REFUSE";
        public const string RenommageServeurTag = "UI2_PROFIL_RENOMME_SERVEUR";

        // Les raisons d'un geste de renommage qui n'a pas abouti.
        public const string RaisonPseudoEnCours = "pseudo_geste_en_cours";
        public const string RaisonPseudoHorsLigne = "pseudo_hors_ligne";
        public const string RaisonPseudoSession = "pseudo_session_expiree";
        public const string RaisonPseudoRefusInconnu = "pseudo_refus_inconnu";

        // Le refus d'une clef de geste invalide ou en conflit, et la forme de cette clef (prefixe, longueur maxi).
        public const string RaisonPseudoConflitDeGeste = "pseudo_conflit_de_geste";
        public const string PrefixeDeClefDePseudo = "solvedex-ui2-name";
        public const int PlafondDeClefDePseudo = 128;

        // Le pseudo ecrit localement en mode demonstration.
        private static string pseudo;

        public const string RaisonCosmetiqueDeProfil = "content_missing";

        public static IUI2ProfilProvider Fournisseur { get; private set; }

        // L'issue structuree d'une demande de renommage : reussie ou refusee, la raison du refus, le pseudo retenu,
        // si le serveur a rejoue un geste deja fait et si un nouvel essai a du sens.
        public struct VerdictDeRenommage
        {
            public bool reussi;
            public string raison;
            public string pseudo;
            public bool rejoue;
            public bool retentable;

            public static VerdictDeRenommage Succes(string pseudo, bool rejoue)
            {
                return new VerdictDeRenommage
                {
                    reussi = true, raison = string.Empty, pseudo = pseudo ?? string.Empty, rejoue = rejoue
                };
            }

            public static VerdictDeRenommage Refus(string raison, bool retentable)
            {
                return new VerdictDeRenommage
                {
                    reussi = false, raison = raison ?? string.Empty, pseudo = string.Empty, retentable = retentable
                };
            }
        }

        public static void Installer(IUI2ProfilProvider fournisseur) => Fournisseur = fournisseur;

        // La valeur de wire d'un mode : tout autre mode que Squads retombe sur free_for_all.
        public static string ValeurDeWire(ModeDePartie mode) =>
            mode == ModeDePartie.Squads ? ClefBlocSquads : ClefBlocFfa;

        // La valeur de wire d'un resultat : tout autre resultat retombe sur placement.
        public static string ValeurDeWire(ResultatDePartie resultat)
        {
            switch (resultat)
            {
                case ResultatDePartie.Top1: return ClefTop1;
                case ResultatDePartie.SquadWin: return "squad_win";
                default: return ClefPlacement;
            }
        }

        // La raison de presentation d'un refus de renommage serveur : les quatre refus de forme passent tels quels,
        // les refus de clef de geste deviennent un conflit de geste, tout autre refus est trace et devient inconnu.
        public static string RaisonDuRefusDePseudo(long statut, string reasonCode, string detail)
        {
            // The code is trimmed and compared ordinally and case-sensitively, so any other
            // spelling falls into the unknown branch.
            string reason = (reasonCode ?? string.Empty).Trim();
            switch (reason)
            {
                case RaisonPseudoTropCourt: return RaisonPseudoTropCourt;
                case RaisonPseudoTropLong: return RaisonPseudoTropLong;
                case RaisonPseudoCaracteres: return RaisonPseudoCaracteres;
                case RaisonPseudoPris: return RaisonPseudoPris;
                // Both idempotency-key refusals map to a single presentation reason.
                case "invalid_idempotency_key":
                case "idempotency_conflict":
                    return RaisonPseudoConflitDeGeste;
                default:
                    UnityEngine.Debug.LogWarning("[BBBUI2] " + RenommageServeurTag + " statut=" + statut + " reason_code=" +
                        (reason.Length > 0 ? reason : "(aucun)") + " detail=" +
                        (string.IsNullOrEmpty(detail) ? "(aucun)" : detail.Trim()) +
                        " consequence=refus-non-compris");
                    return RaisonPseudoRefusInconnu;
            }
        }

        // La clef du geste de renommage, deterministe pour le meme (ancien pseudo, saisie) : un reessai du meme geste
        // retrouve la meme clef. UI2BackendClient.ClefTransportable la met en forme sous le plafond de longueur.
        public static string ClefDuGesteDeRenommage(string nom)
        {
            string nouveau = (nom ?? string.Empty).Trim();
            string ancien = (Pseudo ?? string.Empty).Trim();
            // Empty names become "vide" so the separators stay unambiguous. Because the old name
            // is included, the same input after a successful rename produces a new key.
            string brute = "solvedex-ui2-name-" + (ancien.Length == 0 ? "vide" : ancien) + "-" + (nouveau.Length == 0 ? "vide" : nouveau);
            return UI2BackendClient.ClefTransportable(PrefixeDeClefDePseudo, brute, PlafondDeClefDePseudo);
        }

        // Demande du renommage : un pseudo invalide est refuse sur place ; hors ligne, le renommage local de demonstration
        // s'applique ; en ligne, la demande part par UI2BackendClient.ChangerLePseudo, qui rend le verdict a fini.
        public static void DemanderLeRenommage(string nom, string geste, Action<VerdictDeRenommage> fini)
        {
            // Local validation runs first in both modes, and its refusals are never retryable.
            string refus = JugerLeRenommage(nom);
            if (!string.IsNullOrEmpty(refus))
            {
                UnityEngine.Debug.Log("[BBBUI2] " + RenommageRefuseTag + " raison=" + refus + " consequence=pseudo-inchange");
                RendreLeRenommage(fini, VerdictDeRenommage.Refus(refus, false));
                return;
            }

            // In demo mode the rename is written locally; the gesture string serves as the nonce.
            if (!UI2Stubs.BackendEnLigne)
            {
                // Demonstration : pas de compte autoritaire a renommer, l'ecriture locale demeure.
                bool fait = Renommer(nom, geste);
                // The local path gives no detailed reason, so any local failure, including a
                // reused nonce or an unchanged name, is reported as unknown.
                RendreLeRenommage(fini, fait ? VerdictDeRenommage.Succes((nom ?? string.Empty).Trim(), false) : VerdictDeRenommage.Refus(RaisonPseudoRefusInconnu, false));
                return;
            }

            var client = UI2BackendClient.Courant;
            // A missing client is treated as being offline and is reported as retryable.
            if (client == null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + RenommageServeurTag + " raison=aucun-client consequence=aucun-renommage");
                RendreLeRenommage(fini, VerdictDeRenommage.Refus(RaisonPseudoHorsLigne, true));
                return;
            }

            // The raw input is sent as is; from here on, the client alone is responsible for
            // calling fini.
            client.ChangerLePseudo(nom, ClefDuGesteDeRenommage(nom), fini);
        }

        // Les nonces de renommage local deja joues dans le processus.
        static readonly HashSet<string> nonces =
            new HashSet<string>(StringComparer.Ordinal);

        private static void RendreLeRenommage(Action<VerdictDeRenommage> fini, VerdictDeRenommage verdict)
        {
            // The callback may be null; the verdict is then simply dropped.
            if (fini != null) fini(verdict);
        }

        // Le pseudo du fournisseur s'il en donne un ; sinon, en demonstration, le pseudo local ou celui par defaut.
        public static string Pseudo
        {
            get
            {
                // A provider name counts only when it is not blank. Otherwise the code falls back
                // to demo data, and without demo data the result is empty.
                if (Fournisseur != null && Fournisseur.TryLirePseudo(out string lu) && !string.IsNullOrWhiteSpace(lu))
                    return lu.Trim();
                if (!UI2Stubs.DonneesPeuplees)
                    return string.Empty;
                return !string.IsNullOrEmpty(pseudo) ? pseudo : PseudoParDefaut;
            }
        }

        // Declenche apres un renommage local reussi.
        public static event Action Change;

        // Les regles du renommage : capacite disponible, longueur apres rognage, caracteres acceptes. Rend la raison du
        // refus, ou une chaine vide si le pseudo est acceptable.
        public static string JugerLeRenommage(string nom)
        {
            // A disabled capability takes precedence over the shape rules, and its own reason code
            // is returned.
            if (!UI2Capabilities.IsAvailable(CapabiliteRenommage))
                return UI2Capabilities.ResolveReasonCode(CapabiliteRenommage);
            string nouveau = (nom ?? string.Empty).Trim();
            // Length is counted in UTF-16 code units after trimming, so a character outside the
            // BMP counts as two.
            if (nouveau.Length < LongueurMiniDuPseudo)
                return RaisonPseudoTropCourt;
            if (nouveau.Length > LongueurMaxiDuPseudo)
                return RaisonPseudoTropLong;

            for (int i = 0; i < nouveau.Length; i++)
                if (!CaractereAcceptePourLePseudo(nouveau[i])) return RaisonPseudoCaracteres;
            return string.Empty;
        }

        // Accepte les ponctuations nommees, les lettres et chiffres, et les nombres lettres ou autres.
        public static bool CaractereAcceptePourLePseudo(char c)
        {
            // The listed punctuation is tested first; everything else must be a letter, a digit or
            // a numeric letter/other character.
            if (CaracteresAutorisesHorsAlphanumeriques.IndexOf(c) >= 0) return true;
            if (Char.IsLetterOrDigit(c)) return true;
            switch (CharUnicodeInfo.GetUnicodeCategory(c))
            {
                case System.Globalization.UnicodeCategory.LetterNumber:
                case System.Globalization.UnicodeCategory.OtherNumber: return true;
                default: return false;
            }
        }

        // Renommage local de demonstration : refuse sur un compte en ligne, sur un pseudo invalide, un nonce vide ou
        // deja joue, ou un pseudo inchange ; sinon ecrit le pseudo et declenche Change.
        public static bool Renommer(string nom, string nonce)
        {
            if (UI2Stubs.BackendEnLigne)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + RenommageRefuseTag + " raison=renommage-local-sur-compte-autoritaire consequence=pseudo-inchange (passer par DemanderLeRenommage)");
                return false;
            }
            string refus = JugerLeRenommage(nom);
            if (!string.IsNullOrEmpty(refus))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + RenommageRefuseTag + " raison=" + refus + " consequence=pseudo-inchange");
                return false;
            }
            if (string.IsNullOrEmpty(nonce))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + RenommageRefuseTag + " raison=invalid_idempotency_key consequence=pseudo-inchange");
                return false;
            }
            // A replayed nonce fails without writing a trace.
            if (nonces.Contains(nonce))
                return false;
            // The nonce is recorded before the unchanged-name check, so a nonce used for an
            // unchanged name cannot be used again.
            nonces.Add(nonce);

            string nouveau = nom.Trim();
            // This compares with Pseudo, which may come from the provider or be the default
            // "BORO", not just the local field.
            if (string.Equals(nouveau, Pseudo, StringComparison.Ordinal))
                return false;

            pseudo = nouveau;
            UnityEngine.Debug.Log("[BBBUI2] " + RenommageTag + " nom=" + nouveau + " nonce=" + nonce);
            // The delegate is copied first, so a handler removed during the call cannot make it
            // null in the middle of invoking it.
            var change = Change;
            if (change != null) change();
            return true;
        }

        // Les statistiques FFA : celles du fournisseur, sinon des chiffres de demonstration si UI2Stubs.DonneesPeuplees.
        public static StatsFfa StatistiquesFfa
        {
            get
            {
                if (!UI2Capabilities.IsAvailable(CapabiliteStatistiques)) return default(StatsFfa);
                // Both stats blocks come from a single provider call; a failed read falls back to
                // demo data only when demo data is enabled.
                if (Fournisseur != null && Fournisseur.TryLireStatistiques(out StatsFfa ffa, out _))
                    return ffa;
                return UI2Stubs.DonneesPeuplees ? new StatsFfa { matches = 120, top1 = 18, podiums = 41, winRate = 15f } : default(StatsFfa);
            }
        }

        // Les statistiques Squads : celles du fournisseur, sinon des chiffres de demonstration si UI2Stubs.DonneesPeuplees.
        public static StatsSquads StatistiquesSquads
        {
            get
            {
                if (!UI2Capabilities.IsAvailable(CapabiliteStatistiques)) return default(StatsSquads);
                if (Fournisseur != null && Fournisseur.TryLireStatistiques(out _, out StatsSquads squads))
                    return squads;
                return UI2Stubs.DonneesPeuplees ? new StatsSquads { matches = 128, teamWins = 62, winRate = 48f } : default(StatsSquads);
            }
        }

        // Les parties recentes, brutes : celles du fournisseur, sinon quatre lignes de demonstration.
        public static IList<EntreeDHistorique> Historique
        {
            get
            {
                var donnees = new List<EntreeDHistorique>();
                if (!UI2Capabilities.IsAvailable(CapabiliteHistorique)) return donnees;
                // A provider list that is null is treated like a failed read. A provider list is
                // returned directly, not copied.
                if (Fournisseur != null && Fournisseur.TryLireHistorique(out IList<EntreeDHistorique> lues) && lues != null)
                    return lues;
                if (!UI2Stubs.DonneesPeuplees)
                    return donnees;
                // Demo ids are "mhi_" followed by 32 characters: 28 zeros and a 4-digit suffix.
                // Ligne turns that suffix into the match id, such as "m_0001".
                donnees.Add(Ligne("mhi_" + new string('0', 28) + "0001", ModeDePartie.FreeForAll, "Sundered Grove", 1, ResultatDePartie.Top1, 2025, 5, 18));
                donnees.Add(Ligne("mhi_" + new string('0', 28) + "0002", ModeDePartie.FreeForAll, "Crimson Hollow", 4, ResultatDePartie.Placement, 2025, 5, 17));
                donnees.Add(Ligne("mhi_" + new string('0', 28) + "0003", ModeDePartie.Squads, "Stonepeak Ridge", 1, ResultatDePartie.SquadWin, 2025, 5, 16));
                donnees.Add(Ligne("mhi_" + new string('0', 28) + "0004", ModeDePartie.Squads, "Whispering Dunes", 2, ResultatDePartie.Placement, 2025, 5, 15));
                return donnees;
            }
        }

        // Une date de l'historique en jour lisible, par UI2Dates.
        public static string FormaterDate(DateTime date, string langue)
            => UI2Dates.Jour(date, langue);

        private static EntreeDHistorique Ligne(string historyId, ModeDePartie mode, string carte, int placement,
            ResultatDePartie resultat, int annee, int mois, int jour)
        {
            return new EntreeDHistorique
            {
                historyId = historyId,
                matchId = "m_" + historyId.Substring(historyId.Length - 4),
                mode = mode,
                mapName = carte,
                placement = placement,
                resultat = resultat,
                occurredAt = new DateTime(annee, mois, jour, 0, 0, 0, DateTimeKind.Utc)
            };
        }

        // Un insigne decoratif : son icone et le jeton de sa teinte.
        public struct Badge { public UI2Icon icone; public string jeton; }

        // Les insignes de demonstration, vides sans UI2Stubs.DonneesPeuplees.
        public static IList<Badge> Badges
        {
            get
            {
                var donnees = new List<Badge>();
                // Badges come from demo data only; no provider is asked for them.
                if (!UI2Stubs.DonneesPeuplees) return donnees;
                donnees.Add(new Badge { icone = UI2Icon.Couronne, jeton = "tierB" });
                donnees.Add(new Badge { icone = UI2Icon.RoseVents, jeton = "tierA" });
                donnees.Add(new Badge { icone = UI2Icon.PodiumBadge, jeton = "goldText" });
                donnees.Add(new Badge { icone = UI2Icon.Laurier, jeton = "tierS" });
                donnees.Add(new Badge { icone = UI2Icon.Epees, jeton = "parchmentHi" });
                return donnees;
            }
        }

        public enum ModeDePartie { FreeForAll, Squads }
        public enum ResultatDePartie { Top1, Placement, SquadWin }

        public struct StatsFfa { public int matches; public int top1; public int podiums; public float winRate; }
        public struct StatsSquads { public int matches; public int teamWins; public float winRate; }

        public struct EntreeDHistorique
        {
            public string historyId;
            public string matchId;
            public ModeDePartie mode;
            public string mapName;
            public int placement;
            public ResultatDePartie resultat;
            public DateTime occurredAt;
        }

        // Remise a neant entre scenarios de test : fournisseur, pseudo local, nonces joues et abonnes de Change.
        public static void ResetForTests()
        {
            Fournisseur = null;
            pseudo = null;
            nonces.Clear();
            // Setting the event field to null drops every subscriber at once, which only the
            // declaring class can do.
            Change = null;
        }
    }
}
