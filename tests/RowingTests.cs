// Side rowing: the spots on the deck, rowing through the use key, and the push the crew's sides add up to.
using System.Globalization;
using SeaLegs;
using UnityEngine;
using Xunit;

/// <summary>
/// Rowing is driven through the "at", "use" and "walk" actions; the crew's sides are written
/// straight to their ZDOs.
/// </summary>
public class RowingTests
{
    /// <summary>
    /// Searches only the ship's direct children; returns null when no child has that name.
    /// </summary>
    static Transform Part(World w, string name)
    {
        foreach (Transform t in w.Ship.transform) if (t.name == name) return t;
        return null;
    }

    static Rowing.Spot Spot(World w, string side) { return Part(w, "SeaLegs_row_" + side).GetComponent<Rowing.Spot>(); }

    /// <summary>
    /// Positive means the boat moves to its right, negative to its left.
    /// </summary>
    static float Sideways(World w) { return Vector3.Dot(w.Ship.GetComponent<Rigidbody>().linearVelocity, w.Ship.transform.right); }
    /// <summary>
    /// The side a player publishes: -1 left, 1 right, 0 not rowing.
    /// </summary>
    static int Side(Player p) { return Song.Zdo(p).GetInt(Rowing.RowKey); }

    static void StandAt(Rowing.Spot spot)
    {
        Vector3 p = spot.transform.localPosition;
        // Stands on the spot's local x and z, written with a dot decimal so the action parser
        // reads them whatever the locale.
        Game.Do(string.Format(CultureInfo.InvariantCulture, "at {0} {1}", p.x, p.z));
    }

    // Crewmates rowing: each publishes a side on their own ZDO, as their game would.
    static void Crew(World w, params int[] sides)
    {
        Game.Do("crew " + sides.Length);
        for (int i = 0; i < sides.Length; i++) Song.Zdo(w.Crew[i]).Set(Rowing.RowKey, sides[i]);
    }

    [Fact]
    public void UsingTheLeftSpotRowsTheBoatLeftUntilUsedAgain()
    {
        World w = Game.Fresh();
        Game.Do("board");
        StandAt(Spot(w, "left"));
        // Standing on the left spot shows its hover text, with E as the use key.
        Assert.Contains("hover \"Side rowing / [<color=yellow><b>E</b></color>] Row the boat to the left\"", Game.Look());

        Game.Do("use", "wait 3");
        // Using it attaches you to the hold point, publishes -1, and after three seconds moves the
        // boat left at least half RowSpeed, never past MaxRowSpeed.
        Assert.Contains("you: aboard yes, attached to SeaLegs_row_hold", Game.Look());
        Assert.Equal(-1, Side(w.Player));
        Assert.InRange(Sideways(w), -Plugin.MaxRowSpeed.Value, -0.5f * Plugin.RowSpeed.Value);

        // Using it again lets go and clears the side.
        Game.Do("use", "wait 1");
        Assert.Contains("you: aboard yes, attached to nothing", Game.Look());
        Assert.Equal(0, Side(w.Player));
        Assert.False(Rowing.IsRowing);
    }

    [Fact]
    public void TheSpotsSitInsideTheRailsAtTheRopesFeetAndMoveWithTheInset()
    {
        World w = Game.Fresh();
        float inset = Plugin.RowSpotInset.Value;
        try
        {
            Game.Do("board");
            Vector3 left = Spot(w, "left").transform.localPosition, right = Spot(w, "right").transform.localPosition;
            Transform rail = Part(w, "rail_right");
            // The rail's inner face is its centre minus half its width; the spot must sit 0.15 to
            // 0.3 m inside it, with 1 cm to spare.
            float inner = rail.localPosition.x - rail.GetComponent<BoxCollider>().size.x / 2f;
            // The rope's first point is its foot, where both spots line up along z.
            float ropeFoot = Part(w, "rope_right").GetComponent<LineRenderer>().GetPosition(0).z;
            Assert.InRange(right.x, inner - 0.3f, inner - 0.15f + 0.01f);
            Assert.Equal(-right.x, left.x, 3);
            Assert.Equal(ropeFoot, right.z, 3);
            Assert.Equal(ropeFoot, left.z, 3);
            Assert.Equal(World.DeckHeight, right.y, 3);
            Assert.Contains("left shown at", Game.Look());

            // Switched off the spots go; back on they are built again, moved in by the inset.
            Plugin.SideRowing.Value = false;
            Game.Do("wait 0.1");
            Assert.Contains("spots: none", Game.Look());
            // An inset of 0.5 moves each rebuilt spot 0.5 m toward the middle.
            Plugin.RowSpotInset.Value = 0.5f;
            Plugin.SideRowing.Value = true;
            Game.Do("wait 0.1");
            Assert.Equal(right.x - 0.5f, Spot(w, "right").transform.localPosition.x, 3);
            Assert.Equal(left.x + 0.5f, Spot(w, "left").transform.localPosition.x, 3);

            Game.Do("helm", "wait 0.1");
            // At the helm the spots are hidden, not removed.
            Assert.Contains("spots: left hidden at", Game.Look());
        }
        finally
        {
            Plugin.RowSpotInset.Value = inset;
            // Off and on again, so the spots are rebuilt at the restored inset for later tests.
            Plugin.SideRowing.Value = false;
            Game.Do("wait 0.1");
            Plugin.SideRowing.Value = true;
        }
    }

