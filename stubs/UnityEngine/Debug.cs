// Stand-in for the Unity engine: Debug writes the log to standard output and error and raises Application.logMessageReceived.
using System;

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

    public static class Debug
    {
        private static readonly object Gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        internal static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate)
            {
                if (type == LogType.Log)
                {
                    Console.Out.WriteLine(text);
                    Console.Out.Flush();
                }
                else
                {
                    Console.Error.WriteLine(text);
                    Console.Error.Flush();
                }
            }

            Application.RaiseLogMessage(text, type == LogType.Exception ? message.ToString() : string.Empty, type);
        }
    }
}
