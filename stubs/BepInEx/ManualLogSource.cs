// Stand-in for BepInEx's ManualLogSource: keeps every line for tests and prints it to the console.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly List<string> _lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>A copy of the lines logged so far, as printed: "[Level  :Source] message".</summary>
        public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToArray(); } }

        public void LogFatal(object data) => Write("Fatal", data);
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (_lines) _lines.Add(line);
            System.Console.Out.WriteLine(line);
        }
    }
}
