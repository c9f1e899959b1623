// The host's part and no more: creates the plugin as the mod loader does, loads the world, runs the
// frames and plays the player's actions.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

public partial class Host
{
    public readonly World World;
    public readonly BaseUnityPlugin Plugin;

    public Host(string gameFolder)
    {
        Directory.CreateDirectory(gameFolder);
        Paths.GameRootPath = gameFolder;
        AudioDevice.Open(Path.Combine(gameFolder, "output.wav"));
        Plugin = LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Plugin.dll"));
        World = World.Load();
    }

    // As the mod loader does: the class marked [BepInPlugin] in the plugin's assembly, added to a game object.
    static BaseUnityPlugin LoadPlugin(string path)
    {
        foreach (Type t in Assembly.LoadFrom(path).GetTypes())
            if (t.GetCustomAttribute<BepInPlugin>() != null)
            {
                GameObject go = new GameObject("BepInEx_Manager");
                return (BaseUnityPlugin)go.AddComponent(t);
            }
        throw new InvalidOperationException("No plugin in " + path);
    }

    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    // One action; false when it is not known.
    public bool Do(string line, TextWriter output)
    {
        string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "wait": Frames.Run(Number(w[1])); return true;
            case "look": Look(output); return true;
            case "board": World.Board(); break;
            case "ashore": World.Ashore(); break;
            case "at": World.At(Number(w[1]), Number(w[2])); break;
            case "walk": Input.Press(KeyCode.W); break;
            case "sit": World.Sit(); break;
            case "helm": World.Helm(); break;
            case "speed": World.SetSpeed((Ship.Speed)Enum.Parse(typeof(Ship.Speed), w[1], true)); break;
            case "use": Input.Press(KeyCode.E); break;
            case "emote": World.Player.StartEmote(w[1]); break;
            case "crew": World.SetCrew(int.Parse(w[1]), w.Length > 2 ? w[2] : null); break;
            case "key":
                float held = w.Length > 2 ? Number(w[2]) : 0f;
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), held);
                Frames.Run(held);
                break;
            default: return false;
        }
        // The game takes each action in the next frame.
        Frames.Step();
        return true;
    }
}
