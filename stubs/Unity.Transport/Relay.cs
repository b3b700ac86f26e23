// Stand-in for Unity Transport: the Relay namespace, imported by the game but never used; no relay service is reached.
namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
    }
}
