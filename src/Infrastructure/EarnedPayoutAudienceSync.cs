/*
 * Mirrors the server's earned-payout fields on the audience window. Apply shows the amount
 * whenever the state marks it visible, and otherwise hides an amount it showed earlier, unless a
 * fallback is pending. A board clear without a visible amount can schedule a fallback, which after
 * two seconds reads the current state and shows the amount on the UI dispatcher. A token counter
 * lets CancelFallback, Reset and a visible amount in Apply invalidate a waiting fallback. The last
 * shown level and amount stop Show from repeating an identical display.
 */
using System;
using System.Threading.Tasks;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Erspielter Betrag (earned_payout_*) auf dem Publikumsmonitor; beim Board-Clear bleibt der Betrag stehen.
/// </summary>
public sealed class EarnedPayoutAudienceSync
{
    private static readonly TimeSpan FallbackDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// -1 marks that nothing has been shown yet.
    /// </summary>
    private int _lastLevel = -1;
    private int _lastAmount = -1;
    private bool _shown;
    private int _fallbackToken;
    private bool _fallbackPending;

    /// <summary>True, solange der Board-Clear mit sichtbarem erspieltem Betrag läuft.</summary>
    public static bool IsActiveBoardClearEarnedPayout(ServerGameState state)
        => state != null && state.BoardClearPending && state.EarnedPayoutVisible;

    public void Reset()
    {
        CancelFallback();
        _lastLevel = -1;
        _lastAmount = -1;
        _shown = false;
    }

    public void Apply(ServerGameState state)
    {
        // During the blackout nothing is shown or hidden, and the tracked state stays unchanged.
        if (state == null || PostWrongLeavingBlackoutSync.IsBlackoutActive)
            return;

        // An amount of 0 is shown here, while the fallback path requires a positive amount.
        if (state.EarnedPayoutVisible && state.EarnedPayoutAmount >= 0)
        {
            CancelFallback();
            Show(state.EarnedPayoutLevel, state.EarnedPayoutAmount);
            return;
        }

        // Only an amount this class showed gets hidden, and not while a fallback is still waiting.
        if (!_shown || _fallbackPending)
            return;

        // Exceptions from the window are swallowed, and the tracking below is cleared anyway.
        try
        {
            AppWindows.Audience?.HidePayoutOverlayOnly();
        }
        catch
        {
        }

        _shown = false;
        _lastLevel = -1;
        _lastAmount = -1;
    }

    /// <summary>
    /// Board-Clear ohne (noch) sichtbaren Betrag: nach kurzer Wartezeit den Betrag aus dem dann aktuellen Zustand zeigen.
    /// </summary>
    public void TryScheduleFallback(ServerGameState state, Func<ServerGameState> getCurrentState)
    {
        if (state == null || _fallbackPending || _shown)
            return;
        if (!state.BoardClearPending || state.EarnedPayoutVisible || state.EarnedPayoutAmount <= 0)
            return;

        _fallbackPending = true;
        // The captured token is compared after the delay; any CancelFallback or Reset in between
        // changes the counter.
        var token = ++_fallbackToken;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FallbackDelay).ConfigureAwait(false);
                // A stale run returns without touching _fallbackPending, which CancelFallback has
                // already cleared.
                if (token != _fallbackToken)
                    return;
                _fallbackPending = false;
                // Without a getter, the state captured at scheduling time is used.
                var current = getCurrentState?.Invoke() ?? state;
                if (!current.BoardClearPending || current.EarnedPayoutAmount <= 0)
                    return;
                // Visibility is not checked again; the clear must still be pending and the amount
                // positive before the show is queued on the UI thread.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    () => Show(current.EarnedPayoutLevel, current.EarnedPayoutAmount));
            }
            catch
            {
            }
        });
    }

    public void CancelFallback()
    {
        _fallbackToken++;
        _fallbackPending = false;
    }

    private void Show(int level, int amount)
    {
        // The same level and amount already on screen cause no repeated window call.
        if (_shown && _lastLevel == level && _lastAmount == amount)
            return;

        try
        {
            AppWindows.Audience?.ShowEarnedAmountOnly(level, amount);
        }
        catch
        {
        }

        _shown = true;
        _lastLevel = level;
        _lastAmount = amount;
    }
}
