/*
 * Shows tutorial notes in the host overlay as a one-way sequence of phases held in _phase: idle,
 * intro, pre, entrance, hotseat, rules and game. Each public call is moved to the UI thread by
 * RunOnUi, then checks the phase, may advance it, and sets or clears the note. Later steps may
 * skip ahead from any earlier phase but never move backwards, and game-time hints appear only once
 * the game phase is reached. No call signals the pre phase; instead, a 250 ms timer started with
 * the intro polls KeyBindingConfig.HostIsInPre.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Steuert die Tutorial-Tipps im Host-Overlay.
/// </summary>
public sealed class TutorialHintController : IDisposable
{
    private readonly Presentation.HostOverlayState _overlay;
    private readonly DispatcherTimer _prePoller;
    private int _phase;
    private const int PhaseIdle = 0;
    private const int PhaseIntroRunning = 1;
    private const int PhasePreRunning = 2;
    private const int PhaseEntrance = 3;
    private const int PhaseHotseat = 4;
    private const int PhaseRules = 5;
    private const int PhaseGame = 6;
    private const int PhaseDone = 99;

    public TutorialHintController(Presentation.HostOverlayState overlay)
    {
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        // The timer is created without an explicit dispatcher, so it ticks on the dispatcher of
        // the thread that constructs the controller.
        _prePoller = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _prePoller.Tick += OnPrePollerTick;
    }

    public void ShowWelcomeHint()
    {
        RunOnUi(() =>
        {
            // The welcome note is shown only in the idle phase and does not change the phase, so
            // it can be shown again until the intro starts.
            if (_phase != PhaseIdle) return;
            SetHint(TutorialHintCatalog.WelcomeText);
        });
    }

    public void OnIntroStarted()
    {
        RunOnUi(() =>
        {
            if (_phase != PhaseIdle) return;
            _phase = PhaseIntroRunning;
            SetHint(TutorialHintCatalog.IntroText);
            _prePoller.Start();
        });
    }

    public void OnEntranceTriggered()
    {
        RunOnUi(() =>
        {
            // Requires exactly the pre phase. If the poller has not yet seen the host in pre, the
            // entrance note is skipped and the phase stays as it is.
            if (_phase != PhasePreRunning) return;
            _prePoller.Stop();
            _phase = PhaseEntrance;
            SetHint(TutorialHintCatalog.EntranceText);
        });
    }

    public void OnHotseatIntroStarted()
    {
        RunOnUi(() =>
        {
            // Accepts any phase up to hotseat, so the intro, pre and entrance steps can be
            // skipped. The poller is stopped in case it is still waiting.
            if (_phase > PhaseHotseat) return;
            _prePoller.Stop();
            _phase = PhaseHotseat;
            SetHint(TutorialHintCatalog.HotseatText);
        });
    }

    public void OnRulesModeEntered()
    {
        RunOnUi(() =>
        {
            if (_phase > PhaseRules) return;
            _phase = PhaseRules;
            SetHint(TutorialHintCatalog.RulesText);
        });
    }

    public void OnGameStarted()
    {
        RunOnUi(() =>
        {
            if (_phase > PhaseGame) return;
            _phase = PhaseGame;
            SetHint(TutorialHintCatalog.GameStartedText);
        });
    }

    /// <summary>
    /// Werbeunterbrechung waehrend des Spiels: ein eventuell stehender
    /// Werbehinweis im Host-Overlay wird entfernt.
    /// </summary>
    public void OnAdBreakStarted()
    {
        RunOnUi(() =>
        {
            if (_phase < PhaseGame || _phase == PhaseDone) return;
            _overlay.ClearAdPrompt();
        });
    }

    public void OnAdBreakEnded()
    {
        RunOnUi(() =>
        {
            _overlay.ClearAdPrompt();
        });
    }

    /// <summary>
    /// Stopp-Wunsch des Kandidaten waehrend des Spiels: zeigt den passenden Tipp.
    /// </summary>
    public void OnCandidateStopRequested()
    {
        RunOnUi(() =>
        {
            if (_phase < PhaseGame || _phase == PhaseDone) return;
            SetHint(TutorialHintCatalog.CandidateStopText);
        });
    }

    public void OnClosingStarted()
    {
        RunOnUi(() =>
        {
            if (_phase < PhaseGame || _phase == PhaseDone) return;
            SetHint(TutorialHintCatalog.ClosingText);
        });
    }

    public void OnQuestionLoaded(int levelIndex)
    {
        RunOnUi(() =>
        {
            if (_phase < PhaseGame || _phase == PhaseDone) return;
            _overlay.ClearAdPrompt();
            SetHint(TutorialHintCatalog.QuestionRevealText);
        });
    }

    public void OnAnswerSelected()
    {
        RunOnUi(() =>
        {
            if (_phase != PhaseGame) return;
            SetHint(TutorialHintCatalog.GameAnswerSelectedText);
        });
    }

    public void OnAnswerResolved(bool isCorrect)
    {
        RunOnUi(() =>
        {
            if (_phase != PhaseGame) return;
            // A wrong answer passes null, which SetHint turns into clearing the current note.
            SetHint(isCorrect ? TutorialHintCatalog.AnswerCorrectText : null);
        });
    }

    public void OnJokerUsed(string jokerCode)
    {
        _ = _phase;
    }

    public void Dispose()
    {
        RunOnUi(() =>
        {
            _prePoller.Stop();
        });
    }

    private void OnPrePollerTick(object? sender, EventArgs e)
    {
        // The timer keeps ticking until the host is in pre; then it stops for good. The phase
        // advances only if no later step has moved it on in the meantime.
        if (!KeyBindingConfig.HostIsInPre) return;
        _prePoller.Stop();
        if (_phase != PhaseIntroRunning) return;
        _phase = PhasePreRunning;
        SetHint(TutorialHintCatalog.PreText);
    }

    private void SetHint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            _overlay.ClearTutorialNote();
            return;
        }

        // Bleibt bis zum naechsten Schritt stehen, kein TTL-Timer.
        _overlay.SetTutorialNote(text);
    }

    private void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF application, or when already on the UI thread, the action runs inline.
        // Otherwise BeginInvoke queues it and returns without waiting.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
