/*
 * Builds the rows of an online lobby's settings screen tab by tab, and decides which rows the host
 * may edit. Only the score goal and the team mode are transported; Fermer turns every other row
 * into a read-only row that carries a reason. Values the host edits go into a shared pending
 * dictionary through Poser. Valeur reads that dictionary before the session and the game defaults.
 * Confirmer writes the pending values to the session and then clears them, while Oublier drops
 * them. The nested model hands these rules to a generic settings frame, and a separate
 * MonoBehaviour makes decor pieces shimmer by changing their alpha.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Arbitre du SALON d'une partie en ligne : quelle ligne est un r&#233;glage posable par
    /// l'h&#244;te, quelle valeur elle porte, et comment elle s'&#233;crit dans le jeu.
    /// </summary>
    public static class UI2SalonReglages
    {
        /// <summary>La ligne n'est pas d&#233;finie par la session en jeu.</summary>
        public const string RaisonNonTransporte = "reglage_non_transporte";

        /// <summary>Les bots sont une branche locale ; pas encore offerts en ligne.</summary>
        public const string RaisonBots = "lobby_bot";

        /// <summary>
        /// Log prefixes for a change, a write and a refusal; ChangementTag also marks the warning
        /// logged when the powerup list cannot be read.
        /// </summary>
        public const string ChangementTag = "UI2_SALON_CHANGE";
        public const string EcritureTag = "UI2_SALON_ECRIT";
        public const string RefusTag = "UI2_SALON_REFUS";

        /// <summary>
        /// These keys identify rows and are also case labels in OptionsDe, EstUnBooleen,
        /// DefautDuSalon and ValeurDeLaSession, so they must stay distinct constants or those
        /// switches stop compiling.
        /// </summary>
        public const string CleObjectif = "matchScoreGoal";
        public const string CleEquipes = "teamCount";
        public const string CleLongueur = "matchLength";
        public const string CleVictoireFfa = "victoryConditionDeathMatch";
        public const string CleVictoireEquipes = "victoryConditionTeamUp";
        public const string CleEchauffement = "includeTutorial";
        public const string CleMortSubite = "suddenDeathTime";
        public const string CleAutoBalance = "autoBalance";
        public const string CleTirAllie = "friendlyFire";
        public const string CleReanimations = "teamRevives";
        public const string CleNombreDeBots = "numBots";
        public const string CleDifficulteDesBots = "botDifficulty";
        public const string CleFrequenceDesPouvoirs = "powerupSpawnFrequency";
        public const string ClePouvoirs = "availablePowerups";
        public const string CleProtectionDesBords = "edgeProtection";
        public const string CleRappelDeDisque = "canRetrieveDiscs";
        public const string CleAssistance = "homingEnabled";
        public const string CleRecul = "discsHaveKnockback";
        public const string CleVolDeDisque = "canStealOpponentDiscs";
        public const string CleEchangeDeDisque = "canSwapDiscs";
        public const string CleDashDesarme = "dashDisarmsOpponents";
        public const string CleDisquesPublics = "deadDiscsArePublic";
        public const string ClePlaylist = "disabledDeathmatchLevelPaths";

        /// <summary>
        /// Cache of powerup member names, filled by the first call to PouvoirsDuJeu and reset only
        /// by ResetForTests.
        /// </summary>
        static string[] pouvoirs;

        /// <summary>
        /// Only these two keys can be edited: Fermer makes every other row Lecture, and Poser
        /// refuses any other key with a warning.
        /// </summary>
        public static bool Transporte(string cle)
        {
            return cle == CleObjectif || cle == CleEquipes;
        }

        /// <summary>
        /// Returns a new list on every call, and each row except the playlist goes through Fermer.
        /// Today the mode choice and the score goal slider are the only rows that stay editable;
        /// the rest come back as Lecture with a reason.
        /// </summary>
        public static IList<UI2Reglages.Ligne> LignesDe(UI2SalonReglages.Onglet onglet)
        {
            switch (onglet)
            {
                // The victory row's key is read from EnEquipes when the list is built, so a list
                // built before a mode change keeps the old key.
                case UI2SalonReglages.Onglet.Partie:
                    return new List<UI2Reglages.Ligne>
                    {
                        Choix(CleEquipes, "ui2_salon_mode", "MODE"),
                        Choix(CleLongueur, "ui2_salon_longueur", "MATCH LENGTH"),
                        Choix(CleDeLaVictoire(), "ui2_salon_victoire", "VICTORY CONDITION"),
                        Curseur(CleObjectif, "ui2_salon_objectif", "SCORE GOAL", 3, 30),
                        Bascule(CleEchauffement, "ui2_salon_echauffement", "WARM-UP"),
                        Choix(CleMortSubite, "ui2_salon_mort_subite", "SUDDEN DEATH"),
                    };
                case UI2SalonReglages.Onglet.Equipes:
                    // Outside team mode the tab has no rows at all, so OngletVisible hides it.
                    if (!UI2LobbySession.EnEquipes)
                        return new List<UI2Reglages.Ligne>();
                    return new List<UI2Reglages.Ligne>
                    {
                        Bascule(CleAutoBalance, "ui2_salon_autobalance", "AUTO-BALANCE"),
                        Bascule(CleTirAllie, "ui2_salon_tir_allie", "FRIENDLY FIRE"),
                        Bascule(CleReanimations, "ui2_salon_reanimations", "TEAM REVIVES"),
                    };
                case UI2SalonReglages.Onglet.Bots:
                    // Both bot rows pass RaisonBots, which Fermer applies before checking
                    // transport, so their reason is lobby_bot and not RaisonNonTransporte.
                    return new List<UI2Reglages.Ligne>
                    {
                        Curseur(CleNombreDeBots, "ui2_salon_nombre_bots", "BOTS", 0, 5, RaisonBots),
                        Choix(CleDifficulteDesBots, "ui2_salon_difficulte_bots", "BOT DIFFICULTY", RaisonBots),
                    };
                case UI2SalonReglages.Onglet.Pouvoirs:
                    return LignesDesPouvoirs();
                case UI2SalonReglages.Onglet.Gameplay:
                    return new List<UI2Reglages.Ligne>
                    {
                        Choix(CleProtectionDesBords, "ui2_salon_bords", "EDGE PROTECTION"),
                        Bascule(CleRappelDeDisque, "ui2_salon_rappel", "DISC RECALL"),
                        Bascule(CleAssistance, "ui2_salon_assistance", "AIM ASSIST"),
                        Bascule(CleRecul, "ui2_salon_recul", "KNOCKBACK"),
                        Bascule(CleVolDeDisque, "ui2_salon_vol", "DISC STEAL"),
                        Bascule(CleEchangeDeDisque, "ui2_salon_echange", "DISC SWAP"),
                        Bascule(CleDashDesarme, "ui2_salon_dash_desarme", "DASH DISARMS"),
                        Bascule(CleDisquesPublics, "ui2_salon_disques_publics", "DEAD DISCS PUBLIC"),
                    };
                case UI2SalonReglages.Onglet.Cartes:
                    // Built with Lecture directly, so Fermer never sees it and the given reason
                    // stays.
                    return new List<UI2Reglages.Ligne>
                    {
                        Lecture(ClePlaylist, "ui2_salon_playlist", "ARENA PLAYLIST",
                            RaisonNonTransporte),
                    };
            }
            // An Onglet value with no case gets an empty list and is treated as a tab with nothing
            // to show.
            return new List<UI2Reglages.Ligne>();
        }

        /// <summary>
        /// Les lignes d'un onglet sans les lignes de lecture.
        /// </summary>
        public static IList<UI2Reglages.Ligne> LignesVisibles(UI2SalonReglages.Onglet onglet)
        {
            // Every non-transported row is Lecture, so with the current rows only the Partie tab
            // keeps entries (mode and score goal); every other tab returns an empty list.
            IList<UI2Reglages.Ligne> toutes = LignesDe(onglet);
            List<UI2Reglages.Ligne> visibles =
                new List<UI2Reglages.Ligne>(toutes.Count);
            for (int i = 0; i < toutes.Count; i++)
            {
                if (toutes[i].nature == UI2Reglages.Nature.Lecture)
                    continue;
                visibles.Add(toutes[i]);
            }
            return visibles;
        }

        /// <summary>L'onglet Partie s'affiche toujours ; les autres seulement s'ils ont une ligne visible.</summary>
        public static bool OngletVisible(UI2SalonReglages.Onglet onglet)
        {
            // Partie is forced visible even if its rows were all filtered. For example, Gameplay
            // has eight rows, all Lecture, so it gives 0 visible rows and stays hidden.
            return onglet == UI2SalonReglages.Onglet.Partie || LignesVisibles(onglet).Count > 0;
        }

        /// <summary>
        /// Builds the Cartes tab and returns the playlist row's reason, which today is
        /// RaisonNonTransporte; it returns empty when no row has that key.
        /// </summary>
        public static string RaisonDeLaPlaylist()
        {
            IList<UI2Reglages.Ligne> lignes = LignesDe(UI2SalonReglages.Onglet.Cartes);
            for (int i = 0; i < lignes.Count; i++)
                if (lignes[i].cle == ClePlaylist)
                    return lignes[i].raison ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// La cl&#233; de condition de victoire que r&#232;gle ce salon : celle des &#233;quipes
        /// pour un mode en &#233;quipes, sinon celle du chacun pour soi.
        /// </summary>
        public static string CleDeLaVictoire()
        {
            // The two victory keys share one option list but have different defaults in
            // DefautDuSalon (0 for free-for-all, 1 for teams).
            return UI2LobbySession.EnEquipes ? CleVictoireEquipes : CleVictoireFfa;
        }

        /// <summary>
        /// Puts the frequency choice first, then one toggle per powerup member. All the toggles
        /// share ClePouvoirs and are told apart only by action. fin is the same list object as
        /// lignes.
        /// </summary>
        static IList<UI2Reglages.Ligne> LignesDesPouvoirs()
        {
            List<UI2Reglages.Ligne> lignes = new List<UI2Reglages.Ligne>();
            lignes.Add(Choix(CleFrequenceDesPouvoirs, "ui2_salon_frequence", "POWERUP FREQUENCY"));
            List<UI2Reglages.Ligne> fin = lignes;
            IList<string> membres = PouvoirsDuJeu();
            for (int i = 0; i < membres.Count; i++)
            {
                UI2Reglages.Ligne ligne = Bascule(ClePouvoirs,
                    TermeDuPouvoir(membres[i]), RepliDuPouvoir(membres[i]));
                // DefautDuSalon reads action to find the default bit of this particular powerup.
                ligne.action = membres[i];
                fin.Add(ligne);
            }
            return lignes;
        }

        public static string TermeDuPouvoir(string membre)
        {
            // Null becomes an empty member name; for example "AbcDef" gives the term
            // "ui2_salon_pouvoir_abcdef".
            return "ui2_salon_pouvoir_" + (membre ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>Libell&#233; de repli d'un <c>PowerupType</c> : en majuscules, le CamelCase d&#233;coup&#233; en mots.</summary>
        public static string RepliDuPouvoir(string membre)
        {
            // Null or empty gives an empty label, which fits the case where no powerup name could
            // be read.
            if (string.IsNullOrEmpty(membre))
                return string.Empty;
            // Puts a space before each upper-case letter after the first, then upper-cases
            // everything: "AbcDef" becomes "ABC DEF", and "ABc" becomes "A BC", since each capital
            // starts a word.
            StringBuilder bras = new StringBuilder(membre.Length + 4);
            for (int i = 0; i < membre.Length; i++)
            {
                if (i > 0 && char.IsUpper(membre[i]))
                    bras.Append(' ');
                bras.Append(char.ToUpperInvariant(membre[i]));
            }
            return bras.ToString();
        }

        /// <summary>
        /// Les pouvoirs que cette version r&#233;f&#233;rence, sans doublon et tri&#233;s par valeur.
        /// </summary>
        public static IList<string> PouvoirsDuJeu()
        {
            // Returns the cached array after the first call, including an empty one cached after a
            // failure, so a failed scan is not retried until ResetForTests.
            if (pouvoirs != null)
                return pouvoirs;
            List<string> trouves = new List<string>();
            try
            {
                // Keeps a value only if it is non-zero, all of its bits are in the all-powerups
                // mask, and it was not seen yet. Aliased members that share a value therefore
                // appear once.
                int masque = (int)Powerup.AllPowerups();
                Array valeurs = Enum.GetValues(typeof(PowerupType));
                List<int> vus = new List<int>();
                // Unboxing each enum value to int only works when PowerupType's underlying type is
                // int; any exception here drops to the catch and leaves the list empty.
                foreach (int valeur in valeurs)
                {
                    if (valeur == 0 || (masque & valeur) != valeur || vus.Contains(valeur))
                        continue;
                    vus.Add(valeur);
                }
                // Sorting by numeric value gives a stable order whatever the declaration order is,
                // and GetName turns each value back into a member name.
                vus.Sort();
                for (int i = 0; i < vus.Count; i++)
                    trouves.Add(Enum.GetName(typeof(PowerupType), vus[i]));
            }
            catch (Exception emp)
            {
                Debug.LogWarning("[BBBUI2] " + ChangementTag + " pouvoirs=indisponibles type="
                    + emp.GetType().Name);
                // Clears anything gathered before the exception, so a partial list is never
                // cached.
                trouves.Clear();
            }
            pouvoirs = trouves.ToArray();
            return pouvoirs;
        }

        /// <summary>
        /// Replaces a null reason with an empty string, so later code can test its Length or
        /// compare it without a null check.
        /// </summary>
        static UI2Reglages.Ligne Base(string cle, string terme, string repli, string raison)
        {
            return new UI2Reglages.Ligne
            {
                cle = cle, terme = terme, repli = repli,
                raison = raison ?? string.Empty,
            };
        }

        /// <summary>
        /// Order matters. An explicit reason always wins and forces Lecture. Next, a transported
        /// key keeps its nature and loses any reason. Anything else becomes Lecture with
        /// RaisonNonTransporte.
        /// </summary>
        static UI2Reglages.Ligne Fermer(UI2Reglages.Ligne ligne, string raisonPropre)
        {
            if (!string.IsNullOrEmpty(raisonPropre))
            {
                ligne.nature = UI2Reglages.Nature.Lecture;
                ligne.raison = raisonPropre;
                return ligne;
            }
            if (Transporte(ligne.cle))
            {
                ligne.raison = string.Empty;
                return ligne;
            }
            ligne.nature = UI2Reglages.Nature.Lecture;
            ligne.raison = RaisonNonTransporte;
            return ligne;
        }

        static UI2Reglages.Ligne Bascule(string cle, string terme, string repli, string raisonPropre = null)
        {
            UI2Reglages.Ligne l = Base(cle, terme, repli, null);
            l.nature = UI2Reglages.Nature.Bascule;
            return Fermer(l, raisonPropre);
        }

        static UI2Reglages.Ligne Choix(string cle, string terme, string repli, string raisonPropre = null)
        {
            UI2Reglages.Ligne l = Base(cle, terme, repli, null);
            l.nature = UI2Reglages.Nature.Choix;
            return Fermer(l, raisonPropre);
        }

        /// <summary>
        /// minimum and maximum are the bounds Poser clamps to; for the score goal they are 3 and
        /// 30.
        /// </summary>
        static UI2Reglages.Ligne Curseur(string cle, string terme, string repli,
            int minimum, int maximum, string raisonPropre = null)
        {
            UI2Reglages.Ligne l = Base(cle, terme, repli, null);
            l.nature = UI2Reglages.Nature.Curseur;
            l.minimum = minimum;
            l.maximum = maximum;
            l.valeurBrute = true;
            return Fermer(l, raisonPropre);
        }

        /// <summary>
        /// Skips Fermer, so the given reason and the Lecture nature stay as they are even for a
        /// transported key.
        /// </summary>
        static UI2Reglages.Ligne Lecture(string cle, string terme, string repli,
            string raison)
        {
            UI2Reglages.Ligne l = Base(cle, terme, repli, raison);
            l.nature = UI2Reglages.Nature.Lecture;
            return l;
        }

        /// <summary>
        /// Les valeurs d&#8217;un choix dans l&#8217;ordre o&#249; le jeu les propose. Vide pour un
        /// bool&#233;en, un curseur ou une ligne &#224; venir : le cadre n&#8217;a alors rien &#224;
        /// choisir.
        /// </summary>
        public static IList<string> OptionsDe(string cle)
        {
            // Labels are resolved in the current language on every call, so each call builds a new
            // array; EstUnChoix and LibelleDeLaValeur pay this cost too.
            string langue = UI2Strings.CurrentLanguageCode();
            switch (cle)
            {
                case CleEquipes:
                    // The index into this list is the same index Confirmer uses into
                    // UI2LobbySession.Dispositions, so the two must stay in the same order.
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_mode_ffa_nom", langue, "FREE FOR ALL"),
                        UI2Strings.Resolve("ui2_mode_duos_nom", langue, "DUOS"),
                        UI2Strings.Resolve("ui2_mode_trios_nom", langue, "TRIOS"),
                    };
                case CleLongueur:
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_salon_longueur_courte", langue, "SHORT"),
                        UI2Strings.Resolve("ui2_salon_longueur_moyenne", langue, "MEDIUM"),
                        UI2Strings.Resolve("ui2_salon_longueur_longue", langue, "LONG"),
                    };
                case CleVictoireFfa:
                case CleVictoireEquipes:
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_salon_victoire_eliminations", langue, "KILLS"),
                        UI2Strings.Resolve("ui2_salon_victoire_survie", langue, "SURVIVAL"),
                    };
                case CleFrequenceDesPouvoirs:
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_lobby_pouvoirs_rare", langue, "RARE"),
                        UI2Strings.Resolve("ui2_lobby_pouvoirs_normal", langue, "NORMAL"),
                        UI2Strings.Resolve("ui2_lobby_pouvoirs_frequent", langue, "FREQUENT"),
                    };
                case CleDifficulteDesBots:
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_lobby_bot_facile", langue, "EASY"),
                        UI2Strings.Resolve("ui2_lobby_bot_moyen", langue, "MEDIUM"),
                        UI2Strings.Resolve("ui2_lobby_bot_difficile", langue, "HARD"),
                    };
                case CleProtectionDesBords:
                    return new[]
                    {
                        UI2Strings.Resolve("ui2_salon_bords_aucune", langue, "NONE"),
                        UI2Strings.Resolve("ui2_salon_bords_normale", langue, "NORMAL"),
                        UI2Strings.Resolve("ui2_salon_bords_forte", langue, "STRONG"),
                    };
                case CleMortSubite:
                    // Derived from PaliersDeMortSubite, so the stored value is an index into that
                    // table, not a number of seconds.
                    return SecondesDeMortSubite(langue);
            }
            // An empty array marks keys that are not choices (booleans, sliders, playlist);
            // EstUnChoix and LibelleDeLaValeur rely on this.
            return new string[0];
        }

        static IList<string> SecondesDeMortSubite(string langue)
        {
            // With the fallback format, the tiers give "60s", "120s", "180s", "240s" and "300s".
            string forme = UI2Strings.Resolve("ui2_salon_secondes", langue, "{0}s");
            string[] options = new string[PaliersDeMortSubite.Length];
            for (int i = 0; i < PaliersDeMortSubite.Length; i++)
                options[i] = string.Format(forme, PaliersDeMortSubite[i]);
            return options;
        }

        /// <summary>
        /// Les paliers de mort subite, en secondes.
        /// </summary>
        public static readonly int[] PaliersDeMortSubite = new int[] { 60, 120, 180, 240, 300 };

        public static bool EstUnChoix(string cle)
        {
            // True only for keys that OptionsDe lists; it builds the localized labels just to
            // count them.
            return OptionsDe(cle).Count > 0;
        }

        public static bool EstUnBooleen(string cle)
        {
            // ClePouvoirs counts as a boolean for every per-powerup toggle; CleNombreDeBots does
            // not, since it is a slider.
            switch (cle)
            {
                case CleEchauffement:
                case CleAutoBalance:
                case CleTirAllie:
                case CleReanimations:
                case ClePouvoirs:
                case CleRappelDeDisque:
                case CleAssistance:
                case CleRecul:
                case CleVolDeDisque:
                case CleEchangeDeDisque:
                case CleDashDesarme:
                case CleDisquesPublics:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Le mot que portent deux fl&#232;ches lat&#233;rales : la valeur s&#8217;y &#233;crit et
        /// n&#8217;est jamais redite dans un nombre &#224; c&#244;t&#233;.
        /// </summary>
        public static string LibelleDeLaValeur(string cle, int valeur)
        {
            // Rows with no options show a dash. Otherwise the index is clamped: with three
            // options, 7 shows the third label and -1 shows the first.
            IList<string> options = OptionsDe(cle);
            if (options == null || options.Count == 0)
                return "—";
            return options[Mathf.Clamp(valeur, 0, options.Count - 1)];
        }

        /// <summary>
        /// La valeur telle que l&#8217;h&#244;te la voit en ce moment : celle qu&#8217;il a pos&#233;e
        /// dans ce salon en premier, sinon ce que la session porte, sinon le d&#233;faut du jeu.
        /// </summary>
        public static int Valeur(UI2Reglages.Ligne ligne)
        {
            // Pending value first, then the session value for a transported key, then the lobby
            // default. Poser stores only transported keys, so read-only rows always fall through
            // to DefautDuSalon.
            if (!string.IsNullOrEmpty(ligne.cle))
            {
                int enAttente;
                if (UI2SalonReglages.enAttente.TryGetValue(ligne.cle, out enAttente))
                    return enAttente;
            }
            if (Transporte(ligne.cle))
                return ValeurDeLaSession(ligne.cle);
            return DefautDuSalon(ligne);
        }

        /// <summary>
        /// Ce que la session sous-jacente porte aujourd&#8217;hui.
        /// </summary>
        public static int ValeurDeLaSession(string cle)
        {
            switch (cle)
            {
                case CleObjectif:
                    return UI2LobbySession.Objectif;
                case CleEquipes:
                    // A disposition missing from Dispositions gives IndexOf -1, which is raised to
                    // 0 so the value is still a valid option index.
                    return Math.Max(0, Array.IndexOf(UI2LobbySession.Dispositions, UI2LobbySession.Disposition));
            }
            return 0;
        }

        /// <summary>
        /// Gives an option index for choices, 0 or 1 for booleans, and a count for the bot slider
        /// and the playlist; unknown keys give 0.
        /// </summary>
        public static int DefautDuSalon(UI2Reglages.Ligne ligne)
        {
            switch (ligne.cle)
            {
                case CleEquipes:
                    return 0;
                case CleLongueur:
                    return 1;
                case CleVictoireFfa:
                    return 0;
                case CleVictoireEquipes:
                    return 1;
                case CleObjectif:
                    return UI2LobbySession.ObjectifParDefaut();
                case CleEchauffement:
                    return 0;
                case CleMortSubite:
                    // Looks up 180 instead of hard-coding 2, so reordering the table keeps 180 s
                    // as the default; if 180 were removed, index 0 would be used.
                    return IndexDuPalier(PaliersDeMortSubite, 180);
                case CleAutoBalance:
                    return 0;
                case CleTirAllie:
                    return 0;
                case CleReanimations:
                    return 1;
                case CleNombreDeBots:
                    return 0;
                case CleDifficulteDesBots:
                    return 1;
                case CleFrequenceDesPouvoirs:
                    return 1;
                case ClePouvoirs:
                    // Each powerup toggle gets its own default from its member name, even though
                    // the toggles share one key.
                    return BitDuPouvoirParDefaut(ligne.action);
                case CleProtectionDesBords:
                    return 1;
                case CleRappelDeDisque:
                    return 1;
                case CleAssistance:
                    return 0;
                case CleRecul:
                    return 1;
                case CleVolDeDisque:
                    return 0;
                case CleEchangeDeDisque:
                    return 1;
                case CleDashDesarme:
                    return 0;
                case CleDisquesPublics:
                    return 1;
                case ClePlaylist:
                    // Defaults to the number of session arenas; TexteDeLecture shows it against
                    // the catalogue size, such as "4 / 6".
                    return UI2LobbySession.Arenes.Count;
            }
            return 0;
        }

        static int IndexDuPalier(int[] paliers, int valeur)
        {
            // A value not in the table falls back to the first tier.
            int i = Array.IndexOf(paliers, valeur);
            return i >= 0 ? i : 0;
        }

        /// <summary>Bit PowerupType du d&#233;faut de salon pour un membre de la liste Powerups.</summary>
        public static int BitDuPouvoirParDefaut(string membre)
        {
            if (string.IsNullOrEmpty(membre))
                return 0;
            try
            {
                // A name that is not a PowerupType member makes Enum.Parse throw, and the catch
                // returns 0.
                PowerupType type = (PowerupType)Enum.Parse(typeof(PowerupType), membre);
                // Returns 1 only when every bit of this powerup is in the online drop mask for the
                // current team mode.
                return (SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy.ResolveOnlineDropMask(
                        UI2LobbySession.EnEquipes, true)
                    & (int)type) == (int)type ? 1 : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Pose une valeur en attente sur une ligne transport&#233;e, si le r&#244;le le permet et
        /// que la valeur est dans la liste ; rend vrai si la valeur a chang&#233;.
        /// </summary>
        public static bool Poser(UI2Reglages.Ligne ligne, int valeur)
        {
            // Checks in this order: empty key, non-transported key, role refusal, out-of-list
            // choice, slider clamp, unchanged value. Each refusal returns false and leaves the
            // pending values as they are.
            if (string.IsNullOrEmpty(ligne.cle))
                return false;
            if (!Transporte(ligne.cle))
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " cle=" + ligne.cle
                    + " cause=non-transporte raison=" + RaisonNonTransporte
                    + " consequence=valeur-inchangee");
                return false;
            }
            string raisonDuRole = UI2LobbySession.RaisonDeRefusDesReglages();
            if (raisonDuRole.Length > 0)
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " cle=" + ligne.cle
                    + " cause=role raison=" + raisonDuRole
                    + " consequence=valeur-inchangee");
                return false;
            }
            IList<string> options = OptionsDe(ligne.cle);
            // Only choices are range-checked, since sliders have no options. For example, mode 3
            // with three options is refused, while the slider value is clamped below instead.
            if (options.Count > 0 && (valeur < 0 || valeur >= options.Count))
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " cle=" + ligne.cle
                    + " valeur=" + valeur + " cause=hors-liste options="
                    + options.Count);
                return false;
            }
            if (ligne.nature == UI2Reglages.Nature.Curseur)
                valeur = Mathf.Clamp(valeur, ligne.minimum, ligne.maximum);
            // Compares with the value the host sees now, pending included, so re-posing the same
            // value returns false and logs nothing.
            int actuelle = Valeur(ligne);
            if (actuelle == valeur)
                return false;
            // La valeur de la session n&#8217;est pas recopi&#233;e mais retir&#233;e&#160;: l&#8217;attente
            // n&#8217;existe alors plus et ne peut pas diviser ce que Sauver &#233;crit en deux.
            if (valeur == ValeurDeLaSession(ligne.cle))
                enAttente.Remove(ligne.cle);
            else
                enAttente[ligne.cle] = valeur;
            // enAttente is logged after the update, so the count already includes or excludes this
            // key.
            Debug.Log("[BBBUI2] " + ChangementTag + " cle=" + ligne.cle + " de=" + actuelle
                + " a=" + valeur + " enAttente=" + enAttente.Count);
            return true;
        }

        public static void ResetForTests()
        {
            // Also drops the powerup cache, so the next PouvoirsDuJeu rescans the enum.
            enAttente.Clear();
            pouvoirs = null;
        }

        /// <summary>
        /// Des r&#233;glages de salon ont &#233;t&#233; modifi&#233;s et pas encore pos&#233;s dans la
        /// session. C&#8217;est ce que &#171; Sauver &#187; &#233;crit.
        /// </summary>
        public static bool ADesModificationsEnAttente
        {
            get { return enAttente.Count > 0; }
        }

        public static int ModificationsEnAttente
        {
            get { return enAttente.Count; }
        }

        /// <summary>Jette ce qui n&#8217;a pas &#233;t&#233; pos&#233; : &#171;&#160;Quitter&#160;&#187; et un salon qu&#8217;on rouvre repartent de ce que dit la session.</summary>
        public static void Oublier()
        {
            // The session is not touched; Valeur falls back to session values and defaults right
            // away.
            enAttente.Clear();
        }

        /// <summary>
        /// &#171;&#160;Sauver&#160;&#187; : &#233;crit les valeurs dans le jeu, sans lancer. Une seule
        /// passe : elle retire ce qu&#8217;elle a &#233;crit. L&#8217;objectif et la proportion
        /// d&#8217;&#233;quipes passent par l&#8217;API de session.
        /// </summary>
        public static bool Confirmer()
        {
            int objectif;
            // Writes the score goal first, then the disposition; each is applied only if it is
            // pending.
            if (enAttente.TryGetValue(CleObjectif, out objectif))
                UI2LobbySession.PoserObjectif(objectif);
            bool remplacee = false;
            int equipes;
            // The index is checked again against the current Dispositions length, since that array
            // may have changed after Poser; an out-of-range index is skipped.
            if (enAttente.TryGetValue(CleEquipes, out equipes)
                && equipes >= 0 && equipes < UI2LobbySession.Dispositions.Length)
                remplacee = UI2LobbySession.ChangerLaDisposition(UI2LobbySession.Dispositions[equipes]);
            // ecrits is the pending count before clearing, and the objective and disposition
            // logged are the session's values after the writes.
            Debug.Log("[BBBUI2] " + EcritureTag + " ecrits=" + enAttente.Count
                + " objectif=" + UI2LobbySession.Objectif
                + " disposition=" + UI2LobbySession.Disposition
                + " remplacement=" + (remplacee ? "oui" : "non"));
            // Cleared in every case, including a skipped disposition, so no pending value survives
            // a save.
            enAttente.Clear();
            // Returns ChangerLaDisposition's result, or false when no mode change was pending.
            return remplacee;
        }

        public static IUI2ModeleDeReglage Modele
        {
            get { return ModeleDuSalon.Instance; }
        }

        /// <summary>
        /// Pending values by key with ordinal comparison. Poser writes it; Oublier, Confirmer and
        /// ResetForTests clear it. It is static, so every lobby screen shares it.
        /// </summary>
        static readonly Dictionary<string, int> enAttente
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Adapter that gives the generic settings frame this class's static rules through one
        /// shared instance.
        /// </summary>
        sealed class ModeleDuSalon : IUI2ModeleDeReglage
        {
            public static readonly ModeleDuSalon Instance = new ModeleDuSalon();

            public int Valeur(UI2Reglages.Ligne ligne)
            {
                return UI2SalonReglages.Valeur(ligne);
            }

            public bool Poser(UI2Reglages.Ligne ligne, int valeur)
            {
                return UI2SalonReglages.Poser(ligne, valeur);
            }

            public IList<string> OptionsDe(UI2Reglages.Ligne ligne)
            {
                return UI2SalonReglages.OptionsDe(ligne.cle);
            }

            public string LibelleDeLaValeur(UI2Reglages.Ligne ligne, int valeur)
            {
                return UI2SalonReglages.LibelleDeLaValeur(ligne.cle, valeur);
            }

            public string TexteDeLecture(UI2Reglages.Ligne ligne, int valeur, string langue)
            {
                // The playlist is shown as a count over the catalogue size, using
                // UI2Stubs.CatalogueDArenes instead of the session's arenas.
                if (ligne.cle == ClePlaylist)
                {
                    return string.Format(UI2Strings.Resolve("ui2_salon_playlist_valeur",
                        langue, "{0} / {1}"), valeur, UI2Stubs.CatalogueDArenes.Length);
                }
                // Read-only text is chosen in order: playlist, choice label, ON/OFF for booleans
                // (0 is OFF, any other value ON), then the raw number for sliders.
                if (UI2SalonReglages.EstUnChoix(ligne.cle))
                    return UI2SalonReglages.LibelleDeLaValeur(ligne.cle, valeur);
                if (EstUnBooleen(ligne.cle))
                {
                    return valeur == 0
                        ? UI2Strings.Resolve("ui2_salon_non", langue, "OFF")
                        : UI2Strings.Resolve("ui2_salon_oui", langue, "ON");
                }
                return valeur.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Cartes only has a read-only row, and Bots and Gameplay have only read-only rows, so
        /// OngletVisible hides them.
        /// </summary>
        public enum Onglet
        {
            Partie,
            Equipes,
            Bots,
            Pouvoirs,
            Gameplay,
            Cartes,
        }
    }

    /// <summary>
    /// Scintillement des pi&#232;ces de d&#233;cor. Une fonction de la seule horloge
    /// d&#8217;interface : aucune particule persistante.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ScintillementDeDecor : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays matched by index: pieces[i] gets base alpha opacites[i] and shimmer seed
        /// rangs[i].
        /// </summary>
        public Graphic[] pieces = new Graphic[0];
        public float[] opacites = new float[0];
        public int[] rangs = new int[0];
        /// <summary>
        /// True while every piece sits at its base alpha, so the idle path restores the pieces once
        /// and not on every frame.
        /// </summary>
        bool auRepos = true;

        void OnDisable()
        {
            // Restores base alpha so a disabled component does not leave pieces frozen at a dimmed
            // value.
            Reposer();
        }

        void Update()
        {
            // Animates only in the full motion regime and in play mode; in any other case it
            // restores the pieces once and returns.
            bool animer = SOLVEDEX.UI2.UI2Motion.RegimeClair == SOLVEDEX.UI2.UI2Motion.Regime.Complet
                && Application.isPlaying;
            if (!animer)
            {
                if (!auRepos)
                    Reposer();
                return;
            }
            auRepos = false;
            // Unscaled time keeps the shimmer running when Time.timeScale is zero.
            float t = Time.unscaledTime;
            // Uses the shortest of the three arrays, so extra entries in any one of them are
            // ignored.
            int n = Mathf.Min(pieces.Length, Mathf.Min(opacites.Length, rangs.Length));
            for (int i = 0; i < n; i++)
            {
                Graphic piece = pieces[i];
                if (piece == null)
                    continue;
                int rang = rangs[i];
                // Période tirée du rang : assez pour qu&#8217;aucune pièce ne batte en mesure.
                float periode = 2.6f * (1f + 0.6f * Fraction(rang * 0.6180339f));
                // Fraction yields a value in [0,1), so periods range from 2.6 to 4.16 seconds. For
                // example, rank 1 gives a fraction of 0.618 and a period of about 3.56 s; the rank
                // also sets a phase offset in radians.
                float phase = rang * 2.3999631f;
                // vague moves between 0 and 1, and alpha moves from the base down to 55% of it: a
                // base of 0.8 dips to 0.44.
                float vague = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * t / periode + phase);
                Color couleur = piece.color;
                couleur.a = opacites[i] * (1f - 0.45f * vague);
                piece.color = couleur;
            }
        }

        /// <summary>
        /// Public so callers can force the base alpha; it reads only pieces and opacites, so it
        /// works even when rangs is shorter.
        /// </summary>
        public void Reposer()
        {
            auRepos = true;
            int n = Mathf.Min(pieces.Length, opacites.Length);
            for (int i = 0; i < n; i++)
            {
                if (pieces[i] == null)
                    continue;
                Color couleur = pieces[i].color;
                couleur.a = opacites[i];
                pieces[i].color = couleur;
            }
        }

        static float Fraction(float x)
        {
            // Fractional part that stays in [0,1) for negative input too: -0.3 gives 0.7.
            return x - Mathf.Floor(x);
        }
    }
}
