/*
 * Polls the server's game state every 500 ms and mirrors it onto the local view and onto the
 * audience and contestant windows. A timer tick runs PollAndApplyAsync, which pulls the state for
 * the bound session. It then either applies the whole state or only syncs the phoner audio, always
 * on the dispatcher. ApplyState compares each new state with the last applied one and pushes only
 * the differences; the very first state goes through ApplyFullState. The constructor hooks static
 * callbacks on ServerAudioCommandExecutor and the blackout event, and Stop unhooks them.
 * InitializeAsync loads the money ladder and lifelines and starts the timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation.AdBreak;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation;

public sealed class RemoteCandidatePresenter
{
    private readonly IGameView _view;
    private readonly RemoteDisplayStateClient _client;
    private readonly WerWirdMillionaer.Infrastructure.ApiGameVariantRepository _variantRepo = new();
    private readonly AdBreakFlow _adBreak;
    private readonly FastestFingerFlow _fastestFingerFlow;
    private readonly Action _hidePayoutOverlayHandler;
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;
    private readonly RemoteDisplayApplier _applier = new();
    private readonly RemoteStopRevealSync _stopReveal = new();
    private readonly ClosingFlow _closingFlow = new();
    private readonly ServerAudioCommandExecutor _audioExecutor = new();
    /// <summary>
    /// Starts at -1 so that the first pulled state counts as new. It is updated only after a state
    /// has been applied completely.
    /// </summary>
    private long _lastAppliedSeq = -1;
    /// <summary>
    /// Starts at 0, and a phoner sequence of 0 never triggers an audio sync. It is updated after
    /// every successful apply, full or audio-only.
    /// </summary>
    private int _lastPhonerPollSeq;
    /// <summary>
    /// Stays 0 until the first pulled state carries a positive SessionId. From then on it is passed
    /// to every pull, so later states with another session id do not rebind it.
    /// </summary>
    private int _boundSessionId;
    /// <summary>
    /// While null, the next state is applied in full; afterwards it is the baseline that ApplyState
    /// diffs against.
    /// </summary>
    private ServerGameState _lastState;
    /// <summary>
    /// Records whether a regular question is bound, so that clearing resets the question visuals
    /// only when something was actually shown.
    /// </summary>
    private bool _regularQuestionMirrored;
    /// <summary>
    /// Keeps ticks from overlapping: a tick that fires while a pull is still awaited returns at
    /// once instead of starting a second pull.
    /// </summary>
    private bool _pollInFlight;

    public RemoteCandidatePresenter(IGameView view)
    {
        _view = view;
        _client = new RemoteDisplayStateClient();
        _adBreak = new AdBreakFlow(view, new HostOverlayState());
        // Built with callbacks that do nothing; here it only follows the server state and is reset
        // with the pregame UI.
        _fastestFingerFlow = new FastestFingerFlow((_, _) => { }, () => { });
        // Kept in a field so that Stop can check that the static hook still holds this instance's
        // handler before clearing it.
        _hidePayoutOverlayHandler = ApplyHidePayoutOverlay;
        // The callback only forwards the request to PostWrongLeavingBlackoutSync; the blanking
        // itself runs in the BlackoutRequested handler subscribed below.
        ServerAudioCommandExecutor.OnUiBlackout = hideKip =>
        {
            PostWrongLeavingBlackoutSync.RequestBlackout(hideKip);
        };
        ServerAudioCommandExecutor.OnHidePayoutOverlay = _hidePayoutOverlayHandler;
        ServerAudioCommandExecutor.OnContestantLeavingSoundStarted = ApplyRemoteAudiencePayoutOnLeavingSound;
        PostWrongLeavingBlackoutSync.BlackoutRequested += OnBlackoutRequested;
        _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The returned task is discarded, because PollAndApplyAsync catches its own exceptions.
        _pollTimer.Tick += (_, _) => _ = PollAndApplyAsync();
    }

    /// <summary>
    /// The hideKip flag is ignored; every request runs the same full blackout.
    /// </summary>
    private void OnBlackoutRequested(bool hideKip) => ApplyRemoteUiBlackout();

    /// <summary>
    /// Stops polling and unhooks the static callbacks. OnUiBlackout is cleared whenever it is set,
    /// while the other two hooks are cleared only if they still equal this instance's handlers, so
    /// handlers installed by someone else stay in place.
    /// </summary>
    public void Stop()
    {
        _pollTimer.Stop();
        PostWrongLeavingBlackoutSync.BlackoutRequested -= OnBlackoutRequested;
        if (ServerAudioCommandExecutor.OnUiBlackout != null)
        {
            ServerAudioCommandExecutor.OnUiBlackout = null;
        }

        if (ServerAudioCommandExecutor.OnHidePayoutOverlay == _hidePayoutOverlayHandler)
        {
            ServerAudioCommandExecutor.OnHidePayoutOverlay = null;
        }

        if (ServerAudioCommandExecutor.OnContestantLeavingSoundStarted == (Action)ApplyRemoteAudiencePayoutOnLeavingSound)
        {
            ServerAudioCommandExecutor.OnContestantLeavingSoundStarted = null;
        }
    }

    /// <summary>
    /// Remote-Kandidat: Blackout — Auszahlungs-Overlays ausblenden, alle Fenster auf Schwarzbild
    /// setzen und die Geldleitern ausblenden.
    /// </summary>
    private void ApplyRemoteUiBlackout()
    {
        // Queued on the dispatcher and skipped when there is no current Application. Each step has
        // its own try so that a failing or closed window does not stop the rest. The order is:
        // hide the payout overlays, reset all views to the main menu, switch them to black, then
        // hide every money ladder.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                PayoutOverlaySync.HideAudiencePayoutAfterLeavingEnd();
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.HidePayoutOverlayOnly();
            }
            catch
            {
            }

            try
            {
                _view.ResetUIToMainMenu();
            }
            catch
            {
            }

            try
            {
                AppWindows.Host?.ShowClosingBlackScreen();
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.ResetUIToMainMenu();
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.ResetUIToMainMenu();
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

            try
            {
                AppWindows.Host?.SetMoneyLadderVisible(false);
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.SetMoneyLadderVisible(false);
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.SetAudienceMoneyLadderVisible(false);
            }
            catch
            {
            }
        }));
    }

    /// <summary>
    /// Remote-Arbeitsstand: „Hallo Sieger“ ausblenden, Stop-Stand wieder anzeigen (Contestant).
    /// </summary>
    private void ApplyHidePayoutOverlay()
    {
        // Hides the payout overlay on the audience and contestant windows, then restores the stop
        // board. That restore sits outside any try, so its exceptions reach the dispatcher.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                AppWindows.Audience?.HidePayoutOverlayOnly();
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

            _stopReveal.ApplyBoardRestore();
        }));
    }

    /// <summary>
    /// Contestant-App beim Leaving-Sound: Hallo Sieger (remote publikumsseitig).
    /// </summary>
    private static void ApplyRemoteAudiencePayoutOnLeavingSound()
    {
        // Shows the audience payout first and only then lets PostWrongLeavingBlackoutSync schedule
        // its follow-up for the leaving sound.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
            }
            catch
            {
            }

            PostWrongLeavingBlackoutSync.TryScheduleOnLeavingSoundStarted();
        }));
    }

    /// <summary>
    /// Loads the active game variant and maps its levels to money ladder entries ordered by
    /// LevelIndex, with a 1-based number; for example, LevelIndex 0 becomes number 1. IsSafety is
    /// an integer flag where 1 means a safety level, and the currency falls back to "€". If the
    /// fetch fails or returns no levels, the ladder and lifelines stay unconfigured but polling
    /// still starts.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            _view.ShowLoading("Verbinde mit Spiel...");
            // ConfigureAwait(true) resumes on the UI thread, which the following view calls need.
            var v = await _variantRepo.GetActiveAsync().ConfigureAwait(true);
            if (v.Ok && v.Levels is { Length: > 0 })
            {
                var currency = v.Variant?.Currency ?? "€";
                var levels = v.Levels.OrderBy(l => l.LevelIndex).Select(l => new Domain.Models.MoneyLadderLevel(
                    l.LevelIndex,
                    l.LevelIndex + 1,
                    l.Amount,
                    l.IsSafety == 1,
                    currency)).ToArray();
                _view.ConfigureMoneyLadder(levels);
                var lifelines = v.Lifelines ?? Array.Empty<Domain.Models.LifelineDto>();
                _view.ConfigureLifelines(lifelines);
            }

            _view.HideLoading();
            _view.ResetUIToMainMenu();
            // Auch Publikum/Kandidat-Fenster in den Ausgangszustand versetzen.
            try { AppWindows.Audience?.ResetUIToMainMenu(); } catch { }
            try { AppWindows.Contestant?.ResetUIToMainMenu(); } catch { }
            _view.ShowLoading("Warte auf Spielstart...");
            // Removing before adding keeps a single subscription, even though the constructor
            // already subscribed and this method may run again.
            PostWrongLeavingBlackoutSync.BlackoutRequested -= OnBlackoutRequested;
            PostWrongLeavingBlackoutSync.BlackoutRequested += OnBlackoutRequested;
            _pollTimer.Start();
        }
        catch (Exception ex)
        {
            try
            {
                _view.ShowError("Verbindung fehlgeschlagen: " + ex.Message);
            }
            catch
            {
            }

            // The error is shown to the user and then rethrown. If it occurs before the timer is
            // started, polling stays off.
            throw;
        }
    }

    /// <summary>
    /// Decides per tick what to apply. For example, with _lastAppliedSeq 7, a state with Seq 7 and
    /// phoner sequence 3 after 2 only syncs the phoner audio, while Seq 8 applies the whole state.
    /// A null state, or one with nothing new, changes nothing. Exceptions are swallowed, and
    /// because ApplyState records Seq only at its end, a state that failed to apply is tried again
    /// on the next tick.
    /// </summary>
    private async Task PollAndApplyAsync()
    {
        if (_pollInFlight)
        {
            return;
        }

        _pollInFlight = true;
        try
        {
            var state = await _client.PullAsync(_boundSessionId).ConfigureAwait(true);
            if (state == null)
            {
                return;
            }

            if (_boundSessionId <= 0 && state.SessionId > 0)
            {
                _boundSessionId = state.SessionId;
            }

            var phonerSeq = RemoteDisplayApplier.ReadPhonerAudioSeq(state);
            var needFullState = state.Seq != _lastAppliedSeq;
            var needPhonerAudio = phonerSeq > 0 && phonerSeq != _lastPhonerPollSeq;
            if (!needFullState && !needPhonerAudio)
            {
                return;
            }

            if (needFullState)
            {
                // Runs on the dispatcher and waits for it, so the in-flight flag covers the whole
                // apply.
                await Application.Current.Dispatcher.InvokeAsync(() => ApplyState(state));
            }
            else
            {
                await Application.Current.Dispatcher.InvokeAsync(() => _applier.SyncPhonerLiveAudio(state));
            }

            _lastPhonerPollSeq = phonerSeq;
        }
        catch
        {
        }
        finally
        {
            _pollInFlight = false;
        }
    }

    /// <summary>
    /// Applies only what differs from the previous state, in a fixed order. A switch to the menu
    /// resets the pregame UI, game over and closing screens come next, and cleared answer marks are
    /// reset before new marks are drawn.
    /// </summary>
    private void ApplyState(ServerGameState state)
    {
        try
        {
            var prev = _lastState;
            if (prev == null)
            {
                ApplyFullState(state);
                _lastState = state;
                _lastAppliedSeq = state.Seq;
                return;
            }

            var questionChanged = state.Question?.Id != prev.Question?.Id;
            var screenChanged = state.Screen != prev.Screen;
            if (screenChanged && state.Screen == "menu")
            {
                ResetRemotePregameUi();
            }

            if (screenChanged && state.Screen == "gameover" && state.LevelIndex >= 0)
            {
                _view.ShowGameOver(state.LevelIndex);
            }

            _applier.ApplyClosingScreen(_view, state, prev);

            // Clearing happens here because the per-field checks below only draw marks that are 0
            // or higher and never remove one.
            if (ResolutionClearedSince(prev, state))
            {
                _view.ResetQuestionAndAnswersVisual();
            }

            _fastestFingerFlow.SyncFromServerState(state);
            SyncRemoteFfPoll(state);
            var wantMirror = ShouldMirrorRegularGameplayQuestion(state);
            var prevMirror = ShouldMirrorRegularGameplayQuestion(prev);
            // Binds the question when mirroring is wanted and either its id changed or mirroring
            // was not wanted before. For example, the same question id moving out of the
            // "fastest_finger" phase with LevelIndex 0 is bound now.
            if (wantMirror && state.Question != null && (questionChanged || !prevMirror))
            {
                MirrorRegularGameplayQuestion(state);
            }
            else if (!wantMirror && (prevMirror || _regularQuestionMirrored))
            {
                ClearRegularGameplayQuestionMirror();
            }

            if (state.RevealStep != prev.RevealStep && state.Question != null && wantMirror)
            {
                _view.UpdateRevealState(state.RevealStep);
            }

            // An empty elimination list is never applied here; eliminated answers come back only
            // through a visual reset.
            if (!state.EliminatedAnswers.SequenceEqual(prev.EliminatedAnswers) && state.EliminatedAnswers.Length > 0)
            {
                _view.ApplyEliminatedAnswers(state.EliminatedAnswers);
            }

            if (state.LockedAnswer != prev.LockedAnswer && state.LockedAnswer >= 0)
            {
                _view.MarkAnswerLocked(state.LockedAnswer);
            }

            if (state.WrongAnswer != prev.WrongAnswer && state.WrongAnswer >= 0)
            {
                _view.RevealWrongAnswer(state.WrongAnswer);
            }

            if (state.CorrectAnswer != prev.CorrectAnswer && state.CorrectAnswer >= 0)
            {
                _view.RevealCorrectAnswer(state.CorrectAnswer);
            }

            // Hides the audience payout when the screen leaves "payout", or when PayoutAmount
            // drops to 0 outside that screen. Both cases are skipped while an earned payout board
            // clear is active.
            if ((screenChanged && prev.Screen == "payout" && state.Screen != "payout")
                || (state.PayoutAmount == 0 && prev.PayoutAmount > 0 && state.Screen != "payout"))
            {
                if (!EarnedPayoutAudienceSync.IsActiveBoardClearEarnedPayout(state))
                {
                    try
                    {
                        AppWindows.Audience?.HidePayoutOverlayOnly();
                    }
                    catch
                    {
                    }
                }
            }

            if (state.QuestionAmountText != prev.QuestionAmountText)
            {
                // A null amount text hides the amount shell.
                _view.SetQuestionAmountShellVisible(state.QuestionAmountText != null);
                _view.SetQuestionAmountText(state.QuestionAmountText);
            }

            // Lifelines are diffed in both directions: keys new in the state are marked used, and
            // keys that disappeared are marked unused again.
            foreach (var key in state.LifelinesUsed)
            {
                if (!prev.LifelinesUsed.Contains(key))
                {
                    _view.SetLifelineUsed(key, true);
                }
            }

            foreach (var key in prev.LifelinesUsed)
            {
                if (!state.LifelinesUsed.Contains(key))
                {
                    _view.SetLifelineUsed(key, false);
                }
            }

            _applier.ApplyDesign(_view, state);
            _applier.ApplyLifelines(_view, state, prev);
            // Passes a lambda instead of the current state, so a scheduled fallback reads whatever
            // state has been applied by the time it runs.
            _applier.TryScheduleEarnedPayoutFallback(state, () => _lastState);
            _applier.SyncEarnedPayout(state);
            _applier.SyncPhonerLiveAudio(state);

            _adBreak.SyncFromServerState(state);
            _closingFlow.SyncFromServerState(state);
            _stopReveal.Sync(state, prev);

            PayoutOverlaySync.Apply(state, _view);
            // The audience-only payout is shown only on entering the "payout" screen, not on every
            // state that stays on it.
            if (screenChanged && string.Equals(state.Screen, "payout", StringComparison.OrdinalIgnoreCase)
                && (state.UiConfig?.PayoutAudienceOnly ?? false))
            {
                PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
            }

            // Highlights the level below the current one: LevelIndex 5 highlights 4, and
            // LevelIndex 0 or lower passes -1. It is skipped while rules mode is on.
            if (state.UiConfig?.RulesMode != true)
            {
                var hi = state.LevelIndex - 1;
                _view.HighlightMoneyLadderLevel(hi < 0 ? -1 : hi);
            }
            // Reached only when every step above succeeded; an exception leaves both fields
            // unchanged, so the next poll diffs against the older baseline again.
            _lastState = state;
            _lastAppliedSeq = state.Seq;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Game over and menu states return early and skip everything else. Any other state marks every
    /// answer, lifeline and amount that is set, without comparing to anything.
    /// </summary>
    private void ApplyFullState(ServerGameState state)
    {
        if (state.Screen == "gameover" && state.LevelIndex >= 0)
        {
            _view.ShowGameOver(state.LevelIndex);
            return;
        }

        if (string.Equals(state.Screen, "menu", StringComparison.OrdinalIgnoreCase))
        {
            ResetRemotePregameUi();
            return;
        }

        _view.HideLoading();

        _fastestFingerFlow.SyncFromServerState(state);
        SyncRemoteFfPoll(state);

        if (ShouldMirrorRegularGameplayQuestion(state) && state.Question != null)
        {
            MirrorRegularGameplayQuestion(state);
        }
        else
        {
            ClearRegularGameplayQuestionMirror();
        }

        // Unlike the diff path, the reveal step and ladder highlight are applied whatever the
        // phase, and the highlight receives LevelIndex - 1 as is.
        _view.UpdateRevealState(state.RevealStep);
        _view.HighlightMoneyLadderLevel(state.LevelIndex - 1);

        if (state.EliminatedAnswers.Length > 0)
        {
            _view.ApplyEliminatedAnswers(state.EliminatedAnswers);
        }

        if (state.LockedAnswer >= 0)
        {
            _view.MarkAnswerLocked(state.LockedAnswer);
        }

        if (state.WrongAnswer >= 0)
        {
            _view.RevealWrongAnswer(state.WrongAnswer);
        }

        if (state.CorrectAnswer >= 0)
        {
            _view.RevealCorrectAnswer(state.CorrectAnswer);
        }

        foreach (var key in state.LifelinesUsed)
        {
            _view.SetLifelineUsed(key, true);
        }

        if (state.QuestionAmountText != null)
        {
            _view.SetQuestionAmountShellVisible(true);
            _view.SetQuestionAmountText(state.QuestionAmountText);
        }

        _applier.ApplyDesign(_view, state);
        // A null previous state makes the applier and the stop reveal treat everything as new.
        _applier.ApplyLifelines(_view, state, null);
        _applier.TryScheduleEarnedPayoutFallback(state, () => _lastState);
        _applier.SyncEarnedPayout(state);
        _applier.SyncPhonerLiveAudio(state);

        _adBreak.SyncFromServerState(state);
        _closingFlow.SyncFromServerState(state);
        _stopReveal.Sync(state, null);
        _applier.ApplyClosingScreen(_view, state, null);
        PayoutOverlaySync.Apply(state, _view);
        if (string.Equals(state.Screen, "payout", StringComparison.OrdinalIgnoreCase)
            && (state.UiConfig?.PayoutAudienceOnly ?? false))
        {
            PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
        }
    }

    /// <summary>
    /// Turns remote fastest-finger input off first, then resets every flow, the mirror flag and all
    /// three views. It ends on the waiting screen and resets the audio executor last.
    /// </summary>
    private void ResetRemotePregameUi()
    {
        KeyBindingConfig.SetRemoteFfPollAllowed(false);
        _fastestFingerFlow.Reset();
        _regularQuestionMirrored = false;
        _applier.Reset();
        _adBreak.Reset(false);
        _closingFlow.Reset();
        _stopReveal.Reset();
        _view.HideLoading();
        _view.ResetUIToMainMenu();
        try { AppWindows.Audience?.ResetUIToMainMenu(); } catch { }
        try { AppWindows.Contestant?.ResetUIToMainMenu(); } catch { }
        _view.ShowLoading("Warte auf Spielstart...");
        _audioExecutor.Reset();
    }

    /// <summary>
    /// Turns off fastest-finger input and clears its UI before binding, so that a regular question
    /// never shows fastest-finger leftovers. The same mapped question is bound to the local,
    /// audience and contestant views.
    /// </summary>
    private void MirrorRegularGameplayQuestion(ServerGameState state)
    {
        if (state.Question == null)
        {
            return;
        }

        KeyBindingConfig.SetRemoteFfPollAllowed(false);
        FastestFingerControllerAccessor.TryGet()?.ClearFfUiState();

        var q = MapQuestion(state.Question);
        _view.HideLoading();
        _view.ResetQuestionAndAnswersVisual();
        _view.BindQuestion(q, state.LevelIndex);
        try { AppWindows.Audience?.BindQuestion(q, state.LevelIndex); } catch { }
        try { AppWindows.Contestant?.BindQuestion(q, state.LevelIndex); } catch { }
        _view.HighlightMoneyLadderLevel(state.LevelIndex - 1);
        _regularQuestionMirrored = true;
    }

    private void ClearRegularGameplayQuestionMirror()
    {
        if (!_regularQuestionMirrored)
        {
            return;
        }

        _view.ResetQuestionAndAnswersVisual();
        _regularQuestionMirrored = false;
    }

    /// <summary>
    /// Runs on every applied state. BeginListening is called each time input is allowed, not only
    /// when it turns on.
    /// </summary>
    private static void SyncRemoteFfPoll(ServerGameState state)
    {
        var allow = ShouldAllowRemoteFfPoll(state);
        KeyBindingConfig.SetRemoteFfPollAllowed(allow);
        if (allow)
        {
            FastestFingerControllerAccessor.TryGet()?.BeginListening();
        }
    }

    /// <summary>
    /// Remote-Eingaben der Schnellsten-Runde nur, wenn der Host die Runde wirklich gestartet hat —
    /// verhindert falsche Antworten beim Kandidaten vor Spielstart.
    /// </summary>
    private static bool ShouldAllowRemoteFfPoll(ServerGameState state)
    {
        if (!HasHostStartedPregameFlow(state))
        {
            return false;
        }

        return string.Equals((state.Phase ?? string.Empty).Trim(), "fastest_finger", StringComparison.OrdinalIgnoreCase)
               && state.FfStage >= 1;
    }

    /// <summary>
    /// Der Host hat den Ablauf gestartet (Kandidatenvorstellung, Schnellsten-Runde oder Fragen).
    /// </summary>
    private static bool HasHostStartedPregameFlow(ServerGameState state)
    {
        if (state.CandidateIntroStage > 0)
        {
            return true;
        }

        var phase = (state.Phase ?? string.Empty).Trim();
        if (string.Equals(phase, "candidate_intro", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(phase, "fastest_finger", StringComparison.OrdinalIgnoreCase)
            && state.FfStage > 0)
        {
            return true;
        }

        if (state.LevelIndex >= 0)
        {
            return true;
        }

        return string.Equals(state.Screen, "question", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normale Fragen-Session im Plugin-Client (nicht FF-Runde, nicht Pregame auf dem Host).
    /// </summary>
    private static bool ShouldMirrorRegularGameplayQuestion(ServerGameState state)
    {
        if (state.Question == null)
        {
            return false;
        }

        var phase = (state.Phase ?? string.Empty).Trim();
        if (string.Equals(phase, "fastest_finger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "candidate_intro", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "pregame", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "host_intro", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "rules", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "lights_down", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(state.Screen, "menu", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state.Screen, "candidate_intro", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return state.LevelIndex >= 0
               || string.Equals(state.Screen, "question", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only on the step from some resolution to none. For example, previous LockedAnswer 2 and
    /// now locked, correct and wrong all -1 gives true; all -1 on both sides gives false.
    /// </summary>
    private static bool ResolutionClearedSince(ServerGameState prev, ServerGameState state)
    {
        var resolutionCleared = state.LockedAnswer < 0 && state.CorrectAnswer < 0 && state.WrongAnswer < 0;
        var hadResolution = prev.LockedAnswer >= 0 || prev.CorrectAnswer >= 0 || prev.WrongAnswer >= 0;
        return resolutionCleared && hadResolution;
    }

    /// <summary>
    /// Copies id, text, the four answers and level, with the constant "A" in the position after the
    /// answers.
    /// </summary>
    private static WerWirdMillionaer.Domain.Question MapQuestion(RemoteDisplayQuestion q)
        => new(q.Id, q.Text, q.A, q.B, q.C, q.D, "A", q.Level);
}
