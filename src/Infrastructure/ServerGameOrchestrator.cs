/*
 * Keeps a local game view, game engine, secondary windows and audio in step with a game state held
 * on a server. Intents are posted and snapshots are pulled through an HTTP client, and every
 * returned ServerGameState goes into ApplyStateAsync. That method resets per-session tracking when
 * the session id changes. It reduces snapshots whose sequence is not above the last applied one to
 * a gate-only merge, and otherwise pushes question, answer highlights, design, screen, payout,
 * lifelines, countdowns and audio commands outward. Private fields remember previous values so
 * most view calls fire only on transitions, and a 200 ms timer re-renders countdown seconds from
 * an absolute end time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Wraps one view and one engine. When a snapshot carries a new positive session id,
/// ApplyStateAsync clears most of the tracking fields below, so one instance can follow successive
/// sessions.
/// </summary>
public sealed class ServerGameOrchestrator
{
    private readonly IGameView _view;
    private readonly GameEngine _engine;
    private readonly HttpGameStateClient _client = new();
    private readonly ServerAudioCommandExecutor _audio = new();
    /// <summary>
    /// Starts at -1 so any positive sequence counts as new; snapshots with a sequence of 0 or less
    /// never move it.
    /// </summary>
    private long _lastSeq = -1;
    /// <summary>
    /// Answer indices from the previous full apply, with -1 meaning none.
    /// ApplyAnswerResolutionState compares against them to detect a lock, a reveal or a cleared
    /// round.
    /// </summary>
    private int _prevLockedAnswer = -1;
    private int _prevCorrectAnswer = -1;
    private int _prevWrongAnswer = -1;
    /// <summary>
    /// Lowercased, trimmed screen name seen by the previous ApplyPayoutUi call, used to notice
    /// leaving the payout screen.
    /// </summary>
    private string _prevScreen = string.Empty;
    /// <summary>
    /// Lets ApplyStopRevealUi detect the StopRevealMode flag going from true to false.
    /// </summary>
    private bool _prevStopRevealMode;
    /// <summary>
    /// Stays 0 until the first snapshot with a positive session id arrives.
    /// </summary>
    private int _appliedSessionId;
    /// <summary>
    /// Holds "CallId|Number" of the last dial command handed to PhonerLiteBridge, so a repeated
    /// payload does not dial twice; the session reset leaves it untouched.
    /// </summary>
    private string? _lastPhoneDialKey;
    /// <summary>
    /// Key of the running phoner audio relay; a different key makes SyncPhonerAudioCapture call
    /// Start again.
    /// </summary>
    private string? _lastPhonerCaptureKey;
    private readonly PhonerAudioForwarder _phonerAudioForwarder = new();
    private readonly PhoneShowAudioInjector _phoneShowAudioInjector = new();
    /// <summary>
    /// Guards against calling Start on the show audio injector more than once while a call stays in
    /// an active phase.
    /// </summary>
    private bool _phoneShowAudioActive;
    /// <summary>
    /// Copied from UiConfig.AnswerTimerPaused; while true, the timer tick skips rendering and the
    /// last seconds stay on screen.
    /// </summary>
    private bool _answerTimerPaused;
    /// <summary>
    /// Last seconds value passed to the view, with -1 meaning nothing shown, so the first render
    /// always goes through.
    /// </summary>
    private int _lastPhoneCountdownSeconds = -1;
    /// <summary>
    /// Absolute countdown end in Unix milliseconds read by the timer tick; 0 means no countdown is
    /// running.
    /// </summary>
    private long _phoneCountdownEndsAtUnixMs;
    /// <summary>
    /// End time last copied from a phone payload. Only a changed payload end time replaces
    /// _phoneCountdownEndsAtUnixMs, so resending the same payload does not reset the running value.
    /// </summary>
    private long _phoneCountdownSourceEndsAtUnixMs;
    private System.Threading.Timer? _phoneCountdownTimer;
    /// <summary>
    /// Payout amount of the last visible payout overlay, with -1 after leaving the payout screen.
    /// </summary>
    private int _lastShownPayoutAmount = -1;
    /// <summary>
    /// Amount last shown in the stop-reveal payout windows, so the same amount is not pushed again
    /// while the screen stays on payout.
    /// </summary>
    private int _lastStopRevealPayoutAmount = -1;
    /// <summary>
    /// Invoked at the end of every full apply and every gate merge.
    /// </summary>
    private Action<ServerGameState>? _adBreakUiHandler;

    /// <summary>
    /// Audience phase last acted on by the UI; combined with the server phase so the panel logic
    /// has the previous step to compare against.
    /// </summary>
    private string? _lastAudienceUiPhase;
    /// <summary>
    /// Key of the audience result last rendered, so an identical result is not finalized or
    /// animated twice.
    /// </summary>
    private string? _lastAudienceResultKey;
    /// <summary>
    /// While set, HideAudienceOverlay returns without hiding. It is only cleared by an advance
    /// phase in SyncAudienceOverlayVisibility or by the reset paths.
    /// </summary>
    private bool _audienceResultPinnedUntilResolved;
    /// <summary>
    /// Set on the first correct or wrong reveal of a round; while set, ApplyAudienceLifelineUi does
    /// nothing until the game advances.
    /// </summary>
    private bool _audienceFrozenUntilAdvance;
    /// <summary>
    /// Previous value of "LifelineActive is AUDIENCE", used to detect the lifeline starting.
    /// </summary>
    private bool _wasAudienceLifelineActive;
    private bool _audienceVoteAnimationStarted;
    /// <summary>
    /// Last real vote percents (non-zero sum, not the uniform placeholder), used to redraw results
    /// when a later payload no longer carries them.
    /// </summary>
    private int[]? _cachedAudienceVotePercents;

    public ServerGameOrchestrator(IGameView view, GameEngine engine)
    {
        _view = view;
        _engine = engine;
    }

    /// <summary>
    /// Sequence of the newest snapshot applied or merged, or -1.
    /// </summary>
    public long LastSeq => _lastSeq;
    /// <summary>
    /// Replaced on a full apply but mutated field by field on a gate merge, so its non-gate fields
    /// can lag behind the server.
    /// </summary>
    public ServerGameState? LastState { get; private set; }
    /// <summary>
    /// Error text of the last failed SendIntentAsync, or null after a success or when the server
    /// gave no text.
    /// </summary>
    public string? LastIntentError { get; private set; }

    /// <summary>
    /// The handler receives the state after all other UI updates of an apply or merge.
    /// </summary>
    public void SetAdBreakUiHandler(Action<ServerGameState>? handler)
        => _adBreakUiHandler = handler;

    /// <summary>
    /// Feuert nach jedem angewendeten Zustand, auch wenn bei seq &lt;= lastSeq nur die action-gates (Buzzer, Play/Answer) nachgezogen wurden.
    /// </summary>
    public Action<ServerGameState>? OnGateSensitiveStateMerged { get; set; }

    /// <summary>
    /// Posts an intent for the current session and, on success, applies the returned state before
    /// returning true. A missing session, a non-Ok reply or a reply without state returns false and
    /// fills LastIntentError.
    /// </summary>
    public async Task<bool> SendIntentAsync(
        string intent,
        IReadOnlyDictionary<string, object?>? payload = null,
        CancellationToken ct = default)
    {
        LastIntentError = null;
        // Session ids of 0 or less mean no server game; the view gets an error and no request is
        // sent.
        if (_engine.CurrentSessionId <= 0)
        {
            LastIntentError = "Keine Server-Session.";
            _view.ShowError("Keine Server-Session — Spiel nicht möglich.");
            return false;
        }

        var result = await _client.SendIntentAsync(_engine.CurrentSessionId, intent, payload, ct).ConfigureAwait(false);
        // A null result or an Ok value of null both count as failure, the same as an explicit
        // false.
        if (result?.Ok != true || result.State == null)
        {
            LastIntentError = result?.Error;
            if (!string.IsNullOrWhiteSpace(result?.Error))
                _view.ShowError(result.Error);
            return false;
        }

        // The returned state is applied before the caller sees true, so Allows and LastState
        // already reflect the intent.
        await ApplyStateAsync(result.State, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Incremental sync from the last applied sequence.
    /// </summary>
    public Task SyncAsync(CancellationToken ct = default) =>
        SyncAsync(false, ct);

    /// <summary>
    /// Fetches state since _lastSeq, or since 0 when forceFullState is set, and applies it. When
    /// the client returns null, an incremental sync stops there, while a forced sync waits 150 ms
    /// and asks once more for the full state.
    /// </summary>
    public async Task SyncAsync(bool forceFullState, CancellationToken ct = default)
    {
        if (_engine.CurrentSessionId <= 0)
            return;

        // Passing 0 requests everything; passing -1 on a fresh instance happens when nothing was
        // applied yet.
        long since = forceFullState ? 0 : _lastSeq;
        var state = await _client.GetStateAsync(_engine.CurrentSessionId, since, ct).ConfigureAwait(false);
        if (state != null)
        {
            await ApplyStateAsync(state, ct).ConfigureAwait(false);
            return;
        }

        // Race: Client hängt oft noch an sinceSeq; kurz warten, dann Vollstate.
        if (!forceFullState)
            return;

        // Cancelling during the pause ends the sync with OperationCanceledException instead of
        // making the second request.
        try
        {
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        state = await _client.GetStateAsync(_engine.CurrentSessionId, 0, ct).ConfigureAwait(false);
        if (state != null)
            await ApplyStateAsync(state, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-runs only the audience lifeline UI on the stored state, without any network call.
    /// </summary>
    public void RefreshAudienceLifelineUi()
    {
        if (LastState != null)
            ApplyAudienceLifelineUi(LastState);
    }

    /// <summary>
    /// Central apply path shared by intents, syncs and external callers. The order below matters:
    /// session reset, then the stale-sequence check, then answer highlights before the question is
    /// rebound, and finally audio, overlays, ad break and the gate callback.
    /// </summary>
    public async Task ApplyStateAsync(ServerGameState state, CancellationToken ct = default)
    {
        // A session id of 0 or less never triggers a reset, so such snapshots are applied against
        // the current session's tracking.
        if (state.SessionId > 0 && state.SessionId != _appliedSessionId)
        {
            _appliedSessionId = state.SessionId;
            // Resetting to -1 lets the first snapshot of the new session apply fully even if its
            // sequence is lower than the old session's last one.
            _lastSeq = -1;
            _prevLockedAnswer = -1;
            _prevCorrectAnswer = -1;
            _prevWrongAnswer = -1;
            _prevScreen = string.Empty;
            _prevStopRevealMode = false;
            _lastShownPayoutAmount = -1;
            _lastStopRevealPayoutAmount = -1;
            _lastAudienceUiPhase = null;
            _lastAudienceResultKey = null;
            _audienceResultPinnedUntilResolved = false;
            _audienceFrozenUntilAdvance = false;
            _wasAudienceLifelineActive = false;
            _audienceVoteAnimationStarted = false;
            _cachedAudienceVotePercents = null;
            _audio.Reset();
            PostWrongLeavingBlackoutSync.Reset();
            // Stopping the timer also zeroes both countdown end times, so no tick keeps rendering
            // an old session's countdown.
            StopPhoneCountdownTimer();
            ResetGameplayScreensForNewSession();
        }

        // Snapshot is a duplicate or older: with last 42, an incoming 42 or 41 is only merged for
        // gates. A sequence of 0 always takes the full path.
        if (state.Seq > 0 && state.Seq <= _lastSeq)
        {
            MergeGateSensitiveState(state);
            PostWrongLeavingBlackoutSync.ApplyFromServerFlag(state);
            return;
        }

        LastState = state;
        if (state.Seq > 0)
            _lastSeq = state.Seq;
        // The blackout flag is applied before anything visual, because many appliers below check
        // IsBlackoutActive.
        PostWrongLeavingBlackoutSync.ApplyFromServerFlag(state);
        if (PostWrongLeavingBlackoutSync.IsWrongLeavingAwaitReset(state))
            PostWrongLeavingBlackoutSync.TryScheduleFallback(state);

        // Runs before BindQuestion so a cleared round resets the old green and red highlights
        // first.
        ApplyAnswerResolutionState(state);
        ApplyDesign(state);
        ApplyScreen(state);
        ApplyPregameAudienceState(state);

        // During the blackout the engine gets a null question but still receives level and reveal
        // step, and the view is not rebound.
        if (state.Question != null && !PostWrongLeavingBlackoutSync.IsBlackoutActive)
        {
            // Prefers the server's letter, then the engine's current one, and falls back to "A".
            var correctLetter = ResolveCorrectLetter(state.Question);
            var question = new Question(
                state.Question.Id,
                state.Question.Text,
                state.Question.A,
                state.Question.B,
                state.Question.C,
                state.Question.D,
                correctLetter,
                state.Question.Level)
            {
                Explanation = state.Question.Erklaerung
            };
            _engine.ApplyServerSnapshot(question, state.LevelIndex, state.RevealStep);
            _view.BindQuestion(question, state.LevelIndex);
            _view.UpdateRevealState(state.RevealStep);
        }
        else
        {
            _engine.ApplyServerSnapshot(null, state.LevelIndex, state.RevealStep);
        }

        RefreshMoneyLadderHighlight(state);
        // A null list clears eliminations by passing an empty array.
        _view.ApplyEliminatedAnswers(state.EliminatedAnswers ?? Array.Empty<int>());
        // Lifelines are only ever marked used here; a lifeline missing from the list is not
        // unmarked.
        foreach (var life in state.LifelinesUsed ?? Array.Empty<string>())
            _view.SetLifelineUsed(life, true);

        ApplyPayoutUi(state);
        ApplyStopRevealUi(state);
        _view.EnableAnswerInputs(state.InputsEnabled);
        ApplyLifelineUi(state);
        ApplyGameplayCountdownUi(state);
        ArmAudienceResultHintIfNeeded(state);
        // Menu music is closed and stopped in gameplay phases, except while a PHONE, AUDIENCE or
        // LIVE_AUDIENCE lifeline is active.
        if (IsGameplayPhase(state.Phase) && !IsActiveLifelineBedPhase(state))
        {
            GameMenuMusicGate.Close();
            GameMenuMusicController.StopImmediate();
        }

        var audioCommands = state.AudioCommands;
        // Playback is started without awaiting, so ApplyStateAsync does not wait for audio; the
        // sequence is handed along with the commands.
        if (audioCommands is { Length: > 0 })
            _ = _audio.ExecuteAsync(audioCommands, state.Seq, ct);

        SyncAudienceOverlayVisibility(state);
        ApplyAdBreakUi(state);
        // Exceptions thrown by the subscriber are swallowed so they cannot break the apply.
        try
        {
            OnGateSensitiveStateMerged?.Invoke(state);
        }
        catch { }
    }

    private void ApplyAdBreakUi(ServerGameState state)
    {
        _adBreakUiHandler?.Invoke(state);
    }

    /// <summary>
    /// Copies only gate-relevant fields into LastState; question, design, payout level and amount,
    /// audio state and other fields keep their older values. UiConfig and LifelinesUsed are kept
    /// when the incoming value is null.
    /// </summary>
    private void MergeGateSensitiveState(ServerGameState incoming)
    {
        // With nothing stored yet, the incoming snapshot becomes LastState as a whole and no UI is
        // updated.
        if (LastState == null)
        {
            LastState = incoming;
            if (incoming.Seq > 0)
                _lastSeq = incoming.Seq;
            return;
        }

        // Strictly older snapshots are dropped, but an equal sequence is merged. With last 42, an
        // incoming 41 returns here while 42 continues.
        if (incoming.Seq > 0 && incoming.Seq < _lastSeq)
            return;

        LastState.AllowedActions = incoming.AllowedActions ?? Array.Empty<string>();
        LastState.Phase = incoming.Phase;
        LastState.PregameStage = incoming.PregameStage;
        LastState.HostIntroCompleted = incoming.HostIntroCompleted;
        LastState.InputsEnabled = incoming.InputsEnabled;
        LastState.Screen = incoming.Screen;
        LastState.RevealStep = incoming.RevealStep;
        LastState.LifelineActive = incoming.LifelineActive;
        LastState.LifelineSubphase = incoming.LifelineSubphase;
        LastState.LifelinePayload = incoming.LifelinePayload;
        LastState.UiConfig = incoming.UiConfig ?? LastState.UiConfig;
        LastState.LifelinesUsed = incoming.LifelinesUsed ?? LastState.LifelinesUsed;
        LastState.BoardClearPending = incoming.BoardClearPending;
        LastState.LockedAnswer = incoming.LockedAnswer;
        LastState.CorrectAnswer = incoming.CorrectAnswer;
        LastState.WrongAnswer = incoming.WrongAnswer;
        LastState.EarnedPayoutVisible = incoming.EarnedPayoutVisible;
        LastState.EarnedPayoutLevel = incoming.EarnedPayoutLevel;
        LastState.EarnedPayoutAmount = incoming.EarnedPayoutAmount;
        LastState.PostFlowKind = incoming.PostFlowKind;
        LastState.PostFlowStage = incoming.PostFlowStage;

        // Only raises the sequence, which matters for positive values above _lastSeq reaching this
        // path.
        if (incoming.Seq > _lastSeq)
            _lastSeq = incoming.Seq;
        PostWrongLeavingBlackoutSync.ApplyFromServerFlag(LastState);

        var audioCommands = incoming.AudioCommands;
        if (audioCommands is { Length: > 0 })
        {
            // Snapshots without a positive sequence play their commands under the current
            // _lastSeq.
            var execSeq = incoming.Seq > 0 ? incoming.Seq : _lastSeq;
            _ = _audio.ExecuteAsync(audioCommands, execSeq, CancellationToken.None);
        }

        // A reduced set of appliers runs here. There is no answer resolution, screen, design or
        // question binding, so the HS time block is refreshed directly instead of through
        // ApplyDesign.
        _view.EnableAnswerInputs(LastState.InputsEnabled);
        ApplyLifelineUi(LastState);
        ApplyGameplayCountdownUi(LastState);
        ApplyHighSpeedTimeBlock(LastState);
        ApplyPayoutUi(LastState);
        ArmAudienceResultHintIfNeeded(LastState);
        SyncAudienceOverlayVisibility(LastState);
        ApplyAdBreakUi(LastState);
        try
        {
            OnGateSensitiveStateMerged?.Invoke(LastState);
        }
        catch { }
    }

    /// <summary>
    /// Only acts for the AUDIENCE lifeline in subphase "result". It sets the result play duration
    /// from the payload (2900 ms when absent) and, if a non-blank "audience" moderator hint exists,
    /// arms the result sound hint on the shared coordinator.
    /// </summary>
    private static void ArmAudienceResultHintIfNeeded(ServerGameState state)
    {
        if (!string.Equals(state.LifelineActive, "AUDIENCE", StringComparison.OrdinalIgnoreCase))
            return;

        var sub = (state.LifelineSubphase ?? string.Empty).Trim().ToLowerInvariant();
        if (sub != "result")
            return;

        var uiCoordinator = AudienceLifelineUiCoordinator.Instance;
        uiCoordinator.ResultPlayDurationMs =
            AudienceLifelineUiParser.TryReadResultPlayMs(state.LifelinePayload, 2900);

        if (state.GameplayModeratorHints is null
            || !state.GameplayModeratorHints.TryGetValue("audience", out var hint)
            || string.IsNullOrWhiteSpace(hint))
            return;

        // The coordinator decides whether arming is allowed; the hint is not stored when it
        // refuses.
        if (!uiCoordinator.CanArmResultSoundHint)
            return;

        uiCoordinator.PendingVoterHint = hint.Trim();
        uiCoordinator.ArmResultSoundHint();
    }

    /// <summary>
    /// Resolution-Highlights (grün/rot) nicht von LifelinePayload-Polls stören lassen.
    /// </summary>
    private void ApplyAnswerResolutionState(ServerGameState state)
    {
        // A round counts as cleared when locked, correct and wrong are all below 0; for example
        // -1, -1, -1 after a board clear.
        var roundCleared = state.LockedAnswer < 0
            && state.CorrectAnswer < 0
            && state.WrongAnswer < 0;
        var hadRevealState = _prevLockedAnswer >= 0
            || _prevCorrectAnswer >= 0
            || _prevWrongAnswer >= 0;
        // The visual reset fires only on the transition from some reveal to none, not on every
        // snapshot without answers.
        if (roundCleared && hadRevealState)
        {
            _view.ResetQuestionAndAnswersVisual();
        }

        // Previous values are captured before being overwritten so the checks below can detect
        // changes in this snapshot.
        var prevLocked = _prevLockedAnswer;
        var prevCorrect = _prevCorrectAnswer;
        var prevWrong = _prevWrongAnswer;
        _prevLockedAnswer = state.LockedAnswer;
        _prevCorrectAnswer = state.CorrectAnswer;
        _prevWrongAnswer = state.WrongAnswer;

        var terminalResolve = state.CorrectAnswer >= 0 || state.WrongAnswer >= 0;
        // Fires once per round, when correct or wrong first becomes set. It freezes the audience
        // UI and pins the result, then redraws the cached percents so the resolution cannot be
        // hidden by a stale payload.
        if (terminalResolve && prevCorrect < 0 && prevWrong < 0)
        {
            _audienceFrozenUntilAdvance = true;
            PinAudienceResultUntilResolved();
            var frozenPercents = _cachedAudienceVotePercents;
            // Requires exactly four values with a positive sum that are not the uniform
            // placeholder.
            if (frozenPercents is { Length: 4 }
                && frozenPercents.Sum() > 0
                && !AudienceLifelineUiParser.IsUniformPlaceholderPercents(frozenPercents))
            {
                try { _view.FinalizeAudienceResult(new AudienceResult { Percents = frozenPercents }); }
                catch { }
            }
        }

        // Unfreezes after a cleared round; HideAudienceOverlay still returns early while the pin
        // set above is active.
        if (roundCleared && hadRevealState)
        {
            _audienceFrozenUntilAdvance = false;
            HideAudienceOverlay();
        }

        // The lock mark is drawn only for a new index and only while the answer is not yet
        // resolved.
        if (state.LockedAnswer >= 0 && !terminalResolve && state.LockedAnswer != prevLocked)
        {
            _view.MarkAnswerLocked(state.LockedAnswer);
        }

        // During the blackout neither highlight is drawn. Otherwise the wrong answer is revealed
        // before the correct one, each only when its index changed.
        if (state.WrongAnswer >= 0 && !PostWrongLeavingBlackoutSync.IsBlackoutActive)
        {
            if (state.WrongAnswer != prevWrong)
                _view.RevealWrongAnswer(state.WrongAnswer);
            if (state.CorrectAnswer >= 0 && state.CorrectAnswer != prevCorrect)
                _view.RevealCorrectAnswer(state.CorrectAnswer);
        }
        else if (state.CorrectAnswer >= 0 && state.CorrectAnswer != prevCorrect
                 && !PostWrongLeavingBlackoutSync.IsBlackoutActive)
        {
            _view.RevealCorrectAnswer(state.CorrectAnswer);
        }
    }

    /// <summary>
    /// Returns null when the payload is missing, is not a JSON object, or fails to deserialize.
    /// </summary>
    private static PhoneLifelinePayload? ParsePhoneLifelinePayload(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object })
            return null;

        try
        {
            return element.Value.Deserialize<PhoneLifelinePayload>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// <c>GET /state</c> darf nach einem Result einen kurzen Stale-Stand haben; Ergebnis-Badges nie mit
    /// Platzhalter <c>25/25/25/25</c> überschreiben.
    /// </summary>
    private AudienceResult? ResolveAudienceResultForDisplay(ServerGameState state, string phase)
    {
        // Picks display percents in order: a parsed server result with percents, then cached
        // percents in the payload (four values with a positive sum), then, in "result" or "done",
        // the frozen local cache. If none fits, the parsed result is returned even without
        // percents.
        var parsed = AudienceLifelineUiParser.ParseServerAudienceResult(state.LifelinePayload);
        if (AudienceLifelineUiParser.HasAudiencePercents(parsed))
            return parsed;

        var cached = AudienceLifelineUiParser.TryReadCachedPercents(state.LifelinePayload);
        if (cached is { Length: 4 } && cached.Sum() > 0)
            return new AudienceResult { Percents = cached };

        if (phase is "result" or "done")
        {
            var frozen = _cachedAudienceVotePercents;
            if (frozen is { Length: > 0 }
                && frozen.Sum() > 0
                && !AudienceLifelineUiParser.IsUniformPlaceholderPercents(frozen))
            {
                return new AudienceResult { Percents = frozen };
            }
        }

        return parsed;
    }

    /// <summary>
    /// Hides the audience panel unless the audience lifeline is active outside blocking game
    /// phases. Advance phases clear the pin and freeze first so the hide really runs.
    /// </summary>
    private void SyncAudienceOverlayVisibility(ServerGameState state)
    {
        if (ShouldDismissAudienceOverlayForAdvance(state))
        {
            _audienceFrozenUntilAdvance = false;
            _audienceResultPinnedUntilResolved = false;
            HideAudienceOverlay();
            return;
        }

        // A pinned or frozen result stays as it is.
        if (ShouldKeepAudienceResultVisible() || _audienceFrozenUntilAdvance)
            return;

        var coarsePhase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        var resolvedPhase = AudienceLifelineUiParser.ResolveAudiencePhase(state);
        // While the audience phase is read, vote, result or done, the panel is left alone here;
        // ApplyAudienceLifelineUi manages it.
        if (resolvedPhase is "read" or "vote" or "result" or "done")
            return;

        var isAudienceLifeline = string.Equals(state.LifelineActive, "AUDIENCE", StringComparison.OrdinalIgnoreCase);

        // Gate mit roher Spielphase, nicht mit der Joker-Phase.
        bool blockOverlay = coarsePhase is "resolving"
            or "post_stop"
            or "board_clear"
            or "loading_question"
            or "post_wrong"
            or "post_win"
            or "segment_transition";
        // The panel is held back until reveal step 5 of the question reveal.
        bool inQuestionReveal = string.Equals(coarsePhase, "question_reveal", StringComparison.OrdinalIgnoreCase)
                                && state.RevealStep < 5;

        // The panel stays only when the lifeline is active and neither the game phase nor the
        // reveal step blocks it.
        if (isAudienceLifeline && !blockOverlay && !inQuestionReveal)
            return;

        HideAudienceOverlay();
    }

    private static bool IsQuestionResolved(ServerGameState state) =>
        state.CorrectAnswer >= 0 || state.WrongAnswer >= 0;

    /// <summary>
    /// Phases that move to the next question; these end any pinned or frozen audience result.
    /// </summary>
    private static bool ShouldDismissAudienceOverlayForAdvance(ServerGameState state)
    {
        var p = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        return p is "board_clear" or "loading_question" or "segment_transition";
    }

    private bool ShouldKeepAudienceResultVisible()
    {
        return _audienceResultPinnedUntilResolved;
    }

    private void PinAudienceResultUntilResolved()
    {
        _audienceResultPinnedUntilResolved = true;
    }

    /// <summary>
    /// No-op while the result is pinned. Otherwise it clears all audience tracking, including the
    /// cached percents, and hides the panel, ignoring view exceptions.
    /// </summary>
    private void HideAudienceOverlay()
    {
        if (ShouldKeepAudienceResultVisible())
            return;
        _lastAudienceUiPhase = null;
        _lastAudienceResultKey = null;
        _audienceResultPinnedUntilResolved = false;
        _audienceFrozenUntilAdvance = false;
        _wasAudienceLifelineActive = false;
        _audienceVoteAnimationStarted = false;
        _cachedAudienceVotePercents = null;
        try { _view.HideAudiencePanel(); } catch { }
    }

    /// <summary>
    /// Applies phone lifeline pieces (contact picker, countdown, text overlay, audio relay and
    /// injection, dialing) and the audience lifeline UI from one parsed payload.
    /// </summary>
    private void ApplyLifelineUi(ServerGameState state)
    {
        var phonePayload = ParsePhoneLifelinePayload(state.LifelinePayload);
        // The picker needs both the flag and at least one contact; otherwise it is hidden.
        if (phonePayload?.ShowContactPicker == true && phonePayload.Contacts is { Count: > 0 })
            _view.ShowPhoneContactPicker(phonePayload.Contacts);
        else
            _view.HidePhoneContactPicker();

        // Without a phone countdown the timer is stopped only when no high-speed answer timer is
        // running, so the two timers do not stop each other. Countdown visuals are hidden only
        // when the phone lifeline is not active.
        if (phonePayload?.CountdownActive == true)
            SyncPhoneCountdownFromPayload(phonePayload);
        else if (!IsHighSpeedAnswerTimerActive(state))
        {
            StopPhoneCountdownTimer();
            _lastPhoneCountdownSeconds = -1;
            if (!string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase))
            {
                _view.HidePhoneAnswerCountdown();
                GameplayCountdownScreenSync.Hide();
            }
        }

        // The TV countdown context gets the payload only during the PHONE lifeline, and null
        // otherwise.
        _view.SyncPhoneTvCountdownContext(
            string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase)
                ? phonePayload
                : null);

        ApplyPhoneTextOverlay(state, phonePayload);
        ApplyAudienceLifelineUi(state);
        SyncPhonerAudioCapture(state, phonePayload);
        SyncPhoneShowAudioInject(state, phonePayload);

        var dial = phonePayload?.DialCommand;
        if (dial == null)
            return;

        // A dial command with CallId "7" and no number gives key "7|"; an identical key returns
        // without dialing again.
        var dialKey = (dial.CallId ?? string.Empty) + "|" + (dial.Number ?? string.Empty);
        if (string.Equals(dialKey, _lastPhoneDialKey, StringComparison.Ordinal))
            return;

        _lastPhoneDialKey = dialKey;
        // Dialing is started without awaiting its result.
        _ = PhonerLiteBridge.TryDialAsync(dial);
    }

    /// <summary>
    /// Runs the phoner audio relay only for the PHONE lifeline in "real_call" mode, in a phase
    /// other than done, pick or empty, and once a dial command exists or the phase is dial, intro
    /// or answer. Every failing check except the session check stops the relay.
    /// </summary>
    private void SyncPhonerAudioCapture(ServerGameState state, PhoneLifelinePayload? payload)
    {
        var lifelineActive = string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase);
        if (!lifelineActive)
        {
            _lastPhonerCaptureKey = null;
            _phonerAudioForwarder.Stop();
            return;
        }

        var phoneMode = (payload?.PhoneMode ?? string.Empty).Trim().ToLowerInvariant();
        if (phoneMode != "real_call")
        {
            _lastPhonerCaptureKey = null;
            _phonerAudioForwarder.Stop();
            return;
        }

        // The payload's phase wins; the lifeline subphase is used only when the payload has none.
        var phase = (payload?.Phase ?? state.LifelineSubphase ?? string.Empty).Trim().ToLowerInvariant();
        if (phase is "done" or "pick" or "")
        {
            _lastPhonerCaptureKey = null;
            _phonerAudioForwarder.Stop();
            return;
        }

        // A snapshot without a positive session leaves the relay as it is.
        if (state.SessionId <= 0)
            return;

        // Relay erst mit Wählbefehl oder ab Wahl/Intro/Antwort starten.
        if (payload?.DialCommand == null
            && phase is not ("dial" or "intro" or "answer"))
        {
            return;
        }

        // For session 12 without a dial command in phase "intro", the key is "12|intro"; moving to
        // "answer" changes the key and calls Start again.
        var captureKey = state.SessionId + "|" + (payload?.DialCommand?.CallId ?? payload?.DialCommand?.Number ?? phase);
        // Start is skipped only when the key is unchanged and the relay still reports running, so
        // a stopped relay is restarted.
        if (string.Equals(captureKey, _lastPhonerCaptureKey, StringComparison.Ordinal)
            && _phonerAudioForwarder.IsRunning)
        {
            return;
        }

        _lastPhonerCaptureKey = captureKey;
        _phonerAudioForwarder.Start(state.SessionId);
    }

    /// <summary>
    /// Injects show audio only during a "real_call" PHONE lifeline in phase dial, intro or answer;
    /// every other state stops it. Unlike the relay, it does not depend on a dial command.
    /// </summary>
    private void SyncPhoneShowAudioInject(ServerGameState state, PhoneLifelinePayload? payload)
    {
        var lifelineActive = string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase);
        if (!lifelineActive)
        {
            StopPhoneShowAudioInject();
            return;
        }

        if ((payload?.PhoneMode ?? string.Empty).Trim().ToLowerInvariant() != "real_call")
        {
            StopPhoneShowAudioInject();
            return;
        }

        var phase = (payload?.Phase ?? state.LifelineSubphase ?? string.Empty).Trim().ToLowerInvariant();
        if (phase is not ("dial" or "intro" or "answer"))
        {
            StopPhoneShowAudioInject();
            return;
        }

        if (_phoneShowAudioActive)
            return;

        _phoneShowAudioActive = true;
        _phoneShowAudioInjector.Start();
    }

    /// <summary>
    /// Stop is called only when the flag or the injector says it is running.
    /// </summary>
    private void StopPhoneShowAudioInject()
    {
        if (!_phoneShowAudioActive && !_phoneShowAudioInjector.IsRunning)
            return;

        _phoneShowAudioActive = false;
        _phoneShowAudioInjector.Stop();
    }

    /// <summary>
    /// Only the intro and answer phases of the PHONE lifeline get a text overlay. Each stage's mode
    /// is resolved from its stage mode field together with its audio URL.
    /// </summary>
    private void ApplyPhoneTextOverlay(ServerGameState state, PhoneLifelinePayload? payload)
    {
        if (!string.Equals(state.LifelineActive, "PHONE", StringComparison.OrdinalIgnoreCase)
            || payload == null)
        {
            return;
        }

        var phase = (payload.Phase ?? string.Empty).Trim().ToLowerInvariant();
        if (phase is not ("intro" or "answer"))
            return;

        var introMode = PhoneLifelineUiHelper.ResolveStageMode(payload.IntroStageMode, payload.IntroAudioUrl);
        var answerMode = PhoneLifelineUiHelper.ResolveStageMode(payload.AnswerStageMode, payload.AudioUrl);
        PhoneLifelineUiHelper.ApplyTextOverlay(_view, payload, phase, introMode, answerMode);
    }

    /// <summary>
    /// Drives the audience panel through read, vote and result. It returns early on advance, freeze
    /// or a resolved question, detects a new lifeline run, caches real percents, and then either
    /// finalizes a result, holds a pinned one, or shows the skeleton and the vote animation. Each
    /// branch that goes on past the early checks records the phase in _lastAudienceUiPhase.
    /// </summary>
    private void ApplyAudienceLifelineUi(ServerGameState state)
    {
        if (ShouldDismissAudienceOverlayForAdvance(state))
        {
            _audienceFrozenUntilAdvance = false;
            HideAudienceOverlay();
            return;
        }

        // Once the question has a correct or wrong answer, no audience update is made, so the
        // pinned result survives.
        if (_audienceFrozenUntilAdvance || IsQuestionResolved(state))
            return;

        var isAudienceLifeline = string.Equals(state.LifelineActive, "AUDIENCE", StringComparison.OrdinalIgnoreCase);
        // The lifeline turning on in phase read or earlier starts a new run and resets local and
        // coordinator tracking. Turning on in a later phase keeps existing tracking.
        if (isAudienceLifeline && !_wasAudienceLifelineActive)
        {
            var serverPhaseCheck = AudienceLifelineUiParser.ResolveAudiencePhase(state);
            if (AudienceLifelineUiParser.GetPhaseRank(serverPhaseCheck)
                <= AudienceLifelineUiParser.GetPhaseRank("read"))
            {
                _lastAudienceUiPhase = null;
                _lastAudienceResultKey = null;
                _audienceResultPinnedUntilResolved = false;
                _audienceVoteAnimationStarted = false;
                _cachedAudienceVotePercents = null;
                AudienceLifelineUiCoordinator.Instance.Reset();
                AudienceLifelineTrace.Step("new audience session — UI tracking reset");
            }
        }

        _wasAudienceLifelineActive = isAudienceLifeline;

        var serverPhase = AudienceLifelineUiParser.ResolveAudiencePhase(state);
        // The phase used below is derived from the previous UI phase together with the server
        // phase.
        var phase = AudienceLifelineUiParser.ResolveMonotonicAudiencePhase(_lastAudienceUiPhase, serverPhase);
        var result = ResolveAudienceResultForDisplay(state, phase);
        var resultKey = AudienceLifelineUiParser.BuildAudienceResultKey(result);

        // Prozent-Targets sobald bekannt einfrieren: vote-active Pakete ohne percents
        // und `result` *nach* `done` (leerer Payload) löschen Cache sonst → uniform 25×4 im UI.
        var uiCaptured = AudienceLifelineUiParser.TryReadCachedPercents(state.LifelinePayload);
        if (uiCaptured is { Length: > 0 } && uiCaptured.Sum() > 0
            && !AudienceLifelineUiParser.IsUniformPlaceholderPercents(uiCaptured))
        {
            // ToArray stores a separate copy of the percents.
            _cachedAudienceVotePercents = uiCaptured.ToArray();
        }
        else if (phase == "vote")
        {
            var votePercents = result?.Percents;
            if (votePercents is { Length: > 0 } && votePercents.Sum() > 0
                && !AudienceLifelineUiParser.IsUniformPlaceholderPercents(votePercents))
            {
                _cachedAudienceVotePercents = votePercents.ToArray();
            }
        }

        // Result handling tries, in order: a finalize result; the vote animation with server
        // percents; the placeholder animation if the animation was already running; a finalize
        // from cached percents; and otherwise only a trace.
        if (AudienceLifelineUiParser.ShouldForceAudienceFinalize(phase, state.LifelinePayload))
        {
            var finalize = AudienceLifelineUiParser.ResolveAudienceFinalizeResult(result, _cachedAudienceVotePercents);
            if (finalize != null)
            {
                var finalizeKey = AudienceLifelineUiParser.BuildAudienceResultKey(finalize);
                // Finalizing repeats only if nothing is pinned or the result key changed.
                var shouldFinalize = !ShouldKeepAudienceResultVisible()
                    || !string.Equals(finalizeKey, _lastAudienceResultKey ?? string.Empty, StringComparison.Ordinal);
                if (shouldFinalize)
                {
                    AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, finalize, "FinalizeAudienceResult");
                    try { _view.FinalizeAudienceResult(finalize); }
                    catch (Exception ex) { AudienceLifelineTrace.Fail("FinalizeAudienceResult", ex); }
                    // The pin is set even if the view threw, so later snapshots will not hide the
                    // panel.
                    PinAudienceResultUntilResolved();
                    _lastAudienceResultKey = finalizeKey;
                }
                else
                {
                    AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, finalize, "FinalizeSkippedAlreadyVisible");
                }
            }
            else if (AudienceLifelineUiParser.HasAudiencePercents(result))
            {
                AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "ResultFallbackStartVotingAnimation");
                try { _view.StartAudienceVotingAnimation(result!); }
                catch (Exception ex) { AudienceLifelineTrace.Fail("ResultFallbackStartVotingAnimation", ex); }
                _lastAudienceResultKey = resultKey;
            }
            else if (_audienceVoteAnimationStarted)
            {
                AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "ResultWaitingKeepVoteAnimation");
                // The 25/25/25/25 placeholder keeps the running animation going until real
                // percents arrive.
                try { _view.StartAudienceVotingAnimation(new AudienceResult { Percents = new[] { 25, 25, 25, 25 } }); }
                catch (Exception ex) { AudienceLifelineTrace.Fail("ResultWaitingKeepVoteAnimation", ex); }
            }
            else
            {
                var cachedPercents = _cachedAudienceVotePercents;
                if (cachedPercents is { Length: 4 } && cachedPercents.Sum() > 0
                    && !AudienceLifelineUiParser.IsUniformPlaceholderPercents(cachedPercents))
                {
                    var fromCache = new AudienceResult { Percents = cachedPercents };
                    AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, fromCache, "ResultCachedPercentsFinalize");
                    try { _view.FinalizeAudienceResult(fromCache); }
                    catch (Exception ex) { AudienceLifelineTrace.Fail("ResultCachedPercentsFinalize", ex); }
                    PinAudienceResultUntilResolved();
                    _lastAudienceResultKey = AudienceLifelineUiParser.BuildAudienceResultKey(fromCache);
                }
                else
                    AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "ResultMissingPercents");
            }

            _lastAudienceUiPhase = phase;
            return;
        }

        // A pinned result blocks the skeleton and vote logic below.
        if (ShouldKeepAudienceResultVisible())
        {
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "PinnedResultHold");
            _lastAudienceUiPhase = phase;
            return;
        }

        var gamePhase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        bool showSkeleton = phase is "read" or "vote";
        bool blockOverlay = gamePhase is "resolving" or "post_stop" or "board_clear" or "loading_question"
                            or "post_wrong" or "post_win" or "segment_transition";
        bool inQuestionReveal = string.Equals(gamePhase, "question_reveal", StringComparison.Ordinal)
                                && state.RevealStep < 5;

        // Outside the lifeline, a panel in read, vote, result or done is left as it is; any other
        // phase hides it unless pinned.
        if (!isAudienceLifeline)
        {
            if (showSkeleton || phase is "result" or "done")
                return;
            if (!ShouldKeepAudienceResultVisible())
                HideAudienceOverlay();
            return;
        }

        if (blockOverlay)
        {
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "BlockedByGamePhase:" + gamePhase);
            return;
        }

        if (inQuestionReveal)
        {
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, $"BlockedByRevealStep:{state.RevealStep}");
            return;
        }

        // The skeleton is shown once, on entering read.
        if (phase == "read" && _lastAudienceUiPhase != "read")
        {
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "ShowAudiencePanelSkeleton");
            try { _view.ShowAudiencePanel(); }
            catch (Exception ex) { AudienceLifelineTrace.Fail("ShowAudiencePanel", ex); }
        }

        // Starts the vote animation once, using the placeholder percents when the server has none
        // yet. The started flag is set only when the view call did not throw, so a failed start is
        // retried on the next snapshot.
        if (phase == "vote" && !_audienceVoteAnimationStarted)
        {
            var voteResult = AudienceLifelineUiParser.HasAudiencePercents(result)
                ? result!
                : new AudienceResult { Percents = new[] { 25, 25, 25, 25 } };

            var reason = AudienceLifelineUiParser.HasAudiencePercents(result)
                ? "StartVoteAnimation"
                : "StartVoteAnimationPlaceholderNoServerPercents";
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, voteResult, reason);

            // The key is stored before the view call, so a throwing call still counts these
            // percents as shown.
            _lastAudienceResultKey = resultKey;
            try
            {
                _view.StartAudienceVotingAnimation(voteResult);
                _audienceVoteAnimationStarted = true;
            }
            catch (Exception ex) { AudienceLifelineTrace.Fail("StartAudienceVotingAnimation", ex); }
        }
        else if (phase == "vote" && AudienceLifelineUiParser.HasAudiencePercents(result)
                 && !string.Equals(resultKey, _lastAudienceResultKey ?? string.Empty, StringComparison.Ordinal))
        {
            // Prozent-Targets im Server-Payload nachgezogen — Animations-Ziele aktualisieren.
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "RefreshVoteAnimationTargets");
            // When real percents arrive or change while voting, the animation is restarted with
            // the new targets.
            _lastAudienceResultKey = resultKey;
            try { _view.StartAudienceVotingAnimation(result!); }
            catch (Exception ex) { AudienceLifelineTrace.Fail("RefreshVoteAnimationTargets", ex); }
        }
        else if (phase == "vote")
        {
            AudienceLifelineTrace.State("Orchestrator", state, serverPhase, phase, result, "VoteNoUiChange");
        }

        _lastAudienceUiPhase = phase;
    }

    /// <summary>
    /// Countdown priority: a phone payload countdown, then the UiConfig answer timer with an end
    /// time, then a paused timer showing the last seconds. Otherwise the timer is stopped and all
    /// countdown visuals are hidden.
    /// </summary>
    private void ApplyGameplayCountdownUi(ServerGameState state)
    {
        var phonePayload = ParsePhoneLifelinePayload(state.LifelinePayload);
        if (phonePayload?.CountdownActive == true)
        {
            // A phone countdown always runs unpaused, whatever the UiConfig says.
            _answerTimerPaused = false;
            SyncPhoneCountdownFromPayload(phonePayload);
            return;
        }

        var ui = state.UiConfig;
        _answerTimerPaused = ui?.AnswerTimerPaused ?? false;

        if (ui?.AnswerTimerActive == true && ui.AnswerTimerEndsAtUnixMs > 0L)
        {
            SyncAnswerCountdownFromUiConfig(ui);
            return;
        }

        // When paused, the last rendered value is redrawn; ticks skip while paused, so the number
        // stays frozen.
        if (_answerTimerPaused && _lastPhoneCountdownSeconds >= 0)
        {
            RenderPhoneCountdownSeconds(_lastPhoneCountdownSeconds);
            return;
        }

        StopPhoneCountdownTimer();
        _lastPhoneCountdownSeconds = -1;
        _answerTimerPaused = false;
        try { _view.HidePhoneAnswerCountdown(); }
        catch { }
        GameplayCountdownScreenSync.Hide();
    }

    /// <summary>
    /// Counts as active when the answer timer has an end time, or while it is paused.
    /// </summary>
    private static bool IsHighSpeedAnswerTimerActive(ServerGameState state)
    {
        var ui = state.UiConfig;
        if (ui == null)
            return false;
        if (ui.AnswerTimerActive && ui.AnswerTimerEndsAtUnixMs > 0L)
            return true;
        return ui.AnswerTimerPaused;
    }

    /// <summary>
    /// Uses the server's absolute end time and starts the shared 200 ms timer if needed.
    /// </summary>
    private void SyncAnswerCountdownFromUiConfig(ServerUiConfig ui)
    {
        _phoneCountdownEndsAtUnixMs = ui.AnswerTimerEndsAtUnixMs;
        RenderPhoneCountdownSeconds(ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
        EnsureCountdownTimerRunning();
    }

    /// <summary>
    /// Rounds remaining time up to whole seconds: 1200 ms gives 2, 1000 ms gives 1, and a past or
    /// zero end gives 0.
    /// </summary>
    private static int ResolveCountdownSecondsFromEndsAt(long endsAtUnixMs)
    {
        if (endsAtUnixMs <= 0)
            return 0;

        var remainingMs = endsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (remainingMs <= 0)
            return 0;

        return (int)Math.Ceiling(remainingMs / 1000d);
    }

    /// <summary>
    /// Creates at most one timer, firing every 200 ms after a 200 ms delay. System.Threading.Timer
    /// runs callbacks on thread-pool threads, so rendering from ticks happens off the caller's
    /// thread.
    /// </summary>
    private void EnsureCountdownTimerRunning()
    {
        if (_phoneCountdownTimer != null)
            return;

        // A static lambda with the orchestrator passed as timer state avoids capturing this in a
        // closure.
        _phoneCountdownTimer = new System.Threading.Timer(
            static state => ((ServerGameOrchestrator)state!).PhoneCountdownTimerTick(),
            this,
            TimeSpan.FromMilliseconds(200),
            TimeSpan.FromMilliseconds(200));
    }

    /// <summary>
    /// Forwards to ApplyGameplayCountdownUi.
    /// </summary>
    private void ApplyLifelinePayload(ServerGameState state) =>
        ApplyGameplayCountdownUi(state);

    /// <summary>
    /// A new payload end time replaces the running one. With no end time at all, the end is derived
    /// from the remaining seconds: 30 seconds gives now plus 30000 ms. A remaining value of 0 or
    /// less leaves no countdown, and nothing is rendered.
    /// </summary>
    private void SyncPhoneCountdownFromPayload(PhoneLifelinePayload payload)
    {
        if (payload.CountdownEndsAtUnixMs > 0
            && payload.CountdownEndsAtUnixMs != _phoneCountdownSourceEndsAtUnixMs)
        {
            _phoneCountdownSourceEndsAtUnixMs = payload.CountdownEndsAtUnixMs;
            _phoneCountdownEndsAtUnixMs = payload.CountdownEndsAtUnixMs;
        }
        else if (_phoneCountdownEndsAtUnixMs <= 0)
        {
            var seconds = Math.Max(0, payload.CountdownSecondsRemaining);
            if (seconds > 0)
                _phoneCountdownEndsAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (seconds * 1000L);
        }

        if (_phoneCountdownEndsAtUnixMs <= 0)
            return;

        RenderPhoneCountdownSeconds(ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
        EnsureCountdownTimerRunning();
    }

    /// <summary>
    /// Prefers the absolute end time; otherwise it clamps the payload's remaining seconds at 0.
    /// </summary>
    private int ResolvePhoneCountdownSeconds(PhoneLifelinePayload payload)
    {
        if (_phoneCountdownEndsAtUnixMs > 0)
            return ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs);

        return Math.Max(0, payload.CountdownSecondsRemaining);
    }

    /// <summary>
    /// Does nothing without an end time or while paused; render exceptions are swallowed so the
    /// timer keeps firing.
    /// </summary>
    private void PhoneCountdownTimerTick()
    {
        if (_phoneCountdownEndsAtUnixMs <= 0)
            return;
        if (_answerTimerPaused)
            return;

        try
        {
            if (_phoneCountdownEndsAtUnixMs <= 0)
            {
                return;
            }

            RenderPhoneCountdownSeconds(ResolveCountdownSecondsFromEndsAt(_phoneCountdownEndsAtUnixMs));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clamps to 0 or more and skips unchanged values, so 200 ms ticks reach the view about once
    /// per second.
    /// </summary>
    private void RenderPhoneCountdownSeconds(int seconds)
    {
        seconds = Math.Max(0, seconds);
        if (seconds == _lastPhoneCountdownSeconds)
            return;

        _lastPhoneCountdownSeconds = seconds;
        try { _view.ShowPhoneAnswerCountdown(seconds); }
        catch { }
        GameplayCountdownScreenSync.Show(seconds);
    }

    /// <summary>
    /// Zeroing both end times first makes any tick already queued return early, and a later payload
    /// is taken as new.
    /// </summary>
    private void StopPhoneCountdownTimer()
    {
        _phoneCountdownEndsAtUnixMs = 0;
        _phoneCountdownSourceEndsAtUnixMs = 0;

        try
        {
            _phoneCountdownTimer?.Dispose();
        }
        catch
        {
        }

        _phoneCountdownTimer = null;
    }

    /// <summary>
    /// Lifelines with their own music bed; a blank or whitespace value counts as none.
    /// </summary>
    private static bool IsActiveLifelineBedPhase(ServerGameState state)
    {
        var active = (state.LifelineActive ?? string.Empty).Trim();
        if (active.Length == 0)
            return false;

        return active.Equals("PHONE", StringComparison.OrdinalIgnoreCase)
               || active.Equals("AUDIENCE", StringComparison.OrdinalIgnoreCase)
               || active.Equals("LIVE_AUDIENCE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches exact lowercase phase names without trimming, unlike most phase checks in this
    /// class.
    /// </summary>
    private static bool IsGameplayPhase(string? phase)
    {
        if (string.IsNullOrWhiteSpace(phase))
            return false;

        return phase switch
        {
            "loading_question" => true,
            "board_clear" => true,
            "stop_reveal" => true,
            "question_reveal" => true,
            "lifeline_active" => true,
            "answering" => true,
            "resolving" => true,
            "post_stop" => true,
            "answer_locked" => true,
            "segment_transition" => true,
            "post_correct" => true,
            "post_wrong" => true,
            _ => false
        };
    }

    /// <summary>
    /// Three payout paths: a stop-reveal payout screen pushes the payout into both windows;
    /// non-stop flows delegate to PayoutOverlaySync; and in a stop flow, leaving the payout screen
    /// hides the stop overlays. The blackout returns before _prevScreen is updated.
    /// </summary>
    private void ApplyPayoutUi(ServerGameState state)
    {
        if (PostWrongLeavingBlackoutSync.IsBlackoutActive)
            return;

        var screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        var previousScreen = _prevScreen;
        var screenChanged = !string.Equals(screen, previousScreen, StringComparison.Ordinal);
        // Level 0 with amount 0 still counts as a payout; only level below 0 together with amount
        // 0 or less means none.
        var hasPayout = state.PayoutLevel >= 0 || state.PayoutAmount > 0;
        var wasPayoutScreen = string.Equals(previousScreen, "payout", StringComparison.Ordinal);
        var isStopPayoutFlow = string.Equals(state.PostFlowKind, "stop", StringComparison.OrdinalIgnoreCase);

        bool isStopPayoutReveal = string.Equals(screen, "payout", StringComparison.Ordinal)
            && hasPayout && state.StopRevealMode;
        if (isStopPayoutReveal)
        {
            // Repushes on entering the screen or when the amount differs from the last one shown.
            if (screenChanged || state.PayoutAmount != _lastStopRevealPayoutAmount)
            {
                try { AppWindows.Audience?.ShowPayoutAfterStop(state.PayoutLevel, state.PayoutAmount); }
                catch { }
                try { AppWindows.Contestant?.ShowPayoutAfterStop(state.PayoutLevel, state.PayoutAmount); }
                catch { }
                _lastStopRevealPayoutAmount = state.PayoutAmount;
            }
        }
        else if (!isStopPayoutFlow)
        {
            PayoutOverlaySync.Apply(state, _view);

            // An audience-only overlay in stage await_reset_round additionally triggers the
            // audience payout that goes with the leaving sound.
            if ((state.UiConfig?.PayoutOverlayVisible ?? false) && state.UiConfig.PayoutAudienceOnly &&
                     string.Equals(state.PostFlowStage, "await_reset_round", StringComparison.OrdinalIgnoreCase))
            {
                try { PayoutOverlaySync.ShowAudiencePayoutOnLeavingSound(); }
                catch { }
            }

            if (state.UiConfig?.PayoutOverlayVisible ?? false)
            {
                _lastShownPayoutAmount = state.UiConfig.PayoutAmount;
            }
            else if (screenChanged && wasPayoutScreen)
            {
                _lastShownPayoutAmount = -1;
            }
        }
        else if ((screenChanged && wasPayoutScreen)
                 || (wasPayoutScreen && state.StopRevealMode && string.Equals(screen, "question", StringComparison.Ordinal)))
        {
            HideStopRevealPayoutOverlays(state.StopRevealMode);
            if (!state.StopRevealMode)
            {
                try { _view.HidePayout(); }
                catch { }
            }
        }

        _prevScreen = screen;
    }

    /// <summary>
    /// Only acts in a stop flow; other flows just record the flag for the next transition check.
    /// </summary>
    private void ApplyStopRevealUi(ServerGameState state)
    {
        if (!string.Equals(state.PostFlowKind, "stop", StringComparison.OrdinalIgnoreCase))
        {
            _prevStopRevealMode = state.StopRevealMode;
            return;
        }

        var screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        var phase = (state.Phase ?? "").Trim().ToLowerInvariant();
        var stopRevealFlagCleared = _prevStopRevealMode && !state.StopRevealMode;
        // The board is shown again when stop reveal puts the question screen up in phase
        // stop_reveal.
        var showingBoardFromStop = state.StopRevealMode
                                   && string.Equals(screen, "question", StringComparison.Ordinal)
                                   && string.Equals(phase, "stop_reveal", StringComparison.Ordinal);
        // Pending means an answer is locked in stop-reveal mode but the correct answer is not yet
        // known.
        var stopRevealPending = state.StopRevealMode
                                 && state.LockedAnswer >= 0
                                 && state.CorrectAnswer < 0;

        // After stop reveal ends, any resolution or a post_stop or resolving phase continues the
        // flow, so payout overlays are removed.
        var stopPayoutContinuation = !state.StopRevealMode
                                      && (state.CorrectAnswer >= 0 || state.WrongAnswer >= 0
                                          || string.Equals(phase, "post_stop", StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(phase, "resolving", StringComparison.OrdinalIgnoreCase));

        // Showing the board wins over hiding; a state matching both conditions only ensures the
        // board is visible.
        if (showingBoardFromStop)
        {
            EnsureStopRevealBoardVisible();
        }
        else if (stopRevealPending || stopPayoutContinuation || stopRevealFlagCleared)
        {
            HideStopRevealPayoutOverlays(restoreBoard: true);
        }

        _prevStopRevealMode = state.StopRevealMode;
    }

    private static void EnsureStopRevealBoardVisible()
    {
        try { AppWindows.Audience?.ShowBoardForStopReveal(); }
        catch { }
        try { AppWindows.Contestant?.ShowBoardForStopReveal(); }
        catch { }
    }

    /// <summary>
    /// The audience window hides its whole payout while the contestant window hides only the
    /// overlay; restoreBoard then brings both boards back.
    /// </summary>
    private static void HideStopRevealPayoutOverlays(bool restoreBoard)
    {
        try { AppWindows.Audience?.HidePayout(); }
        catch { }
        try { AppWindows.Contestant?.HidePayoutOverlayOnly(); }
        catch { }
        if (restoreBoard)
            EnsureStopRevealBoardVisible();
    }

    /// <summary>
    /// Converts the level to a zero-based ladder index: LevelIndex 3 highlights index 2, and 0 or
    /// less gives -1. Skipped during the blackout and in rules mode.
    /// </summary>
    private void RefreshMoneyLadderHighlight(ServerGameState state)
    {
        if (PostWrongLeavingBlackoutSync.IsBlackoutActive)
            return;

        if (state.UiConfig?.RulesMode == true)
            return;

        var levelIdx = state.LevelIndex - 1;
        _view.HighlightMoneyLadderLevel(levelIdx < 0 ? -1 : levelIdx);
    }

    /// <summary>
    /// Design tokens apply even during the blackout; the remaining layout needs UiConfig. During
    /// the blackout both money ladders are hidden instead.
    /// </summary>
    private void ApplyDesign(ServerGameState state)
    {
        if (state.DesignTokens is { Count: > 0 })
        {
            UI.GameThemeContext.ApplyTokens(state.DesignTokens);
            UI.ServerThemeApplier.Apply(state.DesignTokens);
        }

        if (state.UiConfig == null)
            return;

        if (PostWrongLeavingBlackoutSync.IsBlackoutActive)
        {
            _view.SetMoneyLadderVisible(false);
            try { AppWindows.Audience?.SetAudienceMoneyLadderVisible(false); }
            catch { }
            return;
        }

        _view.SetRulesModeLayout(state.UiConfig.RulesMode);
        _view.SetMoneyLadderVisible(state.UiConfig.MoneyLadderVisible);
        ApplyHighSpeedTimeBlock(state);
    }

    /// <summary>
    /// A missing UiConfig clears the HS time block on both the view and the other screens.
    /// </summary>
    private void ApplyHighSpeedTimeBlock(ServerGameState state)
    {
        var ui = state.UiConfig;
        if (ui == null)
        {
            _view.ApplyHighSpeedTimeBlockOverlay(false, 0, 0, null);
            HighSpeedTimeBlockScreenSync.Apply(false, 0, 0, null);
            return;
        }

        _view.ApplyHighSpeedTimeBlockOverlay(
            ui.HsTimeBlockVisible,
            ui.HsTimeBlockLevelFrom,
            ui.HsTimeBlockLevelTo,
            ui.HsTimeBlockLabel);
        HighSpeedTimeBlockScreenSync.Apply(
            ui.HsTimeBlockVisible,
            ui.HsTimeBlockLevelFrom,
            ui.HsTimeBlockLevelTo,
            ui.HsTimeBlockLabel);
    }

    /// <summary>
    /// Only the listed screens trigger an action; any other screen name is ignored here.
    /// </summary>
    private void ApplyScreen(ServerGameState state)
    {
        var screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        switch (screen)
        {
            case "menu":
                // A "menu" screen in a phase that still shows the board is not reset, which avoids
                // wiping the question during the race described below.
                if (!ShouldPreserveBoardForScreen(state))
                    _view.ResetUIToMainMenu();
                break;
            // The pregame reset happens only in phase pregame or host_intro.
            case "pregame" when IsEarlyPregamePhase(state):
                ResetPregameAudiencePresentation();
                break;
            case "gameover":
                _view.ShowGameOver(state.LevelIndex);
                break;
            case "closing":
                _view.ShowClosingBlackScreen();
                break;
            case "post_wrong_blackout":
                PostWrongLeavingBlackoutSync.ApplyFromServerFlag(state);
                break;
        }
    }

    private static bool IsEarlyPregamePhase(ServerGameState state)
    {
        var phase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        return phase is "pregame" or "host_intro";
    }

    /// <summary>
    /// Resets the main view and the audience window, and hides the audience money ladder; a missing
    /// audience window is skipped.
    /// </summary>
    private void ResetGameplayScreensForNewSession()
    {
        _view.ResetUIToMainMenu();
        try { AppWindows.Audience?.ResetUIToMainMenu(); }
        catch { }
        try { AppWindows.Audience?.SetAudienceMoneyLadderVisible(false); }
        catch { }
    }

    /// <summary>
    /// Vollreset wie beim Klick „Leere Spielrunde laden“ — Menü + Aud-Overlays aus.
    /// </summary>
    private void ResetPregameAudiencePresentation()
    {
        ResetGameplayScreensForNewSession();
    }

    /// <summary>
    /// Resets the presentation for every early-pregame snapshot on the menu or pregame screen
    /// without a question. ApplyScreen may already have run the same reset in the same apply.
    /// </summary>
    private void ApplyPregameAudienceState(ServerGameState state)
    {
        if (!IsEarlyPregamePhase(state))
            return;

        // Fragenkontext muss durch, nicht blocken.
        if (state.Question != null)
            return;

        var screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
        if (screen != "menu" && screen != "pregame")
            return;

        // Audience nicht separat füttern: gleiches ResetUIToMainMenu wie beim Button.
        ResetPregameAudiencePresentation();
    }

    /// <summary>
    /// Case-insensitive membership test on the stored state's allowed actions; false when nothing
    /// has been applied yet.
    /// </summary>
    public bool Allows(string action) =>
        LastState?.AllowedActions?.Any(a =>
            string.Equals(a, action, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Server-Screen kann noch <c>menu</c> sein, obwohl nach dem Start/Leeren bereits die
    /// Fragen-Sync läuft (bekanntes Race). Vorher <see cref="IGameView.ResetUIToMainMenu"/>
    /// rufen verschwindet Frage + Antworten im WPF — dann etwas weniger scharf ersetzen.
    /// </summary>
    private static bool ShouldPreserveBoardForScreen(ServerGameState state)
    {
        // The listed phases and any phase beginning with "post_" keep the board; for example
        // "post_win" returns true, while an empty phase returns false.
        var phase = (state.Phase ?? string.Empty).Trim().ToLowerInvariant();
        switch (phase)
        {
            case "pregame":
            case "host_intro":
            case "rules":
            case "lights_down":
            case "board_clear":
            case "stop_reveal":
            case "loading_question":
            case "question_reveal":
            case "lifeline_active":
            case "answering":
            case "resolving":
            case "answer_locked":
            case "segment_transition":
                return true;
        }

        return phase.StartsWith("post_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Order of sources: the server's letter, then the engine's current question, then "A". Each is
    /// trimmed and uppercased.
    /// </summary>
    private string ResolveCorrectLetter(RemoteDisplayQuestion? question)
    {
        if (!string.IsNullOrWhiteSpace(question?.Correct))
            return question.Correct.Trim().ToUpperInvariant();

        var local = _engine.CurrentQuestion?.Correct;
        if (!string.IsNullOrWhiteSpace(local))
            return local.Trim().ToUpperInvariant();

        return "A";
    }
}
