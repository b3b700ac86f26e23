namespace SOLVEDEX.Online
{
    /// <summary>Politique de coquille servie par le serveur.</summary>
    /// <remarks>
    /// Une politique non reçue ne porte ni protocole (-1) ni lien : elle ne décide de rien.
    /// </remarks>
    public sealed class SolvedexPolitiqueDeCoquille
    {
        private SolvedexPolitiqueDeCoquille(
            bool recue,
            int protocoleActif,
            string lienDeTelechargement,
            string coquilleLaPlusRecente,
            string coquilleMinimale,
            string lienDeConfidentialite)
        {
            Recue = recue;
            ProtocoleActif = protocoleActif;
            LienDeTelechargement = lienDeTelechargement;
            CoquilleLaPlusRecente = coquilleLaPlusRecente;
            CoquilleMinimale = coquilleMinimale;
            LienDeConfidentialite = lienDeConfidentialite;
        }

        public bool Recue { get; }

        /// <summary>-1 quand le champ manque ou n'est pas un entier.</summary>
        public int ProtocoleActif { get; }

        public string LienDeTelechargement { get; }
        public string CoquilleLaPlusRecente { get; }
        public string CoquilleMinimale { get; }
        public string LienDeConfidentialite { get; }

        public static SolvedexPolitiqueDeCoquille NonRecue()
        {
            return new SolvedexPolitiqueDeCoquille(false, -1, null, null, null, null);
        }

        public static SolvedexPolitiqueDeCoquille Servie(
            int protocoleActif,
            string lienDeTelechargement,
            string coquilleLaPlusRecente,
            string coquilleMinimale,
            string lienDeConfidentialite)
        {
            return new SolvedexPolitiqueDeCoquille(
                true,
                protocoleActif,
                lienDeTelechargement,
                coquilleLaPlusRecente,
                coquilleMinimale,
                lienDeConfidentialite);
        }
    }
}
