using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using Xunit;

namespace Solvedex.Tests.Contracts
{
    public class ProcessRoleTests
    {
        static string[] Line(string arguments) => ("/opt/solvedex/Solvedex " + arguments).Split(' ');

        // The line NetworkMenuRuntimeController.StartHostServer gives the server copy of the game,
        // with the verbose and WebSocket switches on, plus the data root read by 006.
        const string HostServerLine = "-batchmode -nographics -logFile /tmp/host-server.log -solvedex-net-role server"
            + " -solvedex-net-environment development -solvedex-net-address 0.0.0.0 -solvedex-net-port 7777"
            + " -solvedex-net-skeleton -solvedex-net-playable -solvedex-net-verbose -solvedex-net-ws-listen -solvedex-data-dir /tmp/root";

        [Fact]
        public void HostServerLineGivesTheListener()
        {
            ProcessRoleParseResult result = NetProcessRoleConfigParser.Parse(Line(HostServerLine), out bool verbose);

            Assert.True(verbose);
            Assert.Equal(
                "PROCESS_ROLE_CONFIG status=SUCCESS role=DedicatedServer environment=Development side=Listener endpoint=0.0.0.0:7777"
                + " devCombat=false walkingSkeleton=true playableOnline=true webSocketListen=true source=Canonical",
                result.ToSafeDiagnosticString());
            Assert.Equal(TransportKind.Udp, result.Config.TransportKind);
            Assert.False(result.Config.Endpoint.IsIpv6);
        }

