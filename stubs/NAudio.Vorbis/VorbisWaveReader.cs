/*
 * Stand-in for the NAudio.Vorbis package, which is not served here. Only the members the program
 * uses are present: a WaveStream/ISampleProvider that decodes Ogg Vorbis with NVorbis and delivers
 * IEEE float samples.
 */
using System;
using System.IO;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis
{
    public class VorbisWaveReader : WaveStream, ISampleProvider
    {
        private readonly VorbisReader _reader;
        private readonly WaveFormat _waveFormat;
        private float[] _readBuffer = Array.Empty<float>();

        public VorbisWaveReader(string fileName)
            : this(new VorbisReader(fileName))
        {
        }

        public VorbisWaveReader(Stream sourceStream, bool leaveOpen = false)
            : this(new VorbisReader(sourceStream, !leaveOpen))
        {
        }

        private VorbisWaveReader(VorbisReader reader)
        {
            _reader = reader;
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat => _waveFormat;

        public override long Length => _reader.TotalSamples * _waveFormat.BlockAlign;

        public override long Position
        {
            get => _reader.SamplePosition * _waveFormat.BlockAlign;
            set
            {
                if (value < 0 || value > Length)
                    throw new ArgumentOutOfRangeException(nameof(value));
                _reader.SamplePosition = value / _waveFormat.BlockAlign;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Whole sample frames only.
            count -= count % _waveFormat.BlockAlign;
            int floats = count / sizeof(float);
            if (_readBuffer.Length < floats)
                _readBuffer = new float[floats];

            int read = Read(_readBuffer, 0, floats);
            Buffer.BlockCopy(_readBuffer, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            count -= count % _waveFormat.Channels;
            return count <= 0 ? 0 : _reader.ReadSamples(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
