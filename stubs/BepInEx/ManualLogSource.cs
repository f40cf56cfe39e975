// Stand-in for BepInEx: ManualLogSource, a named log source printed to standard output as "[Level:Source] text"; not the real library.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        void Log(string level, object data) { lock (Console.Out) Console.WriteLine($"[{level}:{SourceName}] {data}"); }
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
