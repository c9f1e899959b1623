// Rock silhouettes at the helm: the pick (band, exclusions, search ahead) and what the camera's buffer draws.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SeaLegs;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// Rocks are placed relative to the water level and the rock band (RockDepth below, RockAboveHeight
/// above) and checked through the camera's recorded command buffers.
/// </summary>
public class RockTests
{
    static float Water { get { return ZoneSystem.instance.m_waterLevel; } }

    /// <summary>
    /// The "rocks: " line of the status report.
    /// </summary>
    static string RockLine() { return Game.Look().Split('\n').First(l => l.StartsWith("rocks: ")); }

    /// <summary>
    /// Color is a struct, so the caller's colour is left as it was; the result builds the expected
    /// colour text.
    /// </summary>
    static Color Alpha(Color c, float a) { c.a = a; return c; }

    // A rock of the game's own: a collider on the static_solid layer at `at`.
    static T Rock<T>(List<GameObject> made, Vector3 at, Transform parent = null) where T : Collider
    {
        // The index in the name lets a failing assertion say which rock it was.
        GameObject go = new GameObject("test rock " + made.Count);
        made.Add(go);
        go.layer = LayerMask.NameToLayer("static_solid");
        // Parented before the position is set, so `at` is a world position even for a rock hung
        // under the ship.
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    static Collider Rock(List<GameObject> made, Vector3 at, float size = 1f, Transform parent = null)
    {
        BoxCollider box = Rock<BoxCollider>(made, at, parent);
        box.size = Vector3.one * size;
        return box;
    }

    /// <summary>
    /// Unity destroys objects at the end of the frame, so one frame is stepped before the next test
    /// sees the scene.
    /// </summary>
    static void Gone(List<GameObject> made)
    {
        foreach (GameObject go in made) Object.Destroy(go);
        Frames.Step();
    }

    // Drawn by the rock buffer in the last frame: a mesh drawn where the collider is.
    static bool Drawn(Collider c)
    {
        // True when any buffer on the main camera drew a mesh whose bounds centre, moved by the
        // draw matrix, lies within 1 cm of the collider's bounds centre.
        return Camera.main.CommandBuffers.SelectMany(a => a.Buffer.Commands).Any(d => d.Kind == RecordedCommandKind.DrawMesh
            && Vector3.Distance(d.Matrix.MultiplyPoint3x4(d.Mesh.bounds.center), c.bounds.center) < 0.01f);
    }

    [Fact]
    public void AtTheHelmTheRocksAheadAreMarkedAndRingedInTheConfiguredColoursAndNothingOffIt()
    {
        Game.Fresh();
        Game.Do("board", "helm", "speed full", "wait 2");
        // Rings use the fill opacity times 2.5, capped at 1: an opacity of 0.2 gives rings at 0.5,
        // and 0.4 or more gives 1.
        float ring = Mathf.Min(1f, Plugin.RockOpacity.Value * 2.5f);
        // The world's own rocks: two below and two above the water, and with the Outline style no
        // fills, only rings in the above and below colours.
        Assert.Equal("rocks: Sea Legs rocks: marked 2 below and 2 above the water; fills 0; rings 2 "
            + Alpha(Plugin.RockAboveColor.Value, ring) + " " + Alpha(Plugin.RockColor.Value, ring), RockLine());

        // Leaving the helm clears every mark; the later "helm" steps with silhouettes off must not
        // bring any back.
        Game.Do("helm", "wait 1");
        Assert.Contains("marked 0 below and 0 above the water; fills 0; rings 0", RockLine());
        try
        {
            Plugin.RockSilhouettes.Value = false;
            Game.Do("helm", "wait 1");
            Assert.Contains("marked 0 below and 0 above the water; fills 0; rings 0", RockLine());
        }
        finally { Plugin.RockSilhouettes.Value = true; }
    }

    [Fact]
    public void OnlyShapesReachingIntoTheBandArePickedAndUnbakedOnesOnlyUnderAMetreAboveTheWater()
    {
        Game.Fresh();
        float depth = Plugin.RockDepth.Value, above = Plugin.RockAboveHeight.Value;
        List<GameObject> made = new List<GameObject>();
        try
        {
            // Each box is 1 m unless sized: deep's top is 1 m under the band, reaching's 3 m box
            // pokes 0.5 m into it, inside sits mid-band, and high's bottom is 1 m over the top.
            Collider deep = Rock(made, new Vector3(-6f, Water - depth - 1.5f, 10f));
            Collider reaching = Rock(made, new Vector3(-3f, Water - depth - 1f, 10f), 3f);
            Collider inside = Rock(made, new Vector3(0f, Water - depth * 0.5f, 10f));
            Collider high = Rock(made, new Vector3(3f, Water + above + 1.5f, 10f));

            // A mesh that cannot be read is drawn whole, so only when it stays under a metre above the water.
            Mesh shape = new Mesh();
            shape.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0f, 0.5f, 0.5f) };
            shape.triangles = new[] { 0, 1, 2 };
            // Marked unreadable so the mod cannot use the mesh's vertices and must judge it by its
            // whole height.
            typeof(Mesh).GetProperty(nameof(Mesh.isReadable)).SetValue(shape, false);
            // The triangle spans 0.5 m either side of its centre: at the water its top is 0.5 m up
            // and it is drawn; raised 1 m its top is 1.5 m up and it is not.
            MeshCollider low = Rock<MeshCollider>(made, new Vector3(6f, Water, 10f));
            MeshCollider tall = Rock<MeshCollider>(made, new Vector3(9f, Water + 1f, 10f));
            low.sharedMesh = tall.sharedMesh = shape;

            Game.Do("board", "helm", "wait 0.1");
            Assert.False(Drawn(deep));
            Assert.True(Drawn(reaching));
            Assert.True(Drawn(inside));
            Assert.False(Drawn(high));
            Assert.True(Drawn(low));
            Assert.False(Drawn(tall));
        }
        finally { Gone(made); }
    }

    [Fact]
    public void TheBoatMovablesPiecesCharactersAndHugeShapesAreLeftOut()
    {
        World w = Game.Fresh();
        // Mid-band, so by height alone every rock here would be picked.
        float y = Water - Plugin.RockDepth.Value * 0.5f;
        List<GameObject> made = new List<GameObject>();
        try
        {
            Collider rock = Rock(made, new Vector3(0f, y, 10f));
            Collider onBoat = Rock(made, new Vector3(0f, y, 3f), 1f, w.Ship.transform);
            Collider moving = Rock(made, new Vector3(-3f, y, 10f));
            moving.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            Collider piece = Rock(made, new Vector3(3f, y, 10f));
            piece.gameObject.AddComponent<Piece>();
            Collider creature = Rock(made, new Vector3(6f, y, 10f));
            creature.gameObject.AddComponent<Character>();
            // A 301 m box, placed behind the ship.
            Collider huge = Rock(made, new Vector3(0f, y, -20f), 301f);

            Game.Do("board", "helm", "wait 0.1");
            Assert.True(Drawn(rock));
            foreach (Collider c in new[] { onBoat, moving, piece, creature, huge })
                Assert.False(Drawn(c), c.name);
        }
        finally { Gone(made); }
    }

    [Fact]
    public void TheSearchReachesBeyondRangeAheadOnlyWhileTheBoatMoves()
    {
        World w = Game.Fresh();
        float range = Plugin.RockRange.Value;
        List<GameObject> made = new List<GameObject>();
        try
        {
            // Half the band depth below the ship and 10 m beyond Range along the world z axis.
            Collider ahead = Rock(made, w.Ship.transform.position + new Vector3(0f, -Plugin.RockDepth.Value * 0.5f, range + 10f));
            Game.Do("board", "helm", "wait 1.5");
            // At rest the search reaches only Range, so this rock is not drawn.
            Assert.False(Drawn(ahead));

            Game.Do("speed full", "wait 4");
            // Still more than Range away, so only a search reaching ahead of the moving boat can
            // have found it.
            Assert.True(ahead.bounds.SqrDistance(w.Ship.transform.position) > range * range);
            Assert.True(Drawn(ahead));
        }
        finally { Gone(made); }
    }

    [Fact]
    public void TheStyleDecidesWhetherFillsRingsOrBothAreDrawn()
    {
        Game.Fresh();
        Game.Do("board", "helm", "wait 0.1");
        Plugin.RockLook kept = Plugin.RockStyle.Value;
        try
        {
            foreach (Plugin.RockLook style in new[] { Plugin.RockLook.Outline, Plugin.RockLook.Fill, Plugin.RockLook.Both })
            {
                Plugin.RockStyle.Value = style;
                Frames.Step();
                // Outline gives fills 0 and rings 2, Fill gives fills 2 and rings 0, Both gives 2
                // and 2.
                Match m = Regex.Match(RockLine(), @"fills (\d+).*; rings (\d+)");
                Assert.Equal(style == Plugin.RockLook.Outline ? "0" : "2", m.Groups[1].Value);
                Assert.Equal(style == Plugin.RockLook.Fill ? "0" : "2", m.Groups[2].Value);
            }
            // After the loop the style is Both; fills use RockOpacity as it is, without the rings'
            // factor of 2.5.
            Assert.Contains("fills 2 " + Alpha(Plugin.RockColor.Value, Plugin.RockOpacity.Value), RockLine());
        }
        finally { Plugin.RockStyle.Value = kept; }
    }

    [Fact]
    public void TheMeshesBakedForRocksAreDestroyedWhenTheFullCacheIsEmptied()
    {
        Game.Fresh();
        float y = Water - Plugin.RockDepth.Value * 0.5f;
        // Cap is a constant, so its literal value is read.
        int cap = (int)typeof(Rocks).GetField("Cap", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        Game.Do("board", "helm", "wait 1.1");
        // Each round brings a thousand new rocks into one scan, until the cache has been past its cap.
        List<Mesh> first = null;
        // Rounds of 1000 rocks until past the cap: a cap of 5000 gives six rounds, 6000 rocks.
        for (int round = 0; round <= cap / 1000; round++)
        {
            HashSet<Mesh> before = new HashSet<Mesh>(Resources.FindObjectsOfTypeAll<Mesh>());
            List<GameObject> made = new List<GameObject>();
            // Half-metre boxes in a 40 by 25 grid, x from -20 to 19 and z from -12 to 12.
            for (int i = 0; i < 1000; i++) Rock(made, new Vector3(i % 40 - 20f, y, i / 40 - 12f), 0.5f);
            Game.Do("wait 1");
            // Only the first round is recorded: the meshes that did not exist before its scan, one
            // per rock.
            first ??= Resources.FindObjectsOfTypeAll<Mesh>().Where(m => !before.Contains(m)).ToList();
            Gone(made);
        }
        Assert.Equal(1000, first.Count);
        // Once the full cache has been emptied those meshes are destroyed, and a destroyed mesh
        // compares equal to null.
        Assert.All(first, m => Assert.True(m == null));
    }
}
