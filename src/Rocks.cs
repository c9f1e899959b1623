using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeaLegs;

/// <summary>
/// Rock, island and cliff silhouettes around the boat the player is steering.
///
/// Colliders near the boat are marked into the stencil buffer inside a band just below the
/// water level (and optionally one just above it), then a screen-filling quad fills the marked
/// pixels and draws an outline ring around them.
/// </summary>
internal static class Rocks
{
    /// <summary>
    /// The rocks picked by the last scan, drawn every frame until the next one.
    /// </summary>
    private static readonly List<Rock> Near = new();

    /// <summary>
    /// OverlapSphereNonAlloc fills at most this many slots, so colliders beyond 2048 in one scan
    /// are not seen.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[2048];
    private static readonly FieldInfo ShipBody = AccessTools.Field(typeof(Ship), "m_body");
    private static float _lastRange = -1f;
    private static int _mask = -1;

    private class Rock
    {
        public Mesh Baked;
        public Mesh Shape;
        public Matrix4x4 Matrix;
        public float Top;
    }

    // Stencil bits: the rock below the water, its shifted copies for the outline ring, and the
    // same two above the water. AllBits covers all four.
    const int RockBit = 1;
    const int NearBit = 2;
    const int AboveBit = 4;
    const int AboveNearBit = 8;
    const int AllBits = 15;

    private static Camera _cam;
    private static CommandBuffer _cb;
    private static bool _hooked, _made;
    private static Material _clear,
        _markBand,
        _markWhole,
        _markNear,
        _markNearWhole,
        _markAbove,
        _markAboveNear,
        _fillBelow,
        _fillAbove,
        _ringBelow,
        _ringAbove;
    private static Mesh _quad;

    // The pick is refreshed once a second, and at once when the steered ship changes.
    private static float _nextScan;
    private static Ship _scannedFor;
    private static Mesh _box;

    internal static void LateUpdate()
    {
        Camera cam =
            GameCamera.instance != null ? Utils.GetMainCamera() : null;
        if (cam != _cam)
        {
            // Follow the camera we actually see through.
            if (_cam != null && _cb != null)
                _cam.RemoveCommandBuffer(CameraEvent.AfterHaloAndLensFlares, _cb);
            _cam = cam;
            // With no game camera, the buffer just stays detached.
            if (_cam != null)
            {
                if (_cb == null)
                {
                    _cb = new CommandBuffer();
                    _cb.name = "Sea Legs rocks";
                }

                _cam.AddCommandBuffer(CameraEvent.AfterHaloAndLensFlares, _cb);
            }
        }

        if (!_hooked)
        {
            // Hooked once for the session, since PreRender picks out its camera itself.
            Camera.onPreRender += PreRender;
            _hooked = true;
        }

        Ship sh = Plugin.Enabled.Value && Plugin.RockSilhouettes.Value
            ? Plugin.Steering()
            : null;
        if (sh == null)
        {
            if (Near.Count > 0) Near.Clear();
            // Forget the ship as well, so a ship steered again later is scanned at once.
            _scannedFor = null;
            return;
        }

        // A different ship must never reuse another's pick.
        if (sh != _scannedFor || Time.time >= _nextScan)
            Scan(sh);
    }

