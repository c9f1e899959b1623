// Part of the plain stand-in for the Unity engine: web requests for audio files (file URIs), decoded at once.
using System;
using System.IO;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string Url;
        internal AudioType Type;
        internal AudioClip Clip;
        UnityWebRequestAsyncOperation _operation;

        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads and decodes the whole file now; the operation is done when it returns.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unlike Unity, where the request runs over later frames, the whole request finishes
            // inside this call, so the returned operation is already done.
            if (_operation != null) throw new InvalidOperationException("The request has already been sent");
            _operation = new UnityWebRequestAsyncOperation();
            string path = null;
            // Only file URIs are read. Any other URL, http included, fails with ConnectionError,
            // where Unity would download it.
            if (Uri.TryCreate(Url, UriKind.Absolute, out Uri u) && u.IsFile) path = u.LocalPath;
            if (path == null) Fail(Result.ConnectionError, "Not a file URI: " + Url);
            else if (!File.Exists(path)) Fail(Result.ConnectionError, "File not found: " + path);
            else
            {
                try
                {
                    Clip = AudioDecoder.Decode(path, Type);
                    result = Result.Success;
                }
                catch (Exception e) { Fail(Result.DataProcessingError, "Cannot decode " + Path.GetFileName(path) + " as " + Type + ": " + e.Message); }
            }
            _operation.isDone = true;
            return _operation;
        }

        void Fail(Result r, string text)
        {
            result = r;
            error = text;
        }

        public void Dispose() { Clip = null; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { Url = uri, Type = audioType };
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.Clip; }
    }

    // Whole-file decoders to interleaved float samples.
    static class AudioDecoder
    {
        internal static AudioClip Decode(string path, AudioType type)
        {
            float[] data;
            int channels, frequency;
            switch (type)
            {
                case AudioType.WAV:
                    data = ReadWav(File.ReadAllBytes(path), out channels, out frequency);
                    break;
                case AudioType.MPEG:
                    using (MpegFile mp3 = new MpegFile(path))
                    {
                        data = ReadAll(mp3.ReadSamples, mp3.Channels);
                        channels = mp3.Channels;
                        frequency = mp3.SampleRate;
                    }
                    break;
                case AudioType.OGGVORBIS:
                    using (VorbisReader ogg = new VorbisReader(path))
                    {
                        data = ReadAll(ogg.ReadSamples, ogg.Channels);
                        channels = ogg.Channels;
                        frequency = ogg.SampleRate;
                    }
                    break;
                default:
                    throw new NotSupportedException("unsupported audio type");
            }
            if (channels <= 0 || frequency <= 0 || data.Length < channels) throw new InvalidDataException("no audio in the file");
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, frequency, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Reads blocks of whole frames until the decoder has no more.
        static float[] ReadAll(Func<float[], int, int, int> read, int channels)
        {
            int block = 4096 * Math.Max(1, channels);
            float[] all = new float[4 * block];
            int n = 0, got;
            while ((got = read(all, n, block)) > 0)
            {
                n += got;
                if (all.Length - n < block) Array.Resize(ref all, all.Length * 2);
            }
            Array.Resize(ref all, n);
            return all;
        }

        // RIFF WAVE: PCM of 8, 16, 24 or 32 bits, or IEEE float of 32 bits.
        static float[] ReadWav(byte[] b, out int channels, out int frequency)
        {
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException("not a RIFF WAVE file");
            int format = 0, bits = 0, align = 0;
            channels = frequency = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Tag(b, at);
                int size = (int)Math.Min(BitConverter.ToUInt32(b, at + 4), (uint)(b.Length - at - 8));
                int body = at + 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    frequency = BitConverter.ToInt32(b, body + 4);
                    align = BitConverter.ToUInt16(b, body + 12);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the format is the first two bytes of the sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || frequency <= 0) throw new InvalidDataException("data before fmt");
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    bool ieee = format == 3 && bits == 32;
                    if (!pcm && !ieee) throw new InvalidDataException("unsupported format " + format + " with " + bits + " bits");
                    int width = bits / 8;
                    if (align < width * channels) align = width * channels;
                    int frames = size / align;
                    float[] data = new float[frames * channels];
                    for (int f = 0; f < frames; f++)
                        for (int c = 0; c < channels; c++)
                            data[f * channels + c] = Sample(b, body + f * align + c * width, bits, ieee);
                    return data;
                }
                at = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        static float Sample(byte[] b, int at, int bits, bool ieee)
        {
            if (ieee) return BitConverter.ToSingle(b, at);
            switch (bits)
            {
                case 8: return (b[at] - 128) / 128f;
                case 16: return BitConverter.ToInt16(b, at) / 32768f;
                case 24: return ((b[at] | b[at + 1] << 8 | b[at + 2] << 16) << 8 >> 8) / 8388608f;
                default: return (float)(BitConverter.ToInt32(b, at) / 2147483648.0);
            }
        }

        static string Tag(byte[] b, int at) { return System.Text.Encoding.ASCII.GetString(b, at, 4); }
    }
}
