/*
 * Fans game-view calls out to two displays, a contestant view and an audience view, so the game
 * logic drives both through one IGameView. Most members forward the same call to both views in a
 * fixed order. Ad-break content and the phone TV countdown context go only to the audience view,
 * while ad-break hints and secondary moderator info go only to the contestant view. The optional
 * roles are detected once in the constructor by type checks, and calls for a role that no view
 * takes are dropped.
 */
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Teilt Spiel-Ereignisse zwischen Contestant- und Publikumsdisplay.</summary>
public sealed class SinglePlayerGameView : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView, IAdBreakHintView
{
    /// <summary>
    /// Holds exactly two views: index 0 is the contestant display and index 1 the audience display,
    /// and the index-based routing below relies on this order.
    /// </summary>
    private readonly IReadOnlyList<IGameView> _views;
    /// <summary>
    /// Null when the audience view does not implement IAudienceAdBreakView, which turns the
    /// ad-break methods into no-ops.
    /// </summary>
    private readonly IAudienceAdBreakView? _audienceAdBreakView;
    /// <summary>
    /// Null when the contestant view does not implement IAdBreakHintView, which turns the hint
    /// methods into no-ops.
    /// </summary>
    private readonly IAdBreakHintView? _contestantHintView;

    public SinglePlayerGameView(IGameView contestant, IGameView audience)
    {
        _views = [contestant, audience];
        _audienceAdBreakView = audience as IAudienceAdBreakView;
        _contestantHintView = contestant as IAdBreakHintView;
    }

    /// <summary>
    /// Calls the contestant view before the audience view; an exception from the first stops the
    /// call from reaching the second.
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
    /// Both views receive the same array instance, not separate copies.
    /// </summary>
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
    /// The countdown for each view goes through GameplayCountdownRouter instead of a direct call on
    /// the view.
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
    /// Only the audience display, the second view, receives the phone TV countdown context.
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
    }

    public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) => ForEach(v => v.ShowPhoneContactPicker(contacts));
    public void HidePhoneContactPicker() => ForEach(v => v.HidePhoneContactPicker());

    public void ShowAdBreakCountdown(int secondsRemaining)
    {
    }

    public void HideAdBreakCountdown()
    {
    }

    public void ShowClosingBlackScreen() => ForEach(v => v.ShowClosingBlackScreen());

    public void ShowAudienceAdQuestion(AdBreakResult ad) => _audienceAdBreakView?.ShowAudienceAdQuestion(ad);
    public void HideAudienceAdQuestion() => _audienceAdBreakView?.HideAudienceAdQuestion();
    /// <summary>
    /// Returns a completed task when there is no audience ad-break view, so awaiting callers
    /// continue immediately.
    /// </summary>
    public Task PlayAudienceAdVideoAsync(AdBreakResult ad) => _audienceAdBreakView?.PlayAudienceAdVideoAsync(ad) ?? Task.CompletedTask;
    public void HideAudienceAdVideo() => _audienceAdBreakView?.HideAudienceAdVideo();

    public void SetAudienceModeratorPrimaryInfo(string message)
    {
    }

    /// <summary>
    /// Goes to the contestant view only, and only if it implements IHostModeratorInfoView;
    /// otherwise the message is dropped.
    /// </summary>
    public void SetAudienceModeratorSecondaryInfo(string message)
    {
        if (_views.Count > 0 && _views[0] is IHostModeratorInfoView host)
            host.SetAudienceModeratorSecondaryInfo(message);
    }

    public void ClearAudienceModeratorInfo()
    {
        // Clears the info on the contestant view under the same type check as the secondary info
        // above.
        if (_views.Count > 0 && _views[0] is IHostModeratorInfoView host)
            host.ClearAudienceModeratorInfo();
    }

    /// <summary>
    /// Hints appear only on the contestant display, and the audience view never receives them.
    /// </summary>
    public void ShowAdBreakHint(string text)
    {
        _contestantHintView?.ShowAdBreakHint(text);
    }

    public void HideAdBreakHint()
    {
        _contestantHintView?.HideAdBreakHint();
    }
}
