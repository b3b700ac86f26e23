// Stand-in for the Unity player: the game's executable. It honours -logFile <path>, -batchmode and -nographics, loads the game and exits with the code the game quits with.
using System;
using System.IO;
using System.Reflection;

namespace Solvedex.Player
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int logIndex = Array.IndexOf(args, "-logFile");
            if (logIndex >= 0 && logIndex + 1 < args.Length && args[logIndex + 1] != "-")
            {
                string path = Path.GetFullPath(args[logIndex + 1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var log = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                TextWriter shared = TextWriter.Synchronized(log);
                Console.SetOut(shared);
                Console.SetError(shared);
            }

#if DEBUG
            UnityEngine.EngineHost.DevelopmentBuild = true;
#endif
            Assembly game = Assembly.Load("Assembly-CSharp");
            int exitCode = UnityEngine.EngineHost.Run(game, args);
            Console.Out.Flush();
            Console.Error.Flush();

            // The player ends with the game: threads the game left running do not keep the process alive.
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
