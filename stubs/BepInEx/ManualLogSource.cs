// Stand-in for BepInEx's log source (the real loader cannot be had here): each call writes one
// "[Level  :Source] text" line to the console and flushes it.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Sync = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            var line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Sync)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
