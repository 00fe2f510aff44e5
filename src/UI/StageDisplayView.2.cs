/*
 * Adapts one GameBoard to the presenter's view interfaces for a single ScreenRole, so the same
 * calls can drive separate host, candidate and audience boards. Most members forward unchanged.
 * The rest filter by role, either dropping calls for screens that should not show them or swapping
 * in a role-specific board method. The role is fixed at construction, so each screen needs its own
 * instance. The class holds no state beyond the board and the role.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Bildschirm-Synchronisation: je <see cref="ScreenRole"/> ein echtes
    /// <see cref="GameBoard"/> — alle Zustände wie im klassischen Multi-Screen-Layout.
    /// </summary>
    public sealed class StageDisplayView
        : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView, IAdBreakHintView
    {
        private readonly GameBoard _board;
        private readonly ScreenRole _role;

        public StageDisplayView(GameBoard board, ScreenRole role)
        {
            _board = board;
            _role = role;
        }

        public void ShowLoading(string text) => _board.ShowLoading(text);
        public void HideLoading() => _board.HideLoading();
        public void ShowError(string message) => _board.ShowError(message);
        public void ResetUIToMainMenu() => _board.ResetUIToMainMenu();
        public void ResetQuestionAndAnswersVisual() => _board.ResetQuestionAndAnswersVisual();
        public void DisableAllInputs() => _board.DisableAllInputs();
        public void EnableAnswerInputs(bool enabled) => _board.EnableAnswerInputs(enabled);

        public void BindQuestion(Question question, int levelIndex) => _board.BindQuestion(question, levelIndex);
        public void UpdateRevealState(int step) => _board.UpdateRevealState(step);
        public void MarkAnswerLocked(int answerIndex) => _board.MarkAnswerLocked(answerIndex);
        public void RevealCorrectAnswer(int answerIndex) => _board.RevealCorrectAnswer(answerIndex);
        public void RevealWrongAnswer(int answerIndex) => _board.RevealWrongAnswer(answerIndex);
        public void ApplyEliminatedAnswers(int[] eliminatedIndices) => _board.ApplyEliminatedAnswers(eliminatedIndices);

        public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => _board.ConfigureMoneyLadder(ladder);
        public void HighlightMoneyLadderLevel(int levelIndex) => _board.HighlightMoneyLadderLevel(levelIndex);

        public void SetMoneyLadderVisible(bool visible)
        {
            // The audience board never changes its money ladder visibility through this call.
            if (_role == ScreenRole.Audience)
                return;
            _board.SetMoneyLadderVisible(visible);
        }

        public void SetRulesModeLayout(bool rulesMode) => _board.SetRulesModeLayout(rulesMode);

        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
            => _board.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);

        public void ShowQuestionBoardEmpty() => _board.ShowQuestionBoardEmpty();
        public void TriggerLifelinePing(int zeroBasedIndex) => _board.TriggerLifelinePing(zeroBasedIndex);
        public void ShowClosingBlackScreen() => _board.ShowClosingBlackScreen();

        public void ShowClosingPayoutOverview()
        {
            // Closing payout and contact screens appear only on the audience board; every other
            // role ignores these calls.
            if (_role != ScreenRole.Audience)
                return;
            _board.ShowClosingPayoutOverview();
        }

        public void ShowClosingPayoutForCandidate(string name, string payoutDisplay)
        {
            if (_role != ScreenRole.Audience)
                return;
            _board.ShowClosingPayoutForCandidate(name, payoutDisplay);
        }

        public void ShowClosingContactScreen(string contactInfo)
        {
            if (_role != ScreenRole.Audience)
                return;
            _board.ShowClosingContactScreen(contactInfo);
        }

        public void ShowPayout(int reachedLevelIndex, int payoutAmount)
        {
            if (_role == ScreenRole.Audience)
                return; // Audience-Balken bleibt die Sieg-/Ausstiegsfläche.
            // Every non-audience role passes true as the board's third ShowPayout argument.
            _board.ShowPayout(reachedLevelIndex, payoutAmount, true);
        }

        public void HidePayout()
        {
            // Matches ShowPayout, so hide calls never reach the audience board either.
            if (_role == ScreenRole.Audience)
                return;
            _board.HidePayout();
        }

        public void ShowGameOver(int reachedLevelIndex) => _board.ShowGameOver(reachedLevelIndex);

        public void ConfigureLifelines(LifelineDto[] lifelines) => _board.ConfigureLifelines(lifelines);
        public void SetLifelineUsed(string lifelineCode, bool used) => _board.SetLifelineUsed(lifelineCode, used);
        public void ShowLifelineMessage(string title, string message) => _board.ShowLifelineMessage(title, message);
        public void HideLifelineOverlay() => _board.HideLifelineOverlay();
        public void ShowPersistentOverlay(string title, string message) => _board.ShowPersistentOverlay(title, message);

        public void ShowPhoneAnswerCountdown(int secondsRemaining)
        {
            // The audience board shows its TV countdown variant, while host and candidate boards
            // get the answer countdown. HidePhoneAnswerCountdown is forwarded for every role.
            if (_role == ScreenRole.Audience)
            {
                _board.ShowPhoneTvCountdown(secondsRemaining);
                return;
            }

            _board.ShowPhoneAnswerCountdown(secondsRemaining);
        }

        public void HidePhoneAnswerCountdown() => _board.HidePhoneAnswerCountdown();

        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload)
        {
            // Only the audience board receives the payload, which matches the TV countdown it
            // alone shows above.
            if (_role != ScreenRole.Audience)
                return;
            _board.SyncPhoneTvCountdownContext(payload);
        }

        public void SetQuestionAmountShellVisible(bool visible)
        {
            // Non-audience boards are always forced hidden, whatever is requested; a host call
            // with true still passes false.
            if (_role != ScreenRole.Audience)
            {
                _board.SetQuestionAmountShellVisible(false);
                return;
            }
            _board.SetQuestionAmountShellVisible(visible);
        }

        public void SetQuestionAmountText(string amountText)
        {
            if (_role != ScreenRole.Audience)
            {
                // Non-audience boards get null, which clears the amount text instead of showing
                // it.
                _board.SetQuestionAmountText(null);
                return;
            }
            _board.SetQuestionAmountText(amountText);
        }

        // Werbepause: Countdown nur auf der Host-Tafel.
        public void ShowAdBreakCountdown(int secondsRemaining)
        {
            if (_role != ScreenRole.Host)
                return;
            // The ad break reuses the phone answer countdown display, so on the host board
            // HideAdBreakCountdown also hides a running phone countdown.
            _board.ShowPhoneAnswerCountdown(secondsRemaining);
        }

        public void HideAdBreakCountdown()
        {
            if (_role != ScreenRole.Host)
                return;
            _board.HidePhoneAnswerCountdown();
        }

        public void SpeakPhone(PhoneResult phone)
        {
            if (phone == null)
                return;
            // The mode comes from OutputMode, else Mode, else text, and is trimmed and lowercased.
            // For example, OutputMode null with Mode " Live " gives live, which returns without
            // speaking on any screen.
            string outM = (phone.OutputMode ?? phone.Mode ?? "text").Trim().ToLowerInvariant();
            bool humanIsLive = outM == "human"
                               || outM == "live"
                               || outM == "audio"
                               || outM == "acoustic";
            if (humanIsLive)
                return;
            // The remaining modes are spoken only by the host board.
            if (_role != ScreenRole.Host)
                return;

            _board.SpeakPhone(phone);
        }

        public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts)
        {
            // Forwarded to every role without filtering.
            _board.ShowPhoneContactPicker(contacts);
        }

        public void HidePhoneContactPicker() => _board.HidePhoneContactPicker();

        /// <summary>
        /// The board is told whether this is the host screen.
        /// </summary>
        public void ShowAudiencePanel() => _board.ShowAudiencePanel(_role == ScreenRole.Host);
        public void HideAudiencePanel() => _board.HideAudiencePanel();
        public void StartAudienceVotingAnimation(AudienceResult result) => _board.StartAudienceVotingAnimation(result);
        public void FinalizeAudienceResult(AudienceResult result) => _board.FinalizeAudienceResult(result);

        // IHostModeratorInfoView – wie klassisches Multi-Screen: nur das Host-Fenster.
        public void SetAudienceModeratorPrimaryInfo(string message)
        {
            // Primary info reaches the host only, while the secondary info below also reaches the
            // candidate board.
            if (_role != ScreenRole.Host)
                return;
            _board.SetAudienceModeratorInfo(message);
        }

        public void SetAudienceModeratorSecondaryInfo(string message)
        {
            if (_role == ScreenRole.Audience)
                return;
            _board.SetAudienceModeratorSecondaryInfo(message);
        }

        public void ClearAudienceModeratorInfo()
        {
            if (_role == ScreenRole.Audience)
                return;
            // Clearing applies to every non-audience role and writes empty strings to both the
            // primary and the secondary info.
            _board.SetAudienceModeratorInfo(string.Empty);
            _board.SetAudienceModeratorSecondaryInfo(string.Empty);
        }

        // IAudienceAdBreakView: nur das Publikumsfenster.
        public void ShowAudienceAdQuestion(AdBreakResult ad)
        {
            if (_role != ScreenRole.Audience)
                return;
            _board.ShowAudienceAdQuestion(ad);
        }

        public void HideAudienceAdQuestion()
        {
            if (_role != ScreenRole.Audience)
                return;
            _board.HideAudienceAdQuestion();
        }

        public Task PlayAudienceAdVideoAsync(AdBreakResult ad)
        {
            // Other roles get a task that has already completed, so awaiting it on a non-audience
            // view continues at once.
            if (_role != ScreenRole.Audience)
                return Task.CompletedTask;
            return _board.PlayAudienceAdVideoAsync(ad);
        }

        public void HideAudienceAdVideo()
        {
            if (_role != ScreenRole.Audience)
                return;
            _board.HideAudienceAdVideo();
        }

        /// <summary>Kandidat: kurzer Hinweis auf der Fragetafel.</summary>
        public void ShowAdBreakHint(string text)
        {
            // Ad break hints appear only on the candidate board.
            if (_role != ScreenRole.Candidate)
                return;
            _board.ShowAdBreakHint(text);
        }

        public void HideAdBreakHint()
        {
            if (_role != ScreenRole.Candidate)
                return;
            _board.HideAdBreakHint();
        }
    }
}
