// Test shims: the linked sources touch a few WPF types and the program's windows; WPF cannot run on
// Linux, so here there is no application, no window and no dispatcher thread. Each shim only lets
// the linked code run its non-window path (windows are null, dispatcher work runs inline).
using WerWirdMillionaer.Presentation;

namespace System.Windows
{
    public class Application
    {
        /// <summary>
        /// With Current fixed at null, code written as Application.Current?.Dispatcher gets null
        /// and skips the dispatch.
        /// </summary>
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        /// <summary>
        /// Returning true tells callers they are already on the UI thread, so they run their work
        /// directly instead of marshalling it.
        /// </summary>
        public bool CheckAccess() => true;
        public void Invoke(Action action) => action();
        public T Invoke<T>(Func<T> func) => func();
        /// <summary>
        /// The function runs before the operation is built, so the returned Task is already
        /// complete, and an exception is thrown at the call instead of through the task.
        /// </summary>
        public DispatcherOperation<T> InvokeAsync<T>(Func<T> func) => new(func());
        /// <summary>
        /// Unlike WPF's queued BeginInvoke, the action runs synchronously, so code after the call
        /// already sees its effects.
        /// </summary>
        public void BeginInvoke(Action action) => action();
    }

    public class DispatcherOperation<T>
    {
        public DispatcherOperation(T result) => Task = System.Threading.Tasks.Task.FromResult(result);
        public Task<T> Task { get; }
    }

    /// <summary>
    /// Start and Stop do nothing and Tick is never raised, so work attached to a timer does not run
    /// in tests.
    /// </summary>
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;
        public void Start() { }
        public void Stop() { }
    }
}

namespace WerWirdMillionaer
{
    public static class AppWindows
    {
        /// <summary>
        /// Host and Contestant are fixed at null, while Audience is settable so a test can place a
        /// RecordingWindow there and read what the code asked of it.
        /// </summary>
        public static dynamic? Host => null;
        public static dynamic? Contestant => null;
        public static dynamic? Audience { get; set; }
    }
}

namespace WerWirdMillionaer.UI
{
    public static class GameThemeContext
    {
        /// <summary>
        /// Theme calls accept any arguments and do nothing.
        /// </summary>
        public static void Apply(object? preset, object? tokens) { }
        public static void ApplyTokens(object? tokens) { }
    }

    public static class ServerThemeApplier
    {
        public static void Apply(object? tokens) { }
    }
}

namespace WerWirdMillionaer.Utils
{
    public static class GameplayCountdownScreenSync
    {
        /// <summary>
        /// Countdown and time-block screen calls are no-ops; their arguments are dropped.
        /// </summary>
        public static void Show(int seconds) { }
        public static void Hide() { }
    }

    public static class HighSpeedTimeBlockScreenSync
    {
        public static void Apply(bool visible, int levelFrom, int levelTo, string? label) { }
    }

    public static class GamePresenterAccessor
    {
        /// <summary>
        /// A single static presenter shared by all callers; nothing here resets it, so a presenter
        /// set by one test stays until another Set replaces it.
        /// </summary>
        private static StableGamePresenter? _presenter;
        public static void Set(StableGamePresenter presenter) => _presenter = presenter;
        public static StableGamePresenter? TryGet() => _presenter;
    }

    public sealed class TutorialHintController
    {
    }
}

namespace System.Windows.Input
{
    /// <summary>
    /// Only six keys are declared: the four answer letters, Back and Enter.
    /// </summary>
    public enum Key { A, B, C, D, Back, Enter }
}

namespace WerWirdMillionaer.Controls
{
    /// <summary>Stands for a window's game board: records what the fastest-finger flow and controller ask it to show.</summary>
    public class GameBoard
    {
        /// <summary>
        /// Each board call appends a string here; Record locks the list so calls from several
        /// threads do not race, and readers should take the same lock.
        /// </summary>
        public List<string> Calls { get; } = new();
        public System.Windows.Threading.Dispatcher Dispatcher { get; } = new();
        public StatusText FFStatusText { get; } = new();

        public sealed class StatusText { public string Text { get; set; } = string.Empty; }

        private void Record(string call) { lock (Calls) Calls.Add(call); }
        public void ShowFastestFingerBoardShellFull() => Record("ShowFastestFingerBoardShellFull");
        /// <summary>
        /// Calls that carry data record one identifying value (the question's Frage, the revealed
        /// letter, the winner's CorrectOrder or the candidate's name), so a test can check what was
        /// shown by comparing strings.
        /// </summary>
        public void ShowFastestFingerQuestionOnly(Domain.FastestFinger.FastestFingerQuestion question) => Record("ShowFastestFingerQuestionOnly(" + question.Frage + ")");
        public void ShowFastestFingerAnswersHostView() => Record("ShowFastestFingerAnswersHostView");
        public void ShowFastestFingerAnswers() => Record("ShowFastestFingerAnswers");
        public void KeepFastestFingerCandidateLikeHost() => Record("KeepFastestFingerCandidateLikeHost");
        /// <summary>
        /// Only the call is recorded, not the overlay's question text.
        /// </summary>
        public void ShowFastestFingerRevealOverlay(string questionText) => Record("ShowFastestFingerRevealOverlay");
        public void ShowFastestFingerRevealAnswer(int position, char letter, string text) => Record("ShowFastestFingerRevealAnswer(" + letter + ")");
        public void ShowFastestFingerWinner(Domain.FastestFinger.FastestFingerResult result, bool showAllAnswers) => Record("ShowFastestFingerWinner(" + result.CorrectOrder + ")");
        public void ShowCandidateIntroSlide(string name, string city) => Record("ShowCandidateIntroSlide(" + name + ")");
        public void HideCandidateIntroSlide() => Record("HideCandidateIntroSlide");
        public void HideFastestFingerOverlays() => Record("HideFastestFingerOverlays");
    }
}

namespace WerWirdMillionaer.Utils
{
    /// <summary>The boards and the fastest-finger API that App hands the key bindings (KeyBindingConfig itself needs WPF input).</summary>
    public static class KeyBindingConfig
    {
        /// <summary>
        /// Tests assign the boards and the fastest-finger API directly; each Get method returns the
        /// matching property, which stays null until set.
        /// </summary>
        public static Controls.GameBoard? HostBoard { get; set; }
        public static Controls.GameBoard? ContestantBoard { get; set; }
        public static Controls.GameBoard? AudienceBoard { get; set; }
        public static Infrastructure.FastestFingerApi? FastestFingerApi { get; set; }
        public static Controls.GameBoard? GetHostBoard() => HostBoard;
        public static Controls.GameBoard? GetContestantBoard() => ContestantBoard;
        public static Controls.GameBoard? GetAudienceBoard() => AudienceBoard;
    }
}
