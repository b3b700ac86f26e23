/*
 * Keeps the account's owned rewards, its equipped loadout and the reward catalogue in static
 * caches tied to the current session, and sends loadout changes to the backend. Every public read
 * goes through Suivre, which clears a cache and bumps its Version when the session generation
 * changes. Demander starts a load, Poser installs the loaded data and marks it Servi, and a
 * failure callback marks it Indisponible. Equipement is a value type whose Avec methods return
 * modified copies. Write methods build the wanted loadout from the cached one and send it, by
 * server family, to the backend client or to EcrivainPourLesBancs when that is set.
 * UI2RefletDuTitre separately sweeps a periodic white highlight across a TextMeshPro title.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Online;
using UnityEngine;
namespace SOLVEDEX.UI2 {
    public static class UI2RecompensesDuCompte {
        public const string Tag = "UI2_RECOMPENSES";
        /// <summary>
        /// One owned reward as the account serves it; Poser indexes it by id, and kind, cle and
        /// rarete are passed to the rarity registry.
        /// </summary>
        public sealed class Objet {
            public string id;
            public string kind;
            public string rarete;
            public string cle;
            public string source;
            public bool retire;
            public bool anime;
            public string forme;
            public string acquisLe;
            /// <summary>
            /// Exact, case-sensitive match: only the source "base" counts, so "Base" does not.
            /// </summary>
            public bool DeBase => string.Equals(source, "base", StringComparison.Ordinal);
        }
        /// <summary>
        /// Load lifecycle shared by the account cache and the catalogue cache; Inconnu is both the
        /// start state and the state after a reset.
        /// </summary>
        public enum Etat { Inconnu, EnChargement, Servi, Indisponible }
        // Taille exacte de la roue d'émotés du serveur.
        public const int TailleDeLaRoue = 8;
        /// <summary>
        /// Value type: assigning it copies the fields, but roue is an array and stays shared until
        /// AvecLaRoue replaces it with a fresh one.
        /// </summary>
        public struct Equipement {
            public string icone, cadre, banniere, titre, medaille, palette;
            public string aura, traineeDeDash, apparition, victoire, visage, frisbee;
            // Emplacements de disque du serveur : skin et trainée.
            public string skinDeDisque, traineeDeDisque;
            public string[] roue;
            // Identité de l'emplacement de disque demandé ; sans emplacement servi,
            //  repli sur le frisbee legacy s'il est de la bonne famille.
            public string IdentiteDuDisque(bool skin) {
                // Legacy path applies only when both disc slots are empty; the frisbee value is
                // then given only for the slot whose family it matches, so a trail frisbee gives
                // null for a skin request.
                if (string.IsNullOrEmpty(skinDeDisque) && string.IsNullOrEmpty(traineeDeDisque) && !string.IsNullOrEmpty(frisbee)) {
                    return UI2RecompensesDuCompte.EstUnSkinDeDisque(frisbee) != skin ? null : frisbee;
                }
                return skin ? skinDeDisque : traineeDeDisque;
            }
            // Recopie l'autre emplacement ; frisbee = trainée si posée, skin sinon.
            public Equipement AvecLeDisque(bool skin, string identite) {
                var e = this;
                // The other slot is read through IdentiteDuDisque before anything is overwritten,
                // so a legacy frisbee moves into its proper slot. For example, with frisbee "T" as
                // a trail and empty slots, AvecLeDisque(true, "S") gives skin "S", trail "T" and
                // frisbee "T".
                string autre = IdentiteDuDisque(!skin);
                if (skin) { e.skinDeDisque = identite; e.traineeDeDisque = autre; } else { e.traineeDeDisque = identite; e.skinDeDisque = autre; }
                e.frisbee = !string.IsNullOrEmpty(e.traineeDeDisque) ? e.traineeDeDisque : e.skinDeDisque;
                return e;
            }
            /// <summary>
            /// Maps a server kind to the matching field; unknown kinds, including "emote", give
            /// null.
            /// </summary>
            public string Identite(string kind) {
                switch (kind) {
                    case "icon": return icone;
                    case "frame": return cadre;
                    case "banner": return banniere;
                    case "title": return titre;
                    case "medal": return medaille;
                    case "palette": return palette;
                    case "aura": return aura;
                    case "dash_trail": return traineeDeDash;
                    case "spawn_effect": return apparition;
                    case "victory_effect": return victoire;
                    case "faceplate": return visage;
                    // Gives the legacy frisbee field, not the disc slots; use IdentiteDuDisque for
                    // those.
                    case UI2RecompensesDuCompte.GroupeFrisbee: return frisbee;
                    default: return null;
                }
            }
            // Copie modifiée en retour pour rester valeur.
            public Equipement Avec(string kind, string identite) {
                var e = this;
                switch (kind) {
                    case "icon": e.icone = identite; break;
                    case "frame": e.cadre = identite; break;
                    case "banner": e.banniere = identite; break;
                    case "title": e.titre = identite; break;
                    case "medal": e.medaille = identite; break;
                    case "palette": e.palette = identite; break;
                    case "aura": e.aura = identite; break;
                    case "dash_trail": e.traineeDeDash = identite; break;
                    case "spawn_effect": e.apparition = identite; break;
                    case "victory_effect": e.victoire = identite; break;
                    case "faceplate": e.visage = identite; break;
                    case UI2RecompensesDuCompte.GroupeFrisbee:
                        // Un vide efface les deux emplacements de disque.
                        return string.IsNullOrEmpty(identite)
                            ? e.AvecLeDisque(true, null).AvecLeDisque(false, null)
                            : e.AvecLeDisque(UI2RecompensesDuCompte.EstUnSkinDeDisque(identite), identite);
                    default: return e;
                }
                return e;
            }
            /// <summary>
            /// Bounds-checked read: a missing wheel, a negative index or an index past the array
            /// gives null instead of throwing.
            /// </summary>
            public string Emote(int i) => roue == null || i < 0 || i >= roue.Length ? null : roue[i];
            // Copie des huit slots de la roue (null = vide).
            public string[] RoueDeHuit() {
                // Always returns exactly TailleDeLaRoue entries: a shorter stored wheel is padded
                // with nulls, a longer one is cut off, and empty strings become null.
                var roue8 = new string[TailleDeLaRoue];
                for (int i = 0; i < roue8.Length; i++) {
                    string e = Emote(i);
                    roue8[i] = string.IsNullOrEmpty(e) ? null : e;
                }
                return roue8;
            }
            // Roue entière substituée par copie modifiée (null/vide = slot vide).
            public Equipement AvecLaRoue(string[] nouvelle) {
                var e = this;
                var tab = new string[TailleDeLaRoue];
                // Entries past the eighth are dropped and a null input gives eight empty slots;
                // the new array means the cached equipment's wheel is never changed in place.
                for (int i = 0; nouvelle != null && i < tab.Length && i < nouvelle.Length; i++) tab[i] = string.IsNullOrEmpty(nouvelle[i]) ? null : nouvelle[i];
                e.roue = tab;
                return e;
            }
        }
        /// <summary>
        /// Ordered list and id index filled together by Poser and cleared together by every reset,
        /// so they always hold the same objects.
        /// </summary>
        private static readonly List<Objet> possedes = new List<Objet>();
        private static readonly Dictionary<string, Objet> parId = new Dictionary<string, Objet>(StringComparer.Ordinal);
        private static readonly List<string> portraits = new List<string>();
        private static Equipement equipe;
        private static Etat etat = Etat.Inconnu;
        private static string raison = string.Empty;
        /// <summary>
        /// Bumped on every state change so a caller can spot changes by comparing values.
        /// </summary>
        private static int version;
        /// <summary>
        /// Session generation last seen by Suivre; a mismatch with UI2Stubs.GenerationDeSession
        /// triggers a full reset.
        /// </summary>
        private static int generation = int.MinValue;
        /// <summary>
        /// Each getter calls Suivre first, so a read after a session change sees an empty cache in
        /// state Inconnu instead of the old account's data.
        /// </summary>
        public static Etat EtatCourant { get { Suivre(); return etat; } }
        public static string Raison { get { Suivre(); return raison; } }
        public static int Version { get { Suivre(); return version; } }
        public static IList<Objet> Possedes { get { Suivre(); return possedes; } }
        public static IList<string> PortraitsEquipables { get { Suivre(); return portraits; } }
        public static Equipement Equipe { get { Suivre(); return equipe; } }
        /// <summary>
        /// Null or empty ids return false without a lookup; lookups are ordinal and case-sensitive.
        /// </summary>
        public static bool TryObjet(string id, out Objet objet) {
            Suivre();
            objet = null;
            return !string.IsNullOrEmpty(id) && parId.TryGetValue(id, out objet);
        }
        /// <summary>
        /// Turns an equipped identity into a content key: portrait identities pass through
        /// unchanged, owned items give their cle, and anything not owned gives null.
        /// </summary>
        public static string CleDeContenu(string identite) {
            if (string.IsNullOrEmpty(identite)) return null;
            if (UI2CarteDeJoueur.EstUnPortrait(identite)) return identite;
            UI2RecompensesDuCompte.Objet objet;
            if (!TryObjet(identite, out objet)) return null;
            return objet.cle;
        }
        // Vrai si l'identité désigne un skin de disque (clé du compte, sinon du catalogue).
        public static bool EstUnSkinDeDisque(string identite) {
            if (string.IsNullOrEmpty(identite)) return false;
            // Lookup order is the account's owned items, then the catalogue, then the raw identity
            // itself; the first key found is the one classified.
            string contenu = CleDeContenu(identite);
            if (contenu == null) {
                UI2CatalogueDesRecompenses.Article recompense;
                if (UI2CatalogueDesRecompenses.TryArticle(identite, out recompense)) contenu = recompense.cle;
            }
            return SOLVEDEX.Recompenses.DisqueDeSkin.EstUnSkinDeDisque(contenu ?? identite);
        }
        public static UI2CarteDeJoueur CarteDe(Equipement e) {
            // Every card field is turned into a content key, so an identity the account does not
            // own becomes null and AvecDefauts then fills it.
            return new UI2CarteDeJoueur(CleDeContenu(e.icone), CleDeContenu(e.cadre), CleDeContenu(e.banniere), CleDeContenu(e.titre), CleDeContenu(e.medaille), CleDeContenu(e.palette)).AvecDefauts();
        }
        /// <summary>
        /// forcer allows a reload once data is Servi but never starts a second load while one is
        /// running; without a backend client or a live session the state is left unchanged.
        /// </summary>
        public static void Demander(bool forcer = false) {
            Suivre();
            if (SOLVEDEX.Recompenses.VfxCosmetiques.SurLeServeur) return;
            if (etat == Etat.EnChargement || !forcer && etat == Etat.Servi) return;
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante) return;
            etat = Etat.EnChargement;
            version++;
            // The generation is captured so a callback from an earlier session is ignored and
            // cannot overwrite the new session's state.
            int tour = generation;
            client.LireLesRecompenses((ok, motif) => {
                if (tour != generation) return;
                // Only failure is handled here; on success the state stays EnChargement until
                // Poser runs.
                if (!ok) { etat = Etat.Indisponible; raison = motif ?? string.Empty; version++; }
            });
        }
        /// <summary>
        /// A null list leaves the current owned items or portraits in place; an empty list clears
        /// them. The equipment is always replaced.
        /// </summary>
        public static void Poser(IList<Objet> objets, Equipement nouvelEquipement, IList<string> portraitsServis) {
            Suivre();
            if (objets != null) {
                possedes.Clear();
                parId.Clear();
                for (int i = 0; i < objets.Count; i++) {
                    var objet = objets[i];
                    // Null objects and empty ids are skipped, and on duplicate ids the first one
                    // wins.
                    if (objet == null || string.IsNullOrEmpty(objet.id) || parId.ContainsKey(objet.id)) continue;
                    possedes.Add(objet);
                    parId.Add(objet.id, objet);
                    UI2RaretesDeRecompenses.Noter(objet.kind, objet.cle, objet.rarete);
                }
            }
            if (portraitsServis != null) {
                portraits.Clear();
                // Only identities that UI2CarteDeJoueur accepts as portraits are kept.
                for (int i = 0; i < portraitsServis.Count; i++) if (UI2CarteDeJoueur.EstUnPortrait(portraitsServis[i])) portraits.Add(portraitsServis[i]);
            }
            equipe = nouvelEquipement;
            etat = Etat.Servi;
            raison = string.Empty;
            version++;
            // The local player card is rebuilt from the new equipment, so owned-item keys must be
            // set above before CarteDe resolves them.
            UI2CartesDeJoueurs.PoserLaLocale(CarteDe(equipe));
        }
        /// <summary>
        /// Needs only a live session: unlike the other writers it does not check that data was
        /// served and does not route through EcrivainPourLesBancs.
        /// </summary>
        public static void EcrireLaCarte(Equipement voulu, Action<bool, string> fini) {
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante) { fini?.Invoke(false, "session"); return; }
            client.EcrireLaCarte(voulu, fini);
        }
        public static void EcrireLaPalette(string identite, Action<bool, string> fini) {
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante || EtatCourant != Etat.Servi) { fini?.Invoke(false, "session"); return; }
            // Sends the cached equipment with only the palette replaced, through the effects
            // write.
            client.EcrireLesEffets(equipe.Avec("palette", identite), fini);
        }
        // Écriture d'un emplacement par la famille serveur de son kind.
        public static void EcrireLEmplacement(string kind, string identite, Action<bool, string> fini) {
            // Émoté : placé au premier slot libre de la roue.
            if (kind == "emote" && !string.IsNullOrEmpty(identite) && EtatCourant == Etat.Servi
                && (EcrivainPourLesBancs != null || UI2BackendClient.Courant != null && UI2BackendClient.Courant.SessionVivante)) { PlacerLEmote(identite, fini); return; }
            // When EcrivainPourLesBancs is set it takes every non-emote write, whatever the
            // family, and the backend client is not used.
            if (EcrivainPourLesBancs != null && EtatCourant == Etat.Servi) { EcrivainPourLesBancs(GroupeDEcriture(kind), equipe.Avec(kind, string.IsNullOrEmpty(identite) ? null : identite), fini); return; }
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante || EtatCourant != Etat.Servi) { fini?.Invoke(false, "session"); return; }
            var voulu = equipe.Avec(kind, string.IsNullOrEmpty(identite) ? null : identite);
            switch (GroupeDEcriture(kind)) {
                case GroupeCarte: client.EcrireLaCarte(voulu, fini); break;
                case GroupeEffets: client.EcrireLesEffets(voulu, fini); break;
                case GroupeCreature: client.EcrireLeVisage(voulu, fini); break;
                case GroupeFrisbee:
                    // Vide : écriture du frisbee ; sinon écriture de l'emplacement
                    //  de disque de la bonne famille.
                    if (string.IsNullOrEmpty(identite)) client.EcrireLeFrisbee(voulu, fini);
                    else EcrireLeDisque(EstUnSkinDeDisque(identite), identite, fini);
                    break;
                default: fini?.Invoke(false, "famille-inconnue"); break;
            }
        }
        // Écrit plusieurs emplacements d'une même famille en un seul appel.
        public static void EcrireLesEmplacements(IList<string> kinds, IList<string> identites, Action<bool, string> fini) {
            // Kinds and identities must be non-null, non-empty and the same length; any mismatch
            // fails before anything is sent.
            if (kinds == null || identites == null || kinds.Count == 0 || kinds.Count != identites.Count) { fini?.Invoke(false, "famille-inconnue"); return; }
            // Un seul slot : écriture unitaire.
            if (kinds.Count == 1) { EcrireLEmplacement(kinds[0], identites[0], fini); return; }
            var client = UI2BackendClient.Courant;
            bool banc = EcrivainPourLesBancs != null;
            // && binds tighter than ||, so the Servi check applies in both modes, and the session
            // check applies only without EcrivainPourLesBancs.
            if (!banc && (client == null || !client.SessionVivante) || EtatCourant != Etat.Servi) { fini?.Invoke(false, "session"); return; }
            string groupe = GroupeDEcriture(kinds[0]);
            var voulu = equipe;
            for (int i = 0; i < kinds.Count; i++) {
                // Every kind must share the first kind's family; for example, ["icon", "aura"]
                // fails at the second entry because card and effects differ.
                if (GroupeDEcriture(kinds[i]) != groupe) { fini?.Invoke(false, "famille-inconnue"); return; }
                voulu = voulu.Avec(kinds[i], string.IsNullOrEmpty(identites[i]) ? null : identites[i]);
            }
            if (banc) { EcrivainPourLesBancs(groupe, voulu, fini); return; }
            // Without EcrivainPourLesBancs, only the card and effects families can be written in
            // one call; any other family falls through to "famille-inconnue".
            switch (groupe) {
                case GroupeCarte: client.EcrireLaCarte(voulu, fini); return; // icon+frame+banner+title+medal : un appel
                case GroupeEffets: client.EcrireLesEffets(voulu, fini); return; // aura+trainee+apparition+victoire+palette
            }
            fini?.Invoke(false, "famille-inconnue");
        }
        /// <summary>
        /// Writes one disc slot straight to its endpoint; the cached equipment is not used, only
        /// the Servi state is checked.
        /// </summary>
        public static void EcrireLeDisque(bool skin, string identite, Action<bool, string> fini) {
            // identite null/vide = emplacement vidé.
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante || EtatCourant != Etat.Servi) { fini?.Invoke(false, "session"); return; }
            string valeur = string.IsNullOrEmpty(identite) ? null : identite;
            if (skin) client.EcrireLeSkinDeDisque(valeur, fini);
            else client.EcrireLaTraineeDeDisque(valeur, fini);
        }
        // Index du premier slot libre de la roue ; -2 si l'émoté y est déjà,
        //  -1 si la roue est pleine ou absente.
        public static int PlaceDansLaRoue(string[] roue, string id) {
            if (roue == null) return -1;
            int premierLibre = -1;
            // The whole wheel is scanned even after a free slot is found, so a duplicate further
            // on still gives -2. For example, {"a", null, "b"} gives 1 for "c" and -2 for "b".
            for (int i = 0; i < roue.Length; i++) {
                if (string.Equals(roue[i], id, StringComparison.Ordinal)) return -2;
                if (premierLibre < 0 && string.IsNullOrEmpty(roue[i])) premierLibre = i;
            }
            return premierLibre;
        }
        private static void PlacerLEmote(string identite, Action<bool, string> fini) {
            var roue = equipe.RoueDeHuit();
            int libre = PlaceDansLaRoue(roue, identite);
            // An emote already on the wheel counts as success and nothing is written.
            if (libre == -2) { fini?.Invoke(true, null); return; }
            if (libre < 0) { fini?.Invoke(false, RaisonRouePleine); return; }
            // Works on the eight-slot copy from RoueDeHuit, so the cached equipment is not changed
            // until a reply is installed through Poser.
            roue[libre] = identite;
            EcrireLaRoue(roue, fini);
        }
        public static void EcrireLaRoue(string[] roue, Action<bool, string> fini) {
            // Like EcrireLEmplacement, EcrivainPourLesBancs takes the write when data is Servi;
            // otherwise the backend client needs a live session.
            if (EcrivainPourLesBancs != null && EtatCourant == Etat.Servi) { EcrivainPourLesBancs(GroupeRoue, equipe.AvecLaRoue(roue), fini); return; }
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante || EtatCourant != Etat.Servi) { fini?.Invoke(false, "session"); return; }
            client.EcrireLaRoue(equipe.AvecLaRoue(roue), fini);
        }
        // Raison du refus quand la roue est pleine.
        public const string RaisonRouePleine = "emote_roue_pleine";
        /// <summary>
        /// Server family names; GroupeDEcriture returns them and the write paths switch on them.
        /// </summary>
        public const string GroupeCarte = "card";
        public const string GroupeEffets = "effects";
        public const string GroupeCreature = "creature";
        public const string GroupeFrisbee = "boomerang";
        public const string GroupeRoue = "emote_wheel";
        public const string GroupeSkinDeDisque = "disc_skin";
        public const string GroupeTraineeDeDisque = "disc_trail";
        /// <summary>
        /// When set, write calls hand it the family name and the full wanted equipment instead of
        /// calling the backend client; OublierPourLesBancs clears it.
        /// </summary>
        public static Action<string, Equipement, Action<bool, string>> EcrivainPourLesBancs;
        public static string GroupeDEcriture(string kind) {
            switch (kind) {
                case "icon": case "frame": case "banner": case "title": case "medal": return GroupeCarte;
                case "aura": case "dash_trail": case "spawn_effect": case "victory_effect": case "palette": return GroupeEffets;
                case "faceplate": return GroupeCreature;
                case UI2RecompensesDuCompte.GroupeFrisbee: return GroupeFrisbee;
                case "emote": return GroupeRoue;
                // Unknown kinds map to the empty string, which no write path accepts.
                default: return string.Empty;
            }
        }
        /// <summary>
        /// Icon, frame, banner and title may never be emptied; any other kind may only if
        /// RecompenseFamilles knows it.
        /// </summary>
        public static bool VidePermis(string kind) { return kind != "icon" && kind != "frame" && kind != "banner" && kind != "title" && SOLVEDEX.Recompenses.RecompenseFamilles.EstConnue(kind); }
        /// <summary>
        /// Clears the writer and all cached data but keeps the recorded generation, so Suivre does
        /// not reset again until the session changes.
        /// </summary>
        public static void OublierPourLesBancs() {
            EcrivainPourLesBancs = null;
            possedes.Clear(); parId.Clear(); portraits.Clear(); equipe = default(Equipement);
            etat = Etat.Inconnu; raison = string.Empty; version++;
        }
        private static void Suivre() {
            int session = UI2Stubs.GenerationDeSession;
            // Fast path for every read in the same session; the work below runs once for each
            // generation change.
            if (session == generation) return;
            generation = session;
            possedes.Clear(); parId.Clear(); portraits.Clear(); equipe = default(Equipement);
            etat = Etat.Inconnu; raison = string.Empty; version++;
        }
    }
    public static class UI2CatalogueDesRecompenses {
        public sealed class Article {
            public string id;
            public string kind;
            public string rarete;
            public string cle;
            public bool deBase;
            public bool parDefaut;
            public bool achetable;
            public bool retire;
            public bool anime;
            public int prixCredits;
            public int prixBaps;
            public string forme;
            public bool nonAchetable;
        }
        /// <summary>
        /// Plain list without an index: TryArticle scans it in order and returns the first article
        /// with a matching id.
        /// </summary>
        private static readonly List<Article> articles = new List<Article>();
        private static UI2RecompensesDuCompte.Etat etat = UI2RecompensesDuCompte.Etat.Inconnu;
        private static int version;
        private static int generation = int.MinValue;
        public static UI2RecompensesDuCompte.Etat EtatCourant { get { Suivre(); return etat; } }
        public static int Version { get { Suivre(); return version; } }
        public static IList<Article> Articles { get { Suivre(); return articles; } }
        public static bool TryArticle(string id, out Article article) {
            Suivre();
            article = null;
            if (string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < articles.Count; i++) if (articles[i] != null && string.Equals(articles[i].id, id, StringComparison.Ordinal)) { article = articles[i]; return true; }
            return false;
        }
        /// <summary>
        /// Unlike the account load there is no force option and no live-session check, only a
        /// non-null client; once Servi the catalogue is never reloaded within a session.
        /// </summary>
        public static void Demander() {
            Suivre();
            if (SOLVEDEX.Recompenses.VfxCosmetiques.SurLeServeur) return;
            if (etat == UI2RecompensesDuCompte.Etat.EnChargement || etat == UI2RecompensesDuCompte.Etat.Servi) return;
            var client = UI2BackendClient.Courant;
            if (client == null) return;
            etat = UI2RecompensesDuCompte.Etat.EnChargement;
            version++;
            int tour = generation;
            // The captured generation drops stale callbacks; on success the state stays
            // EnChargement until Poser runs.
            client.LireLeCatalogueDesRecompenses((ok, motif) => { if (tour == generation && !ok) { etat = UI2RecompensesDuCompte.Etat.Indisponible; version++; } });
        }
        /// <summary>
        /// Always replaces the whole list, so null gives an empty catalogue that is still marked
        /// Servi; articles with a null or empty id are skipped.
        /// </summary>
        public static void Poser(IList<Article> lus) {
            Suivre();
            articles.Clear();
            if (lus != null) for (int i = 0; i < lus.Count; i++) if (lus[i] != null && !string.IsNullOrEmpty(lus[i].id)) { articles.Add(lus[i]); UI2RaretesDeRecompenses.Noter(lus[i].kind, lus[i].cle, lus[i].rarete); }
            etat = UI2RecompensesDuCompte.Etat.Servi;
            version++;
        }
        /// <summary>
        /// Unlike Suivre it keeps the recorded generation, so the cleared catalogue is not reset
        /// again until the session changes.
        /// </summary>
        public static void OublierPourLesBancs() {
            articles.Clear();
            etat = UI2RecompensesDuCompte.Etat.Inconnu;
            version++;
        }
        private static void Suivre() {
            int session = UI2Stubs.GenerationDeSession;
            if (session == generation) return;
            generation = session;
            articles.Clear();
            etat = UI2RecompensesDuCompte.Etat.Inconnu;
            version++;
        }
    }
    // Reflet du titre équipé : une bande blanche balaie le texte TMP rendu,
    //  alpha des sommets conservé. En mode banc, l'horloge du banc remplace
    //  le temps réel.
    [DisallowMultipleComponent]
    public sealed class UI2RefletDuTitre : MonoBehaviour {
        /// <summary>
        /// Blend fraction toward white at the centre of the band.
        /// </summary>
        public const float Intensite = 0.55f; // +55% vers le blanc, alpha d'origine conservé
        /// <summary>
        /// Half-width of the band as a fraction of the text rectangle's width.
        /// </summary>
        public const float DemiBande = 0.18f; // portée normalisée le long du rectangle
        [NonSerialized] private TMPro.TMP_Text texte;
        [NonSerialized] private bool actif;
        /// <summary>
        /// True while the mesh holds tinted colors; Rendre clears it after rebuilding the mesh.
        /// </summary>
        [NonSerialized] private bool salie;
        [NonSerialized] private UI2HoteDEcran hoteDEcran = default;
        public bool Arme { get { return actif; } }
        /// <summary>
        /// Turning it off restores the untinted text at once instead of waiting for the next
        /// LateUpdate.
        /// </summary>
        public void Poser(bool voulu) {
            actif = voulu;
            if (!actif && salie) Rendre();
        }
        private void LateUpdate() {
            if (hoteDEcran.EstCache(this)) return;
            // When disabled, when motion is off or when the motion regime is not full, any
            // leftover tint is removed first so the text never stays half-lit.
            if (!actif || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) { if (salie) Rendre(); return; }
            if (texte == null) texte = GetComponent<TMPro.TMP_Text>();
            if (texte == null) return;
            const float Periode = 5.5f, Balayage = 0.7f; // 0,7 s de balayage toutes les 5,5 s
            // Time wraps every 5.5 s, so only the first 0.7 s of each cycle draws the band and the
            // rest shows plain text.
            float t = Mathf.Repeat(UI2Mouvement.ModeBanc ? UI2Mouvement.TempsDuBanc : Time.unscaledTime, Periode);
            if (t > Balayage) { if (salie) Rendre(); return; }
            // The centre runs from -0.18 to 1.18, so the band starts and ends fully outside the
            // text. For example, t = 0.35 gives a centre of 0.5.
            float centre = Mathf.Lerp(-DemiBande, 1f + DemiBande, t / Balayage);
            Balayer(centre);
        }
        private void Balayer(float centre) {
            // The mesh is rebuilt every frame so the tint starts from fresh colors and does not
            // build up across frames.
            texte.ForceMeshUpdate(false, false);
            var info = texte.textInfo;
            if (info == null || info.characterCount == 0) return;
            var bloc = texte.rectTransform.rect;
            // Width is clamped to at least 1 so an empty or collapsed rectangle cannot cause a
            // divide by zero.
            float largeur = Mathf.Max(1f, bloc.width);
            // Every vertex blends from the component's base color, not from its own vertex color,
            // and the base alpha is kept.
            Color32 baseCol = texte.color;
            for (int i = 0; i < info.characterCount; i++) {
                var c = info.characterInfo[i];
                if (!c.isVisible) continue;
                var couleurs = info.meshInfo[c.materialReferenceIndex].colors32;
                // Each visible character has four vertices, starting at vertexIndex in its
                // material's mesh.
                for (int k = 0; k < 4; k++) {
                    int v = c.vertexIndex + k;
                    float x = (info.meshInfo[c.materialReferenceIndex].vertices[v].x - bloc.xMin) / largeur;
                    // Tint falls off linearly from the centre. For example, x = 0.59 with centre
                    // 0.5 gives 1 - 0.09 / 0.18 = 0.5, times 0.55, so 0.275 of the way to white.
                    float part = Mathf.Clamp01(1f - Mathf.Abs(x - centre) / DemiBande) * UI2RefletDuTitre.Intensite;
                    couleurs[v] = Color32.Lerp(baseCol, new Color32(255, 255, 255, baseCol.a), part);
                }
            }
            // Uploads only the color channel, so positions and UVs are not resent.
            texte.UpdateVertexData(TMPro.TMP_VertexDataUpdateFlags.Colors32);
            salie = true;
        }
        private void Rendre() {
            salie = false;
            if (texte == null) texte = GetComponent<TMPro.TMP_Text>();
            // Rebuilding the mesh throws away the tinted colors and brings back the text's own
            // colors.
            if (texte != null) texte.ForceMeshUpdate(false, false);
        }
    }
}
