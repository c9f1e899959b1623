// Part of the plain stand-in for the Unity engine: shaders, materials, meshes, renderers, cameras,
// command buffers, textures and the immediate-mode GUI. It keeps state and draws nothing; what
// would be drawn is recorded for the host to read.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterHaloAndLensFlares }

    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    // Named after the CommandBuffer method that recorded it.
    public enum RecordedCommandKind { DrawMesh, SetViewProjectionMatrices }

    // One recorded command. DrawMesh fills Mesh, Matrix, Material and Color (the material's "_Color"
    // when recorded); SetViewProjectionMatrices fills View and Projection.
    public sealed class RecordedCommand
    {
        internal RecordedCommand(RecordedCommandKind kind) { Kind = kind; }

        public RecordedCommandKind Kind { get; }
        public Mesh Mesh { get; internal set; }
        public Matrix4x4 Matrix { get; internal set; }
        public Material Material { get; internal set; }
        public Color Color { get; internal set; }
        public Matrix4x4 View { get; internal set; }
        public Matrix4x4 Projection { get; internal set; }
    }

    public class CommandBuffer
    {
        readonly List<RecordedCommand> _commands = new List<RecordedCommand>();

        public string name { get; set; } = "";

        // What the host reads: the commands since the last Clear, in order.
        public IReadOnlyList<RecordedCommand> Commands { get { return _commands; } }

        public void Clear() { _commands.Clear(); }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material)
        {
            _commands.Add(new RecordedCommand(RecordedCommandKind.DrawMesh)
            {
                Mesh = mesh,
                Matrix = matrix,
                Material = material,
                Color = material != null ? material.GetColor("_Color") : default
            });
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            _commands.Add(new RecordedCommand(RecordedCommandKind.SetViewProjectionMatrices) { View = view, Projection = proj });
        }
    }

    // A command buffer attached to a camera, and where in the camera's rendering it runs.
    public sealed class AttachedCommandBuffer
    {
        internal AttachedCommandBuffer(CameraEvent evt, CommandBuffer buffer) { Event = evt; Buffer = buffer; }

        public CameraEvent Event { get; }
        public CommandBuffer Buffer { get; }
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        // The built-in shaders the mod asks for, and the one the world's sail wears.
        static readonly string[] Known =
        {
            "UI/Default", "Sprites/Default", "Legacy Shaders/Transparent/Diffuse",
            "Legacy Shaders/Particles/Additive", "Particles/Additive", "Standard"
        };
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        Shader() { }

        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            if (name == null || System.Array.IndexOf(Known, name) < 0) return null;
            if (!Found.TryGetValue(name, out Shader s)) Found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        // Colours and vectors share one store, as in Unity.
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            // Every shader here has a main colour (white by default) and a main texture.
            if (shader == null) return;
            _vectors["_Color"] = new Vector4(1f, 1f, 1f, 1f);
            _textures["_MainTex"] = null;
        }

        public Shader shader { get; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return _textures.TryGetValue("_MainTex", out Texture t) ? t : null; } set { _textures["_MainTex"] = value; } }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset { get; set; }

        public bool HasProperty(string name)
        {
            return _floats.ContainsKey(name) || _vectors.ContainsKey(name) || _textures.ContainsKey(name);
        }

        public void SetFloat(string name, float value) { _floats[name] = value; }
        public float GetFloat(string name) { return _floats.TryGetValue(name, out float f) ? f : 0f; }

        public void SetColor(string name, Color value) { _vectors[name] = new Vector4(value.r, value.g, value.b, value.a); }
        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetVector(string name, Vector4 value) { _vectors[name] = value; }
        public Vector4 GetVector(string name) { return _vectors.TryGetValue(name, out Vector4 v) ? v : default; }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return _vertices.Length; } }

        // Getters hand out copies, and nothing at all once the mesh is no longer readable.
        public Vector3[] vertices { get { return Read(_vertices); } set { _vertices = Copy(value); } }
        public Vector2[] uv { get { return Read(_uv); } set { _uv = Copy(value); } }
        public Color[] colors { get { return Read(_colors); } set { _colors = Copy(value); } }

        public Color32[] colors32
        {
            get
            {
                Color[] c = Read(_colors);
                Color32[] c32 = new Color32[c.Length];
                for (int i = 0; i < c.Length; i++) c32[i] = c[i];
                return c32;
            }
            set
            {
                _colors = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < _colors.Length; i++) _colors[i] = value[i];
            }
        }

        // Assigning triangles recalculates the bounds, as Unity documents.
        public int[] triangles
        {
            get { return Read(_triangles); }
            set
            {
                _triangles = Copy(value);
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        T[] Read<T>(T[] a) { return isReadable ? (T[])a.Clone() : new T[0]; }
        static T[] Copy<T>(T[] a) { return a != null ? (T[])a.Clone() : new T[0]; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The world box; a renderer with nothing to show has an empty box at its position.
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? transform.WorldBox(f.sharedMesh.bounds) : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds { get { return sharedMesh != null ? transform.WorldBox(sharedMesh.bounds) : base.bounds; } }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        Gradient _gradient = new Gradient();
        AnimationCurve _width = new AnimationCurve(new Keyframe(0f, 1f));

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }

        // Growing keeps the points there are and adds points at the origin.
        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, System.Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < _positions.Length) _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return index >= 0 && index < _positions.Length ? _positions[index] : Vector3.zero;
        }

        public AnimationCurve widthCurve { get { return new AnimationCurve(_width.keys); } set { _width = new AnimationCurve(value != null ? value.keys : null); } }
        public Gradient colorGradient { get { return Copy(_gradient); } set { _gradient = Copy(value ?? new Gradient()); } }

        // The start and end colours are the two ends of the colour gradient.
        public Color startColor { get { return _gradient.Evaluate(0f); } set { _gradient = Ends(value, endColor); } }
        public Color endColor { get { return _gradient.Evaluate(1f); } set { _gradient = Ends(startColor, value); } }

        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0) return base.bounds;
                Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
                Bounds b = new Bounds(m.MultiplyPoint3x4(_positions[0]), Vector3.zero);
                for (int i = 1; i < _positions.Length; i++) b.Encapsulate(m.MultiplyPoint3x4(_positions[i]));
                return b;
            }
        }

        static Gradient Copy(Gradient g) { return new Gradient { colorKeys = g.colorKeys, alphaKeys = g.alphaKeys }; }

        static Gradient Ends(Color start, Color end)
        {
            return new Gradient
            {
                colorKeys = new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) }
            };
        }
    }

    public class Camera : Behaviour
    {
        // Every camera made, in the order they were made.
        static readonly List<Camera> All = new List<Camera>();
        readonly List<AttachedCommandBuffer> _buffers = new List<AttachedCommandBuffer>();

        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;

        public Camera() { All.Add(this); }

        // The first enabled live camera stands for the one tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in All) if (Active(c)) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public float aspect { get { return pixelWidth / (float)pixelHeight; } }

        // Camera space looks down -z, hence the flip of the transform's z.
        public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; } }
        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }

        // What the host reads: the buffers attached, in the order they were added.
        public IReadOnlyList<AttachedCommandBuffer> CommandBuffers { get { return _buffers; } }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            _buffers.Add(new AttachedCommandBuffer(evt, buffer));
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            _buffers.RemoveAll(a => a.Event == evt && a.Buffer == buffer);
        }

        internal static void PreRenderAll()
        {
            All.RemoveAll(c => c == null);
            foreach (Camera c in All.ToArray())
            {
                if (!Active(c) || onPreRender == null) continue;
                try { onPreRender(c); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        static bool Active(Camera c) { return c != null && c.gameObject != null && c.isActiveAndEnabled; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;
        readonly Color32[] _pixels;
        readonly int _width, _height;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = System.Math.Max(0, width);
            _height = System.Math.Max(0, height);
            this.format = format;
            _pixels = new Color32[_width * _height];
        }

        public override int width { get { return _width; } }
        public override int height { get { return _height; } }
        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        // Pixels are kept at 8 bits a channel; a format without alpha keeps none. Coordinates repeat.
        public void SetPixel(int x, int y, Color color)
        {
            if (_pixels.Length == 0) return;
            Color32 c = color;
            if (format == TextureFormat.RGB24) c.a = 255;
            _pixels[Index(x, y)] = c;
        }

        // The pixels are already where they are read from; there is no GPU copy to update.
        public void Apply() { }

        int Index(int x, int y)
        {
            x %= _width; if (x < 0) x += _width;
            y %= _height; if (y < 0) y += _height;
            return y * _width + x;
        }
    }

    public class Font : Object { }

    // Only named by the game stand-in (MessageHud.ShowMessage's icon).
    public class Sprite : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperCenter }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            font = other.font;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    // Named after the GUI method that recorded it.
    public enum RecordedDrawKind { DrawTexture, DrawTextureWithTexCoords, Label }

    // One GUI draw: where, what (texture and its coordinates, or text in a copy of its style), and
    // GUI.color and GUI.matrix at the time.
    public sealed class RecordedDraw
    {
        internal RecordedDraw(RecordedDrawKind kind) { Kind = kind; }

        public RecordedDrawKind Kind { get; }
        public Rect Position { get; internal set; }
        public Texture Image { get; internal set; }
        public Rect TexCoords { get; internal set; }
        public string Text { get; internal set; }
        public GUIStyle Style { get; internal set; }
        public Color Color { get; internal set; }
        public Matrix4x4 Matrix { get; internal set; }
    }

    public static class GUI
    {
        static readonly List<RecordedDraw> _draws = new List<RecordedDraw>();
        static GUISkin _skin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get { return _skin ?? (_skin = new GUISkin()); } }

        // What the host reads: this frame's draws, in order.
        public static IReadOnlyList<RecordedDraw> Draws { get { return _draws; } }

        internal static void BeginFrame()
        {
            _draws.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f), RecordedDrawKind.DrawTexture);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            DrawTextureWithTexCoords(position, image, texCoords, RecordedDrawKind.DrawTextureWithTexCoords);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            _draws.Add(new RecordedDraw(RecordedDrawKind.Label)
            {
                Position = position, Text = text, Style = new GUIStyle(style), Color = color, Matrix = matrix
            });
        }

        // A missing texture draws nothing, as in Unity.
        static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, RecordedDrawKind kind)
        {
            if (image == null) return;
            _draws.Add(new RecordedDraw(kind)
            {
                Position = position, Image = image, TexCoords = texCoords, Color = color, Matrix = matrix
            });
        }
    }

    public static class GUIUtility
    {
        // Turns the GUI about a point: positive angles turn clockwise on screen, y running down.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            Matrix4x4 turn = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
            GUI.matrix = turn * GUI.matrix;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
