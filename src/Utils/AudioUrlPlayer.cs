/*
 * Downloads audio from a URL into a temp file, opens it with an NAudio reader chosen by file
 * extension, and plays it through a WaveOutEvent, either once (awaiting the end) or as an endless
 * loop. A single-slot semaphore serializes the two play paths, and each one first calls
 * StopInternal to end whatever is playing. Each then creates a linked cancellation source in
 * _playbackCts that Stop cancels. The current device and temp path live in fields so SetVolume,
 * FadeToAsync, Stop and Dispose can reach the active playback. Volume is kept in _desiredVolume
 * under a lock, so it can be set before a device exists and is applied when one is created.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Vorbis;
using Microsoft.Win32;
using System.Configuration;

namespace WerWirdMillionaer.Utils
{
    public sealed class AudioUrlPlayer : IDisposable
    {
        /// <summary>
        /// Extra wait after a one-shot reports PlaybackStopped, so PlayOnceAsync does not return
        /// the instant the device stops; skipped when cancellation was already requested.
        /// </summary>
        private const int DefaultCompletionGraceMs = 280;
        /// <summary>
        /// Shared by every player instance; requests use a 60-second timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Lets one PlayOnceAsync or PlayLoopAsync run its setup at a time; a second call waits
        /// here until the first releases it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Guards _desiredVolume and writes to the current device's Volume, so SetVolume from
        /// another thread cannot interleave with a device being set up.
        /// </summary>
        private readonly object _volumeSync = new();

        /// <summary>
        /// Linked to the caller's token; cancelling it (through Stop, StopInternal or a new play
        /// call) ends the current playback.
        /// </summary>
        private CancellationTokenSource? _playbackCts;
        private WaveOutEvent? _output;
        /// <summary>
        /// Temp file of the current playback, deleted by CleanupTemp or by the loop's background
        /// task.
        /// </summary>
        private string? _currentTempPath;
        /// <summary>
        /// Last requested volume in 0..1, applied to each new device after Init.
        /// </summary>
        private float _desiredVolume = 1f;

        public Task PlayAsync(string url, CancellationToken ct = default)
            => PlayOnceAsync(url, ct);

        public Task PlayAsync(string url, CancellationToken ct, float initialVolume)
            => PlayOnceAsync(url, ct, initialVolume);

        /// <summary>
        /// Plays the URL once and completes when playback ends, faults or is cancelled. The gate
        /// stays held for the whole playback, so a concurrent play call waits until this one
        /// finishes; Stop is the way to cut it short.
        /// </summary>
        public async Task PlayOnceAsync(string url, CancellationToken ct = default, float initialVolume = 1f)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Stops the previous device and cancels its token before the new token source
                // replaces it.
                StopInternal();

                lock (_volumeSync)
                    _desiredVolume = Math.Clamp(initialVolume, 0f, 1f);

                _playbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var linkedCt = _playbackCts.Token;

                // The whole file is downloaded before playback starts; the path is recorded so the
                // finally below can delete it.
                var tempPath = await DownloadToTempAsync(url, linkedCt).ConfigureAwait(false);
                _currentTempPath = tempPath;

                WaveStream? reader = null;
                WaveOutEvent? output = null;
                try
                {
                    reader = CreateReader(tempPath);
                    // DeviceNumber -1 selects the default wave mapper; the 120 ms latency is
                    // spread over 3 buffers.
                    output = new WaveOutEvent
                    {
                        DesiredLatency = 120,
                        NumberOfBuffers = 3,
                        DeviceNumber = -1
                    };
                    // Published so SetVolume, FadeToAsync and Stop can reach this device while it
                    // plays.
                    _output = output;

                    // Asynchronous continuations keep the awaiting code off the thread that raises
                    // PlaybackStopped.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Fires at natural end and after Stop alike; only a device error faults the
                    // task instead of completing it.
                    output.PlaybackStopped += (_, args) =>
                    {
                        if (args.Exception != null)
                        {
                            tcs.TrySetException(args.Exception);
                            return;
                        }

                        tcs.TrySetResult(true);
                    };

                    output.Init(reader);

                    // Applied after Init, using whatever value SetVolume or FadeToAsync stored
                    // while the download ran.
                    lock (_volumeSync)
                        output.Volume = _desiredVolume;

                    // On cancellation the device is stopped and the task is cancelled, so the
                    // await below throws OperationCanceledException. The TrySet calls make a
                    // second completion harmless. The registration is disposed when this block
                    // ends.
                    using var registration = linkedCt.Register(() =>
                    {
                        try { output.Stop(); } catch { }
                        tcs.TrySetCanceled(linkedCt);
                    });

                    output.Play();

                    // Throws on cancellation or a device error; the finally still releases the
                    // device, reader and temp file.
                    await tcs.Task.ConfigureAwait(false);

                    if (!linkedCt.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(DefaultCompletionGraceMs, linkedCt).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
                finally
                {
                    // Stop, then dispose the device and the reader in that order, each guarded so
                    // one failure does not skip the rest.
                    try { output?.Stop(); } catch { }
                    try { output?.Dispose(); } catch { }
                    try { reader?.Dispose(); } catch { }

                    // Clears the field only if no newer playback has replaced it in the meantime.
                    if (ReferenceEquals(_output, output))
                        _output = null;

                    // Runs after the reader is disposed, so the temp file is no longer held open
                    // when it is deleted.
                    CleanupTemp();
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        public Task PlayLoopAsync(string url, CancellationToken ct = default)
            => PlayLoopAsync(url, ct, 1f);

        /// <summary>
        /// Starts looping playback and returns as soon as it is running, without waiting for it to
        /// end. The gate is released on return, and a background task owns the device, loop stream,
        /// reader and temp file until the token is cancelled.
        /// </summary>
        public async Task PlayLoopAsync(string url, CancellationToken ct, float initialVolume)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                StopInternal();

                lock (_volumeSync)
                    _desiredVolume = Math.Clamp(initialVolume, 0f, 1f);

                _playbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var linkedCt = _playbackCts.Token;

                var tempPath = await DownloadToTempAsync(url, linkedCt).ConfigureAwait(false);
                _currentTempPath = tempPath;

                WaveStream source;
                try
                {
                    // If the file cannot be opened, the temp file is deleted before the error is
                    // rethrown.
                    source = CreateReader(tempPath);
                }
                catch
                {
                    CleanupTemp();
                    throw;
                }
                // Wraps the reader so reads never reach end of stream.
                var loop = new LoopStream(source);

                var output = new WaveOutEvent
                {
                    DesiredLatency = 120,
                    NumberOfBuffers = 3
                };
                _output = output;

                // If Init fails, everything created so far is released and the temp file is
                // deleted before the error is rethrown.
                try
                {
                    output.Init(loop);
                }
                catch
                {
                    try { output.Dispose(); } catch { }
                    try { loop.Dispose(); } catch { }
                    try { source.Dispose(); } catch { }

                    if (ReferenceEquals(_output, output))
                        _output = null;

                    CleanupTemp();
                    throw;
                }

                lock (_volumeSync)
                    output.Volume = _desiredVolume;

                output.Play();

                // Watcher that polls the token every 200 ms; once the token is cancelled by Stop,
                // Dispose, a new play call or the caller, it tears this playback down. Task.Delay
                // throws on cancellation, and the empty catch absorbs that so the finally runs.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!linkedCt.IsCancellationRequested)
                        {
                            await Task.Delay(200, linkedCt).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try { output.Stop(); } catch { }
                        try { output.Dispose(); } catch { }
                        try { loop.Dispose(); } catch { }
                        try { source.Dispose(); } catch { }

                        if (ReferenceEquals(_output, output))
                            _output = null;

                        // Deletes the file by its captured path and clears _currentTempPath only
                        // if no later playback has replaced it.
                        try { File.Delete(tempPath); } catch { }
                        if (_currentTempPath == tempPath)
                            _currentTempPath = null;
                    }
                });
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Resolves a relative URL, streams the response body into a new temp file named
        /// wwm_audio_&lt;guid&gt;&lt;ext&gt;, and returns the file's path. ResponseHeadersRead lets
        /// the body be copied as a stream instead of being buffered first, and a non-success status
        /// throws HttpRequestException.
        /// </summary>
        private async Task<string> DownloadToTempAsync(string url, CancellationToken ct)
        {
            url = ResolveUrl(url);
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var responseStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

            // The extension matters because CreateReader picks the decoder from it.
            var extension = DetermineExtension(url, response.Content.Headers.ContentType?.MediaType);
            var tempPath = Path.Combine(Path.GetTempPath(), $"wwm_audio_{Guid.NewGuid():N}{extension}");

            await using (var file = File.Create(tempPath))
            {
                await responseStream.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            return tempPath;
        }

        /// <summary>
        /// Picks the NAudio reader from the file extension, compared in lower case.
        /// </summary>
        private static WaveStream CreateReader(string path)
        {
            var ext = Path.GetExtension(path)?.ToLowerInvariant();

            return ext switch
            {
                ".wav" => new WaveFileReader(path),
                ".mp3" => new Mp3FileReader(path),
                ".ogg" => new VorbisWaveReader(path),
                _ => new AudioFileReader(path)
            };
        }

        /// <summary>
        /// Content-Type is checked first: audio/mpeg gives .mp3, audio/x-wav gives .wav and
        /// audio/ogg gives .ogg. Otherwise the URL path's extension is used if it is one of the
        /// three, so a path ending in /b.OGG yields .ogg. Anything else, including an unparsable
        /// URL, defaults to .wav.
        /// </summary>
        private static string DetermineExtension(string url, string? mediaType)
        {
            if (!string.IsNullOrWhiteSpace(mediaType))
            {
                mediaType = mediaType.Trim().ToLowerInvariant();

                if (mediaType.Contains("mpeg") || mediaType.Contains("mp3"))
                    return ".mp3";
                if (mediaType.Contains("wav"))
                    return ".wav";
                if (mediaType.Contains("ogg"))
                    return ".ogg";
            }

            try
            {
                var uri = new Uri(url, UriKind.Absolute);
                var ext = Path.GetExtension(uri.AbsolutePath)?.ToLowerInvariant();

                if (ext is ".wav" or ".mp3" or ".ogg")
                    return ext;
            }
            catch
            {
            }

            return ".wav";
        }

        /// <summary>
        /// Stores the clamped volume and applies it at once if a device exists; 1.4 becomes 1 and
        /// -0.2 becomes 0.
        /// </summary>
        public void SetVolume(float volume)
        {
            lock (_volumeSync)
            {
                _desiredVolume = Math.Clamp(volume, 0f, 1f);
                if (_output != null)
                    _output.Volume = _desiredVolume;
            }
        }

        /// <summary>
        /// Ramps linearly in 12 equal steps, waiting durationMs/12 ms (at least 1) between them.
        /// Going from 1.0 to 0.4 over 600 ms sets 0.95, 0.90, … 0.40 every 50 ms. A non-positive
        /// duration jumps straight to the target, and cancellation throws between steps, leaving
        /// the volume where it was.
        /// </summary>
        public async Task FadeToAsync(float targetVolume, int durationMs, CancellationToken ct = default)
        {
            targetVolume = Math.Clamp(targetVolume, 0f, 1f);

            if (durationMs <= 0)
            {
                SetVolume(targetVolume);
                return;
            }

            float startVolume;
            lock (_volumeSync)
            {
                // Starts from the live device volume when there is a device, and from the stored
                // value otherwise.
                startVolume = _output?.Volume ?? _desiredVolume;
            }

            var steps = 12;
            var delayMs = Math.Max(1, durationMs / steps);

            for (int i = 1; i <= steps; i++)
            {
                ct.ThrowIfCancellationRequested();

                var t = i / (float)steps;
                var value = startVolume + (targetVolume - startVolume) * t;

                SetVolume(value);
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }

            // Final set lands exactly on the target despite float rounding in the steps.
            SetVolume(targetVolume);
        }

        /// <summary>
        /// Absolute URLs pass through unchanged, and relative ones are resolved against the
        /// ApiBaseUrl app setting. With a base whose path is /api, "/media/a.mp3" resolves against
        /// the host root, while "media/a.mp3" lands under /api/. If the setting is missing or
        /// unparsable, the input is returned as is.
        /// </summary>
        private static string ResolveUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            if (Uri.TryCreate(url, UriKind.Absolute, out var abs))
                return abs.ToString();

            var baseUrl = (ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "")
                .TrimEnd('/');

            if (string.IsNullOrWhiteSpace(baseUrl))
                return url;

            if (!Uri.TryCreate(baseUrl + "/", UriKind.Absolute, out var baseUri))
                return url;

            if (url.StartsWith("/", StringComparison.Ordinal) &&
                Uri.TryCreate(new Uri(baseUri.GetLeftPart(UriPartial.Authority)), url, out var fromRoot))
                return fromRoot.ToString();

            if (Uri.TryCreate(baseUri, url.TrimStart('/'), out var rel))
                return rel.ToString();

            return url;
        }

        /// <summary>
        /// Not gated, so it can end a PlayOnceAsync that still holds the gate while it awaits
        /// playback.
        /// </summary>
        public void Stop()
        {
            try { _playbackCts?.Cancel(); } catch { }
            StopInternal();
        }

        /// <summary>
        /// Stops the device, then cancels, disposes and clears the token source; the caller's own
        /// token is unaffected. _output and the temp file are left to the play path that owns them.
        /// </summary>
        private void StopInternal()
        {
            try { _output?.Stop(); } catch { }
            try { _playbackCts?.Cancel(); } catch { }
            try { _playbackCts?.Dispose(); } catch { }
            _playbackCts = null;
        }

        /// <summary>
        /// Deletes the recorded temp file if it exists, ignores IO errors, and clears the field in
        /// every case.
        /// </summary>
        private void CleanupTemp()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_currentTempPath) && File.Exists(_currentTempPath))
                    File.Delete(_currentTempPath);
            }
            catch
            {
            }
            finally
            {
                _currentTempPath = null;
            }
        }

        /// <summary>
        /// Stops playback and deletes any recorded temp file before disposing the gate.
        /// </summary>
        public void Dispose()
        {
            Stop();
            CleanupTemp();
            _gate.Dispose();
        }

        /// <summary>
        /// Endless view over a reader: it reports Length as long.MaxValue and rewinds the source to
        /// 0 whenever it runs out, so Read keeps filling until the requested count is reached.
        /// </summary>
        private sealed class LoopStream : WaveStream
        {
            private readonly WaveStream _source;

            public LoopStream(WaveStream source)
            {
                _source = source;
            }

            public override WaveFormat WaveFormat => _source.WaveFormat;

            public override long Length => long.MaxValue;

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
                    int read = _source.Read(buffer, offset + totalRead, count - totalRead);

                    // End of source: rewind and keep filling the same buffer, so the wrap needs no
                    // gap between calls.
                    if (read == 0)
                    {
                        _source.Position = 0;
                        continue;
                    }

                    totalRead += read;
                }

                return totalRead;
            }
        }
    }
}
