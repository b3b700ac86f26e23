// Stand-in for the Unity engine: Debug writes the log to standard output and error and raises Application.logMessageReceived; drawing calls have no effect.
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum LogOption
    {
        None = 0,
        NoStacktrace = 1,
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);

        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }

        bool logEnabled { get; set; }

        LogType filterLogType { get; set; }

        void Log(LogType logType, object message);

        void Log(object message);

        void LogWarning(string tag, object message);

        void LogError(string tag, object message);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler)
        {
            this.logHandler = logHandler;
            logEnabled = true;
            filterLogType = LogType.Log;
        }

        public ILogHandler logHandler { get; set; }

        public bool logEnabled { get; set; }

        public LogType filterLogType { get; set; }

        public bool IsLogTypeAllowed(LogType logType) => logEnabled && (logType == LogType.Exception || logType <= filterLogType);

        public void Log(LogType logType, object message)
        {
            if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", message);
        }

        public void Log(object message) => Log(LogType.Log, message);

        public void LogWarning(string tag, object message) => Log(LogType.Warning, tag + ": " + message);

        public void LogError(string tag, object message) => Log(LogType.Error, tag + ": " + message);

        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, Object context)
        {
            if (logEnabled) logHandler.LogException(exception, context);
        }
    }

    internal sealed class ConsoleLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
            => Debug.Write(logType, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));

        public void LogException(Exception exception, Object context) => Debug.Write(LogType.Exception, exception);
    }

    public static class Debug
    {
        private static readonly object Gate = new object();

        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());

        public static bool isDebugBuild => EngineHost.DevelopmentBuild;

        public static bool developerConsoleVisible { get; set; }

        public static bool developerConsoleEnabled { get; set; }

        public static void Log(object message) => Write(LogType.Log, message);

        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(CultureInfo.InvariantCulture, format, args));

        public static void LogFormat(Object context, string format, params object[] args) => LogFormat(format, args);

        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) => Write(logType, string.Format(CultureInfo.InvariantCulture, format, args));

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(CultureInfo.InvariantCulture, format, args));

        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarningFormat(format, args);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(CultureInfo.InvariantCulture, format, args));

        public static void LogErrorFormat(Object context, string format, params object[] args) => LogErrorFormat(format, args);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        public static void LogAssertion(object message) => Write(LogType.Assert, message);

        [Conditional("UNITY_ASSERTIONS")]
        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed");
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, message);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void Assert(bool condition, string message)
        {
            if (!condition) Write(LogType.Assert, message);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void Assert(bool condition, object message, Object context)
        {
            if (!condition) Write(LogType.Assert, message);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void AssertFormat(bool condition, string format, params object[] args)
        {
            if (!condition) Write(LogType.Assert, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }

        internal static void Write(LogType type, object message)
        {
            // An exception logs as "Type: message", its stack trace beside it, as the engine does.
            string text;
            string stackTrace = string.Empty;
            if (message is Exception e)
            {
                text = e.GetType().Name + ": " + e.Message;
                stackTrace = e.StackTrace ?? string.Empty;
                if (e.InnerException != null)
                {
                    stackTrace += Environment.NewLine + "Rethrow as " + e.InnerException.GetType().Name + ": " + e.InnerException.Message + Environment.NewLine + e.InnerException.StackTrace;
                }
            }
            else
            {
                text = message == null ? "Null" : message.ToString();
            }

            lock (Gate)
            {
                TextWriter writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(text);
                if (stackTrace.Length > 0)
                {
                    writer.WriteLine(stackTrace);
                }

                writer.Flush();
            }

            Application.RaiseLogMessage(text, stackTrace, type);
        }
    }
}
