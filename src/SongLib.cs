/*
 * Builds a catalogue of crew songs from the plugin's songs folder and a user folder, filters it
 * for a given crew, and loads audio clips on demand. Scan must run first: it fills All and ByName,
 * and every other method reads them. Clip requests return null until a coroutine has finished
 * loading, so callers poll Get, Voice or Ready until a clip arrives. Paths that fail to load go
 * into Failed, which hides their tracks from ForCrew and Ready. After each load, Trim drops the
 * least recently requested clips until at most six remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace SeaLegs
{
    internal static class SongLib
    {
        /// <summary>
        /// One song, made from up to three files that share a base name; Kind comes from the file
        /// name prefix.
        /// </summary>
        internal class Track
        {
            public string Name;         // always lower-case
            public string Full;         // the whole song
            public string Inst;         // instruments alone
            public string Vocals;       // the voice alone
            public string Title;
            public char Kind;           // 'm' men, 'f' women, 'i' instrumental, 'x' any crew

            public bool Sung { get { return Kind != 'i'; } }
            public bool Split { get { return Inst != null && Vocals != null; } }
            /// <summary>
            /// A split song plays its instruments file; otherwise the whole song is used, then
            /// whichever single part exists, so Full plus Inst without Vocals gives Full.
            /// </summary>
            public string MainFile => Split ? Inst : (Full ?? Inst ?? Vocals);
            /// <summary>
            /// A song with only an _inst file, or only a _vocals file, is not playable and Scan
            /// drops it.
            /// </summary>
            public bool Playable => Full != null || Split;
        }

        private static readonly List<Track> All = new List<Track>();
        private static readonly Dictionary<string, Track> ByName = new Dictionary<string, Track>();
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, float> LastUse = new Dictionary<string, float>();
        /// <summary>
        /// Paths with a load coroutine running, so repeated requests start only one load.
        /// </summary>
        private static readonly HashSet<string> Loading = new HashSet<string>();
        /// <summary>
        /// Scan never clears this set, so a file that failed stays excluded until the game
        /// restarts.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private const int KeepClips = 6;

        internal static string UserFolder => Path.Combine(Paths.ConfigPath, "SeaLegs", "songs");

        /// <summary>
        /// Rebuilds the catalogue from scratch. The plugin folder is read before the user folder,
        /// so on a name clash the plugin's file takes each slot first.
        /// </summary>
        internal static void Scan(string pluginDir)
        {
            All.Clear();
            ByName.Clear();
            try
            {
                if (!Directory.Exists(UserFolder)) Directory.CreateDirectory(UserFolder);
                string readme = Path.Combine(UserFolder, "README.txt");
                // The readme is rewritten on every scan; if the folder cannot be prepared, the
                // scan still goes on with the warning logged.
                File.WriteAllText(readme,
                    "Put your own crew songs here (.mp3, .ogg or .wav).\r\n" +
                    "Start the file name with:\r\n" +
                    "  m_  sung by men       (example: m_my_shanty.mp3)\r\n" +
                    "  f_  sung by women     (example: f_my_song.ogg)\r\n" +
                    "  i_  instrumental, played as a breather after every two sung songs\r\n" +
                    "Files without one of these count as sung, for any crew.\r\n" +
                    "\r\n" +
                    "Best: split a sung song in two files, the instruments and the voice alone:\r\n" +
                    "  m_my_shanty_inst.mp3    and    m_my_shanty_vocals.mp3\r\n" +
                    "Then each singer on the boat sings the voice at their own pitch (VoiceType in the config).\r\n" +
                    "Free tools can split a song for you, such as Ultimate Vocal Remover or Demucs.\r\n" +
                    "\r\n" +
                    "The whole crew hears a song only if everyone has the same files.\r\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not prepare " + UserFolder + ": " + e.Message); }

            foreach (string root in new[] { Path.Combine(pluginDir, "songs"), UserFolder })
            {
                if (!Directory.Exists(root)) continue;
                foreach (string file in Directory.GetFiles(root))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".mp3" && ext != ".ogg" && ext != ".wav") continue;
                    string n = Path.GetFileNameWithoutExtension(file).ToLowerInvariant().Replace('|', '_');

                    // 0 is a whole song, 1 instruments, 2 voice. For example, "m_my_shanty_inst"
                    // becomes "m_my_shanty" with part 1. At most one suffix is stripped, and a
                    // name that is only the suffix is left whole so it never becomes empty.
                    int part = 0;
                    foreach (string suffix in new[] { "_inst", ".inst", "_instrumental", "_no_vocals" })
                        if (n.EndsWith(suffix) && n.Length > suffix.Length) { n = n.Substring(0, n.Length - suffix.Length); part = 1; break; }
                    if (part == 0)
                        foreach (string suffix in new[] { "_vocals", ".vocals", "_vocal", "_voice" })
                            if (n.EndsWith(suffix) && n.Length > suffix.Length) { n = n.Substring(0, n.Length - suffix.Length); part = 2; break; }

                    Track t;
                    if (!ByName.TryGetValue(n, out t))
                    {
                        // The prefix counts only with at least one character after it: "f_song"
                        // gives 'f' and the title "Song", "my_song" gives 'x' and "My Song", and
                        // "m_" alone gives 'x'.
                        char kind = n.Length > 2 && n[1] == '_' && "mfi".IndexOf(n[0]) >= 0 ? n[0] : 'x';
                        t = new Track { Name = n, Kind = kind, Title = MakeTitle(kind == 'x' ? n : n.Substring(2)) };
                        ByName[n] = t;
                        All.Add(t);
                    }
                    // The first file found for each slot wins, so a second file with the same base
                    // name and another extension is ignored.
                    if (part == 0 && t.Full == null) t.Full = file;
                    else if (part == 1 && t.Inst == null) t.Inst = file;
                    else if (part == 2 && t.Vocals == null) t.Vocals = file;
                }
            }

            // The loop walks backwards so that RemoveAt does not skip the next track. The warning
            // names _inst when the instruments are missing, and _vocals otherwise.
            for (int i = All.Count - 1; i >= 0; i--)
                if (!All[i].Playable)
                {
                    Plugin.Log.LogWarning("Song " + All[i].Name + " is missing its " + (All[i].Inst == null ? "_inst" : "_vocals") + " file; skipped");
                    ByName.Remove(All[i].Name);
                    All.RemoveAt(i);
                }

            int men = 0, women = 0, inst = 0, any = 0, split = 0;
            foreach (Track t in All)
            {
                if (t.Kind == 'm') men++; else if (t.Kind == 'f') women++; else if (t.Kind == 'i') inst++; else any++;
                if (t.Split) split++;
            }
            Plugin.Log.LogInfo("Crew songs: " + men + " men, " + women + " women, " + any + " any crew, " + inst + " instrumental (" + split + " split in voice + instruments)");
        }

        private static string MakeTitle(string s)
        {
            // Underscores and hyphens become spaces, empty words are dropped, and each word gets a
            // capital first letter: "my-shanty__two" becomes "My Shanty Two".
            string[] words = s.Replace('_', ' ').Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(" ", words);
        }

        /// <summary>
        /// Reads the comma-separated config list, lower-cased, with any extension removed, so
        /// "M_Song.mp3" matches the track name "m_song". Part suffixes such as _inst are not
        /// stripped, so entries must use the base name.
        /// </summary>
        private static HashSet<string> Disabled()
        {
            var set = new HashSet<string>();
            foreach (string s in (Plugin.DisabledSongs.Value ?? "").Split(','))
            {
                string t = s.Trim().ToLowerInvariant();
                if (t.Length > 0) set.Add(Path.GetFileNameWithoutExtension(t));
            }
            return set;
        }

        private static bool Broken(Track t)
        {
            // For split songs the vocals file must also be loadable, since MainFile is only the
            // instruments.
            return Failed.Contains(t.MainFile) || (t.Split && Failed.Contains(t.Vocals));
        }

        /// <summary>
        /// Fills the two lists passed in, after clearing them. Men's songs are left out only for a
        /// crew with women and no men, and women's songs the other way round. A mixed crew, or one
        /// with neither flag set, gets every sung song.
        /// </summary>
        internal static void ForCrew(bool men, bool women, List<Track> sung, List<Track> instrumental)
        {
            sung.Clear(); instrumental.Clear();
            var disabled = Disabled();
            foreach (Track t in All)
            {
                if (disabled.Contains(t.Name)) continue;
                if (Broken(t)) continue;
                if (t.Kind == 'i') { instrumental.Add(t); continue; }
                if (t.Kind == 'm' && !men && women) continue;
                if (t.Kind == 'f' && !women && men) continue;
                sung.Add(t);
            }
            // If filtering leaves no sung song, every enabled, working sung song is offered,
            // whatever the crew.
            if (sung.Count == 0)
                foreach (Track t in All)
                    if (t.Sung && !disabled.Contains(t.Name) && !Broken(t)) sung.Add(t);
        }

        internal static bool HasAny => All.Count > 0;

        internal static Track Find(string name)
        {
            Track t; return name != null && ByName.TryGetValue(name, out t) ? t : null;
        }

        internal static bool HasFailed(Track t) { return t != null && Broken(t); }

        internal static AudioClip Get(Track t) { return t == null ? null : Clip(t.MainFile); }
        internal static AudioClip Voice(Track t) { return t != null && t.Split ? Clip(t.Vocals) : null; }
        /// <summary>
        /// Calling this also starts any missing loads, and it turns true only once the main clip
        /// and, for split songs, the voice clip are both cached.
        /// </summary>
        internal static bool Ready(Track t) { return Get(t) != null && (!t.Split || Voice(t) != null); }

        private static AudioClip Clip(string path)
        {
            if (path == null || Failed.Contains(path)) return null;
            // The time is stamped even on a cache miss, so a clip that is still loading counts as
            // recently used when Trim runs.
            LastUse[path] = Time.time;
            AudioClip c;
            // Unity's overloaded null check makes a destroyed clip compare as null, so a clip
            // destroyed elsewhere is loaded again.
            if (Clips.TryGetValue(path, out c) && c != null) return c;
            // With no plugin instance no load starts, and a later call tries again.
            if (!Loading.Contains(path) && Plugin.Instance != null)
            {
                Loading.Add(path);
                Plugin.Instance.StartCoroutine(Load(path));
            }
            return null;
        }

        private static IEnumerator Load(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than .ogg or .wav is read as MPEG; Scan only admits .mp3 beside
            // those two.
            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : AudioType.MPEG;
            float t0 = Time.realtimeSinceStartup;
            string name = Path.GetFileName(path);
            // The local path is turned into a file URI so UnityWebRequest can read it.
            using (var www = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                yield return www.SendWebRequest();
                // The entry is removed whatever the outcome, so a failed path is then blocked only
                // by Failed.
                Loading.Remove(path);
                AudioClip c = null;
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try { c = DownloadHandlerAudioClip.GetContent(www); }
                    catch (Exception e) { Plugin.Log.LogWarning("Song " + name + ": " + e.Message); }
                }
                // A missing clip or a zero-length clip is treated as a failure, and the path is
                // never requested again.
                if (c == null || c.length <= 0f)
                {
                    Failed.Add(path);
                    Plugin.Log.LogWarning("Could not load the song " + path + (www.error != null ? ": " + www.error : ""));
                    yield break;
                }
                c.name = "Sea Legs " + name;
                Clips[path] = c;
                Plugin.Debug("[songs] loaded " + name + " (" + c.length.ToString("0") + " s) in " + (Time.realtimeSinceStartup - t0).ToString("0.00") + " s");
                // Trimming after the insert means the cache briefly holds one clip over the limit.
                Trim();
            }
        }

        private static void Trim()
        {
            // Evicts by the oldest LastUse time, with paths that have no stamp counting as time 0.
            // With seven clips cached, the one requested longest ago is dropped.
            while (Clips.Count > KeepClips)
            {
                string oldest = null;
                float oldestTime = float.MaxValue;
                foreach (string p in Clips.Keys)
                {
                    float t; if (!LastUse.TryGetValue(p, out t)) t = 0f;
                    if (t < oldestTime) { oldestTime = t; oldest = p; }
                }
                if (oldest == null) break;
                AudioClip c = Clips[oldest];
                Clips.Remove(oldest);
                // A clip that Shanty.Uses reports is only dropped from the cache, not destroyed;
                // the next request for it loads a fresh copy.
                if (c != null && !Shanty.Uses(c)) UnityEngine.Object.Destroy(c);
                Plugin.Debug("[songs] unloaded " + Path.GetFileName(oldest));
            }
        }
    }
}
