// The mod started once for the whole test run, as the example starts it: Plugin.Awake patches each time
// it runs and the mod keeps its state in static fields, so the tests share this start and run one at a time.
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "sealegs-tests-" + System.Environment.ProcessId);
    static Host _host;

    public static Host Host { get { return _host ??= new Host(Folder); } }
    public static World World { get { return Host.World; } }

    // Back to the start: ashore, no crew, the boat still at its place, the last song over.
    public static World Fresh()
    {
        World w = World;
        w.Ashore();
        w.SetCrew(0, null);
        w.Ship.SetSpeedSetting(Ship.Speed.Stop);
        w.Ship.transform.position = new Vector3(0f, 30f, 0f);
        w.Ship.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        Frames.Run(5f);
        return w;
    }

    public static string Look()
    {
        StringWriter o = new StringWriter();
        Host.Look(o);
        return o.ToString();
    }

    public static void Do(params string[] actions)
    {
        foreach (string a in actions) Host.Do(a, TextWriter.Null);
    }
}
