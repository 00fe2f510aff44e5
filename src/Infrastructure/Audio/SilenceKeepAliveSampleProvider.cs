/*
 * Endless source of silent samples in a given format. Read zero-fills the requested span and
 * always reports it as full, so a reader never sees the stream end.
 */
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Liefert endlos Stille im angegebenen Format.
    /// </summary>
    internal sealed class SilenceKeepAliveSampleProvider : ISampleProvider
    {
        public SilenceKeepAliveSampleProvider(WaveFormat waveFormat)
        {
            WaveFormat = waveFormat;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            for (var i = 0; i < count; i++)
            {
                buffer[offset + i] = 0;
            }

            return count;
        }
    }
}
