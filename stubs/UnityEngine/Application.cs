// Stand-in for the Unity engine: Application's paths (the data folder is the setting SOLVEDEX_PLAYER_DATA), platform, batch mode, events and Quit(code).
using System;
using System.IO;
using System.Threading;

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
        WebGLPlayer = 17,
        PS4 = 25,
        XboxOne = 27,
        tvOS = 31,
        Switch = 32,
        PS5 = 44,
        LinuxServer = 45,
        WindowsServer = 46,
        OSXServer = 47,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9,
        English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Hungarian = 18,
        Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26,
        Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34,
        Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41,
        Hindi = 42, Unknown = 43,
    }

    public enum ApplicationInstallMode
    {
        Unknown = 0,
        Store = 1,
        DeveloperBuild = 2,
        Adhoc = 3,
        Enterprise = 4,
        Editor = 5,
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static event Action unloading;

        public static event Func<bool> wantsToQuit;

        public static event LowMemoryCallback lowMemory;

        public static event Action<bool> focusChanged;

        public static event UnityEngine.Events.UnityAction onBeforeRender;

        private static volatile bool quitRequested;
        private static readonly CancellationTokenSource ExitSource = new CancellationTokenSource();

        public static bool isEditor => false;

        public static bool isPlaying => true;

        public static bool isFocused => true;

        public static bool isMobilePlatform => false;

        public static bool isConsolePlatform => false;

        public static bool isBatchMode { get; internal set; }

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The player built for the machine it runs on.</summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        /// <summary>The game's version as built: the setting SOLVEDEX_PLAYER_VERSION, else 1.0.</summary>
        public static string version
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_VERSION");
                return string.IsNullOrEmpty(setting) ? "1.0" : setting;
            }
        }

        public static string unityVersion => "6000.0.0f1";

        public static string buildGUID => string.Empty;

        public static string productName => "Solvedex";

        public static string companyName => "Solvedex";

        public static string identifier => "com.solvedex.game";

        public static bool genuine => true;

        public static bool genuineCheckAvailable => false;

        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;

        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static CancellationToken exitCancellationToken => ExitSource.Token;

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

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "Solvedex");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Solvedex_Data");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string consoleLogPath => string.Empty;

        public static string absoluteURL => string.Empty;

        public static bool QuitRequested => quitRequested;

        public static int ExitCode { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                {
                    if (!ask())
                    {
                        return;
                    }
                }
            }

            ExitCode = exitCode;
            quitRequested = true;
        }

        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.BuildScenes.Contains(levelName);

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
        }

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => StackTraceLogType.None;

        [ThreadStatic]
        private static bool t_InLogCallback;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            // A message logged by a log handler itself reaches no handler again.
            if (t_InLogCallback)
            {
                return;
            }

            t_InLogCallback = true;
            try
            {
                RaiseLogMessageOnce(condition, stackTrace, type);
            }
            finally
            {
                t_InLogCallback = false;
            }
        }

        private static void RaiseLogMessageOnce(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);

            // logMessageReceived runs on the main thread: a message from another thread reaches it during the next frame.
            if (PlayerLoopDriver.IsMainThread)
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            else
            {
                PlayerLoopDriver.Post(() =>
                {
                    t_InLogCallback = true;
                    try
                    {
                        logMessageReceived?.Invoke(condition, stackTrace, type);
                    }
                    finally
                    {
                        t_InLogCallback = false;
                    }
                });
            }
        }

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
                unloading?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            ExitSource.Cancel();
        }

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();

        internal static void RaiseLowMemory() => lowMemory?.Invoke();

        internal static void RaiseFocusChanged(bool focus) => focusChanged?.Invoke(focus);
    }
}
