// The helm view (camera, arrow keys, see-through sail) and the song's glow at the helm.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SeaLegs;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test starts from Game.Fresh and puts back, in a finally block, any config entry it
/// changes, because the mod, its config and the camera are shared by the whole run.
/// </summary>
public class HelmTests
{
    /// <summary>
    /// Reads the camera's private m_distance field by reflection: the distance the camera actually
    /// keeps, as opposed to m_maxDistanceBoat, which only caps it.
    /// </summary>
    static float Distance() { return (float)AccessTools.Field(typeof(GameCamera), "m_distance").GetValue(GameCamera.instance); }

    [Fact]
    public void TheHelmRaisesTheCameraMaximumAndTheArrowKeysSaveTheHeight()
    {
        Game.Fresh();
        // The game's own boat maximum, kept so the test can check it comes back after leaving the
        // helm.
        float max = GameCamera.instance.m_maxDistanceBoat;
        // The arrow keys change and save CameraHeight, so the starting value is kept and restored
        // in the finally block.
        float height = Plugin.CameraHeight.Value;
        try
        {
            Game.Do("board", "helm");
            // At the helm both the cap and the camera's current distance become CameraDistance.
            Assert.Equal(Plugin.CameraDistance.Value, GameCamera.instance.m_maxDistanceBoat);
            Assert.Equal(Plugin.CameraDistance.Value, Distance());
            Assert.Contains("camera: distance " + Plugin.CameraDistance.Value.ToString("0.00"), Game.Look());

            // "key UpArrow 1" holds the key for one second, so the height should rise by exactly
            // one CameraKeySpeed.
            Game.Do("key UpArrow 1");
            float want = height + Plugin.CameraKeySpeed.Value;
            Assert.Equal(want, Plugin.CameraHeight.Value, 0.01f);
            // The change must also reach the config file on disk; the line is found by its prefix,
            // and Substring(15) skips "CameraHeight = ", which is 15 characters long.
            string saved = File.ReadAllLines(Path.Combine(Game.Folder, "BepInEx", "config", Plugin.GUID + ".cfg"))
                .Single(l => l.StartsWith("CameraHeight = "));
            // Parsed with the invariant culture so a comma-decimal locale does not misread the
            // saved number.
            Assert.Equal(Plugin.CameraHeight.Value, float.Parse(saved.Substring(15), System.Globalization.CultureInfo.InvariantCulture));
            // The camera follows the new height (1.6 m is the game's own eye height).
            Assert.Contains("height " + (1.6f + Plugin.CameraHeight.Value).ToString("0.00"), Game.Look());

            // The second "helm" leaves the helm and puts the game's maximum back.
            Game.Do("helm");
            Assert.Equal(max, GameCamera.instance.m_maxDistanceBoat);
        }
        finally { Plugin.CameraHeight.Value = height; }
    }

    [Fact]
    public void TheCameraMaximumIsOnlyRaisedAndZeroLeavesTheCameraAlone()
    {
        Game.Fresh();
        float max = GameCamera.instance.m_maxDistanceBoat;
        float distance = Plugin.CameraDistance.Value;
        try
        {
            // A distance 2 m under the game maximum: the cap stays at the maximum, but the camera
            // still moves to the configured distance.
            Plugin.CameraDistance.Value = max - 2f;
            Game.Do("board", "helm");
            Assert.Equal(max, GameCamera.instance.m_maxDistanceBoat);
            Assert.Equal(max - 2f, Distance());
            Game.Do("helm");

            // With zero the camera is neither moved nor capped: its distance stays whatever it was
            // before this helm step.
            Plugin.CameraDistance.Value = 0f;
            float before = Distance();
            Game.Do("helm");
            Assert.Equal(max, GameCamera.instance.m_maxDistanceBoat);
            Assert.Equal(before, Distance());
        }
        finally { Plugin.CameraDistance.Value = distance; }
    }

    [Fact]
    public void TheArrowKeysDoNothingWhileAWindowTakesTheKeys()
    {
        // Each setter opens or closes one thing that takes the keyboard: chat focus, console,
        // menu, inventory, text input and map.
        Action<bool>[] windows =
        {
            b => Chat.instance.m_hasFocus = b, b => Console.m_visible = b, b => Menu.m_visible = b,
            b => InventoryGui.m_visible = b, b => TextInput.m_visible = b, b => Minimap.m_open = b,
        };
        Game.Fresh();
        Game.Do("board", "helm");
        float height = Plugin.CameraHeight.Value;
        // Each window is tried alone and closed in the finally block, so a failure cannot leave
        // one open for the next window or for later tests.
        foreach (Action<bool> open in windows)
        {
            try
            {
                open(true);
                // Half a second of UpArrow would raise the height if the keys were read.
                Game.Do("key UpArrow 0.5");
                Assert.Equal(height, Plugin.CameraHeight.Value);
            }
            finally { open(false); Plugin.CameraHeight.Value = height; }
        }
    }

