// Stand-in for the game's backend: the command line (port and options), then serve until stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolvedexBackend
{
    public static class Program
    {
        /// <summary>SolvedexBackend --port N [--name value]... (port 0 takes a free one; the first line printed names the address).</summary>
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) { Console.Error.WriteLine("unexpected argument: " + args[i]); return 2; }
                string name = args[i].Substring(2);
                options[name] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "true";
            }
            if (!options.TryGetValue("port", out string text) || !int.TryParse(text, out int port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: SolvedexBackend --port N [--name value]...");
                return 2;
            }
            using var backend = new Backend(port, options);
            backend.Start();
            Console.WriteLine("SOLVEDEX_BACKEND listening " + backend.Address);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
