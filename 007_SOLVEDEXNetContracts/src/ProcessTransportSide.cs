namespace SOLVEDEX.Net.Contracts
{
    public enum ProcessTransportSide
    {
        None = 0,
        Server = 1,
        Client = 2,
    }
}
