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

    public static Host Host { get { return _host ??= Start(); } }

    // The songs the mod finds at its start: a split men's song, a song for any crew, an instrumental,
    // a lone half, and a women's song that does not decode.
    static Host Start()
    {
        string songs = Path.Combine(Folder, "BepInEx", "config", "SeaLegs", "songs");
        Directory.CreateDirectory(songs);
        foreach ((string name, float hz) in new[] { ("m_a_inst", 220f), ("m_a_vocals", 440f), ("d", 330f), ("i_b", 262f), ("m_e_vocals", 392f) })
            File.WriteAllBytes(Path.Combine(songs, name + ".wav"), Wav(hz, 8f));
        File.WriteAllText(Path.Combine(songs, "f_broken.wav"), "not a sound");
        return new Host(Folder);
    }

    // A sine as 16-bit mono PCM at 8000 Hz.
    public static byte[] Wav(float hz, float seconds)
    {
        const int rate = 8000;
        int n = (int)(seconds * rate);
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)(8000 * System.Math.Sin(2 * System.Math.PI * hz * i / rate)));
        return m.ToArray();
    }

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
