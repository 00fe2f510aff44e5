/*
 * Starts and stops the start-menu music loop on the audio bus, governed by GameMenuMusicGate's
 * open flag and generation counter. EnsurePlayingAsync merges concurrent callers into one
 * background attempt, which waits for a valid license access token and then retries the bus start
 * up to 12 times with growing delays. A start only counts once the bus reports the loop as active
 * and the captured generation is still current; otherwise the loop is stopped again. StopImmediate
 * cancels pending attempts through the shared CancellationTokenSource. _playing and
 * _ensurePlayingTask are shared under Gate.
 */
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Startmenü-Musik — nur über den Bus.
/// Login-Generation verhindert falsches „playing“.
/// </summary>
internal static class GameMenuMusicController
{
    /// <summary>
    /// Compared trimmed and case-insensitively by IsStartupMusicKey.
    /// </summary>
    public const string StartupMusicKey = "music.startup";

    private static readonly object Gate = new();
    /// <summary>
    /// Replaced after each cancel, so an attempt only reacts to cancellations issued after it
    /// captured its token.
    /// </summary>
    private static System.Threading.CancellationTokenSource _playbackCts = new();
    /// <summary>
    /// Holds the pending attempt so that concurrent EnsurePlayingAsync calls all receive the same
    /// task.
    /// </summary>
    private static Task? _ensurePlayingTask;

    /// <summary>Testbar: <c>true</c> wenn die aufrufende Sitzung nicht mehr aktuell ist.</summary>
    internal static bool ShouldRejectPlayback(int capturedGeneration) =>
        !GameMenuMusicGate.IsGenerationCurrent(capturedGeneration);

    // _playing nur wenn der Loop auf dem Bus wirklich läuft.
    private static bool _playing;

    /// <summary>Startmenü-Loop aktiv — nur wenn der Bus den Loop bestätigt.</summary>
    internal static bool IsPlaying
    {
        get
        {
            lock (Gate)
            {
                // Self-correcting: if the bus no longer reports the loop, the flag is cleared, so
                // a loop that stopped elsewhere no longer reads as playing.
                if (_playing && !IsLoopActiveOnBus())
                    _playing = false;
                return _playing;
            }
        }
    }

