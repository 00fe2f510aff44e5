/*
 * Maps server snapshots for the candidate introduction and the fastest-finger round onto the host,
 * contestant and audience boards and onto the overlay-hint callbacks given to the constructor.
 * SyncFromServerState runs three independent steps in a fixed order: intro slide, overlay hint,
 * then the board; each compares the snapshot with remembered last values (slide index, hint,
 * stage, reveal index, session) so repeated snapshots trigger each change once. All board calls go
 * through InvokeOnBoard, which runs them on each board's dispatcher. Reset clears the remembered
 * values and hides every overlay.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Domain.FastestFinger;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation;

/// <summary>
/// Anzeige-Synchronisation für „3 aus 5 schnellsten“ (Host, Zweitmonitor, Kandidat).
/// </summary>
public sealed class FastestFingerFlow
{
    private readonly Action<string, string> _setOverlayHint;
    private readonly Action _clearOverlayHint;

    /// <summary>
    /// -1 means no stage seen yet, 0 means the round was left, and 9 is set locally by SyncFfWinner
    /// to mark the winner as shown.
    /// </summary>
    private int _lastFfStage = -1;
    /// <summary>
    /// Index of the last reveal step drawn; -1 means none.
    /// </summary>
    private int _lastFfRevealIndex = -1;
    /// <summary>
    /// Last session number seen; 0 means none.
    /// </summary>
    private long _lastFfSession;
    private int _lastCandidateSlideIndex = -1;
    private string? _lastOverlayHint;

    public FastestFingerFlow(Action<string, string> setOverlayHint, Action clearOverlayHint)
    {
        _setOverlayHint = setOverlayHint ?? throw new ArgumentNullException(nameof(setOverlayHint));
        _clearOverlayHint = clearOverlayHint ?? throw new ArgumentNullException(nameof(clearOverlayHint));
    }

    public void SyncFromServerState(ServerGameState state)
    {
        if (state == null)
        {
            return;
        }

        SyncCandidateIntro(state);
        SyncOverlayHint(state);
        SyncFastestFingerBoard(state);
    }

    public void Reset()
    {
        _lastFfStage = -1;
        _lastFfRevealIndex = -1;
        _lastFfSession = 0;
        _lastCandidateSlideIndex = -1;
        _lastOverlayHint = null;
        HideFastestFingerOverlays();
        HideCandidateIntroSlide();
        _clearOverlayHint();
    }

    private void SyncCandidateIntro(ServerGameState state)
    {
        var phase = (state.Phase ?? string.Empty).Trim();
        // The intro counts as active by phase name or by a positive intro stage, so either signal
        // alone is enough.
        var introActive = string.Equals(phase, "candidate_intro", StringComparison.OrdinalIgnoreCase)
                          || state.CandidateIntroStage > 0;

        if (!introActive)
        {
            // Hiding happens once on leaving the intro, not on every inactive snapshot.
            if (_lastCandidateSlideIndex >= 0)
            {
                _lastCandidateSlideIndex = -1;
                HideCandidateIntroSlide();
            }

            return;
        }

        var slideIndex = state.CandidateIntroSlideIndex;
        if (slideIndex < 0 || slideIndex == _lastCandidateSlideIndex)
        {
            return;
        }

        // Recorded before the bounds check, so an out-of-range index is not retried until the
        // server sends a different one.
        _lastCandidateSlideIndex = slideIndex;

        var candidates = state.CandidateIntroCandidates;
        if (candidates == null || slideIndex >= candidates.Length)
        {
            return;
        }

        var slide = candidates[slideIndex];
        ShowCandidateIntroSlide(slide.Name, slide.City);
    }

    private void SyncOverlayHint(ServerGameState state)
    {
        // Blank and missing hints both become null, so they compare equal and clear the overlay
        // only once.
        var hint = string.IsNullOrWhiteSpace(state.FfOverlayHint)
            ? null
            : state.FfOverlayHint.Trim();
        if (string.Equals(hint, _lastOverlayHint, StringComparison.Ordinal))
        {
            return;
        }

        _lastOverlayHint = hint;
        if (hint == null)
        {
            _clearOverlayHint();
            return;
        }

        _setOverlayHint("ff_order", hint);
    }

    private void SyncFastestFingerBoard(ServerGameState state)
    {
        var phase = (state.Phase ?? string.Empty).Trim();
        var ffActive = string.Equals(phase, "fastest_finger", StringComparison.OrdinalIgnoreCase) || state.FfStage > 0;

        if (!ffActive)
        {
            // Cleanup runs only if a positive stage was seen, so snapshots outside the round do
            // nothing.
            if (_lastFfStage > 0)
            {
                _lastFfStage = 0;
                _lastFfRevealIndex = -1;
                HideFastestFingerOverlays();
                HideFfAudienceCamera();
            }

            return;
        }

        var stage = state.FfStage;
        var session = state.FfSession;
        // A new session restarts reveal progress so its steps are drawn from the first; session 0
        // leaves progress unchanged.
        if (session > 0 && session != _lastFfSession)
        {
            _lastFfSession = session;
            _lastFfRevealIndex = -1;
        }

        // Skipping 8 after 9 keeps a server still at stage 8 from overwriting the local 9, which
        // would make SyncFfWinner redraw the winner on every snapshot.
        if (stage != _lastFfStage && !(stage == 8 && _lastFfStage == 9))
        {
            ApplyFfStageTransition(state, stage);
            _lastFfStage = stage;
        }

        if (stage >= 4 && stage <= 7)
        {
            SyncFfRevealSteps(state);
        }

        if (stage >= 8)
        {
            SyncFfWinner(state);
        }
    }

    private void ApplyFfStageTransition(ServerGameState state, int stage)
    {
        var question = state.FfQuestion;

        // Only stages 0 to 4 draw anything on a change; higher stages are handled by the reveal
        // and winner steps below.
        switch (stage)
        {
            case 1:
                InvokeOnAllBoards(static b => b.ShowFastestFingerBoardShellFull());
                break;

            case 2:
                if (question != null)
                {
                    InvokeOnBoard(_hostBoard(), b => b.ShowFastestFingerQuestionOnly(question));
                    InvokeOnBoard(_audienceBoard(), b => b.ShowFastestFingerQuestionOnly(question));
                    InvokeOnBoard(_contestantBoard(), b => b.ShowFastestFingerQuestionOnly(question));
                }

                break;

            case 3:
                InvokeOnBoard(_hostBoard(), b => b.ShowFastestFingerAnswersHostView());
                InvokeOnBoard(_audienceBoard(), b => b.ShowFastestFingerAnswersHostView());
                InvokeOnBoard(_contestantBoard(), b => b.ShowFastestFingerAnswers());
                break;

            case 4:
                InvokeOnBoard(_contestantBoard(), b => b.KeepFastestFingerCandidateLikeHost());
                // The reveal overlay goes to the audience board only; the contestant board keeps
                // the host-style view set just above.
                InvokeOnFfAudienceBoard(b => b.ShowFastestFingerRevealOverlay(question?.Frage ?? string.Empty));
                ShowFfAudienceCamera();
                break;

            case 0:
                HideFastestFingerOverlays();
                HideFfAudienceCamera();
                break;
        }
    }

    private void SyncFfRevealSteps(ServerGameState state)
    {
        var revealIndex = state.FfRevealIndex;
        // Only forward progress draws; a repeated or lower index is ignored.
        if (revealIndex < 0 || revealIndex <= _lastFfRevealIndex)
        {
            return;
        }

        var question = state.FfQuestion;
        var result = state.FfResult;
        if (question == null)
        {
            return;
        }

        // The result's order wins over the question's own order when both are present.
        var correctOrder = result?.CorrectOrder;
        if (string.IsNullOrWhiteSpace(correctOrder))
        {
            correctOrder = question.CorrectOrder;
        }

        if (string.IsNullOrWhiteSpace(correctOrder))
        {
            return;
        }

        // Example: order "BDAC", last index -1, revealIndex 1 draws B at position 1 and D at
        // position 2; a later revealIndex 10 is capped at 3 and draws A and C.
        var maxStep = Math.Min(revealIndex, correctOrder.Length - 1);
        for (var step = Math.Max(0, _lastFfRevealIndex + 1); step <= maxStep; step++)
        {
            // These locals are declared inside the loop, so each queued lambda keeps its own
            // letter, text and position even when run later through BeginInvoke.
            var letter = correctOrder[step];
            var text = ResolveAnswerText(question, letter);
            var position = step + 1;
            InvokeOnFfAudienceBoard(b => b.ShowFastestFingerRevealAnswer(position, letter, text));
        }

        _lastFfRevealIndex = maxStep;
    }

    private void SyncFfWinner(ServerGameState state)
    {
        if (!state.FfHasWinner || state.FfResult == null)
        {
            return;
        }

        // The winner is shown once; the local stage 9 blocks repeats.
        if (_lastFfStage >= 9)
        {
            return;
        }

        _lastFfStage = 9;
        _clearOverlayHint();
        InvokeOnFfAudienceBoard(b => b.ShowFastestFingerWinner(state.FfResult, true));
    }

    private static string ResolveAnswerText(FastestFingerQuestion question, char letter)
    {
        return letter switch
        {
            'A' => question.A ?? string.Empty,
            'B' => question.B ?? string.Empty,
            'C' => question.C ?? string.Empty,
            'D' => question.D ?? string.Empty,
            _ => "?"
        };
    }

    private static void ShowCandidateIntroSlide(string name, string city)
    {
        var presenter = GamePresenterAccessor.TryGet();
        if (presenter != null)
        {
            var info = new ContestantInfo
            {
                Name = name?.Trim() ?? string.Empty,
                City = city?.Trim() ?? string.Empty
            };

            // The presenter call runs on the host dispatcher and its task is not awaited, so
            // failures inside it are not seen here.
            RunOnHostUiThread(() =>
            {
                _ = presenter.ShowContestantDuringIntroAsync(info, false, null, false);
            });
        }

        // The audience board gets the untrimmed name and city, unlike the trimmed values passed to
        // the presenter.
        InvokeOnBoard(_audienceBoard(), b => b.ShowCandidateIntroSlide(name, city));
    }

    private static void HideCandidateIntroSlide()
    {
        try
        {
            GamePresenterAccessor.TryGet()?.HideContestantOverlayIfShown();
        }
        catch
        {
            // ignore
        }

        InvokeOnBoard(_audienceBoard(), b => b.HideCandidateIntroSlide());
    }

    private static void HideFastestFingerOverlays()
    {
        InvokeOnAllBoards(static b => b.HideFastestFingerOverlays());
    }

    private static void ShowFfAudienceCamera()
    {
        try
        {
            AppWindows.Audience?.ShowCameraForFastestFingerReveal();
        }
        catch
        {
            // ignore
        }
    }

    private static void HideFfAudienceCamera()
    {
        try
        {
            AppWindows.Audience?.HideCameraForFastestFingerReveal();
        }
        catch
        {
            // ignore
        }
    }

    private static GameBoard? _hostBoard() => KeyBindingConfig.GetHostBoard();

    private static GameBoard? _contestantBoard() => KeyBindingConfig.GetContestantBoard();

    private static GameBoard? _audienceBoard() => KeyBindingConfig.GetAudienceBoard();

    private static void InvokeOnAllBoards(Action<GameBoard> action)
    {
        InvokeOnBoard(_hostBoard(), action);
        InvokeOnBoard(_contestantBoard(), action);
        InvokeOnBoard(_audienceBoard(), action);
    }

    /// <summary>
    /// 3 erraten: nur der Zweitmonitor wird bestückt — niemals der Host, auch wenn dort ein „Kameramodus“ erscheint.
    /// </summary>
    private static void InvokeOnFfAudienceBoard(Action<GameBoard> action)
    {
        InvokeOnBoard(_audienceBoard(), action);
    }

    /// <summary>
    /// A board that is null is skipped silently, so an absent window never stops the others.
    /// </summary>
    private static void InvokeOnBoard(GameBoard? board, Action<GameBoard> action)
    {
        if (board == null)
        {
            return;
        }

        if (board.Dispatcher.CheckAccess())
        {
            action(board);
            return;
        }

        // Queued asynchronously; calls for one board still run in the order they were queued.
        board.Dispatcher.BeginInvoke(() =>
        {
            action(board);
        });
    }

    private static void RunOnHostUiThread(Action action)
    {
        var host = AppWindows.Host;
        var hostDispatcher = host?.Dispatcher;
        // With no host window or when already on its thread, the action runs at once.
        if (hostDispatcher != null && !hostDispatcher.CheckAccess())
        {
            hostDispatcher.BeginInvoke(action);
            return;
        }

        action();
    }
}
