// Stand-in for BepInEx (BepInEx.dll): ManualLogSource, a named log that prints to the console.
// Not the real mod loader.
using System;
using System.Text;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object ConsoleGate = new object();
        private static bool _encodingSet;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        // One line like the BepInEx console: "[Info   :Source] text".
        private void Write(string level, object data)
        {
            lock (ConsoleGate)
            {
                if (!_encodingSet)
                {
                    _encodingSet = true;
                    try
                    {
                        if (Console.OutputEncoding.CodePage != Encoding.UTF8.CodePage)
                        {
                            Console.OutputEncoding = new UTF8Encoding(false);
                        }
                    }
                    catch (Exception)
                    {
                        // Some hosts do not allow changing the console encoding; keep theirs.
                    }
                }
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
            }
        }
    }
}
