/*
 * Applies server game state to a passive remote display: design tokens and layout flags, the
 * phone-lifeline picker, countdown and text overlay, the audience-poll panel, phoner audio chunks,
 * earned payout and the closing black screen. The caller invokes the Apply and Sync methods for
 * each new state. The instance keeps state between calls, so repeated identical states neither
 * restart animations nor re-render unchanged countdown seconds. A single 200 ms DispatcherTimer
 * re-renders the countdown from a Unix-millisecond deadline between server updates. The audience
 * fields follow one poll from read through vote to a finalized, pinned result.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Utils;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Remote passive: Phone/Audience LIVE-Parität, Phone-Picker, Design, Money-Ladder.</summary>
internal sealed class RemoteDisplayApplier
{
    /// <summary>
    /// Last audience phase applied; passed to ResolveMonotonicAudiencePhase together with the next
    /// raw phase, and compared to detect entering "read".
    /// </summary>
    private string _lastAudienceUiPhase;
    /// <summary>
    /// Key of the last result sent to the view; a matching key suppresses repeated finalize or
    /// animation calls.
    /// </summary>
    private string _lastAudienceResultKey;
    /// <summary>
    /// Set once a finalized result is shown; after that only the finalize path and phase
    /// bookkeeping run until Reset or a new audience activation clears it.
    /// </summary>
    private bool _audienceResultPinnedUntilResolved;
    /// <summary>
    /// While true, ApplyAudienceLifelineUi applies no audience updates; cleared by Reset and by the
    /// advance phases.
    /// </summary>
    private bool _audienceFrozenUntilAdvance;
    /// <summary>
    /// Previous call's audience-active flag, used to detect the inactive-to-active edge.
    /// </summary>
    private bool _wasAudienceLifelineActive;
    private bool _audienceVoteAnimationStarted;
    /// <summary>
    /// Last real, non-placeholder vote percentages, kept as a fallback for the result/done phases
    /// and for finalizing.
    /// </summary>
    private int[] _cachedAudienceVotePercents;
    /// <summary>
    /// Countdown deadline in Unix milliseconds that timer ticks render from; 0 means no countdown
    /// is running.
    /// </summary>
    private long _phoneCountdownEndsAtUnixMs;
    /// <summary>
    /// Last deadline taken from a phone payload, so only a changed server deadline replaces the
    /// current one.
    /// </summary>
    private long _phoneCountdownSourceEndsAtUnixMs;
    private DispatcherTimer _phoneCountdownTimer;
    /// <summary>
    /// Highest phoner audio sequence number already played; chunks at or below it are skipped.
    /// </summary>
    private int _lastPhonerAudioSeq;
    /// <summary>
    /// Read by the tick handler from EnsureRemoteCountdownTimer, which skips rendering while the
    /// answer timer is paused.
    /// </summary>
    private bool _answerTimerPaused;
    /// <summary>
    /// -1 means nothing has been rendered yet, so a first value of 0 still reaches the view.
    /// </summary>
    private int _lastPhoneCountdownSeconds = -1;
    private readonly EarnedPayoutAudienceSync _earnedPayoutAudienceSync = new();

    public void Reset()
    {
        // The timer is stopped first so no tick renders against the cleared fields.
        StopPhoneCountdownTimer();
        _lastAudienceUiPhase = null;
        _lastAudienceResultKey = null;
        _audienceResultPinnedUntilResolved = false;
        _audienceFrozenUntilAdvance = false;
        _wasAudienceLifelineActive = false;
        _audienceVoteAnimationStarted = false;
        _cachedAudienceVotePercents = null;
        _lastPhoneCountdownSeconds = -1;
        _earnedPayoutAudienceSync.Reset();
        _lastPhonerAudioSeq = 0;
    }

    public void ApplyDesign(WerWirdMillionaer.Presentation.IGameView view, ServerGameState state)
    {
        var tokens = state.DesignTokens;
        // Tokens are applied only when the dictionary has entries, so an empty list keeps the
        // current theme.
        if (tokens != null && tokens.Count > 0)
        {
            GameThemeContext.ApplyTokens(state.DesignTokens);
            ServerThemeApplier.Apply(state.DesignTokens);
        }

        if (state.UiConfig == null)
        {
            return;
        }

        view.SetRulesModeLayout(state.UiConfig.RulesMode);
        view.SetMoneyLadderVisible(state.UiConfig.MoneyLadderVisible);

        view.ApplyHighSpeedTimeBlockOverlay(
            state.UiConfig.HsTimeBlockVisible,
            state.UiConfig.HsTimeBlockLevelFrom,
            state.UiConfig.HsTimeBlockLevelTo,
            state.UiConfig.HsTimeBlockLabel);
        // A visible high-speed time block forces the money ladder on, even if MoneyLadderVisible
        // just hid it.
        if (state.UiConfig.HsTimeBlockVisible)
        {
            view.SetMoneyLadderVisible(true);
            HighSpeedTimeBlockScreenSync.Apply(
                true,
                state.UiConfig.HsTimeBlockLevelFrom,
                state.UiConfig.HsTimeBlockLevelTo,
                state.UiConfig.HsTimeBlockLabel);
        }
    }

    /// <summary>
    /// Countdown sources are checked in priority order: an active phone countdown, then a running
    /// answer timer with a deadline, then a paused timer showing its last value; otherwise the
    /// countdown is stopped. Every branch finishes with the same text overlay, audience and
    /// TV-context sync.
    /// </summary>
    public void ApplyLifelines(
        WerWirdMillionaer.Presentation.IGameView view,
        ServerGameState state,
        ServerGameState prev)
    {
        PhoneLifelinePayload phone = ParsePhoneLifelinePayload(state.LifelinePayload);
        // The picker needs both the flag and at least one contact; any other state hides it on
        // every call.
        if (phone?.ShowContactPicker == true && phone.Contacts is { Count: > 0 })
        {
            view.ShowPhoneContactPicker(phone.Contacts);
        }
        else
        {
            view.HidePhoneContactPicker();
        }

        if (phone?.CountdownActive == true)
        {
            // The phone countdown always ticks, even if an earlier state had paused the answer
            // timer.
            _answerTimerPaused = false;
            SyncPhoneCountdown(view, phone);
            ApplyPhoneTextOverlay(view, state, phone);
            ApplyAudienceLifelineUi(view, state);
            SyncPhoneTvCountdownContext(view, state, phone);
            return;
        }

        var ui = state.UiConfig;
        _answerTimerPaused = ui?.AnswerTimerPaused == true;
        if (ui?.AnswerTimerActive == true && ui.AnswerTimerEndsAtUnixMs > 0)
        {
            // The server deadline is adopted as is; the immediate render shows the value without
            // waiting for the first tick.
            _phoneCountdownEndsAtUnixMs = ui.AnswerTimerEndsAtUnixMs;
            RenderPhoneCountdown(view, ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
            EnsureRemoteCountdownTimer(view);
            ApplyPhoneTextOverlay(view, state, phone);
            ApplyAudienceLifelineUi(view, state);
            SyncPhoneTvCountdownContext(view, state, phone);
            return;
        }

        // A pause freezes the last rendered value, because the tick handler skips rendering while
        // paused. If nothing was rendered yet (-1), control falls through and the countdown is
        // stopped.
        if (ui?.AnswerTimerPaused == true && _lastPhoneCountdownSeconds >= 0)
        {
            RenderPhoneCountdown(view, _lastPhoneCountdownSeconds);
            ApplyPhoneTextOverlay(view, state, phone);
            ApplyAudienceLifelineUi(view, state);
            SyncPhoneTvCountdownContext(view, state, phone);
            return;
        }

        StopPhoneCountdownTimer();
        _lastPhoneCountdownSeconds = -1;
        // During the phone lifeline the countdown element is left in place; it is hidden only for
        // other lifelines or none.
        if (!string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                view.HidePhoneAnswerCountdown();
            }
            catch
            {
            }

            GameplayCountdownScreenSync.Hide();
        }

        ApplyPhoneTextOverlay(view, state, phone);
        ApplyAudienceLifelineUi(view, state);
        SyncPhoneTvCountdownContext(view, state, phone);
    }

    private static void SyncPhoneTvCountdownContext(
        WerWirdMillionaer.Presentation.IGameView view,
        ServerGameState state,
        PhoneLifelinePayload payload)
    {
        try
        {
            // The TV context gets the payload only while the phone lifeline is active; other
            // states pass null.
            var tvPayload = string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase)
                ? payload
                : null;
            view.SyncPhoneTvCountdownContext(tvPayload);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rounds up so the display reaches 0 only at the deadline: 2500 ms left gives 3, 1 ms gives 1,
    /// and a passed or unset deadline gives 0.
    /// </summary>
    private static int ResolveCountdownSecondsFromEndsAt(long endsAtUnixMs)
    {
        if (endsAtUnixMs <= 0)
        {
            return 0;
        }

        long remainingMs = endsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (remainingMs <= 0)
        {
            return 0;
        }

        return (int)Math.Ceiling(remainingMs / 1000.0);
    }

    /// <summary>
    /// Ticks every 200 ms, so a new second appears within 200 ms of the boundary;
    /// RenderPhoneCountdown passes only changed values to the view.
    /// </summary>
    private void EnsureRemoteCountdownTimer(WerWirdMillionaer.Presentation.IGameView view)
    {
        if (_phoneCountdownTimer != null)
        {
            return;
        }

        _phoneCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _phoneCountdownTimer.Tick += (_, _) =>
        {
            if (_phoneCountdownEndsAtUnixMs <= 0 || _answerTimerPaused)
            {
                return;
            }

            RenderPhoneCountdown(view, ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
        };
        _phoneCountdownTimer.Start();
    }

    public void SyncPhonerLiveAudio(ServerGameState state)
    {
        PhoneLifelinePayload phone = ParsePhoneLifelinePayload(state.LifelinePayload);
        if (phone == null || !phone.PhonerAudioActive)
        {
            if (phone == null || !phone.PhonerAudioActive)
            {
                // Resetting to 0 when no phoner audio is active lets a later call's chunks,
                // starting again at low sequence numbers, play.
                _lastPhonerAudioSeq = 0;
            }

            return;
        }

        if (phone.PhonerAudioSeq <= _lastPhonerAudioSeq || string.IsNullOrWhiteSpace(phone.PhonerAudioUrl))
        {
            return;
        }

        // The sequence number advances before playback starts, so a failed or slow chunk is not
        // retried.
        _lastPhonerAudioSeq = phone.PhonerAudioSeq;
        _ = PlayPhonerChunkAsync(phone.PhonerAudioUrl);
    }

    public static int ReadPhonerAudioSeq(ServerGameState state)
    {
        return ParsePhoneLifelinePayload(state.LifelinePayload)?.PhonerAudioSeq ?? 0;
    }

    private static async Task PlayPhonerChunkAsync(string url)
    {
        try
        {
            // Played as a non-looping overlay that keeps the music running; playback errors are
            // swallowed.
            await AudioBusAccessor.Get().PlayRemoteUrlAsync(url, loop: false, stopMusic: false, overlay: true)
                .ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    public void SyncEarnedPayout(ServerGameState state)
    {
        _earnedPayoutAudienceSync.Apply(state);
    }

    public void TryScheduleEarnedPayoutFallback(ServerGameState state, Func<ServerGameState> getCurrentState)
    {
        _earnedPayoutAudienceSync.TryScheduleFallback(state, getCurrentState: getCurrentState);
    }

    public void CancelEarnedPayoutFallback()
    {
        _earnedPayoutAudienceSync.CancelFallback();
    }

    public void ApplyClosingScreen(
        WerWirdMillionaer.Presentation.IGameView view,
        ServerGameState state,
        ServerGameState prev)
    {
        // A null screen on either side counts as empty; the comparison is trimmed and
        // case-insensitive.
        string screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        string prevScreen = (prev?.Screen ?? string.Empty).Trim().ToLowerInvariant();
        // Acts only on the transition into "closing", so repeated closing states do not re-show
        // the screens.
        if (screen == "closing" && prevScreen != "closing")
        {
            view.ShowClosingBlackScreen();
            // The audience and contestant windows each get their own try, so a failure in one does
            // not block the other.
            try
            {
                AppWindows.Audience?.ShowClosingBlackScreen();
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.ShowClosingBlackScreen();
            }
            catch
            {
            }
        }
    }

    private void ApplyPhoneTextOverlay(
        WerWirdMillionaer.Presentation.IGameView view,
        ServerGameState state,
        PhoneLifelinePayload payload)
    {
        // The text overlay applies only to the intro and answer phases of an active phone
        // lifeline.
        if (!string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase) ||
            payload == null)
        {
            return;
        }

        string phase = (payload.Phase ?? string.Empty).Trim().ToLowerInvariant();
        if (phase != "intro" && phase != "answer")
        {
            return;
        }

        // Each stage mode is resolved from its configured mode and its audio URL.
        string introMode = PhoneLifelineUiHelper.ResolveStageMode(
            payload.IntroStageMode,
            payload.IntroAudioUrl);
        string answerMode = PhoneLifelineUiHelper.ResolveStageMode(
            payload.AnswerStageMode,
            payload.AudioUrl);
        PhoneLifelineUiHelper.ApplyTextOverlay(view, payload, phase, introMode, answerMode);
    }

    /// <summary>
    /// Tries in order: server percentages in the payload, then cached payload percentages (exactly
    /// four with a positive sum), then, in the result or done phase only, the local non-placeholder
    /// cache. If none fit, it returns the original parse, which may have no percentages.
    /// </summary>
    private AudienceResult ResolveAudienceResultForDisplay(ServerGameState state, string phase)
    {
        AudienceResult parsed = AudienceLifelineUiParser.ParseServerAudienceResult(state.LifelinePayload);
        if (AudienceLifelineUiParser.HasAudiencePercents(parsed))
        {
            return parsed;
        }

        int[] cached = AudienceLifelineUiParser.TryReadCachedPercents(state.LifelinePayload);
        if (cached is { Length: 4 } && cached.Sum() > 0)
        {
            return new AudienceResult { Percents = cached };
        }

        if (phase is "result" or "done")
        {
            int[] local = _cachedAudienceVotePercents;
            if (local is { Length: > 0 } && local.Sum() > 0 &&
                !AudienceLifelineUiParser.IsUniformPlaceholderPercents(local))
            {
                return new AudienceResult { Percents = local };
            }
        }

        return parsed;
    }

    /// <summary>
    /// Gates applied in order: advance phases hide the panel; a frozen or resolved question stops
    /// processing; a new activation clears per-poll state; the caches are updated; the finalize
    /// path pins a result; a pinned result stops further changes; an inactive lifeline may hide the
    /// panel; some server phases and early reveal steps are skipped. Only then are the panel shown
    /// and the vote animated.
    /// </summary>
    private void ApplyAudienceLifelineUi(
        WerWirdMillionaer.Presentation.IGameView view,
        ServerGameState state)
    {
        if (ShouldDismissAudienceOverlayForAdvance(state))
        {
            _audienceFrozenUntilAdvance = false;
            try
            {
                view.HideAudiencePanel();
            }
            catch
            {
            }

            return;
        }

        // Once either answer index is set, the panel is left as it is until an advance phase
        // dismisses it.
        if (_audienceFrozenUntilAdvance || IsQuestionResolved(state))
        {
            return;
        }

        bool audienceLifelineActive = string.Equals(
            state.LifelineActive,
            "AUDIENCE",
            StringComparison.OrdinalIgnoreCase);
        // On a fresh activation at or before "read", state from a previous poll is cleared so its
        // result cannot be reused.
        if (audienceLifelineActive && !_wasAudienceLifelineActive &&
            AudienceLifelineUiParser.GetPhaseRank(
                AudienceLifelineUiParser.ResolveAudiencePhase(state)) <=
            AudienceLifelineUiParser.GetPhaseRank("read"))
        {
            _lastAudienceUiPhase = null;
            _lastAudienceResultKey = null;
            _audienceResultPinnedUntilResolved = false;
            _audienceVoteAnimationStarted = false;
            _cachedAudienceVotePercents = null;
        }

        _wasAudienceLifelineActive = audienceLifelineActive;
        string rawPhase = AudienceLifelineUiParser.ResolveAudiencePhase(state);
        string phase = AudienceLifelineUiParser.ResolveMonotonicAudiencePhase(_lastAudienceUiPhase, rawPhase);
        AudienceResult parsedResult = ResolveAudienceResultForDisplay(state, phase);
        string resultKey = AudienceLifelineUiParser.BuildAudienceResultKey(parsedResult);

        // Payload cache percentages win over vote-phase parsed ones; both are copied with ToArray
        // and must be non-uniform with a positive sum.
        int[] cachedFromPayload = AudienceLifelineUiParser.TryReadCachedPercents(state.LifelinePayload);
        if (cachedFromPayload is { Length: > 0 } && cachedFromPayload.Sum() > 0 &&
            !AudienceLifelineUiParser.IsUniformPlaceholderPercents(cachedFromPayload))
        {
            _cachedAudienceVotePercents = cachedFromPayload.ToArray();
        }
        else if (phase == "vote" &&
                 parsedResult?.Percents is { Length: > 0 } voteParsed &&
                 voteParsed.Sum() > 0 &&
                 !AudienceLifelineUiParser.IsUniformPlaceholderPercents(voteParsed))
        {
            _cachedAudienceVotePercents = voteParsed.ToArray();
        }

        if (AudienceLifelineUiParser.ShouldForceAudienceFinalize(phase, state.LifelinePayload))
        {
            AudienceResult finalized = AudienceLifelineUiParser.ResolveAudienceFinalizeResult(
                parsedResult,
                _cachedAudienceVotePercents);
            if (finalized != null)
            {
                string finalizedKey = AudienceLifelineUiParser.BuildAudienceResultKey(finalized);
                // Re-finalizes only when nothing is pinned yet or the finalized percentages
                // changed.
                if (!_audienceResultPinnedUntilResolved ||
                    !string.Equals(finalizedKey, _lastAudienceResultKey ?? string.Empty, StringComparison.Ordinal))
                {
                    try
                    {
                        view.FinalizeAudienceResult(finalized);
                    }
                    catch
                    {
                    }

                    _audienceResultPinnedUntilResolved = true;
                    _lastAudienceResultKey = finalizedKey;
                }
            }
            else if (AudienceLifelineUiParser.HasAudiencePercents(parsedResult))
            {
                try
                {
                    view.StartAudienceVotingAnimation(parsedResult);
                }
                catch
                {
                }

                _lastAudienceResultKey = resultKey;
            }
            else if (_audienceVoteAnimationStarted)
            {
                try
                {
                    view.StartAudienceVotingAnimation(new AudienceResult { Percents = new[] { 25, 25, 25, 25 } });
                }
                catch
                {
                }
            }

            _lastAudienceUiPhase = phase;
            return;
        }

        if (_audienceResultPinnedUntilResolved)
        {
            _lastAudienceUiPhase = phase;
            return;
        }

        if (!audienceLifelineActive)
        {
            // With the lifeline inactive, a panel still in a poll phase is left on screen rather
            // than hidden.
            if (phase == "read" || phase == "vote" || phase == "result" || phase == "done")
            {
                return;
            }

            if (!_audienceResultPinnedUntilResolved)
            {
                try
                {
                    view.HideAudiencePanel();
                }
                catch
                {
                }
            }

            return;
        }
        string serverPhase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        // Server phases where an active audience panel is neither shown nor animated.
        if (serverPhase is "resolving" or "post_stop" or "board_clear" or
            "loading_question" or "post_wrong" or "post_win" or "segment_transition")
        {
            return;
        }

        // During the question reveal the panel waits until reveal step 5.
        if (serverPhase == "question_reveal" && state.RevealStep < 5)
        {
            return;
        }

        if (phase == "read" && !string.Equals(_lastAudienceUiPhase, "read", StringComparison.Ordinal))
        {
            try
            {
                view.ShowAudiencePanel();
            }
            catch
            {
            }
        }

        // The first vote starts with the real percentages or an even split. The flag is set only
        // after the view call succeeds, so a failed call is retried next time.
        if (phase == "vote" && !_audienceVoteAnimationStarted)
        {
            AudienceResult voteResult = AudienceLifelineUiParser.HasAudiencePercents(parsedResult)
                ? parsedResult
                : new AudienceResult { Percents = new[] { 25, 25, 25, 25 } };
            _lastAudienceResultKey = resultKey;
            try
            {
                view.StartAudienceVotingAnimation(voteResult);
                _audienceVoteAnimationStarted = true;
            }
            catch
            {
            }
        }
        else if (phase == "vote" && AudienceLifelineUiParser.HasAudiencePercents(parsedResult))
        {
            // Later vote updates restart the animation only when the percentages change the result
            // key.
            if (!string.Equals(resultKey, _lastAudienceResultKey ?? string.Empty, StringComparison.Ordinal))
            {
                _lastAudienceResultKey = resultKey;
                try
                {
                    view.StartAudienceVotingAnimation(parsedResult);
                }
                catch
                {
                }
            }
        }

        _lastAudienceUiPhase = phase;
    }

    private void SyncPhoneCountdown(WerWirdMillionaer.Presentation.IGameView view, PhoneLifelinePayload payload)
    {
        // A new server deadline replaces the current one. Without one, and with no deadline set,
        // one is derived from the seconds remaining: 30 s gives now + 30000 ms.
        if (payload.CountdownEndsAtUnixMs > 0 &&
            payload.CountdownEndsAtUnixMs != _phoneCountdownSourceEndsAtUnixMs)
        {
            _phoneCountdownSourceEndsAtUnixMs = payload.CountdownEndsAtUnixMs;
            _phoneCountdownEndsAtUnixMs = payload.CountdownEndsAtUnixMs;
        }
        else if (_phoneCountdownEndsAtUnixMs <= 0)
        {
            int seconds = Math.Max(0, payload.CountdownSecondsRemaining);
            if (seconds > 0)
            {
                _phoneCountdownEndsAtUnixMs =
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (seconds * 1000L);
            }
        }

        if (_phoneCountdownEndsAtUnixMs <= 0)
        {
            return;
        }

        RenderPhoneCountdown(view, ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));

        // This method and EnsureRemoteCountdownTimer both return when a timer exists, so whichever
        // creates it first decides which tick handler runs.
        if (_phoneCountdownTimer != null)
        {
            return;
        }

        _phoneCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _phoneCountdownTimer.Tick += (_, _) =>
        {
            if (_phoneCountdownEndsAtUnixMs <= 0)
            {
                return;
            }

            RenderPhoneCountdown(view, ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
        };
        _phoneCountdownTimer.Start();
    }

    private int ResolvePhoneCountdownSeconds(PhoneLifelinePayload payload)
    {
        if (_phoneCountdownEndsAtUnixMs > 0)
        {
            return ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs);
        }

        return Math.Max(0, payload.CountdownSecondsRemaining);
    }

    private void RenderPhoneCountdown(WerWirdMillionaer.Presentation.IGameView view, int seconds)
    {
        seconds = Math.Max(0, seconds);
        // Repeated values are dropped, so the view and GameplayCountdownScreenSync are updated at
        // most once per displayed second.
        if (seconds == _lastPhoneCountdownSeconds)
        {
            return;
        }

        _lastPhoneCountdownSeconds = seconds;
        try
        {
            view.ShowPhoneAnswerCountdown(seconds);
        }
        catch
        {
        }

        GameplayCountdownScreenSync.Show(seconds);
    }

    private void StopPhoneCountdownTimer()
    {
        // Zeroing the deadlines makes any tick already queued render nothing; clearing the field
        // lets the next countdown create a fresh timer.
        _phoneCountdownEndsAtUnixMs = 0;
        _phoneCountdownSourceEndsAtUnixMs = 0;
        try
        {
            _phoneCountdownTimer?.Stop();
        }
        catch
        {
        }

        _phoneCountdownTimer = null;
    }

    /// <summary>
    /// Returns null for a missing or non-object element and for a failed deserialization. The null
    /// options mean the default serializer settings.
    /// </summary>
    private static PhoneLifelinePayload ParsePhoneLifelinePayload(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object })
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<PhoneLifelinePayload>(element.Value, (JsonSerializerOptions)null);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsQuestionResolved(ServerGameState state)
    {
        // Any non-negative correct or wrong answer index counts as resolved.
        return state.CorrectAnswer >= 0 || state.WrongAnswer >= 0;
    }

    private static bool ShouldDismissAudienceOverlayForAdvance(ServerGameState state)
    {
        string phase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        // Phases that move on to the next question or segment and dismiss the audience panel.
        return phase is "board_clear" or "loading_question" or "segment_transition";
    }
}
