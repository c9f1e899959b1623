// Stand-in for BepInEx: the folders BepInEx works in.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // The game folder; the host sets it before it creates the plugin.
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}