        [Theory]
        [InlineData("-solvedex-net-role nonsense", ProcessRoleParseErrorCode.INVALID_ROLE)]
        [InlineData("-solvedex-net-role server -solvedex-net-address 0.0.0.0 -solvedex-net-port 7777", ProcessRoleParseErrorCode.ENVIRONMENT_REQUIRED)]
        [InlineData("-solvedex-net-role server -solvedex-net-environment official -solvedex-net-address 0.0.0.0 -solvedex-net-port 7777", ProcessRoleParseErrorCode.INVALID_ENVIRONMENT)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.1 -solvedex-net-port 7777", ProcessRoleParseErrorCode.INVALID_ADDRESS)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port 65536", ProcessRoleParseErrorCode.INVALID_PORT)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port 0", ProcessRoleParseErrorCode.INVALID_PORT)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.0.0.1", ProcessRoleParseErrorCode.ENDPOINT_REQUIRED)]
        [InlineData("-solvedex-net-role server -solvedex-net-environment development -solvedex-net-port 7777 -solvedex-net-port 7778", ProcessRoleParseErrorCode.DUPLICATE_OPTION)]
        [InlineData("-devcombat -solvedex-net-dev-combat", ProcessRoleParseErrorCode.DUPLICATE_OPTION)]
        [InlineData("-solvedex-net-role server -solvedex-net-port -batchmode", ProcessRoleParseErrorCode.MISSING_VALUE)]
        [InlineData("-solvedex-net-role", ProcessRoleParseErrorCode.MISSING_VALUE)]
        [InlineData("-solvedex-net-rol server", ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION)]
        [InlineData("-Solvedex-Net-Role server", ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION)]
        [InlineData("-solvedex-net-environment development", ProcessRoleParseErrorCode.ROLE_REQUIRED)]
        [InlineData("-solvedex-net-role netlab -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port 7777", ProcessRoleParseErrorCode.TRANSPORT_SIDE_REQUIRED)]
        [InlineData("-solvedex-net-role netlab -solvedex-net-side listener -solvedex-net-environment development", ProcessRoleParseErrorCode.INVALID_TRANSPORT_SIDE)]
        [InlineData("-solvedex-net-role server -solvedex-net-side client -solvedex-net-environment development", ProcessRoleParseErrorCode.ROLE_CONFLICT)]
        [InlineData("-solvedex-net-role local -solvedex-net-port 7777", ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port 7777 -solvedex-net-ws-listen", ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE)]
        [InlineData("-solvedex-net-role server -solvedex-net-environment development -solvedex-net-address 0.0.0.0 -solvedex-net-port 7777 -solvedex-net-transport websocket", ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE)]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port 7777 -solvedex-net-transport relay", ProcessRoleParseErrorCode.INVALID_TRANSPORT_KIND)]
        public void RefusedLinesGiveTheirCode(string arguments, ProcessRoleParseErrorCode expected)
        {
            ProcessRoleParseResult result = NetProcessRoleConfigParser.Parse(Line(arguments + " -solvedex-net-verbose"), out bool verbose);

            Assert.False(result.IsSuccess);
            Assert.False(verbose);
            Assert.Equal("PROCESS_ROLE_CONFIG status=ERROR error=" + expected, result.ToSafeDiagnosticString());
        }

        [Fact]
        public void OversizedOrNullInputIsRefused()
        {
            Assert.Equal(ProcessRoleParseErrorCode.INPUT_TOO_LARGE,
                NetProcessRoleConfigParser.Parse(Line("-solvedex-net-role " + new string('s', 300))).ErrorCode);
            Assert.Equal(ProcessRoleParseErrorCode.INPUT_TOO_LARGE,
                NetProcessRoleConfigParser.Parse(new string[NetProcessRoleConfigParser.MaxArgumentCount + 1]).ErrorCode);
            Assert.Equal(ProcessRoleParseErrorCode.INVALID_INPUT,
                NetProcessRoleConfigParser.Parse(new[] { "/opt/solvedex/Solvedex", "-batchmode", null }).ErrorCode);
        }

        [Theory]
        [InlineData("-batchmode", ProcessBootstrapState.Quarantined, ProcessBootstrapFacade.Local, false, true,
            "role=LocalAuthority environment=Local side=None endpoint=none devCombat=false networkMenu=true source=DefaultLocal")]
        [InlineData("-devcombat", ProcessBootstrapState.Quarantined, ProcessBootstrapFacade.Local, false, true,
            "role=LocalAuthority environment=Local side=None endpoint=none devCombat=true networkMenu=true source=DefaultLocal|LegacyAlias")]
        [InlineData(HostServerLine, ProcessBootstrapState.Active, ProcessBootstrapFacade.Server, true, false,
            "role=DedicatedServer environment=Development side=Listener endpoint=0.0.0.0:7777 devCombat=false walkingSkeleton=true playableOnline=true webSocketListen=true source=Canonical")]
        [InlineData("-solvedex-net-role client -solvedex-net-environment development -solvedex-net-address ::1 -solvedex-net-port 7777 -solvedex-net-skeleton -solvedex-net-transport websocket",
            ProcessBootstrapState.Active, ProcessBootstrapFacade.Client, true, false,
            "role=OnlineClient environment=Development side=Connector endpoint=[::1]:7777 devCombat=false walkingSkeleton=true transport=WebSocket source=Canonical")]
        public void DecisionFollowsTheCommandLine(string arguments, ProcessBootstrapState state, ProcessBootstrapFacade facade,
            bool transportStartAllowed, bool legacyGameplayAllowed, string diagnostic)
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decide(Line(arguments), out ProcessRoleParseResult result, out _);

            Assert.Equal("PROCESS_ROLE_CONFIG status=SUCCESS " + diagnostic, result.ToSafeDiagnosticString());
            Assert.Same(result.Config, decision.Config);
            Assert.Equal(state, decision.State);
            Assert.Equal(facade, decision.Facade);
            Assert.Equal(transportStartAllowed, decision.TransportStartAllowed);
            Assert.Equal(legacyGameplayAllowed, decision.LegacyGameplayAllowed);
            Assert.False(decision.ExitRequested);
        }

        [Fact]
        public void RefusedCommandLineAsksForTheExit()
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decide(Line("-solvedex-net-role nonsense"), out ProcessRoleParseResult result, out _);

            Assert.Equal(ProcessRoleParseErrorCode.INVALID_ROLE, result.ErrorCode);
            Assert.Null(decision.Config);
            Assert.True(decision.ExitRequested);
            Assert.False(decision.TransportStartAllowed);
            Assert.False(decision.LegacyGameplayAllowed);
        }
    }
}