    static void Scan(Ship ship)
    {
        _scannedFor = ship;
        _nextScan = Time.time + 1f;

        // -1 means the mask has not been looked up yet.
        if (_mask < 0)
            _mask = LayerMask.GetMask("static_solid", "Default");

        float water = Water();
        float depth = Plugin.RockDepth.Value;
        float above = Mathf.Max(0f, Plugin.RockAboveHeight.Value);
        Vector3 from = ship.transform.position;
        float range = Plugin.RockRange.Value;

        // Look where the boat is going: shift the search sphere forward along the horizontal
        // velocity and widen it, up to the configured maximum range.
        Rigidbody body = ShipBody != null ? ShipBody.GetValue(ship) as Rigidbody : null;
        if (body != null && Plugin.RockSecondsAhead.Value > 0f)
        {
            Vector3 v = body.linearVelocity;
            v.y = 0f;
            // The sphere moves forward by half the lead and grows by half, so its front edge
            // reaches range + ahead and its rear edge stays range behind the boat. For example, 8
            // m/s for 5 s gives 40 m; with range 50 and maximum 150 the centre moves 20 m and the
            // radius becomes 70, reaching 90 m ahead.
            float ahead = Mathf.Min(v.magnitude * Plugin.RockSecondsAhead.Value,
                                    Mathf.Max(0f, Plugin.RockMaxRange.Value - range));
            // A lead of a metre or less leaves the sphere where it is.
            if (ahead > 1f)
            {
                from += v.normalized * (ahead * 0.5f);
                range += ahead * 0.5f;
            }

            // Logs only after the radius has moved more than 10 m from the last logged one.
            if (Plugin.DetailedLog.Value && Mathf.Abs(range - _lastRange) > 10f)
            {
                _lastRange = range;
                Plugin.Log.LogInfo($"[rocks] speed {v.magnitude:0.0} m/s: looking {Plugin.RockRange.Value + ahead:0} m ahead");
            }
        }

        // Emptied all at once past Cap, before this scan picks any rock, so no baked mesh it
        // destroys is still drawn; this and later scans rebuild the entries they need.
        if (Cache.Count > Cap)
        {
            foreach (Rock old in Cache.Values)
                if (old != null && old.Baked != null) Object.Destroy(old.Baked);
            Cache.Clear();
        }
        int n = Physics.OverlapSphereNonAlloc(from, range, Hits, _mask, QueryTriggerInteraction.Ignore);
        Near.Clear();
        int cut = 0;
        int whole = 0;
        int created = 0;
        for (int i = 0; i < n; i++)
        {
            Collider c = Hits[i];
            if (c == null) continue;
            Bounds b = c.bounds;
            // Skip anything entirely outside the band around the water level.
            if (b.max.y < water - depth || b.min.y > water + above)
                continue;
            int id = c.GetInstanceID();
            // Cached by instance ID. Baked vertices and matrices are taken once, so a cached rock
            // keeps the place its collider had when first seen.
            if (!Cache.TryGetValue(id, out Rock r))
            {
                // A null answer is cached too, so colliders that cannot be drawn are not
                // examined again every scan.
                r = Make(c);
                Cache[id] = r;
                created++;
            }

            if (r == null) continue;

            // Baked rocks are clipped to the band in the shader; unbaked shapes are drawn whole,
            // and only when they do not rise more than a metre above the water.
            if (r.Baked != null)
            {
                Near.Add(r);
                cut++;
            }
            else if (r.Shape != null && r.Top < water + 1f)
            {
                Near.Add(r);
                whole++;
            }
        }

        if (created > 0)
            Plugin.Debug($"[rocks] {n} colliders around the boat, showing {cut} (cut to the band) + {whole} (whole, shape not copyable); {created} new; water {water:0.0}");
    }

    /// <summary>
    /// Builds a rock from a collider, or null if it is not one: anything with a rigidbody,
    /// player pieces, ships, characters, and shapes wider than 300 m are skipped. Readable
    /// meshes are baked into world space; otherwise the shared mesh is drawn with its matrix.
    /// </summary>
    private static Rock Make(Collider c)
    {
        if (c.attachedRigidbody != null) return null;
        if (c.GetComponentInParent<Piece>() != null) return null;
        if (c.GetComponentInParent<Ship>() != null) return null;
        if (c.GetComponentInParent<Character>() != null) return null;

        Bounds b = c.bounds;
        if (b.size.x > 300f || b.size.z > 300f)
            return null;

        // Top of the box, not of the shape.
        var rock = new Rock { Top = b.max.y };
        var meshCollider = c as MeshCollider;
        Mesh mesh = null;
        if (meshCollider != null) mesh = meshCollider.sharedMesh;
        var box = c as BoxCollider;
        Matrix4x4 m = c.transform.localToWorldMatrix;
        if (box != null)
        {
            mesh = Box();
            // Offsets and scales the unit box in the collider's local space, before its transform
            // applies.
            m *= Matrix4x4.TRS(box.center, Quaternion.identity, box.size);
        }

        if (mesh == null) return null;

        rock.Matrix = m;

        // A readable mesh is copied with its vertices moved into world space, so it can be
        // drawn with an identity matrix and clipped against the band in world coordinates.
        if (mesh.isReadable)
        {
            var vertices = mesh.vertices;
            var triangles = mesh.triangles;
            if (vertices.Length > 0 && triangles.Length > 0)
            {
                for (int j = 0; j < vertices.Length; j++)
                    vertices[j] = m.MultiplyPoint3x4(vertices[j]);

                var bakedMesh = new Mesh();
                bakedMesh.name = "Sea Legs rock " + c.name;
                // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                if (vertices.Length > 65000)
                    bakedMesh.indexFormat = IndexFormat.UInt32;
                bakedMesh.vertices = vertices;
                // White vertex colours, which the UI shader multiplies the fill with.
                var colors = new Color32[vertices.Length];
                for (int k = 0; k < colors.Length; k++)
                    colors[k] = new Color32(255, 255, 255, 255);
                bakedMesh.colors32 = colors;
                bakedMesh.triangles = triangles;
                bakedMesh.RecalculateBounds();

                rock.Baked = bakedMesh;
                return rock;
            }
        }

        rock.Shape = mesh;
        return rock;
    }

