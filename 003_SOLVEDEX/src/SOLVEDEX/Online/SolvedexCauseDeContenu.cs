namespace SOLVEDEX.Online
{
    /// <summary>
    /// Cause d'un échec de la mise à jour de contenu côté service : la frontière du service, le
    /// contenu distant, ou la lecture de sa réponse.
    /// </summary>
    public enum SolvedexCauseDeContenu
    {
        Frontiere,
        Remote,
        Parse,
    }
}
