using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Les domaines classés, boutique, catalogue, passe et reçus de partie.
    public static partial class UI2BackendContractParser
    {
        // ---------------------------------------------------------------------------------------
        // Saison classée
        // ---------------------------------------------------------------------------------------

        public static bool ParseRankedSeason(string corps, UI2BackendSnapshot snapshot)
        {
            JObject o = Objet(corps);
            string mode = ChaineOuVide(o, "mode");
            if (o == null || snapshot == null || mode.Length == 0) return false;
            JObject projetee = SousObjet(o, "projected_reward");
            snapshot.RankedSeason = new UI2SaisonClassee.Donnees
            {
                mode = mode,
                saisonId = ChaineOuVide(o, "season_id"),
                saisonPrecedenteId = ChaineOuVide(o, "previous_season_id"),
                rangCourant = ChaineOuVide(o, "current_rank"),
                rangMaximal = ChaineOuVide(o, "max_rank"),
                rangMaximalPrecedent = ChaineOuVide(o, "previous_max_rank"),
                statutRecompenseRang = ChaineOuVide(o, "rank_reward_status"),
                statutRecompensePosition = ChaineOuVide(o, "position_reward_status"),
                debutSaison = ChaineOuVide(o, "season_start"),
                finSaison = ChaineOuVide(o, "season_end"),
                aUneSaisonCourante = Booleen(o, "has_current_season", false),
                eligible = Booleen(o, "eligible", false),
                aUneSaisonPrecedente = Booleen(o, "has_previous_season", false),
                disqualifie = Booleen(o, "disqualified", false),
                coteCourante = Entier(o, "current_rating", 0),
                coteMaximale = Entier(o, "max_rating", 0),
                matchsDuMode = Math.Max(0, Entier(o, "mode_matches", 0)),
                matchsAgreges = Math.Max(0, Entier(o, "aggregate_matches", 0)),
                matchsPourEligibilite = Math.Max(0, Entier(o, "matches_for_eligibility", 0)),
                position = Entier(o, "position", 0),
                matchsPrecedents = Math.Max(0, Entier(o, "previous_matches", 0)),
                recompenseProjetee = new UI2SaisonClassee.RecompenseProjetee
                {
                    rang = ChaineOuVide(projetee, "rank"),
                    nomProduit = ChaineOuVide(projetee, "product_name"),
                    baps = Math.Max(0, Entier(projetee, "baps", 0)),
                    credits = Math.Max(0, Entier(projetee, "credits", 0)),
                    jetonQuantite = Math.Max(0, Entier(projetee, "token_quantity", 0)),
                    jetonTier = ChaineOuVide(projetee, "token_tier"),
                },
            };
            snapshot.RankedSeasonLoaded = true;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Boutique et rotation
        // ---------------------------------------------------------------------------------------

        private static bool ArticleServi(JObject a, UI2Boutique.OrigineDArticle origine, out UI2Boutique.Article article)
        {
            article = default(UI2Boutique.Article);
            string id = ChaineOuVide(a, "id").Trim();
            int prix = Entier(a, "price", -1);
            if (a == null || id.Length == 0 || prix < 0) return false;
            string monnaie = ChaineOuVide(a, "currency");
            string genre = ChaineOuVide(a, "kind");
            bool creature = string.Equals(genre, "creature", StringComparison.Ordinal);
            article = new UI2Boutique.Article
            {
                clef = id,
                identifiantServeur = id,
                terme = ChaineOuVide(a, "title_key"),
                repli = ChaineOuVide(a, "title"),
                titres = TexteServi(SousObjet(a, "titles")),
                termeCategorie = string.Empty,
                repliCategorie = ChaineOuVide(a, "category").ToUpperInvariant(),
                categorieServie = ChaineOuVide(a, "category"),
                nature = creature ? UI2Boutique.NatureDArticle.Creature : UI2Boutique.NatureDArticle.Cosmetique,
                support = creature ? UI2Boutique.SupportDArticle.Creature3D : UI2Boutique.SupportDArticle.Cosmetique3D,
                reference = Chaine(a, "reference") ?? id,
                monnaie = string.Equals(monnaie, "soft", StringComparison.Ordinal) ? UI2Boutique.Monnaie.Or : UI2Boutique.Monnaie.CristalViolet,
                prix = prix,
                rarete = RareteServie(Chaine(a, "rarity"), id),
                autoritaire = true,
                origine = origine,
                refuseAlaVenteParLeServeur = !Booleen(a, "purchasable", true),
                cleDeContenu = ChaineOuVide(a, "content_key"),
            };
            return true;
        }

        /// <summary>The served articles of a list, those that read, in order.</summary>
        private static List<UI2Boutique.Article> ArticlesServis(JArray items, UI2Boutique.OrigineDArticle origine)
        {
            var articles = new List<UI2Boutique.Article>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                UI2Boutique.Article article;
                if (ArticleServi(items[i] as JObject, origine, out article)) articles.Add(article);
            }
            return articles;
        }

        public static bool ParseShop(string corps, UI2BackendSnapshot snapshot)
        {
            JObject o = Objet(corps);
            JArray items = Tableau(o, "items");
            if (items == null || snapshot == null) return false;
            List<UI2Boutique.Article> articles = ArticlesServis(items, UI2Boutique.OrigineDArticle.BoutiquePremium);
            snapshot.ShopArticles.Clear();
            snapshot.ShopArticles.AddRange(articles);
            snapshot.ShopItemCount = articles.Count;
            snapshot.ShopEndsAtLoaded = Instant(Chaine(o, "ends_at"), out snapshot.ShopEndsAtUtc);
            snapshot.ShopStartsAtLoaded = Instant(Chaine(o, "starts_at"), out snapshot.ShopStartsAtUtc);
            snapshot.ShopFreebieClaimed = Booleen(o, "freebie_claimed", false);
            snapshot.ShopLoaded = true;
            return true;
        }

        public static bool ParseRotation(string corps, UI2BackendSnapshot snapshot)
        {
            JObject o = Objet(corps);
            JArray items = Tableau(o, "items");
            if (items == null || snapshot == null) return false;
            List<UI2Boutique.Article> articles = ArticlesServis(items, UI2Boutique.OrigineDArticle.RotationDouce);
            snapshot.Rotation.Clear();
            snapshot.Rotation.AddRange(articles);
            snapshot.RotationEndsAtLoaded = Instant(Chaine(o, "ends_at"), out snapshot.RotationEndsAtUtc);
            snapshot.RotationLoaded = true;
            return true;
        }

        /// <summary>
        /// Le catalogue : les lots de crédits, les produits de jeton et le taux d'affichage ;
        /// l'éligibilité à l'offre de départ vient de son propre corps (vide s'il a échoué).
        /// </summary>
        public static bool ParseCatalog(string corps, string corpsDEligibilite, UI2BackendSnapshot snapshot)
        {
            JObject o = Objet(corps);
            JArray lots = Tableau(o, "credit_packs");
            JArray produits = Tableau(o, "token_products");
            if (lots == null || produits == null || snapshot == null) return false;
            snapshot.CreditPacks.Clear();
            // Un lot suit le contrat des offres de paiement : sku, prix en centimes, crédits de
            // base, bonus et total ; un lot sans sku, sans prix ou sans crédits n'est pas affichable.
            for (int i = 0; i < lots.Count; i++)
            {
                JObject p = lots[i] as JObject;
                string sku = ChaineOuVide(p, "sku");
                JObject prix = SousObjet(p, "price");
                JObject credits = SousObjet(p, "credits");
                int centimes = Entier(prix, "amount_cents", 0);
                int total = Entier(credits, "total", 0);
                if (p == null || sku.Length == 0 || centimes <= 0 || total <= 0) continue;
                snapshot.CreditPacks.Add(new UI2Boutique.Offre
                {
                    clef = sku,
                    cristaux = total,
                    centimes = centimes,
                    creditsDeBase = Entier(credits, "base", 0),
                    creditsBonus = Entier(credits, "bonus", 0),
                    offreDeDepart = false,
                    autoritaire = true,
                });
            }
            snapshot.TokenProducts.Clear();
            for (int i = 0; i < produits.Count; i++)
            {
                JObject p = produits[i] as JObject;
                string tier = ChaineOuVide(p, "tier");
                if (p == null || tier.Length == 0) continue;
                int prixBaps = Entier(p, "price_soft", 0);
                snapshot.TokenProducts.Add(new UI2Boutique.ProduitDeJeton
                {
                    tier = tier,
                    nom = ChaineOuVide(p, "name"),
                    prixCredits = Math.Max(0, Entier(p, "price_premium", 0)),
                    prixBaps = Math.Max(0, prixBaps),
                    achetableEnBaps = prixBaps > 0,
                    centimesIndicatifs = Math.Max(0, Entier(p, "indicative_cents", 0)),
                });
            }
            SOLVEDEX.MiseAJour.SolvedexValeurJson racine;
            snapshot.TauxDAffichage = SolvedexJsonStrict.TryLire(corps, out racine, out _)
                ? UI2PaiementContrat.LireLeTaux(racine) : default(UI2TauxDAffichage);
            snapshot.StarterOfferEligible = Booleen(Objet(corpsDEligibilite), "eligible", false);
            snapshot.CatalogLoaded = true;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Saison et passe
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// La saison et son passe : un corps sans saison active se lit comme « pas de saison »,
        /// pas comme un échec.
        /// </summary>
        public static bool ParsePass(string corps, UI2BackendSnapshot snapshot)
        {
            JObject o = Objet(corps);
            if (o == null || snapshot == null) return false;
            JToken servie = o["season"];
            snapshot.PassRewards.Clear();
            snapshot.LibellesDesPaliers.Clear();
            if (servie == null || servie.Type == JTokenType.Null)
            {
                snapshot.SeasonAbsente = true;
                snapshot.SeasonActive = false;
                snapshot.SeasonLoaded = true;
                snapshot.PassLoaded = true;
                snapshot.PremiumPassOwned = false;
                snapshot.Pass = default(UI2Progression.ResumePasse);
                return true;
            }
            JObject s = servie as JObject;
            if (s == null) return false;
            JObject passe = SousObjet(s, "pass");
            snapshot.SeasonAbsente = false;
            snapshot.SeasonActive = Booleen(o, "active", Booleen(s, "active", false));
            snapshot.SeasonTitle = ChaineOuVide(s, "title");
            snapshot.SeasonTitres = TexteServi(SousObjet(s, "titles"));
            snapshot.SeasonReachedTiers = Math.Max(0, Entier(s, "reached_tiers", 0));
            snapshot.SeasonTotalTiers = Math.Max(0, Entier(s, "total_tiers", 0));
            snapshot.PremiumPassOwned = Booleen(passe, "owned", false);
            var seuils = new List<int>();
            JArray seuilsServis = Tableau(s, "tier_thresholds");
            if (seuilsServis != null)
                for (int i = 0; i < seuilsServis.Count; i++)
                    if (seuilsServis[i].Type == JTokenType.Integer) seuils.Add((int)seuilsServis[i]);
            snapshot.Pass = new UI2Progression.ResumePasse
            {
                saisonId = ChaineOuVide(s, "id"),
                titre = snapshot.SeasonTitle,
                phase = ChaineOuVide(s, "phase"),
                active = snapshot.SeasonActive,
                xp = Math.Max(0, Entier(s, "xp", 0)),
                xpDansLePalier = Math.Max(0, Entier(s, "xp_in_tier", 0)),
                xpPourLePalier = Math.Max(0, Entier(s, "xp_for_tier", 0)),
                palierCourant = Math.Max(0, Entier(s, "current_tier", 0)),
                paliersAtteints = snapshot.SeasonReachedTiers,
                paliersReclames = Math.Max(0, Entier(s, "claimed_tiers", 0)),
                totalPaliers = snapshot.SeasonTotalTiers,
                joursRestants = Math.Max(0, Entier(s, "days_remaining", 0)),
                passePremiumPossede = snapshot.PremiumPassOwned,
                prixPassePremium = Math.Max(0, Entier(passe, "price", 0)),
                achatOuvert = Booleen(passe, "purchasable", false),
                finDeSaison = ChaineOuVide(s, "ends_at"),
                finDeGrace = ChaineOuVide(s, "grace_ends_at"),
                seuils = seuils.ToArray(),
            };
            JArray recompenses = Tableau(s, "rewards");
            if (recompenses != null)
            {
                for (int i = 0; i < recompenses.Count; i++)
                {
                    JObject r = recompenses[i] as JObject;
                    if (r == null) continue;
                    JArray objets = Tableau(r, "items");
                    var cles = new List<string>();
                    if (objets != null)
                        for (int k = 0; k < objets.Count; k++)
                            if (objets[k].Type == JTokenType.String) cles.Add((string)objets[k]);
                    snapshot.PassRewards.Add(new UI2Progression.Recompense
                    {
                        objets = cles.ToArray(),
                        baps = Math.Max(0, Entier(r, "soft", 0)),
                        credits = Math.Max(0, Entier(r, "premium", 0)),
                        jetons = Math.Max(0, Entier(r, "generation_tokens", 0)),
                        contenuServi = true,
                        piste = string.Equals(ChaineOuVide(r, "track"), "premium", StringComparison.Ordinal)
                            ? UI2Progression.Piste.Premium : UI2Progression.Piste.Gratuite,
                        palier = Math.Max(0, Entier(r, "tier", 0)),
                        reference = ChaineOuVide(r, "reference"),
                        repli = ChaineOuVide(r, "title"),
                    });
                }
            }
            snapshot.SeasonLoaded = true;
            snapshot.PassLoaded = true;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Reçus de partie
        // ---------------------------------------------------------------------------------------

        /// <summary>Une page du fil des reçus ; une page suivante (<paramref name="suite"/>) peut être vide.</summary>
        public static bool ParseMatchReceiptPage(string corps, bool suite, out List<UI2Recus.Recu> recus,
            out string curseur, out string motif)
        {
            recus = new List<UI2Recus.Recu>();
            curseur = string.Empty;
            motif = RaisonCorpsIllisible;
            JObject o = Objet(corps);
            JArray items = Tableau(o, "items");
            if (items == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                UI2Recus.Recu recu;
                if (!LireUnRecu(items[i] as JObject, out recu)) { motif = "match-receipt-hors-contrat:" + i; return false; }
                recus.Add(recu);
            }
            curseur = ChaineOuVide(o, "next_cursor");
            motif = string.Empty;
            return true;
        }

        /// <summary>Le reçu d'une partie ; il doit nommer la partie demandée.</summary>
        public static bool ParseMatchReceipt(string corps, string matchId, out UI2Recus.Recu recu, out string motif)
        {
            motif = RaisonCorpsIllisible;
            if (!LireUnRecu(Objet(corps), out recu)) return false;
            if (!string.Equals(recu.matchId, matchId, StringComparison.Ordinal))
            {
                recu = default(UI2Recus.Recu);
                motif = "match-receipt-autre-partie";
                return false;
            }
            motif = string.Empty;
            return true;
        }

        private static bool LireUnRecu(JObject r, out UI2Recus.Recu recu)
        {
            recu = default(UI2Recus.Recu);
            string matchId = ChaineOuVide(r, "match_id").Trim();
            if (r == null || matchId.Length == 0) return false;
            recu.servi = true;
            recu.matchId = matchId;
            recu.source = ChaineOuVide(r, "source");
            string depot = ChaineOuVide(r, "deposit");
            recu.depot = depot == "server_attested" ? UI2Recus.ModeDeDepot.ServeurAtteste
                : depot == "declarative" ? UI2Recus.ModeDeDepot.Declaratif : UI2Recus.ModeDeDepot.Inconnu;
            recu.survenuLe = InstantOuDefaut(Chaine(r, "occurred_at"));
            recu.credite = Booleen(r, "credited", false);
            string politique = ChaineOuVide(r, "credit_policy");
            recu.politique = politique == "credited" ? UI2Recus.PolitiqueDeCredit.Creditee
                : politique == "custom_no_credit" ? UI2Recus.PolitiqueDeCredit.PersonnaliseeSansCredit : UI2Recus.PolitiqueDeCredit.Inconnue;
            recu.abandonne = Booleen(r, "abandoned", false);
            recu.placement = Entier(r, "placement", 0);
            recu.participants = Math.Max(0, Entier(r, "participants", 0));
            recu.mode = ChaineOuVide(r, "mode");
            recu.dureeSecondes = Math.Max(0, Entier(r, "duration_seconds", 0));
            recu.partieClassee = Booleen(r, "ranked", false);

            JArray tableau = Tableau(r, "scoreboard");
            recu.scoreboardConnu = tableau != null;
            var participants = new List<UI2Recus.Participant>();
            if (tableau != null)
            {
                for (int i = 0; i < tableau.Count; i++)
                {
                    JObject p = tableau[i] as JObject;
                    if (p == null) continue;
                    string genre = ChaineOuVide(p, "kind");
                    participants.Add(new UI2Recus.Participant
                    {
                        solvedexId = ChaineOuVide(p, "solvedex_id"),
                        displayName = ChaineOuVide(p, "display_name"),
                        placement = Entier(p, "placement", 0),
                        genre = genre == "account" ? UI2Recus.GenreDeParticipant.Compte
                            : genre == "bot" ? UI2Recus.GenreDeParticipant.Bot : UI2Recus.GenreDeParticipant.Inconnu,
                        anonymise = Booleen(p, "anonymized", false),
                    });
                }
            }
            recu.scoreboard = participants;

            JArray octrois = Tableau(r, "grants");
            recu.octroisConnus = octrois != null;
            var lus = new List<UI2Recus.Octroi>();
            if (octrois != null)
            {
                for (int i = 0; i < octrois.Count; i++)
                {
                    JObject g = octrois[i] as JObject;
                    if (g == null) continue;
                    lus.Add(new UI2Recus.Octroi
                    {
                        clef = ChaineOuVide(g, "key"),
                        registre = ChaineOuVide(g, "ledger"),
                        genre = ChaineOuVide(g, "kind"),
                        quantite = Entier(g, "amount", 0),
                        classe = ChaineOuVide(g, "class") == "season_xp" ? UI2Recus.ClasseDOctroi.XpDeSaison
                            : ChaineOuVide(g, "class") == "loot" ? UI2Recus.ClasseDOctroi.Butin : UI2Recus.ClasseDOctroi.HorsButin,
                    });
                }
            }
            recu.octrois = lus;

            JObject saison = SousObjet(r, "season");
            recu.saisonConnue = saison != null;
            recu.saisonId = ChaineOuVide(saison, "id");
            recu.saisonTitre = ChaineOuVide(saison, "title");
            recu.saisonTitres = TexteServi(SousObjet(saison, "titles"));
            recu.saisonPhase = ChaineOuVide(saison, "phase");
            recu.saisonXp = Math.Max(0, Entier(saison, "xp", 0));
            recu.saisonPalier = Math.Max(0, Entier(saison, "tier", 0));
            recu.victoireQuotidienne = Booleen(r, "daily_win", false);
            recu.premierMatchDuJour = Booleen(r, "first_match_of_day", false);

            JObject cote = SousObjet(r, "rating");
            recu.coteServie = cote != null;
            if (cote != null)
            {
                recu.cote = new UI2Recus.CoteDeFin
                {
                    mode = ChaineOuVide(cote, "mode"),
                    coteAvant = Reel(cote, "before", 0f),
                    coteApres = Reel(cote, "after", 0f),
                    delta = Reel(cote, "delta", 0f),
                    pointsAvant = Entier(cote, "points_before", 0),
                    pointsApres = Entier(cote, "points_after", 0),
                    deltaPoints = Entier(cote, "points_delta", 0),
                    palierAvantCle = ChaineOuVide(cote, "tier_before_key"),
                    palierApresCle = ChaineOuVide(cote, "tier_after_key"),
                    palierAvant = Entier(cote, "tier_before", -1),
                    palierApres = Entier(cote, "tier_after", -1),
                };
            }
            return true;
        }
    }
}
