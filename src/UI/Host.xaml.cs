/*
 * Host window that shows the game board and implements the game view by forwarding nearly every
 * call to a StageDisplayView built over that board with the Host screen role. It registers itself
 * in AppWindows.Host when constructed, takes keyboard focus once loaded, and routes key presses
 * and typed text to KeyBindingConfig. Keys count as enabled only while the attached presenter
 * reports InputsEnabled. The exceptions are these: the host overlay is toggled directly, the
 * question amount methods do nothing, and phone answers in human, live, audio or acoustic output
 * mode are not spoken.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Hauptmonitor/Host.
    /// </summary>
    public partial class Host : Window, IGameView
    {
        /// <summary>
        /// Null until AttachPresenter; until then keys are passed to KeyBindingConfig with inputs
        /// disabled.
        /// </summary>
        private StableGamePresenter? _presenter;

        public IStageDisplayView Display { get; }

        public GameBoard GameBoardControl => GameBoard;

        public Host()
        {
            InitializeComponent();
            // Registered before the window is shown, so AppWindows.Host is set as soon as the
            // constructor runs.
            AppWindows.Host = this;

            // Created once per window; every forwarding member below goes through this instance.
            Display = new StageDisplayView(GameBoard, ScreenRole.Host);

            PreviewKeyDown += Host_PreviewKeyDown;
            PreviewTextInput += Host_PreviewTextInput;
            Loaded += (_, _) =>
            {
                // Focus and the heartbeat monitor start are wrapped together, so any exception
                // here is swallowed and later steps are skipped.
                try
                {
                    // Made focusable first so that Focus and Keyboard.Focus can move keyboard
                    // focus onto the window itself.
                    Focusable = true;
                    Activate();
                    Focus();
                    Keyboard.Focus(this);
                    GameplayIntentTrace.StartUiHeartbeatMonitor(this, "Host");
                }
                catch { }
            };
        }

        public void AttachPresenter(StableGamePresenter presenter)
        {
            _presenter = presenter;
            // Used as DataContext so markup bindings resolve against the presenter, and kept in a
            // field for the InputsEnabled check.
            DataContext = presenter;
        }

        private void Host_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // An event already marked handled is left alone.
            if (e.Handled) return;
            try
            {
                // A missing presenter or InputsEnabled false both result in false here.
                bool inputsEnabled = _presenter?.InputsEnabled == true;
                // KeyBindingConfig decides whether the key is consumed; its return value marks the
                // event handled, and any exception leaves it unhandled.
                e.Handled = KeyBindingConfig.HandleHostKey(e, inputsEnabled);
            }
            catch { }
        }

        private void Host_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Typed text is marked handled only when it was consumed as a moderator hint
                // reply; otherwise it continues to its normal target.
                if (KeyBindingConfig.TryHandleModeratorHintReplyText(e.Text))
                    e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// The members from here on forward to Display without adding any logic of their own.
        /// </summary>
        public void ShowLoading(string text) => Display.ShowLoading(text);
        public void HideLoading() => Display.HideLoading();
        public void ShowError(string message) => Display.ShowError(message);

        public void ResetUIToMainMenu() => Display.ResetUIToMainMenu();
        public void ResetQuestionAndAnswersVisual() => Display.ResetQuestionAndAnswersVisual();

        public void DisableAllInputs() => Display.DisableAllInputs();
        public void EnableAnswerInputs(bool enabled) => Display.EnableAnswerInputs(enabled);

        public void BindQuestion(Question question, int levelIndex) =>
            Display.BindQuestion(question, levelIndex);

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
        /// Wrapped in Dispatcher.Invoke so it can be called from a non-UI thread, unlike the plain
        /// forwarders around it.
        /// </summary>
        public void SetHostOverlayVisible(bool visible) => Dispatcher.Invoke(() => HostOverlayCtrl.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => Display.ShowPayout(reachedLevelIndex, payoutAmount);
        public void HidePayout() => Display.HidePayout();
        public void ShowGameOver(int reachedLevelIndex) => Display.ShowGameOver(reachedLevelIndex);

        public void ConfigureLifelines(LifelineDto[] lifelines) => Display.ConfigureLifelines(lifelines);
        public void SetLifelineUsed(string lifelineCode, bool used) => Display.SetLifelineUsed(lifelineCode, used);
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
        public void SetQuestionAmountShellVisible(bool visible)
        {
            // Host: Betrag laeuft auf dem WinForms-Monitor (AudienceVotingService), nicht hier.
        }

        public void SetQuestionAmountText(string amountText)
        {
            // Host: kein WPF-Betrag.
        }

        /// <summary>
        /// A null result is ignored.
        /// </summary>
        public void SpeakPhone(PhoneResult phone)
        {
            if (phone == null)
                return;
            // OutputMode is preferred over Mode, then trimmed and lower-cased, e.g. " Live "
            // becomes "live" and the method returns without speaking; any other value, including
            // empty, is passed to Display.SpeakPhone.
            var outputMode = (phone.OutputMode ?? phone.Mode ?? string.Empty).Trim().ToLowerInvariant();
            if (outputMode is "human" or "live" or "audio" or "acoustic")
                return;
            Display.SpeakPhone(phone);
        }

        /// <summary>
        /// Forwarded unchanged; this and HidePhoneContactPicker have no host-specific handling.
        /// </summary>
        public void ShowPhoneContactPicker(System.Collections.Generic.IReadOnlyList<PhoneContactDisplay> contacts)
            => Display.ShowPhoneContactPicker(contacts);

        public void HidePhoneContactPicker() => Display.HidePhoneContactPicker();
    }
}
