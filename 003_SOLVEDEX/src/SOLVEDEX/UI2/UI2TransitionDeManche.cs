/*
 * Builds the round-transition screen text from the live settings, game and level singletons.
 * ComposerLesMorceaux is the core: it makes a title (the round number, or warm-up) and an ordered
 * list of detail pieces (map, mode, teams, objectives), each paired with a sprite name. The public
 * methods format those pieces in different ways: a two-line banner, a single line, an intermission
 * line with an enlarged title, or the raw pieces with their glyphs. ComposerLeContexte returns
 * mode and map on their own and needs only the settings. Nothing is cached, so each call reads the
 * singletons again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le contenu de l'écran de manche, composé depuis le contexte de la partie
    /// déjà connu du client : numéro de manche, carte, mode, enjeux.
    /// </summary>
    public static class UI2TransitionDeManche
    {
        /// <summary>
        /// Un morceau de contexte : son texte et le nom du glyphe qui l'accompagne.
        /// </summary>
        public struct Morceau
        {
            public string texte;
            /// <summary>
            /// Holds one of the Glyphe constants below, so the panel can draw the matching sprite
            /// next to the text.
            /// </summary>
            public string glyphe;

            public Morceau(string texte, string glyphe)
            {
                this.texte = texte;
                this.glyphe = glyphe;
            }
        }

        /// <summary>
        /// Three spaces, a middle dot, three spaces. It goes between the title and every piece in
        /// each of the line formats.
        /// </summary>
        private const string Separateur = "   ·   ";

        /// <summary>Séparateur libre entre enjeux — réutilisé par le panel qui recolle les morceaux.</summary>
        public const string SeparateurDesMorceaux = Separateur;

        /// <summary>
        /// Taille (en %) du titre de manche dans la ligne d'intermanche.
        /// </summary>
        public const int MiseEnAvantDeLaManche = 130;

        /// <summary>
        /// Noms des sprites TMP associés à chaque morceau.
        /// </summary>
        public const string GlypheManche = "Trophy";
        public const string GlypheCarte = "MapPin";
        public const string GlypheMode = "Medal";
        public const string GlypheEquipes = "Users";
        public const string GlypheSurvie = "Crown";
        public const string GlyphePossession = "Timer";
        public const string GlypheKills = "Flag";

        /// <summary>
        /// Pairs of an uppercase word and its spaced replacement. They catch joined words that the
        /// case-based split cannot separate, because they have no internal capital, e.g.
        /// "rivercrossing" becomes "RIVERCROSSING", which this table turns into "RIVER CROSSING".
        /// </summary>
        private static readonly string[,] MotsComposesConnus = new string[,]
        {
            { "RIVERCROSSING", "RIVER CROSSING" }
        };

        /// <summary>
        /// Un bloc : deux lignes (numéro de manche en tête, contexte en dessous).
        /// Vide si le contexte n'est pas résoluble.
        /// </summary>
        public static string TexteDuBandeau()
        {
            if (!ComposerLesParties(out string titre, out var details))
            {
                return string.Empty;
            }
            // Details can be empty if the map and mode resolve to empty strings and no objective
            // applies; the title is then returned alone, with no size tag.
            if (details.Count == 0)
            {
                return titre;
            }
            // Numéro de manche en tête, contexte plus petit et atténué en dessous.
            return titre + "\n<size=42%><alpha=#B4>" + string.Join(Separateur, details.ToArray());
        }

        /// <summary>
        /// Le contexte sur une seule ligne, numéro de manche en tête.
        /// Vide si le contexte n'est pas résoluble.
        /// </summary>
        public static string LigneDeContexte()
        {
            if (!ComposerLesParties(out string titre, out var details))
            {
                return string.Empty;
            }
            if (details.Count == 0)
            {
                return titre;
            }
            // Example: round 2 on a golden-disc map gives "ROUND 2   ·   <map>   ·   GOLDEN DISC
            // ·   HOLD 30S".
            return titre + Separateur + string.Join(Separateur, details.ToArray());
        }

        /// <summary>
        /// La ligne d'intermanche : le titre de manche mis en avant, les enjeux à la suite.
        /// Vide si le contexte n'est pas résoluble.
        /// </summary>
        public static string LigneDIntermanche()
        {
            if (!ComposerLesParties(out string titre, out var details))
            {
                return string.Empty;
            }
            return FormerLaLigneDIntermanche(titre, details);
        }

        /// <summary>
        /// Public so a caller can format a title and details it already holds. A null or empty list
        /// is accepted, and so is an empty title.
        /// </summary>
        public static string FormerLaLigneDIntermanche(string titre, IList<string> details)
        {
            // The size tag is closed here, so only the title is enlarged (130%) and the stakes
            // that follow keep their normal size.
            string entete = string.IsNullOrEmpty(titre)
                ? string.Empty
                : "<size=" + MiseEnAvantDeLaManche.ToString() + "%>" + titre + "</size>";
            if (details == null || details.Count == 0)
            {
                return entete;
            }
            string[] morceaux = new string[details.Count];
            details.CopyTo(morceaux, 0);
            string enjeux = string.Join(Separateur, morceaux);
            // With no title, the stakes are returned without a leading separator.
            if (entete.Length <= 0)
            {
                return enjeux;
            }
            return entete + Separateur + enjeux;
        }

        /// <summary>
        /// Drops the glyphs and keeps only the texts. This is safe on failure because
        /// ComposerLesMorceaux creates its list before it returns false, so morceaux is never null.
        /// </summary>
        private static bool ComposerLesParties(out string titre, out List<string> details)
        {
            bool resolu = ComposerLesMorceaux(out titre, out var morceaux);
            details = new List<string>(morceaux.Count);
            for (int i = 0; i < morceaux.Count; i++)
            {
                details.Add(morceaux[i].texte);
            }
            return resolu;
        }

        /// <summary>
        /// Les morceaux séparés (texte + glyphe), titre de manche en tête.
        /// Liste vide si le contexte n'est pas résoluble.
        /// </summary>
        public static List<Morceau> MorceauxDeContexte()
        {
            // On failure the caller gets an empty list, not null.
            var resultat = new List<Morceau>(4);
            if (!ComposerLesMorceaux(out string titre, out var details))
            {
                return resultat;
            }
            // The title always comes first and carries GlypheManche; the detail pieces follow in
            // their composed order.
            resultat.Add(new Morceau(titre, GlypheManche));
            resultat.AddRange(details);
            return resultat;
        }

        /// <summary>
        /// Both outputs are set before any check, so callers get an empty title and an empty list
        /// when this returns false. The detail order is map, mode, teams, survival, possession,
        /// kills.
        /// </summary>
        private static bool ComposerLesMorceaux(out string titre, out List<Morceau> details)
        {
            titre = string.Empty;
            details = new List<Morceau>(3);
            SettingsManager reglages = Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance : null;
            GameManager partie = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
            // Settings and game are both required. A missing LevelManager only leaves the map out.
            if (reglages == null || partie == null)
            {
                return false;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            // A round number of 0 or below is treated as warm-up. Round 3, for example, uses the
            // default text "ROUND 3" when no translation exists.
            if (partie.roundNumber >= 1)
            {
                titre = UI2Strings.Format("ui2_manche_numero", langue, "ROUND {0}", partie.roundNumber.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                titre = UI2Strings.Resolve("ui2_manche_echauffement", langue, "WARM-UP");
            }
            string carte = NomDeLaCarte();
            if (!string.IsNullOrEmpty(carte))
            {
                details.Add(new Morceau(carte, GlypheCarte));
            }
            string mode = NomDuMode(reglages, langue);
            if (!string.IsNullOrEmpty(mode))
            {
                details.Add(new Morceau(mode, GlypheMode));
            }
            // Team deathmatch is skipped here because NomDuMode already returns TEAMS as its mode
            // name, and adding it again would repeat the word.
            if (reglages.teamMatch && reglages.matchType != SettingsManager.MatchType.DeathMatch)
            {
                details.Add(new Morceau(UI2Strings.Resolve("ui2_manche_mode_equipes", langue, "TEAMS"), GlypheEquipes));
            }
            AjouterLesObjectifs(reglages, partie, langue, details);
            return true;
        }

        /// <summary>
        /// Le mode (équipes comprises) et la carte, séparément. Faux si aucun des deux n'est connu.
        /// </summary>
        public static bool ComposerLeContexte(out string mode, out string carte)
        {
            mode = string.Empty;
            carte = string.Empty;
            SettingsManager reglages = Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance : null;
            if (reglages == null)
            {
                return false;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            mode = NomDuMode(reglages, langue);
            // Teams is joined into the mode string with a narrower dot separator, and only when a
            // mode name exists.
            if (reglages.teamMatch && reglages.matchType != SettingsManager.MatchType.DeathMatch && !string.IsNullOrEmpty(mode))
            {
                mode = mode + " · " + UI2Strings.Resolve("ui2_manche_mode_equipes", langue, "TEAMS");
            }
            carte = NomDeLaCarte();
            // True as long as either value is known, so one of them can still be empty.
            return !string.IsNullOrEmpty(mode) || !string.IsNullOrEmpty(carte);
        }

        /// <summary>
        /// Tries three sources in order: the level's own name, the name table looked up by scene
        /// path, then a readable form of the asset name. Every result is uppercase.
        /// </summary>
        private static string NomDeLaCarte()
        {
            if (!Singleton<LevelManager>.InstanceExists)
            {
                return string.Empty;
            }
            LevelManager niveaux = Singleton<LevelManager>.Instance;
            LevelAsset niveau = niveaux.GetLevelAssetByIndex(niveaux.GetCurrentLevelIndex());
            if (niveau == null)
            {
                return string.Empty;
            }
            string nom = (string)niveau.levelName;
            if (!string.IsNullOrEmpty(nom))
            {
                return nom.ToUpperInvariant();
            }
            string[] nomsReels = UI2Stubs.NomsReelsDAreneParScene(niveau.path);
            if (nomsReels != null)
            {
                // The table is read with index 1 for French and index 0 otherwise, so each entry
                // needs at least two names.
                return (UI2Strings.CurrentLanguageIsFrench() ? nomsReels[1] : nomsReels[0]).ToUpperInvariant();
            }
            return NomLisibleDAsset(niveau.name);
        }

        /// <summary>
        /// Example: "LevelRiverCrossing_02" loses its "Level" prefix, giving "RiverCrossing_02". A
        /// space is inserted before the capital C, the underscore becomes a space, and the digit
        /// run needs no second space. The result is "RIVER CROSSING 02".
        /// </summary>
        private static string NomLisibleDAsset(string nomDAsset)
        {
            if (string.IsNullOrEmpty(nomDAsset))
            {
                return string.Empty;
            }
            string source = nomDAsset;
            // The prefix check ignores case. A name that is exactly "Level" is kept whole, so the
            // result is never empty.
            if (source.StartsWith("Level", StringComparison.OrdinalIgnoreCase) && source.Length > 5)
            {
                source = source.Substring(5);
            }
            var lisible = new StringBuilder(source.Length + 8);
            for (int i = 0; i < source.Length; i++)
            {
                char car = source[i];
                // Adds a space where a capital follows a non-capital or a digit follows a
                // non-digit. A capital run like "ABC" stays joined, and a space already in place
                // is never doubled.
                if (i > 0 && lisible.Length > 0 && lisible[lisible.Length - 1] != ' '
                    && ((char.IsUpper(car) && !char.IsUpper(source[i - 1])) || (char.IsDigit(car) && !char.IsDigit(source[i - 1]))))
                {
                    lisible.Append(' ');
                }
                // Underscores and hyphens become one space; several in a row collapse into a
                // single space.
                if (car == '_' || car == '-')
                {
                    if (lisible.Length > 0 && lisible[lisible.Length - 1] != ' ')
                    {
                        lisible.Append(' ');
                    }
                }
                else
                {
                    lisible.Append(char.ToUpperInvariant(car));
                }
            }
            // Trim removes the space left by a trailing underscore or hyphen before the known
            // compound words are checked.
            return DecouperLesComposesConnus(lisible.ToString().Trim());
        }

        private static string DecouperLesComposesConnus(string nom)
        {
            if (string.IsNullOrEmpty(nom))
            {
                return nom;
            }
            // Words are compared whole, with an exact ordinal match, after the text has been
            // uppercased.
            string[] mots = nom.Split(' ');
            bool modifie = false;
            for (int i = 0; i < mots.Length; i++)
            {
                for (int j = 0; j < MotsComposesConnus.GetLength(0); j++)
                {
                    if (string.Equals(mots[i], MotsComposesConnus[j, 0], StringComparison.Ordinal))
                    {
                        mots[i] = MotsComposesConnus[j, 1];
                        modifie = true;
                        break;
                    }
                }
            }
            // If nothing was replaced, the input string itself is returned.
            if (!modifie)
            {
                return nom;
            }
            return string.Join(" ", mots);
        }

        /// <summary>
        /// For team deathmatch the mode name itself is TEAMS. Any match type not listed below,
        /// plain deathmatch included, falls back to the free-for-all label.
        /// </summary>
        private static string NomDuMode(SettingsManager reglages, string langue)
        {
            if (reglages.teamMatch && reglages.matchType == SettingsManager.MatchType.DeathMatch)
            {
                return UI2Strings.Resolve("ui2_manche_mode_equipes", langue, "TEAMS");
            }
            switch (reglages.matchType)
            {
                case SettingsManager.MatchType.GoldenDisc:
                    return UI2Strings.Resolve("ui2_manche_mode_disque", langue, "GOLDEN DISC");
                case SettingsManager.MatchType.KingOfTheHill:
                    return UI2Strings.Resolve("ui2_manche_mode_roi", langue, "KING OF THE HILL");
                case SettingsManager.MatchType.HideAndSeek:
                    return UI2Strings.Resolve("ui2_manche_mode_cache", langue, "HIDE AND SEEK");
                default:
                    return UI2Strings.Resolve("ui2_manche_mode_deathmatch", langue, "FREE FOR ALL");
            }
        }

        /// <summary>
        /// Several objectives can be added together, e.g. survival and a kill target.
        /// </summary>
        private static void AjouterLesObjectifs(SettingsManager reglages, GameManager partie, string langue, List<Morceau> details)
        {
            if (reglages.GetVictoryCondition == VictoryCondition.Survival)
            {
                details.Add(new Morceau(UI2Strings.Resolve("ui2_manche_objectif_survie", langue, "LAST ONE STANDING"), GlypheSurvie));
            }
            if (reglages.matchType == SettingsManager.MatchType.GoldenDisc)
            {
                // The game's golden-goal value takes priority when it is positive; otherwise the
                // start value from the settings is used. It is rounded to whole seconds, so 29.6
                // shows as "HOLD 30S".
                float duree = partie.goldenGoalScore > 0f ? partie.goldenGoalScore : reglages.goalTimeStart;
                if (duree > 0f)
                {
                    details.Add(new Morceau(UI2Strings.Format("ui2_manche_objectif_possession", langue, "HOLD {0}S", Mathf.RoundToInt(duree).ToString(CultureInfo.InvariantCulture)), GlyphePossession));
                }
            }
            // A score goal of 0 or below means there is no kill target, so no piece is added.
            if (reglages.matchScoreGoal > 0)
            {
                details.Add(new Morceau(UI2Strings.Format("ui2_manche_objectif_kills", langue, "FIRST TO {0}", reglages.matchScoreGoal.ToString(CultureInfo.InvariantCulture)), GlypheKills));
            }
        }
    }
}
