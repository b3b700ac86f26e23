// Stand-in for the Unity engine: Application's paths (the data folder is the setting SOLVEDEX_PLAYER_DATA), platform and Quit(code).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static volatile bool quitRequested;

        public static bool isEditor => false;

        public static bool isBatchMode { get; internal set; }

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
                string path = string.IsNullOrEmpty(setting)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex")
                    : setting;
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Solvedex_Data");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static bool QuitRequested => quitRequested;

        public static int ExitCode { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            ExitCode = exitCode;
            quitRequested = true;
        }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
