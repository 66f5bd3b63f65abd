// Replacement of BepInEx 5's log source: each line goes to the console and to LogOutput.log.
// Own code, written from what the plug-in calls.

using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (s_lock)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console line stays even when the log file can't be written.
                }
            }
        }
    }
}
