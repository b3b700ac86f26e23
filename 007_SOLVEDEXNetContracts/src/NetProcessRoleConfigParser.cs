using System;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Net.Contracts
{
    public sealed class ProcessEndpointConfig
    {
        public string Address { get; }

        public ushort Port { get; }

        public bool IsIpv6 { get; }

        /// <summary>
        /// Enforces a non-empty address and a port from 1 to 65535; the address text itself is not
        /// validated here.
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

        public bool NetworkMenu { get; }

        public bool PlayableOnline { get; }

        public TransportKind TransportKind { get; }

        public bool WebSocketListen { get; }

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

        /// <summary>
        /// Fixed field order; the optional flags appear only when set, so the line stays short.
        /// Throws if Role, Environment or TransportSide is outside the named values, or Source has
        /// none of the known bits.
        /// </summary>
        public string ToSafeDiagnosticString()
        {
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
                if (Endpoint.IsIpv6)
                {
                    diagnostic.Append('[').Append(Endpoint.Address).Append(']');
                }
                else
                {
                    diagnostic.Append(Endpoint.Address);
                }

                // Invariant culture keeps the port digits identical on every device locale.
                diagnostic.Append(':').Append(Endpoint.Port.ToString(CultureInfo.InvariantCulture));
            }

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

            // Only the WebSocket kind is printed; any other transport kind leaves no trace in the
            // line.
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
                case ProcessTransportSide.Server: return "Listener";
                case ProcessTransportSide.Client: return "Connector";
                default: throw new ArgumentOutOfRangeException(nameof(transportSide), transportSide, "Unknown process transport side.");
            }
        }

        /// <summary>
        /// Writes each known source bit set, joined by '|', in the fixed order DefaultLocal,
        /// Canonical, LegacyAlias, e.g. "DefaultLocal|LegacyAlias". Unknown bits are ignored.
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

            // Thrown after partial appends; the builder is then abandoned by the exception.
            if (!appended)
            {
                throw new InvalidOperationException("A successful process role config requires at least one source bit.");
            }
        }
    }

    /// <summary>
    /// Either a success with a non-null Config and NONE, or a failure with a null Config and a
    /// non-NONE code; the factories enforce this pairing.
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
            if (errorCode == ProcessRoleParseErrorCode.NONE)
            {
                throw new ArgumentException("A failed parse result requires an error code.", nameof(errorCode));
            }

            return new ProcessRoleParseResult(false, null, errorCode);
        }

        public string ToSafeDiagnosticString()
        {
            if (IsSuccess)
            {
                // Config is non-null here because Succeeded rejects null.
                return Config.ToSafeDiagnosticString();
            }

            // Only the error code name is printed, never the input that failed.
            return "PROCESS_ROLE_CONFIG status=ERROR error=" + GetErrorCodeName(ErrorCode);
        }

        private static string GetErrorCodeName(ProcessRoleParseErrorCode errorCode)
        {
            switch (errorCode)
            {
                // NONE is never reached from ToSafeDiagnosticString, since Failed rejects it; it
                // is kept so every named code maps to text.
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
                // An error code added to the enum without a case here makes the diagnostic throw
                // instead of returning text.
                default: throw new ArgumentOutOfRangeException(nameof(errorCode), errorCode, "Unknown process role parse error code.");
            }
        }
    }
}
