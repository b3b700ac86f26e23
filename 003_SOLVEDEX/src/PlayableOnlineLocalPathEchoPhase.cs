/// <summary>
/// Where the local path echo stands: the authoritative pose is shown, or the echo presents its
/// own path from the last acknowledged state plus the commands sent since.
/// </summary>
public enum PlayableOnlineLocalPathEchoPhase : byte
{
    Authority,
    Echo
}
