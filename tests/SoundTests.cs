// The crew song's sound: the song library, the shared playlist, the voices at their own pitch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SeaLegs;
using UnityEngine;
using Xunit;

public class SoundTests
{
    // The key a playlist field is published under on the player's ZDO.
    static string Key(string field) { return (string)typeof(Shanty).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue(); }

    /// <summary>
    /// Formats with two decimals in the invariant culture, so the expected text matches the log
    /// whatever the machine's locale; for example, 2^(3/12) ≈ 1.1892 becomes "1.19".
    /// </summary>
    static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Sends the console to a StringWriter while the action runs and returns what was written. The
    /// finally block puts the previous writer back even if the action throws, so a failing
    /// assertion inside does not leave later output captured.
    /// </summary>
    static string Logged(Action a)
    {
        TextWriter was = System.Console.Out;
        StringWriter o = new StringWriter();
        System.Console.SetOut(o);
        try { a(); }
        finally { System.Console.SetOut(was); }
        return o.ToString();
    }

    // Keeps the first channel of what reaches it: placed after PitchShift, it hears the shifted sound.
    class Tap : MonoBehaviour
    {
        public readonly List<float> Heard = new List<float>();
        /// <summary>
        /// The samples arrive interleaved, one per channel in each frame, so stepping by the
        /// channel count takes the first channel of each frame.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels) { for (int i = 0; i < data.Length; i += channels) Heard.Add(data[i]); }
    }

