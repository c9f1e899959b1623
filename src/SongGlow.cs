using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SeaLegs
{
    // Makes it visible that a crew is singing. At the helm:
    //   - the wind icon turns gold and pulses, and the wind indicator grows with the beat,
    //   - a pair of foaming mugs sways under the wind indicator, with the number of singers beneath them,
    //   - and lit streamers drift along the boat past the sail, fading in and out as they go.
    [HarmonyPatch]
    internal static class SongGlow
    {
        private static readonly Color Gold = new Color(1f, 0.78f, 0.32f);

        private const int MaxRibbons = 8;
        private const int RibbonPoints = 14;

        private static Ship _ship;
        private static int _singers;
        private static float _bonus;
        private static float _level;
        private static GameObject _root;
        private static readonly List<LineRenderer> _ribbons = new List<LineRenderer>();
        private static Vector3 _sailCenter;
        private static Vector3 _sailSize;
        private static Material _mat;

        internal static float Level => _level;
        internal static float Beat => 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f * 0.9f);

        internal static void Update(Ship ship)
        {
            // Any change of boat, including leaving the helm, runs Clear, which zeroes the level,
            // so the glow on a new boat fades in from nothing.
            if (ship != _ship)
            {
                Clear();
                _ship = ship;
                if (ship != null)
                {
                    Plugin.Debug($"[glow] steering {ship.name}");
                    MeasureSail(ship);
                }
            }

            float target = 0f;
            if (_ship != null &&
                Plugin.HelmGlow.Value)
            {
                _singers = Song.Singers(_ship);
                _bonus = Song.Bonus(_singers);
                // Guards against dividing by a zero or near-zero maximum. A bonus of 0.1 against a
                // maximum of 0.2 gives 0.5.
                target = Plugin.MaxBonus.Value > 1e-3f ? Mathf.Clamp01(_bonus / Plugin.MaxBonus.Value) : 0f;
                // Singing at all is visible even when the bonus rounds down.
                if (_singers > 0)
                {
                    target = Mathf.Max(target, 0.25f);
                }
            }
            // Rises or falls at 0.8 per second: zero to full takes 1.25 s, zero to the 0.25 floor
            // about 0.3 s.
            _level = Mathf.MoveTowards(_level, target, Time.deltaTime * 0.8f);

            if (_ship == null)
            {
                if (_level <= 0f)
                {
                    Clear();
                }
                return;
            }

            // The pulse swings the brightness between 55% and 100% of the level.
            HelmView.Glow(_level * (0.55f + 0.45f * Beat));
            Ribbons();
        }

        internal static void Clear()
        {
            if (_root != null)
            {
                // Destroying the root takes every streamer with it, so the list is emptied too.
                Object.Destroy(_root);
            }
            _root = null;
            _ribbons.Clear();
            _ship = null;
            _level = 0f;
            _singers = 0;
        }

        // Where the lit streamers belong: roughly at the sail. Measured from the sail's renderers, with a fallback
        // for boats without one.
        private static void MeasureSail(Ship ship)
        {
            _sailCenter = new Vector3(0f, 5f, 0f);
            _sailSize = new Vector3(4f, 4f, 0.5f);
            if (ship.m_sailObject == null)
            {
                return;
            }
            bool any = false;
            // Seeded from the first renderer, because a default Bounds sits at the origin and
            // encapsulating into it would stretch the box to the boat's pivot.
            Bounds b = default;
            // Inactive renderers are included, so a furled sail is still measured.
            foreach (Renderer r in ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
            {
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }
            if (!any)
            {
                return;
            }
            // The bounds are in world space, so express the extent along the boat's own axes instead.
            Transform t = ship.transform;
            // A world box turned with the boat is wider than the sail, so the width is taken from
            // the world extents along the boat's right axis. With the boat turned 90° about y,
            // t.right lies along world z and the width comes from e.z * 2.
            _sailCenter = t.InverseTransformPoint(b.center);
            Vector3 e = b.extents;
            _sailSize = new Vector3(
                Mathf.Abs(Vector3.Dot(t.right, Vector3.right)) * e.x * 2f + Mathf.Abs(Vector3.Dot(t.right, Vector3.forward)) * e.z * 2f,
                e.y * 2f,
                1f);
            _sailSize.x = Mathf.Clamp(_sailSize.x, 1.5f, 12f);
            _sailSize.y = Mathf.Clamp(_sailSize.y, 1.5f, 12f);
            Plugin.Debug($"[glow] sail of {ship.name} at {_sailCenter.ToString("0.0")}, about {_sailSize.x:0.0} x {_sailSize.y:0.0} m");
        }

        private static void Ribbons()
        {
            // The streamers slide forward along the boat past the sail; their gradient fades them in and out,
            // so they never appear or disappear abruptly.
            bool want = _level > 0.01f && (_ship.IsSailUp() || _ship.GetSpeedSetting() == Ship.Speed.Slow);
            // A base of two plus two per singer: no singers gives 2, one gives 4, three or more
            // reach the cap of 8.
            int n = want ? Mathf.Clamp(2 + _singers * 2, 2, MaxRibbons) : 0;

            if (n > 0 &&
                _root == null)
            {
                _root = new GameObject("SeaLegs_SongWind");
                _root.transform.SetParent(_ship.transform, false);
            }
            if (_root == null)
            {
                return;
            }

            // Streamers are only ever added. Those beyond n are disabled and reused later rather
            // than destroyed.
            while (_ribbons.Count < n)
            {
                _ribbons.Add(NewRibbon(_ribbons.Count));
            }
            for (int i = 0; i < _ribbons.Count; i++)
            {
                LineRenderer r = _ribbons[i];
                bool on = i < n;
                if (r.enabled != on)
                {
                    r.enabled = on;
                }
                if (on)
                {
                    Lay(r, i);
                }
            }
        }

        private static LineRenderer NewRibbon(int i)
        {
            GameObject go = new GameObject($"ribbon{i}");
            go.transform.SetParent(_root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // Local space, so the positions Lay writes are in the boat's frame and the streamers
            // travel with it.
            lr.useWorldSpace = false;
            lr.positionCount = RibbonPoints;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.sharedMaterial = Material();
            // Point 0 is the tail, so the streamer is thin at its tail, widest at 60% of its
            // length and tapers again at the head.
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.02f),
                new Keyframe(0.6f, 0.16f),
                new Keyframe(1f, 0.04f));
            return lr;
        }

        // A streamer that runs from behind the sail to ahead of it: each has its own place across and above the sail,
        // its own lifetime and its own wave, so they do not move in step.
        private static void Lay(LineRenderer lr, int i)
        {
            // Steps of 0.618 and 0.382 spread the streamers across and above the sail; wx and wy
            // lie in [-1, 1). Streamer 0 sits at wx = -1, wy = -0.66; streamer 1 at wx = 0.236, wy
            // = 0.104.
            float wx = ((i * 0.618f) % 1f) * 2f - 1f;
            float wy = ((i * 0.382f + 0.17f) % 1f) * 2f - 1f;
            // 2.4, 2.75 or 3.1 seconds.
            float life = 2.4f + (i % 3) * 0.35f;
            float seed = i * 1.7f;
            float f = ((Time.time + seed) % life) / life;

            // Over one life the head moves along local z from 6 m behind the sail centre to 9 m
            // ahead of it, with the tail 5 m behind the head.
            float far = _sailCenter.z - 6f;
            float near = _sailCenter.z + 9f;
            float fwd = Mathf.Lerp(far, near, f);
            float rearEnd = fwd - 5f;

            for (int p = 0; p < RibbonPoints; p++)
            {
                float t = p / (float)(RibbonPoints - 1);
                float dz = Mathf.Lerp(rearEnd, fwd, t);
                float x = _sailCenter.x + (wx * _sailSize.x * 0.38f)
                    + Mathf.Sin(dz * 0.8f + seed) * 0.35f;
                float y = _sailCenter.y + (wy * _sailSize.y * 0.32f)
                    + Mathf.Sin(dz * 0.55f + seed * 1.3f) * 0.3f;
                lr.SetPosition(p, new Vector3(x, y, dz));
            }

            // Fades in at the start of its life and out at the end, pulsing with the beat.
            float fade = Mathf.Clamp01(f * 4f) * Mathf.Clamp01((1f - f) * 4f);
            float bright = _level * fade * (0.55f + 0.45f * Beat);
            lr.colorGradient = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(Gold, 0f),
                    new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0.75f),
                    new GradientColorKey(Gold, 1f)
                },
                alphaKeys = new[]
                {
                    // Transparent at both ends, brightest a little ahead of the middle.
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(bright * 0.9f, 0.65f),
                    new GradientAlphaKey(0f, 1f)
                }
            };
        }

        private static Material Material()
        {
            if (_mat != null)
            {
                return _mat;
            }
            Shader sh = null;
            // Tried in order; a shader that is found but unsupported is skipped. One material
            // serves all streamers and is kept through Clear.
            foreach (string name in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" })
            {
                sh = Shader.Find(name);
                if (sh != null &&
                    sh.isSupported)
                {
                    break;
                }
                sh = null;
            }
            _mat = new Material(sh != null ? sh : Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
            Plugin.Debug($"[glow] ribbon shader {_mat.shader.name}");
            return _mat;
        }

        // The wind indicator, gilded and pulsing. UpdateShipHud sets its colour every frame, so it is set after it here.
        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        [HarmonyPostfix]
        private static void ShipHud(Hud __instance)
        {
            if (__instance.m_shipWindIcon == null)
            {
                return;
            }
            float level = Plugin.Enabled.Value && _ship != null
                ? _level
                : 0f;
            // The game sets this colour each frame, so it only needs changing while there is a
            // glow. At level 1 it moves 60% to 100% of the way to gold with the beat.
            if (level > 1e-3f)
            {
                __instance.m_shipWindIcon.color =
                    Color.Lerp(__instance.m_shipWindIcon.color, Gold, level * (0.6f + 0.4f * Beat));
            }
            // Written on every call, not only while singing, so the indicator returns to scale 1
            // once the level is zero.
            if (__instance.m_shipWindIconRoot != null)
            {
                __instance.m_shipWindIconRoot.localScale =
                    Vector3.one* (1f + 0.12f * level * Beat);
            }
        }


        private static Font _font;
        private static GUIStyle _style;
        private static Texture2D _mug;
        private static bool _anchorLogged;

        // Two foamy mugs swaying under the wind indicator and the number of singers below them,
        // drawn on top of everything, placed by the indicator's own rect.
        internal static void OnGUI()
        {
            if (_ship == null ||
                _level <= 0.01f ||
                _singers <= 0 ||
                !Plugin.HelmGlow.Value)
            {
                return;
            }
            Hud hud = Hud.instance;
            if (hud == null ||
                hud.m_shipHudRoot == null ||
                !hud.m_shipHudRoot.activeInHierarchy)
            {
                return;
            }
            // The search repeats on each call until the font is found.
            if (_font == null)
            {
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f.name == "AveriaSerifLibre-Bold")
                    {
                        _font = f;
                        break;
                    }
                }
            }
            if (_style == null)
            {
                // GUI.skin can only be read inside OnGUI, so the style is built here on first use.
                _style = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter };
                if (_font != null)
                {
                    _style.font = _font;
                }
            }

            // The wind indicator on screen, placed by the game.
            Rect ic;
            RectTransform ind = hud.m_shipWindIndicatorRoot;
            if (ind != null)
            {
                Vector3 sc = ind.position;
                float half = Mathf.Max(
                    Mathf.Abs(ind.rect.width * ind.lossyScale.x),
                    Mathf.Abs(ind.rect.height * ind.lossyScale.y)) / 2f;
                // A measured size under 10 px is treated as unusable and 40 px is used.
                if (half < 10f)
                {
                    half = 40f;
                }
                if (!_anchorLogged)
                {
                    _anchorLogged = true;
                    Plugin.Debug($"[glow] wind indicator at {sc.ToString("0")}, half size {half:0}, pivot {ind.pivot}");
                }
                // GUI y runs down from the top while the indicator's position runs up from the
                // bottom, hence the flip. The rect is centred on that position whatever the pivot.
                ic = new Rect(sc.x - half, Screen.height - sc.y - half, half * 2f, half * 2f);
            }
            else
            {
                ic = new Rect(Screen.width / 2f - 40f, Screen.height - 260f, 80f, 80f);
            }

            // Fully opaque from level 0.67 up. At the 0.25 floor the mugs are drawn at 0.375.
            float a = Mathf.Clamp01(_level * 1.5f);
            float beat = Mathf.Sin(Time.time * Mathf.PI * 2f * 0.9f);
            // Zero while the sine is below 0.1 and easing to 1 at its peak, so the mugs rest for
            // just over half of each beat and clink at the top. The 0.9 Hz matches Beat, so mugs
            // and glow pulse together.
            float sway = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((beat - 0.1f) / 0.9f));
            const float size = 30f;
            float cx = ic.center.x;
            float top = ic.yMax + 2f;
            // They part wide enough to show the foam between them.
            float spread = (1f - sway) * 7f;

            Rect left = new Rect(cx - size + 3f - spread, top, size, size);
            Rect right = new Rect(cx - 3f + spread, top, size, size);
            // Positive angles turn clockwise on screen, so with the pivot at the bottom both mugs
            // tip toward each other. The right one is mirrored so its handle faces outward.
            Mug(left, sway * 18f, false, a);
            Mug(right, -sway * 18f, true, a);

            // The foam spills: white drops flying out near the height of the sway.
            if (sway > 0.85f)
            {
                // u runs 0 to 1 over the top 15% of the sway. Five drops fan upward from -70° to
                // 70°, flying 4 to 13 px out while shrinking from 4 to 2.5 px.
                float u = (sway - 0.85f) / 0.15f;
                for (int d = 0; d < 5; d++)
                {
                    float ang = (-70f + d * 35f) * Mathf.Deg2Rad;
                    float dist = 4f + u * 9f;
                    Vector2 fp = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * dist;
                    float dropSize = 4f - u * 1.5f;
                    GUI.color = new Color(1f, 0.96f, 0.82f, a * (1f - u * 0.5f));
                    GUI.DrawTexture(new Rect(cx + fp.x - dropSize / 2f, top + 3f + fp.y - dropSize / 2f, dropSize, dropSize), Texture2D.whiteTexture);
                }
            }

            // The head count, under them. Only worth showing once there is more than one.
            if (_singers >= 2)
            {
                string num = _singers.ToString();
                Rect r = new Rect(cx - 30f, top + size - 1f, 60f, 26f);
                GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), num, _style);
                GUI.color = new Color(1f, 0.85f, 0.45f, a);
                GUI.Label(r, num, _style);
            }
            // GUI.color is shared by all later GUI drawing.
            GUI.color = Color.white;
        }

        // One mug: a drawn texture with a shadow under it, rotated about the middle of its bottom edge.
        private static void Mug(Rect r, float angle, bool mirror, float a)
        {
            Matrix4x4 old = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, new Vector2(r.center.x, r.yMax));
            // A negative width in the texture coordinates flips the image horizontally.
            Rect uv = mirror ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f* a);
            GUI.DrawTextureWithTexCoords(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), MugTex(), uv);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTextureWithTexCoords(r, MugTex(), uv);
            // Restored so the rotation does not carry over to later drawing.
            GUI.matrix = old;
        }

        // A drawn sea-mug: a hooped wooden tankard with a dark outline and a ring handle, under a wavy head of foam
        // that runs down the front.
        private static Texture2D MugTex()
        {
            if (_mug != null)
            {
                return _mug;
            }
            const int n = 32;
            Color wood = new Color(0.62f, 0.40f, 0.20f);
            Color dark = new Color(0.38f, 0.23f, 0.11f);
            Color band = new Color(0.55f, 0.55f, 0.58f);
            Color foam = new Color(1f, 0.96f, 0.84f);
            Color ink = new Color(0.16f, 0.10f, 0.05f);
            _mug = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave };
            // Texture rows count from the bottom, so y = 2 is the base of the tankard and the foam
            // sits at the top.
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    Color col = Color.clear;
                    // The tankard itself.
                    bool body = x >= 10 && x <= 27 && y >= 2 && y <= n - 11;
                    // The handle, a ring on the left side of the tankard.
                    float hx = x - 9.5f;
                    float hy = y - 12f;
                    float hd = Mathf.Sqrt(hx * hx * 1.3f + hy * hy);
                    // Kept to x < 10 so the ring never overlaps the body. The 1.3 factor on x
                    // squeezes the ring horizontally.
                    bool handle = x < 10 && hd >= 3.6f && hd <= 6.8f;
                    // The foam head over the rim, with a wavy top edge.
                    float hang = 25f + 1.6f * Mathf.Sin(x * 0.95f) + 0.8f * Mathf.Sin(x * 2.3f + 1f);
                    bool head = x >= 9 && x <= 28 && y >= 20 && y <= hang;
                    // Foam running down the front of the tankard.
                    bool spill = x >= 22 && x <= 24 && y >= 15 && y <= n - 11;
                    if (handle)
                    {
                        col = hd < 4.4f || hd > 6f ? ink : dark;
                    }
                    if (body)
                    {
                        // Hoops fall at x = 10, 15, 20 and 25; the one at 10 is covered by the
                        // outline.
                        bool hoop = (x - 10) % 5 == 0;
                        bool rim = (y >= 5 && y <= 6) || (y >= 16 && y <= 17);
                        // Darkens toward the right, reaching 57% of the way to dark at x = 27.
                        col = rim ? band : hoop ? dark : Color.Lerp(wood, dark, (x - 10) / 30f);
                        // The outline along the sides and the bottom.
                        if (x == 10 || x == 27 || y == 2)
                        {
                            col = ink;
                        }
                    }
                    // Comes after body and handle, so the foam covers the top two rows of the body
                    // and the spill runs over its front.
                    if (head || spill)
                    {
                        // Bright foam right at the top edge of the head, slightly shaded elsewhere.
                        col = head && hang - y < 1.2f
                            ? foam
                            : Color.Lerp(foam, new Color(0.9f, 0.82f, 0.62f), 0.15f);
                    }
                    _mug.SetPixel(x, y, col);
                }
            }
            // Pixel writes only take effect once Apply runs.
            _mug.Apply();
            return _mug;
        }
    }
}
