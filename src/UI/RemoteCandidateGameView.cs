/*
 * Presents two stage displays, the contestant's and the audience's, as one view, so game logic can
 * drive both with a single call. Most IGameView calls reach both through ForEach, contestant
 * first, then audience. Ad-break countdowns and hints go only to the contestant. The ad question,
 * the ad video and the phone TV countdown context go only to the audience. Optional roles are
 * detected once in the constructor by type tests, and when a display lacks one, the matching calls
 * do nothing.
 */
using System.Collections.Generic;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Fans out visual changes to both the remote Kandidat (contestant) display and the
    /// audience stage view. Ad-break countdowns and hints go to the contestant only,
    /// the ad question and video to the audience only.
    /// </summary>
    public sealed class RemoteCandidateGameView : IStageDisplayView, IGameView, IAudienceAdBreakView, IAdBreakHintView
    {
        /// <summary>
        /// A fixed two-entry list in the order contestant, audience; every fanned-out call reaches
        /// the displays in that order.
        /// </summary>
        private readonly IReadOnlyList<IGameView> _views;
        private readonly IStageDisplayView _contestantDisplay;
        private readonly IStageDisplayView _audienceDisplay;
        /// <summary>
        /// Null when the audience display does not implement IAudienceAdBreakView; the ad question
        /// and ad video calls then do nothing.
        /// </summary>
        private readonly IAudienceAdBreakView? _audienceAdBreakView;
        /// <summary>
        /// Null when the contestant display does not implement IAdBreakHintView, which makes
        /// ShowAdBreakHint and HideAdBreakHint do nothing.
        /// </summary>
        private readonly IAdBreakHintView? _contestantHintView;

        /// <summary>
        /// Both displays are stored directly and also placed in an IGameView array, so each must be
        /// usable as an IGameView; the optional interfaces are resolved once here, not on every
        /// call.
        /// </summary>
        public RemoteCandidateGameView(IStageDisplayView contestant, IStageDisplayView audience)
        {
            _contestantDisplay = contestant;
            _audienceDisplay = audience;
            _audienceAdBreakView = audience as IAudienceAdBreakView;
            _contestantHintView = contestant as IAdBreakHintView;
            _views = new IGameView[] { contestant, audience };
        }

        /// <summary>
        /// There is no try/catch, so if the contestant's call throws, the audience display never
        /// receives it and the exception reaches the caller.
        /// </summary>
        private void ForEach(System.Action<IGameView> action)
        {
            foreach (var view in _views)
                action(view);
        }

        public void ShowLoading(string text) => ForEach(v => v.ShowLoading(text));
        public void HideLoading() => ForEach(v => v.HideLoading());
        public void ShowError(string message) => ForEach(v => v.ShowError(message));
        public void ResetUIToMainMenu() => ForEach(v => v.ResetUIToMainMenu());
        public void ResetQuestionAndAnswersVisual() => ForEach(v => v.ResetQuestionAndAnswersVisual());
        public void DisableAllInputs() => ForEach(v => v.DisableAllInputs());
        public void EnableAnswerInputs(bool enabled) => ForEach(v => v.EnableAnswerInputs(enabled));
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
        public void TriggerLifelinePing(int zeroBasedIndex) => ForEach(v => v.TriggerLifelinePing(zeroBasedIndex));
        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => ForEach(v => v.ShowPayout(reachedLevelIndex, payoutAmount));
        public void HidePayout() => ForEach(v => v.HidePayout());
        public void ShowGameOver(int reachedLevelIndex) => ForEach(v => v.ShowGameOver(reachedLevelIndex));
        public void ShowClosingBlackScreen() => ForEach(v => v.ShowClosingBlackScreen());

        public void ConfigureLifelines(LifelineDto[] lifelines) => ForEach(v => v.ConfigureLifelines(lifelines));
        public void SetLifelineUsed(string lifelineCode, bool used) => ForEach(v => v.SetLifelineUsed(lifelineCode, used));
        public void ShowLifelineMessage(string title, string message) => ForEach(v => v.ShowLifelineMessage(title, message));
        public void ShowPersistentOverlay(string title, string message) => ForEach(v => v.ShowPersistentOverlay(title, message));
        public void HideLifelineOverlay() => ForEach(v => v.HideLifelineOverlay());
        public void ShowAudiencePanel() => ForEach(v => v.ShowAudiencePanel());
        public void StartAudienceVotingAnimation(AudienceResult r) => ForEach(v => v.StartAudienceVotingAnimation(r));
        public void FinalizeAudienceResult(AudienceResult r) => ForEach(v => v.FinalizeAudienceResult(r));
        public void HideAudiencePanel() => ForEach(v => v.HideAudiencePanel());

        /// <summary>
        /// The phone countdown goes through GameplayCountdownRouter for each view instead of
        /// calling a view method directly, so both displays get the router's handling.
        /// </summary>
        public void ShowPhoneAnswerCountdown(int secondsRemaining)
        {
            foreach (var view in _views)
                GameplayCountdownRouter.Show(view, secondsRemaining);
        }

        public void HidePhoneAnswerCountdown()
        {
            foreach (var view in _views)
                GameplayCountdownRouter.Hide(view);
        }
        public void SetQuestionAmountShellVisible(bool visible) => ForEach(v => v.SetQuestionAmountShellVisible(visible));
        public void SetQuestionAmountText(string amountText) => ForEach(v => v.SetQuestionAmountText(amountText));

        public void SpeakPhone(PhoneResult phone)
        {
            ForEach(v => v.SpeakPhone(phone));
        }

        public void ShowPhoneContactPicker(System.Collections.Generic.IReadOnlyList<PhoneContactDisplay> contacts) =>
            ForEach(v => v.ShowPhoneContactPicker(contacts));

        public void HidePhoneContactPicker() => ForEach(v => v.HidePhoneContactPicker());

        /// <summary>
        /// Contestant only; the audience display never receives the ad-break countdown.
        /// </summary>
        public void ShowAdBreakCountdown(int secondsRemaining) =>
            _contestantDisplay.ShowAdBreakCountdown(secondsRemaining);

        public void HideAdBreakCountdown() => _contestantDisplay.HideAdBreakCountdown();

        /// <summary>
        /// The ad question is shown on the audience display only; the contestant display gets
        /// nothing.
        /// </summary>
        public void ShowAudienceAdQuestion(AdBreakResult ad) =>
            _audienceAdBreakView?.ShowAudienceAdQuestion(ad);

        public void HideAudienceAdQuestion() => _audienceAdBreakView?.HideAudienceAdQuestion();

        /// <summary>
        /// Returns a completed task when the audience display has no ad-break role, so callers can
        /// always await the result.
        /// </summary>
        public System.Threading.Tasks.Task PlayAudienceAdVideoAsync(AdBreakResult ad) =>
            _audienceAdBreakView?.PlayAudienceAdVideoAsync(ad) ?? System.Threading.Tasks.Task.CompletedTask;

        public void HideAudienceAdVideo() => _audienceAdBreakView?.HideAudienceAdVideo();

        /// <summary>
        /// Hints go to the contestant display alone.
        /// </summary>
        public void ShowAdBreakHint(string text) => _contestantHintView?.ShowAdBreakHint(text);

        public void HideAdBreakHint() => _contestantHintView?.HideAdBreakHint();

        /// <summary>
        /// Only the audience display receives the phone TV countdown context; the contestant
        /// display is not synchronized.
        /// </summary>
        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload) =>
            _audienceDisplay.SyncPhoneTvCountdownContext(payload);
    }
}
