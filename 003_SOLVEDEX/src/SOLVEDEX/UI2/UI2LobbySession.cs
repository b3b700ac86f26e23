/*
 * Holds the UI2 lobby state in static fields: six seats, the chosen disposition, the join code,
 * the local player's host and creator flags, and the host's match settings. Amorcer fills
 * everything lazily on first access from UI2Stubs values, and most public members call it before
 * reading. Settings writes pass through RefuseSiJeNeSuisPasHote, which needs both the host and
 * creator flags, while the launch and bot checks use the host flag alone. A seat's team comes from
 * its index modulo the team count, and changing the disposition reassigns teams and clears human
 * ready flags. The join, host and crown methods move the local player's seat and role.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2LobbySession
    {
        /// <summary>
        /// Accepted disposition values; PoserLaDisposition ignores any other string and reads a
        /// null or empty one as DispositionFfa.
        /// </summary>
        public static readonly string[] Dispositions = { DispositionFfa, DispositionDuos, DispositionTrios };
        /// <summary>
        /// Accepted bot difficulties; PoserDifficulteDesBots keeps the current value for anything
        /// not in this list.
        /// </summary>
        public static readonly string[] DifficultesDeBot = { BotFacile, BotMoyen, BotDifficile };

        /// <summary>
        /// One lobby seat. Because it is a struct, a seat read from sieges is a copy, so changes
        /// must be written through the array element or a ref local, as the methods below do.
        /// </summary>
        public struct Siege
        {
            /// <summary>
            /// An unoccupied seat still keeps its equipe, because seats get their team from their
            /// index rather than from who sits there.
            /// </summary>
            public bool occupe;
            public string pseudo;
            public bool hote;
            public bool bot;
            /// <summary>
            /// Ready flag; bots are set ready when added and when ready flags are reset, so only
            /// humans can hold back the launch.
            /// </summary>
            public bool pret;
            public int equipe;
            /// <summary>
            /// Marks the local player's seat; MonSiege returns the first seat with this flag, or -1
            /// when no seat has it.
            /// </summary>
            public bool moi;
            public string creature;
            public int chapeau;
            public bool nomServi;
            public string compte;
            public string creatureDeBase;
        }

        /// <summary>
        /// Null until Amorcer runs, then NombreDeSieges long; ResetForTests sets it back to null.
        /// </summary>
        private static Siege[] sieges;
        /// <summary>
        /// After Amorcer it always holds a value from Dispositions, since PoserLaDisposition checks
        /// membership before assigning.
        /// </summary>
        private static string disposition;
        private static string code;
        private static bool jeSuisHote;
        /// <summary>
        /// Kept apart from jeSuisHote: an inherited crown gives host true with creator false, which
        /// still allows launching but blocks settings writes.
        /// </summary>
        private static bool jeSuisCreateur;
        private static int objectif;
        private static int frequenceDesPouvoirs;
        private static bool tirAllie;
        private static bool volDeDisque;
        private static bool recul;
        private static bool effetsDeTemps;
        private static bool lobbyPublic;
        private static string difficulteDesBots;
        /// <summary>
        /// Selected arena keys in insertion order, exposed only through a read-only wrapper, so
        /// changes go through the Poser and Basculer methods.
        /// </summary>
        private static List<string> arenes;
        /// <summary>
        /// Pending notice key, set by a disposition change and cleared by ConsommerLaNotice so each
        /// change is shown once.
        /// </summary>
        private static string noticeDeChangement;

        public static int NombreDEquipes(string disposition)
        {
            // A disposition that cannot be read, or whose mode has fewer than two seats per team,
            // falls back to EquipesDeRepli (one team), which puts every seat in team 0.
            if (!UI2GeometrieDesModes.TryLireLeModeDuSalon(disposition, out UI2GeometrieDesModes.Mode mode)
                || mode.siegesParEquipe < 2)
                return EquipesDeRepli;
            return mode.equipes;
        }

        public static int SiegesParEquipe(string disposition)
        {
            // Splits the six seats evenly: two teams give 3 seats each, three teams give 2, one
            // team gives all 6. Mathf.Max keeps a zero team count from dividing by zero.
            return NombreDeSieges / Mathf.Max(1, NombreDEquipes(disposition));
        }

        /// <summary>
        /// Teams 0 to 2 map to a colour token, the vivid variant when vif is true; any other index,
        /// including -1 from MonEquipe, gets a fallback token.
        /// </summary>
        public static string TokenDEquipe(int equipe, bool vif)
        {
            switch (equipe)
            {
                case 0: return vif ? "teamCoralVif" : "teamCoral";
                case 1: return vif ? "teamTealVif" : "teamTeal";
                case 2: return vif ? "teamFernVif" : "teamFern";
                default: return vif ? "tierA" : "nightRaised";
            }
        }

        /// <summary>
        /// Indexes outside 0 to 2 get the same fallback token as the non-vivid TokenDEquipe.
        /// </summary>
        public static string TokenDeBanniere(int equipe)
        {
            switch (equipe)
            {
                case 0: return "teamCoralBanniere";
                case 1: return "teamTealBanniere";
                case 2: return "teamFernBanniere";
                default: return "nightRaised";
            }
        }

        /// <summary>
        /// Localisation key for the team name; indexes outside 0 to 2 get the unknown-team key.
        /// </summary>
        public static string TermeDEquipe(int equipe)
        {
            switch (equipe)
            {
                case 0: return "ui2_lobby_equipe_coral";
                case 1: return "ui2_lobby_equipe_teal";
                case 2: return "ui2_lobby_equipe_fern";
                default: return "ui2_lobby_equipe_inconnue";
            }
        }

        // -- État -----------------------------------------------------------

        private static void Amorcer()
        {
            // Runs once until ResetForTests. The flag is set before any work because
            // ReaffecterLesEquipes and Equipes call back into Amorcer; setting it first makes
            // those calls return at once instead of recursing.
            if (amorce)
                return;
            amorce = true;
            // Defaults of a freshly created lobby: the local player is host and creator of a
            // free-for-all.
            disposition = DispositionFfa;
            code = UI2Stubs.CodeDeLobby;
            jeSuisHote = true;
            jeSuisCreateur = true;
            frequenceDesPouvoirs = 1;
            tirAllie = false;
            volDeDisque = true;
            recul = true;
            effetsDeTemps = true;
            lobbyPublic = false;
            difficulteDesBots = BotMoyen;
            // A copy of the default list, so toggling arenas leaves UI2Stubs.ArenesParDefaut
            // unchanged.
            arenes = new List<string>(UI2Stubs.ArenesParDefaut);

            sieges = new Siege[NombreDeSieges];
            var lobby = UI2Stubs.Lobby;
            // Copies at most six entries from UI2Stubs.Lobby; seats past the lobby's count keep
            // default values, meaning unoccupied. Only an occupied seat 0 is marked host.
            for (int i = 0; i < sieges.Length && i < lobby.Count; i++)
            {
                var d = lobby[i];
                sieges[i] = new Siege
                {
                    occupe = d.occupe,
                    pseudo = d.pseudo,
                    hote = d.occupe && i == 0,
                    bot = d.bot,
                    pret = d.pret,
                    equipe = 0,
                    moi = d.moi,
                    creature = d.creature,
                };
            }
            // Teams are computed only after the disposition is set, because each seat's team
            // depends on the team count.
            ReaffecterLesEquipes();
            // The default objective depends on how many seats are occupied, so it must come after
            // the seat copy.
            objectif = ObjectifParDefaut();
        }

        public static int ObjectifParDefaut()
        {
            // Three or more occupants give ObjectifParDefautGrandRoster (16), otherwise
            // ObjectifParDefautPetitRoster (14). Within this class it is applied only in Amorcer,
            // so later seat changes leave objectif as it is.
            return NombreDOccupants() > 2 ? ObjectifParDefautGrandRoster : ObjectifParDefautPetitRoster;
        }

        public static string Disposition { get { Amorcer(); return disposition; } }
        public static int Equipes { get { return NombreDEquipes(Disposition); } }
        /// <summary>
        /// False whenever NombreDEquipes falls back to a single team.
        /// </summary>
        public static bool EnEquipes { get { return Equipes > 1; } }
        public static string Code { get { Amorcer(); return code; } }

        public static bool JeSuisHote { get { Amorcer(); return jeSuisHote; } }

        /// <summary>Le créateur du salon — pas l'héritier adoubé.</summary>
        public static bool JeSuisCreateur { get { Amorcer(); return jeSuisCreateur; } }

        /// <summary>Pourquoi aucun geste de réglage ne passerait ici si l'écran forçait.</summary>
        public static string RaisonDeRefusDesReglages()
        {
            Amorcer();
            if (!jeSuisHote) return "not_host";
            // Reports the first failing reason, not_host before not_creator; an empty string means
            // settings may be written.
            return jeSuisCreateur ? string.Empty : RaisonPasCreateur;
        }

        /// <summary>Un reglage n'appartient pas à l'hôte parce qu'il tient la couronne, mais au
        /// créateur du salon — un héritier read-only reproduirait la disposition (créateur absent)
        /// et la session écraserait ensuite TOUT l'écran. La couronne est répliquée avant le
        /// patch, on sait donc à la seconde près qu'on est un invité.</summary>
        public static bool PeutReglerLaPartie => RaisonDeRefusDesReglages().Length == 0;
        public static int Objectif { get { Amorcer(); return objectif; } }
        public static int FrequenceDesPouvoirs { get { Amorcer(); return frequenceDesPouvoirs; } }
        public static bool TirAllie { get { Amorcer(); return tirAllie; } }
        public static bool VolDeDisque { get { Amorcer(); return volDeDisque; } }
        public static bool Recul { get { Amorcer(); return recul; } }
        public static bool EffetsDeTemps { get { Amorcer(); return effetsDeTemps; } }
        public static bool LobbyPublic { get { Amorcer(); return lobbyPublic; } }
        public static string DifficulteDesBots { get { Amorcer(); return difficulteDesBots; } }
        /// <summary>
        /// The wrapper is a live view of arenes, so later toggles show through it, but callers
        /// cannot change the list.
        /// </summary>
        public static IList<string> Arenes { get { Amorcer(); return arenes.AsReadOnly(); } }

        /// <summary>
        /// Compares counts only: true when at least as many arenas are selected as the catalogue
        /// holds.
        /// </summary>
        public static bool ToutesLesArenes { get { return Arenes.Count >= UI2Stubs.CatalogueDArenes.Length; } }

        public static Siege SiegeAt(int index)
        {
            Amorcer();
            // An out-of-range index yields a default seat, unoccupied with null strings, instead
            // of throwing.
            return index >= 0 && index < sieges.Length ? sieges[index] : new Siege();
        }

        public static int NombreDeSiegesReels { get { Amorcer(); return sieges.Length; } }

        public static int NombreDOccupants()
        {
            Amorcer();
            int n = 0;
            for (int i = 0; i < sieges.Length; i++)
                if (sieges[i].occupe)
                    n++;
            return n;
        }

        public static int MonSiege()
        {
            Amorcer();
            for (int i = 0; i < sieges.Length; i++)
                if (sieges[i].moi)
                    return i;
            return -1;
        }

        public static int MonEquipe()
        {
            int siege = MonSiege();
            // Returns -1 when the local player has no seat, which TokenDEquipe and TermeDEquipe
            // map to their fallbacks.
            return siege < 0 ? -1 : sieges[siege].equipe;
        }

        public static bool JeSuisPret()
        {
            int siege = MonSiege();
            return siege >= 0 && sieges[siege].pret;
        }

        // -- Équipes --------------------------------------------------------

        public static IList<int> SiegesDeLEquipe(int equipe)
        {
            Amorcer();
            // Returns every seat index in the team, occupied or not; in a two-team disposition
            // team 1 gets seats 1, 3 and 5. A new list is built on each call.
            var resultat = new List<int>();
            for (int i = 0; i < sieges.Length; i++)
                if (sieges[i].equipe == equipe)
                    resultat.Add(i);
            return resultat;
        }

        /// <summary>
        /// Counts occupants including bots, so a bot takes up room when LEquipeEstPleine and
        /// RejoindreLEquipe check capacity.
        /// </summary>
        public static int OccupantsDeLEquipe(int equipe)
        {
            Amorcer();
            int n = 0;
            for (int i = 0; i < sieges.Length; i++)
                if (sieges[i].occupe && sieges[i].equipe == equipe)
                    n++;
            return n;
        }

        // -- Lancement ------------------------------------------------------

        /// <summary>Chaque équipe qui a des sièges a quelqu'un : une équipe
        /// fantôme ferait croire à un duel qui n'est pas le bon.</summary>
        public static bool ChaqueEquipeEstPeuplee()
        {
            // In a single-team disposition this checks only team 0, which holds every seat.
            int n = Equipes;
            for (int equipe = 0; equipe < n; equipe++)
                if (OccupantsDeLEquipe(equipe) == 0)
                    return false;
            return true;
        }

        public static bool AssezDeJoueurs()
        {
            // Bots count, so one human and one bot meet the minimum of two.
            return NombreDOccupants() >= 2;
        }

        public static int EquipesPeuplees()
        {
            // Counts teams with at least one occupant, bots included.
            int n = Equipes, peuplees = 0;
            for (int equipe = 0; equipe < n; equipe++)
                if (OccupantsDeLEquipe(equipe) > 0)
                    peuplees++;
            return peuplees;
        }

        public static bool TousLesHumainsSontPrets()
        {
            Amorcer();
            // Empty seats and bots are skipped; every occupied human seat must be ready.
            for (int i = 0; i < sieges.Length; i++)
                if (sieges[i].occupe && !sieges[i].bot && !sieges[i].pret)
                    return false;
            return true;
        }

        public static string RaisonDeRefusDeLancement()
        {
            // Checks run in this order and the first failure is reported, so a lone host with no
            // arena sees not_enough_players before no_map_selected. Only the host flag is needed
            // here, not creator.
            if (!JeSuisHote)
                return "not_host";
            if (!AssezDeJoueurs())
                return "not_enough_players";
            if (!ChaqueEquipeEstPeuplee())
                return "team_empty";
            if (Arenes.Count == 0)
                return "no_map_selected";
            if (!TousLesHumainsSontPrets())
                return "not_all_ready";
            return string.Empty;
        }

        public static bool PeutLancer()
        {
            return RaisonDeRefusDeLancement().Length == 0;
        }

        // -- Gestes du joueur -----------------------------------------------

        // UI2_LOBBY_ECRITURE_REFUSEE : un re-dessin que le compositeur n'a pas forcé peut tomber
        // en lecture seule entre-temps (couronne héritée). On REFUSE À LA SOURCE et on le DIT :
        // l'écran ne peut plus diverger, puisqu'il ne peut plus ÉCRIRE. Une ligne par session
        // (compteur exposé pour le test) : un geste en rafale ne doit pas noyer le journal.
        public const string RaisonPasCreateur = "not_creator";
        public const string RefusTag = "UI2_LOBBY_ECRITURE_REFUSEE";
        /// <summary>
        /// Counts every refusal, although only the first one is logged.
        /// </summary>
        private static int refusJournalises;

        private static bool RefuseSiJeNeSuisPasHote(string quoi)
        {
            // Uses the same reason as PeutReglerLaPartie, so an inherited host without creator
            // rights is refused as well.
            string raison = RaisonDeRefusDesReglages();
            if (raison.Length == 0)
                return false;
            // The postfix increment means the first refusal compares 0 and logs; later refusals
            // only raise the counter until ResetForTests.
            if (refusJournalises++ < 1)
                Debug.LogWarning("[BBBUI2] " + RefusTag + " ecriture=" + quoi + " raison=" + raison
                    + " consequence=ignoree (le reglage appartient a l-hote createur du salon)");
            return true;
        }

        public static int RefusJournalises { get { return refusJournalises; } }

        public static bool ChangerLaDisposition(string nouvelle)
        {
            Amorcer();
            // The host check runs before any change, so a refused call leaves the disposition,
            // teams and ready flags untouched.
            if (RefuseSiJeNeSuisPasHote("disposition"))
                return false;
            return PoserLaDisposition(nouvelle, "geste-hote");
        }

        /// <summary>La disposition dessinée par l'écran, alignée sans contrôle d'hôte.</summary>
        public static bool AlignerLaDisposition(string dessinee)
        {
            Amorcer();
            return PoserLaDisposition(dessinee, "filet-ecran");
        }

        private static bool PoserLaDisposition(string nouvelle, string source)
        {
            // Null or empty means free-for-all. Unknown values and the current disposition return
            // false with no side effects, so choosing the same disposition again never clears
            // ready flags.
            string voulue = string.IsNullOrEmpty(nouvelle) ? DispositionFfa : nouvelle;
            if (Array.IndexOf(Dispositions, voulue) < 0 || string.Equals(disposition, voulue))
                return false;

            // Les couleurs et les Wax suivent l'équipe : ils changent avec la disposition.
            disposition = voulue;
            ReaffecterLesEquipes();

            // Changer la disposition change ce qui doit être confirmé : ce n'est pas
            // un détail visuel. Chaque humain doublera donc sa prise avant le lancement.
            ReinitialiserLesSceaux();
            // A second change before the notice is consumed just writes the same key again.
            noticeDeChangement = "ui2_lobby_notice_disposition";
            // The source tag tells a host gesture apart from a screen alignment in the log.
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT disposition=" + voulue + " equipes=" + Equipes
                + " sceaux=reinitialises source=" + source);
            return true;
        }

        /// <summary>Répartit les sièges à la manière du partage par maille du
        /// serveur : siège s dans l'équipe (s mod n).</summary>
        public static void ReaffecterLesEquipes()
        {
            Amorcer();
            // With three teams, seats 0 to 5 get teams 0, 1, 2, 0, 1, 2; with two teams, 0, 1, 0,
            // 1, 0, 1.
            int n = Equipes;
            for (int i = 0; i < sieges.Length; i++)
            {
                // A ref local is needed because Siege is a struct; assigning through a copy would
                // leave the array unchanged.
                ref Siege siege = ref sieges[i];
                siege.equipe = n <= 1 ? 0 : i % n;
            }
        }

        private static void ReinitialiserLesSceaux()
        {
            for (int i = 0; i < sieges.Length; i++)
            {
                ref Siege siege = ref sieges[i];
                // Bots stay ready, empty seats become not ready, and every human must confirm
                // again.
                siege.pret = sieges[i].occupe && sieges[i].bot;
            }
        }

        public static string ConsommerLaNotice()
        {
            Amorcer();
            string notice = noticeDeChangement;
            // Clearing after the read means a second call returns null until the next disposition
            // change.
            noticeDeChangement = null;
            return notice;
        }

        public static bool ABasculerPret()
        {
            int siege = MonSiege();
            if (siege < 0)
                return false;
            // No host or settings check applies: any seated player can toggle their own ready
            // flag.
            sieges[siege].pret = !sieges[siege].pret;
            return true;
        }

        /// <summary>Le joueur cliquant sur un PlayerPlaque de l'autre équipe —
        /// LobbyMenuController.JoinTeam@1028. Borné par le seuil par équipe.</summary>
        public static bool RejoindreLEquipe(int equipe)
        {
            Amorcer();
            int siege = MonSiege();
            // Rejects a missing seat, an out-of-range team and a move to the team the player is
            // already on.
            if (siege < 0 || equipe < 0 || equipe >= Equipes || sieges[siege].equipe == equipe)
                return false;
            // On refuse de deborder l'equipe.
            if (OccupantsDeLEquipe(equipe) >= SiegesParEquipe(disposition))
                return false;
            // Only the team field changes and the player keeps their seat index, so the seat no
            // longer follows the index-modulo rule until ReaffecterLesEquipes runs again.
            sieges[siege].equipe = equipe;
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT rejoint=equipe" + equipe + " siege=" + siege);
            return true;
        }

        public static bool LEquipeEstPleine(int equipe)
        {
            // With two teams, a team holding three occupants, bots included, is full.
            return OccupantsDeLEquipe(equipe) >= SiegesParEquipe(Disposition);
        }

        /// <summary>L'échange d'équipe avec un siège occupé de l'autre équipe.
        /// LobbyMenuController.SwapSlotWithBot.</summary>
        public static bool EchangerAvec(int slot)
        {
            Amorcer();
            int mine = MonSiege();
            // The target must be another seat, and the next check requires it to be occupied and
            // on a different team.
            if (mine < 0 || slot < 0 || slot >= sieges.Length || slot == mine)
                return false;
            if (!sieges[slot].occupe || sieges[slot].equipe == sieges[mine].equipe)
                return false;
            // Swapping the team fields leaves both team counts as they were, so no capacity check
            // is needed.
            int equipe = sieges[slot].equipe;
            sieges[slot].equipe = sieges[mine].equipe;
            sieges[mine].equipe = equipe;
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT echange=" + mine + "<->" + slot
                + " equipes=" + sieges[mine].equipe + "/" + sieges[slot].equipe);
            return true;
        }

        public static bool AjouterUnBot(int slot)
        {
            Amorcer();
            // Needs the host flag only; an occupied seat is refused, so a bot never replaces a
            // player.
            if (!JeSuisHote || slot < 0 || slot >= sieges.Length || sieges[slot].occupe)
                return false;
            sieges[slot].occupe = true;
            sieges[slot].bot = true;
            sieges[slot].hote = false;
            sieges[slot].moi = false;
            // Bots are ready at once, so they never hold back the launch.
            sieges[slot].pret = true;
            sieges[slot].pseudo = string.Empty;
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT bot=ajoute siege=" + slot
                + " difficulte=" + difficulteDesBots);
            return true;
        }

        public static bool RetirerLeBot(int slot)
        {
            Amorcer();
            // Only a seat flagged as bot can be cleared.
            if (!JeSuisHote || slot < 0 || slot >= sieges.Length || !sieges[slot].bot)
                return false;
            // L'équipe est préservée : retirer ne décale pas qui est où
            // (LobbyMenuController .3:713 puis SetSlotState).
            sieges[slot] = new Siege { equipe = sieges[slot].equipe };
            return true;
        }

        // -- Réglages de l'hôte ---------------------------------------------

        public static void PoserObjectif(int valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("objectif"))
                return;
            // Clamped to 3 through 30 (six seats times five): 50 becomes 30, and 1 becomes 3.
            objectif = Mathf.Clamp(valeur, ObjectifMin, ObjectifMax);
        }

        public static void PoserFrequenceDesPouvoirs(int valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("frequence-pouvoirs"))
                return;
            // Clamped to 0 through FrequenceMax (2).
            frequenceDesPouvoirs = Mathf.Clamp(valeur, 0, FrequenceMax);
        }

        public static void PoserTirAllie(bool valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("tir-allie"))
                return;
            tirAllie = valeur;
        }

        public static void PoserVolDeDisque(bool valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("vol-de-disque"))
                return;
            volDeDisque = valeur;
        }

        public static void PoserRecul(bool valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("recul"))
                return;
            recul = valeur;
        }

        public static void PoserEffetsDeTemps(bool valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("effets-de-temps"))
                return;
            effetsDeTemps = valeur;
        }

        public static void PoserLobbyPublic(bool valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("lobby-public"))
                return;
            lobbyPublic = valeur;
        }

        public static void PoserDifficulteDesBots(string valeur)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("difficulte-des-bots"))
                return;
            // An unlisted value is dropped silently, even though the host check passed.
            if (Array.IndexOf(DifficultesDeBot, valeur) >= 0)
                difficulteDesBots = valeur;
        }

        /// <summary>La rotation des arènes : l'hôte coche et décoche les
        /// tuiles dessinées du fond.</summary>
        public static bool BasculerLArene(string cle)
        {
            Amorcer();
            // On refusal or an empty key nothing changes and the current selection is returned, so
            // the caller always gets whether the arena is selected after the call.
            if (string.IsNullOrEmpty(cle) || RefuseSiJeNeSuisPasHote("arene"))
                return AreneEstChoisie(cle);
            if (arenes.Contains(cle))
            {
                arenes.Remove(cle);
                return false;
            }
            // Keys are not checked against the catalogue; any non-empty string can be selected.
            arenes.Add(cle);
            return true;
        }

        public static bool AreneEstChoisie(string cle)
        {
            return !string.IsNullOrEmpty(cle) && Arenes.Contains(cle);
        }

        public static bool PoserLesArenes(IList<string> nouvelles)
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("rotation-arenes"))
                return false;
            // The list is replaced, not merged. Null or all-empty input leaves no arena, which
            // makes RaisonDeRefusDeLancement report no_map_selected.
            arenes.Clear();
            if (nouvelles != null)
                for (int i = 0; i < nouvelles.Count; i++)
                    if (!string.IsNullOrEmpty(nouvelles[i]) && !arenes.Contains(nouvelles[i]))
                        arenes.Add(nouvelles[i]);
            return true;
        }

        public static void ChoisirToutesLesArenes()
        {
            Amorcer();
            if (RefuseSiJeNeSuisPasHote("arenes-toutes"))
                return;
            arenes.Clear();
            // Selects the whole catalogue in its own order, replacing the previous selection.
            arenes.AddRange(UI2Stubs.CatalogueDArenes);
        }

        /// <summary>Le refus de code du gateway, posé AVANT l'entrée pour que l'ancrage en
        /// tienne compte ; une raison vide l'efface.</summary>
        public static void PoserLeRefusDuCode(string codeDePartie, string raison)
        {
            // No Amorcer call is needed: refusParCode exists from static initialisation and does
            // not depend on the seats.
            if (string.IsNullOrEmpty(codeDePartie))
                return;
            if (string.IsNullOrEmpty(raison))
                refusParCode.Remove(codeDePartie);
            else
                refusParCode[codeDePartie] = raison;
        }

        /// <summary>Pourquoi le code tapé ne serait pas honoré.</summary>
        public static string RaisonDeRefusDeRejoindre(string codeDePartie)
        {
            Amorcer();
            // Codes shorter than LongueurDuCode (6) are incomplete; a stored gateway refusal for
            // the code comes next, whatever the seats hold.
            if (string.IsNullOrEmpty(codeDePartie) || codeDePartie.Length < LongueurDuCode)
                return "code_incomplet";
            string connue;
            if (refusParCode.TryGetValue(codeDePartie, out connue))
                return connue;
            // Only a local player in seat 0 with every other seat taken gets partie_pleine, the
            // same case that EntrerCommeInvite refuses.
            if (MonSiege() != 0 || PremierSiegeLibre() >= 0)
                return string.Empty;
            return "partie_pleine";
        }

        /// <summary>Le geste du joueur qui tape un code : il n'est PLUS l'hôte. Le code
        /// affiché devient celui de la partie rejointe, le premier siège revient à l'hôte
        /// de cette partie, et sa chaise va dans le siège libre.</summary>
        public static bool EntrerCommeInvite(string codeRejoint)
        {
            Amorcer();
            int monSiege = MonSiege();
            int libre = PremierSiegeLibre();
            // The check comes before any write, so a refused entry keeps the role, code and seats
            // as they were.
            if (monSiege == 0 && libre < 0)
            {
                // Refus TYPÉ : prendre aussi le siège de l'hôte laisserait une couronne
                // orpheline. Un refus ne doit pas ÉCRIRE.
                Debug.LogWarning("[BBBUI2] UI2_LOBBY_ETAT role=invite refuse=partie_pleine"
                    + " consequence=aucune-ecriture (ni couronne orpheline, ni siege vole)");
                return false;
            }

            // From here the player is a guest and no longer creator; a player with no seat gets
            // only these flags and the code changed.
            jeSuisHote = false;
            jeSuisCreateur = false;
            if (!string.IsNullOrEmpty(codeRejoint))
                code = codeRejoint;

            // Example with two teams and seats 0 and 1 occupied: the player's chair moves from
            // seat 0 to seat 2 with team 2 % 2 = 0, and seat 0 becomes an occupied, ready host
            // seat with an empty pseudo.
            if (monSiege == 0)
            {
                // The copy keeps moi set, so MonSiege then finds the player in the new seat.
                sieges[libre] = sieges[0];
                sieges[libre].hote = false;
                ref Siege transfere = ref sieges[libre];
                transfere.equipe = Equipes <= 1 ? 0 : libre % Equipes;
                sieges[0] = new Siege { occupe = true, hote = true, pret = true,
                    // Pas « tu » : ce siège est occupé, c'est l'OCCUPANT qui le nomme
                    // — l'invité n'existe qu'à travers ses chaises (sujet partagé).
                    pseudo = string.Empty, equipe = 0 };
            }
            else if (monSiege > 0)
            {
                // Le serveur REMET la couronne à l'hôte à l'entrée de l'invité.
                sieges[0].hote = sieges[0].occupe;
            }

            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT role=invite code=" + code + " siege=" + MonSiege());
            return true;
        }

        /// <summary>Le joueur redevient hôte et créateur : sa chaise revient au premier siège.</summary>
        public static void HebergerUnLobby()
        {
            Amorcer();
            jeSuisHote = true;
            jeSuisCreateur = true;
            // The code goes back to UI2Stubs.CodeDeLobby, dropping the code of any joined game.
            code = UI2Stubs.CodeDeLobby;
            int monSiege = MonSiege();
            if (monSiege > 0)
            {
                Siege moi = sieges[monSiege];
                // The old seat is emptied but keeps its team, the same way RetirerLeBot empties a
                // seat.
                sieges[monSiege] = new Siege { equipe = sieges[monSiege].equipe };
                moi.hote = true;
                // Team 0 is what ReaffecterLesEquipes gives seat 0 in every disposition, since 0
                // modulo any count is 0.
                moi.equipe = 0;
                // The player's seat replaces whatever seat 0 held.
                sieges[0] = moi;
            }
            else if (monSiege == 0)
            {
                sieges[0].hote = true;
            }
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT role=hote code=" + code);
        }

        /// <summary>Suit la couronne autoritaire du serveur ; vrai si le rôle a changé.</summary>
        public static bool SuivreLaCouronne(bool couronne, bool createur)
        {
            Amorcer();
            // Returns false without logging when neither flag changed, so repeated server updates
            // stay quiet.
            if (jeSuisHote == couronne && jeSuisCreateur == createur)
                return false;
            jeSuisHote = couronne;
            jeSuisCreateur = createur;
            Debug.Log("[BBBUI2] UI2_LOBBY_ETAT role="
                + (couronne ? (createur ? "hote" : "hote-herite") : "invite")
                + " source=couronne-autoritaire");
            return true;
        }

        private static int PremierSiegeLibre()
        {
            // Starts at 1: seat 0 belongs to the host and is never offered as a free seat.
            for (int i = 1; i < sieges.Length; i++)
                if (!sieges[i].occupe)
                    return i;
            return -1;
        }

        public static void ResetForTests()
        {
            // Clearing amorce makes the next access run Amorcer again, rebuilding seats and
            // settings; refusParCode and the log counter are not touched by Amorcer, so they are
            // cleared here.
            amorce = false;
            sieges = null;
            arenes = null;
            noticeDeChangement = null;
            refusParCode.Clear();
            refusJournalises = 0;
        }

        private static readonly Dictionary<string, string> refusParCode
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static readonly string[] RefusDeRejoindreConnus
            = { "code_introuvable", "partie_terminee", "version_outdated", "partie_pleine" };
        public const int NombreDeSieges = 6;
        public const int LongueurDuCode = 6;

        public const string ChangedTag = "UI2_LOBBY_ETAT";

        public const int ObjectifMin = 3;
        /// <summary>
        /// Evaluates to 30.
        /// </summary>
        public const int ObjectifMax = NombreDeSieges * 5;
        public const int ObjectifParDefautPetitRoster = 14;
        public const int ObjectifParDefautGrandRoster = 16;

        public const int FrequenceMax = 2;

        public const string DispositionFfa = "ffa";
        public const string DispositionDuos = "duos";
        public const string DispositionTrios = "trios";
        /// <summary>
        /// The single team used when a disposition's mode cannot be read or has fewer than two
        /// seats per team.
        /// </summary>
        public const int EquipesDeRepli = 1;

        public const string CapaciteBotEnLigne = "lobby_bot";

        public const string BotFacile = "easy";
        public const string BotMoyen = "medium";
        public const string BotDifficile = "hard";

        /// <summary>
        /// Stays false until the first Amorcer call; ResetForTests sets it back to false.
        /// </summary>
        private static bool amorce = false;
    }
}
