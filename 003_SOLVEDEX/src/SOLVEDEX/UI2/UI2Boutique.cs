/*
 * Builds the shop's catalogue and decides and performs purchases. Catalogue lists come from the
 * installed provider, from the backend snapshot (reward showcase and set shelf) or, when stub data
 * is populated, from fixed local fallbacks, and most are filtered through UI2ContenuRetire. A
 * purchase goes through DemanderLAchat: the guard's authorization is checked first, then
 * JugerLAchat. Local-origin articles are then debited and credited against UI2Stubs balances
 * through Acheter and AcheterSansMemoire. Every other origin gets an idempotency key and is handed
 * to UI2BackendClient.Courant. Static state (provider, last-gesture memory, forcing flags) is
 * shared by these paths and cleared by ResetForTests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Boutique
    {
        /// <summary>
        /// The shop areas whose renewal deadline EcheanceDe can look up. Recompenses reads the
        /// reward showcase deadline, Premium only the shop deadline, Rotation only the rotation
        /// deadline, and Vitrine the earlier of the two.
        /// </summary>
        public enum Surface
        {
            Vitrine,
            Premium,
            Rotation,
            Recompenses,
        }

        /// <summary>
        /// One set from the backend snapshot's set shelf. It holds its pieces as articles, an
        /// optional full-set SKU and prices, a server state string compared with the EtatSet
        /// constants, and the references of the pieces the server names as missing.
        /// </summary>
        public sealed class SetDeLEtagere
        {
            public string id;
            public string titre;
            public UI2TexteServi titres;
            public readonly List<Article> pieces = new List<Article>();
            public bool aUnSetComplet;
            public string skuDuSet;
            public string titreDuSet;
            public UI2TexteServi titresDuSet;
            /// <summary>
            /// prixComplet is only a fallback: ArticleDuSetComplet prices the set at prixDu when it
            /// is positive, otherwise at prixComplet.
            /// </summary>
            public int prixComplet;
            /// <summary>
            /// JugerLeSet refuses a full-set purchase as expired when this due price is zero or
            /// negative, even if prixComplet is positive.
            /// </summary>
            public int prixDu;
            /// <summary>
            /// Compared ordinally, so case matters, with EtatSetDisponible, EtatSetUnePiece and
            /// EtatSetPossede. Any other value makes JugerLeSet answer RaisonArticleExpire.
            /// </summary>
            public string etat;
            /// <summary>
            /// PiecesManquantes matches these strings against each piece's reference. The field
            /// starts as an empty array, so a set the server leaves alone has no missing pieces.
            /// </summary>
            public string[] manquantes = new string[0];
            public string skuDeLaPieceSeule;

            public string Titre(string langue)
            {
                // Passes no term, so only the served titles and then the raw titre can supply the
                // text.
                return UI2TextesServis.Resoudre(titres, null, titre, langue);
            }

            public string TitreDuSet(string langue)
            {
                // Two fallbacks apply here: the text falls back to titre when titreDuSet is empty,
                // and the served texts fall back as TitresDuSetServis decides.
                return UI2TextesServis.Resoudre(TitresDuSetServis(), null, string.IsNullOrEmpty(titreDuSet) ? titre : titreDuSet, langue);
            }

            public UI2TexteServi TitresDuSetServis()
            {
                // Uses the set's own served titles only when their Servi flag is set; otherwise
                // the set's general titles stand in.
                return titresDuSet.Servi ? titresDuSet : titres;
            }

            /// <summary>
            /// Copie du set avec les seules pièces gardées.
            /// </summary>
            /// <param name="gardees">Les pièces RESTANTES, pas l’ensemble d’origine.</param>
            /// <param name="setComplet">Faux pour couper le drapeau du set complet.</param>
            public SetDeLEtagere CopieAvec(List<Article> gardees, bool setComplet)
            {
                // Every field is copied except aUnSetComplet, which comes from the caller, and
                // pieces. The manquantes array is assigned rather than cloned, so the copy and the
                // source refer to the same array.
                SetDeLEtagere copie = new SetDeLEtagere
                {
                    id = id,
                    titre = titre,
                    titres = titres,
                    aUnSetComplet = setComplet,
                    skuDuSet = skuDuSet,
                    titreDuSet = titreDuSet,
                    titresDuSet = titresDuSet,
                    prixComplet = prixComplet,
                    prixDu = prixDu,
                    etat = etat,
                    manquantes = manquantes,
                    skuDeLaPieceSeule = skuDeLaPieceSeule,
                };
                // pieces is readonly and created with the object, so the copy is filled with
                // AddRange rather than by assigning a list.
                copie.pieces.AddRange(gardees);
                return copie;
            }
        }

        public enum Monnaie
        {
            /// <summary>
            /// Or is the currency the UI calls Baps: EnBaps switches an article to Or, and
            /// NomDesBaps names it. CristalViolet prices are shown as credits by
            /// SourceDansLesOffres.
            /// </summary>
            Or,
            CristalViolet,
        }

        /// <summary>
        /// Ce qu'un achat TOUCHE, pas la catégorie d'affichage.
        /// </summary>
        public enum NatureDArticle
        {
            /// <summary>
            /// The nature selects the branch in EstPossede, EstEquipe and Crediter. Only
            /// Cosmetique, Creature and LotDeJetons can be credited by a local purchase, and Aucune
            /// is refused by JugerLAchat as missing content.
            /// </summary>
            Cosmetique,
            LotDeJetons,
            Creature,
            Aucune,
            Recompense,
            PieceDeStudio,
            SetComplet,
        }

        /// <summary>
        /// Ce qui est FAIT de l'article.
        /// </summary>
        public enum SupportDArticle
        {
            /// <summary>Cosmétique sur le rig partagé (UI2Cosmetiques).</summary>
            Cosmetique3D,
            /// <summary>Snapshot d'une créature sur son propre rig (UI2ShopCatalog).</summary>
            Creature3D,
            /// <summary>Illustration plate déjà dans le bundle (UI2SpriteBank).</summary>
            Ornement,
            /// <summary>Vignette déjà dans le bundle.</summary>
            Vignette,
            /// <summary>L'article serveur ne sait pas se montrer : on reste en pastille.</summary>
            VisuelIndisponible,
            /// <summary>L'objet à la main.</summary>
            Recompense,
        }

        /// <summary>
        /// La provenance de l'article, indiquée par le fournisseur.
        /// </summary>
        public enum OrigineDArticle
        {
            /// <summary>
            /// Locale is the only origin that DemanderLAchat routes to the local debit; every other
            /// origin is sent to the backend. As the first member it is also the default value, so
            /// articles built without an origine are Locale.
            /// </summary>
            Locale,
            BoutiquePremium,
            RotationDouce,
            /// <summary>Un produit de jeton, servi comme article.</summary>
            ProduitDeJeton,
            /// <summary>Un article de la vitrine de récompenses, prix en Cristaux Violets.</summary>
            VitrineDesRecompenses,
            /// <summary>La même récompense, prix en Baps (valeur du serveur, jamais calculée ici).</summary>
            VitrineDesRecompensesEnBaps,
        }

        /// <summary>
        /// A token product. Its tier becomes the server identifier and part of the key in
        /// ArticleDuJeton.
        /// </summary>
        public struct ProduitDeJeton
        {
            public string tier;
            public string nom;
            /// <summary>
            /// The price used when the product is not bought in Baps, in CristalViolet.
            /// </summary>
            public int prixCredits;
            /// <summary>0 = le palier ne se vend pas en Baps.</summary>
            public int prixBaps;
            /// <summary>Le serveur l'autorise — jamais déduit du prix.</summary>
            public bool achetableEnBaps;
            /// <summary>Le prix à titre indicatif — JAMAIS le prix réel.</summary>
            public int centimesIndicatifs;
        }

        /// <summary>
        /// A struct, so EnBaps, ArticleDeBase and the local fallbacks work on copies, and changing
        /// one never alters the caller's value.
        /// </summary>
        public struct Article
        {
            public string clef;
            public string terme;
            public string repli;
            public UI2TexteServi titres;

            /// <summary>
            /// Resolves served titles first, then the term key, then repli as the literal fallback.
            /// </summary>
            public string Titre(string langue)
            {
                return UI2TextesServis.Resoudre(titres, terme, repli, langue);
            }

            /// <summary>
            /// Localisation key and fallback text for the category label, in the same pattern as
            /// terme and repli.
            /// </summary>
            public string termeCategorie;
            public string repliCategorie;
            /// <summary>La catégorie servie par le serveur.</summary>
            public string categorieServie;
            public NatureDArticle nature;
            public SupportDArticle support;
            /// <summary>
            /// The identity used for ownership, equipment, reward lookup and missing-piece
            /// matching. EnBaps also sends it to the server as the identifier.
            /// </summary>
            public string reference;
            public Monnaie monnaie;
            /// <summary>
            /// Expressed in the currency named by monnaie. JugerLAchat compares it with
            /// Solde(monnaie), and the local debit and refund use the same amount.
            /// </summary>
            public int prix;
            /// <summary>
            /// Only the clamped range 1 to RareteMaximale has a term, as TermeDeRarete shows.
            /// </summary>
            public int rarete;
            /// <summary>
            /// Number of tiers CrediterLeLot credits, each with JetonsParLot tokens. Zero or less
            /// makes the local credit fail, and the debit is then refunded.
            /// </summary>
            public int paliersDuLot;
            /// <summary>
            /// Marks an article served by the server. Such an article skips the populated-data
            /// check in JugerLAchat and is allowed when the wallet domain is unavailable.
            /// AcheterSansMemoire refuses to debit it locally.
            /// </summary>
            public bool autoritaire;

            /// <summary>
            /// D'où l'article vient. Locale = codé en dur (démo, hors-ligne).
            /// </summary>
            public OrigineDArticle origine;

            /// <summary>
            /// L'identifiant REMIS au serveur — pas l'id d'affichage. Vide pour le local, qui passe par Debiter.
            /// </summary>
            public string identifiantServeur;

            /// <summary>
            /// Le serveur a DÉJÀ refusé cet achat avec ce contenu (cosmetic_not_purchasable).
            /// </summary>
            public bool refuseAlaVenteParLeServeur;

            /// <summary>
            /// Famille d'une récompense, énoncée par le serveur. Vide = inconnue.
            /// </summary>
            public string familleDeRecompense;

            public string cleDeContenu;
            /// <summary>
            /// Read by EnBaps, which needs it above zero, and by SourceDansLesOffres, which shows
            /// it next to a credit price.
            /// </summary>
            public int prixBaps;

            /// <summary>
            /// L'id du set dont l'article est UNE PIÈCE ; vide = pas de set servi.
            /// </summary>
            public string setDeLEtagere;
        }

        /// <summary>
        /// The result handed to the purchase callback. Refusals carry one of the reason strings; a
        /// success carries the order identifier.
        /// </summary>
        public struct VerdictDAchat
        {
            public bool reussi;
            public string raison;

            /// <summary>Le geste a été rejoué : pas un achat neuf.</summary>
            public bool rejoue;

            /// <summary>Vrai si l'achat peut réussir tel quel plus tard.</summary>
            public bool retentable;

            /// <summary>
            /// L'identifiant de la commande.
            /// </summary>
            public string identifiant;

            public bool rembourse;

            /// <summary>L’identité LIVRÉE d'un set complet.</summary>
            public string[] contenusLivres;

            /// <summary>
            /// A null identifier becomes empty; retentable stays false on success.
            /// </summary>
            public static VerdictDAchat Succes(string identifiant, bool rejoue)
            {
                return new VerdictDAchat { reussi = true, raison = string.Empty, rejoue = rejoue, identifiant = identifiant ?? string.Empty };
            }
            /// <summary>
            /// A null reason becomes empty; whether a retry can work is the caller's decision.
            /// </summary>
            public static VerdictDAchat Refus(string raison, bool retentable)
            {
                return new VerdictDAchat { reussi = false, raison = raison ?? string.Empty, retentable = retentable, identifiant = string.Empty };
            }
        }

        /// <summary>
        /// A real-money crystal pack for sale.
        /// </summary>
        public struct Offre
        {
            public string clef;
            /// <summary>
            /// Shown by QuantiteAffichee; the offline fallback packs hold 0 here when stub data is
            /// not populated.
            /// </summary>
            public int cristaux;
            /// <summary>
            /// Price in hundredths; PrixAffiche splits 249 into "2" and "49".
            /// </summary>
            public int centimes;
            public string tas;
            public bool meilleureValeur;
            public int creditsDeBase;
            public int creditsBonus;
            public bool offreDeDepart;
            /// <summary>Vrai si l'offre vient du serveur.</summary>
            public bool autoritaire;
        }

        /// <summary>
        /// Values of SetDeLEtagere.etat, compared ordinally.
        /// </summary>
        public const string EtatSetDisponible = "available";
        /// <summary>Le SET ne se vend plus — une pièce seule le remplace.</summary>
        public const string EtatSetUnePiece = "single_piece";
        public const string EtatSetPossede = "owned";
        /// <summary>Le serveur a bougé le prix.</summary>
        public const string RaisonPrixDuSetChange = "set_price_changed";
        /// <summary>Le serveur ne vend plus le SET — il garde une PIÈCE.</summary>
        public const string RaisonSetUnePieceSeule = "set_single_piece";

        /// <summary>Le palier de rareté le plus haut.</summary>
        public const int RareteMaximale = 5;

        /// <summary>
        /// Capability names checked through UI2Capabilities: Capabilite gates JugerLAchat,
        /// CapabiliteArgentReel gates JugerLAchatReel.
        /// </summary>
        public const string Capabilite = "shop";
        public const string CapabiliteArgentReel = "real_money";
        public const string CapabiliteCadeau = "shop_gifting";
        /// <summary>
        /// Appended by EnBaps to the article key and stripped again by ArticleDeBase; it must stay
        /// the same for both.
        /// </summary>
        public const string SuffixeEnBaps = ".baps";
        public const int CasesDeGrille = 6;
        /// <summary>
        /// With PaliersParLot 3, the fallback token lot credits three tiers of one token each.
        /// </summary>
        public const int JetonsParLot = 1;
        public const int PaliersParLot = 3;

        /// <summary>
        /// The rank is clamped first, so 0 gives the rank-1 term and 7 gives the rank-5 term.
        /// </summary>
        public static string TermeDeRarete(int rang)
        {
            return "ui2_boutique_rarete_" + Mathf.Clamp(rang, 1, RareteMaximale);
        }

        /// <summary>
        /// Returned when an article is not served and no stub data backs it.
        /// </summary>
        public const string RaisonSansSource = "article_sans_source";
        /// <summary>Le contenu n'a pas sa clé sur ce projet.</summary>
        public const string RaisonContenuAbsent = "content_missing";
        public const string TermePossede = "ui2_boutique_possede";
        public const string TermeAToi = "ui2_boutique_a_toi";
        /// <summary>
        /// Markers written into log lines so purchases, refusals and server purchases can be told
        /// apart.
        /// </summary>
        public const string AchatTag = "UI2_BOUTIQUE_ACHAT";
        public const string RefusTag = "UI2_BOUTIQUE_REFUS";
        /// <summary>
        /// Reason codes handed back as refusal strings; an empty string from the judging methods
        /// means the purchase may go ahead.
        /// </summary>
        public const string RaisonArticleExpire = "boutique_article_expire";
        public const string RaisonNonVendable = "boutique_non_vendable";
        public const string RaisonConflitDeGeste = "boutique_conflit_de_geste";
        public const string RaisonRefusInconnu = "boutique_refus_inconnu";
        public const string RaisonHorsLigne = "boutique_hors_ligne";
        public const string RaisonDetteDeReprise = "boutique_dette_de_reprise";
        public const string RaisonSession = "boutique_session_expiree";
        public const string RaisonAchatEnCours = "boutique_achat_en_cours";
        public const string RaisonGesteSansIdentite = "boutique_geste_sans_identite";
        public const string AchatServeurTag = "UI2_BOUTIQUE_ACHAT_SERVEUR";
        public const string RaisonPrixChange = "boutique_prix_change";
        public const string RaisonPaiementNonBranche = "boutique_paiement_non_branche";
        /// <summary>
        /// Read once by ArmerLeForcage through UI2Dev.ReadGuardedEnvironmentVariable.
        /// </summary>
        public const string EnvironmentVariable = "SOLVEDEX_UI2_BOUTIQUE";

        public static IList<SetDeLEtagere> EtagereDesSets
        {
            get
            {
                // Rebuilt from the snapshot on every read, so each caller receives a new list.
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                List<SetDeLEtagere> sets = new List<SetDeLEtagere>();
                // An unloaded or missing shelf gives an empty list, not null, so callers can loop
                // without a check.
                if (snapshot == null || !snapshot.SetShelfLoaded) { return sets; }
                for (int i = 0; i < snapshot.SetShelf.Count; i++)
                {
                    SetDeLEtagere set = snapshot.SetShelf[i];
                    // Le contenu retiré se tait toujours.
                    IList<Article> pieces = UI2ContenuRetire.SansLesArticlesRetires(set.pieces);
                    // Sets left with no pieces are dropped. A set that keeps the same count is
                    // added as the original instance. If 3 of 4 pieces remain, a copy with those 3
                    // and aUnSetComplet false is added, so JugerLeSet then answers
                    // RaisonArticleExpire for the full-set article.
                    if (pieces == null || pieces.Count == 0) { continue; }
                    // Le set ne garde pas le drapeau de set complet quand des pièces ont été retirées.
                    sets.Add(pieces.Count == set.pieces.Count ? set : set.CopieAvec(new List<Article>(pieces), false));
                }
                return sets;
            }
        }

        public static bool EtagereServie
        {
            // Builds the whole filtered shelf just to count it.
            get { return EtagereDesSets.Count > 0; }
        }

        /// <summary>
        /// Toutes les pièces des sets de l'étagère.
        /// </summary>
        public static IList<Article> PiecesDeLEtagere
        {
            get
            {
                // Concatenates pieces in shelf order; the full-set article is not among them,
                // since ArticleDuSetComplet builds it separately.
                List<Article> pieces = new List<Article>();
                IList<SetDeLEtagere> sets = EtagereDesSets;
                for (int i = 0; i < sets.Count; i++)
                {
                    pieces.AddRange(sets[i].pieces);
                }
                return pieces;
            }
        }

        /// <summary>
        /// Une pièce d'un set — le set complet lui-même en est exclu.
        /// </summary>
        public static bool EstUnePieceDeLEtagere(Article article)
        {
            // The nature test is needed because the full-set article from ArticleDuSetComplet also
            // carries the set id in setDeLEtagere.
            return !string.IsNullOrEmpty(article.setDeLEtagere)
                && article.nature != NatureDArticle.SetComplet;
        }

        /// <summary>
        /// Linear ordinal search over the filtered shelf; with duplicate ids the first set wins. An
        /// empty id returns false without reading the snapshot.
        /// </summary>
        public static bool TrySet(string id, out SetDeLEtagere set)
        {
            set = null;
            if (string.IsNullOrEmpty(id)) { return false; }
            IList<SetDeLEtagere> sets = EtagereDesSets;
            for (int i = 0; i < sets.Count; i++)
            {
                if (string.Equals(sets[i].id, id, StringComparison.Ordinal))
                {
                    set = sets[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Le set entier — soit il DIT possession, soit TOUTES ses pièces vues le disent.
        /// </summary>
        public static bool SetPossede(SetDeLEtagere set)
        {
            // The server's "owned" state wins outright. A set with no pieces is not owned, since
            // the loop below would otherwise say yes for an empty list.
            if (set == null) { return false; }
            if (string.Equals(set.etat, EtatSetPossede, StringComparison.Ordinal)) { return true; }
            if (set.pieces.Count == 0) { return false; }
            for (int i = 0; i < set.pieces.Count; i++)
            {
                // One piece not owned, judged by its nature through EstPossede, is enough to say
                // the set is not owned.
                if (!EstPossede(set.pieces[i])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Ce qu'il reste à acheter — les pièces que le serveur nomme ABSENTES.
        /// </summary>
        public static List<Article> PiecesManquantes(SetDeLEtagere set)
        {
            // Keeps piece order. A piece whose reference the server does not list counts as not
            // missing, and a reference listed twice still adds its piece only once.
            List<Article> manquantes = new List<Article>();
            if (set == null) { return manquantes; }
            for (int i = 0; i < set.pieces.Count; i++)
            {
                if (Array.IndexOf(set.manquantes, set.pieces[i].reference) >= 0)
                {
                    manquantes.Add(set.pieces[i]);
                }
            }
            return manquantes;
        }

        public static int PrixDesPiecesManquantes(SetDeLEtagere set)
        {
            // Sums the prices of the missing pieces as returned; missing pieces at 300 and 450
            // give 750.
            int total = 0;
            foreach (Article piece in PiecesManquantes(set))
            {
                total += piece.prix;
            }
            return total;
        }

        /// <summary>
        /// An empty result means the full set may be sold. The single-piece state is tested before
        /// the general availability test so it gets its own reason.
        /// </summary>
        private static string JugerLeSet(Article article)
        {
            // Fiche absente ou sans set complet : reclassement.
            SetDeLEtagere set;
            // A set absent from the filtered shelf, or one that lost its full-set flag when pieces
            // were filtered out, is treated as expired.
            if (!TrySet(article.setDeLEtagere, out set) || !set.aUnSetComplet) { return RaisonArticleExpire; }
            // Set éclaté en pièces.
            if (string.Equals(set.etat, EtatSetUnePiece, StringComparison.Ordinal)) { return RaisonSetUnePieceSeule; }
            // Any state other than available, or a due price of zero or less, is also reported as
            // expired.
            if (!string.Equals(set.etat, EtatSetDisponible, StringComparison.Ordinal) || set.prixDu <= 0)
            {
                return RaisonArticleExpire;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds a synthetic article for buying the whole set. It needs aUnSetComplet and a SKU,
        /// and is marked served with the reward-showcase origin, so DemanderLAchat sends it to the
        /// backend. With prixDu 0 and prixComplet 2000, the price is 2000, though JugerLeSet would
        /// still refuse it.
        /// </summary>
        public static bool ArticleDuSetComplet(SetDeLEtagere set, out Article article)
        {
            article = default(Article);
            if (set == null || !set.aUnSetComplet || string.IsNullOrEmpty(set.skuDuSet)) { return false; }
            article = new Article
            {
                clef = set.skuDuSet,
                identifiantServeur = set.skuDuSet,
                terme = string.Empty,
                repli = string.IsNullOrEmpty(set.titreDuSet) ? set.titre : set.titreDuSet,
                titres = set.TitresDuSetServis(),
                termeCategorie = string.Empty,
                repliCategorie = string.Empty,
                categorieServie = "set",
                nature = NatureDArticle.SetComplet,
                support = SupportDArticle.Recompense,
                reference = string.Empty,
                monnaie = Monnaie.CristalViolet,
                prix = set.prixDu > 0 ? set.prixDu : set.prixComplet,
                rarete = 0,
                autoritaire = true,
                origine = OrigineDArticle.VitrineDesRecompenses,
                setDeLEtagere = set.id,
            };
            return true;
        }
        /// <summary>
        /// Set by Installer and cleared by ResetForTests; when null, every provider-backed list
        /// uses its fallback.
        /// </summary>
        public static IUI2BoutiqueProvider Fournisseur { get; private set; }

        /// <summary>
        /// L'article au prix Baps SERVI — seulement quand une fiche explicite le dit.
        /// </summary>
        public static bool EnBaps(Article article, out Article enBaps)
        {
            // Works on a copy and only for reward-showcase articles with a positive Baps price and
            // a reference. Key "r1" with prixBaps 300 becomes key "r1.baps", currency Or, price
            // 300, with the server identifier set to the reference.
            enBaps = article;
            if (article.origine != OrigineDArticle.VitrineDesRecompenses) { return false; }
            if (article.prixBaps <= 0 || string.IsNullOrEmpty(article.reference)) { return false; }
            enBaps.origine = OrigineDArticle.VitrineDesRecompensesEnBaps;
            enBaps.monnaie = Monnaie.Or;
            enBaps.prix = article.prixBaps;
            enBaps.identifiantServeur = article.reference;
            enBaps.clef = article.clef + SuffixeEnBaps;
            return true;
        }

        /// <summary>
        /// La jumelle d'un article en Baps : l'identifiant amputé du suffixe.
        /// </summary>
        public static bool ArticleDeBase(Article article, out Article deBase)
        {
            // Any article that is not the Baps variant comes back unchanged with true. Key
            // "r1.baps" gives back "r1". A key without the suffix, or equal to it alone, gives
            // false.
            deBase = article;
            if (article.origine != OrigineDArticle.VitrineDesRecompensesEnBaps) { return true; }
            string identifiant = article.clef ?? string.Empty;
            if (!identifiant.EndsWith(SuffixeEnBaps, StringComparison.Ordinal)
                || identifiant.Length == SuffixeEnBaps.Length)
            {
                return false;
            }
            deBase.origine = OrigineDArticle.VitrineDesRecompenses;
            deBase.clef = identifiant.Substring(0, identifiant.Length - SuffixeEnBaps.Length);
            // The server identifier is set to the stripped key, not restored from reference.
            deBase.identifiantServeur = deBase.clef;
            return true;
        }

        /// <summary>
        /// Tout ce que la vitrine montre : rotation, articles, récompenses puis pièces de l'étagère.
        /// </summary>
        public static IList<Article> Vitrine
        {
            get
            {
                // Each source is recomputed on every read.
                IList<Article> articles = Articles;
                IList<Article> rotation = Rotation;
                IList<Article> recompenses = Recompenses;
                IList<Article> pieces = PiecesDeLEtagere;
                // When only plain articles exist, the Articles list itself is returned without a
                // copy.
                if (rotation.Count == 0 && recompenses.Count == 0 && pieces.Count == 0)
                {
                    return articles;
                }
                // Order is rotation, plain articles, rewards, then shelf pieces; capacity is the
                // sum of the four counts.
                List<Article> vue = new List<Article>(rotation.Count + articles.Count + recompenses.Count + pieces.Count);
                vue.AddRange(rotation);
                vue.AddRange(articles);
                vue.AddRange(recompenses);
                vue.AddRange(pieces);
                return vue;
            }
        }

        public static bool EstDeLaVitrineDesRecompenses(Article article)
        {
            // Matches both the credit-priced and the Baps-priced form of a showcase reward.
            return article.origine == OrigineDArticle.VitrineDesRecompenses
                || article.origine == OrigineDArticle.VitrineDesRecompensesEnBaps;
        }

        public static IList<Article> Rotation
        {
            get
            {
                IList<Article> articles;
                // Only the provider supplies a rotation; there is no local fallback, so without
                // one the list is empty.
                if (Fournisseur != null
                    && Fournisseur.TryLireRotation(out articles)
                    && articles != null)
                {
                    return UI2ContenuRetire.SansLesArticlesRetires(articles);
                }

                return new List<Article>();
            }
        }

        /// <summary>
        /// Les Recompenses — leur propre snapshot (RewardShowcase).
        /// </summary>
        public static IList<Article> Recompenses
        {
            get
            {
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                // A missing snapshot or an unloaded showcase gives an empty list.
                if (snapshot == null || !snapshot.RewardShowcaseLoaded)
                {
                    return new List<Article>();
                }

                return UI2ContenuRetire.SansLesArticlesRetires(snapshot.RewardShowcase);
            }
        }

        /// <summary>
        /// L'offre de récompense pour une identité : cherche dans la vitrine servie puis dans les
        /// pièces de l'étagère. Faux si rien ne la sert.
        /// </summary>
        public static bool TryOffreDeRecompense(string identite, out Article article)
        {
            // Matches reference ordinally; the showcase is searched first, so a reference present
            // in both returns the showcase article. An empty identity returns false at once.
            article = default(Article);
            if (string.IsNullOrEmpty(identite)) { return false; }
            IList<Article> recompenses = Recompenses;
            for (int i = 0; i < recompenses.Count; i++)
            {
                if (string.Equals(recompenses[i].reference, identite, StringComparison.Ordinal))
                {
                    article = recompenses[i];
                    return true;
                }
            }
            IList<Article> pieces = PiecesDeLEtagere;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (string.Equals(pieces[i].reference, identite, StringComparison.Ordinal))
                {
                    article = pieces[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>Le nom des Baps, servi par les locales.</summary>
        public static string NomDesBaps(string langue)
        {
            // Falls back to the English word when the locale has no entry.
            return UI2Strings.Resolve("ui2_hud_or_nom", langue, "Coins");
        }

        /// <summary>
        /// Le prix lisible, en Crédits, en Baps ou les deux.
        /// </summary>
        public static string PrixLisible(int credits, int baps, string langue)
        {
            // Both prices shown only when both are positive. A non-positive Baps price is treated
            // as absent, and the credit-only text clamps negative credits to 0, so credits -5 with
            // baps 0 reads as 0 credits.
            if (credits > 0 && baps > 0)
            {
                return UI2Strings.Format("ui2_prix_credits_ou_baps", langue,
                    "{0} credits or {1} {2}", UI2HubScreen.Nombre(credits),
                    UI2HubScreen.Nombre(baps), NomDesBaps(langue));
            }
            if (baps > 0)
            {
                return UI2Strings.Format("ui2_prix_baps", langue, "{0} {1}",
                    UI2HubScreen.Nombre(baps), NomDesBaps(langue));
            }
            return UI2Strings.Format("ui2_prix_credits", langue, "{0} credits",
                UI2HubScreen.Nombre(Math.Max(0, credits)));
        }

        /// <summary>
        /// L'origine de l'article dans les offres du jour, avec son prix.
        /// </summary>
        public static string SourceDansLesOffres(Article offre, string langue)
        {
            // A CristalViolet article priced 750 with prixBaps 300 shows both prices. An Or
            // article priced 450 shows only 450 in Baps, since its credit price becomes 0.
            int credits = offre.monnaie == Monnaie.CristalViolet ? offre.prix : 0;
            int baps = offre.monnaie == Monnaie.Or ? offre.prix : offre.prixBaps;
            return UI2Strings.Format("ui2_carte_dans_les_offres", langue,
                "In today's offers — {0}", PrixLisible(credits, baps, langue));
        }
        /// <summary>
        /// Gates JugerLAchatReel: with the capability available, a false value yields
        /// RaisonPaiementNonBranche. ResetForTests sets it back to false.
        /// </summary>
        public static bool OperationDAchatReelBranchee { get; private set; }
        /// <summary>
        /// Raised by ArmerLeForcage when the variable says "refus".
        /// </summary>
        public static bool GesteDeRefusForce { get; private set; }
        public const string ForceTag = "UI2_BOUTIQUE_FORCAGE";

        /// <summary>
        /// A single slot holding the last "gesture|key" handled by Acheter; a different gesture
        /// overwrites it.
        /// </summary>
        private static string dernierGeste;
        /// <summary>
        /// The result of the purchase recorded with dernierGeste, returned again when the same
        /// gesture comes back.
        /// </summary>
        private static bool dernierResultatDuGeste;
        /// <summary>
        /// Makes ArmerLeForcage act once per session until ResetForTests clears it.
        /// </summary>
        private static bool forcageArme;

        public static int Solde(Monnaie monnaie)
        {
            // Any currency other than Or reads the CristalViolet balance.
            return monnaie == Monnaie.Or ? UI2Stubs.Or : UI2Stubs.CristalViolet;
        }

        /// <summary>
        /// 128 for premium shop and showcase origins, 64 for rotation and Baps showcase. Locale and
        /// ProduitDeJeton fall to the default of 0.
        /// </summary>
        public static int LongueurMaxDIdentifiant(OrigineDArticle origine)
        {
            switch (origine)
            {
                case OrigineDArticle.BoutiquePremium:
                case OrigineDArticle.VitrineDesRecompenses:
                    return 128;
                case OrigineDArticle.RotationDouce:
                case OrigineDArticle.VitrineDesRecompensesEnBaps:
                    return 64;
                default:
                    return 0;
            }
        }

        public static bool EstPossede(Article article)
        {
            // Natures without a branch, LotDeJetons and Aucune, are reported as not owned.
            switch (article.nature)
            {
                case NatureDArticle.Cosmetique:
                    return UI2Stubs.CosmetiquePossede(article.reference);
                case NatureDArticle.Creature:
                    return UI2Stubs.RosterPossede(article.reference);
                case NatureDArticle.Recompense:
                    // POSSÉDÉ veut dire livré au compte. Objet introuvable = pas possédé.
                    UI2RecompensesDuCompte.Objet objet;
                    return UI2RecompensesDuCompte.TryObjet(article.reference, out objet);
                case NatureDArticle.PieceDeStudio:
                    // « Possédée » veut dire VÉRIFIÉE côté serveur.
                    return UI2CreationsServies.EstUnePieceServie(article.reference);
                // The set is looked up on the filtered shelf; a set that is missing there is
                // reported as not owned.
                case NatureDArticle.SetComplet:
                    SetDeLEtagere set;
                    return TrySet(article.setDeLEtagere, out set) && SetPossede(set);
                default:
                    return false;
            }
        }

        /// <summary>Équipé — porté par la créature du joueur, selon la nature de l'article.</summary>
        public static bool EstEquipe(Article article)
        {
            switch (article.nature)
            {
                // The cosmetic must exist and be owned. When the backend is online, the wardrobe
                // must also be served for the current creature. The slot item for its category is
                // then compared with the cosmetic key, ignoring case.
                case NatureDArticle.Cosmetique:
                    UI2Stubs.Cosmetique cosmetique;
                    if (!UI2Stubs.TryGetCosmetique(article.reference, out cosmetique) || !cosmetique.possede) { return false; }
                    string creatureCourante = UI2Cosmetiques.CreatureDuJoueur;
                    if (UI2Stubs.BackendEnLigne && !UI2Cosmetiques.VestiaireServiPour(creatureCourante)) { return false; }
                    return string.Equals(UI2Cosmetiques.ObjetDe(creatureCourante, cosmetique.categorie), cosmetique.cle, StringComparison.OrdinalIgnoreCase);
                case NatureDArticle.Creature:
                    return UI2Cosmetiques.EstLaCreatureDuJoueur(article.reference);
                case NatureDArticle.Recompense:
                    // A reward needs the account rewards in the Servi state and a reference.
                    // Emotes count when they have a slot in the wheel, discs in hand or thrown
                    // both count, and other families compare the identity stored for that family.
                    if (UI2RecompensesDuCompte.EtatCourant != UI2RecompensesDuCompte.Etat.Servi || string.IsNullOrEmpty(article.reference)) { return false; }
                    UI2RecompensesDuCompte.Equipement equipement = UI2RecompensesDuCompte.Equipe;
                    if (article.familleDeRecompense == "emote")
                    {
                        return UI2EditeurDeCarte.EmplacementDansLaRoue(equipement, article.reference) >= 0;
                    }
                    if (article.familleDeRecompense == "boomerang")
                    {
                        // Le disque en main OU déjà lancé.
                        return string.Equals(equipement.IdentiteDuDisque(true), article.reference, StringComparison.Ordinal)
                            || string.Equals(equipement.IdentiteDuDisque(false), article.reference, StringComparison.Ordinal);
                    }
                    return string.Equals(equipement.Identite(article.familleDeRecompense), article.reference, StringComparison.Ordinal);
                case NatureDArticle.PieceDeStudio:
                    // A studio piece must be verified as served, and online it needs the current
                    // creature's wardrobe. familleDeRecompense is then used as the slot category,
                    // compared without case.
                    string creatureService = UI2Cosmetiques.CreatureDuJoueur;
                    if (string.IsNullOrEmpty(article.reference)
                        || !UI2CreationsServies.EstUnePieceServie(article.reference)
                        || (UI2Stubs.BackendEnLigne && !UI2Cosmetiques.VestiaireServiPour(creatureService)))
                    {
                        return false;
                    }
                    return string.Equals(UI2Cosmetiques.ObjetDe(creatureService, article.familleDeRecompense), article.reference, StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        public static string PrixAffiche(Offre offre)
        {
            // Zero or negative cents show a dash instead of a price.
            if (offre.centimes <= 0)
            {
                return "—";
            }
            string separateur = UI2Strings.CurrentLanguageIsFrench() ? "," : ".";
            // 1999 gives "19,99" in French and "19.99" otherwise; 5 gives "0,05" or "0.05".
            return (offre.centimes / 100) + separateur + (offre.centimes % 100).ToString("00");
        }

        /// <summary>
        /// La quantité affichée de l'offre servie.
        /// </summary>
        public static string QuantiteAffichee(Offre offre)
        {
            // A served offer shows its count even at 0; an unserved offer with 0, as in the
            // unpopulated fallback packs, shows a dash.
            if (!offre.autoritaire && offre.cristaux <= 0)
            {
                return "—";
            }
            return UI2HubScreen.Nombre(offre.cristaux);
        }

        public static void Installer(IUI2BoutiqueProvider fournisseur)
        {
            // Replaces any earlier provider; passing null makes every list use its fallback again.
            Fournisseur = fournisseur;
        }

        /// <summary>
        /// État frais entre deux sessions : le provider vit dans un singleton de scène.
        /// </summary>
        public static void ResetForTests()
        {
            // Clears every static field this class owns; stub balances and ownership held by
            // UI2Stubs are left as they are.
            Fournisseur = null;
            forcageArme = false;
            dernierGeste = null;
            dernierResultatDuGeste = false;
            GesteDeRefusForce = false;
            OperationDAchatReelBranchee = false;
        }

        /// <summary>
        /// The provider's list wins when it answers. Otherwise seven fixed local articles are
        /// built, only when stub data is populated, and are filtered like served content.
        /// </summary>
        public static IList<Article> Articles
        {
            get
            {
                IList<Article> servis;
                if (Fournisseur != null && Fournisseur.TryLireArticles(out servis) && servis != null)
                {
                    return UI2ContenuRetire.SansLesArticlesRetires(servis);
                }

                List<Article> articles = new List<Article>();
                if (!UI2Stubs.DonneesPeuplees) { return articles; } // hors-ligne : on n'affiche pas une vitrine codée en dur
                // Without a current creature the spotlight gets nature Aucune, so JugerLAchat
                // refuses it as missing content.
                string creature = UI2Stubs.CreatureDuPasse;
                bool avecCreature = !string.IsNullOrEmpty(creature);
                articles.Add(new Article
                {
                    clef = "spotlight",
                    terme = "ui2_boutique_chapo",
                    repli = avecCreature ? creature : string.Empty,
                    termeCategorie = "ui2_boutique_cat_creature",
                    repliCategorie = "CREATURE",
                    nature = avecCreature ? NatureDArticle.Creature : NatureDArticle.Aucune,
                    support = SupportDArticle.Creature3D,
                    reference = creature,
                    monnaie = Monnaie.CristalViolet,
                    prix = 1500,
                    rarete = 4,
                });
                articles.Add(new Article
                {
                    clef = "glasses_snorkel",
                    terme = "ui2_boutique_tuba",
                    repli = "SNORKEL",
                    termeCategorie = "ui2_boutique_cat_lunettes",
                    repliCategorie = "GLASSES",
                    nature = NatureDArticle.Cosmetique,
                    support = SupportDArticle.Cosmetique3D,
                    reference = "glasses_snorkel",
                    monnaie = Monnaie.CristalViolet,
                    prix = 750,
                    rarete = 2,
                });
                // Vignette entries with nature Aucune are for display only: JugerLAchat refuses
                // them, and Crediter has no branch for them.
                articles.Add(new Article
                {
                    clef = "wave_wing",
                    terme = "ui2_boutique_wave_wing",
                    repli = "WAVE WING",
                    termeCategorie = "ui2_boutique_cat_boomerang",
                    repliCategorie = "DISC",
                    nature = NatureDArticle.Aucune,
                    support = SupportDArticle.Vignette,
                    reference = "UI2_Ill_BoomerangSkin_WaveWing",
                    monnaie = Monnaie.CristalViolet,
                    prix = 1200,
                    rarete = 3,
                });
                articles.Add(new Article
                {
                    clef = "lunar_ornament",
                    terme = "ui2_boutique_lunar",
                    repli = "LUNAR ORNAMENT",
                    termeCategorie = "ui2_boutique_cat_cadre",
                    repliCategorie = "FRAME",
                    nature = NatureDArticle.Aucune,
                    support = SupportDArticle.Vignette,
                    reference = "UI2_Ill_CadreCosmetique",
                    monnaie = Monnaie.CristalViolet,
                    prix = 900,
                    rarete = 4,
                });
                // No reference, three tiers: a successful local purchase credits one token in each
                // of tiers 0, 1 and 2.
                articles.Add(new Article
                {
                    clef = "creation_tokens",
                    terme = "ui2_boutique_jetons",
                    repli = "CREATION TOKEN",
                    termeCategorie = "ui2_boutique_cat_lot",
                    repliCategorie = "BUNDLE",
                    nature = NatureDArticle.LotDeJetons,
                    support = SupportDArticle.Ornement,
                    reference = string.Empty,
                    monnaie = Monnaie.CristalViolet,
                    prix = 1000,
                    rarete = 5,
                    paliersDuLot = PaliersParLot,
                });
                // The only fallback article priced in Or (Baps); the others cost CristalViolet.
                articles.Add(new Article
                {
                    clef = "hat_cap",
                    terme = "ui2_boutique_casquette",
                    repli = "BALL CAP",
                    termeCategorie = "ui2_boutique_cat_chapeau",
                    repliCategorie = "HAT",
                    nature = NatureDArticle.Cosmetique,
                    support = SupportDArticle.Cosmetique3D,
                    reference = "hat_cap",
                    monnaie = Monnaie.Or,
                    prix = 450,
                    rarete = 2,
                });
                articles.Add(new Article
                {
                    clef = "ember_trail",
                    terme = "ui2_boutique_ember",
                    repli = "EMBER TRAIL",
                    termeCategorie = "ui2_boutique_cat_boomerang",
                    repliCategorie = "DISC",
                    nature = NatureDArticle.Aucune,
                    support = SupportDArticle.Vignette,
                    reference = "UI2_Ill_BoomerangSkin_EmberTrail",
                    monnaie = Monnaie.CristalViolet,
                    prix = 1100,
                    rarete = 3,
                });
                return UI2ContenuRetire.SansLesArticlesRetires(articles);
            }
        }

        /// <summary>
        /// The provider's packs are returned unfiltered. Otherwise four fixed packs are built;
        /// without populated data their quantities and cents are 0, so both display methods show
        /// dashes.
        /// </summary>
        public static IList<Offre> Offres
        {
            get
            {
                IList<Offre> servies;
                if (Fournisseur != null && Fournisseur.TryLireOffres(out servies) && servies != null)
                {
                    return servies;
                }

                bool peuplees = UI2Stubs.DonneesPeuplees;
                List<Offre> offres = new List<Offre>();
                offres.Add(new Offre
                {
                    clef = "xs",
                    cristaux = peuplees ? 250 : 0,
                    centimes = peuplees ? 249 : 0,
                    tas = "UI2_Ill_TasCristaux_XS",
                });
                offres.Add(new Offre
                {
                    clef = "s",
                    cristaux = peuplees ? 500 : 0,
                    centimes = peuplees ? 499 : 0,
                    tas = "UI2_Ill_TasCristaux_S",
                });
                // Pack "m" sells 1200 crystals for 999 cents and is the best-value flag, set only
                // when data is populated.
                offres.Add(new Offre
                {
                    clef = "m",
                    cristaux = peuplees ? 1200 : 0,
                    centimes = peuplees ? 999 : 0,
                    tas = "UI2_Ill_TasCristaux_M",
                    meilleureValeur = peuplees,
                });
                offres.Add(new Offre
                {
                    clef = "l",
                    cristaux = peuplees ? 2800 : 0,
                    centimes = peuplees ? 1999 : 0,
                    tas = "UI2_Ill_TasCristaux_L",
                });
                return offres;
            }
        }

        /// <summary>
        /// For the main shop view, the earlier of the known shop and rotation deadlines.
        /// </summary>
        public static int SecondesAvantRenouvellement => SecondesAvantRenouvellementDe(Surface.Vitrine);

        /// <summary>
        /// Lists the surfaces whose deadline is known and already passed, as in
        /// "Vitrine:&lt;ticks&gt;|Recompenses:&lt;ticks&gt;|". A change in this string therefore
        /// means a different set of expired deadlines; with none expired it is empty.
        /// </summary>
        public static string SignatureDesEcheancesFinies(params Surface[] surfaces)
        {
            StringBuilder signature = null;
            for (int i = 0; i < surfaces.Length; i++)
            {
                Surface surface = surfaces[i];
                DateTime echeance;
                // Unknown deadlines and those still in the future are skipped; only a result of
                // exactly 0 seconds counts as passed.
                if (!EcheanceDe(surface, out echeance)
                    || SecondesJusquA(echeance) != 0)
                {
                    continue;
                }
                // The builder is created only on the first expired surface, so the usual case
                // allocates nothing.
                if (signature == null) { signature = new StringBuilder(); }
                signature.Append(surface).Append(':')
                    .Append(echeance.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append('|');
            }
            return signature?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Les secondes avant l'échéance de la surface ; -1 si aucune échéance n'est servie.
        /// </summary>
        public static int SecondesAvantRenouvellementDe(Surface surface)
        {
            DateTime echeance;
            if (!EcheanceDe(surface, out echeance))
            {
                return -1;
            }
            return SecondesJusquA(echeance);
        }

        private static bool EcheanceDe(Surface surface, out DateTime echeance)
        {
            echeance = default(DateTime);
            // Every deadline comes from the backend snapshot; without one, no surface has a
            // deadline.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null)
            {
                return false;
            }
            if (surface == Surface.Recompenses)
            {
                if (!snapshot.RewardShowcaseLoaded || !snapshot.RewardShowcaseEndsAtLoaded)
                {
                    return false;
                }
                echeance = snapshot.RewardShowcaseEndsAtUtc;
                return true;
            }
            // Premium ignores the rotation deadline and Rotation ignores the shop deadline. With
            // shop at 12:00 and rotation at 11:30, Vitrine gets 11:30; if only one is loaded, it
            // is used alone.
            bool shopConnue = surface != Surface.Rotation && snapshot.ShopEndsAtLoaded;
            bool rotationConnue = surface != Surface.Premium && snapshot.RotationEndsAtLoaded;
            if (!shopConnue && !rotationConnue)
            {
                return false;
            }
            echeance = shopConnue && rotationConnue
                ? (snapshot.ShopEndsAtUtc <= snapshot.RotationEndsAtUtc ? snapshot.ShopEndsAtUtc : snapshot.RotationEndsAtUtc)
                : (shopConnue ? snapshot.ShopEndsAtUtc : snapshot.RotationEndsAtUtc);
            return true;
        }

        private static int SecondesJusquA(DateTime echeance)
        {
            // The deadlines are compared with UtcNow and are read from fields named as UTC values.
            double secondes = (echeance - DateTime.UtcNow).TotalSeconds;
            if (secondes <= 0d)
            {
                return 0;
            }
            // Fractions are dropped, so 90.7 seconds gives 90; very distant deadlines are capped
            // at int.MaxValue.
            return secondes < int.MaxValue ? (int)secondes : int.MaxValue;
        }

        public static bool VendDesJetons
        {
            get
            {
                // Looks at lot articles across the whole shop view, then at token products. An
                // article or product refused only for lack of funds still counts as on sale.
                IList<Article> articles = Vitrine;
                for (int i = 0; articles != null && i < articles.Count; i++)
                {
                    if (articles[i].nature == NatureDArticle.LotDeJetons && AchatOuvert(JugerLAchat(articles[i])))
                    {
                        return true;
                    }
                }
                IList<ProduitDeJeton> produits = ProduitsDeJeton;
                for (int i = 0; produits != null && i < produits.Count; i++)
                {
                    // Each product's refusal comes from UI2ShopOffer.DeJeton, called with null for
                    // both extra arguments.
                    if (AchatOuvert(UI2ShopOffer.DeJeton(produits[i], null, null).Refus))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private static bool AchatOuvert(string refus)
        {
            // Only an empty reason or "insufficient_funds" leaves the purchase open.
            return string.IsNullOrEmpty(refus) || refus == "insufficient_funds";
        }

        public static string JugerLAchatReel(Offre offre)
        {
            // The capability is checked before the payment wiring, so a missing capability reports
            // its own reason code.
            if (!UI2Capabilities.IsAvailable(CapabiliteArgentReel))
            {
                return UI2Capabilities.ResolveReasonCode(CapabiliteArgentReel);
            }
            if (!OperationDAchatReelBranchee)
            {
                return RaisonPaiementNonBranche;
            }
            return string.Empty;
        }

        /// <summary>
        /// L'article au format de vitrine pour un produit de jeton.
        /// </summary>
        public static Article ArticleDuJeton(ProduitDeJeton produit, bool enBaps)
        {
            // Baps pricing needs both the request and the server's permission. Tier "S" with
            // prixBaps 200 gives key "jeton_S_baps" at 200 Or; without permission it gives
            // "jeton_S" at prixCredits in CristalViolet.
            bool baps = enBaps && produit.achetableEnBaps;
            return new Article
            {
                clef = "jeton_" + produit.tier + (baps ? "_baps" : string.Empty),
                repli = produit.nom,
                nature = NatureDArticle.LotDeJetons,
                support = SupportDArticle.Ornement,
                reference = string.Empty,
                monnaie = baps ? Monnaie.Or : Monnaie.CristalViolet,
                prix = baps ? produit.prixBaps : produit.prixCredits,
                autoritaire = ProduitsDeJetonServis,
                origine = OrigineDArticle.ProduitDeJeton,
                identifiantServeur = produit.tier,
            };
        }

        public static bool ProduitsDeJetonServis
        {
            get
            {
                IList<ProduitDeJeton> produits;
                // Asks the provider again on every read; the list itself is discarded.
                return Fournisseur != null
                    && Fournisseur.TryLireProduitsDeJeton(out produits)
                    && produits != null;
            }
        }

        public static IList<ProduitDeJeton> ProduitsDeJeton
        {
            get
            {
                IList<ProduitDeJeton> produits;
                if (Fournisseur != null
                    && Fournisseur.TryLireProduitsDeJeton(out produits)
                    && produits != null)
                {
                    return produits;
                }

                // When data is populated, the three fallback tiers cost 1000 credits each. They
                // have no Baps price and no Baps permission, so ArticleDuJeton prices them in
                // CristalViolet.
                if (!UI2Stubs.DonneesPeuplees)
                {
                    // Hors-ligne on N'affiche PAS les produits de repli.
                    return new List<ProduitDeJeton>();
                }
                List<ProduitDeJeton> repli = new List<ProduitDeJeton>();
                repli.Add(new ProduitDeJeton { tier = "C", nom = "Beep", prixCredits = 1000 });
                repli.Add(new ProduitDeJeton { tier = "A", nom = "Boop", prixCredits = 1000 });
                repli.Add(new ProduitDeJeton { tier = "S", nom = "Bap", prixCredits = 1000 });
                return repli;
            }
        }

        public static IEnumerable<string> TermesDeRarete
        {
            get
            {
                // Yields the five keys lazily, from rank 1 up to RareteMaximale.
                for (int rang = 1; rang <= RareteMaximale; rang++)
                {
                    yield return TermeDeRarete(rang);
                }
            }
        }

        /// <summary>
        /// Le jugement de l'achat sans le débit — pour l'hôte : il route vers le bon
        /// système de débit et n'a pas à exposer Debiter.
        /// </summary>
        public static string JugerLAchat(Article article)
        {
            // Checks run in a fixed order and the first failure wins: capability, source, a
            // previous server refusal, missing content, ownership, set state, wallet availability,
            // then balance. An empty string means the purchase may go ahead.
            if (!UI2Capabilities.IsAvailable(Capabilite))
            {
                return UI2Capabilities.ResolveReasonCode(Capabilite);
            }

            // Unserved articles are sold only while stub data is populated.
            if (!article.autoritaire && !UI2Stubs.DonneesPeuplees)
            {
                return RaisonSansSource;
            }

            if (article.refuseAlaVenteParLeServeur)
            {
                // Le serveur a déjà refusé CE contenu : on ne rejoue pas le POST.
                return RaisonNonVendable;
            }

            // Articles with nature Aucune have nothing a purchase could grant.
            if (article.nature == NatureDArticle.Aucune)
            {
                return RaisonContenuAbsent;
            }

            // Possédé = pas rejouable : c'est la défense de l'envoi, pas seulement le libellé.
            if (EstPossede(article)) { return "already_owned"; }

            // Set state is judged after ownership, so an owned set reports already_owned rather
            // than a set reason.
            if (article.nature == NatureDArticle.SetComplet)
            {
                string raison = JugerLeSet(article);
                if (!string.IsNullOrEmpty(raison)) { return raison; }
            }

            // Solde indisponible : un article servi laisse le serveur juger.
            if (article.autoritaire && UI2EtatsDeDomaine.Indisponible("wallet")) { return string.Empty; }

            // Balance 700 against price 750 gives insufficient_funds. Unserved articles and served
            // ones with an available wallet reach this check.
            if (Solde(article.monnaie) < article.prix)
            {
                return "insufficient_funds";
            }

            return string.Empty;
        }

        /// <summary>
        /// The memory holds one gesture. Repeating "g1|hat_cap" returns the stored result without
        /// calling AcheterSansMemoire again, even if that result was a failure. Handling g2 and
        /// then g1 again runs g1 anew.
        /// </summary>
        public static bool Acheter(Article article, string geste)
        {
            // Même geste → même résultat, jamais un second débit.
            string memoire = MemoireDuGeste(article, geste);
            if (memoire != null && string.Equals(memoire, dernierGeste, StringComparison.Ordinal))
            {
                Debug.Log("[BBBUI2] UI2_BOUTIQUE_ACHAT article=" + article.clef + " geste=" + geste
                    + " resultat=REJOUE (aucun second debit)");
                return dernierResultatDuGeste;
            }

            // The whole judge, debit and credit sequence runs only for a gesture that is not a
            // repeat.
            bool reussi = AcheterSansMemoire(article);
            // Pas d'identité de geste : aucune mémoire.
            if (memoire != null)
            {
                dernierGeste = memoire;
                dernierResultatDuGeste = reussi;
            }

            return reussi;
        }

        /// <summary>L'identité de geste en mémoire : geste + article, ou rien sans geste.</summary>
        private static string MemoireDuGeste(Article article, string geste)
        {
            // Gesture "g1" with key "hat_cap" gives "g1|hat_cap"; an empty gesture gives null,
            // which disables the memory.
            return string.IsNullOrEmpty(geste) ? null : geste + "|" + article.clef;
        }

        /// <summary>
        /// Le code de refus du serveur → les raisons que l'interface sait dire. Le detail sert
        /// de repli borné : un code véritablement inconnu reste « refusé ».
        /// </summary>
        public static string RaisonDuRefusServeur(long statut, string reasonCode, string detail)
        {
            // The code is trimmed and lowercased before matching; statut is only written to the
            // warning log.
            string code = (reasonCode ?? string.Empty).Trim();
            switch (code.ToLowerInvariant())
            {
                case "already_owned":
                case "cosmetic_already_owned":
                    return "already_owned";
                case "insufficient_balance":
                case "insufficient_funds":
                    return "insufficient_funds";
                case "creator_recovery_outstanding":
                    return RaisonDetteDeReprise;
                case "cosmetic_not_in_rotation":
                case "item_not_in_shop":
                case "token_product_unknown":
                case "token_product_not_buyable_with_soft":
                case "payment_currency_unknown":
                    // Le serveur ne sait plus vendre ce produit : reclassement sur la vitrine.
                    return RaisonArticleExpire;
                case "cosmetic_not_purchasable":
                    return RaisonNonVendable;
                case "idempotency_conflict":
                case "invalid_idempotency_key":
                    return RaisonConflitDeGeste;
                case "item_retired":
                    return "item_retired";
                case "price_changed":
                    return RaisonPrixDuSetChange;
                // Matches the constant "set_single_piece", which is already lowercase, so it
                // survives the lowercasing above.
                case RaisonSetUnePieceSeule:
                    return RaisonSetUnePieceSeule;
                default:
                    // When the code is not recognised, the trimmed detail is compared exactly and
                    // ordinally, without lowercasing, against known server messages.
                    string detailBrut = (detail ?? string.Empty).Trim();
                    if (detailBrut.Length > 0)
                    {
                        if (Egale(detailBrut, "Cosmétique déjà possédé")) { return "already_owned"; }
                        if (Egale(detailBrut, "Cosmétique absent de la vitrine courante"))
                        {
                            return RaisonArticleExpire;
                        }
                        if (Egale(detailBrut, "Collision de clé d'idempotence boutique")
                            || Egale(detailBrut, "Collision de clé d'idempotence d'achat de jeton")
                            || Egale(detailBrut, "Clé d'idempotence obligatoire")
                            || Egale(detailBrut, "Idempotency-Key obligatoire"))
                        {
                            return RaisonConflitDeGeste;
                        }
                        // Any detail starting with this prefix, whatever the amount after it,
                        // means a lack of funds.
                        if (detailBrut.StartsWith("Premium insuffisant:", StringComparison.Ordinal))
                        {
                            return "insufficient_funds";
                        }
                    }
                    // Only a refusal that neither the code nor the detail explains is logged and
                    // returned as an unknown refusal.
                    Debug.LogWarning("[BBBUI2] " + AchatServeurTag + " statut=" + statut
                        + " reason_code=" + (code.Length > 0 ? code : "(aucun)")
                        + " detail=" + (detailBrut.Length > 0 ? detailBrut : "(aucun)")
                        + " consequence=refus-non-compris");
                    return RaisonRefusInconnu;
            }
        }

        /// <summary>
        /// Un changement de prix hors set complet devient un changement de prix d'article.
        /// </summary>
        public static string RaisonDuRefusServeur(long statut, string reasonCode, string detail,
            Article article)
        {
            // For a cosmetic, "price_changed" becomes RaisonPrixChange; for a full-set article it
            // stays RaisonPrixDuSetChange.
            string raison = RaisonDuRefusServeur(statut, reasonCode, detail);
            if (string.Equals(raison, RaisonPrixDuSetChange, StringComparison.Ordinal)
                && article.nature != NatureDArticle.SetComplet)
            {
                return RaisonPrixChange;
            }
            return raison;
        }

        private static bool Egale(string valeur, string attendu)
        {
            // Exact, case-sensitive comparison used for the server detail messages.
            return string.Equals(valeur, attendu, StringComparison.Ordinal);
        }

        /// <summary>
        /// L'achat asynchrone : la garde porte le geste qu'elle a livré. Locale → débit local,
        /// tout le reste → achat serveur, seul juge des soldes.
        /// </summary>
        public static void DemanderLAchat(
            UI2GardeDAchat.Autorisation autorisation, Article article, Action<VerdictDAchat> fini)
        {
            // The guard is consulted before any judging. Its refusal is returned through the
            // callback at once, with retentable false.
            string refus = UI2GardeDAchat.RefusPour(autorisation, article);
            if (!string.IsNullOrEmpty(refus))
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=" + refus
                    + " consequence=aucun-achat (l'autorisation de la garde ne couvre pas cet article)");
                Rendre(fini, VerdictDAchat.Refus(refus, false));
                return;
            }
            string geste = autorisation.geste;

            // The gesture comes from the authorization, so the purchase uses the identity the
            // guard issued.
            string raison = JugerLAchat(article);
            if (!string.IsNullOrEmpty(raison))
            {
                Debug.Log("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=" + raison);
                Rendre(fini, VerdictDAchat.Refus(raison, false));
                return;
            }

            // Local articles go through Acheter with the guard's gesture, so a repeated gesture
            // replays its stored result. After a failure the reason is judged again by
            // JugerLAchat.
            if (article.origine == OrigineDArticle.Locale)
            {
                bool reussi = Acheter(article, geste);
                Rendre(fini, reussi
                    ? VerdictDAchat.Succes(string.Empty, false)
                    : VerdictDAchat.Refus(JugerLAchat(article), false));
                return;
            }

            // No client is the only refusal here marked as retentable.
            UI2BackendClient backend = UI2BackendClient.Courant;
            if (backend == null)
            {
                Debug.LogWarning("[BBBUI2] " + AchatServeurTag + " article=" + article.clef
                    + " raison=aucun-client consequence=aucun-achat");
                Rendre(fini, VerdictDAchat.Refus(RaisonHorsLigne, true));
                return;
            }

            // Geste sans identité = aucun envoi.
            string clefDIdempotence;
            string grumeau;
            // A missing gesture or article key stops the purchase before anything is sent.
            if (!TryClefDIdempotence(article, geste, out clefDIdempotence, out grumeau))
            {
                Rendre(fini, VerdictDAchat.Refus(RaisonGesteSansIdentite, false));
                return;
            }

            // From here the backend client owns the callback and delivers the verdict.
            backend.AcheterUnArticle(article, clefDIdempotence, fini);
        }

        /// <summary>La clé d'idempotence d'un achat ; sans geste ni clé d'article : rien.</summary>
        public static bool TryClefDIdempotence(Article article, string geste, out string clef, out string raison)
        {
            clef = string.Empty;
            raison = string.Empty;

            // Whitespace-only values count as missing. The gesture is tested first, so when both
            // are missing the logged reason names the gesture.
            if (string.IsNullOrWhiteSpace(geste))
            {
                raison = "geste-sans-identite";
            }
            else if (string.IsNullOrWhiteSpace(article.clef))
            {
                raison = "article-sans-clef";
            }
            if (!string.IsNullOrEmpty(raison))
            {
                Debug.LogWarning("[BBBUI2] " + AchatServeurTag + " geste=" + (string.IsNullOrEmpty(geste) ? "(vide)" : geste)
                    + " article=" + (string.IsNullOrEmpty(article.clef) ? "(vide)" : article.clef)
                    + " raison=" + raison + " consequence=aucune-clef (aucun achat envoye)");
                return false;
            }

            // The key depends only on the gesture and the article key. For example, gesture "g1"
            // with key "hat_cap" gives "solvedex-ui2-shop-g1-hat_cap". The same click therefore
            // always sends the same key.
            clef = "solvedex-ui2-shop-" + geste + "-" + article.clef;
            return true;
        }

        /// <summary>Variante sans sortie d'erreur, pour les tests de contrat.</summary>
        public static string ClefDIdempotence(Article article, string geste)
        {
            string clef;
            string raison;
            // Returns an empty string when no key can be made; the warning is still logged.
            return TryClefDIdempotence(article, geste, out clef, out raison) ? clef : string.Empty;
        }

        public static bool ArmerLeForcage()
        {
            // The flag is raised before reading the variable, so a session with no value still
            // uses up its one attempt.
            if (forcageArme) { return false; }
            forcageArme = true;
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(valeur)) { return false; }

            switch (valeur.Trim().ToLowerInvariant())
            {
                // Buys the first fallback or served article that JugerLAchat accepts, using a
                // fixed gesture. Served articles are refused by AcheterSansMemoire, and with no
                // acceptable article the result is false.
                case "achat":
                    IList<Article> articles = Articles;
                    for (int i = 0; i < articles.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(JugerLAchat(articles[i]))) { continue; }
                        bool resultat = Acheter(articles[i], ForceTag + ":achat");
                        Debug.Log("[BBBUI2] " + ForceTag + " etat=achat article=" + articles[i].clef
                            + " resultat=" + resultat);
                        return resultat;
                    }
                    Debug.LogWarning("[BBBUI2] " + ForceTag + " etat=achat consequence=aucun-article-vendable");
                    return false;
                case "refus":
                    GesteDeRefusForce = true;
                    Debug.Log("[BBBUI2] " + ForceTag + " etat=refus consequence=geste-arme");
                    return true;
                // Spends exactly the current balance of both currencies; the logged values are
                // read back from the stubs afterwards.
                case "solde":
                    int cristaux = UI2Stubs.CristalViolet;
                    int or = UI2Stubs.Or;
                    UI2Stubs.DepenserDesCristauxViolets(cristaux);
                    UI2Stubs.DepenserDeLOr(or);
                    Debug.Log("[BBBUI2] " + ForceTag + " etat=solde cristaux=" + UI2Stubs.CristalViolet
                        + " or=" + UI2Stubs.Or);
                    return true;
                // Any other value is logged and ignored; the arming is still used up.
                default:
                    Debug.LogWarning("[BBBUI2] " + ForceTag + " valeur=" + valeur
                        + " consequence=ignoree (attendu : achat | solde | refus)");
                    return false;
            }
        }

        private static void Rendre(Action<VerdictDAchat> fini, VerdictDAchat verdict)
        {
            // A null callback is allowed; the verdict is then dropped.
            if (fini != null) { fini(verdict); }
        }

        /// <summary>Le débit local et le crédit d'un article non servi.</summary>
        private static bool AcheterSansMemoire(Article article)
        {
            // Served articles are only charged through DemanderLAchat and the backend.
            if (article.autoritaire)
            {
                // Un article servi ne se débite qu'en ligne.
                Debug.LogWarning("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=achat-local-sur-article-servi"
                    + " consequence=aucun-achat (passer par DemanderLAchat)");
                return false;
            }

            // Judged again here because Acheter can be called directly, without DemanderLAchat.
            string raison = JugerLAchat(article);
            if (!string.IsNullOrEmpty(raison))
            {
                Debug.Log("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=" + raison);
                return false;
            }

            // The debit comes after a favourable judgement and is checked again, since the stub
            // can still refuse it.
            if (!Debiter(article.monnaie, article.prix))
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=debit-refuse-apres-verdict-favorable"
                    + " consequence=aucun-achat");
                return false;
            }

            // If the credit fails, the same amount in the same currency is returned; for example,
            // 750 CristalViolet debited for a refused cosmetic is credited back.
            if (!Crediter(article))
            {
                Rembourser(article.monnaie, article.prix);
                Debug.LogWarning("[BBBUI2] " + RefusTag + " article=" + article.clef + " raison=credit-refuse consequence=REMBOURSE ("
                    + article.prix + " " + article.monnaie + ")");
                return false;
            }

            Debug.Log("[BBBUI2] " + AchatTag + " article=" + article.clef + " prix=" + article.prix + " "
                + article.monnaie + " solde=" + Solde(article.monnaie));
            return true;
        }

        private static bool Debiter(Monnaie monnaie, int prix)
        {
            // Chooses the stub spend method from the currency; any currency other than Or spends
            // CristalViolet.
            return monnaie == Monnaie.Or
                ? UI2Stubs.DepenserDeLOr(prix)
                : UI2Stubs.DepenserDesCristauxViolets(prix);
        }

        private static void Rembourser(Monnaie monnaie, int prix)
        {
            // Mirrors Debiter so a refund goes back to the currency that was spent.
            if (monnaie == Monnaie.Or)
            {
                UI2Stubs.CrediterDeLOr(prix);
            }
            else
            {
                UI2Stubs.CrediterDesCristauxViolets(prix);
            }
        }

        private static bool Crediter(Article article)
        {
            // Rewards, studio pieces, full sets and Aucune have no local credit, so buying them
            // locally fails after the debit and is refunded.
            switch (article.nature)
            {
                case NatureDArticle.Cosmetique:
                    return UI2Stubs.AcquerirLeCosmetique(article.reference);
                case NatureDArticle.Creature:
                    return UI2Stubs.OctroyerLaCreature(article.reference);
                case NatureDArticle.LotDeJetons:
                    return CrediterLeLot(article.paliersDuLot);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Un lot est tout ou rien : on vérifie d'abord que chaque palier part, puis on crédite.
        /// </summary>
        private static bool CrediterLeLot(int paliers)
        {
            // A lot with zero or negative tiers grants nothing, so the purchase is refunded.
            if (paliers <= 0)
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " raison=lot-sans-palier consequence=aucun-credit");
                return false;
            }
            // The first pass only asks whether each tier can take JetonsParLot tokens; with 3
            // tiers, tiers 0, 1 and 2 are checked before any is credited.
            for (int palier = 0; palier < paliers; palier++)
            {
                if (!UI2Stubs.PeutCrediterDesJetonsDeCreation(palier, JetonsParLot))
                {
                    Debug.LogWarning("[BBBUI2] " + RefusTag + " raison=lot-non-creditable palier=" + palier
                        + " consequence=AUCUN-credit (les " + paliers + " paliers ou aucun)");
                    return false;
                }
            }
            // The second pass credits the same tiers in the same order.
            for (int palier = 0; palier < paliers; palier++)
            {
                if (!UI2Stubs.CrediterDesJetonsDeCreation(palier, JetonsParLot))
                {
                    // La pré-validation ci-dessus aurait dû l'empêcher : les paliers crédités avant restent.
                    Debug.LogWarning("[BBBUI2] " + RefusTag + " raison=credit-refuse-apres-pre-validation palier=" + palier
                        + " consequence=LOT PARTIEL — la garde et la mutation ont diverge");
                    return false;
                }
            }
            // Reached only when every tier was credited.
            return true;
        }
    }
}
