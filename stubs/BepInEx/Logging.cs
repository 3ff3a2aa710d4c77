// Stand-in of the BepInEx mod loader (BepInEx.Logging): log sources, listeners, and the static Logger
// that routes every message of a registered source to every listener. The console listener (present from
// the start) prints each message as "[Level: Source] message" to standard output; the disk listener
// writes the same lines to a file (the Chainloader adds one for BepInEx/LogOutput.log).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>
        /// BepInEx pads the level and the source name into fixed-width columns here; this stub
        /// writes them unpadded, so a line reads like "[Error: Source] message".
        /// </summary>
        public override string ToString() => $"[{Level}: {Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        /// <summary>
        /// Unlike BepInEx's ManualLogSource, this stub has no LogFatal or LogDebug shortcut, so
        /// Fatal and Debug messages go through Log.
        /// </summary>
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        private static readonly object Gate = new();

        /// <summary>Receivers of every message of every source in <see cref="Sources"/>.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        /// <summary>Sources whose messages reach the listeners; adding one subscribes to it.</summary>
        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Gate)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (var listener in listeners)
            {
                try { listener.LogEvent(sender, args); }
                catch (Exception ex) { Console.Error.WriteLine("Log listener failed: " + ex.Message); }
            }
        }

        private sealed class SourceCollection : ICollection<ILogSource>
        {
            private readonly List<ILogSource> sources = new();

            public int Count { get { lock (Gate) return sources.Count; } }
            public bool IsReadOnly => false;

            public void Add(ILogSource item)
            {
                if (item == null) throw new ArgumentNullException(nameof(item));
                lock (Gate)
                {
                    if (sources.Contains(item)) return;
                    sources.Add(item);
                }
                item.LogEvent += Dispatch;
            }

            public bool Remove(ILogSource item)
            {
                lock (Gate)
                {
                    if (!sources.Remove(item)) return false;
                }
                item.LogEvent -= Dispatch;
                return true;
            }

            public void Clear()
            {
                foreach (var source in ToArray()) Remove(source);
            }

            public bool Contains(ILogSource item) { lock (Gate) return sources.Contains(item); }
            public void CopyTo(ILogSource[] array, int arrayIndex) { lock (Gate) sources.CopyTo(array, arrayIndex); }
            private ILogSource[] ToArray() { lock (Gate) return sources.ToArray(); }
            public IEnumerator<ILogSource> GetEnumerator() => ((IEnumerable<ILogSource>)ToArray()).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>Prints every message but Debug ones to standard output.</summary>
    public class ConsoleLogListener : ILogListener
    {
        private static readonly object Gate = new();

        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All & ~LogLevel.Debug;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (Gate) Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    /// <summary>Writes every message to a text file, one line per message.</summary>
    public class DiskLogListener : ILogListener
    {
        public DiskLogListener(string localPath)
        {
            string path = Path.IsPathRooted(localPath) ? localPath : Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
        }

        public TextWriter LogWriter { get; protected set; }

        /// <summary>
        /// This stub writes messages of every level and always starts a new file. BepInEx's disk
        /// listener also has a displayed level that filters what it writes, and an option to append
        /// to the existing log.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => LogWriter?.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
