// Stand-in for BepInEx.Logging: log sources, levels and listeners. The host adds a console and
// a disk listener (BepInEx/LogOutput.log); tests add their own.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Every event reaches Logger.Listeners here, even from a source never added to
            // Logger.Sources, such as the "Unity Log" source made in the static constructor. In
            // BepInEx, a source's events reach the listeners only while that source is in
            // Logger.Sources.
            Logger.Dispatch(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static partial class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        static Logger()
        {
            var unity = new ManualLogSource("Unity Log");
            UnityEngine.Debug.LogReceived += (text, type) => unity.Log(
                type == UnityEngine.LogType.Warning ? LogLevel.Warning
                : type == UnityEngine.LogType.Log ? LogLevel.Info : LogLevel.Error, text);
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners) { listeners = new List<ILogListener>(Listeners).ToArray(); }
            foreach (ILogListener l in listeners) l.LogEvent(sender, args);
        }
    }

    public partial class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    public partial class DiskLogListener : ILogListener
    {
        private readonly StreamWriter m_writer;

        public DiskLogListener(string localPath)
        {
            string path = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            m_writer = new StreamWriter(path, false) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (m_writer) m_writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose() => m_writer.Dispose();
    }
}
