namespace SOLVEDEX.Net.Bootstrap
{
    public enum ProcessBootstrapFacade
    {
        Local = 0,
        Server = 1,
        Client = 2,
        NetLab = 3,
    }
}
