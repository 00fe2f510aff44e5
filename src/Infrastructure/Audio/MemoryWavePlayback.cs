/*
 * Serves a fixed PCM byte array as an NAudio IWaveProvider, played once from a read cursor.
 * Instances are built either from raw 16-bit PCM or from a generated sine tone.
 */
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>16-bit PCM aus Speicher — Puffer für WasapiOut/WaveOut.</summary>
internal sealed class MemoryWavePlayback : IWaveProvider, IDisposable
{
    private readonly byte[] _buffer;
    private readonly WaveFormat _format;
    /// <summary>
    /// Byte offset of the read cursor; it advances with each Read and only moves back through
    /// Reset.
    /// </summary>
    private int _position;

    private MemoryWavePlayback(byte[] buffer, WaveFormat format)
    {
        _buffer = buffer;
        _format = format;
    }

    public WaveFormat WaveFormat => _format;

    public int Length => _buffer.Length;

    /// <summary>
    /// Copies at most count bytes starting at the cursor and returns 0 once the buffer is
    /// exhausted, which is the IWaveProvider end-of-stream signal.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        int remain = _buffer.Length - _position;
        int n = Math.Min(count, remain);
        if (n <= 0)
            return 0;
        Array.Copy(_buffer, _position, buffer, offset, n);
        _position += n;
        return n;
    }

    public void Reset() => _position = 0;

    /// <summary>
    /// Wraps the array without copying it, so later changes to the array show up in playback.
    /// </summary>
    public static MemoryWavePlayback FromPcm16(byte[] pcm, WaveFormat format)
        => new(pcm, format);

    public static MemoryWavePlayback CreateSineTone(int frequencyHz, int durationMs, float gain, WaveFormat format)
    {
        // Counts frames; for example, 44100 Hz × 250 ms / 1000 = 11025. The multiplication happens
        // before the integer division.
        int totalSamples = format.SampleRate * durationMs / 1000;
        int bytesPerSample = format.Channels * (format.BitsPerSample / 8);
        var data = new byte[totalSamples * bytesPerSample];
        // Gain is clamped to 0.05–1, so even 0 still produces a quiet tone; 0.5 gives an amplitude
        // of 16383.5.
        double amplitude = Math.Clamp(gain, 0.05f, 1f) * 32767f;
        for (int i = 0; i < totalSamples; i++)
        {
            double t = i / (double)format.SampleRate;
            short sample = (short)(amplitude * Math.Sin(2 * Math.PI * frequencyHz * t));
            int offset = i * bytesPerSample;
            for (int ch = 0; ch < format.Channels; ch++)
            {
                // Every channel receives the same 16-bit sample, little-endian, with channels two
                // bytes apart.
                int o = offset + ch * 2;
                data[o] = (byte)(sample & 0xFF);
                data[o + 1] = (byte)((sample >> 8) & 0xFF);
            }
        }

        return new MemoryWavePlayback(data, format);
    }

    public void Dispose()
    {
    }
}
