namespace SOLVEDEX.Online
{
    // Issue d'une lecture du fichier de configuration online.
    public enum SolvedexOnlineConfigReadStatus
    {
        Absent,
        Present,
        Failed
    }
}
