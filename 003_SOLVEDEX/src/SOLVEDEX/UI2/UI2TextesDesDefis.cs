/*
 * Turns challenge data into display text through static helpers. Durations stored in seconds are
 * converted to minutes, and counters are built as "current / target". Titles come from a table
 * mapping challenge keys or key prefixes to string keys. Rewards are put together as XP plus a
 * line of goods, and reason codes become text. Rangee is a serializable bundle of references for
 * one row of a challenge list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    public static class UI2TextesDesDefis {
        public const string MetriqueDuree = "duration_seconds";
        public static int EnUniteDeConsigne(string metrique, int valeur, bool objectif) {
            if (metrique != MetriqueDuree) return valeur;
            // A target rounds up and a current value rounds down, so 90 s shows a target of 2 and
            // a current of 1, and the counter cannot reach the target early.
            return objectif ? (valeur + 59) / 60 : valeur / 60;
        }
        public static string TexteDuCompteur(string metrique, int courant, int cible) {
            // Example: 3 and 5 give "3 / 5"; for durations that string is passed into the
            // localized minutes format.
            string brut = UI2HubScreen.Nombre(courant) + " / " + UI2HubScreen.Nombre(cible);
            if (metrique != MetriqueDuree) return brut;
            return UI2Strings.Format("ui2_defis_compteur_minutes", UI2Strings.CurrentLanguageCode(), "{0} min", brut);
        }
        /// <summary>
        /// Roots ending in "_" match any key with that prefix; the others must equal the key
        /// exactly. The first match in table order is used.
        /// </summary>
        private static readonly string[,] TermesDesDefis = {
            {"daily_play", "ui2_defi_jouer_matchs"},
            {"daily_endurance", "ui2_defi_jouer_minutes"},
            {"daily_top_finish", "ui2_defi_top3_une_fois"},
            {"weekly_play", "ui2_defi_jouer_matchs_semaine"},
            {"weekly_endurance", "ui2_defi_jouer_minutes_semaine"},
            {"weekly_podiums", "ui2_defi_top3_fois"},
            {"season_ranked_matches_", "ui2_defi_classes_saison"},
            {"season_matches_", "ui2_defi_jouer_matchs_saison"},
        };
        public static string TitreDuDefi(UI2Progression.Defi defi, string langue) {
            string terme = TermeDuDefi(defi.clef);
            // Ranked season keys under the matches_played metric use the plain season-matches
            // title instead of the ranked one.
            if (defi.metrique == "matches_played" && !string.IsNullOrEmpty(defi.clef) && defi.clef.StartsWith("season_ranked_matches_", StringComparison.Ordinal)) terme = "ui2_defi_jouer_matchs_saison";
            // An explicit term on the challenge takes priority, as does a key with no mapping;
            // both resolve defi.terme with repli as the fallback text.
            if (!string.IsNullOrEmpty(defi.terme) || terme == null) return UI2Strings.Resolve(defi.terme, langue, defi.repli);
            // The mapped title is formatted with the target in display units, so a 600 s target
            // reads as 10.
            string cible = UI2HubScreen.Nombre(EnUniteDeConsigne(defi.metrique, defi.cible, true));
            return UI2Strings.Format(terme, langue, defi.repli, cible);
        }
        public static string TermeDuDefi(string clef) {
            if (string.IsNullOrEmpty(clef)) return null;
            for (int i = 0; i < TermesDesDefis.GetLength(0); i++) {
                string racine = TermesDesDefis[i, 0];
                bool famille = racine.EndsWith("_", StringComparison.Ordinal);
                if (famille ? clef.StartsWith(racine, StringComparison.Ordinal) : clef == racine) return TermesDesDefis[i, 1];
            }
            return null;
        }
        public static string TexteDeLaRecompense(UI2Progression.Defi defi, string langue) {
            // Non-authoritative challenges show only the XP, even when it is 0.
            if (!defi.autoritaire) return "+" + UI2HubScreen.Nombre(defi.xp) + " XP";
            var morceaux = new List<string>();
            if (defi.baps > 0) morceaux.Add(UI2Strings.Format("ui2_defi_baps", langue, "{0} Baps", UI2HubScreen.Nombre(defi.baps)));
            if (defi.credits > 0) morceaux.Add(UI2Strings.Format("ui2_passe_k_credits", langue, "{0} credits", UI2HubScreen.Nombre(defi.credits)));
            // The singular or plural token key is chosen by UI2Strings.AuSingulier for the count
            // and language.
            if (defi.jetons > 0) morceaux.Add(UI2Strings.Format(UI2Strings.AuSingulier(defi.jetons, langue) ? "ui2_passe_k_jetons_un" : "ui2_passe_k_jetons", langue, "Creation tokens: {0}", UI2HubScreen.Nombre(defi.jetons)));
            string coffre = string.Join(" · ", morceaux.ToArray());
            string experience = defi.xp > 0 ? UI2HubScreen.Nombre(defi.xp) + " XP" : string.Empty;
            // XP goes on the first line and goods on the second; if only one exists it is returned
            // alone, with no newline.
            return experience.Length > 0 && coffre.Length > 0 ? experience + "\n" + coffre : experience + coffre;
        }
        public const string CodeSuccesInacheve = "challenge_incomplete";
        public static string TexteDeLaRaison(string codeDeRaison) {
            // Only the incomplete-challenge code gets a localized sentence, with the generic
            // reason text used as its fallback.
            if (string.Equals(codeDeRaison, CodeSuccesInacheve, StringComparison.Ordinal)) {
                return UI2Strings.Resolve("ui2_succes_raison", UI2Strings.CurrentLanguageCode(), UI2Capabilities.ReasonText(codeDeRaison));
            }
            return UI2Capabilities.ReasonText(codeDeRaison);
        }
        [Serializable] public sealed class Rangee {
            public GameObject racine;
            public Image pictogramme;
            public GameObject pastilleReclame;
            public TextMeshProUGUI libelle;
            public Image progression;
            public TextMeshProUGUI compteur;
            public UI2ButtonStyle bouton;
            public TextMeshProUGUI raison;
            public Image plaque;
            public Image plaquePleine;
            public TextMeshProUGUI boutonLibelle;
            public TextMeshProUGUI recompense;
            public GameObject coche;
            public CanvasGroup groupeDuBouton;
        }
    }
}
