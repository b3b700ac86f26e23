/*
 * Sorts title entries into six display categories and supplies the localization key and icon name
 * for each category. Deduire picks a category through a fixed priority chain, using the
 * server-provided source when the title is owned and otherwise falling back to the key, the pass
 * rewards from ObjetsDuPasseServi, and the purchase data. Ranger groups a title list by category
 * in the sequence given by Ordre, and can also fill a parallel list of categories.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    public static class UI2SourcesDesTitres
    {
        /// <summary>
        /// Ranger uses the integer value of each member as an array index sized by Ordre.Length, so
        /// every value must stay below that length.
        /// </summary>
        public enum Source
        {
            DeBase,
            Classe,
            Saison,
            Boutique,
            Butins,
            Recompenses
        }

        // Ordre d'affichage des catégories. Seules les catégories reprises dans
        // cet ordre apparaissent, chacune seulement si l'un de ses titres existe.
        public static readonly Source[] Ordre =
        {
            Source.DeBase,
            Source.Classe,
            Source.Saison,
            Source.Boutique,
            Source.Butins,
            Source.Recompenses
        };

        /// <summary>
        /// The first match wins: "shop_season_1" gives Boutique because shop is tested before
        /// season_, "ranked_drop" gives Classe, "weekly_drop" gives Butins, and null, empty or
        /// unmatched sources give Recompenses. All tests are ordinal and case-sensitive.
        /// </summary>
        public static Source DeLaSourceServie(string source)
        {
            if (string.IsNullOrEmpty(source)) return Source.Recompenses;
            if (source == "base") return Source.DeBase;
            if (source.StartsWith("shop", StringComparison.Ordinal)
                || source.StartsWith("cosmetic_purchase", StringComparison.Ordinal)
                || source.StartsWith("creator_offer_purchase", StringComparison.Ordinal))
                return Source.Boutique;
            if (source.StartsWith("season_", StringComparison.Ordinal)) return Source.Saison;
            if (source.StartsWith("ranked", StringComparison.Ordinal)) return Source.Classe;
            if (source.IndexOf("drop", StringComparison.Ordinal) >= 0) return Source.Butins;
            return Source.Recompenses;
        }

        /// <summary>
        /// Priority chain: an owned title with a server source is mapped directly; otherwise ranked
        /// prefixes give Classe, then membership in the pass rewards or a season key gives Saison,
        /// then a priced purchasable title gives Boutique. Example: an unowned "title_prestige_3"
        /// with price 100 gives Saison, not Boutique.
        /// </summary>
        public static Source Deduire(string id, string cle, bool possede, string sourceServie,
            bool achetable, bool nonAchetable, int prixCredits, int prixBaps,
            ICollection<string> objetsDuPasse)
        {
            if (possede && !string.IsNullOrEmpty(sourceServie))
                return DeLaSourceServie(sourceServie);

            // Null values become empty strings so the StartsWith and Contains calls below cannot
            // throw.
            string identifiant = id ?? string.Empty;
            string clef = cle ?? string.Empty;

            if (clef.StartsWith("title_ranked_", StringComparison.Ordinal)
                || identifiant.StartsWith("ranked_", StringComparison.Ordinal)
                || identifiant.StartsWith("title_ranked_", StringComparison.Ordinal))
                return Source.Classe;

            if (objetsDuPasse != null &&
                (objetsDuPasse.Contains(identifiant) || objetsDuPasse.Contains(clef)))
                return Source.Saison;

            if (EstUneCleDeSaison(identifiant) || EstUneCleDeSaison(clef))
                return Source.Saison;

            // Both flags must agree, and at least one price must be positive; a free item falls
            // through.
            if (achetable && !nonAchetable && (prixCredits > 0 || prixBaps > 0))
                return Source.Boutique;

            // Any remaining title goes to Recompenses if owned, or to Butins if not.
            return possede ? Source.Recompenses : Source.Butins;
        }

        public static Source Deduire(UI2EditeurDeCarte.Entree e, ICollection<string> objetsDuPasse)
        {
            // A null entry gives Recompenses without reading objetsDuPasse.
            if (e == null) return Source.Recompenses;
            return Deduire(e.id, e.cle, e.possede, e.source, e.achetable, e.nonAchetable,
                e.prixCredits, e.prixBaps, objetsDuPasse);
        }

        // Reconnaît une clef de saison à son seul nom.
        public static bool EstUneCleDeSaison(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return false;
            // Matches a substring anywhere, not only as a prefix, and is case-sensitive:
            // "title_season_2" matches, "Season_2" does not.
            return cle.IndexOf("season_", StringComparison.Ordinal) >= 0
                   || cle.IndexOf("prestige_", StringComparison.Ordinal) >= 0;
        }

        // Repère les titres du passe lus sur le serveur, pour les ranger sous
        // Saison même quand leur clef ne porte aucun des mots ci-dessus.
        public static HashSet<string> ObjetsDuPasseServi()
        {
            var identifiants = new HashSet<string>(StringComparer.Ordinal);
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // Without a snapshot, the result is an empty set, so no title is classed as Saison
            // through pass membership.
            if (snapshot == null) return identifiants;
            for (int i = 0; i < snapshot.PassRewards.Count; i++)
            {
                string[] objets = snapshot.PassRewards[i].objets;
                // A null objets array is skipped, and null or empty identifiers are not added.
                for (int j = 0; objets != null && j < objets.Length; j++)
                    if (!string.IsNullOrEmpty(objets[j])) identifiants.Add(objets[j]);
            }
            return identifiants;
        }

        public static string Terme(Source s)
        {
            switch (s)
            {
                case Source.DeBase: return "ui2_vitrine_source_base";
                case Source.Classe: return "ui2_vitrine_source_classe";
                case Source.Saison: return "ui2_vitrine_source_saison";
                case Source.Boutique: return "ui2_vitrine_source_boutique";
                case Source.Butins: return "ui2_vitrine_source_butins";
                // Any value not listed above falls back to the rewards key; Glyphe uses the same
                // fallback.
                default: return "ui2_vitrine_source_recompenses";
            }
        }

        public static string Glyphe(Source s)
        {
            switch (s)
            {
                case Source.DeBase: return "UI2_IcoClair_Star";
                case Source.Classe: return "UI2_IcoClair_Trophy";
                case Source.Saison: return "UI2_IcoClair_CalendarBlank";
                case Source.Boutique: return "UI2_IcoClair_ShoppingBag";
                case Source.Butins: return "UI2_IcoClair_Gift";
                default: return "UI2_IcoClair_Medal";
            }
        }

        // Trie une liste de titres par source (dans l'ordre fixé par Ordre) et
        // remplit, en parallèle, la source de chaque titre rangé. La liste
        // source n'est pas modifiée.
        public static List<UI2EditeurDeCarte.Entree> Ranger(IList<UI2EditeurDeCarte.Entree> titres,
            ICollection<string> objetsDuPasse, List<Source> sourcesRangees)
        {
            // Holds one bucket per category, each created only when a title first lands in it.
            var parCategorie = new List<UI2EditeurDeCarte.Entree>[Ordre.Length];
            for (int i = 0; titres != null && i < titres.Count; i++)
            {
                int index = (int)Deduire(titres[i], objetsDuPasse);
                if (parCategorie[index] == null) parCategorie[index] = new List<UI2EditeurDeCarte.Entree>();
                parCategorie[index].Add(titres[i]);
            }

            var rangees = new List<UI2EditeurDeCarte.Entree>(titres != null ? titres.Count : 0);
            // When given, sourcesRangees is cleared and then kept in step with the result, so
            // sourcesRangees[k] is the category of rangees[k].
            sourcesRangees?.Clear();
            // Within a category, input order is kept. Example: [A Butins, B DeBase, C Butins]
            // gives [B, A, C] with categories [DeBase, Butins, Butins]; empty categories add
            // nothing.
            foreach (Source s in Ordre)
            {
                List<UI2EditeurDeCarte.Entree> du = parCategorie[(int)s];
                if (du == null) continue;
                rangees.AddRange(du);
                for (int i = 0; sourcesRangees != null && i < du.Count; i++) sourcesRangees.Add(s);
            }
            return rangees;
        }
    }
}
