// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source writing to the console as
// BepInEx's console does, e.g. "[Info   :Minimap] text"; Lines keeps every line for the host.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Host-side: every line logged, in order (lock it to read while others may log).
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
