/*
 * Sends one set of game-view calls to both a contestant view and an audience view, so both screens
 * show the same game state. Most members loop over the two views in order, contestant first. The
 * rest pick one side: the phone TV countdown context and the ad-break calls go only to the
 * audience view, while moderator secondary info and ad-break hints go only to the contestant view.
 * The phone countdown is shown and hidden through GameplayCountdownRouter for each view. Phone
 * speech, the ad-break countdown and primary moderator info are not forwarded to either view.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WerWirdMillionaer;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>Spiegelt die UI an alle registrierten Rollen (z. B. Spieler + Zuschauer).</summary>
    public sealed class SinglePlayerGameView : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView, IAdBreakHintView
    {
        /// <summary>
        /// The order is fixed: index 0 is the contestant view and index 1 the audience view, and
        /// the index-based members below rely on this.
        /// </summary>
        private readonly IReadOnlyList<IGameView> _views;
        /// <summary>
        /// Cast once at construction; it is null when the audience view lacks the ad-break
        /// interface, which makes every audience ad-break call a no-op.
        /// </summary>
        private readonly IAudienceAdBreakView? _audienceAdBreakView;
        /// <summary>
        /// Also cast once; it is null when the contestant view lacks IAdBreakHintView, which makes
        /// the hint calls no-ops.
        /// </summary>
        private readonly IAdBreakHintView? _contestantHintView;

        public SinglePlayerGameView(IGameView contestant, IGameView audience)
        {
            // Always two entries, contestant then audience.
            _views = new[] { contestant, audience };
            _audienceAdBreakView = audience as IAudienceAdBreakView;
            _contestantHintView = contestant as IAdBreakHintView;
        }

        /// <summary>
        /// Views are called in array order, so the contestant screen updates before the audience
        /// screen. If the first view throws, the second is not called.
        /// </summary>
        private void ForEach(Action<IGameView> action)
        {
            foreach (var v in _views)
                action(v);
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
        /// <summary>
        /// Both views receive the same array instance.
        /// </summary>
        public void ApplyEliminatedAnswers(int[] eliminatedIndices) => ForEach(v => v.ApplyEliminatedAnswers(eliminatedIndices));
        public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => ForEach(v => v.ConfigureMoneyLadder(ladder));
        public void HighlightMoneyLadderLevel(int levelIndex) => ForEach(v => v.HighlightMoneyLadderLevel(levelIndex));
        public void SetMoneyLadderVisible(bool visible) => ForEach(v => v.SetMoneyLadderVisible(visible));
        public void SetRulesModeLayout(bool rulesMode) => ForEach(v => v.SetRulesModeLayout(rulesMode));
        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label) =>
            ForEach(v => v.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label));
        public void ShowQuestionBoardEmpty() => ForEach(v => v.ShowQuestionBoardEmpty());
        public void TriggerLifelinePing(int zeroBasedIndex) => ForEach(v => v.TriggerLifelinePing(zeroBasedIndex));
        public void ShowPayout(int reachedLevelIndex, int payoutAmount) => ForEach(v => v.ShowPayout(reachedLevelIndex, payoutAmount));
        public void HidePayout() => ForEach(v => v.HidePayout());
        public void ShowGameOver(int reachedLevelIndex) => ForEach(v => v.ShowGameOver(reachedLevelIndex));
        public void ConfigureLifelines(LifelineDto[] lifelines) => ForEach(v => v.ConfigureLifelines(lifelines));
        public void SetLifelineUsed(string lifelineCode, bool used) => ForEach(v => v.SetLifelineUsed(lifelineCode, used));
        public void ShowLifelineMessage(string title, string message) => ForEach(v => v.ShowLifelineMessage(title, message));
        public void ShowPersistentOverlay(string title, string message) => ForEach(v => v.ShowPersistentOverlay(title, message));
        public void HideLifelineOverlay() => ForEach(v => v.HideLifelineOverlay());
        public void ShowAudiencePanel() => ForEach(v => v.ShowAudiencePanel());
        public void StartAudienceVotingAnimation(AudienceResult result) => ForEach(v => v.StartAudienceVotingAnimation(result));
        public void FinalizeAudienceResult(AudienceResult result) => ForEach(v => v.FinalizeAudienceResult(result));
        public void HideAudiencePanel() => ForEach(v => v.HideAudiencePanel());
        /// <summary>
        /// Bypasses ForEach because GameplayCountdownRouter receives each view itself rather than a
        /// method to call on it.
        /// </summary>
        public void ShowPhoneAnswerCountdown(int secondsRemaining)
        {
            foreach (var v in _views)
                GameplayCountdownRouter.Show(v, secondsRemaining);
        }

        public void HidePhoneAnswerCountdown()
        {
            foreach (var v in _views)
                GameplayCountdownRouter.Hide(v);
        }

        /// <summary>
        /// Only the audience view receives the TV countdown context; the contestant view is
        /// skipped.
        /// </summary>
        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload)
        {
            if (_views.Count > 1)
                _views[1].SyncPhoneTvCountdownContext(payload);
        }

        public void SetQuestionAmountShellVisible(bool visible) => ForEach(v => v.SetQuestionAmountShellVisible(visible));
        public void SetQuestionAmountText(string amountText) => ForEach(v => v.SetQuestionAmountText(amountText));
        public void SpeakPhone(PhoneResult phone)
        {
            // Telefon-Audio nur einmal pro Client (Beamer bei Koop, sonst Spieler); sonst doppelt / Pause.
        }
        public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) => ForEach(v => v.ShowPhoneContactPicker(contacts));
        public void HidePhoneContactPicker() => ForEach(v => v.HidePhoneContactPicker());
        public void ShowAdBreakCountdown(int secondsRemaining)
        {
            // Werbepause: Countdown nur am Gerät der Ansagerin (Zuschauer), Spieler: Hinweis + gebundene Ansagerin.
        }

        /// <summary>
        /// Nothing is forwarded here, matching ShowAdBreakCountdown above.
        /// </summary>
        public void HideAdBreakCountdown()
        {
        }

        public void ShowClosingBlackScreen() => ForEach(v => v.ShowClosingBlackScreen());

        /// <summary>
        /// Goes to the audience view only, and does nothing when that view lacks
        /// IAudienceAdBreakView.
        /// </summary>
        public void ShowAudienceAdQuestion(AdBreakResult ad) => _audienceAdBreakView?.ShowAudienceAdQuestion(ad);
        public void HideAudienceAdQuestion() => _audienceAdBreakView?.HideAudienceAdQuestion();
        /// <summary>
        /// Returns a completed task instead of null when there is no ad-break view, so callers can
        /// always await the result.
        /// </summary>
        public Task PlayAudienceAdVideoAsync(AdBreakResult ad) => _audienceAdBreakView?.PlayAudienceAdVideoAsync(ad) ?? Task.CompletedTask;
        public void HideAudienceAdVideo() => _audienceAdBreakView?.HideAudienceAdVideo();

        public void SetAudienceModeratorPrimaryInfo(string message)
        {
            // Oben: weiterhin Zuschauer-UI (via Zuschauer-View). Unten: Ansagerin (SecondaryInfo ist für die Spieler-View gedacht).
        }

        public void SetAudienceModeratorSecondaryInfo(string message)
        {
            // Only the contestant view receives secondary moderator info, and only if it
            // implements IHostModeratorInfoView; the audience view is never asked.
            if (_views.Count > 0 && _views[0] is IHostModeratorInfoView c)
                c.SetAudienceModeratorSecondaryInfo(message);
        }

        public void ClearAudienceModeratorInfo()
        {
            // Clears only the contestant view, the same view that received the secondary info.
            if (_views.Count > 0 && _views[0] is IHostModeratorInfoView c)
                c.ClearAudienceModeratorInfo();
        }

        /// <summary>
        /// Hints go to the contestant view only, and do nothing when it lacks IAdBreakHintView.
        /// </summary>
        public void ShowAdBreakHint(string text) => _contestantHintView?.ShowAdBreakHint(text);
        public void HideAdBreakHint() => _contestantHintView?.HideAdBreakHint();
    }
}
