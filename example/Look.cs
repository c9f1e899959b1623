// What the screen shows, a line a part.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

public partial class Host
{
    /// <summary>
    /// An emote counts as singing on the crew line only when it matches one of these names exactly,
    /// case included; any other emote, or none, leaves that member out.
    /// </summary>
    static readonly string[] SongEmotes = { "vibe", "dance", "roar" };

    /// <summary>
    /// Two decimals in the invariant culture, so the output reads the same on any locale: 3.14159
    /// gives "3.14" and -0.5 gives "-0.50".
    /// </summary>
    static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
    static string Yes(bool b) { return b ? "yes" : "no"; }
    /// <summary>
    /// The emote is read from the player's networked data (the ZDO behind its ZNetView), not from a
    /// field on Player.
    /// </summary>
    static ZDO Zdo(Player p) { return p.GetComponent<ZNetView>().GetZDO(); }

    /// <summary>
    /// Writes ten lines in a fixed order: boat, you, crew, camera, sail, hud, streamers, rocks,
    /// spots with hover, and sound. Each line comes from a single WriteLine call.
    /// </summary>
    public void Look(TextWriter o)
    {
        Ship ship = World.Ship;
        Player me = World.Player;
        Rigidbody body = ship.GetComponent<Rigidbody>();
        Transform t = ship.transform;
        // The velocity is projected onto the boat's own axes. A velocity of (3,0,4) on a boat
        // facing (0,0,1), with right (1,0,0), prints forward 4.00 and sideways 3.00.
        o.WriteLine("boat: forward " + F(Vector3.Dot(body.linearVelocity, t.forward)) + " m/s, sideways "
            + F(Vector3.Dot(body.linearVelocity, t.right)) + " m/s, speed " + ship.GetSpeedSetting());

        Transform at = me.GetAttachPoint();
        // The attach point's name is shown only when the player is attached and the point exists;
        // otherwise this prints "nothing".
        o.WriteLine("you: aboard " + Yes(World.Aboard) + ", attached to " + (me.IsAttached() && at != null ? at.name : "nothing")
            + ", steering " + Yes(me.GetControlledShip() != null) + ", emote " + Show(Zdo(me).GetString(ZDOVars.s_emote)));

        List<string> singing = new List<string>();
        foreach (Player p in World.Crew)
        {
            string e = Zdo(p).GetString(ZDOVars.s_emote);
            // Array.IndexOf returns -1 for a name that is not in SongEmotes, so only the listed
            // emotes add an entry such as "name vibe".
            if (System.Array.IndexOf(SongEmotes, e) >= 0) singing.Add(p.name + " " + e);
        }
        o.WriteLine("crew: " + World.Crew.Count + " aboard, singing: " + (singing.Count == 0 ? "nobody" : string.Join(", ", singing)));

        Transform cam = Camera.main.transform;
        // The offset runs from the player to the camera, and the camera looks back toward the
        // player, so the distance is the negated projection. With forward (0,0,1) and offset
        // (0,2,-5), this prints distance 5.00, side 0.00 and height 2.00.
        Vector3 off = cam.position - me.transform.position;
        o.WriteLine("camera: distance " + F(-Vector3.Dot(off, cam.forward)) + ", boat maximum " + F(GameCamera.instance.m_maxDistanceBoat)
            + ", side " + F(Vector3.Dot(off, cam.right)) + ", height " + F(off.y));

        // Inactive renderers are included (true), and the first one found stands for the sail.
        // With no renderer under the sail, indexing [0] throws.
        Renderer sail = ship.m_sailObject.GetComponentsInChildren<Renderer>(true)[0];
        Material cloth = sail.sharedMaterial;
        o.WriteLine("sail: shader " + (cloth.shader != null ? cloth.shader.name : "none") + ", colour " + cloth.color + ", shown " + Yes(sail.enabled));

        Hud hud = Hud.instance;
        List<string> drew = new List<string>();
        // Each recorded GUI draw becomes one entry: a label shows its quoted text, and anything
        // else shows as a texture with its width x height.
        foreach (RecordedDraw d in GUI.Draws) drew.Add(d.Kind == RecordedDrawKind.Label ? "label \"" + d.Text + "\"" : "texture " + d.Image.width + "x" + d.Image.height);
        o.WriteLine("hud: " + (hud.m_shipHudRoot.activeSelf ? "ship hud shown" : "ship hud hidden") + ", wind icon " + hud.m_shipWindIcon.color
            + ", root scale " + F(hud.m_shipWindIconRoot.localScale.x) + ", drew: " + (drew.Count == 0 ? "nothing" : string.Join(", ", drew)));

        int streamers = 0;
        // Only enabled LineRenderers whose names start with "ribbon" are counted.
        foreach (LineRenderer lr in ship.GetComponentsInChildren<LineRenderer>()) if (lr.name.StartsWith("ribbon") && lr.enabled) streamers++;
        o.WriteLine("streamers: " + streamers + " shown");

        o.WriteLine("rocks: " + Rocks());

        List<string> spots = new List<string>();
        // Enumerating a Transform visits only its direct children. Substring(12) drops the 12
        // characters of "SeaLegs_row_", so "SeaLegs_row_3" is listed as "3". The shown/hidden
        // state comes from the child's first LineRenderer.
        foreach (Transform c in ship.transform)
            if (c.name.StartsWith("SeaLegs_row_") && c.GetComponentsInChildren<LineRenderer>().Length > 0)
                spots.Add(c.name.Substring(12) + (c.GetComponentsInChildren<LineRenderer>()[0].enabled ? " shown" : " hidden") + " at " + c.localPosition.ToString("0.00"));
        GameObject hover = World.Player.GetHoverObject();
        // Newlines in the hover text become " / " so the whole report line stays on one line.
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        o.WriteLine("spots: " + (spots.Count == 0 ? "none" : string.Join(", ", spots)) + "; hover " + (h != null ? "\"" + h.GetHoverText().Replace("\n", " / ") + "\"" : "nothing"));

        List<string> sound = new List<string>();
        // FindObjectsOfTypeAll also returns sources on inactive objects; only those that are
        // playing are listed.
        foreach (AudioSource a in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (!a.isPlaying) continue;
            Component shift = null;
            // The filter is matched by type name, not by type, and the last match wins. Its
            // private Ratio field is read by reflection and must hold a float for the unboxing
            // cast below.
            foreach (MonoBehaviour mb in a.GetComponentsInChildren<MonoBehaviour>()) if (mb.GetType().Name == "PitchShift") shift = mb;
            object ratio = shift != null ? shift.GetType().GetField("Ratio", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shift) : null;
            sound.Add(a.name + " playing " + a.clip.name + " at " + F(a.time) + " s, volume " + F(a.volume) + (ratio != null ? ", pitch x" + F((float)ratio) : ""));
        }
        // The music volume is always appended, so the sound line is never empty.
        sound.Add("game music volume " + F(MusicMan.instance.GetComponent<AudioSource>().volume));
        o.WriteLine("sound: " + string.Join("; ", sound));
    }

