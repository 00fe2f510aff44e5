/*
 * Mirrors the host's payout and stop-reveal state onto the audience and contestant windows by
 * comparing each snapshot with values kept from earlier snapshots. Sync runs the payout step
 * before the stop-reveal step, and both may hide the payout overlay in the same call. Fields hold
 * the last screen, the last stop-reveal flag and the last amounts shown, so a repeated snapshot
 * with unchanged values makes no window calls. Each window call is wrapped on its own, so an
 * exception from one window does not stop the other from updating.
 */
using System;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Wendet Payout/Stop-Reveal-UI aus dem Host-Snapshot an.
/// </summary>
internal sealed class RemoteStopRevealSync
{
    /// <summary>
    /// Stop-reveal flag of the previous snapshot; enteredReveal below is true when this was set and
    /// the new snapshot clears it.
    /// </summary>
    private bool _prevStopRevealMode;

    /// <summary>
    /// Empties the kept screen so the next payout snapshot counts as a screen change, and sets the
    /// amounts to -1 so that any amount, even 0, is shown again.
    /// </summary>
    public void Reset()
    {
        _prevScreen = string.Empty;
        _prevStopRevealMode = false;
        _lastShownPayoutAmount = -1;
        _lastStopRevealPayoutAmount = -1;
    }

    public void Sync(ServerGameState state, ServerGameState prev)
    {
        ApplyPayoutUi(state);
        ApplyStopRevealUi(state);
    }

    public void ApplyBoardRestore()
    {
        try { AppWindows.Audience?.ShowBoardForStopReveal(); } catch { }
        try { AppWindows.Contestant?.ShowBoardForStopReveal(); } catch { }
    }

    private void ApplyPayoutUi(ServerGameState state)
    {
        // Null becomes empty, so " Payout " and "payout" match the same way.
        var screen = (state.Screen ?? "").Trim().ToLowerInvariant();
        var prevScreen = _prevScreen;
        bool screenChanged = screen != prevScreen;
        // Level 0 with amount 0 still counts as active; level -1 needs a positive amount.
        bool payoutIsActive = state.PayoutLevel >= 0 || state.PayoutAmount > 0;
        bool stopReveal = string.Equals(state.PostFlowKind, "stop", StringComparison.OrdinalIgnoreCase);

        if (string.Equals(screen, "payout", StringComparison.Ordinal) && payoutIsActive)
        {
            if (state.StopRevealMode)
            {
                // Redraws only on entering the screen or on a new amount, e.g. 500 followed by 500
                // makes no call.
                if (screenChanged || state.PayoutAmount != _lastStopRevealPayoutAmount)
                {
                    try { AppWindows.Audience?.ShowPayoutAfterStop(state.PayoutLevel, state.PayoutAmount); } catch { }
                    try { AppWindows.Contestant?.ShowPayoutAfterStop(state.PayoutLevel, state.PayoutAmount); } catch { }
                    _lastStopRevealPayoutAmount = state.PayoutAmount;
                }
            }
            else if (!stopReveal && (screenChanged || state.PayoutAmount != _lastShownPayoutAmount))
            {
                try { AppWindows.Audience?.ShowPayout(state.PayoutLevel, state.PayoutAmount); } catch { }
                try { AppWindows.Contestant?.ShowPayout(state.PayoutLevel, state.PayoutAmount); } catch { }
                _lastShownPayoutAmount = state.PayoutAmount;
            }
        }
        else if ((screenChanged && string.Equals(prevScreen, "payout", StringComparison.Ordinal))
                 || (string.Equals(prevScreen, "payout", StringComparison.Ordinal)
                     && state.StopRevealMode
                     && string.Equals(screen, "question", StringComparison.Ordinal)))
        {
            // Host hat Frage/Setup wiederhergestellt, Stop-Reveal oder normalen Payout verlassen.
            HideStopRevealPayoutOverlays(state.StopRevealMode);
        }

        // Stored after the comparisons above, which need the old value.
        _prevScreen = screen;
    }

    private void ApplyStopRevealUi(ServerGameState state)
    {
        // Outside the stop flow only the flag is tracked, so a later stop snapshot compares
        // against the right value.
        if (!string.Equals(state.PostFlowKind, "stop", StringComparison.OrdinalIgnoreCase))
        {
            _prevStopRevealMode = state.StopRevealMode;
            return;
        }

        var screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        var phase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        bool enteredReveal = _prevStopRevealMode && !state.StopRevealMode;
        bool restoreQuestionReveal = state.StopRevealMode
                                     && string.Equals(screen, "question", StringComparison.Ordinal)
                                     && string.Equals(phase, "stop_reveal", StringComparison.Ordinal);
        // An answer is locked but the correct one is not yet known.
        bool revealResult = state.StopRevealMode && state.LockedAnswer >= 0 && state.CorrectAnswer < 0;
        bool exitedReveal = !state.StopRevealMode
                            && (state.CorrectAnswer >= 0
                                || state.WrongAnswer >= 0
                                || string.Equals(phase, "post_stop", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(phase, "resolving", StringComparison.OrdinalIgnoreCase));

        // Shows the board without hiding the payout overlay; this check takes precedence over the
        // hiding cases.
        if (restoreQuestionReveal)
        {
            ApplyBoardRestore();
        }
        else if (revealResult || exitedReveal || enteredReveal)
        {
            // Während Stop-Ablauf/Entscheidung: Payout-Ebene aus, Frage/Ergebnis bleibt sichtbar.
            HideStopRevealPayoutOverlays(restoreBoard: true);
        }

        _prevStopRevealMode = state.StopRevealMode;
    }

    private static void HideStopRevealPayoutOverlays(bool restoreBoard)
    {
        try { AppWindows.Audience?.HidePayout(); } catch { }
        // The contestant window hides only its overlay.
        try { AppWindows.Contestant?.HidePayoutOverlayOnly(); } catch { }

        if (restoreBoard)
        {
            try { AppWindows.Audience?.ShowBoardForStopReveal(); } catch { }
            try { AppWindows.Contestant?.ShowBoardForStopReveal(); } catch { }
        }
    }

    private string _prevScreen = string.Empty;
    /// <summary>
    /// -1 means no amount has been shown yet.
    /// </summary>
    private int _lastShownPayoutAmount = -1;
    private int _lastStopRevealPayoutAmount = -1;
}
