// Stand-in for the Unity engine: animation curves and colour gradients.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        float m_Time, m_Value;

        public Keyframe(float time, float value) { m_Time = time; m_Value = value; }

        public float time { get => m_Time; set => m_Time = value; }
    }

    /// <summary>
    /// This stub only holds the keys, sorted by time. Unity's AnimationCurve can also evaluate
    /// itself and add or move keys, and this class has none of that.
    /// </summary>
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys => (Keyframe[])m_Keys.Clone();
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour from the colour keys, alpha from the alpha keys, each linear between its keys.
    // A new gradient is opaque white, as in Unity.
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = value == null ? new GradientColorKey[0] : (GradientColorKey[])value.Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = value == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])value.Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                int i = Segment(n, k => m_ColorKeys[k].time, time, out float u);
                c = Color.Lerp(m_ColorKeys[i].color, m_ColorKeys[Math.Min(i + 1, n - 1)].color, u);
            }
            float alpha = 1f;
            n = m_AlphaKeys.Length;
            if (n > 0)
            {
                int i = Segment(n, k => m_AlphaKeys[k].time, time, out float u);
                alpha = Mathf.Lerp(m_AlphaKeys[i].alpha, m_AlphaKeys[Math.Min(i + 1, n - 1)].alpha, u);
            }
            return new Color(c.r, c.g, c.b, alpha);
        }

        // The key i before time and how far (0..1) time lies toward key i + 1.
        static int Segment(int n, Func<int, float> timeOf, float time, out float u)
        {
            u = 0f;
            if (time <= timeOf(0)) return 0;
            for (int i = 1; i < n; i++)
            {
                float t0 = timeOf(i - 1), t1 = timeOf(i);
                if (time <= t1)
                {
                    u = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return i - 1;
                }
            }
            return n - 1;
        }
    }
}