    /// <summary>
    /// Only the empty string turns into "none"; a null string passes through and prints as nothing.
    /// </summary>
    static string Show(string s) { return s == "" ? "none" : s; }

    // What the rock buffer drew in the last frame, told apart by the stencil bit each material writes or tests.
    static string Rocks()
    {
        // Only the first command buffer attached to the main camera is described. The method
        // returns inside the loop, and "no buffer" appears only when there are none.
        foreach (AttachedCommandBuffer a in Camera.main.CommandBuffers)
        {
            int below = 0, above = 0;
            List<string> fills = new List<string>(), rings = new List<string>();
            foreach (RecordedCommand c in a.Buffer.Commands)
            {
                if (c.Kind != RecordedCommandKind.DrawMesh) continue;
                // Draws are sorted by two material values. A material with a colour mask of 0
                // writes no colour: with stencil 1 it counts as below, with stencil 4 as above. A
                // painting material with stencil 1 or 4 is a fill, and any other painting material
                // is a ring. For example, stencil 2 with a colour mask of 15 is a ring.
                int bit = (int)c.Material.GetFloat("_Stencil");
                bool paints = c.Material.GetFloat("_ColorMask") > 0f;
                if (!paints && bit == 1) below++;
                else if (!paints && bit == 4) above++;
                else if (paints && (bit == 1 || bit == 4)) fills.Add(c.Color.ToString());
                else if (paints) rings.Add(c.Color.ToString());
            }
            // For example, "name: marked 2 below and 1 above the water; fills 0; rings 1
            // RGBA(...)". The colour lists are printed only when they are non-empty.
            return a.Buffer.name + ": marked " + below + " below and " + above + " above the water; fills " + fills.Count
                + (fills.Count > 0 ? " " + string.Join(" ", fills) : "") + "; rings " + rings.Count + (rings.Count > 0 ? " " + string.Join(" ", rings) : "");
        }
        return "no buffer";
    }
}
