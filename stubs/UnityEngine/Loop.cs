// Stand-in for the Unity engine: the fixed 0.02 s frame loop, time, keys, screen and log.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The host's handle on the engine: each Step is one frame, in Unity's message order.
    public static class Frames
    {
        public const float Length = 0.02f;

        public static void Step()
        {
            Time.Advance();
            MonoBehaviour.SendAll("FixedUpdate");
            Rigidbody.Simulate(Time.fixedDeltaTime);
            MonoBehaviour.SendAll("Update");
            MonoBehaviour.RunCoroutines();
            MonoBehaviour.SendAll("LateUpdate");
            Camera.PreRenderAll();
            GUI.BeginFrame();
            MonoBehaviour.SendAll("OnGUI");
            AudioSource.MixFrame();
            Object.DestroyDoomed();
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / Length); i > 0; i--) Step();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Here deltaTime is always 0.02 s and realtimeSinceStartup equals time. In Unity,
        /// deltaTime is the measured length of the last frame and realtimeSinceStartup counts
        /// wall-clock seconds.
        /// </summary>
        public static float deltaTime { get { return Frames.Length; } }
        public static float fixedDeltaTime { get { return Frames.Length; } }
        public static float realtimeSinceStartup { get { return time; } }
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time = frameCount * Frames.Length;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1
    }

    public static class Input
    {
        // Frames each key stays held, and the keys that went down this frame.
        static readonly Dictionary<KeyCode, int> Held = new Dictionary<KeyCode, int>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return Held.ContainsKey(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }

        // The host presses a key for the coming frames (at least one).
        public static void Press(KeyCode key, float seconds = 0f)
        {
            if (!Held.ContainsKey(key)) Down.Add(key);
            Held[key] = Math.Max(1, Mathf.RoundToInt(seconds / Frames.Length));
        }

        internal static void EndFrame()
        {
            Down.Clear();
            foreach (KeyCode k in new List<KeyCode>(Held.Keys))
                if (--Held[k] <= 0) Held.Remove(k);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, unlike Unity, which reports the current screen or window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Debug
    {
        public static void LogException(Exception e) { Console.WriteLine("Exception: " + e); }
    }
}
