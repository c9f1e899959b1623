using UnityEngine;

namespace SeaLegs;

// Pitch that keeps the length: a granular pitch shift run on the AudioSource's output in OnAudioFilterRead, using two crossfaded grains.
//
// The ratio is written from the main thread and read on the audio thread, which takes whatever value was last written.
internal class PitchShift : MonoBehaviour
{
	const int Window = 2048;
	const int Size   = 8192;

	internal volatile float Ratio = 1f;

	float[][] _buf;
	int _write;
	float _phase;

	void OnAudioFilterRead(float[] data, int channels)
	{
		// Read once, so the whole block uses one ratio.
		float r = Ratio;
		if (channels <= 0 || Mathf.Abs(r - 1f) < 0.001f) return;

		if (_buf == null || _buf.Length != channels)
		{
			_buf = new float[channels][];
			for (int c = 0; c < channels; c++) _buf[c] = new float[Size];
			_write = 0;
			_phase = 0f;
		}

		// The grains' delay changes by (1 - r) each sample while the write head advances 1: with r above 1 the delay shrinks and the playback comes out sharp.
		float speed  = 1f - r;
		int   frames = data.Length / channels;

		for (int f = 0; f < frames; f++)
		{
			float p1 = _phase;
			float p2 = p1 + Window / 2;
			if (p2 >= Window) p2 -= Window;

			// Triangle window: a grain weighs 0 at phase 0, where its delay jumps, and the two
			// weights always sum to 1. Phase 512 gives 0.5 each.
			float w1              = 1f - Mathf.Abs(2f * p1 / Window - 1f);
			float w2              = 1f - w1;

			for (int ch = 0; ch < channels; ch++)
			{
				float[] b = _buf[ch];
				b[_write] = data[f * channels + ch];

				data[f * channels + ch] = Tap(b, p1) * w1 + Tap(b, p2) * w2;
			}

			_write = (_write + 1) % Size;

			// r = 2 gives speed -1, so reads advance two samples per written one, an octave up.
			_phase += speed;
			if (_phase >= Window) _phase -= Window;
			else if (_phase < 0f)  _phase += Window;
		}
	}

	// Linear read, delay samples behind the write head.
	float Tap(float[] b, float delay)
	{
		// The -1 keeps j on or behind the sample just written.
		float pos = _write - 1f - delay;
		while (pos < 0f) pos += Size;

		int   i    = (int)pos;
		float frac = pos - i;
		int   j    = (i + 1) % Size;
		return b[i] + (b[j] - b[i]) * frac;
	}
}
