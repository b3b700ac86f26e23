// Stand-in for the game's backend: the game's own dedicated server started for each match (the published player given by --player, on 127.0.0.1 and a free port, with the hosted environment), watched until it listens and ended when its match closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolvedexBackend
{
    public sealed class DedicatedServer
    {
        public Process Process;
        public int Port;
        public string LogPath;
        public bool Listening, Exited;
        /// <summary>The server's own TLS identity (base64 DER certificate, named for its match), served to its players.</summary>
        public string Certificate, Name;
    }

    public sealed partial class Backend
    {
        private string serverLogRoot;

        /// <summary>The content store the servers mount (--content-store, by default the one beside the player).</summary>
        public string ContentStorePath =>
            Option("content-store") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Option("player") ?? ".")), "003_SOLVEDEX", "ContentStore");

        /// <summary>Where each server's log goes (--server-logs, a new temporary folder by default).</summary>
        public string ServerLogRoot => serverLogRoot ??= Option("server-logs") ?? Directory.CreateTempSubdirectory("solvedex-backend-").FullName;

        /// <summary>
        /// Starts the server of a match: -solvedex-net-role server on 127.0.0.1 and a free port with the content store,
        /// the four hosted settings and its TLS identity, and the matchmade roster (and its trace marker, when traces are asked for) when the match
        /// came from a queue. Null when no player was given.
        /// </summary>
        public DedicatedServer StartServer(HostedMatch match, string rosterJson, int presentationSeconds, string traceMarker)
        {
            string player = Option("player");
            if (string.IsNullOrEmpty(player) || !File.Exists(player))
            {
                Console.Error.WriteLine("SOLVEDEX_BACKEND no player to start (--player <published Solvedex>): match " + match.Id + " has no server");
                return null;
            }
            string store = ContentStorePath;
            var server = new DedicatedServer { Port = FreePort() };
            Directory.CreateDirectory(ServerLogRoot);
            server.LogPath = Path.Combine(ServerLogRoot, match.Id + ".log");
            var start = new ProcessStartInfo(player)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(player)),
            };
            foreach (string argument in new[]
                     {
                         "-batchmode", "-nographics", "-solvedex-net-role", "server", "-solvedex-net-environment", "development",
                         "-solvedex-net-address", "127.0.0.1", "-solvedex-net-port", server.Port.ToString(), "-solvedex-net-skeleton",
                         "-solvedex-net-playable", "-solvedex-content-updates", "-solvedex-content-store", store,
                     })
                start.ArgumentList.Add(argument);
            start.Environment["SOLVEDEX_PLAYER_DATA"] = Directory.CreateTempSubdirectory("solvedex-server-").FullName;
            start.Environment["SOLVEDEX_HOSTED_MATCH_ID"] = match.Id;
            start.Environment["SOLVEDEX_ONLINE_URL"] = Address;
            start.Environment["SOLVEDEX_MATCH_ATTESTATION_SECRET"] = AttestationSecret;
            start.Environment["SOLVEDEX_JOIN_PUBKEYS"] = JoinPublicKeys;
            // An armed server listens only with its own identity: a certificate naming mth-<hex>.parties.solvedex.invalid,
            // valid from 2000-01-01 to 2099-12-31 23:59:59, and its PKCS#8 key.
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                server.Name = "mth-" + match.Id.Substring(4) + ".parties.solvedex.invalid";
                var request = new CertificateRequest("CN=" + server.Name, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(server.Name);
                request.CertificateExtensions.Add(names.Build());
                using X509Certificate2 certificate = request.CreateSelfSigned(
                    new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2099, 12, 31, 23, 59, 59, TimeSpan.Zero));
                server.Certificate = Convert.ToBase64String(certificate.RawData);
                start.Environment["SOLVEDEX_MATCH_TLS_CERT"] = server.Certificate;
                start.Environment["SOLVEDEX_MATCH_TLS_KEY"] = Convert.ToBase64String(key.ExportPkcs8PrivateKey());
            }
            start.Environment.Remove("SOLVEDEX_MATCHMADE_ROSTER");
            start.Environment.Remove("SOLVEDEX_MATCHMADE_PRESENTATION_S");
            start.Environment.Remove("SOLVEDEX_MATCH_TRACE");
            if (traceMarker != null) start.Environment["SOLVEDEX_MATCH_TRACE"] = traceMarker;
            if (rosterJson != null)
            {
                start.Environment["SOLVEDEX_MATCHMADE_ROSTER"] = rosterJson;
                start.Environment["SOLVEDEX_MATCHMADE_PRESENTATION_S"] = presentationSeconds.ToString();
            }
            var log = new StreamWriter(server.LogPath) { AutoFlush = true };
            server.Process = new Process { StartInfo = start, EnableRaisingEvents = true };
            DataReceivedEventHandler line = (s, e) =>
            {
                if (e.Data == null) return;
                lock (log) log.WriteLine(e.Data);
                if (!server.Listening && e.Data.Contains("SKELETON_LISTENING"))
                    lock (Gate) { server.Listening = true; Console.WriteLine("SOLVEDEX_BACKEND server of " + match.Id + " listening on 127.0.0.1:" + server.Port); }
            };
            server.Process.OutputDataReceived += line;
            server.Process.ErrorDataReceived += line;
            server.Process.Exited += (s, e) =>
            {
                server.Process.WaitForExit();
                lock (log) log.Dispose();
                lock (Gate)
                {
                    server.Exited = true;
                    Console.WriteLine("SOLVEDEX_BACKEND server of " + match.Id + " exited code=" + server.Process.ExitCode);
                    ServerExited(match);
                }
            };
            server.Process.Start();
            server.Process.BeginOutputReadLine();
            server.Process.BeginErrorReadLine();
            Console.WriteLine("SOLVEDEX_BACKEND started server of " + match.Id + " pid=" + server.Process.Id + " port=" + server.Port
                + (rosterJson != null ? " matchmade" : " custom") + " log=" + server.LogPath);
            return server;
        }

        /// <summary>Ends the server process of a match (its whole tree).</summary>
        public static void StopServer(DedicatedServer server)
        {
            if (server == null || server.Exited) return;
            try { server.Process.Kill(true); } catch (Exception) { }
        }

        /// <summary>A port free on 127.0.0.1 for UDP and TCP alike (the server's transport binds both).</summary>
        private static int FreePort()
        {
            for (int attempt = 0; ; attempt++)
            {
                using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int port = ((IPEndPoint)udp.LocalEndPoint).Port;
                try
                {
                    using var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    tcp.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    return port;
                }
                catch (SocketException) when (attempt < 20) { }
            }
        }

        /// <summary>Stops every server still running (the stand-in is stopping).</summary>
        public void StopAllServers()
        {
            List<HostedMatch> all;
            lock (Gate) all = new List<HostedMatch>(matches.Values);
            foreach (HostedMatch m in all) StopServer(m.Server);
        }
    }
}
