/*
 * Turns the process command line into either an immutable role configuration or a single error
 * code, and renders both outcomes as one diagnostic line. Parse first scans the arguments,
 * collecting raw strings for value options and booleans for flags through TakeValue and TakeFlag,
 * and stops at the first error. It then validates in a fixed order: role, environment, side,
 * transport, address, port, role restrictions, endpoint presence and listener rules. Every check
 * returns the first failure through ProcessRoleParseResult.Failed. Success builds
 * ProcessEndpointConfig and ProcessRoleConfig, whose constructors are internal. The diagnostic
 * strings carry enum names, the normalised address and the port, never the raw argument text.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// Validated endpoint. Parse passes IPAddress.ToString() here, so Address holds the normal form
    /// of the address, not the spelling that was typed.
    /// </summary>
    public sealed class ProcessEndpointConfig
    {
        public string Address { get; }

        public ushort Port { get; }

        public bool IsIpv6 { get; }

        /// <summary>
        /// Bad values throw here instead of yielding an error code, because Parse has already
        /// refused a bad address or port 0 before it calls this.
        /// </summary>
        internal ProcessEndpointConfig(string address, ushort port, bool isIpv6)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            if (address.Length == 0)
            {
                throw new ArgumentException("An endpoint address cannot be empty.", nameof(address));
            }

            if (port == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            Address = address;
            Port = port;
            IsIpv6 = isIpv6;
        }
    }

    public sealed class ProcessRoleConfig
    {
        public ProcessRole Role { get; }

        public DeploymentEnvironment Environment { get; }

        public ProcessTransportSide TransportSide { get; }

        public ProcessEndpointConfig Endpoint { get; }

        public bool DevCombat { get; }

        public bool WalkingSkeleton { get; }

        /// <summary>
        /// Parse sets this to true exactly when the role is Local.
        /// </summary>
        public bool NetworkMenu { get; }

        public bool PlayableOnline { get; }

        public TransportKind TransportKind { get; }

        public bool WebSocketListen { get; }

        /// <summary>
        /// A combination of flag bits. AppendSource needs at least one bit set, and every
        /// successful Parse sets at least one.
        /// </summary>
        public ProcessRoleConfigSource Source { get; }

        internal ProcessRoleConfig(
            ProcessRole role,
            DeploymentEnvironment environment,
            ProcessTransportSide transportSide,
            ProcessEndpointConfig endpoint,
            bool devCombat,
            bool walkingSkeleton,
            bool networkMenu,
            bool playableOnline,
            TransportKind transportKind,
            bool webSocketListen,
            ProcessRoleConfigSource source)
        {
            Role = role;
            Environment = environment;
            TransportSide = transportSide;
            Endpoint = endpoint;
            DevCombat = devCombat;
            WalkingSkeleton = walkingSkeleton;
            NetworkMenu = networkMenu;
            PlayableOnline = playableOnline;
            TransportKind = transportKind;
            WebSocketListen = webSocketListen;
            Source = source;
        }

        public string ToSafeDiagnosticString()
        {
            // 192 is only an initial capacity; the builder grows if the line is longer.
            StringBuilder diagnostic = new StringBuilder(192);
            diagnostic.Append("PROCESS_ROLE_CONFIG status=SUCCESS role=")
                .Append(GetRoleName(Role))
                .Append(" environment=")
                .Append(GetEnvironmentName(Environment))
                .Append(" side=")
                .Append(GetTransportSideName(TransportSide))
                .Append(" endpoint=");

            if (Endpoint == null)
            {
                diagnostic.Append("none");
            }
            else
            {
                // IPv6 is bracketed so the port's colon cannot be read as part of the address,
                // e.g. [::1]:7777.
                if (Endpoint.IsIpv6)
                {
                    diagnostic.Append('[').Append(Endpoint.Address).Append(']');
                }
                else
                {
                    diagnostic.Append(Endpoint.Address);
                }

                // The invariant culture keeps the port digits the same whatever the machine's
                // culture.
                diagnostic.Append(':').Append(Endpoint.Port.ToString(CultureInfo.InvariantCulture));
            }

            // devCombat is always printed; the flags below are printed only when true, and
            // transport only when it is WebSocket.
            diagnostic.Append(" devCombat=").Append(DevCombat ? "true" : "false");
            if (WalkingSkeleton)
            {
                diagnostic.Append(" walkingSkeleton=true");
            }

            if (NetworkMenu)
            {
                diagnostic.Append(" networkMenu=true");
            }

            if (PlayableOnline)
            {
                diagnostic.Append(" playableOnline=true");
            }

            if (TransportKind == TransportKind.WebSocket)
            {
                diagnostic.Append(" transport=WebSocket");
            }

            if (WebSocketListen)
            {
                diagnostic.Append(" webSocketListen=true");
            }

            diagnostic.Append(" source=");
            AppendSource(diagnostic, Source);
            return diagnostic.ToString();
        }

        /// <summary>
        /// The printed names differ from the command-line words ("server" prints as
        /// DedicatedServer). An out-of-range enum value makes the diagnostic throw instead of
        /// printing a number.
        /// </summary>
        private static string GetRoleName(ProcessRole role)
        {
            switch (role)
            {
                case ProcessRole.Local: return "LocalAuthority";
                case ProcessRole.Server: return "DedicatedServer";
                case ProcessRole.Client: return "OnlineClient";
                case ProcessRole.NetLab: return "NetLab";
                default: throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown process role.");
            }
        }

        private static string GetEnvironmentName(DeploymentEnvironment environment)
        {
            switch (environment)
            {
                case DeploymentEnvironment.Local: return "Local";
                case DeploymentEnvironment.Development: return "Development";
                case DeploymentEnvironment.Staging: return "Staging";
                default: throw new ArgumentOutOfRangeException(nameof(environment), environment, "Unknown deployment environment.");
            }
        }

        private static string GetTransportSideName(ProcessTransportSide transportSide)
        {
            switch (transportSide)
            {
                case ProcessTransportSide.None: return "None";
                // The sides print as Listener and Connector, not as the server/client words used
                // on the command line.
                case ProcessTransportSide.Server: return "Listener";
                case ProcessTransportSide.Client: return "Connector";
                default: throw new ArgumentOutOfRangeException(nameof(transportSide), transportSide, "Unknown process transport side.");
            }
        }

        /// <summary>
        /// Joins the set bits with '|' in a fixed order, e.g. a default local process started with
        /// -devcombat gives "DefaultLocal|LegacyAlias".
        /// </summary>
        private static void AppendSource(StringBuilder diagnostic, ProcessRoleConfigSource source)
        {
            bool appended = false;
            if ((source & ProcessRoleConfigSource.DefaultLocal) != 0)
            {
                diagnostic.Append("DefaultLocal");
                appended = true;
            }

            if ((source & ProcessRoleConfigSource.Canonical) != 0)
            {
                if (appended)
                {
                    diagnostic.Append('|');
                }

                diagnostic.Append("Canonical");
                appended = true;
            }

            if ((source & ProcessRoleConfigSource.LegacyAlias) != 0)
            {
                if (appended)
                {
                    diagnostic.Append('|');
                }

                diagnostic.Append("LegacyAlias");
                appended = true;
            }

            if (!appended)
            {
                throw new InvalidOperationException("A successful process role config requires at least one source bit.");
            }
        }
    }

    /// <summary>
    /// Holds either a success with a non-null Config and NONE, or a failure with a null Config and
    /// a real code. The private constructor lets only the two factories below create one.
    /// </summary>
    public sealed class ProcessRoleParseResult
    {
        public bool IsSuccess { get; }

        public ProcessRoleConfig Config { get; }

        public ProcessRoleParseErrorCode ErrorCode { get; }

        private ProcessRoleParseResult(bool isSuccess, ProcessRoleConfig config, ProcessRoleParseErrorCode errorCode)
        {
            IsSuccess = isSuccess;
            Config = config;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// A success without a config is refused, so ToSafeDiagnosticString can dereference Config
        /// on success.
        /// </summary>
        internal static ProcessRoleParseResult Succeeded(ProcessRoleConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            return new ProcessRoleParseResult(true, config, ProcessRoleParseErrorCode.NONE);
        }

        internal static ProcessRoleParseResult Failed(ProcessRoleParseErrorCode errorCode)
        {
            // NONE is reserved for success, so a failure must name its cause.
            if (errorCode == ProcessRoleParseErrorCode.NONE)
            {
                throw new ArgumentException("A failed parse result requires an error code.", nameof(errorCode));
            }

            return new ProcessRoleParseResult(false, null, errorCode);
        }

        /// <summary>
        /// On failure only the error code name is printed, never the argument that caused it.
        /// </summary>
        public string ToSafeDiagnosticString()
        {
            if (IsSuccess)
            {
                return Config.ToSafeDiagnosticString();
            }

            return "PROCESS_ROLE_CONFIG status=ERROR error=" + GetErrorCodeName(ErrorCode);
        }

        private static string GetErrorCodeName(ProcessRoleParseErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ProcessRoleParseErrorCode.NONE: return "NONE";
                case ProcessRoleParseErrorCode.ROLE_CONFLICT: return "ROLE_CONFLICT";
                case ProcessRoleParseErrorCode.DUPLICATE_OPTION: return "DUPLICATE_OPTION";
                case ProcessRoleParseErrorCode.MISSING_VALUE: return "MISSING_VALUE";
                case ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION: return "UNKNOWN_RESERVED_OPTION";
                case ProcessRoleParseErrorCode.UNKNOWN_OPTION: return "UNKNOWN_OPTION";
                case ProcessRoleParseErrorCode.INVALID_INPUT: return "INVALID_INPUT";
                case ProcessRoleParseErrorCode.INPUT_TOO_LARGE: return "INPUT_TOO_LARGE";
                case ProcessRoleParseErrorCode.INVALID_ROLE: return "INVALID_ROLE";
                case ProcessRoleParseErrorCode.ENVIRONMENT_REQUIRED: return "ENVIRONMENT_REQUIRED";
                case ProcessRoleParseErrorCode.INVALID_ENVIRONMENT: return "INVALID_ENVIRONMENT";
                case ProcessRoleParseErrorCode.INVALID_ADDRESS: return "INVALID_ADDRESS";
                case ProcessRoleParseErrorCode.INVALID_PORT: return "INVALID_PORT";
                case ProcessRoleParseErrorCode.TRANSPORT_SIDE_REQUIRED: return "TRANSPORT_SIDE_REQUIRED";
                case ProcessRoleParseErrorCode.INVALID_TRANSPORT_SIDE: return "INVALID_TRANSPORT_SIDE";
                case ProcessRoleParseErrorCode.ROLE_REQUIRED: return "ROLE_REQUIRED";
                case ProcessRoleParseErrorCode.ENDPOINT_REQUIRED: return "ENDPOINT_REQUIRED";
                case ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE: return "OPTION_NOT_ALLOWED_FOR_ROLE";
                case ProcessRoleParseErrorCode.INVALID_TRANSPORT_KIND: return "INVALID_TRANSPORT_KIND";
                default: throw new ArgumentOutOfRangeException(nameof(errorCode), errorCode, "Unknown process role parse error code.");
            }
        }
    }

    /// <summary>
    /// Reads the process role from the command line, argv[0] first as the process gives it. Only
    /// the options under the reserved prefix -solvedex-net- and the legacy alias -devcombat are
    /// read; every other argument (the engine's, other parts') passes through untouched. Without
    /// -solvedex-net-role the process is the default local one. The first refusal met is returned,
    /// never the text that caused it.
    /// </summary>
    public static class NetProcessRoleConfigParser
    {
        /// <summary>
        /// Any argument starting with this prefix, in any case, must exactly match one of the
        /// options below or parsing fails.
        /// </summary>
        public const string ReservedPrefix = "-solvedex-net-";
        public const string RoleOption = "-solvedex-net-role";
        public const string EnvironmentOption = "-solvedex-net-environment";
        public const string AddressOption = "-solvedex-net-address";
        public const string PortOption = "-solvedex-net-port";
        public const string SideOption = "-solvedex-net-side";
        public const string TransportOption = "-solvedex-net-transport";
        public const string SkeletonOption = "-solvedex-net-skeleton";
        public const string PlayableOption = "-solvedex-net-playable";
        public const string WebSocketListenOption = "-solvedex-net-ws-listen";
        public const string DevCombatOption = "-solvedex-net-dev-combat";
        public const string VerboseOption = "-solvedex-net-verbose";
        public const string LegacyDevCombatOption = "-devcombat";

        /// <summary>
        /// MaxArgumentCount counts the whole array including argv[0]; MaxValueLength bounds only
        /// values taken by TakeValue, not pass-through arguments.
        /// </summary>
        public const int MaxArgumentCount = 256;
        public const int MaxValueLength = 256;

        /// <summary>
        /// Parses and discards the verbose flag.
        /// </summary>
        public static ProcessRoleParseResult Parse(string[] commandLineArgs)
        {
            bool verbose;
            return Parse(commandLineArgs, out verbose);
        }

        /// <summary>
        /// verbose is true only for a successful parse that carried -solvedex-net-verbose; the
        /// flag is not part of the config.
        /// </summary>
        public static ProcessRoleParseResult Parse(string[] commandLineArgs, out bool verbose)
        {
            // Cleared first so that every failure return leaves verbose false.
            verbose = false;
            if (commandLineArgs == null)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_INPUT);
            }

            // Exactly 256 entries are still accepted; 257 fail before any argument is read.
            if (commandLineArgs.Length > MaxArgumentCount)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INPUT_TOO_LARGE);
            }

            // Value options stay raw until the scan ends. Null means "not given", which TakeValue
            // also uses to detect a repeat.
            string role = null;
            string environment = null;
            string address = null;
            string port = null;
            string side = null;
            string transport = null;
            bool skeleton = false;
            bool playable = false;
            bool webSocketListen = false;
            bool devCombat = false;
            bool verboseFlag = false;
            // These record which spellings appeared, for the Source bits.
            bool legacyAlias = false;
            bool canonical = false;
            ProcessRoleParseErrorCode error = ProcessRoleParseErrorCode.NONE;

            // Starts at 1 to skip argv[0]. The loop condition ends the scan as soon as a step sets
            // an error.
            for (int index = 1; index < commandLineArgs.Length && error == ProcessRoleParseErrorCode.NONE; index++)
            {
                string argument = commandLineArgs[index];
                if (argument == null)
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_INPUT);
                }

                // Matched exactly, and it shares devCombat with -solvedex-net-dev-combat, so
                // giving both is DUPLICATE_OPTION.
                if (string.Equals(argument, LegacyDevCombatOption, StringComparison.Ordinal))
                {
                    legacyAlias = true;
                    error = TakeFlag(ref devCombat);
                    continue;
                }

                // Other options pass through. The prefix is matched ignoring case, so a miscased
                // reserved option is refused rather than silently ignored.
                if (!argument.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Verbose alone does not count as canonical, so a command line carrying only
                // -solvedex-net-verbose yields the source DefaultLocal.
                if (!string.Equals(argument, VerboseOption, StringComparison.Ordinal))
                {
                    canonical = true;
                }

                // An exact ordinal switch: "-SOLVEDEX-net-role" or "-solvedex-net-role=server"
                // passed the prefix test but fall to default and fail.
                switch (argument)
                {
                    // TakeValue moves index onto the consumed value, so the loop's increment skips
                    // past it.
                    case RoleOption: error = TakeValue(commandLineArgs, ref index, ref role); break;
                    case EnvironmentOption: error = TakeValue(commandLineArgs, ref index, ref environment); break;
                    case AddressOption: error = TakeValue(commandLineArgs, ref index, ref address); break;
                    case PortOption: error = TakeValue(commandLineArgs, ref index, ref port); break;
                    case SideOption: error = TakeValue(commandLineArgs, ref index, ref side); break;
                    case TransportOption: error = TakeValue(commandLineArgs, ref index, ref transport); break;
                    case SkeletonOption: error = TakeFlag(ref skeleton); break;
                    case PlayableOption: error = TakeFlag(ref playable); break;
                    case WebSocketListenOption: error = TakeFlag(ref webSocketListen); break;
                    case DevCombatOption: error = TakeFlag(ref devCombat); break;
                    case VerboseOption: error = TakeFlag(ref verboseFlag); break;
                    default: error = ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION; break;
                }
            }

            // Errors set inside the loop surface here; a null argument has already returned
            // directly.
            if (error != ProcessRoleParseErrorCode.NONE)
            {
                return ProcessRoleParseResult.Failed(error);
            }

            // Without a role only the switches that do not shape the process are allowed.
            ProcessRole parsedRole = ProcessRole.Local;
            // parsedRole stays Local. For example, "-solvedex-net-port 7777" alone fails with
            // ROLE_REQUIRED before the port text is ever checked.
            if (role == null)
            {
                if (environment != null || address != null || port != null || side != null || transport != null
                    || skeleton || playable || webSocketListen)
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ROLE_REQUIRED);
                }
            }
            else if (!TryParseRole(role, out parsedRole))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_ROLE);
            }

            // Only the local role, whether defaulted or stated, may omit the environment; a stated
            // local role may still give one.
            DeploymentEnvironment parsedEnvironment = DeploymentEnvironment.Local;
            if (environment != null)
            {
                if (!TryParseEnvironment(environment, out parsedEnvironment))
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_ENVIRONMENT);
                }
            }
            else if (parsedRole != ProcessRole.Local)
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ENVIRONMENT_REQUIRED);
            }

            // The server and client roles imply their side; a net lab states it.
            ProcessTransportSide parsedSide = parsedRole == ProcessRole.Server ? ProcessTransportSide.Server
                : parsedRole == ProcessRole.Client ? ProcessTransportSide.Client
                : ProcessTransportSide.None;
            // The order of checks is bad text, then local role, then conflict. For example, server
            // with side client gives ROLE_CONFLICT, while server with side server is accepted as
            // redundant.
            if (side != null)
            {
                ProcessTransportSide statedSide;
                if (!TryParseSide(side, out statedSide))
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_TRANSPORT_SIDE);
                }

                if (parsedRole == ProcessRole.Local)
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE);
                }

                if (parsedSide != ProcessTransportSide.None && parsedSide != statedSide)
                {
                    return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ROLE_CONFLICT);
                }

                parsedSide = statedSide;
            }
            else if (parsedRole == ProcessRole.NetLab)
            {
                // A net lab has no implied side, so it must state one.
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.TRANSPORT_SIDE_REQUIRED);
            }

            // UDP is the default when no transport is given.
            TransportKind parsedTransport = TransportKind.Udp;
            if (transport != null && !TryParseTransport(transport, out parsedTransport))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_TRANSPORT_KIND);
            }

            IPAddress parsedAddress = null;
            if (address != null && !TryParseAddress(address, out parsedAddress))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_ADDRESS);
            }

            // NumberStyles.None accepts digits only, so "+80", " 80" and "7,777" fail, and
            // TryParse itself refuses values above 65535. A parsed 0 is refused as well.
            ushort parsedPort = 0;
            if (port != null
                && (!ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out parsedPort) || parsedPort == 0))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.INVALID_PORT);
            }

            // The local process opens no transport of its own: no endpoint, side or net switches.
            if (parsedRole == ProcessRole.Local
                && (address != null || port != null || skeleton || playable || webSocketListen))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE);
            }

            // Together with the local rule above, this means a non-local config always has an
            // endpoint and a local one never does.
            if (parsedRole != ProcessRole.Local && (address == null || port == null))
            {
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.ENDPOINT_REQUIRED);
            }

            // A listener is native UDP and may add a WebSocket listener; only a connector picks
            // another transport.
            if ((webSocketListen && parsedSide != ProcessTransportSide.Server)
                || (parsedTransport != TransportKind.Udp && parsedSide == ProcessTransportSide.Server))
            {
                // Refuses, for example, a client given -solvedex-net-ws-listen, or a server given
                // -solvedex-net-transport websocket.
                return ProcessRoleParseResult.Failed(ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE);
            }

            // The IPv6 flag comes from the parsed address family and drives the brackets in the
            // diagnostic.
            ProcessEndpointConfig endpoint = parsedAddress == null
                ? null
                : new ProcessEndpointConfig(
                    parsedAddress.ToString(),
                    parsedPort,
                    parsedAddress.AddressFamily == AddressFamily.InterNetworkV6);
            // Bits are ORed, so a default local process started with -devcombat carries both
            // DefaultLocal and LegacyAlias.
            ProcessRoleConfigSource source = ProcessRoleConfigSource.None;
            if (role == null)
            {
                source |= ProcessRoleConfigSource.DefaultLocal;
            }

            if (canonical)
            {
                source |= ProcessRoleConfigSource.Canonical;
            }

            if (legacyAlias)
            {
                source |= ProcessRoleConfigSource.LegacyAlias;
            }

            // This is the only place verbose is set from the flag, so only a successful parse
            // reports it.
            verbose = verboseFlag;
            return ProcessRoleParseResult.Succeeded(new ProcessRoleConfig(
                parsedRole,
                parsedEnvironment,
                parsedSide,
                endpoint,
                devCombat,
                skeleton,
                parsedRole == ProcessRole.Local,
                playable,
                parsedTransport,
                webSocketListen,
                source));
        }

        /// <summary>
        /// The first occurrence sets the flag; any repeat is DUPLICATE_OPTION.
        /// </summary>
        private static ProcessRoleParseErrorCode TakeFlag(ref bool flag)
        {
            if (flag)
            {
                return ProcessRoleParseErrorCode.DUPLICATE_OPTION;
            }

            flag = true;
            return ProcessRoleParseErrorCode.NONE;
        }

        /// <summary>
        /// The next argument is the value; one starting with '-' is another option, so
        /// "-solvedex-net-port -batchmode" is a missing value.
        /// </summary>
        private static ProcessRoleParseErrorCode TakeValue(string[] commandLineArgs, ref int index, ref string value)
        {
            // A repeat fails even if it carries the same value as the first occurrence.
            if (value != null)
            {
                return ProcessRoleParseErrorCode.DUPLICATE_OPTION;
            }

            // The option was the last argument, so no value follows it.
            if (index + 1 >= commandLineArgs.Length)
            {
                return ProcessRoleParseErrorCode.MISSING_VALUE;
            }

            string candidate = commandLineArgs[index + 1];
            if (candidate == null)
            {
                return ProcessRoleParseErrorCode.INVALID_INPUT;
            }

            // An empty string also counts as missing, and so does "-1", which is reported as
            // MISSING_VALUE, not INVALID_PORT.
            if (candidate.Length == 0 || candidate[0] == '-')
            {
                return ProcessRoleParseErrorCode.MISSING_VALUE;
            }

            // The length limit is checked only after the dash test, so an over-long option-like
            // argument is still reported as a missing value.
            if (candidate.Length > MaxValueLength)
            {
                return ProcessRoleParseErrorCode.INPUT_TOO_LARGE;
            }

            // The value is consumed only on success; on error the loop stops anyway.
            index++;
            value = candidate;
            return ProcessRoleParseErrorCode.NONE;
        }

        /// <summary>
        /// Matching is exact and ordinal, so "Server" is INVALID_ROLE. The out value on failure is
        /// never used, because the caller returns.
        /// </summary>
        private static bool TryParseRole(string value, out ProcessRole role)
        {
            switch (value)
            {
                case "local": role = ProcessRole.Local; return true;
                case "server": role = ProcessRole.Server; return true;
                case "client": role = ProcessRole.Client; return true;
                case "netlab": role = ProcessRole.NetLab; return true;
                default: role = ProcessRole.Local; return false;
            }
        }

        /// <summary>
        /// Same exact lower-case matching as for roles.
        /// </summary>
        private static bool TryParseEnvironment(string value, out DeploymentEnvironment environment)
        {
            switch (value)
            {
                case "local": environment = DeploymentEnvironment.Local; return true;
                case "development": environment = DeploymentEnvironment.Development; return true;
                case "staging": environment = DeploymentEnvironment.Staging; return true;
                default: environment = DeploymentEnvironment.Local; return false;
            }
        }

        /// <summary>
        /// Only server or client is accepted; there is no spelling for None.
        /// </summary>
        private static bool TryParseSide(string value, out ProcessTransportSide side)
        {
            switch (value)
            {
                case "server": side = ProcessTransportSide.Server; return true;
                case "client": side = ProcessTransportSide.Client; return true;
                default: side = ProcessTransportSide.None; return false;
            }
        }

        /// <summary>
        /// Only lower-case "udp" and "websocket" are accepted.
        /// </summary>
        private static bool TryParseTransport(string value, out TransportKind transportKind)
        {
            switch (value)
            {
                case "udp": transportKind = TransportKind.Udp; return true;
                case "websocket": transportKind = TransportKind.WebSocket; return true;
                default: transportKind = TransportKind.Udp; return false;
            }
        }

        /// <summary>
        /// A literal IPv4 or IPv6 address, no host name. IPv4 must be written in full dotted form,
        /// since IPAddress.TryParse would also take "127.1".
        /// </summary>
        private static bool TryParseAddress(string value, out IPAddress address)
        {
            // IPAddress.TryParse accepts only literals, so host names fail here.
            if (!IPAddress.TryParse(value, out address))
            {
                return false;
            }

            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return string.Equals(address.ToString(), value, StringComparison.Ordinal);
                case AddressFamily.InterNetworkV6:
                    // Bracketed text is refused, and so is any address with a nonzero scope ID
                    // such as "fe80::1%3".
                    return value.IndexOf('[') < 0 && address.ScopeId == 0;
                default:
                    // Any other address family is refused.
                    return false;
            }
        }
    }
}
