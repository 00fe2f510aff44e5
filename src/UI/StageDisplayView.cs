/*
 * Binds one GameBoard to one ScreenRole and implements the game-view interfaces by forwarding
 * calls to that board. Most calls pass straight through; role checks filter the rest. The audience
 * screen (projector) gets the closing tables, ad questions and videos, the question amount shell
 * and the TV phone countdown. The host screen gets the ad-break countdown, phone speech and
 * primary moderator info, and the candidate screen gets ad-break hints. Board and role are fixed
 * at construction, so each screen gets its own instance, and instances can be combined, for
 * example by SinglePlayerGameView.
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
    /// <summary>UI-Wrapper für GameBoard × ScreenRole — eine View pro Bildschirm.</summary>
    public sealed class StageDisplayView : IStageDisplayView, IGameView, IAudienceAdBreakView, IHostModeratorInfoView, IAdBreakHintView
    {
        /// <summary>
        /// The board this view draws on; it is readonly and never replaced after construction.
        /// </summary>
        private readonly GameBoard _board;
        /// <summary>
        /// Decides which calls reach the board; the methods below compare it against Audience, Host
        /// and Candidate.
        /// </summary>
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
            // Beamer (Zuschauer): Leiter verdeckt das Cover früh — Stufen erst beim Schluss-Tableau / Layout im Zuschauer-Rundenende.
            if (_role == ScreenRole.Audience) return;
            // Host and candidate screens follow the requested visibility.
            _board.SetMoneyLadderVisible(visible);
        }
        public void SetRulesModeLayout(bool rulesMode) => _board.SetRulesModeLayout(rulesMode);

        public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label) =>
            _board.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);

        public void ShowQuestionBoardEmpty() => _board.ShowQuestionBoardEmpty();
        public void TriggerLifelinePing(int zeroBasedIndex) => _board.TriggerLifelinePing(zeroBasedIndex);
        public void ShowClosingBlackScreen() => _board.ShowClosingBlackScreen();

        /// <summary>Nur Beamer: letzte Tabelle mit Nachnamen/Auszahlung für alle Spieler.</summary>
        public void ShowClosingPayoutOverview()
        {
            // Other roles ignore the call, so callers can send it to every view.
            if (_role != ScreenRole.Audience) return;
            _board.ShowClosingPayoutOverview();
        }

        public void ShowClosingPayoutForCandidate(string? name, string payoutDisplay)
        {
            // The name may be null and is passed on unchanged; non-audience screens ignore the
            // call.
            if (_role != ScreenRole.Audience) return;
            _board.ShowClosingPayoutForCandidate(name, payoutDisplay);
        }

        /// <summary>Nur Beamer: Kontakt/Schluss-Dias auf dem Stage-Display (Host-Screen behält Kandidatenbildschirm).</summary>
        public void ShowClosingContactScreen(string contactInfo)
        {
            // Host and candidate screens return without changing their board.
            if (_role != ScreenRole.Audience) return;
            _board.ShowClosingContactScreen(contactInfo);
        }

        public void ShowPayout(int reachedLevelIndex, int payoutAmount)
        {
            if (_role == ScreenRole.Audience) return; // Beamer: kein Vollbild-„Sie haben gewonnen“
            _board.ShowPayout(reachedLevelIndex, payoutAmount, true);
        }

        public void HidePayout()
        {
            if (_role == ScreenRole.Audience)
                return; // nicht am Stage-Display; Ansagerin behält ihre Liste
            _board.HidePayout();
        }

        public void ShowGameOver(int reachedLevelIndex) => _board.ShowGameOver(reachedLevelIndex);
        public void ConfigureLifelines(LifelineDto[] lifelines) => _board.ConfigureLifelines(lifelines);
        public void SetLifelineUsed(string lifelineCode, bool used) => _board.SetLifelineUsed(lifelineCode, used);
        public void ShowLifelineMessage(string title, string message) => _board.ShowLifelineMessage(title, message);
        public void HideLifelineOverlay() => _board.HideLifelineOverlay();
        public void ShowPersistentOverlay(string title, string message) => _board.ShowPersistentOverlay(title, message);

        /// <summary>
        /// The projector gets the TV-style phone countdown and other screens get the answer
        /// countdown; both take the same seconds value.
        /// </summary>
        public void ShowPhoneAnswerCountdown(int secondsRemaining)
        {
            if (_role == ScreenRole.Audience)
                _board.ShowPhoneTvCountdown(secondsRemaining);
            else
                _board.ShowPhoneAnswerCountdown(secondsRemaining);
        }

        public void HidePhoneAnswerCountdown() => _board.HidePhoneAnswerCountdown();

        public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload)
        {
            // Only the projector uses the TV countdown context; other roles return without
            // touching the board.
            if (_role != ScreenRole.Audience)
                return;
            _board.SyncPhoneTvCountdownContext(payload);
        }
        public void SetQuestionAmountShellVisible(bool visible)
        {
            // Non-audience screens always force the shell hidden and ignore the requested value;
            // for example, visible=true on the host still hides it.
            if (_role != ScreenRole.Audience)
            {
                _board.SetQuestionAmountShellVisible(false);
                return;
            }
            _board.SetQuestionAmountShellVisible(visible);
        }

        public void SetQuestionAmountText(string amountText)
        {
            // Likewise, non-audience screens clear the text with null, so only the projector shows
            // the question amount.
            if (_role != ScreenRole.Audience)
            {
                _board.SetQuestionAmountText(null);
                return;
            }
            _board.SetQuestionAmountText(amountText);
        }
        public void ShowAdBreakCountdown(int secondsRemaining)
        {
            if (_role != ScreenRole.Host)
                return; // Spieler zählt nie an während Werbung; Countdown nur bei der Ansagerin
            // The ad-break countdown reuses the phone answer countdown on the host board, which is
            // why HideAdBreakCountdown hides it with HidePhoneAnswerCountdown.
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
            // Telefonie-Audio / TTS nie am Beamer: nur ein Client (Ansagerin) — sonst Doppel-Ton.
            if (phone == null) return;
            // The mode falls back from OutputMode to Mode to empty, then is trimmed and
            // lowercased; for example, OutputMode null with Mode " Live " gives "live".
            string outputMode = (phone.OutputMode ?? phone.Mode ?? "").Trim().ToLowerInvariant();
            // These four modes are never spoken on any screen, because this check runs before the
            // role check; any other value, including empty, continues.
            if (outputMode == "human" || outputMode == "live" || outputMode == "audio" || outputMode == "acoustic") return;
            if (_role != ScreenRole.Host)
                return;
            _board.SpeakPhone(phone);
        }
        public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) => _board.ShowPhoneContactPicker(contacts);
        public void HidePhoneContactPicker() => _board.HidePhoneContactPicker();
        /// <summary>
        /// Every role shows the audience panel, and the flag tells the board whether it is the host
        /// screen.
        /// </summary>
        public void ShowAudiencePanel() => _board.ShowAudiencePanel(_role == ScreenRole.Host);
        public void HideAudiencePanel() => _board.HideAudiencePanel();
        public void StartAudienceVotingAnimation(AudienceResult result) => _board.StartAudienceVotingAnimation(result);
        public void FinalizeAudienceResult(AudienceResult result) => _board.FinalizeAudienceResult(result);

        public void SetAudienceModeratorPrimaryInfo(string message)
        {
            // Primary info appears only on the host screen; the candidate screen gets only
            // secondary info.
            if (_role != ScreenRole.Host)
                return;
            _board.SetAudienceModeratorInfo(message);
        }

        public void SetAudienceModeratorSecondaryInfo(string message)
        {
            // Host and candidate screens take secondary info, and the projector ignores it.
            if (_role == ScreenRole.Audience)
                return;
            _board.SetAudienceModeratorSecondaryInfo(message);
        }

        public void ClearAudienceModeratorInfo()
        {
            if (_role == ScreenRole.Audience)
                return;
            // Both lines are cleared by writing empty strings; on the candidate screen this also
            // clears the primary line, which SetAudienceModeratorPrimaryInfo never fills there.
            _board.SetAudienceModeratorInfo(string.Empty);
            _board.SetAudienceModeratorSecondaryInfo(string.Empty);
        }

        public void ShowAudienceAdQuestion(AdBreakResult ad)
        {
            // Ad questions belong to the projector only.
            if (_role != ScreenRole.Audience) return;
            _board.ShowAudienceAdQuestion(ad);
        }

        public void HideAudienceAdQuestion()
        {
            if (_role != ScreenRole.Audience) return;
            _board.HideAudienceAdQuestion();
        }

        public Task PlayAudienceAdVideoAsync(AdBreakResult ad)
        {
            // Other roles return a completed task, so awaiting callers continue at once.
            if (_role != ScreenRole.Audience) return Task.CompletedTask;
            return _board.PlayAudienceAdVideoAsync(ad);
        }

        public void HideAudienceAdVideo()
        {
            if (_role != ScreenRole.Audience) return;
            _board.HideAudienceAdVideo();
        }

        public void ShowAdBreakHint(string text)
        {
            // Ad-break hints appear only on the candidate screen.
            if (_role != ScreenRole.Candidate)
                return;
            _board.ShowAdBreakHint(text);
        }

        public void HideAdBreakHint()
        {
            // Only the candidate board, the one that showed the hint, is asked to hide it.
            if (_role != ScreenRole.Candidate)
                return;
            _board.HideAdBreakHint();
        }
    }
}
