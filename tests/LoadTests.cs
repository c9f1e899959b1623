// The load job: the config file written and read back, the songs folder, the patches, and the switch.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SeaLegs;
using Xunit;

/// <summary>
/// Most tests here run the example in a process of its own with a fresh temporary folder, so each
/// start reads and writes its own config file.
/// </summary>
public class LoadTests
{
    // A start of the example in its own process, as a user runs it.
    static string Start(string folder, string actions)
    {
        // dotnet runs Example.dll from the test output folder with the game folder as its
        // argument, quoted so paths with spaces survive.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" \"" + folder + "\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process p = Process.Start(info);
        // The actions go in as lines on standard input; closing it ends the input so the example
        // can finish.
        p.StandardInput.Write(actions);
        p.StandardInput.Close();
        // The output is read to the end before waiting, so a full output pipe cannot block the
        // child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static string ConfigFile(string folder) { return Path.Combine(folder, "BepInEx", "config", Plugin.GUID + ".cfg"); }

    [Fact]
    public void AStartWritesEveryEntryReadsEditsBackAndClampsThem()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sealegs-load-" + Guid.NewGuid().ToString("N"));
        string output = Start(folder, "wait 1\nlook\n");
        Assert.Contains("[Info   :" + Plugin.NAME + "] " + Plugin.NAME + " " + Plugin.VERSION + " loaded", output);
        Assert.Contains("boat: ", output);
        Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "SeaLegs", "songs", "README.txt")));

        string[] lines = File.ReadAllLines(ConfigFile(folder));
        // Counts the plugin's static non-public ConfigEntry<T> fields; each must yield exactly one
        // uncommented "key = value" line.
        int bound = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        Assert.Equal(bound, lines.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        // Sections are written in number order; Range is searched from the Rocks header on so that
        // only that section's entry is read.
        int rocks = Array.IndexOf(lines, "[3 - Rocks]");
        Assert.True(rocks > Array.IndexOf(lines, "[1 - General]"));
        Assert.Equal("Range = 30", lines.Skip(rocks).First(l => l.StartsWith("Range = ")));
        Assert.Contains("# Acceptable value range: From 10 to 150", lines);
        Assert.Contains("Style = Outline", lines);
        Assert.Contains("SingKey = K", lines);

        // An edit inside 10 to 150 is kept as written, while 500 is clamped to 150 and the clamped
        // value is written back on the next start.
        foreach ((string edited, string kept) in new[] { ("Range = 50", "Range = 50"), ("Range = 500", "Range = 150") })
        {
            File.WriteAllLines(ConfigFile(folder), lines.Select(l => l == "Range = 30" ? edited : l));
            Start(folder, "");
            Assert.Contains(kept, File.ReadAllLines(ConfigFile(folder)));
        }
    }

    [Fact]
    public void SwitchedOffTheFramesRunAndTheModDoesNothing()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sealegs-off-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(folder)));
        // A hand-written config holding only Enabled = false; every other entry falls back to its
        // default.
        File.WriteAllText(ConfigFile(folder), "[1 - General]\nEnabled = false\n");
        // Every feature is tried; the game itself still runs, so the boat still moves forward
        // under full sail.
        string output = Start(folder, "board\nkey K\ncrew 2 vibe\nat -1.1 0.5\nhelm\nspeed full\nwait 3\nlook\n");
        Assert.DoesNotContain("[message]", output);
        Assert.Contains("spots: none", output);
        Assert.Contains("streamers: 0 shown", output);
        Assert.Contains("marked 0 below", output);
        Assert.Matches("boat: forward [1-9]", output);
    }

    [Fact]
    public void ThePatchesAreApplied()
    {
        Assert.NotNull(Game.Host.Plugin);
        // The mod's postfix on Ship.GetSailForce is found by its owner, the plugin GUID.
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "GetSailForce"));
        Assert.Contains(info.Postfixes, p => p.owner == Plugin.GUID);
    }
}
