namespace SOLVEDEX.UI2
{
    /// D'où vient le moment.
    public enum UI2SourceDuMoment : byte
    {
        Partie,  // la récompense d'une partie
        Niveau,  // un jalon versé — ses baps se montrent avec son premier objet
        Boutique, // un achat de la boutique
        Reprise, // le bonus de reprise
        Passe    // une récompense du passe de saison
    }

    /// Un moment à montrer.
    public struct UI2Moment
    {
        public UI2GenreDeMoment genre;
        public UI2SourceDuMoment source;
        public string objet;
        public string kind;
        public string cle;
        public int rarete;
        public int niveau;
        public int palier;
        public int jour;
        public bool premium;
        public int baps;
        public string succes;
        public int succesPalier;
        public UI2TexteServi succesTitres;
        public UI2TexteServi succesLibelles;
        public int succesBaps;
        public string creature;
        public bool depense;
        public UI2Boutique.Monnaie depenseMonnaie;
        public int depensePrix;
        public int depenseAvant;
        public int depenseApres;

        /// <summary>
        /// The key covers kind, source, object, achievement, tier and day; level, baps and rarity
        /// are left out of it.
        /// </summary>
        public string Cle =>
            ((int)genre).ToString() + "|" + ((int)source).ToString() + "|" + (objet ?? string.Empty) + "|"
            + (succes ?? string.Empty) + "|" + succesPalier.ToString() + "|" + jour.ToString();

        /// Le rang dans la file : la partie d'abord, puis le reste, les succès à la fin.
        public int Ordre
        {
            get
            {
                // An achievement ranks last whatever its source, even when that source is a game.
                if (genre == UI2GenreDeMoment.Succes) return 2;
                if (source != UI2SourceDuMoment.Partie) return 1;
                return 0;
            }
        }
    }
}
