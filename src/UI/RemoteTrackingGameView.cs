/*
 * Wraps a MultiGameView so that every call still reaches the real display, while selected calls
 * also record what is on screen in a RemoteDisplayState snapshot. Each recording method first
 * delegates to the inner view, then updates the snapshot fields, increments Seq and calls Push.
 * Calls with nothing to record are plain forwards. BindQuestion and ResetUIToMainMenu reset groups
 * of fields, and -1 marks an answer, level or payout level that is not set.
 */
using System;
using System.Linq;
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
    /// Decorator that mirrors the visual state of <see cref="MultiGameView"/>
    /// into a <see cref="RemoteDisplayState"/> snapshot after every visual change.
    /// </summary>
    public sealed class RemoteTrackingGameView : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView
    {
        private readonly MultiGameView _inner;
        private readonly RemoteDisplayStateClient _client;
        /// <summary>
        /// A single mutable snapshot used for the object's whole life; the methods here set Screen
        /// to question, menu, payout or gameover.
        /// </summary>
        private readonly RemoteDisplayState _state = new RemoteDisplayState();

        public RemoteTrackingGameView(MultiGameView inner, RemoteDisplayStateClient client)
        {
            _inner = inner;
            _client = client;
        }

        public void Push()
        {
        }

        /// <summary>
        /// Übernimmt die Session-ID in den Snapshot.
        /// </summary>
        public void BindSession(int sessionId)
        {
            // Non-positive ids are ignored and any earlier session id is kept; unlike the visual
            // methods, this does not increment Seq.
            if (sessionId <= 0)
                return;
            _state.SessionId = sessionId;
            Push();
        }

        // ------------------------------------------------------------------
        // Producer: mirror visual changes after delegating to the real view.
        // ------------------------------------------------------------------

        public void BindQuestion(Question question, int levelIndex)
        {
            // The inner view runs first; if it throws, the snapshot stays unchanged.
            _inner.BindQuestion(question, levelIndex);
            // A new question object copies the displayed fields, so later changes to the Question
            // instance do not reach the snapshot.
            _state.Question = new RemoteDisplayQuestion
            {
                Id = question.Id,
                Text = question.Text,
                A = question.A,
                B = question.B,
                C = question.C,
                D = question.D,
                Level = question.Level
            };
            _state.LevelIndex = levelIndex;
            // A new question clears every per-question marker: reveal step 0, no locked, correct
            // or wrong answer (-1), and no eliminated answers.
            _state.RevealStep = 0;
            _state.LockedAnswer = -1;
            _state.CorrectAnswer = -1;
            _state.WrongAnswer = -1;
            _state.EliminatedAnswers = Array.Empty<int>();
            _state.Screen = "question";
            // Seq rises by one for each recorded change; for example, BindQuestion followed by
            // MarkAnswerLocked moves Seq from n to n+2.
            _state.Seq++;
            Push();
        }

        public void UpdateRevealState(int step)
        {
            _inner.UpdateRevealState(step);
            _state.RevealStep = step;
            _state.Seq++;
            Push();
        }
        public void MarkAnswerLocked(int answerIndex)
        {
            _inner.MarkAnswerLocked(answerIndex);
            _state.LockedAnswer = answerIndex;
            _state.Seq++;
            Push();
        }

        public void RevealCorrectAnswer(int answerIndex)
        {
            _inner.RevealCorrectAnswer(answerIndex);
            _state.CorrectAnswer = answerIndex;
            _state.Seq++;
            Push();
        }

        public void RevealWrongAnswer(int answerIndex)
        {
            _inner.RevealWrongAnswer(answerIndex);
            _state.WrongAnswer = answerIndex;
            _state.Seq++;
            Push();
        }

        public void ApplyEliminatedAnswers(int[] eliminatedIndices)
        {
            _inner.ApplyEliminatedAnswers(eliminatedIndices);
            // A null array is stored as empty; otherwise the caller's array is kept by reference,
            // not copied.
            _state.EliminatedAnswers = eliminatedIndices ?? Array.Empty<int>();
            _state.Seq++;
            Push();
        }

        public void ResetUIToMainMenu()
        {
            _inner.ResetUIToMainMenu();
            // Returns the snapshot to the menu state and clears question, payout, amount text and
            // lifeline fields; SessionId is left as it is.
            _state.Screen = "menu";
            _state.Question = null;
            _state.LevelIndex = -1;
            _state.RevealStep = 0;
            _state.LockedAnswer = -1;
            _state.CorrectAnswer = -1;
            _state.WrongAnswer = -1;
            _state.EliminatedAnswers = Array.Empty<int>();
            _state.PayoutLevel = -1;
            _state.PayoutAmount = 0;
            _state.QuestionAmountText = null;
            _state.LifelinesUsed = Array.Empty<string>();
            _state.Seq++;
            Push();
        }

        public void ShowPayout(int reachedLevelIndex, int payoutAmount)
        {
            // Payout switches Screen to payout but keeps the question fields, so HidePayout can
            // return to the question.
            _inner.ShowPayout(reachedLevelIndex, payoutAmount);
            _state.PayoutLevel = reachedLevelIndex;
            _state.PayoutAmount = payoutAmount;
            _state.Screen = "payout";
            _state.Seq++;
            Push();
        }

        public void HidePayout()
        {
            _inner.HidePayout();
            _state.PayoutLevel = -1;
            _state.PayoutAmount = 0;
            // The screen goes back to question only when a question is bound; otherwise Screen
            // keeps its previous value.
            if (_state.Question != null)
            {
                _state.Screen = "question";
            }
            _state.Seq++;
            Push();
        }

        public void SetLifelineUsed(string lifelineCode, bool used)
        {
            _inner.SetLifelineUsed(lifelineCode, used);
            // Marking a lifeline as used appends its code once and skips duplicates, while
            // unmarking removes every match with ordinal, case-sensitive comparison: with ["a"],
            // ("b", true) gives ["a","b"] and ("a", false) gives [].
            _state.LifelinesUsed = used
                ? (_state.LifelinesUsed.Contains(lifelineCode)
                    ? _state.LifelinesUsed
                    : _state.LifelinesUsed.Append(lifelineCode).ToArray())
                : _state.LifelinesUsed.Where(c => c != lifelineCode).ToArray();
            _state.Seq++;
            Push();
        }

        public void SetQuestionAmountText(string amountText)
        {
            _inner.SetQuestionAmountText(amountText);
            // The text is stored exactly as given; ResetUIToMainMenu sets it back to null.
            _state.QuestionAmountText = amountText;
            _state.Seq++;
            Push();
        }

        // Pure forwards (no extra state to mirror):
        public void ShowLoading(string text) => _inner.ShowLoading(text);
        public void HideLoading() => _inner.HideLoading();
        public void ShowError(string message) => _inner.ShowError(message);
        public void ResetQuestionAndAnswersVisual() => _inner.ResetQuestionAndAnswersVisual();
        public void DisableAllInputs() => _inner.DisableAllInputs();
        public void EnableAnswerInputs(bool enabled) => _inner.EnableAnswerInputs(enabled);
        public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => _inner.ConfigureMoneyLadder(ladder);
        public void HighlightMoneyLadderLevel(int levelIndex) => _inner.HighlightMoneyLadderLevel(levelIndex);
        public void SetMoneyLadderVisible(bool visible) => _inner.SetMoneyLadderVisible(visible);
        public void SetRulesModeLayout(bool rulesMode) => _inner.SetRulesModeLayout(rulesMode);
        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
            => _inner.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
        public void ShowQuestionBoardEmpty() => _inner.ShowQuestionBoardEmpty();
        public void TriggerLifelinePing(int zeroBasedIndex) => _inner.TriggerLifelinePing(zeroBasedIndex);
        public void ShowGameOver(int reachedLevelIndex)
        {
            _inner.ShowGameOver(reachedLevelIndex);
            // LevelIndex is overwritten with the reached level, while the question fields stay
            // set.
            _state.Screen = "gameover";
            _state.LevelIndex = reachedLevelIndex;
            _state.Seq++;
            Push();
        }
        public void ConfigureLifelines(LifelineDto[] lifelines) => _inner.ConfigureLifelines(lifelines);
        public void ShowLifelineMessage(string title, string message) => _inner.ShowLifelineMessage(title, message);
        public void ShowPersistentOverlay(string title, string message) => _inner.ShowPersistentOverlay(title, message);
        public void HideLifelineOverlay() => _inner.HideLifelineOverlay();
        public void ShowAudiencePanel() => _inner.ShowAudiencePanel();
        public void StartAudienceVotingAnimation(AudienceResult r) => _inner.StartAudienceVotingAnimation(r);
        public void FinalizeAudienceResult(AudienceResult r) => _inner.FinalizeAudienceResult(r);
        public void HideAudiencePanel() => _inner.HideAudiencePanel();

        /// <summary>
        /// Phone, ad-break and moderator calls are forwarded without touching the snapshot, so it
        /// does not reflect them.
        /// </summary>
        public void ShowPhoneAnswerCountdown(int secondsRemaining) => _inner.ShowPhoneAnswerCountdown(secondsRemaining);
        public void HidePhoneAnswerCountdown() => _inner.HidePhoneAnswerCountdown();
        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload) => _inner.SyncPhoneTvCountdownContext(payload);
        public void SetQuestionAmountShellVisible(bool visible) => _inner.SetQuestionAmountShellVisible(visible);
        public void SpeakPhone(PhoneResult phone) => _inner.SpeakPhone(phone);
        public void ShowPhoneContactPicker(System.Collections.Generic.IReadOnlyList<PhoneContactDisplay> contacts) => _inner.ShowPhoneContactPicker(contacts);
        public void HidePhoneContactPicker() => _inner.HidePhoneContactPicker();

        public void ShowAdBreakCountdown(int secondsRemaining) => _inner.ShowAdBreakCountdown(secondsRemaining);
        public void HideAdBreakCountdown() => _inner.HideAdBreakCountdown();
        public void ShowClosingBlackScreen() => _inner.ShowClosingBlackScreen();
        public void ShowAudienceAdQuestion(AdBreakResult ad) => _inner.ShowAudienceAdQuestion(ad);
        public void HideAudienceAdQuestion() => _inner.HideAudienceAdQuestion();
        public System.Threading.Tasks.Task PlayAudienceAdVideoAsync(AdBreakResult ad) => _inner.PlayAudienceAdVideoAsync(ad);
        public void HideAudienceAdVideo() => _inner.HideAudienceAdVideo();

        public void SetAudienceModeratorPrimaryInfo(string message) => _inner.SetAudienceModeratorPrimaryInfo(message);
        public void SetAudienceModeratorSecondaryInfo(string message) => _inner.SetAudienceModeratorSecondaryInfo(message);
        public void ClearAudienceModeratorInfo() => _inner.ClearAudienceModeratorInfo();
    }
}
