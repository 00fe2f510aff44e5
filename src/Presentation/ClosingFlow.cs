/*
 * Turns repeated server game-state snapshots into one-time screen changes for the closing sequence
 * on the host, contestant and audience windows. SyncFromServerState is meant to be called for
 * every snapshot; it remembers the last payout index shown and whether the end screen was already
 * handled, so a value repeated across snapshots acts only once. Reset clears that memory before a
 * new closing. Every window call sits in an empty catch, so an absent or failing window does not
 * stop the calls after it.
 */
using System;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation;

/// <summary>
/// Adapter: wendet Presentation-Logic auf ServerGameState an (ohne bestehende Klassen zu ändern).
/// </summary>
public sealed class ClosingFlow
{
    /// <summary>
    /// True once the end screen has been shown for the current completion; cleared when a snapshot
    /// reports the closing as not complete.
    /// </summary>
    private bool _lastClosingComplete;

    /// <summary>
    /// Index of the last payout handled; -1 means none yet, which also enables the stage-1 black
    /// screen.
    /// </summary>
    private int _lastPayoutIndex = -1;

    public void SyncFromServerState(ServerGameState state)
    {
        if (state == null)
        {
            return;
        }

        // Blanking happens only before the first payout is handled, so later stage-1 snapshots do
        // not wipe a payout already on screen.
        if (state.ClosingStage == 1 && _lastPayoutIndex < 0)
        {
            try
            {
                AppWindows.Host?.ShowClosingBlackScreen();
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.Display.ShowClosingBlackScreen();
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.ShowClosingBlackScreen();
            }
            catch
            {
            }
        }

        var payoutIndex = state.ClosingPayoutIndex;
        // An index is recorded even if it is outside the entries, so the same bad index is not
        // retried on the next snapshot; e.g. index 2 arriving three times shows entry 2 once.
        if (payoutIndex >= 0 && payoutIndex != _lastPayoutIndex)
        {
            _lastPayoutIndex = payoutIndex;
            var entries = state.ClosingPayouts?.Entries ?? Array.Empty<ClosingPayoutEntryDto>();
            if (payoutIndex < entries.Length)
            {
                var entry = entries[payoutIndex];
                try
                {
                    AppWindows.Audience?.ShowClosingPayoutForCandidate(entry.ContestantName, entry.PayoutDisplay);
                }
                catch
                {
                }
            }
        }

        // Edge-triggered: the end screen is shown on the false-to-true change only, and re-armed
        // below when completion goes back to false.
        if (state.ClosingComplete && !_lastClosingComplete)
        {
            _lastClosingComplete = true;
            ShowClosingEnd(state);
        }
        else if (!state.ClosingComplete)
        {
            _lastClosingComplete = false;
        }
    }

    public void Reset()
    {
        _lastPayoutIndex = -1;
        _lastClosingComplete = false;
    }

    private static void ShowClosingEnd(ServerGameState state)
    {
        var closingScreen = ResolveClosingScreen(state);
        // A "contact" choice with a blank contact falls through to the black screen.
        if (string.Equals(closingScreen, "contact", StringComparison.OrdinalIgnoreCase))
        {
            var contact = state.ClosingPayouts?.SupportContact ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(contact))
            {
                try
                {
                    AppWindows.Audience?.ShowClosingContactScreen(contact);
                }
                catch
                {
                }

                return;
            }
        }

        try
        {
            AppWindows.Audience?.ShowClosingBlackScreen();
        }
        catch
        {
        }
    }

    private static string ResolveClosingScreen(ServerGameState state)
    {
        // Precedence: explicit ClosingScreen, then the suffix of a "closing_" Screen (e.g.
        // "closing_contact" gives "contact"), then "contact" if a support contact exists,
        // otherwise "black".
        var explicitScreen = (state.ClosingScreen ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(explicitScreen))
        {
            return explicitScreen;
        }

        var screen = (state.Screen ?? string.Empty).Trim();
        if (screen.StartsWith("closing_", StringComparison.OrdinalIgnoreCase))
        {
            return screen["closing_".Length..];
        }

        if (!string.IsNullOrWhiteSpace(state.ClosingPayouts?.SupportContact))
        {
            return "contact";
        }

        return "black";
    }
}
