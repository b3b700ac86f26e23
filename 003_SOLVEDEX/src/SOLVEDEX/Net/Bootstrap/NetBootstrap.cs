using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// Decides the process role once at start, from the command line, before any reader of
    /// <see cref="Decision"/>. Decision stays null until then. A refused command line is logged
    /// by its error code only and quits the player.
    /// </summary>
    public static class NetBootstrap
    {
        /// <summary>Exit code of a refused command line: EX_USAGE from sysexits.h.</summary>
        public const int UsageExitCode = 64;

        public static ProcessBootstrapDecision Decision { get; private set; }

        /// <summary>
        /// Runs after the data root (SubsystemRegistration), before the splash screen and every
        /// scene hook. In the editor a refusal is only logged.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void DecideAtStartup()
        {
            ProcessRoleParseResult result;
            bool verbose;
            Decision = Decide(SolvedexArgumentsDuProcessus.Lire(), out result, out verbose);
            NetVerboseLogging.Enabled = verbose;
            if (!result.IsSuccess)
            {
                Debug.LogError(result.ToSafeDiagnosticString());
                if (!Application.isEditor)
                {
                    Application.Quit(UsageExitCode);
                }

                return;
            }

            Debug.Log(result.ToSafeDiagnosticString());
            if (Decision.Config.Role == ProcessRole.Server)
            {
                HostedAttestationEnvironment.InitializeCurrentProcess();
                MatchmakingLobbyEnvironment.InitializeCurrentProcess();
            }
        }

        /// <summary>Pure: the decision for one command line, argv[0] first.</summary>
        internal static ProcessBootstrapDecision Decide(string[] commandLineArgs, out ProcessRoleParseResult result, out bool verbose)
        {
            result = NetProcessRoleConfigParser.Parse(commandLineArgs, out verbose);
            return ProcessBootstrapDecision.From(result);
        }
    }
}
