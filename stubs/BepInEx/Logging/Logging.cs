// Stand-in for BepInEx.Logging: log sources writing "[Level:Name] message" to the console, and
// keeping every line in Logger's list for the example host and the tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    /// <summary>A named log source; each call writes one line (thread-safe).</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() { }
    }

    /// <summary>The log hub: creates sources and keeps the lines written so far.</summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static readonly List<string> lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Whether lines also go to the console (true by default).</summary>
        public static bool WriteToConsole { get; set; } = true;

        /// <summary>A copy of every line written so far, oldest first, e.g. "[Info:Creature] ...".</summary>
        public static string[] GetLines() { lock (sync) return lines.ToArray(); }

        public static void ClearLines() { lock (sync) lines.Clear(); }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (sync)
            {
                lines.Add(line);
                if (WriteToConsole) Console.WriteLine(line);
            }
        }
    }
}
