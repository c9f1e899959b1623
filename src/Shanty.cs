/*
 * Runs a crew sea-shanty player that keeps one shared playlist per ship in sync across clients
 * through each player's ZDO. Update thinks every 0.25 s and drives audio every call. Think reads
 * the playlist states the crew have published and adopts the oldest live one, or starts a new
 * shuffle. If this client leads, Lead advances it, and Write publishes it. Audio then plays the
 * current track from the shared start time on one ship source, plus one pitch-shifted voice layer
 * per singer. While the song fades in, a Harmony postfix lowers the game's music.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeaLegs
{
    [HarmonyPatch]
    internal static class Shanty
    {
        /// <summary>
        /// Every client reads and writes these ZDO keys on the players' ZDOs, so they must stay the
        /// same everywhere. A Born of 0 means no playlist is published.
        /// </summary>
        private const string KBorn = "SeaLegs_born";
        private const string KShip = "SeaLegs_ship";
        private const string KQueue = "SeaLegs_queue";
        private const string KIndex = "SeaLegs_index";
        private const string KStart = "SeaLegs_start";
        private const string KLen = "SeaLegs_len";
        private const string KLive = "SeaLegs_live";
        private const string KGen = "SeaLegs_gen";
        private const string KPool = "SeaLegs_pool";
        private const string KVoice = "SeaLegs_voicelevel";

        /// <summary>
        /// One snapshot of a ship's playlist. Queue holds '|'-joined track names, and Index points
        /// into it. Start and Live are times in milliseconds from Now(), and Gen counts changes
        /// made by the leader.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Creation time of the playlist. Among live states for the same ship, the earliest
            /// Born wins, so joiners converge on the oldest playlist.
            /// </summary>
            public long Born;
            public string Ship = "";
            public string Queue = "";
            public int Index;
            /// <summary>
            /// 0 means the current track has not been scheduled yet.
            /// </summary>
            public long Start;
            public float Len;
            /// <summary>
            /// Last time the leader confirmed that someone was singing. A state older than Timeout
            /// counts as dead.
            /// </summary>
            public long Live;
            /// <summary>
            /// Breaks ties between states with equal Born: the higher Gen, meaning more recently
            /// advanced, wins.
            /// </summary>
            public int Gen;
            /// <summary>
            /// Crew makeup the queue was shuffled for: 1, 2 or 3 as returned by Pool.
            /// </summary>
            public int Pool;

            public bool Same(State o)
            {
                // Field-wise equality, used by Write to skip republishing. A null argument
                // compares unequal, so the first Write always publishes.
                return o != null && Born == o.Born && Ship == o.Ship && Queue == o.Queue && Index == o.Index &&
                       Start == o.Start && Len == o.Len && Live == o.Live && Gen == o.Gen && Pool == o.Pool;
            }

            public State Copy()
            {
                // Every field is a value type or an immutable string, so the clone shares nothing
                // mutable.
                return (State)MemberwiseClone();
            }

            public string[] Names
            {
                // Splitting an empty string would yield one empty name, so an empty queue maps to
                // an empty array instead.
                get { return Queue.Length == 0 ? new string[0] : Queue.Split('|'); }
            }

            public string Track
            {
                get
                {
                    string[] names = Names;
                    // Null once Index has run past the queue; Lead reacts to that by reshuffling.
                    return Index >= 0 && Index < names.Length ? names[Index] : null;
                }
            }

            public string Next
            {
                get
                {
                    string[] names = Names;
                    // The following track, which Audio uses to preload its clips.
                    return Index + 1 >= 0 && Index + 1 < names.Length ? names[Index + 1] : null;
                }
            }
        }

        private static long Now()
        {
            // Network time in milliseconds, so all clients share a clock. Returns 0 without a
            // network instance.
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
        }

        private static long Timeout
        {
            // Floored at 5 s. For example, a ReshuffleSeconds of 2 still gives 5000 ms.
            get { return (long)(Mathf.Max(5f, Plugin.ReshuffleSeconds.Value) * 1000f); }
        }

        internal enum Voice
        {
            Auto,
            Bass,
            Baritone,
            Tenor,
            Alto,
            MezzoSoprano
        }

        internal static void Update()
        {
            // Turning the option off tears down every source at once instead of fading out.
            if (!Plugin.SongSound.Value)
            {
                StopAudio();
                return;
            }
            if (Time.time >= _nextThink)
            {
                _nextThink = Time.time + 0.25f;
                Think();
            }
            Audio();
        }

        // ---------- the shared playlist ----------

        private static State _me;
        /// <summary>
        /// Last state actually written to the ZDO. Write compares against it to avoid redundant
        /// network updates.
        /// </summary>
        private static State _written;
        private static float _nextThink;
        private static Ship _ship;
        /// <summary>
        /// Set together with _ship. Audio checks that _me still belongs to this ship before
        /// playing.
        /// </summary>
        private static string _shipId;
        private static int _singers;
        private static bool _leading;

        /// <summary>
        /// Clears the per-tick results first, so Audio goes silent whenever a tick ends early.
        /// </summary>
        private static void Think()
        {
            Player me = Player.m_localPlayer;
            _ship = null;
            _singers = 0;
            _leading = false;
            if (me == null || ZNet.instance == null)
            {
                return;
            }
            long now = Now();

            // A playlist nobody refreshed within Timeout is dropped, so the next song starts a
            // fresh shuffle.
            if (_me != null && now - _me.Live > Timeout)
            {
                Plugin.Debug("[shanty] nobody sang for " + Timeout / 1000L + " s: the playlist ends, the next song starts a new shuffle");
                _me = null;
            }
            WriteVoice(me);

            Ship ship = Ship.GetLocalShip();
            // Off the ship we still Write, so a dropped playlist gets withdrawn from the ZDO.
            if (me.IsDead() || ship == null || !Song.OnBoard(ship, me))
            {
                Write(me);
                return;
            }
            string sid = ShipId(ship);
            if (sid == null)
            {
                Write(me);
                return;
            }
            _ship = ship;
            _shipId = sid;
            _singers = Song.Singers(ship);

            State best = null;
            long bestId = 0L;
            List<Player> crew = Song.Players(ship);
            if (crew != null)
            {
                foreach (Player o in crew)
                {
                    if (o == null)
                    {
                        continue;
                    }
                    // Our own entry uses _me itself rather than a reread copy, so ReferenceEquals
                    // can later tell that we won.
                    State s = o == me ? _me : Read(Song.Zdo(o));
                    // Ignores states that are unpublished, belong to another ship, are empty, or
                    // are stale.
                    if (s == null || s.Ship != sid || s.Born <= 0L || s.Queue.Length == 0 || now - s.Live > Timeout)
                    {
                        continue;
                    }
                    long id = o.GetPlayerID();
                    // Ordering: earliest Born, then higher Gen, then lower player id. For example,
                    // Born 5000 beats 6000 regardless of Gen, and for two states with Born 5000
                    // and Gen 3, id 12 beats id 40.
                    if (best == null || s.Born < best.Born || (s.Born == best.Born && (s.Gen > best.Gen || (s.Gen == best.Gen && id < bestId))))
                    {
                        best = s;
                        bestId = id;
                    }
                }
            }

            if (best == null)
            {
                // A playlist is only started when someone is singing and the song library has
                // tracks. Shuffle can still yield an empty queue, and then nothing is kept.
                if (_singers > 0 && SongLib.HasAny)
                {
                    _me = new State();
                    _me.Born = now;
                    _me.Live = now;
                    _me.Ship = sid;
                    _me.Gen = 1;
                    Shuffle(ship, null);
                    Plugin.Debug("[shanty] new playlist for " + ship.name + ": " + _me.Queue.Replace("|", ", "));
                    if (_me.Queue.Length == 0)
                    {
                        _me = null;
                    }
                }
                else if (_me != null && _me.Ship != sid)
                {
                    _me = null;
                }
            }
            else
            {
                if (!ReferenceEquals(best, _me))
                {
                    if (_me == null || _me.Born != best.Born)
                    {
                        Plugin.Debug("[shanty] joined the playlist already playing on " + ship.name);
                    }
                    // A copy, so that our later edits never alter the state we read from another
                    // player.
                    _me = best.Copy();
                }
            }

            // Only the owner of the winning state, or the creator of a fresh one, drives the
            // playlist. Followers just mirror it.
            _leading = _me != null && (best == null || ReferenceEquals(best, _me) || bestId == me.GetPlayerID());
            if (_leading && _me != null)
            {
                Lead(ship, now);
            }
            Write(me);
        }

        private static void Lead(Ship ship, long now)
        {
            // Live is refreshed at most once a second. Each refresh changes the state and costs a
            // ZDO write.
            if (_singers > 0 && now - _me.Live > 1000L)
            {
                _me.Live = now;
            }
            string name = _me.Track;
            if (name == null)
            {
                Shuffle(ship, null);
                return;
            }
            // The track is scheduled only once its clip is loaded. An unknown or failed track is
            // skipped, and one still loading simply waits for a later tick.
            if (_me.Start == 0L)
            {
                SongLib.Track t = SongLib.Find(name);
                if (t == null || SongLib.HasFailed(t))
                {
                    Advance(ship, name);
                    return;
                }
                AudioClip c = SongLib.Get(t);
                if (c == null || !SongLib.Ready(t))
                {
                    return;
                }
                // The start lies 400 ms ahead, so Audio computes a negative position and stays
                // silent until then.
                _me.Start = now + 400L;
                _me.Len = c.length;
                _me.Gen++;
                Plugin.Debug("[shanty] leading: song " + (_me.Index + 1) + "/" + _me.Names.Length + " " + name);
                return;
            }
            // Advances once the clip length plus the configured gap has passed. For example, Start
            // 10000, Len 90.5 and a gap of 4 s give 10000 + 90500 + 4000 = 104500.
            if (now >= _me.Start + (long)(_me.Len * 1000f) + (long)(Plugin.SongGapSeconds.Value * 1000f))
            {
                Advance(ship, name);
            }
        }

        private static void Advance(Ship ship, string last)
        {
            _me.Index++;
            _me.Start = 0L;
            _me.Len = 0f;
            _me.Gen++;
            // Reshuffles at the end of the queue, or early if the crew's makeup no longer matches
            // the pool the queue was built for.
            if (_me.Index >= _me.Names.Length || Pool(ship) != _me.Pool)
            {
                if (_me.Index < _me.Names.Length)
                {
                    Plugin.Debug("[shanty] the crew changed: new shuffle for it");
                }
                // Passing the finished track keeps it from opening the new queue.
                Shuffle(ship, last);
            }
        }

        /// <summary>
        /// Returns 1 when only model 0 players are aboard and 2 when only model 1 players are.
        /// Otherwise it returns 3, including for an empty crew.
        /// </summary>
        private static int Pool(Ship ship)
        {
            bool boy = false;
            bool girl = false;
            List<Player> crew = Song.Players(ship);
            if (crew != null)
            {
                foreach (Player p in crew)
                {
                    ZDO z = Song.Zdo(p);
                    if (z == null)
                    {
                        continue;
                    }
                    if (z.GetInt(ZDOVars.s_modelIndex, 0) == 1)
                    {
                        girl = true;
                    }
                    else
                    {
                        boy = true;
                    }
                }
            }
            return boy && !girl ? 1 : girl && !boy ? 2 : 3;
        }

        /// <summary>
        /// Reused buffers that SongLib.ForCrew fills on each shuffle.
        /// </summary>
        private static readonly List<SongLib.Track> Sung = new List<SongLib.Track>();
        private static readonly List<SongLib.Track> Breaks = new List<SongLib.Track>();

        private static void Shuffle(Ship ship, string last)
        {
            int pool = Pool(ship);
            // Pool 3 passes true for both flags, pool 1 only the first, and pool 2 only the
            // second.
            SongLib.ForCrew(pool != 2, pool != 1, Sung, Breaks);
            Mix(Sung);
            Mix(Breaks);
            // Moves the track that just played from the front to the back, unless it is the only
            // sung track.
            if (last != null && Sung.Count > 1 && Sung[0].Name == last)
            {
                SongLib.Track t = Sung[0];
                Sung.RemoveAt(0);
                Sung.Add(t);
            }
            List<string> queue = new List<string>();
            int b = 0;
            for (int i = 0; i < Sung.Count; i++)
            {
                queue.Add(Sung[i].Name);
                // A break follows every second sung track, cycling through the breaks. For
                // example, sung A B C D E with breaks X Y gives A B X C D Y E.
                if (i % 2 == 1 && Breaks.Count > 0)
                {
                    queue.Add(Breaks[b++ % Breaks.Count].Name);
                }
            }
            // With no sung tracks, the queue is just the breaks.
            if (Sung.Count == 0)
            {
                foreach (SongLib.Track t in Breaks)
                {
                    queue.Add(t.Name);
                }
            }
            _me.Queue = string.Join("|", queue.ToArray());
            _me.Index = 0;
            _me.Start = 0L;
            _me.Len = 0f;
            _me.Pool = pool;
            // Bumps Gen so that the new queue outranks an older copy with the same Born.
            _me.Gen++;
        }

        private static void Mix(List<SongLib.Track> l)
        {
            // Fisher-Yates shuffle; Random.Range with int bounds excludes the upper bound, so j
            // falls in 0..i.
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                SongLib.Track t = l[i];
                l[i] = l[j];
                l[j] = t;
            }
        }

        private static string ShipId(Ship ship)
        {
            ZNetView view = ship.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // The ZDO id names the ship identically on every client, which makes it usable in the
            // shared state.
            return z == null ? null : z.m_uid.ToString();
        }

        private static State Read(ZDO z)
        {
            if (z == null)
            {
                return null;
            }
            // Born 0 is how Write withdraws a playlist, so such a ZDO reads as having none.
            long born = z.GetLong(KBorn, 0L);
            if (born <= 0L)
            {
                return null;
            }
            return new State
            {
                Born = born,
                Ship = z.GetString(KShip, ""),
                Queue = z.GetString(KQueue, ""),
                Index = z.GetInt(KIndex, 0),
                Start = z.GetLong(KStart, 0L),
                Len = z.GetFloat(KLen, 0f),
                Live = z.GetLong(KLive, 0L),
                Gen = z.GetInt(KGen, 0),
                Pool = z.GetInt(KPool, 3)
            };
        }

        private static void Write(Player p)
        {
            ZDO z = Song.Zdo(p);
            // Only the owner of a player's ZDO writes to it, so each client publishes just its own
            // state.
            if (z == null || !z.IsOwner())
            {
                return;
            }
            if (_me == null)
            {
                // Withdraws once by zeroing Born. The other keys stay, but Read ignores them.
                if (_written != null)
                {
                    z.Set(KBorn, 0L);
                    _written = null;
                }
                return;
            }
            if (_me.Same(_written))
            {
                return;
            }
            z.Set(KBorn, _me.Born);
            z.Set(KShip, _me.Ship);
            z.Set(KQueue, _me.Queue);
            z.Set(KIndex, _me.Index);
            z.Set(KStart, _me.Start);
            z.Set(KLen, _me.Len);
            z.Set(KLive, _me.Live);
            z.Set(KGen, _me.Gen);
            z.Set(KPool, _me.Pool);
            _written = _me.Copy();
        }

        // A virtual semitone level per character, for the pitch shifter.

        private static float _writtenVoice = NoVoice;

        /// <summary>
        /// Levels are in semitones. Auto uses the model: 4.5 for model 1 and 0 otherwise.
        /// </summary>
        private static float Level(Voice v, bool female)
        {
            switch (v)
            {
                case Voice.Bass: return -3f;
                case Voice.Baritone: return -1.5f;
                case Voice.Tenor: return 1.5f;
                case Voice.Alto: return 3f;
                case Voice.MezzoSoprano: return WomenSong;
                default: return female ? WomenSong : 0f;
            }
        }

        private static void WriteVoice(Player p)
        {
            ZDO z = Song.Zdo(p);
            if (z == null || !z.IsOwner())
            {
                return;
            }
            // The configured voice plus the fine tune. For example, Tenor with +0.5 gives 2.0.
            float level = Level(Plugin.VoiceType.Value, z.GetInt(ZDOVars.s_modelIndex, 0) == 1) + Plugin.VoiceFineTune.Value;
            // Also compares against the ZDO, so the level is rewritten if the ZDO holds a
            // different value than our cache.
            if (Mathf.Approximately(level, _writtenVoice) && Mathf.Approximately(z.GetFloat(KVoice, NoVoice), level))
            {
                return;
            }
            z.Set(KVoice, level);
            _writtenVoice = level;
            Plugin.Debug("[shanty] your voice: " + Plugin.VoiceType.Value + " (" + level.ToString("+0.0;-0.0") + ")");
        }

        /// <summary>
        /// Marks a player who never published a voice. ShiftFor treats anything up to -998 as
        /// unset.
        /// </summary>
        private const float NoVoice = -999f;
        private const float WomenSong = 4.5f;
        /// <summary>
        /// Pitch shift is capped at ±3 semitones.
        /// </summary>
        private const float MaxShift = 3f;

        private static float ShiftFor(Player o, SongLib.Track t)
        {
            ZDO z = Song.Zdo(o);
            float level = z != null ? z.GetFloat(KVoice, NoVoice) : NoVoice;
            // Without a published voice, a level comes from the model plus a per-id offset: (id %
            // 7 + 7) % 7 lies in 0..6, giving −1.5..+1.5. For example, id 10 gives 3, so the
            // offset is 0, and id −1 gives 6, so the offset is +1.5.
            if (level <= NoVoice + 1f)
            {
                long id = o.GetPlayerID();
                level = (z != null && z.GetInt(ZDOVars.s_modelIndex, 0) == 1 ? WomenSong : 0f) + (int)((id % 7 + 7) % 7 - 3) * 0.5f;
            }
            // Tracks of kind 'f' are measured from 4.5. For example, Bass (−3) on such a track
            // gives −7.5, clamped to −3. On other tracks the level is used as is.
            float shift = t.Kind == 'f' ? level - WomenSong : level;
            return Mathf.Clamp(shift, -MaxShift, MaxShift);
        }

        // ---------- the audio ----------

        private static AudioSource _main;
        /// <summary>
        /// Shared volume envelope from 0 to the song volume. It also scales the voice layers and
        /// the music ducking.
        /// </summary>
        private static float _fade;
        /// <summary>
        /// Born:Index key of the last announced song, so each song is shown once.
        /// </summary>
        private static string _shown;

        // Does any of our sources still hold `c`?
        internal static bool Uses(AudioClip c)
        {
            if (_main != null && _main.clip == c)
            {
                return true;
            }
            foreach (AudioSource s in Layers.Values)
            {
                if (s != null && s.clip == c)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Audio()
        {
            SongLib.Track track = null;
            AudioClip clip = null;
            double pos = -1.0;
            // Plays only for a scheduled playlist on the ship we are on.
            if (_ship != null && _me != null && _me.Ship == _shipId && _me.Start > 0L)
            {
                track = SongLib.Find(_me.Track);
                clip = SongLib.Get(track);
                if (clip != null)
                {
                    // Seconds since the shared start. It is negative during the 400 ms lead-in,
                    // which keeps the song silent.
                    pos = (Now() - _me.Start) / 1000.0;
                }
                SongLib.Track next = SongLib.Find(_me.Next);
                // Fetches the next track's clip and voice ahead of time, so Lead finds them ready.
                SongLib.Get(next);
                SongLib.Voice(next);
            }
            bool playing = clip != null && pos >= 0.0 && pos < clip.length - 0.05;

            float level = Mathf.Clamp01(Plugin.SongVolume.Value);
            float target = playing && _singers > 0 ? level : 0f;
            // The fade moves at level/1.5 per second, so a full fade takes about 1.5 s. For
            // example, a volume of 0.8 moves 0.53 per second. The 0.05 floor keeps very low
            // volumes moving.
            _fade = Mathf.MoveTowards(_fade, target, Time.deltaTime * Mathf.Max(0.05f, level) / 1.5f);

            if (playing)
            {
                // Recreated after boarding another ship, since the source hangs under the ship's
                // transform.
                if (_main == null || _main.transform.parent != _ship.transform)
                {
                    MakeMain(_ship);
                }
                if (_main.clip != clip)
                {
                    _main.Stop();
                    _main.clip = clip;
                    _main.time = (float)pos;
                    _main.Play();
                }
                else if (!_main.isPlaying)
                {
                    _main.time = (float)pos;
                    _main.Play();
                }
                else if (Mathf.Abs(_main.time - (float)pos) > 0.30f)
                {
                    _main.time = (float)pos;
                }
                if (_shown != _me.Born + ":" + _me.Index)
                {
                    _shown = _me.Born + ":" + _me.Index;
                    Show(track);
                }
            }
            else if (_main != null && _fade <= 0.001f && _main.isPlaying)
            {
                _main.Stop();
            }

            // The instrument volume applies to split or instrumental tracks. A sung, unsplit clip
            // plays at the full fade.
            float mine = (track != null && (track.Split || !track.Sung)) ? Mathf.Clamp01(Plugin.InstrumentVolume.Value) : 1f;
            if (_main != null)
            {
                _main.volume = _fade * mine;
            }

            AudioClip voice = null;
            if (playing && track.Sung && _fade > 0.001f)
            {
                // Split tracks have a separate voice clip. Otherwise the whole clip is layered,
                // and UpdateLayers quietens it to 0.35.
                voice = track.Split ? SongLib.Voice(track) : clip;
            }
            // A null voice makes UpdateLayers remove every layer.
            UpdateLayers(voice, track, (float)pos);
        }

        private static AudioSource NewSource(string name, Transform parent, Vector3 local)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = false;
            // Linear falloff between 10 and 70 m without Doppler. Output is routed to the AudioMan
            // group read through SfxMixer when that lookup works.
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 10f;
            s.maxDistance = 70f;
            s.dopplerLevel = 0f;
            AudioMan am = AudioMan.instance;
            if (am != null && SfxMixer != null)
            {
                s.outputAudioMixerGroup = SfxMixer.GetValue(am) as UnityEngine.Audio.AudioMixerGroup;
            }
            return s;
        }

        private static void MakeMain(Ship ship)
        {
            if (_main != null)
            {
                UnityEngine.Object.Destroy(_main.gameObject);
            }
            Vector3 at = Vector3.up * 2f;
            if (ship.m_mastObject != null)
            {
                // The mast position is converted into ship-local space, then raised 1.5 m. Without
                // a mast, the source sits 2 m above the ship's origin.
                at = ship.transform.InverseTransformPoint(ship.m_mastObject.transform.position) + Vector3.up * 1.5f;
            }
            _main = NewSource("SeaLegs_song", ship.transform, at);
            _main.spatialBlend = 0.5f;
            _main.priority = 40;
        }

        // ---------- the voices of the people on deck ----------

        private static readonly Dictionary<Player, AudioSource> Layers = new Dictionary<Player, AudioSource>();
        /// <summary>
        /// Holds the players to remove, so Layers is never modified while being enumerated.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();

        // Each voice is a little off the song, a different amount each.
        private static readonly float[] Lag = { 0f, 1f, -1f, 0.5f, -0.5f, 0.75f, -0.25f, 0.25f, -0.75f, 0.1f };

        private static void UpdateLayers(AudioClip clip, SongLib.Track track, float pos)
        {
            // Layers are kept only while there is a voice clip, and at most for the first cap
            // singers.
            List<Player> crew = clip != null ? Song.SingerList(_ship) : null;
            bool split = track != null && track.Split;
            // Split tracks get at least one layer even when MaxVoiceLayers is 0, since their voice
            // exists only in the layers.
            int cap = Mathf.Max(split ? 1 : 0, Plugin.MaxVoiceLayers.Value);

            Gone.Clear();
            foreach (KeyValuePair<Player, AudioSource> kv in Layers)
            {
                // A destroyed player or source compares equal to null in Unity, so its entry is
                // cleared here.
                if (kv.Key == null || kv.Value == null || crew == null || !crew.Contains(kv.Key) || crew.IndexOf(kv.Key) >= cap)
                {
                    Gone.Add(kv.Key);
                }
            }
            foreach (Player p in Gone)
            {
                AudioSource s;
                if (Layers.TryGetValue(p, out s) && s != null)
                {
                    UnityEngine.Object.Destroy(s.gameObject);
                }
                Layers.Remove(p);
            }
            if (crew == null)
            {
                return;
            }

            int on = Mathf.Min(crew.Count, cap);
            // Per-layer volume shrinks with the count raised to 0.35. For example, 4 layers give
            // 4^0.35 ≈ 1.62, so each plays at about 62%.
            float level = _fade * Mathf.Clamp01(Plugin.VoiceLayerVolume.Value) * (split ? 1f : 0.35f) / Mathf.Pow(Mathf.Max(1, on), 0.35f);
            for (int i = 0; i < crew.Count && i < cap; i++)
            {
                Player p = crew[i];
                AudioSource s;
                if (!Layers.TryGetValue(p, out s) || s == null)
                {
                    s = NewSource("SeaLegs_voice", p.transform, Vector3.up * 1.6f);
                    s.spatialBlend = 0.8f;
                    s.priority = 60;
                    s.gameObject.AddComponent<PitchShift>();
                    Layers[p] = s;
                }

                PitchShift shift = s.GetComponent<PitchShift>();
                if (shift != null)
                {
                    // Semitones become a frequency ratio: +3 gives 2^(3/12) ≈ 1.19.
                    shift.Ratio = Mathf.Pow(2f, ShiftFor(p, track) / 12f);
                }

                // Offsets span ±ChoirSpreadMs/2. For example, with 200 ms the second singer lags
                // 0.1 s and the third leads by 0.1 s.
                float at = pos - Mathf.Max(0f, Plugin.ChoirSpreadMs.Value) / 2000f * Lag[i % Lag.Length];
                // A layer lagging behind the start waits silently until its position turns
                // positive.
                if (at < 0f)
                {
                    if (s.isPlaying)
                    {
                        s.Stop();
                    }
                    continue;
                }
                if (s.clip != clip)
                {
                    s.Stop();
                    s.clip = clip;
                    s.time = at;
                    s.Play();
                }
                else if (!s.isPlaying)
                {
                    // A layer that finished near the clip's end is not restarted.
                    if (at < clip.length - 0.05f)
                    {
                        s.time = at;
                        s.Play();
                    }
                }
                else if (Mathf.Abs(s.time - at) > 0.15f)
                {
                    s.time = at;
                }
                s.volume = level;
            }
        }

        private static void Show(SongLib.Track t)
        {
            Plugin.Debug("[shanty] playing " + t.Name + (_leading ? " (you lead the playlist)" : ""));
            if (Plugin.ShowSongName.Value && MessageHud.instance != null && t != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    (t.Sung ? "Crew song: " : "Crew song (instrumental): ") + t.Title, 0, null, false, true);
            }
        }

        /// <summary>
        /// Destroys the main source and every layer and zeroes the fade, which also ends the music
        /// ducking.
        /// </summary>
        internal static void StopAudio()
        {
            if (_main != null)
            {
                UnityEngine.Object.Destroy(_main.gameObject);
                _main = null;
            }
            foreach (AudioSource s in Layers.Values)
            {
                if (s != null)
                {
                    UnityEngine.Object.Destroy(s.gameObject);
                }
            }
            Layers.Clear();
            _fade = 0f;
        }

        // ---------- the game's own music steps back while we sing ----------

        private static readonly FieldInfo MusicSource = AccessTools.Field(typeof(MusicMan), "m_musicSource");
        private static readonly FieldInfo SfxMixer = AccessTools.Field(typeof(AudioMan), "m_ambientMixer");

        /// <summary>
        /// Runs after MusicMan.UpdateMusic on each call and lowers the game's music in proportion
        /// to the fade.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
        private static void Duck(MusicMan __instance)
        {
            if (_fade <= 0.001f || MusicSource == null)
            {
                return;
            }
            AudioSource m = MusicSource.GetValue(__instance) as AudioSource;
            if (m != null)
            {
                float g = Mathf.Max(0.01f, Plugin.SongVolume.Value);
                // Interpolates from full volume to the configured fraction by how far the fade has
                // come. For example, SongVolume 0.8, fade 0.4 and a setting of 0.2 give 1 − 0.5 ×
                // 0.8 = 0.6.
                m.volume *= Mathf.Lerp(1f, Mathf.Clamp01(Plugin.GameMusicWhileSinging.Value), Mathf.Clamp01(_fade / g));
            }
        }
    }
}
