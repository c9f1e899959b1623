// Crew singing: the sing key, joining a crewmate's song, the sail and oar bonus, the helm's message.
using System;
using BepInEx.Configuration;
using SeaLegs;
using UnityEngine;
using Xunit;

/// <summary>
/// Song state is read from each player's ZDO, and messages from the HUD's shown list, which Fresh
/// empties.
/// </summary>
public class SongTests
{
    /// <summary>
    /// The emotes that count as singing.
    /// </summary>
    static readonly string[] SongEmotes = { "vibe", "dance", "roar" };

    static World Fresh()
    {
        World w = Game.Fresh();
        MessageHud.instance.m_shown.Clear();
        return w;
    }

    static string Emote(Player p) { return Song.Zdo(p).GetString(ZDOVars.s_emote); }
    static bool Sings(Player p) { return Array.IndexOf(SongEmotes, Emote(p)) >= 0; }
    static bool Joined(Player p) { return Song.Zdo(p).GetInt(Song.JoinedKey) == 1; }
    static string AttachedTo(Player p) { return p.IsAttached() ? p.GetAttachPoint().name : "nothing"; }
    static float StandStill { get { return Plugin.StandStillSeconds.Value; } }

    [Fact]
    public void TheSingKeyStartsAndStopsASongOnTheBoatOnly()
    {
        World w = Fresh();
        // Ashore the key only tells you to board; a vibe emote ashore stays a plain emote.
        Game.Do("key K");
        Assert.Contains("Get on a boat to start a song.", MessageHud.instance.m_shown);
        Game.Do("emote vibe");
        Assert.Equal("vibe", Emote(w.Player));
        Game.Do("walk", "board", "key K");
        // On board, after standing still for StandStillSeconds the song starts and you are put on
        // SeaLegs_spot.
        Frames.Run(StandStill + 0.5f);
        Assert.Contains("Press " + Plugin.SingKey.Value + " (or type /vibe) to start a sea shanty.", MessageHud.instance.m_shown);
        Assert.Contains("You start a song!", MessageHud.instance.m_shown);
        Assert.Matches("you: aboard yes, attached to SeaLegs_spot, steering no, emote (vibe|dance|roar)", Game.Look());

        // The key again stops the song, detaches you and clears the emote.
        Game.Do("key K");
        Assert.Contains("You stop singing.", MessageHud.instance.m_shown);
        Assert.Contains("you: aboard yes, attached to nothing, steering no, emote none", Game.Look());

        Fresh();
        // A song emote on board starts a song the same way.
        Game.Do("board", "emote dance");
        Frames.Run(StandStill + 0.5f);
        Assert.Contains("You start a song!", MessageHud.instance.m_shown);
        Assert.True(Sings(w.Player));
    }

    [Fact]
    public void ACrewSongIsJoinedSeatedAtOnceAndStandingAfterTheWait()
    {
        World w = Fresh();
        // Seated, you join the crew's song within a tenth of a second.
        Game.Do("board", "sit", "crew 2 vibe", "wait 0.1");
        Assert.Equal("bench", AttachedTo(w.Player));
        Assert.True(Sings(w.Player) && Joined(w.Player));

        Game.Do("walk");
        // Standing, 0.3 s short of the wait you are still out; 0.6 s later, 0.3 s past it, you are
        // in.
        Frames.Run(StandStill - 0.3f);
        Assert.False(Sings(w.Player) || Joined(w.Player) || w.Player.IsAttached());
        Game.Do("wait 0.6");
        Assert.Equal("SeaLegs_spot", AttachedTo(w.Player));
        Assert.True(Sings(w.Player) && Joined(w.Player));

        // Stopping yourself lasts until the crew's song ends; the next song is joined again.
        Game.Do("key K");
        // Stopping yourself holds while the crew keeps singing; after the crew stops and starts
        // anew you join again.
        Frames.Run(StandStill + 1f);
        Assert.False(Sings(w.Player));
        Game.Do("crew 0", "wait 5", "crew 2 vibe");
        Frames.Run(StandStill + 0.5f);
        Assert.True(Sings(w.Player));
    }

