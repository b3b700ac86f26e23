using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// What the process does, decided once at start from its command line. A local process stays
    /// in the quarantine: legacy gameplay, no transport of its own. A server, client or net lab
    /// process is active: its transport may start, legacy gameplay may not. A refused command line
    /// has no Config and asks for the exit.
    /// </summary>
    public sealed class ProcessBootstrapDecision
    {
        public ProcessRoleConfig Config { get; }

        public ProcessBootstrapState State { get; }

        public ProcessBootstrapFacade Facade { get; }

        public bool TransportStartAllowed { get; }

        public bool LegacyGameplayAllowed { get; }

        public bool ExitRequested { get; }

        private ProcessBootstrapDecision(
            ProcessRoleConfig config,
            ProcessBootstrapState state,
            ProcessBootstrapFacade facade,
            bool transportStartAllowed,
            bool legacyGameplayAllowed,
            bool exitRequested)
        {
            Config = config;
            State = state;
            Facade = facade;
            TransportStartAllowed = transportStartAllowed;
            LegacyGameplayAllowed = legacyGameplayAllowed;
            ExitRequested = exitRequested;
        }

        internal static ProcessBootstrapDecision From(ProcessRoleParseResult result)
        {
            if (!result.IsSuccess)
            {
                return new ProcessBootstrapDecision(null, ProcessBootstrapState.Quarantined, ProcessBootstrapFacade.Local, false, false, true);
            }

            ProcessRoleConfig config = result.Config;
            switch (config.Role)
            {
                case ProcessRole.Server:
                    return new ProcessBootstrapDecision(config, ProcessBootstrapState.Active, ProcessBootstrapFacade.Server, true, false, false);
                case ProcessRole.Client:
                    return new ProcessBootstrapDecision(config, ProcessBootstrapState.Active, ProcessBootstrapFacade.Client, true, false, false);
                case ProcessRole.NetLab:
                    return new ProcessBootstrapDecision(config, ProcessBootstrapState.Active, ProcessBootstrapFacade.NetLab, true, false, false);
                default:
                    return new ProcessBootstrapDecision(config, ProcessBootstrapState.Quarantined, ProcessBootstrapFacade.Local, false, true, false);
            }
        }
    }
}
