/*
 * Sends display commands to three views (host, contestant and audience), so the presentation code
 * only ever talks to one IGameView. Most calls reach all three through ForEach. Lifeline messages
 * and overlays, phone speech, the contact picker, ad-break countdowns and moderator info go only
 * to the host. The phone TV context goes only to the audience, as do ad-break questions and videos
 * when the audience implements IAudienceAdBreakView. Optional interfaces are checked by type
 * tests, so a view that lacks one is skipped without error and the caller is not told.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Delegiert alle Anzeigebefehle an alle registrierten Ausgabefenster.
    /// Der Präsentationskern bleibt dadurch vollständig unabhängig von der Anzahl der Fenster.
    /// </summary>
    public sealed class MultiGameView : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView
    {
        /// <summary>
        /// The order host, contestant, audience is the order in which ForEach calls the views.
        /// </summary>
        private readonly IReadOnlyList<IGameView> _views;
        private readonly IGameView _host;
        private readonly IGameView _contestant;
        private readonly IGameView _audience;
        /// <summary>
        /// Resolved once in the constructor; it is null when the audience view does not implement
        /// IAudienceAdBreakView, which turns every ad-break question and video call into a no-op.
        /// </summary>
        private readonly IAudienceAdBreakView? _audienceAdBreakView;

        public MultiGameView(IGameView host, IGameView contestant, IGameView audience)
        {
            _host = host;
            _contestant = contestant;
            _audience = audience;
            _views = new IGameView[] { host, contestant, audience };
            _audienceAdBreakView = audience as IAudienceAdBreakView;
        }

        /// <summary>
        /// Calls the views one after another on the calling thread; if one throws, the views after
        /// it in the list do not receive that command.
        /// </summary>
        private void ForEach(System.Action<IGameView> action)
        {
            foreach (var view in _views)
            {
                action(view);
            }
        }

        /// <summary>
        /// Loading, error and reset commands go to every view, so all windows show the same loading
        /// or error state.
        /// </summary>
        public void ShowLoading(string text) => ForEach(v => v.ShowLoading(text));
        public void HideLoading() => ForEach(v => v.HideLoading());
        public void ShowError(string message) => ForEach(v => v.ShowError(message));
        public void ResetUIToMainMenu() => ForEach(v => v.ResetUIToMainMenu());
        public void ResetQuestionAndAnswersVisual() => ForEach(v => v.ResetQuestionAndAnswersVisual());
        public void DisableAllInputs() => ForEach(v => v.DisableAllInputs());
        public void EnableAnswerInputs(bool enabled) => ForEach(v => v.EnableAnswerInputs(enabled));
        /// <summary>
        /// Question binding, reveal and elimination steps reach every view with identical
        /// arguments, so all three windows pass through the same states in the same order.
        /// </summary>
        public void BindQuestion(Question question, int levelIndex) => ForEach(v => v.BindQuestion(question, levelIndex));
        public void UpdateRevealState(int step) => ForEach(v => v.UpdateRevealState(step));
        public void MarkAnswerLocked(int answerIndex) => ForEach(v => v.MarkAnswerLocked(answerIndex));
        public void RevealCorrectAnswer(int answerIndex) => ForEach(v => v.RevealCorrectAnswer(answerIndex));
        public void RevealWrongAnswer(int answerIndex) => ForEach(v => v.RevealWrongAnswer(answerIndex));
        public void ApplyEliminatedAnswers(int[] eliminatedIndices) => ForEach(v => v.ApplyEliminatedAnswers(eliminatedIndices));
        public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => ForEach(v => v.ConfigureMoneyLadder(ladder));
        public void HighlightMoneyLadderLevel(int levelIndex) => ForEach(v => v.HighlightMoneyLadderLevel(levelIndex));
        public void SetMoneyLadderVisible(bool visible) => ForEach(v => v.SetMoneyLadderVisible(visible));
        public void SetRulesModeLayout(bool rulesMode) => ForEach(v => v.SetRulesModeLayout(rulesMode));
        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
            => ForEach(v => v.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label));
        public void ShowQuestionBoardEmpty() => ForEach(v => v.ShowQuestionBoardEmpty());
        /// <summary>
        /// Lifeline pings use a zero-based position, whereas SetLifelineUsed identifies a lifeline
        /// by its code.
        /// </summary>
        public void TriggerLifelinePing(int zeroBasedIndex) => ForEach(v => v.TriggerLifelinePing(zeroBasedIndex));
        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => ForEach(v => v.ShowPayout(reachedLevelIndex, payoutAmount));
        public void HidePayout() => ForEach(v => v.HidePayout());
        public void ShowGameOver(int reachedLevelIndex) => ForEach(v => v.ShowGameOver(reachedLevelIndex));
        public void ConfigureLifelines(LifelineDto[] lifelines) => ForEach(v => v.ConfigureLifelines(lifelines));
        public void SetLifelineUsed(string lifelineCode, bool used) => ForEach(v => v.SetLifelineUsed(lifelineCode, used));
        /// <summary>
        /// Lifeline messages and overlays appear only on the host view; the contestant and audience
        /// windows are not updated.
        /// </summary>
        public void ShowLifelineMessage(string title, string message) => _host.ShowLifelineMessage(title, message);
        public void ShowPersistentOverlay(string title, string message) => _host.ShowPersistentOverlay(title, message);
        public void HideLifelineOverlay() => _host.HideLifelineOverlay();
        public void ShowAudiencePanel() => ForEach(v => v.ShowAudiencePanel());
        public void StartAudienceVotingAnimation(AudienceResult result) => ForEach(v => v.StartAudienceVotingAnimation(result));
        public void FinalizeAudienceResult(AudienceResult result) => ForEach(v => v.FinalizeAudienceResult(result));
        public void HideAudiencePanel() => ForEach(v => v.HideAudiencePanel());
        /// <summary>
        /// Each view is handed to GameplayCountdownRouter one by one, in the host, contestant,
        /// audience order, rather than through a method on the view itself.
        /// </summary>
        public void ShowPhoneAnswerCountdown(int secondsRemaining)
        {
            GameplayCountdownRouter.Show(_host, secondsRemaining);
            GameplayCountdownRouter.Show(_contestant, secondsRemaining);
            GameplayCountdownRouter.Show(_audience, secondsRemaining);
        }
        public void HidePhoneAnswerCountdown()
        {
            GameplayCountdownRouter.Hide(_host);
            GameplayCountdownRouter.Hide(_contestant);
            GameplayCountdownRouter.Hide(_audience);
        }
        /// <summary>
        /// Only the audience view receives the phone payload.
        /// </summary>
        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload) => _audience.SyncPhoneTvCountdownContext(payload);
        public void SetQuestionAmountShellVisible(bool visible) => ForEach(v => v.SetQuestionAmountShellVisible(visible));
        public void SetQuestionAmountText(string amountText) => ForEach(v => v.SetQuestionAmountText(amountText));
        public void ShowAdBreakCountdown(int secondsRemaining)
        {
            // Ad-break countdowns appear only when the host view also implements
            // IStageDisplayView; otherwise the call does nothing.
            if (_host is IStageDisplayView stage)
            {
                stage.ShowAdBreakCountdown(secondsRemaining);
            }
        }
        public void HideAdBreakCountdown()
        {
            if (_host is IStageDisplayView stage)
            {
                stage.HideAdBreakCountdown();
            }
        }
        public void ShowClosingBlackScreen() => ForEach(v => v.ShowClosingBlackScreen());
        /// <summary>
        /// Phone speech and the contact picker run only on the host view.
        /// </summary>
        public void SpeakPhone(PhoneResult phone) => _host.SpeakPhone(phone);
        public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) => _host.ShowPhoneContactPicker(contacts);
        public void HidePhoneContactPicker() => _host.HidePhoneContactPicker();

        public void ShowAudienceAdQuestion(AdBreakResult ad) => _audienceAdBreakView?.ShowAudienceAdQuestion(ad);
        public void HideAudienceAdQuestion() => _audienceAdBreakView?.HideAudienceAdQuestion();
        /// <summary>
        /// When the audience view cannot play ads, a completed task is returned so that awaiting
        /// callers continue at once.
        /// </summary>
        public Task PlayAudienceAdVideoAsync(AdBreakResult ad) => _audienceAdBreakView?.PlayAudienceAdVideoAsync(ad) ?? Task.CompletedTask;
        public void HideAudienceAdVideo() => _audienceAdBreakView?.HideAudienceAdVideo();
        public void SetAudienceModeratorPrimaryInfo(string message)
        {
            // Moderator texts go to the host, and only if it implements IHostModeratorInfoView;
            // despite the method names, the audience view never receives them.
            if (_host is IHostModeratorInfoView info)
            {
                info.SetAudienceModeratorPrimaryInfo(message);
            }
        }
        public void SetAudienceModeratorSecondaryInfo(string message)
        {
            if (_host is IHostModeratorInfoView info)
            {
                info.SetAudienceModeratorSecondaryInfo(message);
            }
        }
        public void ClearAudienceModeratorInfo()
        {
            if (_host is IHostModeratorInfoView info)
            {
                info.ClearAudienceModeratorInfo();
            }
        }
    }
}
