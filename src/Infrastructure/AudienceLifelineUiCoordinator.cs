/*
 * Uses one lock to release a pending voter hint together with the start of the result sound. The
 * hint must be armed and the sound must have started, in either order, and whichever of the two
 * calls comes second triggers the single logged release. Once released, the hint cannot be armed
 * again until Reset, which also clears the sound time and the hint text and restores the 2900 ms
 * duration. The animation-complete call only logs elapsed against planned time.
 */
using System;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Stimmt beim Publikumsjoker den Zuschauer-Hinweis mit dem Ergebnis-Sound ab: Hinweis wird scharf gestellt,
/// mit Start des Ergebnis-Sounds freigegeben; Ende der Ergebnis-Animation wird vermerkt.
/// </summary>
internal sealed class AudienceLifelineUiCoordinator
{
    /// <summary>
    /// One shared instance, so Reset must run between lifelines or the released flag blocks the
    /// next hint.
    /// </summary>
    public static AudienceLifelineUiCoordinator Instance { get; } = new();

    private readonly object _gate = new();
    private bool _hintArmed;
    private bool _hintReleased;
    private DateTime? _resultSoundStartedUtc;

    /// <summary>
    /// Only used in the completion log line here; Reset puts it back to 2900.
    /// </summary>
    public int ResultPlayDurationMs { get; set; } = 2900;

    public string? PendingVoterHint { get; set; }

    public bool CanArmResultSoundHint
    {
        get { lock (_gate) return !_hintArmed && !_hintReleased; }
    }

    public void ArmResultSoundHint()
    {
        lock (_gate)
        {
            // Arming is refused while already armed, after a release, or when there is no hint
            // text to release.
            if (_hintArmed || _hintReleased || string.IsNullOrWhiteSpace(PendingVoterHint))
                return;
            _hintArmed = true;
            // The sound already started before arming, so the hint goes out at once.
            if (_resultSoundStartedUtc != null)
                ReleaseHint();
        }
    }

    public void NotifyResultSoundStarted()
    {
        lock (_gate)
        {
            _resultSoundStartedUtc = DateTime.UtcNow;
            if (_hintArmed)
                ReleaseHint();
        }
    }

    public void NotifyResultAnimationCompleted()
    {
        lock (_gate)
        {
            // -1 is logged when the result sound was never reported as started.
            var elapsed = _resultSoundStartedUtc is { } start ? (int)(DateTime.UtcNow - start).TotalMilliseconds : -1;
            AudienceLifelineTrace.Step($"result animation completed after {elapsed} ms (planned {ResultPlayDurationMs} ms)");
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _hintArmed = false;
            _hintReleased = false;
            _resultSoundStartedUtc = null;
            PendingVoterHint = null;
            ResultPlayDurationMs = 2900;
        }
    }

    /// <summary>
    /// Callers already hold _gate; setting _hintReleased makes CanArmResultSoundHint false until
    /// Reset.
    /// </summary>
    private void ReleaseHint()
    {
        _hintArmed = false;
        _hintReleased = true;
        AudienceLifelineTrace.Step("voter hint released with result sound: " + PendingVoterHint);
    }
}
