namespace SOLVEDEX.Net.Bootstrap
{
    public enum ProcessBootstrapState
    {
        Quarantined = 0,
        Active = 1,
    }
}
