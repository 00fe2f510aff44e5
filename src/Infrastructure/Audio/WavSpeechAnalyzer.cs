/*
 * Finds spoken stretches in WAV bytes. The audio is read in windows of about 40 ms, and each
 * window's RMS level feeds a two-threshold start/stop state machine. Finished segments are
 * converted from sample positions to milliseconds, and Merge joins those that lie close together.
 * Input shorter than a WAV header, or any decoding error, yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Erkennt Sprechphasen in einem WAV-Buffer per RMS-Schwellwert.
    /// Rückgabe: Liste von (StartMs, EndMs) pro Rede-Segment.
    /// Verwendet NAudio.
    /// </summary>
    internal static class WavSpeechAnalyzer
    {
        private const float SpeechRmsThreshold = 0.010f;
        private const float SilenceRmsThreshold = 0.005f;
        private const int   SilenceHoldMs       = 350;
        private const int   MergeGapMs          = 800;
        private const int   WindowMs            = 40;

        public static IReadOnlyList<(int StartMs, int EndMs)> Analyze(byte[] wavBytes)
        {
            // 44 bytes is the size of a canonical WAV header, so anything shorter holds no audio.
            if (wavBytes == null || wavBytes.Length < 44) return Array.Empty<(int, int)>();

            try
            {
                var segs = new List<(int Start, int End)>();

                using var ms     = new MemoryStream(wavBytes, false);
                using var reader = new WaveFileReader(ms);
                ISampleProvider prov = reader.ToSampleProvider();

                // Mix down to mono
                if (prov.WaveFormat.Channels == 2)
                    prov = new StereoToMonoSampleProvider(prov);

                var sr          = prov.WaveFormat.SampleRate;
                // At 44100 Hz this gives 1764 samples per window and 15435 samples of hold, so
                // about nine quiet windows end a segment. The floor of 64 covers very low sample
                // rates.
                var windowSize  = Math.Max(64, sr * WindowMs / 1000);
                var holdSamples = Math.Max(1, sr * SilenceHoldMs / 1000);
                var buf         = new float[windowSize];

                bool inSpeech    = false;
                int  speechStart = 0;
                int  silenceCtr  = 0;
                int  pos         = 0;

                while (true)
                {
                    int read = prov.Read(buf, 0, windowSize);
                    if (read <= 0) break;

                    var rms = ComputeRms(buf, read);

                    if (!inSpeech)
                    {
                        // Speech starts at 0.010 but ends only below 0.005. Levels in between keep
                        // the segment open and reset the silence count, which stops flicker at the
                        // boundary.
                        if (rms >= SpeechRmsThreshold)
                        {
                            inSpeech    = true;
                            speechStart = pos;
                            silenceCtr  = 0;
                        }
                    }
                    else
                    {
                        if (rms < SilenceRmsThreshold)
                        {
                            silenceCtr += read;
                            if (silenceCtr >= holdSamples)
                            {
                                // Subtracting the counted silence puts the end at the first quiet
                                // sample, not where the hold ran out.
                                var endPos = pos + read - silenceCtr;
                                segs.Add((SamplesToMs(speechStart, sr), SamplesToMs(endPos, sr)));
                                inSpeech   = false;
                                silenceCtr = 0;
                            }
                        }
                        else
                        {
                            silenceCtr = 0;
                        }
                    }

                    pos += read;
                }

                // Speech still running when the data ends is closed at the last sample read.
                if (inSpeech)
                    segs.Add((SamplesToMs(speechStart, sr), SamplesToMs(pos, sr)));

                return Merge(segs, MergeGapMs);
            }
            catch
            {
                return Array.Empty<(int, int)>();
            }
        }

        private static float ComputeRms(float[] buf, int count)
        {
            float sum = 0f;
            for (int i = 0; i < count; i++) sum += buf[i] * buf[i];
            return (float)Math.Sqrt(sum / count);
        }

        /// <summary>
        /// Widening to long keeps samples times 1000 from overflowing int, which would happen past
        /// about 48 seconds at 44.1 kHz.
        /// </summary>
        private static int SamplesToMs(int samples, int sampleRate) =>
            (int)((long)samples * 1000 / sampleRate);

        private static IReadOnlyList<(int StartMs, int EndMs)> Merge(
            List<(int Start, int End)> segs, int gapMs)
        {
            if (segs.Count == 0) return Array.Empty<(int, int)>();
            if (segs.Count == 1) return segs;

            var merged = new List<(int, int)>(segs.Count);
            int s = segs[0].Start, e = segs[0].End;

            for (int i = 1; i < segs.Count; i++)
            {
                var (ns, ne) = segs[i];
                // Segments arrive in time order, so only the gap to the previous end matters. E.g.
                // (0,1200) and (1900,3000) are 700 ms apart and become (0,3000).
                if (ns - e <= gapMs)
                    e = Math.Max(e, ne);
                else
                {
                    merged.Add((s, e));
                    s = ns;
                    e = ne;
                }
            }

            merged.Add((s, e));
            return merged;
        }
    }
}
