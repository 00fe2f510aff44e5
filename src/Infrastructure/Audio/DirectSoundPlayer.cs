/*
 * Plays one sound at a time through NAudio. Each play call moves to the UI thread, stops and
 * releases the previous output, and decodes the whole source into a 44.1 kHz 16-bit stereo buffer
 * in memory. It then starts WASAPI shared output on the device chosen by AudioOutputSelector. If
 * event-sync WASAPI fails it retries in polling mode, and if file playback still fails it falls
 * back to WaveOutEvent on the system default device. All player and buffer state is guarded by one
 * lock.
 */
using NAudio.CoreAudioApi;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Primäre Wiedergabe von SFX/Musik über NAudio.
/// Bus-Key "DirectSound" bleibt nur der Name für Metadata-Kompatibilität.
/// WasapiOut (Event-Sync, sonst ohne) mit WaveOut-Fallback; Daten als 16-bit PCM im Speicher.
/// </summary>
internal sealed class DirectSoundPlayer : IDisposable
{
    /// <summary>
    /// Fixed target format: mono sources are doubled to stereo, and other sample rates are
    /// resampled to 44.1 kHz.
    /// </summary>
    private static readonly WaveFormat PlaybackFormat = new(44100, 16, 2);

    /// <summary>
    /// Guards _player, _playback and _lastDeviceName; methods ending in _NoLock expect the caller
    /// to hold it.
    /// </summary>
    private readonly object _lock = new();
    private IWavePlayer? _player;
    private MemoryWavePlayback? _playback;
    private string? _lastDeviceName;

    public void PlayFile(string path)
    {
        AudioThreadGate.Invoke(() => PlayFileCore(path));
    }

    private void PlayFileCore(string path)
    {
        // Missing paths or unavailable server references are logged and ignored without
        // interrupting what is already playing.
        if (string.IsNullOrWhiteSpace(path) || !AudioPlaybackPaths.IsAvailable(path))
        {
            try { Log.AudioError("DirectSoundPlayer: file missing {0}", path ?? "(null)"); } catch { }
            return;
        }

        lock (_lock)
        {
            try
            {
                // The previous sound is cut off first, so a new call replaces the current sound
                // instead of mixing with it.
                Stop_NoLock();
                _playback = LoadFileToMemory(path, out var peak);
                StartOutput_NoLock(_playback);
                try
                {
                    Log.AudioInfo(
                        "DirectSoundPlayer: playing {0} on [{1}] peak={2:F4} pcmBytes={3} state={4}",
                        Path.GetFileName(path),
                        _lastDeviceName ?? "?",
                        peak,
                        _playback.Length,
                        _player?.PlaybackState);
                }
                catch { }
            }
            catch (Exception ex1)
            {
                // Covers both decoding and WASAPI failures; the fallback stops and decodes the
                // file again from scratch.
                try { Log.AudioError("DirectSoundPlayer failed: " + path, ex1); } catch { }
                try
                {
                    StartWaveOutFallback_NoLock(path);
                }
                catch (Exception ex2)
                {
                    try { Log.AudioError("DirectSoundPlayer WaveOut fallback failed", ex2); } catch { }
                    // Both routes failed, so nothing is left half-started.
                    Stop_NoLock();
                }
            }
        }
    }

