/*
 * Builds a receipt of a successful purchase and turns it into moments for a reward ceremony.
 * DuVerdict returns null unless there is an authorization, an offer and a successful verdict; the
 * offer is copied, and null strings and lists from the verdict become empty. Moments yields
 * nothing for a replayed purchase or a non-article offer. A set gives one moment per non-empty
 * delivered content, and a single article gives one only for cosmetic, studio piece or reward
 * natures. The first moment then carries the spending from the authorization's summary.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>Ce qu'un achat vient de donner, dit au récépissé par le destinataire.</summary>
    public sealed class UI2RecuDAchat
    {
        public readonly UI2ShopOffer offre;
        public readonly string identifiant;
        public readonly bool rejoue;
        public readonly string[] contenusLivres;
        public readonly string creature;
        public readonly UI2GardeDAchat.Recapitulatif recapitulatif;

        private UI2RecuDAchat(
            UI2ShopOffer offre, UI2Boutique.VerdictDAchat verdict, string creature,
            UI2GardeDAchat.Recapitulatif recapitulatif)
        {
            this.offre = offre;
            identifiant = verdict.identifiant ?? string.Empty;
            rejoue = verdict.rejoue;
            contenusLivres = verdict.contenusLivres ?? new string[0];
            this.creature = creature ?? string.Empty;
            this.recapitulatif = recapitulatif;
        }

        public static UI2RecuDAchat DuVerdict(
            UI2GardeDAchat.Autorisation autorisation, UI2ShopOffer offre,
            UI2Boutique.VerdictDAchat verdict, string creature)
        {
            if (autorisation == null || offre == null || !verdict.reussi)
            {
                return null;
            }
            // The offer is copied, so later changes to the caller's offer do not alter the
            // receipt.
            return new UI2RecuDAchat(offre.Copier(), verdict, creature, autorisation.recapitulatif);
        }

        /// <summary>Ce qui en sort pour une cérémonie d'obtention. Rien pour un achat rejoué: il ne donne rien.</summary>
        public List<UI2Moment> Moments()
        {
            List<UI2Moment> moments = new List<UI2Moment>();
            if (rejoue || offre == null || offre.genre != UI2ShopOffer.Genre.Article)
            {
                return moments;
            }
            if (offre.EstSet)
            {
                // Les contenus nommes viennent de ce qui a ete livre ; un vide est ignore.
                for (int i = 0; i < contenusLivres.Length; i++)
                {
                    if (!string.IsNullOrEmpty(contenusLivres[i]))
                    {
                        // Delivered set contents have no catalogue entry here, so they pass a
                        // default article and are marked unknown.
                        moments.Add(MomentDe(contenusLivres[i], default(UI2Boutique.Article), false));
                    }
                }
                return AvecLaDepense(moments);
            }
            UI2Boutique.Article article = offre.article;
            UI2Boutique.NatureDArticle nature = article.nature;
            if (nature == UI2Boutique.NatureDArticle.Cosmetique
                || nature == UI2Boutique.NatureDArticle.PieceDeStudio
                || nature == UI2Boutique.NatureDArticle.Recompense)
            {
                moments.Add(MomentDe(article.reference, article, true));
            }
            return AvecLaDepense(moments);
        }

        // Le premier moment porte ce que l'achat a coûté.
        private List<UI2Moment> AvecLaDepense(List<UI2Moment> moments)
        {
            // No spending is attached when there are no moments or the price is zero or less.
            if (moments.Count == 0 || recapitulatif.prix <= 0)
            {
                return moments;
            }
            UI2Moment premier = moments[0];
            premier.depense = true;
            premier.depenseMonnaie = recapitulatif.monnaie;
            premier.depensePrix = recapitulatif.prix;
            premier.depenseAvant = recapitulatif.soldeAvant;
            // The balance after is floored at zero, so -3 is shown as 0.
            premier.depenseApres = Math.Max(0, recapitulatif.soldeApres);
            moments[0] = premier;
            return moments;
        }

        /// <summary>
        /// Studio pieces are built directly, with rarity -1 when the catalogue gives none. Other
        /// items go through the reward screen's builder, which takes the catalogue rarity if it has
        /// none of its own. Every moment is tagged as coming from the shop, with the creature.
        /// </summary>
        private UI2Moment MomentDe(string id, UI2Boutique.Article a, bool connu)
        {
            UI2Moment m;
            if (connu && a.nature == UI2Boutique.NatureDArticle.PieceDeStudio)
            {
                m = new UI2Moment
                {
                    genre = UI2GenreDeMoment.ObjetPorte,
                    objet = id,
                    kind = string.Empty,
                    cle = id,
                    rarete = a.rarete > 0 ? a.rarete : -1
                };
            }
            else
            {
                m = UI2MomentDeRecompenseScreen.MomentDeLObjet(id);
                // Un article connu garde la rareté du catalogue si le moment n'en a pas.
                if (connu && m.rarete < 0 && a.rarete > 0)
                {
                    m.rarete = a.rarete;
                }
            }
            m.source = UI2SourceDuMoment.Boutique;
            m.creature = creature;
            return m;
        }
    }
}
