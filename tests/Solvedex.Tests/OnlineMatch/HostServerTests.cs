using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Refonte.Hermes;
using SOLVEDEX;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    [Collection("Environment")]
    public class HostServerTests
    {
        // The LAN host's server copy: the game's executable started with the host's server line
        // (on 127.0.0.1 here) announces SKELETON_LISTENING in its log file, which the menu waits
        // for; the menu's lobby client then joins it and is seated.
        [Fact]
        public void The_host_server_copy_listens_and_seats_the_menu_client()
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-t3-host-" + Guid.NewGuid().ToString("N"));
            string store = Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore");
            string log = Path.Combine(temp, "host-server.log");
            Directory.CreateDirectory(temp);
            ushort port = FreePort();
            string executable = PlayerExecutable();
            var start = new ProcessStartInfo(executable,
                "-batchmode -nographics -logFile " + log + " -solvedex-net-role server -solvedex-net-environment development"
                + " -solvedex-net-address 127.0.0.1 -solvedex-net-port " + port + " -solvedex-net-skeleton -solvedex-net-playable"
                + " -solvedex-data-dir " + Path.Combine(temp, "data"))
            { UseShellExecute = false, RedirectStandardOutput = true };
            start.Environment["SOLVEDEX_CONTENT_UPDATES"] = "1";
            start.Environment[ContentStore.EnvironmentVariable] = store;
            start.Environment["SOLVEDEX_PLAYER_DATA"] = Path.Combine(temp, "player");
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            Process server = null;
            var go = new GameObject("NetworkMenu");
            try
            {
                // The menu's side resolves the same cast catalogue from the same release.
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, store);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", Path.Combine(temp, "menu"));
                ResetContent(true);
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
                Assert.True(HermesCastOnlineContract.TryLoad(out HermesCastCatalog _, out int maximumCastIndex, out byte[] fingerprint));

                server = Process.Start(start);
                var clock = Stopwatch.StartNew();
                while (!Listening(log) && !server.HasExited && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(50);
                Assert.True(Listening(log), File.Exists(log) ? File.ReadAllText(log) : "no log");

                InteractiveLobbyClient lobby = go.AddComponent<InteractiveLobbyClient>();
                Assert.True(lobby.Begin("127.0.0.1", port, TransportKind.Udp, null, null, null, maximumCastIndex, fingerprint));
                while (lobby.State != InteractiveLobbyClientState.Joined && lobby.FailureReason == null && clock.Elapsed.TotalSeconds < 45)
                {
                    PlayerLoopDriver.RunFrame();
                    Thread.Sleep(5);
                }
                Assert.Null(lobby.FailureReason);
                Assert.Equal(0, lobby.LocalSlot);
                Assert.Equal(1, lobby.CustomGame.ActorCount);
                lobby.Cancel();
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(5000); }
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                ResetContent(false);
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                Directory.Delete(temp, true);
            }
        }

        static bool Listening(string log)
        {
            try
            {
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd().Contains("SKELETON_LISTENING");
            }
            catch (IOException) { return false; }
        }

        internal static void ResetContent(bool enabled)
        {
            foreach (string name in new[] { "s_base", "s_root", "s_rootRelease" })
                typeof(ContentStore).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(ContentStore).GetField("s_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            if (enabled) ContentUpdateFlag.ForceForTests(true); else ContentUpdateFlag.ResetForTests();
            ContentUpdateServeur.ResetForTests();
            ContentUpdateService.ReinitialiserLEtat();
            SolvedexRegistreDeContenu.ResetForTests();
        }

        /// <summary>The player built beside the tests, in their configuration.</summary>
        internal static string PlayerExecutable()
        {
            return Path.Combine(RepositoryRoot(), "stubs", "Player", "bin",
                new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Solvedex");
        }

        /// <summary>The checkout the tests run from (the folder of Solvedex.sln).</summary>
        internal static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Solvedex.sln"))) directory = directory.Parent;
            return directory.FullName;
        }

        static ushort FreePort()
        {
            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)udp.LocalEndPoint).Port;
        }
    }
}
