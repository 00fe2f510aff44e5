/*
 * Serves as the host-screen game window. It implements IGameView and forwards nearly every view
 * call to a StageDisplayView built over its GameBoard with the host screen role. The constructor
 * stores the window in AppWindows.Host and hooks keyboard and text input, which are routed through
 * KeyBindingConfig. A presenter is attached afterwards through AttachPresenter; until then the
 * presenter is null and key handling runs with inputs disabled. Exceptions in focus and input
 * handling are swallowed, so they never propagate out of the event handlers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    public partial class Host : Window, IGameView
    {
        /// <summary>
        /// Adapter that does the actual rendering. Every IGameView member below forwards to it,
        /// except the overlay toggle, the two empty amount methods and the phone-mode filter in
        /// SpeakPhone.
        /// </summary>
        public IStageDisplayView Display { get; }

        /// <summary>
        /// Stays null until AttachPresenter runs; the key handler treats a null presenter as inputs
        /// disabled.
        /// </summary>
        StableGamePresenter? _presenter;

        public GameBoard GameBoardControl => GameBoard;

        public Host()
        {
            InitializeComponent();
            AppWindows.Host = this;

            // Must follow InitializeComponent, because GameBoard is the element created from the
            // XAML markup.
            Display = new StageDisplayView(GameBoard, ScreenRole.Host);

            PreviewKeyDown += Host_PreviewKeyDown;
            PreviewTextInput += Host_PreviewTextInput;
            // Once loaded, the window makes itself focusable and takes keyboard focus, so the
            // preview key and text events hooked above reach it; any failure here is ignored.
            Loaded += (_, _) =>
            {
                try
                {
                    Focusable = true;
                    Activate();
                    Focus();
                    Keyboard.Focus(this);
                }
                catch
                {
                    // ignored
                }
            };
        }

        public void AttachPresenter(StableGamePresenter presenter)
        {
            _presenter = presenter;
            // Setting DataContext lets the XAML bindings in this window resolve against the
            // presenter.
            DataContext = presenter;
        }

        void Host_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys already handled by an earlier handler in the route are left alone.
            if (e.Handled) return;

            try
            {
                // Before AttachPresenter runs, _presenter is null and this yields false, so
                // KeyBindingConfig is told that inputs are disabled.
                var inputsEnabled = _presenter?.InputsEnabled ?? false;

                // The event is marked handled only when KeyBindingConfig reports that it consumed
                // the key.
                e.Handled =
                    KeyBindingConfig.HandleHostKey(e, inputsEnabled);
            }
            catch
            {
                // ignored
            }
        }

        void Host_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Typed text takes a separate path from key presses and is marked handled only
                // when it is consumed as a moderator hint reply.
                if (KeyBindingConfig.TryHandleModeratorHintReplyText(e.Text))
                {
                    e.Handled = true;
                }
            }
            catch
            {
                // ignored
            }
        }

        // ----------------------------
        // IGameView — delegiert an Adapter
        // ----------------------------

        public void ShowLoading(string text) => Display.ShowLoading(text);
        public void HideLoading() => Display.HideLoading();
        public void ShowError(string message) => Display.ShowError(message);
        public void ResetUIToMainMenu() => Display.ResetUIToMainMenu();
        public void ResetQuestionAndAnswersVisual() => Display.ResetQuestionAndAnswersVisual();
        public void DisableAllInputs() => Display.DisableAllInputs();
        public void EnableAnswerInputs(bool enabled) => Display.EnableAnswerInputs(enabled);
        public void BindQuestion(Question question, int levelIndex) => Display.BindQuestion(question, levelIndex);
        public void UpdateRevealState(int step) => Display.UpdateRevealState(step);
        public void MarkAnswerLocked(int answerIndex) => Display.MarkAnswerLocked(answerIndex);
        public void RevealCorrectAnswer(int answerIndex) => Display.RevealCorrectAnswer(answerIndex);
        public void RevealWrongAnswer(int answerIndex) => Display.RevealWrongAnswer(answerIndex);
        public void ApplyEliminatedAnswers(int[] eliminatedIndices) => Display.ApplyEliminatedAnswers(eliminatedIndices);
        public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => Display.ConfigureMoneyLadder(ladder);
        public void HighlightMoneyLadderLevel(int levelIndex) => Display.HighlightMoneyLadderLevel(levelIndex);
        public void SetMoneyLadderVisible(bool visible) => Display.SetMoneyLadderVisible(visible);
        public void SetRulesModeLayout(bool rulesMode) => Display.SetRulesModeLayout(rulesMode);

        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label) =>
            Display.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
        public void ShowQuestionBoardEmpty() => Display.ShowQuestionBoardEmpty();
        public void TriggerLifelinePing(int zeroBasedIndex) => Display.TriggerLifelinePing(zeroBasedIndex);

        /// <summary>
        /// Runs synchronously on the window's UI thread through Dispatcher.Invoke, so callers on
        /// other threads can use it; Hidden keeps the overlay's layout space while it is invisible.
        /// </summary>
        public void SetHostOverlayVisible(bool visible) =>
            Dispatcher.Invoke(() => HostOverlayCtrl.Visibility = visible ? Visibility.Visible : Visibility.Hidden);

        // Payout / GameOver
        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => Display.ShowPayout(reachedLevelIndex, payoutAmount);
        public void HidePayout() => Display.HidePayout();
        public void ShowGameOver(int reachedLevelIndex) => Display.ShowGameOver(reachedLevelIndex);

        // Lifelines
        public void ConfigureLifelines(LifelineDto[] lifelines) => Display.ConfigureLifelines(lifelines);
        public void SetLifelineUsed(string lifelineCode, bool used) => Display.SetLifelineUsed(lifelineCode, used);

        // Lifeline UI
        public void ShowLifelineMessage(string title, string message) => Display.ShowLifelineMessage(title, message);
        public void HideLifelineOverlay() => Display.HideLifelineOverlay();
        public void ShowPersistentOverlay(string title, string message) => Display.ShowPersistentOverlay(title, message);
        public void ShowAudiencePanel() => Display.ShowAudiencePanel();
        public void StartAudienceVotingAnimation(AudienceResult result) => Display.StartAudienceVotingAnimation(result);
        public void FinalizeAudienceResult(AudienceResult result) => Display.FinalizeAudienceResult(result);
        public void HideAudiencePanel() => Display.HideAudiencePanel();
        public void ShowPhoneAnswerCountdown(int secondsRemaining) => Display.ShowPhoneAnswerCountdown(secondsRemaining);
        public void HidePhoneAnswerCountdown() => Display.HidePhoneAnswerCountdown();
        public void ShowClosingBlackScreen() => Display.ShowClosingBlackScreen();

        /// <summary>
        /// Both amount calls are accepted and ignored on this window.
        /// </summary>
        public void SetQuestionAmountShellVisible(bool visible) { }
        public void SetQuestionAmountText(string amountText) { }

        public void SpeakPhone(PhoneResult phone)
        {
            if (phone == null) return;

            // OutputMode wins over Mode, and missing values default to text; the result is trimmed
            // and lower-cased. With OutputMode null and Mode " Live ", the result is live and the
            // method returns before anything is shown. With both null, the result is text and the
            // call is forwarded to Display.
            var mode = (phone.OutputMode ?? phone.Mode ?? "text").Trim().ToLowerInvariant();
            if (mode is "human" or "live" or "audio" or "acoustic")
            {
                return;
            }

            Display.SpeakPhone(phone);
        }

        public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) =>
            Display.ShowPhoneContactPicker(contacts);

        public void HidePhoneContactPicker() => Display.HidePhoneContactPicker();
    }
}
