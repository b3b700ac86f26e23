namespace SOLVEDEX.MiseAJour
{
    /// <summary>Les clés publiques embarquées dans le jeu.</summary>
    public static class SolvedexCleDeCoquille
    {
        /// <summary>
        /// La clé de production. Ses octets ne sont pas dans ces sources : la clé embarquée est
        /// vide, donc inutilisable, et la mise à jour de la coquille n'est jamais proposée.
        /// </summary>
        public static readonly SolvedexClePubliqueDeCoquille Production = new SolvedexClePubliqueDeCoquille(null);
    }
}