    /// <summary>
    /// The game's water level, or 30 when there is no zone system yet.
    /// </summary>
    private static float Water()
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    internal static void PreRender(Camera cam)
    {
        // PreRender runs for every camera, and only the one holding the buffer is handled.
        if (cam != _cam || _cb == null) return;
        // Cleared before the early returns, so a frame with nothing to draw runs none of the last
        // frame's commands.
        _cb.Clear();
        if (Near.Count == 0 || _cam == null) return;

        Make();
        // After a failed Make, _quad stays null and every frame stops here.
        if (_quad == null) return;

        float water = Water();
        float above = Mathf.Max(0f, Plugin.RockAboveHeight.Value);
        // The band is clipped in the material, against world-space y.
        var clipRect = new Vector4(-10000000f, water - Plugin.RockDepth.Value,
                                    10000000f,  water);
        var clipRectAbove = new Vector4(-10000000f, water,
                                         10000000f,  water + above);
        // The x limits are so wide that only y clips. Below, the band runs from the chosen depth
        // under the water up to the water; above, from the water up by the configured height.
        _markBand.SetVector("_ClipRect", clipRect);
        _markNear.SetVector("_ClipRect", clipRect);
        _markAbove.SetVector("_ClipRect", clipRectAbove);
        _markAboveNear.SetVector("_ClipRect", clipRectAbove);

        float opacity = Plugin.RockOpacity.Value;
        Color fill = Plugin.RockColor.Value;
        fill.a = opacity;
        Color aboveColour = Plugin.RockAboveColor.Value;
        aboveColour.a = opacity;
        var style = Plugin.RockStyle.Value;
        bool outlined = style != Plugin.RockLook.Fill;
        bool filled = style != Plugin.RockLook.Outline;
        // Off when there is no band above the water.
        bool land = above > 0.01f;

        Matrix4x4 view = _cam.worldToCameraMatrix;
        Matrix4x4 proj = _cam.projectionMatrix;
        // The stencil is cleared with a full-screen quad in clip space, then the rocks are
        // marked with a projection that places them at the near plane.
        Matrix4x4 near = AtNear(proj);
        // With identity matrices the quad's vertices are clip-space positions, at the same -0.999
        // depth that AtNear gives the rocks.
        _cb.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
        // Starts from empty bits so stencil values left by earlier drawing are not taken for
        // rocks.
        _cb.DrawMesh(_quad, Matrix4x4.identity, _clear);
        _cb.SetViewProjectionMatrices(view, near);

        Mark(_markBand, _markWhole, land ? _markAbove : null);
        if (outlined)
        {
            // The outline ring: the rocks marked again, shifted by the outline width in eight
            // directions on screen.
            float px = Plugin.RockOutlineWidth.Value;
            // Max(1) keeps the divisions below finite.
            int w = Mathf.Max(1, _cam.pixelWidth);
            int h = Mathf.Max(1, _cam.pixelHeight);
            for (int k = 0; k < 8; k++)
            {
                // Eight directions, 45 degrees apart.
                float a = k * Mathf.PI * 0.25f;
                // NDC spans 2 units across the view, so px * 2 / w is px pixels. For example, 3 px
                // on a view 1920 wide is 0.003125.
                _cb.SetViewProjectionMatrices(view,
                    Shift(near, Mathf.Cos(a) * px * 2f / w, Mathf.Sin(a) * px * 2f / h));
                Mark(_markNear, _markNearWhole, land ? _markAboveNear : null);
            }
        }

        _cb.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);

