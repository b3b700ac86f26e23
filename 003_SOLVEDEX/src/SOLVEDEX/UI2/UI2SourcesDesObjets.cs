using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    // Ou se procure un objet : remonter ses sources, tenir l'index des paliers du Season Pass et deduire,
    // item par item, d'ou il vient et ou il s'obtient. Aucun acces Unity.
    public static class UI2SourcesDesObjets
    {
        // Index du glyphe du Season Pass dans `NomsDesGlyphes`.
        public const int GlypheDuPasse = 6;
        /// <summary>
        /// Where an unowned item can be obtained, as used for the card's primary button.
        /// </summary>
        public enum Destination
        {
            Aucune,
            Passe,
            Classement
        }

        // Ou se retrouver : la piste gratuite ou premium du Season Pass, et le palier.
        public struct PlaceDansLePasse
        {
            public int palier;
            public bool premium;
        }

        // Index identifiant -> place, construit depuis le snapshot du Season Pass. Un objet garde
        // le palier le plus bas ; à palier égal, une place premium déjà indexée est remplacée.
        public sealed class IndexDuPasse
        {
            public void Ajouter(int palier, bool premium, IList<string> objets)
            {
                for (int i = 0; objets != null && i < objets.Count; i++)
                {
                    string id = objets[i];
                    if (string.IsNullOrEmpty(id) || palier <= 0) continue;
                    PlaceDansLePasse deja;
                    // Replaces the entry when the new tier is lower, or when it is equal and the
                    // indexed place is premium. For example, after tier 5 premium, adding tier 5
                    // free replaces it, while tier 7 of either kind does not.
                    if (!places.TryGetValue(id, out deja) || deja.palier >= palier && (deja.palier != palier || deja.premium))
                    {
                        places[id] = new PlaceDansLePasse {palier = palier, premium = premium};
                    }
                }
            }

            /// <summary>
            /// The id is tried before the variant key; both are compared case-insensitively.
            /// </summary>
            public bool TryTrouver(string id, string cle, out PlaceDansLePasse place)
            {
                if (!string.IsNullOrEmpty(id) && places.TryGetValue(id, out place)) return true;
                if (!string.IsNullOrEmpty(cle) && places.TryGetValue(cle, out place)) return true;
                place = default(PlaceDansLePasse);
                return false;
            }

            // Nombre d'objets indexés.
            public int Nombre { get { return places.Count; } }

            public static IndexDuPasse Lire()
            {
                IndexDuPasse index = new IndexDuPasse();
                UI2BackendSnapshot snap = UI2Stubs.BackendSnapshot;
                if (snap == null) return index;
                // Each pass reward row feeds the index; rows with a tier of 0 or below are ignored
                // by Ajouter.
                for (int i = 0; i < snap.PassRewards.Count; i++)
                {
                    UI2Progression.Recompense r = snap.PassRewards[i];
                    index.Ajouter(r.palier, r.piste == UI2Progression.Piste.Premium, r.objets);
                }
                return index;
            }

            private readonly Dictionary<string, PlaceDansLePasse> places = new Dictionary<string, PlaceDansLePasse>(StringComparer.OrdinalIgnoreCase);
        }

        // Ce qu'on sait d'un seul objet, hors inventaire : sa source, l'endroit ou ça se passe, le palier.
        public struct SourceDObjet
        {
            public UI2SourcesDesTitres.Source source;
            public int palier;
            public bool premium;
            public bool enVenteAujourdhui;
            public Destination destination;
            // Une source muette n'affiche aucune ligne de provenance.
            public bool muette;
        }

        // Un objet de butin sans palier ni vente du jour n'a pas de provenance à afficher : il devient muet.
        public static SourceDObjet SansProvenanceInventee(SourceDObjet s)
        {
            // Only loot is muted; a loot item with a pass tier or on sale today keeps its line.
            if (s.source == UI2SourcesDesTitres.Source.Butins && s.palier <= 0 && !s.enVenteAujourdhui)
            {
                s.muette = true;
                s.destination = Destination.Aucune;
            }
            return s;
        }

        // Glyphe par source, indexé comme `NomsDesGlyphes` : l'index est la valeur de l'enum.
        // Un objet du Season Pass reçoit le ticket.
        public static int IndexDuGlyphe(SourceDObjet s)
        {
            // The tier comes first: any pass tier or pass destination gives the ticket whatever
            // the source.
            if (s.palier > 0 || s.destination == Destination.Passe) return GlypheDuPasse;
            int i = (int)s.source;
            // Enum values outside 0..5 fall back to glyph 0, so the ticket is reached only through
            // the pass.
            return i < 0 || i >= 6 ? 0 : i;
        }
        public static readonly string[] NomsDesGlyphes = { "Scroll", "Trophy", "CalendarBlank", "Storefront", "Package", "Gift", "Ticket" };

        // Déduit d'où vient un objet : possédé, il garde la source servie ; sinon classement, Season Pass,
        // saison, boutique, et les butins en dernier.
        public static SourceDObjet Deduire(string id, string cle, bool possede, string sourceServie,
            bool enVenteAujourdhui, bool vendableEnBoutique, IndexDuPasse passe)
        {
            SourceDObjet res = new SourceDObjet();
            // An owned item never counts as on sale.
            res.enVenteAujourdhui = enVenteAujourdhui && !possede;

            PlaceDansLePasse place; place = default(PlaceDansLePasse);
            bool estAuPasse = passe != null && passe.TryTrouver(id, cle, out place);

            // An owned item returns with no tier, destination or premium flag; only the served
            // source is kept, or Recompenses when it is empty.
            if (possede)
            {
                res.source = string.IsNullOrEmpty(sourceServie)
                    ? UI2SourcesDesTitres.Source.Recompenses
                    : UI2SourcesDesTitres.DeLaSourceServie(sourceServie);
                return res;
            }

            if (estAuPasse)
            {
                res.palier = place.palier;
                res.premium = place.premium;
            }

            string identifiant = id ?? string.Empty;
            string cleVariante = cle ?? string.Empty;
            // Une récompense classée se reconnaît à sa clé comme à son identifiant.
            bool rangee = cleVariante.StartsWith("title_ranked_", StringComparison.Ordinal) ||
                          identifiant.StartsWith("ranked_", StringComparison.Ordinal) ||
                          identifiant.StartsWith("title_ranked_", StringComparison.Ordinal) ||
                          cleVariante.IndexOf("_ranked_", StringComparison.Ordinal) >= 0;
            // Ranked is checked before the pass index, so a ranked item also listed in the pass is
            // still reported as Classe.
            if (rangee)
            {
                res.source = UI2SourcesDesTitres.Source.Classe;
                // When the item is on sale today, the destination is cleared so that Principale
                // shows Acheter without a competing pass or ranked target.
                res.destination = res.enVenteAujourdhui ? Destination.Aucune : Destination.Classement;
                return res;
            }

            if (estAuPasse)
            {
                res.source = UI2SourcesDesTitres.Source.Saison;
                res.destination = res.enVenteAujourdhui ? Destination.Aucune : Destination.Passe;
                return res;
            }

            // A season key found outside the pass index gives Saison with no tier and no
            // destination.
            if (UI2SourcesDesTitres.EstUneCleDeSaison(identifiant) || UI2SourcesDesTitres.EstUneCleDeSaison(cleVariante))
            {
                res.source = UI2SourcesDesTitres.Source.Saison;
                return res;
            }

            // An item on sale today reaches this point only if no earlier rule matched.
            if (enVenteAujourdhui || vendableEnBoutique)
            {
                res.source = UI2SourcesDesTitres.Source.Boutique;
                return res;
            }

            res.source = UI2SourcesDesTitres.Source.Butins;
            return res;
        }

        // La ligne de provenance affichee quand l'objet n'est pas encore possede.
        public static string Ligne(SourceDObjet s, bool possede, string langue)
        {
            if (possede || s.muette) return string.Empty;
            string piste = UI2Strings.Resolve(s.premium ? "ui2_source_piste_premium" : "ui2_source_piste_gratuite",
                langue, s.premium ? "premium track" : "free track");
            string palier = s.palier.ToString(CultureInfo.InvariantCulture);
            // When on sale, only the extra pass mention is shown; the shop itself is not named
            // here.
            if (s.enVenteAujourdhui)
            {
                // En plus de la provenance s'il y en a une : un objet de saison reste aussi au passe.
                return s.palier > 0
                   ? UI2Strings.Format("ui2_source_aussi_au_passe", langue,
                        "Also in the Pass: tier {0}, {1}", palier, piste)
                    : string.Empty;
            }
            switch (s.source)
            {
                case UI2SourcesDesTitres.Source.Saison:
                    return s.palier > 0
                        ? UI2Strings.Format("ui2_source_passe_palier", langue, "Pass · tier {0} · {1}", palier, piste)
                        : UI2Strings.Resolve("ui2_source_saison", langue, "Season reward");
                case UI2SourcesDesTitres.Source.Classe:
                    return UI2Strings.Resolve("ui2_source_classe", langue, "Ranked · season reward");
                case UI2SourcesDesTitres.Source.Boutique:
                    return UI2Strings.Resolve("ui2_source_rotation", langue, "Shop · comes back in rotation");
                case UI2SourcesDesTitres.Source.DeBase:
                    return UI2Strings.Resolve("ui2_vitrine_source_base", langue, "Default");
                case UI2SourcesDesTitres.Source.Butins:
                    return UI2Strings.Resolve("ui2_source_butin", langue, "Victory loot");
                default:
                    return UI2Strings.Resolve("ui2_source_recompense", langue, "Reward");
            }
        }

        // La version courte de la ligne de provenance.
        public static string LigneCourte(SourceDObjet s, bool possede, string langue)
        {
            if (possede || s.muette) return string.Empty;
            string palier = s.palier.ToString(CultureInfo.InvariantCulture);
            // En vente et au passe : seule la place dans le passe est dite.
            string passe = s.palier > 0
                ? UI2Strings.Format(s.premium ? "ui2_source_court_premium" : "ui2_source_court_gratuit",
                    langue, s.premium ? "Pass · tier {0} · premium" : "Pass · tier {0} · free", palier)
                : string.Empty;
            // When on sale, the result is empty unless the item also has a pass tier.
            if (s.enVenteAujourdhui) return passe;
            switch (s.source)
            {
                case UI2SourcesDesTitres.Source.Saison:
                    return s.palier > 0 ? passe : UI2Strings.Resolve("ui2_source_court_saison", langue, "This season");
                case UI2SourcesDesTitres.Source.Classe:
                    return UI2Strings.Resolve("ui2_source_court_classe", langue, "Ranked reward");
                case UI2SourcesDesTitres.Source.Boutique:
                    return UI2Strings.Resolve("ui2_source_court_rotation", langue, "Back in the shop");
                default:
                    // Other sources fall back to the long line; possede is already known to be
                    // false here.
                    return Ligne(s, false, langue);
            }
        }

        // Le palier du passe seul.
        public static string LigneTresCourte(SourceDObjet s, bool possede, string langue)
        {
            // Shown only for an unowned, non-muted item with a tier that is either on sale or a
            // season item.
            if (possede || s.muette || s.palier <= 0
                || !s.enVenteAujourdhui && s.source != UI2SourcesDesTitres.Source.Saison)
                return string.Empty;
            return UI2Strings.Format("ui2_source_court_palier", langue, "Pass · tier {0}",
                s.palier.ToString(CultureInfo.InvariantCulture));
        }

        // La source en phrase entière, avec son titre. Rien pour la source de base ni pour une
        // source muette.
        public static UI2Detail Detail(SourceDObjet s, bool possede, string langue)
        {
            if (possede || s.muette) return default(UI2Detail);
            string piste = UI2Strings.Resolve(s.premium ? "ui2_source_piste_premium" : "ui2_source_piste_gratuite",
                langue, s.premium ? "premium track" : "free track");
            string palier = s.palier.ToString(CultureInfo.InvariantCulture);
            // On sale without a tier there is no detail; with a tier, the detail mentions both
            // shop and pass.
            if (s.enVenteAujourdhui)
                return s.palier <= 0 ? default(UI2Detail) : new UI2Detail
                {
                    termeTitre = "ui2_source_detail_titre_boutique",
                    texte = UI2Strings.Format("ui2_source_detail_boutique_et_passe", langue,
                        "It's in the shop today. You can also earn it in the Season Pass, at tier {0}, on the {1}.",
                        palier, piste)
                };
            switch (s.source)
            {
                case UI2SourcesDesTitres.Source.Saison:
                    return new UI2Detail
                    {
                        termeTitre = "ui2_source_detail_titre_passe",
                        texte = s.palier > 0
                            ? UI2Strings.Format("ui2_source_detail_passe", langue,
                                "Play matches to climb the Season Pass. Tier {0} gives you this item, on the {1}.",
                                palier, piste)
                            : UI2Strings.Resolve("ui2_source_detail_saison", langue,
                                "A reward of the current season.")
                    };
                case UI2SourcesDesTitres.Source.Classe:
                    return new UI2Detail
                    {
                        termeTitre = "ui2_source_detail_titre_classe",
                        texte = UI2Strings.Resolve("ui2_source_detail_classe", langue,
                            "A ranked reward: climb the ranks this season to earn it at the end of the season.")
                    };
                case UI2SourcesDesTitres.Source.Boutique:
                    return new UI2Detail
                    {
                        termeTitre = "ui2_source_detail_titre_boutique",
                        texte = UI2Strings.Resolve("ui2_source_detail_rotation", langue,
                            "The shop changes every day: this item comes back in rotation.")
                    };
                case UI2SourcesDesTitres.Source.Butins:
                    return new UI2Detail
                    {
                        termeTitre = "ui2_source_detail_titre_butin",
                        texte = UI2Strings.Resolve("ui2_source_detail_butin", langue,
                            "You can win it in a victory loot.")
                    };
                case UI2SourcesDesTitres.Source.DeBase:
                    return default(UI2Detail);
                default:
                    return new UI2Detail
                    {
                        termeTitre = "ui2_source_detail_titre_recompense",
                        texte = UI2Strings.Resolve("ui2_source_detail_recompense", langue,
                            "A reward from challenges and events.")
                    };
            }
        }

        // Le nom du glyphe : celui de la source, ou le parchemin pour un objet du passe.
        public static string Glyphe(SourceDObjet s)
        {
            // A pass item shows the scroll here, unlike IndexDuGlyphe, which gives the ticket.
            if (s.palier <= 0) return UI2SourcesDesTitres.Glyphe(s.source);
            return "UI2_IcoClair_Scroll";
        }
    }
}
