// Stand-in for BepInEx: a log source that writes its lines to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        // One line such as "[Info   :Sea Legs] text".
        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _name + "] " + data);
        }
    }
}
