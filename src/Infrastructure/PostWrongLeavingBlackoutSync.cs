/*
 * Decides when to request a one-time black "blackout" screen after a wrong answer, and raises
 * BlackoutRequested for whoever shows it. There are two routes. The leaving sound (or a matching
 * server state) arms a background timer that waits for the sound's length plus 200 ms; a server
 * flag requests the blackout at once. All state is static and shared: _blackoutActive latches
 * after the first request until Reset, _leavingTimerArmed prevents a second timer, and
 * _scheduleGeneration lets a waking timer tell that it has been superseded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure.Audio;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Nach falscher Antwort: Kip verstecken + schwarzer Blackout.
/// Der Blackout wird angefordert, sobald der Sound "Kandidat verlässt die Sendung" abgelaufen ist.
/// </summary>
public static class PostWrongLeavingBlackoutSync
{
    private const string LeavingSoundKey = "sfx.game.contestant_leaving";
    /// <summary>
    /// Fallback length of the leaving sound, used when the audio bus cannot report a usable
    /// duration; with the buffer the default wait is 9.2 s.
    /// </summary>
    private static readonly TimeSpan LeavingShowDuration = TimeSpan.FromSeconds(9);
    private static readonly TimeSpan LeavingEndBuffer = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Incremented by Reset, by every scheduling and by RequestBlackout; a timer only acts if the
    /// value it captured is still current.
    /// </summary>
    private static int _scheduleGeneration;
    private static bool _blackoutActive;
    private static bool _leavingTimerArmed;

    /// <summary>
    /// The argument is the hideKip flag; handler exceptions are swallowed inside RequestBlackout.
    /// </summary>
    public static event Action<bool> BlackoutRequested;

    public static bool IsBlackoutActive => _blackoutActive;

    /// <summary>
    /// Call before a new round; bumping the generation makes any timer still sleeping return
    /// without requesting a blackout.
    /// </summary>
    public static void Reset()
    {
        _blackoutActive = false;
        _leavingTimerArmed = false;
        _scheduleGeneration++;
    }

    /// <summary>
    /// True only for a wrong-answer post flow (kind "wrong" or phase "post_wrong",
    /// case-insensitive) that is either at stage "await_reset_round" (trimmed) or on screen
    /// "post_wrong_blackout"; null state gives false.
    /// </summary>
    public static bool IsWrongLeavingAwaitReset(ServerGameState state)
    {
        if (state == null)
        {
            return false;
        }

        if (!string.Equals(state.PostFlowKind, "wrong", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(state.Phase, "post_wrong", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals((state.PostFlowStage ?? string.Empty).Trim(), "await_reset_round",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(state.Screen, "post_wrong_blackout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Kip-Blackout nach Leaving-Dauer planen.</summary>
    public static void TryScheduleOnLeavingSoundStarted()
    {
        if (_blackoutActive || _leavingTimerArmed)
        {
            return;
        }

        _leavingTimerArmed = true;
        // Pre-increment, so this timer's token differs from any earlier timer's and from the value
        // any later Reset or request produces.
        int generation = ++_scheduleGeneration;
        _ = RunLeavingSoundTimerAsync(generation);
    }

    public static void TryScheduleFallback(ServerGameState state)
    {
        // Server-driven route for when the leaving-sound start was not observed; it only arms the
        // same timer when the state already qualifies.
        if (_blackoutActive || _leavingTimerArmed || !IsWrongLeavingAwaitReset(state))
        {
            return;
        }

        TryScheduleOnLeavingSoundStarted();
    }

    public static void ApplyFromServerFlag(ServerGameState state)
    {
        if (_blackoutActive)
        {
            return;
        }

        // The server flag or blackout screen bypasses the timer and requests immediately.
        if (state.UiConfig?.PostWrongBlackout == true || string.Equals(state.Screen, "post_wrong_blackout", StringComparison.OrdinalIgnoreCase))
        {
            RequestBlackout(hideKip: true);
        }
    }

    public static void RequestBlackout(bool hideKip)
    {
        if (_blackoutActive)
        {
            return;
        }

        // Flags are set before the event fires, so a reentrant call returns early and any pending
        // timer sees a changed generation.
        _blackoutActive = true;
        _leavingTimerArmed = false;
        _scheduleGeneration++;
        try
        {
            BlackoutRequested?.Invoke(hideKip);
        }
        catch
        {
            // ignore
        }
    }

    private static async Task RunLeavingSoundTimerAsync(int generation)
    {
        TimeSpan delay = LeavingShowDuration + LeavingEndBuffer;
        try
        {
            TimeSpan measured = await AudioBusAccessor.Get()
                .ResolveDurationAsync(LeavingSoundKey, LeavingShowDuration)
                .ConfigureAwait(false);
            // Reported durations of one second or less are ignored; e.g. a measured 7.5 s gives a
            // 7.7 s wait.
            if (measured > TimeSpan.FromSeconds(1))
            {
                delay = measured + LeavingEndBuffer;
            }
        }
        catch
        {
            // Default-Dauer
        }

        try
        {
            await Task.Delay(delay, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Only this path disarms without requesting a blackout, so a later call can schedule
            // again.
            _leavingTimerArmed = false;
            return;
        }

        // A Reset, a new schedule or an immediate request during the wait makes this timer stale.
        if (generation != _scheduleGeneration || _blackoutActive)
        {
            return;
        }

        RequestBlackout(hideKip: true);
    }
}
