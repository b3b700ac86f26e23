namespace SOLVEDEX.Online
{
    /// <summary>
    /// La décision de la porte de mise à jour : le verdict et sa cause, si elle bloque le jeu en
    /// ligne, la version proposée, et les liens servis (téléchargement, confidentialité).
    /// </summary>
    public struct SolvedexDecisionDeMiseAJour
    {
        public const string CanalSite = "site";
        public const string CanalAucun = "aucun";

        public SolvedexVerdictDeMiseAJour Verdict;
        public SolvedexCauseDeMiseAJour Cause;
        /// <summary>La file est refusée et le suivi coupé tant que la décision tient.</summary>
        public bool Bloque;
        /// <summary>La partie visée est injouable, sans blocage.</summary>
        public bool PartieInjouable;
        /// <summary>La coquille proposée ; vide quand la politique n'en nomme pas.</summary>
        public string VersionProposee;
        /// <summary>Le lien de téléchargement servi par la politique.</summary>
        public string Lien;
        public string LienDeConfidentialite;

        /// <summary>Par où passe la mise à jour hors du jeu : le site quand un lien est servi.</summary>
        public string Canal => string.IsNullOrEmpty(Lien) ? CanalAucun : CanalSite;
    }
}
