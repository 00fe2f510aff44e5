/*
 * Drives the candidate's game window. Most view calls are passed on to a StageDisplayView built
 * over the XAML GameBoard with the Candidate role. A few board actions, such as the camera
 * transition, the payout after a stop and the stop reveal, go to the GameBoard directly. Keyboard
 * input is opt-in: the host variant sends keys through KeyBindingConfig and gates them on the
 * attached presenter's InputsEnabled flag. The fastest-finger variants send answer keys to the
 * active fastest-finger controller and hide the moderator hint overlay.
 */
using System.Windows;
using System.Windows.Input;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    public partial class Contestant : Window, IGameView
    {
        /// <summary>
        /// Target of nearly every IGameView member in this window; it is created once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly StageDisplayView _display;
        /// <summary>
        /// Stays null until AttachPresenter runs, and while it is null the host key handler reports
        /// inputs as disabled.
        /// </summary>
        private StableGamePresenter? _presenter;

        public Contestant()
        {
            InitializeComponent();
            // Publishes this window through a shared static reference as soon as its XAML is
            // loaded, so other code can reach the candidate screen.
            AppWindows.Contestant = this;

            // Must follow InitializeComponent, because GameBoard is a named XAML element that is
            // only assigned there.
            _display = new StageDisplayView(GameBoard, ScreenRole.Candidate);
        }

        /// <summary>
        /// Showing the camera means hiding the question board with SetBoardVisible(false);
        /// HideCameraForTransition below shows the board again.
        /// </summary>
        public void ShowCameraForTransition()
            => GameBoard.QuestionBoardControl.SetBoardVisible(false);

        public void HideCameraForTransition()
            => GameBoard.QuestionBoardControl.SetBoardVisible(true);

        /// <summary>
        /// Passes animateIn false, so the earned amount appears at once instead of animating in.
        /// </summary>
        public void ShowPayoutAfterStop(int reachedLevelIndex, int payoutAmount)
            => GameBoard.ShowEarnedAmountOnly(reachedLevelIndex, payoutAmount, animateIn: false);

        public void ShowEarnedAmountOnly(int reachedLevelIndex, int payoutAmount)
        {
        }

        public void HidePayoutOverlayOnly()
            => GameBoard.HidePayoutOverlayOnly();

        public void ShowBoardForStopReveal()
            => GameBoard.ShowBoardForStopReveal();

        public void FadeOutPayoutOverlay(double fadeMs = 600)
        {
        }

        /// <summary>
        /// Adds handlers for both key presses and text input. The focus grab hangs on Loaded, which
        /// WPF raises only once, so it takes effect only if this is called before the window has
        /// loaded.
        /// </summary>
        public void EnableKeyboardControl()
        {
            Focusable = true;
            ShowActivated = true;
            PreviewKeyDown += Contestant_PreviewKeyDown;
            PreviewTextInput += Contestant_PreviewTextInput;
            Loaded += (_, _) =>
            {
                // Activation or focus failures are swallowed, so a window that cannot take focus
                // still finishes loading.
                try
                {
                    Focusable = true;
                    Activate();
                    Focus();
                    Keyboard.Focus(this);
                }
                catch
                {
                    // ignore
                }
            };
        }

        /// <summary>
        /// Routes answer keys and hides the hint overlay, but unlike the remote variant it does not
        /// make the window focusable or grab focus.
        /// </summary>
        public void EnableFastestFingerKeyControl()
        {
            PreviewKeyDown += ContestantFF_PreviewKeyDown;

            // Moderator will NOT see sequence/hints
            HideModeratorOverlay();
        }

        /// <summary>
        /// Makes the window focusable, tab-reachable and activated on load, so key presses reach it
        /// without a prior click.
        /// </summary>
        public void EnableRemoteCandidateKeyControl()
        {
            Focusable = true;
            ShowActivated = true;
            IsTabStop = true;
            PreviewKeyDown += ContestantFF_PreviewKeyDown;
            HideModeratorOverlay();

            Loaded += (_, _) =>
            {
                try
                {
                    Activate();
                    Focus();
                    Keyboard.Focus(this);
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Any failure while collapsing the overlay is ignored, so callers in the enable methods
        /// are never interrupted.
        /// </summary>
        public void HideModeratorOverlay()
        {
            try
            {
                ModeratorHintOverlay.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Only A–D, Backspace and Enter are considered; every other key is left unhandled for
        /// other handlers.
        /// </summary>
        private void ContestantFF_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.A && e.Key != Key.B &&
                e.Key != Key.C && e.Key != Key.D &&
                e.Key != Key.Back && e.Key != Key.Enter)
                return;

            var controller = WerWirdMillionaer.Infrastructure.FastestFingerControllerAccessor.TryGet();
            // The `!= true` test rejects both a missing controller (null) and one that is not
            // active.
            if (controller?.IsActive != true)
                return;

            controller.HandleKey(e.Key);
            // The key is marked handled only after the controller has taken it, so ignored keys
            // still bubble on.
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the same StageDisplayView that the pass-through members below use.
        /// </summary>
        public IStageDisplayView Display => _display;

        // DEINE GameBoard-Instanz (XAML x:Name="GameBoard")
        public GameBoard GameBoardControl => GameBoard;

        /// <summary>
        /// Setting DataContext lets XAML bindings read from the presenter, and storing it enables
        /// the InputsEnabled check in the host key handler.
        /// </summary>
        public void AttachPresenter(StableGamePresenter presenter)
        {
            _presenter = presenter;
            DataContext = presenter;
        }

        private void Contestant_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // The bool returned by HandleHostKey becomes e.Handled, and exceptions from it are
                // swallowed so a bad key binding cannot crash input handling.
                e.Handled = KeyBindingConfig.HandleHostKey(e, _presenter?.InputsEnabled == true);
            }
            catch
            {
                // ignore
            }
        }

        private void Contestant_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Text input (characters rather than raw keys) is offered as a moderator hint
                // reply, and it is consumed only when that reply is accepted.
                if (KeyBindingConfig.TryHandleModeratorHintReplyText(e.Text))
                    e.Handled = true;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// From here on, most members forward one-to-one to the StageDisplayView and carry no logic
        /// of their own.
        /// </summary>
        public void ShowLoading(string text) => _display.ShowLoading(text);
        public void HideLoading() => _display.HideLoading();
        public void ShowError(string message) => _display.ShowError(message);

        public void ResetUIToMainMenu() => _display.ResetUIToMainMenu();
        public void ResetQuestionAndAnswersVisual() => _display.ResetQuestionAndAnswersVisual();
        public void DisableAllInputs() => _display.DisableAllInputs();
        public void EnableAnswerInputs(bool enabled) => _display.EnableAnswerInputs(enabled);

        public void BindQuestion(WerWirdMillionaer.Domain.Question question, int levelIndex) { }
        public void UpdateRevealState(int step) => _display.UpdateRevealState(step);
        public void MarkAnswerLocked(int answerIndex) => _display.MarkAnswerLocked(answerIndex);
        public void RevealCorrectAnswer(int answerIndex) => _display.RevealCorrectAnswer(answerIndex);
        public void RevealWrongAnswer(int answerIndex) => _display.RevealWrongAnswer(answerIndex);
        public void ApplyEliminatedAnswers(int[] eliminatedIndices) => _display.ApplyEliminatedAnswers(eliminatedIndices);

        public void ConfigureMoneyLadder(WerWirdMillionaer.Domain.Models.MoneyLadderLevel[] ladder) => _display.ConfigureMoneyLadder(ladder);
        public void HighlightMoneyLadderLevel(int levelIndex) => _display.HighlightMoneyLadderLevel(levelIndex);
        public void SetMoneyLadderVisible(bool visible) => _display.SetMoneyLadderVisible(visible);

        public void SetRulesModeLayout(bool rulesMode) => _display.SetRulesModeLayout(rulesMode);
        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
            => _display.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);

        public void ShowQuestionBoardEmpty() => _display.ShowQuestionBoardEmpty();
        public void TriggerLifelinePing(int zeroBasedIndex) => _display.TriggerLifelinePing(zeroBasedIndex);

        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => _display.ShowPayout(reachedLevelIndex, payoutAmount);
        public void HidePayout() => _display.HidePayout();

        public void ShowGameOver(int reachedLevelIndex) => _display.ShowGameOver(reachedLevelIndex);
        public void ShowClosingBlackScreen() => _display.ShowClosingBlackScreen();

        public void ConfigureLifelines(WerWirdMillionaer.Domain.Models.LifelineDto[] lifelines) => _display.ConfigureLifelines(lifelines);
        public void SetLifelineUsed(string lifelineCode, bool used) => _display.SetLifelineUsed(lifelineCode, used);

        public void ShowLifelineMessage(string title, string message) => _display.ShowLifelineMessage(title, message);
        public void HideLifelineOverlay() => _display.HideLifelineOverlay();
        public void ShowPersistentOverlay(string title, string message) => _display.ShowPersistentOverlay(title, message);
        public void ShowPhoneAnswerCountdown(int secondsRemaining) => _display.ShowPhoneAnswerCountdown(secondsRemaining);
        public void HidePhoneAnswerCountdown() => _display.HidePhoneAnswerCountdown();

        public void SetQuestionAmountShellVisible(bool visible)
        {
            _ = visible;
        }

        public void SetQuestionAmountText(string amountText)
        {
            _ = amountText;
        }

        /// <summary>
        /// Phone and audience lifeline visuals are also delegated, passing the Infrastructure
        /// result objects through unchanged.
        /// </summary>
        public void SpeakPhone(WerWirdMillionaer.Infrastructure.PhoneResult phone) => _display.SpeakPhone(phone);
        public void ShowPhoneContactPicker(System.Collections.Generic.IReadOnlyList<WerWirdMillionaer.Infrastructure.PhoneContactDisplay> contacts)
            => _display.ShowPhoneContactPicker(contacts);
        public void HidePhoneContactPicker() => _display.HidePhoneContactPicker();
        public void ShowAudiencePanel() => _display.ShowAudiencePanel();
        public void HideAudiencePanel() => _display.HideAudiencePanel();
        public void StartAudienceVotingAnimation(WerWirdMillionaer.Infrastructure.AudienceResult result)
            => _display.StartAudienceVotingAnimation(result);
        public void FinalizeAudienceResult(WerWirdMillionaer.Infrastructure.AudienceResult result)
            => _display.FinalizeAudienceResult(result);
    }
}
