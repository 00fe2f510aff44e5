/*
 * Records the default output device through WASAPI loopback into a memory buffer. Every 900 ms a
 * timer turns the buffered PCM into a WAV file that PhonerLiteBridge plays into the call. Capture
 * callbacks, the timer and Stop share the buffer under one lock, while sends run outside it behind
 * a one-slot gate. Start and Stop do nothing when the injector is already in that state.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Nimmt die Standard-Audioausgabe per <see cref="WasapiLoopbackCapture"/> auf
/// und schreibt alle 900 ms WAV-Chunks nach <c>%TEMP%\wwm_phone_show\</c>.
/// Jeder Chunk wird an die phoner-Lite-CLI <c>Wave</c> übergeben.
/// <see cref="Stop"/> beendet den Mitschnitt.
/// </summary>
public sealed class PhoneShowAudioInjector : System.IDisposable
{
    private readonly object _sync = new();
    private readonly SemaphoreSlim _waveGate = new(1, 1);

    private WasapiLoopbackCapture? _capture;
    private MemoryStream? _buffer;
    private WaveFormat? _waveFormat;
    private Timer? _flushTimer;
    /// <summary>
    /// Volatile so IsRunning can be read without taking the lock.
    /// </summary>
    private volatile bool _active;

    public bool IsRunning => _active;

    public void Start()
    {
        lock (_sync)
        {
            if (_active)
                return;
            _active = true;
            _buffer = new MemoryStream();
            _capture = new WasapiLoopbackCapture();
            // The capture format is kept so it can be written into the WAV header of each chunk.
            _waveFormat = _capture.WaveFormat;
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += (_, _) => { };
            _capture.StartRecording();
            // The first tick comes after 900 ms, then one every 900 ms; the instance is passed as
            // the timer state.
            _flushTimer = new Timer(
                static s => ((PhoneShowAudioInjector)s!).FlushTick(),
                this,
                System.TimeSpan.FromMilliseconds(900),
                System.TimeSpan.FromMilliseconds(900));
        }

        try
        {
            Utils.Log.AudioInfo("PhoneShowAudioInjector started (loopback → Phoner Wave)");
        }
        catch
        {
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!_active)
                return;
            _active = false;
            try
            {
                // Disposing the timer does not wait for a running tick, so FlushTick rechecks
                // _active under the lock and returns once Stop has run.
                _flushTimer?.Dispose();
            }
            catch
            {
            }

            _flushTimer = null;
            try
            {
                _capture?.StopRecording();
            }
            catch
            {
            }

            try
            {
                _capture?.Dispose();
            }
            catch
            {
            }

            _capture = null;
            try
            {
                _buffer?.Dispose();
            }
            catch
            {
            }

            _buffer = null;
            _waveFormat = null;
        }

        try
        {
            Utils.Log.AudioInfo("PhoneShowAudioInjector stopped");
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;
        lock (_sync)
        {
            // After Stop the buffer is null, so late capture callbacks are dropped.
            if (_buffer is not { } buf)
                return;
            buf.Write(e.Buffer, 0, e.BytesRecorded);
        }
    }

    private void FlushTick()
    {
        byte[] wavBytes;
        lock (_sync)
        {
            if (!_active || _buffer is not { } buf || _waveFormat is not { } fmt || buf.Length == 0)
                return;
            // The buffer is copied and emptied in one locked step, so no recorded bytes are sent
            // twice.
            wavBytes = BuildWav(buf.ToArray(), fmt);
            buf.SetLength(0);
            buf.Position = 0;
        }

        // Chunks under 1000 bytes, header included, are not sent.
        if (wavBytes.Length < 1000)
            return;

        _ = SendWaveChunkAsync(wavBytes);
    }

    private async Task SendWaveChunkAsync(byte[] wavBytes)
    {
        // WaitAsync(0) fails at once if a send is running, and that chunk is lost. For example, a
        // 2 s send loses the chunks of the two ticks that fall inside it.
        if (!await _waveGate.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "wwm_phone_show");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "chunk_" + System.Guid.NewGuid().ToString("N") + ".wav");
            await File.WriteAllBytesAsync(path, wavBytes).ConfigureAwait(false);
            await PhonerLiteBridge.TryPlayWaveAsync(path).ConfigureAwait(false);
            try
            {
                // The file is removed after the CLI line is sent; errors while deleting are
                // ignored.
                File.Delete(path);
            }
            catch
            {
            }
        }
        catch (System.Exception ex)
        {
            try
            {
                Utils.Log.Warn("PhoneShowAudioInjector wave failed: {0}", ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _waveGate.Release();
        }
    }

    private static byte[] BuildWav(byte[] pcm, WaveFormat format)
    {
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so its header is finalized; ToArray still works
        // after the stream is closed.
        using (var writer = new WaveFileWriter(ms, format))
        {
            writer.Write(pcm, 0, pcm.Length);
        }

        return ms.ToArray();
    }
}
