using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'éditeur de carte de joueur : changer d'icône, de cadre, de bannière, de titre ou de médaille,
    /// avec une prévisualisation de la carte. Les objets possédés et ceux du catalogue forment l'arène,
    /// triée comme la vitrine ; un objet retiré y reste affiché mais non équipable.
    /// </summary>
    public static class UI2EditeurDeCarte
    {
        /// <summary>Les familles que l'éditeur recompose dans la carte de joueur.</summary>
        public static readonly string[] Familles = { "icon", "frame", "banner", "title", "medal" };

        public static string TermeDuCompteur(string kind) { return "ui2_carte_compteur_" + kind; }
        public static IEnumerable<string> TermesDuCompteur { get { foreach (string k in Familles) yield return TermeDuCompteur(k); } }

        /// <summary>Une entrée de l'arène.</summary>
        public sealed class Entree
        {
            public string id;                // null pour la pastille neutre (« Aucune »)
            public string kind;
            public string cle;
            public int rang;
            public bool possede;
            public bool equipe;
            public bool achetable;
            public bool anime;
            public bool retire;
            public bool aucune;
            public bool portrait;            // un portrait-icône (UI2PortraitsDIcones)
            public int prixCredits;
            public string source;            // l'origine d'un objet déjà possédé
            public string forme;
            public int prixBaps;
            public bool nonAchetable;        // retiré de la vente
            public bool nouveau;             // à peine acquis
            public string termeDuVide;       // le terme qui nomme l'élément vide dans l'arène

            /// <summary>
            /// An object is equipable only if it is owned, not retired and not already equipped;
            /// the neutral chip counts as owned.
            /// </summary>
            public bool Equipable { get { return possede && !retire && !equipe; } }
            // Le rang d'un objet posé dans les huit emplacements de la roue des émojis, ou -1.
            public int emplacement = -1;
        }

        public enum Filtre { Tous, Possedes, Boutique }

        /// <summary>L'arène pour une famille, dans l'ordre de la vitrine.</summary>
        public static List<Entree> Construire(string kind, Filtre filtre)
        {
            return Construire(kind, filtre, UI2RecompensesDuCompte.Possedes, UI2RecompensesDuCompte.PortraitsEquipables,
                              UI2CatalogueDesRecompenses.Articles, UI2RecompensesDuCompte.Equipe, UI2RecompensesDuCompte.EtatCourant == UI2RecompensesDuCompte.Etat.Servi);
        }

        /// <summary>Le cœur de l'arène, sur des listes passées en argument pour qu'un banc la lise sans
        /// connexion : ce que le compte possède, ses portraits, ce que le catalogue propose et
        /// l'équipement posé.</summary>
        public static List<Entree> Construire(string kind, Filtre filtre,
                                              IList<UI2RecompensesDuCompte.Objet> possedes,
                                              IList<string> portraits,
                                              IList<UI2CatalogueDesRecompenses.Article> catalogue,
                                              UI2RecompensesDuCompte.Equipement equipement, bool servi)
        {
            // connus removes duplicates across sources. Owned objects are added first, so a
            // catalog article the account already owns is skipped.
            var entrees = new List<Entree>();
            var connus = new HashSet<string>(StringComparer.Ordinal);
            // Sans réponse du serveur, rien n'est marqué équipé.
            string identite = servi ? equipement.Identite(kind) : null;
            // Le boomerang porte deux identités, une par disque.
            string identiteVol = null;
            // For the boomerang, the two disc identities replace the one from Identite(kind), and
            // either of them marks an object as equipped.
            if (servi && kind == "boomerang")
            {
                identite = equipement.IdentiteDuDisque(false);
                identiteVol = equipement.IdentiteDuDisque(true);
            }

            // La pastille neutre, quand la famille permet le vide.
            if (servi && kind != "emote" && UI2RecompensesDuCompte.VidePermis(kind))
            {
                // The neutral chip is equipped only when no identity is equipped for this family.
                entrees.Add(new Entree { id = null, kind = kind, cle = null, rang = 0, possede = true, aucune = true,
                                         equipe = string.IsNullOrEmpty(identite) && string.IsNullOrEmpty(identiteVol) });
            }

            if (servi && possedes != null)
                for (int i = 0; i < possedes.Count; i++)
                {
                    var o = possedes[i];
                    // An object of another family, with no id, or already seen is skipped; the
                    // first occurrence wins.
                    if (o == null || o.kind != kind || string.IsNullOrEmpty(o.id) || !connus.Add(o.id)) continue;
                    int posteEmote = kind == "emote" ? EmplacementDansLaRoue(equipement, o.id) : -1;
                    entrees.Add(new Entree
                    {
                        id = o.id, kind = kind, cle = o.cle, rang = UI2RaretesDeRecompenses.RangDeLaLettre(o.rarete),
                        possede = true, retire = o.retire, source = o.source,
                        // Émoji : « Équipé » y est la PRÉSENCE dans la roue.
                        equipe = kind == "emote" ? posteEmote >= 0
                                                 : (string.Equals(o.id, identite, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(o.id, identiteVol, StringComparison.OrdinalIgnoreCase)),
                        anime = o.anime || AnimeAuCatalogue(catalogue, o.id),
                        forme = o.forme ?? FormeAuCatalogue(catalogue, o.id),
                        emplacement = posteEmote,
                    });
                }

            if (servi && kind == "icon" && portraits != null)
                for (int i = 0; i < portraits.Count; i++)
                {
                    string id = portraits[i];
                    // A portrait is only added for the icon family, and only when EstUnPortrait
                    // accepts its id.
                    if (!UI2CarteDeJoueur.EstUnPortrait(id) || !connus.Add(id)) continue;
                    entrees.Add(new Entree { id = id, kind = kind, cle = id, rang = 0, possede = true, portrait = true,
                                             equipe = string.Equals(id, identite, StringComparison.OrdinalIgnoreCase) });
                }

            if (catalogue != null)
                for (int i = 0; i < catalogue.Count; i++)
                {
                    var a = catalogue[i];
                    // Retired catalog articles are never shown to non-owners; an owned retired
                    // object still appears through possedes.
                    if (a == null || a.kind != kind || string.IsNullOrEmpty(a.id) || a.retire || connus.Contains(a.id)) continue;
                    if (a.deBase) continue; // un objet de base ne se vend pas
                    connus.Add(a.id);
                    entrees.Add(new Entree
                    {
                        id = a.id, kind = kind, cle = a.cle, rang = UI2RaretesDeRecompenses.RangDeLaLettre(a.rarete),
                        possede = false, achetable = a.achetable && !a.nonAchetable, anime = a.anime,
                        prixCredits = a.prixCredits, prixBaps = a.prixBaps, forme = a.forme, nonAchetable = a.nonAchetable,
                    });
                }

            // The sort runs before filtering, so every window keeps the showcase order.
            entrees.Sort(Comparer);

            if (filtre == Filtre.Tous) return entrees;
            var fenètre = new List<Entree>(entrees.Count);
            for (int i = 0; i < entrees.Count; i++)
            {
                var e = entrees[i];
                // The shop window shows only objects that are not owned and still purchasable; the
                // neutral chip counts as owned.
                bool voit = filtre == Filtre.Possedes ? e.possede : (!e.possede && e.achetable);
                if (voit) fenètre.Add(e);
            }
            return fenètre;
        }

        private static bool AnimeAuCatalogue(IList<UI2CatalogueDesRecompenses.Article> catalogue, string id)
        {
            if (catalogue != null)
                for (int i = 0; i < catalogue.Count; i++)
                    if (catalogue[i] != null && string.Equals(catalogue[i].id, id, StringComparison.OrdinalIgnoreCase)) return catalogue[i].anime;
            return false;
        }

        private static string FormeAuCatalogue(IList<UI2CatalogueDesRecompenses.Article> catalogue, string id)
        {
            if (catalogue != null)
                for (int i = 0; i < catalogue.Count; i++)
                    if (catalogue[i] != null && string.Equals(catalogue[i].id, id, StringComparison.OrdinalIgnoreCase)) return catalogue[i].forme;
            return null;
        }

        /// <summary>Le rang dont l'objet occupe un emplacement de la roue des émojis, ou -1 s'il n'y est
        /// pas.</summary>
        public static int EmplacementDansLaRoue(UI2RecompensesDuCompte.Equipement equipement, string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            // The wheel has eight slots, 0 to 7; the first match gives the slot.
            for (int i = 0; i < 8; i++)
                if (string.Equals(equipement.Emote(i), id, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // ─── La garde de vitrine ---------------------------------------------------------------

        /// <summary>La permutation à appliquer à une liste pour lui faire suivre l'ordre de
        /// <paramref name="precedent"/> : le résultat, au rang i, est le rang dans l'ancienne liste de
        /// l'entrée à placer au rang i de la nouvelle.
        /// Une clé absente de <paramref name="precedent"/> passe après celles qui y sont, dans son ordre
        /// de liste. <paramref name="sections"/>, parallèle à <paramref name="cles"/>, isole les groupes
        /// dans leur ordre d'apparition. Sans précédent, l'ordre reste inchangé.</summary>
        public static List<int> OrdreGarde(IList<string> cles, IList<string> precedent, IList<int> sections)
        {
            // Example: cles [a,b,c] with precedent [c,a] gives [2,0,1]. c comes first, then a,
            // then b, which was not in precedent.
            var ordre = new List<int>(cles != null ? cles.Count : 0);
            for (int i = 0; cles != null && i < cles.Count; i++) ordre.Add(i);
            if (cles == null || precedent == null || precedent.Count == 0) return ordre;

            var rang = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < precedent.Count; i++)
                if (precedent[i] != null && !rang.ContainsKey(precedent[i])) rang.Add(precedent[i], i);

            var rangDeSection = new Dictionary<int, int>();
            for (int i = 0; sections != null && i < sections.Count; i++)
                if (!rangDeSection.ContainsKey(sections[i])) rangDeSection.Add(sections[i], rangDeSection.Count);

            ordre.Sort((x, y) =>
            {
                // An index beyond the end of sections falls into the group ranked 0.
                int sx = sections != null && x < sections.Count ? rangDeSection[sections[x]] : 0;
                int sy = sections != null && y < sections.Count ? rangDeSection[sections[y]] : 0;
                if (sx != sy) return sx.CompareTo(sy);
                // A key missing from precedent gets int.MaxValue. The tie on the original index
                // keeps those keys in list order, which List.Sort alone would not guarantee.
                int ax = rang.TryGetValue(cles[x] ?? string.Empty, out int rx) ? rx : int.MaxValue;
                int ay = rang.TryGetValue(cles[y] ?? string.Empty, out int ry) ? ry : int.MaxValue;
                return ax != ay ? ax.CompareTo(ay) : x.CompareTo(y);
            });
            return ordre;
        }

        /// <summary>La clé d'une entrée pour <see cref="OrdreGarde"/> : l'identité d'un article
        /// possédé, sa clé de catalogue sinon, et la pastille neutre à part.</summary>
        public static string CleDOrdre(Entree e)
        {
            // The neutral chip gets a key of its own, kept apart from article ids.
            return e == null ? string.Empty : e.aucune ? "\u0001aucune" : e.id ?? e.cle ?? string.Empty;
        }

        /// <summary>Applique une permutation à une liste parallèle ; sans effet si l'alignement a
        /// disparu entre les listes.</summary>
        public static void Permuter<T>(List<T> liste, IList<int> ordre)
        {
            if (liste == null || ordre == null || ordre.Count != liste.Count) return;
            // The list is copied first, because writing in place would overwrite entries that are
            // still needed.
            var ancienne = new List<T>(liste);
            for (int i = 0; i < ordre.Count; i++) liste[i] = ancienne[ordre[i]];
        }

        /// <summary>Trie une liste d'arène dans l'ordre de la vitrine (<see cref="Comparer"/>).</summary>
        public static void Trier(List<Entree> entrees)
        {
            if (entrees != null) entrees.Sort(Comparer);
        }

        /// <summary>
        /// The order is group, then higher rank first, then ordinal key, with a null key treated as
        /// empty.
        /// </summary>
        private static int Comparer(Entree a, Entree b)
        {
            int c = Groupe(a).CompareTo(Groupe(b));
            if (c != 0) return c;
            c = b.rang.CompareTo(a.rang);                                  // plus rare devant
            return c != 0 ? c : string.CompareOrdinal(a.cle ?? string.Empty, b.cle ?? string.Empty);
        }

        // l'ordre de la vitrine : l'équipé devant, puis les possédés, la boutique, l'invendable et les retirés
        private static int Groupe(Entree e)
        {
            // The neutral chip sorts first when it is equipped; otherwise it sits with the owned
            // objects in group 2.
            if (e.aucune) return e.equipe ? 0 : 2;
            if (e.equipe) return 1;
            // An owned but retired object goes last (group 5), after the articles that cannot be
            // bought (group 4).
            if (e.possede) return e.retire ? 5 : 2;
            return e.achetable ? 3 : 4;
        }

        // ─── Le compteur ------------------------------------------------------------------------

        /// <summary>Le vide compte comme un objet, sauf pour une médaille, une aura ou un émoji.</summary>
        public static bool LeVideEstUnObjet(string kind)
        {
            return kind != "medal" && kind != "aura" && kind != "emote";
        }

        /// <summary>Combien d'objets la fenêtre contient, et combien sont détenus
        /// — ce que montre la barre de titre. Le vide « Aucune » ne compte que quand c'est un
        /// objet.</summary>
        public static void Compter(IList<Entree> toutes, out int possedes, out int total)
        {
            possedes = 0;
            total = 0;
            if (toutes == null) return;
            for (int i = 0; i < toutes.Count; i++)
            {
                // For medals, auras and emotes the neutral chip is not counted. Example: a neutral
                // chip, 2 owned and 3 in the shop give 2 of 5 for a medal, and 3 of 6 for a frame.
                if (toutes[i] == null || (toutes[i].aucune && !LeVideEstUnObjet(toutes[i].kind))) continue;
                total++;
                if (toutes[i].possede) possedes++;
            }
        }

        // ─── La prévisualisation -----------------------------------------------------------------

        /// <summary>La carte équipée avec ce choix de plus ; un choix « Aucune » retire l'élément de
        /// sa famille.</summary>
        public static UI2CarteDeJoueur Candidate(UI2CarteDeJoueur equipee, Entree regardee)
        {
            if (regardee == null) return equipee.AvecDefauts();
            // With nothing selected, only the defaults are applied to the equipped card.
            return equipee.Avec(regardee.kind, regardee.aucune ? null : regardee.cle).AvecDefauts();
        }

        /// <summary>L'équipement complet à écrire pour un choix : l'équipement courant, avec la seule
        /// famille choisie changée.</summary>
        public static UI2RecompensesDuCompte.Equipement AEcrire(UI2RecompensesDuCompte.Equipement equipe, Entree choisie)
        {
            // A choice is written by id, while the preview uses its cle; for the neutral chip both
            // become null.
            return choisie == null ? equipe : equipe.Avec(choisie.kind, choisie.aucune ? null : choisie.id);
        }

        // ─── Les libellés ------------------------------------------------------------------------

        /// <summary>Le nom de l'article, ou celui de l'élément vide. Un portrait n'a pas de nom de
        /// catalogue : son identité en tient lieu.</summary>
        public static string Nom(Entree e, string langue)
        {
            if (e == null) return string.Empty;
            if (e.aucune) return UI2Strings.Resolve(e.termeDuVide ?? TermeDuVide(e.kind), langue, "None");
            if (e.portrait)
            {
                // A portrait key without the creation prefix is read as a cast key.
                if (e.cle.StartsWith("portrait:creation:", StringComparison.Ordinal))
                {
                    string creationId = e.cle.Substring("portrait:creation:".Length);
                    // Une créature du studio porte son nom ; introuvable, elle s'affiche en tiret.
                    if (UI2CreaturesDeStudio.EstDeLaFormeStudio(creationId))
                    {
                        if (!UI2CreaturesDeStudio.TryTrouver(creationId, out UI2CreaturesDeStudio.Creature creature))
                            return "—";
                        return UI2CreaturesDeStudio.NomDansLaLangue(creature, UI2Strings.IsFrenchLanguageCode(langue));
                    }
                    return UI2Strings.Resolve("ui2_carte_portrait_creation", langue, "My creation");
                }
                // Une identité de la distribution porte son animal encodé ; le slug sert de repli s'il
                // ne se décode pas ou n'a pas de nom affichable.
                string encode = e.cle.Substring("portrait:cast:".Length);
                string slug;
                try { slug = Uri.UnescapeDataString(encode); }
                catch (UriFormatException) { slug = encode; }
                string nom = UI2CreatureCatalog.NomAffichable(slug);
                return string.IsNullOrEmpty(nom) ? slug : nom;
            }
            var catalogue = SOLVEDEX.Recompenses.CatalogueDeRecompenses.Actuel;
            if (catalogue != null)
            {
                // Un titre : son texte prime sur son nom.
                if (e.kind == "title")
                {
                    string texte = catalogue.Texte(e.kind, e.cle, langue);
                    if (!string.IsNullOrEmpty(texte)) return texte;
                }
                return catalogue.Nom(e.kind, e.cle, langue);
            }
            return e.cle ?? string.Empty;
        }

        // L'élément vide n'a pas le même libellé selon la famille.
        public static string TermeDuVide(string kind)
        {
            switch (kind)
            {
                case "aura": return "ui2_collection_vide_aura";
                case "dash_trail": return "ui2_collection_vide_trainee";
                case "spawn_effect": return "ui2_collection_vide_apparition";
                case "victory_effect": return "ui2_collection_vide_victoire";
                case "palette": return "ui2_collection_vide_palette";
                case "faceplate": return "ui2_collection_vide_visage";
                case "boomerang": return "ui2_collection_vide_frisbee";
                // Any family not listed, medal included, uses the no-medal term.
                default: return "ui2_carte_aucune_medaille";
            }
        }

        /// <summary>D'où vient un objet déjà possédé : le terme d'affichage de son origine, indépendant
        /// de la langue du client. Null pour une origine absente.</summary>
        public static string TermeDeSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            if (source == "base") return "ui2_carte_source_base";
            if (source.StartsWith("shop", StringComparison.Ordinal) || source.StartsWith("cosmetic_purchase", StringComparison.Ordinal))
                return "ui2_carte_source_boutique";
            if (source.StartsWith("season_", StringComparison.Ordinal)) return "ui2_carte_source_passe";
            if (source.StartsWith("ranked", StringComparison.Ordinal)) return "ui2_carte_source_classe";
            // Any unrecognised origin counts as a generic reward.
            return "ui2_carte_source_recompense";
        }

        /// <summary>Le message d'une écriture refusée — le serveur dit pourquoi.</summary>
        public static string TermeDeRaison(string raison)
        {
            switch (raison)
            {
                case "reward_not_owned":
                case "reward_not_found": return "ui2_carte_refus_non_possede";
                case "item_retired": return "ui2_carte_refus_retire";
                case "portrait_not_presentable": return "ui2_carte_refus_portrait";
                case "cadence":
                case "cosmetic_write_rate_limit": return "ui2_carte_refus_cadence";
                case "route-absente": return "ui2_carte_bientot";
                case "session": return "ui2_carte_refus_session";
                // Any unrecognised reason, null included, is shown as a network refusal.
                default: return "ui2_carte_refus_reseau";
            }
        }
    }
}
