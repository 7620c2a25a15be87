// Stand-in for BepInEx's logging (BepInEx.Logging): a plain replacement written for the Birdheim example and tests.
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

    /// <summary>A named log source writing each line to the console as <c>[Info   :Source] text</c>.</summary>
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            lock (s_lock)
            {
                Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
                Console.Out.Flush();
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
