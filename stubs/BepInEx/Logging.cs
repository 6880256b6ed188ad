// Stand-in for the BepInEx loader's logging part (BepInEx.Logging): log sources whose lines go, under one
// lock, to every registered listener as `[Level:Source] message`.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Values here run 0 to 5, unlike BepInEx, where LogLevel is a flags enum with None at 0, one
    /// bit per level and All.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        /// <summary>
        /// BepInEx pads both parts, the level to seven characters and the source name to ten; this
        /// stub does not.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Registered listeners; lock on this collection when changing it while others log.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            lock (Listeners)
                foreach (ILogListener listener in Listeners) listener.LogEvent(sender, eventArgs);
        }
    }
}
