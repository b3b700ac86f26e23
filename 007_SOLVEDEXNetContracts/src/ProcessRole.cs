namespace SOLVEDEX.Net.Contracts
{
    public enum ProcessRole
    {
        Local = 0,
        Server = 1,
        Client = 2,
        NetLab = 3,
        Butler = 4,
    }
}
