using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SeaLegs
{
    /// <summary>
    ///  Singing and the song.
    ///
    ///  Press the sing key (or use a song emote) on a boat to start a song. While
    ///  somebody leads a song, crewmates who stand still on the deck or sit on the
    ///  boat join in on their own, unless they stopped singing themselves. Every
    ///  singer adds to the force in the sails, and to the oars at slow speed, up to
    ///  a maximum bonus.
    /// </summary>
    [HarmonyPatch]
    static class Song
    {
        // the game's slow speed setting, where the boat is rowed
        internal const int SlowSpeed = 2;

        static readonly string[] SongEmotes = { "vibe", "dance", "roar" };
        static readonly FieldInfo ShipPlayers = AccessTools.Field(typeof(Ship), "m_players");
        static readonly FieldInfo CharView = AccessTools.Field(typeof(Character), "m_nview");
        static readonly FieldInfo CharMove = AccessTools.Field(typeof(Character), "m_moveDir");

        static bool _singing;
        static string _emote = "";
        static float _nextSwitch;
        static GameObject _spot;          // where we hold you on the deck
        static float _stillSince = -1f;   // when you stood still on the deck
        static string _lastReason = "";

        // set while we sing along with somebody else's song, so only those who
        // started a song count as leading it
        internal static readonly int JoinedKey = "SeaLegs_joined".GetStableHashCode();
        internal static readonly int HelmKey = "SeaLegs_helmsing".GetStableHashCode();
        static readonly Dictionary<Ship, KeyValuePair<float, int>> Counted = new Dictionary<Ship, KeyValuePair<float, int>>();
        static int _shownCount = -1;

        static bool _started;     // you started this song (key, /vibe)
        static bool _optOut;      // you stopped it, until it ends
        static float _ledUntil;   // someone else on the boat is singing

        // loop
        // -----------------------------------------------------------------------

        internal static void Update()
        {
            Player p = Player.m_localPlayer;

            // logging off, a menu, a cutscene: nobody is singing
            ZDO zdo = Zdo(p);
            if (p == null || zdo == null)
            {
                _singing = false;
                DropSpot();
                return;
            }

            // anything that stands the player up takes you off the spot
            if (_spot != null && !Held(p)) DropSpot();

            Keys(p);
            Helm(p, zdo);
            Hint(p);

            string reason;
            bool want = ShouldSing(p, out reason);
            if (reason != _lastReason)
            {
                _lastReason = reason;
                Plugin.Debug("[song] " + (want ? "singing: " : "not singing: ") + reason);
            }

            // did something else replace our emote?
            string now = zdo.GetString(ZDOVars.s_emote, "");
            if (_singing && now != _emote) _singing = false;
            // The joined mark lasts only while we sing, so a later emote isn't taken for joining.
            if (!_singing && zdo.GetInt(JoinedKey, 0) != 0) zdo.Set(JoinedKey, 0);

            if (!want)
            {
                if (_singing) Stop();
                Release(p);
                return;
            }

            // If the game won't hold you on the deck, this frame plays nothing and Hold is tried
            // again later.
            if (!p.IsAttached() && !Hold(p))
                return;

            // a shout or a sit-down the game chose, without us: leave it be, and
            // try again once the player picks something else themselves
            if (!_singing && now != "")
                return;

            // A fresh emote is picked when a song starts and each time the current one runs out.
            if (!_singing || Time.time >= _nextSwitch)
                Play(zdo, Pick());
        }

        static bool ShouldSing(Player p, out string reason)
        {
            if (p.IsDead()) { reason = "dead"; _started = false; return false; }

            // rowing and steering leave no hands free for singing
            if (Rowing.IsRowing) { reason = "rowing"; _stillSince = -1f; return false; }
            // Steering ends a song you started. Rowing keeps it, so you sing again when you let
            // go.
            if (Plugin.Steering() != null) { reason = "you are steering"; _started = false; _stillSince = -1f; return false; }

            Ship ship = Ship.GetLocalShip();
            // Leaving the boat forgets both starting and stopping the song.
            if (ship == null || !OnBoard(ship, p)) { reason = "not on a boat"; _started = false; _optOut = false; _stillSince = -1f; return false; }

            if (Plugin.OnlyWhileSteered.Value && (ship.m_shipControlls == null || !ship.m_shipControlls.HaveValidUser()))
            { reason = "nobody is steering"; return false; }

            if (!_started)
            {
                if (!Led(ship, p))
                {
                    _optOut = false;   // nobody there: the next song is a choice of its own
                    reason = "nobody is singing (the sing key starts a song)";
                    return false;
                }
                // Stopping yourself lasts only until the leaders go quiet; the check above then
                // clears it.
                if (_optOut) { reason = "you stopped singing; waiting for this song to end"; return false; }
                if (!Plugin.AutoSing.Value) { reason = "AutoSing is off"; return false; }
            }

            if (p.IsAttached())
            {
                _stillSince = -1f;
                if (Held(p)) { reason = "held on the deck"; return Plugin.SingStanding.Value; }
                if (!Plugin.SingWhenSeated.Value) { reason = "seated, SingWhenSeated is off"; return false; }
                // only on the boat you are sitting on, not on another
                if (!p.IsAttachedToShip()) { reason = "seated, but not on the boat"; return false; }
                reason = "seated on the boat";
                return true;
            }

            if (!Plugin.SingStanding.Value) { reason = "SingStanding is off"; return false; }

            // on the deck of the boat you are riding, standing still
            if (p.GetStandingOnShip() != ship || !p.IsOnGround())
            { reason = "not standing on the deck"; _stillSince = -1f; return false; }
            // Without the move field, the player always counts as standing still.
            Vector3 move = CharMove != null ? (Vector3)CharMove.GetValue(p) : Vector3.zero;
            // A squared length of 0.01 is a move length of 0.1.
            if (move.sqrMagnitude > 0.01f || p.InAttack() || p.IsBlocking() || p.IsEncumbered())
            { reason = "moving on the deck"; _stillSince = -1f; return false; }

            if (_stillSince < 0f) _stillSince = Time.time;
            float wait = Plugin.StandStillSeconds.Value;
            // Example: a wait of 2 s after standing still at 10.0 s lets you sing from 12.0 s.
            if (Time.time - _stillSince < wait)
            { reason = "standing still, waiting " + wait.ToString("0.#") + " s"; return false; }

            reason = "standing still on the deck";
            return true;
        }

        // holds you on the deck with the configured animation while you sing
        static bool Hold(Player p)
        {
            Ship ship = p.GetStandingOnShip();
            if (ship == null) return false;

            // At most one spot exists at a time.
            DropSpot();
            _spot = new GameObject("SeaLegs_spot");
            // As a child of the ship, the spot moves with the boat.
            _spot.transform.SetParent(ship.transform, false);
            _spot.transform.position = p.transform.position;
            // Only the player's heading is kept, with no tilt.
            _spot.transform.rotation = Quaternion.Euler(0f, p.transform.rotation.eulerAngles.y, 0f);

            p.AttachStart(_spot.transform, null, false, false, true, Plugin.HoldAnimation.Value, Vector3.zero, null);

            foreach (Chair c in ship.GetComponentsInChildren<Chair>())
                Plugin.Debug("[song] this boat has a seat '" + c.name + "' with animation '" + c.m_attachAnimation + "'");

            Plugin.Debug("[song] holding you on the deck of " + ship.name + " (animation '" + Plugin.HoldAnimation.Value + "')");
            if (!p.IsAttached())
            {
                // the game refused the seat; try again once a little time has passed
                Plugin.Debug("[song] the game did not hold you; trying again later");
                DropSpot();
                // Restarts the standing-still wait, so the next try comes only after that delay.
                _stillSince = Time.time;
                return false;
            }
            return true;
        }

        static bool Held(Player p)
        {
            return _spot != null && p.IsAttached() && p.GetAttachPoint() == _spot.transform;
        }

        static void Release(Player p)
        {
            if (_spot == null) return;
            if (p != null && Held(p))
            {
                p.AttachStop();
                Plugin.Debug("[song] let go of you");
            }
            DropSpot();
        }

        static void DropSpot()
        {
            // Destroy takes effect later, so the field is nulled at once and Held fails from now
            // on.
            if (_spot != null) UnityEngine.Object.Destroy(_spot);
            _spot = null;
        }

        static string Pick()
        {
            // Negative weights count as 0, and with all weights at 0 the song is always vibe.
            int weight = Mathf.Max(0, Plugin.VibeWeight.Value) + Mathf.Max(0, Plugin.DanceWeight.Value) + Mathf.Max(0, Plugin.RoarWeight.Value);
            if (weight <= 0) return "vibe";
            // The upper bound is exclusive. With weights 3, 1 and 1, r is 0..4: 0–2 is vibe, 3 is
            // dance and 4 is roar.
            int r = UnityEngine.Random.Range(0, weight);
            string emote = r < Mathf.Max(0, Plugin.VibeWeight.Value) ? "vibe"
                         : r < Mathf.Max(0, Plugin.VibeWeight.Value) + Mathf.Max(0, Plugin.DanceWeight.Value) ? "dance" : "roar";
            // a single shout is a call, not a song
            if (emote == "roar" && _emote == "roar") emote = "vibe";
            return emote;
        }

        // the game's own emote message, so other players see and hear the same
        static void Play(ZDO zdo, string emote)
        {
            // Bumping the id makes other clients play the emote again, even when its name is the
            // same as before.
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, emote);
            zdo.Set(ZDOVars.s_emoteOneshot, true);
            // marked as joined unless you started the song yourself
            zdo.Set(JoinedKey, _started ? 0 : 1);
            _emote = emote; _singing = true;
            float min = Mathf.Max(1f, Plugin.EmoteMinSeconds.Value), max = Mathf.Max(min, Plugin.EmoteMaxSeconds.Value);
            // A roar always lasts 3.5 s. The minimum is at least 1 s and the maximum never below
            // it; a configured 0.5 to 0.2 becomes 1 to 1.
            _nextSwitch = Time.time + (emote == "roar" ? 3.5f : UnityEngine.Random.Range(min, max));
            Plugin.Debug("[song] emote " + emote);
        }

        internal static void Stop()
        {
            Release(Player.m_localPlayer);
            if (!_singing) return;
            _singing = false;
            ZDO zdo = Zdo(Player.m_localPlayer);
            // Clear the emote only if it is still ours. Anything the game put there since is left
            // alone.
            if (zdo == null || zdo.GetString(ZDOVars.s_emote, "") != _emote) return;
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, "");
            Plugin.Debug("[song] stopped");
        }

        // another sailor already singing, so there is no need to start one
        static bool Led(Ship ship, Player me)
        {
            List<Player> players = Players(ship);
            long helmsman = ship.m_shipControlls != null ? ship.m_shipControlls.GetUser() : 0;
            if (players != null) foreach (Player p in players)
            {
                // The helmsman only sings along through the helm flag and never leads. Joiners are
                // skipped by the joined mark below.
                if (p == null || p == me || p.GetPlayerID() == helmsman || p.IsDead()) continue;
                ZDO z = Zdo(p);
                if (z != null && z.GetInt(JoinedKey, 0) == 0
                    && Array.IndexOf(SongEmotes, z.GetString(ZDOVars.s_emote, "")) >= 0)
                { _ledUntil = Time.time + 4f; break; }
            }
            return Time.time < _ledUntil;
        }

        // the sing key starts or stops a song
        static void Keys(Player p)
        {
            if (!Plugin.SingKey.Value.IsDown() || HelmView.Busy()) return;
            Toggle(p, false);
        }

        static void Toggle(Player p, bool fromEmote)
        {
            if (Plugin.Steering() != null)
            {
                Say("At the helm you sing along when the crew sings.");
                return;
            }
            Ship ship = Ship.GetLocalShip();
            if (ship == null || !OnBoard(ship, p))
            {
                if (!fromEmote) Say("Get on a boat to start a song.");
                return;
            }
            // Using the emote again never stops a song; only the key does.
            if (!fromEmote && (_started || _singing))
            {
                _started = false; _optOut = true;
                Stop();
                Say("You stop singing.");
                Plugin.Debug("[song] you stopped the song (quiet until it ends)");
                return;
            }
            if (_started) return;
            _started = true; _optOut = false;
            // Moved 100 s into the past so the standing-still wait is already over, unless
            // StandStillSeconds is longer than that.
            _stillSince = Time.time - 100f;
            Say(Led(ship, p) ? "You join the song!" : "You start a song!");
            Plugin.Debug("[song] you started the song");
        }

        // a song emote used on a boat starts a song instead of playing once
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.StartEmote))]
        static bool StartEmote(Player __instance, string emote, ref bool __result)
        {
            // Other players, other emotes, or no boat or a helm below all leave the game's own
            // emote as it is.
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || Array.IndexOf(SongEmotes, emote) < 0)
                return true;
            Ship ship = Ship.GetLocalShip();
            if (ship == null || !OnBoard(ship, __instance) || Plugin.Steering() != null)
                return true;
            Toggle(__instance, true);
            // The original is skipped, so the emote does not also play once.
            __result = true;
            return false;
        }

        static Ship _boarded;

        static void Hint(Player p)
        {
            Ship ship = Ship.GetLocalShip();
            bool onBoard = ship != null && OnBoard(ship, p);
            if (!onBoard) { _boarded = null; return; }
            // The hint shows once for each boarding, not every frame.
            if (ship == _boarded) return;
            _boarded = ship;
            if (!Plugin.SingHint.Value || Plugin.Steering() != null || Led(ship, p)) return;
            Say("Press " + Plugin.SingKey.Value + " (or type /vibe) to start a sea shanty.");
        }

        // the helm marks the helmsman so crewmates know who is singing along
        static bool _helmSinging;
        static void Helm(Player p, ZDO zdo)
        {
            Ship helm = Plugin.Steering();
            bool want = helm != null && Plugin.HelmSings.Value && Led(helm, p);
            // The flag is also rewritten when the ZDO no longer holds the value we last set.
            if (want == _helmSinging && zdo.GetInt(HelmKey, 0) == (want ? 1 : 0)) return;
            _helmSinging = want;
            zdo.Set(HelmKey, want ? 1 : 0);
            Plugin.Debug("[song] " + (want ? "you sing along at the helm" : "you stop singing at the helm"));
        }

        static void Say(string msg)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, msg);
        }

        internal static ZDO Zdo(Character c)
        {
            if (c == null || CharView == null) return null;
            ZNetView nv = CharView.GetValue(c) as ZNetView;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        internal static List<Player> Players(Ship ship)
        {
            return ShipPlayers == null ? null : ShipPlayers.GetValue(ship) as List<Player>;
        }

        internal static bool OnBoard(Ship ship, Player p)
        {
            List<Player> list = Players(ship);
            return list != null && list.Contains(p);
        }

        // how many of the boat's crew are singing right now
        static float _lastBonusLog;
        internal static int Singers(Ship ship)
        {
            KeyValuePair<float, int> memo;
            // The sail and rowing patches ask on every physics step, so the count is reused for
            // 0.5 s. A singer who joins or leaves can show up to half a second late.
            if (Counted.TryGetValue(ship, out memo) && Time.time - memo.Key < 0.5f)
                return memo.Value;

            // count crew by the emote in their ZDO, so every client sees the same
            int n = 0;
            List<Player> players = Players(ship);
            long helmsman = ship.m_shipControlls != null ? ship.m_shipControlls.GetUser() : 0;
            if (players != null) foreach (Player p in players)
            {
                if (p == null || p.IsDead()) continue;
                ZDO zdo = Zdo(p);
                if (zdo != null && Sings(p, zdo, helmsman)) n++;
            }
            // Ships are never removed as keys, so the whole memo is dropped once it passes 20
            // boats. That keeps it small, at the cost of one recount each.
            if (Counted.Count > 20) Counted.Clear();
            Counted[ship] = new KeyValuePair<float, int>(Time.time, n);
            return n;
        }

        readonly static List<Player> SingerBuf = new List<Player>();
        internal static List<Player> SingerList(Ship ship)
        {
            // One shared list is cleared on every call, so a caller must not keep it across calls.
            SingerBuf.Clear();
            List<Player> players = ship != null ? Players(ship) : null;
            long helmsman = ship != null && ship.m_shipControlls != null ? ship.m_shipControlls.GetUser() : 0;
            if (players != null) foreach (Player p in players)
            {
                if (p == null || p.IsDead()) continue;
                ZDO zdo = Zdo(p);
                if (zdo != null && Sings(p, zdo, helmsman)) SingerBuf.Add(p);
            }
            return SingerBuf;
        }

        // the helmsman sings by the helm flag; the rest sing when their own
        // emote is one of the song emotes
        static bool Sings(Player p, ZDO z, long helmsman)
        {
            if (p.GetPlayerID() == helmsman)
                return z.GetInt(HelmKey, 0) == 1;
            return Array.IndexOf(SongEmotes, z.GetString(ZDOVars.s_emote, "")) >= 0;
        }

        internal static float Bonus(int singers)
        {
            // Negative settings count as 0. Example: 0.1 per singer with a cap of 0.3 gives 5
            // singers min(0.3, 0.5) = 0.3, so the sails pull ×1.3.
            return Mathf.Min(Mathf.Max(0f, Plugin.MaxBonus.Value), singers * Mathf.Max(0f, Plugin.BonusPerSinger.Value));
        }

        // more force in the sails
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        static void SailForce(Ship __instance, ref Vector3 __result)
        {
            if (!Plugin.Enabled.Value) return;
            int n = Singers(__instance);
            if (n <= 0) return;
            float bonus = Bonus(n);
            __result = __result * (1f + bonus);
            if (Plugin.DetailedLog.Value && Time.time - _lastBonusLog > 10f)
            { _lastBonusLog = Time.time; Plugin.Log.LogInfo("[song] " + n + " singing, sail force +" + Mathf.RoundToInt(bonus * 100f) + "%"); }
        }

        // at slow speed the boat is rowed: while the crew sings, the oars get
        // the same bonus as the sails, for this update only
        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyPrefix]
        static void SlowPre(Ship __instance, out float __state)
        {
            // The prefix scales the rowing force only for this one physics update; -1 means
            // nothing was changed and there is nothing to put back.
            __state = -1f;
            if (!Plugin.Enabled.Value || __instance.GetSpeedSetting() != Ship.Speed.Slow) return;
            int n = Singers(__instance);
            if (n <= 0) return;
            __state = __instance.m_backwardForce;
            // Example: m_backwardForce 0.5 and a bonus of 0.3 give 0.65 for this update. Without
            // the restore, the bonus would compound on every fixed update.
            __instance.m_backwardForce *= 1f + Bonus(n);
        }

        /// <summary>
        /// A finalizer runs even when CustomFixedUpdate throws, so the saved force always comes
        /// back.
        /// </summary>
        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyFinalizer]
        static void SlowFinal(Ship __instance, float __state)
        { if (__state >= 0f) __instance.m_backwardForce = __state; }

        // the helm sees the singing
        internal static void UpdateHelm(Ship ship)
        {
            // Leaving the helm resets the count, so the next time at the helm starts fresh.
            if (ship == null) { _shownCount = -1; return; }
            int n = Singers(ship);
            if (n == _shownCount) return;   // nobody has joined or left
            bool first = _shownCount < 0;
            _shownCount = n;
            // A first count of 0 right after taking the helm stays quiet; later changes to 0 are
            // reported.
            if (first && n == 0) return;    // silence at the start is nothing to say
            if (!Plugin.CrewMessage.Value || MessageHud.instance == null) return;
            string s = n != 0
                ? (n == 1 ? "1 crew member singing" : (n + " crew members singing")) + ": sail +" + Mathf.RoundToInt(Bonus(n) * 100f) + "%"
                : "The crew stopped singing";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, s);
        }
    }
}