    /// <summary>
    /// Completion is estimated, not observed: the task waits for the decoded duration plus 150 ms,
    /// so a 3 s clip resolves after about 3.15 s. A duration of 200 ms or less, or one that cannot
    /// be read, waits a flat 500 ms. Calling Stop does not end the wait early.
    /// </summary>
    public async Task PlayFileAsync(string path)
    {
        TimeSpan estimate = EstimateDuration(path);
        PlayFile(path);
        if (estimate > TimeSpan.FromMilliseconds(200))
        {
            try
            {
                await Task.Delay(estimate + TimeSpan.FromMilliseconds(150)).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        else
        {
            try
            {
                await Task.Delay(500).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    public void PlayWavBytes(byte[] bytes)
    {
        AudioThreadGate.Invoke(() => PlayWavBytesCore(bytes));
    }

    private void PlayWavBytesCore(byte[] bytes)
    {
        // Input shorter than 44 bytes, the size of a minimal RIFF WAV header, is dropped silently.
        if (bytes == null || bytes.Length < 44)
            return;
        lock (_lock)
        {
            try
            {
                Stop_NoLock();
                _playback = LoadWavBytesToMemory(bytes, out _);
                StartOutput_NoLock(_playback);
            }
            catch (Exception ex)
            {
                try { Log.AudioError("DirectSoundPlayer PlayWavBytes failed", ex); } catch { }
                Stop_NoLock();
            }
        }
    }

    public void Stop()
    {
        AudioThreadGate.Invoke(StopCore);
    }

    private void StopCore()
    {
        lock (_lock)
        {
            Stop_NoLock();
        }
    }

    private void StartOutput_NoLock(IWaveProvider provider)
    {
        try
        {
            // Event-driven WASAPI is tried first; if the polling retry also throws, the exception
            // propagates to the caller's fallback handling.
            StartWasapi_NoLock(provider, eventSync: true);
        }
        catch (Exception ex1)
        {
            try { Log.AudioWarn("WasapiOut event-sync failed: {0}", ex1.Message); } catch { }
            StartWasapi_NoLock(provider, eventSync: false);
        }
    }

    private void StartWasapi_NoLock(IWaveProvider provider, bool eventSync)
    {
        using MMDevice device = AudioOutputSelector.GetRenderDevice();
        _lastDeviceName = device.FriendlyName;
        // Shared mode with 200 ms latency, so other applications keep using the same device.
        var wasapi = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: eventSync, latency: 200);
        try
        {
            wasapi.Init(provider);
            WindowsAudioSessionHelper.EnsureAppAudible(1f);
            wasapi.Play();
        }
        catch
        {
            // A half-initialized WasapiOut is released before rethrowing, so _player is never set
            // to an output that failed to start.
            try { wasapi.Dispose(); } catch { }
            throw;
        }
        // Assigned only after Play has succeeded.
        _player = wasapi;
    }

    private void StartWaveOutFallback_NoLock(string path)
    {
        Stop_NoLock();
        _playback = LoadFileToMemory(path, out _);
        // DeviceNumber -1 selects the WaveOut mapper, meaning the system default device; the name
        // filter plays no part here.
        var wo = new WaveOutEvent { DesiredLatency = 120, DeviceNumber = -1 };
        try
        {
            wo.Init(_playback);
            WindowsAudioSessionHelper.EnsureAppAudible(1f);
            wo.Play();
        }
        catch
        {
            try { wo.Dispose(); } catch { }
            throw;
        }
        _player = wo;
        // A fixed label for the log, since no friendly name is looked up on this route.
        _lastDeviceName = "WaveOut(-1)";
    }

    private void Stop_NoLock()
    {
        // Each release step is isolated so that one failing Dispose does not skip the others; both
        // fields end up null either way.
        try { _player?.Stop(); } catch { }
        try { _player?.Dispose(); } catch { }
        try { _playback?.Dispose(); } catch { }
        _player = null;
        _playback = null;
    }

    private static MemoryWavePlayback LoadFileToMemory(string path, out float peak)
    {
        using WaveStream reader = CreateReader(path);
        // The reader can be disposed on return because every sample has already been copied into
        // the buffer.
        return LoadFromSampleProvider(reader.ToSampleProvider(), out peak);
    }

    private static MemoryWavePlayback LoadWavBytesToMemory(byte[] bytes, out float peak)
    {
        using var wave = new WaveFileReader(new MemoryStream(bytes, writable: false));
        return LoadFromSampleProvider(wave.ToSampleProvider(), out peak);
    }

    private static MemoryWavePlayback LoadFromSampleProvider(ISampleProvider source, out float peak)
    {
        // Mono is doubled to stereo; any channel count other than 1 or 2 throws.
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels != PlaybackFormat.Channels)
            throw new NotSupportedException($"Channel conversion {source.WaveFormat.Channels} -> {PlaybackFormat.Channels} not supported.");

        // Resampling runs after the channel step, so a 48 kHz mono file, for example, ends up as
        // 44.1 kHz stereo.
        if (source.WaveFormat.SampleRate != PlaybackFormat.SampleRate)
            source = new WdlResamplingSampleProvider(source, PlaybackFormat.SampleRate);

        // Preallocated for 30 s of 44.1 kHz stereo (2,646,000 floats); longer sources simply grow
        // the list.
        var samples = new List<float>(PlaybackFormat.SampleRate * PlaybackFormat.Channels * 30);
        // Each read pulls one second of interleaved samples.
        var buffer = new float[PlaybackFormat.SampleRate * PlaybackFormat.Channels];
        // Peak is the largest absolute sample value, and is used only in the play log.
        peak = 0f;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                samples.Add(buffer[i]);
                float a = Math.Abs(buffer[i]);
                if (a > peak)
                    peak = a;
            }
        }

        var pcm = FloatToPcm16(samples);
        return MemoryWavePlayback.FromPcm16(pcm, PlaybackFormat);
    }

    private static byte[] FloatToPcm16(IReadOnlyList<float> samples)
    {
        var b = new byte[samples.Count * 2];
        for (int i = 0; i < samples.Count; i++)
        {
            // Scales floats in [-1, 1] to 16 bits with clamping and truncation: 0.5 becomes 16383
            // and 1.2 becomes 32767. Each value is written little-endian, low byte first.
            short s = (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f);
            b[i * 2] = (byte)(s & 0xFF);
            b[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return b;
    }

    private static TimeSpan EstimateDuration(string path)
    {
        try
        {
            using WaveStream r = CreateReader(path);
            return r.TotalTime;
        }
        catch
        {
            // An unreadable source yields zero, which PlayFileAsync treats as a short clip.
            return TimeSpan.Zero;
        }
    }

    private static WaveStream CreateReader(string path)
    {
        // Server-buffered audio takes precedence over a file on disk and is decoded according to
        // its stored extension.
        if (ServerAudioBuffer.TryGet(path, out byte[] bytes, out string extension))
            return AudioPlaybackPaths.OpenWaveStreamFromBytes(bytes, extension);

        // Local .ogg files need the Vorbis reader; every other extension goes to AudioFileReader.
        if (Path.GetExtension(path).ToLowerInvariant() == ".ogg")
            return new VorbisWaveReader(path);
        return new AudioFileReader(path);
    }

    public void Dispose()
    {
        // Disposing only stops and releases the output, routed through the UI thread just like
        // Stop.
        Stop();
    }
}
