/*
 * Gives the quiz board its themed look when the theme token board_style equals millionenshow
 * (ignoring case), and otherwise puts panels back to rounded classic settings. Panel styling sets
 * padding, a vertical metallic gradient border built from the answer_border colour, and a
 * background, then clips the border to a six-sided shape sized from its current ActualWidth and
 * ActualHeight. The clip is a snapshot of that size, so it must be rebuilt after layout or
 * resizing, and UpdatePanelClip does only that step. MultiGameView sends most game view calls to
 * host, contestant and audience in that order, and some to the host or the audience alone.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WerWirdMillionaer.Presentation;

namespace WerWirdMillionaer.UI;

public static class MillionenshowBoardChrome
{
    /// <summary>
    /// Reads the theme tokens on every access, so a theme switch takes effect on the next Apply or
    /// Update call, not on panels already styled.
    /// </summary>
    public static bool IsActive =>
        GameThemeContext.Tokens.TryGetValue("board_style", out var style)
        && string.Equals(style, "millionenshow", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing while the theme is inactive, so a hex clip left from an earlier active theme
    /// stays until ApplyPanel restores the classic panel.
    /// </summary>
    public static void UpdatePanelClip(Border border, bool isQuestion)
    {
        if (border == null || !IsActive)
        {
            return;
        }

        UpdateHexClip(border, isQuestion);
    }

    public static void ApplyPanel(Border border, bool isQuestion)
    {
        if (border == null)
        {
            return;
        }

        // Turning the theme off undoes the hex look here, because RestoreClassicPanel clears the
        // clip and the local brushes.
        if (!IsActive)
        {
            RestoreClassicPanel(border, isQuestion);
            return;
        }

        border.CornerRadius = new CornerRadius(0);
        border.BorderThickness = new Thickness(3);
        // Themed padding is 8 wider on each side than the classic padding: 40 against 32 for
        // questions, and 32 against 24 for answers.
        border.Padding = isQuestion
            ? new Thickness(40, 8, 40, 8)
            : new Thickness(32, 6, 32, 6);
        border.BorderBrush = CreateMetallicBorderBrush();
        // The background falls back from the theme resource brush to the board_background token
        // brush, and finally to transparent.
        border.Background = GameThemeContext.GetResourceBrush("BoardBackgroundGradientBrush")
                            ?? GameThemeContext.GetBrush("board_background")
                            ?? Brushes.Transparent;
        // The clip is set last; if the border has not been laid out yet, its size is zero and no
        // clip is set, so UpdatePanelClip has to run again once it has a size.
        UpdateHexClip(border, isQuestion);
    }

    /// <summary>
    /// The board font is resolved once and shared by the question and every answer label; null
    /// entries in answerLabels are skipped.
    /// </summary>
    public static void ApplyTypography(TextBlock questionText, params ContentControl[] answerLabels)
    {
        if (!IsActive)
        {
            return;
        }

        var font = ResolveBoardFont();
        questionText.FontFamily = font;
        questionText.FontWeight = FontWeights.Bold;
        foreach (var label in answerLabels)
        {
            if (label != null)
            {
                label.FontFamily = font;
                label.FontWeight = FontWeights.Bold;
            }
        }
    }

    /// <summary>
    /// Answer texts get SemiBold, while the question and the answer labels get Bold.
    /// </summary>
    public static void ApplyAnswerTexts(params TextBlock[] answerTexts)
    {
        if (!IsActive)
        {
            return;
        }

        var font = ResolveBoardFont();
        foreach (var answerText in answerTexts)
        {
            if (answerText != null)
            {
                answerText.FontFamily = font;
                answerText.FontWeight = FontWeights.SemiBold;
            }
        }
    }

    /// <summary>
    /// Returns Geometry.Empty for a zero or negative size, which would clip the border away
    /// entirely.
    /// </summary>
    public static Geometry CreateHexGeometry(double width, double height, double pointDepth)
    {
        if (width <= 0 || height <= 0)
        {
            return Geometry.Empty;
        }

        // Depth is held between 4 and 45% of the smaller side, so both points together take at
        // most 90% of the width. Example: width 400, height 60 and pointDepth 9.6 give limits
        // 4..27, so depth stays 9.6.
        var depth = Math.Clamp(pointDepth, 4, Math.Min(width, height) * 0.45);
        var midY = height / 2d;
        // Vertices run clockwise from the top-left shoulder: (depth,0), (w-depth,0), (w,h/2),
        // (w-depth,h), (depth,h), (0,h/2). With the numbers above they are (9.6,0), (390.4,0),
        // (400,30), (390.4,60), (9.6,60) and (0,30).
        var figure = new PathFigure(
            new Point(depth, 0),
            [
                new LineSegment(new Point(width - depth, 0), isStroked: true),
                new LineSegment(new Point(width, midY), isStroked: true),
                new LineSegment(new Point(width - depth, height), isStroked: true),
                new LineSegment(new Point(depth, height), isStroked: true),
                new LineSegment(new Point(0, midY), isStroked: true)
            ],
            closed: true);
        return new PathGeometry([figure]);
    }

    /// <summary>
    /// The classic layout uses corners with radius 24 and the smaller padding. ClearValue removes
    /// the local brushes so that style or default values show again.
    /// </summary>
    private static void RestoreClassicPanel(Border border, bool isQuestion)
    {
        border.CornerRadius = new CornerRadius(24);
        border.BorderThickness = new Thickness(3);
        border.Padding = isQuestion
            ? new Thickness(32, 8, 32, 8)
            : new Thickness(24, 6, 24, 6);
        border.Clip = null;
        border.ClearValue(Border.BackgroundProperty);
        border.ClearValue(Border.BorderBrushProperty);
    }

    private static void UpdateHexClip(Border border, bool isQuestion)
    {
        // ActualWidth and ActualHeight are zero before the first layout pass; in that case the
        // existing clip is left as it is.
        var width = border.ActualWidth;
        var height = border.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Point depth scales with height, at 16% for questions and 28% for answers. A 60-high
        // answer gets 16.8 and a 60-high question 9.6, and CreateHexGeometry then clamps both.
        var pointFactor = isQuestion ? 0.16 : 0.28;
        border.Clip = CreateHexGeometry(width, height, height * pointFactor);
    }

    private static Brush CreateMetallicBorderBrush()
    {
        // Without an answer_border token that parses, the border brush is transparent, although
        // BorderThickness stays at 3.
        if (!GameThemeContext.Tokens.TryGetValue("answer_border", out var hex)
            || !ServerThemeApplier.TryParseColor(hex, out var baseColor))
        {
            return Brushes.Transparent;
        }

        // Lighter and darker variants of the base colour build a top-to-bottom gradient: light at
        // both ends, with a sharp step from mid to dark between 45% and 55%.
        var light = AdjustBrightness(baseColor, 0.35);
        var mid = baseColor;
        var dark = AdjustBrightness(baseColor, -0.22);

        return new LinearGradientBrush(
            [
                new GradientStop(light, 0),
                new GradientStop(mid, 0.45),
                new GradientStop(dark, 0.55),
                new GradientStop(light, 1)
            ],
            new Point(0, 0),
            new Point(0, 1));
    }

    /// <summary>
    /// A font_board token names a font family. If building it throws, the empty catch falls through
    /// to the application's FontBoard resource, which is also used when the token is missing or
    /// blank.
    /// </summary>
    private static FontFamily ResolveBoardFont()
    {
        if (GameThemeContext.Tokens.TryGetValue("font_board", out var fontName)
            && !string.IsNullOrWhiteSpace(fontName))
        {
            try
            {
                return new FontFamily(fontName.Trim());
            }
            catch
            {
            }
        }

        return (FontFamily)Application.Current.FindResource("FontBoard");
    }

    /// <summary>
    /// A positive factor moves each channel toward 255 and a negative one scales it toward 0,
    /// keeping alpha. Example: R 100 with 0.35 gives 100 + 155 × 0.35 = 154.25, stored as 154; with
    /// -0.22 it gives 78.
    /// </summary>
    private static Color AdjustBrightness(Color color, double factor)
    {
        if (factor >= 0)
        {
            return Color.FromArgb(
                color.A,
                ToByte(color.R + (255 - color.R) * factor),
                ToByte(color.G + (255 - color.G) * factor),
                ToByte(color.B + (255 - color.B) * factor));
        }

        var darken = Math.Abs(factor);
        return Color.FromArgb(
            color.A,
            ToByte(color.R * (1 - darken)),
            ToByte(color.G * (1 - darken)),
            ToByte(color.B * (1 - darken)));
    }

    /// <summary>
    /// Rounds before clamping to 0..255, so out-of-range values saturate instead of wrapping;
    /// Math.Round rounds halves to even, so 154.5 becomes 154.
    /// </summary>
    internal static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}

/// <summary>
/// Verteilt Aufrufe an die dreifache Ansicht (Host, Kandidat, Zuschauer).
/// </summary>
public sealed class MultiGameView : IStageDisplayView, IAudienceAdBreakView, IHostModeratorInfoView
{
    /// <summary>
    /// Holds the fixed order host, contestant, audience; every broadcast call visits the views in
    /// this order.
    /// </summary>
    private readonly IReadOnlyList<IGameView> _views;
    private readonly IGameView _host;
    private readonly IGameView _contestant;
    private readonly IGameView _audience;
    /// <summary>
    /// Cast once in the constructor; it is null when the audience view has no ad-break support, and
    /// the ad methods then do nothing.
    /// </summary>
    private readonly IAudienceAdBreakView? _audienceAdBreakView;

    public MultiGameView(IGameView host, IGameView contestant, IGameView audience)
    {
        _host = host;
        _contestant = contestant;
        _audience = audience;
        _views = [host, contestant, audience];
        _audienceAdBreakView = audience as IAudienceAdBreakView;
    }

    /// <summary>
    /// Calls run one after another on the caller's thread; an exception from one view keeps the
    /// views after it from getting the call.
    /// </summary>
    private void ForEach(Action<IGameView> action)
    {
        foreach (var v in _views)
        {
            action(v);
        }
    }

    public void ShowLoading(string text) => ForEach(v => v.ShowLoading(text));
    public void HideLoading() => ForEach(v => v.HideLoading());
    public void ShowError(string message) => ForEach(v => v.ShowError(message));
    public void ResetUIToMainMenu() => ForEach(v => v.ResetUIToMainMenu());
    public void ResetQuestionAndAnswersVisual() => ForEach(v => v.ResetQuestionAndAnswersVisual());
    public void DisableAllInputs() => ForEach(v => v.DisableAllInputs());
    public void EnableAnswerInputs(bool enabled) => ForEach(v => v.EnableAnswerInputs(enabled));
    public void BindQuestion(Domain.Question question, int levelIndex) => ForEach(v => v.BindQuestion(question, levelIndex));
    public void UpdateRevealState(int step) => ForEach(v => v.UpdateRevealState(step));
    public void MarkAnswerLocked(int answerIndex) => ForEach(v => v.MarkAnswerLocked(answerIndex));
    public void RevealCorrectAnswer(int answerIndex) => ForEach(v => v.RevealCorrectAnswer(answerIndex));
    public void RevealWrongAnswer(int answerIndex) => ForEach(v => v.RevealWrongAnswer(answerIndex));
    public void ApplyEliminatedAnswers(int[] eliminatedIndices) => ForEach(v => v.ApplyEliminatedAnswers(eliminatedIndices));
    public void ConfigureMoneyLadder(Domain.Models.MoneyLadderLevel[] ladder) => ForEach(v => v.ConfigureMoneyLadder(ladder));
    public void HighlightMoneyLadderLevel(int levelIndex) => ForEach(v => v.HighlightMoneyLadderLevel(levelIndex));
    public void SetMoneyLadderVisible(bool visible) => ForEach(v => v.SetMoneyLadderVisible(visible));
    public void SetRulesModeLayout(bool rulesMode) => ForEach(v => v.SetRulesModeLayout(rulesMode));
    public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string? label) =>
        ForEach(v => v.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label));
    public void ShowQuestionBoardEmpty() => ForEach(v => v.ShowQuestionBoardEmpty());
    public void TriggerLifelinePing(int zeroBasedIndex) => ForEach(v => v.TriggerLifelinePing(zeroBasedIndex));
    public void ShowPayout(int reachedLevelIndex, int payoutAmount) => ForEach(v => v.ShowPayout(reachedLevelIndex, payoutAmount));
    public void HidePayout() => ForEach(v => v.HidePayout());
    public void ShowGameOver(int reachedLevelIndex) => ForEach(v => v.ShowGameOver(reachedLevelIndex));
    public void ConfigureLifelines(Domain.Models.LifelineDto[] lifelines) => ForEach(v => v.ConfigureLifelines(lifelines));
    public void SetLifelineUsed(string lifelineCode, bool used) => ForEach(v => v.SetLifelineUsed(lifelineCode, used));
    /// <summary>
    /// The lifeline message and overlay calls reach only the host view.
    /// </summary>
    public void ShowLifelineMessage(string title, string message) => _host.ShowLifelineMessage(title, message);
    public void ShowPersistentOverlay(string title, string message) => _host.ShowPersistentOverlay(title, message);
    public void HideLifelineOverlay() => _host.HideLifelineOverlay();
    public void ShowAudiencePanel() => ForEach(v => v.ShowAudiencePanel());
    public void StartAudienceVotingAnimation(Infrastructure.AudienceResult result) => ForEach(v => v.StartAudienceVotingAnimation(result));
    public void FinalizeAudienceResult(Infrastructure.AudienceResult result) => ForEach(v => v.FinalizeAudienceResult(result));
    public void HideAudiencePanel() => ForEach(v => v.HideAudiencePanel());

    /// <summary>
    /// Each view goes through GameplayCountdownRouter separately, host first, instead of through
    /// ForEach.
    /// </summary>
    public void ShowPhoneAnswerCountdown(int secondsRemaining)
    {
        Utils.GameplayCountdownRouter.Show(_host, secondsRemaining);
        Utils.GameplayCountdownRouter.Show(_contestant, secondsRemaining);
        Utils.GameplayCountdownRouter.Show(_audience, secondsRemaining);
    }

    public void HidePhoneAnswerCountdown()
    {
        Utils.GameplayCountdownRouter.Hide(_host);
        Utils.GameplayCountdownRouter.Hide(_contestant);
        Utils.GameplayCountdownRouter.Hide(_audience);
    }

    /// <summary>
    /// Only the audience view gets the phone lifeline context.
    /// </summary>
    public void SyncPhoneTvCountdownContext(Infrastructure.PhoneLifelinePayload payload) =>
        _audience.SyncPhoneTvCountdownContext(payload);
    public void SetQuestionAmountShellVisible(bool visible) => ForEach(v => v.SetQuestionAmountShellVisible(visible));
    public void SetQuestionAmountText(string amountText) => ForEach(v => v.SetQuestionAmountText(amountText));

    /// <summary>
    /// The ad break countdown shows only on the host, and only when the host implements
    /// IStageDisplayView; otherwise the call is ignored.
    /// </summary>
    public void ShowAdBreakCountdown(int secondsRemaining)
    {
        if (_host is IStageDisplayView hostStage)
        {
            hostStage.ShowAdBreakCountdown(secondsRemaining);
        }
    }

    public void HideAdBreakCountdown()
    {
        if (_host is IStageDisplayView hostStage)
        {
            hostStage.HideAdBreakCountdown();
        }
    }
    public void ShowClosingBlackScreen() => ForEach(v => v.ShowClosingBlackScreen());

    /// <summary>
    /// Phone speech and the contact picker go only to the host.
    /// </summary>
    public void SpeakPhone(Infrastructure.PhoneResult phone) => _host.SpeakPhone(phone);

    public void ShowPhoneContactPicker(IReadOnlyList<Infrastructure.PhoneContactDisplay> contacts)
        => _host.ShowPhoneContactPicker(contacts);

    public void HidePhoneContactPicker() => _host.HidePhoneContactPicker();

    public void ShowAudienceAdQuestion(Infrastructure.AdBreakResult ad)
        => _audienceAdBreakView?.ShowAudienceAdQuestion(ad);

    public void HideAudienceAdQuestion() => _audienceAdBreakView?.HideAudienceAdQuestion();

    /// <summary>
    /// Returns a completed task when there is no ad-break audience view, so awaiting callers go on
    /// at once.
    /// </summary>
    public System.Threading.Tasks.Task PlayAudienceAdVideoAsync(Infrastructure.AdBreakResult ad)
        => _audienceAdBreakView?.PlayAudienceAdVideoAsync(ad) ?? System.Threading.Tasks.Task.CompletedTask;

    public void HideAudienceAdVideo() => _audienceAdBreakView?.HideAudienceAdVideo();

    /// <summary>
    /// Moderator info goes to the host, even though the method names say Audience, and is dropped
    /// when the host doesn't implement IHostModeratorInfoView.
    /// </summary>
    public void SetAudienceModeratorPrimaryInfo(string message) =>
        (_host as IHostModeratorInfoView)?.SetAudienceModeratorPrimaryInfo(message);

    public void SetAudienceModeratorSecondaryInfo(string message) =>
        (_host as IHostModeratorInfoView)?.SetAudienceModeratorSecondaryInfo(message);

    public void ClearAudienceModeratorInfo() =>
        (_host as IHostModeratorInfoView)?.ClearAudienceModeratorInfo();
}
