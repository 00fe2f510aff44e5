/*
 * Wraps a WaveStream and replays the byte range between two block-aligned positions, jumping back
 * to the loop start whenever the end is reached. The range is derived once from the time bounds
 * using the format's average bytes per second. Read always fills the requested count, so playback
 * never ends by itself; Length and Position pass straight through to the source.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Samplepräziser Loop-Stream: wiederholt die Region zwischen loopStart und loopEnd
    /// (auf BlockAlign ausgerichtet) ohne Crossfade.
    /// </summary>
    public sealed class LoopRegionStream : WaveStream
    {
        private readonly WaveStream _source;
        private readonly long _loopStartBytes;
        private readonly long _loopEndBytes;
        public LoopRegionStream(
            WaveStream source,
            TimeSpan loopStart,
            TimeSpan loopEnd)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            WaveFormat = source.WaveFormat;

            if (loopEnd <= loopStart)
                throw new ArgumentException("loopEnd must be greater than loopStart");

            int bytesPerSecond = WaveFormat.AverageBytesPerSecond;
            // Time is converted with AverageBytesPerSecond and rounded down to a whole block, so a
            // jump never lands inside a sample frame.
            _loopStartBytes = AlignToBlock((long)(loopStart.TotalSeconds * bytesPerSecond), WaveFormat.BlockAlign);
            _loopEndBytes = AlignToBlock((long)(loopEnd.TotalSeconds * bytesPerSecond), WaveFormat.BlockAlign);

            // Rounding down can collapse a very short region to zero bytes, which is rejected
            // here.
            if (_loopEndBytes <= _loopStartBytes)
                throw new ArgumentException("loop region too small or invalid");
        }

        public override WaveFormat WaveFormat { get; }

        public override long Length => _source.Length;

        public override long Position
        {
            get => _source.Position;
            set => _source.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalRead = 0;

            while (totalRead < count)
            {
                if (_source.Position >= _loopEndBytes)
                    _source.Position = _loopStartBytes;

                // A read never crosses the loop end, so the bytes after it are never returned.
                long available = _loopEndBytes - _source.Position;
                int toRead = (int)Math.Min(count - totalRead, available);

                int read = _source.Read(buffer, offset + totalRead, toRead);
                // A zero read (source exhausted before the loop end) also wraps to the loop start
                // instead of ending the stream.
                if (read == 0)
                {
                    _source.Position = _loopStartBytes;
                }
                else
                {
                    totalRead += read;
                }
            }

            return totalRead;
        }

        /// <summary>
        /// Example: value 17643 with BlockAlign 4 gives 17640.
        /// </summary>
        private static long AlignToBlock(long value, int blockAlign) =>
            value - (value % blockAlign);
    }
}
