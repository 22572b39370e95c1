// Stand-in for BepInEx.Logging (BepInEx can't be had here): log sources that print "[Level  :Source] text" to the
// console; every entry is also kept in Logger.History for tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            lock (Logger.History) Logger.History.Add(e);
            if (Logger.PrintToConsole) Console.WriteLine(e.ToString());
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Stub-only: every entry logged through any source, oldest first (cleared by StandInGame.Boot).</summary>
        public static readonly List<LogEventArgs> History = new List<LogEventArgs>();
        /// <summary>Stub-only: print entries to Console (on by default).</summary>
        public static bool PrintToConsole = true;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        /// <summary>Stub-only: the logged lines, formatted as printed.</summary>
        public static List<string> Lines() { lock (History) return History.ConvertAll(e => e.ToString()); }
    }
}
