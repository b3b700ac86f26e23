using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;

/// <summary>Facade de lecture seule du verdict bootstrap.
///
/// Surface exposee aux sites de gameplay :
///   NetMode.IsServer       - ce process tourne en serveur headless authoritatif,
///   NetMode.IsClient       - ce process tourne en client connecte a distance,
///   NetMode.VerboseNetworkLogging - logs reseau diagnostics explicitement actives,
///   NetMode.PlayableOnline - ce process tourne en frontier jouable authoritative.
///
/// Les accesseurs sont des projections de la ProcessBootstrapDecision courante et de la
/// session du menu reseau.
/// </summary>
public static class NetMode
{
    public enum Mode { Invalid = -1, Local = 0, Server = 1, Client = 2, NetLab = 3 }

    public static Mode Current
    {
        get
        {
            // An active network-menu client takes precedence over the bootstrap decision.
            if (NetworkMenuSessionRuntime.ClientActive)
                return Mode.Client;

            return ProjectDecision(NetBootstrap.Decision);
        }
    }

    /// <summary>True si le process tourne en serveur headless authoritatif.</summary>
    public static bool IsServer => Current == Mode.Server;

    /// <summary>True si le process tourne en client connecte a un serveur distant.</summary>
    public static bool IsClient => Current == Mode.Client;

    /// <summary>True seulement si une decision verbeuse prealable est active.</summary>
    public static bool VerboseNetworkLogging => SOLVEDEX.Net.Contracts.NetVerboseLogging.Enabled;

    /// <summary>True for a playable-online network menu session, or for an active
    /// bootstrap whose configuration enables playable online.</summary>
    public static bool PlayableOnline
    {
        get
        {
            // The menu session counts even when the bootstrap is quarantined.
            if (NetworkMenuSessionRuntime.PlayableOnline) return true;
            var current = NetBootstrap.Decision;
            return current?.Config != null
                && current.State == ProcessBootstrapState.Active
                && current.Config.PlayableOnline;
        }
    }

    /// <summary>True si le menu reseau est active sous quarantaine locale.</summary>
    public static bool NetworkMenuEnabled
    {
        get
        {
            var current = NetBootstrap.Decision;
            return current?.Config != null
                && current.State == ProcessBootstrapState.Quarantined
                && current.LegacyGameplayAllowed && current.Config.NetworkMenu;
        }
    }

    /// <summary>
    /// Dev-only combat infrastructure explicitly opted into through the bootstrap
    /// configuration.
    ///
    /// Invariants:
    ///   - true only in the local quarantine with legacy gameplay allowed: a running
    ///     listener or client process keeps it false even with the flag set,
    ///   - dev-only assets or states must gate on this flag (never
    ///     `NetRuntime.IsServer`) so an online process can never spawn them.
    /// </summary>
    public static bool DevCombat =>
        NetBootstrap.Decision is { State: ProcessBootstrapState.Quarantined, LegacyGameplayAllowed: true } current
        && current.Config != null
        && current.Config.DevCombat;

    private static Mode ProjectDecision(ProcessBootstrapDecision current)
    {
        if (current == null || current.Config == null)
            return Mode.Invalid;

        // Local is the only mode reachable from the Quarantined state, and only when both facade
        // and role are Local.
        if (current.State == ProcessBootstrapState.Quarantined
            && current.Facade == ProcessBootstrapFacade.Local
            && current.Config.Role == ProcessRole.Local)
        {
            return Mode.Local;
        }

        // Apart from that, role and facade must agree. A mismatched pair yields Invalid, never the
        // role.
        if (current.State != ProcessBootstrapState.Active)
            return Mode.Invalid;

        switch (current.Config.Role)
        {
            case ProcessRole.Server:
                if (current.Facade != ProcessBootstrapFacade.Server) return Mode.Invalid;
                return Mode.Server;
            case ProcessRole.Client:
                if (current.Facade != ProcessBootstrapFacade.Client) return Mode.Invalid;
                return Mode.Client;
            case ProcessRole.NetLab:
                if (current.Facade != ProcessBootstrapFacade.NetLab) return Mode.Invalid;
                return Mode.NetLab;
            default:
                return Mode.Invalid;
        }
    }

}
