namespace SOLVEDEX.Online
{
    /// <summary>
    /// La famille d'un refus de contenu servi par le backend : aucune (le motif n'est pas un refus
    /// de contenu), la release visée refusée, une session rejouée au contrat de contenu, ou une
    /// flotte sans release.
    /// </summary>
    public enum SolvedexCauseDeContenuRefuse
    {
        Aucune,
        ReleaseVisee,
        RejoueAuContrat,
        FlotteSansRelease,
    }
}
