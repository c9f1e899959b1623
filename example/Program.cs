// The example: starts the mod in the stand-in game and plays the actions read from standard input.
using System;
using System.IO;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        Host host = new Host(Path.GetFullPath(args.Length > 0 ? args[0] : "game"));
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            if (line.Trim().Length == 0) continue;
            if (!host.Do(line.Trim(), System.Console.Out)) System.Console.Error.WriteLine("unknown action: " + line.Trim());
        }
        AudioDevice.Close();
        return 0;
    }
}