        if (filled)
        {
            _fillBelow.SetColor("_Color", fill);
            _cb.DrawMesh(_quad, Matrix4x4.identity, _fillBelow);
            if (land)
            {
                _fillAbove.SetColor("_Color", aboveColour);
                _cb.DrawMesh(_quad, Matrix4x4.identity, _fillAbove);
            }
        }

        if (outlined)
        {
            // The ring is 2.5 times as opaque as the fill, capped at 1. An opacity of 0.3 gives
            // 0.75, and 0.4 or more gives 1.
            fill.a = Mathf.Min(1f, opacity * 2.5f);
            aboveColour.a = fill.a;
            if (land)
            {
                _ringAbove.SetColor("_Color", aboveColour);
                _cb.DrawMesh(_quad, Matrix4x4.identity, _ringAbove);
            }

            _ringBelow.SetColor("_Color", fill);
            _cb.DrawMesh(_quad, Matrix4x4.identity, _ringBelow);
        }

        // Zeroes the four bits again so later drawing in the frame finds none of these marks.
        _cb.DrawMesh(_quad, Matrix4x4.identity, _clear);
        // Puts back the camera's own view and projection.
        _cb.SetViewProjectionMatrices(view, proj);
    }

    /// <summary>
    /// Draws every picked rock into the stencil: baked ones with the band material (and the
    /// above-water one if given), unbaked ones whole.
    /// </summary>
    private static void Mark(Material band, Material whole, Material above)
    {
        foreach (var r in Near)
        {
            if (r.Baked != null)
            {
                _cb.DrawMesh(r.Baked, Matrix4x4.identity, band);
                if (above != null) _cb.DrawMesh(r.Baked, Matrix4x4.identity, above);
            }
            else if (r.Shape != null)
            {
                _cb.DrawMesh(r.Shape, r.Matrix, whole);
            }
        }
    }

    /// <summary>
    /// Shifts a projection sideways by an offset in NDC, so everything drawn with it moves
    /// by the same number of pixels on screen.
    /// </summary>
    private static Matrix4x4 Shift(Matrix4x4 p, float ox, float oy)
    {
        // Adding ox times the w row to the x row raises x/w by exactly ox after the divide, at
        // every depth, and oy does the same for y.
        p.m00 += ox * p.m30; p.m01 += ox * p.m31; p.m02 += ox * p.m32; p.m03 += ox * p.m33;
        p.m10 += oy * p.m30; p.m11 += oy * p.m31; p.m12 += oy * p.m32; p.m13 += oy * p.m33;
        return p;
    }

    /// <summary>
    /// Replaces the projection's depth row so every vertex lands just inside the near plane.
    /// </summary>
    static Matrix4x4 AtNear(Matrix4x4 p)
    {
        // The depth row becomes -0.999 times the w row, so z/w is -0.999 for every vertex, just
        // inside -1. Rows x, y and w are unchanged, so each rock keeps its place on screen.
        p.m20 = -0.999f * p.m30; p.m21 = -0.999f * p.m31;
        p.m22 = -0.999f * p.m32; p.m23 = -0.999f * p.m33;
        return p;
    }

    /// <summary>
    /// A material on the given shader with its stencil and colour-mask properties set.
    /// </summary>
    private static Material StencilMat(Shader sh, int reference, int readMask, int writeMask, CompareFunction comp, StencilOp op, int colorMask)
    {
        var m = new Material(sh);
        m.hideFlags = HideFlags.DontSave;
        m.SetFloat("_Stencil", reference);
        m.SetFloat("_StencilReadMask", readMask);
        m.SetFloat("_StencilWriteMask", writeMask);
        m.SetFloat("_StencilComp", (int)comp);
        m.SetFloat("_StencilOp", (int)op);
        m.SetFloat("_ColorMask", colorMask);
        return m;
    }

    /// <summary>
    /// Creates the stencil materials and the screen quad once.
    /// </summary>
    private static void Make()
    {
        if (_made) return;
        // Set before the shader check, so a missing shader is reported once and not looked for
        // again.
        _made = true;

        var shader = Shader.Find("UI/Default");
        if (shader == null || !shader.isSupported)
        {
            Plugin.Log.LogWarning("Rock silhouettes are off: no usable shader was found");
            return;
        }

        // Reference 0 with write mask AllBits zeroes the four bits, and colour mask 0 leaves the
        // picture untouched.
        _clear = StencilMat(shader, 0, 0, AllBits, CompareFunction.Always, StencilOp.Replace, 0);
        // Mark materials replace only their own bit and have colour mask 0, so they write stencil
        // and no colour. The fills and rings below only test the stencil and write all of RGBA
        // (15).
        _markWhole = StencilMat(shader, RockBit, 0, RockBit, CompareFunction.Always, StencilOp.Replace, 0);
        _markNearWhole = StencilMat(shader, NearBit, 0, NearBit, CompareFunction.Always, StencilOp.Replace, 0);
        _markBand = Clipped(StencilMat(shader, RockBit, 0, RockBit, CompareFunction.Always, StencilOp.Replace, 0));
        _markNear = Clipped(StencilMat(shader, NearBit, 0, NearBit, CompareFunction.Always, StencilOp.Replace, 0));
        _markAbove = Clipped(StencilMat(shader, AboveBit, 0, AboveBit, CompareFunction.Always, StencilOp.Replace, 0));
        _markAboveNear = Clipped(StencilMat(shader, AboveNearBit, 0, AboveNearBit, CompareFunction.Always, StencilOp.Replace, 0));
        _fillBelow = StencilMat(shader, RockBit, RockBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);
        // This fill needs AboveBit set and RockBit clear, so where both bands mark a pixel the
        // below-water colour wins.
        _fillAbove = StencilMat(shader, AboveBit, AboveBit | RockBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);
        // The rings draw only where their shifted bit is set and no rock is marked itself.
        _ringBelow = StencilMat(shader, NearBit, NearBit | RockBit | AboveBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);
        // Equal to 8 under all four bits means only the shifted above-water bit is set, so this
        // ring stays off both fills and the below-water ring.
        _ringAbove = StencilMat(shader, AboveNearBit, AllBits, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);

        // A quad covering clip space from -1 to 1, drawn with identity matrices.
        _quad = new Mesh();
        _quad.name = "Sea Legs screen quad";
        _quad.vertices = new[] {
            new Vector3(-1, -1, -0.999f), new Vector3(1, -1, -0.999f),
            new Vector3(1, 1, -0.999f), new Vector3(-1, 1, -0.999f),
        };
        _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);

        Plugin.Debug("[rocks] silhouettes ready (shader " + shader.name + ")");
    }

    private static Material Clipped(Material m)
    {
        // The UI shader zeroes alpha outside _ClipRect, and alpha clipping then discards those
        // pixels, so nothing outside the band sets a stencil bit.
        m.EnableKeyword("UNITY_UI_CLIP_RECT");
        m.EnableKeyword("UNITY_UI_ALPHACLIP");
        return m;
    }

    /// <summary>
    /// One unit box, for box colliders that have no mesh of their own.
    /// </summary>
    private static Mesh Box()
    {
        if (_box != null) return _box;

        _box = new Mesh();
        _box.name = "Sea Legs box";
        var v = new Vector3[8];
        // Bits 0, 1 and 2 of the index pick the x, y and z side. For example, 5 is (0.5, -0.5,
        // 0.5).
        for (int i = 0; i < 8; ++i)
            v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f,
                               (i & 2) == 0 ? -0.5f : 0.5f,
                               (i & 4) == 0 ? -0.5f : 0.5f);
        _box.vertices = v;
        _box.triangles = new[] {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };
        _box.RecalculateBounds();
        return _box;
    }

    static readonly Dictionary<int, Rock> Cache = new();

    /// <summary>
    /// Above this many cached colliders the cache is emptied and rebuilt as needed.
    /// </summary>
    const int Cap = 4000;
}
