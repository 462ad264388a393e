// Stand-in for BepInEx.Logging (BepInEx is not available here): log sources whose lines go to the host.
using System;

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

    public static partial class Logger
    {
        private static readonly object Gate = new object();

        /// <summary>Receives every formatted log line; the host or tests may replace it.</summary>
        public static Action<string> Sink = line => Console.Out.WriteLine(line);

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        /// <summary>Formats one line as "[Level  :Source] text" and hands it to Sink.</summary>
        public static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + source + "] " + (data == null ? "null" : data.ToString());
            Action<string> sink = Sink;
            if (sink == null) return;
            lock (Gate) sink(line);
        }

        private static string LevelName(LogLevel level)
        {
            // A combined level is named after its most severe flag.
            for (int bit = 1; bit <= (int)LogLevel.Debug; bit <<= 1)
                if (((int)level & bit) != 0) return ((LogLevel)bit).ToString();
            return level.ToString();
        }
    }

    public partial class ManualLogSource : IDisposable
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() { }
    }
}