    [Fact]
    public void AHeldKeyOrAnotherUserDoesNotRowAndWalkingOrSwitchingOffLetsGo()
    {
        World w = Game.Fresh();
        Game.Do("crew 1", "board");
        Rowing.Spot right = Spot(w, "right");
        StandAt(right);
        // A held key and a crewmate's use are both refused, and neither starts rowing.
        Assert.False(right.Interact(w.Player, true, false));
        Assert.False(right.Interact(w.Crew[0], false, false));
        Assert.False(Rowing.IsRowing);

        Game.Do("use", "wait 0.1");
        Assert.Equal(1, Side(w.Player));
        // Walking off the spot lets go and clears the published side.
        Game.Do("walk", "wait 0.1");
        Assert.False(w.Player.IsAttached());
        Assert.Equal(0, Side(w.Player));

        try
        {
            Game.Do("use", "wait 0.1");
            Assert.True(Rowing.IsRowing);
            // Switching rowing off while rowing also lets go and clears the side.
            Plugin.SideRowing.Value = false;
            Game.Do("wait 0.1");
            Assert.False(w.Player.IsAttached());
            Assert.Equal(0, Side(w.Player));
        }
        finally { Plugin.SideRowing.Value = true; }
    }

    [Fact]
    public void ThePushStopsAtMaxSpeedAndOppositeSidesCancelUpToTheCountPerSide()
    {
        World w = Game.Fresh();
        Crew(w, 1, 1, 1, 1);
        // Four rowers would pass MaxRowSpeed without the cap, so the speed below shows the cap at
        // work.
        Assert.True(4 * Plugin.RowSpeed.Value > Plugin.MaxRowSpeed.Value);
        Game.Do("wait 8");
        Assert.InRange(Sideways(w), 0.8f * Plugin.MaxRowSpeed.Value, Plugin.MaxRowSpeed.Value);

        int max = Plugin.MaxRowers.Value;
        try
        {
            w = Game.Fresh();
            // With one rower counted per side, the three on the right count as one and cancel the
            // single left rower.
            Plugin.MaxRowers.Value = 1;
            Crew(w, 1, 1, 1, -1);
            Game.Do("wait 2");
            Assert.Equal(0f, Sideways(w), 3);
        }
        finally { Plugin.MaxRowers.Value = max; }
    }

    [Fact]
    public void TheHelmsmanIsNotCounted()
    {
        World w = Game.Fresh();
        ZDO ship = w.Ship.GetComponent<ZNetView>().GetZDO();
        try
        {
            Crew(w, -1);
            // A crewmate named as the ship's user is steering, so their left stroke adds nothing;
            // cleared, the stroke moves the boat left.
            ship.Set(ZDOVars.s_user, w.Crew[0].GetPlayerID());
            Game.Do("wait 1");
            Assert.Equal(0f, Sideways(w), 3);

            ship.Set(ZDOVars.s_user, 0L);
            Game.Do("wait 1");
            Assert.True(Sideways(w) < -0.3f * Plugin.RowSpeed.Value);
        }
        finally { ship.Set(ZDOVars.s_user, 0L); }
    }
}