    private static bool IsLoopActiveOnBus()
    {
        try
        {
            // A missing bus, or an exception from it, counts as not active.
            return AudioBusAccessor.TryGet()?.IsGameMenuMusicLoopActive() == true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsStartupMusicKey(string? key)
    {
        return string.Equals(key?.Trim(), StartupMusicKey, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsStartupMusicPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Case-insensitive match on main_menu.ogg or startup.ogg, either at the end of the path or
        // after either separator; EndsWith also accepts names such as "xstartup.ogg".
        return path.EndsWith("main_menu.ogg", StringComparison.OrdinalIgnoreCase)
               || path.Contains(Path.DirectorySeparatorChar + "main_menu.ogg", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/main_menu.ogg", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("startup.ogg", StringComparison.OrdinalIgnoreCase)
               || path.Contains(Path.DirectorySeparatorChar + "startup.ogg", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/startup.ogg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every startup key is blocked regardless of the gate, whereas IsStartupPathBlocked depends on
    /// the gate being closed.
    /// </summary>
    internal static bool ShouldBlockStartupMusicKey(string? key) => IsStartupMusicKey(key);

    internal static bool IsStartupPathBlocked(string? path) =>
        IsStartupMusicPath(path) && !GameMenuMusicGate.IsOpen;

    public static void StopImmediate()
    {
        // Cancels pending attempts even when nothing was playing, so a start still in progress
        // cannot complete afterwards.
        CancelPlaybackTokens();
        bool wasPlaying;
        lock (Gate)
        {
            wasPlaying = _playing;
            _playing = false;
            _ensurePlayingTask = null;
        }

        // The bus loop is only stopped when this controller had marked it as playing; otherwise
        // looping SFX on the bus are left untouched.
        if (!wasPlaying)
            return;

        try
        {
            var bus = AudioBusAccessor.TryGet();
            bus?.StopLoopingSfx();
        }
        catch
        {
        }
    }

    public static Task EnsurePlayingAsync()
    {
        // Checked before the lock and again inside it, because the gate can close in between.
        if (!GameMenuMusicGate.IsOpen)
            return Task.CompletedTask;

        Task runner;
        lock (Gate)
        {
            if (!GameMenuMusicGate.IsOpen)
                return Task.CompletedTask;
            if (_playing)
            {
                // A confirmed loop means there is nothing to do; a stale flag is cleared and a new
                // attempt is started.
                if (IsLoopActiveOnBus())
                    return Task.CompletedTask;
                _playing = false;
            }

            Task? running = _ensurePlayingTask;
            // An unfinished attempt is handed back to the caller instead of starting a second one.
            if (running != null && !running.IsCompleted)
                return _ensurePlayingTask!;

            _ensurePlayingTask = EnsurePlayingCoreAsync();
            runner = _ensurePlayingTask;
        }
        return runner;
    }

    private static async Task<bool> WaitForAccessTokenAsync(System.Threading.CancellationToken playbackCt)
    {
        // Returns at once if the token is already valid. Otherwise it runs one refresh when a
        // refresh delegate is set, swallows any failure, and reports validity afterwards.
        if (LicenseAccessContext.HasValidToken)
            return true;
        if (playbackCt.IsCancellationRequested)
            return false;
        try
        {
            var refresh = LicenseAccessContext.RefreshAccessTokenAsync;
            if (refresh != null)
                await refresh().ConfigureAwait(false);
        }
        catch
        {
        }

        return LicenseAccessContext.HasValidToken;
    }

    private static void CancelPlaybackTokens()
    {
        try
        {
            _playbackCts.Cancel();
        }
        catch
        {
        }

        _playbackCts = new System.Threading.CancellationTokenSource();
    }

    /// <summary>Erst auf ein gültiges Token warten — keine Musik ohne Token.</summary>
    private static async Task EnsurePlayingCoreAsync()
    {
        // Generation and token are captured once; a Close, Open or StopImmediate after this point
        // makes every later check fail and ends the loop.
        int generation = GameMenuMusicGate.CaptureGeneration();
        System.Threading.CancellationToken playbackCt = _playbackCts.Token;

        // Each pass without a token waits 250 ms. Each failed start waits 200 + 120 × attempt ms,
        // capped at 1200, giving 200, 320, 440, up to 1160, then 1200 from attempt 9 on. After the
        // twelfth pass the method gives up silently.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            if (_playing || playbackCt.IsCancellationRequested || !GameMenuMusicGate.IsGenerationCurrent(generation))
                return;

            if (!await WaitForAccessTokenAsync(playbackCt).ConfigureAwait(false))
            {
                try
                {
                    await Task.Delay(250, playbackCt).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop quietly instead of surfacing an exception.
                    break;
                }

                continue;
            }

            if (await TryStartOnceAsync(generation, playbackCt).ConfigureAwait(false))
                return;

            try
            {
                await Task.Delay(Math.Min(200 + attempt * 120, 1200), playbackCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>Ein Startversuch auf dem Bus — nur wenn die Sitzung noch aktuell ist.</summary>
    private static async Task<bool> TryStartOnceAsync(int generation, System.Threading.CancellationToken playbackCt)
    {
        // The same checks are repeated because time has passed since the loop's own check.
        if (_playing || playbackCt.IsCancellationRequested || !GameMenuMusicGate.IsGenerationCurrent(generation))
            return false;
        if (!LicenseAccessContext.HasValidToken)
            return false;

        AudioBus bus;
        try
        {
            bus = AudioBusAccessor.Get();
        }
        catch
        {
            return false;
        }

        try
        {
            WindowsAudioSessionHelper.EnsureAppAudible(1f);
            // Warmup is awaited before the gate is rechecked, because the session may have ended
            // while it ran.
            await bus.WarmupStartupMusicAsync().ConfigureAwait(false);

            if (playbackCt.IsCancellationRequested || !GameMenuMusicGate.IsGenerationCurrent(generation))
                return false;

            if (!GameMenuMusicGate.IsOpen)
                return false;

            try
            {
                // Any loop already on the bus is stopped before the menu loop starts.
                bus.StopLoopingSfx();
            }
            catch
            {
            }

            // The bus receives the generation as well; a false result means it declined to start.
            if (!bus.StartGameMenuMusicLoop(generation))
                return false;

            bus.EnsurePlaybackActive();

            // Rechecked after starting, so a stop that arrived in the meantime has its loop torn
            // down here.
            if (playbackCt.IsCancellationRequested || !GameMenuMusicGate.IsGenerationCurrent(generation))
            {
                try
                {
                    bus.StopLoopingSfx();
                }
                catch
                {
                }

                lock (Gate)
                    _playing = false;
                return false;
            }

            // The start is only trusted once the bus confirms the loop; otherwise the caller
            // retries after a delay.
            if (!IsLoopActiveOnBus())
                return false;

            bool accepted;
            // The final check and flag update happen under Gate, because StopImmediate cancels
            // first and then reads _playing under the same lock. Either StopImmediate sees the
            // flag and stops the loop, or its cancellation is seen here and the loop is stopped
            // below.
            lock (Gate)
            {
                accepted = !playbackCt.IsCancellationRequested && GameMenuMusicGate.IsGenerationCurrent(generation);
                if (accepted)
                    _playing = true;
            }

            if (!accepted)
            {
                try
                {
                    bus.StopLoopingSfx();
                }
                catch
                {
                }

                return false;
            }

            try
            {
                Log.AudioInfo("Shell hub music playing");
            }
            catch
            {
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure clears the flag, stops the loop and cancels other pending attempts
            // through StopImmediate before logging.
            lock (Gate)
                _playing = false;
            try
            {
                bus.StopLoopingSfx();
            }
            catch
            {
            }

            try
            {
                StopImmediate();
            }
            catch
            {
            }

            try
            {
                Log.AudioError("Shell hub music playback failed", ex);
            }
            catch
            {
            }

            return false;
        }
    }
}
