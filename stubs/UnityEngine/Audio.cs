// Part of the plain stand-in for the Unity engine: audio clips, audio sources, the mix and the output device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioType { MPEG, OGGVORBIS, WAV }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        // The samples, interleaved by channel.
        internal float[] Data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("lengthSamples must be positive", nameof(lengthSamples));
            if (channels <= 0) throw new ArgumentException("channels must be positive", nameof(channels));
            if (frequency <= 0) throw new ArgumentException("frequency must be positive", nameof(frequency));
            AudioClip clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            clip.Data = new float[(long)lengthSamples * channels];
            return clip;
        }

        // Copies as much of data as fits from the frame offsetSamples on.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            long start = (long)offsetSamples * channels;
            Array.Copy(data, 0, Data, start, Math.Min(data.Length, Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> All = new List<AudioSource>();
        static readonly float[] Mix = new float[AudioDevice.Frames * AudioDevice.Channels];

        AudioClip _clip;
        // The play position in frames of the clip.
        double _position;
        bool _playing;
        float _volume = 1f;

        public AudioSource() { All.Add(this); }

        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (!ReferenceEquals(value, _clip)) _position = 0.0;
                _clip = value;
            }
        }

        public float time
        {
            get { return _clip != null ? (float)(_position / _clip.frequency) : 0f; }
            set { if (_clip != null) _position = Math.Clamp((double)value, 0.0, _clip.length) * _clip.frequency; }
        }

        public bool isPlaying { get { return _playing && _clip != null; } }
        public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play() { _playing = _clip != null; }

        public void Stop()
        {
            _playing = false;
            _position = 0.0;
        }

        // One frame of sound: each playing source adds its block, filtered and scaled, to the mix.
        internal static void MixFrame()
        {
            // Each game frame mixes exactly 882 frames, 1/50 s at 44100 Hz, however long the frame
            // took. Unity instead mixes on its own audio thread, paced by the output device.
            Array.Clear(Mix);
            All.RemoveAll(s => s == null);
            foreach (AudioSource s in All.ToArray())
            {
                // Position, spatialBlend, rolloff, distances, priority and the mixer group play no
                // part in this mix. In Unity, a 3D source fades with its distance from the
                // listener.
                if (!s.isPlaying || s.Owner == null || !s.isActiveAndEnabled) continue;
                float[] block = s.Read();
                s.Filter(block);
                for (int i = 0; i < Mix.Length; i++) Mix[i] += block[i] * s._volume;
            }
            AudioDevice.Write(Mix);
        }

        // Reads one output block from the play position (linear resampling, mono to both sides) and advances.
        float[] Read()
        {
            AudioClip c = _clip;
            float[] block = new float[Mix.Length];
            double step = (double)c.frequency / AudioDevice.SampleRate;
            for (int f = 0; f < AudioDevice.Frames; f++)
            {
                double p = _position + f * step;
                if (p >= c.samples)
                {
                    if (!loop) break;
                    p %= c.samples;
                }
                int i = (int)p;
                int j = i + 1 < c.samples ? i + 1 : loop ? 0 : i;
                float t = (float)(p - i);
                for (int ch = 0; ch < AudioDevice.Channels; ch++)
                {
                    int from = Math.Min(ch, c.channels - 1);
                    float a = c.Data[(long)i * c.channels + from], b = c.Data[(long)j * c.channels + from];
                    block[f * AudioDevice.Channels + ch] = a + (b - a) * t;
                }
            }
            _position += AudioDevice.Frames * step;
            if (_position >= c.samples)
            {
                if (loop) _position %= c.samples;
                else Stop();
            }
            return block;
        }

        // Passes the block through OnAudioFilterRead of the enabled behaviours on this game object.
        void Filter(float[] block)
        {
            // OnAudioFilterRead is called here on the main thread, inside the frame, whereas Unity
            // calls it on the audio thread.
            object[] args = { block, AudioDevice.Channels };
            foreach (Component c in new List<Component>(gameObject.Components))
            {
                if (!(c is MonoBehaviour mb) || !mb.isActiveAndEnabled) continue;
                MethodInfo m = MonoBehaviour.Message(mb.GetType(), "OnAudioFilterRead");
                if (m == null || m.GetParameters().Length != 2) continue;
                try { m.Invoke(mb, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    // The output device: while open, each frame's mix goes to a WAV file (16-bit stereo PCM, 44100 Hz).
    public static class AudioDevice
    {
        internal const int SampleRate = 44100;
        internal const int Channels = 2;
        internal const int Frames = 882;

        static BinaryWriter _wav;
        static uint _dataBytes;

        public static void Open(string wavPath)
        {
            Close();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(wavPath)));
            _wav = new BinaryWriter(new FileStream(wavPath, FileMode.Create, FileAccess.Write, FileShare.Read));
            _dataBytes = 0;
            _wav.Write("RIFF"u8);
            _wav.Write(36u);
            _wav.Write("WAVEfmt "u8);
            _wav.Write(16);
            _wav.Write((short)1);
            _wav.Write((short)Channels);
            _wav.Write(SampleRate);
            _wav.Write(SampleRate * Channels * 2);
            _wav.Write((short)(Channels * 2));
            _wav.Write((short)16);
            _wav.Write("data"u8);
            _wav.Write(0u);
            _wav.Flush();
        }

        public static void Close()
        {
            _wav?.Dispose();
            _wav = null;
        }

        // Appends the mix and patches the header's sizes, so the file is a whole WAV after every frame.
        internal static void Write(float[] mix)
        {
            if (_wav == null) return;
            foreach (float v in mix) _wav.Write((short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f));
            _dataBytes += (uint)mix.Length * 2;
            _wav.Seek(4, SeekOrigin.Begin);
            _wav.Write(36 + _dataBytes);
            _wav.Seek(40, SeekOrigin.Begin);
            _wav.Write(_dataBytes);
            _wav.Seek(0, SeekOrigin.End);
            _wav.Flush();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
