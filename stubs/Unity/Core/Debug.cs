// Stand-in for the Unity engine: Debug writes its messages where the host says (the console by
// default) and keeps them for the host. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>The player plays a release build.</summary>
        public static bool isDebugBuild => false;

        internal static readonly List<(LogType type, string message)> History = new List<(LogType, string)>();

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            lock (History) History.Add((type, text));
            string prefix = type == LogType.Log ? "" : type + ": ";
            EngineHost.LogWriter?.WriteLine(prefix + text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
    }
}
