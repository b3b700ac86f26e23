namespace SOLVEDEX.Net.Contracts
{
    public enum TransportKind
    {
        Udp = 0,
        WebSocket = 1,
        Relay = 2,
    }
}
