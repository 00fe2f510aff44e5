/*
 * Plays WAV audio from a URL or a byte array through NAudio, one sound at a time per instance.
 * Every play first stops the previous one under a lock and sets up a cancellation source. The URL
 * variant downloads outside the lock and checks that source afterwards, so a later play or Stop
 * drops a download still in flight. Download, decoding and playback errors end the call silently.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    public sealed class UrlAudioPlayer : IDisposable
    {
        /// <summary>
        /// One HttpClient is shared by all instances; neither Stop nor Dispose disposes it.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private IWavePlayer? _waveOut;
        private WaveStream? _reader;
        private CancellationTokenSource? _cts;
        private readonly object _sync = new object();

        public async Task PlayWavFromUrlAsync(string url, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            CancellationToken token;
            lock (_sync)
            {
                Stop();

                // The source is linked to the caller's token, so either the caller or this
                // player's Stop cancels the download.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                token = _cts.Token;
            }

            byte[] bytes;
            try
            {
                bytes = await _http.GetByteArrayAsync(url, token).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // 44 bytes is the size of a canonical WAV header, so anything shorter is ignored.
            if (bytes == null || bytes.Length < 44)
                return;

            lock (_sync)
            {
                // A Stop or newer play in the meantime has cancelled this token, so the old
                // download is not played over the new sound.
                if (token.IsCancellationRequested)
                    return;

                PlayWavBytes(bytes);
            }
        }

        public void PlayWavFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 44)
                return;

            lock (_sync)
            {
                Stop();
                _cts = new CancellationTokenSource();
                PlayWavBytes(bytes);
            }
        }

        private void PlayWavBytes(byte[] bytes)
        {
            try
            {
                // WaveFileReader erwartet Stream, der gelesen wird.
                _reader = new WaveFileReader(new MemoryStream(bytes, writable: false));

                // WaveOutEvent ist simpel und funktioniert in den meisten WPF-Setups.
                _waveOut = new WaveOutEvent();
                _waveOut.Init(_reader);

                _waveOut.Play();
            }
            catch
            {
                // Wenn Decoding/Playback scheitert: still ignorieren (dein Fluss soll deshalb nicht kippen).
                Stop();
            }
        }

        /// <summary>
        /// The lock is re-entrant, so the play methods can call Stop while already holding it.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                try { _cts?.Cancel(); } catch { /* ignore */ }

                try { _waveOut?.Stop(); } catch { /* ignore */ }
                try { _waveOut?.Dispose(); } catch { /* ignore */ }
                try { _reader?.Dispose(); } catch { /* ignore */ }
                try { _cts?.Dispose(); } catch { /* ignore */ }

                _waveOut = null;
                _reader = null;
                _cts = null;
            }
        }

        public void Dispose() => Stop();
    }
}
