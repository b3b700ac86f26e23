using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La garde d'achat, pure : elle juge un récapitulatif et délivre une autorisation.
    /// L'autorisation est un jeton : elle ne vaut que devant l'article que l'écran montrait quand elle a été prise.
    /// </summary>
    public static class UI2GardeDAchat
    {
        /// <summary>L'article n'a pas de prix : refus net.</summary>
        public const string RaisonSansPrix = "achat_sans_prix";
        /// <summary>Achat en crédits sans taux valide ni montant en centimes.</summary>
        public const string RaisonSansEuros = "achat_credits_sans_euros";
        /// <summary>
        /// This must stay equal to the literal that UI2FicheDOffre strips from offer refusals.
        /// </summary>
        public const string RaisonPasAssez = "insufficient_funds";
        /// <summary>Le solde n'a pas été lu. Rien n'est supposé à sa place.</summary>
        public const string RaisonSoldeNonLu = "achat_solde_non_lu";
        public const string RaisonSoldeChange = "achat_solde_change";
        public const string RaisonSansAutorisation = "achat_sans_autorisation";

        /// <summary>Ce que l'écran montre d'un achat.</summary>
        public struct Recapitulatif
        {
            public string clef;
            public UI2Boutique.Monnaie monnaie;
            public int prix;
            /// <summary>Le solde connu de cette même monnaie.</summary>
            public int soldeAvant;
            /// <summary>
            /// This is soldeAvant minus prix. Example: 1000 - 300 = 700. A negative value means the
            /// balance is too low.
            /// </summary>
            public int soldeApres;
            public UI2TauxDAffichage taux;
            /// <summary>Le prix et le reste en centimes ; -1 quand ils ne se sont pas calculés, ce qui vaut
            /// refus pour un achat en crédits.</summary>
            public long centimesDuPrix;
            public long centimesDuReste;
            /// <summary>Le solde n'a pas été lu : cela vaut refus.</summary>
            public bool soldeNonLu;
            /// <summary>La nature de l'objet, pour qu'une offre de boutique ne devienne pas un article du passe
            /// entre montrer et autoriser.</summary>
            public UI2ShopOffer.Genre genre;
            public UI2Boutique.OrigineDArticle origine;
            /// <summary>Vrai quand le récapitulatif connaît la nature de l'objet.</summary>
            public bool natureConnue;

            public bool EnCredits => monnaie == UI2Boutique.Monnaie.CristalViolet;
        }

        public static Recapitulatif De(string clef, UI2Boutique.Monnaie monnaie, int prix, int soldeAvant,
            UI2TauxDAffichage taux)
        {
            // Both cent amounts start at -1. They are only computed for a credit purchase with a
            // valid rate and a positive price, so any other credit case fails Juger.
            Recapitulatif r = new Recapitulatif
            {
                clef = clef ?? string.Empty,
                monnaie = monnaie,
                prix = prix,
                soldeAvant = soldeAvant,
                soldeApres = soldeAvant - prix,
                taux = taux,
                centimesDuPrix = -1,
                centimesDuReste = -1,
            };
            if (r.EnCredits && taux.Valide && prix > 0)
            {
                r.centimesDuPrix = taux.CentimesDe(prix);
                // A negative remainder gives no cent amount, and that case is refused earlier as
                // insufficient funds.
                r.centimesDuReste = r.soldeApres >= 0 ? taux.CentimesDe(r.soldeApres) : -1;
            }
            return r;
        }

        public static Recapitulatif De(UI2ShopOffer offre)
        {
            if (offre == null)
                return De(string.Empty, UI2Boutique.Monnaie.Or, 0, 0, default);
            Recapitulatif r = De(
                offre.genre, offre.genre == UI2ShopOffer.Genre.Article
                    ? offre.article.origine : UI2Boutique.OrigineDArticle.Locale,
                offre.Clef, offre.Monnaie, offre.Prix, UI2Boutique.Solde(offre.Monnaie),
                UI2TauxDAffichage.Courant);
            // The wallet balance is read here. If it is not displayable, the recap is marked
            // unread and Juger refuses it; no value is assumed instead.
            r.soldeNonLu = !UI2EtatVisible.DonneeAffichable("wallet");
            return r;
        }

        public static Recapitulatif De(UI2ShopOffer.Genre genre, UI2Boutique.OrigineDArticle origine,
            string clef, UI2Boutique.Monnaie monnaie, int prix, int soldeAvant, UI2TauxDAffichage taux)
        {
            Recapitulatif r = De(clef, monnaie, prix, soldeAvant, taux);
            r.genre = genre;
            // Outside the shop the origin is forced to Locale, so two recaps of the same offer
            // compare equal whatever article data is attached.
            r.origine = genre == UI2ShopOffer.Genre.Article ? origine : UI2Boutique.OrigineDArticle.Locale;
            r.natureConnue = true;
            return r;
        }

        /// <summary>
        /// La raison qui interdit le geste, <c>null</c> s'il reste possible.
        /// </summary>
        public static string Juger(Recapitulatif r)
        {
            // The order sets which reason is shown. A missing price wins first. An unread balance
            // comes before insufficient funds, because a difference built on an unread balance
            // means nothing.
            if (r.prix <= 0)
                return RaisonSansPrix;
            if (r.soldeNonLu)
                return RaisonSoldeNonLu;
            if (r.soldeApres < 0)
                return RaisonPasAssez;
            if (r.EnCredits && (!r.taux.Valide || r.centimesDuPrix < 0 || r.centimesDuReste < 0))
                return RaisonSansEuros;
            return null;
        }

        /// <summary>
        /// Atteste le geste : refus si ce que l'écran montrait diffère de l'article, de la monnaie, du prix
        /// ou du solde relus maintenant.
        /// </summary>
        public static Autorisation Autoriser(Recapitulatif montre, Recapitulatif courant, double maintenant,
            string geste, out string raison)
        {
            // The current state is judged first, so a refusal reflects the balance and price read
            // now, not what the screen showed earlier.
            raison = Juger(courant);
            if (raison != null)
                return null;
            // La clef se compare sans respecter la casse.
            if (!string.Equals(montre.clef, courant.clef, StringComparison.OrdinalIgnoreCase) ||
                montre.monnaie != courant.monnaie || montre.natureConnue != courant.natureConnue ||
                montre.genre != courant.genre || montre.origine != courant.origine)
            {
                raison = "boutique_article_expire";
                return null;
            }
            if (montre.prix != courant.prix)
            {
                raison = "boutique_prix_change";
                return null;
            }
            // Even a balance that is still enough gets refused when it moved, so the player
            // confirms what they saw.
            if (montre.soldeAvant != courant.soldeAvant || montre.soldeNonLu != courant.soldeNonLu)
            {
                raison = RaisonSoldeChange;
                return null;
            }
            // The shown recap is judged again, because its rate and cent amounts may differ from
            // the current ones even when price and balance match.
            raison = Juger(montre);
            if (raison != null)
                return null;
            return new Autorisation(montre, maintenant, geste, JetonInterne);
        }

        /// <summary>
        /// Jeton is private, so only this class can pass the proof that the Autorisation
        /// constructor requires.
        /// </summary>
        private static readonly Jeton JetonInterne = new Jeton();

        /// <summary>Le cran du moteur, sur l'article exact que le jeton proposait.</summary>
        public static string RefusPour(Autorisation autorisation, UI2Boutique.Article article)
        {
            if (autorisation == null || string.IsNullOrWhiteSpace(autorisation.geste))
                return RaisonSansAutorisation;
            // Articles made from a token are matched by their server id and must come from a Passe
            // recap. Other articles are matched by key and must also keep the same origin.
            bool depuisJeton = article.origine == UI2Boutique.OrigineDArticle.ProduitDeJeton;
            string identifiant = depuisJeton ? article.identifiantServeur : article.clef;
            UI2GardeDAchat.Recapitulatif r = autorisation.recapitulatif;
            // An empty identifier always refuses, so a blank key can never match.
            if (string.IsNullOrEmpty(identifiant) ||
                !string.Equals(r.clef, identifiant, StringComparison.OrdinalIgnoreCase) ||
                r.monnaie != article.monnaie || r.prix != article.prix)
            {
                return "boutique_article_expire";
            }
            if (!r.natureConnue ||
                r.genre != (depuisJeton ? UI2ShopOffer.Genre.Passe : UI2ShopOffer.Genre.Article) ||
                !depuisJeton && r.origine != article.origine)
            {
                return "boutique_article_expire";
            }
            return null;
        }

        /// <summary>
        /// L'appui « débloquer des niveaux » du passe de combat : l'autorisation doit redire la saison servie,
        /// le cristal et le prix du passe premium.
        /// </summary>
        public static string RefusPourLePasse(Autorisation autorisation)
        {
            if (autorisation == null || string.IsNullOrWhiteSpace(autorisation.geste))
                return RaisonSansAutorisation;
            UI2GardeDAchat.Recapitulatif r = autorisation.recapitulatif;
            // A missing served season turns into empty text, and the length check below then
            // refuses. Both sides are trimmed and compared without case.
            string saison = UI2Progression.SaisonServieId ?? string.Empty;
            string clef = (r.clef ?? string.Empty).Trim();
            // La clef doit redire la saison servie.
            if (!r.natureConnue || r.genre != UI2ShopOffer.Genre.Passe || saison.Length == 0 ||
                !string.Equals(clef, saison.Trim(), StringComparison.OrdinalIgnoreCase) ||
                r.monnaie != UI2Boutique.Monnaie.CristalViolet || r.prix <= 0 ||
                r.prix != UI2Progression.PrixDuPassePremium)
            {
                return "boutique_article_expire";
            }
            return null;
        }

        /// <summary>La clef de texte d'une raison, <c>null</c> si elle n'en a pas.</summary>
        public static string TermeDeRaison(string raison)
        {
            // Reasons not listed here, like boutique_article_expire, return null. The caller must
            // then supply its own text.
            switch (raison)
            {
                case RaisonSansAutorisation:
                    return "ui2_achat_refus_sans_autorisation";
                case RaisonSansEuros:
                    return "ui2_achat_refus_sans_euros";
                case RaisonSansPrix:
                    return "ui2_achat_refus_sans_prix";
                case RaisonPasAssez:
                    return "ui2_reason_insufficient_funds";
                case RaisonSoldeNonLu:
                    return "ui2_achat_refus_solde_non_lu";
                case RaisonSoldeChange:
                    return "ui2_achat_solde_change";
            }
            return null;
        }

        /// <summary>Le geste porté par l'écran, daté.</summary>
        public sealed class Autorisation
        {
            public readonly Recapitulatif recapitulatif;
            public readonly double le;
            public readonly string geste;

            internal Autorisation(Recapitulatif recapitulatif, double le, string geste, object preuve)
            {
                // Any other proof throws. This keeps Autorisation from being built outside
                // Autoriser, even from inside the same assembly.
                if (!(preuve is Jeton))
                    throw new InvalidOperationException(
                        "UI2GardeDAchat : une autorisation d'achat ne se fabrique que par la garde (D7).");
                this.recapitulatif = recapitulatif;
                this.le = le;
                // A null gesture is stored as empty text, and RefusPour then treats it as no
                // authorisation.
                this.geste = geste ?? string.Empty;
            }
        }

        private sealed class Jeton { }
    }
}
