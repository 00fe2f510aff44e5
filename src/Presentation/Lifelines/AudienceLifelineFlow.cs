/*
 * Runs the audience lifeline through phases reported by the server (read, vote, result, done) and
 * maps each phase to sound and panel updates. TriggerAsync starts the flow on the server at the
 * first press and advances it on later presses. A background loop polls the state every 100 ms.
 * Both paths pass each state to ApplyFlowStateAsync under a one-slot semaphore, so phases are
 * applied one at a time. Two players take turns as the audible channel for crossfades, with
 * _primaryIsFirst choosing which one is active; music paused at the read phase is resumed at done,
 * on failure or on hard reset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation.Lifelines
{
    public sealed class AudienceLifelineFlow
    {
        /// <summary>
        /// Two players let one track fade in while the other fades out; _primaryIsFirst decides
        /// which of them is currently the active one.
        /// </summary>
        private readonly AudioUrlPlayer _primaryPlayer = new AudioUrlPlayer();
        private readonly AudioUrlPlayer _secondaryPlayer = new AudioUrlPlayer();
        /// <summary>
        /// Makes ApplyFlowStateAsync run for one caller at a time, so TriggerAsync and the poll
        /// loop never update the phase bookkeeping at once.
        /// </summary>
        private readonly SemaphoreSlim _applyLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Relative fallback paths, used when a state gives no audio URL for its phase; each passes
        /// through _buildAbsoluteUrl before playback.
        /// </summary>
        private const string AudienceReadFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/ask_the_audience_raed.ogg";
        private const string AudienceVoteFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/ask_the_audience_vote.ogg";
        private const string AudienceResultFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/ask_the_audience_result.ogg";

        private readonly IGameView _view;
        private readonly GameEngine _engine;
        private readonly ILifelineApi _lifelineApi;
        private readonly Func<string, string> _buildAbsoluteUrl;
        private readonly Action<string> _setAudienceModeratorHint;
        private readonly Action _pauseMusic;
        private readonly Action _resumeMusic;
        private readonly Action _markLifelineBusy;
        private readonly Action _clearLifelineBusy;
        private readonly Func<bool> _hasActiveVariant;
        private readonly Func<string, bool> _hasLifeline;
        private readonly Func<bool> _isOtherLifelineActive;
        private readonly Func<bool> _inputsEnabled;

        /// <summary>
        /// Cancel whatever plays on each player; ActiveCts and InactiveCts swap them during
        /// crossfades.
        /// </summary>
        private CancellationTokenSource _primaryCts;
        private CancellationTokenSource _secondaryCts;
        private CancellationTokenSource _flowPollCts;
        private Task _flowPollTask;
        private Task _transientPlaybackTask;
        /// <summary>
        /// True from a confirmed start until the done phase, a failed trigger or HardReset; while
        /// true, a press advances the flow instead of starting it.
        /// </summary>
        private bool _flowActive;
        /// <summary>
        /// Highest phase already handled (1 read, 2 vote, 3 result); a phase reported again after
        /// another phase does not replay its audio.
        /// </summary>
        private int _step;
        /// <summary>
        /// Comes from the start response and is replaced by any non-null Result in later states;
        /// used for the vote animation, the final display and the moderator hint.
        /// </summary>
        private AudienceResult _preparedResult;
        /// <summary>
        /// Set only when the read phase pauses music, so ResumeMusicIfPaused resumes only what this
        /// flow paused.
        /// </summary>
        private bool _musicPaused;

        /// <summary>
        /// Active is the audible player; inactive is where the next crossfade starts. Flipping
        /// _primaryIsFirst after a fade swaps the roles without restarting any track.
        /// </summary>
        private AudioUrlPlayer ActivePlayer => _primaryIsFirst ? _primaryPlayer : _secondaryPlayer;
        private AudioUrlPlayer InactivePlayer => _primaryIsFirst ? _secondaryPlayer : _primaryPlayer;
        private CancellationTokenSource ActiveCts
        {
            get => _primaryIsFirst ? _primaryCts : _secondaryCts;
            set { if (_primaryIsFirst) _primaryCts = value; else _secondaryCts = value; }
        }
        private CancellationTokenSource InactiveCts
        {
            get => _primaryIsFirst ? _secondaryCts : _primaryCts;
            set { if (_primaryIsFirst) _secondaryCts = value; else _primaryCts = value; }
        }
        private bool _primaryIsFirst = true;
        /// <summary>
        /// Normalized phase last applied; a repeat of the same phase is ignored.
        /// </summary>
        private string _flowPhase = string.Empty;
        /// <summary>
        /// Time of the last accepted press, for the 160 ms debounce; MinValue lets the first press
        /// through.
        /// </summary>
        private DateTime _lastTriggerUtc = DateTime.MinValue;

        public AudienceLifelineFlow(
            IGameView view,
            GameEngine engine,
            ILifelineApi lifelineApi,
            Func<string, string> buildAbsoluteUrl,
            Action<string> setAudienceModeratorHint,
            Action pauseMusic,
            Action resumeMusic,
            Action markLifelineBusy,
            Action clearLifelineBusy,
            Func<bool> hasActiveVariant,
            Func<string, bool> hasLifeline,
            Func<bool> isOtherLifelineActive,
            Func<bool> inputsEnabled)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _lifelineApi = lifelineApi ?? throw new ArgumentNullException(nameof(lifelineApi));
            _buildAbsoluteUrl = buildAbsoluteUrl ?? throw new ArgumentNullException(nameof(buildAbsoluteUrl));
            _setAudienceModeratorHint = setAudienceModeratorHint ?? throw new ArgumentNullException(nameof(setAudienceModeratorHint));
            _pauseMusic = pauseMusic ?? throw new ArgumentNullException(nameof(pauseMusic));
            _resumeMusic = resumeMusic ?? throw new ArgumentNullException(nameof(resumeMusic));
            _markLifelineBusy = markLifelineBusy ?? throw new ArgumentNullException(nameof(markLifelineBusy));
            _clearLifelineBusy = clearLifelineBusy ?? throw new ArgumentNullException(nameof(clearLifelineBusy));
            _hasActiveVariant = hasActiveVariant ?? throw new ArgumentNullException(nameof(hasActiveVariant));
            _hasLifeline = hasLifeline ?? throw new ArgumentNullException(nameof(hasLifeline));
            _isOtherLifelineActive = isOtherLifelineActive ?? throw new ArgumentNullException(nameof(isOtherLifelineActive));
            _inputsEnabled = inputsEnabled ?? throw new ArgumentNullException(nameof(inputsEnabled));
        }

        public bool IsActive => _flowActive;

        public async Task TriggerAsync()
        {
            // Another running lifeline, disabled input and an already used lifeline block only a
            // new start, so a running flow can still be advanced; the variant and availability
            // checks apply in both cases.
            if (!_flowActive && _isOtherLifelineActive())
                return;
            if (!_hasActiveVariant())
                return;
            if (!_hasLifeline("AUDIENCE"))
                return;
            if (!_inputsEnabled() && !_flowActive)
                return;
            if (_engine.IsLifelineUsed("AUDIENCE") && !_flowActive)
                return;

            // Presses closer together than 160 ms are dropped; a second press 100 ms after the
            // first returns before any server call.
            var now = DateTime.UtcNow;
            if ((now - _lastTriggerUtc).TotalMilliseconds < 160)
                return;
            _lastTriggerUtc = now;

            // From here on, the finally block clears the busy flag on every path, including the
            // early returns on server errors.
            _markLifelineBusy();
            try
            {
                AudienceFlowState flow;

                if (!_flowActive)
                {
                    _view.ShowLoading("Publikumsjoker...");
                    // Question id falls back to 0 when there is no current question.
                    flow = await _lifelineApi.AudienceFlowStartAsync(_engine.CurrentSessionId, _engine.CurrentQuestion?.Id ?? 0).ConfigureAwait(false);
                    _view.HideLoading();

                    if (flow == null || !flow.Ok)
                    {
                        _view.ShowError(string.IsNullOrWhiteSpace(flow?.Error) ? "Publikum fehlgeschlagen." : flow.Error);
                        return;
                    }

                    // The lifeline is marked used only after the server confirms the start, so a
                    // failed start leaves it available.
                    _engine.MarkLifelineUsed("AUDIENCE");
                    _view.SetLifelineUsed("AUDIENCE", true);
                    _view.ShowAudiencePanel();

                    _preparedResult = flow.Result;
                    _flowActive = true;
                    _flowPhase = string.Empty;
                    _step = 0;

                    // Any earlier poll loop is cancelled before a new one starts, so only one loop
                    // applies states.
                    _flowPollCts?.Cancel();
                    _flowPollCts?.Dispose();
                    _flowPollCts = new CancellationTokenSource();
                    // Not awaited; the loop runs in the background until done, cancellation or an
                    // error.
                    _flowPollTask = PollFlowAsync(_engine.CurrentSessionId, _engine.CurrentQuestion?.Id ?? 0, _flowPollCts.Token);
                }
                else
                {
                    flow = await _lifelineApi.AudienceFlowAdvanceAsync(_engine.CurrentSessionId, _engine.CurrentQuestion?.Id ?? 0).ConfigureAwait(false);
                    if (flow == null || !flow.Ok)
                    {
                        _view.ShowError(string.IsNullOrWhiteSpace(flow?.Error) ? "Publikumsjoker konnte nicht weitergeschaltet werden." : flow.Error);
                        return;
                    }
                }

                // Applies the state from start or advance right away instead of waiting for the
                // next poll; the poll token keeps a cancelled flow from applying it.
                await _applyLock.WaitAsync().ConfigureAwait(false);
                try { await ApplyFlowStateAsync(flow, _flowPollCts?.Token ?? CancellationToken.None).ConfigureAwait(false); }
                finally { _applyLock.Release(); }
            }
            catch (Exception ex)
            {
                // On any exception, polling, loading and audio stop, music resumes and the flow
                // goes inactive; a lifeline already marked used stays used.
                try { _flowPollCts?.Cancel(); } catch { }
                try { _view.HideLoading(); } catch { }
                _view.ShowError("Publikum fehlgeschlagen: " + ex.Message);
                StopAudio();
                ResumeMusicIfPaused();
                _step = 0;
                _flowActive = false;
            }
            finally
            {
                _clearLifelineBusy();
            }
        }

        /// <summary>
        /// Clears panels, audio and the prepared result but leaves _flowActive, the poll loop and
        /// paused music as they are; HardReset does the full teardown.
        /// </summary>
        public void ResetUi()
        {
            try { _view.HideAudiencePanel(); } catch { }
            try { _view.HidePhoneAnswerCountdown(); } catch { }
            try { _view.HideLifelineOverlay(); } catch { }
            StopAudio();
            _preparedResult = null;
            _step = 0;
        }

        /// <summary>
        /// Full teardown: polling stops, both channels stop, the channel order returns to
        /// primary-first and music resumes, so the next trigger starts fresh.
        /// </summary>
        public void HardReset()
        {
            try { _flowPollCts?.Cancel(); } catch { }
            try { _flowPollCts?.Dispose(); } catch { }
            _flowPollCts = null;
            _flowPollTask = null;

            StopChannel(primary: true);
            StopChannel(primary: false);
            _transientPlaybackTask = null;
            _preparedResult = null;
            _step = 0;
            _flowActive = false;
            _flowPhase = string.Empty;
            _primaryIsFirst = true;
            ResumeMusicIfPaused();
        }

        /// <summary>
        /// A failed fetch is skipped and retried on the next 100 ms tick. The loop ends after a
        /// null state, a Done flag or a done phase, or on cancellation; any other exception ends it
        /// silently.
        /// </summary>
        private async Task PollFlowAsync(int sessionId, int questionId, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(100, token).ConfigureAwait(false);
                    AudienceFlowState flow;
                    try { flow = await _lifelineApi.AudienceFlowGetAsync(sessionId, questionId).ConfigureAwait(false); }
                    catch { continue; }
                    await _applyLock.WaitAsync(token).ConfigureAwait(false);
                    try { await ApplyFlowStateAsync(flow, token).ConfigureAwait(false); }
                    finally { _applyLock.Release(); }
                    // The state is applied before this check, so the done phase's cleanup still
                    // runs before the loop exits.
                    if (flow == null || flow.Done || string.Equals(flow.Phase, "done", StringComparison.OrdinalIgnoreCase))
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only when the normalized phase differs from the last one, so "Vote " after "vote"
        /// is ignored. An unknown phase is recorded but does nothing else.
        /// </summary>
        private async Task ApplyFlowStateAsync(AudienceFlowState flow, CancellationToken token)
        {
            if (flow == null || token.IsCancellationRequested)
                return;

            var phase = (flow.Phase ?? string.Empty).Trim().ToLowerInvariant();
            if (phase == _flowPhase)
                return;

            _flowPhase = phase;
            // Keeps the earlier result when this state carries none.
            _preparedResult = flow.Result ?? _preparedResult;

            switch (phase)
            {
                case "read":
                    if (_step >= 1)
                        break;
                    _step = 1;
                    // Music pauses before the read audio starts; the flag is set only if the pause
                    // call does not throw.
                    try { _pauseMusic(); _musicPaused = true; } catch { }
                    StopAudio();
                    // Short gap between stopping audio and starting the read loop; it honors the
                    // token, so a cancellation here throws out to the caller.
                    await Task.Delay(120, token).ConfigureAwait(false);
                    StartTrack(string.IsNullOrWhiteSpace(flow.ReadAudioUrl) ? AudienceReadFile : flow.ReadAudioUrl, loop: true);
                    break;
                case "vote":
                    if (_step >= 2)
                        break;
                    _step = 2;
                    // The vote loop fades in over the read loop; the animation starts only after
                    // the fade ends and only if a result is known.
                    await CrossfadeToLoopAsync(string.IsNullOrWhiteSpace(flow.VoteAudioUrl) ? AudienceVoteFile : flow.VoteAudioUrl, fadeMs: 180).ConfigureAwait(false);
                    if (_preparedResult != null)
                    {
                        try { _view.StartAudienceVotingAnimation(_preparedResult); } catch { }
                    }
                    break;
                case "result":
                    if (_step >= 3)
                        break;
                    _step = 3;
                    // The result is shown before the crossfade to the one-shot sound.
                    // CrossfadeToResultAsync waits for that sound to end, so the apply lock stays
                    // held and polling waits until then.
                    if (_preparedResult != null)
                    {
                        try { _view.FinalizeAudienceResult(_preparedResult); } catch { }
                    }
                    await CrossfadeToResultAsync(string.IsNullOrWhiteSpace(flow.ResultAudioUrl) ? AudienceResultFile : flow.ResultAudioUrl, fadeMs: 120).ConfigureAwait(false);
                    break;
                case "done":
                    // Ends the flow: audio off, music back, and a hint such as "250 haben im
                    // Publikum abgestimmt." for 250 voters.
                    StopAudio();
                    ResumeMusicIfPaused();
                    try { _setAudienceModeratorHint(BuildModeratorHint(_preparedResult)); } catch { }
                    _step = 0;
                    _flowActive = false;
                    break;
            }
        }

        /// <summary>
        /// StopAudio resets _primaryIsFirst to true, so the track always lands on the primary
        /// player, which is then the active channel for the next crossfade. Loop playback is not
        /// awaited; one-shot playback is kept in _transientPlaybackTask.
        /// </summary>
        private void StartTrack(string relativeFile, bool loop)
        {
            try
            {
                StopAudio();
                var cts = new CancellationTokenSource();
                _primaryCts = cts;
                var abs = _buildAbsoluteUrl(relativeFile);
                _transientPlaybackTask = null;
                if (loop) _primaryPlayer.PlayLoopAsync(abs, cts.Token, 1f);
                else _transientPlaybackTask = _primaryPlayer.PlayAsync(abs, cts.Token, 1f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The new loop starts silent on the inactive player. After 60 ms both players fade over
        /// max(120, fadeMs) ms, which is 180 for vote; then the old channel is cancelled and
        /// stopped and the roles swap. An exception before the swap leaves the roles unchanged.
        /// </summary>
        private async Task CrossfadeToLoopAsync(string relativeFile, int fadeMs)
        {
            try
            {
                InactiveCts?.Cancel();
                InactiveCts?.Dispose();
                var nextCts = new CancellationTokenSource();
                InactiveCts = nextCts;
                var abs = _buildAbsoluteUrl(relativeFile);
                InactivePlayer.PlayLoopAsync(abs, nextCts.Token, 0f);
                // This delay takes no token, so cancelling does not cut it short.
                await Task.Delay(60).ConfigureAwait(false);
                var duration = Math.Max(120, fadeMs);
                await Task.WhenAll(
                    SafeFadeAsync(ActivePlayer, 0f, duration),
                    SafeFadeAsync(InactivePlayer, 1f, duration)).ConfigureAwait(false);
                var oldCts = ActiveCts;
                ActiveCts = null;
                try { oldCts?.Cancel(); } catch { }
                try { oldCts?.Dispose(); } catch { }
                ActivePlayer.Stop();
                _primaryIsFirst = !_primaryIsFirst;
            }
            catch
            {
            }
            finally
            {
                _transientPlaybackTask = null;
            }
        }

        /// <summary>
        /// Works like CrossfadeToLoopAsync, but the new track plays once and the minimum fade is 80
        /// ms, so the 120 passed in is used as is. After the swap it waits for the sound to end and
        /// ignores its errors.
        /// </summary>
        private async Task CrossfadeToResultAsync(string relativeFile, int fadeMs)
        {
            try
            {
                InactiveCts?.Cancel();
                InactiveCts?.Dispose();
                var nextCts = new CancellationTokenSource();
                InactiveCts = nextCts;
                var abs = _buildAbsoluteUrl(relativeFile);
                var resultTask = InactivePlayer.PlayAsync(abs, nextCts.Token, 0f);

                await Task.Delay(60).ConfigureAwait(false);
                var duration = Math.Max(80, fadeMs);
                await Task.WhenAll(
                    SafeFadeAsync(ActivePlayer, 0f, duration),
                    SafeFadeAsync(InactivePlayer, 1f, duration)).ConfigureAwait(false);
                var oldCts = ActiveCts;
                ActiveCts = null;
                try { oldCts?.Cancel(); } catch { }
                try { oldCts?.Dispose(); } catch { }
                ActivePlayer.Stop();
                _primaryIsFirst = !_primaryIsFirst;
                _transientPlaybackTask = resultTask;
                try { await resultTask.ConfigureAwait(false); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fade errors are swallowed, so a failing player does not end the other player's fade
        /// inside WhenAll.
        /// </summary>
        private static async Task SafeFadeAsync(AudioUrlPlayer player, float target, int durationMs)
        {
            try { await player.FadeToAsync(target, durationMs, CancellationToken.None).ConfigureAwait(false); } catch { }
        }

        /// <summary>
        /// Cancels and disposes the channel's source before stopping the player; setting the field
        /// to null keeps later cancels from reaching a disposed source.
        /// </summary>
        private void StopChannel(bool primary)
        {
            AudioUrlPlayer player = primary ? _primaryPlayer : _secondaryPlayer;
            CancellationTokenSource cts = primary ? _primaryCts : _secondaryCts;
            try { cts?.Cancel(); } catch { }
            try { cts?.Dispose(); } catch { }
            if (primary) _primaryCts = null;
            else _secondaryCts = null;
            try { player.Stop(); } catch { }
        }

        /// <summary>
        /// Resets the channel order to primary-active, so StartTrack and the next crossfade agree
        /// on which player is active.
        /// </summary>
        private void StopAudio()
        {
            _transientPlaybackTask = null;
            StopChannel(primary: true);
            StopChannel(primary: false);
            _primaryIsFirst = true;
        }

        private void ResumeMusicIfPaused()
        {
            if (!_musicPaused)
                return;
            try { _resumeMusic(); } catch { }
            _musicPaused = false;
        }

        /// <summary>
        /// Returns an empty hint when there is no result or no votes were counted.
        /// </summary>
        private static string BuildModeratorHint(AudienceResult result)
        {
            if (result == null || result.TotalVoters <= 0)
                return string.Empty;
            return $"{result.TotalVoters} haben im Publikum abgestimmt.";
        }
    }
}
