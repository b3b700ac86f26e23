/*
 * Wraps one shop entry (a catalogue article, a creation-token product or a season pass). It
 * answers every key, price, currency, label and ownership question by branching on its genre to
 * the matching field and to the shop and progression services. Factory methods build each kind; a
 * set offer also keeps its theme's pieces and the pieces still missing. Before an offer is acted
 * on, Relire re-reads its current data by identity. EnBaps derives a shallow copy priced in the
 * alternate currency, and PoserLesPiecesLivrees narrows the pieces to receive to those actually
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Une offre énumérable de la boutique. Miroir exact des services de production ; aucune
    // sélection, aucun prix ni aucun quota n'est une decision de l'interface.
    public sealed class UI2ShopOffer
    {
        /// <summary>
        /// The genre picks which of article, produit and passe holds data; the accessors below
        /// branch on it before touching those fields.
        /// </summary>
        public enum Genre { Article, Jeton, Passe }
        public Genre genre;
        public string creatureCible;
        public UI2Boutique.Article article;
        public UI2Boutique.ProduitDeJeton produit;
        public UI2Progression.ResumePasse passe;
        public Sprite visuel;
        public Sprite devise;            // Baps d'or ou cristal
        public Sprite[] sceaux;
        /// <summary>
        /// Currency icon handed to the copy that EnBaps builds.
        /// </summary>
        public Sprite deviseAlternative;
        public IReadOnlyList<UI2Boutique.Article> PiecesARecevoir => piecesARecevoir;
        public bool EstRecompense => genre == Genre.Article && UI2OffresDeRecompenses.EstUneOffre(article);
        public bool EstSet => genre == Genre.Article && article.nature == UI2Boutique.NatureDArticle.SetComplet;
        public bool MontreUneRecompense => EstRecompense || EstSet;

        /// <summary>
        /// Empty by default, so non-set offers expose an empty list; these arrays are only ever
        /// replaced, never written into, so a Copier copy can share them.
        /// </summary>
        private UI2Boutique.Article[] piecesARecevoir = Array.Empty<UI2Boutique.Article>();
        private UI2Boutique.Article[] piecesDuTheme = Array.Empty<UI2Boutique.Article>();

        // L'article que la vitrine montre : pour un thème, sa pièce de tête — le set n'est qu'un
        // raccourci, il ne se montre ni dans la gemme ni dans l'aperçu ni dans l'inventaire.
        public UI2Boutique.Article ArticleDeVitrine
        {
            get
            {
                // A set resolves its shelf set and shows the first piece whose reward family is
                // "boomerang", else the first piece; an unresolved or empty set falls back to the
                // set article itself.
                if (!EstSet) return article;
                UI2Boutique.SetDeLEtagere set;
                if (!UI2Boutique.TrySet(article.setDeLEtagere, out set) || set.pieces.Count == 0) return article;
                foreach (UI2Boutique.Article piece in set.pieces)
                    if (piece.familleDeRecompense == "boomerang") return piece;
                return set.pieces[0];
            }
        }

        public UI2Boutique.SetDeLEtagere SetDuTheme
        {
            // Null for a non-set offer or when the set id no longer resolves.
            get { UI2Boutique.SetDeLEtagere set; return EstSet && UI2Boutique.TrySet(article.setDeLEtagere, out set) ? set : null; }
        }

        public bool EnBaps(out UI2ShopOffer baps)
        {
            // Only articles with a Baps version qualify; the copy swaps in that version and the
            // alternate currency icon, while this offer stays unchanged.
            baps = null;
            UI2Boutique.Article version;
            if (genre != Genre.Article || !UI2Boutique.EnBaps(article, out version)) return false;
            baps = Copier();
            baps.article = version;
            baps.devise = deviseAlternative;
            return true;
        }

        public static UI2ShopOffer DArticle(UI2Boutique.Article article, Sprite visuel, Sprite devise, Sprite[] sceaux)
        {
            // For 3D cosmetics the visuel argument is replaced by the loaded thumbnail.
            if (article.support == UI2Boutique.SupportDArticle.Cosmetique3D)
                // D20/D24 — le chapeau visible DOIT venir du même chemin que la pastille de
                // l'inventaire : les entrées 2D/Item bundlent chapeau ET corps, le corps seul
                // s'affiche étalé sur la pastille.
                visuel = UI2CosmeticThumbnails.Charger(article.reference, UI2Stubs.ChapeauDuCosmetique(article.reference));
            return new UI2ShopOffer { genre = Genre.Article, article = article, visuel = visuel, devise = devise, sceaux = sceaux };
        }

        public static UI2ShopOffer DuSet(UI2Boutique.SetDeLEtagere set, Sprite devise)
        {
            UI2Boutique.Article retenu;
            // Returns null when the set has no full-set article; the offer gets no visuel or
            // seals, keeps every theme piece for later matching, and lists only the missing ones
            // to receive.
            if (!UI2Boutique.ArticleDuSetComplet(set, out retenu)) return null;
            return new UI2ShopOffer
            {
                genre = Genre.Article, article = retenu, devise = devise,
                piecesARecevoir = UI2Boutique.PiecesManquantes(set).ToArray(),
                piecesDuTheme = set.pieces.ToArray()
            };
        }

        public static UI2ShopOffer DeJeton(UI2Boutique.ProduitDeJeton produit, Sprite visuel, Sprite devise)
        {
            return new UI2ShopOffer { genre = Genre.Jeton, produit = produit, visuel = visuel, devise = devise };
        }

        // En Baps, un lot de jetons.
        public bool jetonEnBaps;
        public static UI2ShopOffer DeJeton(UI2Boutique.ProduitDeJeton produit, Sprite visuel, Sprite devise, bool enPieces)
        {
            var offre = DeJeton(produit, visuel, devise);
            // Baps pricing applies only when requested and allowed by the product; otherwise the
            // lot stays in credits.
            offre.jetonEnBaps = enPieces && produit.achetableEnBaps;
            return offre;
        }
        public static UI2ShopOffer DuPasse(UI2Progression.ResumePasse passe, Sprite visuel, Sprite devise)
        {
            return new UI2ShopOffer { genre = Genre.Passe, passe = passe, visuel = visuel, devise = devise };
        }

        public string Clef
        {
            // Article key, token tier or season id; Relire matches tokens and passes on these same
            // values.
            get { return genre == Genre.Article ? article.clef : genre == Genre.Jeton ? produit.tier : passe.saisonId; }
        }
        public int Prix
        {
            // A token uses prixBaps only when jetonEnBaps is set, else prixCredits; a pass uses
            // its premium price.
            get { return genre == Genre.Article ? article.prix : genre == Genre.Jeton ? (jetonEnBaps ? produit.prixBaps : produit.prixCredits) : passe.prixPassePremium; }
        }
        public UI2Boutique.Monnaie Monnaie
        {
            // Articles carry their own currency, a Baps token pays in Or, and credit tokens and
            // passes pay in CristalViolet.
            get { return genre == Genre.Article ? article.monnaie : genre == Genre.Jeton && jetonEnBaps ? UI2Boutique.Monnaie.Or : UI2Boutique.Monnaie.CristalViolet; }
        }
        /// <summary>
        /// Non-articles report 0, which makes Surtitre skip the rarity label.
        /// </summary>
        public int Rarete { get { return genre == Genre.Article ? article.rarete : 0; } }
        public bool EstPortable { get { return genre == Genre.Article && (article.support == UI2Boutique.SupportDArticle.Cosmetique3D || article.support == UI2Boutique.SupportDArticle.Creature3D); } }
        public bool Possede
        {
            get
            {
                // Tokens always report false.
                return genre == Genre.Article ? UI2Boutique.EstPossede(article)
                    : genre == Genre.Passe && passe.passePremiumPossede;
            }
        }
        public bool Porte
        {
            get
            {
                // A set counts as worn only when every piece is equipped; an unresolved or empty
                // set is not worn.
                if (!EstSet) return genre == Genre.Article && UI2Boutique.EstEquipe(article);
                UI2Boutique.SetDeLEtagere set = SetDuTheme;
                if (set == null || set.pieces.Count == 0) return false;
                foreach (UI2Boutique.Article piece in set.pieces)
                    if (!UI2Boutique.EstEquipe(piece)) return false;
                return true;
            }
        }
        public bool PeutEquiper
        {
            get
            {
                return genre == Genre.Article && (article.nature == UI2Boutique.NatureDArticle.Cosmetique ||
                    article.nature == UI2Boutique.NatureDArticle.Creature || EstRecompense);
            }
        }
        /// <summary>
        /// Order of choice: token name, pass title, reward name, else the article's localized term
        /// with its fallback.
        /// </summary>
        public string Nom { get { return genre == Genre.Jeton ? produit.nom : genre == Genre.Passe ? passe.titre : EstRecompense ? UI2OffresDeRecompenses.Nom(article, UI2Strings.CurrentLanguageCode()) : UI2Strings.Resolve(article.terme, UI2Strings.CurrentLanguageCode(), article.repli); } }
        public string Surtitre
        {
            get
            {
                // Rarity takes precedence, so a set article with rarity above 0 shows its rarity
                // label instead of the full-set one.
                if (Rarete > 0) return Mot(UI2Boutique.TermeDeRarete(Rarete), "");
                if (EstSet) return Mot("ui2_boutique_set_complet", "FULL SET");
                if (genre == Genre.Passe) return Mot("ui2_boutique_fiche_passe", "SEASON PASS");
                if (genre == Genre.Jeton || article.nature == UI2Boutique.NatureDArticle.LotDeJetons)
                    return Mot("ui2_boutique_jeton_creation", "CREATION TOKEN");
                return Mot("ui2_boutique_fiche_article", "ITEM");
            }
        }
        public string Description
        {
            get
            {
                if (genre == Genre.Passe) return Mot("ui2_boutique_description_passe", "Access to this season's premium track.");
                if (genre == Genre.Jeton) return Mot("ui2_boutique_description_jeton", "A token to create a creature from your wish.");
                if (EstSet)
                {
                    UI2Boutique.SetDeLEtagere set = SetDuTheme;
                    string theme = set != null ? set.titre : article.repli;
                    // Saving is the price of the missing pieces minus the set price: missing
                    // pieces at 1500 and a set at 1200 give "300 credits less"; zero, negative or
                    // no resolved set uses the plain text.
                    int delta = set != null ? UI2Boutique.PrixDesPiecesManquantes(set) - Prix : 0;
                    if (delta <= 0)
                        return UI2Strings.Format("ui2_boutique_description_set_simple", UI2Strings.CurrentLanguageCode(),
                            "Every piece of the {0} theme. Pieces you already own are not charged.", theme);
                    return UI2Strings.Format("ui2_boutique_description_set", UI2Strings.CurrentLanguageCode(),
                        "Every piece of the {0} theme, {1} credits less than piece by piece. Pieces you already own are not charged.", theme, Nombre(delta));
                }
                if (article.nature == UI2Boutique.NatureDArticle.LotDeJetons) return Mot("ui2_boutique_description_lot", "Creation tokens included in this pack.");
                if (article.nature == UI2Boutique.NatureDArticle.Creature) return Mot("ui2_boutique_description_creature", "A creature to join you in the arena.");
                if (EstRecompense)
                {
                    string recompense = UI2OffresDeRecompenses.Description(article, UI2Strings.CurrentLanguageCode());
                    // An empty reward description falls through to the generic cosmetic text.
                    if (!string.IsNullOrEmpty(recompense)) return recompense;
                }
                return Mot("ui2_boutique_description_cosmetique", "A cosmetic item for your creature.");
            }
        }
        public string Refus { get { return genre == Genre.Article ? UI2Boutique.JugerLAchat(article) : genre == Genre.Passe ? UI2Progression.JugerLAchatDuPasse() : UI2Capabilities.IsAvailable("shop") ? "backend_write_not_wired" : UI2Capabilities.ResolveReasonCode("shop"); } }
        /// <summary>
        /// Only credit prices report a shortfall, clamped at 0: price 500 with balance 320 gives
        /// 180, and Or prices give 0.
        /// </summary>
        public int ManqueEnCredits { get { return Monnaie == UI2Boutique.Monnaie.CristalViolet ? Math.Max(0, Prix - UI2Boutique.Solde(Monnaie)) : 0; } }
        /// <summary>
        /// Unlike ManqueEnCredits, this covers either currency and names the unit in lower case.
        /// </summary>
        public string Manque { get { return UI2Strings.Format("ui2_boutique_manque_exact", UI2Strings.CurrentLanguageCode(), "You need {0} more {1}.", Nombre(Math.Max(0, Prix - UI2Boutique.Solde(Monnaie))), Monnaie == UI2Boutique.Monnaie.CristalViolet ? Mot("ui2_recharge_cristaux", "CREDITS").ToLowerInvariant() : UI2Boutique.NomDesBaps(UI2Strings.CurrentLanguageCode()).ToLowerInvariant()); } }

        // Le message des deux incapacités (solde insuffisant, ou un élément déjà possédé)
        // nomme le manque et le solde courant, pour que le choix du joueur soit chiffré.
        public string SoldeEtManque
        {
            get
            {
                // The balance is read once, so the shown balance and the shortfall come from the
                // same value.
                int solde = UI2Boutique.Solde(Monnaie);
                string monnaie = Monnaie == UI2Boutique.Monnaie.CristalViolet
                    ? Mot("ui2_recharge_cristaux", "CREDITS").ToLowerInvariant()
                    : UI2Boutique.NomDesBaps(UI2Strings.CurrentLanguageCode()).ToLowerInvariant();
                return UI2Strings.Format("ui2_boutique_solde_et_manque", UI2Strings.CurrentLanguageCode(),
                    "Your balance: {0} {1} — you need {2} more.",
                    Nombre(solde), monnaie, Nombre(Math.Max(0, Prix - solde)));
            }
        }

        // L'index de cette offre dans la vitrine que la gemme montre — ni son aperçu ni son
        // achat n'ont le droit d'en désigner une autre.
        public static int RetrouverArticle(UI2Boutique.Article identite)
        {
            UI2Boutique.Article cherche;
            // The identity is first reduced to its base article. The first shelf entry equal on
            // origin, key and server id, compared ordinally, wins; -1 covers both a failed
            // reduction and no match.
            if (!UI2Boutique.ArticleDeBase(identite, out cherche)) return -1;
            IList<UI2Boutique.Article> vitrine = UI2Boutique.Vitrine;
            for (int i = 0; i < vitrine.Count; i++)
                if (vitrine[i].origine == cherche.origine && string.Equals(vitrine[i].clef, cherche.clef, StringComparison.Ordinal) &&
                    string.Equals(vitrine[i].identifiantServeur, cherche.identifiantServeur, StringComparison.Ordinal)) return i;
            return -1;
        }

        // D29 §2.1 — Re-lecture défensive contre le renouvellement swapping.
        // WHY : Empêcher la lecture d'une mauvaise offre si l'index de la vitrine a changé entre l'affichage et l'action.
        // HOW : Re-cherche par identité canonique avant toute validation d'achat.
        // DO NOT : Se fier à l'état local en mémoire lors d'un achat.
        public bool Relire()
        {
            // On every false return below, the offer's data is left as it was. A set re-resolves
            // its full-set article and recomputes both piece lists from the current set.
            if (EstSet)
            {
                UI2Boutique.SetDeLEtagere set; UI2Boutique.Article retenu;
                if (!UI2Boutique.TrySet(article.setDeLEtagere, out set) || !UI2Boutique.ArticleDuSetComplet(set, out retenu)) return false;
                article = retenu; piecesARecevoir = UI2Boutique.PiecesManquantes(set).ToArray(); piecesDuTheme = set.pieces.ToArray(); return true;
            }
            if (genre == Genre.Article)
            {
                int index = RetrouverArticle(article);
                if (index < 0) return false;
                UI2Boutique.Article version = UI2Boutique.Vitrine[index];
                // The shelf holds the base article, so an offer from the Baps reward shelf
                // rebuilds its Baps version from the fresh entry and fails if none exists now.
                if (article.origine == UI2Boutique.OrigineDArticle.VitrineDesRecompensesEnBaps)
                {
                    UI2Boutique.Article enBaps;
                    if (!UI2Boutique.EnBaps(version, out enBaps)) return false;
                    version = enBaps;
                }
                article = version;
                return true;
            }
            if (genre == Genre.Jeton)
            {
                // A token is matched on its tier; a Baps offer fails if the current product can no
                // longer be bought in Baps.
                foreach (UI2Boutique.ProduitDeJeton courant in UI2Boutique.ProduitsDeJeton)
                    if (string.Equals(courant.tier, produit.tier, StringComparison.Ordinal))
                    {
                        if (jetonEnBaps && !courant.achetableEnBaps) return false;
                        produit = courant;
                        return true;
                    }
                return false;
            }
            UI2Progression.ResumePasse relecture;
            // A pass needs a provider, a successful read and the same season id.
            if (UI2Progression.Fournisseur == null || !UI2Progression.Fournisseur.TryLirePasse(out relecture)
                || !string.Equals(relecture.saisonId, passe.saisonId, StringComparison.Ordinal)) return false;
            passe = relecture;
            return true;
        }
        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the piece arrays and sprite references.
        /// </summary>
        public UI2ShopOffer Copier() { return (UI2ShopOffer)MemberwiseClone(); }
        // D29 §3.3 — Confrontation des pièces reçues.
        public bool PoserLesPiecesLivrees(string[] identites)
        {
            // Only a set offer with a non-empty list applies.
            if (!EstSet || identites == null || identites.Length == 0) return false;
            var livrees = new List<UI2Boutique.Article>();
            foreach (UI2Boutique.Article piece in piecesDuTheme)
                if (Array.IndexOf(identites, piece.reference) >= 0) livrees.Add(piece);
            // Theme pieces are kept when their reference is listed, and the kept count must equal
            // the number of identities, otherwise nothing changes. Example: ["a","b"] against
            // pieces a, b, c is accepted, while ["a","a"] keeps one piece for two ids and fails.
            if (livrees.Count != identites.Length) return false;
            piecesARecevoir = livrees.ToArray();
            return true;
        }
        public static string Nombre(int valeur)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // Any language other than "fr" formats with en-US; "N0" drops decimals and groups
            // thousands, so 12345 gives "12,345" in en-US.
            return valeur.ToString("N0", CultureInfo.GetCultureInfo(langue == "fr" ? "fr-FR" : "en-US"));
        }
        /// <summary>
        /// Shorthand used by the labels above: the term in the current language, with its fallback
        /// text.
        /// </summary>
        public static string Mot(string terme, string repli) { return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli); }
    }
}
