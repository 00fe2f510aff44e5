/*
 * Wraps a float sample source so it sounds as if heard over a telephone. Each channel gets its own
 * 450 Hz high-pass and 3200 Hz low-pass filter, followed by a gain and a tanh soft clip. The
 * output format equals the source format. The filters keep state across Read calls, so an instance
 * follows one continuous stream.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;

namespace WerWirdMillionaer.Utils
{
    internal sealed class TelephoneEffectSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private readonly BiQuadFilter[] _highPass;
        private readonly BiQuadFilter[] _lowPass;

        public TelephoneEffectSampleProvider(ISampleProvider source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            WaveFormat = source.WaveFormat;

            // Keeps at least one filter pair even if the format reports zero channels.
            _channels = Math.Max(1, WaveFormat.Channels);

            var sampleRate = WaveFormat.SampleRate;

            _highPass = new BiQuadFilter[_channels];
            _lowPass = new BiQuadFilter[_channels];

            for (int ch = 0; ch < _channels; ch++)
            {
                _highPass[ch] = BiQuadFilter.HighPassFilter(sampleRate, 450f, 0.90f);
                _lowPass[ch] = BiQuadFilter.LowPassFilter(sampleRate, 3200f, 0.80f);
            }
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            if (read <= 0)
                return read;

            for (int i = 0; i < read; i++)
            {
                var bufferIndex = offset + i;
                // Samples are interleaved, so i modulo the channel count picks the channel; this
                // assumes each Read starts on a frame boundary.
                var channelIndex = _channels > 1 ? i % _channels : 0;

                var sample = buffer[bufferIndex];

                sample = _highPass[channelIndex].Transform(sample);
                sample = _lowPass[channelIndex].Transform(sample);

                // kleine Boost + leichte Sättigung wie „aus dem Telefon“
                sample *= 1.35f;
                // Total gain before tanh is 1.35 × 1.15 ≈ 1.55, and output is capped at ±0.78: an
                // input of 0.5 becomes tanh(0.776) × 0.78 ≈ 0.51.
                sample = MathF.Tanh(sample * 1.15f) * 0.78f;

                buffer[bufferIndex] = sample;
            }

            return read;
        }
    }
}
