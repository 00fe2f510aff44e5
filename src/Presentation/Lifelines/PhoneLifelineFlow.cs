/*
 * Runs the phone lifeline as a sequence of phases set by the server. The first accepted trigger
 * starts a flow through ILifelineApi, marks PHONE used, pauses music and launches a 100 ms poll
 * loop; later triggers ask the server to advance instead. States from both the trigger and the
 * poll loop pass through ApplyFlowStateAsync under one single-slot gate. That method refreshes the
 * countdown on every state but acts only when the phase string changes: dial starts the ringing
 * loops, intro and answer play audio or show text, and done stops every sound, sets the moderator
 * hint and restores music and inputs. Host callbacks supply the view, music control, busy marking
 * and eligibility checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation.Lifelines
{
    public sealed class PhoneLifelineFlow
    {
        /// <summary>
        /// Relative sound paths, turned into full URLs by _buildAbsoluteUrl just before each loop
        /// starts.
        /// </summary>
        private const string PhoneCallFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/phone_a_friend_call.ogg";
        private const string PhoneDialFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/phone_a_friend_dial.ogg";
        private const string PhoneTimeFile = "/wwm/assets/soundsets/Germany/SFX/lifelines/phone_a_friend_time.ogg";

        private readonly IGameView _view;
        private readonly GameEngine _engine;
        private readonly ILifelineApi _lifelineApi;
        private readonly Func<string, string> _buildAbsoluteUrl;
        private readonly Action<string> _setPhoneModeratorHint;
        private readonly Func<int> _getTotalLevelsForVariant;
        private readonly Action<bool> _setInputsEnabled;
        private readonly Action _pauseMusic;
        private readonly Action _resumeMusic;
        private readonly Action _markLifelineBusy;
        private readonly Action _clearLifelineBusy;
        private readonly Func<bool> _hasActiveVariant;
        private readonly Func<string, bool> _hasLifeline;
        private readonly Func<bool> _isOtherLifelineActive;
        private readonly Func<bool> _inputsEnabled;

        /// <summary>
        /// Each player has its own cancellation source so that one sound can stop without touching
        /// the others; Start* methods cancel and replace their source, and Stop* methods cancel,
        /// dispose and null it.
        /// </summary>
        private CancellationTokenSource? _introCts;
        private CancellationTokenSource? _answerCts;
        private CancellationTokenSource? _callCts;
        private CancellationTokenSource? _dialCts;
        private CancellationTokenSource? _timeCts;
        /// <summary>
        /// Token of the running poll loop; the trigger's own apply calls and the intro and answer
        /// playbacks also hang off it, so cancelling it stops all of them.
        /// </summary>
        private CancellationTokenSource? _flowPollCts;
        private Task? _flowPollTask;
        private Task? _answerPlaybackTask;

        /// <summary>
        /// True from a successful server start until the done phase or HardReset; it decides
        /// whether TriggerAsync starts a new flow or advances the current one.
        /// </summary>
        private bool _flowActive;
        private PhonePhase _phase = PhonePhase.Idle;
        /// <summary>
        /// Last non-null Result from the server; a state that carries no Result keeps the earlier
        /// one.
        /// </summary>
        private PhoneResult? _preparedResult;
        /// <summary>
        /// Last normalised server phase string; ApplyFlowStateAsync compares each new phase against
        /// it to detect a change.
        /// </summary>
        private string _flowPhase = string.Empty;
        /// <summary>
        /// Set only when _pauseMusic returned without throwing, so ResumeMusicIfPaused resumes only
        /// music that this flow paused.
        /// </summary>
        private bool _musicPausedForPhone;
        /// <summary>
        /// True while intro audio is playing; during that time TriggerAsync ignores advance
        /// requests.
        /// </summary>
        private bool _introPlaying;
        private readonly AudioUrlPlayer _callPlayer = new();
        private readonly AudioUrlPlayer _dialPlayer = new();
        private readonly AudioUrlPlayer _timePlayer = new();
        private readonly AudioUrlPlayer _introPlayer = new();
        private readonly AudioUrlPlayer _answerPlayer = new();
        /// <summary>
        /// Filled by ShowTranscriptFallback; the done phase reads it to find an answer letter when
        /// the server suggested none.
        /// </summary>
        private bool _textAnswerPending;
        private string _textAnswerText = string.Empty;
        /// <summary>
        /// Time of the last accepted trigger, used for the 160 ms debounce.
        /// </summary>
        private DateTime _lastTriggerUtc = DateTime.MinValue;
        /// <summary>
        /// Serialises ApplyFlowStateAsync between TriggerAsync and PollFlowAsync so that two states
        /// are never applied at the same time.
        /// </summary>
        private readonly SemaphoreSlim _applyGate = new(1, 1);

        public PhoneLifelineFlow(
            IGameView view,
            GameEngine engine,
            ILifelineApi lifelineApi,
            Func<string, string> buildAbsoluteUrl,
            Action<string> setPhoneModeratorHint,
            Func<int> getTotalLevelsForVariant,
            Action<bool> setInputsEnabled,
            Action pauseMusic,
            Action resumeMusic,
            Action markLifelineBusy,
            Action clearLifelineBusy,
            Func<bool> hasActiveVariant,
            Func<string, bool> hasLifeline,
            Func<bool> isOtherLifelineActive,
            Func<bool> inputsEnabled)
        {
            // Every dependency is required, so a null argument throws at construction rather than
            // later in the middle of a flow.
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _lifelineApi = lifelineApi ?? throw new ArgumentNullException(nameof(lifelineApi));
            _buildAbsoluteUrl = buildAbsoluteUrl ?? throw new ArgumentNullException(nameof(buildAbsoluteUrl));
            _setPhoneModeratorHint = setPhoneModeratorHint ?? throw new ArgumentNullException(nameof(setPhoneModeratorHint));
            _getTotalLevelsForVariant = getTotalLevelsForVariant ?? throw new ArgumentNullException(nameof(getTotalLevelsForVariant));
            _setInputsEnabled = setInputsEnabled ?? throw new ArgumentNullException(nameof(setInputsEnabled));
            _pauseMusic = pauseMusic ?? throw new ArgumentNullException(nameof(pauseMusic));
            _resumeMusic = resumeMusic ?? throw new ArgumentNullException(nameof(resumeMusic));
            _markLifelineBusy = markLifelineBusy ?? throw new ArgumentNullException(nameof(markLifelineBusy));
            _clearLifelineBusy = clearLifelineBusy ?? throw new ArgumentNullException(nameof(clearLifelineBusy));
            _hasActiveVariant = hasActiveVariant ?? throw new ArgumentNullException(nameof(hasActiveVariant));
            _hasLifeline = hasLifeline ?? throw new ArgumentNullException(nameof(hasLifeline));
            _isOtherLifelineActive = isOtherLifelineActive ?? throw new ArgumentNullException(nameof(isOtherLifelineActive));
            _inputsEnabled = inputsEnabled ?? throw new ArgumentNullException(nameof(inputsEnabled));
        }

        /// <summary>
        /// Also true when SoftReset(true) has left the phase at Used, even with no flow running.
        /// </summary>
        public bool IsActive => _flowActive || _phase != PhonePhase.Idle;

        public async Task TriggerAsync()
        {
            // The checks for another lifeline, disabled inputs and a used lifeline apply only
            // before a flow starts; once _flowActive is set, PHONE is already used and advancing
            // must still pass.
            if (!_flowActive && _isOtherLifelineActive())
                return;

            if (!_hasActiveVariant())
                return;

            if (!_hasLifeline("PHONE"))
                return;

            if (!_inputsEnabled() && !_flowActive)
                return;

            if (_engine.IsLifelineUsed("PHONE") && !_flowActive)
                return;

            // Marked before the try block so that the finally clears it on every path, including
            // the debounce and intro returns below.
            _markLifelineBusy();

            try
            {
                var now = DateTime.UtcNow;
                // Example: triggers at 0 ms and 100 ms, then 200 ms. The second is dropped because
                // 100 < 160, and the third is accepted because the time is still measured from 0,
                // and 200 ≥ 160.
                if ((now - _lastTriggerUtc).TotalMilliseconds < 160)
                    return;

                _lastTriggerUtc = now;

                var totalLevels = _getTotalLevelsForVariant();

                PhoneFlowState? flow;

                if (!_flowActive)
                {
                    _view.ShowLoading("Telefonjoker...");

                    // A missing current question is sent as question id 0.
                    flow = await _lifelineApi.PhoneFlowStartAsync(
                        _engine.CurrentSessionId,
                        _engine.CurrentQuestion?.Id ?? 0,
                        totalLevels).ConfigureAwait(false);

                    _view.HideLoading();

                    if (flow is null || !flow.Ok)
                    {
                        // The server's error text is shown when it is not blank; otherwise a fixed
                        // German message is shown. The lifeline is not marked used in this case.
                        _view.ShowError(string.IsNullOrWhiteSpace(flow?.Error)
                            ? "Telefonjoker fehlgeschlagen."
                            : flow.Error!);
                        return;
                    }

                    try
                    {
                        _view.HideLifelineOverlay();
                    }
                    catch
                    {
                    }

                    // Clears any leftover sound from an earlier flow before music is paused and
                    // new loops start.
                    StopAllPlayers();

                    try
                    {
                        _pauseMusic();
                        _musicPausedForPhone = true;
                    }
                    catch
                    {
                        // If pausing throws, the flag stays false so that the flow never later
                        // resumes music it did not stop.
                        _musicPausedForPhone = false;
                    }

                    try
                    {
                        // Marked used only after the server accepted the start, so a failed start
                        // leaves the lifeline available.
                        _engine.MarkLifelineUsed("PHONE");
                        _view.SetLifelineUsed("PHONE", true);
                    }
                    catch
                    {
                    }

                    _flowActive = true;
                    // Clearing the stored phase makes the first state with a non-empty phase count
                    // as a change.
                    _flowPhase = string.Empty;
                    _preparedResult = flow.Result;
                    _phase = PhonePhase.Idle;

                    // Stops any earlier poll loop before replacing its source, so only one loop
                    // polls the server.
                    _flowPollCts?.Cancel();
                    _flowPollCts?.Dispose();
                    _flowPollCts = new CancellationTokenSource();

                    // Not awaited; the loop runs alongside this method, while the start state
                    // returned here is applied right below.
                    _flowPollTask = PollFlowAsync(
                        _engine.CurrentSessionId,
                        _engine.CurrentQuestion?.Id ?? 0,
                        _flowPollCts.Token);
                }
                else
                {
                    // While intro audio is playing, an advance is dropped; the finally still
                    // clears the busy mark.
                    if (_introPlaying)
                        return;

                    flow = await _lifelineApi.PhoneFlowAdvanceAsync(
                        _engine.CurrentSessionId,
                        _engine.CurrentQuestion?.Id ?? 0,
                        totalLevels).ConfigureAwait(false);

                    if (flow is null || !flow.Ok)
                    {
                        _view.ShowError(string.IsNullOrWhiteSpace(flow?.Error)
                            ? "Telefonjoker konnte nicht weitergeschaltet werden."
                            : flow.Error!);
                        return;
                    }
                }

                await _applyGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // When no poll source exists, the state is applied with
                    // CancellationToken.None.
                    await ApplyFlowStateAsync(flow, _flowPollCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    _applyGate.Release();
                }
            }
            catch (Exception ex)
            {
                // Any failure hides the loading view and calls SoftReset(false), which stops
                // sound, resumes music and re-enables inputs but leaves _flowActive and the poll
                // loop untouched.
                try
                {
                    _view.HideLoading();
                }
                catch
                {
                }

                SoftReset(false);

                _view.ShowError("Telefonjoker fehlgeschlagen: " + ex.Message);
            }
            finally
            {
                _clearLifelineBusy();
            }
        }

        /// <summary>
        /// Stops every sound and clears the prepared result and text answer without cancelling
        /// polling or changing _flowActive. With markUsed true the phase becomes Used, which keeps
        /// IsActive true until the done phase or HardReset sets it back to Idle.
        /// </summary>
        public void SoftReset(bool markUsed)
        {
            try { StopAllPlayers(); } catch { }

            StopTimeLoop();
            StopDialLoop();
            StopCallLoop();

            _phase = markUsed ? PhonePhase.Used : PhonePhase.Idle;
            _preparedResult = null;
            _textAnswerPending = false;
            _textAnswerText = string.Empty;
            _introPlaying = false;
            _answerPlaybackTask = null;

            ResumeMusicIfPaused();

            _setInputsEnabled(true);

            try
            {
                _view.EnableAnswerInputs(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels every source including the poll loop, stops all players and returns all state to
        /// idle with _flowActive false, so the next accepted trigger starts a new flow.
        /// </summary>
        public void HardReset()
        {
            try { _flowPollCts?.Cancel(); } catch { }
            try { _introCts?.Cancel(); } catch { }
            try { _answerCts?.Cancel(); } catch { }
            try { _callCts?.Cancel(); } catch { }
            try { _dialCts?.Cancel(); } catch { }
            try { _timeCts?.Cancel(); } catch { }

            try { _introCts?.Dispose(); } catch { }
            try { _answerCts?.Dispose(); } catch { }
            try { _callCts?.Dispose(); } catch { }
            try { _dialCts?.Dispose(); } catch { }
            try { _timeCts?.Dispose(); } catch { }

            _introCts = null;
            _answerCts = null;
            _callCts = null;
            _dialCts = null;
            _timeCts = null;

            try { _introPlayer.Stop(); } catch { }
            try { _answerPlayer.Stop(); } catch { }
            try { _callPlayer.Stop(); } catch { }
            try { _dialPlayer.Stop(); } catch { }
            try { _timePlayer.Stop(); } catch { }
            _textAnswerPending = false;
            _textAnswerText = string.Empty;
            _introPlaying = false;
            _answerPlaybackTask = null;
            _preparedResult = null;
            _phase = PhonePhase.Idle;
            _flowActive = false;
            _flowPhase = string.Empty;

            ResumeMusicIfPaused();
        }

        /// <summary>
        /// Fetches the flow state every 100 ms and applies it under the gate. It stops after
        /// applying a null state, a state marked Done or a phase of "done". Cancellation during the
        /// delay or the gate wait ends the loop without raising an error.
        /// </summary>
        private async Task PollFlowAsync(int sessionId, int questionId, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(100, token).ConfigureAwait(false);

                    PhoneFlowState? flow;
                    try
                    {
                        flow = await _lifelineApi.PhoneFlowGetAsync(sessionId, questionId).ConfigureAwait(false);
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        continue;
                    }

                    await _applyGate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        await ApplyFlowStateAsync(flow, token).ConfigureAwait(false);
                    }
                    finally
                    {
                        _applyGate.Release();
                    }

                    if (flow is null || flow.Done || string.Equals(flow.Phase, "done", StringComparison.OrdinalIgnoreCase))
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

        private async Task ApplyFlowStateAsync(PhoneFlowState? flow, CancellationToken token)
        {
            // A state that arrives after cancellation is ignored, so a reset flow is not revived
            // by a late poll result.
            if (flow is null || token.IsCancellationRequested)
                return;

            // A null phase becomes an empty string; the phase is trimmed and lowercased so the
            // switch below matches case-insensitively.
            var phase = (flow.Phase ?? string.Empty).Trim().ToLowerInvariant();
            var oldPhase = _flowPhase;
            var phaseChanged = !string.Equals(phase, oldPhase, StringComparison.OrdinalIgnoreCase);

            _flowPhase = phase;
            _preparedResult = flow.Result ?? _preparedResult;

            // The countdown is refreshed on every state, even without a phase change; negative
            // seconds are shown as 0. Any phase except done hides it when no countdown is active.
            if (string.Equals(phase, "answer", StringComparison.OrdinalIgnoreCase) && flow.CountdownActive)
            {
                try { _view.ShowPhoneAnswerCountdown(Math.Max(0, flow.CountdownSecondsRemaining)); } catch { }
            }
            else if (!string.Equals(phase, "done", StringComparison.OrdinalIgnoreCase))
            {
                try { _view.HidePhoneAnswerCountdown(); } catch { }
            }

            // Repeated polls of the same phase stop here, so sounds and overlays below start only
            // once per phase.
            if (!phaseChanged)
                return;

            switch (phase)
            {
                case "dial":
                    _phase = PhonePhase.Dial;
                    try { _view.HidePhoneAnswerCountdown(); } catch { }
                    // The call sound starts at once, and the dial loop starts 550 ms later only if
                    // the flow is still active and still in dial; if intro arrives at 300 ms, the
                    // dial loop never starts.
                    StartCallLoop(0.95f);

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(550, token).ConfigureAwait(false);
                            if (!token.IsCancellationRequested && _flowActive &&
                                string.Equals(_flowPhase, "dial", StringComparison.OrdinalIgnoreCase))
                            {
                                StartDialLoop(0.95f);
                            }
                        }
                        catch
                        {
                        }
                    });
                    break;

                case "intro":
                    _phase = PhonePhase.Intro;
                    try { _view.HidePhoneAnswerCountdown(); } catch { }
                    StopDialLoop();

                    // In text mode the intro text goes to a persistent overlay, and advancing is
                    // not blocked; otherwise any intro URL is played.
                    if (ShouldUsePhoneIntroText(_preparedResult))
                    {
                        if (!string.IsNullOrWhiteSpace(_preparedResult?.IntroText))
                        {
                            try
                            {
                                ShowPhoneText(_preparedResult.IntroText);
                            }
                            catch
                            {
                            }
                        }

                        _introPlaying = false;
                    }
                    else if (!string.IsNullOrWhiteSpace(_preparedResult?.IntroAudioUrl))
                    {
                        try
                        {
                            _view.HideLifelineOverlay();
                        }
                        catch
                        {
                        }

                        _introCts?.Cancel();
                        _introCts?.Dispose();
                        // Linked to the poll token, so cancelling polling also cancels the intro
                        // playback.
                        _introCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                        try { _introPlayer.SetVolume(1f); } catch { }

                        _introPlaying = true;

                        // The continuation runs whether playback ends, is cancelled or fails, so
                        // _introPlaying never stays true after playback.
                        _ = TryPlayAudioAsync(_introPlayer, _preparedResult!.IntroAudioUrl, _introCts.Token)
                            .ContinueWith(_ => { _introPlaying = false; }, TaskScheduler.Default);
                    }
                    else
                    {
                        _introPlaying = false;
                    }
                    break;

                case "answer":
                    _phase = PhonePhase.Answer;
                    _introPlaying = false;
                    StopDialLoop();
                    StopCallLoop();

                    try { _introPlayer.Stop(); } catch { }

                    // The time loop starts with the answer. With audio, it stops when the answer
                    // playback task finishes; in text mode it runs until done or a reset.
                    StartTimeLoop(0.9f);

                    if (ShouldUsePhoneAnswerText(_preparedResult))
                    {
                        ShowTranscriptFallback(_preparedResult, false);
                    }
                    else if (!string.IsNullOrWhiteSpace(_preparedResult?.AudioUrl))
                    {
                        try
                        {
                            _view.HideLifelineOverlay();
                        }
                        catch
                        {
                        }

                        _answerCts?.Cancel();
                        _answerCts?.Dispose();
                        _answerCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                        try { _answerPlayer.SetVolume(1f); } catch { }

                        _answerPlaybackTask = TryPlayAudioAsync(_answerPlayer, _preparedResult!.AudioUrl, _answerCts.Token);
                        _ = _answerPlaybackTask.ContinueWith(_ =>
                        {
                            try
                            {
                                StopTimeLoop();
                            }
                            catch
                            {
                            }
                        }, TaskScheduler.Default);
                    }

                    break;

                case "done":
                    try { _view.HidePhoneAnswerCountdown(); } catch { }

                    _introPlaying = false;
                    StopTimeLoop();
                    StopDialLoop();
                    StopCallLoop();

                    try { _answerPlayer.Stop(); } catch { }
                    try { _introPlayer.Stop(); } catch { }

                    try { _view.HideLifelineOverlay(); } catch { }

                    // The moderator hint takes the letter from the server's SuggestedLetter first,
                    // and only then from the pending text answer.
                    if (_textAnswerPending && !string.IsNullOrWhiteSpace(_textAnswerText))
                    {
                        try { _setPhoneModeratorHint(BuildModeratorHint(_preparedResult, _textAnswerText)); } catch { }
                    }
                    else
                    {
                        try { _setPhoneModeratorHint(BuildModeratorHint(_preparedResult, null)); } catch { }
                    }

                    _textAnswerPending = false;

                    ResumeMusicIfPaused();
                    _setInputsEnabled(true);

                    try { _view.EnableAnswerInputs(true); } catch { }

                    // The flow ends here; because PHONE is already marked used, the used-lifeline
                    // guard in TriggerAsync blocks a new start.
                    _flowActive = false;
                    _phase = PhonePhase.Idle;
                    break;
            }
        }

        /// <summary>
        /// Cancels and stops without disposing or nulling the sources; a later Start* or Stop* call
        /// disposes them.
        /// </summary>
        private void StopAllPlayers()
        {
            try { _introCts?.Cancel(); } catch { }
            try { _answerCts?.Cancel(); } catch { }
            try { _callCts?.Cancel(); } catch { }
            try { _dialCts?.Cancel(); } catch { }
            try { _timeCts?.Cancel(); } catch { }

            try { _introPlayer.Stop(); } catch { }
            try { _answerPlayer.Stop(); } catch { }
            try { _callPlayer.Stop(); } catch { }
            try { _dialPlayer.Stop(); } catch { }
            try { _timePlayer.Stop(); } catch { }
        }

        /// <summary>
        /// Volume is clamped to 0–1; any loop already running is cancelled first, so a restart
        /// replaces it instead of adding a second one.
        /// </summary>
        private void StartCallLoop(float volume)
        {
            try
            {
                _callCts?.Cancel();
                _callCts?.Dispose();
                _callCts = new CancellationTokenSource();
                var url = _buildAbsoluteUrl(PhoneCallFile);
                _ = _callPlayer.PlayLoopAsync(url, _callCts.Token, Math.Clamp(volume, 0f, 1f));
            }
            catch
            {
            }
        }

        private void StartDialLoop(float volume)
        {
            try
            {
                _dialCts?.Cancel();
                _dialCts?.Dispose();
                _dialCts = new CancellationTokenSource();
                var url = _buildAbsoluteUrl(PhoneDialFile);
                _ = _dialPlayer.PlayLoopAsync(url, _dialCts.Token, Math.Clamp(volume, 0f, 1f));
            }
            catch
            {
            }
        }

        private void StopDialLoop()
        {
            try { _dialCts?.Cancel(); } catch { }
            try { _dialCts?.Dispose(); } catch { }
            _dialCts = null;
            try { _dialPlayer.Stop(); } catch { }
        }

        private void StartTimeLoop(float volume)
        {
            try
            {
                _timeCts?.Cancel();
                _timeCts?.Dispose();
                _timeCts = new CancellationTokenSource();
                var url = _buildAbsoluteUrl(PhoneTimeFile);
                _ = _timePlayer.PlayLoopAsync(url, _timeCts.Token, Math.Clamp(volume, 0f, 1f));
            }
            catch
            {
            }
        }

        private void StopTimeLoop()
        {
            try { _timeCts?.Cancel(); } catch { }
            try { _timeCts?.Dispose(); } catch { }
            _timeCts = null;
            try { _timePlayer.Stop(); } catch { }
        }

        private void StopCallLoop()
        {
            try { _callCts?.Cancel(); } catch { }
            try { _callCts?.Dispose(); } catch { }
            _callCts = null;
            try { _callPlayer.Stop(); } catch { }
        }

        private void ResumeMusicIfPaused()
        {
            // Resumes at most once per pause, because the flag is cleared afterwards even if
            // _resumeMusic throws.
            if (!_musicPausedForPhone)
                return;

            try { _resumeMusic(); } catch { }
            _musicPausedForPhone = false;
        }

        /// <summary>
        /// Returns false for a blank URL without playing, and false on an exception. It returns
        /// true only when PlayAsync completes and the token was not cancelled.
        /// </summary>
        private async Task<bool> TryPlayAudioAsync(AudioUrlPlayer player, string? audioUrl, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(audioUrl))
                return false;

            try
            {
                await player.PlayAsync(audioUrl, token).ConfigureAwait(false);
                return !token.IsCancellationRequested;
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeOutputMode(PhoneResult? res)
        {
            var mode = (res?.OutputMode ?? string.Empty).Trim().ToLowerInvariant();

            // Known values pass through unchanged. Any other value, including blank, becomes
            // "text" when both audio URLs are blank, or "mixed" when either one is present.
            return mode switch
            {
                "audio" => "audio",
                "human" => "human",
                "mixed" => "mixed",
                "text" => "text",
                _ => string.IsNullOrWhiteSpace(res?.IntroAudioUrl) && string.IsNullOrWhiteSpace(res?.AudioUrl)
                    ? "text"
                    : "mixed"
            };
        }

        private static string NormalizeStageMode(string? stageMode, string? audioUrl, PhoneResult? res)
        {
            var mode = (stageMode ?? string.Empty).Trim().ToLowerInvariant();

            // A requested "audio" without a URL drops to "text". An unknown or blank mode becomes
            // "audio" if a URL exists, otherwise "human" when the output mode is human, otherwise
            // "text". Example: blank stage mode, no URL and OutputMode "Human" give "human", so
            // this stage neither plays audio nor shows text.
            return mode switch
            {
                "audio" => string.IsNullOrWhiteSpace(audioUrl) ? "text" : "audio",
                "human" => "human",
                "text" => "text",
                _ => !string.IsNullOrWhiteSpace(audioUrl)
                    ? "audio"
                    : (IsHumanFlow(res) ? "human" : "text")
            };
        }

        private static string GetIntroStageMode(PhoneResult? res)
        {
            return NormalizeStageMode(res?.IntroStageMode, res?.IntroAudioUrl, res);
        }

        private static string GetAnswerStageMode(PhoneResult? res)
        {
            return NormalizeStageMode(res?.AnswerStageMode, res?.AudioUrl, res);
        }

        private static bool ShouldUsePhoneIntroText(PhoneResult? res)
        {
            return string.Equals(GetIntroStageMode(res), "text", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldUsePhoneAnswerText(PhoneResult? res)
        {
            return string.Equals(GetAnswerStageMode(res), "text", StringComparison.OrdinalIgnoreCase);
        }
        
        private static bool IsHumanFlow(PhoneResult? res)
        {
            return string.Equals(NormalizeOutputMode(res), "human", StringComparison.OrdinalIgnoreCase);
        }

        private void ShowTranscriptFallback(PhoneResult? res, bool preferIntroText)
        {
            // With preferIntroText false, Message is used first and IntroText only when Message is
            // blank; true reverses that order.
            var text = preferIntroText
                ? (string.IsNullOrWhiteSpace(res?.IntroText) ? res?.Message : res.IntroText)
                : (string.IsNullOrWhiteSpace(res?.Message) ? res?.IntroText : res.Message);

            text = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                // When both texts are blank, the server error is shown, or else a fixed German
                // notice.
                text = !string.IsNullOrWhiteSpace(res?.Error)
                    ? (res!.Error ?? string.Empty).Trim()
                    : "Telefonjoker: Kein serverseitiger Fallback verfügbar.";
            }

            // The text is kept so that the done phase can extract an answer letter from it for the
            // moderator hint.
            _textAnswerPending = true;
            _textAnswerText = text;

            try
            {
                _view.ShowError(text);
            }
            catch
            {
            }
        }
        private void ShowPhoneText(string? text)
        {
            // Blank text shows no overlay at all.
            if (string.IsNullOrWhiteSpace(text))
                return;

            try
            {
                _view.ShowPersistentOverlay("Telefonjoker", text);
            }
            catch
            {
            }
        }

        private static string BuildModeratorHint(PhoneResult? res, string? fallbackText)
        {
            var letter = NormalizeModeratorLetter(res?.SuggestedLetter);
            if (string.IsNullOrWhiteSpace(letter))
                letter = NormalizeModeratorLetter(fallbackText);

            // Without any letter the hint ends in "?", so the moderator always receives a hint
            // line.
            return string.IsNullOrWhiteSpace(letter)
                ? "Empfehlung Telefonjoker: ?"
                : "Empfehlung Telefonjoker: " + letter;
        }

        private static string? NormalizeModeratorLetter(string? source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;

            // Finds the first A–D standing alone as a word, in either case; "Ich denke b" yields
            // "B", while "ABC" has no match because there is no word boundary inside it.
            var match = System.Text.RegularExpressions.Regex.Match(
                source,
                @"\b([ABCD])\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
        }
    }
}
