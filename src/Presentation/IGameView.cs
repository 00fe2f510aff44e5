/*
 * Declares the display operations that can be called on a game screen: loading and error states,
 * question binding and answer reveals, the money ladder, lifeline overlays, the audience and phone
 * panels, and payout and game-over screens. The interface holds no state of its own.
 */
using System.Collections.Generic;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;

namespace WerWirdMillionaer.Presentation;

public interface IGameView
{
    void ShowLoading(string text);
    void HideLoading();
    void ShowError(string message);
    void ResetUIToMainMenu();
    void ResetQuestionAndAnswersVisual();
    void DisableAllInputs();
    void EnableAnswerInputs(bool enabled);
    void BindQuestion(Question question, int levelIndex);
    void UpdateRevealState(int step);
    void MarkAnswerLocked(int answerIndex);
    void RevealCorrectAnswer(int answerIndex);
    void RevealWrongAnswer(int answerIndex);
    void ApplyEliminatedAnswers(int[] eliminatedIndices);
    void ConfigureMoneyLadder(MoneyLadderLevel[] ladder);
    void HighlightMoneyLadderLevel(int levelIndex);
    void SetMoneyLadderVisible(bool visible);
    void SetRulesModeLayout(bool rulesMode);
    /// <summary>
    /// One call carries both the visibility flag and the level range with its label, so the overlay
    /// is shown or hidden through this single method.
    /// </summary>
    void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label);
    void ShowQuestionBoardEmpty();
    /// <summary>
    /// Here a lifeline is picked by its zero-based position. SetLifelineUsed instead takes the
    /// lifeline's string code.
    /// </summary>
    void TriggerLifelinePing(int zeroBasedIndex);
    void ShowPayout(int reachedLevelIndex, int payoutAmount);
    void HidePayout();
    void ShowGameOver(int reachedLevelIndex);
    void ShowClosingBlackScreen();
    void ConfigureLifelines(LifelineDto[] lifelines);
    void SetLifelineUsed(string lifelineCode, bool used);
    void ShowLifelineMessage(string title, string message);
    void HideLifelineOverlay();
    void ShowPersistentOverlay(string title, string message);
    void ShowAudiencePanel();
    void StartAudienceVotingAnimation(AudienceResult result);
    void FinalizeAudienceResult(AudienceResult result);
    void HideAudiencePanel();
    void ShowPhoneAnswerCountdown(int secondsRemaining);
    void HidePhoneAnswerCountdown();
    void SetQuestionAmountShellVisible(bool visible);
    void SetQuestionAmountText(string amountText);
    void SpeakPhone(PhoneResult phone);
    void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts);
    void HidePhoneContactPicker();

    /// <summary>
    /// Call on UI thread right before <see cref="SpeakPhone"/> so TV talk countdown knows question/answers.
    /// </summary>
    void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload)
    {
    }
}
