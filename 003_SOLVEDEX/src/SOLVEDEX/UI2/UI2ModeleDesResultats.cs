/*
 * Turns the end-of-match state into a display model for the results screen, with texts resolved in
 * the player's language. Lire gathers the match rows or teams, the match receipt, progression,
 * wallet, pass, ranked season, level track and served challenges into an Entrees snapshot.
 * Composer then builds a Modele from that snapshot alone: the player list, the verdict, the title,
 * the seat layout, the rank block, the four reward tiles and the two side lists. Repartir is
 * separate and pure: it computes the horizontal centres of the five plates around the local
 * player. Nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    public static class UI2ModeleDesResultats
    {
        /// <summary>
        /// Size of the seat array built by PlacerLesJoueurs: the local player plus at most five
        /// others.
        /// </summary>
        public const int Sieges = 6;
        /// <summary>
        /// Upper bound on the rows that DefisAvances returns; completed challenges are kept first.
        /// </summary>
        public const int DefisAvancesMax = 3;
        /// <summary>
        /// Fraction of the gap `jour` that Repartir treats as the smallest allowed space between
        /// two plates in one stack. For example, with jour = 20 the minimum is 5.
        /// </summary>
        public const float JourMinEntreLesPlaques = 0.25f;

        /// <summary>
        /// Reads the live sources once and copies them into an Entrees, so that Composer and its
        /// helpers work on one consistent snapshot. The receipt is fetched first because both
        /// `aUnRecu` and the receipt's own mode feed several fields below.
        /// </summary>
        public static UI2ModeleDesResultats.Entrees Lire()
        {
            // When no receipt exists, `recu` holds whatever the out parameter gave, and every
            // later use of `recu` is guarded by `aUnRecu`.
            bool aUnRecu = UI2Recus.TryRecuDeLaPartie(out UI2Recus.Recu recu);
            UI2Progression.ResumePasse passe = default;
            // The pass counts as served only if a provider exists, it returns a pass, and the tier
            // needs more than zero XP. Because of that last check, TuilePasse can divide by
            // `xpPourLePalier` without testing it again.
            bool passeServi = UI2Progression.Fournisseur != null
                && UI2Progression.Fournisseur.TryLirePasse(out passe) && passe.xpPourLePalier > 0;
            // The mode key is chosen in this order: the last queue played when that is non-empty,
            // then the receipt's mode, then the active mode. The match counts as finished if it
            // has a match id or at least one match row. The tier is forced to 0 when the pass is
            // not served, but the two pass XP figures are copied as they stand. The eligibility
            // fields are read from `saison` even when TryLire fails, so they then carry whatever
            // the out parameter holds.
            return new UI2ModeleDesResultats.Entrees
            {
                langue = UI2Strings.CurrentLanguageCode(),
                enEquipes = UI2Stubs.MatchEnEquipes,
                lignes = UI2Stubs.LignesDeMatch,
                equipes = UI2Stubs.MatchEnEquipes ? UI2Stubs.EquipesDeMatch : null,
                estLocale = UI2Stubs.EstLaLigneLocale,
                siegeLocal = UI2Stubs.SiegeLocalDeLaPartie,
                aUnRecu = aUnRecu,
                recu = recu,
                partieTerminee = UI2Recus.MatchIdDeLaPartie.Length > 0
                    || UI2Stubs.LignesDeMatch != null && UI2Stubs.LignesDeMatch.Count > 0,
                modeCle = UI2Matchmaking.DerniereFileJouee.Length > 0
                    ? UI2Matchmaking.DerniereFileJouee
                    : (aUnRecu && !string.IsNullOrEmpty(recu.mode) ? recu.mode : UI2Matchmaking.ModeActif),
                progressionServie = UI2EtatVisible.DonneeAffichable("progression"),
                niveau = UI2Stubs.Rang,
                xpCourant = UI2Stubs.XpCourant,
                xpPalier = UI2Stubs.XpPalier,
                portefeuilleServi = UI2EtatVisible.DonneeAffichable("wallet"),
                pieces = UI2Stubs.Or,
                passeServi = passeServi,
                palier = passeServi ? passe.palierCourant : 0,
                xpDansLePalier = passe.xpDansLePalier,
                xpPourLePalier = passe.xpPourLePalier,
                saisonServie = UI2SaisonClassee.TryLire(out UI2SaisonClassee.Donnees saison) && saison.aUneSaisonCourante,
                eligible = saison.eligible,
                matchsDuMode = saison.matchsDuMode,
                matchsPourEligibilite = saison.matchsPourEligibilite,
                piste = UI2RecompensesDeNiveau.Courante,
                defisServis = LesDefisServis(),
            };
        }

        /// <summary>
        /// Puts the served challenges of the three cadences into one list, in the order daily,
        /// weekly, season. A cadence that returns null adds nothing. TryDefi keeps the first match
        /// it finds, so this order decides which challenge wins when a key appears in several
        /// cadences.
        /// </summary>
        private static List<UI2Progression.Defi> LesDefisServis()
        {
            List<UI2Progression.Defi> defis = new List<UI2Progression.Defi>();
            UI2Progression.Cadence[] cadences =
            {
                UI2Progression.Cadence.Quotidien,
                UI2Progression.Cadence.Hebdomadaire,
                UI2Progression.Cadence.Saison,
            };
            for (int i = 0; i < cadences.Length; i++)
            {
                IList<UI2Progression.Defi> defisServis = UI2Progression.Defis(cadences[i]);
                if (defisServis != null)
                {
                    defis.AddRange(defisServis);
                }
            }
            return defis;
        }

        /// <summary>
        /// Builds the whole model from the snapshot. The order of the steps matters. The verdict
        /// needs the player list and the local index. The title and subtitle need the verdict, the
        /// rank and the mode name. TuilesDe reads `niveauxFranchis` and `jalons`, and TuilePieces
        /// reads the verdict and the rank, so all of these are set before the tiles are built.
        /// </summary>
        public static UI2ModeleDesResultats.Modele Composer(UI2ModeleDesResultats.Entrees e)
        {
            // An empty or null language falls back to "fr" for every lookup below.
            string langue = string.IsNullOrEmpty(e.langue) ? "fr" : e.langue;
            UI2ModeleDesResultats.Modele m = new UI2ModeleDesResultats.Modele
            {
                enEquipes = e.enEquipes,
                mode = NomDuMode(e.modeCle, langue),
            };

            // Players marked absent are dropped here, so `participants` counts only the players
            // who are present. In team mode the players are grouped by team, with the teams in
            // rank order.
            List<UI2ModeleDesResultats.Joueur> tous = e.enEquipes
                ? JoueursDesEquipes(e)
                : JoueursDeLaMelee(e);
            m.classement = tous.ToArray();
            m.participants = tous.Count;

            // Only the first player marked local is used. When no player is local, the index is
            // -1, the rank becomes 0 and VerdictDe returns SansResultat.
            int indexLocal = tous.FindIndex(j => j.local);
            m.rangDuJoueur = indexLocal >= 0 ? tous[indexLocal].rang : 0;
            m.verdict = VerdictDe(tous, indexLocal);
            m.titre = TitreDe(m.verdict, m.enEquipes, m.rangDuJoueur, langue);

            // The crown is placed on the seats after they are filled, and only when the local
            // player lost.
            m.places = PlacerLesJoueurs(tous, indexLocal);
            PoserLaCouronne(m.places, m.verdict);
            m.cote = CoteDe(e, langue);
            // The "Ranked ·" prefix depends on the receipt's ranked flag, not on whether the rank
            // block is visible.
            m.sousTitre = SousTitreDe(m, e.aUnRecu && e.recu.partieClassee, langue);
            m.niveauxFranchis = e.aUnRecu
                ? (IList<int>)UI2RecompensesDeNiveau.NiveauxFranchis(e.recu)
                : new int[0];
            m.jalons = e.aUnRecu
                ? (IList<UI2JalonDeNiveau>)UI2RecompensesDeNiveau.JalonsFranchis(e.recu, e.piste)
                : new UI2JalonDeNiveau[0];
            // Without a credited receipt all four tiles stay invisible, and `message` carries the
            // band text instead.
            m.tuiles = TuilesDe(e, m, langue, out string message);
            m.messageDeBande = message;
            // In a match that is neither shown as ranked nor flagged ranked on the receipt, the
            // replay line is simply the mode name. Otherwise it uses the rank block's replay line,
            // for example "Ranked · Leaf", and falls back to plain "Ranked" when that line is
            // empty.
            m.ligneDeRejouer = !m.cote.visible && !(e.aUnRecu && e.recu.partieClassee)
                ? m.mode
                : (string.IsNullOrEmpty(m.cote.ligneDeRejouer)
                    ? UI2Strings.Resolve("ui2_ecrin_mode_classe", langue, "Ranked")
                    : m.cote.ligneDeRejouer);
            m.momentsEnAttente = UI2FileDesMoments.Compte;
            m.detailDesGains = DetailDesGains(e, langue);
            m.defisAvances = DefisAvances(e, langue);
            return m;
        }

        /// <summary>
        /// Lists what the match earned, line by line, from the receipt's detail. Each kept line
        /// shows a coin amount and/or a pass XP amount. The account XP of every detail line is
        /// added up and shown as one closing line. Without a receipt, or when the match was not
        /// credited, the result is empty.
        /// </summary>
        public static UI2ModeleDesResultats.LigneDeFlanc[] DetailDesGains(
            UI2ModeleDesResultats.Entrees e, string langue)
        {
            List<UI2ModeleDesResultats.LigneDeFlanc> lignes =
                new List<UI2ModeleDesResultats.LigneDeFlanc>();
            // Returning an empty array rather than null lets callers read the length without a
            // null check.
            if (!e.aUnRecu || !e.recu.credite)
            {
                return lignes.ToArray();
            }
            IList<UI2Recus.LigneDetail> detail = UI2Recus.Detailler(e.recu);
            int xpCompte = 0;
            for (int i = 0; i < detail.Count; i++)
            {
                UI2Recus.LigneDetail ligne = detail[i];
                // Account XP is added before the origin is checked, so a line that is skipped
                // later still counts toward the closing "Account XP" total.
                xpCompte += ligne.xpCompte;
                string libelle;
                switch (ligne.origine)
                {
                    case UI2Recus.OrigineDetail.Partie:
                        libelle = UI2Strings.Resolve("ui2_resultats_gain_partie", langue,
                            "Match");
                        break;
                    case UI2Recus.OrigineDetail.VictoireDuJour:
                        libelle = UI2Strings.Resolve("ui2_resultats_gain_victoire_du_jour",
                            langue, "Daily win");
                        break;
                    case UI2Recus.OrigineDetail.Defi:
                        UI2Progression.Defi defi = ligne.defi;
                        libelle = UI2TextesServis.Resoudre(ligne.titresDuDefi, langue,
                            () => defi.repli ?? string.Empty);
                        break;
                    default:
                        // Detail lines of any other origin are left out of the list, although
                        // their account XP is already counted.
                        continue;
                }
                // A line that earned neither coins nor pass XP, or has no label, would show an
                // empty row, so it is skipped. For example, a match line with 0 coins and 40 pass
                // XP stays, showing "" and "+40 pass XP".
                if ((ligne.baps <= 0 && ligne.xpSaison <= 0) || string.IsNullOrEmpty(libelle))
                {
                    continue;
                }
                lignes.Add(new UI2ModeleDesResultats.LigneDeFlanc
                {
                    libelle = libelle,
                    pieces = ligne.baps > 0 ? "+" + UI2HubScreen.Nombre(ligne.baps) : string.Empty,
                    xp = ligne.xpSaison > 0
                        ? UI2Strings.Format("ui2_resultats_xp_de_passe", langue,
                            "+{0} pass XP", UI2HubScreen.Nombre(ligne.xpSaison))
                        : string.Empty,
                    jauge = -1f,
                });
            }
            // If every line was skipped and the account XP total is 0, no closing row is added and
            // the array may be empty.
            if (xpCompte > 0)
            {
                lignes.Add(new UI2ModeleDesResultats.LigneDeFlanc
                {
                    libelle = UI2Strings.Resolve("ui2_resultats_gain_compte", langue,
                        "Account XP"),
                    pieces = string.Empty,
                    xp = UI2Strings.Format("ui2_resultats_xp", langue, "+{0} XP",
                        UI2HubScreen.Nombre(xpCompte)),
                    jauge = -1f,
                });
            }
            return lignes.ToArray();
        }

        /// <summary>
        /// Lists the challenges that moved during this match. Each "quest_progress" grant whose key
        /// belongs to this match is matched to a served challenge. That challenge's current
        /// progress becomes a row with "x / y" text and a 0–1 fraction. Completed challenges come
        /// first and at most DefisAvancesMax rows are returned. Any missing input gives an empty
        /// array.
        /// </summary>
        public static UI2ModeleDesResultats.LigneDeFlanc[] DefisAvances(
            UI2ModeleDesResultats.Entrees e, string langue)
        {
            List<UI2ModeleDesResultats.LigneDeFlanc> lignes =
                new List<UI2ModeleDesResultats.LigneDeFlanc>();
            // The grants must be known as well as non-null. Otherwise an empty grant list could
            // not be told apart from grants that were never loaded.
            if (!e.aUnRecu || !e.recu.credite || !e.recu.octroisConnus
                || e.recu.octrois == null || e.defisServis == null)
            {
                return lignes.ToArray();
            }
            // Only grant keys that start with "match:<id>:account:" for this receipt's match id
            // are considered.
            string prefixe = "match:" + e.recu.matchId + ":account:";
            HashSet<string> dejaVus = new HashSet<string>(StringComparer.Ordinal);
            List<UI2ModeleDesResultats.LigneDeFlanc> terminees =
                new List<UI2ModeleDesResultats.LigneDeFlanc>();
            for (int i = 0; i < e.recu.octrois.Count; i++)
            {
                UI2Recus.Octroi ligne = e.recu.octrois[i];
                if (ligne.genre != "quest_progress"
                    || !DefiDeLaClef(ligne.clef, prefixe, out string defi, out string periode))
                {
                    continue;
                }
                // The key "challenge|period" is recorded as seen before the lookup. A second grant
                // for the same challenge and period is therefore skipped even if the first lookup
                // failed. A challenge whose target is 0 or less is skipped because its fraction
                // would need a division by that target.
                if (!dejaVus.Add(defi + "|" + periode)
                    || !TryDefi(e.defisServis, defi, periode, out UI2Progression.Defi trouve)
                    || trouve.cible <= 0)
                {
                    continue;
                }
                UI2Progression.Defi capture = trouve;
                // Progress is clamped to 0..target before it is shown. For example, 7 on a target
                // of 5 shows "5 / 5" with a fraction of 1.
                int courant = UnityEngine.Mathf.Clamp(trouve.courant, 0, trouve.cible);
                UI2ModeleDesResultats.LigneDeFlanc avance = new UI2ModeleDesResultats.LigneDeFlanc
                {
                    libelle = UI2Recus.TitreDuDefiTermine(e.recu, trouve, langue,
                        () => capture.repli ?? string.Empty),
                    progression = UI2HubScreen.Nombre(courant) + " / " +
                        UI2HubScreen.Nombre(trouve.cible),
                    jauge = (float)courant / (float)trouve.cible,
                    coche = trouve.complete,
                };
                if (string.IsNullOrEmpty(avance.libelle))
                {
                    continue;
                }
                (trouve.complete ? terminees : lignes).Add(avance);
            }
            // Completed rows go first and unfinished rows follow, each group in grant order. With
            // 2 completed and 3 unfinished challenges, the trim below keeps both completed rows
            // and the first unfinished one.
            terminees.AddRange(lignes);
            if (terminees.Count > DefisAvancesMax)
            {
                terminees.RemoveRange(DefisAvancesMax, terminees.Count - DefisAvancesMax);
            }
            return terminees.ToArray();
        }

        /// <summary>
        /// Splits a grant key into a challenge id and a period. The key must start with `prefixe`,
        /// and somewhere after that prefix it must contain ":quest:&lt;id&gt;:&lt;period&gt;". On
        /// any failure it returns false and both outputs are empty strings.
        /// </summary>
        public static bool DefiDeLaClef(string clef, string prefixe,
            out string defi, out string periode)
        {
            defi = periode = string.Empty;
            if (string.IsNullOrEmpty(clef) || !clef.StartsWith(prefixe, System.StringComparison.Ordinal))
            {
                return false;
            }
            const string marque = ":quest:";
            int depart = prefixe.Length;
            // The search starts at the end of the prefix, so the prefix's own trailing colon
            // cannot serve as the first colon of the marker. For example, with the prefix
            // "match:42:account:", the key "match:42:account:g:quest:wins:w7" gives "wins" and
            // "w7".
            int debut = clef.IndexOf(marque, depart, System.StringComparison.Ordinal);
            if (debut < 0)
            {
                return false;
            }
            string apres = clef.Substring(debut + marque.Length);
            int sep = apres.IndexOf(':');
            // A separator at position 0 would give an empty id, and one at the last character
            // would give an empty period. Both are rejected.
            if (sep <= 0 || sep >= apres.Length - 1)
            {
                return false;
            }
            defi = apres.Substring(0, sep);
            // The period takes everything after the first colon, so it may contain more colons.
            periode = apres.Substring(sep + 1);
            return true;
        }

        /// <summary>
        /// Finds the first served challenge whose key is equal ordinally. A served challenge with
        /// an empty period matches any period. When several match, the order of LesDefisServis
        /// decides which one is returned.
        /// </summary>
        private static bool TryDefi(IList<UI2Progression.Defi> defis, string clef, string periode,
            out UI2Progression.Defi trouve)
        {
            for (int i = 0; i < defis.Count; i++)
            {
                if (string.Equals(defis[i].clef, clef, System.StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(defis[i].periode)
                        || string.Equals(defis[i].periode, periode, System.StringComparison.Ordinal)))
                {
                    trouve = defis[i];
                    return true;
                }
            }
            trouve = default;
            return false;
        }

        /// <summary>
        /// Free-for-all: makes one player per present row, in the order the rows arrive, without
        /// sorting. Every row fills its own score fields, and `scoreServi` marks that these scores
        /// are per player.
        /// </summary>
        private static List<UI2ModeleDesResultats.Joueur> JoueursDeLaMelee(UI2ModeleDesResultats.Entrees e)
        {
            List<UI2ModeleDesResultats.Joueur> tous = new List<UI2ModeleDesResultats.Joueur>();
            if (e.lignes == null)
            {
                return tous;
            }
            for (int i = 0; i < e.lignes.Count; i++)
            {
                UI2Stubs.LigneDeMatch ligne = e.lignes[i];
                if (ligne.absent)
                {
                    continue;
                }
                UI2ModeleDesResultats.Joueur j = JoueurDe(ligne.pseudo);
                j.present = true;
                j.rang = ligne.rang;
                // With no `estLocale` delegate, nobody is local and the verdict becomes
                // SansResultat.
                j.local = e.estLocale != null && e.estLocale(ligne);
                j.bot = ligne.bot;
                j.titreDeFin = ligne.recompenses != null && ligne.recompenses.Count > 0
                    ? ligne.recompenses[0] : string.Empty;
                j.creature = ligne.creature ?? string.Empty;
                j.siege = ligne.rowID;
                j.score = ligne.total;
                j.elim = ligne.points;
                j.chutes = ligne.suicides;
                j.scoreServi = true;
                j.equipe = ligne.equipe;
                tous.Add(j);
            }
            MarquerLesExAequo(tous);
            return tous;
        }

        /// <summary>
        /// Team mode: the teams are copied and sorted by rank, with unranked teams last. Their
        /// present members are then flattened into one list. Each member takes the team's rank and
        /// team total as their own, so `scoreServi` is false and the eliminations and falls stay at
        /// 0.
        /// </summary>
        private static List<UI2ModeleDesResultats.Joueur> JoueursDesEquipes(UI2ModeleDesResultats.Entrees e)
        {
            List<UI2ModeleDesResultats.Joueur> tous = new List<UI2ModeleDesResultats.Joueur>();
            if (e.equipes == null)
            {
                return tous;
            }
            // Sorting a copy leaves the caller's team list in its original order.
            List<UI2Stubs.EquipeDeMatch> classees = new List<UI2Stubs.EquipeDeMatch>(e.equipes);
            classees.Sort((a, b) => RangTri(a.score.rang).CompareTo(RangTri(b.score.rang)));
            for (int i = 0; i < classees.Count; i++)
            {
                UI2Stubs.EquipeDeMatch equipe = classees[i];
                if (equipe.membres == null)
                {
                    continue;
                }
                for (int j = 0; j < equipe.membres.Count; j++)
                {
                    UI2Stubs.MembreDEquipe m = equipe.membres[j];
                    if (m.absent)
                    {
                        continue;
                    }
                    UI2ModeleDesResultats.Joueur fiche = JoueurDe(m.pseudo);
                    fiche.present = true;
                    fiche.rang = equipe.score.rang;
                    // A member counts as local only if their seat is known and equals the local
                    // seat, so seat-less members can never be the local player.
                    fiche.local = m.siegeConnu && m.siege == e.siegeLocal;
                    fiche.bot = m.bot;
                    fiche.titreDeFin = m.recompenses != null && m.recompenses.Count > 0
                        ? m.recompenses[0] : string.Empty;
                    fiche.creature = m.creature ?? string.Empty;
                    // An unknown seat is stored as -1, following the convention on `Joueur.siege`.
                    fiche.siege = m.siegeConnu ? m.siege : -1;
                    fiche.score = equipe.score.total;
                    fiche.scoreServi = false;
                    fiche.equipe = equipe.equipe;
                    tous.Add(fiche);
                }
            }
            MarquerLesExAequo(tous);
            return tous;
        }

        /// <summary>
        /// Sort key for ranks: a rank below 1 becomes int.MaxValue, so unranked entries sort after
        /// every real rank.
        /// </summary>
        private static int RangTri(int rang)
        {
            return rang >= 1 ? rang : int.MaxValue;
        }

        /// <summary>
        /// Makes a blank player from a served handle. When the handle splits, the tag becomes "#"
        /// plus the discriminant. Otherwise the raw string, or "" for null, is kept as the name and
        /// the tag is empty.
        /// </summary>
        private static UI2ModeleDesResultats.Joueur JoueurDe(string pseudoServi)
        {
            UI2ModeleDesResultats.Joueur j = new UI2ModeleDesResultats.Joueur();
            if (!string.IsNullOrEmpty(pseudoServi)
                && UI2Handle.TryDecouper(pseudoServi, out string pseudo, out string discriminant))
            {
                j.pseudo = pseudo;
                j.tag = "#" + discriminant;
            }
            else
            {
                j.pseudo = pseudoServi ?? string.Empty;
                j.tag = string.Empty;
            }
            return j;
        }

        /// <summary>
        /// Sets exAequo on each ranked player who shares their rank with at least one other player.
        /// A player with rank below 1 is never marked.
        /// </summary>
        private static void MarquerLesExAequo(List<UI2ModeleDesResultats.Joueur> tous)
        {
            // Les fiches d'une même équipe portent le même rang sans être à égalité :
            // seul un rang partagé avec une autre équipe (ou sans équipe) est ex æquo.
            for (int i = 0; i < tous.Count; i++)
            {
                if (tous[i].rang < 1)
                {
                    continue;
                }
                for (int j = 0; j < tous.Count; j++)
                {
                    bool autreEquipe = tous[i].equipe != 0 && tous[j].equipe == tous[i].equipe;
                    // In free-for-all, team is 0 for everyone, so two players both ranked 2 are
                    // both marked. In team mode, two members of team 3 who are both ranked 1 are
                    // not marked, unless another team or a team-less player also has rank 1.
                    if (j != i && tous[j].rang == tous[i].rang && !autreEquipe)
                    {
                        // A Joueur is a struct and the list indexer returns a copy, so the changed
                        // copy must be written back. Setting the field on `tous[i]` directly would
                        // not compile.
                        UI2ModeleDesResultats.Joueur devant = tous[i];
                        devant.exAequo = true;
                        tous[i] = devant;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Works out the local player's result from their rank. Rank 1 is a win unless a player
        /// from another team, or any other player in free-for-all, also has rank 1, which makes it
        /// a draw. Rank 2 or more is a loss. A missing local player, an empty list or a rank below
        /// 1 gives SansResultat.
        /// </summary>
        public static UI2ModeleDesResultats.Verdict VerdictDe(
            IList<UI2ModeleDesResultats.Joueur> tous, int indexLocal)
        {
            if (tous == null || tous.Count == 0 || indexLocal < 0)
            {
                return UI2ModeleDesResultats.Verdict.SansResultat;
            }
            int rang = tous[indexLocal].rang;
            if (rang == 1)
            {
                for (int i = 0; i < tous.Count; i++)
                {
                    if (i == indexLocal || tous[i].rang != 1)
                    {
                        continue;
                    }
                    // Teammates all share rank 1, so they must not turn a team win into a draw.
                    if (tous[i].equipe != 0 && tous[i].equipe == tous[indexLocal].equipe)
                    {
                        continue;
                    }
                    return UI2ModeleDesResultats.Verdict.Egalite;
                }
                return UI2ModeleDesResultats.Verdict.Victoire;
            }
            if (rang > 1)
            {
                return UI2ModeleDesResultats.Verdict.Defaite;
            }
            return UI2ModeleDesResultats.Verdict.SansResultat;
        }

        /// <summary>
        /// Plain title per verdict. Any verdict not listed, including SansResultat, gets the
        /// neutral "MATCH OVER".
        /// </summary>
        public static string TitreDe(UI2ModeleDesResultats.Verdict verdict, string langue)
        {
            switch (verdict)
            {
                case UI2ModeleDesResultats.Verdict.Victoire:
                    return UI2Strings.Resolve("ui2_resultats_victoire", langue, "VICTORY");
                case UI2ModeleDesResultats.Verdict.Defaite:
                    return UI2Strings.Resolve("ui2_resultats_defaite", langue, "DEFEAT");
                case UI2ModeleDesResultats.Verdict.Egalite:
                    return UI2Strings.Resolve("ui2_fin_egalite", langue, "DRAW");
                default:
                    return UI2Strings.Resolve("ui2_fin_titre_neutre", langue, "MATCH OVER");
            }
        }

        // En mêlée, une défaite se titre par la place (« 2ND PLACE ») plutôt que « DEFEAT ».
        public static string TitreDe(UI2ModeleDesResultats.Verdict verdict, bool enEquipes,
            int rang, string langue)
        {
            // The place title is indexed from rank 2. For example, rank 3 reads entry 1, "3RD
            // PLACE". LeTitreDitLeRang guarantees the index is in range.
            if (LeTitreDitLeRang(verdict, enEquipes, rang))
            {
                return UI2Strings.Resolve(TermesDesTitresDePlace[rang - 2], langue,
                    ReplisDesTitresDePlace[rang - 2]);
            }
            return TitreDe(verdict, langue);
        }

        /// <summary>Le titre dit-il la place lorsque le verdict est une défaite ?</summary>
        public static bool LeTitreDitLeRang(UI2ModeleDesResultats.Verdict verdict,
            bool enEquipes, int rang)
        {
            // True only for a free-for-all loss with a rank from 2 to 6. The upper bound is the
            // length of the place-title table plus one, so a loss at rank 7 falls back to
            // "DEFEAT".
            return verdict == UI2ModeleDesResultats.Verdict.Defaite
                && !enEquipes
                && rang >= 2
                && rang <= TermesDesTitresDePlace.Length + 1;
        }

        /// <summary>
        /// Fills Sieges slots. Slot 0 holds the local player, or the first player when none is
        /// local. Slots 1 and up hold the others sorted by rank, with unranked last and ties kept
        /// in list order. Players beyond the sixth are dropped. Unused slots keep a default Joueur,
        /// whose `present` is false.
        /// </summary>
        public static UI2ModeleDesResultats.Joueur[] PlacerLesJoueurs(
            IList<UI2ModeleDesResultats.Joueur> tous, int indexLocal)
        {
            UI2ModeleDesResultats.Joueur[] places = new UI2ModeleDesResultats.Joueur[Sieges];
            if (tous == null || tous.Count == 0)
            {
                return places;
            }
            int local = indexLocal >= 0 ? indexLocal : 0;
            places[0] = tous[local];

            List<KeyValuePair<int, UI2ModeleDesResultats.Joueur>> autres =
                new List<KeyValuePair<int, UI2ModeleDesResultats.Joueur>>();
            for (int i = 0; i < tous.Count; i++)
            {
                if (i != local)
                {
                    autres.Add(new KeyValuePair<int, UI2ModeleDesResultats.Joueur>(i, tous[i]));
                }
            }
            // List.Sort is not stable, so the original index serves as a second key to keep tied
            // players in list order.
            autres.Sort((a, b) =>
            {
                int cmp = RangTri(a.Value.rang).CompareTo(RangTri(b.Value.rang));
                return cmp != 0 ? cmp : a.Key.CompareTo(b.Key);
            });

            // With 8 players, the local player plus the best five of the other seven are placed,
            // and the last two are dropped.
            for (int k = 0; k < autres.Count && k + 1 < Sieges; k++)
            {
                places[k + 1] = autres[k].Value;
            }
            return places;
        }

        /// <summary>
        /// After a loss, crowns the single winner among the five seats that do not hold the local
        /// player. It leaves the seats untouched when no seated player is first, when several are,
        /// or when the only one is marked ex aequo.
        /// </summary>
        private static void PoserLaCouronne(UI2ModeleDesResultats.Joueur[] places,
            UI2ModeleDesResultats.Verdict verdict)
        {
            if (verdict != UI2ModeleDesResultats.Verdict.Defaite)
            {
                return;
            }
            int gagnants = 0;
            int siegeDuGagnant = -1;
            for (int i = 1; i < places.Length; i++)
            {
                if (places[i].present && places[i].rang == 1)
                {
                    gagnants++;
                    siegeDuGagnant = i;
                }
            }
            // Pas de couronne lorsque la première place est partagée.
            if (gagnants == 1 && !places[siegeDuGagnant].exAequo)
            {
                // Array elements are variables, so the field is set in place here, unlike the list
                // case in MarquerLesExAequo.
                places[siegeDuGagnant].couronne = true;
            }
        }

        /// <summary>
        /// Unknown keys, including null and "" from an empty queue, are named "Free-for-all".
        /// </summary>
        public static string NomDuMode(string cle, string langue)
        {
            switch (cle)
            {
                case "duos":
                    return UI2Strings.Resolve("ui2_ecrin_mode_duos_nom", langue, "Duos");
                case "trios":
                    return UI2Strings.Resolve("ui2_ecrin_mode_trios_nom", langue, "Trios");
                case "custom":
                    return UI2Strings.Resolve("ui2_ecrin_mode_custom_nom", langue, "Custom match");
                default:
                    return UI2Strings.Resolve("ui2_ecrin_mode_ffa_nom", langue, "Free-for-all");
            }
        }

        /// <summary>
        /// Builds the line under the title. A win, or a loss whose title already gives the place,
        /// gets "{mode} · N players". Any other result gets "{mode} · place of N", for example
        /// "Duos · 2nd of 6", where N counts players rather than teams. A ranked match adds a
        /// "Ranked ·" prefix. SansResultat gives an empty line.
        /// </summary>
        private static string SousTitreDe(UI2ModeleDesResultats.Modele m, bool classee, string langue)
        {
            if (m.verdict == UI2ModeleDesResultats.Verdict.SansResultat)
            {
                return string.Empty;
            }
            string trame = m.verdict == UI2ModeleDesResultats.Verdict.Victoire
                           || LeTitreDitLeRang(m.verdict, m.enEquipes, m.rangDuJoueur)
                ? UI2Strings.Format("ui2_resultats_sous_titre_joueurs", langue,
                    "{0} · {1} players", m.mode, Chiffre(m.participants))
                : UI2Strings.Format("ui2_resultats_sous_titre_place", langue,
                    "{0} · {1} of {2}", m.mode, Ordinal(m.rangDuJoueur, langue), Chiffre(m.participants));
            if (!classee)
            {
                return trame;
            }
            return UI2Strings.Format("ui2_resultats_classe_prefixe", langue,
                "Ranked · {0}", trame);
        }

        /// <summary>
        /// Ranks 1 to 6 are localised, for example 2 gives "2nd". Any other value, including 0 and
        /// negative numbers, is printed as a bare number.
        /// </summary>
        public static string Ordinal(int rang, string langue)
        {
            if (rang >= 1 && rang <= TermesDesOrdinaux.Length)
            {
                return UI2Strings.Resolve(TermesDesOrdinaux[rang - 1], langue,
                    ReplisDesOrdinaux[rang - 1]);
            }
            return Chiffre(rang);
        }

        /// <summary>
        /// Invariant culture keeps the digits and signs the same in every UI language.
        /// </summary>
        public static string Chiffre(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------
        // Trois rangées inégales
        // ------------------------------------------------------------------

        /// <summary>Abscisse du centre de chaque plaque autour du joueur, dans l'ordre
        /// de <see cref="Places"/>.</summary>
        public static float[] Repartir(float centre, float gauche, float droite,
            float marge, float jour, float largeurDuJoueur, float[] largeurs, int autres = 5)
        {
            // Lays out the five plates in the order g1, d1, g2, d2, d3 (first left, first right,
            // second left, second right, third right). `largeurs` must hold at least five widths,
            // b through f in that order, because all five are read whatever `autres` is. The first
            // left and right plates sit one gap `jour` from the player. The outer plates step out
            // by one shared pitch `pousse`, limited by the free space on each side.
            float[] colonnes = new float[5];
            float b = largeurs[0];
            float c = largeurs[1];
            float d = largeurs[2];
            float e = largeurs[3];
            float f = largeurs[4];
            // Distance between the centres of the player and the first left plate: half the
            // player's width, one gap, and half the plate's width.
            float rive = largeurDuJoueur * 0.5f + jour + b * 0.5f;
            float opposee = largeurDuJoueur * 0.5f + jour + c * 0.5f;
            colonnes[0] = centre - rive;
            colonnes[1] = centre + opposee;
            // The pitch starts at the larger of the two inner distances. For example, a 200-wide
            // player, 100-wide plates and jour 20 give rive = opposee = 170. With the centre at 0
            // this puts g1 at -170 and d1 at 170.
            float pousse = UnityEngine.Mathf.Max(rive, opposee);
            // Le pas entre les plaques est borné par la place disponible de chaque côté.
            if (autres >= 3)
            {
                // The second left plate lands at colonnes[0] - pousse. Its centre must stay at
                // least half its width inside the left margin.
                pousse = UnityEngine.Mathf.Min(pousse, colonnes[0] - (gauche + marge + d * 0.5f));
            }
            if (autres >= 5)
            {
                // The third right plate lands two pitches past d1, so the room left on the right
                // is halved. With droite 1000, marge 20 and f = 100, the bound is
                // (1000-20-50-170)/2 = 380, which does not shrink the pitch of 170.
                pousse = UnityEngine.Mathf.Min(pousse, (droite - marge - f * 0.5f - colonnes[1]) * 0.5f);
            }
            else if (autres == 4)
            {
                // With exactly four other plates, d2 is the outermost plate on the right and only
                // a single pitch has to fit.
                pousse = UnityEngine.Mathf.Min(pousse, droite - marge - e * 0.5f - colonnes[1]);
            }
            // If there is too little space, the pitch could turn negative and plates would cross
            // over the inner ones, so it is held at zero.
            pousse = UnityEngine.Mathf.Max(pousse, 0f);
            // Continuing the example: g2 = -340, d2 = 340 and d3 = 510.
            colonnes[2] = colonnes[0] - pousse;
            colonnes[3] = colonnes[1] + pousse;
            colonnes[4] = colonnes[1] + 2f * pousse;

            // Les plaques d'une même pile ne se touchent pas : si leur écart tombe sous le
            // minimum, elles se répartissent la place libre. Le joueur au centre ne bouge pas.
            float ecart = jour * JourMinEntreLesPlaques;
            // The right stack is checked edge to edge: from d1's right edge to d2's left edge, and
            // from d2's right edge to d3's left edge. A result below `ecart` means the plates
            // touch or overlap.
            if (autres >= 4 && colonnes[3] - e * 0.5f - (colonnes[1] + c * 0.5f) < ecart
                || autres >= 5 && colonnes[4] - f * 0.5f - (colonnes[3] + e * 0.5f) < ecart)
            {
                float cote = colonnes[1] + c * 0.5f;
                // Free width to the right of d1's edge once d2, and d3 when there are five plates,
                // have been taken out.
                float libre = droite - marge - cote - e - (autres >= 5 ? f : 0f);
                // That free width is split into one gap with four plates and two gaps with five,
                // and never goes below zero.
                float ecarte = UnityEngine.Mathf.Max(0f, libre / (autres >= 5 ? 2f : 1f));
                // With four plates, d2 ends up flush against the right margin. With five, d3's
                // right edge ends at droite - marge.
                colonnes[3] = cote + ecarte + e * 0.5f;
                colonnes[4] = colonnes[3] + e * 0.5f + ecarte + f * 0.5f;
            }
            // The left stack is checked against the same minimum: from g2's right edge to g1's
            // left edge.
            if (autres >= 3 && colonnes[0] - b * 0.5f - (colonnes[2] + d * 0.5f) < ecart)
            {
                // g2 only ever moves outward, and never past the left margin. When there is not
                // enough room, the margin bound wins and the plates may still come closer than
                // `ecart`.
                colonnes[2] = UnityEngine.Mathf.Max(
                    gauche + marge + d * 0.5f,
                    UnityEngine.Mathf.Min(colonnes[2], colonnes[0] - b * 0.5f - ecart - d * 0.5f));
            }
            return colonnes;
        }

        // ------------------------------------------------------------------
        // Les tuiles, sur le reçu
        // ------------------------------------------------------------------

        public enum GenreDeTuile
        {
            /// <summary>
            /// The enum order, Xp, Pieces, Passe, Defi, matches the index of each tile in the array
            /// that TuilesDe returns.
            /// </summary>
            Xp,
            Pieces,
            Passe,
            Defi,
        }

        /// <summary>
        /// Quatre plaques, dans l'ordre XP, pièces, passe, défi. Une plaque hors service
        /// reste invisible. Sans reçu crédité, seul le message de bande est renseigné.
        /// </summary>
        public static UI2ModeleDesResultats.Tuile[] TuilesDe(UI2ModeleDesResultats.Entrees e,
            UI2ModeleDesResultats.Modele m, string langue, out string message)
        {
            // Every tile starts with compteur -1 and is invisible by default. The array always has
            // four entries, so callers can index it by GenreDeTuile.
            UI2ModeleDesResultats.Tuile[] tuiles =
            {
                new UI2ModeleDesResultats.Tuile { genre = UI2ModeleDesResultats.GenreDeTuile.Xp, compteur = -1 },
                new UI2ModeleDesResultats.Tuile { genre = UI2ModeleDesResultats.GenreDeTuile.Pieces, compteur = -1 },
                new UI2ModeleDesResultats.Tuile { genre = UI2ModeleDesResultats.GenreDeTuile.Passe, compteur = -1 },
                new UI2ModeleDesResultats.Tuile { genre = UI2ModeleDesResultats.GenreDeTuile.Defi, compteur = -1 },
            };
            message = string.Empty;
            // Without a receipt, the band text is chosen in this order: rewards still pending,
            // then a finished match whose rewards are missing, then the text for no match at all.
            if (!e.aUnRecu)
            {
                message = e.recuEnCours
                    ? UI2Strings.Resolve("ui2_resultats_gains_en_cours", langue,
                        "Your rewards are on their way…")
                    : e.partieTerminee
                        ? UI2Strings.Resolve("ui2_resultats_gains_absents", langue,
                            "This match's rewards aren't available right now.")
                        : UI2Stubs.TexteDeFinSansPartie(langue);
                return tuiles;
            }
            // An uncredited receipt resolves its own reason key. The English fallback is used only
            // when that key has no translation.
            if (!e.recu.credite)
            {
                message = UI2Strings.Resolve(UI2Recus.RaisonDuNonCredit(e.recu), langue,
                    "This match was not credited.");
                return tuiles;
            }
            // Each helper below decides for itself whether its tile is shown, so a credited
            // receipt can still leave some tiles invisible.
            tuiles[0] = TuileXp(e, m, langue);
            tuiles[1] = TuilePieces(e, m, langue);
            tuiles[2] = TuilePasse(e, langue);
            tuiles[3] = TuileDefi(e, langue);
            return tuiles;
        }

        /// <summary>
        /// Adds up every "account_xp" grant on the receipt. It returns true when at least one such
        /// grant exists, even if the total is 0. When the grants are not served or not known it
        /// returns false and `xp` stays 0.
        /// </summary>
        public static bool XpDeCompte(UI2Recus.Recu recu, out int xp)
        {
            xp = 0;
            bool trouve = false;
            if (!recu.servi || !recu.octroisConnus || recu.octrois == null)
            {
                return false;
            }
            for (int i = 0; i < recu.octrois.Count; i++)
            {
                if (recu.octrois[i].genre == "account_xp")
                {
                    xp += recu.octrois[i].quantite;
                    trouve = true;
                }
            }
            return trouve;
        }

        /// <summary>
        /// XP tile, in three cases. After a level-up, it shows the highest level reached, with the
        /// start and end levels and any milestone reward. When the receipt has account XP, it shows
        /// "+N XP" with a gauge from before to after. When progression is served without XP, it
        /// shows only the current level. With neither, it stays hidden.
        /// </summary>
        private static UI2ModeleDesResultats.Tuile TuileXp(UI2ModeleDesResultats.Entrees e,
            UI2ModeleDesResultats.Modele m, string langue)
        {
            UI2ModeleDesResultats.Tuile t = new UI2ModeleDesResultats.Tuile
            {
                genre = UI2ModeleDesResultats.GenreDeTuile.Xp,
                compteur = -1,
            };
            bool xpDuRecu = XpDeCompte(e.recu, out int xp);
            // The "Level N" text for the current account level. It appears only as the bottom line
            // or as the fallback value, never in the level-up case.
            string niveau = e.progressionServie
                ? UI2Strings.Format("ui2_ecrin_plaque_niveau", langue, "Level {0}", Chiffre(e.niveau))
                : string.Empty;

            // Un ou plusieurs niveaux franchis : la plaque annonce le plus haut.
            int lePlusHaut = m.niveauxFranchis != null && m.niveauxFranchis.Count > 0
                ? (int)m.niveauxFranchis[m.niveauxFranchis.Count - 1] : 0;
            // The levels are read as a list in ascending order. For crossed levels [5, 6, 7], the
            // tile goes from 5 to 7 with niveauxEnPlus = 2.
            if (lePlusHaut > 0)
            {
                t.visible = true;
                t.niveauMonte = true;
                t.niveauxEnPlus = UnityEngine.Mathf.Max(0, m.niveauxFranchis.Count - 1);
                t.niveauDepart = m.niveauxFranchis[0];
                t.niveauArrivee = lePlusHaut;
                string trame = UI2Strings.Resolve("ui2_ecrin_plaque_niveau", langue, "Level {0}");
                // The localised template is split around "{0}", so that only the number has to be
                // drawn. "Level {0}" gives the prefix "Level " and an empty suffix. A template
                // without "{0}" gives two empty parts.
                int trou = trame.IndexOf("{0}", System.StringComparison.Ordinal);
                t.prefixeNiveau = trou >= 0 ? trame.Substring(0, trou) : string.Empty;
                t.suffixeNiveau = trou >= 0 ? trame.Substring(trou + 3) : string.Empty;
                // La jauge n'est montrée que si le compte est déjà au niveau atteint.
                if (e.progressionServie && e.xpPalier > 0 && e.niveau == lePlusHaut)
                {
                    t.jauge = true;
                    t.jaugeAvant = 0f;
                    t.jaugeApres = UnityEngine.Mathf.Clamp01((float)e.xpCourant / (float)e.xpPalier);
                }
                t.valeur = UI2Strings.Format("ui2_ecrin_plaque_niveau", langue, "Level {0}", Chiffre(lePlusHaut));
                if (TryJalon(m.jalons, lePlusHaut, out UI2JalonDeNiveau jalon))
                {
                    string libelle = UI2RecompensesDeNiveau.Libelle(jalon, langue);
                    // A milestone label that is just the level number would repeat the plate, so
                    // it is replaced by an empty line.
                    t.ligne = libelle == jalon.niveau.ToString(CultureInfo.InvariantCulture)
                        ? string.Empty : libelle;
                    t.baps = jalon.baps;
                    t.puce = jalon.baps > 0 ? "+" + UI2HubScreen.Nombre(jalon.baps) : string.Empty;
                }
                t.infobulle = xpDuRecu && e.progressionServie && e.xpPalier > 0
                    ? UI2Strings.Format("ui2_resultats_info_xp", langue, "{0} / {1} XP",
                        UI2HubScreen.Nombre(e.xpCourant), UI2HubScreen.Nombre(e.xpPalier))
                    : string.Empty;
                return t;
            }
            // Without receipt XP and without served progression there is nothing to show, so the
            // tile stays invisible.
            if (!xpDuRecu && !e.progressionServie)
            {
                return t;
            }
            t.visible = true;
            if (xpDuRecu)
            {
                t.valeur = UI2Strings.Format("ui2_resultats_xp", langue, "+{0} XP",
                    UI2HubScreen.Nombre(xp));
                t.compteur = xp;
                t.prefixe = "+";
                t.suffixe = " XP";
            }
            else
            {
                t.valeur = niveau;
            }
            // The bottom line holds the level only when the main value is the XP gain. Otherwise
            // the level is already the main value.
            t.bas = xpDuRecu ? niveau : string.Empty;
            if (e.progressionServie && e.xpPalier > 0)
            {
                t.jauge = xpDuRecu;
                t.jaugeApres = UnityEngine.Mathf.Clamp01((float)e.xpCourant / (float)e.xpPalier);
                // The before mark takes off the XP just earned. For example, 300 / 1000 after a
                // gain of 120 draws 0.18 to 0.30. When the gain exceeds the current XP, as after a
                // level-up, the mark starts at 0. The tooltip is set even when the gauge itself is
                // off.
                t.jaugeAvant = UnityEngine.Mathf.Clamp01(
                    (float)UnityEngine.Mathf.Max(0, e.xpCourant - xp) / (float)e.xpPalier);
                t.infobulle = UI2Strings.Format("ui2_resultats_info_xp", langue, "{0} / {1} XP",
                    UI2HubScreen.Nombre(e.xpCourant), UI2HubScreen.Nombre(e.xpPalier));
            }
            return t;
        }

        /// <summary>Le jalon servi pour ce niveau, s'il y en a un.</summary>
        private static bool TryJalon(
            IList<UI2JalonDeNiveau> jalons, int niveau, out UI2JalonDeNiveau jalon)
        {
            // Returns the first milestone whose level matches. A null list or no match gives false
            // and a default milestone.
            jalon = default;
            if (jalons == null)
            {
                return false;
            }
            for (int i = 0; i < jalons.Count; i++)
            {
                if (jalons[i].niveau == niveau)
                {
                    jalon = jalons[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Coin tile. It is shown whenever the grants are known, even for "+0". The gold from the
        /// receipt's loot is the main value. One side line is shown: the daily-win bonus when there
        /// was one, otherwise the player's place after a loss below first. The wallet total is
        /// shown when the wallet is served.
        /// </summary>
        private static UI2ModeleDesResultats.Tuile TuilePieces(UI2ModeleDesResultats.Entrees e,
            UI2ModeleDesResultats.Modele m, string langue)
        {
            UI2ModeleDesResultats.Tuile t = new UI2ModeleDesResultats.Tuile
            {
                genre = UI2ModeleDesResultats.GenreDeTuile.Pieces,
                compteur = -1,
                icone = "piece",
            };
            // Unknown grants would make any coin count guesswork, so the tile stays hidden.
            if (!e.recu.octroisConnus)
            {
                return t;
            }
            int piecesD = UI2Recus.ButinDe(e.recu, UI2Progression.NatureDeValeur.Or);
            int prime = 0;
            IList<UI2Recus.LigneDetail> detail = UI2Recus.Detailler(e.recu);
            // The bonus adds up the coin amounts of every daily-win line, so several such lines
            // add together.
            for (int i = 0; i < detail.Count; i++)
            {
                if (detail[i].origine == UI2Recus.OrigineDetail.VictoireDuJour)
                {
                    prime += detail[i].baps;
                }
            }
            t.visible = true;
            t.valeur = "+" + UI2HubScreen.Nombre(piecesD);
            t.compteur = piecesD;
            t.prefixe = "+";
            t.suffixe = string.Empty;
            if (prime > 0)
            {
                t.ligne = UI2Strings.Resolve("ui2_resultats_bonus_du_jour", langue, "Daily bonus");
                t.puce = "+" + UI2HubScreen.Nombre(prime);
            }
            else if (m.verdict != UI2ModeleDesResultats.Verdict.Victoire && m.rangDuJoueur > 1)
            {
                // A loss at rank 2 or more reads, for example, "2nd place". A win or an unknown
                // rank (0) adds no line.
                t.ligne = UI2Strings.Format("ui2_resultats_place_gain", langue, "{0} place",
                    Ordinal(m.rangDuJoueur, langue));
            }
            if (e.portefeuilleServi)
            {
                t.bas = UI2Strings.Format("ui2_resultats_total", langue, "Total {0}",
                    UI2HubScreen.Nombre(e.pieces));
                t.infobulle = t.bas;
            }
            return t;
        }

        /// <summary>
        /// Pass tile. It is shown only when the receipt's season is known and is the season being
        /// served, and the pass itself is served. It shows the pass XP earned, the current tier and
        /// a gauge within the tier.
        /// </summary>
        private static UI2ModeleDesResultats.Tuile TuilePasse(UI2ModeleDesResultats.Entrees e,
            string langue)
        {
            UI2ModeleDesResultats.Tuile t = new UI2ModeleDesResultats.Tuile
            {
                genre = UI2ModeleDesResultats.GenreDeTuile.Passe,
                compteur = -1,
                icone = "parchemin",
            };
            // In an Entrees from Lire, `passeServi` means `xpPourLePalier` > 0, which keeps the
            // divisions below away from zero.
            if (!(e.recu.saisonConnue && UI2Progression.EstLaSaisonServie(e.recu.saisonId)) || !e.passeServi)
            {
                return t;
            }
            int xpDePasse = UI2Recus.XpDeSaisonGagnee(e.recu);
            t.visible = true;
            t.valeur = UI2Strings.Resolve("ui2_resultats_passe", langue, "Pass");
            t.ligne = UI2Strings.Format("ui2_resultats_xp_de_passe", langue, "+{0} pass XP",
                UI2HubScreen.Nombre(xpDePasse));
            t.bas = UI2Strings.Format("ui2_resultats_palier", langue, "Tier {0}", Chiffre(e.palier));
            t.jauge = true;
            t.jaugeApres = UnityEngine.Mathf.Clamp01((float)e.xpDansLePalier / (float)e.xpPourLePalier);
            // As on the XP tile, the earned pass XP is taken off for the start mark. For example,
            // 450 / 1000 after +200 draws 0.25 to 0.45.
            t.jaugeAvant = UnityEngine.Mathf.Clamp01(
                (float)UnityEngine.Mathf.Max(0, e.xpDansLePalier - xpDePasse) /
                (float)e.xpPourLePalier);
            t.infobulle = UI2Strings.Format("ui2_resultats_info_xp_de_passe", langue,
                "{0} / {1} pass XP", UI2HubScreen.Nombre(e.xpDansLePalier), UI2HubScreen.Nombre(e.xpPourLePalier));
            return t;
        }

        /// <summary>
        /// Challenge tile. It shows only the first completed challenge on the receipt, with its
        /// progress, its title and a link. If the receipt does not list completed challenges, or
        /// the list is empty, the tile stays hidden.
        /// </summary>
        private static UI2ModeleDesResultats.Tuile TuileDefi(UI2ModeleDesResultats.Entrees e,
            string langue)
        {
            UI2ModeleDesResultats.Tuile t = new UI2ModeleDesResultats.Tuile
            {
                genre = UI2ModeleDesResultats.GenreDeTuile.Defi,
                compteur = -1,
                icone = "cible",
            };
            if (!e.recu.defisTerminesConnus || e.recu.defisTermines == null
                || e.recu.defisTermines.Count == 0)
            {
                return t;
            }
            UI2Progression.Defi defi = e.recu.defisTermines[0];
            UI2Progression.Defi capture = defi;
            t.visible = true;
            t.valeur = UI2Strings.Resolve("ui2_resultats_defi", langue, "Challenge");
            // Progress is capped at the target, so 6 on a target of 5 reads "5 / 5". With no
            // positive target the label is left empty.
            t.etiquette = defi.cible > 0
                ? Chiffre(UnityEngine.Mathf.Min(defi.courant, defi.cible)) + " / " + Chiffre(defi.cible)
                : string.Empty;
            t.ligne = UI2Recus.TitreDuDefiTermine(e.recu, defi, langue, () => capture.repli ?? string.Empty);
            t.coche = defi.complete;
            t.lien = UI2Strings.Resolve("ui2_resultats_voir_les_defis", langue, "See challenges");
            t.infobulle = t.ligne;
            return t;
        }

        // ------------------------------------------------------------------
        // La cote et le palier
        // ------------------------------------------------------------------

        private static readonly string[] TermesDesPaliers =
        {
            "ui2_ecrin_palier_leaf", "ui2_ecrin_palier_coral", "ui2_ecrin_palier_jade",
            "ui2_ecrin_palier_emerald", "ui2_ecrin_palier_master", "ui2_ecrin_palier_legend",
        };

        /// <summary>
        /// Fallback names for the six tiers. They are indexed like TermesDesPaliers, so both arrays
        /// must keep the same length and order.
        /// </summary>
        private static readonly string[] ReplisDesPaliers =
            { "Leaf", "Coral", "Jade", "Emerald", "Master", "Legend" };

        /// <summary>
        /// A tier outside 0..5 gives an empty name. CoteDe then leaves the name out of its text and
        /// replay line.
        /// </summary>
        public static string NomDuPalier(int palier, string langue)
        {
            if (palier < 0 || palier >= TermesDesPaliers.Length)
            {
                return string.Empty;
            }
            return UI2Strings.Resolve(TermesDesPaliers[palier], langue, ReplisDesPaliers[palier]);
        }

        /// <summary>
        /// Rank block after a ranked match. It stays hidden without a receipt, for an unranked
        /// match, or when the rank was not served. While the player is still in placement matches
        /// it shows progress toward eligibility. Otherwise it shows the new tier and the point
        /// total.
        /// </summary>
        public static UI2ModeleDesResultats.Cote CoteDe(UI2ModeleDesResultats.Entrees e, string langue)
        {
            UI2ModeleDesResultats.Cote cote = new UI2ModeleDesResultats.Cote();
            if (!e.aUnRecu || !e.recu.partieClassee || !e.recu.coteServie)
            {
                return cote;
            }
            UI2Recus.CoteDeFin fin = e.recu.cote;
            cote.visible = true;
            cote.palierAvant = fin.palierAvant;
            cote.palierApres = fin.palierApres;
            cote.sens = fin.SensDuPalier;
            int points = fin.deltaPoints;
            cote.deltaPositif = points > 0;
            // The sign is added by hand around the absolute value. For example, -15 gives "−15"
            // with a minus sign, +20 gives "+20" and 0 gives "0".
            cote.delta = (points > 0 ? "+" : points < 0 ? "−" : string.Empty)
                + UI2HubScreen.Nombre(UnityEngine.Mathf.Abs(points));
            // Placement applies only when the season is served, the player is not yet eligible and
            // a number of required matches is known.
            cote.placement = e.saisonServie && !e.eligible && e.matchsPourEligibilite > 0;
            if (cote.placement)
            {
                cote.serieTotale = e.matchsPourEligibilite;
                cote.serieFaite = UnityEngine.Mathf.Clamp(e.matchsDuMode, 0, e.matchsPourEligibilite);
                cote.texte = UI2Strings.Format("ui2_resultats_cote_placement", langue,
                    "Placement {0} / {1}", Chiffre(cote.serieFaite), Chiffre(cote.serieTotale));
                // In placement the change is wrapped as "+20 points", and an unchanged score shows
                // no change at all.
                cote.delta = points != 0
                    ? UI2Strings.Format("ui2_resultats_cote_points_gagnes", langue, "{0} points", cote.delta)
                    : string.Empty;
                cote.ligneDeRejouer = UI2Strings.Format("ui2_ecrin_mode_classe_palier", langue,
                    "Ranked · {0}", UI2Strings.Resolve("ui2_resultats_placement", langue, "Placement"));
                return cote;
            }
            // The tier is taken from after the match. An unknown tier drops the "Name ·" part of
            // the text and gives a plain "Ranked" replay line.
            cote.nomDuPalier = NomDuPalier(fin.palierApres, langue);
            string total = UI2Strings.Format("ui2_resultats_cote_points", langue, "{0} points",
                UI2HubScreen.Nombre(fin.pointsApres));
            cote.texte = cote.nomDuPalier.Length > 0 ? cote.nomDuPalier + " · " + total : total;
            cote.ligneDeRejouer = cote.nomDuPalier.Length > 0
                ? UI2Strings.Format("ui2_ecrin_mode_classe_palier", langue, "Ranked · {0}", cote.nomDuPalier)
                : UI2Strings.Resolve("ui2_ecrin_mode_classe", langue, "Ranked");
            return cote;
        }

        /// <summary>
        /// The rank block shown after a ranked match. `visible` false means CoteDe left every other
        /// field at its default.
        /// </summary>
        public struct Cote
        {
            public bool visible;
            public bool placement;
            public int serieFaite;
            public int serieTotale;
            public int sens;
            public int palierAvant;
            public int palierApres;
            public string nomDuPalier;
            public string texte;
            public string delta;
            public bool deltaPositif;
            /// <summary>« Classé · Leaf » — bouton d'après-partie, s'il y a un mode à rejouer.</summary>
            public string ligneDeRejouer;
        }

        /// <summary>
        /// Five labels, one for each seat around the local player (Sieges - 1), in the same order
        /// as the columns returned by Repartir.
        /// </summary>
        public static readonly string[] Places =
        {
            "g1", "d1", "g2", "d2", "d3",
        };

        /// <summary>
        /// Place titles for ranks 2 to 6, indexed by rank - 2. Their length sets the upper rank
        /// bound in LeTitreDitLeRang.
        /// </summary>
        private static readonly string[] TermesDesTitresDePlace =
        {
            "ui2_resultats_titre_place_2", "ui2_resultats_titre_place_3",
            "ui2_resultats_titre_place_4", "ui2_resultats_titre_place_5",
            "ui2_resultats_titre_place_6",
        };

        /// <summary>
        /// Fallback titles in the same order as TermesDesTitresDePlace. Both arrays must keep the
        /// same length.
        /// </summary>
        private static readonly string[] ReplisDesTitresDePlace =
        {
            "2ND PLACE", "3RD PLACE", "4TH PLACE", "5TH PLACE", "6TH PLACE",
        };

        /// <summary>
        /// Localised ordinals for ranks 1 to 6, indexed by rank - 1. Ranks outside that range are
        /// printed as bare numbers by Ordinal.
        /// </summary>
        private static readonly string[] TermesDesOrdinaux =
        {
            "ui2_resultats_place_1", "ui2_resultats_place_2", "ui2_resultats_place_3",
            "ui2_resultats_place_4", "ui2_resultats_place_5", "ui2_resultats_place_6",
        };

        private static readonly string[] ReplisDesOrdinaux =
            { "1st", "2nd", "3rd", "4th", "5th", "6th" };

        /// <summary>
        /// Snapshot of everything Composer reads. Lire fills it, and a caller can also build it by
        /// hand. Fields that depend on a missing source keep their defaults.
        /// </summary>
        public struct Entrees
        {
            public IList<UI2Stubs.LigneDeMatch> lignes;
            public IList<UI2Stubs.EquipeDeMatch> equipes;
            public bool enEquipes;
            /// <summary>
            /// Tells whether a free-for-all row is the local player. It is not used in team mode,
            /// where `siegeLocal` is used instead.
            /// </summary>
            public Func<UI2Stubs.LigneDeMatch, bool> estLocale;
            public int siegeLocal;
            public bool aUnRecu;
            public UI2Recus.Recu recu;
            public bool partieTerminee;
            public bool recuEnCours;
            public string modeCle;
            public string langue;
            public bool progressionServie;
            public int niveau;
            public int xpCourant;
            public int xpPalier;
            public bool portefeuilleServi;
            public int pieces;
            public bool passeServi;
            public int palier;
            public int xpDansLePalier;
            public int xpPourLePalier;
            public bool saisonServie;
            public bool eligible;
            public int matchsDuMode;
            public int matchsPourEligibilite;
            public UI2PisteDesNiveaux piste;
            /// <summary>
            /// The served challenges in the order from LesDefisServis. DefisAvances returns nothing
            /// when this is null.
            /// </summary>
            public IList<UI2Progression.Defi> defisServis;
        }

        /// <summary>
        /// One player as displayed. A default value, with `present` false, marks an empty seat in
        /// `Modele.places`.
        /// </summary>
        public struct Joueur
        {
            public bool present;
            public string pseudo;
            public string tag;
            /// <summary>
            /// A value below 1 means unranked: such players sort last and are never marked ex
            /// aequo.
            /// </summary>
            public int rang;
            public bool exAequo;
            public bool local;
            public bool bot;
            public string titreDeFin;
            public string creature;
            // -1 : inconnu.
            public int siege;
            public int score;
            public int elim;
            public int chutes;
            /// <summary>
            /// True when score, elim and chutes are the player's own (free-for-all). False when
            /// score is the team total (team mode).
            /// </summary>
            public bool scoreServi;
            // 0 : pas d'équipe.
            public int equipe;
            public bool couronne;
        }

        /// <summary>
        /// The finished results screen model built by Composer. A default Modele has the verdict
        /// SansResultat.
        /// </summary>
        public struct Modele
        {
            public UI2ModeleDesResultats.Verdict verdict;
            public bool enEquipes;
            /// <summary>
            /// 0 when there is no local player.
            /// </summary>
            public int rangDuJoueur;
            public int participants;
            public string titre;
            public string sousTitre;
            public string mode;
            /// <summary>
            /// Always Sieges long when built by PlacerLesJoueurs. Slot 0 is the local player.
            /// </summary>
            public UI2ModeleDesResultats.Joueur[] places;
            /// <summary>
            /// Every present player: in team mode grouped by team in rank order, in free-for-all in
            /// the order the rows arrive.
            /// </summary>
            public UI2ModeleDesResultats.Joueur[] classement;
            public UI2ModeleDesResultats.Tuile[] tuiles;
            public string messageDeBande;
            public UI2ModeleDesResultats.Cote cote;
            public IList<int> niveauxFranchis;
            /// <summary>Les paliers de la piste franchis, trié — leur récompense pour la page des niveaux.</summary>
            public IList<UI2JalonDeNiveau> jalons;
            // « Classé · Leaf » lorsqu'il y a un classé à rejouer, sinon le mode.
            public string ligneDeRejouer;
            public int momentsEnAttente;
            public UI2ModeleDesResultats.LigneDeFlanc[] detailDesGains;
            public UI2ModeleDesResultats.LigneDeFlanc[] defisAvances;
        }

        /// <summary>
        /// One row in a side list, used both for the breakdown of gains and for challenge progress.
        /// </summary>
        public struct LigneDeFlanc
        {
            public string libelle;
            public string pieces;
            public string xp;
            public string progression;
            /// <summary>
            /// Set to -1 on the gains rows and to a 0..1 fraction on the challenge rows.
            /// </summary>
            public float jauge;
            public bool coche;
        }

        /// <summary>
        /// One of the four reward plates. When `visible` is false, the other fields may still hold
        /// their defaults.
        /// </summary>
        public struct Tuile
        {
            public UI2ModeleDesResultats.GenreDeTuile genre;
            public bool visible;
            public string valeur;
            /// <summary>-1 : pas de compteur.</summary>
            public int compteur;
            public string prefixe;
            public string suffixe;
            /// <summary>« 4 / 5 » pour un défi.</summary>
            public string etiquette;
            public string ligne;
            public bool coche;
            public string puce;
            public string bas;
            public bool jauge;
            /// <summary>
            /// Both gauge ends are clamped to 0..1. `jaugeAvant` is where the fill starts and
            /// `jaugeApres` where it ends.
            /// </summary>
            public float jaugeAvant;
            public float jaugeApres;
            public string lien;
            /// <summary>Le niveau de compte a franchi un ou plusieurs paliers de sa propre piste.</summary>
            public bool niveauMonte;
            public int niveauxEnPlus;
            public int niveauDepart;
            public int niveauArrivee;
            /// <summary>Le mot Level est autour de la plaque ; le coureur ne peint que le chiffre.</summary>
            public string prefixeNiveau;
            public string suffixeNiveau;
            public int baps;
            /// <summary>La phrase complète, pour l'infobulle.</summary>
            public string infobulle;
            public string icone;
        }

        /// <summary>
        /// Result of the match for the local player, as computed by VerdictDe.
        /// </summary>
        public enum Verdict
        {
            /// <summary>
            /// Explicitly 0, so a default Modele reads as having no result.
            /// </summary>
            SansResultat = 0,
            Victoire,
            Defaite,
            Egalite,
        }
    }
}
