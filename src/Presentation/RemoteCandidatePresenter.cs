/*
 * Polls the server's game state on a 500 ms UI timer and mirrors each new snapshot onto the host
 * view and the audience and contestant windows. InitializeAsync loads the active variant's money
 * ladder and lifelines, resets every screen to a waiting state and starts the timer; Stop halts
 * the timer and clears the executor callbacks. Each poll pulls state for the bound session, checks
 * now and then for a newer session, and marshals the work to the dispatcher. The first state after
 * binding or after a session switch goes through ApplyFullState; later states are diffed against
 * _lastState, so only changed fields touch the views. Static callbacks on
 * ServerAudioCommandExecutor turn audio events (blackout, payout hide, leaving sound) into UI work
 * queued on the dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation.AdBreak;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation
{
    /// <summary>Polls server game state and drives the read-only candidate display (remote participant).</summary>
    public sealed class RemoteCandidatePresenter
    {
        private readonly IGameView _view;
        private readonly RemoteDisplayStateClient _client;
        private readonly RemoteDisplayApplier _applier = new();
        private readonly AdBreakFlow _adBreak;
        private readonly FastestFingerFlow _fastestFingerFlow;
        private readonly Action _hidePayoutOverlayHandler;
        private readonly DispatcherTimer _pollTimer;
        private readonly RemoteStopRevealSync _stopReveal = new();
        private readonly ClosingFlow _closingFlow = new();
        private readonly ApiGameVariantRepository _variantRepo = new();
        private readonly ServerAudioCommandExecutor _audioExecutor = new();
        /// <summary>-1: noch kein Vollzustand vom Server angewendet (z. B. nach Reconnect).</summary>
        private long _lastAppliedSeq = -1;
        /// <summary>
        /// Last phoner audio sequence handled; 0 means none yet. It lets a phoner audio change be
        /// pushed even while the main Seq stays the same.
        /// </summary>
        private int _lastPhonerPollSeq;
        /// <summary>
        /// Zero until the first state that carries a positive SessionId; after that it is passed to
        /// every pull so the server answers for that session.
        /// </summary>
        private int _boundSessionId;
        /// <summary>
        /// Counts polls made while a session is bound; every sixth poll also pulls the global state
        /// to detect a session switch.
        /// </summary>
        private int _pollCount;
        /// <summary>
        /// The snapshot the views currently reflect; null forces the next apply to take the full
        /// path rather than the diff.
        /// </summary>
        private ServerGameState _lastState;
        /// <summary>1 while a poll is running; a tick that arrives meanwhile does not start another poll.</summary>
        private int _pollBusy;

        /// <summary>
        /// The executor callbacks are static, so assigning them here replaces whatever a previously
        /// built presenter had set.
        /// </summary>
        public RemoteCandidatePresenter(IGameView view)
        {
            _view = view;
            _client = new RemoteDisplayStateClient();
            _adBreak = new AdBreakFlow(view, new HostOverlayState());
            // Both callbacks do nothing, so the flow only tracks server state and triggers no
            // action of its own.
            _fastestFingerFlow = new FastestFingerFlow(
                (_, _) => { },
                () => { });

            _hidePayoutOverlayHandler = ApplyHidePayoutOverlay;
            // A blackout from the audio side goes only through PostWrongLeavingBlackoutSync; its
            // BlackoutRequested event, subscribed below, is what finally runs
            // ApplyRemoteUiBlackout.
            ServerAudioCommandExecutor.OnUiBlackout = (hideKip) =>
                PostWrongLeavingBlackoutSync.RequestBlackout(hideKip);
            ServerAudioCommandExecutor.OnHidePayoutOverlay = _hidePayoutOverlayHandler;
            ServerAudioCommandExecutor.OnContestantLeavingSoundStarted = ApplyRemoteAudiencePayoutOnLeavingSound;
            PostWrongLeavingBlackoutSync.BlackoutRequested += OnBlackoutRequested;

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // The returned task is discarded; PollAndApplyAsync swallows its own exceptions, so
            // nothing goes unobserved. Ticks keep firing every 500 ms whether or not the previous
            // poll has finished.
            _pollTimer.Tick += (_, _) => _ = PollAndApplyAsync();
        }

        public void Stop()
        {
            _pollTimer.Stop();
            PostWrongLeavingBlackoutSync.BlackoutRequested -= OnBlackoutRequested;
            if (ServerAudioCommandExecutor.OnUiBlackout != null)
                ServerAudioCommandExecutor.OnUiBlackout = null;
            // These two callbacks are cleared only while they still point at this presenter's
            // handlers, so handlers set later by someone else stay in place; OnUiBlackout is
            // cleared whenever it is set.
            if (ServerAudioCommandExecutor.OnHidePayoutOverlay == _hidePayoutOverlayHandler)
                ServerAudioCommandExecutor.OnHidePayoutOverlay = null;
            if (ServerAudioCommandExecutor.OnContestantLeavingSoundStarted == ApplyRemoteAudiencePayoutOnLeavingSound)
                ServerAudioCommandExecutor.OnContestantLeavingSoundStarted = null;
        }

        private void OnBlackoutRequested(bool hideKip) => ApplyRemoteUiBlackout();

        /// <summary>Wrong-leaving fanfare on this machine: clear Host/Guest UI, keep audience payout card visible.</summary>
        private void ApplyRemoteUiBlackout()
        {
            // BeginInvoke queues the work on the UI thread whatever thread raised the request.
            // Each call sits in its own try, so a missing or failing window does not stop the
            // remaining steps.
            Application.Current?.Dispatcher.BeginInvoke(() =>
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
                    // The windows are reset before the black screens are shown, so the black
                    // screen is the last thing left visible.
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

                // Ladders go last, so nothing from the reset steps above can bring them back on
                // screen after the blackout.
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
            });
        }

        /// <summary>Earned payout overlay only — restore question board (not wrong-leaving blackout).</summary>
        private void ApplyHidePayoutOverlay()
        {
            // Hides only the payout cards on the audience and contestant windows, then asks the
            // stop-reveal sync to bring the question board back.
            Application.Current?.Dispatcher.BeginInvoke(() =>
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
            });
        }

        /// <summary>Sound-only displays: show payout card when the contestant leaving sound starts (same as host).</summary>
        private static void ApplyRemoteAudiencePayoutOnLeavingSound()
        {
            // Static because it touches only static sync helpers; after the card is shown, it
            // schedules the post-leaving blackout.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
                }
                catch
                {
                }

                PostWrongLeavingBlackoutSync.TryScheduleOnLeavingSoundStarted();
            });
        }

        public async Task InitializeAsync()
        {
            try
            {
                _view.ShowLoading(ServerTexts.T("remote_candidate_presenter_verbinde_mit_spiel"));
                // ConfigureAwait(true) keeps the continuation on the UI thread, which every view
                // call below requires.
                var active = await _variantRepo.GetActiveAsync().ConfigureAwait(true);
                // Ladder and lifelines are configured only when the request succeeded and returned
                // at least one level; otherwise the display carries on without them.
                if (active.Ok && active.Levels?.Length > 0)
                {
                    var catUnit = ServerTexts.Currency(active.Variant?.Currency);
                    // Levels are sorted by index and numbered from 1: LevelIndex 0 becomes rung 1,
                    // and IsSafety 1 marks a safety rung.
                    var levels = active.Levels
                        .OrderBy(l => l.LevelIndex)
                        .Select(l => new MoneyLadderLevel(
                            l.LevelIndex,
                            l.LevelIndex + 1,
                            l.Amount,
                            l.IsSafety == 1,
                            catUnit))
                        .ToArray();
                    _view.ConfigureMoneyLadder(levels);
                    var lifelines = active.Lifelines ?? Array.Empty<LifelineDto>();
                    _view.ConfigureLifelines(lifelines);
                }

                _view.HideLoading();
        
                _view.ResetUIToMainMenu();

                // Blackout meldet sich oft unmittelbar nach dem ersten Öffnen — Audience/Guest-Fenster vorher zurücksetzen.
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

                _view.ShowLoading(ServerTexts.T("remote_waiting_for_start"));
                // Polling starts only after the whole setup succeeded; on an exception the timer
                // is never started.
                PostWrongLeavingBlackoutSync.BlackoutRequested -= OnBlackoutRequested;
                PostWrongLeavingBlackoutSync.BlackoutRequested += OnBlackoutRequested;
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                try
                {
                    // The error is shown before rethrowing, so the user sees the failure and the
                    // caller still receives the exception.
                    _view.ShowError(ServerTexts.T("remote_candidate_presenter_verbindung_fehlgeschlagen") + ex.Message);
                }
                catch
                {
                }

                throw;
            }
        }

        private async Task PollAndApplyAsync()
        {
            if (Interlocked.Exchange(ref _pollBusy, 1) != 0)
                return;
            try
            {
                // ConfigureAwait(false) means the rest of this method may run off the UI thread,
                // which is why the state is applied through Dispatcher.InvokeAsync.
                var state = await _client.PullAsync(_boundSessionId).ConfigureAwait(false);
                if (state == null)
                    return;
                // Binds to the first session the server reports; before that, pulls go out with id
                // 0.
                if (_boundSessionId <= 0 && state.SessionId > 0)
                    _boundSessionId = state.SessionId;
                if (_boundSessionId > 0)
                {
                    _pollCount++;
                    // With the 500 ms tick this is about every 3 seconds. Example: polls 6, 12 and
                    // 18 also pull with id 0 and switch sessions if the server now reports a
                    // different positive id.
                    if (_pollCount % 6 == 0)
                    {
                        var globalState = await _client.PullAsync(0).ConfigureAwait(false);
                        if (globalState != null && globalState.SessionId > 0 && globalState.SessionId != _boundSessionId)
                        {
                            _boundSessionId = globalState.SessionId;
                            // Clearing the sequence numbers and _lastState makes the switched
                            // session's first state take the full-apply path.
                            _lastAppliedSeq = -1;
                            _lastPhonerPollSeq = 0;
                            _lastState = null;
                            state = globalState;
                        }
                    }
                }

                int phonerSeq = RemoteDisplayApplier.ReadPhonerAudioSeq(state);
                // Example: Seq 42 already applied and phonerSeq going from 3 to 4 leads only to
                // SyncPhonerLiveAudio. A phonerSeq of 0 never triggers anything by itself.
                bool seqChanged = state.Seq != _lastAppliedSeq;
                bool phonerOnlyChanged = phonerSeq > 0 && phonerSeq != _lastPhonerPollSeq;
                if (!seqChanged && !phonerOnlyChanged)
                    return;

                if (seqChanged)
                    await Application.Current.Dispatcher.InvokeAsync(() => ApplyState(state));
                else
                    await Application.Current.Dispatcher.InvokeAsync(() => _applier.SyncPhonerLiveAudio(state));
                // _lastAppliedSeq is not set here but at the end of ApplyState. If ApplyState
                // fails partway, the same Seq is applied again on the next poll.
                _lastPhonerPollSeq = phonerSeq;
            }
            catch
            {
                // Keep last frame; transient network/server errors must not crash the read-only overlay.
            }
            finally
            {
                Interlocked.Exchange(ref _pollBusy, 0);
            }
        }

        /// <summary>
        /// Takes the full path for the first state; afterwards each step compares state with prev
        /// and acts only on transitions.
        /// </summary>
        private void ApplyState(ServerGameState state)
        {
            try
            {
            var prev = _lastState;
            if (prev == null)
            {
                ApplyFullState(state);
                // The host-connected message is shown only on the menu screen with no question,
                // and replaces the waiting text that ApplyFullState put up.
                if (!string.IsNullOrWhiteSpace(state.HostName) && state.Question == null
                    && string.Equals(state.Screen, "menu", StringComparison.OrdinalIgnoreCase))
                {
                    _view.ShowLoading(ServerTexts.T("remote_connected_to_show", state.HostName.Trim()));
                }
                _lastState = state;
                _lastAppliedSeq = state.Seq;
                return;
            }

            // Compares ids null-safely; two null questions count as the same question.
            var isNewQuestion = state.Question?.Id != prev.Question?.Id;
            var screenChanged = state.Screen != prev.Screen;
            // Entering the menu resets every flow, so nothing from the finished game carries into
            // the next one.
            if (screenChanged && state.Screen == "menu")
                ResetRemotePregameUi();
            if (screenChanged && state.Screen == "gameover" && state.LevelIndex >= 0)
                _view.ShowGameOver(state.LevelIndex);

            // Receives prev so it can react to transitions of the closing screen rather than to
            // its steady state.
            _applier.ApplyClosingScreen(_view, state, prev);
            // Example: prev.LockedAnswer 2 and now lock, correct and wrong all -1, so the answer
            // visuals are wiped.
            if (ResolutionClearedSince(prev, state))
                _view.ResetQuestionAndAnswersVisual();

            // Fastest-finger sync runs before the mirror step; mirroring a question turns the
            // fastest-finger poll back off and clears its UI.
            _fastestFingerFlow.SyncFromServerState(state);
            SyncRemoteFfPoll(state);

            var mirrorNow = ShouldMirrorRegularGameplayQuestion(state);
            var mirrorPrev = ShouldMirrorRegularGameplayQuestion(prev);

            // Rebinds only for a new question id or when mirroring has just become allowed, so
            // ordinary field changes do not reset the answer visuals.
            if (mirrorNow && state.Question != null)
            {
                if (isNewQuestion || !mirrorPrev)
                    MirrorRegularGameplayQuestion(state);
            }
            else
            {
                // The flag also counts, so a question bound earlier is cleared even if prev alone
                // would not have mirrored.
                if (mirrorPrev || _regularQuestionMirrored)
                    ClearRegularGameplayQuestionMirror();
            }

            // Reveal steps are pushed only while a regular question is being mirrored.
            if (state.RevealStep != prev.RevealStep && state.Question != null && mirrorNow)
                _view.UpdateRevealState(state.RevealStep);
            // Answers are indexes with -1 meaning none; each mark is applied only when it changed
            // to a real index, and an empty elimination list is not applied here.
            if (!state.EliminatedAnswers.SequenceEqual(prev.EliminatedAnswers) && state.EliminatedAnswers.Length > 0)
                _view.ApplyEliminatedAnswers(state.EliminatedAnswers);
            if (state.LockedAnswer != prev.LockedAnswer && state.LockedAnswer >= 0)
                _view.MarkAnswerLocked(state.LockedAnswer);
            if (state.WrongAnswer != prev.WrongAnswer && state.WrongAnswer >= 0)
                _view.RevealWrongAnswer(state.WrongAnswer);
            if (state.CorrectAnswer != prev.CorrectAnswer && state.CorrectAnswer >= 0)
                _view.RevealCorrectAnswer(state.CorrectAnswer);

            // The audience payout card is hidden on leaving the payout screen, or when the amount
            // drops from positive to 0 outside it, unless the earned-payout board clear is active.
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
                // A null amount text hides the amount shell altogether.
                _view.SetQuestionAmountShellVisible(state.QuestionAmountText != null);
                _view.SetQuestionAmountText(state.QuestionAmountText);
            }

            // Lifelines are diffed both ways: newly used ones are marked and ones no longer listed
            // are unmarked.
            foreach (var ll in state.LifelinesUsed)
                if (!prev.LifelinesUsed.Contains(ll))
                    _view.SetLifelineUsed(ll, true);
            foreach (var ll in prev.LifelinesUsed)
                if (!state.LifelinesUsed.Contains(ll))
                    _view.SetLifelineUsed(ll, false);

            _applier.ApplyDesign(_view, state);
            _applier.ApplyLifelines(_view, state, prev);
            // Gets a delegate that reads _lastState instead of this snapshot, so code running
            // later sees whichever state is current by then.
            _applier.TryScheduleEarnedPayoutFallback(state, () => _lastState);
            _applier.SyncEarnedPayout(state);
            _applier.SyncPhonerLiveAudio(state);
            _adBreak.SyncFromServerState(state);
            _closingFlow.SyncFromServerState(state);
            _stopReveal.Sync(state, prev);
            PayoutOverlaySync.Apply(state, _view);
            // When entering the payout screen with the audience-only payout option, the audience
            // card is shown at once instead of waiting for the leaving sound.
            if (screenChanged && string.Equals(state.Screen, "payout", StringComparison.OrdinalIgnoreCase))
            {
                if (state.UiConfig?.PayoutAudienceOnly == true)
                    PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
            }

            if (state.UiConfig?.RulesMode != true)
            {
                // Example: LevelIndex 3 highlights row 2; LevelIndex 0 or below gives -1, meaning
                // no row. Rules mode leaves the ladder highlight untouched.
                var ladderRow = state.LevelIndex - 1;
                _view.HighlightMoneyLadderLevel(ladderRow < 0 ? -1 : ladderRow);
            }

            // Set only after every step above has succeeded; on a failure the catch below leaves
            // both untouched.
            _lastState = state;
            _lastAppliedSeq = state.Seq;
            }
            catch
            {
                // Anzeige-Servers (Blackout, Audience) dürfen bei einzelnen Feldern nicht stehen bleiben.
            }
        }

        /// <summary>
        /// With no earlier state to compare against, every field that holds a real value is applied
        /// directly. Game over and menu end the method early.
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
                MirrorRegularGameplayQuestion(state);
            else
                ClearRegularGameplayQuestionMirror();

            _view.UpdateRevealState(state.RevealStep);
            _view.HighlightMoneyLadderLevel(state.LevelIndex - 1);
            if (state.EliminatedAnswers.Length > 0)
                _view.ApplyEliminatedAnswers(state.EliminatedAnswers);
            if (state.LockedAnswer >= 0)
                _view.MarkAnswerLocked(state.LockedAnswer);
            if (state.WrongAnswer >= 0)
                _view.RevealWrongAnswer(state.WrongAnswer);
            if (state.CorrectAnswer >= 0)
                _view.RevealCorrectAnswer(state.CorrectAnswer);
            foreach (var ll in state.LifelinesUsed)
                _view.SetLifelineUsed(ll, true);
            if (state.QuestionAmountText != null)
            {
                _view.SetQuestionAmountShellVisible(true);
                _view.SetQuestionAmountText(state.QuestionAmountText);
            }

            _applier.ApplyDesign(_view, state);
            // A null prev makes the applier treat this state as the first one it has seen.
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
                && state.UiConfig?.PayoutAudienceOnly == true)
            {
                PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound();
            }
        }

        /// <summary>
        /// Returns every flow, window and the audio executor to the pre-game state, then shows the
        /// waiting message. Used when the menu is entered and on a full apply of a menu state.
        /// </summary>
        private void ResetRemotePregameUi()
        {
            KeyBindingConfig.SetRemoteFfPollAllowed(false);
            _fastestFingerFlow.Reset();
            _regularQuestionMirrored = false;
            _applier.Reset();
            _adBreak.Reset();
            _closingFlow.Reset();
            _stopReveal.Reset();
            _view.HideLoading();
            _view.ResetUIToMainMenu();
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
            _view.ShowLoading(ServerTexts.T("remote_waiting_for_start"));
            _audioExecutor.Reset();
        }

        /// <summary>
        /// True while the views show a regular question bound by this presenter; the clear method
        /// uses it to skip needless resets.
        /// </summary>
        private bool _regularQuestionMirrored;

        /// <summary>
        /// Fastest-finger polling and its UI are cleared because a regular question takes over the
        /// board. The question is bound to the host view and then to the audience and contestant
        /// windows, each guarded separately.
        /// </summary>
        private void MirrorRegularGameplayQuestion(ServerGameState state)
        {
            if (state.Question == null)
                return;
            KeyBindingConfig.SetRemoteFfPollAllowed(false);
            FastestFingerControllerAccessor.TryGet()?.ClearFfUiState();
            var q = MapQuestion(state.Question);
            _view.HideLoading();
            _view.ResetQuestionAndAnswersVisual();
            _view.BindQuestion(q, state.LevelIndex);
            try
            {
                AppWindows.Audience?.BindQuestion(q, state.LevelIndex);
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.BindQuestion(q, state.LevelIndex);
            }
            catch
            {
            }
            _view.HighlightMoneyLadderLevel(state.LevelIndex - 1);
            _regularQuestionMirrored = true;
        }

        private void ClearRegularGameplayQuestionMirror()
        {
            // Without a mirrored question there is nothing to reset, so answer visuals set by
            // other flows are left alone.
            if (!_regularQuestionMirrored)
                return;
            _view.ResetQuestionAndAnswersVisual();
            _regularQuestionMirrored = false;
        }

        /// <summary>
        /// Runs on every applied state; while polling is allowed it opens listening for the round,
        /// which keeps the order typed so far, and orders go to the bound session.
        /// </summary>
        private void SyncRemoteFfPoll(ServerGameState state)
        {
            var allow = ShouldAllowRemoteFfPoll(state);
            KeyBindingConfig.SetRemoteFfPollAllowed(allow);
            if (allow)
                FastestFingerControllerAccessor.TryGet()?.BeginListening(state.FfSession, _boundSessionId);
        }

        private static bool ShouldAllowRemoteFfPoll(ServerGameState state)
        {
            // Example: phase "fastest_finger" with FfStage 1 after the host started returns true;
            // FfStage 0 returns false.
            if (!HasHostStartedPregameFlow(state))
                return false;
            return string.Equals((state.Phase ?? string.Empty).Trim(), "fastest_finger", StringComparison.OrdinalIgnoreCase)
                && state.FfStage >= 1;
        }

        /// <summary>
        /// Any of these counts as started: a candidate intro stage, the candidate_intro phase,
        /// fastest finger past stage 0, any level index of 0 or more, or the question screen. Phase
        /// is trimmed and compared without case.
        /// </summary>
        private static bool HasHostStartedPregameFlow(ServerGameState state)
        {
            if (state.CandidateIntroStage > 0)
                return true;
            var phase = (state.Phase ?? string.Empty).Trim();
            if (string.Equals(phase, "candidate_intro", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(phase, "fastest_finger", StringComparison.OrdinalIgnoreCase) && state.FfStage > 0)
                return true;
            if (state.LevelIndex >= 0)
                return true;
            return string.Equals(state.Screen, "question", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: a question in phase "rules" returns false, while a question with an empty phase
        /// and LevelIndex 0 returns true. Pregame phases and the menu and candidate-intro screens
        /// always suppress mirroring.
        /// </summary>
        private static bool ShouldMirrorRegularGameplayQuestion(ServerGameState state)
        {
            if (state.Question == null)
                return false;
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
                return false;
            return state.LevelIndex >= 0 || string.Equals(state.Screen, "question", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when prev had any lock, correct or wrong mark and the new state has none of
        /// them.
        /// </summary>
        private static bool ResolutionClearedSince(ServerGameState prev, ServerGameState state)
        {
            var cleared = state.LockedAnswer < 0 && state.CorrectAnswer < 0 && state.WrongAnswer < 0;
            var wasResolved = prev.LockedAnswer >= 0 || prev.CorrectAnswer >= 0 || prev.WrongAnswer >= 0;
            return cleared && wasResolved;
        }

        /// <summary>
        /// Copies id, text, the four answers and the level into the domain Question that every view
        /// binds.
        /// </summary>
        private static Question MapQuestion(RemoteDisplayQuestion q)
            => new Question(q.Id, q.Text, q.A, q.B, q.C, q.D, "A", q.Level);
    }
}