    [Fact]
    public void EachSwitchKeepsYouOutOfTheCrewSong()
    {
        Fresh();
        // Each entry is flipped from its current value, with the place to stand for it; any one
        // flip must keep you out of the song.
        var cases = new[] { (Plugin.AutoSing, "sit"), (Plugin.SingWhenSeated, "sit"),
            (Plugin.SingStanding, "at 0 2"), (Plugin.OnlyWhileSteered, "sit") };
        for (int i = 0; i < cases.Length; i++)
        {
            (ConfigEntry<bool> entry, string where) = cases[i];
            bool was = entry.Value;
            try
            {
                entry.Value = !was;
                World w = Fresh();
                Game.Do("board", where, "crew 2 vibe");
                Frames.Run(StandStill + 0.5f);
                Assert.False(Sings(w.Player), "switch " + i);
            }
            finally { entry.Value = was; }
        }
    }

    // Forward speed after two seconds from rest; the water drag is linear, so speeds compare as forces.
    static float Forward(Ship.Speed speed, int singers)
    {
        World w = Fresh();
        Game.Do("crew " + singers + " vibe");
        w.Ship.SetSpeedSetting(speed);
        Frames.Run(2f);
        return Vector3.Dot(w.Ship.GetComponent<Rigidbody>().linearVelocity, w.Ship.transform.forward);
    }

    [Fact]
    public void SingersAddToTheSailForceUpToMaxBonus()
    {
        float plain = Forward(Ship.Speed.Full, 0);
        Assert.True(plain > 0f);
        // Three and four singers both reach the cap, so each ratio is 1 + MaxBonus.
        Assert.Equal(1f + Plugin.MaxBonus.Value, Forward(Ship.Speed.Full, 3) / plain, 3);
        Assert.Equal(1f + Plugin.MaxBonus.Value, Forward(Ship.Speed.Full, 4) / plain, 3);
        float max = Plugin.MaxBonus.Value;
        try
        {
            Plugin.MaxBonus.Value = 1f;
            // With the cap at 1, four singers give 4 × BonusPerSinger, as long as that stays at or
            // below 1.
            Assert.Equal(1f + 4 * Plugin.BonusPerSinger.Value, Forward(Ship.Speed.Full, 4) / plain, 3);
        }
        finally { Plugin.MaxBonus.Value = max; }
    }

    [Fact]
    public void AtSlowTheOarsGetTheBonusForEachStepOnly()
    {
        World w = Fresh();
        // The oar force is read before and after to show the field itself is left as it was.
        float oars = w.Ship.m_backwardForce;
        float plain = Forward(Ship.Speed.Slow, 0);
        Assert.True(plain > 0f);
        Assert.Equal(1f + Plugin.MaxBonus.Value, Forward(Ship.Speed.Slow, 3) / plain, 3);
        Assert.Equal(oars, w.Ship.m_backwardForce);
    }

    [Fact]
    public void TheHelmsmanSingsAlongAndIsToldHowManySing()
    {
        World w = Fresh();
        // At the helm the key only explains that you sing along.
        Game.Do("board", "helm", "key K");
        Assert.Contains("At the helm you sing along when the crew sings.", MessageHud.instance.m_shown);

        Game.Do("crew 1 vibe", "wait 1");
        // Singing along sets HelmKey, and the helmsman counts among the two singers named in the
        // message.
        Assert.Equal(1, Song.Zdo(w.Player).GetInt(Song.HelmKey));
        Assert.Equal(2, Song.Singers(w.Ship));
        Assert.Contains("2 crew members singing: sail +" + Mathf.RoundToInt(Song.Bonus(2) * 100f) + "%", MessageHud.instance.m_shown);

        // Six seconds after the crew stops, HelmKey is cleared and the last message says the crew
        // stopped.
        Game.Do("crew 0", "wait 6");
        Assert.Equal(0, Song.Zdo(w.Player).GetInt(Song.HelmKey));
        Assert.Equal("The crew stopped singing", MessageHud.instance.m_shown[^1]);
    }
}
