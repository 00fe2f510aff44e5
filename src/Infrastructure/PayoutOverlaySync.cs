/*
 * Keeps the payout chip on the host view, audience and contestant windows in step with the server
 * state handed to Apply each frame. Normal payouts go to the host view or, when there is none, to
 * the audience and contestant windows. Audience-only payouts are stored and appear only after
 * ShowAudiencePayoutOnLeavingSound. HideAudiencePayoutAfterLeavingEnd then blocks Apply until
 * Reset runs. All state is static and shared across the whole process.
 */
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Pro Frame aus dem Backend: Gewinn-Chip an Host/Publikum synchronisieren (Rail).</summary>
public static class PayoutOverlaySync
{
    /// <summary>
    /// _visible, together with the last level and amount, lets Apply skip repeated frames; -1 means
    /// nothing is shown.
    /// </summary>
    private static bool _visible;
    private static int _lastLevel = -1;
    private static int _lastAmount = -1;
    /// <summary>
    /// Deferred means an audience-only payout is stored; Shown means the leaving sound revealed it;
    /// Suppressed means everything is ignored until Reset.
    /// </summary>
    private static bool _audiencePayoutDeferred;
    private static bool _audiencePayoutShown;
    private static bool _audiencePayoutSuppressedUntilReset;

    public static void Reset()
    {
        _visible = false;
        _lastLevel = -1;
        _lastAmount = -1;
        _audiencePayoutDeferred = false;
        _audiencePayoutShown = false;
        _audiencePayoutSuppressedUntilReset = false;
    }

    public static void Apply(ServerGameState state, IGameView? hostView)
    {
        if (PostWrongLeavingBlackoutSync.IsBlackoutActive || _audiencePayoutSuppressedUntilReset)
            return;

        var ui = state.UiConfig;
        var want = ui?.PayoutOverlayVisible == true && !state.StopRevealMode;
        if (!want)
        {
            if (!_visible)
                return;

            // The audience overlay is hidden only if an audience-only payout was placed there, and
            // not while the board-clear earned payout is active.
            if ((_audiencePayoutDeferred || _audiencePayoutShown)
                && !EarnedPayoutAudienceSync.IsActiveBoardClearEarnedPayout(state))
            {
                try
                {
                    AppWindows.Audience?.HidePayoutOverlayOnly();
                }
                catch
                {
                }
            }

            try
            {
                AppWindows.Contestant?.HidePayoutOverlayOnly();
            }
            catch
            {
            }

            try
            {
                hostView?.HidePayout();
            }
            catch
            {
            }

            Reset();
            return;
        }

        var level = ui!.PayoutLevel;
        var amount = ui.PayoutAmount;
        var audienceOnly = ui.PayoutAudienceOnly;
        // Normal payouts need amount > 0 and level >= 0. Audience-only payouts pass with amount 0
        // and any level, for example level -1.
        if (!audienceOnly && (amount <= 0 || level < 0))
            return;
        if (audienceOnly && amount < 0)
            return;

        if (audienceOnly)
        {
            ApplyAudienceOnlyPayout(level, amount);
            return;
        }

        if (_visible && _lastLevel == level && _lastAmount == amount)
            return;

        // A host view alone gets the chip; otherwise the audience and contestant windows do. Each
        // call has its own try, so a failure does not skip the state update below.
        if (hostView is not null)
        {
            try
            {
                hostView.ShowPayout(level, amount);
            }
            catch
            {
            }
        }
        else
        {
            try
            {
                AppWindows.Audience?.ShowPayout(level, amount);
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.ShowPayout(level, amount);
            }
            catch
            {
            }
        }

        _visible = true;
        _lastLevel = level;
        _lastAmount = amount;
    }

    public static void ShowAudiencePayoutOnLeavingSound()
    {
        if (PostWrongLeavingBlackoutSync.IsBlackoutActive)
            return;

        // There is nothing to reveal unless Apply stored an audience-only payout and no
        // suppression is set.
        if (_audiencePayoutSuppressedUntilReset || !_audiencePayoutDeferred || _lastAmount < 0)
            return;

        try
        {
            AppWindows.Audience?.ShowEarnedAmountOnly(_lastLevel, _lastAmount);
        }
        catch
        {
        }

        _audiencePayoutShown = true;
    }

    public static void HideAudiencePayoutAfterLeavingEnd()
    {
        // Sets suppression so later frames cannot redraw the chip; only Reset lifts it.
        _audiencePayoutSuppressedUntilReset = true;
        _audiencePayoutDeferred = false;
        _audiencePayoutShown = false;
        _visible = false;
        _lastLevel = -1;
        _lastAmount = -1;
        try
        {
            AppWindows.Audience?.HidePayoutOverlayOnly();
        }
        catch
        {
        }
    }

    private static void ApplyAudienceOnlyPayout(int level, int amount)
    {
        if (_audiencePayoutSuppressedUntilReset)
            return;

        try
        {
            AppWindows.Host?.HidePayout();
        }
        catch
        {
        }

        try
        {
            AppWindows.Contestant?.HidePayoutOverlayOnly();
        }
        catch
        {
        }

        _visible = true;
        _lastLevel = level;
        _lastAmount = amount;
        _audiencePayoutDeferred = true;

        // Once the leaving sound has revealed the chip, later audience-only frames update the
        // audience window directly.
        if (_audiencePayoutShown)
        {
            try
            {
                AppWindows.Audience?.ShowEarnedAmountOnly(level, amount);
            }
            catch
            {
            }
        }
    }
}