    [Fact]
    public void SingingAboardPlaysTheSharedPlaylistWithVoicesAtTheirPitchAndTheMusicDown()
    {
        Game.Fresh();
        Shanty.Voice voice = Plugin.VoiceType.Value;
        float reshuffle = Plugin.ReshuffleSeconds.Value;
        try
        {
            // Both settings are restored in the finally block, so later tests see the values they
            // had before.
            Plugin.VoiceType.Value = Shanty.Voice.Alto;
            // At its least, so that an earlier test's playlist ends while we wait ashore.
            Plugin.ReshuffleSeconds.Value = 0f;
            // The world is rebuilt after the settings change, so it starts from the new voice and
            // reshuffle time.
            Game.Fresh();
            Frames.Run(Plugin.ReshuffleSeconds.Value);
            int before = MessageHud.instance.m_shown.Count;
            Game.Do("board", "key K", "wait 6");
            // Single fails unless the look output has exactly one line starting "sound: "; this
            // line carries the song, voice and music details checked below.
            string sound = Game.Look().Split('\n').Single(l => l.StartsWith("sound: "));

            ZDO me = Song.Zdo(Game.World.Player);
            string[] queue = me.GetString(Key("KQueue"), "").Split('|');
            Assert.True(queue.Length >= 3);
            // Every third entry is instrumental and the others are sung: indexes 0 and 1 are sung,
            // 2 is not, 3 and 4 are sung, and so on.
            for (int i = 0; i < queue.Length; i++) Assert.Equal(i % 3 != 2, SongLib.Find(queue[i]).Sung);

            SongLib.Track t = SongLib.Find(queue[me.GetInt(Key("KIndex"), 0)]);
            // Exactly one crew-song message has appeared since boarding, and it names the track at
            // the published index.
            Assert.Equal(new[] { "Crew song: " + t.Title }, MessageHud.instance.m_shown.Skip(before).Where(m => m.StartsWith("Crew song")));
            Match main = Regex.Match(sound, @"SeaLegs_song playing Sea Legs (\S+) at ([\d.]+) s");
            Assert.Equal(Path.GetFileName(t.MainFile), main.Groups[1].Value);
            // The start is published in milliseconds, so the shared position is the current time
            // minus start/1000; for example, at 100.0 s with a start of 94000 the song should be
            // at 6.0 s, within 0.05 s either way.
            double shared = ZNet.instance.GetTimeSeconds() - me.GetLong(Key("KStart"), 0L) / 1000.0;
            Assert.InRange(double.Parse(main.Groups[2].Value, CultureInfo.InvariantCulture), shared - 0.05, shared + 0.05);
            // Alto sings three semitones up.
            Assert.Matches(@"SeaLegs_voice playing .*, pitch x" + Regex.Escape(F(Mathf.Pow(2f, 3f / 12f))), sound);
            // The game music is scaled by the singing factor rather than stopped.
            Assert.EndsWith("game music volume " + F(MusicMan.instance.m_musicVolume * Plugin.GameMusicWhileSinging.Value), sound.TrimEnd());

            using FileStream wav = new FileStream(Path.Combine(Game.Folder, "output.wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // FileShare.ReadWrite allows the file to be opened while another handle is still
            // writing to it. A nonzero byte among the last 8820 shows that sound is still reaching
            // the output.
            byte[] tail = new byte[8820];
            wav.Seek(-tail.Length, SeekOrigin.End);
            wav.ReadExactly(tail);
            Assert.Contains(tail, b => b != 0);
        }
        finally
        {
            Plugin.VoiceType.Value = voice;
            Plugin.ReshuffleSeconds.Value = reshuffle;
        }
    }

    // With "d" disabled, m_a is the only sung song, so every new playlist starts on the clip the last one played.
    [Fact]
    public void EachNewPlaylistNamesItsSongEvenOnTheClipJustHeard()
    {
        Game.Fresh();
        string disabled = Plugin.DisabledSongs.Value;
        float reshuffle = Plugin.ReshuffleSeconds.Value;
        try
        {
            // With d.wav disabled, the scan leaves m_a as the only sung track, so every playlist
            // begins with it.
            Plugin.DisabledSongs.Value = "d.wav";
            Plugin.ReshuffleSeconds.Value = 0f;
            // A second round makes the new playlist start on the clip the previous one ended on,
            // and the message must still appear.
            for (int round = 0; round < 2; round++)
            {
                Game.Fresh();
                Frames.Run(Plugin.ReshuffleSeconds.Value);
                int before = MessageHud.instance.m_shown.Count;
                Game.Do("board", "key K", "wait 6");
                Assert.Equal("m_a", Song.Zdo(Game.World.Player).GetString(Key("KQueue"), "").Split('|')[0]);
                Assert.Contains("Crew song: " + SongLib.Find("m_a").Title, MessageHud.instance.m_shown.Skip(before));
            }
        }
        finally
        {
            Plugin.DisabledSongs.Value = disabled;
            Plugin.ReshuffleSeconds.Value = reshuffle;
        }
    }

    [Fact]
    public void TheScanTellsTheKindByPrefixJoinsTheHalvesAndSkipsALoneHalf()
    {
        Game.Fresh();
        // The scan reads the folder holding the plugin assembly, and its console output is kept
        // for the log checks below.
        string log = Logged(() => SongLib.Scan(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)));
        SongLib.Track a = SongLib.Find("m_a");
        Assert.Equal(('m', "A", true), (a.Kind, a.Title, a.Split));
        Assert.Equal("m_a_inst.wav", Path.GetFileName(a.MainFile));
        // The kind characters of the three tracks, joined in order, must spell "fix".
        Assert.Equal("fix", new string(new[] { "f_broken", "i_b", "d" }.Select(n => SongLib.Find(n).Kind).ToArray()));
        // m_e has no _inst half and readme is not a song, so neither is found.
        Assert.Null(SongLib.Find("m_e"));
        Assert.Null(SongLib.Find("readme"));
        Assert.Contains("[Warning:" + Plugin.NAME + "] Song m_e is missing its _inst file; skipped", log);
        Assert.Contains("Crew songs: 1 men, 1 women, 1 any crew, 1 instrumental (1 split", log);
    }

    [Fact]
    public void AboardEveryoneFollowsTheOldestPlaylistThenTheFurthestThenTheLowestPlayerId()
    {
        Game.Fresh();
        Game.Do("board", "crew 2");
        // Writing this ship's id to each crewmate's ZDO marks them as aboard the same ship as the
        // player.
        string ship = Game.World.Ship.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
        ZDO me = Song.Zdo(Game.World.Player);
        // Born and Gen published by the first and the second crewmate, and whose playlist wins.
        foreach ((long born0, int gen0, long born1, int gen1, int winner) in new[] { (40L, 9, 30L, 1, 1), (20L, 1, 20L, 2, 1), (10L, 1, 10L, 1, 0) })
        {
            // Live for two more seconds, so that these playlists end soon after the test.
            long live = (long)(ZNet.instance.GetTimeSeconds() * 1000.0) - (long)(Plugin.ReshuffleSeconds.Value * 1000f) + 2000L;
            // The live time is now minus the reshuffle time plus 2000 ms. The cases go as follows:
            // born 40 against 30, so the older crewmate 1 wins; equal born with gen 1 against 2,
            // so the further crewmate 1 wins; and full ties, where the lower player id, crewmate
            // 0, wins.
            for (int i = 0; i < 2; i++)
            {
                ZDO z = Song.Zdo(Game.World.Crew[i]);
                z.Set(Key("KBorn"), i == 0 ? born0 : born1);
                z.Set(Key("KGen"), i == 0 ? gen0 : gen1);
                z.Set(Key("KShip"), ship);
                z.Set(Key("KQueue"), "q" + born0 + "_" + i);
                z.Set(Key("KLive"), live);
            }
            // Up to the think that takes a playlist up: the next one may lead it on.
            string was = me.GetString(Key("KQueue"), "");
            // At most 20 frames are stepped, stopping as soon as the player's queue changes.
            for (int f = 0; f < 20 && me.GetString(Key("KQueue"), "") == was; f++) Frames.Step();
            // Each round puts its born value in the queue name, so a queue left over from an
            // earlier round cannot pass.
            Assert.Equal("q" + born0 + "_" + winner, me.GetString(Key("KQueue"), ""));
        }
    }

    [Fact]
    public void ASongThatDoesNotDecodeIsLoggedSkippedAndNotTriedAgain()
    {
        Game.Fresh();
        SongLib.Track t = SongLib.Find("f_broken");
        // One frame is stepped inside the capture, so anything logged during that frame is caught
        // too.
        string log = Logged(() => { Assert.Null(SongLib.Get(t)); Frames.Step(); });
        Assert.Contains("Could not load the song " + t.Full, log);
        List<SongLib.Track> sung = new List<SongLib.Track>(), instrumental = new List<SongLib.Track>();
        // The failed track is left out of the lists that ForCrew fills.
        SongLib.ForCrew(false, true, sung, instrumental);
        Assert.DoesNotContain(sung, s => s.Name == t.Name);

        // A valid WAV is written over the broken file, yet Get still returns null with no new log
        // line: the failure is remembered and the file is not read again.
        File.WriteAllBytes(t.Full, Game.Wav(440f, 1f));
        log = Logged(() => { SongLib.Get(t); Frames.Step(); });
        Assert.Null(SongLib.Get(t));
        Assert.True(SongLib.HasFailed(t));
        Assert.DoesNotContain("Could not load", log);
    }

    [Fact]
    public void AVoiceLayerComesOutAtItsPitch()
    {
        Game.Fresh();
        // The first 4410 samples are skipped; a 441 Hz sine at 44100 Hz has 100 samples per cycle.
        const int rate = 44100, hz = 441, skip = rate / 10;
        float[] sine = new float[rate];
        for (int i = 0; i < rate; i++) sine[i] = Mathf.Sin(2f * Mathf.PI * hz * i / rate);
        foreach (float semitones in new[] { 3f, -3f })
        {
            GameObject go = new GameObject("sine");
            AudioSource s = go.AddComponent<AudioSource>();
            float ratio = Mathf.Pow(2f, semitones / 12f);
            // The ratio is 2^(±3/12), about 1.189 up or 0.841 down.
            go.AddComponent<PitchShift>().Ratio = ratio;
            Tap tap = go.AddComponent<Tap>();
            s.clip = AudioClip.Create("sine", rate, 1, rate, false);
            s.clip.SetData(sine, 0);
            s.volume = 0f;
            s.Play();
            Frames.Run(1f);
            // The object is destroyed after one second of frames, so the tap has stopped
            // collecting.
            UnityEngine.Object.Destroy(go);

            // The first tenth of a second fills the shifter's buffer.
            int crossings = 0;
            for (int i = skip + 1; i < tap.Heard.Count; i++) if (tap.Heard[i - 1] < 0f != tap.Heard[i] < 0f) crossings++;
            // A sine crosses zero twice per cycle, so half the crossings divided by the seconds of
            // samples kept gives the frequency; at ratio 1.189, about 524 Hz over 0.9 s gives
            // about 944 crossings.
            float heard = crossings / 2f / ((tap.Heard.Count - skip) / (float)rate);
            // The heard frequency divided by 441 must be within 0.02 of the ratio.
            Assert.InRange(heard / hz, ratio - 0.02f, ratio + 0.02f);
        }
    }
}