    [Fact]
    public void TheSailWearsSeeThroughCopiesWhileSteeringAndGetsItsOwnBack()
    {
        World w = Game.Fresh();
        // The first renderer under the sail, inactive ones included, so it is found even when the
        // mod has disabled it.
        Renderer sail = w.Ship.m_sailObject.GetComponentsInChildren<Renderer>(true)[0];
        // The shared material, so reference comparisons show whether the mod has swapped in a
        // material of its own.
        Material cloth = sail.sharedMaterial;
        Vector2 offset = cloth.mainTextureOffset;
        float opacity = Plugin.SailOpacity.Value;
        try
        {
            // An offset other than the default, so the copy is shown to carry the offset over and
            // not only the texture.
            cloth.mainTextureOffset = new Vector2(0.25f, 0.5f);
            Game.Do("board", "helm");
            Material copy = sail.sharedMaterial;
            // The copy is a new material with another shader, the same texture and offset, and the
            // configured opacity as its alpha.
            Assert.NotSame(cloth, copy);
            Assert.NotEqual(cloth.shader, copy.shader);
            Assert.Same(cloth.mainTexture, copy.mainTexture);
            Assert.Equal(cloth.mainTextureOffset, copy.mainTextureOffset);
            Assert.Equal(Plugin.SailOpacity.Value, copy.color.a, 0.001f);

            // An opacity of zero disables the renderer within a frame instead of drawing a wholly
            // clear sail.
            Plugin.SailOpacity.Value = 0f;
            Game.Do("wait 0.1");
            Assert.False(sail.enabled);

            // Switched off, the sail gets its own material back and is enabled again; the copy is
            // destroyed, and Unity's == reports a destroyed object as null, hence the == null
            // check.
            Plugin.SeeThroughSail.Value = false;
            Game.Do("wait 0.1");
            Assert.Same(cloth, sail.sharedMaterial);
            Assert.True(sail.enabled);
            Assert.True(copy == null);

            // Switched back on while still steering, a new copy appears; leaving the helm hands
            // back the original.
            Plugin.SeeThroughSail.Value = true;
            Plugin.SailOpacity.Value = opacity;
            Game.Do("wait 0.1");
            Assert.NotSame(cloth, sail.sharedMaterial);
            Game.Do("helm");
            Assert.Same(cloth, sail.sharedMaterial);
        }
        finally
        {
            // The cloth is the sail's shared material, so its offset is restored for later tests.
            cloth.mainTextureOffset = offset;
            Plugin.SeeThroughSail.Value = true;
            Plugin.SailOpacity.Value = opacity;
        }
    }

    [Fact]
    public void TheGlowDrawsTwoMugsAndTheCountFromTwoSingersAndHelmGlowOffStopsIt()
    {
        Game.Fresh();
        bool helmSings = Plugin.HelmSings.Value;
        try
        {
            // One crewmate and the helmsman singing along: two singers.
            Game.Do("board", "helm", "speed full", "crew 1 vibe", "wait 3");
            // Four draws of the 32-pixel-wide image, two of them mirrored by a negative
            // texture-coordinate width.
            Assert.Equal(4, GUI.Draws.Count(d => d.Kind == RecordedDrawKind.DrawTextureWithTexCoords && d.Image.width == 32));
            Assert.Equal(2, GUI.Draws.Count(d => d.Kind == RecordedDrawKind.DrawTextureWithTexCoords && d.TexCoords.width < 0f));
            // Two labels, both reading 2, the number of singers.
            Assert.Equal(new[] { "2", "2" }, GUI.Draws.Where(d => d.Kind == RecordedDrawKind.Label).Select(d => d.Text));
            Assert.Contains("streamers: 6 shown", Game.Look());

            // A lone singer gets the mugs but no count.
            Plugin.HelmSings.Value = false;
            // With HelmSings off only the crewmate sings: the mugs stay, the count label goes.
            Game.Do("wait 1");
            Assert.NotEmpty(GUI.Draws);
            Assert.DoesNotContain(GUI.Draws, d => d.Kind == RecordedDrawKind.Label);

            // HelmGlow off clears every draw and every streamer within two seconds.
            Plugin.HelmGlow.Value = false;
            Game.Do("wait 2");
            Assert.Empty(GUI.Draws);
            Assert.Contains("streamers: 0 shown", Game.Look());

            Plugin.HelmGlow.Value = true;
            // Glow back on, but after leaving the helm nothing is drawn.
            Game.Do("wait 2", "helm", "wait 0.1");
            Assert.Empty(GUI.Draws);
        }
        finally
        {
            Plugin.HelmGlow.Value = true;
            Plugin.HelmSings.Value = helmSings;
        }
    }
}
